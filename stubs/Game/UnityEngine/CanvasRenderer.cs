// Stand-in for UnityEngine.CanvasRenderer: what draws a UI graphic on its canvas; drawing does nothing, the settings are kept.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
    }
}
