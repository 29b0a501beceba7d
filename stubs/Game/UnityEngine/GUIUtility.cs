// Stand-in for UnityEngine.GUIUtility: the clipboard is a kept string.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }
}
