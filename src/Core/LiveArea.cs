/*
 * Groups huts by the colony their records name and reports which groups lie partly or wholly
 * outside the area the game runs. Groups builds the groups in the order their first hut appears,
 * summing positions and outside counts. Report turns them into one line per split group and a
 * closing summary line.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// How many of a colony's huts are outside the stretch of world the game is
    /// actually running in, counted from where each one physically stands.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Nothing in here touches the game. Which spots are outside is decided where the
    /// game is asked the question, so this stays testable.
    /// </para>
    /// </remarks>
    public static class LiveArea
    {
        /// <summary>One hut as the question puts it: where it is and which colony it is said to be in.</summary>
        public struct Spot
        {
            /// <summary>
            /// Colony is never null when a Spot is built through the constructor. An empty Colony
            /// marks a hut with no colony.
            /// </summary>
            public float X, Z; public string Colony; public bool Outside;
            public Spot(float x, float z, string colony, bool outside)
            { X = x; Z = z; Colony = colony ?? ""; Outside = outside; }
        }

        /// <summary>The huts one colony's records are said to be in, with their counts and where they stand.</summary>
        public sealed class Group
        {
            public float X, Z;       // where they stand, on average
            public int Count;
            public int Outside;
            /// <summary>Some huts are outside the live area while one at least is not.</summary>
            public bool Split { get { return Outside > 0 && Outside < Count; } }
            /// <summary>Every hut is outside it.</summary>
            public bool Away { get { return Outside == Count; } }
        }

        /// <summary>
        /// The huts grouped by the colony their records are said to be in, with where
        /// each group stands on average and how many of them are outside the live area.
        /// Huts with no colony each make a group of their own.
        /// </summary>
        public static List<Group> Groups(IList<Spot> spots)
        {
            var groups = new List<Group>();
            var at = new Dictionary<string, Group>();
            // Identity, not equality: two groups are never the same group for being
            // one after the other.
            var totals = new Dictionary<Group, float[]>();
            foreach (Spot s in spots)
            {
                Group g;
                // Huts with no colony never enter the lookup, so each one gets a fresh group of
                // one.
                if (s.Colony.Length == 0 || !at.TryGetValue(s.Colony, out g))
                {
                    g = new Group();
                    if (s.Colony.Length > 0) at[s.Colony] = g;
                    // Running sums of X and Z are kept beside each group and divided by its count
                    // afterwards to give the average spot.
                    totals[g] = new float[2];
                    groups.Add(g);
                }
                g.Count++;
                if (s.Outside) g.Outside++;
                totals[g][0] += s.X;
                totals[g][1] += s.Z;
            }
            foreach (Group g in groups)
            {
                // Count is at least one here, since a group is only made when a hut is added to
                // it.
                g.X = totals[g][0] / g.Count;
                g.Z = totals[g][1] / g.Count;
            }
            return groups;
        }

        /// <summary>
        /// What <c>vc_where live</c> says: one line per split group, and a last line
        /// saying how many groups are wholly inside, how many are split, and how many
        /// are wholly outside.
        /// </summary>
        public static List<string> Report(IList<Spot> spots)
        {
            List<Group> groups = Groups(spots);
            var lines = groups.Where(g => g.Split).Select(g =>
                string.Format(CultureInfo.InvariantCulture,
                    "vc_where live: split at ({0:0}, {1:0}): {2} of {3} buildings outside the land the game runs",
                    g.X, g.Z, g.Outside, g.Count)).ToList();
            // A group counts as inside only when none of its huts are outside. Every group is
            // therefore exactly one of inside, split or away, since Split needs some huts outside
            // but not all.
            int inside = groups.Count(g => g.Outside == 0);
            int away = groups.Count(g => g.Away);
            // The summary says whole when no group is split, even if some groups are wholly
            // outside. With three groups, one of them split and one away, it reads split (1
            // colonies in the land the game runs, 1 split, 1 wholly outside).
            lines.Add("vc_where live: " + (lines.Count == 0 ? "whole" : "split")
                + " (" + inside + " colonies in the land the game runs, "
                + lines.Count + " split, " + away + " wholly outside)");
            return lines;
        }
    }
}
