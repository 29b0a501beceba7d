// Stand-in for UnityEngine.UI.LayoutRebuilder: rebuilds layout groups; layout does nothing, so neither does this.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }

        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
