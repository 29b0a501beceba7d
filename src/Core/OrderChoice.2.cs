namespace VikingColonies.Core
{
    /// <summary>One order a builder's hut could take, as the choice sees it.</summary>
    public struct OrderOption
    {
        public OrderOption(bool own, double created, bool setAside, double first = 0, bool paused = false, bool later = false)
        {
            Own = own;
            Created = created;
            SetAside = setAside;
            First = first;
            Paused = paused;
            Later = later;
        }

        public bool Own { get; }

        /// <summary>When the order was made; the oldest is taken first.</summary>
        public double Created { get; }

        public bool SetAside { get; }

        /// <summary>How much the order has ready to take first, 0 when nothing.</summary>
        public double First { get; }

        public bool Paused { get; }

        /// <summary>Put off for later: taken only when nothing else is there.</summary>
        public bool Later { get; }
    }

    public static class OrderChoice
    {
        /// <summary>
        /// The index of the order to take, in list order; -1 when there is nothing he should take.
        /// Paused and set-aside orders are never taken. The one with the most ready first wins,
        /// then his own, then the oldest, then the oldest of those put off for later.
        /// </summary>
        public static int Pick(System.Collections.Generic.IReadOnlyList<OrderOption> options)
        {
            int biggestNow = -1;
            int thisHisOwn = -1;
            int oldest = -1;
            int oldestLater = -1;
            for (int i = 0; i < options.Count; i++)
            {
                OrderOption o = options[i];
                if (o.Paused || o.SetAside)
                    continue;
                // Strictly greater, so among equal amounts ready the first one in the list stays.
                if (o.First > 0 && (biggestNow < 0 || o.First > options[biggestNow].First))
                    biggestNow = i;
                // His own order is the first one in the list that is his, not the oldest.
                if (o.Own && thisHisOwn < 0)
                    thisHisOwn = i;
                if (o.Later)
                {
                    // Orders put off for later are ranked apart from the rest, so the oldest of
                    // them is chosen only when no other order is left.
                    if (oldestLater < 0 || o.Created < options[oldestLater].Created)
                        oldestLater = i;
                }
                else if (oldest < 0 || o.Created < options[oldest].Created)
                    oldest = i;
            }

            if (biggestNow >= 0)
                return biggestNow;
            if (thisHisOwn >= 0)
                return thisHisOwn;
            if (oldest >= 0)
                return oldest;
            return oldestLater;
        }

        /// <summary>
        /// Whether a builder should walk away from his order for another; equal does not
        /// count, so he moves only when he has something to gain.
        /// </summary>
        public static bool ShouldSwitch(double currentFirst, double bestOtherFirst)
        {
            return bestOtherFirst > currentFirst;
        }

        /// <summary>
        /// Whether an order that was set aside stays aside: while it is blocked and has
        /// not got any further than when it was set aside.
        /// </summary>
        public static bool StillAside(bool blocked, double first, double firstWhenSetAside)
        {
            // Written as !(a > b) rather than a <= b, so a NaN amount also keeps the order aside.
            return blocked && !(first > firstWhenSetAside);
        }

        /// <summary>
        /// Whether a builder may move to an order: it must have something ready, and one he
        /// set aside himself only once it has got further than it stood then.
        /// </summary>
        public static bool MaySwitchTo(double first, bool setAsideByHim, double firstWhenSetAside)
        {
            return first > 0 && (!setAsideByHim || first > firstWhenSetAside);
        }
    }
}
