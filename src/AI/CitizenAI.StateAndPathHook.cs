/*
 * Holds a settler's routine, refuge, job, fight and mood state, and hooks the base game's path
 * search. After each fresh path search it first mends tile loops and then bends the path round
 * fires. For tests it reports how long the two legs of a route are when it is split at each tile
 * crossing. After a victory it makes a standing settler near the returning hero cheer once per
 * homecoming, then keeps the settler idle while the gesture plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.AI
{
    public partial class CitizenAI : BaseAI
    {
        readonly JoblessRoutine _jobless = new JoblessRoutine();
        readonly MealTime _meals = new MealTime();
        private ErrorBackoff _errors = new ErrorBackoff();
        private string _refugeId = "";
        private string _refugeHome = "";
        private float _refugeChosenAt = float.NegativeInfinity;
        private readonly RefugeProgress _refuge = new RefugeProgress();
        private readonly Unstuck _unstuck = new Unstuck();
        private readonly LegWatch _legWatch = new LegWatch();
        private string _legWhy = "";
        private readonly List<FireRing> _legFires = new List<FireRing>();
        private double _hitWeighed = double.NegativeInfinity;
        private readonly TrappedWatch _trapped = new TrappedWatch();
        private TargetBlacklist _badRefuges = new TargetBlacklist(300.0);
        private readonly GoneTracker _colonyGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));
        private readonly GoneTracker _workplaceGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));
        private readonly GoneTracker _homeGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));
        private string _jobPlace = "";
        private string _jobKind = "";
        private readonly FleeTracker _flee = new FleeTracker();
        private string _threatName = "";
        private float _shelterChosenAt = -1000f;
        private int _noBedDay = -1;
        private readonly DayCount _letGoes = new DayCount();
        private float _takeOverWaitSince = -1f;
        private float _seatSeenAt = -1f;
        private readonly FinishingClock _finishing = new FinishingClock();
        private readonly RepairErrand _repair = new RepairErrand();
        private float _jobTickedAt = float.NegativeInfinity;
        private string _tracedLast = "";
        private float _tracedAt = float.NegativeInfinity;

        /// <summary>
        /// Builds at most 8 entries of the form "i (x, z): a + b". The cut point comes from
        /// TileLoops.SplitPoint over the shared s_loopPoints list at index i with fraction 0.5.
        /// Returns "none" when no path point enters a new tile.
        /// </summary>
        private string CrossingsForTest(Pathfinding map, List<Vector3> path)
        {
            var all = new List<string>();
            var one = new List<Vector3>();
            var two = new List<Vector3>();
            float tile = map.m_tileSize;
            // The first and last points are never tested as crossings. The loop stops early once 8
            // entries are collected.
            for (int i = 1; i < path.Count - 1 && all.Count < 8; i++)
            {
                // A point counts as a crossing only if its x or z tile index differs from the
                // previous point's.
                if (TileLoops.Tile(path[i].x, tile) == TileLoops.Tile(path[i - 1].x, tile)
                    && TileLoops.Tile(path[i].z, tile) == TileLoops.Tile(path[i - 1].z, tile))
                    continue;
                var cut = VikingColonies.Construction.CoreVectors.U(TileLoops.SplitPoint(s_loopPoints, i, 0.5f));
                // Each leg reports "none" when the search fails or yields no points; the one and
                // two lists are reused for every crossing.
                bool onFirst = map.GetPath(path[0], cut, one, m_pathAgentType, false, true, false) && one.Count > 0;
                bool onSecond = map.GetPath(cut, path[path.Count - 1], two, m_pathAgentType, false, true, false) && two.Count > 0;
                all.Add($"{i} ({path[i].x:0.0}, {path[i].z:0.0}): {(onFirst ? WayLength(path[0], one).ToString("0.0") : "none")} + {(onSecond ? WayLength(cut, two).ToString("0.0") : "none")}");
            }
            return all.Count > 0 ? string.Join(", ", all) : "none";
        }

        /// <summary>
        /// Sums horizontal distances from the start through each point in turn, ignoring height; an
        /// empty path gives 0. Example: from (0,0,0) through (3,0,4) then (3,5,4) gives 5 + 0 = 5.
        /// </summary>
        private static float WayLength(Vector3 from, List<Vector3> path)
        {
            float total = 0f;
            Vector3 last = from;
            foreach (var point in path)
            {
                total += Utils.DistanceXZ(last, point);
                last = point;
            }
            return total;
        }

        private static readonly List<Character> s_nearby = new List<Character>();

        /// <summary>
        /// Field accessors reach private BaseAI fields, so this class can read and write the path
        /// and the search bookkeeping.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> s_path =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, float> s_lastFindPathTime =
            AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> s_lastFindPathTarget =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
        /// <summary>
        /// Static scratch lists and arrays are shared by every settler instance rather than held
        /// per settler.
        /// </summary>
        private static readonly List<Vector3> s_way = new List<Vector3>();
        /// <summary>
        /// Per-work profiling tables keep a running total, a call count and a worst single value
        /// under the same work name key.
        /// </summary>
        internal static readonly Dictionary<string, long> ProfileByWork = new Dictionary<string, long>();
        internal static readonly Dictionary<string, int> ProfileCallsByWork = new Dictionary<string, int>();
        internal static readonly Dictionary<string, long> ProfileWorstByWork = new Dictionary<string, long>();

        [HarmonyPatch]
        private static class FireWaysHook
        {
            [HarmonyPatch(typeof(BaseAI), "FindPath")]
            [HarmonyPostfix]
            private static void RoundFires(BaseAI __instance, Vector3 target, bool __result)
            {
                // Acts only for settlers whose search succeeded and whose recorded find-path time
                // equals the current Time.time. A call that did not stamp a new search in this
                // frame is left unchanged.
                if (!__result || !(__instance is CitizenAI settler)
                    || s_lastFindPathTime(settler) != Time.time)
                    return;
                // Tile loops are mended before the fire bend, so the fire bend works on the mended
                // path.
                settler.MendTileLoop(target);
                FireLooksForTest++;
                settler.BendRoundFires(target);
            }
        }
        private static readonly float[] s_freeSpotRings = { 3f, 4.5f, 6f, 8f };
        private string _noSpotWhy = "";
        internal float LastWalkAt { get; private set; } = float.NegativeInfinity;
        private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private float _onRoofSince = -1f;
        private float _burningSince = -1f;
        private readonly WalkInWatch _walkIn = new WalkInWatch();
        private readonly MoodTracker _mood = new MoodTracker();
        private static readonly Collider[] s_around = new Collider[16];
        private static readonly List<Vector3> s_wayCheck = new List<Vector3>();
        private static readonly RaycastHit[] s_furnitureHits = new RaycastHit[16];

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem =
            RightItemRef();
        private float _lastWallNote = float.NegativeInfinity;
        private float _lastBlowAt = float.NegativeInfinity;
        private static readonly List<FireSpot> s_fires = new List<FireSpot>();
        private double _fightEndedAt = double.NegativeInfinity;

        private readonly StandGround _standGround = new StandGround();
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private readonly TargetBlacklist _fightGivenUp = new TargetBlacklist(60.0);
        /// <summary>
        /// The float.MaxValue x component marks that no target has been handled yet, so the first
        /// real target never matches it.
        /// </summary>
        private Vector3 _fireWayToldFor = new Vector3(float.MaxValue, 0f, 0f);
        private float _leavingSince = -1f;
        private static readonly List<Vec3> s_loopPoints = new List<Vec3>();
        private static readonly List<Vector3> s_firstLeg = new List<Vector3>();
        private static readonly List<Vector3> s_secondLeg = new List<Vector3>();
        private static readonly List<Vector3> s_leftFirstLeg = new List<Vector3>();
        private static readonly List<Vector3> s_leftSecondLeg = new List<Vector3>();
        private float _eveningSeenAt = -1f;
        private float _daySeenAt = -1f;
        private float _raidOverAt = -1f;
        /// <summary>
        /// NaN compares unequal to every value, including itself, so no time can ever match this
        /// starting value.
        /// </summary>
        private double _notedAt = double.NaN;
        private Vector3 _tileLoopToldFor = new Vector3(float.MaxValue, 0f, 0f);
        private float _tileLoopKeptAt = -1f;
        private float _tileLoopTriedAt = -1f;
        /// <summary>
        /// -1 can never match a real homecoming, because HomeTime values at or below zero are
        /// rejected before any cheer.
        /// </summary>
        private double _cheeredFor = -1.0;

        private bool CheerHero()
        {
            float now = Time.time;
            // While a cheer is held and the settler is not fighting, the settler stays idle and
            // the rest of its routine is skipped. A fight ends the hold at once.
            if (now < _cheerHoldUntil && !Fighting)
            {
                Idle();
                return true;
            }
            // The victory state is looked up at most once every 0.5 seconds.
            if (now < _cheerLookAt) return false;
            _cheerLookAt = now + 0.5f;
            VictoryState mine = TownHallModule.VictoryOf(_citizen.ColonyId);
            // Cheers only while the colony's victory is in the Home phase with a positive
            // HomeTime. The settler must not have cheered for this HomeTime already.
            if (mine == null || mine.Phase != VictoryPhase.Home || mine.HomeTime <= 0.0 || _cheeredFor == mine.HomeTime)
                return false;
            // Each settler's window starts after its own per-id delay and lasts 5 seconds.
            // Example: HomeTime 100, delay 1.2 and world time 102 give 0.8, so the settler cheers.
            // At world time 106.5 the value is 5.3, so it does not.
            double after = TownHallModule.WorldNow - mine.HomeTime - Victory.CheerDelay(_citizen.Id);
            if (after < 0.0 || after > 5.0) return false;
            SettlerPose pose = _citizen.GetComponent<SettlerPose>();
            if (pose == null || pose.Current != SettlerPose.Kind.None || Fighting) return false;
            Player hero = TownHallModule.HeroOf(mine);
            // The hero must be within LegReach of the settler.
            if (hero == null || Vector3.Distance(hero.transform.position, _citizen.transform.position) > LegReach)
                return false;
            // HomeTime is recorded before the gesture, so the same homecoming never triggers a
            // second cheer.
            _cheeredFor = mine.HomeTime;
            Idle();
            Face(hero.transform.position);
            pose.Gesture("emote_cheer");
            // This hold keeps the settler idle for 2.5 seconds through the first branch above.
            _cheerHoldUntil = now + 2.5f;
            CheersForTest++;
            Log.Event("victory: " + _citizen.CitizenName + " cheers");
            return true;
        }
    }
}
