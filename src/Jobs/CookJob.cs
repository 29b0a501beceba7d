/*
 * Runs one citizen's cooking job one tick at a time. Tick walks a fixed ladder of priorities, and
 * the first step that claims the tick returns. Work already under way or in hand (a full-chest
 * run, owed drops, a craft, a carried feast, craft leftovers) therefore always comes before taking
 * food off, feeding fires, fetching or planning. Work that spans ticks lives in fields: a fetch
 * trip sits in the _fetch fields until ForgetTrip, a cauldron or table batch in the _craft fields
 * until EndCraft, and _owed with CookDrops links each take-off to the drop Gather later picks up.
 * Planning counts the chests through Look, sets raw food aside for the Kitchen list, then chooses
 * breakfast, a feast or a list dish, and a failed plan stamps _planFailedAt so CookRules.MayPlan
 * can hold the next one off. Station slots, fuel and done items are read through reflected
 * CookingStation members and changed only by RPCs on a valid ZNetView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The cook: takes what the Mead Hall's cooking stations have finished off them and into
    /// the hall's chest, keeps their fires fed, puts raw food on when the hall runs short of
    /// hot food, and makes what the Kitchen list and a feast ask for at the cauldron or the
    /// food preparation table.
    /// </summary>
    public class CookJob : Job
    {
        /// <summary>
        /// Base seconds for one hand action (taking an item off, putting a batch on, laying a
        /// feast), divided by the cook's Cooking skill speed floored at 0.1. A speed of 2 gives 0.5
        /// s; a speed of 0 reads as 0.1 and gives 10 s.
        /// </summary>
        private const float HandSeconds = 1f;
        /// <summary>
        /// After each take-off, TakeOff reads the station's slots again only once this many seconds
        /// have passed; until then it stands idle facing the station.
        /// </summary>
        private const float SlotSyncSeconds = 1.5f;
        /// <summary>
        /// Gap Deliver keeps between deposit attempts. It stays in force only after a Busy result,
        /// because every other result resets _retryAt to 0.
        /// </summary>
        private const float RetrySeconds = 2f;
        /// <summary>
        /// The building the cook works for. Its MeadHallModule, Storage and position anchor every
        /// plan, delivery, rest spot and chest lookup.
        /// </summary>
        private readonly ColonyBuilding _hut;

        /// <summary>
        /// Take-offs not yet picked up from the ground. TakeOff adds one per take-off and Gather
        /// removes one per drop collected, never going below 0. Tick zeroes it once
        /// CookRules.KeepGathering, given the count and the time since _lastTakeOff, says to stop.
        /// </summary>
        private int _owed;
        /// <summary>
        /// _sentTo, _filledExpected and _sentAt record the last batch PutOn sent: the station, how
        /// many of its slots should read filled once the RPCs land, and when. CookRules.MayAddMore
        /// compares that expectation with a fresh slot count and the time since.
        /// </summary>
        private CookingStation _sentTo;
        private int _filledExpected;
        private float _sentAt;
        /// <summary>
        /// Shared by TakeOff, PutOn and LayFeast, and reset only when an action goes through. Time
        /// built up toward one action therefore carries into whichever of them runs next.
        /// </summary>
        private float _handTimer;
        /// <summary>
        /// Time before which Deliver won't try the chest again. Resume clears it to 0.
        /// </summary>
        private float _retryAt;
        private float _slotsReadAt;
        /// <summary>
        /// The owed drop Gather is walking to. It is kept across ticks until picked up,
        /// blacklisted, or found without a valid network view.
        /// </summary>
        private ItemDrop _drop;
        /// <summary>
        /// How long InsideSpot waits before searching again for a place whose last search found
        /// nowhere to stand.
        /// </summary>
        private const float NoSpotRetrySeconds = 10f;
        /// <summary>
        /// Start time of the current fetch trip. CookRules.TripOver judges its age, and Fetch
        /// honours a chest's request to wait only until the trip is FeastClearSeconds old.
        /// </summary>
        private float _fetchSince;

        /// <summary>
        /// A non-empty _fetchItem means a fetch trip is under way. StartTrip fills these fields
        /// together and ForgetTrip empties them together. Fetch drops the trip when its chest,
        /// target or count is missing.
        /// </summary>
        private string _fetchItem = "";
        private int _fetchWant;
        private StorageModule _fetchChest;
        private UnityEngine.Component _fetchFor;
        /// <summary>
        /// Set for trips started for the Kitchen list or a craft. With the hall's own chest as the
        /// source, Fetch then takes at most ForCraft's share and passes the flag on to TakeUpTo.
        /// </summary>
        private bool _fetchForList;
        /// <summary>
        /// Set by EndCraft when a craft ends with anything in hand. DeliverMade keeps taking the
        /// carry to the hall until it is empty, then clears the flag.
        /// </summary>
        private bool _delivering;
        /// <summary>
        /// Set during a plan when the stations that cook a list dish are full, or already cooking
        /// enough of it. Plan then shows roasting and holds planning off instead of giving a
        /// failure reason.
        /// </summary>
        private bool _listBusy;
        /// <summary>
        /// _lastTakeOff, _fedAt and _planFailedAt start at negative infinity. The elapsed time
        /// since each is then positive infinity until the first take-off, feeding or failed plan.
        /// </summary>
        private float _lastTakeOff = float.NegativeInfinity;
        private float _fedAt = float.NegativeInfinity;
        private float _planFailedAt = float.NegativeInfinity;
        /// <summary>
        /// Handles going to another chest after the hall's one was full. Deliver hands it the
        /// choice on StorageFull, and while its Tick returns true it takes the whole tick, in Tick
        /// and before night alike.
        /// </summary>
        private readonly FullChestRun _fullChest = new FullChestRun();

        /// <summary>
        /// Log text shared by every place that meets a cooking-station fire which isn't burning and
        /// which fuel won't help.
        /// </summary>
        private const string WontBurnLog = "finds no fire burning under the cooking station though wood can't help (no hearth under it, rain on it, or the station off the flames)";
        /// <summary>
        /// Layer mask for the hearth search, built on first use in FindHearth. Zero means it hasn't
        /// been built yet.
        /// </summary>
        private static int s_mask;

        /// <summary>
        /// Used twice. Plan ignores a request for a feast that was just laid or put in the chest
        /// for this long, and Fetch stops waiting on a chest that asked it to wait once the trip is
        /// this old.
        /// </summary>
        private const float FeastClearSeconds = 30f;
        /// <summary>
        /// A laid feast adds this many to the cook's "cooked" deeds, where a take-off adds one.
        /// </summary>
        private const int FeastCountsAs = 5;
        /// <summary>
        /// Base seconds per batch at the cauldron or table, scaled by Cooking skill speed in the
        /// same way as HandSeconds.
        /// </summary>
        private const float CraftSeconds = 2f;
        /// <summary>
        /// Caps the fetch trips for one craft at this number times its ingredient count. A
        /// two-ingredient recipe gets 6 trips, after which CraftTick makes what the carried
        /// ingredients allow.
        /// </summary>
        private const int TripsPerIngredient = 3;
        /// <summary>
        /// A craft still going this long after StartCraft is put aside, and planning is held off.
        /// </summary>
        private const float CraftGiveUpSeconds = 600f;
        /// <summary>
        /// Products of the last three raw foods PutOn put on a station, oldest first.
        /// CookRules.NextRaw receives it when choosing the next raw food.
        /// </summary>
        private List<string> _lately = new List<string>();
        /// <summary>
        /// Raw food set aside for the Kitchen list, replaced by every Look. PlanRaw and TakesSpare
        /// subtract it from what the chests can spare, so roasting for the hall doesn't use the
        /// list's share.
        /// </summary>
        private Dictionary<string, int> _aside = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Recipe of the cauldron or table batch under way, or null when there is none. _craftTimes
        /// is how many batches to make, _craftDone how many are made, and _craftTrips how many
        /// fetches were started for it.
        /// </summary>
        private KitchenRecipe _craft;
        private int _craftTimes;
        private int _craftDone;
        private int _craftTrips;
        private float _craftTimer;
        private float _craftSince;
        /// <summary>
        /// The dish the batch was started for. It differs from the product when the recipe makes an
        /// ingredient of a list dish or feast, and it only shapes the log text.
        /// </summary>
        private string _craftFor = "";
        /// <summary>
        /// First failure reason met during a plan, as a status key and a log line. Why keeps only
        /// the first one; Plan clears both at its start and shows them if nothing got started.
        /// </summary>
        private string _why = "";
        private string _whyLog = "";
        /// <summary>
        /// The feast last laid or put in the chest, and when. Plan treats a request for that same
        /// feast as empty for FeastClearSeconds afterwards.
        /// </summary>
        private string _feastDone = "";
        private float _feastDoneAt = float.NegativeInfinity;
        /// <summary>
        /// A feast put in the hall's chest because no table was free. It keeps LayFeast from
        /// logging and marking it laid again on later ticks, and FeastWaitsForTable reads it for
        /// the status.
        /// </summary>
        private string _feastInChest = "";

        /// <summary>When a cooking place that couldn't be reached may be tried again.</summary>
        private readonly Dictionary<long, float> _skipUntil = new Dictionary<long, float>();
        /// <summary>
        /// Stand spots inside the hall that InsideSpot found, keyed by the PlaceKey of the place to
        /// be worked.
        /// </summary>
        private readonly Dictionary<long, Vector3> _insideSpots = new Dictionary<long, Vector3>();
        /// <summary>
        /// Per place, the time before which InsideSpot won't search again after a search found no
        /// spot.
        /// </summary>
        private readonly Dictionary<long, float> _noSpotUntil = new Dictionary<long, float>();
        // Stand spots that didn't bring the cook near their place; looked for again once away from it.
        private readonly HashSet<long> _staleSpots = new HashSet<long>();
        /// <summary>
        /// Drops given up on, and chests whose trip timed out (keyed "chest" plus instance ID),
        /// each blocked for the span given to TargetBlacklist. Stores and FindDrop skip blocked
        /// entries.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(120.0);
        /// <summary>
        /// Records which drops already lay near each station when taking off began there. FindDrop
        /// thereby collects only what came off in this batch.
        /// </summary>
        private readonly CookDrops _drops = new CookDrops();
        /// <summary>
        /// Each kind of walk has its own ReachClock, so stuck timing toward a drop, an inside spot,
        /// a chest or a station never carries over between them. Resume resets all four.
        /// </summary>
        private readonly ReachClock _gatherClock = new ReachClock();
        private readonly ReachClock _insideClock = new ReachClock();
        private readonly ReachClock _chestClock = new ReachClock();
        private readonly ReachClock _stationClock = new ReachClock();

        public CookJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai) => _hut = hut;

        /// <summary>
        /// Looked up on every use rather than cached. A hall whose module is gone reads as null,
        /// and Tick then falls back to unemployed.
        /// </summary>
        private MeadHallModule Hall => _hut != null ? _hut.GetComponent<MeadHallModule>() : null;

        /// <summary>
        /// Takes exactly one action per tick, and the order of the checks below is the rule.
        /// Carried cooked food goes out before fires are fed, fuel in hand goes on before raw food,
        /// and planning happens only with empty hands, no trip running and MayPlan allowing it.
        /// </summary>
        public override void Tick(float dt)
        {
            var hall = Hall;
            // Without the hall module or a chest there is nowhere to cook for or deliver to, so
            // the cook shows as unemployed and idles.
            if (hall == null || _hut.Storage == null)
            {
                Citizen.Status = "$vc_status_unemployed";
                Ai.Idle();
                return;
            }
            // A run to another chest after the hall's one was full owns the tick until it ends.
            if (_fullChest.Tick(Citizen, Ai, _hut, null, "$vc_status_delivering_full"))
            {
                return;
            }

            float now = Time.time;
            // Stations skipped after an unreachable visit are left out of everything below for
            // this tick.
            var stations = hall.Stations().Where(s => s != null && !Skipped(s.transform.position, now)).ToList();
            // Owed drops are given up once KeepGathering says no, judging by the count and the
            // time since the last take-off. Otherwise they are gathered before anything else.
            if (_owed > 0 && !CookRules.KeepGathering(_owed, now - _lastTakeOff))
            {
                _owed = 0;
            }
            if (_owed > 0 && Gather(stations, now))
            {
                return;
            }
            if (CraftTick(dt, now))
            {
                return;
            }
            if (LayFeast(dt, now))
            {
                return;
            }
            if (DeliverMade(dt))
            {
                return;
            }

            // Only the first station with a done item is weighed. Its distance lets TakeMoreOff
            // decide whether another take-off is worth making with cooked food already in hand.
            var done = stations.FirstOrDefault(HasDone);
            float stationAway = done != null ? Utils.DistanceXZ(Citizen.transform.position, done.transform.position) : float.MaxValue;
            // With cooked food carried, CookRules.TakeMoreOff decides from the carried total, the
            // carry capacity, and whether and how far away a done station is. With none carried,
            // any done station is worked.
            if (CarriesHot() ? CookRules.TakeMoreOff(Citizen.Carry.Total, ColonyConfig.CookCarryCapacity.Value, done != null, stationAway)
                             : done != null)
            {
                Citizen.Status = "$vc_status_cook_taking_off";
                TakeOff(done, now);
                return;
            }
            // Cooked food still in hand goes into the Hall before the next fire is seen to.
            if (CarriesHot())
            {
                Citizen.Status = "$vc_status_cook_taking_off";
                Deliver(dt);
                return;
            }

            // Carried fuel goes on a fire that wants it.
            if (CarriedFuel(stations, out var burning, out var burningFuel))
            {
                Citizen.Status = "$vc_status_cook_roasting";
                FeedNow(burning, burningFuel);
                return;
            }

            // A fetch under way.
            if (_fetchItem.Length > 0 && Fetch(now))
            {
                return;
            }

            // Raw food in hand goes on the best-ranked station that takes it, including a full one
            // whose last batch is still landing.
            if (CarriedRaw(stations, out var onFire, out var raw))
            {
                Citizen.Status = OnFireStatus(onFire, raw);
                PutOn(onFire, raw, now);
                return;
            }

            // Raw food it went and fetched but has nowhere to put yet.
            if (Citizen.Carry.Total > 0)
            {
                Deliver(dt);
                return;
            }

            // With no cooking station and neither cauldron nor table, nothing can be cooked at
            // all.
            if (stations.Count == 0 && hall.Cauldron() == null && hall.PrepTable() == null)
            {
                Say("$vc_status_cook_no_station", "has no cooking station in the Mead Hall");
                Rest();
                return;
            }
            // A recent failed plan holds planning off. CookRules.MayPlan judges by the time of
            // that failure.
            if (!CookRules.MayPlan(now, _planFailedAt))
            {
                RestOrFreeTime(stations);
                return;
            }
            // A drained hearth with food still cooking on it is fed before anything is planned.
            var out_ = stations.FirstOrDefault(s => CookRules.NeedsFuel(Lit(s), 0, Uncooked(s)) && NeedOf(s) == FireNeed.Fuel);
            if (out_ != null)
            {
                if (!PlanFuel(out_))
                {
                    Failed("$vc_status_cook_hearth_out", "finds the hearth out and no wood in the chests", now);
                }
                Rest();
                return;
            }
            // Still feeding a station its last trip's food hasn't landed on.
            if (_sentTo != null && !CookRules.MayAddMore(Filled(_sentTo), _filledExpected, now - _sentAt))
            {
                Rest();
                return;
            }
            // Plan starts a trip or a craft, or sets a status and possibly _planFailedAt. In every
            // case the cook then rests or takes free time on this same tick.
            Plan(hall, stations, now);
            RestOrFreeTime(stations);
        }

        /// <summary>
        /// CookRules.HasFreeTime decides from the status just set and the number of slots still
        /// cooking, so the status Plan set shapes whether the cook wanders off.
        /// </summary>
        private void RestOrFreeTime(IReadOnlyList<CookingStation> stations)
        {
            if (CookRules.HasFreeTime(Citizen.Status, stations.Sum(s => Uncooked(s))))
            {
                Ai.FreeTime(_hut.transform.position);
            }
            else
            {
                Rest();
            }
        }

        /// <summary>
        /// Roasts raw food because the hall is short of hot food. CookRules.BreakfastStation picks
        /// an index into free from each station's fire need and whether it takes spare raw food. A
        /// negative index means none fits: if some station could take spare food the fire is
        /// reported, otherwise the lack of raw food.
        /// </summary>
        private void Breakfast(List<CookingStation> free, List<StorageModule> stores, float now)
        {
            var needs = free.Select(NeedOf).ToList();
            var takes = free.Select(s => TakesSpare(s, stores)).ToList();
            int station = CookRules.BreakfastStation(needs, takes);
            if (station < 0)
            {
                if (takes.Any(t => t))
                {
                    Failed("$vc_status_cook_fire_wont_burn", WontBurnLog, now);
                }
                else
                {
                    Failed("$vc_status_cook_no_raw", "finds no raw food the colony can spare", now);
                }
                return;
            }
            // A catching fire only needs time. Nothing is planned and _planFailedAt is left alone,
            // so the next tick plans again.
            if (needs[station] == FireNeed.Catching)
            {
                Citizen.Status = "$vc_status_cook_roasting";
                return;
            }
            if (needs[station] == FireNeed.Fuel)
            {
                // A breakfast needs a lit hearth to put the meat on.
                if (!PlanFuel(free[station]))
                {
                    Failed("$vc_status_cook_hearth_out", "finds the hearth out and no wood in the chests", now);
                }
            }
            else if (!PlanRaw(free[station]))
            {
                Failed("$vc_status_cook_no_raw", "finds no raw food the colony can spare", now);
            }
        }

        /// <summary>Says why nothing could be planned and holds off planning for a while.</summary>
        private void Failed(string status, string log, float now)
        {
            Say(status, log);
            _planFailedAt = now;
        }

        /// <summary>Starts the stuck checks and the chest retry over after a break.</summary>
        public override void Resume()
        {
            _gatherClock.Stuck.Reset();
            _insideClock.Stuck.Reset();
            _chestClock.Stuck.Reset();
            _stationClock.Stuck.Reset();
            _retryAt = 0f;
        }

        /// <summary>Before night: sets a craft aside, lays a carried feast, gathers what was taken off, and takes what it carries to the Mead Hall's chest.</summary>
        public override bool FinishingBeforeNight(float dt)
        {
            if (_hut == null || _hut.Storage == null)
            {
                return false;
            }
            // A craft is put aside rather than finished before night. EndCraft sets _delivering
            // when ingredients are in hand, and the carry is delivered below.
            if (_craft != null)
            {
                EndCraft("leaves the " + _craft.Product + " for the morning");
            }
            if (_fullChest.Tick(Citizen, Ai, _hut, null, "$vc_status_delivering_full"))
            {
                return true;
            }
            if (LayFeast(dt, Time.time))
            {
                return true;
            }
            // Here KeepGathering is asked directly with _owed, and Gather is given every station,
            // skipped ones included.
            if (CookRules.KeepGathering(_owed, Time.time - _lastTakeOff) && Hall != null && Gather(Hall.Stations(), Time.time))
            {
                return true;
            }
            // False tells the caller the cook has nothing left to finish.
            if (Citizen.Carry.Total <= 0)
            {
                return false;
            }
            Deliver(dt);
            return true;
        }

        /// <summary>
        /// A feast in hand when the job stops is passed to the hall's FeastLaid, and the request is
        /// logged as done. Any trip and craft are then dropped.
        /// </summary>
        public override void Stop()
        {
            var hall = Hall;
            string asked = hall != null ? hall.FeastAsked : "";
            if (asked.Length > 0 && Citizen.Carry.Count(asked) > 0)
            {
                Log.Info(Citizen.CitizenName + " stops cooking with " + asked + " in hand: the feast asked for is done");
                hall.FeastLaid(asked);
            }
            ForgetTrip();
            EndCraft(null);
        }

        /// <summary>
        /// Takes one done item per hand action. The cook walks in, faces the station, waits out the
        /// pause after the last take-off and the skill-scaled hand time, then sends
        /// RPC_RemoveDoneItem with its own position. The carry isn't changed here: each take-off is
        /// counted in _owed, and the item is later picked up as a drop by Gather.
        /// </summary>
        private void TakeOff(CookingStation station, float now)
        {
            // Taking off ends any fetch trip under way, so that trip has to be planned again.
            ForgetTrip();
            if (!ReachInside(station.transform.position, now))
            {
                return;
            }
            Ai.Idle();
            Ai.Face(station.transform.position);
            if (now < _slotsReadAt)
            {
                return;
            }
            _handTimer += Time.deltaTime;
            if (_handTimer < HandSeconds / Mathf.Max(0.1f, Citizen.SkillSpeed(WorkSkill.Cooking)))
            {
                return;
            }
            _handTimer = 0f;

            // s_view reads the station's private m_nview, through which the RPC is sent.
            var view = s_view(station);
            if (view == null || !view.IsValid())
            {
                return;
            }
            // Read before the RPC, so the deed count and the log name what was on the slot. An
            // empty name still adds to _owed.
            string out_ = DoneItem(station);
            // A fresh look when this is the first count off in a while, and what was taken
            // off here told apart from what was left on the ground.
            if (_owed == 0)
            {
                _drops.NewLook();
            }
            // Before the first take-off at a station in this look, every drop within 4 m of it is
            // recorded as already lying there.
            if (!_drops.HasLookedAt(station.transform.position.V()))
            {
                var taken = new List<KeyValuePair<string, Vec3>>();
                foreach (var drop in WorldScan.Drops())
                {
                    if (drop != null && Vector3.Distance(drop.transform.position, station.transform.position) <= 4f)
                    {
                        taken.Add(new KeyValuePair<string, Vec3>(IdOf(drop.gameObject), drop.transform.position.V()));
                    }
                }
                _drops.TakingOffAt(station.transform.position.V(), taken);
            }
            view.InvokeRPC("RPC_RemoveDoneItem", Citizen.transform.position, 1);
            if (out_.Length > 0)
            {
                Citizen.CountDeed("cooked", 1);
            }
            Citizen.Practise(WorkSkill.Cooking);
            _owed++;
            _lastTakeOff = now;
            _slotsReadAt = now + SlotSyncSeconds;
            // Clearing the drop scan lets FindDrop see the item that just came off.
            WorldScan.InvalidateDrops();
            Log.Info(Citizen.CitizenName + " takes " + out_ + " off the cooking station into the Mead Hall's chest (" + FromWhere(station) + ")");
        }

        /// <summary>
        /// Walks to the nearest owed drop and picks up the whole stack. The drop's network
        /// ownership is needed first: RequestOwn asks for it and a later tick tries again. The
        /// stack is then added to the carry and the drop destroyed. Returns false only when no drop
        /// is found, letting Tick go on.
        /// </summary>
        private bool Gather(IReadOnlyList<CookingStation> stations, float now)
        {
            if (_drop == null)
            {
                _drop = FindDrop(stations, now);
            }
            if (_drop == null)
            {
                return false;
            }
            Citizen.Status = "$vc_status_cook_taking_off";
            var at = _drop.transform.position;
            _gatherClock.For(at.x, at.z, now);
            bool arrived = Ai.GoTo(at, 1.2f, false);
            // Walking through a door isn't progress the stuck check can measure, so its clock
            // starts over.
            if (!arrived && Ai.UsingDoor)
            {
                _gatherClock.Stuck.Reset();
                return true;
            }
            float step = Utils.DistanceXZ(Citizen.transform.position, at);
            // CookRules.Gather turns arrival, the stuck check and the distance left into Wait,
            // GiveUp or a pick-up. Giving up blacklists the drop by its ID.
            var gather = CookRules.Gather(arrived, !arrived && _gatherClock.Stuck.Update(step, now), step);
            if (gather == GatherStep.Wait)
            {
                return true;
            }
            _gatherClock.Stuck.Reset();
            if (gather == GatherStep.GiveUp)
            {
                _blacklist.Add(IdOf(_drop.gameObject), now);
                _drop = null;
                return true;
            }
            var view = _drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                _drop = null;
                return true;
            }
            if (!view.IsOwner())
            {
                _drop.RequestOwn();
                return true;
            }
            _drop.Load();
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            _drop = null;
            // One drop settles one owed take-off whatever its stack size, and Max keeps the count
            // at 0 or more.
            _owed = Mathf.Max(0, _owed - 1);
            WorldScan.InvalidateDrops();
            return true;
        }

        /// <summary>
        /// Only cooked items qualify: the hall's cooked list plus each station's overcooked item,
        /// owed per CookDrops and not blacklisted. The nearest by straight-line distance wins, and
        /// null means there is nothing to gather.
        /// </summary>
        private ItemDrop FindDrop(IReadOnlyList<CookingStation> stations, float now)
        {
            var names = new HashSet<string>(MeadHallModule.Cooked, StringComparer.Ordinal);
            foreach (var s in stations)
            {
                if (s != null && s.m_overCookedItem != null)
                {
                    names.Add(s.m_overCookedItem.gameObject.name);
                }
            }
            ItemDrop best = null;
            float bestD = float.MaxValue;
            foreach (var drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece() || !names.Contains(Utils.GetPrefabName(drop.gameObject)))
                {
                    continue;
                }
                var at = drop.transform.position;
                string id = IdOf(drop.gameObject);
                // Food that wasn't taken off a cooking station in this batch is left where it is.
                if (!_drops.IsOwed(id, at.V()) || _blacklist.IsBlocked(id, now))
                {
                    continue;
                }
                float d = Vector3.Distance(Citizen.transform.position, at);
                if (d < bestD)
                {
                    best = drop;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Puts as much carried raw food on as there are free slots, one RPC_AddItem per piece, and
        /// records the batch for MayAddMore. With 3 free slots and 5 carried, 3 go on, the filled
        /// count is expected to rise by 3, and 2 stay in hand.
        /// </summary>
        private void PutOn(CookingStation station, string raw, float now)
        {
            if (!ReachInside(station.transform.position, now))
            {
                return;
            }
            Ai.Idle();
            Ai.Face(station.transform.position);
            // An unlit station isn't loaded. Its fire need decides whether to wait, report a fire
            // that won't burn, or fetch wood.
            if (!Lit(station))
            {
                var need = NeedOf(station);
                if (need == FireNeed.Catching)
                {
                    return; // Look closer at the next tick, after it's had a moment to get going.
                }
                if (need != FireNeed.Fuel)
                {
                    Say("$vc_status_cook_fire_wont_burn", WontBurnLog);
                    return;
                }
                // Hearth out: fetch wood for it first.
                if (!PlanFuel(station))
                {
                    Say("$vc_status_cook_hearth_out", "finds the hearth out and no wood in the chests");
                }
                return;
            }
            if (_sentTo == station && !CookRules.MayAddMore(Filled(station), _filledExpected, now - _sentAt))
            {
                return; // The last batch hasn't landed on the station yet.
            }
            _handTimer += Time.deltaTime;
            if (_handTimer < HandSeconds / Mathf.Max(0.1f, Citizen.SkillSpeed(WorkSkill.Cooking)))
            {
                return;
            }
            _handTimer = 0f;
            var view = s_view(station);
            if (view == null || !view.IsValid())
            {
                return;
            }
            int n = Mathf.Min(FreeSlots(station), Citizen.Carry.Count(raw));
            if (n <= 0)
            {
                return;
            }
            // The expected count comes from the slots read before the RPCs are sent.
            _filledExpected = Filled(station) + n;
            _sentTo = station;
            _sentAt = now;
            for (int i = 0; i < n; i++)
            {
                view.InvokeRPC("RPC_AddItem", raw, false);
            }
            Citizen.Carry.Remove(raw, n);
            Citizen.SaveCarry();
            // The raw food's product joins _lately, which is trimmed to the last 3.
            if (MeadHallModule.Takes(station).TryGetValue(raw, out var made))
            {
                _lately.Add(made.m_to.gameObject.name);
                while (_lately.Count > 3)
                {
                    _lately.RemoveAt(0);
                }
            }
            Log.Info($"{Citizen.CitizenName} puts {n} {raw} on the cooking station ({FromWhere(station)})");
        }

        /// <summary>Which station, and where the cook stands relative to the Mead Hall, for the log.</summary>
        private string FromWhere(CookingStation station)
        {
            var roofed = Hall;
            string inside;
            if (roofed == null)
            {
                inside = "with no Mead Hall";
            }
            else
            {
                // The distance given for outside is to the station, not to the hall.
                inside = roofed.WithinWalls(Citizen.transform.position)
                    ? "from inside the Mead Hall"
                    : $"from outside the Mead Hall, {Utils.DistanceXZ(Citizen.transform.position, station.transform.position):0.0} m from it";
            }
            return Utils.GetPrefabName(station.gameObject) + ", " + inside;
        }

        /// <summary>
        /// Walks to the hall's chest and deposits the whole carry through TryDeposit. Busy keeps
        /// the retry gap; any other result clears it, and StorageFull starts the full-chest run
        /// that Tick and FinishingBeforeNight check first. The carry is saved after every attempt
        /// that isn't Busy.
        /// </summary>
        private void Deliver(float dt)
        {
            // Delivering ends any fetch trip, so a trip cut short by delivery must be planned
            // again.
            ForgetTrip();
            var reach = Ai.Reach(_hut.transform.position, ReachKind.Chest, _chestClock, "the Mead Hall's chest", "put it in");
            if (!ReachRules.MayTake(reach))
            {
                return; // Still on the way to the Mead Hall's chest.
            }
            Ai.Idle();
            if (Time.time < _retryAt)
            {
                return;
            }
            _retryAt = Time.time + RetrySeconds;
            var how = _hut.Storage.TryDeposit(Citizen.Carry);
            if (how == StorageModule.DepositResult.Busy)
            {
                return;
            }
            if (how == StorageModule.DepositResult.StorageFull)
            {
                _fullChest.Choose(Citizen, _hut, null);
            }
            Citizen.SaveCarry();
            _retryAt = 0f;
        }

        /// <summary>
        /// Returns true while the trip is still working and on the tick it takes something. It
        /// returns false, after clearing the trip, when the trip is invalid, has run too long, or
        /// ends with nothing.
        /// </summary>
        private bool Fetch(float now)
        {
            if (_fetchChest == null || _fetchFor == null || _fetchWant <= 0)
            {
                ForgetTrip();
                return false;
            }
            // A trip that takes too long leaves that chest out for a while.
            if (CookRules.TripOver(now - _fetchSince))
            {
                // The block key matches the one Stores filters on, so later plans look to other
                // chests. _planFailedAt is stamped as well.
                _blacklist.Add("chest" + _fetchChest.GetInstanceID(), now);
                Log.Info(Citizen.CitizenName + " can't get to the chest for " + _fetchItem + "; they leave it for now");
                ForgetTrip();
                _planFailedAt = now;
                return false;
            }
            Citizen.Status = "$vc_status_cook_fetching " + ItemToken(_fetchItem);
            var reach = Ai.Reach(_fetchChest.transform.position, ReachKind.Chest, _chestClock, "the chest with " + _fetchItem, "take from it");
            if (!ReachRules.MayTake(reach))
            {
                return true; // Still on the way to the chest.
            }
            Ai.Idle();
            // Fetching for the list or a craft from the Mead Hall's own chest takes only what
            // that chest may give.
            bool andHome = _fetchForList && _fetchChest == _hut.Storage;
            // A trip for 8 of an item, where the hall's chest may give a craft or the list only 5,
            // takes 5 from that chest. From any other chest it asks for all 8.
            int want = andHome ? Mathf.Min(_fetchWant, ForCraft(_fetchChest, _fetchItem)) : _fetchWant;
            bool wait = false;
            int got = want > 0 ? _fetchChest.TakeUpTo(_fetchItem, want, Citizen.Carry, out wait, andHome) : 0;
            // A request to wait is honoured only until the trip is FeastClearSeconds old. After
            // that the trip ends with whatever was got.
            if (wait && now < _fetchSince + FeastClearSeconds)
            {
                return true; // The chest asked it to wait: try again shortly.
            }
            if (got > 0)
            {
                Citizen.SaveCarry();
            }
            // The trip ends after one take, whether the full count came or not.
            ForgetTrip();
            return got > 0;
        }

        /// <summary>Sets off for raw food the colony can spare to put on a station with room.</summary>
        private bool PlanRaw(CookingStation station)
        {
            var takes = MeadHallModule.Takes(station);
            var stores = Stores();
            var raw = new List<RawFood>();
            foreach (var t in takes)
            {
                // Spare is summed over all chests, less what Look set aside for the list. 10 spare
                // with 4 set aside leaves 6.
                int spare = stores.Sum(s => s.Spare(t.Key)) - Aside(t.Key);
                if (spare <= 0)
                {
                    continue;
                }
                var made = t.Value.m_to;
                // A candidate's worth is its cooked product's food value plus its stamina value,
                // weighed by CookRules.NextRaw along with _lately.
                float food = made.m_itemData.m_shared.m_food + made.m_itemData.m_shared.m_foodStamina;
                raw.Add(new RawFood { Item = t.Key, Spare = spare, Cooked = made.gameObject.name, CookedValue = food });
            }
            var next = CookRules.NextRaw(raw, takes.Keys, _lately);
            if (next == null)
            {
                return false;
            }
            // CookRules.Load sizes the load from the carry capacity, the station's free slots and
            // the spare count. The source is the first chest with any spare, even one holding less
            // than that.
            int count = CookRules.Load(ColonyConfig.CookCarryCapacity.Value, FreeSlots(station), next.Spare);
            var chest = stores.FirstOrDefault(s => s.Spare(next.Item) > 0);
            if (count <= 0 || chest == null)
            {
                return false;
            }
            // The station is recorded as the trip's target, but once the food is in hand
            // CarriedRaw chooses where it actually goes.
            StartTrip(next.Item, count, chest, station);
            Say("", $"fetches {count} {next.Item} for the cooking station");
            return true;
        }

        /// <summary>Sets off for fuel the colony can spare for a station's fire; fuel of the same kind already in hand goes in first.</summary>
        private bool PlanFuel(CookingStation station)
        {
            // have and max come from the hearth under the station, or from the station's own fuel.
            string fuel = FuelOf(station, out float have, out float max);
            if (fuel.Length == 0)
            {
                return false;
            }
            var stores = Stores();
            int spare = stores.Sum(s => s.Spare(fuel));
            // FireFuel.ToFetch sizes the trip from the fuel in the fire, its maximum and what the
            // chests can spare.
            int count = FireFuel.ToFetch(have, max, spare, 10);
            // Something of the same fuel already in hand: feed it before anyone is sent out for more.
            if (Citizen.Carry.Count(fuel) > 0)
            {
                return FeedNow(station, fuel);
            }
            var chest = stores.FirstOrDefault(s => s.Spare(fuel) > 0);
            // No fuel to add, or no chest with any spare, makes the caller report the hearth out.
            if (count <= 0 || chest == null)
            {
                return false;
            }
            StartTrip(fuel, count, chest, station);
            Say("", $"fetches {count} {fuel} for the hearth");
            return true;
        }

        /// <summary>Puts carried fuel on the station's hearth, or into the station itself when it burns its own fuel.</summary>
        private bool FeedNow(CookingStation station, string fuel)
        {
            var fire = HearthOf(station);
            var at = fire != null ? fire.transform.position : station.transform.position;
            // The walk target is the hearth. When it can't be worked from inside, passing the
            // station's position skips the station too for a minute. Every path returns true, so
            // the caller's tick ends here.
            if (!ReachInside(at, Time.time, station.transform.position))
            {
                return true;
            }
            Ai.Idle();
            Ai.Face(at);
            if (fire != null)
            {
                Fed(fuel, AddToFire(fire, fuel));
                return true;
            }
            // A station with its own fuel takes one RPC per item.
            var view = s_view(station);
            if (view == null || !view.IsValid())
            {
                return true;
            }
            // Room is the station's maximum fuel less its current fuel rounded up. With a maximum
            // of 10 and 6.3 in, room is 3, so carrying 5 puts 3 in.
            int n = Mathf.Min(Citizen.Carry.Count(fuel), Mathf.Max(0, station.m_maxFuel - Mathf.CeilToInt(s_fuel != null ? s_fuel(station) : 0f)));
            for (int i = 0; i < n; i++)
            {
                view.InvokeRPC("RPC_AddFuel");
            }
            Fed(fuel, n);
            return true;
        }

        /// <summary>Throws carried fuel on a hearth, as much as it has room for.</summary>
        private int AddToFire(Fireplace fire, string fuel)
        {
            var view = fire.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return 0;
            }
            // Room rounds down from the synced fuel value: a maximum of 10 with 7.5 in takes 2,
            // sent as one RPC with the whole amount.
            float have = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int n = Mathf.Min(Citizen.Carry.Count(fuel), Mathf.FloorToInt(fire.m_maxFuel - have));
            if (n > 0)
            {
                view.InvokeRPC("RPC_AddFuelAmount", (float)n);
            }
            return n;
        }

        /// <summary>
        /// Only a positive amount leaves the carry. _fedAt supplies the time since feeding that
        /// CookRules.Need weighs in NeedOf and CraftFire.
        /// </summary>
        private void Fed(string fuel, int n)
        {
            if (n <= 0)
            {
                return;
            }
            Citizen.Carry.Remove(fuel, n);
            Citizen.SaveCarry();
            _fedAt = Time.time;
            Log.Info($"{Citizen.CitizenName} puts {n} {fuel} on the Mead Hall's hearth");
        }

        /// <summary>True while the cook carries cooked food.</summary>
        private bool CarriesHot()
        {
            var hot = MeadHallModule.Cooked;
            return Citizen.Carry.ItemNames.Any(i => hot.Contains(i) && Citizen.Carry.Count(i) > 0);
        }

        /// <summary>A carried raw food and a station with room that takes it, the best fire first.</summary>
        private bool CarriedRaw(IReadOnlyList<CookingStation> stations, out CookingStation station, out string raw)
        {
            // Carried items are tried in ItemNames order. For each, stations are ordered by
            // PutOnRank of their fire need, and those ranked below 0 are left out. A full station
            // still counts while its last batch hasn't landed, so PutOn waits there instead of the
            // food being delivered.
            station = null;
            raw = "";
            foreach (string item in Citizen.Carry.ItemNames.Where(i => Citizen.Carry.Count(i) > 0))
            {
                var choice = stations
                    .Where(s => CookRules.PutOnRank(NeedOf(s)) >= 0)
                    .OrderBy(s => CookRules.PutOnRank(NeedOf(s)));
                foreach (var s in choice)
                {
                    if (s == null || !MeadHallModule.Takes(s).ContainsKey(item))
                    {
                        continue;
                    }
                    bool owed = _sentTo == s && !CookRules.MayAddMore(Filled(s), _filledExpected, Time.time - _sentAt);
                    if (FreeSlots(s) <= 0 && !owed)
                    {
                        continue;
                    }
                    station = s;
                    raw = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Carried fuel that a station's fire is waiting for; not while a fetch is under way.</summary>
        private bool CarriedFuel(IReadOnlyList<CookingStation> stations, out CookingStation station, out string fuel)
        {
            station = null;
            fuel = "";
            if (_fetchItem.Length > 0)
            {
                return false;
            }
            // The first station in the hall's order whose fire needs fuel the cook is carrying
            // wins.
            foreach (var s in stations)
            {
                string item = FuelOf(s, out _, out _);
                if (item.Length > 0 && Citizen.Carry.Count(item) > 0 && NeedOf(s) == FireNeed.Fuel)
                {
                    station = s;
                    fuel = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>How much cooked food the Mead Hall's chest holds spare.</summary>
        private int HotInHall()
        {
            // Counts the chest's spare contents that are on the cooked list, with
            // StorageModule.IsFood passed to HotFood.Count.
            var hot = MeadHallModule.Cooked;
            return HotFood.Count(_hut.Storage.SpareContents(), hot, StorageModule.IsFood);
        }

        private int Settlers()
        {
            // With no hall there are no settlers, so nothing is reserved for them.
            return Hall != null ? Hall.Settlers() : 0;
        }

        /// <summary>The colony's chests a cook works from, less those it couldn't get to lately.</summary>
        private List<StorageModule> Stores()
        {
            // Chests blocked after a trip ran too long drop out until the blacklist lets them go.
            // The list is built anew on every call.
            return BuilderTools.ColonyStores(_hut.ColonyId, _hut, _hut.transform.position)
                .Where(s => !_blacklist.IsBlocked("chest" + s.GetInstanceID(), Time.time))
                .ToList();
        }

        private static bool HasDone(CookingStation station)
        {
            // A HaveDoneItem delegate that couldn't be bound makes every station read as having
            // nothing done.
            return station != null && s_haveDone != null && s_haveDone(station);
        }

        /// <summary>Whether a cooking station can cook right now: a burning hearth under it, or its own fuel.</summary>
        internal static bool Lit(CookingStation station)
        {
            if (station == null)
            {
                return false;
            }
            // A station needing fire counts as having fuel when no hearth is found, or the hearth
            // burns forever, or its synced fuel is above 0. CookRules.FireBurns then weighs the
            // station's own IsFireLit reading, whether a hearth is there, and that fuel.
            if (station.m_requireFire)
            {
                var hearth = HearthOf(station);
                var view = hearth != null ? hearth.GetComponent<ZNetView>() : null;
                bool has = hearth == null || hearth.m_infiniteFuel || (view != null && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);
                return CookRules.FireBurns(s_fireLit != null && s_fireLit(station), hearth != null, has);
            }
            // A station that needs no fire can cook when it burns no fuel, or when its own fuel
            // reads above 0. An unbound GetFuel reads as out.
            return !station.m_useFuel || (s_fuel != null && s_fuel(station) > 0f);
        }

        /// <summary>What a station's fire needs before food can go on it.</summary>
        private FireNeed NeedOf(CookingStation station)
        {
            if (Lit(station))
            {
                return FireNeed.Burns;
            }
            string item = FuelOf(station, out float have, out _);
            // For an unlit station, CookRules.Need gets whether there is a fuel to feed, how much
            // is in, and the time since the cook last fed any fire.
            return CookRules.Need(false, item.Length > 0, have, Time.time - _fedAt);
        }

        /// <summary>How many of a cooking station's slots are taken.</summary>
        internal static int Filled(CookingStation station)
        {
            if (station == null || station.m_slots == null)
            {
                return 0;
            }
            // Worked out from FreeSlots, so any slot FreeSlots doesn't count as free counts as
            // filled.
            return station.m_slots.Length - FreeSlots(station);
        }

        /// <summary>How many of a cooking station's slots hold food that is still cooking.</summary>
        internal static int Uncooked(CookingStation station)
        {
            if (station == null || s_getSlot == null || station.m_slots == null)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                var slot = new object[] { i, null, null, null, null };
                s_getSlot.Invoke(station, slot);
                if (!string.IsNullOrEmpty(slot[1] as string) && slot[3] != null && Convert.ToInt32(slot[3]) == 0)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>How many slots nothing is on yet. Reads the station's own GetSlot.</summary>
        internal static int FreeSlots(CookingStation station)
        {
            if (station == null || s_getSlot == null || station.m_slots == null)
            {
                return 0;
            }
            int free = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                var slot = new object[] { i, null, null, null, null };
                s_getSlot.Invoke(station, slot);
                if (string.IsNullOrEmpty(slot[1] as string))
                {
                    free++;
                }
            }
            return free;
        }

        /// <summary>
        /// Returns the item name of the first slot whose status reads 1, the status TakeOff treats
        /// as done, or "" when there is none. The name only feeds the deed count and the log.
        /// </summary>
        private static string DoneItem(CookingStation station)
        {
            if (station == null || s_getSlot == null || station.m_slots == null)
            {
                return "";
            }
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                var slot = new object[] { i, null, null, null, null };
                s_getSlot.Invoke(station, slot);
                if (slot[3] != null && Convert.ToInt32(slot[3]) == 1)
                {
                    return (slot[1] as string) ?? "";
                }
            }
            return "";
        }

        /// <summary>The fuel a cooking station runs off and how much is in it, whether from a hearth under it or its own.</summary>
        private static string FuelOf(CookingStation station, out float have, out float max)
        {
            have = max = 0f;
            if (station == null)
            {
                return "";
            }
            if (station.m_requireFire)
            {
                // A station that needs fire reports its hearth's fuel, so two stations over one
                // hearth report the same fire.
                return HearthFuel(HearthOf(station), out have, out max);
            }
            if (station.m_useFuel && station.m_fuelItem != null)
            {
                // m_fuel belongs to the station itself.
                have = s_fuel != null ? s_fuel(station) : 0f;
                max = station.m_maxFuel;
                return Utils.GetPrefabName(station.m_fuelItem.gameObject);
            }
            return "";
        }

        /// <summary>What a hearth burns, with what is in it and what it will take, read from its synced zdo. "" for no hearth, one that burns nothing to feed, or one that can't be read.</summary>
        private static string HearthFuel(Fireplace fire, out float have, out float max)
        {
            have = max = 0f;
            var view = fire != null ? fire.GetComponent<ZNetView>() : null;
            if (fire == null || fire.m_infiniteFuel || fire.m_fuelItem == null || view == null || !view.IsValid())
            {
                return "";
            }
            have = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            max = fire.m_maxFuel;
            return Utils.GetPrefabName(fire.m_fuelItem.gameObject);
        }

        /// <summary>The fire near a station, cached for a few seconds because finding it is a physics overlap.</summary>
        private static readonly Dictionary<Component, KeyValuePair<float, Fireplace>> s_hearths = new Dictionary<Component, KeyValuePair<float, Fireplace>>();

        /// <summary>
        /// Cached hearths last 5 seconds. A cached null is looked up again every call, because only
        /// a live cached hearth is returned. Past 32 entries, keys whose station Unity has
        /// destroyed are removed before the new one is stored.
        /// </summary>
        private static Fireplace HearthOf(Component station)
        {
            if (s_hearths.TryGetValue(station, out var cached) && Time.time < cached.Key && cached.Value != null)
            {
                return cached.Value;
            }
            if (s_hearths.Count > 32)
            {
                foreach (var k in s_hearths.Keys.Where(s => s == null).ToList())
                {
                    s_hearths.Remove(k);
                }
            }
            var found = FindHearth(station);
            s_hearths[station] = new KeyValuePair<float, Fireplace>(Time.time + 5f, found);
            return found;
        }

        /// <summary>
        /// Reused buffer for FindHearth's overlap, holding up to 64 colliders.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[64];

        /// <summary>
        /// Searches colliders on the piece layers within 3 m and takes the Fireplace on each
        /// collider or one of its parents. The fire whose own position is nearest the station, and
        /// under 3 m from it, wins; null means none.
        /// </summary>
        private static Fireplace FindHearth(Component station)
        {
            var at = station.transform.position;
            Fireplace best = null;
            float bestD = 3f;
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");
            }
            int n = Physics.OverlapSphereNonAlloc(at, 3f, s_hits, s_mask);
            for (int i = 0; i < n; i++)
            {
                var fire = s_hits[i] != null ? s_hits[i].GetComponentInParent<Fireplace>() : null;
                if (fire == null)
                {
                    continue;
                }
                float d = Vector3.Distance(fire.transform.position, at);
                if (d < bestD)
                {
                    best = fire;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>
        /// A new trip replaces any trip under way. The station is kept only so Fetch can check it
        /// isn't null, and forList marks list and craft trips.
        /// </summary>
        private void StartTrip(string item, int want, StorageModule chest, UnityEngine.Component station, bool forList = false)
        {
            _fetchForList = forList;
            _fetchSince = Time.time;
            _fetchItem = item;
            _fetchWant = want;
            _fetchChest = chest;
            _fetchFor = station;
        }

        /// <summary>
        /// Leaves _fetchSince alone; StartTrip sets it anew.
        /// </summary>
        private void ForgetTrip()
        {
            _fetchItem = "";
            _fetchWant = 0;
            _fetchChest = null;
            _fetchFor = null;
            _fetchForList = false;
        }

        /// <summary>
        /// Walks back toward the hall and stands idle once within 4 m.
        /// </summary>
        private void Rest()
        {
            if (Ai.GoTo(_hut.transform.position, 4f, false))
            {
                Ai.Idle();
            }
        }

        /// <summary>Gets within reach of a place. One inside the Mead Hall is worked from a spot inside its walls, and one that can't be worked from there is left alone for a minute.</summary>
        internal bool ReachInside(Vector3 at, float now, Vector3? stationAt = null)
        {
            var hall = Hall;
            if (hall == null || !hall.Holds(at))
            {
                // A place the hall doesn't hold is reached the ordinary way, with no inside spots
                // and no skipping.
                return ReachRules.MayTake(Ai.Reach(at, ReachKind.CookStation, _stationClock, "the station", "cook at it"));
            }
            if (Skipped(at, now))
            {
                Ai.Idle();
                return false;
            }
            var spot = InsideSpot(at, hall, now);
            // With a spot, the cook walks to within 0.8 m of it; without one, to the place itself
            // at the station stop distance.
            if (!WalkInside(spot ?? at, spot != null ? 0.8f : ReachRules.For(ReachKind.CookStation).Stop))
            {
                return false; // Getting there — through the door, down the steps, however long it takes.
            }
            // A spot that didn't bring it near is looked for again later.
            if (spot != null && Utils.DistanceXZ(Citizen.transform.position, spot.Value) > 1.8f)
            {
                _staleSpots.Add(PlaceKey(at));
            }
            // CookRules.MayWorkStation weighs whether the cook stands within the walls and how far
            // away the place is.
            if (CookRules.MayWorkStation(true, hall.WithinWalls(Citizen.transform.position), Utils.DistanceXZ(Citizen.transform.position, at)))
            {
                return true;
            }
            // Refusal skips the place for 60 s, and with it the station a hearth belongs to. The
            // cached spot is also dropped, so the next try searches afresh.
            _skipUntil[PlaceKey(at)] = now + 60f;
            _insideSpots.Remove(PlaceKey(at));
            _staleSpots.Remove(PlaceKey(at));
            if (stationAt != null)
            {
                _skipUntil[PlaceKey(stationAt.Value)] = now + 60f;
            }
            _insideClock.Stuck.Reset();
            Ai.Idle();
            Log.Info($"{Citizen.CitizenName} can't get to ({at.x:0.0}, {at.z:0.0}) from inside the Mead Hall ({(hall.WithinWalls(Citizen.transform.position) ? "inside" : "outside")}, {Utils.DistanceXZ(Citizen.transform.position, at):0.0} m from it); lets it be for a minute");
            return false;
        }

        /// <summary>
        /// Rounds x and z to quarter metres and packs them into one long, x in the high half and z
        /// XORed in as uint; height is ignored. (1.3, -2.1) gives 5 and -8, so the key is (5
        /// &lt;&lt; 32) ^ 0xFFFFFFF8.
        /// </summary>
        private static long PlaceKey(Vector3 at)
        {
            return ((long)Mathf.RoundToInt(at.x * 4f) << 32) ^ (uint)Mathf.RoundToInt(at.z * 4f);
        }

        private bool Skipped(Vector3 at, float now)
        {
            // Entries are only ever overwritten, never removed; a place stays skipped while now is
            // before its time.
            return _skipUntil.TryGetValue(PlaceKey(at), out float until) && now < until;
        }

        /// <summary>Where to stand inside the Mead Hall to work at a place: a walkable spot within its walls, preferring ones reachable from the hall's middle and clear of fires. Cached, and not looked for again for a while when none is found.</summary>
        private Vector3? InsideSpot(Vector3 at, MeadHallModule hall, float now)
        {
            long key = PlaceKey(at);
            // A spot that didn't hold up is looked for again once the cook is away from it.
            if (_staleSpots.Contains(key) && Utils.DistanceXZ(Citizen.transform.position, at) > 3f)
            {
                _staleSpots.Remove(key);
                _insideSpots.Remove(key);
            }
            if (_insideSpots.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // None found lately: wait before looking again.
            if (_noSpotUntil.TryGetValue(key, out float retry) && now < retry)
            {
                return null;
            }

            var floor = hall.Middle;
            float y = hall.transform.position.y;
            Vector3 floorAt;
            // The hall's middle is snapped to the walking map within 1.5 m. If that fails or lands
            // outside the walls, band 0, which keeps only spots the way from the middle reaches,
            // is skipped and only band 1 is tried.
            bool reach = WalkingMapQuery.ValidPoint(out floorAt, new Vector3(floor.x, y, floor.z), 1.5f, Ai.m_pathAgentType)
                         && hall.WithinWalls(floorAt);
            // Every colony fire except the one at the place itself is one to keep clear of.
            var fires = CookRules.FiresBut(StandWorld.Fires(Citizen.ColonyId), at.V()).ToList();
            for (int band = reach ? 0 : 1; band < 2; band++)
            {
                var walkable = new List<Vec3>();
                foreach (var candidate in CookRules.InsideSpots(new Vec3(at.x, y, at.z), new Vec3(floor.x, y, floor.z)))
                {
                    var probe = candidate.U();
                    Vector3 spot;
                    // A candidate must lie within the walls both before and after snapping to the
                    // walking map within 0.6 m.
                    if (!hall.WithinWalls(probe) || !WalkingMapQuery.ValidPoint(out spot, probe, 0.6f, Ai.m_pathAgentType) || !hall.WithinWalls(spot))
                    {
                        continue;
                    }
                    if (band == 0 && !Ai.WayReaches(floorAt, spot))
                    {
                        continue;
                    }
                    walkable.Add(spot.V());
                }
                var ranked = StandPlace.Rank(
                    CookRules.InsideAsk(at.V(), walkable, fires, StandWorld.Doors()),
                    StandWorld.NoWays);
                // When ranking finds nothing, the first walkable candidate is still used if it is
                // 0.8 m clear of fires.
                Vec3? spotFtw = ranked.Found ? ranked.Spot
                    : walkable.Count > 0 && StandPlace.ClearOfFires(walkable[0].X, walkable[0].Z, fires, 0.8f) ? walkable[0] : (Vec3?)null;
                if (spotFtw != null)
                {
                    _insideSpots[key] = spotFtw.Value.U();
                    return _insideSpots[key];
                }
            }
            // Neither band found a spot.
            _noSpotUntil[key] = now + NoSpotRetrySeconds;
            return null;
        }

        /// <summary>Walks to a spot inside, with stuck checks, and tells whether to work from where it stands.</summary>
        private bool WalkInside(Vector3 at, float stop)
        {
            _insideClock.For(at.x, at.z, Time.time);
            if (Ai.GoTo(at, stop, false))
            {
                _insideClock.Stuck.Reset();
                return true;
            }
            if (Ai.UsingDoor)
            {
                _insideClock.Stuck.Reset();
                return false;
            }
            float step = Utils.DistanceXZ(Citizen.transform.position, at);
            // Once the walk is stuck, MoveRules.DeliverFromHere decides from the distance left
            // whether to work from where the cook stands.
            return MoveRules.DeliverFromHere(_insideClock.Stuck.Update(step, Time.time), step);
        }

        /// <summary>
        /// The status updates whenever one is given, but a log line is written only when it differs
        /// from the last. A reason repeated every tick is therefore logged once.
        /// </summary>
        private void Say(string status, string log)
        {
            if (status.Length > 0)
            {
                Citizen.Status = status;
            }
            if (log == _lastLog)
            {
                return;
            }
            _lastLog = log;
            Log.Info(Citizen.CitizenName + " " + log);
        }

        private string _lastLog = "";

        /// <summary>
        /// Gives the item's display token for status text, or the prefab name itself when ObjectDB
        /// or the prefab isn't there.
        /// </summary>
        private static string ItemToken(string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : prefab;
        }

        /// <summary>
        /// Binds a CookingStation method by name to an open-instance delegate, or null when no such
        /// method is found. The callers of these delegates then read not done, not lit, or no fuel.
        /// </summary>
        private static T Delegate<T>(string method) where T : System.Delegate
        {
            var m = AccessTools.Method(typeof(CookingStation), method);
            return m != null ? AccessTools.MethodDelegate<T>(m) : null;
        }

        /// <summary>
        /// A networked object is known by its ZDO id, which holds across scans. Without a valid
        /// view the Unity instance ID is used, and "" for null.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                return view.GetZDO().m_uid.ToString();
            }
            return go != null ? go.GetInstanceID().ToString() : "";
        }

        /// <summary>Decides what to cook next: breakfast when the hall runs short of hot food, the
        /// feast the hall asks for, or the Kitchen list; otherwise says why nothing is cooked.</summary>
        private void Plan(MeadHallModule hall, IReadOnlyList<CookingStation> stations, float now)
        {
            var stores = Stores();
            var look = Look(hall, stores);
            var free = stations.Where(s => FreeSlots(s) > 0).ToList();
            // "night" here means short of hot food as CookRules.ShouldRoast sees it, from the hall
            // chest's spare cooked food and the settler count. It is false when there are no
            // stations.
            bool night = stations.Count > 0 && CookRules.ShouldRoast(HotInHall(), Settlers());
            bool putOn = night && free.Any(s => CookRules.PutOnRank(NeedOf(s)) >= 0 && TakesSpare(s, stores));
            _why = _whyLog = "";
            _listBusy = false;
            // A feast just laid or put in the chest isn't asked for again at once.
            string asked = hall.FeastAsked;
            if (asked == _feastDone && now - _feastDoneAt < FeastClearSeconds)
            {
                asked = "";
            }
            var feast = asked.Length > 0 ? FeastToMake(hall, asked, look) : null;
            // List work is weighed only when no take-offs are owed, and only for makeable rows
            // that are still short.
            bool list = _owed == 0 && look.Rows.Any(r => r.Makeable && KitchenRules.Missing(r.Amount, r.Count) > 0);
            // KitchenRules.Next picks breakfast, the feast or the list from these flags. A feast
            // that fails to start falls through to the list.
            var work = KitchenRules.Next(night, putOn, asked.Length > 0, feast != null, list);
            if (work == CookWork.Breakfast)
            {
                Breakfast(free, stores, now);
                return;
            }
            if (work == CookWork.Feast && StartCraft(hall, feast, 1, asked))
            {
                return;
            }
            if (list && PlanList(hall, look, stations, stores))
            {
                return;
            }
            // A reason found while planning is what the status board shows.
            if (_why.Length > 0)
            {
                Failed(_why, _whyLog, now);
                return;
            }
            // Busy stations aren't a failure, but planning is still held off.
            if (_listBusy)
            {
                Citizen.Status = "$vc_status_cook_roasting";
                _planFailedAt = now;
                return;
            }
            // Not short of hot food: say what the kitchen is waiting for.
            if (!night)
            {
                // With no shortage and nothing started, the status tells what the kitchen waits
                // for, and planning is held off as after a failure.
                if (stations.Count == 0 && look.Rows.Count == 0)
                {
                    Say("$vc_status_cook_no_station", "has no cooking station in the Mead Hall");
                }
                else if (FeastWaitsForTable(hall))
                {
                    Citizen.Status = "$vc_status_cook_no_table";
                }
                else
                {
                    Citizen.Status = hall.List.Entries.Count > 0 ? "$vc_status_cook_list_ready" : "$vc_status_cook_ready";
                }
                _planFailedAt = now;
                return;
            }
            // Breakfast has come to nothing.
            if (free.Count == 0)
            {
                // With every station full, the won't-burn message appears only when every station
                // with food cooking can't burn. Otherwise the status is roasting and planning
                // isn't held off.
                var pending = stations.Where(s => Uncooked(s) > 0).ToList();
                if (pending.Count > 0 && pending.All(s => NeedOf(s) == FireNeed.WontBurn))
                {
                    Failed("$vc_status_cook_fire_wont_burn", WontBurnLog, now);
                    return;
                }
                Citizen.Status = "$vc_status_cook_roasting";
                return;
            }
            if (free.All(s => NeedOf(s) == FireNeed.WontBurn))
            {
                Failed("$vc_status_cook_fire_wont_burn", WontBurnLog, now);
                return;
            }
            Failed("$vc_status_cook_no_raw", "finds no raw food the colony can spare", now);
        }

        /// <summary>The recipe for the feast asked for, if the hall can make it now: a station
        /// that makes it, ingredients the colony can spare or make, food left for the settlers,
        /// and a free table or room in the Mead Hall's chest for it.</summary>
        private KitchenRecipe FeastToMake(MeadHallModule hall, string feast, KitchenLook look)
        {
            // A feast already on a table means no other is made.
            if (hall.FeastOnTable() != null)
            {
                return null;
            }
            var made = MeadHallModule.IsFeast(feast) ? KitchenRules.RecipeFor(feast, MeadHallModule.Recipes, hall.StationLevels()) : null;
            if (made == null)
            {
                Why("$vc_status_cook_needs $piece_preptable", "can't make the feast asked for (" + feast + "): no food preparation table in the Mead Hall makes it");
                return null;
            }
            // What the chests may give the feast, plus everything the cook carries.
            var have = new Dictionary<string, int>(look.ForFeast, StringComparer.Ordinal);
            foreach (string held in Citizen.Carry.ItemNames)
            {
                Add(have, held, Citizen.Carry.Count(held));
            }
            var lacks = KitchenRules.Lacks(made, 1, MeadHallModule.Recipes, hall.StationLevels(), have);
            if (lacks.Count > 0)
            {
                Why("$vc_status_cook_needs " + string.Join(", ", lacks.Select(ItemToken).ToArray()), "can't make the feast asked for (" + feast + "): the colony can't spare or make " + string.Join(", ", lacks.ToArray()));
                return null;
            }
            // Ingredients not yet in hand stop the feast for now. Only those the Kitchen list
            // isn't still making are given as the reason.
            var short_ = made.Ingredients.Where(i => i != null && i.Amount > 0 && (have.TryGetValue(i.Item, out int h) ? h : 0) < i.Amount).Select(i => i.Item).ToList();
            if (short_.Count > 0)
            {
                var piecemeal = short_.Where(d => !look.Rows.Any(row => row.Dish == d && row.Makeable && KitchenRules.Missing(row.Amount, row.Count) > 0)).ToList();
                if (piecemeal.Count > 0)
                {
                    Why("$vc_status_cook_needs " + string.Join(", ", piecemeal.Select(ItemToken).ToArray()), "can't make the feast asked for (" + feast + "): it needs " + string.Join(", ", piecemeal.ToArray()) + ", which the hall's chest keeps");
                }
                return null;
            }
            // The feast's food must fit within the spare meals above the settlers' reserve.
            if (!KitchenRules.MayUse(
                look.Meals,
                KitchenRules.FeastFood(made, look.FeastHeld, StorageModule.IsFood, look.Raw),
                look.Reserve))
            {
                Why("$vc_status_cook_food_low", $"keeps the colony's food from the feast asked for ({feast}): {look.Meals} meals spare, {look.Reserve} kept for the settlers");
                return null;
            }
            // With no free table, the chest needs room for at least one of the product, or for
            // Makes when that is larger.
            if (hall.FreeTable(out _) == null && _hut.Storage.RoomFor(made.Product) < Math.Max(1, made.Makes))
            {
                Why("$vc_status_cook_hall_full", "finds no free table and no room in the Mead Hall's chest for the feast asked for (" + feast + ")");
                return null;
            }
            return made;
        }

        /// <summary>Lays a carried feast on a free table in the Mead Hall, or takes it to the chest when there is no table for it.</summary>
        private bool LayFeast(float dt, float now)
        {
            var hall = Hall;
            // The first feast item in hand.
            var held = Citizen.Carry.ItemNames.FirstOrDefault(i => Citizen.Carry.Count(i) > 0 && MeadHallModule.IsFeast(i));
            if (hall == null || held == null)
            {
                return false;
            }
            var piece = hall.FreeTable(out var at);
            string prefab = MeadHallModule.FeastPieceOf(held);
            var asset = ZNetScene.instance != null && prefab.Length > 0 ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (piece == null || asset == null)
            {
                // The hand-off to the chest is marked once per feast: FeastLaid is called and
                // _feastDone stamped, and later ticks only keep delivering.
                if (_feastInChest != held)
                {
                    Log.Info(Citizen.CitizenName + " finds no free table in the Mead Hall: " + held + " goes into its chest");
                    hall.FeastLaid(held);
                    _feastDone = _feastInChest = held;
                    _feastDoneAt = now;
                }
                Citizen.Status = "$vc_status_cook_no_table";
                Deliver(dt);
                return true;
            }
            Citizen.Status = "$vc_status_cook_feast";
            // A table the cook couldn't reach lately sends the feast to the chest instead.
            if (Skipped(at, now))
            {
                Citizen.Status = "$vc_status_cook_no_table";
                Deliver(dt);
                return true;
            }
            if (!ReachInside(at, now))
            {
                return true; // Heading for a table that has to be reached from inside the Hall's own walls.
            }
            Ai.Idle();
            Ai.Face(at);
            // This uses the dt passed in, where TakeOff and PutOn use Time.deltaTime.
            _handTimer += dt;
            if (_handTimer < HandSeconds / Mathf.Max(0.1f, Citizen.SkillSpeed(WorkSkill.Cooking)))
            {
                return true;
            }
            _handTimer = 0f;
            Citizen.Carry.Remove(held, 1);
            Citizen.SaveCarry();
            var rot = piece.transform.rotation;
            // Instantiate can throw part-way through (an IPlaced handler, registering the
            // piece): if the object exists by then the piece is just as real as one that
            // came out clean, and the piece is no longer in hand either way.
            GameObject placed = null;
            try
            {
                placed = UnityEngine.Object.Instantiate(asset, at, rot);
                placed.GetComponent<WearNTear>()?.OnPlaced();
                placed.GetComponent<ItemDrop>()?.MakePiece(true);
                foreach (var p in placed.GetComponents<IPlaced>())
                {
                    p.OnPlaced();
                }
                var made = placed.GetComponent<Piece>();
                if (made != null)
                {
                    made.m_placeEffect.Create(at, rot, placed.transform);
                }
            }
            catch (Exception e)
            {
                if (placed == null)
                {
                    // Never got that far: the feast goes back in hand.
                    Citizen.Carry.Add(held, 1);
                    Citizen.SaveCarry();
                    Log.Warn(Citizen.CitizenName + " couldn't lay " + held + " (" + prefab + "): " + e.Message + "; it stays in hand");
                    return true;
                }
                Log.Warn(Citizen.CitizenName + " laid " + held + " (" + prefab + "), but placing it said: " + e.Message);
            }
            // Whether placed cleanly or with a warning, the hall is told and rescanned. The feast
            // is also recorded at the town hall when there is one, and counted as FeastCountsAs
            // deeds.
            hall.FeastLaid(held);
            hall.Rescan();
            _feastDone = held;
            _feastDoneAt = now;
            _feastInChest = "";
            var townHall = ColonyBuilding.FindTownHall(_hut.ColonyId)?.GetComponent<TownHallModule>();
            townHall?.Record("feast", new[] { Citizen.CitizenName, ItemToken(held) });
            Citizen.CountDeed("cooked", FeastCountsAs);
            Log.Info(Citizen.CitizenName + " lays " + held + " (" + prefab + ") on the Mead Hall's table");
            return true;
        }

        /// <summary>Whether a feast put in the chest for want of a table is still there, waiting for a free one.</summary>
        private bool FeastWaitsForTable(MeadHallModule hall)
        {
            if (_feastInChest.Length == 0)
            {
                return false;
            }
            if (_hut.Storage.Contents().TryGetValue(_feastInChest, out int n) && n > 0 && hall.FreeTable(out _) == null)
            {
                return true;
            }
            // Once the feast has left the chest or a table is free, the memory is cleared.
            _feastInChest = "";
            return false;
        }

        /// <summary>Counts what the colony can spare for the Kitchen list and the feast, with the Mead Hall's own chest giving only what it may, and sets aside the raw food the list needs.</summary>
        private KitchenLook Look(MeadHallModule hall, List<StorageModule> stores)
        {
            var recipes = MeadHallModule.Recipes;
            var stations = hall.StationLevels();
            var look = new KitchenLook { List = hall.CooksList(stations), Raw = hall.CookableRaw() };
            var spare = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var store in stores)
            {
                foreach (var kv in store.SpareContents())
                {
                    Add(spare, kv.Key, kv.Value);
                }
                // The Mead Hall's own chest gives the list and the feast only their shares; what
                // it holds beyond its spare is counted as held for them.
                if (store == _hut.Storage)
                {
                    // For each item the hall's chest holds, the list gets ForList's share and the
                    // feast gets SpareForFeast; what a share exceeds the plain spare by is
                    // recorded as held. With 6 in the chest, 2 spare and a list share of 5,
                    // ForList gets 5 and ListHeld 3.
                    foreach (string item in store.Contents().Keys)
                    {
                        int ask = ForList(store, item, hall.List);
                        Add(look.ForList, item, ask);
                        Add(look.ListHeld, item, Math.Max(0, ask - store.Spare(item)));
                        int fed = store.SpareForFeast(item);
                        Add(look.ForFeast, item, fed);
                        Add(look.FeastHeld, item, fed - store.Spare(item));
                    }
                }
                else
                {
                    foreach (var kv in store.SpareContents())
                    {
                        Add(look.ForList, kv.Key, kv.Value);
                        Add(look.ForFeast, kv.Key, kv.Value);
                    }
                }
            }
            // Meals counts spare food across all chests, raw food included through look.Raw.
            // Reserve comes from the settler count and the configured reserve days.
            look.Meals = KitchenRules.Meals(spare, StorageModule.IsFood, look.Raw);
            look.Reserve = KitchenRules.Reserve(Settlers(), KitchenRules.ReserveDays(ColonyConfig.CookReserveDays.Value, Creative.SettlersEat(_hut.ColonyId)));
            // With an empty list nothing is set aside, and the old set-aside is dropped.
            if (look.List.Entries.Count == 0)
            {
                _aside = new Dictionary<string, int>(StringComparer.Ordinal);
                return look;
            }
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var e in look.List.Entries)
            {
                counts[e.Dish] = hall.CountOf(e.Dish);
                // For an entry whose amount is above what the hall's own list asks for,
                // FeastDishCount adjusts the count using the chest's holding and its feast share.
                if (e.Amount > hall.List.Amount(e.Dish))
                {
                    int chest = _hut.Storage.Contents().TryGetValue(e.Dish, out int c) ? c : 0;
                    counts[e.Dish] = KitchenRules.FeastDishCount(counts[e.Dish], chest, _hut.Storage.SpareForFeast(e.Dish));
                }
                look.Rows.Add(new KitchenRow { Dish = e.Dish, Amount = e.Amount, Count = counts[e.Dish], Makeable = KitchenRules.RecipeFor(e.Dish, recipes, stations) != null });
            }
            var needed = KitchenRules.RawNeeds(look.List, d => counts.TryGetValue(d, out int c) ? c : 0, recipes, stations, look.Raw);
            // Raw food the list needs is set aside within the meals left above the reserve.
            _aside = KitchenRules.SetAside(needed, look.Meals - look.Reserve);
            return look;
        }

        /// <summary>
        /// Zero and negative counts are dropped, so a key exists only with a positive total.
        /// </summary>
        private static void Add(Dictionary<string, int> into, string item, int n)
        {
            if (n > 0)
            {
                into[item] = (into.TryGetValue(item, out int have) ? have : 0) + n;
            }
        }

        /// <summary>How much of a raw food is set aside for the Kitchen list.</summary>
        private int Aside(string item)
        {
            return _aside.TryGetValue(item, out int n) ? n : 0;
        }

        /// <summary>What a store can give a craft of this item: from the Mead Hall's own chest a feast gets its feast share, and anything else what the list may take.</summary>
        private int ForCraft(StorageModule store, string item)
        {
            if (store == null)
            {
                return 0;
            }
            if (store != _hut.Storage || _craft == null || !MeadHallModule.IsFeast(_craft.Product))
            {
                return ForList(store, item);
            }
            return store.SpareForFeast(item);
        }

        /// <summary>How much of an item a store can give the Kitchen list.</summary>
        private int ForList(StorageModule store, string item, KitchenList list = null)
        {
            if (store == null)
            {
                return 0;
            }
            // Any other chest gives its plain spare.
            if (store != _hut.Storage)
            {
                return store.Spare(item);
            }
            if (list == null)
            {
                list = Hall != null ? Hall.List : new KitchenList();
            }
            int have = store.Contents().TryGetValue(item, out int c) ? c : 0;
            int onTables = store.Working != null && store.Working.TryGetValue(item, out int working) ? working : 0;
            // From the hall's own chest, KitchenRules.ForTheList weighs what it holds, its spare,
            // the list's amount and what is out on tables.
            return KitchenRules.ForTheList(have, store.Spare(item), list.Amount(item), onTables);
        }

        /// <summary>Whether a cooking station takes any raw food the colony can spare.</summary>
        private bool TakesSpare(CookingStation station, List<StorageModule> stores)
        {
            return MeadHallModule.Takes(station).Keys.Any(raw => stores.Sum(c => c.Spare(raw)) - Aside(raw) > 0);
        }

        /// <summary>Starts the next Kitchen list dish the colony can make, within the food kept for the settlers and the room in the Mead Hall's chest; a dish that can't be made leaves its reason for the status board.</summary>
        private bool PlanList(MeadHallModule hall, KitchenLook look, IReadOnlyList<CookingStation> stations, List<StorageModule> stores)
        {
            var recipes = MeadHallModule.Recipes;
            var hallStations = hall.StationLevels();
            int carry = ColonyConfig.CookCarryCapacity.Value;
            // Works on copies, so marking a row as tried leaves look.Rows alone. Each row is tried
            // at most once, and a failure moves on to the next dish.
            var available = look.Rows.Select(r => new KitchenRow { Dish = r.Dish, Amount = r.Amount, Count = r.Count, Makeable = r.Makeable }).ToList();
            for (int tries = 0; tries < available.Count; tries++)
            {
                string dish = KitchenRules.NextDish(available);
                if (dish == null)
                {
                    return false; // Nothing left on the list that the colony can make.
                }
                var ran = available.First(r => r.Dish == dish);
                ran.Makeable = false;
                // KitchenRules.Step gives the recipe to run next and how many times, or in Needs
                // what stops it.
                var step = KitchenRules.Step(dish, KitchenRules.Missing(ran.Amount, ran.Count), recipes, hallStations, look.ForList, carry);
                if (step.Recipe == null)
                {
                    if (step.Needs.Length > 0)
                    {
                        Why("$vc_status_cook_needs " + ItemToken(step.Needs), "can't make " + dish + " for the Kitchen list: it needs " + step.Needs);
                    }
                    continue;
                }
                // Its ingredients have to fit what the kitchen has left once the settlers' reserve is set aside.
                int times = step.Times;
                // The batch count drops one at a time until MayUse accepts the food it would use.
                // If 3 of 4 batches fit, 3 are made.
                while (times > 0 && !KitchenRules.MayUse(
                    look.Meals,
                    KitchenRules.ListFood(step.Recipe, times, look.ListHeld, StorageModule.IsFood, look.Raw),
                    look.Reserve))
                {
                    times--;
                }
                if (times <= 0)
                {
                    Why("$vc_status_cook_food_low", $"keeps the colony's food from the Kitchen list's {dish}: {look.Meals} meals spare, {look.Reserve} kept for the settlers");
                    continue;
                }
                // WithRoom then limits the count by the room in the hall's chest for the product.
                times = KitchenRules.WithRoom(times, step.Recipe.Makes, _hut.Storage.RoomFor(step.Recipe.Product));
                if (times <= 0)
                {
                    Why("$vc_status_cook_hall_full", "finds no room in the Mead Hall's chest for " + step.Recipe.Product + " (the Kitchen list's " + dish + ")");
                    continue;
                }
                bool onFire = step.Recipe.OnFire;
                // Fire recipes go to a cooking station; all others go to the cauldron or table.
                if (onFire ? StartOnFire(step.Recipe, times, dish, stations, stores) : StartCraft(hall, step.Recipe, times, dish))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first reason of a plan is kept; Plan clears it at the start.
        /// </summary>
        private void Why(string status, string log)
        {
            if (_why.Length <= 0)
            {
                _why = status;
                _whyLog = log;
            }
        }

        /// <summary>Starts a list dish that is cooked on a cooking station: fetches its raw ingredient for a lit station with room that cooks it into the dish, or wood for one whose fire is out.</summary>
        private bool StartOnFire(KitchenRecipe r, int pieces, string dish, IReadOnlyList<CookingStation> stations, List<StorageModule> stores)
        {
            if (r.Ingredients.Count == 0)
            {
                return false;
            }
            // Only the first ingredient is used, as the raw item a station cooks into the product.
            string from = r.Ingredients[0].Item;
            var match = stations.Where(s => s != null && MeadHallModule.Takes(s).TryGetValue(from, out var iv) && iv.m_to != null && iv.m_to.gameObject.name == r.Product).ToList();
            // Pieces already cooking into it count toward the batch.
            if (r.Product != dish)
            {
                pieces -= match.Sum(s => MeadHallModule.Becoming(s, r.Product));
            }
            if (match.Count == 0)
            {
                return false;
            }
            // Enough is already cooking, so this counts as busy rather than as a failure.
            if (pieces <= 0)
            {
                _listBusy = true;
                return false;
            }
            var free = match.Where(s => FreeSlots(s) > 0 && CookRules.PutOnRank(NeedOf(s)) >= 0).OrderBy(s => CookRules.PutOnRank(NeedOf(s))).ToList();
            if (free.Count == 0)
            {
                if (match.All(s => NeedOf(s) == FireNeed.WontBurn))
                {
                    Why("$vc_status_cook_fire_wont_burn", WontBurnLog);
                }
                else
                {
                    _listBusy = true; // The stations that cook it are full.
                }
                return false;
            }
            // Lit stations come first, in the rank order above.
            var station = free.FirstOrDefault(Lit);
            if (station == null)
            {
                // None lit: feed the first whose fire is waiting for fuel.
                var empty = free.FirstOrDefault(s => NeedOf(s) == FireNeed.Fuel);
                if (empty == null)
                {
                    return true; // A fire is catching.
                }
                if (PlanFuel(empty))
                {
                    return true; // Fetching the wood; the next pass puts the ingredients on.
                }
                Why("$vc_status_cook_hearth_out", "finds the hearth out and no wood in the chests");
                return false;
            }
            // The source is the first chest the list may take from. The load is capped by carry
            // capacity, the station's free slots, the pieces still needed, and that chest's share.
            var chest = stores.FirstOrDefault(s => ForList(s, from) > 0);
            int n = chest != null ? Mathf.Min(CookRules.Load(ColonyConfig.CookCarryCapacity.Value, FreeSlots(station), pieces), ForList(chest, from)) : 0;
            if (n <= 0)
            {
                return false;
            }
            StartTrip(from, n, chest, station, true);
            Say("", $"fetches {n} {from} for {r.Product} (the Kitchen list's {dish})");
            return true;
        }

        /// <summary>Starts a batch at the cauldron or the food preparation table, once it has the roof and the fire it needs.</summary>
        private bool StartCraft(MeadHallModule hall, KitchenRecipe r, int times, string dish)
        {
            var station = StationOf(hall, r);
            if (station == null)
            {
                return false;
            }
            // Cauldron or table decides the wording only.
            bool cauldron = r.Station == "piece_cauldron";
            if (station.m_craftRequireRoof && !Roofed(station))
            {
                Why(cauldron ? "$vc_status_cook_roof_cauldron" : "$vc_status_cook_roof_table", "can't use the " + StationName(cauldron) + ": it needs a roof over it");
                return false;
            }
            if (station.m_craftRequireFire)
            {
                var need = CraftFire(station);
                if (need == FireNeed.WontBurn)
                {
                    Why("$vc_status_cook_cauldron_wont_burn", "finds no fire burning under the cauldron though wood can't help (no hearth under it, rain on it, or the cauldron off the flames)");
                    return false;
                }
                // A fire wanting fuel is accepted only if wood can be spared; CraftTick fetches it
                // later.
                if (need == FireNeed.Fuel && !WoodFor(station))
                {
                    Why("$vc_status_cook_cauldron_out", "finds the cauldron's fire out and no wood in the chests");
                    return false;
                }
            }
            // Setting _craft hands control to CraftTick from the next tick, which in Tick runs
            // before LayFeast and any planning.
            _craft = r;
            _craftTimes = times;
            _craftDone = _craftTrips = 0;
            _craftFor = dish;
            _craftTimer = 0f;
            _craftSince = Time.time;
            Say("", $"makes {times * Math.Max(1, r.Makes)} {r.Product} for {ForWhat(dish)}: gathering what it takes");
            return true;
        }

        /// <summary>Works the cauldron or food preparation table: fetches what the ingredients lack, keeps the fire under the cauldron fed, walks to the station and cooks.</summary>
        private bool CraftTick(float dt, float now)
        {
            if (_craft == null)
            {
                return false;
            }
            var hall = Hall;
            var station = hall != null ? StationOf(hall, _craft) : null;
            if (station == null)
            {
                EndCraft("puts the " + _craft.Product + " aside: its station is gone");
                return false;
            }
            if (MeadHallModule.IsFeast(_craft.Product) && hall.FeastAsked != _craft.Product)
            {
                // The hall stopped asking for the feast: what is carried goes to the chest.
                EndCraft("puts the " + _craft.Product + " aside: the feast is no longer asked for");
                return false;
            }
            // The craft is put aside once it has run CraftGiveUpSeconds, and planning is held off.
            if (now - _craftSince > CraftGiveUpSeconds)
            {
                _planFailedAt = now;
                EndCraft($"puts the {_craft.Product} aside: it took too long (the {StationName(_craft.Station == "piece_cauldron")} out of reach?)");
                return false;
            }
            bool cauldron = _craft.Station == "piece_cauldron";
            string status = (cauldron ? "$vc_status_cook_stirring " : "$vc_status_cook_preparing ") + ItemToken(_craft.Product);
            if (_fetchItem.Length > 0 && Fetch(now))
            {
                return true;
            }
            var need_ = station.m_craftRequireFire ? CraftFire(station) : FireNeed.Burns;
            var fire_ = station.m_craftRequireFire ? HearthOf(station) : null;
            string fuel = fire_ != null ? HearthFuel(fire_, out _, out _) : "";
            // Wood in hand for a fire waiting on fuel goes on before any ingredient is fetched.
            if (need_ == FireNeed.Fuel && fuel.Length > 0 && Citizen.Carry.Count(fuel) > 0)
            {
                Citizen.Status = status;
                if (!ReachInside(fire_.transform.position, now, station.transform.position))
                {
                    return true;
                }
                Ai.Idle();
                Ai.Face(fire_.transform.position);
                Fed(fuel, AddToFire(fire_, fuel));
                return true;
            }
            int times = _craftTimes - _craftDone;
            foreach (var ing in _craft.Ingredients)
            {
                if (ing == null || ing.Amount <= 0)
                {
                    continue;
                }
                int have = Citizen.Carry.Count(ing.Item);
                // Still needed for the remaining batches, less what is carried. With 3 batches
                // left at 2 each and 1 carried, 5 are fetched from the first chest ForCraft
                // allows, one trip per tick up to the trip cap.
                int needed = times * ing.Amount - have;
                if (needed <= 0)
                {
                    continue;
                }
                var chest = _craftTrips < TripsPerIngredient * _craft.Ingredients.Count ? Stores().FirstOrDefault(s => ForCraft(s, ing.Item) > 0) : null;
                if (chest != null)
                {
                    _craftTrips++;
                    StartTrip(ing.Item, Mathf.Min(needed, ForCraft(chest, ing.Item)), chest, station, true);
                    Citizen.Status = "$vc_status_cook_fetching " + ItemToken(ing.Item);
                    return true;
                }
                // Nothing more to fetch: make as many as what is in hand allows.
                int count = _craft.Ingredients.Where(x => x != null && x.Amount > 0).Min(x => Citizen.Carry.Count(x.Item) / x.Amount);
                if (count <= 0)
                {
                    EndCraft("puts the " + _craft.Product + " aside: the colony can't spare the " + ing.Item + " now");
                    return false;
                }
                _craftTimes = _craftDone + count;
                times = count;
                break;
            }
            Citizen.Status = status;
            if (!ReachInside(station.transform.position, now))
            {
                return true;
            }
            Ai.Idle();
            Ai.Face(station.transform.position);
            // The roof is checked again on arrival at the station.
            if (station.m_craftRequireRoof && !Roofed(station))
            {
                Failed(cauldron ? "$vc_status_cook_roof_cauldron" : "$vc_status_cook_roof_table", "can't use the " + StationName(cauldron) + ": it needs a roof over it", now);
                EndCraft(null);
                return true;
            }
            // The fire is catching.
            if (need_ == FireNeed.Catching)
            {
                return true;
            }
            // No fire will take here, and wood won't change that.
            if (need_ == FireNeed.WontBurn)
            {
                Failed("$vc_status_cook_cauldron_wont_burn", "finds no fire burning under the cauldron though wood can't help", now);
                EndCraft(null);
                return true;
            }
            // Wood for the cauldron's fire is fetched through the usual trip, which CraftTick runs
            // first while _fetchItem is set.
            if (need_ == FireNeed.Fuel)
            {
                if (!PlanCauldronFuel(station))
                {
                    Failed("$vc_status_cook_cauldron_out", "finds the cauldron's fire out and no wood in the chests", now);
                    EndCraft(null);
                }
                return true;
            }
            _craftTimer += dt;
            if (_craftTimer < CraftSeconds / Mathf.Max(0.1f, Citizen.SkillSpeed(WorkSkill.Cooking)))
            {
                return true;
            }
            _craftTimer = 0f;
            // The timer runs out first; then one batch's worth of every ingredient must be in
            // hand.
            if (_craft.Ingredients.Any(i => i != null && Citizen.Carry.Count(i.Item) < i.Amount))
            {
                return true; // Not all of it in hand yet.
            }
            foreach (var ing in _craft.Ingredients)
            {
                if (ing != null && ing.Amount > 0)
                {
                    Citizen.Carry.Remove(ing.Item, ing.Amount);
                }
            }
            // A recipe with Makes of 0 or less still yields 1.
            int made = Math.Max(1, _craft.Makes);
            Citizen.Carry.Add(_craft.Product, made);
            Citizen.SaveCarry();
            Citizen.Practise(WorkSkill.Cooking);
            Citizen.CountDeed("cooked", made);
            station.m_craftItemEffects?.Create(station.transform.position, Quaternion.identity);
            _craftDone++;
            Log.Info($"{Citizen.CitizenName} makes {made} {_craft.Product} at the {StationName(cauldron)}" + (_craftFor != _craft.Product ? " for " + ForWhat(_craftFor) : ""));
            if (_craftDone >= _craftTimes)
            {
                EndCraft(null);
            }
            return true;
        }

        /// <summary>Takes what is left in hand after a craft to the Mead Hall's chest.</summary>
        private bool DeliverMade(float dt)
        {
            if (!_delivering)
            {
                return false;
            }
            if (Citizen.Carry.Total <= 0)
            {
                _delivering = false;
                return false;
            }
            Citizen.Status = "$vc_status_cook_to_hall";
            Deliver(dt);
            return true;
        }

        /// <summary>
        /// Does nothing when no craft is running. Otherwise it clears the craft and any trip, and
        /// sets _delivering when anything is carried so DeliverMade takes it to the hall's chest.
        /// </summary>
        private void EndCraft(string why)
        {
            if (_craft == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(why))
            {
                Log.Info(Citizen.CitizenName + " " + why);
            }
            _craft = null;
            _craftFor = "";
            _craftTimes = _craftDone = _craftTrips = 0;
            _craftTimer = 0f;
            ForgetTrip();
            _delivering = Citizen.Carry.Total > 0;
        }

        /// <summary>
        /// A dish with no list amount while a feast is asked for is described as being for that
        /// feast.
        /// </summary>
        private string ForWhat(string dish)
        {
            if (MeadHallModule.IsFeast(dish))
            {
                return "the feast asked for";
            }
            var hall = Hall;
            return hall != null && hall.FeastAsked.Length > 0 && hall.List.Amount(dish) == 0
                ? "the feast asked for (" + hall.FeastAsked + ")"
                : "the Kitchen list's " + dish;
        }

        private static string StationName(bool cauldron)
        {
            return cauldron ? "cauldron" : "food preparation table";
        }

        /// <summary>
        /// Only the cauldron and preparation table prefab names map to stations. Anything else
        /// gives null, which StartCraft and CraftTick treat as having no station.
        /// </summary>
        private static CraftingStation StationOf(MeadHallModule hall, KitchenRecipe r)
        {
            return r.Station == "piece_cauldron" ? hall.Cauldron()
                 : r.Station == "piece_preptable" ? hall.PrepTable()
                 : null;
        }

        /// <summary>The least cover that counts as a roof.</summary>
        private const float RoofCover = 0.7f;

        /// <summary>Whether a cauldron or food preparation table has a roof over it, as the game's cover check sees it.</summary>
        private static bool Roofed(CraftingStation station)
        {
            // Checks at the roof check point, or 1 m above the station, and needs both the
            // under-roof flag and cover of at least RoofCover.
            Cover.GetCoverForPoint(
                station.m_roofCheckPoint != null ? station.m_roofCheckPoint.position : station.transform.position + Vector3.up,
                out float cover,
                out bool underRoof,
                0.5f);
            return underRoof && cover >= RoofCover;
        }

        /// <summary>What the fire under a cauldron needs before it can cook.</summary>
        private FireNeed CraftFire(CraftingStation station)
        {
            var fire = HearthOf(station);
            string item = HearthFuel(fire, out float have, out _);
            // The hearth counts as having fuel when there is none, it burns forever, it burns
            // nothing to feed, or it holds some. The burning test is the game's burning-area check
            // at the station's position.
            bool has = fire == null || fire.m_infiniteFuel || item.Length == 0 || have > 0f;
            if (CookRules.FireBurns(EffectArea.IsPointPlus025InsideBurningArea(station.transform.position), fire != null, has))
            {
                return FireNeed.Burns;
            }
            return CookRules.Need(false, item.Length > 0, have, Time.time - _fedAt);
        }

        /// <summary>Whether the colony can spare wood for a cauldron's fire.</summary>
        private bool WoodFor(CraftingStation station)
        {
            string fuel = HearthFuel(HearthOf(station), out float have, out float max);
            return fuel.Length > 0 && FireFuel.ToFetch(have, max, Stores().Sum(s => s.Spare(fuel)), 10) > 0;
        }

        /// <summary>Sets off for wood for a cauldron's fire from a chest that can spare it.</summary>
        private bool PlanCauldronFuel(CraftingStation station)
        {
            string fuel = HearthFuel(HearthOf(station), out float have, out float max);
            if (fuel.Length == 0)
            {
                return false;
            }
            var stores = Stores();
            int spare = stores.Sum(s => s.Spare(fuel));
            int count = FireFuel.ToFetch(have, max, spare, 10);
            var chest = stores.FirstOrDefault(s => s.Spare(fuel) > 0);
            if (count <= 0 || chest == null)
            {
                return false;
            }
            StartTrip(fuel, count, chest, station);
            Say("", $"fetches {count} {fuel} for the cauldron's fire");
            return true;
        }

        /// <summary>
        /// Ovens show "baking" with the product; every other station shows "roasting" with the raw
        /// item.
        /// </summary>
        private static string OnFireStatus(CookingStation station, string raw)
        {
            if (Utils.GetPrefabName(station.gameObject) == "piece_oven"
                && MeadHallModule.Takes(station).TryGetValue(raw, out var made) && made.m_to != null)
            {
                return "$vc_status_cook_baking " + ItemToken(made.m_to.gameObject.name);
            }
            return "$vc_status_cook_roasting " + ItemToken(raw);
        }

        /// <summary>One errand's worth of what the Mead Hall's kitchen can do: the list, the holdings and what the colony keeps in reserve.</summary>
        private sealed class KitchenLook
        {
            public KitchenList List;
            public System.Collections.Generic.List<KitchenRow> Rows = new System.Collections.Generic.List<KitchenRow>();
            /// <summary>
            /// Raw items the hall can cook, used when counting meals and food.
            /// </summary>
            public System.Collections.Generic.ICollection<string> Raw;
            public int Meals;
            public int Reserve;
            /// <summary>
            /// ForList and ForFeast hold what each item can give the list or the feast across all
            /// chests. ListHeld and FeastHeld hold what the hall's chest gives beyond its plain
            /// spare.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, int> ForList = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            public System.Collections.Generic.Dictionary<string, int> ForFeast = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            public System.Collections.Generic.Dictionary<string, int> FeastHeld = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            public System.Collections.Generic.Dictionary<string, int> ListHeld = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        }

        /// <summary>
        /// CookingStation members bound once by reflection when the class loads. Where one isn't
        /// found the helpers above read zero, false or "". s_view reads the private m_nview that
        /// the station's RPCs go through.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_getSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly Func<CookingStation, bool> s_haveDone = Delegate<Func<CookingStation, bool>>("HaveDoneItem");
        private static readonly Func<CookingStation, bool> s_fireLit = Delegate<Func<CookingStation, bool>>("IsFireLit");
        private static readonly Func<CookingStation, float> s_fuel = Delegate<Func<CookingStation, float>>("GetFuel");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> s_view = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    }
}
