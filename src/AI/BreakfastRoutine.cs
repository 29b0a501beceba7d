/*
 * Runs one settler's breakfast as a state machine driven by Tick. Due reports that a meal is owed,
 * Waiting staggers departures, and Start picks a food and a chest. The meal then moves through
 * ToChest, ToSeat and Eating. Stand places around each chest come from a static cache keyed by
 * chest id, while each settler claims its own place and seat through FreeTimeClaims and releases
 * them on every way out. Finish, GiveUp, Interrupt and ResetForNewOwner all return to Step.None;
 * only Eat marks the meal, and GiveUp blocks any retry for the rest of the day.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.AI
{
    /// <summary>
    /// Breakfast comes after a night and before the first job:
    /// one piece of food off a colony chest, then a seat at the table, or
    /// eating where they stand when no seat is free. A gone chest, running
    /// out of time or no food all end it the same quiet way, which is no
    /// meal at the table today.
    /// </summary>
    internal sealed class BreakfastRoutine
    {
        private enum Step { None, ToChest, ToSeat, Eating }

        /// <summary>
        /// Times in seconds of Time.time: the walk to the chest (restarted once for a queue wait),
        /// the walk to the seat, and how long eating lasts.
        /// </summary>
        private const float ChestPatience = 60f;
        private const float SeatPatience = 20f;
        private const float EatSeconds = 10f;

        private readonly CitizenAI _ai;
        private readonly Citizen _citizen;
        private readonly SettlerPose _pose;

        private readonly ReachClock _chestClock = new ReachClock();
        private readonly CarryLoad _plate = new CarryLoad();
        private Step _step = Step.None;
        private string _chestId = "";
        internal string LastChestForTest { get; private set; } = "";
        private string _food = "";
        private float _since;
        private float _eatUntil;
        private float _nextBite;
        private SeatPlace _seat;
        private Vector3 _seatSpot;
        /// <summary>
        /// Replaced by the reach that SeatApproach gives once a seat is chosen.
        /// </summary>
        private float _seatReach = 1.3f;
        /// <summary>
        /// The day on which GiveUp ran; -1 means never. Serves and Due compare it with Today().
        /// </summary>
        private int _gaveUpDay = -1;
        /// <summary>
        /// The last token written to the ZDO, so SaveDoing can skip repeats.
        /// </summary>
        private string _savedDoing = "";

        public BreakfastRoutine(CitizenAI ai, Citizen citizen)
        {
            _ai = ai;
            _citizen = citizen;
            _pose = citizen.GetComponent<SettlerPose>();
        }

        public bool Running => _step != Step.None;

        /// <summary>Whether this settler's meals go with the colony's rule.</summary>
        public bool Serves
        {
            get
            {
                string colonyId = _citizen.Record.ColonyId;
                // A give-up earlier today keeps this false until the day number changes.
                return Creative.SettlersEat(colonyId) && _gaveUpDay != Today();
            }
        }

        /// <summary>
        /// Whether breakfast is due: the colony's settlers eat, a meal is due
        /// for the new day and this settler has not given up on it today.
        /// Remembers when it first became due.
        /// </summary>
        public bool Due()
        {
            CitizenRecord record = _citizen.Record;
            if (!Creative.SettlersEat(record.ColonyId) || !record.HasColony
                || EnvMan.instance == null || ZNet.instance == null) return false;
            int today = Today();
            // On a first day, when no meal is due, or after a give-up today, the due time is
            // cleared so that the next due period starts a fresh delay.
            if (Meals.FirstDay(record.LastMealDay)
                || !Meals.Due(record.LastMealDay, today, EnvMan.IsNight()) || _gaveUpDay == today)
            {
                _dueSince = -1f;
                return false;
            }

            // Only the first true call records the time, so the delay in Waiting counts from when
            // breakfast first became due.
            if (_dueSince < 0f) _dueSince = Time.time;
            return true;
        }

        public void Tick()
        {
            float now = Time.time;
            // Refreshed on every tick of a meal; SaveDoing writes only when the value changes.
            if (_step != Step.None) SaveDoing("$vc_doing_eating");

            switch (_step)
            {
                case Step.None:
                    // In Step.None the settler idles until their stagger delay runs out, then
                    // starts; Start may end at once through GiveUp.
                    if (Waiting(now))
                    {
                        // Still shown as sleeping: they wake up while they wait.
                        if (IndoorRules.IsNightStatus(_citizen.Status))
                            _citizen.Status = "$vc_status_waking";
                        _ai.Idle();
                    }
                    else Start(now);
                    break;
                case Step.ToChest:
                    ToChest(now);
                    break;
                case Step.ToSeat:
                    ToSeat(now);
                    break;
                case Step.Eating:
                    Eat(now);
                    break;
            }
        }

        /// <summary>Stops the walk: nobody is walked off to a chest or a
        /// seat, and food already in hand is eaten where they are.</summary>
        public void Interrupt()
        {
            ReleasePlace();
            if (_pose != null && _pose.Current != SettlerPose.Kind.None) _pose.Stand();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            // An empty plate ends the meal. With food in hand, a settler still walking to a seat
            // eats on the spot, and one already eating carries on.
            if (_plate.Total == 0) _step = Step.None;
            else if (_step == Step.ToSeat) StartEating(Time.time);
            SaveDoing("");
        }

        private void Start(float now)
        {
            CitizenRecord record = _citizen.Record;
            var food = new Dictionary<string, int>();
            var chests = new List<ColonyBuilding>();
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                // Only valid buildings of this settler's colony that have storage count as chests.
                if (building == null || !building.IsValid || building.ColonyId != record.ColonyId || building.Storage == null) continue;
                chests.Add(building);
                foreach (StorageModule store in building.Stores)
                    foreach (var pair in store.SpareContents(false, false))
                        if (FoodItems.Value(pair.Key) > 0f)
                            food[pair.Key] = (food.TryGetValue(pair.Key, out int c) ? c : 0) + pair.Value;
            }

            // A null choice becomes an empty string, which ends the attempt a few lines below.
            _food = Meals.Choose(FoodItems.In(food), _citizen.Record.LastMeals, FirstFor(record.ColonyId)) ?? "";
            Vector3 from = _citizen.transform.position;
            // Each chest is offered with whether it holds the chosen food; Breakfast.Chest returns
            // one id measured from the settler's ground position, or an empty id.
            _chestId = LastChestForTest = Breakfast.Chest(chests.Select(b => new BreakfastChest(
                b.Id,
                new GroundPoint(b.transform.position.x, b.transform.position.z),
                b.IsTownHall,
                _food.Length > 0 && SpareIn(b, _food) > 0,
                b.IsStorehouse,
                b.IsMeadHall)), new GroundPoint(from.x, from.z));
            // Either gap counts as a give-up for the whole day, not as a retry.
            if (_food.Length == 0 || _chestId.Length == 0) { GiveUp("nothing to eat in the colony's chests"); return; }
            _step = Step.ToChest;
            _since = now;
            _citizen.Status = "$vc_status_eating";
            SaveDoing("$vc_doing_eating");
            // Any place left from an earlier attempt is let go, and the queue timer is reset
            // before the new chest's places are read.
            ReleasePlace();
            _queuePatience = false;
            // A chest that can't be found yields null places, and the settler then walks straight
            // to the chest.
            _places = PlacesOffForTest ? null : PlacesAt(ColonyBuilding.FindById(_chestId), _ai);
            Log.Info(_citizen.CitizenName + " goes to breakfast: " + FoodItems.Name(_food) + " from " + _chestId);
        }

        /// <summary>Same heat test as the mead hall's cooked list.</summary>
        internal static bool IsHot(string item)
        {
            return HotFood.Is(item, MeadHallModule.Cooked);
        }

        /// <summary>Which food comes first, judged by the mead hall's cooked
        /// list and what its storage holds.</summary>
        internal static System.Func<string, bool> FirstFor(string colonyId)
        {
            MeadHallModule hall = MeadHallModule.For(colonyId);
            StorageModule storage = hall != null ? hall.Building.Storage : null;
            return HotFood.FirstAt(MeadHallModule.Cooked,
                storage != null ? storage.SpareContents(false, false) : null);
        }

        private static int SpareIn(ColonyBuilding building, string food)
        {
            int spare = 0;
            foreach (StorageModule store in building.Stores) spare += store.Spare(food, false, false);
            return spare;
        }

        /// <summary>
        /// The stand places around a chest: the ring at hand and the queue
        /// behind it. Tiles the stand rule refuses or whose way does not end
        /// on them are left out. The lists are cached per chest: a minute
        /// when found, five seconds when nothing was reachable.
        /// </summary>
        private static ChestPlaces PlacesAt(ColonyBuilding chest, CitizenAI ai)
        {
            if (chest == null) return null;
            float now = Time.time;
            ChestPlaces cached;
            // A cached reading is reused for 60 seconds, or for only 5 when it was marked Retry.
            if (s_chestPlaces.TryGetValue(chest.Id, out cached)
                && now - cached.Found < (cached.Retry ? 5f : 60f))
                return cached;
            // Readings older than 600 seconds are dropped for every chest, but only when some
            // chest misses the cache.
            foreach (string stale in s_chestPlaces
                .Where(kv => now - kv.Value.Found > 600f).Select(kv => kv.Key).ToList())
                s_chestPlaces.Remove(stale);
            Vector3 at = chest.transform.position;
            var from = ai.transform.position;
            int wayLeftOut = 0;
            // What the stand rule refused, by rule.
            var refused = new StandResult();
            // Two rings: the tiles a step from the chest come first, then
            // the row behind them.
            var rings = new List<Place>[] { new List<Place>(), new List<Place>() };
            List<FireRing> fires = StandWorld.Fires(chest.ColonyId);
            for (int ring = 0; ring < rings.Length; ring++)
            {
                var asked = Breakfast.Places(new GroundPoint(at.x, at.z), ring);
                var tilesIn = asked.Select(p => new Vec3(p.X, at.y, p.Z)).ToList();
                StandResult judged = StandPlace.Rank(
                    Breakfast.PlaceAsk(CoreVectors.V(at), tilesIn, fires, StandWorld.Doors()),
                    StandWorld.NoWays);
                for (int i = 0; i < tilesIn.Count; i++)
                {
                    // Checked is read by index, so it must line up one to one with tilesIn.
                    StandCheck check = judged.Checked[i];
                    Vector3 tile = CoreVectors.U(check.At);
                    if (check.Why != StandBlock.None) { refused.Checked.Add(check); continue; }
                    // A tile the stand rule accepts is still left out when this settler's way does
                    // not end within PlaceReached of it; that result depends on who asked, yet it
                    // is cached for everyone.
                    if (!ai.WayEndsAt(from, tile, PlaceReached))
                    {
                        wayLeftOut++;
                        continue;
                    }
                    // The id joins chest id, ring and tile index, so every settler at this chest
                    // claims the same id for the same tile.
                    rings[ring].Add(new Place { At = tile, Id = "breakfast " + chest.Id + " " + ring + " " + i });
                }
            }

            Breakfast.Arrange(rings[0], rings[1], out var atHand, out var queue);
            if (atHand.Count == 0 && wayLeftOut > 0 && cached != null && cached.AtHand.Count > 0)
            {
                // No place reachable now, but the last reading had some:
                // keep it a little longer and look again soon.
                cached.Found = now;
                cached.Retry = true;
                s_chestPlaces[chest.Id] = cached;
                return cached;
            }
            var result = new ChestPlaces
            {
                Found = now,
                AtHand = atHand,
                Queue = queue,
                Retry = atHand.Count == 0 && wayLeftOut > 0
            };
            s_chestPlaces[chest.Id] = result;
            Log.Info("Breakfast places at " + chest.Id + ": " + result.AtHand.Count + " at hand, "
                + result.Queue.Count + " in the queue (left out: "
                + (refused.Checked.Count > 0 ? refused.Tally() : "none")
                + " by the stand rule, " + wayLeftOut + " the way from the one asking doesn't end on)");
            return result;
        }

        private static readonly Dictionary<string, ChestPlaces> s_chestPlaces
            = new Dictionary<string, ChestPlaces>();

        private sealed class Place { public Vector3 At; public string Id; }

        private sealed class ChestPlaces
        {
            public float Found;
            public List<Place> AtHand;
            public List<Place> Queue;
            /// <summary>
            /// Nothing was found at hand because ways read as unreachable:
            /// the reading is looked at again sooner.
            /// </summary>
            public bool Retry;
        }

        /// <summary>How close to a place its way has to end.</summary>
        private const float PlaceReached = 0.4f;

        /// <summary>When the places are looked at again.</summary>
        private float _lookAt;

        /// <summary>The place this settler waits at.</summary>
        private Vector3 _place;
        private string _placeId = "";
        private int _placeRing = -1;
        internal int PlaceRingForTest => _placeId.Length > 0 ? _placeRing : -1;
        internal UnityEngine.Vector3 PlaceForTest => _place;
        /// <summary>When breakfast became due for this settler.</summary>
        private float _dueSince = -1f;

        /// <summary>Settlers leave for breakfast one after another, each
        /// after their own delay from when it became due.</summary>
        private bool Waiting(float now)
        {
            // Breakfast.Delay gives each settler id its own wait; e.g. with a 4 s delay and a due
            // time of 100, the settler waits until Time.time reaches 104.
            return !AllAtOnceForTest && _dueSince >= 0f
                && now - _dueSince < Breakfast.Delay(_citizen.Id);
        }

        /// <summary>Let every settler out at once: for tests.</summary>
        internal static bool AllAtOnceForTest;

        /// <summary>Set only by tests: no stand places are looked up, and
        /// the settler takes the food straight at the chest.</summary>
        internal static bool PlacesOffForTest;

        internal bool EatingForTest { get { return _step == Step.Eating; } }


        /// <summary>This settler gave up on breakfast today.</summary>
        internal bool GaveUpTodayForTest { get { return _gaveUpDay == Today(); } }
        internal void ForgetGaveUpForTest() { _gaveUpDay = -1; }

        private void ToChest(float now)
        {
            _citizen.Status = "$vc_status_eating";
            ColonyBuilding chest = ColonyBuilding.FindById(_chestId);
            // A missing chest, missing storage, or 60 seconds since _since ends the meal for
            // today; the reason given includes how far off the held place was.
            if (chest == null || chest.Storage == null || now - _since > ChestPatience)
            {
                GiveUp(chest == null ? "their chest is gone"
                    : "couldn't get to the chest in time" + (_placeId.Length > 0 ? "; their place "
                    + (_placeRing == 0 ? "at hand" : "in the queue") + " "
                    + Utils.DistanceXZ(_citizen.transform.position, _place).ToString("0.0") + " m off" : ""));
                return;
            }
            if (TakePlace(now))
            {
                // Zero means the settler has not yet reached the spot; ReleasePlace resets it, so
                // a new place starts with the walk again.
                if (_stepSince <= 0f)
                {
                    // The walk to the stand spot comes first; then they step
                    // onto it.
                    if (!_ai.GoTo(_place, 0.8f, false)) return;
                    _stepSince = now;
                    _ai.NewLegs();
                }
                // Given the seconds since the walk ended, StepOnto must return true before the
                // settler idles and faces the chest.
                if (!_ai.StepOnto(_place, now - _stepSince)) return;
                _ai.Idle();
                _ai.Face(chest.transform.position);
                // A queue place never takes food. The chest patience restarts once, on the first
                // arrival in the queue, so waiting there gets a full 60 seconds.
                if (_placeRing > 0)
                {
                    if (!_queuePatience)
                    {
                        _queuePatience = true;
                        _since = now;
                    }
                    return;
                }
            }
            else if (!ReachRules.MayTake(_ai.Reach(chest.transform.position, ReachKind.Chest,
                _chestClock, "the chest with their food", "take from it"))) return;

            _ai.Idle();
            _ai.Face(chest.transform.position);
            // Each store is tried in turn until one moves the food onto the plate.
            if (!chest.Stores.Any(store => store.TryTakeItem(_food, _plate, false, false, false)))
            {
                // A failed take while food is still spare tries again on the next tick.
                if (SpareIn(chest, _food) <= 0)
                {
                    ReleasePlace();
                    _step = Step.None; // someone beat them to the last piece
                }
                return;
            }

            // Food in hand; eat at a free seat near the chest, or where
            // they are if there is none.
            Vector3 at = chest.transform.position;
            // The nearest valid seat within 8 units of the chest that is neither taken nor claimed
            // by another settler.
            _seat = ColonyPlaces.Seats(_citizen.ColonyId)
                .Where(s => s.Valid && Vector3.Distance(s.Point, at) <= 8f
                    && !ColonyPlaces.Taken(s, _citizen) && !FreeTimeClaims.TakenByOther(s.Id, s.Point, _citizen.Id))
                .OrderBy(s => Vector3.Distance(s.Point, at)).FirstOrDefault();
            _since = now;
            if (_seat != null)
            {
                FreeTimeClaims.TryClaim(_seat.Id, _seat.Point, _citizen.Id);
                // The approach point and the reach for sitting are read once here and used by
                // ToSeat.
                _seatSpot = FreeTimeRoutine.SeatApproach(_seat, out _seatReach);
                _step = Step.ToSeat;
                ReleasePlace();
            }
            else StartEating(now);
        }

        private void ToSeat(float now)
        {
            _citizen.Status = "$vc_status_eating";
            // A lost, invalid or taken seat, or 20 seconds on the way, turns into eating where
            // they stand, with the seat claim released first.
            if (_seat == null || !_seat.Valid || ColonyPlaces.Taken(_seat, _citizen) || now - _since > SeatPatience)
            {
                if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
                _seat = null;
                StartEating(now);
                return;
            }
            Vector3 here = _citizen.transform.position;
            // If they can already sit from here the walk is skipped; otherwise nothing more
            // happens until GoTo returns true.
            bool canSit = FreeTimeRoutine.CanSitFrom(_ai, here, _seat, _seatReach);
            if (!canSit && !_ai.GoTo(_seatSpot, 0.8f, false)) return;
            _ai.Idle();
            // A seat they can't sit on from the end of the walk is dropped;
            // they eat where they are.
            if (!canSit && FreeTimeRoutine.CantSitFromWalksEnd(_ai, here, _seat, _seatReach))
            {
                FreeTimeClaims.Release(_seat.Id, _citizen.Id);
                _seat = null;
                StartEating(now);
                return;
            }
            _pose?.SitOn(_seat.Chair, FreeTimeRoutine.FloorSide(_seat));
            StartEating(now);
        }

        private void StartEating(float now)
        {
            _step = Step.Eating;
            // _nextBite set to now makes the first gesture play on the first Eat tick.
            _eatUntil = now + EatSeconds;
            _nextBite = now;
            _ai.Idle();
        }

        private void Eat(float now)
        {
            _citizen.Status = "$vc_status_eating";
            _ai.Idle();
            if (_placeId.Length > 0) FreeTimeClaims.TryClaim(_placeId, _place, _citizen.Id); // no-one stands where they eat
            if (now >= _nextBite)
            {
                _pose?.Gesture("eat");
                // Bites come every 3 seconds, so a 10-second meal gestures at 0, 3, 6 and 9
                // seconds.
                _nextBite = now + 3f;
            }
            if (now < _eatUntil) return;

            // Only here is the meal recorded, with today's day number and the food.
            _plate.Clear();
            _citizen.MarkMeal(Today(), false, _food);
            Log.Info(_citizen.CitizenName + " ate " + FoodItems.Name(_food) + " at breakfast (day " + Today() + ").");
            Finish();
        }

        private void GiveUp(string why)
        {
            Log.Info(_citizen.CitizenName + " has no breakfast at the table (" + why + "); they eat where they are.");
            // Recording the day keeps Serves and Due false until Today() changes.
            _gaveUpDay = Today();
            Finish();
        }

        private void Finish()
        {
            // Frees the stand place and the seat claim, stands the settler up and clears the chest
            // and food ids; Eat clears the plate before this runs.
            ReleasePlace();
            _pose?.Stand();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            _step = Step.None;
            _chestId = _food = "";
            SaveDoing("");
        }

        /// <summary>
        /// After an ownership change: the meal in progress is dropped and
        /// nothing is marked as eaten.
        /// </summary>
        public void ResetForNewOwner()
        {
            ReleasePlace();
            _plate.Clear();
            if (_seat != null) FreeTimeClaims.Release(_seat.Id, _citizen.Id);
            _seat = null;
            _step = Step.None;
            // Null never equals a token, so the next SaveDoing call writes even an empty one.
            _savedDoing = null;
        }

        /// <summary>
        /// What this settler does right now ($zdo vc_doing), written only by
        /// the owner and only when it changes.
        /// </summary>
        private void SaveDoing(string token)
        {
            // Checked before any ZDO access. A peer that does not own the settler writes nothing
            // and keeps its old token, so it tries again next time.
            if (token == _savedDoing) return;
            ZNetView nview = _citizen.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            nview.GetZDO().Set("vc_doing", token);
            _savedDoing = token;
        }

        /// <summary>
        /// The stand places at this settler's chest.
        /// </summary>
        private ChestPlaces _places;

        private float _stepSince;

        private const float LookAgainSeconds = 0.5f;
        private const float PlacesKeptSeconds = 60f;
        private const float NoneKeptSeconds = 5f;
        private bool _queuePatience;

        /// <summary>
        /// Takes a free stand place, first the ring at hand, then the queue
        /// behind it. A place already held is kept; a place in the queue is
        /// looked at again every half second for one at hand.
        /// </summary>
        private bool TakePlace(float now)
        {
            // With no places (no chest, or the test switch), any held place is freed and ToChest
            // falls back to walking to the chest.
            if (_places == null) { ReleasePlace(); return false; }
            if (_places.AtHand.Count + _places.Queue.Count == 0)
            {
                // When every list is empty, places are read again at most every half second, and a
                // null reading keeps the old one.
                if (now < _lookAt) return false;
                _lookAt = now + LookAgainSeconds;
                _places = PlacesAt(ColonyBuilding.FindById(_chestId), _ai) ?? _places;
                if (_places.AtHand.Count + _places.Queue.Count == 0) return false;
            }

            // Reclaiming the held place both checks that it is still this settler's and renews the
            // claim.
            bool keep = _placeId.Length > 0 && FreeTimeClaims.TryClaim(_placeId, _place, _citizen.Id);
            if (keep)
            {
                // A held place at hand is final; a held queue place is kept until the next
                // half-second look.
                if (_placeRing == 0 || now < _lookAt) return true;
            }
            _lookAt = now + LookAgainSeconds;
            Vector3 from = _citizen.transform.position;
            for (int ring = 0; ring < 2; ring++)
            {
                // Rings are tried in order, so a settler in the queue tries the ring at hand first
                // and keeps the queue place if nothing there is free.
                if (keep && _placeRing == ring) return true;
                var tiles = ring == 0 ? _places.AtHand : _places.Queue;
                var points = tiles.Select(p => new GroundPoint(p.At.x, p.At.z)).ToList();
                var isFree = tiles.Select(p => !FreeTimeClaims.TakenByOther(p.Id, p.At, _citizen.Id)).ToList();
                // Breakfast.Choose returns an index into tiles, or a negative value when no free
                // tile suits.
                int pick = Breakfast.Choose(points, isFree, new GroundPoint(from.x, from.z));
                if (pick >= 0 && FreeTimeClaims.TryClaim(tiles[pick].Id, tiles[pick].At, _citizen.Id))
                {
                    // The old place is released only after the new one has been claimed.
                    ReleasePlace();
                    _placeId = tiles[pick].Id;
                    _place = tiles[pick].At;
                    _placeRing = ring;
                    return true;
                }
            }
            // Returning false sends ToChest down the direct walk to the chest.
            ReleasePlace();
            return false;
        }

        private void ReleasePlace()
        {
            if (_placeId.Length > 0) FreeTimeClaims.Release(_placeId, _citizen.Id);
            _placeId = "";
            _placeRing = -1;
            _stepSince = 0f;
        }

        private static int Today()
        {
            // Without the environment or network instance the day is 0.
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }
    }
}
