using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Config;

namespace VikingColonies.Jobs
{
    // The freighter: takes loads from one building's chests and puts them into another's, as the
    // courier dispatch hands out tasks, and puts back whatever is left in hand.
    internal sealed class CourierJob : Job
    {
        private const float Reach = 2.5f;         // close enough to an open chest to hand over
        private const float AskSeconds = 3f;      // how often an idle courier asks for a task
        // How long it takes to shift a load, before any skill speed.
        private const float HandSeconds = 1.5f;
        // A run that drags on is given up.
        private const float TaskSeconds = 240f;
        // How long a load with nowhere to go is held before putting it back is tried again.
        private const float HoldSeconds = 60f;
        private readonly ColonyBuilding _hut;
        private CourierTask _task;
        private bool _taken;          // false while they are loading, true while putting the load away
        private float _since;
        private float _holdUntil;
        private readonly StuckDetector _stuck = new StuckDetector(0.5f, 10d);
        private float _handUntil = -1f;
        private string _doneKey = "";
        private double _doneNet = double.NegativeInfinity;
        /// <summary>
        /// Cleared at every start, turn to putting and finish, so a chest is marked done only
        /// within one side of one run.
        /// </summary>
        private readonly HashSet<StorageModule> _done = new HashSet<StorageModule>();   // chests taken from or put in
        private float _putBackSince = -1f;
        private readonly HashSet<StorageModule> _putBackDone = new HashSet<StorageModule>();
        // When a chest behind a wall was last noted.
        private float _lastWallNote = float.NegativeInfinity;
        private StorageModule _sortFrom;
        private StorageModule _chest;  // the one being filled or emptied
        // How much one load is, at the storehouse's level.
        public static int LoadAt(ColonyBuilding storehouse)
        {
            return CourierRules.Load(
                storehouse != null ? storehouse.Level : 1,
                ColonyConfig.CourierCarry.Value,
                ColonyConfig.CourierCarryPerLevel.Value);
        }
        private int _took;            // how much of the task has been loaded so far, across several chests

        public CourierJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
        }

        internal static string LastFailedForTest = "";             // the task key of the last one that failed
        internal static float MaxHandDistanceForTest;
        internal static int TripsForTest;                           // loads worked, over however many jobs
        internal static double LastTakeMsForTest;                   // what the last load cost to take out

        internal CourierTask TaskForTest { get { return _task; } }

