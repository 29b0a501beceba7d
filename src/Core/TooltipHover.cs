/*
 * Decides on each frame whether a hovered tile's tooltip waits, shows, stays or hides, and how far
 * to move it to bring it onto the screen. Next reads the hover flag, shown flag and timer that the
 * caller keeps. CanvasReadable gives Next its last argument, and OntoScreen gives the offset once
 * the tooltip shows.
 */
namespace VikingColonies.Core
{
    /// <summary>
    ///     What hovering a tile calls for next, when the pointer is over it on a new frame.
    /// </summary>
    public enum TooltipStep
    {
        /// <summary>The pointer just came onto it; the hover counts from here.</summary>
        Wait,

        /// <summary>Its hover has counted long enough with only the showing missing.</summary>
        Show,

        /// <summary>The pointer is over it still, and on it where it showed.</summary>
        Keep,

        /// <summary>The pointer is not on it any more.</summary>
        Hide
    }

    public static class TooltipHover
    {
        /// <summary>
        ///     How long the pointer rests on a tile before its tooltip shows.
        /// </summary>
        public const float Delay = 0.5f;

        /// <summary>
        ///     Whether hovering on a new frame waits, shows the tooltip, keeps it, or takes it away. A shown tooltip
        ///     is kept while the pointer is inside it or its size cannot be read.
        /// </summary>
        public static TooltipStep Next(bool hovered, bool shown, float timer, bool pointerInside,
            bool canvasReadable = true)
        {
            if (!hovered) return TooltipStep.Hide;
            // The timer must pass Delay strictly, so at exactly 0.5 it still waits.
            if (!shown) return timer > Delay ? TooltipStep.Show : TooltipStep.Wait;
            return pointerInside || !canvasReadable ? TooltipStep.Keep : TooltipStep.Hide;
        }

        /// <summary>
        ///     Whether a tooltip's rectangle has any size at all; one still being built has none.
        /// </summary>
        public static bool CanvasReadable(float minX, float minY, float maxX, float maxY)
        {
            return maxX > minX && maxY > minY;
        }

        /// <summary>
        ///     How far to move a tooltip's rectangle to bring it onto a screen of this size; when it is larger than the
        ///     screen, its left edge and its top edge are kept on screen.
        /// </summary>
        public static void OntoScreen(float minX, float minY, float maxX, float maxY, float width, float height,
            out float dx, out float dy)
        {
            // An overflow past the right edge is pulled back first, and then the left edge
            // overrides it. A rectangle from -50 to 850 on an 800-wide screen gets dx 50, not -50.
            dx = maxX > width ? width - maxX : 0f;
            if (minX + dx < 0f) dx = -minX;
            // Likewise a negative minY is pushed in first, and then an overflow of maxY past
            // height overrides it.
            dy = minY < 0f ? -minY : 0f;
            if (maxY + dy > height) dy = height - maxY;
        }
    }
}
