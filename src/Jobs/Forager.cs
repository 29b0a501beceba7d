/*
 * Builds a catalog of forage kinds the first time it is read after the game's scene and zone
 * system exist, and then answers which item names a hut's forager should pick. ForagerJob is
 * ticked each frame. It drops references to destroyed objects, rescans on a timer for a ripe plant
 * or for fruit that fell from the last one picked, and asks ForagerBrain to choose an action from
 * a snapshot of its state. It then walks, picks, gathers or delivers to the hut's chest. Every
 * forager shares one static claim board, keyed by network id, so two of them do not go for the
 * same plant or drop.
 */
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.UI;

namespace VikingColonies.Jobs
{
    /// The forage kinds found among the game's pickable plants, built once the world is loaded.
    internal static class ForageList
    {
        /// <summary>
        /// Until the world is loaded this returns a new empty list each time and caches nothing, so
        /// the first read after loading builds the catalog.
        /// </summary>
        public static IReadOnlyList<ForageKind> Kinds
        {
            get { return Build() ? s_kinds : new List<ForageKind>(); }
        }

        /// <summary>
        /// Same lazy rule as Kinds; the cast lets both branches of the conditional share one type.
        /// </summary>
        public static ICollection<string> Items
        {
            get { return Build() ? (ICollection<string>)s_items : new HashSet<string>(); }
        }

        /// <summary>
        /// Pairs every known kind with the hut's unticked set; ForageChoice decides what each line
        /// holds.
        /// </summary>
        public static List<ForageLine> For(ColonyBuilding hut)
        {
            return ForageChoice.Lines(Kinds, Unticked(hut));
        }

        /// <summary>
        /// Returns null for a null or empty name, for a name no kind uses, and before the world is
        /// loaded.
        /// </summary>
        public static ForageKind Kind(string item)
        {
            ForageKind kind;
            return Build() && !string.IsNullOrEmpty(item) && s_byItem.TryGetValue(item, out kind) ? kind : null;
        }

        /// <summary>
        /// An item with no kind is never wanted, whatever the saved set holds.
        /// </summary>
        public static bool Wants(string item, ICollection<string> saved)
        {
            ForageKind kind = Kind(item);
            return kind != null && ForageChoice.IsTicked(kind, saved);
        }

        /// <summary>
        /// A null hut, or one without a WorkerModule, yields a new empty set.
        /// </summary>
        public static HashSet<string> Unticked(ColonyBuilding hut)
        {
            WorkerModule module = hut != null ? hut.GetComponent<WorkerModule>() : null;
            return module != null ? module.PickUnticked : new HashSet<string>();
        }

        /// <summary>
        /// These three caches are filled together in BuildTimed, and a non-null s_kinds is what
        /// Build takes to mean the catalog is built.
        /// </summary>
        private static List<ForageKind> s_kinds;
        private static HashSet<string> s_items;
        private static Dictionary<string, ForageKind> s_byItem;

        /// <summary>
        /// Returns false without caching anything while ZNetScene or ZoneSystem is missing, so a
        /// later call tries again.
        /// </summary>
        private static bool Build()
        {
            if (s_kinds != null)
            {
                return true;
            }

            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }

            // The finally block logs the elapsed time even if building throws.
            long start = Perf.Start();
            try
            {
                return BuildTimed();
            }
            finally
            {
                Perf.Stop("building the forage list (once)", start);
            }
        }

