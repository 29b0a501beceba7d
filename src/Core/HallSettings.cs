/*
 * Holds the hall's settings and the perks its level yields as read-only values. The settings
 * constructor clamps negative growth and settler counts to zero but keeps BaseRadius as given. A
 * default instance skips the constructor, so its clamps never run and every field reads as zero or
 * false.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    ///     The hall's settings: whether it is on, how far it holds out and how that grows per level, and how many
    ///     settlers it keeps.
    /// </summary>
    public struct HallSettings
    {
        public HallSettings(bool enabled, float baseRadius, float radiusPerLevel, int settlersAtLevel1,
            int settlersPerLevel, int maxSettlers)
        {
            Enabled = enabled;
            BaseRadius = baseRadius;
            RadiusPerLevel = Math.Max(0f, radiusPerLevel);
            SettlersAtLevel1 = Math.Max(0, settlersAtLevel1);
            SettlersPerLevel = Math.Max(0, settlersPerLevel);
            MaxSettlers = Math.Max(0, maxSettlers);
        }

        public bool Enabled { get; }
        public float BaseRadius { get; }
        public float RadiusPerLevel { get; }
        public int SettlersAtLevel1 { get; }
        public int SettlersPerLevel { get; }
        public int MaxSettlers { get; }
    }

    /// <summary>
    ///     What the hall's own level buys it: how far it holds out, how many settlers the colony keeps, and the
    ///     highest level a hut may be raised to.
    /// </summary>
    public struct HallPerks
    {
        public HallPerks(float radius, int settlers, int hutCap)
        {
            // Values are stored as given, without clamping.
            Radius = radius;
            Settlers = settlers;
            HutCap = hutCap;
        }

        public float Radius { get; }
        public int Settlers { get; }
        public int HutCap { get; }
    }
}
