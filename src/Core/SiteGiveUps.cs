/*
 * Counts give-ups per obstacle key, so that an obstacle is left alone after three give-ups unless
 * the settler is inside the building. It also decides when a rock part is worked from where the
 * settler stands.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // How often the builders gave up on each obstacle.
    public sealed class SiteGiveUps
    {
        public const int LeaveAfter = 3;

        private readonly Dictionary<string, int> _count = new Dictionary<string, int>();

        public void Add(string key)
        {
            if (key == null) return;
            // TryGetValue leaves n at 0 for a new key, so the first Add stores 1.
            _count.TryGetValue(key, out int n);
            _count[key] = n + 1;
        }

        // Left alone after LeaveAfter give-ups, unless the settler is in the building.
        public bool Left(string key, bool inTheBuilding)
        {
            return !inTheBuilding && key != null
                && _count.TryGetValue(key, out int n) && n >= LeaveAfter;
        }

        public static bool HoldsTheSite(ClearKind kind)
        {
            return kind == ClearKind.Tree || kind == ClearKind.Log || kind == ClearKind.Stump
                || kind == ClearKind.Rock;
        }

        public void Clear() => _count.Clear();
    }

    // When a rock part is worked from where the settler stands.
    public static class RockWork
    {
        public const float FromHereReach = 4f;

        public const float KeepMargin = 1f;

        public const int MaxWalkBacks = 3;

        public static bool FromHere(bool stuck, bool rockPart, float distance)
        {
            return stuck && rockPart && distance <= FromHereReach;
        }

        public static bool KeepsFromHere(bool rockPart, float distance, int walkBacks)
        {
            // Once work has started it goes on up to 5 metres, one more than the 4 needed to
            // begin, or at any distance after three walk-backs, so a settler who drifts just past
            // 4 metres keeps working.
            return rockPart && (distance <= FromHereReach + KeepMargin || walkBacks >= MaxWalkBacks);
        }
    }
}
