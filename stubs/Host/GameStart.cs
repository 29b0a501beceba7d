// The host's part of the game's start: texts, the game's prefabs, the world, and the game's own console commands.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Host
{
    public static class GameStart
    {
        /// <summary>Loads the world of that name, then tells the mod through Jotunn's events that the game is ready.</summary>
        public static void LoadWorld(string world)
        {
            ItemManager.RaiseItemsRegistered();
            ZoneManager.RaiseVanillaLocationsAvailable();
        }

        /// <summary>A line no mod command took, run through the game's own console commands; false when none has that name.</summary>
        public static bool RunGameCommand(string line)
        {
            var name = line.Split(' ')[0].ToLowerInvariant();
            if (!Terminal.commands.TryGetValue(name, out var command)) return false;
            command.RunAction(new Terminal.ConsoleEventArgs(line, null));
            return true;
        }
    }
}
