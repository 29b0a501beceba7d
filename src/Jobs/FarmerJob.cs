/*
 * Runs one settler's farming for a colony Farm: every Tick it refreshes what it knows of the
 * fields when a timer runs out, hands a snapshot of that to FarmerBrain.Decide, and carries out
 * the chosen action (harvest, gather a drop, plant, cultivate, deliver, or wait with a status).
 * Rescan rebuilds the plot list from the Farm's field markers only when the markers, the Farm's
 * level or the minute changed, then picks the nearest ripe crop, the nearest plot to plant and the
 * nearest to cultivate. _plots, _plotIndex and _plotCrops are parallel lists sharing one index,
 * and the indices held in _plantPlot, _cultivatePlot and _plantable are only valid against the
 * latest scan. A static claim board shared by every farmer keeps two of them off the same crop or
 * drop. HoldCultivator and PutCultivatorAway keep the settler's Cultivator in hand only while tool
 * work goes on, and the first swing any farmer makes has its animation clips followed and logged.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Jobs
{
    /// <summary>Farms a Farm's fields: tills open plots with the settler's own Cultivator, plants
    /// the ticked crops with seeds fetched from the Farm's Storage, harvests what is ripe on the
    /// plots, gathers what it drops and brings it to the Farm.</summary>
    public class FarmerJob : Job
    {
        /// <summary>
        /// RescanSeconds is the normal wait between scans and IdleRescanSeconds the longer one when
        /// nothing was found. WorkReach is how close the settler must be to a plot or crop.
        /// WorkSeconds is the base time per plot before the farming skill divides it.
        /// PlotsRefreshSeconds forces a fresh plot list at least once a minute, and MarkBad also
        /// divides by it to log minutes.
        /// </summary>
        private const float RescanSeconds = 3f, IdleRescanSeconds = 8f, WorkReach = 1.4f,
            DepositRetrySeconds = 2f, StorageFullRetrySeconds = 10f, WorkSeconds = 1.5f,
            DropRescanSeconds = 0.5f, PlotsRefreshSeconds = 60f;

        /// <summary>The item name of the Cultivator.</summary>
        public const string CultivatorItem = "Cultivator";

        // How long a plot may hold a sick plant before the farmer gives it
        // up for a while, and how long one stays set aside after that.
        private const float SickSeconds = 90f;
        /// <summary>
        /// A plot whose plant stayed sick is skipped for 1800 seconds, logged as 30 minutes.
        /// </summary>
        private const float BadPlotSeconds = 30f * 60f;
        /// <summary>
        /// Used when the settler can't walk to a plot or the ground can't be cultivated: 600
        /// seconds, logged as 10 minutes.
        /// </summary>
        private const float FailedPlotSeconds = 10f * 60f;

        /// <summary>
        /// The Farm being worked; Tick and Rescan treat it and its Storage as optional and fall
        /// back to the Unemployed or no-field paths.
        /// </summary>
        private readonly ColonyBuilding _hut;
        /// <summary>
        /// Ids of drops the settler got stuck walking to, and of anything else kept out of Rescan's
        /// and FindDrop's choice; each entry is checked against Time.time.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(300d);
        /// <summary>
        /// Ids of crops just harvested, so that the same pickable isn't chosen again while the game
        /// updates it.
        /// </summary>
        private readonly TargetBlacklist _picked = new TargetBlacklist(30d);
        /// <summary>
        /// Ids of ripe crops the settler got stuck walking to in Harvest.
        /// </summary>
        private readonly TargetBlacklist _unreachable = new TargetBlacklist(60d);

        // Plots to come back to much later (a sick plant, a plot they cannot reach or plant).
        private readonly Dictionary<string, float> _badPlotUntil = new Dictionary<string, float>();
        // Since when each plot has held a plant that is not healthy.
        private readonly Dictionary<string, float> _sickSince = new Dictionary<string, float>();
        // How many times each plot has failed to plant, so that the pause after it grows.
        private readonly Dictionary<string, int> _plantFailures = new Dictionary<string, int>();
        // Drops lying near a crop before it was picked, so that they are not taken for its drop.
        private readonly HashSet<string> _dropsBefore = new HashSet<string>();
        // Shared claims on ripe crops and drops: two farmers must not work the same one.
        private static readonly ClaimBoard s_claims = new ClaimBoard();
        /// <summary>
        /// One stuck detector serves walks to plots, crops and drops alike; every arrival and every
        /// give-up resets it, so the next target starts with a clean count.
        /// </summary>
        private readonly StuckDetector _walkStuck = new StuckDetector(0.5f, 10d);
        /// <summary>
        /// Used by ReachHut for the walk to the Farm's chest; Resume resets its stuck part.
        /// </summary>
        private readonly ReachClock _depositClock = new ReachClock();
        /// <summary>
        /// While this run is active, Tick and FinishingBeforeNight hand control to it and return
        /// before any farming happens.
        /// </summary>
        private readonly FullChestRun _fullChest = new FullChestRun();

        /// <summary>
        /// Plot positions from the last plot computation, in the same order as _plotIndex and
        /// _plotCrops; replaced as a whole, never edited in place.
        /// </summary>
        private List<Vector3> _plots = new List<Vector3>();
        // _plots' order as Core fields, whose IsTaken marks the ones a
        // living plant is already standing on
        private PlotIndex _plotIndex = new PlotIndex(new List<Vec3>(), 0.4f);
        // What each plot of _plots is meant for, as its rule writes it: one
        // growable's piece name, or "" for all of the field's ticked crops.
        private List<string> _plotCrops = new List<string>();

        // What the hut's fields were last scanned into _plots for, so that the plots open to
        // planting are only computed when something about the fields actually changed.
        private string _plotsSignature = "";
        /// <summary>
        /// Starting at -1 and negative infinity makes the first Rescan compute the plots whatever
        /// the signature says.
        /// </summary>
        private int _plotsLevel = -1;
        /// <summary>
        /// Time.time of the last plot computation, compared against PlotsRefreshSeconds.
        /// </summary>
        private float _plotsAt = float.NegativeInfinity;
        // What the last scan found, so that a Farm that asked for plots and got none can
        // say why, once, and in words rather than codes.
        private PlotTally _tally = new PlotTally();
        /// <summary>
        /// The last no-free-ground explanation logged, so the same text is not logged again on
        /// every computation; "" once plots are found.
        /// </summary>
        private string _noGroundSaid = "";
        /// <summary>
        /// Index into _plots of the nearest plot ready to plant, or -1; Rescan resets both indices
        /// before choosing again.
        /// </summary>
        private int _plantPlot = -1;
        /// <summary>
        /// Index into _plots of the plot chosen for cultivation, or -1.
        /// </summary>
        private int _cultivatePlot = -1;
        // Which plot the cultivation is on.
        private string _cultivateKey = "";
        // The plots open to planting found by the last scan.
        private readonly List<int> _plantable = new List<int>();
        // Seeds taken from the Farm for plots, by item name.
        private readonly Dictionary<string, int> _seedsInHand = new Dictionary<string, int>();
        // The Farm's Storage contents while a scan runs.
        private Dictionary<string, int> _rescanStock;
        /// <summary>
        /// Plots' furthest XZ distance from the Farm plus 2; ripe crops and plants further out are
        /// ignored by Rescan.
        /// </summary>
        private float _reach;
        /// <summary>
        /// True when any free, tilled plot exists, even one that can't be planted now for lack of
        /// seeds, so the brain can still see planting work.
        /// </summary>
        private bool _emptyCultivated;
        /// <summary>
        /// Nearest unclaimed ripe crop from the last scan; null when none or after it is picked or
        /// given up.
        /// </summary>
        private Pickable _ripe;
        /// <summary>
        /// Set by Rescan when a plot to plant was found; Plant clears it when no crop can be had.
        /// </summary>
        private bool _seedToPlant;
        /// <summary>
        /// Crop chosen for the plot being planted; kept across ticks while its seeds are carried,
        /// cleared after planting, a failed fetch, or a delivery.
        /// </summary>
        private CropInfo _crop;
        /// <summary>
        /// Rotation position passed by ref to CropChoice.Next, so successive unstamped plots take
        /// ticked crops in turn.
        /// </summary>
        private int _turn;
        /// <summary>
        /// Drop from the last harvest that this settler claimed and is walking to; its id is kept
        /// separately in _dropId for the claim board.
        /// </summary>
        private ItemDrop _drop;
        private string _dropId = "";
        /// <summary>
        /// Negative infinity keeps the drop search and the short rescans off until the first
        /// harvest.
        /// </summary>
        private float _pickedTime = float.NegativeInfinity;
        /// <summary>
        /// Prefab name of the harvested crop's item, which FindDrop requires of a drop.
        /// </summary>
        private string _pickedItem = "";
        /// <summary>
        /// Per-plot swing timing: which plot is being worked, when the work began and how many
        /// swings were made.
        /// </summary>
        private readonly CultivatorPlot _plot = new CultivatorPlot();
        /// <summary>
        /// Time of the last Cultivate or wielded Plant pass; Tick passes its age to
        /// CultivatorHand.Holds.
        /// </summary>
        private float _toolWorkAt = float.NegativeInfinity;
        /// <summary>
        /// _workTimer counts time spent on the current plot or crop; _rescanTimer counts down to
        /// the next Rescan; _depositTimer throttles deposit attempts.
        /// </summary>
        private float _workTimer, _rescanTimer, _depositTimer;
        /// <summary>
        /// Set when the Storage refused the load and no other chest was chosen; Tick clears it once
        /// the settler carries nothing.
        /// </summary>
        private bool _storageFull;
        // Whether the settler holds or could take a working Cultivator.
        private bool _hasCultivator;
        /// <summary>
        /// Null at first, so the first action change logs "start".
        /// </summary>
        private FarmerAction? _lastAction;
        // The Cultivator the settler holds in hand; null while they hold none.
        private ItemDrop.ItemData _cultivator;
        // Whether "has no Cultivator of their own" has been logged already.
        private bool _toldNoneOwn;
        // Whether the Cultivator was last used for planting, and whether the settler has
        // already been told they have no swing for it, so that it is only said once.
        private bool _lastWasPlanting;
        /// <summary>
        /// Whether the missing-swing message has been logged; it is never reset, so it appears once
        /// per job.
        /// </summary>
        private bool _toldNoSwing;

        // The clips playing when the measured swing began, the ones playing now, and each
        // new clip seen since with its length and when it was seen; see MeasureSwing.
        private float _measureFrom = -1f;
        /// <summary>
        /// Seconds from the swing's start to its first landing, or -1 if none seen yet.
        /// </summary>
        private float _landedAfter = -1f;
        private string _measuredGesture = "";
        /// <summary>
        /// Clips already playing when the swing began; MeasureSwing ignores them so only the
        /// swing's own clips are recorded.
        /// </summary>
        private readonly HashSet<string> _clipsAtSwing = new HashSet<string>();
        private readonly Dictionary<string, float> _clipsNow = new Dictionary<string, float>();
        /// <summary>
        /// For each new clip: { its value from ClipsPlaying, seconds when first seen, seconds when
        /// last seen }.
        /// </summary>
        private readonly Dictionary<string, float[]> _clipsSeen = new Dictionary<string, float[]>();

        // Whether one swing has been followed clip by clip, so only the first is
        // measured; the measurement runs for 3 seconds.
        private static bool s_swingMeasured;
        /// <summary>
        /// After 3 seconds MeasureSwing ends the measurement and logs it.
        /// </summary>
        private const float MeasureSeconds = 3f;

        /// <summary>
        /// Built on first use by HasRoom; 0 means not built yet.
        /// </summary>
        private static int s_growSpaceMask;

        // Where a harvested crop stood, and whether its drop is still to be found.
        private Vector3 _pickedAt;
        /// <summary>
        /// True from a harvest until FindDrop finds its drop; while it stays true for 5 seconds the
        /// brain is told a drop is near and Rescan runs every 0.5 seconds.
        /// </summary>
        private bool _awaitingDrop;

        // Reflection once at class level rather than on every call.
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickableView =
            AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");
        /// <summary>
        /// Null when the field couldn't be resolved; PutCultivatorAway and SwingAt check for that
        /// before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem =
            RightItemRef();
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRightItem =
            HiddenRightItemRef();

        // Resolved by name; null where the game's build has
        // no such field.
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItemRef()
        {
            // FieldRefAccess throws when the field does not exist, so the exception is caught and
            // null is returned.
            try { return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem"); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Same as HiddenRightItemRef, for the visible right-hand item.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef()
        {
            try { return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Counts fetches from the Farm that got at least one seed, not the seeds themselves.
        /// </summary>
        internal int SeedFetches { get; private set; }

        /// <summary>
        /// Counts successful plantings.
        /// </summary>
        internal int Planted { get; private set; }

        /// <summary>
        /// The Farm may be null; the job then reports Unemployed or no-field states instead of
        /// farming.
        /// </summary>
        public FarmerJob(Citizens.Citizen citizen, CitizenAI ai, ColonyBuilding hut)
            : base(citizen, ai)
        {
            _hut = hut;
        }

        /// <summary>The crop rules a Farm works against: per plot, which
        /// crop it is a plot for, "" where any of the field's crops will
        /// do. Plots under water, on a slope, on a building site or blocked
        /// are counted in the tally and left out.</summary>
        public static List<PlotRule> RulesOf(ColonyBuilding farm) =>
            RulesOf(farm, out PlotTally _);

        /// <summary>
        /// Walks each field marker's plot positions and drops any that fail a check, counting the
        /// first failed check in the tally, so every plot is counted once: under Water, Slope,
        /// Building or Blocked, or kept.
        /// </summary>
        public static List<PlotRule> RulesOf(ColonyBuilding farm, out PlotTally tally)
        {
            // The tally is new on every call, so counts never add up across calls; with no farm it
            // stays all zeros.
            tally = new PlotTally();
            var plots = new List<PlotRule>();
            if (farm == null) return plots;
            var fieldsMod = farm.GetComponent<FieldsModule>();
            if (fieldsMod != null)
            {
                // Sea level from the game's zone system; a plot must stand at least 0.3 above it.
                float sea = ZoneSystem.instance.m_waterLevel;
                foreach (FieldMarker marker in fieldsMod.Fields())
                {
                    tally.Fields++;
                    // The marker's height is the reference for the slope check: a plot more than 3
                    // above or below it is left out.
                    float markerY = marker.transform.position.y;
                    foreach (Vector3 p in marker.PlotPositions())
                    {
                        tally.Plots++;
                        if (p.y < sea + 0.3f) { tally.Water++; continue; }
                        if (Mathf.Abs(p.y - markerY) > 3f) { tally.Slope++; continue; }
                        var pt = CoreVectors.V(p);
                        // A construction site leaves the plot out when FieldPlots.LeftOut says so,
                        // given whether the plot lies within the site footprint grown by 1, within
                        // the room footprint, whether the site belongs to this farm, and whether
                        // its order is busy.
                        if (System.Linq.Enumerable.Any(ConstructionModule.All,
                            s => s != null && s.SiteFootprint != null &&
                                 FieldPlots.LeftOut(s.SiteFootprint.Grow(1f).Contains(pt),
                                     s.RoomFootprint != null && s.RoomFootprint.Contains(pt),
                                     s.Building == farm,
                                     s.Order != null && FieldPlots.SiteBusy(s.Order.Kind,
                                         s.Order.State == BuildState.Done))))
                        { tally.Building++; continue; }
                        // Physics check last; see Blocked.
                        if (Blocked(p)) { tally.Blocked++; continue; }
                        // A kept plot carries the marker's crop and id, so Merge and the farmer
                        // know which field and crop it is for.
                        plots.Add(new PlotRule { At = pt, Crop = marker.Crop, FieldId = marker.Id });
                    }
                }
            }
            // The kept rules go through FieldPlots.Merge with an empty first list, and its result
            // is what callers get.
            return FieldPlots.Merge(new List<PlotRule>(), plots);
        }

        // Whatever a marker change makes the plots differ by.
        private static string FieldsSignature(ColonyBuilding farm)
        {
            // One "id=signature" entry per marker, joined by ";"; no farm or no FieldsModule gives
            // "", which matches the initial _plotsSignature so only level or time then trigger a
            // recomputation.
            FieldsModule fieldsMod = farm == null ? null : farm.GetComponent<FieldsModule>();
            return fieldsMod == null ? ""
                : string.Join(";", fieldsMod.Fields().Select(m => m.Id + "=" + m.Signature));
        }

        /// <summary>
        /// "" or null gives null, meaning any ticked crop; a name matching no known crop also gives
        /// null, so CanPlantAt then treats that plot like an unstamped one.
        /// </summary>
        private static CropInfo RuleCrop(string rule) =>
            string.IsNullOrEmpty(rule)
                ? null : CropList.Crops.FirstOrDefault(c => c.Piece == rule);

        /// <summary>Whether a plot is left out for a while.</summary>
        private static string Key(Vector3 plot) => string.Format("{0:0.0},{1:0.0}", plot.x, plot.z);
        /// <summary>
        /// Key rounds x and z to one decimal and ignores height, so (12.34, 5.06) becomes
        /// "12.3,5.1"; a plot is bad only while Time.time is before its stored time.
        /// </summary>
        private bool IsBad(Vector3 plot) =>
            _badPlotUntil.TryGetValue(Key(plot), out float until) && Time.time < until;

        /// <summary>
        /// Overwrites any earlier entry, so the newest reason sets the time; the logged minutes are
        /// seconds divided by 60, e.g. 1800 gives "30".
        /// </summary>
        private void MarkBad(Vector3 plot, float seconds, string why)
        {
            _badPlotUntil[Key(plot)] = Time.time + seconds;
            Log.Info(Citizen.CitizenName + " leaves the plot at (" + plot.x.ToString("0.0") + ", " +
                     plot.z.ToString("0.0") + ") for " + (seconds / PlotsRefreshSeconds).ToString("0") + " minutes: " + why);
        }

        // Whether a plot is fit for the crop: the right biome if the crop has one stated.
        private static bool GrowsAt(CropInfo crop, Vector3 plot) =>
            crop.Biomes == 0 || WorldGenerator.instance == null ||
            (crop.Biomes & (int)WorldGenerator.instance.GetBiome(plot)) != 0;

        // Whether a piece, a tree, a rock or other solid thing stands on the plot; plants,
        // pickables, characters, drops and the ground itself do not count.
        private static bool Blocked(Vector3 at)
        {
            // Sphere of radius 0.45 centred half a unit above the plot, so low ground contact is
            // less likely to be hit than things standing on it.
            foreach (Collider c in Physics.OverlapSphere(at + Vector3.up * 0.5f, 0.45f))
            {
                // Triggers never block.
                if (c == null || c.isTrigger) continue;
                // Plants, pickables, characters, drops and terrain are checked first so that they
                // never count, even when they also carry a blocking component.
                if (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null ||
                    c.GetComponentInParent<Character>() != null || c.GetComponentInParent<ItemDrop>() != null ||
                    c.GetComponentInParent<Heightmap>() != null) continue;
                // Any piece, tree, destructible or collider on the static_solid layer blocks the
                // plot.
                if (c.GetComponentInParent<Piece>() != null || c.GetComponentInParent<TreeBase>() != null ||
                    c.GetComponentInParent<Destructible>() != null ||
                    c.gameObject.layer == LayerMask.NameToLayer("static_solid"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One step of the job: the full-chest run and destroyed references are handled first, then
        /// a rescan if due, then the brain's decision and its action.
        /// </summary>
        public override void Tick(float dt)
        {
            // Runs every tick so the swing's clips are sampled frame by frame while a measurement
            // is open.
            MeasureSwing();
            ColonyBuilding hut = _hut;
            // An empty carry means whatever filled the Storage no longer matters.
            if (Citizen.Carry.Total == 0) _storageFull = false;
            if (_fullChest.Active) PutCultivatorAway(PutAwayWhy(EnvMan.IsNight()));
            // While the full-chest run is active it drives the settler and nothing else in Tick
            // runs.
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full")) return;
            // Destroyed in the world since they were found
            if ((object)_ripe != null && _ripe == null) _ripe = null;
            // ForgetDrop also releases the claim on the vanished drop.
            if ((object)_drop != null && _drop == null) ForgetDrop();

            _rescanTimer -= dt;
            if (_rescanTimer <= 0f) Rescan(hut);

            // The situation is a fresh snapshot each tick; DropsNearby also holds for 5 seconds
            // after a harvest whose drop has not yet been found, so the brain waits for it.
            FarmerAction action = FarmerBrain.Decide(new FarmerSituation
            {
                HasHut = hut != null && hut.Storage != null,
                HasField = _plots.Count > 0,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                SeedsInHand = SeedsHeld(),
                CarryCapacity = Config.ColonyConfig.FarmerCarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null || (_awaitingDrop && Time.time - _pickedTime < 5f),
                RipeCrop = _ripe != null,
                PlantablePlot = _plantPlot >= 0 || _emptyCultivated,
                SeedToPlant = _seedToPlant,
                UncultivatedPlot = _cultivatePlot >= 0,
                HasCultivator = _hasCultivator,
            });

            // On a change of action the work timer and the plot's swing timing restart, so time
            // spent on one task never finishes another.
            if (action != _lastAction)
            {
                Log.Info(Citizen.CitizenName + ": " + (_lastAction?.ToString() ?? "start") + " -> " + action +
                         " (carrying " + Citizen.Carry.Total + ")");
                _lastAction = action;
                _workTimer = 0f;
                _plot.Clear();
            }

            // Night is read once here and used for both the hold decision and the reason given.
            bool night = EnvMan.IsNight();
            // The Cultivator stays in hand only while the work still needs it; see
            // Core.CultivatorHand.
            if (!CultivatorHand.Holds(action, _hasCultivator, PlotsToCultivate, PlotsToPlant,
                    Time.time - _toolWorkAt, night))
                PutCultivatorAway(PutAwayWhy(night));
            // Each case sets the status shown for the settler and then does one step of its work.
            switch (action)
            {
                case FarmerAction.Unemployed:
                    Citizen.Status = "$vc_status_unemployed";
                    Ai.Idle();
                    break;
                case FarmerAction.Rest:
                    Citizen.Status = "$vc_status_resting";
                    // Walks to within 4 of the Farm and idles once there.
                    if (Ai.GoTo(hut.transform.position, 4f)) Ai.Idle();
                    break;
                case FarmerAction.Deposit:
                    Citizen.Status = "$vc_status_delivering";
                    // Walks to the chest and deposits every 2 seconds until the carry goes in.
                    if (ReachHut(hut)) Deliver(hut, dt, DepositRetrySeconds);
                    break;
                case FarmerAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    // Same delivery, retried only every 10 seconds while the Storage is full.
                    if (ReachHut(hut)) Deliver(hut, dt, StorageFullRetrySeconds);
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
                // Status shows either the mend the broken Cultivator needs or that one is needed.
                case FarmerAction.WaitNeedsCultivator:
                    // A broken Cultivator that can be mended now says so; otherwise they need one.
                    ItemDrop.ItemData broken = Citizen.Gear.BrokenMendableNow(GearKind.Cultivator);
                    Citizen.Status = broken != null
                        ? Citizen.Gear.StopStatus(GearKind.Cultivator, broken)
                        : "$vc_status_needs_cultivator_farm";
                    // Waits near the Farm until a Cultivator turns up.
                    WaitNear(hut.transform.position, 4f);
                    break;
                case FarmerAction.WaitNeedsSeeds:
                    Citizen.Status = "$vc_status_needs $vc_seeds";
                    WaitNear(hut.transform.position, 4f);
                    break;
                case FarmerAction.WaitGrowing:
                    Citizen.Status = "$vc_status_crops_growing";
                    Ai.FreeTime(hut.transform.position);
                    break;
                case FarmerAction.WaitNoField:
                    // Status and field tip depend on how many fields the last plot computation
                    // counted.
                    Citizen.Status = FieldWords.NoFieldStatus(_tally.Fields);
                    if (FieldWords.ShowsFieldTip(_tally.Fields))
                        HuginTips.ShowNear(hut.transform.position, "vc_tip_field");
                    Ai.FreeTime(hut.transform.position);
                    break;
            }
        }

        // Coming back to the job: walking starts afresh and the plot being worked
        // picks up where it was.
        public override void Resume()
        {
            // Walk detectors restart, so time spent away doesn't count as being stuck.
            _walkStuck.Reset();
            _depositClock.Stuck.Reset();
            // A zero timer makes the next Tick rescan at once.
            _rescanTimer = 0f;
            // The plot's timing picks up from the saved work timer.
            _plot.Resume(_workTimer, Time.time);
            // A measurement open when the job was left is dropped without logging.
            EndMeasure(false);
        }

        // Night falls: the Cultivator goes away.
        public override void OnNight() => PutCultivatorAway(PutAwayWhy(true));

        // Before night, whatever the settler carries is brought to the Farm, with the
        // Cultivator put away.
        public override bool FinishingBeforeNight(float dt)
        {
            // Returns true while still busy before night; false once there is nothing to bring,
            // nowhere to bring it, or the Storage is full.
            ColonyBuilding hut = _hut;
            if (_fullChest.Active) PutCultivatorAway(PutAwayWhy(true));
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full")) return true;
            // Nothing to do when there is no Storage, it is full, or the settler carries nothing.
            if (hut == null || hut.Storage == null || _storageFull || Citizen.Carry.Total <= 0)
                return false;
            // The Cultivator is put away before the walk to the chest.
            PutCultivatorAway(PutAwayWhy(true));
            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut)) Deliver(hut, dt, DepositRetrySeconds);
            return true;
        }

        /// <summary>
        /// Puts the Cultivator away and releases any drop claim when the job ends.
        /// </summary>
        public override void Stop()
        {
            // A broken Cultivator is put away with the words that say so.
            PutCultivatorAway(Broken ? PutAwayWhy(false) : "the job stops");
            ForgetDrop();
        }

        /// <summary>Whether there is ground to cultivate, and a Cultivator to swing for it.</summary>
        private bool PlotsToCultivate => _cultivatePlot >= 0 && _hasCultivator;

        /// <summary>Whether there is a plot to plant, and a Cultivator to swing for it.</summary>
        private bool PlotsToPlant => _plantPlot >= 0 && _hasCultivator;

        /// <summary>
        /// The reason text comes from CultivatorHand given what work is left, the time of day, the
        /// last use and whether the tool is broken.
        /// </summary>
        private string PutAwayWhy(bool night) =>
            CultivatorHand.PutAwayWhy(PlotsToCultivate, PlotsToPlant, night, _lastWasPlanting, Broken);

        /// <summary>Whether the Cultivator in hand is broken.</summary>
        private bool Broken => _cultivator != null && GearItems.IsBroken(_cultivator);

        // The seeds fetched for plots that the settler still carries.
        private int SeedsHeld()
        {
            // Per seed item, the smaller of what was fetched and what is actually carried; e.g. 6
            // fetched carrots but 3 in the carry count as 3.
            int seeds = 0;
            foreach (var pair in _seedsInHand)
                seeds += Mathf.Min(pair.Value, Citizen.Carry.Count(pair.Key));
            return seeds;
        }

        /// <summary>
        /// Chooses what the farmer could do next; every choice is made afresh, so the previous
        /// targets are cleared before anything else.
        /// </summary>
        private void Rescan(ColonyBuilding hut)
        {
            _rescanTimer = RescanSeconds;
            // Also takes a Cultivator from Storage or asks for a repair, through OwnCultivator.
            _hasCultivator = OwnCultivator(hut);
            _ripe = null;
            _plantPlot = _cultivatePlot = -1;
            _plantable.Clear();
            // Without a Storage nothing is scanned and all targets stay empty.
            if (hut == null || hut.Storage == null) return;

            long t = Perf.Start();
            // The plots are computed only when the fields or the hut's level changed, or once
            // a minute.
            string signature = FieldsSignature(hut);
            // Recomputed when the Farm's level changes, 60 seconds have passed, or a marker's
            // signature changed.
            if (_plotsLevel != hut.WorkLevel || Time.time - _plotsAt > PlotsRefreshSeconds ||
                signature != _plotsSignature)
            {
                List<PlotRule> found = RulesOf(hut, out _tally);
                // An explanation is only made when fields exist but none of their plots can be
                // worked.
                string saying = _tally.Fields > 0 && found.Count == 0
                    ? FieldWords.Tally(_tally) : "";
                // Logged only when the explanation differs from the last one logged.
                if (saying.Length > 0 && saying != _noGroundSaid)
                    Log.Info(Citizen.CitizenName + "'s Farm has fields but no free ground to work: " + saying);
                _noGroundSaid = saying;
                _plots = found.Select(r => CoreVectors.U(r.At)).ToList();
                _plotIndex = new PlotIndex(found.Select(r => r.At).ToList(), 0.4f);
                // A null crop becomes "", so every entry is either a piece name or "" for any
                // ticked crop.
                _plotCrops = found.Select(r => r.Crop ?? "").ToList();
                // Generous: plants grow sideways over the plots
                _reach = (_plots.Count > 0
                    ? _plots.Max(p => Utils.DistanceXZ(p, hut.transform.position)) : 0f) + 2f;
                _plotsLevel = hut.WorkLevel;
                _plotsAt = Time.time;
                _plotsSignature = signature;
            }

            // What was dropped by the last harvest is looked for a while after it.
            if (_drop == null && Time.time - _pickedTime < 20f) FindDrop();

            // The known crop prefab names; pickables of other kinds on a plot still mark it as
            // taken but are never harvested.
            ICollection<string> crops = CropList.GrownPrefabs;
            float reachFromHut = _reach;
            Vector3 hutPos = hut.transform.position;
            Vector3 me = Citizen.transform.position;
            // The nearest ripe crop standing on a plot is the one to harvest.
            _plotIndex.ClearStanding();
            float nearestRipe = float.MaxValue;
            foreach (Pickable c in WorldScan.Pickables())
            {
                if (c == null || Utils.DistanceXZ(c.transform.position, hutPos) > reachFromHut) continue;
                Vector3 cp = c.transform.position;
                // Pickables not on any plot are ignored entirely, neither marked nor harvested.
                if (_plotIndex.IndexOf(CoreVectors.V(cp)) < 0) continue;
                // Anything on a plot marks it taken, ripe or not, so no seed is planted onto it.
                _plotIndex.MarkStanding(CoreVectors.V(cp));
                if (!crops.Contains(Utils.GetPrefabName(c.gameObject)) || !c.CanBePicked()) continue;
                string id = IdOf(c.gameObject);
                // Blocked, just-picked, unreachable and other farmers' crops are skipped.
                if (_blacklist.IsBlocked(id, Time.time) || _picked.IsBlocked(id, Time.time) ||
                    _unreachable.IsBlocked(id, Time.time) ||
                    s_claims.IsTakenByOther(id, Ground(cp), Citizen.Id, Time.time)) continue;
                // The closest remaining one by straight-line distance from the settler wins.
                float distance = Vector3.Distance(me, cp);
                if (distance < nearestRipe) { nearestRipe = distance; _ripe = c; }
            }

            // A plant sick on a plot for too long is removed, and the plot set aside.
            foreach (Plant plant in WorldScan.Plants())
            {
                if (plant == null || Utils.DistanceXZ(plant.transform.position, hutPos) > reachFromHut) continue;
                _plotIndex.MarkStanding(CoreVectors.V(plant.transform.position));
                string key = Key(plant.transform.position);
                // The first unhealthy sighting records the time, a healthy sighting forgets it,
                // and a plant unhealthy for over 90 seconds while on a plot is removed and its
                // plot set aside for 30 minutes.
                if (plant.GetStatus() == global::Plant.Status.Healthy) _sickSince.Remove(key);
                else if (!_sickSince.ContainsKey(key)) _sickSince[key] = Time.time;
                else if (Time.time - _sickSince[key] > SickSeconds &&
                         _plotIndex.IndexOf(CoreVectors.V(plant.transform.position)) >= 0)
                {
                    MarkBad(plant.transform.position, BadPlotSeconds,
                        "the " + Utils.GetPrefabName(plant.gameObject) + " couldn't grow there (" + plant.GetStatus() + ")");
                    _sickSince.Remove(key);
                    var nview = plant.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        // The plant is claimed if another peer owns it, then destroyed through the
                        // net scene.
                        if (!nview.IsOwner()) nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(plant.gameObject);
                    }
                }
            }

            // The crops ticked on the Farm's fields.
            List<CropInfo> ticked = CropList.For(hut).Where(l => l.Ticked)
                .Select(l => l.Crop).ToList();

            // Cleared so only this scan's plots can set it.
            _emptyCultivated = false;
            // The nearest plot to plant and the nearest to cultivate; a plot whose
            // cultivation has begun is kept.
            float nearestPlantDist = float.MaxValue;
            float nearestCultDist = float.MaxValue;
            // One Storage snapshot serves every Stock call in the loop below; the finally clears
            // it so later Stock calls read the Storage live.
            _rescanStock = hut.Storage.Contents();
            try
            {
                for (int i = 0; i < _plots.Count; i++)
                {
                    Vector3 plot = _plots[i];
                    // Plots set aside or with something standing on them are not considered.
                    if (IsBad(plot) || _plotIndex.IsTaken(i)) continue;
                    Heightmap heightmap = Heightmap.FindHeightmap(plot);
                    bool cultivated = heightmap != null && heightmap.IsCultivated(plot);
                    float distance = Vector3.Distance(me, plot);
                    // A tilled plot counts towards _emptyCultivated even when no crop can be
                    // planted on it now.
                    if (cultivated)
                    {
                        _emptyCultivated = true;
                        if (!CanPlantAt(i, ticked)) continue;
                        _plantable.Add(i);
                        if (distance < nearestPlantDist) { nearestPlantDist = distance; _plantPlot = i; }
                    }
                    else if (distance < nearestCultDist || _plot.Begun(Key(plot)))
                    {
                        nearestCultDist = _plot.Begun(Key(plot)) ? float.MinValue : distance;
                        _cultivatePlot = i;
                        _cultivateKey = Key(plot);
                    }
                }
            }
            finally { _rescanStock = null; }

            // Only a plot that passed CanPlantAt makes seeds worth fetching.
            _seedToPlant = _plantPlot >= 0;

            // Nothing to do: just look again after a while, rather than every moment.
            if (_ripe == null && _plantPlot < 0 && _cultivatePlot < 0 && _drop == null)
                _rescanTimer = IdleRescanSeconds;
            // Just harvested and nothing has dropped yet: look again soon.
            if (_awaitingDrop && _drop == null && Time.time - _pickedTime < 5f) _rescanTimer = DropRescanSeconds;
            Perf.Stop("farmer: looking at the field", t);
        }

        /// <summary>Whether plot i can be planted now with a crop it is for and whose seeds are in stock.</summary>
        private bool CanPlantAt(int i, List<CropInfo> ticked)
        {
            // A stamped plot grows only its crop, and only in a biome that crop allows and with
            // its full seed count in stock; an unstamped plot needs one ticked crop meeting the
            // same tests that CropChoice also finds worth planting.
            Vector3 plot = _plots[i];
            // A plot stamped for one crop grows that crop or none.
            string mine = i < _plotCrops.Count ? _plotCrops[i] : "";
            // A stamped crop the colony can't pay for makes the plot unplantable.
            if (CropList.CostsMore(mine)) return false;
            CropInfo rule = RuleCrop(mine);
            return rule != null
                ? GrowsAt(rule, plot) && Stock(rule.Seed) >= rule.SeedCount
                // any ticked crop that thrives there and whose seed is in stock
                : ticked.Any(c => GrowsAt(c, plot) && Stock(c.Seed) >= c.SeedCount &&
                                  CropChoice.WorthPlanting(c, CropList.Crops, Stock));
        }

        /// <summary>
        /// Whether the settler holds a Cultivator, or takes a working one from the Farm's
        /// Storage, putting back a broken one they own in exchange. A broken one that can
        /// be mended asks for a repair instead.
        /// </summary>
        private bool OwnCultivator(ColonyBuilding hut)
        {
            // A held Cultivator answers at once; a broken one that can be mended asks for a repair
            // and the settler waits without one.
            if (Citizen.Gear.Held(GearKind.Cultivator) != null) return true;
            if (Citizen.Gear.BrokenMendable(GearKind.Cultivator) != null)
            { Ai.RepairSoon(); return false; }
            // An owned broken Cultivator is handed back only when a working one was taken in its
            // place.
            ItemDrop.ItemData broken = Citizen.Gear.Owned(GearKind.Cultivator)
                .FirstOrDefault(GearItems.IsBroken);
            // Taking needs a Farm; without one there is no Cultivator to be had.
            ItemDrop.ItemData got = hut != null
                ? Citizen.Gear.Take(GearKind.Cultivator, 0, int.MaxValue, hut, out bool _) : null;
            if (got != null && broken != null) Citizen.Gear.PutBack(broken, hut, out _, false);
            return got != null;
        }

        /// <summary>Whether the settler is close enough to work the plot; otherwise walks
        /// towards it (and counts the walk for the stuck detector).</summary>
        private bool Reach(Vector3 at)
        {
            // Arrival clears the stuck count.
            if (Ai.GoTo(at, WorkReach))
            {
                _walkStuck.Reset();
                return true;
            }
            // Stuck on the way to a plot: it is set aside for 10 minutes and the next tick rescans
            // to pick another.
            if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, at), Time.time))
            {
                // They cannot get to it: set the plot aside for a while
                MarkBad(at, FailedPlotSeconds, "they can't get to it");
                _walkStuck.Reset();
                _rescanTimer = 0f;
            }
            return false;
        }

        /// <summary>Faces the plot and counts a pass of work; true on the pass that finishes the
        /// work (the counter restarts, so that each plot takes its own time).</summary>
        private bool Worked(Vector3 at, float dt)
        {
            // Faces the plot, so that the settler does not plant beside it.
            Ai.Face(at);
            // Work accumulates across ticks; the pass that reaches PlotSeconds resets the timer
            // and reports finished.
            _workTimer += dt;
            if (_workTimer < PlotSeconds()) return false;
            _workTimer = 0f;
            return true;
        }

        /// <summary>How long one plot takes: the farming skill cuts it.</summary>
        private float PlotSeconds() =>
            WorkSeconds / Citizen.SkillSpeed(WorkSkill.Farming);

        /// <summary>
        /// Each pass swings at the plot until Worked reports the plot's time spent, then tills it
        /// and gives the next scan a chance in 0.5 seconds.
        /// </summary>
        private void Cultivate(float dt)
        {
            // The index can be out of range after a rescan replaced _plots.
            if (_cultivatePlot < 0 || _cultivatePlot >= _plots.Count) return;
            Vector3 plot = _plots[_cultivatePlot];
            // Stamps the tool use that keeps the Cultivator in hand in Tick.
            _toolWorkAt = Time.time;
            _lastWasPlanting = false;
            // Taken in hand before walking up, and swung at the plot once there.
            HoldCultivator(FarmerAction.Cultivate);
            string key = _cultivateKey;
            // Not there yet: the plot's timing is told it was left.
            if (!Reach(plot)) { _plot.Left(key); return; }
            // The plot's timing starts once per plot, with a lead drawn from a random value seeded
            // by the settler's name.
            if (_plot.Place != key) _plot.Arrive(key, _workTimer, Time.time, CultivatorHand.Lead(ModRandom.Value("cultivate-swing", Citizen.CitizenName), PlotSeconds()));
            if (!Worked(plot, dt)) { SwingAt(plot); return; }
            // These are read before Clear wipes them, for the log below.
            float finishedAfter = PlotSeconds();
            float swungFor = _plot.Spent(Time.time);
            int swings = _plot.Swings;
            bool pushedOff = _plot.PushedOff;
            _plot.Clear();
            // The ground height is looked up before shaping, so the terrain is cultivated at
            // ground level.
            plot.y = ZoneSystem.instance.GetGroundHeight(plot);
            // If the ground can't be cultivated, the plot is set aside for 10 minutes.
            if (!GroundShaper.Cultivate(plot))
            {
                MarkBad(plot, FailedPlotSeconds, "the Cultivator has no way to cultivate");
                _cultivatePlot = -1;
                return;
            }
            Log.Info(Citizen.CitizenName + " cultivates the plot at (" + plot.x.ToString("0.0") + ", " + plot.z.ToString("0.0") + ") (" +
                     swungFor.ToString("0.0") + " s" + ", its time " + finishedAfter.ToString("0.0") + " s" +
                     ", " + CultivatorHand.Timing(swungFor, finishedAfter, pushedOff) + "; " + swings + " swing" + (swings == 1 ? "" : "s") + ")");
            Citizen.Practise(WorkSkill.Farming);
            // Wears the remembered Cultivator, or the held one if none is remembered.
            Citizen.Gear.Wear(_cultivator ?? Citizen.Gear.Held(GearKind.Cultivator), 1f);
            _cultivatePlot = -1;
            // A short rescan so the freshly tilled plot can be picked for planting.
            _rescanTimer = 0.5f;
        }

        /// <summary>
        /// Takes the settler's own Cultivator in hand for the work: a broken one is put
        /// away, one no longer in their inventory is forgotten.
        /// </summary>
        private void HoldCultivator(FarmerAction forWhat)
        {
            // Without a body or inventory nothing is held.
            Humanoid zombie = Citizen.Body;
            Inventory inv = zombie != null ? zombie.GetInventory() : null;
            if (inv == null) return;

            // A broken Cultivator is put away first, clearing _cultivator so a working one is
            // looked for below.
            if (_cultivator != null && GearItems.IsBroken(_cultivator))
                PutCultivatorAway(PutAwayWhy(EnvMan.IsNight()));

            // A remembered Cultivator that is not in the inventory anymore
            // must not count as held.
            if (_cultivator != null && !inv.ContainsItem(_cultivator))
            {
                // Unequipped before being forgotten, so the body doesn't keep holding an item no
                // longer in the inventory.
                if (zombie.IsItemEquiped(_cultivator)) zombie.UnequipItem(_cultivator, triggerEquipEffects: false);
                _cultivator = null;
            }

            if (_cultivator == null)
            {
                // The Cultivator from the settler's gear, or null when they have none that works.
                _cultivator = Citizen.Gear.Held(GearKind.Cultivator);
                if (_cultivator == null)
                {
                    // Said once until they hold one again.
                    if (!_toldNoneOwn)
                        Log.Info(Citizen.CitizenName + " has no Cultivator of their own that works to hold; they hold nothing");
                    // The flag is cleared once one is found, so a later loss is logged again.
                    _toldNoneOwn = true;
                    return;
                }
                _toldNoneOwn = false;
                Log.Info(Citizen.CitizenName + " takes their own Cultivator in hand to "
                    + CultivatorHand.TakenOutFor(forWhat));
            }

            // Keep it in the visible hand while tool work goes on.
            if (!zombie.IsItemEquiped(_cultivator) && !SettlerPose.HandsBusy(zombie)) zombie.EquipItem(_cultivator, triggerEquipEffects: false);
        }

        // Puts away the Cultivator the settler holds, with any other Cultivator they own.
        private void PutCultivatorAway(string why)
        {
            // Putting the tool away also ends the plot's swing timing and any open measurement,
            // without a log.
            _plot.Clear();
            EndMeasure(false);
            Humanoid zombie = Citizen != null ? Citizen.Body : null;
            // With none remembered, a Cultivator in the visible or hidden right hand is found
            // through reflection; otherwise there is nothing to put away.
            if (_cultivator == null)
            {
                // Any Cultivator they hold in the right hand counts, not only the remembered one.
                ItemDrop.ItemData wielded = zombie != null && s_rightItem != null ? s_rightItem(zombie) : null;
                ItemDrop.ItemData hidden = zombie != null && s_hiddenRightItem != null ? s_hiddenRightItem(zombie) : null;
                if (GearItems.KindOf(wielded) == GearKind.Cultivator)
                    _cultivator = wielded;
                else if (GearItems.KindOf(hidden) == GearKind.Cultivator)
                    _cultivator = hidden;
                else return;
            }
            if (zombie != null)
            {
                // The remembered one and every other owned Cultivator are unequipped.
                zombie.UnequipItem(_cultivator, triggerEquipEffects: false);
                foreach (ItemDrop.ItemData owned in Citizen.Gear.Owned(GearKind.Cultivator))
                    if (owned != _cultivator) zombie.UnequipItem(owned, triggerEquipEffects: false);
            }
            _cultivator = null;
            Log.Info((Citizen != null ? Citizen.CitizenName : "A farmer") + " puts the Cultivator away (" + why + ")");
        }

        /// <summary>
        /// One swing of the Cultivator at the plot, when the plot's timing allows one and
        /// the settler faces it.
        /// </summary>
        private void SwingAt(Vector3 plot)
        {
            // Swings only with a remembered Cultivator and a body.
            Humanoid zombie = Citizen.Body;
            if (_cultivator == null || zombie == null) return;
            // Held means in the right hand when reflection works, otherwise simply equipped.
            bool held = s_rightItem != null ? s_rightItem(zombie) == _cultivator : zombie.IsItemEquiped(_cultivator);
            // The plot's timing says whether a swing is due, given the hold, any attack in
            // progress and the work timer.
            if (!_plot.MaySwing(held, zombie.InAttack(), _workTimer, PlotSeconds(), Time.time))
                return;
            Vector3 me = Citizen.transform.position;
            // Faces the plot at the settler's own height, so only the horizontal direction counts.
            if (!Ai.IsFacing(new Vector3(plot.x, me.y, plot.z))) return;

            SettlerPose pose = Citizen.GetComponent<SettlerPose>();
            if (pose == null) return;
            string attackAnimation = _cultivator.m_shared.m_attack?.m_attackAnimation ?? "";
            // The Cultivator's own attack animation first, then the hoe's.
            string gesture = CultivatorHand.SwingAnimation(attackAnimation, pose.Has);
            if (gesture.Length == 0)
            {
                if (!_toldNoSwing)
                    Log.Info(Citizen.CitizenName + " has no swing for the Cultivator (its attack animation '" + attackAnimation + "' and the hoe's 'swing_hoe' aren't in the settler's animator); they cultivate without one");
                _toldNoSwing = true;
                return;
            }
            pose.Gesture(gesture);
            _plot.Swung(Time.time);
            // A second swing while one is being followed ends the measurement with its log, so
            // each measurement covers one swing.
            if (_measureFrom >= 0f) { EndMeasure(true); return; }
            // Only the first swing any farmer makes is followed, since s_swingMeasured is static.
            if (!s_swingMeasured) BeginMeasure(gesture, attackAnimation, pose);
        }

        /// <summary>
        /// Starts following the first swing: which clips it plays over its first 3
        /// seconds, and when it lands.
        /// </summary>
        private void BeginMeasure(string gesture, string attackAnimation, SettlerPose pose)
        {
            // The log says whether the Cultivator's own animation played or the hoe's stood in for
            // it.
            _measuredGesture = gesture == attackAnimation
                ? "gesture '" + gesture + "' (the Cultivator's own attack animation)"
                : "gesture '" + gesture + "' (the hoe's: the Cultivator's attack animation '" +
                  attackAnimation + "' isn't in the settler's animator)";
            Log.Info(Citizen.CitizenName + "'s first Cultivator swing plays the " + _measuredGesture);
            _measureFrom = Time.time;
            _landedAfter = -1f;
            _clipsSeen.Clear();
            // Clips playing at the swing's start are recorded so MeasureSwing ignores them.
            pose.ClipsPlaying(_clipsNow);
            _clipsAtSwing.Clear();
            foreach (string name in _clipsNow.Keys) _clipsAtSwing.Add(name);
            // The first landing within this measurement.
            SwingLog.BeginSwing(Citizen, () => { if (_measureFrom >= 0f && _landedAfter < 0f) _landedAfter = Time.time - _measureFrom; });
        }

        private void MeasureSwing()
        {
            // Does nothing unless a swing is being followed.
            if (_measureFrom < 0f) return;
            float elapsed = Time.time - _measureFrom;
            SettlerPose pose = Citizen.GetComponent<SettlerPose>();
            if (pose != null)
            {
                pose.ClipsPlaying(_clipsNow);
                foreach (KeyValuePair<string, float> clip in _clipsNow)
                {
                    if (_clipsAtSwing.Contains(clip.Key)) continue;
                    // A new clip's entry starts with both times at now; each later sighting moves
                    // the last-seen time, e.g. first seen 0.20 s and last at 0.90 s logs
                    // "0.20-0.90 s".
                    if (!_clipsSeen.TryGetValue(clip.Key, out float[] range))
                        _clipsSeen[clip.Key] = range = new[] { clip.Value, elapsed, elapsed };
                    range[2] = elapsed;
                }
            }
            // The measurement closes after 3 seconds even with no second swing.
            if (elapsed >= MeasureSeconds) EndMeasure(true);
        }

        private void EndMeasure(bool log)
        {
            // Ends following the swing; without logging s_swingMeasured stays false, so a later
            // swing is followed again.
            if (_measureFrom < 0f) return;
            float elapsed = Time.time - _measureFrom;
            SwingLog.EndSwing(Citizen);
            _measureFrom = -1f;
            if (!log) return;
            // Marks swings as measured only when the result is logged.
            s_swingMeasured = true;
            string clips = _clipsSeen.Count == 0
                ? "no new clip seen"
                : string.Join(", ", _clipsSeen.Select(c =>
                    "clip '" + c.Key + "' " + c.Value[0].ToString("0.00") + " s long, seen " +
                    c.Value[1].ToString("0.00") + "-" + c.Value[2].ToString("0.00") + " s"));
            // The 0.5 and 1.2 seconds in the text are printed for comparison only.
            Log.Info(Citizen.CitizenName + ": the Cultivator's swing: " + _measuredGesture + "; " + clips +
                     "; it landed after " + (_landedAfter >= 0f ? _landedAfter.ToString("0.00") + " s" : "nothing (no landing)") +
                     "; measured over " + elapsed.ToString("0.00") + " s (the timing's guesses: lands " +
                     0.5f.ToString("0.0") + " s, next swing " + 1.2f.ToString("0.0") + " s)");
        }

        /// <summary>
        /// Chooses a crop for the plot, fetches its seeds from the Farm in batches if the carry is
        /// short, walks to the plot, swings for the plot's time if a Cultivator is held, then
        /// checks the ground and places the plant.
        /// </summary>
        private void Plant(ColonyBuilding hut, float dt)
        {
            if (_plantPlot < 0 || _plantPlot >= _plots.Count) return;
            // Without a Cultivator the plot is still planted, only without swings or wear.
            bool wields = _hasCultivator;
            // The Cultivator is held on the way, so that it is in hand at the plot.
            if (wields) { _toolWorkAt = Time.time; _lastWasPlanting = true; HoldCultivator(FarmerAction.Plant); }

            // A plot index beyond _plotCrops counts as unstamped.
            string plotCrop = _plantPlot < _plotCrops.Count ? _plotCrops[_plantPlot] : "";
            // A stamped plot whose crop the colony cannot pay for is left alone
            if (CropList.CostsMore(plotCrop)) { _crop = null; _seedToPlant = false; return; }
            CropInfo rule = RuleCrop(plotCrop);
            Vector3 target = _plots[_plantPlot];
            // the crops the owner ticked for this field that the plot also suits
            List<CropInfo> ticked = CropList.For(hut).Where(l => l.Ticked && GrowsAt(l.Crop, target) &&
                                         CropChoice.WorthPlanting(l.Crop, CropList.Crops, Stock)).Select(l => l.Crop).ToList();
            // A crop chosen before that no longer fits this plot is dropped
            if (_crop != null && (rule != null ? _crop != rule : !ticked.Contains(_crop))) _crop = null;

            // A new crop is chosen only when none is set or the carry is short of its seeds.
            if (_crop == null || Citizen.Carry.Count(_crop.Seed) < _crop.SeedCount)
            {
                // A stamped plot takes its own crop if its seeds are in stock; otherwise the next
                // ticked crop in turn whose seeds are in stock.
                CropInfo next = rule != null
                    ? Stock(rule.Seed) >= rule.SeedCount ? rule : null
                    // the next ticked crop in turn whose seeds are in stock
                    : CropChoice.Next(ticked, seed => ticked.Any(c => c.Seed == seed && Stock(seed) >= c.SeedCount), ref _turn);
                // Nothing ticked is in stock: nothing to do, and nothing to fetch.
                if (next == null) { _seedToPlant = false; return; }
                _crop = next;
                if (Citizen.Carry.Count(next.Seed) < next.SeedCount)
                {
                    // Seeds are fetched at the chest, so the settler walks there first.
                    if (!ReachHut(hut)) return;
                    // Take enough seeds for every plot awaiting this crop, so the settler
                    // goes back to the hut once per batch rather than once per piece.
                    int waiting = _plantable.Count(i =>
                        i < _plotCrops.Count && (_plotCrops[i] == next.Piece ||
                            (_plotCrops[i].Length == 0 && GrowsAt(next, _plots[i]))));
                    hut.Storage.Contents().TryGetValue(next.Seed, out int stored);
                    // At least enough for one planting, e.g. SeedCount 1 and none carried gives 1,
                    // or more if SeedBatch.ToTake asks for a batch.
                    int want = Mathf.Max(next.SeedCount - Citizen.Carry.Count(next.Seed),
                        SeedBatch.ToTake(Mathf.Max(1, waiting), next.SeedCount, stored,
                            Citizen.Carry.Count(next.Seed)));
                    int took = 0;
                    // Seeds are taken one at a time until the want is met or the Storage gives no
                    // more.
                    for (; took < want && hut.Storage.TryTakeItem(
                             next.Seed, Citizen.Carry, true, false, false); took++) { }
                    Citizen.SaveCarry();
                    if (took > 0)
                    {
                        _seedsInHand[next.Seed] = (_seedsInHand.TryGetValue(next.Seed, out int h) ? h : 0) + took;
                        SeedFetches++;
                    }
                    // Still short after fetching: drop the crop and look again after what
                    // SeedBatch.LookAgainIn gives for the seeds taken.
                    if (Citizen.Carry.Count(next.Seed) < next.SeedCount)
                    {
                        // Not enough to get: look again later.
                        _crop = null;
                        _rescanTimer = SeedBatch.LookAgainIn(took); return;
                    }
                    Log.Info(Citizen.CitizenName + " takes " + took + " " + next.Seed + " from the Farm to plant " + next.Piece + " (" + waiting + " plots wait for it)");
                }
            }

            // The plot is re-read from _plots, since a fetch may have taken ticks.
            Vector3 plot = _plots[_plantPlot];
            string key = Key(plot);
            if (!Reach(plot)) { _plot.Left(key); return; }
            // The swings start once per plot attempt, not on every tick.
            if (wields && _plot.Place != key)
                _plot.Arrive(key, _workTimer, Time.time,
                    CultivatorHand.Lead(ModRandom.Value("plant-swing", Citizen.CitizenName), PlotSeconds()));
            // The Cultivator's own swing while the plot is worked.
            if (!Worked(plot, dt)) { if (wields) SwingAt(plot); return; }
            float finishedAfter = PlotSeconds();
            float swungFor = _plot.Spent(Time.time);
            int swings = _plot.Swings;
            bool pushedOff = _plot.PushedOff;
            // Swing details are logged only when the timing belongs to this plot.
            bool started = wields && _plot.Place == key;
            _plot.Clear();
            plot.y = ZoneSystem.instance.GetGroundHeight(plot);
            // Looks up the crop's prefab by its piece name.
            GameObject prefab = ZNetScene.instance.GetPrefab(_crop.Piece);
            Heightmap heightmap = Heightmap.FindHeightmap(plot);
            // The first failed check names the reason: no prefab, no terrain, untilled ground,
            // something in the way, or the wrong biome.
            string failure = prefab == null ? "no such crop"
                : heightmap == null ? "no ground"
                : !heightmap.IsCultivated(plot) ? "not tilled"
                : !HasRoom(_crop, plot) ? "no room"
                : !GrowsAt(_crop, plot) ? "it doesn't grow there" : null;
            if (failure != null)
            {
                // How many times running this plot has refused a plant, and how long
                // the farmer leaves it: see Core.PlotRetry.
                int failed = (_plantFailures.TryGetValue(Key(plot), out int n) ? n : 0) + 1;
                _plantFailures[Key(plot)] = failed;
                MarkBad(plot, PlotRetry.Seconds(failed), _crop.Piece + " can't be planted there (" + failure + ")");
                _plantPlot = -1;
                _rescanTimer = 0f;
                return;
            }
            // The plant gets a rotation from a random value seeded by the settler's name.
            UnityEngine.Object.Instantiate(prefab, plot, ModRandom.Turn("cosmetic", Citizen.CitizenName));
            // A success clears the plot's failure count, so a later failure pauses it from the
            // start again.
            _plantFailures.Remove(Key(plot));
            Citizen.Carry.Remove(_crop.Seed, _crop.SeedCount);
            Citizen.SaveCarry();
            // The fetched-seed record shrinks with the planting but never below 0.
            if (_seedsInHand.TryGetValue(_crop.Seed, out int held))
                _seedsInHand[_crop.Seed] = Mathf.Max(0, held - _crop.SeedCount);
            Planted++;
            Citizen.Practise(WorkSkill.Farming);
            string wear = "";
            if (wields)
            {
                ItemDrop.ItemData cultivator = _cultivator ?? Citizen.Gear.Held(GearKind.Cultivator);
                if (cultivator != null)
                {
                    // A planting is a swing: the tool wears under its own use.
                    float before = cultivator.m_durability;
                    // Wear is logged only if the durability actually went down.
                    Citizen.Gear.Wear(cultivator, 1f);
                    if (cultivator.m_durability < before)
                        wear = "; their Cultivator " + before.ToString("0.00") + " -> " + cultivator.m_durability.ToString("0.00");
                }
            }
            Log.Info(Citizen.CitizenName + " plants " + _crop.Piece + " at (" + plot.x.ToString("0.0") + ", " + plot.z.ToString("0.0") + ")" +
                     (started ? " (" + swungFor.ToString("0.0") + " s, its time " + finishedAfter.ToString("0.0") + " s, "
                              + CultivatorHand.Timing(swungFor, finishedAfter, pushedOff)
                              + "; " + swings + " swing" + (swings == 1 ? "" : "s") + ")" : "") +
                     wear);
            _crop = null;
            _plantPlot = -1;
            // The plant cache is refreshed so the next scan marks this plot taken.
            WorldScan.InvalidatePlants();
            // A short rescan picks the next plot quickly.
            _rescanTimer = 0.5f;
        }

        /// <summary>Whether there is room for a crop at its spot: nothing solid but other
        /// plants within the crop's grow radius.</summary>
        private static bool HasRoom(CropInfo crop, Vector3 at)
        {
            // The layer mask is built once and reused.
            if (s_growSpaceMask == 0)
                s_growSpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            // The radius is never below 0.3, even for a crop with a smaller grow radius.
            float radius = Mathf.Max(0.3f, crop.GrowRadius);
            // Any collider on these layers that isn't part of a plant means no room.
            foreach (Collider c in Physics.OverlapSphere(at, radius, s_growSpaceMask))
                if (c != null && c.GetComponentInParent<Plant>() == null) return false;
            return true;
        }

        /// <summary>How many of an item the colony has: what the settler carries, plus what the
        /// farm keeps.</summary>
        private int Stock(string item)
        {
            // Uses the rescan's snapshot while Rescan runs, otherwise the Storage live; e.g. 2
            // carried and 5 stored gives 7.
            Dictionary<string, int> stored = _rescanStock
                ?? (_hut != null && _hut.Storage != null ? _hut.Storage.Contents() : null);
            return Citizen.Carry.Count(item) + (stored != null && stored.TryGetValue(item, out int n) ? n : 0);
        }

        /// <summary>
        /// Walks to the chosen ripe crop, works it for the plot time, picks it, and records where
        /// and what was picked so FindDrop can find its drop.
        /// </summary>
        private void Harvest(float dt)
        {
            Pickable crop = _ripe;
            if (crop == null) return;
            // No longer pickable: forget it and rescan at once.
            if (!crop.CanBePicked()) { _ripe = null; _rescanTimer = 0f; return; }

            Vector3 at = crop.transform.position;
            string id = IdOf(crop.gameObject);
            // Claims the crop on each pass so other farmers keep off it.
            if (!s_claims.TryClaim(id, Ground(at), Citizen.Id, Time.time))
            { _ripe = null; _rescanTimer = 0f; return; }
            // Stuck on the way: the crop is marked unreachable, its claim released, and it is
            // forgotten.
            if (!Ai.GoTo(at, WorkReach))
            {
                // If the settler cannot get to it: skip it for a while, rather than
                // walking into it until the end of time.
                if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, at), Time.time))
                {
                    Log.Info(Citizen.CitizenName + " can't get to the " + Utils.GetPrefabName(crop.gameObject) + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "); they try again later");
                    _unreachable.Add(id, Time.time); s_claims.Release(id, Citizen.Id); _ripe = null; _walkStuck.Reset();
                }
                return;
            }
            _walkStuck.Reset();
            if (!Worked(at, dt)) return;

            // The crop's network view is read through reflection; without a valid one the pick
            // waits.
            ZNetView nview = s_pickableView(crop);
            if (nview == null || !nview.IsValid()) return;
            _pickedItem = crop.m_itemPrefab != null ? crop.m_itemPrefab.name : "";
            // Drops within 3 of the crop before the pick are remembered so they aren't taken for
            // its yield.
            _dropsBefore.Clear();
            foreach (ItemDrop d in WorldScan.Drops())
                if (d != null && Vector3.Distance(d.transform.position, at) <= 3f)
                    _dropsBefore.Add(IdOf(d.gameObject));

            // The pick goes through the game's RPC.
            nview.InvokeRPC("RPC_Pick", 0);
            Citizen.Practise(WorkSkill.Farming);
            // Deeds count the crop's amount, at least 1.
            Deeds.Count(Citizen.ColonyId, "gathered", Mathf.Max(1, crop.m_amount));
            Citizen.CountDeed("reaped", Mathf.Max(1, crop.m_amount));
            Log.Info(Citizen.CitizenName + " harvests the " + Utils.GetPrefabName(crop.gameObject) + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + ")");
            // The claim is released and the crop put on the just-picked list, so the next scan
            // leaves it alone.
            s_claims.Release(id, Citizen.Id);
            _picked.Add(id, Time.time);
            _awaitingDrop = true;
            _pickedAt = at;
            _pickedTime = Time.time;
            _ripe = null;
            // Drop cache refreshed so the next scan can see the new drop.
            WorldScan.InvalidateDrops();
            _rescanTimer = 0.5f;
        }

        /// <summary>After a harvest: finds the nearest dropped item of the picked kind close to
        /// where the crop was, that was not lying there before the pick, and claims it.</summary>
        private void FindDrop()
        {
            // Only a non-piece drop within 3 of the picked spot, of the picked item's kind, not
            // there before the pick, not blacklisted and not claimed by another farmer qualifies;
            // the nearest to the settler wins.
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (ItemDrop d in WorldScan.Drops())
            {
                if (d == null || d.IsPiece()) continue;
                Vector3 p = d.transform.position;
                if (Vector3.Distance(p, _pickedAt) > 3f) continue;
                if (Utils.GetPrefabName(d.gameObject) != _pickedItem) continue;
                string id = IdOf(d.gameObject);
                if (_dropsBefore.Contains(id) || _blacklist.IsBlocked(id, Time.time) ||
                    s_claims.IsTakenByOther(id, Ground(p), Citizen.Id, Time.time)) continue;
                float dist = Vector3.Distance(Citizen.transform.position, p);
                if (dist >= bestDist) continue;
                best = d; bestDist = dist;
            }
            // Not found yet: the next rescan tries again within its window.
            if (best == null) return; // looked for again on the next rescan
            _awaitingDrop = false;
            _drop = best;
            _dropId = IdOf(best.gameObject);
            // Losing the claim to another farmer means the drop is given up at once.
            if (!s_claims.TryClaim(_dropId, Ground(best.transform.position), Citizen.Id, Time.time)) ForgetDrop();
        }

        private void Gather()
        {
            // With no drop the settler just idles.
            if (_drop == null) { Ai.Idle(); return; }

            Vector3 at = _drop.transform.position;
            // The drop must be within 1.2 before it can be taken.
            if (!Ai.GoTo(at, 1.2f))
            {
                // Stuck on the way: the drop is blacklisted and given up.
                if (_walkStuck.Update(Vector3.Distance(Citizen.transform.position, at), Time.time))
                {
                    _blacklist.Add(_dropId, Time.time);
                    ForgetDrop();
                    _walkStuck.Reset();
                }
                return;
            }
            _walkStuck.Reset();
            var nview = _drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { ForgetDrop(); return; }
            // The drop must be owned before taking; ownership is requested and tried again next
            // tick.
            if (!nview.IsOwner()) { _drop.RequestOwn(); return; }

            // Loads the drop's item data, adds its full stack to the carry, then destroys the
            // drop.
            _drop.Load();
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();
            // A zero timer rescans at once for the next task.
            _rescanTimer = 0f;
        }

        /// <summary>Walks to the hut's chest and reports whether they may reach into it; a
        /// settler stuck on the way says so in their status.</summary>
        private bool ReachHut(ColonyBuilding hut)
        {
            // The walk and reach go through the AI with this job's reach clock; ReachRules decides
            // from the result whether taking from the chest is allowed.
            if (ReachRules.MayTake(Ai.Reach(hut.transform.position, ReachKind.Chest, _depositClock,
                    "the hut's chest", "reach into it")))
                return true;
            // Only a stuck walk changes the status; otherwise the caller's status stays.
            if (_depositClock.Stuck.IsStuck) Citizen.Status = "$vc_status_cant_reach_hut";
            return false;
        }

        /// <summary>
        /// Attempts are spaced by the given seconds; after a successful deposit the timer is zeroed
        /// so the next load goes in without waiting.
        /// </summary>
        private void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();
            _depositTimer -= dt;
            if (_depositTimer > 0f) return;
            _depositTimer = retrySeconds;
            var deposited = hut.Storage.TryDeposit(Citizen.Carry);
            // A busy Storage is retried after the wait, with nothing else changed.
            if (deposited == StorageModule.DepositResult.Busy) return;
            // Full counts only when the full-chest run chose no other chest.
            _storageFull = deposited == StorageModule.DepositResult.StorageFull &&
                           !_fullChest.Choose(Citizen, hut, null);
            Citizen.SaveCarry();
            _crop = null; // reconsider the crop choice once emptied
            // Once the Storage takes what they carry, the seeds fetched are forgotten:
            if (!_storageFull) _seedsInHand.Clear();
            if (!_storageFull) _depositTimer = 0f;
        }

        /// <summary>Gives up the current drop and its claim, so that another is looked for.</summary>
        private void ForgetDrop()
        {
            // Releases the claim only when a drop id is held.
            if (_dropId.Length > 0) s_claims.Release(_dropId, Citizen.Id);
            _drop = null;
            _dropId = "";
        }

        /// <summary>A position as the claim board keeps it.</summary>
        private static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);

        /// <summary>
        /// A valid network object gives its ZDO id, so every peer agrees on it; otherwise the local
        /// instance id, or "" for null.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsValid()) return nview.GetZDO().m_uid.ToString();
            return go != null ? go.GetInstanceID().ToString() : "";
        }
    }
}