        private static bool BuildTimed()
        {
            // Maps each vegetation prefab to the OR of the biome flags of all its enabled entries;
            // two entries with flags 1 and 8 give 9.
            var biomes = new Dictionary<GameObject, int>();
            foreach (var entry in ZoneSystem.instance.m_vegetation)
            {
                if (entry == null || !entry.m_enable || entry.m_prefab == null)
                {
                    continue;
                }

                int mask;
                // When the key is absent, TryGetValue sets mask to 0, so the first entry ORs with
                // 0.
                biomes.TryGetValue(entry.m_prefab, out mask);
                biomes[entry.m_prefab] = mask | (int)entry.m_biome;
            }

            var bushes = new List<PickableInfo>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Pickable pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                ItemDrop drop = pickable != null && pickable.m_itemPrefab != null
                    ? pickable.m_itemPrefab.GetComponent<ItemDrop>()
                    : null;
                // Skips prefabs with no Pickable, no item prefab, or an item prefab without an
                // ItemDrop.
                if (drop == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                int biome;
                // A prefab that no enabled vegetation entry spawns gets biome 0.
                biomes.TryGetValue(prefab, out biome);
                // The first flag is true only for consumables whose food plus stamina is above
                // zero; the second marks tools.
                bushes.Add(new PickableInfo(
                    prefab.name,
                    pickable.m_itemPrefab.name,
                    shared.m_name,
                    pickable.m_respawnTimeMinutes,
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                        shared.m_food + shared.m_foodStamina > 0f,
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Tool,
                    biome));
            }

            // Items and the dictionary are keyed by each kind's Item, the name that Kind and Wants
            // look up.
            s_kinds = ForageCatalog.Kinds(bushes).ToList();
            s_items = new HashSet<string>(s_kinds.Select(k => k.Item));
            s_byItem = s_kinds.ToDictionary(k => k.Item);
            Log.Info($"Forage list: {s_kinds.Count} kinds ({string.Join(", ", s_items)})");
            return true;
        }

    }

    /// Picks the plants on the hut's list within its work radius, gathers what falls,
    /// and carries it to the hut's chest.
    public class ForagerJob : Job
    {
        /// <summary>
        /// RescanSeconds is the normal gap between scans. IdleRescanSeconds is used when nothing
        /// was found, and DropRescanSeconds while fruit is still expected to fall.
        /// </summary>
        private const float RescanSeconds = 3f;
        private const float IdleRescanSeconds = 10f;
        private const float HutReach = 2.5f;
        private const float DepositRetrySeconds = 2f;
        private const float StorageFullRetrySeconds = 10f;
        /// <summary>
        /// The base pick time, divided by the citizen's farming speed.
        /// </summary>
        private const float PickSeconds = 1f;
        private const float PickedBushSeconds = 30f;
        private const float DropRescanSeconds = 0.5f;

        /// <summary>
        /// The hut may be null; Tick and Rescan then clear targets, and the brain is told there is
        /// no hut.
        /// </summary>
        public ForagerJob(Citizen citizen, CitizenAI ai, ColonyBuilding hut) : base(citizen, ai)
        {
            _hut = hut;
        }

        /// <summary>
        /// A null hut counts as level 1.
        /// </summary>
        public static float WorkRadiusOf(ColonyBuilding hut)
        {
            int level = hut != null ? hut.Level : 1;
            return HutLevels.WorkRadius(
                ColonyConfig.ForagerWorkRadius.Value,
                ColonyConfig.ForagerRadiusPerLevel.Value,
                level);
        }

        /// <summary>
        /// The order matters. The full-chest run goes first, then stale references are dropped,
        /// then the rescan, and only then the decision, so the brain sees the current state.
        /// </summary>
        public override void Tick(float dt)
        {
            ColonyBuilding hut = _hut;
            // Once the carry is empty, the storage-full flag is cleared so delivery is tried
            // normally next time.
            if (Citizen.Carry.Total == 0)
            {
                _storageFull = false;
            }

            // While the full-chest run reports that it is active, it takes the whole tick.
            if (_fullChest.Tick(Citizen, Ai, hut))
            {
                return;
            }

            // A reference that is not null but compares equal to null is a destroyed Unity object;
            // ForgetTarget releases its claim as well as the reference.
            if (!ReferenceEquals(_target, null) && _target == null)
            {
                ForgetTarget();
            }

            if (!ReferenceEquals(_drop, null) && _drop == null)
            {
                ForgetDrop();
            }

            _rescanTimer -= dt;
            if (_rescanTimer <= 0f)
            {
                Rescan(hut);
            }

            // JustPicked holds for 5 seconds after a pick while no fallen fruit has been found
            // yet.
            var action = ForagerBrain.Decide(new ForagerSituation
            {
                HasHut = hut != null && hut.Storage != null,
                IsNight = EnvMan.IsNight(),
                CarryTotal = Citizen.Carry.Total,
                CarryCapacity = ColonyConfig.ForagerCarryCapacity.Value,
                StorageFull = _storageFull,
                DropsNearby = _drop != null,
                JustPicked = _awaitingDrop && Time.time - _pickedTime < 5f,
                HasPickTarget = _target != null
            });

            // Logs only when the action changes; the first tick logs "start" because _lastAction
            // begins as null.
            if (action != _lastAction)
            {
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
                    // Idles only once GoTo returns true within 4 units of the hut.
                    if (Ai.GoTo(hut.transform.position, 4f))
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

                // Same delivery as Deposit, but it retries every StorageFullRetrySeconds instead
                // of DepositRetrySeconds.
                case ForagerAction.WaitStorageFull:
                    Citizen.Status = "$vc_status_storage_full";
                    if (ReachHut(hut))
                    {
                        Deliver(hut, dt, StorageFullRetrySeconds);
                    }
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
                    Citizen.Status = "$vc_status_nothing_to_pick";
                    Ai.FreeTime(hut.transform.position);
                    break;
            }
        }

        /// <summary>
        /// Clears the stuck detectors so time spent on other jobs is not counted as being stuck,
        /// and a zero timer makes the next Tick rescan.
        /// </summary>
        public override void Resume()
        {
            _pickStuck.Reset();
            _gatherStuck.Reset();
            _depositStuck.Reset();
            _rescanTimer = 0f;
        }

        /// <summary>
        /// Returns true while he still has something to deliver and is delivering it. It returns
        /// false when he carries nothing, has no storage, or the chest is full, which lets him
        /// stop.
        /// </summary>
        public override bool FinishingBeforeNight(float dt)
        {
            ColonyBuilding hut = _hut;
            if (_fullChest.Tick(Citizen, Ai, hut))
            {
                return true;
            }

            bool carrying = hut != null && hut.Storage != null && !_storageFull && Citizen.Carry.Total > 0;
            if (!carrying)
            {
                return false;
            }
            Citizen.Status = "$vc_status_delivering";
            if (ReachHut(hut))
            {
                Deliver(hut, dt, DepositRetrySeconds);
            }
            return true;
        }

        /// <summary>
        /// Releases both claims so other foragers can take the plant and the drop.
        /// </summary>
        public override void Stop()
        {
            ForgetTarget();
            ForgetDrop();
        }

        private void Rescan(ColonyBuilding hut)
        {
            // The timer is set to the normal gap first; the branches below may shorten or lengthen
            // it.
            _rescanTimer = RescanSeconds;
            if (hut == null)
            {
                ForgetTarget();
                ForgetDrop();
                return;
            }

            double now = Time.time;
            // Looks for fallen fruit only within 20 seconds of the last pick. _pickedTime starts
            // at negative infinity, so there is no search before the first pick.
            if (_drop == null && Time.time - _pickedTime < 20f)
            {
                FindDrop(now);
            }

            if (_target == null)
            {
                long scan = Perf.Start();
                FindTarget(hut.transform.position, WorkRadiusOf(hut), now);
                Perf.Stop("forager: choosing a plant", scan);
            }

            // While the fruit is still on its way down, look again soon instead of settling down for a fixed wait
            if (_drop == null && _awaitingDrop && Time.time - _pickedTime < 5f)
            {
                _rescanTimer = DropRescanSeconds;
                return;
            }

            // With neither a plant nor a drop in hand, the next scan waits IdleRescanSeconds.
            if (_target == null && _drop == null)
            {
                _rescanTimer = IdleRescanSeconds;
            }
        }

        /// <summary>Nearest of his plants within the hut's radius that he has not given up on,
        /// not just picked, and that nobody else has claimed.
        /// Two foragers go for the nearest ones, not the same one.
        /// </summary>
        private void FindTarget(Vector3 hutPos, float radius, double now)
        {
            // The radius test uses horizontal distance from the hut, while ranking uses full
            // distance from the citizen.
            Vector3 pos = Citizen.transform.position;
            Pickable best = null;
            float bestDistance = float.MaxValue;
            HashSet<string> unticked = ForageList.Unticked(_hut);

            foreach (Pickable bush in WorldScan.Pickables())
            {
                if (bush == null)
                {
                    continue;
                }

                Vector3 position = bush.transform.position;
                if (Utils.DistanceXZ(position, hutPos) > radius)
                {
                    continue;
                }

                float distance = Vector3.Distance(pos, position);
                // Bushes that are no nearer than the current best are dropped before the costlier
                // IsHis check.
                if (distance >= bestDistance || !IsHis(bush, unticked))
                {
                    continue;
                }

                string id = IdOf(bush.gameObject);
                // Skips ids that are blacklisted as unreachable, blocked as just picked, or
                // claimed by another citizen.
                if (_blacklist.IsBlocked(id, now) || _picked.IsBlocked(id, now) || s_claims.IsTakenByOther(id, Ground(position), Citizen.Id, now))
                {
                    continue;
                }

                best = bush;
                bestDistance = distance;
            }

            if (best == null)
            {
                return;
            }

            _target = best;
            _targetId = IdOf(best.gameObject);
            // If the claim fails, the target is dropped and the next rescan tries again.
            if (!s_claims.TryClaim(_targetId, Ground(best.transform.position), Citizen.Id, now))
            {
                ForgetTarget();
            }
        }

        /// <summary>Is this one of his plants: a regrowing one that is ripe, on the hut's list,
        /// and on the network
        /// </summary>
        internal static bool IsHis(Pickable bush, ICollection<string> unticked)
        {
            // A respawn time of zero or less rules out plants that do not regrow.
            if (bush == null || bush.m_itemPrefab == null || bush.m_respawnTimeMinutes <= 0f || !bush.CanBePicked())
            {
                return false;
            }
            if (!ForageList.Wants(bush.m_itemPrefab.name, unticked))
            {
                return false;
            }

            // Reads the Pickable's private m_nview field through the Harmony field reference.
            ZNetView view = s_pickableView(bush);
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // The final rule lives in Foraging; this passes three fixed true flags and whether the
            // bush counts as planted.
            return Foraging.IsHis(true, true, true, Planted(bush));
        }

        /// <summary>
        /// A bush counts as planted if its Piece has a nonzero creator or the ground under it is
        /// cultivated.
        /// </summary>
        private static bool Planted(Pickable bush)
        {
            Piece piece = bush.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() != 0L)
            {
                return true;
            }

            Vector3 position = bush.transform.position;
            Heightmap heightmap = Heightmap.FindHeightmap(position);
            return heightmap != null && heightmap.IsCultivated(position);
        }

        /// <summary>A fruit that fell from the bush he just picked, and is still lying in the grass:
        /// a forager does not walk on to another bush and leave it there.
        /// </summary>
        private void FindDrop(double now)
        {
            // A drop qualifies only if it is within 3 units of the picked bush, has the picked
            // item's prefab name, and was not in the snapshot taken just before the pick.
            ItemDrop best = null;
            float bestDistance = float.MaxValue;

            foreach (ItemDrop drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece())
                {
                    continue;
                }

                Vector3 position = drop.transform.position;
                if (Vector3.Distance(position, _pickedAt) > 3f)
                {
                    continue;
                }
                if (Utils.GetPrefabName(drop.gameObject) != _pickedItem)
                {
                    continue;
                }

                string id = IdOf(drop.gameObject);
                if (_dropsBefore.Contains(id) || _blacklist.IsBlocked(id, now) || s_claims.IsTakenByOther(id, Ground(position), Citizen.Id, now))
                {
                    continue;
                }

                float distance = Vector3.Distance(Citizen.transform.position, position);
                if (distance >= bestDistance)
                {
                    continue;
                }

                best = drop;
                bestDistance = distance;
            }

            if (best == null)
            {
                return;
            }

            // Finding a drop ends the wait for fruit, so Tick no longer reports JustPicked.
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
            if (_target == null)
            {
                return;
            }

            // Nothing left on it to pick: look for another one straight away
            if (!_target.CanBePicked())
            {
                ForgetTarget();
                _rescanTimer = 0f;
                return;
            }

            Vector3 bush = _target.transform.position;
            // Claims again on every tick, with the current time, while he works toward the bush.
            s_claims.TryClaim(_targetId, Ground(bush), Citizen.Id, Time.time);
            if (!Ai.GoTo(bush, 1.5f))
            {
                // The pick timer is zeroed while walking, so picking time only builds up once he
                // is within 1.5 units.
                _pickTimer = 0f;
                if (_pickStuck.Update(Vector3.Distance(Citizen.transform.position, bush), Time.time))
                {
                    Log.Info($"{Citizen.CitizenName} can't reach the {Utils.GetPrefabName(_target.gameObject)} at ({bush.x:0}, {bush.z:0}); they leave it for now");
                    _blacklist.Add(_targetId, Time.time);
                    ForgetTarget();
                    _pickStuck.Reset();
                }
                return;
            }

            _pickStuck.Reset();
            Ai.Face(bush);
            _pickTimer += Time.deltaTime;
            // With a farming speed of 2, a pick takes 1 / 2 = 0.5 seconds.
            if (_pickTimer < PickSeconds / Citizen.SkillSpeed(WorkSkill.Farming))
            {
                return;
            }
            _pickTimer = 0f;

            // The bush may have changed while they were at work on it
            if (!IsHis(_target, ForageList.Unticked(_hut)))
            {
                ForgetTarget();
                return;
            }

            ZNetView view = s_pickableView(_target);
            if (view == null || !view.IsValid())
            {
                ForgetTarget();
                return;
            }

            _pickedItem = _target.m_itemPrefab.name;
            // Records the ids of drops already within 3 units before picking, so FindDrop gathers
            // only the new fruit.
            _dropsBefore.Clear();
            foreach (ItemDrop drop in WorldScan.Drops())
            {
                if (drop != null && Vector3.Distance(drop.transform.position, bush) <= 3f)
                {
                    _dropsBefore.Add(IdOf(drop.gameObject));
                }
            }

            view.InvokeRPC("RPC_Pick", 0);
            Citizen.Practise(WorkSkill.Farming);
            // Counts at least 1 even when m_amount is 0.
            Deeds.Count(Citizen.ColonyId, "gathered", Mathf.Max(1, _target.m_amount));
            // Marks the bush as just picked so FindTarget skips it while _picked blocks it.
            _picked.Add(_targetId, Time.time);
            _awaitingDrop = true;

            Log.Info($"{Citizen.CitizenName} picks the {Utils.GetPrefabName(_target.gameObject)} at ({bush.x:0}, {bush.z:0})");
            _pickedAt = bush;
            _pickedTime = Time.time;
            ForgetTarget();
            WorldScan.InvalidateDrops();
            // A short timer makes the next rescan come quickly, so the falling fruit is found
            // soon.
            _rescanTimer = DropRescanSeconds;
        }

        private void Gather()
        {
            if (_drop == null)
            {
                Ai.Idle();
                return;
            }

            Vector3 drop = _drop.transform.position;
            s_claims.TryClaim(_dropId, Ground(drop), Citizen.Id, Time.time);
            // If he cannot reach the drop for long enough, its id is blacklisted and the drop is
            // dropped.
            if (!Ai.GoTo(drop, 1.2f))
            {
                if (_gatherStuck.Update(Vector3.Distance(Citizen.transform.position, drop), Time.time))
                {
                    _blacklist.Add(_dropId, Time.time);
                    ForgetDrop();
                    _gatherStuck.Reset();
                }
                return;
            }

            _gatherStuck.Reset();
            ZNetView nview = _drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                ForgetDrop();
                return;
            }
            // Only the owner takes the item. He requests ownership and returns, and a later tick
            // tries again.
            if (!nview.IsOwner())
            {
                _drop.RequestOwn();
                return;
            }

            _drop.Load();
            // The item goes into the carry and is saved before the world object is destroyed.
            Citizen.Carry.Add(Utils.GetPrefabName(_drop.gameObject), _drop.m_itemData.m_stack);
            Citizen.SaveCarry();
            ZNetScene.instance.Destroy(_drop.gameObject);
            ForgetDrop();

            // Rescanning at once lets him find the next drop or plant without waiting.
            _rescanTimer = 0f;
        }

        /// <summary>True when he has reached the hut and can put down what he picked.
        /// Going through a door does not count as being stuck.
        /// </summary>
        private bool ReachHut(ColonyBuilding hut)
        {
            Vector3 target = hut.transform.position;
            if (Ai.GoTo(target, HutReach))
            {
                _depositStuck.Reset();
                return true;
            }
            // Using a door resets the stuck detector, so passing through a door is not counted as
            // being stuck.
            if (Ai.UsingDoor)
            {
                _depositStuck.Reset();
                return false;
            }

            float remaining = Utils.DistanceXZ(Citizen.transform.position, target);
            bool stuck = _depositStuck.Update(remaining, Time.time);
            // MoveRules decides from the stuck flag and the remaining distance whether he may hand
            // over from where he stands.
            if (MoveRules.DeliverFromHere(stuck, remaining))
            {
                return true;
            }
            if (stuck)
            {
                Citizen.Status = "$vc_status_cant_reach_hut";
            }
            return false;
        }

        /// <summary>
        /// The deposit timer limits how often he tries. After a Busy result the timer stays at
        /// retrySeconds, so he tries again after that long.
        /// </summary>
        private void Deliver(ColonyBuilding hut, float dt, float retrySeconds)
        {
            Ai.Idle();
            _depositTimer -= dt;
            if (_depositTimer > 0f)
            {
                return;
            }
            _depositTimer = retrySeconds;

            StorageModule.DepositResult result = hut.Storage.TryDeposit(Citizen.Carry);
            if (result == StorageModule.DepositResult.Busy)
            {
                // Someone else is at the chest; the next try comes around soon enough
                return;
            }

            // A full chest sets the flag only when _fullChest.Choose returns false; otherwise the
            // flag stays false, and Tick hands over to the full-chest run.
            _storageFull = result == StorageModule.DepositResult.StorageFull && !_fullChest.Choose(Citizen, hut);
            Citizen.SaveCarry();
            if (!_storageFull)
            {
                // After a deposit that is not blocked by a full chest, the timer goes to zero so
                // the next delivery can run on the next tick.
                _depositTimer = 0f;
            }
        }

        private void ForgetTarget()
        {
            // An empty id means nothing is claimed, so there is nothing to release.
            if (_targetId.Length > 0)
            {
                s_claims.Release(_targetId, Citizen.Id);
            }
            _target = null;
            _targetId = "";
        }

        private void ForgetDrop()
        {
            if (_dropId.Length > 0)
            {
                s_claims.Release(_dropId, Citizen.Id);
            }
            _drop = null;
            _dropId = "";
        }

        /// <summary>
        /// Claims are placed by horizontal position only; height is dropped.
        /// </summary>
        private static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        /// <summary>
        /// Uses the ZDO uid when the object has a valid ZNetView, falls back to the Unity instance
        /// id, and returns an empty string for a null object.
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

        private readonly ColonyBuilding _hut;
        private Pickable _target;
        private ItemDrop _drop;
        private Vector3 _pickedAt;
        private bool _awaitingDrop;
        private float _pickTimer;
        private float _rescanTimer;
        private float _depositTimer;
        private bool _storageFull;
        /// <summary>
        /// Null until the first Tick, which is why the first transition logs "start".
        /// </summary>
        private ForagerAction? _lastAction;

        /// <summary>
        /// _blacklist holds plants and drops he could not reach; _picked holds bushes he has just
        /// picked, blocked for PickedBushSeconds.
        /// </summary>
        private readonly TargetBlacklist _blacklist = new TargetBlacklist(300d);
        private readonly TargetBlacklist _picked = new TargetBlacklist(PickedBushSeconds);
        private readonly HashSet<string> _dropsBefore = new HashSet<string>();
        /// <summary>
        /// Each kind of walk has its own detector, so a reset in one does not clear another.
        /// </summary>
        private readonly StuckDetector _pickStuck = new StuckDetector(0.5f, 10d);
        private readonly StuckDetector _gatherStuck = new StuckDetector(0.5f, 10d);
        private readonly StuckDetector _depositStuck = new StuckDetector(0.5f, 10d);
        private readonly FullChestRun _fullChest = new FullChestRun();
        private string _targetId = "";
        private string _dropId = "";
        /// <summary>
        /// Negative infinity makes every time check since the last pick fail until he first picks
        /// something.
        /// </summary>
        private float _pickedTime = float.NegativeInfinity;
        private string _pickedItem = "";
        /// <summary>
        /// Static, so every ForagerJob shares one board and claims are visible across all foragers.
        /// </summary>
        private static readonly ClaimBoard s_claims = new ClaimBoard();
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickableView =
            AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

    }
}
