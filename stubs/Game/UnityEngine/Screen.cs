// Stand-in for UnityEngine.Screen: a fixed 1920x1080 window.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        /// <summary>
        /// The new size applies at once here, whereas Unity switches resolution only after the
        /// current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
