/*
 * Prints to the console what the door probe reports for each door within 15 m of the local player,
 * nearest first, as seen by one settler. That settler is the one nearest the player, either among
 * all settlers or among those whose name matches the arguments, ignoring case. Without a local
 * player nothing is printed, and nothing is listed when the chosen settler has no CitizenAI.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Construction;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_doors &lt;settler&gt;</c> — lists the doors within 15 m of me and, for the
    /// nearest settler (or the one named), what the door probe makes of each.
    /// </summary>
    internal sealed class DoorsCommand : ConsoleCommand {
        public override string Name => "vc_doors";
        public override string Help => "VikingColonies (test worlds): 'vc_doors [settler name]' lists the doors within 15 m: the spots a settler stands on to go through, and whether the nearest settler (or the one named) can walk to each";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            Player me = Player.m_localPlayer;
            if (me == null) {
                return;
            }
            Vector3 here = me.transform.position;
            // The arguments are joined with spaces, so a settler's name that contains a space can
            // be typed as it is.
            string who = args != null ? string.Join(" ", args).Trim() : "";
            // The settler is chosen by full 3D distance, while doors are filtered by ground (XZ)
            // distance, so height counts for the first but not the second.
            Citizen citizen = Citizen.All
                .Where(x => x != null && (who.Length == 0 || string.Equals(x.CitizenName, who, System.StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => Vector3.Distance(x.transform.position, here)).FirstOrDefault();
            var citizenAI = citizen != null ? citizen.GetComponent<CitizenAI>() : null;
            if (citizenAI == null) {
                BuildCommand.Print("vc_doors: no settler nearby" + (who.Length > 0 ? " called '" + who + "'" : ""));
                return;
            }
            // FindObjectsByType returns every loaded Door in no set order. The 15 m filter and the
            // sort by ground distance make the list local and put the nearest door first.
            var doors = Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .Where(d => Utils.DistanceXZ(d.transform.position, here) <= 15f)
                .OrderBy(d => Utils.DistanceXZ(d.transform.position, here)).ToList();
            BuildCommand.Print($"vc_doors: {doors.Count} doors within 15 m, as {citizen.CitizenName} at ({citizen.transform.position.x:0.0}, {citizen.transform.position.y:0.0}, {citizen.transform.position.z:0.0}) sees them");
            foreach (var d in doors) {
                BuildCommand.Print(DoorUser.Probe(d, citizenAI));
            }
        }
    }
}
