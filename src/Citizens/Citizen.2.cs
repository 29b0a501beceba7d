/*
 * Keeps each settler's state in a single encoded CitizenRecord string stored in the networked
 * object's ZDO under RecordKey. When that string is empty, the record is built from older
 * per-field keys instead. Only the owning peer changes the cached record and writes it back
 * through Save. Other peers decode a new copy from the ZDO on every Record access. Requests from
 * other peers arrive as RPCs, and each handler first calls PrepareOwnerChange, which reloads a
 * stale cache before anything is changed. The record also drives the character's looks
 * (ApplyAppearance) and its job outfit in the inventory (ApplyClothes), and a static list holds
 * every instance whose ZDO was valid at Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using VikingColonies.Colony;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Awake caches the network view, visuals and Humanoid, loads the record and registers the RPC
    /// handlers. If the ZDO is invalid at that moment, all of this is skipped, so the instance is
    /// not added to All and answers no RPCs.
    /// </summary>
    public class Citizen : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy. InitNew reads it to avoid giving two citizens
        /// of the same colony the same name.
        /// </summary>
        private static readonly List<Citizen> s_all = new List<Citizen>();
        public static IReadOnlyList<Citizen> All => s_all;
        
        /// <summary>
        /// The ZDO string key holding the encoded CitizenRecord. BodyKnown passes the same constant
        /// to the ZDO scan.
        /// </summary>
        private const string RecordKey = "vc_citizen";
        /// <summary>
        /// Each Request method sends one of these names to the object's owner. RpcRecallResult goes
        /// the other way, back to the peer that asked.
        /// </summary>
        private const string RpcEmploy = "vc_Employ";
        private const string RpcUnemploy = "vc_Unemploy";
        private const string RpcJoinColony = "vc_JoinColony";
        private const string RpcHome = "vc_Home";
        private const string RpcRecall = "vc_Recall";
        private const string RpcRecallResult = "vc_RecallResult";
        private const string RpcRecallToHut = "vc_RecallToHut";
        private const string RpcGuardKill = "vc_GuardKill";
        // old v1 keys, read once to convert
        private const string V1Colony = "vc_colony_id";
        private const string V1Name = "vc_name";
        private const string V1Model = "vc_model";
        private const string V1Hair = "vc_hair";
        private const string V1Beard = "vc_beard";
        private const string V1Skin = "vc_skin";
        private const string V1HairColor = "vc_hair_color";
        private const string V1Carry = "vc_carry";
        private const string V1Status = "vc_status";
        
        /// <summary>
        /// Each entry is three floats turned into a Vector3 by ToVector3 and passed to
        /// SetSkinColor. InitNew picks one at random.
        /// </summary>
        private static readonly float[][] SkinTones =
        {
            new[] { 1.0f,  1.0f,  1.0f  }, new[] { 0.9f,  0.78f, 0.68f },
            new[] { 0.72f, 0.56f, 0.45f }, new[] { 0.5f,  0.37f, 0.28f }
        };
        /// <summary>
        /// Same three-float layout as SkinTones, used for the hair colour.
        /// </summary>
        private static readonly float[][] HairColors =
        {
            new[] { 0.95f, 0.8f,  0.5f  }, new[] { 0.55f, 0.32f, 0.16f },
            new[] { 0.18f, 0.12f, 0.08f }, new[] { 0.65f, 0.25f, 0.1f },
            new[] { 0.6f,  0.6f,  0.6f  }
        };
        
        public Humanoid Body { get; private set; }
        private ZNetView _nview;
        private VisEquipment _vis;
        /// <summary>
        /// Trusted only on the owner. Non-owners go through ReadRecord instead.
        /// </summary>
        private CitizenRecord _record;
        /// <summary>
        /// True only when the last LoadRecord ran while this peer owned the object. MarkStale
        /// clears it so the next owner-side change reloads from the ZDO first.
        /// </summary>
        private bool _recordIsFresh;
        /// <summary>
        /// Maps an item-type slot name to a prefab name. SetArmour replaces it with a copy.
        /// </summary>
        private Dictionary<string, string> _armour = new Dictionary<string, string>();
        /// <summary>
        /// Only grows, so armour that is later dropped from _armour still counts as outfit and
        /// ApplyClothes strips it.
        /// </summary>
        private readonly HashSet<string> _armourWorn = new HashSet<string>();
        private static readonly HashSet<string> s_clothes = new HashSet<string>(Wardrobe.AllItems);

        /// <summary>
        /// The monster-hit fields are set only by OnDamaged for attackers that are neither players
        /// nor citizens, or by the test helpers.
        /// </summary>
        public Vector3 LastMonsterHitFrom { get; private set; }

        public CarryLoad Carry { get; private set; } = new CarryLoad();
        public CarryLoad InHand { get; } = new CarryLoad();
        /// <summary>
        /// Starts at negative infinity so the time since the last hit reads as infinite until a
        /// first hit is recorded.
        /// </summary>
        public double LastMonsterHitTime { get; private set; } = double.NegativeInfinity;
        public float LastMonsterHitDistance { get; private set; } = float.PositiveInfinity;
        public double LastDamageTime { get; private set; } = double.NegativeInfinity;
        
        internal void NoteMonsterHitForTest()
        {
            NoteMonsterHitForTest(transform.position);
        }

        /// <summary>
        /// Sets the time and origin but leaves LastMonsterHitDistance unchanged.
        /// </summary>
        internal void NoteMonsterHitForTest(Vector3 from)
        {
            LastMonsterHitTime = Time.time;
            LastMonsterHitFrom = from;
        }

        /// <summary>
        /// Null when the view is missing or invalid. Most guards in this class test it through this
        /// property or IsOwner.
        /// </summary>
        private ZDO Zdo => (_nview != null && _nview.IsValid()) ? _nview.GetZDO() : null;
        public bool IsOwner => Zdo != null && _nview.IsOwner();
        /// <summary>
        /// Lets the Status setter save at once only when the throttle allows. Otherwise the change
        /// stays in memory until SaveStatusIfDue or some other Save writes it.
        /// </summary>
        private readonly SaveThrottle _statusSaves = new SaveThrottle();
        /// <summary>
        /// Keeps the last 10 status values with the time each one was set.
        /// </summary>
        internal readonly StateHistory History = new StateHistory(capacity: 10);

        /// <summary>
        /// The owner gets its cached, mutable record. Everyone else, including an owner whose cache
        /// is still null, gets a newly decoded object, so edits made to that object are never
        /// stored.
        /// </summary>
        public CitizenRecord Record => (IsOwner && _record != null) ? _record : ReadRecord();

        public string Id => Record.Id;
        public string ColonyId => Record.ColonyId;
        public string CitizenName => Record.Name;
        /// <summary>
        /// Reads Record once so the name and the job come from the same decode.
        /// </summary>
        public string DisplayName { get { var r = Record; return DisplayNameFor(r.Name, r.Job); } }
        public static string DisplayNameFor(string name, string jobId)
        {
            return NorseNames.Display(name, 
                JobDefinitions.TitleOf(jobId), 
                Localization.instance.Localize("$vc_jobless"));
        }
        /// <summary>
        /// Read straight from the ZDO. It is empty when the ZDO is invalid or the key is unset.
        /// </summary>
        public string Doing => (Zdo != null) ? Zdo.GetString("vc_doing", "") : "";
        public string Status
        {
            get { return Record.Status; }
            // Ignored on non-owners and when the value is unchanged, so History only records real
            // transitions.
            set
            {
                if (!IsOwner || _record == null || _record.Status == value)
                    return;

                _record.Status = value;
                History.Add(value, Time.time);
                if (_statusSaves.SaveNow(Time.time))
                {
                    Save();     
                }
            }
        }
        /// <summary>
        /// Writes a status change that the throttle held back earlier. It needs to be called
        /// periodically for such changes to reach the ZDO.
        /// </summary>
        internal void SaveStatusIfDue()
        {
            if (_statusSaves.Due(Time.time))
            {
                Save();
            }
        }

        /// <summary>
        /// Copies the map so later changes by the caller don't affect the outfit. Null means no
        /// armour. The new prefabs join _armourWorn before the outfit is re-applied.
        /// </summary>
        internal void SetArmour(Dictionary<string, string> armour)
        {
            _armour = armour != null
                ? new Dictionary<string, string>(armour)
                : new Dictionary<string, string>();

            _armourWorn.UnionWith(_armour.Values);
            ApplyClothes();
        }

        /// <summary>
        /// With no armour this is just the job's wardrobe. Otherwise each wardrobe item is keyed by
        /// its item-type slot and merged with the armour map. It needs _record to be non-null.
        /// </summary>
        private string[] Outfit()
        {
            var items = Wardrobe.For(_record.Job);
            if (_armour.Count == 0)
            {
                return items;
            }

            return Wardrobe.Merge(
                items.Select(n => new KeyValuePair<string, string>(SlotOf(n), n)),
                _armour);
        }

        /// <summary>
        /// Uses the item type's name as the slot key. It returns an empty string when ObjectDB, the
        /// prefab or its ItemDrop is missing.
        /// </summary>
        private static string SlotOf(string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_itemType.ToString() : "";
        }

        /// <summary>
        /// True for any wardrobe item and any prefab ever given as armour, so other inventory items
        /// are never touched by outfit changes.
        /// </summary>
        private bool IsOutfit(string name)
        {
            return s_clothes.Contains(name) || _armourWorn.Contains(name);
        }

        /// <summary>
        /// Works in two passes. The first strips outfit items the current outfit no longer wants,
        /// unequipping each before removal. The second makes sure every wanted item is present and
        /// equipped. It runs only on the owner.
        /// </summary>
        public void ApplyClothes()
        {
            if (!IsOwner || Body == null || ObjectDB.instance == null || _record == null)
            {
                return;
            }

            var inv = Body.GetInventory();
            if (inv == null)
            {
                return;
            }

            var wanted = Outfit();
            // Iterates over a copy because items are removed inside the loop.
            foreach (var item in inv.GetAllItems().ToList())
            {
                var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (IsOutfit(prefab) && !wanted.Contains(prefab))
                {
                    if (Body.IsItemEquiped(item))
                    {
                        Body.UnequipItem(item, triggerEquipEffects: false);
                    }

                    inv.RemoveItem(item);
                }
            }

            // Adds one copy of any wanted item that is missing. Names with no prefab in ObjectDB
            // are skipped.
            foreach (var name in wanted)
            {
                var item = inv.GetAllItems().FirstOrDefault(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == name);
                if (item == null)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab == null)
                    {
                        continue;
                    }

                    inv.AddItem(prefab, 1);
                    // The added item is found again by its drop-prefab name so that it can be
                    // equipped.
                    item = inv.GetAllItems().FirstOrDefault(i =>
                        i.m_dropPrefab != null && i.m_dropPrefab.name == name);
                }

                if (item != null && !Body.IsItemEquiped(item))
                {
                    Body.EquipItem(item, triggerEquipEffects: false);
                }
            }
        }

        /// <summary>
        /// Performs the same checks as ApplyClothes without changing anything. It returns true when
        /// it cannot inspect the body, so callers don't try to redress in that case.
        /// </summary>
        internal bool DressedRight()
        {
            var inv = Body != null ? Body.GetInventory() : null;
            if (inv == null || _record == null || ObjectDB.instance == null)
            {
                return true;
            }

            var wanted = Outfit();
            foreach (var item in inv.GetAllItems())
            {
                var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (!IsOutfit(prefab))
                {
                    continue;
                }

                // Any outfit item that is unwanted or not equipped fails the check.
                if (!wanted.Contains(prefab) || !Body.IsItemEquiped(item))
                {
                    return false;
                }
            }

            foreach (var name in wanted)
            {
                // Wanted names without a prefab are skipped here too, matching ApplyClothes, which
                // can never add them.
                if (ObjectDB.instance.GetItemPrefab(name) == null)
                {
                    continue;
                }

                if (!inv.GetAllItems().Any(i =>
                        i.m_dropPrefab != null && i.m_dropPrefab.name == name))
                {
                    return false;
                }
            }

            return true;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
            Body = GetComponent<Humanoid>();

            if (Zdo == null)
            {
                return;
            }
            
            LoadRecord();
            s_all.Add(this);
            _nview.Register<ZPackage>(RpcEmploy, RPC_Employ);
            _nview.Register<string>(RpcUnemploy, RPC_Unemploy);
            _nview.Register<string, Vector3>(RpcJoinColony, RPC_JoinColony);
            _nview.Register<ZPackage>(RpcHome, RPC_Home);
            _nview.Register(RpcRecall, RPC_Recall);
            _nview.Register(RpcGuardKill, RPC_GuardKill);
            _nview.Register(RpcRecallToHut, RPC_RecallToHut);
            _nview.Register<string>(RpcRecallResult, RPC_RecallResult);
            // Death raises a colony event, and damage goes to OnDamaged, which records the hit
            // times.
            Body.m_onDeath += () => ColonyEvents.RaiseCitizenDied(this);
            Body.m_onDamaged += OnDamaged;
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        /// <summary>
        /// Any damage sets LastDamageTime. Players, other citizens and hits with no attacker stop
        /// there, and only monster hits update the fields below.
        /// </summary>
        private void OnDamaged(float damage, Character attacker)
        {
            LastDamageTime = Time.time;
            if (attacker == null || attacker.IsPlayer() || attacker.GetComponent<Citizen>() != null)
            {
                return;
            }

            LastMonsterHitTime = Time.time;
            LastMonsterHitDistance = Vector3.Distance(transform.position, attacker.transform.position);
            LastMonsterHitFrom = attacker.transform.position;

            var day = Today();
            // The hit day is stored at most once per in-game day and only on the owner, so
            // repeated blows don't trigger repeated saves.
            if (PrepareOwnerChange() && _record.HitDay != day)
            {
                _record.HitDay = day;
                Save();   
            }
        }

        /// <summary>
        /// Runs after Awake has loaded the record. The looks are applied on every peer, but
        /// ApplyClothes returns early on non-owners.
        /// </summary>
        private void Start()
        {
            ApplyAppearance();
            ApplyClothes();
        }
        
        /// <summary>
        /// Decodes the stored record, or the older keys when the string is empty. On the owner it
        /// then normalises the record: it gives it an id, makes the body and beard match the name,
        /// and fills in identity fields. It writes back only when the encoding actually changed.
        /// </summary>
        public void LoadRecord()
        {
            var zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            var text = zdo.GetString(RecordKey, "");
            var @record = string.IsNullOrEmpty(text)
                ? FromV1Keys(zdo)
                : CitizenRecord.Decode(text);

            // Only the owner assigns an id. A non-owner would keep the empty id in memory.
            if (string.IsNullOrEmpty(@record.Id) && IsOwner)
            {
                @record.Id = Guid.NewGuid().ToString("N");
            }

            var body = NorseNames.BodyFor(@record.Name, @record.Model);
            if (IsOwner && body != @record.Model)
            {
                @record.Model = body;
                Log.Info(@record.Name + "'s body now matches the name");
            }

            var beard = NorseNames.BeardFor(@record.Model, @record.Beard);
            if (IsOwner && beard != @record.Beard)
            {
                @record.Beard = beard;
                Log.Info(@record.Name + "'s beard removed (women have none)");
            }

            if (IsOwner)
            {
                FillInIdentity(@record);
            }

            _record = @record;
            // A record loaded on a non-owner counts as stale. If ownership later moves here,
            // PrepareOwnerChange reloads it before any change.
            _recordIsFresh = IsOwner;
            _statusSaves.Forget();
            // InHand is cleared because Save folds InHand into the Carry string. After a reload
            // everything held earlier is back in Carry.
            Carry = CarryLoad.Deserialize(@record.Carry);
            InHand.Clear();

            if (IsOwner && @record.Encode() != text)
            {
                zdo.Set(RecordKey, @record.Encode());
                // An empty original text means the record came from the older keys, so this logs
                // only conversions of named settlers.
                if (string.IsNullOrEmpty(text) && @record.Name.Length > 0)
                {
                    Log.Info("Converted v1 settler " + @record.Name + " to a citizen record");
                }
            }
        }

        /// <summary>
        /// Needs both an Id and a Name. It fills only the fields that are empty, or Arrived when it
        /// is -1. Calling, Trait and Origin are computed from the Id rather than from a random
        /// source.
        /// </summary>
        private static void FillInIdentity(CitizenRecord rec)
        {
            if (string.IsNullOrEmpty(rec.Id) || string.IsNullOrEmpty(rec.Name))
            {
                return;
            }

            // Returns before logging when nothing is missing, so normal loads stay quiet.
            if (rec.Calling.Length > 0 && rec.Trait.Length > 0
                    && rec.Origin.Length > 0 && rec.Arrived != -1)
            {
                return;
            }

            if (rec.Calling.Length == 0)
            {
                rec.Calling = Callings.FromId(rec.Id, JobDefinitions.Ids);
            }

            if (rec.Trait.Length == 0)
            {
                rec.Trait = Traits.Name(Traits.FromId(rec.Id));
            }

            if (rec.Origin.Length == 0)
            {
                rec.Origin = Origins.FromId(rec.Id);
            }

            if (rec.Arrived == -1)
            {
                rec.Arrived = Today();
            }

            Log.Info(rec.Name + " is " + rec.Trait + ", good at " + rec.Calling + ", " + rec.Origin);
        }

        /// <summary>
        /// Owner-only. It merges the held items into the carried load before encoding, so items in
        /// hand are stored as carried. It also tells the status throttle that a save just happened.
        /// </summary>
        public void Save()
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.Carry = CarryLoad.Together(Carry, InHand).Serialize();
            Zdo.Set(RecordKey, _record.Encode());
            _statusSaves.Saved(Time.time);
        }

        public void SaveCarry()
        {
            Save();
        }

        /// <summary>
        /// Parses the stored trait name. When parsing fails it falls back to the trait computed
        /// from the Id.
        /// </summary>
        public Trait TraitKind => Traits.Parse(Record.Trait, Traits.FromId(Id));
        
        /// <summary>
        /// Builds a fresh record from one random draw for sex. For example, rng.Next(2) returning 0
        /// gives Model 0, a non-male name, and a random "Beard" customization, while 1 gives Model
        /// 1 and "BeardNone". Names already used in the same colony are excluded.
        /// </summary>
        public void InitNew(string colonyId, Vector3 colonyPos, System.Random rng, string calling = null)
        {
            int sex = rng.Next(2);
            var taken = new HashSet<string>(s_all
                .Where(c => c != null && c != this && c.ColonyId == colonyId)
                .Select(c => c.CitizenName));
            _record = new CitizenRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = NorseNames.PickUnused(rng, male: sex == 1, taken),
                Model = sex,
                Hair = PickCustomization("Hair", rng),
                Beard = sex == 0 ? PickCustomization("Beard", rng) : "BeardNone",
                Skin = SkinTones[rng.Next(SkinTones.Length)],
                HairColor = HairColors[rng.Next(HairColors.Length)],
                ColonyId = colonyId,
                ColonyPos = ToFloats(colonyPos)
            };
            // A non-null calling argument overrides the random pick.
            _record.Calling = calling ?? Callings.Pick(rng, JobDefinitions.Ids);
            _record.Trait = Traits.Name(Traits.FromId(_record.Id));
            _record.Origin = Origins.Pick(rng);
            _record.Arrived = Today();
            // A new citizen starts jobless today, which NoteJobless would otherwise have to set.
            _record.JoblessSince = Today();

            Carry = new CarryLoad();
            InHand.Clear();
            // Save and ApplyClothes do nothing unless this peer owns the object. The spawn event
            // is raised either way.
            Save();
            ApplyAppearance();
            ApplyClothes();
            ColonyEvents.RaiseCitizenSpawned(this);
        }

        /// <summary>
        /// Saves only when the flag actually changes.
        /// </summary>
        public void MarkArriving(bool arriving)
        {
            if (!IsOwner || _record == null || _record.Arriving == arriving)
            {
                return;
            }

            _record.Arriving = arriving;
            Save();
        }

        /// <summary>
        /// Returns day 0 when the environment or network manager is not available.
        /// </summary>
        private static int Today()
        {
            return EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                : 0;
        }

        internal void SetCallingForTest(string calling)
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.Calling = calling;
            Save();
        }

        /// <summary>
        /// Writes a record with blank identity fields straight to the ZDO and then reloads it, so
        /// LoadRecord and FillInIdentity have to refill those fields.
        /// </summary>
        internal void ForgetIdentityForTest()
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.Calling = _record.Trait = _record.Origin = "";
            _record.Arrived = -1;
            Zdo.Set(RecordKey, _record.Encode());
            LoadRecord();
        }

        /// <summary>
        /// Removes only wardrobe items. Armour-only prefabs stay in the inventory.
        /// </summary>
        internal void UndressForTest()
        {
            var inv = Body != null ? Body.GetInventory() : null;
            if (!IsOwner || inv == null)
            {
                return;
            }

            foreach (var item in inv.GetAllItems().ToList())
            {
                if (item.m_dropPrefab != null && s_clothes.Contains(item.m_dropPrefab.name))
                {
                    if (Body.IsItemEquiped(item))
                    {
                        Body.UnequipItem(item, triggerEquipEffects: false);
                    }

                    inv.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// The result is lazy and is evaluated only when enumerated. Equipped items without a drop
        /// prefab are left out.
        /// </summary>
        internal IEnumerable<string> WornItems()
        {
            return Body != null && Body.GetInventory() != null
                ? Body.GetInventory().GetEquippedItems()
                    .Where(i => i.m_dropPrefab != null)
                    .Select(i => i.m_dropPrefab.name)
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Reuses a kept record under a new colony. It clears the status, the carry and the
        /// hall-lost time, and resets the held loads to empty.
        /// </summary>
        public void InitRestored(CitizenRecord kept, string colonyId, Vector3 colonyPos)
        {
            _record = kept;
            _record.ColonyId = colonyId;
            _record.ColonyPos = ToFloats(colonyPos);
            FillInIdentity(_record);
            _record.Status = "";
            _record.Carry = "";
            _record.HallLostAt = -1;
            Carry = new CarryLoad();
            InHand.Clear();
            Save();
            ApplyAppearance();
            ColonyEvents.RaiseCitizenSpawned(this);
        }

        /// <summary>
        /// Collects every ZDO the iterative call returns, looping until it reports that it has
        /// finished. A cheap substring check comes before each full decode, and the
        /// null-conditional covers a decode that returns null.
        /// </summary>
        public static bool BodyKnown(string citizenId)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(citizenId))
            {
                return false;
            }

            var zdos = new List<ZDO>();
            var offset = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(RecordKey, zdos, ref offset))
            {
            }

            foreach (var zdo in zdos)
            {
                var text = zdo.GetString(RecordKey, "");
                if (text.Length > 0 && text.Contains(citizenId) &&
                    CitizenRecord.Decode(text)?.Id == citizenId)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// The write order here (colony id, workplace id, position, job id) must match the read
        /// order in RPC_Employ. A null job is sent as an empty string.
        /// </summary>
        public void RequestEmploy(ColonyBuilding workplace, string jobId)
        {
            var pkg = new ZPackage();
            pkg.Write(workplace.ColonyId);
            pkg.Write(workplace.Id);
            pkg.Write(workplace.transform.position);
            pkg.Write(jobId ?? "");
            Send(RpcEmploy, pkg);
        }

        public void RequestUnemploy(string workplaceId)
        {
            Send(RpcUnemploy, workplaceId);
        }

        /// <summary>
        /// An empty bed id asks the owner to clear the home. See RPC_Home.
        /// </summary>
        public void RequestHome(string colonyId, string bedId, Vector3 bedPos)
        {
            var pkg = new ZPackage();
            pkg.Write(colonyId ?? "");
            pkg.Write(bedId ?? "");
            pkg.Write(bedPos);
            Send(RpcHome, pkg);
        }

        /// <summary>
        /// Hunger slows work only when settlers eat in this colony. A calling that matches the
        /// current job, the trait and the mood level also feed into the factor.
        /// </summary>
        public float WorkSpeed
        {
            get
            {
                var rec = Record;
                return WorkPace.Factor(
                    rec.Hungry && Creative.SettlersEat(rec.ColonyId), ColonyConfig.HungryWorkSpeed.Value,
                    Callings.Matches(rec.Calling, rec.Job), ColonyConfig.CallingBonus.Value,
                    TraitKind, MoodLevels.WorkFactor(MoodLevel));
            }
        }

        /// <summary>
        /// When mood is switched off in the config, every citizen counts as Content.
        /// </summary>
        public MoodLevel MoodLevel => ColonyConfig.Mood.Value ? MoodLevels.Of(Record.Mood) : MoodLevel.Content;
        
        public string LastMeal => MealMemory.Last(Record.LastMeals);

        /// <summary>
        /// A null reason is stored as an empty string, and an unchanged mood and reason skip the
        /// save.
        /// </summary>
        public void SetMood(int mood, string why)
        {
            if (!IsOwner || _record == null || (_record.Mood == mood && _record.WhyMood == (why ?? "")))
            {
                return;
            }

            _record.Mood = mood;
            _record.WhyMood = why ?? "";
            Save();
        }

        /// <summary>
        /// Within one day, once company is true it stays true. For example, on day 5 a call with
        /// false stores (5, false), a call with true stores (5, true), and a later call with false
        /// returns early. The first call on a new day stores its own value.
        /// </summary>
        public void MarkEvening(int day, bool company)
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            if (_record.EveningDay == day && (_record.EveningCompany || !company))
            {
                return;
            }

            _record.EveningCompany = company || (_record.EveningDay == day && _record.EveningCompany);
            _record.EveningDay = day;
            Save();
        }

        /// <summary>
        /// Records the first day without work only while the citizen is unemployed and JoblessSince
        /// is still -1. Hiring resets it to -1 in RPC_Employ.
        /// </summary>
        public void NoteJobless(int day)
        {
            if (!IsOwner || _record == null || _record.IsEmployed || _record.JoblessSince != -1)
            {
                return;
            }

            _record.JoblessSince = day;
            Save();
        }
        
        public void MarkMeal(int day, bool hungry, string item = null)
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.LastMealDay = day;
            _record.Hungry = hungry;
            // The meal item is remembered only when the citizen ended up fed.
            if (!hungry)
            {
                MealMemory.Add(_record.LastMeals, item);
            }

            Save();
        }
        
        internal void ForgetMealsForTest()
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.LastMeals.Clear();
            Save();
        }

        internal void MakeHungryForTest()
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.LastMealDay = Today();
            _record.Hungry = true;
            _record.LastMeals.Clear();
            Save();
        }

        internal void SetMoodForTest(int mood, string why = "")
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.Mood = mood;
            _record.WhyMood = why ?? "";
            Save();
        }

        internal void MissMealForTest()
        {
            if (!IsOwner || _record == null || EnvMan.instance == null || ZNet.instance == null)
            {
                return;
            }

            // Sets the last meal to yesterday, clamped at day 0.
            _record.LastMealDay = Math.Max(0, EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) - 1);
            Save();
        }
        
        public void LeaveHome()
        {
            if (!IsOwner || _record == null || !_record.HasHome)
            {
                return;
            }

            Log.Info(_record.Name + "'s home is gone.");
            _record.ClearHome();
            Save();
        }
        
        public void RequestRecall()
        {
            Send(RpcRecall);
        }

        public void RequestRecallToHut()
        {
            Send(RpcRecallToHut);
        }

        internal void RecallAsForTest(long sender)
        {
            RPC_Recall(sender);
        }
        
        /// <summary>
        /// Runs on the owner. Every path picks a localization token, and the token is sent back to
        /// the requesting peer only. A non-owner answers with the "try again" token.
        /// </summary>
        private void RPC_RecallToHut(long sender)
        {
            string token;
            if (!PrepareOwnerChange())
            {
                token = "$vc_recall_try_again";
            }
            else
            {
                var workplace = ColonyBuilding.FindById(_record.Workplace);
                var ai = GetComponent<CitizenAI>();

                if (workplace == null || ai == null)
                {
                    token = "$vc_recall_no_hut";
                }
                else if (!ColonyPermissions.SenderMayManage(workplace, sender))
                {
                    token = "$vc_not_your_colony";
                }
                else if (!ai.RecallToHut())
                {
                    token = "$vc_recall_no_spot_hut";
                }
                else
                {
                    token = ai.IndoorsNow ? "$vc_recalled_hut_goes_in" : "$vc_recalled_to_hut";
                }
            }

            // These success tokens must match the ones chosen above, or successful recalls would
            // be logged as failures.
            if (token != "$vc_recalled_to_hut" && token != "$vc_recalled_hut_goes_in")
            {
                Log.Info(CitizenName + " wasn't called back to their hut (" + token + ").");
            }

            _nview.InvokeRPC(sender, RpcRecallResult, token);
        }
        
        /// <summary>
        /// Same flow as RPC_RecallToHut, but it targets the colony's town hall instead of the
        /// workplace.
        /// </summary>
        private void RPC_Recall(long sender)
        {
            string token;
            if (!PrepareOwnerChange())
            {
                token = "$vc_recall_try_again";
            }
            else
            {
                var hall = ColonyBuilding.FindTownHall(_record.ColonyId);
                var ai = GetComponent<CitizenAI>();

                if (hall == null || ai == null)
                {
                    token = "$vc_recall_no_hall";
                }
                else if (!ColonyPermissions.SenderMayManage(hall, sender))
                {
                    token = "$vc_not_your_colony";
                }
                else if (!ai.Recall())
                {
                    token = "$vc_recall_no_spot";
                }
                else
                {
                    token = ai.IndoorsNow ? "$vc_recalled_goes_in" : "$vc_recalled";
                }
            }

            if (token != "$vc_recalled" && token != "$vc_recalled_goes_in")
            {
                Log.Info(CitizenName + " wasn't called back (" + token + ").");
            }

            _nview.InvokeRPC(sender, RpcRecallResult, token);
        }
        
        /// <summary>
        /// Runs on the peer that asked for the recall. The message goes to whichever colony window
        /// is open, or to the centre of the screen.
        /// </summary>
        private void RPC_RecallResult(long sender, string token)
        {
            var text = SafeText.Format(Localization.instance.Localize(token), CitizenName);
            if (TownHall.IsOpen)
            {
                TownHall.ShowMessage(text);
            }
            else if (Hut.IsOpen)
            {
                Hut.ShowMessage(text);
            }
            else if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }
        
        public void RequestJoinColony(string colonyId, Vector3 hallPos)
        {
            Send(RpcJoinColony, colonyId, hallPos);
        }
        
        /// <summary>
        /// Sends to the object's owner. If nobody owns it yet, this peer claims it first.
        /// </summary>
        private void Send(string rpc, params object[] args)
        {
            if (Zdo == null)
            {
                return;
            }

            if (!Zdo.HasOwner()) // without an owner the RPC would go nowhere
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(rpc, args);
        }

        /// <summary>
        /// Reads the whole package first, in the order RequestEmploy wrote it. ColonyRules decides
        /// whether hiring is allowed at all.
        /// </summary>
        private void RPC_Employ(long sender, ZPackage pkg)
        {
            var colonyId = pkg.ReadString();
            var workplaceId = pkg.ReadString();
            var pos = pkg.ReadVector3();
            var jobId = pkg.ReadString();
            if (!PrepareOwnerChange())
            {
                return;
            }

            if (!ColonyRules.CanEmploy(_record, colonyId))
            {
                Log.Info(_record.Name + " wasn't hired by " + workplaceId + ": already working or in another colony.");
                return;
            }

            _record.Workplace = workplaceId;
            _record.WorkplacePos = ToFloats(pos);
            _record.Job = jobId;
            // Hiring ends the arriving state and the jobless count.
            _record.Arriving = false;
            _record.JoblessSince = -1;
            Save();
            // The new job can change the wardrobe, so the outfit is re-applied after the save.
            ApplyClothes();
            ColonyEvents.RaiseCitizenHired(this);
            HuginTips.ShowNear(transform.position, "vc_tip_worker");
            var hut = Saga.HutWord(ColonyBuilding.FindById(workplaceId));
            if (hut.Length > 0)
            {
                Saga.Record(colonyId, "hired", _record.Name, hut);
            }
        }

        private void RPC_Unemploy(long sender, string workplaceId)
        {
            if (PrepareOwnerChange() && ColonyRules.CanUnemploy(_record, workplaceId))
            {
                Unemploy();
            }
        }

        private void RPC_Home(long sender, ZPackage pkg)
        {
            var colonyId = pkg.ReadString();
            var bedId = pkg.ReadString();
            var pos = pkg.ReadVector3();
            if (!PrepareOwnerChange())
            {
                return;
            }

            // This counts as unclaiming when the bed id is empty or the position is within 0.3
            // units on the ground plane of the current home. For example, with no home, an empty
            // id matches Home and is ignored. The same bed at the same spot is a no-op. The same
            // bed moved by 1 unit gets its position updated.
            var unclaiming = bedId.Length == 0
                || (_record.HomePos != null && Utils.DistanceXZ(ToVector3(_record.HomePos), pos) < 0.3f);
            // Requests for a different colony are ignored too.
            if (_record.ColonyId != colonyId || (_record.Home == bedId && unclaiming))
            {
                return;
            }

            if (bedId.Length == 0)
            {
                _record.ClearHome();
            }
            else
            {
                _record.Home = bedId;
                _record.HomePos = ToFloats(pos);
            }

            Save();
            Log.Info(bedId.Length == 0
                ? _record.Name + " has no home now."
                : _record.Name + "'s home is bed " + bedId + ".");
        }

        /// <summary>
        /// The owner counts the kill directly. Any other peer forwards it to the owner by RPC.
        /// </summary>
        internal void CountKill()
        {
            if (IsOwner)
            {
                AddKill();
                return;
            }

            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcGuardKill);
            }
        }

        private void RPC_GuardKill(long sender)
        {
            if (PrepareOwnerChange())
            {
                AddKill();
            }
        }

        private void AddKill()
        {
            if (_record == null)
            {
                return;
            }

            _record.Kills++;
            Save();
            Log.Info($"{_record.Name} has killed {_record.Kills} monsters");
        }

        /// <summary>
        /// The gate for every owner-side RPC handler. If the cache is stale it reloads first, so
        /// changes build on what is stored in the ZDO and not on a copy loaded before this peer
        /// owned the object.
        /// </summary>
        private bool PrepareOwnerChange()
        {
            if (!IsOwner)
            {
                return false;
            }

            if (!_recordIsFresh)
            {
                LoadRecord();
            }

            return _record != null;
        }

        /// <summary>
        /// Saves after every hit even when no level grew. Only growth is logged.
        /// </summary>
        public void Practise(WorkSkill skill)
        {
            if (!IsOwner || _record == null || skill == WorkSkill.None)
            {
                return;
            }

            var grew = _record.Practise(skill, SettlerSkill.PracticePerHit(ColonyConfig.LearningRate.Value));
            Save();
            if (grew)
            {
                Log.Info($"{_record.Name}'s {skill} is now {_record.Level(skill):0}");
            }
        }

        /// <summary>
        /// Scales the general work speed by the speed factor for this skill's level.
        /// </summary>
        public float SkillSpeed(WorkSkill skill)
        {
            return WorkSpeed * SettlerSkill.SpeedFactor(Record.Level(skill));
        }

        public void Unemploy()
        {
            if (!IsOwner || _record == null || !_record.IsEmployed)
            {
                return;
            }

            // The hut word is looked up before ClearWorkplace, because the workplace id is gone
            // afterwards.
            var hut = Saga.HutWord(ColonyBuilding.FindById(_record.Workplace));
            _record.ClearWorkplace();
            _record.JoblessSince = Today();
            Save();
            ApplyClothes();
            ColonyEvents.RaiseCitizenFired(this);
            if (hut.Length > 0)
            {
                Saga.Record(_record.ColonyId, "left", _record.Name, hut);
            }
        }

        public void LeaveColony()
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            _record.ClearColony();
            Save();
        }

        public void MarkHallLost(double at)
        {
            // Times within 0.5 of the stored value count as unchanged, which avoids a save for
            // each nearly identical report.
            if (!IsOwner || _record == null || Math.Abs(_record.HallLostAt - at) < 0.5)
            {
                return;
            }

            _record.HallLostAt = at;
            Save();
        }

        /// <summary>
        /// Also resets the status throttle, matching what LoadRecord does.
        /// </summary>
        public void MarkStale()
        {
            _recordIsFresh = false;
            _statusSaves.Forget();
        }

        public void RememberColonyPos(Vector3 pos)
        {
            if (!IsOwner || _record == null)
            {
                return;
            }

            var floats = ToFloats(pos);
            // Compares the exact float values. Any change, however small, is saved.
            if (_record.ColonyPos != null && _record.ColonyPos.SequenceEqual(floats))
            {
                return;
            }

            _record.ColonyPos = floats;
            Save();
        }

        private void RPC_JoinColony(long sender, string colonyId, Vector3 hallPos)
        {
            if (!PrepareOwnerChange())
            {
                return;
            }

            if (!ColonyRules.CanJoinColony(_record, colonyId))
            {
                return;
            }

            _record.ColonyId = colonyId;
            _record.ColonyPos = ToFloats(hallPos);
            // Joining a colony drops the current workplace, and ColonyRules decides first whether
            // joining is allowed.
            _record.ClearWorkplace();
            Save();
            Log.Info(_record.Name + " joined colony " + colonyId);
        }
        
        public static float[] ToFloats(Vector3 v)
        {
            return new[] { v.x, v.y, v.z };
        }

        /// <summary>
        /// Returns Vector3.zero for null input or any length other than 3.
        /// </summary>
        public static Vector3 ToVector3(float[] values)
        {
            return values != null && values.Length == 3
                ? new Vector3(values[0], values[1], values[2])
                : Vector3.zero;
        }
        
        /// <summary>
        /// Returns a new object on every call and applies none of LoadRecord's normalising.
        /// </summary>
        private CitizenRecord ReadRecord()
        {
            var zdo = Zdo;
            if (zdo == null)
            {
                return new CitizenRecord();
            }

            var text = zdo.GetString(RecordKey, "");
            return string.IsNullOrEmpty(text)
                ? FromV1Keys(zdo)
                : CitizenRecord.Decode(text);
        }

        /// <summary>
        /// Missing colour keys default to Vector3.one.
        /// </summary>
        private static CitizenRecord FromV1Keys(ZDO zdo)
        {
            return CitizenRecord.FromV1(
                zdo.GetString(V1Colony, ""),
                zdo.GetString(V1Name, ""),
                zdo.GetInt(V1Model, 0),
                zdo.GetString(V1Hair, ""),
                zdo.GetString(V1Beard, ""),
                ToFloats(zdo.GetVec3(V1Skin, Vector3.one)),
                ToFloats(zdo.GetVec3(V1HairColor, Vector3.one)),
                zdo.GetString(V1Carry, ""),
                zdo.GetString(V1Status, ""));
        }
        
        /// <summary>
        /// Every peer sets its local visuals. Only the owner also writes the model index and the
        /// colours to the standard ZDO fields. The beard is recomputed from the model on each call.
        /// </summary>
        public void ApplyAppearance()
        {
            if (Zdo == null || _vis == null)
            {
                return;
            }

            var rec = Record;
            _vis.SetModel(rec.Model);
            _vis.SetHairItem(Hash(rec.Hair));
            _vis.SetBeardItem(Hash(NorseNames.BeardFor(rec.Model, rec.Beard)));
            _vis.SetSkinColor(ToVector3(rec.Skin));
            _vis.SetHairColor(ToVector3(rec.HairColor));
            if (!IsOwner)
            {
                return;
            }

            Zdo.Set(ZDOVars.s_modelIndex, rec.Model);
            Zdo.Set(ZDOVars.s_skinColor, ToVector3(rec.Skin));
            Zdo.Set(ZDOVars.s_hairColor, ToVector3(rec.HairColor));
        }

        /// <summary>
        /// A diagnostic string that compares the record's model with the saved model index and the
        /// mesh actually in use.
        /// </summary>
        public string DescribeBody()
        {
            if (Zdo == null || _vis == null)
            {
                return "body unknown";
            }

            var mesh = _vis.m_bodyModel;
            return "body " + Record.Model + " (saved " + Zdo.GetInt(ZDOVars.s_modelIndex, 0)
                + ", player-style " + _vis.m_isPlayer + ", "
                + "mesh " + (mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.name : "none") + ")";
        }

        private static int Hash(string prefabName)
        {
            return string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();// GetStableHashCode, not String.GetHashCode
        }

        /// <summary>
        /// Lists the customization items whose names match the prefix and drops the "None"
        /// variants. It returns an empty string when nothing is left, and it needs
        /// ObjectDB.instance to be set.
        /// </summary>
        private static string PickCustomization(string prefix, System.Random rng)
        {
            var choices = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix)
                .Select(item => Utils.GetPrefabName(item.gameObject))
                .Where(name => !name.EndsWith("None"))
                .ToList();
            return choices.Count > 0 ? choices[rng.Next(choices.Count)] : "";
        }
    }
}
