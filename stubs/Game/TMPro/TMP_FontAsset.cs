// Stand-in for TMPro.TMP_FontAsset: a font for rich text, known by its name.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }
}
