// Stand-in for UnityEngine.UI.Text: a UI label keeping its string and font settings; measuring goes through the engine's TextGenerator.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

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
    }
}
