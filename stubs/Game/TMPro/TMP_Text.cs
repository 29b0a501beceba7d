// Stand-in for TMPro.TMP_Text: a rich text label, on a UI canvas or in the world, keeping its string and font settings; drawing does nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public bool richText { get; set; } = true;

        public float fontSize { get; set; } = 36f;

        public bool enableAutoSizing { get; set; }

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public TMP_FontAsset font { get; set; }

        /// <summary>The material shared by every text in the font.</summary>
        public virtual Material fontSharedMaterial { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }
}
