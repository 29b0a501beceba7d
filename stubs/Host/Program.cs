// The start: does BepInEx's and the game's part for the mod, then runs console lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        /// <summary>Frames run after the start, so every Start has run before the first console line.</summary>
        private const int StartFrames = 2;

        public static int Main(string[] args)
        {
            var world = "VCTestFlat";
            string commandFile = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--world" && i + 1 < args.Length) world = args[++i];
                else commandFile = args[i];
            }
            if (commandFile != null && !File.Exists(commandFile))
            {
                System.Console.WriteLine("No such command file: " + commandFile);
                return 1;
            }

            // BepInEx's folders, under the folder the program runs in.
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            // BepInEx: one GameObject a plug-in class, the class added to it (its Awake runs).
            var loaded = LoadPlugins(Assembly.Load("VikingColonies"));

            // The game: the world, and Jotunn's events telling the mod the game is ready.
            GameStart.LoadWorld(world);
            System.Console.WriteLine("World: " + world);

            HostLoop.Run(StartFrames * HostLoop.FrameStep);

            using (var input = commandFile != null ? new StreamReader(commandFile) : System.Console.In)
            {
                string line;
                while (!HostLoop.QuitRequested && (line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    System.Console.WriteLine("> " + line);
                    RunLine(line);
                }
            }

            // The end: OnApplicationQuit and OnDestroy on every object, the plug-ins' included.
            foreach (var plugin in loaded)
                if (plugin) UnityEngine.Object.Destroy(plugin);
            HostLoop.Shutdown();
            return 0;
        }

        /// <summary>Finds the BaseUnityPlugin classes carrying BepInPlugin and adds each to a GameObject of its own.</summary>
        private static List<GameObject> LoadPlugins(Assembly mod)
        {
            Type[] types;
            try
            {
                types = mod.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var plugins = types
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var loaded = new List<GameObject>();
            if (plugins.Count == 0) System.Console.WriteLine("No plug-in found in " + mod.GetName().Name);
            foreach (var type in plugins)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                System.Console.WriteLine("Loading [" + info.Name + " " + info.Version + "]");
                var go = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    go.AddComponent(type);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Plug-in " + info.Name + " failed to start: " + (e.InnerException ?? e));
                }
                loaded.Add(go);
            }
            return loaded;
        }

        /// <summary>
        /// One console line: "wait N" lets N seconds of game time pass; any other line runs as the game console
        /// would, the first word naming the command and the rest its arguments.
        /// </summary>
        private static void RunLine(string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "wait")
            {
                if (words.Length != 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0f)
                {
                    System.Console.WriteLine("wait: say how many seconds, e.g. 'wait 10'");
                    return;
                }
                HostLoop.Run(seconds);
                return;
            }
            try
            {
                if (!CommandManager.Instance.TryRun(line) && !GameStart.RunGameCommand(line))
                    System.Console.WriteLine("Unknown command " + words[0]);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Command " + words[0] + " failed: " + e);
            }
            // The frame the command was typed in ends.
            HostLoop.Frame();
        }
    }
}
