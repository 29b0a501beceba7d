/*
 * Prints a report on every residence within a fixed radius of the local player: a house summary,
 * then its doors, nearby hearths and beds, with the settlers whose home is each bed. Run reads the
 * arguments first. A door or fire argument sets a nullable override, and Run applies it to each
 * door or hearth just before that object is printed. The settle argument instead starts the
 * Settled coroutine, which waits on SelfTest door checks house by house, prints the unreachable
 * bed counts, and then calls Run with no arguments for the normal report. Bed reachability is
 * asked of one settler's AI, chosen by FirstWalker, and the same AI is used for every bed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    ///     Lists the Longhouses nearby with their beds, doors, hearths and the settlers living there.
    /// </summary>
    internal sealed class BedsCommand : ConsoleCommand
    {
        /// <summary>
        /// Radius in metres, measured in 3D from the player, used by both Run and Settled; the help
        /// text and the empty-result message spell out 100 m as literals.
        /// </summary>
        private const float Range = 100f;

        public override string Name => "vc_beds";

        public override string Help =>
            "VikingColonies: 'vc_beds' lists the Longhouses within 100 m, their planned beds (standing or not, and the nearest bed piece), their hearths (fuel, burning, path blocker) and the settlers who have each as home; 'vc_beds fire out|lit' (test worlds) empties or fills those hearths first, 'vc_beds door open|shut' (test worlds) opens or shuts their doors first; 'vc_beds settle' (test worlds) measures as the self-test does, a short bed looked at again with the doors moved and left still";

        public override bool IsCheat => true;

        /// <summary>
        /// Captures the houses once, from the position given when the command was typed, so later
        /// player movement does not change which houses are checked.
        /// </summary>
        private IEnumerator Settled(Vector3 around)
        {
            List<ResidenceModule> houses = ResidenceModule.All
                .Where(h => h != null && h.Building != null && Vector3.Distance(h.transform.position, around) < Range)
                .ToList();

            foreach (ResidenceModule house in houses.Where(h => h != null))
                yield return SelfTest.DoorsMoved(house, house.GetComponent<ConstructionModule>(), "vc_beds settle");

            // The null filter drops houses destroyed while the coroutine was waiting, because
            // Unity objects compare equal to null once destroyed.
            foreach (ResidenceModule house in houses.Where(h => h != null))
            {
                List<string> unreachable = SelfTest.UnreachableBeds(house);
                BuildCommand.Print(string.Format("vc_beds settled: longhouse {0}, {1} bed(s) short", Short(house.Building.Id), unreachable.Count)
                    + (unreachable.Count > 0 ? " (" + string.Join(", ", unreachable) + ")" : ""));
            }

            // Empty arguments give the plain report with no overrides, and they cannot loop back
            // into settle.
            Run(new string[0]);
        }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Null means leave these objects as they are; only the fire or door arguments set a
            // value.
            float? fuel = null;
            bool? doorsOpen = null;

            // Settle is checked first and returns at once, so any further arguments are ignored
            // and results print over later frames.
            if (args.Length >= 1 && args[0] == "settle")
            {
                if (DevHelpers.RefuseOutsideTestWorld(Name))
                    return;
                Plugin.Instance.StartCoroutine(Settled(player.transform.position));
                return;
            }

            // A bare "door" or "fire" with no second word falls through to the plain report;
            // because of the else-if, only one override is applied per call.
            if (args.Length >= 2 && args[0] == "door")
            {
                if (DevHelpers.RefuseOutsideTestWorld(Name))
                    return;
                // For example "door open" gives true and "door ajar" gives null, which prints the
                // usage line.
                doorsOpen = args[1] == "open" ? true : args[1] == "shut" ? false : (bool?)null;
                if (!doorsOpen.HasValue)
                {
                    BuildCommand.Print("vc_beds: 'vc_beds door open' or 'vc_beds door shut'");
                    return;
                }
            }
            else if (args.Length >= 2 && args[0] == "fire")
            {
                if (DevHelpers.RefuseOutsideTestWorld(Name))
                    return;
                // "lit" asks for float.MaxValue, which is clamped to each hearth's m_maxFuel when
                // written, so every hearth fills to its own capacity.
                fuel = args[1] == "out" ? 0f : args[1] == "lit" ? float.MaxValue : (float?)null;
                if (!fuel.HasValue)
                {
                    BuildCommand.Print("vc_beds: 'vc_beds fire out' or 'vc_beds fire lit'");
                    return;
                }
            }

            // Reused for every planned bed; GetAllPiecesInRadius adds to the list, so it is
            // cleared before each query.
            var pieces = new List<Piece>();
            int found = 0;

            foreach (ResidenceModule house in ResidenceModule.All.Where(h =>
                         h != null && h.Building != null && Vector3.Distance(h.transform.position, player.transform.position) < Range))
            {
                // Counts matched houses only for the "no Longhouse" message at the end.
                found++;
                ConstructionModule construction = house.GetComponent<ConstructionModule>();
                ColonyBuilding building = house.Building;

                // Ids are cut to 8 characters; without a ConstructionModule, built prints False
                // and the plan prints 0.
                BuildCommand.Print(string.Format("vc_beds: longhouse {0} level {1}, colony {2}, ", Short(building.Id), building.Level, Short(building.ColonyId))
                    + string.Format("built {0}, plan {1} pieces, {2} beds stand",
                        construction != null && construction.IsBuilt,
                        construction != null ? construction.Plan.Count : 0,
                        house.Beds().Count));

                // The override is applied before printing, so "open" shows the state read right
                // after the switch.
                foreach (Door door in construction != null ? DoorClearance.DoorsOf(construction) : new List<Door>())
                {
                    if (doorsOpen == true && !DoorUser.IsOpen(door))
                        DoorUser.OpenForTest(door);
                    if (doorsOpen == false && DoorUser.IsOpen(door))
                        DoorUser.CloseForTest(door);

                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture, "vc_beds:   door {0} at ({1:0.00}, {2:0.00}){3}: open {4}",
                        Utils.GetPrefabName(door.gameObject),
                        door.transform.position.x,
                        door.transform.position.z,
                        doorsOpen.HasValue ? (doorsOpen.Value ? " (opened now)" : " (shut now)") : "",
                        DoorUser.IsOpen(door)));
                }

                // Hearths are matched by horizontal distance from the house, not by ownership, so
                // a hearth near two houses is listed, and refuelled, under both.
                foreach (Fireplace hearth in Hearths(house))
                {
                    ZNetView view = hearth.GetComponent<ZNetView>();
                    if (fuel.HasValue && view != null && view.IsValid())
                    {
                        // Ownership is claimed first because the fuel value lives on the networked
                        // ZDO.
                        view.ClaimOwnership();
                        view.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel.Value, hearth.m_maxFuel));
                    }

                    // -1 marks a hearth without a valid network view and prints as -1.0.
                    float currentFuel = view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : -1f;
                    Collider[] colliders = hearth.GetComponentsInChildren<Collider>(true);
                    // The first count includes disabled and inactive colliders; the second counts
                    // only live ones, giving lines such as "path blockers 1 of 2 on".
                    int blockers = colliders.Count(c => c.gameObject.layer == LayerMask.NameToLayer("pathblocker"));
                    int blockersOn = colliders.Count(c => c.gameObject.layer == LayerMask.NameToLayer("pathblocker") && c.enabled && c.gameObject.activeInHierarchy);

                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                        "vc_beds:   hearth {0} at ({1:0.00}, {2:0.00}){3}: fuel {4:0.0} of {5:0}, burning {6}, path blockers {7} of {8} on, inside its walls {9}",
                        Utils.GetPrefabName(hearth.gameObject),
                        hearth.transform.position.x,
                        hearth.transform.position.z,
                        fuel.HasValue ? (fuel.Value > 0f ? " (filled now)" : " (emptied now)") : "",
                        currentFuel,
                        hearth.m_maxFuel,
                        hearth.IsBurning(),
                        blockersOn,
                        blockers,
                        construction != null && HouseGather.InsideWalls(construction, hearth.transform.position)));
                }

                // Beds are listed only from construction data, so a house without it shows only
                // its summary.
                if (construction == null)
                    continue;

                // Houses take their beds from the residence's own bed places and skip the
                // planned-piece listing below.
                if (construction.IsHouse)
                {
                    CitizenAI anyWalker = FirstWalker();
                    foreach (KeyValuePair<string, Vector3> place in house.BedPlacesForTest)
                    {
                        // A null walker is passed on when there are no settlers, and the stored
                        // place is used if no sleeping spot comes back.
                        Vector3 spot = house.SleepSpot(place.Key, anyWalker) ?? place.Value;
                        string homeOf = HomeOf(place.Key);
                        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                            "vc_beds:   bed {0} at ({1:0.00}, {2:0.00}, {3:0.00}), stands {4}; its sleeping spot ({5:0.0}, {6:0.0}); home of {7}",
                            place.Key,
                            place.Value.x,
                            place.Value.y,
                            place.Value.z,
                            house.BedPiece(place.Key) != null,
                            spot.x,
                            spot.z,
                            homeOf.Length > 0 ? homeOf : "nobody"));
                    }
                    continue;
                }

                // Keeps only plan entries whose prefab carries a Bed; the null-conditional covers
                // prefabs that cannot be found.
                foreach (PlannedPiece planned in construction.Plan.Where(pp => PiecePlacer.Prefab(pp.Prefab)?.GetComponent<Bed>() != null))
                {
                    Vector3 at = new Vector3(planned.Position.X, planned.Position.Y, planned.Position.Z);
                    pieces.Clear();
                    Piece.GetAllPiecesInRadius(at, 3f, pieces);
                    // This is the closest bed piece in 3D within 3 m, which may belong to a
                    // different plan entry.
                    Piece nearest = pieces
                        .Where(n => n != null && n.GetComponent<Bed>() != null)
                        .OrderBy(n => Vector3.Distance(n.transform.position, at))
                        .FirstOrDefault();

                    // Same id form that settlers store as Record.Home, so HomeOf can match it.
                    string bedId = building.Id + "#" + planned.Index;
                    Vector3 inside = house.InsideDoor();
                    CitizenAI walker = FirstWalker();
                    Vector3 spot = house.SleepSpot(bedId, walker).GetValueOrDefault(at);
                    // -1 means no settler was available; the printout reads above 1000 as no way,
                    // below 0.6 as reachable, and otherwise as metres short, so a gap of 1.4
                    // prints "1.4 m short".
                    float gap = walker != null ? walker.WayEndGap(inside, spot) : -1f;

                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                        "vc_beds:   bed #{0}: its sleeping spot ({1:0.0}, {2:0.0}); from inside the door the way ends {3}",
                        planned.Index,
                        spot.x,
                        spot.z,
                        gap < 0f ? "(no settler to ask)"
                        : gap > 1000f ? "nowhere: no way"
                        : gap < 0.6f ? "there (reachable)"
                        : string.Format("{0:0.0} m short", gap)) + SettlersNear(spot));

                    // The 0.6 cut matches the reachable threshold, so the detailed way is printed
                    // exactly for beds reported short or with no way.
                    if (walker != null && gap >= 0.6f)
                        TellShortWay(walker, planned.Index, inside, spot);

                    string homeOf = HomeOf(bedId);
                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                        "vc_beds:   bed #{0} at ({1:0.00}, {2:0.00}, {3:0.00}) valid {4}, stands {5}; nearest bed piece {6}; home of {7}",
                        planned.Index,
                        at.x,
                        at.y,
                        at.z,
                        planned.IsValid,
                        PiecePlacer.FindStanding(planned) != null,
                        nearest == null
                            ? "none within 3 m"
                            : string.Format(CultureInfo.InvariantCulture, "{0:0.00} m away at ({1:0.00}, {2:0.00}, {3:0.00}) turned {4:0} (planned {5:0})",
                                Vector3.Distance(nearest.transform.position, at),
                                nearest.transform.position.x,
                                nearest.transform.position.y,
                                nearest.transform.position.z,
                                nearest.transform.rotation.eulerAngles.y,
                                new Quaternion(planned.Rotation.X, planned.Rotation.Y, planned.Rotation.Z, planned.Rotation.W).eulerAngles.y),
                        homeOf.Length > 0 ? homeOf : "nobody"));

                    Bed standingBed = PiecePlacer.FindStanding(planned)?.GetComponent<Bed>();
                    // Newlines are replaced so the hover text stays on one console line.
                    if (standingBed != null)
                        BuildCommand.Print(string.Format("vc_beds:   bed #{0} hover: {1}", planned.Index, standingBed.GetHoverText().Replace("\n", " / ")));
                }
            }

            if (found == 0)
                BuildCommand.Print("vc_beds: no Longhouse within 100 m");
        }

        /// <summary>
        /// Depends on the order of Citizen.All; returns null when no settler has a CitizenAI.
        /// </summary>
        private static CitizenAI FirstWalker()
        {
            return Citizen.All
                .Where(c => c != null)
                .Select(c => c.GetComponent<CitizenAI>())
                .FirstOrDefault(a => a != null);
        }

        /// <summary>
        /// Returns an empty string when nobody matches, which callers print as "nobody"; settlers
        /// sharing one bed are all listed.
        /// </summary>
        private static string HomeOf(string bedId)
        {
            return string.Join(", ", Citizen.All
                .Where(c => c != null && c.Record.Home == bedId)
                .Select(c => c.CitizenName));
        }

        /// <summary>
        /// Ids of 8 characters or fewer come back whole; null or empty prints "-".
        /// </summary>
        private static string Short(string id)
        {
            if (!string.IsNullOrEmpty(id))
                return id.Substring(0, Math.Min(8, id.Length));
            return "-";
        }

        /// <summary>
        /// Counts any non-player character within 3 m horizontally, not only settlers.
        /// </summary>
        private static string SettlersNear(Vector3 spot)
        {
            List<string> near = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer() && Utils.DistanceXZ(c.transform.position, spot) < 3f)
                .Select(c => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.0} m", c.GetHoverName(), Utils.DistanceXZ(c.transform.position, spot)))
                .ToList();
            return "; within 3 m: " + (near.Count == 0 ? "nobody" : string.Join(", ", near));
        }

        /// <summary>
        /// Searches the whole scene on every call, once per house, within 12 m horizontally.
        /// </summary>
        private static IEnumerable<Fireplace> Hearths(ResidenceModule house)
        {
            return UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
                .Where(f => f != null && Utils.DistanceXZ(f.transform.position, house.transform.position) < 12f);
        }

        private static void TellShortWay(CitizenAI walker, int index, Vector3 inside, Vector3 spot)
        {
            // The last corner shows where the path stops; "after N corners" uses the full corner
            // count.
            List<Vector3> way = walker.WayForTest(inside, spot);
            string end = way.Count > 0 ? string.Format("{0:F2} after {1} corners", way[way.Count - 1], way.Count) : "no way";

            var around = new List<string>();
            // The sphere is raised 0.9 m so it covers what stands at body height above the spot;
            // it checks all layers and ignores triggers.
            foreach (Collider collider in Physics.OverlapSphere(spot + Vector3.up * 0.9f, 1.2f, -1, QueryTriggerInteraction.Ignore))
            {
                Piece piece = collider.GetComponentInParent<Piece>();
                string name = piece != null ? Utils.GetPrefabName(piece.gameObject) : collider.name;
                // Each entry shows the collider's vertical extent, so blockers can be compared
                // with the ground height printed after.
                around.Add(string.Format("{0} [{1}] {2:F2}..{3:F2}", name, LayerMask.LayerToName(collider.gameObject.layer), collider.bounds.min.y, collider.bounds.max.y));
            }

            BuildCommand.Print(string.Format("vc_beds:   bed #{0}: the way from inside the door {1:F2} to its spot {2:F2} ends at {3}; ", index, inside, spot, end)
                + string.Format("the ground there {0:F2}; within 1.2 m: {1}",
                    ZoneSystem.instance.GetGroundHeight(spot),
                    around.Count == 0 ? "nothing" : string.Join(", ", around.Distinct())));
        }
    }
}
