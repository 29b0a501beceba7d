// Stand-in for UnityEngine.UI.Text: a UI label keeping its string and font settings; measuring goes through the engine's TextGenerator.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string m_Text = "";

        private TextGenerator m_TextCache;

        private TextGenerator m_TextCacheForLayout;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public bool alignByGeometry { get; set; }

        public bool supportRichText { get; set; } = true;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;

        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public float lineSpacing { get; set; } = 1f;

        /// <summary>Canvas units to pixels: the canvas's scale factor, 1 off a canvas.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // Unity's Text uses the font's own size over fontSize for a non-dynamic font; this
                // stub always uses the canvas scale factor, or 1 if that is not above zero.
                var on = canvas;
                return on != null && on.scaleFactor > 0f ? on.scaleFactor : 1f;
            }
        }

        public TextGenerator cachedTextGenerator => m_TextCache ??= new TextGenerator();

        public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ??= new TextGenerator();

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            // Unlike Unity's Text, alignByGeometry and the rect's pivot are not passed on to the
            // settings.
            var settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.font = font;
            settings.fontSize = fontSize;
            settings.fontStyle = fontStyle;
            settings.lineSpacing = lineSpacing;
            settings.richText = supportRichText;
            settings.textAnchor = alignment;
            settings.horizontalOverflow = horizontalOverflow;
            settings.verticalOverflow = verticalOverflow;
            settings.resizeTextForBestFit = resizeTextForBestFit;
            settings.resizeTextMinSize = resizeTextMinSize;
            settings.resizeTextMaxSize = resizeTextMaxSize;
            settings.color = color;
            settings.scaleFactor = pixelsPerUnit;
            return settings;
        }

        public virtual float preferredWidth =>
            cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        public virtual float preferredHeight
        {
            get
            {
                var rect = rectTransform;
                var width = rect != null ? rect.rect.size.x : 0f;
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(width, 0f))) / pixelsPerUnit;
            }
        }
    }
}
