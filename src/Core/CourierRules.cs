namespace VikingColonies.Core
{
    /// <summary>
    /// A Storehouse's couriers — how many it calls out, and what one of them carries by its level.
    /// </summary>
    public static class CourierRules
    {
        /// <summary>
        /// A fill fraction, 0 to 1, compared against CourierSite.Fill.
        /// </summary>
        public const float FullShare = 0.75f;

        /// <summary>
        /// A count of items.
        /// </summary>
        public const int PickupAtLeast = 10;

        /// <summary>Couriers it can call out — the same count as guards per level.</summary>
        public static int Couriers(int level) => GuardLevels.Guards(level);

        /// <summary>
        /// What one courier carries, by level: the base, plus the step per level above the first.
        /// </summary>
        public static int Load(int level, int carry, int perLevel) =>
            carry + perLevel * (HutLevels.Clamp(level) - 1);

        /// <summary>
        /// Top a colony's needs up in free time only while no Storehouse has a courier to do it.
        /// </summary>
        public static bool FreeTimeCarries(bool storehouseHasCourier) => !storehouseHasCourier;

        /// <summary>
        /// Whether a building carries a Take-rest switch: every colony workplace does, but the
        /// Town Hall, the Builder Hut and the Storehouse have none.
        /// </summary>
        public static bool HasTakeRestSwitch(bool isTownHall, bool isBuilderHut, bool isStorehouse)
            => !isTownHall && !isBuilderHut && !isStorehouse;
    }
}
