/*
 * Runs an in-game self-test as a coroutine. It founds a colony in front of the player, spawns
 * leisure pieces around the hall, forces settlers through every pastime, and logs numbered pass or
 * fail checks. Run sets midday, clear weather and god mode, and turns four colony settings on
 * after saving their old values. Everything spawned or placed goes into one list, and the finally
 * block removes that list and restores the settings. The checks run in a fixed order: finding the
 * pieces, taking each pastime, sparring, crossing a spot, crowding, harmlessness, mood, table
 * removal, rain, then evening and night. Small helpers read health from network data, clear nature
 * around pieces and set fire fuel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
namespace VikingColonies.DevTools
{
    /// <summary>
    /// The only state shared between helpers and runs is the pair of static counters, which Run
    /// zeroes on entry and reports from its finally block.
    /// </summary>
    internal static class PastimeTest
    {
        /// <summary>
        /// Check increments these, and the finally block of Run shows the totals in the log and on
        /// screen.
        /// </summary>
        private static int s_pass, s_fail;
        /// <summary>
        /// Passes only when the place was found, has the expected kind and offers exactly that many
        /// places. Check 1 expects 2 for the target, dummy, table and trophy, 6 for the pole and 1
        /// for the map table.
        /// </summary>
        private static bool Is(PropPlace p, Prop kind, int capacity)
            => p != null && p.Kind == kind && p.Capacity == capacity;

        /// <summary>
        /// Returns null when the citizen is null or has no CitizenAI, so callers that read members
        /// straight off the result rely on every settler carrying one.
        /// </summary>
        private static FreeTimeRoutine Routine(Citizen c)
            => c != null ? c.GetComponent<CitizenAI>()?.FreeTimeState : null;

        /// <summary>
        /// Gives the smallest ground-plane distance from the point to any solid, enabled collider
        /// of the piece. The probe is moved to each collider's centre height, so height differences
        /// don't count. A point inside a collider gets itself back from ClosestPoint, which gives a
        /// gap of 0. Returns -1 when no collider qualifies.
        /// </summary>
        private static float EdgeGap(GameObject piece, Vector3 from)
        {
            float gap = float.MaxValue;
            foreach (var collider in piece.GetComponentsInChildren<Collider>())
            {
                // Triggers and disabled colliders are skipped because nothing bumps into them.
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                var to = new Vector3(from.x, collider.bounds.center.y, from.z);
                gap = Mathf.Min(gap, Utils.DistanceXZ(collider.ClosestPoint(to), to));
            }
            // float.MaxValue is still there only when no collider was measured, so the caller can
            // tell "none" from a real gap.
            return gap != float.MaxValue ? gap : -1f;
        }

        /// <summary>
        /// Returns one health figure for a creature or a piece, so checks can compare before and
        /// after. A Character reports live health. A WearNTear or Destructible piece is read from
        /// its network data. Returns -1 for null, an invalid net view, or nothing that has health.
        /// </summary>
        private static float HealthOf(GameObject go)
        {
            if (go == null) return -1f;
            var creature = go.GetComponentInChildren<Character>();
            if (creature != null) return creature.GetHealth();
            var znet = go.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) return -1f;
            var structure = go.GetComponentInChildren<WearNTear>();
            var destructible = go.GetComponentInChildren<Destructible>();
            if (structure == null && destructible == null) return -1f;
            // The stored float is read with the component's m_health as the default, so a piece
            // whose health was never written reports its full value.
            return znet.GetZDO().GetFloat(ZDOVars.s_health,
                structure != null ? structure.m_health : destructible.m_health);
        }

        /// <summary>
        /// Lists up to 12 distinct component type names on the object and its children for the
        /// dummy's log line, leaving out the transform and the mesh components. Returns "none" for
        /// null.
        /// </summary>
        private static string Parts(GameObject go)
            => go == null ? "none" : string.Join(", ", go.GetComponentsInChildren<Component>()
                .Select(c => c.GetType().Name).Distinct()
                .Where(n => n != "Transform" && n != "MeshFilter" && n != "MeshRenderer").Take(12));

        /// <summary>
        /// Today's day number from network time. The mood check passes it so that only today's
        /// pastimes are counted.
        /// </summary>
        private static int Today() => EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());

        /// <summary>
        /// Destroys trees, logs, rocks and free-standing destructibles whose ground distance to any
        /// given piece is under the radius, and returns how many were destroyed. Destructibles that
        /// are also Pieces or Characters are left out, so built parts and creatures stay. Null
        /// pieces are ignored, and if every piece is null nothing is cleared.
        /// </summary>
        private static int ClearNature(IEnumerable<GameObject> pieces, float radius)
        {
            var at = pieces.Where(p => p != null).Select(p => p.transform.position).ToList();
            var nature = new List<GameObject>();
            nature.AddRange(UnityEngine.Object.FindObjectsByType<TreeBase>(
                FindObjectsSortMode.None).Where(t => t != null).Select(t => t.gameObject));
            nature.AddRange(UnityEngine.Object.FindObjectsByType<TreeLog>(
                FindObjectsSortMode.None).Where(t => t != null).Select(t => t.gameObject));
            nature.AddRange(UnityEngine.Object.FindObjectsByType<MineRock>(
                FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
            nature.AddRange(UnityEngine.Object.FindObjectsByType<MineRock5>(
                FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
            nature.AddRange(UnityEngine.Object.FindObjectsByType<Destructible>(
                FindObjectsSortMode.None).Where(d => d != null && d.GetComponent<Piece>() == null
                    && d.GetComponent<Character>() == null).Select(d => d.gameObject));
            int taken = 0;
            // Distinct stops an object that carries more than one of these components from being
            // destroyed twice. ToList finishes the distance filter before anything is destroyed.
            foreach (var go in nature.Distinct()
                .Where(g => at.Any(p => Utils.DistanceXZ(p, g.transform.position) < radius)).ToList())
            {
                var znet = go.GetComponent<ZNetView>();
                // Ownership is claimed when another peer holds the object, before the network
                // destroy is issued.
                if (znet != null && znet.IsValid() && !znet.IsOwner()) znet.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                taken++;
            }
            return taken;
        }

        /// <summary>
        /// Puts a boar trophy on the item stand so the trophy prop has something on it. The trophy
        /// is added to the player's inventory and then used on the stand. The coroutine waits up to
        /// 5 s in 0.25 s steps for the attachment to show, then logs the result. It stops at once
        /// when the object has no ItemStand.
        /// </summary>
        private static IEnumerator PutTrophy(Player player, GameObject standGo)
        {
            var stand = standGo != null ? standGo.GetComponentInChildren<ItemStand>() : null;
            if (stand == null) yield break;
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyBoar"), 1);
            // The added item is found again by its drop prefab name, because the stand takes an
            // inventory item.
            var trophy = player.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyBoar");
            if (trophy != null) stand.UseItem(player, trophy);
            for (float waited = 0f; waited < 5f && !stand.HaveAttachment(); waited += 0.25f)
                yield return new WaitForSeconds(0.25f);
            Log.Event($"vc_pastimetest: the stand holds a trophy: {stand.HaveAttachment()}");
        }

        /// <summary>
        /// Turns off wear from missing support. The banner hangs 5.2 m up, the stand floats 1.2 m
        /// up and the roof floors sit 2.6 m up, so without this they would wear away.
        /// </summary>
        private static void Unsupported(GameObject go)
        {
            var wnt = go != null ? go.GetComponent<WearNTear>() : null;
            if (wnt != null) wnt.m_noSupportWear = false;
        }

        /// <summary>
        /// Writes the fuel amount into the fireplace's network data after taking ownership. Does
        /// nothing for a null fire or an invalid net view. Run fills the test pit to m_maxFuel and
        /// empties other colony fires to 0.
        /// </summary>
        private static void SetFuel(Fireplace fire, float fuel)
        {
            var znet = fire != null ? fire.GetComponent<ZNetView>() : null;
            if (znet == null || !znet.IsValid()) return;
            if (!znet.IsOwner()) znet.ClaimOwnership();
            znet.GetZDO().Set(ZDOVars.s_fuel, fuel);
        }

        /// <summary>
        /// Instantiates a registered prefab by name and records it in made, so the cleanup removes
        /// it. An unknown name is logged and returns null, and callers pass that null on to helpers
        /// that accept it.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at, Quaternion facing, List<GameObject> made)
        {
            var model = ZNetScene.instance.GetPrefab(prefab);
            var go = model != null ? UnityEngine.Object.Instantiate(model, at, facing) : null;
            if (go != null) made.Add(go); else Log.Event($"vc_pastimetest: no prefab {prefab}");
            return go;
        }

        /// <summary>
        /// Changes only the height, to the terrain height at that x and z. The result is a ground
        /// point; pieces meant to float add their height after this.
        /// </summary>
        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        /// <summary>
        /// The number only labels the log line. The pass or fail counters are updated whatever the
        /// number is.
        /// </summary>
        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_pastimetest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }

        /// <summary>
        /// Builds the log fragment for one expected piece: the label, then "missing", "holds N"
        /// with the capacity, or "as Kind" when the piece was found as another kind.
        /// </summary>
        internal static string PropLine(string what, PropPlace p, Prop kind)
            => what + " " + (p == null ? "missing" : p.Kind == kind ? $"holds {p.Capacity}" : $"as {p.Kind}");
        /// <summary>
        /// The coroutine is given the local player. facingSet optionally replaces the player's
        /// heading, so a logged layout can be rebuilt from the same spot.
        /// </summary>
        public static IEnumerator Run(Player player, float? facingSet = null)
        {
            s_pass = s_fail = 0;
            MoodTracker.HoldForTest = false;
            // When fewer than 900 s are left in the current day, the clock jumps to 1 s into the
            // next day. For example, with a 1800 s day and a time of 5000, rem is 1400 and only
            // 400 s are left, so the new time is 5000 - 1400 + 1800 + 1 = 5401. This keeps Today()
            // on one day for most of the run.
            double now = ZNet.instance.GetTimeSeconds(), dayLen = EnvMan.instance.m_dayLengthSec, rem = now % dayLen;
            if (dayLen - rem < 900.0) ZNet.instance.SetNetTime(now - rem + dayLen + 1.0);
            Log.Event("vc_pastimetest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            // The time of day is pinned to midday (0.5) so free time runs. Later it is set to 0.72
            // for evening and 0 for night, and back to 0.5.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            // The four settings are saved here so the finally block can put them back after they
            // are forced on below.
            var freeTime = ColonyConfig.FreeTime.Value;
            var pastimes = ColonyConfig.Pastimes.Value;
            var walkIn = ColonyConfig.NewcomersWalkIn.Value;
            var mood = ColonyConfig.Mood.Value;
            ColonyConfig.FreeTime.Value = ColonyConfig.Pastimes.Value = ColonyConfig.NewcomersWalkIn.Value
                = ColonyConfig.Mood.Value = true;
            var centre = player.transform.position;
            var forward = player.transform.forward;
            // The heading is flattened and normalised so the forward and sideways offsets lie
            // level. Without this, a player looking up or down would tilt the layout.
            forward.y = 0f; forward.Normalize();
            if (facingSet.HasValue)
            {
                // WalkFacing.Direction turns the replay heading into a ground vector, and the
                // logged heading then comes from that vector. A replay therefore logs the same
                // figure.
                WalkFacing.Direction(facingSet.Value, out float fx, out float fz);
                forward = new Vector3(fx, 0f, fz);
            }
            float headingDeg = WalkFacing.HeadingOf(forward.x, forward.z);
            Log.Event(FormattableString.Invariant($"vc_pastimetest: facing {headingDeg:0.00} degrees{(facingSet.HasValue ? " (set)" : "")} from ({centre.x:0.00}, {centre.z:0.00}); replay: facing={headingDeg:0.00} from the same spot"));
            // Every piece is placed as a forward and sideways offset from the hall, so the whole
            // layout turns with the heading.
            var sideways = Vector3.Cross(Vector3.up, forward);
            var facing = Quaternion.LookRotation(forward);
            var made = new List<GameObject>();
            try
            {
                // Monsters within 60 m are cleared so attacks can't count as damage from practice.
                DevHelpers.ClearMonsters(centre, 60f, true);
                var camp = DevHelpers.Place(Buildings.BuildingTypes.TownHall.PrefabName, centre + forward * 8f,
                    facing, player.GetPlayerID());
                if (camp != null) made.Add(camp.gameObject);
                DevHelpers.KeepNothing(camp);
                var hall = camp != null ? camp.GetComponent<TownHallModule>() : null;
                // Waits up to 20 s in 0.5 s steps for the hall to be founded. On failure, check 0
                // fails and the run ends, and the finally block still cleans up.
                for (float waited = 0f; hall != null && !hall.Founded && waited < 20f; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (camp == null || hall == null || !hall.Founded)
                {
                    Check(0, $"A Chieftain's Camp is founded (camp {camp != null})", false);
                    yield break;
                }
                var colony = camp.ColonyId;
                // v is the hall's real position, which every offset below is measured from.
                var v = camp.transform.position;
                // The layout relative to the hall is: target 16 m to one side and 4 m back; dummy
                // 9 m to that side and 8 m ahead; game table 10 m to the other side and 8 m ahead;
                // pole 16 m ahead; stand and map table 16 m to the other side; fire pit 6 m aside
                // and 8 m back.
                var target = Spawn("piece_ArcheryTarget", OnGround(v - sideways * 16f - forward * 4f), facing, made);
                var dummy = Spawn("piece_TrainingDummy", OnGround(v - sideways * 9f + forward * 8f), facing, made);
                var table = OnGround(v + sideways * 10f + forward * 8f);
                var board = Spawn("piece_table", table, facing, made);
                // The two chairs stand 1 m on each side of the table, each turned to face it.
                Spawn("piece_chair", table + sideways * 1f, Quaternion.LookRotation(-sideways), made);
                Spawn("piece_chair", table - sideways * 1f, Quaternion.LookRotation(sideways), made);
                var pole = OnGround(v + forward * 16f);
                var banner = Spawn("wood_pole_log_4", pole, facing, made);
                // The banner hangs 1 m beside the pole and 5.2 m above its base.
                Unsupported(Spawn("piece_banner01", pole + sideways * 1f + Vector3.up * 5.2f, facing, made));
                var stand = Spawn("itemstand", OnGround(v + sideways * 16f - forward * 6f) + Vector3.up * 1.2f,
                    Quaternion.LookRotation(-sideways), made);
                Unsupported(stand);
                var table2 = Spawn("piece_cartographytable", OnGround(v + sideways * 16f + forward * 2f),
                    Quaternion.LookRotation(-sideways), made);
                var fireGo = Spawn("fire_pit", OnGround(v - sideways * 6f - forward * 8f), facing, made);
                var fireplace = fireGo != null ? fireGo.GetComponent<Fireplace>() : null;
                // The test pit is filled to its maximum. It is also the one fire spared when other
                // colony fires are emptied before the evening check.
                SetFuel(fireplace, fireplace != null ? fireplace.m_maxFuel : 0f);
                // Nature is cleared within 4 m of six pieces. The fire pit, chairs and banner are
                // not passed in.
                int cleared = ClearNature(new[] { target, dummy, board, banner, stand, table2 }, 4f);
                Log.Event($"vc_pastimetest: {cleared} trees and rocks taken off round the pieces");
                yield return new WaitForSeconds(1f);
                yield return PutTrophy(player, stand);
                // Forget is called before every Props or Fires read in this run, right after
                // pieces are added or removed.
                ColonyPlaces.Forget();
                var props = ColonyPlaces.Props(colony);
                // Matches a spawned object to the colony's prop by its piece's GameObject. Returns
                // null for a null object or no match, and PropLine then logs "missing".
                PropPlace PlaceOf(GameObject go)
                    => go != null ? props.FirstOrDefault(p => p.Piece != null && p.Piece.gameObject == go) : null;
                var propTarget = PlaceOf(target);
                var propDummy = PlaceOf(dummy);
                var propTable = PlaceOf(board);
                var propPole = PlaceOf(banner);
                var propTrophy = PlaceOf(stand);
                var propCartog = PlaceOf(table2);
                Check(1, "The colony finds its pastimes' pieces: " + PropLine("target", propTarget, Prop.Target)
                    + ", " + PropLine("dummy", propDummy, Prop.Dummy) + ", " + PropLine("table", propTable, Prop.Table)
                    + ", " + PropLine("banner pole", propPole, Prop.Pole) + ", " + PropLine("trophy", propTrophy, Prop.Trophy)
                    + ", " + PropLine("map table", propCartog, Prop.MapTable) + " (" + props.Count + " in all)",
                    Is(propTarget, Prop.Target, 2) && Is(propDummy, Prop.Dummy, 2) && Is(propTable, Prop.Table, 2)
                    && Is(propPole, Prop.Pole, 6) && Is(propTrophy, Prop.Trophy, 2) && Is(propCartog, Prop.MapTable, 1));
                // Each prop's position, roof flag and spot coordinates are logged so a failed
                // layout can be checked by hand.
                foreach (var prop in props)
                    Log.Event($"vc_pastimetest: {prop.Kind} at ({prop.Position.x:0.0}, {prop.Position.z:0.0}), roofed {prop.Roofed}, spots "
                        + string.Join(" ", prop.Spots.Select(s => $"({s.x:0.0}, {s.y:0.0}, {s.z:0.0})")));
                // The wall stands 2 m beside the dummy, on the same forward line. Its health is
                // the baseline for check 4 and for the damage log in Watch.
                var wall = Spawn("woodwall", OnGround(v - sideways * 7f + forward * 8f), facing, made);
                // Baselines taken before any pastime runs. Check 4 compares the dummy, the wall
                // and the player against these.
                float dummyHealth = HealthOf(dummy), wallHealth = HealthOf(wall), playerHealth = player.GetHealth();
                Log.Event($"vc_pastimetest: the dummy's health {dummyHealth:0} ({Parts(dummy)}), the wall's {wallHealth:0}");

                var settlers = new List<Citizen>();
                // Polls every 0.5 s, for up to 30 s, for four settlers of this colony owned here.
                // The list is rebuilt on each poll.
                for (float waited = 0f; waited < 30f && settlers.Count < 4; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    settlers = Citizen.All.Where(x => x != null && x.ColonyId == colony && x.IsOwner).ToList();
                }
                // Then waits up to 90 s while any settler is still arriving, and 3 s more to let
                // them settle.
                for (float waited = 0f; waited < 90f && settlers.Any(x => x.Record.Arriving); waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                yield return new WaitForSeconds(3f);
                // At least four settlers are needed, all with active free time, because later
                // steps index settlers 0 to 2 and pair settlers off. Otherwise the check fails and
                // the run stops.
                if (settlers.Count < 4 || !settlers.All(x => PastimeTest.Routine(x) != null && PastimeTest.Routine(x).Active))
                {
                    Check(2, $"Four jobless settlers in free time ({settlers.Count} came, {settlers.Count(x => PastimeTest.Routine(x) != null && PastimeTest.Routine(x).Active)} in free time)", false);
                    yield break;
                }
                // Each settler's starting health, for the "settlers hurt" part of check 4.
                var health = settlers.ToDictionary(x => x, x => x.GetComponent<Character>().GetHealth());
                var tooClose = new List<string>();
                float wallSeen = wallHealth;
                // Called on every poll. It logs each drop in wall health along with the citizens
                // within 5 m and what they are doing, then moves wallSeen so each loss is logged
                // once. It also records every pair of arrived, busy settlers under 0.6 m apart;
                // check 3 fails on any entry.
                void Watch()
                {
                    float wallNow = PastimeTest.HealthOf(wall);
                    if (wallNow < wallSeen - 0.01f)
                    {
                        Log.Event($"vc_pastimetest: the wall lost {wallSeen - wallNow:0.0} health; near it: " + string.Join(", ", Citizen.All
                            .Where(x => x != null && Vector3.Distance(x.transform.position, wall.transform.position) < 5f)
                            .Select(x => $"{x.CitizenName} ({PastimeTest.Routine(x)?.Doing}/{PastimeTest.Routine(x)?.CurrentPastime}, {Vector3.Distance(x.transform.position, wall.transform.position):0.0} m, "
                                + $"in attack {x.Body.InAttack()})")));
                        wallSeen = wallNow;
                    }
                    var busy = settlers.Where(x => x != null && PastimeTest.Routine(x).CurrentPastime != Pastime.None
                        && PastimeTest.Routine(x).Arrived).ToList();
                    for (int first = 0; first < busy.Count; first++)
                        for (int second = first + 1; second < busy.Count; second++)
                            if (Utils.DistanceXZ(busy[first].transform.position, busy[second].transform.position) < 0.6f)
                                tooClose.Add($"{busy[first].CitizenName} and {busy[second].CitizenName} at {PastimeTest.Routine(busy[first]).CurrentPastime}");
                }
                var names = new List<string>();
                var missions = new List<string>();
                var walls = new List<string>();
                string sparFacing = "no bout seen";
                bool sparKept = false;
                // Eleven pastimes, with the doer picked in turn. With four settlers, i % 4 gives
                // Archery to settler 0, WeaponPractice to 1, BoardGame to 2, Toast to 3, PoleDance
                // to 0 again, and so on up to Spar to 1 and Nap to 2.
                var every = new[] { Pastime.Archery, Pastime.WeaponPractice, Pastime.BoardGame, Pastime.Toast,
                    Pastime.PoleDance, Pastime.Story, Pastime.Admire, Pastime.Map, Pastime.Stretch, Pastime.Spar,
                    Pastime.Nap };
                for (int i = 0; i < every.Length; i++)
                {
                    var pastime = every[i];
                    var doer = settlers[i % settlers.Count];
                    // For weapon practice the opponent is the dummy. Otherwise it is another
                    // settler now sparring, or null when there is none, which skips distance
                    // sampling.
                    string Opponent()
                    {
                        if (pastime == Pastime.WeaponPractice) return dummy != null ? "the dummy" : null;
                        var sparrer = settlers.FirstOrDefault(x => x != doer
                            && PastimeTest.Routine(x).CurrentPastime == Pastime.Spar);
                        return sparrer != null ? sparrer.CitizenName : null;
                    }
                    // Called only after Opponent returned a name, so First finds the sparring
                    // partner it found.
                    Vector3 OpponentAt()
                        => pastime == Pastime.WeaponPractice ? dummy.transform.position
                            : settlers.First(x => x != doer && PastimeTest.Routine(x).CurrentPastime == Pastime.Spar).transform.position;
                    // Everyone is set to strolling and given 1.5 s first, so each round starts
                    // with no pastime held from the round before.
                    foreach (var settler in settlers) PastimeTest.Routine(settler).ForceForTest(Leisure.Stroll);
                    yield return new WaitForSeconds(1.5f);
                    PastimeTest.Routine(doer).ForceForTest(pastime);
                    var pose = doer.GetComponent<SettlerPose>();
                    int before = pose != null ? pose.GesturesPlayed : 0;
                    bool began = false;
                    // Waits up to 45 s for the doer to hold the pastime and arrive. A spar also
                    // needs a second settler who has arrived at Spar.
                    for (float waited = 0f; waited < 45f && !began; waited += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        Watch();
                        began = PastimeTest.Routine(doer).CurrentPastime == pastime
                            && PastimeTest.Routine(doer).Arrived
                            && (pastime != Pastime.Spar || settlers.Any(x => x != doer
                                && PastimeTest.Routine(x).CurrentPastime == Pastime.Spar
                                && PastimeTest.Routine(x).Arrived));
                    }
                    // For a toast that began, the doer's height is compared with the table prop's
                    // height. Standing more than 0.4 m above it or more than 0.7 m below it counts
                    // as a miss. For example, standing 0.5 m above gives a drop of 0.5, so the
                    // toast is not counted.
                    var spotPiece = pastime == Pastime.Toast && began ? PastimeTest.Routine(doer).PropForTest : null;
                    float drop = spotPiece != null && spotPiece.Valid
                        ? doer.transform.position.y - spotPiece.Position.y : 0f;
                    if (drop > 0.4f || drop < -0.70000005f)
                    {
                        began = false;
                        var at = doer.transform.position;
                        var spotAt = PastimeTest.Routine(doer).SpotForTest;
                        // A ray from 0.3 m above the feet, down 2 m over piece, default, static
                        // and terrain layers, reports what is underfoot: a piece's prefab name or
                        // the collider's name, and the height above the hit.
                        string on = Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out var hit, 2f,
                            LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain"))
                            ? $"{(hit.collider.GetComponentInParent<Piece>() is Piece piece ? Utils.GetPrefabName(piece.gameObject) : hit.collider.name)} {at.y - hit.point.y:0.00} m below"
                            : "nothing within 2 m";
                        missions.Add($"Toast ({doer.CitizenName} {drop:0.0} m from the table's floor: the table at "
                            + $"({spotPiece.Position.x:0.0}, {spotPiece.Position.y:0.00}, {spotPiece.Position.z:0.0}), "
                            + $"the spot ({spotAt.x:0.0}, {spotAt.y:0.00}, {spotAt.z:0.0}), stood at "
                            + $"({at.x:0.0}, {at.y:0.00}, {at.z:0.0}), {Utils.DistanceXZ(at, spotAt):0.00} m from the spot, on {on})");
                    }
                    // WeaponPractice and Spar are sampled every 0.25 s for 7 s, recording the
                    // distance to the opponent. Other pastimes are only watched for 4 s at 1 s
                    // steps.
                    bool walk = pastime == Pastime.WeaponPractice || pastime == Pastime.Spar;
                    var distances = new List<float>();
                    Vector3? spot = began ? PastimeTest.Routine(doer).SpotForTest : (Vector3?)null;
                    for (float waited = 0f; began && waited < (walk ? 7f : 4f); waited += walk ? 0.25f : 1f)
                    {
                        yield return new WaitForSeconds(walk ? 0.25f : 1f);
                        Watch();
                        if (walk && Opponent() != null)
                            distances.Add(Utils.DistanceXZ(doer.transform.position, OpponentAt()));
                    }
                    if (walk && began && distances.Count > 0)
                    {
                        // After sorting, index 0 is the closest sample, the last is the farthest
                        // and Count / 2 is the middle. With 28 samples the middle is index 14.
                        distances.Sort();
                        // For weapon practice the log also shows the spot's distance from the
                        // dummy, the distance on arrival and the dummy's collider edge from the
                        // doer at the last sample.
                        float spotGap = spot.HasValue && pastime == Pastime.WeaponPractice && dummy != null
                            ? Utils.DistanceXZ(spot.Value, dummy.transform.position) : -1f;
                        float edge = pastime == Pastime.WeaponPractice && dummy != null
                            ? PastimeTest.EdgeGap(dummy, doer.transform.position) : -1f;
                        Log.Event($"vc_pastimetest: {pastime} measured: {doer.CitizenName} from {Opponent()} {distances[0]:0.00}-{distances[distances.Count - 1]:0.00} m, "
                            + $"middle {distances[distances.Count / 2]:0.00} m over {distances.Count} looks"
                            + (spotGap >= 0f ? $"; their spot {spotGap:0.00} m from it, stood {Utils.DistanceXZ(PastimeTest.Routine(doer).StoodAtForTest, dummy.transform.position):0.00} m on arrival; "
                                + $"the dummy's edge {edge:0.00} m from them at the last look" : ""));
                    }
                    // Pushes the sparrer 0.8 m sideways, across the line to the partner, then
                    // samples every 0.1 s for up to 8 s while both still spar. It tracks the
                    // largest angle between the doer's facing and the partner and the longest
                    // stretch over 60 degrees. Angles of 20, 70, 75 and 30 give furthest 75, so
                    // the check fails. The check also needs the doer to end within 0.35 m of their
                    // standing spot.
                    if (pastime == Pastime.Spar && began)
                    {
                        var partner = settlers.FirstOrDefault(x => x != doer
                            && PastimeTest.Routine(x).CurrentPastime == Pastime.Spar);
                        if (partner == null) sparFacing = "no partner left to spar with";
                        else
                        {
                            var lookAt = partner.transform.position - doer.transform.position;
                            lookAt.y = 0f;
                            var seat = doer.transform.position
                                + Vector3.Cross(Vector3.up, lookAt.normalized) * 0.8f;
                            // The sideways point is set to ground height so the slip lands on the
                            // terrain.
                            seat.y = ZoneSystem.instance.GetGroundHeight(seat);
                            var stoodAt = PastimeTest.Routine(doer).StoodAtForTest;
                            doer.GetComponent<CitizenAI>().SlipForTest(seat);
                            float furthest = 0f, awayFor = 0f, longestAway = 0f;
                            for (float waited = 0f; waited < 8f
                                && PastimeTest.Routine(doer).CurrentPastime == Pastime.Spar
                                && PastimeTest.Routine(partner).CurrentPastime == Pastime.Spar;
                                waited += 0.1f)
                            {
                                yield return new WaitForSeconds(0.1f);
                                var ahead = doer.transform.forward;
                                var toPartner = partner.transform.position - doer.transform.position;
                                ahead.y = 0f;
                                toPartner.y = 0f;
                                float turned = Vector3.Angle(ahead, toPartner);
                                furthest = Mathf.Max(furthest, turned);
                                awayFor = turned > 60f ? awayFor + 0.1f : 0f;
                                longestAway = Mathf.Max(longestAway, awayFor);
                            }
                            sparFacing = $"{doer.CitizenName} put 0.8 m aside: furthest {furthest:0} deg from {partner.CitizenName}, longest away {longestAway:0.0} s, "
                                + $"{Utils.DistanceXZ(doer.transform.position, stoodAt):0.00} m from their spot after, still sparring {PastimeTest.Routine(doer).CurrentPastime == Pastime.Spar}";
                            sparKept = furthest <= 60f && Utils.DistanceXZ(doer.transform.position, stoodAt) <= 0.35f;
                        }
                        Log.Event("vc_pastimetest: Spar facing: " + sparFacing);
                    }
                    // A begun pastime is added to names. A miss goes to missions, unless it is a
                    // toast that began, since the height check already wrote a detailed entry for
                    // that toast.
                    if (began || spotPiece == null) (began ? names : missions).Add($"{pastime} ({doer.CitizenName})");
                    // Blows are counted as the gestures the pose played during the round. Check 4
                    // wants exactly two entries, one from WeaponPractice and one from Spar.
                    if (walk && pose != null && pose.GesturesPlayed > before)
                        walls.Add($"{pastime} {pose.GesturesPlayed - before}");
                }
                Check(2, "Each pastime is taken: seen " + string.Join(", ", names)
                    + "; missed " + (missions.Count == 0 ? "none" : string.Join(", ", missions)),
                    missions.Count == 0);
                Check(10, "A sparrer put off their spot goes back onto it still facing their partner, never turned more than 60 deg away (" + sparFacing + ")", sparKept);

                // Check 9: settler 1 is placed 24 m from the dummy and sent to weapon practice.
                // Settler 2 then walks back and forth across settler 1's spot, and the spot must
                // not keep settler 1 from arriving. Pass needs at least two crossings and an
                // arrival.
                if (dummy != null)
                {
                    var rough = settlers[1];
                    var kneeler = settlers[2];
                    foreach (var settler in settlers) PastimeTest.Routine(settler).ForceForTest(Leisure.Stroll);
                    yield return new WaitForSeconds(1.5f);
                    var dummyAt = dummy.transform.position;
                    rough.GetComponent<CitizenAI>().PlaceForTest(OnGround(dummyAt - sideways * 24f + forward * 3f));
                    PastimeTest.Routine(rough).ForceForTest(Pastime.WeaponPractice);
                    for (float waited = 0f; waited < 3f && PastimeTest.Routine(rough).CurrentPastime != Pastime.WeaponPractice; waited += 0.25f)
                        yield return new WaitForSeconds(0.25f);
                    var blowSpot = PastimeTest.Routine(rough).SpotForTest;
                    var toSpot = blowSpot - dummyAt;
                    toSpot.y = 0f;
                    // across is at right angles to the line from the dummy to the spot, so the
                    // walk runs 3 m to either side of the spot and crosses the approach.
                    var across = Vector3.Cross(Vector3.up, toSpot.normalized);
                    var walkFrom = OnGround(blowSpot - across * 3f);
                    var walkTo = OnGround(blowSpot + across * 3f);
                    var walker = kneeler.GetComponent<CitizenAI>();
                    var kneel = kneeler.GetComponent<SettlerPose>();
                    // The walker is stood up first and given up to 5 s, so a kneeling pose doesn't
                    // stop it from walking.
                    if (kneel != null && kneel.Current != SettlerPose.Kind.None) kneel.Stand();
                    for (float waited = 0f; waited < 5f && kneel != null && kneel.Current != SettlerPose.Kind.None; waited += 0.25f)
                        yield return new WaitForSeconds(0.25f);
                    // The walk starts 1.2 m on the far side, so the first leg crosses the spot.
                    walker.PlaceForTest(OnGround(blowSpot - across * 1.2f));
                    var last = kneeler.transform.position;
                    float travelled = 0f;
                    bool outward = true;
                    float turned = Time.time;
                    float closest = float.MaxValue;
                    int crossings = 0;
                    bool onSpot = false;
                    walker.TestWalk(walkTo, 4f, hurry: false);
                    bool there = false, stillPracticing = true;
                    float started = Time.time;
                    // Polls once per frame for up to 30 s. It ends when settler 1 arrives or stops
                    // practising.
                    while (Time.time - started < 30f && !there && stillPracticing)
                    {
                        yield return null;
                        var practising = PastimeTest.Routine(rough);
                        stillPracticing = practising.CurrentPastime == Pastime.WeaponPractice;
                        there = stillPracticing && practising.Arrived;
                        if (there) break;
                        travelled += Utils.DistanceXZ(kneeler.transform.position, last);
                        last = kneeler.transform.position;
                        float gap = Utils.DistanceXZ(kneeler.transform.position, blowSpot);
                        // A crossing is counted only on entering the 0.6 m circle. onSpot stays
                        // true while inside, so one pass counts once.
                        if (gap < 0.6f && !onSpot) crossings++;
                        onSpot = gap < 0.6f;
                        closest = Mathf.Min(closest, gap);
                        var along = kneeler.transform.position - blowSpot;
                        // side is the walker's signed offset along across. Going outward, it turns
                        // back past +0.85 m; going inward, past -0.85 m; or after 3 s either way.
                        // For example, side 0.9 while outward turns the walk toward walkFrom.
                        float side = along.x * across.x + along.z * across.z;
                        if ((outward ? side > 0.85f : side < -0.85f) || Time.time - turned > 3f)
                        {
                            outward = !outward;
                            turned = Time.time;
                            walker.TestWalk(outward ? walkTo : walkFrom, 4f, hurry: false);
                        }
                    }
                    // The walker is sent to where it stands, which ends the back-and-forth.
                    walker.TestWalk(kneeler.transform.position, 0f, hurry: false);
                    Check(9, "One walking across a pastime's spot doesn't stop a settler on the way to it ("
                        + kneeler.CitizenName + " came " + $"{closest:0.00} m from {rough.CitizenName}'s spot by the dummy, {crossings} times over it, walking {travelled:0.0} m, pose "
                        + $"{(kneel != null ? kneel.Current.ToString() : "none")}, while they walked there; there {there}, "
                        + $"still at WeaponPractice {stillPracticing})",
                        crossings >= 2 && there);
                }

                // Every settler chooses again freely, and Watch then runs once a second for 60 s.
                // It gathers the crowding and damage results used by checks 3 and 4.
                foreach (var settler in settlers) PastimeTest.Routine(settler).ChooseAgainForTest();
                for (int i = 0; i < 60; i++)
                {
                    yield return new WaitForSeconds(1f);
                    Watch();
                }

                // Shows at most five distinct pairs, since one crowded pair is added again on
                // every poll.
                Check(3, "No two settlers stand on one pastime's spot ("
                    + (tooClose.Count == 0 ? "none closer than 0.6 m" : string.Join("; ", tooClose.Distinct().Take(5))) + ")", tooClose.Count == 0);
                var hurt = settlers.Where(x => x != null && x.GetComponent<Character>().GetHealth() < health[x] - 0.01f)
                    .Select(x => x.CitizenName).ToList();
                // Passes only when both blow kinds played, both baselines were real (above 0), the
                // dummy, wall and player lost no more than 0.01, and no settler lost health.
                Check(4, $"Practice hurts nothing (blows played: {(walls.Count == 0 ? "none" : string.Join(", ", walls))}; dummy {PastimeTest.HealthOf(dummy):0}/{dummyHealth:0}, "
                    + $"wall {PastimeTest.HealthOf(wall):0}/{wallHealth:0}, you {player.GetHealth():0}/{playerHealth:0}, settlers hurt: {(hurt.Count == 0 ? "none" : string.Join(", ", hurt))})",
                    walls.Count == 2 && dummyHealth > 0f && wallHealth > 0f
                    && PastimeTest.HealthOf(dummy) >= dummyHealth - 0.01f
                    && PastimeTest.HealthOf(wall) >= wallHealth - 0.01f
                    && player.GetHealth() >= playerHealth - 0.01f && hurt.Count == 0);

                // Takes the settler with the most distinct pastimes today, runs the mood workout
                // on them, and requires at least 3 kinds and a mood reason containing the
                // varied-free-time key.
                var practiced = settlers.OrderByDescending(x => PastimeMemory.Distinct(x.Record.LastPastimes, Today())).First();
                MoodTracker.WorkOut(practiced);
                Check(8, $"Varied free time lifts the mood ({practiced.CitizenName}: {PastimeMemory.Distinct(practiced.Record.LastPastimes, Today())} kinds, "
                    + $"last {string.Join(" ", practiced.Record.LastPastimes ?? new List<string>())}; mood says '{practiced.Record.WhyMood}')",
                    PastimeMemory.Distinct(practiced.Record.LastPastimes, Today()) >= 3
                    && (practiced.Record.WhyMood ?? "").Contains("$vc_mood_varied_free"));

                foreach (var settler in settlers) PastimeTest.Routine(settler).ForceForTest(Leisure.Stroll);
                yield return new WaitForSeconds(1.5f);
                // Forces BoardGame on one settler at a time, giving each 2 s to take it, and stops
                // at the first who does. The loop below then waits for a second settler to join
                // the game.
                foreach (var settler in settlers)
                {
                    PastimeTest.Routine(settler).ForceForTest(Pastime.BoardGame);
                    for (float waited = 0f; waited < 2f && PastimeTest.Routine(settler).CurrentPastime != Pastime.BoardGame; waited += 0.25f)
                        yield return new WaitForSeconds(0.25f);
                    if (PastimeTest.Routine(settler).CurrentPastime == Pastime.BoardGame) break;
                }
                var pair = new List<Citizen>();
                // Waits up to 45 s for exactly two arrived players. The table is then removed, and
                // both must leave BoardGame within 5 s.
                for (float waited = 0f; waited < 45f && pair.Count < 2; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    pair = settlers.Where(x => PastimeTest.Routine(x).CurrentPastime == Pastime.BoardGame
                        && PastimeTest.Routine(x).Arrived).ToList();
                }
                bool adrift = false;
                if (pair.Count == 2 && board != null)
                {
                    Remove(board);
                    for (float waited = 0f; waited < 5f && !adrift; waited += 0.25f)
                    {
                        yield return new WaitForSeconds(0.25f);
                        adrift = pair.All(x => PastimeTest.Routine(x).CurrentPastime != Pastime.BoardGame);
                    }
                }
                Check(5, $"The table taken away mid-game: they choose again ({pair.Count} were playing: "
                    + $"{string.Join(", ", pair.Select(x => x.CitizenName))}; "
                    + $"now {string.Join(", ", pair.Select(x => x.CitizenName + " " + PastimeTest.Routine(x).Doing + "/" + PastimeTest.Routine(x).CurrentPastime))})",
                    pair.Count == 2 && adrift);

                // A second table 14 m behind the hall gets two floors 2.6 m above it, 1 m to each
                // side, with support wear off. These act as its roof. The first table is already
                // gone if a game formed in the step before.
                var shelter = OnGround(v + sideways * 4f - forward * 14f);
                var roofedTable = Spawn("piece_table", shelter, facing, made);
                Spawn("piece_chair", shelter + sideways * 1f, Quaternion.LookRotation(-sideways), made);
                Spawn("piece_chair", shelter - sideways * 1f, Quaternion.LookRotation(sideways), made);
                foreach (float over in new[] { -1f, 1f })
                    Unsupported(Spawn("wood_floor", shelter + sideways * over + Vector3.up * 2.6f, facing, made));
                EnvMan.instance.SetForceEnvironment("Rain");
                yield return new WaitForSeconds(4f);
                ColonyPlaces.Forget();
                var ownWarmth = ColonyPlaces.Props(colony).FirstOrDefault(x => x.Piece != null && x.Piece.gameObject == roofedTable);
                foreach (var settler in settlers) PastimeTest.Routine(settler).ForceForTest(Leisure.Stroll);
                yield return new WaitForSeconds(1.5f);
                // In rain, settler 0 is sent to the board game and settler 2 to archery. Over up
                // to 60 s, any poll with someone at Archery sets inRain. Anyone arrived at the
                // roofed table sets underRoof, and after 15 s that ends the wait. Pass needs wet
                // weather, a roofed prop, no archery and use of the roofed table.
                PastimeTest.Routine(settlers[0]).ForceForTest(Pastime.BoardGame);
                PastimeTest.Routine(settlers[2]).ForceForTest(Pastime.Archery);
                bool inRain = false, underRoof = false;
                for (float waited = 0f; waited < 60f; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    inRain |= settlers.Any(x => PastimeTest.Routine(x).CurrentPastime == Pastime.Archery);
                    underRoof |= settlers.Any(x => PastimeTest.Routine(x).Arrived && PastimeTest.Routine(x).PropForTest != null
                        && PastimeTest.Routine(x).PropForTest.Piece != null
                        && PastimeTest.Routine(x).PropForTest.Piece.gameObject == roofedTable);
                    if (waited > 15f && underRoof) break;
                }
                Check(7, $"In rain only the roofed table is used (wet {EnvMan.IsWet()}, the table roofed {ownWarmth != null && ownWarmth.Roofed}; at the target {inRain}, at the table {underRoof})",
                    EnvMan.IsWet() && ownWarmth != null && ownWarmth.Roofed && !inRain && underRoof);
                EnvMan.instance.SetForceEnvironment("Clear");

                // Tries four sites 28 to 32 m out, in order, and takes the first the building
                // judge doesn't mark red. FirstOrDefault yields Vector3.zero when all are red, and
                // that means no longhouse is placed.
                var site = new[] { v - forward * 28f, v + forward * 30f, v - sideways * 30f, v + sideways * 32f }
                    .Select(OnGround).FirstOrDefault(p => { var judged = DevHelpers.Judge(BuildingTypes.Longhouse, p, Quaternion.identity);
                        return judged != null && judged.Colour != SiteColour.Red; });
                var longhouse = site != Vector3.zero
                    ? DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, site, Quaternion.identity,
                        player.GetPlayerID()) : null;
                if (longhouse != null) made.Add(longhouse.gameObject);
                var longBuild = longhouse != null ? longhouse.GetComponent<ConstructionModule>() : null;
                // Waits up to 15 s for a construction order, finishes it at once, then waits up to
                // 40 s for the building to count as built.
                for (float waited = 0f; longBuild != null && longBuild.Order == null && waited < 15f; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (longBuild != null && longBuild.Order != null) longBuild.FinishNow();
                for (float waited = 0f; longBuild != null && !longBuild.IsBuilt && waited < 40f; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                ColonyPlaces.Forget();
                // Every valid colony fire that is not at the hall and is not the test pit is
                // emptied. This leaves only the hall's fires and the test pit burning for the
                // evening dance.
                foreach (var place in ColonyPlaces.Fires(colony))
                    if (place != null && place.Valid && !place.AtHall && place.Fire != fireplace) SetFuel(place.Fire, 0f);
                Log.Event("vc_pastimetest: a Longhouse for the evening: "
                    + (longBuild != null && longBuild.IsBuilt ? "built" : "none"));
                foreach (var settler in settlers) PastimeTest.Routine(settler).ForceForTest(Leisure.Stroll);
                yield return new WaitForSeconds(1.5f);
                // Check 6 in three stages. At midday settler 0 must reach the pole and show the
                // dance pose within 45 s. At evening (0.72) the dance must stop within 3 s. The
                // evening-dance counter must then rise within 60 s, and at night (0) every settler
                // must drop their pastime within 30 s and none may still hold the dance pose.
                var dancer = settlers[0];
                var dancerPose = dancer.GetComponent<SettlerPose>();
                PastimeTest.Routine(dancer).ForceForTest(Pastime.PoleDance);
                bool danced = false;
                for (float waited = 0f; waited < 45f && !danced; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    danced = PastimeTest.Routine(dancer).CurrentPastime == Pastime.PoleDance
                        && PastimeTest.Routine(dancer).Arrived && dancerPose.Current == SettlerPose.Kind.Dance;
                }
                // The counter is read before the evening starts, so firedAtFire counts only the
                // dances after it.
                int evenings = FreeTimeRoutine.EveningDancesForTest;
                EnvMan.instance.m_debugTime = 0.72f;
                bool gaveOut = false;
                for (float waited = 0f; danced && waited < 3f && !gaveOut; waited += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    gaveOut = PastimeTest.Routine(dancer).CurrentPastime == Pastime.None
                        && dancerPose.Current != SettlerPose.Kind.Dance;
                }
                FreeTimeRoutine.EveningDanceForTest = true;
                for (float waited = 0f; waited < 60f && FreeTimeRoutine.EveningDancesForTest == evenings; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                int firedAtFire = FreeTimeRoutine.EveningDancesForTest - evenings;
                FreeTimeRoutine.EveningDanceForTest = false;
                EnvMan.instance.m_debugTime = 0f;
                bool calmed = false;
                for (float waited = 0f; waited < 30f && !calmed; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    calmed = settlers.All(x => x == null || PastimeTest.Routine(x).CurrentPastime == Pastime.None);
                }
                // The pose is checked once after the wait, so someone who has left their pastime
                // but is still in the dance pose fails the check.
                calmed = calmed && settlers.All(x => x == null || x.GetComponent<SettlerPose>().Current != SettlerPose.Kind.Dance);
                Check(6, $"The evening stops a pastime at once ({dancer.CitizenName} dancing round the pole {danced}, stopped within 3 s {gaveOut}), "
                    + $"some dance at the fire in the evening ({firedAtFire}), and at night everyone stops "
                    + "(" + string.Join(", ", settlers.Where(x => x != null).Select(x => x.CitizenName + " " + PastimeTest.Routine(x).CurrentPastime
                    + "/" + x.GetComponent<SettlerPose>().Current)) + ")",
                    danced && gaveOut && firedAtFire > 0 && calmed);
                EnvMan.instance.m_debugTime = 0.5f;
            }
            finally
            {
                // Runs after the last check and after either early exit. It clears the test flags
                // and the forced time and weather, restores the four settings, clears monsters
                // again, removes every spawned or placed object and reports the totals.
                FreeTimeRoutine.EveningDanceForTest = false;
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
                ColonyConfig.FreeTime.Value = freeTime;
                ColonyConfig.Pastimes.Value = pastimes;
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                ColonyConfig.Mood.Value = mood;
                DevHelpers.ClearMonsters(centre, 60f, true);
                foreach (var go in made.Where(g => g != null)) Remove(go);
                Log.Event($"vc_pastimetest: done — {s_pass} passed, {s_fail} failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    $"vc_pastimetest: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
