using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Ask-on-arrival task assignment: a courier asks and the owner hands them a task.
    /// Spec §4.2, §5.4, §11.2.
    /// </summary>
    public class CourierDispatch : MonoBehaviour
    {
        /// <summary>
        /// Plans older than this are rebuilt, both on the owner's frame tick and when a courier
        /// asks.
        /// </summary>
        public const float PlanSeconds = 5f;
        private ZNetView _nview;
        private ColonyBuilding _building;
        private WorkerModule _worker;
        private List<CourierTask> _plan = new List<CourierTask>();
        /// <summary>
        /// Negative infinity makes the first Update or ask replan at once.
        /// </summary>
        private float _plannedAt = float.NegativeInfinity;
        /// <summary>
        /// Starts at -1 so the first plan, even an empty one, is always logged.
        /// </summary>
        private int _lastCount = -1;
        private const string RpcAsk = "vc_CourierAsk";
        private const string RpcDone = "vc_CourierDone";
        // A task that came back empty-handed is tried a little later, not at once.
        private const double FailedSeconds = 60;
        private readonly TargetBlacklist _failed = new TargetBlacklist(FailedSeconds);

        /// <summary>
        /// Counts every replan, so a test can tell whether the timer or a done report forced one.
        /// </summary>
        internal static int PlansForTest;
        /// <summary>The current plan. Read after <see cref="ReplanForTest"/>.</summary>
        public IReadOnlyList<CourierTask> PlanForTest => _plan;
        /// <summary>Forces a replan, as the five-second timer would.</summary>
        internal void ReplanForTest() => Replan();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _building = GetComponent<ColonyBuilding>();
            _worker = GetComponent<WorkerModule>();
            // Without a valid view there is nothing to sync, so no RPCs are registered and the
            // component stays inert.
            if (_nview == null || !_nview.IsValid()) return;
            _nview.Register<string, string>(RpcAsk, OnAsk);
            _nview.Register<string, bool>(RpcDone, OnDone);
        }

        private void Update()
        {
            // Only the owner plans; other peers read claims from the ZDO and only send asks and
            // done reports.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
            if (Time.time - _plannedAt >= PlanSeconds) Replan();
        }

        /// <summary>A courier asks for work, naming the task it last finished.</summary>
        public void RequestTask(string courierId, string lastDone = "")
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(RpcAsk, courierId ?? "", lastDone ?? "");
        }

        /// <summary>A courier reports the task it just finished.</summary>
        public void ReportDone(string courierId, bool delivered)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(RpcDone, courierId ?? "", delivered);
        }

        /// <summary>The task a given courier holds, for the Outside page.</summary>
        public CourierTask TaskFor(string courierId) => Claims().For(courierId);
        /// <summary>Seconds since the current task was assigned.</summary>
        public double SinceFor(string courierId) => Claims().Since(courierId);

        private void OnAsk(long sender, string courierId, string lastDone)
        {
            // Asks reaching a non-owner are dropped, and an empty id could not hold a claim.
            if (!_nview.IsOwner() || string.IsNullOrEmpty(courierId)) return;
            // A stale plan is rebuilt before handing out, so a courier never gets a task from a
            // plan older than five seconds.
            if (Time.time - _plannedAt >= PlanSeconds) Replan();
            var now = ConstructionModule.Now();
            var claims = Claims();
            // The encoded claims are kept so Save writes the ZDO only when something changed.
            var before = claims.Encode();
            // Claims older than 300 seconds lapse, so a courier that vanished mid-task frees its
            // task.
            claims.Expire(now, 300);
            // A courier the hall has let go cannot keep a task.
            var hired = Hired();
            // When the hall's workers cannot be read, Hired is null and every claim is kept rather
            // than all dropped.
            if (hired != null) claims.Forget(id => hired.Contains(id));
            // Hand out only what has not just come back empty-handed.
            claims.Assign(_plan.Where(t => !_failed.IsBlocked(t.Key, now)).ToList(), courierId, now, lastDone);
            Save(claims, before);
        }

        private void OnDone(long sender, string courierId, bool delivered)
        {
            if (!_nview.IsOwner()) return;
            var claims = Claims();
            var before = claims.Encode();
            var task = claims.For(courierId);
            // Only a failed task is blocked; a delivered one may be handed out again at once.
            if (task != null && !delivered) _failed.Add(task.Key, ConstructionModule.Now());
            claims.Release(courierId);
            Save(claims, before);
            // Resetting the plan time makes the next ask replan, since the finished task changed
            // what is short.
            _plannedAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Claims live in the ZDO string, so every call decodes a fresh copy and changes count only
        /// once saved.
        /// </summary>
        private CourierClaims Claims() =>
            CourierClaims.Decode(_nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("vc_courier_tasks", "") : "");

        private void Save(CourierClaims claims, string before)
        {
            var after = claims.Encode();
            // Skipping an unchanged write avoids a ZDO revision bump and a resync on every ask.
            if (after != before) _nview.GetZDO().Set("vc_courier_tasks", after);
        }

        private HashSet<string> Hired()
        {
            if (_worker == null || !_worker.Workers(out var citizens, out var elsewhere)) return null;
            // Both couriers loaded nearby and those away elsewhere count as hired.
            return new HashSet<string>(citizens.Select(c => c.Id).Concat(elsewhere.Select(e => e.CitizenId)));
        }

        private void Replan()
        {
            // Set first, so an early return for a missing storehouse or colony still waits five
            // seconds before trying again.
            _plannedAt = Time.time;
            PlansForTest++;
            var chest = _building.Storehouse;
            var colony = _building.ColonyId;
            if (chest == null || string.IsNullOrEmpty(colony))
            {
                _plan = new List<CourierTask>();
                SaveFull(false);
                return;
            }
            var sites = Sites(colony);
            var builder = GetComponent<ConstructionModule>();
            // A store being taken down is not treated as closing, so its contents are not planned
            // to be cleared out.
            var closing = builder != null && builder.IsClosingStore && !builder.IsTakingDown;
            var store = new StoreFacts
            {
                Id = _building.Id,
                Level = _building.Level,
                DropOff = Carried(_building.Storage.SpareContents(false, false)),
                Chests = chest.Open
                    ? chest.Chests.Select(c => new StoreChest { Items = Carried(c.Contents()), RoomFor = c.RoomFor }).ToList()
                    : new List<StoreChest>(),
                InsideHasRoom = chest.Open && chest.Chests.Any(c => c.HasEmptySlot),
                Open = chest.Open,
                Closing = closing,
                Clearing = closing ? Carried(Sum(chest.Chests.Select(c => c.Contents()))) : new Dictionary<string, int>(),
            };
            // Full means open with no empty slot in any chest; a closed store is never reported
            // full.
            SaveFull(store.Open && !store.InsideHasRoom);
            _plan = CourierPlan.Tasks(sites, store, Jobs.CourierJob.LoadAt(_building), FoodItems.Value);
            // Logged only when the task count changes, so a steady plan does not repeat every five
            // seconds.
            if (_plan.Count != _lastCount) Log.Info(_building.TypeId + " " + _building.Id + " couriers' plan: " + _plan.Count + " tasks " +
                "(" + _plan.Count(t => t.Kind == CourierTaskKind.Deliver) + " to deliver)");
            _lastCount = _plan.Count;
        }

        /// <summary>
        /// Publishes "no room at all" on the storehouse, the only building that carries it: its hall
        /// reads it to say the colony is full instead of a bare "died".
        /// </summary>
        private void SaveFull(bool full)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            if (zdo.GetBool("vc_store_full", false) != full) zdo.Set("vc_store_full", full);
        }

        /// <summary>The colony's buildings with a store, leaving out every storehouse but this one.</summary>
        private List<CourierSite> Sites(string colony)
        {
            var sites = new List<CourierSite>();
            foreach (var b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || b.ColonyId != colony || b.Storage == null || b.Id.Length == 0) continue;
                // Other storehouses are skipped so couriers of this store never shuttle goods
                // between storehouses.
                if (b.IsStorehouse && b != _building) continue;
                sites.Add(Site(b));
            }
            return sites;
        }

        /// <summary>
        /// The "Needs" the hall turns into a chore print (spec §9.3): what the colony wants, the
        /// sites a courier would serve, and which of those are already spoken for. Evaluated only
        /// when somebody asks, not on the five-second plan.
        /// </summary>
        internal NeedsReport Needs()
        {
            var colony = _building != null ? _building.ColonyId : "";
            if (string.IsNullOrEmpty(colony) || _building.Storehouse == null) return new NeedsReport();
            var me = transform.position;
            // Nearest first, so a capped page keeps what a courier would reach first.
            var sites = Sites(colony).OrderBy(s =>
            {
                var dx = s.At.X - me.x;
                var dz = s.At.Z - me.z;
                return dx * dx + dz * dz;
            }).ToList();
            return NeedsList.Of(sites, Claims().All, FoodItems.Value);
        }

        /// <summary>
        /// The courier holding a task, by name, for the Outside reason-line. Empty when it is not
        /// known.
        /// </summary>
        internal string CourierName(string courierId)
        {
            if (string.IsNullOrEmpty(courierId) || _worker == null) return "";
            if (!_worker.Workers(out var citizens, out var elsewhere)) return "";
            // Loaded citizens are tried before those away, and an unknown id gives an empty name.
            var loaded = citizens.FirstOrDefault(c => c != null && c.Id == courierId);
            if (loaded != null) return loaded.CitizenName;
            var away = elsewhere.FirstOrDefault(e => e != null && e.CitizenId == courierId);
            return away == null ? "" : away.Name;
        }

        private CourierSite Site(ColonyBuilding b)
        {
            var chest = b.Storage;
            var contents = chest.Contents();
            var site = new CourierSite
            {
                Id = b.Id,
                At = new GroundPoint(b.transform.position.x, b.transform.position.z),
                IsStorehouse = b == _building,
                IsTownHall = b.IsTownHall,
                IsBuilderHut = b.TypeId == "builder_hut",
                // The huts that produce: they spend what their field made, in the hut's own zone, so
                // once it has their own store the courier should not carry it there (spec §6.7).
                IsProducer = b.TypeId == "lumberjack_hut"
                    || b.TypeId == "forager_hut"
                    || b.TypeId == "farm",
                Fill = chest.Fill,
                CanTake = chest.CanTake,
                // No stock page means nothing to protect.
                TakeRest = b.Stock == null || b.Stock.CouriersTakeRest,
            };
            var stock = b.Stock != null ? b.Stock.List : null;
            foreach (var entry in StockRules.Short(contents, stock, StorageModule.IsFood))
                if (entry.Item == "*food" || StorageModule.Carried(entry.Item)) site.Short.Add(entry);
            // What the builder hut's current order still wants (spec §9.3).
            if (site.IsBuilderHut) AddOrderNeeds(b, contents, site.Short);
            // This storehouse's spare also counts everything in its other stores, summed per item.
            if (site.IsStorehouse)
            {
                site.Spare = Carried(chest.SpareContents(false, false));
                foreach (var other in _building.Stores.Where(s => s != chest))
                    foreach (var kv in Carried(other.Contents()))
                        site.Spare[kv.Key] = (site.Spare.TryGetValue(kv.Key, out var have) ? have : 0) + kv.Value;
            }
            else site.Spare = Carried(chest.SpareContents(false, false));
            return site;
        }

        /// <summary>
        /// A builder hut with no store of its own cannot ask for what it wants through a chest it
        /// does not have, so its order goes through the hall instead (spec §9.3). A hauler's orders
        /// live in its own chest, which is a chest like any other, and come free.
        /// </summary>
        private static void AddOrderNeeds(ColonyBuilding builderHut, Dictionary<string, int> contents,
            List<KeepEntry> into)
        {
            var worker = builderHut.GetComponent<WorkerModule>();
            // Stays empty when the hut has no worker, and CurrentFor is then asked with no worker
            // id.
            var worker0 = "";
            if (worker != null)
            {
                var state = worker.FindWorker(out var citizen, out var away);
                if (state == WorkerModule.WorkerState.Loaded && citizen != null) worker0 = citizen.Id;
                else if (state == WorkerModule.WorkerState.Elsewhere && away != null) worker0 = away.CitizenId;
            }
            var current = ConstructionModule.CurrentFor(builderHut, worker0);
            if (current == null) return;
            // Parts already in the target building's own store count as on hand, unless that
            // building is the hut itself.
            var own = current.Building != null && current.Building != builderHut ? current.Building.Storage : null;
            var ownParts = own != null ? own.SpareContents(false, true) : new Dictionary<string, int>();
            // What the order's builder already carries is on hand too, as the hall's order lines count it.
            var inHand = HandOverFromBag.BuilderCarries(current) ?? new Dictionary<string, int>();
            foreach (var need in current.RemainingNeeds())
            {
                var have = contents.TryGetValue(need.Key, out var h) ? h : 0;
                var afloat = ownParts.TryGetValue(need.Key, out var a) ? a : 0;
                var carried = inHand.TryGetValue(need.Key, out var c) ? c : 0;
                // For example, 20 wanted with 5 in the hut, 8 at the site and 4 in the builder's
                // hands leaves 3 short.
                var short0 = need.Value - have - afloat - carried;
                if (short0 <= 0 || !StorageModule.Carried(need.Key)) continue;
                // A shortage already listed from the stock page is kept as is, not added twice.
                if (into.All(e => e.Item != need.Key)) into.Add(new KeepEntry { Item = need.Key, Amount = short0 });
            }
        }

        private static Dictionary<string, int> Sum(IEnumerable<Dictionary<string, int>> chests)
        {
            var sum = new Dictionary<string, int>();
            foreach (var chest in chests)
                foreach (var kv in chest)
                    sum[kv.Key] = (sum.TryGetValue(kv.Key, out var have) ? have : 0) + kv.Value;
            return sum;
        }

        private static Dictionary<string, int> Carried(Dictionary<string, int> items) =>
            items.Where(i => i.Value > 0 && StorageModule.Carried(i.Key)).ToDictionary(i => i.Key, i => i.Value);
    }
}
