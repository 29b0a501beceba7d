/*
 * Sets up three saplings near the hall: one the player plants beside the lumberjack's hut, one
 * wild, and one planted far off. It grows them and checks each one's planter key and hover. It
 * then rebuilds the far tree from its save and raises a lumberjack's hut. Finally it watches which
 * trees that hut's lumberjack targets, fells and replants, both before and after a wood covering
 * the planted tree is handed to the hut. The TreeScene instance carries the hall position, facing
 * axes, player id, wild spot and lumberjack between phases. Each phase waits before it reads world
 * state, so the phases must run in this order. Every tree or building spawned is collected in
 * made.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    internal static partial class AreaTest
    {
        private static IEnumerator PlantedTreesCheck(Player player, ColonyBuilding hall, Vector3 f, Vector3 r, Quaternion facing, List<GameObject> made)
        {
            var post = new TreeScene();
            post.r = r;
            post.f = f;
            post.me = player.GetPlayerID();
            post.h = hall.transform.position;

            // With the hut at At(0, -14), the far spot At(70, -14) lies 70 along the same offset
            // axis, well past 20. That is why the far tree later shows an empty hover while the
            // near one shows the planted text.
            DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 20f);
            // Ownership is claimed before ZNetScene.Destroy so the network destroy applies from
            // this client. ToList snapshots the results before any object is removed.
            foreach (var t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(z => z.name.StartsWith("FirTree")).ToList())
            {
                var zn = t.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject); }
            }
            DevHelpers.ClearLogs(post.h, 90f);
            DevHelpers.ClearSaplings(post.h, 90f);
            // Willow and Yggdrasil plants are removed so the later search for a plant with seed
            // "Yggdrasil_tree_seed" can only find the lumberjack's replant.
            foreach (var p in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(z => z.name.StartsWith("Willow", System.StringComparison.Ordinal) ||
                                                                                                  z.name.StartsWith("YggdrasilTree", System.StringComparison.Ordinal)).ToList())
            {
                var zn = p.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(p.gameObject); }
            }
            var treeSpot = post.At(8f, -6f);
            post.wildAt = post.At(-8f, -6f);
            var farAt = post.At(70f, -14f);
            int cleared = 0, bushes = 0;
            // Rocks and bushes within 3 of each spot are cleared so nothing nearby stops the
            // saplings from growing.
            foreach (var spot in new[] { treeSpot, post.wildAt, farAt })
            {
                cleared += DevHelpers.ClearRocks(spot, 3f);
                bushes += DevHelpers.ClearUndergrowth(spot, 3f);
            }
            if (cleared + bushes > 0) Log.Event($"vc_areatest: cleared {cleared} rocks and {bushes} bushes off the saplings' spots");
            // Crowding gets true for the two spots the checks expect to carry the player's key,
            // and false for the wild spot, which must read key 0.
            post.Crowding(treeSpot, true);
            post.Crowding(post.wildAt, false);
            post.Crowding(farAt, true);
            yield return new WaitForSeconds(1.5f);

            foreach (var spot in new[] { treeSpot, post.wildAt, farAt })
                Log.Event($"vc_areatest: {WorldCommand.Growing("grow", new[] { "grow", "2" }, spot)}");
            yield return new WaitForSeconds(2f);

            // Grown reads the tree now standing at each spot. Any tree found is recorded in made
            // and passed to DevHelpers.Planted.
            var tree = Grown(treeSpot);
            var wild = Grown(post.wildAt);
            var far = Grown(farAt);
            foreach (var t in new[] { tree, wild, far })
                if (t != null) { made.Add(t.gameObject); DevHelpers.Planted(t.gameObject); }
            Check("8b", $"Grown: the planted one remembers its planter ({InstigatorOf(tree)} = {post.me}), the far one too ({InstigatorOf(far)}), the wild one nobody (key {InstigatorOf(wild)})",
                  tree != null && wild != null && far != null && InstigatorOf(tree) == post.me && InstigatorOf(far) == post.me && InstigatorOf(wild) == 0);
            // Every later phase dereferences all three trees, so the test stops here if any of
            // them failed to grow.
            if (tree == null || wild == null || far == null) yield break;

            var jackHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, post.At(0f, -14f), facing, post.me);
            if (jackHut != null) made.Add(jackHut.gameObject);
            yield return Finish(jackHut);
            var box = jackHut?.GetComponent<Container>()?.GetInventory();
            box?.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
            box?.AddItem(ObjectDB.instance.GetItemPrefab("BeechSeeds"), 4);
            yield return new WaitForSeconds(1f);

            var hoverTree = L("$vc_tree_planted_left");
            var woodText = L("$vc_tree_planted_wood");
            Check("8b", $"Hovers: the planted one by the hut '{Hover(tree)}', the far one '{Hover(far)}', the wild one {Hover(wild)}",
                  Hover(tree) == hoverTree && Hover(far) == "" && wild.GetComponent<PlantedTree>() == null);

            // Rebuilds the far tree from its save. Its ZDO is dropped from ZNetScene's private
            // m_instances map and unbound from the view, and the object is destroyed, so the scene
            // can build a fresh object from the same ZDO. The old instance id tells the fresh
            // object apart from the old one.
            var farKey = far.gameObject.GetInstanceID();
            var husk = far.GetComponent<ZNetView>();
            var farDoc = husk != null ? husk.GetZDO() : null;
            if (farDoc != null)
            {
                AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances")(ZNetScene.instance).Remove(farDoc);
                husk.ResetZDO();
                Object.Destroy(far.gameObject);
            }
            TreeBase again = null;
            float awhile = 0f;
            // Polls every 0.5 s for up to 10 s, that is up to 20 polls, until a tree with a
            // different instance id stands at farAt.
            while (awhile < 10f && (again == null || again.gameObject.GetInstanceID() == farKey))
            {
                yield return new WaitForSeconds(0.5f);
                again = Grown(farAt);
                awhile += 0.5f;
            }
            bool back = again != null && again.gameObject.GetInstanceID() != farKey;
            if (again != null) made.Add(again.gameObject);
            Check("8b", $"Loaded again from its save, the planted far tree keeps its key ({InstigatorOf(again)}) and gets its hover back " +
                         $"({(again != null && again.GetComponent<PlantedTree>() != null ? "yes" : "no")}; a new object {back})",
                  back && InstigatorOf(again) == post.me && again.GetComponent<PlantedTree>() != null);

            post.jack = null;
            awhile = 0f;
            // Waits up to 60 s for the hut to get a worker, then up to another 60 s for Hut() to
            // resolve. The second wait is skipped when no worker appeared.
            while (post.jack == null && awhile < 60f) { yield return new WaitForSeconds(0.5f); post.jack = WorkerOf(jackHut); awhile += 0.5f; }
            awhile = 0f;
            while (post.jack != null && post.Hut() == null && awhile < 60f) { yield return new WaitForSeconds(0.5f); awhile += 0.5f; }
            if (jackHut == null || post.Hut() == null)
            {
                Check("8b", $"A built Lumberjack's Hut with its lumberjack at work (lumberjack {post.jack?.CitizenName ?? "none"})", false);
                yield break;
            }
            Check("8b", $"The rule: the planted one isn't the lumberjack's ({!post.Hut().WouldFellForTest(tree.gameObject)}), the wild one is ({post.Hut().WouldFellForTest(wild.gameObject)})",
                  !post.Hut().WouldFellForTest(tree.gameObject) && post.Hut().WouldFellForTest(wild.gameObject));

            bool ownedTree = false;
            float seconds = 0f;
            // Runs at most 400 one-second steps. It ends once the wild tree is gone (Unity's null
            // check is true for destroyed objects) and a Yggdrasil seed plant exists. Meanwhile it
            // records whether the planted tree was ever the hut's target.
            for (; seconds < 400f && (wild != null || !Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(p => p.m_seed == "Yggdrasil_tree_seed")); seconds++)
            {
                ownedTree |= tree != null && post.Hut()?.TargetForTest == tree.gameObject;
                yield return new WaitForSeconds(1f);
            }
            var regrown = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).FirstOrDefault(p => p.m_seed == "Yggdrasil_tree_seed");
            Check("8b", $"The wild one felled ({SaysTree(wild != null ? wild.gameObject : null)}) and replanted ({regrown != null}) in {seconds:0} s; the planted one {SaysTree(tree != null ? tree.gameObject : null)}, never a target ({!ownedTree})",
                  wild == null && regrown != null && tree != null && !ownedTree);

            var cry = "";
            // Once the wild tree is gone, the lumberjack should report that only planted trees
            // remain. This loop polls its status once a second for up to 180 s.
            for (float t = 0f; t < 180; t++)
            {
                ownedTree |= tree != null && post.Hut()?.TargetForTest == tree.gameObject;
                cry = post.jack.Status;
                if (cry == "$vc_status_only_planted_trees") break;
                yield return new WaitForSeconds(1f);
            }
            Check("8b", $"With only the planted one left it says '{L(cry)}'; still never a target ({!ownedTree})", cry == "$vc_status_only_planted_trees" && !ownedTree && tree != null);

            // Logs touching the replant within its grow radius plus 0.5 are cleared first. One
            // frame then passes before the grow command is issued.
            if (regrown != null)
            {
                var won = regrown.transform.position;
                var cookedLogs = DevHelpers.ClearTouching(won, regrown.m_growRadius + 0.5f, WildKind.Log);
                Log.Event($"vc_areatest: {cookedLogs} logs cleared off the settler's replant before it's grown");
                yield return null;
                Log.Event($"vc_areatest: {WorldCommand.Growing("grow", new[] { "grow", "1" }, won)}");
                yield return new WaitForSeconds(2f);
                var replant = Grown(won);
                if (replant != null) made.Add(replant.gameObject); else Log.Event("vc_areatest: the settler's replant didn't grow; the check below reads no tree");
                Check("8b", $"The settler's replant grown is wild: key {InstigatorOf(replant)}, {(replant != null && replant.GetComponent<PlantedTree>() == null ? "no hover" : "a hover")}",
                      replant != null && InstigatorOf(replant) == 0 && replant.GetComponent<PlantedTree>() == null);
            }

            // Every later phase reads the planted tree, so the test stops here if it was felled.
            if (tree == null) yield break;
            string why;
            // The first stake sits 4 back along both r and f from treeSpot, and the second at
            // CornerSpot(area, 8, 8). The planted tree is meant to fall inside that shape, which
            // given confirms with Shape.Contains.
            var area = AreaTools.Place(treeSpot - post.r * 4f - post.f * 4f, facing, post.me, out why);
            var stake = area != null ? AreaTools.Place(AreaTools.CornerSpot(area, 8f, 8f), facing, post.me, out why) : null;
            yield return new WaitForSeconds(1f);
            // jackHut is non-null here because the test would have exited earlier if it were null.
            area?.RequestGive(jackHut.Id);
            yield return new WaitForSeconds(2f);
            bool given = area != null && stake != null && area.HutId == jackHut.Id && area.Shape != null && area.Shape.Contains(CoreVectors.V(tree.transform.position));
            Check("8b", $"A wood given to the hut over it ({Says(area)}, its hut '{area?.HutId}'): its hover '{Hover(tree)}'", given && Hover(tree) == woodText);
            bool summoned = false;
            // Waits up to 45 s for the planted tree to become the target. It then takes the wood
            // back with an empty hut id while that target is expected to be live.
            for (float t = 0f; t < 45 && post.Hut()?.TargetForTest != tree.gameObject; t += .5f) yield return new WaitForSeconds(.5f);
            var settled = post.Hut()?.TargetForTest == tree.gameObject;
            area?.RequestGive("");
            yield return new WaitForSeconds(2f);
            // Over the next minute, targeting in the first 6 s after the handback is not counted.
            // Any target after that counts as the tree being summoned again, and the check fails.
            for (float t = 0f; t < 60 && tree != null; t++) { yield return new WaitForSeconds(1f); summoned |= post.Hut()?.TargetForTest == tree.gameObject && t > 6f; }
            Check("8b", $"The wood taken back {(settled ? $"while it was the lumberjack's target" : "(it wasn't a target yet)")}: the planted one " +
                        $"{SaysTree(tree != null ? tree.gameObject : null)} a minute on, not its target ({!summoned}), its hover '{Hover(tree)}'",
                  settled && tree != null && !summoned && Hover(tree) == hoverTree);

            // The wood is handed back. The planted tree must now be targeted and felled within 400
            // s, and the loop exits as soon as the tree is destroyed.
            area?.RequestGive(jackHut.Id);
            yield return new WaitForSeconds(2f);
            bool hit = false;
            for (seconds = 0f; seconds < 400 && tree != null; seconds += 1f) { hit |= post.Hut()?.TargetForTest == tree.gameObject; yield return new WaitForSeconds(1f); }
            Check("8b", $"In its wood the planted one is felled by the lumberjack: {SaysTree(tree != null ? tree.gameObject : null)} after {seconds:0} s, its target ({hit})", tree == null && hit);
            Log.Event($"vc_areatest: {post.jack.CitizenName} is '{L(post.jack.Status)}'");
        }

        // The planted-trees scene: the camp's axes r and f from the hall h, the player me, the wild sapling's spot,
        // and the lumberjack of the hut put down there.
        private sealed class TreeScene
        {
            public Vector3 r, f, h, wildAt;
            public long me;
            public Citizens.Citizen jack;

            // A spot x along r and z along f from the hall, on the ground.
            public Vector3 At(float x, float z) => OnGround(h + r * x + f * z);

            // A beech sapling at a spot, put down by this player when planted, or wild (no creator).
            public void Crowding(Vector3 spot, bool planted)
            {
                GameObject sapling = DevHelpers.Spawn("Beech_Sapling", spot);
                if (sapling != null && planted) sapling.GetComponent<Piece>()?.SetCreator(me, default(Splatform.PlatformUserID));
            }

            // The lumberjack's job, once he has one.
            public LumberjackJob Hut() => jack != null ? jack.CurrentJob : null;
        }

        // The tree standing nearest a spot, within 2 m of it.
        private static TreeBase Grown(Vector3 spot) =>
            Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => t != null && Utils.DistanceXZ(t.transform.position, spot) < 2f)
                .OrderBy(t => Utils.DistanceXZ(t.transform.position, spot)).FirstOrDefault();

        // Who planted a tree, as its save keeps it; 0 for a wild one or none.
        private static long InstigatorOf(TreeBase tree)
        {
            var view = tree != null ? tree.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().GetLong("vc_planted_by") : 0L;
        }

        // What hovering over a planted tree says; empty for a tree with no such text.
        private static string Hover(TreeBase tree)
        {
            var planted = tree != null ? tree.GetComponent<PlantedTree>() : null;
            return planted != null ? planted.GetHoverText() ?? "" : "";
        }
    }
}
