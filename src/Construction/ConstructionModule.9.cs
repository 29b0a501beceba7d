using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// A colony building's construction: the blueprint it's built by, its progress (a
    /// <see cref="BuildOrderRecord"/> on its ZDO), and the RPCs the colony's builders
    /// use. Every <c>Request*</c> asks the hut's owner and is the only way to
    /// change what the builders are told.
    /// </summary>
    public class ConstructionModule : MonoBehaviour
    {
        public const string OrderKey = "vc_order";
        public const string PlanKey = "vc_plan";
        /// <summary>
        /// The pieces an upgrade still takes away, packed the same way as the plan.
        /// Separate from it so the plan stays what the hut finishes as.
        /// </summary>
        public const string TakeAwayKey = "vc_takeaway";
        // What an upgrade started over, kept so it can be undone.
        private const string PrevPlanKey = "vc_plan_prev";
        private const string PrevOrderKey = "vc_order_prev";
        private const string EarthKey = "vc_earth_level";
        private const string CampLevelKey = "vc_camp_level";
        private const string CampWaitKey = "vc_camp_waits";
        private const string ClosingKey = "vc_store_closing";

        // What a builder tells the hut about one piece.
        public const int PieceDone = 0;
        public const int PieceFailed = 1;
        public const int PieceGone = 2;
        /// <summary>Left out because it would be underground here. Never a failure, so no count runs.</summary>
        public const int PieceUnderground = 3;

        private const string RpcClaim = "vc_OrderClaim";
        private const string RpcRelease = "vc_OrderRelease";
        private const string RpcPiece = "vc_OrderPiece";
        private const string RpcNeeds = "vc_OrderNeeds";
        private const string RpcBlocked = "vc_OrderBlocked";
        private const string RpcCreate = "vc_OrderCreate";
        private const string RpcMarkBuilt = "vc_OrderMarkBuilt";
        private const string RpcState = "vc_OrderState";
        private const string RpcUpgrade = "vc_OrderUpgrade";
        private const string RpcUpgradeNow = "vc_OrderUpgradeNow";
        private const string RpcCancelUpgrade = "vc_OrderCancelUpgrade";
        private const string RpcTakeDown = "vc_OrderTakeDown";
        private const string RpcCancelTakeDown = "vc_OrderCancelTakeDown";
        private const string RpcTaken = "vc_OrderTaken";
        private const string RpcFirst = "vc_OrderFirst";
        private const string RpcPause = "vc_OrderPause";
        private const string RpcLeaveAsIs = "vc_OrderLeaveAsIs";
        private const string RpcRemoved = "vc_OrderPieceRemoved";
        private const string RpcStartCamp = "vc_CampStart";
        private const string RpcCreative = "vc_Creative";
        private const string RpcPrepareNow = "vc_PrepareNow";
        private const float CampCheckSeconds = 15f;

        // A chat line back to the one who asked, from the hut's owner's computer.
        private const string RpcMessage = "vc_ConstructionMessage";

        private const float FinishStepSeconds = 0.25f;
        private const float ChestWaitSeconds = 5f;
        private const int EarthPerFrame = 4;
        private const float BuildRange = 40f;
        private const float SmoothStep = 3f;

        private static readonly List<ConstructionModule> s_all = new List<ConstructionModule>();

        /// <summary>The huts being built, to find one by hand.</summary>
        public static IReadOnlyList<ConstructionModule> All => s_all;

        /// <summary>A colony's open construction jobs, in the order a builder takes them.</summary>
        public static List<ConstructionModule> OpenOrders(string colonyId)
        {
            Dictionary<string, ConstructionModule> byId = new Dictionary<string, ConstructionModule>();
            List<WorkOrderRow> rows = new List<WorkOrderRow>();
            foreach (ConstructionModule site in s_all)
            {
                BuildOrderRecord o = site != null && site.IsValid && site.Building != null && site.Building.ColonyId == colonyId
                    ? site.Order : null;
                if (o != null && o.State != BuildState.Done && !byId.ContainsKey(site.Building.Id))
                {
                    byId[site.Building.Id] = site;
                    rows.Add(new WorkOrderRow {
                        BuildingId = site.Building.Id, First = o.First, Paused = o.Paused,
                        Created = o.Created, Later = site.IsCamp,
                    });
                }
            }
            return WorkOrderList.Sorted(rows).Select(r => byId[r.BuildingId]).ToList();
        }

        /// <summary>
        /// The construction this builder is owed this round: an order already on this
        /// builder's lap, else the colony's first unpaused open one. A Remove order
        /// belongs to no round.
        /// </summary>
        public static ConstructionModule CurrentFor(ColonyBuilding builderHut, string builderId)
        {
            if (builderHut == null)
            {
                return null;
            }
            List<ConstructionModule> open = OpenOrders(builderHut.ColonyId);
            open = open.Where(s => s.Order.Kind != OrderKind.Remove).ToList();
            return open.FirstOrDefault(s => builderId.Length > 0 && s.Order.Builder == builderId)
                ?? open.FirstOrDefault(s => !s.Order.Paused);
        }

        public ColonyBuilding Building => _building;

        private ColonyBuilding _building;
        private ZNetView _nview;

        /// <summary>The blueprint the piece matching was indexed from, cached.</summary>
        private List<PlannedPiece> _planIndexed;

        private readonly ContentCache<List<PlannedPiece>> _planCache = new ContentCache<List<PlannedPiece>>();
        private readonly ContentCache<List<PlannedPiece>> _takeAwayCache = new ContentCache<List<PlannedPiece>>();
        private readonly TextCache<BuildOrderRecord> _orderCache = new TextCache<BuildOrderRecord>(BuildOrderRecord.Decode);
        private readonly Dictionary<string, List<Vector3>> _planByPrefab = new Dictionary<string, List<Vector3>>();

        private static readonly List<PlannedPiece> s_noPlan = new List<PlannedPiece>();
        private static readonly Dictionary<string, bool> s_isPlant = new Dictionary<string, bool>();

        private IReadOnlyList<PlannedPiece> _footprintPlan;
        private IReadOnlyList<PlannedPiece> _landingsPlan;
        private Footprint _siteFootprint;
        private List<Footprint> _landings = new List<Footprint>();

        // The camp level last refused, and when, so it isn't looked at again at once.
        private int _campRedFor;
        private double _campRedAt = double.NegativeInfinity;

        private IReadOnlyList<PlannedPiece> _roomPlan;
        private Footprint _roomFootprint;

        /// <summary>True while the ZNetView is there and valid.</summary>
        public bool IsValid => _nview != null && _nview.IsValid();

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            if (!IsValid)
            {
                return;
            }
            _nview.Register<string>(RpcClaim, OnClaim);
            _nview.Register<string>(RpcMessage, OnMessage);
            _nview.Register<string>(RpcRelease, OnRelease);
            _nview.Register<int, int>(RpcPiece, OnPiece);
            _nview.Register<string>(RpcNeeds, OnNeeds);
            _nview.Register<string>(RpcBlocked, OnBlocked);
            _nview.Register(RpcCreate, OnCreate);
            _nview.Register<bool>(RpcMarkBuilt, OnMarkBuilt);
            _nview.Register<int>(RpcState, OnState);
            _nview.Register<int>(RpcUpgrade, OnUpgrade);
            _nview.Register(RpcUpgradeNow, OnUpgradeNow);
            _nview.Register(RpcCancelUpgrade, OnCancelUpgrade);
            _nview.Register(RpcTakeDown, OnTakeDown);
            _nview.Register(RpcCancelTakeDown, OnCancelTakeDown);
            _nview.Register<int>(RpcTaken, OnTaken);
            _nview.Register(RpcFirst, OnFirst);
            _nview.Register<bool>(RpcPause, OnPause);
            _nview.Register(RpcLeaveAsIs, OnLeaveAsIs);
            _nview.Register<int>(RpcRemoved, OnRemoved);
            _nview.Register(RpcStartCamp, OnStartCamp);
            _nview.Register<int>(RpcCreative, OnCreative);
            _nview.Register(RpcPrepareNow, OnPrepareNow);
            s_all.Add(this);
            if (_building != null && _building.IsTownHall)
            {
                InvokeRepeating(nameof(CampTick), UnityEngine.Random.Range(5f, 20f), CampCheckSeconds);
            }
            InvokeRepeating(nameof(RepairCheck), UnityEngine.Random.Range(20f, 80f), 60f);
        }

        private void Start()
        {
            if (IsValid && _nview.IsOwner() && _building.PlacedThisSession && Order == null)
            {
                int placedLevel = CreativePlacing.TakeFor(_building);
                if (IsCamp)
                {
                    StartCoroutine(StartCampOnceFounded());
                    if (placedLevel > 0)
                    {
                        StartCoroutine(CreativeHallOnceFounded(placedLevel));
                    }
                    return;
                }
                CreateOrder();
                if (placedLevel > 0)
                {
                    StartCoroutine(CreativeBuildOnceJoined(placedLevel));
                    return;
                }
                StartCoroutine(BuilderTipOnceJoined());
            }
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        /// <summary>A hut placed as already built: once it belongs to a colony, it goes up to the asked level at once.</summary>
        private System.Collections.IEnumerator CreativeBuildOnceJoined(int level)
        {
            for (float waited = 0; IsValid && string.IsNullOrEmpty(_building.ColonyId)
                && waited < CampCheckSeconds; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || string.IsNullOrEmpty(_building.ColonyId))
            {
                yield break;
            }
            if (!Creative.OwnerAccepts(_building, ZNet.GetUID()))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: placed built at level {level}: refused (not creative here)");
                yield break;
            }
            int cap = CreativeRules.MaxPlacedLevel(false, HallRules.PerksOf(_building.ColonyId).HutCap);
            yield return BuildToLevelAtOnce(Mathf.Min(level, cap));
            if (IsValid)
            {
                ShowPlacedTips(true);
            }
        }

        /// <summary>A Town Hall placed as already built: once founded, it is set to the asked level and raised.</summary>
        private System.Collections.IEnumerator CreativeHallOnceFounded(int level)
        {
            TownHallModule hall = GetComponent<TownHallModule>();
            float waited = 0f;
            while (IsValid && hall != null && !hall.Founded && waited < 30f)
            {
                yield return new WaitForSeconds(1f);
                waited++;
            }
            if (!IsValid || hall == null || !hall.Founded)
            {
                yield break;
            }
            if (!Creative.OwnerAccepts(_building, ZNet.GetUID()))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: placed at level {level}: refused (not creative here)");
                yield break;
            }
            hall.RequestCreative(HallCreativeAction.SetLevel, level);
            waited = 0f;
            while (IsValid && _building.Level < level && waited < 10f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            yield return BuildToLevelAtOnce(level);
        }

        private System.Collections.IEnumerator BuilderTipOnceJoined()
        {
            for (float waited = 0; IsValid && string.IsNullOrEmpty(_building.ColonyId)
                && waited < CampCheckSeconds; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || string.IsNullOrEmpty(_building.ColonyId))
            {
                yield break;
            }
            ShowPlacedTips(false);
        }

        private void ShowPlacedTips(bool placedBuilt)
        {
            PlacedTips tips = TipRules.TipsForPlaced(_building.TypeId == "builder_hut", _building.IsStorehouse,
                HasBuilderHut(), placedBuilt);
            if ((tips & PlacedTips.Builder) != 0)
            {
                Gui.HuginTips.ShowNear(transform.position, "vc_tip_builder");
            }
            if ((tips & PlacedTips.Storehouse) != 0)
            {
                Gui.HuginTips.ShowNear(transform.position, "vc_tip_storehouse");
            }
        }

        /// <summary>The hut's build order, or null when it has none.</summary>
        public BuildOrderRecord Order => IsValid ? _orderCache.Get(_nview.GetZDO().GetString(OrderKey, "")) : null;

        /// <summary>
        /// The building's footprint from its blueprint, cached with the plan.
        /// Null without a plan.
        /// </summary>
        public Footprint SiteFootprint
        {
            get
            {
                IReadOnlyList<PlannedPiece> plan = Plan;
                if (plan.Count == 0)
                    return null;
                if (!ReferenceEquals(plan, _footprintPlan))
                {
                    _footprintPlan = plan;
                    _siteFootprint = SiteSurvey.SiteFootprint(plan, transform.position, transform.rotation);
                }
                return _siteFootprint;
            }
        }

        /// <summary>The colony's owner (0 when not yet known).</summary>
        public long ColonyOwner()
        {
            return ColonyPermissions.OwnerOf(_building);
        }

        private bool _finishingNow;

        /// <summary>
        /// Whether this hut is being put up at once right now: a finish, an
        /// upgrade at once, or a site being prepared.
        /// </summary>
        public bool GoingUpNow => _finishingNow || _upgradingAtOnce || _preparingNow;
        private bool _preparingNow;
        private bool _upgradingAtOnce;
        private int _upgradesWaiting;
        /// <summary>Tests: a creative action refused because the hut was busy.</summary>
        internal static int BusyRefusalsForTest;
        /// <summary>Tests: a take-down asked with the store's chests still holding things.</summary>
        internal static int StoreFullRefusalsForTest;

        private bool _finishing;
        private HashSet<ZDOID> _dropsBefore;

        /// <summary>True once every piece of the order is in (or the hut has no blueprint to build).</summary>
        public bool IsBuilt
        {
            get
            {
                BuildOrderRecord order = Order;
                return order == null || order.State == BuildState.Done || order.Kind == OrderKind.Repair
                    || order.Kind == OrderKind.Remove || Plan.Count == 0;
            }
        }

        /// <summary>True while the hut's on-site order is an unfinished repair.</summary>
        public bool IsRepairing
        {
            get
            {
                BuildOrderRecord order = Order;
                return order != null && order.Kind == OrderKind.Repair && order.State != BuildState.Done;
            }
        }

        /// <summary>The blueprint the work orders are cut from.</summary>
        public IReadOnlyList<PlannedPiece> Plan
        {
            get
            {
                byte[] packed = _nview != null && _nview.IsValid()
                    ? _nview.GetZDO().GetByteArray(PlanKey, null)
                    : null;
                return packed == null || packed.Length == 0
                    ? s_noPlan
                    : _planCache.Get(packed, b => PlanCodec.Decode(PlanStore.Unpack(b)));
            }
        }

        /// <summary>What an upgrade or take-down takes away: its own key, so the plan stays the finished thing.</summary>
        public IReadOnlyList<PlannedPiece> TakeAwayPlan
        {
            get
            {
                byte[] packed = _nview != null && _nview.IsValid()
                    ? _nview.GetZDO().GetByteArray(TakeAwayKey, null)
                    : null;
                return packed == null || packed.Length == 0
                    ? s_noPlan
                    : _takeAwayCache.Get(packed, b => PlanCodec.Decode(PlanStore.Unpack(b)));
            }
        }

        /// <summary>True while the hut is being taken down: an order to remove its own pieces.</summary>
        public bool IsTakingDown
        {
            get
            {
                BuildOrderRecord order = Order;
                return order != null && order.Kind == OrderKind.Remove && order.State != BuildState.Done;
            }
        }

        /// <summary>
        /// True when this hut may be taken down now: allowed by the rules and with
        /// its store's chests empty.
        /// </summary>
        public bool MayTakeDown => MayTakeDownOnceEmpty && StoreEmpty;

        /// <summary>True when the rules allow taking this hut down, its chests aside.</summary>
        public bool MayTakeDownOnceEmpty
        {
            get
            {
                BuildOrderRecord order = Order;
                return _building != null && TakeDownRules.MayTakeDown(_building.IsTownHall,
                    order != null, order != null && order.State == BuildState.Done, true);
            }
        }

        /// <summary>A store that is being emptied to go: its chests are only pulled from now.</summary>
        public bool IsClosingStore => IsValid && _nview.GetZDO().GetBool(ClosingKey, false);

        /// <summary>What a store whose chests hold things may do about being taken down.</summary>
        public StoreTakeDown StoreChoice()
        {
            if (StoreEmpty)
            {
                return StoreTakeDown.Now;
            }
            WorkerModule workers = _building.GetComponent<WorkerModule>();
            bool anyAtAll = workers != null && workers.Workers(out List<Citizen> someone, out List<RosterEntry> sent)
                && someone.Count + sent.Count > 0;
            bool nothingWithCouriers = _building.Storehouse.Chests.SelectMany(c => c.Contents().Keys)
                .All(i => !StorageModule.Carried(i));
            return TakeDownRules.ForStore(false, anyAtAll, nothingWithCouriers);
        }

        /// <summary>True when this site's chests are all empty (also when it has no store).</summary>
        public bool StoreEmpty => _building == null
            || _building.Storehouse == null
            || _building.Storehouse.Chests.All(c => c.Contents().Count == 0);

        /// <summary>What is in the chests: the biggest few piles, with the name the game gives an item.</summary>
        public string StoreHolds()
        {
            if (_building == null || _building.Storehouse == null)
            {
                return "";
            }
            Dictionary<string, int> held = new Dictionary<string, int>();
            foreach (StorageModule chest in _building.Storehouse.Chests)
            {
                foreach (KeyValuePair<string, int> pile in chest.Contents())
                {
                    held[pile.Key] = (held.TryGetValue(pile.Key, out int n) ? n : 0) + pile.Value;
                }
            }
            List<StockLine> lines = ColonyStock.Totals(new[] { new ChestCount("", held) });
            Dictionary<string, int> top = new Dictionary<string, int>();
            foreach (StockLine line in lines.Take(3))
            {
                top[line.Item] = line.Total;
            }
            return PiecePlacer.DescribeItems(top) + (lines.Count > 3 ? "…" : "");
        }

        /// <summary>True while the hut's on-site order is an upgrade (the hut stands, its improvements rise over it).</summary>
        public bool IsUpgrading
        {
            get
            {
                BuildOrderRecord order = Order;
                return order != null && order.Kind == OrderKind.Upgrade && order.State != BuildState.Done;
            }
        }

        /// <summary>True while an upgrade has changed nothing yet and may be put back.</summary>
        public bool CanCancelUpgrade
        {
            get
            {
                BuildOrderRecord order = Order;
                return IsUpgrading && !order.Changed;
            }
        }

        /// <summary>The Town Hall (a camp) levels by its own route.</summary>
        public bool IsCamp => _building != null && _building.IsTownHall;

        /// <summary>The camp's level.</summary>
        public int CampLevel => IsValid ? _nview.GetZDO().GetInt(CampLevelKey, 0) : 0;

        /// <summary>What the camp's next step is waiting on, stored, or empty.</summary>
        public string CampWaits => IsValid ? _nview.GetZDO().GetString(CampWaitKey, "") : "";

        /// <summary>The level the blueprints are read at: the camp's for a camp, else the hut's.</summary>
        private int DesignLevel => IsCamp ? CampLevel : _building.Level;

        /// <summary>True when a blueprint exists for this camp level.</summary>
        public bool HasCampDesign(int level)
        {
            return IsCamp && BlueprintLibrary.For(_building.Type, level, out _) != null;
        }

        private void SetCampLevel(int level)
        {
            _nview.GetZDO().Set(CampLevelKey, level);
            _nview.GetZDO().Set(CampWaitKey, "");
            Log.Info($"{_building.TypeId} {_building.Id}: its camp is now level {level}");
        }

        private System.Collections.IEnumerator StartCampOnceFounded()
        {
            for (float waited = 0; IsValid && string.IsNullOrEmpty(_building.ColonyId)
                && waited < CampCheckSeconds; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || !_nview.IsOwner() || string.IsNullOrEmpty(_building.ColonyId))
            {
                yield break;
            }
            if (!TryStartCamp(out string why) && why.Length > 0)
            {
                Log.Info(_building.TypeId + " " + _building.Id + ": no camp yet (" + ShowWait(why) + ")");
            }
        }

        /// <summary>
        /// Begins the camp's first level when its blueprint exists and its site
        /// is not red; why not is stored as the camp's wait. Owner's computer only.
        /// </summary>
        private bool TryStartCamp(out string why)
        {
            why = "";
            if (!IsCamp || Order != null)
            {
                return false;
            }
            BlueprintFile file = BlueprintLibrary.For(_building.Type, 1, out string problem);
            if (file == null || !BlueprintPlan.TryPlace(file, _building.Type.PrefabName,
                    CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation),
                    out List<PlannedPiece> plan, out problem))
            {
                return false; // the camp design may not be ready this early: a later tick tries again
            }
            SiteVerdict ready = SiteCheck.Judge(SiteSurvey.Look(plan, transform.position, transform.rotation, this, null,
                    MatchesPlan, GroundShaper.StonePerCubicMetre, new List<SiteThing>(), new List<Piece>(), false, null),
                ColonyBuilderLevel(_building.ColonyId), null);
            if (ready.Colour == SiteColour.Red)
            {
                why = CampWait.Store(SiteText.RedToken(ready.Red), 0);
                _nview.GetZDO().Set(CampWaitKey, why);
                return false;
            }
            CreateOrder();
            _nview.GetZDO().Set(CampWaitKey, "");
            return Order != null;
        }

        private void OnStartCamp(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !IsCamp || !Allowed(sender))
            {
                return;
            }
            if (Order != null)
            {
                return; // already started (or finished): asking again changes nothing
            }
            if (TryStartCamp(out string why))
            {
                Tell(sender, "$vc_camp_started");
                return;
            }
            Tell(sender, why.Length > 0 ? why : "$vc_camp_no_design");
        }

        /// <summary>
        /// The camp checks again soon rather than at its next tick, forgetting
        /// when it last refused.
        /// </summary>
        public void CampSoon()
        {
            if (!IsCamp || !IsValid || !_nview.IsOwner())
            {
                return;
            }
            _campRedAt = double.NegativeInfinity;
            Invoke(nameof(CampTick), 2f);
        }

        /// <summary>
        /// The camp's tick, owner's computer: when the colony's builder allows it,
        /// the camp's next level is started on its own; what it waits for is stored.
        /// </summary>
        private void CampTick()
        {
            if (!IsCamp || !IsValid || !_nview.IsOwner())
            {
                return;
            }
            BuildOrderRecord order = Order;
            if (order == null)
            {
                return; // no camp standing yet: RequestStartCamp does the founding
            }
            bool building = order.State != BuildState.Done;
            int best = HighestBuilderHutLevel(_building.ColonyId);
            int want = CampRules.NextLevel(_building.Level, CampLevel, building, best);
            if (want == 0)
            {
                string stop = CampRules.WaitsForBuilder(_building.Level, CampLevel, building, best)
                    ? CampWait.Store("$vc_camp_needs_builder", CampLevel + 1) : "";
                if (stop != CampWaits)
                {
                    _nview.GetZDO().Set(CampWaitKey, stop);
                }
                return;
            }
            if (want == _campRedFor && !CampRules.LookAgain(_campRedAt, Time.time))
            {
                return; // still refused as of moments ago
            }
            UpgradePreview preview = PreviewUpgrade();
            string wait = preview == null ? "$vc_camp_no_design"
                : preview.Site.Colour == SiteColour.Red ? CampWait.Store(SiteText.RedToken(preview.Site.Red), 0)
                : "";
            if (wait.Length > 0)
            {
                if (wait != CampWaits)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: its camp's level {want} waits ({ShowWait(wait)})");
                }
                _nview.GetZDO().Set(CampWaitKey, wait);
                _campRedAt = Time.time;
                _campRedFor = want;
                return;
            }
            _campRedFor = 0;
            if (CreateUpgrade(want))
            {
                _nview.GetZDO().Set(CampWaitKey, "");
            }
        }

        /// <summary>
        /// What the camp line says for the label: null with no design for a camp
        /// without an order.
        /// </summary>
        public string CampLine()
        {
            BuildOrderRecord order = Order;
            if (order == null)
            {
                if (!HasCampDesign(1))
                {
                    return null;
                }
                string comes = CampWaits;
                return L("$vc_camp_none") + (comes.Length > 0 ? " " + string.Format(L("$vc_camp_waits"), ShowWait(comes)) : "");
            }
            if (order.State != BuildState.Done)
            {
                string what = order.Kind == OrderKind.Upgrade
                    ? string.Format(L("$vc_camp_growing"), order.TargetLevel, order.DoneCount, order.Total)
                    : order.Kind == OrderKind.Repair
                        ? L("$vc_camp_mending")
                        : string.Format(L("$vc_camp_building"), order.DoneCount, order.Total);
                string who = order.HasLiveClaim(Now()) ? string.Format(L("$vc_builder_is"), NameOf(order.Builder))
                    : L(HasBuilderHut() ? "$vc_waiting_for_builder" : "$vc_needs_builder");
                return what + " " + who;
            }
            string level = string.Format(L("$vc_camp_level"), CampLevel);
            string waits = CampWaits;
            return waits.Length > 0 && CampLevel < TownHallLevels.Clamp(_building.Level)
                ? level + " " + string.Format(L("$vc_camp_waits"), ShowWait(waits))
                : level;
        }

        /// <summary>
        /// A wait as its words: a stored token, or a token plus its number
        /// (<see cref="CampWait"/>).
        /// </summary>
        private static string ShowWait(string stored)
        {
            if (!CampWait.Read(stored, out string token, out int count))
            {
                return L(token);
            }
            return string.Format(L(token), count);
        }

        /// <summary>True for a camp with no order at all whose first level's blueprint exists.</summary>
        public bool MayStartCamp => IsCamp && Order == null && HasCampDesign(1);

        /// <summary>Whether this hut may be upgraded now.</summary>
        public UpgradeLock UpgradeCheck() => UpgradeCheck(false);

        /// <summary>
        /// Why this hut may not be upgraded now, if it may not; with
        /// <paramref name="ignoreBuilderHut"/> the colony's builder's hut level is not asked.
        /// </summary>
        public UpgradeLock UpgradeCheck(bool ignoreBuilderHut)
        {
            if (Order == null)
            {
                return UpgradeLock.NotFinished;
            }
            bool underItself = _building.TypeId == "builder_hut";
            return HutLevels.CanUpgrade(_building.Level, IsBuilt && !IsRepairing, IsUpgrading,
                ignoreBuilderHut ? 5 : HighestBuilderHutLevel(_building.ColonyId), underItself,
                IsTakingDown || IsClosingStore, HallRules.PerksOf(_building.ColonyId).HutCap);
        }

        /// <summary>The highest builder's hut level in a colony (0 with none).</summary>
        public static int HighestBuilderHutLevel(string colonyId)
        {
            return Enumerable.Select(Enumerable.Where(ColonyBuilding.All, b => b != null && b.IsValid
                && b.TypeId == "builder_hut" && !string.IsNullOrEmpty(colonyId) && b.ColonyId == colonyId), b => b.Level)
                .DefaultIfEmpty(0).Max();
        }

        /// <summary>The highest builder's hut level in a colony, by whether each hut has a worker.</summary>
        public static int HighestStaffedBuilderHutLevel(string colonyId)
        {
            return OrderPatience.BestStaffedLevel(Enumerable.Select(
                Enumerable.Where(ColonyBuilding.All, b => b != null && b.IsValid
                    && b.TypeId == "builder_hut" && !string.IsNullOrEmpty(colonyId)
                    && b.ColonyId == colonyId),
                b => new KeyValuePair<int, bool>(b.Level, HasWorker(b))));
        }

        private static bool HasWorker(ColonyBuilding hut)
        {
            WorkerModule w = hut.GetComponent<WorkerModule>();
            if (w == null)
            {
                return false;
            }
            WorkerModule.WorkerState state = w.FindWorker(out _, out _);
            return state == WorkerModule.WorkerState.Loaded || state == WorkerModule.WorkerState.Elsewhere;
        }

        /// <summary>The level a colony's raisings are built by: its highest builder's hut's, at least 1.</summary>
        public static int ColonyBuilderLevel(string colonyId)
        {
            return Math.Max(1, HighestBuilderHutLevel(colonyId));
        }

        internal List<PlannedPiece> NextLevelPlanForTest()
        {
            return NextLevelPlan(out _);
        }

        private List<PlannedPiece> NextLevelPlan(out string problem)
        {
            problem = "no design for the next level";
            BuildingType type = _building.Type;
            BlueprintFile file = type == null ? null : BlueprintLibrary.For(type, DesignLevel + 1, out _);
            if (file == null)
            {
                return null;
            }
            return BlueprintPlan.TryPlace(file, type.PrefabName,
                    CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), out List<PlannedPiece> plan, out problem)
                ? plan : null;
        }

        /// <summary>
        /// The next level's raising worked out at the hut: what its new pieces cost,
        /// and how its site is judged by the colony's builder level and the tools at hand.
        /// Null with no design for the next level.
        /// </summary>
        public UpgradePreview PreviewUpgrade()
        {
            List<PlannedPiece> next = NextLevelPlan(out _);
            if (next == null)
            {
                return null;
            }
            DesignDiff diff = DesignDiff.Compare(Plan, next);
            Dictionary<string, int> cost = new Dictionary<string, int>();
            if (!Creative.BuildersFree())
            {
                foreach (int index in diff.Build)
                {
                    foreach (KeyValuePair<string, int> need in PiecePlacer.Needs(next[index].Prefab))
                    {
                        cost[need.Key] = (cost.TryGetValue(need.Key, out int n) ? n : 0) + need.Value;
                    }
                }
            }
            SiteFindings site = SiteSurvey.Look(next, transform.position, transform.rotation, this, null, MatchesPlan,
                GroundShaper.StonePerCubicMetre, new List<SiteThing>(), new List<Piece>(), true, null);
            List<ToolInfo> tools = BuilderTools.AtHand(BuilderTools.ColonyStores(_building.ColonyId, null, transform.position, null));
            return new UpgradePreview(DesignLevel + 1, cost, SiteCheck.Judge(site, ColonyBuilderLevel(_building.ColonyId), tools), site);
        }

        /// <summary>The ground in front of the hut's doors, as footprints, cached with the site's footprint.</summary>
        public IReadOnlyList<Footprint> DoorLandings
        {
            get
            {
                Footprint site = SiteFootprint;
                if (site == null)
                    return new List<Footprint>();
                if (!ReferenceEquals(_landingsPlan, _footprintPlan))
                {
                    _landingsPlan = _footprintPlan;
                    _landings = SiteSurvey.DoorLandings(_footprintPlan, site, transform.position);
                }
                return _landings;
            }
        }

        /// <summary>
        /// The levelling the site and its door landings take to reach the target
        /// height; spots near another building are left as they are.
        /// </summary>
        public List<GroundOp> GroundOps(float target)
        {
            List<GroundOp> ops = new List<GroundOp>();
            Footprint site = SiteFootprint;
            if (site == null)
            {
                return ops;
            }
            System.Collections.Generic.List<string> keptOff = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<GroundOp> why = GroundPlan.Plan(site, target,
                SiteSurvey.GroundAt, (x, z, r) =>
                {
                    Piece near = SiteSurvey.OtherBuildingNear(this, x, z, r);
                    if (near != null)
                    {
                        keptOff.Add(string.Format("({0:0.0}, {1:0.0}) by {2} at ({3:0.0}, {4:0.0})",
                            x, z, Utils.GetPrefabName(near.gameObject),
                            near.transform.position.x, near.transform.position.z));
                    }
                    return near != null;
                });
            Log.Info(string.Format("{0} {1}: the site is levelled to {2:0.00} with {3} spots",
                _building.TypeId, _building.Id, target, why.Count)
                + (keptOff.Count > 0 ? $"; {keptOff.Count} left as they are, near another building: {string.Join(", ", keptOff)}" : ""));
            ops.AddRange(why);
            foreach (Footprint door in DoorLandings)
            {
                List<GroundOp> doors = GroundPlan.Plan(door, target, SiteSurvey.GroundAt,
                    (x, z, r) => SiteSurvey.NearOtherBuilding(this, x, z, r));
                Log.Info(string.Format("{0} {1}: the ground in front of a door, round ({2:0.0}, {3:0.0}), "
                    + "is levelled to {4:0.00} with {5} spots (the ground there is {6:0.00})",
                    _building.TypeId, _building.Id, door.Centre.X, door.Centre.Z, target, doors.Count,
                    SiteSurvey.GroundAt(door.Centre.X, door.Centre.Z)));
                ops.AddRange(doors);
            }
            return ops;
        }

        /// <summary>
        /// The spots the site's smoothing settles: the site's own, and the same
        /// around each door landing, none near another building.
        /// </summary>
        public List<Vec3> SmoothSpots()
        {
            List<Vec3> spots = new List<Vec3>();
            Footprint site = SiteFootprint;
            if (site == null)
            {
                return spots;
            }
            spots.AddRange(GroundPlan.SmoothSpots(site, SmoothStep));
            foreach (Footprint door in DoorLandings)
            {
                spots.AddRange(GroundPlan.SmoothSpots(door, SmoothStep).Where(s => !site.Contains(s)));
            }
            return spots.Where(s => !SiteSurvey.NearOtherBuilding(this, s.X, s.Z, 1.5f)).ToList();
        }

        /// <summary>
        /// The area the plan's rooms stand on; with no rooms, the site's footprint.
        /// </summary>
        public Footprint RoomFootprint
        {
            get
            {
                IReadOnlyList<PlannedPiece> plan = Plan;
                if (plan.Count == 0)
                    return null;
                if (!ReferenceEquals(plan, _roomPlan))
                {
                    _roomPlan = plan;
                    _roomFootprint = SiteSurvey.RoomFootprint(plan, transform.position, transform.rotation)
                        ?? SiteFootprint;
                }
                return _roomFootprint;
            }
        }

        /// <summary>
        /// Puts the order's missing pieces up at once: the site is cleared, levelled
        /// when it needs it, and the pieces follow. Returns how many go up.
        /// </summary>
        public int FinishNow()
        {
            BuildOrderRecord order = Order;
            if (order == null)
            {
                return 0; // adopted huts are already built
            }
            if (order.Kind == OrderKind.Remove)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not finished at once");
                return 0;
            }
            if (_finishingNow)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: already going up at once: not finished twice");
                return 0;
            }
            int cleared = ClearSiteNow();
            if (cleared > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: {cleared} things cleared off the site at once");
            }
            List<Vector3> levels = new List<Vector3>();
            List<Vector3> smooths = new List<Vector3>();
            bool flatten = PlanFlatten(order, levels, smooths);
            // A piece left out is logged by its name and place.
            List<PlannedPiece> pieces = Plan.Where(p => CanFinish(p, !flatten)).ToList();
            foreach (PlannedPiece left in Plan.Where(p => !pieces.Contains(p)).Take(12))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: at once, {left.Prefab} at {CoreVectors.U(left.Position)} is left out: {WhyNotFinish(left, !flatten)}");
            }
            if (!flatten)
            {
                PutUp(pieces);
                return pieces.Count;
            }
            // The flattening goes first and the pieces follow.
            RequestAdvance(BuildState.Building);
            _finishingNow = true;
            StartCoroutine(FlattenThenPutUp(levels, smooths, pieces, order.Ground));
            return pieces.Count;
        }

        /// <summary>
        /// Takes what is in the way off the site there and then: plants and rocks
        /// are broken, loose items put away into a chest, leftover pieces removed.
        /// A repair leaves plants it may not clear and loose items alone. Returns
        /// how many things were cleared.
        /// </summary>
        private int ClearSiteNow()
        {
            int cleared = 0;
            BuildOrderRecord finishing = Order;
            bool repairing = finishing != null && finishing.Kind == OrderKind.Repair;
            foreach (SiteThing thing in ThingsToClear())
            {
                if (thing.IsGone)
                    continue;
                if (repairing && ((thing.Kind == ClearKind.Plant && !SiteRules.ClearsPlants(finishing.Kind))
                    || thing.Kind == ClearKind.Loose))
                {
                    continue;
                }
                if (thing.Area != null)
                {
                    if (thing.Root != null && thing.Root.GetComponent<IDestructible>() is IDestructible grass)
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_pickaxe = 1000000f;
                        hit.m_toolTier = 100;
                        hit.m_point = thing.Position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitCollider = thing.Area;
                        grass.Damage(hit);
                        cleared++;
                    }
                    continue;
                }
                if (thing.Kind == ClearKind.Loose)
                {
                    if (PutAwayNow(thing.Root))
                    {
                        cleared++;
                    }
                    continue;
                }
                ZNetView z = thing.Root.GetComponent<ZNetView>();
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                if (thing.Kind == ClearKind.Leftover)
                {
                    if (PiecePlacer.IsPlayersBed(thing.Piece))
                    {
                        continue;
                    }
                    WearNTear wear = thing.Root.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        z.ClaimOwnership();
                        wear.Remove(false);
                        cleared++;
                        continue;
                    }
                }
                z.ClaimOwnership();
                ZNetScene.instance.Destroy(thing.Root);
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Puts one item gathered off the site into a chest: the colony's builder's
        /// huts' stores first, nearest first, then the Town Hall's. What no chest
        /// has room for stays where it lies.
        /// </summary>
        private bool PutAwayNow(GameObject root)
        {
            ItemDrop drop = root == null ? null : root.GetComponent<ItemDrop>();
            ZNetView z = root == null ? null : root.GetComponent<ZNetView>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null
                || z == null || !z.IsValid())
            {
                return false;
            }
            string item = drop.m_itemData.m_dropPrefab.name;
            int stack = drop.m_itemData.m_stack;
            IEnumerable<StorageModule> stores =
                from b in ColonyBuilding.All
                where b != null && b.IsValid && b.ColonyId == _building.ColonyId
                  && b.TypeId == "builder_hut" && b.Storage != null
                orderby Vector3.Distance(b.transform.position, transform.position)
                select b.Storage;
            ColonyBuilding hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            if (hall != null && hall.IsValid && hall.Storage != null)
            {
                stores = stores.Concat(new[] { hall.Storage });
            }
            foreach (StorageModule store in stores)
            {
                if (store.RoomFor(item) >= stack)
                {
                    CarryLoad carrying = new CarryLoad();
                    carrying.Add(item, stack);
                    store.TryDeposit(carrying, null, null);
                    int rest = carrying.Count(item);
                    if (rest < stack)
                    {
                        Vector3 at = root.transform.position;
                        ItemDrop.ItemData spilled = rest > 0 ? drop.m_itemData.Clone() : null;
                        z.ClaimOwnership();
                        ZNetScene.instance.Destroy(root);
                        if (spilled != null)
                        {
                            ItemDrop.DropItem(spilled, rest, at, Quaternion.identity);
                        }
                        Log.Info($"{_building.TypeId} {_building.Id}: {stack - rest} {item} on the site put into {store.name}"
                            + (rest > 0 ? $", {rest} left lying" : ""));
                        return true;
                    }
                }
            }
            Log.Info($"{_building.TypeId} {_building.Id}: {stack} {item} on the site left where it lies (no chest with room)");
            return false;
        }

        /// <summary>
        /// What is in the way on the site and its door landings, from a little below
        /// the lower of the chest and the order's ground to well above it.
        /// </summary>
        internal List<SiteThing> ThingsToClear()
        {
            BuildOrderRecord o = Order;
            float surface = transform.position.y;
            float lowest = (o != null && !float.IsNaN(o.Ground) ? Mathf.Min(o.Ground, surface) : surface) - 3f;
            List<SiteThing> things = new List<SiteThing>();
            SiteScanner.Scan(SiteFootprint, lowest, surface + 12f, _building, null, MatchesPlan, true, things,
                new List<Piece>(), null, null, null);
            SiteScanner.AddDoorLandings(DoorLandings, lowest, surface + 12f, _building, MatchesPlan, things);
            return things;
        }

        /// <summary>
        /// Whether a blueprint piece can go in now: its spot is empty, nothing is in
        /// the way, and (when asked) it would not be buried.
        /// </summary>
        private bool CanFinish(PlannedPiece piece, bool buriedCheck)
        {
            if (!piece.IsValid || PiecePlacer.FindStanding(piece) != null)
                return false;
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null)
                return false;
            if (PiecePlacer.InTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building, MatchesPlan) != null)
                return false;
            if (!buriedCheck)
                return true;
            PiecePlacer.TopAndGround(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), out float top, out float ground);
            return !BuildStance.Buried(top, ground);
        }

        private string WhyNotFinish(PlannedPiece piece, bool buriedCheck)
        {
            if (!piece.IsValid)
                return "not a valid piece";
            if (PiecePlacer.FindStanding(piece) != null)
                return "one stands there already";
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null)
                return "the game has no such piece";
            Piece owner = PiecePlacer.InTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building, MatchesPlan);
            if (owner != null)
                return $"in the way: {Utils.GetPrefabName(owner.gameObject)} at {owner.transform.position}";
            if (!buriedCheck)
                return "?";
            return "underground";
        }

        /// <summary>
        /// Puts back what is missing of the hut's blueprint, where nothing is in the
        /// way. Returns how many pieces were put back.
        /// </summary>
        public int MendNow()
        {
            List<PlannedPiece> pieces = Plan.Where(p => CanFinish(p, false)).ToList();
            ClearSettlersFrom(pieces);
            long owner = ColonyOwner();
            foreach (PlannedPiece piece in pieces)
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab != null)
                {
                    PiecePlacer.Place(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                        _building.Id, owner);
                }
            }
            return pieces.Count;
        }

        /// <summary>
        /// Asks the settlers standing where the pieces are about to go to make way
        /// (<see cref="CitizenAI.MakeWay"/>).
        /// </summary>
        private void ClearSettlersFrom(IEnumerable<PlannedPiece> pieces)
        {
            HashSet<CitizenAI> stepped = new HashSet<CitizenAI>();
            foreach (PlannedPiece piece in pieces)
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab == null)
                    continue;
                foreach (CitizenAI mover in PiecePlacer.SettlersAt(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), null))
                {
                    if (stepped.Add(mover))
                    {
                        mover.MakeWay(this, CoreVectors.U(piece.Position), true, "the " + _building.TypeId + " going up at once");
                    }
                }
            }
        }

        /// <summary>
        /// Puts the given pieces up where none stands yet, then marks the building done.
        /// </summary>
        private void PutUp(IEnumerable<PlannedPiece> pieces)
        {
            List<PlannedPiece> places = pieces.Where(p => PiecePlacer.FindStanding(p) == null).ToList();
            ClearSettlersFrom(places);
            long owner = ColonyOwner();
            foreach (PlannedPiece piece in pieces)
            {
                if (PiecePlacer.FindStanding(piece) != null)
                    continue;
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab != null)
                {
                    PiecePlacer.Place(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation),
                        _building.Id, owner);
                }
            }
            RequestMarkBuilt(true);
        }

        /// <summary>
        /// Levels the site, then puts the pieces up; the flag is cleared at the end either way.
        /// </summary>
        private System.Collections.IEnumerator FlattenThenPutUp(
            List<Vector3> levels, List<Vector3> smooths, List<PlannedPiece> pieces, float ground)
        {
            try
            {
                yield return Flatten(levels, smooths, ground);
                PutUp(pieces);
            }
            finally
            {
                _finishingNow = false;
            }
        }

        /// <summary>
        /// Places the given action's creative request with the hut's owner.
        /// </summary>
        public void RequestCreative(CreativeAction action)
        {
            if (IsValid)
            {
                _nview.InvokeRPC(RpcCreative, (int)action);
            }
        }

        private void OnCreative(long sender, int action)
        {
            if (!IsValid || !_nview.IsOwner() || !Enum.IsDefined(typeof(CreativeAction), action)
                || !Allowed(sender))
            {
                return;
            }
            CreativeAction act = (CreativeAction)action;
            CreativeRefusal refusal = Creative.Refusal(_building, sender);
            if (refusal != CreativeRefusal.None)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: creative {act} from {sender}: refused ({refusal})");
                Tell(sender, Creative.RefusalWords(refusal));
                return;
            }
            if (act == CreativeAction.Supply && !Creative.SupplyNeeded())
            {
                Log.Info($"{_building.TypeId} {_building.Id}: creative Supply from {sender}: refused (builders build free here)");
                Tell(sender, "$vc_creative_supply_free");
                return;
            }
            Log.Info($"{_building.TypeId} {_building.Id}: creative {act} from {sender}");
            switch (act)
            {
                case CreativeAction.Build:
                    CreativeBuild(sender);
                    break;
                case CreativeAction.Upgrade:
                    UpgradeAtOnce(sender, true);
                    break;
                case CreativeAction.Repair:
                    CreativeRepair(sender);
                    break;
                case CreativeAction.Supply:
                    Supply(sender);
                    break;
            }
        }

        /// <summary>
        /// Finishes this hut's open order at once; an upgrade takes its old pieces
        /// away first.
        /// </summary>
        private void CreativeBuild(long sender)
        {
            if (GoingUpNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            BuildOrderRecord o = Order;
            if (o == null || o.State == BuildState.Done || o.Kind == OrderKind.Remove)
            {
                Tell(sender, "$vc_creative_nothing");
                return;
            }
            if (o.Kind == OrderKind.Upgrade)
            {
                int removed = TakeAwayAllNow();
                StartCoroutine(FinishAfterRemoval(removed));
            }
            else
            {
                FinishNow();
            }
        }

        /// <summary>
        /// Mends the hut at once: its missing pieces go back, and an open repair
        /// order is finished.
        /// </summary>
        private void CreativeRepair(long sender)
        {
            if (IsTakingDown)
            {
                Tell(sender, "$vc_upgrade_lock_takedown");
                return;
            }
            if (GoingUpNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            int missing = MendNow();
            CheckForRepair();
            BuildOrderRecord o = Order;
            if (o != null && o.Kind == OrderKind.Repair && o.State != BuildState.Done)
            {
                FinishNow();
            }
            else if (missing == 0)
            {
                Tell(sender, "$vc_creative_nothing");
            }
        }

        /// <summary>
        /// A builder's hut's creative supply: what the colony's open orders still
        /// need beyond its store is put into its chest, or the Town Hall's when full.
        /// </summary>
        private void Supply(long sender)
        {
            if (_building.TypeId != "builder_hut" || _building.Storage == null)
            {
                return;
            }
            Dictionary<string, int> need = new Dictionary<string, int>();
            foreach (ConstructionModule s in s_all)
            {
                if (s == null || !s.IsValid || s._building.ColonyId != _building.ColonyId)
                {
                    continue;
                }
                BuildOrderRecord ro = s.Order;
                if (ro != null && ro.State != BuildState.Done && ro.Kind != OrderKind.Remove)
                {
                    NeedsTally.Add(need, s.RemainingNeeds());
                }
            }
            Dictionary<string, int> have = _building.Storage.Contents();
            Inventory mine = GetComponent<Container>()?.GetInventory();
            ColonyBuilding hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            ZNetView hallNview = hall != null ? hall.GetComponent<ZNetView>() : null;
            Inventory hallInv = hallNview != null && hallNview.IsValid() && hallNview.IsOwner()
                ? hall.GetComponent<Container>()?.GetInventory() : null;
            int given = 0, full = 0;
            foreach (KeyValuePair<string, int> n in need)
            {
                int shortfall = n.Value - (have.TryGetValue(n.Key, out int h) ? h : 0);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n.Key) : null;
                if (shortfall <= 0 || prefab == null)
                {
                    continue;
                }
                for (int k = 0; k < shortfall; k++)
                {
                    if (mine != null && mine.AddItem(prefab, 1))
                    {
                        given++;
                    }
                    else if (hallInv != null && hallInv.AddItem(prefab, 1))
                    {
                        given++;
                    }
                    else
                    {
                        full++;
                    }
                }
            }
            Log.Info($"{_building.TypeId} {_building.Id}: supplied {given} items for the colony's orders; {full} didn't fit");
            Tell(sender, full > 0 ? "$vc_supply_full" : (given > 0 ? "$vc_supply_done" : "$vc_creative_nothing"));
        }

        /// <summary>
        /// Waits two frames after the old level's pieces were removed, then finishes
        /// the new level at once.
        /// </summary>
        private System.Collections.IEnumerator FinishAfterRemoval(int removed)
        {
            _finishingNow = true;
            yield return null;
            yield return null;
            _finishingNow = false;
            int went = FinishNow();
            Log.Info($"{_building.TypeId} {_building.Id}: upgrading at once to level {Order?.TargetLevel}: "
                + $"{removed} old pieces removed, {went} going up");
        }

        /// <summary>Owner only: make the hut's own order the work team's first choice.</summary>
        private void OnFirst(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender))
            {
                return;
            }
            Change(order =>
            {
                if (order.State == BuildState.Done)
                {
                    return false;
                }
                order.First = Now();
                order.Paused = false;
                Log.Info($"{_building.TypeId} {_building.Id}: its order is to be done first");
                return true;
            });
        }

        /// <summary>Owner only: set the hut's own order aside or let work teams take it up again.</summary>
        private void OnPause(long sender, bool paused)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender))
            {
                return;
            }
            Change(order =>
            {
                if (order.State == BuildState.Done || order.Paused == paused)
                {
                    return false;
                }
                order.Paused = paused;
                if (paused)
                {
                    // A team holding it steps back at once rather than finishing its load.
                    order.Release(order.Builder);
                }
                Log.Info($"{_building.TypeId} {_building.Id}: its order is {(paused ? "set aside" : "resumed")}");
                return true;
            });
        }

        /// <summary>Owner only: take the hut down, or, with its store still holding things, have it emptied first.</summary>
        private void OnTakeDown(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender))
            {
                return;
            }
            if (!MayTakeDown)
            {
                if (MayTakeDownOnceEmpty)
                {
                    if (StoreChoice() == StoreTakeDown.CouriersEmptyIt)
                    {
                        if (!IsClosingStore)
                        {
                            Log.Info($"{_building.TypeId} {_building.Id}: to be taken down once its couriers "
                                + $"have emptied its store ({StoreHolds()})");
                        }
                        _nview.GetZDO().Set(ClosingKey, true);
                        Tell(sender, "$vc_takedown_emptying");
                    }
                    else
                    {
                        StoreFullRefusalsForTest++;
                        Log.Info($"{_building.TypeId} {_building.Id}: not taken down: chests inside "
                            + $"hold {StoreHolds()}");
                        Tell(sender, "$vc_takedown_store_not_empty");
                    }
                }
                return;
            }
            StartTakeDown(sender);
        }

        /// <summary>
        /// The check behind a closing store: once its chests are empty it is taken
        /// down; when another order came or it is already going down, it opens again.
        /// </summary>
        internal void TakeDownOnceEmptied()
        {
            if (!IsValid || !_nview.IsOwner() || !IsClosingStore || _finishing)
            {
                return;
            }
            BuildOrderRecord order = Order;
            ClosingStep step = TakeDownRules.WhileClosing(StoreEmpty, MayTakeDownOnceEmpty,
                order != null && order.Kind == OrderKind.Repair && order.State != BuildState.Done,
                IsTakingDown);
            if (step == ClosingStep.TakeDown)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: its couriers emptied its store; taken down now");
                StartTakeDown(0);
            }
            else if (step == ClosingStep.Reopen)
            {
                _nview.GetZDO().Set(ClosingKey, false);
                Log.Info($"{_building.TypeId} {_building.Id}: its store opens again (another order came, "
                    + "or it is taken down already)");
            }
        }

        /// <summary>
        /// Starts taking the hut down: its standing blueprint pieces and its other
        /// own pieces around it become the take-away list of a Remove order. Refused
        /// while part of the site isn't loaded.
        /// </summary>
        private void StartTakeDown(long sender)
        {
            Footprint area = SiteFootprint;
            if (area != null && ZoneSystem.instance != null)
            {
                bool whole = area.Corners().All(c => ZoneSystem.instance.IsZoneLoaded(CoreVectors.U(c)));
                if (!whole)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: not taken down: part of it isn't loaded");
                    if (sender != 0)
                    {
                        Tell(sender, "$vc_takedown_not_loaded");
                    }
                    return;
                }
            }
            if (IsClosingStore)
            {
                _nview.GetZDO().Set(ClosingKey, false);
            }
            IReadOnlyList<PlannedPiece> plan = Plan;
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
            // What the blueprint says is here and is here.
            List<PlannedPiece> accounted = new List<PlannedPiece>();
            foreach (PlannedPiece p in plan)
            {
                if (p.IsValid && PiecePlacer.FindStanding(p, near) != null)
                {
                    accounted.Add(new PlannedPiece(accounted.Count, p.Prefab, p.Position, p.Rotation));
                }
            }
            // The hut's own pieces outside its blueprint go too; another building never does.
            foreach (Piece piece in near)
            {
                if (piece != null && piece.gameObject != gameObject
                    && piece.GetComponent<ColonyBuilding>() == null
                    && PiecePlacer.SiteOf(piece.gameObject) == _building.Id && !MatchesPlan(piece))
                {
                    accounted.Add(new PlannedPiece(accounted.Count, Utils.GetPrefabName(piece.gameObject),
                        CoreVectors.V(piece.transform.position), CoreVectors.Q(piece.transform.rotation)));
                }
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey, ""));
            zdo.Set(TakeAwayKey, accounted.Count > 0
                ? PlanStore.Pack(PlanCodec.Encode(accounted))
                : new byte[0]);
            BuildOrderRecord order = BuildOrderRecord.ForRemove(accounted.Count, 1, Now());
            zdo.Set(OrderKey, order.Encode());
            Log.Info($"{_building.TypeId} {_building.Id}: to be taken down ({accounted.Count} pieces)");
            NoteDropsBefore(plan);
            if (accounted.Count == 0)
            {
                Change(o => true);
            }
        }

        /// <summary>
        /// Owner only: stops a take-down; the previous order comes back, so what
        /// came down goes back up as a repair.
        /// </summary>
        private void OnCancelTakeDown(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || _finishing || !Allowed(sender))
            {
                return;
            }
            if (IsClosingStore && !IsTakingDown)
            {
                _nview.GetZDO().Set(ClosingKey, false);
                Log.Info($"{_building.TypeId} {_building.Id}: take-down cancelled while its store was being emptied");
                return;
            }
            if (!IsTakingDown)
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(OrderKey, zdo.GetString(PrevOrderKey, ""));
            zdo.Set(PrevOrderKey, "");
            zdo.Set(TakeAwayKey, new byte[0]);
            Log.Info($"{_building.TypeId} {_building.Id}: take-down cancelled (what came down goes back as a repair)");
        }

        /// <summary>
        /// The last piece is down: the site's material drops are claimed, the chests
        /// are waited for, and the hut is removed. Tried again later when the chest
        /// isn't this computer's.
        /// </summary>
        private System.Collections.IEnumerator FinishTakeDownSoon()
        {
            if (_finishing)
            {
                yield break;
            }
            _finishing = true;
            yield return new WaitForSeconds(1f);
            foreach (ItemDrop drop in MaterialDrops())
            {
                ZNetView z = drop.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && !z.IsOwner())
                {
                    z.ClaimOwnership();
                }
            }
            yield return new WaitForSeconds(0.5f);
            ColonyBuilding hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            for (float waited = 0; waited < ChestWaitSeconds; waited += 0.5f)
            {
                bool mine = _building.Storage == null || _building.Storage.Claim() == StorageModule.Access.Ready;
                bool wall = hall == null || hall.Storage == null || hall.Storage.Claim() == StorageModule.Access.Ready;
                if (mine && wall) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (this == null || !IsValid)
            {
                yield break;
            }
            bool claimed = _building.Storage == null || _building.Storage.Claim() == StorageModule.Access.Ready;
            if (!_nview.IsOwner() || !claimed)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: its last piece is down, but its chest isn't this computer's to empty yet; tried again in a minute");
                _finishing = false;
                yield break;
            }
            FinishTakeDown();
        }

        /// <summary>
        /// The hut's chest goes into the Town Hall's chest when that is free, and
        /// what doesn't fit drops by the site; the site's materials are picked up,
        /// the workers let go and the hut removed.
        /// </summary>
        private void FinishTakeDown()
        {
            Container chest = GetComponent<Container>();
            Inventory items = chest != null ? chest.GetInventory() : null;
            ColonyBuilding hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            Inventory hallItems = hall != null && hall.Storage != null && hall.Storage.Claim() == StorageModule.Access.Ready
                ? hall.GetComponent<Container>()?.GetInventory() : null;
            if (items != null && items.NrOfItems() > 0)
            {
                int stacks = items.NrOfItems();
                if (hallItems != null)
                {
                    foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
                    {
                        if (hallItems.CanAddItem(item, -1) && hallItems.AddItem(item))
                        {
                            items.RemoveItem(item);
                        }
                    }
                }
                if (items.NrOfItems() > 0)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: {items.NrOfItems()} of {stacks} stacks from its chest drop by it "
                        + $"(the Town Hall's chest {(hallItems == null ? "wasn't free" : "is full")})");
                }
                foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
                {
                    ItemDrop.DropItem(item, item.m_stack,
                        transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
                    items.RemoveItem(item);
                }
            }
            SweepMaterials(hallItems);
            _building.GetComponent<WorkerModule>()?.LetGo();
            Colony.Saga.Record(_building.ColonyId, "takendown", Colony.Saga.HutWord(_building));
            Log.Info($"{_building.TypeId} {_building.Id}: taken down");
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>Picks the site's own material drops up into the Town Hall's chest.</summary>
        private void SweepMaterials(Inventory hallItems)
        {
            if (hallItems == null)
            {
                return;
            }
            int picked = 0;
            foreach (ItemDrop drop in MaterialDrops())
            {
                ZNetView z = drop.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner())
                {
                    continue;
                }
                drop.Load();
                if (hallItems.CanAddItem(drop.m_itemData, -1) && hallItems.AddItem(drop.m_itemData.Clone()))
                {
                    ZNetScene.instance.Destroy(drop.gameObject);
                    picked++;
                }
            }
            if (picked > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: {picked} stacks of its materials picked up where it stood");
            }
        }

        /// <summary>
        /// Notes the drops already lying on the site's ground when the take-down began.
        /// </summary>
        private void NoteDropsBefore(IReadOnlyList<PlannedPiece> plan)
        {
            WorldScan.InvalidateDrops();
            _dropsBefore = new HashSet<ZDOID>(WorldScan.Drops()
                .Where(d => d != null && NearItsGround(d.transform.position, plan)).Select(IdOf)
                .Where(id => id != ZDOID.None));
        }

        /// <summary>Whether a thing is on the site's ground: its footprint with a margin, or in the plan's range.</summary>
        private bool NearItsGround(Vector3 at, IReadOnlyList<PlannedPiece> plan)
        {
            Footprint site = SiteFootprint?.Grow(0.5f);
            if (site == null)
            {
                return Vector3.Distance(at, transform.position) <= PlanRadius(plan) + 4f;
            }
            return site.Grow(4f).Contains(CoreVectors.V(at));
        }

        private static ZDOID IdOf(ItemDrop drop)
        {
            ZNetView z = drop != null ? drop.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>The drops of this site's materials lying where the take-down sweeps.</summary>
        private List<ItemDrop> MaterialDrops()
        {
            IReadOnlyList<PlannedPiece> plan = Plan;
            HashSet<string> materials = new HashSet<string>(plan.Concat(TakeAwayPlan).Where(p => p.IsValid)
                .SelectMany(p => PiecePlacer.Needs(p.Prefab).Keys));
            Footprint ground = SiteFootprint?.Grow(0.5f);
            float radius = PlanRadius(plan);
            WorldScan.InvalidateDrops();
            IEnumerable<ItemDrop> nearby = from d in WorldScan.Drops()
                where d != null && !d.IsPiece() && materials.Contains(Utils.GetPrefabName(d.gameObject))
                  && TakeDownSweep.Takes(ground != null
                        ? ground.Contains(CoreVectors.V(d.transform.position))
                        : Vector3.Distance(d.transform.position, transform.position) <= radius,
                      _dropsBefore != null && !_dropsBefore.Contains(IdOf(d)), NearItsGround(d.transform.position, plan))
                select d;
            return nearby.ToList();
        }

        /// <summary>Owner only: abandons an unchanged upgrade: the previous plan and order come back.</summary>
        private void OnCancelUpgrade(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !CanCancelUpgrade || !Allowed(sender))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(PlanKey, zdo.GetByteArray(PrevPlanKey, null) ?? new byte[0]);
            zdo.Set(OrderKey, zdo.GetString(PrevOrderKey, ""));
            ClearUpgradeKeys(zdo);
            Log.Info($"{_building.TypeId} {_building.Id}: upgrade cancelled");
        }

        /// <summary>Owner only: records that a piece of the take-away list is gone.</summary>
        private void OnTaken(long sender, int index)
        {
            Change(order =>
            {
                if ((order.Kind != OrderKind.Upgrade && order.Kind != OrderKind.Remove) || order.TakenAway.Contains(index))
                {
                    return false;
                }
                order.MarkTaken(index);
                return true;
            });
        }

        /// <summary>
        /// Writes the new level's own plan and its own order over the old one's,
        /// keeping the old where a cancel can put it back. Returns true when there
        /// was a plan to write.
        /// </summary>
        private bool CreateUpgrade(int target)
        {
            List<PlannedPiece> next = NextLevelPlan(out string problem);
            if (next == null || target != DesignLevel + 1)
            {
                Log.Warn($"{_building.TypeId} {_building.Id}: can't upgrade to level {target} ({problem})");
                return false;
            }
            IReadOnlyList<PlannedPiece> was = Plan;
            DesignDiff diff = DesignDiff.Compare(was, next);
            List<PlannedPiece> takeAway = new List<PlannedPiece>();
            foreach (int index in diff.TakeAway)
            {
                takeAway.Add(new PlannedPiece(takeAway.Count, was[index].Prefab, was[index].Position, was[index].Rotation));
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(PrevPlanKey, zdo.GetByteArray(PlanKey, null) ?? new byte[0]);
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey, ""));
            zdo.Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(next)));
            zdo.Set(TakeAwayKey, takeAway.Count > 0
                ? PlanStore.Pack(PlanCodec.Encode(takeAway))
                : new byte[0]);
            BuildOrderRecord order = new BuildOrderRecord
            {
                Kind = OrderKind.Upgrade,
                TargetLevel = target,
                Watched = true,
                Created = Now(),
                Total = next.Count,
                TakeAwayTotal = takeAway.Count,
                Ground = SiteSurvey.UpgradeTarget(next, transform.position),
            };
            // The kept pieces already standing take no visit of their own.
            foreach (int kept in diff.Kept)
            {
                if (PiecePlacer.FindStanding(next[kept]) != null)
                {
                    order.MarkKept(kept);
                }
            }
            zdo.Set(OrderKey, order.Encode());
            Log.Info($"{_building.TypeId} {_building.Id}: upgrade to level {target}: {diff.Kept.Count} pieces "
                + $"kept, {takeAway.Count} to take away, {diff.Build.Count} to build; ground level {order.Ground:0.00}");
            return true;
        }

        /// <summary>
        /// Removes every piece still standing on the site's take-away list: a piece
        /// with items in it is dismantled by wear (which drops its contents); any
        /// other is destroyed. Players' beds stay.
        /// </summary>
        private int TakeAwayAllNow()
        {
            IReadOnlyList<PlannedPiece> away = TakeAwayPlan;
            int taken = 0;
            for (int i = 0; i < away.Count; i++)
            {
                Piece piece = PiecePlacer.FindStanding(away[i]);
                if (piece != null && PiecePlacer.SiteOf(piece.gameObject) == _building.Id
                    && !PiecePlacer.IsPlayersBed(piece))
                {
                    ZNetView z = piece.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && !z.IsOwner())
                    {
                        z.ClaimOwnership();
                    }
                    Inventory stored = piece.GetComponent<Container>()?.GetInventory();
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    if (stored != null && stored.NrOfItems() > 0 && wear != null)
                    {
                        wear.Remove(false); // drops its materials and empties its container
                    }
                    else
                    {
                        ZNetScene.instance.Destroy(piece.gameObject);
                    }
                    taken++;
                }
                ReportTaken(i);
            }
            return taken;
        }

        /// <summary>
        /// An upgrade is done: its keys are forgotten and the hut (or the camp) takes
        /// its new level.
        /// </summary>
        private void FinishUpgrade(BuildOrderRecord order)
        {
            ClearUpgradeKeys(_nview.GetZDO());
            Deeds.Count(_building.ColonyId, "built", 1);
            if (IsCamp)
            {
                SetCampLevel(order.TargetLevel);
                return;
            }
            _building.SetLevel(order.TargetLevel);
            Colony.Saga.Record(_building.ColonyId, "level", Colony.Saga.HutWord(_building),
                order.TargetLevel.ToString(CultureInfo.InvariantCulture));
            Log.Info($"{_building.TypeId} {_building.Id}: now level {order.TargetLevel}");
        }

        /// <summary>
        /// A fresh hut's raising ended: counted as a deed, and recorded in the
        /// colony's saga; a camp takes its level.
        /// </summary>
        private void FinishBuild(BuildOrderRecord order)
        {
            Deeds.Count(_building.ColonyId, "built", 1);
            if (IsCamp)
            {
                SetCampLevel(order.TargetLevel);
                return;
            }
            Colony.Saga.Record(_building.ColonyId, "built", Colony.Saga.HutWord(_building));
        }

        /// <summary>
        /// Forgets the upgrade's own keys (its take-away plan and its backup copies).
        /// </summary>
        private static void ClearUpgradeKeys(ZDO zdo)
        {
            zdo.Set(TakeAwayKey, new byte[0]);
            zdo.Set(PrevPlanKey, new byte[0]);
            zdo.Set(PrevOrderKey, "");
        }

        /// <summary>
        /// Owner only: marks the order built; with all pieces placed, the standing ones
        /// count as done and the rest as skipped.
        /// </summary>
        private void OnMarkBuilt(long sender, bool allPiecesPlaced)
        {
            Change(order =>
            {
                if (order.Kind == OrderKind.Remove)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not marked built");
                    return false;
                }
                if (allPiecesPlaced)
                {
                    IReadOnlyList<PlannedPiece> plan = Plan;
                    List<Piece> near = new List<Piece>();
                    Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
                    for (int i = 0; i < order.Total; i++)
                    {
                        if (i < plan.Count && plan[i].IsValid && PiecePlacer.FindStanding(plan[i], near) != null)
                        {
                            order.MarkDone(i);
                        }
                        else if (!order.Done.Contains(i))
                        {
                            order.MarkSkipped(i);
                        }
                    }
                    for (int i = 0; i < order.TakeAwayTotal; i++)
                    {
                        order.MarkTaken(i);
                    }
                }
                bool upgrading = order.Kind == OrderKind.Upgrade && order.State != BuildState.Done;
                bool building = order.Kind == OrderKind.Build && order.State != BuildState.Done;
                order.MarkBuilt();
                Log.Info($"{_building.TypeId} {_building.Id}: counted as built");
                if (upgrading)
                {
                    FinishUpgrade(order);
                }
                if (building)
                {
                    FinishBuild(order);
                }
                return true;
            });
        }

        /// <summary>
        /// Owner only: applies a change to the stored order and settles what follows:
        /// a take-down with nothing left finishes, and an order with every piece
        /// handled is built.
        /// </summary>
        private void Change(Func<BuildOrderRecord, bool> change)
        {
            if (!IsValid || !_nview.IsOwner())
            {
                return;
            }
            BuildOrderRecord order = BuildOrderRecord.Decode(_nview.GetZDO().GetString(OrderKey, ""));
            if (order == null)
            {
                return;
            }
            bool changed = change(order);
            changed |= SkipUnbuildable(order);
            if (order.Kind == OrderKind.Remove && order.State != BuildState.Done && order.TakeAwayLeft == 0)
            {
                order.MarkBuilt();
                _nview.GetZDO().Set(OrderKey, order.Encode());
                StartCoroutine(FinishTakeDownSoon());
                return;
            }
            if (order.State != BuildState.Done && order.Total > 0 && order.AllHandled)
            {
                order.MarkBuilt();
                Log.Info($"{_building.TypeId} {_building.Id}: "
                    + (order.Kind == OrderKind.Repair ? "repaired" : "building finished")
                    + $" ({order.DoneCount} of {order.Total} pieces, {order.SkippedCount} skipped)");
                if (order.Kind == OrderKind.Upgrade)
                {
                    FinishUpgrade(order);
                }
                else if (order.Kind == OrderKind.Build)
                {
                    FinishBuild(order);
                }
                changed = true;
            }
            if (changed)
            {
                _nview.GetZDO().Set(OrderKey, order.Encode());
            }
        }

        /// <summary>Skips the open pieces the plan has no valid piece for.</summary>
        private bool SkipUnbuildable(BuildOrderRecord order)
        {
            IReadOnlyList<PlannedPiece> plan = Plan;
            bool changed = false;
            for (int i = 0; i < order.Total; i++)
            {
                if ((i >= plan.Count || !plan[i].IsValid) && order.IsOpen(i))
                {
                    order.MarkSkipped(i);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Owner only: a repair is finished as it stands.</summary>
        private void OnLeaveAsIs(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !IsRepairing || !Allowed(sender))
            {
                return;
            }
            Change(order =>
            {
                int left = order.LeaveAsItIs();
                if (left > 0)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: repair left as it is ({left} pieces stay away)");
                }
                return left > 0;
            });
        }

        /// <summary>
        /// The minute's check: a finished take-down that wasn't carried out is tried
        /// again; otherwise missing pieces are looked for and the earth painted.
        /// </summary>
        private void RepairCheck()
        {
            BuildOrderRecord order = IsValid && _nview.IsOwner() ? Order : null;
            if (order != null && order.Kind == OrderKind.Remove && order.State == BuildState.Done)
            {
                StartCoroutine(FinishTakeDownSoon());
                return;
            }
            CheckForRepair();
            PaintEarthOnce();
        }

        /// <summary>Paints the earth under a built hut once per level, when its ground is ready.</summary>
        private void PaintEarthOnce()
        {
            if (!IsValid || !_nview.IsOwner())
            {
                return;
            }
            BuildOrderRecord order = Order;
            if (order == null || order.Kind == OrderKind.Remove
                || (order.State != BuildState.Done && order.Kind != OrderKind.Repair))
            {
                return;
            }
            if (_nview.GetZDO().GetInt(EarthKey, 0) == DesignLevel)
            {
                return;
            }
            if (!GroundShaper.Ready || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position))
            {
                return;
            }
            PaintEarthNow();
        }

        internal bool EarthPaintedForTest => IsValid && _nview.GetZDO().GetInt(EarthKey, 0) == DesignLevel;

        /// <summary>
        /// Paints the earth under the hut's floor now, a few spots a frame. Returns
        /// the number of spots, or -1 when the ground isn't the colony's to shape.
        /// </summary>
        internal int PaintEarthNow()
        {
            if (!IsValid || !_nview.IsOwner() || !GroundShaper.Ready)
            {
                return 0;
            }
            List<Vector3> spots = EarthSpots(Plan, transform.position, transform.rotation);
            if (spots == null)
            {
                return -1;
            }
            _nview.GetZDO().Set(EarthKey, DesignLevel);
            StartCoroutine(PaintSpots(spots));
            if (spots.Count > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: the earth under its roof painted at {spots.Count} spots (level {DesignLevel})");
            }
            return spots.Count;
        }

        private static System.Collections.IEnumerator PaintSpots(List<Vector3> spots)
        {
            for (int i = 0; i < spots.Count; i++)
            {
                GroundShaper.Earth(spots[i]);
                if (i % EarthPerFrame == EarthPerFrame - 1)
                {
                    yield return null;
                }
            }
        }

        /// <summary>Paints the earth under a plan at once; -1 when the ground isn't the colony's to shape.</summary>
        internal static int PaintEarth(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation)
        {
            List<Vector3> spots = EarthSpots(plan, origin, rotation);
            if (spots == null)
            {
                return -1;
            }
            foreach (Vector3 spot in spots)
            {
                GroundShaper.Earth(spot);
            }
            return spots.Count;
        }

        /// <summary>
        /// The uncultivated spots under the plan's floor, on the ground; null when a
        /// spot has no heightmap or its ground isn't the colony's to shape.
        /// </summary>
        private static List<Vector3> EarthSpots(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation)
        {
            Quaternion undo = Quaternion.Inverse(rotation);
            List<PlannedPiece> local = plan.Where(p => p.IsValid)
                .Select(p => new PlannedPiece(p.Index, p.Prefab, CoreVectors.V(undo * (CoreVectors.U(p.Position) - origin)), p.Rotation))
                .ToList();
            List<Vector3> spots = new List<Vector3>();
            foreach (GroundPoint point in EarthFloor.Spots(local, 1.5f))
            {
                Vector3 at = origin + rotation * new Vector3(point.X, 0f, point.Z);
                Heightmap map = Heightmap.FindHeightmap(at);
                if (map == null || !GroundShaper.OwnsGround(at))
                {
                    return null;
                }
                if (!map.IsCultivated(at))
                {
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    spots.Add(at);
                }
            }
            return spots;
        }

        /// <summary>
        /// Looks for pieces gone from a built hut: an unwatched order takes them as
        /// its baseline, a watched one reopens as a repair. Returns the pieces the
        /// repair has open.
        /// </summary>
        internal int CheckForRepair()
        {
            if (!IsValid || !_nview.IsOwner() || string.IsNullOrEmpty(_building.ColonyId))
            {
                return 0;
            }
            BuildOrderRecord order = Order;
            IReadOnlyList<PlannedPiece> plan = Plan;
            if (order == null || order.State != BuildState.Done || plan.Count == 0 || order.Total != plan.Count)
            {
                return 0;
            }
            if (!RepairRules.MayRebuild(ColonyConfig.RebuildMissingPieces.Value, RaidHere(), MonstersNear()))
            {
                return 0;
            }
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position))
            {
                return 0;
            }
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
            List<int> missing = RepairRules.Missing(order, i => i >= plan.Count || !plan[i].IsValid
                || IsPlant(plan[i].Prefab) || PiecePlacer.FindStanding(plan[i], near) != null);
            if (missing.Count == 0)
            {
                return 0;
            }
            BuildOrderRecord fresh = BuildOrderRecord.Decode(_nview.GetZDO().GetString(OrderKey, ""));
            if (fresh == null)
            {
                return 0;
            }
            string before = fresh.Encode();
            if (!fresh.Watched)
            {
                int left = fresh.TakeBaseline(missing);
                _nview.GetZDO().Set(OrderKey, fresh.Encode());
                Log.Info($"{_building.TypeId} {_building.Id}: repairs start; {left} pieces gone from before are left out");
                return 0;
            }
            bool reopened = fresh.ReopenForRepair(missing, Now());
            if (fresh.Encode() != before)
            {
                _nview.GetZDO().Set(OrderKey, fresh.Encode());
            }
            if (!reopened)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: {missing.Count} pieces keep falling after they're put back; left out");
                return 0;
            }
            int open = fresh.Total - fresh.DoneCount - fresh.SkippedCount;
            Log.Event($"{_building.TypeId} {_building.Id}: {open} pieces of its building are gone; the order reopens as a repair "
                + "(" + string.Join(", ", missing.Take(5).Select(i => plan[i].Prefab)) + (missing.Count > 5 ? ", …" : "") + ")");
            return open;
        }

        /// <summary>Whether a prefab is a plant or pickable, cached once the prefab is known.</summary>
        private static bool IsPlant(string prefabName)
        {
            if (s_isPlant.TryGetValue(prefabName, out bool plant))
            {
                return plant;
            }
            GameObject prefab = PiecePlacer.Prefab(prefabName);
            plant = prefab != null && (prefab.GetComponent<Plant>() != null || prefab.GetComponent<Pickable>() != null);
            if (prefab != null)
            {
                s_isPlant[prefabName] = plant;
            }
            return plant;
        }

        /// <summary>
        /// Which blueprint pieces are missing, and the weakest standing ones near
        /// their support limit.
        /// </summary>
        internal List<string> StandReport(out int total, out int standing)
        {
            IReadOnlyList<PlannedPiece> plan = Plan;
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
            List<string> missing = new List<string>();
            List<KeyValuePair<float, string>> weak = new List<KeyValuePair<float, string>>();
            total = standing = 0;
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                {
                    continue;
                }
                total++;
                Vector3 local = transform.InverseTransformPoint(CoreVectors.U(piece.Position));
                string what = FormattableString.Invariant($"{piece.Prefab} at ({local.x:0.##}, {local.y:0.##}, {local.z:0.##})");
                Piece found = PiecePlacer.FindStanding(piece, near);
                if (found == null)
                {
                    missing.Add(what);
                    continue;
                }
                standing++;
                WearNTear wear = found.GetComponent<WearNTear>();
                if (wear == null)
                {
                    continue;
                }
                SupportMaterial material = SupportProbe.MaterialOf(wear);
                float support = SupportProbe.SupportOf(wear);
                if (support < material.MinSupport * 1.5f)
                {
                    weak.Add(new KeyValuePair<float, string>(support / material.MinSupport,
                        FormattableString.Invariant($"{what}: support {support:0}, falls below {material.MinSupport:0}")));
                }
            }
            List<string> lines = missing.Select(w => "missing " + w).ToList();
            lines.AddRange(weak.OrderBy(w => w.Key).Take(8).Select(w => "weak " + w.Value));
            return lines;
        }

        /// <summary>What this hut's current level cost over the level below it.</summary>
        internal Dictionary<string, int> LevelCost()
        {
            return LevelCost(_building.Type, DesignLevel, Plan, transform.position, transform.rotation);
        }

        /// <summary>
        /// What a level's pieces cost; above level 1, only the pieces the level below
        /// doesn't have. The mod's own marker pieces cost nothing.
        /// </summary>
        internal static Dictionary<string, int> LevelCost(BuildingType type, int level, IReadOnlyList<PlannedPiece> plan,
            Vector3 origin, Quaternion rotation)
        {
            IEnumerable<int> indices = Enumerable.Range(0, plan.Count);
            if (level > 1 && type != null)
            {
                BlueprintFile below = BlueprintLibrary.For(type, level - 1, out string problem);
                if (below != null && BlueprintPlan.TryPlace(below, type.PrefabName, CoreVectors.V(origin), CoreVectors.Q(rotation),
                        out List<PlannedPiece> was, out problem))
                {
                    indices = DesignDiff.Compare(was, plan).Build;
                }
            }
            Dictionary<string, int> cost = new Dictionary<string, int>();
            foreach (int i in indices)
            {
                if (plan[i].IsValid && !plan[i].Prefab.StartsWith("vc_"))
                {
                    foreach (KeyValuePair<string, int> need in PiecePlacer.Needs(plan[i].Prefab))
                    {
                        cost[need.Key] = (cost.TryGetValue(need.Key, out int n) ? n : 0) + need.Value;
                    }
                }
            }
            return cost;
        }

        /// <summary>How far the plan reaches along the hut's own x and z.</summary>
        internal void PlanReach(out float maxX, out float maxZ)
        {
            PlanReach(Plan, transform.position, transform.rotation, out maxX, out maxZ);
        }

        internal static void PlanReach(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation,
            out float maxX, out float maxZ)
        {
            maxX = maxZ = 0f;
            Quaternion undo = Quaternion.Inverse(rotation);
            foreach (PlannedPiece piece in plan)
            {
                if (piece.IsValid)
                {
                    Vector3 local = undo * (CoreVectors.U(piece.Position) - origin);
                    maxX = Mathf.Max(maxX, local.x);
                    maxZ = Mathf.Max(maxZ, local.z);
                }
            }
        }

        /// <summary>The distance from the hut that holds all of the plan's pieces, plus a metre.</summary>
        private float PlanRadius(IReadOnlyList<PlannedPiece> plan)
        {
            float radius = 1f;
            foreach (PlannedPiece piece in plan)
            {
                if (piece.IsValid)
                {
                    radius = Mathf.Max(radius, Vector3.Distance(CoreVectors.U(piece.Position), transform.position) + 1f);
                }
            }
            return radius;
        }

        /// <summary>Tells the hut's owner that a piece of its plan was hammered away.</summary>
        internal void ReportRemoved(Piece piece)
        {
            if (!IsValid || piece == null)
            {
                return;
            }
            IReadOnlyList<PlannedPiece> plan = Plan;
            List<Piece> standingCopy = new List<Piece> { piece };
            for (int i = 0; i < plan.Count; i++)
            {
                if (plan[i].IsValid && PiecePlacer.FindStanding(plan[i], standingCopy) != null)
                {
                    _nview.InvokeRPC(RpcRemoved, i);
                    return;
                }
            }
        }

        /// <summary>Owner only: a piece of the site's hammered away: it leaves the site's count at once.</summary>
        private void OnRemoved(long sender, int index)
        {
            Change(order =>
            {
                bool was = order.SkipRemoved(index);
                if (was)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: piece {index} was taken away with a hammer; it's left out");
                }
                return was;
            });
        }

        /// <summary>Whether a raid covers this hut right now.</summary>
        private bool RaidHere()
        {
            if (CitizenAI.RaidForTest)
            {
                return true;
            }
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            Vector3 at = transform.position;
            return raid != null && IndoorRules.RaidCovers(new GroundPoint(raid.m_pos.x, raid.m_pos.z), raid.m_eventRange,
                new GroundPoint(at.x, at.z), at.y);
        }

        /// <summary>Whether a hostile monster is within 30 m of the hut.</summary>
        private bool MonstersNear()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer() || character.IsTamed()
                    || character.GetComponent<MonsterAI>() == null)
                {
                    continue;
                }
                Character.Faction faction = character.GetFaction();
                if (faction != Character.Faction.AnimalsVeg && faction != Character.Faction.Players
                    && faction != Character.Faction.Dverger && faction != Character.Faction.PlayerSpawned
                    && faction != Character.Faction.TrainingDummy
                    && Vector3.Distance(character.transform.position, transform.position) <= 30f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cuts the hut's build order from its blueprint; with no usable blueprint the
        /// hut counts as built (a camp without a design gets no order).
        /// </summary>
        private void CreateOrder()
        {
            BuildingType type = _building.Type;
            int level = IsCamp ? 1 : _building.Level;
            BuildOrderRecord order = new BuildOrderRecord { Created = Now(), TargetLevel = level, Watched = true };
            string source = null;
            string problem = "no blueprint found";
            List<PlannedPiece> plan = null;
            BlueprintFile file = type != null ? BlueprintLibrary.For(type, level, out source) : null;
            if (IsCamp && file == null)
            {
                return;
            }
            if (file != null && BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(transform.position),
                    CoreVectors.Q(transform.rotation), out plan, out problem))
            {
                order.Total = plan.Count;
                order.Ground = SiteSurvey.Target(plan, transform.position);
                _nview.GetZDO().Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(plan)));
                Log.Info(string.Format("{0} {1}: build order for {2} pieces ({3}); ground level {4:0.00} (chest at {5:0.00})",
                    _building.TypeId, _building.Id, plan.Count, source, order.Ground, transform.position.y));
            }
            else
            {
                order.MarkBuilt();
                Log.Warn($"{_building.TypeId} {_building.Id}: no usable blueprint ({problem}); the hut counts as built.");
            }
            _nview.GetZDO().Set(OrderKey, order.Encode());
        }

        /// <summary>
        /// Whether a piece matches one of this hut's blueprint pieces: the same
        /// prefab at the same spot.
        /// </summary>
        public bool MatchesPlan(Piece piece)
        {
            var plan = Plan;
            if (!ReferenceEquals(plan, _planIndexed))
            {
                _planIndexed = plan as List<PlannedPiece>;
                _planByPrefab.Clear();
                foreach (PlannedPiece planned in plan)
                {
                    if (!planned.IsValid)
                        continue;
                    if (!_planByPrefab.TryGetValue(planned.Prefab, out List<Vector3> list))
                        _planByPrefab[planned.Prefab] = list = new List<Vector3>();
                    list.Add(CoreVectors.U(planned.Position));
                }
            }
            if (piece == null || !_planByPrefab.TryGetValue(Utils.GetPrefabName(piece.gameObject), out List<Vector3> planned2))
                return false;
            Vector3 at = piece.transform.position;
            return planned2.Any(p => Vector3.Distance(p, at) <= 0.05f);
        }

        /// <summary>The closing store's line, by what it may do about its chests.</summary>
        private string ClosingLine()
        {
            switch (StoreChoice())
            {
                case StoreTakeDown.CouriersEmptyIt:
                    return string.Format(L("$vc_store_emptying"), L(StoreHolds()));
                case StoreTakeDown.EmptyItYourself:
                    return string.Format(
                        L(_building.Storehouse.Chests.SelectMany(c => c.Contents().Keys).All(i => !StorageModule.Carried(i))
                            ? "$vc_store_emptying_gear" : "$vc_store_emptying_no_courier"), L(StoreHolds()));
                default:
                    return L("$vc_store_emptied");
            }
        }

        /// <summary>The site's work board text.</summary>
        public string Describe()
        {
            BuildOrderRecord order = Order;
            if (order == null)
            {
                return L("$vc_built_before_builders");
            }
            List<string> lines = new List<string>();
            if (order.State == BuildState.Done)
            {
                lines.Add(L("$vc_built"));
                if (IsClosingStore)
                {
                    lines.Add("<color=orange>" + ClosingLine() + "</color>");
                }
            }
            else
            {
                if (order.Kind == OrderKind.Upgrade)
                {
                    lines.Add(string.Format(L("$vc_upgrading"), order.TargetLevel, order.DoneCount, order.Total, order.TakeAwayLeft));
                }
                else if (order.Kind == OrderKind.Remove)
                {
                    lines.Add(string.Format(L("$vc_taking_down"), order.TakeAwayLeft, order.TakeAwayTotal));
                }
                else if (order.Kind == OrderKind.Repair)
                {
                    lines.Add(string.Format(L("$vc_repairing"), order.Total - order.DoneCount - order.SkippedCount));
                }
                else
                {
                    lines.Add(string.Format(L("$vc_under_construction"), order.DoneCount, order.Total));
                }
                if (order.State == BuildState.Clearing)
                {
                    lines.Add(L("$vc_site_clearing"));
                }
                else if (order.State == BuildState.Shaping)
                {
                    lines.Add(L("$vc_site_shaping"));
                }
                if (order.HasLiveClaim(Now()))
                {
                    lines.Add(string.Format(L("$vc_builder_is"), NameOf(order.Builder)));
                }
                else
                {
                    lines.Add(L(HasBuilderHut() ? "$vc_waiting_for_builder" : "$vc_needs_builder"));
                }
                if (order.Needs.Length > 0)
                {
                    lines.Add(string.Format(L("$vc_needs_list"), L(order.Needs)));
                }
                if (order.Blocked.Length > 0)
                {
                    lines.Add(string.Format(L("$vc_blocked_line"), L(order.Blocked)));
                }
                if (order.Paused)
                {
                    lines.Add("<color=orange>" + L("$vc_order_paused_line") + "</color>");
                }
                else if (order.First > 0)
                {
                    lines.Add(L("$vc_order_first_line"));
                }
            }
            if (order.SkippedCount > 0)
            {
                lines.Add(string.Format(L("$vc_skipped"), order.SkippedCount));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A builder's current job description: the hut it is building, its progress
        /// there, and how many other open orders the colony has waiting.
        /// </summary>
        public static string DescribeBuilderWork(ColonyBuilding builderHut, Citizen builder)
        {
            double now = Now();
            List<string> lines = new List<string>();
            ConstructionModule current = builder == null ? null
                : s_all.FirstOrDefault(s => s != null && s.IsValid && s.Order != null && s.Order.Builder == builder.Id && s.Order.HasLiveClaim(now));
            if (current != null)
            {
                BuildOrderRecord o = current.Order;
                string name = L(current.Building.Type?.NameToken ?? "");
                lines.Add(o.Kind == OrderKind.Remove
                    ? string.Format(L("$vc_working_on_takedown"), name, o.TakeAwayLeft)
                    : string.Format(L("$vc_working_on"), name, o.DoneCount, o.Total));
            }
            int open = s_all.Count(s => s != null && s.IsValid && s != current && s.Building.ColonyId == builderHut.ColonyId
                                        && s.Order != null && s.Order.State != BuildState.Done);
            if (open > 0)
            {
                lines.Add(string.Format(L("$vc_orders_waiting"), open));
            }
            return string.Join("\n", lines);
        }

        /// <summary>True while the colony has a builder's hut.</summary>
        private bool HasBuilderHut()
        {
            return ColonyBuilding.All.Any(b => b != null && b.IsValid && b.TypeId == "builder_hut"
                && b.ColonyId == _building.ColonyId);
        }

        private static string NameOf(string citizenId)
        {
            Citizen c = Citizen.All.FirstOrDefault(x => x != null && x.Id == citizenId);
            return c != null ? c.CitizenName : "?";
        }

        private static string L(string token) { return Localization.instance.Localize(token); }

        // --- communication with the hut's owner (a builder's team works for the hut's colony) ---

        /// <summary>Builder: requests the hut's order, claimed by this builder's team.</summary>
        public void RequestClaim(string builderId) { _nview.InvokeRPC(RpcClaim, builderId); }

        /// <summary>Builder: gives its claim back so another team can take it up.</summary>
        public void RequestRelease(string builderId) { _nview.InvokeRPC(RpcRelease, builderId); }

        /// <summary>Builder: reports whether a piece went in, fell, was gone, or would be underground.</summary>
        public void ReportPiece(int index, int outcome) { _nview.InvokeRPC(RpcPiece, index, outcome); }

        /// <summary>Builder: reports what its team's load is short of (or empty when satisfied).</summary>
        public void ReportNeeds(string needs) { _nview.InvokeRPC(RpcNeeds, needs ?? ""); }

        /// <summary>Builder: reports why it stopped (or empty when it worked normally).</summary>
        public void ReportBlocked(string what) { _nview.InvokeRPC(RpcBlocked, what ?? ""); }

        /// <summary>Cuts this hut's order from its blueprint if it has none yet.</summary>
        public void RequestCreateOrder() { _nview.InvokeRPC(RpcCreate); }

        /// <summary>Marks the hut's order built.</summary>
        public void RequestMarkBuilt(bool allPiecesPlaced) { _nview.InvokeRPC(RpcMarkBuilt, allPiecesPlaced); }

        /// <summary>Asks the hut's owner to move its order to the next stage (forward only).</summary>
        public void RequestAdvance(BuildState to) { _nview.InvokeRPC(RpcState, (int)to); }

        /// <summary>Asks the hut's owner to start this hut's upgrade to its next level.</summary>
        public void RequestUpgrade() { _nview.InvokeRPC(RpcUpgrade, DesignLevel + 1); }

        /// <summary>Asks the hut's owner to start the camp.</summary>
        public void RequestStartCamp() { _nview.InvokeRPC(RpcStartCamp); }

        /// <summary>Asks the hut's owner for an upgrade at once, its old level removed first.</summary>
        public void RequestUpgradeNow() { _nview.InvokeRPC(RpcUpgradeNow); }

        /// <summary>Undoes a started upgrade that has changed nothing yet.</summary>
        public void RequestCancelUpgrade() { _nview.InvokeRPC(RpcCancelUpgrade); }

        /// <summary>Asks the hut's owner to take the hut down.</summary>
        public void RequestTakeDown() { _nview.InvokeRPC(RpcTakeDown); }

        /// <summary>Undoes a take-down in progress.</summary>
        public void RequestCancelTakeDown() { _nview.InvokeRPC(RpcCancelTakeDown); }

        internal void TakeDownForTest(long sender)
        {
            OnTakeDown(sender);
        }

        /// <summary>Builder: the piece at this index of the take-away plan was taken away (or is already gone).</summary>
        public void ReportTaken(int index) { _nview.InvokeRPC(RpcTaken, index); }

        /// <summary>Makes this hut's own order the colony's first choice for its work teams.</summary>
        public void RequestFirst() { _nview.InvokeRPC(RpcFirst); }

        /// <summary>Sets this hut's own order aside (or lets it be taken up again).</summary>
        public void RequestPause(bool paused) { _nview.InvokeRPC(RpcPause, paused); }

        /// <summary>Finishes a repair as it stands.</summary>
        public void RequestLeaveAsIs() { _nview.InvokeRPC(RpcLeaveAsIs); }

        /// <summary>What the open pieces of the order still need, ids to amounts (empty when none).</summary>
        public Dictionary<string, int> RemainingNeeds()
        {
            Dictionary<string, int> need = new Dictionary<string, int>();
            BuildOrderRecord order = Order;
            if (order == null || order.State == BuildState.Done || Creative.BuildersFree())
            {
                return need;
            }
            IReadOnlyList<PlannedPiece> plan = Plan;
            for (int i = 0; i < plan.Count && i < order.Total; i++)
            {
                if (order.IsOpen(i) && plan[i].IsValid)
                {
                    NeedsTally.Add(need, PiecePlacer.Needs(plan[i].Prefab));
                }
            }
            return need;
        }

        // --- host side ---

        /// <summary>The game's clock, seconds; without a network the process clock.</summary>
        public static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        private void OnClaim(long sender, string builder)
        {
            Change(order =>
            {
                if (order.State == BuildState.Done || order.Paused || !order.TryClaim(builder, Now()))
                {
                    return false;
                }
                if (order.State == BuildState.None && order.Kind == OrderKind.Remove)
                {
                    // A taken-away hut's pieces are waiting where they stand: no ground to level.
                    order.Advance(BuildState.Building);
                }
                else if (order.State == BuildState.None)
                {
                    order.Advance(BuildState.Clearing);
                    if (float.IsNaN(order.Ground))
                    {
                        order.Ground = SiteSurvey.Target(Plan, transform.position);
                    }
                }
                return true;
            });
        }

        private void OnState(long sender, int state)
        {
            Change(order =>
            {
                if (Enum.IsDefined(typeof(BuildState), state)
                    && order.State != BuildState.Done
                    && order.Advance((BuildState)state))
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: {(BuildState)state}");
                    return true;
                }
                return false;
            });
        }

        private void OnRelease(long sender, string builder)
        {
            Change(order =>
            {
                order.Release(builder);
                return true;
            });
        }

        private void OnPiece(long sender, int index, int outcome)
        {
            Change(order =>
            {
                if (outcome == PieceDone)
                {
                    order.MarkDone(index);
                }
                else if (outcome == PieceFailed && order.MarkFailed(index))
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: piece {index} is skipped after falling 3 times");
                }
                else if (outcome == PieceGone && order.State != BuildState.Done)
                {
                    order.MarkGone(index);
                }
                else if (outcome == PieceUnderground && order.IsOpen(index))
                {
                    order.MarkSkipped(index);
                    Log.Info($"{_building.TypeId} {_building.Id}: piece {index} would be underground here; left out");
                }
                return true;
            });
        }

        private void OnBlocked(long sender, string what)
        {
            Change(order =>
            {
                if (order.Blocked == what || order.State == BuildState.Done)
                {
                    return false;
                }
                order.Blocked = what;
                return true;
            });
        }

        private void OnNeeds(long sender, string needs)
        {
            Change(order =>
            {
                if (order.Needs == needs || order.State == BuildState.Done)
                {
                    return false;
                }
                order.Needs = needs;
                return true;
            });
        }

        private void OnCreate(long sender)
        {
            if (IsValid && _nview.IsOwner() && Order == null && Allowed(sender))
            {
                CreateOrder();
            }
        }

        /// <summary>True when the sender may manage the colony; otherwise the sender is told so.</summary>
        private bool Allowed(long sender)
        {
            if (ColonyPermissions.SenderMayManage(_building, sender))
            {
                return true;
            }
            Tell(sender, "$vc_not_your_colony");
            return false;
        }

        /// <summary>Owner only: says a line to the machine that asked.</summary>
        private void Tell(long sender, string token)
        {
            _nview.InvokeRPC(sender, RpcMessage, token);
        }

        private void OnMessage(long sender, string token)
        {
            Gui.Windows.Reply(Localization.instance.Localize(token));
        }

        private void OnUpgrade(long sender, int target)
        {
            if (!IsValid || !_nview.IsOwner() || target != DesignLevel + 1 || !Allowed(sender))
            {
                return;
            }
            UpgradeLock locked = UpgradeCheck();
            if (locked != UpgradeLock.None)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: upgrade to level {target} refused ({locked})");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            UpgradePreview preview = PreviewUpgrade();
            if (preview == null || preview.Site.Colour == SiteColour.Red)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: upgrade to level {target} refused "
                    + $"({(preview == null ? "no design" : preview.Site.Red.ToString())})");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            CreateUpgrade(target);
        }

        private void OnUpgradeNow(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender))
            {
                return;
            }
            bool testWorld = ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName());
            if (!testWorld && !Creative.OwnerAccepts(_building, sender))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: an upgrade at once from {sender} refused: not a test world, not creative");
                Tell(sender, "$vc_creative_refused");
                return;
            }
            UpgradeAtOnce(sender, false);
        }

        /// <summary>
        /// The at-once upgrade: an upgrade order is created when none runs, the old
        /// pieces are removed, then the new level finishes. A request while one runs
        /// is queued.
        /// </summary>
        private void UpgradeAtOnce(long sender, bool creative)
        {
            if (IsTakingDown)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not upgraded at once");
                Tell(sender, "$vc_upgrade_lock_takedown");
                return;
            }
            if (_upgradingAtOnce)
            {
                _upgradesWaiting++;
                return;
            }
            if (_finishingNow || _preparingNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            if (IsCamp && Order == null && !TryStartCamp(out _))
            {
                return;
            }
            if (!IsUpgrading)
            {
                if (creative && !IsCamp)
                {
                    UpgradeLock locked = UpgradeCheck(true);
                    if (locked != UpgradeLock.None)
                    {
                        Log.Info($"{_building.TypeId} {_building.Id}: creative upgrade refused ({locked})");
                        Tell(sender, CreativeLockToken(locked));
                        return;
                    }
                    UpgradePreview preview = PreviewUpgrade();
                    if (preview == null || preview.Site.Colour == SiteColour.Red)
                    {
                        Log.Info($"{_building.TypeId} {_building.Id}: creative upgrade refused ("
                            + (preview == null ? "no design" : preview.Site.Red.ToString()) + ")");
                        Tell(sender, preview == null ? "$vc_upgrade_refused"
                            : SiteText.RedToken(preview.Site.Red));
                        return;
                    }
                }
                if (DesignLevel >= 5 || !CreateUpgrade(DesignLevel + 1))
                {
                    return;
                }
            }
            int removed = TakeAwayAllNow();
            StartCoroutine(UpgradeAtOnceRun(sender, creative, removed));
        }

        private System.Collections.IEnumerator UpgradeAtOnceRun(long sender, bool creative, int removed)
        {
            _upgradingAtOnce = true;
            try
            {
                yield return FinishAfterRemoval(removed);
                for (float waited = 0f; IsValid && (_finishingNow || (Order != null && Order.State != BuildState.Done))
                    && waited < 180f; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            finally
            {
                _upgradingAtOnce = false;
            }
            if (_upgradesWaiting > 0 && IsValid)
            {
                _upgradesWaiting--;
                UpgradeAtOnce(sender, creative);
            }
        }

        private static string CreativeLockToken(UpgradeLock locked)
        {
            switch (locked)
            {
                case UpgradeLock.MaxLevel: return "$vc_upgrade_lock_max";
                case UpgradeLock.NotFinished: return "$vc_upgrade_lock_unfinished";
                case UpgradeLock.TakingDown: return "$vc_upgrade_lock_takedown";
                case UpgradeLock.TownHallTooLow: return "$vc_creative_hall_limit";
                default: return "$vc_upgrade_lock_running";
            }
        }

        /// <summary>Asks the hut's owner to prepare the site at once.</summary>
        public void RequestPrepareNow()
        {
            if (IsValid) _nview.InvokeRPC(RpcPrepareNow);
        }

        private void OnPrepareNow(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Creative.BuildersFree())
            {
                return;
            }
            BuildOrderRecord order = Order;
            if (order == null || (order.State != BuildState.Clearing && order.State != BuildState.Shaping))
            {
                return;
            }
            PrepareSiteNow();
        }

        /// <summary>
        /// Clears and levels the site's ground at once, then moves the order on to building.
        /// </summary>
        public void PrepareSiteNow()
        {
            BuildOrderRecord order = Order;
            if (_preparingNow || !IsValid || !_nview.IsOwner() || order == null
                || order.State == BuildState.Done || order.Kind == OrderKind.Remove)
            {
                return;
            }
            int cleared = ClearSiteNow();
            List<Vector3> levels = new List<Vector3>();
            List<Vector3> smooths = new List<Vector3>();
            bool flatten = PlanFlatten(order, levels, smooths);
            Log.Info($"{_building.TypeId} {_building.Id}: the site prepared at once (creative): {cleared} things cleared, {levels.Count} spots levelled");
            StartCoroutine(PrepareThenBuild(flatten, levels, smooths, order.Ground));
        }

        private System.Collections.IEnumerator PrepareThenBuild(
            bool flatten, List<Vector3> levels, List<Vector3> smooths, float ground)
        {
            _preparingNow = true;
            try
            {
                if (flatten)
                {
                    yield return Flatten(levels, smooths, ground);
                }
            }
            finally
            {
                _preparingNow = false;
            }
            if (IsValid)
            {
                RequestAdvance(BuildState.Building);
            }
        }

        /// <summary>
        /// Puts the hut up at once and upgrades it at once, level by level, until it
        /// reaches the asked level or stops rising; then mends what is missing.
        /// </summary>
        public System.Collections.IEnumerator BuildToLevelAtOnce(int level)
        {
            // The order is cut shortly after placing: wait for it, bounded.
            float waited = 0f;
            while (IsValid && Order == null && waited < CampCheckSeconds)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            if (!IsValid || Order == null)
            {
                yield break;
            }
            FinishNow();
            waited = 0f;
            while (IsValid && (_finishingNow || Order == null || Order.State != BuildState.Done) && waited < 180f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            while (IsValid && DesignLevel < level)
            {
                int was = DesignLevel;
                UpgradeAtOnce(ZNet.GetUID(), true);
                yield return null;
                waited = 0f;
                while (IsValid && (_upgradingAtOnce || _finishingNow) && waited < 180f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                if (DesignLevel == was)
                {
                    break;
                }
            }
            yield return new WaitForSeconds(2f);
            if (IsValid)
            {
                MendNow();
            }
            Log.Info($"{_building.TypeId} {_building.Id}: placed already built, level {DesignLevel} (asked for {level})");
        }

        /// <summary>Levels the ground, up to three passes while spots remain, then smooths it.</summary>
        private System.Collections.IEnumerator Flatten(List<Vector3> levels, List<Vector3> smooths, float ground)
        {
            for (int pass = 0; pass < 3 && levels.Count > 0; pass++)
            {
                foreach (Vector3 spot in levels)
                {
                    GroundShaper.Level(spot);
                    yield return new WaitForSeconds(FinishStepSeconds);
                }
                yield return new WaitForSeconds(1f);
                levels = GroundOps(ground).Select(o => CoreVectors.U(o.Position)).ToList();
            }
            foreach (Vector3 spot in smooths)
            {
                GroundShaper.Smooth(spot);
                yield return new WaitForSeconds(FinishStepSeconds);
            }
            yield return new WaitForSeconds(FinishStepSeconds);
        }

        /// <summary>
        /// The flattening plan, cut from the order's target ground and the surface
        /// at every spot: false when this site needs no flattening at all.
        /// </summary>
        private bool PlanFlatten(BuildOrderRecord order, List<Vector3> levels, List<Vector3> smooths)
        {
            if (order.State == BuildState.Building || order.State == BuildState.Done
                || float.IsNaN(order.Ground) || !GroundShaper.Ready)
            {
                return false;
            }
            if (SiteFootprint == null)
            {
                return false;
            }
            levels.AddRange(GroundOps(order.Ground).Select(o => CoreVectors.U(o.Position)));
            smooths.AddRange(SmoothSpots().Select(s => new Vector3(s.X, (SiteSurvey.GroundAt(s.X, s.Z) + order.Ground) / 2f, s.Z)));
            return true;
        }

        /// <summary>
        /// Removes this hut's builder pieces inside its build range. Returns how many were removed.
        /// </summary>
        public int RemoveBuilderPieces()
        {
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, BuildRange, near);
            int removed = 0;
            foreach (Piece piece in near)
            {
                if (piece != null && PiecePlacer.SiteOf(piece.gameObject) == _building.Id)
                {
                    ZNetView z = piece.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && !z.IsOwner())
                    {
                        z.ClaimOwnership();
                    }
                    ZNetScene.instance.Destroy(piece.gameObject);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Removes (or, with <paramref name="remove"/> false, only counts) this hut's
        /// pieces within its build range that its plan does not account for.
        /// </summary>
        public int RemoveLeftovers(bool remove = true)
        {
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, BuildRange, near);
            int removed = 0;
            foreach (Piece piece in near)
            {
                if (piece != null && piece.gameObject != gameObject
                    && PiecePlacer.SiteOf(piece.gameObject) == _building.Id && !MatchesPlan(piece))
                {
                    if (!remove)
                    {
                        removed++;
                        continue;
                    }
                    ZNetView z = piece.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && !z.IsOwner())
                    {
                        z.ClaimOwnership();
                    }
                    Log.Info(($"{_building.TypeId} {_building.Id}: removed the leftover {Utils.GetPrefabName(piece.gameObject)} at {piece.transform.position}"));
                    ZNetScene.instance.Destroy(piece.gameObject);
                    removed++;
                }
            }
            return removed;
        }
    }
}
