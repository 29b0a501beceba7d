/*
 * Runs one citizen's woodcutting work each tick. It checks the axe, looks around every few seconds
 * for a tree, log or stump to cut, a wood drop to pick up and spots to plant, then asks
 * LumberjackBrain for the next action and carries it out. The current target lives in the Chopper,
 * while the drop and plant spots live in fields. The time and place of the last felling mark which
 * nearby logs count as leftovers. A static ClaimBoard shared by every lumberjack keeps two workers
 * off the same target or felled ground, and work areas, kept-clear ground and nearby buildings
 * decide which trees may fall and where.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// A citizen who fells trees, cuts up the logs and stumps they leave, gathers the wood
    /// into the hut's chest and replants saplings, around their hut and in the colony's woods.
    ///
    /// LumberjackBrain decides what to do next; this class looks around and does each step.
    /// Trees that stand by a building, or that would fall on a building or into a kept-clear
    /// area, are left standing. Work pauses while the colony's chests hold enough wood.
    /// </summary>
    public class LumberjackJob : Job
    {
        /// <summary>
        /// Seconds between looks around while there is work. Rescan stretches the wait to
        /// IdleRescanSeconds once it finds nothing to do and nothing has broken in the last 10
        /// seconds.
        /// </summary>
        private const float RescanSeconds = 3f;
        private const float AxeCheckSeconds = 10f;
        private const float IdleRescanSeconds = 30f;
        /// <summary>
        /// Drops farther than this from the last chop spot (or from the citizen, before any chop)
        /// are ignored by FindDrop, so a worker only gathers what lies around their own cutting.
        /// </summary>
        private const float CollectRadius = 8f;
        private const float DepositRetrySeconds = 2f;
        private const float StorageFullRetrySeconds = 10f;
        /// <summary>
        /// Radius of the ground claimed after a felling, centred 8 m along the fall direction, so
        /// other workers keep off where the logs land.
        /// </summary>
        private const float FelledAreaRadius = 12f;
        private const string NeedsAxe = "$vc_status_needs $vc_tool_axe";
        private const float TellPlayerRange = 30f;
        private const float WoodCountSeconds = 5f;
        /// <summary>
        /// ChooseBareSpots stops adding planting spots once the list holds this many, across all
        /// woods together.
        /// </summary>
        private const int BareSpotsAtOnce = 5;
        /// <summary>
        /// Extra radius added to every building query, so pieces centred a little beyond the
        /// distance being tested are still found and tested.
        /// </summary>
        private const float LongPieceReach = 4f;

        /// <summary>
        /// Static and shared by every lumberjack job, so a claim by one citizen on a tree, log,
        /// drop or felled area is seen by all others.
        /// </summary>
        private static readonly ClaimBoard s_claims = new ClaimBoard();
        /// <summary>
        /// Perf labels built once, indexed by the action's integer value in Tick. This relies on
        /// LumberjackAction values running from zero in declaration order.
        /// </summary>
        private static readonly string[] s_actionParts = Enum.GetNames(typeof(LumberjackAction))
            .Select(name => "lumberjack: " + name)
            .ToArray();
        /// <summary>
        /// Scratch list reused by BuildingPieces on every call. Each call clears it first, and
        /// callers only keep the boxes built from it.
        /// </summary>
        private static readonly List<Piece> s_nearPieces = new List<Piece>();
        /// <summary>
        /// Physics layer mask, filled on first use by NothingSolidAt; zero means not yet built.
        /// </summary>
        private static int s_solidMask;

        private readonly ColonyBuilding _hut;
        private readonly Chopper _chopper;
        private readonly LogWatch _logWatch;

        private string _dropId;
        private bool _toldFromHere;
        private ItemDrop _drop;
        /// <summary>
        /// Where the last target broke. FindDrop searches around this spot once _haveChopSpot is
        /// true.
        /// </summary>
        private Vector3 _lastChopSpot;
        private bool _haveChopSpot;
        /// <summary>
        /// Place and time of the latest felling. Together with _felledOnce they decide _haveFelled
        /// and which logs, stumps and drops nearby count as leftovers.
        /// </summary>
        private Vector3 _felledSpot;
        private bool _felledOnce;
        private float _felledAt;
        private float _rescanTimer;
        private float _axeCheck;
        private ItemDrop.ItemData _axe;
        private int _axeLevel;
        private float _nextAxeTell;
        private float _depositTimer;
        /// <summary>
        /// Set when the hut's chest refused a deposit and no other chest was chosen; cleared in
        /// Tick once nothing is carried.
        /// </summary>
        private bool _storageFull;
        private LumberjackAction? _lastAction;
        /// <summary>
        /// Replanting state recomputed on every Rescan from the config and whether a cultivator is
        /// in the colony or owned.
        /// </summary>
        private ReplantState _replant;
        /// <summary>
        /// Round-robin position for ReplantChoice.Next, kept across calls so successive saplings
        /// rotate through the ticked kinds.
        /// </summary>
        private int _plantTurn;
        private float _woodCountTimer;
        private bool _enoughWood;
        private AreaWork _areaWork;
        private bool _woodGrowing;
        /// <summary>
        /// Worst reason found on the last scan for trees being left standing. It feeds the waiting
        /// status and lets CheckAxe look for a better axe when the reason is NeedsAxe.
        /// </summary>
        private TreesLeft _treesLeft;

        private string _targetId = "";
        /// <summary>
        /// Targets skipped for 300 seconds after they proved unreachable, undamageable, restless or
        /// would fall badly.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(300d);
        private readonly StuckDetector _collectStuck = new StuckDetector(0.5f, 10d);
        private readonly ReachClock _depositClock = new ReachClock();
        private readonly FullChestRun _fullChest = new FullChestRun();
        /// <summary>
        /// Passed to NearTells, and cleared whenever an axe is held so the next lack of one is told
        /// again.
        /// </summary>
        private readonly HashSet<string> _toldNoAxe = new HashSet<string>();
        /// <summary>
        /// Time of the last break; Rescan keeps the short rescan interval for 10 seconds after it.
        /// </summary>
        private float _lastBreakTime = float.NegativeInfinity;
        private readonly List<PlantSpot> _plantSpots = new List<PlantSpot>();
        private readonly StuckDetector _plantStuck = new StuckDetector(0.5f, 10d);
        private readonly List<Footprint> _woods = new List<Footprint>();
        private readonly List<AreaInfo> _woodInfos = new List<AreaInfo>();
        /// <summary>
        /// Spots left out of bare-ground planting for a while: failed, unreachable, too cramped or
        /// out of seeds.
        /// </summary>
        private readonly WoodPlanting.Skipped _skippedSpots = new WoodPlanting.Skipped();
        private List<AreaInfo> _areas = new List<AreaInfo>();
        private List<Footprint> _keptClear = new List<Footprint>();
        /// <summary>
        /// Tree ids blacklisted because their fall was blocked, sorted by cause. FindChopTarget
        /// keeps each id in at most one of the two sets, and while the blacklist holds them it
        /// reports that cause in _treesLeft.
        /// </summary>
        private readonly HashSet<string> _fallsOnBuilding = new HashSet<string>();
        private readonly HashSet<string> _fallsIntoArea = new HashSet<string>();
        /// <summary>
        /// Ids already logged, so each message about a given tree is written once per job.
        /// </summary>
        private readonly HashSet<string> _toldInWood = new HashSet<string>();
        private readonly HashSet<string> _toldByBuilding = new HashSet<string>();

        /// <summary>
        /// True while a felling has happened and ChopArea still counts the time since it as fresh.
        /// Tick resets _felledAt at night, so the area does not go stale overnight.
        /// </summary>
        private bool _haveFelled => _felledOnce && ChopArea.Fresh(Time.time - _felledAt);

        /// <summary>
        /// The Chopper calls OnChopHit on every hit, which trains the skill and wears the axe.
        /// </summary>
        public LumberjackJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
            _chopper = new Chopper(citizen, ai, OnChopHit, false);
            _logWatch = new LogWatch(citizen, ai);
        }

        /// <summary>
        /// Each tick follows a fixed order: fix the axe, let a full-chest run take over, react to a
        /// target that has broken, rescan on the timer, decide, then act. Acting comes last so the
        /// decision sees this tick's scan.
        /// </summary>
        public override void Tick(float dt)
        {
            ColonyBuilding hut = _hut;
            long started = Perf.Start();
            EnsureAxeEquipped(hut, dt);
            Perf.Stop("lumberjack: the axe", started);

            // Nothing carried means nothing left to deposit, so a previous full-chest verdict no
            // longer applies.
            if (Citizen.Carry.Total == 0)
                _storageFull = false;
            // Keeps the felled area fresh through the night, so its leftovers still rank first in
            // the morning.
            if (_haveFelled && EnvMan.IsNight())
                _felledAt = Time.time;

            // While the full-chest run is busy carrying the load to another chest, it owns the
            // whole tick. Seeds reserved for pending plant spots are kept out of that load.
            if (_fullChest.Tick(Citizen, Ai, hut, SeedPlan.Reserved(Citizen.Carry, SpotSeeds()), "$vc_status_delivering_full"))
                return;

            GameObject target = _chopper.Target;
            // The cast to object tests the plain reference, while Unity's == also reports a
            // destroyed object as null. Both together catch a target that was destroyed since the
            // last tick, so the breaking is handled exactly once.
            if ((object)target != null && target == null)
            {
                long broke = Perf.Start();
                OnTargetBroken();
                Perf.Stop("lumberjack: after a tree or log broke", broke);
            }

            _rescanTimer -= dt;
            started = Perf.Start();
            if (_rescanTimer <= 0f)
                Rescan(hut);
            Perf.Stop("lumberjack: looking around", started);

            started = Perf.Start();
            bool replanting = _replant == ReplantState.On;
            // With replanting off, pending spots are dropped every tick, so the brain never sees a
            // plant task it cannot do.
            if (!replanting)
                _plantSpots.Clear();

            // The brain only sees this snapshot. ReservedSeeds lets it ignore carried seeds meant
            // for pending spots when it judges whether the load is worth delivering.
            LumberjackAction action = LumberjackBrain.Decide(new LumberjackSituation
            {
                HasHall = hut != null,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                ReservedSeeds = SeedPlan.Total(SeedPlan.Reserved(Citizen.Carry, SpotSeeds())),
                CarryCapacity = ColonyConfig.CarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null,
                DropIsLeftover = _drop != null && _haveFelled && Vector3.Distance(_drop.transform.position, _felledSpot) <= 25f,
                PlantSpotPending = _plantSpots.Count > 0,
                HasSeedForPlantSpot = _plantSpots.Any(p => Citizen.Carry.Count(p.Replant.Seed) > 0),
                SeedInStorage = hut != null && _plantSpots.Any(p => hut.Storage.HasItem(p.Replant.Seed)),
                HasChopTarget = _chopper.Target != null,
                ChopTargetIsLeftover = IsLeftover(_chopper.Target),
                ChopTargetRoundHut = _chopper.Target != null && _chopper.Kind == ChopKind.Tree && _woodInfos.Count > 0 && !InWoodShape(_chopper.Target.transform.position),
                ReplantBlocked = !replanting,
                EnoughWood = EnoughWood(hut, dt)
            });
            Perf.Stop("lumberjack: deciding", started);

            // Switching actions resets every stuck and progress check, so time spent on the old
            // action does not count against the new one.
            if (_lastAction != action)
            {
                Log.Info(string.Format("{0}: {1} -> {2} (carrying {3})",
                    Citizen.CitizenName, _lastAction?.ToString() ?? "start", action, Citizen.Carry.Total));
                _lastAction = action;
                ProgressChecksOver();
            }

            // While logs from a felling or break are still settling, chopping, collecting and
            // planting wait. The chopper is resumed so the wait is not taken as lack of progress.
            if (_logWatch.Active && (action == LumberjackAction.Chop || action == LumberjackAction.Collect || action == LumberjackAction.Plant))
            {
                Citizen.Status = LogSettle.WaitStatus(_logWatch.AfterAFelling);
                started = Perf.Start();
                _logWatch.Step();
                Perf.Stop("lumberjack: watching logs settle", started);
                _chopper.Resume();
                return;
            }

            started = Perf.Start();
            DoAction(action, hut, dt);
            // The label comes from the precomputed array, so profiling adds no string work per
            // tick.
            Perf.Stop(s_actionParts[(int)action], started);
        }

        /// <summary>
        /// Each action sets a status key and moves or idles the citizen. Rest, Deposit,
        /// WaitStorageFull, WaitNoTrees and WaitEnoughWood all use the hut's position, so the brain
        /// picks them only when a hut exists.
        /// </summary>
        private void DoAction(LumberjackAction action, ColonyBuilding hut, float dt)
        {
            switch (action)
            {
                case LumberjackAction.Unemployed:
                    Citizen.Status = "$vc_status_unemployed";
                    Ai.Idle();
                    return;
                case LumberjackAction.Rest:
                    Citizen.Status = "$vc_status_resting";
                    // Walks to within 4 m of the hut and idles only once there.
                    if (Ai.GoTo(hut.transform.position, 4f, false))
                        Ai.Idle();
                    return;
                case LumberjackAction.Deposit:
                    Citizen.Status = "$vc_status_delivering";
                    if (ReachHut(hut))
                        Deliver(hut, dt, DepositRetrySeconds);
                    return;
                case LumberjackAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    if (ReachHut(hut))
                        Deliver(hut, dt, StorageFullRetrySeconds);
                    return;
                case LumberjackAction.Collect:
                    Citizen.Status = "$vc_status_gathering_logs";
                    Collect();
                    return;
                case LumberjackAction.Plant:
                    Citizen.Status = "$vc_status_planting";
                    Plant();
                    return;
                case LumberjackAction.Chop:
                    // Chopping needs the axe found by CheckAxe. Without one the citizen waits by
                    // the hut and tells nearby players instead.
                    if (_axe == null)
                    {
                        SayNeedsAxe(hut);
                        return;
                    }
                    Citizen.Status = "$vc_status_felling";
                    Chop();
                    return;
                case LumberjackAction.WaitNoTrees:
                    if (_axe == null)
                    {
                        SayNeedsAxe(hut);
                        return;
                    }
                    // The status tells why there is nothing to fell, from the area state, the
                    // worst reason trees were left and whether young trees are growing.
                    Citizen.Status = WoodPick.Status(_areaWork, _treesLeft, _woodGrowing);
                    Ai.FreeTime(hut.transform.position);
                    return;
                case LumberjackAction.WaitEnoughWood:
                    Citizen.Status = "$vc_status_enough_wood";
                    Ai.FreeTime(hut.transform.position);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Counts the colony's stored wood at most every 5 seconds and returns the cached verdict
        /// in between. Example: a limit of 200 and chests holding 150 and 60 give stored 210,
        /// passed to WoodLimit.Enough.
        /// </summary>
        private bool EnoughWood(ColonyBuilding hut, float dt)
        {
            _woodCountTimer -= dt;
            if (_woodCountTimer > 0f)
                return _enoughWood;
            _woodCountTimer = WoodCountSeconds;

            // With no hut or no worker module the limit is 0. The loop is then skipped, so
            // hut.ColonyId is never read through a null hut.
            WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
            int limit = worker != null ? worker.WoodLimit : 0;
            int stored = 0;
            // Only buildings of this hut's colony that are still valid are counted, across every
            // store they have.
            if (limit > 0)
            {
                foreach (ColonyBuilding building in ColonyBuilding.All)
                {
                    if (building == null || !building.IsValid || building.ColonyId != hut.ColonyId)
                        continue;
                    foreach (StorageModule store in building.Stores)
                    {
                        int count;
                        if (store.Contents().TryGetValue("Wood", out count))
                            stored += count;
                    }
                }
            }

            // A change of verdict is logged once; with limit 0 the message says there is no limit.
            bool enough = WoodLimit.Enough(limit, stored);
            if (enough != _enoughWood)
            {
                Log.Info(enough
                    ? string.Format("{0} has enough wood: {1} in the colony's chests (stop at {2})", Citizen.CitizenName, stored, limit)
                    : string.Format("{0} goes back to work: {1} wood in the colony's chests (stop at {2})", Citizen.CitizenName, stored, limit > 0 ? limit.ToString() : "no limit"));
            }
            _enoughWood = enough;
            return enough;
        }

        /// <summary>
        /// Called on every action change and on Resume, so stuck timers only measure the current
        /// stretch of work.
        /// </summary>
        private void ProgressChecksOver()
        {
            _chopper.Resume();
            _collectStuck.Reset();
            _plantStuck.Reset();
            _depositClock.Stuck.Reset();
        }

        /// <summary>
        /// Makes the next EnoughWood call recount instead of returning the cached value.
        /// </summary>
        internal void CountWoodNowForTest()
        {
            _woodCountTimer = 0f;
        }

        /// <summary>
        /// After a pause, any swing in progress is ended and the next tick rescans at once.
        /// </summary>
        public override void Resume()
        {
            ProgressChecksOver();
            SwingLog.EndSwing(Citizen);
            _rescanTimer = 0f;
        }

        /// <summary>
        /// Refreshes everything the brain reads: the replanting state, the work areas, the chop
        /// target, the drop and the plant spots. The target is re-checked first because area
        /// ownership, the Trees list or config may have changed since it was chosen.
        /// </summary>
        private void Rescan(ColonyBuilding hut)
        {
            ReplantState replant = ReplantRules.State(
                ColonyConfig.ReplantEnabled.Value,
                ColonyConfig.ReplantNeedsCultivator.Value,
                BuilderTools.InColonyOrOwned(hut, "Cultivator"));
            if (replant != _replant)
                Log.Info(string.Format("{0}: replanting {1}", Citizen.CitizenName, replant));
            _replant = replant;
            _rescanTimer = RescanSeconds;

            // Without a hut there is nowhere to deliver or measure from, so claims on the target
            // and drop are given up.
            if (hut == null)
            {
                ClearTarget();
                ForgetDrop();
                return;
            }

            double now = Time.time;
            Vector3 hutPos = hut.transform.position;
            float radius = WorkRadiusOf(hut);

            GameObject target = _chopper.Target;
            string prefab = target != null ? Utils.GetPrefabName(target) : "";
            // A tree whose kind was unticked on the hut's Trees list after it was chosen is let
            // go.
            if (target != null && TreeCatalogBuilder.Catalog.KindOf(prefab) == ChopKind.Tree)
            {
                WorkerModule worker = hut.GetComponent<WorkerModule>();
                if (worker != null && !TreeChoice.MayFell(prefab, worker.Unfelled))
                {
                    Log.Info(Citizen.CitizenName + " leaves the " + prefab + " standing: its kind is unticked on the Trees list");
                    ClearTarget();
                }
            }

            // Must run before the area checks below, which read _areas, _keptClear, _woods and
            // _woodInfos.
            LookAtWoods(hut);

            target = _chopper.Target;
            if (target != null && TreeCatalogBuilder.Catalog.KindOf(Utils.GetPrefabName(target)) == ChopKind.Tree)
            {
                Vector3 pos = target.transform.position;
                bool inOwnWood;
                // A tree stays the target only if this worker may still take it and its planted
                // stamp allows felling it. A tree that moved into another worker's area is
                // dropped.
                if (!Takes(pos, true, false, Vector3.Distance(pos, hutPos) <= radius, out inOwnWood)
                    || !PlantedTrees.Fells(PlantedTree.Stamped(target), inOwnWood))
                {
                    Log.Info(string.Format("{0} leaves the {1} at ({2:0}, {3:0}) standing: it isn't theirs to fell now (its work areas)",
                        Citizen.CitizenName, Utils.GetPrefabName(target), pos.x, pos.z));
                    ClearTarget();
                }
            }

            // A new target is searched only when there is none. FindChopTarget also plans its fall
            // direction, which SetTarget hands to the Chopper.
            if (_chopper.Target == null)
            {
                long started = Perf.Start();
                Vector3 fallDir;
                GameObject chosen = FindChopTarget(hutPos, radius, now, out fallDir);
                Perf.Stop("lumberjack: choosing a tree", started);
                SetTarget(chosen, fallDir);
            }

            // A drop that another worker has claimed since FindDrop saw it is let go at once.
            if (_drop == null)
            {
                _drop = FindDrop(hutPos, radius, now);
                if (_drop != null)
                {
                    _dropId = IdOf(_drop.gameObject);
                    if (!s_claims.TryClaim(_dropId, Ground(_drop.transform.position), Citizen.Id, now))
                        ForgetDrop();
                }
            }

            // Bare spots are looked for only when there is no drop and either nothing to cut or
            // there are woods, since bare-ground planting needs a wood.
            if (_drop == null && (_chopper.Target == null || _woodInfos.Count > 0))
            {
                _woodGrowing = WoodPlanting.Growing(_woods,
                    WorldScan.Plants().Where(GrowsIntoTree).Select(p => CoreVectors.V(p.transform.position)));
                long started = Perf.Start();
                LookForBareSpots(hut, now);
                Perf.Stop("lumberjack: choosing a spot to plant", started);
            }

            // Only a fully idle worker slows down, and only once 10 seconds have passed since the
            // last break. This keeps rescans quick while logs and stumps from a felling are still
            // appearing.
            if (_chopper.Target == null && _drop == null && _plantSpots.Count == 0)
                _rescanTimer = Time.time - _lastBreakTime < 10f ? RescanSeconds : IdleRescanSeconds;
        }

        /// <summary>
        /// Reloads all work areas and those kept clear of falling trees. AreasOnly.For gets _woods,
        /// which is read afterwards as this hut's worked woods.
        /// </summary>
        private void LookAtWoods(ColonyBuilding hut)
        {
            _areas = AreaPost.Areas();
            _keptClear = AreaGround.KeptClearOfFalls(_areas);
            WorkerModule worker = hut.GetComponent<WorkerModule>();
            AreaWork before = _areaWork;
            _areaWork = worker != null
                ? AreasOnly.For(hut.Id, AreaUse.Wood, worker.AreasOnly, worker.GivenAreas, _areas, _woods)
                : default(AreaWork);
            if (_areaWork != before)
                Log.Info(string.Format("{0}: the woods {1} -> {2} ({3} worked)", Citizen.CitizenName, before, _areaWork, _woods.Count));

            // _woodInfos holds the AreaInfo of each worked wood. It is matched by the very same
            // Shape object, not by equal values.
            _woodInfos.Clear();
            foreach (AreaInfo area in _areas)
            {
                if (area != null && _woods.Any(w => ReferenceEquals(w, area.Shape)))
                    _woodInfos.Add(area);
            }
        }

        /// <summary>
        /// A box test with reach HalfX + HalfZ bounds the footprint at any rotation, so the costly
        /// Contains only runs for nearby points. Example: HalfX 10 and HalfZ 6 give a reach of 16
        /// m.
        /// </summary>
        private bool InWoodShape(Vector3 pos)
        {
            if (_woods.Count == 0)
                return false;
            Vec3 spot = CoreVectors.V(pos);
            foreach (Footprint wood in _woods)
            {
                float reach = wood.HalfX + wood.HalfZ;
                if (Mathf.Abs(pos.x - wood.Centre.X) <= reach && Mathf.Abs(pos.z - wood.Centre.Z) <= reach && wood.Contains(spot))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the enlarged box test is made, with no Contains, so this is looser than the other
        /// overload. It is used to gather things standing near a wood's edge.
        /// </summary>
        private bool InWoodShape(Vector3 pos, float margin)
        {
            foreach (Footprint wood in _woods)
            {
                float reach = wood.HalfX + wood.HalfZ + margin;
                if (Mathf.Abs(pos.x - wood.Centre.X) <= reach && Mathf.Abs(pos.z - wood.Centre.Z) <= reach)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if the point is inside any valid field's grid, with the 1.25 value passed to
        /// FieldGrid.Covers.
        /// </summary>
        internal static bool OnAField(Vector3 pos)
        {
            foreach (FieldMarker field in FieldMarker.All)
            {
                if (field != null && field.IsValid && FieldGrid.Covers(
                        CoreVectors.V(field.transform.position),
                        CoreVectors.Q(field.transform.rotation),
                        field.Size, 1.25f, CoreVectors.V(pos)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With no areas loaded, whose stays None and inOwnWood stays false, and WoodPick.Takes
        /// decides from reach, kind and leftover alone. The field test is passed as a delegate, so
        /// it only runs if AreaGround asks for it.
        /// </summary>
        private bool Takes(Vector3 pos, bool isTree, bool leftover, bool inReach, out bool inOwnWood)
        {
            inOwnWood = false;
            AreaUse whose = AreaUse.None;
            if (_areas.Count > 0)
            {
                Vec3 spot = CoreVectors.V(pos);
                whose = AreaGround.Whose(spot, _areas, () => OnAField(pos), null);
                // Own wood means ground used as wood, inside one of this hut's worked woods and
                // belonging to this hut.
                inOwnWood = whose == AreaUse.Wood && InWoodShape(pos) && _hut != null
                    && AreaGround.IsMine(spot, _hut.Id, AreaUse.Wood, _areas, () => false);
            }
            return WoodPick.Takes(isTree, leftover, inReach, inOwnWood, whose, _areaWork);
        }

        /// <summary>
        /// The first pass filters everything choppable and records why trees were left standing.
        /// The second walks the candidates from best score down and returns the first one that can
        /// be cut. Logs and stumps are returned at once with a zero fall direction, while a tree
        /// needs a planned fall that avoids buildings and kept-clear ground.
        /// </summary>
        private GameObject FindChopTarget(Vector3 hutPos, float radius, double now, out Vector3 fallDir)
        {
            fallDir = Vector3.zero;
            TreeCatalog catalog = TreeCatalogBuilder.Catalog;
            int axeTier = AxeTier();
            Vector3 me = Citizen.transform.position;
            var candidates = new List<Candidate>();
            WorkerModule worker = _hut != null ? _hut.GetComponent<WorkerModule>() : null;
            HashSet<string> unfelled = worker != null ? worker.Unfelled : new HashSet<string>();
            float keepOffSetting = ColonyConfig.LeaveTreesNearBuildings.Value;
            List<GroundBox> roundHut = null;
            List<GroundBox> roundWoods = null;
            int tierCap = HutLevels.ToolTierCap(ToolKind.Axe, _hut != null ? _hut.WorkLevel : 1);
            TreesLeft treesLeft = TreesLeft.None;

            foreach (GameObject thing in WorldScan.Choppables())
            {
                if (thing == null)
                    continue;
                Vector3 pos = thing.transform.position;
                float fromFelled = Vector3.Distance(pos, _felledSpot);
                bool inReach = Vector3.Distance(pos, hutPos) <= radius;
                // Things are looked at only within the work radius, within 25 m of a fresh
                // felling, or inside a worked wood.
                if (!inReach && !(_haveFelled && fromFelled <= 25f) && !InWoodShape(pos))
                    continue;

                string prefab = Utils.GetPrefabName(thing);
                ChopKind kind = catalog.KindOf(prefab);
                bool isTree = kind == ChopKind.Tree;
                // Unknown kinds are treated as logs when judging leftovers.
                bool leftover = ChopArea.IsLeftover(kind == ChopKind.None ? ChopKind.Log : kind, _haveFelled, fromFelled);
                bool inOwnWood;
                if (!Takes(pos, isTree, leftover, inReach, out inOwnWood))
                    continue;

                // A tree the axe cannot cut or that is unticked still counts toward _treesLeft: by
                // buildings if it stands within the keep-off distance, otherwise for the reason
                // WhyBarred gives.
                if (!catalog.CanChop(prefab, axeTier) || isTree && !TreeChoice.MayFell(prefab, unfelled))
                {
                    if (isTree)
                    {
                        float keepOff = WoodPick.KeepOff(inOwnWood, keepOffSetting);
                        bool byBuilding = keepOff > 0f && TreeRules.NearBuilding(Ground(pos), PiecesBy(inOwnWood, hutPos, radius, keepOffSetting, ref roundHut, ref roundWoods), keepOff);
                        treesLeft = TreesLeftRules.Worst(treesLeft, byBuilding
                            ? TreesLeft.ByBuildings
                            : TreesLeftRules.WhyBarred(catalog.TierOf(prefab), axeTier, tierCap, TreeChoice.MayFell(prefab, unfelled)));
                    }
                }
                else if (isTree && !PlantedTrees.Fells(PlantedTree.Stamped(thing), inOwnWood))
                {
                    treesLeft = TreesLeftRules.Worst(treesLeft, TreesLeft.Planted);
                }
                else if (_blacklist.IsBlocked(IdOf(thing), now))
                {
                    if (isTree && _fallsOnBuilding.Contains(IdOf(thing)))
                        treesLeft = TreesLeftRules.Worst(treesLeft, TreesLeft.ByBuildings);
                    if (isTree && _fallsIntoArea.Contains(IdOf(thing)))
                        treesLeft = TreesLeftRules.Worst(treesLeft, TreesLeft.ByAreas);
                }
                else if (!s_claims.IsTakenByOther(IdOf(thing), Ground(pos), Citizen.Id, now))
                {
                    // Lower scores win. Each rank step is worth 500 m of distance. Example: if
                    // Rank gives 1 at 300 m, the score is 300 - 500 = -200, which beats rank 2 at
                    // 10 m with a score of 10.
                    float score = Vector3.Distance(me, pos) + (WoodPick.Rank(leftover, inOwnWood) - 2) * 500f;
                    candidates.Add(new Candidate { Score = score, Thing = thing, InOwnWood = inOwnWood });
                }
            }
            // Set before the second pass, which can only make the reason worse.
            _treesLeft = treesLeft;

            foreach (Candidate candidate in candidates.OrderBy(c => c.Score))
            {
                GameObject thing = candidate.Thing;
                // Logs and stumps need no fall plan. One past the work radius outside the worker's
                // own wood is still finished when it belongs to their felling, and this is logged.
                if (catalog.KindOf(Utils.GetPrefabName(thing)) != ChopKind.Tree)
                {
                    float fromHut = Vector3.Distance(thing.transform.position, hutPos);
                    if (fromHut > radius && !candidate.InOwnWood)
                        Log.Info(string.Format("{0} finishes the {1} of the tree they felled, past their work area ({2:0} m from the hut)",
                            Citizen.CitizenName, Utils.GetPrefabName(thing), fromHut));
                    return thing;
                }

                Vector3 pos = thing.transform.position;
                // The keep-off distance comes from the config and whether the tree is in the
                // worker's own wood. The building list is fetched once per scan for each of the
                // two cases.
                float keepOff = WoodPick.KeepOff(candidate.InOwnWood, keepOffSetting);
                if (keepOff > 0f && TreeRules.NearBuilding(Ground(pos), PiecesBy(candidate.InOwnWood, hutPos, radius, keepOffSetting, ref roundHut, ref roundWoods), keepOff))
                {
                    if (_toldByBuilding.Add(IdOf(thing)))
                        Log.Info(string.Format("{0} leaves the {1} at ({2:0}, {3:0}) standing: it is by a building",
                            Citizen.CitizenName, Utils.GetPrefabName(thing), pos.x, pos.z));
                    _treesLeft = TreesLeftRules.Worst(_treesLeft, TreesLeft.ByBuildings);
                    continue;
                }

                // The plan respects kept-clear ground. A value means a safe fall was found in that
                // direction.
                Vector3? fall = Chopper.PlanFall(thing, pos - Citizen.transform.position, null, null, candidate.InOwnWood, _keptClear, true);
                if (fall.HasValue)
                {
                    fallDir = fall.Value;
                    if (candidate.InOwnWood && _toldInWood.Add(IdOf(thing)))
                        Log.Info(string.Format("{0} fells the {1} at ({2:0}, {3:0}) in their wood",
                            Citizen.CitizenName, Utils.GetPrefabName(thing), pos.x, pos.z));
                    return thing;
                }

                // A second plan that ignores kept-clear ground tells the two blockers apart. If it
                // succeeds, only the gardens or kept areas stood in the way.
                bool intoArea = _keptClear.Count > 0
                    && Chopper.PlanFall(thing, pos - Citizen.transform.position, null, null, candidate.InOwnWood, null, false).HasValue;
                Log.Info(intoArea
                    ? string.Format("{0} leaves {1} at ({2:0}, {3:0}) standing: it would fall into a garden or a place left as it is.",
                        Citizen.CitizenName, Utils.GetPrefabName(thing), pos.x, pos.z)
                    : string.Format("{0} leaves {1} at ({2:0}, {3:0}) standing: it would fall on a building ({4}).",
                        Citizen.CitizenName, Utils.GetPrefabName(thing), pos.x, pos.z, Chopper.WhatBlocks(pos)));
                // The tree is skipped for 300 seconds and remembered under its cause, so the first
                // pass keeps reporting that cause while it is blacklisted.
                _blacklist.Add(IdOf(thing), now);
                (intoArea ? _fallsIntoArea : _fallsOnBuilding).Add(IdOf(thing));
                (intoArea ? _fallsOnBuilding : _fallsIntoArea).Remove(IdOf(thing));
                _treesLeft = TreesLeftRules.Worst(_treesLeft, intoArea ? TreesLeft.ByAreas : TreesLeft.ByBuildings);
            }
            return null;
        }

        /// <summary>
        /// Spots without seeds are dropped first, even when no new ones will be chosen. While the
        /// colony has enough wood, no new bare spots are sought.
        /// </summary>
        private void LookForBareSpots(ColonyBuilding hut, double now)
        {
            DropUnservedBareSpots(hut, now);
            if (_enoughWood)
                return;
            GameObject target = _chopper.Target;
            // The worker is busy in a wood when cutting a log or stump anywhere, or a tree inside
            // a worked wood.
            bool busyInWood = target != null && (_chopper.Kind != ChopKind.Tree || InWoodShape(target.transform.position));
            if (!WoodPlanting.LooksForBareSpot(_replant == ReplantState.On, _woodInfos.Count > 0, busyInWood, _drop != null, _plantSpots.Count))
                return;
            ChooseBareSpots(hut, now, _woodInfos, _plantSpots, false);
        }

        /// <summary>
        /// Only bare-ground spots are dropped, and only when their seed is neither carried nor in
        /// the hut's chest. Replant spots from felled trees are kept. The loop runs backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        private void DropUnservedBareSpots(ColonyBuilding hut, double now)
        {
            for (int i = _plantSpots.Count - 1; i >= 0; i--)
            {
                PlantSpot spot = _plantSpots[i];
                if (!spot.Bare || Citizen.Carry.Count(spot.Replant.Seed) > 0)
                    continue;
                if (hut.Storage != null && hut.Storage.HasItem(spot.Replant.Seed))
                    continue;
                _plantSpots.RemoveAt(i);
                _skippedSpots.Add(CoreVectors.V(spot.Position), now);
                Log.Info(string.Format("{0} drops its wood's spot at ({1:0}, {2:0}): no {3} left to plant it",
                    Citizen.CitizenName, spot.Position.x, spot.Position.z, spot.Replant.Seed));
            }
        }

        /// <summary>
        /// Walks each wood's 5 m grid nearest to the hut first and adds bare, dry, unbuilt spots
        /// with a sapling and seed to spare, until five spots are held. With dryRun it skips the
        /// ownership test, records no skipped spots, keeps the plant turn and writes no logs, for
        /// timing in tests.
        /// </summary>
        private void ChooseBareSpots(ColonyBuilding hut, double now, IEnumerable<AreaInfo> woods, List<PlantSpot> into, bool dryRun)
        {
            List<SaplingInfo> ticked = ReplantList.For(hut).Where(l => l.Ticked).Select(l => l.Sapling).ToList();
            if (ticked.Count == 0)
                return;

            Dictionary<string, int> chest = hut.Storage != null ? hut.Storage.Contents() : new Dictionary<string, int>();
            var used = new Dictionary<string, int>();
            // A seed is available while carried plus chest count exceeds what this call has
            // already assigned. Example: 1 carried, 2 in the chest and 3 used gives 3 > 3, which
            // is false.
            Func<string, bool> seedLeft = seed =>
            {
                int inChest, taken;
                return Citizen.Carry.Count(seed) + (chest.TryGetValue(seed, out inChest) ? inChest : 0)
                    > (used.TryGetValue(seed, out taken) ? taken : 0);
            };
            // Nothing is scanned when none of the ticked saplings has a seed left.
            if (!ticked.Any(s => seedLeft(s.Seed)))
                return;

            // Trees, logs, stumps and plants within 3 m of a wood's box are gathered once. Every
            // candidate spot must keep a 2 m gap from them.
            var standing = new List<Vec3>();
            foreach (GameObject thing in WorldScan.Choppables())
            {
                if (thing != null && InWoodShape(thing.transform.position, 3f))
                    standing.Add(CoreVectors.V(thing.transform.position));
            }
            foreach (Plant plant in WorldScan.Plants())
            {
                if (plant != null && InWoodShape(plant.transform.position, 3f))
                    standing.Add(CoreVectors.V(plant.transform.position));
            }

            Vec3 hutSpot = CoreVectors.V(hut.transform.position);
            float radius = WorkRadiusOf(hut);
            var weighed = new WoodPlanting.Skipped();

            foreach (AreaInfo wood in woods)
            {
                // Buildings are collected out to the wood's half-diagonal plus 4 m plus
                // LongPieceReach, matching the 4 m keep-off used for each spot.
                List<GroundBox> pieces = BuildingPieces(
                    new Vector3(wood.Shape.Centre.X, wood.Shape.Centre.Y, wood.Shape.Centre.Z),
                    Mathf.Sqrt(wood.Shape.HalfX * wood.Shape.HalfX + wood.Shape.HalfZ * wood.Shape.HalfZ) + 4f + LongPieceReach);
                // The grid is anchored at the wood's first post, so the same spots come back on
                // each call.
                List<Vec3> spots = WoodSpots.InOrder(WoodSpots.Grid(wood.Shape, wood.FirstPost, 5f), hutSpot);

                while (into.Count < BareSpotsAtOnce)
                {
                    SaplingInfo kind = null;
                    Vector3 ground = Vector3.zero;
                    // Each spot is weighed once per call. Rejected and accepted spots both stay
                    // marked, so later woods and loops do not test them again.
                    Vec3? next = WoodPlanting.Next(spots.Where(s => !weighed.Has(s, now)), s =>
                    {
                        weighed.Add(s, now);
                        if (!WoodSpots.Bare(s, standing, 2f))
                            return false;
                        ground = OnGround(s);
                        if (ground.y < ZoneSystem.instance.m_waterLevel)
                            return false;
                        // In a dry run, inOwnWood starts true and the ownership test is skipped.
                        // Otherwise a spot must belong to the worker and lie in their own wood.
                        bool inOwnWood = dryRun;
                        if (!dryRun && (!Takes(ground, true, false, Vector3.Distance(ground, hut.transform.position) <= radius, out inOwnWood) || !inOwnWood))
                            return false;
                        bool byBuilding = TreeRules.NearBuilding(new GroundPoint(s.X, s.Z), pieces, 4f);
                        if (byBuilding || OnAField(ground) || OnASite(ground))
                            return false;
                        // A copy of the turn is used while testing, so rejected spots do not
                        // advance the rotation.
                        int turn = _plantTurn;
                        kind = ReplantChoice.Next(ticked, ReplantList.BiomeAt(ground), seedLeft, ref turn);
                        if (kind == null)
                            return false;
                        GameObject prefab = ZNetScene.instance.GetPrefab(kind.Sapling);
                        bool roomy = prefab != null && HasRoomToGrow(prefab, ground) && NothingSolidAt(prefab, ground);
                        bool clearFall = roomy && Chopper.HasClearFallAt(ground, ground - hut.transform.position, _keptClear);
                        // Cramped spots and those without a clear fall are remembered in
                        // _skippedSpots, so later scans pass over them for a while.
                        if (!dryRun && (!roomy || !clearFall))
                            _skippedSpots.Add(s, now);
                        return WoodSpots.Keeps(true, inOwnWood, roomy, byBuilding ? 0f : 4f, false, clearFall, 4f);
                    }, _skippedSpots, now);

                    if (!next.HasValue || kind == null)
                        break;
                    // Only an accepted spot moves the real rotation on, repeating the same choice
                    // with _plantTurn.
                    if (!dryRun)
                        ReplantChoice.Next(ticked, ReplantList.BiomeAt(ground), seedLeft, ref _plantTurn);
                    int count;
                    used[kind.Seed] = (used.TryGetValue(kind.Seed, out count) ? count : 0) + 1;
                    // The new spot joins the standing list, so following spots keep 2 m away from
                    // it too.
                    standing.Add(next.Value);
                    into.Add(new PlantSpot(ground, new ReplantInfo(kind.Sapling, kind.Seed), true));
                    if (!dryRun)
                        Log.Info(string.Format("{0} will plant {1} on its wood's bare ground at ({2:0}, {3:0})",
                            Citizen.CitizenName, kind.Sapling, ground.x, ground.z));
                }
                if (into.Count >= BareSpotsAtOnce)
                    return;
            }
        }

        /// <summary>
        /// Checks the sapling's grow radius, at least 0.3 m, for colliders on the solid and piece
        /// layers. Colliders that belong to a plant are not counted here.
        /// </summary>
        private static bool NothingSolidAt(GameObject saplingPrefab, Vector3 at)
        {
            if (s_solidMask == 0)
                s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            Plant plant = saplingPrefab.GetComponent<Plant>();
            // A prefab without a Plant component is tested with a 1 m radius.
            float radius = Mathf.Max(0.3f, plant != null ? plant.m_growRadius : 1f);
            foreach (Collider collider in Physics.OverlapSphere(at, radius, s_solidMask))
            {
                if (collider != null && collider.GetComponentInParent<Plant>() == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when any grown form of the plant carries a TreeBase. Rescan uses this to count
        /// saplings that will become trees in the woods.
        /// </summary>
        private static bool GrowsIntoTree(Plant plant)
        {
            if (plant == null || plant.m_grownPrefabs == null)
                return false;
            return plant.m_grownPrefabs.Any(g => g != null && g.GetComponent<TreeBase>() != null);
        }

        /// <summary>
        /// Lifts a flat grid point onto the terrain height at its x and z.
        /// </summary>
        private static Vector3 OnGround(Vec3 spot)
        {
            return new Vector3(spot.X, ZoneSystem.instance.GetGroundHeight(new Vector3(spot.X, 0f, spot.Z)), spot.Z);
        }

        /// <summary>
        /// True when the point lies inside the footprint of a valid construction site whose order
        /// is not done.
        /// </summary>
        private static bool OnASite(Vector3 pos)
        {
            Vec3 spot = CoreVectors.V(pos);
            foreach (ConstructionModule site in ConstructionModule.All)
            {
                if (site == null || !site.IsValid)
                    continue;
                BuildOrderRecord order = site.Order;
                if (order == null || order.State == BuildState.Done)
                    continue;
                Footprint footprint = site.SiteFootprint;
                // The point takes the footprint's own centre height, so only x and z decide.
                if (footprint != null && footprint.Contains(new Vec3(spot.X, footprint.Centre.Y, spot.Z)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the caller's two cache slots on first use, so a scan queries buildings at most
        /// once around the hut and once around all woods. Trees outside the worker's own wood use
        /// the hut ring, trees inside use the woods.
        /// </summary>
        private List<GroundBox> PiecesBy(bool inOwnWood, Vector3 hutPos, float radius, float setting, ref List<GroundBox> roundHut, ref List<GroundBox> roundWoods)
        {
            if (!inOwnWood)
            {
                if (roundHut == null)
                    roundHut = BuildingPieces(hutPos, radius + setting + LongPieceReach);
                return roundHut;
            }
            if (roundWoods == null)
            {
                roundWoods = new List<GroundBox>();
                foreach (Footprint wood in _woods)
                {
                    roundWoods.AddRange(BuildingPieces(
                        new Vector3(wood.Centre.X, wood.Centre.Y, wood.Centre.Z),
                        Mathf.Sqrt(wood.HalfX * wood.HalfX + wood.HalfZ * wood.HalfZ) + 1.5f + LongPieceReach));
                }
            }
            return roundWoods;
        }

        /// <summary>
        /// Returns ground boxes of the pieces around a point that TreeRules counts as buildings,
        /// judged by who placed them, wear and whether they are field markers or area posts.
        /// </summary>
        private static List<GroundBox> BuildingPieces(Vector3 centre, float radius)
        {
            // The shared scratch list is cleared first, so results from an earlier call never leak
            // in.
            s_nearPieces.Clear();
            Piece.GetAllPiecesInRadius(centre, radius, s_nearPieces);
            var boxes = new List<GroundBox>();
            foreach (Piece piece in s_nearPieces)
            {
                if (piece == null)
                    continue;
                if (TreeRules.CountsAsBuilding(
                        piece.IsPlacedByPlayer(),
                        piece.GetComponent<WearNTear>() != null,
                        piece.GetComponent<FieldMarker>() != null || piece.GetComponent<AreaPost>() != null))
                    boxes.Add(Chopper.GroundBoxOf(piece));
            }
            return boxes;
        }

        /// <summary>
        /// A null target is never a leftover; unknown kinds are judged as logs.
        /// </summary>
        private bool IsLeftover(GameObject target)
        {
            return target != null && ChopArea.IsLeftover(KindForLeftover(target), _haveFelled, Vector3.Distance(target.transform.position, _felledSpot));
        }

        private static ChopKind KindForLeftover(GameObject target)
        {
            ChopKind kind = TreeCatalogBuilder.Catalog.KindOf(Utils.GetPrefabName(target));
            return kind != ChopKind.None ? kind : ChopKind.Log;
        }

        /// <summary>
        /// Test hook that runs the same checks FindChopTarget makes for one tree: area, planted
        /// stamp, buildings and fall. It queries buildings around the tree itself.
        /// </summary>
        internal bool WouldFellForTest(GameObject tree)
        {
            if (tree == null || _hut == null)
                return false;
            LookAtWoods(_hut);
            Vector3 pos = tree.transform.position;
            bool inReach = Vector3.Distance(pos, _hut.transform.position) <= WorkRadiusOf(_hut);
            bool inOwnWood;
            if (!Takes(pos, true, false, inReach, out inOwnWood))
                return false;
            if (!PlantedTrees.Fells(PlantedTree.Stamped(tree), inOwnWood))
                return false;
            float keepOff = WoodPick.KeepOff(inOwnWood, ColonyConfig.LeaveTreesNearBuildings.Value);
            if (keepOff > 0f && TreeRules.NearBuilding(Ground(pos), BuildingPieces(pos, keepOff + LongPieceReach), keepOff))
                return false;
            return Chopper.PlanFall(tree, pos - Citizen.transform.position, null, null, inOwnWood, _keptClear, true).HasValue;
        }

        /// <summary>
        /// Test hook that times a dry-run bare-spot search over one wood built from the given shape
        /// and first post.
        /// </summary>
        internal double BareLookMsForTest(Footprint shape, Vec3 firstPost, out int found)
        {
            var spots = new List<PlantSpot>();
            var wood = new AreaInfo { Id = "test", Use = AreaUse.Wood, Shape = shape, FirstPost = firstPost };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            ChooseBareSpots(_hut, Time.time, new[] { wood }, spots, true);
            watch.Stop();
            found = spots.Count;
            return watch.Elapsed.TotalMilliseconds;
        }

        internal bool WoodGrowingForTest => _woodGrowing;

        internal AreaWork AreaWorkForTest => _areaWork;

        internal GameObject TargetForTest => _chopper.Target;

        internal Vector3? FelledSpotForTest => _haveFelled ? _felledSpot : (Vector3?)null;

        internal bool OnLeftoverForTest => IsLeftover(_chopper.Target);

        internal bool EnoughWoodForTest => _enoughWood;

        internal Vector3 PlannedFall => _chopper.Target != null ? _chopper.FallDir : Vector3.zero;

        internal bool ReplantingForTest => _replant == ReplantState.On;

        /// <summary>
        /// Test hook: true if the tree's kind is unticked or it stands within the configured
        /// distance of a building. It does not use the own-wood keep-off.
        /// </summary>
        internal bool LeavesStandingForTest(GameObject tree)
        {
            WorkerModule worker = _hut != null ? _hut.GetComponent<WorkerModule>() : null;
            float setting = ColonyConfig.LeaveTreesNearBuildings.Value;
            Vector3 pos = tree.transform.position;
            if (!TreeChoice.MayFell(Utils.GetPrefabName(tree), worker != null ? worker.Unfelled : new HashSet<string>()))
                return true;
            return TreeRules.NearBuilding(Ground(pos), setting > 0f ? BuildingPieces(pos, setting + LongPieceReach) : null, setting);
        }

        /// <summary>
        /// Returns the nearest collectible, non-piece drop within CollectRadius of the last chop
        /// spot that this worker may take. Drops that are blacklisted or claimed by another worker
        /// are skipped.
        /// </summary>
        private ItemDrop FindDrop(Vector3 hutPos, float radius, double now)
        {
            TreeCatalog catalog = TreeCatalogBuilder.Catalog;
            Vector3 me = Citizen.transform.position;
            // Before any chop, the search centres on the citizen.
            Vector3 around = _haveChopSpot ? _lastChopSpot : me;
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (ItemDrop drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece() || !catalog.IsCollectible(Utils.GetPrefabName(drop.gameObject)))
                    continue;
                Vector3 pos = drop.transform.position;
                if (Vector3.Distance(pos, around) > CollectRadius)
                    continue;
                bool inOwnWood;
                if (!Takes(pos, false, ChopArea.IsLeftover(false, _haveFelled, Vector3.Distance(pos, _felledSpot)), Vector3.Distance(pos, hutPos) <= radius, out inOwnWood))
                    continue;
                if (_blacklist.IsBlocked(IdOf(drop.gameObject), now) || s_claims.IsTakenByOther(IdOf(drop.gameObject), Ground(pos), Citizen.Id, now))
                    continue;
                float distance = Vector3.Distance(me, pos);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = drop;
                }
            }
            return best;
        }

        /// <summary>
        /// Re-claims the target every step, so the claim stays current while chopping. If another
        /// worker holds it, the target is let go.
        /// </summary>
        private void Chop()
        {
            GameObject target = _chopper.Target;
            if (target == null)
                return;
            if (!s_claims.TryClaim(_targetId, Ground(target.transform.position), Citizen.Id, Time.time))
            {
                ClearTarget();
                return;
            }
            // A log that keeps moving is given up on and skipped for 300 seconds.
            if (_chopper.Kind == ChopKind.Log && _logWatch.GaveUpOn(target))
            {
                Log.Info(Citizen.CitizenName + "'s " + _chopper.TargetPrefab + " keeps moving where it lies; skipping it for 5 minutes.");
                _blacklist.Add(IdOf(target), Time.time);
                ClearTarget();
                return;
            }
            // While a log is still moving, swings pause and the log watch restarts its settle wait
            // at the log's spot.
            if (_chopper.Kind == ChopKind.Log && _logWatch.PausesSwing(target))
            {
                _logWatch.AfterBreak(target.transform.position, _chopper.TargetPrefab + string.Format(" (moving, {0:0.00} m/s)", _logWatch.LastSeenSpeed));
                return;
            }
            switch (_chopper.Step())
            {
                case ChopStep.Unreachable:
                    Log.Info(Citizen.CitizenName + " can't reach " + _chopper.TargetPrefab + "; skipping it for 5 minutes (" + _chopper.UnreachableWhy + ").");
                    _blacklist.Add(IdOf(target), Time.time);
                    ClearTarget();
                    return;
                case ChopStep.CantDamage:
                    Log.Info(Citizen.CitizenName + " can't damage " + _chopper.TargetPrefab + "; skipping it for 5 minutes.");
                    _blacklist.Add(IdOf(target), Time.time);
                    ClearTarget();
                    return;
            }
        }

        private static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        /// <summary>
        /// The Chopper is told first; its Kind, TargetPos and TargetPrefab are then read as the
        /// broken target's, before ClearTarget at the end resets them.
        /// </summary>
        private void OnTargetBroken()
        {
            _chopper.OnTargetBroken();
            ChopKind kind = _chopper.Kind;
            Vector3 pos = _chopper.TargetPos;
            string prefab = _chopper.TargetPrefab;

            if (kind == ChopKind.Tree)
                _logWatch.AfterFelling(pos, _chopper.FallDir, prefab);
            else if (kind == ChopKind.Log)
                _logWatch.AfterBreak(pos, prefab);

            // Breaking a leftover log or stump keeps the felled area fresh, so the rest of that
            // tree still ranks first.
            if (kind != ChopKind.Tree && ChopArea.IsLeftover(kind == ChopKind.None ? ChopKind.Log : kind, _haveFelled, Vector3.Distance(pos, _felledSpot)))
                _felledAt = Time.time;

            if (kind == ChopKind.Tree)
            {
                // The claim lies 8 m along the fall, where the trunk lands, and covers a radius of
                // FelledAreaRadius.
                s_claims.ClaimArea(Citizen.Id, Ground(pos + _chopper.FallDir * 8f), FelledAreaRadius, Time.time);
                _felledSpot = pos;
                _felledOnce = true;
                _felledAt = Time.time;
                Deeds.Count(Citizen.ColonyId, "felled", 1);
                Citizen.CountDeed("felled", 1);
            }

            _lastChopSpot = pos;
            _haveChopSpot = true;

            // A sapling is placed where a stump broke, or where a tree without a stump fell, since
            // for other trees the stump still stands there.
            if (_replant == ReplantState.On
                && (kind == ChopKind.Stump || kind == ChopKind.Tree && !TreeCatalogBuilder.Catalog.HasStump(prefab)))
            {
                TreeCatalog catalog = TreeCatalogBuilder.Catalog;
                ReplantInfo own;
                bool known = kind == ChopKind.Stump
                    ? catalog.TryGetReplantForStump(prefab, out own)
                    : catalog.TryGetReplantForTree(prefab, out own);
                string ownSeed = known ? own.Seed : "";
                ColonyBuilding hut = _hut;
                // The felled tree's own seed counts as available even when none is carried or
                // stored, since RestockSeeds fetches seeds for the spot later.
                SaplingInfo sapling = ReplantChoice.Next(
                    ReplantList.For(hut).Where(l => l.Ticked).Select(l => l.Sapling).ToList(),
                    ReplantList.BiomeAt(pos),
                    seed => seed == ownSeed
                        || Citizen.Carry.Count(seed) > 0
                        || hut != null && hut.Storage != null && hut.Storage.HasItem(seed),
                    ref _plantTurn);
                if (sapling != null)
                    _plantSpots.Add(new PlantSpot(pos, new ReplantInfo(sapling.Sapling, sapling.Seed), false));
            }

            // Clears the target and drops the scan cache. The next tick rescans at once to find
            // the new logs and stumps.
            ClearTarget();
            WorldScan.Invalidate();
            _lastBreakTime = Time.time;
            _rescanTimer = 0f;
        }

        /// <summary>
        /// Walks to the drop and, once beside it and owning its network object, moves the whole
        /// stack into the carry and destroys the drop.
        /// </summary>
        private void Collect()
        {
            if (_drop == null)
                return;
            Vector3 pos = _drop.transform.position;
            // The claim is refreshed every step; its result is not checked here because Rescan
            // already claimed the drop.
            s_claims.TryClaim(_dropId, Ground(pos), Citizen.Id, Time.time);
            // A drop that stays out of reach is blacklisted and forgotten.
            if (!Ai.GoTo(pos, 1.2f, false))
            {
                if (_collectStuck.Update(Vector3.Distance(Citizen.transform.position, pos), Time.time))
                {
                    _blacklist.Add(IdOf(_drop.gameObject), Time.time);
                    ForgetDrop();
                    _collectStuck.Reset();
                }
                return;
            }
            _collectStuck.Reset();

            ZNetView view = _drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                ForgetDrop();
                return;
            }
            // Only the owner may take the drop, so ownership is requested and the pickup is
            // retried on a later tick.
            if (!view.IsOwner())
            {
                _drop.RequestOwn();
                return;
            }

            // Reloads the drop's item data before reading the stack size.
            _drop.Load();
            if (ChopArea.IsLeftover(false, _haveFelled, Vector3.Distance(pos, _felledSpot)))
                _felledAt = Time.time;
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();
            _rescanTimer = 0f;
        }

        /// <summary>
        /// Plants at the first pending spot whose seed is carried. Spots without a carried seed
        /// wait for RestockSeeds.
        /// </summary>
        private void Plant()
        {
            PlantSpot spot = _plantSpots.FirstOrDefault(p => Citizen.Carry.Count(p.Replant.Seed) > 0);
            if (spot == null)
                return;
            if (!Ai.GoTo(spot.Position, 1.5f, false))
            {
                if (_plantStuck.Update(Vector3.Distance(Citizen.transform.position, spot.Position), Time.time))
                {
                    _plantSpots.Remove(spot);
                    _skippedSpots.Add(CoreVectors.V(spot.Position), Time.time);
                    _plantStuck.Reset();
                }
                return;
            }
            _plantStuck.Reset();
            // The spot is removed before the last checks, so a spot that fails them is dropped
            // rather than retried.
            _plantSpots.Remove(spot);

            bool inOwnWood;
            if (_hut == null || !Takes(spot.Position, true, false, Vector3.Distance(spot.Position, _hut.transform.position) <= WorkRadiusOf(_hut), out inOwnWood))
            {
                Log.Info(string.Format("{0} leaves the spot at ({1:0}, {2:0}) unplanted: it isn't theirs to work now.",
                    Citizen.CitizenName, spot.Position.x, spot.Position.z));
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(spot.Replant.Sapling);
            if (prefab == null || !HasRoomToGrow(prefab, spot.Position))
            {
                Log.Info(Citizen.CitizenName + " skipped replanting " + spot.Replant.Sapling + ": no room to grow.");
                _skippedSpots.Add(CoreVectors.V(spot.Position), Time.time);
                return;
            }

            UnityEngine.Object.Instantiate(prefab, spot.Position, ModRandom.Turn("cosmetic", Citizen.CitizenName));
            Log.Info(string.Format("{0} planted {1} at ({2:0}, {3:0})", Citizen.CitizenName, spot.Replant.Sapling, spot.Position.x, spot.Position.z)
                + (spot.Bare ? " on its wood's bare ground" : ""));
            Citizen.Carry.Remove(spot.Replant.Seed, 1);
            Citizen.SaveCarry();
            WorldScan.InvalidatePlants();
            // After planting on bare ground, the next tick rescans so another bare spot can be
            // chosen.
            if (spot.Bare)
                _rescanTimer = 0f;
        }

        /// <summary>
        /// Any tree, plant or tree-type destructible within the sapling's grow radius (1 m without
        /// a Plant) leaves no room. All layers are tested.
        /// </summary>
        private static bool HasRoomToGrow(GameObject saplingPrefab, Vector3 position)
        {
            Plant plant = saplingPrefab.GetComponent<Plant>();
            float radius = plant != null ? plant.m_growRadius : 1f;
            foreach (Collider collider in Physics.OverlapSphere(position, radius))
            {
                if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<Plant>() != null)
                    return false;
                Destructible destructible = collider.GetComponentInParent<Destructible>();
                if (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when the citizen is at the chest or can reach it from where they stand. The
        /// reach-from-here note is logged once until reaching fails again.
        /// </summary>
        private bool ReachHut(ColonyBuilding hut)
        {
            Vector3 hutPos = hut.transform.position;
            ReachResult reach = Ai.Reach(hutPos, ReachKind.Chest, _depositClock, "the hut's chest", "reach into it");
            if (reach == ReachResult.There)
                return true;
            if (reach == ReachResult.FromHere)
            {
                if (!_toldFromHere)
                    Log.Info(string.Format("{0} can't get closer to the hut and reaches it from {1:0.0} m away",
                        Citizen.CitizenName, Utils.DistanceXZ(Citizen.transform.position, hutPos)));
                _toldFromHere = true;
                return true;
            }
            _toldFromHere = false;
            if (_depositClock.Stuck.IsStuck)
                Citizen.Status = "$vc_status_cant_reach_hut";
            return false;
        }

        /// <summary>
        /// Deposits at most once per retry period. Seeds reserved for pending spots stay in the
        /// carry, and the missing ones are then fetched from the chest.
        /// </summary>
        private void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();
            _depositTimer -= dt;
            if (_depositTimer > 0f)
                return;
            _depositTimer = retrySeconds;

            Dictionary<string, int> reserved = SeedPlan.Reserved(Citizen.Carry, SpotSeeds());
            StorageModule.DepositResult result = hut.Storage.TryDeposit(Citizen.Carry, reserved, null);
            // A busy chest is tried again after the retry period, with the full-chest state
            // unchanged.
            if (result == StorageModule.DepositResult.Busy)
                return;
            // A full chest only counts as full when no other chest was chosen for the full-chest
            // run.
            _storageFull = result == StorageModule.DepositResult.StorageFull && !_fullChest.Choose(Citizen, hut, reserved);
            RestockSeeds(hut);
            Citizen.SaveCarry();
            // After a successful deposit the timer is cleared, so the next tick may deposit again
            // without waiting.
            if (!_storageFull)
                _depositTimer = 0f;
        }

        /// <summary>
        /// Takes missing seeds one at a time from the hut's chest. Each seed that could not be had
        /// drops one spot using it, newest first, and bare ones among them are marked skipped.
        /// </summary>
        private void RestockSeeds(ColonyBuilding hut)
        {
            foreach (KeyValuePair<string, int> missing in SeedPlan.Missing(Citizen.Carry, SpotSeeds()))
            {
                int taken = 0;
                while (taken < missing.Value && hut.Storage.TryTakeItem(missing.Key, Citizen.Carry, true, false, false))
                    taken++;

                int shortBy = missing.Value - taken;
                for (int i = _plantSpots.Count - 1; i >= 0 && shortBy > 0; i--)
                {
                    if (_plantSpots[i].Replant.Seed != missing.Key)
                        continue;
                    if (_plantSpots[i].Bare)
                        _skippedSpots.Add(CoreVectors.V(_plantSpots[i].Position), Time.time);
                    Log.Info(string.Format("{0} forgets the spot at ({1:0}, {2:0}): no {3} carried or in the hut's chest",
                        Citizen.CitizenName, _plantSpots[i].Position.x, _plantSpots[i].Position.z, missing.Key));
                    _plantSpots.RemoveAt(i);
                    shortBy--;
                }
            }
        }

        /// <summary>
        /// One entry per pending spot, so two spots with the same seed reserve two seeds.
        /// </summary>
        private IEnumerable<string> SpotSeeds()
        {
            return _plantSpots.Select(p => p.Replant.Seed);
        }

        /// <summary>
        /// Public so others can use the same radius, which grows with the hut's work level (1
        /// without a hut).
        /// </summary>
        public static float WorkRadiusOf(ColonyBuilding hut)
        {
            return HutLevels.WorkRadius(ColonyConfig.WorkRadius.Value, ColonyConfig.RadiusPerLevel.Value, hut != null ? hut.WorkLevel : 1);
        }

        /// <summary>
        /// Takes the axe out of the hands and unequips every owned axe, then forgets it, so the
        /// next start looks for one again.
        /// </summary>
        public override void Stop()
        {
            SwingLog.EndSwing(Citizen);
            Humanoid body = Citizen != null ? Citizen.Body : null;
            if (body != null)
            {
                ItemDrop.ItemData weapon = body.GetCurrentWeapon();
                if (weapon != null && GearItems.KindOf(weapon) == GearKind.Axe)
                    body.UnequipItem(weapon, false);
                foreach (ItemDrop.ItemData axe in Citizen.Gear.Owned(GearKind.Axe))
                    body.UnequipItem(axe, false);
            }
            _axe = null;
        }

        /// <summary>
        /// Returns true while the citizen is still unloading before night. Having a hut, chest
        /// space and something beyond reserved seeds to deliver is required.
        /// </summary>
        public override bool FinishingBeforeNight(float dt)
        {
            ColonyBuilding hut = _hut;
            if (_fullChest.Tick(Citizen, Ai, hut, SeedPlan.Reserved(Citizen.Carry, SpotSeeds()), "$vc_status_delivering_full"))
                return true;
            if (hut == null || hut.Storage == null || _storageFull)
                return false;
            // Reserved seeds are not worth a trip, so only the surplus counts.
            if (Citizen.Carry.Total - SeedPlan.Total(SeedPlan.Reserved(Citizen.Carry, SpotSeeds())) <= 0)
                return false;
            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut))
                Deliver(hut, dt, DepositRetrySeconds);
            return true;
        }

        /// <summary>
        /// A broken axe, or one no longer in the inventory, is dropped and forces an immediate
        /// check. Otherwise gear is checked every AxeCheckSeconds.
        /// </summary>
        private void EnsureAxeEquipped(ColonyBuilding hut, float dt)
        {
            Humanoid body = Citizen.Body;
            if (_axe != null && (GearItems.IsBroken(_axe) || !body.GetInventory().GetAllItems().Contains(_axe)))
            {
                _axe = null;
                _axeCheck = 0f;
            }
            _axeCheck -= dt;
            if (_axeCheck <= 0f)
            {
                _axeCheck = AxeCheckSeconds;
                CheckAxe(hut);
            }
            if (_axe == null)
                return;
            // Holding an axe resets who was told about the lack of one.
            _toldNoAxe.Clear();
            // The axe is equipped only when the hands are free, so other poses are not
            // interrupted.
            if (body.GetCurrentWeapon() != _axe && !SettlerPose.HandsBusy(body))
                body.EquipItem(_axe, false);
        }

        /// <summary>
        /// Picks the axe to hold. A mendable broken axe sends the citizen to repair, and otherwise
        /// an axe up to the hut level's tier cap is taken. A held axe may be swapped for a better
        /// one on a level-up or when the last scan found trees needing a better axe.
        /// </summary>
        private void CheckAxe(ColonyBuilding hut)
        {
            SettlerGear gear = Citizen.Gear;
            int level = hut != null ? hut.WorkLevel : 1;
            int tierCap = HutLevels.ToolTierCap(ToolKind.Axe, level);
            // A level-up counts only after a first check has recorded a level, so the first call
            // never counts one.
            bool levelledUp = _axeLevel > 0 && level > _axeLevel;
            _axeLevel = level;

            ItemDrop.ItemData axe = gear.Held(GearKind.Axe);
            bool putAway;
            if (axe == null)
            {
                // Repair comes before taking another axe, and the job waits without one meanwhile.
                if (gear.BrokenMendable(GearKind.Axe) != null)
                {
                    Ai.RepairSoon();
                    _axe = null;
                    return;
                }
                ItemDrop.ItemData broken = gear.Owned(GearKind.Axe).FirstOrDefault(GearItems.IsBroken);
                // The broken axe is returned to storage only when a working one replaced it.
                axe = gear.Take(GearKind.Axe, 0, tierCap, hut, out putAway);
                if (axe != null && broken != null)
                    gear.PutBack(broken, hut, out putAway, false);
            }
            else if (GearRules.MayLookForBetter(false, false, levelledUp, _treesLeft == TreesLeft.NeedsAxe))
            {
                ItemDrop.ItemData better = gear.TakeBetter(axe, tierCap, hut, out putAway);
                if (better != null)
                {
                    gear.PutBack(axe, hut, out putAway, false);
                    axe = better;
                }
            }
            _axe = axe;
        }

        /// <summary>
        /// A mendable broken axe gets its own waiting status. Otherwise the citizen waits by the
        /// hut and nearby players are told, at most once a second.
        /// </summary>
        private void SayNeedsAxe(ColonyBuilding hut)
        {
            ItemDrop.ItemData mendable = Citizen.Gear.BrokenMendableNow(GearKind.Axe);
            if (mendable != null)
            {
                Citizen.Status = Citizen.Gear.StopStatus(GearKind.Axe, mendable);
                WaitNear(hut.transform.position, 4f);
                return;
            }
            Citizen.Status = NeedsAxe;
            WaitNear(hut.transform.position, 4f);
            // The 1 s gap only spaces the calls; _toldNoAxe decides who is told again.
            if (Time.time < _nextAxeTell)
                return;
            _nextAxeTell = Time.time + 1f;
            NearTells.ToPlayersNear(Citizen.transform.position, TellPlayerRange, _toldNoAxe, "$vc_tool_axe",
                MessageHud.MessageType.TopLeft, "vc_tip_needs",
                TellWords.Format("$vc_builder_needs_msg", new[] { Citizen.CitizenName, "$vc_tool_axe" }));
        }

        /// <summary>
        /// Called by the Chopper on each hit; wear only applies when the weapon in hand is the
        /// chosen axe.
        /// </summary>
        private void OnChopHit()
        {
            Citizen.Practise(WorkSkill.Woodcutting);
            ItemDrop.ItemData weapon = Citizen.Body != null ? Citizen.Body.GetCurrentWeapon() : null;
            if (weapon != null && weapon == _axe)
                Citizen.Gear.Wear(weapon, 1f);
        }

        /// <summary>
        /// Passes a null tier when no axe is held.
        /// </summary>
        private int AxeTier()
        {
            return LumberjackBrain.AxeTier(_axe?.m_shared.m_toolTier, null);
        }

        /// <summary>
        /// Releases this worker's claim on the old target before claiming the new one. If another
        /// worker holds the new one, the Chopper gets no target.
        /// </summary>
        private void SetTarget(GameObject target, Vector3 fallDir)
        {
            if (!string.IsNullOrEmpty(_targetId))
                s_claims.Release(_targetId, Citizen.Id);
            _targetId = target != null ? IdOf(target) : "";
            if (target != null && !s_claims.TryClaim(_targetId, Ground(target.transform.position), Citizen.Id, Time.time))
            {
                target = null;
                _targetId = "";
            }
            _chopper.SetTarget(target, fallDir);
        }

        private void ClearTarget()
        {
            SetTarget(null, Vector3.zero);
        }

        /// <summary>
        /// Releases the drop's claim and clears both fields together, so _drop and _dropId never
        /// point at different drops.
        /// </summary>
        private void ForgetDrop()
        {
            if (!string.IsNullOrEmpty(_dropId))
                s_claims.Release(_dropId, Citizen.Id);
            _drop = null;
            _dropId = null;
        }

        /// <summary>
        /// Uses the network object id when it is valid, so all workers agree on claims and
        /// blacklists. Otherwise the local instance id, and an empty string for null.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
                return view.GetZDO().m_uid.ToString();
            return go != null ? go.GetInstanceID().ToString() : "";
        }

        /// <summary>
        /// Bare marks a spot chosen on a wood's open ground, as opposed to one left by a felled
        /// tree or stump; only bare spots are skipped or dropped for lack of seeds.
        /// </summary>
        private sealed class PlantSpot
        {
            public PlantSpot(Vector3 position, ReplantInfo replant, bool bare = false)
            {
                Position = position;
                Replant = replant;
                Bare = bare;
            }

            public Vector3 Position { get; }

            public ReplantInfo Replant { get; }

            public bool Bare { get; }
        }

        /// <summary>
        /// One chop candidate. InOwnWood is kept from the first pass for the keep-off and fall
        /// checks.
        /// </summary>
        private struct Candidate
        {
            public float Score;
            public GameObject Thing;
            public bool InOwnWood;
        }
    }
}
