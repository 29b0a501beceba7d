/*
 * Records which owner holds each target id and which circular patch of ground each owner holds, so
 * that two workers are not sent to the same target. TryClaim and IsTakenByOther prune lapsed
 * entries first, comparing the time the caller passes in with each entry's last touch. An owner is
 * never blocked by its own claims, only by another owner's claim on the id or by another owner's
 * area that covers the position.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Who is taking which target, this frame.
    ///
    /// A job's "is this target free" test was about the target's claim ALONE - it never
    /// asked whether the target was somebody else's to take, so two bodies could walk to
    /// one tree, both reach it, and both strike it.
    ///
    /// An entry lapses a minute after nobody has touched it, so a settler who wanders off
    /// or is culled without giving it back does not take the tree with them.
    /// </summary>
    public sealed class ClaimBoard
    {
        /// <summary>
        /// The comparison is inclusive: an entry touched at 0 is gone from any check made at 60 or
        /// later.
        /// </summary>
        public const double ExpirySeconds = 60.0;

        /// <summary>
        /// Thing claims are keyed by target id, and area claims by owner, so each owner holds at
        /// most one area.
        /// </summary>
        private readonly Dictionary<string, Claim> _things = new Dictionary<string, Claim>();
        private readonly Dictionary<string, Claim> _areas = new Dictionary<string, Claim>();

        /// <summary>
        /// Takes the target for the owner unless somebody else holds it or its ground. A claim
        /// inside the owner's own area keeps that area fresh too.
        /// </summary>
        public bool TryClaim(string id, GroundPoint pos, string owner, double now)
        {
            if (IsTakenByOther(id, pos, owner, now)) { return false; }

            _things[id] = new Claim { Owner = owner, Touched = now };

            Claim area;
            if (_areas.TryGetValue(owner, out area)
                && ColonyRules.Distance(pos, area.Center) <= area.Radius)
            {
                // Claim is a struct, so the copy from TryGetValue is changed and then stored back;
                // without the store the area would not be refreshed.
                area.Touched = now;
                _areas[owner] = area;
            }

            return true;
        }

        public void Release(string id, string owner)
        {
            Claim claim;
            // Only the holder can release; a release by another owner leaves the claim in place.
            if (_things.TryGetValue(id, out claim) && claim.Owner == owner)
            {
                _things.Remove(id);
            }
        }

        /// <summary>A colony's own clearing and fields, held against its own and no one else's - by who it BELONGS to, not who its bodies call it.</summary>
        public void ClaimArea(string owner, GroundPoint center, float radius, double now)
        {
            // Replaces any earlier area of the same owner and restarts its time.
            _areas[owner] = new Claim { Owner = owner, Touched = now, Center = center, Radius = radius };
        }

        /// <summary>
        /// Held by somebody ELSE - the thing itself, or the ground it stands on inside
        /// another owner's area.
        /// </summary>
        public bool IsTakenByOther(string id, GroundPoint pos, string owner, double now)
        {
            Prune(now);

            Claim claim;
            if (_things.TryGetValue(id, out claim) && claim.Owner != owner)
            {
                return true;
            }

            foreach (Claim area in _areas.Values)
            {
                // The edge counts as inside, since the distance test uses <=.
                if (area.Owner != owner && ColonyRules.Distance(pos, area.Center) <= area.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        private void Prune(double now)
        {
            // Keys are copied to a list first because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (string id in _things
                .Where(p => now - p.Value.Touched >= ExpirySeconds)
                .Select(p => p.Key).ToList())
            {
                _things.Remove(id);
            }

            foreach (string owner in _areas
                .Where(p => now - p.Value.Touched >= ExpirySeconds)
                .Select(p => p.Key).ToList())
            {
                _areas.Remove(owner);
            }
        }

        private struct Claim
        {
            public string Owner;
            public double Touched;
            public GroundPoint Center;
            public float Radius;
        }
    }
}
