/*
 * Runs one colony farmer through ticks. Tick lets a full-chest run take over first, then clears
 * destroyed targets, calls Rescan whenever _rescanTimer runs out, and hands a FarmerSituation to
 * FarmerBrain.Decide, which picks one action to carry out. Rescan rebuilds the cached plot list
 * from the Farm's fields when it has gone stale, then sets _ripe, _plantPlot, _cultivatePlot,
 * _plantable and _seedToPlant. Harvest, Gather, Plant and Cultivate read those fields, clear what
 * they use up and shorten _rescanTimer so the field is looked at again soon. The static claim
 * board is shared by every farmer, so two farmers do not chase the same crop or drop.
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
using VikingColonies.Gui;

namespace VikingColonies.Jobs
{
    // The farmer tills the plots of the Farm's fields, plants seeds taken from
    // its storage, harvests ripe crops and carries the harvest back.
    public class FarmerJob : Job
    {
        /// <summary>
        /// Rescan delay while there is work; a rescan that finds nothing to do waits
        /// IdleRescanSeconds instead.
        /// </summary>
        private const float RescanSeconds = 3f;
        private const float IdleRescanSeconds = 8f;
        /// <summary>
        /// GoTo stopping distances: HutReach for the Farm's centre, WorkReach for plots and crops.
        /// </summary>
        private const float HutReach = 2.5f;
        private const float WorkReach = 1.4f;
        /// <summary>
        /// Pauses Deliver waits between deposit attempts, the longer one while the storage is full.
        /// </summary>
        private const float DepositRetrySeconds = 2f;
        private const float StorageFullRetrySeconds = 10f;
        /// <summary>
        /// Base length of one work beat; Worked divides it by the farming skill speed.
        /// </summary>
        private const float WorkSeconds = 1.5f;
        /// <summary>
        /// Short rescan delay used after the field changes or while a harvest drop is expected.
        /// </summary>
        private const float DropRescanSeconds = 0.5f;
        /// <summary>
        /// Radius PlotIndex uses to match a world position to a plot.
        /// </summary>
        private const float PlotRadius = 0.4f;
        /// <summary>
        /// How long a plant must stay unhealthy before its plot is left alone for BadPlotSeconds.
        /// </summary>
        private const float SickSeconds = 90f;
        private const float BadPlotSeconds = 30f * 60f;
        /// <summary>
        /// Used when the farmer got stuck walking to a plot or could not cultivate it.
        /// </summary>
        private const float FailedPlotSeconds = 10f * 60f;
        /// <summary>
        /// The cached plot list is rebuilt at least this often, even when nothing about the fields
        /// changed.
        /// </summary>
        private const float PlotsRefreshSeconds = 60f;
        /// <summary>
        /// Item name BuilderTools.InColony is asked about to fill _hasCultivator.
        /// </summary>
        public const string CultivatorItem = "Cultivator";

        /// <summary>
        /// One board for all FarmerJob instances; ids are claimed together with their ground
        /// position so other farmers skip them.
        /// </summary>
        private static readonly ClaimBoard s_claims = new ClaimBoard();
        /// <summary>
        /// Reads Pickable's private m_nview so Harvest can send the pick RPC through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickableView =
            AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

        private readonly ColonyBuilding _hut;
        /// <summary>
        /// Each list blocks ids for the span given to its constructor: _blacklist for drops he got
        /// stuck reaching, _picked for crops he just harvested, _unreachable for crops he got stuck
        /// reaching.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(300);
        private readonly TargetBlacklist _picked = new TargetBlacklist(30);
        private readonly TargetBlacklist _unreachable = new TargetBlacklist(60);
        /// <summary>
        /// Both are keyed by Key(plot): the time until which the plot is skipped, and the time a
        /// plant there was first seen unhealthy.
        /// </summary>
        private readonly Dictionary<string, float> _badPlotUntil = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _sickSince = new Dictionary<string, float>();
        // How often planting on each plot has failed in a row.
        private readonly Dictionary<string, int> _plantFailures = new Dictionary<string, int>();
        // The drops already lying near a crop before it was picked.
        private readonly HashSet<string> _dropsBefore = new HashSet<string>();
        /// <summary>
        /// One detector for walking to plots, crops and drops, the other for the walk to the Farm.
        /// </summary>
        private readonly StuckDetector _walkStuck = new StuckDetector(0.5f, 10f);
        private readonly StuckDetector _depositStuck = new StuckDetector(0.5f, 10f);
        /// <summary>
        /// When its Tick returns true it has taken over this tick and the farmer does nothing else.
        /// </summary>
        private readonly FullChestRun _fullChest = new FullChestRun();

        /// <summary>
        /// _plots, _plotIndex and _plotCrops are built from the same rules in the same order, so
        /// index i means the same plot in all three; _plotCrops holds a crop piece name, or "" when
        /// the field pins no crop.
        /// </summary>
        private List<Vector3> _plots = new List<Vector3>();
        private PlotIndex _plotIndex = new PlotIndex(new List<Vec3>(), PlotRadius);
        private List<string> _plotCrops = new List<string>();
        /// <summary>
        /// Cache keys for the plot list; the starting -1 level and negative-infinity time force a
        /// rebuild on the first rescan.
        /// </summary>
        private string _plotsSignature = "";
        private int _plotsLevel = -1;
        /// <summary>
        /// Farthest plot from the Farm in XZ plus 2; pickables and plants beyond it are not looked
        /// at.
        /// </summary>
        private float _reach;
        private float _plotsAt = float.NegativeInfinity;

        // Why the Farm has no plots.
        private PlotTally _tally = new PlotTally();
        /// <summary>
        /// Last reason logged for fields without free ground, so the same reason is not logged on
        /// every rebuild.
        /// </summary>
        private string _noGroundSaid = "";

        // Whether any free plot is already tilled.
        private bool _emptyCultivated;
        /// <summary>
        /// Indices into _plots of the nearest plantable and nearest untilled plot, or -1 when none;
        /// _plantable lists every plot that could take seeds now and sizes the seed batch.
        /// </summary>
        private int _plantPlot = -1;
        private int _cultivatePlot = -1;
        private readonly List<int> _plantable = new List<int>();
        /// <summary>
        /// Nearest ripe crop found by the last rescan.
        /// </summary>
        private Pickable _ripe;
        /// <summary>
        /// Set by Rescan when a plantable plot exists; Plant clears it when no crop has the seeds.
        /// </summary>
        private bool _seedToPlant;

        /// <summary>
        /// Seeds taken from storage per seed item, cleared after a full delivery.
        /// </summary>
        private readonly Dictionary<string, int> _seedsInHand = new Dictionary<string, int>();
        /// <summary>
        /// Storage snapshot valid only inside Rescan's plot loop, so Stock does not read the
        /// storage once per plot.
        /// </summary>
        private Dictionary<string, int> _rescanStock;
        /// <summary>
        /// Crop chosen for the current planting; _turn is the rotation state CropChoice.Next keeps
        /// between calls.
        /// </summary>
        private CropInfo _crop;
        private int _turn;
        /// <summary>
        /// The harvest drop being collected and the id claimed for it.
        /// </summary>
        private ItemDrop _drop;
        private string _dropId = "";
        /// <summary>
        /// Where, when and what was last harvested; the negative-infinity time keeps the 5 and 20
        /// second windows after a pick closed at start.
        /// </summary>
        private Vector3 _pickedAt;
        private float _pickedTime = float.NegativeInfinity;
        private string _pickedItem = "";
        /// <summary>
        /// True from a pick until FindDrop settles on a new drop.
        /// </summary>
        private bool _awaitingDrop;
        /// <summary>
        /// Time built up toward the current work beat; reset when the action changes.
        /// </summary>
        private float _workTimer;

        internal int SeedFetches { get; private set; }
        internal int Planted { get; private set; }

        /// <summary>
        /// Counts down in Tick; setting it to 0 makes the next tick rescan.
        /// </summary>
        private float _rescanTimer;
        private float _depositTimer;
        /// <summary>
        /// Set by Deliver when nothing would take the load, cleared as soon as the farmer carries
        /// nothing.
        /// </summary>
        private bool _storageFull;
        private bool _hasCultivator;
        /// <summary>
        /// Nullable so the first decision is logged as coming from "start".
        /// </summary>
        private FarmerAction? _lastAction;

        public FarmerJob(Citizens.Citizen citizen, AI.CitizenAI ai, ColonyBuilding hut)
            : base(citizen, ai) { _hut = hut; }

        // The plots a farmer works: the ground each of the Farm's own fields would fill,
        // less what is built on it or sitting in its way, each keeping the crop its
        // field was marked for.
        public static List<PlotRule> RulesOf(ColonyBuilding farm) { return RulesOf(farm, out PlotTally tally); }

        /// <summary>
        /// Every plot of every field is counted, and a rejected plot is counted under the first
        /// reason that rejects it, checked in the order water, slope, building, blocked. With water
        /// at 30, a plot at y 30.2 counts as Water; with a marker at y 50, a plot at y 53.5 counts
        /// as Slope.
        /// </summary>
        public static List<PlotRule> RulesOf(ColonyBuilding farm, out PlotTally tally)
        {
            tally = new PlotTally();
            var plots = new List<PlotRule>();
            // No Farm gives an empty list and an all-zero tally.
            if (farm == null) { return plots; }

            var cultivated = farm.GetComponent<FieldsModule>();
            if (cultivated != null)
            {
                float water = ZoneSystem.instance.m_waterLevel;
                foreach (var marker in cultivated.Fields())
                {
                    tally.Fields++;
                    float level = marker.transform.position.y;
                    foreach (Vector3 at in marker.PlotPositions())
                    {
                        tally.Plots++;
                        // Ground under water cannot be tilled by anybody.
                        if (at.y < water + 0.3f) { tally.Water++; continue; }
                        // A plot far above or below its field marker is on a slope
                        // the field does not cover.
                        if (Mathf.Abs(at.y - level) > 3f) { tally.Slope++; continue; }
                        // The plot is left out when any construction site qualifies by
                        // FieldPlots.LeftOut, judged from whether its footprint grown by 1 holds
                        // the plot, whether its room holds it, whether the site is this Farm and
                        // whether its order keeps the site busy.
                        Vec3 spot = CoreVectors.V(at);
                        if (ConstructionModule.All.Any(s => s != null && s.SiteFootprint != null
                            && FieldPlots.LeftOut(s.SiteFootprint.Grow(1f).Contains(spot),
                                s.RoomFootprint != null && s.RoomFootprint.Contains(spot),
                                s.Building == farm, s.Order != null &&
                                FieldPlots.SiteBusy(s.Order.Kind, s.Order.State == BuildState.Done))))
                        { tally.Building++; continue; }
                        if (Blocked(at)) { tally.Blocked++; continue; }
                        plots.Add(new PlotRule { At = CoreVectors.V(at), Crop = marker.Crop, FieldId = marker.Id });
                    }
                }
            }

            return FieldPlots.Merge(new List<PlotRule>(), plots);
        }

        /// <summary>
        /// Joins each field's id and signature with ";", or "" without a FieldsModule; Rescan
        /// compares it with _plotsSignature to notice edited fields.
        /// </summary>
        private static string FieldsSignature(ColonyBuilding farm)
        {
            var cultivated = farm != null ? farm.GetComponent<FieldsModule>() : null;
            return cultivated == null ? "" : string.Join(";", cultivated.Fields()
                .Select(m => m.Id + "=" + m.Signature));
        }

        /// <summary>
        /// Null for an empty name or one that matches no crop piece, which callers treat as a plot
        /// with no pinned crop.
        /// </summary>
        private static CropInfo RuleCrop(string rule)
        {
            return string.IsNullOrEmpty(rule)
                ? null
                : CropList.Crops.FirstOrDefault(c => c.Piece == rule);
        }

        /// <summary>
        /// Rounds x and z to one decimal and ignores height, so (12.34, 5, 7.06) gives "12.3,7.1"
        /// and points that round alike share one entry.
        /// </summary>
        private static string Key(Vector3 plot) { return plot.x.ToString("0.0") + "," + plot.z.ToString("0.0"); }
        /// <summary>
        /// Entries are never removed here; once their time passes they simply read as not bad.
        /// </summary>
        private bool IsBad(Vector3 plot) { return _badPlotUntil.TryGetValue(Key(plot), out float until) && Time.time < until; }
        /// <summary>
        /// Overwrites any earlier time for the plot; the logged minutes are rounded to whole
        /// numbers.
        /// </summary>
        private void MarkBad(Vector3 plot, float seconds, string why)
        {
            _badPlotUntil[Key(plot)] = Time.time + seconds;
            Log.Info(Citizen.CitizenName + " leaves the plot at (" + plot.x.ToString("0.0") + ", " + plot.z.ToString("0.0") + ") for " + (seconds / 60f).ToString("0") + " minutes: " + why);
        }

        /// <summary>
        /// A crop with Biomes 0 grows anywhere, and without a WorldGenerator every crop is allowed;
        /// otherwise the biome at the plot must be in the crop's bit mask.
        /// </summary>
        private static bool GrowsAt(CropInfo crop, Vector3 plot)
        {
            return crop.Biomes == 0 || WorldGenerator.instance == null
                || (crop.Biomes & (int)WorldGenerator.instance.GetBiome(plot)) != 0;
        }

        // Whether the crop has room to grow at the spot: anything but another plant
        // within its grow radius takes the room.
        private static int s_growSpaceMask;

        /// <summary>
        /// The layer mask is built on first use and kept. The check radius is at least 0.3 even for
        /// crops with a smaller GrowRadius; any collider not belonging to a Plant means no room.
        /// </summary>
        private static bool HasRoom(CropInfo crop, Vector3 at)
        {
            if (s_growSpaceMask == 0)
            {
                s_growSpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            float radius = Mathf.Max(0.3f, crop.GrowRadius);
            foreach (Collider hit in Physics.OverlapSphere(at, radius, s_growSpaceMask))
            {
                if (hit != null && hit.GetComponentInParent<Plant>() == null) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Tests a 0.45 sphere centred half a unit above the plot. Triggers, plants, pickables,
        /// characters, item drops and terrain are passed over; pieces, trees, destructibles and
        /// static_solid colliders block; colliders matching none of these do not block.
        /// </summary>
        private static bool Blocked(Vector3 at)
        {
            foreach (Collider hit in Physics.OverlapSphere(at + Vector3.up * 0.5f, 0.45f))
            {
                if (hit == null || hit.isTrigger) { continue; }
                if (hit.GetComponentInParent<Plant>() != null || hit.GetComponentInParent<Pickable>() != null
                    || hit.GetComponentInParent<Character>() != null
                    || hit.GetComponentInParent<ItemDrop>() != null || hit.GetComponentInParent<Heightmap>() != null) { continue; }
                if (hit.GetComponentInParent<Piece>() != null || hit.GetComponentInParent<TreeBase>() != null
                    || hit.GetComponentInParent<Destructible>() != null
                    || hit.gameObject.layer == LayerMask.NameToLayer("static_solid"))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Tick(float dt)
        {
            var hut = _hut;
            // With nothing carried there is nothing to deliver, so an old full-storage flag no
            // longer applies.
            if (Citizen.Carry.Total == 0) { _storageFull = false; }
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full")) { return; }
            // A destroyed Unity object equals null under Unity's ==, while the plain reference is
            // still set; the object cast finds such stale references, and ForgetDrop also releases
            // the drop's claim.
            if ((object)_ripe != null && _ripe == null) { _ripe = null; }
            if ((object)_drop != null && _drop == null) { ForgetDrop(); }
            _rescanTimer -= dt;
            if (_rescanTimer <= 0f) { Rescan(hut); }

            var action = FarmerBrain.Decide(new FarmerSituation
            {
                HasHut = hut != null && hut.Storage != null,
                HasField = _plots.Count > 0,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                SeedsInHand = SeedsHeld(),
                CarryCapacity = ColonyConfig.FarmerCarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null || (_awaitingDrop && Time.time - _pickedTime < 5f),
                RipeCrop = _ripe != null,
                PlantablePlot = _plantPlot >= 0 || _emptyCultivated,
                SeedToPlant = _seedToPlant,
                UncultivatedPlot = _cultivatePlot >= 0,
                HasCultivator = _hasCultivator,
            });

            // Resetting the work timer stops a beat begun for one action from finishing another.
            if (action != _lastAction)
            {
                Log.Info(Citizen.CitizenName + ": " + (_lastAction.HasValue ? _lastAction.ToString() : "start") + " -> " + action + " (carrying " + Citizen.Carry.Total + ")");
                _lastAction = action;
                _workTimer = 0f;
            }

            switch (action)
            {
                case FarmerAction.Unemployed:
                    Citizen.Status = "$vc_status_unemployed";
                    Ai.Idle();
                    break;
                case FarmerAction.Rest:
                    Citizen.Status = "$vc_status_resting";
                    if (Ai.GoTo(hut.transform.position, 4f)) { Ai.Idle(); }
                    break;
                case FarmerAction.Deposit:
                    Citizen.Status = "$vc_status_delivering";
                    if (ReachHut(hut)) { Deliver(hut, dt, DepositRetrySeconds); }
                    break;
                case FarmerAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    if (ReachHut(hut))
                    {
                        // Try again every few seconds rather than every tick.
                        Deliver(hut, dt, StorageFullRetrySeconds);
                    }
                    break;
                case FarmerAction.Gather:
                    Citizen.Status = "$vc_status_harvesting";
                    Gather();
                    break;
                case FarmerAction.Harvest:
                    Citizen.Status = "$vc_status_harvesting";
                    Harvest(dt);
                    break;
                case FarmerAction.Plant:
                    Citizen.Status = "$vc_status_planting";
                    Plant(hut, dt);
                    break;
                case FarmerAction.Cultivate:
                    Citizen.Status = "$vc_status_cultivating";
                    Cultivate(dt);
                    break;
                case FarmerAction.WaitNeedsCultivator:
                    Citizen.Status = "$vc_status_needs_cultivator_farm";
                    if (Ai.GoTo(hut.transform.position, 4f)) { Ai.Idle(); }
                    break;
                case FarmerAction.WaitNeedsSeeds:
                    Citizen.Status = "$vc_status_needs $vc_seeds";
                    if (Ai.GoTo(hut.transform.position, 4f)) { Ai.Idle(); }
                    break;
                case FarmerAction.WaitGrowing:
                    Citizen.Status = "$vc_status_crops_growing";
                    Ai.FreeTime(hut.transform.position);
                    break;
                case FarmerAction.WaitNoField:
                    Citizen.Status = FieldWords.NoFieldStatus(_tally.Fields);
                    if (FieldWords.ShowsFieldTip(_tally.Fields)) { HuginTips.ShowNear(hut.transform.position, "vc_tip_field"); }
                    Ai.FreeTime(hut.transform.position);
                    break;
            }
        }

        /// <summary>
        /// Resets both stuck detectors so time spent elsewhere is not counted as being stuck, and
        /// rescans on the next tick.
        /// </summary>
        public override void Resume()
        {
            _walkStuck.Reset();
            _depositStuck.Reset();
            _rescanTimer = 0f;
        }

        /// <summary>
        /// True while the farmer is still busy, either in a full-chest run or walking to deliver;
        /// false when there is no storage, the storage is full or he carries nothing.
        /// </summary>
        public override bool FinishingBeforeNight(float dt)
        {
            var hut = _hut;
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full")) { return true; }
            if (hut == null || hut.Storage == null || _storageFull || Citizen.Carry.Total <= 0) { return false; }

            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut)) { Deliver(hut, dt, DepositRetrySeconds); }
            return true;
        }

        public override void Stop()
        {
            ForgetDrop();
        }

        // Seeds this citizen has taken out of storage for crops he has not planted yet.
        private int SeedsHeld()
        {
            int held = 0;
            foreach (var pair in _seedsInHand)
            {
                held += Mathf.Min(pair.Value, Citizen.Carry.Count(pair.Key));
            }
            return held;
        }

        // Looks at the field and works out what the farmer could do with it.
        private void Rescan(ColonyBuilding hut)
        {
            // Set first so the early returns below still wait a full rescan period.
            _rescanTimer = RescanSeconds;
            _hasCultivator = BuilderTools.InColony(hut, CultivatorItem);
            _ripe = null;
            _plantPlot = _cultivatePlot = -1;
            _plantable.Clear();

            if (hut == null || hut.Storage == null) { return; }

            long scan = Perf.Start();

            string signature = FieldsSignature(hut);
            // The plot list is rebuilt when the Farm's level changed, 60 seconds passed since the
            // last build or any field's signature changed.
            if (_plotsLevel != hut.Level || Time.time - _plotsAt > PlotsRefreshSeconds || signature != _plotsSignature)
            {
                var rules = RulesOf(hut, out _tally);
                // Said once per reason, not per rule.
                string why = _tally.Fields > 0 && rules.Count == 0 ? FieldWords.Tally(_tally) : "";
                if (why.Length > 0 && why != _noGroundSaid)
                {
                    Log.Info(Citizen.CitizenName + "'s Farm has fields but no free ground to work: " + why);
                }
                _noGroundSaid = why;
                _plots = rules.Select(r => CoreVectors.U(r.At)).ToList();
                _plotIndex = new PlotIndex(rules.Select(r => r.At).ToList(), PlotRadius);
                _plotCrops = rules.Select(r => r.Crop ?? "").ToList();
                // A farthest plot 12 units from the Farm in XZ gives a reach of 14.
                _reach = (_plots.Count > 0 ? _plots.Max(p => Utils.DistanceXZ(p, hut.transform.position)) : 0f) + 2f;
                _plotsLevel = hut.Level;
                _plotsAt = Time.time;
                _plotsSignature = signature;
            }

            // After a harvest the nearest thing in the world is often the next patch
            // of plants to pick, which drew him back there before the seeds the
            // harvest dropped were ever collected. Collect first.
            if (_drop == null && Time.time - _pickedTime < 20f) { FindDrop(); }

            var grown = CropList.GrownPrefabs;
            float reach = _reach;
            Vector3 hutPos = hut.transform.position;
            Vector3 myPos = Citizen.transform.position;

            // Everything that might grow up on a plot is seen once, so which
            // spots are taken costs the index rather than every plot looking at
            // the whole scan.
            _plotIndex.ClearStanding();
            float bestPick = float.MaxValue;
            foreach (var pickable in WorldScan.Pickables())
            {
                if (pickable == null || Utils.DistanceXZ(pickable.transform.position, hutPos) > reach) { continue; }
                var pos = pickable.transform.position;
                // Pickables that are not on a plot are skipped; those on a plot mark it taken even
                // when not grown or not ripe.
                if (_plotIndex.IndexOf(CoreVectors.V(pos)) < 0) { continue; }
                _plotIndex.MarkStanding(CoreVectors.V(pos));
                // Only grown crop prefabs that can be picked now are harvest candidates.
                if (!grown.Contains(Utils.GetPrefabName(pickable.gameObject))) { continue; }
                if (!pickable.CanBePicked()) { continue; }
                string id = IdOf(pickable.gameObject);
                // Skips crops recently picked, blocked or unreachable, and those another farmer
                // holds a claim on.
                if (_blacklist.IsBlocked(id, Time.time) || _picked.IsBlocked(id, Time.time) || _unreachable.IsBlocked(id, Time.time)
                    || s_claims.IsTakenByOther(id, Ground(pos), Citizen.Id, Time.time)) { continue; }
                float d = Vector3.Distance(myPos, pos);
                // Nearest by straight-line distance from the farmer, not from the Farm.
                if (d < bestPick) { bestPick = d; _ripe = pickable; }
            }

            // A plant on a plot that has stayed unhealthy for a while cannot grow
            // there; the plot is left alone for a while and the plant cleared away.
            foreach (var plant in WorldScan.Plants())
            {
                if (plant == null || Utils.DistanceXZ(plant.transform.position, hutPos) > reach) { continue; }
                // Every plant in reach marks its plot taken, healthy or not.
                _plotIndex.MarkStanding(CoreVectors.V(plant.transform.position));
                string key = Key(plant.transform.position);
                // The first unhealthy sighting only records the time; a healthy sighting clears
                // it. A plant first seen unhealthy at t=100 is acted on at the first rescan after
                // t=190.
                if (plant.GetStatus() == global::Plant.Status.Healthy) { _sickSince.Remove(key); continue; }
                if (!_sickSince.ContainsKey(key)) { _sickSince[key] = Time.time; continue; }
                if (Time.time - _sickSince[key] <= SickSeconds) { continue; }
                // Plants that are not on a plot are only timed, never cleared.
                if (_plotIndex.IndexOf(CoreVectors.V(plant.transform.position)) < 0) { continue; }
                MarkBad(plant.transform.position, BadPlotSeconds, "the " + Utils.GetPrefabName(plant.gameObject) + " couldn't grow there (" + plant.GetStatus() + ")");
                _sickSince.Remove(key);
                // Clear it so the plot is free again once it is no longer left alone.
                var view = plant.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // The farmer takes ownership of the network object before destroying it.
                    if (!view.IsOwner()) { view.ClaimOwnership(); }
                    ZNetScene.instance.Destroy(plant.gameObject);
                }
            }

            // Crops ticked in the Farm's crop list, offered to plots whose field pins no crop.
            var ticked = CropList.For(hut).Where(l => l.Ticked).Select(l => l.Crop).ToList();

            _emptyCultivated = false;
            float bestPlant = float.MaxValue;
            float bestTill = float.MaxValue;
            // The finally block clears the snapshot so Stock called outside the loop reads live
            // contents.
            _rescanStock = hut.Storage.Contents();
            try
            {
                for (int i = 0; i < _plots.Count; i++)
                {
                    Vector3 plot = _plots[i];
                    // Plots left alone or holding something are skipped.
                    if (IsBad(plot) || _plotIndex.IsTaken(i)) { continue; }
                    Heightmap heightmap = Heightmap.FindHeightmap(plot);
                    bool cultivated = heightmap != null && heightmap.IsCultivated(plot);
                    float dist = Vector3.Distance(myPos, plot);
                    if (cultivated)
                    {
                        // Any free tilled plot sets this, even without seeds for it, so the brain
                        // can tell planting work from waiting for seeds.
                        _emptyCultivated = true;
                        if (!CanPlantAt(i, ticked)) { continue; }
                        _plantable.Add(i);
                        if (dist < bestPlant) { bestPlant = dist; _plantPlot = i; }
                    }
                    else
                    {
                        // Untilled free plots compete only for the nearest one to cultivate.
                        if (dist < bestTill) { bestTill = dist; _cultivatePlot = i; }
                    }
                }
            }
            finally { _rescanStock = null; }

            _seedToPlant = _plantPlot >= 0;

            if (_ripe == null && _plantPlot < 0 && _cultivatePlot < 0 && _drop == null)
            {
                // Nothing to do here: look again less often.
                _rescanTimer = IdleRescanSeconds;
            }
            // Shortly after a pick with no drop found yet, look again within half a second; this
            // overrides the idle delay.
            if (_awaitingDrop && _drop == null && Time.time - _pickedTime < 5f) { _rescanTimer = DropRescanSeconds; }

            Perf.Stop("farmer: looking at the field", scan);
        }

        // Whether a free tilled plot can take a crop now: the crop its field is
        // marked for, or else any ticked crop that grows there and is worth
        // planting, with the seeds for it in stock.
        private bool CanPlantAt(int i, List<CropInfo> ticked)
        {
            Vector3 plot = _plots[i];
            CropInfo pinned = RuleCrop(i < _plotCrops.Count ? _plotCrops[i] : "");
            if (pinned != null)
            {
                return GrowsAt(pinned, plot) && Stock(pinned.Seed) >= pinned.SeedCount;
            }
            return ticked.Any(c => GrowsAt(c, plot) && Stock(c.Seed) >= c.SeedCount
                && CropChoice.WorthPlanting(c, CropList.Crops, Stock));
        }

        // Walks to a spot and updates the stuck detector. True only once the
        // farmer is at the spot; a farmer stuck on the way marks the plot.
        private bool Reach(Vector3 at)
        {
            if (Ai.GoTo(at, WorkReach))
            {
                _walkStuck.Reset();
                return true;
            }
            if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, at), Time.time))
            {
                MarkBad(at, FailedPlotSeconds, "they can't get to it");
                _walkStuck.Reset();
                _rescanTimer = 0f;
            }
            return false;
        }

        // One work beat at a spot: face it, advance the timer, and on the beat
        // that lands, re-arm the timer and say the beat happened. False on the
        // frames in between.
        private bool Worked(Vector3 at, float dt)
        {
            Ai.Face(at);
            _workTimer += dt;
            if (_workTimer < WorkSeconds / Citizen.SkillSpeed(WorkSkill.Farming)) { return false; }
            _workTimer = 0f;
            return true;
        }

        // Walks up to an empty, untilled plot and cultivates it.
        private void Cultivate(float dt)
        {
            // Guards against a plot index left over from an older, shorter plot list.
            if (_cultivatePlot < 0 || _cultivatePlot >= _plots.Count) { return; }
            Vector3 at = _plots[_cultivatePlot];
            if (!Reach(at) || !Worked(at, dt)) { return; }

            // The cultivation point is moved to ground height first.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            if (!GroundShaper.Cultivate(at))
            {
                MarkBad(at, FailedPlotSeconds, "the Cultivator has no way to cultivate");
                _cultivatePlot = -1;
                return;
            }
            Log.Info(Citizen.CitizenName + " cultivates the plot at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + ")");
            Citizen.Practise(WorkSkill.Farming);
            _cultivatePlot = -1;
            // Look again soon so the newly tilled plot shows up as plantable.
            _rescanTimer = DropRescanSeconds;
        }

        // Goes to an empty tilled plot and plants a crop that will grow there.
        private void Plant(ColonyBuilding hut, float dt)
        {
            if (_plantPlot < 0 || _plantPlot >= _plots.Count) { return; }
            CropInfo forced = RuleCrop(_plantPlot < _plotCrops.Count ? _plotCrops[_plantPlot] : "");
            Vector3 target = _plots[_plantPlot];
            // Ticked crops are narrowed to those that grow on the target plot and are worth
            // planting now.
            var ticked = CropList.For(hut).Where(l => l.Ticked && GrowsAt(l.Crop, target)
                && CropChoice.WorthPlanting(l.Crop, CropList.Crops, Stock)).Select(l => l.Crop).ToList();

            // A crop list that changed since the seeds came out replans rather
            // than planting the wrong crop.
            if (_crop != null && (forced != null ? _crop != forced : !ticked.Contains(_crop))) { _crop = null; }

            // A crop is chosen only when none is held or the farmer carries too few of its seeds
            // to plant it once.
            if (_crop == null || Citizen.Carry.Count(_crop.Seed) < _crop.SeedCount)
            {
                var pick = forced != null
                    ? (Stock(forced.Seed) >= forced.SeedCount ? forced : null)
                    : CropChoice.Next(ticked, seed => ticked.Any(c => c.Seed == seed && Stock(seed) >= c.SeedCount), ref _turn);
                // Clearing the flag tells the brain there is nothing to plant until the next
                // rescan.
                if (pick == null) { _seedToPlant = false; return; }
                _crop = pick;

                if (Citizen.Carry.Count(pick.Seed) < pick.SeedCount)
                {
                    if (!ReachHut(hut)) { return; }
                    // How many plots are free for that crop, so the farmer does not
                    // come back for every planting.
                    int needed = _plantable.Count(i => i < _plotCrops.Count && (_plotCrops[i] == pick.Piece
                        || (string.IsNullOrEmpty(_plotCrops[i]) && GrowsAt(pick, _plots[i]))));
                    hut.Storage.Contents().TryGetValue(pick.Seed, out int stock);
                    // Takes at least enough to plant once: with SeedCount 1, nothing carried and
                    // ToTake returning 5, it takes 5.
                    var take = Mathf.Max(pick.SeedCount - Citizen.Carry.Count(pick.Seed),
                        SeedBatch.ToTake(Mathf.Max(1, needed), pick.SeedCount, stock, Citizen.Carry.Count(pick.Seed)));
                    int taken = 0;
                    // Each call moves one item; the loop stops at the first failure, so taken can
                    // fall short of take.
                    while (taken < take && hut.Storage.TryTakeItem(pick.Seed, Citizen.Carry, true)) { taken++; }
                    Citizen.SaveCarry();
                    if (taken > 0)
                    {
                        _seedsInHand[pick.Seed] = (_seedsInHand.TryGetValue(pick.Seed, out int held) ? held : 0) + taken;
                        SeedFetches++;
                    }
                    // Still too few seeds: the crop is forgotten and the next look waits as long
                    // as SeedBatch.LookAgainIn sets for what was taken.
                    if (Citizen.Carry.Count(pick.Seed) < pick.SeedCount)
                    {
                        _crop = null;
                        _rescanTimer = SeedBatch.LookAgainIn(taken);
                        return;
                    }
                    Log.Info(Citizen.CitizenName + " takes " + taken + " " + pick.Seed + " from the Farm to plant " + pick.Piece + " (" + needed + " plots wait for it)");
                }
            }

            Vector3 at = _plots[_plantPlot];
            if (!Reach(at) || !Worked(at, dt)) { return; }

            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var prefab = ZNetScene.instance.GetPrefab(_crop.Piece);
            var heightmap = Heightmap.FindHeightmap(at);
            // Every reason a seed cannot go in, in one place.
            string refusal = prefab == null ? "no such crop"
                : heightmap == null ? "no ground"
                : !heightmap.IsCultivated(at) ? "not tilled"
                : !HasRoom(_crop, at) ? "no room"
                : !GrowsAt(_crop, at) ? "it doesn't grow there"
                : null;
            if (refusal != null)
            {
                // Failures count up per plot and PlotRetry.Seconds turns the count into the wait;
                // a successful planting clears the count.
                int tries; _plantFailures.TryGetValue(Key(at), out tries);
                _plantFailures[Key(at)] = ++tries;
                MarkBad(at, PlotRetry.Seconds(tries), _crop.Piece + " can't be planted there (" + refusal + ")");
                _plantPlot = -1;
                _rescanTimer = 0f;
                return;
            }
            // The crop appears at ground height with a random turn about the vertical axis.
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360f), 0.0f));
            _plantFailures.Remove(Key(at));
            Citizen.Carry.Remove(_crop.Seed, _crop.SeedCount);
            Citizen.SaveCarry();
            // Seeds used come off the tally, never below zero.
            if (_seedsInHand.TryGetValue(_crop.Seed, out int used)) { _seedsInHand[_crop.Seed] = Mathf.Max(0, used - _crop.SeedCount); }
            Planted++;
            Citizen.Practise(WorkSkill.Farming);
            Log.Info(Citizen.CitizenName + " plants " + _crop.Piece + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + ")");
            _crop = null;
            _plantPlot = -1;
            // Makes the next plant scan include the new plant.
            WorldScan.InvalidatePlants();
            // The planted spot is still listed from the last scan; look again shortly.
            _rescanTimer = DropRescanSeconds;
        }

        /// <summary>
        /// Seeds carried plus seeds in storage; during Rescan the snapshot is used, and with no
        /// Farm or storage only the carried count.
        /// </summary>
        private int Stock(string item)
        {
            var storage = _rescanStock ?? (_hut != null && _hut.Storage != null ? _hut.Storage.Contents() : null);
            return Citizen.Carry.Count(item) + (storage != null && storage.TryGetValue(item, out int count) ? count : 0);
        }

        // Picks the nearest ripe food tracked by the last rescan.
        private void Harvest(float dt)
        {
            var target = _ripe;
            if (target == null) { return; }
            // A crop that can no longer be picked is dropped and the field rescanned on the next
            // tick.
            if (!target.CanBePicked())
            {
                _ripe = null;
                _rescanTimer = 0f;
                return;
            }

            var pos = target.transform.position;
            string id = IdOf(target.gameObject);
            // The claim is renewed on every tick spent on the crop; its result is not checked.
            s_claims.TryClaim(id, Ground(pos), Citizen.Id, Time.time);

            if (!Ai.GoTo(pos, WorkReach))
            {
                // Getting stuck marks the crop unreachable, releases it and drops it as the
                // target.
                if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, pos), Time.time))
                {
                    Log.Info(Citizen.CitizenName + " can't get to the " + Utils.GetPrefabName(target.gameObject) + " at (" + pos.x.ToString("0.0") + ", " + pos.z.ToString("0.0") + "); they try again later");
                    _unreachable.Add(id, Time.time);
                    s_claims.Release(id, Citizen.Id);
                    _ripe = null;
                    _walkStuck.Reset();
                }
                return;
            }
            _walkStuck.Reset();
            if (!Worked(pos, dt)) { return; }

            // Note the drops already lying here before the pick, so only what the
            // pick drops is collected afterwards.
            var zn = s_pickableView(target);
            if (zn == null || !zn.IsValid()) { return; }
            // The harvested item's name lets FindDrop pick up only that item.
            _pickedItem = target.m_itemPrefab != null ? target.m_itemPrefab.name : "";
            _dropsBefore.Clear();
            // Drops within 3 units of the crop before the pick are remembered so FindDrop skips
            // them.
            foreach (var drop in WorldScan.Drops())
            {
                if (drop != null && Vector3.Distance(drop.transform.position, pos) <= 3f) { _dropsBefore.Add(IdOf(drop.gameObject)); }
            }
            zn.InvokeRPC("RPC_Pick", new object[] { 0 });
            Citizen.Practise(WorkSkill.Farming);
            // Counts the crop's amount, at least 1, as gathered for the colony.
            Colony.Deeds.Count(Citizen.ColonyId, "gathered", Mathf.Max(1, target.m_amount));
            Log.Info(Citizen.CitizenName + " harvests the " + Utils.GetPrefabName(target.gameObject) + " at (" + pos.x.ToString("0.0") + ", " + pos.z.ToString("0.0") + ")");
            s_claims.Release(id, Citizen.Id);
            // Blocking the picked crop keeps the next rescans from aiming at it again while it
            // changes.
            _picked.Add(id, Time.time);
            _awaitingDrop = true;
            _pickedAt = pos;
            _pickedTime = Time.time;
            _ripe = null;
            // The drop list is refreshed so FindDrop can see what the pick dropped.
            WorldScan.InvalidateDrops();
            _rescanTimer = DropRescanSeconds;
        }

        /// <summary>
        /// Keeps the nearest drop to the farmer that lies within 3 units of the last pick, is the
        /// picked item, is not a piece, was not there before the pick, and is neither blacklisted
        /// nor claimed by another farmer. With no such drop nothing changes and the farmer keeps
        /// waiting.
        /// </summary>
        private void FindDrop()
        {
            ItemDrop nearest = null;
            float best = float.MaxValue;
            foreach (var drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece()) { continue; }
                var pos = drop.transform.position;
                if (Vector3.Distance(pos, _pickedAt) > 3f) { continue; }
                if (Utils.GetPrefabName(drop.gameObject) != _pickedItem) { continue; }
                string id = IdOf(drop.gameObject);
                if (_dropsBefore.Contains(id) || _blacklist.IsBlocked(id, Time.time) || s_claims.IsTakenByOther(id, Ground(pos), Citizen.Id, Time.time)) { continue; }
                float d = Vector3.Distance(Citizen.transform.position, pos);
                if (d >= best) { continue; }
                nearest = drop;
                best = d;
            }

            if (nearest == null) { return; }

            // Only settles after the harvest, when there is something here that did not
            // exist before it.
            _awaitingDrop = false;
            _drop = nearest;
            _dropId = IdOf(nearest.gameObject);
            // A drop another farmer claimed first is let go again at once.
            if (!s_claims.TryClaim(_dropId, Ground(nearest.transform.position), Citizen.Id, Time.time)) { ForgetDrop(); }
        }

        /// <summary>
        /// Walks to the claimed drop, asks for its network ownership, then puts its whole stack
        /// into the carry and destroys it.
        /// </summary>
        private void Gather()
        {
            if (_drop == null) { Ai.Idle(); return; }
            var pos = _drop.transform.position;
            if (!Ai.GoTo(pos, 1.2f))
            {
                // Getting stuck blacklists the drop and lets it go.
                if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, pos), Time.time))
                {
                    _blacklist.Add(_dropId, Time.time);
                    ForgetDrop();
                    _walkStuck.Reset();
                }
                return;
            }
            _walkStuck.Reset();

            var view = _drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { ForgetDrop(); return; }
            // Only the owner may destroy it; ownership is requested and the pickup tried again on
            // a later tick.
            if (!view.IsOwner()) { _drop.RequestOwn(); return; }

            _drop.Load();
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();
            // Rescan at once to find the next drop or task.
            _rescanTimer = 0f;
        }

        // Walks to the hut's centre and stops within reach of it.
        private bool ReachHut(ColonyBuilding hut)
        {
            var centre = hut.transform.position;
            if (Ai.GoTo(centre, HutReach))
            {
                _depositStuck.Reset();
                return true;
            }
            // Going through a door is progress, not being stuck.
            if (Ai.UsingDoor)
            {
                _depositStuck.Reset();
                return false;
            }

            float ground = Utils.DistanceXZ(Citizen.transform.position, centre);
            bool stuck = _depositStuck.Update(ground, Time.time);
            if (MoveRules.DeliverFromHere(stuck, ground)) { return true; }
            if (stuck) { Citizen.Status = "$vc_status_cant_reach_hut"; }
            return false;
        }

        // Puts what the farmer carries into the Farm's storage, trying again after
        // a pause when it could not.
        private void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();
            _depositTimer -= dt;
            if (_depositTimer > 0f) { return; }
            _depositTimer = retrySeconds;

            var result = hut.Storage.TryDeposit(Citizen.Carry);
            if (result == StorageModule.DepositResult.Busy) { return; }
            _storageFull = result == StorageModule.DepositResult.StorageFull && !_fullChest.Choose(Citizen, hut);
            Citizen.SaveCarry();
            _crop = null;  // forget the last batch; the next one is fetched fresh
            // Seeds in hand are forgotten only after a delivery that was not refused as full,
            // since deposited seeds no longer count as taken.
            if (!_storageFull) { _seedsInHand.Clear(); }
            // With a successful deposit the next one may follow without a pause.
            if (!_storageFull) { _depositTimer = 0f; }
        }

        /// <summary>
        /// Releases the drop's claim when one is held and clears the target.
        /// </summary>
        private void ForgetDrop()
        {
            if (_dropId.Length > 0) { s_claims.Release(_dropId, Citizen.Id); }
            _drop = null;
            _dropId = "";
        }

        /// <summary>
        /// Claims compare ground positions only; height is dropped.
        /// </summary>
        private static GroundPoint Ground(Vector3 v) { return new GroundPoint(v.x, v.z); }

        // The network id of an object, or its instance id when it has none.
        private static string IdOf(GameObject go)
        {
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()) { return view.GetZDO().m_uid.ToString(); }
            return go != null ? go.GetInstanceID().ToString() : "";
        }
    }
}
