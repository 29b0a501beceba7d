/*
 * Runs on the world's host as a frame clock that, about once a minute, reads every Town Hall camp
 * and every settler's saved copy over several frames and decides, per settler, whether to wait out
 * the grace time, set out for another camp of their owner, stay, or be moved to their camp's edge
 * once their travel time is up. Take builds a Snapshot, ReadBuildings optionally adds every other
 * colony building, and Decide acts through routed calls or host writes. Static dictionaries carry
 * state between passes and the RPC handlers: who was sent where, when each colony was last seen
 * standing, settlers by id and the last camps. A Harmony postfix on Game.Start clears that state
 * and registers the handlers for send-aways, arrivals, edge spots, look-soon pokes and Town Hall
 * questions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    /// <summary>
    /// Its Update drives the timed passes; everything else is static, so the RPC handlers, the
    /// tests and the running instance share one set of state.
    /// </summary>
    internal sealed class LeftBehindWatch : MonoBehaviour
    {
        // Send-a-settler-away: the host forgets the settler and hands over what they carried
        internal const string RpcSendAwayHost = "vc_SendAwayHost";
        /// <summary>
        /// Sent by the computer that runs a settler once they have left; OnLeftHost then completes
        /// the pending send-away.
        /// </summary>
        internal const string RpcLeftHost = "vc_LeftHost";
        /// <summary>
        /// A settler's computer reports an arrival on foot; OnArrivedHost writes the camp's saga
        /// line once per settler and colony.
        /// </summary>
        internal const string RpcArrivedHost = "vc_LeftBehindArrived";
        /// <summary>
        /// A settler's computer asks where they land at the edge; OnMoveHost answers with message
        /// kind 2 on vc_LeftBehind.
        /// </summary>
        internal const string RpcMoveHost = "vc_LeftBehindMove";
        /// <summary>
        /// Host to one peer: how many settlers set out for that owner plus one name, shown as a
        /// centre message.
        /// </summary>
        internal const string RpcNews = "vc_LeftBehindNews";
        /// <summary>
        /// Handled on the host only, where it raises s_lookSoon so the next pass starts within
        /// LookSoonSeconds.
        /// </summary>
        internal const string RpcLookSoon = "vc_LeftBehindLookSoon";
        internal const string RpcComingAsk = "vc_LeftBehindComingAsk";  // Town Hall page open: who is on the way to this camp?
        internal const string RpcComing = "vc_LeftBehindComing";        // their names, for the Town Hall page
        // One-off: the next host pass comes in this many seconds
        private const float LookSoonSeconds = 2f;
        /// <summary>
        /// When false, Active keeps passes off in test worlds unless the environment switch is on;
        /// Register sets it back to false for each world.
        /// </summary>
        internal static bool OnInTestWorlds;
        // test only: the settlers a test looks at (null: everyone)
        internal static HashSet<string> OnlyForTest;
        /// <summary>
        /// Running tallies of what passes did; Register does not reset them, so they count over the
        /// whole session, and LookNow reports the change in SetOutCount over one pass.
        /// </summary>
        internal static int SetOutCount, MovedCount, StaysCount, ArrivedOnFootCount;
        // the "stays" line is written once per settler:
        private static readonly HashSet<string> s_toldStays = new HashSet<string>();
        // settlers whose computer was told to set out, and where to:
        private static readonly Dictionary<string, Sent> s_sent = new Dictionary<string, Sent>();
        /// <summary>
        /// Citizen id to the colony id their arrival was last announced for; Arrived skips a repeat
        /// for the same colony but announces again for a different one.
        /// </summary>
        private static readonly Dictionary<string, string> s_arrivalTold = new Dictionary<string, string>();
        // the settlers' saved copies by citizen id, from the last pass:
        private static readonly Dictionary<string, ZDO> s_byId = new Dictionary<string, ZDO>();
        // the camps from the last pass:
        private static List<Camp> s_camps = new List<Camp>();
        // when each colony was last seen standing, in game seconds:
        private static readonly Dictionary<string, double> s_lastStanding = new Dictionary<string, double>();
        // send-aways waiting for the word of the computer that runs the settler:
        private static readonly Dictionary<string, Pending> s_pending = new Dictionary<string, Pending>();
        /// <summary>
        /// Exposes the countdown to the next pass, in real seconds, so a test can read or shorten
        /// it.
        /// </summary>
        internal static float ClockForTest { get { return s_next; } set { s_next = value; } }

        /// <summary>
        /// What the host told a running settler: the target colony, the target camp's id and the
        /// game time of the order, which LeftBehind.SendAgain later compares with now.
        /// </summary>
        private sealed class Sent { public string Colony; public ZDOID Camp; public double At; }
        /// <summary>
        /// Pairs a camp's saved copy with the facts Take reads from it once, so a pass works from
        /// one consistent reading.
        /// </summary>
        private sealed class Camp { public ZDO Zdo; public CampFacts Facts; }
        /// <summary>
        /// A settler's saved copy with its record decoded once per pass.
        /// </summary>
        private sealed class Settler { public ZDO Zdo; public CitizenRecord Record; }
        /// <summary>
        /// Everything one pass read; Decide, NeedsBuildings and SettlersOf all work from it rather
        /// than from live data.
        /// </summary>
        private sealed class Snapshot { public List<Camp> Camps; public List<Settler> Settlers; }
        // the buildings of all colonies, read when needed:
        private static Buildings s_buildings;
        /// <summary>
        /// The result of ReadBuildings; it survives across passes in s_buildings and is reread only
        /// when NeedsBuildings finds it too old for what a pass needs.
        /// </summary>
        private sealed class Buildings
        {
            /// <summary>
            /// Stamped with Now when read; NeedsBuildings compares Now minus this with 60 and with
            /// BuildingsKeepSeconds.
            /// </summary>
            public double ReadAt;                                           // game seconds
            /// <summary>
            /// Keyed by the vc_colony_id of each hut; huts without a colony id are not listed here.
            /// </summary>
            public readonly Dictionary<string, HutMemory> Huts = new Dictionary<string, HutMemory>();   // per colony
            /// <summary>
            /// Position and creator id of every camp and hut, including creators of 0, which
            /// NearbyBuilder skips.
            /// </summary>
            public readonly List<KeyValuePair<Vector3, long>> Builders = new List<KeyValuePair<Vector3, long>>(); // where-who: the camps and the huts
        }
        /// <summary>
        /// What the huts of one colony say: their owners and the earliest time any of them saw the
        /// Town Hall lost.
        /// </summary>
        private sealed class HutMemory
        {
            /// <summary>
            /// Non-zero vc_colony_owner values of the colony's huts, one per hut, so the same owner
            /// may appear several times.
            /// </summary>
            public readonly List<long> Owners = new List<long>();
            /// <summary>
            /// Stays -1 until some hut's vc_hall_lost_at passes ColonyGrace.IsLost.
            /// </summary>
            public double LostAt = -1;   // the earliest a hut has seen its Town Hall lost
        }
        /// <summary>
        /// Counts down in real seconds by Time.deltaTime; Update sets it back to 60 whenever a pass
        /// is due.
        /// </summary>
        private static float s_next = 60;                                   // first look a minute in

        /// <summary>
        /// True while LookOverFrames runs, so Update never starts a second, overlapping pass and
        /// keeps a look-soon request waiting until the running one ends.
        /// </summary>
        private bool _looking;

        // the next host pass is to come soon:
        private static bool s_lookSoon;

        /// <summary>
        /// Runs on every computer but acts only on the host; the send-away timeouts are checked
        /// each frame before anything about passes.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }
            // Runs even while passes are off or one is running, so send-away askers still get
            // their try-again answer.
            TimeOutSendAways();
            // A look-soon request only shortens the countdown, never lengthens it: with 45 s left
            // it becomes Min(45, 2) = 2, with 1 s left it stays 1.
            if (s_lookSoon && !_looking)
            {
                s_lookSoon = false;
                s_next = Mathf.Min(s_next, LookSoonSeconds);
            }
            // The countdown keeps falling while a pass runs, so a pass that came due meanwhile
            // starts on the first frame after the running one ends.
            s_next -= Time.deltaTime;
            if (s_next > 0 || _looking)
            {
                return;
            }
            // Reset before Active is checked, so with passes off the check simply comes again a
            // minute later.
            s_next = 60;
            if (Active)
            {
                StartCoroutine(LookOverFrames());
            }
        }

        /// <summary>
        /// On in every world that is not a test world; in a test world only when a test or the
        /// environment switch turns it on.
        /// </summary>
        private static bool Active
        {
            // OnFromTheStart is read only when OnInTestWorlds is false, because || stops at the
            // first true value.
            get { return ZNet.instance != null && (OnInTestWorlds || OnFromTheStart || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())); }
        }

        // a test server turns it on from the start, from VC_TEST_LEFTBEHIND being set:
        private static bool? s_fromTheStart;
        private static bool s_toldFromTheStart;
        /// <summary>
        /// Reads the environment switch once per world and caches it; Register sets s_fromTheStart
        /// back to null and s_toldFromTheStart to false, so the next world reads it again and logs
        /// the line once more.
        /// </summary>
        private static bool OnFromTheStart
        {
            get
            {
                if (!s_fromTheStart.HasValue)
                {
                    s_fromTheStart = TestServerSwitch.IsOn(ZNet.instance.GetWorldName(), Environment.GetEnvironmentVariable("VC_TEST_LEFTBEHIND"));
                }
                if (s_fromTheStart.Value && !s_toldFromTheStart)
                {
                    s_toldFromTheStart = true;
                    Log.Event("vc_leftbehind: on from the start (VC_TEST_LEFTBEHIND, a test server)");
                }
                return s_fromTheStart.Value;
            }
        }

        // Which revision of the saved copy was written - for the log of a test world only:
        private static string Revisions(ZDO zdo)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                return "";
            }
            return string.Format(" [saved data rev {0}, owner rev {1}]", zdo.DataRevision, zdo.OwnerRevision);
        }

        /// <summary>
        /// Any computer may call this; only the host's handler acts on it, and Update then brings
        /// the next pass within two seconds once no pass is running.
        /// </summary>
        internal static void LookSoon()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcLookSoon);
            }
        }

        // ===================== knowing who is coming - the answer goes to whoever asked =====================

        internal static void AskComing(ZDOID camp)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcComingAsk, camp);
            }
        }

        /// <summary>
        /// Runs as a coroutine on Plugin.Instance and reads like a pass: camps and settlers over
        /// frames, the buildings when stale, then SettlersOf. The reply is a count followed by that
        /// many names, -1 standing for an unknown camp. Take and ReadBuildingsOverFrames replace
        /// s_byId, s_camps and s_buildings here as they do in a pass.
        /// </summary>
        private static IEnumerator AnswerComing(long asker, ZDOID campId)
        {
            // null when the camp is not known:
            List<string> coming = new List<string>();
            // With passes off, or when reading throws, coming stays the empty list and the asker
            // gets a count of 0, not -1.
            if (Active && ZDOMan.instance != null)
            {
                List<ZDO> camps = new List<ZDO>();
                List<ZDO> settlers = new List<ZDO>();
                yield return Read(BuildingTypes.TownHall.PrefabName, camps);
                yield return Read("vc_citizen", settlers);
                Snapshot snap = null;
                try { snap = Take(camps, settlers); } catch (Exception e) { Log.Warn("vc_leftbehind: who is coming to a new camp wasn't found (" + e.GetType().Name + ": " + e.Message + ")"); }
                if (snap != null && NeedsBuildings(snap))
                {
                    yield return ReadBuildingsOverFrames(snap);
                }
                try { if (snap != null) { coming = SettlersOf(campId, snap); } } catch (Exception e) { Log.Warn("vc_leftbehind: who is coming to a new camp wasn't found (" + e.GetType().Name + ": " + e.Message + ")"); }
            }
            if (ZRoutedRpc.instance == null)
            {
                yield break;
            }
            ZPackage reply = new ZPackage();
            // A null list from SettlersOf, meaning the camp is not among those read, goes out as
            // -1; the receiver turns that back into null.
            reply.Write(coming == null ? -1 : coming.Count);
            foreach (string name in coming ?? new List<string>())
            {
                reply.Write(name);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, RpcComing, campId, reply);
        }

        // The settlers whose owner is this camp's builder, and those the camp's roster has as missing:
        private static List<string> SettlersOf(ZDOID campId, Snapshot snap)
        {
            // A camp that is not in the snapshot, because it no longer exists or has no colony id,
            // gives null.
            int founded = snap.Camps.FindIndex(c => c.Zdo.m_uid == campId);
            if (founded < 0)
            {
                return null;
            }
            List<string> names = new List<string>();
            long returner = snap.Camps[founded].Facts.Builder;
            // A camp with no known creator matches nobody, so an empty list is returned.
            if (returner == 0)
            {
                return names;
            }
            List<CampFacts> facts = snap.Camps.Select(c => c.Facts).ToList();
            foreach (Settler s in snap.Settlers)
            {
                CitizenRecord r = s.Record;
                // Leaving settlers and settlers whose copy was removed since the read are not
                // counted.
                if (r.Leaving || !Exists(s.Zdo))
                {
                    continue;
                }
                // the builder of their own colony's camp, when it stands; otherwise their owner:
                CampFacts perched = r.HasColony ? facts.FirstOrDefault(c => c.ColonyId == r.ColonyId && c.Builder != 0) : null;
                long owner = perched != null ? perched.Builder : OwnerFor(s, facts);
                if (owner == returner)
                {
                    names.Add(r.Id);
                }
            }
            // Only camps of the same builder add their missing roster entries; the test filter
            // applies here, as Take already applied it to the settlers above.
            foreach (Camp c in snap.Camps)
            {
                if (c.Facts.Builder != returner)
                {
                    continue;
                }
                foreach (RosterEntry r in ColonyRoster.Decode(c.Zdo.GetString("vc_roster")).Entries)
                {
                    if (r.IsMissing && !names.Contains(r.CitizenId) && (OnlyForTest == null || OnlyForTest.Contains(r.CitizenId)))
                    {
                        names.Add(r.CitizenId);
                    }
                }
            }
            return names;
        }

        // ===================== test and dev =====================

        // the host's look, on the spot: the game's own scan, looped until it has read everything
        internal static string LookNow()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return "only the world's host looks for settlers left behind";
            }
            int before = SetOutCount;
            List<ZDO> camps = ReadNow(BuildingTypes.TownHall.PrefabName);
            List<ZDO> settlers = ReadNow("vc_citizen");
            Snapshot snap = Take(camps, settlers);
            if (NeedsBuildings(snap))
            {
                s_buildings = ReadBuildings(snap.Camps, BuildingTypes.All.Where(t => t.Id != "townhall").ToDictionary(t => t.PrefabName, t => ReadNow(t.PrefabName)));
            }
            Decide(snap);
            return string.Format("{0} set out", SetOutCount - before);
        }

        /// <summary>
        /// Loops the iterative scan within the same frame until it reports it has gone through
        /// everything.
        /// </summary>
        private static List<ZDO> ReadNow(string prefab)
        {
            List<ZDO> into = new List<ZDO>();
            int index = 0;
            // Each call adds the next batch to into and advances index; the empty body just
            // repeats until the call returns true.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref index)) { }
            return into;
        }

        // ===================== looking, across frames =====================

        // the game's scan, spread over frames
        private static IEnumerator Read(string prefab, List<ZDO> into)
        {
            int index = 0;
            while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, into, ref index)) { yield return null; }
        }

        /// <summary>
        /// A full pass spread over frames; both steps that can throw are caught, so _looking is
        /// always set back to false and Update can start the next pass.
        /// </summary>
        private IEnumerator LookOverFrames()
        {
            _looking = true;
            List<ZDO> camps = new List<ZDO>();
            List<ZDO> settlers = new List<ZDO>();
            yield return Read(BuildingTypes.TownHall.PrefabName, camps);
            yield return Read("vc_citizen", settlers);
            Snapshot snap = null;
            // If reading the snapshot throws, the warning is logged and this pass decides nothing.
            try { snap = Take(camps, settlers); } catch (Exception e) { Log.Warn("vc_leftbehind: a look failed (" + e.GetType().Name + ": " + e.Message + ")"); }
            if (snap != null && NeedsBuildings(snap))
            {
                yield return ReadBuildingsOverFrames(snap);
            }
            // ZNet is checked again because the world may have closed during the frames spent
            // reading.
            try { if (snap != null && ZNet.instance != null) { Decide(snap); } } catch (Exception e) { Log.Warn("vc_leftbehind: a look failed (" + e.GetType().Name + ": " + e.Message + ")"); }
            _looking = false;
        }

        /// <summary>
        /// Reads one building type at a time, each over frames; s_buildings is replaced only when
        /// all are read, so OwnerFor meanwhile still sees the previous set.
        /// </summary>
        private static IEnumerator ReadBuildingsOverFrames(Snapshot snap)
        {
            Dictionary<string, List<ZDO>> huts = new Dictionary<string, List<ZDO>>();
            foreach (BuildingType type in BuildingTypes.All.Where(t => t.Id != "townhall"))
            {
                List<ZDO> into = new List<ZDO>();
                yield return Read(type.PrefabName, into);
                huts[type.PrefabName] = into;
            }
            s_buildings = ReadBuildings(snap.Camps, huts);
        }

        // whether an item may go along through a portal; an item with no known prefab counts as teleportable:
        internal static bool ThroughPortal(string item)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                return true;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop == null || drop.m_itemData.m_shared.m_teleportable;
        }

        // ===================== game facts =====================

        internal static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; } }
        /// <summary>
        /// The game's day number at Now; 0 without EnvMan.
        /// </summary>
        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay(Now) : 0; } }
        /// <summary>
        /// Keeps only x and z; the height is dropped.
        /// </summary>
        private static GroundPoint Ground(Vector3 v) { return new GroundPoint(v.x, v.z); }

        /// <summary>
        /// A ZDO object can still be held after it was removed, so the manager is asked by id
        /// whether it is still in the world.
        /// </summary>
        private static bool Exists(ZDO zdo)
        {
            return zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo.m_uid) != null;
        }

        // whether the computer that owns the settler's saved copy has them loaded
        internal static bool RunBySomeone(ZDO zdo)
        {
            long home = zdo != null ? zdo.GetOwner() : 0;
            if (home == 0)
            {
                return false;
            }
            if (home == ZDOMan.GetSessionID())
            {
                return ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(home);
            return peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos());
        }

        /// <summary>
        /// Checks the host's own player and every ready peer's reference position. Decide and
        /// OnSendAwayHost leave an unrun settler alone when this is true, so the host writes copies
        /// only where no player's active area covers them.
        /// </summary>
        internal static bool SomeoneNear(Vector3 at)
        {
            if (Player.m_localPlayer != null && ZNetScene.InActiveArea(at, Player.m_localPlayer.transform.position))
            {
                return true;
            }
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p != null && p.IsReady() && ZNetScene.InActiveArea(at, p.GetRefPos()))
                {
                    return true;
                }
            }
            return false;
        }

        // how close any player is, for choosing a spot nobody sees:
        private static float NearestPlayer(GroundPoint p)
        {
            float best = float.MaxValue;
            if (Player.m_localPlayer != null)
            {
                best = Mathf.Min(best, Utils.DistanceXZ(Player.m_localPlayer.transform.position, new Vector3(p.X, 0, p.Z)));
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    best = Mathf.Min(best, Utils.DistanceXZ(peer.GetRefPos(), new Vector3(p.X, 0, p.Z)));
                }
            }
            return best;
        }

        // Writing a settler's copy as the host: the host owns the copy while it is written, and
        // hands the ownership back right after
        internal static void WriteAsHost(ZDO zdo, Action<ZDO> write)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            write(zdo);
            zdo.SetOwner(0);
        }

        // destroying a settler's copy as the host
        internal static void DestroyAsHost(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // ===================== reading =====================

        // Everything is read in full first
        private static Snapshot Take(List<ZDO> campZdos, List<ZDO> settlerZdos)
        {
            List<Camp> camps = new List<Camp>();
            foreach (ZDO c in campZdos)
            {
                string id = c.GetString("vc_colony_id");
                if (id.Length == 0 || !Exists(c))
                {
                    continue;
                }
                camps.Add(new Camp
                {
                    Zdo = c,
                    Facts = new CampFacts(id, c.GetLong(ZDOVars.s_creator, 0), Ground(c.GetPosition()), c.GetBool("vc_founded", false), c.GetFloat("vc_founded_at", -1))
                });
            }
            List<Settler> settlers = new List<Settler>();
            // Cleared before refilling, so a settler whose copy was removed drops out of the
            // lookup.
            s_byId.Clear();
            foreach (ZDO z in settlerZdos)
            {
                CitizenRecord r = RecordOf(z);
                if (r == null || r.Id.Length == 0)
                {
                    continue;
                }
                s_byId[r.Id] = z;
                // named only; during a test only the test's own:
                if (r.Name.Length != 0 && (OnlyForTest == null || OnlyForTest.Contains(r.Id)))
                {
                    settlers.Add(new Settler { Zdo = z, Record = r });
                }
            }
            s_camps = camps;
            return new Snapshot { Camps = camps, Settlers = settlers };
        }

        // the huts are read only when needed: for a left-behind settler whose colony is not yet
        // marked lost, or whose owner is not known
        private static bool NeedsBuildings(Snapshot snap)
        {
            List<CampFacts> facts = snap.Camps.Select(c => c.Facts).ToList();
            bool someBuilderUnknown = false, someLostNeedsHuts = false;
            foreach (Settler s in snap.Settlers)
            {
                CitizenRecord r = s.Record;
                if (r.Leaving || !LeftBehind.IsLeftBehind(r.ColonyId, facts))
                {
                    continue;
                }
                if (r.Owner == 0)
                {
                    someBuilderUnknown = true;
                }
                if (r.HasColony && !ColonyGrace.IsLost(r.HallLostAt))
                {
                    someLostNeedsHuts = true;
                }
            }
            double age = s_buildings != null ? Now - s_buildings.ReadAt : double.MaxValue;
            return (someLostNeedsHuts && age > 60) || (someBuilderUnknown && age > BuildingsKeepSeconds);
        }

        /// <summary>
        /// Game seconds, compared with Now minus ReadAt.
        /// </summary>
        private const double BuildingsKeepSeconds = 600;

        /// <summary>
        /// Collects the creator of every camp and hut for owner lookups, then per colony the huts'
        /// owners and the earliest lost time. Example: huts reporting 500 and then 300 as lost
        /// leave LostAt at 300, and a later 800 changes nothing.
        /// </summary>
        private static Buildings ReadBuildings(List<Camp> camps, Dictionary<string, List<ZDO>> huts)
        {
            Buildings result = new Buildings { ReadAt = Now };
            foreach (Camp c in camps)
            {
                result.Builders.Add(new KeyValuePair<Vector3, long>(c.Zdo.GetPosition(), c.Facts.Builder));
            }
            foreach (List<ZDO> list in huts.Values)
            {
                foreach (ZDO z in list)
                {
                    result.Builders.Add(new KeyValuePair<Vector3, long>(z.GetPosition(), z.GetLong(ZDOVars.s_creator, 0)));
                    string colony = z.GetString("vc_colony_id");
                    if (colony.Length == 0)
                    {
                        continue;
                    }
                    HutMemory memory;
                    if (!result.Huts.TryGetValue(colony, out memory))
                    {
                        result.Huts[colony] = memory = new HutMemory();
                    }
                    long owner = z.GetLong("vc_colony_owner", 0);
                    if (owner != 0)
                    {
                        memory.Owners.Add(owner);
                    }
                    double lost = z.GetFloat("vc_hall_lost_at", -1);
                    // A value is taken when it counts as lost and either none was taken yet or it
                    // is earlier than the one kept.
                    if (ColonyGrace.IsLost(lost) && (!ColonyGrace.IsLost(memory.LostAt) || lost < memory.LostAt))
                    {
                        memory.LostAt = lost;
                    }
                }
            }
            return result;
        }

        // the builder nearest to a spot, within 100 m:
        private static long NearbyBuilder(Buildings b, Vector3 at)
        {
            long best = 0;
            float bestDist = 100;
            foreach (KeyValuePair<Vector3, long> x in b.Builders)
            {
                float d = Utils.DistanceXZ(x.Key, at);
                if (x.Value != 0 && d <= bestDist)
                {
                    bestDist = d;
                    best = x.Value;
                }
            }
            return best;
        }

        // a settler's record from their saved copy; null when there is none:
        internal static CitizenRecord RecordOf(ZDO zdo)
        {
            string data = zdo != null ? zdo.GetString("vc_citizen") : "";
            return data.Length > 0 ? CitizenRecord.Decode(data) : null;
        }

        // the saved copy of the settler with a given id - from the last pass, or by looking:
        internal static ZDO SettlerZdo(string citizenId)
        {
            if (string.IsNullOrEmpty(citizenId) || ZDOMan.instance == null)
            {
                return null;
            }
            ZDO known;
            if (s_byId.TryGetValue(citizenId, out known) && Exists(known))
            {
                CitizenRecord known_record = RecordOf(known);
                if (known_record != null && known_record.Id == citizenId)
                {
                    return known;
                }
            }
            foreach (ZDO z in ReadNow("vc_citizen"))
            {
                string data = z.GetString("vc_citizen");
                if (data.Contains(citizenId) && CitizenRecord.Decode(data).Id == citizenId)
                {
                    return z;
                }
            }
            return null;
        }

        // the host's decisions
        // -------------------------------------------------------------------------------------
        private static void Decide(Snapshot snap)
        {
            List<Camp> camps = snap.Camps;
            List<CampFacts> facts = camps.Select(c => c.Facts).ToList();
            double now = Now;
            // every colony with a camp read now was standing now:
            foreach (CampFacts c in facts)
            {
                // Stamps every colony whose camp stands now; PlanFor later takes the last stamp as
                // a bound on when a colony was lost.
                s_lastStanding[c.ColonyId] = now;
            }

            // Owner and name of every settler this pass sent off, for the news after the loop.
            List<KeyValuePair<long, string>> arrivals = new List<KeyValuePair<long, string>>();
            foreach (Settler s in snap.Settlers)
            {
                ZDO zdo = s.Zdo;
                CitizenRecord r = s.Record;
                if (!Exists(zdo))
                {
                    continue;
                }
                bool runBySomeone = RunBySomeone(zdo);
                // a settler not run by anyone but with a player near is left alone:
                if (!runBySomeone && SomeoneNear(zdo.GetPosition()))
                {
                    continue;
                }
                // A leaving settler nobody runs is removed by the host; one that some computer
                // runs is left to that computer.
                if (r.Leaving)
                {
                    if (!runBySomeone)
                    {
                        DestroyAsHost(zdo);
                    }
                    continue;
                }

                bool leftBehind = LeftBehind.IsLeftBehind(r.ColonyId, facts);
                Sent sent;
                bool justSent = s_sent.TryGetValue(r.Id, out sent);
                // True when the camp they were sent to is among this pass's camps.
                bool arrivedAtThatOne = justSent && camps.Any(c => c.Zdo.m_uid == sent.Camp);
                // Sent and no longer left behind: the entry is dropped, and if they belong to a
                // colony other than the target, the target camp is told they are not coming. Sent,
                // still left behind, target standing and SendAgain false: skipped this pass.
                // Otherwise they are planned again below.
                if (justSent && (!leftBehind || (arrivedAtThatOne && !LeftBehind.SendAgain(sent.At, now))))
                {
                    if (leftBehind)
                    {
                        continue; // on the road to the camp they were sent to: leave them to it
                    }
                    s_sent.Remove(r.Id);
                    if (r.ColonyId != sent.Colony)
                    {
                        CampMail.NotComing(ZDOMan.instance.GetZDO(sent.Camp), r.Id);
                    }
                }

                // A settler who is not left behind is only moved, and only when their arrival time
                // is up and nobody runs them.
                if (!leftBehind)
                {
                    if (LeftBehind.TimeUp(r.Arrives, now) && !runBySomeone)
                    {
                        MoveToEdge(zdo, r, camps.First(c => c.Facts.ColonyId == r.ColonyId));
                    }
                    continue;
                }

                long owner;
                double lostAt;
                // owner and lostAt come out of PlanFor and are used by every branch below.
                SetOutPlan plan = PlanFor(s, facts, now, out owner, out lostAt);
                switch (plan.When)
                {
                    // Waiting out the grace time: marked lost once, after which later passes
                    // change nothing until the plan changes.
                    case SetOutWhen.WaitGrace:
                        if (ColonyGrace.IsLost(r.HallLostAt))
                        {
                            continue;
                        }
                        MarkLost(zdo, r, lostAt, runBySomeone);
                        continue;
                    // plan.Camp indexes camps, which has the same order as facts because facts was
                    // built from camps with Select.
                    case SetOutWhen.Now:
                        SetOut(zdo, r, camps[plan.Camp], owner, now, runBySomeone);
                        arrivals.Add(new KeyValuePair<long, string>(owner, r.Name));
                        continue;
                    // Covers both the case of nobody knowing whose they are and the case of no
                    // camp of their owner's; the colony is still marked lost, and the log line
                    // comes once per settler until the next world start clears s_toldStays.
                    default:
                        if (r.HasColony && !ColonyGrace.IsLost(r.HallLostAt))
                        {
                            MarkLost(zdo, r, lostAt, runBySomeone);
                        }
                        // said once per settler:
                        if (s_toldStays.Add(r.Id))
                        {
                            StaysCount++;
                            Log.Event("vc_leftbehind: " + r.Name + " stays (" + (plan.When == SetOutWhen.NoOwner ? "nobody knows whose they are" : "no camp of their owner's") + ")");
                        }
                        continue;
                }
            }
            // once per owner, for whatever the pass decided to send off:
            foreach (KeyValuePair<long, int> told in LeftBehind.News(arrivals.Select(n => n.Key)))
            {
                Tell(told.Key, told.Value, arrivals.First(n => n.Key == told.Key).Value);
            }
        }

        // ===================== decisions =====================

        private static long OwnerFor(Settler s, List<CampFacts> facts)
        {
            CitizenRecord r = s.Record;
            Buildings b = s_buildings;
            HutMemory found;
            HutMemory memory = r.HasColony && b != null && b.Huts.TryGetValue(r.ColonyId, out found) ? found : null;
            long nearbyBuilder = r.Owner == 0 && b != null ? NearbyBuilder(b, s.Zdo.GetPosition()) : 0;
            return LeftBehind.OwnerOf(r.Owner, memory != null ? memory.Owners : null, nearbyBuilder,
                b != null ? b.Builders.Select(x => x.Value) : facts.Select(c => c.Builder));
        }

        /// <summary>
        /// lostAt combines the settler's record, the huts' earliest lost time and when this host
        /// last saw the colony standing, with -1 where a source has nothing; the plan also gets the
        /// grace days setting and the length of a grace day.
        /// </summary>
        private static SetOutPlan PlanFor(Settler s, List<CampFacts> facts, double now, out long owner, out double lostAt)
        {
            ZDO zdo = s.Zdo;
            CitizenRecord r = s.Record;
            Buildings b = s_buildings;
            HutMemory found;
            HutMemory memory = r.HasColony && b != null && b.Huts.TryGetValue(r.ColonyId, out found) ? found : null;
            owner = OwnerFor(s, facts);
            // when the colony was lost: from the settler's record, the huts' record and when the
            // host last saw it standing:
            double watched;
            // watched is used only for a settler with a colony the host has seen standing since
            // the world started, otherwise -1.
            lostAt = LeftBehind.LostAt(r.HallLostAt, memory != null ? memory.LostAt : -1,
                r.HasColony && s_lastStanding.TryGetValue(r.ColonyId, out watched) ? watched : -1, now);
            return LeftBehind.Plan(owner, Ground(zdo.GetPosition()), facts, r.HasColony, lostAt, now,
                ColonyConfig.TownHallGraceDays.Value, ColonyBuilding.GraceDaySeconds);
        }

        // a settler run by some computer is told through a routed RPC; otherwise the host writes
        // their copy itself:
        private static void MarkLost(ZDO zdo, CitizenRecord r, double lostAt, bool run)
        {
            if (run)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(0); // mark the colony lost
                pkg.Write(r.ColonyId ?? "");
                pkg.Write(lostAt);
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "vc_LeftBehind", pkg);
                return;
            }
            r.HallLostAt = lostAt;
            WriteAsHost(zdo, z => z.Set("vc_citizen", r.Encode()));
            Log.Info(string.Format("vc_leftbehind: {0}'s camp was lost while nobody was near them; the grace days count from game time {1:0}", r.Name, lostAt));
        }

        /// <summary>
        /// The arrival time is Now plus LeftBehind.TravelSeconds for the XZ distance. A running
        /// settler gets message kind 1 and is remembered in s_sent; an unrun one has its record
        /// rewritten by the host. Either way the count, the log and the target camp's mail follow.
        /// </summary>
        private static void SetOut(ZDO zdo, CitizenRecord r, Camp camp, long owner, double now, bool run)
        {
            Vector3 from = zdo.GetPosition();
            Vector3 to = camp.Zdo.GetPosition();
            float distance = Utils.DistanceXZ(from, to);
            double arrives = now + LeftBehind.TravelSeconds(distance, ColonyBuilding.GraceDaySeconds);
            string home = r.ColonyId ?? "";
            // a settler run by some computer is told through a routed RPC; otherwise the host writes
            // their copy itself:
            if (run)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(home);
                pkg.Write(camp.Facts.ColonyId);
                pkg.Write(to);
                pkg.Write(arrives);
                pkg.Write(owner);
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "vc_LeftBehind", pkg);
                // Only orders to running settlers are remembered, so later passes leave them on
                // the road until SendAgain says otherwise.
                s_sent[r.Id] = new Sent { Colony = camp.Facts.ColonyId, Camp = camp.Zdo.m_uid, At = now };
            }
            else
            {
                // what may not go through a portal stays behind at the old camp, in a cairn
                CarryLoad carrying = CarryLoad.Deserialize(r.Carry);
                // r.Carry is rewritten from carrying after StaysBehind, so what carrying then
                // holds travels on; the cairn gets stays.
                CarryLoad stays = LeftBehind.StaysBehind(carrying, ThroughPortal);
                if (stays.Total > 0)
                {
                    r.Carry = carrying.Serialize();
                    SettlerCairn.RaiseLeft(from, r.Name, r.Job, stays, r.Byname);
                    Log.Event("vc_leftbehind: " + r.Name + " leaves " + stays.Serialize() + " at the old camp");
                }
                // Citizen.ToFloats(to) gives the record its form of the target position; Today is
                // the day number at Now.
                LeftBehind.SetOut(r, camp.Facts.ColonyId, Citizen.ToFloats(to), arrives, owner, Today);
                WriteAsHost(zdo, z => z.Set("vc_citizen", r.Encode()));
            }
            SetOutCount++;
            Log.Event(string.Format("vc_leftbehind: {0} sets out for colony {1} ({2:0} m, {3:0} s){4}", r.Name, camp.Facts.ColonyId, distance, arrives - now,
                run ? " on foot" : Revisions(zdo)));
            // the camp is told who is coming
            CampMail.Coming(camp.Zdo, r.Id, r.Name, Citizen.ToFloats(from), arrives);
        }

        /// <summary>
        /// Without a usable spot nothing is written, and the next pass tries again while the
        /// arrival time stays up.
        /// </summary>
        private static void MoveToEdge(ZDO zdo, CitizenRecord r, Camp camp)
        {
            Vector3? spot = EdgeSpot(zdo.GetPosition(), camp.Zdo.GetPosition());
            if (spot == null)
            {
                return;
            }
            LeftBehind.MovedToEdge(r);
            WriteAsHost(zdo, z =>
            {
                // the record first, the position last:
                z.Set("vc_citizen", r.Encode());
                z.SetPosition(spot.Value);
            });
            MovedCount++;
            Log.Event(string.Format("vc_leftbehind: {0} moved to the camp's edge at ({1:0}, {2:0})", r.Name, spot.Value.x, spot.Value.z));
            // Announced after the write, so the saga line and log come only for a settler who was
            // actually moved.
            Arrived(camp.Zdo, r.Id, r.Name);
        }

        // "X arrived" once per settler and colony:
        private static void Arrived(ZDO camp, string citizenId, string name)
        {
            string colony = camp.GetString("vc_colony_id");
            string told;
            if (s_arrivalTold.TryGetValue(citizenId, out told) && told == colony)
            {
                return;
            }
            s_arrivalTold[citizenId] = colony;
            Log.Event("vc_leftbehind: " + name + " arrived");
            CampMail.Saga(camp, "camefrom", name);
        }

        // a spot near the camp, out of sight of the players, above the water and with ground to stand on
        internal static Vector3? EdgeSpot(Vector3 from, Vector3 camp)
        {
            // Without ZoneSystem the water level is taken as 30.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            GroundPoint? p = LeftBehind.UnseenArrivalSpot(
                Ground(from),
                Ground(camp),
                point => Height(point.X, point.Z) > water + 0.5f && Stand(point) != null,
                NearestPlayer,
                35f,
                16);
            if (p == null)
            {
                return null;
            }
            // Stand is asked again for the chosen point, which the predicate already required to
            // give a value.
            Vector3 at = (Vector3)Stand(p.Value);
            at.y += 0.3f;
            return at;
        }

        // where a settler stands at a point: the ground height while the area is not loaded,
        // otherwise what ArrivalStand finds there
        private static Vector3? Stand(GroundPoint p)
        {
            Vector3 at = new Vector3(p.X, Height(p.X, p.Z), p.Z);
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(at))
            {
                return at;
            }
            return ArrivalStand.At(at);
        }

        // the ground height: from the loaded ground, otherwise from the world generator
        private static float Height(float x, float z)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 1000, z), out float y))
            {
                return y;
            }
            return WorldGenerator.instance == null ? 0 : WorldGenerator.instance.GetHeight(x, z);
        }

        // the news goes to the owner: shown here when the owner plays on this computer, or sent to
        // the peer whose character is theirs
        private static void Tell(long owner, int count, string name)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == owner)
            {
                ShowNews(count, name);
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // A peer's player id is read from its character's saved copy, so peers without a
                // character are skipped.
                ZDO character = peer != null && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0) == owner)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcNews, count, name ?? "");
                    return;
                }
            }
        }

        /// <summary>
        /// Exactly one settler gives the named message; two or more give the counted one; zero or
        /// less show nothing.
        /// </summary>
        private static void ShowNews(int count, string name)
        {
            if (Player.m_localPlayer == null || count <= 0)
            {
                return;
            }
            string text = count == 1
                ? SafeText.Format(Localization.instance.Localize("$vc_left_behind_coming_named"), name)
                : Words.Count("$vc_left_behind_coming", count);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        // the settler's computer asks where they land at the camp's edge; answered by the host only,
        // and only to the computer that owns the settler
        private static void OnMoveHost(long sender, string citizenId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZDO zdo;
            ZDO remembered;
            zdo = s_byId.TryGetValue(citizenId ?? "", out remembered) && Exists(remembered) ? remembered : null;
            CitizenRecord r = RecordOf(zdo);
            if (r == null || r.Id != citizenId || zdo.GetOwner() != sender || !LeftBehind.TimeUp(r.Arrives, Now))
            {
                return; // not known here, or the sender is not the settler's computer
            }
            Camp camp = s_camps.FirstOrDefault(c => c.Facts.ColonyId == r.ColonyId && Exists(c.Zdo));
            Vector3? spot = camp != null ? EdgeSpot(zdo.GetPosition(), camp.Zdo.GetPosition()) : null;
            if (spot == null)
            {
                return;
            }
            ZPackage reply = new ZPackage();
            // Kind 2 carries the colony id and the spot, sent to the asking computer on the
            // settler's ZDO.
            reply.Write(2); // the answer
            reply.Write(r.ColonyId);
            reply.Write(spot.Value);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, zdo.m_uid, "vc_LeftBehind", reply);
        }

        // a settler's computer says they arrived on foot: the host tells their camp
        private static void OnArrivedHost(long sender, string citizenId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZDO zdo = SettlerZdo(citizenId);
            CitizenRecord r = RecordOf(zdo);
            if (r == null || r.Id != citizenId || zdo.GetOwner() != sender || !r.HasColony)
            {
                return;
            }
            Camp camp = s_camps.FirstOrDefault(c => c.Facts.ColonyId == r.ColonyId && Exists(c.Zdo));
            ZDO place = camp != null
                ? camp.Zdo
                : ReadNow(BuildingTypes.TownHall.PrefabName).FirstOrDefault(z => z.GetString("vc_colony_id") == r.ColonyId);
            if (place != null)
            {
                Arrived(place, r.Id, r.Name);
            }
        }

        // a camp's computer asks to send a settler away: the computer that runs the settler is told
        // to let them leave; a settler nobody runs is removed by the host
        private static void OnSendAwayHost(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZDOID camp = pkg.ReadZDOID();
            string colony = pkg.ReadString();
            string citizenId = pkg.ReadString();
            long asker = pkg.ReadLong();
            ZDO zdo = ZDOMan.instance.GetZDO(camp);
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetString("vc_colony_id") != colony)
            {
                return; // not that camp, or not that computer
            }
            ZDO settlerZdo = SettlerZdo(citizenId);
            CitizenRecord record = RecordOf(settlerZdo);
            if (record == null || record.ColonyId != colony || record.Leaving)
            {
                Log.Event("vc_sendaway: " + ((record != null ? record.Name : null) ?? citizenId) + " refused (not found in the colony)");
                Answer(asker, camp, "$vc_send_away_none", record != null ? record.Name : "");
                return;
            }
            bool run = RunBySomeone(settlerZdo);
            // Both checks can change by the next try: the camp must be run by some computer, and
            // an unrun settler must have no player near.
            if (!RunBySomeone(zdo) || (!run && SomeoneNear(settlerZdo.GetPosition())))
            {
                Log.Event("vc_sendaway: " + record.Name + " refused (try again: the camp or the settler is changing hands; " + (RunBySomeone(zdo) ? string.Format("the settler's computer {0} isn't running them and a player is near", settlerZdo.GetOwner()) : string.Format("the camp's computer {0} isn't running it", zdo.GetOwner())) + ")");
                Answer(asker, camp, "$vc_send_away_try_again", record.Name);
                return;
            }
            // At is real time from Time.time, not game time, because TimeOutSendAways compares it
            // with Time.time.
            s_pending[citizenId] = new Pending { Camp = camp, Asker = asker, Colony = colony, Name = record.Name, At = Time.time };
            if (run)
            {
                ZPackage pending = new ZPackage();
                pending.Write(camp);
                ZRoutedRpc.instance.InvokeRoutedRPC(settlerZdo.GetOwner(), settlerZdo.m_uid, "vc_Leave", pending);
            }
            else
            {
                // A settler nobody runs is removed at once and completed here with their carried
                // load and the tools SendAwayRules.ToolsGoing picks from their gear.
                string load = record.Carry ?? "";
                string tools = SendAwayRules.ToolsGoing(record.Gear);
                DestroyAsHost(settlerZdo);
                Delivered(citizenId, record.Name, load, tools);
            }
        }

        /// <summary>
        /// The tools string is read only when bytes remain, so a package ending after the load
        /// gives an empty tools string.
        /// </summary>
        private static void OnLeftHost(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string citizenId = pkg.ReadString();
            string name = pkg.ReadString();
            string load = pkg.ReadString();
            string tools = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            ZDO zdo = SettlerZdo(citizenId);
            // Only the computer that owns the settler's copy can complete the send-away.
            if (zdo == null || zdo.GetOwner() != sender)
            {
                return;
            }
            Delivered(citizenId, name, load, tools);
        }

        // the send-away is complete: the camp's computer is told when it runs the camp; otherwise
        // the camp's mail is written and what they carried goes into a cairn by the Town Hall
        private static void Delivered(string citizenId, string name, string load, string tools)
        {
            Pending pending;
            if (!s_pending.TryGetValue(citizenId, out pending))
            {
                return;
            }
            s_pending.Remove(citizenId);
            ZDO zdo = ZDOMan.instance.GetZDO(pending.Camp);
            if (zdo != null && RunBySomeone(zdo))
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(citizenId);
                pkg.Write(name ?? "");
                pkg.Write(load ?? "");
                // an asker already answered is not answered again:
                pkg.Write(pending.Answered ? 0 : pending.Asker);
                pkg.Write(pending.Colony);
                pkg.Write(tools ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), pending.Camp, "vc_SentAway", pkg);
                return;
            }
            if (zdo != null)
            {
                CampMail.Gone(zdo, citizenId, name);
            }
            SettlerCairn cairn = zdo != null && (!string.IsNullOrEmpty(load) || !string.IsNullOrEmpty(tools))
                ? SettlerCairn.RaiseSentAway(zdo.GetPosition() + zdo.GetRotation() * Vector3.forward * 5, name, CarryLoad.Deserialize(load ?? ""), GearKit.Decode(tools))
                : null;
            Log.Warn(string.Format("vc_sendaway: {0} left colony {1}, but its camp isn't loaded on any computer now: what they carried ({2}) and their own tools ({3}) ", name, pending.Colony, load, GearKit.Decode(tools).Count)
                + (cairn != null ? "are in a cairn by its Town Hall" : "couldn't go into its chest"));
        }

        /// <summary>
        /// Iterates over a copy so entries can be removed inside the loop. A timed-out entry is
        /// answered once but kept, so a late completion still reaches the camp; after 300 real
        /// seconds it goes, so a send-away begun at 100 is gone by 410.
        /// </summary>
        private static void TimeOutSendAways()
        {
            if (s_pending.Count == 0)
            {
                return;
            }
            float now = Time.time;
            foreach (KeyValuePair<string, Pending> p in s_pending.ToList())
            {
                // no word from the computer that runs them: the asker is told to try again
                if (!p.Value.Answered && SendAwayRules.TimedOut(p.Value.At, now))
                {
                    p.Value.Answered = true;
                    Log.Event("vc_sendaway: " + p.Value.Name + " refused (no answer from the computer that runs them)");
                    Answer(p.Value.Asker, p.Value.Camp, "$vc_send_away_try_again", p.Value.Name);
                }
                if (now - p.Value.At > 300)
                {
                    s_pending.Remove(p.Key);
                }
            }
        }

        /// <summary>
        /// Addressed to the asking peer on the camp's ZDO id, with the localisation token and the
        /// settler's name.
        /// </summary>
        private static void Answer(long asker, ZDOID camp, string token, string name)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, camp, "vc_BringBackResult", token, name ?? "");
        }

        // whether a call came from the world's host
        internal static bool FromHost(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            if (ZNet.instance.IsServer())
            {
                return sender == ZDOMan.GetSessionID();
            }
            ZNetPeer host = ZNet.instance.GetServerPeer();
            return host != null && host.m_uid == sender;
        }

        // test only: every settler on their way arrives within the next five seconds - through the
        // running settler where someone runs them, or written in their saved copy where nobody does:
        internal static int HurryForTest()
        {
            int n = 0;
            foreach (ZDO z in ReadNow("vc_citizen"))
            {
                CitizenRecord r = RecordOf(z);
                if (r != null && LeftBehind.OnTheWay(r.Arrives) && (OnlyForTest == null || OnlyForTest.Contains(r.Id)))
                {
                    r.Arrives = Now + 5;
                    if (RunBySomeone(z))
                    {
                        Citizen r_citizen = Citizen.All.FirstOrDefault(c => c != null && c.Id == r.Id);
                        if (r_citizen != null)
                        {
                            r_citizen.HurryForTest(r.Arrives);
                        }
                    }
                    else
                    {
                        WriteAsHost(z, z_copy => z_copy.Set("vc_citizen", r.Encode()));
                    }
                    n++;
                }
            }
            return n;
        }

        // a send-away waiting for its answer:
        private sealed class Pending
        {
            public ZDOID Camp;
            public long Asker;
            public string Colony;
            public string Name;
            public float At;
            /// <summary>
            /// Set when the asker has been told to try again after a timeout.
            /// </summary>
            public bool Answered;
        }

        /// <summary>
        /// A postfix on Game.Start: every new world begins with the static state cleared and the
        /// handlers registered on that world's ZRoutedRpc.
        /// </summary>
        [HarmonyPatch]
        private static class RegisterRpcs
        {
            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void Register()
            {
                OnInTestWorlds = false;
                OnlyForTest = null;
                // the environment is read again for the next world:
                s_fromTheStart = null;
                s_toldFromTheStart = false;
                // The dev command's take-over switch is cleared along with this class's own state.
                DevTools.LeftBehindCommand.TakeOversOn = false;
                s_toldStays.Clear();
                s_pending.Clear();
                s_lastStanding.Clear();
                s_sent.Clear();
                s_arrivalTold.Clear();
                s_byId.Clear();
                s_camps = new List<Camp>();
                s_buildings = null;
                s_next = 60;
                s_lookSoon = false;
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }
                // send-a-settler-away
                ZRoutedRpc.instance.Register<ZPackage>(RpcSendAwayHost, OnSendAwayHost);
                ZRoutedRpc.instance.Register<ZPackage>(RpcLeftHost, OnLeftHost);
                ZRoutedRpc.instance.Register<string>(RpcArrivedHost, OnArrivedHost);
                ZRoutedRpc.instance.Register<string>(RpcMoveHost, OnMoveHost);
                // Only the host acts; other computers ignore the poke.
                ZRoutedRpc.instance.Register(RpcLookSoon, (long sender) => { if (ZNet.instance != null && ZNet.instance.IsServer()) { s_lookSoon = true; } });
                // who is coming to a camp: asked by whoever's Town Hall page is open, answered
                // by the host:
                ZRoutedRpc.instance.Register<ZDOID>(RpcComingAsk, (long sender, ZDOID camp) =>
                {
                    // Started on Plugin.Instance because this handler is static and holds no
                    // LeftBehindWatch to run a coroutine on.
                    if (ZNet.instance != null && ZNet.instance.IsServer() && Plugin.Instance != null)
                    {
                        Plugin.Instance.StartCoroutine(AnswerComing(sender, camp));
                    }
                });
                ZRoutedRpc.instance.Register<ZDOID, ZPackage>(RpcComing, (long sender, ZDOID camp, ZPackage pkg) =>
                {
                    // only the host's answer counts:
                    if (!FromHost(sender))
                    {
                        return;
                    }
                    int n = pkg.ReadInt();
                    // A negative count stands for an unknown camp and becomes null; the loop then
                    // reads nothing.
                    List<string> names = n < 0 ? null : new List<string>();
                    for (int i = 0; i < n; i++)
                    {
                        names.Add(pkg.ReadString());
                    }
                    TownHallModule.ComingAnswered(camp, names);
                });
                // News is shown only when the host sent it.
                ZRoutedRpc.instance.Register<int, string>(RpcNews, (long sender, int count, string name) => { if (FromHost(sender)) { ShowNews(count, name); } });
            }
        }
    }
}
