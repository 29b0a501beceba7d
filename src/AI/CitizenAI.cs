/*
 * Runs one settler's whole behaviour on each AI update, and only while the game's base AI reports
 * this computer is running them. The first such tick waits for the seat they were placed on, then
 * reloads their record, looks, clothes and routines. Every tick after that saves what is due,
 * works their doors, checks whether they are burning or boxed in, checks colony, home and
 * workplace every two seconds, feeds and heals them, and watches for monsters. It then decides
 * whether they belong indoors and takes the first branch that applies: shelter from an attack or
 * raid, timed holds, a dazed pause, cheering, breakfast, the evening, night, the walk home,
 * repair, and finally their work. Errors thrown by the work or by the whole tick are counted, the
 * job is dropped, and the settler stays dazed for a while.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Jobs;

namespace VikingColonies.AI
{
    public partial class CitizenAI : BaseAI
    {
        private Citizen _citizen;
        private Job _job;
        private ColonyBuilding _jobHut;
        /// <summary>
        /// False until the take-over in Tick has run for the current ownership. Losing ownership
        /// clears it, so getting the settler back runs the take-over again.
        /// </summary>
        private bool _hadOwnership;
        private float _dt;
        /// <summary>
        /// Counts down by each tick's dt. At or below zero the membership check runs and the timer
        /// goes back to MembershipCheckSeconds. It starts at zero, so the first owned tick checks
        /// at once.
        /// </summary>
        private float _checkTimer;
        /// <summary>
        /// Time.time when the workplace's gone streak went from zero to one. It is used only to say
        /// in the log how long the workplace has been missing.
        /// </summary>
        private float _workplaceGoneSince;
        private const float MembershipCheckSeconds = 2f;
        private Vector3 _goal;
        private bool _hasGoal;
        private bool _arrived;
        private bool _running;
        private bool _movementLogged;
        /// <summary>
        /// Counts down like _checkTimer, every ThreatCheckSeconds. StandUp.LookAgainNow can force a
        /// look before it runs out.
        /// </summary>
        private float _threatTimer;
        private const float ThreatCheckSeconds = 0.5f;
        private bool _failForTest;
        private const float IndoorStopDistance = 0.8f;
        private const float RefugeRecheckSeconds = 5f;
        private const float ChasedRecheckSeconds = 1f;
        /// <summary>
        /// The indoor reason last applied through ChangeIndoors. Each tick compares the reason it
        /// wants against this one, and the profiler files a tick under "indoors" while it isn't
        /// NotIndoors.
        /// </summary>
        private IndoorReason _indoors;
        private float[] _refugeHomeAt;
        private Vector3 _refugeSpot;
        private bool _refugeNoSpot;
        private Vector3 _refugeChest;
        private Vector3 _refugeDoor;
        private Vector3 _refugeOutward;
        private Vector3 _threatPos;
        private bool _hasThreatPos;
        private Character _strongOne;
        private Character _reachFor;
        private float _reach;
        private float _blow;
        private ShelterKind _shelterKind;
        private Vector3 _shelterTarget;
        private Vector3 _shelterSpot;
        private Vector3 _shelterChosenFrom;
        private bool _haveShelter;
        private const float KneeHeight = 0.4f;
        private static int s_wallMask;     // walls only, for the can-they-still-see-us check
        private DoorUser _doors;
        private Vector3 _testWalkTo;
        private float _testWalkUntil;
        private bool _testWalkHurry;
        private Vector3 _makeWayTo;
        private float _makeWayUntil;
        private bool _makingWay;
        private Vector3 _doorwayAwayTo;
        private float _doorwayAwayUntil;
        private float _pausedForTestUntil;
        private FreeTimeRoutine _freeTime;
        private BreakfastRoutine _breakfast;
        /// <summary>
        /// Set during a tick by whatever wants free time kept going. Tick reads and clears it at
        /// the start of the next tick, and ends free time if nothing asked again.
        /// </summary>
        private bool _freeTimeAsked;
        private bool _lying;
        /// <summary>
        /// Works like _freeTimeAsked: a tick where nothing asked for lying down gets them up.
        /// </summary>
        private bool _lieAsked;
        private float _lieTryAt;
        private float _lieCheckAt;
        private Bed _bed;
        private Vector3 _bedSide;

        /// <summary>
        /// When true, ProfiledTick times every tick. The totals are static, so they add up over all
        /// settlers.
        /// </summary>
        internal static bool Profiling;
        internal static long ProfileTicks;
        internal static int ProfileCalls;
        internal static long ProfileWorst;
        private const float TakeOverWaitSeconds = 5f;        // how long a settler waits for their assigned seat to load before sitting on what's there
        private const float AfterSeatSeconds = 1f;           // how long the seat stays in their sights once it's loaded, before the benches of the square are allowed
        private bool _failTickForTest;
        private bool _toldTickHandlerFailed;
        /// <summary>
        /// Marks the error being handled as a self-test's deliberate one. OnWorkError then logs it
        /// as an event, leaves it out of _errorsSeen, and clears the flag.
        /// </summary>
        private bool _wasTestError;
        internal static bool RaidForTest;
        internal bool AttackForTest;
        internal static bool SpreadOffForTest;

        private Vector3 _burningAt;
        private float _clothesCheckAt;
        private const float ClothesCheckSeconds = 5f; // how often the settler's worn clothes are put back to being there
        private static int s_roofMask;
        private static int s_standMask;
        /// <summary>
        /// True from the first evening tick whose hand-off finished until the first tick that isn't
        /// evening. It makes sure the job's OnNight runs once per night.
        /// </summary>
        private bool _eveningBegun;
        private const float FreeSpotBodyGap = 0.9f;   // a settler's width plus their air's worth
        private const int FreeSpotWays = 4;           // the four square ways
        private StandWorld _stand;
        internal float StandWhyAt;
        private static int s_solidMask;
        private bool _toldNoFreeSpot;

        private const float TrappedBackOffSeconds = 10f;
        private float _trappedCheckAt;
        private const float TrappedCheckSeconds = 2f;
        internal static int Rescues;
        internal string LastLegWhy
        {
            // While _legsOff is set, a fixed phrase stands in for the last recorded reason.
            get { return _legsOff ? "stuck on a straight leg earlier" : _legWhy; }
        }
        private int _errorsSeen;
        private int _hops;
        private int _sidesteps;

        private int _rescuesHere;
        private const double StuckReportSeconds = 10;
        private const float LegReach = 30f;
        private const float LegRadius = 0.35f;    // a settler's thickness
        private const float LegTop = 1.8f;        // their height plus their air's worth
        private const float LegStep = 0.5f;       // a curb, not a wall
        private static int s_legMask;             // world pieces and bare ground; characters not among them
        internal bool LastLegByGame
        {
            get;
            private set;
        }

        private const float StepPace = 0.4f;          // the first step's size
        private const float StepReach = 1.5f;
        private const float LegOnGround = 0.3f;       // between their feet and the top of their legs
        private bool _arrivalNoted;
        private static int s_pieceMask;               // every piece, for the settler's own view
        private static int s_groundMask;              // what a settler can stand on
        private Character _fightTarget;
        private float _fightSince;
        private float _fightStartDistance;
        private Vector3 _fightFrom;
        private ItemDrop.ItemData _putAwayForFight;
        private float _healAt;
        private Character _blowLeftFrom;
        private const float FireLookAround = 4f;      // a step to one side, to find a way to one of the fire's faces
        internal static int FireLooksForTest;
        internal static List<string> FireWaysForTest;
        private KnockPhase _knock;
        private float _downFor;
        private float _downTickAt;
        private float _calmSince;
        private float _knockSaveAt;
        private float _homeWalked;
        private float _homeTickAt;
        private float _knockLookAt;
        private bool _knockLoaded;
        private bool _knockRunElsewhere;
        private const float KnockLookSeconds = 1f;
        private const float KnockSaveSeconds = 2f;
        private const float HomeGiveUpSeconds = 120f;    // two minutes of being stuck, then stand up where they are
        private const float HomeReach = 5f;              // close enough to count as at home
        private Vector3 _leaveTo;
        private const float LeaveSeconds = 60f;          // a minute to hand over what's in hand, then go in with it
        private float _askMoveAt;
        private const float AskMoveSeconds = 10f;
        private Moment _notedMoment;
        private bool _dawnHeld;
        private Vector3 _tileLoopKeptFor;       // a loop already walked around once, so the next best way past isn't accepted just the same
        internal static int TileLoopsMendedForTest;
        internal static int TileLoopsTriedForTest;
        internal static int TileLoopsLegAsksForTest;
        internal static List<string> TileLoopsForTest;
        internal static int CheersForTest;
        private float _cheerHoldUntil;
        private float _cheerLookAt;

        private bool _inside;
        private float _sidestepUntil;
        private bool _legsOff;
        private Vector3 _legAim;
        private bool _legClear;
        private float _legClearUntil;
        private bool _legWasStraight;
        private Vector3 _sidestep;
        private float _insideSince;
        private float _settleUntil;
        private const float SettleDistance = 0.3f;
        private float _wayCheckAt;
        private const float WayCheckSeconds = 2f;
        private const float EarlyLookAgainSeconds = 6f;
        private bool _withinWalls;
        private float _withinCheckAt;
        private const float WithinCheckSeconds = 1f;
        internal BreakfastRoutine BreakfastForTest { get { return _breakfast; } }
        public bool InFreeTime { get { return _freeTime.Active; } }
        /// <summary>
        /// Until the given time, Tick stops them moving and returns before any other routine runs.
        /// A later call replaces the end time instead of adding to it.
        /// </summary>
        internal void PauseForTest(float seconds)
        {
            _pausedForTestUntil = Time.time + seconds;
        }

        // Puts the settler in a pose for the dev-status screenshot: at a spot, facing a way, for a while,
        // with nothing else of theirs allowed to move them. Aiming the body after placing them
        // is what stops them facing some other wall before the picture is taken.
        internal void StandForTest(Vector3 spot, float facing, float seconds)
        {
            PlaceAt(spot);
            Quaternion aim = Quaternion.Euler(0f, facing, 0f);
            transform.rotation = aim;
            _citizen.Body.SetLookDir(aim * Vector3.forward);
            PauseForTest(seconds);
        }
        /// <summary>
        /// True while any of the four timed holds (pause, test walk, making way, clearing a
        /// doorway) is still running.
        /// </summary>
        internal bool HeldForTest { get { return Time.time < _pausedForTestUntil || Time.time < _testWalkUntil || Time.time < _makeWayUntil || Time.time < _doorwayAwayUntil; } }
        internal Vector3 PlaceForTest(Vector3 spot) { return PlaceAt(spot); }
        internal void SlipForTest(Vector3 spot)
        {
            // Lifted 0.1 above the spot. Both the transform and the rigidbody are moved and the
            // velocity is zeroed, so physics doesn't carry them back.
            Vector3 at = spot + Vector3.up * 0.1f;
            transform.position = at;
            Rigidbody body = GetComponent<Rigidbody>();   // BaseAI doesn't expose its body, so the catch below needs its own
            if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
            // Sets the body's remembered highest air altitude to the new height, so the move isn't
            // measured as a drop from somewhere higher.
            s_maxAirAltitude(_citizen.Body) = at.y;
        }
        internal int DoorGiveUps { get { return _doors.GiveUps; } }
        internal bool DoorApproachingForTest { get { return _doors.Busy && !_doors.AtTheDoor; } }
        internal bool LeftHutForTest { get { return _doors.LeftActiveForTest; } }


        /// <summary>
        /// Makes one door user, free-time routine and breakfast routine per settler, each handed
        /// this AI and the Citizen on the same object. Unity calls Awake before any update, so Tick
        /// can use them directly.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _citizen = GetComponent<Citizen>();
            _doors = new DoorUser(this, _citizen);
            _freeTime = new FreeTimeRoutine(this, _citizen);
            _breakfast = new BreakfastRoutine(this, _citizen);
        }

        /// <summary>
        /// Any exception from the tick goes to OnTickError, and the update still returns true, just
        /// as a normal owned tick does.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            try
            {
                return ProfiledTick(dt);
            }
            catch (Exception error)
            {
                OnTickError(error);
                return true;
            }
        }

        /// <summary>
        /// Measures the tick in Stopwatch ticks and adds it to the overall totals and to buckets
        /// keyed by what they were doing: "indoors", the job's type name, or "no job". The key gets
        /// a prefix when a generation-0 collection ran during the tick. Because this happens in
        /// finally, a tick that throws is still counted. For example, a 500-tick call with no job
        /// adds 500 to the "no job" total and 1 to its call count, and becomes that bucket's worst
        /// if it beats the old worst.
        /// </summary>
        private bool ProfiledTick(float dt)
        {
            if (!Profiling) return Tick(dt);
            int gen = GC.CollectionCount(0);
            long start = Stopwatch.GetTimestamp();
            try
            {
                return Tick(dt);
            }
            finally
            {
                long took = Stopwatch.GetTimestamp() - start;
                ProfileTicks += took;
                ProfileCalls++;
                if (took > ProfileWorst) ProfileWorst = took;
                // The label is read after Tick has run, so it shows their state at the end of the
                // tick, not the start.
                string job = _indoors != IndoorReason.NotIndoors ? "indoors"
                    : _job != null ? _job.GetType().Name : "no job";
                if (GC.CollectionCount(0) != gen) job = "a garbage collection during " + job;
                long soFar;
                // TryGetValue leaves zero for a key not seen yet, so a new bucket starts from
                // nothing.
                ProfileByWork.TryGetValue(job, out soFar);
                ProfileByWork[job] = soFar + took;
                int calls;
                ProfileCallsByWork.TryGetValue(job, out calls);
                ProfileCallsByWork[job] = calls + 1;
                long worst;
                ProfileWorstByWork.TryGetValue(job, out worst);
                if (took > worst) ProfileWorstByWork[job] = took;
            }
        }

        // Their first tick after ownership lands: wait for the seat their record assigns them to exist where they are, or for a short while after they sit down, before settling on what's in their sights. Standing or already through their assigned seat counts as there from the first looking.
        // Reports true once they're ready to run, or once the wait has run out.
        private bool ReadyForTakeOver()
        {
            SettlerPose pose = _citizen.GetComponent<SettlerPose>();
            if (pose == null || !pose.SeatedAtTakeOver)
            {
                // -1 in both timers means "not started", so the next take-over waits from the
                // beginning again.
                _takeOverWaitSince = _seatSeenAt = -1f;
                return true;                                                        // nothing to wait for anywhere: standing, lying down, or not placed a seat
            }
            if (_takeOverWaitSince < 0f) _takeOverWaitSince = Time.time;
            if (_seatSeenAt < 0f && !pose.SeatNotLoadedYet) _seatSeenAt = Time.time;  // the assigned seat showed up: start the short after-sit wait
            // The seat must have been seen loaded for at least AfterSeatSeconds. For example, if
            // the seat loads 2 s into the wait, they count as seen from 3 s. If it never loads,
            // the wait ends at 5 s and the log says so.
            bool seen = _seatSeenAt >= 0f && Time.time - _seatSeenAt >= AfterSeatSeconds;
            if (!seen && Time.time - _takeOverWaitSince < TakeOverWaitSeconds)
            {
                pose.HoldForSeat();                                                 // paused is what stops the walking: letting this Tick run means walking back down at once
                return false;
            }
            if (!seen) Log.Info(_citizen.CitizenName + ": the seat they were on wasn't loaded after " + TakeOverWaitSeconds.ToString("0") + " s; this computer starts running them anyway");
            _takeOverWaitSince = _seatSeenAt = -1f;
            return true;
        }

        private bool Tick(float dt)
        {
            long seedling = Perf.Start();
            // A false result is treated as "not running this settler here". Everything held for
            // the current owner is let go and the record is marked stale, so regaining them goes
            // through the take-over again.
            bool speaking = base.UpdateAI(dt);
            Perf.Stop("the game's own AI for settlers (walking, ways)", seedling);
            if (!speaking)
            {
                _hadOwnership = false;
                _takeOverWaitSince = _seatSeenAt = -1f;
                _refugeId = "";
                _inside = false;
                _freeTime.End();
                ForgetFight();
                DropJob();
                KnockRunElsewhere();
                _citizen.MarkStale();
                return false;
            }
            _dt = dt;
            if (global::VikingColonies.DevTools.HouseLevelsCommand.TraceOn)
            {
                var builder = _job as BuilderJob;
                if (builder != null) TraceBuilder(builder);
            }

            if (!_hadOwnership)
            {
                // Wait for the seat their record assigns them to exist where they are, or for a short while after they sit down, before settling on what the room has.
                if (!ReadyForTakeOver()) return true;

                // The record is loaded first because everything after it reads it: the fight
                // status, whether they are employed, and their job for the guard health check.
                _citizen.LoadRecord();
                global::VikingColonies.DevTools.LeftBehindCommand.TakenOver(_citizen, GetComponent<ZNetView>()?.GetZDO());
                // Each per-owner routine starts fresh, so nothing left over from an earlier
                // owner's run carries into this one.
                _finishing.Reset();
                _citizen.ApplyAppearance();
                _refugeId = "";
                _inside = false;
                _refuge.Restart(Time.time);
                _trapped.Arrived(transform.position.x, transform.position.z);
                GetComponent<SettlerPose>()?.ResetForNewOwner();
                _freeTime.ResetForNewOwner();
                _breakfast.ResetForNewOwner();
                _repair.Reset();
                // They were fighting when they left: stand up.
                string yielded = StandUp.StatusAfterFight(_citizen.Status, _citizen.Record.IsEmployed);
                if (yielded != null) _citizen.Status = yielded;
                _mood.Restart(_citizen.Id);
                _lying = false;
                _citizen.ApplyClothes();
                _citizen.Gear.ApplyToBody();

                // Someone who isn't a guard and has more than half a point of maximum health above
                // their base gets it set back to base. The half-point margin keeps a rounding
                // difference from setting it off.
                if (_citizen.Record.Job != "guard" && _citizen.Body.GetMaxHealth() > _citizen.Body.GetMaxHealthBase() + 0.5f)
                    GuardJob.SetMaxHealth(_citizen.Body, _citizen.Body.GetMaxHealthBase());

                // Their current status goes into the history as of the take-over.
                if (!string.IsNullOrEmpty(_citizen.Status)) _citizen.History.Add(_citizen.Status, Time.time);
                _hadOwnership = true;
                LogMovementSettings();
            }

            // These save and return calls run every owned tick, and each one decides for itself
            // whether it is due.
            _citizen.SaveStatusIfDue();
            _citizen.Gear.SaveIfDue();
            _citizen.Gear.ReturnUnneededIfDue();
            if (Time.time >= _clothesCheckAt)
            {
                _clothesCheckAt = Time.time + ClothesCheckSeconds;
                if (!_citizen.DressedRight()) _citizen.ApplyClothes();
            }
            // This deliberate throw sits outside the work's own try, so it reaches UpdateAI's
            // catch and OnTickError, not the work handler.
            if (_failTickForTest)
            {
                _failTickForTest = false;
                _wasTestError = true;
                throw new InvalidOperationException("self-test: a deliberate error outside their work");
            }
            _mood.Tick(_citizen);
            // The pose hold stops them and skips everything after it, even knock-down handling and
            // doors.
            if (Time.time < _pausedForTestUntil)
            {
                StopMoving();
                return true;
            }
            // While the knock-down handling reports true, it owns the rest of the tick.
            if (KnockDownTick(dt)) return true;
            // Free time and lying down last only while something asks for them again each tick.
            bool free = _freeTimeAsked;
            _freeTimeAsked = false;
            if (!free && _freeTime.Active) _freeTime.End();
            bool lies = _lieAsked;
            _lieAsked = false;
            if (!lies && _lying) GetUp();

            long started = Perf.Start();
            _doors.Tick(dt);
            Perf.Stop("settler: closing doors behind them", started);
            // The rescue checks short-circuit: at most one rescue runs per two-second check, in
            // the order fire, roof, wedged in a hut. The boxed-in check runs only when none of
            // those acted and _trapped says it is due.
            if (Time.time >= _trappedCheckAt)
            {
                _trappedCheckAt = Time.time + TrappedCheckSeconds;
                long doorways = Perf.Start();
                // Being on fire comes first: the walls around someone who is burning don't change it, so "no way out" never showed
                // (or rescued) anyone standing in flames.
                if (!RescueIfBurning() && !RescueIfOnRoof() && !RescueIfWedgedInHut() && _trapped.Due) RescueIfBoxedIn();
                Perf.Stop("settler: boxed-in check", doorways);
            }
            _checkTimer -= dt;
            if (_checkTimer <= 0f)
            {
                _checkTimer = MembershipCheckSeconds;
                long membership = Perf.Start();
                CheckMembership();
                Perf.Stop("settler: colony and job check", membership);
            }
            long went = Perf.Start();
            // A settler on guard duty stops any breakfast in progress and isn't served at
            // breakfast by the meal routine.
            bool standing = OnGuardDuty();
            if (standing && _breakfast.Running) _breakfast.Interrupt();
            _meals.Tick(_citizen, dt, _breakfast.Serves && !standing);
            // Healing steps run every five seconds, whatever the tick rate.
            if (Time.time >= _healAt)
            {
                _healAt = Time.time + 5f;
                HealStep();        // a wounded settler's hurt knits up over time, when the rules allow it
            }
            Perf.Stop("settler: meals", went);
            _threatTimer -= dt;
            if (_threatTimer <= 0f || StandUp.LookAgainNow(Fighting && !standing, _citizen.Body.GetHealthPercentage()))
            {
                _threatTimer = ThreatCheckSeconds;
                long seeing = Perf.Start();
                UpdateThreat(standing);
                Perf.Stop("settler: watching for monsters", seeing);
            }
            // The alert flag follows fleeing, except while on guard. SetAlerted is only called
            // when the value actually changes.
            bool alerted = _flee.Fleeing && !standing;
            if (IsAlerted() != alerted) SetAlerted(alerted);

            SettleLeftBlow();

            // A settler fighting off a threat who isn't on guard spends the tick on the fight
            // whenever FightOff reports true.
            if (Fighting && !standing && FightOff()) return true;

            Vector3 alarmFlame;
            // A colony alarm counts as a raid and asks for shelter even when sheltering in raids
            // is switched off in the settings.
            bool alarmed = TownHallModule.ColonyAlarmFor(_citizen.ColonyId, out alarmFlame);
            IndoorReason should = GuardDuty.Indoors(IndoorRules.Reason(
                _flee.Fleeing || (AttackForTest && _citizen.Record.HasColony), RaidAtColony() || alarmed,
                ColonyConfig.SettlersShelterInRaids.Value || alarmed,
                NightForThem(EnvMan.IsNight()),
                ColonyConfig.SettlersGoIndoorsAtNight.Value), standing);    // on guard they don't come in when night or a raid falls
            // The raid's aftermath gets the last word on the reason, after the guard-duty rule has
            // been applied.
            should = AfterRaid(should, standing);

            // NoteGoingIn sees the new reason before ChangeIndoors applies it.
            NoteGoingIn(should);
            if (should != _indoors) ChangeIndoors(should);
            if (should != IndoorReason.NotIndoors && _breakfast.Running) _breakfast.Interrupt();   // a night closes in, or a raid: breakfast stops

            if (should == IndoorReason.Attack)
            {
                // Attacked: in if they can get in, running otherwise.
                if (!GoIndoors()) Flee();
                return true;
            }
            // A raid only ends the tick when GoIndoors succeeds. Otherwise the settler carries on
            // through the branches below like anyone else.
            if (should == IndoorReason.Raid && GoIndoors())
            {
                return true;
            }

            // Clearing a doorway takes the whole tick until its time runs out, and they idle once
            // they have reached the spot.
            if (Time.time < _doorwayAwayUntil)
            {
                _citizen.Status = "$vc_status_making_way";
                if (GoTo(_doorwayAwayTo, 0.8f)) Idle();
                return true;                                   // paused like any timed hold: the doorway clears, then they carry on
            }

            // The test's walk takes the rest of this tick, like the way-make and the doorway-clear.
            if (Time.time < _testWalkUntil)
            {
                // Once GoTo returns true they idle at the end. The arrival is logged only the
                // first time TestWalkDone turns on.
                if (GoTo(_testWalkTo, 1.0f, _testWalkHurry))
                {
                    Idle();
                    if (!TestWalkDone) Log.Info(_citizen.CitizenName + " got to the test walk's end at (" + _testWalkTo.x.ToString("0.0") + ", " + _testWalkTo.z.ToString("0.0") + ")");
                    TestWalkDone = true;   // a report, not a record: set by whoever asked, for however long it's been held
                }
                return true;
            }

            if (Time.time < _makeWayUntil)
            {
                _citizen.Status = "$vc_status_making_way";
                if (GoTo(_makeWayTo, 1f)) Idle();
                return true;                                   // paused like a being-asked hold: they step aside, then go back to what they were doing
            }
            if (_makingWay)                                    // the hold just ran out: back to work from where they left off, not from the top
            {
                _makingWay = false;
                _job?.Resume();
            }

            // Dazed after an error: some seconds long, to let whatever broke settle before trying again.
            if (_errors.Paused(Time.time))
            {
                _citizen.Status = "$vc_status_dazed";
                Idle();
                return true;
            }
            if (_citizen.Status == "$vc_status_dazed") _citizen.Status = "$vc_status_working";   // they've come out of it, whatever happened

            // The journey pauses the work, breakfast and all.
            bool leftBehind = _citizen.Record.HasColony && LeftBehind.OnTheWay(_citizen.Record.Arrives);

            // Cheering comes after the getting-indoors orders above, so it never keeps anyone from fleeing or from the shelter.
            if (should == IndoorReason.NotIndoors && !standing && !leftBehind && CheerHero()) return true;

            // Breakfast takes the whole tick once it is running or due. On the tick it finishes,
            // their job resumes where it left off.
            if (should == IndoorReason.NotIndoors && !standing && !leftBehind)
            {
                // Breakfast has its own hours, but only once being indoors isn't called for.
                if (_breakfast.Running || _breakfast.Due())
                {
                    _breakfast.Tick();
                    if (!_breakfast.Running) _job?.Resume();
                    return true;
                }
            }

            // The evening hand-off: each night's first tick ends what they were doing exactly once and starts their off-time routine; later ticks the same night just tend to it.
            // Standing duty keeps its own hours.
            if (should == IndoorReason.NotIndoors && !standing && !leftBehind && Evening())
            {
                try
                {
                    // An errand in hand can hold the hand-off open over several ticks. Only when
                    // FinishingBeforeNight reports false is _eveningBegun set and OnNight called,
                    // so OnNight and the repair reset happen once per evening.
                    if (!_eveningBegun)
                    {
                        if (FinishingBeforeNight(dt)) return true;
                        _eveningBegun = true;
                        _job?.OnNight();
                        _repair.Reset();
                    }
                }
                catch (Exception error)
                {
                    OnWorkError(error);
                    return true;
                }
                // Asking for free time here keeps it from being ended at the start of the next
                // tick.
                _freeTimeAsked = true;
                _freeTime.TickEvening();
                return true;
            }
            // Once the evening is over the work is theirs again, unless they are to stay indoors.
            if (_eveningBegun)
            {
                _eveningBegun = false;
                // Their job resumes only if nothing keeps them indoors. Otherwise the indoor
                // branches take over.
                if (should == IndoorReason.NotIndoors) _job?.Resume();
            }

            try
            {
                if (should == IndoorReason.Night && !leftBehind)
                {
                    // While a dusk errand is in hand, the refuge is told to wait, so their place
                    // indoors is kept while they finish.
                    if (FinishingBeforeNight(dt))
                    {
                        _refuge.Wait(Time.time);
                        return true;
                    }
                    // If GoIndoors fails, the tick goes on to the walk home and then to Work.
                    // Repair is skipped because it needs them not to be indoors.
                    if (GoIndoors()) return true;
                }
                else _finishing.Reset();

                // Knocked down earlier: the walk back home.
                if (KnockHomeTick()) return true;

                // Mending worn gear comes before their work, and only while they are not to stay indoors.
                if (should == IndoorReason.NotIndoors && !standing && !leftBehind && Repair(dt)) return true;

                Work(dt);
            }
            catch (Exception error)
            {
                OnWorkError(error);
            }
            return true;
        }

        // Dusk's errands: while an errand of their own came with them into the night, they finish it before they go in. Reports
        // true when an errand is in hand.
        private bool FinishingBeforeNight(float dt)
        {
            // The job's own report on its errand is passed through _finishing.Wait, and the caller
            // acts on what Wait returns.
            if (_job == null || !_finishing.Asks) return false;                    // an errand comes first of all: finish it before walking at all
            bool intouch = _finishing.Wait(_job.FinishingBeforeNight(dt), Time.time);
            if (!_finishing.Asks) Log.Info(_citizen.CitizenName + " gave up their last errand before night after " + LeaveSeconds.ToString("0") + " s; they go in with what they hold");
            return intouch;
        }

        // Taking worn gear to be mended. Reports true while the repair runs.
        private bool Repair(float dt)
        {
            // Whether a repair was running is read before the tick, so the tick that finishes it
            // resumes the job exactly once.
            bool was = _repair.Running;
            if (_repair.Tick(_citizen, this, _job != null && _citizen.Record.IsEmployed, dt)) return true;
            if (was) _job?.Resume();   // done: back to their job
            return false;
        }

        // Asks for the repair check soon.
        internal void RepairSoon() { _repair.LookSoon(); }
        internal bool RepairingForTest { get { return _repair.Running; } }
        internal CraftingStation RepairStationForTest { get { return _repair.Station; } }
        internal void FailWorkOnceForTest() { _failForTest = true; }
        internal void FailTickOnceForTest() { _failTickForTest = true; }
        internal void ForgetErrorsForTest() { _errors = new ErrorBackoff(); }
        /// <summary>
        /// The handler is itself guarded. If it throws, both messages are logged, but only once per
        /// settler, so a broken handler can't fill the log every tick.
        /// </summary>
        private void OnTickError(Exception error)
        {
            try { OnWorkError(error, "outside their work"); }
            catch (Exception inner)
            {
                if (_toldTickHandlerFailed) return;
                _toldTickHandlerFailed = true;
                Log.Error("A settler's error couldn't be handled (" + inner.Message + "); the first error: " + error);
            }
        }

        /// <summary>
        /// A "never" job time means _jobTickedAt is still negative infinity. Seconds are formatted
        /// with the invariant culture, so the text reads the same everywhere.
        /// </summary>
        internal string TraceForTest()
        {
            return "indoors " + _indoors + ", breakfast " + (_breakfast.Running ? 1 : 0)
                + ", evening " + (_eveningBegun ? 1 : 0) + ", free " + (_freeTime.Active ? 1 : 0) + ", "
                + "lying " + (_lying ? 1 : 0) + ", repair " + (_repair.Running ? 1 : 0)
                + ", dazed " + (_errors.Paused(Time.time) ? 1 : 0) + ", "
                + "makeway " + (Time.time < _makeWayUntil || Time.time < _doorwayAwayUntil ? 1 : 0)
                + ", posed " + (Time.time < _pausedForTestUntil ? 1 : 0) + ", "
                + "job ran " + (float.IsNegativeInfinity(_jobTickedAt) ? "never" : (Time.time - _jobTickedAt).ToString("0.0", CultureInfo.InvariantCulture) + " s ago");
        }

        // The house-levels dev command's trace: records what a settler builds at whenever what they are doing there changes
        // (at most every five seconds), and repeats the same every half minute.
        private void TraceBuilder(BuilderJob job)
        {
            string says = "site " + job.SiteForTest + "; job: " + job.WhyForTest + "; status '" + _citizen.Status + "'";
            // Returns early unless the text changed and at least 5 s have passed, or 30 s have
            // passed anyway. For example, the same text 12 s after the last entry is skipped and
            // is logged again at 30 s; a changed text after 3 s is skipped and is logged at 5 s.
            if ((says == _tracedLast || Time.time - _tracedAt < 5f) && Time.time - _tracedAt < 30f) return;
            _tracedLast = says;
            _tracedAt = Time.time;
            Vector3 at = transform.position;
            Log.Info("vc_houselevels: trace " + _citizen.CitizenName + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "): " + says + "; " + TraceForTest());
        }

        /// <summary>
        /// Decides each tick, in order, between leaving for good, travelling with the carriage,
        /// walking in on arrival, their job, and the jobless routine. Each of the first three drops
        /// the job before it runs.
        /// </summary>
        private void Work(float dt)
        {
            if (_failForTest)
            {
                _failForTest = false;
                _wasTestError = true;
                throw new InvalidOperationException("self-test: a deliberate error in their work");
            }
            CitizenRecord record = _citizen.Record;
            if (record.Leaving)                         // leaving the colony outranks the journey
            {
                DropJob();
                LeaveForGood(record);
                return;
            }
            if (record.HasColony && LeftBehind.OnTheWay(record.Arrives)) { DropJob(); Travel(record); return; }  // keeping up while the carriage is still on the way, and only until it isn't
            // New arrivals who have a colony but no job walk in first, before any job is looked
            // for.
            if (record.Arriving && !record.IsEmployed && record.HasColony) { DropJob(); WalkIn(record, dt); return; }

            _citizen.TellByname();
            ClearOrigin(record);

            // The workplace is only looked up for employed settlers. A missing building or an
            // unknown job kind both lead to the jobless routine below.
            ColonyBuilding workplace = record.IsEmployed ? ColonyBuilding.FindById(record.Workplace) : null;
            JobDefinition definition = JobDefinitions.Get(record.Job);
            if (workplace != null && definition != null)
            {
                if (!record.OwnGear) _citizen.Gear.RunUpdateDay(workplace);
                // A new job brain is made when there is none, or when the workplace id, the job
                // kind, or the building object itself has changed. ReferenceEquals catches a
                // different object showing up under the same id.
                if (_job == null || _jobPlace != record.Workplace || _jobKind != record.Job || !ReferenceEquals(_jobHut, workplace))
                {
                    DropJob();
                    _job = definition.CreateBrain(_citizen, this, workplace);
                    _jobPlace = record.Workplace;
                    _jobKind = record.Job;
                    _jobHut = workplace;
                }
                // Recorded for TraceForTest's "job ran" figure.
                _jobTickedAt = Time.time;
                _job.Tick(dt);
                return;
            }

            DropJob();                                                              // jobless
            _jobless.Tick(this, _citizen, record.IsEmployed);
        }

        // Counts the error and waits its pause out before they start over.
        private void OnWorkError(Exception error, string where = "in their work")
        {
            if (!_wasTestError) _errorsSeen++;      // the self-test's deliberate ones have their own line below
            // Fail returns how many errors to report now, and zero means say nothing this time.
            // For example, a return of 3 adds "(3 since the last report)" to the log line.
            int reported = _errors.Fail(Time.time);
            if (reported > 0 && _wasTestError) Log.Event(_citizen.CitizenName + " had the self-test's deliberate error " + where + "; they pause " + _errors.LastPause.ToString("0") + " s and start over");
            else if (reported > 0) Log.Error(_citizen.CitizenName + " (" + _citizen.Record.Job + ") had an error " + where + (reported > 1 ? " (" + reported + " since the last report)" : "") + "; they pause " + _errors.LastPause.ToString("0") + " s and start over: " + error);
            _wasTestError = false;
            // The job brain is thrown away, so when the pause ends Work builds a fresh one.
            DropJob();
            _citizen.Status = "$vc_status_dazed";
            Idle();
        }

        /// <summary>
        /// Clears the job fields before calling Stop, so anything Stop calls back into finds no
        /// job. A Stop that throws is logged and does not spread further.
        /// </summary>
        private void DropJob()
        {
            if (_job == null) return;
            Job gone = _job;
            _job = null;
            _jobPlace = _jobKind = "";
            _jobHut = null;
            _doors?.Reset();   // their work is over
            try { gone.Stop(); } catch (Exception error) { Log.Error(_citizen.CitizenName + ": stopping their job failed: " + error); }
        }

        /// <summary>
        /// Runs three separate checks, for colony, home and workplace. Each feeds an observer with
        /// whether the building was found and whether its area is loaded, and acts only when the
        /// observer reports it gone.
        /// </summary>
        private void CheckMembership()
        {
            CitizenRecord record = _citizen.Record;
            if (record.HasColony)
            {
                ColonyBuilding townHall = ColonyBuilding.FindTownHall(record.ColonyId);
                // If the Town Hall keeps a copy of this settler whose life makes this body
                // outdated, the body is destroyed and nothing else is checked.
                string stored = townHall != null ? townHall.GetComponent<TownHallModule>()?.Keepsakes.Get(record.Id) : null;  // brought back since this body was seen: its copy goes
                if (stored != null && Keepsake.Outdated(record.Life, CitizenRecord.Decode(stored).Life))
                {
                    Log.Event(_citizen.CitizenName + ": an old copy (brought back since) goes");
                    ZNetScene.instance.Destroy(this.gameObject);
                    return;
                }
                if (townHall != null) _citizen.RememberColonyPos(townHall.transform.position);   // refreshed while they can see it, so a Town Hall destroyed later still has its last real place behind it
                if (townHall != null) _citizen.RememberOwner(townHall.GetComponent<Piece>()?.GetCreator() ?? 0L);
                float[] colonyPoint = ColonyRules.CheckPoint(record.ColonyPos, Citizen.ToFloats(transform.position));
                // A Town Hall found again while marked lost clears the mark, and the grace clock
                // starts over next time it goes.
                if (townHall != null && ColonyGrace.IsLost(record.HallLostAt)) _citizen.MarkHallLost(-1);    // the hall is standing again: the clock over those days stops
                if (_colonyGone.Observe(ColonyRules.PresenceOf(townHall != null, AreaLoaded(colonyPoint))))
                {
                    double now = ZNet.instance.GetTimeSeconds();
                    // The first gone report stamps the loss time in game seconds. Only once the
                    // configured grace days have run from that stamp do they leave the colony.
                    if (!ColonyGrace.IsLost(record.HallLostAt))
                    {
                        _citizen.MarkHallLost(now);
                        Log.Info(record.Name + "'s Town Hall is gone; they stay with the colony for " + ColonyConfig.TownHallGraceDays.Value + " days.");
                    }
                    if (ColonyGrace.Expired(_citizen.Record.HallLostAt, now, ColonyConfig.TownHallGraceDays.Value, ColonyBuilding.GraceDaySeconds))
                    {
                        Log.Info(record.Name + "'s Town Hall is gone; leaving the colony.");
                        _citizen.MarkHallLost(-1);
                        _citizen.LeaveColony();
                        _colonyGone.Reset();
                        return;
                    }
                }
            }
            if (record.HasHome)
            {
                ColonyBuilding longhouse = ColonyBuilding.FindById(ResidenceModule.LonghouseOf(record.Home));
                // A longhouse counts as their home only if it has no colony of its own or belongs
                // to theirs.
                bool homeStands = longhouse != null && (string.IsNullOrEmpty(longhouse.ColonyId) || longhouse.ColonyId == record.ColonyId);
                if (_homeGone.Observe(ColonyRules.PresenceOf(homeStands, AreaLoaded(record.HomePos))))
                {
                    _citizen.LeaveHome();
                    _homeGone.Reset();
                }
            }
            if (record.IsEmployed)
            {
                ColonyBuilding workplace = ColonyBuilding.FindById(record.Workplace);
                int before = _workplaceGone.Streak;
                bool gone = _workplaceGone.Observe(ColonyRules.PresenceOf(workplace != null, AreaLoaded(record.WorkplacePos)));
                // The streak before and after this observation tells when a gone run starts, and
                // when it ends with the workplace seen again.
                if (before == 0 && _workplaceGone.Streak == 1) _workplaceGoneSince = Time.time;
                if (before > 0 && _workplaceGone.Streak == 0)
                {
                    Log.Info(record.Name + "'s workplace seen " + _workplaceGone.Last + " again after " + before + " gone checks over " + (Time.time - _workplaceGoneSince).ToString("0.0") + " s; the count starts over");
                }
                if (gone)
                {
                    Log.Info(record.Name + "'s workplace is gone; now jobless (" + _workplaceGone.Streak + " gone checks over " + (Time.time - _workplaceGoneSince).ToString("0.0") + " s).");
                    // A gone workplace makes them jobless. The next Work call then drops the job
                    // and runs the jobless routine.
                    _citizen.Unemploy();
                    _workplaceGone.Reset();
                }
            }
        }
    }
}
