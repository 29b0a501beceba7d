using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A Town Hall floor as the decisions need to know about it (Unity-free).</summary>
    public sealed class HallInfo
    {
        public HallInfo(string colonyId, GroundPoint pos) { ColonyId = colonyId; Pos = pos; }
        public string ColonyId { get; }
        public GroundPoint Pos { get; }
    }

    /// <summary>A citizen as the decisions need to know about them (Unity-free).</summary>
    public sealed class CitizenInfo
    {
        public CitizenInfo(string id, string colonyId, string workplace, GroundPoint pos, string calling = "")
        { Id = id; ColonyId = colonyId; Workplace = workplace; Pos = pos; Calling = calling ?? ""; }
        /// <summary>What they trained in — a matching job to them is chosen first.</summary>
        public string Calling { get; }
        public string Id { get; }
        public string ColonyId { get; }
        public string Workplace { get; }
        public GroundPoint Pos { get; }
    }

    /// <summary>
    /// The colony's decisions, as pure functions.
    ///
    /// The rules live here, unit-tested, and every screen applies them — nobody copies them.
    /// </summary>
    public static class ColonyRules
    {
        /// <summary>A colony starts with at most this many people there.</summary>
        public const int MaxStartingCitizens = 10;

        /// <summary>
        /// Which colony a building founds.
        /// </summary>
        /// <remarks>
        /// The nearest Town Hall floor within <paramref name="radius"/>; an EQUAL distance goes to the
        /// SMALLER colony id, so the answer does not depend on the order the floors are listed in.
        /// </remarks>
        public static string ChooseColony(GroundPoint building, IEnumerable<HallInfo> halls, float radius)
        {
            HallInfo best = null;
            float bestDistance = float.MaxValue;
            foreach (var h in halls)
            {
                // Only X and Z count, so a hall above or below the building is as near as one
                // level with it.
                float d = Distance(building, h.Pos);
                // A hall exactly at the radius still counts; only strictly farther is excluded.
                if (d > radius) continue;
                if (best == null || d < bestDistance
                    || (d == bestDistance && string.CompareOrdinal(h.ColonyId, best.ColonyId) < 0))
                {
                    best = h;
                    bestDistance = d;
                }
            }
            // Null means no hall is within reach, and also when the list is empty.
            return best == null ? null : best.ColonyId;
        }

        /// <summary>How many citizens a colony still needs — how many an instance spawns.</summary>
        public static int CitizensToSpawn(int configured, int members)
            => Math.Max(0, Math.Min(Math.Max(configured, 0), MaxStartingCitizens) - Math.Max(members, 0));

        /// <summary>
        /// Whether a citizen may be adopted by a Town Hall: no colony claimed yet, and within
        /// the hall's reach.
        /// </summary>
        public static bool IsAdoptable(string colonyId, GroundPoint pos, GroundPoint hall, float radius)
            => string.IsNullOrEmpty(colonyId) && Distance(pos, hall) <= radius;

        /// <summary>
        /// Which citizen goes to work at a building.
        ///
        /// Among the colony's citizens with no workplace yet, one whose calling matches the job
        /// is preferred; among equals, the one NEAREST the building, the id deciding distance ties.
        /// Null means nobody is free; the assignment waits for the next pass.
        /// </summary>
        public static string PickWorker(GroundPoint workplace, string colonyId, IEnumerable<CitizenInfo> citizens, string job = null)
        {
            // Without a colony id nobody can match, so the search is not run.
            if (string.IsNullOrEmpty(colonyId)) return null;
            CitizenInfo best = null;
            float bestDistance = float.MaxValue;
            bool bestMatches = false;
            foreach (var c in citizens)
            {
                // Citizens of another colony, already employed, or without an id are never
                // candidates.
                if (c.ColonyId != colonyId || !string.IsNullOrEmpty(c.Workplace) || string.IsNullOrEmpty(c.Id)) continue;
                bool matches = Callings.Matches(c.Calling, job);
                float d = Distance(workplace, c.Pos);
                // A job-matched worker beats every unmatched one, however near; among equals,
                // the nearest, the id decides distance ties.
                if (best == null || (matches && !bestMatches)
                    || (matches == bestMatches && (d < bestDistance
                        || (d == bestDistance && string.CompareOrdinal(c.Id, best.Id) < 0))))
                {
                    best = c;
                    bestDistance = d;
                    bestMatches = matches;
                }
            }
            return best == null ? null : best.Id;
        }

        /// <summary>What one look at a person means — found, certainly away, or not checked.</summary>
        public static Presence PresenceOf(bool found, bool areaLoaded)
        {
            // Being found wins even when the area is not loaded.
            if (found) return Presence.Present;
            return areaLoaded ? Presence.Gone : Presence.Unknown;
        }

        /// <summary>
        /// How many consecutive reads confirm a departure: how many checks span
        /// <see cref="GoneConfirmSeconds"/>. Derived, not hardcoded, because the cadence is a
        /// config value.
        /// </summary>
        public const float GoneConfirmSeconds = 30f;

        /// <summary>
        /// Example: a 4 s cadence gives ceil(30/4) = 8 checks; a zero or negative interval falls
        /// back to 30.
        /// </summary>
        public static int GoneChecksFor(float checkIntervalSeconds)
            => checkIntervalSeconds > 0f ? (int)Math.Ceiling(GoneConfirmSeconds / checkIntervalSeconds) : 30;

        /// <summary>
        /// Where to look for a colony person who has left — back at their colony, when its
        /// position is a valid point; otherwise their own position.
        /// </summary>
        public static float[] CheckPoint(float[] colonyPos, float[] ownPos)
            => colonyPos == null || colonyPos.Length != 3 ? ownPos : colonyPos;

        /// <summary>
        /// How far out a colony hut is built: a step INSIDE the claim circle, with a floor so a
        /// tight circle can't starve the range test.
        /// </summary>
        public static float HutBuildRange(float colonyRadius) => Math.Max(colonyRadius - 6f, 5f);

        /// <summary>Whether a hut may employ this citizen — of its colony and free.</summary>
        public static bool CanEmploy(CitizenRecord citizen, string colonyId)
            => !string.IsNullOrEmpty(colonyId) && citizen.ColonyId == colonyId && !citizen.IsEmployed;

        /// <summary>
        /// Whether a Dismiss clears the post — only from the building they work at.
        /// </summary>
        public static bool CanUnemploy(CitizenRecord citizen, string workplaceId)
            => !string.IsNullOrEmpty(workplaceId) && citizen.Workplace == workplaceId;

        /// <summary>Whether a citizen may join this colony — only one without a colony.</summary>
        public static bool CanJoinColony(CitizenRecord citizen, string colonyId)
            => !string.IsNullOrEmpty(colonyId) && !citizen.HasColony;

        /// <summary>Plan-space distance between two points.</summary>
        public static float Distance(GroundPoint a, GroundPoint b)
        {
            // Y is ignored on purpose: distance is measured on the ground plane.
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    /// <summary>
    /// Whether someone's presence is known. "Could not look" and "is gone" are different
    /// strengths of evidence.
    /// </summary>
    public enum Presence
    {
        /// <summary>Could not look — not loaded. Says nothing either way.</summary>
        Unknown,

        /// <summary>Looked, and found nobody.</summary>
        Gone,

        /// <summary>Found.</summary>
        Present
    }

    /// <summary>
    /// Watches one head's presence through successive reads, and says when a departure can be
    /// believed.
    /// </summary>
    /// <remarks>
    /// A single read is not enough: a head may be briefly missing from a read while areas load,
    /// so several Gone reads in a row are required.
    /// </remarks>
    public sealed class GoneTracker
    {
        /// <summary>
        /// Held at one or more, so a single Gone read can confirm when asked for one.
        /// </summary>
        private readonly int _needed;
        private int _streak;

        /// <summary>Confirmations required in a row; at least one.</summary>
        public GoneTracker(int confirmations = 3) { _needed = Math.Max(1, confirmations); }

        /// <summary>How long the streak is so far.</summary>
        public int Streak => _streak;

        /// <summary>The last observation fed in.</summary>
        public Presence Last { get; private set; } = Presence.Unknown;

        /// <summary>
        /// Feed one observation. True once enough reads in a row say gone — including this one.
        /// Present and Unknown both break the streak: Unknown says nothing either way.
        /// </summary>
        public bool Observe(Presence presence)
        {
            Last = presence;
            // Any non-Gone read sets the streak to zero, so only an unbroken run counts.
            if (presence != Presence.Gone) { _streak = 0; return false; }
            _streak++;
            // Once reached, every further Gone read keeps returning true until the streak is reset
            // or broken.
            return _streak >= _needed;
        }

        /// <summary>Start over — a new absence begins its span again.</summary>
        public void Reset() { _streak = 0; }
    }
}
