/*
 * Stands the local player, through GotoCommand.Go, a chosen distance from the nearest loaded
 * building of a named kind, facing a point 3 m above its origin, to frame a picture. It runs only
 * in a test world, with a local player and a recognised kind word. The side is measured from the
 * building's own forward axis, so 'front' follows how the building is turned, not the world's
 * axes.
 */
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_view &lt;hut&gt;</c> — stands me out in the open at the side of the nearest one
    /// of that kind, looking at it, for a picture of it to be taken.
    /// </summary>
    internal sealed class ViewCommand : ConsoleCommand {
        public override string Name => "vc_view";
        public override string Help => "VikingColonies (test worlds): 'vc_view <hut> [distance] [frontright|frontleft|front|back|left|right]' stands you that far (16 m) from the nearest one, "
                                       + "looking at it, for a picture of its building (vc_shot)";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            Player me = Player.m_localPlayer;
            BuildingType type = args != null && args.Length > 0 ? DevHelpers.TypeByWord(args[0]) : null;
            if (me == null || type == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) {
                BuildCommand.Print("vc_view: in a test world, say which hut: builder, lumberjack, forager, farm, longhouse, watchtower or townhall");
                return;
            }
            ColonyBuilding building = ColonyBuilding.All
                .Where(x => x != null && x.IsValid && x.TypeId == type.Id)
                .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
            if (building == null) {
                BuildCommand.Print($"vc_view: no {type.Id} loaded here");
                return;
            }
            // A missing or unreadable distance falls back to 16 m; a number that parses is used as
            // it is.
            float distance = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? asked : 16f;
            // Any side word not recognised below ends up at the front-right diagonal, the same as
            // the default.
            string from = args.Length > 2 ? args[2].ToLowerInvariant() : "frontright";
            // Forward is flattened onto the ground plane, so a tilted building still gives a level
            // direction.
            Vector3 face = building.transform.forward; face.y = 0f; face.Normalize();
            // In Unity's axes, Cross(up, face) is the building's right side: for face (0,0,1) it
            // gives (1,0,0).
            Vector3 side = Vector3.Cross(Vector3.up, face);
            // The diagonals are sums of two unit vectors, about 1.41 long, which is why the next
            // line normalises before scaling by the distance.
            Vector3 outward = from == "front" ? face : from == "back" ? -face : from == "left" ? -side : from == "right" ? side : from == "frontleft" ? (face - side) : (face + side);
            Vector3 stand = building.transform.position + outward.normalized * distance;
            GotoCommand.Go(me, stand, building.transform.position + Vector3.up * 3f);
            // The id is cut to its first 8 characters, or left whole if it is shorter.
            BuildCommand.Print($"vc_view: {distance:0} m {from} of the {type.Id} {building.Id.Substring(0, System.Math.Min(8, building.Id.Length))} (level {building.Level})");
        }
    }
}
