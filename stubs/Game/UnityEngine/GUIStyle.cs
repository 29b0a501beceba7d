// Stand-in for UnityEngine.GUIStyle: an immediate-mode GUI style; CalcSize measures text by TextMeasure.
namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
        }

        /// <summary>
        /// A new style on each read here, so changes made to it do not carry over to the next read;
        /// Unity returns one cached style.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public float lineHeight => TextMeasure.LineHeight(EffectiveSize, 1f);

        /// <summary>
        /// A size of 0 is measured as 13 here; in Unity, 0 means the font's own default size.
        /// </summary>
        private int EffectiveSize => fontSize > 0 ? fontSize : 13;

        /// <summary>Size of the content on one line, padding included.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var text = TextMeasure.Visible(content?.text, richText);
            var size = TextMeasure.Size(text, EffectiveSize, fontStyle, false, 0f, 1f);
            return new Vector2(size.x + padding.horizontal, size.y + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var text = TextMeasure.Visible(content?.text, richText);
            return TextMeasure.Size(text, EffectiveSize, fontStyle, wordWrap, width - padding.horizontal, 1f).y + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            // Both widths are the one-line width here; Unity gives a word-wrapped style a narrower
            // minimum.
            minWidth = maxWidth = CalcSize(content).x;
        }
    }
}
