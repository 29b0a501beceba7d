/*
 * Static rules that map a hut's level (1 to 5) to what it may do. Every lookup passes the level
 * through Clamp, so levels below 1 act as 1 and above MaxLevel act as MaxLevel. CanUpgrade checks
 * its locks in a fixed order and returns the first that applies.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// What a hut may do at each level it has been built up to, as numbers a test can hold.
    /// </summary>
    public static class HutLevels
    {
        public const int MaxLevel = 5;

        public static int Clamp(int level)
        {
            return System.Math.Max(1, System.Math.Min(MaxLevel, level));
        }

        /// <summary>The highest tier this level lets the kind of tool work at. Anything that is
        /// not an axe or a pickaxe has no cap.</summary>
        public static int ToolTierCap(ToolKind kind, int level)
        {
            // Example: level 0 clamps to 1 and gives axe tier 1; level 9 clamps to 5 and gives 6.
            if (kind == ToolKind.Axe) return AxeTier[Clamp(level) - 1];
            if (kind == ToolKind.Pickaxe) return PickaxeTier[Clamp(level) - 1];
            return int.MaxValue;
        }

        /// <summary>The lowest level whose cap allows a tool of this tier, or 0 where none does.</summary>
        public static int LevelForTool(ToolKind kind, int tier)
        {
            // Example: a tier 3 pickaxe fails at level 1 (cap 0) and level 2 (cap 2), then passes
            // at level 3. An axe of tier 7 gives 0.
            for (int level = 1; level <= MaxLevel; ++level)
                if (ToolTierCap(kind, level) >= tier) return level;
            return 0;
        }

        /// <summary>How far from its hut a job may reach at a level: the base radius at level 1
        /// and <paramref name="perLevel"/> more at each step up.</summary>
        public static float WorkRadius(float baseRadius, float perLevel, int level)
        {
            // Example: base 10, 5 per level, level 3 gives 20. A negative perLevel shrinks the
            // radius.
            return baseRadius + perLevel * (Clamp(level) - 1);
        }

        /// <summary>Rows of the storehouse's chests at a level: the configured count at 1, plus
        /// <paramref name="perLevel"/> (never negative) per step after.</summary>
        public static int ChestRows(int baseRows, int perLevel, int level)
        {
            // baseRows itself is not clamped.
            return baseRows + System.Math.Max(0, perLevel) * (Clamp(level) - 1);
        }

        /// <summary>Whether a build site at a level may be worked by a builder from this hut: up
        /// to the builder's hut's own level, or one above it for the hut's own site.</summary>
        public static bool MayBuild(int builderHutLevel, int targetLevel, bool ownHut = false)
        {
            // Example: from a level 2 builder's hut, other huts' sites up to level 2 and the hut's
            // own site up to 3.
            return targetLevel <= Clamp(builderHutLevel) + (ownHut != false ? 1 : 0);
        }

        /// <summary>Whether a hut may be stepped up to its next level. Locks are checked in
        /// order, and the first that holds is the answer.</summary>
        public static UpgradeLock CanUpgrade(int level, bool finished, bool upgrading, int highestBuilderHutLevel,
            bool isBuilderHut, bool takingDown = false, int hutCap = MaxLevel)
        {
            // Because of this order, a hut being taken down reports TakingDown even at MaxLevel.
            if (takingDown) return UpgradeLock.TakingDown;
            if (level >= MaxLevel) return UpgradeLock.MaxLevel;
            if (upgrading) return UpgradeLock.Upgrading;
            if (!finished) return UpgradeLock.NotFinished;
            // The Meadhall sets the cap no hut may step past.
            if (level + 1 > hutCap) return UpgradeLock.TownHallTooLow;
            // Other huts need a builder's hut, and may not step past the highest one. A builder's
            // hut may always step itself up.
            if (highestBuilderHutLevel <= 0 && !isBuilderHut) return UpgradeLock.NoBuilderHut;
            // A builder's hut ranks at least one above itself. At level 3 with the highest
            // builder's hut also 3, the rank is 4 and it may step up; any other hut at level 3
            // would get BuilderTooLow.
            int rank = isBuilderHut ? System.Math.Max(highestBuilderHutLevel, level + 1) : highestBuilderHutLevel;
            if (level + 1 > rank) return UpgradeLock.BuilderTooLow;
            return UpgradeLock.None;
        }

        /// <summary>The tier caps by level: axes 1/3/4/4/6, pickaxes 0/2/3/3/3.</summary>
        private static readonly int[] AxeTier = { 1, 3, 4, 4, 6 };
        private static readonly int[] PickaxeTier = { 0, 2, 3, 3, 3 };
    }
}
