// Stand-in for UnityEngine.ScaleMode: how an image is fitted into a rect.
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
