using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Who has claimed what, by settler id: a tree, a door, a container. A claim expires after a minute
    /// without a fresh touch, so a settler who forgets, dies, or is carried off cannot hold a place forever.
    /// </summary>
    public sealed class ClaimBoard
    {
        /// <summary>
        /// A claim touched at time t lapses once now minus t reaches 60, so at exactly 60 seconds
        /// it is already gone.
        /// </summary>
        public const double ExpirySeconds = 60;

        /// <summary>
        /// Single things are keyed by thing id, while areas below are keyed by owner, so each owner
        /// holds at most one area.
        /// </summary>
        private readonly Dictionary<string, Claim> _things = new Dictionary<string, Claim>();
        private readonly Dictionary<string, Claim> _areas = new Dictionary<string, Claim>();

        private struct Claim
        {
            public string Owner;
            public double Touched;
            public GroundPoint Center;
            public float Radius;
        }

        /// <summary>Take the thing for this owner. False when someone else holds it and the claim is fresh.</summary>
        public bool TryClaim(string id, GroundPoint pos, string owner, double now)
        {
            // Pruning happens inside this check, so stale claims are removed before the new one is
            // recorded.
            if (IsTakenByOther(id, pos, owner, now)) return false;

            _things[id] = new Claim { Owner = owner, Touched = now };
            // Claiming a thing inside the owner's own area also refreshes that area, keeping it
            // alive while work goes on in it.
            if (_areas.TryGetValue(owner, out Claim area) && ColonyRules.Distance(pos, area.Center) <= area.Radius)
            {
                area.Touched = now;
                _areas[owner] = area;
            }

            return true;
        }

        public void Release(string id, string owner)
        {
            if (_things.TryGetValue(id, out Claim c) && c.Owner == owner) _things.Remove(id);
        }

        /// <summary>Declare a circle of work: a meadow to harvest, a bald spot to fell a patch, a hut site to raise.</summary>
        public void ClaimArea(string owner, GroundPoint center, float radius, double now)
        {
            // Replaces any earlier area of this owner rather than adding a second one.
            _areas[owner] = new Claim { Owner = owner, Touched = now, Center = center, Radius = radius };
        }

        /// <summary>Somebody else has a claim here that is still fresh.</summary>
        public bool IsTakenByOther(string id, GroundPoint pos, string owner, double now)
        {
            Prune(now);

            if (_things.TryGetValue(id, out Claim c) && c.Owner != owner) return true;

            foreach (Claim area in _areas.Values)
            {
                // Another owner's area blocks every thing inside its radius, even things nobody
                // has claimed by id.
                if (area.Owner != owner && ColonyRules.Distance(pos, area.Center) <= area.Radius) return true;
            }

            return false;
        }

        private void Prune(double now)
        {
            foreach (string id in _things.Where(p => now - p.Value.Touched >= ExpirySeconds).Select(p => p.Key).ToList())
                _things.Remove(id);

            foreach (string owner in _areas.Where(p => now - p.Value.Touched >= ExpirySeconds).Select(p => p.Key).ToList())
                _areas.Remove(owner);
        }
    }
}
