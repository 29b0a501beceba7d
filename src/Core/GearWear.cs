using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// How settlers' gear wears and where it is mended: the wear per use, the colony's wear
    /// percent, when a piece is broken or due for mending, and which bench at which level mends it.
    /// </summary>
    public static class GearWear
    {
        /// <summary>The highest gear wear percent the setting takes.</summary>
        public const int MaxPercent = 200;

        /// <summary>The share of a use's drain a settler's swing costs.</summary>
        public const float UseShare = 0.1f;

        /// <summary>A whole piece at or under this share of its durability is due for mending.</summary>
        public const float DueShare = 0.5f;

        /// <summary>The setting as a percent from 0 to <see cref="MaxPercent"/>.</summary>
        public static int ClampPercent(int percent) => Math.Max(0, Math.Min(MaxPercent, percent));

        /// <summary>Gear wears while the percent is above zero and building is not free.</summary>
        public static bool Wears(int percent, bool buildersFree) => percent > 0 && !buildersFree;

        /// <summary>The durability after <paramref name="uses"/> uses: drain x 0.1 x percent / 100 x the
        /// world's durability rate each, never under zero.</summary>
        public static float After(float before, float drain, float uses, int percent, float durabilityRate)
        {
            float after = before - drain * UseShare * uses * percent / 100f * durabilityRate;
            return after < 0f ? 0f : after;
        }

        /// <summary>A piece that wears is broken once its durability is spent.</summary>
        public static bool Broken(float durability, bool useDurability) => useDurability && durability <= 0f;

        /// <summary>Whether a piece is due for mending: broken, or (when <paramref name="wholeToo"/>)
        /// worn to half its durability or less.</summary>
        public static bool RepairDue(float durability, float maxDurability, bool wholeToo)
        {
            if (maxDurability <= 0f) return false;
            if (durability <= 0f) return true;
            return wholeToo && durability <= maxDurability * DueShare;
        }

        /// <summary>The bench that mends a piece: its recipe's repair station, else the station it is made at.</summary>
        public static string RepairStationFor(string craftStation, string repairStation)
            => !string.IsNullOrEmpty(repairStation) ? repairStation : craftStation ?? "";

        /// <summary>The bench level a piece needs: its recipe's minimum, at least 1.</summary>
        public static int LevelNeeded(int minStationLevel) => Math.Max(1, minStationLevel);

        /// <summary>Whether the bench named <paramref name="stationName"/> at <paramref name="stationLevel"/> mends
        /// the piece: a mendable piece, the right bench, high enough, and a piece of this world level or above.</summary>
        public static bool CanRepairAt(string craftStation, string repairStation, string stationName, int stationLevel,
            int minStationLevel, int itemWorldLevel, int worldLevel, bool canBeRepaired)
        {
            string wanted = RepairStationFor(craftStation, repairStation);
            return canBeRepaired && wanted.Length > 0 && wanted == stationName
                && stationLevel >= LevelNeeded(minStationLevel) && itemWorldLevel >= worldLevel;
        }
    }
}
