using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_walk &lt;settler&gt; in|out</c> — walks that settler into the hut chosen to
    /// shelter them (to their floor spot) or out of its door, or to plain coordinates
    /// (<c>vc_walk Bjorn 960 550</c>), for a minute, then back to whatever they were doing.
    /// </summary>
    internal sealed class WalkCommand : ConsoleCommand {
        public override string Name => "vc_walk";
        public override string Help => "VikingColonies (test worlds): 'vc_walk <settler> in|out' walks them into the hut they'd sleep in (to their floor spot) or 5 m out of its door; "
                                       + "'vc_walk all in|out' every settler within 60 m; "
                                       + "'vc_walk <settler> <x> <z>' to a point; for a minute, then they go back to what they were doing";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) {
                return;
            }
            if (args == null || args.Length < 2) {
                BuildCommand.Print("vc_walk: say who and where: 'vc_walk Bjorn in', 'vc_walk Bjorn out' or 'vc_walk Bjorn 960 550'");
                return;
            }
            if (string.Equals(args[0], "all", System.StringComparison.OrdinalIgnoreCase)) {
                // With no local player, "all" counts settlers within 60 m of the world origin.
                Vector3 near0 = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                // Copied to a list first so the walks can't change the collection while it is
                // being read.
                foreach (var c in VikingColonies.Citizens.Citizen.All.Where(x => x != null && Vector3.Distance(x.transform.position, near0) <= 60f).ToList()) {
                    Walk(c, args);
                }
                return;
            }
            // Unlike vc_goto, this takes the first settler with that name, not the nearest.
            var citizen = VikingColonies.Citizens.Citizen.All.FirstOrDefault(x => x != null && string.Equals(x.CitizenName, args[0], System.StringComparison.OrdinalIgnoreCase));
            if (citizen == null) {
                BuildCommand.Print($"vc_walk: no settler called '{args[0]}' nearby");
                return;
            }
            Walk(citizen, args);
        }

        /// <summary>Walks one settler where the arguments say (after their name): 'in'/'out' for the hut chosen to shelter them, or two numbers for a point.</summary>
        private static void Walk(VikingColonies.Citizens.Citizen citizen, string[] args) {
            var citizenAI = citizen.GetComponent<CitizenAI>();
            if (citizenAI == null) {
                return;
            }
            Vector3 target;
            string where;
            // Two numbers after the name mean a point; anything else is treated as in or out.
            if (args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) {
                target = OnGround(new Vector3(x, citizen.transform.position.y, z));
                where = $"({x:0.0}, {z:0.0})";
            } else {
                var refuges = Refuges.For(citizen.Record.ColonyId);
                int idx = IndoorRules.ChooseRefuge(refuges, citizen.Record.IsEmployed ? citizen.Record.Workplace : "",
                                               new GroundPoint(citizen.transform.position.x, citizen.transform.position.z), null, null, null);
                var building = idx >= 0 ? VikingColonies.Buildings.ColonyBuilding.FindById(refuges[idx].Id) : null;
                var door = building != null ? DevHelpers.DoorOf(building.GetComponent<VikingColonies.Construction.ConstructionModule>()) : null;
                if (door == null) {
                    BuildCommand.Print("vc_walk: their colony has no finished hut with a door");
                    return;
                }
                var spot = building.transform.position;
                Vector3 herd = (door.transform.position - spot); herd.y = 0f; herd.Normalize();
                // Any word but "in" counts as out.
                bool into = string.Equals(args[1], "in", System.StringComparison.OrdinalIgnoreCase);
                // The floor spot depends on the settler's id, so different settlers get different
                // spots in the same hut; with none free, they go to the chest.
                var floor = CitizenAI.ShelterSpot(refuges[idx].Chest, refuges[idx].Door, refuges[idx].Inward, citizen.Id, spot.y, citizen.Record.ColonyId) ?? refuges[idx].Chest;
                // The spot inside keeps the building's height rather than the ground's, so it
                // stays on the hut floor.
                target = into ? new Vector3(floor.X, spot.y, floor.Z) : OnGround(door.transform.position + herd * 5f);
                // Out of the door: the first of these distances the settler can walk to,
                // else 5 m.
                if (!into) {
                    // Tries 5 m first, then nearer and farther in turn; if none can be walked to,
                    // the 5 m target set above stays.
                    foreach (float step in new[] { 5f, 4f, 6f, 3f, 7f }) {
                        var cand = OnGround(door.transform.position + herd * step);
                        if (citizenAI.CanWalkTo(cand)) {
                            target = cand;
                            break;
                        }
                    }
                }
                where = (into ? "into" : "out of") + " the " + building.TypeId + " " + building.Id.Substring(0, System.Math.Min(8, building.Id.Length));
            }
            // The walk lasts 60 s, after which the settler goes back to what they were doing.
            citizenAI.TestWalk(target, 60f, false);
            BuildCommand.Print($"vc_walk: {citizen.CitizenName} walks {where}");
        }

        /// <summary>The floor at that ground point.</summary>
        private static Vector3 OnGround(Vector3 at) {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }
    }
}
