/*
 * Judges whether a measured line fits its panel and whether its font size stays readable, and
 * shortens text to a single line for brief display.
 */
using System;

namespace VikingColonies.Core
{
    public static class TextFit
    {
        public static bool Fits(float needWidth, float needHeight, float hasWidth, float hasHeight)
        {
            return needWidth <= hasWidth + TextFit.Slack && needHeight <= hasHeight + TextFit.Slack;
        }

        /// <summary>
        /// The font size a settled line is written at: its own size where it fits, still legible where the panel forces it
        /// smaller, and otherwise too small.
        /// </summary>
        public const int SmallestReadable = 11;

        /// <summary>The slack a measured line is allowed over its panel.</summary>
        public const float Slack = 1f;

        public static FitVerdict Judge(bool fitsAtDrawnSize, int drawnSize, int ownSize)
        {
            if (!fitsAtDrawnSize)
            {
                return FitVerdict.Cut;
            }
            // A line that fits counts as Fits when drawn at its own size or larger, or at 11 or
            // more. For example, own size 14 drawn at 12 fits, while drawn at 10 it is Small.
            return drawnSize >= ownSize || drawnSize >= TextFit.SmallestReadable ? FitVerdict.Fits : FitVerdict.Small;
        }

        /// <summary>A text on one line, cut to fifty characters.</summary>
        public static string Short(string text)
        {
            string line = (text ?? "").Replace("\r", "").Replace("\n", " / ");
            // Line breaks become " / ". A longer result keeps 47 characters and adds three dots,
            // making exactly 50.
            return line.Length > 50 ? line.Substring(0, 47) + "..." : line;
        }
    }
}
