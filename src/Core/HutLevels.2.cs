using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// What belongs to a house's level, worked out from the facts alone so the rule is set down once:
    /// which tools it is allowed to carry, how wide a radius it covers, how big its store is, how high
    /// a citizen may build, and whether another house may upgrade.
    /// </summary>
    public static class HutLevels
    {
        public const int MaxLevel = 5;

        /// <summary>
        /// Indexed by level less one, so level 1 allows an axe of tier 1 and level 5 one of tier 6.
        /// </summary>
        private static readonly int[] s_axeTier = { 1, 3, 4, 4, 6 };
        /// <summary>
        /// A level 1 hut allows no pickaxe above tier 0; levels 3 to 5 all stop at tier 3.
        /// </summary>
        private static readonly int[] s_pickaxeTier = { 0, 2, 3, 3, 3 };

        /// <summary>
        /// Any level outside 1 to 5 is treated as the nearest end, so 0 reads as 1 and 9 as 5.
        /// </summary>
        public static int Clamp(int level) => Math.Max(1, Math.Min(MaxLevel, level));

        /// <summary>The highest tier of the kind this house allows (axe or pickaxe, the caps differ).</summary>
        public static int ToolTierCap(ToolKind kind, int level)
        {
            int i = Clamp(level) - 1;
            switch (kind)
            {
                case ToolKind.Axe: return s_axeTier[i];
                case ToolKind.Pickaxe: return s_pickaxeTier[i];
                // A kind without a cap is never limited.
                default: return int.MaxValue;
            }
        }

        /// <summary>The lowest level that allows a given tool tier, 0 if none allows it.</summary>
        public static int LevelForTool(ToolKind kind, int tier)
        {
            // Asking for a pickaxe of tier 4 returns 0, since no level reaches it.
            for (int level = 1; level <= MaxLevel; level++)
                if (ToolTierCap(kind, level) >= tier) return level;
            return 0;
        }

        /// <summary>How far the workers reach from the hut's centre.</summary>
        public static float WorkRadius(float baseRadius, float perLevel, int level) =>
            baseRadius + perLevel * (Clamp(level) - 1);

        /// <summary>How many rows of chest slots the store has.</summary>
        public static int ChestRows(int baseRows, int perLevel, int level) =>
            baseRows + Math.Max(0, perLevel) * (Clamp(level) - 1);

        /// <summary>
        /// Whether a hut may be built at a level: up to the builder hut's level, and one above it
        /// for the builder's own hut.
        /// </summary>
        public static bool MayBuild(int builderHutLevel, int targetLevel, bool ownHut) =>
            targetLevel <= Clamp(builderHutLevel) + (ownHut ? 1 : 0);

        /// <summary>
        /// Whether a hut may be upgraded, and if not the one reason why.
        /// </summary>
        public static UpgradeLock CanUpgrade(int level, bool finished, bool upgrading,
            int highestBuilderHutLevel, bool isBuilderHut, bool takingDown = false,
            int hutCap = MaxLevel)
        {
            // The checks run in order and the first that holds is the one reason returned.
            if (takingDown) return UpgradeLock.TakingDown;
            if (level >= MaxLevel) return UpgradeLock.MaxLevel;
            if (upgrading) return UpgradeLock.Upgrading;
            if (!finished) return UpgradeLock.NotFinished;
            // The town hall cap is tested before the builder hut, so a low hall is reported even
            // when no builder hut exists.
            if (level + 1 > hutCap) return UpgradeLock.TownHallTooLow;
            if (highestBuilderHutLevel <= 0 && !isBuilderHut) return UpgradeLock.NoBuilderHut;
            // A builder hut may always go one level above itself: at level 2 with the best builder
            // hut at 2, it may reach 3.
            int allowed = isBuilderHut ? Math.Max(highestBuilderHutLevel, level + 1) : highestBuilderHutLevel;
            return level + 1 <= allowed ? UpgradeLock.None : UpgradeLock.BuilderTooLow;
        }
    }
}
