/*
 * A coroutine that runs one scripted woodcutter scenario beside a hall and reports each stage
 * through Check under "7". It clears every tree, log, sapling and undergrowth within 90 m, places
 * a Lumberjack's Hut, stocks its container and waits for a worker and its controller. It then
 * marks a 16 x 16 wood with two poles, stands a wall near the grid spot closest to the hall, and
 * hands the wood to the hut. The grid, the spots clear of the wall and the wall's box are computed
 * once, and every later check reads them. A failed setup step ends the coroutine early with yield
 * break, and every placed hut or wall is added to made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// The f and r vectors serve as the forward and right axes for every offset, facing is the
        /// rotation given to placed pieces, and made gathers what is placed.
        /// </summary>
        private static IEnumerator PlantWood(Player player, ColonyBuilding hall, Vector3 f, Vector3 r, Quaternion facing, List<GameObject> made)
        {
            var pid = player.GetPlayerID();
            var h = hall.transform.position;
            // Well clear of the Lodge, which carries its own pole fence.
            Vector3 At(float ahead, float right) => h + f * (17f + ahead) + r * (6f + right);

            DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 20f);

            // ToList fixes the set of trees before any of them is destroyed. Only trees with a
            // valid network view are removed, and ownership is claimed before each destroy.
            foreach (var tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => Utils.DistanceXZ(t.transform.position, h) < 90f).ToList())
            {
                var view = tree.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(tree.gameObject); }
            }
            DevHelpers.ClearLogs(h, 90f);
            DevHelpers.ClearSaplings(h, 90f);
            DevHelpers.ClearUndergrowth(h, 90f);

            var hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, At(0f, -14f), facing, pid, 0f, false, null);
            if (hut != null) made.Add(hut.gameObject);
            // The hut is passed to Finish even when placing it failed, and the null case is caught
            // by the checks below.
            yield return Finish(hut);

            // It is given the tools and the seeds the Cultivator is for.
            var chest = hut?.GetComponent<Container>()?.GetInventory();
            chest?.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
            chest?.AddItem(ObjectDB.instance.GetItemPrefab("BeechSeeds"), 20);

            Citizens.Citizen jack = null;
            LumberjackJob Jack() => jack != null ? jack.CurrentJob : null;
            // The worker is polled every 0.5 s for up to 60 s. The next loop then waits up to
            // another 60 s for its controller, and it is skipped if no worker turned up.
            for (float t = 0f; jack == null && t < 60f; t += 0.5f) { yield return new WaitForSeconds(0.5f); jack = WorkerOf(hut); }
            for (float t = 0f; jack != null && Jack() == null && t < 60f; t += 0.5f) yield return new WaitForSeconds(0.5f);

            // Later steps rely on the hut, its chest and the controller, so one failing check ends
            // the run here.
            if (hut == null || chest == null || Jack() == null)
            { Check("7", $"A built Lumberjack's Hut with its lumberjack at work, seeds and a Cultivator in its chest (lumberjack {jack?.CitizenName ?? "none"})", false); yield break; }

            // The wood's own pole, and the pole at its far corner.
            string no; var wood = AreaTools.Place(At(-8f, 10f), facing, pid, out no);
            // The corner pole is placed 16 by 16 from the wood's pole, and only when the first
            // pole was placed.
            var corner = wood != null ? AreaTools.Place(AreaTools.CornerSpot(wood, 16f, 16f), facing, pid, out no) : null;
            yield return new WaitForSeconds(1f);

            if (wood == null || corner == null || wood.Shape == null)
            { Check("7", $"A bare 16 x 16 wood marked ({Says(wood)})", false); yield break; }

            var shape = wood.Shape;
            // The check below expects this grid, built with 5f as its last argument, to hold
            // exactly 9 spots.
            var grid = VikingColonies.Core.WoodSpots.Grid(shape, VikingColonies.Construction.CoreVectors.V(wood.transform.position), 5f);

            // The wall the lumberjack must not fell, three and a half metres out from the wood's edge spot.
            var edge = grid.OrderBy(spot => Vector3.Dot(new Vector3(spot.X, 0f, spot.Z) - h, r)).First();
            var local = shape.Rotation.Inverse.Rotate(edge - shape.Centre);
            // In the wood's own frame, the spot's local X sign chooses the outward axis. A local X
            // of -5 gives the rotated (-1, 0, 0), and the wall stands 3.5 m along it; a local X of
            // exactly 0 also goes to -1.
            var outward = shape.Rotation.Rotate(new VikingColonies.Core.Vec3(local.X > 0f ? 1f : -1f, 0f, 0f));
            var wall = Wall(OnGround(new Vector3(edge.X + outward.X * 3.5f, 0f, edge.Z + outward.Z * 3.5f)), pid, made);
            yield return new WaitForSeconds(0.5f);

            wood.RequestGive(hut.Id);
            // The hand-over is given 1.5 s before HutId must equal the hut's Id.
            yield return new WaitForSeconds(1.5f);
            if (wood.HutId != hut.Id)
            { Check("7", $"A bare 16 x 16 wood given to the Lumberjack's Hut ({Says(wood)}, its hut '{wood.HutId}')", false); yield break; }

            var wallBox = wall != null ? Jobs.Chopper.GroundBoxOf(wall.GetComponent<Piece>()) : default;
            // A wall 3.5 m from the edge spot puts its box within 4 m of that spot, so exactly 8
            // of the 9 spots are expected to count as clear.
            var clear = grid.Where(spot => VikingColonies.Core.WoodSpots.DistanceTo(spot, wallBox) >= 4f).ToList();
            Check("7", $"The wood's grid: {grid.Count} spots, {grid.Count - clear.Count} within 4 m of the wall (a wall {(wall != null ? "stands" : "missing")})",
                grid.Count == 9 && clear.Count == 8);

            var planted = 0; float elapsed = 0f;
            // Polling runs every 2 s for up to 600 s. A clear spot counts as planted when any
            // Plant lies within 0.5 m of it horizontally, and elapsed keeps its value at the break
            // for the message.
            for (; elapsed < 600f; elapsed += 2f)
            {
                planted = clear.Count(spot => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(x => Utils.DistanceXZ(x.transform.position, new Vector3(spot.X, 0f, spot.Z)) < 0.5f));
                if (planted == clear.Count) break;
                yield return new WaitForSeconds(2f);
            }

            // The plants standing in the wood.
            List<Plant> PlantsInWood() => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(x => Utils.DistanceXZ(x.transform.position, new Vector3(shape.Centre.X, 0f, shape.Centre.Z)) < 12f).ToList();
            var now = PlantsInWood();
            // Spots within 4 m of the wall must have no plant within 0.5 m, and every plant in the
            // circle must sit within 0.5 m of some grid spot.
            bool bareStayedBare = grid.Where(spot => VikingColonies.Core.WoodSpots.DistanceTo(spot, wallBox) < 4f)
                .All(spot => now.All(x => Utils.DistanceXZ(x.transform.position, new Vector3(spot.X, 0f, spot.Z)) >= 0.5f));
            bool allOnGrid = now.All(x => grid.Any(g => Utils.DistanceXZ(x.transform.position, new Vector3(g.X, 0f, g.Z)) < 0.5f));
            Check("7", $"Its wood's bare ground planted: {planted} of {clear.Count} spots in {elapsed:0} s, the one by the wall left bare ({bareStayedBare}), " +
                $"every sapling on a grid spot ({allOnGrid}; {now.Count} in the wood)", planted == clear.Count && bareStayedBare && allOnGrid);

            // Nothing to fell now, and the ground bare: the lumberjack says it is waiting for it to grow.
            string status = ""; for (float t = 0f; t < 90f; t++) { status = jack.Status; if (status == "$vc_status_wood_growing") break; yield return new WaitForSeconds(1f); }
            Check("7", $"With its wood planted and nothing to fell it says '{L(status)}'", status == "$vc_status_wood_growing");

            // Choosing the spots for a wood's plants must be cheap: the better of two runs over a 48 x 48 wood.
            var moved = At(60f, 10f);
            var wide = VikingColonies.Core.AreaShape.From(VikingColonies.Construction.CoreVectors.V(moved), VikingColonies.Construction.CoreVectors.Q(facing), 48f, 48f);
            double workMs = Jack().BareLookMsForTest(wide, VikingColonies.Construction.CoreVectors.V(moved), out int foundMany);
            workMs = System.Math.Min(workMs, Jack().BareLookMsForTest(wide, VikingColonies.Construction.CoreVectors.V(moved), out foundMany));
            Check("7", $"Choosing spots in a 48 x 48 wood takes {workMs:0.00} ms ({foundMany} found), under 1 ms", workMs < 1.0 && foundMany > 0);
            // The reply of WorldCommand.Growing at the wood's centre is logged, and after 3 s the
            // tree count must equal the number of clear spots.
            Log.Event($"vc_areatest: {WorldCommand.Growing("grow", new[] { "grow", "14" }, new Vector3(shape.Centre.X, shape.Centre.Y, shape.Centre.Z))}");
            yield return new WaitForSeconds(3f);

            int trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Count(t => Utils.DistanceXZ(t.transform.position, new Vector3(shape.Centre.X, 0f, shape.Centre.Z)) < 12f);
            Check("7", $"Grown: {trees} trees in the wood", trees == clear.Count);

            float watched = 0f, wallHp0 = Health(wall);
            if (wall != null) Log.Event($"vc_areatest: the wall stands at ({wall.transform.position.x:0.0}, {wall.transform.position.z:0.0}), its box x {wallBox.MinX:0.0} to {wallBox.MaxX:0.0}, z {wallBox.MinZ:0.0} to {wallBox.MaxZ:0.0}");
            var tracked = new Dictionary<int, float>();
            // Watching runs every 0.5 s for up to 1800 s. It stops once no tree stands within 12 m
            // and every clear spot has a plant again.
            for (; watched < 1800f; watched += 0.5f)
            {
                trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Count(t => Utils.DistanceXZ(t.transform.position, new Vector3(shape.Centre.X, 0f, shape.Centre.Z)) < 12f);
                if (trees == 0 && clear.All(spot => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(x => Utils.DistanceXZ(x.transform.position, new Vector3(spot.X, 0f, spot.Z)) < 0.5f))) break;
                if (wall != null) foreach (var log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                {
                    if (log == null) continue;
                    // The gap in the horizontal from the wall's box.
                    var dx = UnityEngine.Mathf.Max(0f, wallBox.MinX - log.transform.position.x, log.transform.position.x - wallBox.MaxX);
                    var dz = UnityEngine.Mathf.Max(0f, wallBox.MinZ - log.transform.position.z, log.transform.position.z - wallBox.MaxZ);
                    var gap = UnityEngine.Mathf.Sqrt(dx * dx + dz * dz);
                    var id = log.GetInstanceID();
                    if (gap >= 4f) continue;
                    // A log is logged the first time it comes within 4 m, and after that only when
                    // it is at least 0.5 m closer: after 3.8, the next entry comes at 3.3 or less.
                    if (tracked.TryGetValue(id, out var was) && gap > was - 0.5f) continue;   // Once every half metre closer.
                    tracked[id] = gap;
                    var at = log.transform.position;
                    Log.Event($"vc_areatest: {log.name} #{id} at ({at.x:0.0}, {at.z:0.0}) is {gap:0.0} m from the wall's outline, " +
                        $"moving {log.GetComponent<UnityEngine.Rigidbody>()?.linearVelocity.magnitude ?? 0f:0.0}, at {watched:0} s");
                }
                { var wallHp = Health(wall); if (wall != null && wallHp < wallHp0)
                { var near5 = string.Join(", ", UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Cast<UnityEngine.Component>()
                    .Concat(UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)).Where(x => x != null && Utils.DistanceXZ(x.transform.position, wall.transform.position) < 12f)
                    .Select(x => $"{x.name} {Utils.DistanceXZ(x.transform.position, wall.transform.position):0.0} m, moving {x.GetComponent<UnityEngine.Rigidbody>()?.linearVelocity.magnitude ?? 0f:0.0}"));
                    Log.Event($"vc_areatest: the wall took damage: {wallHp0:P1} -> {wallHp:P1} at {watched:0} s; near it: {(near5.Length > 0 ? near5 : "nothing")}; " +
                    $"{jack?.CitizenName} {(jack != null ? Utils.DistanceXZ(jack.transform.position, wall.transform.position) : 0f):0.0} m from it, " +
                    $"aiming at {jack?.CurrentJob?.TargetForTest?.name ?? "nothing"} {(jack?.CurrentJob?.TargetForTest != null ? Utils.DistanceXZ(jack.CurrentJob.TargetForTest.transform.position, wall.transform.position) : 0f):0.0} m from it"); wallHp0 = wallHp; } }
                yield return new WaitForSeconds(0.5f);
            }
            // If the watch timed out, trees still holds the last count, so both conditions are
            // needed for the check to pass.
            int replanted = clear.Count(spot => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(x => Utils.DistanceXZ(x.transform.position, new Vector3(spot.X, 0f, spot.Z)) < 0.5f));
            Check("7", $"Felled and replanted: {trees} trees left, {replanted} of {clear.Count} spots planted again, in {watched:0} s", trees == 0 && replanted == clear.Count);
            // The wall must exist and keep at least 98 % of its health.
            Check("7", $"Nothing fell on the wall by the wood: {Health(wall):P0} ({(1f - Health(wall)) * 100f:0.0} % lost, 2 % at most for a scuff)", wall != null && Health(wall) >= 0.98f);
            // The worker's final status is logged after the checks, with no pass or fail attached.
            Log.Event($"vc_areatest: {jack.CitizenName} is '{L(jack.Status)}'");
        }
    }
}
