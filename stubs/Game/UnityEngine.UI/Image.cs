// Stand-in for UnityEngine.UI.Image: a UI picture keeping its sprite and how it is laid; drawing does nothing.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        private Sprite m_OverrideSprite;

        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }

        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set => m_OverrideSprite = value;
        }

        public Type type { get; set; } = Type.Simple;

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        /// <summary>How much of a filled image shows, kept within 0..1.</summary>
        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public bool fillCenter { get; set; } = true;

        public bool fillClockwise { get; set; } = true;

        public int fillOrigin { get; set; }

        public bool preserveAspect { get; set; }

        public bool useSpriteMesh { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
