// Stand-in for UnityEngine.Application: paths under the current folder; Quit sets a flag the host reads.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>./persistent, made when first asked for (the engine makes it before the game starts).</summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "persistent")).FullName;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "game");
        public static string version => "1.0";
        public static string unityVersion => "2022.3";
        public static string productName => "Game";
        public static string companyName => "";
        public static string identifier => "";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>True once Quit was called.</summary>
        public static bool QuitRequested => HostLoop.QuitRequested;

        public static event Action quitting;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            HostLoop.QuitRequested = true;
            quitting?.Invoke();
        }

        /// <summary>No browser here: the address is printed.</summary>
        public static void OpenURL(string url) => System.Console.WriteLine("[OpenURL] " + url);
    }
}
