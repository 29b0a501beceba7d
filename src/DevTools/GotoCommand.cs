using System.Collections;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_goto</c> — takes me to where I'm asking about, outside its door and looking at
    /// it: <c>vc_goto townhall</c>, <c>vc_goto longhouse</c>, or a settler's name. The nearest
    /// one of that kind, across the colonies.
    /// </summary>
    internal sealed class GotoCommand : ConsoleCommand {
        public override string Name => "vc_goto";
        public override string Help => "VikingColonies (test worlds): 'vc_goto townhall|builder|lumberjack|longhouse|forager' takes you outside the nearest one's door (or 5 m from it), looking at it; 'vc_goto <settler name>' to a settler";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            Player me = Player.m_localPlayer;
            string what = args != null ? string.Join(" ", args).Trim() : "";
            if (me == null || what.Length == 0) {
                BuildCommand.Print("vc_goto: say where: townhall, builder, lumberjack, longhouse, forager, or a settler's name");
                return;
            }
            Vector3 here = me.transform.position;
            BuildingType type = DevHelpers.TypeByWord(what);
            if (type != null) {
                ColonyBuilding building = ColonyBuilding.All
                    .Where(x => x != null && x.IsValid && x.TypeId == type.Id)
                    .OrderBy(x => Vector3.Distance(x.transform.position, here)).FirstOrDefault();
                if (building == null) {
                    BuildCommand.Print($"vc_goto: there is no {type.Id} in this part of the world");
                    return;
                }
                Door door = DevHelpers.DoorOf(building.GetComponent<VikingColonies.Construction.ConstructionModule>());
                // With no door, the player ends up 5 m from the building's centre on the side they
                // came from.
                Vector3 end = door != null ? door.transform.position : building.transform.position;
                Vector3 outward = door != null ? (door.transform.position - building.transform.position) : (here - building.transform.position);
                Go(me, end + Flat(outward) * (door != null ? 4f : 5f), end);
                BuildCommand.Print($"vc_goto: at the {type.Id} {building.Id.Substring(0, System.Math.Min(8, building.Id.Length))}{(door != null ? ", outside its door" : "")}");
                return;
            }
            var citizen = Citizen.All.Where(x => x != null && string.Equals(x.CitizenName, what, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => Vector3.Distance(x.transform.position, here)).FirstOrDefault();
            if (citizen == null) {
                BuildCommand.Print($"vc_goto: no building kind or settler called '{what}' (townhall, builder, lumberjack, longhouse, forager, or a settler's name)");
                return;
            }
            // Looks 1.2 m above the settler's feet, at about chest height.
            Go(me, citizen.transform.position + Flat(here - citizen.transform.position) * 4f, citizen.transform.position + Vector3.up * 1.2f);
            BuildCommand.Print($"vc_goto: next to {citizen.CitizenName}");
        }

        /// <summary>
        /// A near-zero horizontal direction, e.g. when standing right on the spot, falls back to
        /// Vector3.back so the offset is never zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.back; }

        /// <summary>Teleports the player where a place is, on the ground, facing the other place there.</summary>
        internal static void Go(Player p, Vector3 stand, Vector3 look) {
            // Raised 0.2 m above the ground so the player doesn't land inside the terrain.
            stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.2f;
            Vector3 turn = look - stand; turn.y = 0f;
            // A jump of over 50 m is passed to TeleportTo as a far teleport.
            bool far = Vector3.Distance(p.transform.position, stand) > 50f;
            Plugin.Instance.StartCoroutine(TeleportThenFace(p, stand,
                turn.sqrMagnitude > 0.01f ? Quaternion.LookRotation(turn) : p.transform.rotation, far, look));
        }

        // TeleportTo can refuse for a while, so it is asked again every half second, up to
        // 20 more times, before the turn.
        private static IEnumerator TeleportThenFace(Player p, Vector3 stand, Quaternion rotation, bool far, Vector3 look) {
            // The first call counts as a try; after 21 refusals it gives up and still turns the
            // player.
            for (int tries = 0; p != null && !p.TeleportTo(stand, rotation, far); tries++) {
                if (tries >= 20) {
                    break;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return FaceWhenThere(p, look);
        }

        // ...and the facing waits for the teleport to have landed, so the turn sticks to
        // where the player is rather than to where they started.
        private static IEnumerator FaceWhenThere(Player p, Vector3 look) {
            // Waits at most 20 s of real time for the teleport to finish, so the coroutine can't
            // wait forever.
            for (float waited = 0f; p != null && p.IsTeleporting() && waited < 20f; waited += 0.25f) {
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // One more short wait after landing before the turn.
            yield return new WaitForSecondsRealtime(0.25f);
            if (p != null) {
                DevHelpers.Face(p, look);
            }
        }
    }
}
