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

        /// <summary>The text's opacity: the alpha of its colour.</summary>
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>
        /// The size the text takes at fontSize, wrapped at width (0 or less: one line a paragraph).
        /// With no font to measure, a character is taken as half the font size wide and a line as
        /// 1.2 font sizes high; rich text tags take no room.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "") : (text ?? "");
            float glyph = fontSize * 0.5f;
            float widest = 0f;
            int lines = 0;
            foreach (string paragraph in plain.Split('\n'))
            {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Length * glyph;
                    float joined = line > 0f ? line + glyph + w : w;
                    if (width > 0f && line > 0f && joined > width)
                    {
                        widest = Mathf.Max(widest, line);
                        lines++;
                        line = w;
                    }
                    else line = joined;
                }
                widest = Mathf.Max(widest, line);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }
}