        public override void Tick(float dt)
        {
            var hut = _hut;
            var dispatch = hut != null && hut.IsValid ? hut.GetComponent<CourierDispatch>() : null;
            if (dispatch == null)
            {
                Citizen.Status = "$vc_status_unemployed";   // removed, or nobody has one yet
                Ai.Idle();
                return;
            }

            if (_task == null)
            {
                // A load in hand with no task goes back into storage, unless it is being held.
                if (Citizen.Carry.Total > 0)
                {
                    if (Time.time >= _holdUntil)
                    {
                        PutBack(hut);
                        return;
                    }
                    Citizen.Status = "$vc_status_courier_holding";
                    SaveDoing("", "", "");
                    Ai.FreeTime(hut.transform.position);
                    return;
                }
                _putBackSince = -1f;
                if (Time.time >= _askAt)
                {
                    _askAt = Time.time + AskSeconds;
                    dispatch.RequestTask(Citizen.Id, _doneKey);
                }
                var task = dispatch.TaskFor(Citizen.Id);
                // The task just given up on is not taken straight back by the same courier.
                if (task == null || (task.Key == _doneKey && dispatch.SinceFor(Citizen.Id) <= _doneNet))
                {
                    Citizen.Status = "$vc_status_nothing_to_carry";   // as of this ask, there is nothing to carry
                    SaveDoing("", "", "");
                    Ai.FreeTime(hut.transform.position);
                    return;
                }
                Start(task);
            }

            if (Time.time - _since > TaskSeconds)
            {
                // A run that will not finish is given up on.
                Log.Info(string.Format("{0} gave up carrying ({1} from {2} to {3}): too long on the way",
                    Citizen.CitizenName, _task.Kind, _task.From, _task.To));
                Finish(dispatch, false);
                return;
            }

            // The building the work is at changes as the task flips from taking to putting; look it up fresh.
            var from = ColonyBuilding.FindById(_taken ? _task.To : _task.From);
            if (from == null || !from.IsValid || from.Storage == null)
            {
                Finish(dispatch, false);   // the place this was for has gone
                return;
            }
            ShowWhat();

            // Items the game no longer knows are dropped from the load before putting it away.
            if (_taken)
                DiscardUnknown();

            // A chosen chest is kept until it is marked done, so the courier does not switch
            // targets mid-walk; a new pick happens only when it has none or the last was finished.
            StorageModule chest = _chest != null && !_done.Contains(_chest) ? _chest
                : _taken ? PutChest(from)
                : TakeChest(from);

            // A different chest means a new walk and a new handover, so stuck tracking and any
            // half-run hand timer must not carry over from the old one.
            if (chest != _chest)
            {
                _chest = chest;
                _stuck.Reset();
                _handUntil = -1f;
            }
            if (chest == null)
            {
                // Nothing left to take, or no room for what they carry: finish with what they have.
                if (!_taken)
                {
                    // Loading stops early when the chests run dry; what was got is still put away
                    // rather than handed back.
                    if (_took > 0)
                    {
                        ToPutting();
                        return;
                    }
                    Finish(dispatch, false);   // nothing there to take: back to being picked
                }
                else
                {
                    Log.Info(string.Format("{0} carried what fitted ({1}) from {2} to {3}; {4} left in hand",
                        Citizen.CitizenName, _task.Kind, _task.From, _task.To, Citizen.Carry.Total));
                    // The run counts as delivered only if the hand is empty; a leftover is put
                    // back later by the no-task branch.
                    Finish(dispatch, Citizen.Carry.Total == 0);
                }
                return;
            }

            // Reach the chest, then stand there while the hand is shifted over.
            if (!Reached(chest.transform.position))
                return;
            Ai.Idle();
            Ai.Face(chest.transform.position);
            // The first tick at the chest only sets the timer; the hand is shifted on a later tick
            // once the time has run out, and -1 marks that no timer is running.
            if (_handUntil < 0f)
            {
                // Skill divides the hand time, floored at 0.1 so a zero or tiny skill gives at
                // most ten times HandSeconds (15s) rather than a divide by zero; skill 2 gives
                // 0.75s.
                _handUntil = Time.time + HandSeconds / Mathf.Max(0.1f, Citizen.SkillSpeed(WorkSkill.Hauling));
                return;
            }
            if (Time.time < _handUntil)
                return;
            _handUntil = -1f;
            MaxHandDistanceForTest = Mathf.Max(MaxHandDistanceForTest, Utils.DistanceXZ(Citizen.transform.position, chest.transform.position));

            if (!_taken)
            {
                bool busy;
                int got = Take(chest, from, out busy);
                if (got > 0)
                {
                    Citizen.SaveCarry();
                    _took += got;
                }
                // A busy chest is not marked done, so the same chest is tried again after another
                // handover wait.
                if (busy)
                    return;   // this one is busy; try it again

                _done.Add(chest);
                _chest = null;
                // The turn to putting happens once a full run is loaded; otherwise the next tick
                // picks another chest to take from.
                if (_took >= Want())
                    ToPutting();
            }
            else
            {
                int before = Citizen.Carry.Total;
                bool busyPut = PutAt(chest, from);
                if (Citizen.Carry.Total < before)
                {
                    Citizen.SaveCarry();
                    Citizen.Practise(WorkSkill.Hauling);
                    Deeds.Count(Citizen.ColonyId, "carried", before - Citizen.Carry.Total);
                    TripsForTest++;
                }
                if (busyPut)
                    return;   // offer it again while there is anything still in the hand
                _done.Add(chest);
                _chest = null;
                // With goods still in hand the next tick picks another chest to put into; the task
                // ends only when the hand is empty.
                if (Citizen.Carry.Total > 0)
                    return;   // rest of the load goes to another if there is one
                Log.Info(string.Format("{0} carried {1} ({2}) from {3} to {4}",
                    Citizen.CitizenName, _took, _task.Kind, _task.From, _task.To));
                Finish(dispatch, true);
            }
        }

        public override void Resume()
        {
            _stuck.Reset();
            _handUntil = -1f;
            _putBackSince = -1f;
        }

