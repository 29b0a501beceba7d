// Stand-in for UnityEngine.UI.CanvasScaler: the canvas's scale settings; the scale factor is kept on the canvas.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        private float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }

        /// <summary>Canvas units to screen pixels; set here, it is also the canvas's.</summary>
        public float scaleFactor
        {
            get => m_ScaleFactor;
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                var canvas = GetComponent<Canvas>();
                if (canvas != null) canvas.scaleFactor = m_ScaleFactor;
            }
        }
    }
}
