/*
 * Steers a settler through a door on the way to their goal. Consider picks the door: either a
 * closed one right ahead on the current way, or, when the way ends short of the goal, one whose
 * far side leads on. Passing is then called every step by the mover and runs the stages Approach,
 * Opening and Through: walk to a spot in front of the door, ask it to swing over the network, and
 * step across. It returns false once they are through or have given up. Tick must run as well: it
 * drops a door that Passing is no longer asked about, and shuts the doors this citizen opened.
 * Every DoorUser shares the static s_passing table, which orders waiting and going first. Doors
 * that failed, were skipped or looped are kept in time-limited lists keyed by door and rounded
 * goal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.AI
{
    /// <summary>
    /// Going through the door in front of the citizen on the way to their goal, the way the game walks
    /// someone up: walk to a spot clear of the doorway, stand there while the door swings, walk across
    /// while it stands open, then stop using it and let it shut behind them.
    /// </summary>
    internal sealed class DoorUser
    {
        /// <summary>
        /// Private members of the game's ward type, read by reflection in OtherWard to tell whether
        /// a door stands under a ward the colony's owner is not permitted on. They are looked up
        /// once per type load and reused for every door checked.
        /// </summary>
        private static readonly FieldInfo s_allAreas = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isEnabled = typeof(PrivateArea).GetMethod("IsEnabled", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isInside = typeof(PrivateArea).GetMethod("IsInside", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isPermitted = typeof(PrivateArea).GetMethod("IsPermitted", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_areaPiece = typeof(PrivateArea).GetField("m_piece", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Timers in seconds. A closed door ahead is looked for every quarter second. A goal within
        /// a metre of the last fruitless one gets no new look for two seconds. Opened doors are
        /// checked for closing every quarter second. Someone standing in the doorway is waited on
        /// for up to twelve seconds of the stage.
        /// </summary>
        private const float AheadCheckSeconds = 0.25f;
        private const float RecheckSeconds = 2f;
        private const float CloseCheckSeconds = 0.25f;
        private const float ApproachSeconds = 12f;
        /// <summary>Until when to stay aside for a citizen using the door.</summary>
        private float _makeWayUntil;
        /// <summary>
        /// Opening gives up when the door has not opened after this many seconds in the stage,
        /// counted from the last reset of _stageSince.
        /// </summary>
        private const float OpeningSeconds = 4f;
        private const float SwingSeconds = 0.4f;
        private const float ThroughSeconds = 6f;
        /// <summary>
        /// A door user whose Passing has not been called for longer than this is treated as having
        /// let go, both by Tick for itself and by OthersPassing for others.
        /// </summary>
        private const float NotAskedSeconds = 1f;
        private readonly CitizenAI _ai;

        private readonly Citizen _citizen;
        /// <summary>
        /// How far, across the ground, the caller's goal may drift from the goal the door was
        /// chosen for before the door is dropped without counting it as a failure.
        /// </summary>
        private const float GoalMoved = 2f;
        /// <summary>
        /// After a pass, the same door towards the same rounded goal is blocked for this long, so
        /// they do not turn straight back through it.
        /// </summary>
        private const float PassMemorySeconds = 20f;
        /// <summary>
        /// A missing door towards one rounded goal is logged at most once in this many seconds,
        /// unless they have just passed a door.
        /// </summary>
        private const float ExplainAgainSeconds = 60f;
        /// <summary>
        /// At most this many candidates are tested per look, because each test asks the walking map
        /// about several spots.
        /// </summary>
        private const int DoorsPerCheck = 3;
        /// <summary>
        /// A door they opened and went away from is asked to shut at most this many times; after
        /// that it is dropped from _opened and left as it is.
        /// </summary>
        private const int MaxCloseAsks = 10;
        /// <summary>
        /// Layer masks, filled on first use; zero means they have not been read yet.
        /// </summary>
        private static int s_groundMask;
        private static int s_wallMask;
        /// <summary>
        /// Where the citizen is in using a door; None means no door is in use and Passing returns
        /// false at once.
        /// </summary>
        private DoorUser.Stage _stage;

        // ---- the door this one is using now ---------------------------------------------------

        private Door _door;
        /// <summary>
        /// The geometry of _door's doorway from DoorwayOf, read once in Consider and used for the
        /// crossing, ready and height tests.
        /// </summary>
        private VikingColonies.Core.Doorway _doorway;
        /// <summary>
        /// The goal the door was chosen for; Passing compares each new goal with it.
        /// </summary>
        private Vector3 _goal;
        /// <summary>
        /// The side of the door they start on, as DoorRules.SideOf gives it; they are through once
        /// SideOf returns its negation.
        /// </summary>
        private int _startSide;
        /// <summary>
        /// Set in Through once they are within 0.35 m of the door's centre line, so ThroughStep can
        /// aim straight across; cleared whenever Through begins.
        /// </summary>
        private bool _linedUp;
        /// <summary>
        /// Where and when progress through the doorway was last measured; StepStraight hops when
        /// less than ThroughProgress is gained in a second. Both are reset by Next.
        /// </summary>
        private Vector3 _throughFrom;
        private float _throughCheckAt;

        /// <summary>
        /// The hut around the door, found only when the door was chosen because the way ends short.
        /// Being non-null lets WalkStraight be chosen, and its middle decides which way to
        /// sidestep.
        /// </summary>
        private VikingColonies.Core.Footprint _hutAround;
        /// <summary>
        /// The walls of the door's hut. RoundTo uses them to walk round its corners to the door,
        /// and Stop hands them to _left after a pass. They are cleared when a corner cannot be
        /// reached, and the game's paths are used from then on.
        /// </summary>
        private VikingColonies.Core.Footprint _doorWalls;

        /// <summary>
        /// The distance at which a corner counts as reached. It is also how far past the door the
        /// landing spot lies, and the largest way-end gap beyond a door that still allows the wall
        /// test in DoorTowards.
        /// </summary>
        internal const float CornerReached = 1.5f;
        /// <summary>
        /// The corner last reached. Reaching the same corner again within 0.3 m means they are
        /// pressed against its wall, and CornerFailed reports failure.
        /// </summary>
        private Vector3? _cornerReached;
        /// <summary>
        /// The stall that makes them open the door from short of its spot is logged only once per
        /// door.
        /// </summary>
        private bool _stallSaid;
        /// <summary>Going first past someone waiting on the other side has been logged.</summary>
        private bool _firstSaid;
        /// <summary>Walking straight to the spot in front of the door rather than by the paths.</summary>
        private bool _straight;
        /// <summary>How close they have got and when that last happened.</summary>
        private float _closest;
        /// <summary>
        /// When they last got at least CloserBy nearer to the spot in front of the door. The time
        /// since then decides stalls, straight walking and giving up.
        /// </summary>
        private float _closerAt;
        private const float CloserBy = 0.1f;
        /// <summary>
        /// The least distance in metres they must cover in a second while stepping through before
        /// StepStraight makes them hop.
        /// </summary>
        private const float ThroughProgress = 0.25f;

        /// <summary>How near someone must stand to a landing spot to be on it.</summary>
        private const float LandingReach = 0.6f;
        /// <summary>Wait spots from this index on are backed off from the door rather than along its wall.</summary>
        private const int BackOffIndex = 100;
        /// <summary>
        /// How far from the door's middle they stand to open it. It is 1.2 m for a door ahead;
        /// DoorTowards gives the first reachable distance on the chosen side.
        /// </summary>
        private float _standOff = 1.2f;
        /// <summary>Whether a place to wait for the door has been chosen.</summary>
        private bool _waitChosen;
        /// <summary>
        /// The spot chosen to wait on, or null when none would do; they then wait where they stand.
        /// </summary>
        private Vector3? _waitAt;
        /// <summary>Which free spot beside the door they are waiting on, so two waiting do not pick the
        /// same one. -1 until they have looked.</summary>
        private int _waitIndex = -1;
        /// <summary>
        /// Whether this citizen asked the door to open. Stop then records it in _opened so Tick
        /// shuts it behind them, unless the door can never be closed.
        /// </summary>
        private bool _openedIt;
        /// <summary>
        /// Whether the one extra swing, for a door found open towards them, has been asked for;
        /// MayReswing is given it so this happens at most once per door.
        /// </summary>
        private bool _reswung;
        /// <summary>
        /// The occupant last asked out of the doorway, when, and whether they agreed. Nobody is
        /// asked twice while this record stands.
        /// </summary>
        private Character _askedAway;
        private float _askedAwayAt;
        private bool _askedAwayGoes;
        /// <summary>
        /// When the door was last asked to swing in Opening; -1000 means never, so the first
        /// AskAgain check passes.
        /// </summary>
        private float _askedAt;
        private float _stageSince;
        /// <summary>
        /// _passStarted is when the door was taken up. _passSince is reset each time they wait for
        /// a reason or make progress. PassingOver judges both, so waiting one's turn does not end
        /// the pass.
        /// </summary>
        private float _passSince;
        private float _passStarted;
        /// <summary>
        /// The time Passing was last called; Tick and other users' OthersPassing treat more than
        /// NotAskedSeconds without a call as letting go.
        /// </summary>
        private float _lastAsked;
        private float _aheadTimer;
        /// <summary>
        /// The goal of the last look in which no door was found, and when, so the same spot is not
        /// looked at every step.
        /// </summary>
        private Vector3 _checkedGoal;
        private float _closeTimer;
        /// <summary>
        /// When the door in _lastPass was passed; Blocked refuses it for PassMemorySeconds after
        /// this.
        /// </summary>
        private float _lastPassAt;
        /// <summary>
        /// Doors more than this far above or below the citizen are not taken for the door of the
        /// room they stand in.
        /// </summary>
        private const float RoomFloorHeight = 2.5f;
        /// <summary>
        /// Colony buildings farther than this from both the citizen and the goal are left out of
        /// the hut lists.
        /// </summary>
        private const float HutNear = 40f;
        /// <summary>
        /// Doors this citizen opened and has left behind, waiting to be shut by Tick.
        /// </summary>
        private readonly List<Opened> _opened = new List<Opened>();
        /// <summary>Doors that will not do, retried after a while.</summary>
        private TargetBlacklist _failed = new TargetBlacklist(DoorRules.RetryAfter(true));

        /// <summary>Doors they look at and pass by. Kept apart from the given-up ones: being told to
        /// wait and being told no are not the same thing, and the skipping has to be able to lift.</summary>
        private TargetBlacklist _skipped = new TargetBlacklist(DoorRules.RetryAfter(false));
        /// <summary>
        /// Notes passes through a door that do not bring them closer to the goal; when it reports a
        /// loop, the door and goal go on _noWay for 300 seconds.
        /// </summary>
        private DoorLoop _loop = new DoorLoop();
        private TargetBlacklist _noWay = new TargetBlacklist(300);
        /// <summary>When the lack of a door towards a goal was last logged.</summary>
        private readonly Dictionary<string, float> _explained = new Dictionary<string, float>();
        /// <summary>
        /// Steering out of a hut just left, and the straight walk with its hops and sidesteps; both
        /// keep their own state between steps.
        /// </summary>
        private readonly LeftHut _left = new LeftHut();
        private readonly StraightWalk _straightWalk = new StraightWalk();
        /// <summary>
        /// The distance to the spot in front of the door when the approach began; NaN until the
        /// first approach step records it, and again after NotCloserYet.
        /// </summary>
        private float _approachFrom = float.NaN;
        /// <summary>
        /// When they began waiting on a player in the doorway; -1 while no player stands there.
        /// </summary>
        private float _playerWaitFrom = -1f;
        // ---- deciding to use a door ----------------------------------------------------------

        private float _checkedAt = -1000f;
        /// <summary>The door and goal last passed through: not taken again for a while.</summary>
        private string _lastPass = "";
        /// <summary>
        /// False right after a pass, so the next normal look logs why no door was found even if
        /// that goal was explained lately; the look sets it back to true.
        /// </summary>
        private bool _passExplained = true;
        /// <summary>Whether the early look after the last pass has been logged.</summary>
        private bool _passExplainedEarly = true;
        /// <summary>
        /// The last time ThroughAlready did its costly check; it runs at most once a second.
        /// </summary>
        private float _throughLookAt = -1000f;

        /// <summary>
        /// Results of ChainFrom, keyed by door, rounded goal and side, each with the time it was
        /// worked out; reused for five seconds and emptied when over 64 entries.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<float, bool>> _chains = new Dictionary<string, KeyValuePair<float, bool>>();
        /// <summary>
        /// Scratch list for character queries, shared by every citizen. Each query clears it first,
        /// so its contents only hold until the next query.
        /// </summary>
        private static readonly List<Character> s_near = new List<Character>();

        private static readonly List<Door> s_candidates = new List<Door>();
        /// <summary>
        /// Who is using each door, in any stage, across all citizens. Consider adds a user. Stop,
        /// OthersPassing and ForgetGoneDoors remove users, and a door's entry goes when its list
        /// empties.
        /// </summary>
        private static readonly Dictionary<Door, List<DoorUser>> s_passing = new Dictionary<Door, List<DoorUser>>();
        /// <summary>
        /// Scratch lists of hut footprints, each refilled by HutsNear before use; s_huts is read by
        /// DoorTowards after KeepOwnDoors has filled it.
        /// </summary>
        private static readonly List<Footprint> s_doorHuts = new List<Footprint>();
        private static readonly List<Footprint> s_throughHuts = new List<Footprint>();
        private static readonly List<Door> s_goneDoors = new List<Door>();
        private static readonly List<Footprint> s_huts = new List<Footprint>();
        private static readonly List<Footprint> s_wallHuts = new List<Footprint>();

        public DoorUser(CitizenAI ai, Citizen citizen)
        {
            _ai = ai;
            _citizen = citizen;
        }

        /// <summary>
        /// One door this citizen opened. It records whether they ended on its far side, when it was
        /// last asked to shut, and how many times.
        /// </summary>
        private sealed class Opened
        {
            public Door Door;
            public bool WentThrough;
            public float AskedAt = -1000f;
            public int Asks;
        }

        /// <summary>
        /// None means no door is in use. Approach walks to the spot in front of the door, Opening
        /// stands there until it is open, and Through steps across.
        /// </summary>
        private enum Stage
        {
            None,
            Approach,
            Opening,
            Through,
        }

        /// <summary>Whether the citizen has stopped to use a door rather than walking to where their goal is.</summary>
        public bool Busy
        {
            get { return _stage != Stage.None; }
        }

        /// <summary>Whether they are opening the door or going through it.</summary>
        public bool AtTheDoor
        {
            get { return _stage == Stage.Opening || _stage == Stage.Through; }
        }

        /// <summary>They have reached the point the way ends at: the next look is anew then.</summary>
        public void Arrived()
        {
            _loop.Arrived();
        }

        /// <summary>Doors passed through, and doors given up on, since they arrived.</summary>
        public int Passes { get; private set; }
        public int GiveUps { get; private set; }

        // ---- reading the door -----------------------------------------------------------------

        private static int StateOf(Door door)
        {
            // The door's raw state from its network object, or 0 when it has none or it is not
            // valid yet. IsOpen reads any non-zero state as open, and MayReswing is given the
            // value itself together with _startSide.
            ZNetView netView = door != null ? door.GetComponent<ZNetView>() : null;
            if (netView == null || !netView.IsValid()) return 0;
            return netView.GetZDO().GetInt(ZDOVars.s_state, 0);
        }

        public static bool IsOpen(Door door)
        {
            ZNetView netView = door != null ? door.GetComponent<ZNetView>() : null;
            return netView != null && netView.IsValid() && netView.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        }

        // ---- one step -------------------------------------------------------------------------

        /// <summary>
        /// Going through the door they are at: asking it to open, walking up to it, across it and
        /// away. True while they are; the caller leaves the goal be then.
        /// </summary>
        public bool Passing(Vector3 goal)
        {
            // No door in use: the caller walks on to its goal as usual.
            if (_stage == Stage.None) return false;
            // The door is gone or the caller now heads somewhere else more than GoalMoved away, so
            // the door is dropped without counting as a give-up.
            if (_door == null || Utils.DistanceXZ(goal, _goal) > GoalMoved)
            {
                Stop();
                return false;
            }

            // Any call marks the door as still wanted; Tick lets go of it a second after calls
            // stop.
            float now = Time.time;
            _lastAsked = now;
            // PassingOver weighs the whole time since the door was taken up against the time since
            // the last progress or reasoned wait.
            if (DoorRules.PassingOver(now - _passStarted, now - _passSince))
            {
                Stop(failed: true, why: "it took too long");
                return false;
            }

            Vector3 me = _citizen.transform.position;
            Vector3 at = _door.transform.position;
            // Seconds spent in the current stage; waits reset it, so it only grows while nothing
            // happens.
            float ageOfStage = now - _stageSince;

            switch (_stage)
            {
                case Stage.Approach:
                    // Someone else may have held the door open: being well past it with the way on
                    // open counts as a pass.
                    if (ThroughAlready(me, now))
                    {
                        Log.Info(_citizen.CitizenName + " is through the " + Describe(_door) + " already: walked in behind someone holding it open (at " + At(me) + ")");
                        Passes++;
                        Stop(passed: true);
                        return false;
                    }

                    // Someone else is going through the same door, or someone on its other side goes
                    // first: wait aside until they are through.
                    if (SomeoneElseGoingThrough(_door) || OtherSideGoesFirst(_door))
                    {
                        // Waiting aside resets the stage, progress and approach timers, so a long
                        // queue at the door never counts as being stuck.
                        WaitAside(me, at);
                        _stageSince = now;
                        _passSince = now;
                        NotCloserYet(now);
                        return true;
                    }

                    // Still making way for a citizen using the door.
                    if (now < _makeWayUntil)
                    {
                        WaitAside(me, at);
                        _stageSince = now;
                        _passSince = now;
                        NotCloserYet(now);
                        return true;
                    }

                    // Leaving the wait frees the chosen wait index, so WaitIndexTaken lets another
                    // waiter use it; a later wait picks afresh.
                    _waitChosen = false;
                    _waitIndex = -1;
                    // A stall is being on the starting side, not yet ready to open by the usual
                    // rule, but ready by the looser rule DoorRules.ReadyAfterStall applies given
                    // how long they have gained nothing.
                    bool stall = SideOf(_door, me) == _startSide && !DoorRules.ReadyToOpen(_doorway, V(me), _standOff) &&
                                 DoorRules.ReadyAfterStall(_doorway, V(me), _standOff, now - _closerAt);
                    if (stall && !_stallSaid)
                    {
                        _stallSaid = true;
                        Log.Info(_citizen.CitizenName + " opens the " + Describe(_door) + " from " + string.Format("{0:0.0}", Utils.DistanceXZ(me, at)) + " m out, stuck short of the spot in front of it " +
                                 "(standing at " + At(me) + ")");
                    }

                    // Ready to open: they are still on their side and either at the spot or
                    // stalled short of it.
                    if (SideOf(_door, me) == _startSide && (stall || DoorRules.ReadyToOpen(_doorway, V(me), _standOff)))
                    {
                        // The landing spot lies CornerReached (1.5 m) past the door's pivot on the
                        // far side; anyone in the doorway, or failing that on this spot, is the
                        // occupant.
                        VikingColonies.Core.Vec3 landing = DoorRules.OnSide(V(at), V(_door.transform.forward), -_startSide, CornerReached);
                        Character occupant = InDoorway(at, _citizen.Body) ?? OnSpot(new Vector3(landing.X, at.y, landing.Z), _citizen.Body);
                        Vector3 landingSpot = new Vector3(landing.X, at.y, landing.Z);
                        bool hostile = HostileAt(at, landingSpot, _citizen.Body);
                        // A player in the doorway is timed from when first seen, and
                        // DoorRules.PlayerInDoorway picks wait or press on. Any other choice falls
                        // through to the usual handling of an occupant below.
                        if (occupant is Player)
                        {
                            if (_playerWaitFrom < 0f) _playerWaitFrom = now;
                            switch (DoorRules.PlayerInDoorway(hostile, now - _playerWaitFrom))
                            {
                                case DoorwayChoice.Wait:
                                    _ai.Idle();
                                    _ai.Face(at);
                                    _stageSince = now;
                                    _passSince = now;
                                    return true;

                                case DoorwayChoice.PressOn:
                                    Log.Info(_citizen.CitizenName + " presses on past " + NameOf(occupant) + " in the " + Describe(_door));
                                    Next(Stage.Opening);
                                    return true;
                            }
                        }
                        else _playerWaitFrom = -1f;

                        // Someone blocks the way: stand still facing the door while deciding. The
                        // branches are tried in order, and any that returns nothing leaves them
                        // waiting this step.
                        if (occupant != null)
                        {
                            _ai.Idle();
                            _ai.Face(at);

                            // Here "player" counts settlers as well as players, and "runs" means
                            // the occupant is a settler whose own AI reports it is using a door.
                            bool enemy = hostile || BaseAI.IsEnemy(_citizen.Body, occupant);
                            bool settler = occupant.GetComponent<Citizen>() != null;
                            bool player = occupant is Player || settler;
                            bool runs = settler && occupant.GetComponent<CitizenAI>()?.UsingDoor == true;
                            if (DoorRules.GiveUpAtOnce(enemy))
                            {
                                // An enemy will not be asked to make way.
                                Stop(failed: true, why: NameOf(occupant) + " is in the doorway");
                            }
                            else if (runs && GoesFirstPast(occupant))
                            {
                                // Both are using the door from opposite sides: the rules decide who goes first.
                                if (!_firstSaid)
                                {
                                    _firstSaid = true;
                                    Log.Info(_citizen.CitizenName + " goes first through the " + Describe(_door) + ": " + NameOf(occupant) + " waits on its other side");
                                }
                                Next(Stage.Opening);
                            }
                            else if (DoorRules.TakesATurn(player, runs, enemy, occupant.GetVelocity().magnitude))
                            {
                                // Someone on their way through: let them finish before opening it.
                                if (runs)
                                {
                                    // A citizen using the door: stand aside for a while.
                                    _makeWayUntil = now + 3f;
                                }
                                _stageSince = now;
                                _passSince = now;
                            }
                            else if (AskedAway(occupant, settler, runs, enemy, now))
                            {
                                // Asked out of the doorway: wait for them to move.
                                _stageSince = now;
                                _passSince = now;
                            }
                            else if (ageOfStage > ApproachSeconds)
                            {
                                Stop(failed: true, why: NameOf(occupant) + " stood in the doorway");
                            }
                            return true;
                        }

                        Next(Stage.Opening);
                        return true;
                    }

                    // The spot in front of the door at _standOff on the starting side. Progress
                    // only counts when they get CloserBy nearer than before: from 3.00 m, 2.95 m
                    // does not count but 2.89 m does.
                    Vector3 spot = Spot(_door, _startSide, _standOff);
                    float distance = Utils.DistanceXZ(me, spot);
                    if (distance < _closest - CloserBy)
                    {
                        _closest = distance;
                        _closerAt = now;
                        _passSince = now;
                    }

                    // Following the game's paths, via a hut corner when _doorWalls says a wall is
                    // in the way. While aiming at a corner, being stuck only matters through
                    // CornerFailed, and is then cleared so it cannot start a straight walk.
                    if (!_straight)
                    {
                        Vector3 leg = RoundTo(me, spot);
                        bool stuck = _ai.WalkLeg(leg, 0.5f);
                        if (leg != spot)
                        {
                            if (stuck && CornerFailed(me, leg))
                            {
                                Log.Info(_citizen.CitizenName + " couldn't get to the corner of the hut at " + At(leg) +
                                         " on the way to the " + Describe(_door) + " (standing at " + At(me) + "): the game's own way there from now");
                                _doorWalls = null;
                            }
                            stuck = false;
                        }

                        // A straight walk needs more than 0.5 m to go, a hut around the door, and
                        // the paths failing by the rule in DoorRules.WalkStraight; once chosen it
                        // lasts for the rest of this door.
                        _straight = distance > 0.5f &&
                                    DoorRules.WalkStraight(_hutAround != null, stuck, now - _closerAt);
                        if (_straight)
                        {
                            Log.Info(_citizen.CitizenName + " walks straight to the spot in front of the " + Describe(_door) + " at " + At(spot) +
                                     ": inside its hut the paths " + (stuck ? "give them no way there" : "bring them no closer") +
                                     " (standing at " + At(me) + ")");
                            _straightWalk.Start(me.x, me.z, now, DoorRules.AsideFromMiddle(V(me), V(spot), _hutAround.Middle));
                        }
                    }

                    if (_straight) WalkStraight(me, spot, now, distance);

                    // The first distance of the approach is recorded once; ApproachGivesUp weighs
                    // it with the stage age and the time since the last gain.
                    if (float.IsNaN(_approachFrom)) _approachFrom = distance;
                    if (DoorRules.ApproachGivesUp(ageOfStage, now - _closerAt, _approachFrom))
                    {
                        // The give-up log tells apart standing on the spot at the wrong height
                        // from never getting there; "getting no closer" means over eight seconds
                        // since the last gain.
                        if (distance <= 0.5f && !DoorRules.AtDoorHeight(_doorway, me.y))
                            Stop(failed: true, why: "they stand at its spot but not at its height (" + string.Format("{0:+0.0;-0.0}", me.y - _doorway.FloorY) + " m from its floor; standing at " + At(me) + ")");
                        else
                            Stop(failed: true, why: "they couldn't get to the spot in front of it at " + At(spot) + " (standing at " + At(me) + ", " +
                                     (now - _closerAt > 8f ? "getting no closer" : "out of time") + ")");
                    }
                    return true;

                // Stand still facing the door until it is open.
                case Stage.Opening:
                    _ai.Idle();
                    _ai.Face(at);
                    if (IsOpen(_door))
                    {
                        // After a re-swing, a door still shown as open may be mid-swing, so
                        // nothing more is done until AskAgain allows another look.
                        if (_reswung && !_openedIt && !DoorRules.AskAgain(now - _askedAt))
                        {
                            // A re-swing is under way: give it time before looking again.
                            return true;
                        }

                        // A door already open the wrong way is swung once more. MayReswing is only
                        // given the chance while they have not opened it themselves nor re-swung,
                        // and only when the doorway is clear of others.
                        if (DoorRules.MayReswing(_openedIt, _reswung, StateOf(_door), _startSide, DoorwayClear(at, _citizen.Body)))
                        {
                            // Open towards them: one more swing puts it back their way.
                            Log.Info(_citizen.CitizenName + " re-swings the " + Describe(_door) + ": it was open towards them");
                            Use(_door, me);
                            _reswung = true;
                            _askedAt = now;
                            _stageSince = now;
                            return true;
                        }

                        // After their own ask, they wait 0.4 s for the swing before walking; a
                        // door found open is walked through at once.
                        if (!_openedIt || now - _askedAt >= 0.4f) Next(Stage.Through);
                        return true;
                    }
                    // Ask the door to open on AskAgain's interval; only the first ask is logged.
                    if (DoorRules.AskAgain(now - _askedAt))
                    {
                        if (!_openedIt)
                            Log.Info(_citizen.CitizenName + " opens the " + Describe(_door) + " standing at " + At(me));
                        Use(_door, me);
                        _askedAt = now;
                        _openedIt = true;
                    }
                    if (ageOfStage > OpeningSeconds) Stop(failed: true, why: "it didn't open");
                    return true;

                default: // Stage.Through
                    // Through, round or not yet: the crossing is judged from the doorway, the
                    // starting side, their position and whether they stand on the ground; without
                    // a body they count as on the ground.
                    DoorCrossing crossing = DoorRules.Crossing(_doorway, _startSide, V(me), _citizen.Body == null || _citizen.Body.IsOnGround());
                    if (crossing == DoorCrossing.Through)
                    {
                        Log.Info(_citizen.CitizenName + " went through the " + Describe(_door) + "; now at " + At(me));
                        Passes++;
                        Stop(passed: true);
                        return false;
                    }
                    if (crossing == DoorCrossing.Round)
                    {
                        Stop(failed: true,
                             why: "they got past its line beside or above its doorway, not through it (standing at " + At(me) + ", " +
                                  string.Format("{0:+0.0;-0.0}", me.y - _doorway.FloorY) + " m from its floor)");
                        return false;
                    }

                    // The door shut on them: go back to Opening, which asks it again.
                    if (!IsOpen(_door))
                    {
                        Next(Stage.Opening);
                        return true;
                    }

                    // The offset from the door's pivot is split along the door's forward. What is
                    // left is the sideways offset: 0.5 m to the side and 0.8 m out gives 0.5 m,
                    // which is not yet lined up; at 0.35 m or less they are.
                    Vector3 fromMiddle = me - at;
                    Vector3 forward = _door.transform.forward;
                    fromMiddle.y = forward.y = 0f;
                    forward.Normalize();
                    Vector3 crosswise = fromMiddle - forward * Vector3.Dot(fromMiddle, forward);
                    if (crosswise.magnitude <= 0.35f) _linedUp = true;

                    // ThroughStep gives the next point to step to, aiming differently once they
                    // are lined up; their own height is kept.
                    VikingColonies.Core.Vec3 stepTo = DoorRules.ThroughStep(V(at), V(_door.transform.forward), _startSide, V(me), _linedUp);
                    Vector3 step = new Vector3(stepTo.X, me.y, stepTo.Z);

                    // Six seconds in Through without crossing: the log names what blocks them at
                    // three heights and the ground just ahead.
                    if (ageOfStage > 6f)
                    {
                        // Said with where they stand and what is between them and the step.
                        Stop(failed: true, why: "they couldn't step through (standing at " + At(me) + ", " +
                             string.Format("{0:0.0}", Utils.DistanceXZ(me, at)) + " m from its " +
                             "middle, " + string.Format("{0:+0.0;-0.0}", me.y - at.y) + " m in height; " + InTheWay(me, step) + ")");
                        return false;
                    }
                    StepStraight(me, step, now);
                    return true;
            }
        }
        /// <summary>
        /// Chooses a door to use and begins Approach; true when one was taken. With an unreachable
        /// goal it looks for a door whose far side leads on, otherwise for a closed door right
        /// ahead. It does nothing while a door is in use.
        /// </summary>
        public bool Consider(Vector3 goal, bool unreachable, float dt, bool early = false, float gapFromHere = float.NaN,
                             VikingColonies.Core.Footprint walledHut = null)
        {
            if (_stage != Stage.None) return false;
            float now = Time.time;
            Vector3 me = _citizen.transform.position;
            Door door;
            int side;
            if (unreachable)
            {
                // A goal just looked at gets no new look for a while.
                if (Utils.DistanceXZ(goal, _checkedGoal) < 1f && now - _checkedAt < RecheckSeconds) return false;
                door = DoorTowards(goal, me, early, gapFromHere, out side, out _standOff, walledHut);
                // Only a fruitless normal look starts the recheck wait; early looks leave it
                // alone.
                if (door == null && !early)
                {
                    _checkedGoal = goal;
                    _checkedAt = now;
                }
            }
            else
            {
                // Doors ahead are looked for once every AheadCheckSeconds, counted down by the
                // frame time the caller passes in.
                _aheadTimer -= dt;
                if (_aheadTimer > 0f) return false;
                _aheadTimer = AheadCheckSeconds;
                door = DoorAhead(goal, me, out side);
                // A door right ahead is always approached from the default stand-off of 1.2 m.
                _standOff = 1.2f;
            }
            if (door == null) return false;

            // Everything about the previous door is reset here, so nothing carries over into the
            // new approach.
            _door = door;
            _doorway = DoorwayOf(door);
            _goal = goal;
            _startSide = side;
            _reswung = false;
            _playerWaitFrom = -1f;
            _askedAway = null;
            _hutAround = unreachable ? DoorRules.HutAround(V(door.transform.position), V(door.transform.forward), V(me), s_huts, 0.5f) : null;
            _doorWalls = WallsOfDoor(door, me, goal);
            _ai.NewLegs();
            _cornerReached = null;
            _stallSaid = false;
            _firstSaid = false;
            _straight = false;
            NotCloserYet(now);
            _openedIt = false;
            _askedAt = -1000f;
            _passSince = now;
            _passStarted = now;
            _throughLookAt = -1000f;
            _lastAsked = now;
            // Dead entries are swept out before this citizen joins the door's list of users.
            ForgetGoneDoors();
            List<DoorUser> users;
            // Joining the shared list lets others on this door see this citizen's stage and side
            // for turns, going first and wait spots.
            if (!s_passing.TryGetValue(door, out users)) s_passing[door] = users = new List<DoorUser>();
            if (!users.Contains(this)) users.Add(this);
            Next(Stage.Approach);
            _ai.ForgetPath();   // the corners the way ended at lie across this very door
            Log.Info(_citizen.CitizenName + " goes through the " + Describe(door) + " on the way to " + At(goal) +
                     " (" + (unreachable ? "their way ends short of it" : "it is closed in front of them") + "); " +
                     "they stand at " + At(me) + ", goes in from " + At(Spot(door, side, _standOff)));
            return true;
        }

        /// <summary>Lets go of a door nobody asks about any more, and closes the doors they opened behind them.</summary>
        public void Tick(float dt)
        {
            float now = Time.time;

            // Without this a mover who simply lets go is never noticed.
            if (_stage != Stage.None && now - _lastAsked > NotAskedSeconds)
                Stop();

            // Doors this citizen opened are checked only every CloseCheckSeconds.
            if (_opened.Count == 0) return;
            _closeTimer -= dt;
            if (_closeTimer > 0f) return;
            _closeTimer = CloseCheckSeconds;

            Vector3 me = _citizen.transform.position;
            // The list is walked from its end so entries can be removed during the loop.
            for (int i = _opened.Count - 1; i >= 0; i--)
            {
                Opened opened = _opened[i];
                // Doors destroyed or already shut need nothing more.
                if (opened.Door == null || !IsOpen(opened.Door)) { _opened.RemoveAt(i); continue; }
                if (opened.Door == _door) continue;
                // A door asked to shut is not asked again before AskAgain allows, giving the swing
                // time to show.
                if (!DoorRules.AskAgain(now - opened.AskedAt)) continue;

                Vector3 where = opened.Door.transform.position;
                // DoorRules.ShouldClose decides from whether they went through, how far off they
                // are, whether the doorway is empty and whether others are using the door.
                if (DoorRules.ShouldClose(opened.WentThrough, Utils.DistanceXZ(me, where), DoorwayClear(where), OthersPassing(opened.Door)))
                {
                    // Asked a limited number of times: a door that will not shut is left open.
                    if (opened.Asks >= MaxCloseAsks)
                    {
                        Log.Warn(_citizen.CitizenName + " couldn't close the " + Describe(opened.Door) + "; it stays open");
                        _opened.RemoveAt(i);
                        continue;
                    }
                    if (opened.Asks == 0)
                        Log.Info(_citizen.CitizenName + " closes the " + Describe(opened.Door) + " behind them");
                    Use(opened.Door, me);
                    opened.AskedAt = now;
                    opened.Asks++;
                }
            }
        }

        /// <summary>Forget what has been failed, so the next look is fresh.</summary>
        internal void ForgetForTest()
        {
            // Fresh lists and a fresh loop record, with the last pass and the recheck wait
            // cleared, so the next look ignores every earlier failure and pass.
            _failed = new TargetBlacklist(DoorRules.RetryAfter(true));
            _skipped = new TargetBlacklist(DoorRules.RetryAfter(false));
            _loop = new DoorLoop();
            _noWay = new TargetBlacklist(300);
            _lastPass = "";
            _checkedAt = -1000f;
            _explained.Clear();
        }

        /// <summary>Forget which missing doors have been logged.</summary>
        internal void ForgetExplainedForTest() => _explained.Clear();

        /// <summary>
        /// Drops any door in use as an ordinary stop, not a give-up.
        /// </summary>
        public void Reset()
        {
            if (_stage != Stage.None) Stop();
        }

        /// <summary>
        /// Each stage begins with its timer and progress reference reset, so StepStraight's first
        /// hop check comes a full second after the stage begins.
        /// </summary>
        private void Next(Stage stage)
        {
            if (stage == Stage.Through) _linedUp = false;
            _throughFrom = _citizen.transform.position;
            _throughCheckAt = Time.time;
            _stage = stage;
            _stageSince = Time.time;
        }

        /// <summary>One step towards the spot in front of the door in a straight line, hopping or
        /// sidestepping when stuck.</summary>
        private void WalkStraight(Vector3 me, Vector3 spot, float now, float toSpot)
        {
            // Within 0.3 m of the spot they stand still. Otherwise the straight walk's state says
            // whether to hop, sidestep or just step on.
            if (toSpot <= 0.3f) { _ai.Idle(); return; }
            switch (_straightWalk.Next(me.x, me.z, now))
            {
                case UnstuckMove.Hop:
                    _ai.Hop();
                    _ai.StepTowards(spot);
                    break;
                case UnstuckMove.Sidestep:
                    Vector3 ahead = spot - me;
                    ahead.y = 0f;
                    // The horizontal perpendicular to the way ahead, found by crossing with up,
                    // scaled by _straightWalk.Side to give the sidestep.
                    Vector3 side = Vector3.Cross(Vector3.up, ahead.normalized);
                    _ai.StepTowards(me + side * _straightWalk.Side);
                    break;
                default: _ai.StepTowards(spot); break;
            }
        }

        /// <summary>Where to aim this step on a way around a place, while they are leaving it: the last
        /// corner on the way to <paramref name="goal" /> they have no clear way to, in place of it;
        /// where they can run the last stretch, the goal itself.</summary>
        public Vector3 RoundAfterLeaving(Vector3 me, Vector3 goal)
        {
            // When _left's aim falls within 0.01 m of the goal, the goal is returned as given,
            // height included. Any other aim is lowered onto the ground when the zone system is
            // there.
            VikingColonies.Core.Vec3 spot = _left.Next(V(me), V(goal), Time.time);
            if (Mathf.Abs(spot.X - goal.x) < 0.01f && Mathf.Abs(spot.Z - goal.z) < 0.01f) return goal;
            Vector3 aim = new Vector3(spot.X, me.y, spot.Z);
            if (ZoneSystem.instance != null) aim.y = ZoneSystem.instance.GetGroundHeight(aim);
            return aim;
        }

        internal bool LeftActiveForTest => _left.Active;
        public void ForgetLeft() => _left.Forget();

        /// <summary>True when they are not at the corner, or when it is the corner they already reached
        /// before: pressed against its wall without getting on.</summary>
        internal bool CornerFailed(Vector3 me, Vector3 corner)
        {
            // Failure means being over CornerReached from the corner, or this being the corner
            // already reached. Reaching the same corner twice in a row fails, which ends
            // corner-following in Passing. For example, 1.0 m from a new corner is reached; 1.0 m
            // from the last one reached is not.
            bool failed = Utils.DistanceXZ(me, corner) > CornerReached ||
                          (_cornerReached.HasValue && Utils.DistanceXZ(_cornerReached.Value, corner) < 0.3f);
            _cornerReached = failed ? (Vector3?)null : corner;
            return failed;
        }

        // ---- hut walls between them and the way their end is given -----------------------------

        /// <summary>The corner of the door's hut to walk to on the way to the spot in front of the door;
        /// the spot itself when there is none.</summary>
        private Vector3 RoundTo(Vector3 me, Vector3 stand)
        {
            // Without hut walls, or when HutWay says the way is already clear to the stand (same
            // point within 0.01 m), the stand itself is the aim.
            if (_doorWalls == null) return stand;
            VikingColonies.Core.Vec3 spot = VikingColonies.Core.HutWay.Next(V(me), V(stand), _doorWalls);
            if (Mathf.Abs(spot.X - stand.x) < 0.01f && Mathf.Abs(spot.Z - stand.z) < 0.01f) return stand;
            Vector3 aim = new Vector3(spot.X, me.y, spot.Z);
            if (ZoneSystem.instance != null) aim.y = ZoneSystem.instance.GetGroundHeight(aim);
            return aim;
        }

        /// <summary>
        /// Refills the shared s_doorHuts with huts near them or the goal, then picks the one whose
        /// walls the door belongs to, or none.
        /// </summary>
        private static Footprint WallsOfDoor(Door door, Vector3 me, Vector3 goal)
        {
            HutsNear(me, goal, s_doorHuts);
            return HutWay.WallsOfDoor(V(door.transform.position), s_doorHuts, 0.5f);
        }

        // ---- crossing it ---------------------------------------------------------------------

        /// <summary>Whether they are already well past the door on the goal's side, with the way on from
        /// there open.</summary>
        private bool ThroughAlready(Vector3 me, float now)
        {
            // The depth is how far past the door's pivot, across its forward, they stand on the
            // goal's side. With _startSide +1, standing 1.5 m along the door's back gives a depth
            // of 1.5, past the 1.2 needed.
            float into = -_startSide;
            VikingColonies.Core.Vec3 offAxis = V(me) - _doorway.Middle;
            offAxis = offAxis.Flat;
            VikingColonies.Core.Vec3 doorForward = V(_door.transform.forward);
            doorForward = doorForward.Flat;
            float depth = into * VikingColonies.Core.Vec3.Dot(offAxis, doorForward.Normalized);
            if (depth < 1.2f || now - _throughLookAt < 1f) return false;
            _throughLookAt = now;

            // Through counts only if nothing is built between the landing spot and them, and the
            // way from there reaches the goal, directly or by a run of doors.
            VikingColonies.Core.Vec3 landing = DoorRules.OnSide(_doorway.Middle, V(_door.transform.forward), -_startSide, CornerReached);
            bool clear = !Walls.StructureBetween(new Vector3(landing.X, me.y, landing.Z), me, false);

            bool road = clear && _ai.WayReaches(me, _goal);
            if (clear && !road)
            {
                HutsNear(me, _goal, s_throughHuts);
                road = DoorRules.ChainApplies(V(_door.transform.position), V(me), V(_goal), s_throughHuts, 0.5f) &&
                       ChainFrom(_door, 2, me, _goal, s_throughHuts);
            }
            return DoorRules.AlreadyThrough(depth, clear, road);
        }

        /// <summary>A new road gets a new look.</summary>
        private void NotCloserYet(float now)
        {
            // The closest distance, the time of the last gain and the approach's starting distance
            // are reset, so the next approach is judged on its own.
            _closest = float.MaxValue;
            _closerAt = now;
            _approachFrom = float.NaN;
        }

        // ============ INTERNALS ============

        private void StepStraight(Vector3 me, Vector3 to, float now)
        {
            // Once a second they compare where they are with where they stood: moving 0.1 m in
            // that second is under ThroughProgress, so they hop.
            if (now - _throughCheckAt >= 1f)
            {
                // A second with hardly any progress: hop over whatever they are caught on.
                if (Utils.DistanceXZ(me, _throughFrom) < ThroughProgress) _ai.Hop();
                _throughFrom = me;
                _throughCheckAt = now;
            }
            _ai.StepTowards(to);
        }

        // ---- someone in the way of a running job ----------------------------------------------

        /// <summary>Whether whoever is in the doorway should be asked out of it, and whether they went.</summary>
        private bool AskedAway(Character occupant, bool settler, bool passing, bool hostile, float now)
        {
            // An occupant already asked is not asked again. Their answer holds for eight seconds
            // if they agreed; a refusal stands.
            if (_askedAway == occupant) return _askedAwayGoes && now - _askedAwayAt <= 8f;
            CitizenAI theirs = settler ? occupant.GetComponent<CitizenAI>() : null;
            // Only settlers with their own AI can be asked, and DoorRules.AsksToMakeWay decides
            // from who they are, whether they are working there and how fast they move.
            if (theirs == null || !DoorRules.AsksToMakeWay(settler, passing, hostile, theirs.RunsHere, occupant.GetVelocity().magnitude))
                return false;

            _askedAway = occupant;
            _askedAwayAt = now;
            // The occupant's AI is told which door and side is wanted, and by whom. Its answer
            // says whether it will move.
            _askedAwayGoes = theirs.MakeWayFromDoorway(_door, _startSide, _citizen.CitizenName);
            return _askedAwayGoes;
        }

        /// <summary>
        /// Ends the use of the current door. A failure is counted and the door blacklisted; a pass
        /// is remembered and checked for looping. Either way the door is recorded for closing if
        /// they opened it, the shared list is left, and the path is dropped.
        /// </summary>
        private void Stop(bool failed = false, string why = null, bool passed = false)
        {
            // Any pending make-way wait ends with the door, so the next door starts without it.
            _makeWayUntil = 0f;
            if (_door != null)
            {
                string key = Key(_door, _goal);
                // Whether they ended on the far side: a pass, or, from the doorway on, where they
                // stand, whether or not the stop was a failure. Before the doorway the door's far
                // side isn't through it: behind its hut they stand there from the start.
                bool through = passed || _stage == Stage.Through && SideOf(_door, _citizen.transform.position) == -_startSide;
                if (failed)
                {
                    GiveUps++;
                    _failed.Add(key, Time.time);
                    Log.Info(_citizen.CitizenName + " gave up going through the " + Describe(_door) + ": " + why);
                }
                else if (through)
                {
                    _lastPass = key;
                    _lastPassAt = Time.time;
                    _passExplained = _passExplainedEarly = false;
                    _skipped.Clear();   // real progress: a door is only skipped once per spell
                    if (_loop.Passed(key, Vector3.Distance(_citizen.transform.position, _goal), Time.time))
                    {
                        _noWay.Add(key, Time.time);
                        Log.Info(_citizen.CitizenName + " keeps going through the " + Describe(_door) + " without getting closer to " + At(_goal) +
                                 ": no way there through it for now");
                    }
                }

                // Through the door of a hut: the way on goes round that hut's walls.
                _left.Left(!failed && through ? _doorWalls : null, V(_citizen.transform.position), V(_goal), Time.time);
                _ai.NewLegs();
                _cornerReached = null;
                // A door already awaiting closing just learns whether they went through; a new one
                // is only added if they opened it and it can be closed.
                Opened opened = _opened.FirstOrDefault(o => o.Door == _door);
                if (opened != null) opened.WentThrough |= through;
                else if (_openedIt && !_door.m_canNotBeClosed)
                    _opened.Add(new Opened { Door = _door, WentThrough = through });
            }
            // Runs even with no door; LeaveList then does nothing.
            LeaveList(_door);
            _stage = Stage.None;
            _door = null;
            _waitChosen = false;
            _waitIndex = -1;
            _ai.ForgetPath();
        }

        private void LeaveList(Door door)
        {
            List<DoorUser> users;
            if (door == null || !s_passing.TryGetValue(door, out users)) return;
            users.Remove(this);
            if (users.Count == 0) s_passing.Remove(door);
        }

        /// <summary>Drops the doors that are gone, or whose users all are.</summary>
        private static void ForgetGoneDoors()
        {
            // Gone doors compare equal to null in Unity; they are gathered first because a
            // dictionary cannot be changed while it is enumerated.
            s_goneDoors.Clear();
            foreach (KeyValuePair<Door, List<DoorUser>> entry in s_passing)
            {
                if (entry.Key == null || entry.Value.TrueForAll(u => u._citizen == null)) s_goneDoors.Add(entry.Key);
            }
            foreach (Door door in s_goneDoors) s_passing.Remove(door);
        }

        // ---- which door and on which side -----------------------------------------------------

        /// <summary>
        /// The nearest door to the line from <paramref name="me" /> to <paramref name="goal" /> that a
        /// citizen may use and stands on the way. Which side of it and from how far back the choice is
        /// made by the pure rules (<see cref="DoorRules" />); what is left here is reading the world
        /// around one door.
        /// </summary>
        private Door DoorTowards(Vector3 goal, Vector3 me, bool early, float gapFromHere, out int side, out float standOff,
                                 VikingColonies.Core.Footprint walledHut = null)
        {
            // Fills side and standOff for the door found; side 0 and the default 1.2 m when none
            // is found.
            VikingColonies.Core.Footprint walled = walledHut != null ? walledHut.Grow(0f) : null;
            side = 0;
            standOff = 1.2f;
            s_candidates.Clear();
            Vector3 hallAt;
            long owner;
            if (!ColonyAccess(out hallAt, out owner)) return null;

            // Goals are grouped by the metre, so 10.4, -7.6 and 9.6, -8.2 share the key "10,-8"
            // for logging.
            string goalKey = string.Format("{0},{1}", Mathf.RoundToInt(goal.x), Mathf.RoundToInt(goal.z));
            if (_explained.Count > 64) _explained.Clear();
            // The first normal look and the first early look after a pass each log their reasons
            // once, whatever _explained says.
            bool justPassed = early ? !_passExplainedEarly : !_passExplained;
            if (early) _passExplainedEarly = true;
            else _passExplained = true;
            float explainedAt;
            // Reasons are gathered only when they will be logged; otherwise why stays null and
            // each why?.Append is skipped.
            StringBuilder why = justPassed || !early && (!_explained.TryGetValue(goalKey, out explainedAt) || Time.time - explainedAt > ExplainAgainSeconds)
                ? new StringBuilder()
                : null;

            bool goalInColony = DoorRules.InColonyArea(Utils.DistanceXZ(goal, hallAt), HallRules.RadiusOf(_citizen.ColonyId), NearestHut(goal));
            float coverage;
            bool underRoof;
            // Cover is read one metre above the feet to tell whether they stand under a roof.
            Cover.GetCoverForPoint(me + Vector3.up, out coverage, out underRoof, 0.5f);
            bool sheltered = DoorRules.Sheltered(underRoof, coverage);

            // The door of the room they stand in: the nearest one on their own floor.
            float nearestDistance = float.MaxValue;
            Door nearest = null;
            foreach (Door door in WorldScan.Doors())
            {
                if (door == null || Mathf.Abs(door.transform.position.y - me.y) > RoomFloorHeight) continue;
                float distance = Utils.DistanceXZ(door.transform.position, me);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = door;
                }
            }
            // The room's door only counts when they are sheltered and it is within 12 m; it gets
            // looser leave rules in Refusal and KeepOwnDoors.
            if (!sheltered || nearestDistance > 12f) nearest = null;

            bool doorNearGoal = false;
            float endGap = float.NaN;
            foreach (Door door in WorldScan.Doors())
            {
                if (door == null) continue;
                Vector3 at = door.transform.position;
                // Only doors within 25 m of the citizen or the goal are looked at.
                if (Utils.DistanceXZ(at, me) > 25f && Utils.DistanceXZ(at, goal) > 25f) continue;
                if (Utils.DistanceXZ(at, goal) <= 25f) doorNearGoal = true;
                // An early look also drops doors too far for DoorRules.NearEnoughToLookEarly,
                // given whether the door lies inside the walled hut.
                if (early && !DoorRules.NearEnoughToLookEarly(Utils.DistanceXZ(at, me), walled != null && walled.Contains(V(at)))) continue;

                if (Blocked(Key(door, goal)))
                {
                    why?.Append("; " + Describe(door) + ": tried lately");
                    continue;
                }
                string refusal = Refusal(door, hallAt, owner, goalInColony, underRoof, door == nearest, sheltered);
                if (refusal != null) why?.Append("; " + Describe(door) + ": " + refusal);
                else s_candidates.Add(door);
            }
            // Candidates not belonging to a hut they or the goal are in are dropped; this also
            // fills s_huts for the tests below.
            KeepOwnDoors(me, goal, why, nearest);

            // DoorRules.ChooseDoor picks the best of those left; each one tried is removed, so up
            // to DoorsPerCheck different doors are tested.
            for (int tried = 0; tried < DoorsPerCheck && s_candidates.Count > 0; tried++)
            {
                int pick = DoorRules.ChooseDoor(s_candidates.Select(d => V(d.transform.position)).ToList(), V(me), V(goal));
                if (pick < 0) break;
                Door door = s_candidates[pick];
                s_candidates.RemoveAt(pick);

                Vector3 at = door.transform.position;
                Vector3 forward = door.transform.forward;
                // The first reachable stand-off on each side, or 0 when no spot on that side can
                // be walked to.
                float plusOff = ReachableStandOff(door, 1);
                float minusOff = ReachableStandOff(door, -1);
                Vector3 plusSpot = Spot(door, 1, plusOff > 0f ? plusOff : 1.2f);
                Vector3 minusSpot = Spot(door, -1, minusOff > 0f ? minusOff : 1.2f);
                bool plusReached = plusOff > 0f;
                bool minusReached = minusOff > 0f;
                side = DoorRules.SideToUse(plusReached, minusReached);

                // The shape of the hut may name the starting side. It overrides the walking map
                // unless DoorRules.HutSideApplies rejects it, and a disagreement is logged.
                int hutSide = DoorRules.SideFromHut(V(at), V(forward), V(me), V(goal), s_huts, 0.5f);
                bool inHut = DoorRules.HutAround(V(at), V(forward), V(me), s_huts, 0.5f) != null;
                if (hutSide != 0 && !DoorRules.HutSideApplies(plusReached, minusReached, Utils.DistanceXZ(at, me), inHut, !underRoof,
                                                              DoorRules.IsRoomsDoor(V(at), s_huts, 0.5f)))
                    hutSide = 0;
                if (hutSide != 0 && hutSide != side)
                {
                    why?.Append(string.Format("; {0}: the hut's shape says they start from side {1} (the walking map said {2})", Describe(door), hutSide, side));
                    Log.Info(string.Format("{0} at {1}: the hut's shape puts them on side {2} of the {3} (the walking map said {4})",
                                           _citizen.CitizenName, At(me), hutSide, Describe(door), side));
                }
                if (hutSide != 0) side = hutSide;

                if (side != 0)
                {
                    // The chosen side's stand-off, or 1.2 m when that side had no reachable spot.
                    standOff = side == 1 ? plusOff : minusOff;
                    if (standOff <= 0f) standOff = 1.2f;
                    // The point 1.2 m out on the far side, from which the way on to the goal is
                    // tested.
                    Vector3 beyond = side == 1 ? Spot(door, -1, 1.2f) : Spot(door, 1, 1.2f);
                    bool chain = DoorRules.ChainApplies(V(at), V(me), V(goal), s_huts, 0.5f);
                    bool reaches = _ai.WayReaches(beyond, goal) || chain && ChainFrom(door, side, beyond, goal, s_huts);
                    // The gap from here is only worked out when nothing reaches, and only once per
                    // look.
                    if (!reaches && float.IsNaN(gapFromHere)) gapFromHere = _ai.WayEndGap(me, goal, out endGap);
                    bool bothInside = DoorRules.BothInside(V(at), V(forward), V(me), V(goal), s_huts, 0.5f);
                    bool otherFloor = DoorRules.OtherFloor(me.y, goal.y);
                    Vector3 wayEnd = beyond;
                    float beyondEnd;
                    // How far short of the goal the way from beyond ends; zero when it reaches or
                    // both are inside the hut, where the gap does not matter.
                    float gapBeyond = reaches || bothInside ? 0f : _ai.WayEndGap(beyond, goal, out beyondEnd, out wayEnd);
                    VikingColonies.Core.Vec3 doorwayMiddle = DoorwayOf(door).Middle;
                    bool leavesRoom = DoorRules.LeavesRoomBy(V(at), doorwayMiddle, V(me), V(goal), s_huts, 0.5f) &&
                                      (!chain || !ChainFrom(door, 0, me, goal, s_huts));
                    bool onlyIfReaches = DoorRules.OnlyIfItReaches(V(at), doorwayMiddle, V(me), V(goal), s_huts, 0.5f);
                    bool wall = false;
                    bool clearBeyond = false;
                    // The wall test only runs when the way beyond ends within CornerReached of the
                    // goal and none of the stricter cases applies.
                    if (!reaches && !bothInside && !onlyIfReaches && !leavesRoom && gapBeyond <= CornerReached)
                    {
                        wall = _ai.WallTo(goal);
                        clearBeyond = wall && CitizenAI.ClearFrom(wayEnd, goal);
                    }

                    if (DoorRules.LeadsTowards(gapFromHere, gapBeyond, reaches, bothInside, otherFloor, leavesRoom, onlyIfReaches, wall, clearBeyond))
                    {
                        if (bothInside && why != null)
                            Log.Info(_citizen.CitizenName + " at " + At(me) + ": the " + Describe(door) + " of the hut they're in leads to " + At(goal) +
                                     " inside it, on another floor: its far side reaches it");
                        return door;
                    }

                    // The reason for refusing this door names which case applied and, for the gap
                    // case, both distances.
                    why?.Append(bothInside
                        ? otherFloor
                            ? "; " + Describe(door) + ": they and their goal are both inside its hut, and beyond it the way doesn't reach it"
                            : "; " + Describe(door) + ": they and their goal are both inside its hut, on one floor"
                        : string.Format("; {0}: beyond it the way ends {1:0.0} m from it, from here {2:0.0} m", Describe(door), gapBeyond, gapFromHere) +
                          (gapBeyond > CornerReached ? "" :
                           onlyIfReaches || leavesRoom ? " (only reaching counts here)" :
                           string.Format(" (a wall from here {0}, clear beyond {1})", wall, clearBeyond)));
                }
                else
                {
                    float middleY = at.y;
                    why?.Append("; " + Describe(door) + ": they can reach " + (plusReached ? "both sides" : "neither side") + " of it " +
                                string.Format("(spots {0:+0.0;-0.0} and {1:+0.0;-0.0} m from its middle)", plusSpot.y - middleY, minusSpot.y - middleY));
                }
                // A door tested and not taken is skipped for a while for this goal; side is reset
                // for the next candidate.
                _skipped.Add(Key(door, goal), Time.time);
                side = 0;
            }

            // why is never null when justPassed is set, since it was built for that case.
            if (justPassed && why.Length > 0)
            {
                Log.Info(string.Format("{0} at {1}, just through a door ({2}): no door to ({3:0}, {4:0}){5}",
                                       _citizen.CitizenName, At(me), early ? "early look" : "look", goal.x, goal.z, why));
            }
            else if (why != null && why.Length > 0 && DoorRules.ExplainNoDoor(doorNearGoal, underRoof, gapFromHere, endGap))
            {
                // Logging only when DoorRules.ExplainNoDoor agrees keeps the log to cases worth a
                // word; the time is noted so the goal is not explained again soon.
                _explained[goalKey] = Time.time;
                Log.Info(string.Format("{0} can't get right to ({1:0}, {2:0}) and no door leads there{3}",
                                       _citizen.CitizenName, goal.x, goal.z, why));
            }
            return null;
        }

        /// <summary>Whether a run of doors from <paramref name="door" /> leads from the start to the goal,
        /// remembered for a few seconds.</summary>
        private bool ChainFrom(Door door, int side, Vector3 start, Vector3 goal, IReadOnlyList<Footprint> huts)
        {
            // The side is part of the key, since a run starting from the other side may lead
            // elsewhere.
            string key = Key(door, goal) + "#" + side;
            float now = Time.time;
            KeyValuePair<float, bool> known;
            if (_chains.TryGetValue(key, out known) && now - known.Key < 5f) return known.Value;
            if (_chains.Count > 64) _chains.Clear();

            List<VikingColonies.Core.Doorway> chain = new List<VikingColonies.Core.Doorway>();
            int own = -1;
            foreach (Door other in WorldScan.Doors())
            {
                // DoorRules.InChain picks the doors that may belong to a run from this door
                // towards the goal. Doors of plain huts are left out unless it is this door. own
                // is this door's place in the list, or -1.
                if (other == null || !DoorRules.InChain(V(other.transform.position), V(door.transform.position), V(goal))) continue;
                if (other != door && DoorRules.PlainHutOwns(V(other.transform.position), huts, 0.5f)) continue;
                if (other == door) own = chain.Count;
                chain.Add(DoorwayOf(other));
            }
            // The run is tested with the walking map between points, up to a limit of three; the
            // result is cached with its time.
            bool reaches = DoorRules.ChainReaches(V(start), V(goal), chain,
                                                  (a, b) => _ai.WayReaches(CoreVectors.U(a), CoreVectors.U(b)), own, 3);
            _chains[key] = new KeyValuePair<float, bool>(now, reaches);
            return reaches;
        }

        /// <summary>Keeps only the candidates that are doors of the huts they or their goal are in.</summary>
        private static void KeepOwnDoors(Vector3 me, Vector3 goal, StringBuilder why, Door roomDoor = null)
        {
            // The room's door is passed by its index in the candidate list, or -1 when it is not
            // there.
            if (s_candidates.Count == 0) return;
            HutsNear(me, goal, s_huts);
            List<int> own = DoorRules.OwnDoors(s_candidates.Select(d => V(d.transform.position)).ToList(), V(me), V(goal), s_huts, 0.5f,
                                               roomDoor != null ? s_candidates.IndexOf(roomDoor) : -1);
            // When every candidate belongs, the list is left as it is and nothing is logged.
            if (own.Count == s_candidates.Count) return;

            List<Door> kept = own.Select(i => s_candidates[i]).ToList();
            foreach (Door door in s_candidates.Where(d => !kept.Contains(d)))
                why?.Append("; " + Describe(door) + ": not the door of the hut it's in");
            s_candidates.Clear();
            s_candidates.AddRange(kept);
        }

        /// <summary>
        /// Refills the given list with room footprints of colony buildings within HutNear of either
        /// point; camps and buildings without a footprint are left out.
        /// </summary>
        private static void HutsNear(Vector3 me, Vector3 goal, List<Footprint> into)
        {
            into.Clear();
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building == null || !building.IsValid) continue;
                Vector3 at = building.transform.position;
                if (Utils.DistanceXZ(at, me) > HutNear && Utils.DistanceXZ(at, goal) > HutNear) continue;
                ConstructionModule construction = building.GetComponent<ConstructionModule>();
                if (construction == null || construction.IsCamp) continue;
                Footprint room = construction.RoomFootprint;
                if (room != null) into.Add(room);
            }
        }

        /// <summary>The walls of a hut standing between the end of their way and the goal, if any.</summary>
        public Footprint WalledHut(Vector3 wayEnd, Vector3 goal)
        {
            // Refills s_wallHuts around the citizen and goal, then asks DoorRules for the hut
            // whose walls stand between the way's end and the goal.
            HutsNear(_citizen.transform.position, goal, s_wallHuts);
            return DoorRules.HutWallsBetween(V(wayEnd), V(goal), s_wallHuts, 0.5f);
        }

        /// <summary>A closed door right ahead of them on their way, which they may open.</summary>
        private Door DoorAhead(Vector3 goal, Vector3 me, out int side)
        {
            // The first door in scan order within 1.6 m, on the way along their heading, closed,
            // not blocked and not refused is taken; side is the side they are on.
            side = 0;
            Vector3 heading = _ai.WayHeading();
            foreach (Door door in WorldScan.Doors())
            {
                if (door == null) continue;
                Vector3 at = door.transform.position;
                Vector3 hallAt;
                long owner;
                if (Utils.DistanceXZ(at, me) > 1.6f ||
                    !DoorRules.IsOnWayThrough(V(me), V(heading), V(at), V(door.transform.forward), V(goal)) ||
                    IsOpen(door) || Blocked(Key(door, goal)) ||
                    !ColonyAccess(out hallAt, out owner) || Refusal(door, hallAt, owner) != null)
                    continue;
                side = SideOf(door, me);
                return door;
            }
            return null;
        }

        /// <summary>The first stand-off on a side of the door they can walk to, or 0.</summary>
        private float ReachableStandOff(Door door, int side)
        {
            // Stand-offs are tried in DoorRules.StandOffs order; zero means none can be walked to,
            // so callers treat a positive value as reachable.
            foreach (float standOff in DoorRules.StandOffs)
            {
                if (_ai.CanWalkTo(Spot(door, side, standOff))) return standOff;
            }
            return 0f;
        }

        // ---- standing where they wait -------------------------------------------------------

        private void WaitAside(Vector3 me, Vector3 centre)
        {
            // The spot is chosen once per wait; when over a metre from it they walk there,
            // otherwise they stand facing the door.
            if (!_waitChosen)
            {
                _waitChosen = true;
                _waitAt = ChooseWaitSpot(FreeWaitIndex(_door));
            }
            if (_waitAt.HasValue && Utils.DistanceXZ(me, _waitAt.Value) > 1f)
            {
                _ai.WalkPlain(_waitAt.Value, 0.5f);
                return;
            }
            _ai.Idle();
            _ai.Face(centre);
        }

        /// <summary>A free spot beside the door along its wall, or else backed off from it; none when
        /// nothing will do.</summary>
        private Vector3? ChooseWaitSpot(int first)
        {
            // Spots along the wall alternate sides and widen. Integer halving of the index gives
            // offsets of +1.4, -1.4, +2.3, -2.3, +3.2 and -3.2 m for indexes 0 to 5. Six indexes
            // from the first free one are tried.
            if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("piece");
            Vector3 stand = Spot(_door, _startSide, _standOff);
            Vector3 along = _door.transform.right;
            List<FireRing> fires = StandWorld.Fires(_citizen.ColonyId);
            for (int index = first; index < first + 6; index++)
            {
                if (WaitIndexTaken(_door, index)) continue;
                float offset = (index % 2 == 0 ? 1f : -1f) * (1.4f + index / 2 * 0.9f);
                Vector3 spot = stand + along * offset;
                // A spot must pass the stand ranking, have no piece between it and the stand at
                // half a metre up, and be reachable.
                if (Takes(spot, fires) &&
                    !Physics.Linecast(stand + Vector3.up * 0.5f, spot + Vector3.up * 0.5f, s_wallMask, QueryTriggerInteraction.Ignore) &&
                    _ai.CanWalkTo(spot))
                {
                    _waitIndex = index;
                    return spot;
                }
            }
            // Backed-off spots use indexes from BackOffIndex, so they never clash with the wall
            // spots.
            for (int back = 0; back < 3; back++)
            {
                int index = BackOffIndex + back;
                if (WaitIndexTaken(_door, index)) continue;
                Vector3 spot = Spot(_door, _startSide, DoorRules.BackOff(back));
                if (Takes(spot, fires) &&
                    !Physics.Linecast(stand + Vector3.up * 0.5f, spot + Vector3.up * 0.5f, s_wallMask, QueryTriggerInteraction.Ignore) &&
                    _ai.CanWalkTo(spot))
                {
                    _waitIndex = index;
                    return spot;
                }
            }
            // Nothing fit: the index is cleared, so no spot stays held.
            _waitIndex = -1;
            return null;
        }

        /// <summary>
        /// A spot will do when StandPlace.Rank finds it acceptable, given the colony's fires and no
        /// ways.
        /// </summary>
        private static bool Takes(Vector3 spot, List<FireRing> fires)
        {
            return StandPlace.Rank(DoorRules.WaitAsk(CoreVectors.V(spot), fires), StandWorld.NoWays).Found;
        }

        /// <summary>
        /// The lowest index not held by another waiter on the same side of this door.
        /// </summary>
        private int FreeWaitIndex(Door door)
        {
            int index = 0;
            while (WaitIndexTaken(door, index)) index++;
            return index;
        }

        private bool WaitIndexTaken(Door door, int index)
        {
            List<DoorUser> users;
            if (!s_passing.TryGetValue(door, out users)) return false;
            foreach (DoorUser other in users)
            {
                // Only others who have chosen a spot and start on the same side hold an index; the
                // other side has its own.
                if (other != this && other._waitChosen && other._waitIndex == index && other._startSide == _startSide) return true;
            }
            return false;
        }

        // ---- the citizens going through the same door ---------------------------------------

        private bool GoesFirstPast(Character occupant)
        {
            // The occupant's own door user is found in the shared list. DoorRules.GoesFirst
            // decides from whether they come from opposite sides and from both citizens' ids.
            if (!OthersPassing(_door)) return false;
            foreach (DoorUser other in s_passing[_door])
            {
                if (other != this && other._citizen != null && other._citizen.Body == occupant)
                    return DoorRules.GoesFirst(other._startSide == -_startSide, _citizen.Id, other._citizen.Id);
            }
            return false;
        }

        private bool OtherSideGoesFirst(Door door)
        {
            if (!OthersPassing(door)) return false;
            foreach (DoorUser other in s_passing[door])
            {
                // Of two citizens on opposite sides, the one whose id sorts lower by ordinal
                // comparison goes first: "A1" goes before "B2".
                if (other != this && other._startSide == -_startSide && string.CompareOrdinal(other._citizen.Id, _citizen.Id) < 0) return true;
            }
            return false;
        }

        private bool SomeoneElseGoingThrough(Door door)
        {
            if (!OthersPassing(door)) return false;
            foreach (DoorUser other in s_passing[door])
            {
                // Anyone else opening the door or stepping through it makes this one wait.
                if (other != this && (other._stage == Stage.Opening || other._stage == Stage.Through)) return true;
            }
            return false;
        }

        /// <summary>Whether anyone else is still using the door; drops those who no longer are.</summary>
        private bool OthersPassing(Door door)
        {
            List<DoorUser> users;
            if (!s_passing.TryGetValue(door, out users)) return false;
            float now = Time.time;
            bool others = false;
            for (int i = users.Count - 1; i >= 0; i--)
            {
                DoorUser user = users[i];
                // Users who moved to another door, stopped, ran out of time or are no longer asked
                // are removed from the door's list as it is read.
                if (user._door != door || user._stage == Stage.None ||
                    DoorRules.PassingOver(now - user._passStarted, now - user._passSince) || now - user._lastAsked > NotAskedSeconds)
                    users.RemoveAt(i);
                else if (user != this) others = true;
            }
            if (users.Count == 0) s_passing.Remove(door);
            return others;
        }

        // ---- doors that are refused -----------------------------------------------------------

        private bool Blocked(string key)
        {
            float now = Time.time;
            // A door is refused for a goal while it failed, was skipped, loops, or was passed
            // within PassMemorySeconds.
            return _failed.IsBlocked(key, now) || _skipped.IsBlocked(key, now) || _noWay.IsBlocked(key, now) ||
                   key == _lastPass && now - _lastPassAt < PassMemorySeconds;
        }

        // ---- who may leave by the nearest door when the way to the goal goes no further ------

        /// <summary>Where the colony's hall stands and who owns the colony; false when the citizen has no
        /// colony to go by.</summary>
        private bool ColonyAccess(out Vector3 hallAt, out long owner)
        {
            // owner is set whether or not a hall exists.
            ColonyBuilding hall = ColonyBuilding.FindTownHall(_citizen.ColonyId);
            owner = ColonyBuilding.OwnerOfColony(_citizen.ColonyId);
            if (hall != null)
            {
                hallAt = hall.transform.position;
                return true;
            }

            // No hall piece: where the colony was founded still counts.
            float[] pos = _citizen.Record.ColonyPos;
            // Without a hall, a founding position of exactly three numbers stands in for it; the
            // answer is false when there is no colony or no such position.
            hallAt = pos != null && pos.Length == 3 ? new Vector3(pos[0], pos[1], pos[2]) : Vector3.zero;
            return _citizen.Record.HasColony && pos != null && pos.Length == 3;
        }

        /// <summary>
        /// The reason a door may not be used, or null when it may. The checks run in order: the
        /// colony's area first, then a key, then a ward. The defaults used by DoorAhead leave only
        /// the colony's area to allow leaving.
        /// </summary>
        private string Refusal(Door door, Vector3 hallAt, long owner,
                               bool goalInColony = false, bool underRoof = false,
                               bool nearestToHim = false, bool sheltered = false)
        {
            Vector3 at = door.transform.position;
            // A door they may leave by, or one within the colony's area.
            bool inside = DoorRules.MayLeaveBy(Utils.DistanceXZ(at, _citizen.transform.position), goalInColony, underRoof, nearestToHim, sheltered) ||
                          DoorRules.InColonyArea(Utils.DistanceXZ(at, hallAt), HallRules.RadiusOf(_citizen.ColonyId), NearestHut(at));
            if (!inside) return "outside the colony's area";

            bool locked = door.m_keyItem != null;
            if (locked) return "it needs a key";
            if (!DoorRules.MayOpen(inside, locked, OtherWard(at, owner))) return "under a ward the colony's owner isn't on";
            return null;
        }

        /// <summary>The distance from a point to the nearest of the colony's own huts.</summary>
        private float NearestHut(Vector3 at)
        {
            // float.MaxValue when the colony has no buildings.
            float nearest = float.MaxValue;
            string colonyId = _citizen.ColonyId;
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building != null && building.ColonyId == colonyId)
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(at, building.transform.position));
            }
            return nearest;
        }

        // ---- what the world says about a door -------------------------------------------------

        /// <summary>Whether the point lies inside an active ward the colony's owner is not permitted on.</summary>
        private static bool OtherWard(Vector3 at, long owner)
        {
            // The game's list of all wards, read from a private static field; no list means no
            // ward objects.
            List<PrivateArea> areas = s_allAreas?.GetValue(null) as List<PrivateArea>;
            if (areas == null) return false;
            foreach (PrivateArea area in areas)
            {
                if (area == null || !(bool)s_isEnabled.Invoke(area, null) || !(bool)s_isInside.Invoke(area, new object[] { at, 0f })) continue;
                Piece piece = s_areaPiece.GetValue(area) as Piece;
                // A ward placed by the colony's owner never refuses.
                if (piece != null && piece.GetCreator() == owner) continue;
                if (!(bool)s_isPermitted.Invoke(area, new object[] { owner })) return true;
            }
            return false;
        }

        private static bool SpotClear(Vector3 at, Character except)
        {
            return OnSpot(at, except) == null;
        }

        /// <summary>The character standing where another would land, for giving way.</summary>
        private static Character OnSpot(Vector3 at, Character except)
        {
            // Characters within 3.1 m are fetched; one within LandingReach across the ground and
            // 2.5 m in height counts as on the spot.
            s_near.Clear();
            Character.GetCharactersInRange(at, 3.1f, s_near);
            foreach (Character other in s_near)
            {
                if (other == null || other == except) continue;
                if (Utils.DistanceXZ(other.transform.position, at) < LandingReach && Mathf.Abs(other.transform.position.y - at.y) < 2.5f)
                    return other;
            }
            return null;
        }

        /// <summary>Whether an enemy stands in the doorway or on the landing spot.</summary>
        private static bool HostileAt(Vector3 centre, Vector3 landing, Character me)
        {
            // Enemies within 3.8 m count if they stand in the doorway or within LandingReach of
            // the landing spot.
            s_near.Clear();
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character other in s_near)
            {
                if (other == null || other == me || !BaseAI.IsEnemy(me, other)) continue;
                if (DoorRules.InDoorway(V(centre), V(other.transform.position)) || Utils.DistanceXZ(other.transform.position, landing) <= LandingReach) return true;
            }
            return false;
        }

        /// <summary>
        /// The first character other than the given one that DoorRules counts as in the doorway;
        /// order follows the game's query.
        /// </summary>
        private static Character InDoorway(Vector3 centre, Character except)
        {
            s_near.Clear();
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character other in s_near)
            {
                if (other != null && other != except && DoorRules.InDoorway(V(centre), V(other.transform.position))) return other;
            }
            return null;
        }

        private static string NameOf(Character character)
        {
            // A settler's own name first, then a player's name, else the name of the character's
            // prefab.
            string name = character.GetComponent<Citizen>()?.CitizenName;
            if (name == null)
            {
                Player player = character as Player;
                name = player != null ? player.GetPlayerName() : Utils.GetPrefabName(character.gameObject);
            }
            return name;
        }

        private static bool DoorwayClear(Vector3 centre, Character except = null)
        {
            s_near.Clear();
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character other in s_near)
            {
                if (other != null && other != except && DoorRules.InDoorway(V(centre), V(other.transform.position))) return false;
            }
            return true;
        }

        // ---- touching the door ----------------------------------------------------------------

        /// <summary>Shut a door off the tick, asking it the way a citizen does.</summary>
        internal static void CloseForTest(Door door)
        {
            // Asked from a point one metre along the door's forward, so it swings as if from that
            // side.
            if (door != null && IsOpen(door)) Use(door, door.transform.position + door.transform.forward);
        }

        internal static void OpenForTest(Door door)
        {
            if (door != null && !IsOpen(door)) Use(door, door.transform.position + door.transform.forward);
        }

        /// <summary>
        /// Sends the game's door-use request over the network. The same request is sent to open and
        /// to close, which is why callers check IsOpen first. Nothing is sent without a valid net
        /// view.
        /// </summary>
        private static void Use(Door door, Vector3 from)
        {
            ZNetView netView = door.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            // The sign decides which way it swings.
            bool towardsFrom = Vector3.Dot(door.transform.forward, from - door.transform.position) < 0f;
            netView.InvokeRPC("UseDoor", towardsFrom);
        }

        // ---- where things are -----------------------------------------------------------------

        private static int SideOf(Door door, Vector3 point)
        {
            // The door's pivot and forward decide the side; the answer is DoorRules.SideOf's.
            return DoorRules.SideOf(V(door.transform.position), V(door.transform.forward), V(point));
        }

        internal static VikingColonies.Core.Doorway DoorwayOf(Door door)
        {
            Transform t = door.transform;
            // The bounds come from the door's prefab when the scene can find it, so the doorway
            // does not change with how the placed copy stands. Otherwise the placed door itself is
            // used.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(door.gameObject)) : null;
            Bounds local = PieceShape.Of(prefab != null ? prefab : door.gameObject).Extents;
            // The middle is the bounds' horizontal centre, turned with the door; the floor is the
            // pivot's height plus the bounds' lowest point.
            Vector3 middle = t.position + t.rotation * new Vector3(local.center.x, 0f, local.center.z);
            float floor = t.position.y + local.min.y;
            return new VikingColonies.Core.Doorway(new VikingColonies.Core.Vec3(middle.x, floor, middle.z),
                                                   V(t.forward), floor, local.size.y);
        }

        /// <summary>A point on one side of a door, <paramref name="distance" /> from its middle, where the
        /// ground is.</summary>
        internal static Vector3 Spot(Door door, int side, float distance)
        {
            // The spot is DoorRules.OnSide's point, lowered onto the ground by Grounded.
            return Spot(door.transform.position, door.transform.forward, side, distance);
        }

        internal static Vector3 Spot(Vector3 at, Vector3 forward, int side, float distance)
        {
            return Grounded(at, DoorRules.OnSide(V(at), V(forward), side, distance));
        }

        /// <summary>A point raised to the ground at the door's height.</summary>
        internal static Vector3 Grounded(Door door, VikingColonies.Core.Vec3 spot) => Grounded(door.transform.position, spot);

        internal static Vector3 Grounded(Vector3 at, VikingColonies.Core.Vec3 spot)
        {
            // The ray starts half a metre above the door's height and reaches six metres down.
            // With no hit, the door's height is kept.
            Vector3 grounded = new Vector3(spot.X, at.y, spot.Z);
            if (s_groundMask == 0)
                s_groundMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid", "Default_small");
            if (Physics.Raycast(grounded + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 6f, s_groundMask,
                                QueryTriggerInteraction.Ignore))
                grounded.y = hit.point.y;
            return grounded;
        }

        /// <summary>
        /// Positions for the log, to one decimal place.
        /// </summary>
        private static string At(Vector3 point) => string.Format("({0:0.0}, {1:0.0}, {2:0.0})", point.x, point.y, point.z);

        /// <summary>A line on a door for the log: its doorway, how far the way reaches on each side of it,
        /// and the ground across it.</summary>
        internal static string Probe(Door door, CitizenAI ai)
        {
            VikingColonies.Core.Doorway doorway = DoorwayOf(door);
            StringBuilder line = new StringBuilder(string.Format("{0}, open: {1}, its doorway's floor at {2:0.0}, " +
                                                                "{3:0.0} m tall", Describe(door), IsOpen(door), doorway.FloorY, (doorway).Height));
            // Heights in the probe are against the door's pivot.
            float standingOn = door.transform.position.y;
            foreach (int side in new[] { 1, -1 })
            {
                line.Append(string.Format("\n  side {0:+0;-0}:", side));
                foreach (float distance in new[] { 1.2f, 2f, 2.8f, 3.6f })
                {
                    Vector3 spot = Spot(door, side, distance);
                    // A spot is reachable, or the walking map gives how far short the way from the
                    // citizen ends; float.MaxValue means no way at all.
                    float gap = ai.CanWalkTo(spot) ? 0f : ai.WayEndGap(ai.transform.position, spot);
                    line.Append(string.Format(" {0:0.0} m (height {1:+0.0;-0.0}): ", distance, spot.y - standingOn) +
                                (gap <= 0f ? "reachable" : gap == float.MaxValue ? "no way" : string.Format("way ends {0:0.0} m short", gap)) + ";");
                }
            }

            // The ground along the door's axis, from its +1 side to its -1 side.
            line.Append("\n  ground across it (side +1 to -1, height against its middle):");
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid", "Default_small");
            // The ground is sampled every 0.4 m from 3.6 m on the +1 side down to 2.0 m on the -1
            // side, 15 samples. The -2.01 bound lets the last sample count despite rounding in the
            // running sum.
            for (float along = 3.6f; along >= -2.01f; along -= 0.4f)
            {
                if (Physics.Raycast(door.transform.position + door.transform.forward * along, Vector3.down,
                                    out RaycastHit hit, 5f, s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    string on = piece != null ? Utils.GetPrefabName(piece.gameObject) : LayerMask.LayerToName(hit.collider.gameObject.layer);
                    line.Append(string.Format(" {0:+0.0;-0.0}: {1:+0.00;-0.00} {2};", along, hit.point.y - standingOn, on));
                }
                else line.Append(string.Format(" {0:+0.0;-0.0}: nothing;", along));
            }
            return line.ToString();
        }

        // ---- why she did not get there: what is between her and her end, and on what ground -------

        /// <summary>The layers the citizen's body collides with.</summary>
        private int BumpMask()
        {
            // A layer is in the mask unless the physics settings ignore collisions between it and
            // the citizen's layer.
            int own = _citizen.gameObject.layer;
            int mask = 0;
            for (int layer = 0; layer < 32; layer++)
            {
                if (!Physics.GetIgnoreLayerCollision(own, layer)) mask |= 1 << layer;
            }
            return mask;
        }

        private string InTheWay(Vector3 me, Vector3 target)
        {
            Vector3 ahead = target - me;
            ahead.y = 0f;
            // Under 0.1 m to go across the ground, there is nothing to test.
            if (ahead.sqrMagnitude < 0.01f) return "standing on their step's end";

            List<string> hits = new List<string>();
            CapsuleCollider capsule = _citizen.GetComponent<CapsuleCollider>();
            float radius = capsule != null ? capsule.radius : 0.4f;
            // A sphere the size of the body is cast ahead at three heights, to the step and 0.3 m
            // beyond. The nearest thing hit that is not part of the citizen itself is named at
            // each height.
            foreach (float height in new[] { radius + 0.1f, 0.9f, 1.5f })
            {
                foreach (RaycastHit hit in Physics.SphereCastAll(me + Vector3.up * height, radius, ahead.normalized,
                                                                 ahead.magnitude + 0.3f, BumpMask(), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (hit.collider.transform.IsChildOf(_citizen.transform)) continue;
                    Character blocker = hit.collider.GetComponentInParent<Character>();
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    // A character is named by settler name or prefab, a building piece by prefab,
                    // and anything else by collider name and layer.
                    string name = blocker != null ? blocker.GetComponent<Citizen>()?.CitizenName ?? Utils.GetPrefabName(blocker.gameObject) :
                                  piece != null ? Utils.GetPrefabName(piece.gameObject) : hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")";
                    hits.Add(string.Format("{0} {1:0.0} m ahead at {2:0.0} m", name, hit.distance, height));
                    break;   // one standing thing per height is enough to see what is wrong
                }
            }

            if (s_groundMask == 0)
                s_groundMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid", "Default_small");
            List<string> ground = new List<string>();
            // The ground is probed 0.3, 0.6 and 0.9 m ahead from 1.5 m up, with heights against
            // their feet.
            foreach (float along in new[] { 0.3f, 0.6f, 0.9f })
            {
                if (Physics.Raycast(me + ahead.normalized * along + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f,
                                    s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    string on = piece != null ? Utils.GetPrefabName(piece.gameObject) : LayerMask.LayerToName(hit.collider.gameObject.layer);
                    ground.Add(string.Format("{0:0.0} m: {1:+0.00;-0.00} {2}", along, hit.point.y - me.y, on));
                }
            }
            return "in their way: " + (hits.Count > 0 ? string.Join(", ", hits) : "nothing") +
                   "; ground ahead: " + string.Join(", ", ground);
        }

        internal static string Describe(Door door)
        {
            Vector3 at = door.transform.position;
            // The door's prefab name and whole-metre position, used in every log line about it.
            return string.Format("{0} at ({1:0}, {2:0})", Utils.GetPrefabName(door.gameObject), at.x, at.z);
        }

        private static string Key(Door door, Vector3 goal)
        {
            // A door is keyed by its network id when valid, else its instance id, together with
            // the goal to the metre. A goal at 10.4, -7.6 gives "id@10,-8", so nearby goals share
            // blacklist entries.
            ZNetView netView = door.GetComponent<ZNetView>();
            string id = netView != null && netView.IsValid() ? netView.GetZDO().m_uid.ToString() : door.GetInstanceID().ToString();
            return string.Format("{0}@{1},{2}", id, Mathf.RoundToInt(goal.x), Mathf.RoundToInt(goal.z));
        }

        /// <summary>
        /// Converts a Unity vector to the add-on's own vector type, component by component.
        /// </summary>
        private static VikingColonies.Core.Vec3 V(Vector3 v) => new VikingColonies.Core.Vec3(v.x, v.y, v.z);
    }
}
