using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.AI
{
    /// <summary>
    /// Breakfast: once a day, after a short wake-up delay, the citizen
    /// picks a meal from the colony's chests, walks to the chosen chest,
    /// takes a serving and eats it at a free seat near that chest.
    ///
    /// Breakfast.Chest picks the chest. If there is no food in the colony,
    /// or no chest, they go without for the day. If no seat is free and in
    /// reach, they eat standing where they are.
    /// </summary>
    internal sealed class BreakfastRoutine
    {
        private enum Step { None, ToChest, ToSeat, Eating }
        private const float ReachChest = 2.5f;
        private const float ChestPatience = 60f; // a breakfast does not wait on a long road
        private const float SeatPatience = 20f;
        private const float EatSeconds = 10f;

        private readonly CitizenAI _ai;
        private readonly Citizen _citizen;
        private readonly SettlerPose _pose;
        private readonly CarryLoad _plate = new CarryLoad();
        private Step _step = Step.None;
        private float _since;
        private float _eatUntil;
        private float _nextBite;
        private SeatPlace _seat;
        private Vector3 _seatSpot;
        private string _chestId = "";
        /// The chest last chosen for breakfast, exposed for tests.
        internal string LastChestForTest { get; private set; } = "";
        private string _food = "";
        private int _gaveUpDay = -1;
        private string _savedDoing = "";
        private float _dueSince = -1f;

        public BreakfastRoutine(CitizenAI ai, Citizen citizen)
        {
            _ai = ai;
            _citizen = citizen;
            _pose = citizen.GetComponent<SettlerPose>();
        }

        public bool Running { get { return _step != Step.None; } }

        /// True when breakfast should begin: settlers eat in this colony, they
        /// are owed a meal today, and they have not already gone without today.
        public bool Due()
        {
            CitizenRecord r = _citizen.Record;
            if (!Colony.Creative.SettlersEat(r.ColonyId) || !r.HasColony || EnvMan.instance == null || ZNet.instance == null) return false;
            int today = Today();
            // Clearing _dueSince here means the wake-up delay is measured from when breakfast next
            // becomes due, not from an earlier day.
            if (Meals.FirstDay(r.LastMealDay) || !Meals.Due(r.LastMealDay, today, EnvMan.IsNight()) || _gaveUpDay == today) { _dueSince = -1f; return false; }
            // Set only on the first due call, so Waiting counts from the moment the meal first
            // became owed.
            if (_dueSince < 0f) _dueSince = Time.time;
            return true;
        }

        private bool Waiting(float now)
        {
            // Each citizen waits out their own delay after breakfast became
            // due before starting toward the chest.
            return _dueSince >= 0f
                && now - _dueSince < Breakfast.Delay(_citizen.Id);
        }

        /// True when their chest serves meals at all.
        public bool Serves { get { return Colony.Creative.SettlersEat(_citizen.Record.ColonyId) && _gaveUpDay != Today(); } }

        public void Tick()
        {
            float now = Time.time;
            // While running, the token is reapplied each tick. If ownership changed or an earlier
            // write was skipped, it gets restored.
            if (_step != Step.None) SaveDoing("$vc_doing_eating");
            switch (_step)
            {
                case Step.None:
                    if (Waiting(now))
                    {
                        // Waking up: stand idle until the delay has passed.
                        if (_citizen.Status == "$vc_status_sleeping")
                            _citizen.Status = "$vc_status_waking";
                        _ai.Idle();
                        break;
                    }
                    Start(now);
                    break;
                case Step.ToChest: ToChest(now); break;
                case Step.ToSeat: ToSeat(now); break;
                case Step.Eating: Eat(now); break;
            }
        }

        /// A threat cancels breakfast like any other free time.
        public void Interrupt()
        {
            if (_pose != null && _pose.Current != SettlerPose.State.Standing) _pose.Stand();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            // Once the plate is in their hand, the meal is finished in hand
            // rather than restarted, so no second plate is taken later.
            if (_plate.Total == 0) _step = Step.None;
            else if (_step == Step.ToSeat) StartEating(Time.time);
            SaveDoing("");
        }

        private void Start(float now)
        {
            CitizenRecord r = _citizen.Record;
            Dictionary<string, int> spares = new Dictionary<string, int>();
            List<ColonyBuilding> meal = new List<ColonyBuilding>();
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building == null || !building.IsValid || building.ColonyId != r.ColonyId || building.Storage == null) continue;
                meal.Add(building);
                foreach (StorageModule store in building.Stores)
                    foreach (KeyValuePair<string, int> spare in store.SpareContents(countDrawn: false, findAll: false))
                        if (FoodItems.Value(spare.Key) > 0f)
                        {
                            int have;
                            // Totals are summed per food across every store of every colony
                            // building. For example, 2 in one chest and 3 in another give 5.
                            spares[spare.Key] = (spares.TryGetValue(spare.Key, out have) ? have : 0) + spare.Value;
                        }
            }
            _food = Meals.Choose(FoodItems.In(spares), r.LastMeals) ?? "";
            Vector3 origin = _citizen.transform.position;
            // Without a chosen food, no chest is flagged as holding it. Breakfast.Chest still gets
            // every valid storage building, town hall and storehouse flags included.
            _chestId = LastChestForTest = Breakfast.Chest(meal.Select(b => new BreakfastChest(b.Id, new GroundPoint(b.transform.position.x, b.transform.position.z), b.IsTownHall, _food.Length > 0 && SpareIn(b, _food) > 0, b.IsStorehouse)), new GroundPoint(origin.x, origin.z));
            // Either a missing food or a missing chest ends today's attempt, and Due stays false
            // until tomorrow.
            if (_food.Length == 0 || _chestId.Length == 0)
            {
                GiveUp("nothing to eat in the colony's chests");
                return;
            }
            _step = Step.ToChest;
            _since = now;
            _citizen.Status = "$vc_status_eating";
            SaveDoing("$vc_doing_eating");
            Log.Info(_citizen.CitizenName + " goes to breakfast: " + FoodItems.Name(_food) + " from " + _chestId);
        }

        private static int SpareIn(ColonyBuilding building, string food)
        {
            return building.Stores.Sum(store => store.Spare(food, countDrawn: false, findAll: false));
        }

        private void ToChest(float now)
        {
            _citizen.Status = "$vc_status_eating";
            ColonyBuilding building = ColonyBuilding.FindById(_chestId);
            // ChestPatience counts from Start. A long walk or a stuck path therefore ends in
            // GiveUp after 60 seconds.
            if (building == null || building.Storage == null || now - _since > ChestPatience)
            {
                GiveUp(building == null ? "their chest is gone" : "couldn't get to the chest in time");
                return;
            }
            // GoTo returns false until the citizen is within ReachChest, so this step simply
            // repeats on later ticks.
            if (!_ai.GoTo(building.transform.position, ReachChest, false)) return;
            _ai.Idle();
            _ai.Face(building.transform.position);
            // Any stops at the first store that yields a serving, so at most one serving is taken.
            if (!building.Stores.Any(store => store.TryTakeItem(_food, _plate, false, false, false)))
            {
                // The spare vanished between the count and the take (another citizen's
                // breakfast, or a sort). Try again if any is left; otherwise start over.
                if (SpareIn(building, _food) <= 0) _step = Step.None;
                return;
            }
            // Food in hand: now a seat near the chest. None in reach and free
            // is fine (they stand and eat).
            Vector3 at = building.transform.position;
            // Only seats within 8 units of the chest count, nearest first, skipping any in use or
            // claimed by another citizen.
            _seat = ColonyPlaces.Seats(_citizen.ColonyId).Where(s => s.Valid && Vector3.Distance(s.Point, at) <= 8f && !ColonyPlaces.Taken(s, _citizen) && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id)).OrderBy(s => Vector3.Distance(s.Point, at)).FirstOrDefault();
            // The clock restarts here so SeatPatience measures only the walk to the seat.
            _since = now;
            if (_seat != null)
            {
                FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                _seatSpot = FreeTimeRoutine.SeatApproach(_seat);
                _step = Step.ToSeat;
            }
            else
            {
                StartEating(now);
            }
        }

        private void ToSeat(float now)
        {
            _citizen.Status = "$vc_status_eating";
            // A seat that is lost, taken or too slow to reach is released, and the citizen eats
            // standing instead of searching again.
            if (_seat == null || !_seat.Valid || ColonyPlaces.Taken(_seat, _citizen) || now - _since > SeatPatience)
            {
                if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
                _seat = null;
                StartEating(now);
                return;
            }
            // Within arm's reach counts.
            Vector3 from = _citizen.transform.position;
            Vector3 to = _seat.Point;
            // Counts as reached within 1.3 units horizontally and 1 unit vertically, with nothing
            // blocking the way.
            if (!(Utils.DistanceXZ(from, to) <= 1.3f && Mathf.Abs(from.y - to.y) <= 1f
                && _ai.NothingBetween(to)))
            {
                if (!_ai.GoTo(_seatSpot, 0.4f, false)) return;
                _ai.Idle();
            }
            else _ai.Idle();
            _pose?.SitOn(_seat.Chair);
            StartEating(now);
        }

        private void StartEating(float now)
        {
            _step = Step.Eating;
            _eatUntil = now + EatSeconds;
            // The first bite gesture plays on the first eating tick. With 10 seconds and a bite
            // every 3, gestures fall at 0, 3, 6 and 9 seconds.
            _nextBite = now;
            _ai.Idle();
        }

        private void Eat(float now)
        {
            _citizen.Status = "$vc_status_eating";
            _ai.Idle();
            if (now >= _nextBite)
            {
                _pose?.Gesture("eat");
                _nextBite = now + 3f;
            }
            if (now < _eatUntil) return;
            // The plate is emptied before the meal is recorded, so a later Interrupt sees no
            // serving and does not resume eating.
            _plate.Clear();
            _citizen.MarkMeal(Today(), asleep: false, food: _food);
            Log.Info(string.Format("{0} ate {1} at breakfast (day {2}).", _citizen.CitizenName, FoodItems.Name(_food), Today()));
            Finish();
        }

        private void GiveUp(string why)
        {
            Log.Info(_citizen.CitizenName + " has no breakfast at the table (" + why + "); they eat where they are.");
            // Don't retry every tick: no more breakfast attempts today.
            _gaveUpDay = Today();
            Finish();
        }

        private void Finish()
        {
            _pose?.Stand();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            _step = Step.None;
            _chestId = "";
            _food = "";
            SaveDoing("");
        }

        /// New owning peer: the breakfast step is the new owner's to run.
        public void ResetForNewOwner()
        {
            _plate.Clear();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            _step = Step.None;
            // Null rather than an empty string, so the next SaveDoing call writes even the empty
            // token and this peer's stored value is set again.
            _savedDoing = null;
        }

        private void SaveDoing(string token)
        {
            // Skips repeated writes of the same token. Tick calls this on every step, so this
            // check keeps it from writing every frame.
            if (token == _savedDoing) return;
            ZNetView z = _citizen.GetComponent<ZNetView>();
            // Only the owner writes to the ZDO. _savedDoing is left unchanged otherwise, so the
            // write is tried again once this peer owns the citizen.
            if (z == null || !z.IsValid() || !z.IsOwner()) return;
            z.GetZDO().Set("vc_doing", token);
            _savedDoing = token;
        }

        private static int Today()
        {
            // Without an environment or network instance, the day is 0.
            return EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        }
    }
}
