/*
 * Registers a cheat console command that refuses to run unless the local player is in a named test
 * world. It checks its first word against four modes and starts the matching MapTileTest coroutine
 * on the plugin rather than running it inline, so each probe can span many frames. Only the hut
 * mode takes further arguments, and they are all parsed before anything starts; a bad or missing
 * one prints usage and nothing runs.
 */
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>vc_maptest: what the game's route queries say while the walking map is filling in. Test worlds only.
    /// 'retile' puts buildings either side of the query tile's WEST edge and asks for a way across it every frame
    /// while that tile is being rebuilt, logging when the way's length changes (and once more with the tile built);
    /// 'door' puts a Forager's Hut up and asks for a way FROM its door while its door is opened and shut; 'hut TYPE
    /// LEVEL X Z YAW' puts a hut up where it's told and asks that card's ways across its neighbours' tiles' edges;
    /// 'wall' puts a wall just past one edge and walks a settler round it.</summary>
    internal sealed class MapTileTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_maptest";
        public override string Help => "VikingColonies (test worlds): 'retile' asks the game for two ways across the " +
            "edges of the walking map's tile here, one across its west edge and one across its east, every frame for " +
            "40 s while its tiles are rebuilt (the tile itself at 10 s, its west neighbour at 25 s), and logs each " +
            "way's length as it changes, with the tile built last. 'door' puts up a level-5 Forager's Hut 15 m ahead " +
            "and asks for three ways by it (inside out to behind its back wall, from before its door and from just " +
            "outside it round to behind it, from its side in) every frame for 40 s while its door is opened and " +
            "shut. 'hut TYPE LEVEL X Z YAW' puts up that hut where it's told, turned as told, and asks for the walk " +
            "test's ways by it (the tile-edge card, part 2). 'wall' puts a wall just past the tile edge here and " +
            "walks a settler round it: a long way for a real reason, left alone.";
        /// <summary>
        /// Marks the command as a cheat for Jotunn's console.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Short-circuits, so with no player or no ZNet the world name is never read.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_maptest: test worlds only");
                return;
            }
            // An unknown or absent first word prints usage; 'mid' after 'door' is the only
            // optional flag.
            if (args.Length == 0 || (args[0] != "retile" && args[0] != "door" && args[0] != "hut" && args[0] != "wall")) { BuildCommand.Print("vc_maptest retile|door [mid]|hut TYPE LEVEL X Z YAW|wall"); return; }
            if (args[0] == "wall") { Plugin.Instance.StartCoroutine(MapTileTest.ByWall(player)); return; }
            if (args[0] == "hut")
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var ns = System.Globalization.NumberStyles.Float;
                var type = args.Length > 1 ? BuildingTypes.Get(args[1]) : null;
                // Needs six words in all. Invariant culture and Float style let '-12.5' or '1e2'
                // parse the same on any locale, and any failed parse, including a LEVEL typed as
                // '5.0', prints usage.
                if (type == null || args.Length < 6 || !int.TryParse(args[2], out int level) || !float.TryParse(args[3], ns, ci, out float hx)
                    || !float.TryParse(args[4], ns, ci, out float hz) || !float.TryParse(args[5], ns, ci, out float yaw)) { BuildCommand.Print("vc_maptest hut TYPE LEVEL X Z YAW (a hut's id, its level, its site's spot, which way it faces in degrees)"); return; }
                Plugin.Instance.StartCoroutine(MapTileTest.ByHut(player, type, level, hx, hz, yaw));
                return;
            }
            // Only door or retile can reach here; door's flag is true only when the second word is
            // exactly 'mid'.
            Plugin.Instance.StartCoroutine(args[0] == "door" ? MapTileTest.ByDoor(player, args.Length > 1 && args[1] == "mid") : MapTileTest.Retile(player));
        }
    }
}
