/*
 * Chooses which build order a builder works on and decides when he should switch. OrderOption
 * carries what the choice needs to know about each order, and Pick ranks all options in a single
 * pass. ShouldSwitch, StillAside and MaySwitchTo compare how long needs have gone unmet, to decide
 * a switch and whether a set-aside order comes back.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>One order a builder can take, as the choice needs to see it.</summary>
    public struct OrderOption
    {
        public OrderOption(bool own, double created, bool setAside, double first = 0.0,
            bool paused = false, bool later = false)
        {
            Own = own;
            Created = created;
            SetAside = setAside;
            First = first;
            Paused = paused;
            Later = later;
        }

        /// <summary>At his own camp.</summary>
        public bool Own { get; }
        /// <summary>When it went up, so the oldest first.</summary>
        public double Created { get; }
        /// <summary>He stays off it for now.</summary>
        public bool SetAside { get; }
        /// <summary>How long its need has been unmet. Zero when the need has never been unmet.</summary>
        public double First { get; }
        /// <summary>Paused: not taken.</summary>
        public bool Paused { get; }
        /// <summary>Taken for a later build, not started.</summary>
        public bool Later { get; }
    }

    /// <summary>
    /// Which order a settler builds on next, and whether to switch.
    ///
    /// Two orders are compared on how long their needs have been unmet.
    /// </summary>
    public static class OrderChoice
    {
        /// <summary>The index of the order to take: the neediest, then his own camp's, then the oldest, and a later build last.</summary>
        public static int Pick(IReadOnlyList<OrderOption> options)
        {
            // One candidate per rule, all found in one pass; -1 means none was found.
            int neediest = -1, own = -1, older = -1, others = -1;
            for (int i = 0; i < options.Count; i++)
            {
                var o = options[i];
                // Paused and set-aside orders are never picked, so if every order is one of these
                // the result is -1.
                if (o.Paused) continue;
                if (o.SetAside) continue;
                // The comparison is strictly greater, so among equal First values the earliest
                // index wins.
                if (o.First > 0.0 && (neediest < 0 || o.First > options[neediest].First)) neediest = i;
                // This keeps the first own order in list order, not the oldest one.
                if (o.Own && own < 0) own = i;
                // The oldest of each: started builds, and those waiting to be begun.
                if (o.Later)
                {
                    if (others < 0 || o.Created < options[others].Created) others = i;
                }
                else if (older < 0 || o.Created < options[older].Created) older = i;
            }
            // Priority runs from the longest unmet need, to own camp, to the oldest started order,
            // to the oldest later build; with no unmet need and no own order, a started order
            // created at 50 beats a later build created at 10.
            return neediest >= 0 ? neediest : own >= 0 ? own : older >= 0 ? older : others;
        }

        /// <summary>Whether the need behind the other order has been unmet longer.</summary>
        public static bool ShouldSwitch(double currentFirst, double bestOtherFirst) => bestOtherFirst > currentFirst;

        /// <summary>Whether an order set aside stays aside: still blocked, and its need has not grown since.</summary>
        public static bool StillAside(bool blocked, double first, double firstWhenSetAside) => blocked && !(first > firstWhenSetAside);

        /// <summary>
        /// Whether an order is one to switch him onto: its need is unmet, and if he set it
        /// aside, the need has grown since.
        /// </summary>
        public static bool MaySwitchTo(double first, bool setAsideByHim, double firstWhenSetAside)
            => first > 0.0 && (!setAsideByHim || first > firstWhenSetAside);
    }
}
