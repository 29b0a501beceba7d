/*
 * Runs one builder citizen, one tick at a time, as a ladder of checks. Tool, placed-piece and
 * swing upkeep always come first. It then drops a site whose order closed or whose plan object was
 * replaced, and looks for a new site on a cooldown. Without a site it tries house-back work, then
 * mending with empty hands, then idles. With a site it renews its claim and works only while the
 * order names this citizen. It then runs put-back, raise, clearing, preparation, doorway and
 * own-piece steps before choosing, fetching for and building one planned piece. LeaveSite is the
 * shared reset every exit goes through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.DevTools;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// A builder in his hut: takes a build order, goes for the materials,
    /// builds the pieces in order.
    /// </summary>
    public partial class BuilderJob : Job
    {
        /// <summary>
        /// The claim is re-requested at most this often; PickSite zeroes the timer, so the first
        /// tick on a new site claims at once.
        /// </summary>
        private const float ClaimRenewSeconds = 20f;
        private const float WatchSeconds = 5f;
        private const float StandingCheckSeconds = 15f;
        private const float RecheckSeconds = 5f;
        private const float DropScanSeconds = 3f;
        private const int ProbesPerTick = 6;
        private const int UpcomingPieces = 30;
        private const float FootprintMargin = 0.3f;
        private const float RingOutside = 1f;
        private const float RingSpacing = 1.5f;
        private const float DropRadius = 4f;
        private const float TellPlayerRange = 30f;
        private const float RetrySeconds = 5f;
        /// <summary>
        /// May be null; MayBuild then treats the hut as work level 1.
        /// </summary>
        private readonly ColonyBuilding _hut;
        private StandRing _ring;
        /// <summary>
        /// RingBodies reuses its cached list of nearby bodies for this long before asking
        /// StandWorld again.
        /// </summary>
        private const float RingBodiesSeconds = 0.5f;
        private bool _toldFromHere;
        private bool _wasInAttack;
        private Action _onSwingLands;
        private float _swingStarted;
        private bool _toldNoLanding;
        private Piece _clear;
        private HashSet<int> _doorway;
        private const int SwingsToTrace = 3;
        private int _swingsTraced;
        private float _traceUntil;
        private float _traceNext;
        private float _traceStart;
        private Vector3 _tracePos;
        private float _traceYaw;

        private ConstructionModule _site;
        /// <summary>
        /// The plan list object taken with the site; Tick compares it by reference, so any new plan
        /// object, even one with identical pieces, makes the builder leave and retake the site.
        /// </summary>
        private IReadOnlyList<PlannedPiece> _sitePlan;
        /// <summary>
        /// Build order computed from the plan in PickSite; _cursor walks this same list.
        /// </summary>
        private List<int> _order;
        private BuildCursor _cursor;
        private Footprint _footprint;
        /// <summary>
        /// Holds the ring points as Unity vectors at the same indexes as _coreSpots, so an index
        /// picked from the ring works for both lists.
        /// </summary>
        private readonly List<Vector3> _spots = new List<Vector3>();

        private readonly List<Vec3> _coreSpots = new List<Vec3>();
        /// <summary>
        /// Indexes into _spots/_coreSpots ruled out as stand spots; cleared whenever the ring is
        /// rebuilt, because the old indexes no longer mean the same spots.
        /// </summary>
        private readonly HashSet<int> _badSpots = new HashSet<int>();
        /// <summary>
        /// Last ring explanation seen; CheckRing logs only when this changes.
        /// </summary>
        private string _ringWhy = "";
        private readonly List<Vec3> _ringBodies = new List<Vec3>();
        /// <summary>
        /// Negative infinity makes the first RingBodies call always fill the cache.
        /// </summary>
        private float _ringBodiesAt = float.NegativeInfinity;
        private readonly List<Watched> _watching = new List<Watched>();
        private readonly StuckDetector _walkStuck = new StuckDetector(0.5f, 10d);
        private readonly ChestRound _chestRound = new ChestRound();
        private readonly Dictionary<string, Vector3> _roundSpots = new Dictionary<string, Vector3>();
        private readonly TargetBlacklist _badDrops = new TargetBlacklist(300);
        private MaterialPlan _fetch;
        private ItemDrop _drop;
        private float _claimTimer;
        private float _swingTimer;
        private float _standingTimer;
        private float _recheckTimer;
        /// <summary>
        /// Carried amounts to keep for the current site; PutBack takes anything beyond these to
        /// storage. Null means no put-back is pending.
        /// </summary>
        private Dictionary<string, int> _putBack;
        private float _spaceSince;
        private int _spaceSteps;
        /// <summary>
        /// Store chosen for the put-back, kept until it ends; _putBackSince marks when it was
        /// chosen for the 60-second limit.
        /// </summary>
        private StorageModule _putBackTo;
        private float _putBackSince;
        private const float PutBackSeconds = 60f;
        private float _dropScanTimer;
        private float _fetchPauseUntil;
        private int _spaceLogged = -1;

        private string _standFor;
        private string _fromHere;
        private string _fromHereOf;
        private int _fromHereWalkBacks;
        private Vector3 _standAim;
        private Vector3 _standSpot;
        private const float LookSeconds = 4f;
        private LogWatch _logWatch;
        private Vector3 _thingPos;
        private bool _treeFromAnywhere;
        private Vector3 _fallDir;
        private bool _fallPlanned;
        private Footprint _siteFootprint;
        private SiteThing _thing;
        private int _thingSwings;
        private const float ClearSwingSeconds = 0.6f;
        private const int MaxSwingsPerThing = 40;
        private const int MaxGroundPasses = 3;
        private const float GroundSettleSeconds = 2f;
        private const float TreeStandOff = 2f;
        private float _lookTimer;
        private bool _prepWaiting;
        private int _prepLevel;
        private bool _prepBlocked;
        private const float ToolCheckSeconds = 5f;
        private float _designTop;
        private float _designBottom;
        private bool _toldHeldRock;
        private bool _hasTool;
        private List<GroundOp> _groundOps;
        private List<Vec3> _smoothSpots;
        private int _groundPass;
        private float _groundWait;
        private bool _toldNoShaper;
        private bool _keepCarry;
        private BuildState _asked;
        private const float PrepareAskSeconds = 5f;
        private ItemDrop.ItemData _tool;
        private ToolKind _toolKind;
        private int _toolTier;
        private string _toolPrefab = "";
        private readonly Dictionary<ToolKind, int> _toolLevels = new Dictionary<ToolKind, int>();
        private Vector3 _behindFor;
        private Vector3 _behindFall;
        private readonly List<Vec3> _unreadGround = new List<Vec3>();
        private Vector3 _behindSpot;
        private GameObject _rockBoxRoot;
        private Bounds? _rockBoxOf;
        private const int RockStandWays = 8;
        private const float ChestSide = 1.1f;
        private const float RockStandStep = 0.6f;
        private const float RockStandFar = 4f;
        private Piece _ownFirstFor;
        private Piece _ownFirst;
        private int _ownFirstIndex = -1;
        private int _ownBack = -1;
        private readonly Cooldown _ownBackLook = new Cooldown(2);
        private readonly HashSet<int> _ownTakenDown = new HashSet<int>();
        private readonly HashSet<int> _ownWaitSaid = new HashSet<int>();
        private int _ownBackAsked = -1;
        private readonly List<SiteThing> _things = new List<SiteThing>();
        private readonly List<Piece> _siteBlockers = new List<Piece>();
        private bool _unreadWaiting;
        private float _unreadWaited;
        private const float UnreadLookSeconds = 3f;

        private bool _toldUnread;
        private bool _raiseLookedAgain;
        private const float RaiseReportSeconds = 10f;
        private const float RaiseDepositPauseSeconds = 10f;
        private float _raiseDepositPauseUntil;
        private bool _raiseFullSaid;
        private int _raiseReportedLevel;
        private readonly List<RaiseCheck> _raiseChecks = new List<RaiseCheck>();
        private float _raiseWorkSince = -1f;
        private float _raiseReportedAt = float.NegativeInfinity;
        private readonly List<Piece> _sitePieces = new List<Piece>();
        private int _sitePiecesFrame = -1;
        private readonly List<Collider> _heldRocks = new List<Collider>();
        private bool _swingPlaced = true;
        private readonly Dictionary<int, string> _inTheWay = new Dictionary<int, string>();
        private readonly RecentSpots _falls = new RecentSpots(60);
        private readonly TargetBlacklist _badThings = new TargetBlacklist(60);

        private readonly SiteGiveUps _giveUps = new SiteGiveUps();
        private int _clearTakeAway = -1;
        private int _clearKeptFor = -1;
        private readonly KeptDown _keptDown = new KeptDown();
        /// <summary>
        /// Replaced with a new empty list on reset rather than null, so Tick reads Count directly.
        /// </summary>
        private IReadOnlyList<PlannedPiece> _takeAway = new List<PlannedPiece>();
        private readonly Cooldown _takeAwayRetry = new Cooldown(2);
        private readonly HashSet<string> _behindTold = new HashSet<string>();

        private string _keptNote = "";
        private string _keptNoteFor = "";
        private float _keptNoteTimer;

        private const float HouseBackLookSeconds = 10f;
        private const float HouseBackShortSeconds = 60f;
        private const float HouseBackMostSeconds = 300f;

        private ConstructionModule _houseBackSite;
        private Vector3 _houseBackAt;
        private Vector3 _houseBackSpot;
        private float _houseBackNextLook;
        private float _houseBackSince;
        private float _houseBackAskedAt;
        private float _houseBackRenewAt;

        private bool _houseBackMakeWayAsked;

        private const float HouseBackClaimWait = 10f;

        private float _houseBackDropLook;
        private ItemDrop _houseBackDrop;
        private MaterialPlan _houseBackFetch;
        private string _houseBackPrefab = "";
        private List<StorageModule> _houseBackStores = new List<StorageModule>();
        private readonly Dictionary<string, string> _houseBackShortSaid = new Dictionary<string, string>();

        private const float HouseBackDropRadius = 4f;

        private const float HouseBackDropLookSeconds = 3f;

        private const float HouseBackBlockedSeconds = 60f;

        private readonly Dictionary<string, float> _houseBackBlockedUntil = new Dictionary<string, float>();

        private WearNTear _mend;

        private const float MendBeside = 2f;
        private Vector3 _mendSpot;
        private StandRing _mendRing;
        private readonly Cooldown _mendLook = new Cooldown(10);
        private readonly TargetBlacklist _badMends = new TargetBlacklist(300);
        private string _mendHut = "";
        private readonly List<Vec3> _mendSpots = new List<Vec3>();
        private readonly HashSet<int> _badMendSpots = new HashSet<int>();
        private int _mendSpotAt = -1;
        private int _mendedHere;
        private string _mendSite = "";
        private string _mendWord = "";

        private readonly Cooldown _stuckRetry = new Cooldown(5);
        /// <summary>
        /// Restarted only when PickSite finds nothing, so picks are tried at most every five
        /// seconds while idle, but right away after leaving a site.
        /// </summary>
        private readonly Cooldown _lookAgain = new Cooldown(5);
        private float _progressAt;
        private BuildState _seenState;
        private readonly BuildTally _tally = new BuildTally();
        private readonly HashSet<string> _told = new HashSet<string>();
        private bool _waitedOnPlayer;
        private int _waitLevel;
        private bool _waitHopeless;

        private readonly Cooldown _askAgain = new Cooldown(5);

        private readonly Dictionary<string, double> _asideFirst = new Dictionary<string, double>();
        private readonly TargetBlacklist _setAside = new TargetBlacklist(300);
        /// <summary>
        /// Piece index mapped to the Time.time until which PutAside reports that piece as set
        /// aside.
        /// </summary>
        private readonly Dictionary<int, float> _asideUntil = new Dictionary<int, float>();

        private readonly Cooldown _moveOnCheck = new Cooldown(5);
        private readonly Cooldown _firstCheck = new Cooldown(5);
        private string _toldStaying = "";
        private readonly HashSet<string> _toldMoved = new HashSet<string>();
        private readonly Cooldown _toolCheck = new Cooldown(ToolCheckSeconds);
        private string _thingName = "";
        private readonly Cooldown _hasToolCheck = new Cooldown(ToolCheckSeconds);
        private string _prepNeeds = "";
        private float _prepareAskedAt = -1000f;
        /// <summary>
        /// Item names needed by the valid plan pieces and take-away pieces of the current site,
        /// filled in PickSite.
        /// </summary>
        private HashSet<string> _materials = new HashSet<string>();
        private List<StorageModule> _stores = new List<StorageModule>();
        /// <summary>
        /// Index into _site.Plan of the piece being worked; -1 means none chosen, which is the
        /// condition that lets the doorway, own-piece and choose steps in Tick run.
        /// </summary>
        private int _piece = -1;
        private int _spot = -1;
        private string _reportedNeeds = "";
        private string _reportedBlocked = "";
        private readonly Cooldown _doorwayRetry = new Cooldown(2);
        private string _lastWalkReason = "";
        private int _walksLogged;
        private readonly List<string> _trace = new List<string>();

        /// <summary>
        /// Only written when Trace is on, so otherwise it keeps whatever was last set.
        /// </summary>
        internal string WhyForTest { get; private set; } = "";

        public BuilderJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
        }

        /// <summary>
        /// Follows HouseLevelsCommand.TraceOn, read fresh on every use.
        /// </summary>
        private static bool Trace => HouseLevelsCommand.TraceOn;

        /// <summary>
        /// Gives "-" when there is no site or the site has no building.
        /// </summary>
        internal string SiteForTest =>
            _site != null && _site.Building != null ? _site.Building.TypeId + " " + _site.Building.Id : "-";

        public override void Tick(float dt)
        {
            // These four run every tick before any site decision, even on ticks that end with the
            // builder idle.
            EnsureTool();
            WatchPlaced();
            FinishSwing();
            TraceSwing();
            // An order counts as closed when the site is invalid, the order is missing, done or
            // paused, the plan is empty outside a house raise, or someone else holds the claim.
            if (_site != null && !StillOpen(_site))
                LeaveSite();
            // After LeaveSite, _lookAgain has not been started, so if it is ready the pick below
            // can run in this same tick and may take the same site with its new plan.
            if (_site != null && !ReferenceEquals(_site.Plan, _sitePlan))
            {
                Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " " + _site.Building.Id + " has a new plan; they take it afresh");
                LeaveSite();
            }
            MoveOnIfStuck();
            SwitchToFirst();

            // Mending or house-back work in progress blocks picking a site; the cooldown is
            // restarted only after a failed pick.
            if (_site == null && _mend == null && _houseBackSite == null && _lookAgain.Ready(Time.time))
            {
                PickSite();
                if (_site == null)
                    _lookAgain.Start(Time.time);
                else if (_mendSite.Length > 0)
                    EndMending();
            }

            if (_site == null)
            {
                if (Trace)
                    WhyForTest = "no site";
                if (PutHouseBack(dt))
                    return;
                // Mending is tried only when nothing is carried.
                if (Citizen.Carry.Total == 0 && Mend(dt))
                    return;
                Idle(dt);
                return;
            }

            // Runs before the builder check below, so the claim request keeps going out even on
            // ticks where the citizen only idles.
            RenewClaim(dt);
            BuildOrderRecord order = _site.Order;
            // When the order is missing or names another builder, the citizen idles but keeps the
            // site, so a later renewal can still win it.
            if (order == null || order.Builder != Citizen.Id)
            {
                if (Trace)
                    WhyForTest = order == null ? "no order" : $"claim not his (builder '{order.Builder}', state {order.State})";
                Citizen.Status = "$vc_status_no_work";
                Ai.Idle();
                return;
            }
            NoteState(order);

            // Leftover goods go back before any building; PutBack returns false once finished, so
            // the rest of this tick still runs.
            if (_putBack != null && PutBack(dt))
            {
                if (Trace)
                    WhyForTest = "put back";
                return;
            }
            // House raises take their own path and never reach the piece logic below.
            if (IsHouseRaise(_site, order))
            {
                Raise(order, dt);
                return;
            }
            if (Trace)
                WhyForTest = "plan";

            CheckStanding(order, dt);
            ReopenKept(order);
            if (CollectFallenMaterials(dt))
                return;
            if (_clear != null)
            {
                Clear(dt);
                return;
            }
            if (Prepare(order, dt))
                return;
            // Each step guarded by _piece < 0 may take this tick's work; take-away pieces are
            // considered only when ChoosePiece finds nothing.
            if (_piece < 0 && ChooseDoorway(order))
                return;
            if (_piece < 0 && PutOwnPiecesBack(order, dt))
                return;
            if (_piece < 0 && !ChoosePiece(order))
            {
                if (_takeAway.Count > 0)
                    ChooseTakeAway(order);
                return;
            }
            // Keeps fetching until the carried goods cover the chosen piece's needs; once they do,
            // the fetch plan is dropped.
            if (!MaterialPlanner.CanBuild(NeedsOf(_site.Plan[_piece]), Citizen.Carry))
            {
                Fetch(PieceNeeds, dt);
                return;
            }
            _fetch = null;
            // When an old piece to take away is in the way, the choice is dropped so a later tick
            // chooses again.
            if (_takeAway.Count > 0 && OldPieceInTheWayOf(_site.Plan[_piece]))
            {
                _piece = -1;
                return;
            }
            Build(order, dt);
        }

        /// <summary>
        /// Keeps the site, claim and chosen piece, but resets walking, swing and stand-spot state
        /// so the builder re-plans fetching and picks a fresh spot after an interruption.
        /// </summary>
        public override void Resume()
        {
            _walkStuck.Reset();
            _swingTimer = 0f;
            _fetch = null;
            _spot = -1;
            ResetSwing();
            SwingLog.EndSwing(Citizen);
        }

        /// <summary>
        /// Clears the away note and ends any house-back before releasing the site through
        /// LeaveSite.
        /// </summary>
        public override void Stop()
        {
            Citizen?.SetAwayNote("");
            if (_houseBackSite != null)
                EndHouseBack(true, "no longer the builder");
            LeaveSite();
        }

        /// <summary>
        /// Like Stop, but puts the tool away first and leaves the away note untouched.
        /// </summary>
        public override void OnNight()
        {
            PutToolAway();
            if (_houseBackSite != null)
                EndHouseBack(true, "night");
            LeaveSite();
        }

        private void PickSite()
        {
            // Releases and resets anything from the previous site before choosing, so a failed
            // choice leaves the builder with no site at all.
            LeaveSite();
            ConstructionModule site = ChooseOrder(null);
            if (site == null)
                return;

            _chestRound.Relook(false, true);
            _roundSpots.Clear();
            _behindTold.Clear();
            _site = site;
            // An away note naming this very site is cleared once the builder takes it.
            if (AwayNote.Decode(Citizen.AwayNote, out string noteSite, out double _) && noteSite == site.Building.Id)
                Citizen.SetAwayNote("");
            _mend = null;

            // The raise path builds no order, cursor, footprint or stand ring; it records state
            // and works out leftovers only.
            if (IsHouseRaise(site, site.Order))
            {
                TakeHouseRaise(site);
                _claimTimer = 0f;
                _seenState = site.Order.State;
                Progress();
                Log.Info($"{Citizen.CitizenName} takes the raise of {site.Building.TypeId} {site.Building.Id} to level {site.Order.TargetLevel}");
                Dictionary<string, int> raiseNeeds = site.RemainingNeeds();
                // When anything carried is beyond what the raise still needs, the amounts to keep
                // are stored and PutBack takes the rest to storage on later ticks.
                _putBack = Leftovers.AnyToPutBack(Citizen.Carry, raiseNeeds) ? Leftovers.KeepFor(Citizen.Carry, raiseNeeds) : null;
                return;
            }

            IReadOnlyList<PlannedPiece> plan = site.Plan;
            _sitePlan = plan;
            Vec3 centre = CoreVectors.V(site.transform.position);
            // The piece order depends on the plan and the site centre.
            _order = BuildSequence.Order(plan, centre);
            _cursor = new BuildCursor(_order);
            // The footprint wraps the plan outline, turned with the site rotation and widened by
            // 0.3.
            _footprint = Footprint.Around(SiteSurvey.OutlinePoints(plan), centre, CoreVectors.Q(site.transform.rotation), FootprintMargin);
            _siteFootprint = site.SiteFootprint;
            float baseY = site.transform.position.y;
            SiteSurvey.Span(site.Plan, baseY, out float below, out float above);
            // The design band runs at least 2 above the site base and never starts above it: with
            // base 30, above 1.5 and below 0.8, top is 32 and bottom 29.2.
            _designTop = baseY + Mathf.Max(above, 2f);
            _designBottom = baseY - Mathf.Max(below, 0f);
            _takeAway = site.TakeAwayPlan;
            _clearTakeAway = -1;
            PlaceSpots();
            // Take-away pieces count too, so their needs are part of the site's materials; invalid
            // pieces add nothing.
            _materials = new HashSet<string>(plan.Concat(_takeAway)
                .Where(p => p.IsValid)
                .SelectMany(p => NeedsOf(p).Keys));
            // A zero timer makes the next RenewClaim request the claim at once.
            _claimTimer = 0f;
            _seenState = site.Order != null ? site.Order.State : default(BuildState);
            Progress();
            Log.Info($"{Citizen.CitizenName} takes the build order for {site.Building.TypeId} {site.Building.Id} ({plan.Count} pieces)");
            Dictionary<string, int> needs = site.RemainingNeeds();
            _putBack = Leftovers.AnyToPutBack(Citizen.Carry, needs) ? Leftovers.KeepFor(Citizen.Carry, needs) : null;
        }

        /// <summary>
        /// Returns true while the put-back still needs this tick, and false once it is finished or
        /// given up, so Tick carries on.
        /// </summary>
        private bool PutBack(float dt)
        {
            // Nothing carried beyond the keep amounts means the put-back is done.
            if (Citizen.Carry.Beyond(_putBack).Total == 0)
            {
                EndPutBack();
                return false;
            }
            if (_putBackTo == null)
            {
                Vector3 me = Citizen.transform.position;
                // The nearest store at the moment of choosing is kept for the whole put-back, even
                // if the citizen passes closer ones.
                _putBackTo = ColonyStores()
                    .Where(s => s != null)
                    .OrderBy(s => Vector3.Distance(s.transform.position, me))
                    .FirstOrDefault();
                _putBackSince = Time.time;
                // With no colony store at all, the put-back is dropped and the extra goods stay
                // carried.
                if (_putBackTo == null)
                {
                    EndPutBack();
                    return false;
                }
            }
            // Sixty seconds after choosing the store the put-back ends, whatever is still carried.
            if (Time.time - _putBackSince > PutBackSeconds)
            {
                EndPutBack();
                return false;
            }

            Citizen.Status = "$vc_status_delivering";
            // Walking to the store takes the whole tick.
            if (!Reach(_putBackTo.transform))
                return true;
            Ai.Idle();

            int before = Citizen.Carry.Total;
            // A busy store is retried next tick, with nothing saved and the timer still running.
            if (_putBackTo.TryDeposit(Citizen.Carry, _putBack, null) == StorageModule.DepositResult.Busy)
                return true;
            // Any other deposit result ends the put-back, so there is one deposit attempt per
            // store reached.
            Citizen.SaveCarry();
            ColonyBuilding store = _putBackTo.GetComponent<ColonyBuilding>();
            Log.Info($"{Citizen.CitizenName} put back {before - Citizen.Carry.Total} items their new site doesn't need in the "
                + $"{(store != null ? store.TypeId : "colony")} storage (still carrying {Citizen.Carry.Total})");
            EndPutBack();
            return false;
        }

        /// <summary>
        /// True only while the piece's set-aside time lies in the future; a piece never set aside
        /// gives false.
        /// </summary>
        private bool PutAside(int piece)
        {
            return _asideUntil.TryGetValue(piece, out float until) && Time.time < until;
        }

        private void EndPutBack()
        {
            _putBack = null;
            _putBackTo = null;
        }

        /// <summary>
        /// Rebuilds the stand ring from the current footprint and discards any spots marked bad for
        /// the old ring.
        /// </summary>
        private void PlaceSpots()
        {
            _spots.Clear();
            _coreSpots.Clear();
            foreach (Vec3 p in StandSpots.Ring(_footprint, RingOutside, RingSpacing))
            {
                // Each ring point keeps its X and Z but takes the terrain height there, so stand
                // spots sit on the ground.
                var spot = new Vector3(p.X, ZoneSystem.instance.GetGroundHeight(CoreVectors.U(p)), p.Z);
                _spots.Add(spot);
                _coreSpots.Add(CoreVectors.V(spot));
            }
            _badSpots.Clear();
            _ring = new StandRing(_coreSpots);
            CheckRing(_ring, _footprint.Centre);
        }

        private void CheckRing(StandRing ring, Vec3 centre)
        {
            // The anchor is the footprint centre dropped to ground height; fires, doors and the
            // current time go in with it.
            ring.Check(new StandAsk
            {
                Anchor = new Vec3(centre.X, ZoneSystem.instance.GetGroundHeight(CoreVectors.U(centre)), centre.Z),
                Fires = StandWorld.Fires(Citizen.ColonyId),
                Doors = StandWorld.Doors()
            }, StandWorld.NoWays, ConstructionModule.Now());
            // Only a changed explanation is logged, and the "none dropped" result is never logged.
            if (ring.Why == _ringWhy)
                return;
            _ringWhy = ring.Why;
            if (ring.Why != "none dropped")
                Log.Info(Citizen.CitizenName + ": the spots round the site at " + At(CoreVectors.U(centre)) + ": " + ring.Why);
        }

        /// <summary>
        /// Returns a shared cached list, refreshed at most every 0.5 seconds: filled at 10.0, a
        /// call at 10.3 reuses it and one at 10.5 refreshes.
        /// </summary>
        private List<Vec3> RingBodies()
        {
            float now = Time.time;
            // The now < _ringBodiesAt test also refreshes when the game time runs backwards.
            if (now < _ringBodiesAt || now - _ringBodiesAt >= RingBodiesSeconds)
            {
                _ringBodies.Clear();
                _ringBodies.AddRange(StandWorld.Bodies(Citizen, false, null));
                _ringBodiesAt = now;
            }
            return _ringBodies;
        }

        private bool SpotFree(int i) => !_badSpots.Contains(i);

        /// <summary>
        /// Lets the ring swap the chosen spot for one the AI can walk to, within work distance for
        /// the configured reach, skipping bad spots and nearby bodies.
        /// </summary>
        private int WithWay(int chosen, Vec3 target, Vector3 me)
        {
            float reach = ColonyConfig.BuilderReach.Value;
            return _ring.PreferWay(chosen, target, BuildStance.WorkDistance(reach), reach, CoreVectors.V(me),
                SpotFree, RingBodies(), ConstructionModule.Now(), i => Ai.WayReaches(me, _spots[i]));
        }

        /// <summary>
        /// Static test shared by StillOpen; an empty plan is allowed only for a house raise.
        /// </summary>
        private static bool Open(ConstructionModule site, string me, double now)
        {
            if (site == null || !site.IsValid)
                return false;
            BuildOrderRecord order = site.Order;
            if (order == null || order.State == BuildState.Done || order.Paused)
                return false;
            if (site.Plan.Count == 0 && !IsHouseRaise(site, order))
                return false;
            // The final test is whether another builder holds a live claim at this time.
            return !order.IsClaimedByOther(me, now);
        }

        /// <summary>
        /// Compares the hut's work level with the order's target level, and passes whether the site
        /// is the builder's own hut.
        /// </summary>
        private bool MayBuild(ConstructionModule site)
        {
            BuildOrderRecord order = site.Order;
            if (order == null)
                return false;
            return HutLevels.MayBuild(_hut != null ? _hut.WorkLevel : 1, order.TargetLevel, site.Building == _hut);
        }

        private bool StillOpen(ConstructionModule site)
        {
            // Uses this citizen's id and the current construction time, so the builder's own claim
            // never closes the site.
            return site != null && site.IsValid && Open(site, Citizen.Id, ConstructionModule.Now());
        }

        /// <summary>
        /// The one reset shared by Stop, OnNight, PickSite and the checks in Tick; it clears every
        /// piece of per-site state.
        /// </summary>
        private void LeaveSite()
        {
            bool hadSite = _site != null;
            // The claim is released only on a site that is still valid.
            if (_site != null && _site.IsValid)
                _site.RequestRelease(Citizen.Id);
            _site = null;
            _piece = -1;
            _spot = -1;
            _fetch = null;
            _drop = null;
            _putBack = null;
            _putBackTo = null;
            _doorway = null;
            _asideUntil.Clear();
            _giveUps.Clear();
            // hadSite tells the chest round whether a site was just left; the round spots and told
            // messages are cleared only in that case.
            _chestRound.Relook(hadSite, false);
            if (hadSite)
            {
                _roundSpots.Clear();
                _behindTold.Clear();
            }
            _heldRocks.Clear();
            _toldHeldRock = false;
            _spaceLogged = -1;
            _watching.Clear();
            _reportedNeeds = "";
            _stuckRetry.Clear();
            _inTheWay.Clear();
            _clear = null;
            _clearTakeAway = -1;
            _clearKeptFor = -1;
            _keptDown.Clear();
            ForgetOwnPieces();
            // A fresh empty list, so take-away counts read zero until the next site fills it.
            _takeAway = new List<PlannedPiece>();
            _reportedBlocked = "";
            _walksLogged = 0;
            _lastWalkReason = "";
            ResetPrep();
            ResetSwing();
        }

        /// <summary>
        /// Counts down the tick time; at zero it claims and rearms for 20 seconds, so with
        /// 0.1-second ticks a renewal goes out every 200 ticks.
        /// </summary>
        private void RenewClaim(float dt)
        {
            _claimTimer -= dt;
            if (_claimTimer > 0f)
                return;
            _claimTimer = ClaimRenewSeconds;
            BuildOrderRecord order = _site.Order;
            // When the order shows no live claim at renewal time, the remembered report texts and
            // prep flags are cleared before the claim is asked again.
            if (order != null && !order.HasLiveClaim(ConstructionModule.Now()))
                ForgetReports();
            _site.RequestClaim(Citizen.Id);
        }

        /// <summary>
        /// Empties the remembered needs and blocked texts and resets the prep state, so these are
        /// reported anew.
        /// </summary>
        private void ForgetReports()
        {
            _reportedNeeds = "";
            _reportedBlocked = "";
            _prepNeeds = "";
            _prepBlocked = false;
        }
    }
}
