/*
 * Assigns settlers to house beds, one settler per bed. Assign first honours each settler's named
 * home, then pairs every unplaced settler with every free bed and hands out pairs from the
 * shortest distance up. OutOfSight builds seekers for roster settlers that are not loaded.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A house bed: its id and where it stands.</summary>
    public struct HomeBed
    {
        public HomeBed(string id, GroundPoint at) { Id = id ?? ""; At = at; }

        /// <summary>The bed's id.</summary>
        public string Id { get; }
        public GroundPoint At { get; }
    }

    /// <summary>A settler looking for a bed: his id, where he is, and the bed id his
    /// home names (empty for none).</summary>
    public struct HomeSeeker
    {
        public HomeSeeker(string id, GroundPoint at, string home)
        {
            Id = id ?? "";
            At = at;
            Home = home ?? "";
        }

        public string Id { get; }
        public GroundPoint At { get; }
        /// <summary>The id of the bed his home names.</summary>
        public string Home { get; }
    }

    /// <summary>Which bed a settler sleeps in: the bed his home names when it names one
    /// that is loaded or unseen and not already taken - else the nearest free bed.</summary>
    /// <remarks>Each bed once. Named beds go first, in settler id order; the rest are
    /// handed out shortest distance first, ties by settler id and then bed id. A town
    /// with fewer beds than sleepers leaves the rest without one.</remarks>
    public static class Homes
    {
        /// <summary>A bed counts for settlers only when it is not claimed by a player.</summary>
        public static bool ForSettlers(bool claimedByPlayer) { return !claimedByPlayer; }

        /// <summary>The bed's place in the house's list, counted from 1; 0 when it is
        /// not in the list.</summary>
        public static int BedNumber(string bedId, IEnumerable<string> houseBedIds)
        {
            // Counting starts at 1, and the first matching id wins when an id appears twice; a
            // null or empty id gives 0.
            if (string.IsNullOrEmpty(bedId) || houseBedIds == null) { return 0; }
            int number = 0;
            foreach (string id in houseBedIds)
            {
                ++number;
                if (id == bedId) { return number; }
            }
            return 0;
        }

        /// <summary>The roster's settlers that are not loaded and not missing, at their
        /// last known position.</summary>
        public static IEnumerable<HomeSeeker> OutOfSight(IEnumerable<RosterEntry> roster, ISet<string> loaded)
        {
            // Only entries whose LastPos holds three numbers qualify; the ground point takes the
            // first and third of them and leaves out the middle one.
            return roster
                .Where(e => e != null && !e.IsMissing && !loaded.Contains(e.CitizenId)
                            && e.LastPos != null && e.LastPos.Length == 3)
                .Select(e => new HomeSeeker(e.CitizenId, new GroundPoint(e.LastPos[0], e.LastPos[2]), e.Home ?? ""));
        }

        /// <summary>The assignment: each settler's bed id, '' where no bed is to be had.</summary>
        public static Dictionary<string, string> Assign(IReadOnlyList<HomeBed> beds, IReadOnlyList<HomeSeeker> settlers)
        {
            return Assign(beds, settlers, null);
        }

        public static Dictionary<string, string> Assign(IReadOnlyList<HomeBed> beds, IReadOnlyList<HomeSeeker> settlers, ISet<string> unseen)
        {
            var assigned = new Dictionary<string, string>();
            // These are the ids of the beds passed in; a home naming a bed that is neither here
            // nor in 'unseen' is ignored.
            var loaded = new HashSet<string>(beds.Select(b => b.Id));
            var spoken = new HashSet<string>();
            foreach (HomeSeeker s in settlers.OrderBy(s => s.Id, System.StringComparer.Ordinal))
            {
                // spoken.Add fails when the bed is already claimed, so with ids in ordinal order
                // the first settler naming a bed keeps it and the rest fall to the nearest-bed
                // pass.
                bool named = s.Home.Length > 0 && (loaded.Contains(s.Home) || (unseen != null && unseen.Contains(s.Home)))
                             && spoken.Add(s.Home);
                assigned[s.Id] = named ? s.Home : "";
            }
            var pairs = new List<BedChoice>();
            foreach (HomeSeeker s in settlers)
            {
                if (assigned[s.Id].Length > 0) { continue; }
                foreach (HomeBed b in beds)
                {
                    // Every unplaced settler is paired with every bed not yet claimed, so the list
                    // grows as settlers times beds.
                    if (!spoken.Contains(b.Id)) { pairs.Add(new BedChoice(ColonyRules.Distance(s.At, b.At), s, b)); }
                }
            }
            // Pairs are handed out greedily, shortest first, not by least total distance. Example:
            // A to X 4, A to Y 10, B to X 1, B to Y 5: B takes X first, A-X and B-Y are skipped,
            // and A takes Y.
            foreach (BedChoice p in pairs.OrderBy(p => p.Distance).ThenBy(p => p.Settler.Id, System.StringComparer.Ordinal)
                                        .ThenBy(p => p.Bed.Id, System.StringComparer.Ordinal))
            {
                if (assigned[p.Settler.Id].Length > 0 || spoken.Contains(p.Bed.Id)) { continue; }
                assigned[p.Settler.Id] = p.Bed.Id;
                spoken.Add(p.Bed.Id);
            }
            return assigned;
        }

        /// <summary>
        /// One candidate pairing of a settler with a bed, with the distance it is sorted by.
        /// </summary>
        struct BedChoice
        {
            public BedChoice(float distance, HomeSeeker settler, HomeBed bed) { Distance = distance; Settler = settler; Bed = bed; }
            public float Distance { get; }
            public HomeSeeker Settler { get; }
            public HomeBed Bed { get; }
        }
    }
}
