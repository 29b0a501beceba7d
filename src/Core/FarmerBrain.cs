/*
 * Picks a farmer's next action from a snapshot of the farmer's situation, and sizes the seed
 * batches fetched from a chest. Decide checks conditions in a fixed priority order and returns on
 * the first that holds. PlotTally and FieldWords turn counts of plots into status text. SeedBatch
 * bounds a seed trip by need, chest, hand and bundle size.
 */
using System;
using System.Linq;

namespace VikingColonies.Core
{
    public static class FarmerBrain
    {
        /// <summary>
        /// Order matters: having a hut, full storage, night and a full load all come before any
        /// field work.
        /// </summary>
        public static FarmerAction Decide(FarmerSituation s)
        {
            // Seeds about to be planted do not count as load: when a plot is plantable, the seeds
            // in hand, clamped to 0 through CarryTotal, are taken off. With CarryTotal 12 and 5
            // seeds in hand, carried is 7 if a plot is plantable and 12 if not.
            int carried = Math.Max(0, s.CarryTotal - (s.PlantablePlot ? Math.Min(Math.Max(0, s.SeedsInHand), s.CarryTotal) : 0));
            if (!s.HasHut) return FarmerAction.Unemployed;
            if (s.StorageFull && carried > 0) return FarmerAction.WaitStorageFull;
            if (s.IsNight)
                return carried > 0 ? FarmerAction.Deposit : FarmerAction.Rest;
            // Capacity is taken as at least 1, so a capacity of zero or below sends any load to be
            // deposited.
            if (carried >= Math.Max(1, s.CarryCapacity))
                return FarmerAction.Deposit;
            if (!s.HasField)
                return carried > 0 ? FarmerAction.Deposit : FarmerAction.WaitNoField;
            if (s.DropsNearby) return FarmerAction.Gather;
            if (s.RipeCrop) return FarmerAction.Harvest;
            if (s.PlantablePlot && s.SeedToPlant) return FarmerAction.Plant;
            if (s.UncultivatedPlot && s.HasCultivator) return FarmerAction.Cultivate;
            // A part load is delivered only once no field task is left.
            if (carried > 0) return FarmerAction.Deposit;
            if (s.UncultivatedPlot) return FarmerAction.WaitNeedsCultivator;
            if (s.PlantablePlot) return FarmerAction.WaitNeedsSeeds;
            return FarmerAction.WaitGrowing;
        }
    }

    public sealed class PlotTally
    {
        public int Fields;
        public int Plots;
        public int Building;
        public int Water;
        public int Slope;
        public int Blocked;
        /// <summary>
        /// Each count of blocked plots is taken off the total. With 20 plots, 3 by a building and 2
        /// in water, and nothing else, 15 are usable.
        /// </summary>
        public int Usable => Plots - Building - Water - Slope - Blocked;
    }

    public static class FieldWords
    {
        // The status shown when a settler has no field to work: none marked at all, or fields
        // whose ground holds no usable plot.
        public static string NoFieldStatus(int fields) => fields > 0
            ? "$vc_status_field_no_ground" : "$vc_status_needs $vc_a_field";

        public static bool ShowsFieldTip(int fields) => fields == 0;

        public static string Tally(PlotTally t)
        {
            // For 1 field with 6 plots and none usable, the text begins "1 field, 6 plots, none
            // free: ".
            return string.Format("{0} field{1}, {2} plots, {3}: ",
                    t.Fields, t.Fields == 1 ? "" : "s", t.Plots, t.Usable > 0 ? t.Usable + " free" : "none free")
                + string.Format("{0} by a building, {1} in water, {2} off the marker's height, {3} with something on them",
                    t.Building, t.Water, t.Slope, t.Blocked);
        }
    }

    public static class SeedBatch
    {
        public const int Max = 20;
        public const float RetrySeconds = 2f;

        /// <summary>
        /// An empty trip waits RetrySeconds before looking again. Any non-zero amount looks again
        /// at once.
        /// </summary>
        public static float LookAgainIn(int taken) => taken != 0 ? 0f : RetrySeconds;

        // How many seeds one trip to the chest may bring: no more than the plots ask for, no more
        // than the chest holds, no more than fills the hand up to a batch, and always in whole
        // bundles of the crop's seed count.
        public static int ToTake(int plotsWanting, int seedCount, int inChest, int inHand)
        {
            // For example, with 3 plots wanting, seedCount 3, 10 in the chest and 2 in hand: need
            // is 9 - 2 = 7, room is 18, and mine is 7. Rounding down to whole bundles of 3 gives
            // 6.
            int each = Math.Max(1, seedCount);
            int need = Math.Max(0, plotsWanting * each - Math.Max(0, inHand));
            int room = Math.Max(0, Max - Math.Max(0, inHand));
            int mine = Math.Min(need, Math.Min(room, Math.Max(0, inChest)));
            return mine - mine % each;
        }
    }
}
