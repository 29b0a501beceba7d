// Stand-in for UnityEngine.UI.ColorBlock: a selectable's tints for each of its states.
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        /// <summary>White at rest, a little darker when lit or chosen, darker when pressed, half clear when off.</summary>
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.95f, 0.95f, 0.95f, 1f),
            pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f),
            selectedColor = new Color(0.95f, 0.95f, 0.95f, 1f),
            disabledColor = new Color(0.8f, 0.8f, 0.8f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }
}
