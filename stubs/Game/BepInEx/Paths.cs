// Stand-in for BepInEx.Paths: the game's and BepInEx's folders, all under the folder the program runs in.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game's folder: the folder the program was started in.</summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
