// Stand-in for UnityEngine.Rendering.ShaderPropertyType: the kind of a shader property.
namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}
