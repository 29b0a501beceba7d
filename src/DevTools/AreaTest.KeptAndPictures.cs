/*
 * Two coroutines of the area test, stepped by the caller through yield. Kept clears the ground
 * round the hall, builds a lumberjack's and a forager's hut, waits for their workers, and sets a
 * kept place with two posts. It then spawns a beech and a bush inside the place and more outside,
 * polls once a second, and reports each stage through Check under "8". Pictures sets up a
 * forager's hut with a place given to it, shoots each post through Shot, then teleports the player
 * before the first post. Both add what they spawn to the caller's made list, and both stop at the
 * first failed setup step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal static partial class AreaTest
    {
        /// <summary>A Lumberjack's Hut and a Forager's Hut with their workers, and a kept
        /// place between them holding a beech and a ripe bush: the workers fell and pick
        /// what stands outside the place and leave the place's beech and bush alone, also
        /// once its far corner is taken down.</summary>
        private static IEnumerator Kept(Player player, ColonyBuilding hall, Vector3 f,
            Vector3 r, Quaternion facing, List<GameObject> made)
        {
            var h = hall.transform.position;
            long id = player.GetPlayerID();
            // Maps a local offset to the world: x steps along r and z steps along f from the hall,
            // so M(-12, -14) lies 12 against r and 14 against f.
            Vector3 M(float x, float z) => h + r * x + f * z;
            // Both radii are set to 20 before the huts go up, matching the under-20 m distances
            // the rule check below demands.
            DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 20f);
            DevHelpers.SetUnsaved(ColonyConfig.ForagerWorkRadius, 20f);
            // clear the trees and bushes around the hall
            foreach (var t in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => { var n = t.GetComponent<ZNetView>();
                             // The query is copied with ToList before anything is destroyed. The
                             // 90 m radius, also used for logs and saplings below, reaches well
                             // past every spawn spot, the farthest being M(-26, -24) at about 35
                             // steps, so the workers find only what this test spawns.
                             return n != null && Vector3.Distance(t.transform.position, h) < 90f; }).ToList())
            {
                var n = t.GetComponent<ZNetView>();
                // Ownership is claimed first so this client is the one that may remove the
                // networked object.
                if (n != null && n.IsValid()) { n.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject); }
            }
            foreach (var pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                .Where(p => { var n = p.GetComponent<ZNetView>();
                              return n != null && Vector3.Distance(p.transform.position, h) < 90f; }).ToList())
            {
                var n = pk.GetComponent<ZNetView>();
                if (n != null && n.IsValid()) { n.ClaimOwnership(); ZNetScene.instance.Destroy(pk.gameObject); }
            }
            DevHelpers.ClearLogs(h, 90f);
            DevHelpers.ClearSaplings(h, 90f);

            ColonyBuilding lumberHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
                M(-12f, -14f), facing, id), foragerHut = DevHelpers.Place(
                BuildingTypes.ForagerHut.PrefabName, M(12f, -14f), facing, id);
            foreach (var hut in new[] { lumberHut, foragerHut })
            {
                // A null hut is skipped here and fails the worker check further down.
                if (hut != null) made.Add(hut.gameObject);
            }
            yield return Finish(lumberHut);
            yield return Finish(foragerHut);

            Citizen jack = null; Citizen forgerMan = null; float dw = 0f;
            // Polls every half second for up to 60 s until both huts report a worker.
            while ((jack == null || forgerMan == null) && dw < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                jack = WorkerOf(lumberHut);
                forgerMan = WorkerOf(foragerHut);
                dw += 0.5f;
            }
            dw = 0f;
            // Skipped when there is no lumberjack; otherwise waits up to 60 s for his felling job
            // to exist.
            while (jack != null && jack.WouldFell() == null && dw < 60f)
            {
                yield return new WaitForSeconds(0.5f); dw += 0.5f;
            }
            // jack?.WouldFell() covers both a missing lumberjack and a felling job that never
            // appeared.
            if (lumberHut == null || foragerHut == null || jack?.WouldFell() == null || forgerMan == null)
            {
                Check("8", "A built Lumberjack's Hut and Forager's Hut with their workers (lumberjack "
                    + (jack?.CitizenName ?? "none") + ", forager " + (forgerMan?.CitizenName ?? "none") + ")", false);
                yield break;
            }
            // Turns on Raspberry picking at the forager's hut, the bush spawned inside and outside
            // the place.
            foragerHut.GetComponent<WorkerModule>()?.RequestSetPickTicked("Raspberry", true);

            // the place between the huts, its far corner ten metres across
            AreaPost place = AreaTools.Place(M(-5f, -6f), facing, id, out string why);
            // The far corner is placed only when the first post exists, so a null place leaves far
            // null and fails the check below.
            AreaPost far = place != null
                ? AreaTools.Place(AreaTools.CornerSpot(place, 10f, 10f), facing, id, out why) : null;
            yield return new WaitForSeconds(1f);
            // Keep is asked for a second after placing, and the 1.5 s wait gives Use and Paired
            // time to change before they are read.
            place?.RequestKeep(true);
            yield return new WaitForSeconds(1.5f);
            if (place == null || far == null || place.Use != AreaUse.Kept || !place.Paired)
            {
                Check("8", $"A place left as it is between the huts ({Says(place)}, its use {place?.Use})", false);
                yield break;
            }
            // a beech and a ripe bush in the place, a beech and two bushes outside it
            GameObject tree = DevHelpers.Spawn("Beech1", OnGround(AreaTools.CornerSpot(place, 3f, 3f)));
            GameObject bushA = DevHelpers.Spawn("RaspberryBush", OnGround(AreaTools.CornerSpot(place, 7f, 7f)));
            Pickable berries = bushA != null ? bushA.GetComponent<Pickable>() : null;
            var offTrees = new List<GameObject> { DevHelpers.Spawn("Beech1", M(-26f, -24f)) };
            var offBushes = new List<Pickable>();
            foreach (var spot in new[] { M(24f, -22f), M(26f, -10f) })
            {
                GameObject b = DevHelpers.Spawn("RaspberryBush", OnGround(spot));
                if (b != null) offBushes.Add(b.GetComponent<Pickable>());
            }
            foreach (var o in new[] { tree, bushA }.Concat(offTrees))
                if (o != null) made.Add(o);
            foreach (var p in offBushes)
                if (p != null) made.Add(p.gameObject);
            yield return new WaitForSeconds(1.5f);
            if (tree == null || berries == null || offTrees.Any(x => x == null) || offBushes.Count < 2)
            {
                Check("8", $"A beech and a ripe bush in the place, a beech and two bushes outside ({tree != null}, "
                    + $"{berries != null}, {offTrees.Count(x => x != null)}, {offBushes.Count})", false);
                yield break;
            }
            float toLumber = Utils.DistanceXZ(tree.transform.position, lumberHut.transform.position);
            float toForager = Utils.DistanceXZ(bushA.transform.position, foragerHut.transform.position);
            // Passes only if the beech is outside the lumberjack's choice and both inside objects
            // lie within the 20 m radius, so a pass can't come from plain distance.
            Check("8", $"The rule: the place's beech isn't the lumberjack's ({!jack.WouldFell().WouldFellForTest(tree)}, {toLumber:0} m from its hut), "
                + $"the place's bush stands {toForager:0} m from the forager's hut (both within 20 m)",
                !jack.WouldFell().WouldFellForTest(tree) && toLumber < 20f && toForager < 20f);

            bool targeted = false;
            float dt = 0f;
            // Runs at least 60 s and on until the outside beech is felled and both outside bushes
            // are picked, capped at 300 s; work finished at 45 s still waits to 60.
            while (dt < 300f && (dt < 60f || offTrees.Any(x => x != null) || offBushes.Any(b => !Picked(b))))
            {
                // ORed every second, so one sighting of the place's beech as target fails the
                // whole window.
                targeted |= jack.WouldFell()?.TargetForTest == tree;
                yield return new WaitForSeconds(1f); dt++;
            }
            // A felled beech counts through its reference comparing equal to null, as destroyed
            // Unity objects do.
            Check("8", $"While both work round it ({dt:0} s; outside: {offTrees.Count(x => x == null)} of 1 felled, "
                + $"{offBushes.Count(Picked)} of 2 picked), "
                + $"the place's beech {SaysTree(tree)}, its bush {SaysBush(berries)}, never the lumberjack's target ({!targeted})",
                offTrees.All(x => x == null) && offBushes.All(Picked) && tree != null && berries != null
                && berries.CanBePicked() && !targeted);

            // the place's far corner taken away, it waits, still kept
            AreaTools.TakeDown(far);
            // Waits up to 15 s for the place to drop its pairing.
            dw = 0f;
            while (dw < 15f && place != null && place.Paired) { yield return new WaitForSeconds(0.5f); dw += 0.5f; }
            // Passes only when the place has lost its pair and its use is still Kept.
            Check("8", $"With its far corner taken down it waits ({(place != null && !place.Paired ? "waits" : "doesn't")}), still left as it is ({place?.Use})",
                place != null && !place.Paired && place.Use == AreaUse.Kept);
            // a new beech and bush outside the place
            GameObject offTree = DevHelpers.Spawn("Beech1", M(-28f, -6f));
            GameObject offBushObject = DevHelpers.Spawn("RaspberryBush", OnGround(M(28f, -16f)));
            Pickable offBush = offBushObject != null ? offBushObject.GetComponent<Pickable>() : null;
            foreach (var o in new[] { offTree, offBushObject })
                if (o != null) made.Add(o);
            targeted = false;
            dt = 0f;
            while (dt < 300f && (dt < 60f || offTree != null || !Picked(offBush)))
            {
                targeted |= jack.WouldFell()?.TargetForTest == tree;
                yield return new WaitForSeconds(1f); dt++;
            }
            Check("8", $"Its corner gone, both still work round it ({dt:0} s; the new beech {SaysTree(offTree)}, the new bush {SaysBush(offBush)}): "
                + $"the place's beech {SaysTree(tree)}, its bush {SaysBush(berries)}, never the lumberjack's target ({!targeted})",
                offTree == null && Picked(offBush) && tree != null && berries != null && berries.CanBePicked() && !targeted);
            // Logs both workers' final Status through L.
            Log.Event("vc_areatest: " + jack.CitizenName + " is '" + L(jack.Status)
                + "', " + forgerMan.CitizenName + " '" + L(forgerMan.Status) + "'");
        }

        /// <summary>A Forager's Hut and a place given to it, ringed with bushes; each of the
        /// place's two posts is shot from the front, the side, above and close up, and the
        /// player is then brought to stand before the first post.</summary>
        private static IEnumerator Pictures(Player player, ColonyBuilding hall, Vector3 f,
            Vector3 r, Quaternion facing, List<GameObject> made)
        {
            long id = player.GetPlayerID();
            var h = hall.transform.position;
            // The hut stands 16 steps back along f and 9 against r from the hall, set on the
            // ground.
            ColonyBuilding hut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                OnGround(h - f * 16f - r * 9f), facing, id);
            yield return Finish(hut);
            Citizen who = null; float dt = 0f;
            // Waits up to 40 s; a missing worker doesn't stop the test, it only reads "nobody" in
            // the message.
            while (who == null && dt < 40f) { yield return new WaitForSeconds(0.5f); who = WorkerOf(hut); dt += 0.5f; }

            // The first post sits 14 along r and 2 along f; the far corner is 16 by 12 from it.
            AreaPost firstPost = AreaTools.Place(h + r * 14f + f * 2f, facing, id, out string why);
            AreaPost pair = firstPost != null
                ? AreaTools.Place(AreaTools.CornerSpot(firstPost, 16f, 12f), facing, id, out why) : null;
            yield return new WaitForSeconds(1f);
            // Six bushes in a 3 by 2 grid: i % 3 gives 4, 8, 12 across and i / 3 gives 4, 8 deep,
            // so i = 4 lands at (8, 8).
            for (int i = 0; firstPost != null && i < 6; i++) DevHelpers.Spawn("RaspberryBush",
                AreaTools.CornerSpot(firstPost, 4f + 4f * (i % 3), 4f + 4f * (i / 3)));
            if (hut != null) firstPost?.RequestGive(hut.Id);
            yield return new WaitForSeconds(1.5f);
            // Passes when both posts exist, they are paired, and the place's HutId equals the
            // hut's Id.
            Check("p", "The pictures' garden is given to " + (who?.CitizenName ?? "nobody")
                + "'s hut ('" + firstPost?.Board() + "', " + Says(pair) + ")",
                firstPost != null && pair != null && firstPost.Paired && firstPost.HutId == hut?.Id);
            // Only a missing first post ends the test here; a missing far post is skipped inside
            // the loop.
            if (firstPost == null) yield break;
            var pair1 = new[] { firstPost, pair };
            foreach (var pair2 in pair1) {
                if (pair2 == null) continue;
                Transform postTransform = pair2.transform;
                Vector3 o = postTransform.position, fr = postTransform.right;
                // The front aim point is 0.275 along the post's right and 1.1 up; the camera sits
                // 3 m behind it along forward and 0.2 higher.
                Vector3 front = o + fr * 0.275f + Vector3.up * 1.1f;
                string fi = pair2 == firstPost ? "first" : "far";
                yield return Shot("area-post-" + fi + "-front", front - postTransform.forward * 3f + Vector3.up * 0.2f, front);
                // The side shot looks from 3 m against the post's right, 1.3 up, at 1.1 up on the
                // post.
                yield return Shot("area-post-" + fi + "-side", o - fr * 3f + Vector3.up * 1.3f, o + Vector3.up * 1.1f);
                // Looks down from 5 m above, 0.3 back, at the post's base.
                yield return Shot("area-post-" + fi + "-above", o + Vector3.up * 5f - postTransform.forward * 0.3f, o);
                // The close shot aims 0.3025 along right and 1.23 up, from 1.1 m back along
                // forward.
                Vector3 o2 = o + fr * 0.3025f + Vector3.up * 1.23f;
                yield return Shot("area-post-" + fi + "-close", o2 - postTransform.forward * 1.1f, o2);
                Log.Info("vc_areatest: the " + fi + " post's cloth: " + pair2.ClothHangs(out _));
            }
            CamCommand.Off();
            // the player before the first post, facing it
            Vector3 stand = OnGround(firstPost.transform.position - firstPost.transform.forward * 2.5f) + Vector3.up;
            int tries = 0;
            // Retries the teleport every half second, at most 20 further times, until TeleportTo
            // accepts it.
            while (!player.TeleportTo(stand, Quaternion.LookRotation(firstPost.transform.position - stand), false) && tries < 20)
            {
                yield return new WaitForSeconds(0.5f); tries++;
            }
            dt = 0f;
            // Waits up to 10 s for the teleport to finish, then half a second more before the
            // coroutine ends.
            while (player.IsTeleporting() && dt < 10f) { yield return new WaitForSeconds(0.25f); dt += 0.25f; }
            yield return new WaitForSeconds(0.5f);
        }
    }
}
