/*
 * Runs one builder citizen's work, one frame at a time, as a state machine whose state is the set
 * of fields that are filled in. Tick first does the bookkeeping: it keeps a tool in hand, checks
 * pieces just placed, lands swings and drops a site that closed or got a new plan. Then it picks a
 * site, or mends and hauls carry home when there is none. On a claimed order it works through a
 * fixed order of steps: put back unneeded carry, check standing pieces, pick up fallen materials,
 * take down a marked piece, prepare the site, clear doorways, choose a piece, fetch for it and
 * place it. Every change to the world waits for a swing to land, and each landing callback checks
 * again that its target is still current. LeaveSite, ResetPrep and EndThing undo the state tied to
 * a site, a preparation and a single thing.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// A builder working a colony building's order. They claim it, clear and shape the site,
    /// take down old pieces, fetch materials from the colony's storage and put the pieces up.
    /// With no order, they mend worn colony buildings. They hand the order back when they stop
    /// or at night.
    /// </summary>
    public class BuilderJob : Job
    {
        /// <summary>
        /// How long, in seconds, a site may go without progress while the builder waits on the
        /// player before MoveOnIfStuck considers leaving it. It is internal and not const, so other
        /// code in the assembly can change it.
        /// </summary>
        internal static float WaitOnPlayerSeconds = 60f;
        /// <summary>
        /// RenewClaim counts _claimTimer down and sends the claim again each time it runs out, so
        /// several renewals fall within one claim's life.
        /// </summary>
        private const float ClaimRenewSeconds = 20f;   // claims expire after 60 (BuildOrderRecord.ClaimSeconds)
        /// <summary>
        /// A placed piece stays in _watching this long; until then ChoosePiece and CheckStanding
        /// skip it, and only afterwards is it reported to the order.
        /// </summary>
        private const float WatchSeconds = 5f;
        /// <summary>
        /// CheckStanding compares the order's done pieces with the world at this interval. TakeDown
        /// shortens it to 3 s after taking down a plan piece.
        /// </summary>
        private const float StandingCheckSeconds = 15f;
        /// <summary>
        /// Two waits use this: how often a missing-materials fetch is planned again, and how often
        /// a deposit is tried again while standing at a chest.
        /// </summary>
        private const float RecheckSeconds = 5f;
        /// <summary>
        /// With no drop chosen, FindDrop scans the world at most this often.
        /// </summary>
        private const float DropScanSeconds = 3f;
        /// <summary>
        /// Stopping distance for Ai.GoTo when walking straight at a chest; going round to an open
        /// side stops at 0.8 m instead.
        /// </summary>
        private const float ChestReach = 2.5f;
        private const int ProbesPerTick = 6;            // support probes per citizen per frame, at most
        private const int UpcomingPieces = 30;          // pieces scanned ahead when planning a fetch
        private const float FootprintMargin = 0.3f;     // generous, so nobody stands on a roof edge
        private const float RingOutside = 1f;           // a spot this close outside the outline wall counts too
        private const float RingSpacing = 1.5f;         // builders spread around the site this far apart
        private const float DropRadius = 4f;
        /// <summary>
        /// A player farther than this from the citizen gets no message from Tell.
        /// </summary>
        private const float TellPlayerRange = 30f;
        /// <summary>
        /// Length of the _stuckRetry and _lookAgain cooldowns.
        /// </summary>
        private const float RetrySeconds = 5f;
        /// <summary>
        /// While no site thing is being worked, ChooseThing scans the site again at this interval.
        /// </summary>
        private const float LookSeconds = 4f;
        /// <summary>
        /// Stopping distance when walking up to an ordinary site thing. StandsFree also uses it as
        /// the height of the top of its capsule.
        /// </summary>
        private const float HandReach = 1.6f;
        /// <summary>
        /// Pause between swings on site things and on ground edge smoothing. Placing pieces and
        /// digging use SecondsPerPiece instead.
        /// </summary>
        private const float ClearSwingSeconds = 0.6f;
        /// <summary>
        /// ClearSite gives up on a thing once _thingSwings goes past this, so at most 41 swings
        /// land on one thing before it is set aside.
        /// </summary>
        private const int MaxSwingsPerThing = 40;
        /// <summary>
        /// ShapeGround plans at most this many dig-and-raise passes. A fourth planning round always
        /// yields an empty list, which moves on to smoothing.
        /// </summary>
        private const int MaxGroundPasses = 3;
        /// <summary>
        /// Idle pause between ground passes, so the terrain changes settle before the next pass is
        /// planned.
        /// </summary>
        private const float GroundSettleSeconds = 2f;
        private const float ToolCheckSeconds = 5f;
        /// <summary>
        /// Distance behind a trunk, against the planned fall direction, where BehindTree puts the
        /// feller.
        /// </summary>
        private const float TreeStandOff = 2f;
        /// <summary>
        /// How far out from a chest OpenSideOf tests each of its four sides.
        /// </summary>
        private const float ChestSide = 1.1f;
        /// <summary>
        /// RockStand steps outwards by this much up to RockStandFar: 0.6, 1.2 and so on up to 3.6,
        /// which is six spots in each of six directions.
        /// </summary>
        private const float RockStandStep = 0.6f;
        private const float RockStandFar = 4f;
        /// <summary>
        /// Physics layer mask for StandsFree, built on first use and shared by every builder. A
        /// value of 0 means it has not been built yet.
        /// </summary>
        private static int s_standMask;
        /// <summary>
        /// The builder's own building. It may be null: Level then counts as 1, there is no
        /// OwnStore, and Idle only stands about.
        /// </summary>
        private readonly ColonyBuilding _hut;
        private bool _toldFromHere;                     // announced that they reach the chest from where they stand
        /// <summary>
        /// InAttack as of the previous frame, so FinishSwing can see the moment a swing ends.
        /// </summary>
        private bool _wasInAttack;
        private System.Action _onSwingLands;            // set while a swing is going, until it lands
        /// <summary>
        /// Time the current swing started. FinishSwing uses it to decide that a swing which never
        /// reported landing is over.
        /// </summary>
        private float _swingStarted;
        /// <summary>
        /// Makes sure the "swing didn't report landing" message is logged only once per job.
        /// </summary>
        private bool _toldNoLanding;
        private Piece _clear;                           // a piece in the way a placement needs, or a leftover, being taken down
        // Which take-down index that piece is, or -1.
        private int _clearTakeAway = -1;
        // The old piece it was taken down to get at: once that's gone, it goes back on the list.
        private int _clearKeptFor = -1;
        /// <summary>
        /// Plan pieces this builder took down to reach an old piece. ReopenKept puts each one back
        /// on the list once its old piece is reported taken away.
        /// </summary>
        private readonly KeptDown _keptDown = new KeptDown();
        /// <summary>
        /// The order's old pieces to take down. Its indexes are the ones used by order.TakenAway,
        /// ReportTaken, _clearTakeAway and the doorway set.
        /// </summary>
        private IReadOnlyList<PlannedPiece> _takeAway = new List<PlannedPiece>();
        /// <summary>
        /// Throttles ChooseTakeAway's scan of the site to one every 2 s, whether or not a piece was
        /// found.
        /// </summary>
        private readonly Cooldown _takeAwayRetry = new Cooldown(2.0);
        /// <summary>
        /// The same 2 s throttle for ChooseDoorway.
        /// </summary>
        private readonly Cooldown _doorwayRetry = new Cooldown(2.0);
        /// <summary>
        /// Take-away indexes of old doors and of old pieces standing in planned doorways. It is
        /// worked out once per site, shrinks as those pieces go, and is null until first needed.
        /// </summary>
        private HashSet<int> _doorway;
        /// <summary>
        /// The blocker text last sent to the site, so ReportBlocked only sends changes.
        /// </summary>
        private string _reportedBlocked = "";
        /// <summary>
        /// Together with _walksLogged, keeps LogWalk to one line per change of reason, 20 lines at
        /// most per site.
        /// </summary>
        private string _lastWalkReason = "";
        /// <summary>
        /// Motion samples of the swing being traced, joined into a single log line when the trace
        /// ends.
        /// </summary>
        private readonly List<string> _trace = new List<string>();
        private int _walksLogged;
        private const int SwingsToTrace = 3;            // the first few hammer swings, recorded
        /// <summary>
        /// Swings traced so far this job. It is never reset, so only the first SwingsToTrace swings
        /// are ever traced.
        /// </summary>
        private int _swingsTraced;
        /// <summary>
        /// End time of the current trace; 0 means no trace is running.
        /// </summary>
        private float _traceUntil;
        private float _traceNext;
        private float _traceStart;
        private Vector3 _tracePos;
        private float _traceYaw;
        // The build site is worked on while there's work on it: pieces the plan needs that
        // aren't there yet are placed, and a take-down order's old pieces are taken down.
        private ConstructionModule _site;
        /// <summary>
        /// The plan as it was when the site was taken. Tick compares the site's plan to it by
        /// reference and takes the site afresh when a new plan object appears.
        /// </summary>
        private IReadOnlyList<PlannedPiece> _sitePlan;
        /// <summary>
        /// Plan indexes in the order BuildSequence chose. The cursor walks it, and PieceNeeds reads
        /// ahead in it.
        /// </summary>
        private List<int> _order;
        /// <summary>
        /// Ring spots around the footprint at ground height. _coreSpots holds the same points in
        /// the same order, so one index serves both lists and _badSpots.
        /// </summary>
        private readonly List<Vector3> _spots = new List<Vector3>();
        private readonly List<Vec3> _coreSpots = new List<Vec3>();
        /// <summary>
        /// Indexes of stand spots given up on because the walk there stalled. Build clears the set
        /// once every spot is in it; PlaceSpots clears it when the spots are rebuilt.
        /// </summary>
        private readonly HashSet<int> _badSpots = new HashSet<int>();
        /// <summary>
        /// Pieces placed recently and still being checked by WatchPlaced.
        /// </summary>
        private readonly List<Watched> _watching = new List<Watched>();
        private readonly StuckDetector _walkStuck = new StuckDetector(0.5f, 10d);  // "not getting any closer"
        /// <summary>
        /// Walks _order to find the next placeable piece. It is restarted after each placement,
        /// take-down and fall, because any of these can unblock an earlier piece.
        /// </summary>
        private BuildCursor _cursor;
        /// <summary>
        /// The plan's outline grown by FootprintMargin. It places the stand ring, centres the drop
        /// search and sets the SitePieces radius. The site module's own footprint is kept in
        /// _siteFootprint, which clearing, tree felling and InTheBuilding use.
        /// </summary>
        private Footprint _footprint;
        private Footprint _siteFootprint;
        private readonly ChestRound _chestRound = new ChestRound();
        /// <summary>
        /// The open-side spot each chest is being walked round to, keyed by the chest's instance
        /// id. It is cleared when a site is taken or left.
        /// </summary>
        private readonly Dictionary<string, Vector3> _roundSpots = new Dictionary<string, Vector3>();
        private MaterialPlan _fetch;            // what to take out of where, for the next few pieces
        /// <summary>
        /// Item names that any plan or take-away piece uses; FindDrop only picks up these. When
        /// builders build for free, NeedsOf gives empty recipes and the set stays empty.
        /// </summary>
        private HashSet<string> _materials = new HashSet<string>();
        /// <summary>
        /// The stores as of the last PlanFetch. Each FetchStep.Store is an index into this list, so
        /// it changes only when the fetch is planned again.
        /// </summary>
        private List<StorageModule> _stores = new List<StorageModule>();
        /// <summary>
        /// Plan index of the piece being worked on, or -1 when none is chosen.
        /// </summary>
        private int _piece = -1;
        /// <summary>
        /// Index into _spots of the spot they work from, or -1.
        /// </summary>
        private int _spot = -1;
        /// <summary>
        /// Plan index whose wait for someone to move has begun. Build uses a change of this value
        /// to start a fresh wait clock.
        /// </summary>
        private int _spaceLogged = -1;
        /// <summary>
        /// The dropped material being fetched by CollectFallenMaterials, or null.
        /// </summary>
        private ItemDrop _drop;
        /// <summary>
        /// The next four timers count down by dt each tick and are set again when they reach zero.
        /// </summary>
        private float _claimTimer;
        private float _swingTimer;
        private float _standingTimer;
        private float _recheckTimer;
        /// <summary>
        /// Drops they could not walk to, left alone for 300 s.
        /// </summary>
        private readonly TargetBlacklist _badDrops = new TargetBlacklist(300.0);
        private readonly BuildTally _tally = new BuildTally();
        /// <summary>
        /// Need texts already messaged to the player. LeaveSite does not clear it, so each text is
        /// told at most once for the life of this job.
        /// </summary>
        private readonly HashSet<string> _told = new HashSet<string>();
        private Dictionary<string, int> _putBack;       // what the new site doesn't need and he's carrying: taken off before fetching
        private float _spaceSince;                      // when the piece he is waiting to put somewhere can't go
        private int _spaceSteps;                        // how many times he asked them to be allowed past or moved to one side
        private StorageModule _putBackTo;               // the chest he is taking what the new site doesn't want back to
        private float _putBackSince;
        private const float PutBackSeconds = 60f;       // gives up on a chest that keeps being shut to it
        /// <summary>
        /// Countdown to the next FindDrop scan.
        /// </summary>
        private float _dropScanTimer;
        private float _fetchPauseUntil;                 // a short pause after taking from a chest
        /// <summary>
        /// While it runs after ChoosePiece found nothing placeable, the cursor is not probed again.
        /// </summary>
        private readonly Cooldown _stuckRetry = new Cooldown(RetrySeconds);
        /// <summary>
        /// Throttles PickSite when no site was found. It is cleared after leaving a site so the
        /// next tick looks at once.
        /// </summary>
        private readonly Cooldown _lookAgain = new Cooldown(RetrySeconds);
        /// <summary>
        /// The site pieces found this frame; SitePieces refills it at most once per frame.
        /// </summary>
        private readonly List<Piece> _sitePieces = new List<Piece>();
        private int _sitePiecesFrame = -1;
        /// <summary>
        /// False from the start of a swing until it lands or is reset. SwitchToFirst will not leave
        /// a site while a swing is still pending.
        /// </summary>
        private bool _swingPlaced = true;
        /// <summary>
        /// Plan index mapped to the name of what stands in its way. It dedupes the log lines and
        /// gives the status when the cursor gets stuck on that piece.
        /// </summary>
        private readonly Dictionary<int, string> _inTheWay = new Dictionary<int, string>();
        /// <summary>
        /// The needs text last sent to the site, so ReportNeeds only sends changes.
        /// </summary>
        private string _reportedNeeds = "";
        /// <summary>
        /// Chests already logged as reached from behind, one line per chest per site.
        /// </summary>
        private readonly HashSet<string> _behindTold = new HashSet<string>();
        private readonly RecentSpots _falls = new RecentSpots(60.0);    // where something just came down, for the supply chase
        /// <summary>
        /// KeptNote's cached result, the needs text it was worked out for, and the countdown to
        /// working it out again.
        /// </summary>
        private string _keptNote = "";
        private string _keptNoteFor = "";
        private float _keptNoteTimer;
        /// <summary>
        /// Time of the last progress. MoveOnIfStuck measures how long the builder has waited from
        /// here.
        /// </summary>
        private float _progressAt;
        /// <summary>
        /// The order state last seen; NoteState counts a change of state as progress.
        /// </summary>
        private BuildState _seenState;
        /// <summary>
        /// Set by any WaitOnPlayer call during a tick, and read and cleared by MoveOnIfStuck at the
        /// start of the next tick.
        /// </summary>
        private bool _waitedOnPlayer;
        /// <summary>
        /// The hut level the last wait would need in order to go on, or 0; it is passed to
        /// OrderPatience.MoveOn.
        /// </summary>
        private int _waitLevel;
        /// <summary>
        /// With no current mend target, FindDamaged runs at most every 10 s.
        /// </summary>
        private readonly Cooldown _mendLook = new Cooldown(10.0);
        /// <summary>
        /// Worn pieces they could not walk near, skipped for 300 s.
        /// </summary>
        private readonly TargetBlacklist _badMends = new TargetBlacklist(300.0);
        private WearNTear _mend;                        // a piece of a colony building out in the world, worn down
        private Vector3 _mendSpot;                      // the ground they stand in front of it
        private int _mendedHere;                        // pieces mended since they started on this building's site
        /// <summary>
        /// Name token of the building being mended, shown in the status.
        /// </summary>
        private string _mendHut = "";
        /// <summary>
        /// Id of the building being mended. A change of this id closes the spell of mending at the
        /// old one through TellMended.
        /// </summary>
        private string _mendSite = "";
        /// <summary>
        /// Building ids of sites left by MoveOnIfStuck, kept aside for 300 s.
        /// </summary>
        private readonly TargetBlacklist _setAside = new TargetBlacklist(300.0);
        /// <summary>
        /// The order's First value at the time its site was set aside. OrderChoice compares it with
        /// the current value, so a site can come back early.
        /// </summary>
        private readonly Dictionary<string, double> _asideFirst = new Dictionary<string, double>();
        /// <summary>
        /// MoveOnIfStuck weighs leaving at most every 5 s.
        /// </summary>
        private readonly Cooldown _moveOnCheck = new Cooldown(5.0);
        /// <summary>
        /// SwitchToFirst looks for an order to be done first at most every 5 s.
        /// </summary>
        private readonly Cooldown _firstCheck = new Cooldown(5.0);

        // Things on a new site in the way: plants, trees, logs, rocks, items and old-colony
        // leftovers. They're cleared before anything's put up.
        private readonly List<SiteThing> _things = new List<SiteThing>();
        /// <summary>
        /// Pieces SiteScanner reports on the site; it is filled by each scan.
        /// </summary>
        private readonly List<Piece> _siteBlockers = new List<Piece>();
        /// <summary>
        /// Things and pieces they failed to reach or fell, left alone for 60 s.
        /// </summary>
        private readonly TargetBlacklist _badThings = new TargetBlacklist(60.0);
        /// <summary>
        /// Counts how often each thing was given up on, so one outside the building can be left for
        /// good.
        /// </summary>
        private readonly SiteGiveUps _giveUps = new SiteGiveUps();
        /// <summary>
        /// Rocks another building rests on that stand where the building goes. SiteScanner fills
        /// it, and CanPlace waits on any piece that would go into one.
        /// </summary>
        private readonly List<Collider> _heldRocks = new List<Collider>();
        private bool _toldHeldRock;
        /// <summary>
        /// The site thing being cleared, or null.
        /// </summary>
        private SiteThing _thing;
        /// <summary>
        /// Swings landed on _thing so far.
        /// </summary>
        private int _thingSwings;
        private string _thingName = "";
        private Vector3 _thingPos;
        /// <summary>
        /// Countdown to the next ChooseThing scan. EndThing and Take zero it so the next scan runs
        /// at once.
        /// </summary>
        private float _lookTimer;
        private bool _prepWaiting;          // what's left waits on the player, not on the chests or on something unreachable
        private int _prepLevel;             // the hut level that would let them clear what's left (0 when none would)
        private bool _prepBlocked;          // a rock another building rests on is in the way of it
        /// <summary>
        /// How often Ask sends the same state request again.
        /// </summary>
        private readonly Cooldown _askAgain = new Cooldown(5.0);
        /// <summary>
        /// How often HoldTool looks in the stores again while a copy of the right kind and tier is
        /// already held.
        /// </summary>
        private readonly Cooldown _toolCheck = new Cooldown(ToolCheckSeconds);
        /// <summary>
        /// How often HasTool looks in the stores again; _hasTool keeps the last answer in between.
        /// </summary>
        private readonly Cooldown _hasToolCheck = new Cooldown(5.0);
        private bool _hasTool;
        /// <summary>
        /// The preparation needs text last sent, so ReportPrepNeeds only sends changes.
        /// </summary>
        private string _prepNeeds = "";
        /// <summary>
        /// Key of the thing _standAim and _standSpot were worked out for. They are worked out again
        /// only when the thing changes.
        /// </summary>
        private string _standFor;
        private Vector3 _standAim;
        private Vector3 _standSpot;
        /// <summary>
        /// Key of the thing being worked from where they stand, or null. _fromHereOf is the last
        /// such thing, so _fromHereWalkBacks restarts only for a new thing.
        /// </summary>
        private string _fromHere;
        private string _fromHereOf;
        private int _fromHereWalkBacks;
        /// <summary>
        /// Created on first use through the Watch property.
        /// </summary>
        private LogWatch _logWatch;
        /// <summary>
        /// Set once they could not get behind the tree, so it is felled from wherever they stand.
        /// </summary>
        private bool _treeFromAnywhere;
        /// <summary>
        /// Planned fall direction of the tree being felled; _fallPlanned says whether it has been
        /// planned yet.
        /// </summary>
        private Vector3 _fallDir;
        private bool _fallPlanned;
        /// <summary>
        /// Caches one rock's collider bounds, so RockBox does not walk its colliders every tick.
        /// </summary>
        private GameObject _rockBoxRoot;
        private Bounds? _rockBoxOf;

        private float _designTop;            // the heights the building goes up between; things far above or below it are left alone
        private float _designBottom;
        /// <summary>
        /// Starts far in the past so the first creative prepare request goes out at once.
        /// </summary>
        private float _prepareAskedAt = -1000f;
        /// <summary>
        /// Set when the hut storage is full. Clearing then stops delivering home and moves on with
        /// the carry kept.
        /// </summary>
        private bool _keepCarry;
        private BuildState _asked;           // what the order's state is, as this builder last asked it to be changed
        /// <summary>
        /// How often, in seconds, a creative site repeats its prepare-now request.
        /// </summary>
        private const float PrepareAskSeconds = 5f;

        // The site's ground is shaped before anything's put up on it: a few passes of digging
        // and raising towards the order's ground level, then its edge is smoothed. The tools
        // are copies of the colony's, which stay in the chests.
        private ItemDrop.ItemData _toolCopy;
        /// <summary>
        /// Kind, tier and prefab name of the tool copy held. HoldTool uses them to decide whether a
        /// new copy is needed.
        /// </summary>
        private ToolKind _toolKind;
        private int _toolTier;
        private string _toolPrefab = "";
        /// <summary>
        /// The current pass's ground operations, worked from the front. Null means the next pass
        /// has to be planned.
        /// </summary>
        private List<GroundOp> _groundOps;
        /// <summary>
        /// Edge spots left to smooth. It is null until the digging passes are over.
        /// </summary>
        private List<Vec3> _smoothSpots;
        /// <summary>
        /// Ground passes planned so far on this site.
        /// </summary>
        private int _groundPass;
        /// <summary>
        /// Countdown of the settle pause between passes.
        /// </summary>
        private float _groundWait;
        /// <summary>
        /// Keeps the "can't be shaped" warning to one line per job.
        /// </summary>
        private bool _toldNoShaper;

        /// <summary>
        /// The hut may be null; every use of _hut checks for that.
        /// </summary>
        public BuilderJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
        }

        /// <summary>
        /// Runs once per frame. The bookkeeping calls come first so that a landed or stale swing
        /// and a closed site are settled before any work decision is made.
        /// </summary>
        public override void Tick(float dt)
        {
            // Every frame, either the tool copy or a hammer is put in hand before any swing can
            // start.
            EnsureTool();
            // Placed pieces are checked on every frame, whatever the builder goes on to do.
            WatchPlaced();
            // Lands a swing whose landing report never came, so its action still runs.
            FinishSwing();
            // Samples the body's motion while a traced swing runs.
            TraceSwing();
            // A site that is done, paused, claimed by someone else, emptied or destroyed is let go
            // before it is worked on.
            if (_site != null && !StillOpen(_site)) LeaveSite();
            // A changed plan is taken afresh.
            if (_site != null && !ReferenceEquals(_site.Plan, _sitePlan))
            {
                Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " " + _site.Building.Id + " has a new plan; they take it afresh");
                LeaveSite();
            }
            // This runs before any step of this tick can call WaitOnPlayer, so it acts on the wait
            // flag left by the previous tick.
            MoveOnIfStuck();
            SwitchToFirst();
            // A new site is looked for only while nothing is being mended. A failed look starts
            // the cooldown, so the world is not scanned every frame.
            if (_site == null && _mend == null && _lookAgain.Ready(Time.time))
            {
                PickSite();
                if (_site == null) _lookAgain.Start(Time.time);
            }

            if (_site == null)
            {
                // Mending happens only with empty hands. When Mend has nothing to do, Idle takes
                // any carry home or lets them stand about.
                if (Citizen.Carry.Total == 0 && Mend(dt)) return;
                Idle(dt);
                return;
            }

            // The first tick on a site sends the claim. Until the order names this citizen as its
            // builder, they stand idle with the no-work status.
            RenewClaim(dt);
            BuildOrderRecord order = _site.Order;
            if (order == null || order.Builder != Citizen.Id)
            {
                Citizen.Status = "$vc_status_no_work";
                Ai.Idle();
                return;
            }
            // A change in the order's state counts as progress for the wait clock.
            NoteState(order);
            // PutBack returns true while the builder is walking or waiting at a chest. That holds
            // back every later step until the surplus is stored or given up on.
            if (_putBack != null && PutBack(dt)) return;
            // Runs on its own timer: done pieces that vanished go back on the list.
            CheckStanding(order, dt);
            ReopenKept(order);
            // Fallen materials near the site are picked up before anything else on the order.
            if (CollectFallenMaterials(dt)) return;
            // A piece marked for take-down holds back preparation and placing until its swing
            // lands or the piece is given up on.
            if (_clear != null)
            {
                Clear(dt);
                return;
            }
            // Prepare returns true while the order is waiting, clearing or shaping, or while
            // things on the site still need clearing during building.
            if (Prepare(order, dt)) return;
            // For an upgrade, old pieces in the doorways come down before any new piece is chosen.
            if (_piece < 0 && ChooseDoorway(order)) return;
            // With no placeable piece, old pieces from the take-away list are taken down instead.
            // Each comes down through _clear on later ticks.
            if (_piece < 0 && !ChoosePiece(order))
            {
                if (_takeAway.Count > 0) ChooseTakeAway(order);
                return;
            }

            PlannedPiece piece = _site.Plan[_piece];
            // The current piece alone must be affordable. The fetch, though, gathers for it and
            // for the pieces after it, which saves trips.
            if (!MaterialPlanner.CanBuild(NeedsOf(piece), Citizen.Carry))
            {
                Fetch(PieceNeeds, dt);
                return;
            }
            // Dropping the fetch plan makes the next fetch plan afresh from what is in the chests
            // by then.
            _fetch = null;
            if (_takeAway.Count > 0 && OldPieceInTheWayOf(piece))
            {
                // An old piece is in its way: back to choosing, which takes it down.
                _piece = -1;
                return;
            }
            // Materials are in hand and nothing old stands in the way, so they walk, wait for
            // space and swing.
            Build(order, dt);
        }

        /// <summary>
        /// When the job resumes, walking and swinging start fresh. A pending landing action is
        /// dropped without running, and the swing log is closed.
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
        /// Stopping hands the order back and clears all site state, the tool copy included.
        /// </summary>
        public override void Stop()
        {
            LeaveSite();
        }

        /// <summary>
        /// At night the tool copy is taken off and the order handed back.
        /// </summary>
        public override void OnNight()
        {
            PutToolAway();
            LeaveSite();
        }

        /// <summary>
        /// Takes the site most worth doing that can be done now, per OrderChoice.Pick, if
        /// there is one. Forgets the old site's claim and pieces.
        /// </summary>
        private void PickSite()
        {
            // Any claim still held is released before looking, so the old site can be offered to
            // others.
            LeaveSite();
            // Passing null leaves no site out of the choice.
            ConstructionModule chosen = ChooseOrder(null);
            if (chosen == null) return;

            _chestRound.Relook(false, true);
            _roundSpots.Clear();            // old chests, maybe
            _behindTold.Clear();
            _site = chosen;
            _mend = null;
            IReadOnlyList<PlannedPiece> plan = chosen.Plan;
            _sitePlan = plan;
            // The site module's position is the point the build order and footprint are laid out
            // from.
            Vec3 giver = CoreVectors.V(chosen.transform.position);
            _order = BuildSequence.Order(plan, giver);
            _cursor = new BuildCursor(_order);
            _footprint = Footprint.Around(SiteSurvey.OutlinePoints(plan), giver,
                                          CoreVectors.Q(chosen.transform.rotation), FootprintMargin);
            _siteFootprint = chosen.SiteFootprint;
            // Span gives how far the plan reaches below and above the module's height.
            SiteSurvey.Span(chosen.Plan, chosen.transform.position.y, out float below, out float above);
            // Things further above or below the building than this are left alone.
            _designTop = chosen.transform.position.y + Mathf.Max(above, 2f);
            // For example, with the module at y 30, above 0.5 and below 1, the top is 32 (above is
            // raised to at least 2) and the bottom is 29.
            _designBottom = chosen.transform.position.y - Mathf.Max(below, 0f);
            // The take-away list comes from the site, so indexes in _takeAway match the order's
            // TakenAway set.
            _takeAway = chosen.TakeAwayPlan;
            _clearTakeAway = -1;

            // Must follow the footprint, since the ring of stand spots is laid around it.
            PlaceSpots();

            // Take-away pieces count too, so their materials lying near the site are picked up as
            // well.
            _materials = new HashSet<string>(plan.Concat(_takeAway)
                .Where(p => p.IsValid)
                .SelectMany(p => NeedsOf(p).Keys));
            _claimTimer = 0f;            // claim now
            // The order's state at pick time, so only later changes count as progress in
            // NoteState.
            _seenState = chosen.Order != null ? chosen.Order.State : default(BuildState);
            // Taking a site counts as progress, so the wait-on-player clock starts now.
            Progress();

            Log.Info($"{Citizen.CitizenName} takes the build order for {chosen.Building.TypeId} {chosen.Building.Id} " +
                     $"({plan.Count} pieces)");

            // If the new site doesn't need what he's carrying, he puts it in the colony storage
            // before fetching anything.
            Dictionary<string, int> remaining = chosen.RemainingNeeds();
            // _putBack holds what to keep for the site, or null when nothing needs to go back.
            // PutBack deposits whatever is carried beyond it.
            _putBack = Leftovers.AnyToPutBack(Citizen.Carry, remaining)
                ? Leftovers.KeepFor(Citizen.Carry, remaining) : null;
        }

        /// <summary>
        /// Takes what the new site doesn't need and he's carrying to the nearest colony storage;
        /// gives up after a while if the chests keep being shut to him.
        /// </summary>
        private bool PutBack(float dt)
        {
            // Once nothing beyond the kept amounts is carried, the put-back is over and the order
            // goes on this same tick.
            if (Citizen.Carry.Beyond(_putBack).Total == 0) { EndPutBack(); return false; }
            // The nearest colony store is picked once and kept for the whole put-back. The give-up
            // clock starts at that moment.
            if (_putBackTo == null)
            {
                Vector3 me = Citizen.transform.position;
                _putBackTo = ColonyStores().Where(s => s != null)
                                           .OrderBy(s => Vector3.Distance(s.transform.position, me))
                                           .FirstOrDefault();
                _putBackSince = Time.time;
                if (_putBackTo == null) { EndPutBack(); return false; }
            }
            // Sixty seconds after picking the chest without success, they carry on with the order
            // and keep what they hold.
            if (Time.time - _putBackSince > PutBackSeconds) { EndPutBack(); return false; }

            Citizen.Status = "$vc_status_delivering";
            // Returning true while walking keeps every later step of Tick waiting.
            if (!Reach(_putBackTo.transform)) return true;
            Ai.Idle();

            int wasCarrying = Citizen.Carry.Total;
            // A busy chest is tried again on the next tick; the give-up clock keeps running.
            if (_putBackTo.TryDeposit(Citizen.Carry, _putBack) == StorageModule.DepositResult.Busy) return true;
            Citizen.SaveCarry();
            ColonyBuilding hut = _putBackTo.GetComponent<ColonyBuilding>();
            Log.Info($"{Citizen.CitizenName} put back {wasCarrying - Citizen.Carry.Total} items their new site doesn't need in the " +
                     $"{(hut != null ? hut.TypeId : "colony")} storage (still carrying {Citizen.Carry.Total})");
            EndPutBack();
            return false;    // either way, they carry on with the order
        }

        /// <summary>Whether a piece was put aside for a while because someone stood where it goes.</summary>
        private bool PutAside(int piece)
            => _asideUntil.TryGetValue(piece, out float until) && Time.time < until;

        /// <summary>
        /// Plan index mapped to the time until which ChoosePiece skips that piece. Build's
        /// put-aside step fills it and LeaveSite empties it.
        /// </summary>
        private readonly Dictionary<int, float> _asideUntil = new Dictionary<int, float>();

        private void EndPutBack()
        {
            _putBack = null;
            _putBackTo = null;
        }

        /// <summary>
        /// Rebuilds the stand spots around the footprint at the present ground height. It runs when
        /// a site is taken and again once shaping ends, because the ground heights have changed.
        /// </summary>
        private void PlaceSpots()
        {
            _spots.Clear();
            _coreSpots.Clear();
            foreach (Vec3 point in StandSpots.Ring(_footprint, RingOutside, RingSpacing))
            {
                // Ring points come without a usable height, so each one is set down on the
                // terrain.
                Vector3 spot = new Vector3(point.X, ZoneSystem.instance.GetGroundHeight(CoreVectors.U(point)), point.Z);
                _spots.Add(spot);
                _coreSpots.Add(CoreVectors.V(spot));
            }
            // Bad spot indexes referred to the old list, so they are cleared along with it.
            _badSpots.Clear();
        }

        /// <summary>
        /// Static, so Candidates and StillOpen can test any site against a given citizen id and
        /// time. The order must exist, must not be done or paused, must have a plan, and must not
        /// be claimed by someone else.
        /// </summary>
        private static bool Open(ConstructionModule site, string me, double now) =>
            site != null && site.IsValid && site.Order is BuildOrderRecord order &&
            order.State != BuildState.Done && !order.Paused && site.Plan.Count > 0 &&
            !order.IsClaimedByOther(me, now);

        /// <summary>
        /// Whether the order's level is within reach of their hut's level.
        /// </summary>
        private bool MayBuild(ConstructionModule site)
        {
            BuildOrderRecord order = site.Order;
            return order != null &&
                   HutLevels.MayBuild(_hut != null ? _hut.Level : 1, order.TargetLevel,
                                      site.Building == _hut);
        }

        /// <summary>
        /// The IsValid check here repeats the one inside Open, with this citizen's id and the
        /// current order time.
        /// </summary>
        private bool StillOpen(ConstructionModule site) => site != null && site.IsValid &&
                                                           Open(site, Citizen.Id, ConstructionModule.Now());

        /// <summary>
        /// Hands the order back and forgets everything tied to the site. _told, _badDrops,
        /// _setAside and the mend state are kept.
        /// </summary>
        private void LeaveSite()
        {
            bool hadSite = _site != null;
            // A release is requested only while the site is still valid; a destroyed one has no
            // order to release.
            if (_site != null && _site.IsValid) _site.RequestRelease(Citizen.Id);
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
            // The chest round is reset in either case. Round spots and behind-notes go only when a
            // site was actually held, because they belong to that site's chests.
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
            _takeAway = new List<PlannedPiece>();
            _reportedBlocked = "";
            _walksLogged = 0;
            _lastWalkReason = "";
            // ResetPrep also takes the tool copy out of the inventory.
            ResetPrep();
            ResetSwing();
        }

        /// <summary>
        /// The timer starts at 0 when a site is taken, so the first call claims at once; after
        /// that, once every ClaimRenewSeconds.
        /// </summary>
        private void RenewClaim(float dt)
        {
            _claimTimer -= dt;
            if (_claimTimer > 0f) return;
            _claimTimer = ClaimRenewSeconds;

            BuildOrderRecord order = _site.Order;
            if (order != null && !order.HasLiveClaim(ConstructionModule.Now()))
                ForgetReports();               // the claim has run out: what was reported on it may be gone too
            // The claim is asked for every time, whether the old one was still live or not.
            _site.RequestClaim(Citizen.Id);
        }

        /// <summary>
        /// Blanking the remembered texts makes the next report go out even when its text is the
        /// same as before.
        /// </summary>
        private void ForgetReports()
        {
            _reportedNeeds = "";
            _reportedBlocked = "";
            _prepNeeds = "";
            _prepBlocked = false;
        }

        /// <summary>
        /// Picks the next piece to put up in the build's order: one still open, not being
        /// watched or put aside, that can be placed now. When none can, says why and waits a
        /// while before trying again.
        /// </summary>
        private bool ChoosePiece(BuildOrderRecord order)
        {
            IReadOnlyList<PlannedPiece> plan = _site.Plan;
            // While the cursor is stuck and its retry cooldown runs, they wait on the player,
            // which counts toward moving on, and nothing is probed.
            if (_cursor.Stuck && !_stuckRetry.Ready(Time.time))
            {
                WaitOnPlayer();
                Ai.Idle();
                return false;
            }
            // The first test is a cheap bookkeeping filter. The second, CanPlace, probes the world
            // and has side effects: it may report pieces as handled, record blockers in _inTheWay
            // or set _clear to a piece to take down.
            int choice = _cursor.Next(
                index => order.IsOpen(index) && !IsWatched(index) && !PutAside(index),
                index => CanPlace(plan[index]),
                ProbesPerTick);
            if (choice >= 0)
            {
                // A stale blocked report is cleared only when no piece has a blocker on record.
                if (_inTheWay.Count == 0) ReportBlocked("");
                // A different piece gets its own space-wait clock in Build.
                if (choice != _piece) _spaceLogged = -1;
                _piece = choice;
                _fetch = null;
                _walkStuck.Reset();
                return true;
            }
            Ai.Idle();
            // While pieces are under watch, the building status is shown, because those pieces may
            // be all that is left.
            if (_watching.Count > 0)
                Citizen.Status = BuildingStatus(order);
            else if (_cursor.Stuck && _cursor.LastTried >= 0)
            {
                WaitOnPlayer();
                if (_inTheWay.TryGetValue(_cursor.LastTried, out string blocker))
                {
                    Citizen.Status = "$vc_status_in_the_way " + blocker;
                    ReportBlocked(blocker);
                }
                else
                {
                    Citizen.Status = "$vc_status_no_support " + PieceName(plan[_cursor.LastTried]);
                }
                _stuckRetry.Start(Time.time);
            }
            return false;
        }

        private bool IsWatched(int index) => _watching.Any(w => w.Index == index);

        /// <summary>Picks the next old piece to take down, per RemovalOrder.Next, with the plan's
        /// pieces already standing (and what stands inside the storehouse) kept in mind.</summary>
        private void ChooseTakeAway(BuildOrderRecord order)
        {
            // Only one piece is taken down at a time, and the site scan runs at most once per
            // cooldown.
            if (_clear != null || !_takeAwayRetry.Ready(Time.time)) return;
            _takeAwayRetry.Start(Time.time);   // whether or not they find one, look again in a moment

            // Standing is filled by StandingOld with take-away index mapped to the live piece, so
            // the index RemovalOrder picks can be turned back into a piece.
            List<Piece> pieces = SitePieces();
            Dictionary<int, Piece> standing = new Dictionary<int, Piece>();
            List<KeyValuePair<int, PieceBox>> old = StandingOld(order, pieces, standing);
            if (old.Count == 0) return;
            // A removal order builds nothing, so no plan piece has to be kept in mind. Otherwise,
            // plan pieces already standing at their planned place are kept in mind.
            List<PieceBox> fixedPieces = order.Kind == OrderKind.Remove
                ? new List<PieceBox>()
                : pieces.Where(p => p != null && _site.MatchesPlan(p)).Select(PiecePlacer.BoxOf).ToList();
            // Pieces standing inside the storehouse that are not part of the plan are added to the
            // kept-in-mind pieces as well.
            StorehouseModule storehouse = order.Kind == OrderKind.Remove ? null : _site.Building?.Storehouse;
            if (storehouse != null)
            {
                foreach (Piece inside in storehouse.StandingInside)
                {
                    if (inside != null && !_site.MatchesPlan(inside)) fixedPieces.Add(PiecePlacer.BoxOf(inside));
                }
            }
            // OnGround tells RemovalOrder which boxes rest on the ground; BuildHandled is passed
            // through from the order.
            int pick = RemovalOrder.Next(old, fixedPieces, OnGround, order.BuildHandled);
            if (pick < 0) return;
            _clear = standing[pick];
            // Recording the take-away index lets TakeDown report it as taken once the swing lands.
            _clearTakeAway = pick;
            Log.Info($"{Citizen.CitizenName} takes down the old {Utils.GetPrefabName(_clear.gameObject)} at {_clear.transform.position}");
        }

        /// <summary>Whether a plan piece that stands rests on the old piece alone; kept is the
        /// first such one.</summary>
        private bool KeptOnlyOn(Piece old, out Piece kept)
        {
            // Candidates are plan pieces near the site other than the old piece itself, skipping
            // any that are being left alone for now.
            List<Piece> framing = SitePieces().Where(p => p != null && p != old && _site.MatchesPlan(p) &&
                                                     !_badThings.IsBlocked(SiteThing.KeyOf(p.gameObject, null), Time.time)).ToList();
            // HeldUpBy gives indexes into framing, so the first of them maps straight back to a
            // piece.
            List<int> above = RemovalOrder.HeldUpBy(PiecePlacer.BoxOf(old), framing.Select(PiecePlacer.BoxOf).ToList(), OnGround);
            kept = above.Count > 0 ? framing[above[0]] : null;
            return kept != null;
        }

        /// <summary>The order's old pieces still standing and not yet taken away, with their boxes;
        /// standing gets each one's piece. Old pieces already gone are reported taken.</summary>
        private List<KeyValuePair<int, PieceBox>> StandingOld(BuildOrderRecord order, List<Piece> pieces,
                                                              Dictionary<int, Piece> standing)
        {
            List<KeyValuePair<int, PieceBox>> boxes = new List<KeyValuePair<int, PieceBox>>();
            // Indexes already reported taken are skipped; the rest are looked up among the pieces
            // near the site.
            for (int i = 0; i < _takeAway.Count; i++)
            {
                if (order.TakenAway.Contains(i)) continue;
                Piece piece = PiecePlacer.FindStanding(_takeAway[i], pieces);
                if (piece == null) { _site.ReportTaken(i); continue; }      // already gone, someone else often got it
                // A piece that is being left alone for now is skipped but not reported taken, so
                // it comes back once the blacklist lets go of it.
                if (_badThings.IsBlocked(SiteThing.KeyOf(piece.gameObject, null), Time.time)) continue;
                standing[i] = piece;
                boxes.Add(new KeyValuePair<int, PieceBox>(i, PiecePlacer.BoxOf(piece)));
            }
            return boxes;
        }

        /// <summary>
        /// An upgrade first takes down the old pieces in the new doors' doorways.
        /// </summary>
        private bool ChooseDoorway(BuildOrderRecord order)
        {
            // Only upgrades with old pieces to take down look for doorways, at most once per
            // cooldown and never while another piece is being taken down.
            if (_clear != null || order.Kind != OrderKind.Upgrade || _takeAway.Count == 0 ||
                !_doorwayRetry.Ready(Time.time)) return false;
            _doorwayRetry.Start(Time.time);         // whether or not a doorway shows, look again in a moment

            List<Piece> pieces = SitePieces();
            Dictionary<int, Piece> standing = new Dictionary<int, Piece>();
            List<KeyValuePair<int, PieceBox>> old = StandingOld(order, pieces, standing);
            if (_doorway == null) _doorway = DoorwayPieces(old, standing);   // computed once per site
            _doorway.RemoveWhere(key => !standing.ContainsKey(key));          // an old piece may have gone since
            // With no doorway pieces left, ChoosePiece takes over.
            if (_doorway.Count == 0) return false;
            List<PieceBox> fixedPieces = pieces.Where(p => p != null && _site.MatchesPlan(p))
                                               .Select(PiecePlacer.BoxOf).ToList();     // already built at their planned place
            // RemovalOrder picks which doorway piece comes down next, taking the standing plan
            // pieces into account.
            int pick = RemovalOrder.NextDoorway(old, _doorway, fixedPieces, OnGround);
            if (pick < 0) return false;
            Piece doorway = standing[pick];
            _clear = doorway;
            _clearTakeAway = pick;
            Log.Info($"{Citizen.CitizenName} takes down the old {Utils.GetPrefabName(doorway.gameObject)} at {doorway.transform.position} first: the doorways come first");
            return true;
        }

        /// <summary>The old pieces that are doors or stand in a planned door's doorway.</summary>
        private HashSet<int> DoorwayPieces(List<KeyValuePair<int, PieceBox>> old, Dictionary<int, Piece> standing)
        {
            // Planned doors are the plan pieces whose prefab carries a Door component, each turned
            // into its planned box.
            List<PieceBox> doors = _site.Plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Door>() != null)
                                             .Select(PiecePlacer.PlannedBox).ToList();
            HashSet<int> frames = new HashSet<int>();
            foreach (KeyValuePair<int, PieceBox> o in old)
            {
                // An old piece belongs to the doorway set if it is a door itself or its box lies
                // in a planned door's doorway.
                if (standing[o.Key].GetComponent<Door>() != null || RemovalOrder.InDoorway(o.Value, doors))
                    frames.Add(o.Key);
            }
            return frames;
        }

        /// <summary>Whether an old piece that has to come down stands where the piece goes.</summary>
        private bool OldPieceInTheWayOf(PlannedPiece piece)
        {
            // Tick uses this to send the builder back to choosing when an old piece would block a
            // piece they are about to place.
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null) return false;
            Piece old = PiecePlacer.OldPieceInTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                                                     _site.Building, _takeAway, out int index);
            // A blocker for which OldPieceStays is true does not count here; CanPlace makes that
            // piece wait instead.
            return old != null && !OldPieceStays(old, index);
        }

        private bool OldPieceStays(Piece old, int index)
        {
            BuildOrderRecord order = _site != null ? _site.Order : null;
            // The answer comes from TakeDownRules, given whether the old piece is a player's bed
            // and whether its index is already reported taken.
            return TakeDownRules.OldPieceBlocks(PiecePlacer.IsPlayersBed(old),
                                                order != null && order.TakenAway.Contains(index));
        }

        /// <summary>
        /// A box counts as on the ground when its bottom is within FootprintMargin of the ground
        /// under its centre. With ground at 10, a bottom at 10.2 counts and one at 10.4 does not.
        /// </summary>
        private static bool OnGround(PieceBox box) => box.Min.Y <= SiteSurvey.GroundAt((box.Min.X + box.Max.X) / 2f, (box.Min.Z + box.Max.Z) / 2f) + FootprintMargin;

        /// <summary>Whether the piece can be put up now. A piece that can never be placed, already
        /// stands or would be buried is reported as handled. Something in its way is noted, and
        /// taken down first where it's an old piece or an old colony building's leftover.
        /// </summary>
        private bool CanPlace(PlannedPiece piece)
        {
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null) { _site.ReportPiece(piece.Index, 1); return false; }   // can never be placed: counted done without work
            // A piece already standing where the plan puts it is reported to the order and
            // skipped.
            if (PiecePlacer.FindStanding(piece, SitePieces()) != null) { _site.ReportPiece(piece.Index, 0); return false; }
            PiecePlacer.TopAndGround(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                                     out float topY, out float groundY);
            // A piece whose top would sit below the ground there is reported and skipped.
            if (BuildStance.Buried(topY, groundY)) { _site.ReportPiece(piece.Index, 3); return false; }
            // Old pieces are checked before other blockers, because they come down by the order's
            // own rules.
            if (_takeAway.Count > 0)
            {
                Piece old = PiecePlacer.OldPieceInTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                                                         _site.Building, _takeAway, out int index);
                // A blocking old piece that stays cannot be taken down: the piece waits and its
                // blocker is recorded for the status.
                if (old != null && OldPieceStays(old, index))
                {
                    if (!_inTheWay.ContainsKey(piece.Index))
                        Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} of {_site.Building.TypeId} would go into the old " +
                                 $"{Utils.GetPrefabName(old.gameObject)} at {old.transform.position}, which stays (a player's bed); waiting");
                    _inTheWay[piece.Index] = old.m_name;
                    return false;       // nothing to take it down: back to the queue until the player moves it
                }
                if (old != null)
                {
                    // The materials are fetched first; the old piece comes down once they're in hand.
                    if (!MaterialPlanner.CanBuild(NeedsOf(piece), Citizen.Carry)) return true;
                    // Only one take-down at a time; while another is under way, the piece just
                    // waits.
                    if (_clear == null)
                    {
                        // An old piece resting on it comes down first, and a plan piece resting on it
                        // alone too: that goes back up once the old piece is gone.
                        Dictionary<int, Piece> standing = new Dictionary<int, Piece>();
                        // TopOf picks the old piece to start on among those resting on the
                        // blocker; when it returns the blocker itself, nothing rests on it.
                        int first = RemovalOrder.TopOf(StandingOld(_site.Order, SitePieces(), standing), index);
                        // An old piece resting on the blocker comes down first, recorded with its
                        // own take-away index.
                        if (first != index && standing.TryGetValue(first, out Piece upper))
                        {
                            _clear = upper;
                            _clearTakeAway = first;
                            Log.Info($"{Citizen.CitizenName} takes down the old {Utils.GetPrefabName(upper.gameObject)} at {upper.transform.position} first: " +
                                     $"it rests on the old {Utils.GetPrefabName(old.gameObject)} in the way of {piece.Prefab} #{piece.Index}");
                        }
                        else if (KeptOnlyOn(old, out Piece framing) && PiecePlacer.IsPlayersBed(framing))
                        {
                            // A player's bed rests on it: it waits for the player.
                            if (!_inTheWay.ContainsKey(piece.Index))
                                Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} waits: the old {Utils.GetPrefabName(old.gameObject)} in its way holds up a player's bed");
                            _inTheWay[piece.Index] = framing.m_name;
                            return false;
                        }
                        else if (KeptOnlyOn(old, out framing))
                        {
                            _clear = framing;
                            _clearTakeAway = -1;
                            _clearKeptFor = index;   // it goes back on the list once the old piece is gone
                            Log.Info($"{Citizen.CitizenName} takes down {Utils.GetPrefabName(framing.gameObject)} at {framing.transform.position} first: it rests " +
                                     $"on the old {Utils.GetPrefabName(old.gameObject)} alone, in the way of {piece.Prefab} #{piece.Index}; it goes up again after");
                        }
                        else
                        {
                            _clear = old;
                            _clearTakeAway = index;
                            Log.Info($"{Citizen.CitizenName} takes down the old {Utils.GetPrefabName(old.gameObject)} at {old.transform.position} to put up {piece.Prefab} #{piece.Index}");
                        }
                    }
                    // The placement waits while its blocker comes down; Tick's _clear branch takes
                    // over from the next tick.
                    return false;
                }
            }

            // Anything else in the way, other than a piece of this site that matches the plan,
            // blocks the placement.
            Piece blocker = PiecePlacer.InTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                                                 _site.Building, _site.MatchesPlan);
            if (blocker != null)
            {
                if (!_inTheWay.ContainsKey(piece.Index))
                    Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} of {_site.Building.TypeId} would go into {Utils.GetPrefabName(blocker.gameObject)} at " +
                             $"{blocker.transform.position}; waiting");
                _inTheWay[piece.Index] = blocker.m_name;
                // SiteOf gives the site id the blocker belongs to. SiteRules decides from it
                // whether it is a leftover of a building that is gone.
                string died = PiecePlacer.SiteOf(blocker.gameObject);
                // The leftover is taken down only when nothing else is being taken down, it is not
                // a player's bed, and it is not being left alone for now.
                if (_clear == null && SiteRules.IsLeftover(died, _site.Building.Id,
                                                           ColonyBuilding.FindById(died) != null) &&
                    !PiecePlacer.IsPlayersBed(blocker) &&
                    !_badThings.IsBlocked(SiteThing.KeyOf(blocker.gameObject, null), Time.time))
                {
                    // A leftover of an old colony building is taken down; anything else waits for the player.
                    _clear = blocker;
                    Log.Info($"{Citizen.CitizenName} takes down {Utils.GetPrefabName(blocker.gameObject)} at {blocker.transform.position}, a leftover " +
                             $"of an old colony building, to make room");
                }
                return false;
            }
            // Pieces that would go into a held rock wait until the player deals with the rock.
            if (PiecePlacer.IntoAny(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _heldRocks))
            {
                if (!_inTheWay.ContainsKey(piece.Index))
                    Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} of {_site.Building.TypeId} would go into a rock another building rests " +
                             $"on; waiting");
                _inTheWay[piece.Index] = "$vc_thing_rock";      // tell the player what it's waiting on
                return false;
            }
            _inTheWay.Remove(piece.Index);   // a report that's no longer true must not be shown
            // The piece can go up only if the support probe says it would hold. The support value
            // is thrown away here because PlaceNow measures it again.
            return SupportProbe.WouldHold(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), out _);
        }

        private void CheckStanding(BuildOrderRecord order, float dt)
        {
            _standingTimer -= dt;
            if (_standingTimer > 0f) return;
            _standingTimer = StandingCheckSeconds;
            // In an area that is not loaded, the pieces would not be found and every done piece
            // would look gone, so the check waits.
            if (!ZNetScene.instance.IsAreaReady(_site.transform.position)) return;

            IReadOnlyList<PlannedPiece> plan = _site.Plan;
            List<Piece> pieces = SitePieces();
            foreach (int index in order.Done)
            {
                // Indexes beyond the current plan, and pieces still under watch, are left out of
                // the check.
                if (index >= plan.Count || IsWatched(index)) continue;
                if (PiecePlacer.FindStanding(plan[index], pieces) == null)
                {
                    Log.Info($"{Citizen.CitizenName}: {plan[index].Prefab} #{index} of {_site.Building.TypeId} is gone; it goes back on the list");
                    _site.ReportPiece(index, 2);
                }
            }
        }

        /// <summary>What one piece uses up: its recipe, or nothing when builders build for free.</summary>
        private Dictionary<string, int> NeedsOf(PlannedPiece piece)
        {
            // With free building, every piece needs nothing, so fetching and material checks are
            // always satisfied.
            if (!Creative.BuildersFree()) return PiecePlacer.Needs(piece.Prefab);
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Gets what the next pieces need out of the colony's chests (its own hut's
        /// storage and other huts') in one trip: asks them for everything the planner
        /// wants all at once and goes to the chests one at a time. Whatever they can't
        /// supply is reported to the build order, and nothing more is built until it
        /// arrives.
        /// </summary>
        private void Fetch(System.Func<List<IReadOnlyDictionary<string, int>>> upcoming, float dt)
        {
            // After each take from a chest they stand still for the length StockRules gives for
            // the amount taken.
            if (Time.time < _fetchPauseUntil)
            {
                Ai.Idle();
                return;
            }
            // The plan is made once and reused until something sets it to null.
            if (_fetch == null) PlanFetch(upcoming());
            // When the chests cannot cover the needs, they say what is missing, report it and tell
            // a nearby player. Every RecheckSeconds they drop the plan so it is made again.
            if (_fetch.Missing.Count > 0)
            {
                WaitOnPlayer();
                string wanted = DescribeItems(_fetch.Missing);
                Citizen.Status = "$vc_status_needs " + wanted + KeptNote(wanted, _fetch.Missing, dt);
                ReportNeeds(wanted);
                Tell(wanted);
                Ai.Idle();
                _recheckTimer -= dt;
                if (_recheckTimer > 0f) return;
                _recheckTimer = RecheckSeconds;
                _fetch = null;           // replan: the player may have brought something since
                return;
            }
            // Clears the needs report the moment a plan can be met.
            ReportNeeds("");
            // An empty step list means nothing more has to be fetched. The plan is dropped, and
            // Tick's material check decides again on the next tick.
            if (_fetch.Steps.Count == 0) { _fetch = null; return; }

            Citizen.Status = "$vc_status_fetching";
            FetchStep step = _fetch.Steps[0];
            // Steps index the _stores snapshot from PlanFetch. A step whose store is out of range
            // or destroyed forces a new plan.
            StorageModule store = step.Store < _stores.Count ? _stores[step.Store] : null;
            if (store == null) { _fetch = null; return; }

            if (!Reach(store.transform)) return;
            Ai.Idle();

            // The chest must be claimed before taking; a failed claim is tried again next tick.
            if (store.Claim() != StorageModule.ClaimResult.Claimed) return;
            int got = 0;
            // Items are taken one at a time until the step's amount is reached or the store
            // refuses. The flags tell the store whether it is the builder's own store and whether
            // it is the site's store.
            for (; got < step.Amount &&
                store.TryTakeItem(step.Item, Citizen.Carry, store == OwnStore, true, store == SiteStore); got++) { }
            // Carry is saved and progress noted only when something was actually taken.
            if (got > 0) { Citizen.SaveCarry(); Progress(); }
            ColonyBuilding hut = store.GetComponent<ColonyBuilding>();
            Log.Info($"{Citizen.CitizenName} fetched {got} of {step.Amount} {step.Item} from the {(hut != null ? hut.TypeId : "?")} " +
                     $"storage (now carrying {Citizen.Carry.Total})");
            // The step is done whatever was taken; a shortfall also throws the plan away.
            _fetch.Steps.RemoveAt(0);
            if (got < step.Amount) _fetch = null;   // that chest has less than the plan assumed: replan
            _fetchPauseUntil = Time.time + StockRules.FetchPause(got);
        }

        /// <summary>
        /// The first entry is the current piece. After it come up to UpcomingPieces other open,
        /// unwatched pieces in build order. With _piece 4 and an order 2, 4, 5 where 2 is done, the
        /// list is needs(4), needs(5) and so on.
        /// </summary>
        private List<IReadOnlyDictionary<string, int>> PieceNeeds()
        {
            BuildOrderRecord order = _site.Order;
            IReadOnlyList<PlannedPiece> plan = _site.Plan;
            var needs = new List<IReadOnlyDictionary<string, int>> { NeedsOf(plan[_piece]) };
            foreach (int index in _order.Where(i => i != _piece && order.IsOpen(i) && !IsWatched(i)).Take(UpcomingPieces))
                needs.Add(NeedsOf(plan[index]));
            return needs;
        }

        private void PlanFetch(List<IReadOnlyDictionary<string, int>> upcoming)
        {
            // The store list is renewed here and only here, so the plan's store indexes match
            // _stores.
            _stores = ColonyStores();
            // The builder's own store offers everything it holds; other stores offer only their
            // spare contents, and the site's own store is flagged as such.
            List<IReadOnlyDictionary<string, int>> spare = _stores
                .Select(s => s == OwnStore ? s.Contents() : s.SpareContents(false, s == SiteStore)).ToList();
            // The planner is given the upcoming needs, what is already carried, the carry limit
            // and each store's offer.
            _fetch = MaterialPlanner.Plan(upcoming, Citizen.Carry, ColonyConfig.BuilderCarryCapacity.Value, spare);
        }

        /// <summary>The colony's storage he carries to and from: their hut's first.</summary>
        private StorageModule OwnStore => _hut != null ? _hut.Storage : null;

        /// <summary>The storage of the building being built.</summary>
        private StorageModule SiteStore => _site != null && _site.Building != null ? _site.Building.Storage : null;

        private List<StorageModule> ColonyStores()
            => BuilderTools.ColonyStores(Citizen.ColonyId, _hut, Citizen.transform.position,
                _site != null ? _site.Building : null);

        /// <summary>
        /// Picks up the site's materials lying near it, where something just came down.
        /// </summary>
        private bool CollectFallenMaterials(float dt)
        {
            // With no drop chosen, the site is scanned every DropScanSeconds; finding none lets
            // Tick go on.
            if (_drop == null)
            {
                _dropScanTimer -= dt;
                if (_dropScanTimer > 0f) return false;
                _dropScanTimer = DropScanSeconds;
                _drop = FindDrop();
                if (_drop == null) return false;
            }
            Citizen.Status = "$vc_status_fetching";
            // Returning true holds the rest of the tick while they walk to the drop. When PickUp
            // finishes, whether taken, gone or given up on, the drop is forgotten.
            if (PickUp(_drop, out bool _)) _drop = null;
            return true;
        }

        /// <summary>
        /// One walk toward a dropped item, and the pickup when he reaches it: true once it's
        /// his, gone or given up on; false while he's still getting there. gaveUp is set when
        /// the walk there made no progress.
        /// </summary>
        private bool PickUp(ItemDrop drop, out bool gaveUp)
        {
            gaveUp = false;
            if (drop == null) return true;
            Vector3 spot = drop.transform.position;
            // They walk to within 1.2 m of the drop. A walk that stops getting closer gives up on
            // it and sets it aside for 300 s.
            if (!Ai.GoTo(spot, 1.2f))
            {
                if (!_walkStuck.Update(Vector3.Distance(Citizen.transform.position, spot), Time.time)) return false;
                _badDrops.Add(IdOf(drop.gameObject), Time.time);
                _walkStuck.Reset();
                gaveUp = true;
                return true;
            }
            _walkStuck.Reset();
            // Only the owner of the drop takes it.
            ZNetView zdo = drop.GetComponent<ZNetView>();
            if (zdo == null || !zdo.IsValid()) return true;
            // Without ownership of the drop they ask for it and try again next frame.
            if (!zdo.IsOwner()) { drop.RequestOwn(); return false; }    // next frame
            // The drop's item data is loaded before its stack size is read.
            drop.Load();
            // The whole stack goes into carry under the drop's prefab name, and the drop is
            // destroyed.
            Citizen.Carry.Add(Utils.GetPrefabName(drop.gameObject), drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            Log.Info($"{Citizen.CitizenName} picked up {drop.m_itemData.m_stack} {Utils.GetPrefabName(drop.gameObject)} (now carrying {Citizen.Carry.Total})");
            ZNetScene.instance.Destroy(drop.gameObject);
            // A pickup counts as progress.
            Progress();
            return true;
        }

        private ItemDrop FindDrop()
        {
            // The search radius grows with the footprint. Half sizes of 5 by 3 give 5 × 1.5 + 4,
            // which is 11.5 m around its centre.
            Vector3 centre = CoreVectors.U(_footprint.Centre);
            float radius = Mathf.Max(_footprint.HalfX, _footprint.HalfZ) * RingSpacing + 4f;
            // Only things at the work's floor level.
            float floorY = _site.transform.position.y;
            foreach (ItemDrop drop in WorldScan.Drops())
            {
                // Pieces are left out, along with anything too far, too high or too low for the
                // floor, not among the site's materials, or set aside.
                if (drop == null || drop.IsPiece()) continue;
                if (Vector3.Distance(drop.transform.position, centre) > radius) continue;
                if (!DropRules.WithinReach(drop.transform.position.y, floorY)) continue;
                if (!_materials.Contains(Utils.GetPrefabName(drop.gameObject))) continue;
                if (_badDrops.IsBlocked(IdOf(drop.gameObject), Time.time)) continue;
                // Only where something just came down.
                if (!_falls.Near(CoreVectors.V(drop.transform.position), 3f, Time.time)) continue;
                return drop;
            }
            return null;
        }

        /// <summary>Walks up to a chest, going round to an open side when a wall stands between,
        /// and says whether they can reach it from where they stand.</summary>
        private bool Reach(Transform chest)
        {
            // Chests are told apart by their Unity instance id, kept as a string for the
            // chest-round bookkeeping.
            string key = chest.GetInstanceID().ToString();
            // The first time a chest comes up, its open side is found. ChestRound decides from
            // that whether to walk round to it at once.
            if (_chestRound.IsNew(key))
            {
                bool open = OpenSideOf(chest, out Vector3 side);
                if (_chestRound.FirstGoal(key, open) == ChestStep.GoRound)
                {
                    _roundSpots[key] = side;
                    Log.Info($"{Citizen.CitizenName} goes to the chest at {chest.position} by its open side, {side}");
                }
            }
            // They walk round only when ChestRound says so and a spot is stored for this chest.
            bool round = _chestRound.GoingRound(key) && _roundSpots.ContainsKey(key);
            Vector3 destination = round ? _roundSpots[key] : chest.position;
            if (Ai.GoTo(destination, round ? 0.8f : ChestReach))
            {
                // On arrival, ChestRound says whether to test for a wall between them and the
                // chest.
                bool walled = _chestRound.ChecksOnArrival(key) && Walls.StructureBetween(Citizen.transform.position, chest.position);
                // A wall on arrival sends them to another open side if there is one. With none,
                // the round is marked failed and they take from here.
                if (_chestRound.AtReach(key, walled) == ChestStep.GoRound)
                {
                    if (OpenSideOf(chest, out Vector3 other))
                    {
                        Log.Info($"{Citizen.CitizenName} is by the chest at {chest.position} with a wall between; goes round to {other}");
                        _chestRound.WentRound(key);
                        _roundSpots[key] = other;
                        _walkStuck.Reset();
                        return false;
                    }
                    _chestRound.Failed(key);
                }
                // Logs a reach from behind once per chest, then counts as reached.
                TellIfBehind(chest, key);
                _walkStuck.Reset();
                return true;
            }
            // While walking through a door, stall detection is reset and no reach-from-here note
            // is kept.
            if (Ai.UsingDoor)
            {
                _toldFromHere = false;   // through a door: still on the way there
                _walkStuck.Reset();
                return false;
            }
            float distance = Utils.DistanceXZ(Citizen.transform.position, destination);
            // The stall detector is fed the flat distance that is left.
            bool stuck = _walkStuck.Update(distance, Time.time);
            // A walk round that stalls falls back to walking straight at the chest on the next
            // tick.
            if (stuck && round)
            {
                Log.Info($"{Citizen.CitizenName} can't get round to the chest at {chest.position}; takes from where they can");
                _chestRound.Failed(key);
                _walkStuck.Reset();
                return false;
            }

            // MoveRules decides whether a stalled or close-enough walk counts as reaching the
            // chest from here.
            if (MoveRules.DeliverFromHere(stuck, distance))
            {
                if (!_toldFromHere) Log.Info($"{Citizen.CitizenName} can't get closer to the chest and reaches it from {distance:0.0} m away");
                _toldFromHere = true;
                return true;
            }
            _toldFromHere = false;
            // A stall that does not count as reaching shows the can't-reach status while they keep
            // trying.
            if (stuck) Citizen.Status = "$vc_status_cant_reach_hut";
            return false;
        }

        /// <summary>
        /// Logs once per chest per site when the citizen stands behind the chest, as judged against
        /// its forward direction.
        /// </summary>
        private void TellIfBehind(Transform chest, string key)
        {
            Vector3 from = Citizen.transform.position - chest.position;
            if (!ChestSides.Behind(from.x, from.z, chest.forward.x, chest.forward.z) || !_behindTold.Add(key)) return;
            ConstructionModule site = chest.GetComponent<ConstructionModule>();
            // A different line is logged when the chest belongs to a building still under
            // construction.
            if (!ReferenceEquals(site, null) && site.Order != null)
            {
                Log.Info($"{Citizen.CitizenName} reaches the chest at {chest.position} from behind it while its hut is being built (standing at {Citizen.transform.position})");
                return;
            }
            Log.Info($"{Citizen.CitizenName} takes from the chest at {chest.position} from behind it (standing at {Citizen.transform.position})");
        }

        private void Build(BuildOrderRecord order, float dt)
        {
            PlannedPiece piece = _site.Plan[_piece];
            Vector3 position = CoreVectors.U(piece.Position);
            Citizen.Status = BuildingStatus(order);

            // The spot they work from; failing one in reach, any open spot.
            _spot = StandSpots.Choose(_coreSpots, piece.Position,
                                      BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value),
                                      CoreVectors.V(Citizen.transform.position),
                                      spot => !_badSpots.Contains(spot), _spot);
            // Failing that, any spot within full builder reach is taken.
            if (_spot < 0) _spot = StandSpots.Choose(_coreSpots, piece.Position, ColonyConfig.BuilderReach.Value,
                                                     CoreVectors.V(Citizen.transform.position), spot => !_badSpots.Contains(spot), -1);
            // Every spot within reach has been given up on: the spots are cleared for another try
            // and the piece is chosen again.
            if (_spot < 0)
            {
                // Every spot's been given up on: clear them and retry.
                WaitOnPlayer();
                Citizen.Status = "$vc_status_cant_reach_site";
                Ai.Idle();
                _badSpots.Clear();
                _piece = -1;
                return;
            }

            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            // A prefab that cannot be found drops the piece back to choosing.
            if (prefab == null) { _piece = -1; return; }

            Vector3 me = Citizen.transform.position;
            bool inAttack = ((Character)Citizen.Body).InAttack();
            bool inside = _footprint.Contains(CoreVectors.V(me));
            // Standing inside the footprint, or standing where the piece would go, sends them back
            // out to the spot even when it is within reach.
            bool onIt = PiecePlacer.Covers(prefab, position, CoreVectors.U(piece.Rotation), Citizen.Body);
            // Out of reach, or standing where the piece goes: walk to the spot.
            if (!BuildStance.InPlace(CoreVectors.V(me), piece.Position,
                                     BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value), inside) || onIt)
            {
                // They do not walk off in the middle of a swing.
                if (inAttack) return;
                LogWalk(inside ? "standing inside the building" : onIt ? "standing where the piece goes" : "too far from the piece", piece);
                Vector3 goal = _spots[_spot];
                if (!Ai.GoTo(goal, 0.8f))
                {
                    // A walk that stalls marks its spot bad, so the next tick chooses another.
                    if (_walkStuck.Update(Utils.DistanceXZ(me, goal), Time.time))
                    {
                        _badSpots.Add(_spot);
                        _spot = -1;
                        _walkStuck.Reset();
                    }
                    return;
                }
            }
            _walkStuck.Reset();
            Ai.Idle();

            // Someone stands where the piece goes: wait, ask them to move, then work on other pieces.
            Vector3 ontoPiece = new Vector3(position.x, me.y, position.z);
            Ai.Face(ontoPiece);
            if (PiecePlacer.Occupied(prefab, position, CoreVectors.U(piece.Rotation), Citizen.Body))
            {
                Citizen.Status = "$vc_status_waiting_space";
                // On the first tick of waiting on this piece, the wait clock starts and the
                // occupants are logged.
                if (_spaceLogged != _piece)
                {
                    _spaceLogged = _piece;
                    _spaceSince = Time.time;
                    _spaceSteps = 0;
                    Log.Info($"{Citizen.CitizenName} waits for {PiecePlacer.Occupants(prefab, position, CoreVectors.U(piece.Rotation), Citizen.Body)} to " +
                             $"move out of where {piece.Prefab} #{_piece} goes");
                    return;
                }
                List<CitizenAI> settlers = PiecePlacer.SettlersAt(prefab, position, CoreVectors.U(piece.Rotation), Citizen.Body);
                // SpaceWait chooses the next step from how long they have waited, how many steps
                // were taken and whether settlers are among the occupants.
                SpaceStep step = SpaceWait.Next(Time.time - _spaceSince, _spaceSteps, settlers.Count > 0);
                switch (step)
                {
                    case SpaceStep.AskToMove:
                    case SpaceStep.MoveOut:
                        foreach (CitizenAI settler in settlers)
                            settler.MakeWay(_site, position, step == SpaceStep.MoveOut, Citizen.CitizenName);
                        _spaceSteps++;
                        // Each ask or move restarts the clock, so the next step waits a full spell
                        // again.
                        _spaceSince = Time.time;    // a fresh wait for their move
                        break;
                    case SpaceStep.PutAside:
                        // The piece is skipped until 30 s from now, and another piece is chosen.
                        _asideUntil[_piece] = Time.time + TellPlayerRange;
                        Log.Info($"{Citizen.CitizenName} puts {piece.Prefab} #{_piece} aside while someone stands there and works on other pieces");
                        _spaceLogged = -1;
                        _piece = -1;
                        break;
                }
                return;
            }

            // Facing the piece: take the swing. The piece goes up when the swing lands, and only
            // if he's still working on that same piece.
            _swingTimer -= dt;
            // They swing only once the pause has run, no attack is under way and they face the
            // piece.
            if (_swingTimer > 0f || ((Character)Citizen.Body).InAttack() || !Ai.IsFacing(ontoPiece)) return;
            // The pause between swings shrinks with crafting skill. With SecondsPerPiece 2 and a
            // skill speed of 1.25 it is 1.6 s.
            _swingTimer = ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting);
            // The index is captured so PlaceNow can refuse if the builder has moved on to another
            // piece by the time the swing lands.
            int index = _piece;
            StartSwing(() => { if (PlaceNow(index)) Citizen.Practise(WorkSkill.Crafting); });
        }

        /// <summary>Swings and runs onLands when the swing reports landing; if the attack
        /// doesn't start, it runs at once.</summary>
        private void StartSwing(System.Action onLands)
        {
            // _swingPlaced stays false until the swing lands or is reset. FinishSwing and
            // SwitchToFirst both read it.
            _onSwingLands = onLands;
            _swingPlaced = false;
            _swingStarted = Time.time;
            StartTrace();
            // StartAttack returning false means no swing animation, so the action lands at once.
            if (((Character)Citizen.Body).StartAttack(null, false))
                SwingLog.BeginSwing(Citizen, LandSwing);
            else
                LandSwing();
        }

        /// <summary>The swing reported landing (or the animation ended without one):
        /// does what it aimed at.</summary>
        private void LandSwing()
        {
            SwingLog.EndSwing(Citizen);
            // The action is taken out before ResetSwing clears it. It then runs with the swing
            // state already cleared, so it can start another swing safely.
            System.Action land = _onSwingLands;
            ResetSwing();
            land?.Invoke();
        }

        /// <summary>Walks up to the piece being cleared and takes it down with a swing; one they
        /// can't get near is left alone for a while.</summary>
        private void Clear(float dt)
        {
            // Taking down uses the hammer: the tool copy is removed, and EnsureTool puts the
            // hammer in hand next tick.
            PutToolAway();
            Piece target = _clear;
            BuildOrderRecord order = _site != null && _site.IsValid ? _site.Order : null;
            // A removal order shows the building status, other take-downs the taking-down status,
            // and leftovers the clearing status.
            Citizen.Status = _clearTakeAway >= 0 && order != null && order.Kind == OrderKind.Remove ? BuildingStatus(order)
                : _clearTakeAway >= 0 ? "$vc_status_taking_down" : "$vc_status_clearing";
            Vector3 at = target.transform.position;
            if (!ReachFromSpot(at, out bool unreachable))
            {
                // Still walking; only an unreachable piece is given up on.
                if (!unreachable) return;
                // An unreachable piece is left alone for 60 s. The placement it blocked stays
                // waiting.
                _badThings.Add(SiteThing.KeyOf(target.gameObject, null), Time.time);
                Log.Info($"{Citizen.CitizenName} can't get near {Utils.GetPrefabName(target.gameObject)} at {at}; it stays in the way for now");
                _clear = null;
                _clearTakeAway = -1;
                return;
            }
            // The take-away index is captured so the landing reports the right index even if
            // _clearTakeAway changes meanwhile.
            int takeAway = _clearTakeAway;
            SwingWhenReady(at, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt,
                           () => { if (TakeDown(target, takeAway)) Citizen.Practise(WorkSkill.Crafting); });
        }

        /// <summary>Whether they're within reach of a point, walking to a stand spot when not;
        /// unreachable is set when no spot is left to try.</summary>
        private bool ReachFromSpot(Vector3 at, out bool unreachable)
        {
            unreachable = false;
            Vector3 me = Citizen.transform.position;
            float reach = BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value);
            // Distance is measured from a point 1 m above their feet.
            if (Vector3.Distance(me + Vector3.up, at) <= reach) return true;
            // They do not walk off mid-swing; the call reports not yet in reach.
            if (((Character)Citizen.Body).InAttack()) return false;
            // A stand spot within work distance is tried first, then one within full reach. No
            // usable spot means unreachable.
            int spot = StandSpots.Choose(_coreSpots, CoreVectors.V(at), reach, CoreVectors.V(me), i => !_badSpots.Contains(i), -1);
            if (spot < 0) spot = StandSpots.Choose(_coreSpots, CoreVectors.V(at), ColonyConfig.BuilderReach.Value, CoreVectors.V(me),
                                                   i => !_badSpots.Contains(i), -1);
            if (spot < 0)
            {
                unreachable = true;
                return false;
            }
            if (Ai.GoTo(_spots[spot], 0.8f))
            {
                _walkStuck.Reset();
                return true;
            }
            // A stalled walk marks that spot bad, and the next call chooses another.
            if (_walkStuck.Update(Utils.DistanceXZ(me, _spots[spot]), Time.time))
            {
                _badSpots.Add(spot);
                _walkStuck.Reset();
            }
            return false;
        }

        /// <summary>Faces the point and swings once the last swing's over and the pause has run.</summary>
        private void SwingWhenReady(Vector3 at, float pause, float dt, System.Action onLands)
        {
            Ai.Idle();
            Vector3 me = Citizen.transform.position;
            Vector3 facing = new Vector3(at.x, me.y, at.z);
            Ai.Face(facing);
            _swingTimer -= dt;
            // A pending landing action also blocks a new swing, so one swing never overwrites
            // another's action.
            if (_swingTimer > 0f || _onSwingLands != null || ((Character)Citizen.Body).InAttack() || !Ai.IsFacing(facing)) return;
            _swingTimer = pause;
            StartSwing(onLands);
        }

        /// <summary>Takes a piece down (never a player's bed) and reports it: an old piece as taken
        /// away, a plan piece as kept down until what it was taken down for is gone.</summary>
        private bool TakeDown(Piece target, int takeAway = -1)
        {
            // The kept-for index belongs to the current take-down only; it is read before the
            // take-down fields are cleared.
            int keptFor = _clear == target ? _clearKeptFor : -1;
            if (_clear == target)
            {
                _clear = null;
                _clearTakeAway = -1;
                _clearKeptFor = -1;
            }
            // A player's bed is never removed: the call still clears the take-down and reports a
            // take-away index, but removes nothing.
            if (target != null && PiecePlacer.IsPlayersBed(target))
            {
                Log.Info($"{Citizen.CitizenName} leaves the player's bed at {target.transform.position} standing (a spawn point)");
                target = null;
            }
            // A plan piece taken down outside the take-away list is remembered by its plan index,
            // so it can be put back later.
            int planIndex = target != null && takeAway < 0 && _site != null && _site.IsValid && _site.MatchesPlan(target)
                ? PlanIndexOf(target) : -1;
            if (target != null)
            {
                Vector3 at = target.transform.position;
                // The spot is noted so FindDrop picks up materials that fall here.
                _falls.Add(CoreVectors.V(at), Time.time);
                Log.Info($"{Citizen.CitizenName} took down {Utils.GetPrefabName(target.gameObject)} at {at}");
                Progress();
                ZNetView view = target.GetComponent<ZNetView>();
                // Ownership of the piece is claimed before removing it, when another peer holds
                // it.
                if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                WearNTear wear = target.GetComponent<WearNTear>();
                // Pieces with WearNTear are removed through it; anything else is destroyed through
                // the scene.
                if (wear != null) wear.Remove(false);
                else ZNetScene.instance.Destroy(target.gameObject);
                // The removal may unblock earlier pieces, so the cursor starts over.
                _cursor?.Restart();
            }
            if (takeAway >= 0 && _site != null && _site.IsValid) _site.ReportTaken(takeAway);
            if (planIndex >= 0)
            {
                _keptDown.Add(planIndex, keptFor);
                // Makes CheckStanding run within 3 s, which finds the removed plan piece missing.
                _standingTimer = Mathf.Min(_standingTimer, 3f);
            }
            return target != null;
        }

        private void ReopenKept(BuildOrderRecord order)
        {
            // KeptDown gives the plan indexes whose old piece is now in the order's TakenAway set.
            // Each is reported so the piece is built again.
            foreach (int index in _keptDown.Due(order.TakenAway.Contains))
            {
                Log.Info($"{Citizen.CitizenName}: the kept {(_site.Plan.Count > index ? _site.Plan[index].Prefab : "piece")} #{index} of {_site.Building.TypeId} he took down goes back on the list");
                _site.ReportPiece(index, 2);
            }
        }

        private int PlanIndexOf(Piece piece)
        {
            // Each valid plan entry is matched against just this one piece, and the first match
            // wins.
            List<Piece> only = new List<Piece> { piece };
            IReadOnlyList<PlannedPiece> plan = _site.Plan;
            for (int i = 0; i < plan.Count; i++)
            {
                if (plan[i].IsValid && PiecePlacer.FindStanding(plan[i], only) != null) return i;
            }
            return -1;
        }

        private void ReportBlocked(string what)
        {
            // An unchanged text, or no site, sends nothing.
            if (what == _reportedBlocked || _site == null) return;
            _reportedBlocked = what;
            _site.ReportBlocked(what);
        }

        /// <summary>Puts the piece up where the plan says, if he's still on it, has the materials
        /// and nothing stands there; watches it for a while after.</summary>
        private bool PlaceNow(int index)
        {
            // A landing for a site that is gone, or for a piece no longer current, does nothing.
            if (_site == null || !_site.IsValid || index != _piece) return false;
            PlannedPiece piece = _site.Plan[index];
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            Dictionary<string, int> needs = NeedsOf(piece);
            // The piece is let go and the cursor restarted before any check, so the next tick
            // chooses afresh whether or not placing succeeds.
            _piece = -1;
            _cursor.Restart();
            // Materials, absence of a piece already standing and a clear space are all checked
            // again at landing, since they may have changed during the swing.
            if (prefab == null || !MaterialPlanner.CanBuild(needs, Citizen.Carry) ||
                PiecePlacer.FindStanding(piece, SitePieces()) != null) return false;
            Vector3 position = CoreVectors.U(piece.Position);
            Quaternion rotation = CoreVectors.U(piece.Rotation);
            if (PiecePlacer.InTheWay(prefab, position, rotation, _site.Building, _site.MatchesPlan) != null) return false;
            // Support is measured here only for the record and the fall log.
            SupportProbe.WouldHold(prefab, position, rotation, out float support);
            GameObject placed = PiecePlacer.Place(prefab, position, rotation, _site.Building.Id, _site.ColonyOwner());
            // Materials leave the carry only after the piece exists; with free building the recipe
            // is empty.
            foreach (KeyValuePair<string, int> need in needs)
                Citizen.Carry.Remove(need.Key, need.Value);
            Citizen.SaveCarry();
            // Watched until 5 s from now. Its game support is still unknown, so it is NaN until
            // WatchPlaced measures it.
            _watching.Add(new Watched
            {
                Index = index, Piece = placed, Until = Time.time + WatchSeconds, Support = support,
                PlacedAt = Time.time, GameSupport = float.NaN
            });
            if (_spaceLogged == index) _spaceLogged = -1;
            Progress();
            Record(piece, BuildOutcome.Placed, support);
            return true;
        }

        private void FinishSwing()
        {
            bool inAttack = ((Character)Citizen.Body).InAttack();
            // When a pending swing's animation has ended without a landing report, BuildSwing says
            // to land it now.
            if (_onSwingLands != null && BuildSwing.PlaceAfterSwing(_wasInAttack, inAttack, _swingPlaced, Time.time - _swingStarted))
            {
                if (!_toldNoLanding) Log.Info(Citizen.CitizenName + "'s hammer swing didn't report landing; it takes effect as the swing ends.");
                _toldNoLanding = true;
                LandSwing();
            }
            _wasInAttack = inAttack;
        }

        // The first few swings are traced: how the body moves between starting and landing,
        // logged once the swing's over.
        private void StartTrace()
        {
            // Only the first SwingsToTrace swings are traced. The hammer's attack stats are logged
            // on the first.
            if (_swingsTraced >= SwingsToTrace) return;
            if (_swingsTraced == 0)   // the stats the game gives this swing, once
            {
                ItemDrop.ItemData hammer = Citizen.Body.GetInventory().GetAllItems().FirstOrDefault(IsHammer);
                Attack attack = hammer?.m_shared.m_attack;
                if (attack != null) Log.Info($"{Citizen.CitizenName}'s hammer swing: type {attack.m_attackType}, animation '{attack.m_attackAnimation}', range {attack.m_attackRange}, " +
                                             $"recoil {attack.m_recoilPushback}, chain {attack.m_attackChainLevels}, speed factor {attack.m_speedFactor}/{attack.m_speedFactorRotation}");
            }
            _swingsTraced++;
            _trace.Clear();
            _traceStart = Time.time;
            // A trace runs for 3 s from the start of the swing.
            _traceUntil = Time.time + 3f;
            _traceNext = 0f;
            _tracePos = Citizen.transform.position;
            _traceYaw = Citizen.transform.eulerAngles.y;
        }

        private void TraceSwing()
        {
            // A finished trace is logged once as a single line and then switched off.
            if (_traceUntil <= 0f) return;
            if (Time.time >= _traceUntil)
            {
                Log.Info($"{Citizen.CitizenName} swing {_swingsTraced} motion: " + string.Join("; ", _trace));
                _traceUntil = 0f;
                return;
            }
            if (Time.time < _traceNext) return;
            // Samples every 0.1 s, so about 30 per trace. Each sample gives time, whether in
            // attack, movement and turn since the start, and body speed.
            _traceNext = Time.time + 0.1f;
            Vector3 moved = Citizen.transform.position - _tracePos;
            float turned = Mathf.DeltaAngle(_traceYaw, Citizen.transform.eulerAngles.y);
            Rigidbody body = Citizen.GetComponent<Rigidbody>();
            float speed = body != null ? body.linearVelocity.magnitude : 0f;
            _trace.Add($"{Time.time - _traceStart:0.0}s {(((Character)Citizen.Body).InAttack() ? "swing" : "-")} moved {moved.x:0.00},{moved.z:0.00} turned {turned:0} speed {speed:0.0}");
        }

        /// <summary>Logs why they're walking up to a piece (once per reason, capped at 20).</summary>
        private void LogWalk(string reason, PlannedPiece piece)
        {
            // A repeat of the last reason is skipped; a changed reason logs again until 20 lines
            // have been written.
            if (reason == _lastWalkReason && _walksLogged > 0) return;
            _lastWalkReason = reason;
            if (_walksLogged >= 20) return;             // don't flood the log
            _walksLogged++;
            Log.Info($"{Citizen.CitizenName} walks to a spot: {reason} ({piece.Prefab} #{piece.Index}, {Vector3.Distance(Citizen.transform.position, CoreVectors.U(piece.Position)):0.0} m away)");
        }

        /// <summary>Clears the swing's bookkeeping without running what it aimed at.</summary>
        private void ResetSwing()
        {
            _onSwingLands = null;
            _swingPlaced = true;
        }

        private List<Piece> SitePieces()
        {
            // Many callers ask for the site pieces in one frame and share a single scan. The list
            // is reused, so callers must not hold on to it across frames.
            if (_sitePiecesFrame == Time.frameCount) return _sitePieces;
            _sitePiecesFrame = Time.frameCount;
            _sitePieces.Clear();
            // The radius reaches the footprint's corner plus 12 m. Half sizes of 6 by 8 give 10 +
            // 12, which is 22 m.
            float radius = Mathf.Sqrt(_footprint.HalfX * _footprint.HalfX + _footprint.HalfZ * _footprint.HalfZ) + 12f;
            Piece.GetAllPiecesInRadius(CoreVectors.U(_footprint.Centre), radius, _sitePieces);
            return _sitePieces;
        }

        /// <summary>
        /// For a while after a placement, looks at the result: whether the piece stays up,
        /// and the support the game gives it a second after placing. A piece that fell is
        /// reported and logged.
        /// </summary>
        private void WatchPlaced()
        {
            // Walked backwards so RemoveAt does not skip entries.
            for (int i = _watching.Count - 1; i >= 0; i--)
            {
                Watched watched = _watching[i];
                // A destroyed piece compares equal to null under Unity, which counts as a fall.
                bool fell = watched.Piece == null;
                if (!fell && float.IsNaN(watched.GameSupport) && Time.time >= watched.PlacedAt + 1f)
                {
                    // The game's support a second after placing.
                    WearNTear wear = watched.Piece.GetComponent<WearNTear>();
                    watched.GameSupport = wear != null ? SupportProbe.SupportOf(wear) : -1f;
                    // Watched is a struct, so the changed copy must be written back.
                    _watching[i] = watched;
                }
                // Pieces still standing stay under watch until their time is up; a fallen one is
                // handled at once.
                if (!fell && Time.time < watched.Until) continue;
                _watching.RemoveAt(i);
                if (_site == null || !_site.IsValid) continue;   // site gone, pieces with it
                // The outcome goes to the order either way: one code when it fell, another when it
                // stood its watch out.
                _site.ReportPiece(watched.Index, fell ? 1 : 0);
                if (fell)
                {
                    PlannedPiece piece = _site.Plan[watched.Index];
                    // Where a piece fell is noted so its dropped materials are picked up.
                    _falls.Add(piece.Position, Time.time);
                    GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                    float top = 0f, ground = 0f;
                    if (prefab != null) PiecePlacer.TopAndGround(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                                                                 out top, out ground);
                    Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} fell {Time.time - watched.PlacedAt:0.0} s after placing " +
                             $"(expected support {watched.Support:0}, game said {(float.IsNaN(watched.GameSupport) ? "-" : watched.GameSupport.ToString("0"))} " +
                             $"after 1 s; its top {top - ground:+0.00;-0.00} m from the ground)");
                    Record(piece, BuildOutcome.Fell, watched.Support);
                    // A fall may change what is placeable, so the cursor starts over.
                    _cursor?.Restart();
                }
            }
        }

        // ---- Not building: haul leftovers back to the hut ----

        private void Idle(float dt)
        {
            // Without a hut there is nowhere to haul to, so they just stand about.
            Citizen.Status = "$vc_status_no_work";
            if (_hut == null) { Ai.Idle(); return; }
            // With empty hands they spend free time near their hut.
            if (Citizen.Carry.Total == 0) { Ai.FreeTime(_hut.transform.position); return; }

            Citizen.Status = "$vc_status_delivering";
            if (!Reach(_hut.transform)) return;
            Ai.Idle();

            // Once at the hut, a deposit is tried every RecheckSeconds. A busy store is tried
            // again later.
            _recheckTimer -= dt;
            if (_recheckTimer > 0f) return;
            _recheckTimer = RecheckSeconds;
            int gave = Citizen.Carry.Total;
            if (_hut.Storage.TryDeposit(Citizen.Carry) == StorageModule.DepositResult.Busy) return;
            Citizen.SaveCarry();
            // Only a deposit that took something is logged.
            if (Citizen.Carry.Total != gave)
                Log.Info($"{Citizen.CitizenName} put {gave - Citizen.Carry.Total} leftover items in their hut " +
                         $"(still carrying {Citizen.Carry.Total})");
        }

        /// <summary>
        /// A removal order shows the building name and the pieces left to take down. Repair and
        /// build orders show done against total.
        /// </summary>
        private string BuildingStatus(BuildOrderRecord order) => order.Kind == OrderKind.Remove
            ? "$vc_status_taking_down_hut " + _site.Building.Type?.NameToken + " (" + order.TakeAwayLeft + " $vc_pieces_left)"
            : (order.Kind == OrderKind.Repair ? "$vc_status_repairing " : "$vc_status_building ") +
              _site.Building.Type?.NameToken + " (" + order.DoneCount + "/" + order.Total + ")";

        /// <summary>
        /// The piece's display name when its prefab has a Piece, else the prefab name.
        /// </summary>
        private static string PieceName(PlannedPiece piece)
        {
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            Piece component = prefab != null ? prefab.GetComponent<Piece>() : null;
            return component != null ? component.m_name : piece.Prefab;
        }

        private static string DescribeItems(Dictionary<string, int> items) => PiecePlacer.DescribeItems(items);

        /// <summary>Where a missing item is kept back in another building's storage, said as a
        /// note after the needs; worked out again every few seconds.</summary>
        private string KeptNote(string needs, Dictionary<string, int> missing, float dt)
        {
            // The note is worked out at most every 5 s while the needs text stays the same.
            _keptNoteTimer -= dt;
            if (needs == _keptNoteFor && _keptNoteTimer > 0f) return _keptNote;
            _keptNoteFor = needs;
            _keptNoteTimer = 5f;
            _keptNote = "";
            // Items are checked in name order, so the same needs give the same note.
            foreach (string item in missing.Keys.OrderBy(k => k))
            {
                List<KeptChest> chests = new List<KeptChest>();
                foreach (StorageModule store in ColonyStores())
                {
                    // The builder's own store is left out; it offers everything it holds anyway.
                    if (store == null || store == OwnStore) continue;
                    int held = store.Contents().TryGetValue(item, out int count) ? count : 0;
                    if (held <= 0) continue;
                    bool siteStore = store == SiteStore;
                    int spare = store.Spare(item, false, siteStore);
                    // For a store other than the site's, forOrder is the difference between its
                    // two Spare answers. If Spare gives 5 with the last flag set and 2 without,
                    // forOrder is 3.
                    int forOrder = siteStore ? 0 : store.Spare(item, false, true) - spare;
                    chests.Add(new KeptChest(store.GetComponent<ColonyBuilding>()?.Type?.NameToken, held, spare, forOrder));
                }
                // StockRules picks the chest that holds back the most. The note names its building
                // and says whether the stock is held for that building's own order.
                KeptChest? most = StockRules.MostKept(chests);
                if (most.HasValue && !string.IsNullOrEmpty(most.Value.Building))
                {
                    string building = most.Value.Building;
                    // The item's display name comes from its prefab, falling back to the item key.
                    string name = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? item;
                    _keptNote = most.Value.ForItsOrder
                        ? " ($vc_needs_more " + name + " $vc_needs_held_in " + building + " $vc_needs_for_its_order)"
                        : " ($vc_needs_more " + name + " $vc_needs_kept_in " + building + ")";
                    // Only the first item with a note is mentioned.
                    break;
                }
            }
            return _keptNote;
        }

        private void ReportNeeds(string needs)
        {
            // An unchanged text, or no site, sends nothing.
            if (needs == _reportedNeeds || _site == null) return;
            _reportedNeeds = needs;
            _site.ReportNeeds(needs);
        }

        /// <summary>Tells a nearby player what's needed, once per need.</summary>
        private void Tell(string needs)
        {
            // A text is messaged only if the local player is within TellPlayerRange and has not
            // been told that text before by this job.
            Player player = Player.m_localPlayer;
            if (player == null || Vector3.Distance(player.transform.position, Citizen.transform.position) > TellPlayerRange ||
                !_told.Add(needs)) return;
            player.Message(MessageHud.MessageType.TopLeft,
                           string.Format(Localization.instance.Localize("$vc_builder_needs_msg"), Citizen.CitizenName,
                                         Localization.instance.Localize(needs)));
            HuginTips.Show("vc_tip_needs");
        }

        private void Record(PlannedPiece piece, BuildOutcome outcome, float support)
        {
            // The tally decides whether this outcome gets a detail line, a summary line or
            // nothing.
            switch (_tally.Record(outcome))
            {
                case SwingLogKind.Detail:
                    Log.Info($"{Citizen.CitizenName} {(outcome == BuildOutcome.Placed ? "placed" : "saw fall")} {piece.Prefab} #{piece.Index} " +
                             $"at {piece.Position} (expected support {support:0})");
                    return;
                case SwingLogKind.Summary:
                    Log.Info($"{Citizen.CitizenName}: {_tally.Placed} pieces placed, {_tally.Fell} fell");
                    return;
            }
        }

        /// <summary>Keeps a tool in hand: the copy being worked with, else a hammer (given one if
        /// there's none).</summary>
        private void EnsureTool()
        {
            Humanoid body = Citizen.Body;
            Inventory inventory = body.GetInventory();
            // A tool copy still in the inventory is kept in hand.
            if (_toolCopy != null && inventory.GetAllItems().Contains(_toolCopy))
            {
                Hold(body, _toolCopy);
                return;
            }
            _toolCopy = null;
            ItemDrop.ItemData hammer = inventory.GetAllItems().FirstOrDefault(IsHammer);
            // A citizen with no hammer is given one, which is held from the next tick.
            if (hammer == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer");
                if (prefab != null) inventory.AddItem(prefab, 1);
                return;
            }
            Hold(body, hammer);
        }

        private static void Hold(Humanoid body, ItemDrop.ItemData item)
        {
            // Each time an item is held, its durability is topped back up to the maximum.
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                item.m_durability = item.GetMaxDurability();
            // Equipping is skipped when the item is already equipped or SettlerPose reports the
            // body as held.
            if (!body.IsItemEquiped(item) && !SettlerPose.IsHeld(body)) body.EquipItem(item, false);
        }

        /// <summary>
        /// A hammer is recognised by the name of its drop prefab.
        /// </summary>
        private static bool IsHammer(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer";

        /// <summary>
        /// The network object's uid when it has one, else the Unity instance id, else an empty
        /// string for a null object.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()) return view.GetZDO().m_uid.ToString();
            return go != null ? go.GetInstanceID().ToString() : "";
        }

        // ---- No order: mending worn colony buildings ----

        private bool Mend(float dt)
        {
            // A new target is looked for when there is none or the current one no longer needs
            // mending. The look runs at most every 10 s.
            if (_mend == null || !RepairRules.NeedsMending(_mend.GetHealthPercentage()))
            {
                _mend = null;
                if (!_mendLook.Ready(Time.time)) return false;
                _mendLook.Start(Time.time);
                _mend = FindDamaged(out _mendHut, out ColonyBuilding hutOf);
                string site = _mend != null && hutOf != null ? hutOf.Id : "";
                // A change of building closes the spell of mending at the old one, which may
                // record it in the saga.
                if (site != _mendSite)
                {
                    TellMended();
                    _mendSite = site;
                }
                if (_mend == null) return false;
                // The stand spot is worked out once per target.
                _mendSpot = MendSpot(_mend.transform.position, hutOf);
                _walkStuck.Reset();
                Log.Info($"{Citizen.CitizenName} mends the {Utils.GetPrefabName(_mend.gameObject)} at {_mend.transform.position} " +
                         $"({_mend.GetHealthPercentage() * 100f:0}% whole)");
            }
            // Mending uses the hammer, so the tool copy is put away.
            PutToolAway();
            Citizen.Status = "$vc_status_mending " + _mendHut;
            Vector3 target = _mend.transform.position;
            Vector3 me = Citizen.transform.position;
            float reach = BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value);
            float distance = Vector3.Distance(me + Vector3.up, target);
            if (distance > reach)
            {
                // They do not walk off mid-swing.
                if (((Character)Citizen.Body).InAttack()) return true;
                bool there = Ai.GoTo(_mendSpot, 0.8f);
                // While walking through a door, stall detection is reset.
                if (Ai.UsingDoor) _walkStuck.Reset();
                bool stuck = !there && _walkStuck.Update(Utils.DistanceXZ(me, _mendSpot), Time.time);
                // A stalled walk that is still within full builder reach counts as arrived.
                if (stuck && distance <= ColonyConfig.BuilderReach.Value)
                {
                    there = true;
                    stuck = false;
                    _walkStuck.Reset();
                }
                // They give up when they arrived but are still beyond full reach, or when the walk
                // stalled. The piece is then skipped for 300 s.
                if ((there && distance > ColonyConfig.BuilderReach.Value) || stuck)
                {
                    Log.Info($"{Citizen.CitizenName} can't get near the {Utils.GetPrefabName(_mend.gameObject)} at {target}; they leave it for now");
                    _badMends.Add(IdOf(_mend), Time.time);
                    _mend = null;
                    _walkStuck.Reset();
                    return false;
                }
                if (!there) return true;
            }
            _walkStuck.Reset();
            // The target is captured, so the landing mends the piece it aimed at.
            WearNTear mending = _mend;
            SwingWhenReady(target, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt,
                           () => { if (MendNow(mending)) Citizen.Practise(WorkSkill.Crafting); });
            return true;
        }

        private bool MendNow(WearNTear target)
        {
            // Health before the repair decides whether the piece counts toward the saga tally.
            float before = target != null ? target.GetHealthPercentage() : 1f;
            // A failed repair counts for nothing.
            if (target == null || !target.Repair()) return false;
            if (RepairRules.CountsForSaga(before)) _mendedHere++;
            Deeds.Count(Citizen.ColonyId, "mended", 1);
            Log.Info($"{Citizen.CitizenName} mended the {Utils.GetPrefabName(target.gameObject)} at {target.transform.position}");
            // The target is cleared only if it is still the same piece.
            if (_mend == target) _mend = null;
            return true;
        }

        /// <summary>Where to stand to mend a piece: a spot around the building's site, or else a
        /// step out from the building.</summary>
        private Vector3 MendSpot(Vector3 piece, ColonyBuilding hut)
        {
            // With a site footprint, they use the same ring of stand spots as building, trying
            // work distance and then full reach.
            ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
            Footprint footprint = !ReferenceEquals(site, null) ? site.SiteFootprint : null;
            if (footprint != null)
            {
                List<Vec3> spots = new List<Vec3>();
                foreach (Vec3 point in StandSpots.Ring(footprint, RingOutside, RingSpacing))
                    spots.Add(new Vec3(point.X, ZoneSystem.instance.GetGroundHeight(CoreVectors.U(point)), point.Z));
                Vec3 me = CoreVectors.V(Citizen.transform.position);
                int pick = StandSpots.Choose(spots, CoreVectors.V(piece), BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value),
                                             me, i => true, -1);
                if (pick < 0) pick = StandSpots.Choose(spots, CoreVectors.V(piece), ColonyConfig.BuilderReach.Value, me, i => true, -1);
                if (pick >= 0) return CoreVectors.U(spots[pick]);
            }
            // Failing that, they stand 2 m out from the building's centre past the piece. A piece
            // at x 10 with the hut at x 8 gives x 12. A piece within 0.1 m of the centre gives 2 m
            // along world +Z.
            Vector3 spot = piece;
            if (hut != null)
            {
                Vector3 away = piece - hut.transform.position;
                away.y = 0f;
                spot += away.sqrMagnitude > 0.01f ? away.normalized * 2f : Vector3.forward * 2f;
            }
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return spot;
        }

        /// <summary>The worn piece of the colony's buildings to mend next, per RepairRules.MendNext.</summary>
        private WearNTear FindDamaged(out string hutToken, out ColonyBuilding hutOf)
        {
            hutToken = "";
            hutOf = null;
            // Buildings of this colony, by id.
            Dictionary<string, ColonyBuilding> huts = new Dictionary<string, ColonyBuilding>();
            foreach (ColonyBuilding hut in ColonyBuilding.All)
            {
                if (hut != null && hut.IsValid && hut.ColonyId == Citizen.ColonyId && !string.IsNullOrEmpty(hut.Id))
                    huts[hut.Id] = hut;
            }
            if (huts.Count == 0) return null;

            List<WearNTear> pieces = new List<WearNTear>();
            List<Vec3> spots = new List<Vec3>();
            List<string> sites = new List<string>();
            List<float> health = new List<float>();
            foreach (KeyValuePair<string, ColonyBuilding> hut in huts)
            {
                // Each building's own WearNTear is a candidate when it is worn and not skipped.
                WearNTear wear = hut.Value.GetComponent<WearNTear>();
                if (wear == null || !RepairRules.NeedsMending(wear.GetHealthPercentage()) ||
                    _badMends.IsBlocked(IdOf(wear), Time.time)) continue;
                pieces.Add(wear);
                spots.Add(CoreVectors.V(wear.transform.position));
                sites.Add(hut.Key);
                health.Add(wear.GetHealthPercentage());
            }
            // Every WearNTear in the world whose site id belongs to one of these buildings is a
            // candidate too.
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if (wear == null || !RepairRules.NeedsMending(wear.GetHealthPercentage())) continue;
                string site = PiecePlacer.SiteOf(wear.gameObject);
                if (site.Length == 0 || !huts.ContainsKey(site) || _badMends.IsBlocked(IdOf(wear), Time.time)) continue;
                pieces.Add(wear);
                spots.Add(CoreVectors.V(wear.transform.position));
                sites.Add(site);
                health.Add(wear.GetHealthPercentage());
            }
            // MendNext is given positions, health and site ids, along with the builder's position
            // and the building being mended now.
            int pick = RepairRules.MendNext(spots, health, sites, CoreVectors.V(Citizen.transform.position), _mendSite);
            if (pick < 0) return null;
            hutOf = huts[sites[pick]];
            hutToken = hutOf.Type?.NameToken ?? "";
            return pieces[pick];
        }

        /// <summary>Records a worthy spell of mending at one building in the saga.</summary>
        private void TellMended()
        {
            // A spell big enough for RepairRules is recorded in the saga. The count starts over
            // either way.
            if (RepairRules.SagaWorthy(_mendedHere) && _mendSite.Length > 0)
            {
                ColonyBuilding hut = ColonyBuilding.FindById(_mendSite);
                Saga.Record(Citizen.ColonyId, "mended", new[] { Citizen.CitizenName, _mendedHere.ToString(), Saga.HutWord(hut) });
                string what = !ReferenceEquals(hut, null) ? hut.TypeId : null;
                Log.Info($"{Citizen.CitizenName} mended {_mendedHere} pieces of the {what ?? _mendSite}: told in the Saga");
            }
            _mendedHere = 0;
        }

        /// <summary>
        /// Same id scheme as the GameObject overload: the network uid, else the instance id.
        /// </summary>
        private static string IdOf(WearNTear wear)
        {
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return wear.GetInstanceID().ToString();
            return view.GetZDO().m_uid.ToString();
        }

        // ---- Waiting on the player, and moving on ----

        private void WaitOnPlayer(int needsLevel = 0)
        {
            _waitedOnPlayer = true;
            _waitLevel = needsLevel;
        }

        private void Progress()
        {
            _progressAt = Time.time;
        }

        private void NoteState(BuildOrderRecord order)
        {
            if (order.State == _seenState) return;
            _seenState = order.State;
            Progress();
        }

        /// <summary>Leaves a site that has waited on the player too long without progress, per
        /// OrderPatience.MoveOn, and sets it aside for a while.</summary>
        private void MoveOnIfStuck()
        {
            // The flag is consumed whether or not it leads to moving on.
            bool waited = _waitedOnPlayer;
            _waitedOnPlayer = false;
            if (_site == null || !waited) return;
            // Seconds since the last progress. With progress at 100 and the time now 170, that is
            // 70, past the default 60.
            float waiting = Time.time - _progressAt;
            if (waiting < WaitOnPlayerSeconds || !_moveOnCheck.Ready(Time.time)) return;
            _moveOnCheck.Start(Time.time);
            // Whether another site could be taken, leaving this one out.
            bool elsewhere = ChooseOrder(_site) != null;
            if (!OrderPatience.MoveOn(waiting, WaitOnPlayerSeconds, elsewhere, _waitLevel,
                                      ConstructionModule.HighestStaffedBuilderHutLevel(Citizen.ColonyId))) return;
            Log.Info($"{Citizen.CitizenName} leaves the {_site.Building.TypeId} {_site.Building.Id} site for now: it waited {waiting:0} s on the player " +
                     "(" + Localization.instance.Localize(Citizen.Status) + "); " +
                     (elsewhere ? "they work on another site" : "a better builder can take it") + " and comes back in 5 minutes");
            // The site is kept aside for 300 s, along with its First value so it can come back
            // early.
            _setAside.Add(_site.Building.Id, Time.time);
            _asideFirst[_site.Building.Id] = _site.Order?.First ?? 0d;
            LeaveSite();
            // The cooldown is cleared so the next tick looks for another site at once.
            _lookAgain.Clear();
        }

        private ConstructionModule ChooseOrder(ConstructionModule leaving)
        {
            ConstructionModule own = OwnSite();
            List<ConstructionModule> candidates = Candidates(leaving);
            // OrderChoice.Pick chooses from options built for each candidate, in the same order as
            // the candidates.
            int pick = OrderChoice.Pick(candidates.Select(s => OptionOf(s, own)).ToList());
            return pick < 0 ? null : candidates[pick];
        }

        /// <summary>Switches to an order that is to be done before the one being worked on.</summary>
        private void SwitchToFirst()
        {
            if (_site == null || !_firstCheck.Ready(Time.time)) return;
            _firstCheck.Start(Time.time);
            // They never switch while pieces are under watch or a swing is pending.
            if (_watching.Count > 0 || !_swingPlaced) return;
            // Among other open sites that OrderChoice allows switching to, the one with the
            // highest First value is taken.
            ConstructionModule first = Candidates(_site)
                .Where(s => OrderChoice.MaySwitchTo(s.Order.First, _asideFirst.TryGetValue(s.Building.Id, out double aside), aside))
                .OrderByDescending(s => s.Order.First)
                .FirstOrDefault();
            if (first == null || !OrderChoice.ShouldSwitch(_site.Order?.First ?? 0d, first.Order.First)) return;
            Log.Info(Citizen.CitizenName + " leaves the " + _site.Building.TypeId + " " + _site.Building.Id + " site: the " +
                     first.Building.TypeId + " " + first.Building.Id + " is to be done first");
            LeaveSite();
            _lookAgain.Clear();
        }

        private ConstructionModule OwnSite() => _hut != null ? _hut.GetComponent<ConstructionModule>() : null;

        private List<ConstructionModule> Candidates(ConstructionModule leaving)
        {
            string me = Citizen.Id;
            double now = ConstructionModule.Now();
            ConstructionModule own = OwnSite();
            // A site is a candidate if it is the builder's own or belongs to the colony, is open
            // to this citizen, and is within the hut's level.
            return ConstructionModule.All
                .Where(s => s != null && s != leaving && s.Building != null &&
                            (s == own || s.Building.ColonyId == Citizen.ColonyId) &&
                            Open(s, me, now) && MayBuild(s))
                .ToList();
        }

        private OrderOption OptionOf(ConstructionModule site, ConstructionModule own)
        {
            BuildOrderRecord order = site.Order;
            string id = site.Building.Id;
            // OrderChoice decides whether the site is still set aside, using the blacklist and the
            // First value stored when it was set aside.
            bool aside = OrderChoice.StillAside(_setAside.IsBlocked(id, Time.time), order.First,
                                                _asideFirst.TryGetValue(id, out double first) ? first : 0d);
            return new OrderOption(site == own, order.Created, aside, order.First, order.Paused, site.IsCamp);
        }

        /// <summary>
        /// Created on first use and kept for the job's life.
        /// </summary>
        private LogWatch Watch => _logWatch ?? (_logWatch = new LogWatch(Citizen, Ai));

        // ---- Preparing the site: clearing it, then shaping the ground ----

        private bool Prepare(BuildOrderRecord order, float dt)
        {
            // With free building, clearing and shaping are asked to happen at once, every
            // PrepareAskSeconds, while the builder stands idle.
            if (Creative.BuildersFree() &&
                (order.State == BuildState.Clearing || order.State == BuildState.Shaping))
            {
                Ai.Idle();
                PutToolAway();
                if (Time.time >= _prepareAskedAt + PrepareAskSeconds)
                {
                    _prepareAskedAt = Time.time;
                    Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " site is prepared at once (creative)");
                    _site.RequestPrepareNow();
                }
                return true;
            }
            switch (order.State)
            {
                case BuildState.Waiting:
                    Ai.Idle();
                    return true;
                case BuildState.Clearing:
                    // While clearing, site things come first.
                    if (ClearSite(order.State, dt)) return true;
                    // Then what was picked up is taken home, unless the hut is full.
                    if (Citizen.Carry.Total > 0 && _hut != null && !_keepCarry)
                    {
                        DeliverHome(dt);
                        return true;
                    }
                    // The site is clear, so they ask for shaping. Prepare keeps returning true
                    // until the order's state changes.
                    Ask(BuildState.Shaping);
                    return true;
                case BuildState.Shaping:
                    if (ShapeGround(order, dt)) return true;
                    Ask(BuildState.Building);
                    return true;
                default:
                    // In the building state new things on the site are still cleared, except on
                    // removal orders.
                    if (order.Kind != OrderKind.Remove && ClearSite(order.State, dt)) return true;
                    PutToolAway();
                    return false;
            }
        }

        private void Ask(BuildState next)
        {
            Ai.Idle();
            PutToolAway();
            // The same request is repeated at most every 5 s. A new request is logged once.
            if (_asked == next && !_askAgain.Ready(Time.time)) return;
            if (_asked != next)
            {
                Log.Info($"{Citizen.CitizenName}: the {_site.Building.TypeId} site is {(next == BuildState.Shaping ? "clear" : "flat")}; next: {next}");
                // Shaping changed the ground, so the stand spots are placed again at the new
                // heights.
                if (next == BuildState.Building) PlaceSpots();
            }
            _asked = next;
            _askAgain.Start(Time.time);
            // A fetch planned for shaping stone is dropped before building starts.
            _fetch = null;
            _site.RequestAdvance(next);
        }

        /// <summary>Works through the things on the site one at a time; says whether that holds
        /// up the building.</summary>
        private bool ClearSite(BuildState state, float dt)
        {
            // Items are cleared only in the Clearing state.
            bool items = state == BuildState.Clearing;
            if (_thing != null && _thing.IsGone) Progress();
            // A thing that is gone, or that has taken too many swings, ends here. Giving up is
            // logged and counted.
            if (_thing != null && (_thing.IsGone || _thingSwings > MaxSwingsPerThing))
            {
                if (!_thing.IsGone)
                {
                    Log.Info(Citizen.CitizenName + " gives up on " + Utils.GetPrefabName(_thing.Root) + " on the site for now");
                    GiveUpOn(_thing);
                }
                else if (_thing.Kind == ClearKind.Tree) Watch.AfterFelling(_thingPos, _fallDir, _thingName);
                else if (_thing.Kind == ClearKind.Log) Watch.AfterBreak(_thingPos, _thingName);
                EndThing();
            }
            // While the watch runs it holds the building.
            if (Watch.Active)
            {
                Citizen.Status = "$vc_status_clearing_site";
                Watch.Step();
                _walkStuck.Reset();
                return true;
            }
            if (_thing == null)
            {
                _lookTimer -= dt;
                if (_lookTimer <= 0f)
                {
                    _lookTimer = LookSeconds;
                    // Nothing could be started although something is there. That means the rest
                    // waits on the player.
                    _prepWaiting = !ChooseThing(items, out bool anything) && anything;
                }
                // Take may have marked a leftover for take-down; Tick's _clear branch handles it
                // next tick.
                if (_clear != null) return true;
                if (_thing == null)
                {
                    // SitePrep decides whether what is left holds up building. If it does, they
                    // wait on the player with the hut level that would help.
                    bool holds = SitePrep.HoldsUpBuilding(state, false, _prepWaiting);
                    if (holds)
                    {
                        Ai.Idle();
                        WaitOnPlayer(_prepLevel);
                    }
                    return holds;
                }
            }
            Citizen.Status = "$vc_status_clearing_site";
            WorkOnThing(dt);
            return true;
        }

        /// <summary>Scans the site and takes the nearest thing of the first kind they have the tool
        /// for; says what's needed or in the way when there's none.</summary>
        private bool ChooseThing(bool items, out bool anything)
        {
            BuildOrderRecord order = _site.Order;
            float floor = _site.transform.position.y;
            // The scan reaches 3 m below the lower of the order's ground level and the floor, up
            // to 12 m above the floor. With floor 20 and ground 18.5 that is 15.5 to 32.
            float bottom = (order != null && !float.IsNaN(order.Ground) ? Mathf.Min(order.Ground, floor) : floor) - 3f;
            SiteScanner.Scan(_siteFootprint, bottom, floor + 12f, _site.Building, null, _site.MatchesPlan, items,
                             _things, _siteBlockers, null, null, _heldRocks);
            SiteScanner.AddDoorLandings(_site.DoorLandings, bottom, floor + 12f, _site.Building, _site.MatchesPlan, _things);
            // Plants are cleared only for order kinds that SiteRules says clear them.
            if (order != null && !SiteRules.ClearsPlants(order.Kind)) _things.RemoveAll(t => t.Kind == ClearKind.Plant);
            // Things given up on too often and not in the building's way are dropped.
            _things.RemoveAll(t => _giveUps.Left(t.Key, InTheBuilding(t)));
            anything = _things.Count > 0 || _heldRocks.Count > 0;
            if (_heldRocks.Count > 0 && !_toldHeldRock)
            {
                Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " site waits: a rock another building rests on stands where it goes");
                _toldHeldRock = true;
            }

            Vector3 me = Citizen.transform.position;
            List<ToolInfo> tools = null;
            SiteNeeds needs = new SiteNeeds();
            string blocked = _heldRocks.Count > 0 ? ThingToken(ClearKind.Rock) : null;
            // Things are taken by kind first, then nearest first.
            foreach (SiteThing thing in _things.OrderBy(t => t.Kind).ThenBy(t => Vector3.Distance(me, t.Position)))
            {
                // A thing being left alone names the first blocked kind in the status.
                if (_badThings.IsBlocked(thing.Key, Time.time))
                {
                    blocked = blocked ?? ThingToken(thing.Kind);
                    continue;
                }
                ToolKind? tool = SiteCheck.ToolFor(thing.Kind);
                if (tool.HasValue)
                {
                    tools = tools ?? BuilderTools.AtHand(ColonyStores());
                    // For things that need a tool, ToolChoice says whether the stores have one the
                    // hut level allows. If not, the need is noted and the next thing is tried.
                    ToolNeed need = ToolChoice.ForLevel(tools, tool.Value, thing.Tier, Level, out ToolInfo _, out int needsLevel);
                    if (need != ToolNeed.None)
                    {
                        needs.Add(NeedText(need, tool.Value, thing.Tier, needsLevel, ThingName(thing)),
                                  need == ToolNeed.HutLevel ? needsLevel : 0);
                        continue;
                    }
                }
                // A workable thing clears the needs report and is taken.
                ReportPrepNeeds("");
                _prepLevel = 0;
                Take(thing);
                return true;
            }
            // The needs text is shown and told. Blockers are shown only when nothing is needed.
            if (needs.Text != null)
            {
                Citizen.Status = "$vc_status_needs " + needs.Text;
                ReportPrepNeeds(needs.Text);
                Tell(needs.Text);
            }
            else
            {
                ReportPrepNeeds("");
            }
            if (blocked != null && needs.Text == null)
            {
                Citizen.Status = "$vc_status_in_the_way " + blocked;
                ReportBlocked(blocked);
                _prepBlocked = true;
            }
            else if (blocked == null && _prepBlocked)
            {
                ReportBlocked("");
                _prepBlocked = false;
            }
            // The hut level that would help, or 0, is passed to WaitOnPlayer by ClearSite.
            _prepLevel = needs.Level;
            return false;
        }

        private void Take(SiteThing thing)
        {
            _thingName = Utils.GetPrefabName(thing.Root);
            _thingPos = thing.Position;
            _walkStuck.Reset();
            _thingSwings = 0;
            // Leftovers are taken down through the _clear path rather than worked as things. The
            // look timer is zeroed so the site is scanned again once it is gone.
            if (thing.Kind == ClearKind.Leftover)
            {
                _clear = thing.Piece;
                _lookTimer = 0f;
                Log.Info($"{Citizen.CitizenName} takes down {Utils.GetPrefabName(thing.Root)} at {thing.Position}, a leftover of an old colony building on the site");
                return;
            }
            _thing = thing;
        }

        private void WorkOnThing(float dt)
        {
            SiteThing thing = _thing;
            // The position is refreshed every tick, since logs and items can move.
            _thingPos = thing.Position;
            switch (thing.Kind)
            {
                case ClearKind.Item:
                    PutToolAway();
                    // Items are picked up by hand. One they cannot reach is given up on.
                    if (PickUp(thing.Root.GetComponent<ItemDrop>(), out bool gaveUp))
                    {
                        if (gaveUp) GiveUpOn(thing);
                        EndThing();
                    }
                    return;
                case ClearKind.Tree:
                case ClearKind.Log:
                case ClearKind.Stump:
                    // Trees, logs and stumps need an axe of the thing's tier. A tree's fall is
                    // planned first.
                    if (!ReadyToChop(thing)) return;
                    // A log still moving is watched until it settles.
                    if (thing.Kind == ClearKind.Log && Watch.SeesMoving(thing.Root))
                    {
                        Watch.AfterBreak(thing.Position, _thingName + " (moving)");
                        return;
                    }
                    break;
                case ClearKind.Rock:
                    // Rocks need a pickaxe of their tier. Without one the thing is dropped and
                    // chosen again later.
                    if (!HoldTool(ToolKind.Pickaxe, thing.Tier))
                    {
                        EndThing();
                        return;
                    }
                    break;
                default:
                    PutToolAway();
                    break;
            }

            Bounds? box = RockBox(thing);
            bool boxed = box.HasValue;
            // For things with a box, the aim and stand spot are worked out once per thing and
            // logged.
            if (boxed && _standFor != thing.Key)
            {
                _standAim = WorkPoint(thing);
                _standSpot = RockStand(_standAim);
                _standFor = thing.Key;
                Bounds bounds = box.Value;
                Log.Info($"{Citizen.CitizenName} goes for {Utils.GetPrefabName(thing.Root)} ({bounds.center.x:0.0}, {bounds.center.y:0.0}, {bounds.center.z:0.0}; " +
                         $"{bounds.size.x:0.0} x {bounds.size.y:0.0} x {bounds.size.z:0.0} m): aims at ({_standAim.x:0.0}, {_standAim.y:0.0}, {_standAim.z:0.0}), " +
                         $"stands at ({_standSpot.x:0.0}, {_standSpot.y:0.0}, {_standSpot.z:0.0}); they are at {Citizen.transform.position}");
            }
            Vector3 aim = boxed ? _standAim : WorkPoint(thing);
            // A tree with a planned fall is felled from behind, unless getting there failed.
            bool behindTree = thing.Kind == ClearKind.Tree && _fallPlanned && !_treeFromAnywhere;
            Vector3 stand = behindTree ? BehindTree(aim) : boxed ? _standSpot : aim;
            // They stop 0.8 m from a worked-out stand spot and HandReach from anything else.
            if (!WalkUpTo(stand, thing, behindTree || boxed ? 0.8f : HandReach, behindTree)) return;
            // The landing checks again that this thing is still current.
            SwingWhenReady(aim, ClearSwingSeconds, dt, () => LandOnThing(thing));
        }

        /// <summary>Walks up to a thing on the site; a rock they can't get round is broken from
        /// where they stand, a tree felled from wherever they can get to, anything else given up
        /// on for now.</summary>
        private bool WalkUpTo(Vector3 at, SiteThing thing, float stop, bool behindTree)
        {
            // While working a thing from where they stand, RockWork decides whether they are still
            // close enough. If not, they walk back to it, counting the walk-backs.
            if (_fromHere == thing.Key)
            {
                Bounds? box = RockBox(thing);
                Vector3 me = Citizen.transform.position;
                float off = box.HasValue ? Vector3.Distance(me, box.Value.ClosestPoint(me)) : float.MaxValue;
                if (RockWork.KeepsFromHere(box.HasValue, off, _fromHereWalkBacks))
                {
                    Ai.Idle();
                    return true;
                }
                _fromHere = null;
                _fromHereWalkBacks++;
                Log.Info($"{Citizen.CitizenName} is {off:0.0} m off {Utils.GetPrefabName(thing.Root)}: walks back to it ({_fromHereWalkBacks} of 3)");
            }
            if (Ai.GoTo(at, stop))
            {
                _walkStuck.Reset();
                return true;
            }
            // Stalls are not counted mid-swing.
            if (((Character)Citizen.Body).InAttack()) return false;
            if (_walkStuck.Update(Utils.DistanceXZ(Citizen.transform.position, at), Time.time))
            {
                _walkStuck.Reset();
                Vector3 here = Citizen.transform.position;
                Bounds? rock = RockBox(thing);
                float gap = rock.HasValue ? Vector3.Distance(here, rock.Value.ClosestPoint(here)) : float.MaxValue;
                // A stalled walk near a rock's box lets them break it from where they stand.
                if (RockWork.FromHere(true, rock.HasValue, gap))
                {
                    Log.Info($"{Citizen.CitizenName} can't get round to {Utils.GetPrefabName(thing.Root)}; breaks it from where they stand, {gap:0.0} m off");
                    // The walk-back count restarts only for a new thing.
                    if (_fromHereOf != thing.Key) _fromHereWalkBacks = 0;
                    _fromHereOf = thing.Key;
                    _fromHere = thing.Key;
                    return true;
                }
                // A tree they cannot get behind is felled from wherever they can reach.
                if (behindTree)
                {
                    Log.Info(Citizen.CitizenName + " can't get behind " + Utils.GetPrefabName(thing.Root) + "; they fell it from where they can get to");
                    _treeFromAnywhere = true;
                    return false;
                }
                // Anything else is given up on for now and chosen again later.
                Log.Info(Citizen.CitizenName + " can't get to " + Utils.GetPrefabName(thing.Root) + " on the site; trying again later");
                GiveUpOn(thing);
                EndThing();
            }
            return false;
        }

        private Vector3 BehindTree(Vector3 trunk)
        {
            // Trunk at x 0 with a fall towards +X puts the stand spot at x -2 on the ground.
            Vector3 spot = trunk - _fallDir * TreeStandOff;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return spot;
        }

        private void LandOnThing(SiteThing thing)
        {
            // A stale landing, on a thing no longer current or already gone, does nothing.
            if (!ReferenceEquals(thing, _thing) || thing.IsGone) return;
            _thingSwings++;
            switch (thing.Kind)
            {
                case ClearKind.Rock:
                    SiteClearer.HitRock(thing, _toolCopy, Citizen.Body);
                    return;
                case ClearKind.Tree:
                    // The first swing on a tree logs the planned fall and where the feller stands
                    // relative to it.
                    if (_thingSwings == 1 && _fallDir != Vector3.zero)
                    {
                        Vector3 fromTrunk = Citizen.transform.position - thing.Root.transform.position;
                        fromTrunk.y = 0f;
                        Log.Info($"{Citizen.CitizenName} fells {Utils.GetPrefabName(thing.Root)}: it is to fall towards ({_fallDir.x:0.0}, {_fallDir.z:0.0}); " +
                                 $"they stand {Vector3.Angle(fromTrunk, new Vector3(_fallDir.x, 0f, _fallDir.z)):0} degrees from that, {fromTrunk.magnitude:0.0} m from the trunk" +
                                 (_treeFromAnywhere ? " (from where they could get to: behind it was out of reach)" : ""));
                    }
                    // A tree is chopped with its planned fall direction. Logs and stumps get a
                    // zero direction.
                    SiteClearer.Chop(thing, _toolCopy, Citizen.Body, _fallDir);
                    return;
                case ClearKind.Log:
                case ClearKind.Stump:
                    SiteClearer.Chop(thing, _toolCopy, Citizen.Body, Vector3.zero);
                    return;
                default:
                    SiteClearer.ClearByHand(thing, Citizen.Body);
                    return;
            }
        }

        /// <summary>The old pieces still standing that the order takes down.</summary>
        private HashSet<GameObject> OldPiecesComingDown()
        {
            // Old pieces still to be taken down are passed to Chopper.PlanFall along with the
            // site's building.
            HashSet<GameObject> coming = new HashSet<GameObject>();
            BuildOrderRecord order = _site.Order;
            if (order == null || _takeAway.Count == 0) return coming;
            List<Piece> pieces = SitePieces();
            for (int i = 0; i < _takeAway.Count; i++)
            {
                if (order.TakenAway.Contains(i)) continue;
                Piece piece = PiecePlacer.FindStanding(_takeAway[i], pieces);
                if (piece != null) coming.Add(piece.gameObject);
            }
            return coming;
        }

        /// <summary>Holds an axe; a tree's fall is planned first, away from the buildings.</summary>
        private bool ReadyToChop(SiteThing thing)
        {
            // Without an axe of the right tier the thing is dropped.
            if (!HoldTool(ToolKind.Axe, thing.Tier))
            {
                EndThing();
                return false;
            }
            if (thing.Kind != ClearKind.Tree || _fallPlanned) return true;
            // The fall is planned starting from the direction out from the footprint's centre to
            // the trunk.
            Vector3? fall = Chopper.PlanFall(thing.Root, thing.Root.transform.position - CoreVectors.U(_siteFootprint.Centre),
                                             _site.Building.gameObject, OldPiecesComingDown());
            // A tree with no safe fall is given up on.
            if (!fall.HasValue)
            {
                Log.Info(Citizen.CitizenName + " can't fell " + Utils.GetPrefabName(thing.Root) + " without hitting a building; it stays in the way");
                GiveUpOn(thing);
                EndThing();
                return false;
            }
            _fallDir = fall.Value;
            _fallPlanned = true;
            return true;
        }

        private void GiveUpOn(SiteThing thing)
        {
            // The thing is left alone for 60 s and its give-up count goes up. At the limit,
            // outside the building, it is left for good.
            _badThings.Add(thing.Key, Time.time);
            _giveUps.Add(thing.Key);
            if (_giveUps.Left(thing.Key, InTheBuilding(thing)))
                Log.Info(Citizen.CitizenName + " leaves " + Utils.GetPrefabName(thing.Root) + " on the " + _site.Building.TypeId +
                         " site: given up on 3 times, and it isn't where the building goes; the building goes up without clearing it");
        }

        /// <summary>Whether a thing stands where the building goes, between its heights.</summary>
        private bool InTheBuilding(SiteThing thing)
        {
            // Only kinds that SiteGiveUps says hold the site can count as in the building. With no
            // footprint, every such thing counts.
            if (!SiteGiveUps.HoldsTheSite(thing.Kind)) return false;
            if (_siteFootprint == null) return true;
            // The footprint is shrunk by 0.5 m, so things only touching its edge do not count.
            Footprint inner = _siteFootprint.Grow(-0.5f);
            // With bounds, they must overlap the design heights and reach the inner footprint.
            // Without them, the thing's position must lie inside both.
            Bounds? bounds = thing.Area != null ? thing.Area.bounds : SolidBounds(thing.Root);
            if (bounds.HasValue)
                return bounds.Value.max.y >= _designBottom && bounds.Value.min.y <= _designTop &&
                       SiteScanner.Reaches(inner, bounds.Value);
            Vector3 at = thing.Position;
            return at.y >= _designBottom && at.y <= _designTop && inner.Contains(CoreVectors.V(at));
        }

        private Bounds? RockBox(SiteThing thing)
        {
            // An area collider's bounds come first. Otherwise only rocks get a box, which is
            // cached per root.
            if (thing.Area != null) return thing.Area.bounds;
            if (thing.Kind != ClearKind.Rock) return null;
            if (thing.Root != null && thing.Root == _rockBoxRoot) return _rockBoxOf;
            _rockBoxRoot = thing.Root;
            _rockBoxOf = SolidBounds(thing.Root);
            return _rockBoxOf;
        }

        private static Bounds? SolidBounds(GameObject root)
        {
            if (root == null) return null;
            Bounds? all = null;
            // The union of the enabled, non-trigger colliders, or null when there are none.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                if (all.HasValue)
                {
                    Bounds grown = all.Value;
                    grown.Encapsulate(collider.bounds);
                    all = grown;
                }
                else
                {
                    all = collider.bounds;
                }
            }
            return all;
        }

        /// <summary>Where to aim at a thing: a rock's side facing the site, a log's nearest point
        /// along it, else the thing itself.</summary>
        private Vector3 WorkPoint(SiteThing thing)
        {
            Vector3 me = Citizen.transform.position;
            Bounds? box = RockBox(thing);
            // For a boxed thing, the aim is the closest point on the box to a spot 1 m above
            // ground over the site centre, clamped to the box's height.
            if (box.HasValue)
            {
                Bounds bounds = box.Value;
                Vector3 centre = CoreVectors.U(_siteFootprint.Centre);
                float ground = ZoneSystem.instance.GetGroundHeight(centre);
                return bounds.ClosestPoint(new Vector3(centre.x, Mathf.Clamp(ground + 1f, bounds.min.y, bounds.max.y), centre.z));
            }
            // A log's aim is the point along its length nearest to them. Start at the origin, end
            // at (4,0,0) and standing at (1,0,3) give t 0.25, which is (1,0,0).
            if (thing.Kind == ClearKind.Log && ChopShape.TryGet(thing.Root, out Vector3 start, out Vector3 end, out float _))
            {
                Vector3 along = end - start;
                float t = along.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(me - start, along) / along.sqrMagnitude);
                return start + along * t;
            }
            return thing.Position;
        }

        /// <summary>A free spot to stand by a rock, stepping out from it toward the site, toward
        /// them, then each way.</summary>
        private Vector3 RockStand(Vector3 side)
        {
            Vector3 first = Vector3.zero;
            bool any = false;
            Vector3 me = Citizen.transform.position;
            // Directions tried in order: toward the site centre, toward them, then the four world
            // directions.
            foreach (Vector3 way in new[] { CoreVectors.U(_siteFootprint.Centre) - side, me - side, Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
            {
                Vector3 flat = new Vector3(way.x, 0f, way.z);
                if (flat.sqrMagnitude < 0.0001f) continue;
                Vector3 direction = flat.normalized;
                for (float step = RockStandStep; step <= RockStandFar; step += RockStandStep)
                {
                    Vector3 spot = side + direction * step;
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                    // The first spot tried is kept as a fallback, in case none is free.
                    if (!any)
                    {
                        first = spot;
                        any = true;
                    }
                    if (StandsFree(spot)) return spot;
                }
            }
            return any ? first : side;
        }

        /// <summary>A free spot beside the chest with no wall between it and the chest.</summary>
        internal static bool OpenSideOf(Transform chest, out Vector3 spot)
        {
            // Each side is tested 1.1 m out along the chest's forward, back, right and left.
            foreach (Vector3 way in new[] { chest.forward, -chest.forward, chest.right, -chest.right })
            {
                Vector3 direction = new Vector3(way.x, 0f, way.z).normalized;
                spot = chest.position + direction * ChestSide;
                if (!Walls.StructureBetween(spot, chest.position) && StandsFree(spot)) return true;
            }
            // With no open side, the spot is the chest itself and the result is false.
            spot = chest.position;
            return false;
        }

        private static bool StandsFree(Vector3 spot)
        {
            // The capsule runs from 0.5 to 1.6 m above the spot with radius 0.4 and ignores
            // triggers.
            if (s_standMask == 0)
                s_standMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
            return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * HandReach, 0.4f, s_standMask,
                                         QueryTriggerInteraction.Ignore);
        }

        private void EndThing()
        {
            // Forgets everything tied to the current thing, and zeroes the look timer so the next
            // scan runs at once.
            _standFor = null;
            _fromHere = null;
            _fallPlanned = false;
            _fallDir = Vector3.zero;
            _thing = null;
            _thingSwings = 0;
            _treeFromAnywhere = false;
            _lookTimer = 0f;
        }

        private static string ThingName(SiteThing thing)
        {
            string token = ThingToken(thing.Kind);
            // Trees get their kind added when TreeKinds knows it.
            if (thing.Kind != ClearKind.Tree || thing.Root == null) return token;
            string kind = TreeKinds.Token(TreeKinds.Of(Utils.GetPrefabName(thing.Root)));
            return kind.Length > 0 ? token + " (" + kind + ")" : token;
        }

        private static string ThingToken(ClearKind kind)
        {
            // Any kind not listed is named as a plant.
            switch (kind)
            {
                case ClearKind.Item: return "$vc_thing_item";
                case ClearKind.Tree: return "$vc_thing_tree";
                case ClearKind.Log: return "$vc_thing_log";
                case ClearKind.Stump: return "$vc_thing_stump";
                case ClearKind.Rock: return "$vc_thing_rock";
                case ClearKind.Leftover: return "$vc_thing_leftover";
                default: return "$vc_thing_plant";
            }
        }

        /// <summary>Takes what was picked up on the site to their hut; a full hut lets them keep it.</summary>
        private void DeliverHome(float dt)
        {
            // A busy store is tried again every RecheckSeconds. A full one lets them keep the
            // carry and move on.
            PutToolAway();
            Citizen.Status = "$vc_status_delivering";
            if (!Reach(_hut.transform)) return;
            Ai.Idle();
            _recheckTimer -= dt;
            if (_recheckTimer > 0f) return;
            _recheckTimer = RecheckSeconds;
            StorageModule.DepositResult result = _hut.Storage.TryDeposit(Citizen.Carry);
            if (result == StorageModule.DepositResult.Busy) return;
            Citizen.SaveCarry();
            if (result == StorageModule.DepositResult.StorageFull) _keepCarry = true;
        }

        private void ReportPrepNeeds(string needs)
        {
            // Only changes reach ReportNeeds.
            if (needs == _prepNeeds) return;
            _prepNeeds = needs;
            ReportNeeds(needs);
        }

        /// <summary>Digs and raises the site towards the order's ground level in a few passes,
        /// then smooths its edge.</summary>
        private bool ShapeGround(BuildOrderRecord order, float dt)
        {
            // Without a ground shaper or a ground level, shaping is skipped and the building goes
            // up on the ground as it is.
            if (!GroundShaper.Ready || float.IsNaN(order.Ground))
            {
                if (!_toldNoShaper)
                    Log.Warn(Citizen.CitizenName + ": the ground can't be shaped here; the " + _site.Building.TypeId + " is built on the ground as it is.");
                _toldNoShaper = true;
                return false;
            }
            Citizen.Status = "$vc_status_flattening";
            // Between passes they stand idle while the settle pause runs.
            if (_groundWait > 0f)
            {
                _groundWait -= dt;
                Ai.Idle();
                return true;
            }
            if (_smoothSpots == null)
            {
                if (_groundOps == null)
                {
                    // Each pass plans afresh from the current ground. On a site that starts flat,
                    // pass 1 is empty and no smoothing follows. Otherwise a pass with no work left
                    // after pass 1 moves on to smoothing. After three working passes the fourth
                    // plan is empty and is logged as the best they get.
                    _groundOps = _groundPass < MaxGroundPasses ? _site.GroundOps(order.Ground) : new List<GroundOp>();
                    _groundPass++;
                    if (_groundOps.Count > 0)
                    {
                        Log.Info($"{Citizen.CitizenName} flattens the {_site.Building.TypeId} site to {order.Ground:0.00} (pass {_groundPass}): " +
                                 $"{_groundOps.Count} spots, {_groundOps.Count(o => o.Dig)} to dig, {_groundOps.Count(o => o.Raise)} to raise " +
                                 $"({GroundPlan.Stone(_groundOps, GroundShaper.StonePerCubicMetre)} {GroundShaper.StoneItem})");
                    }
                    else
                    {
                        if (_groundPass > MaxGroundPasses)
                            Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " site is as flat as they get it");
                        _smoothSpots = _groundPass > 1 ? _site.SmoothSpots() : new List<Vec3>();
                    }
                }
                // Operations of the current pass are worked from the front.
                if (_groundOps.Count > 0) return WorkGround(_groundOps[0], dt);
                // A drained pass triggers a settle pause and then the next planning round.
                if (_smoothSpots == null)
                {
                    _groundOps = null;
                    _groundWait = GroundSettleSeconds;
                    return true;
                }
            }
            // Edge spots are smoothed one at a time. When none remain, shaping is done.
            if (_smoothSpots.Count > 0) return SmoothEdge(order, _smoothSpots[0], dt);
            PutToolAway();
            return false;
        }

        private bool WorkGround(GroundOp op, float dt)
        {
            // Raising takes stone. When not enough is carried, stone is fetched for all remaining
            // raise operations.
            int stone = op.Raise ? GroundPlan.Stone(new[] { op }, GroundShaper.StonePerCubicMetre) : 0;
            if (stone > 0 && Citizen.Carry.Count(GroundShaper.StoneItem) < stone)
            {
                PutToolAway();
                Fetch(GroundNeeds, dt);
                return true;
            }
            _fetch = null;
            // Any ground work needs a hoe in the stores. A deep dig is done with a pickaxe of tier
            // 0.
            if (!HasTool(ToolKind.Hoe) || !HoldTool(op.DeepDig ? ToolKind.Pickaxe : ToolKind.Hoe, 0)) return true;
            Vector3 at = CoreVectors.U(op.Position);
            if (!ReachFromSpot(at, out bool unreachable))
            {
                if (unreachable)
                {
                    Log.Info($"{Citizen.CitizenName} can't get near the ground at {at}; it stays as it is");
                    // Ground they cannot reach is dropped from the pass.
                    _groundOps.RemoveAt(0);
                }
                return true;
            }
            // Digging pauses SecondsPerPiece between swings, not scaled by skill.
            SwingWhenReady(at, ColonyConfig.SecondsPerPiece.Value, dt, () =>
            {
                // The landing does nothing unless this operation is still first in the current
                // pass.
                if (_groundOps == null || _groundOps.Count == 0 || !ReferenceEquals(_groundOps[0], op)) return;
                GroundShaper.Level(at);
                Progress();
                if (stone > 0)
                {
                    // Stone is used up only when the ground work lands.
                    Citizen.Carry.Remove(GroundShaper.StoneItem, stone);
                    Citizen.SaveCarry();
                }
                _groundOps.RemoveAt(0);
            });
            return true;
        }

        /// <summary>
        /// One needs entry for each raise operation, with its stone.
        /// </summary>
        private List<IReadOnlyDictionary<string, int>> GroundNeeds() =>
            _groundOps.Where(o => o.Raise)
                      .Select(o => (IReadOnlyDictionary<string, int>)new Dictionary<string, int>
                      {
                          { GroundShaper.StoneItem, GroundPlan.Stone(new[] { o }, GroundShaper.StonePerCubicMetre) }
                      })
                      .ToList();

        private bool SmoothEdge(BuildOrderRecord order, Vec3 spot, float dt)
        {
            if (!HoldTool(ToolKind.Hoe, 0)) return true;
            // They aim midway between the ground there and the target level. Ground 12 and target
            // 10 give 11.
            Vector3 at = new Vector3(spot.X, (SiteSurvey.GroundAt(spot.X, spot.Z) + order.Ground) / 2f, spot.Z);
            if (!ReachFromSpot(at, out bool unreachable))
            {
                if (unreachable) _smoothSpots.RemoveAt(0);
                return true;
            }
            SwingWhenReady(at, ClearSwingSeconds, dt, () =>
            {
                // The landing does nothing unless this spot is still first.
                if (_smoothSpots == null || _smoothSpots.Count == 0 || !_smoothSpots[0].Equals(spot)) return;
                GroundShaper.Smooth(at);
                Progress();
                _smoothSpots.RemoveAt(0);
            });
            return true;
        }

        // ---- Tools ----

        private int Level => _hut != null ? _hut.Level : 1;

        /// <summary>
        /// HutLevels gives the highest tool tier this hut level allows for the kind.
        /// </summary>
        private int ToolCap(ToolKind kind) => HutLevels.ToolTierCap(kind, Level);

        private string NeedText(ToolNeed need, ToolKind kind, int tier, int needsLevel, string thing = null)
        {
            // A need for a higher hut level names that level. A hut-level need with no level names
            // the tool. Anything else names the tool up to the tier cap.
            if (need == ToolNeed.HutLevel && needsLevel > 0)
                return $"$vc_builder_hut_level {needsLevel}" + (thing != null ? " $vc_for " + thing : "") + " $vc_or_clear_yourself";
            if (need == ToolNeed.HutLevel)
                return BuilderTools.Describe(kind, tier) + " $vc_or_clear_yourself";
            return BuilderTools.Describe(kind, tier, ToolCap(kind));
        }

        private bool HasTool(ToolKind kind)
        {
            // A held copy of the kind counts as having one. Otherwise the stores are searched at
            // most every 5 s and the answer is cached.
            if (_toolCopy != null && _toolKind == kind) return true;
            if (_hasToolCheck.Ready(Time.time))
            {
                _hasToolCheck.Start(Time.time);
                _hasTool = BuilderTools.FindIn(ColonyStores(), kind, 0, ToolCap(kind)) != null;
            }
            // While no tool is found, every call says what is needed and waits on the player.
            if (!_hasTool) SayNeeds(BuilderTools.Describe(kind, 0, ToolCap(kind)));
            return _hasTool;
        }

        /// <summary>Holds a copy of the colony's best fitting tool of that kind; the tool itself
        /// stays in the chest.</summary>
        private bool HoldTool(ToolKind kind, int tier)
        {
            // A held copy of this kind and at least this tier is kept until the recheck is due.
            if (_toolCopy != null && _toolKind == kind && _toolTier >= tier && !_toolCheck.Ready(Time.time)) return true;
            _toolCheck.Start(Time.time);
            // ToolChoice picks the best allowed tool from the stores, or says what is missing.
            ToolNeed need = ToolChoice.ForLevel(BuilderTools.AtHand(ColonyStores()), kind, tier, Level, out ToolInfo tool, out int needsLevel);
            if (need != ToolNeed.None)
            {
                PutToolAway();
                SayNeeds(NeedText(need, kind, tier, needsLevel));
                return false;
            }
            ReportPrepNeeds("");
            // A new copy is made only when none is held or the best tool has changed. The old copy
            // is removed first.
            if (_toolCopy == null || tool.Prefab != _toolPrefab)
            {
                PutToolAway();
                GameObject prefab = ObjectDB.instance.GetItemPrefab(tool.Prefab);
                Inventory inventory = Citizen.Body.GetInventory();
                if (prefab == null || !inventory.AddItem(prefab, 1)) return false;
                // The copy is taken as the last matching item in the inventory, which is the one
                // just added.
                _toolCopy = inventory.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == tool.Prefab);
                if (_toolCopy == null) return false;
                _toolPrefab = tool.Prefab;
                _toolKind = kind;
                _toolTier = tool.Tier;
                Log.Info(Citizen.CitizenName + " works with a copy of the colony's " + tool.Prefab + " (it stays in the chest)");
            }
            // EnsureTool puts the copy in hand.
            EnsureTool();
            return true;
        }

        private void SayNeeds(string needs)
        {
            // Counts as waiting on the player, shows and reports the need, tells the player and
            // stands idle.
            WaitOnPlayer();
            Citizen.Status = "$vc_status_needs " + needs;
            ReportPrepNeeds(needs);
            Tell(needs);
            Ai.Idle();
        }

        private void PutToolAway()
        {
            if (_toolCopy == null) return;
            Humanoid body = Citizen.Body;
            // The copy is unequipped and removed from the inventory, so it does not stay with the
            // citizen.
            if (body.IsItemEquiped(_toolCopy)) body.UnequipItem(_toolCopy, false);
            body.GetInventory().RemoveItem(_toolCopy);
            _toolCopy = null;
            _toolPrefab = "";
        }

        private void ResetPrep()
        {
            // Called from LeaveSite. Clears the state of clearing and shaping, with the tool copy.
            EndThing();
            _things.Clear();
            _siteBlockers.Clear();
            _lookTimer = 0f;
            _prepWaiting = false;
            _prepLevel = 0;
            _prepBlocked = false;
            _prepNeeds = "";
            _groundOps = null;
            _smoothSpots = null;
            _groundPass = 0;
            _groundWait = 0f;
            _keepCarry = false;
            _asked = BuildState.Waiting;
            _askAgain.Clear();
            _toolCheck.Clear();
            _hasToolCheck.Clear();
            PutToolAway();
        }

        /// <summary>
        /// The record kept for each placed piece under watch. GameSupport stays NaN until
        /// WatchPlaced measures it a second after placing.
        /// </summary>
        private struct Watched
        {
            public int Index;
            public GameObject Piece;
            public float Until;
            public float Support;
            public float PlacedAt;
            public float GameSupport;
        }
    }
}
