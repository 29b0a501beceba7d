/*
 * Decides when a camp may be raised a ring and when an old fire should go. NextLevel first asks
 * what the hall allows, then whether the builder's hut can build that level. WaitsForBuilder
 * reports the case where only the hut is missing. LookAgain spaces out rechecks of a failed spot.
 * TakesDownOldFire and SweepsOldFire choose whether a stale fire goes, and which of several fires
 * found together removes it.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The terms the next camp ring is to stand to, and when an older fire at another site is taken down.
    /// </summary>
    public static class CampRules
    {
        /// <summary>
        /// The lowest camp level that may be extended.
        /// </summary>
        public const int FirstLevel = 1;

        /// <summary>How long to wait before looking again at a spot that came out wrong, so a slow build is not re-searched every few seconds.</summary>
        public const double RedRecheckSeconds = 60d;

        public const float OldFireReach = 14f;

        /// <summary>
        /// The level the next camp ring may be raised to, or 0 when none may be drawn right now: one above the camp's
        /// own, no higher than the hall allows and never above five, never while busy, and only where the builder's
        /// hut may build that level.
        /// </summary>
        public static int NextLevel(int hallLevel, int campLevel, bool busy, int builderHutLevel)
        {
            // If the hall allows a level but no builder's hut exists, the level 0 means nothing
            // may be drawn.
            int level = HallAllows(hallLevel, campLevel, busy);
            return level > 0 && builderHutLevel > 0 && HutLevels.MayBuild(builderHutLevel, level) ? level : 0;
        }

        /// <summary>True while the hall's plan is sound but the builder's hut is what is missing.</summary>
        public static bool WaitsForBuilder(int hallLevel, int campLevel, bool busy, int builderHutLevel)
        {
            // This is true exactly when HallAllows gives a level but the hut is absent or
            // HutLevels refuses it. Being busy or under FirstLevel therefore never reads as
            // waiting.
            return HallAllows(hallLevel, campLevel, busy) > 0 && NextLevel(hallLevel, campLevel, busy, builderHutLevel) == 0;
        }

        /// <summary>The hall-sound part of NextLevel before the builder's hut is asked.</summary>
        static int HallAllows(int hallLevel, int campLevel, bool busy)
        {
            // A camp below FirstLevel, or a busy one, is never extended.
            if (busy || campLevel < FirstLevel) return 0;
            int level = campLevel + 1;
            // For example, camp 2 with a clamped hall level of 3 gives 3. Camp 3 under the same
            // hall gives 0, and no ring above 5 is ever offered.
            return level <= Math.Min(5, TownHallLevels.Clamp(hallLevel)) ? level : 0;
        }

        /// <summary>
        /// Whether a spot that came out wrong is checked again, once <see cref="RedRecheckSeconds"/> have run since
        /// the last look.
        /// </summary>
        public static bool LookAgain(double lastRedAt, double now)
        {
            // For example, last at 100 and now at 159.9 gives false, while now at 160 gives true.
            return now - lastRedAt >= RedRecheckSeconds;
        }

        /// <summary>
        /// Whether an older fire must be taken down: a fire of another, known site whose site no longer stands, and
        /// not one built in a house.
        /// </summary>
        public static bool TakesDownOldFire(bool isFire, string site, string thisSite, bool siteStands,
            bool inAHouse = false)
        {
            // A fire with no recorded site, or one from this site, is never taken down.
            return isFire && !inAHouse && !string.IsNullOrEmpty(site)
                && site != thisSite && !siteStands;
        }

        /// <summary>
        /// Whether this fire is the one of those found together that sweeps the old fire: the nearest, with a stable
        /// tie-break on the site, so two equal fires cannot both decide they were chosen.
        /// </summary>
        /// <param name="me">This fire's site.</param>
        /// <param name="camps">The sites of the camps found together.</param>
        /// <param name="gaps">How far each of those camps stands.</param>
        public static bool SweepsOldFire(string me, IReadOnlyList<string> camps, IReadOnlyList<float> gaps)
        {
            int nearest = -1;
            // The camps and gaps lists are read by the same index, so they must be the same
            // length. At equal gaps the ordinal-smaller site wins, so sites "b" and "a" at 3.0
            // both pick "a".
            for (int i = 0; i < camps.Count; i++)
                if (nearest < 0 || gaps[i] < gaps[nearest]
                    || (gaps[i] == gaps[nearest] && string.CompareOrdinal(camps[i], camps[nearest]) < 0))
                    nearest = i;
            // An empty list picks no one, so nothing sweeps.
            return nearest >= 0 && camps[nearest] == me;
        }
    }
}
