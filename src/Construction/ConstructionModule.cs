/*
 * Keeps each colony building's build, upgrade, repair or take-down order, plus its plan and any
 * house record, on the object's ZDO, and reads them back through caches keyed by the stored text
 * or bytes. Awake binds every RPC name to its handler and adds the module to a shared static list,
 * which OpenOrders and CurrentFor read to rank a colony's open orders. On Start, only the owner of
 * a building placed in this session sets it up. A town hall waits to be founded before starting
 * its camp. In a house world, a hut either becomes a house from its hand-over or is taken away.
 * Any other building gets a fresh order. The coroutines poll once a second until the building has
 * a colony id before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Gui;

namespace VikingColonies.Construction
{
    public partial class ConstructionModule : MonoBehaviour
    {
        /// <summary>
        /// Keys under which the order record, the packed plan and the packed pieces to take away
        /// are stored on the ZDO; Order, Plan and TakeAwayPlan read them back.
        /// </summary>
        public const string OrderKey = "vc_order";
        public const string PlanKey = "vc_plan";
        public const string TakeAwayKey = "vc_takeaway";
        internal int HouseRefusalsForTest { get; private set; }
        private const string PrevPlanKey = "vc_plan_prev";
        private const string PrevOrderKey = "vc_order_prev";
        private const string EarthKey = "vc_earth_level";
        /// <summary>
        /// Outcome codes for one planned piece, kept as plain ints.
        /// </summary>
        public const int PieceDone = 0;
        public const int PieceFailed = 1;
        public const int PieceGone = 2;
        public const int PieceUnderground = 3;
        /// <summary>
        /// RPC names bound in Awake; a sender must use the same name and argument types as the
        /// registration, or the call reaches no handler.
        /// </summary>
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
        private const string RpcNotFirst = "vc_OrderNotFirst";
        private const string RpcPause = "vc_OrderPause";
        private const string RpcLeaveAsIs = "vc_OrderLeaveAsIs";
        private const string RpcRemoved = "vc_OrderPieceRemoved";
        private const string RpcPutBack = "vc_OrderPutBack";
        private const string RpcStartCamp = "vc_CampStart";
        private const string RpcCreative = "vc_Creative";
        private const string RpcPrepareNow = "vc_PrepareNow";
        /// <summary>
        /// Used both as the repeat interval of the town hall's CampTick and as the longest wait, in
        /// seconds, for a colony id in StartCampOnceFounded.
        /// </summary>
        private const float CampCheckSeconds = 15f;
        private const string RpcMessage = "vc_ConstructionMessage";
        private const float FinishStepSeconds = 0.25f;

        private VikingColonies.Buildings.ColonyBuilding _building;
        private List<PlannedPiece> _planIndexed;
        private IReadOnlyList<PlannedPiece> _footprintPlan;
        private IReadOnlyList<PlannedPiece> _landingsPlan;
        private Footprint _siteFootprint;
        private bool _placedFree;                           // placed with no cost: nothing is given back when it is taken away
        private int _campRedFor;
        private IReadOnlyList<PlannedPiece> _roomPlan;
        private Footprint _roomFootprint;
        private HouseRecord _outlinesOf;
        private Footprint _houseRoom;
        private Footprint _houseSite;
        private bool _finishingNow;
        private bool _preparingNow;
        private const int PutBackFailed = -1;
        private const int PutBackNotTaken = -2;
        private const string RpcRaiseAllOrder = "vc_RaiseAllOrder";
        private bool _upgradingAtOnce;
        private int _upgradesWaiting;
        internal static int BusyRefusalsForTest;
        internal static int StoreFullRefusalsForTest;
        private bool _finishing;
        private const float ChestWaitSeconds = 5f;
        private HashSet<ZDOID> _dropsBefore;

        /// <summary>
        /// Holds only modules whose view was valid in Awake; OnDestroy removes them again.
        /// </summary>
        public static IReadOnlyList<ConstructionModule> All => s_all;
        private const int EarthPerFrame = 4;
        private bool _designMovesLooked;
        /// <summary>
        /// Repeat interval of HouseLook, set in Awake.
        /// </summary>
        internal const float HouseLookSeconds = 10f;
        private const float HouseFactsSeconds = 2f;
        private const int ShortLooksToLower = 2;
        private HouseRoomFacts _houseFacts;
        private bool _houseFactsReady;
        private int _houseShortLooks;
        private const string RpcRaise = "vc_OrderRaise";
        private const string RpcRaiseDone = "vc_RaiseDone";
        private string _savedCostText;
        private int _savedCostLevel;
        private Dictionary<string, int> _savedCost;
        private bool _raiseScanning;
        private const string RpcHouseRescan = "vc_HouseRescan";
        private const int RescanWhyMost = 80;
        private const float RescanCheckSeconds = 0.5f;
        private const string RescanMendedWhy = "mended";
        private bool _rescanning;
        private bool _rescanAgain;
        private bool _rescanToldWait;
        private bool _rescanToldNotRun;
        internal const string HouseMendToken = "$vc_house_problem_mend";
        private Coroutine _rescanWatch;
        private const string RpcHouseBroken = "vc_HouseBroken";
        private const string RpcHousePutBackClaim = "vc_HousePutBackClaim";
        private const string RpcHousePutBack = "vc_HousePutBack";

        /// <summary>The colony's open building orders, in work order.</summary>
        public static List<ConstructionModule> OpenOrders(string colonyId)
        {
            // Maps each building id to the first module found for it, so one building never gives
            // two rows, and maps each sorted row back to its module.
            var seen = new Dictionary<string, ConstructionModule>();
            var rows = new List<WorkOrderRow>();
            foreach (var m in s_all)
            {
                // Only valid modules of this colony that hold an order are taken; anything else
                // leaves o null and is skipped.
                var o = m != null && m.IsValid && m.Building != null && m.Building.ColonyId == colonyId
                    ? m.Order : null;
                // Done orders and a second module for an already seen building are left out.
                if (o == null || o.State == BuildState.Done || seen.ContainsKey(m.Building.Id)) continue;
                seen[m.Building.Id] = m;
                // The row carries only what the sort is given; a town hall's camp order is flagged
                // Later.
                rows.Add(new WorkOrderRow { BuildingId = m.Building.Id, First = o.First, Paused = o.Paused,
                    Created = o.Created, Later = m.IsCamp});
            }
            // Example: open orders on A and B, with C done, give rows A and B; the sorted ids map
            // back through seen to their modules.
            return WorkOrderList.Sorted(rows).Select(r => seen[r.BuildingId]).ToList();
        }

        /// <summary>The order a builder works now: the one he has already claimed, then the first one not paused,
        /// else none. Remove orders are left out.</summary>
        public static ConstructionModule CurrentFor(VikingColonies.Buildings.ColonyBuilding builderHut, string builderId)
        {
            // With no hut there is no colony to look in.
            if (builderHut == null) return null;
            // Remove orders are dropped before either pick, so a builder is never handed a
            // take-down here.
            var open = OpenOrders(builderHut.ColonyId).Where(s => s.Order.Kind != OrderKind.Remove).ToList();
            // An empty builderId never matches a claim, so the pick falls through to the first
            // unpaused order; if every order is paused the result is null.
            return open.FirstOrDefault(s => builderId.Length > 0 && s.Order.Builder == builderId)
                ?? open.FirstOrDefault(s => !s.Order.Paused);
        }

        public VikingColonies.Buildings.ColonyBuilding Building => _building;
        /// <summary>
        /// Every ZDO read in this class checks this first and falls back to null, empty or zero.
        /// </summary>
        public bool IsValid => _nview != null && _nview.IsValid();
        private ZNetView _nview;

        private void Awake()
        {
            _building = GetComponent<VikingColonies.Buildings.ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            // Without a valid view nothing is registered, no timer starts and the module is never
            // added to the shared list, so OpenOrders never sees it.
            if (!IsValid)
            {
                return;
            }
            // The type arguments fix what each call must pass; for example, the put-back RPC needs
            // two ints, a string and a long in that order.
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
            _nview.Register<int>(RpcRaise, OnRaise);
            _nview.Register<int>(RpcRaiseDone, OnRaiseDone);
            _nview.Register<int>(RpcRaiseAllOrder, OnRaiseAllOrder);
            _nview.Register(RpcUpgradeNow, OnUpgradeNow);
            _nview.Register(RpcCancelUpgrade, OnCancelUpgrade);
            _nview.Register(RpcTakeDown, OnTakeDown);
            _nview.Register(RpcCancelTakeDown, OnCancelTakeDown);
            _nview.Register<int>(RpcTaken, OnTaken);
            _nview.Register<int, int, string, long>(RpcPutBack, OnPutBack);
            _nview.Register(RpcFirst, OnFirst);
            _nview.Register(RpcNotFirst, OnNotFirst);
            _nview.Register<bool>(RpcPause, OnPause);
            _nview.Register(RpcLeaveAsIs, OnLeaveAsIs);
            _nview.Register<int>(RpcRemoved, OnRemoved);
            _nview.Register(RpcStartCamp, OnStartCamp);
            _nview.Register<int>(RpcCreative, OnCreative);
            _nview.Register(RpcPrepareNow, OnPrepareNow);
            _nview.Register<string>(RpcHouseRescan, OnHouseRescan);
            _nview.Register<string, string>(RpcHouseBroken, OnHouseBroken);
            _nview.Register<string>(RpcHousePutBackClaim, OnHousePutBackClaim);
            _nview.Register<string>(RpcHousePutBack, OnHousePutBack);
            // Added only after all handlers are bound, so a listed module can already answer its
            // RPCs.
            s_all.Add(this);
            // Only a town hall runs the camp timer.
            if (_building != null && _building.IsTownHall)
            {
                // Each timer's first run is delayed by a random span, so buildings loaded together
                // do not all check in the same frame.
                InvokeRepeating(nameof(CampTick), ModRandom.Range("jitter", "camp", 5f, 20f), CampCheckSeconds);
            }
            // The repair check repeats every 60 seconds after a 20 to 80 second start.
            InvokeRepeating(nameof(RepairCheck), ModRandom.Range("jitter", "repair", 20f, 80f), 60f);
            InvokeRepeating(nameof(HouseLook), ModRandom.Range("jitter", "houselook", 3f, 13f), HouseLookSeconds);
        }

        private void Start()
        {
            // Set-up runs only on the owner, only for a building placed this session and only
            // while no order is stored, so a loaded or already set-up building never gets a second
            // order.
            if (!IsValid || !_nview.IsOwner() || !_building.PlacedThisSession || Order != null)
            {
                return;
            }
            // Taken before branching so that both the camp path and the ordinary path can use it;
            // zero or less means no creative level.
            int creativeLevel = CreativePlacing.TakeFor(_building);
            // A town hall gets no order here; its camp starts once founded, and a creative level
            // is applied through the hall.
            if (IsCamp)
            {
                StartCoroutine(StartCampOnceFounded());
                if (creativeLevel > 0) StartCoroutine(CreativeHallOnceFounded(creativeLevel));
                return;
            }
            // House handling applies only where HouseHuts.LiveIn allows it; without a network
            // instance an empty world name is passed.
            if (HouseHuts.LiveIn(ZNet.instance != null ? ZNet.instance.GetWorldName() : ""))
            {
                // Set before either house branch, so TakeAwayPlaced knows whether to give the cost
                // back.
                _placedFree = Creative.WorldNoBuildCost() || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat());
                // A hand-over ready for this hut turns it into a house at once, with no order to
                // build.
                if (HousePlacing.TakeFor(_building, out var rec, out var pieces))
                {
                    BecomeHouse(rec, pieces);
                    return;
                }
                // A hand-over that was due but missed removes the hut and tells the local player.
                if (HousePlacing.MissedFor(_building))
                {
                    Log.Info($"vc_house: hand-over missed for {_building.Id} {_building.TypeId} at {transform.position}: the chest is taken away");
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vc_house_missed"));
                    }
                    TakeAwayPlaced();
                    return;
                }
            }
            // Every other building gets a fresh order; a creative level builds it straight to that
            // level, otherwise only the builder tips follow.
            CreateOrder();
            if (creativeLevel > 0)
            {
                StartCoroutine(CreativeBuildOnceJoined(creativeLevel));
                return;
            }
            StartCoroutine(BuilderTipOnceJoined());
        }

        /// <summary>Stores the house record and its pieces on the hut, with an order that is already built.</summary>
        private void BecomeHouse(HouseRecord rec, List<HousePiece> pieces)
        {
            // A null piece list becomes empty, so packing and the logged count still work.
            pieces = pieces ?? new List<HousePiece>();
            var z = _nview.GetZDO();
            z.Set("vc_house", rec.Encode());
            z.Set("vc_house_pieces", HouseRecord.PackPieces(pieces));
            // The order is marked built before it is stored, so the hut starts with no building
            // work.
            var o = new BuildOrderRecord { Created = Now(), TargetLevel = 1, Watched = true };
            o.MarkBuilt();
            z.Set(OrderKey, o.Encode());
            Log.Info($"vc_house: {_building.Id} {_building.TypeId} became a house hut cells={rec.Shape?.Count ?? 0} " +
                     $"doors={rec.Doors.Count} openings={RoomEdges.Gaps(rec.Openings).Count} pieces={pieces.Count}");
            // The clash check waits until the hut has joined a colony.
            StartCoroutine(HouseOnceJoined());
        }

        private System.Collections.IEnumerator HouseOnceJoined()
        {
            // Polls once a second, at most 15 times; if no colony id arrives, nothing more
            // happens.
            for (float waited = 0f; IsValid && string.IsNullOrEmpty(_building.ColonyId) && waited < 15f; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || string.IsNullOrEmpty(_building.ColonyId)) yield break;
            var mine = House;
            if (mine == null || mine.Shape == null) yield break;
            var myId = _nview.GetZDO().m_uid;
            // A clash is another valid house hut. When that hut has no readable record, its chest
            // lying inside this shape counts. Otherwise the shapes must share cells, and
            // HouseHuts.ComesDown, given both scan times and both ZDO ids, must pick this hut.
            var clash = s_all.FirstOrDefault(other => other != null && other != this && other.IsValid && other.IsHouse &&
                (other.House == null
                    ? HouseHuts.ChestIn(mine.Shape, CoreVectors.V(other.transform.position))
                    : other.House.Shape != null && mine.Shape.Shares(other.House.Shape) &&
                      HouseHuts.ComesDown(mine.ScannedAt, myId.UserID, myId.ID,
                          other.House.ScannedAt, other.ZdoId.UserID, other.ZdoId.ID)));
            // On a clash this hut is removed, with its cost given back unless it was placed free,
            // and the local player is told which hut holds the room.
            if (clash != null)
            {
                Log.Info($"vc_house: room taken by {clash.Building.Id}: {_building.Id} comes down");
                var word = Saga.HutWord(clash.Building);
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        Config.Words.Format("$vc_house_taken", Localization.instance.Localize(word)));
                }
                TakeAwayPlaced();
                yield break;
            }
            // With no clash the house is told to the colony saga and the tips are shown as for a
            // building placed built.
            Saga.Tell(_building, _building.ColonyId, "house", Saga.HutWord(_building), mine.By ?? "");
            ShowPlacedTips(true);
            yield break;
        }

        private void OnDestroy()
        {
            // Removal keeps OpenOrders and All from returning destroyed modules.
            s_all.Remove(this);
        }

        /// <summary>This hut's ZDO id, or none when it is not valid.</summary>
        internal ZDOID ZdoId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        /// <summary>Removes the placed piece, giving its resources back unless it was placed for free.</summary>
        private void TakeAwayPlaced()
        {
            var piece = GetComponent<Piece>();
            // Resources drop only when a piece exists and it was not placed free; the object is
            // destroyed through ZNetScene either way.
            if (piece != null && !_placedFree)
            {
                piece.DropResources(null);
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        private System.Collections.IEnumerator CreativeBuildOnceJoined(int level)
        {
            for (float waited = 0f; IsValid && string.IsNullOrEmpty(_building.ColonyId) && waited < 15f; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || string.IsNullOrEmpty(_building.ColonyId)) yield break;
            // The colony owner must accept creative placing for this player's UID; otherwise the
            // order stays a normal build.
            if (!Creative.OwnerAccepts(_building, ZNet.GetUID()))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: placed built at level {level}: refused (not creative here)");
                yield break;
            }
            // The requested level is capped by the hall's hut cap; for example, a request for
            // level 4 where the cap allows 3 builds to 3.
            int most = CreativeRules.MaxPlacedLevel(false, HallRules.PerksOf(_building.ColonyId).HutCap);
            yield return BuildToLevelAtOnce(Mathf.Min(level, most));
            if (IsValid) ShowPlacedTips(true);
        }

        private System.Collections.IEnumerator CreativeHallOnceFounded(int level)
        {
            var hall = GetComponent<TownHallModule>();
            float waited = 0f;
            // Waits up to 30 seconds, one second at a time, for the hall to be founded.
            while (IsValid && hall != null && !hall.Founded && waited < 30f)
            {
                yield return new WaitForSeconds(1f);
                waited++;
            }
            if (!IsValid || hall == null || !hall.Founded) yield break;
            if (!Creative.OwnerAccepts(_building, ZNet.GetUID()))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: placed at level {level}: refused (not creative here)");
                yield break;
            }
            // The hall is asked to set its level first. The loop then waits up to 10 seconds, in
            // half-second steps, for the building's level to reach it. The build runs even if it
            // never does.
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
            for (float waited = 0f; IsValid && string.IsNullOrEmpty(_building.ColonyId) && waited < 15f; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            if (!IsValid || string.IsNullOrEmpty(_building.ColonyId)) yield break;
            // Tips for a building placed unbuilt, after it has joined a colony.
            ShowPlacedTips(false);
        }

        /// <summary>The tips shown near a freshly placed building.</summary>
        private void ShowPlacedTips(bool placedBuilt)
        {
            // TipRules is given whether this is a builder hut, whether it is a storehouse,
            // HasBuilderHut and whether it was placed built; its result is a flag set tested bit
            // by bit. The mead hall tip does not depend on it.
            var need = TipRules.TipsForPlaced(_building.TypeId == "builder_hut", _building.IsStorehouse,
                HasBuilderHut(), placedBuilt);
            if ((need & PlacedTips.Builder) != 0) HuginTips.ShowNear(transform.position, "vc_tip_builder");
            if ((need & PlacedTips.Storehouse) != 0) HuginTips.ShowNear(transform.position, "vc_tip_storehouse");
            if (_building.IsMeadHall) HuginTips.ShowNear(transform.position, "vc_tip_meadhall");
        }

        /// <summary>The build record, or null when there is none.</summary>
        public BuildOrderRecord Order
        {
            get
            {
                // An invalid view gives no order rather than a read from a missing ZDO.
                if (!IsValid) return null;
                string text = _nview.GetZDO().GetString(OrderKey, "");
                // Decoding goes through a cache keyed by the stored text, so an unchanged record
                // is not decoded again on every read.
                return _orderCache.Get(text);
            }
        }

        public bool IsHouse => IsValid && HouseRecord.IsHouseText(_nview.GetZDO().GetString("vc_house", ""));
        /// <summary>The stored room the house is built to: null on any other building.</summary>
        public HouseRecord House
        {
            get
            {
                if (!IsValid) return null;
                string text = _nview.GetZDO().GetString("vc_house", "");
                return _houseCache.Get(text);
            }
        }
        /// <summary>The house's stored pieces.</summary>
        public List<HousePiece> HousePieces
        {
            get
            {
                // Non-house huts, and a cache result of null, both give the shared empty list.
                if (House == null) return s_noHousePieces;
                return _housePiecesCache.Get(_nview.GetZDO().GetByteArray("vc_house_pieces"), HouseRecord.UnpackPieces) ?? s_noHousePieces;
            }
        }

        /// <summary>True when this is a house hut and the path is refused; each refused path is logged once.</summary>
        private bool HouseGuard(string path)
        {
            // Non-house huts always pass. For a house hut every call counts a refusal and the
            // first refused path is kept. _houseRefused keeps each path logged only once.
            if (!IsHouse) return false;
            if (HouseFirstRefusedForTest.Length == 0) HouseFirstRefusedForTest = path;
            HouseRefusalsForTest++;
            if (_houseRefused.Add(path))
            {
                Log.Info($"vc_house: refused {path} for {(_building != null ? _building.Id : "?")}");
            }
            return true;
        }

        public bool IsBuilt
        {
            get
            {
                var o = Order;
                // An order counts as built when there is none, when it is done, when it is a
                // repair or remove order, or when its plan is empty; so repairs and take-downs
                // never show the building as unbuilt.
                return o == null || o.State == BuildState.Done || o.Kind == OrderKind.Repair
                    || o.Kind == OrderKind.Remove || Plan.Count == 0;
            }
        }

        public bool IsRepairing { get { var o = Order; return o != null && o.Kind == OrderKind.Repair && o.State != BuildState.Done; } }
        /// <summary>The stored plan of the build.</summary>
        public IReadOnlyList<PlannedPiece> Plan
        {
            get
            {
                byte[] b = IsValid ? _nview.GetZDO().GetByteArray(PlanKey) : null;
                // Missing or empty bytes give the shared empty plan; otherwise the bytes are
                // unpacked and decoded, cached by the byte array.
                if (b == null || b.Length == 0) return s_noPlan;
                return _planCache.Get(b, x => PlanCodec.Decode(PlanStore.Unpack(x)));
            }
        }

        /// <summary>The stored pieces to take away.</summary>
        public IReadOnlyList<PlannedPiece> TakeAwayPlan
        {
            get
            {
                byte[] b = IsValid ? _nview.GetZDO().GetByteArray(TakeAwayKey) : null;
                if (b == null || b.Length == 0) return s_noPlan;
                return _takeAwayCache.Get(b, x => PlanCodec.Decode(PlanStore.Unpack(x)));
            }
        }

        public bool IsTakingDown { get { var o = Order; return o != null && o.Kind == OrderKind.Remove && o.State != BuildState.Done; } }
        /// <summary>
        /// Needs both the take-down rules and an empty storehouse.
        /// </summary>
        public bool MayTakeDown => MayTakeDownOnceEmpty && StoreEmpty;
        public bool MayTakeDownOnceEmpty
        {
            get
            {
                var o = Order;
                // The rules are given whether it is a town hall, whether it has an order and
                // whether that order is done.
                return _building != null
                    && TakeDownRules.MayTakeDown(_building.IsTownHall, o != null, o != null && o.State == BuildState.Done, true);
            }
        }
        public bool IsClosingStore => IsValid && _nview.GetZDO().GetBool("vc_store_closing", false);

        /// <summary>How a storehouse may be taken down: at once when empty, else by what its workers and goods allow.</summary>
        public StoreTakeDown StoreChoice()
        {
            // An empty store is taken down at once. Otherwise staffed counts citizens plus roster
            // entries, and noneCarried holds when no item in any chest is a carried kind.
            if (StoreEmpty) return StoreTakeDown.Now;
            var workers = _building.GetComponent<WorkerModule>();
            bool staffed = workers != null && workers.Workers(out var citizens, out var roster) && citizens.Count + roster.Count > 0;
            bool noneCarried = _building.Storehouse.Chests.SelectMany(c => c.Contents().Keys).All(i => !StorageModule.Carried(i));
            return TakeDownRules.ForStore(false, staffed, noneCarried);
        }

        public bool StoreEmpty
        {
            get
            {
                // A building with no storehouse counts as empty.
                if (_building == null || _building.Storehouse == null) return true;
                return _building.Storehouse.Chests.All(c => c.Contents().Count == 0);
            }
        }

        /// <summary>The three biggest stocks the storehouse holds, for a message.</summary>
        public string StoreHolds()
        {
            if (_building == null || _building.Storehouse == null) return "";
            var held = new Dictionary<string, int>();
            foreach (var chest in _building.Storehouse.Chests)
            {
                foreach (var kv in chest.Contents())
                {
                    // Sums each item across chests; for example, 10 wood in one chest and 5 in
                    // another give wood 15.
                    held[kv.Key] = (held.TryGetValue(kv.Key, out var n) ? n : 0) + kv.Value;
                }
            }
            // The sums are wrapped as one unnamed chest, so ColonyStock.Totals ranks the whole
            // store at once.
            var lines = ColonyStock.Totals(new[] { new ChestCount("", held) });
            var top = new Dictionary<string, int>();
            foreach (var line in lines.Take(3))
            {
                top[line.Item] = line.Total;
            }
            // Only the first three lines are described; an ellipsis marks that more exist.
            return PiecePlacer.DescribeItems(top) + (lines.Count > 3 ? "…" : "");
        }

        public bool IsUpgrading { get { var o = Order; return o != null && o.Kind == OrderKind.Upgrade && o.State != BuildState.Done; } }
        /// <summary>
        /// Cancelling is allowed only while upgrading and before the order is marked Changed.
        /// </summary>
        public bool CanCancelUpgrade { get { var o = Order; return IsUpgrading && !o.Changed; } }
        public bool IsCamp => _building != null && _building.IsTownHall;
        public int CampLevel => IsValid ? _nview.GetZDO().GetInt("vc_camp_level", 0) : 0;
        public string CampWaits => IsValid ? _nview.GetZDO().GetString("vc_camp_waits", "") : "";
        /// <summary>
        /// A camp's designs follow its camp level; any other building's follow its own level.
        /// </summary>
        private int DesignLevel => IsCamp ? CampLevel : _building.Level;

        public bool HasCampDesign(int level)
        {
            return IsCamp && BlueprintLibrary.For(_building.Type, level, out _) != null;
        }

        /// <summary>Whether a design exists for the level after the building's current one.</summary>
        public bool HasNextDesign => _building != null && _building.Type != null
                                     && BlueprintLibrary.For(_building.Type, _building.Level + 1, out _) != null;

        private void SetCampLevel(int level)
        {
            _nview.GetZDO().Set("vc_camp_level", level);
            // Setting a camp level also clears its stored waits, so an old reason is not shown for
            // the new level.
            _nview.GetZDO().Set("vc_camp_waits", "");
            Log.Info($"{_building.TypeId} {_building.Id}: its camp is now level {level}");
        }

        private System.Collections.IEnumerator StartCampOnceFounded()
        {
            // Waits at most CampCheckSeconds, one second at a time, for a colony id.
            for (float waited = 0f; IsValid && string.IsNullOrEmpty(_building.ColonyId) && waited < CampCheckSeconds; waited++)
            {
                yield return new WaitForSeconds(1f);
            }
            // Also stops if ownership has moved to another peer while waiting.
            if (!IsValid || !_nview.IsOwner() || string.IsNullOrEmpty(_building.ColonyId)) yield break;
            // A refusal is logged only when TryStartCamp gives a non-empty reason.
            if (!TryStartCamp(out var refusal) && refusal.Length > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: no camp yet ({ShowWait(refusal)})");
            }
        }
    }
}
