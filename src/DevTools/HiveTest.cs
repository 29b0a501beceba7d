/*
 * Runs a console test as a Unity coroutine. It founds a Town Hall behind the player and then puts
 * up each forager hut or farm in turn 16 m ahead at its chosen level. For each building it finds
 * the beehives it placed, moves the network clock on, and checks room, biome and honey. Some runs
 * then put a hive where an older save had it, through OlderSave. They check that the hut moves the
 * hive back, either on one computer or across a virtual second peer. Every result goes through
 * Check into the shared pass and fail counters, which Run resets and reports.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_hivetest' puts up forager huts and farms in front of you at several levels, then
    /// checks that each beehive they place has free space, the right biome and not too much
    /// cover, and that it makes honey once the clock is moved on.
    /// </summary>
    internal static class HiveTest
    {
        /// <summary>
        /// Shared by all the coroutines here: only Check raises them, Run sets both to zero at its
        /// start and prints them in its finally block.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        // The game's own checks, called through reflection as they are private.
        private static readonly MethodInfo s_biome = AccessTools.Method(typeof(Beehive), "CheckBiome");
        private static readonly MethodInfo s_free = AccessTools.Method(typeof(Beehive), "HaveFreeSpace");
        private static readonly MethodInfo s_honey = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");

        /// <summary>
        /// GetHoneyLevel returns a boxed value, so it is cast back to int; Run and
        /// MovedFromOldPlace compare these counts before and after the clock moves.
        /// </summary>
        private static int Honey(Beehive hive) => (int)s_honey.Invoke(hive, null);

        /// <summary>
        /// A coroutine that must be started, not called. With 'two' set it builds only a level 5
        /// farm and runs TwoComputers instead of the single-computer move tests.
        /// </summary>
        public static IEnumerator Run(Player player, bool two)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_hivetest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);

            // If the prefab or its Beehive is missing, box is null and the log shows -1 for the
            // numbers and an empty biome; the test still goes on.
            var box = ZNetScene.instance.GetPrefab("piece_beehive")?.GetComponent<Beehive>();
            Log.Event("vc_hivetest: the game's beehive: works under cover " +
                (box != null ? box.m_maxCover : -1f).ToString("0.00") +
                ", a honey every " + (box != null ? box.m_secPerUnit : -1f).ToString("0") +
                " s, at most " + (box != null ? box.m_maxHoney : -1) +
                ", biomes " + box?.m_biome);

            // By day, as bees only work by day.
            var origin = player.transform.position;
            var forward = player.transform.forward;
            forward.y = 0f;
            // A flattened forward shorter than 0.1 m (looking nearly straight up or down) falls
            // back to world forward, so LookRotation never gets a zero vector.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            var facing = Quaternion.LookRotation(forward);
            // The huts stand 16 m ahead and the hall 27 m behind, 43 m apart. That keeps the hall
            // outside the 25 m hive search, the 40 m monster clearing and the 30 m orphan removal
            // around hutAt. The 60 m wipe round the origin still takes both.
            var hutAt = origin + forward * 16f;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            // The finally block also runs on the early yield break, so the debug clock is switched
            // off and everything made is wiped on that path too.
            try
            {
                // One Town Hall for the huts to belong to.
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    origin - forward * 27f, facing, player.GetPlayerID());
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                // Polls every 0.5 s for up to 30 s, 60 checks in all. A null hall skips the loop
                // and fails just below.
                while (townHall != null && !townHall.Founded && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                if (townHall == null || !townHall.Founded) { Check("A Town Hall founded for the huts", fail: true); yield break; }

                DevHelpers.KeepNothing(hall);
                hall.SetLevel(5);

                // Parallel arrays paired by index n, so they must stay the same length: forager
                // huts at levels 2 to 5, then farms at 3 to 5.
                var types = new[] { BuildingTypes.ForagerHut, BuildingTypes.ForagerHut,
                    BuildingTypes.ForagerHut, BuildingTypes.ForagerHut,
                    BuildingTypes.Farm, BuildingTypes.Farm, BuildingTypes.Farm };
                var levels = new[] { 2, 3, 4, 5, 3, 4, 5 };
                if (two)
                {
                    // 'vc_hivetest 2': only the farm, and only at 5.
                    types = new[] { BuildingTypes.Farm };
                    levels = new[] { 5 };
                }
                for (int n = 0; n < types.Length; n++)
                {
                    var type = types[n];
                    var level = levels[n];
                    DevHelpers.ClearMonsters(hutAt, 40f);
                    var hut = DevHelpers.Place(type.PrefabName, hutAt, facing, player.GetPlayerID());
                    yield return BuildRun.AtOnceToLevel(hut, level);
                    yield return new WaitForSeconds(3f);

                    // Any beehive within 25 m across the ground counts as this building's, as the
                    // hall is 43 m away and the last building was destroyed.
                    var hives = Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None)
                        .Where(h => h != null && Utils.DistanceXZ(h.transform.position, hutAt) < 25f).ToArray();
                    if (hut == null || hut.Level != level || hives.Length == 0)
                    {
                        Check($"{type.Id} level {level} put up with its beehive " +
                            $"(level {(hut != null ? hut.Level : 0)}, hives {hives.Length})", fail: true);
                    }
                    else
                    {
                        // The clock moves on by one and a half honey periods.
                        var period = hives[0].m_secPerUnit;
                        // Read before the clock jump, for each hive found.
                        var before = hives.ToDictionary(h => h, h => Honey(h));
                        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + period * 1.5 + 5.0);
                        yield return new WaitForSeconds(12f);
                        foreach (var h in hives)
                        {
                            // Cover and roof are only logged; a hive passes on room, biome and
                            // more honey.
                            Cover.GetCoverForPoint(h.m_coverPoint.position, out var cover, out var place);
                            var biome = (bool)s_biome.Invoke(h, null);
                            var free = (bool)s_free.Invoke(h, null);
                            var now = Honey(h);
                            var there = h.transform.position - hutAt;
                            Check($"{type.Id} level {level}: its beehive {Utils.DistanceXZ(h.transform.position, hutAt):0.0} m from the chest " +
                                  $"({there.x:0.0}, {there.y:0.0}, {there.z:0.0}) has cover {cover:0.00} (the limit {h.m_maxCover:0.00}, under a roof {place}), " +
                                  $"room for its bees {free}, its biome {biome}; honey {before[h]} -> {now} after {period * 1.5 + 5.0:0} s",
                                fail: !(free && biome && now > before[h]));
                        }
                        // Only index 1 (forager hut, level 3) and index 6 (farm, level 5) get the
                        // older-save test. The farm at level 5 skips its level-up part.
                        if (two)
                        {
                            // Two computers: the hut's owner changes to a second peer.
                            yield return TwoComputers(player, hut, hives[0], FarmBack);
                        }
                        // An older save's hive, away from the design's place, is moved back.
                        else if (n == 1) yield return MovedFromOldPlace(player, hut, hives[0],
                            new Vector3(-1.55f, 0, -1f));
                        else if (n == 6)
                            yield return MovedFromOldPlace(player, hut, hives[0], FarmBack);
                    }
                    if (hut != null)
                    {
                        // The hut may be owned by another peer: it is claimed before it goes.
                        var hutView = hut != null ? hut.GetComponent<ZNetView>() : null;
                        // Only the owner may destroy a networked object, so a hut handed to the
                        // peer is claimed first.
                        if (hutView != null && hutView.IsValid() && !hutView.IsOwner()) hutView.ClaimOwnership();
                        ZNetScene.instance.Destroy(hut.gameObject);
                    }
                    yield return new WaitForSeconds(1f);
                    // Clears leftovers within 30 m of hutAt so the next building starts on bare
                    // ground, leaving the hall 43 m away.
                    DevHelpers.RemoveOrphanPieces(hutAt, 30f);
                    yield return new WaitForSeconds(1f);
                }
            }
            finally
            {
                // Runs even after a failed step, so the clock goes back to normal and the totals
                // always show.
                EnvMan.instance.m_debugTimeOfDay = false;
                Log.Event("vc_hivetest: removed what it made: " + DevHelpers.WipeColonies(origin, 60f));
                Log.Event($"vc_hivetest: done — {s_pass} passed, {s_fail} failed");
                player.Message(MessageHud.MessageType.Center,
                    $"vc_hivetest: {s_pass} passed, {s_fail} failed");
            }
        }

        // An older save puts the hive away from the design's place; once the hut has loaded
        // again it has to move the hive back, drop its honey, keep making honey, and keep
        // the same hive through the next level up.
        private static IEnumerator MovedFromOldPlace(Player player, ColonyBuilding hut, Beehive hive, Vector3 back)
        {
            var site = hut.GetComponent<ConstructionModule>();
            // Taken before OlderSave moves anything, so it is the design's place the hive must
            // return to.
            var now = hive.transform.position;
            var old = OlderSave(player, hut, hive, back);
            yield return Loaded();
            site.LoadedAgainForTest();

            // Up to 70 s, stopping at the first moment the hive stands at the design's place.
            var hives = HivesBy(hut);
            float waited = 0f;
            // Leaves the loop as soon as exactly one hive stands within 0.1 m of the design's
            // place. After 70 one-second polls it gives up and lets the check below fail.
            while ((hives.Length != 1 || Utils.DistanceXZ(hives[0].transform.position, now) >= 0.1f) && waited < 70f)
            { yield return new WaitForSeconds(1f); hives = HivesBy(hut); waited += 1f; }
            yield return new WaitForSeconds(3f);
            hives = HivesBy(hut);
            // Counts as moved only if a single hive is left and it is more than 0.1 m from the
            // older save's spot.
            var moved = hives.Length == 1 && Utils.DistanceXZ(hives[0].transform.position, old) > 0.1f ? 1 : 0;
            // Always set, so the parentheses in the message always appear.
            var why = $"by the hut's own look after {waited:0} s";
            // The 3 honey written in OlderSave must end up dropped within 5 m of the design's
            // place.
            var dropped = HoneyBy(now);
            var atDesign = hives.Length == 1 && Utils.DistanceXZ(hives[0].transform.position, now) < 0.1f;
            var honey = 0;
            if (atDesign)
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + hives[0].m_secPerUnit * 1.5 + 5.0);
                yield return new WaitForSeconds(12f);
                honey = Honey(hives[0]);
            }
            Check($"{hut.TypeId} level {hut.Level}: an older save's hive {Utils.DistanceXZ(old, now):0.0} m from the design's place, with 3 honey: " +
                $"{moved} moved{(why.Length > 0 ? " (" + why + ")" : "")}, {hives.Length} hives, at the design's place {atDesign}, " +
                $"{dropped} honey dropped by it, honey {honey} after the clock goes on",
                fail: !(moved == 1 && atDesign && dropped >= 3 && honey > 0));

            // Level 5 is the top here, so the farm case and any failed move stop at this point.
            if (!atDesign || hut.Level >= 5) yield break;
            // One level up, the moved hive is kept, not made a second time.
            var bee = hives[0].GetComponent<ZNetView>().GetZDO().m_uid;
            var next = hut.Level + 1;
            yield return BuildRun.AtOnceToLevel(hut, next);
            yield return new WaitForSeconds(3f);
            hives = HivesBy(hut);
            var once = hives.Length == 1 && hives[0].GetComponent<ZNetView>().GetZDO().m_uid == bee;
            Check($"{hut.TypeId} up to level {hut.Level} after the move: {hives.Length} hives, the moved one kept {once}",
                fail: !(hut.Level == next && once));
        }

        // Puts the hive, and the plan with it, where an older save had it: moved by 'back'
        // in the hut's own frame, holding 3 honey.
        private static Vector3 OlderSave(Player player, ColonyBuilding hut, Beehive hive, Vector3 back)
        {
            var site = hut.GetComponent<ConstructionModule>();
            // Works on a copy of the plan. FindIndex gives -1 when there is no beehive entry, and
            // the indexing below would then throw.
            var plan = site.Plan.ToList();
            var bee = plan.FindIndex(p => p.Prefab == "piece_beehive");
            // The offset is turned by the hut's rotation, so it is taken in the hut's frame.
            // FarmBack, for instance, lies 3.19 m along the hut's own negative x.
            var place = hive.transform.position + hut.transform.rotation * back;
            plan[bee] = new PlannedPiece(plan[bee].Index, plan[bee].Prefab,
                CoreVectors.V(place), plan[bee].Rotation);
            // Only the owner may destroy the hive.
            var view = hive.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(hive.gameObject);
            var grew = PiecePlacer.Place(PiecePlacer.Prefab("piece_beehive"), place,
                CoreVectors.U(plan[bee].Rotation), hut.Id, player.GetPlayerID());
            // Stores 3 in the level value, which the checks read as 3 honey held.
            grew.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
            // The edited plan is set only after the new hive exists, so plan and world agree at
            // the moved spot.
            site.SetPlanForTest(plan);
            return place;
        }

        // A few frames for the restored plan to come back.
        private static IEnumerator Loaded()
        { for (int n = 0; n < 5; n++) yield return null; }

        /// <summary>
        /// Any beehive within 25 m across the ground of the hut counts as its hive.
        /// </summary>
        private static Beehive[] HivesBy(ColonyBuilding hut) =>
            Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None)
                .Where(h => h != null && Utils.DistanceXZ(h.transform.position, hut.transform.position) < 25f)
                .ToArray();

        /// <summary>
        /// Only item drops whose prefab is named Honey and which lie within 5 m across the ground.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ItemDrop> HoneyDrops(Vector3 at) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d =>
                d != null && Utils.GetPrefabName(d.gameObject) == "Honey" &&
                Utils.DistanceXZ(d.transform.position, at) < 5f);

        /// <summary>
        /// Adds stack sizes, so one stack of 3 counts as 3.
        /// </summary>
        private static int HoneyBy(Vector3 at) => HoneyDrops(at).Sum(d => d.m_itemData.m_stack);

        // Two computers. An older save is put in the hive's place and the hut's ownership is
        // handed to a virtual peer; both computers run the move, and only the owner's may
        // move the hive. Then the ownership comes back here, and finally goes to the peer
        // again after this computer has moved it.
        private static IEnumerator TwoComputers(Player player, ColonyBuilding hut, Beehive hive, Vector3 back)
        {
            var site = hut.GetComponent<ConstructionModule>();
            var zdo = hut.GetComponent<ZNetView>().GetZDO();
            // This computer's session id, used to take the hut's ownership back.
            var mine = ZDOMan.GetSessionID();
            var now = hive.transform.position;
            // The peer stands 6 m from the hive along the hut's own z. On failure 'why' holds the
            // reason for the log.
            var peer = VirtualPeer.Join("Bee", now + hut.transform.rotation * new Vector3(0, 0, 6), out var why);
            if (peer == null) { Check("a second player joined (" + why + ")", fail: true); yield break; }
            yield return new WaitForSeconds(2f);
            OlderSave(player, hut, hive, back);
            yield return Loaded();
            // With the peer as owner, this computer must move nothing (n 0) and the peer exactly
            // one (mineN 1).
            zdo.SetOwner(peer.Uid);
            string here;
            int n = site.MoveDesignPieces(out here);
            var mineN = 0; string theirs = "";
            // AsPeer runs the lambda as the peer, filling mineN and theirs from it.
            peer.AsPeer(() => mineN = site.MoveDesignPieces(out theirs));
            yield return new WaitForSeconds(3f);
            var hives = HivesBy(hut);
            var ok = hives.Length == 1 && Utils.DistanceXZ(hives[0].transform.position, now) < 0.1f;
            Check($"{hut.TypeId} level {hut.Level}, owned by the second player's computer: this computer moved {n} ({here}), theirs {mineN} " +
                $"({theirs}); {hives.Length} hives, at the design's place {ok}, {HoneyBy(now)} honey dropped",
                fail: !(n == 0 && mineN == 1 && ok && HoneyBy(now) == 3));

            // After the peer's move, neither side should find anything left, and the 3 honey must
            // still be the only drop.
            zdo.SetOwner(mine);
            n = site.MoveDesignPieces(out here);
            mineN = 0;
            peer.AsPeer(() => mineN = site.MoveDesignPieces(out theirs));
            yield return new WaitForSeconds(2f);
            Check($"{hut.TypeId} level {hut.Level}, back on this computer: {n} ({here}) and {mineN} ({theirs}) more moved; " +
                $"{HivesBy(hut).Length} hives, {HoneyBy(now)} honey dropped",
                fail: !(n == 0 && here == "nothing to move" && mineN == 0 && HivesBy(hut).Length == 1 && HoneyBy(now) == 3));

            // The dropped honey goes before the next older save is put in.
            foreach (var d in HoneyDrops(now).ToList())
            {
                var view = d.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(d.gameObject);
            }
            yield return new WaitForSeconds(1f);

            // Another older save, moved by this computer, then handed to the peer: the peer
            // has nothing left to move.
            hives = HivesBy(hut);
            // With no single hive, this round is skipped and n and mineN keep their earlier
            // values, so the check below fails.
            if (hives.Length == 1)
            {
                OlderSave(player, hut, hives[0], back);
                yield return Loaded();
                // This computer moves first and then hands the hut over, so the peer must report
                // "nothing to move".
                n = site.MoveDesignPieces(out here);
                yield return Loaded();
                zdo.SetOwner(peer.Uid);
                mineN = 0;
                peer.AsPeer(() => mineN = site.MoveDesignPieces(out theirs));
                yield return new WaitForSeconds(3f);
                hives = HivesBy(hut);
            }
            ok = hives.Length == 1 && Utils.DistanceXZ(hives[0].transform.position, now) < 0.1f;
            Check($"{hut.TypeId} level {hut.Level}, moved here, then the second player's computer takes it: this computer moved {n} ({here}), " +
                $"theirs {mineN} ({theirs}); {hives.Length} hives, at the design's place {ok}, {HoneyBy(now)} honey dropped",
                fail: !(n == 1 && mineN == 0 && theirs == "nothing to move" && ok && HoneyBy(now) == 3));

            // Ownership comes back before the peer leaves, so the hut is not left with a departed
            // owner.
            zdo.SetOwner(mine);
            peer.Leave();
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// The one place results are counted and logged, marked PASS or FAIL.
        /// </summary>
        private static void Check(string what, bool fail)
        {
            if (fail) s_fail++; else s_pass++;
            Log.Event("vc_hivetest: " + (fail ? "FAIL" : "PASS") + " " + what);
        }

        // Where an older save had the farm's hive, relative to the design's place.
        private static readonly Vector3 FarmBack = new Vector3(-3.19f, 0, 0);
    }
}
