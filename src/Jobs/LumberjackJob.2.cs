using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Jobs
{
    // A lumberjack fells trees, stumps and logs within the hut's work radius, picks up
    // what drops, carries it to the hut's storage and, when replanting is on, plants a
    // sapling where a tree came down. He works with the best axe the colony's chests hold
    // for his hut's level, as a copy that leaves the chest's own in place.
    //
    // Works only within the hut's work radius, which grows with the hut's level.
    public class LumberjackJob : Job
    {
        const float RescanSeconds = 3f;
        const float AxeCheckSeconds = 10f;
        const float IdleRescanSeconds = 30f;
        const float CollectRadius = 8f;
        const float HallReach = 2.5f;
        const float DepositRetrySeconds = 2f;
        const float StorageFullRetrySeconds = 10f;

        // The hut's work radius, which grows with the hut's level.
        public static float WorkRadiusOf(ColonyBuilding hut)
        {
            return HutLevels.WorkRadius(ColonyConfig.WorkRadius.Value, ColonyConfig.RadiusPerLevel.Value,
                hut != null ? hut.Level : 1);
        }

        // Trees, logs and drops claimed by a worker, shared between the workers of every
        // colony, so that two of them do not walk to the same one.
        static readonly ClaimBoard s_claims = new ClaimBoard();
        const float FelledAreaRadius = 12f;

        readonly ColonyBuilding _hut;
        readonly Chopper _chopper;
        // A spot where a tree came down, with the sapling and seed chosen to replant it.
        sealed class PlantSpot
        {
            public PlantSpot(Vector3 position, ReplantInfo replant)
            {
                Position = position;
                Replant = replant;
            }

            public Vector3 Position { get; }
            public ReplantInfo Replant { get; }
        }
        readonly LogWatch _logWatch;

        string _targetId = "";
        string _dropId;
        bool _toldFromHere;
        ItemDrop  _drop;
        Vector3   _lastChopSpot;
        bool _haveChopSpot;
        Vector3   _felledSpot;
        bool _haveFelled;
        float     _rescanTimer;
        float     _axeCheck;
        ItemDrop.ItemData _borrowedAxe;
        // The prefab of the axe currently borrowed from the colony's chests, or empty.
        string _borrowedAxePrefab = "";
        float     _depositTimer;
        bool      _storageFull;
        LumberjackAction? _lastAction;
        readonly TargetBlacklist _blacklist = new TargetBlacklist(300);
        readonly StuckDetector _collectStuck = new StuckDetector(0.5f, 10d);
        readonly StuckDetector _depositStuck = new StuckDetector(0.5f, 10d);
        readonly FullChestRun _fullChest = new FullChestRun();
        ReplantState _replant;
        int _plantTurn;
        const float WoodCountSeconds = 5f;
        float _woodCountTimer;
        bool _enoughWood;
        bool _barredTreesNear;

        // A piece can reach this far past its position, so the search for pieces is widened by it.
        const float LongPieceReach = 4f;
        readonly List<PlantSpot> _plantSpots = new List<PlantSpot>();
        readonly StuckDetector _plantStuck = new StuckDetector(0.5f, 10d);
        readonly HashSet<string> _toldByBuilding = new HashSet<string>();
        float _lastBreakTime = float.NegativeInfinity;

        public LumberjackJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
            _chopper = new Chopper(citizen, ai, () => citizen.Practise(WorkSkill.Woodcutting), false);
            _logWatch = new LogWatch(citizen, ai);
        }

        public override void Tick(float dt)
        {
            var hut = _hut;

            long phase = Perf.Start();
            EnsureAxeEquipped(hut, dt);
            Perf.Stop("lumberjack: the axe", phase);

            // Empty-handed again, so the storage chest he was turned from may have room now.
            if (Citizen.Carry.Total == 0) _storageFull = false;

            // A load the hut's chest could not take is carried on to other chests of the colony.
            if (_fullChest.Tick(Citizen, Ai, hut,
                    SeedPlan.Reserved(Citizen.Carry, SpotSeeds()), "$vc_status_delivering_full")) return;

            // The target object was destroyed: it broke.
            if (!ReferenceEquals(_chopper.Target, null) && _chopper.Target == null)
            {
                phase = Perf.Start();
                OnTargetBroken();
                Perf.Stop("lumberjack: after a tree or log broke", phase);
            }

            _rescanTimer -= dt;

            phase = Perf.Start();
            if (_rescanTimer <= 0f) Rescan(hut);
            Perf.Stop("lumberjack: looking around", phase);

            phase = Perf.Start();
            bool replantOn = _replant == ReplantState.On;
            if (!replantOn) _plantSpots.Clear();

            var action = LumberjackBrain.Decide(new LumberjackSituation
            {
                HasHall = hut != null,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                ReservedSeeds = SeedPlan.Total(SeedPlan.Reserved(Citizen.Carry, SpotSeeds())),
                CarryCapacity = ColonyConfig.CarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null,
                // A drop lying near the tree he just felled.
                DropIsLeftover = _drop != null && _haveFelled &&
                                 Vector3.Distance(_drop.transform.position, _felledSpot) <= 25f,
                PlantSpotPending = _plantSpots.Count > 0,
                HasSeedForPlantSpot = _plantSpots.Any(p => Citizen.Carry.Count(p.Replant.Seed) > 0),
                SeedInStorage = hut != null && _plantSpots.Any(p => hut.Storage.HasItem(p.Replant.Seed)),
                HasChopTarget = _chopper.Target != null,
                // What is left of the tree he just felled.
                ChopTargetIsLeftover = IsLeftover(_chopper.Target),
                ReplantBlocked = !replantOn,
                // Every chest of the colony counts.
                EnoughWood = EnoughWood(hut, dt)
            });
            Perf.Stop("lumberjack: deciding", phase);

            if (action != _lastAction)
            {
                Log.Info($"{Citizen.CitizenName}: {_lastAction?.ToString() ?? "start"} -> {action} (carrying {Citizen.Carry.Total})");
                _lastAction = action;
            }

            // While a felled tree or broken log is still settling he neither chops, collects nor
            // plants near it. Delivering, resting and waiting go on as usual.
            if (_logWatch.Active &&
                (action == LumberjackAction.Chop
                    || action == LumberjackAction.Collect
                    || action == LumberjackAction.Plant))
            {
                Citizen.Status = "$vc_status_keeping_clear";
                phase = Perf.Start();
                _logWatch.Step();
                Perf.Stop("lumberjack: watching logs settle", phase);
                // Resuming the chopper here keeps it from carrying stale movement or swing state
                // into the tick after the watch ends.
                _chopper.Resume();
                return;
            }

            phase = Perf.Start();
            DoAction(action, hut, dt);
            // ActionTimeLabels is indexed by the enum's integer value, which matches the order of
            // Enum.GetNames only while LumberjackAction keeps its default numbering from zero with
            // no gaps.
            Perf.Stop(ActionTimeLabels[(int)action], phase);
        }

        void DoAction(LumberjackAction action, ColonyBuilding hut, float dt)
        {
            switch (action)
            {
                case LumberjackAction.Unemployed:
                    Citizen.Status = "$vc_status_unemployed";
                    Ai.Idle();
                    break;

                case LumberjackAction.Rest:
                    Citizen.Status = "$vc_status_resting";
                    // Idles only once he has reached the hut. Until then GoTo keeps him walking.
                    if (Ai.GoTo(hut.transform.position, 4f, false)) Ai.Idle();
                    break;

                case LumberjackAction.Deposit:
                    Citizen.Status = "$vc_status_delivering";
                    if (ReachHut(hut)) Deliver(hut, dt, DepositRetrySeconds);
                    break;

                case LumberjackAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    if (ReachHut(hut)) Deliver(hut, dt, StorageFullRetrySeconds);
                    break;

                case LumberjackAction.Collect:
                    Citizen.Status = "$vc_status_gathering_logs";
                    Collect();
                    break;

                case LumberjackAction.Plant:
                    Citizen.Status = "$vc_status_planting";
                    Plant();
                    break;

                case LumberjackAction.Chop:
                    Citizen.Status = "$vc_status_felling";
                    Chop();
                    break;

                case LumberjackAction.WaitNoTrees:
                    Citizen.Status = _barredTreesNear ? "$vc_status_no_trees_to_fell" : "$vc_status_no_trees";
                    Ai.FreeTime(hut.transform.position);
                    break;

                case LumberjackAction.WaitEnoughWood:
                    Citizen.Status = "$vc_status_enough_wood";
                    Ai.FreeTime(hut.transform.position);
                    break;
            }
        }

        // True once his colony's chests hold the wood limit set on his hut. The count is
        // reused for a few seconds rather than taken every tick.
        bool EnoughWood(ColonyBuilding hut, float dt)
        {
            _woodCountTimer -= dt;
            // Between counts the last answer is returned unchanged, so a change in the chests can
            // take up to WoodCountSeconds to show.
            if (_woodCountTimer > 0f) return _enoughWood;
            _woodCountTimer = WoodCountSeconds;

            var worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
            int limit = worker != null ? worker.WoodLimit : 0;

            // Every building of the colony, not only the one he works for.
            int total = 0;
            // With no limit set (zero or no worker module) the chests are not walked at all and
            // the total stays 0.
            if (limit > 0)
            {
                foreach (var building in ColonyBuilding.All)
                {
                    // Only valid buildings of the same colony count. Limit is above zero only when
                    // hut is non-null, so hut.ColonyId is safe here.
                    if (building == null || !building.IsValid || building.ColonyId != hut.ColonyId) continue;
                    foreach (var store in building.Stores)
                        if (store.Contents().TryGetValue("Wood", out int count)) total += count;
                }
            }

            // The log line below fires only on a change of state, not on every count.
            bool enough = WoodLimit.Enough(limit, total);
            if (enough != _enoughWood)
                Log.Info(enough
                    ? $"{Citizen.CitizenName} has enough wood: {total} in the colony's chests (stop at {limit})"
                    : $"{Citizen.CitizenName} goes back to work: {total} wood in the colony's chests (stop at {(limit > 0 ? limit.ToString() : "no limit")})");
            _enoughWood = enough;
            return enough;
        }

        // Makes the next check count the wood again.
        internal void CountWoodNowForTest() => _woodCountTimer = 0f;

        public override void Resume()
        {
            _chopper.Resume();
            _collectStuck.Reset();
            _plantStuck.Reset();
            _depositStuck.Reset();
            SwingLog.EndSwing(Citizen);
            // A zero timer makes the next tick rescan straight away instead of working on whatever
            // was found before the pause.
            _rescanTimer = 0f;
        }

        void Rescan(ColonyBuilding hut)
        {
            var replant = ReplantRules.State(ColonyConfig.ReplantEnabled.Value,
                ColonyConfig.ReplantNeedsCultivator.Value, BuilderTools.InColony(hut, "Cultivator"));
            if (replant != _replant) Log.Info($"{Citizen.CitizenName}: replanting {replant}");
            _replant = replant;

            // Set before the early return, so a missing hut still rescans every RescanSeconds.
            _rescanTimer = RescanSeconds;

            if (hut == null)
            {
                ClearTarget();
                ForgetDrop();
                return;
            }

            double now = Time.time;
            var hutPos = hut.transform.position;
            float radius = WorkRadiusOf(hut);

            // A tree whose kind was unticked on the Trees list after he started on it is left standing.
            var current = _chopper.Target;
            var currentPrefab = current != null ? Utils.GetPrefabName(current) : "";
            // Only trees are checked against the list. Stumps and logs of a felled tree are
            // finished regardless.
            if (current != null && TreeCatalogBuilder.Catalog.KindOf(currentPrefab) == ChopKind.Tree)
            {
                var workerModule = hut.GetComponent<WorkerModule>();
                if (workerModule != null && !TreeChoice.MayFell(currentPrefab, workerModule.Unfelled))
                {
                    Log.Info($"{Citizen.CitizenName} leaves the {currentPrefab} standing: its kind is unticked on the Trees list");
                    ClearTarget();
                }
            }

            if (_chopper.Target == null)
            {
                long phase = Perf.Start();
                var target = FindChopTarget(hutPos, radius, now, out var fallDir);
                Perf.Stop("lumberjack: choosing a tree", phase);
                SetTarget(target, fallDir);
            }

            // Something to pick up, claimed so that other workers leave it to him.
            if (_drop == null)
            {
                _drop = FindDrop(hutPos, radius, now);
                if (_drop != null)
                {
                    _dropId = IdOf(_drop.gameObject);
                    // A drop another worker already holds is let go at once, and the next rescan
                    // looks again.
                    if (!s_claims.TryClaim(_dropId, Ground(_drop.transform.position), Citizen.Id, now))
                        ForgetDrop();
                }
            }

            // Shortly after something broke, look again soon; otherwise wait longer.
            if (_chopper.Target == null && _drop == null)
                _rescanTimer = Time.time - _lastBreakTime < 10f ? 3f : IdleRescanSeconds;
        }

        GameObject FindChopTarget(Vector3 hutPos, float radius, double now, out Vector3 fallDir)
        {
            fallDir = Vector3.zero;
            var catalog = TreeCatalogBuilder.Catalog;
            int tier = AxeTier();
            var myPos = Citizen.transform.position;
            var fallable = new List<KeyValuePair<float, GameObject>>();
            var worker = _hut != null ? _hut.GetComponent<WorkerModule>() : null;
            var unfelled = worker != null ? worker.Unfelled : new HashSet<string>();
            float standClear = ColonyConfig.LeaveTreesNearBuildings.Value;
            List<GroundBox> buildings = null;
            bool barred = false;
            foreach (var go in WorldScan.Choppables())
            {
                if (go == null) continue;
                var pos = go.transform.position;
                float toDrop = Vector3.Distance(pos, _felledSpot);
                // Outside the work area only what lies near the tree he just felled is looked at.
                if (Vector3.Distance(pos, hutPos) > radius && (!_haveFelled || toDrop > 25f)) continue;

                var prefabName = Utils.GetPrefabName(go);
                bool isTree = catalog.KindOf(prefabName) == ChopKind.Tree;
                if (!catalog.CanChop(prefabName, tier) || (isTree && !TreeChoice.MayFell(prefabName, unfelled)))
                {
                    // Left standing by the player's own rule.
                    barred |= isTree && Vector3.Distance(pos, hutPos) <= radius;
                    continue;
                }

                if (!ChopArea.Counts(isTree, Vector3.Distance(pos, hutPos), radius,
                        _haveFelled, toDrop)) continue;
                if (_blacklist.IsBlocked(IdOf(go), now)) continue;
                if (s_claims.IsTakenByOther(IdOf(go), Ground(pos), Citizen.Id, now)) continue;

                float dist = Vector3.Distance(myPos, pos);
                // What is left of the tree he just felled comes before anything fresh.
                if (ChopArea.IsLeftover(isTree, _haveFelled, toDrop)) dist -= 1000f;
                fallable.Add(new KeyValuePair<float, GameObject>(dist, go));
            }
            _barredTreesNear = barred;

            // Candidates are walked nearest first. The building and fall checks run only on these,
            // so they cost nothing for targets that are never tried.
            foreach (var candidate in fallable.OrderBy(c => c.Key))
            {
                // Anything that is not a tree is taken as it is.
                if (catalog.KindOf(Utils.GetPrefabName(candidate.Value)) != ChopKind.Tree)
                {
                    float fromHut = Vector3.Distance(candidate.Value.transform.position, hutPos);
                    if (fromHut > radius)
                        Log.Info($"{Citizen.CitizenName} finishes the {Utils.GetPrefabName(candidate.Value)} of the tree they felled, past their work area ({fromHut:0} m from the hut)");
                    return candidate.Value;
                }

                // A tree standing by a building is left.
                if (standClear > 0f)
                {
                    var pos = candidate.Value.transform.position;
                    // Building pieces are gathered lazily, once per search, and only if some tree
                    // candidate needs the check.
                    if (buildings == null)
                        buildings = BuildingPieces(hutPos, radius + standClear + LongPieceReach);
                    if (TreeRules.NearBuilding(Ground(pos), buildings, standClear))
                    {
                        // HashSet.Add returns false for an id already recorded, so each spared
                        // tree is logged only once for the life of this job.
                        if (_toldByBuilding.Add(IdOf(candidate.Value)))
                            Log.Info($"{Citizen.CitizenName} leaves the {Utils.GetPrefabName(candidate.Value)} at ({pos.x:0}, {pos.z:0}) standing: it is by a building");
                        continue;
                    }
                }

                // With no fall direction that misses buildings, the tree is blacklisted rather
                // than tried again on every rescan.
                var plannedFall = Chopper.PlanFall(candidate.Value, candidate.Value.transform.position - Citizen.transform.position, null, null);
                if (plannedFall != null)
                {
                    fallDir = plannedFall.Value;
                    return candidate.Value;
                }
                Log.Info($"{Citizen.CitizenName} leaves {Utils.GetPrefabName(candidate.Value)} standing: it would fall on a building.");
                _blacklist.Add(IdOf(candidate.Value), now);
            }
            return null;
        }

        // The footprints of every piece within a radius round a point that counts as a building.
        static List<GroundBox> BuildingPieces(Vector3 centre, float radius)
        {
            // s_nearPieces is static and shared by every lumberjack. It is cleared and refilled on
            // each call, so its contents are only valid until the next call.
            s_nearPieces.Clear();
            Piece.GetAllPiecesInRadius(centre, radius, s_nearPieces);
            var boxes = new List<GroundBox>();
            foreach (var piece in s_nearPieces)
            {
                if (piece == null) continue;
                if (!TreeRules.CountsAsBuilding(piece.IsPlacedByPlayer(),
                        piece.GetComponent<WearNTear>() != null,
                        piece.GetComponent<VikingColonies.Colony.FieldMarker>() != null)) continue;
                boxes.Add(BoxOf(piece));
            }
            return boxes;
        }

        bool IsLeftover(GameObject target)
        {
            return target != null
                && ChopArea.IsLeftover(
                    TreeCatalogBuilder.Catalog.KindOf(Utils.GetPrefabName(target)) == ChopKind.Tree,
                    _haveFelled, Vector3.Distance(target.transform.position, _felledSpot));
        }

        // The ground footprint of a piece: the box round its enabled, solid colliders.
        static GroundBox BoxOf(Piece piece)
        {
            piece.GetComponentsInChildren(false, s_colliders);
            bool any = false;
            var bounds = new Bounds();
            foreach (var collider in s_colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (any) bounds.Encapsulate(collider.bounds);
                else { bounds = collider.bounds; any = true; }
            }
            // A piece with no solid, enabled collider becomes a single point at its position.
            if (!any) return GroundBox.At(Ground(piece.transform.position));

            // The piece's own position always lies inside its footprint.
            bounds.Encapsulate(piece.transform.position);
            return new GroundBox(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z);
        }

        internal GameObject TargetForTest => _chopper.Target;

        // Whether a lumberjack would leave this placed tree standing: its kind is unticked on the
        // hut's Trees list, or it stands by a building.
        internal bool LeavesStandingForTest(GameObject tree)
        {
            var worker = _hut != null ? _hut.GetComponent<WorkerModule>() : null;
            float standClear = ColonyConfig.LeaveTreesNearBuildings.Value;
            var at = tree.transform.position;
            return !TreeChoice.MayFell(Utils.GetPrefabName(tree), worker != null ? worker.Unfelled : new HashSet<string>())
                || TreeRules.NearBuilding(Ground(at), standClear > 0f
                    ? BuildingPieces(at, standClear + LongPieceReach) : null, standClear);
        }

        // The nearest collectible drop around where he last chopped.
        ItemDrop FindDrop(Vector3 hutPos, float radius, double now)
        {
            var catalog = TreeCatalogBuilder.Catalog;
            var myPos = Citizen.transform.position;
            // Drops are looked for around the last chop rather than around himself, so logs from
            // his own tree are found even after he has walked off.
            var loosePos = _haveChopSpot ? _lastChopSpot : myPos;

            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (var item in WorldScan.Drops())
            {
                if (item == null) continue;
                if (item.IsPiece()) continue;
                if (!catalog.IsCollectible(Utils.GetPrefabName(item.gameObject))) continue;
                var pos = item.transform.position;
                if (Vector3.Distance(pos, loosePos) > CollectRadius) continue;
                // Drops are never treated as trees, so only the area and felled-spot rules apply
                // to them.
                if (!ChopArea.Counts(false, Vector3.Distance(pos, hutPos), radius,
                        _haveFelled, Vector3.Distance(pos, _felledSpot))) continue;
                if (_blacklist.IsBlocked(IdOf(item.gameObject), now)) continue;
                if (s_claims.IsTakenByOther(IdOf(item.gameObject), Ground(pos), Citizen.Id, now)) continue;

                float d = Vector3.Distance(myPos, pos);
                if (d < bestDist) { bestDist = d; best = item; }
            }
            return best;
        }

        void Chop()
        {
            var target = _chopper.Target;
            if (target == null) return;

            // The claim is renewed on every chop tick. If another worker now holds it, he lets the
            // target go.
            if (!s_claims.TryClaim(_targetId, Ground(target.transform.position), Citizen.Id, Time.time))
            {
                ClearTarget();
                return;
            }

            // A log still rolling is watched until it settles.
            if (_chopper.Kind == ChopKind.Log && _logWatch.SeesMoving(target))
            {
                _logWatch.AfterBreak(target.transform.position, _chopper.TargetPrefab + " (moving)");
                return;
            }

            switch (_chopper.Step())
            {
                case ChopStep.Unreachable:
                    Log.Info($"{Citizen.CitizenName} can't reach {_chopper.TargetPrefab}; skipping it for 5 minutes.");
                    _blacklist.Add(IdOf(target), Time.time);
                    ClearTarget();
                    break;

                case ChopStep.CantDamage:
                    Log.Info($"{Citizen.CitizenName} can't damage {_chopper.TargetPrefab}; skipping it for 5 minutes.");
                    _blacklist.Add(IdOf(target), Time.time);
                    ClearTarget();
                    break;
            }
        }

        static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);

        void OnTargetBroken()
        {
            _chopper.OnTargetBroken();
            var kind = _chopper.Kind;
            var felledAt = _chopper.TargetPos;
            var prefab = _chopper.TargetPrefab;
            if (kind == ChopKind.Tree) _logWatch.AfterFelling(felledAt, _chopper.FallDir, prefab);
            else if (kind == ChopKind.Log) _logWatch.AfterBreak(felledAt, prefab);

            if (kind == ChopKind.Tree)
            {
                // The area claimed is centred 8 m along the fall direction, where the trunk lands,
                // so other workers keep away from the logs.
                s_claims.ClaimArea(Citizen.Id, Ground(felledAt + _chopper.FallDir * 8f), FelledAreaRadius, Time.time);
                _felledSpot = felledAt;
                _haveFelled = true;
                Deeds.Count(Citizen.ColonyId, "felled", 1);
            }

            _lastChopSpot = felledAt;
            _haveChopSpot = true;

            // A tree that leaves a stump is replanted when the stump breaks, not when the tree
            // falls, so each tree gets at most one planting spot.
            if (_replant == ReplantState.On
                && (kind == ChopKind.Stump
                    || (kind == ChopKind.Tree && !TreeCatalogBuilder.Catalog.HasStump(prefab))))
            {
                // The sapling comes from the hut's ticked replant list for the biome, among
                // those whose seed is the fallen tree's own, on him, or in the hut's store.
                var catalog = TreeCatalogBuilder.Catalog;
                bool known = kind == ChopKind.Stump
                    ? catalog.TryGetReplantForStump(prefab, out var fallen)
                    : catalog.TryGetReplantForTree(prefab, out fallen);
                string ownSeed = known ? fallen.Seed : "";
                var hut = _hut;
                var fruited = ReplantChoice.Next(
                    ReplantList.For(hut)
                        .Where(l => l.Ticked)
                        .Select(l => l.Sapling)
                        .ToList(),
                    ReplantList.BiomeAt(felledAt),
                    seed => seed == ownSeed || Citizen.Carry.Count(seed) > 0
                        || (hut != null && hut.Storage != null && hut.Storage.HasItem(seed)),
                    ref _plantTurn);
                if (fruited != null)
                    _plantSpots.Add(new PlantSpot(felledAt,
                        new ReplantInfo(fruited.Sapling, fruited.Seed)));
            }

            ClearTarget();
            // The cached world scan is thrown away after a break, so the new logs and stumps show
            // up on the next scan.
            WorldScan.Invalidate();
            _lastBreakTime = Time.time;
            // A zero timer makes the next tick look for the pieces the break left behind.
            _rescanTimer = 0f;
        }

        void Collect()
        {
            if (_drop == null) return;
            var dropPos = _drop.transform.position;
            // The claim is renewed while he walks to the drop so that it does not lapse on the
            // way.
            s_claims.TryClaim(_dropId, Ground(dropPos), Citizen.Id, Time.time);

            if (!Ai.GoTo(dropPos, 1.2f, false))
            {
                // A drop he has not come closer to within the stuck window is blacklisted, so it
                // is not picked again at once.
                if (_collectStuck.Update(Vector3.Distance(Citizen.transform.position, dropPos), Time.time))
                {
                    _blacklist.Add(IdOf(_drop.gameObject), Time.time);
                    ForgetDrop();
                    _collectStuck.Reset();
                }
                return;
            }
            _collectStuck.Reset();

            var netView = _drop.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                ForgetDrop();
                return;
            }
            // He must own the network object before he may destroy it. He asks for ownership and
            // tries again on a later tick.
            if (!netView.IsOwner())
            {
                _drop.RequestOwn();
                return;
            }

            // Take the full stack in one go. The load can go over the normal limit.
            _drop.Load();
            // The stack is read after Load so the count matches the item data held on the network.
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();

            // Triggers an immediate rescan in case another log is at hand.
            _rescanTimer = 0f;
        }

        void Plant()
        {
            // Only a spot he carries the seed for can be worked.
            var spot = _plantSpots.FirstOrDefault(p => Citizen.Carry.Count(p.Replant.Seed) > 0);
            if (spot == null) return;
            if (!Ai.GoTo(spot.Position, 1.5f, false))
            {
                if (_plantStuck.Update(Vector3.Distance(Citizen.transform.position, spot.Position), Time.time))
                {
                    _plantSpots.Remove(spot);
                    _plantStuck.Reset();
                }
                return;
            }
            _plantStuck.Reset();
            // The spot is removed before the room check, so a blocked spot is dropped, not
            // retried.
            _plantSpots.Remove(spot);

            var sapling = ZNetScene.instance.GetPrefab(spot.Replant.Sapling);
            if (sapling == null || !HasRoomToGrow(sapling, spot.Position))
            {
                Log.Info($"{Citizen.CitizenName} skipped replanting {spot.Replant.Sapling}: no room to grow.");
                return;
            }
            UnityEngine.Object.Instantiate(sapling, spot.Position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Log.Info($"{Citizen.CitizenName} planted {spot.Replant.Sapling} at ({spot.Position.x:0}, {spot.Position.z:0})");
            // The seed is taken only after a sapling has actually been placed.
            Citizen.Carry.Remove(spot.Replant.Seed, 1);
            Citizen.SaveCarry();
        }

        // Whether a sapling has room within its grow radius: no tree, plant or destructible
        // tree inside it.
        static bool HasRoomToGrow(GameObject saplingPrefab, Vector3 position)
        {
            var plant = saplingPrefab.GetComponent<Plant>();
            float radius = plant != null ? plant.m_growRadius : 1f;
            // m_growRadius is read from the sapling prefab. A prefab with no Plant component falls
            // back to 1 m.
            foreach (var collider in Physics.OverlapSphere(position, radius))
            {
                if (collider.GetComponentInParent<TreeBase>() != null
                    || collider.GetComponentInParent<Plant>() != null) return false;
                var destructible = collider.GetComponentInParent<Destructible>();
                if (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree) return false;
            }
            return true;
        }

        // True once he is at the hut, or stuck close enough to it to deliver from where he stands.
        bool ReachHut(ColonyBuilding hut)
        {
            var huttPos = hut.transform.position;
            if (Ai.GoTo(huttPos, HallReach, false))
            {
                _depositStuck.Reset();
                return true;
            }
            // Going through a door is progress, not being stuck.
            if (Ai.UsingDoor)
            {
                // Resetting here means a stuck-but-close delivery logs again after he passes a
                // door.
                _toldFromHere = false;
                _depositStuck.Reset();
                return false;
            }

            float distance = Utils.DistanceXZ(Citizen.transform.position, huttPos);
            bool stuck = _depositStuck.Update(distance, Time.time);
            if (MoveRules.DeliverFromHere(stuck, distance))
            {
                if (!_toldFromHere)
                    Log.Info(
                        $"{Citizen.CitizenName} can't get closer to the hut and reaches it from {distance:0.0} m away");
                _toldFromHere = true;
                return true;
            }
            _toldFromHere = false;
            if (stuck) Citizen.Status = "$vc_status_cant_reach_hut";
            return false;
        }

        void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();
            _depositTimer -= dt;
            // Deposits are retried at most once per retry interval. On Busy the timer stays set,
            // so the next try waits the full interval.
            if (_depositTimer > 0f) return;
            _depositTimer = retrySeconds;

            var reserved = SeedPlan.Reserved(Citizen.Carry, SpotSeeds());
            var result = hut.Storage.TryDeposit(Citizen.Carry, reserved, null);
            if (result == StorageModule.DepositResult.Busy) return;

            // Full only when no other chest of the colony can take the rest either.
            _storageFull = result == StorageModule.DepositResult.StorageFull
                && !_fullChest.Choose(Citizen, hut, reserved);
            RestockSeeds(hut);
            Citizen.SaveCarry();
            // If the delivery did not end full, the timer is cleared so the next tick tries at
            // once for anything left.
            if (!_storageFull) _depositTimer = 0f;
        }

        // Takes from the hut's storage the seeds still missing for the waiting planting spots.
        // Spots the storage cannot supply are dropped.
        void RestockSeeds(ColonyBuilding hut)
        {
            var missing = SeedPlan.Missing(Citizen.Carry, SpotSeeds());
            foreach (var shortfall in missing)
            {
                int taken = 0;
                while (taken < shortfall.Value)
                {
                    // Seeds are taken one at a time until the shortfall is met or the store has
                    // none left.
                    if (!hut.Storage.TryTakeItem(shortfall.Key, Citizen.Carry, true, false, false)) break;
                    taken++;
                }

                int shortOf = shortfall.Value - taken;
                // Spots are dropped from the end, newest first, one for each seed that could not
                // be found.
                for (int i = _plantSpots.Count - 1; i >= 0 && shortOf > 0; i--)
                {
                    if (_plantSpots[i].Replant.Seed != shortfall.Key) continue;
                    _plantSpots.RemoveAt(i);
                    shortOf--;
                }
            }
        }

        // The seeds the waiting planting spots lay claim to.
        IEnumerable<string> SpotSeeds() => _plantSpots.Select(p => p.Replant.Seed);

        public override void Stop()
        {
            SwingLog.EndSwing(Citizen);
            // An empty name gives back the borrowed copy without taking a new one.
            BorrowAxe("");
        }

        // Before night, delivers what he carries beyond the seeds kept for planting.
        public override bool FinishingBeforeNight(float dt)
        {
            var hut = _hut;
            if (_fullChest.Tick(Citizen, Ai, hut,
                    SeedPlan.Reserved(Citizen.Carry, SpotSeeds()), "$vc_status_delivering_full")) return true;
            if (hut == null || hut.Storage == null || _storageFull) return false;
            // With only reserved seeds on him, nothing is left to deliver and night work ends.
            if (Citizen.Carry.Total - SeedPlan.Total(SeedPlan.Reserved(Citizen.Carry, SpotSeeds())) <= 0) return false;

            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut)) Deliver(hut, dt, DepositRetrySeconds);
            return true;
        }

        void EnsureAxeEquipped(ColonyBuilding hut, float dt)
        {
            // Any chest of his colony counts; his hut's level caps the tier he may take.
            int tier = HutLevels.ToolTierCap(ToolKind.Axe, hut != null ? hut.Level : 1);

            _axeCheck -= dt;
            if (_axeCheck <= 0f)
            {
                _axeCheck = AxeCheckSeconds;
                var best = BuilderTools.FindIn(
                    BuilderTools.ColonyStores(Citizen.ColonyId, hut, Citizen.transform.position, null),
                    ToolKind.Axe, 0, tier);
                // A chest axe is borrowed only if it beats the flint axe's tier. Otherwise his own
                // axe is used.
                var prefab = best != null && best.Tier > StartingAxeTier() ? best.Prefab : "";
                if (prefab != _borrowedAxePrefab) BorrowAxe(prefab);
            }

            var body = Citizen.Body;
            var inv = body.GetInventory();
            var axe = _borrowedAxe
                      ?? inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
            if (axe == null)
            {
                // Without any axe he is given a flint one, and it is equipped on a later tick.
                var prefab = ObjectDB.instance.GetItemPrefab("AxeFlint");
                if (prefab != null) inv.AddItem(prefab, 1);
                return;
            }
            // He is not made to re-equip while SettlerPose holds his body in a pose.
            if (body.GetCurrentWeapon() != axe && !SettlerPose.IsHeld(body))
                body.EquipItem(axe, false);
        }

        // Gives back the axe borrowed so far and, for a non-empty prefab name, adds a copy of
        // that axe to his inventory. The one in the colony's chest stays where it is.
        void BorrowAxe(string prefabName)
        {
            var body = Citizen != null ? Citizen.Body : null;
            if (body == null) { _borrowedAxe = null; _borrowedAxePrefab = ""; return; }

            if (_borrowedAxe != null)
            {
                if (body.IsItemEquiped(_borrowedAxe)) body.UnequipItem(_borrowedAxe, false);
                // The borrowed copy is removed from his inventory, so giving it back never takes a
                // chest's item.
                body.GetInventory().RemoveItem(_borrowedAxe);
                _borrowedAxe = null;
            }
            _borrowedAxePrefab = "";
            var prefab = prefabName.Length > 0 ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) return;
            if (!body.GetInventory().AddItem(prefab, 1)) return;
            _borrowedAxe = body.GetInventory().GetAllItems()
                .LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
            if (_borrowedAxe == null) return;
            _borrowedAxePrefab = prefabName;
            Log.Info($"{Citizen.CitizenName} works with a copy of the colony's {prefabName} (it stays in the chest)");
        }

        static int StartingAxeTier()
        {
            var prefab = ObjectDB.instance.GetItemPrefab("AxeFlint");
            // This returns 0 if the flint prefab is missing, so then any chest axe counts as
            // better.
            return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier : 0;
        }

        // The tier of the axe he works with, borrowed or his own.
        int AxeTier()
        {
            var owned = Citizen.Body.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
            return LumberjackBrain.AxeTier(_borrowedAxe?.m_shared.m_toolTier, owned?.m_shared.m_toolTier);
        }

        void SetTarget(GameObject target, Vector3 fallDir)
        {
            // Releases the old claim and claims the new target; one claimed by another worker is dropped.
            if (!string.IsNullOrEmpty(_targetId)) s_claims.Release(_targetId, Citizen.Id);
            _targetId = target != null ? IdOf(target) : "";
            if (target != null && !s_claims.TryClaim(_targetId, Ground(target.transform.position), Citizen.Id, Time.time))
            {
                target = null;
                _targetId = "";
            }
            _chopper.SetTarget(target, fallDir);
        }

        void ClearTarget()
        {
            SetTarget(null, Vector3.zero);
        }

        void ForgetDrop()
        {
            if (!string.IsNullOrEmpty(_dropId)) s_claims.Release(_dropId, Citizen.Id);
            _drop = null;
            _dropId = null;
        }

        static string IdOf(GameObject go)
        {
            var zNetView = go != null ? go.GetComponent<ZNetView>() : null;
            // The network id stays the same across clients and reloads. The instance id is only a
            // local fallback for objects with no valid network view.
            if (zNetView != null && zNetView.IsValid()) return zNetView.GetZDO().m_uid.ToString();
            return go != null ? go.GetInstanceID().ToString() : "";
        }

        // Scratch lists, allocated once and refilled per call.
        static readonly List<Piece> s_nearPieces = new List<Piece>();
        static readonly List<Collider> s_colliders = new List<Collider>();

        // One timing label per action, by the action's name.
        static readonly string[] ActionTimeLabels = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(System.Enum.GetNames(typeof(LumberjackAction)),
            a => "lumberjack: " + a));
    }
}
