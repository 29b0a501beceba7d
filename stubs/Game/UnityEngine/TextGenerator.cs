// Stand-in for UnityEngine.TextGenerator: lays text out by TextMeasure's glyph widths (sizes in pixels at scaleFactor).
using System;

namespace UnityEngine
{
    public sealed class TextGenerator
    {
        public TextGenerator() { }

        public TextGenerator(int initialCapacity) { }

        public int fontSizeUsedForBestFit { get; private set; }
        public int lineCount { get; private set; }
        public int characterCount { get; private set; }
        public Rect rectExtents { get; private set; }

        private static float Scale(TextGenerationSettings s) => s.scaleFactor <= 0f ? 1f : s.scaleFactor;

        private static Vector2 Measure(string str, TextGenerationSettings s, int size)
        {
            var text = TextMeasure.Visible(str, s.richText);
            var scale = Scale(s);
            var wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0f;
            return TextMeasure.Size(text, (int)Math.Round(size * scale), s.fontStyle, wrap, s.generationExtents.x, s.lineSpacing);
        }

        /// <summary>The size used: the font size, or with best fit the largest size (min..max) that fits the extents.</summary>
        private static int FitSize(string str, TextGenerationSettings s)
        {
            if (!s.resizeTextForBestFit) return s.fontSize;
            for (var size = s.resizeTextMaxSize; size > s.resizeTextMinSize; size--)
            {
                var m = Measure(str, s, size);
                if ((s.generationExtents.x <= 0f || m.x <= s.generationExtents.x) && (s.generationExtents.y <= 0f || m.y <= s.generationExtents.y)) return size;
            }
            return s.resizeTextMinSize;
        }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            var size = FitSize(str, settings);
            fontSizeUsedForBestFit = (int)Math.Round(size * Scale(settings));
            var m = Measure(str, settings, size);
            var wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f;
            lineCount = TextMeasure.Lines(TextMeasure.Visible(str, settings.richText), fontSizeUsedForBestFit, settings.fontStyle, wrap, settings.generationExtents.x).Count;
            characterCount = (str ?? "").Length;
            rectExtents = new Rect(0f, 0f, m.x, m.y);
            // Always true here; Unity's Populate returns false when generation fails.
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings) => Measure(str, settings, settings.fontSize).x;

        public float GetPreferredHeight(string str, TextGenerationSettings settings) => Measure(str, settings, settings.fontSize).y;

        public void Invalidate() { }
    }
}
