/*
 * Runs one forager each tick: a timed rescan looks for the drop left by the last pick and, when no
 * plant is held, for the nearest plant this hut may pick, then ForagerBrain turns a snapshot of
 * that state into one action that the switch carries out. A pick goes through the pick RPC, notes
 * the drops already lying nearby and shortens the rescan so the new drop is found and gathered
 * into the carry. Deliveries go to the hut's storage with a retry clock. Plants and drops are
 * claimed on a static board shared by all foragers and released whenever they are forgotten, while
 * unreachable or just-picked ids sit on timed blacklists.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;
using AreaInfo = VikingColonies.Core.AreaInfo;
using VikingColonies.AI;
using VikingColonies.Construction;
using VikingColonies.Config;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The forager's day: look around the hut and in its gardens for plants that are ready to be
    /// picked, pick them, gather what drops, and carry it home to the hut's storage.
    /// </summary>
    public class ForagerJob : Job
    {
        /// <summary>
        /// Normal interval; Rescan stretches it to IdleRescanSeconds when it found nothing and cuts
        /// it to DropRescanSeconds while a drop is awaited.
        /// </summary>
        private const float RescanSeconds = 3f;
        private const float IdleRescanSeconds = 10f;
        private const float DepositRetrySeconds = 2f;
        /// <summary>
        /// Used by Deliver as the wait between attempts while the storage is full, instead of
        /// DepositRetrySeconds.
        /// </summary>
        private const float StorageFullRetrySeconds = 10f;
        /// <summary>
        /// Base time at the plant; Pick divides it by the citizen's Farming speed, so a speed of 2
        /// picks after 0.5 seconds.
        /// </summary>
        private const float PickSeconds = 1f;
        // How long a picking site stays off the table once somebody has worked it.
        private const float PickedBushSeconds = 30f;

        // A drop appears a moment after the pick, so look again shortly after it.
        private const float DropRescanSeconds = 0.5f;

        /// <summary>
        /// Ids of plants and drops the forager got stuck walking to; Nearest and FindDrop skip them
        /// while they are blocked.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(300);
        // Pickables already worked, with the moment they were, so nobody turns straight around and
        // goes back to the same patch.
        private readonly TargetBlacklist _picked = new TargetBlacklist(PickedBushSeconds);
        /// <summary>
        /// Set once in the constructor; every use of the hut in this job reads it.
        /// </summary>
        private readonly ColonyBuilding _hut;

        private Pickable _target;
        /// <summary>
        /// Kept beside the object so the claim can still be released after the Unity object has
        /// been destroyed.
        /// </summary>
        private string _targetId = "";
        private ItemDrop _drop;
        /// <summary>
        /// Same role as _targetId, for the drop being gathered.
        /// </summary>
        private string _dropId = "";
        // Drops that were lying where they fell before the picking, so one that was already there
        // isn't mistaken for one this pick produced.
        private readonly HashSet<string> _dropsBefore = new HashSet<string>();
        // Where the last pick was.
        private Vector3 _pickedAt;
        // What has just been picked, and that it still has to be looked down for.
        private bool _awaitingDrop;
        /// <summary>
        /// Starting at negative infinity makes Time.time minus it infinite, so the 5- and 20-second
        /// windows after a pick are closed until the first pick happens.
        /// </summary>
        private float _pickedTime = float.NegativeInfinity;
        /// <summary>
        /// Prefab name of the last picked item; FindDrop accepts only drops with this prefab name.
        /// </summary>
        private string _pickedItem = "";

        /// <summary>
        /// Accumulates only while standing at the plant; it is zeroed while walking and after each
        /// completed wait.
        /// </summary>
        private float _pickTimer;
        private float _rescanTimer;
        /// <summary>
        /// Counts down in Deliver; at zero or below the next deposit is tried.
        /// </summary>
        private float _depositTimer;
        // Set after a deposit the storage turned away.
        private bool _storageFull;
        private readonly FullChestRun _fullChest = new FullChestRun();
        /// <summary>
        /// Walking to a plant and walking to a drop each have their own detector, and each is reset
        /// on arrival or after giving up.
        /// </summary>
        private readonly StuckDetector _pickStuck = new StuckDetector(0.5f, 10);
        private readonly StuckDetector _gatherStuck = new StuckDetector(0.5f, 10);
        /// <summary>
        /// Passed to Ai.Reach for the hut's chest; its Stuck state sets the can't-reach status and
        /// is reset in Resume.
        /// </summary>
        private readonly ReachClock _depositClock = new ReachClock();
        // How far their gardens reach this scan — filled by FindTarget.
        private readonly List<Footprint> _gardens = new List<Footprint>();
        /// <summary>
        /// Outcome of the last garden check, compared on each scan to log changes and read by Tick
        /// for the waiting status.
        /// </summary>
        private AreaWork _areaWork;
        /// <summary>
        /// Nullable so the very first action is logged, shown as "start".
        /// </summary>
        private ForagerAction? _lastAction;
        // Claims shared by every forager, so two don't go for the same thing.
        private static readonly ClaimBoard s_claims = new ClaimBoard();
        // The one field the game keeps private on a Pickable, read to ask whether a bush is still being
        // regrown.
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickableView =
            AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

        public ForagerJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
        }

        /// <summary>The forager's radius for a hut, grown by its level.</summary>
        public static float WorkRadiusOf(ColonyBuilding hut)
        {
            // A missing hut counts as level 1.
            return HutLevels.WorkRadius(
                ColonyConfig.ForagerWorkRadius.Value,
                ColonyConfig.ForagerRadiusPerLevel.Value,
                hut != null ? hut.WorkLevel : 1);
        }

        public override void Tick(float dt)
        {
            ColonyBuilding hut = _hut;

            // An empty carry clears the storage-full flag, so a forager with nothing to hand in
            // isn't told to wait on the storage.
            if (Citizen.Carry.Total == 0)
            {
                _storageFull = false;
            }

            // While the full-chest run is active it takes the whole tick.
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full"))
            {
                return;
            }

            // Unity's overloaded == reports a destroyed object as null while ReferenceEquals still
            // sees the reference; this catches a plant or drop destroyed elsewhere and releases
            // its claim.
            if (!ReferenceEquals(_target, null) && _target == null) ForgetTarget();
            if (!ReferenceEquals(_drop, null) && _drop == null) ForgetDrop();

            _rescanTimer -= dt;
            // The rescan runs before deciding, so the snapshot below sees anything just found.
            if (_rescanTimer <= 0f) Rescan(hut);

            ForagerAction action = ForagerBrain.Decide(new ForagerSituation
            {
                HasHut = hut != null && hut.Storage != null,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                CarryCapacity = ColonyConfig.ForagerCarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null,
                JustPicked = _awaitingDrop && Time.time - _pickedTime < 5f,
                HasPickTarget = _target != null,
            });

            if (action != _lastAction)
            {
                // Logs only when the action changes.
                Log.Info($"{Citizen.CitizenName}: {_lastAction?.ToString() ?? "start"} -> {action} (carrying {Citizen.Carry.Total})");
                _lastAction = action;
            }
            switch (action)
            {
                case ForagerAction.Unemployed:
                    Citizen.Status = "$vc_status_unemployed";
                    Ai.Idle();
                    break;

                case ForagerAction.Rest:
                    Citizen.Status = "$vc_status_resting";
                    // Walks to within 4 units of the hut and idles once GoTo reports arrival.
                    if (Ai.GoTo(hut.transform.position, 4f, false))
                    {
                        Ai.Idle();
                    }
                    break;

                case ForagerAction.Deposit:
                    Citizen.Status = "$vc_status_delivering";
                    if (ReachHut(hut))
                    {
                        Deliver(hut, dt, DepositRetrySeconds);
                    }
                    break;

                case ForagerAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    // Same delivery as Deposit, with the longer wait between attempts.
                    if (ReachHut(hut)) Deliver(hut, dt, StorageFullRetrySeconds);
                    break;

                case ForagerAction.Gather:
                    Citizen.Status = "$vc_status_picking";
                    Gather();
                    break;

                case ForagerAction.Pick:
                    Citizen.Status = "$vc_status_picking";
                    Pick();
                    break;

                case ForagerAction.WaitNothingToPick:
                    // The status tells why there's nothing to do: the gardens aren't loaded, a
                    // garden lacks a corner, or no plant is ready.
                    Citizen.Status = _areaWork == AreaWork.WaitNotLoaded ? "$vc_status_area_not_loaded"
                        : _areaWork == AreaWork.WaitNoCorner ? "$vc_status_area_no_corner"
                        : "$vc_status_nothing_to_pick";
                    Ai.FreeTime(hut.transform.position);
                    break;
            }
        }

        // Back at work: the stuck clocks start fresh and the next tick looks around again.
        public override void Resume()
        {
            _pickStuck.Reset();
            _gatherStuck.Reset();
            _depositClock.Stuck.Reset();
            _rescanTimer = 0f;
        }

        public override bool FinishingBeforeNight(float dt)
        {
            ColonyBuilding hut = _hut;
            // True keeps the forager busy with this job before night; false means there's nothing
            // left to finish.
            if (_fullChest.Tick(Citizen, Ai, hut, null, "$vc_status_delivering_full")) return true;
            // Under a full storage there is nothing to bring home.
            if (hut == null || hut.Storage == null || _storageFull || Citizen.Carry.Total <= 0) return false;

            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut)) Deliver(hut, dt, DepositRetrySeconds);
            return true;
        }

        public override void Stop()
        {
            // Both claims are released so other foragers can take the plant and the drop.
            ForgetTarget();
            ForgetDrop();
        }

        // --- looking around the hut ---

        private void Rescan(ColonyBuilding hut)
        {
            // Set first, so every early return below still waits a full interval.
            _rescanTimer = RescanSeconds;
            if (hut == null)
            {
                ForgetTarget();
                ForgetDrop();
                return;
            }

            double now = Time.time;

            // A drop close to where something was just picked is that thing, on the ground.
            if (_drop == null && Time.time - _pickedTime < 20f) FindDrop(now);

            // A held target is kept across rescans; a new search runs only when there is none.
            if (_target == null)
            {
                long started = Perf.Start();
                FindTarget(hut, now);
                Perf.Stop("forager: choosing a plant", started);
            }

            // What's been picked is still waiting to appear, so look again shortly.
            if (_drop == null && _awaitingDrop && Time.time - _pickedTime < 5f)
            {
                _rescanTimer = DropRescanSeconds;
            }
            else if (_target == null && _drop == null)
            {
                // Nothing to do here: check again later rather than do a full search every 3 seconds.
                _rescanTimer = IdleRescanSeconds;
            }
        }

        private void FindTarget(ColonyBuilding hut, double now)
        {
            // They pick what this hut is given, within reach of it.
            List<AreaInfo> areas = AreaPost.Areas();
            WorkerModule hw = hut.GetComponent<WorkerModule>();
            // A hut without a WorkerModule skips the area rules and counts as Open.
            AreaWork outcome = hw != null
                ? AreasOnly.For(hut.Id, AreaUse.Garden, hw.AreasOnly, hw.GivenAreas, areas, _gardens)
                : AreaWork.Round;
            if (outcome != _areaWork)
            {
                Log.Info($"{Citizen.CitizenName}: the gardens {_areaWork} -> {outcome} ({_gardens.Count} worked)");
            }
            _areaWork = outcome;
            // While the gardens can't be worked yet, no search runs at all.
            if (outcome == AreaWork.WaitNotLoaded || outcome == AreaWork.WaitNoCorner) return;

            HashSet<string> unticked = ForageList.Unticked(hut);
            Vector3 hutPos = hut.transform.position;
            float radius = WorkRadiusOf(hut);

            // Their gardens come first; the ground within reach only when the hut isn't held to its areas.
            Pickable best = _gardens.Count > 0
                ? Nearest(hut, unticked, areas, now, InGarden)
                : null;
            // An AreasOnly outcome never falls back to the radius: for example, a hut held to its
            // areas with nothing ready in its gardens gets no target and waits.
            if (best == null && outcome != AreaWork.AreasOnly)
                best = Nearest(hut, unticked, areas, now,
                    pos => Utils.DistanceXZ(pos, hutPos) <= radius);
            if (best == null) return;

            _target = best;
            _targetId = IdOf(best.gameObject);
            // If the claim is refused, the target is dropped and a later rescan tries again.
            if (!s_claims.TryClaim(_targetId, Ground(best.transform.position), Citizen.Id, now))
            {
                ForgetTarget();
            }
        }

        private bool InGarden(Vector3 pos)
        {
            Vec3 p = CoreVectors.V(pos);
            foreach (Footprint g in _gardens)
                if (g.Contains(p)) return true;
            return false;
        }

        private Pickable Nearest(ColonyBuilding hut, HashSet<string> unticked,
            List<AreaInfo> areas, double now, Func<Vector3, bool> where)
        {
            // Candidates are ranked by distance from the forager, not from the hut.
            Vector3 citizenPos = Citizen.transform.position;
            Pickable best = null;
            float bestDistance = float.MaxValue;

            foreach (Pickable pk in WorldScan.Pickables())
            {
                if (pk == null) continue;
                Vector3 pos = pk.transform.position;
                if (!where(pos)) continue;

                float distance = Vector3.Distance(citizenPos, pos);
                if (distance >= bestDistance) continue;

                // The costlier checks run only for a candidate closer than the best found so far.
                if (!IsHis(pk, unticked, hut, areas)) continue;

                string id = IdOf(pk.gameObject);
                // _blacklist holds the unreachable ids and _picked holds plants worked a moment
                // ago.
                if (_blacklist.IsBlocked(id, now)) continue;
                if (_picked.IsBlocked(id, now)) continue;
                // Somebody else's, already on their way to it.
                if (s_claims.IsTakenByOther(id, Ground(pos), Citizen.Id, now)) continue;

                best = pk;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Whether a pickable is theirs to pick: one that regrows, ready, of a kind the hut hasn't
        /// unticked, networked, and allowed by where it stands — see GardenPick.
        /// </summary>
        internal static bool IsHis(Pickable bush, ICollection<string> unticked,
            ColonyBuilding hut, List<AreaInfo> areas)
        {
            if (bush == null || bush.m_itemPrefab == null) return false;
            // A respawn time of zero or less means the plant doesn't regrow, so it is never
            // picked.
            if (bush.m_respawnTimeMinutes <= 0f) return false;
            if (!bush.CanBePicked()) return false;
            if (!ForageList.Wants(bush.m_itemPrefab.name, unticked)) return false;

            ZNetView nv = s_pickableView(bush);
            // Without a valid network view the pick RPC can't be sent.
            if (nv == null || !nv.IsValid()) return false;

            Vector3 pos = bush.transform.position;
            bool planted = Planted(bush);
            bool field = planted && OnAField(pos);
            Vec3 at = CoreVectors.V(pos);
            // Which area use, if any, covers the spot, and whether that area is this hut's garden.
            AreaUse whose = AreaGround.Whose(at, areas, null, null);
            bool inMyGarden = hut != null
                && whose == AreaUse.Garden
                && AreaGround.IsMine(at, hut.Id, AreaUse.Garden, areas, null);
            bool inRange = hut != null
                && Utils.DistanceXZ(pos, hut.transform.position) <= WorkRadiusOf(hut);
            // The final decision is left to GardenPick.Picks, with the first three arguments
            // always true here.
            return GardenPick.Picks(
                true,
                true,
                true,
                planted,
                field,
                inRange,
                inMyGarden,
                whose);
        }

        /// <summary>Placed by a player, or standing on cultivated ground.</summary>
        private static bool Planted(Pickable bush)
        {
            Piece piece = bush.GetComponent<Piece>();
            // A nonzero creator id means a player placed the piece.
            if (piece != null && piece.GetCreator() != 0L) return true;

            Vector3 pos = bush.transform.position;
            Heightmap hm = Heightmap.FindHeightmap(pos);
            // When no heightmap is found, the plant doesn't count as planted.
            return hm != null && hm.IsCultivated(pos);
        }

        /// <summary>On ground a field marker covers — see FieldGrid.Covers.</summary>
        private static bool OnAField(Vector3 pos)
        {
            foreach (FieldMarker m in FieldMarker.All)
            {
                if (m == null || !m.IsValid) continue;
                if (FieldGrid.Covers(CoreVectors.V(m.transform.position), CoreVectors.Q(m.transform.rotation), m.Size, 1.25f, CoreVectors.V(pos)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The drop the last pick left, if there is one — close to where it was picked, of the picked
        /// item, and not lying there before.
        /// </summary>
        private void FindDrop(double now)
        {
            ItemDrop best = null;
            float bestDistance = float.MaxValue;

            foreach (ItemDrop drop in WorldScan.Drops())
            {
                // Drops that are pieces are skipped.
                if (drop == null || drop.IsPiece()) continue;
                Vector3 pos = drop.transform.position;
                // Only drops within 3 units of the last pick, the same radius Pick used to note
                // the drops lying there beforehand.
                if (Vector3.Distance(pos, _pickedAt) > 3f) continue;
                if (Utils.GetPrefabName(drop.gameObject) != _pickedItem) continue;
                string id = IdOf(drop.gameObject);
                if (_dropsBefore.Contains(id)) continue;
                if (_blacklist.IsBlocked(id, now)) continue;
                if (s_claims.IsTakenByOther(id, Ground(pos), Citizen.Id, now)) continue;
                float distance = Vector3.Distance(Citizen.transform.position, pos);
                if (distance >= bestDistance) continue;
                best = drop;
                bestDistance = distance;
            }
            if (best == null) return;
            // Clearing the flag ends JustPicked and the quick rescans.
            _awaitingDrop = false;
            _drop = best;
            _dropId = IdOf(best.gameObject);
            if (!s_claims.TryClaim(_dropId, Ground(best.transform.position), Citizen.Id, now))
            {
                ForgetDrop();
            }
        }

        private void Pick()
        {
            if (_target == null) return;

            // A plant picked by anyone else meanwhile is dropped and a new search runs on the next
            // tick.
            if (!_target.CanBePicked())
            {
                // Something else got there first — pick somewhere else straight away.
                ForgetTarget();
                _rescanTimer = 0f;
                return;
            }

            Vector3 targetPos = _target.transform.position;
            // The claim is made again every tick with the current time; the result is ignored.
            s_claims.TryClaim(_targetId, Ground(targetPos), Citizen.Id, Time.time);
            if (!Ai.GoTo(targetPos, 1.5f, false))
            {
                // Zeroed while walking, so only time spent at the plant counts.
                _pickTimer = 0f;
                // Once the detector reports no progress toward the plant, it is blacklisted and
                // forgotten.
                if (_pickStuck.Update(Vector3.Distance(Citizen.transform.position, targetPos), Time.time))
                {
                    Log.Info($"{Citizen.CitizenName} can't reach the {Utils.GetPrefabName(_target.gameObject)} at ({targetPos.x:0}, {targetPos.z:0}); they leave it for now");
                    _blacklist.Add(_targetId, Time.time);
                    ForgetTarget();
                    _pickStuck.Reset();
                }
                return;
            }
            _pickStuck.Reset();
            Ai.Face(targetPos);

            _pickTimer += Time.deltaTime;
            // For example, at a Farming speed of 0.5 the forager stands there 2 seconds before
            // picking.
            if (_pickTimer < PickSeconds / Citizen.SkillSpeed(WorkSkill.Farming)) return;
            _pickTimer = 0f;

            // Checked once more before picking: what is no longer theirs is left for another.
            if (!IsHis(_target, ForageList.Unticked(_hut), _hut, AreaPost.Areas()))
            {
                ForgetTarget();
                return;
            }

            ZNetView nv = s_pickableView(_target);
            if (nv == null || !nv.IsValid())
            {
                ForgetTarget();
                return;
            }

            _pickedItem = _target.m_itemPrefab.name;
            // Drops already lying within 3 units are noted, so FindDrop won't take one of them for
            // this pick's drop.
            _dropsBefore.Clear();
            foreach (ItemDrop drop in WorldScan.Drops())
            {
                if (drop != null && Vector3.Distance(drop.transform.position, targetPos) <= 3f)
                    _dropsBefore.Add(IdOf(drop.gameObject));
            }

            // Picked through the same RPC a player's own pick sends, then counted for the colony.
            nv.InvokeRPC("RPC_Pick", 0);
            Citizen.Practise(WorkSkill.Farming);
            // Counted as at least 1 even when the plant's amount is 0.
            Deeds.Count(Citizen.ColonyId, "gathered", Mathf.Max(1, _target.m_amount));
            Citizen.CountDeed("foraged", Mathf.Max(1, _target.m_amount));
            // Keeps this plant out of Nearest for the _picked span, so the forager doesn't come
            // straight back to it.
            _picked.Add(_targetId, Time.time);
            _awaitingDrop = true;

            Log.Info($"{Citizen.CitizenName} picks the {Utils.GetPrefabName(_target.gameObject)} at ({targetPos.x:0}, {targetPos.z:0})");
            _pickedAt = targetPos;
            _pickedTime = Time.time;
            // Forgetting also releases the plant's claim.
            ForgetTarget();
            WorldScan.InvalidateDrops();

            // Look for what it dropped shortly after it hits the ground, while it is still there.
            _rescanTimer = DropRescanSeconds;
        }

        private void Gather()
        {
            if (_drop == null)
            {
                Ai.Idle();
                return;
            }

            Vector3 dropPos = _drop.transform.position;
            s_claims.TryClaim(_dropId, Ground(dropPos), Citizen.Id, Time.time);
            // Walks to within 1.2 units of the drop; a drop that can't be reached is blacklisted
            // like a plant.
            if (!Ai.GoTo(dropPos, 1.2f, false))
            {
                if (_gatherStuck.Update(Vector3.Distance(Citizen.transform.position, dropPos), Time.time))
                {
                    _blacklist.Add(_dropId, Time.time);
                    ForgetDrop();
                    _gatherStuck.Reset();
                }
                return;
            }
            _gatherStuck.Reset();

            ZNetView nv = _drop.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { ForgetDrop(); return; }
            // Only the owner takes the item; otherwise ownership is requested and the gather is
            // retried on the next tick.
            if (!nv.IsOwner()) { _drop.RequestOwn(); return; }

            _drop.Load();
            // The whole stack goes into the carry under the drop's prefab name, and the carry is
            // saved before the drop is destroyed.
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();
            // A zero timer makes the next tick look for more straight away.
            _rescanTimer = 0f;
        }

        /// <summary>Walks to the hut's chest. Returns true once it can be reached, false until then.</summary>
        private bool ReachHut(ColonyBuilding hut)
        {
            // Whether the chest may be used is left to ReachRules.MayTake.
            if (ReachRules.MayTake(Ai.Reach(hut.transform.position, ReachKind.Chest, _depositClock,
                    "the hut's chest", "reach into it"))) return true;
            if (_depositClock.Stuck.IsStuck) Citizen.Status = "$vc_status_cant_reach_hut";
            return false;
        }

        /// <summary>Puts the load away in the hut's storage, retrying after a while when it couldn't.</summary>
        private void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();

            _depositTimer -= dt;
            // Counts down between attempts; until it runs out, the forager just idles at the
            // chest.
            if (_depositTimer > 0f) return;

            _depositTimer = retrySeconds;
            StorageModule.DepositResult result = hut.Storage.TryDeposit(Citizen.Carry, null, null);
            // A busy storage keeps the current flag and is tried again after retrySeconds.
            if (result == StorageModule.DepositResult.Busy) return;
            // A full result marks the storage full only when _fullChest.Choose returns false.
            _storageFull = result == StorageModule.DepositResult.StorageFull
                && !_fullChest.Choose(Citizen, hut, null);
            Citizen.SaveCarry();
            // Once a deposit isn't left marked full, the timer is zeroed so the next attempt isn't
            // delayed; a full one waits retrySeconds.
            if (!_storageFull) _depositTimer = 0f;
        }

        private void ForgetTarget()
        {
            // An empty id means nothing was claimed, so nothing is released.
            if (_targetId.Length > 0) s_claims.Release(_targetId, Citizen.Id);
            _target = null;
            _targetId = "";
        }

        private void ForgetDrop()
        {
            if (_dropId.Length > 0) s_claims.Release(_dropId, Citizen.Id);
            _drop = null;
            _dropId = "";
        }

        private static GroundPoint Ground(Vector3 v)
        {
            // Claims are placed on the ground plane, with height dropped.
            return new GroundPoint(v.x, v.z);
        }

        private static string IdOf(GameObject go)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            // Uses the ZDO uid when the network view is valid, otherwise the Unity instance id,
            // and an empty string for a null object.
            return nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : go != null ? go.GetInstanceID().ToString() : "";
        }
    }
}
