// The start: does BepInEx's and the game's part for the mod, then runs console lines.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var world = "VCTestFlat";
            string commandFile = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--world" && i + 1 < args.Length) world = args[++i];
                else commandFile = args[i];
            }
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));

            var mod = Assembly.Load("VikingColonies");
            var plugins = mod.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            if (plugins.Count == 0) System.Console.WriteLine("No plug-in found in " + mod.GetName().Name);
            foreach (var type in plugins)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                System.Console.WriteLine("Loading [" + info.Name + " " + info.Version + "]");
                new GameObject(info.GUID).AddComponent(type);
            }
            System.Console.WriteLine("World: " + world);

            var input = commandFile != null ? new StreamReader(commandFile) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                System.Console.WriteLine("> " + line);
            }
            return 0;
        }
    }
}
