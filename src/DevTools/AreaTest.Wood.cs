/*
 * Runs the lumberjack's area scenario as one coroutine. It clears the ground around the hall,
 * places and finishes both huts, and waits for the lumberjack to take a Chopper job. It then lays
 * out posts, walls and beeches at measured offsets. Each phase polls in half-second or one-second
 * steps up to a time cap, recording what the chopper targets, which trees go down and how, wall
 * health and post positions. It then passes or fails a Check on those records. The phases run in a
 * fixed order and share state: the wall health baselines, the untouchable list and touchedAnother
 * carry from the felling through the hidden wood to the tick turned off. Every spawned object is
 * collected in made, and an early failed Check ends the coroutine with yield break so later phases
 * never run on missing pieces.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;
using VikingColonies.Visuals;

namespace VikingColonies.DevTools
{
    internal static partial class AreaTest
    {
        // Sets up a lumberjack's hut with a wood, a garden over its corner, two walls and trees in and
        // around the wood, then watches the felling, the replanting, a hidden wood and the tick turned off.
        private static IEnumerator Wood(Player player, ColonyBuilding hall, Vector3 f, Vector3 r,
            Quaternion facing, List<GameObject> made)
        {
            Vector3 h = hall.transform.position;
            long owner = player.GetPlayerID();
            // The work radius is set to 20 m; the first Check later requires the nearest tree to
            // fell to lie more than 20 m from the hall's position, so felling them can only come
            // from area work.
            DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 20f);

            // Offsets a point from the hall by x along r and z along f; spot(28f, -12f), for
            // example, is 28 m along r and 12 m against f.
            Vector3 spot(float x, float z) => h + r * x + f * z;

            // Every tree within 90 m (on the XZ plane) of the hall is removed first. ToList fixes
            // the set before any destroy runs, and only trees with a valid network view are
            // claimed, destroyed and counted.
            int cleared = 0;
            foreach (TreeBase standing in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => t != null && Utils.DistanceXZ(t.transform.position, h) < 90f).ToList())
            {
                ZNetView view = standing.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(standing.gameObject);
                    cleared++;
                }
            }
            DevHelpers.ClearLogs(h, 90f);
            DevHelpers.ClearSaplings(h, 90f);
            // The undergrowth count is added too, so the reported "trees cleared" covers both.
            cleared += DevHelpers.ClearUndergrowth(h, 90f);
            ColonyBuilding hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, spot(0f, -14f), facing, owner);
            ColonyBuilding garden = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, spot(28f, -12f), facing, owner);
            foreach (ColonyBuilding building in new[] { hut, garden })
            {
                if (building != null) made.Add(building.gameObject);
            }
            // Both huts are finished before anything is put in them; either may be null, hence the
            // null-conditional calls below.
            yield return Finish(hut);
            yield return Finish(garden);
            // The hut's container gets a cultivator and ten beech seeds before the worker is
            // awaited.
            hut?.GetComponent<Container>()?.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
            hut?.GetComponent<Container>()?.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BeechSeeds"), 10);

            yield return new WaitForSeconds(0.5f);
            var jack = WorkerOf(hut);
            // Polls every 0.5 s for up to 60 s for the hut's worker; t starts at 0.5 to count the
            // wait just made.
            for (float t = 0.5f; jack == null && t < 60f; t += 0.5f) { yield return new WaitForSeconds(0.5f); jack = WorkerOf(hut); }
            // Re-reads jack.Job on every call, so the polls below see the job change once it
            // becomes a Chopper.
            LumberjackJob chopper() => jack != null ? jack.CurrentJob : null;
            // A second wait of up to 60 s, this time for the worker's job to turn into a Chopper.
            for (float t = 0; jack != null && chopper() == null && t < 60f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            // Without both huts and a working chopper the run records one failing Check and stops.
            if (hut == null || garden == null || chopper() == null)
            { Check("5", $"A built Lumberjack's Hut with its lumberjack at work and a built Forager's Hut (lumberjack " +
                        $"{jack?.CitizenName ?? "none"}; {cleared} trees cleared)", false); yield break; }
            WorkerModule control = hut.GetComponent<WorkerModule>();

            // The wood with a second post at its far corner, and the garden with its own corner post.
            AreaPost wood = AreaTools.Place(spot(-20f, 10f), facing, owner, out string woodCouldnt);
            // The corner post sits 40 by 24 out from the wood's post. The garden's post at 32 by
            // 14 and its own corner 6 by 6 further put the garden over the wood's far corner. All
            // calls share woodCouldnt, so only the last reason is kept.
            AreaPost woodCorner = wood != null ? AreaTools.Place(AreaTools.CornerSpot(wood, 40f, 24f), facing, owner, out woodCouldnt) : null;
            AreaPost beside = wood != null ? AreaTools.Place(AreaTools.CornerSpot(wood, 32f, 14f), facing, owner, out woodCouldnt) : null;
            AreaPost atBeside = beside != null ? AreaTools.Place(AreaTools.CornerSpot(beside, 6f, 6f), facing, owner, out woodCouldnt) : null;
            // The posts get a second to settle before being given, and the hands-over get 1.5 s
            // before HutId is read back.
            yield return new WaitForSeconds(1f);
            wood?.RequestGive(hut.Id);
            beside?.RequestGive(garden.Id);
            yield return new WaitForSeconds(1.5f);
            if (wood == null || woodCorner == null || beside == null || atBeside == null || wood.HutId != hut.Id || beside.HutId != garden.Id)
            { Check("5", $"A wood given to the Lumberjack's Hut ({Says(wood)}, its hut '{wood?.HutId}') and a garden over its corner ({Says(beside)}, its hut '{beside?.HutId}')", false); yield break; }

            // Places a point in the wood post's own frame, so the trees and walls follow the wood
            // whatever way it faces.
            Vector3 inWood(float x, float z) => AreaTools.CornerSpot(wood, x, z);

            // The stand: four beeches in the wood, a wall in its middle and one at its far end.
            List<GameObject> trees = new List<GameObject>
            {
                DevHelpers.Spawn("Beech1", inWood(3f, 3f)), DevHelpers.Spawn("Beech1", inWood(11f, 3f)),
                DevHelpers.Spawn("Beech1", inWood(3f, 18f)), DevHelpers.Spawn("Beech1", inWood(11f, 20f)),
            };
            GameObject wall = Wall(inWood(7f, 10f), owner, made);
            GameObject wallEnd = Wall(inWood(36f, 5f), owner, made);
            // Each wall's ground box, or default when the wall failed to spawn; the neighbour
            // trees below are placed from these boxes.
            GroundBox gWall = wall != null ? Chopper.GroundBoxOf(wall.GetComponent<Piece>()) : default;
            GroundBox gWallEnd = wallEnd != null ? Chopper.GroundBoxOf(wallEnd.GetComponent<Piece>()) : default;
            // 2.6 m out from the face of the middle wall.
            GameObject neighbour = wall != null ? DevHelpers.Spawn("Beech1", OnGround(OutFromFace(gWall, 2.6f))) : null;
            // 1 m past the end of the far wall.
            GameObject atWallEnd = wallEnd != null ? DevHelpers.Spawn("Beech1", OnGround(PastEnd(gWallEnd, 1f))) : null;
            // One in the garden.
            GameObject next = DevHelpers.Spawn("Beech1", OnGround(AreaTools.CornerSpot(beside, 3f, 3f)));
            // Two by the hut, in no area.
            List<GameObject> outside = new List<GameObject>
            {
                DevHelpers.Spawn("Beech1", spot(12f, -10f)), DevHelpers.Spawn("Beech1", spot(-12f, -10f)),
            };
            // Two places left as they are, with a 2 m gap between them.
            AreaPost keptSouth = AreaTools.Place(spot(-15f, -29f), facing, owner, out string wouldnt);
            // The two kept places start 2 m apart along f, at -29 and -31, and their corners run 7
            // m in opposite directions, so spot(0f, -30f) lies in the gap between them.
            AreaPost leftTick = keptSouth != null ? AreaTools.Place(AreaTools.CornerSpot(keptSouth, 30f, 7f), facing, owner, out wouldnt) : null;
            AreaPost keptNorth = AreaTools.Place(spot(-15f, -31f), facing, owner, out wouldnt);
            AreaPost tickLeft = keptNorth != null ? AreaTools.Place(AreaTools.CornerSpot(keptNorth, 30f, -7f), facing, owner, out wouldnt) : null;
            yield return new WaitForSeconds(1f);
            keptSouth?.RequestKeep(true);
            keptNorth?.RequestKeep(true);
            // In the gap between the two kept places.
            GameObject atEnd = DevHelpers.Spawn("Beech1", spot(0f, -30f));
            // The five the lumberjack must fell: the four in the wood plus the one 2.6 m off the
            // middle wall's face.
            List<GameObject> mine = new List<GameObject>(trees) { neighbour };
            // Positions are taken now because felled trees become null. where skips nulls, so
            // where[i] lines up with mine[i] only while all five stand; the check just after makes
            // sure of that before any index is used.
            List<Vector3> where = mine.Where(x => x != null).Select(x => x.transform.position).ToList();
            foreach (GameObject tree in trees.Concat(outside).Concat(new[] { neighbour, atWallEnd, next, atEnd }))
            { if (tree != null) made.Add(tree); }
            yield return new WaitForSeconds(1.5f);
            // Any tree or wall missing after 1.5 s fails the setup and stops the run.
            if (mine.Any(x => x == null) || atWallEnd == null || next == null || outside.Any(x => x == null))
            { Check("5", $"The wood's beech, the two walls and the trees by the hut stand ({mine.Count(x => x != null)} of 5 to fell, " +
                        $"walls {wall != null}/{wallEnd != null})", false); yield break; }

            Footprint shape = wood.Shape;
            // The tree past the wall's end is counted as inside the wood too, so leaving it tests
            // the wall rule and not the area edge.
            bool allInside = shape != null && mine.Concat(new[] { atWallEnd }).All(x => shape.Contains(Construction.CoreVectors.V(x.transform.position)));
            float nearestDistance = mine.Min(x => Utils.DistanceXZ(x.transform.position, h));
            LumberjackJob job = chopper();
            // Each WouldFellForTest answer comes from the Chopper itself, before any felling
            // starts.
            bool allMine = mine.All(job.WouldFellForTest);
            bool whatWouldNot = !job.WouldFellForTest(atWallEnd);
            bool nextFree = !job.WouldFellForTest(next);
            bool offJobAvoided = outside.All(x => !job.WouldFellForTest(x));
            Check("5", $"The rule: its five in the wood ({allMine}; all inside {allInside}, the nearest {nearestDistance:0} m from the hut, its reach 20 m), " +
                      $"working {job.AreaWorkForTest}; the one 1 m past a wall's end left ({whatWouldNot}); the two by the hut left while ticked ({offJobAvoided}); " +
                      $"{cleared} trees cleared first",
                allMine && whatWouldNot && offJobAvoided && allInside && nearestDistance > 20f
                && job.AreaWorkForTest == AreaWork.AreasOnly && control.AreasOnly);
            Check("6", $"The rule: the beech in the garden over its wood is left ({nextFree})", nextFree);

            // A chopper target in this list at any sampled moment sets touchedAnother, which fails
            // the later "never its target" checks.
            List<GameObject> untouchable = new List<GameObject>(outside) { atWallEnd, next, atEnd };
            bool touchedAnother = false;
            float took = 0f;
            string postGone = null;
            Vector3 woodAt = wood.transform.position;
            Vector3 cornerAt = woodCorner.transform.position;
            // targeted[i] becomes true once mine[i] has been the chopper's target, and it stays
            // true after that.
            bool[] targeted = new bool[mine.Count];
            // Indices of trees already counted as down, so each fall is classified once.
            HashSet<int> gone = new HashSet<int>();
            // Stays at negative infinity until the first felling is seen.
            float lastFelling = float.NegativeInfinity;
            int byFall = 0;
            int byRoll = 0;
            float faceHealth = Health(wall);
            float endHealth = Health(wallEnd);
            // The nearest distance already logged for each log and tree pair, keyed as shown
            // below.
            Dictionary<long, float> closest = new Dictionary<long, float>();
            // Fall reports waiting to be read 3 s after the felling, paired with the time they
            // come due.
            List<KeyValuePair<float, LogCalm.FellSeen>> pending = new List<KeyValuePair<float, LogCalm.FellSeen>>();

            // Notes the first time either of the wood's posts goes or moves.
            void watchPosts(string when)
            {
                if (postGone != null) return;
                if (wood == null || Utils.DistanceXZ(wood.transform.position, woodAt) > 0.5f)
                    postGone = $"the wood's post gone at {when}";
                else if (woodCorner == null || Utils.DistanceXZ(woodCorner.transform.position, cornerAt) > 0.5f)
                    postGone = $"its corner post gone at {when}";
            }

            // Each of the wood's trees as it goes down, and every log that comes near a standing one.
            while (took < 1200f && mine.Any(x => x != null))
            {
                // The target is sampled before the wait, so a tree felled during the wait still
                // counts as targeted.
                GameObject target = chopper()?.TargetForTest;
                touchedAnother |= untouchable.Contains(target);
                for (int i = 0; target != null && i < mine.Count; i++)
                    targeted[i] |= mine[i] == target;
                yield return new WaitForSeconds(0.5f);

                // Logs any log within 6 m of a still-standing tree of the five, to show how trunks
                // roll toward them.
                foreach (TreeLog log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                {
                    for (int i = 0; log != null && i < mine.Count; i++)
                    {
                        if (mine[i] == null) continue;
                        float dist = Utils.DistanceXZ(log.transform.position, where[i]);
                        // One key per log and tree pair: the instance ID shifted left 8 bits plus
                        // the tree's index. An ID of 1000 with tree 2, for example, gives 256002.
                        // This stays unique while there are fewer than 256 trees.
                        long key = ((long)log.GetInstanceID() << 8) + i;
                        if (dist >= 6f) continue;
                        // A pair is logged again only after it gets at least 0.5 m closer: from
                        // 5.0 m, a reading of 4.7 is skipped and 4.4 is logged.
                        if (closest.TryGetValue(key, out float last) && dist > last - 0.5f) continue;
                        closest[key] = dist;
                        Rigidbody body = log.GetComponent<Rigidbody>();
                        Log.Event($"vc_areatest: {log.name} #{log.GetInstanceID()} at ({log.transform.position.x:0.0}, {log.transform.position.z:0.0}) is " +
                                  $"{dist:0.0} m from the standing beech at ({where[i].x:0}, {where[i].z:0}), moving {body?.linearVelocity.magnitude ?? 0f:0.0}, at {took:0.0} s");
                    }
                }

                // Trees that were targets are handled first, so a felling in the same step sets
                // lastFelling before the knocked-over ones are classified against it.
                foreach (int i in Enumerable.Range(0, mine.Count).OrderBy(n => targeted[n] ? 0 : 1))
                {
                    // Skips trees still standing; gone.Add returns false for one already counted.
                    if (mine[i] != null || !gone.Add(i)) continue;
                    LogCalm.FellSeen seen = LogCalm.LastFellForTest;
                    // The last fall is tied to this tree only if it was a target and the fall's
                    // foot lies within 1 m of its spot; its direction is read 3 s later.
                    if (targeted[i] && seen != null && Utils.DistanceXZ(seen.Foot, where[i]) < 1f)
                        pending.Add(new KeyValuePair<float, LogCalm.FellSeen>(took + 3f, seen));
                    KnockKind kind = WoodKnocks.Classify(targeted[i], took, lastFelling);
                    if (kind == KnockKind.Felled) lastFelling = took;
                    else if (kind == KnockKind.Fall) byFall++;
                    else byRoll++;
                    Log.Event($"vc_areatest: the wood's beech at ({where[i].x:0}, {where[i].z:0}) went down at {took:0} s: " +
                              (kind == KnockKind.Felled ? "its target, felled"
                                  : "never its target, knocked over " + (kind == KnockKind.Fall ? "by a felled trunk's fall" : "by a roll or a split") + " " +
                                    $"({took - lastFelling:0} s after the last felling); logs round it: {LogCountNear(where[i])}"));
                }

                // ToList takes a copy because items are removed from pending inside the loop.
                foreach (KeyValuePair<float, LogCalm.FellSeen> due in pending.Where(p => p.Key <= took).ToList())
                {
                    pending.Remove(due);
                    LogCalm.FellSeen seen = due.Value;
                    // The fall's direction is the trunk's offset from its foot, flattened onto the
                    // ground. A trunk already gone gives zero and is reported as not seen.
                    Vector3 fell = seen.Trunk != null ? seen.Trunk.transform.position - seen.Foot : Vector3.zero;
                    fell.y = 0f;
                    Log.Event($"vc_areatest: the trunk from ({seen.Foot.x:0}, {seen.Foot.z:0}) went " +
                              (fell.sqrMagnitude > 0.25f && seen.Push.sqrMagnitude > 0.01f
                                  ? $"{Vector3.Angle(fell, seen.Push):0} degrees off its push ({seen.Push.x:0.0}, {seen.Push.z:0.0})"
                                  : "(not seen)"));
                }

                float faceNow = Health(wall);
                float endNow = Health(wallEnd);
                // A hit is any drop of more than 0.001 since the last step. The baselines are then
                // moved up to the current values, so each drop is logged once.
                if (faceNow < faceHealth - 0.001f || endNow < endHealth - 0.001f)
                    Log.Event($"vc_areatest: a wall hit at {took:0} s: {faceNow:P0} and {endNow:P0}; {jack.CitizenName} is '{L(jack.Status)}'; " +
                              "logs round the " + (faceNow < faceHealth - 0.001f ? "face" : "end") + " wall: " +
                              LogCountNear((faceNow < faceHealth - 0.001f ? wall : wallEnd).transform.position));
                faceHealth = faceNow;
                endHealth = endNow;
                // Post movement is checked every step, but only the first change is recorded.
                watchPosts($"{took:0} s");
                took += 0.5f;
            }
            Check("5", $"Its wood felled past its reach: {mine.Count(x => x == null)} of 5 in {took:0} s (the one 2.6 m from a wall's face too)",
                mine.All(x => x == null));
            Check("5", $"Each of the wood's beech went down as its target, none knocked over by another's trunk ({targeted.Count(x => x)} of {targeted.Length} its target; " +
                       $"{byFall} by a felled trunk's fall, {byRoll} by a roll or a split, counted next)", byFall == 0);
            Check("5", $"Knocked over by a roll or a split: {byRoll}, at most 3 a run", WoodKnocks.Passes(0, byRoll));
            // Read now, while the hut works only its area; it is compared after the tick is turned
            // off.
            bool ringHidden = !AreaRings.RingShowsForTest(hut);

            // The replanting of every spot the felling bared.
            bool planted(Vector3 at) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Any(pl => pl != null && Utils.DistanceXZ(pl.transform.position, at) < 1.6f);
            int replanted = 0;
            float replanting = 0f;
            // Waits up to 480 s in 2 s steps and stops as soon as every bared spot has a plant.
            while (replanting < 480f)
            {
                replanted = where.Count(at => planted(at));
                if (replanted == where.Count) break;
                watchPosts($"{replanting:0} s into the replanting");
                yield return new WaitForSeconds(2f);
                replanting += 2f;
            }
            // For each spot left bare, logs the destructibles and logs within 3 m and what the
            // lumberjack is on.
            if (replanted < where.Count)
            {
                foreach (Vector3 bare in where.Where(at => !planted(at)))
                {
                    string near = string.Join(", ", Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Cast<Component>()
                        .Concat(Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                        .Where(x => x != null && Utils.DistanceXZ(x.transform.position, bare) < 3f)
                        .Select(x => $"{x.name} {Utils.DistanceXZ(x.transform.position, bare):0.0} m"));
                    GameObject target = chopper()?.TargetForTest;
                    Log.Event($"vc_areatest: the spot at ({bare.x:0}, {bare.z:0}) unplanted: on it {(near.Length > 0 ? near : "nothing")}; " +
                              jack.CitizenName + " '" + L(jack.Status) + "', on " +
                              (target != null ? $"{target.name} {Utils.DistanceXZ(target.transform.position, bare):0.0} m from it" : "nothing"));
                }
            }
            Check("5", $"Each spot replanted: {replanted} of {where.Count} within {replanting:0} s more", replanted == where.Count);
            // A second pass names every networked object with a collider within 2.5 m of each bare
            // spot.
            foreach (Vector3 bare in where.Where(at => !planted(at)))
            {
                string within = string.Join(", ", Physics.OverlapSphere(bare, 2.5f)
                    .Select(c => c.GetComponentInParent<ZNetView>())
                    .Where(v => v != null)
                    .Select(v => Utils.GetPrefabName(v.gameObject))
                    .Distinct());
                Log.Event($"vc_areatest: the spot at ({bare.x:0}, {bare.z:0}) left bare: within 2.5 m {(within.Length > 0 ? within : "nothing")}; " +
                          jack.CitizenName + " is '" + L(jack.Status) + "', chopping " +
                          (chopper()?.TargetForTest != null ? Utils.GetPrefabName(chopper().TargetForTest) : "nothing"));
            }
            Check("5", "Left standing: the one past the wall's end (" + SaysTree(atWallEnd) + "), the two by the hut (" +
                       string.Join(", ", outside.Select(x => SaysTree(x))) + "); " + $"never its target ({!touchedAnother})",
                atWallEnd != null && outside.All(x => x != null) && !touchedAnother);
            Check("6", "The garden's beech stands (" + SaysTree(next) + ")", next != null);

            // The logs left lying are finished off until the lumberjack has stood idle for ten seconds.
            float idle = 0f;
            float finishing = 0f;
            // Runs until the chopper has had no target for ten straight seconds, or for 300 s; any
            // target resets idle to zero.
            while (finishing < 300f && idle < 10f)
            {
                idle = chopper()?.TargetForTest == null ? idle + 1f : 0f;
                float faceNow = Health(wall);
                float endNow = Health(wallEnd);
                if (faceNow < faceHealth - 0.001f || endNow < endHealth - 0.001f)
                    Log.Event($"vc_areatest: a wall hit while finishing, at {finishing:0} s: {faceNow:P0} and {endNow:P0}");
                faceHealth = faceNow;
                endHealth = endNow;
                watchPosts($"{finishing:0} s into finishing the logs");
                yield return new WaitForSeconds(1f);
                finishing++;
            }
            Log.Event($"vc_areatest: the last logs done in {finishing:0} s ({(idle >= 10f ? "idle" : "still busy")})");
            watchPosts("the end");
            // The wood's two posts must not have gone or moved more than 0.5 m at any point
            // checked since the felling began.
            Check("5", "The wood's two posts still stand after its felling (" + (postGone ?? "both") + ")", postGone == null);
            float face = Health(wall);
            float end = Health(wallEnd);
            bool postsStand = new[] { wood, woodCorner, beside, atBeside }.All(x => x != null);
            // Any wall below 99.9% is logged, while the Check only fails below 99%; the log
            // formats with the invariant culture.
            if (face < 0.999f || end < 0.999f)
                Log.Event(System.FormattableString.Invariant($"vc_areatest: a wall nudged during the felling: {face:P2} and {end:P2}"));
            Check("5", $"Nothing fell on a piece: the walls at {face:P1} and {end:P1}, the four posts standing ({postsStand})",
                face >= 0.99f && end >= 0.99f && postsStand);

            // The wood hidden, as if not loaded.
            AreaPost.HideForTest(wood);
            // The hidden-wood wait lasts at least 60 s and then until the not-loaded status has
            // been seen, capped at 360 s.
            string status = "";
            bool saidNotLoaded = false;
            float lastLogged = 0f;
            float waited = 0f;
            while (waited < 360f && (waited < 60f || !saidNotLoaded))
            {
                yield return new WaitForSeconds(1f);
                touchedAnother |= untouchable.Contains(chopper()?.TargetForTest);
                status = jack.Status;
                saidNotLoaded |= status == "$vc_status_area_not_loaded";
                // While that status is unseen, the lumberjack's state and target are logged once
                // every 60 s.
                if (!saidNotLoaded && waited - lastLogged >= 60f)
                {
                    lastLogged = waited;
                    GameObject target = chopper()?.TargetForTest;
                    Log.Event($"vc_areatest: wood hidden {waited:0} s: {jack.CitizenName} is '{L(status)}', on " +
                              (target != null ? $"{Utils.GetPrefabName(target)} {Utils.DistanceXZ(target.transform.position, hut.transform.position):0} m from the hut" : "nothing"));
                }
                waited++;
            }
            Check("6", "Its wood hidden, as if not loaded: '" + L(status) + "' (" + (saidNotLoaded ? "said" : "never said") + " its area isn't loaded), the two by the hut " +
                       $"standing after a minute ({string.Join(", ", outside.Select(x => SaysTree(x)))}), never its target ({!touchedAnother})",
                saidNotLoaded && outside.All(x => x != null) && !touchedAnother);

            // Shown again, a new beech in the wood is felled.
            GameObject late = DevHelpers.Spawn("Beech1", inWood(12f, 11f));
            // Unity's overloaded equality makes a destroyed tree compare equal to null, which is
            // how late, mine and outside show a felling.
            if (late != null) made.Add(late);
            // Showing the posts again must let the lumberjack reach the new beech in the wood
            // within 300 s.
            AreaPost.ShowAllForTest();
            took = 0f;
            while (took < 300f && late != null)
            {
                touchedAnother |= untouchable.Contains(chopper()?.TargetForTest);
                yield return new WaitForSeconds(1f);
                took += 1f;
            }
            Check("6", $"Shown again: the new beech in its wood felled in {took:0} s ({SaysTree(late)}), the two by the hut still standing",
                late == null && outside.All(x => x != null) && !touchedAnother);

            // The tick off: the lumberjack may fell outside its areas too, but never in a kept place.
            control.RequestSetAreasOnly(false);
            yield return new WaitForSeconds(1f);
            bool ringBack = AreaRings.RingShowsForTest(hut);
            Check("5", $"Hovering the hut, its work ring is hidden while it works only its wood ({ringHidden}) and back with the tick off ({ringBack})",
                ringHidden && ringBack);
            // Both kept places must exist and be marked Kept; the Chopper must refuse the tree in
            // the gap between them and now accept the two by the hut.
            bool kept = keptSouth != null && leftTick != null && keptNorth != null && tickLeft != null
                        && keptSouth.Use == AreaUse.Kept && keptNorth.Use == AreaUse.Kept
                        && atEnd != null && !chopper().WouldFellForTest(atEnd) && outside.All(x => chopper().WouldFellForTest(x));
            Check("6", "The rule, the tick off: the beech in the 2 m gap between two places left as they are is never felled, every fall " +
                       $"landing in one ({kept}; the places {Says(keptSouth)} / {Says(keptNorth)}, use {keptSouth?.Use} / {keptNorth?.Use})", kept);
            bool atEndTargeted = false;
            took = 0f;
            // Waits up to 600 s for both trees by the hut to be felled, watching that the tree in
            // the gap is never the target.
            while (took < 600f && outside.Any(x => x != null))
            {
                atEndTargeted |= chopper()?.TargetForTest == atEnd;
                yield return new WaitForSeconds(1f);
                took += 1f;
            }
            bool saidWhy = false;
            waited = 0f;
            // Then at least another 60 s, and until the status explaining the trees left by areas
            // has been seen, capped at 360 s.
            while (waited < 360f && (waited < 60f || !saidWhy))
            {
                atEndTargeted |= chopper()?.TargetForTest == atEnd;
                saidWhy |= jack.Status == "$vc_status_trees_by_areas";
                yield return new WaitForSeconds(1f);
                waited++;
            }
            Check("5", $"The tick off: the two by the hut felled in {took:0} s ({string.Join(", ", outside.Select(x => SaysTree(x)))}); the garden's beech " +
                       "(" + SaysTree(next) + ") and the one past the wall's end (" + SaysTree(atWallEnd) + ") still left",
                outside.All(x => x == null) && next != null && atWallEnd != null);
            Check("6", $"The beech between the two places left as they are stands a minute later ({SaysTree(atEnd)}), never its target ({!atEndTargeted}); " +
                       "it says '" + L(jack.Status) + "' (" + (saidWhy ? "said" : "never said") + " why)",
                atEnd != null && !atEndTargeted && saidWhy);
            // The lumberjack's final status is logged after the last Check.
            Log.Event("vc_areatest: " + jack.CitizenName + " is '" + L(jack.Status) + "'");
        }

        // How many logs lie within 6 m of a spot, the reach the log watch above uses.
        private static int LogCountNear(Vector3 at) =>
            Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Count(l => l != null && Utils.DistanceXZ(l.transform.position, at) <= 6f);
    }
}
