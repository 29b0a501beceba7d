using System.Collections.Generic;

namespace VikingColonies.Core
{
    // How often each site has been given up on. A site given up on
    // LeaveAfter times is left.
    public sealed class SiteGiveUps
    {
        public const int LeaveAfter = 3;
        readonly Dictionary<string, int> _count = new Dictionary<string, int>();

        public void Add(string key)
        {
            // A null key is ignored, so it never counts toward leaving.
            if (key == null) return;
            _count.TryGetValue(key, out var n);
            _count[key] = n + 1;
        }

        // Trees, logs, stumps and rock are what hold a site.
        public static bool HoldsTheSite(ClearKind kind)
        {
            return kind == ClearKind.Tree || kind == ClearKind.Log || kind == ClearKind.Stump
                || kind == ClearKind.Rock;
        }

        // Whether a site is left: often enough given up on, and the worker is
        // not in the building.
        public bool Left(string key, bool inTheBuilding)
        {
            // Being in the building always overrides the count, so the site is not left.
            return !inTheBuilding && key != null
                && _count.TryGetValue(key, out var n) && n >= LeaveAfter;
        }

        public void Clear() { _count.Clear(); }
    }

    // Working a rock from where the settler stands.
    public static class RockWork
    {
        public const float FromHereReach = 4f;
        public const float KeepMargin = 1f;

        // How many times a settler may step back before the rock is kept
        // from wherever they stand.
        public const int MaxWalkBacks = 3;

        public static bool FromHere(bool stuck, bool rockPart, float distance)
        {
            return stuck && rockPart && distance <= FromHereReach;
        }

        // Within reach plus the margin, or after enough steps back.
        public static bool KeepsFromHere(bool rockPart, float distance, int walkBacks)
        {
            // The extra margin lets a rock be kept a little beyond the reach that FromHere needs.
            // After three step-backs, distance no longer matters.
            return rockPart && (distance <= FromHereReach + KeepMargin || walkBacks >= MaxWalkBacks);
        }
    }
}
