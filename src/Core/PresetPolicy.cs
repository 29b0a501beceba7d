/*
 * Holds the six difficulty-bound values for each preset and decides which difficulty a save is
 * read back as. OnLoad compares the current values with a preset's row through Matches, but only
 * on the fields flagged in bound, so a value outside those flags can change without turning the
 * choice to Custom. FromWorld maps a world's preset name onto one of the three presets.
 */
namespace VikingColonies.Core
{
    using System;

    // One preset: the rows difficulty binds - work speed when hungry, a newcomer's food, gear
    // wear, yield, upkeep and the danger shift.
    public sealed class PresetRow
    {
        public float HungryWorkSpeed { get; }

        public int NewcomerFood { get; }

        public int GearWear { get; }

        public float YieldScale { get; }

        public float UpkeepScale { get; }

        public int DangerShift { get; }

        public PresetRow(
            float hungryWorkSpeed, int newcomerFood, int gearWear,
            float yieldScale, float upkeepScale, int dangerShift)
        {
            HungryWorkSpeed = hungryWorkSpeed;
            NewcomerFood = newcomerFood;
            GearWear = gearWear;
            YieldScale = yieldScale;
            UpkeepScale = upkeepScale;
            DangerShift = dangerShift;
        }
    }

    // The three difficulty presets: the named values of Relaxed, Normal and Hardcore, and how a
    // saved choice is read back at load.
    public static class DifficultyPreset
    {
        // The rows whose catalogue entries are difficulty-bound today.
        public const PresetFields BoundToday = PresetFields.HungryWorkSpeed | PresetFields.NewcomerFood | PresetFields.GearWear;

        // How near two values must be to count as the same.
        private const float Close = 0.001f;

        /// <summary>
        /// Each row lists, in constructor order, hungry work speed, newcomer food, gear wear,
        /// yield, upkeep and danger shift.
        /// </summary>
        private static readonly PresetRow s_relaxed = new PresetRow(0.75f, 3, 50, 1.5f, 0.5f, -1);
        private static readonly PresetRow s_normal = new PresetRow(0.5f, 5, 100, 1f, 1f, 0);
        private static readonly PresetRow s_hardcore = new PresetRow(0.35f, 8, 150, 0.75f, 1.5f, 1);

        public static PresetRow Row(Difficulty difficulty)
        {
            // Any value but Relaxed and Hardcore, Custom and FollowWorld included, gets Normal's
            // row.
            switch (difficulty)
            {
                case Difficulty.Relaxed:
                    return s_relaxed;
                case Difficulty.Hardcore:
                    return s_hardcore;
                default:
                    return s_normal;
            }
        }

        // Whether the current values match a row in every bound field.
        private static bool Matches(PresetRow row, PresetRow current, PresetFields bound)
        {
            // A null current never matches. Float fields match within Close, so 0.3504 matches
            // 0.35, while int fields must be equal.
            return current != null
                && (!Has(bound, PresetFields.HungryWorkSpeed) || Near(row.HungryWorkSpeed, current.HungryWorkSpeed))
                && (!Has(bound, PresetFields.NewcomerFood) || row.NewcomerFood == current.NewcomerFood)
                && (!Has(bound, PresetFields.GearWear) || row.GearWear == current.GearWear)
                && (!Has(bound, PresetFields.YieldScale) || Near(row.YieldScale, current.YieldScale))
                && (!Has(bound, PresetFields.UpkeepScale) || Near(row.UpkeepScale, current.UpkeepScale))
                && (!Has(bound, PresetFields.DangerShift) || row.DangerShift == current.DangerShift);
        }

        private static bool Has(PresetFields bound, PresetFields field)
        {
            // True when the two sets of flags share any bit.
            return (bound & field) != 0;
        }

        private static bool Near(float a, float b)
        {
            return Math.Abs(a - b) <= Close;
        }

        // Difficulty's choice read at load: a file without the key is Normal when the rows match
        // Normal's and Custom otherwise; Custom and FollowWorld are read as themselves; a preset
        // whose row the current values no longer match is Custom.
        public static Difficulty OnLoad(Difficulty saved, bool keyWasInFile, PresetRow current,
            PresetFields bound = PresetFields.HungryWorkSpeed | PresetFields.NewcomerFood | PresetFields.GearWear)
        {
            // The default bound is the same three flags as BoundToday. With the key missing, a
            // current of 0.5, 5 and 100 gives Normal; any other newcomer food gives Custom, and so
            // does a null current.
            if (!keyWasInFile)
            {
                return Matches(s_normal, current, bound) ? Difficulty.Normal : Difficulty.Custom;
            }

            // Custom and FollowWorld are kept without looking at current at all, even a null one.
            if (saved == Difficulty.Custom || saved == Difficulty.FollowWorld)
            {
                return saved;
            }

            // A saved Hardcore with a current of 0.35, 8 and 150 stays Hardcore; a gear wear of
            // 140 makes it Custom.
            return !Matches(Row(saved), current, bound)
                ? Difficulty.Custom
                : saved;
        }

        // The preset a world's "preset <name>" means, or Normal when the name isn't one of them.
        public static Difficulty FromWorld(string presetKey)
        {
            // The key is trimmed and lower-cased first and the prefix is optional, so "Preset
            // Hard" and "hard" both give Hardcore.
            var key = (presetKey ?? "").Trim().ToLowerInvariant();
            if (key.StartsWith("preset ", StringComparison.Ordinal))
            {
                key = key.Substring("preset ".Length).Trim();
            }

            // Normal is the fallback for "normal", unknown names, null and empty alike.
            switch (key)
            {
                case "casual":
                case "easy":
                case "hammer":
                    return Difficulty.Relaxed;
                case "hard":
                case "hardcore":
                    return Difficulty.Hardcore;
                default:
                    return Difficulty.Normal;
            }
        }
    }
}
