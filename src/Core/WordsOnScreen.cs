/*
 * Filters scene labels to those in front of the camera and inside the viewport less a small
 * margin, then keeps only the nearest few, ordered by distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Which labels in a scene are worth showing: those on screen, and only the few nearest.
    public static class WordsOnScreen
    {
        public const float Margin = 0.02f;
        public const int MostAtOnce = 8;

        public static bool Shows(float viewportX, float viewportY, float depth)
        {
            // Viewport coordinates run from 0 to 1: an x of 0.01 is dropped and 0.02 kept; a depth
            // of zero or less means behind the camera.
            return depth > 0f && viewportX >= Margin && viewportX <= 1f - Margin
                && viewportY >= Margin && viewportY <= 1f - Margin;
        }

        // The indexes of the nearest ``most``, nearest first, ties by index.
        public static List<int> Nearest(IReadOnlyList<float> distances, int most)
        {
            return Enumerable.Range(0, distances.Count)
                .OrderBy(i => distances[i]).ThenBy(i => i)
                .Take(most).ToList();
        }

        // ``pairOf`` gives the index of a label's partner, or -1 for a label on its own.
        // A pair is kept or dropped as a unit and counts two against the cap.
        public static List<int> Nearest(IReadOnlyList<float> distances, int most, IReadOnlyList<int> pairOf)
        {
            List<int> keep = new List<int>();
            HashSet<int> settled = new HashSet<int>();
            foreach (int index in Enumerable.Range(0, distances.Count)
                .OrderBy(i => distances[i]).ThenBy(i => i))
            {
                if (!settled.Add(index)) continue;
                int other = pairOf[index];
                if (other < 0) { if (keep.Count < most) keep.Add(index); continue; }
                // The partner is settled even when the pair is dropped, so it can never come in
                // alone later.
                settled.Add(other);
                // With most at 8 and seven already kept, a pair is skipped, but a later single
                // label can still take the eighth place.
                if (keep.Count + 2 <= most) { keep.Add(index); keep.Add(other); }
            }
            return keep;
        }
    }
}
