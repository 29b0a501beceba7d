// Stand-in for UnityEngine.GUIContent: text, image and tooltip of an immediate-mode GUI element.
namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src)
        {
            text = src?.text ?? "";
            image = src?.image;
            tooltip = src?.tooltip ?? "";
        }

        /// <summary>
        /// A new instance on each read here; Unity's is one shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }
}