        /// <summary>
        /// A night breaks any putting-back round, so the next one starts with a fresh time limit.
        /// </summary>
        public override void OnNight() { _putBackSince = -1f; }

        // At the deadline a running task ends and goes back to the dispatch, and a load in hand is
        // put back unless it is being held.
        public override bool FinishingBeforeNight(float dt)
        {
            var dispatch = _hut != null && _hut.IsValid ? _hut.GetComponent<CourierDispatch>() : null;
            if (_task != null && dispatch != null)
                Finish(dispatch, true);
            // Nothing to put back, no hut, or a hold still running: this job does not delay the
            // night.
            if (Citizen.Carry.Total == 0 || _hut == null || !_hut.IsValid || Time.time < _holdUntil)
                return false;
            PutBack(_hut);
            // True keeps the job working before night; it turns false once the load is gone or a
            // hold has just started.
            return Citizen.Carry.Total > 0 && Time.time >= _holdUntil;   // still putting back, unless it is now held
        }

        public override void Stop()
        {
            var dispatch = _hut != null && _hut.IsValid ? _hut.GetComponent<CourierDispatch>() : null;
            if (_task != null && dispatch != null)
                dispatch.ReportDone(Citizen.Id, true);
            _task = null;
            SaveDoing("", "", "");
        }

        // -------------------------------------------------------------------------

        private float _askAt;

        private void Start(CourierTask task)
        {
            _task = task;
            _taken = false;
            _sortFrom = null;
            _done.Clear();
            _chest = null;
            _took = 0;
            _since = Time.time;
            _handUntil = -1f;
            _stuck.Reset();
            Log.Info(string.Format("{0} takes a task: {1} {2} {3} from {4} to {5}", Citizen.CitizenName,
                task.Kind, task.Amount, task.Item.Length > 0 ? task.Item : "surplus", task.From, task.To));
        }

        private void ToPutting()
        {
            _taken = true;
            _done.Clear();
            _chest = null;
            _handUntil = -1f;
            _stuck.Reset();
        }

        private void Finish(CourierDispatch dispatch, bool delivered)
        {
            if (_task != null)
            {
                if (!delivered)
                    LastFailedForTest = _task.Key;
                // Key and time are kept even on success, so the next ask passes them to the
                // dispatch and the same task is not taken straight back.
                _doneKey = _task.Key;                // a task that did not finish is not handed straight back
                _doneNet = ConstructionModule.Now();
                dispatch.ReportDone(Citizen.Id, delivered);
            }
            _task = null;
            _taken = false;
            _sortFrom = null;
            _done.Clear();
            _chest = null;
            _took = 0;
            _handUntil = -1f;
            // After a delivery the next ask comes in half a second; after a failure the courier
            // waits the full AskSeconds.
            _askAt = Time.time + (delivered ? 0.5f : AskSeconds);
        }

        // How much a run takes: the task's amount, at most one load at the storehouse's level.
        private int Want()
        {
            return Mathf.Min(_task.Amount, LoadAt(_hut));
        }

        // The next chest to take from, or null when there is nothing there to come for.
        private StorageModule TakeChest(ColonyBuilding from)
        {
            var want = _task.Item;
            switch (_task.Kind)
            {
                case CourierTaskKind.Deliver:
                    // When From and To are the same storehouse, only its open chests count;
                    // otherwise every store of the building is looked at.
                    var fetchFrom = _task.From == _task.To && from.Storehouse != null ? Inside(from) : from.Stores;
                    return fetchFrom.FirstOrDefault(c => c != null && !_done.Contains(c) && c.Spare(want) > 0);
                case CourierTaskKind.UrgentPickup:
                case CourierTaskKind.Pickup:
                    // One pass over the building's own chest, if anything carried is spare in it.
                    if (_done.Contains(from.Storage) || !from.Storage.SpareContents().Any(i => i.Value > 0 && StorageModule.Carried(i.Key)))
                        return null;
                    return from.Storage;
                case CourierTaskKind.DropOff:
                    if (_done.Contains(from.Storage) || from.Storage.Spare(want) <= 0)
                        return null;   // emptied by the time they get there
                    return from.Storage;
                case CourierTaskKind.Clear:
                    var emptyFrom = from.Storehouse != null ? from.Storehouse.Chests : Enumerable.Empty<StorageModule>();
                    return emptyFrom.FirstOrDefault(c => c != null && !_done.Contains(c) && c.Contents().TryGetValue(want, out int emptying) && emptying > 0);
                case CourierTaskKind.Sort:
                    // Sticky: the chest once chosen stays chosen for the rest of the task.
                    if (_sortFrom == null)
                    {
                        var kept = SortChests();
                        var least = CourierPlan.SortFrom(kept.Select(c => c.Value).ToList(), want);
                        // The plan returns one of the facts passed in, so the match is by
                        // reference to find the chest it belongs to.
                        _sortFrom = least != null ? kept.First(c => c.Value == least).Key : null;
                    }
                    return _sortFrom != null && !_done.Contains(_sortFrom) ? _sortFrom : null;
                default:
                    return null;
            }
        }

