// Stand-in for UnityEngine.UI.MaskableGraphic: a graphic a mask can clip; clipping does nothing.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;

        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
    }
}
