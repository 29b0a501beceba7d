using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The two questions the floating words ask of one camera: is a point on the screen, and which of them to
    /// keep when only some may show.
    /// </summary>
    public static class WordsOnScreen
    {
        /// <summary>How far inside the screen's edges a point must be, as a fraction of the view.</summary>
        public const float Margin = 0.02f;
        /// <summary>At most this many float at once; the nearer ones win.</summary>
        public const int MostAtOnce = 8;

        /// <summary>
        /// Not behind the camera, and within the screen's edges by <see cref="Margin"/> — a fraction of the
        /// view, so the test holds at any window size and aspect.
        /// </summary>
        public static bool Shows(float viewportX, float viewportY, float depth)
        {
            // A depth of zero or less means the point lies behind the camera. Its projected
            // coordinates can still fall inside the view.
            return depth > 0f
                && viewportX >= Margin && viewportX <= 1f - Margin
                && viewportY >= Margin && viewportY <= 1f - Margin;
        }

        /// <summary>The <paramref name="most"/> nearest of the points, nearest first — ties to the earlier one.</summary>
        public static List<int> Nearest(IReadOnlyList<float> distances, int most)
        {
            // Sorting by index after distance keeps equal distances in input order. A most of zero
            // or less yields an empty list.
            return Enumerable.Range(0, distances.Count)
                .OrderBy(i => distances[i])
                .ThenBy(i => i)
                .Take(most)
                .ToList();
        }
    }
}
