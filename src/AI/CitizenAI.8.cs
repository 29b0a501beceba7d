/*
 * Runs one settler's behaviour on top of the game's BaseAI. UpdateAI wraps Tick in error handling
 * and optional profiling. Tick runs the base AI, reloads state when control is regained and runs
 * timed checks (clothes, rescues, membership, meals, healing, monsters). It then picks one
 * activity by priority: fighting, sheltering, test walk, making way, error pause, breakfast,
 * evening, night shelter, and otherwise the job brain or jobless routine. GoTo and WalkLeg add
 * door handling, wall checks, straight legs and hop or sidestep recovery to the pathfinder, and
 * rescues teleport through PlaceAt to spots found by FreeSpotNear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.AI
{
    /// <summary>
    /// Tick calls base.UpdateAI first and only goes on when it returns true. The reflected field
    /// refs below read and reset the base's path and fall state.
    /// </summary>
    public class CitizenAI : BaseAI
    {
        /// <summary>
        /// Counted down by _checkTimer with each tick's dt, so CheckMembership runs about every 2
        /// s. The three GoneTrackers are built from this same 2 s rate.
        /// </summary>
        private const float MembershipCheckSeconds = 2f;
        /// <summary>
        /// UpdateThreat runs at least this often. StandUp.LookAgainNow can force an earlier scan
        /// while a fight is on.
        /// </summary>
        private const float ThreatCheckSeconds = 0.5f;
        /// <summary>
        /// Flee stops within this many metres of the chosen shelter point.
        /// </summary>
        private const float ShelterStopDistance = 4f;
        /// <summary>
        /// Stop distance for the refuge spot in GoIndoors. GoTo also hands it to PathTo instead of
        /// the normal stop distance when a wall stands between settler and goal.
        /// </summary>
        private const float IndoorStopDistance = 0.8f;
        /// <summary>
        /// GoIndoors calls ChooseRefuge again once this long has passed since the last choice.
        /// ChooseRefuge changes nothing when it picks the same id again.
        /// </summary>
        private const float RefugeRecheckSeconds = 5f;
        /// <summary>
        /// Inside a refuge they keep stepping toward the spot for up to 2 s, until they are within
        /// this distance, and then stand idle.
        /// </summary>
        private const float SettleDistance = 0.3f;
        /// <summary>
        /// While the game's path falls short of the goal, GoTo looks for a door at this interval.
        /// </summary>
        private const float WayCheckSeconds = 2f;
        /// <summary>
        /// Delay before the next door look when a look didn't take over the walk.
        /// </summary>
        private const float EarlyLookAgainSeconds = 6f;
        /// <summary>
        /// WithinRefuge returns its cached answer until this much time has passed since its last
        /// footprint and wall test.
        /// </summary>
        private const float WithinCheckSeconds = 1f;
        /// <summary>
        /// The burning, roof, wedged and boxed-in rescue checks run at most this often.
        /// </summary>
        private const float TrappedCheckSeconds = 2f;
        /// <summary>
        /// Used both as a height (capsule bottom, and WallBetween's linecast height) and as the
        /// capsule radius in StandsFree and FreeSpotNear.
        /// </summary>
        private const float KneeHeight = 0.4f;
        /// <summary>
        /// At this interval DressedRight is asked, and clothes are reapplied when it says no.
        /// </summary>
        private const float ClothesCheckSeconds = 5f;
        /// <summary>
        /// When no free spot is found by the hall, or TrappedWatch declines to move them, the next
        /// boxed-in check waits this long instead of 2 s.
        /// </summary>
        private const float TrappedBackOffSeconds = 10f;
        /// <summary>
        /// Troubles mentions walking or wanting without progress only once it has lasted at least
        /// this long.
        /// </summary>
        private const double StuckReportSeconds = 10d;
        /// <summary>
        /// Longer straight legs are never tried: StraightClear returns false for them.
        /// </summary>
        private const float LegReach = 30f;
        /// <summary>
        /// Radius of the swept capsule in StraightClear and of the clearance capsule in HutTakes.
        /// </summary>
        private const float LegRadius = 0.35f;
        /// <summary>
        /// Top of the height swept by the straight-leg capsule.
        /// </summary>
        private const float LegTop = 1.8f;
        private const float LegStep = 0.5f;
        /// <summary>
        /// The settler must stand within this distance of terrain height for a straight leg. The
        /// aim point is allowed 0.5 m.
        /// </summary>
        private const float LegOnGround = 0.3f;

        /// <summary>
        /// Static, so it affects every settler. RaidAtColony then reports a raid for anyone with a
        /// colony, without looking at the real event.
        /// </summary>
        internal static bool RaidForTest;
        /// <summary>
        /// Makes IndoorRules treat this settler as fleeing, as long as they belong to a colony.
        /// </summary>
        internal bool AttackForTest;
        /// <summary>
        /// ProfiledTick times and tallies ticks only while this is on. Otherwise it calls Tick
        /// directly.
        /// </summary>
        internal static bool Profiling;
        /// <summary>
        /// Totals and worst single tick are in Stopwatch timestamp units and summed across every
        /// settler.
        /// </summary>
        internal static long ProfileTicks;
        internal static int ProfileCalls;
        internal static long ProfileWorst;
        /// <summary>
        /// Incremented by each rescue that teleports someone. Recall and RecallToHut don't count.
        /// </summary>
        internal static int Rescues;

        /// <summary>
        /// Keyed by the label ProfiledTick builds: "indoors", a job brain's type name or "no job",
        /// possibly prefixed by a garbage-collection note.
        /// </summary>
        internal static readonly Dictionary<string, long> ProfileByWork = new Dictionary<string, long>();
        internal static readonly Dictionary<string, int> ProfileCallsByWork = new Dictionary<string, int>();
        internal static readonly Dictionary<string, long> ProfileWorstByWork = new Dictionary<string, long>();

        /// <summary>
        /// Reflected access to BaseAI's private path list, read by GoTo, WayHeading, WatchState and
        /// WayForTest.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<BaseAI, List<Vector3>> s_path =
            HarmonyLib.AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        /// <summary>
        /// Written only by ForgetPath.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<BaseAI, float> s_lastFindPathTime =
            HarmonyLib.AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        /// <summary>
        /// PlaceAt sets this to the height it puts the body at.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> s_maxAirAltitude =
            HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Null when the field lookup fails. StartFight then treats them as holding nothing.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem = RightItemRef();
        /// <summary>
        /// Shared buffer filled by WayEndGap. Its contents are overwritten on every call.
        /// </summary>
        private static readonly List<Vector3> s_way = new List<Vector3>();

        /// <summary>
        /// One list for all settlers. It is cleared before each UpdateThreat scan and holds meaning
        /// only during that scan.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> s_nearby =
            new System.Collections.Generic.List<Character>();

        /// <summary>
        /// Each layer mask starts at 0 and is looked up on first use by the method that needs it.
        /// s_wallMask and s_standMask are each filled from two places with the same layers.
        /// </summary>
        private static int s_wallMask;
        private static int s_roofMask;
        private static int s_standMask;
        private static int s_solidMask;
        private static int s_legMask;

        /// <summary>
        /// Taken in Awake and used on every tick without a null check.
        /// </summary>
        private Citizens.Citizen _citizen;
        /// <summary>
        /// The running job brain. Work rebuilds it when _jobFor or _jobHut no longer match the
        /// record, and DropJob stops it and clears all three fields.
        /// </summary>
        private VikingColonies.Jobs.Job _job;
        private ColonyBuilding _jobHut;
        private string _jobFor = "";   // building id + "/" + job, while a job's brain runs
        /// <summary>
        /// False until the first owned tick, and again after any unowned one. The tick that finds
        /// it false reloads the record and resets per-owner state.
        /// </summary>
        private bool _hadOwnership;
        /// <summary>
        /// The last tick's dt, kept for calls made outside Tick's own flow: WalkPlain, PathTo's
        /// MoveTo and GoTo's door handling.
        /// </summary>
        private float _dt;
        private float _checkTimer;
        private bool _failForTest;
        private bool _failTickForTest;
        /// <summary>
        /// Makes a failing error handler get logged only once per settler.
        /// </summary>
        private bool _toldTickHandlerFailed;
        private bool _wasTestError;
        /// <summary>
        /// Errors counted for Troubles. The self-test's deliberate errors are left out.
        /// </summary>
        private int _errorsSeen;

        private readonly Jobs.JoblessRoutine _jobless = new Jobs.JoblessRoutine();

        private readonly Citizens.MealTime _meals = new Citizens.MealTime();

        // Work that keeps failing for the same reason
        private ErrorBackoff _errors = new ErrorBackoff();

        // Walking
        private Vector3 _goal;
        /// <summary>
        /// _goal changes only when GoTo gets a point more than 1 m from it. At that moment _arrived
        /// and _arrivalNoted reset and the door-look timer restarts.
        /// </summary>
        private bool _hasGoal;
        /// <summary>
        /// MoveRules.InReach receives the previous value together with the distance, so the arrived
        /// state carries between ticks.
        /// </summary>
        private bool _arrived;
        private bool _arrivalNoted;
        /// <summary>
        /// MoveRules.ShouldRun also receives the previous value, so running or walking carries over
        /// from tick to tick.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Movement settings are logged once per component, not once per ownership.
        /// </summary>
        private bool _movementLogged;
        /// <summary>
        /// Earliest time GoTo may look for a door when the path falls short. On a new goal it is
        /// offset by a random 0 to 0.5 s.
        /// </summary>
        private float _wayCheckAt;
        private DoorUser _doors;

        // Stopped stuck --- the ways they resolve it
        private readonly Unstuck _unstuck = new Unstuck();
        /// <summary>
        /// Until this time PathTo moves along _sidestep instead of following the path.
        /// </summary>
        private float _sidestepUntil;
        private Vector3 _sidestep;
        /// <summary>
        /// Hop and sidestep counts, reported by Troubles.
        /// </summary>
        private int _hops;
        private int _sidesteps;

        // A straight way (past a door) that ground differences have stopped them on
        private readonly LegWatch _legWatch = new LegWatch();
        /// <summary>
        /// Set when a straight leg stalls. Straight legs then stay off until NewLegs.
        /// </summary>
        private bool _legsOff;
        /// <summary>
        /// LegClear's cache: the aim last checked, its answer, and when the answer expires.
        /// </summary>
        private Vector3 _legAim;
        private bool _legClear;
        private float _legClearUntil;
        /// <summary>
        /// True after a straight step, so the switch back to the pathfinder forgets the old path
        /// exactly once.
        /// </summary>
        private bool _legWasStraight;

        // Where fires burn right now, ground points with warmth radius --- read again at most
        // every 0,3 s by the leg walk
        private readonly System.Collections.Generic.List<Core.FireRing> _legFires = new System.Collections.Generic.List<Core.FireRing>();

        // Indoors
        private IndoorReason _indoors;
        /// <summary>
        /// Empty means no refuge. GoIndoors then returns false, and Tick falls back to fleeing or
        /// work.
        /// </summary>
        private string _refugeId = "";
        /// <summary>
        /// Starts at negative infinity so the first GoIndoors always chooses a refuge.
        /// </summary>
        private float _refugeChosenAt = float.NegativeInfinity;
        /// <summary>
        /// Spot, chest and door all sit at the building's floor height. _refugeOutward is the
        /// negated inward direction with y zero.
        /// </summary>
        private Vector3 _refugeSpot;
        private Vector3 _refugeChest;
        private Vector3 _refugeDoor;
        private Vector3 _refugeOutward;
        /// <summary>
        /// Follows RefugeProgress's In. _insideSince and _settleUntil are set on the tick it turns
        /// true.
        /// </summary>
        private bool _inside;
        private float _insideSince;
        private float _settleUntil;
        /// <summary>
        /// Cached result of WithinRefuge and the time it runs out. Setting _withinCheckAt to 0
        /// forces a fresh test.
        /// </summary>
        private bool _withinWalls;
        private float _withinCheckAt;

        // Walked toward the refuge but couldn't get onto its spot yet
        private readonly RefugeProgress _refuge = new RefugeProgress();

        // The last monster hit already weighed while sheltering from an attack
        private double _hitWeighed = double.NegativeInfinity;

        /// <summary>
        /// Huts given up on are excluded from ChooseRefuge's picks for 300 s.
        /// </summary>
        private TargetBlacklist _badRefuges = new TargetBlacklist(300d);

        // Boxed in, on a roof, burning
        private readonly TrappedWatch _trapped = new TrappedWatch();
        /// <summary>
        /// Time of the next rescue check.
        /// </summary>
        private float _trappedCheckAt;
        /// <summary>
        /// Lets the no-free-spot message appear once per spell. A successful boxed-in move clears
        /// it.
        /// </summary>
        private bool _toldNoFreeSpot;
        /// <summary>
        /// This settler's own rescues, counted for Troubles.
        /// </summary>
        private int _rescuesHere;

        /// <summary>
        /// Each tracker gets one observation per CheckMembership run and is built with the value
        /// ColonyRules.GoneChecksFor gives for that 2 s rate. Observe returning true triggers the
        /// departure handling.
        /// </summary>
        private readonly GoneTracker _colonyGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));
        private readonly GoneTracker _workplaceGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));
        private readonly GoneTracker _homeGone = new GoneTracker(ColonyRules.GoneChecksFor(2f));

        // Threats
        private readonly FleeTracker _flee = new FleeTracker();
        /// <summary>
        /// Position, hover name and presence of the nearest threat. They are kept from the last
        /// scan that saw one and are cleared only when flight ends.
        /// </summary>
        private float _threatTimer;
        private Vector3 _threatPos;
        private bool _hasThreatPos;
        private string _threatName = "";
        /// <summary>
        /// The shelter point Flee runs to, plus the threat position and time it was chosen from.
        /// All of these feed FleeTracker's decision to choose again.
        /// </summary>
        private Vector3 _shelterTarget;
        private Vector3 _shelterChosenFrom;
        private bool _haveShelter;
        private float _shelterChosenAt = -1000f;

        // Test walks, making way, pauses
        private Vector3 _testWalkTo;
        /// <summary>
        /// Test walk target, deadline and hurry flag. The walk holds the settler until the
        /// deadline, even after arrival.
        /// </summary>
        private float _testWalkUntil;
        private bool _testWalkHurry;
        /// <summary>
        /// Make-way target and its 30 s deadline. _makingWay lets the job resume once after the
        /// deadline passes.
        /// </summary>
        private Vector3 _makeWayTo;
        private float _makeWayUntil;
        private bool _makingWay;
        /// <summary>
        /// Until this time Tick only stops movement after the mood update, skipping rescues,
        /// threats and work.
        /// </summary>
        private float _pausedForTestUntil;

        // Free time, meals, evenings, beds
        private FreeTimeRoutine _freeTime;
        private BreakfastRoutine _breakfast;
        private bool _freeTimeAsked;
        /// <summary>
        /// True once the evening's last errand and the job's OnNight are done. It resets on the
        /// first tick outside evening.
        /// </summary>
        private bool _eveningBegun;
        private float _clothesCheckAt;
        private bool _lying;
        private bool _lieAsked;
        private float _lieTryAt;
        private float _lieCheckAt;
        /// <summary>
        /// _bed is the bed they lie in, and _bedSide the refuge spot to stand at when they get up.
        /// </summary>
        private Bed _bed;
        private Vector3 _bedSide;
        private int _noBedDay = -1;     // day number their bed turned out taken --- the next
                                        // day it's worth going back

        private readonly FinishingClock _finishing = new FinishingClock();

        // When they first stood high up on a roof piece
        private float _onRoofSince = -1f;

        // When they started burning, and where, to see they aren't moving
        private float _burningSince = -1f;
        /// <summary>
        /// Where burning began. Moving away from it restarts the burning clock.
        /// </summary>
        private Vector3 _burningAt;

        private readonly WalkInWatch _walkIn = new WalkInWatch();
        private readonly Citizens.MoodTracker _mood = new Citizens.MoodTracker();

        // Fighting
        private Character _fightTarget;
        /// <summary>
        /// Fight bookkeeping set by Aim: start time, start distance and start position. The blow
        /// time below also restarts there.
        /// </summary>
        private float _fightSince;
        private float _fightStartDistance;
        private Vector3 _fightFrom;
        /// <summary>
        /// An item unequipped because it counts as fists. EndFight re-equips it if it is still in
        /// the inventory.
        /// </summary>
        private ItemDrop.ItemData _putAwayForFight;
        private float _lastBlowAt = float.NegativeInfinity;
        /// <summary>
        /// When the last fight ended, so UpdateThreat can judge whether a monster hit still feeds
        /// flight.
        /// </summary>
        private double _fightEndedAt = double.NegativeInfinity;
        private readonly StandGround _standGround = new StandGround();
        /// <summary>
        /// Monsters given up on are not fought again for 60 s.
        /// </summary>
        private readonly TargetBlacklist _fightGivenUp = new TargetBlacklist(60d);
        /// <summary>
        /// Time of the next heal step. Steps come every 5 s.
        /// </summary>
        private float _healAt;

        /// <summary>
        /// Time of the last GoTo call.
        /// </summary>
        internal float LastWalkAt { get; private set; } = float.NegativeInfinity;

        internal BreakfastRoutine BreakfastForTest
        {
            get { return _breakfast; }
        }

        internal void PauseForTest(float seconds)
        {
            _pausedForTestUntil = Time.time + seconds;
        }

        internal Vector3 PlaceForTest(Vector3 spot)
        {
            return PlaceAt(spot);
        }

        /// <summary>
        /// base.Awake runs first. The door, free-time and breakfast helpers get this AI and the
        /// Citizen component on the same object.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _citizen = GetComponent<Citizens.Citizen>();
            _doors = new DoorUser(this, _citizen);
            _freeTime = new FreeTimeRoutine(this, _citizen);
            _breakfast = new BreakfastRoutine(this, _citizen);
        }

        /// <summary>
        /// Any exception from the tick goes to OnTickError. The tick still returns true, so it
        /// counts as owned even after a failure.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            try { return ProfiledTick(dt); }
            catch (Exception e)
            {
                OnTickError(e);
                return true;
            }
        }

        /// <summary>
        /// With profiling on, Tick is timed with Stopwatch and the time is filed under a label. The
        /// label is "indoors" when sheltering, else the job brain's type name or "no job", prefixed
        /// when a gen-0 collection happened during the tick. The finally block records the time
        /// even when Tick throws.
        /// </summary>
        private bool ProfiledTick(float dt)
        {
            if (!Profiling) return Tick(dt);

            int collections = GC.CollectionCount(0);
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try { return Tick(dt); }
            finally
            {
                long took = System.Diagnostics.Stopwatch.GetTimestamp() - start;
                ProfileTicks += took;
                ProfileCalls++;
                if (took > ProfileWorst) ProfileWorst = took;

                string work = _indoors != IndoorReason.None ? "indoors"
                            : _job != null ? _job.GetType().Name : "no job";
                if (GC.CollectionCount(0) != collections)
                    work = "a garbage collection during " + work;

                // TryGetValue leaves 0 for a new label, so a first entry starts from zero.
                ProfileByWork.TryGetValue(work, out long total);
                ProfileByWork[work] = total + took;
                ProfileCallsByWork.TryGetValue(work, out int calls);
                ProfileCallsByWork[work] = calls + 1;
                ProfileWorstByWork.TryGetValue(work, out long worst);
                if (took > worst) ProfileWorstByWork[work] = took;
            }
        }

        /// <summary>
        /// Returns false only when base.UpdateAI does. Every other path returns true.
        /// </summary>
        private bool Tick(float dt)
        {
            long perf = Perf.Start();
            bool owned = base.UpdateAI(dt);
            Perf.Stop("the game's own AI for settlers (walking, ways)", perf);
            // The base AI declined this tick: free time and job are dropped and the citizen is
            // marked stale. _hadOwnership turns false, so the next owned tick starts fresh.
            if (!owned)
            {
                _hadOwnership = false;
                _freeTime.End();
                DropJob();
                _citizen.MarkStale();
                return false;
            }
            _dt = dt;

            // First owned tick: record, appearance and clothes are loaded. Refuge, trapped watch,
            // pose, routines, mood and lying state then restart from the current position.
            if (!_hadOwnership)
            {
                _citizen.LoadRecord();
                _finishing.Reset();
                _citizen.ApplyAppearance();
                _refugeId = "";
                _inside = false;
                _refuge.Restart(Time.time);
                _trapped.Arrived(transform.position.x, transform.position.z);
                _citizen.GetComponent<Citizens.SettlerPose>()?.ResetForNewOwner();
                _freeTime.ResetForNewOwner();
                _breakfast.ResetForNewOwner();
                _mood.Restart(_citizen.Id);
                _lying = false;
                _citizen.ApplyClothes();
                var body = _citizen.Body;
                // A non-guard whose max health is more than 0.5 above base is set back to base,
                // using the guard job's setter.
                if (_citizen.Record.Job != "guard" && body.GetMaxHealth() > body.GetMaxHealthBase() + 0.5f)
                    Jobs.GuardJob.SetMaxHealth(body, body.GetMaxHealthBase());
                // The current status is added to history at the moment control is regained.
                if (!string.IsNullOrEmpty(_citizen.Status))
                    _citizen.History.Add(_citizen.Status, Time.time);
                _hadOwnership = true;
                LogMovementSettings();
            }

            _citizen.SaveStatusIfDue();
            if (Time.time >= _clothesCheckAt)
            {
                _clothesCheckAt = Time.time + ClothesCheckSeconds;
                if (!_citizen.DressedRight()) _citizen.ApplyClothes();
            }

            // Thrown here, outside Work's catch, so it reaches UpdateAI's handler.
            if (_failTickForTest)
            {
                _failTickForTest = false;
                _wasTestError = true;
                throw new InvalidOperationException("self-test: a deliberate error outside their work");
            }

            _mood.Tick(_citizen);

            // Mood and clothes still update during a test pause.
            if (Time.time < _pausedForTestUntil)
            {
                StopMoving();
                return true;
            }

            // Read and clear: whatever asked for free time or the bed last tick must ask again
            // this tick. Otherwise free time ends and they get up before anything else runs.
            bool freeTimeAsked = _freeTimeAsked;
            _freeTimeAsked = false;
            if (!freeTimeAsked && _freeTime.Active) _freeTime.End();

            bool lieAsked = _lieAsked;
            _lieAsked = false;
            if (!lieAsked && _lying) GetUp();

            perf = Perf.Start();
            _doors.Tick(dt);
            Perf.Stop("settler: closing doors behind them", perf);

            // At most one rescue per check, tried in the order burning, roof, wedged in a hut. The
            // boxed-in rescue runs only when none of those moved them and TrappedWatch says it is
            // due.
            if (Time.time >= _trappedCheckAt)
            {
                _trappedCheckAt = Time.time + TrappedCheckSeconds;
                perf = Perf.Start();
                if (!RescueIfBurning() && !RescueIfOnRoof() && !RescueIfWedgedInHut() && _trapped.Due)
                    RescueIfBoxedIn();
                Perf.Stop("settler: boxed-in check", perf);
            }

            _checkTimer -= dt;
            if (_checkTimer <= 0f)
            {
                _checkTimer = MembershipCheckSeconds;
                perf = Perf.Start();
                CheckMembership();
                Perf.Stop("settler: colony and job check", perf);
            }

            perf = Perf.Start();
            // Guards on duty lose breakfast. Meals are served only when the breakfast routine
            // serves and the settler is off duty.
            bool onDuty = OnGuardDuty();
            if (onDuty && _breakfast.Running) _breakfast.Interrupt();
            _meals.Tick(_citizen, dt, _breakfast.Serves && !onDuty);
            if (Time.time >= _healAt)
            {
                _healAt = Time.time + 5f;
                HealStep();
            }
            Perf.Stop("settler: meals", perf);

            _threatTimer -= dt;
            // Besides the 0.5 s timer, a scan can be forced during an off-duty fight, depending on
            // health.
            if (_threatTimer <= 0f
                || StandUp.LookAgainNow(Fighting && !onDuty, _citizen.Body.GetHealthPercentage()))
            {
                _threatTimer = ThreatCheckSeconds;
                perf = Perf.Start();
                UpdateThreat(onDuty);
                Perf.Stop("settler: watching for monsters", perf);
            }

            // Alerted mirrors fleeing. Guards on duty are never set alerted here.
            bool alerted = _flee.Fleeing && !onDuty;
            if (IsAlerted() != alerted) SetAlerted(alerted);

            // A fight in progress takes the whole tick. FightOff returns false on the tick the
            // fight ends, and the tick then carries on below.
            if (Fighting && !onDuty && FightOff()) return true;

            // A colony alarm counts as a raid, and it forces shelter even when sheltering in raids
            // is switched off.
            bool alarm = TownHallModule.ColonyAlarmFor(_citizen.ColonyId, out Vector3 alarmSite);
            // IndoorRules picks the reason from fleeing, raid, shelter setting, night and night
            // setting. GuardDuty.Indoors then adjusts it for a guard on duty.
            IndoorReason reason = GuardDuty.Indoors(IndoorRules.Reason(
                _flee.Fleeing || AttackForTest && _citizen.Record.HasColony,
                RaidAtColony() || alarm,
                ColonyConfig.SettlersShelterInRaids.Value || alarm,
                EnvMan.IsNight(),
                ColonyConfig.SettlersGoIndoorsAtNight.Value), onDuty);
            if (reason != _indoors) ChangeIndoors(reason);
            // Any indoor reason cuts breakfast short.
            if (reason != IndoorReason.None && _breakfast.Running) _breakfast.Interrupt();

            // During an attack they always give up the rest of the tick: into a refuge if one can
            // be chosen, otherwise running to a shelter point.
            if (reason == IndoorReason.Attack)
            {
                if (!GoIndoors()) Flee();
                return true;
            }
            // A raid only takes over when a refuge exists. Without one, they go on with the checks
            // below.
            if (reason == IndoorReason.Raid && GoIndoors()) return true;

            // TestWalkDone and the log line fire on first arrival. Later ticks before the deadline
            // just idle there.
            if (Time.time < _testWalkUntil)
            {
                if (GoTo(_testWalkTo, 1f, _testWalkHurry))
                {
                    Idle();
                    if (!TestWalkDone)
                        Log.Info($"{_citizen.CitizenName} got to the test walk's end at " +
                                 $"({_testWalkTo.x:0.0}, {_testWalkTo.z:0.0})");
                    TestWalkDone = true;
                }
                return true;
            }

            // Making way overrides work until its deadline. The first tick after it clears
            // _makingWay and resumes the job once.
            if (Time.time < _makeWayUntil)
            {
                _citizen.Status = "$vc_status_making_way";
                if (GoTo(_makeWayTo, 1f, false)) Idle();
                return true;
            }
            if (_makingWay)
            {
                _makingWay = false;
                _job?.Resume();
            }

            // ErrorBackoff's pause keeps them idle and dazed. After the pause, a dazed status is
            // turned back to working.
            if (_errors.Paused(Time.time))
            {
                _citizen.Status = "$vc_status_dazed";
                Idle();
                return true;
            }
            if (_citizen.Status == "$vc_status_dazed")
                _citizen.Status = "$vc_status_working";

            // Breakfast runs while it is due or already running, only outdoors and off duty. The
            // job resumes on the tick breakfast stops running.
            if (reason == IndoorReason.None && !onDuty && (_breakfast.Running || _breakfast.Due()))
            {
                _breakfast.Tick();
                if (!_breakfast.Running) _job?.Resume();
                return true;
            }

            // The first evening tick lets the job finish its last errand and then calls OnNight
            // once. After that every evening tick is free time, and setting _freeTimeAsked keeps
            // it past the next read and clear.
            if (reason == IndoorReason.None && !onDuty && Evening())
            {
                try
                {
                    if (!_eveningBegun)
                    {
                        if (FinishingBeforeNight(dt)) return true;
                        _eveningBegun = true;
                        _job?.OnNight();
                    }
                }
                catch (Exception e)
                {
                    OnWorkError(e, "in their work");
                    return true;
                }
                _freeTimeAsked = true;
                _freeTime.TickEvening();
                return true;
            }
            // On the first tick after evening the job resumes, unless the settler is heading
            // indoors.
            if (_eveningBegun)
            {
                _eveningBegun = false;
                if (reason == IndoorReason.None) _job?.Resume();
            }

            try
            {
                // At night the errand comes first while the refuge clock waits. Then they shelter,
                // and if no refuge can be chosen they simply keep working.
                if (reason == IndoorReason.Night)
                {
                    if (FinishingBeforeNight(dt))
                    {
                        _refuge.Wait(Time.time);
                        return true;
                    }
                    if (GoIndoors()) return true;
                }
                else
                    _finishing.Reset();
                Work(dt);
            }
            catch (Exception e)
            {
                OnWorkError(e, "in their work");
            }
            return true;
        }

        /// <summary>
        /// True while the job still reports an errand and the clock allows waiting. False with no
        /// job or once the clock has stopped asking. The give-up log line appears only on the call
        /// where Wait turns Asks off.
        /// </summary>
        private bool FinishingBeforeNight(float dt)
        {
            if (_job == null || !_finishing.Asks) return false;
            bool busy = _finishing.Wait(_job.FinishingBeforeNight(dt), Time.time);
            if (!_finishing.Asks)
                Log.Info($"{_citizen.CitizenName} gave up their last errand before night after 60 s; " +
                         "they go in with what they hold");
            return busy;
        }

        internal void FailWorkOnceForTest()
        {
            _failForTest = true;
        }

        internal void FailTickOnceForTest()
        {
            _failTickForTest = true;
        }

        internal void ForgetErrorsForTest()
        {
            _errors = new ErrorBackoff();
        }

        /// <summary>
        /// The handler itself can throw. That second error is swallowed, and only the first such
        /// failure per settler is logged along with the original error.
        /// </summary>
        private void OnTickError(Exception error)
        {
            try { OnWorkError(error, "outside their work"); }
            catch (Exception e)
            {
                if (_toldTickHandlerFailed) return;
                _toldTickHandlerFailed = true;
                Log.Error($"A settler's error couldn't be handled ({e.Message}); the first error: {error}");
            }
        }

        /// <summary>
        /// A newcomer who is still arriving, has a colony and has no job walks in to the Town Hall.
        /// Everyone else has their origin cleared and runs either a job brain or the jobless
        /// routine.
        /// </summary>
        private void Work(float dt)
        {
            if (_failForTest)
            {
                _failForTest = false;
                _wasTestError = true;
                throw new InvalidOperationException("self-test: a deliberate error in their work");
            }

            var record = _citizen.Record;
            if (record.Arriving && !record.IsEmployed && record.HasColony)
            {
                DropJob();
                WalkIn(record, dt);
                return;
            }
            ClearOrigin(record);

            var hut = record.IsEmployed ? ColonyBuilding.FindById(record.Workplace) : null;
            var definition = Jobs.JobDefinitions.Get(record.Job);
            if (hut != null && definition != null)
            {
                // The brain is keyed by workplace id and job. With key "A/farmer", a change to job
                // "guard" gives "A/guard", so the old brain is stopped and a new one built. A new
                // hut object under the same id also triggers a rebuild.
                string jobFor = record.Workplace + "/" + record.Job;
                if (_job == null || _jobFor != jobFor || !ReferenceEquals(_jobHut, hut))
                {
                    DropJob();
                    _job = definition.CreateBrain(_citizen, this, hut);
                    _jobFor = jobFor;
                    _jobHut = hut;
                }
                _job.Tick(dt);
                return;
            }

            // If no workplace building is found or the job has no definition, the jobless routine
            // runs, told whether they are nominally employed.
            DropJob();
            _jobless.Tick(this, _citizen, record.IsEmployed);
        }

        /// <summary>
        /// Test errors are not counted and are logged as events, real ones as errors.
        /// ErrorBackoff.Fail returns how many failures to report now, so with 0 nothing is logged
        /// this time. Either way the job is dropped and they stand dazed until the backoff ends.
        /// </summary>
        private void OnWorkError(Exception error, string where = "in their work")
        {
            if (!_wasTestError) _errorsSeen++;
            int reports = _errors.Fail(Time.time);
            if (reports > 0 && _wasTestError)
                Log.Event($"{_citizen.CitizenName} had the self-test's deliberate error {where}; " +
                          $"they pause {_errors.LastPause:0} s and start over");
            else if (reports > 0)
                Log.Error(_citizen.CitizenName + " (" + _citizen.Record.Job + ") had an error " + where +
                          (reports > 1 ? $" ({reports} since the last report)" : "") +
                          $"; they pause {_errors.LastPause:0} s and start over: {error}");
            // Cleared here so that only the error right after a deliberate failure is treated as a
            // test.
            _wasTestError = false;
            DropJob();
            _citizen.Status = "$vc_status_dazed";
            Idle();
        }

        /// <summary>
        /// Fields are cleared before Stop runs, so a Stop that throws still leaves no job behind.
        /// Its error is logged, not rethrown.
        /// </summary>
        private void DropJob()
        {
            if (_job == null) return;
            var job = _job;
            _job = null;
            _jobFor = "";
            _jobHut = null;
            _doors?.Reset();
            try { job.Stop(); }
            catch (Exception e)
            {
                Log.Error($"{_citizen.CitizenName}: stopping their job failed: {e}");
            }
        }

        /// <summary>
        /// Each run feeds one observation to the colony, home and workplace trackers. A tracker
        /// that reports gone leads to leaving that place, and the tracker is reset afterwards.
        /// </summary>
        private void CheckMembership()
        {
            var record = _citizen.Record;
            if (record.HasColony)
            {
                var hall = ColonyBuilding.FindTownHall(record.ColonyId);
                // A keepsake is a stored record for this settler's id at the Town Hall. When
                // Keepsake.Outdated rules against this body's Life, the object is destroyed and
                // nothing else runs.
                string keepsake = hall != null
                    ? hall.GetComponent<TownHallModule>()?.Keepsakes.Get(record.Id) : null;
                if (keepsake != null && Keepsake.Outdated(record.Life, CitizenRecord.Decode(keepsake).Life))
                {
                    Log.Event(_citizen.CitizenName + ": an old copy (brought back since) goes");
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
                if (hall != null)
                    _citizen.RememberColonyPos(hall.transform.position);

                // Whether this point's area is loaded decides presence. ColonyRules.CheckPoint
                // derives the point from the colony position and the settler's own.
                float[] checkPoint = ColonyRules.CheckPoint(record.ColonyPos,
                    Citizens.Citizen.ToFloats(transform.position));
                // The hall is present again, so an existing lost mark is cleared.
                if (hall != null && ColonyGrace.IsLost(record.HallLostAt))
                    _citizen.MarkHallLost(-1d);

                // Absence counts only as ColonyRules.PresenceOf rules from "hall found" and "area
                // loaded". The first gone report marks the hall lost at the current network time.
                // Leaving happens once the configured grace days have passed since that mark.
                if (_colonyGone.Observe(ColonyRules.PresenceOf(hall != null, AreaLoaded(checkPoint))))
                {
                    double now = ZNet.instance.GetTimeSeconds();
                    if (!ColonyGrace.IsLost(record.HallLostAt))
                    {
                        _citizen.MarkHallLost(now);
                        Log.Info($"{record.Name}'s Town Hall is gone; they stay with the colony for " +
                                 $"{ColonyConfig.TownHallGraceDays.Value} days.");
                    }
                    if (ColonyGrace.Expired(_citizen.Record.HallLostAt, now,
                            ColonyConfig.TownHallGraceDays.Value, ColonyBuilding.GraceDaySeconds))
                    {
                        Log.Info(record.Name + "'s Town Hall is gone; leaving the colony.");
                        _citizen.MarkHallLost(-1d);
                        _citizen.LeaveColony();
                        _colonyGone.Reset();
                        return;
                    }
                }
            }

            if (record.HasHome)
            {
                // The home counts as present when its longhouse exists and belongs to no colony or
                // to theirs.
                var home = ColonyBuilding.FindById(ResidenceModule.LonghouseOf(record.Home));
                bool homeHere = home != null
                    && (string.IsNullOrEmpty(home.ColonyId) || home.ColonyId == record.ColonyId);
                if (_homeGone.Observe(ColonyRules.PresenceOf(homeHere, AreaLoaded(record.HomePos))))
                {
                    _citizen.LeaveHome();
                    _homeGone.Reset();
                }
            }

            if (record.IsEmployed)
            {
                var workplace = ColonyBuilding.FindById(record.Workplace);
                if (_workplaceGone.Observe(ColonyRules.PresenceOf(workplace != null, AreaLoaded(record.WorkplacePos))))
                {
                    Log.Info(record.Name + "'s workplace is gone; now jobless.");
                    _citizen.Unemploy();
                    _workplaceGone.Reset();
                }
            }
        }

        // Looks for monsters nearby and decides whether to flee, fight or carry on
        private void UpdateThreat(bool onDuty)
        {
            // Scans characters within 20 m. nearest is the closest threat of any kind,
            // nearestStrong the closest one not counted weak. With fight-back off, weakness is
            // judged at hall level 0.
            float nearest = float.PositiveInfinity;
            float nearestStrong = float.PositiveInfinity;
            Character nearestCharacter = null;
            int hallLevel = HallRules.LevelOf(_citizen.ColonyId);
            bool fightsBack = ColonyConfig.SettlersFightBack.Value;
            bool passiveEnemies = ZoneSystem.instance != null
                                   && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);

            s_nearby.Clear();
            Character.GetCharactersInRange(transform.position, 20f, s_nearby);
            foreach (var other in s_nearby)
            {
                if (other == null) continue;
                float d = Vector3.Distance(transform.position, other.transform.position);
                if (!IsThreat(_citizen.Body, other, d, passiveEnemies, fightsBack ? hallLevel : 0))
                    continue;

                if (!WeakRules.IsWeakFor(Utils.GetPrefabName(other.gameObject), other.GetLevel(),
                    fightsBack ? hallLevel : 0))
                    nearestStrong = Mathf.Min(nearestStrong, d);
                // Only a closer threat replaces the stored position and name, so _threatPos ends
                // up as the nearest threat in this scan.
                if (d >= nearest) continue;
                nearest = d;
                nearestCharacter = other;
                _threatPos = other.transform.position;
                _hasThreatPos = true;
                _threatName = other.GetHoverName();
            }

            bool alreadyFleeing = _flee.Fleeing;
            double fightEnd = _fightEndedAt;
            // No fighting on duty, as a guard, while lying in bed, or while sheltering for night
            // or raid.
            bool mayFight = !onDuty && _citizen.Record.Job != "guard" && !_lying
                            && _indoors != IndoorReason.Night && _indoors != IndoorReason.Raid;

            Character target = nearestCharacter;
            float targetDistance = nearest;
            StandUpChoice choice;
            // Order of choice: flee whenever fighting isn't allowed, they already flee, or any
            // strong threat is near. Otherwise keep a current fight. Otherwise, with nothing near,
            // end any fight and let the flee tracker see no threat. Otherwise StandUp decides.
            if (!mayFight || alreadyFleeing || !float.IsPositiveInfinity(nearestStrong))
                choice = StandUpChoice.Flee;
            else if (KeepsFighting(out float keptDistance))
            {
                choice = StandUpChoice.Fight;
                target = _fightTarget;
                targetDistance = keptDistance;
            }
            else if (nearestCharacter == null)
            {
                if (Fighting)
                {
                    EndFight("it's gone", true);
                    fightEnd = _fightEndedAt;
                }
                choice = StandUpChoice.Flee;
            }
            else
                choice = DecideAbout(nearestCharacter, nearest, hallLevel);

            // A new target starts or retargets a fight. Any other choice ends a running fight, and
            // only "carries on" resumes the job here.
            if (choice == StandUpChoice.Fight)
            {
                if (_fightTarget != target) StartFight(target, targetDistance);
            }
            else if (Fighting)
            {
                bool halfHealth = _citizen.Body.GetHealthPercentage() <= 0.5f;
                EndFight(choice == StandUpChoice.Flee
                        ? (halfHealth ? "breaks off at half health and flees" : "runs")
                        : "carries on",
                    choice != StandUpChoice.Flee);
            }

            if (choice == StandUpChoice.Flee)
            {
                // A monster hit feeds flight only when FightRules.HitCounts accepts it against the
                // end time of the last fight.
                double hitAt = FightRules.HitCounts(_citizen.LastMonsterHitTime, fightEnd)
                    ? _citizen.LastMonsterHitTime : double.NegativeInfinity;
                // The flee range starts from 12 m and is adjusted by trait and by the strong
                // threat's distance. A non-flee choice passes infinity, so the tracker sees no
                // threat.
                _flee.Update(nearest, hitAt, Time.time,
                             Traits.FleeRange(_citizen.TraitKind, 12f, nearestStrong));
            }
            else
                _flee.Update(float.PositiveInfinity, double.NegativeInfinity, Time.time, 12f);

            // Starting to flee from a weak monster counts toward standing ground against its kind
            // next time.
            if (_flee.Fleeing && !alreadyFleeing)
            {
                Log.Info(_citizen.CitizenName + " flees from " +
                         (_hasThreatPos ? _threatName : "an attack") + ".");
                if (nearestCharacter != null)
                    NoteFleeFrom(nearestCharacter, hallLevel);
            }

            // On leaving flight, the shelter and threat position are forgotten and the job
            // resumes.
            if (!_flee.Fleeing && alreadyFleeing)
            {
                Log.Info(_citizen.CitizenName + " is safe again.");
                _haveShelter = false;
                _hasThreatPos = false;
                try { _job?.Resume(); }
                catch (Exception e) { OnWorkError(e, "in their work"); }
            }
        }

        /// <summary>
        /// Only characters with a MonsterAI can be threats; dead ones, the settler itself and
        /// non-enemies are skipped. Weakness uses the hall-level table when a level is given, else
        /// FleeTracker's own.
        /// </summary>
        private static bool IsThreat(Character me, Character other, float distance,
                                     bool passiveEnemies, int hallLevel)
        {
            if (other == me || other.IsDead() || !BaseAI.IsEnemy(me, other)) return false;

            var monsterAI = other.GetComponent<MonsterAI>();
            Character target = monsterAI != null ? monsterAI.GetTargetCreature() : null;
            string name = Utils.GetPrefabName(other.gameObject);
            bool weak = hallLevel > 0
                ? WeakRules.IsWeakFor(name, other.GetLevel(), hallLevel)
                : FleeTracker.IsWeak(name, other.GetLevel());
            return monsterAI != null && FleeTracker.Counts(monsterAI.IsSleeping(), monsterAI.IsAlerted(),
                target != null, distance, passiveEnemies, weak, target == me);
        }

        // Running to a shelter away from the monster
        private void Flee()
        {
            _citizen.Status = "$vc_status_fleeing";
            // A shelter is chosen again when FleeTracker says so. It weighs whether one exists,
            // how far the threat moved since the choice, whether a hit came after it, and how
            // close the threat now is to it.
            bool chooseAgain = FleeTracker.ChooseShelterAgain(_haveShelter,
                _hasThreatPos ? Vector3.Distance(_threatPos, _shelterChosenFrom) : 0f,
                _citizen.LastMonsterHitTime > _shelterChosenAt,
                _hasThreatPos ? Utils.DistanceXZ(_threatPos, _shelterTarget) : float.MaxValue);
            if (chooseAgain)
            {
                var record = _citizen.Record;
                var shelter = FleeTracker.ChooseShelter(
                    Ground(transform.position),
                    GroundOf(record.ColonyPos),
                    GroundOf(record.WorkplacePos),
                    _hasThreatPos ? (GroundPoint?)Ground(_threatPos) : null);
                // Town Hall and hut shelters use the stored building positions with their height.
                // An open-ground shelter keeps the settler's current height.
                switch (shelter.Kind)
                {
                    case ShelterKind.TownHall:
                        _shelterTarget = Citizens.Citizen.ToVector3(record.ColonyPos);
                        break;
                    case ShelterKind.Hut:
                        _shelterTarget = Citizens.Citizen.ToVector3(record.WorkplacePos);
                        break;
                    default:
                        _shelterTarget = new Vector3(shelter.Point.X, transform.position.y, shelter.Point.Z);
                        break;
                }
                _shelterChosenFrom = _threatPos;
                _shelterChosenAt = Time.time;
                _haveShelter = true;
            }

            // Idle once within 4 m. They stay there until a shelter is chosen again or flight
            // ends.
            if (GoTo(_shelterTarget, ShelterStopDistance, true))
                Idle();
        }

        /// <summary>
        /// Every change drops the current refuge and forces a fresh choice and a fresh within-walls
        /// test.
        /// </summary>
        private void ChangeIndoors(IndoorReason reason)
        {
            var was = _indoors;
            _indoors = reason;
            _refugeId = "";
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0f;

            // Night calls the job's OnNight, with any error passed to OnWorkError.
            if (reason == IndoorReason.Night)
            {
                try { _job?.OnNight(); }
                catch (Exception e) { OnWorkError(e, "in their work"); }
            }

            // Only the return to None is logged. The job resumes then, unless the reason that
            // ended was an attack.
            if (reason != IndoorReason.None || was == IndoorReason.None) return;
            Log.Info($"{_citizen.CitizenName} comes out ({was} is over).");
            if (was == IndoorReason.Attack) return;
            try { _job?.Resume(); }
            catch (Exception e) { OnWorkError(e, "in their work"); }
        }

        /// <summary>
        /// Returns false only when no refuge can be chosen. Once one exists, the tick is always
        /// spent on it.
        /// </summary>
        private bool GoIndoors()
        {
            if (_refugeId.Length == 0 || Time.time - _refugeChosenAt > RefugeRecheckSeconds)
                ChooseRefuge();
            if (_refugeId.Length == 0) return false;

            _citizen.Status = _indoors == IndoorReason.Night ? "$vc_status_sleeping" : "$vc_status_sheltering";
            float now = Time.time;

            // While lying in bed at night the bed is checked each second. If it is taken, they get
            // up and won't try it again today.
            if (_lying && _indoors == IndoorReason.Night)
            {
                Idle();
                if (now >= _lieCheckAt)
                {
                    _lieCheckAt = now + 1f;
                    if (!BedFree(_bed))
                    {
                        _noBedDay = Today();
                        GetUp();
                        return true;
                    }
                }
                _lieAsked = true;
                return true;
            }

            // Arrival needs the spot within 0.8 m and either being inside already or no structure
            // between them and the chest. Standing on the outer side of a wall therefore doesn't
            // count.
            bool arrived = !_refuge.Settled
                && GoTo(_refugeSpot, IndoorStopDistance, _indoors != IndoorReason.Night)
                && (_inside || !Walls.StructureBetween(transform.position, _refugeChest));
            // When not arrived, the footprint test decides whether they are within the walls
            // anyway.
            bool within = !arrived && WithinRefuge(now);
            float toSpot = Utils.DistanceXZ(transform.position, _refugeSpot);
            // RefugeProgress takes arrival, within-walls, distances to door and spot, door passes
            // and door use. It says whether they are in, have just settled short of the spot, or
            // give up.
            var step = _refuge.Step(arrived, within, Utils.DistanceXZ(transform.position, _refugeDoor),
                                    toSpot, _doors.Passes, _doors.Busy, now);
            if (step.JustSettled)
            {
                Idle();
                Log.Info($"{_citizen.CitizenName} can't get onto their spot in hut {_refugeId} " +
                         $"({toSpot:0.0} m away); they stay where they are, at {transform.position}.");
            }

            if (!step.In)
                _inside = false;
            else if (!_inside)
            {
                _inside = true;
                _insideSince = now;
                _settleUntil = now + 2f;
            }

            // While inside during an attack, each hit newer than both entering and the last
            // weighed hit is judged once.
            if (_inside)
            {
                if (_indoors == IndoorReason.Attack
                    && _citizen.LastMonsterHitTime > Math.Max(_insideSince, _hitWeighed))
                {
                    _hitWeighed = _citizen.LastMonsterHitTime;
                    Vector3 hitFrom = _citizen.LastMonsterHitFrom;
                    // The room footprint shrunk by 0.5 m decides whether the hit came from inside.
                    var room = ColonyBuilding.FindById(_refugeId)?.GetComponent<Construction.ConstructionModule>()
                        ?.RoomFootprint?.Grow(-0.5f);
                    bool hitInside = room != null && room.Contains(new Vec3(hitFrom.x, hitFrom.y, hitFrom.z));
                    bool atDoor = IndoorRules.AtTheDoor(Ground(hitFrom), Ground(_refugeDoor),
                        new GroundPoint(_refugeOutward.x, _refugeOutward.z), hitInside);
                    float health = _citizen.Body.GetHealthPercentage();
                    if (IndoorRules.LeavesAfterHit(hitInside, atDoor, health))
                    {
                        GiveUpRefuge(hitInside ? "was attacked inside"
                                   : atDoor ? "is hurt to half by what stands at the door of"
                                   : "was hit through the walls of");
                        return true;
                    }
                    Log.Info($"{_citizen.CitizenName} stays in hut {_refugeId}: what hit them stands outside " +
                             $"at its door ({Utils.DistanceXZ(hitFrom, _refugeDoor):0.0} m off), " +
                             $"and out is into it ({health * 100f:0}% health).");
                }

                // For their first 2 s inside they step toward the spot until within 0.3 m. Once
                // settled or done, they stand, and at night they try the bed.
                if (!_refuge.Settled && now < _settleUntil && toSpot > SettleDistance)
                    StepTowards(_refugeSpot);
                else
                {
                    Idle();
                    if (_indoors == IndoorReason.Night)
                        LieInBed(toSpot, now);
                }
                return true;
            }

            if (step.GivesUp)
                GiveUpRefuge("couldn't get into");
            return true;
        }

        /// <summary>
        /// Works only with beds enabled and only in their home longhouse. Tries come every 5 s, not
        /// while more than 1.2 m from the spot unless settled, and not on the day the bed was found
        /// taken.
        /// </summary>
        private void LieInBed(float toSpot, float now)
        {
            var record = _citizen.Record;
            if (!ColonyConfig.SleepInBeds.Value || !record.HasHome
                || _refugeId != ResidenceModule.LonghouseOf(record.Home))
                return;
            if (_lying)
            {
                _lieAsked = true;
                return;
            }
            if (now < _lieTryAt || toSpot > 1.2f && !_refuge.Settled || _noBedDay == Today())
                return;

            _lieTryAt = now + 5f;
            Bed bed = ResidenceModule.BedOf(record.Home);
            if (bed == null || bed.m_spawnPoint == null) return;
            if (!BedFree(bed))
            {
                _noBedDay = Today();
                return;
            }
            var pose = _citizen.GetComponent<Citizens.SettlerPose>();
            if (pose == null || !pose.LieIn(bed)) return;

            // The refuge spot is kept as the bedside to stand at when getting up.
            _bed = bed;
            _bedSide = _refugeSpot;
            _lying = true;
            _lieAsked = true;
            Log.Info(_citizen.CitizenName + " lies down in their bed.");
        }

        /// <summary>
        /// A bed counts as taken when its network object has a nonzero owner or a player stands
        /// within 0.6 m of its spawn point. A missing bed or spawn point also counts as taken.
        /// </summary>
        private static bool BedFree(Bed bed)
        {
            if (bed == null || bed.m_spawnPoint == null) return false;
            var view = bed.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0L)
                return false;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null
                    && Vector3.Distance(player.transform.position, bed.m_spawnPoint.position) < 0.6f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Day number from the environment and network time, or 0 when either is missing.
        /// </summary>
        private static int Today()
        {
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>
        /// A held pose stands up at the bedside. Otherwise the settler does a plain stand.
        /// </summary>
        private void GetUp()
        {
            _lying = false;
            _bed = null;
            var pose = _citizen.GetComponent<Citizens.SettlerPose>();
            if (pose == null) return;
            if (pose.Held) pose.StandAt(_bedSide);
            else pose.Stand();
            Log.Info(_citizen.CitizenName + " gets up.");
        }

        internal bool LyingForTest
        {
            get { return _lying; }
        }

        /// <summary>
        /// Cached for 1 s. The structure test only runs when they are on the site footprint, and
        /// WithinWalls also gets the door distance.
        /// </summary>
        private bool WithinRefuge(float now)
        {
            if (now < _withinCheckAt) return _withinWalls;
            _withinCheckAt = now + WithinCheckSeconds;

            var building = ColonyBuilding.FindById(_refugeId);
            var site = building != null ? building.GetComponent<Construction.ConstructionModule>() : null;
            var footprint = site != null ? site.SiteFootprint : null;
            bool onSite = footprint != null && footprint.Contains(Construction.CoreVectors.V(transform.position));
            _withinWalls = IndoorRules.WithinWalls(onSite,
                onSite && Walls.StructureBetween(transform.position, _refugeChest),
                Utils.DistanceXZ(transform.position, _refugeDoor));
            return _withinWalls;
        }

        /// <summary>
        /// Blocks the hut for 300 s and clears the refuge, so the next GoIndoors chooses again.
        /// </summary>
        private void GiveUpRefuge(string why)
        {
            Log.Info(_citizen.CitizenName + " " + why + " hut " + _refugeId + " and tries another.");
            _badRefuges.Add(_refugeId, Time.time);
            _refugeId = "";
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0f;
            RefugesGivenUp++;
        }

        /// <summary>
        /// Attack shelters take the threat position into account; night and raid shelters don't.
        /// Their own hut is the home longhouse, else the workplace, else none.
        /// </summary>
        private void ChooseRefuge()
        {
            _refugeChosenAt = Time.time;
            var record = _citizen.Record;
            List<Refuge> refuges = Refuges.For(record.ColonyId);
            GroundPoint? threat = _indoors == IndoorReason.Attack && _hasThreatPos
                ? (GroundPoint?)Ground(_threatPos) : null;
            string ownHut = record.HasHome ? ResidenceModule.LonghouseOf(record.Home)
                          : record.IsEmployed ? record.Workplace : "";
            int index = IndoorRules.ChooseRefuge(refuges, ownHut, Ground(transform.position), threat,
                id => _badRefuges.IsBlocked(id, Time.time), _refugeId);
            string chosen = index >= 0 ? refuges[index].Id : "";
            // Same pick as before: nothing is reset, so spot and progress carry on.
            if (chosen == _refugeId) return;

            _refugeId = chosen;
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0f;
            if (chosen.Length == 0) return;

            var building = ColonyBuilding.FindById(chosen);
            // All refuge points take the building's height, or the settler's own when the building
            // isn't found.
            float floor = building != null ? building.transform.position.y : transform.position.y;
            var refuge = refuges[index];
            GroundPoint spot = ShelterSpot(refuge.Chest, refuge.Door, refuge.Inward, _citizen.Id, floor);
            _refugeSpot = new Vector3(spot.X, floor, spot.Z);
            // In their own longhouse, when a home position is stored, the residence's sleep spot
            // replaces the shelter spot.
            if (record.HasHome && chosen == ResidenceModule.LonghouseOf(record.Home) && record.HomePos != null)
            {
                Vector3? sleepSpot = ResidenceModule.SleepSpotOf(record.Home, this);
                if (sleepSpot.HasValue)
                    _refugeSpot = new Vector3(sleepSpot.Value.x, floor, sleepSpot.Value.z);
            }
            _refugeChest = new Vector3(refuge.Chest.X, floor, refuge.Chest.Z);
            _refugeDoor = new Vector3(refuge.Door.X, floor, refuge.Door.Z);
            _refugeOutward = new Vector3(-refuge.Inward.X, 0f, -refuge.Inward.Z);
            Log.Info($"{_citizen.CitizenName} goes into the {(building != null ? building.TypeId : "hut")} " +
                     $"{chosen} ({_indoors}).");
        }

        internal bool RaidAtHome
        {
            get { return RaidAtColony(); }
        }

        /// <summary>
        /// A guard brain decides from armed, the guards setting and retreat. Without a brain, an
        /// employed guard counts as on duty when GuardDuty.NeedsBrain says a brain is needed.
        /// </summary>
        private bool OnGuardDuty()
        {
            if (_job is Jobs.GuardJob guard)
                return GuardDuty.OnDuty(guard.Armed, ColonyConfig.GuardsEnabled.Value, guard.Retreating);
            var record = _citizen.Record;
            return record.IsEmployed && record.Job == "guard"
                && GuardDuty.NeedsBrain(_job != null, true, ColonyConfig.GuardsEnabled.Value,
                                        TowerHere(), _errors.Paused(Time.time));
        }

        private bool TowerHere()
        {
            var tower = ColonyBuilding.FindById(_citizen.Record.Workplace);
            return tower != null && tower.IsValid;
        }

        /// <summary>
        /// True when the current random event's range covers the colony's ground point. The stored
        /// colony position must have 3 components.
        /// </summary>
        private bool RaidAtColony()
        {
            if (RaidForTest) return _citizen.Record.HasColony;
            float[] colony = _citizen.Record.ColonyPos;
            RandomEvent raid = RandEventSystem.instance != null
                ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            return raid != null && colony != null && colony.Length == 3
                && IndoorRules.RaidCovers(new GroundPoint(raid.m_pos.x, raid.m_pos.z), raid.m_eventRange,
                                          new GroundPoint(colony[0], colony[2]), colony[1]);
        }

        private static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        /// <summary>
        /// Null unless the array has exactly 3 components. The height component is dropped.
        /// </summary>
        private static GroundPoint? GroundOf(float[] p)
        {
            if (p == null || p.Length != 3) return null;
            return new GroundPoint(p[0], p[2]);
        }

        /// <summary>
        /// False for a missing or malformed position, or when there is no scene.
        /// </summary>
        private static bool AreaLoaded(float[] pos)
        {
            return pos != null && pos.Length == 3 && ZNetScene.instance != null
                && ZNetScene.instance.IsAreaReady(Citizens.Citizen.ToVector3(pos));
        }

        /// <summary>
        /// Returns true only on ticks that count them arrived. Door walks, corner rounding and door
        /// detours return false while they run.
        /// </summary>
        public bool GoTo(Vector3 point, float stopDistance, bool hurry = false)
        {
            LastWalkAt = Time.time;
            // A new goal only when the point moved over 1 m. A target shifting 0.8 m keeps the old
            // goal and its arrived state.
            if (!_hasGoal || Utils.DistanceXZ(point, _goal) > 1f)
            {
                _goal = point;
                _hasGoal = true;
                _arrived = false;
                _arrivalNoted = false;
                _wayCheckAt = Time.time + UnityEngine.Random.Range(0f, 0.5f);
            }

            float stop = MoveRules.StopDistance(stopDistance);
            float distance = Utils.DistanceXZ(transform.position, point);
            // Being more than 4 m away counts as wanting to be elsewhere for TrappedWatch.
            if (distance > 4f)
                _trapped.Wanting(transform.position.x, transform.position.z, Time.time);

            // A door walk in progress owns all movement.
            if (_doors.Passing(point))
            {
                _arrived = false;
                return false;
            }

            // The wall check runs only when distance alone would count as arrival, so a goal
            // behind a wall isn't reached through it.
            bool wallInWay = !_arrived && MoveRules.Arrived(false, distance, stop) && WallBetween(point);
            _arrived = MoveRules.InReach(_arrived, distance, stop, wallInWay);
            if (_arrived)
            {
                StopMoving();
                _trapped.Arrived(transform.position.x, transform.position.z);
                _doors.Arrived();
                NoteArrival();
                return true;
            }

            _running = MoveRules.ShouldRun(_running, distance, hurry);

            // After leaving through a door they may first round its corner. If that leg finishes
            // and the door helper calls the corner failed, the door is forgotten.
            Vector3 corner = _doors.RoundAfterLeaving(transform.position, point);
            if (corner != point)
            {
                if (WalkLeg(corner, 0.5f) && _doors.CornerFailed(transform.position, corner))
                    _doors.ForgetLeft();
                if (TrappedWatch.CountsAsTrying(false, distance))
                    _trapped.Walking(transform.position.x, transform.position.z, Time.time);
                return false;
            }

            // With a wall in the way, the path must get them within 0.8 m instead of the usual
            // stop distance.
            bool pathDone = PathTo(point, wallInWay ? IndoorStopDistance : stop, _running);
            if (TrappedWatch.CountsAsTrying(pathDone, distance))
                _trapped.Walking(transform.position.x, transform.position.z, Time.time);

            // When the path ends short of the goal or inside a walled hut, a door is looked for
            // every 2 s, or 6 s after a look that didn't take over.
            if (!pathDone && Time.time >= _wayCheckAt)
            {
                _wayCheckAt = Time.time + WayCheckSeconds;
                var path = s_path(this);
                float gap = path.Count > 0 ? Utils.DistanceXZ(path[path.Count - 1], point) : 0f;
                Footprint walledHut = path.Count > 0 ? _doors.WalledHut(path[path.Count - 1], point) : null;
                if (DoorRules.LookForDoorNow(gap, walledHut != null))
                {
                    if (_doors.Consider(point, true, _dt, true, gap, walledHut)) return false;
                    _wayCheckAt = Time.time + EarlyLookAgainSeconds;
                }
            }

            // An unfinished path, a wall, or a door-first case lets the door helper try to take
            // over.
            if (!pathDone || wallInWay || DoorRules.TryDoorFirst(pathDone, distance, stop))
            {
                if (_doors.Consider(point, pathDone, _dt, false, float.NaN, null)) return false;
            }

            // MoveRules decides arrival at the path's end.
            if (!MoveRules.ReachedPathEnd(pathDone, distance, stop)) return false;
            _arrived = true;
            NoteArrival();
            StopMoving();
            _trapped.Arrived(transform.position.x, transform.position.z);
            return true;
        }

        /// <summary>
        /// float.MaxValue when there are no players.
        /// </summary>
        private static float NearestPlayer(Vector3 to)
        {
            float nearest = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null)
                    nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, to));
            }
            return nearest;
        }

        /// <summary>
        /// Requires more than 1.5 m above terrain on a roof piece for as long as RoofRules
        /// requires, with the hall area loaded. They are then moved to a free spot by the hall,
        /// near players or not, when TrappedWatch allows. Leaving the roof resets the clock.
        /// </summary>
        private bool RescueIfOnRoof()
        {
            Vector3 at = transform.position;
            float now = Time.time;
            float height = ZoneSystem.instance != null ? at.y - ZoneSystem.instance.GetGroundHeight(at) : 0f;
            if (height <= 1.5f || !OnRoofPiece(at))
            {
                _onRoofSince = -1f;
                return false;
            }
            if (_onRoofSince < 0f) _onRoofSince = now;
            if (!RoofRules.StuckUp(true, height, now - _onRoofSince)) return false;

            Vector3? hall = TownHallSpot();
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value))
                return false;
            Vector3? spot = FreeSpotNear(hall.Value, true, null);
            if (!spot.HasValue || !_trapped.ShouldMoveOffRoof(now)) return false;

            Vector3 placed = PlaceAt(spot.Value);
            _trapped.Moved(placed.x, placed.z, now);
            _onRoofSince = -1f;
            Rescues++;
            _rescuesHere++;
            Log.Info($"{_citizen.CitizenName} was up on a roof at {At(at)} ({height:0.0} m above the ground): " +
                     $"moved to {At(placed)} by the Town Hall.");
            Colony.Saga.Record(_citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
            return true;
        }

        /// <summary>
        /// The burning clock restarts whenever they stop burning or move away. Burning long enough
        /// in one place gets them moved by the hall, with the burning effect removed.
        /// </summary>
        private bool RescueIfBurning()
        {
            Vector3 at = transform.position;
            float now = Time.time;
            SEMan effects = _citizen.Body != null ? _citizen.Body.GetSEMan() : null;
            bool burning = effects != null && effects.HaveStatusEffect(SEMan.s_statusEffectBurning);
            if (!burning || _burningSince < 0f
                || !BurnRules.StillThere(at.x - _burningAt.x, at.z - _burningAt.z))
            {
                _burningSince = burning ? now : -1f;
                _burningAt = at;
                return false;
            }
            if (!BurnRules.StuckBurning(true, now - _burningSince)) return false;

            Vector3? hall = TownHallSpot();
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value))
                return false;
            Vector3? spot = FreeSpotNear(hall.Value, true, null);
            if (!spot.HasValue || !_trapped.ShouldMoveOffRoof(now)) return false;

            Vector3 placed = PlaceAt(spot.Value);
            effects.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            _trapped.Moved(placed.x, placed.z, now);
            _burningSince = -1f;
            Rescues++;
            _rescuesHere++;
            Log.Info(_citizen.CitizenName + " kept burning at " + At(at) + ": moved to " + At(placed) +
                     " by the Town Hall, the fire put out.");
            Colony.Saga.Record(_citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
            return true;
        }

        /// <summary>
        /// Casts from 0.3 m above the feet down 0.8 m, so a piece surface up to 0.5 m below counts.
        /// Its prefab name must contain "roof" in any case.
        /// </summary>
        private static bool OnRoofPiece(Vector3 at)
        {
            if (s_roofMask == 0)
                s_roofMask = LayerMask.GetMask("piece");
            if (!Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.8f, s_roofMask))
                return false;
            var piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            return piece != null
                && Utils.GetPrefabName(piece.gameObject).IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Skipped, with the trapped watch reset, when indoors or when the hall is unknown or not
        /// loaded. Until the watch is overdue, only spots more than 30 m from players are accepted.
        /// </summary>
        private void RescueIfBoxedIn()
        {
            Vector3 at = transform.position;
            float now = Time.time;
            Vector3? hall = TownHallSpot();
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value)
                || _indoors != IndoorReason.None)
            {
                _trapped.Arrived(at.x, at.z);
                return;
            }

            Vector3? spot = FreeSpotNear(hall.Value, _trapped.Overdue, null);
            if (!spot.HasValue)
            {
                if (!_toldNoFreeSpot)
                    Log.Info($"{_citizen.CitizenName} may be boxed in at {At(at)} " +
                             $"({_trapped.WalkedFor:0} s trying to walk, {_trapped.WantedFor:0} s wanting to be elsewhere), " +
                             "but there's no free spot by the Town Hall out of sight; they keep trying.");
                _toldNoFreeSpot = true;
                _trappedCheckAt = now + TrappedBackOffSeconds;
                return;
            }
            // A spot too close to where they stand isn't worth a move, so the watch is reset
            // instead.
            if (!TrappedWatch.WorthMoving(at.x, at.z, spot.Value.x, spot.Value.z))
            {
                _trapped.Arrived(at.x, at.z);
                return;
            }
            // TrappedWatch can also refuse based on the nearest player's distance. The check then
            // backs off 10 s.
            if (!_trapped.ShouldMove(NearestPlayer(at), false, now))
            {
                _trappedCheckAt = now + TrappedBackOffSeconds;
                return;
            }

            // Read before Moved, so the log shows the times from before the move.
            double walkedFor = _trapped.WalkedFor;
            double wantedFor = _trapped.WantedFor;
            Vector3 placed = PlaceAt(spot.Value);
            _trapped.Moved(placed.x, placed.z, now);
            _toldNoFreeSpot = false;
            Rescues++;
            _rescuesHere++;
            Log.Info($"{_citizen.CitizenName} was boxed in at {At(at)} (trying to walk for {walkedFor:0} s, " +
                     $"wanting to be elsewhere for {wantedFor:0} s): moved to {At(placed)} by the Town Hall.");
            Colony.Saga.Record(_citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
        }

        /// <summary>
        /// Checks each valid building whose room, shrunk 0.5 m, contains them. A camp without a
        /// door is skipped, and any other building without a door ends the search. If they stand on
        /// the room-centre side of the door, they are put 1.2 m inside it.
        /// </summary>
        private bool RescueIfWedgedInHut()
        {
            float now = Time.time;
            if (!_trapped.ShouldMoveInsideHut(now)) return false;

            Vector3 at = transform.position;
            foreach (var building in ColonyBuilding.All)
            {
                var site = building != null && building.IsValid
                    ? building.GetComponent<Construction.ConstructionModule>() : null;
                var room = site != null ? site.RoomFootprint : null;
                if (room == null || !room.Grow(-0.5f).Contains(Construction.CoreVectors.V(at))) continue;

                Door door = Construction.HutDoors.DoorOf(site);
                if (door == null && site.IsCamp) continue;
                int inside = door != null
                    ? DoorRules.SideOf(Construction.CoreVectors.V(door.transform.position),
                                       Construction.CoreVectors.V(door.transform.forward), room.Centre)
                    : 0;
                if (inside == 0) return false;
                if (DoorRules.SideOf(Construction.CoreVectors.V(door.transform.position),
                        Construction.CoreVectors.V(door.transform.forward), Construction.CoreVectors.V(at)) != inside)
                    continue;

                double walkedFor = _trapped.WalkedFor;
                _doors.Reset();
                Vector3 placed = PlaceAt(DoorUser.Spot(door, inside, 1.2f));
                _trapped.Moved(placed.x, placed.z, now);
                Rescues++;
                _rescuesHere++;
                Log.Info($"{_citizen.CitizenName} was wedged inside the {building.TypeId} at {At(at)} " +
                         $"(trying to walk for {walkedFor:0} s): moved to just inside its door at {At(placed)}.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the rescues, this has no player check and no rate limit. It fails only without a
        /// hall or a free spot.
        /// </summary>
        internal bool Recall()
        {
            Vector3 at = transform.position;
            Vector3? hall = TownHallSpot();
            Vector3? spot = hall.HasValue ? FreeSpotNear(hall.Value, true, null) : null;
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " was called back to the Town Hall, but there's no free spot by it; " +
                         "they stay at " + At(at) + ".");
                return false;
            }
            _doors.Reset();
            Vector3 placed = PlaceAt(spot.Value);
            _trapped.Arrived(placed.x, placed.z);
            Log.Info(_citizen.CitizenName + " was called back from " + At(at) + " to " + At(placed) + " by the Town Hall.");
            Colony.Saga.Record(_citizen.ColonyId, "recalled", new[] { _citizen.CitizenName });
            return true;
        }

        internal bool RecallToHut()
        {
            Vector3 at = transform.position;
            var hut = ColonyBuilding.FindById(_citizen.Record.Workplace);
            if (hut == null) return false;
            Vector3? spot = SpotOutside(hut.GetComponent<Construction.ConstructionModule>(), hut.transform.position);
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " was called back to their " + hut.TypeId +
                         ", but there's no free spot by it; they stay at " + At(at) + ".");
                return false;
            }
            _doors.Reset();
            Vector3 placed = PlaceAt(spot.Value);
            _trapped.Arrived(placed.x, placed.z);
            Log.Info(_citizen.CitizenName + " was called back from " + At(at) + " to " + At(placed) +
                     " by their " + hut.TypeId + ".");
            return true;
        }

        /// <summary>
        /// The inside of the door is the side holding the footprint centre. Spots along the outside
        /// are tried at each stand-off plus 0.5 m, then a free spot near a point 1.2 m outside (or
        /// near) that isn't within the footprint.
        /// </summary>
        private Vector3? SpotOutside(Construction.ConstructionModule site, Vector3 near)
        {
            Footprint ground = site != null ? site.SiteFootprint : null;
            Door door = site != null ? Construction.HutDoors.DoorOf(site) : null;
            int inside = door != null && ground != null
                ? DoorRules.SideOf(Construction.CoreVectors.V(door.transform.position),
                                   Construction.CoreVectors.V(door.transform.forward), ground.Centre)
                : 0;
            if (inside != 0)
            {
                foreach (float standOff in DoorRules.StandOffs)
                {
                    Vector3 spot = DoorUser.Spot(door, -inside, standOff + 0.5f);
                    if (StandsFree(spot)) return spot;
                }
            }
            return FreeSpotNear(inside != 0 ? DoorUser.Spot(door, -inside, 1.2f) : near, true,
                at => ground != null && ground.Contains(Construction.CoreVectors.V(at)));
        }

        /// <summary>
        /// Needs the network object owned here. Camps have no footprint, so they look near the
        /// piece; other sites look outside the door.
        /// </summary>
        internal bool MakeWay(Construction.ConstructionModule site, Vector3 piece, bool now, string builder)
        {
            if (OwnZdo() == null) return false;
            Vector3 at = transform.position;
            Vector3? spot = site != null && site.IsCamp ? FreeSpotNear(piece, true, null) : SpotOutside(site, piece);
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " would make way for " + builder +
                         ", but there's no free spot to go to; they stay at " + At(at) + ".");
                return false;
            }

            _freeTime.End();
            if (_lying) GetUp();
            if (_breakfast.Running) _breakfast.Interrupt();

            Vector3 to = spot.Value;
            // With now set they are teleported at once. Either way they walk to the target for 30
            // s, and because PlaceAt clears _makeWayUntil, it is set after the move.
            if (now)
            {
                _doors.Reset();
                to = PlaceAt(to);
                _trapped.Arrived(to.x, to.z);
            }
            _makeWayTo = to;
            _makeWayUntil = Time.time + 30f;
            _makingWay = true;
            Log.Info(now
                ? _citizen.CitizenName + " still stood where " + builder + " builds: moved from " + At(at) + " to " + At(to) + "."
                : _citizen.CitizenName + " makes way for " + builder + ": from " + At(at) + " to " + At(to) + ".");
            return true;
        }

        /// <summary>
        /// IndoorRules.Spot searches using HutTakes as the test. If the result still fails that
        /// test, it is used anyway and logged.
        /// </summary>
        internal static GroundPoint ShelterSpot(GroundPoint chest, GroundPoint door, GroundPoint inward,
                                                string settlerId, float floor)
        {
            var chestAt = new Vector3(chest.X, floor, chest.Z);
            GroundPoint spot = IndoorRules.Spot(chest, door, inward, settlerId,
                p => HutTakes(new Vector3(p.X, floor, p.Z), chestAt));
            if (!HutTakes(new Vector3(spot.X, floor, spot.Z), chestAt))
                Log.Info($"No shelter spot clear of the walls and furniture round the chest at " +
                         $"({chest.X:0.0}, {chest.Z:0.0}): the one as before");
            return spot;
        }

        /// <summary>
        /// Clear means the capsule (spheres at 0.65 and 1.6 m, radius 0.35, so 0.3 to 1.95 m) meets
        /// no solid layer and no structure stands between chest and spot.
        /// </summary>
        private static bool HutTakes(Vector3 spot, Vector3 chest)
        {
            if (s_solidMask == 0)
                s_solidMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
            return !Physics.CheckCapsule(spot + Vector3.up * 0.65f, spot + Vector3.up * 1.6f, LegRadius,
                                         s_solidMask, QueryTriggerInteraction.Ignore)
                && !Walls.StructureBetween(chest, spot);
        }

        /// <summary>
        /// Capsule spheres at 0.5 and 1.6 m with radius 0.4 cover 0.1 to 2.0 m, and the mask
        /// includes characters and vehicles.
        /// </summary>
        private static bool StandsFree(Vector3 spot)
        {
            if (s_standMask == 0)
                s_standMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid",
                                                "Default_small", "character", "vehicle");
            return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, KneeHeight,
                                         s_standMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The hall's live position, else the stored colony position, else null.
        /// </summary>
        private Vector3? TownHallSpot()
        {
            var hall = ColonyBuilding.FindTownHall(_citizen.ColonyId);
            if (hall != null) return hall.transform.position;
            float[] pos = _citizen.Record.ColonyPos;
            if (pos == null || pos.Length != 3) return null;
            return new Vector3(pos[0], pos[1], pos[2]);
        }

        /// <summary>
        /// Sets the per-tick request first. With free time switched off, any active free time ends
        /// and they just walk to the anchor, stopping within 4 m.
        /// </summary>
        public void FreeTime(Vector3 anchor)
        {
            _freeTimeAsked = true;
            if (!ColonyConfig.FreeTime.Value)
            {
                if (_freeTime.Active) _freeTime.End();
                if (GoTo(anchor, 4f, false)) Idle();
                return;
            }
            _freeTime.Tick(anchor);
        }

        /// <summary>
        /// Evening needs both evening gathering and going indoors at night switched on, the evening
        /// day phase, and a usable refuge in the colony.
        /// </summary>
        private bool Evening()
        {
            if (EnvMan.instance == null || !ColonyConfig.EveningGathering.Value
                || !ColonyConfig.SettlersGoIndoorsAtNight.Value)
                return false;
            if (TheDay.Phase(EnvMan.instance.GetDayFraction(), EnvMan.IsNight()) != DayPhase.Evening)
                return false;
            var record = _citizen.Record;
            return record.HasColony && Refuges.For(record.ColonyId).Exists(h => h.Usable);
        }

        internal void WorkOutMoodForTest()
        {
            Citizens.MoodTracker.WorkOut(_citizen);
        }

        /// <summary>
        /// They keep walking until they reach the hall or the walk-in watch times out. Without a
        /// hall they count as arrived at once, and on timeout they are placed by it.
        /// </summary>
        private void WalkIn(CitizenRecord record, float dt)
        {
            _walkIn.Walk(dt);
            _citizen.Status = "$vc_status_arriving";
            ShowOrigin(record);
            Vector3? hall = TownHallSpot();
            bool there = hall.HasValue && GoTo(hall.Value, 4f, false);
            if (!there && !_walkIn.TimedOut && hall.HasValue) return;

            if (!there)
            {
                Log.Info($"{record.Name} didn't get to the Town Hall in 180 s of walking; they are placed there.");
                PlaceByHall();
            }
            Idle();
            _citizen.MarkArriving(false);
            ClearOrigin(record);
            _citizen.GetComponent<Citizens.SettlerPose>()?.Gesture("emote_wave");
            Log.Info(record.Name + " has arrived at the Town Hall.");
        }

        /// <summary>
        /// Prefers a spot more than 30 m from players, then any spot. Nothing happens without a
        /// hall or a spot.
        /// </summary>
        private void PlaceByHall()
        {
            Vector3? hall = TownHallSpot();
            Vector3? spot = null;
            if (hall.HasValue)
                spot = FreeSpotNear(hall.Value, false, null) ?? FreeSpotNear(hall.Value, true, null);
            if (!spot.HasValue) return;
            _doors.Reset();
            Vector3 placed = PlaceAt(spot.Value);
            _trapped.Arrived(placed.x, placed.z);
        }

        /// <summary>
        /// Written only when the stored value differs.
        /// </summary>
        private void ShowOrigin(CitizenRecord record)
        {
            var zdo = OwnZdo();
            if (zdo != null && zdo.GetString("vc_doing", "") != (record.Origin ?? ""))
                zdo.Set("vc_doing", record.Origin ?? "");
        }

        /// <summary>
        /// Resets the walk-in watch. The shared value is cleared only while it still holds this
        /// origin.
        /// </summary>
        private void ClearOrigin(CitizenRecord record)
        {
            _walkIn.Reset();
            var zdo = OwnZdo();
            if (zdo != null && !string.IsNullOrEmpty(record.Origin) && zdo.GetString("vc_doing", "") == record.Origin)
                zdo.Set("vc_doing", "");
        }

        /// <summary>
        /// Null unless this peer owns the object.
        /// </summary>
        private ZDO OwnZdo()
        {
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return null;
            return view.GetZDO();
        }

        internal FreeTimeRoutine FreeTimeState
        {
            get { return _freeTime; }
        }

        internal bool IndoorsNow
        {
            get { return _indoors != IndoorReason.None; }
        }

        /// <summary>
        /// Ends free time, bed and breakfast and cancels making way. It lifts the spot 0.1 m, moves
        /// transform and rigidbody, zeroes velocity, resets air altitude and forces a fresh path.
        /// </summary>
        private Vector3 PlaceAt(Vector3 spot)
        {
            _freeTime.End();
            if (_lying) GetUp();
            if (_breakfast.Running) _breakfast.Interrupt();
            _makeWayUntil = 0f;

            Vector3 placed = spot + Vector3.up * 0.1f;
            transform.position = placed;
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = placed;
                body.linearVelocity = Vector3.zero;
            }
            s_maxAirAltitude(_citizen.Body) = placed.y;
            ForgetPath();
            StopMoving();
            return placed;
        }

        /// <summary>
        /// Tries rings of 3, 4.5, 6 and 8 m, eight directions 45 degrees apart starting at +x, and
        /// returns the first spot that fits. The third spot on the first ring is (centre.x,
        /// centre.z + 3).
        /// </summary>
        private Vector3? FreeSpotNear(Vector3 centre, bool anyway, Func<Vector3, bool> skip = null)
        {
            if (s_standMask == 0)
                s_standMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid",
                                                "Default_small", "character", "vehicle");
            float centreGround = ZoneSystem.instance.GetGroundHeight(centre);

            var fires = new List<FireRing>();
            foreach (var fire in Colony.ColonyPlaces.Fires(_citizen.ColonyId))
            {
                if (fire != null && fire.Valid)
                    fires.Add(new FireRing(fire.Position.x, fire.Position.z, fire.Radius));
            }

            foreach (float radius in new[] { 3f, 4.5f, 6f, 8f })
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    var spot = new Vector3(centre.x + Mathf.Cos(angle) * radius, 0f,
                                           centre.z + Mathf.Sin(angle) * radius);
                    float ground = ZoneSystem.instance.GetGroundHeight(spot);
                    float solid = ZoneSystem.instance.GetSolidHeight(spot);
                    // A spot counts as on the ground when solid height is within 0.3 m of terrain,
                    // or as a level floor when within 0.5 m of the centre's height. Floor spots
                    // use the centre's ground for the tests that follow.
                    bool onGround = solid - ground <= 0.3f;
                    bool level = Mathf.Abs(solid - centre.y) <= 0.5f;
                    if (!onGround && !level) continue;

                    spot.y = onGround ? ground : solid;
                    if (!onGround) ground = centreGround;
                    // Rejects water, ground more than 2 m off the centre's, spots within 30 m of
                    // players unless anyway is set, blocked standing room, fire rings and skipped
                    // spots.
                    if (ground < ZoneSystem.instance.m_waterLevel || Mathf.Abs(ground - centreGround) > 2f) continue;
                    if (!anyway && NearestPlayer(spot) <= 30f) continue;
                    if (Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, KneeHeight,
                                             s_standMask, QueryTriggerInteraction.Ignore)
                        || !RescueSpot.ClearOfFires(spot.x, spot.z, fires))
                        continue;
                    if (skip != null && skip(spot)) continue;
                    return spot;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a comma list such as "2 errors, 1 rescue". Walking without progress is named in
        /// preference to wanting.
        /// </summary>
        internal string Troubles()
        {
            var parts = new List<string>();
            void Count(int n, string one, string many)
            {
                if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}");
            }
            Count(_errorsSeen, "error", "errors");
            Count(_rescuesHere, "rescue", "rescues");
            Count(RefugesGivenUp, "refuge given up", "refuges given up");
            Count(_hops, "hop", "hops");
            Count(_sidesteps, "step aside", "steps aside");
            if (_trapped.WalkedFor >= StuckReportSeconds)
                parts.Add($"walking {_trapped.WalkedFor:0} s without getting anywhere");
            else if (_trapped.WantedFor >= StuckReportSeconds)
                parts.Add($"wanting to be elsewhere {_trapped.WantedFor:0} s without getting anywhere");
            return string.Join(", ", parts);
        }

        private static string At(Vector3 p)
        {
            return $"({p.x:0.0}, {p.y:0.0}, {p.z:0.0})";
        }

        /// <summary>
        /// Probes 1.5 m ahead, from 1.5 m up and 3 m down. The step passes when it hits something
        /// no more than 0.6 m below the feet and not under water.
        /// </summary>
        private static bool SafeStep(Vector3 me, Vector3 direction)
        {
            if (s_wallMask == 0)
                s_wallMask = LayerMask.GetMask("piece");
            Vector3 ahead = me + direction * 1.5f;
            int mask = s_wallMask | LayerMask.GetMask("terrain", "Default", "static_solid");
            if (!Physics.Raycast(ahead + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, mask,
                                 QueryTriggerInteraction.Ignore))
                return false;
            return hit.point.y > me.y - 0.6f && hit.point.y >= ZoneSystem.instance.m_waterLevel;
        }

        /// <summary>
        /// Logged once per component.
        /// </summary>
        private void LogMovementSettings()
        {
            if (_movementLogged) return;
            _movementLogged = true;
            var body = _citizen.Body;
            var rigidbody = GetComponent<Rigidbody>();
            var view = GetComponent<ZNetView>();
            Log.Info($"{_citizen.CitizenName} movement: walk {body.m_walkSpeed}, jog {body.m_speed}, " +
                     $"sprint {body.m_runSpeed}, " +
                     $"turn {body.m_turnSpeed}/{body.m_runTurnSpeed}, turn-while-walking {m_moveMinAngle} deg, " +
                     "interpolation " + (rigidbody != null ? rigidbody.interpolation.ToString() : "none") +
                     ", network " + (view != null ? view.m_type.ToString() + (view.m_distant ? " distant" : "") : "none") +
                     ", " + _citizen.DescribeBody());
        }

        /// <summary>
        /// Pathfinder walk with hop and sidestep recovery.
        /// </summary>
        internal bool WalkTowards(Vector3 point, float stopDistance)
        {
            return PathTo(point, stopDistance, _running);
        }

        /// <summary>
        /// Direct move with no recovery.
        /// </summary>
        internal bool WalkPlain(Vector3 point, float stopDistance)
        {
            return MoveTo(_dt, point, stopDistance, false);
        }

        /// <summary>
        /// During a sidestep they move along it and report not done. Otherwise the base MoveTo
        /// walks, and when it isn't done Unstuck may ask for a hop (jump, fresh path) or a
        /// sidestep.
        /// </summary>
        private bool PathTo(Vector3 point, float stopDistance, bool run)
        {
            Vector3 at = transform.position;
            if (Time.time < _sidestepUntil)
            {
                MoveTowards(_sidestep, false);
                return false;
            }
            if (MoveTo(_dt, point, stopDistance, run)) return true;

            switch (_unstuck.Check(at.x, at.z, Time.time, Utils.DistanceXZ(at, point)))
            {
                case UnstuckMove.Hop:
                    _hops++;
                    Log.Info($"{_citizen.CitizenName} hasn't moved for 3 s on the way to " +
                             $"({point.x:0.0}, {point.z:0.0}): they hop (at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}))");
                    _citizen.Body.Jump(false);
                    ForgetPath();
                    break;
                case UnstuckMove.Sidestep:
                    // Right is up crossed with the goal direction, or with the facing when the
                    // goal is within 0.1 m; a goal toward +z gives right as +x. The preferred side
                    // is tried, then the other, and nothing happens if neither has footing.
                    Vector3 toGoal = point - at;
                    toGoal.y = 0f;
                    Vector3 right = Vector3.Cross(Vector3.up,
                        toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : transform.forward);
                    int side = SafeStep(at, right * _unstuck.Side) ? _unstuck.Side
                             : SafeStep(at, -right * _unstuck.Side) ? -_unstuck.Side : 0;
                    if (side != 0)
                    {
                        _sidesteps++;
                        _sidestep = right * side;
                        _sidestepUntil = Time.time + 0.5f;
                        ForgetPath();
                        Log.Info($"{_citizen.CitizenName} still hasn't moved on the way to " +
                                 $"({point.x:0.0}, {point.z:0.0}): they step to the " +
                                 $"{(side > 0 ? "right" : "left")} (at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}))");
                        MoveTowards(_sidestep, false);
                    }
                    break;
            }
            return false;
        }

        internal void Hop()
        {
            _citizen.Body.Jump(false);
        }

        /// <summary>
        /// Heading along the current path, worked out by DoorRules from position, path points and
        /// facing.
        /// </summary>
        internal Vector3 WayHeading()
        {
            var path = s_path(this);
            return Construction.CoreVectors.U(DoorRules.WayHeading(
                Construction.CoreVectors.V(transform.position),
                path != null ? path.ConvertAll(new Converter<Vector3, Vec3>(Construction.CoreVectors.V)) : null,
                Construction.CoreVectors.V(transform.forward)));
        }

        /// <summary>
        /// Resets straight-leg state for a fresh walk.
        /// </summary>
        internal void NewLegs()
        {
            _legsOff = false;
            _legWatch.Start();
            _legClearUntil = 0f;
            _legWasStraight = false;
        }

        /// <summary>
        /// Walks straight while LegClear allows and they aren't stalled, returning true within
        /// stopDistance. A stall switches to the pathfinder until NewLegs. Coming off a straight
        /// stretch forgets the old path first.
        /// </summary>
        internal bool WalkLeg(Vector3 aim, float stopDistance)
        {
            Vector3 at = transform.position;
            if (!_legsOff && LegClear(at, aim))
            {
                if (Utils.DistanceXZ(at, aim) <= stopDistance)
                {
                    StopMoving();
                    return true;
                }
                if (!_legWatch.Stuck(at.x, at.z, Time.time))
                {
                    Vector3 direction = aim - at;
                    direction.y = 0f;
                    MoveTowards(direction.normalized, _running);
                    _legWasStraight = true;
                    return false;
                }
                _legsOff = true;
                ForgetPath();
                Log.Info($"{_citizen.CitizenName} is stopped on the straight way to ({aim.x:0.0}, {aim.z:0.0}) " +
                         $"at {At(at)}: the game's own way from here");
            }
            if (_legWasStraight)
            {
                _legWasStraight = false;
                ForgetPath();
            }
            return PathTo(aim, stopDistance, _running);
        }

        /// <summary>
        /// Reuses its answer for 0.3 s while the aim moves less than 0.3 m. Otherwise it rereads
        /// the colony's fires and tests again.
        /// </summary>
        private bool LegClear(Vector3 me, Vector3 aim)
        {
            if (Time.time < _legClearUntil && Utils.DistanceXZ(aim, _legAim) < 0.3f)
                return _legClear;
            _legAim = aim;
            _legClearUntil = Time.time + 0.3f;
            _legFires.Clear();
            foreach (var fire in Colony.ColonyPlaces.Fires(_citizen.ColonyId))
            {
                if (fire != null && fire.Valid)
                    _legFires.Add(new FireRing(fire.Position.x, fire.Position.z, fire.Radius));
            }
            _legClear = StraightClear(me, aim, _legFires);
            return _legClear;
        }

        /// <summary>
        /// The leg must be at most 30 m, and anything under 5 cm is clear. Both ends must be near
        /// terrain, the line must miss fire rings, and a capsule swept from 0.4 to 1.8 m must hit
        /// nothing.
        /// </summary>
        private static bool StraightClear(Vector3 me, Vector3 aim, List<FireRing> fires)
        {
            Vector3 way = aim - me;
            way.y = 0f;
            float length = way.magnitude;
            if (length > LegReach || ZoneSystem.instance == null) return false;
            if (length < 0.05f) return true;
            if (Mathf.Abs(me.y - ZoneSystem.instance.GetGroundHeight(me)) > LegOnGround
                || Mathf.Abs(aim.y - ZoneSystem.instance.GetGroundHeight(aim)) > 0.5f)
                return false;
            if (HutWay.PassesFire(Construction.CoreVectors.V(me), Construction.CoreVectors.V(aim), fires))
                return false;

            Vector3 direction = way / length;
            if (s_legMask == 0)
                s_legMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small", "vehicle", "pathblocker");
            Vector3 bottom = me + Vector3.up * (KneeHeight + LegRadius);
            Vector3 top = me + Vector3.up * (LegTop - LegRadius);
            if (Physics.CapsuleCast(bottom, top, LegRadius, direction, length, s_legMask, QueryTriggerInteraction.Ignore))
                return false;

            float water = ZoneSystem.instance.m_waterLevel;
            float lastGround = ZoneSystem.instance.GetGroundHeight(me);
            // Terrain is sampled each metre and at the end, so a 2.5 m leg is sampled at 1, 2 and
            // 2.5 m. Each sample must be at least 0.5 m above water, within 0.5 m of the last one,
            // and not within 1 m of a burning area.
            for (float step = 1f; step < length + 1f; step++)
            {
                Vector3 point = me + direction * Mathf.Min(step, length);
                float ground = ZoneSystem.instance.GetGroundHeight(point);
                if (ground < water + 0.5f || Mathf.Abs(ground - lastGround) > 0.5f) return false;
                if (EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, 1f) != null) return false;
                lastGround = ground;
            }
            return true;
        }

        /// <summary>
        /// Distances under 1 cm are ignored.
        /// </summary>
        internal void StepTowards(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f)
                MoveTowards(direction.normalized, false);
        }

        internal bool CanWalkTo(Vector3 point)
        {
            return HavePath(point);
        }

        /// <summary>
        /// Pathfinder check between two arbitrary points. False when there is no pathfinder.
        /// </summary>
        internal bool WayReaches(Vector3 from, Vector3 to)
        {
            return Pathfinding.instance != null && Pathfinding.instance.HavePath(from, to, m_pathAgentType);
        }

        internal bool UsingDoor
        {
            get { return _doors.Busy; }
        }

        internal Vector3 WalkGoal
        {
            get { return _goal; }
        }

        internal bool WalkArrived
        {
            get { return _arrived; }
        }

        // How many times they've reached a goal they walked to, and where it was
        internal int Arrivals { get; private set; }
        internal Vector3 ArrivedGoal { get; private set; }

        /// <summary>
        /// Counted once per goal.
        /// </summary>
        private void NoteArrival()
        {
            if (_arrivalNoted) return;
            _arrivalNoted = true;
            Arrivals++;
            ArrivedGoal = _goal;
        }

        // What the watch prints about their movement, for the self-test that asks where a
        // settler is going: the way they walk (its final point), the goal, the nearest door
        // and whether it's open, and the test walk if there is one
        internal string WatchState()
        {
            var sb = new System.Text.StringBuilder();
            var path = s_path(this);
            if (path != null && path.Count > 0)
            {
                var end = path[path.Count - 1];
                sb.Append($"path {path.Count} points to ({end.x:0.0}, {end.z:0.0})");
            }
            else sb.Append("no path");
            if (_hasGoal)
                sb.Append($", goal ({_goal.x:0.0}, {_goal.z:0.0}) " +
                          $"{Utils.DistanceXZ(transform.position, _goal):0.0} m off");

            // Only doors within 4 m are considered.
            Door nearest = null;
            float nearestD = 4f;
            foreach (var d in Jobs.WorldScan.Doors())
            {
                if (d == null) continue;
                float dd = Utils.DistanceXZ(d.transform.position, transform.position);
                if (dd < nearestD) { nearestD = dd; nearest = d; }
            }
            if (nearest != null)
                sb.Append($", {Utils.GetPrefabName(nearest.gameObject)} {nearestD:0.0} m, " +
                          $"{(DoorUser.IsOpen(nearest) ? "open" : "closed")}");
            if (_doors.Busy) sb.Append(", going through a door");
            if (_indoors != IndoorReason.None)
                sb.Append($", indoors: {_indoors}");
            if (Time.time < _testWalkUntil)
                sb.Append($", test walk to ({_testWalkTo.x:0.0}, {_testWalkTo.z:0.0})");
            return sb.ToString();
        }

        internal string ColonyGoneForTest
        {
            get
            { return $"{_colonyGone.Streak} in a row, last {_colonyGone.Last}"; }
        }

        // How many close-doors-behind walks they've started
        internal int DoorPasses
        {
            get { return _doors.Passes; }
        }

        // Whether a building piece stands between the settler and the goal, other than the
        // piece the goal itself sits on
        private bool WallBetween(Vector3 goal)
        {
            if (s_wallMask == 0)
                s_wallMask = LayerMask.GetMask("piece");
            Vector3 from = transform.position + Vector3.up * KneeHeight;
            Vector3 to = goal + Vector3.up * KneeHeight;
            if (!Physics.Linecast(from, to, out RaycastHit hit, s_wallMask, QueryTriggerInteraction.Ignore))
                return false;
            // A hit with no Piece counts as a wall. A piece within 0.5 m of the goal is the one
            // the goal stands on.
            var piece = hit.collider.GetComponentInParent<Piece>();
            return piece == null || Utils.DistanceXZ(piece.transform.position, goal) > 0.5f;
        }

        // What the game's own way runs out short by, for the path the pathfinder made between these two points
        internal float WayEndGap(Vector3 from, Vector3 to)
        { return WayEndGap(from, to, out _); }

        // As WayEndGap(), and how far vertically the way ends short
        internal float WayEndGap(Vector3 from, Vector3 to, out float heightOff)
        {
            heightOff = float.NaN;
            var pf = Pathfinding.instance;
            // float.MaxValue when there is no path; heightOff then stays NaN.
            if (pf == null || !pf.GetPath(from, to, s_way, m_pathAgentType, false, true, false)
                || s_way.Count == 0) return float.MaxValue;
            var end = s_way[s_way.Count - 1];
            heightOff = to.y - end.y;
            return Utils.DistanceXZ(end, to);
        }

        // Makes the game's own walk look for a fresh way on its next step
        internal void ForgetPath()
        {
            s_lastFindPathTime(this) = -1000f;
        }

        internal void ForgetDoorsForTest()
        {
            _doors.ForgetForTest();
        }

        // The game's own way from one point to another, fresh
        internal List<Vector3> WayForTest(Vector3 from, Vector3 to)
        {
            var path = new List<Vector3>();
            if (Pathfinding.instance != null)
                Pathfinding.instance.GetPath(from, to, path, m_pathAgentType, false, true, false);
            return path;
        }

        // The way they are walking right now
        internal List<Vector3> WayForTest()
        {
            var path = s_path(this);
            return path == null ? new List<Vector3>() : new List<Vector3>(path);
        }

        internal void TestWalk(Vector3 point, float seconds, bool hurry = false)
        {
            _testWalkTo = point;
            _testWalkUntil = Time.time + seconds;
            _testWalkHurry = hurry;
            TestWalkDone = false;
        }

        internal VikingColonies.Jobs.Job JobForTest
        {
            get { return _job; }
        }

        /// <summary>
        /// Feeds 31 s of walking samples at half-second steps, all at the current position, then
        /// tries the wedged rescue.
        /// </summary>
        internal bool WedgeForTest()
        {
            Vector3 at = transform.position;
            double now = Time.time;
            for (double t = now - 30d - 1d; t <= now; t += 0.5)
                _trapped.Walking(at.x, at.z, t);
            return RescueIfWedgedInHut();
        }

        internal bool TestWalkDone { get; private set; }

        internal int RefugesGivenUp { get; private set; }   // times a hut they'd run into turned out unusable

        internal string RefugeForTest
        {
            get { return _refugeId; }
        }

        internal bool WallBetweenForTest(Vector3 goal)
        {
            return WallBetween(goal);
        }

        internal bool NothingBetween(Vector3 goal)
        {
            return !WallBetween(goal);
        }

        internal string RefugeIdForTest
        {
            get { return _refugeId; }
        }

        internal bool InsideForTest
        {
            get { return _inside; }
        }

        internal Vector3 RefugeChestForTest
        {
            get { return _refugeChest; }
        }

        internal void ForgetBadRefugesForTest()
        {
            _badRefuges = new TargetBlacklist(300d);
        }

        // Looking at a point, and whether they're facing it
        public void Face(Vector3 point)
        {
            LookAt(point);
        }

        public bool IsFacing(Vector3 point)
        {
            return IsLookingAt(point, 20f, false);
        }

        public void Idle()
        {
            StopMoving();
        }

        // The right hand's held item
        private static HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef()
        {
            try
            { return HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"); }
            catch (Exception) { return null; }
        }

        // The monster they're standing up to (null when there's none)
        internal Character FightTarget
        {
            get { return _fightTarget; }
        }

        private bool Fighting
        {
            get { return _fightTarget != null; }
        }

        internal void NoteBlowLanded()
        {
            _lastBlowAt = Time.time;
        }

        // What they'd do about a monster, the way things stand right now: carry on, flee, or
        // stand and fight
        private StandUpChoice DecideAbout(Character other, float distance, int hallLevel)
        {
            // StandUp gets: whether the monster is weak, whether it targets them, distance, a hit
            // from over 8 m in the last 5 s, health, standing ground, trait, raid or alarm, and
            // the fight-back setting.
            var me = _citizen.Body;

            string name = Utils.GetPrefabName(other.gameObject);
            var monsterAI = other.GetComponent<MonsterAI>();
            bool meaning = monsterAI != null && monsterAI.GetTargetCreature() == me;
            // Hit from afar: an arrow or the like
            bool shot = Time.time - _citizen.LastMonsterHitTime <= 5d
                && _citizen.LastMonsterHitDistance > 8f;

            bool raid = RaidAtColony() || TownHallModule.ColonyAlarmFor(_citizen.ColonyId, out Vector3 raidSite);

            var choice = StandUp.Decide(WeakRules.IsWeakFor(name, other.GetLevel(), hallLevel), meaning,
                                  distance, shot, me.GetHealthPercentage(),
                                  _standGround.Standing(name, Time.time),
                                  _citizen.TraitKind, raid, ColonyConfig.SettlersFightBack.Value);

            // No fight with a monster they can't reach or have already given up on
            if (choice == StandUpChoice.Fight
                && (!Reachable(other) || _fightGivenUp.IsBlocked(IdOf(other), Time.time)))
                return StandUpChoice.CarryOn;
            return choice;
        }

        /// <summary>
        /// Height above terrain, swimming and flying decide whether the target can be reached.
        /// </summary>
        private static bool Reachable(Character c)
        {
            var at = c.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return FightRules.Reachable(c.IsSwimming(), c.IsFlying(), at.y - ground);
        }

        /// <summary>
        /// The network id when valid, else the Unity instance id.
        /// </summary>
        private static string IdOf(Character c)
        {
            var view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) return view.GetZDO().m_uid.ToString();
            return c.GetInstanceID().ToString();
        }

        // Still worth fighting: whether it's there, aiming at them, and how far it is now
        private bool KeepsFighting(out float distance)
        {
            // Also requires health above half.
            distance = float.PositiveInfinity;
            var target = _fightTarget;
            if (target == null) return false;
            bool here = !target.IsDead() && target.gameObject.activeInHierarchy;
            var monsterAI = here ? target.GetComponent<MonsterAI>() : null;
            distance = here ? Vector3.Distance(transform.position, target.transform.position)
                            : float.PositiveInfinity;
            return FightRules.KeepTarget(here, monsterAI != null && monsterAI.GetTargetCreature() == _citizen.Body,
                                         distance)
                && _citizen.Body.GetHealthPercentage() > 0.5f;
        }

        // Picks the monster out and puts away what they hold when it's no weapon
        private void StartFight(Character target, float distance)
        {
            // Retargeting waits while a swing is in progress.
            if (Fighting)
            {
                if (_citizen.Body.InAttack()) return;
                Jobs.SwingLog.EndSwing(_citizen);
                Log.Info(_citizen.CitizenName + " turns to the " + target.m_name);
                Aim(target, distance);
                return;
            }

            if (_breakfast.Running) _breakfast.Interrupt();
            Aim(target, distance);

            var body = _citizen.Body;
            var held = s_rightItem != null ? s_rightItem(body) : null;
            // Holding nothing counts as fists. A held item FightRules classes as fists is
            // unequipped and remembered.
            bool fists = held == null || FightRules.Hand(held.m_shared.m_itemType.ToString(),
                                                          held.m_shared.m_skillType.ToString())
                         == FightHand.Fists;
            if (held != null && fists)
            {
                body.UnequipItem(held, false);
                _putAwayForFight = held;
            }

            Log.Info($"{_citizen.CitizenName} stands up to the {target.m_name} " +
                     $"({(fists ? "fists" : Localization.instance.Localize(held.m_shared.m_name))}, " +
                     $"{distance:0.0} m away)");
        }

        /// <summary>
        /// Resets the fight clock, blow time, start distance and start point for the new target.
        /// </summary>
        private void Aim(Character target, float distance)
        {
            _fightTarget = target;
            _fightSince = Time.time;
            _lastBlowAt = float.NegativeInfinity;
            _fightStartDistance = distance;
            _fightFrom = transform.position;
        }

        private void EndFight(string why, bool resume)
        {
            // Does nothing unless fighting or holding an unequipped item.
            if (!Fighting && _putAwayForFight == null) return;
            Log.Info($"{_citizen.CitizenName} stops fighting" +
                     (Fighting ? " the " + _fightTarget.m_name : "") + ": " + why);
            Jobs.SwingLog.EndSwing(_citizen);
            _fightTarget = null;
            _fightEndedAt = Time.time;
            var body = _citizen.Body;
            if (_putAwayForFight != null && body.GetInventory().ContainsItem(_putAwayForFight))
                body.EquipItem(_putAwayForFight, false);
            _putAwayForFight = null;
            // The status is restored as StandUp says, when it gives one.
            string wasStatus = StandUp.StatusAfterFight(_citizen.Status, _citizen.Record.IsEmployed);
            if (wasStatus != null)
                _citizen.Status = wasStatus;
            if (!resume) return;
            try { _job?.Resume(); }
            catch (Exception e) { OnWorkError(e, "in their work"); }
        }

        // Giving up on this monster for a while
        private void GiveUpFight(string why)
        {
            if (_fightTarget != null)
                _fightGivenUp.Add(IdOf(_fightTarget), Time.time);
            EndFight(why, true);
        }

        // One step of healing, never past full
        private void HealStep()
        {
            // Healing.Step gets the health fraction, time since damage and whether they lie in
            // bed. Health is only ever raised.
            var me = _citizen.Body;
            if (me == null || me.IsDead()) return;
            float max = me.GetMaxHealth();
            if (max <= 0f) return;
            float was = me.GetHealth() / max;
            float now = Healing.Step(was, (float)(Time.time - _citizen.LastDamageTime), _lying);
            if (now > was + 0.0001f) me.SetHealth(now * max);
        }

        // A weak monster they just fled from counts toward standing their ground next time
        private void NoteFleeFrom(Character other, int hallLevel)
        {
            // Strong monsters don't count. The log fires on the flee that turns standing ground
            // on.
            string name = Utils.GetPrefabName(other.gameObject);
            if (!WeakRules.IsWeakFor(name, other.GetLevel(), hallLevel)) return;
            bool was = _standGround.Standing(name, Time.time);
            _standGround.NoteFlee(name, Time.time);
            if (!was && _standGround.Standing(name, Time.time))
                Log.Info($"{_citizen.CitizenName} stands their ground: fled from the {other.m_name} " +
                         "3 times in 10 minutes");
        }

        // Chasing and swinging, until the monster's gone, out of reach or too far off
        private bool FightOff()
        {
            // Each failing check ends the fight and returns false, letting Tick go on.
            var target = _fightTarget;
            if (target == null || target.IsDead() || !target.gameObject.activeInHierarchy)
            { EndFight("it's gone", true); return false; }

            float dist = Utils.DistanceXZ(transform.position, target.transform.position);
            if (dist > 12f) { EndFight("it's off", true); return false; }

            var me = _citizen.Body;
            var weapon = me.GetCurrentWeapon();
            // Reach is at least 1.5 m plus the target's radius; an attack range of 2.2 and a
            // radius of 0.5 give 2.7 m.
            float reach = Mathf.Max(1.5f, weapon != null
                ? weapon.m_shared.m_attack.m_attackRange : 1.5f) + target.GetRadius();

            if (!Reachable(target)) { GiveUpFight("out of reach"); return false; }

            if (FightRules.TooFarFromStart(Utils.DistanceXZ(transform.position, _fightFrom), reach))
            { GiveUpFight("it drew them too far"); return false; }

            if (FightRules.GivesUp(Time.time - Mathf.Max(_fightSince, _lastBlowAt), _fightStartDistance))
            { GiveUpFight("no blow lands"); return false; }

            _citizen.Status = "$vc_status_fighting_off " + target.GetHoverName();
            Vector3 at = target.transform.position;
            const float StopShort = 0.8f;
            // Beyond reach they path there when more than 3 m beyond it, stopping at 80% of reach,
            // and otherwise take a direct step. With 2.7 m reach, 7 m away walks and 4 m away
            // steps.
            if (dist > reach)
            {
                if (dist > reach + 3f) GoTo(at, reach * StopShort, true);
                else StepTowards(at);
                return true;
            }

            Idle();
            Face(at);
            // Swings only when not already attacking and when facing within 20 degrees.
            if (!me.InAttack() && IsFacing(at) && me.StartAttack(target, false))
                Jobs.SwingLog.BeginSwing(_citizen, null, target.gameObject);
            return true;
        }
    }
}
