/*
 * Starts a colony building's camp and raises it level by level on the machine that owns it. It
 * also plans the ground of the building's site. A camp starts by placing the design's first level
 * at the building, sweeping stray fires, surveying the site and judging it. A red verdict is
 * stored on the ZDO under "vc_camp_waits" in place of an order. CampTick then raises one level at
 * a time, held back by the colony's builder's huts and by a wait after a red verdict, and CampLine
 * turns the order and stored wait into a status line. Footprints and door landings are cached
 * against the plan or house they came from, and they feed GroundOps and SmoothSpots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Raises a colony building's levels on the server: starts and grows camps,
    /// checks what may be raised, and plans the ground of the building's site.
    /// </summary>
    public partial class ConstructionModule : MonoBehaviour
    {
        /// <summary>
        /// What the camp starts on, when it has nothing on: the design's first level,
        /// from the same files the levels build by. Nothing that can't be sited
        /// properly is started; a red site says why.
        /// </summary>
        private bool TryStartCamp(out string why)
        {
            // why starts empty, and every early false return before the red check leaves it empty,
            // so the caller can tell a red site apart from other failures.
            why = "";
            if (HouseGuard("trystartcamp")) return false;
            // A camp that already has an order has started, so only an order-less camp goes on.
            if (!IsCamp || Order != null) return false;

            string problem;
            // The library's problem text is dropped; a missing first-level design returns false
            // with why empty.
            var blueprint = BlueprintLibrary.For(_building.Type, 1, out problem);
            if (blueprint == null)
                return false;
            List<PlannedPiece> plan;
            // The blueprint is placed at the building's current position and rotation, converted
            // through CoreVectors; a placing failure also returns false with why empty.
            if (!BlueprintPlan.TryPlace(blueprint, _building.Type.PrefabName,
                CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), out plan, out problem))
                return false;
            // The sweep runs before the survey and before any verdict, so old fires are taken down
            // even when the camp then fails to start.
            TakeDownOldFires();
            // Unlike PreviewUpgrade, this survey passes false for its flag, with the stone rate
            // and fresh empty lists.
            var look = SiteSurvey.Look(plan, transform.position, transform.rotation, this,
                null, MatchesPlan, GroundShaper.StonePerCubicMetre,
                new List<SiteThing>(), new List<Piece>(), false, null, null);
            // Judged against the colony's builder level, which is at least 1 even with no hut, and
            // with no tools.
            var verdict = SiteCheck.Judge(look, ColonyBuilderLevel(_building.ColonyId), null);
            if (verdict.Colour == SiteColour.Red)
            {
                // The red reason is stored with level 0, both as why and on the ZDO, so CampLine
                // shows it until a later start clears it.
                why = CampWait.Store(SiteText.RedToken(verdict.Red), 0);
                _nview.GetZDO().Set("vc_camp_waits", why);
                return false;
            }
            // The stored wait is cleared once an order is made; success is whether Order is now
            // set.
            CreateOrder();
            _nview.GetZDO().Set("vc_camp_waits", "");
            return Order != null;
        }

        /// <summary>
        /// Fires near this camp left by a building that is gone, taken down; a fire
        /// whose building still stands stays.
        /// </summary>
        internal void SweepOldFires()
        {
            // Outside entry to the same sweep the camp runs when it starts.
            TakeDownOldFires();
        }

        private void TakeDownOldFires()
        {
            // Only camps sweep, and only when the network scene exists and the area round the camp
            // is ready.
            if (!IsCamp || ZNetScene.instance == null ||
                !ZNetScene.instance.IsAreaReady(transform.position)) return;
            var near = new List<Piece>();
            // The radius is the same 14 that SweepsOldFire uses as a camp's reach.
            Piece.GetAllPiecesInRadius(transform.position, 14f, near);
            foreach (var fire in near)
            {
                if (fire == null) continue;
                var site = PiecePlacer.SiteOf(fire.gameObject);
                var prefab = Utils.GetPrefabName(fire.gameObject);
                // CampRules decides from whether the prefab is a fire, the site tag, this camp's
                // id, whether a building with that tag still exists, and, only for a non-empty
                // tag, whether the fire is a room piece.
                if (!CampRules.TakesDownOldFire(PiecePlacer.IsFire(prefab), site, _building.Id,
                        ColonyBuilding.FindById(site) != null, site.Length > 0 && HouseGather.IsRoomPiece(fire)))
                    continue;
                // Several camps can find the same fire; only the one SweepsOldFire picks goes on
                // to take it down.
                if (!SweepsOldFire(fire.transform.position)) continue;
                Log.Event($"{_building.TypeId} {_building.Id}: the camp takes down the {prefab} at {fire.transform.position} " +
                          $"left by building {site}, which is gone");
                TakeDownFire(fire);
            }
        }

        /// <summary>
        /// Whether this camp is the one to take a fire down: the camps within reach
        /// of it, by their distance, decide.
        /// </summary>
        private bool SweepsOldFire(Vector3 fire)
        {
            // ids and dists are parallel lists: index i of each describes the same camp.
            var ids = new List<string>();
            var dists = new List<float>();
            foreach (var b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || string.IsNullOrEmpty(b.Id)) continue;
                var m = b.GetComponent<ConstructionModule>();
                var d = Vector3.Distance(b.transform.position, fire);
                // Only valid camps with an id and within 14 of the fire are counted, this camp
                // included when it is in reach.
                if (m == null || !m.IsCamp || d > 14f) continue;
                ids.Add(b.Id);
                dists.Add(d);
            }
            return CampRules.SweepsOldFire(_building.Id, ids, dists);
        }

        /// <summary>
        /// A second fire of this site's own beside one the plan puts there, taken
        /// down.
        /// </summary>
        private void TakeDownTwinFires(IReadOnlyList<PlannedPiece> plan, List<Piece> near)
        {
            // One pass per distinct fire prefab in the plan, counting only valid planned pieces.
            foreach (var kind in plan.Where(p => p.IsValid && PiecePlacer.IsFire(p.Prefab))
                                     .Select(p => p.Prefab).Distinct().ToList())
            {
                var planned = plan.Where(p => p.IsValid && p.Prefab == kind)
                                  .Select(p => p.Position).ToList();
                // Existing fires are the nearby pieces of that prefab tagged with this building's
                // own site id.
                var existing = near.Where(p => p != null &&
                    Utils.GetPrefabName(p.gameObject) == kind &&
                    PiecePlacer.SiteOf(p.gameObject) == _building.Id).ToList();
                // FiresToTakeDown gives indices into existing, matched against the planned
                // positions.
                foreach (var i in DesignDiff.FiresToTakeDown(planned,
                    existing.Select(p => CoreVectors.V(p.transform.position)).ToList()))
                {
                    var fire = existing[i];
                    Log.Event($"{_building.TypeId} {_building.Id}: takes down a second {kind} at {fire.transform.position}, " +
                              $"beside one planned there");
                    // Removing the fire from near keeps the caller's list free of a piece that has
                    // just been destroyed.
                    near.Remove(fire);
                    TakeDownFire(fire);
                }
            }
        }

        private static void TakeDownFire(Piece fire)
        {
            var nv = fire.GetComponent<ZNetView>();
            // Ownership is claimed first when another peer owns the piece's view, then its
            // resources are dropped and the object destroyed.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            fire.DropResources(null);
            ZNetScene.instance.Destroy(fire.gameObject);
        }

        /// <summary>The camp's raise, on the server. Anyone with rights to the hall.</summary>
        private void OnStartCamp(long sender)
        {
            // Only the owning, valid camp acts, and only for a sender with rights.
            if (HouseGuard("startcamp")) return;
            if (!IsValid || !_nview.IsOwner() || !IsCamp || !Allowed(sender)) return;
            if (Order != null) return;
            string why;
            // An empty why means no design or a failed placement, and it is reported as no design.
            if (TryStartCamp(out why))
                Tell(sender, "$vc_camp_started");
            else
                Tell(sender, why.Length > 0 ? why : "$vc_camp_no_design");
        }

        /// <summary>
        /// The camp's next level, looked at again soon after a change to the colony,
        /// not on a wait.
        /// </summary>
        public void CampSoon()
        {
            if (!IsCamp || !IsValid || !_nview.IsOwner()) return;
            // The time of the last red verdict is set as early as it can go, so a wait measured
            // from it has long passed.
            _campRedAt = double.NegativeInfinity;
            // CampTick is invoked by name after two seconds, so it must keep that name.
            Invoke("CampTick", 2f);
        }

        private void CampTick()
        {
            if (!IsCamp || !IsValid || !_nview.IsOwner()) return;
            // A camp with no order has not been started.
            var order = Order;
            if (order == null) return;
            // An order that is not Done still has work in progress.
            var unfinished = order.State != BuildState.Done;
            var hutLevel = HighestBuilderHutLevel(_building.ColonyId);
            // NextLevel gives 0 when there is nothing to raise now.
            var next = CampRules.NextLevel(_building.Level, CampLevel, unfinished, hutLevel);
            if (next == 0)
            {
                // The stored wait names the next camp level, CampLevel + 1, when a builder is
                // awaited, and is empty otherwise. It is written only when it changes.
                var stop = CampRules.WaitsForBuilder(_building.Level, CampLevel, unfinished, hutLevel)
                    ? CampWait.Store("$vc_camp_needs_builder", CampLevel + 1) : "";
                if (stop != CampWaits) _nview.GetZDO().Set("vc_camp_waits", stop);
                return;
            }
            // A level whose site was judged red waits before it is looked at again.
            if (next == _campRedFor && !CampRules.LookAgain(_campRedAt, Time.time)) return;

            // The preview plans DesignLevel + 1 and judges it with the builder tools at hand.
            var looked = PreviewUpgrade();
            // The wait is no-design when there is no preview, a red token with level 0 when the
            // site is red, and empty otherwise.
            var wait = looked == null
                ? "$vc_camp_no_design"
                : looked.Site.Colour == SiteColour.Red
                    ? CampWait.Store(
                        SiteText.RedToken(looked.Site.Red),
                        0)
                    : "";
            if (wait.Length > 0)
            {
                // The wait is logged only when it differs from the stored one, so repeated ticks
                // stay quiet.
                if (wait != CampWaits)
                    Log.Info($"{_building.TypeId} {_building.Id}: its camp's level {next} waits ({ShowWait(wait)})");
                _nview.GetZDO().Set("vc_camp_waits", wait);
                // The time and level of this red verdict are what the check before the preview
                // compares against.
                _campRedAt = Time.time;
                _campRedFor = next;
                return;
            }
            // The red level is forgotten before raising; the stored wait is cleared only if
            // CreateUpgrade succeeds.
            _campRedFor = 0;
            if (CreateUpgrade(next))
                _nview.GetZDO().Set("vc_camp_waits", "");
        }

        /// <summary>
        /// The camp's status line: what its order is doing, or its level and what the
        /// next one waits on; null when it has no design.
        /// </summary>
        public string CampLine()
        {
            var order = Order;
            if (order == null)
            {
                // Nothing on: the camp level it is, and what a raise waits on
                // when the site or the colony will not let one run.
                if (!HasCampDesign(1)) return null;
                var stored = CampWaits;
                // For example, a stored "$vc_camp_no_design" gives the none word followed by the
                // waits phrase around its localised text.
                return $"{L("$vc_camp_none")}{(stored.Length > 0 ? " " + Words.Format("$vc_camp_waits", ShowWait(stored)) : "")}";
            }
            if (order.State != BuildState.Done)
            {
                // An upgrade shows its target level and done count out of the total, a repair a
                // fixed word, and anything else the done count out of the total.
                var verb = order.Kind == OrderKind.Upgrade
                    ? Words.Pick("$vc_camp_growing", order.Total, order.TargetLevel, order.DoneCount, order.Total)
                    : order.Kind == OrderKind.Repair
                        ? L("$vc_camp_mending")
                        : Words.Pick("$vc_camp_building", order.Total, order.DoneCount, order.Total);
                // The builder is named only while its claim is live at Now(); otherwise the line
                // says whether a hut exists to send one.
                var who = order.HasLiveClaim(Now())
                    ? Words.Format("$vc_builder_is", NameOf(order.Builder))
                    : L(HasBuilderHut() ? "$vc_waiting_for_builder" : "$vc_needs_builder");
                return $"{verb} {who}";
            }
            // Standing, and its level not yet cleared: the size is the word, what is
            // in the way of the next level is after it.
            var line = Words.Format("$vc_camp_level", CampLevel);
            var stop = CampWaits;
            // The wait is shown only while the camp level is below the building's clamped level.
            return stop.Length > 0 && CampLevel < TownHallLevels.Clamp(_building.Level)
                ? $"{line} {Words.Format("$vc_camp_waits", ShowWait(stop))}"
                : line;
        }

        private static string ShowWait(string stored)
        {
            string key;
            int level;
            // When Read fails, the key it gives out is localised alone; otherwise the level fills
            // the key's slot, as with the needs-builder wait stored with CampLevel + 1.
            if (!CampWait.Read(stored, out key, out level)) return L(key);
            return Words.Format(key, level);
        }

        /// <summary>A camp with nothing on it can be told to start one.</summary>
        public bool MayStartCamp => IsCamp && Order == null && HasCampDesign(1);

        /// <summary>What keeps this building from being raised now.</summary>
        public UpgradeLock UpgradeCheck()
        {
            return UpgradeCheck(false);
        }

        /// <summary>
        /// The same, optionally ignoring the colony's builder's huts and allowing
        /// their highest level.
        /// </summary>
        public UpgradeLock UpgradeCheck(bool ignoreBuilderHut)
        {
            // Houses are checked by RaiseCheck, not by hut levels.
            if (IsHouse)
                return RaiseCheck(ignoreBuilderHut);
            // A non-house with no order counts as not finished.
            if (Order == null)
                return UpgradeLock.NotFinished;
            var namesHut = _building.TypeId == "builder_hut";
            // Ignoring huts assumes level 5. A hut being raised is flagged for itself, taking down
            // or closing a store counts as busy, and the cap comes from the hall's perks.
            return HutLevels.CanUpgrade(_building.Level,
                IsBuilt && !IsRepairing, IsUpgrading, ignoreBuilderHut ? 5 : HighestBuilderHutLevel(_building.ColonyId), namesHut, IsTakingDown || IsClosingStore,
                Buildings.HallRules.PerksOf(_building.ColonyId).HutCap);
        }

        /// <summary>The colony's highest builder's hut level, 0 without one.</summary>
        public static int HighestBuilderHutLevel(string colonyId)
        {
            // Only huts of the same non-empty colony count, by WorkLevel; an empty colony id or no
            // hut gives 0.
            return ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == "builder_hut"
                         && !string.IsNullOrEmpty(colonyId) && b.ColonyId == colonyId)
                .Select(b => b.WorkLevel)
                .DefaultIfEmpty(0)
                .Max();
        }

        /// <summary>
        /// The colony's highest builder's hut level, judged by which huts have a
        /// worker loaded or out elsewhere.
        /// </summary>
        public static int HighestStaffedBuilderHutLevel(string colonyId)
        {
            // Each hut goes in as a pair of its work level and whether it is staffed, and
            // OrderPatience picks the level.
            return OrderPatience.BestStaffedLevel(ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == "builder_hut"
                         && !string.IsNullOrEmpty(colonyId) && b.ColonyId == colonyId)
                .Select(b => new KeyValuePair<int, bool>(b.WorkLevel, HasWorker(b))));
        }

        private static bool HasWorker(ColonyBuilding hut)
        {
            var module = hut.GetComponent<WorkerModule>();
            if (module == null) return false;
            Citizens.Citizen unused;
            RosterEntry entry;
            // A worker that is loaded or out elsewhere both count as staffing the hut.
            var state = module.FindWorker(out unused, out entry);
            return state == WorkerModule.WorkerState.Loaded || state == WorkerModule.WorkerState.Elsewhere;
        }

        public static int ColonyBuilderLevel(string colonyId)
        {
            // A colony with no hut is treated as builder level 1.
            return Math.Max(1, HighestBuilderHutLevel(colonyId));
        }

        /// <summary>The next level's plan, for tests.</summary>
        internal List<PlannedPiece> NextLevelPlanForTest()
        {
            string unread;
            return NextLevelPlan(out unread);
        }

        internal void SetPlanForTest(List<PlannedPiece> plan)
        {
            // The test plan is encoded, then packed under PlanKey, the same key Plan is stored
            // under.
            _nview.GetZDO().Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(plan)));
        }

        /// <summary>The next level's design, placed at this building, or null when
        /// there is none.</summary>
        private List<PlannedPiece> NextLevelPlan(out string problem)
        {
            // The next level is always one past the design level, not the building's level.
            return PlanAt(DesignLevel + 1, out problem);
        }

        private List<PlannedPiece> PlanAt(int level, out string problem)
        {
            // The default problem stays when the type or blueprint is missing, because the
            // library's own message is not passed on.
            problem = "no design for the next level";
            var type = _building.Type;
            string unread;
            var blueprint = type != null ? BlueprintLibrary.For(type, level, out unread) : null;
            if (blueprint == null) return null;
            List<PlannedPiece> plan;
            return BlueprintPlan.TryPlace(blueprint, type.PrefabName,
                CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), out plan, out problem)
                ? plan : null;
        }

        /// <summary>What setting a plan down costs: the parts it sets back, paid whole.</summary>
        private static void AddNeeds(IReadOnlyList<PlannedPiece> before,
            List<PlannedPiece> plan, Dictionary<string, int> needs)
        {
            // With builders free, nothing is added.
            if (Creative.BuildersFree())
                return;
            // Only pieces the diff marks to build are charged, each with its whole recipe; two new
            // pieces needing 2 wood each add 4 wood.
            foreach (var i in DesignDiff.Compare(before, plan).Build)
                foreach (var spent in PiecePlacer.Needs(plan[i].Prefab))
                {
                    int so_far;
                    needs[spent.Key] =
                        (needs.TryGetValue(spent.Key, out so_far) ? so_far : 0) + spent.Value;
                }
        }

        /// <summary>What raising this building to a level costs, level by level.</summary>
        public Dictionary<string, int> NeedsUpTo(int level)
        {
            var needs = new Dictionary<string, int>();
            var before = Plan;
            // Each level is compared with the one before, starting from the current plan. The loop
            // stops at the first level without a design, and a level at or below DesignLevel gives
            // an empty bill.
            for (var next = DesignLevel + 1; next <= level; next++)
            {
                string unread;
                var plan = PlanAt(next, out unread);
                if (plan == null) break;
                AddNeeds(before, plan, needs);
                before = plan;
            }
            return needs;
        }

        public UpgradePreview PreviewUpgrade()
        {
            string unread;
            var plan = NextLevelPlan(out unread);
            if (plan == null) return null;
            var needs = new Dictionary<string, int>();
            // The cost is what the next plan builds beyond the current one.
            AddNeeds(Plan, plan, needs);
            // The survey passes true for its flag here, where starting a camp passes false.
            var look = SiteSurvey.Look(plan, transform.position, transform.rotation, this,
                null, MatchesPlan, GroundShaper.StonePerCubicMetre,
                new List<SiteThing>(), new List<Piece>(), true, null, null);
            var tools = BuilderTools.AtHandInColony(_building.ColonyId, transform.position);
            // The verdict counts the builder tools at hand in the colony near this building.
            return new UpgradePreview(DesignLevel + 1, needs,
                SiteCheck.Judge(look, ColonyBuilderLevel(_building.ColonyId), tools), look);
        }

        /// <summary>
        /// Where a character can stand to open a door that leads out across the site:
        /// its own spot in front of the piece, not a point the site's ground would
        /// finish at.
        /// </summary>
        public IReadOnlyList<Footprint> DoorLandings
        {
            get
            {
                if (IsHouse)
                {
                    HouseOutlines();
                    return _houseLandings;
                }
                var fp = SiteFootprint;
                if (fp == null) return new List<Footprint>();
                // Worked out again only when the plan the footprint came from changes.
                if (!ReferenceEquals(_landingsPlan, _footprintPlan))
                {
                    _landingsPlan = _footprintPlan;
                    _landings = SiteSurvey.DoorLandings(_footprintPlan, fp, transform.position);
                }
                return _landings;
            }
        }

        /// <summary>
        /// Standing pieces of the players' own near the site that would have to come
        /// down with it; first is the name of the first of them.
        /// </summary>
        public int OwnPiecesThatWouldFall(out string first)
        {
            first = "";
            if (!IsValid || _building == null) return 0;
            var near = new List<Piece>();
            // The search reaches one unit beyond the current plan's radius.
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(Plan) + 1f, near);
            var origin = transform.position;
            var rotation = transform.rotation;
            var ours = new List<PieceBox>();
            var candidates = new List<Piece>();
            foreach (var p in near)
            {
                if (p == null) continue;
                // The building itself and every piece tagged with its id form the boxes of the
                // site; other pieces count only if they are the players' own.
                if (p.gameObject == gameObject || PiecePlacer.SiteOf(p.gameObject) == _building.Id)
                    ours.Add(PiecePlacer.BoxIn(p, origin, rotation));
                else if (PiecePlacer.IsPlayersOwn(p)) candidates.Add(p);
            }
            // Without both a players' piece and a site box, nothing can be in the way.
            if (candidates.Count == 0 || ours.Count == 0) return 0;
            var entries = new List<OwnPiece>();
            foreach (var p in candidates)
            {
                var box = PiecePlacer.BoxIn(p, origin, rotation);
                // Each piece's box is set in the building's frame, with whether it stands on
                // ground there.
                entries.Add(new OwnPiece(box, SiteSurvey.OnGroundIn(box, origin, rotation), false, false));
            }
            var cutting = OwnPieceRules.ForTakeDown(entries, ours);
            // first is the game name of the first piece OwnPieceRules returns.
            if (cutting.Count > 0) first = candidates[cutting[0]].m_name;
            return cutting.Count;
        }

        /// <summary>The work there is on the site's ground, laid in turn, for the order to carry out.</summary>
        public List<GroundOp> GroundOps(float target, List<Vec3> unread = null)
        {
            // Houses get no ground work from here.
            if (HouseGuard("groundops")) return new List<GroundOp>();
            var ops = new List<GroundOp>();
            var fp = SiteFootprint;
            if (fp == null) return ops;
            var kept_off = new List<string>();
            // A caller's list is cleared and filled with points where ground wasn't found; with
            // none given, a local list is used.
            unread = unread ?? new List<Vec3>();
            unread.Clear();
            // The closure both keeps ground off near another building and records each such spot
            // for the log.
            var footprint = GroundPlan.Plan(fp, target, SiteSurvey.ShapeableGroundAt,
                (x, z, r) =>
                {
                    var other = SiteSurvey.OtherBuildingNear(this, x, z, r);
                    if (other != null)
                        kept_off.Add($"({x:0.0}, {z:0.0}) by {Utils.GetPrefabName(other.gameObject)} at ({other.transform.position.x:0.0}, {other.transform.position.z:0.0})");
                    return other != null;
                }, unread);
            Log.Info($"{_building.TypeId} {_building.Id}: the site is levelled to {target:0.00} with {footprint.Count} spots" +
                (kept_off.Count > 0
                    ? $"; {kept_off.Count} left as they are, near another building: {string.Join(", ", kept_off)}"
                    : ""));
            ops.AddRange(footprint);
            // Every door that opens out across the site gets its landing levelled to
            // the same height; ground near another building is left as it is.
            foreach (var landing in DoorLandings)
            {
                // Landings use the same target height; spots near another building are skipped
                // without being logged.
                var strip = GroundPlan.Plan(landing, target, SiteSurvey.ShapeableGroundAt,
                    (x, z, r) => SiteSurvey.NearOtherBuilding(this, x, z, r), unread);
                Log.Info($"{_building.TypeId} {_building.Id}: the ground in front of a door, round ({landing.Centre.X:0.0}, {landing.Centre.Z:0.0}), " +
                         $"is levelled to {target:0.00} with {strip.Count} spots (the ground there is {SiteSurvey.GroundAt(landing.Centre.X, landing.Centre.Z):0.00})");
                ops.AddRange(strip);
            }
            // Points where ground wasn't read get no operation; the log counts those not loaded on
            // this machine.
            if (unread.Count > 0)
                Log.Info($"{_building.TypeId} {_building.Id}: the game's ground isn't found at {unread.Count} points of the site and its door landings " +
                         $"({unread.Count(p => !SiteSurvey.GroundLoaded(p.X, p.Z))} not loaded on this machine yet, the rest loaded but not found: " +
                         $"being rebuilt for a moment, or another mod's ground; first at ({unread[0].X:0.0}, {unread[0].Z:0.0})): not levelled now, no stone for it");
            return ops;
        }

        /// <summary>
        /// The points of the site's footprint and its door landings to smooth once
        /// the ground is levelled, away from other buildings.
        /// </summary>
        public List<Vec3> SmoothSpots()
        {
            if (HouseGuard("smoothspots")) return new List<Vec3>();
            var spots = new List<Vec3>();
            var site = SiteFootprint;
            if (site == null) return spots;
            // Footprint and landings use the same 3f value.
            spots.AddRange(GroundPlan.SmoothSpots(site, 3f));
            foreach (var landing in DoorLandings)
                spots.AddRange(GroundPlan.SmoothSpots(landing, 3f)
                    .Where(s => !site.Contains(s)));
            // Any spot within 1.5 of another building is dropped, footprint spots included.
            return spots.Where(s => !SiteSurvey.NearOtherBuilding(this, s.X, s.Z, 1.5f)).ToList();
        }

        /// <summary>
        /// The floor the roof covers (what the outside wall closes in), for the site
        /// check and inside the site; null without a plan.
        /// </summary>
        public Footprint RoomFootprint
        {
            get
            {
                if (IsHouse)
                {
                    HouseOutlines();
                    return _houseRoom;
                }
                var plan = Plan;
                if (plan.Count == 0) return null;
                // The outline is worked out again only when the plan object changes; with no room
                // outline from the plan, the site footprint stands in.
                if (!ReferenceEquals(plan, _roomPlan))
                {
                    _roomPlan = plan;
                    _roomFootprint = SiteSurvey.RoomFootprint(plan, transform.position, transform.rotation)
                        ?? SiteFootprint;
                }
                return _roomFootprint;
            }
        }

        private void HouseOutlines()
        {
            var house = House;
            // Outlines are rebuilt only when the House reference changes; a null house is cached
            // the same way.
            if (ReferenceEquals(house, _outlinesOf)) return;
            _outlinesOf = house;
            // Old outlines are cleared first, so a house without a shape leaves both null.
            _houseRoom = _houseSite = null;
            // The landings come from the same record as the shape.
            _houseLandings = HouseDoors.Landings(house);
            // With no shape, the landings are kept but no outline is made.
            if (house?.Shape == null) return;
            var shape = house.Shape;
            var landings = HouseDoors.Spots(house).Where(s => s.LeadsOut && s.Door >= 0)
                .Select(s => s.At).ToList();
            // The room outline uses 0.5 and the door spots that lead out; the site outline uses 1
            // and no landings.
            _houseRoom = new RoomOutline(shape, 0.5f, landings);
            _houseSite = new RoomOutline(shape, 1f, null);
        }

        public Footprint SiteFootprint
        {
            get
            {
                if (IsHouse)
                {
                    HouseOutlines();
                    return _houseSite;
                }
                var plan = Plan;
                if (plan.Count == 0) return null;
                // Recomputed only when the plan object changes; DoorLandings keys its own cache on
                // the plan recorded here.
                if (!ReferenceEquals(plan, _footprintPlan))
                {
                    _footprintPlan = plan;
                    _siteFootprint = SiteSurvey.SiteFootprint(plan, transform.position, transform.rotation);
                }
                return _siteFootprint;
            }
        }

        /// <summary>The colony's owner, who permits are judged against.</summary>
        public long ColonyOwner()
        {
            // Ownership is read from the building's colony permissions.
            return ColonyPermissions.OwnerOf(_building);
        }
    }
}
