// Stand-in for UnityEngine.Canvas: the root of a UI; nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>Screen-space pixels of the canvas rect (its RectTransform's size).</summary>
        public Rect pixelRect => transform is RectTransform rt ? new Rect(0f, 0f, rt.rect.width * scaleFactor, rt.rect.height * scaleFactor) : new Rect(0f, 0f, Screen.width, Screen.height);

        /// <summary>
        /// Unity rebuilds pending canvas layouts and meshes here; this stub does nothing.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}
