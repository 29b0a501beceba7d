using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.AI
{
    /// <summary>
    /// What a settler does with time off: sits on a seat or by a fire, chats with a neighbour, strolls, sits on
    /// the ground, feeds a fire or carries stock to a store that runs short; in the evening they gather around
    /// the colony's fire. It never ends on its own, so nobody stands still between duties.
    /// </summary>
    internal sealed class FreeTimeRoutine
    {
        /// <summary>A settler walks this long to a place; past that they pick something else.</summary>
        private const float ReachSeconds = 30f;

        /// <summary>Standing this close to the seat's point counts as there, so the last step onto the cushion
        /// does not decide it by itself.</summary>
        private const float SitFrom = 1.3f;

        /// <summary>A place that could not be reached is left alone this long.</summary>
        private const double SkipSeatSeconds = 300d;

        /// <summary>A stroll spot keeps this far from any door.</summary>
        private const float StrollDoorClearance = 3f;

        /// <summary>How often the evening place is chosen again.</summary>
        private const float EveningPlaceSeconds = 10f;

        /// <summary>Walking to the evening place longer than this gives up and stays where they are.</summary>
        private const float EveningReachSeconds = 40f;

        private readonly CitizenAI _ai;
        private readonly Citizen _citizen;
        private readonly SettlerPose _pose;

        /// <summary>
        /// Seats, fires and carry runs that could not be reached are blocked per routine, so one
        /// settler's trouble does not keep others away.
        /// </summary>
        private readonly TargetBlacklist _skippedSeats = new TargetBlacklist(SkipSeatSeconds);
        private readonly TargetBlacklist _skippedFires = new TargetBlacklist(SkipSeatSeconds);

        /// <summary>
        /// Every free-time routine that is running, across all settlers. Chat pairing, fire
        /// crowding and the active count read it; a routine joins it when it starts and leaves it
        /// at End or at a new owner.
        /// </summary>
        private static readonly List<FreeTimeRoutine> s_active = new List<FreeTimeRoutine>();
        private static readonly System.Random s_rng = new System.Random();

        public bool Active { get; private set; }

        private Leisure _doing;
        private float _chooseAt;
        private float _startedAt;
        private float _doUntil;
        private bool _arrived;

        /// <summary>The seat last sat on, sorted last the next time a seat is picked.</summary>
        private string _lastSeatId = "";

        /// <summary>The doing that was last posted, so the word is written only when it changes.</summary>
        private string _savedDoing = "";

        public Leisure Doing { get { return _doing; } }

        private SeatPlace _seat;
        private FirePlace _fire;
        private Vector3 _spot;
        private FreeTimeRoutine _partner;
        private bool _myTurn;
        private float _nextGestureAt;
        private Vector3 _anchor;
        private float _chatLength;

        private Leisure _forcedForTest = Leisure.None;
        private float _seatCheckAt;

        /// <summary>When the settler got to where they were going.</summary>
        private float _arrivedAt;

        public FreeTimeRoutine(CitizenAI ai, Citizen citizen)
        {
            _ai = ai;
            _citizen = citizen;
            _pose = citizen.GetComponent<SettlerPose>();
        }

        /// <summary>Makes the next choice the given leisure, if it is possible then.</summary>
        internal void ForceForTest(Leisure leisure)
        {
            _forcedForTest = leisure;
            _chooseAt = 0;
        }

        internal static int ActiveCount { get { return s_active.Count; } }

        /// <summary>Starts a chat with the given partner directly, without choosing it.</summary>
        internal void ChatWithForTest(FreeTimeRoutine partner)
        {
            if (!Active || partner == null || !partner.Active || partner == this) return;
            StopActivity();
            if (!StartChat(partner, Time.time))
                Log.Info(_citizen.CitizenName + " won't chat with " + partner._citizen.CitizenName + ": a wall stands between them wherever they'd meet");
        }

        public Citizen Partner { get { return _partner == null ? null : _partner._citizen; } }

        /// <summary>Clears the routine for a new owner of the settler.</summary>
        internal void ResetForNewOwner()
        {
            if (Active) { Active = false; s_active.Remove(this); }
            _partner = null;
            _seat = null; _fire = null; _doing = Leisure.None;
            // _savedDoing is set to null first so the empty doing is always written, even when ""
            // was the last posted value.
            _savedDoing = null; SaveDoing("", "", "");
        }

        /// <summary>Ends free time: stops whatever the settler was doing and clears the posted doing.</summary>
        public void End()
        {
            if (!Active) return;
            Active = false;
            s_active.Remove(this);
            StopActivity();
            SaveDoing("", "", "");
        }

        // ---- ticks -------------------------------------------------------

        public bool Arrived { get { return _arrived; } }

        /// <summary>Drives free time; called every update while the settler has no work.</summary>
        public void Tick(Vector3 anchor)
        {
            float now = Time.time;
            if (!Active)
            {
                Active = true;
                s_active.Add(this);
                // Choosing straight away means a settler who has just come off work starts walking
                // somewhere rather than standing still.
                _chooseAt = now;   // choose first thing, before anybody stands still
            }
            // The anchor moved: choose again around the new one.
            if (Utils.DistanceXZ(anchor, _anchor) > 15f) _chooseAt = now;
            _anchor = anchor;

            // A choice happens with nothing to do, when the choice timer runs out, or when the
            // walk there has gone on longer than ReachSeconds.
            if (_doing == Leisure.None || now >= _chooseAt || TooLongOnTheWay(now))
                Choose(now);

            // Turning to a nearby player only after arriving and while standing, so it does not
            // pull a walking settler round. Chatting settlers keep facing their partner.
            if (_arrived && _doing != Leisure.Chat && _pose.Current == SettlerPose.Kind.Standing)
                LookAtPlayerNear();

            switch (_doing)
            {
                case Leisure.Seat:     TickSeat(now); break;
                case Leisure.Fire:     TickFire(now); break;
                case Leisure.Chat:     TickChat(now); break;
                case Leisure.Stroll:   TickStroll(now); break;
                case Leisure.SitDown:  TickSitDown(now); break;
                case Leisure.TendFire:   TickTend(now); break;
                case Leisure.CarryStock: TickCarry(now); break;
                default:
                    // Nothing to go to - stay where they are.
                    _ai.Idle();
                    break;
            }
        }

        /// <summary>Walking longer than ReachSeconds means there is no way there; the target is skipped for a while.</summary>
        private bool TooLongOnTheWay(float now)
        {
            // Only a walk that has not arrived counts. For example, a settler who set out at 100 s
            // is still on the way at 130 s, but at 130.1 s the target is blocked for
            // SkipSeatSeconds.
            if (_arrived || _doing == Leisure.None || now - _startedAt <= ReachSeconds) return false;
            Log.Info(string.Format("{0}'s free time: couldn't get to their {1} within {2:0} s; they pick something else", _citizen.CitizenName, _doing, ReachSeconds));
            if (_seat != null) _skippedSeats.Add(_seat.Id, now);
            if (_fire != null) _skippedFires.Add(_fire.Id, now);
            if (_tendFire != null) _skippedFires.Add(_tendFire.Id, now);
            if (_run != null) _skippedRuns.Add(_runKey, now);
            return true;
        }

        // ---- choosing ----------------------------------------------------

        private void Choose(float now)
        {
            // The old activity is left first, which releases any seat, fire or run claim and hands
            // back what is in hand, before places are counted again.
            StopActivity();
            string colony = _citizen.ColonyId;
            Vector3 me = _citizen.transform.position;

            bool wet = EnvMan.IsWet();
            // In the rain only roofed seats and fires count.
            List<SeatPlace> seats = ColonyPlaces.Seats(colony)
                .Where(s => s.Valid && Utils.DistanceXZ(s.Point, _anchor) <= 15f && (!wet || s.Roofed) && !_skippedSeats.IsBlocked(s.Id, now)
                    && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id) && !ColonyPlaces.Taken(s, _citizen)).ToList();
            List<FirePlace> fires = ColonyPlaces.Fires(colony)
                .Where(f => f.Valid && f.Burning && Utils.DistanceXZ(f.Position, _anchor) <= 18f && (!wet || f.Roofed) && !_skippedFires.IsBlocked(f.Id, now)).ToList();

            List<FreeTimeRoutine> nearby = FindPartners(me);
            var partner = nearby.FirstOrDefault();

            // Nothing to sit on or warm by anywhere near: a tip says so.
            bool seatsExist = ColonyPlaces.Seats(colony).Any(s => s.Valid && Utils.DistanceXZ(s.Point, _anchor) <= 15f);
            bool fireExists = ColonyPlaces.Fires(colony).Any(f => f.Valid && f.Burning && Utils.DistanceXZ(f.Position, _anchor) <= 18f);
            if (!seatsExist && !fireExists) HuginTips.ShowNear(_anchor, "vc_tip_freetime");

            FirePlace tendable; int fuelWant; string fuelItem, fuelChest;
            tendable = FireToTend(now, out fuelItem, out fuelWant, out fuelChest);
            StockRun stockRun = StockToCarry(now);

            var choices = new LeisureChoices(seats.Count > 0, fires.Count > 0, partner != null, wet, tendable != null, stockRun != null);
            // A forced leisure is used only when its weight is above zero for the current choices;
            // otherwise the normal weighted pick runs.
            Leisure choice = _forcedForTest != Leisure.None
                && FreeTimeRules.Weight(_forcedForTest, choices) > 0
                ? _forcedForTest
                : FreeTimeRules.Pick(choices, s_rng.NextDouble(), _citizen.TraitKind);
            // Pick can return None; strolling keeps the settler moving anyway.
            if (choice == Leisure.None) choice = Leisure.Stroll;
            if (_forcedForTest != Leisure.None && choice != _forcedForTest)
                Log.Info(string.Format("{0}'s free time: the test asked for {1}, not possible now ({2} seats, {3} fires, partner {4})",
                    _citizen.CitizenName, _forcedForTest, seats.Count, fires.Count, partner != null));
            // A forced choice is used once, so the next choice is random again.
            _forcedForTest = Leisure.None;

            Begin(choice, now);
            // The next choice time is set after Begin. Arrive later raises it to at least
            // _doUntil, so a settler never leaves a place before their time there is up.
            _chooseAt = now + FreeTimeRules.ChoiceSeconds(s_rng.NextDouble());

            var nearbyNames = nearby.Select(p => p._citizen.CitizenName).ToList();
            Log.Info(string.Format("{0}'s free time: {1} ({2} seats, {3} fires, partners {4}{5})",
                _citizen.CitizenName, choice, seats.Count, fires.Count, ChatPairing.Names(nearbyNames), wet ? ", wet" : ""));

            switch (choice)
            {
                case Leisure.Seat:
                    // OrderBy is stable, so these sorts layer: first the seat not sat on last,
                    // then one within 6 m of a fire, then the nearest.
                    var free = seats.OrderBy(s => s.Id == _lastSeatId ? 1 : 0)              // not the one they were on last
                                    .ThenBy(s => fires.Any(f => Vector3.Distance(f.Position, s.Point) <= 6f) ? 0 : 1)   // one near a fire first
                                    .ThenBy(s => Vector3.Distance(s.Point, me)).First();
                    _seat = free;
                    FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                    _spot = SeatApproach(_seat);   // a seat against a wall is reachable from one side only
                    SaveDoing(ActivityWords.Token(Leisure.Seat), "");
                    break;

                case Leisure.Fire:
                    var fire = fires.OrderBy(f => Vector3.Distance(f.Position, me)).First();
                    _fire = fire;
                    _spot = FireSpot(fire.Position, me);
                    SaveDoing(ActivityWords.Token(Leisure.Fire), "");
                    break;

                case Leisure.Chat:
                    // The first that can be reached; if none can, a walk instead.
                    if (!nearby.Any(p => StartChat(p, now)))
                    {
                        Log.Info(_citizen.CitizenName + " won't chat with " + ChatPairing.Names(nearbyNames) + ": a wall stands between them, or a door is in the way, wherever they'd meet");
                        // Begin runs again because StartChat failed for every partner and the
                        // leisure is still Chat.
                        Begin(Leisure.Stroll, now);
                        _spot = StrollSpot(me);
                        SaveDoing(ActivityWords.Token(Leisure.Stroll), "");
                    }
                    break;

                case Leisure.Stroll:
                    _spot = StrollSpot(me);
                    SaveDoing(ActivityWords.Token(Leisure.Stroll), "");
                    break;

                case Leisure.TendFire:
                    StartTending(tendable, fuelItem, fuelWant, fuelChest);
                    break;

                case Leisure.CarryStock:
                    StartCarrying(stockRun);
                    break;

                case Leisure.SitDown:
                    // Not in a doorway and not in a fire: a walk instead.
                    if (NearDoor(me) || NearFire(me))
                    {
                        Begin(Leisure.Stroll, now);
                        _spot = StrollSpot(me);
                        SaveDoing(ActivityWords.Token(Leisure.Stroll), "");
                    }
                    else
                    {
                        // Sitting down happens right where the settler stands; TickSitDown never
                        // walks.
                        _spot = me;
                        SaveDoing(ActivityWords.Token(Leisure.SitDown), "");
                    }
                    break;
            }
        }

        private void Begin(Leisure leisure, float now)
        {
            _doing = leisure;
            _startedAt = now;
            _arrived = false;
            _doUntil = float.MaxValue;
        }

        /// <summary>Steps out of what the settler was doing - off the chair, off the ground, away from
        /// whoever they were talking to.</summary>
        private void StopActivity()
        {
            _pose?.Stand();
            StopTending();
            StopCarrying();
            // The seat just left becomes _lastSeatId, so the next seat pick puts it last.
            if (_seat != null) { FreeTimeClaims.Release(_seat.Id, _citizen.Id); _lastSeatId = _seat.Id; }
            _seat = null; _fire = null;
            if (_partner != null)
            {
                var p = _partner;
                _partner = null;
                // The one they were talking to goes back to choosing straight away.
                if (p._partner == this) { p._partner = null; p._chooseAt = Time.time; }
            }
            _doing = Leisure.None;
        }

        private void TickSeat(float now)
        {
            // Once a second: a seated settler leaves a chair the player sits on, one walking over leaves a
            // chair somebody else took.
            bool redo = now >= _seatCheckAt;
            if (redo) _seatCheckAt = now + 1f;
            // A missing or invalid seat is checked every tick; whether it is taken is checked at
            // most once a second.
            if (_seat == null || !_seat.Valid || (redo && (_arrived ? ColonyPlaces.PlayerSitsOn(_seat) : ColonyPlaces.Taken(_seat, _citizen))))
            {
                _chooseAt = now;
                return;
            }
            if (!_arrived)
            {
                Vector3 here = _citizen.transform.position;
                // Short of the seat is close enough: the last step onto the cushion rarely lands inside the radius.
                bool near = Utils.DistanceXZ(here, _seat.Point) <= SitFrom
                            && Mathf.Abs(here.y - _seat.Point.y) <= 1f
                            && _ai.NothingBetween(_seat.Point);   // never through a wall
                // GoTo returning false means still on the way. Being near enough with nothing in
                // between lets the settler sit without reaching _spot.
                if (!near && !_ai.GoTo(_spot, 0.4f)) return;
                _ai.Idle();
                // Another settler took the seat while this one was walking over.
                if (ColonyPlaces.Taken(_seat, _citizen)) { _chooseAt = now; return; }
                // A chair the pose cannot sit on starts a new choice instead of an endless walk.
                if (!_pose.SitOn(_seat.Chair)) { _chooseAt = now; return; }
                Arrive(now, Leisure.Seat);
            }
            else
            {
                _ai.Idle();
                if (now >= _doUntil) _chooseAt = now;
            }
        }

        private void TickFire(float now)
        {
            if (_fire == null || !_fire.Valid || !_fire.Burning) { _chooseAt = now; return; }
            if (!_arrived)
            {
                if (!_ai.GoTo(_spot, 0.5f)) return;
                _ai.Idle();
                Arrive(now, Leisure.Fire);
            }
            else
            {
                Vector3 at = _fire.Position;
                if (_pose.Current == SettlerPose.Kind.Standing)
                {
                    _ai.Face(at);
                    // Sit down on dry ground once facing the fire, or after a moment if the turn does not finish.
                    if (!EnvMan.IsWet()
                        && (_ai.IsFacing(at) || (now - _startedAt > 3f && now - _arrivedAt > 2f)))
                        _pose.SitGround();
                }
                if (now >= _doUntil) _chooseAt = now;
            }
        }

        /// <summary>Where to stand at a fire - two to two and a half metres from it, on the settler's side
        /// first, then turning around it, at a spot nobody else stands at, away from doors and walkable.</summary>
        private Vector3 FireSpot(Vector3 fire, Vector3 me)
        {
            Vector3 outward = me - fire; outward.y = 0;
            // A settler standing right on the fire has no direction out from it, so forward is
            // used.
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
            outward.Normalize();

            float ring = UnityEngine.Random.Range(2f, 2.5f);
            // Angles widen outward from the settler's own side, alternating left and right, so the
            // nearest free spot is tried first.
            foreach (float angle in new[] { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 140f, -140f, 180f })
            {
                Vector3 at = fire + Quaternion.Euler(0, angle, 0) * outward * ring;
                if (!Crowded(at) && !NearDoor(at, 2f) && _ai.CanWalkTo(at)) return at;
            }
            return fire + outward * ring;   // nothing better - the outward one
        }

        private bool Crowded(Vector3 at)
        {
            foreach (var citizen in Citizen.All)
                if (citizen != null && citizen != _citizen && Utils.DistanceXZ(citizen.transform.position, at) < 1f) return true;
            foreach (var routine in s_active)
                if (routine != this && routine._doing == Leisure.Fire && Utils.DistanceXZ(routine._spot, at) < 1f) return true;
            return false;
        }

        /// <summary>Other settlers of the colony in free time, in the order they should be asked.</summary>
        private List<FreeTimeRoutine> FindPartners(Vector3 me)
        {
            // Routines whose citizen is gone are dropped here before partners are looked for.
            s_active.RemoveAll(r => r._citizen == null);
            var candidates = s_active
                .Where(r => r != this && r._citizen != null && r._citizen.ColonyId == _citizen.ColonyId)
                .Select(r => new ChatCandidate(r._citizen.Id, Ground(r._citizen.transform.position), r._partner == null && (r._doing == Leisure.None || r._doing == Leisure.Stroll)))
                .ToList();
            return ChatPairing.ToAsk(_citizen.Id, Ground(me), candidates)
                .Select(id => s_active.FirstOrDefault(r => r._citizen != null && r._citizen.Id == id))
                .Where(r => r != null).ToList();
        }

        /// <summary>A built piece between two points at chest height.</summary>
        private static bool WallBetween(Vector3 first, Vector3 second)
        {
            // The mask is looked up once and cached. A mask of 0 means it has not been looked up
            // yet.
            if (s_chatWallMask == 0) s_chatWallMask = LayerMask.GetMask("piece");   // the walls of a building
            return Physics.Linecast(first + Vector3.up * 1.2f, second + Vector3.up * 1.2f, s_chatWallMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Where two settlers meet to chat: the first of the ranked <see cref="ChatPairing.Meetings"/>
        /// that keeps clear of nearby doors and has no wall between the two places. With none clear, nobody talks.</summary>
        internal static bool ChooseMeeting(Vector3 mine, Vector3 theirs, out ChatMeeting meeting)
        {
            var ranked = ChatPairing.Meetings(Ground(mine), Ground(theirs));
            Vector3 midpoint = (mine + theirs) / 2;
            // The search radius for doors is half the distance between the two, plus 1.6 and plus
            // 3. For example, two settlers 10 m apart check doors within 9.6 m of the midpoint.
            float reach = Utils.DistanceXZ(mine, theirs) / 2f + 1.6f + 3f;
            List<GroundPoint> doors = new List<GroundPoint>();
            foreach (Door door in WorldScan.Doors())
                if (door != null && Utils.DistanceXZ(door.transform.position, midpoint) <= reach)
                    doors.Add(Ground(door.transform.position));
            for (int i = 0; i < ranked.Count; i++)
            {
                float height = ChatPairing.MeetingHeight(i, mine.y, theirs.y);
                ChatMeeting candidate = ranked[i];
                if (ChatPairing.ClearOfDoors(candidate, doors)
                    && !WallBetween(new Vector3(candidate.First.X, height, candidate.First.Z),
                        new Vector3(candidate.Second.X, height, candidate.Second.Z)))
                {
                    meeting = candidate;
                    return true;
                }
            }
            meeting = default(ChatMeeting);
            return false;
        }
        private static int s_chatWallMask;

        private bool StartChat(FreeTimeRoutine partner, float now)
        {
            Vector3 mine = _citizen.transform.position, theirs = partner._citizen.transform.position;
            ChatMeeting route;
            if (!ChooseMeeting(mine, theirs, out route)) return false;
            // The partner leaves what they were doing only once a meeting place is found, so a
            // failed chat leaves them as they were.
            partner.StopActivity();

            // Where they meet: beside whichever of them stays put, or halfway.
            GroundPoint atMine = route.First, atTheirs = route.Second;
            string where = Mathf.Abs(atMine.X - mine.x) < 0.05f && Mathf.Abs(atMine.Z - mine.z) < 0.05f ? "beside " + _citizen.CitizenName
                : Mathf.Abs(atTheirs.X - theirs.x) < 0.05f && Mathf.Abs(atTheirs.Z - theirs.z) < 0.05f ? "beside " + partner._citizen.CitizenName
                : "halfway";
            Log.Info(string.Format("{0} and {1} meet to chat {2} (at ({3:0.0}, {4:0.0}) and ({5:0.0}, {6:0.0}); {7:0.0} m apart)",
                _citizen.CitizenName, partner._citizen.CitizenName, where,
                atMine.X, atMine.Z, atTheirs.X, atTheirs.Z, Utils.DistanceXZ(mine, theirs)));

            _partner = partner;
            partner._partner = this;

            Begin(Leisure.Chat, now);
            partner.Begin(Leisure.Chat, now);

            // How long they talk is decided once here for both, not per tick.
            float chatLength = FreeTimeRules.DoSeconds(Leisure.Chat, s_rng.NextDouble());
            // Both get the time to walk over plus the talk, so neither chooses again before the
            // chat can end.
            _chooseAt = partner._chooseAt = now + ReachSeconds + chatLength;
            _spot = Spot(route.First, _citizen.transform.position);
            partner._spot = Spot(route.Second, partner._citizen.transform.position);
            // ChatPairing.Asks decides who leads; the other starts with the turn off, so the two
            // turns stay opposite.
            _myTurn = ChatPairing.Asks(_citizen.Id, partner._citizen.Id);
            partner._myTurn = !_myTurn;
            _chatLength = partner._chatLength = chatLength;
            SaveDoing(ActivityWords.Token(Leisure.Chat), partner._citizen.CitizenName, partner._citizen.Id);
            partner.SaveDoing(ActivityWords.Token(Leisure.Chat), _citizen.CitizenName, _citizen.Id);
            return true;
        }

        private void TickChat(float now)
        {
            var partner = _partner;
            if (partner == null || !partner.Active || partner._partner != this || partner._citizen == null)
            {
                _partner = null;
                _chooseAt = now;
                return;
            }
            if (!_arrived)
            {
                if (_ai.GoTo(_spot, 0.4f))
                {
                    _ai.Idle();
                    _arrived = true;
                    _arrivedAt = now;
                }
                return;
            }
            _ai.Idle();
            _ai.Face(partner._citizen.transform.position);
            // The chat clock starts only once both have arrived, so a partner who arrives late
            // still gets the full talk.
            if (!partner._arrived) return;   // nobody stands still and talks to themselves
            if (_doUntil == float.MaxValue)
            {
                _doUntil = now + _chatLength;
                // One rhythm, not two talking over each other: the one who asked leads off, the other answers.
                _nextGestureAt = now + (_myTurn ? 0.5f : 2.5f);
            }
            if (now >= _doUntil) { _chooseAt = now; return; }
            if (_myTurn && now >= _nextGestureAt)
            {
                _pose.Gesture(TalkGestures[s_rng.Next(TalkGestures.Length)]);
                // The turn passes to the partner with every gesture, so the two take turns
                // gesturing instead of gesturing together.
                _myTurn = false; partner._myTurn = true;
                partner._nextGestureAt = now + FreeTimeRules.GestureEverySeconds(s_rng.NextDouble());
            }
        }

        /// <summary>Where to stand to sit on a seat: 0.7 m in front of its attach point, on the ground there
        /// but never above the seat itself.</summary>
        internal static Vector3 SeatApproach(SeatPlace seat)
        {
            Vector3 forward = seat.Chair.m_attachPoint.forward;
            forward.y = 0;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Vector3 approach = seat.Chair.m_attachPoint.position + forward * 0.7f;

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(approach, out float height))
                approach.y = Mathf.Min(seat.Chair.m_attachPoint.position.y, height);
            return approach;
        }

        private static Vector3 Spot(GroundPoint p, Vector3 from)
        {
            // The meeting point keeps the walker's own height; only x and z come from the ground
            // point.
            return new Vector3(p.X, from.y, p.Z);
        }

        // ---- sitting and standing still ----------------------------------

        /// <summary>A door within range and within three metres of height - nobody sits or stands in a doorway.</summary>
        internal static bool NearDoor(Vector3 at, float range = 3f)
        {
            foreach (var door in WorldScan.Doors())
                if (door != null && Utils.DistanceXZ(door.transform.position, at) < range && Mathf.Abs(door.transform.position.y - at.y) < 3f) return true;
            return false;
        }

        // ---- the free-time walk ------------------------------------------

        /// <summary>Some standing place around the anchor: not under a roof, inside the colony's grounds, out of
        /// doorways and fires, with no structure between and one the settler can actually walk to. With none
        /// found, the settler stays where they are.</summary>
        private Vector3 StrollSpot(Vector3 me)
        {
            if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid");   // a roof covers them
            var doors = WorldScan.Doors();
            // Up to eight random tries within 15 m of the anchor. If all fail, the settler's own
            // position is returned and they stay put.
            for (int i = 0; i < 8; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 15f;
                Vector3 at = new Vector3(_anchor.x + offset.x, me.y, _anchor.z + offset.y);
                if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
                // A roof overhead means inside a building.
                if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, 20f, s_roofMask)) continue;
                // Two metres inside the edge of the colony's grounds.
                if (_citizen.Record.ColonyPos is float[] colony && colony.Length == 3
                    && Utils.DistanceXZ(at, Citizen.ToVector3(colony)) > Buildings.HallRules.RadiusOf(_citizen.ColonyId) - 2f) continue;
                // Not in a doorway, not in a fire, not behind a structure.
                if (doors.Any(d => d != null && Utils.DistanceXZ(d.transform.position, at) < StrollDoorClearance) || NearFire(at)
                    || Walls.StructureBetween(me, at)) continue;
                if (_ai.CanWalkTo(at)) return at;
            }
            return me;
        }
        private static int s_roofMask;

        /// <summary>Too near one of the colony's fires to stand or sit there.</summary>
        private bool NearFire(Vector3 at)
        {
            return FreeTimeRules.TooNearAFire(new GroundPoint(at.x, at.z),
                ColonyPlaces.Fires(_citizen.ColonyId).Where(f => f.Valid).Select(f => new GroundPoint(f.Position.x, f.Position.z)));
        }

        private void TickStroll(float now)
        {
            if (!_arrived)
            {
                if (!_ai.GoTo(_spot, 1f)) return;
                _ai.Idle();
                Arrive(now, Leisure.Stroll);
            }
            else
            {
                _ai.Idle();
                if (now >= _doUntil) _chooseAt = now;
            }
        }

        private void TickSitDown(float now)
        {
            if (!_arrived)
            {
                _ai.Idle();
                // In rain the settler chooses again instead of sitting.
                if (EnvMan.IsWet()) { _chooseAt = now; return; }   // nobody sits on wet ground
                _pose.SitGround();
                Arrive(now, Leisure.SitDown);
            }
            else
            {
                _ai.Idle();
                if (now >= _doUntil) _chooseAt = now;
            }
        }

        private void Arrive(float now, Leisure leisure)
        {
            _arrived = true;
            _arrivedAt = now;
            _doUntil = now + FreeTimeRules.DoSeconds(leisure, s_rng.NextDouble());
            // Max keeps a later choice time, such as a chat's or a run's, from being brought
            // forward.
            _chooseAt = Mathf.Max(_chooseAt, _doUntil);
        }

        /// <summary>A player close by - turn to them, and wave once a day when the greeting memory allows it.</summary>
        private void LookAtPlayerNear()
        {
            Player player = NearestPlayer(out float distance);
            if (player == null || distance > 6f) return;
            _ai.Face(player.transform.position);
            int day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            // Greeting is marked before the wave. A player who is far and not yet faced is still
            // counted as greeted today, so there is no wave later that day.
            if (!s_greeted.ShouldGreet(_citizen.Id, player.GetPlayerID(), day, distance)) return;
            s_greeted.Mark(_citizen.Id, player.GetPlayerID(), day);
            if (_ai.IsFacing(player.transform.position) || distance < 4f)
                _pose.Gesture("emote_wave");
        }
        private static readonly GreetMemory s_greeted = new GreetMemory();

        private Player NearestPlayer(out float distance)
        {
            distance = float.MaxValue;
            Player best = null;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = Vector3.Distance(player.transform.position, _citizen.transform.position);
                if (d < distance) { distance = d; best = player; }
            }
            return best;
        }

        private static readonly string[] TalkGestures = { "emote_point", "emote_shrug", "emote_laugh", "emote_thumbsup", "emote_comehere", "emote_nonono", "emote_cheer" };

        /// <summary>Posts what the settler is doing on their network object, only when it changes.</summary>
        private void SaveDoing(string token, string partner, string partnerId = "")
        {
            string encoded = ActivityWords.Encode(token, partner, partnerId);
            // The network object is written only when the encoded doing changes, and only by the
            // view's owner.
            if (encoded == _savedDoing) return;
            _savedDoing = encoded;
            var view = _citizen.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set("vc_doing", encoded);
        }

        private static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        // ---- evening by the fire ------------------------------------------

        /// <summary>Evening rings per colony, reused while centre, head count and inner radius stay the same,
        /// for up to two minutes.</summary>
        private static readonly Dictionary<string, EveningRing> s_rings = new Dictionary<string, EveningRing>();

        private sealed class EveningRing
        {
            public Vector3 Centre;
            public int Count;
            public float At;
            /// <summary>The inner radius the spots keep clear - part of the ring's key.</summary>
            public float Inner;
            /// <summary>The standing places on the ring, at most one per settler.</summary>
            public readonly List<Vector3> Spots = new List<Vector3>();
        }

        private Vector3 _eveningCentre;

        /// <summary>The centre of the evening gathering: the chosen fire, or the hall when there is none.</summary>
        internal Vector3 EveningCentre { get { return _eveningCentre; } }
        internal bool EveningAtFire { get { return _eveningAtFire; } }

        /// <summary>Records the evening by the fire for the settler, and whether company stood near.</summary>
        private void MarkEvening(float now)
        {
            // The next mark is set before the early return, so even without an environment the
            // check runs only every EveningPlaceSeconds.
            _eveningMarkAt = now + EveningPlaceSeconds;
            if (EnvMan.instance == null || ZNet.instance == null) return;
            Vector3 home = _citizen.transform.position;
            string colony = _citizen.ColonyId;
            int neighbours = 0;
            foreach (var other in Citizen.All)
                if (other != null && other != _citizen && Utils.DistanceXZ(other.transform.position, home) <= 6f && other.ColonyId == colony)
                    neighbours++;
            // The evening counts as in company when at least two other colony settlers stand
            // within 6 m.
            _citizen.MarkEvening(EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), neighbours >= 2);
        }

        /// <summary>When the evening place was last chosen; negative infinity chooses at once.</summary>
        private float _eveningPlaceAt = float.NegativeInfinity;

        private bool _eveningAtFire;
        private bool _eveningSits;
        private float _eveningMarkAt;

        /// <summary>Evening: walks to the gathering, sits on a seat or on the ground or stands around it.</summary>
        public void TickEvening()
        {
            float now = Time.time;
            // Joining s_active here too lets evening settlers show up in chat pairing and fire
            // crowding.
            if (!Active) { Active = true; s_active.Add(this); }

            if (_doing != Leisure.Evening)
            {
                StopActivity();
                Begin(Leisure.Evening, now);
                _eveningPlaceAt = float.NegativeInfinity;   // choose the place at once
                SaveDoing(ActivityWords.Token(Leisure.Evening), "");
            }

            if (now - _eveningPlaceAt >= EveningPlaceSeconds) ChooseEveningPlace(now);

            // Walking over - give up after a while and stay where they stopped.
            if (!_arrived)
            {
                // Past EveningReachSeconds the seat is let go, ground sitting is switched off, and
                // the settler counts as arrived where they are.
                if (now - _startedAt > EveningReachSeconds)
                {
                    ReleaseSeat();
                    _eveningSits = false;
                    _arrived = true;
                    _arrivedAt = now;
                    return;
                }
                else if (_seat != null)
                {
                    Vector3 here = _citizen.transform.position;
                    bool near = Utils.DistanceXZ(here, _seat.Point) <= SitFrom
                                && Mathf.Abs(here.y - _seat.Point.y) <= 1f
                                && _ai.NothingBetween(_seat.Point);   // never through a wall
                    if (!near && !_ai.GoTo(_spot, 0.4f)) return;
                    _ai.Idle();
                    // Choosing the place again at once, instead of waiting up to
                    // EveningPlaceSeconds.
                    if (ColonyPlaces.Taken(_seat, _citizen) || !_pose.SitOn(_seat.Chair)) { ReleaseSeat(); _eveningPlaceAt = float.NegativeInfinity; return; }   // taken while walking over - pick again
                }
                else
                {
                    if (!_ai.GoTo(_spot, 0.5f)) return;
                    _ai.Idle();
                }
                _arrived = true;
                _arrivedAt = now;
                _nextGestureAt = now + UnityEngine.Random.Range(5f, 15f);
                return;
            }

            _ai.Idle();
            // The status is set every tick once arrived, at a fire or at the hall.
            _citizen.Status = _eveningAtFire ? "$vc_status_evening_fire" : "$vc_status_evening_hall";

            if (_eveningAtFire && now >= _eveningMarkAt) MarkEvening(now);

            if (_seat != null) return;   // sitting - nothing to face

            _ai.Face(_eveningCentre);
            bool wet = EnvMan.IsWet();
            if (_eveningSits && !wet && _pose.Current == SettlerPose.Kind.Standing && now - _arrivedAt > 1.5f)
                _pose.SitGround();
            // Rain only lifts a ground sitter; someone on a seat keeps sitting.
            if (wet && _pose.Current == SettlerPose.Kind.Ground) _pose.Stand();   // rain - up off the ground

            // Now and then a gesture, only while standing.
            if (_pose.Current == SettlerPose.Kind.Standing && now >= _nextGestureAt)
            {
                _pose.Gesture(EveningGestures[s_rng.Next(EveningGestures.Length)]);
                _nextGestureAt = now + UnityEngine.Random.Range(EveningPlaceSeconds, 20f);
            }
        }

        private static readonly string[] EveningGestures = { "emote_toast", "emote_laugh", "emote_cheer" };

        /// <summary>Picks the evening's centre - the fire Gathering.Place chooses, or the hall when there is
        /// none - and the settler's place there: a free seat near the fire, otherwise their slot on the ring.
        /// Nothing moves while the centre stays where it was.</summary>
        private void ChooseEveningPlace(float now)
        {
            bool first = float.IsNegativeInfinity(_eveningPlaceAt);
            _eveningPlaceAt = now;
            string colony = _citizen.ColonyId;
            var hall = Buildings.ColonyBuilding.FindTownHall(colony);
            float[] record = _citizen.Record.ColonyPos;
            // The anchor is the town hall, else the colony position in the record, else the
            // settler's own position.
            Vector3 anchor = hall != null ? hall.transform.position : record != null && record.Length == 3 ? Citizen.ToVector3(record) : _citizen.transform.position;
            var fires = ColonyPlaces.Fires(colony).Where(f => f.Valid).ToList();
            int best = Gathering.Place(fires.Select(f => new GatheringFire(f.Id, Ground(f.Position), f.Burning, f.Roofed, f.AtHall, f.InHut)).ToList(), Ground(anchor), Buildings.HallRules.RadiusOf(colony));
            Vector3 centre = best >= 0 ? fires[best].Position : anchor;
            bool moved = Utils.DistanceXZ(centre, _eveningCentre) > 1f;
            _eveningAtFire = best >= 0;
            if (!_eveningAtFire) HuginTips.ShowNear(anchor, "vc_tip_evening");
            // The place is chosen every EveningPlaceSeconds, but the settler moves only on the
            // first choice or when the centre shifts by more than 1 m; otherwise they would keep
            // walking.
            if (!first && !moved) return;
            _eveningCentre = centre;
            ReleaseSeat();
            if (_pose.Current != SettlerPose.Kind.Standing) _pose.Stand();
            _arrived = false;
            _startedAt = now;

            // At a fire, a free seat near it comes first.
            if (_eveningAtFire)
            {
                _seat = ColonyPlaces.Seats(colony)
                    .Where(s => s.Valid && Vector3.Distance(s.Point, centre) <= 6f && !ColonyPlaces.Taken(s, _citizen) && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id))
                    .OrderBy(s => Vector3.Distance(s.Point, _citizen.transform.position)).FirstOrDefault();
            }

            if (_seat != null)
            {
                FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                _spot = SeatApproach(_seat);
                return;
            }

            // Each settler gets their own slot on the ring, in roster order, so they spread out instead of
            // stacking on the first spot found; every other one sits down.
            var townHall = Buildings.ColonyBuilding.FindTownHall(colony);
            var townHallModule = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
            var members = Core.Gathering.Members(townHallModule != null ? townHallModule.Roster.Entries.Select(e => e.CitizenId) : null, Citizen.All.Where(c => c != null && c.ColonyId == colony).Select(c => c.Id));
            // A settler not on the member list gets index -1, and Max lifts that to slot 0.
            int slot = Mathf.Max(0, Gathering.Index(_citizen.Id, members));
            float inner = Gathering.InnerFor(best >= 0 ? fires[best].Radius : 0f);
            var ring = RingFor(colony, centre, members.Count, now, inner);
            // The modulo wraps slots when the ring found fewer spots than members, so several
            // settlers can share a spot. With no spots at all, the centre is used.
            _spot = ring.Spots.Count > 0 ? ring.Spots[slot % ring.Spots.Count] : centre;
            // Even slots sit and odd slots stand, so alternate settlers sit down.
            _eveningSits = slot % 2 == 0;
        }

        private static EveningRing RingFor(string colony, Vector3 centre, int count, float now, float inner)
        {
            if (s_rings.TryGetValue(colony, out var known) && Utils.DistanceXZ(known.Centre, centre) < 1f
                && known.Count == count && Mathf.Approximately(known.Inner, inner) && now - known.At < 120f)
                return known;

            var ring = new EveningRing { Centre = centre, Count = count, At = now, Inner = inner };
            // For example, 3 settlers give 8 candidate slots and 10 settlers give 20. The loop
            // stops once there is a spot for every settler.
            int slots = Mathf.Max(count * 2, 8);   // twice the headcount, so spots that fail the tests can be skipped
            for (int i = 0; i < slots && ring.Spots.Count < count; i++)
            {
                GroundPoint at = Gathering.Ring(Ground(centre), i, slots, inner);
                Vector3 where = new Vector3(at.X, centre.y, at.Z);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(where, out float height))
                    where.y = height;
                // Not on a ledge above or below the centre.
                if (Mathf.Abs(where.y - centre.y) > 1.5f) continue;
                // Not behind a wall and not in a doorway.
                if (Walls.StructureBetween(centre, where) || NearDoor(where, 2f)) continue;
                ring.Spots.Add(where);
            }
            s_rings[colony] = ring;
            return ring;
        }

        private void ReleaseSeat()
        {
            if (_seat == null) return;
            FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            if (_pose.Current == SettlerPose.Kind.Seat) _pose.Stand();
            _seat = null;
        }

        // ---- keeping a fire (Leisure.TendFire) ----------------------------

        private CarryLoad _fuel { get { return _citizen.InHand; } }
        internal int FiresFed { get; private set; }

        private CarryLoad _stock { get { return _citizen.InHand; } }
        private StockRun _run;
        private string _runKey = "";
        private bool _stockTaken;
        internal static int StockCarried { get; private set; }

        /// <summary>The nearest of the colony's fires that is less than half full - lit or not - and the nearest
        /// building whose stores can spare its fuel, with how much to fetch.</summary>
        private FirePlace FireToTend(float now, out string item, out int want, out string chestId)
        {
            item = chestId = ""; want = 0;
            if (!ColonyConfig.TendFires.Value) return null;
            string colony = _citizen.ColonyId;
            Vector3 me = _citizen.transform.position;
            foreach (var place in ColonyPlaces.Fires(colony)
                         .Where(f => f.Valid && Utils.DistanceXZ(f.Position, _anchor) <= 18f && !_skippedFires.IsBlocked(f.Id, now)
                             && !_busyFires.IsBlocked(f.Id, now) && !FreeTimeClaims.TakenByOther(f.Id, f.Position, _citizen.Id))
                         .OrderBy(f => Utils.DistanceXZ(f.Position, me)))
            {
                var fire = place.Fire; var zdo = fire.GetComponent<ZNetView>();
                if (fire.m_infiniteFuel || fire.m_fuelItem == null || zdo == null || !zdo.IsValid()) continue;
                float burning = zdo.GetZDO().GetFloat(ZDOVars.s_fuel);
                // Only fires below half their maximum fuel need tending, for example below 5 when
                // the maximum is 10.
                if (burning >= fire.m_maxFuel / 2f) continue;
                string name = Utils.GetPrefabName(fire.m_fuelItem.gameObject);
                int available = 0;
                ColonyBuilding inTown = null;
                foreach (var building in ColonyBuilding.All)
                {
                    if (building == null || !building.IsValid || building.ColonyId != colony || building.Storage == null)
                        continue;
                    int spare = building.Stores.Sum(s => s.Spare(name));
                    // The amount on hand adds up over every colony building, but the fuel is
                    // fetched from the nearest building that has any to spare.
                    if (spare > 0) { available += spare; if (inTown == null || Utils.DistanceXZ(building.transform.position, me) < Utils.DistanceXZ(inTown.transform.position, me)) inTown = building; }
                }
                int missing = FireFuel.ToFetch(burning, fire.m_maxFuel, available);
                if (missing > 0 && inTown != null) { item = name; want = missing; chestId = inTown.Id; return place; }
            }
            return null;
        }
        private int InChests(string item)
        {
            int n = 0;
            foreach (var chest in ColonyBuilding.All)
                if (chest != null && chest.IsValid && chest.ColonyId == _citizen.ColonyId && chest.Storage != null)
                    n += chest.Stores.Sum(s => s.Spare(item));
            return n;
        }
        private FirePlace _tendFire;

        /// <summary>What to fetch, how much and from where, decided with the fire.</summary>
        private string _fuelItem = "";
        private int _fuelWant;
        private string _fuelChest = "";
        private bool _fuelTaken;
        private readonly TargetBlacklist _skippedRuns = new TargetBlacklist(SkipSeatSeconds);

        /// <summary>A fire whose fuel could not be fetched is left alone for a short while.</summary>
        private readonly TargetBlacklist _busyFires = new TargetBlacklist(20d);

        private void StartTending(FirePlace fire, string item, int want, string chestId)
        {
            _tendFire = fire; _fuelItem = item; _fuelWant = want; _fuelChest = chestId; _fuelTaken = false;
            FreeTimeClaims.TryClaim(fire.Id, fire.Position, _citizen.Id);
            _chooseAt = Time.time + 90f;
            SaveDoing(ActivityWords.Token(Leisure.TendFire), "");
            Log.Info(string.Format("{0} goes to feed a fire: {1} {2} from {3}", _citizen.CitizenName, want, item, chestId));
        }

        private void TickTend(float now)
        {
            if (_tendFire == null || !_tendFire.Valid) { _chooseAt = now; return; }
            if (_arrived) { _ai.Idle(); return; }
            // The claim is renewed every tick while on the way.
            FreeTimeClaims.TryClaim(_tendFire.Id, _tendFire.Position, _citizen.Id);

            if (!_fuelTaken)
            {
                var chest = ColonyBuilding.FindById(_fuelChest);
                if (chest == null || chest.Storage == null) { _chooseAt = now; return; }
                if (!_ai.GoTo(chest.transform.position, 2.5f)) return;
                _ai.Idle();
                // The chests keep ten of the fuel; only what is above that is taken.
                int left = InChests(_fuelItem);
                foreach (var store in chest.Stores)
                    while (_fuel.Count(_fuelItem) < _fuelWant && left > 10 && store.TryTakeItem(_fuelItem, _fuel, false, false, false)) left--;
                _citizen.SaveCarry();
                // Nothing taken blocks the fire for 20 s, so the next choice does not pick it
                // straight away.
                if (_fuel.Count(_fuelItem) == 0) { _busyFires.Add(_tendFire.Id, now); _chooseAt = now; return; }
                _fuelTaken = true;
                // The walk from store to fire gets a fresh ReachSeconds.
                _startedAt = now;
            }
            else
            {
                Vector3 fireAt = _tendFire.Position;
                if (!_ai.GoTo(fireAt, 2f)) return;
                _ai.Idle();
                _ai.Face(fireAt);
                var view = _tendFire.Fire.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    float burning = view.GetZDO().GetFloat(ZDOVars.s_fuel);
                    // Never more than the fire still has room for.
                    int amount = Mathf.Min(_fuel.Count(_fuelItem), Mathf.FloorToInt(_tendFire.Fire.m_maxFuel - burning));
                    if (amount > 0)
                    {
                        view.InvokeRPC("RPC_AddFuelAmount", (float)amount);
                        _fuel.Remove(_fuelItem, amount);
                        _citizen.SaveCarry();
                        FiresFed++;
                        Log.Info(string.Format("{0} put {1} {2} in the fire at ({3:0}, {4:0}).", _citizen.CitizenName, amount, _fuelItem, fireAt.x, fireAt.z));
                    }
                }
                // After feeding, the settler stands 3 s and then chooses again, whether or not any
                // fuel went in.
                _arrived = true;
                _arrivedAt = now;
                _doUntil = now + 3f;
                _chooseAt = now + 3f;
            }
        }

        private void StopTending()
        {
            if (_tendFire != null) FreeTimeClaims.Release(_tendFire.Id, _citizen.Id);
            _tendFire = null;
            ReturnInHand();
        }

        // ---- carrying and stocking (Leisure.CarryStock) --------------------

        private static string ItemToken(string item)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Falls back to the raw item name when the prefab or its ItemDrop cannot be found.
            return drop != null ? drop.m_itemData.m_shared.m_name : item;
        }
        private void SaveCarrying(int amount)
        {
            var to = ColonyBuilding.FindById(_run.To);
            string words = amount + " " + ItemToken(_run.Item);
            // The store they are going to is named by its building type.
            SaveDoing(ActivityWords.Token(Leisure.CarryStock), words, to != null && to.Type != null ? to.Type.NameToken : "");
        }

        /// <summary>A run from a store with spare to a store of the colony that is short, as StockRuns.Choose
        /// picks it from every building's shortages and spares; nothing when no store is short.</summary>
        private StockRun StockToCarry(float now)
        {
            if (!ColonyConfig.CarryToStock.Value) return null;
            string colony = _citizen.ColonyId;
            // CourierRules decides, from whether a courier exists, whether free-time carrying
            // happens at all.
            if (!CourierRules.FreeTimeCarries(HasCourier(colony))) return null;
            var needs = new List<StockNeed>();
            var sources = new List<StockSource>();
            // The main store of each building, to ask whether it takes an item.
            var chests = new Dictionary<string, StorageModule>();
            foreach (var building in ColonyBuilding.All)
            {
                // Only buildings with a main store, a stock list and an Id count; the Id is used
                // as a key for chests and claims.
                if (building == null || !building.IsValid || building.ColonyId != colony || building.Storage == null || building.Stock == null || building.Id.Length == 0) continue;
                chests[building.Id] = building.Storage;
                GroundPoint at = Ground(building.transform.position);
                var spares = building.Storage.Contents();
                StockList list = building.Stock.List;
                var working = building.Storage.Working;
                var ordered = building.Storage.Ordered;
                foreach (var item in StockRules.Short(spares, list, StorageModule.IsFood))
                    if ((item.Item == "*food" || StorageModule.Carried(item.Item)) && !_skippedRuns.IsBlocked(StockRuns.ClaimKey(building.Id, item.Item), now))
                        needs.Add(new StockNeed { BuildingId = building.Id, At = at, Item = item.Item, Missing = item.Amount });
                // What the main store can spare over its own list, plus everything carriable in the other stores.
                var carried = new Dictionary<string, int>();
                foreach (var item in spares)
                {
                    if (!StorageModule.Carried(item.Key)) continue;
                    int spare = StockRules.Spare(spares, list, item.Key, StorageModule.IsFood, false, working, ordered);
                    if (spare > 0) carried[item.Key] = spare;
                }
                foreach (var store in building.Stores)
                {
                    if (store == building.Storage) continue;
                    foreach (var item in store.Contents())
                        if (StorageModule.Carried(item.Key))
                            carried[item.Key] = (carried.TryGetValue(item.Key, out int n) ? n : 0) + item.Value;
                }
                foreach (var item in carried)
                    sources.Add(new StockSource { BuildingId = building.Id, At = at, Item = item.Key, Spare = item.Value });
            }
            if (needs.Count == 0) return null;   // every store is full - nothing to stock with
            // Cheap food first when a store has to choose between them.
            sources = sources.OrderBy(s => StorageModule.IsFood(s.Item) ? FoodItems.Value(s.Item) : 0f).ToList();
            Vector3 me = _citizen.transform.position;
            return StockRuns.Choose(needs, sources, Ground(me), key => FreeTimeClaims.TakenByOther(key, me, _citizen.Id), StorageModule.IsFood,
                (building, item) => chests.TryGetValue(building, out var store) && store.CanTake(item));
        }

        /// <summary>Somebody works at one of the colony's storehouses, or is assigned to one.</summary>
        internal static bool HasCourier(string colony)
        {
            if (string.IsNullOrEmpty(colony)) return false;
            foreach (var building in ColonyBuilding.All)
            {
                if (building == null || !building.IsValid || !building.IsStorehouse || building.ColonyId != colony) continue;
                var module = building.GetComponent<WorkerModule>();
                if (module != null && module.Workers(out var occupying, out var pending) && occupying.Count + pending.Count > 0) return true;
            }
            return false;
        }

        private void StartCarrying(StockRun run)
        {
            _run = run;
            // The claim key is the target building and the need, so two settlers do not fill the
            // same shortage.
            _runKey = StockRuns.ClaimKey(run.To, run.Need);
            _stockTaken = false;
            FreeTimeClaims.TryClaim(_runKey, _citizen.transform.position, _citizen.Id);
            _chooseAt = Time.time + 90f;   // walking and carrying has its own clock
            SaveCarrying(run.Amount);
            Log.Info(string.Format("{0} goes to carry {1} {2} from {3} to {4} (it keeps {5})",
                _citizen.CitizenName, run.Amount, run.Item, run.From, run.To, run.Need));
        }

        private void TickCarry(float now)
        {
            if (_run == null) { _chooseAt = now; return; }
            if (_arrived) { _ai.Idle(); return; }
            FreeTimeClaims.TryClaim(_runKey, _citizen.transform.position, _citizen.Id);

            if (!_stockTaken)
            {
                var from = ColonyBuilding.FindById(_run.From);
                if (from == null || from.Storage == null) { _chooseAt = now; return; }
                if (!_ai.GoTo(from.transform.position, 2.5f)) return;
                _ai.Idle();
                _ai.Face(from.transform.position);
                bool busy = false;
                foreach (var store in from.Stores)
                {
                    if (_stock.Count(_run.Item) >= _run.Amount) break;
                    if (store.Spare(_run.Item) <= 0) continue;
                    // A store someone else holds is skipped and marked busy; other stores can
                    // still give.
                    if (store.Claim() != StorageModule.ClaimResult.Granted) { busy = true; continue; }
                    while (_stock.Count(_run.Item) < _run.Amount && store.TryTakeItem(_run.Item, _stock, false, false, false)) { }
                }
                // A store is in use by somebody else and nothing was taken yet: wait for it.
                if (busy && _stock.Count(_run.Item) == 0) return;
                _citizen.SaveCarry();
                if (_stock.Count(_run.Item) == 0)
                {
                    _skippedRuns.Add(_runKey, now); _chooseAt = now; return;
                }
                _stockTaken = true;
                _startedAt = now;   // the walk to the store is its own budget
                SaveCarrying(_stock.Count(_run.Item));
                return;
            }

            var to = ColonyBuilding.FindById(_run.To);
            if (to == null || to.Storage == null) { _chooseAt = now; return; }
            if (!_ai.GoTo(to.transform.position, 2.5f)) return;
            _ai.Idle();
            _ai.Face(to.transform.position);
            int before = _stock.Count(_run.Item);
            // A busy store makes the settler try again next tick, still holding the goods.
            if (to.Storage.TryDeposit(_stock) == StorageModule.DepositResult.Busy) return;   // in use - try again
            int kept = before - _stock.Count(_run.Item);
            _citizen.SaveCarry();   // what went in goes off their hands
            StockCarried += kept;
            // A store that took nothing blocks this run for SkipSeatSeconds.
            if (kept == 0) _skippedRuns.Add(_runKey, now);
            Log.Info(string.Format("{0} brought {1} {2} to {3} (it keeps {4}).", _citizen.CitizenName, kept, _run.Item, _run.To, _run.Need));
            _arrived = true;
            _arrivedAt = now;
            _doUntil = now + 3f;
            _chooseAt = now + 3f;
        }

        private void StopCarrying()
        {
            if (_runKey.Length > 0) FreeTimeClaims.Release(_runKey, _citizen.Id);
            _runKey = ""; _run = null;
            ReturnInHand();
        }

        /// <summary>Whatever is still in a settler's hands when what they were doing ends goes back to their
        /// carry inventory.</summary>
        private void ReturnInHand()
        {
            // Everything in hand goes back to carry, not only the item of the run or the fuel.
            if (_citizen.InHand.Total == 0) return;
            foreach (string name in _citizen.InHand.ItemNames) _citizen.Carry.Add(name, _citizen.InHand.Count(name));
            _citizen.InHand.Clear();
            _citizen.SaveCarry();
        }
    }
}
