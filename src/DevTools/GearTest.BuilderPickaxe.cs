/*
 * Runs one test step as a coroutine. It fills out the hall and places a builder's hut, then waits
 * for that hut's worker. It stocks the hall's chest with an antler pickaxe and a flint axe, plants
 * a rock the pickaxe can break, and orders a forager hut on that spot. It polls the builder's gear
 * for the pickaxe, completes the site, and checks that the builder still holds the pickaxe and
 * that no chest does. Spawned objects are added to the shared made list, and the step's own rock,
 * hut, debris and tools are removed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal static partial class GearTest
    {
        /// <summary>A builder with a rock at a site takes the camp's antler pickaxe and keeps it afterwards.</summary>
        private static IEnumerator BuilderKeepsTheirPickaxe(ColonyBuilding hall, string colony,
            Vector3 hallAt, Vector3 forward, Vector3 right, Quaternion facing, Player player, List<GameObject> made)
        {
            AddSettlers(hall, 3);                                         // a small settlement
            var con = hall.GetComponent<ConstructionModule>();
            // Any unfinished build order on the hall is completed at once; a missing module or
            // order skips this.
            if (con != null && con.Order != null && con.Order.State != BuildState.Done) con.FinishNow();

            var builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName,
                OnGround(hallAt + forward * 18f), facing, player.GetPlayerID());
            if (builderHut != null) made.Add(builderHut.gameObject);
            yield return Finish(builderHut);
            Citizen builder = null;
            // Polls every 0.5 s for up to 40 s, which is 80 tries. If no worker appears, builder
            // stays null, the gear loop below never runs and the check fails.
            for (float t = 0; builder == null && t < 40f; t += 0.5f) { yield return new WaitForSeconds(0.5f); builder = WorkerOf(builderHut); }

            // The camp's own pickaxe and a flint axe go to the hall's chest; the first rock prefab whose
            // tier the pickaxe breaks and that is at most 8 m across is planted at the site.

            RemoveTools(colony, Skills.SkillType.Pickaxes);
            var hallChest = hall.GetComponent<Container>()?.GetInventory();
            Log.Event("vc_geartest: a " + "PickaxeAntler" + " put in the camp's chest: "
                      + Put(hallChest, "PickaxeAntler"));

            var sitePt = OnGround(hallAt + right * 24f + forward * 4f);
            // The usable tier is the lower of the hut's cap for its level and the pickaxe's own
            // tool tier. For example, a cap of 2 and a pickaxe tier of 1 gives 1. A missing hut
            // counts as level 1, and a missing pickaxe prefab gives tier 0.
            var pickTier = UnityEngine.Mathf.Min(HutLevels.ToolTierCap(ToolKind.Pickaxe, builderHut != null ? builderHut.Level : 1),
                                                 ObjectDB.instance.GetItemPrefab("PickaxeAntler")?.GetComponent<ItemDrop>()
                                                     ?.m_itemData.m_shared.m_toolTier ?? 0);
            GameObject siteRock = null, cutFell = null;
            var across = 0f;
            // Candidates skip names containing "frac" or starting with "giant", and any prefab
            // whose RockTier is negative. They are sorted so that rock4_forest comes first, then
            // rock4_coast, then other names starting with "rock", then everything else,
            // alphabetically within each group.
            foreach (var rock in ZNetScene.instance.m_prefabs.Where(g => g != null && !g.name.Contains("frac") && !g.name.StartsWith("giant")
                         && RockTier(g) >= 0 && RockTier(g) <= pickTier)
                         .OrderBy(g => g.name == "rock4_forest" ? 0 : g.name == "rock4_coast" ? 1
                                  : g.name.StartsWith("rock", StringComparison.OrdinalIgnoreCase) ? 2 : 3)
                         .ThenBy(g => g.name))
            {
                cutFell = DevHelpers.Planted(UnityEngine.Object.Instantiate(rock, sitePt + right * 1.5f, Quaternion.identity));
                across = AcrossOf(cutFell);
                Log.Event("vc_geartest: rock " + rock.name + ", tier " + RockTier(rock) + ": " + across.ToString("0.0") + " m across");
                // Each candidate is spawned 1.5 m right of the site and measured. The first one
                // whose width is above 0 m and at most 8 m is kept, and the others are destroyed.
                // If none qualifies, siteRock stays null and the check fails.
                if (across > 0f && across <= 8f) { siteRock = rock; break; }
                Remove(cutFell); cutFell = null;
            }
            Log.Event("vc_geartest: a " + (siteRock != null ? siteRock.name + ", " + across.ToString("0.0") + " m across," : "no rock")
                      + " (a pickaxe of tier " + pickTier + " breaks it) and a AxeFlint put in the camp's chest: "
                      + Put(hallChest, "AxeFlint"));
            // Only the kept rock is recorded, because rejected ones were already removed.
            if (cutFell != null) made.Add(cutFell);
            yield return new WaitForSeconds(1f);

            var foragerHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, sitePt, facing, player.GetPlayerID());
            if (foragerHut != null) made.Add(foragerHut.gameObject);
            foragerHut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);

            GearItem taken = null; var p = 0f;
            // Waits at most 240 one-second polls, so p counts roughly the seconds waited.
            while (builder != null && taken == null && p < 240f)
            {
                yield return new WaitForSeconds(1f);
                taken = builder.Record.Gear.FirstOrDefault(g => g.Prefab == "PickaxeAntler");
                p++;
            }
            // Counted at the moment the pickaxe was taken, or after the timeout, to catch a second
            // copy left in a chest while the builder works.
            var inChests = CountIn(colony, "PickaxeAntler");
            var status = builder != null ? Localization.instance.Localize(builder.Status ?? "") : "";

            var forager = (foragerHut != null ? foragerHut.GetComponent<ConstructionModule>() : null);
            // Completing the forager site ends the builder's job there. The 10 s wait that follows
            // tests whether the pickaxe stays theirs once the work is over.
            if (forager != null && forager.Order != null && forager.Order.State != BuildState.Done) forager.FinishNow();
            yield return new WaitForSeconds(10f);

            var kept = builder?.Record.Gear.FirstOrDefault(g => g.Prefab == "PickaxeAntler");
            var after = CountIn(colony, "PickaxeAntler");
            // Passes only when a rock was found, a builder exists, took the pickaxe and still
            // holds it, and the chest count was 0 both times.
            Check(3, "A builder whose site has a rock takes the camp's PickaxeAntler as their own and keeps it after the site ("
                     + (builder?.CitizenName ?? "no builder") + ", rock " + (siteRock != null ? siteRock.name : "none") + ": "
                     + (taken != null ? "took it" : "never took it") + " "
                     + string.Format("({0}), {1} after; in the chests {2} while working, {3} after)",
                         status, kept != null ? "still theirs" : "not theirs", inChests, after),
                siteRock != null && builder != null && taken != null && kept != null && inChests == 0 && after == 0);

            if (cutFell != null) Remove(cutFell);
            // Gathers every object carrying any of the three rock components. Distinct drops
            // duplicates where one object carries more than one of them. Only objects with a
            // non-negative tier and a ZNetView within 12 m of the site, measured on the ground
            // plane, are removed.
            var sites = UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Select(r => r.gameObject)
                       .Concat(UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None).Select(r => r.gameObject))
                       .Concat(UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Select(r => r.gameObject));
            foreach (var obj in sites.Where(g => g != null && RockTier(g) >= 0
                     && g.GetComponent<ZNetView>() != null && Utils.DistanceXZ(g.transform.position, sitePt) <= 12f).Distinct().ToList())
                Remove(obj);
            if (foragerHut != null) { Remove(foragerHut.gameObject); DevHelpers.RemoveOrphanPieces(sitePt, 12f); }
            Tidy(sitePt, 12f);
            RemoveItems(colony, "AxeFlint");
            RemoveItems(colony, "PickaxeAntler");
        }
    }
}
