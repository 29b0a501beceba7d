// Stand-in for UnityEngine.UI.Graphic: a UI element with a colour that can catch the pointer; drawing does nothing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>Every graphic made, in order, for the event system's raycasts.</summary>
        private static readonly List<Graphic> s_made = new List<Graphic>();

        private CanvasRenderer m_CanvasRenderer;

        protected Graphic()
        {
            s_made.Add(this);
        }

        /// <summary>The graphics not destroyed, oldest first.</summary>
        internal static List<Graphic> Alive()
        {
            s_made.RemoveAll(g => !g);
            return s_made;
        }

        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        public virtual Material materialForRendering => material;

        public static Material defaultGraphicMaterial => null;

        public virtual Texture mainTexture => null;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public int depth => -1;

        public virtual void SetAllDirty() { }

        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty() { }

        public virtual void SetMaterialDirty() { }

        public virtual void SetNativeSize() { }

        public virtual void Rebuild(CanvasUpdate update) { }

        /// <summary>A tint of the drawing only, which is not done; the graphic's colour stays.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
    }
}