        // The count taken is what the chest gave up, not what the carry gained.
        private int Take(StorageModule chest, ColonyBuilding from, out bool busy)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                busy = false;
                // Need is what is left of this run; once the run is full nothing more is taken,
                // even from a pickup's other stacks.
                int need = Want() - _took;
                if (need <= 0)
                    return 0;
                if (_task.Kind != CourierTaskKind.UrgentPickup && _task.Kind != CourierTaskKind.Pickup)
                    return chest.TakeUpTo(_task.Item, need, Citizen.Carry, out busy);
                // A pickup takes everything there that is carried, largest stacks first.
                int took = 0;
                // The list is copied first because taking changes the chest's contents while they
                // are walked.
                foreach (var item in chest.SpareContents().Where(i => StorageModule.Carried(i.Key)).OrderByDescending(i => i.Value).ToList())
                {
                    if (took >= need)
                        break;
                    bool stop;
                    took += chest.TakeUpTo(item.Key, need - took, Citizen.Carry, out stop);
                    // Busy on any stack marks the whole take busy, so the chest is retried and not
                    // marked done.
                    busy = busy || stop;
                }
                return took;
            }
            finally
            {
                LastTakeMsForTest = sw.Elapsed.TotalMilliseconds;
            }
        }

        // Pickups and drop-offs into a storehouse are put away by the storehouse's rules.
        private bool PutsAway(ColonyBuilding to)
        {
            return to.Storehouse != null
                && (_task.Kind == CourierTaskKind.UrgentPickup || _task.Kind == CourierTaskKind.Pickup || _task.Kind == CourierTaskKind.DropOff);
        }

        private StorageModule PutChest(ColonyBuilding to)
        {
            // A building that is not a storehouse, or any delivery, has just its own chest, and it
            // is filled once.
            if (to.Storehouse == null || _task.Kind == CourierTaskKind.Deliver)
                return _done.Contains(to.Storage) ? null : to.Storage;   // one at a time
            if (_task.Kind == CourierTaskKind.Sort)
            {
                var chests = SortChests().Where(c => c.Key != _sortFrom && !_done.Contains(c.Key)).ToList();
                // The sort puts away only the task's item, so the plan is told how much of that
                // item is in hand.
                var fact = new StoreChest { Items = new Dictionary<string, int> { { _task.Item, Citizen.Carry.Count(_task.Item) } } };
                var into = CourierPlan.SortInto(chests.Select(c => c.Value).ToList(), _task.Item, fact);
                return chests.Where(c => c.Value == into).Select(c => c.Key).FirstOrDefault();
            }
            return NextPutAway(Inside(to).ToList(), _done);
        }

        // The chest the next load of what is in hand belongs in, as the plan picks it.
        private StorageModule NextPutAway(List<StorageModule> chests, ICollection<StorageModule> done)
        {
            string err;
            int pick = CourierPlan.NextPutAway(Facts(chests), Citizen.Carry.ItemNames, Citizen.Carry.Count, DoneAt(chests, done), out err);
            // A negative index from the plan means no chest takes anything left in hand.
            return pick < 0 ? null : chests[pick];
        }

        // The chest facts the plan reasons about, in the storehouse's own order.
        private static List<StoreChest> Facts(List<StorageModule> chests)
        {
            return chests.Select(c => new StoreChest { Items = c.Contents(), RoomFor = c.RoomFor }).ToList();
        }

        // The indexes of the chests already done.
        private static HashSet<int> DoneAt(List<StorageModule> chests, ICollection<StorageModule> done)
        {
            // The plan works on indexes, so chests already done are turned into their positions in
            // the same list.
            return new HashSet<int>(Enumerable.Range(0, chests.Count).Where(i => done.Contains(chests[i])));
        }

        // What one load is asked of where it is: the storehouse's put-away rules, or a plain chest's deposit.
        private bool PutAt(StorageModule chest, ColonyBuilding to)
        {
            if (!PutsAway(to))
                return chest.TryDeposit(Citizen.Carry) == StorageModule.DepositResult.Busy;
            // Putting to a storehouse waits for chests holding the same item; putting back passes
            // false and does not.
            return PutAwayAt(chest, Inside(to).ToList(), _done, waitForLike: true);
        }

        private bool PutAwayAt(StorageModule chest, List<StorageModule> chests, ICollection<StorageModule> done, bool waitForLike)
        {
            int chestIndex = chests.IndexOf(chest);
            // A chest no longer among the open ones is treated as not busy, so the caller marks it
            // done and moves on.
            if (chestIndex < 0)
                return false;
            return CourierPlan.PutAwayAt(chestIndex, Citizen.Carry.ItemNames.ToList(), () => Facts(chests),
                (i, item) =>
                {
                    var deposited = chests[i].TryDeposit(Citizen.Carry, null, item);
                    return deposited == StorageModule.DepositResult.Busy ? PutOutcome.Busy
                        : deposited != StorageModule.DepositResult.Stored ? PutOutcome.NoRoom : PutOutcome.Stored;
                }, Citizen.Carry.Count, DoneAt(chests, done), waitForLike);
        }

        private void DiscardUnknown()
        {
            if (ObjectDB.instance == null)
                return;
            foreach (string item in Citizen.Carry.ItemNames.Where(i => ObjectDB.instance.GetItemPrefab(i) == null).ToList())
            {
                Log.Warn("Unknown item '" + item + "' in " + Citizen.CitizenName + "'s load; discarding it.");
                Citizen.Carry.Remove(item, Citizen.Carry.Count(item));
                Citizen.SaveCarry();
            }
        }

        // Only an open storehouse's chests are reachable.
        private static IEnumerable<StorageModule> Inside(ColonyBuilding storehouse)
        {
            return storehouse.Storehouse != null && storehouse.Storehouse.Open
                ? storehouse.Storehouse.Chests : Enumerable.Empty<StorageModule>();
        }

        // Each open chest of the storehouse beside the facts the sort reasons about.
        private List<KeyValuePair<StorageModule, StoreChest>> SortChests()
        {
            return Inside(_hut).Select(c => new KeyValuePair<StorageModule, StoreChest>(c,
                new StoreChest
                {
                    Items = c.Contents(),
                    RoomFor = c.RoomFor,
                })).ToList();
        }

        private void PutBack(ColonyBuilding hut)
        {
            // A negative start marks a fresh putting-back round, so the chests tried are forgotten
            // and the time limit restarts.
            if (_putBackSince < 0f)
            {
                _putBackSince = Time.time;
                _putBackDone.Clear();
            }
            // Putting back that takes longer than TaskSeconds is held, as a run would be given up.
            if (Time.time - _putBackSince > TaskSeconds)
            {
                Hold(string.Format("{0} couldn't get to a chest with room for what they carry ({1}); they keep it for now",
                    Citizen.CitizenName, Citizen.Carry.Total));
                return;
            }
            DiscardUnknown();
            if (Citizen.Carry.Total == 0)
                return;
            var chests = Inside(hut).ToList();
            var chest = NextPutAway(chests, _putBackDone);
            var townHall = ColonyBuilding.FindTownHall(hut.ColonyId);
            bool depositAll = false;
            // No open storehouse chest takes what is left: the town hall's chest does, if it has room.
            if (chest == null && townHall != null && townHall.IsValid && townHall.Storage != null
                && !_putBackDone.Contains(townHall.Storage) && townHall.Storage.HasRoomFor(Citizen.Carry))
            {
                chest = townHall.Storage;
                depositAll = true;
            }
            if (chest == null)
            {
                Hold(string.Format("{0} has nowhere with room for what they carry ({1}); they keep it for now",
                    Citizen.CitizenName, Citizen.Carry.Total));
                return;
            }
            Citizen.Status = "$vc_status_courier_putting_back";
            SaveDoing("", "", "");
            if (!Reached(chest.transform.position))
                return;
            Ai.Idle();
            int before = Citizen.Carry.Total;
            if (depositAll)
                chest.TryDeposit(Citizen.Carry);
            else
                PutAwayAt(chest, chests, _putBackDone, waitForLike: false);
            // Each chest is tried once per round, whether or not it took anything, so an unwilling
            // chest is not walked to forever.
            _putBackDone.Add(chest);
            if (Citizen.Carry.Total < before)
                Citizen.SaveCarry();
            if (Citizen.Carry.Total == 0)
            {
                _putBackSince = -1f;
            }
        }

        // Keep the load for a while before trying to put it back again.
        private void Hold(string why)
        {
            // Holding resets the round, so after HoldSeconds putting back starts over with every
            // chest tried again.
            _holdUntil = Time.time + HoldSeconds;
            _putBackSince = -1f;
            Log.Info(why);
        }

        // Tell the player what this run is for.
        private void ShowWhat()
        {
            switch (_task.Kind)
            {
                case CourierTaskKind.Deliver:
                case CourierTaskKind.Clear:
                    Citizen.Status = _task.Kind == CourierTaskKind.Clear ? "$vc_status_courier_clearing" : "$vc_status_courier_delivering";
                    var delivery = ColonyBuilding.FindById(_task.To);
                    SaveDoing(ActivityWords.Token(Leisure.CarryStock),
                        Mathf.Min(_task.Amount, LoadAt(_hut)) + " " + ItemToken(_task.Item), delivery != null && delivery.Type != null ? delivery.Type.NameToken : "");
                    break;
                case CourierTaskKind.UrgentPickup:
                case CourierTaskKind.Pickup:
                    Citizen.Status = "$vc_status_courier_picking_up";
                    var source = ColonyBuilding.FindById(_task.From);
                    SaveDoing("$vc_doing_courier_picking_up", source != null && source.Type != null ? source.Type.NameToken : "", "");
                    break;
                default:
                    Citizen.Status = "$vc_status_courier_sorting";
                    SaveDoing("", "", "");
                    break;
            }
        }

        private string _savedDoing;
        private void SaveDoing(string token, string partner, string partnerId)
        {
            string doing = ActivityWords.Encode(token, partner, partnerId);
            // The same words are not written again, so the shared object is only set when the
            // activity changes.
            if (doing == _savedDoing)
                return;
            var view = Citizen.GetComponent<ZNetView>();
            // Only the owner of the network object writes it; on other peers the value stays as
            // the owner set it.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            view.GetZDO().Set("vc_doing", doing);
            _savedDoing = doing;
        }

        // The item's display name token, or the prefab name when the item is not known.
        private static string ItemToken(string item)
        {
            // A missing item database or prefab falls back to the raw item name.
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : item;
        }

        private bool Reached(Vector3 at)
        {
            if (Ai.GoTo(at, Reach, false))
            {
                _stuck.Reset();
                return true;
            }
            // Going through a door is not being stuck, so the stuck tracking restarts.
            if (Ai.UsingDoor)
            {
                _stuck.Reset();
                return false;
            }
            float distance = Utils.DistanceXZ(Citizen.transform.position, at);
            // Short of the chest, the hand is handed over only when the movement rules allow it
            // from this distance and stuck state.
            if (!MoveRules.DeliverFromHere(_stuck.Update(distance, Time.time), distance))
                return false;
            // Stuck close by: hand over only where nothing stands between them and the chest.
            if (Ai.NothingBetween(at))
                return true;
            // The wall note is logged at most once every 30 seconds.
            if (Time.time - _lastWallNote > 30f)
            {
                _lastWallNote = Time.time;
                Log.Info(string.Format("{0} can't get to the chest at {1} and won't hand over through the wall; still looking for the way in", Citizen.CitizenName, at));
            }
            return false;
        }
    }
}
