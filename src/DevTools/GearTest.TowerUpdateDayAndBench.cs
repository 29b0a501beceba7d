/*
 * Scripted in-game scenarios, each a Unity coroutine that sets up colony state, waits while the
 * game runs, then reports numbered results through Check. Each scenario first gathers the
 * buildings and citizens it needs; if any is missing it reports every result it owns as failed and
 * stops. Setup clears records and chests to a known state and puts in only the tools the scenario
 * needs. Waits poll every half second with a time cap, so a stalled colony ends in a failed result
 * instead of a hang. Objects a scenario spawns are added to the caller's made list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Colony;

namespace VikingColonies.DevTools
{
    internal static partial class GearTest
    {
        /// <summary>
        /// Checks that a lumberjack left with no axe takes the hut's axe and leaves the
        /// watchtower's iron axe alone. The lumberjack goes to lumberjackOut before any check, so
        /// the caller gets it, or null, even when the scenario fails early.
        /// </summary>
        private static IEnumerator TowerKeepsItsAxe(ColonyBuilding hut, string colony, Action<Citizen> lumberjackOut)
        {
            // The tower is looked up before WithAnAxe runs; the first Watchtower whose resolved
            // colony matches is used.
            ColonyBuilding tower = ColonyBuilding.All
                .FirstOrDefault(b => b.ColonyId == colony && b.TypeId == BuildingTypes.Watchtower.Id);
            Citizen lumberjack = null;
            // The lambda writes the local, so lumberjack holds whatever citizen the nested routine
            // hands back once it finishes.
            yield return WithAnAxe(hut, colony, c => lumberjack = c);
            lumberjackOut(lumberjack);
            if (tower == null || lumberjack == null)
            {
                Check(16, $"A lumberjack never takes the axe from a guard tower's chest " +
                    $"(tower {tower != null}, lumberjack {lumberjack != null})", false);
                yield break;
            }
            // Auto-hire is turned off before the lumberjack's gear is cleared; a hut without a
            // WorkerModule skips this step.
            hut.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
            // The record is cleared and saved first, then applied to the body, so body and record
            // agree that the lumberjack owns no gear.
            lumberjack.Record.Gear.Clear();
            lumberjack.Save();
            lumberjack.Gear.ApplyToBody();
            // After this, the colony's only axes are the iron one in the tower's chest and Axe in
            // the hut.
            RemoveAxes(colony);
            PutIn(tower, "AxeIron");
            PutIn(hut, Axe);
            // Polls up to 30 s (60 half-second steps) and stops as soon as any axe is owned.
            for (float t = 0; lumberjack != null && lumberjack.Gear.Owned(GearKind.Axe).Count == 0 && t < 30f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // Joins every axe in the record, so taking both gives a comma-joined string that can
            // never equal Axe.
            string took = lumberjack != null
                ? string.Join(", ", lumberjack.Record.Gear.Where(g => IsAxe(g.Prefab)).Select(g => g.Prefab))
                : "";
            // Counts the iron axes still in the tower's chest; a tower with no Container or
            // inventory counts 0.
            int ironInTower = tower.GetComponent<Container>()?.GetInventory()?.GetAllItems()
                .Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeIron") ?? 0;
            // Passes only if the single axe taken is Axe and exactly one iron axe is still in the
            // tower's chest.
            Check(16, $"A lumberjack never takes the axe from a guard tower's chest ({lumberjack?.CitizenName}: " +
                $"took {(took.Length > 0 ? took : "none")}; iron axes in the tower's chest {ironInTower})",
                took == Axe && ironInTower == 1);
        }

        private static IEnumerator UpdateDay(ColonyBuilding hall, ColonyBuilding hutA, string colony,
            Vector3 hallAt, Vector3 forward, Vector3 right, Quaternion facing, Player player,
            List<GameObject> made)
        {
            Citizen lumberjack = WorkerOf(hutA);
            // Workers of every FarmHut in the colony; huts with no worker are dropped.
            List<Citizen> farmers = ColonyBuilding.All
                .Where(b => b.ColonyId == colony && b.TypeId == BuildingTypes.Farm.Id)
                .Select(WorkerOf).Where(c => c != null).ToList();
            Inventory chest = hall != null ? hall.GetComponent<Container>()?.GetInventory() : null;
            // All five update-day results are reported as failed, so the numbered set stays
            // complete.
            if (lumberjack == null || farmers.Count == 0 || chest == null)
            {
                string have = $"(lumberjack {lumberjack != null}, farmers {farmers.Count}, the camp's chest {chest != null})";
                Check(10, $"Update day: a lumberjack whose record has no gear keeps a flint axe of their own, " +
                    $"fresh {have}", false);
                Check(10, $"Update day: each farmer whose record has no gear gets a Cultivator of their " +
                    $"own, fresh {have}", false);
                Check(10, $"Update day leaves the tools in the colony's chests as they were {have}", false);
                Check(10, $"Update day waits for a guard: their record keeps OwnGear false and no gear {have}", false);
                Check(10, $"Update day never runs twice: after a reload the lumberjack has one axe and each " +
                    $"farmer one Cultivator {have}", false);
                yield break;
            }
            // The loop below waits for the new watchtower to gain a worker; one settler is added
            // first.
            AddSettlers(hall, 1);

            // The tower stands 8 units behind the hall and 26 to the side opposite right.
            ColonyBuilding watchtower = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                OnGround(hallAt - forward * 8f - right * 26f), facing, player.GetPlayerID());
            if (watchtower != null) made.Add(watchtower.gameObject);
            yield return Finish(watchtower);
            Citizen guard = null;
            // Polls up to 40 s for the tower's worker; if none appears, guard stays null and the
            // guard check fails.
            for (float t = 0; watchtower != null && guard == null && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                guard = WorkerOf(watchtower);
            }
            // Chests are emptied of axes and Cultivators, then a single Cultivator goes into the
            // camp's chest. The tool check later requires it to still be there.
            RemoveAxes(colony);
            RemoveItems(colony, "Cultivator");
            Log.Event($"vc_geartest: a {"Cultivator"} put in the camp's chest: {Put(chest, "Cultivator", 1f)}");
            List<Citizen> settled = new List<Citizen> { lumberjack };
            settled.AddRange(farmers);
            foreach (Citizen c in settled) AsBefore18(c);
            if (guard != null)
            {
                // Only the guard's record is set to OwnGear false; the guard is not passed to
                // AsBefore18.
                guard.Record.OwnGear = false;
                guard.Save();
            }
            // Snapshot compared later as SaidTools strings, both after the hand-out and after the
            // reload.
            Dictionary<string, int> beforeTools = ToolsInChests(colony);
            Log.Event("vc_geartest: update day set up: " +
                string.Join(", ", settled.Select(c => c.CitizenName)) +
                " as 1.7 left them; guard " + (guard?.CitizenName ?? "none") +
                "; tools in the chests " + SaidTools(beforeTools));

            GearItem axe = null;
            float wear = -1f;
            Dictionary<Citizen, float> cultivators = new Dictionary<Citizen, float>();
            // Runs until the lumberjack has an axe and every farmer has a Cultivator, or 40 s
            // pass.
            for (float t = 0; (axe == null || cultivators.Count < farmers.Count) && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (axe == null)
                {
                    // The share is read once, when the axe first appears, so later wear does not
                    // lower it.
                    axe = lumberjack.Record.Gear.FirstOrDefault(g => IsAxe(g.Prefab));
                    if (axe != null) wear = Share(axe);
                }
                foreach (Citizen f in farmers)
                {
                    // Farmers already recorded are skipped, so each stored share is the one seen
                    // when the Cultivator first appeared.
                    GearItem hoe = cultivators.ContainsKey(f) ? null
                        : f.Record.Gear.FirstOrDefault(g => g.Prefab == "Cultivator");
                    if (hoe != null) cultivators[f] = Share(hoe);
                }
            }
            // Three more seconds pass before records and chests are read, so changes made just
            // after the hand-out are also counted.
            yield return new WaitForSeconds(3f);

            // Passes for an AxeFlint at 0.95 or more of full durability (0.96 shows as 96%),
            // OwnGear true, and a status other than NeedsAxe.
            Check(10, $"Update day: a lumberjack whose record has no gear keeps a flint axe of their own, fresh " +
                $"({lumberjack.CitizenName}: {(axe != null ? $"{axe.Prefab} at {wear * 100f:0}%" : "no axe")}, " +
                $"OwnGear {lumberjack.Record.OwnGear}, " +
                "status " + Localization.instance.Localize(lumberjack.Status ?? "") + ")",
                axe != null && axe.Prefab == "AxeFlint" && wear >= 0.95f && lumberjack.Record.OwnGear &&
                lumberjack.Status != NeedsAxe);
            // Every farmer needs a recorded Cultivator share of at least 0.95 and OwnGear true; a
            // farmer missing from cultivators fails the check.
            Check(10, "Update day: each farmer whose record has no gear gets a Cultivator of their own, fresh (" +
                string.Join("; ", farmers.Select(f => $"{f.CitizenName}: " +
                    (cultivators.TryGetValue(f, out float share) ? $"Cultivator at {share * 100f:0}%" : "no Cultivator") +
                    $", OwnGear {f.Record.OwnGear}")) + ")",
                farmers.All(f => cultivators.TryGetValue(f, out float share) && share >= 0.95f && f.Record.OwnGear));
            Dictionary<string, int> afterTools = ToolsInChests(colony);
            // Besides matching the snapshot, the chests must still hold a Cultivator, the one put
            // in during setup.
            Check(10, "Update day leaves the tools in the colony's chests as they were (" +
                SaidTools(beforeTools) + " before, " + SaidTools(afterTools) + " after)",
                SaidTools(beforeTools) == SaidTools(afterTools) && afterTools.ContainsKey("Cultivator"));
            // Passes only when a guard was hired, has job "guard", and still has OwnGear false and
            // an empty gear list.
            Check(10, "Update day waits for a guard: their record keeps OwnGear false and no gear (" +
                (guard != null
                    ? $"{guard.CitizenName}, job '{guard.Record.Job}': OwnGear {guard.Record.OwnGear}, gear {guard.Record.Gear.Count}"
                    : "no guard hired") + ")",
                guard != null && guard.Record.Job == "guard" && !guard.Record.OwnGear && guard.Record.Gear.Count == 0);

            // Id and name are kept before the reload because the reload takes this Citizen object
            // out of the world.
            var id = lumberjack.Id;
            string name = lumberjack.CitizenName;
            DevHelpers.UnloadAndReload(lumberjack.GetComponent<ZNetView>());
            Citizen gained = null;
            // Looks for the reloaded citizen by Id for up to 15 s, then waits 15 s more so any
            // second hand-out would have time to happen.
            for (float t = 0; gained == null && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                gained = Citizen.All.FirstOrDefault(c => c.Id == id);
            }
            yield return new WaitForSeconds(15f);

            // -1 marks counts that could not be taken because the lumberjack never came back.
            int axesInBody = gained != null ? AxesInBody(gained) : -1;
            int axesInRecord = gained != null
                ? gained.Record.Gear.Count(g => IsAxe(g.Prefab))
                : -1;
            // Counts Cultivators in each farmer's record, using the same farmer objects gathered
            // before the reload.
            List<int> hoesInBody = farmers.Select(f =>
                f != null ? f.Record.Gear.Count(g => g.Prefab == "Cultivator") : -1).ToList();
            // Passes only with exactly one axe in both body and record, OwnGear kept, one
            // Cultivator per farmer, and the chests unchanged since the snapshot.
            Check(10, $"Update day never runs twice: after a reload the lumberjack has one axe and each " +
                $"farmer one Cultivator ({name}: " +
                (gained != null
                    ? $"{axesInBody} in the body, {axesInRecord} in the record, OwnGear {gained.Record.OwnGear}"
                    : "not loaded again in 15 s") +
                $"; farmers' Cultivators {string.Join(", ", hoesInBody)}; tools in the chests " +
                $"{SaidTools(ToolsInChests(colony))})",
                gained != null && axesInBody == 1 && axesInRecord == 1 && gained.Record.OwnGear &&
                hoesInBody.All(n => n == 1) &&
                SaidTools(ToolsInChests(colony)) == SaidTools(beforeTools));
        }

        /// <summary>
        /// Checks that a lumberjack with a worn flint axe, whose nearest workbench is walled off,
        /// gets it repaired at a farther open bench.
        /// </summary>
        private static IEnumerator UnreachableBench(ColonyBuilding hall, ColonyBuilding hut, string colony,
            Vector3 hallAt, Vector3 forward, Vector3 right, Quaternion facing,
            List<GameObject> made)
        {
            Citizen lumberjack = null;
            yield return WithAnAxe(hut, colony, c => lumberjack = c);
            // Only an owned axe whose drop prefab is AxeFlint counts; any other axe ends the
            // scenario as failed.
            ItemDrop.ItemData flint = lumberjack?.Gear.Owned(GearKind.Axe)
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint");
            CitizenAI mind = lumberjack != null ? lumberjack.GetComponent<CitizenAI>() : null;
            if (flint == null || mind == null || hall == null)
            {
                Check(19, $"A lumberjack who can't walk to the nearest workbench takes their worn axe to " +
                    $"the next one (a lumberjack with a flint axe: {lumberjack != null}, axe {flint != null})",
                    false);
                yield break;
            }
            hut.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
            // Seen from stand, the walled bench lies about 8 m along right and the open bench
            // about 12 m back, so the walled one is nearer. OnGround can shift the heights.
            Vector3 stand = OnGround(hallAt - forward * 6f + right * 26f);
            Vector3 walled = OnGround(stand + right * 8f);
            Vector3 open = OnGround(stand - forward * 12f);
            GameObject walledBench = DevHelpers.Spawn("piece_workbench", walled);
            GameObject openBench = DevHelpers.Spawn("piece_workbench", open);
            if (walledBench != null) made.Add(walledBench);
            if (openBench != null) made.Add(openBench);
            Quaternion along = Quaternion.LookRotation(right);
            // For each side (-1, 1), positions u from -6 to 6 in steps of 2 (seven) and two tiers
            // at heights 1 and 3 put walls 6.5 m out on both axes. That gives 56 pieces in a
            // closed square around the walled bench.
            foreach (int side in new[] { -1, 1 })
            {
                for (float u = -6f; u <= 6f; u += 2f)
                {
                    for (int tier = 0; tier < 2; tier++)
                    {
                        Vector3 up = Vector3.up * (1f + 2f * tier);
                        SpawnWall(OnGround(walled + forward * (6.5f * side) + right * u) + up, facing, made);
                        SpawnWall(OnGround(walled + right * (6.5f * side) + forward * u) + up, along, made);
                    }
                }
            }
            // Six seconds pass before any distances are measured or the lumberjack is moved.
            yield return new WaitForSeconds(6f);

            float walledM = Utils.DistanceXZ(stand, walled);
            float openM = Utils.DistanceXZ(stand, open);
            // Nearest colony crafting station other than the two spawned benches, measured from
            // stand. It is float.MaxValue if there are none or the colony has no town hall.
            float elsewhereM = ColonyBuilding.FindTownHall(colony) != null
                ? UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                    .Where(b => ColonyAreas.ColonyAt(b.transform.position) == colony
                        && (walledBench == null || b.gameObject != walledBench)
                        && (openBench == null || b.gameObject != openBench))
                    .Select(b => Utils.DistanceXZ(stand, b.transform.position))
                    .DefaultIfEmpty(float.MaxValue).Min()
                : float.MaxValue;

            mind.PlaceForTest(stand);
            RemoveAxes(colony);
            // The tag is read before the durability is changed, so DurabilityOf can find the same
            // item later.
            string gearTag = GearItems.TagOf(flint);
            // Drops the flint axe to 20% durability, then asks for a repair soon.
            SetShare(lumberjack, flint, 0.20f);
            mind.RepairSoon();

            float stationDistance = -1f;               // how far the lumberjack was put
            CraftingStation repairStation = null;
            bool done = false;
            float stationM = float.MaxValue, walledBenchM = float.MaxValue;
            float elapsed = 0f;
            // Up to 150 s, or 300 half-second polls.
            while (lumberjack != null && !done && elapsed < 150f)
            {
                yield return new WaitForSeconds(0.5f);
                elapsed += 0.5f;
                // Only the first station chosen is kept. Until one is chosen, the lumberjack is
                // put back at stand and the repair request is renewed on every poll.
                if (repairStation == null && mind != null)
                {
                    repairStation = mind.RepairStationForTest;
                    if (repairStation != null)
                    {
                        stationDistance = Utils.DistanceXZ(lumberjack.transform.position, stand);
                    }
                    else
                    {
                        mind.PlaceForTest(stand);
                        mind.RepairSoon();
                    }
                }
                // Counts as repaired within 0.01 of full durability; bench distances are recorded
                // only at that moment.
                done = DurabilityOf(lumberjack, gearTag, flint) >= flint.GetMaxDurability() - 0.01f;
                if (done && openBench != null && walledBench != null)
                {
                    stationM = Utils.DistanceXZ(lumberjack.transform.position, openBench.transform.position);
                    walledBenchM = Utils.DistanceXZ(lumberjack.transform.position, walledBench.transform.position);
                }
            }
            // True when the first station chosen was the walled bench.
            bool movedGear = repairStation != null && walledBench != null
                && repairStation.gameObject == walledBench;
            // Passes when the walled bench was chosen first within 5 m of stand, the open bench is
            // closer to stand than any other colony station, and the axe is whole with the
            // lumberjack within 3.5 m of the open bench.
            Check(19, $"A lumberjack who can't walk to the nearest workbench takes their worn axe to the " +
                $"next one ({lumberjack?.CitizenName}, AxeFlint: " +
                (done ? $"whole again after {elapsed:0} s, {stationM:0.0} m from the open bench and {walledBenchM:0.0} m from the walled one"
                      : $"{DurabilityOf(lumberjack, gearTag, flint):0.0} of {flint.GetMaxDurability():0.0} after {elapsed:0} s") +
                "; " +
                $"from where they stood the walled bench {walledM:0.0} m, the open one {openM:0.0} m, " +
                $"the colony's others {elsewhereM:0.0} m; " +
                $"the walk's first {(movedGear ? "the walled one" : repairStation != null ? $"another, {Utils.DistanceXZ(repairStation.transform.position, stand):0.0} m off" : "none")}" +
                $"{(repairStation != null ? $", taken {stationDistance:0.0} m from where they were put" : "")})",
                walledBench != null && openBench != null && movedGear && stationDistance <= 5f && openM < elsewhereM && done && stationM <= 3.5f);
        }
    }
}
