/*
 * Runs one settler's free time, frame by frame. Tick picks an activity through Choose and hands
 * each frame to that activity's tick: seat, fire, chat, stroll, sitting down, tending, carrying or
 * pastime. TickEvening replaces all of this with the evening gathering. An instance joins the
 * static s_active list on its first tick, and chats, parties and crowd checks find other settlers
 * there; partners and party members write straight into each other's fields. Shared places are
 * held by FreeTimeClaims ids, which each activity takes on start, renews while under way and gives
 * back in StopActivity, and StopActivity runs before every new choice. What the settler is doing
 * is written to its ZDO through SaveDoing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.AI
{
    /// <summary>
    /// What a settler does in their free time: a seat, a fire, a chat, a stroll, sitting down,
    /// tending a fire, carrying stock or a pastime, and the evening gathering.
    /// </summary>
    internal sealed class FreeTimeRoutine
    {
        /// <summary>
        /// How long a settler may walk to a chosen place before TooLongOnTheWay gives it up and
        /// blocks it; StartChat also adds it to a chat's end time as the time allowed to walk to
        /// the meeting.
        /// </summary>
        private const float ReachSeconds = 30f;
        /// <summary>
        /// How long a seat stays passed over; ForceSeatForTest uses it when it replaces the seat
        /// blacklist.
        /// </summary>
        private const double SkipSeatSeconds = 300d;

        /// <summary>
        /// The settler's mover, its record and its pose component, fixed at construction; the ticks
        /// call all three every frame.
        /// </summary>
        private readonly CitizenAI _ai;
        private readonly Citizen _citizen;
        private readonly SettlerPose _pose;
        /// <summary>
        /// Every routine ticked and not yet ended, across all colonies; users filter by ColonyId,
        /// and FindPartners drops entries whose citizen is gone.
        /// </summary>
        private static readonly List<FreeTimeRoutine> s_active = new List<FreeTimeRoutine>();

        public FreeTimeRoutine(CitizenAI ai, Citizen citizen)
        {
            _ai = ai;
            _citizen = citizen;
            // Fetched once; the seat, fire, chat and pastime ticks all drive the pose through this
            // reference.
            _pose = citizen.GetComponent<SettlerPose>();
        }

        public bool Active { get; private set; }
        /// <summary>
        /// The current activity; Leisure.None between activities, which makes Tick choose again.
        /// </summary>
        public Leisure Doing { get { return _doing; } }

        /// <summary>
        /// The chat partner's citizen, or null when this routine is not linked to a partner.
        /// </summary>
        public Citizen Partner
        {
            get { return (_partner == null ? null : _partner._citizen); }
        }

        public bool Arrived { get { return _arrived; } }

        /// <summary>
        /// How many routines are registered in s_active right now.
        /// </summary>
        internal static int ActiveCount { get { return s_active.Count; } }

        /// <summary>
        /// Each read asks ColonyRandom.For for a generator keyed on "pastime" and the settler's
        /// name, and callers take one draw per read.
        /// </summary>
        private System.Random Rng
        {
            get { return ColonyRandom.For("pastime", _citizen.CitizenName); }
        }

        private Leisure _doing;
        /// <summary>
        /// When Tick next calls Choose; setting it to now, or to 0, makes the next allowed Tick
        /// choose.
        /// </summary>
        private float _chooseAt;
        /// <summary>
        /// Not readonly, because ForceSeatForTest swaps in a new blacklist to clear every earlier
        /// seat skip.
        /// </summary>
        private TargetBlacklist _skippedSeats = new TargetBlacklist(SkipSeatSeconds);
        private readonly TargetBlacklist _skippedFires = new TargetBlacklist(300d);
        /// <summary>
        /// The seat left last; Choose ranks it behind all others so a settler moves on to another
        /// seat when there is one.
        /// </summary>
        private string _lastSeatId = "";
        // Negative, not zero, so a seat chosen in the first second is not taken for the one chosen before.
        private float _choseAt = -1000f;
        /// <summary>
        /// How far from the seat point sitting may start, written by SeatApproach; the 1.3 default
        /// matches CanSitFrom's plain reach.
        /// </summary>
        private float _seatReach = 1.3f;
        /// <summary>
        /// The last string written to the ZDO, so SaveDoing writes only changes; ResetForNewOwner
        /// sets it to null so the next save always writes.
        /// </summary>
        private string _savedDoing = "";
        /// <summary>
        /// LastStepsToSeat's clock: when the straight last steps began (-1 while not stepping), the
        /// closest distance reached so far, and when that distance last shrank by more than 0.1 m.
        /// </summary>
        private float _stepsSince = -1f;
        private float _stepsClosest;
        private float _stepsCloserAt;
        /// <summary>
        /// The seat id and reason last logged by SeatGivenUp, so the same give-up is logged once
        /// however many frames repeat it.
        /// </summary>
        private string _seatGivenUp = "";
        /// <summary>
        /// When the last steps onto a fire spot began, -1 before they begin; _fireStepStraight
        /// records whether the last step went straight out from the fire, for the log.
        /// </summary>
        private float _fireStepSince = -1f;
        private bool _fireStepStraight;
        /// <summary>
        /// When the last steps onto a chat spot began, -1 before they begin.
        /// </summary>
        private float _chatStepSince = -1f;
        /// <summary>
        /// Chairs that choices, chat meetings and pastime spots keep away from while the set is not
        /// null.
        /// </summary>
        internal static HashSet<Chair> SeatsHeldForTest;
        /// <summary>
        /// The key of the toast whose cups _cupsDone counts; a new key starts the count over.
        /// </summary>
        private string _cupsFor = "";
        /// <summary>
        /// When the evening place was last chosen; negative infinity makes the next TickEvening
        /// choose at once and marks that choice as the first.
        /// </summary>
        private float _eveningPlaceAt = float.NegativeInfinity;
        // Tending a fire: the fuel they carried from the chest and the chest it came from.
        private string _fuelItem = "";
        private string _fuelChest = "";
        /// <summary>Fires that could not be fed a moment ago, passed over for a short while.</summary>
        private readonly TargetBlacklist _busyFires = new TargetBlacklist(20d);
        /// <summary>
        /// The reach clocks _ai.Reach keeps for walks to a chest: one for a tending errand, one for
        /// both legs of a stock run.
        /// </summary>
        private readonly ReachClock _fuelClock = new ReachClock();
        private readonly ReachClock _stockClock = new ReachClock();
        /// <summary>
        /// The reach for sitting on a board game's chair, written by SeatApproach through
        /// SitAtGame.
        /// </summary>
        private float _gameSeatReach = 1.3f;
        /// <summary>
        /// The claim id of the pastime spot or tame animal, empty when none; StopPastime releases
        /// it.
        /// </summary>
        private string _spotId = "";
        /// <summary>
        /// The animator flag that draws the bow and the bow's attack animation, both filled by
        /// ShowBow and read by TickArchery.
        /// </summary>
        private string _drawState = "";
        private string _shot = "";
        /// <summary>
        /// Pastime pieces passed over for 300 s after a settler failed to reach them in time.
        /// </summary>
        private readonly TargetBlacklist _skippedProps = new TargetBlacklist(300d);
        /// <summary>
        /// The claim key of the current stock run, empty when not carrying; StopCarrying tests its
        /// length.
        /// </summary>
        private string _runKey = "";
        /// <summary>
        /// Stock runs passed over for 300 s, keyed by StockRuns.ClaimKey of building and item.
        /// </summary>
        private readonly TargetBlacklist _skippedRuns = new TargetBlacklist(300d);

        // ----- Chat -----

        internal void ChatWithForTest(FreeTimeRoutine partner)
        {
            // Does nothing unless both routines are active and distinct; this one stops its own
            // activity first, and StartChat stops the partner's only once a meeting is found.
            if (!Active || partner == null || !partner.Active || partner == this) return;
            StopActivity();
            // On failure this settler is left with Leisure.None, so the next allowed Tick chooses
            // something else.
            if (!StartChat(partner, Time.time))
                Log.Info(_citizen.CitizenName + " won't chat with " + partner._citizen.CitizenName
                         + ": a wall, a door, a fire or no room to stand wherever they'd meet");
        }

        internal void EndChatForTest()
        {
            // Has no effect while an exchange is being held to its end; _doUntil is moved only
            // once the chat's clock has started, which TickChat marks by replacing float.MaxValue.
            if (_doing != Leisure.Chat || _chatHeldUntil > 0f) return;
            _chooseAt = 0f;
            if (_doUntil != float.MaxValue) _doUntil = 0f;
        }

        private Leisure _forcedForTest = Leisure.None;

        internal void ForceForTest(Leisure leisure)
        {
            // Zeroing _chooseAt makes Choose run on the next Tick that MayChooseAgain allows;
            // Choose honours the request once and then clears it.
            _forcedForTest = leisure;
            _chooseAt = 0f;
        }

        private Chair _forcedSeatForTest;

        internal void ForceSeatForTest(Chair chair)
        {
            // Replaces the seat blacklist so an earlier give-up cannot keep the forced chair out
            // of the seat list.
            _forcedSeatForTest = chair;
            _skippedSeats = new TargetBlacklist(SkipSeatSeconds);
            ForceForTest(Leisure.Seat);
        }

        internal void ClearSeatForTest() { _forcedSeatForTest = null; }

        /// <summary>
        /// When the current activity or its current leg began; TooLongOnTheWay measures from it,
        /// and tending, carrying and the evening restart it when a new walk begins.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// When the stay at the place ends; float.MaxValue while walking, which TickChat reads as
        /// "clock not started".
        /// </summary>
        private float _doUntil;
        private bool _arrived;
        private float _arrivedAt;
        private SeatPlace _seat;
        private FirePlace _fire;
        /// <summary>
        /// Where the settler walks to for the current activity: a seat's approach, a fire spot, a
        /// meeting point, a stroll point or a pastime spot.
        /// </summary>
        private Vector3 _spot;
        private FreeTimeRoutine _partner;
        /// <summary>
        /// Whose turn it is to gesture in a chat; StartChat and each gesture keep the two partners'
        /// values opposite.
        /// </summary>
        private bool _myTurn;
        private float _nextGestureAt;
        /// <summary>
        /// The point last passed to Tick; seats within 15 m and fires within 18 m of it are
        /// considered, and strolls scatter within 15 m of it.
        /// </summary>
        private Vector3 _anchor;

        /// <summary>
        /// When TickSeat next checks whether the seat was taken; the check runs once a second.
        /// </summary>
        private float _seatCheckAt;
        /// <summary>
        /// The largest height difference between a stand spot and its anchor, also the vertical
        /// reach of Near and NearFire.
        /// </summary>
        internal const float RingHeight = 1.5f;
        /// <summary>
        /// The LookFrom value passed to StandAsk for fire spots; StorySpots passes 1000 instead.
        /// </summary>
        private const int FireLookFrom = 2;
        /// <summary>
        /// The gap kept between a spot round a fire or the evening ring and any door.
        /// </summary>
        internal const float AtFireDoorGap = 2f;
        /// <summary>
        /// Layer mask for the chat wall test, looked up on first use; 0 means not yet looked up.
        /// </summary>
        private static int s_chatWallMask;
        /// <summary>
        /// The chat's length, shared by both partners and turned into _doUntil once both have
        /// arrived.
        /// </summary>
        private float _chatLength;
        /// <summary>
        /// The end of an exchange the chat is held for; 0 while no hold has been made in this chat.
        /// </summary>
        private float _chatHeldUntil;
        /// <summary>
        /// Layer mask for SpotKind's capsule test, looked up on first use.
        /// </summary>
        private static int s_spotMask;
        /// <summary>
        /// The gap strolls keep from doors, and the distance StepClearOfDoor tries to step away
        /// from one.
        /// </summary>
        private const float StrollDoorClearance = 3f;
        private static int s_roofMask;
        /// <summary>
        /// The height off allowed between a stroll spot and the settler.
        /// </summary>
        private const float StrollHeightOff = 50f;
        /// <summary>
        /// Counts non-cheer cups raised by a toast's raiser.
        /// </summary>
        internal static int CupsForTest;
        /// <summary>
        /// A bit set of cups already gestured for _cupsFor: victory toasts use 1, 2 and 4 for the
        /// first cup, the second and the cheer, Yule toasts use 1 &lt;&lt; number.
        /// </summary>
        private int _cupsDone;
        /// <summary>
        /// True while standing for a toast; once the cup moment passes, RaiseCups sits the settler
        /// on their seat again.
        /// </summary>
        private bool _stoodForCups;
        /// <summary>
        /// How often ChooseEveningPlace reruns, how often MarkEvening runs, and the shortest gap
        /// between evening gestures.
        /// </summary>
        private const float EveningPlaceSeconds = 10f;
        /// <summary>
        /// After this many seconds without arriving, TickEvening counts the settler as arrived
        /// where they stand and drops any seat.
        /// </summary>
        private const float EveningReachSeconds = 40f;
        /// <summary>
        /// The middle the evening ring is built round and every settler there faces: the feast
        /// table's floor, a fire, or the hall.
        /// </summary>
        private Vector3 _eveningCentre;
        private bool _eveningAtFire;
        // The Mead Hall's table, when the evening has chosen it, and the reach it is taken in.
        private bool _eveningSits;
        private Feast _feast;
        private float _feastReach;
        /// <summary>
        /// When TakeServing next looks at the table: a second later normally, four seconds later
        /// after asking the owner.
        /// </summary>
        private float _servingAt;
        /// <summary>
        /// How far beyond the ring's inner radius a settler may stand and still take a serving.
        /// </summary>
        private const float ServingBeyondRing = 2f;
        /// <summary>
        /// When MarkEvening next runs.
        /// </summary>
        private float _eveningMarkAt;
        /// <summary>
        /// How long to wait after asking the table's owner for a serving before trying again.
        /// </summary>
        private const float ServingAskSeconds = 4f;

        private const int IndoorRayMargin = 1;
        /// <summary>
        /// The fire being fed; _fuelWant is how many fuel items to take for it, and _fuelTaken
        /// tells the chest leg from the fire leg.
        /// </summary>
        private FirePlace _tendFire;
        private int _fuelWant;
        private bool _fuelTaken;

        /// <summary>How near somebody must be to count as standing on a spot.</summary>
        private const float OnSpot = 0.6f;
        /// <summary>How far from others a settler wants their own room.</summary>
        private const float OwnRoom = 1.2f;
        /// <summary>
        /// PetLost: past this distance from the animal, petting turns back into walking;
        /// PetSpotWithin: how near the aimed spot counts as arrived.
        /// </summary>
        private const float PetLost = 3f;
        private const float PetSpotWithin = 0.6f;
        /// <summary>The Story: a fire in the middle, places in a ring round it.</summary>
        private const float StoryRing = 2.5f;
        /// <summary>
        /// How long the bow stays drawn before the shot gesture.
        /// </summary>
        private const float DrawSeconds = 1.2f;
        /// <summary>
        /// How long the end of a board game or spar lasts; also the padding on _chooseAt after a
        /// pastime's time.
        /// </summary>
        private const float EndingSeconds = 3f;
        /// <summary>The longest one pastime runs on.</summary>
        private const float PastimeCap = 160f;

        /// <summary>
        /// A counter that makes every party id unique within the run.
        /// </summary>
        private static int s_parties;
        /// <summary>
        /// The pastime under way, and a pastime requested by ForceForTest(Pastime) for the next
        /// choice.
        /// </summary>
        private Pastime _pastime = Pastime.None;
        private Pastime _forcedPastime = Pastime.None;
        /// <summary>
        /// The piece the pastime is played at; _storyFire holds the fire for a story, _gameSeat the
        /// chair for a board game.
        /// </summary>
        private PropPlace _prop;
        private FirePlace _storyFire;
        private SeatPlace _gameSeat;
        /// <summary>
        /// The index of the prop spot held, which the pole dance moves on from.
        /// </summary>
        private int _spotIndex;
        /// <summary>
        /// The shared party object; every member holds the same instance, and the leader makes it.
        /// </summary>
        private Party _party;
        /// <summary>
        /// When TickPastime next checks whether the pastime is over and renews its claims; once a
        /// second.
        /// </summary>
        private float _pastimeCheckAt;
        /// <summary>
        /// When the next loop of the pastime's action is due; for Admire, 0 after the single
        /// gesture.
        /// </summary>
        private float _nextLoopAt;
        /// <summary>
        /// Where the settler stood on arrival; blows step back to it after a swing moves them.
        /// </summary>
        private Vector3 _stoodAt;
        /// <summary>
        /// When stepping back began, 0 while not stepping.
        /// </summary>
        private float _backSince;
        /// <summary>
        /// When the last steps onto a pastime spot began; 0 or less while not stepping.
        /// </summary>
        private float _lastStepSince;
        /// <summary>
        /// How many stretch gestures have been made, which alternates flex and bow.
        /// </summary>
        private int _loops;
        /// <summary>
        /// When the drawn bow is released, 0 while not drawing.
        /// </summary>
        private float _drawUntil;
        /// <summary>
        /// When TameSpot is next asked for a new spot by the moving animal.
        /// </summary>
        private float _petAimAt;
        /// <summary>
        /// True once the pastime's clock has started; StopPastime records the pastime on the
        /// citizen only then.
        /// </summary>
        private bool _pastimeBegun;
        /// <summary>
        /// True after StartEnding; TickPastime then only runs TickEnding.
        /// </summary>
        private bool _ending;
        private float _endGestureAt;
        /// <summary>
        /// True while a pole dancer walks to the next spot round the pole.
        /// </summary>
        private bool _stepping;
        /// <summary>
        /// Whether the practice bow is shown, and whether ShowBow hid the hand items, which decides
        /// how PutBowAway restores them.
        /// </summary>
        private bool _bowOut;
        private bool _handsHiddenForBow;
        /// <summary>
        /// When set, every evening gesture turn at a fire becomes a dance instead of one in three.
        /// </summary>
        internal static bool EveningDanceForTest;
        /// <summary>
        /// Layer mask for RoofOver, looked up on first use.
        /// </summary>
        private static int s_roofOverMask;
        /// <summary>
        /// Spar turn length: the swinger waits two turns, the other one turn.
        /// </summary>
        private const float SparTurnSeconds = 2.2f;
        /// <summary>
        /// How far apart two sparring settlers stand.
        /// </summary>
        private const float SparGap = 1.6f;
        /// <summary>
        /// When the evening dance ends, 0 while not dancing.
        /// </summary>
        private float _danceUntil;
        /// <summary>
        /// The stock run under way, and whether its items were taken from the source chest yet.
        /// </summary>
        private StockRun _run;
        private bool _stockTaken;

        private static readonly string[] TalkGestures =
            { "emote_point", "emote_shrug", "emote_laugh", "emote_thumbsup", "emote_comehere",
              "emote_nonono", "emote_cheer" };
        /// <summary>
        /// Angles in degrees tried round the direction from the fire to the settler, alternating
        /// sides and widening until directly opposite.
        /// </summary>
        private static readonly float[] s_fireTurns =
            { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 140f, -140f, 180f };
        /// <summary>
        /// A scratch list shared by TooNearAFire and FireRoom and cleared at the start of each
        /// call.
        /// </summary>
        private static readonly List<Piece> s_firesNear = new List<Piece>();
        /// <summary>
        /// Room for 16 overlaps in SpotKind; OverlapCapsuleNonAlloc reports at most this many.
        /// </summary>
        private static readonly Collider[] s_spotHits = new Collider[16];
        /// <summary>
        /// Remembers who greeted which player on which day, across all settlers.
        /// </summary>
        private static readonly GreetMemory s_greeted = new GreetMemory();
        private static readonly string[] EveningGestures = { "emote_toast", "emote_laugh", "emote_cheer" };
        /// <summary>
        /// The evening ring per colony, reused by RingFor while the centre, count and inner radius
        /// hold and it is under two minutes old.
        /// </summary>
        private static readonly Dictionary<string, EveningRing> s_rings = new Dictionary<string, EveningRing>();
        private static readonly string[] BoardGestures = { "emote_point", "emote_laugh", "emote_shrug" };
        private static readonly string[] ToastGestures = { "emote_toast", "emote_laugh", "emote_cheer" };
        private static readonly string[] TellerGestures = { "emote_point", "emote_flex", "emote_roar" };
        private static readonly string[] ListenerGestures = { "emote_laugh", "emote_cheer" };
        /// <summary>
        /// The game's private Humanoid methods, found by reflection; callers invoke them with ?. or
        /// test for null.
        /// </summary>
        private static readonly MethodInfo s_setupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
        private static readonly MethodInfo s_showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        /// <summary>
        /// A reader for the game's running attack field, or null when AttackRef could not make one.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> s_currentAttack = AttackRef();
        /// <summary>
        /// The item hash the practice bow is shown under, also compared against the ZDO's left
        /// item.
        /// </summary>
        private static readonly int BowHash = "Bow".GetStableHashCode();

        // ----- Ticking and choosing -----

        public void Tick(Vector3 anchor)
        {
            float now = Time.time;
            // The first Tick registers the routine and asks for a choice at once.
            if (!Active)
            {
                Active = true;
                s_active.Add(this);
                _chooseAt = now;
            }
            // Moving the anchor more than 15 m forces a new choice, because places were picked
            // round the old one; otherwise, at the end of a chat, HoldForExchange may push the end
            // out to finish an exchange.
            if (Utils.DistanceXZ(anchor, _anchor) > 15f) _chooseAt = now;
            else if (_doing == Leisure.Chat && now >= _chooseAt) HoldForExchange(now);
            _anchor = anchor;
            // Choices are gated by FreeTimeRules.MayChooseAgain on the seconds since the last
            // choice; the flag is true only while a forced seat is being used.
            if (FreeTimeRules.MayChooseAgain(now - _choseAt, _forcedSeatForTest != null && _doing == Leisure.Seat))
            {
                // Chooses when idle, when the stay is over, or when the walk there took too long.
                if (_doing == Leisure.None || now >= _chooseAt || TooLongOnTheWay(now)) Choose(now);
            }
            // Only a settler who has arrived and holds no pose turns to a player; chats and
            // pastimes face their own targets.
            if (_arrived && _doing != Leisure.Chat && _doing != Leisure.Pastime
                && _pose.Current == SettlerPose.Kind.None)
                LookAtPlayerNear();
            // Leisure.Evening is driven by TickEvening, so while it lasts a call to Tick falls to
            // the default and only idles.
            switch (_doing)
            {
                case Leisure.Seat: TickSeat(now); return;
                case Leisure.Fire: TickFire(now); return;
                case Leisure.Chat: TickChat(now); return;
                case Leisure.Stroll: TickStroll(now); return;
                case Leisure.SitDown: TickSitDown(now); return;
                case Leisure.TendFire: TickTend(now); return;
                case Leisure.CarryStock: TickCarry(now); return;
                case Leisure.Pastime: TickPastime(now); return;
                default: _ai.Idle(); return;
            }
        }

        /// <summary>
        /// Clears the routine for a new owner: it leaves s_active, drops the seat, fire, partner
        /// and pastime references, ends any evening dance, and takes away a shown bow the ZDO still
        /// carries.
        /// </summary>
        internal void ResetForNewOwner()
        {
            if (Active)
            {
                Active = false;
                s_active.Remove(this);
            }
            _partner = null;
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            _fire = null;
            ClearPastime();
            _danceUntil = 0f;
            PutAwayLeftoverBow();
            _doing = Leisure.None;
            // Null differs from every string Encode returns, so the empty doing below is written.
            _savedDoing = null;
            SaveDoing("", "", "");
        }

        /// <summary>
        /// Leaves s_active, stops the activity, which releases its claims and returns carried
        /// items, and writes an empty doing.
        /// </summary>
        public void End()
        {
            if (!Active) return;
            Active = false;
            s_active.Remove(this);
            StopActivity();
            SaveDoing("", "", "");
        }

        /// <summary>
        /// True once the walk to the place has lasted over 30 s without arriving; for example,
        /// started at 100 and now 131 gives true. Every place in use is then blocked for its
        /// blacklist time so the next choice avoids it.
        /// </summary>
        private bool TooLongOnTheWay(float now)
        {
            if (_arrived || _doing == Leisure.None || now - _startedAt <= ReachSeconds) return false;
            Log.Info(string.Format("{0}'s free time: couldn't get to their {1} within {2:0} s; they pick something else",
                                   _citizen.CitizenName, _doing, ReachSeconds));
            if (_seat != null) _skippedSeats.Add(_seat.Id, now);
            if (_fire != null) _skippedFires.Add(_fire.Id, now);
            if (_tendFire != null) _skippedFires.Add(_tendFire.Id, now);
            if (_run != null) _skippedRuns.Add(_runKey, now);
            SkipPastimePlace(now);
            return true;
        }

        private void Choose(float now)
        {
            // Recorded before anything else, so MayChooseAgain measures from this choice.
            _choseAt = now;
            // Frees the previous activity's claims and pose before places are filtered, so this
            // settler's own old claims do not count against them.
            StopActivity();
            string colony = _citizen.ColonyId;
            Vector3 me = _citizen.transform.position;
            // In rain only roofed seats and fires qualify.
            bool wet = EnvMan.IsWet();
            // A seat qualifies when it is within 15 m of the anchor, roofed in rain, not recently
            // skipped, not claimed by another settler, not taken, and not held aside.
            List<SeatPlace> seats = ColonyPlaces.Seats(colony)
                .Where(s => s.Valid && Utils.DistanceXZ(s.Point, _anchor) <= 15f
                            && (!wet || s.Roofed)
                            && !_skippedSeats.IsBlocked(s.Id, now)
                            && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id)
                            && !ColonyPlaces.Taken(s, _citizen)
                            && (SeatsHeldForTest == null || !SeatsHeldForTest.Contains(s.Chair)))
                .ToList();
            // Only burning fires that do not cook count, within 18 m of the anchor.
            List<FirePlace> fires = ColonyPlaces.Fires(colony)
                .Where(f => f.Valid && f.Burning && !f.Cooks && Utils.DistanceXZ(f.Position, _anchor) <= 18f
                            && (!wet || f.Roofed)
                            && !_skippedFires.IsBlocked(f.Id, now))
                .ToList();
            // The forced chair joins the list even when the filter dropped it for a claim, a skip,
            // distance or rain, as long as it is valid.
            Chair forcedSeat = _forcedSeatForTest;
            if (forcedSeat != null)
            {
                SeatPlace forced = ColonyPlaces.Seats(colony).FirstOrDefault(s => s.Valid && s.Chair == forcedSeat);
                if (forced != null)
                {
                    if (!seats.Contains(forced)) seats.Add(forced);
                    _forcedForTest = Leisure.Seat;
                }
            }
            List<FreeTimeRoutine> partners = FindPartners(me);
            FreeTimeRoutine partner = partners.FirstOrDefault();
            // True only when no valid seat lies within 15 m and no burning, non-cooking fire
            // within 18 m, whatever rain, skips or claims say; it only decides the tip.
            bool nothingNear = !ColonyPlaces.Seats(colony).Any(s => s.Valid && Utils.DistanceXZ(s.Point, _anchor) <= 15f)
                               && !ColonyPlaces.Fires(colony).Any(f => f.Valid && f.Burning && !f.Cooks
                                                                       && Utils.DistanceXZ(f.Position, _anchor) <= 18f);
            if (TipRules.FreeTimeTip(nothingNear, ColonyPlaces.Fires(colony).Any(f => f.Valid)))
                HuginTips.ShowNear(_anchor, "vc_tip_freetime");
            string fuelItem, fuelChest;
            int fuelWant;
            // A fire that wants feeding and a chest to feed it from, or null; chosen before the
            // pick so its chance shows in the choices.
            FirePlace tend = FireToTend(now, out fuelItem, out fuelWant, out fuelChest);
            StockRun run = StockToCarry(now);
            var choices = new LeisureChoices(seats.Count > 0, fires.Count > 0, partner != null, wet, tend != null, run != null);
            var props = new List<PropPlace>();
            // Also fills props with the pastime pieces that have room now, which StartPastime
            // picks from.
            PastimeChoices pastimes = PastimesAtHand(colony, wet, fires, partner != null, now, props);
            Pastime pastime = Pastime.None;
            Leisure chosen;
            // A forced pastime wins when pastimes are switched on and it has weight now, then a
            // forced leisure with weight; otherwise PickFreeTime weighs the choices with one
            // random draw and the settler's trait.
            if (_forcedPastime != Pastime.None && ColonyConfig.Pastimes.Value
                && PastimeRules.Weight(_forcedPastime, pastimes) > 0)
            {
                chosen = Leisure.Pastime;
                pastime = _forcedPastime;
            }
            else if (_forcedForTest != Leisure.None && FreeTimeRules.Weight(_forcedForTest, choices) > 0)
                chosen = _forcedForTest;
            else
                chosen = PastimeRules.PickFreeTime(choices, pastimes, ColonyConfig.Pastimes.Value, Rng.NextDouble(),
                                                   _citizen.TraitKind, out pastime);
            // With nothing possible the settler strolls.
            if (chosen == Leisure.None) chosen = Leisure.Stroll;
            if (_forcedForTest != Leisure.None && chosen != _forcedForTest)
                Log.Info(string.Format("{0}'s free time: the test asked for {1}, not possible now ({2} seats, {3} fires, partner {4})",
                                       _citizen.CitizenName, _forcedForTest, seats.Count, fires.Count, partner != null)
                         + (_forcedForTest == Leisure.TendFire ? "; the fires: " + WhyNoFireToTend(now) : ""));
            if (_forcedPastime != Pastime.None && pastime != _forcedPastime)
                Log.Info(string.Format("{0}'s free time: the test asked for {1}, not possible now ({2} pieces with room, {3} fires, ",
                                       _citizen.CitizenName, _forcedPastime, props.Count, fires.Count)
                         + string.Format("partner {0}{1})", partner != null, wet ? ", wet" : ""));
            // Forced requests are one-shot: cleared whether or not they were honoured.
            _forcedForTest = Leisure.None;
            _forcedPastime = Pastime.None;
            Begin(chosen, now);
            // Set before the switch on purpose: StartChat, StartTending, StartCarrying and
            // StartPastime overwrite it with their own end, and Arrive later raises it to at least
            // the stay's end.
            _chooseAt = now + FreeTimeRules.ChoiceSeconds(Rng.NextDouble());
            List<string> names = partners.Select(p => p._citizen.CitizenName).ToList();
            if (chosen != Leisure.Pastime)
                Log.Info(string.Format("{0}'s free time: {1} ({2} seats, {3} fires, partners {4}{5})",
                                       _citizen.CitizenName, chosen, seats.Count, fires.Count,
                                       ChatPairing.Names(names), wet ? ", wet" : ""));
            switch (chosen)
            {
                case Leisure.Seat:
                    // Ranks the forced chair first, then any seat but the last one used, then
                    // seats within 6 m of a fire, then the nearest.
                    _seat = seats.OrderBy(s => forcedSeat != null && s.Chair == forcedSeat ? 0 : 1)
                                 .ThenBy(s => s.Id == _lastSeatId ? 1 : 0)
                                 .ThenBy(s => !fires.Any(f => Vector3.Distance(f.Position, s.Point) <= 6f) ? 1 : 0)
                                 .ThenBy(s => Vector3.Distance(s.Point, me))
                                 .First();
                    // The claim result is not needed here: the filter already left out seats
                    // claimed by others.
                    FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                    _spot = SeatApproach(_seat, out _seatReach);
                    SaveDoing(ActivityWords.Token(Leisure.Seat), "", "");
                    return;
                case Leisure.Fire:
                    // The nearest qualifying fire.
                    _fire = fires.OrderBy(f => Vector3.Distance(f.Position, me)).First();
                    _spot = FireSpot(_fire, me);
                    SaveDoing(ActivityWords.Token(Leisure.Fire), "", "");
                    return;
                case Leisure.Chat:
                    // Any stops at the first partner that StartChat can meet; StartChat itself
                    // begins the chat for both.
                    if (partners.Any(p => StartChat(p, now))) return;
                    Log.Info(_citizen.CitizenName + " won't chat with " + ChatPairing.Names(names)
                             + ": a wall, a door, a fire or no room to stand wherever they'd meet");
                    // No meeting with any partner: a stroll instead.
                    Begin(Leisure.Stroll, now);
                    _spot = StrollSpot(me);
                    SaveDoing(ActivityWords.Token(Leisure.Stroll), "", "");
                    return;
                case Leisure.Stroll:
                    _spot = StrollSpot(me);
                    SaveDoing(ActivityWords.Token(Leisure.Stroll), "", "");
                    return;
                case Leisure.SitDown:
                    // Sitting down beside a door, inside a fire's ring or on top of a seat piece
                    // turns into a stroll.
                    if (NearDoor(me, 3f) || NearFire(me) || SettlerPose.SeatPieceUnder(me) != null)
                    {
                        if (SettlerPose.SeatPieceUnder(me) != null)
                            Log.Info(_citizen.CitizenName + "'s free time: won't sit down on a bench's top; a stroll instead");
                        Begin(Leisure.Stroll, now);
                        _spot = StrollSpot(me);
                        SaveDoing(ActivityWords.Token(Leisure.Stroll), "", "");
                        return;
                    }
                    // The settler sits where they stand.
                    _spot = me;
                    SaveDoing(ActivityWords.Token(Leisure.SitDown), "", "");
                    return;
                case Leisure.TendFire:
                    StartTending(tend, fuelItem, fuelWant, fuelChest);
                    return;
                case Leisure.CarryStock:
                    StartCarrying(run);
                    return;
                case Leisure.Pastime:
                    // A pastime that cannot start after all is cleared by StopActivity, then a
                    // stroll starts instead.
                    if (!StartPastime(pastime, now, props, fires, partners))
                    {
                        StopActivity();
                        Begin(Leisure.Stroll, now);
                        _spot = StrollSpot(me);
                        SaveDoing(ActivityWords.Token(Leisure.Stroll), "", "");
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Resets the per-activity clocks but not the places, so callers set _seat, _fire or _spot
        /// after it.
        /// </summary>
        private void Begin(Leisure leisure, float now)
        {
            _doing = leisure;
            _startedAt = now;
            _arrived = false;
            _doUntil = float.MaxValue;
            _stepsSince = -1f;
            _fireStepSince = -1f;
            _chatStepSince = -1f;
        }

        /// <summary>
        /// Order matters: stand up first, then end a pastime, a tending errand and a stock run,
        /// which hand back claims and return carried items, then release the seat.
        /// </summary>
        private void StopActivity()
        {
            _pose?.Stand();
            StopPastime();
            StopTending();
            StopCarrying();
            if (_seat != null)
            {
                FreeTimeClaims.Release(_seat.Id, _citizen.Id);
                // Remembered so the next seat choice ranks this seat last.
                _lastSeatId = _seat.Id;
            }
            _seat = null;
            _fire = null;
            if (_partner != null)
            {
                FreeTimeRoutine partner = _partner;
                _partner = null;
                // The partner is only unlinked and told to choose again if it still points back
                // here; a partner already with someone else is left alone.
                if (partner._partner == this)
                {
                    partner._partner = null;
                    partner._chooseAt = Time.time;
                }
            }
            _doing = Leisure.None;
        }

        // ----- Seat -----

        private void TickSeat(float now)
        {
            // The seat is checked for takers once a second; before arriving any taker counts,
            // after arriving only a player sitting on it.
            bool check = now >= _seatCheckAt;
            if (check) _seatCheckAt = now + 1f;
            if (_seat == null || !_seat.Valid
                || check && (_arrived ? ColonyPlaces.PlayerSitsOn(_seat) : ColonyPlaces.Taken(_seat, _citizen)))
            {
                // The reason only feeds the log; every case ends with a new choice.
                SeatGivenUp(_seat == null || !_seat.Valid
                    ? "gone"
                    : "taken by " + (ColonyPlaces.TakenBy(_seat, _citizen) ?? "a player sitting on it"));
                _chooseAt = now;
                return;
            }
            if (!_arrived)
            {
                Vector3 me = _citizen.transform.position;
                // Whether the settler can already sit from where they stand, which skips the walk.
                bool near = CanSitFrom(_ai, me, _seat, _seatReach);
                // While last steps are not under way, the walk is repeated every frame until GoTo
                // reports done.
                if (!near && _stepsSince < 0f && !_ai.GoTo(_spot, 0.8f)) return;
                _ai.Idle();
                // The walk ended where sitting is impossible, which only happens with a reach
                // beyond 1.3 m: last steps are tried, and if they fail the seat is skipped for 300
                // s.
                if (!near && CantSitFromWalksEnd(_ai, me, _seat, _seatReach))
                {
                    if (LastStepsToSeat(me, now)) return;
                    SeatGivenUp(string.Format("the walk ended where they can't sit from ({0:0.0} m off, {1:0.0} m up)",
                                              Utils.DistanceXZ(me, _seat.Point), me.y - _seat.Point.y));
                    _skippedSeats.Add(_seat.Id, now);
                    _chooseAt = now;
                    return;
                }
                // Another settler may have sat down during the walk.
                string takenBy = ColonyPlaces.TakenBy(_seat, _citizen);
                if (takenBy != null)
                {
                    SeatGivenUp("taken by " + takenBy + " as they came");
                    _chooseAt = now;
                    return;
                }
                // SitOn gets the seat's floor-side spot, or null when FloorSide finds none.
                if (!_pose.SitOn(_seat.Chair, FloorSide(_seat)))
                {
                    SeatGivenUp("the pose wouldn't sit them");
                    _chooseAt = now;
                    return;
                }
                Log.Info(string.Format("{0}'s free time: sits on the seat {1} from ({2:0.0}, {3:0.0}, {4:0.0}), ",
                                       _citizen.CitizenName, _seat.Id, me.x, me.y, me.z)
                         + string.Format("{0:0.0} m from its spot ({1:0.0}, {2:0.0})",
                                         Utils.DistanceXZ(me, _spot), _spot.x, _spot.z));
                Arrive(now, Leisure.Seat);
                return;
            }
            _ai.Idle();
            // Seated until the stay ends, then a new choice.
            if (now >= _doUntil) _chooseAt = now;
        }

        /// <summary>
        /// Logs a give-up once per seat and reason, however many frames repeat it.
        /// </summary>
        private void SeatGivenUp(string why)
        {
            string key = (_seat != null ? _seat.Id : "") + "|" + why;
            if (key == _seatGivenUp) return;
            _seatGivenUp = key;
            Log.Info(_citizen.CitizenName + "'s free time: gave up on the seat " + (_seat != null ? _seat.Id : "?") + ": " + why);
        }

        /// <summary>
        /// Walks straight on to a seat's spot once the path ends short of it. Progress counts only
        /// when the distance shrinks by over 0.1 m: starting 1.5 m off at 10 s, 1.3 m at 11 s
        /// becomes the new closest, but 1.25 m at 11.5 s does not. FreeTimeRules.WalkOnToSeatSpot
        /// then decides from distance, height, a clear line, time since starting and time since the
        /// last progress.
        /// </summary>
        private bool LastStepsToSeat(Vector3 me, float now)
        {
            float off = Utils.DistanceXZ(me, _spot);
            bool first = _stepsSince < 0f;
            if (first)
            {
                _stepsSince = _stepsCloserAt = now;
                _stepsClosest = off;
            }
            else if (off < _stepsClosest - 0.1f)
            {
                _stepsClosest = off;
                _stepsCloserAt = now;
            }
            if (!FreeTimeRules.WalkOnToSeatSpot(off, _spot.y - me.y, _ai.NothingBetween(_spot),
                                                now - _stepsSince, now - _stepsCloserAt))
            {
                // Logged only once stepping had begun; a first refusal passes silently.
                if (!first)
                    Log.Info(string.Format("{0}'s free time: the last steps to their seat ended {1:0.0} m from its spot; they pass it over",
                                           _citizen.CitizenName, off));
                return false;
            }
            if (first)
                Log.Info(string.Format("{0}'s free time: their way ended {1:0.0} m short of their seat's spot; they walk the last steps straight on",
                                       _citizen.CitizenName, off));
            // One step per frame; TickSeat calls this again until the seat is within reach or the
            // rule refuses.
            _ai.StepTowards(_spot);
            return true;
        }

        // ----- Fire -----

        private void TickFire(float now)
        {
            // A fire gone or burnt out ends the stay at once.
            if (_fire == null || !_fire.Valid || !_fire.Burning) { _chooseAt = now; return; }
            if (!_arrived)
            {
                // First the path, then from the first frame GoTo reports done, the last steps with
                // fresh legs.
                if (_fireStepSince < 0f)
                {
                    if (!_ai.GoTo(_spot, 0.8f)) return;
                    _fireStepSince = now;
                    _fireStepStraight = false;
                    _ai.NewLegs();
                }
                Vector3 me = _citizen.transform.position;
                // MoveRules.LastStepDone judges the distance left against the time spent stepping.
                if (!MoveRules.LastStepDone(Utils.DistanceXZ(me, _spot), now - _fireStepSince))
                {
                    // A zero-radius ring at the fire; when the straight line to the spot leads
                    // away from the fire and nothing blocks it, the settler steps straight out.
                    var ring = new FireRing(_fire.Position.x, _fire.Position.z, 0f);
                    if (HutWay.LeadsAwayFrom(CoreVectors.V(me), CoreVectors.V(_spot), ring) && _ai.NothingBetween(_spot))
                    {
                        _fireStepStraight = true;
                        _ai.StepTowards(_spot);
                        return;
                    }
                    // Otherwise the AI's own stepping onto the spot, timed from when the last
                    // steps began.
                    if (!_ai.StepOnto(_spot, now - _fireStepSince)) return;
                }
                _ai.Idle();
                Vector3 at = _citizen.transform.position;
                Log.Info(string.Format("{0}'s free time: by the fire, {1:0.0} m from it ",
                                       _citizen.CitizenName, Utils.DistanceXZ(at, _fire.Position))
                         + string.Format("(their spot {0:0.0} m out, {1:0.0} m from them",
                                         Utils.DistanceXZ(_spot, _fire.Position), Utils.DistanceXZ(at, _spot))
                         + (_fireStepStraight ? "; the last step straight out" : "") + ")");
                Arrive(now, Leisure.Fire);
                return;
            }
            Vector3 fire = _fire.Position;
            if (_pose.Current == SettlerPose.Kind.None)
            {
                // After arriving the settler faces the fire and, when dry, sits on the ground once
                // facing it, or anyway after 3 s since starting and 2 s since arriving.
                _ai.Face(fire);
                if (!EnvMan.IsWet() && (_ai.IsFacing(fire) || now - _startedAt > 3f && now - _arrivedAt > 2f))
                    _pose.SitGround();
            }
            if (now >= _doUntil) _chooseAt = now;
        }

        private Vector3 FireSpot(FirePlace fire, Vector3 me)
        {
            Vector3 away = me - fire.Position;
            away.y = 0f;
            // A ring 2 to 2.5 m out, drawn per settler's name, but never inside the fire's inner
            // ring from Gathering.InnerFor.
            float ring = Mathf.Max(ModRandom.Range("spot", _citizen.CitizenName, 2f, 2.5f), Gathering.InnerFor(fire.Radius));
            // Candidates round the fire at the s_fireTurns angles, starting on the side facing the
            // settler.
            List<Vec3> candidates = StandPlace.Turns(CoreVectors.V(fire.Position), CoreVectors.V(away), ring, s_fireTurns);
            StandResult result = StandPlace.Rank(AtFireAsk(fire.Position, candidates, CoreVectors.V(me), FireLookFrom), _ai.Stand);
            if (result.Found) return CoreVectors.U(result.Spot);
            // With no ranked spot, an open spot if one exists, otherwise the first candidate,
            // straight towards the settler.
            return CoreVectors.U(result.Open ? result.OpenSpot : candidates[0]);
        }

        /// <summary>
        /// The shared stand request for spots round a fire: within RingHeight of it, 0.8 m clear of
        /// fires, 1 m from others and AtFireDoorGap from doors.
        /// </summary>
        private StandAsk AtFireAsk(Vector3 fire, List<Vec3> candidates, Vec3? from, int lookFrom = FireLookFrom)
        {
            return new StandAsk
            {
                Anchor = CoreVectors.V(fire), MaxHeightOff = RingHeight, FloorGap = 0.3f, LookFrom = lookFrom,
                Candidates = candidates, Fires = StandWorld.Fires(_citizen.ColonyId), FireGap = 0.8f,
                Others = Crowd(), OthersGap = 1f, Doors = StandWorld.Doors(), DoorGap = AtFireDoorGap, WayFrom = from
            };
        }

        /// <summary>
        /// The bodies round the settler plus the spots others at a fire or a pastime are heading
        /// to, so two settlers do not pick the same spot.
        /// </summary>
        private List<Vec3> Crowd()
        {
            List<Vec3> crowd = StandWorld.Bodies(_citizen, false, null);
            foreach (FreeTimeRoutine other in s_active)
            {
                if (other == this) continue;
                if (other._doing == Leisure.Fire || other._doing == Leisure.Pastime)
                    crowd.Add(CoreVectors.V(other._spot));
            }
            return crowd;
        }

        // ----- Chat -----

        private List<FreeTimeRoutine> FindPartners(Vector3 me)
        {
            // Routines whose citizen was destroyed are dropped from the shared list here.
            s_active.RemoveAll(r => r._citizen == null);
            // Only settlers of the same colony count, and only those unpaired, idle or strolling
            // and not forced into something are marked as free.
            List<ChatCandidate> candidates = s_active
                .Where(r => r != this && r._citizen != null && r._citizen.ColonyId == _citizen.ColonyId)
                .Select(r => new ChatCandidate(r._citizen.Id, Ground(r._citizen.transform.position),
                                               r._partner == null
                                               && (r._doing == Leisure.None || r._doing == Leisure.Stroll)
                                               && r._forcedForTest == Leisure.None
                                               && r._forcedPastime == Pastime.None))
                .ToList();
            // ChatPairing.ToAsk returns citizen ids in the order to ask; each is mapped back to
            // its routine, and ids with none left are dropped.
            return ChatPairing.ToAsk(_citizen.Id, Ground(me), candidates)
                              .Select(id => s_active.FirstOrDefault(r => r._citizen != null && r._citizen.Id == id))
                              .Where(r => r != null)
                              .ToList();
        }

        private static bool WallBetween(Vector3 first, Vector3 second)
        {
            if (s_chatWallMask == 0) s_chatWallMask = LayerMask.GetMask("piece");
            return Physics.Linecast(first + Vector3.up * 1.2f, second + Vector3.up * 1.2f, s_chatWallMask,
                                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tries ChatPairing's meetings in order and takes the first that is clear of doors, fires
        /// and held seats, has no wall between its two spots and leaves room to stand where needed.
        /// </summary>
        internal static bool ChooseMeeting(Vector3 mine, Vector3 theirs, string colony, out ChatMeeting meeting)
        {
            List<FireRing> fires = StandWorld.Fires(colony);
            List<ChatMeeting> meetings = ChatPairing.Meetings(Ground(mine), Ground(theirs));
            Vector3 middle = (mine + theirs) / 2f;
            // Doors are looked for within half the distance plus 4.3 m of the middle; two settlers
            // 10 m apart look 9.3 m round.
            float doorRange = Utils.DistanceXZ(mine, theirs) / 2f + 1.3f + 3f;
            var doors = new List<GroundPoint>();
            foreach (Door door in WorldScan.Doors())
            {
                if (door != null && Utils.DistanceXZ(door.transform.position, middle) <= doorRange)
                    doors.Add(Ground(door.transform.position));
            }
            HashSet<Chair> held = SeatsHeldForTest;
            List<GroundPoint> heldAt = held == null
                ? null
                : held.Where(c => c != null && c.m_attachPoint != null).Select(c => Ground(c.m_attachPoint.position)).ToList();
            for (int i = 0; i < meetings.Count; i++)
            {
                // The height the wall test runs at for this meeting, from both settlers' heights.
                float height = ChatPairing.MeetingHeight(i, mine.y, theirs.y);
                ChatMeeting m = meetings[i];
                if (!ChatPairing.ClearOfDoors(m, doors) || !ChatPairing.ClearOfFires(m, fires)
                    || !ChatPairing.ClearOfHeldSeats(m, heldAt)) continue;
                Vector3 first = new Vector3(m.First.X, height, m.First.Z);
                Vector3 second = new Vector3(m.Second.X, height, m.Second.Z);
                if (WallBetween(first, second)) continue;
                float firstY = ChatPairing.SpotHeight(i, true, mine.y, theirs.y);
                float secondY = ChatPairing.SpotHeight(i, false, mine.y, theirs.y);
                // Room to stand is tested only where ChatPairing.NeedsRoom says so for that spot
                // against the settler's own ground point.
                if (ChatPairing.NeedsRoom(m.First, Ground(mine))
                    && !StandWorld.NoWays.Room(new Vec3(m.First.X, firstY, m.First.Z), StandBody.Standing)) continue;
                if (ChatPairing.NeedsRoom(m.Second, Ground(theirs))
                    && !StandWorld.NoWays.Room(new Vec3(m.Second.X, secondY, m.Second.Z), StandBody.Standing)) continue;
                meeting = m;
                return true;
            }
            // No meeting passed; the meeting is left at its default.
            meeting = default(ChatMeeting);
            return false;
        }

        private bool StartChat(FreeTimeRoutine partner, float now)
        {
            Vector3 mine = _citizen.transform.position;
            Vector3 theirs = partner._citizen.transform.position;
            ChatMeeting meeting;
            // The meeting is found before the partner's activity is stopped, so a failure leaves
            // the partner undisturbed.
            if (!ChooseMeeting(mine, theirs, _citizen.ColonyId, out meeting)) return false;
            partner.StopActivity();
            // A label for the log: a spot within 5 cm of a settler counts as meeting beside them.
            string where = Mathf.Abs(meeting.First.X - mine.x) < 0.05f && Mathf.Abs(meeting.First.Z - mine.z) < 0.05f
                ? "beside " + _citizen.CitizenName
                : Mathf.Abs(meeting.Second.X - theirs.x) < 0.05f && Mathf.Abs(meeting.Second.Z - theirs.z) < 0.05f
                    ? "beside " + partner._citizen.CitizenName
                    : "halfway";
            Log.Info(string.Format("{0} and {1} meet to chat {2} (at ({3:0.0}, {4:0.0}) ",
                                   _citizen.CitizenName, partner._citizen.CitizenName, where,
                                   meeting.First.X, meeting.First.Z)
                     + string.Format("and ({0:0.0}, {1:0.0}); {2:0.0} m apart)",
                                     meeting.Second.X, meeting.Second.Z, Utils.DistanceXZ(mine, theirs)));
            // Both routines point at each other; StopActivity and TickChat rely on this two-way
            // link.
            _partner = partner;
            partner._partner = this;
            Begin(Leisure.Chat, now);
            partner.Begin(Leisure.Chat, now);
            // One length shared by both, drawn from this settler's random.
            float length = FreeTimeRules.DoSeconds(Leisure.Chat, Rng.NextDouble());
            // Both end after the walk allowance plus the chat: at 50 s with a 40 s chat, both
            // choose again at 120 s unless the chat ends sooner.
            _chooseAt = partner._chooseAt = now + ReachSeconds + length;
            _spot = Spot(meeting.First, _citizen.transform.position);
            partner._spot = Spot(meeting.Second, partner._citizen.transform.position);
            // ChatPairing.Asks decides who opens; the partner gets the opposite turn.
            _myTurn = ChatPairing.Asks(_citizen.Id, partner._citizen.Id);
            partner._myTurn = !_myTurn;
            _chatLength = partner._chatLength = length;
            _chatHeldUntil = partner._chatHeldUntil = 0f;
            SaveDoing(ActivityWords.Token(Leisure.Chat), partner._citizen.CitizenName, partner._citizen.Id);
            partner.SaveDoing(ActivityWords.Token(Leisure.Chat), _citizen.CitizenName, _citizen.Id);
            return true;
        }

        /// <summary>
        /// Called when a chat's time is up. A hold already running keeps pushing the end to its
        /// close; otherwise, once per chat, it asks Conversations how long the pair's exchange
        /// still runs from world time plus the pair's phase, and holds both until then. For
        /// example, 6.5 s left holds both until now plus 6.5.
        /// </summary>
        private void HoldForExchange(float now)
        {
            FreeTimeRoutine partner = _partner;
            // Forced choices are not delayed by a hold.
            if (_forcedForTest != Leisure.None || _forcedPastime != Pastime.None) return;
            if (now < _chatHeldUntil && partner != null && partner._partner == this)
            {
                _chooseAt = _chatHeldUntil;
                return;
            }
            if (partner == null || partner._partner != this || partner._citizen == null
                || !_arrived || !partner._arrived || ZNet.instance == null) return;
            // A hold already made and ended is not renewed, so each chat is held at most once.
            if (_chatHeldUntil > 0f) return;
            string pair = Conversations.PairKey(_citizen.Id, partner._citizen.Id);
            float left = Conversations.SecondsToQuiet(ZNet.instance.GetTimeSeconds() + Conversations.Phase(pair));
            if (left <= 0f) return;
            _chatHeldUntil = partner._chatHeldUntil = now + left;
            _chooseAt = partner._chooseAt = now + left;
            Log.Info(string.Format("{0} and {1} say their exchange to its end: {2:0.0} s more",
                                   _citizen.CitizenName, partner._citizen.CitizenName, left));
        }

        private void TickChat(float now)
        {
            FreeTimeRoutine partner = _partner;
            // A partner that left, stopped or paired with someone else ends the chat for this
            // settler.
            if (partner == null || !partner.Active || partner._partner != this || partner._citizen == null)
            {
                _partner = null;
                _chooseAt = now;
                return;
            }
            if (!_arrived)
            {
                // Path first, then the last steps onto the spot with fresh legs.
                if (_chatStepSince < 0f)
                {
                    if (!_ai.GoTo(_spot, 0.8f)) return;
                    _chatStepSince = now;
                    _ai.NewLegs();
                }
                if (!_ai.StepOnto(_spot, now - _chatStepSince)) return;
                Log.Info(string.Format("{0} at the chat's spot: {1:0.00} m off it after {2:0.0} s",
                                       _citizen.CitizenName, Utils.DistanceXZ(_citizen.transform.position, _spot),
                                       now - _chatStepSince)
                         + (_ai.LastLegByGame ? ", the straight step blocked (" + _ai.LastLegWhy + "): the game's own way" : ""));
                _chatStepSince = -1f;
                _ai.Idle();
                _arrived = true;
                _arrivedAt = now;
                return;
            }
            _ai.Idle();
            _ai.Face(partner._citizen.transform.position);
            // The chat's clock does not start until both stand at their spots.
            if (!partner._arrived) return;
            if (_doUntil == float.MaxValue)
            {
                // The clock starts once both have arrived; the opener's first gesture comes after
                // 0.5 s, the other's after 2.5 s.
                _doUntil = now + _chatLength;
                _nextGestureAt = now + (_myTurn ? 0.5f : 2.5f);
            }
            if (now >= _doUntil)
            {
                // Once the chat ends the settler chooses again unless an exchange hold is running;
                // Min keeps an earlier choice time.
                if (_chatHeldUntil <= 0f || now >= _chatHeldUntil) _chooseAt = Mathf.Min(_chooseAt, now);
                return;
            }
            // Only the settler whose turn it is gestures, and only when neither has gestured in
            // the last 4 s; the turn then passes and the partner waits a time from
            // GestureEverySeconds.
            if (_myTurn && now >= _nextGestureAt && !SettlerWords.GesturedWithin(_citizen, 4f)
                && !SettlerWords.GesturedWithin(partner._citizen, 4f))
            {
                _pose.Gesture(TalkGestures[Rng.Next(TalkGestures.Length)]);
                _myTurn = false;
                partner._myTurn = true;
                partner._nextGestureAt = now + FreeTimeRules.GestureEverySeconds(Rng.NextDouble());
            }
        }

        // ----- Seats and spots -----

        internal static Vector3 SeatApproach(SeatPlace seat, out float reach)
        {
            bool clear;
            return SeatApproach(seat, out reach, out clear);
        }

        /// <summary>
        /// The spot on the floor in front of or behind the seat, or null when it has no attach
        /// point, is not clear, or lies too near a fire.
        /// </summary>
        internal static Vector3? FloorSide(SeatPlace seat)
        {
            if (seat == null || seat.Chair == null || seat.Chair.m_attachPoint == null) return null;
            bool clear;
            float reach;
            Vector3 spot = SeatApproach(seat, out reach, out clear);
            if (!clear || TooNearAFire(spot)) return null;
            return spot;
        }

        /// <summary>
        /// Looks along the seat's flattened facing (world forward when it points straight up or
        /// down) for a spot to sit from; FreeTimeRules.ChooseSeatSpot probes distances with
        /// SpotKind and returns the distance, the reach and whether the spot is clear.
        /// </summary>
        private static Vector3 SeatApproach(SeatPlace seat, out float reach, out bool clear)
        {
            Transform attach = seat.Chair.m_attachPoint;
            Vector3 front = attach.forward;
            front.y = 0f;
            front = front.sqrMagnitude > 0.01f ? front.normalized : Vector3.forward;
            Piece own = seat.Chair.GetComponentInParent<Piece>();
            Vector3 from = attach.position;
            float ahead = FreeTimeRules.ChooseSeatSpot(d => SpotKind(from, from + front * d, own), out reach, out clear);
            Vector3 spot = from + front * ahead;
            // A front spot too near a fire is swapped for one behind the seat, but only if that
            // one is clear and away from fires.
            if (TooNearAFire(spot))
            {
                float backReach;
                bool backClear;
                float behind = FreeTimeRules.ChooseSeatSpot(d => SpotKind(from, from - front * d, own),
                                                            out backReach, out backClear);
                Vector3 back = from - front * behind;
                if (backClear && !TooNearAFire(back))
                {
                    spot = back;
                    reach = backReach;
                    clear = true;
                }
            }
            float ground;
            // The spot drops to solid ground but never rises above the seat: a seat at 30.5 over
            // ground at 30.0 gives 30.0.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000))
                spot.y = Mathf.Min(from.y, ground);
            return spot;
        }

        /// <summary>
        /// True when a fire-comfort piece within 6 m and within 2 m of height is too near by
        /// FreeTimeRules.SeatSpotTooNearFire, judged on its distance and its reach.
        /// </summary>
        internal static bool TooNearAFire(Vector3 at)
        {
            s_firesNear.Clear();
            Piece.GetAllPiecesInRadius(at, 6f, s_firesNear);
            foreach (Piece piece in s_firesNear)
            {
                if (piece != null && piece.m_comfortGroup == Piece.ComfortGroup.Fire
                    && Mathf.Abs(piece.transform.position.y - at.y) < 2f
                    && FreeTimeRules.SeatSpotTooNearFire(Utils.DistanceXZ(piece.transform.position, at),
                                                         ColonyPlaces.Reach(piece)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The smallest distance from the point to a nearby fire's reach, MaxValue with no fire: a
        /// fire 3 m away with a 1.5 m reach leaves 1.5, and a point inside the reach gives a
        /// negative room.
        /// </summary>
        internal static float FireRoom(Vector3 at)
        {
            float room = float.MaxValue;
            s_firesNear.Clear();
            Piece.GetAllPiecesInRadius(at, 6f, s_firesNear);
            foreach (Piece piece in s_firesNear)
            {
                if (piece != null && piece.m_comfortGroup == Piece.ComfortGroup.Fire
                    && Mathf.Abs(piece.transform.position.y - at.y) < 2f)
                    room = Mathf.Min(room, Utils.DistanceXZ(piece.transform.position, at) - ColonyPlaces.Reach(piece));
            }
            return room;
        }

        /// <summary>
        /// Solid when something other than furniture lies between seat and spot or the ground falls
        /// over 1 m below the seat; otherwise a 0.25 m capsule 0.35 to 1 m above seat height
        /// decides: any other non-furniture piece makes it Solid, furniture alone makes it
        /// Furniture, nothing makes it Clear. The seat's own piece is ignored.
        /// </summary>
        private static SeatSpotKind SpotKind(Vector3 seat, Vector3 at, Piece own)
        {
            if (s_spotMask == 0) s_spotMask = LayerMask.GetMask("piece", "piece_nonsolid");
            if (!CitizenAI.OnlyFurnitureBetween(seat, at, own)) return SeatSpotKind.Solid;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground, 1000)
                && ground < seat.y - 1f)
                return SeatSpotKind.Solid;
            Vector3 bottom = new Vector3(at.x, seat.y + 0.35f, at.z);
            Vector3 top = new Vector3(at.x, seat.y + 1f, at.z);
            int hits = Physics.OverlapCapsuleNonAlloc(bottom, top, 0.25f, s_spotHits, s_spotMask,
                                                      QueryTriggerInteraction.Ignore);
            SeatSpotKind kind = SeatSpotKind.Clear;
            for (int i = 0; i < hits; i++)
            {
                Piece piece = s_spotHits[i] != null ? s_spotHits[i].GetComponentInParent<Piece>() : null;
                if (piece == null || piece == own) continue;
                if (piece.m_category != Piece.PieceCategory.Furniture) return SeatSpotKind.Solid;
                kind = SeatSpotKind.Furniture;
            }
            return kind;
        }

        internal static bool CanSitFrom(CitizenAI ai, Vector3 me, SeatPlace seat, float reach)
        {
            Vector3 point = seat.Point;
            // More than 1 m of height between settler and seat never allows sitting.
            if (Mathf.Abs(me.y - point.y) > 1f) return false;
            float off = Utils.DistanceXZ(me, point);
            // Within 1.3 m a clear line is enough.
            if (off <= 1.3f && ai.NothingBetween(point)) return true;
            // Beyond that, only a seat whose reach passes 1.3 m can be sat on from further out,
            // and only across furniture: with a 2 m reach a settler 1.8 m off across a table can
            // sit.
            return reach > 1.3f && off <= reach
                   && CitizenAI.OnlyFurnitureBetween(me, point, seat.Chair.GetComponentInParent<Piece>());
        }

        /// <summary>
        /// True only for seats with a long reach that the settler cannot sit on from here;
        /// short-reach seats always leave this to the walk.
        /// </summary>
        internal static bool CantSitFromWalksEnd(CitizenAI ai, Vector3 me, SeatPlace seat, float reach)
        {
            return reach > 1.3f && !CanSitFrom(ai, me, seat, reach);
        }

        /// <summary>
        /// A settler standing within 0.3 m of the ground gets the ground height at the point; one
        /// on a raised floor keeps their own height.
        /// </summary>
        private static Vector3 Spot(GroundPoint p, Vector3 from)
        {
            Vector3 spot = new Vector3(p.X, from.y, p.Z);
            if (ZoneSystem.instance == null || Mathf.Abs(from.y - ZoneSystem.instance.GetGroundHeight(from)) > 0.3f)
                return spot;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return spot;
        }

        /// <summary>
        /// A door counts within the range on the ground and within 3 m of height.
        /// </summary>
        internal static bool NearDoor(Vector3 at, float range = 3f)
        {
            foreach (Door door in WorldScan.Doors())
            {
                if (door != null && Utils.DistanceXZ(door.transform.position, at) < range
                    && Mathf.Abs(door.transform.position.y - at.y) < 3f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the point lies inside any colony fire's ring, within RingHeight.
        /// </summary>
        private bool NearFire(Vector3 at)
        {
            return !StandPlace.ClearOfFires(at.x, at.z, StandWorld.Fires(_citizen.ColonyId), RingHeight);
        }

        // ----- Stroll and sitting down -----

        private Vector3 StrollSpot(Vector3 me)
        {
            // Eight random points within 15 m of the anchor, at the settler's height; the rank
            // takes the best one that passes StrollAsk.
            var candidates = new List<Vec3>();
            for (int i = 0; i < 8; i++)
            {
                Vector2 off = ModRandom.InsideUnitCircle("spot", _citizen.CitizenName) * 15f;
                candidates.Add(new Vec3(_anchor.x + off.x, me.y, _anchor.z + off.y));
            }
            StandResult result = StandPlace.Rank(StrollAsk(me, candidates, true), _ai.Stand);
            if (result.Found) return CoreVectors.U(result.Spot);
            // With no stroll spot, a step clear of a nearby door, or else staying where they are.
            return StepClearOfDoor(me, WorldScan.Doors()).GetValueOrDefault(me);
        }

        private StandAsk StrollAsk(Vector3 me, List<Vec3> candidates, bool inColony)
        {
            // Looked up here because the Own test below calls UnderARoof, which reads this mask.
            if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid");
            float[] lives = _citizen.Record.ColonyPos;
            // A home record of three numbers keeps strolls within the hall's radius less 2 m;
            // without one, and for door steps, there is no such bound.
            bool hasHall = inColony && lives != null && lives.Length == 3;
            Vector3 hallAt = hasHall ? Citizen.ToVector3(lives) : Vector3.zero;
            float within = hasHall ? HallRules.RadiusOf(_citizen.ColonyId) - 2f : 0f;
            return new StandAsk
            {
                Anchor = CoreVectors.V(me), MaxHeightOff = StrollHeightOff, FloorGap = 0.3f, Candidates = candidates,
                Fires = StandWorld.Fires(_citizen.ColonyId), Others = StandWorld.Bodies(_citizen, false, null),
                OthersGap = 1f, Doors = StandWorld.Doors(), DoorGap = StrollDoorClearance,
                Own = at =>
                {
                    Vector3 spot = CoreVectors.U(at);
                    // A stroll spot must be in the open and, with a hall, inside its bound.
                    return !UnderARoof(spot, me) && (!hasHall || Utils.DistanceXZ(spot, hallAt) <= within);
                },
                WallFrom = CoreVectors.V(me), WayFrom = CoreVectors.V(me)
            };
        }

        private Vector3? StepClearOfDoor(Vector3 me, IReadOnlyList<Door> doors)
        {
            // Only the nearest door within 3 m, on the ground and in height, is stepped away from.
            Door door = doors.Where(d => d != null && Utils.DistanceXZ(d.transform.position, me) < 3f
                                         && Mathf.Abs(d.transform.position.y - me.y) < 3f)
                             .OrderBy(d => Utils.DistanceXZ(d.transform.position, me))
                             .FirstOrDefault();
            if (door == null) return null;
            // FreeTimeRules.StepsClearOfDoor gives ground points StrollDoorClearance from the
            // door, set at the settler's height for ranking.
            List<Vec3> candidates = FreeTimeRules.StepsClearOfDoor(new GroundPoint(me.x, me.z),
                                                                   new GroundPoint(door.transform.position.x,
                                                                                   door.transform.position.z),
                                                                   StrollDoorClearance)
                                                 .Select(p => new Vec3(p.X, me.y, p.Z))
                                                 .ToList();
            StandResult result = StandPlace.Rank(StrollAsk(me, candidates, false), _ai.Stand);
            Vector3? step = result.Found ? CoreVectors.U(result.Spot) : (Vector3?)null;
            if (step.HasValue)
                Log.Info(string.Format("{0} steps clear of the {1} at ({2:0}, {3:0}) ",
                                       _citizen.CitizenName, Utils.GetPrefabName(door.gameObject),
                                       door.transform.position.x, door.transform.position.z)
                         + string.Format("with nowhere else to stroll, to ({0:0.0}, {1:0.0})", step.Value.x, step.Value.z));
            return step;
        }

        private static bool UnderARoof(Vector3 at, Vector3 me)
        {
            // A ray straight up from 0.5 m above the higher of the spot and the settler, 20 m
            // long, on the piece layers.
            return Physics.Raycast(new Vector3(at.x, Mathf.Max(at.y, me.y) + 0.5f, at.z), Vector3.up, 20f, s_roofMask);
        }

        private void TickStroll(float now)
        {
            if (!_arrived)
            {
                // A stroll's spot counts as reached within 1 m, then the stay begins.
                if (!_ai.GoTo(_spot, 1f)) return;
                _ai.Idle();
                Arrive(now, Leisure.Stroll);
                return;
            }
            _ai.Idle();
            if (now >= _doUntil) _chooseAt = now;
        }

        private void TickSitDown(float now)
        {
            if (!_arrived)
            {
                _ai.Idle();
                // Sitting on wet ground is refused and the settler chooses again.
                if (EnvMan.IsWet()) { _chooseAt = now; return; }
                _pose.SitGround();
                Arrive(now, Leisure.SitDown);
                return;
            }
            _ai.Idle();
            if (now >= _doUntil) _chooseAt = now;
        }

        /// <summary>
        /// Starts the stay; _chooseAt only moves later, never earlier, so a later end already set
        /// stays.
        /// </summary>
        private void Arrive(float now, Leisure leisure)
        {
            _arrived = true;
            _arrivedAt = now;
            _doUntil = now + FreeTimeRules.DoSeconds(leisure, Rng.NextDouble());
            _chooseAt = Mathf.Max(_chooseAt, _doUntil);
        }

        private void LookAtPlayerNear()
        {
            float distance;
            Player player = NearestPlayer(out distance);
            // Only a player within 6 m is looked at.
            if (player == null || distance > 6f) return;
            _ai.Face(player.transform.position);
            int day = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                : 0;
            // Each settler greets each player at most once per day, as s_greeted decides.
            if (!s_greeted.ShouldGreet(_citizen.Id, player.GetPlayerID(), day, distance)) return;
            s_greeted.Mark(_citizen.Id, player.GetPlayerID(), day);
            // The greeting is marked even when no wave follows, so a settler still turning misses
            // that day's wave.
            if (_ai.IsFacing(player.transform.position) || distance < 4f) _pose.Gesture("emote_wave");
        }

        private Player NearestPlayer(out float distance)
        {
            distance = float.MaxValue;
            Player nearest = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = Vector3.Distance(player.transform.position, _citizen.transform.position);
                if (d < distance)
                {
                    distance = d;
                    nearest = player;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Writes the encoded doing to the ZDO only when it changed and only on the owner.
        /// </summary>
        private void SaveDoing(string token, string partner, string partnerId = "")
        {
            string doing = ActivityWords.Encode(token, partner, partnerId);
            if (doing == _savedDoing) return;
            _savedDoing = doing;
            ZNetView zv = _citizen.GetComponent<ZNetView>();
            if (zv != null && zv.IsValid() && zv.IsOwner()) zv.GetZDO().Set("vc_doing", doing);
        }

        private static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        // ----- The evening -----

        private bool RaiseCups()
        {
            int day = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                : -1;
            // Without the environment the fraction is 0.
            double fraction = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
            VictoryState victory = TownHallModule.VictoryOf(_citizen.ColonyId);
            CupMoment moment = victory != null && victory.Phase == VictoryPhase.Home && victory.ToastDay == day
                               && EnvMan.instance != null
                ? Cups.Moment(fraction)
                : CupMoment.None;
            if (moment == CupMoment.None)
            {
                YuleState yule = TownHallModule.YuleOf(_citizen.ColonyId);
                Cups.YuleCup cup = yule != null && yule.Raiser.Length > 0 && Yule.NightOf(yule, day) > 0
                                   && (yule.CupsDay < 0 || yule.CupsDay == day) && EnvMan.instance != null
                    ? Cups.YuleMoment(fraction, Yule.MinniMoments(yule.Named.Count, yule.Others))
                    : Cups.YuleCup.None;
                if (cup != Cups.YuleCup.None)
                {
                    // The cup's ordinal less one picks its bit; Stand has no bit, so standing
                    // makes no gesture. A cup whose value is 3 gives number 2 and bit 4.
                    int number = (int)cup - 1;
                    int bit = cup == Cups.YuleCup.Stand ? 0 : 1 << number;
                    return HoldForCups(yule.Raiser == _citizen.Id, "yule@" + yule.Today, bit,
                                       cup == Cups.YuleCup.Skal, "yule", number);
                }
                // No cup moment: a settler who stood for the cups goes back to their seat.
                if (_stoodForCups) SitAgainAfterCups();
                return false;
            }
            // Cheer, second and first cups get bits 4, 2 and 1; any other moment holds the settler
            // standing without a gesture.
            int cupBit = moment == CupMoment.Cheer ? 4
                       : moment == CupMoment.SecondCup ? 2
                       : moment == CupMoment.FirstCup ? 1
                       : 0;
            // Logs the first cup as cup 1 and the second as cup 2; the cheer is not logged.
            return HoldForCups(victory.Raiser == _citizen.Id, victory.Boss + "@" + victory.ToastDay, cupBit,
                               cupBit == 4, "victory", cupBit == 1 ? 1 : 2);
        }

        private bool HoldForCups(bool raiser, string key, int bit, bool cheer, string what, int cupNumber)
        {
            // Cups.StandsForCups decides from being the raiser and being seated whether this
            // settler stands at all.
            if (!Cups.StandsForCups(raiser, _seat != null)) return false;
            if (_cupsFor != key)
            {
                _cupsFor = key;
                _cupsDone = 0;
            }
            if (_pose.Current != SettlerPose.Kind.None) _pose.Stand();
            _stoodForCups = true;
            _ai.Idle();
            _ai.Face(_eveningCentre);
            // Each cup is gestured once; the bit set keeps repeated frames of the same moment
            // quiet.
            if (bit != 0 && (_cupsDone & bit) == 0)
            {
                _cupsDone |= bit;
                _pose.Gesture(cheer ? "emote_cheer" : "emote_toast");
                if (raiser && !cheer)
                {
                    CupsForTest++;
                    Log.Event(string.Format("{0}: cup {1} by {2}", what, cupNumber, _citizen.CitizenName));
                }
            }
            return true;
        }

        private void SitAgainAfterCups()
        {
            _stoodForCups = false;
            // Sits again only on a seat still held and with no other pose.
            if (_seat != null && _pose.Current == SettlerPose.Kind.None) _pose.SitOn(_seat.Chair, FloorSide(_seat));
        }

        internal Vector3 EveningCentre { get { return _eveningCentre; } }
        internal bool EveningAtFire { get { return _eveningAtFire; } }
        internal bool EveningAtFeast { get { return _feast != null; } }

        /// <summary>
        /// Tells the citizen each EveningPlaceSeconds that they are at the evening, and whether at
        /// least two others of the colony stand within 6 m; the next mark is scheduled even when
        /// the environment is missing.
        /// </summary>
        private void MarkEvening(float now)
        {
            _eveningMarkAt = now + EveningPlaceSeconds;
            if (EnvMan.instance == null || ZNet.instance == null) return;
            Vector3 me = _citizen.transform.position;
            string colony = _citizen.ColonyId;
            int near = 0;
            foreach (Citizen c in Citizen.All)
            {
                if (c != null && c != _citizen && Utils.DistanceXZ(c.transform.position, me) <= 6f && c.ColonyId == colony)
                    near++;
            }
            _citizen.MarkEvening(EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), near >= 2);
        }

        /// <summary>
        /// The evening replaces every other activity: entering it stops the current one, then each
        /// frame the place is renewed, a serving taken, the walk made, and once there toasts,
        /// sitting, dancing and gestures follow.
        /// </summary>
        public void TickEvening()
        {
            float now = Time.time;
            if (!Active) { Active = true; s_active.Add(this); }
            if (_doing != Leisure.Evening)
            {
                StopActivity();
                Begin(Leisure.Evening, now);
                _eveningPlaceAt = float.NegativeInfinity;
                _danceUntil = 0f;
                _feast = null;
                SaveDoing(ActivityWords.Token(Leisure.Evening), "", "");
            }
            // The place is chosen again every EveningPlaceSeconds, moving the settler only if the
            // centre moved.
            if (now - _eveningPlaceAt >= EveningPlaceSeconds) ChooseEveningPlace(now);
            if (_feast != null) TakeServing(now);
            if (!_arrived)
            {
                // After 40 s without arriving the seat is let go and the settler stays where they
                // are.
                if (now - _startedAt > EveningReachSeconds)
                {
                    ReleaseSeat(); _eveningSits = false; _arrived = true; _arrivedAt = now;
                    return;
                }
                // The walk to a seat works as in TickSeat, but any failure sends the settler back
                // to choosing a place.
                if (_seat != null)
                {
                    Vector3 m = _citizen.transform.position;
                    bool near = CanSitFrom(_ai, m, _seat, _seatReach);
                    if (!near && !_ai.GoTo(_spot, 0.8f)) return;
                    _ai.Idle();
                    if ((!near && CantSitFromWalksEnd(_ai, m, _seat, _seatReach))
                        || ColonyPlaces.Taken(_seat, _citizen) || !_pose.SitOn(_seat.Chair, FloorSide(_seat)))
                    {
                        // Stops trying and chooses a place again.
                        ReleaseSeat(); _eveningPlaceAt = float.NegativeInfinity;
                        return;
                    }
                }
                else if (_ai.GoTo(_spot, 0.8f)) _ai.Idle();
                else return;
                // The first evening gesture comes 5 to 15 s after arriving.
                _arrived = true; _arrivedAt = now;
                _nextGestureAt = now + ModRandom.Range("pastime", _citizen.CitizenName, 5f, 15f);
                return;
            }
            _ai.Idle();
            _citizen.Status = _eveningAtFire
                ? "$vc_status_evening_fire"
                : _feast != null ? "$vc_status_evening_feast" : "$vc_status_evening_hall";
            if (_eveningAtFire || _feast != null)
            {
                // Only at a fire or the feast table do settlers mark the evening.
                if (now >= _eveningMarkAt) MarkEvening(now);
            }
            // Toasts come before everything else, seated or not.
            if (RaiseCups()) return;
            // Seated settlers do nothing more.
            if (_seat != null) return;
            _ai.Face(_eveningCentre);
            bool wet = EnvMan.IsWet();
            // Settlers with even ring index sit on the ground 1.5 s after arriving when dry; rain
            // stands them up again.
            if (_eveningSits && !wet && _pose.Current == SettlerPose.Kind.None
                && now - _arrivedAt > 1.5f) _pose.SitGround();
            if (wet && _pose.Current == SettlerPose.Kind.Ground) _pose.Stand();
            // Ends the dance when it is over or it rains.
            if (_danceUntil > 0f && (_pose.Current != SettlerPose.Kind.Dance || now >= _danceUntil || wet)) EndEveningDance(now);
            // A gesture turn may become a fire dance; otherwise a random evening gesture, with the
            // next in 10 to 20 s.
            if (_pose.Current == SettlerPose.Kind.None && now >= _nextGestureAt
                && !EveningDance(now))
            {
                _pose.Gesture(EveningGestures[Rng.Next(EveningGestures.Length)]);
                _nextGestureAt = now + ModRandom.Range("pastime", _citizen.CitizenName, EveningPlaceSeconds, 20f);
            }
        }

        /// <summary>
        /// Picks the evening's centre: the feast table if one gathers, else a fire from
        /// EveningFire, else the town hall, the settler's home record or their own spot. Flags and
        /// the serving reach update every time, but the settler only moves when this is the first
        /// choice or the centre moved over 1 m.
        /// </summary>
        private void ChooseEveningPlace(float now)
        {
            bool first = _eveningPlaceAt == float.NegativeInfinity;
            _eveningPlaceAt = now;
            string colony = _citizen.ColonyId;
            ColonyBuilding hall = ColonyBuilding.FindTownHall(colony);
            float[] lives = _citizen.Record.ColonyPos;
            Vector3 hallAt = hall != null ? hall.transform.position
                             : lives != null && lives.Length == 3 ? Citizen.ToVector3(lives)
                             : _citizen.transform.position;
            List<FirePlace> fires = ColonyPlaces.Fires(colony).Where(f => f.Valid).ToList();
            // The table first, and a fire second.
            Feast table = FeastToGather(colony, out Vector3 tableFloor, out float tableRadius);
            int fire = table != null ? -1 : EveningFire(colony, fires, hallAt);
            // EveningFire returns a negative index when no fire gathers the evening.
            Vector3 centre = table != null ? tableFloor : fire >= 0 ? fires[fire].Position : hallAt;
            // How far from the middle a settler stands and faces it.
            float inner = Gathering.InnerFor(table != null ? tableRadius : fire >= 0 ? fires[fire].Radius : 0f);
            bool moved = Utils.DistanceXZ(centre, _eveningCentre) > 1f;
            _eveningAtFire = fire >= 0;
            _feast = table;
            // A serving can be taken up to 2 m beyond the ring.
            _feastReach = inner + ServingBeyondRing;
            if (!_eveningAtFire && table == null) HuginTips.ShowNear(hallAt, "vc_tip_evening");
            if (!first && !moved) return;
            _eveningCentre = centre;
            ReleaseSeat();
            if (_pose.Current != SettlerPose.Kind.None) _pose.Stand();
            _arrived = false; _startedAt = now;
            // A seat is looked for within 6 m of a fire or 1 m beyond the table's edge; at the
            // hall none is.
            float seatNear = _eveningAtFire ? 6f : table != null ? tableRadius + 1f : 0f;
            if (seatNear > 0f)
                _seat = ColonyPlaces.Seats(colony).Where(s => s.Valid
                            && Vector3.Distance(s.Point, centre) <= seatNear
                            && !ColonyPlaces.Taken(s, _citizen)
                            && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id))
                    .OrderBy(s => Vector3.Distance(s.Point, _citizen.transform.position)).FirstOrDefault();
            if (_seat != null)
            {
                FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                _spot = SeatApproach(_seat, out _seatReach);
                return;
            }
            ColonyBuilding townHall = ColonyBuilding.FindTownHall(colony);
            TownHallModule hm = townHall != null ? townHall.GetComponent<TownHallModule>() : null;

            // Members come from the town hall's roster and the live citizens of the colony, merged
            // by Gathering.Members.
            List<string> members = Gathering.Members(
                hm != null ? hm.Roster.Entries.Select(e => e.CitizenId) : null,
                Citizen.All.Where(c => c != null && c.ColonyId == colony).Select(c => c.Id));
            // A settler missing from the list takes place 0.
            int me = Mathf.Max(0, Gathering.Index(_citizen.Id, members));
            // The table's ring passes LookFrom 1, others 1000.
            EveningRing ring = RingFor(colony, centre, members.Count, now, inner, table != null ? 1 : 1000);
            // Places wrap round when there are fewer than members: with 10 members and 8 places,
            // members 8 and 9 share places 0 and 1.
            _spot = ring.Spots.Count > 0 ? ring.Spots[me % ring.Spots.Count] : centre;
            // Even places sit, odd places stand, and only standers dance.
            _eveningSits = me % 2 == 0;
        }

        /// <summary>
        /// The table's feast is gathered round when it is the one already chosen or
        /// FeastRules.Gathers says so, and only when a table lies under it; the floor is the
        /// table's bottom and the radius its larger half extent.
        /// </summary>
        private Feast FeastToGather(string colony, out Vector3 floor, out float radius)
        {
            floor = Vector3.zero;
            radius = 0f;
            MeadHallModule meadHall = MeadHallModule.For(colony);
            Feast feast = meadHall != null ? meadHall.FeastOnTable() : null;
            if (feast == null || feast != _feast && !FeastRules.Gathers(true, feast.GetStack())) return null;
            Bounds bounds;
            if (meadHall.TableUnder(feast.transform.position, out bounds) == null) return null;
            floor = new Vector3(feast.transform.position.x, bounds.min.y, feast.transform.position.z);
            radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            return feast;
        }

        /// <summary>
        /// Tries once a second to take a serving: not when already had today's feast, not when
        /// FeastRules forbids it, and only within reach.
        /// </summary>
        private void TakeServing(float now)
        {
            if (now < _servingAt) return;
            _servingAt = now + 1f;
            ZNetView zv = _feast.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid() || EnvMan.instance == null || ZNet.instance == null) return;
            string feastId = MeadHallModule.FeastId(_feast);
            if (FeastRules.HadIt(_citizen.Record.LastFeast.Feast, feastId) || !FeastRules.MayTake(_feast.GetStack())) return;
            if (Utils.DistanceXZ(_citizen.transform.position, _feast.transform.position) > _feastReach) return;
            // Another owner is asked through the Mead Hall and the next try waits
            // ServingAskSeconds; an unowned feast is claimed and served here.
            if (!zv.IsOwner())
            {
                if (zv.GetZDO().HasOwner())
                {
                    MeadHallModule.For(_citizen.ColonyId)?.RequestServing(feastId, _citizen.Id);
                    _servingAt = now + ServingAskSeconds;
                    return;
                }
                zv.ClaimOwnership();
            }
            int left;
            if (!MeadHallModule.TakeServing(_feast, out left)) return;
            // Records the feast for the day so HadIt refuses the next serving.
            _citizen.MarkFeast(feastId, EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()));
            MoodTracker.WorkOut(_citizen);
            Log.Info(string.Format("{0} takes a serving of {1} at the Mead Hall's table ({2} left)",
                                   _citizen.CitizenName, Utils.GetPrefabName(_feast.gameObject), left));
        }

        /// <summary>
        /// Turns the fires into GatheringFire records and lets Gathering.Place pick one within the
        /// hall's radius; returns its index, or a negative value for none.
        /// </summary>
        internal static int EveningFire(string colony, List<FirePlace> fires, Vector3 hallAt)
        {
            List<GatheringFire> prepared = fires.Select(f => new GatheringFire(f.Id, Ground(f.Position),
                                                                                 f.Burning, f.Roofed, f.AtHall,
                                                                                 f.InHut, f.Cooks)).ToList();
            return Gathering.Place(prepared, Ground(hallAt), HallRules.RadiusOf(colony));
        }

        /// <summary>The evening's places round a centre, kept for a while so those walking to it
        /// are walking to the same places. Remade when the centre, the count or the ring moves, or
        /// after two minutes.</summary>
        private static EveningRing RingFor(string colony, Vector3 centre, int count, float now,
                                           float inner, int rayMargin = 1000)
        {
            EveningRing ring;
            if (s_rings.TryGetValue(colony, out ring) && Utils.DistanceXZ(ring.Centre, centre) < 1f
                && ring.Count == count && Mathf.Approximately(ring.Inner, inner) && now - ring.At < 120f)
                return ring;
            ring = new EveningRing { Centre = centre, Count = count, At = now, Inner = inner };
            // Twice the members or at least 8 places per ring, on three rings at the inner radius
            // and 1 m and 2 m further: 6 members give 12 places per ring and 36 candidates.
            int seats = Mathf.Max(count * 2, 8);
            var candidates = new List<Vec3>();
            for (int extra = 0; extra <= 2; extra++)
            for (int i = 0; i < seats; i++)
            {
                GroundPoint g = Gathering.Ring(Ground(centre), i, seats, inner + extra);
                candidates.Add(new Vec3(g.X, centre.y, g.Z));
            }
            var ask = new StandAsk
            {
                Anchor = CoreVectors.V(centre), MaxHeightOff = RingHeight,
                FloorGap = 0.3f, LookFrom = rayMargin,
                Candidates = candidates, Want = count,
                Fires = StandWorld.Fires(colony), FireGap = 0.8f,
                Doors = StandWorld.Doors(), DoorGap = AtFireDoorGap, WallFrom = CoreVectors.V(centre)
            };
            // Ranked with no walking ways, wanting one spot per member.
            var result = StandPlace.Rank(ask, StandWorld.NoWays);
            ring.Spots.AddRange(result.Spots.Select(CoreVectors.U));
            if (result.Spots.Count < count)
                Log.Info(string.Format("The evening's ring round ({0:0.0}, {1:0.0}) has {2} places for {3} ({4}); ",
                                       centre.x, centre.z, result.Spots.Count, count, result.Tally())
                         + (result.Spots.Count > 0 ? "some share one" : "they stand on the ring as it is"));
            // With no spot at all, the first checked spot blocked by neither fire nor water, or
            // else the first candidate.
            if (ring.Spots.Count == 0)
            {
                StandCheck chosen = result.Checked.FirstOrDefault(c => c.Why != StandBlock.Fire
                                                                       && c.Why != StandBlock.Water);
                ring.Spots.Add(CoreVectors.U(result.Checked.Any(c => c.Why != StandBlock.Fire
                                                                  && c.Why != StandBlock.Water)
                    ? chosen.At : candidates[0]));
            }
            s_rings[colony] = ring;
            return ring;
        }

        /// <summary>
        /// Gives back the seat claim and stands up only if still seated.
        /// </summary>
        private void ReleaseSeat()
        {
            if (_seat == null) return;
            FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            if (_pose.Current == SettlerPose.Kind.Seat) _pose.Stand();
            _seat = null;
        }

        // ----- Tending a fire -----

        private CarryLoad _fuel { get { return _citizen.InHand; } }

        internal int FiresFed { get; private set; }

        /// <summary>
        /// Walks the fires near the anchor, nearest first, and returns the first that takes fuel,
        /// is below half full and can be fed from the colony's chests. It also returns the fuel
        /// item, how many to fetch and the nearest chest with spare.
        /// </summary>
        private FirePlace FireToTend(float now, out string item, out int want, out string chestId)
        {
            item = chestId = "";
            want = 0;
            if (!ColonyConfig.TendFires.Value) return null;
            string colony = _citizen.ColonyId;
            Vector3 me = _citizen.transform.position;
            foreach (FirePlace f in ColonyPlaces.Fires(colony)
                                                .Where(f => f.Valid
                                                            && Utils.DistanceXZ(f.Position, _anchor) <= 18f
                                                            && !_skippedFires.IsBlocked(f.Id, now)
                                                            && !_busyFires.IsBlocked(f.Id, now)
                                                            && !FreeTimeClaims.TakenByOther(f.Id, f.Position,
                                                                                            _citizen.Id))
                                                .OrderBy(f => Utils.DistanceXZ(f.Position, me)))
            {
                Fireplace fire = f.Fire;
                ZNetView zv = fire.GetComponent<ZNetView>();
                if (fire.m_infiniteFuel || fire.m_fuelItem == null || zv == null || !zv.IsValid()) continue;
                float fuel = zv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // A fire with a 10 fuel maximum is skipped from 5 fuel up.
                if (fuel >= fire.m_maxFuel / 2f) continue;
                string name = Utils.GetPrefabName(fire.m_fuelItem.gameObject);
                // What the colony's chests spare of the fuel, and the nearest chest that has some.
                int inChests = 0;
                ColonyBuilding source = null;
                foreach (ColonyBuilding b in ColonyBuilding.All)
                {
                    if (b == null || !b.IsValid || b.ColonyId != colony || b.Storage == null) continue;
                    int spare = b.Stores.Sum(store => store.Spare(name));
                    if (spare <= 0) continue;
                    inChests += spare;
                    if (source == null || Utils.DistanceXZ(b.transform.position, me)
                                          < Utils.DistanceXZ(source.transform.position, me))
                        source = b;
                }
                // FireFuel.ToFetch decides the count from the fuel, the maximum and the chests'
                // total, with 10 kept back.
                int needed = FireFuel.ToFetch(fuel, fire.m_maxFuel, inChests, 10);
                if (needed <= 0 || source == null) continue;
                item = name;
                want = needed;
                chestId = source.Id;
                return f;
            }
            return null;
        }

        /// <summary>Why no fire was chosen to tend, fire by fire, for the log.</summary>
        private string WhyNoFireToTend(float now)
        {
            if (!ColonyConfig.TendFires.Value) return "TendFires off";
            string colony = _citizen.ColonyId;
            List<string> tried = new List<string>();
            foreach (FirePlace f in ColonyPlaces.Fires(colony))
            {
                string why;
                float d = f.Valid ? Utils.DistanceXZ(f.Position, _anchor) : 0f;
                // The same tests as FireToTend, in the same order, each naming why a fire was left
                // out.
                if (!f.Valid) why = "not valid";
                else if (d > 18f) why = string.Format("{0:0} m from their anchor, past {1:0}", d, 18f);
                else if (_skippedFires.IsBlocked(f.Id, now)) why = "skipped after a failed walk";
                else if (_busyFires.IsBlocked(f.Id, now)) why = "busy";
                else if (FreeTimeClaims.TakenByOther(f.Id, f.Position, _citizen.Id)) why = "claimed by another settler";
                else
                {
                    Fireplace fire = f.Fire;
                    ZNetView zv = fire != null ? fire.GetComponent<ZNetView>() : null;
                    if (fire == null || fire.m_infiniteFuel || fire.m_fuelItem == null
                        || zv == null || !zv.IsValid()) why = "takes no fuel";
                    else
                    {
                        float fuel = zv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                        string name = Utils.GetPrefabName(fire.m_fuelItem.gameObject);
                        int inChests = InChests(name);
                        int needed = FireFuel.ToFetch(fuel, fire.m_maxFuel, inChests, 10);
                        why = fuel >= fire.m_maxFuel / 2f
                            ? string.Format("fuel {0:0.0} of {1:0}, past half", fuel, fire.m_maxFuel)
                            : needed <= 0
                                ? string.Format("fuel {0:0.0}, {1} {2} to spare, nothing to fetch", fuel, inChests, name)
                                : string.Format("would be tended (fuel {0:0.0}, {1} {2} to fetch)", fuel, needed, name);
                    }
                }
                tried.Add(string.Format("({0:0}, {1:0}) {2}", f.Position.x, f.Position.z, why));
            }
            return tried.Count == 0 ? "no fires in the colony" : string.Join("; ", tried.ToArray());
        }

        /// <summary>
        /// The spare of an item summed over all the colony's stores.
        /// </summary>
        private int InChests(string item)
        {
            int total = 0;
            foreach (ColonyBuilding b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || b.ColonyId != _citizen.ColonyId || b.Storage == null) continue;
                total += b.Stores.Sum(store => store.Spare(item));
            }
            return total;
        }

        private void StartTending(FirePlace fire, string item, int want, string chestId)
        {
            _tendFire = fire;
            _fuelItem = item;
            _fuelWant = want;
            _fuelChest = chestId;
            _fuelTaken = false;
            // The fire is claimed so no other settler sets out to feed it.
            FreeTimeClaims.TryClaim(fire.Id, fire.Position, _citizen.Id);
            // The whole errand gets 90 s before a new choice.
            _chooseAt = Time.time + 90f;
            SaveDoing(ActivityWords.Token(Leisure.TendFire), "", "");
            Log.Info(string.Format("{0} goes to feed a fire: {1} {2} from {3}",
                                   _citizen.CitizenName, want, item, chestId));
        }

        private void TickTend(float now)
        {
            if (_tendFire == null || !_tendFire.Valid) { _chooseAt = now; return; }
            // Once fed, the settler idles until _chooseAt.
            if (_arrived) { _ai.Idle(); return; }
            // Keep renewing the claim while they are on the way.
            FreeTimeClaims.TryClaim(_tendFire.Id, _tendFire.Position, _citizen.Id);
            if (!_fuelTaken)
            {
                ColonyBuilding chest = ColonyBuilding.FindById(_fuelChest);
                if (chest == null || chest.Storage == null) { _chooseAt = now; return; }
                // Each frame the chest is walked to until ReachRules.MayTake allows taking.
                if (!ReachRules.MayTake(_ai.Reach(chest.transform.position, ReachKind.Chest, _fuelClock,
                                                  "the fire's fuel chest", "take from it"))) return;
                _ai.Idle();
                // Takes what the fire wants, but leaves some fuel in the colony's chests.
                int given = InChests(_fuelItem);
                foreach (StorageModule store in chest.Stores)
                    while (_fuel.Count(_fuelItem) < _fuelWant && given > 10
                           && store.TryTakeItem(_fuelItem, _fuel))
                        given--;
                _citizen.SaveCarry();
                // Nothing taken: the fire is passed over for 20 s.
                if (_fuel.Count(_fuelItem) == 0) { _busyFires.Add(_tendFire.Id, now); _chooseAt = now; return; }
                _fuelTaken = true;
                // Restarts the walk clock for the leg to the fire.
                _startedAt = now;
                return;
            }
            Vector3 at = _tendFire.Position;
            float reach = FreeTimeRules.FeedDistance(_tendFire.Radius);
            Vector3 me = _citizen.transform.position;
            // Too close to feed: the settler first walks out to 0.8 m beyond the feeding distance
            // on their own side.
            if (Utils.DistanceXZ(me, at) < reach - 0.5f)
            {
                Vector3 away = me - at;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                if (!_ai.GoTo(at + (away * (reach + 0.8f)), 0.8f)) return;
            }
            else if (!_ai.GoTo(at, reach)) return;
            _ai.Idle();
            _ai.Face(at);
            ZNetView zv = _tendFire.Fire.GetComponent<ZNetView>();
            if (zv != null && zv.IsValid())
            {
                float fuel = zv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Adds no more than is carried nor than the whole free room: maximum 10 with 6.4
                // fuel gives room 3.
                int add = Mathf.Min(_fuel.Count(_fuelItem), Mathf.FloorToInt(_tendFire.Fire.m_maxFuel - fuel));
                if (add > 0)
                {
                    zv.InvokeRPC("RPC_AddFuelAmount", (float)add);
                    _fuel.Remove(_fuelItem, add);
                    _citizen.SaveCarry();
                    FiresFed++;
                    Log.Info(string.Format("{0} put {1} {2} in the fire at ({3:0}, {4:0}).",
                                           _citizen.CitizenName, add, _fuelItem, at.x, at.z));
                }
            }
            // Done: a 3 s stay, then a new choice; StopTending then returns leftover fuel to the
            // carry.
            _arrived = true;
            _arrivedAt = now;
            _doUntil = now + 3f;
            _chooseAt = now + 3f;
        }

        /// <summary>
        /// Releases the fire claim and moves anything still in hand back to the carry.
        /// </summary>
        private void StopTending()
        {
            if (_tendFire != null) FreeTimeClaims.Release(_tendFire.Id, _citizen.Id);
            _tendFire = null;
            ReturnInHand();
        }

        /// <summary>The game's running attack on a Humanoid, found by reflection; null where the
        /// field cannot be found.</summary>
        private static AccessTools.FieldRef<Humanoid, Attack> AttackRef()
        {
            try { return AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack"); }
            catch (Exception) { return null; }
        }

        internal static int EveningDancesForTest { get; private set; }

        // ----- The pastimes -----

        public Pastime CurrentPastime
        {
            // None outside a pastime even when _pastime still holds a value.
            get { return _doing == Leisure.Pastime ? _pastime : Pastime.None; }
        }

        internal PropPlace PropForTest
        {
            get { return _doing == Leisure.Pastime ? _prop : null; }
        }

        internal Vector3 SpotForTest { get { return _spot; } }
        internal Vector3 StoodAtForTest { get { return _stoodAt; } }

        internal void ForceForTest(Pastime pastime)
        {
            _forcedPastime = pastime;
            _chooseAt = 0f;
        }

        internal void ChooseAgainForTest() { _chooseAt = 0f; }

        /// <summary>
        /// Finds which pastimes are possible now, and fills props with the pieces that have room.
        /// With pastimes switched off, every pastime flag is false.
        /// </summary>
        private PastimeChoices PastimesAtHand(string colony, bool wet, List<FirePlace> fires, bool partner, float now,
                                              List<PropPlace> props)
        {
            props.Clear();
            if (!ColonyConfig.Pastimes.Value)
                return new PastimeChoices(false, false, false, false, false, false, false, false, partner, wet, false, false);
            GroundPoint anchor = Ground(_anchor);
            float[] lives = _citizen.Record.ColonyPos;
            // The home's ground point from a three-number record, or null.
            GroundPoint? home = lives == null || lives.Length != 3
                ? (GroundPoint?)null
                : new GroundPoint(lives[0], lives[2]);
            HashSet<Chair> held = SeatsHeldForTest;
            List<GroundPoint> heldAt = held == null
                ? null
                : held.Where(c => c != null && c.m_attachPoint != null).Select(c => Ground(c.m_attachPoint.position)).ToList();
            foreach (PropPlace p in ColonyPlaces.Props(colony))
            {
                if (!p.Valid) continue;
                // In rain a piece must be roofed, and a target needs a roof over one of its spots.
                if (wet)
                {
                    if (!p.Roofed) continue;
                    if (p.Kind == Prop.Target && !p.Spots.Any(RoofOver)) continue;
                }
                if (_skippedProps.IsBlocked(p.Id, now) || !PastimeRules.InReach(Ground(p.Position), anchor, home)) continue;
                // A piece is dropped when any of its spots, places round it or seats come near a
                // held chair.
                if (heldAt != null
                    && !PastimeRules.ClearOfHeldSeats(p.Spots.Concat(p.Around)
                                                       .Concat(p.Seats.Where(s => s.Valid).Select(s => s.Point))
                                                       .Select(Ground), heldAt))
                    continue;
                if (HasRoom(p)) props.Add(p);
            }
            // A story is possible at any fire in the given list whose story hold is not taken by
            // another.
            bool storyFire = fires.Any(f => !FreeTimeClaims.TakenByOther(StoryHold(f), f.Position, _citizen.Id));
            Func<Prop, bool> has = kind => props.Any(p => p.Kind == kind);
            return new PastimeChoices(has(Prop.Target), has(Prop.Dummy), has(Prop.Table), has(Prop.Pole), storyFire,
                                      has(Prop.Trophy), has(Prop.MapTable), has(Prop.Tame), partner, wet, true, false);
        }

        /// <summary>
        /// A table needs two free seats or two free places round it, a tame animal an unclaimed
        /// hold, any other piece a free spot.
        /// </summary>
        private bool HasRoom(PropPlace p)
        {
            switch (p.Kind)
            {
                case Prop.Table:
                    return !FreeTimeClaims.TakenByOther(p.Id, p.Position, _citizen.Id)
                           && (FreeSeats(p).Count >= 2 || FreeAround(p).Count >= 2);
                case Prop.Tame:
                    return !FreeTimeClaims.TakenByOther(p.Id, p.Position, _citizen.Id);
                default:
                    return FreeSpot(p, _citizen.transform.position) >= 0;
            }
        }

        /// <summary>
        /// The hold id for a story at this fire, kept apart from the fire's own tending claim.
        /// </summary>
        private static string StoryHold(FirePlace fire)
        {
            return fire.Id + "#story";
        }

        /// <summary>
        /// The nearest free spot among the first Capacity spots, at least one: a capacity of 0
        /// still offers spot 0. Returns -1 when none.
        /// </summary>
        private int FreeSpot(PropPlace p, Vector3 near)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < p.Spots.Count && i < Mathf.Max(1, p.Capacity); i++)
            {
                if (!SpotFree(SpotId(p, i), p.Spots[i])) continue;
                float d = Vector3.Distance(p.Spots[i], near);
                if (d >= bestDistance) continue;
                best = i;
                bestDistance = d;
            }
            return best;
        }

        private static string SpotId(PropPlace p, int i)
        {
            return p.Id + "#" + i;
        }

        private List<SeatPlace> FreeSeats(PropPlace table)
        {
            return table.Seats.Where(s => s.Valid && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id)
                                          && !ColonyPlaces.Taken(s, _citizen)).ToList();
        }

        private List<int> FreeAround(PropPlace table)
        {
            var free = new List<int>();
            for (int i = 0; i < table.Around.Count; i++)
            {
                if (SpotFree(table.Id + "#a" + i, table.Around[i])) free.Add(i);
            }
            return free;
        }

        /// <summary>
        /// Free when no other settler holds the claim and nobody stands within 0.6 m of it.
        /// </summary>
        private bool SpotFree(string id, Vector3 at)
        {
            return !FreeTimeClaims.TakenByOther(id, at, _citizen.Id) && OnSpotOf(at) == null;
        }

        /// <summary>
        /// The name of whoever stands on the spot: players first, then citizens outside this
        /// settler's party. With yieldingOnly, PastimeRules.GivesWay decides from arrival, movement
        /// and, for citizens, the ordinal order of ids.
        /// </summary>
        private string OnSpotOf(Vector3 at, bool yieldingOnly = false)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || !Near(player.transform.position, at, OnSpot)) continue;
                if (yieldingOnly && !PastimeRules.GivesWay(_arrived, player.GetVelocity().magnitude > 0.3f, true)) continue;
                return player.GetPlayerName();
            }
            foreach (Citizen c in Citizen.All)
            {
                if (c == null || c == _citizen || !Near(c.transform.position, at, OnSpot)) continue;
                if (_party != null && _party.Members.Any(m => m._citizen == c)) continue;
                if (!yieldingOnly
                    || PastimeRules.GivesWay(_arrived, Moving(c), string.CompareOrdinal(c.Id, _citizen.Id) < 0))
                    return c.CitizenName;
            }
            return null;
        }

        private static bool Moving(Citizen c)
        {
            // Moving means faster than 0.3 m/s.
            return c.Body != null && c.Body.GetVelocity().magnitude > 0.3f;
        }

        private static bool Near(Vector3 a, Vector3 b, float range)
        {
            // Near across the ground and within RingHeight in height.
            return Utils.DistanceXZ(a, b) < range && Mathf.Abs(a.y - b.y) < RingHeight;
        }

        private bool StartPastime(Pastime p, float now, List<PropPlace> props, List<FirePlace> fires,
                                  List<FreeTimeRoutine> partners)
        {
            Vector3 me = _citizen.transform.position;
            bool started;
            switch (p)
            {
                case Pastime.BoardGame: started = StartBoardGame(props, partners, me, now); break;
                case Pastime.Toast: started = StartToast(props, partners, me, now); break;
                case Pastime.Story: started = StartStory(fires, partners, me, now); break;
                case Pastime.Spar: started = StartSpar(partners, me, now); break;
                case Pastime.PetTame: started = StartPetting(props, me); break;
                case Pastime.Stretch:
                case Pastime.Nap: started = StartInTheOpen(p, me); break;
                // The fire dance starts only from the evening.
                case Pastime.FireDance: started = false; break;
                default: started = StartAtSpot(p, props, me); break;
            }
            if (!started)
            {
                Log.Info(string.Format("{0}'s free time: {1} after all can't be (no free spot or partner left); a stroll instead",
                                       _citizen.CitizenName, p));
                return false;
            }
            // No pastime runs past PastimeCap before a new choice.
            _chooseAt = now + PastimeCap;
            return true;
        }

        /// <summary>
        /// Resets the pastime's per-run state; places and party are set by the caller.
        /// </summary>
        private void BeginPastime(Pastime p)
        {
            _pastime = p;
            _loops = 0;
            _pastimeBegun = false;
            _ending = false;
            _stepping = false;
            _lastStepSince = 0f;
            _pastimeCheckAt = 0f;
        }

        private bool StartAtSpot(Pastime p, List<PropPlace> props, Vector3 me)
        {
            Prop kind = PastimeRules.PropOf(p);
            foreach (PropPlace prop in props.Where(x => x.Kind == kind).OrderBy(x => Vector3.Distance(x.Position, me)))
            {
                int spot = FreeSpot(prop, me);
                if (spot < 0) continue;
                BeginPastime(p);
                _prop = prop;
                // Claims the spot under the piece's id and index.
                TakeSpot(spot, SpotId(prop, spot), prop.Spots[spot]);
                SaveDoing(ActivityWords.Token(p), "", "");
                LogPastime(PropWord(kind), "alone");
                return true;
            }
            return false;
        }

        private void TakeSpot(int index, string id, Vector3 at)
        {
            _spotIndex = index;
            _spotId = id;
            _spot = at;
            FreeTimeClaims.TryClaim(id, at, _citizen.Id);
        }

        /// <summary>
        /// The hold is claimed under the party's id, so all members share it; if another holds it,
        /// null is returned and nothing else has changed.
        /// </summary>
        private Party NewParty(Pastime p, string holdId, Vector3 holdAt)
        {
            var party = new Party
            {
                Id = "party" + (++s_parties) + ":" + _citizen.Id,
                Pastime = p,
                Leader = this,
                HoldId = holdId ?? "",
                HoldAt = holdAt
            };
            if (party.HoldId.Length > 0 && !FreeTimeClaims.TryClaim(party.HoldId, holdAt, party.Id)) return null;
            BeginPastime(p);
            _party = party;
            party.Members.Add(this);
            return party;
        }

        /// <summary>
        /// The joiner's own activity is stopped before the leader's party takes them in.
        /// </summary>
        private void JoinPastime(Party party, float now)
        {
            StopActivity();
            Begin(Leisure.Pastime, now);
            BeginPastime(party.Pastime);
            _party = party;
            party.Members.Add(this);
            _chooseAt = now + PastimeCap;
        }

        private bool StartBoardGame(List<PropPlace> props, List<FreeTimeRoutine> partners, Vector3 me, float now)
        {
            // Only the first partner is asked to play.
            FreeTimeRoutine partner = partners.FirstOrDefault();
            if (partner == null) return false;
            foreach (PropPlace table in props.Where(x => x.Kind == Prop.Table).OrderBy(x => Vector3.Distance(x.Position, me)))
            {
                List<SeatPlace> seats = FreeSeats(table);
                if (seats.Count < 2) continue;
                // The two seats furthest apart, the nearer one theirs.
                SeatPlace mine = null;
                SeatPlace theirs = null;
                float apart = -1f;
                for (int i = 0; i < seats.Count; i++)
                {
                    for (int j = i + 1; j < seats.Count; j++)
                    {
                        float d = Vector3.Distance(seats[i].Point, seats[j].Point);
                        if (d <= apart) continue;
                        apart = d;
                        mine = seats[i];
                        theirs = seats[j];
                    }
                }
                if (Vector3.Distance(theirs.Point, me) < Vector3.Distance(mine.Point, me))
                {
                    SeatPlace swap = mine;
                    mine = theirs;
                    theirs = swap;
                }
                Party party = NewParty(Pastime.BoardGame, table.Id, table.Position);
                if (party == null) continue;
                partner.JoinPastime(party, now);
                // The winner is drawn now and shown at the end by TickEnding.
                party.Winner = Rng.Next(2) == 0 ? this : partner;
                _prop = partner._prop = table;
                SitAtGame(mine);
                partner.SitAtGame(theirs);
                SaveDoing(ActivityWords.Token(Pastime.BoardGame), partner._citizen.CitizenName, partner._citizen.Id);
                partner.SaveDoing(ActivityWords.Token(Pastime.BoardGame), _citizen.CitizenName, _citizen.Id);
                LogPastime("table", partner._citizen.CitizenName);
                return true;
            }
            return false;
        }

        private void SitAtGame(SeatPlace seat)
        {
            _gameSeat = seat;
            FreeTimeClaims.TryClaim(seat.Id, seat.Point, _citizen.Id);
            // The seat's approach becomes the walk's spot, as for a free-time seat.
            _spot = SeatApproach(seat, out _gameSeatReach);
        }

        private bool StartToast(List<PropPlace> props, List<FreeTimeRoutine> partners, Vector3 me, float now)
        {
            if (partners.Count == 0) return false;
            foreach (PropPlace table in props.Where(x => x.Kind == Prop.Table).OrderBy(x => Vector3.Distance(x.Position, me)))
            {
                List<int> around = FreeAround(table);
                if (around.Count < 2) continue;
                // Guests are limited by the Toast's player count and by the places left round the
                // table after the host's.
                List<FreeTimeRoutine> guests = partners
                    .Take(Mathf.Min(PastimeRules.MaxPlayers(Pastime.Toast) - 1, around.Count - 1)).ToList();
                Party party = NewParty(Pastime.Toast, table.Id, table.Position);
                if (party == null) continue;
                foreach (FreeTimeRoutine guest in guests) guest.JoinPastime(party, now);
                // Members take the nearest free place in join order, host first.
                foreach (FreeTimeRoutine member in party.Members)
                {
                    Vector3 from = member._citizen.transform.position;
                    int spot = around.OrderBy(x => Vector3.Distance(table.Around[x], from)).First();
                    around.Remove(spot);
                    member._prop = table;
                    member.TakeSpot(spot, table.Id + "#a" + spot, table.Around[spot]);
                    // The host names the first guest, each guest the host.
                    FreeTimeRoutine with = member == this ? guests[0] : this;
                    member.SaveDoing(ActivityWords.Token(Pastime.Toast), with._citizen.CitizenName, with._citizen.Id);
                }
                LogPastime("table", ChatPairing.Names(guests.Select(o => o._citizen.CitizenName).ToList()));
                return true;
            }
            return false;
        }

        private bool StartStory(List<FirePlace> fires, List<FreeTimeRoutine> partners, Vector3 me, float now)
        {
            if (partners.Count == 0) return false;
            foreach (FirePlace fire in fires.Where(f => f.Valid && f.Burning
                                                        && !FreeTimeClaims.TakenByOther(StoryHold(f), f.Position, _citizen.Id))
                                            .OrderBy(f => Vector3.Distance(f.Position, me)))
            {
                // Asks for one place per settler, up to the Story's player count.
                List<KeyValuePair<int, Vector3>> spots =
                    StorySpots(fire, me, Mathf.Min(partners.Count + 1, PastimeRules.MaxPlayers(Pastime.Story)));
                if (spots.Count < 2) continue;
                // At most three listeners, and never more than places left beside the teller's.
                List<FreeTimeRoutine> listeners = partners.Take(Mathf.Min(3, spots.Count - 1)).ToList();
                Party party = NewParty(Pastime.Story, StoryHold(fire), fire.Position);
                if (party == null) continue;
                foreach (FreeTimeRoutine listener in listeners) listener.JoinPastime(party, now);
                // Member i takes place i, so the teller, first in the party, gets the first place
                // found.
                for (int i = 0; i < party.Members.Count; i++)
                {
                    FreeTimeRoutine member = party.Members[i];
                    member._storyFire = fire;
                    member.TakeSpot(i, fire.Id + "#p" + spots[i].Key, spots[i].Value);
                    if (member == this) member.SaveDoing(ActivityWords.Token(Pastime.Story), "", "");
                    else member.SaveDoing("$vc_doing_listening", _citizen.CitizenName, _citizen.Id);
                }
                LogPastime("fire", ChatPairing.Names(listeners.Select(o => o._citizen.CitizenName).ToList()) + " listening");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places round the fire at 60-degree steps from the side facing the teller, tried in the
        /// order 0, 60, 300, 120, 240 and 180 degrees; each is ranked alone and must be free.
        /// </summary>
        private List<KeyValuePair<int, Vector3>> StorySpots(FirePlace fire, Vector3 me, int count)
        {
            var spots = new List<KeyValuePair<int, Vector3>>();
            Vector3 centre = fire.Position;
            Vector3 toMe = me - centre;
            toMe.y = 0f;
            if (toMe.sqrMagnitude < 0.01f) toMe = Vector3.forward;
            toMe.Normalize();
            // At least StoryRing from the fire, further for a wider fire.
            float ring = Mathf.Max(StoryRing, Gathering.InnerFor(fire.Radius));
            int[] order = { 0, 1, 5, 2, 4, 3 };
            StandAsk ask = AtFireAsk(centre, null, CoreVectors.V(me), 1000);
            foreach (int place in order)
            {
                if (spots.Count >= count) break;
                Vector3 at = centre + Quaternion.Euler(0f, 60f * place, 0f) * toMe * ring;
                string id = fire.Id + "#p" + place;
                ask.Candidates = new List<Vec3> { CoreVectors.V(at) };
                ask.Own = p => SpotFree(id, CoreVectors.U(p));
                StandResult result = StandPlace.Rank(ask, _ai.Stand);
                if (result.Found) spots.Add(new KeyValuePair<int, Vector3>(place, CoreVectors.U(result.Spot)));
            }
            return spots;
        }

        private bool StartSpar(List<FreeTimeRoutine> partners, Vector3 me, float now)
        {
            foreach (FreeTimeRoutine partner in partners)
            {
                Vector3 theirs = partner._citizen.transform.position;
                ChatMeeting meeting;
                if (!ChooseMeeting(me, theirs, _citizen.ColonyId, out meeting)) continue;
                float dx = meeting.Second.X - meeting.First.X;
                float dz = meeting.Second.Z - meeting.First.Z;
                float apart = Mathf.Sqrt(dx * dx + dz * dz);
                if (apart < 0.01f) continue;
                // Moves both spots along the line so they stand SparGap apart: 1.0 m apart moves
                // each 0.3 m out, 2.0 m apart moves each 0.2 m in.
                float widen = (SparGap - apart) / 2f / apart;
                var spar = new ChatMeeting(new GroundPoint(meeting.First.X - dx * widen, meeting.First.Z - dz * widen),
                                           new GroundPoint(meeting.Second.X + dx * widen, meeting.Second.Z + dz * widen));
                // The spar is dropped for this partner if a wall stands between the spots or
                // either spot lacks room from others and from pastime spots.
                if (WallBetween(Spot(spar.First, me), Spot(spar.Second, theirs))
                    || !SparClear(Spot(spar.First, me), partner) || !SparClear(Spot(spar.Second, theirs), partner))
                    continue;
                // A spar has no hold, so the party always forms.
                Party party = NewParty(Pastime.Spar, "", Vector3.zero);
                partner.JoinPastime(party, now);
                _spot = Spot(spar.First, me);
                partner._spot = Spot(spar.Second, theirs);
                SaveDoing(ActivityWords.Token(Pastime.Spar), partner._citizen.CitizenName, partner._citizen.Id);
                partner.SaveDoing(ActivityWords.Token(Pastime.Spar), _citizen.CitizenName, _citizen.Id);
                LogPastime("open", partner._citizen.CitizenName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Room is kept from bodies and active pastime spots, excluding the partner, and from every
        /// pastime piece's spots.
        /// </summary>
        private bool SparClear(Vector3 at, FreeTimeRoutine partner)
        {
            List<Vec3> others = OwnRoomOthers(partner);
            foreach (PropPlace p in ColonyPlaces.Props(_citizen.ColonyId))
            {
                if (p.Valid) others.AddRange(p.Spots.Select(CoreVectors.V));
            }
            return OwnRoomAt(at, others, false);
        }

        private bool StartPetting(List<PropPlace> props, Vector3 me)
        {
            foreach (PropPlace tame in props.Where(x => x.Kind == Prop.Tame && x.Creature != null)
                                            .OrderBy(x => Vector3.Distance(x.Position, me)))
            {
                // The animal itself is claimed; a claim held by another moves on to the next
                // animal.
                if (!FreeTimeClaims.TryClaim(tame.Id, tame.Position, _citizen.Id)) continue;
                BeginPastime(Pastime.PetTame);
                _prop = tame;
                _spotId = tame.Id;
                _spot = TameSpot(tame);
                string name = Localization.instance != null
                    ? Localization.instance.Localize(tame.Creature.m_name)
                    : tame.Creature.m_name;
                SaveDoing(ActivityWords.Token(Pastime.PetTame), name, "");
                LogPastime(name, "alone");
                return true;
            }
            return false;
        }

        /// <summary>
        /// PastimeRules.TameAsk picks a spot by the animal on the settler's side; 1.2 m towards the
        /// settler is the fallback.
        /// </summary>
        private Vector3 TameSpot(PropPlace tame)
        {
            Vector3 at = tame.Position;
            Vector3 me = _citizen.transform.position;
            Vector3 toMe = me - at;
            toMe.y = 0f;
            if (toMe.sqrMagnitude < 0.01f) toMe = Vector3.forward;
            Vector3 fallback = at + toMe.normalized * 1.2f;
            StandAsk ask = PastimeRules.TameAsk(CoreVectors.V(at), CoreVectors.V(at + toMe),
                                                StandWorld.Fires(_citizen.ColonyId),
                                                StandWorld.Bodies(_citizen, false, null), StandWorld.Doors());
            return _ai.Stand.Pick(ask, fallback, me);
        }

        /// <summary>
        /// A nap always looks for a stroll spot, a stretch only when the settler lacks room where
        /// they stand; up to four spots are tried and the pastime starts only with room.
        /// </summary>
        private bool StartInTheOpen(Pastime p, Vector3 me)
        {
            if (p == Pastime.Nap && EnvMan.IsWet()) return false;
            Vector3 spot = me;
            if (p == Pastime.Nap || !ClearForOwn(me))
            {
                spot = StrollSpot(me);
                for (int tries = 0; tries < 3 && !ClearForOwn(spot); tries++) spot = StrollSpot(me);
                if (!ClearForOwn(spot)) return false;
            }
            BeginPastime(p);
            _spot = spot;
            SaveDoing(ActivityWords.Token(p), "", "");
            LogPastime("open", "alone");
            return true;
        }

        private bool ClearForOwn(Vector3 at)
        {
            return OwnRoomAt(at, OwnRoomOthers(null), true);
        }

        private List<Vec3> OwnRoomOthers(FreeTimeRoutine partner)
        {
            List<Vec3> others = StandWorld.Bodies(_citizen, false, partner != null ? partner._citizen : null);
            foreach (FreeTimeRoutine other in s_active)
            {
                if (other != this && other != partner && other._doing == Leisure.Pastime)
                    others.Add(CoreVectors.V(other._spot));
            }
            return others;
        }

        /// <summary>
        /// A spot has its own room when it stands as given, keeps OwnRoom from others and, if
        /// asked, StrollDoorClearance from doors, and is not on a seat piece.
        /// </summary>
        private bool OwnRoomAt(Vector3 at, List<Vec3> others, bool doors)
        {
            return StandPlace.Rank(new StandAsk
            {
                Anchor = CoreVectors.V(at), Ground = StandOn.AsGiven, Candidates = new List<Vec3> { CoreVectors.V(at) },
                Fires = StandWorld.Fires(_citizen.ColonyId), Others = others, OthersGap = OwnRoom,
                Doors = doors ? StandWorld.Doors() : null, DoorGap = StrollDoorClearance,
                Own = spot => StandWorld.SeatPieceUnder(CoreVectors.U(spot)) == null
            }, _ai.Stand).Found;
        }

        private void LogPastime(string where, string with)
        {
            Log.Info(string.Format("{0}'s free time: {1} at the {2} ({3})", _citizen.CitizenName, _pastime, where, with));
        }

        private static string PropWord(Prop kind)
        {
            switch (kind)
            {
                case Prop.Target: return "target";
                case Prop.Dummy: return "dummy";
                case Prop.Table: return "table";
                case Prop.Pole: return "pole";
                case Prop.Fire: return "fire";
                case Prop.Trophy: return "trophy";
                case Prop.MapTable: return "map table";
                case Prop.Tame: return "tame animal";
                default: return "open";
            }
        }

        /// <summary>
        /// Once a second the pastime is checked for its end and its claims renewed; then the walk,
        /// the ending, waiting for the party, the switch to ending at _doUntil, and play.
        /// </summary>
        private void TickPastime(float now)
        {
            if (now >= _pastimeCheckAt)
            {
                _pastimeCheckAt = now + 1f;
                string over = PastimeOver(now);
                if (over != null)
                {
                    Log.Info(string.Format("{0}'s {1} stops: {2}; they choose again", _citizen.CitizenName, _pastime, over));
                    _chooseAt = now;
                    return;
                }
                RenewPastimeClaims(now);
            }
            if (!_arrived)
            {
                if (!WalkToPastime(now)) return;
                ArrivePastime(now);
                return;
            }
            if (_ending)
            {
                TickEnding(now);
                return;
            }
            if (_party != null && !_party.Begun)
            {
                if (!_stepping) _ai.Idle();
                FacePastime();
                // Every member waits until all have arrived; whoever sees that first begins the
                // party, and Begun then stops the others.
                if (!_party.Members.All(m => m._arrived)) return;
                BeginParty(now);
            }
            if (now >= _doUntil)
            {
                StartEnding(now);
                return;
            }
            PlayPastime(now);
        }

        /// <summary>
        /// Returns why the pastime must stop, or null to carry on.
        /// </summary>
        private string PastimeOver(float now)
        {
            if (_party != null)
            {
                _party.Members.RemoveAll(m => m._citizen == null);
                if (!_party.Members.Contains(this)) return "the party broke up";
                // Too few members stop a party only before its end time; once Until has passed the
                // ending runs its course.
                if (now < _party.Until && _party.Members.Count < PastimeRules.MinPlayers(_pastime)) return "too few are left";
                if (_pastime == Pastime.Story && !_party.Members.Contains(_party.Leader)) return "the teller left";
            }
            Prop kind = PastimeRules.PropOf(_pastime);
            if (kind == Prop.Fire)
            {
                if (_storyFire == null || !_storyFire.Valid || !_storyFire.Burning) return "the fire is out";
            }
            else if (kind != Prop.None)
            {
                if (_prop == null || !_prop.Valid)
                    return kind != Prop.Tame ? "the " + PropWord(kind) + " is gone" : "the animal is gone";
            }
            if (_gameSeat != null)
            {
                if (!_gameSeat.Valid) return "the chair is gone";
                if (_arrived ? ColonyPlaces.PlayerSitsOn(_gameSeat) : ColonyPlaces.Taken(_gameSeat, _citizen))
                    return "someone took the chair";
            }
            else if (_pastime != Pastime.Spar && _pastime != Pastime.PetTame && _pastime != Pastime.Stretch
                     && _pastime != Pastime.Nap)
            {
                // For pastimes played on a spot, someone who will not give way on it stops the
                // pastime.
                string onSpot = OnSpotOf(_spot, true);
                if (onSpot != null) return onSpot + " stands on their spot";
            }
            if (EnvMan.IsWet() && !Sheltered()) return "it rains on it";
            return null;
        }

        /// <summary>
        /// Stretching counts as sheltered; naps, spars and petting never do; pieces count when
        /// roofed, and targets also need a roof over the spot.
        /// </summary>
        private bool Sheltered()
        {
            if (_pastime == Pastime.Stretch) return true;
            Prop kind = PastimeRules.PropOf(_pastime);
            if (kind == Prop.Fire) return _storyFire != null && _storyFire.Roofed;
            if (kind == Prop.Target) return _prop != null && _prop.Roofed && RoofOver(_spot);
            if (kind != Prop.None && kind != Prop.Tame && _prop != null) return _prop.Roofed;
            return false;
        }

        private static bool RoofOver(Vector3 at)
        {
            if (s_roofOverMask == 0) s_roofOverMask = LayerMask.GetMask("piece", "piece_nonsolid");
            return Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, 20f, s_roofOverMask);
        }

        /// <summary>
        /// Renews the claims each second: the spot or the animal's hold, the game chair, and the
        /// party's hold under the party id.
        /// </summary>
        private void RenewPastimeClaims(float now)
        {
            string id = _citizen.Id;
            if (_spotId.Length > 0)
                FreeTimeClaims.TryClaim(_spotId, _prop != null && _prop.Kind == Prop.Tame ? _prop.Position : _spot, id);
            if (_gameSeat != null && _gameSeat.Valid) FreeTimeClaims.TryClaim(_gameSeat.Id, _gameSeat.Point, id);
            if (_party != null && _party.HoldId.Length > 0)
                FreeTimeClaims.TryClaim(_party.HoldId, _party.HoldAt, _party.Id);
        }

        /// <summary>
        /// Returns true once the settler is at the pastime; seated games use the seat rules,
        /// petting follows the animal, other pastimes walk and, where PastimeRules.OnTheSpot wants
        /// it, take last steps.
        /// </summary>
        private bool WalkToPastime(float now)
        {
            if (_gameSeat != null)
            {
                Vector3 me = _citizen.transform.position;
                bool near = CanSitFrom(_ai, me, _gameSeat, _gameSeatReach);
                if (!near && !_ai.GoTo(_spot, 0.8f)) return false;
                _ai.Idle();
                // A chair that cannot be sat on makes the settler choose again.
                if ((!near && CantSitFromWalksEnd(_ai, me, _gameSeat, _gameSeatReach))
                    || ColonyPlaces.Taken(_gameSeat, _citizen) || !_pose.SitOn(_gameSeat.Chair, FloorSide(_gameSeat)))
                {
                    _chooseAt = now;
                    return false;
                }
                return true;
            }
            if (_pastime == Pastime.PetTame && _prop != null && _prop.Valid)
            {
                // The animal moves, so its spot is worked out again each second.
                if (now >= _petAimAt)
                {
                    _petAimAt = now + 1f;
                    _spot = TameSpot(_prop);
                }
                Vector3 me = _citizen.transform.position;
                // Near enough means within 1.6 m of the animal and PetSpotWithin of the spot.
                if (Utils.DistanceXZ(me, _prop.Position) <= 1.6f && Utils.DistanceXZ(me, _spot) <= PetSpotWithin)
                    return true;
                return _ai.GoTo(_spot, 0.8f);
            }
            if (_lastStepSince <= 0f)
            {
                if (!_ai.GoTo(_spot, 0.8f)) return false;
                if (!PastimeRules.OnTheSpot(_pastime)) return true;
                _lastStepSince = now;
                _ai.NewLegs();
            }
            if (!_ai.StepOnto(_spot, now - _lastStepSince)) return false;
            _lastStepSince = 0f;
            return true;
        }

        private void ArrivePastime(float now)
        {
            _ai.Idle();
            // Remembered so blows can step back here.
            _stoodAt = _citizen.transform.position;
            _arrived = true;
            _arrivedAt = now;
            // A pole dancer's first move comes 10 to 15 s in, other pastimes loop after 1 to 2 s.
            _nextLoopAt = now + (_pastime == Pastime.PoleDance
                ? ModRandom.Range("pastime", _citizen.CitizenName, 10f, 15f)
                : ModRandom.Range("pastime", _citizen.CitizenName, 1f, 2f));
            if (_party != null) return;
            // A party's clock starts in BeginParty; a solo pastime's starts once, so arriving
            // again after the animal wandered keeps the first clock.
            if (_pastimeBegun) return;
            _pastimeBegun = true;
            _doUntil = now + PastimeRules.DoSeconds(_pastime, Rng.NextDouble());
            _chooseAt = _doUntil + EndingSeconds + 1f;
        }

        /// <summary>
        /// Starts the party's shared clock for all members; the leader acts after 0.5 s, the others
        /// after 2 to 4 s.
        /// </summary>
        private void BeginParty(float now)
        {
            Party party = _party;
            party.Until = now + PastimeRules.DoSeconds(party.Pastime, Rng.NextDouble());
            foreach (FreeTimeRoutine member in party.Members)
            {
                member._pastimeBegun = true;
                member._doUntil = party.Until;
                member._chooseAt = party.Until + EndingSeconds + 1f;
                member._nextLoopAt = now + (member == party.Leader
                    ? 0.5f
                    : ModRandom.Range("pastime", _citizen.CitizenName, 2f, 4f));
            }
            Log.Info(string.Format("{0}'s {1} begins: {2}", _citizen.CitizenName, party.Pastime,
                                   string.Join(", ", party.Members.Select(m => m._citizen.CitizenName))));
        }

        /// <summary>
        /// Where the settler faces, or null for none: the other sparrer, the teller for listeners,
        /// the listeners' average position for the teller, otherwise the piece.
        /// </summary>
        private Vector3? FaceTarget()
        {
            switch (_pastime)
            {
                case Pastime.BoardGame:
                case Pastime.Stretch:
                case Pastime.Nap:
                    return null;
                case Pastime.Spar:
                {
                    FreeTimeRoutine other = _party == null ? null : _party.Members.FirstOrDefault(m => m != this);
                    if (other == null || other._citizen == null) return null;
                    return other._citizen.transform.position;
                }
                case Pastime.Story:
                {
                    if (_party == null || _storyFire == null) return null;
                    if (_party.Leader != this)
                        return _party.Leader._citizen != null
                            ? _party.Leader._citizen.transform.position
                            : _storyFire.Position;
                    List<FreeTimeRoutine> listeners = _party.Members.Where(m => m != this && m._citizen != null).ToList();
                    if (listeners.Count == 0) return _storyFire.Position;
                    Vector3 sum = Vector3.zero;
                    foreach (FreeTimeRoutine listener in listeners) sum += listener._citizen.transform.position;
                    // Three listeners at x of 0, 3 and 6 have the teller face x 3.
                    return sum / listeners.Count;
                }
                default:
                    if (_prop == null || !_prop.Valid) return null;
                    return _prop.Position;
            }
        }

        private void FacePastime()
        {
            Vector3? target = FaceTarget();
            if (target.HasValue) _ai.Face(target.Value);
        }

        private bool FacingPastime(float now)
        {
            Vector3? target = FaceTarget();
            // After 3 s since arriving a settler counts as facing anyway.
            return !target.HasValue || _ai.IsFacing(target.Value) || now - _arrivedAt > 3f;
        }

        private void PlayPastime(float now)
        {
            // A pole dancer moving between spots keeps walking.
            if (_stepping)
            {
                TickPoleDance(now);
                return;
            }
            _ai.Idle();
            if (_pose.Current == SettlerPose.Kind.None) FacePastime();
            switch (_pastime)
            {
                case Pastime.Archery:
                    TickArchery(now);
                    return;
                case Pastime.WeaponPractice:
                case Pastime.Spar:
                    TickBlows(now);
                    return;
                case Pastime.Toast:
                    Every(now, ToastGestures, 6f, 10f);
                    return;
                case Pastime.PoleDance:
                    TickPoleDance(now);
                    return;
                case Pastime.Story:
                    TickStory(now);
                    return;
                case Pastime.Admire:
                    // Admire gives a single thumbs-up, then _nextLoopAt 0 ends the loop.
                    if (_nextLoopAt > 0f && now >= _nextLoopAt && FacingPastime(now))
                    {
                        _pose.Gesture("emote_thumbsup");
                        _nextLoopAt = 0f;
                    }
                    return;
                case Pastime.Map:
                    Every(now, new[] { "emote_point" }, 8f, 12f);
                    return;
                case Pastime.Stretch:
                    if (now >= _nextLoopAt)
                    {
                        // Flex and bow alternate: after a flex the next comes in 3 to 4 s, after a
                        // bow in 8 to 12 s.
                        _pose.Gesture(_loops % 2 == 0 ? "emote_flex" : "emote_bow");
                        _loops++;
                        _nextLoopAt = now + (_loops % 2 == 1
                            ? ModRandom.Range("pastime", _citizen.CitizenName, 3f, 4f)
                            : ModRandom.Range("pastime", _citizen.CitizenName, 8f, 12f));
                    }
                    return;
                case Pastime.Nap:
                    // The rest pose is held once the settler stands still.
                    if (_pose.Current != SettlerPose.Kind.Rest && Still(now)) _pose.Hold(SettlerPose.Kind.Rest);
                    return;
                case Pastime.PetTame:
                    TickPetting(now);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Plays a random gesture from the list when due, with no pose held and while facing, then
        /// sets the next in min to max seconds.
        /// </summary>
        private void Every(float now, string[] gestures, float min, float max)
        {
            if (now < _nextLoopAt || _pose.Current != SettlerPose.Kind.None || !FacingPastime(now)) return;
            _pose.Gesture(gestures[Rng.Next(gestures.Length)]);
            _nextLoopAt = now + ModRandom.Range("pastime", _citizen.CitizenName, min, max);
        }

        /// <summary>
        /// Holds the draw flag for DrawSeconds, then plays the bow's shot animation; the next draw
        /// is 4 to 6 s after the draw began.
        /// </summary>
        private void TickArchery(float now)
        {
            if (!_bowOut) ShowBow();
            if (_drawUntil > 0f)
            {
                if (now < _drawUntil) return;
                _pose.SetFlag(_drawState, false);
                if (_pose.Has(_shot)) _pose.Gesture(_shot);
                _drawUntil = 0f;
                return;
            }
            if (now < _nextLoopAt || !FacingPastime(now) || !NoAttackUnderway()) return;
            _pose.SetFlag(_drawState, true);
            _drawUntil = now + DrawSeconds;
            _nextLoopAt = now + ModRandom.Range("pastime", _citizen.CitizenName, 4f, 6f);
        }

        /// <summary>
        /// Shows a bow from the item database in the left hand and notes its draw flag and shot;
        /// _bowOut is set first so a missing bow is not looked for every frame.
        /// </summary>
        private void ShowBow()
        {
            _bowOut = true;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Bow") : null;
            ItemDrop bow = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            VisEquipment equipment = _citizen.GetComponent<VisEquipment>();
            if (bow == null || equipment == null || _citizen.Body == null) return;
            Attack attack = bow.m_itemData.m_shared.m_attack;
            _drawState = SettlerPose.BowDrawFlag();
            _shot = attack == null ? "" : attack.m_attackAnimation ?? "";
            SettlerPose.Practising(_citizen.Body, true);
            _handsHiddenForBow = _citizen.Body.HideHandItems(false, false);
            equipment.SetLeftItem(BowHash, 0, 1);
        }

        /// <summary>
        /// Lowers the bow and gives the hands back: hidden hand items are shown again, otherwise
        /// the game's equipment setup runs.
        /// </summary>
        private void PutBowAway()
        {
            if (!_bowOut) return;
            _bowOut = false;
            _pose.SetFlag(_drawState, false);
            _drawUntil = 0f;
            Humanoid body = _citizen != null ? _citizen.Body : null;
            if (body == null) return;
            SettlerPose.Practising(body, false);
            if (_handsHiddenForBow && s_showHandItems != null)
                s_showHandItems.Invoke(body, new object[] { false, false });
            else
                s_setupEquipment?.Invoke(body, null);
            _handsHiddenForBow = false;
        }

        /// <summary>
        /// Clears a bow shown in the left hand when the settler's inventory holds no real bow.
        /// </summary>
        private void PutAwayLeftoverBow()
        {
            ZNetView zv = _citizen.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid() || zv.GetZDO().GetInt(ZDOVars.s_leftItem, 0) != BowHash
                || _citizen.Body == null) return;
            if (_citizen.Body.GetInventory() != null
                && _citizen.Body.GetInventory().GetAllItems()
                           .Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Bow"))
                return;
            s_setupEquipment?.Invoke(_citizen.Body, null);
        }

        /// <summary>
        /// True only when there is a body, it is not attacking, and no attack is running in the
        /// game's field.
        /// </summary>
        private bool NoAttackUnderway()
        {
            return _citizen.Body != null && !_citizen.Body.InAttack()
                   && (s_currentAttack == null || s_currentAttack(_citizen.Body) == null);
        }

        private void Swing()
        {
            Humanoid body = _citizen.Body;
            string swing = SwingOf(body.GetCurrentWeapon());
            if (!_pose.Has(swing) && body.m_unarmedWeapon != null) swing = SwingOf(body.m_unarmedWeapon.m_itemData);
            if (_pose.Has(swing)) _pose.Gesture(swing);
        }

        /// <summary>
        /// The attack animation to play: chained attacks use the first link, "0", and attacks with
        /// several random animations get a number drawn by ModRandom.Range from 0 to their count.
        /// </summary>
        private static string SwingOf(ItemDrop.ItemData weapon)
        {
            Attack attack = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_attack : null;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return "";
            if (attack.m_attackChainLevels > 1) return attack.m_attackAnimation + "0";
            if (attack.m_attackRandomAnimations >= 2)
                return attack.m_attackAnimation + ModRandom.Range("pastime", "swing", 0, attack.m_attackRandomAnimations);
            return attack.m_attackAnimation;
        }

        /// <summary>
        /// Steps back to _stoodAt when knocked off it, otherwise swings when due.
        /// PastimeRules.StepBack is asked first as if the way were clear, and only if that says
        /// step is it asked again with the real clearance.
        /// </summary>
        private void TickBlows(float now)
        {
            if (!NoAttackUnderway()) return;
            bool stepping = _backSince > 0f;
            Vector3 me = _citizen.transform.position;
            Vector3? face = FaceTarget();
            float off = Utils.DistanceXZ(me, _stoodAt);
            float since = stepping ? now - _backSince : 0f;
            BackStep step = PastimeRules.StepBack(off, stepping, since, true);
            if (step == BackStep.Step)
                step = PastimeRules.StepBack(off, stepping, since, face.HasValue && _ai.StepClear(_stoodAt));
            if (step == BackStep.Step)
            {
                if (!stepping) _backSince = now;
                _ai.StepFacing(_stoodAt, face.Value);
                return;
            }
            if (step == BackStep.StandHere)
            {
                // When the way back is blocked or takes too long, where they stand becomes their
                // spot.
                Log.Info(string.Format("{0}'s {1}: stands where they are, {2:0.00} m off their spot ",
                                       _citizen.CitizenName, _pastime, Utils.DistanceXZ(me, _stoodAt))
                         + "(" + (stepping ? "not back in time" : "the way back blocked") + ")");
                _stoodAt = me;
            }
            if (stepping || step == BackStep.StandHere) _ai.Idle();
            _backSince = 0f;
            if (now < _nextLoopAt || !FacingPastime(now)) return;
            Swing();
            if (_pastime != Pastime.Spar)
            {
                _nextLoopAt = now + ModRandom.Range("pastime", _citizen.CitizenName, 2f, 3f);
                return;
            }
            FreeTimeRoutine other = _party == null ? null : _party.Members.FirstOrDefault(m => m != this);
            // In a spar the swinger waits two turns and the other one, so they swing in turn 2.2 s
            // apart.
            _nextLoopAt = now + 2f * SparTurnSeconds;
            if (other != null) other._nextLoopAt = now + SparTurnSeconds;
        }

        private bool Still(float now)
        {
            // Still means over 0.5 s after arriving and slower than 0.15 m/s.
            return now - _arrivedAt > 0.5f && _citizen.Body != null && _citizen.Body.GetVelocity().magnitude < 0.15f;
        }

        /// <summary>
        /// Dances at a pole spot, and every 5 s after the first wait moves to the next free spot
        /// round the pole; with four spots, from spot 1 it tries 2, 3 and 0.
        /// </summary>
        private void TickPoleDance(float now)
        {
            if (_stepping)
            {
                if (!_ai.GoTo(_spot, 0.8f)) return;
                _ai.Idle();
                _stepping = false;
                _arrivedAt = now;
                _nextLoopAt = now + ModRandom.Range("pastime", _citizen.CitizenName, 10f, 15f);
                return;
            }
            if (_pose.Current != SettlerPose.Kind.Dance && Still(now)) _pose.Hold(SettlerPose.Kind.Dance);
            if (now < _nextLoopAt || _prop == null) return;
            _nextLoopAt = now + 5f;
            for (int i = 1; i < _prop.Spots.Count; i++)
            {
                int next = (_spotIndex + i) % _prop.Spots.Count;
                if (!SpotFree(SpotId(_prop, next), _prop.Spots[next])) continue;
                _pose.Stand();
                FreeTimeClaims.Release(_spotId, _citizen.Id);
                TakeSpot(next, SpotId(_prop, next), _prop.Spots[next]);
                _stepping = true;
                return;
            }
        }

        private void TickStory(float now)
        {
            if (_party == null) return;
            if (_party.Leader == this)
            {
                Every(now, TellerGestures, 5f, 8f);
                return;
            }
            // Listeners at odd places sit when dry, the rest stand and gesture.
            if (_party.Members.IndexOf(this) % 2 == 1 && !EnvMan.IsWet())
            {
                if (_pose.Current == SettlerPose.Kind.None && FacingPastime(now)) _pose.SitGround();
                return;
            }
            if (_pose.Current == SettlerPose.Kind.Ground) _pose.Stand();
            Every(now, ListenerGestures, 8f, 14f);
        }

        private void TickPetting(float now)
        {
            if (_prop == null || !_prop.Valid) return;
            // An animal that wandered beyond PetLost sends the settler walking again.
            if (Utils.DistanceXZ(_citizen.transform.position, _prop.Position) > PetLost)
            {
                _pose.Stand();
                _arrived = false;
                _startedAt = now;
                _petAimAt = 0f;
                return;
            }
            if (_pose.Current != SettlerPose.Kind.Kneel && FacingPastime(now) && Still(now))
                _pose.Hold(SettlerPose.Kind.Kneel);
        }

        /// <summary>
        /// Stands, puts the bow away and starts the end: board games and spars get a closing
        /// gesture at 0.8 s and 3 s of ending, others end at once.
        /// </summary>
        private void StartEnding(float now)
        {
            _ending = true;
            _stepping = false;
            _pose.Stand();
            PutBowAway();
            bool withEnd = _pastime == Pastime.BoardGame || _pastime == Pastime.Spar;
            _endGestureAt = withEnd ? now + 0.8f : 0f;
            _doUntil = now + (withEnd ? EndingSeconds : 0f);
            _chooseAt = _doUntil;
        }

        private void TickEnding(float now)
        {
            _ai.Idle();
            if (_endGestureAt > 0f && now >= _endGestureAt)
            {
                _endGestureAt = 0f;
                // Sparrers laugh, the board game's winner cheers and the loser shrugs.
                string gesture = _pastime == Pastime.Spar
                    ? "emote_laugh"
                    : _party != null && _party.Winner == this ? "emote_cheer" : "emote_shrug";
                _pose.Gesture(gesture);
            }
            if (now >= _doUntil) _chooseAt = now;
        }

        /// <summary>
        /// Ends a pastime: a begun one is recorded for the day, claims and the game seat are given
        /// back, and the party is left.
        /// </summary>
        private void StopPastime()
        {
            if (_pastime == Pastime.None) return;
            PutBowAway();
            if (_pastimeBegun && _citizen != null) _citizen.NotePastime(_pastime, Today());
            if (_spotId.Length > 0) FreeTimeClaims.Release(_spotId, _citizen.Id);
            if (_gameSeat != null)
            {
                FreeTimeClaims.Release(_gameSeat.Id, _citizen.Id);
                _lastSeatId = _gameSeat.Id;
            }
            LeaveParty();
            ClearPastime();
        }

        private void ClearPastime()
        {
            _pastime = Pastime.None;
            _prop = null;
            _storyFire = null;
            _gameSeat = null;
            _spotId = "";
            _party = null;
            _pastimeBegun = false;
            _ending = false;
            _stepping = false;
            _drawUntil = 0f;
        }

        /// <summary>
        /// Leaves the party; if enough stay and the teller was not the one leaving, the party goes
        /// on. Otherwise the hold is released and, before the end time, the rest choose again.
        /// </summary>
        private void LeaveParty()
        {
            Party party = _party;
            _party = null;
            if (party == null || !party.Members.Remove(this)) return;
            float now = Time.time;
            if (party.Members.Count >= PastimeRules.MinPlayers(party.Pastime)
                && !(party.Pastime == Pastime.Story && party.Leader == this)) return;
            if (party.HoldId.Length > 0) FreeTimeClaims.Release(party.HoldId, party.Id);
            if (now < party.Until)
            {
                foreach (FreeTimeRoutine member in party.Members) member._chooseAt = now;
            }
        }

        /// <summary>
        /// Blocks the pastime's piece or story fire after a failed walk.
        /// </summary>
        private void SkipPastimePlace(float now)
        {
            if (_prop != null) _skippedProps.Add(_prop.Id, now);
            if (_storyFire != null) _skippedFires.Add(_storyFire.Id, now);
        }

        /// <summary>
        /// The world day, or 0 without the environment.
        /// </summary>
        private static int Today()
        {
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>
        /// Only a standing settler at a fire, with no seat, in dry weather and with pastimes on
        /// dances, one turn in three.
        /// </summary>
        private bool EveningDance(float now)
        {
            if (!ColonyConfig.Pastimes.Value || !_eveningAtFire || _eveningSits || _seat != null || EnvMan.IsWet())
                return false;
            if (!EveningDanceForTest && Rng.Next(3) != 0) return false;
            _pose.Hold(SettlerPose.Kind.Dance);
            _danceUntil = now + ModRandom.Range("pastime", _citizen.CitizenName, 15f, 25f);
            SaveDoing(ActivityWords.Token(Pastime.FireDance), "", "");
            EveningDancesForTest++;
            _citizen.NotePastime(Pastime.FireDance, Today());
            Log.Info(_citizen.CitizenName + "'s free time: FireDance at the fire (the evening)");
            return true;
        }

        /// <summary>
        /// Stands up, returns to the evening's doing and waits 10 to 20 s for the next gesture.
        /// </summary>
        private void EndEveningDance(float now)
        {
            _pose.Stand();
            _danceUntil = 0f;
            SaveDoing(ActivityWords.Token(Leisure.Evening), "", "");
            _nextGestureAt = now + ModRandom.Range("pastime", _citizen.CitizenName, EveningPlaceSeconds, 20f);
        }

        // ----- Carrying stock to where it is missing -----

        private CarryLoad _stock { get { return _citizen.InHand; } }

        /// <summary>
        /// Items delivered by all settlers' stock runs.
        /// </summary>
        internal static int StockCarried { get; private set; }

        /// <summary>What a chest of the colony lacks and which chest can spare it, for a stock run.</summary>
        private StockRun StockToCarry(float now)
        {
            if (!ColonyConfig.CarryToStock.Value) return null;
            string colony = _citizen.ColonyId;
            // CourierRules.FreeTimeCarries decides from whether a courier works the storehouse.
            if (!CourierRules.FreeTimeCarries(HasCourier(colony))) return null;

            var needs = new List<StockNeed>();
            var have = new List<StockSource>();
            Dictionary<string, StorageModule> chests = new Dictionary<string, StorageModule>();
            foreach (ColonyBuilding b in ColonyBuilding.All)
            {
                // Only valid colony buildings with storage, a stock list and an id take part.
                if (b == null || !b.IsValid || b.ColonyId != colony || b.Storage == null || b.Stock == null
                    || b.Id.Length == 0) continue;
                chests[b.Id] = b.Storage;
                GroundPoint at = Ground(b.transform.position);
                var contents = b.Storage.Contents();
                StockList stock = b.Stock.List;
                IReadOnlyDictionary<string, int> working = b.Storage.Working;
                IReadOnlyDictionary<string, int> ordered = b.Storage.Ordered;
                // A need is food as a whole ("*food") or a carried item, and not skipped.
                foreach (var lack in StockRules.Short(contents, stock, StorageModule.IsFood))
                    if (lack.Item == "*food" || StorageModule.Carried(lack.Item))
                        if (!_skippedRuns.IsBlocked(StockRuns.ClaimKey(b.Id, lack.Item), now))
                            needs.Add(new StockNeed { BuildingId = b.Id, At = at,
                                                      Item = lack.Item, Missing = lack.Amount });
                var spareByItem = new Dictionary<string, int>();
                foreach (KeyValuePair<string, int> held in contents)
                {
                    // Spare in the main storage counts only carried items, as StockRules.Spare
                    // works it out from stock, work and orders.
                    int spare = StorageModule.Carried(held.Key)
                        ? StockRules.Spare(contents, stock, held.Key, StorageModule.IsFood, false, working,
                                            ordered)
                        : 0;
                    if (spare > 0) spareByItem[held.Key] = spare;
                }
                // What the building's other stores hold is all spare.
                foreach (StorageModule store in b.Stores)
                {
                    if (store == b.Storage) continue;
                    foreach (KeyValuePair<string, int> held in store.Contents())
                        if (StorageModule.Carried(held.Key))
                            spareByItem[held.Key] = (spareByItem.TryGetValue(held.Key, out int c) ? c : 0)
                                                    + held.Value;
                }
                foreach (KeyValuePair<string, int> held in spareByItem)
                    have.Add(new StockSource { BuildingId = b.Id, At = at, Item = held.Key,
                                               Spare = held.Value });
            }
            if (needs.Count == 0) return null;
            // Sources are ordered by food value, lowest first, with non-food at 0, and
            // StockRuns.Choose sees them in that order.
            have = have.OrderBy(s => StorageModule.IsFood(s.Item) ? FoodItems.Value(s.Item) : 0f).ToList();
            Vector3 me = _citizen.transform.position;
            return StockRuns.Choose(needs, have, Ground(me),
                                    key => FreeTimeClaims.TakenByOther(key, me, _citizen.Id),
                                    StorageModule.IsFood,
                                    (building, item) => chests.TryGetValue(building, out StorageModule s)
                                                        && s.CanTake(item));
        }

        /// <summary>Whether the colony has a storehouse with a worker of its own to do the carrying.</summary>
        internal static bool HasCourier(string colony)
        {
            if (string.IsNullOrEmpty(colony)) return false;
            foreach (ColonyBuilding b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || !b.IsStorehouse || b.ColonyId != colony) continue;
                WorkerModule w = b.GetComponent<WorkerModule>();
                List<Citizen> live; List<RosterEntry> asleep;
                // A storehouse counts when it has any worker, awake or asleep.
                if (w != null && w.Workers(out live, out asleep) && live.Count + asleep.Count > 0) return true;
            }
            return false;
        }

        private void StartCarrying(StockRun run)
        {
            _run = run;
            _runKey = StockRuns.ClaimKey(run.To, run.Need);
            _stockTaken = false;
            // The run is claimed by need and building so no other settler carries the same need.
            FreeTimeClaims.TryClaim(_runKey, _citizen.transform.position, _citizen.Id);
            // The whole run gets 90 s before a new choice.
            _chooseAt = Time.time + 90f;
            SaveCarrying(run.Amount);
            Log.Info(string.Format("{0} goes to carry {1} {2} from {3} to {4} (it keeps {5})",
                                   _citizen.CitizenName, run.Amount, run.Item, run.From, run.To,
                                   run.Need));
        }

        private void TickCarry(float now)
        {
            if (_run == null) { _chooseAt = now; return; }
            // Once delivered, the settler idles until _chooseAt.
            if (_arrived) { _ai.Idle(); return; }
            // Keep renewing the claim while they are on the way.
            FreeTimeClaims.TryClaim(_runKey, _citizen.transform.position, _citizen.Id);
            if (!_stockTaken)
            {
                ColonyBuilding from = ColonyBuilding.FindById(_run.From);
                if (from == null || from.Storage == null) { _chooseAt = now; return; }
                if (!ReachRules.MayTake(_ai.Reach(from.transform.position, ReachKind.Chest, _stockClock,
                                                  "the chest to carry from", "take from it"))) return;
                _ai.Idle();
                _ai.Face(from.transform.position);
                bool held = false;
                foreach (StorageModule store in from.Stores)
                {
                    // Takes from the source's stores until the run's amount is held.
                    if (_stock.Count(_run.Item) >= _run.Amount) break;
                    if (store.Spare(_run.Item) <= 0) continue;
                    // A store another holds is passed over and remembered.
                    if (store.Claim() != StorageModule.Access.Ready) { held = true; continue; }
                    while (_stock.Count(_run.Item) < _run.Amount && store.TryTakeItem(_run.Item, _stock)) { }
                }
                // Nothing taken yet while a store was busy: try again next frame.
                if (held && _stock.Count(_run.Item) == 0) return;
                _citizen.SaveCarry();
                // Nothing taken at all: the run is skipped for 300 s.
                if (_stock.Count(_run.Item) == 0) { _skippedRuns.Add(_runKey, now); _chooseAt = now; return; }
                _stockTaken = true;
                _startedAt = now;
                SaveCarrying(_stock.Count(_run.Item));
                return;
            }
            ColonyBuilding to = ColonyBuilding.FindById(_run.To);
            if (to == null || to.Storage == null) { _chooseAt = now; return; }
            if (!ReachRules.MayTake(_ai.Reach(to.transform.position, ReachKind.Chest, _stockClock,
                                              "the chest to carry to", "put it in"))) return;
            _ai.Idle();
            _ai.Face(to.transform.position);
            int before = _stock.Count(_run.Item);
            // A busy chest means trying again next frame.
            if (to.Storage.TryDeposit(_stock) == StorageModule.DepositResult.Busy) return;
            // Only the run's item counts as delivered.
            int delivered = before - _stock.Count(_run.Item);
            _citizen.SaveCarry();
            StockCarried += delivered;
            // Nothing delivered: the run is skipped for 300 s.
            if (delivered == 0) _skippedRuns.Add(_runKey, now);
            Log.Info(string.Format("{0} brought {1} {2} to {3} (it keeps {4}).", _citizen.CitizenName,
                                   delivered, _run.Item, _run.To, _run.Need));
            _arrived = true;
            _arrivedAt = now;
            _doUntil = now + 3f;
            _chooseAt = now + 3f;
        }

        private void StopCarrying()
        {
            if (_runKey.Length > 0) FreeTimeClaims.Release(_runKey, _citizen.Id);
            _runKey = "";
            _run = null;
            ReturnInHand();
        }

        /// <summary>
        /// Moves everything in hand back to the settler's carry and saves it.
        /// </summary>
        private void ReturnInHand()
        {
            if (_citizen.InHand.Total == 0) return;
            foreach (string item in _citizen.InHand.ItemNames)
                _citizen.Carry.Add(item, _citizen.InHand.Count(item));
            _citizen.InHand.Clear();
            _citizen.SaveCarry();
        }

        private void SaveCarrying(int amount)
        {
            // Writes the doing with the count and item name, and the target building's name token
            // when it has one.
            ColonyBuilding to = ColonyBuilding.FindById(_run.To);
            string what = amount + " " + ItemToken(_run.Item);
            SaveDoing(ActivityWords.Token(Leisure.CarryStock), what,
                      to != null && to.Type != null ? to.Type.NameToken : "");
        }

        private static string ItemToken(string item)
        {
            // The item's display name token, or the prefab name when it is not found.
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            if (drop == null) return item;
            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// A built evening ring: its centre, member count, time built, inner radius and the places
        /// found.
        /// </summary>
        private sealed class EveningRing
        {
            public Vector3 Centre;
            public int Count;
            public float At;
            public float Inner;
            public readonly List<Vector3> Spots = new List<Vector3>();
        }

        /// <summary>
        /// A pastime shared by several routines: Until stays at float.MaxValue until BeginParty
        /// sets it, HoldId is empty for no hold, and Winner is drawn only for a board game.
        /// </summary>
        private sealed class Party
        {
            public string Id;
            public Pastime Pastime;
            public FreeTimeRoutine Leader;
            public Vector3 HoldAt;
            public FreeTimeRoutine Winner;
            public bool Begun { get { return Until != float.MaxValue; } }
            public readonly List<FreeTimeRoutine> Members = new List<FreeTimeRoutine>();
            public float Until = float.MaxValue;
            public string HoldId = "";
        }
    }
}
