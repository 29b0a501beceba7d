/*
 * Runs one settler's guard duty. Every tick, Tick refreshes borrowed gear at a slow interval and
 * sweeps for hostile creatures once a second. It then hands a snapshot of his state to
 * GuardBrain.Decide and carries out the single action returned: keep watch, fight, retreat to
 * heal, walk a patrol round, carry ballista ammunition, or wait for a weapon. Weapons, shields,
 * ammunition and armour are fresh copies made from the item database, so the colony's chests keep
 * their items, and Stop takes the copies away again. Where he stands depends on the tower's doors,
 * an attached guard post, or a ring round a town hall alarm, and his place among the other guards
 * follows ordinal id order. Static collections shared by every guard track who is out on a round,
 * which guard may choose an alarm spot this frame, and when each colony last heard a raid call.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Construction;
using Vec3 = VikingColonies.Core.Vec3;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// Equips the best weapon the colony has, keeps watch on the tower,
    /// and fights back when something hostile comes close.
    /// </summary>
    public class GuardJob : Job
    {
        /// <summary>
        /// ChooseGear scans every colony chest, so it runs at most once per this many seconds.
        /// _gearTimer starts at zero, so the first tick chooses at once.
        /// </summary>
        private const float GearCheckSeconds = 5f;
        /// <summary>
        /// LookRound is the costly sweep for targets. It runs once per this interval, not every
        /// frame.
        /// </summary>
        private const float LookSeconds = 1f;
        private const float PlaceSeconds = 1.5f;
        /// <summary>
        /// How close GoTo must bring him to the post or rest spot before the walk counts as done.
        /// </summary>
        private const float PostReach = 1f;
        /// <summary>
        /// Lowest melee reach used when the weapon's own attack range is shorter. It is also the
        /// stopping distance when a bowman walks toward a target he cannot see.
        /// </summary>
        private const float MinReach = 1.5f;
        /// <summary>
        /// Heal gives HealPerSecond times this interval in one step per interval. The amount per
        /// second stays the same whatever this value is.
        /// </summary>
        private const float HealEverySeconds = 1f;
        /// <summary>
        /// Beyond this many metres the bowman walks closer. GoTo then aims for 60% of it, which is
        /// 15 m.
        /// </summary>
        private const float ShootRange = 25f;
        private const float TooClose = 5f;        // here they back off before shooting
        /// <summary>
        /// Size of the ammunition stack copied into his inventory. ChooseGear replaces the stack
        /// once it falls below 10.
        /// </summary>
        private const int AmmoInHand = 20;
        private const float ShieldRange = 5f;        // the shield goes up when something this close
        private const float StrikeGuard = 0.6f;        // a pause after a swing long enough to see it end
        /// <summary>
        /// Scratch collections shared by every guard. LookRound clears both at the start of each
        /// sweep, so their contents only mean something inside one call.
        /// </summary>
        private static readonly List<Character> s_nearby = new List<Character>();
        private static readonly HashSet<Character> s_seen = new HashSet<Character>();
        /// <summary>
        /// Layer mask for sight lines. It stays 0 until InSight first builds it.
        /// </summary>
        private static int s_sightMask;             // what a shot from the post is stopped by
        /// <summary>
        /// Counts the blocks reported through NoteBlock, summed over all guards.
        /// </summary>
        internal static int BlocksForTest;
        internal static readonly HashSet<string> BlockedForTest = new HashSet<string>();
        /// <summary>
        /// Harmony field reference to the character's private blocking flag. Block writes it
        /// directly to raise or lower the shield.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> s_blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        /// <summary>
        /// Harmony field reference to the humanoid's private draw-time field. Shoot writes it
        /// before each shot.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> s_drawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        /// <summary>
        /// Frame number in which some guard last ran the full alarm spot search. AlarmPost lets
        /// only one guard do that search per frame.
        /// </summary>
        private static int s_alarmChoiceFrame = -1;
        /// <summary>
        /// Guards out on a round or still on their way home. MateOnRound reads it so a tower sends
        /// one walker at a time. Entries leave through Stop, through the coming-home check in Tick,
        /// or when MateOnRound prunes guards that are no longer out.
        /// </summary>
        private static readonly HashSet<GuardJob> s_onRound = new HashSet<GuardJob>();

        private readonly ShotTally _shots = new ShotTally();
        private readonly ColonyBuilding _tower;
        private readonly WatchtowerModule _module;
        /// <summary>
        /// Fed how far he still wants to back away from a close target. When it reports him stuck,
        /// he is marked cornered and shoots from where he stands.
        /// </summary>
        private readonly StuckDetector _backStuck = new StuckDetector(0.5f, 3.0);
        /// <summary>
        /// True when the current target was taken up only to drive it out of the colony. It changes
        /// his status text from fighting to driving off.
        /// </summary>
        private bool _drivingOff;
        /// <summary>
        /// Ids of characters he has turned away from. GivenUpStill asks it whether an id is still
        /// blocked.
        /// </summary>
        private readonly TargetBlacklist _givenUp = new TargetBlacklist(60.0);
        /// <summary>
        /// Prefab names of the borrowed copies, empty when he holds none. ChooseGear compares
        /// against them to decide whether to borrow again.
        /// </summary>
        private string _weaponPrefab = "";
        private string _shieldPrefab = "";
        private string _ammoPrefab = "";
        /// <summary>
        /// Negative infinity makes the first CountPlaces call count at once.
        /// </summary>
        private float _placeAt = float.NegativeInfinity;
        /// <summary>
        /// Chosen armour: slot to prefab, and prefab to quality. Same compares both maps so the
        /// body is only re-dressed when something changed.
        /// </summary>
        private Dictionary<string, string> _armour = new Dictionary<string, string>();
        private Dictionary<string, int> _armourQuality = new Dictionary<string, int>();
        /// <summary>
        /// The copies in his inventory, null when absent. Armed is simply whether _weapon is set.
        /// </summary>
        private ItemDrop.ItemData _weapon, _shield, _ammo;
        /// <summary>
        /// True only when the chosen gear is ranged and an ammunition copy was actually added.
        /// </summary>
        private bool _ranged;
        private float _gearTimer, _lookTimer, _healTimer;
        /// <summary>
        /// Angle added to his side angle for the current glance. _glanceAt is when the next glance
        /// is drawn; zero restarts the glance cycle.
        /// </summary>
        private float _glance;
        private float _glanceAt;
        /// <summary>
        /// Cache for Sees: _seesPlayer holds the answer for _sightFor until _sightAt.
        /// </summary>
        private float _sightAt;
        private bool _watchingPlayer;
        private bool _seesPlayer;
        private Player _sightFor;
        private bool _glanceRestarted;              // a player seen, then lost, starts looking again at once
        /// <summary>
        /// Last outward direction from the tower to his post, flattened to the ground. Used to
        /// measure his heading.
        /// </summary>
        private Vector3 _watchOut;
        private SettlerHeadLook _headLook;
        /// <summary>
        /// Places set by CountPlaces: his rank at the tower, his rank among the colony's guards,
        /// and how many guards the colony has.
        /// </summary>
        private int _towerPlace = 0;
        private int _alarmPlace = 0;
        private int _alarmGuards = 0;
        /// <summary>
        /// An x of NaN marks "no cached alarm spot". The distance to a NaN vector is NaN, so
        /// AlarmPost's "within 0.1 m" test fails and a fresh spot is chosen.
        /// </summary>
        private Vector3 _alarmSpotFor = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// Start at -1 so they never match a real place or guard count.
        /// </summary>
        private int _alarmSpotPlace = -1, _alarmSpotGuards = -1;
        private Vector3 _alarmSpot;
        private float _alarmSpotCheckedAt;
        /// <summary>
        /// Whether the chosen alarm spot had a walkable way to it. GuardPosts.RecheckWay decides
        /// from this whether to test the way again.
        /// </summary>
        private bool _alarmSpotWithWay;
        /// <summary>
        /// Passed as MaxHeightOff when ranking ground round an alarm.
        /// </summary>
        private const float AlarmHeightOff = 3f;
        /// <summary>
        /// DefaultPost cache, keyed on the construction plan, the house and the tower position.
        /// </summary>
        private IReadOnlyList<PlannedPiece> _postPlan;
        private HouseRecord _postHouse;
        private Vector3 _postFrom;
        private Vector3 _postAt;
        private Character _target;
        /// <summary>
        /// Target health seen at the last check. A drop means a blow landed, which resets
        /// _harmedAt.
        /// </summary>
        private float _targetHealth;
        private float _harmedAt;
        /// <summary>
        /// Last time the target was seen going for someone of the colony. Negative infinity until
        /// then.
        /// </summary>
        private float _targetAttackedAt = float.NegativeInfinity;
        /// <summary>
        /// Seconds without progress before giving up. It is set from the distance when the target
        /// is taken, then reset to 15 after every landed blow.
        /// </summary>
        private float _giveUpAfter = 15f;
        /// <summary>
        /// Set by LookRound when the current target still qualifies in this sweep. StillAfter
        /// passes it to GivesUp and uses it to word the log.
        /// </summary>
        private bool _targetInWatch;
        /// <summary>
        /// Keeps the "ranks it last" log to once per target.
        /// </summary>
        private bool _staleTold;
        /// <summary>
        /// When each id was given up. GivenUpStill weighs this against ColonyHurts to take a
        /// blocked creature up again early.
        /// </summary>
        private readonly Dictionary<string, float> _givenUpAt = new Dictionary<string, float>();
        /// <summary>
        /// Also read by Tick: a stop recorded within 0.5 m of the current post counts as being at
        /// the post, even when he stands more than 2 m away.
        /// </summary>
        private Vector3? _stoppedShortOf;      // where the last walk stopped: retrying it doesn't move him
        /// <summary>
        /// Centre and radius he may chase within. SetTarget sets them to the tower, then LookRound
        /// overwrites them with the sweep's own choice.
        /// </summary>
        private Vector3 _leashCentre;
        private float _leashRadius;
        /// <summary>
        /// When a walk first ended while he was still beyond bow range. Negative infinity when not
        /// in that state.
        /// </summary>
        private float _wayEndedAt = float.NegativeInfinity;
        /// <summary>
        /// Time until which he keeps the shield up after the target starts a strike.
        /// </summary>
        private float _guardUntil = float.NegativeInfinity;
        private bool _retreating;
        /// <summary>
        /// The falling edge of InAttack marks when his own swing ended. _swungAt records that time.
        /// </summary>
        private bool _wasInAttack;
        private float _swungAt = float.NegativeInfinity;
        private float _shotAt = float.NegativeInfinity;
        /// <summary>
        /// When he came into melee reach, -1 while out of reach.
        /// </summary>
        private float _inReachAt = -1f;
        /// <summary>
        /// Set when backing off gets stuck. He then shoots from close range until the target is 7 m
        /// off.
        /// </summary>
        private bool _cornered;
        private bool _targetWasStriking;
        /// <summary>
        /// Next time the "closes on it to shoot" line may be logged, so it appears every 5 s at
        /// most.
        /// </summary>
        private float _approachLogAt;
        private readonly ShieldGuard _shieldGuard = new ShieldGuard();
        /// <summary>
        /// The action of the last tick. It is null before the first, and Tick logs each change.
        /// </summary>
        private GuardAction? _lastAction;

        // loading of ballistas along patrol
        private const float BallistaCheckSeconds = 30f;
        // A wall between him and the chest or the ballista for this long makes him
        // give the errand up (what he holds goes back) and rest before trying again.
        private const float WalledPatience = 60f;
        /// <summary>
        /// Seconds during which FindBallista takes no new errand after a walled-in failure.
        /// </summary>
        private const float WalledRest = 300f;
        /// <summary>
        /// -1 when not walled in. One clock is shared by the walks to the chest and to the
        /// ballista, through WalledTooLong.
        /// </summary>
        private float _walledSince = -1f;
        private float _ammoRestUntil = float.NegativeInfinity;
        /// <summary>
        /// Starts far in the past, so the first TakesLoadBack check sees no recent failure.
        /// </summary>
        private float _loadBackFailedAt = -1000f;
        /// <summary>
        /// The first ballista search comes 5 s after the job starts, later ones every
        /// BallistaCheckSeconds.
        /// </summary>
        private float _ballistaTimer = 5f;
        private Turret _ballista;
        private string _ballistaAmmo = "";
        private int _ballistaWant;                  // what it has room for; what is in the chest is not known until the walk there
        private string _ballistaChest = "";
        private bool _ammoTaken;                     // the ammunition is in its hands
        /// <summary>
        /// Separate reach clocks for the walk to the chest and the walk to the ballista.
        /// </summary>
        private readonly ReachClock _ammoClock = new ReachClock();
        private readonly ReachClock _ballistaClock = new ReachClock();
        internal static int LoadedForTest;
        internal static int RoundsForTest;

        // the round they walk around the town
        private float _patrolAt;
        private Round _round;
        /// <summary>
        /// Stops of the last round, handed to the planner for the next round.
        /// </summary>
        private List<string> _lastStops;
        /// <summary>
        /// Time the last round ended, while he is still counted as coming home. -1 otherwise.
        /// </summary>
        private float _comingHomeSince = -1f;
        private readonly List<float> _arrivalsForTest = new List<float>();
        /// <summary>
        /// Keeps the "waits for his mate" log to once until the next round starts.
        /// </summary>
        private bool _waitNoted;
        private RoundPlan _plannedForTest;
        internal bool ForcePauseNextForTest;
        internal int SkipsForTest;

        /// <summary>
        /// Returns true once a wall has stood in the way for longer than WalledPatience. Any other
        /// result clears the clock, and the first walled result starts it. When it fires, it clears
        /// the clock, sets a rest of WalledRest and logs. Example: walled from t=100, it returns
        /// false up to t=160, true on the first check after that, and FindBallista then refuses
        /// errands until 300 s later.
        /// </summary>
        private bool WalledTooLong(ReachResult result, string what)
        {
            if (result != ReachResult.Walled) { _walledSince = -1f; return false; }
            if (_walledSince < 0f) _walledSince = UnityEngine.Time.time;
            if (UnityEngine.Time.time - _walledSince <= WalledPatience) return false;
            _walledSince = -1f;
            _ammoRestUntil = UnityEngine.Time.time + WalledRest;
            Log.Info(string.Format("{0} {1} for now: a wall stands between, no way round found in {2:0} s",
                Citizen.CitizenName, what, WalledPatience));
            return true;
        }

        public GuardJob(Citizens.Citizen citizen, CitizenAI ai, ColonyBuilding tower) : base(citizen, ai)
        {
            _tower = tower;
            _module = tower != null ? tower.GetComponent<WatchtowerModule>() : null;
            // The first round comes after a delay from GuardDuty.PatrolDelay, fed a random value
            // keyed on his name. _patrolAt is never left at zero.
            _patrolAt = UnityEngine.Time.time + GuardDuty.PatrolDelay(ModRandom.Value("jitter",
                Citizen != null ? Citizen.CitizenName : ""));
        }

        public bool Armed { get { return _weapon != null; } }
        public bool Retreating { get { return _retreating; } }

        /// <summary>Whether he is hurt badly enough to leave the fight and rest.</summary>
        internal bool HurtNow()
        {
            Humanoid hurt = Citizen != null ? Citizen.Body : null;
            if (hurt == null) return _retreating;
            _retreating = Armed && Enabled && GuardRules.Retreating(_retreating,
                hurt.GetHealthPercentage(), ColonyConfig.RetreatHealth.Value, 0.8f);
            return _retreating;
        }
        public Character Target { get { return _target; } }

        /// <summary>How long since his target last went for someone of the colony.</summary>
        internal float SinceTargetAttacked { get { return UnityEngine.Time.time - _targetAttackedAt; }}
        internal Character TargetForTest { get { return _target; } }
        public string WeaponPrefab { get { return _weaponPrefab; } }
        public string AmmoPrefab { get { return _ammoPrefab; } }
        public bool Ranged { get { return _ranged; } }
        public IReadOnlyDictionary<string, string> Armour { get { return _armour; } }

        /// <summary>
        /// With no watchtower module he is a warrior and his orders are to patrol.
        /// </summary>
        private GuardRole Role { get { return (_module != null) ? _module.Role : GuardRole.Warrior; } }

        private GuardOrders Orders { get { return (_module != null) ? _module.Orders : GuardOrders.Patrol; } }

        // Whether the colony's town hall has raised the alarm, and where.
        private bool Alarm(out Vector3 at) { return TownHallModule.ColonyAlarmFor(Citizen.ColonyId, out at); }

        private static bool Enabled { get { return ColonyConfig.GuardsEnabled.Value; } }

        /// <summary>
        /// One guard step. Bail out first when there is no tower or he must wait for room. Refresh
        /// gear and retreat state, drop or keep the target, and sweep for targets. Then work out
        /// post, home spot and round state, ask GuardBrain.Decide for an action, tidy what the
        /// other actions leave behind, and run the chosen branch.
        /// </summary>
        public override void Tick(float dt)
        {
            // No tower means nothing to guard: he idles as unemployed and his head turns back.
            if (_tower == null)
            {
                Citizen.Status = "$vc_status_unemployed";
                Ai.Idle();
                HeadLook(null);
                return;
            }
            if (WaitsForRoom(_tower))
            {
                // kept out of the watch: leaves the fight and puts his load away
                ForgetTarget();
                DropErrand();
                HeadLook(null);
                return;
            }

            // _gearTimer starts at zero, so gear is chosen on the first tick.
            _gearTimer -= dt;
            if (_gearTimer <= 0)
            {
                _gearTimer = GearCheckSeconds;
                ChooseGear();
            }
            // Runs every tick, so a weapon put away while his hands were busy comes back out.
            HoldGear();

            Humanoid body = Citizen.Body;
            // HurtNow runs before the target checks, so a guard who starts retreating drops his
            // target this same tick.
            HurtNow();
            // ReferenceEquals lets a destroyed Unity object, which compares equal to null, still
            // reach StillAfter. StillAfter rejects it, and ForgetTarget then ends the swing log.
            if (!ReferenceEquals(_target, null) && !StillAfter(_target)) ForgetTarget();
            if (_retreating || !Armed || !Enabled)
            {
                ForgetTarget();
            }
            else
            {
                _lookTimer -= dt;
                if (_lookTimer <= 0)
                {
                    _lookTimer = LookSeconds;
                    LookRound();
                }
            }
            // Read once, so the hold check and the decision both see the same answer.
            bool loading = LoadingAllowed;
            // When GuardBrain says what he holds has no place now, the errand ends and the
            // ammunition goes into his load.
            if (GuardBrain.DropsWhatHeHolds(loading, _ballista != null, Citizen.InHand.Total > 0, OnRounds, Ai.InFreeTime))
            {
                DropErrand();
            }
            Vector3 post = Post();
            // Where he goes back to rest or wait: the tower's own post away from an alarm.
            Vector3 keptOut = ((_tower != null && !Alarm(out _))
                ? DefaultPost() + _tower.transform.right * GuardPosts.Offset(_towerPlace) : post);
            HomeSpot = keptOut;
            // Horizontal distance from the post, given to AtPost and shown in the log.
            float walked = Utils.DistanceXZ(Citizen.transform.position, post);
            bool alarm = Alarm(out _);
            bool roundDue = RoundDue(alarm);
            // A spot where ReturnToPost gave up within 0.5 m of the current post counts as
            // arrived.
            bool atPost = _stoppedShortOf.HasValue &&
                          Utils.DistanceXZ(_stoppedShortOf.Value, post) < 0.5f;
            // The decision sees only this snapshot. Everything it needs, such as the round due
            // check, has to be worked out before this point.
            GuardAction now = GuardBrain.Decide(new GuardSituation
            {
                HasWeapon = Armed,
                Retreating = _retreating,
                HasTarget = _target != null,
                AtPost = GuardRules.AtPost(_lastAction == GuardAction.OnWatch, walked, atPost),
                PatrolDue = roundDue,
                Patrolling = _round != null,
                Loading = loading && (_ballista != null || Citizen.InHand.Total > 0),
            });

            if (now != _lastAction)
            {
                // The log detail names the target and its distance from the tower when fighting,
                // or how far he stands from the post when on watch.
                string detail = (now == GuardAction.Fight && _target != null
                    ? " (" + _target.m_name + " " + Utils.DistanceXZ(_target.transform.position, _tower.transform.position).ToString("0.0") +
                      " m from the tower)"
                    : "")
                    + (now == GuardAction.OnWatch ? " (" + walked.ToString("0.00") + " m from the post)" : "");
                Log.Info(string.Format("{0}: {1} -> {2}", Citizen.CitizenName,
                    _lastAction == null ? "start" : _lastAction.ToString(), now) + detail);
                _lastAction = now;
            }
            // Once StillComingHome says he is no longer coming home, he leaves s_onRound, so a
            // mate at his tower may start a round.
            if (_comingHomeSince >= 0 && !GuardRounds.StillComingHome(now == GuardAction.OnWatch, alarm,
                Orders == GuardOrders.HoldPost, UnityEngine.Time.time - _comingHomeSince))
            {
                _comingHomeSince = -1f; s_onRound.Remove(this);
            }
            // The shield is only up during a fight.
            if (now != GuardAction.Fight) Block(false);
            if (now == GuardAction.Fight || now == GuardAction.Patrol || now == GuardAction.Loading)
                _stoppedShortOf = null;         // he came away from that stop: on his way again
            if (now != GuardAction.OnWatch && now != GuardAction.Loading && _ballista != null && !_ammoTaken)
                _ballista = null;               // decided against it before the ammunition was taken; nothing is lost
            if (now != GuardAction.OnWatch)
            {
                _glanceAt = 0f;
                _watchingPlayer = false;
                _glanceRestarted = false;
                // It stays away between one stop and the next: Patrol points it themselves.
                if (now != GuardAction.Patrol) HeadLook(null);
            }
            if (now != GuardAction.Patrol && _round != null)
            {
                // Whatever took him off the walk, he comes back to it where it is.
                _round.Interrupted = true;
            }
            switch (now)
            {
                case GuardAction.NeedsWeapon:
                    Citizen.Status = Role == GuardRole.Archer ? "$vc_status_needs $vc_a_bow" : "$vc_status_needs $vc_a_weapon";
                    WaitNear(keptOut, PostReach);
                    break;
                case GuardAction.Retreat:
                    Citizen.Status = "$vc_status_resting_hurt";
                    // GoTo returns true once the walk is over. He then stands and heals in
                    // one-second steps.
                    if (Ai.GoTo(keptOut, PostReach, true))
                    {
                        Ai.Idle();
                        Heal(dt);
                    }
                    break;
                case GuardAction.Fight:
                    Citizen.Status = (_drivingOff ? "$vc_status_driving_off " : "$vc_status_fighting ") + _target.m_name;
                    // _ranged also requires an ammunition copy. A bow without arrows never takes
                    // the shooting branch.
                    if (_ranged) Shoot(); else Fight();
                    break;
                case GuardAction.Patrol:
                    Citizen.Status = "$vc_status_patrolling";
                    WalkRound();
                    break;
                case GuardAction.ReturnToPost:
                    Citizen.Status = "$vc_status_on_watch";
                    // Once the walk to the post ends, he stands. If the walk ended more than 2 m
                    // away, the spot is kept in _stoppedShortOf.
                    if (Ai.GoTo(post, PostReach, false))
                    {
                        Ai.Idle();
                        if (walked > 2f) _stoppedShortOf = post;    // walked as far as the ground allows
                    }
                    break;
                case GuardAction.Loading:
                    // False means there is no errand to work on, so he stands.
                    if (!KeepBallistaLoaded(dt))
                    {
                        Ai.Idle();
                        break;
                    }
                    break;
                case GuardAction.OnWatch:
                    // A ballista errand takes the tick before any watching.
                    if (KeepBallistaLoaded(dt))
                    {
                        // A ballista run takes the place of a turn on watch; his head comes down.
                        HeadLook(null);
                        break;
                    }
                    Citizen.Status = "$vc_status_on_watch";
                    Ai.Idle();
                    if (Alarm(out _))
                    {
                        // At the alarm he looks straight out and doesn't glance about.
                        HeadLook(null);
                        Ai.Face(StraightOut(post));
                        break;
                    }
                    // Away from an alarm he faces his watch line, with its glances and any look at
                    // a player.
                    Ai.Face(WatchPoint(post));
                    break;
            }
        }

        /// <summary>
        /// One outward step from the post. Example: a post 3 m east of the tower centre gives a
        /// point 3 m further east.
        /// </summary>
        private Vector3 StraightOut(Vector3 post)
        {
            Vector3 outward = OutwardOf(post);
            return post + outward;
        }

        /// <summary>
        /// Direction from the tower centre to the post on the ground. Below 0.5 m apart (squared
        /// length 0.25) it falls back to the tower's forward. The result is kept in _watchOut for
        /// heading queries.
        /// </summary>
        private Vector3 OutwardOf(Vector3 post)
        {
            Vector3 outward = post - _tower.transform.position;
            outward.y = 0f;
            _watchOut = outward.sqrMagnitude > 0.25f ? outward : _tower.transform.forward;
            return _watchOut;
        }

        // The line they stand, with a glance now and then to either side, and a look
        // at a player who comes close enough in front of them.
        private Vector3 WatchPoint(Vector3 post)
        {
            Vector3 at = Citizen.transform.position;
            float now = UnityEngine.Time.time;
            // _glanceAt is zeroed whenever he leaves the watch and in Resume. Each fresh start
            // clears the offset, so he first looks straight along his line.
            if (_glanceAt <= 0f) { _glance = 0f; _glanceRestarted = false; _glanceAt = now + WatchLook.GlanceWait(ModRandom.Value("watch", Citizen.CitizenName)); }
            Vector3 out_ = WatchLine(post);

            Player player = NearestPlayer(at, out float horizontal);
            // _watchingPlayer goes into HeadToPlayer, so the rule can treat a player already
            // looked at differently. Sees then gates it on level and line of sight.
            if (player != null && player.m_eye != null)
            {
                Vector3 towards = player.transform.position - at;
                if (WatchLook.HeadToPlayer(horizontal, WatchLook.Bearing(out_.x, out_.z, towards.x, towards.z),
                    _watchingPlayer) && Sees(player))
                {
                    _watchingPlayer = true;
                    HeadLook(player.m_eye);
                    return at + out_ * 10f;
                }
            }

            HeadLook(null);
            switch (WatchLook.NextGlance(_watchingPlayer, _glanceRestarted, now, _glanceAt))
            {
                case WatchLook.GlanceStep.Draw:
                    // A new offset comes from two random draws keyed on his name, and the next
                    // glance is scheduled. The line is measured again with the new offset.
                    GlanceDrawsForTest++;
                    _glance = WatchLook.Glance(ModRandom.Value("watch", Citizen.CitizenName),
                        ModRandom.Value("watch", Citizen.CitizenName));
                    _glanceAt = now + WatchLook.GlanceWait(ModRandom.Value("watch", Citizen.CitizenName));
                    _glanceRestarted = false;
                    out_ = WatchLine(post);
                    break;
                case WatchLook.GlanceStep.Restart:
                    // A player who went and came back doesn't get looked for at once.
                    _glanceAt = now + WatchLook.GlanceWait(ModRandom.Value("watch", Citizen.CitizenName));
                    _glanceRestarted = true;
                    break;
            }
            // No player held his look this call, so the next call starts from not watching.
            _watchingPlayer = false;
            return at + out_ * 10f;
        }

        // His side of the tower and how far round from it he is looking.
        private Vector3 WatchLine(Vector3 post)
        {
            Vector3 outward = OutwardOf(post);
            WatchLook.Turn(outward.x, outward.z,
                WatchLook.SideAngle(_towerPlace) + _glance, out float x, out float z);
            Vector3 line = new Vector3(x, 0f, z);
            return line.sqrMagnitude > 0.0001f ? line.normalized : Citizen.transform.forward;
        }

        // Turns his head toward the given eyes, or back to the body's facing.
        private void HeadLook(Transform at)
        {
            if (Citizen == null) return;
            if (_headLook == null)
            {
                if (at == null) return;
                _headLook = SettlerHeadLook.For(Citizen);
            }
            _headLook.LookAt(at);
        }

        internal UnityEngine.Transform HeadLookForTest { get { return _headLook == null ? null : _headLook.Current; } }

        // Whether a player is on his level and in his line of sight; rechecked once a second.
        private bool Sees(Player player)
        {
            float now = UnityEngine.Time.time;
            if (now < _sightAt && player == _sightFor) return _seesPlayer;
            _sightAt = now + 1f;
            _sightFor = player;
            float dist = Utils.DistanceXZ(player.transform.position, _tower.transform.position);
            _seesPlayer = WatchLook.OnTheirLevel(player.transform.position.y - Citizen.transform.position.y, dist) && InSight(player);
            return _seesPlayer;
        }

        internal bool SeesForTest(Player player, out float distance)
        {
            distance = player != null && Citizen != null ? UnityEngine.Vector3.Distance(player.transform.position, Citizen.transform.position) : float.MaxValue;
            return player != null && Citizen != null && _tower != null && Sees(player);
        }

        private static Player NearestPlayer(Vector3 from, out float distance)
        {
            distance = float.MaxValue;
            Player nearest = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = UnityEngine.Vector3.Distance(player.transform.position, from);
                if (d < distance) { distance = d; nearest = player; }
            }
            return nearest;
        }

        // How far round his facing is from his line, and his place at the tower.
        internal float WatchHeadingForTest(out bool atPlayer, out int place)
        {
            atPlayer = _watchingPlayer && OnWatchForTest;
            place = _towerPlace;
            if (_tower == null || _watchOut.sqrMagnitude < 0.01f) return 0f;
            Vector3 forward = Citizen.transform.forward;
            forward.y = 0f;
            return UnityEngine.Vector3.SignedAngle(_watchOut, forward, UnityEngine.Vector3.up);
        }
        internal bool OnWatchForTest { get { return _lastAction == GuardAction.OnWatch; } }
        internal float WatchTargetForTest { get { return WatchLook.SideAngle(_towerPlace) + _glance; } }
        internal UnityEngine.Vector3 WatchLineForTest(float turn)
        {
            if (_watchOut.sqrMagnitude < 0.01f) return Citizen.transform.forward;
            WatchLook.Turn(_watchOut.x, _watchOut.z, turn, out float x, out float z);
            return new UnityEngine.Vector3(x, 0f, z).normalized;
        }

        internal ColonyBuilding TowerForTest { get { return _tower; } }

        // Coming back from a break: the walk is picked up again, the look resets.
        public override void Resume()
        {
            if (_round != null) _round.Interrupted = true;
            _lookTimer = 0f;
            _glanceAt = 0f;
            _watchingPlayer = false;
            HeadLook(null);
        }

        /// <summary>
        /// Ends the job. The round and target go, the shield drops, and each copy is removed by
        /// borrowing the empty name. The armour maps are emptied, so the body is re-dressed with
        /// nothing.
        /// </summary>
        public override void Stop()
        {
            _round = null;              // he walks round again from the top
            _comingHomeSince = -1f; s_onRound.Remove(this);
            ForgetTarget();
            HeadLook(null);
            SwingLog.EndSwing(Citizen);
            Block(false);
            // The copies in his hands and on his body go; the colony keeps the originals.
            Borrow(ref _weapon, ref _weaponPrefab, "");
            Borrow(ref _shield, ref _shieldPrefab, "");
            Borrow(ref _ammo, ref _ammoPrefab, "");
            _armour = new Dictionary<string, string>();
            _armourQuality = new Dictionary<string, int>();
            _ballista = null;
            // Only the owner of the body moves his hands into his load, clears the armour and
            // resets health.
            if (Citizen != null && Citizen.Body != null && Citizen.IsOwner)
            {
                HandsToLoad();
                Citizen.SetArmour(_armour, _armourQuality);
                // His health goes back to what he is worth without what he borrowed.
                SetMaxHealth(Citizen.Body, Citizen.Body.GetMaxHealthBase());
            }
        }

        /// <summary>
        /// The armour rating of what he wears.
        /// </summary>
        internal static float ArmourOf(Humanoid body)
        {
            Dictionary<string, float> owned = new Dictionary<string, float>();
            Dictionary<string, float> given = new Dictionary<string, float>();
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                string slot = item.m_shared.m_itemType.ToString();
                if (slot != "Helmet" && slot != "Chest" && slot != "Legs" && slot != "Shoulder") continue;
                if (!body.IsItemEquiped(item)) continue;
                string own;
                if (item.m_customData.TryGetValue("vc_outfit", out own) && own == "1")
                {
                    // an outfit piece is valued by the piece it copies
                    given[slot] = TodaysValue(slot);
                }
                else
                {
                    owned[slot] = owned.TryGetValue(slot, out float a) ? a : 0f;
                    owned[slot] += item.GetArmor();
                }
            }
            return GuardProtection.Total(owned, given);
        }

        /// <summary>What today's outfit piece of a slot adds, read off the piece it
        /// copies: zero when there is none or the prefab isn't known.</summary>
        private static float TodaysValue(string slot)
        {
            ItemDrop prefab = GuardProtection.TodaysClothes.TryGetValue(slot, out string name)
                && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
            return prefab != null ? prefab.m_itemData.GetArmor(1, Game.m_worldLevel) : 0f;
        }

        internal void PatrolNowForTest() { _patrolAt = UnityEngine.Time.time; }
        /// <summary>
        /// Called from outside when he blocks a hit. The shield guard learns when the last block
        /// happened.
        /// </summary>
        internal void NoteBlock() { BlocksForTest++; _shieldGuard.Blocked(UnityEngine.Time.time); }

        /// <summary>
        /// Where he stands to keep watch.
        /// </summary>
        public Vector3 PostSpot { get { return _tower != null ? Post() : Vector3.zero; } }

        // where he goes back to rest or wait
        internal Vector3 HomeSpot { get; private set; }
        private Vector3 _checkedPost;
        private Vector3 _checkedFor;
        private float _checkedAt = float.NegativeInfinity;

        /// <summary>
        /// The fitting runs only when the raw post has moved or 30 s have passed. "now &gt;=
        /// _checkedAt" also forces a recheck if the clock is ever behind the stored time. The stand
        /// query leans outward from the tower's right side, or from the guard post's side when
        /// there is one. It steers round colony fires and doors, and the guard post's own object is
        /// left out of the standing check.
        /// </summary>
        private Vector3 Post()
        {
            // The raw post, moved to open standing ground; kept for a while as long as
            // the raw post doesn't move.
            Vector3 was = RawPost();
            float now = UnityEngine.Time.time;
            if (was == _checkedFor && now - _checkedAt < 30f && now >= _checkedAt) return _checkedPost;
            _checkedFor = was;
            _checkedAt = now;
            GuardPost held = GuardPost.For(_tower.Id);
            Vector3 outward = _tower.transform.right;
            if (held != null)
            {
                Vector3 yard = _tower.transform.position, own = held.transform.position;
                GuardPostLink.Side(yard.x, yard.z, own.x, own.z, out float sx, out float sz);
                outward = new Vector3(sx, 0f, sz);
            }
            StandAsk ask = GuardPosts.StandAsk(CoreVectors.V(was),
                GuardPosts.Candidates(CoreVectors.V(was), CoreVectors.V(outward)),
                StandWorld.Fires(Citizen.ColonyId), StandWorld.Doors());
            StandWorld personal = held != null ? Ai.Stand.Without(held.gameObject) : Ai.Stand;
            _checkedPost = personal.Pick(ask, was, Citizen.transform.position);
            return _checkedPost;
        }

        private Vector3 RawPost()
        {
            // Places are refreshed here, so every caller of Post sees current ranks.
            CountPlaces();
            if (Alarm(out Vector3 alarm)) return AlarmPost(alarm);
            // Clearing the cached alarm spot once the alarm is over means the next alarm chooses
            // afresh.
            _alarmSpotFor = new Vector3(float.NaN, 0, 0);
            // Guards of a tower with a guard post line up beside it.
            GuardPost held = GuardPost.For(_tower.Id);
            if (held != null)
            {
                Vector3 yard = _tower.transform.position, own = held.transform.position;
                GuardPostLink.Side(yard.x, yard.z, own.x, own.z, out float sx, out float sz);
                Vector3 outward = new Vector3(sx, 0f, sz);
                Vector3 along = Vector3.Cross(outward, Vector3.up);
                // Each guard stands 1.5 m along the post and a place-dependent offset outward.
                // Guards with different tower places do not share a spot.
                return own + along * 1.5f + outward * GuardPosts.Offset(_towerPlace);
            }
            Vector3? postAt = _module != null ? _module.PostAt : null;
            return (postAt ?? DefaultPost()) + _tower.transform.right * GuardPosts.Offset(_towerPlace);
        }

        /// <summary>
        /// How many guards of the colony there are, and how many come before him by
        /// their id, at his tower and in the colony.
        /// </summary>
        private void CountPlaces()
        {
            float now = UnityEngine.Time.time;
            if (now - _placeAt < 1.5f && now >= _placeAt) return;
            _placeAt = now;
            string place = _tower.Id;
            string name = Citizen.Id, colony = Citizen.ColonyId;
            _towerPlace = _alarmPlace = _alarmGuards = 0;
            foreach (Citizen c in Citizen.All)
            {
                if (c == null) continue;
                CitizenRecord r = c.Record;
                bool colonyGuard = r.ColonyId == colony && r.Job == "guard";
                if (colonyGuard) _alarmGuards++;
                if (string.CompareOrdinal(r.Id, name) < 0)
                {
                    if (r.Workplace == place) _towerPlace++;
                    if (colonyGuard) _alarmPlace++;
                }
            }
        }

        /// <summary>His place round the alarm: his ring spot, or the nearest open one
        /// with a way to it.</summary>
        private Vector3 AlarmPost(Vector3 alarmAt)
        {
            bool same = Utils.DistanceXZ(_alarmSpotFor, alarmAt) < 0.1f && _alarmSpotPlace == _alarmPlace
                && _alarmSpotGuards == _alarmGuards;
            float checked_ = UnityEngine.Time.time - _alarmSpotCheckedAt;
            bool stillOpen = true;
            if (same && checked_ >= 5f)
            {
                Vector3 held = _alarmSpot;
                stillOpen = OpenSpot(ref held, alarmAt, AlarmFires());
                if (stillOpen && GuardPosts.RecheckWay(_alarmSpotWithWay)) stillOpen = _alarmSpotWithWay = WalksTo(held);
            }
            if (GuardPosts.KeepAlarmSpot(same, checked_, stillOpen))
            {
                if (checked_ >= 5f) _alarmSpotCheckedAt = UnityEngine.Time.time;
                return _alarmSpot;
            }
            GuardPosts.AlarmSpot(_alarmPlace, out float d, out float sideways);
            Vector3 raw = alarmAt + new Vector3(d, 0, sideways);
            bool groundLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(alarmAt);
            // On ground that is not loaded, no stand test can run. The raw ring spot is used and
            // the cache is cleared so the next call tries again.
            if (!groundLoaded)
            {
                // asked again once the ground there is loaded
                _alarmSpotFor = new Vector3(float.NaN, 0, 0);
                return raw;
            }
            Vector3 was = same ? _alarmSpot : new Vector3(float.NaN, 0, 0);
            // One guard searches per frame. The others keep their old spot or use the raw ring
            // spot, and their cleared cache makes them search on a later frame.
            if (UnityEngine.Time.frameCount == s_alarmChoiceFrame)
            {
                // one guard chooses per frame
                _alarmSpotFor = new Vector3(float.NaN, 0, 0);
                return same ? _alarmSpot : raw;
            }
            s_alarmChoiceFrame = UnityEngine.Time.frameCount;
            _alarmSpotFor = alarmAt; _alarmSpotPlace = _alarmPlace; _alarmSpotGuards = _alarmGuards;
            _alarmSpotCheckedAt = UnityEngine.Time.time;
            // The raw spot is stored first, so it is the answer when no ring spot is found.
            _alarmSpot = raw;
            var fires = AlarmFires();
            int[] spots = GuardPosts.AlarmSpotsToTry(_alarmPlace, _alarmGuards, 8);
            Vector3[] ground = new Vector3[spots.Length];
            int picked = GuardPosts.ChooseAlarmSpot(spots.Length,
                i => { GuardPosts.AlarmSpot(spots[i], out float a, out float s); ground[i] = alarmAt + new Vector3(a, 0, s);
                       return OpenSpot(ref ground[i], alarmAt, fires); },
                i => WalksTo(ground[i]), out bool picked_with);
            _alarmSpotWithWay = picked_with;
            if (picked >= 0)
            {
                // NaN in "was" makes the distance NaN, and "!(NaN <= 0.1)" is true. A first choice
                // is therefore logged if it is not his own ring spot or has no way yet.
                if (!(Utils.DistanceXZ(was, ground[picked]) <= 0.1f) && (spots[picked] != _alarmPlace || !picked_with))
                    Log.Info(Citizen.CitizenName + "'s spot at the alarm (" +
                        raw.x.ToString("0.0") + ", " + raw.z.ToString("0.0") + ") isn't open" +
                        (picked_with ? "" : " or has no way to it yet") + "; they stand at (" +
                        ground[picked].x.ToString("0.0") + ", " + ground[picked].z.ToString("0.0") + ")");
                return _alarmSpot = ground[picked];
            }
            if (!(Utils.DistanceXZ(was, raw) <= 0.1f))
                Log.Info(Citizen.CitizenName + " finds no open spot round the alarm at (" +
                    alarmAt.x.ToString("0.0") + ", " + alarmAt.z.ToString("0.0") + "); they go to their ring spot");
            return _alarmSpot;
        }

        /// <summary>Whether there is open ground to stand on at the spot, moved to the
        /// nearest place that is. True with no world behind it.</summary>
        private bool OpenSpot(ref Vector3 spot, Vector3 alarmAt, List<FireRing> fires)
        {
            if (ZoneSystem.instance == null) return true;
            StandResult got = StandPlace.Rank(new StandAsk { Anchor = CoreVectors.V(alarmAt), MaxHeightOff = AlarmHeightOff,
                Candidates = new List<Vec3> { CoreVectors.V(spot) }, Fires = fires, Doors = StandWorld.Doors() },
                Ai != null ? Ai.Stand : StandWorld.NoWays);
            if (!got.Found) return false;
            spot = CoreVectors.U(got.Spot);
            return true;
        }

        internal bool AlarmSpotHasWayForTest { get { return _alarmSpotWithWay; } }

        /// <summary>
        /// True when there is no AI or citizen to ask, so the spot is not rejected for lack of a
        /// way test.
        /// </summary>
        private bool WalksTo(Vector3 spot)
        {
            return Ai == null || Citizen == null || Ai.WayReaches(Citizen.transform.position, spot);
        }

        private List<FireRing> AlarmFires()
        {
            return StandWorld.Fires(Citizen.ColonyId);
        }

        /// <summary>
        /// Where he stands by the tower itself: out beyond its doors.
        /// </summary>
        private Vector3 DefaultPost()
        {
            Transform t = _tower.transform;
            var construction = _tower.GetComponent<Construction.ConstructionModule>();
            var plan = construction != null ? construction.Plan : null;
            var house = construction != null ? construction.House : null;
            if (_postPlan != null && ReferenceEquals(plan, _postPlan) && ReferenceEquals(house, _postHouse)
                && t.position == _postFrom) return _postAt;
            List<Vector3> doors = new List<Vector3>();
            if (construction != null && construction.IsHouse)
            {
                foreach (HutDoorSpot door in HouseDoors.Spots(house)) doors.Add(CoreVectors.U(door.At));
            }
            else if (plan != null)
            {
                foreach (PlannedPiece piece in plan)
                {
                    GameObject prefab = piece.IsValid ? Construction.PiecePlacer.Prefab(piece.Prefab) : null;
                    if (prefab == null || prefab.GetComponent<Door>() == null) continue;
                    doors.Add(CoreVectors.U(piece.Position));
                }
            }
            _postPlan = plan;
            _postHouse = house;
            _postFrom = t.position;
            _postAt = PostFor(t, doors);
            return _postAt;
        }

        /// <summary>The post for a set of doors, out beyond the door furthest along
        /// the tower's forward line.</summary>
        internal static Vector3 PostFor(Transform tower, IEnumerable<Vector3> doors)
        {
            bool any = false;
            Vector3 far = Vector3.zero;
            foreach (Vector3 p in doors)
            {
                Vector3 local = tower.InverseTransformPoint(p);
                if (!any || local.z > far.z) far = local;
                any = true;
            }
            GuardPosts.PostSpot(any, far.x, far.z, out float along, out float sideways);
            return tower.position + tower.right * along + tower.forward * sideways;
        }

        /// <summary>
        /// Tries the tower's own chest first. The colony's stores are used when that leaves him
        /// unarmed, or when an archer found no ranged weapon there. Their pick replaces his own
        /// only if it is ranged or he had nothing. So an archer with a sword in his chest and no
        /// bow anywhere keeps the sword.
        /// </summary>
        private void ChooseGear()
        {
            // the tower's own chest first, then the colony's stores
            GuardRole role = Role;
            StorageModule[] own = { _tower.Storage };
            var mine = BuilderTools.ColonyStores(Citizen.ColonyId, _tower, _tower.transform.position, null);
            GuardGear gear = WeaponChoice.Best(OptionsIn(own), role);
            if (!gear.Armed || (role == GuardRole.Archer && !gear.Ranged))
            {
                GuardGear com = WeaponChoice.Best(OptionsIn(mine), role);
                if (com.Ranged || !gear.Armed) gear = com;
            }
            // QualityOf treats no item as quality 1. An unarmed guard whose choice stays empty at
            // quality 1 therefore borrows nothing again.
            if (gear.Weapon != _weaponPrefab || QualityOf(_weapon) != gear.WeaponQuality)
                Borrow(ref _weapon, ref _weaponPrefab, gear.Weapon, quality: gear.WeaponQuality);
            if (gear.Shield != _shieldPrefab || QualityOf(_shield) != gear.ShieldQuality)
                Borrow(ref _shield, ref _shieldPrefab, gear.Shield, quality: gear.ShieldQuality);
            // As he shoots, the stack shrinks. Below 10, a fresh stack of AmmoInHand replaces it.
            if (gear.Ammo != _ammoPrefab || (_ammo != null && _ammo.m_stack < 10))
                Borrow(ref _ammo, ref _ammoPrefab, gear.Ammo, AmmoInHand);
            _ranged = gear.Ranged && _ammo != null;

            List<ArmourOption> gathered = ArmourIn(own);
            // Armour from the tower's chest alone when it has any. Otherwise the colony's stores.
            Dictionary<string, ArmourOption> fitted = ArmourChoice.Pieces(gathered.Count > 0 ? gathered : ArmourIn(mine));
            var wanted = new Dictionary<string, string>();
            var quals = new Dictionary<string, int>();
            // Qualities are keyed by prefab, so one prefab worn in two slots keeps one quality.
            foreach (var kv in fitted) { wanted[kv.Key] = kv.Value.Prefab; quals[kv.Value.Prefab] = kv.Value.Quality; }
            bool sameArmour = Same(wanted, _armour) && Same(quals, _armourQuality);
            if (!sameArmour)
            {
                _armour = wanted;
                _armourQuality = quals;
                Citizen.SetArmour(wanted, quals);
                if (wanted.Count > 0)
                    Log.Info(Citizen.CitizenName + " wears copies of the colony's " + string.Join(", ", wanted.Values.Select(p => Named(p, quals[p])).ToArray()));
            }
            // His health is what he is worth plus what his armour adds; set only when it moves.
            Humanoid b = Citizen.Body;
            // Maximum health is base health grown by his Fighting skill and the armour worn. It is
            // only set when it differs by more than half a point.
            float max = GuardDuty.MaxHealth(b.GetMaxHealthBase(), Citizen.Record.Fighting, GuardDuty.ArmourWorn(fitted.Values));
            if (Mathf.Abs(b.GetMaxHealth() - max) > 0.5f) SetMaxHealth(b, max);
        }

        // Sets the max health and keeps his health the same share of it.
        internal static void SetMaxHealth(Character body, float max)
        {
            // HealthAfter gets his health and both maxima. Max health is set before the health
            // derived from it.
            float health = GuardDuty.HealthAfter(body.GetHealth(), body.GetMaxHealth(), max);
            body.SetMaxHealth(max);
            body.SetHealth(health);
        }

        /// <summary>
        /// With equal counts, every key of a found in b with an equal value means the maps match.
        /// </summary>
        private static bool Same<T>(Dictionary<string, T> a, Dictionary<string, T> b)
        {
            return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out T other) && EqualityComparer<T>.Default.Equals(other, kv.Value));
        }

        /// <summary>
        /// An item's quality of 0 reads as 1, the same floor the options use, so copies and choices
        /// compare equal.
        /// </summary>
        private static int QualityOf(ItemDrop.ItemData held)
        {
            return held != null ? Mathf.Max(1, held.m_quality) : 1;
        }

        private static string Named(string prefab, int quality)
        {
            return quality > 1 ? prefab + " (quality " + quality + ")" : prefab;
        }

        /// <summary>
        /// Turns store items into weapon options. Tools and other items are skipped. Shields carry
        /// block power and no damage, weapons the reverse. Bows and ammunition carry their ammo
        /// type so WeaponChoice can pair them.
        /// </summary>
        private static List<WeaponOption> OptionsIn(IEnumerable<StorageModule> stores)
        {
            var options = new List<WeaponOption>();
            foreach (ItemDrop.ItemData item in ItemsIn(stores))
            {
                ItemDrop.ItemData.SharedData d = item.m_shared;
                WeaponKind kind = WeaponKinds.Of(d.m_itemType.ToString(), d.m_skillType.ToString(), d.m_attack != null ? d.m_attack.m_attackType.ToString() : "");
                if (kind == WeaponKind.Other || kind == WeaponKind.Tool) continue;
                string prefab = item.m_dropPrefab.name;
                bool shield = kind == WeaponKind.Shield;
                int quality = Mathf.Max(1, item.m_quality);
                options.Add(new WeaponOption(prefab, kind,
                    shield ? 0f : Damage(item, quality),
                    shield ? item.GetBaseBlockPower(quality) : 0f,
                    kind == WeaponKind.Bow || kind == WeaponKind.Ammo ? d.m_ammoType ?? "" : "", quality));
            }
            return options;
        }

        /// <summary>
        /// Armour options from the four wearable slots. Their armour is taken at the item's quality
        /// and the world level, and the colony's outfit cloth is left out.
        /// </summary>
        private static List<ArmourOption> ArmourIn(IEnumerable<StorageModule> stores)
        {
            var options = new List<ArmourOption>();
            foreach (ItemDrop.ItemData item in ItemsIn(stores))
            {
                string prefab = item.m_dropPrefab.name;
                string slot = item.m_shared.m_itemType.ToString();
                if (slot != "Helmet" && slot != "Chest" && slot != "Legs" && slot != "Shoulder") continue;
                // the colony's own outfits aren't armour for the guards
                if (Outfits.IsCloth(prefab)) continue;
                int q = Mathf.Max(1, item.m_quality);
                options.Add(new ArmourOption(prefab, slot, item.GetArmor(q, Game.m_worldLevel), q));
            }
            return options;
        }

        // Each kind of item in the stores once per quality.
        private static IEnumerable<ItemDrop.ItemData> ItemsIn(IEnumerable<StorageModule> stores)
        {
            HashSet<string> seen = new HashSet<string>();
            foreach (StorageModule store in stores)
            {
                if (store == null) continue;
                foreach (ItemDrop.ItemData item in store.Pieces())
                {
                    if (!seen.Add(item.m_dropPrefab.name + "#" + Mathf.Max(1, item.m_quality))) continue;
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Sums every damage type at the given quality and world level. Example: slash 30 plus fire
        /// 10 scores 40.
        /// </summary>
        private static float Damage(ItemDrop.ItemData item, int quality)
        {
            HitData.DamageTypes d = item.GetDamage(quality, Game.m_worldLevel);
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// Puts a copy of the named item in his hands, or none. What he picks up is a new
        /// copy from the item database, never the colony's own item.
        /// </summary>
        private void Borrow(ref ItemDrop.ItemData held, ref string heldPrefab, string prefabName, int amount = 1, int quality = 1)
        {
            Humanoid body = Citizen != null ? Citizen.Body : null;
            if (body == null) { held = null; heldPrefab = ""; return; }

            if (held != null)
            {
                if (body.IsItemEquiped(held)) body.UnequipItem(held, false);
                body.GetInventory().RemoveItem(held);
                held = null;
            }
            heldPrefab = "";

            GameObject prefab = prefabName.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) return;

            if (amount > 1)
            {
                if (!body.GetInventory().AddItem(prefab, amount)) return;
                // A stack is added from the prefab, then the last inventory item of that prefab is
                // taken as the held stack.
                held = body.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
            }
            else
            {
                ItemDrop.ItemData copy = Copy(prefab, quality);
                if (copy == null || !body.GetInventory().AddItem(copy)) return;
                held = copy;
            }
            if (held == null) return;
            heldPrefab = prefabName;
            Log.Info(Citizen.CitizenName + " keeps watch with a copy of the colony's " + Named(prefabName, amount > 1 ? 1 : quality) +
                (amount > 1 ? " (x" + amount + ")" : "") + " (it stays in the chest)");
        }

        /// <summary>
        /// A clone of the prefab's item data: one item, quality at least 1, full durability,
        /// current world level.
        /// </summary>
        private static ItemDrop.ItemData Copy(GameObject prefab, int quality)
        {
            ItemDrop holder = prefab.GetComponent<ItemDrop>();
            if (holder == null) return null;
            ItemDrop.ItemData data = holder.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_quality = Mathf.Max(1, quality);
            data.m_durability = data.GetMaxDurability();
            data.m_worldLevel = (byte)Game.m_worldLevel;
            return data;
        }

        private void HoldGear()
        {
            Humanoid body = Citizen.Body;
            // While his hands are busy with carrying, nothing is equipped.
            if (SettlerPose.HandsBusy(body)) return;   // what he is carrying or holding to carry
            if (_weapon != null && !body.IsItemEquiped(_weapon)) body.EquipItem(_weapon, false);
            // A shield goes with a melee weapon.
            if (_shield != null && _weapon != null && !_ranged && !body.IsItemEquiped(_shield) &&
                WeaponKinds.Of(_weapon.m_shared.m_itemType.ToString(), _weapon.m_shared.m_skillType.ToString(), "") == WeaponKind.OneHanded)
                body.EquipItem(_shield, false);
        }

        // How far out his watch reaches, by the tower's level.
        private float PatrolRadius { get { return GuardLevels.Radius(_tower.WorkLevel); } }

        /// <summary>
        /// Collects characters round the watch centre, plus those within 30 m of an alarm. Each one
        /// is judged by FactsOf, a reach test, GuardRules.IsTarget and the give-up list. Depending
        /// on the alarm, each keeps a leash centre, a leash radius and whether it is only being
        /// driven off. GuardRules.ChooseTarget picks among the survivors. The current target stays
        /// unless the new pick beats it under KeepsOwn.
        /// </summary>
        private void LookRound()
        {
            Vector3 centre = WatchCentre;
            float radius = PatrolRadius;
            bool raided = Ai.RaidAtHome;
            float watchRadius = GuardRules.WatchRadius(radius, raided);
            float helpRadius = GuardRules.HelpRadius(radius, ColonyConfig.HelpRadius.Value);
            bool alarm = Alarm(out Vector3 alarmAt);
            s_nearby.Clear(); s_seen.Clear();
            _targetInWatch = false;                       // refreshed below while he is after someone
            if (alarm) Character.GetCharactersInRange(alarmAt, 30f, s_nearby);
            // With no alarm the search reaches 30 m past the watch radius, or the help radius when
            // that is larger, so creatures just outside can be driven off.
            Character.GetCharactersInRange(centre,
                alarm ? helpRadius : Mathf.Max(watchRadius + 30f, helpRadius),
                s_nearby);

            // Decide over the whole sweep before committing to anything.
            var candidates = new List<TargetCandidate>();
            var hits = new List<Character>();
            var watch = new List<KeyValuePair<Vector3, float>>();
            var drivingOff = new List<bool>();
            Vector3 me = Citizen.transform.position;
            float patrolReach = ColonyConfig.ChaseBeyondPatrol.Value;
            float fromMe = Utils.DistanceXZ(me, centre);
            Vector3 velocity = Citizen.Body.GetVelocity(); Vector3 out_ = me - centre;
            float outwardSpeed = GuardRules.OutwardSpeed(out_.x, out_.z, velocity.x, velocity.z);
            string ourColony = Citizen.ColonyId;
            int ourLevel = HallRules.LevelOf(ourColony);
            bool atPost = Orders == GuardOrders.HoldPost;
            Vector3 lookout = atPost ? PostSpot : centre;
            foreach (Character c in s_nearby)
            {
                if (c == null || c == Citizen.Body) continue;
                if (!s_seen.Add(c)) continue;                    // the two sweeps can find the same one
                TargetFacts facts = FactsOf(Citizen.Body, c);
                // The current target is held to KeepsAfter, where "after the colony" also holds
                // for 3 s after its last attack. Any other creature must pass Reachable.
                bool again = c == _target ? KeepsAfter(c, AfterColony(facts))
                    : Reachable(c, facts.AttackingColony);
                if (!GuardRules.IsTarget(facts)) continue;
                if (!again) continue;
                if (GivenUpStill(c)) continue;
                Vector3 point = c.transform.position;
                float fromCentre = Utils.DistanceXZ(point, centre);
                if (alarm)
                {
                    float fromPoint = Utils.DistanceXZ(point, alarmAt);
                    // During an alarm, ColonyAlarm decides from the distances to the alarm and to
                    // his watch centre whether to take the creature up, and which leash comes with
                    // it.
                    AlarmAnswer on = ColonyAlarm.Answers(fromPoint, fromCentre,
                        facts.AttackingColony, Inside(c, point, ourColony, facts.AttackingColony), helpRadius);
                    if (on == AlarmAnswer.None) continue;
                    // watch, drivingOff, candidates and hits stay index-aligned. Each accepted
                    // character adds exactly one entry to each, so the chosen index is valid in
                    // all four.
                    watch.Add(on == AlarmAnswer.Alarm
                        ? new KeyValuePair<Vector3, float>(alarmAt, 30f)
                        : new KeyValuePair<Vector3, float>(centre, helpRadius));
                    drivingOff.Add(false);
                }
                else
                {
                    float near = NearestOfColony(point);       // the nearest of his own people or buildings
                    bool nearHome = GuardRules.InWatch(fromCentre, radius, near, raided);
                    bool hurting = facts.AttackingColony && fromCentre <= helpRadius
                                   && Inside(c, point, ourColony, attackingColony: true);
                    bool huntsInColony = ColonyConfig.SettlersFightBack.Value
                        && GuardRules.HuntsInColony(WeakRules.GuardsDriveOff(Utils.GetPrefabName(c.gameObject), c.GetLevel(), ourLevel),
                            GuardRules.OnlyWhileAttacking(facts),
                            ColonyAreas.ColonyAt(point) == ourColony,
                            AlertedOrHunting(c),
                            fromCentre, watchRadius);
                    // Under hold-post orders, StaysAtPost weighs whether the creature is near his
                    // lookout. Otherwise it decides through StaysHome whether he stays home while
                    // a mate is attacked outside the watch.
                    bool stayAtHall = GuardRounds.StaysAtPost(atPost, atPost && GuardRounds.NearPost(Utils.DistanceXZ(point, lookout)),
                        !nearHome && facts.AttackingColony
                            && GuardRounds.StaysHome(_round != null, VictimIsTowerMate(c), nearHome));
                    WatchTake take = GuardRounds.Take(nearHome, hurting, huntsInColony, stayAtHall, fromMe,
                        watchRadius, helpRadius, watchRadius + 30f, patrolReach, outwardSpeed);
                    if (take == WatchTake.None) continue;
                    // Under hold-post orders, anything but a plain watch take is leashed to 10 m
                    // round the post.
                    watch.Add(!atPost || take == WatchTake.Watch ? new KeyValuePair<Vector3, float>(centre,
                        take == WatchTake.DriveOff ? watchRadius + 30f : take == WatchTake.Watch ? watchRadius : helpRadius)
                        : new KeyValuePair<Vector3, float>(lookout, 10f));
                    drivingOff.Add(take == WatchTake.DriveOff);
                }
                if (c == _target) _targetInWatch = true;
                candidates.Add(new TargetCandidate
                {
                    Distance = Utils.DistanceXZ(point, me),
                    AttackingColony = facts.AttackingColony,
                    Stale = c == _target && TargetStale,
                });
                hits.Add(c);
            }

            // One he is after that this sweep no longer takes up (a call that has ended) is held to
            // the leash of his own watch again.
            if (_target != null && !_targetInWatch) { _leashCentre = centre; _leashRadius = watchRadius; }
            int chosen = GuardRules.ChooseTarget(candidates);
            if (chosen < 0) return;   // nothing left to take up: stays on who he already has

            Character target = hits[chosen];
            // KeepsOwn gets whether each one attacks the colony and whether the current target is
            // stale.
            if (_target != null && target != _target &&
                GuardRules.KeepsOwn(candidates[chosen].AttackingColony, FactsOf(Citizen.Body, _target).AttackingColony, TargetStale))
                return;  // stays on what he has

            // Switching away from a stale target puts it on the give-up list, so the next sweep
            // does not take it straight back.
            if (_target != null && target != _target && TargetStale)
            {
                Log.Info(Citizen.CitizenName + " leaves the " + _target.m_name + " for the " + target.m_name +
                    ": no blow landed on it and it hurt nobody for " + (UnityEngine.Time.time - _harmedAt).ToString("0") + " s");
                GiveUp(_target);
            }
            if (target != _target)
                Log.Info(Citizen.CitizenName + " goes for the " + target.m_name + " (" +
                    Utils.DistanceXZ(target.transform.position, me).ToString("0.0") + " m away, " +
                    target.GetFaction() + ", " + ((target.GetBaseAI() is object ai) ? ai.GetType().Name : "no brain") +
                    (candidates[chosen].AttackingColony ? ", attacking someone of the colony" : "") +
                    (alarm && watch[chosen].Key == alarmAt ? ", the alarm" : watch[chosen].Value > watchRadius + 0.01f || alarm ? ", a call for help" : "") + ")");
            // Calls the raid out only for a newly taken target while the colony is raided.
            if (target != _target && raided)
                CallRaiders(target);
            if (target != _target && drivingOff[chosen])
                Log.Info(Citizen.CitizenName + " drives off the " + target.m_name + ": about in the colony");
            // SetTarget sets the leash to the tower, and the lines after it overwrite that with
            // this sweep's leash. Order matters here.
            SetTarget(target);
            _drivingOff = drivingOff[chosen];
            _leashCentre = watch[chosen].Key;
            _leashRadius = watch[chosen].Value;
        }

        // A colony is called at most once every ten minutes.
        private static readonly Dictionary<string, float> s_raidCalled = new Dictionary<string, float>();

        /// <summary>
        /// Players in HallRules' radius round the hall, or the tower without a hall, get a
        /// centre-screen message. It names the compass direction from that point to the raider.
        /// </summary>
        private void CallRaiders(Character raider)
        {
            string colony = Citizen.ColonyId;
            if (s_raidCalled.TryGetValue(colony, out float last) && UnityEngine.Time.time - last < 600f) return;
            s_raidCalled[colony] = UnityEngine.Time.time;
            Vector3? hall = ColonyAreas.HallPosition(colony);
            Vector3 d = raider.transform.position - (hall ?? _tower.transform.position);
            string words = Citizen.CitizenName + ": $vc_raid_from " + Compass.Token(d.x, d.z);
            Log.Event("Colony " + colony + ": " + Citizen.CitizenName + " calls out raiders (" + Compass.Token(d.x, d.z) + ")");
            Vector3 center = hall ?? _tower.transform.position;
            float reach = HallRules.RadiusOf(colony);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && GuardRules.HearsRaidCall(Utils.DistanceXZ(p.transform.position, center), reach))
                    p.Message(MessageHud.MessageType.Center, words);
            }
        }

        // The live-state half of target selection, shared between choosing a target
        // (LookRound) and keeping it (StillAfter), so a target is never judged
        // differently between the two.
        internal static TargetFacts FactsOf(Humanoid guard, Character c)
        {
            BaseAI brain = c.GetBaseAI();
            string ai = brain is AnimalAI ? "AnimalAI" : brain is MonsterAI ? "MonsterAI" : "";
            string faction = c.GetFaction().ToString();
            // what it is going for right now
            Character attacking = GuardRules.Attacks(ai) ? MonsterTarget.Of(c) : null;
            TamingOf(c, out bool tameable, out bool beingTamed);
            bool hurtColony = tameable && TameRules.HurtRecently(CitizenPatches.ColonyHurts.SinceHurt(c));
            return new TargetFacts
            {
                IsPlayer = c.IsPlayer(),
                IsSettler = c.GetComponent<Citizens.Citizen>() != null,
                Tamed = c.IsTamed(),
                Dead = c.IsDead(),
                Hostile = guard != null && BaseAI.IsEnemy(guard, c) && GuardRules.IsMonster(faction, ai),
                PassiveAnimal = GuardRules.IsAnimal(faction, ai, brain != null && brain.m_passiveAggresive),
                AttackingColony = attacking != null && (attacking.IsPlayer() || attacking.GetComponent<Citizens.Citizen>() != null),
                Tameable = tameable,
                BeingTamed = beingTamed,
                HurtColony = hurtColony,
            };
        }

        /// <summary>Whether the creature can be tamed in the game, and whether it is
        /// being tamed: fed recently and with taming time left.</summary>
        internal static void TamingOf(Character c, out bool tameable, out bool beingTamed)
        {
            var tame = c != null ? c.GetComponent<Tameable>() : null;
            var mon = c != null ? c.GetComponent<MonsterAI>() : null;
            tameable = tame != null && TameRules.IsGameTameable(Utils.GetPrefabName(c.gameObject))
                && (mon == null || !mon.IsEventCreature());
            beingTamed = false;
            if (!tameable) return;
            var nv = c.GetComponent<ZNetView>();
            var z = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            if (z == null || ZNet.instance == null) return;
            long lastLong = z.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            double since = lastLong == 0
                ? double.PositiveInfinity
                : (ZNet.instance.GetTime() - new System.DateTime(lastLong)).TotalSeconds;
            beingTamed = TameRules.BeingTamed(z.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime), tame.m_tamingTime,
                since, tame.m_fedDuration);
        }

        /// <summary>
        /// Inside the colony when its area says so, or, for an attacker, when its victim stands
        /// inside.
        /// </summary>
        private static bool Inside(Character monster, Vector3 at, string colony, bool attackingColony)
        {
            return ColonyAreas.ColonyAt(at) == colony || (attackingColony && VictimInside(monster, colony));
        }

        private static bool VictimInside(Character monster, string colony)
        {
            Character victim = MonsterTarget.Of(monster);
            return victim != null && ColonyAreas.ColonyAt(victim.transform.position) == colony;
        }

        /// <summary>
        /// True only for another guard of this same tower. He himself never counts.
        /// </summary>
        private bool VictimIsTowerMate(Character monster)
        {
            Character victim = MonsterTarget.Of(monster);
            Citizens.Citizen mate = victim != null ? victim.GetComponent<Citizens.Citizen>() : null;
            if (mate == null || mate == Citizen) return false;
            CitizenRecord record = mate.Record;
            return record.Workplace == _tower.Id && record.Job == "guard";
        }

        /// <summary>
        /// Reachable, KeepsAfter and WhyOutOfReach all get the same inputs: height above the
        /// ground, swimming, flying, his bow, and attacking.
        /// </summary>
        private bool Reachable(Character c, bool attackingColony)
        {
            Vector3 at = c.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return GuardRules.Reachable(at.y - ground, c.IsSwimming(), c.IsFlying(), _ranged, attackingColony);
        }

        /// <summary>
        /// A target that attacked within the last 3 s still counts as after the colony.
        /// </summary>
        private bool AfterColony(TargetFacts facts)
        {
            return facts.AttackingColony || SinceTargetAttacked <= 3f;
        }

        private bool KeepsAfter(Character c, bool attackingColony)
        {
            Vector3 at = c.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return GuardRules.KeepsAfter(at.y - ground, c.IsSwimming(), c.IsFlying(), _ranged, attackingColony);
        }

        /// <summary>The ground beneath a target: what a way goes for when the
        /// target is up in the air.</summary>
        private static Vector3 GroundUnder(Vector3 at)
        {
            // A flying target's ground point, so the walk goes beneath it.
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>Why he would not keep after one.</summary>
        private string WhyOutOfReach(Character c, bool attackingColony)
        {
            Vector3 at = c.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return GuardRules.WhyOutOfReach(at.y - ground, c.IsSwimming(), c.IsFlying(), _ranged, attackingColony);
        }

        /// <summary>A stable name for a character: the networked id when there is one,
        /// else the instance id.</summary>
        private static string IdOf(Character c)
        {
            var view = c.GetComponent<ZNetView>();
            return (view != null && view.IsValid()) ? view.GetZDO().m_uid.ToString() : c.GetInstanceID().ToString();
        }

        /// <summary>
        /// A new target resets shot tally, leash, give-up time, attack time, health, the stale
        /// flag, _cornered and the back-off detector. LookRound calls it each sweep with the same
        /// target, which leaves those as they are.
        /// </summary>
        private void SetTarget(Character target)
        {
            if (target != _target)
            {
                _shots.Reset();                  // the tally of the last one is not the one of this
                _leashCentre = _tower.transform.position;
                _leashRadius = GuardRules.WatchRadius(PatrolRadius, Ai.RaidAtHome);
                // The give-up time comes from how far away the target was when taken.
                _giveUpAfter = GuardRules.GiveUpAfter(Utils.DistanceXZ(target.transform.position, Citizen.transform.position));
                _targetAttackedAt = float.NegativeInfinity;
                _targetHealth = target.GetHealth();
                _harmedAt = UnityEngine.Time.time;
                _staleTold = false;
                _cornered = false;
                _backStuck.Reset();
            }
            _target = target;
            if (FactsOf(Citizen.Body, target).AttackingColony) _targetAttackedAt = UnityEngine.Time.time;
        }

        // True once no blow has landed on the target and it has hurt nobody for a while.
        private bool TargetStale
        {
            // Passes the time since a blow landed, the time since it hurt the colony and the
            // give-up time to GuardRules.Stale.
            get { return _target != null && GuardRules.Stale(UnityEngine.Time.time - _harmedAt, CitizenPatches.ColonyHurts.SinceHurt(_target), _giveUpAfter); }
        }

        /// <summary>Stops going after this one for a while.</summary>
        private void GiveUp(Character c)
        {
            string id = IdOf(c);
            _givenUp.Add(id, UnityEngine.Time.time);
            // Old entries go, or the dictionary keeps every character he has turned from.
            if (_givenUpAt.Count > 32)
                foreach (string old in _givenUpAt.Where(e => UnityEngine.Time.time - e.Value > WalledPatience).Select(e => e.Key).ToList()) _givenUpAt.Remove(old);
            _givenUpAt[id] = UnityEngine.Time.time;
        }

        /// <summary>
        /// Once the blacklist stops blocking an id, its time is dropped and the creature may be
        /// taken. While blocked, it stays blocked unless a time exists and TakeAgain allows it from
        /// how recently it hurt the colony.
        /// </summary>
        private bool GivenUpStill(Character c)
        {
            string id = IdOf(c);
            if (!_givenUp.IsBlocked(id, UnityEngine.Time.time)) { _givenUpAt.Remove(id); return false; }
            return !_givenUpAt.TryGetValue(id, out float when)
                || !GuardRules.TakeAgain(CitizenPatches.ColonyHurts.SinceHurt(c), UnityEngine.Time.time - when);
        }

        /// <summary>Distance to the nearest of his colony's buildings, settlers and
        /// the living players.</summary>
        private float NearestOfColony(Vector3 at)
        {
            string colony = Citizen.ColonyId;
            float nearest = float.MaxValue;
            foreach (ColonyBuilding b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || b.ColonyId != colony) continue;
                nearest = Mathf.Min(nearest, Utils.DistanceXZ(b.transform.position, at));
            }
            foreach (Citizen who in Citizen.All)
            {
                if (who == null || who.ColonyId != colony || who == Citizen) continue;
                nearest = Mathf.Min(nearest, Utils.DistanceXZ(who.transform.position, at));
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                nearest = Mathf.Min(nearest, Utils.DistanceXZ(p.transform.position, at));
            }
            return nearest;
        }

        /// <summary>
        /// Whether to stay with the target this frame: still a valid fight, within
        /// reach, not given up on, and inside the leash.
        /// </summary>
        private bool StillAfter(Character target)
        {
            if (target == null) return false;     // despawned
            TargetFacts facts = FactsOf(Citizen.Body, target);
            if (facts.AttackingColony || facts.HurtColony) _targetAttackedAt = UnityEngine.Time.time;
            if (!GuardRules.StillTarget(facts, SinceTargetAttacked)) return false;
            float health = target.GetHealth();
            // A health drop beyond 0.01 counts as a landed blow. It restarts the give-up time at
            // 15 s.
            if (health < _targetHealth - 0.01f) { _harmedAt = UnityEngine.Time.time; _giveUpAfter = 15f; }
            _targetHealth = health;
            double untouched = CitizenPatches.ColonyHurts.SinceHurt(target);
            if (TargetStale && !_staleTold)
            {
                _staleTold = true;
                Log.Info(Citizen.CitizenName + " ranks the " + target.m_name + " last: no blow landed on it and it hurt nobody for " +
                    (UnityEngine.Time.time - _harmedAt).ToString("0") + " s");
            }
            bool within = KeepsAfter(target, AfterColony(facts));
            if (!within || GuardRules.GivesUp(UnityEngine.Time.time - _harmedAt, untouched, _giveUpAfter, _targetInWatch))
            {
                string why = within ? null : WhyOutOfReach(target, AfterColony(facts));
                if (why == null)
                    why = _targetInWatch
                        ? "no blow landed and it hurt nobody for " + (UnityEngine.Time.time - _harmedAt).ToString("0") + " s; back to the watch"
                        : "no blow landed for " + (UnityEngine.Time.time - _harmedAt).ToString("0") + " s";
                Log.Info(Citizen.CitizenName + " gives the " + target.m_name + " up (" + why + ")" + (_ranged ? _shots.Told(SwingLog.Peek(Citizen)) : ""));
                GiveUp(target); return false;
            }
            float away = Utils.DistanceXZ(Citizen.transform.position, _leashCentre);
            Vector3 velocity = Citizen.Body.GetVelocity(); Vector3 out_ = Citizen.transform.position - _leashCentre;
            // LetGoFrom weighs the distance from the leash centre against its radius, plus the
            // configured chase allowance and his outward speed. False keeps the chase.
            if (!GuardRules.LetGoFrom(away, _leashRadius, ColonyConfig.ChaseBeyondPatrol.Value,
                GuardRules.OutwardSpeed(out_.x, out_.z, velocity.x, velocity.z)))
            {
                return true;
            }
            LetGoesForTest++;
            Log.Info(Citizen.CitizenName + " lets the " + target.m_name + " go (" + away.ToString("0.0") + " m from the middle of their watch) and goes back");
            return false;
        }

        internal int LetGoesForTest;

        /// <summary>
        /// True when its monster brain is alerted or MonsterTarget says it hunts.
        /// </summary>
        private static bool AlertedOrHunting(Character c)
        {
            MonsterAI ai = c.GetComponent<MonsterAI>();
            return ai != null && (ai.IsAlerted() || MonsterTarget.Hunts(c));
        }

        /// <summary>
        /// ReferenceEquals ends the swing log even for a destroyed target.
        /// </summary>
        private void ForgetTarget()
        {
            _drivingOff = false;
            if (!ReferenceEquals(_target, null)) SwingLog.EndSwing(Citizen);
            _target = null;
        }

        /// <summary>
        /// Walks into reach, then faces and swings. Reach is the longer of MinReach and the
        /// weapon's range, plus the target's radius. Example: range 2.2 and radius 0.5 give 2.7,
        /// and GoTo stops within 2.16. In reach, the shield goes up during his swing, while not yet
        /// facing, or while ShieldGuard says to guard.
        /// </summary>
        private void Fight()
        {
            Vector3 at = _target.transform.position;
            float reach = Mathf.Max(MinReach, _weapon.m_shared.m_attack.m_attackRange) + _target.GetRadius();
            float distance = Utils.DistanceXZ(Citizen.transform.position, at);
            Humanoid body = Citizen.Body;
            bool swinging = body.InAttack();
            // The moment InAttack goes from true to false is the end of his swing.
            if (_wasInAttack && !swinging) _swungAt = UnityEngine.Time.time;
            _wasInAttack = swinging;
            bool shieldUp = _shield != null && distance <= ShieldRange && !swinging && _shieldGuard.Raised(UnityEngine.Time.time);
            if (distance > reach)
            {
                _inReachAt = -1f;
                Block(shieldUp);
                // StepStraight is told whether he is within 3 m past reach with something between.
                // If so he steps straight at the target instead of finding a way.
                if (GuardRules.StepStraight(distance, reach, distance <= reach + 3f && !Ai.NothingBetween(at)))
                {
                    Ai.StepTowards(at);
                    return;
                }
                Ai.GoTo(_target.IsFlying() ? GroundUnder(at) : at, reach * 0.8f, true);
                return;
            }
            Ai.Idle();
            Ai.Face(at);
            if (_inReachAt < 0f) _inReachAt = UnityEngine.Time.time;
            bool striking = _target.InAttack();
            // A strike that has just begun keeps the shield up for StrikeGuard seconds.
            if (striking && !_targetWasStriking) _guardUntil = UnityEngine.Time.time + StrikeGuard;
            _targetWasStriking = striking;
            // Counted from the later of his last swing and coming into reach, so the first swing
            // after arriving waits from arrival.
            float sinceSwing = UnityEngine.Time.time - Mathf.Max(_swungAt, _inReachAt);
            // While the target strikes, at least 0.1 s of guard is left. Example: 0.4 s after the
            // strike began, 0.2 s remain.
            float guardLeft = striking ? Mathf.Max(_guardUntil - UnityEngine.Time.time, 0.1f) : _guardUntil - UnityEngine.Time.time;
            bool guarding = _shield != null && ShieldGuard.Guarding(_shieldGuard.Raised(UnityEngine.Time.time), sinceSwing, guardLeft);
            if (swinging || !Ai.IsFacing(at) || guarding)
            {
                Block(shieldUp);
                return;
            }
            Block(false);
            if (body.StartAttack(_target, false)) SwingLog.BeginSwing(Citizen, null, _target.gameObject);
        }

        /// <summary>
        /// Out of range or out of sight, he walks: to 15 m when over 25 m away, to 1.5 m when
        /// merely hidden. He gives up once GuardRules.OutOfBowReach says the walk ends past bow
        /// reach. Under 5 m he backs away until stuck. Otherwise he stands, aims slightly high and
        /// looses when facing, out of an attack and past any reload.
        /// </summary>
        private void Shoot()
        {
            Block(false);
            Vector3 aim = _target.GetCenterPoint();
            Vector3 me = Citizen.transform.position;
            float distance = Utils.DistanceXZ(me, aim);
            bool inSight = InSight(_target);
            if (distance > ShootRange || !inSight)
            {
                bool wayEnded = Ai.GoTo(_target.transform.position, distance > ShootRange ? ShootRange * 0.6f : MinReach, true);
                bool shortOfRange = wayEnded && distance > ShootRange;
                if (!shortOfRange) _wayEndedAt = float.NegativeInfinity;
                else if (float.IsNegativeInfinity(_wayEndedAt)) _wayEndedAt = UnityEngine.Time.time;
                // _wayEndedAt is when the walk first ended while still out of range. OutOfBowReach
                // gets the time since then.
                if (GuardRules.OutOfBowReach(shortOfRange, distance, ShootRange, UnityEngine.Time.time - _wayEndedAt))
                {
                    Log.Info(string.Format("{0} gives the {1} up: their way ends {2:0} m from it, past a bow's reach",
                        Citizen.CitizenName, _target.m_name, distance));
                    GiveUp(_target);
                    _wayEndedAt = float.NegativeInfinity;
                    ForgetTarget();
                    return;
                }
                if (UnityEngine.Time.time >= _approachLogAt)
                {
                    _approachLogAt = UnityEngine.Time.time + 5f;
                    Log.Info(string.Format("{0} closes on the {1} to shoot ({2:0.0} m, {3:0.0} m above them, in sight {4}, their way {5})",
                        Citizen.CitizenName, _target.m_name, distance, _target.transform.position.y - me.y, inSight,
                        wayEnded ? "ended" : "goes on"));
                }
                return;
            }
            if (distance < TooClose && !_cornered)
            {
                // backs off before shooting, until something stops him
                Vector3 away = me - aim;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -Citizen.transform.forward;
                Ai.StepTowards(me + away.normalized * 4f);
                // The detector gets 8 minus the distance, which shrinks as he backs away. Example:
                // at 3 m it gets 5.
                if (_backStuck.Update(8f - distance, UnityEngine.Time.time)) _cornered = true;
                return;
            }
            // Being cornered only clears once the target is 7 m or more away.
            if (distance >= 7f) _cornered = false;
            Ai.Idle();
            // The aim rises 0.02 m per metre. Example: at 20 m it is 0.4 m above the centre.
            Vector3 aimAt = aim + Vector3.up * (distance * 0.02f);
            Ai.Face(aimAt);
            Humanoid body = Citizen.Body;
            if (body.InAttack() || !Ai.IsFacing(aimAt)) return;
            Attack attack = _weapon.m_shared.m_attack;
            // Weapons that reload wait at least 1 s, or their reload time if longer, between
            // shots.
            if (attack.m_requiresReload && UnityEngine.Time.time - _shotAt < Mathf.Max(1f, attack.m_reloadTime)) return;
            // The private draw-time field is set through the Harmony reference before the draw
            // share is read and the attack starts.
            s_drawTime(body) = 10f;
            float drawn = body.GetAttackDrawPercentage();
            if (!body.StartAttack(_target, false)) return;
            _shotAt = UnityEngine.Time.time;
            _shots.Shot(SwingLog.Peek(Citizen));
            // Only the first shot at a target is logged with its fire lines.
            if (_shots.Count == 1)
                Log.Info(string.Format("{0} shoots at the {1} {2:0.0} m off with {3}: drawn {4:0.00}, {5}",
                    Citizen.CitizenName, _target.m_name, distance,
                    _weapon.m_dropPrefab != null ? Utils.GetPrefabName(_weapon.m_dropPrefab) : _weapon.m_shared.m_name,
                    drawn, FireLine(body, attack, aim)));
            SwingLog.BeginSwing(Citizen, _shots.Loosed, _target.gameObject);
        }

        /// <summary>
        /// A clear line from his eyes to the target's centre, or a line whose first hit belongs to
        /// the target itself, counts as in sight. Triggers are ignored.
        /// </summary>
        private bool InSight(Character target)
        {
            if (s_sightMask == 0)
                s_sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 eye = Citizen.Body.GetEyePoint();
            Vector3 centre = target.GetCenterPoint();
            RaycastHit hit;
            if (!Physics.Linecast(eye, centre, out hit, s_sightMask, QueryTriggerInteraction.Ignore)) return true;
            return hit.collider != null && hit.collider.GetComponentInParent<Character>() == target;
        }

        // Where the arrow leaves from and what stands in its line and in the eyes' line.
        private string FireLine(Humanoid body, Attack attack, Vector3 to)
        {
            Transform origin = body.transform;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                Transform joint = Utils.FindChild(body.GetVisual().transform, attack.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
                if (joint != null) origin = joint;
            }
            Transform t = body.transform;
            Vector3 from = origin.position + t.up * attack.m_attackHeight + t.forward * attack.m_attackRange + t.right * attack.m_attackOffset;
            return string.Format("the bow at ({0:0.0}, {1:0.0}, {2:0.0}): {3}; the eyes: {4}",
                from.x, from.y, from.z, LineTo(from, to), LineTo(body.GetEyePoint(), to));
        }

        private string LineTo(Vector3 from, Vector3 to)
        {
            RaycastHit hit;
            if (!Physics.Linecast(from, to, out hit, s_sightMask, QueryTriggerInteraction.Ignore)) return "clear";
            if (hit.collider != null && hit.collider.GetComponentInParent<Character>() == _target) return "clear to it";
            GameObject met = hit.collider != null ? hit.collider.gameObject : null;
            ZNetView view = met != null ? met.GetComponentInParent<ZNetView>() : null;
            return string.Format("meets {0} {1:0.0} m out",
                view != null ? Utils.GetPrefabName(view.gameObject) : met != null ? met.name : "something",
                Vector3.Distance(from, hit.point));
        }

        /// <summary>
        /// Does nothing when the flag already matches. Raising it without a shield writes false
        /// instead.
        /// </summary>
        private void Block(bool up)
        {
            Humanoid body = Citizen != null ? Citizen.Body : null;
            if (body == null || s_blocking(body) == up) return;
            s_blocking(body) = up && _shield != null;
        }

        // True while the ballista errand (or putting ammunition back) is what he does.
        private bool KeepBallistaLoaded(float dt)
        {
            if (_ballista == null && Citizen.InHand.Total == 0
                && GuardRules.TakesLoadBack(OnRounds, Citizen.Carry.Total, UnityEngine.Time.time - _loadBackFailedAt))
            {
                foreach (string name in Citizen.Carry.ItemNames.ToList()) Citizen.InHand.Add(name, Citizen.Carry.Count(name));
                Citizen.Carry.Clear();
                Citizen.SaveCarry();
                Log.Info(string.Format("{0} takes what is left in their load ({1}) back to a chest", Citizen.CitizenName, Citizen.InHand.Total));
            }
            if (Citizen.InHand.Total > 0 && _ballista == null && OnRounds) return ReturnAmmo();
            if (!LoadingAllowed) return false;
            if (_ballista == null)
            {
                _ballistaTimer -= dt;
                if (_ballistaTimer > 0f) return false;
                _ballistaTimer = BallistaCheckSeconds;
                if (!FindBallista()) return false;
            }
            Citizen.Status = "$vc_status_loading";
            ZNetView view = _ballista.GetComponent<ZNetView>();
            // A vanished ballista ends the errand, but the tick still counts as spent on it.
            if (view == null || !view.IsValid()) { _ballista = null; return true; }
            if (!_ammoTaken)
            {
                ColonyBuilding chest = ColonyBuilding.FindById(_ballistaChest);
                if (chest == null || chest.Storage == null) { _ballista = null; return true; }
                ReachResult reach = Ai.Reach(chest.transform.position, ReachKind.Chest, _ammoClock, "the ammunition chest", "take from it");
                if (WalledTooLong(reach, "lets the ballista's ammunition be")) { _ballista = null; return true; }
                if (!ReachRules.MayTake(reach)) return true;
                Ai.Idle();
                // Takes until his hands hold the smaller of what the ballista wants and what the
                // chest spares. Example: wants 15, spare 9, so up to 9. A failed TryTakeItem moves
                // on to the next store.
                int spare = chest.Stores.Sum(store => store.Spare(_ballistaAmmo, false, false));
                foreach (StorageModule store in chest.Stores)
                {
                    while (Citizen.InHand.Count(_ballistaAmmo) < Mathf.Min(_ballistaWant, spare)
                        && store.TryTakeItem(_ballistaAmmo, Citizen.InHand, false, false, false))
                    {
                    }
                }
                Citizen.SaveCarry();
                // Nothing taken ends the errand.
                if (Citizen.InHand.Count(_ballistaAmmo) == 0) { _ballista = null; return true; }
                _ammoTaken = true;
                return true;
            }
            Vector3 at = _ballista.transform.position;
            ReachResult result = Ai.Reach(at, ReachKind.Chest, _ballistaClock, "the ballista", "load it");
            if (WalledTooLong(result, "lets loading the ballista be (what they hold goes back)")) { _ballista = null; return true; }
            if (!ReachRules.MayTake(result)) return true;
            Ai.Idle();
            Ai.Face(at);
            // Loads only into an empty ballista or one holding the same ammunition. Example: max
            // 20, holding 5, 12 in hand gives room 15 and a load of 12.
            int room = _ballista.m_maxAmmo - _ballista.GetAmmo();
            int load = _ballista.GetAmmo() == 0 || _ballista.GetAmmoType() == _ballistaAmmo
                ? Mathf.Min(Citizen.InHand.Count(_ballistaAmmo), room) : 0;
            // One RPC per item added.
            for (int i = 0; i < load; i++) view.InvokeRPC("RPC_AddAmmo", _ballistaAmmo);
            if (load > 0)
            {
                Citizen.InHand.Remove(_ballistaAmmo, load);
                Citizen.SaveCarry();
                LoadedForTest += load;
                Log.Info(string.Format("{0} put {1} {2} in the ballista at ({3:0}, {4:0})", Citizen.CitizenName, load, _ballistaAmmo, at.x, at.z));
            }
            // Any try ends the errand. What is left in his hands goes back later through
            // ReturnAmmo while on rounds.
            _ballista = null;
            return true;
        }

        // A ballista in his watch with room for ammunition the colony has in store.
        private bool FindBallista()
        {
            if (UnityEngine.Time.time < _ammoRestUntil) return false;
            Vector3 yard = _tower.transform.position;
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(yard, PatrolRadius, pieces);
            string colony = Citizen.ColonyId;
            foreach (Piece piece in pieces)
            {
                Turret turret = piece != null ? piece.GetComponent<Turret>() : null;
                ZNetView view = turret != null ? turret.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || turret.m_allowedAmmo == null) continue;
                int has = turret.GetAmmo();
                foreach (Turret.AmmoType type in turret.m_allowedAmmo)
                {
                    string name = type.m_ammo != null ? type.m_ammo.name : "";
                    if (name.Length == 0) continue;
                    if (has > 0 && turret.GetAmmoType() != name) continue;
                    int stored = 0;
                    ColonyBuilding nearest = null;
                    foreach (ColonyBuilding b in ColonyBuilding.All)
                    {
                        if (b == null || !b.IsValid || b.ColonyId != colony || b.Storage == null) continue;
                        int spare = b.Stores.Sum(store => store.Spare(name, false, false));
                        if (spare <= 0) continue;
                        stored += spare;
                        if (nearest == null || Utils.DistanceXZ(b.transform.position, yard) < Utils.DistanceXZ(nearest.transform.position, yard))
                            nearest = b;
                    }
                    int want = BallistaRules.ToLoad(has, turret.m_maxAmmo, stored);
                    if (want <= 0 || nearest == null) continue;
                    _ballista = turret;
                    _ballistaAmmo = name;
                    _ballistaWant = want;
                    _ballistaChest = nearest.Id;
                    _ammoTaken = false;
                    Log.Info(string.Format("{0} goes to load a ballista ({1} of {2}): {3} {4} from {5} {6}",
                        Citizen.CitizenName, has, turret.m_maxAmmo, want, name, nearest.TypeId, nearest.Id));
                    return true;
                }
            }
            return false;
        }

        // Takes what he holds back to the chest it came from, or any of the colony's.
        private bool ReturnAmmo()
        {
            ColonyBuilding chest = ColonyBuilding.FindById(_ballistaChest);
            if (chest == null || chest.Storage == null)
                chest = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.ColonyId == Citizen.ColonyId && b.Storage != null);
            if (chest == null)
            {
                HandsToLoad();
                _loadBackFailedAt = UnityEngine.Time.time;
                return false;
            }
            Citizen.Status = "$vc_status_loading";
            ReachResult reach = Ai.Reach(chest.transform.position, ReachKind.Chest, _ammoClock, "the ammunition chest", "put it back");
            if (WalledTooLong(reach, "keeps the ammunition in their load"))
            {
                HandsToLoad();
                _loadBackFailedAt = UnityEngine.Time.time;
                return false;
            }
            if (!ReachRules.MayTake(reach)) return true;
            Ai.Idle();
            if (chest.Storage.TryDeposit(Citizen.InHand, null, null) == StorageModule.DepositResult.Busy) return true;
            Citizen.SaveCarry();
            if (Citizen.InHand.Total > 0)
            {
                HandsToLoad();
                _loadBackFailedAt = UnityEngine.Time.time;
            }
            // False once done, so the rest of Tick carries on this tick.
            return false;
        }

        /// <summary>
        /// True only with guards on, patrol orders and no alarm. LoadingAllowed also needs ballista
        /// loading switched on in the config.
        /// </summary>
        private bool OnRounds
        {
            get { return Enabled && Orders == GuardOrders.Patrol && !Alarm(out _); }
        }

        private bool LoadingAllowed
        {
            get { return Enabled && ColonyConfig.LoadBallistas.Value && Orders == GuardOrders.Patrol && !Alarm(out _); }
        }

        private void DropErrand()
        {
            _ballista = null;
            HandsToLoad();
        }

        // What he holds in his hands goes into his load.
        private void HandsToLoad()
        {
            if (Citizen.InHand.Total == 0) return;
            foreach (string name in Citizen.InHand.ItemNames.ToList()) Citizen.Carry.Add(name, Citizen.InHand.Count(name));
            Citizen.InHand.Clear();
            Citizen.SaveCarry();
        }

        private void Heal(float dt)
        {
            _healTimer -= dt;
            if (_healTimer > 0f) return;
            _healTimer = HealEverySeconds;
            Character body = Citizen.Body;
            body.Heal(GuardDuty.HealPerSecond(body.GetMaxHealth()) * HealEverySeconds, false);
        }

        // The middle of his watch: the current stop of his round, or the tower.
        private Vector3 WatchCentre
        {
            get { return _round == null || _round.CentreFor != _round.Index ? _tower.transform.position : _round.Centre; }
        }

        /// <summary>
        /// GuardRounds.StillOut gets whether he has a tower, his round's age, and how long he has
        /// been coming home.
        /// </summary>
        private bool StillOut(float now)
        {
            return GuardRounds.StillOut(Citizen != null && _tower != null, _round != null,
                _round != null ? now - _round.StartedAt : 0.0, _comingHomeSince >= 0f, now - _comingHomeSince);
        }

        /// <summary>Another guard of his tower who is out on a round or on his way back.</summary>
        private Citizens.Citizen MateOnRound()
        {
            float now = UnityEngine.Time.time;
            Citizens.Citizen onRound = null; bool departed = false;
            foreach (var g in s_onRound)
            {
                if (g == this) continue;
                if (!g.StillOut(now)) { departed = true; continue; }
                if (onRound == null && g._tower == _tower) onRound = g.Citizen;
            }
            if (departed) s_onRound.RemoveWhere(j => j != this && !j.StillOut(now));
            if (onRound != null) return onRound;

            string place = _tower.Id;
            Vector3 post = Post();
            foreach (Citizen mate in Citizen.All)
            {
                if (mate == null || mate == Citizen) continue;
                CitizenRecord record = mate.Record;
                if (record.Workplace != place || record.Job != "guard") continue;
                if (GuardRounds.MateOut(record.Status, Utils.DistanceXZ(mate.transform.position, post))) return mate;
            }
            return null;
        }

        /// <summary>
        /// During a round it checks why the round might end: guards off, orders, retreat, weapon, a
        /// stall, or length. It returns false, because the round itself keeps him patrolling.
        /// Between rounds a due round waits while a tower mate is out, and is checked again in 5 s.
        /// </summary>
        private bool RoundDue(bool alarm)
        {
            if (_round != null)
            {
                RoundEnd ended = !Enabled ? RoundEnd.GuardsOff
                    : GuardRounds.Ends(alarm, Orders == GuardOrders.HoldPost, _retreating, Armed);
                if (ended == RoundEnd.Done && GuardRounds.Stalled(UnityEngine.Time.time - _round.LastTick)) ended = RoundEnd.Stalled;
                if (ended == RoundEnd.Done && GuardRounds.TooLong(UnityEngine.Time.time - _round.StartedAt)) ended = RoundEnd.TooLong;
                _round.LastTick = UnityEngine.Time.time;
                if (ended != RoundEnd.Done) EndRound(ended);
                return false;
            }
            bool dueAndFree = Enabled && UnityEngine.Time.time >= _patrolAt;
            // One at a time per tower: with a mate out he waits.
            var mate = GuardRounds.AsksForMate(dueAndFree, Orders, alarm, Armed, _retreating, _target != null) ? MateOnRound() : null;
            if (mate != null) { if (!_waitNoted) Log.Info(Citizen.CitizenName + " waits for " + mate.CitizenName + " to come back from their round"); _waitNoted = true; _patrolAt = UnityEngine.Time.time + 5f; }
            return GuardRounds.MayStart(dueAndFree, mate != null, Orders, alarm);
        }

        /// <summary>The colony's buildings within his reach, about the hall (or the
        /// tower when there is none).</summary>
        private List<RoundHut> RoundOutline(out Vector3 middle)
        {
            Vector3 yard = _tower.transform.position;
            middle = ColonyAreas.HallPosition(Citizen.ColonyId) ?? yard;

            float reach = GuardRounds.Reach(PatrolRadius, ColonyConfig.HelpRadius.Value);
            string colony = Citizen.ColonyId;
            List<RoundHut> huts = new List<RoundHut>();
            foreach (ColonyBuilding b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || b == _tower || b.ColonyId != colony) continue;
                if (Utils.DistanceXZ(b.transform.position, yard) > reach) continue;
                huts.Add(new RoundHut(b.Id, b.transform.position.x, b.transform.position.z));
            }
            return GuardRounds.Outline(ColonyAreas.Ground(middle), huts);
        }

        internal List<RoundHut> OutlineForTest()
            { return _tower != null ? RoundOutline(out _) : new List<RoundHut>(); }

        /// <summary>Begins a round from the top. True while he is on one.</summary>
        private bool StartRound()
        {
            Vector3 middle;
            List<RoundHut> huts = RoundOutline(out middle);
            if (huts.Count == 0) return false;
            Vector3 post = Post();
            ColonyBuilding hall = ColonyBuilding.FindTownHall(Citizen.ColonyId);
            string called = hall != null && hall != _tower ? hall.Id : null;
            string name = Citizen.CitizenName;
            RoundPlan plan = _plannedForTest
                ?? GuardRounds.Plan(huts, GuardRounds.NearestTo(huts, post.x, post.z), () => ModRandom.Value("rounds", name), _lastStops, called);
            _plannedForTest = null;
            if (plan == null) return false;
            _lastStops = plan.Stops;
            _round = new Round { Plan = plan, StartedAt = UnityEngine.Time.time, LastTick = UnityEngine.Time.time };
            _comingHomeSince = -1f; s_onRound.Add(this);
            _waitNoted = false; _arrivalsForTest.Clear(); RoundsForTest++;
            Log.Info(name + " begins a round: " + plan.Stops.Count + " stops (" +
                string.Join(", ", plan.Stops.Select(TypeOf).ToArray()) + "), " + plan.Words);
            return true;
        }

        private static string TypeOf(string id)
        {
            ColonyBuilding b = ColonyBuilding.FindById(id);
            return b != null ? b.TypeId : id;
        }

        /// <summary>
        /// Starts a round if needed, handles an interruption, and pauses at a stop when due.
        /// Otherwise it finds a spot by the current hut and walks there. A stop with no spot is
        /// retried every 1.5 s while WaitsForWay allows, then skipped. A walk stuck for 10 s is
        /// skipped too.
        /// </summary>
        private void WalkRound()
        {
            if (_round == null && !StartRound())
            {
                EndRound(RoundEnd.NothingInReach);
                return;
            }
            Round r = _round;
            if (r.Interrupted)
            {
                r.Interrupted = false;
                // GuardRounds.Interrupted weighs whether he was pausing and how far he now is from
                // his spot. He walks on to it again or goes to the next stop.
                switch (GuardRounds.Interrupted(r.Pausing,
                    r.Spot != null ? Utils.DistanceXZ(Citizen.transform.position, r.Spot.Value) : float.MaxValue))
                {
                    case AfterInterrupt.WalkOn:
                        r.Spot = null; r.NoWaySince = -1f;
                        break;
                    case AfterInterrupt.NextStop:
                        NextStop(r);
                        if (_round == null) return;   // that was the last stop
                        break;
                }
            }
            if (r.Index >= r.Plan.Stops.Count) { EndRound(RoundEnd.Done); return; }
            if (r.Pausing) { Pause(r); return; }
            HeadLook(null);

            // The hut is looked up once per stop index.
            if (r.HutFor != r.Index) { r.Hut = ColonyBuilding.FindById(r.Plan.Stops[r.Index]); r.HutFor = r.Index; }
            ColonyBuilding hut = r.Hut;
            // On a camp pass the last stop faces back toward the post.
            bool camping = r.Plan.CampPass && r.Index == r.Plan.Stops.Count - 1;
            if (r.Spot == null)
            {
                float now = UnityEngine.Time.time;
                if (now < r.NextFindAt) { Ai.Idle(); return; }
                string why = "it's gone";
                bool askedAgain = false;
                Vector3? spot = hut == null ? (Vector3?)null
                    : RoundSpot.Find(Citizen, Ai, hut, OutwardAt(hut, camping), out why, out askedAgain);
                if (spot == null)
                {
                    if (r.NoWaySince < 0) r.NoWaySince = now;
                    if (GuardRounds.WaitsForWay(askedAgain, now - r.NoWaySince))
                    {
                        // asked again shortly rather than skipping the stop
                        r.NextFindAt = now + 1.5f;
                        Ai.Idle();
                        return;
                    }
                    Skip(r, hut, why); return;
                }
                r.NoWaySince = -1f;
                r.Spot = spot;
                // the middle of his watch while at this stop
                if (r.CentreFor != r.Index) { r.Centre = spot.Value; r.CentreFor = r.Index; }
                r.Stuck.Reset();
            }
            Vector3 target = r.Spot.Value;
            float distance = Utils.DistanceXZ(Citizen.transform.position, target);
            if (Ai.GoTo(target, 2f, false))
            {
                Arrive(r, hut, distance, camping);
                return;
            }
            if (r.Stuck.Update(distance, UnityEngine.Time.time)) Skip(r, hut, "no way on for 10 s, " + distance.ToString("0") + " m short");
        }

        /// <summary>The direction he looks from a stop: out of the colony, or back
        /// toward the post on the last stop of a camp pass.</summary>
        private Vector3 OutwardAt(ColonyBuilding hut, bool camping)
        {
            Vector3 from = hut.transform.position;
            Vector3 center = ColonyAreas.HallPosition(Citizen.ColonyId) ?? _tower.transform.position;
            Vector3 outward = camping ? (Post() - from) : (from - center);
            outward.y = 0;
            if (outward.sqrMagnitude < 0.25f) outward = from - _tower.transform.position;
            outward.y = 0;
            return outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Counts the stop and resets the skip run. A camp stop never pauses. A pause schedules a
        /// halfway glance when GuardRounds.SecondGlance says so or the plan always pauses, draws a
        /// glance, and sets the outward view, adjusted by LookOut from the ground at the hut and
        /// the spot.
        /// </summary>
        private void Arrive(Round r, ColonyBuilding hut, float gap, bool camping)
        {
            _arrivalsForTest.Add(gap);
            r.Walked++;
            r.SkippedInRow = 0;
            string who = Citizen.CitizenName;
            float pause = camping ? 0f
                : GuardRounds.PauseFor(ModRandom.Value("rounds", who), ModRandom.Value("rounds", who), r.Plan.PauseAlways);
            if (ForcePauseNextForTest) { ForcePauseNextForTest = false; pause = 8f; }
            Log.Info(Citizen.CitizenName + " at stop " + (r.Index + 1) + " of " + r.Plan.Stops.Count + " (" + (hut != null ? hut.TypeId : "?") + "), " +
                (pause > 0 ? "a pause of " + Mathf.RoundToInt(pause) + " s" : "walking on"));
            if (pause <= 0) { NextStop(r); return; }
            float now = UnityEngine.Time.time;
            r.Pausing = true;
            r.PauseUntil = now + pause;
            r.SecondGlanceAt = GuardRounds.SecondGlance(pause) || r.Plan.PauseAlways ? now + pause / 2f : -1f;
            r.Glance = WatchLook.Glance(ModRandom.Value("rounds", who), ModRandom.Value("rounds", who));
            Vector3 out_ = hut != null ? OutwardAt(hut, false) : Citizen.transform.forward;
            if (hut != null && r.Spot != null)
            {
                GuardRounds.LookOut(ColonyAreas.Ground(hut.transform.position), ColonyAreas.Ground(r.Spot.Value),
                    out_.x, out_.z, out float ox, out float oz);
                out_ = new Vector3(ox, 0, oz);
            }
            r.Out = out_;
            Ai.Idle();
        }

        /// <summary>
        /// He stands facing his view turned by the glance. His head turns to a nearby player in
        /// front and in sight. When the pause is over he goes on.
        /// </summary>
        private void Pause(Round r)
        {
            float now = UnityEngine.Time.time;
            Ai.Idle();
            if (now >= r.PauseUntil) { HeadLook(null); NextStop(r); return; }
            Vector3 at = Citizen.transform.position;
            Player player = NearestPlayer(at, out float horizontal);
            bool atPlayer = player != null && player.m_eye != null && _headLook != null &&
                            _headLook.Current == player.m_eye;
            // A long pause has a second glance halfway through.
            if (r.SecondGlanceAt > 0 && now >= r.SecondGlanceAt)
            {
                if (GuardRounds.SecondGlanceDraws(atPlayer))
                {
                    string who = Citizen.CitizenName;
                    r.Glance = WatchLook.Glance(ModRandom.Value("rounds", who), ModRandom.Value("rounds", who));
                }
                r.SecondGlanceAt = -1f;
            }
            WatchLook.Turn(r.Out.x, r.Out.z, r.Glance, out float x, out float z);
            Vector3 view = new Vector3(x, 0, z);
            view = view.sqrMagnitude > 0.0001f ? view.normalized : Citizen.transform.forward;
            bool seesPlayer = false;
            if (player != null && player.m_eye != null)
            {
                Vector3 toward = player.transform.position - at;
                seesPlayer = WatchLook.HeadToPlayer(horizontal,
                    WatchLook.Bearing(view.x, view.z, toward.x, toward.z), atPlayer) && Sees(player);
            }
            HeadLook(seesPlayer ? player.m_eye : null);
            Ai.Face(at + view * 10f);
        }

        /// <summary>
        /// Clears the per-stop state and ends the round after the last stop.
        /// </summary>
        private void NextStop(Round r)
        {
            r.Index++;
            r.Spot = null;
            r.Pausing = false;
            r.NoWaySince = -1f;
            r.NextFindAt = 0f;
            r.Stuck.Reset();
            if (r.Index >= r.Plan.Stops.Count) EndRound(RoundEnd.Done);
        }

        /// <summary>
        /// Counts the skip. When AfterSkip says so after too many skips in a row, the round ends.
        /// </summary>
        private void Skip(Round r, ColonyBuilding hut, string why)
        {
            _arrivalsForTest.Add(float.NaN);
            SkipsForTest++;
            r.SkippedInRow++;
            Log.Info(Citizen.CitizenName + " skips " + (hut != null ? hut.TypeId : "a hut") + " on their round: " + why);
            if (GuardRounds.AfterSkip(r.SkippedInRow)) { EndRound(RoundEnd.Skips); return; }
            NextStop(r);
        }

        /// <summary>
        /// Only a real round is logged and starts the coming-home time. Either way the next round
        /// is rescheduled with a fresh delay.
        /// </summary>
        private void EndRound(RoundEnd why)
        {
            if (_round != null)
            {
                Log.Info(Citizen.CitizenName + " ends their round: " + GuardRounds.Why(why) + " (" + _round.Walked +
                    " of " + _round.Plan.Stops.Count + " stops walked, " + Mathf.RoundToInt(UnityEngine.Time.time - _round.StartedAt) + " s)");
                LastRoundEndForTest = why;
                _comingHomeSince = UnityEngine.Time.time; s_onRound.Add(this);
            }
            _round = null;
            _patrolAt = UnityEngine.Time.time + GuardDuty.PatrolDelay(ModRandom.Value("jitter",
                Citizen != null ? Citizen.CitizenName : ""));
        }

        internal void NoRoundsForTest(float seconds)
        {
            if (_round != null) EndRound(RoundEnd.BackOnDuty);
            _patrolAt = UnityEngine.Time.time + seconds;
        }
        internal void PlanRoundForTest(params string[] stops)
        {
            _plannedForTest = new RoundPlan(new List<string>(stops), RoundShape.Whole, true, false, false);
        }

        internal float PauseLeftForTest { get { return _round != null && _round.Pausing ? Mathf.Max(0f, _round.PauseUntil - UnityEngine.Time.time) : 0f; } }
        internal bool OutForTest { get { return _round != null || _comingHomeSince >= 0; } }
        internal UnityEngine.Vector3 LeashCentreForTest { get { return _leashCentre; } }
        internal RoundEnd LastRoundEndForTest { get; private set; }
        internal bool OnRoundForTest { get { return _round != null; } }
        internal List<string> RoundStopsForTest { get { return new List<string>(_round != null ? _round.Plan.Stops : _lastStops ?? new List<string>()); } }
        internal bool PausingForTest { get { return _round != null && _round.Pausing; } }
        internal int RoundIndexForTest { get { return _round != null ? _round.Index : -1; } }
        internal Vector3? RoundSpotForTest { get { return _round != null ? _round.Spot : null; } }
        internal int GlanceDrawsForTest;        // how many glances have been drawn
        internal List<float> RoundArrivalsForTest { get { return new List<float>(_arrivalsForTest); } }

        /// <summary>What his shots at the current target met, for the log.</summary>
        private sealed class ShotTally
        {
            private readonly Dictionary<string, int> _hits = new Dictionary<string, int>();
            private int _noted;
            private int _loosed;

            public int Count { get; private set; }

            public void Loosed() { _loosed++; }

            public void Reset()
            {
                _hits.Clear();
                Count = 0;
                _noted = 0;
                _loosed = 0;
            }

            public void Shot(List<SwingLog.Hit> last)
            {
                if (Count > 0) Add(last);
                Count++;
            }

            private void Add(List<SwingLog.Hit> hits)
            {
                if (hits == null || hits.Count == 0) return;
                _noted++;
                foreach (SwingLog.Hit hit in hits)
                {
                    string key = hit.Name + (hit.Stopped ? "" : " (not stopped)");
                    _hits[key] = _hits.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }

            public string Told(List<SwingLog.Hit> open)
            {
                if (Count == 0) return "; no shot";
                Add(open);
                string met = _hits.Count == 0 ? "" : ": " + string.Join(", ",
                    _hits.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value));
                return "; " + Count + " shots, " + _loosed + " loosed, " + _noted +
                    " hit something it doesn't hurt" + met + ", the rest the target or nothing";
            }
        }

        /// <summary>Where he is on his round and how it ran.</summary>
        private sealed class Round
        {
            public RoundPlan Plan;
            public int HutFor = -1;             // the stop his hut was looked up for
            public int Index;
            public int Walked;
            public int SkippedInRow;
            public float StartedAt;
            public float LastTick;
            public ColonyBuilding Hut;
            public float NextFindAt;            // no new search for a spot before then
            public Vector3? Spot;
            public float NoWaySince = -1f;
            public Vector3 Centre;                          // the middle of his watch at this stop
            public int CentreFor = -1;                      // the stop it was measured for
            public bool Pausing;
            public float PauseUntil;
            public float Glance;
            public Vector3 Out;
            /// <summary>
            /// Fed the distance to the spot while walking. When it reports stuck, the stop is
            /// skipped.
            /// </summary>
            public readonly StuckDetector Stuck = new StuckDetector(0.5f, 10.0);
            public float SecondGlanceAt = -1f;  // when the long pause's second glance is taken
            public bool Interrupted;            // another task took him off between ticks: he resumes the walk
        }
    }
}
