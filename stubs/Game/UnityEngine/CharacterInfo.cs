// Stand-in for UnityEngine.CharacterInfo: the metrics of one glyph of a font.
namespace UnityEngine
{
    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
    }
}
