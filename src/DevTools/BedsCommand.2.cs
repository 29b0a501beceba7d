/*
 * Lists the Longhouses (residences with a building) within 100 m of the local player and checks
 * their planned beds. Each house gets a summary line. Then each plan entry whose prefab carries a
 * Bed gets two lines. They show the nearest bed piece within 3 m of the planned spot, the sleeping
 * spot, and how far short of it a settler's way from the inside door ends. They also name the
 * settlers whose home is that bed. The bed id "<building id>#<plan index>" links plan entries to
 * settlers' homes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using Jotunn.Entities;
using UnityEngine;
using static System.FormattableString;


namespace VikingColonies.DevTools
{
    /// <summary>
    /// Lists each Longhouse nearby: its plan, which planned beds stand, the nearest
    /// bed piece to a planned bed, which settlers have it as their home, and whether
    /// the way from inside the door reaches the spot a settler would sleep on.
    /// </summary>
    internal sealed class BedsCommand : ConsoleCommand
    {
        public override string Name => "vc_beds";
        public override string Help =>
            "VikingColonies: 'vc_beds' lists the Longhouses within 100 m, their " +
            "planned beds (standing or not, and the nearest bed piece), and the " +
            "settlers who have each as home";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Without a local player there is no position to measure from, so nothing is printed.
            var p = Player.m_localPlayer;
            if (p == null) return;
            // One list is reused for every planned bed and cleared before each fill, so pieces
            // found around one bed don't count for the next.
            var nearby = new List<Piece>();
            var found = 0;
            // Houses without a building are skipped, and the 100 m limit is strict.
            foreach (var house in ResidenceModule.All.Where(h => h != null && h.Building != null
                                    && Vector3.Distance(h.transform.position, p.transform.position) < 100f))
            {
                found++;
                var construction = house.GetComponent<ConstructionModule>();
                var building = house.Building;
                BuildCommand.Print($"vc_beds: longhouse {Short(building.Id)} level {building.Level}, colony " +
                    $"{Short(building.ColonyId)}, built {construction != null && construction.IsBuilt}, plan " +
                    $"{(construction != null ? construction.Plan.Count : 0)} pieces, " +
                    $"{house.Beds().Count} beds stand");
                // A house without a construction module gets only the summary line, which then
                // reports "built False" and a plan of 0 pieces.
                if (construction == null) continue;
                // Only plan entries whose prefab has a Bed component count; a prefab that
                // PiecePlacer.Prefab can't find yields null and is skipped.
                foreach (var plan in construction.Plan.Where(q => PiecePlacer.Prefab(q.Prefab)?.GetComponent<Bed>() != null))
                {
                    var spot = new Vector3(plan.Position.X, plan.Position.Y, plan.Position.Z);
                    nearby.Clear();
                    Piece.GetAllPiecesInRadius(spot, 3f, nearby);
                    var nearest = nearby.Where(n => n != null && n.GetComponent<Bed>() != null)
                                        .OrderBy(n => Vector3.Distance(n.transform.position, spot)).FirstOrDefault();
                    // The same form is compared with Record.Home below; for example, plan index 4
                    // in a building "ab12…" gives "ab12…#4".
                    var bedId = $"{building.Id}#{plan.Index}";
                    var door = house.InsideDoor();
                    // The first loaded settler with a CitizenAI, from any colony, answers for
                    // every bed.
                    var asker = Citizen.All.Where(c => c != null).Select(c => c.GetComponent<CitizenAI>()).FirstOrDefault(a => a != null);
                    // Falls back to the planned position when no sleeping spot is given.
                    var sleep = house.SleepSpot(bedId, asker) ?? spot;
                    // -1 marks "no settler to ask"; the text reads a gap over 1000 as no way and
                    // under 0.6 as reachable, so 2.34 prints "2.3 m short".
                    var gap = asker != null ? asker.WayEndGap(door, sleep) : -1f;
                    BuildCommand.Print(Invariant($"vc_beds:   bed #{plan.Index}: its sleeping spot ({sleep.x:0.0}, {sleep.z:0.0}); ") +
                        Invariant($"from inside the door the way ends {(gap < 0f ? "(no settler to ask)" : gap > 1000f ? "nowhere: no way" : gap < 0.6f ? "there (reachable)" : $"{gap:0.0} m short")}"));
                    var lodgers = string.Join(", ", Citizen.All.Where(c => c != null && c.Record.Home == bedId).Select(c => c.CitizenName));
                    // Both turns are yaw angles in degrees, the planned one built from the stored
                    // quaternion.
                    var nearestText = nearest == null ? "none within 3 m" :
                        Invariant($"{Vector3.Distance(nearest.transform.position, spot):0.00} m away at ") +
                        Invariant($"({nearest.transform.position.x:0.00}, {nearest.transform.position.y:0.00}, {nearest.transform.position.z:0.00}) ") +
                        Invariant($"turned {nearest.transform.rotation.eulerAngles.y:0} (planned {new Quaternion(plan.Rotation.X, plan.Rotation.Y, plan.Rotation.Z, plan.Rotation.W).eulerAngles.y:0})");
                    BuildCommand.Print(Invariant($"vc_beds:   bed #{plan.Index} at ({spot.x:0.00}, {spot.y:0.00}, {spot.z:0.00}) ") +
                        Invariant($"valid {plan.IsValid}, stands {PiecePlacer.FindStanding(plan) != null}; nearest bed piece {nearestText}; ") +
                        $"home of {(lodgers.Length > 0 ? lodgers : "nobody")}");
                }
            }
            if (found == 0) BuildCommand.Print("vc_beds: no Longhouse within 100 m");
        }

        /// <summary>
        /// Keeps the first 8 characters, so "abc" stays "abc", and null or empty gives "-".
        /// </summary>
        private static string Short(string? id) => string.IsNullOrEmpty(id) ? "-" : id!.Substring(0, Math.Min(8, id.Length));
    }
}
