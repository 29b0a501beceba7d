/*
 * Runs, as a coroutine, a check that a lumberjack's hut keeps working a wood set far out at the
 * edge of a widened work radius. It first turns the whole layout round the hall onto dry ground,
 * clears every tree within 110 m, places and finishes the hut, and waits for its worker to take a
 * job. Then it places two woods, gives the first to the hut, plants three beech in it and waits
 * for the worker to reach them. The player is teleported 400 m off until hut and worker unload,
 * then brought back, and the test checks that the same worker and wood return and that every beech
 * falls. Each stage that fails calls Check with false and ends the coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;

namespace VikingColonies.DevTools
{
    // The far wood: a lumberjack's hut whose wood lies at the edge of a widened work radius. The
    // lumberjack has to walk out and work it, the hut and its worker unload while the player is away,
    // and both come back with the wood still given to the hut.
    internal static partial class AreaTest
    {
        // The living world: the lumberjack goes out to the far wood, works it, and is still its worker
        // after the player has been away and come back.
        private static IEnumerator FarWood(Player player, ColonyBuilding hall, Vector3 f, Vector3 r, Quaternion facing, List<GameObject> made)
        {
            // The layout is looked over at a few bearings round the hall and turned onto the first one
            // whose ground lies above the water.
            Vector3 h = hall.transform.position;
            Vector3 at = player.transform.position;
            long playerId = player.GetPlayerID();
            float waterY = ZoneSystem.instance.m_waterLevel;
            List<string> each = new List<string>();
            int bearing;
            // Twenty-four bearings of 15 degrees cover the full circle, and bearing 0 keeps the
            // layout as given. The loop leaves bearing at the first dry one, so 24 after it means
            // none was dry.
            for (bearing = 0; bearing < 24; bearing++)
            {
                Quaternion turned = Quaternion.AngleAxis(15f * bearing, Vector3.up);
                float lowest = LowestGround(turned * f, turned * r);
                // Dry means the lowest of the four sampled spots is at least 0.3 above the water:
                // with the water at 30, ground at 30.2 fails and ground at 30.3 passes.
                if (lowest >= waterY + 0.3f)
                {
                    break;
                }
                // Only the failed bearings are recorded, for the failure message.
                each.Add($"{15 * bearing}: {lowest:0.0}");
            }
            if (bearing == 24)
            {
                Check("9",
                    $"Dry ground for a far wood round the hall (the water at {waterY:0.0}; the lowest ground each way, {string.Join(", ", each)})", false);
                yield break;
            }
            // f, r and facing are turned together so that Spot and every later placement follow
            // the chosen bearing; this has to happen before the first Spot call.
            Quaternion spin = Quaternion.AngleAxis(15f * bearing, Vector3.up);
            f = spin * f;
            r = spin * r;
            facing = spin * facing;
            Log.Event("vc_areatest: the far wood's layout turned " + (15 * bearing) + " degrees round the hall, onto dry ground (the water at "
                + waterY.ToString("0.0") + ")");
            // The hall's ColonyId is kept so the town hall can be found again once it loads back
            // in.
            string hutId = hall.ColonyId;
            // The far wood is only in reach with the wider work radius.
            DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 40f);
            // Every tree within 110 m of the hall is removed, so the later counts near the planted
            // spots see only the beech planted here.
            foreach (var anywhere in UnityEngine.Object.FindObjectsByType<TreeBase>(UnityEngine.FindObjectsSortMode.None)
                .Where(t => Utils.DistanceXZ(t.transform.position, h) < 110f).ToList())
            {
                var nv = anywhere.GetComponent<ZNetView>();
                // Trees without a valid network view are skipped.
                if (nv == null || !nv.IsValid()) continue;
                // Taken over before being destroyed.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(anywhere.gameObject);
            }
            DevHelpers.ClearLogs(h, 110f);
            ColonyBuilding farJack = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, Spot(0f, 12f), facing, playerId);
            if (farJack != null)
            {
                made.Add(farJack.gameObject);
            }
            yield return Finish(farJack);
            VikingColonies.Citizens.Citizen jack = null;
            float atDoor = 0f;
            // The hut gets up to 60 s, polled every half second, to have a worker; the next loop
            // gives that worker another 60 s to take a job.
            while (jack == null && atDoor < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                jack = WorkerOf(farJack);
                atDoor += 0.5f;
            }
            atDoor = 0f;
            while (jack != null && jack.CurrentJob == null && atDoor < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                atDoor += 0.5f;
            }
            // Either a missing hut or a worker with no job ends the test here.
            if (farJack == null || jack?.CurrentJob == null)
            {
                Check("9",
                    $"A built Lumberjack's Hut with its lumberjack at work (lumberjack {jack?.CitizenName ?? "none"})", false);
                yield break;
            }
            // The ids and the name are kept because the live objects go away on unload and have to
            // be matched afresh after the return.
            string hutKey = farJack.Id;
            string jackId = jack.Id;
            string jackName = jack.CitizenName;
            // The far wood, and a second wood next to it, placed and the first one given to the hut.
            AreaPost wood = AreaTools.Place(Spot(-5f, -46f), facing, playerId, out _);
            // The second wood's place comes from a corner of the first, so it is placed only if
            // the first one was.
            AreaPost second = wood != null ? AreaTools.Place(AreaTools.CornerSpot(wood, 10f, -10f), facing, playerId, out _) : null;
            yield return new WaitForSeconds(1f);
            if (wood != null)
            {
                // The give is asked for after a second's wait and is checked 1.5 s later through
                // HutId.
                wood.RequestGive(hutKey);
            }
            yield return new WaitForSeconds(1.5f);
            // far is used only in the messages.
            float far = Utils.DistanceXZ(farJack.transform.position, Spot(0f, -46f));
            if (wood == null || second == null || wood.HutId != hutKey)
            {
                Check("9",
                    $"A wood at the far limit given to the hut ({Says(wood)}, its hut '{wood?.HutId}', {far:0} m from it)", false);
                yield break;
            }
            string woodId = wood.Id;
            // Three spots inside the wood, given by CornerSpot offsets, are brought down to the
            // ground; they are where the beech grow and also where the worker counts as in the
            // wood.
            List<Vector3> spots = new[]
            {
                AreaTools.CornerSpot(wood, 2.5f, -2.5f),
                AreaTools.CornerSpot(wood, 7.5f, -2.5f),
                AreaTools.CornerSpot(wood, 5f, -8f)
            }.Select(OnGround).ToList();
            foreach (Vector3 spot in spots)
            {
                DevHelpers.Spawn("Beech1", spot);
            }
            float worked = 0f;
            // The worker gets up to 300 s to be within 10 m of a spot while holding a job that has
            // a target.
            while (worked < 300f && (jack == null || !InWood(jack.transform.position) || jack.CurrentJob?.TargetForTest == null))
            {
                yield return new WaitForSeconds(1f);
                worked += 1f;
            }
            // in25 tests only the worker's position, not its job's target.
            bool in25 = jack != null && InWood(jack.transform.position);
            Check("9",
                $"The lumberjack works the wood {far:0} m from the hut: in it after {worked:0} s ({in25})", in25);
            if (!in25)
            {
                yield break;
            }
            // Away far enough for the hut and its worker to unload.
            Vector3 away = OnGround(at + r * 400f) + Vector3.up;
            int moveTries;
            // TeleportTo is retried every half second, up to 20 times, while it returns false.
            for (moveTries = 0; !player.TeleportTo(away, player.transform.rotation, true) && moveTries < 20; moveTries++)
            {
                yield return new WaitForSeconds(0.5f);
            }
            float wait = 0f;
            while (player.IsTeleporting() && wait < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            wait = 0f;
            // The hut and the worker both have to be gone from their lookups within 30 s.
            while ((ColonyBuilding.FindById(hutKey) != null || Citizen.All.Any(c => c.Id == jackId)) && wait < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            // Recorded now but checked only after the return, so the test still goes on to see the
            // reload.
            bool unloadedAway = ColonyBuilding.FindById(hutKey) == null && !Citizen.All.Any(c => c.Id == jackId);
            // The player stays away 5 s more before going back.
            yield return new WaitForSeconds(5f);
            for (moveTries = 0; !player.TeleportTo(at + Vector3.up * 0.5f, player.transform.rotation, true) && moveTries < 20; moveTries++)
            {
                yield return new WaitForSeconds(0.5f);
            }
            wait = 0f;
            // The return also waits, up to 30 s, for the town hall to be found again by its colony
            // id.
            while ((player.IsTeleporting() || ColonyBuilding.FindTownHall(hutId) == null) && wait < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            ColonyBuilding hall2 = ColonyBuilding.FindTownHall(hutId);
            if (hall2 != null)
            {
                made.Insert(0, hall2.gameObject);
            }
            // The old references are dropped, and both are looked up again by the kept id for up
            // to 60 s.
            farJack = null;
            jack = null;
            wait = 0f;
            while ((farJack == null || jack == null) && wait < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                farJack = ColonyBuilding.FindById(hutKey);
                jack = WorkerOf(farJack);
                wait += 0.5f;
            }
            if (farJack != null)
            {
                made.Add(farJack.gameObject);
            }
            // And after being away: the same wood, still given to the hut, and the same worker.
            wood = AreaPost.All.FirstOrDefault(a => a.Id == woodId);
            Check("9",
                $"Back from away, loaded again (unloaded meanwhile: {unloadedAway}): the hut's worker is {jack?.CitizenName ?? "nobody"} (was {jackName}), "
                + "the wood " + Says(wood) + " given to '" + wood?.HutId + "'",
                unloadedAway && jack != null && jack.Id == jackId && wood != null && wood.HutId == hutKey);
            // walked has to be above zero to pass, so some beech must still be standing when the
            // player comes back.
            int walked = StandingBeech();
            worked = 0f;
            // The worker gets up to 600 s, checked every 2 s, to fell every beech on the spots.
            while (worked < 600f && StandingBeech() > 0)
            {
                yield return new WaitForSeconds(2f);
                worked += 2f;
            }
            Check("9",
                $"Back at work in the far wood: {walked} beech standing on the way back, {StandingBeech()} after {worked:0} s", walked > 0 && StandingBeech() == 0);
            // Any tree still standing on a spot is added to made.
            foreach (var fell in UnityEngine.Object.FindObjectsByType<TreeBase>(UnityEngine.FindObjectsSortMode.None)
                .Where(t => spots.Any(s => Utils.DistanceXZ(t.transform.position, s) < 1f)).ToList())
            {
                made.Add(fell.gameObject);
            }
            Log.Event("vc_areatest: " + (jack?.CitizenName ?? "nobody") + " is '" + (jack != null ? L(jack.Status) : "") + "'");

            // With h at (100, 0, 100), r at (1, 0, 0) and f at (0, 0, 1), Spot(-5, -46) gives (95,
            // 0, 54).
            Vector3 Spot(float x, float z) => h + r * x + f * z;

            // Samples the ground at the hut's place and at three points of the wood under a trial
            // turn, and returns the lowest height.
            float LowestGround(Vector3 ff, Vector3 rr)
            {
                float lowest = float.MaxValue;
                foreach (Vector2 xz in new[] { new Vector2(0f, 12f), new Vector2(-5f, -46f), new Vector2(0f, -46f), new Vector2(5f, -56f) })
                {
                    lowest = Mathf.Min(lowest, OnGround(h + rr * xz.x + ff * xz.y).y);
                }
                return lowest;
            }

            // True within 10 m across the ground of any planted spot.
            bool InWood(Vector3 p) => spots.Any(s => Utils.DistanceXZ(p, s) < 10f);

            // Counts trees within 1 m of a spot; after the clearing, these are the planted beech.
            int StandingBeech() => UnityEngine.Object.FindObjectsByType<TreeBase>(UnityEngine.FindObjectsSortMode.None)
                .Count(t => spots.Any(s => Utils.DistanceXZ(t.transform.position, s) < 1f));
        }
    }
}
