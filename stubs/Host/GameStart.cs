// The host's part of the game's start: the world, the game's prefabs, Jotunn's events, and the game's own console commands.
using Jotunn.Managers;
using UnityEngine;

namespace Host
{
    public static class GameStart
    {
        /// <summary>
        /// Loads the world of that name with the game's prefabs, locations, vegetation and texts, then raises Jotunn's events in
        /// the order the game gets there: the game's prefabs, the items, the pieces, the texts of the game's language, the
        /// locations.
        /// </summary>
        public static void LoadWorld(string world)
        {
            WorldLoader.Load(world);
            VanillaPrefabs.AddTo(ZNetScene.instance, ObjectDB.instance);
            VanillaLocations.AddTo(ZoneSystem.instance);
            VanillaWild.AddVegetation(ZoneSystem.instance, ZNetScene.instance);
            VanillaTexts.AddTo(Localization.instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            PieceManager.RaisePiecesRegistered();
            LocalizationManager.RaiseLocalizationAdded();
            ZoneManager.RaiseVanillaLocationsAvailable();
        }

        /// <summary>
        /// A line no mod command took, run through the game's own console commands as typed into the game's console (what
        /// the command prints goes to the console); false when none has that name.
        /// </summary>
        public static bool RunGameCommand(string line)
        {
            var name = line.Split(' ')[0].ToLowerInvariant();
            if (!Terminal.commands.TryGetValue(name, out var command)) return false;
            command.RunAction(new Terminal.ConsoleEventArgs(line, Console.instance));
            return true;
        }
    }
}
