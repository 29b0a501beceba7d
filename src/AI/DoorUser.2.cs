using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Door = global::Door;
using Colony = global::VikingColonies.Buildings.ColonyBuilding;
using ConstructionModule = global::VikingColonies.Construction.ConstructionModule;
using Doors = global::VikingColonies.Jobs.WorldScan;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Buildings;

namespace VikingColonies.AI
{
    /// <summary>
    /// Takes a citizen through a closed door in his way: up to the spot in front of it, opens it,
    /// steps straight through to the other side and closes it behind him.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A citizen cannot open a door by walking into it, and the paths never lead through a closed
    /// one, so the last metres are walked here: up to the spot in front of the door, "UseDoor" until
    /// it opens, then straight through until he is on the other side.
    /// </para>
    /// <para>
    /// Doors outside the colony's area, doors that need a key and doors under a ward the colony's
    /// owner is not permitted on are left alone. Citizens using the same door take turns and wait
    /// beside it while another one goes through.
    /// </para>
    /// </remarks>
    internal sealed class DoorUser
    {
        private enum Stage { None, Approach, Opening, Through }

        /// <summary>
        /// The game keeps its wards' list and checks private, so they are read by reflection; any
        /// of these comes back null if the game renames the member, and OtherWard then treats the
        /// wards as unreadable only for s_allAreas.
        /// </summary>
        private static readonly FieldInfo s_allAreas = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isEnabled = typeof(PrivateArea).GetMethod("IsEnabled", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isInside = typeof(PrivateArea).GetMethod("IsInside", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo s_isPermitted = typeof(PrivateArea).GetMethod("IsPermitted", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_areaPiece = typeof(PrivateArea).GetField("m_piece", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>How often a closed door straight ahead is looked for.</summary>
        private const float AheadCheckSeconds = 0.25f;
        /// <summary>
        /// A door search that found nothing for a goal is not repeated for the same goal within
        /// this many seconds.
        /// </summary>
        private const float RecheckSeconds = 2f;
        /// <summary>
        /// How often the doors this citizen opened are looked at to see whether they should be
        /// closed behind him.
        /// </summary>
        private const float CloseCheckSeconds = 0.25f;
        /// <summary>
        /// How long the approach may run while someone blocks the doorway before he gives up; also
        /// the greatest distance, in metres, at which the nearest door on his floor still counts as
        /// the door of the room he is in.
        /// </summary>
        private const float ApproachSeconds = 12f;
        /// <summary>
        /// Until this time he waits aside to let a citizen coming through the door towards him
        /// pass; cleared on every stop.
        /// </summary>
        private float _makeWayUntil;
        /// <summary>
        /// How long he keeps asking a closed door to open before giving up on it.
        /// </summary>
        private const float OpeningSeconds = 4f;
        /// <summary>
        /// After he opens a door himself, he waits this long before stepping through, so it has
        /// swung out of his way.
        /// </summary>
        private const float SwingSeconds = 0.4f;
        /// <summary>How long stepping through an open door may take before it is given up.</summary>
        private const float ThroughSeconds = 6f;
        /// <summary>
        /// A citizen whose door work nobody has asked about for this long is let go of the door and
        /// dropped from its group.
        /// </summary>
        private const float NotAskedSeconds = 1f;
        /// <summary>
        /// When the goal moves further than this in metres from the one the door was chosen for,
        /// the crossing is dropped.
        /// </summary>
        private const float GoalMoved = 2f;
        /// <summary>
        /// The door just passed through is not taken again for the same goal within this many
        /// seconds, so he does not turn straight back through it.
        /// </summary>
        private const float PassMemorySeconds = 20f;

        /// <summary>How many candidate doors are tried in one look.</summary>
        private const int DoorsPerCheck = 3;

        /// <summary>How many times a door behind the citizen is asked to close before it is left open.</summary>
        private const int MaxCloseAsks = 10;

        /// <summary>The layers the ground under a spot is looked for on.</summary>
        private static int s_groundMask;
        /// <summary>
        /// The layers a wall between a waiting spot and the spot in front of the door is looked for
        /// on; set once on first use.
        /// </summary>
        private static int s_wallMask;

        private readonly CitizenAI _ai;
        private readonly Citizen _citizen;
        /// <summary>
        /// The doors this citizen opened and has still to close behind him.
        /// </summary>
        private readonly List<Opened> _opened = new List<Opened>();
        private Stage _stage = Stage.None;
        private Door _door;

        /// <summary>The doorway's line, floor and height, read off the door's pieces.</summary>
        private Doorway _doorway;
        /// <summary>
        /// The goal the door was chosen for; a goal further than GoalMoved from it ends the
        /// crossing.
        /// </summary>
        private Vector3 _goal;
        /// <summary>
        /// The side of the door he starts from, +1 or -1 as DoorRules.SideOf reads it; the far side
        /// is -_startSide.
        /// </summary>
        private int _startSide;
        /// <summary>
        /// Set once he is within 0.35 m of the door's middle line while stepping through; reset
        /// each time the Through stage starts.
        /// </summary>
        private bool _linedUp;
        /// <summary>
        /// Where he stood at the last progress check; StepStraight hops when he has moved less than
        /// ThroughProgress since.
        /// </summary>
        private Vector3 _throughFrom;
        private float _throughCheckAt;
        /// <summary>
        /// The hut around the door when his way ended short of it; null when the door was found
        /// straight ahead.
        /// </summary>
        private Footprint _hutAround;
        /// <summary>
        /// The walls of the hut the door is built into, which the approach walks round; dropped
        /// when a corner cannot be reached.
        /// </summary>
        private Footprint _doorWalls;
        /// <summary>How far from a corner of the hut, over the ground, a step round it still counts
        /// as reaching it.</summary>
        internal const float CornerReached = 1.5f;

        /// <summary>The corner of the hut the last detour rounded; forgotten once the detour is over.</summary>
        private Vector3? _cornerReached;
        /// <summary>Whether the "stuck at the door" line has been said for this visit, once.</summary>
        private bool _stallSaid;

        /// <summary>Whether the citizen walks to the door in a straight line, because the paths
        /// give him no way there.</summary>
        private bool _straight;
        /// <summary>
        /// The closest he has come to the spot in front of the door, and when he last got CloserBy
        /// nearer; both restart in NotCloserYet.
        /// </summary>
        private float _closest;
        private float _closerAt;

        /// <summary>How much closer counts as getting closer.</summary>
        private const float CloserBy = 0.1f;
        /// <summary>How far between two checks counts as moving at all.</summary>
        private const float ThroughProgress = 0.25f;
        /// <summary>
        /// How near another character must stand, over the ground, to a landing spot to count as
        /// standing on it.
        /// </summary>
        private const float LandingReach = 0.6f;
        /// <summary>A spot index past any other, for a waiting spot back from the doorway rather than to the side.</summary>
        private const int BackOffIndex = 100;
        /// <summary>
        /// Whether a waiting spot has been picked for this wait; cleared once he may go on, so the
        /// next wait picks afresh.
        /// </summary>
        private bool _waitChosen;
        private Vector3? _waitAt;
        /// <summary>Which waiting spot this citizen is standing in, and on which side of the door.</summary>
        private int _waitIndex = -1;
        /// <summary>
        /// Whether he asked the door to open himself; only such doors are taken on to be closed
        /// behind him.
        /// </summary>
        private bool _openedIt;
        /// <summary>
        /// Whether a door open towards him has been used once more to swing it the other way; it is
        /// done at most once per door.
        /// </summary>
        private bool _reswung;
        private float _askedAt;
        private float _stageSince;
        /// <summary>
        /// _passSince is pushed on by each bit of progress; _passStarted is kept from the start;
        /// DoorRules.PassingOver reads both.
        /// </summary>
        private float _passSince;
        private float _passStarted;
        /// <summary>
        /// The last time Passing was called; Tick and OthersPassing drop a crossing left unasked
        /// for longer than NotAskedSeconds.
        /// </summary>
        private float _lastAsked;
        private float _aheadTimer;
        private Vector3 _checkedGoal;
        /// <summary>
        /// Starts far in the past so the first search for any goal is never held back by
        /// RecheckSeconds.
        /// </summary>
        private float _checkedAt = -1000f;
        private float _closeTimer;
        /// <summary>
        /// The key of the last door he went through, with when; Blocked holds that door back for
        /// PassMemorySeconds.
        /// </summary>
        private string _lastPass = "";
        private float _lastPassAt;
        /// <summary>
        /// Door-and-goal keys held back for a time: failed crossings, doors looked at and passed
        /// over, and doors found to lead nowhere (300).
        /// </summary>
        private TargetBlacklist _failed = new TargetBlacklist(DoorRules.RetryAfter(true));
        private TargetBlacklist _skipped = new TargetBlacklist(DoorRules.RetryAfter(false));
        private DoorLoop _loop = new DoorLoop();
        private TargetBlacklist _noWay = new TargetBlacklist(300);
        /// <summary>
        /// Goals whose turned-down doors have already been logged, so each is explained once.
        /// </summary>
        private readonly HashSet<string> _explained = new HashSet<string>();
        /// <summary>
        /// How far in front of the door he stands to open it; a door found straight ahead always
        /// uses 1.2 m.
        /// </summary>
        private float _standOff = 1.2f;
        /// <summary>
        /// Greatest height in metres between him and a door, or between two characters, still
        /// counted as the same floor.
        /// </summary>
        private const float RoomFloorHeight = 2.5f;
        private readonly VikingColonies.Core.LeftHut _left = new VikingColonies.Core.LeftHut();
        private readonly StraightWalk _straightWalk = new StraightWalk();
        /// <summary>How far the spot was when the approach started measuring.</summary>
        private float _approachFrom = float.NaN;
        private float _playerWaitFrom = -1f;
        private static readonly List<Character> s_near = new List<Character>();
        private static readonly List<Door> s_candidates = new List<Door>();
        /// <summary>
        /// The citizens going through each door, shared by all of them so they can take turns and
        /// pick different waiting spots.
        /// </summary>
        private static readonly Dictionary<Door, List<DoorUser>> s_passing = new Dictionary<Door, List<DoorUser>>();
        private static readonly List<Footprint> s_doorHuts = new List<Footprint>();
        private static readonly List<Door> s_goneDoors = new List<Door>();
        /// <summary>
        /// Huts further than this in metres from both him and his goal are left out of the hut
        /// checks.
        /// </summary>
        private const float HutNear = 40f;
        private static readonly List<Footprint> s_huts = new List<Footprint>();
        private static readonly List<Footprint> s_wallHuts = new List<Footprint>();

        /// <summary>
        /// A door this citizen opened: whether he got through it, how often he has asked it to
        /// close, and when he last did.
        /// </summary>
        private sealed class Opened
        {
            public Door Door;
            public bool WentThrough;
            public int Asks;
            public float AskedAt = -1000f;
        }

        public DoorUser(CitizenAI ai, Citizen citizen) { _ai = ai; _citizen = citizen; }

        /// <summary>Whether the citizen is busy with a door this very moment.</summary>
        public bool Busy => _stage != Stage.None;

        /// <summary>Tells the loop check that the citizen has reached his goal.</summary>
        public void Arrived()
        {
            _loop.Arrived();
        }

        public int Passes { get; private set; }

        /// <summary>
        /// The door's networked state; 0 when closed or when the door has no valid network view.
        /// </summary>
        private static int StateOf(Door door)
        {
            ZNetView zNet = door != null ? door.GetComponent<ZNetView>() : null;
            return zNet != null && zNet.IsValid() ? zNet.GetZDO().GetInt(ZDOVars.s_state) : 0;
        }

        /// <summary>
        /// Open means a non-zero networked state, whichever way it swung; a door with no valid
        /// network view counts as closed.
        /// </summary>
        public static bool IsOpen(Door door)
        {
            ZNetView zNet = door != null ? door.GetComponent<ZNetView>() : null;
            return zNet != null && zNet.IsValid() && zNet.GetZDO().GetInt(ZDOVars.s_state) != 0;
        }

        /// <summary>
        /// Drives the citizen through the door he is busy with, on the way to <paramref name="goal"/>.
        /// True while the door still holds him; false once he is through, has given up, or the goal
        /// has moved.
        /// </summary>
        public bool Passing(Vector3 goal)
        {
            // Nothing to do when no door is being crossed; the caller walks on as usual.
            if (_stage == Stage.None) return false;
            if (_door == null || Utils.DistanceXZ(goal, _goal) > GoalMoved)
            {
                Stop(false);
                return false;
            }

            // Being asked at all keeps the crossing alive: Tick drops it after NotAskedSeconds
            // without a call.
            float now = Time.time;
            _lastAsked = now;
            // The crossing as a whole has a time limit, checked before any stage.
            if (DoorRules.PassingOver(now - _passStarted, now - _passSince))
            {
                Stop(true, "it took too long");
                return false;
            }

            Vector3 me = _citizen.transform.position;
            Vector3 d = _door.transform.position;
            float elapsed = now - _stageSince;

            switch (_stage)
            {
                case Stage.Approach:
                {
                    // Someone else is going through, or one on the other side goes first: wait aside.
                    if (SomeoneElseGoingThrough(_door) || OtherSideGoesFirst(_door))
                    {
                        WaitAside(me, d);
                        // Waiting restarts the stage and the no-closer clock, so time spent
                        // waiting is not held against the approach.
                        _stageSince = now;
                        _passSince = now;
                        NotCloserYet(now);
                        return true;
                    }

                    // Another citizen coming through the door towards him is let through first.
                    if (now < _makeWayUntil)
                    {
                        WaitAside(me, d);
                        _stageSince = now;
                        _passSince = now;
                        NotCloserYet(now);
                        return true;
                    }

                    // No wait this time: the waiting spot is given up so another citizen may take
                    // it.
                    _waitChosen = false;
                    _waitIndex = -1;

                    // Stuck short of the spot in front of the door, he opens it from where he is
                    // once DoorRules.ReadyAfterStall says so.
                    bool stalled = SideOf(_door, me) == _startSide && !DoorRules.ReadyToOpen(_doorway, V(me), _standOff)
                        && DoorRules.ReadyAfterStall(_doorway, V(me), _standOff, now - _closerAt);
                    if (stalled && !_stallSaid)
                    {
                        _stallSaid = true;
                        Log.Info($"{_citizen.CitizenName} opens the {Describe(_door)} from {Utils.DistanceXZ(me, d):0.0} m out, stuck short of the spot in front of it " +
                            $"(standing at {At(me)})");
                    }

                    // He opens only from his starting side; once past the door's line the approach
                    // no longer applies.
                    if (SideOf(_door, me) == _startSide && (stalled || DoorRules.ReadyToOpen(_doorway, V(me), _standOff)))
                    {
                        // Where he will land: CornerReached metres out on the far side.
                        Vec3 land = DoorRules.OnSide(V(d), V(_door.transform.forward), -_startSide, CornerReached);
                        Vector3 spot = new Vector3(land.X, d.y, land.Z);
                        Character blocker = InDoorway(d, _citizen.Body) ?? OnSpot(new Vector3(land.X, d.y, land.Z), _citizen.Body);
                        bool hostile = HostileAt(d, spot, _citizen.Body);

                        // A player in the doorway is waited for, then pressed on past when
                        // DoorRules.PlayerInDoorway says so.
                        if (blocker is Player)
                        {
                            // The player wait is timed from the first frame a player blocks, and
                            // reset as soon as no player does.
                            if (_playerWaitFrom < 0f)
                            {
                                _playerWaitFrom = now;
                            }

                            DoorwayChoice choice = DoorRules.PlayerInDoorway(hostile, now - _playerWaitFrom);
                            if (choice == DoorwayChoice.Wait)
                            {
                                _ai.Idle();
                                _ai.Face(d);
                                _stageSince = now;
                                _passSince = now;
                                return true;
                            }
                            if (choice == DoorwayChoice.PressOn)
                            {
                                Log.Info($"{_citizen.CitizenName} presses on past {NameOf(blocker)} in the {Describe(_door)}");
                                Next(Stage.Opening);
                                return true;
                            }
                        }
                        else
                        {
                            _playerWaitFrom = -1f;
                        }

                        // Someone standing in the gap or where he is about to land: an enemy makes him
                        // give up at once, one who takes a turn is waited for, and anyone else is waited
                        // out until the approach runs out of time.
                        if (blocker != null)
                        {
                            _ai.Idle();
                            _ai.Face(d);
                            bool enemy = hostile || BaseAI.IsEnemy(_citizen.Body, blocker);
                            bool citizen = blocker.GetComponent<Citizen>() != null;
                            bool player = blocker is Player || citizen;
                            // A citizen who is himself busy with a door is one coming through
                            // towards him.
                            bool otherOpening = citizen && blocker.GetComponent<CitizenAI>()?.UsingDoor == true;
                            if (DoorRules.GiveUpAtOnce(enemy))
                            {
                                Stop(true, $"{NameOf(blocker)} is in the doorway");
                            }
                            else if (DoorRules.TakesATurn(player, otherOpening, enemy, blocker.GetVelocity().magnitude))
                            {
                                // A citizen coming through the door himself is let past first.
                                if (otherOpening)
                                {
                                    // For three seconds he waits aside for the other to come
                                    // through.
                                    _makeWayUntil = now + 3f;
                                }

                                _stageSince = now;
                                _passSince = now;
                            }
                            else if (elapsed > ApproachSeconds)
                            {
                                Stop(true, NameOf(blocker) + " stood in the doorway");
                            }

                            return true;
                        }

                        Next(Stage.Opening);
                        return true;
                    }

                    // Recomputed each frame, as the spot sits on the ground under it.
                    Vector3 stand = Spot(_door, _startSide, _standOff);
                    float toStand = Utils.DistanceXZ(me, stand);
                    // Only an improvement of more than CloserBy counts, so jitter on the spot does
                    // not keep the approach alive.
                    if (toStand < _closest - CloserBy)
                    {
                        _closest = toStand;
                        _closerAt = now;
                        // Getting closer keeps the walk alive.
                        _passSince = now;
                    }

                    // Walked along the paths first, round the door's hut where its walls are in the
                    // way; only when that gets him no closer does he walk straight.
                    if (!_straight)
                    {
                        Vector3 way = RoundTo(me, stand);
                        // A leg towards a hut corner never counts as a way to the spot itself,
                        // hence pathed is cleared for it below.
                        bool pathed = _ai.WalkLeg(way, 0.5f);
                        // A corner of the hut he cannot get to is dropped, and the game's own
                        // pathfinding takes over: see CornerFailed.
                        if (way != stand && pathed && CornerFailed(me, way))
                        {
                            Log.Info($"{_citizen.CitizenName} couldn't get to the corner of the hut at {At(way)} on the way to the {Describe(_door)} " +
                                $"(standing at {At(me)}): the game's own way there from now");
                            _doorWalls = null;
                        }
                        if (way != stand) pathed = false;
                        // Once he walks straight he keeps doing so for the rest of this crossing;
                        // only inside a known hut, per DoorRules.WalkStraight.
                        _straight = toStand > 0.5f && DoorRules.WalkStraight(_hutAround != null, pathed, now - _closerAt);
                        if (_straight)
                        {
                            Log.Info($"{_citizen.CitizenName} walks straight to the spot in front of the {Describe(_door)} at {At(stand)}: " +
                                $"inside its hut the paths {(pathed ? "give them no way there" : "bring them no closer")} " +
                                $"(standing at {At(me)})");
                            // The straight walk's sidestep side is taken from which side of the
                            // hut's middle he passes.
                            _straightWalk.Start(me.x, me.z, now, DoorRules.AsideFromMiddle(V(me), V(stand), _hutAround.Centre));
                        }
                    }

                    if (_straight)
                    {
                        WalkStraight(me, stand, now, toStand);
                    }

                    // The distance at the start of the approach is kept for
                    // DoorRules.ApproachGivesUp; NaN marks it as not yet taken.
                    if (float.IsNaN(_approachFrom))
                    {
                        _approachFrom = toStand;
                    }

                    if (DoorRules.ApproachGivesUp(elapsed, now - _closerAt, _approachFrom))
                    {
                        // Within half a metre of the spot yet failing means he stands on another
                        // floor than the doorway's.
                        if (toStand <= 0.5f && !DoorRules.AtDoorHeight(_doorway, me.y))
                        {
                            // On the spot, but above or below the doorway's floor.
                            Stop(true, $"they stand at its spot but not at its height ({me.y - _doorway.FloorY:+0.0;-0.0} m from its floor; standing at {At(me)})");
                        }
                        else
                        {
                            Stop(true, $"they couldn't get to the spot in front of it at {At(stand)} (standing at {At(me)}, " +
                                $"{(now - _closerAt > 8f ? "getting no closer" : "out of time")})");
                        }
                    }
                    return true;
                }

                case Stage.Opening:
                {
                    // "Use" is asked again after a while if it didn't open; he goes through as soon
                    // as it is open.
                    _ai.Idle();
                    _ai.Face(d);
                    if (IsOpen(_door))
                    {
                        // After a re-swing, wait for it before going on.
                        if (_reswung && !_openedIt && !DoorRules.AskAgain(now - _askedAt))
                        {
                            break;
                        }

                        int state = StateOf(_door);
                        bool empty = DoorwayClear(d, _citizen.Body);

                        // A door open towards him, that he did not open, is used once more so it
                        // swings away; only when the doorway is empty.
                        if (DoorRules.MayReswing(_openedIt, _reswung, state, _startSide, empty))
                        {
                            Log.Info($"{_citizen.CitizenName} re-swings the {Describe(_door)}: it was open towards them");
                            Use(_door, me);
                            _reswung = true;
                            _askedAt = now;
                            _stageSince = now;
                        }
                        // A door he opened himself is given a moment to swing first.
                        else if (!_openedIt || now - _askedAt >= SwingSeconds)
                        {
                            Next(Stage.Through);
                        }
                        break;
                    }

                    // "UseDoor" toggles the door, so it is asked again only after a pause, or a
                    // second ask would close it again.
                    if (DoorRules.AskAgain(now - _askedAt))
                    {
                        if (!_openedIt)
                        {
                            Log.Info($"{_citizen.CitizenName} opens the {Describe(_door)} standing at {At(me)}");
                        }
                        Use(_door, me);
                        _askedAt = now;
                        _openedIt = true;
                    }

                    // Time runs from the last stage change, so a re-swing restarts it.
                    if (elapsed > OpeningSeconds)
                    {
                        Stop(true, "it didn't open");
                    }
                    break;
                }

                default: // Through
                {
                    // Whether he is through is read off the doorway: see DoorRules.Crossing.
                    DoorCrossing crossing = DoorRules.Crossing(_doorway, _startSide, V(me),
                        _citizen.Body == null || _citizen.Body.IsOnGround());
                    if (crossing == DoorCrossing.Through)
                    {
                        Log.Info($"{_citizen.CitizenName} went through the {Describe(_door)}; now at {At(me)}");
                        // Counted only when he ends up through the doorway itself.
                        Passes++;
                        Stop(false);
                        return false;
                    }
                    else if (crossing == DoorCrossing.Round)
                    {
                        // Past the door's line but not through the doorway: he went round or over
                        // it, and it is treated as a failure.
                        Stop(true, $"they got past its line beside or above its doorway, not through it (standing at {At(me)}, " +
                            $"{me.y - _doorway.FloorY:+0.0;-0.0} m from its floor)");
                        return false;
                    }
                    else if (!IsOpen(_door))
                    {
                        // It closed again: open it from this side.
                        Next(Stage.Opening);
                    }
                    else
                    {
                        // Lined up on the door's middle line first, then straight through along it.
                        Vector3 from = me - d;
                        Vector3 fwd = _door.transform.forward;
                        from.y = fwd.y = 0f;
                        fwd.Normalize();
                        // His sideways offset from the door's middle line, with height left out:
                        // the part of 'from' off the forward direction.
                        Vector3 lateral = from - fwd * Vector3.Dot(from, fwd);
                        // Once lined up he stays so for this stage, even if he drifts past 0.35 m
                        // again.
                        if (lateral.magnitude <= 0.35f) _linedUp = true;
                        Vec3 to = DoorRules.ThroughStep(V(d), V(_door.transform.forward), _startSide, V(me), _linedUp);
                        Vector3 target = new Vector3(to.X, me.y, to.Z);
                        if (elapsed > ThroughSeconds)
                        {
                            Stop(true, $"they couldn't step through (standing at {At(me)}, {Utils.DistanceXZ(me, d):0.0} m from its " +
                                $"middle, {me.y - d.y:+0.0;-0.0} m in height; {InTheWay(me, target)})");
                            return false;
                        }
                        else
                        {
                            StepStraight(me, target, now);
                        }
                    }
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks for a door to go through on the way to <paramref name="goal"/> and starts crossing
        /// it. With <paramref name="unreachable"/> the way ends short of the goal and a door leading
        /// there is searched for; otherwise only a closed door straight ahead is taken.
        /// </summary>
        public bool Consider(Vector3 goal, bool unreachable, float dt, bool early = false, float gapFromHere = float.NaN, Footprint walledHut = null)
        {
            // One door at a time: while busy he looks for no other.
            if (_stage != Stage.None) { return false; }

            float now = Time.time;
            Vector3 me = _citizen.transform.position;
            if (unreachable)
            {
                // A search that found nothing is not re-run for the same goal right away.
                if (Utils.DistanceXZ(goal, _checkedGoal) < 1f && now - _checkedAt < RecheckSeconds)
                {
                    return false;
                }

                _door = DoorTowards(goal, me, early, gapFromHere, out _startSide, out _standOff, walledHut);

                // Early looks are not remembered, so a later full search for the same goal still
                // runs.
                if (_door == null && !early)
                {
                    _checkedGoal = goal;
                    _checkedAt = now;
                }
            }
            else
            {
                // The door straight ahead is looked for only every AheadCheckSeconds.
                _aheadTimer -= dt;
                if (_aheadTimer > 0f)
                {
                    return false;
                }

                _aheadTimer = AheadCheckSeconds;
                _door = DoorAhead(goal, me, out _startSide);
                // A door straight ahead is opened from the usual 1.2 m.
                _standOff = 1.2f;
            }

            if (_door == null)
            {
                return false;
            }

            // Read once per crossing; Passing goes by it for the whole crossing.
            _doorway = DoorwayOf(_door);
            _goal = goal;
            _reswung = false;
            _playerWaitFrom = -1f;
            // The hut around the door, when the way to it ends short: see DoorRules.HutAround.
            _hutAround = unreachable ? DoorRules.HutAround(V(_door.transform.position), V(_door.transform.forward), V(me), s_huts, 0.5f) : null;
            _doorWalls = WallsOfDoor(_door, me, goal);
            _ai.NewLegs();
            _cornerReached = null;
            _stallSaid = false;
            _straight = false;
            NotCloserYet(now);
            _openedIt = false;
            _askedAt = -1000f;
            _passSince = now;
            _passStarted = now;
            _lastAsked = now;

            // Joins the group of citizens going through this door, after dropping doors that are gone.
            ForgetGoneDoors();
            if (!s_passing.TryGetValue(_door, out var group))
            {
                s_passing[_door] = group = new List<DoorUser>();
            }
            // Guards against joining the same group twice, which would make him wait for himself.
            if (!group.Contains(this))
            {
                group.Add(this);
            }

            Next(Stage.Approach);
            // The path he was on leads up to the closed door and no further, so it is dropped.
            _ai.ForgetPath();

            string how = unreachable ? "their way ends short of it" : "it is closed in front of them";
            Log.Info($"{_citizen.CitizenName} goes through the {Describe(_door)} on the way to {At(goal)} ({how}); " +
                $"they stand at {At(me)}, goes in from {At(Spot(_door, _startSide, _standOff))}");
            return true;
        }

        /// <summary>Drops doors that are gone, or whose citizens are all gone, from the groups.</summary>
        private static void ForgetGoneDoors()
        {
            s_goneDoors.Clear();
            foreach (var kvp in s_passing)
            {
                // A destroyed Door compares equal to null under Unity's rules, so such keys are
                // caught here.
                if (kvp.Key == null || kvp.Value.TrueForAll(u => u._citizen == null))
                {
                    s_goneDoors.Add(kvp.Key);
                }
            }
            // Removed after the loop, as a dictionary cannot change while it is enumerated.
            foreach (Door door in s_goneDoors) s_passing.Remove(door);
        }

        /// <summary>
        /// Lets go of a door no one has asked about lately, and closes doors this citizen opened once
        /// they are behind him.
        /// </summary>
        public void Tick(float dt)
        {
            // A caller that has stopped asking has moved on to something else: the door is let go.
            if (_stage != Stage.None && Time.time - _lastAsked > NotAskedSeconds)
            {
                Stop(false);
            }

            if (_opened.Count == 0)
            {
                return;
            }

            _closeTimer -= dt;
            if (_closeTimer > 0f)
            {
                return;
            }

            _closeTimer = CloseCheckSeconds;
            Vector3 me = _citizen.transform.position;
            float now = Time.time;

            // Walked backwards so that entries can be removed as it goes.
            for (int i = _opened.Count - 1; i >= 0; i--)
            {
                Opened opened = _opened[i];
                // A door gone, or closed by anyone, needs no closing.
                if (opened.Door == null || !IsOpen(opened.Door))
                {
                    _opened.RemoveAt(i);
                    continue;
                }

                // The door he is busy with now stays open.
                if (opened.Door == _door || !DoorRules.AskAgain(now - opened.AskedAt))
                {
                    continue;
                }

                Vector3 p = opened.Door.transform.position;
                float behind = Utils.DistanceXZ(me, p);
                // DoorRules.ShouldClose weighs whether he went through, how far behind it is, an
                // empty doorway and others crossing.
                if (DoorRules.ShouldClose(opened.WentThrough, behind, DoorwayClear(p), OthersPassing(opened.Door)))
                {
                    // A door that won't close is left open after a few asks.
                    if (opened.Asks >= MaxCloseAsks)
                    {
                        Log.Warn($"{_citizen.CitizenName} couldn't close the {Describe(opened.Door)}; it stays open");
                        _opened.RemoveAt(i);
                        continue;
                    }

                    if (opened.Asks == 0)
                    {
                        Log.Info($"{_citizen.CitizenName} closes the {Describe(opened.Door)} behind them");
                    }
                    Use(opened.Door, me);
                    opened.AskedAt = now;
                    opened.Asks++;
                }
            }
        }

        /// <summary>
        /// Forgets what this citizen has failed with, skipped and passed lately, so that one test case
        /// does not carry over into the next.
        /// </summary>
        internal void ForgetForTest()
        {
            _failed = new TargetBlacklist(DoorRules.RetryAfter(true));
            _skipped = new TargetBlacklist(DoorRules.RetryAfter(false));
            _loop = new DoorLoop();
            _noWay = new TargetBlacklist(300);
            _lastPass = "";
            _checkedAt = -1000f;
            _explained.Clear();
        }

        /// <summary>
        /// Uses the door from the given point, the way a character does: the side he stands on
        /// decides which way it swings.
        /// </summary>
        private static void Use(Door door, Vector3 from)
        {
            ZNetView zNet = door.GetComponent<ZNetView>();
            if (zNet == null || !zNet.IsValid())
            {
                return;
            }

            // Standing behind the door's forward direction sends true; the game uses this to pick
            // which way the door swings.
            bool left = Vector3.Dot(door.transform.forward, from - door.transform.position) < 0f;
            zNet.InvokeRPC("UseDoor", left);
        }

        public void Reset()
        {
            if (_stage != Stage.None)
            {
                Stop(false);
            }
        }

        private void Next(Stage stage)
        {
            // Each Through stage starts unaligned; every stage restarts the progress check and the
            // stage clock.
            if (stage == Stage.Through) _linedUp = false;
            _throughFrom = _citizen.transform.position;
            _throughCheckAt = Time.time;
            _stage = stage;
            _stageSince = Time.time;
        }

        /// <summary>
        /// One move of the straight walk to the door: a hop or a sidestep when he is stuck, otherwise
        /// a step towards the spot.
        /// </summary>
        private void WalkStraight(Vector3 me, Vector3 spot, float now, float toSpot)
        {
            // Within 0.3 m of the spot he stands still rather than step round it.
            if (toSpot <= 0.3f)
            {
                _ai.Idle();
                return;
            }
            switch (_straightWalk.Next(me.x, me.z, now))
            {
                case UnstuckMove.Hop: _ai.Hop(); break;
                case UnstuckMove.Sidestep:
                    Vector3 along = spot - me;
                    along.y = 0f;
                    Vector3 aside = Vector3.Cross(Vector3.up, along.normalized);
                    // _straightWalk.Side sets which way and how far the sidestep goes, across the
                    // line to the spot.
                    _ai.StepTowards(me + aside * _straightWalk.Side);
                    return;
            }
            _ai.StepTowards(spot);
        }

        /// <summary>
        /// The next step round the walls of the hut he last left through a door, or the goal itself
        /// once no wall is in the way.
        /// </summary>
        public Vector3 RoundAfterLeaving(Vector3 me, Vector3 goal)
        {
            Vec3 next = _left.Next(V(me), V(goal), Time.time);
            // A step back equal to the goal means no wall is in the way; the goal is then returned
            // unchanged.
            if (Mathf.Abs(next.X - goal.x) < 0.01f && Mathf.Abs(next.Z - goal.z) < 0.01f)
            {
                return goal;
            }
            Vector3 step = new Vector3(next.X, me.y, next.Z);
            if (ZoneSystem.instance != null) step.y = ZoneSystem.instance.GetGroundHeight(step);
            return step;
        }

        public void ForgetLeft() => _left.Forget();

        /// <summary>
        /// Whether walking to a corner of the hut has failed: he is further from it than
        /// <see cref="CornerReached"/>, or it is the same corner as last time.
        /// </summary>
        internal bool CornerFailed(Vector3 me, Vector3 corner)
        {
            // Reaching the same corner as last time within 0.3 m means he is going round in
            // circles, and counts as a failure too.
            bool failed = Utils.DistanceXZ(me, corner) > CornerReached || (_cornerReached.HasValue && Utils.DistanceXZ(_cornerReached.Value, corner) < 0.3f);
            // Only a reached corner is remembered; a failure forgets it.
            _cornerReached = failed ? (Vector3?)null : corner;
            return failed;
        }

        /// <summary>
        /// Where to walk first on the way to the spot in front of the door: round a corner of the
        /// door's hut when its walls are in the way, otherwise the spot itself.
        /// </summary>
        private Vector3 RoundTo(Vector3 me, Vector3 stand)
        {
            if (_doorWalls == null)
            {
                return stand;
            }

            Vec3 step = HutWay.Next(V(me), V(stand), _doorWalls);
            // A step equal to the spot means the walls are not in the way.
            if (Mathf.Abs(step.X - stand.x) < 0.01f && Mathf.Abs(step.Z - stand.z) < 0.01f)
            {
                return stand;
            }

            Vector3 h = new Vector3(step.X, me.y, step.Z);
            // Put on the ground so the leg's end is where he can stand.
            if (ZoneSystem.instance != null) h.y = ZoneSystem.instance.GetGroundHeight(h);
            return h;
        }

        /// <summary>The walls of the hut nearby that the door is built into, if any.</summary>
        private static Footprint WallsOfDoor(Door door, Vector3 me, Vector3 goal)
        {
            HutsNear(me, goal, s_doorHuts);
            return HutWay.WallsOfDoor(V(door.transform.position), s_doorHuts, 0.5f);
        }

        /// <summary>Starts a fresh no-closer-yet clock.</summary>
        private void NotCloserYet(float now)
        {
            // MaxValue makes the first measurement always count as getting closer.
            _closest = float.MaxValue;
            _closerAt = now;
            _approachFrom = float.NaN;
        }

        /// <summary>
        /// One straight step towards something, hopping when he has not moved since the last check.
        /// </summary>
        private void StepStraight(Vector3 me, Vector3 to, float now)
        {
            // Progress is checked once a second: less than ThroughProgress moved since the last
            // check makes him hop.
            if (now - _throughCheckAt >= 1f)
            {
                if (Utils.DistanceXZ(me, _throughFrom) < ThroughProgress)
                {
                    _ai.Hop();
                }
                _throughFrom = me;
                _throughCheckAt = now;
            }
            _ai.StepTowards(to);
        }

        private void Stop(bool failed, string why = null)
        {
            _makeWayUntil = 0f;
            if (_door != null)
            {
                // Every outcome is keyed by door and goal, so a door failed for one goal stays
                // open for others.
                string key = Key(_door, _goal);
                int side = SideOf(_door, _citizen.transform.position);
                // Whether he ended on the far side, whatever the reason for stopping.
                bool gotThrough = side == -_startSide;

                if (failed)
                {
                    _failed.Add(key, Time.time);
                    Log.Info($"{_citizen.CitizenName} gave up going through the {Describe(_door)}: {why}");
                }
                else if (gotThrough)
                {
                    _lastPass = key;
                    _lastPassAt = Time.time;
                    // Going through the same door again and again without getting closer to the goal
                    // rules it out for a while.
                    if (_loop.Passed(key, Vector3.Distance(_citizen.transform.position, _goal), Time.time))
                    {
                        _noWay.Add(key, Time.time);
                        Log.Info($"{_citizen.CitizenName} keeps going through the {Describe(_door)} without getting closer to {At(_goal)}: no way there through it for now");
                    }
                }

                // Having left through the door, his way goes round the walls it is built into.
                _left.Left(!failed && gotThrough ? _doorWalls : null, V(_citizen.transform.position), V(_goal), Time.time);
                _ai.NewLegs();
                _cornerReached = null;

                Opened existing = _opened.FirstOrDefault(o => o.Door == _door);
                if (existing != null)
                {
                    // Going through once is enough to have the door closed later, even if a later
                    // crossing failed.
                    existing.WentThrough |= gotThrough;
                }
                else if (_openedIt && !_door.m_canNotBeClosed)
                {
                    _opened.Add(new Opened { Door = _door, WentThrough = gotThrough });
                }
            }

            // Leaves the door's group before the door is forgotten, as the group is found by it.
            LeaveList(_door);

            _stage = Stage.None;
            _door = null;
            _waitChosen = false;
            _waitIndex = -1;
            _ai.ForgetPath();

        }

        /// <summary>Takes this citizen off the list of those going through this door.</summary>
        private void LeaveList(Door door)
        {
            if (door == null || !s_passing.TryGetValue(door, out var group))
            {
                return;
            }

            group.Remove(this);
            if (group.Count == 0)
            {
                s_passing.Remove(door);
            }
        }

        /// <summary>
        /// Which door the citizen may use leads towards a goal his way cannot reach; null when there
        /// is none. Why each door was turned down is logged once per goal.
        /// </summary>
        private Door DoorTowards(Vector3 goal, Vector3 me, bool early, float gapFromHere, out int side, out float standOff, Footprint walledHut = null)
        {
            // Grow(0f) gives a copy of the walled hut's footprint, so the caller's is left as it
            // is.
            Footprint walls = walledHut?.Grow(0f);
            side = 0;
            standOff = 1.2f;
            s_candidates.Clear();

            // A citizen with no colony to go by uses no doors.
            if (!ColonyAccess(out Vector3 hallAt, out long owner))
            {
                return null;
            }

            // Each goal is explained once; the list is cleared when it grows large.
            string key = $"{Mathf.RoundToInt(goal.x)},{Mathf.RoundToInt(goal.z)}";
            if (_explained.Count > 64) _explained.Clear();
            // Early looks and goals already explained build no reason text at all.
            StringBuilder why = early || _explained.Contains(key) ? null : new StringBuilder();

            bool goalInColony = DoorRules.InColonyArea(Utils.DistanceXZ(goal, hallAt), HallRules.RadiusOf(_citizen.ColonyId), NearestHut(goal));

            Cover.GetCoverForPoint(me + Vector3.up, out float cover, out bool underRoof, 0.5f);
            bool sheltered = DoorRules.Sheltered(underRoof, cover);

            // The nearest door on his floor, when he is sheltered and it is close: the door of the
            // room he is in.
            float nearestDoor = float.MaxValue;
            Door roomDoor = null;
            foreach (Door door in Doors.Doors())
            {
                if (door == null || Mathf.Abs(door.transform.position.y - me.y) > RoomFloorHeight)
                {
                    continue;
                }
                float g = Utils.DistanceXZ(door.transform.position, me);
                if (g < nearestDoor) { nearestDoor = g; roomDoor = door; }
            }
            // A near door only counts as his room's door when he is sheltered and it is within 12
            // m.
            if (!sheltered || nearestDoor > ApproachSeconds) roomDoor = null;

            // Every door near him or near the goal that he may use.
            bool thatWay = false;
            float thatWayFrom = float.NaN;
            foreach (Door door in Doors.Doors())
            {
                if (door == null) continue;
                Vector3 dp = door.transform.position;
                // Only doors within 25 m of him or of the goal are looked at.
                if (Utils.DistanceXZ(dp, me) > 25f && Utils.DistanceXZ(dp, goal) > 25f) continue;
                // A door near the goal means a way there by door was at least possible, which
                // decides whether the refusal is logged.
                if (Utils.DistanceXZ(dp, goal) <= 25f) thatWay = true;
                // An early look only takes doors near enough to him: see DoorRules.NearEnoughToLookEarly.
                if (early && !DoorRules.NearEnoughToLookEarly(Utils.DistanceXZ(dp, me),
                        walls != null && walls.Contains(V(dp)))) continue;

                if (Blocked(Key(door, goal)))
                {
                    why?.Append($"; {Describe(door)}: tried lately");
                    continue;
                }

                string refusal = Refusal(door, hallAt, owner, goalInColony, underRoof, door == roomDoor, sheltered);
                if (refusal != null)
                {
                    why?.Append($"; {Describe(door)}: {refusal}");
                    continue;
                }
                s_candidates.Add(door);
            }

            KeepOwnDoors(me, goal, why, roomDoor);

            // The best few candidates are tried in turn.
            for (int i = 0; i < DoorsPerCheck && s_candidates.Count > 0; i++)
            {
                int index = DoorRules.ChooseDoor(s_candidates.Select(d => V(d.transform.position)).ToList(), V(me), V(goal));
                if (index < 0) break;
                Door door = s_candidates[index];
                s_candidates.RemoveAt(index);

                // Which side of it he can walk to decides the side he starts from.
                float fromNear = ReachableStandOff(door, 1);
                float fromFar = ReachableStandOff(door, -1);
                Vector3 near = Spot(door, 1, fromNear > 0f ? fromNear : 1.2f);
                Vector3 far = Spot(door, -1, fromFar > 0f ? fromFar : 1.2f);
                bool nearOk = fromNear > 0f, farOk = fromFar > 0f;
                // DoorRules.SideToUse gives 0 when he can reach both sides or neither, and no side
                // can then be picked by reachability.
                side = DoorRules.SideToUse(nearOk, farOk);

                // The hut's shape overrides the walking map where it applies: see DoorRules.HutSideApplies.
                int shape = DoorRules.SideFromHut(V(door.transform.position), V(door.transform.forward), V(me), V(goal), s_huts, 0.5f);
                bool inTheHut = DoorRules.HutAround(V(door.transform.position), V(door.transform.forward), V(me), s_huts, 0.5f) != null;
                if (shape != 0 && !DoorRules.HutSideApplies(nearOk, farOk, Utils.DistanceXZ(door.transform.position, me), inTheHut, !underRoof))
                {
                    shape = 0;
                }
                if (shape != 0 && shape != side)
                {
                    why?.Append($"; {Describe(door)}: the hut's shape says they start from side {shape} (the walking map said {side})");
                    Log.Info($"{_citizen.CitizenName} at {At(me)}: the hut's shape puts them on side {shape} of the {Describe(door)} (the walking map said {side})");
                }
                if (shape != 0) side = shape;
                if (side != 0)
                {
                    // The stand-off of the side chosen, or 1.2 m when the hut's shape picked a
                    // side he cannot walk to.
                    standOff = side == 1 ? fromNear : fromFar;
                    if (standOff <= 0f) standOff = 1.2f;

                    // The door is taken only if the way from beyond it leads towards the goal.
                    Vector3 beyondIt = Spot(door, -side, 1.2f);
                    bool beyondWay = _ai.WayReaches(beyondIt, goal);
                    // The way from here is measured once per search, and only when a door's far
                    // side does not reach the goal.
                    if (!beyondWay && float.IsNaN(gapFromHere))
                    {
                        gapFromHere = _ai.WayEndGap(me, goal, out thatWayFrom);
                    }
                    float beyond = beyondWay ? 0f : _ai.WayEndGap(beyondIt, goal);
                    if (DoorRules.LeadsTowards(gapFromHere, beyond, beyondWay))
                    {
                        return door;
                    }

                    why?.Append($"; {Describe(door)}: beyond it the way ends {beyond:0.0} m from it, from here {gapFromHere:0.0} m");
                }
                else
                {
                    float centre = door.transform.position.y;
                    why?.Append($"; {Describe(door)}: they can reach {(nearOk ? "both sides" : "neither side")} of it " +
                        $"(spots {near.y - centre:+0.0;-0.0} and {far.y - centre:+0.0;-0.0} m from its middle)");
                }

                // A door tried and not taken is held back for this goal for a while, so the next
                // search tries others.
                _skipped.Add(Key(door, goal), Time.time);
                side = 0;
            }

            // Logged only once per goal, and only when DoorRules.ExplainNoDoor finds the missing
            // door worth mentioning.
            if (why != null && why.Length > 0 && DoorRules.ExplainNoDoor(thatWay, underRoof, gapFromHere, thatWayFrom) && _explained.Add(key))
            {
                Log.Info($"{_citizen.CitizenName} can't get right to ({goal.x:0}, {goal.z:0}) and no door leads there{why}");
            }
            return null;
        }

        /// <summary>Among the candidate doors, keeps only those DoorRules.OwnDoors takes as the hut's own.</summary>
        private static void KeepOwnDoors(Vector3 me, Vector3 goal, StringBuilder why, Door roomDoor = null)
        {
            if (s_candidates.Count == 0)
            {
                return;
            }

            HutsNear(me, goal, s_huts);
            // The room's door, if among the candidates, is passed by its index; -1 when there is
            // none.
            List<int> own = DoorRules.OwnDoors(s_candidates.Select(d => V(d.transform.position)).ToList(), V(me), V(goal), s_huts, 0.5f, roomDoor != null ? s_candidates.IndexOf(roomDoor) : -1);
            // When every candidate is kept, the list is left as it is and nothing is logged.
            if (own.Count == s_candidates.Count)
            {
                return;
            }

            List<Door> kept = own.Select(i => s_candidates[i]).ToList();
            foreach (Door door in s_candidates.Where(d => !kept.Contains(d)))
            {
                why?.Append($"; {Describe(door)}: not the door of the hut it's in");
            }
            s_candidates.Clear();
            s_candidates.AddRange(kept);
        }

        /// <summary>
        /// The room footprints of every built hut within 40 metres of him or of his goal; camps are
        /// left out.
        /// </summary>
        private static void HutsNear(Vector3 me, Vector3 goal, List<Footprint> into)
        {
            into.Clear();
            foreach (Colony hut in Colony.All)
            {
                if (hut == null || !hut.IsValid)
                {
                    continue;
                }
                Vector3 at = hut.transform.position;
                if (Utils.DistanceXZ(at, me) > HutNear && Utils.DistanceXZ(at, goal) > HutNear)
                {
                    continue;
                }
                ConstructionModule module = hut.GetComponent<ConstructionModule>();
                // Camps have no room footprint to go by.
                if (module == null || module.IsCamp)
                {
                    continue;
                }
                Footprint footprint = module.RoomFootprint;
                if (footprint != null) into.Add(footprint);
            }
        }

        /// <summary>
        /// The hut whose walls stand between <paramref name="wayEnd"/> and <paramref name="goal"/>:
        /// see DoorRules.HutWallsBetween.
        /// </summary>
        public Footprint WalledHut(Vector3 wayEnd, Vector3 goal)
        {
            HutsNear(_citizen.transform.position, goal, s_wallHuts);
            return DoorRules.HutWallsBetween(V(wayEnd), V(goal), s_wallHuts, 0.5f);
        }

        /// <summary>A closed door he may use right in front of him on his present way.</summary>
        private Door DoorAhead(Vector3 goal, Vector3 me, out int side)
        {
            side = 0;
            Vector3 heading = _ai.WayHeading();
            foreach (Door door in Doors.Doors())
            {
                if (door == null) continue;
                Vector3 p = door.transform.position;
                // Only doors within 1.6 m over the ground count as right in front of him.
                if (Utils.DistanceXZ(p, me) > 1.6f) continue;
                if (!DoorRules.IsOnWayThrough(V(me), V(heading), V(p), V(door.transform.forward), V(goal))) continue;
                // An open door needs no crossing; he just walks on.
                if (IsOpen(door) || Blocked(Key(door, goal))) continue;
                if (!ColonyAccess(out Vector3 hall, out long owner) || Refusal(door, hall, owner) != null) continue;

                // He starts from the side he stands on now, whatever the walking map says.
                side = SideOf(door, me);
                return door;
            }
            return null;
        }

        /// <summary>The first stand-off on the given side of the door that can be walked to, or 0.</summary>
        private float ReachableStandOff(Door door, int side)
        {
            // The stand-offs are tried in DoorRules.StandOffs order, so the first that can be
            // walked to wins.
            foreach (float standOff in DoorRules.StandOffs)
            {
                if (_ai.CanWalkTo(Spot(door, side, standOff)))
                    return standOff;
            }
            return 0f;
        }

        /// <summary>
        /// Waits beside the doorway rather than in it while another one goes through.
        /// </summary>
        private void WaitAside(Vector3 me, Vector3 centre)
        {
            // The spot is picked once per wait, so he does not hop between spots while waiting.
            if (!_waitChosen)
            {
                _waitChosen = true;
                _waitAt = ChooseWaitSpot(FreeWaitIndex(_door));
            }

            if (_waitAt.HasValue && Utils.DistanceXZ(me, _waitAt.Value) > 1f)
            {
                // Beyond 1 m from the spot he walks there; otherwise he stands facing the doorway.
                _ai.WalkPlain(_waitAt.Value, 0.5f);
            }
            else
            {
                _ai.Idle();
                _ai.Face(centre);
            }
        }

        /// <summary>
        /// A free waiting spot beside the door that can be walked to and has no wall between it and
        /// the spot in front of the door; null when there is none.
        /// </summary>
        private Vector3? ChooseWaitSpot(int first)
        {
            if (s_wallMask == 0)
            {
                s_wallMask = LayerMask.GetMask("piece");
            }

            Vector3 centre = Spot(_door, _startSide, _standOff);
            Vector3 across = _door.transform.right;

            // Alternating sides of the doorway at increasing distances.
            for (int i = first; i < first + 6; i++)
            {
                // Spots taken by another citizen waiting on the same side are skipped.
                if (WaitIndexTaken(_door, i)) continue;
                // Even indices go one way, odd the other, at 1.4 m plus 0.9 m per pair: 0 is +1.4,
                // 1 is -1.4, 2 is +2.3, 3 is -2.3.
                float offset = (i % 2 == 0 ? 1f : -1f) * (1.4f + (i / 2) * 0.9f);
                Vector3 spot = centre + across * offset;

                // A wall between the spot in front of the door and the waiting spot rules it out,
                // so he waits where the doorway can be seen.
                if (Physics.Linecast(centre + Vector3.up * 0.5f, spot + Vector3.up * 0.5f, s_wallMask, QueryTriggerInteraction.Ignore))
                    continue;
                if (!_ai.CanWalkTo(spot)) continue;

                _waitIndex = i;
                return spot;
            }

            // Nothing free to the side: back away from the doorway instead.
            for (int i = 0; i < 3; i++)
            {
                // Back-off spots get their own indices from BackOffIndex on, so they never clash
                // with side spots.
                int taken = BackOffIndex + i;
                if (WaitIndexTaken(_door, taken)) continue;
                Vector3 spot = Spot(_door, _startSide, VikingColonies.Core.DoorRules.BackOff(i));
                if (Physics.Linecast(centre + Vector3.up * 0.5f, spot + Vector3.up * 0.5f, s_wallMask, QueryTriggerInteraction.Ignore))
                    continue;
                if (!_ai.CanWalkTo(spot)) continue;

                _waitIndex = taken;
                return spot;
            }

            // No spot found: he waits where he stands, facing the door.
            _waitIndex = -1;
            return null;
        }

        /// <summary>The lowest waiting-spot index nobody going through the door has taken.</summary>
        private int FreeWaitIndex(Door door)
        {
            int index = 0;
            while (WaitIndexTaken(door, index)) index++;
            return index;
        }

        private bool WaitIndexTaken(Door door, int index)
        {
            if (!s_passing.TryGetValue(door, out var group))
            {
                return false;
            }
            // Spots are shared only among citizens on the same side, as the two sides' spots lie
            // apart.
            return group.Any(u => u != this && u._waitChosen && u._waitIndex == index && u._startSide == _startSide);
        }

        /// <summary>Whether another citizen is opening or going through this door right now.</summary>
        private bool SomeoneElseGoingThrough(Door door)
        {
            if (!OthersPassing(door))
            {
                return false;
            }

            foreach (DoorUser user in s_passing[door])
            {
                // Only those opening or stepping through hold the door; others still approaching
                // do not.
                if (user != this && (user._stage == Stage.Opening || user._stage == Stage.Through))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a citizen coming from the other side of the door goes first.</summary>
        private bool OtherSideGoesFirst(Door door)
        {
            if (!OthersPassing(door))
            {
                return false;
            }

            foreach (DoorUser user in s_passing[door])
            {
                // Between two citizens from opposite sides, the one with the lower id by ordinal
                // compare goes first, so they never both wait.
                if (user != this && user._startSide == -_startSide && string.CompareOrdinal(user._citizen.Id, _citizen.Id) < 0)
                {
                    return true;
                }
            }
            return false;
        }

        private bool OthersPassing(Door door)
        {
            if (!s_passing.TryGetValue(door, out var group))
            {
                return false;
            }

            float now = Time.time;
            bool other = false;
            for (int i = group.Count - 1; i >= 0; i--)
            {
                DoorUser user = group[i];
                // Members no longer crossing this door, over time or left unasked are dropped from
                // the group as it is read.
                if (user._door != door || user._stage == Stage.None || DoorRules.PassingOver(now - user._passStarted, now - user._passSince) || now - user._lastAsked > NotAskedSeconds)
                {
                    group.RemoveAt(i);
                }
                else if (user != this)
                {
                    other = true;
                }
            }

            // An empty group is removed so the table does not grow with doors no longer in use.
            if (group.Count == 0)
            {
                s_passing.Remove(door);
            }
            return other;
        }

        /// <summary>
        /// Whether this door is off for now for this goal: failed lately, skipped lately, found to
        /// lead nowhere, or just passed through.
        /// </summary>
        private bool Blocked(string key)
        {
            // Any one of these holds the door back for this goal.
            return _failed.IsBlocked(key, Time.time)
                || _skipped.IsBlocked(key, Time.time)
                || _noWay.IsBlocked(key, Time.time)
                || (key == _lastPass && Time.time - _lastPassAt < PassMemorySeconds);
        }

        /// <summary>
        /// The hall and the owner of this citizen's colony, which the doors are judged by; false
        /// when he has no colony to go by.
        /// </summary>
        private bool ColonyAccess(out Vector3 hallAt, out long owner)
        {
            Colony hall = Colony.FindTownHall(_citizen.ColonyId);
            owner = Colony.OwnerOfColony(_citizen.ColonyId);
            // Without a standing town hall, the colony position kept in the citizen's record
            // stands in for it.
            if (hall != null)
            {
                hallAt = hall.transform.position;
                return true;
            }

            float[] at = _citizen.Record.ColonyPos;
            hallAt = at != null && at.Length == 3 ? new Vector3(at[0], at[1], at[2]) : Vector3.zero;
            // A record with no colony, or a position not of three numbers, means no colony to go
            // by.
            return _citizen.Record.HasColony && at != null && at.Length == 3;
        }

        /// <summary>Why this door can't be walked through, or null when it can.</summary>
        private string Refusal(Door door, Vector3 hallAt, long owner, bool goalInColony = false, bool underRoof = false, bool nearestToHim = false, bool sheltered = false)
        {
            Vector3 p = door.transform.position;
            float him = Utils.DistanceXZ(p, _citizen.transform.position);
            // A door may be used when he may leave by it from where he is, or when it lies within
            // the colony's area.
            bool leavingByDoor = DoorRules.MayLeaveBy(him, goalInColony, underRoof, nearestToHim, sheltered)
                || DoorRules.InColonyArea(Utils.DistanceXZ(p, hallAt), HallRules.RadiusOf(_citizen.ColonyId), NearestHut(p));
            if (!leavingByDoor)
            {
                return "outside the colony's area";
            }

            // A door that needs a key is left alone.
            bool keyed = door.m_keyItem != null;
            if (keyed)
            {
                return "it needs a key";
            }

            // The ward check comes last, after the cheaper ones.
            return DoorRules.MayOpen(leavingByDoor, keyed, OtherWard(p, owner))
                ? null
                : "under a ward the colony's owner isn't on";
        }

        /// <summary>How close to <paramref name="at"/> the nearest of the colony's own huts stands.</summary>
        private float NearestHut(Vector3 at)
        {
            float nearest = float.MaxValue;
            string colony = _citizen.ColonyId;
            foreach (Colony hut in Colony.All)
            {
                if (hut != null && hut.ColonyId == colony)
                {
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(at, hut.transform.position));
                }
            }
            // float.MaxValue when the colony has no huts.
            return nearest;
        }

        /// <summary>
        /// Whether an enabled ward covering this point, not built by the owner, does not permit the
        /// owner; false when the wards cannot be read.
        /// </summary>
        private static bool OtherWard(Vector3 at, long owner)
        {
            List<PrivateArea> areas = s_allAreas?.GetValue(null) as List<PrivateArea>;
            if (areas == null)
            {
                return false;
            }
            foreach (PrivateArea area in areas)
            {
                // Only enabled wards that cover this point count.
                if (area == null || !(bool)s_isEnabled.Invoke(area, null) || !(bool)s_isInside.Invoke(area, new object[] { at, 0f }))
                {
                    continue;
                }
                // A ward the owner built himself is no bar.
                Piece piece = s_areaPiece.GetValue(area) as Piece;
                if (piece != null && piece.GetCreator() == owner)
                {
                    continue;
                }
                // One ward that covers the point and does not permit the owner bars the door.
                if (!(bool)s_isPermitted.Invoke(area, new object[] { owner }))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether no one else is standing on the spot.</summary>
        private static bool SpotClear(Vector3 at, Character except)
        {
            return OnSpot(at, except) == null;
        }

        private static Character OnSpot(Vector3 at, Character except)
        {
            s_near.Clear();
            // Searched over 3.1 m, then narrowed to LandingReach over the ground and the same
            // floor.
            Character.GetCharactersInRange(at, 3.1f, s_near);
            foreach (Character character in s_near)
            {
                if (character != null && character != except
                    && Utils.DistanceXZ(character.transform.position, at) < LandingReach
                    && Mathf.Abs(character.transform.position.y - at.y) < RoomFloorHeight)
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>Whether an enemy of the citizen stands in the doorway or where he would land.</summary>
        private static bool HostileAt(Vector3 centre, Vector3 landing, Character me)
        {
            s_near.Clear();
            // The same 3.8 m search as for the doorway, reused to find enemies near the landing
            // spot too.
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character character in s_near)
            {
                if (character != null && character != me && BaseAI.IsEnemy(me, character))
                {
                    if (DoorRules.InDoorway(V(centre), V(character.transform.position)) ||
                        Utils.DistanceXZ(character.transform.position, landing) <= LandingReach)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The first character other than <paramref name="except"/> standing in the doorway.</summary>
        private static Character InDoorway(Vector3 centre, Character except)
        {
            s_near.Clear();
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character character in s_near)
            {
                if (character != null && character != except && DoorRules.InDoorway(V(centre), V(character.transform.position)))
                {
                    return character;
                }
            }
            return null;
        }

        private static string NameOf(Character character)
        {
            string name = character.GetComponent<Citizen>()?.CitizenName;
            if (name == null)
            {
                // A character with no citizen name goes by the player's name, or else by its
                // prefab's name.
                return character is Player player ? player.GetPlayerName() : Utils.GetPrefabName(character.gameObject);
            }
            return name;
        }

        /// <summary>Whether no one other than <paramref name="except"/> stands in the doorway.</summary>
        private static bool DoorwayClear(Vector3 centre, Character except = null)
        {
            s_near.Clear();
            Character.GetCharactersInRange(centre, 3.8f, s_near);
            foreach (Character character in s_near)
            {
                if (character != null && character != except && DoorRules.InDoorway(V(centre), V(character.transform.position)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shuts an open door to set up the tests, using it from its forward side.
        /// </summary>
        internal static void CloseForTest(Door door)
        {
            if (door != null && IsOpen(door))
            {
                // Used from its forward side, 1 m out.
                Use(door, door.transform.position + door.transform.forward);
            }
        }

        /// <summary>
        /// Which side of the door a point is on: see <see cref="DoorRules.SideOf"/>.
        /// </summary>
        private static int SideOf(Door door, Vector3 point)
        {
            return DoorRules.SideOf(V(door.transform.position), V(door.transform.forward), V(point));
        }

        /// <summary>
        /// Where a doorway stands, its floor and its height, read off the bounds of the door's prefab
        /// (see <see cref="Doorway"/>).
        /// </summary>
        internal static Doorway DoorwayOf(Door door)
        {
            Transform t = door.transform;
            // The prefab's bounds are read when it can be found, else the door in the scene's own.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(door.gameObject)) : null;
            Bounds local = VikingColonies.Construction.PieceShape.Of(prefab != null ? prefab : door.gameObject).Extents;

            // The middle of the bounds, at the height of the doorway's floor.
            Vector3 middle = t.position + t.rotation * new Vector3(local.center.x, 0f, local.center.z);
            // The floor is the bottom of the bounds.
            float floor = t.position.y + local.min.y;
            return new Doorway(new Vec3(middle.x, floor, middle.z), V(t.forward), floor, local.size.y);
        }

        /// <summary>
        /// The spot at the given distance on the given side of the door, put on the ground underneath.
        /// </summary>
        internal static Vector3 Spot(Door door, int side, float distance)
        {
            Vector3 centre = door.transform.position;
            Vec3 spot = DoorRules.OnSide(V(centre), V(door.transform.forward), side, distance);
            Vector3 spot2 = new Vector3(spot.X, centre.y, spot.Z);

            // The ground under the spot, from half a metre above the door's height.
            if (s_groundMask == 0)
            {
                s_groundMask = LayerMask.GetMask(
                    "piece",
                    "terrain",
                    "Default",
                    "static_solid",
                    "Default_small");
            }
            // The cast starts half a metre above the door's height and reaches 6 m down; with no
            // hit the spot keeps the door's height.
            if (Physics.Raycast(spot2 + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 6f, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                spot2.y = hit.point.y;
            }
            return spot2;
        }

        private static string At(Vector3 point)
        {
            return $"({point.x:0.0}, {point.y:0.0}, {point.z:0.0})";
        }

        /// <summary>
        /// A description of a door for debugging: its doorway, how far each stand-off on either side
        /// can be walked to, and the ground across it.
        /// </summary>
        internal static string Probe(Door door, CitizenAI ai)
        {
            Doorway at = DoorwayOf(door);
            StringBuilder sb = new StringBuilder($"{Describe(door)}, open: {IsOpen(door)}, its doorway's floor at {at.FloorY:0.0}, {at.Height:0.0} m tall");

            float centre = door.transform.position.y;
            foreach (int side in new[] { 1, -1 })
            {
                sb.Append($"\n  side {side:+0;-0}:");
                // The same stand-offs the walking tries, probed on both sides.
                foreach (float standOff in new[] { 1.2f, 2f, 2.8f, 3.6f })
                {
                    Vector3 spot = Spot(door, side, standOff);
                    float end = ai.CanWalkTo(spot) ? 0f : ai.WayEndGap(ai.transform.position, spot);
                    sb.Append($" {standOff:0.0} m (height {spot.y - centre:+0.0;-0.0}): ")
                        .Append(end <= 0f ? "reachable" : end == float.MaxValue ? "no way" : $"way ends {end:0.0} m short").Append(';');
                }
            }

            // The ground along the door's line.
            sb.Append("\n  ground across it (side +1 to -1, height against its middle):");
            if (s_groundMask == 0)
            {
                s_groundMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid", "Default_small");
            }
            // From 3.6 m on the forward side to 2.0 m behind, in 0.4 m steps; -2.01 lets the last
            // step through despite rounding.
            for (float along = 3.6f; along >= -2.01f; along -= 0.4f)
            {
                Vector3 center = door.transform.position + door.transform.forward * along;
                if (Physics.Raycast(center, Vector3.down, out RaycastHit hit, 5f, s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    string what = piece != null ? Utils.GetPrefabName(piece.gameObject) : LayerMask.LayerToName(hit.collider.gameObject.layer);
                    sb.Append($" {along:+0.0;-0.0}: {hit.point.y - centre:+0.00;-0.00} {what};");
                }
                else
                {
                    sb.Append($" {along:+0.0;-0.0}: nothing;");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Every layer the citizen's own layer collides with, taken from the physics collision matrix.
        /// </summary>
        private int BumpMask()
        {
            int layer = _citizen.gameObject.layer;
            int mask = 0;
            // A layer not ignored by the physics matrix against his own is one he bumps into.
            for (int other = 0; other < 32; other++)
            {
                if (!Physics.GetIgnoreLayerCollision(layer, other)) mask |= 1 << other;
            }
            return mask;
        }

        private string InTheWay(Vector3 me, Vector3 target)
        {
            Vector3 ahead = target - me;
            ahead.y = 0f;
            // Less than 0.1 m to go leaves no direction to cast along.
            if (ahead.sqrMagnitude < 0.01f) return "standing on their step's end";

            // What a body as wide as his runs into ahead, at three heights.
            List<string> hits = new List<string>();
            CapsuleCollider body = _citizen.GetComponent<CapsuleCollider>();
            float width = body != null ? body.radius : 0.4f;
            // Casts at just above the body's width, at 0.9 m and at 1.5 m, to catch low and high
            // obstacles.
            foreach (float height in new[] { width + 0.1f, 0.9f, 1.5f })
            {
                Vector3 here = me + Vector3.up * height;
                foreach (RaycastHit hit in Physics.SphereCastAll(here, width, ahead.normalized, ahead.magnitude + 0.3f, BumpMask(), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // His own colliders are skipped.
                    if (hit.collider.transform.IsChildOf(_citizen.transform)) continue;
                    Character character = hit.collider.GetComponentInParent<Character>();
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    string what = character != null
                        ? character.GetComponent<Citizen>()?.CitizenName ?? Utils.GetPrefabName(character.gameObject)
                        : (piece != null ? Utils.GetPrefabName(piece.gameObject) : hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")");
                    hits.Add($"{what} {hit.distance:0.0} m ahead at {height:0.0} m");
                    // Only the nearest hit at each height is reported.
                    break;
                }
            }

            if (s_groundMask == 0)
            {
                s_groundMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid", "Default_small");
            }
            List<string> ground = new List<string>();
            foreach (float ahead_distance in new[] { 0.3f, 0.6f, 0.9f })
            {
                // The ground is felt for from 1.5 m up at 0.3, 0.6 and 0.9 m ahead.
                Vector3 point = me + ahead.normalized * ahead_distance + Vector3.up * 1.5f;
                if (Physics.Raycast(point, Vector3.down, out RaycastHit hit, 3f, s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    string what = piece != null ? Utils.GetPrefabName(piece.gameObject) : LayerMask.LayerToName(hit.collider.gameObject.layer);
                    ground.Add($"{ahead_distance:0.0} m: {hit.point.y - me.y:+0.00;-0.00} {what}");
                }
            }

            return "in their way: " + (hits.Count > 0 ? string.Join(", ", hits) : "nothing") + "; ground ahead: " + string.Join(", ", ground);
        }

        private static string Describe(Door door)
        {
            Vector3 p = door.transform.position;
            return $"{Utils.GetPrefabName(door.gameObject)} at ({p.x:0}, {p.z:0})";
        }

        /// <summary>
        /// The key a door is remembered under for a goal: the door's network id, or its instance id
        /// when it has none, with the goal rounded to whole metres.
        /// </summary>
        private static string Key(Door door, Vector3 goal)
        {
            ZNetView zNet = door.GetComponent<ZNetView>();
            // The network id lasts across loads; the instance id is a fallback for a door without
            // one.
            string id = zNet != null && zNet.IsValid() ? zNet.GetZDO().m_uid.ToString() : door.GetInstanceID().ToString();
            // E.g. a door with id 42 and goal (12.4, 7.6) gives "42@12,8".
            return $"{id}@{Mathf.RoundToInt(goal.x)},{Mathf.RoundToInt(goal.z)}";
        }

        /// <summary>A game Vector3 as the package's own.</summary>
        private static Vec3 V(Vector3 v) => new Vec3(v.x, v.y, v.z);
    }
}
