/*
 * Keeps each settler's whole identity and state as one encoded CitizenRecord string in the
 * settler's ZDO, so every client can read it and it survives reloads. The owning client holds a
 * live copy in _record and is the only one that writes it back through Save. Other clients decode
 * the ZDO each time they read Record. Requests from other peers arrive as RPCs registered in
 * Awake. Each handler first calls PrepareOwnerChange, which reloads a stale copy, then changes the
 * record and ends with Save. Appearance and clothes are derived from the record: ApplyAppearance
 * sets the visible body, and ApplyClothes makes the inventory match WornNow and mirrors the
 * equipped slots into the game's own ZDO keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Citizens
{
    // A settler: a Humanoid body. Everything that is theirs - name, job, home,
    // status... - lives in the ZDO, synced to every client, and is read back from
    // there after a reload or a reconnect.
    public class Citizen : MonoBehaviour
    {
        /// <summary>
        /// LoadRecord and ReadRecord fall back to the old v1 keys only when this string is empty;
        /// BodyKnown also searches for records under this name.
        /// </summary>
        private const string RecordKey = "vc_citizen";        // the whole CitizenRecord, as one string
        // RPCs on the citizen's own prefab (routed to its owner, who runs the logic):
        private const string RpcEmploy = "vc_Employ";         // colony id + workplace id, ZPackage
        /// <summary>
        /// The handler acts only when ColonyRules.CanUnemploy accepts this workplace id for the
        /// record.
        /// </summary>
        private const string RpcUnemploy = "vc_Unemploy";     // workplace id
        /// <summary>
        /// Sent as two typed arguments rather than a package; a non-finite hall position is
        /// dropped.
        /// </summary>
        private const string RpcJoinColony = "vc_JoinColony"; // colony id + hall position
        /// <summary>
        /// An empty bed id means "no home": RPC_Home clears the home instead of setting one.
        /// </summary>
        private const string RpcHome = "vc_Home";             // colony id + bed id + bed position, ZPackage
        /// <summary>
        /// Handled by RPC_Recall, which always answers the sender with a localization token through
        /// RpcRecallResult.
        /// </summary>
        private const string RpcRecall = "vc_Recall";         // back to the hall
        /// <summary>
        /// Carries a localization token; the receiving client formats it with the settler's name
        /// and shows it.
        /// </summary>
        private const string RpcRecallResult = "vc_RecallResult"; // why the recall did or didn't happen
        private const string RpcRecallToHut = "vc_RecallToHut"; // back to their own hut
        /// <summary>
        /// The owner acts only when the settler is currently downed, and answers through
        /// RpcRecallResult either way it decides.
        /// </summary>
        private const string RpcHelpUp = "vc_HelpUp";         // bring a downed settler up
        /// <summary>
        /// Internal so other classes can send it; the payload starts with a verb code and the old
        /// colony id, and RPC_LeftBehind reads the rest by verb.
        /// </summary>
        internal const string RpcLeftBehind = "vc_LeftBehind";
        internal const string RpcLeave = "vc_Leave";           // to the settler's owner: the host is waiting for them
        /// <summary>
        /// After the verb and colony id, LostAt is followed by a double time, MoveTo by an edge
        /// Vector3, and SetOut by colony id, camp position, arrival time and host id.
        /// </summary>
        internal const int LeftBehindLostAt = 0; // RPC_LeftBehind verb codes
        internal const int LeftBehindSetOut = 1;
        internal const int LeftBehindMoveTo = 2;
        // The old string keys, for reading saves made before v2:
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
        /// A non-owner that saw this settler kill something forwards the creature name and id to
        /// the owner through this RPC.
        /// </summary>
        private const string RpcSettlerSlew = "vc_SettlerSlew";
        /// <summary>
        /// AddKill compares the slain creature's name with this to flag a troll kill for the byname
        /// count.
        /// </summary>
        private const string TrollPrefab = "Troll";

        /// <summary>
        /// An instance is added in Awake only when its ZDO is valid and is removed in OnDestroy;
        /// InitNew reads it to avoid names already used in a colony.
        /// </summary>
        private static readonly List<Citizen> s_all = new List<Citizen>();
        public static IReadOnlyList<Citizen> All => s_all;

        /// <summary>
        /// InitNew picks one row at random. Each row of three floats becomes a Vector3 through
        /// ToVector3 and is passed to SetSkinColor.
        /// </summary>
        private static readonly float[][] SkinTones =
        {
            new[] { 1f, 1f, 1f },
            new[] { .9f, .78f, .68f },
            new[] { .72f, .56f, .45f },
            new[] { .5f, .37f, .28f }
        };
        /// <summary>
        /// Picked and used the same way as SkinTones, but passed to SetHairColor.
        /// </summary>
        private static readonly float[][] HairColors =
        {
            new[] { .95f, .8f, .5f },
            new[] { .55f, .32f, .16f },
            new[] { .18f, .12f, .08f },
            new[] { .65f, .25f, .1f },
            new[] { .6f, .6f, .6f }
        };

        /// <summary>
        /// Set in Awake from the same GameObject; null checks elsewhere cover a missing Humanoid.
        /// </summary>
        public Humanoid Body { get; private set; }
        /// <summary>
        /// Created in Awake before the ZDO check. RPC_Leave, Unemploy and LeaveColony call it to
        /// hand job gear back.
        /// </summary>
        internal SettlerGear Gear { get; private set; }
        /// <summary>
        /// Zdo turns a missing or invalid view into null, so most members test Zdo or IsOwner
        /// before touching it.
        /// </summary>
        ZNetView _nview;
        VisEquipment _vis;

        /// <summary>
        /// Prefab names from Wardrobe.AllItems. IsClothes treats items with these drop names as
        /// clothes even without a vc_outfit mark, so ApplyClothes strips them when they aren't
        /// wanted.
        /// </summary>
        static readonly HashSet<string> s_oldClothes = new HashSet<string>(Wardrobe.AllItems);
        /// <summary>
        /// Shared by all settlers, so each missing prefab is warned about only once per session.
        /// </summary>
        static readonly HashSet<string> s_missingLogged = new HashSet<string>();
        /// <summary>
        /// Paired by index with s_shownTypes: ShowWorn compares slot key i with the equipped item
        /// of type i, so both arrays must keep the same length and order.
        /// </summary>
        static readonly int[] s_shownSlots =
        {
            ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_shoulderItem
        };
        // What the ZDO remembers per slot: helmet, chest, legs, and the shoulder cloak.
        static readonly ItemDrop.ItemData.ItemType[] s_shownTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
        };

        /// <summary>
        /// The owner's working copy, set by LoadRecord, InitNew or InitRestored. Record hands it
        /// out only while this client owns the settler.
        /// </summary>
        VikingColonies.Core.CitizenRecord _record;
        // False once the ZDO may have moved past the record held here: the next owner
        // change reloads it first.
        bool _recordIsFresh;
        /// <summary>
        /// When set, WornNow returns exactly these pieces and NoteOutfitLevel does nothing.
        /// </summary>
        string[] _testOutfit;
        /// <summary>
        /// Static, so it switches every settler to the per-job Wardrobe list instead of
        /// Outfits.For.
        /// </summary>
        internal static bool OldClothesForTest; // put the old three-pieces-per-job outfit back on
        /// <summary>
        /// Null until the first NoteOutfitLevel call. It then holds "job level" while employed, or
        /// "" while jobless.
        /// </summary>
        string _dressedFor; // the job (and level) the settler last changed into - to log the change once
        /// <summary>
        /// Any positive value overrides the computed WorkSpeed.
        /// </summary>
        internal float WorkSpeedForTest;

        /// <summary>
        /// Save stores Carry and InHand together in one string. After LoadRecord, everything
        /// carried is therefore in Carry and InHand starts empty.
        /// </summary>
        public CarryLoad Carry { get; private set; } = new CarryLoad();
        public CarryLoad InHand { get; } = new CarryLoad();
        /// <summary>
        /// Time.time seconds. It starts at negative infinity, and OnDamaged moves it only for
        /// attackers that are neither players nor settlers.
        /// </summary>
        public double LastMonsterHitTime { get; private set; } = double.NegativeInfinity;
        /// <summary>
        /// Stays infinite until the first monster hit; the test overloads leave it unchanged.
        /// </summary>
        public float LastMonsterHitDistance { get; private set; } = float.PositiveInfinity;
        public Vector3 LastMonsterHitFrom { get; private set; }
        /// <summary>
        /// Unlike the monster fields, this moves on any damage, including hits from players or
        /// settlers.
        /// </summary>
        public double LastDamageTime { get; private set; } = double.NegativeInfinity;

        /// <summary>
        /// SetArmour replaces both dictionaries with copies. _armourQuality is looked up by the
        /// armour prefab names WhatsWorn.Decide returns.
        /// </summary>
        Dictionary<string, string> _armour = new Dictionary<string, string>();
        Dictionary<string, int> _armourQuality = new Dictionary<string, int>();
        /// <summary>
        /// AddKill goes on only when Remember returns true for the creature id.
        /// </summary>
        readonly SlainMemory _slain = new SlainMemory();

        /// <summary>
        /// Uses the settler's own position as where the hit came from.
        /// </summary>
        internal void NoteMonsterHitForTest() => NoteMonsterHitForTest(transform.position);

        /// <summary>
        /// Sets time and source only; LastMonsterHitDistance keeps its value.
        /// </summary>
        internal void NoteMonsterHitForTest(Vector3 from)
        {
            LastMonsterHitTime = Time.time;
            LastMonsterHitFrom = from;
        }

        /// <summary>
        /// Read again on each use, so it turns null as soon as the view goes invalid.
        /// </summary>
        ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>
        /// False whenever Zdo is null, so a guard on IsOwner also guards later Zdo use.
        /// </summary>
        public bool IsOwner => Zdo != null && _nview.IsOwner();

        // The owner's live record; everyone else reads the ZDO.
        public VikingColonies.Core.CitizenRecord Record => IsOwner && _record != null ? _record : ReadRecord();

        /// <summary>
        /// For a non-owner, each of these decodes the ZDO string again through Record.
        /// </summary>
        public string Id => Record.Id;
        public string ColonyId => Record.ColonyId;
        public string CitizenName => Record.Name;

        public string DisplayName
        {
            get
            {
                // Read once into r so name, job and byname come from the same decode.
                var r = Record;
                return DisplayNameFor(r.Name, r.Job, r.Byname);
            }
        }

        /// <summary>
        /// A known byname wins over the job title. Otherwise NorseNames.Display gets the job's
        /// title, the localized jobless word and the name-with-job template.
        /// </summary>
        public static string DisplayNameFor(string name, string jobId, string bynameId = "")
        {
            if (Bynames.IsKnown(bynameId)) return LabelFor(name, bynameId);
            return NorseNames.Display(name, JobDefinitions.TitleOf(jobId),
                Localization.instance.Localize("$vc_jobless"), Localization.instance.Localize("$vc_name_with_job"));
        }

        /// <summary>
        /// The flag passed on is whether NorseNames.BodyFor gives model 1 for this name when the
        /// fallback is 0; InitNew uses model 1 for women.
        /// </summary>
        internal static string LabelFor(string name, string bynameId) =>
            Bynames.Label(name, bynameId, NorseNames.BodyFor(name, 0) == 1, LookUp);

        static string LookUp(string token)
        {
            // Returns null when localization has no real text for the token, so the caller does
            // not show a missing-token placeholder.
            var text = Localization.instance.Localize(token);
            return PseudoText.Missing(token, text) ? null : text;
        }

        /// <summary>
        /// Calls Record twice; for a non-owner that is two separate decodes.
        /// </summary>
        public string LabelName => LabelFor(Record.Name, Record.Byname);

        internal static string RowName(RosterEntry entry)
        {
            // A null entry gives an empty row name. A byname string that doesn't parse leaves the
            // bare name.
            if (entry == null) return "";
            return Bynames.TryParse(entry.Byname, out var bynameId, out _) ? LabelFor(entry.Name, bynameId) : entry.Name;
        }

        internal static string BynameLine(VikingColonies.Core.CitizenRecord r)
        {
            // Empty for a null record or an unknown byname. Otherwise the template gets the label,
            // the localized deed and the day the byname was earned.
            if (r == null || !Bynames.IsKnown(r.Byname)) return "";
            var loc = Localization.instance;
            return SafeText.Format(loc.Localize("$vc_byname_tip"),
                new object[] { LabelFor(r.Name, r.Byname), loc.Localize(Bynames.DeedToken(r.Byname)), r.BynameDay });
        }

        // Tells the colony about a newly earned byname, once.
        internal void TellByname()
        {
            // BynameNew holds how the byname was earned, and empty means nothing to tell. Without
            // a valid hall the method returns and leaves it set, so a later call can still tell
            // it.
            if (_record == null || _record.BynameNew.Length == 0 || !IsOwner) return;
            var hall = ColonyBuilding.FindTownHall(_record.ColonyId);
            if (hall == null || !hall.IsValid) return;
            var how = _record.BynameNew;
            Saga.Tell(this, _record.ColonyId, "byname", new[] { _record.Name, _record.Byname, how });
            // A seeded byname is told in the saga but sends no named message.
            if (how != "seeded")
                DeathMessages.SendNamed(_record.Name, _record.Byname, transform.position, _record.ColonyPos);
            // Cleared and saved after telling, so the same byname is told only once.
            _record.BynameNew = "";
            Save();
        }

        /// <summary>
        /// Plain ZDO keys outside the record, readable on any client; these properties return "" or
        /// 0 without a ZDO.
        /// </summary>
        public string Doing => Zdo == null ? "" : Zdo.GetString("vc_doing", "");

        public string AwayNote => Zdo == null ? "" : Zdo.GetString("vc_builder_away", "");

        public float DownedSeconds => Zdo == null ? 0f : Zdo.GetFloat("vc_downed", 0f);

        /// <summary>
        /// KnockOut.IsDown decides from the stored seconds; with no ZDO the seconds read as 0.
        /// </summary>
        public bool Downed => KnockOut.IsDown(DownedSeconds);

        internal void SetDowned(float seconds)
        {
            // Owner only, and writes only when the value differs from what is stored.
            if (IsOwner && Zdo.GetFloat("vc_downed", 0f) != seconds) Zdo.Set("vc_downed", seconds);
        }

        /// <summary>
        /// -1 means no day is stored, or there is no ZDO.
        /// </summary>
        public int KnockedDay => Zdo == null ? -1 : Zdo.GetInt("vc_knocked_day", -1);

        internal void SetKnockedDay(int day)
        {
            if (IsOwner) Zdo.Set("vc_knocked_day", day);
        }

        internal void AskHelpUp()
        {
            // Sent without a target, so the settler's owner handles it in RPC_HelpUp.
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcHelpUp);
        }

        void RPC_HelpUp(long sender)
        {
            // Only the owner runs the AI, so other clients ignore the call.
            if (!IsOwner) return;
            var ai = GetComponent<CitizenAI>();
            if (ai == null || !Downed) return;
            var up = ai.HelpUp();
            // Tells the asking client whether the settler got up or not.
            _nview.InvokeRPC(sender, RpcRecallResult, up ? "$vc_helped_up" : "$vc_help_up_not_now");
        }

        internal void SetAwayNote(string note)
        {
            if (!IsOwner || Zdo == null) return;
            // A null note counts as an empty one, and the key is written only when it changes.
            if (AwayNote != (note ?? "")) Zdo.Set("vc_builder_away", note ?? "");
        }

        internal void MarkReached(bool atEdge)
        {
            // Acts only while the record says the settler is on the way to a new camp; atEdge
            // picks between reaching the camp edge and reaching the camp.
            if (!IsOwner || _record == null || !LeftBehind.OnTheWay(_record.Arrives)) return;
            if (atEdge) LeftBehind.MovedToEdge(_record); else LeftBehind.Reached(_record);
            Save();
        }

        internal void SetWorkForTest(string workplaceId, Vector3 at, string jobId)
        {
            if (!IsOwner || _record == null) return;
            // Also clears JoblessSince, as a real hire in RPC_Employ does.
            _record.Workplace = workplaceId ?? ""; _record.WorkplacePos = ToFloats(at);
            _record.Job = jobId ?? ""; _record.JoblessSince = -1;
            Save();
        }

        public bool Leaving => Record.Leaving;

        internal void HurryForTest(double arrives)
        {
            // Only a settler on the way can be hurried; the new arrival time is saved as given.
            if (!IsOwner || _record == null || !LeftBehind.OnTheWay(_record.Arrives)) return;
            _record.Arrives = arrives;
            Save();
        }

        // The host sends this settler away: what they carried and the gear their job
        // handed them go to the host, and they leave the colony.
        void RPC_Leave(long sender, ZPackage pkg)
        {
            // Ignored unless the host sent it. PrepareOwnerChange reloads a stale copy first, and
            // a settler already leaving is not sent away twice.
            if (!LeftBehindWatch.FromHost(sender) || !PrepareOwnerChange() || _record.Leaving) return;
            // Both loads are taken as one string before they are emptied.
            var go = CarryLoad.Together(Carry, InHand).Serialize();
            // Emptied before Save, so the saved record carries nothing.
            Carry = new CarryLoad(); InHand.Clear();
            var back = Gear.HandBackAll(); // what the job handed them goes back
            // Leaving is set after ClearColony and stays set; IsUsable and RPC_JoinColony check
            // it.
            _record.ClearColony(); _record.Leaving = true;
            _record.Status = "$vc_status_leaving";
            Save(); ApplyClothes();
            // The package holds id, name, the carried string and the handed-back gear string, in
            // that order.
            var del = new ZPackage();
            del.Write(_record.Id); del.Write(_record.Name);
            del.Write(go); del.Write(back);
            ZRoutedRpc.instance.InvokeRoutedRPC("vc_LeftHost", new object[] { del });
            Log.Info(_record.Name + " was sent away: they hand over what they carried (" + (go.Length > 0 ? go : "nothing") + ") and leave the colony");
        }

        // When the hall was lost, for the grace period.
        public void MarkHallLost(double at)
        {
            // A time within half a second of the stored one counts as the same and is not saved
            // again.
            if (!IsOwner || _record == null || Math.Abs(_record.HallLostAt - at) < 0.5) return;
            _record.HallLostAt = at;
            Save();
        }

        public void MarkStale()
        {
            // The next owner change reloads the record from the ZDO. The status-save throttle is
            // reset at the same time.
            _recordIsFresh = false;
            _statusSaves.Forget();
        }

        /// <summary>The record may have changed elsewhere: it is read again before the next change.</summary>
        public void Touch() => MarkStale();

        /// <summary>A settler with a record, of a colony, and not on the way out.</summary>
        public bool IsUsable => Zdo != null && Record.HasColony && !Record.Leaving;

        /// <summary>He stands at his home's sleeping spot, near enough to lie down in his bed.</summary>
        public bool CanSleepInHome
        {
            get
            {
                // Record is read once, and the AI component is passed so the home module can find
                // the sleeping spot.
                var record = Record;
                var spot = record.HasHome ? ResidenceModule.SleepSpotOf(record.Home, GetComponent<CitizenAI>()) : null;
                // No home or no spot gives false. Otherwise the settler must stand within 1.2 m of
                // it, measured on the ground plane only.
                return spot.HasValue && Utils.DistanceXZ(transform.position, spot.Value) <= 1.2f;
            }
        }

        /// <summary>
        /// An instance that never joined s_all (no ZDO in Awake) is removed harmlessly.
        /// </summary>
        void OnDestroy() => s_all.Remove(this);

        /// <summary>
        /// Anyone reads it from Record, but only the owner can set it.
        /// </summary>
        internal string Status
        {
            get => Record.Status;
            set
            {
                // Setting the same value again changes nothing and adds nothing to History.
                if (!IsOwner || _record == null || _record.Status == value) return;
                _record.Status = value;
                // Each change goes into History with its time, even when the throttle holds the
                // save back.
                History.Add(value, Time.time);
                // When the throttle says not yet, the new status stays only in _record until
                // SaveStatusIfDue or another Save writes it.
                if (_statusSaves.SaveNow(Time.time)) Save();
            }
        }
        /// <summary>
        /// Save reports each write to this throttle, so any save resets its timer, not just a
        /// status save.
        /// </summary>
        readonly SaveThrottle _statusSaves = new SaveThrottle();

        // Saves a status change the throttle held back, once it is due.
        internal void SaveStatusIfDue()
        {
            // Has to be called from time to time; otherwise a held-back status waits for the next
            // unrelated Save.
            if (_statusSaves.Due(Time.time)) Save();
        }
        /// <summary>
        /// Keeps the recent statuses with their times; built with a size of 10.
        /// </summary>
        internal readonly StateHistory History = new StateHistory(10);

        void Awake()
        {
            // Components are fetched before the ZDO check, so Body and Gear exist even on a body
            // with no ZDO.
            _nview = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
            Body = GetComponent<Humanoid>();
            Gear = new SettlerGear(this);
            // Without a ZDO there is no record, no RPC handlers and no entry in All.
            if (Zdo == null) return;

            // The record is loaded before any handler is registered, so handlers never see a null
            // record from this path.
            LoadRecord();
            s_all.Add(this);

            // Each registered parameter type must match what the sender passes: a ZPackage for
            // employ, home, left-behind and leave, and typed arguments for the rest.
            _nview.Register<ZPackage>(RpcEmploy, RPC_Employ);
            _nview.Register<string>(RpcUnemploy, RPC_Unemploy);
            _nview.Register<string,Vector3>(RpcJoinColony, RPC_JoinColony);
            _nview.Register<ZPackage>(RpcHome, RPC_Home);
            _nview.Register(RpcRecall, RPC_Recall);
            _nview.Register(RpcHelpUp, RPC_HelpUp);
            _nview.Register<string,string>(RpcSettlerSlew, RPC_SettlerSlew);
            _nview.Register(RpcRecallToHut, RPC_RecallToHut);
            _nview.Register<string>(RpcRecallResult, RPC_RecallResult);
            _nview.Register<ZPackage>(RpcLeftBehind, RPC_LeftBehind);
            _nview.Register<ZPackage>(RpcLeave, RPC_Leave);

            // The lambda captures this, so the death event always names this settler.
            Body.m_onDeath += () => ColonyEvents.RaiseCitizenDied(this);
            Body.m_onDamaged += OnDamaged;
        }

        void Start()
        {
            // Runs after every Awake. ApplyClothes still does nothing until this client owns the
            // settler and ObjectDB exists.
            ApplyAppearance();
            ApplyClothes();
        }

        // Dressed in a set of pieces regardless of the record.
        internal void DressForTest(string[] items)
        {
            // The outfit stays until it is set to null, because WornNow checks it first.
            _testOutfit = items;
            ApplyClothes();
        }

        internal void SetArmour(Dictionary<string, string> armour, Dictionary<string, int> quality = null)
        {
            // Copies are taken so later changes to the caller's dictionaries don't alter what is
            // worn; null gives an empty set.
            _armour = armour != null ? new Dictionary<string, string>(armour) : new Dictionary<string, string>();
            _armourQuality = quality != null ? new Dictionary<string, int>(quality) : new Dictionary<string, int>();
            ApplyClothes();
        }

        // The outfit level they should be wearing now: their workplace's, else the one on file.
        internal int OutfitLevelNow()
        {
            // Jobless gives 1. A workplace found gives its level clamped by HutLevels. A workplace
            // not loaded gives the saved level, at least 1: a saved 0 becomes 1, a saved 3 stays
            // 3.
            var r = Record;
            if (r == null || !r.IsEmployed) return 1;
            var wp = ColonyBuilding.FindById(r.Workplace);
            return wp != null ? HutLevels.Clamp(wp.Level) : Math.Max(1, r.OutfitLevel);
        }

        // What they should wear now: the job's outfit, plus armour in the slots it leaves free.
        List<Wanted> WornNow()
        {
            // Relies on _record not being null, which its callers check first.
            var worn = new List<Wanted>();
            if (_testOutfit != null)
            {
                // Test pieces all get mark "1" and quality 1, just as outfit pieces do.
                worn.AddRange(_testOutfit.Select(p => new Wanted { Prefab = p, Mark = "1" }));
                return worn;
            }
            // A jobless settler asks for the outfit of the empty job id.
            var idle = !_record.IsEmployed;
            var plan = OldClothesForTest
                ? Wardrobe.For(idle ? "" : _record.Job).Select(p => new OutfitPiece { Slot = Outfits.SlotOf(p), Prefab = p }).ToList()
                : Outfits.For(idle ? "" : _record.Job, OutfitLevelNow(), Exists);
            // WhatsWorn.Decide splits the plan and the carried armour into outfit pieces and the
            // armour to keep on.
            var worn2 = WhatsWorn.Decide(plan, _armour, null, idle);
            // Outfit pieces are marked "1" at quality 1, which is how OutfitWorn later picks them
            // out.
            worn.AddRange(worn2.Outfit.Select(p => new Wanted { Prefab = p.Prefab, Mark = "1" }));
            // Armour in a slot the outfit leaves free is kept on, at the quality carried.
            worn.AddRange(worn2.Armour.Where(Exists).Select(p =>
                new Wanted { Prefab = p, Mark = "copy", Quality = _armourQuality.TryGetValue(p, out var q) ? Mathf.Max(1, q) : 1 }));
            return worn;
        }

        // An outfit or armour piece the game does not have: settlers wear nothing in that slot.
        static bool Exists(string prefab)
        {
            // Found in ObjectDB means the piece can be made and worn.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null) return true;
            // HashSet.Add returns true only the first time a name is added, so each missing prefab
            // is warned about once.
            if (s_missingLogged.Add(prefab))
                Log.Warn("The outfit item " + prefab + " isn't in the game (another mod?): settlers wear the old piece or nothing in its slot.");
            return false;
        }

        // Clothes as we know them: an outfit piece or an old clothes piece - never job gear.
        static bool IsClothes(ItemDrop.ItemData item)
        {
            // Job gear is ruled out first, even if it also carries a vc_outfit mark.
            if (item == null || item.m_customData.ContainsKey("vc_gear")) return false;
            if (item.m_customData.ContainsKey("vc_outfit")) return true;
            // Old clothes are recognized by drop prefab name alone, with no mark needed.
            return item.m_dropPrefab != null && s_oldClothes.Contains(item.m_dropPrefab.name);
        }

        // Puts on the job's outfit - and armour, when they carry some:
        // what they wear is read from their inventory, so this has to run again after a
        // reload or when armour comes into the colony.
        public void ApplyClothes()
        {
            // Only the owner changes the inventory; with no record, body or ObjectDB there is
            // nothing to dress from.
            if (!IsOwner || Body == null || ObjectDB.instance == null || _record == null) return;
            var inv = Body.GetInventory();
            if (inv == null) return;
            // Not mid-swing or mid-dodge: wait for the motion to end.
            if (Body.InAttack() || Body.InDodge())
            {
                // The flag keeps a second waiting coroutine from starting while one already waits.
                if (!_dressWhenFree) StartCoroutine(DressWhenFree());
                return;
            }

            // Each wanted piece is a separate Wanted object, so two identical wants are still two
            // dictionary keys.
            var wanted = WornNow();
            var keep = new Dictionary<Wanted, ItemDrop.ItemData>();
            foreach (var w in wanted)
            {
                // The ContainsValue test stops one inventory item from being claimed by two wanted
                // pieces.
                var match = inv.GetAllItems().FirstOrDefault(i => w.Matches(i) && !keep.ContainsValue(i));
                if (match != null) keep[w] = match;
            }
            // Take off and remove every piece of clothes that is not what they should wear now.
            foreach (var item in inv.GetAllItems().ToList())
            {
                // The list is copied before the loop, so removing items inside it is allowed.
                // Items that aren't clothes, such as job gear and loot, are never touched.
                if (!IsClothes(item) || keep.ContainsValue(item)) continue;
                if (Body.IsItemEquiped(item)) Body.UnequipItem(item, false);
                inv.RemoveItem(item);
            }
            foreach (var w in wanted)
            {
                if (!keep.TryGetValue(w, out var item))
                {
                    // A prefab missing from ObjectDB just leaves its slot empty.
                    var prefab = ObjectDB.instance.GetItemPrefab(w.Prefab);
                    if (prefab == null) continue;
                    // A clone of the prefab's item data becomes a fresh single piece at the wanted
                    // quality, full durability, the world's level and the wanted mark.
                    item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = 1;
                    item.m_quality = w.Quality;
                    item.m_durability = item.GetMaxDurability();
                    item.m_worldLevel = (byte)Game.m_worldLevel;
                    item.m_customData["vc_outfit"] = w.Mark;
                    // If the inventory can't take the piece, that slot stays empty and the rest
                    // are still dressed.
                    if (!inv.AddItem(item)) continue;
                }
                // Covers kept items that were unequipped as well as newly added ones.
                if (!Body.IsItemEquiped(item)) Body.EquipItem(item, false);
            }
            // The ZDO slot keys are written only after equipping, so they show the final state.
            ShowWorn(write: true);
            NoteOutfitLevel();
        }

        // Whether the ZDO's equipment keys show what they are wearing; with write, any
        // slot that differs is written (a cape with its variant and quality).
        bool ShowWorn(bool write)
        {
            // With nothing to compare against (no ZDO, no inventory, or not the owner) the result
            // is true.
            var zdo = Zdo;
            var inv = Body != null ? Body.GetInventory() : null;
            if (zdo == null || inv == null || !IsOwner) return true;
            var inSync = true;
            for (var i = 0; i < s_shownSlots.Length; i++)
            {
                // Only an equipped item counts; a carried but unequipped piece leaves the slot
                // showing 0.
                var item = inv.GetAllItems().FirstOrDefault(it => it.m_shared.m_itemType == s_shownTypes[i] && Body.IsItemEquiped(it));
                // The key holds the stable hash of the drop prefab name, or 0 for an empty slot.
                // For example, no chest equipped while the ZDO holds a hash makes the chest key
                // differ and be written as 0.
                var want = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                // A cape also has variant and quality keys, so it is in sync only when all three
                // match. An empty shoulder slot compares only the item key.
                bool isCape = s_shownTypes[i] == ItemDrop.ItemData.ItemType.Shoulder && item != null;
                bool capeSame = !isCape ||
                    (zdo.GetInt(ZDOVars.s_shoulderItemVariant, 0) == item.m_variant &&
                     zdo.GetInt(ZDOVars.s_shoulderItemQuality, 0) == item.m_quality);
                if (zdo.GetInt(s_shownSlots[i], 0) == want && capeSame) continue;
                inSync = false;
                // In check-only mode, the loop keeps going after a mismatch but writes nothing.
                if (!write) continue;
                zdo.Set(s_shownSlots[i], want);
                if (isCape)
                {
                    zdo.Set(ZDOVars.s_shoulderItemVariant, item.m_variant);
                    zdo.Set(ZDOVars.s_shoulderItemQuality, item.m_quality);
                }
            }
            return inSync;
        }

        // Waits (at most 5 s) for a swing or dodge to end, then dresses once.
        bool _dressWhenFree;
        System.Collections.IEnumerator DressWhenFree()
        {
            _dressWhenFree = true;
            // Checks once per frame, adding each frame's time, until the settler is free or 5 s
            // have passed.
            for (var t = 0f; Body != null && (Body.InAttack() || Body.InDodge()) && t < 5f; t += Time.deltaTime)
                yield return null;
            _dressWhenFree = false;
            // If the settler is still busy after 5 s, nothing is dressed. The cleared flag lets
            // the next ApplyClothes wait again.
            if (Body != null && !Body.InAttack() && !Body.InDodge()) ApplyClothes();
        }

        // Logs the outfit change when the job (or the job's tier) changes and keeps
        // the tier saved while employed.
        void NoteOutfitLevel()
        {
            // A test outfit has no job level to save or log.
            if (_testOutfit != null) return;
            var employed = _record.IsEmployed;
            var lvl = OutfitLevelNow();
            // Employed with the workplace found saves the current level. Employed with it unloaded
            // keeps the stored level. Jobless saves 0: a jobless settler with 3 stored gets 0,
            // while OutfitLevelNow still reports 1.
            var levelToSave = employed
                ? (ColonyBuilding.FindById(_record.Workplace) != null ? lvl : _record.OutfitLevel)
                : 0;
            if (levelToSave != _record.OutfitLevel) { _record.OutfitLevel = levelToSave; Save(); }
            // The signature ties job and level, so moving to a higher hut level of the same job
            // logs a line too.
            var sig = employed ? _record.Job + " " + lvl : "";
            // The first call after spawn only remembers the signature, so reloading never logs a
            // change.
            bool firstSeen = _dressedFor == null;
            if (sig == _dressedFor) return;
            _dressedFor = sig;
            if (firstSeen) return; // the first seen - only a change is worth a line
            Log.Info(employed
                ? _record.Name + " changes into the " + _record.Job + " outfit (level " + lvl + ")"
                : _record.Name + " changes into rags (no job)");
        }

        // Whether they are wearing exactly what they should, and nothing else of clothes.
        internal bool DressedRight()
        {
            // Anything missing to check against counts as dressed right.
            var inv = Body != null ? Body.GetInventory() : null;
            if (inv == null || _record == null || ObjectDB.instance == null) return true;
            var matched = new HashSet<ItemDrop.ItemData>();
            foreach (var w in WornNow())
            {
                // Like ApplyClothes, each wanted piece must match a different inventory item.
                var match = inv.GetAllItems().FirstOrDefault(i => w.Matches(i) && !matched.Contains(i));
                // A wanted piece the game lacks can't be worn, so only a missing piece that exists
                // in ObjectDB fails the check.
                if (match == null) { if (ObjectDB.instance.GetItemPrefab(w.Prefab) != null) return false; continue; } // not in the game: nothing expected
                if (!Body.IsItemEquiped(match)) return false;
                matched.Add(match);
            }
            // It also fails on extra clothes not in the wanted list, or ZDO slot keys out of step
            // with what is equipped.
            return !inv.GetAllItems().Any(i => IsClothes(i) && !matched.Contains(i)) && ShowWorn(write: false);
        }

        // The outfit pieces they are wearing now.
        internal IEnumerable<string> OutfitWorn()
        {
            // Only equipped pieces marked "1" count, so armour copies (marked "copy") and job gear
            // are left out.
            if (Body == null || Body.GetInventory() == null) return Enumerable.Empty<string>();
            return Body.GetInventory().GetEquippedItems()
                .Where(i => i.m_dropPrefab != null && i.m_customData.TryGetValue("vc_outfit", out var m) && m == "1")
                .Select(i => i.m_dropPrefab.name);
        }

        void OnDamaged(float damage, Character attacker)
        {
            // Runs on every client that sees the hit, so these times are local to that client.
            LastDamageTime = Time.time;
            // Only monsters count as a threat - not players, not other settlers.
            if (attacker == null || attacker.IsPlayer() || attacker.GetComponent<Citizen>() != null) return;
            LastMonsterHitTime = Time.time;
            LastMonsterHitDistance = Vector3.Distance(transform.position, attacker.transform.position);
            LastMonsterHitFrom = attacker.transform.position;
            // The owner records the day of a monster hit at most once per day. Non-owners stop at
            // PrepareOwnerChange and only keep the local times.
            var today = Today();
            if (!PrepareOwnerChange() || _record.HitDay == today) return;
            _record.HitDay = today;
            Save();
        }

        // Rebuilds the record from the ZDO. Run on spawn and on (re)connect.
        public void LoadRecord()
        {
            // Decodes the v2 string when present, otherwise builds a record from the v1 keys.
            // Non-owners just cache the result; the owner also normalizes and writes it back.
            var zdo = Zdo;
            if (zdo == null) return;
            var encoded = zdo.GetString(RecordKey, "");
            var r = string.IsNullOrEmpty(encoded)
                ? FromV1Keys(zdo)
                : VikingColonies.Core.CitizenRecord.Decode(encoded);
            // The owner gives a record without an id a fresh GUID in "N" form.
            if (string.IsNullOrEmpty(r.Id) && IsOwner) r.Id = Guid.NewGuid().ToString("N");
            // The owner makes the body model follow the name, then the beard follow the model;
            // ApplyAppearance uses the same BeardFor rule on every client.
            var body = NorseNames.BodyFor(r.Name, r.Model);
            if (IsOwner && body != r.Model) { r.Model = body; Log.Info(r.Name + "'s body now matches the name"); }
            var beard = NorseNames.BeardFor(r.Model, r.Beard);
            if (IsOwner && beard != r.Beard) { r.Beard = beard; Log.Info(r.Name + "'s beard removed (women have none)"); }
            if (IsOwner) FillInIdentity(r);
            if (IsOwner && Bynames.SeedRecord(r, Today()) != null)
                Log.Event("byname: " + r.Name + " earned " + r.Byname + " (seeded from " + r.Kills + " kills)");
            // OwnGear is set when GearUpdateDay finds nothing to keep for this record and
            // employment state.
            if (IsOwner && GearUpdateDay.NothingToKeep(r.OwnGear, r.IsEmployed)) r.OwnGear = true;
            _record = r;
            // Only the owner's copy counts as fresh. A client that loaded as a non-owner and later
            // gains ownership reloads before its first change.
            _recordIsFresh = IsOwner;
            _statusSaves.Forget();
            // All carried goods are rebuilt into Carry, because Save merged Carry and InHand into
            // one string.
            Carry = CarryLoad.Deserialize(r.Carry);
            InHand.Clear();
            // Write once, then v2 is the settler's format in this world.
            if (IsOwner && r.Encode() != encoded)
            {
                // Written only when loading changed the encoding, such as a v1 conversion, a new
                // id or a filled-in identity. A record loaded unchanged is left as it was.
                zdo.Set(RecordKey, r.Encode());
                if (string.IsNullOrEmpty(encoded) && r.Name.Length > 0) Log.Info("Converted v1 settler " + r.Name + " to a citizen record");
            }
        }

        // Fills a missing calling, trait, origin and arrival day in from the per-id picks.
        static void FillInIdentity(VikingColonies.Core.CitizenRecord record)
        {
            // Without an id or a name nothing is filled in; Arrived -1 means no arrival day is
            // known.
            if (string.IsNullOrEmpty(record.Id) || string.IsNullOrEmpty(record.Name)) return;
            // When all four are present, nothing changes and nothing is logged.
            if (record.Calling.Length > 0 && record.Trait.Length > 0 && record.Origin.Length > 0 && record.Arrived != -1) return;
            // Calling, trait and origin come from the id instead of a random draw, so the same id
            // yields the same picks.
            if (record.Calling.Length == 0)
                record.Calling = Callings.FromId(record.Id, JobDefinitions.Ids);
            if (record.Trait.Length == 0)
                record.Trait = Traits.Name(Traits.FromId(record.Id));
            if (record.Origin.Length == 0)
                record.Origin = Origins.FromId(record.Id);
            if (record.Arrived == -1)
                record.Arrived = Today();
            Log.Info(record.Name + " is " + record.Trait + ", good at " + record.Calling + ", " + record.Origin);
        }

        // Encodes the whole record and writes it back.
        public void Save()
        {
            // Only the owner writes, and only once a record exists.
            if (!IsOwner || _record == null) return;
            // InHand is folded into the carried string on every save.
            _record.Carry = CarryLoad.Together(Carry, InHand).Serialize();
            Zdo.Set(RecordKey, _record.Encode());
            // Any save tells the throttle, so a pending status save isn't due until the throttle's
            // next window.
            _statusSaves.Saved(Time.time);
        }

        public void SaveCarry() => Save();

        /// <summary>
        /// A stored trait that doesn't parse falls back to the trait derived from the id.
        /// </summary>
        public Trait TraitKind => Traits.Parse(Record.Trait, Traits.FromId(Id));

        static string NewId()
        {
            // Takes an id from ColonyRandom first; null means no id is available from there and a
            // random GUID is used.
            var id = ColonyRandom.NewId();
            if (id == null) return Guid.NewGuid().ToString("N");
            // A seeded id already used by a record in this world is replaced by a random GUID, so
            // two settlers never share it this way.
            if (!BodyKnown(id)) return id;
            Log.Event("vc_seed: a settler id from the seed is taken in this world (this seed ran here before): this settler's id is random, so their choices aren't replayed");
            return Guid.NewGuid().ToString("N");
        }

        // A fresh settler of the colony colonyId, whose hall stands at colonyPos.
        public void InitNew(string colonyId, Vector3 colonyPos, System.Random rng, string calling = null)
        {
            // All picks draw from the same rng in a fixed order: model, name, hair, beard, skin,
            // hair colour, then calling and origin. With a seeded rng, changing that order changes
            // which settler a seed makes.
            var model = rng.Next(2); // 0 = male, 1 = female
            // Names already taken in their colony.
            var taken = new HashSet<string>(Citizen.All
                .Where(c => c != null && c != this && c.ColonyId == colonyId)
                .Select(c => c.CitizenName));
            // Women get "BeardNone" without drawing a beard, so the number of draws differs
            // between the two models.
            _record = new CitizenRecord
            {
                Id = NewId(),
                Name = NorseNames.PickUnused(rng, model == 1, taken),
                Model = model,
                Hair = PickCustomization("Hair", rng),
                Beard = model == 0 ? PickCustomization("Beard", rng) : "BeardNone",
                Skin = SkinTones[rng.Next(SkinTones.Length)],
                HairColor = HairColors[rng.Next(HairColors.Length)],
                ColonyId = colonyId,
                ColonyPos = ToFloats(colonyPos)
            };
            // A given calling skips the random pick; the empty array excludes no job ids.
            _record.Calling = calling ?? Callings.Pick(rng, JobDefinitions.Ids, new string[0]);
            // The trait comes from the id, not from rng, just as FillInIdentity fills it in.
            _record.Trait = Traits.Name(Traits.FromId(_record.Id));
            _record.Origin = Origins.Pick(rng);
            _record.Arrived = Today();
            _record.JoblessSince = Today();
            _record.OwnGear = true;
            Carry = new CarryLoad();
            InHand.Clear();
            // Saved before the visual updates and the event, so listeners and other clients
            // already find the record in the ZDO.
            Save();
            ApplyAppearance();
            ApplyClothes();
            ColonyEvents.RaiseCitizenSpawned(this);
        }

        public void MarkArriving(bool arriving)
        {
            // Returns when nothing changes, except that clearing Arriving still goes on while
            // FromOldCamp is set. For example, Arriving false with FromOldCamp true, called with
            // false, proceeds and clears FromOldCamp.
            if (!IsOwner || _record == null || (_record.Arriving == arriving && (arriving || !_record.FromOldCamp))) return;
            _record.Arriving = arriving;
            if (!arriving) _record.FromOldCamp = false;
            Save();
        }

        static int Today()
        {
            // The in-game day for the current network time, or 0 before the environment and
            // network exist.
            return EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                : 0;
        }

        internal void SetDeedForTest(string key, int amount)
        {
            if (!IsOwner || _record == null) return;
            // Marks the deeds as seeded, so the set value is kept as the count.
            _record.Deeds.Seeded = true;
            _record.Deeds.Set(key, amount);
            Save();
        }

        internal void SetCallingForTest(string calling)
        {
            if (!IsOwner || _record == null) return;
            _record.Calling = calling;
            Save();
        }

        // The lumberjack's felling job while they hold one, else null (the area checks wait on it).
        internal LumberjackJob CurrentJob => GetComponent<CitizenAI>()?.JobForTest as LumberjackJob;

        /// <summary>
        /// Returns the same felling job as CurrentJob.
        /// </summary>
        internal LumberjackJob WouldFell() => CurrentJob;

        // Drops who they are, so the next load fills them in as a new one would.
        internal void ForgetIdentityForTest()
        {
            // Writes the emptied identity straight to the ZDO and reloads, so FillInIdentity runs
            // as it would for a new settler.
            if (!IsOwner || _record == null) return;
            _record.Calling = _record.Trait = _record.Origin = "";
            _record.Arrived = -1;
            Zdo.Set(RecordKey, _record.Encode());
            LoadRecord();
        }

        // Strip their clothes off.
        internal void UndressForTest()
        {
            var inv = Body != null ? Body.GetInventory() : null;
            // Only clothes as IsClothes sees them are stripped; job gear and armour copies marked
            // vc_gear stay.
            if (!IsOwner || inv == null) return;
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (IsClothes(item))
                {
                    if (Body.IsItemEquiped(item)) Body.UnequipItem(item, false);
                    inv.RemoveItem(item);
                }
            }
        }

        // The game names of what they actually wear right now.
        internal IEnumerable<string> WornItems()
        {
            // Every equipped item, including job gear and armour, not just clothes.
            if (Body == null || Body.GetInventory() == null) return Enumerable.Empty<string>();
            return Body.GetInventory().GetEquippedItems()
                .Where(i => i.m_dropPrefab != null).Select(i => i.m_dropPrefab.name);
        }

        // The same person comes back with a kept record, in the colony colonyId.
        public void InitRestored(CitizenRecord kept, string colonyId, Vector3 colonyPos)
        {
            // The kept record object itself becomes _record, so later changes apply to that same
            // object.
            _record = kept;
            _record.ColonyId = colonyId;
            _record.ColonyPos = ToFloats(colonyPos);
            FillInIdentity(_record);
            // Status, carried goods and the hall-lost time start fresh; identity and skills come
            // back as kept.
            _record.Status = "";
            _record.Carry = "";
            _record.HallLostAt = -1;
            Carry = new CarryLoad();
            InHand.Clear();
            Save();
            ApplyAppearance();
            ColonyEvents.RaiseCitizenSpawned(this);
        }

        // Whether the world holds a settler record with this id.
        public static bool BodyKnown(string citizenId)
        {
            // False without ZDOMan or for an empty id.
            if (ZDOMan.instance == null || string.IsNullOrEmpty(citizenId)) return false;
            var list = new List<ZDO>();
            int cursor = 0;
            // Each call adds to the list and advances the cursor, and the loop ends when the call
            // reports it is done.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(RecordKey, list, ref cursor)) { }
            foreach (var z in list)
            {
                var encoded = z.GetString(RecordKey, "");
                // A cheap substring test skips most records before the exact Id comparison after
                // decoding.
                if (encoded.Length == 0 || !encoded.Contains(citizenId)) continue;
                var r = VikingColonies.Core.CitizenRecord.Decode(encoded);
                if (r != null && r.Id == citizenId) return true;
            }
            return false;
        }

        // Host -> this citizen: asks them to work at a hut.
        public void RequestEmploy(ColonyBuilding workplace, string jobId)
        {
            // Reads the hut's colony, id and current position, so the worker learns where the
            // workplace stands.
            var pkg = new ZPackage();
            pkg.Write(workplace.ColonyId);
            pkg.Write(workplace.Id);
            pkg.Write(workplace.transform.position);
            pkg.Write(jobId ?? "");
            Send(RpcEmploy, pkg);
        }

        // Host -> this citizen: asks them to go without work.
        public void RequestUnemploy(string workplaceId) => Send(RpcUnemploy, workplaceId);

        // Host -> this citizen: asks them to take a different bed (or none at all).
        public void RequestHome(string colonyId, string bedId, Vector3 bedPos)
        {
            // Nulls go out as empty strings; an empty bed id asks RPC_Home to clear the home.
            var pkg = new ZPackage();
            pkg.Write(colonyId ?? "");
            pkg.Write(bedId ?? "");
            pkg.Write(bedPos);
            Send(RpcHome, pkg);
        }

        // How fast they work: hunger, calling, trait and mood.
        public float WorkSpeed
        {
            get
            {
                // A positive test value bypasses every factor.
                if (WorkSpeedForTest > 0f) return WorkSpeedForTest;
                var r = Record;
                // Hunger counts only where settlers eat in that colony; the calling bonus applies
                // when the calling matches the current job; trait and mood add their factors.
                return WorkPace.Factor(r.Hungry && Creative.SettlersEat(r.ColonyId), ColonyConfig.HungryWorkSpeed.Value,
                    Callings.Matches(r.Calling, r.Job), ColonyConfig.CallingBonus.Value, TraitKind, MoodLevels.WorkFactor(MoodLevel));
            }
        }

        /// <summary>
        /// With mood turned off in the config, every settler counts as content.
        /// </summary>
        public MoodLevel MoodLevel => ColonyConfig.Mood.Value ? MoodLevels.Of(Record.Mood) : MoodLevel.Content;

        public string LastMeal => MealMemory.Last(Record.LastMeals);

        public void SetMood(int mood, string why)
        {
            // Saves only when the mood value or its reason changes; a null reason counts as empty.
            if (!IsOwner || _record == null || (_record.Mood == mood && _record.WhyMood == (why ?? ""))) return;
            _record.Mood = mood;
            _record.WhyMood = why ?? "";
            Save();
        }

        public void MarkEvening(int day, bool company)
        {
            if (!IsOwner || _record == null) return;
            // Company sticks within a day: once a day has been marked with company, a later call
            // for that day without company changes nothing.
            if (_record.EveningDay == day && (_record.EveningCompany || !company)) return;
            // For example, day 5 with company, then day 5 without returns early, while day 6
            // without sets EveningCompany to false.
            _record.EveningCompany = company || (_record.EveningDay == day && _record.EveningCompany);
            _record.EveningDay = day;
            Save();
        }

        public void MarkFeast(string feast, int day)
        {
            // A null or empty feast name is ignored.
            if (!IsOwner || _record == null || string.IsNullOrEmpty(feast)) return;
            _record.LastFeast = new FeastServing(feast, day);
            Save();
        }

        public void NotePastime(Pastime pastime, int day)
        {
            if (!IsOwner || _record == null || pastime == Pastime.None) return;
            // PastimeMemory.Add returns the new list, which replaces the old one.
            _record.LastPastimes = PastimeMemory.Add(_record.LastPastimes, pastime, day);
            Save();
        }

        public void NoteJobless(int day)
        {
            // Sets the day only when jobless and not set yet, so the earliest jobless day is kept.
            if (!IsOwner || _record == null || _record.IsEmployed || _record.JoblessSince != -1) return;
            _record.JoblessSince = day;
            Save();
        }

        public void MarkMeal(int day, bool hungry, string item = null)
        {
            if (!IsOwner || _record == null) return;
            _record.LastMealDay = day;
            _record.Hungry = hungry;
            // A meal item is remembered only when the settler is not left hungry.
            if (!hungry) MealMemory.Add(_record.LastMeals, item);
            Save();
        }

        internal void ForgetMealsForTest()
        {
            if (!IsOwner || _record == null) return;
            _record.LastMeals.Clear();
            Save();
        }

        internal void MakeHungryForTest()
        {
            if (!IsOwner || _record == null) return;
            _record.LastMealDay = Today();
            _record.Hungry = true;
            _record.LastMeals.Clear();
            Save();
        }

        internal void SetMoodForTest(int mood, string why = "")
        {
            if (!IsOwner || _record == null) return;
            _record.Mood = mood;
            _record.WhyMood = why ?? "";
            Save();
        }

        internal void MissMealForTest()
        {
            if (!IsOwner || _record == null || EnvMan.instance == null || ZNet.instance == null) return;
            // Marks yesterday as the last meal day, never below day 0.
            _record.LastMealDay = Math.Max(0, EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) - 1);
            Save();
        }

        public void LeaveHome()
        {
            // Nothing to leave when there is no home.
            if (!IsOwner || _record == null || !_record.HasHome) return;
            Log.Info(_record.Name + "'s home is gone.");
            _record.ClearHome();
            Save();
        }

        public void RequestRecall() => Send(RpcRecall);

        public void RequestRecallToHut() => Send(RpcRecallToHut);

        internal void RecallAsForTest(long sender) => RPC_Recall(sender);

        public void RequestJoinColony(string colonyId, Vector3 hallPos) => Send(RpcJoinColony, colonyId, hallPos);

        void Send(string rpc, params object[] args)
        {
            // Without a ZDO there is no owner to reach, so the request is dropped.
            if (Zdo == null) return;
            // Delivered to the settler's owner, where the matching handler runs.
            OwnerSend.ToSettler(_nview, rpc, args);
        }

        void RPC_Employ(long sender, ZPackage pkg)
        {
            // Read in the order RequestEmploy writes: colony, workplace, position, job.
            var colonyId = pkg.ReadString();
            var workplaceId = pkg.ReadString();
            var pos = pkg.ReadVector3();
            var jobId = pkg.ReadString();
            // A non-finite hut position is dropped before the record is touched.
            if (!RecordCodec.IsFinite(pos.x, pos.y, pos.z) || !PrepareOwnerChange()) return;
            // ColonyRules.CanEmploy decides; the log line gives the reasons this path covers.
            if (!ColonyRules.CanEmploy(_record, colonyId))
            {
                Log.Info(_record.Name + " wasn't hired by " + workplaceId + ": already working or in another colony.");
                return;
            }
            _record.Workplace = workplaceId;
            _record.WorkplacePos = ToFloats(pos);
            _record.Job = jobId;
            // Hiring ends arriving and clears the jobless day; ApplyClothes then changes into the
            // job's outfit.
            _record.Arriving = false;
            _record.JoblessSince = -1;
            _record.OwnGear = true;
            Save();
            ApplyClothes();
            ColonyEvents.RaiseCitizenHired(this);
            var hut = ColonyBuilding.FindById(workplaceId);
            var site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
            // The worker tip needs the hut to exist and either have no construction module or be
            // built or upgrading.
            if (TipRules.WorkerTip(jobId, hut != null && (site == null || site.IsBuilt || site.IsUpgrading)))
                Gui.HuginTips.ShowNear(transform.position, "vc_tip_worker");
            var hutWord = Saga.HutWord(hut);
            // The saga line appears only when the hut has a word for its kind.
            if (hutWord.Length > 0) Saga.Tell(this, colonyId, "hired", new[] { _record.Name, hutWord });
        }

        void RPC_Unemploy(long sender, string workplaceId)
        {
            // PrepareOwnerChange comes first, so CanUnemploy judges a fresh record.
            if (PrepareOwnerChange() && ColonyRules.CanUnemploy(_record, workplaceId)) Unemploy();
        }

        void RPC_Home(long sender, ZPackage pkg)
        {
            var colonyId = pkg.ReadString();
            var bedId = pkg.ReadString();
            var bedPos = pkg.ReadVector3();
            if (!RecordCodec.IsFinite(bedPos.x, bedPos.y, bedPos.z) || !PrepareOwnerChange()) return;
            // An empty bed id counts as the same place. A bed id is in the same place only if the
            // stored position is within 0.3 m on the ground plane.
            var samePos = bedId.Length == 0 ||
                (_record.HomePos != null && Utils.DistanceXZ(ToVector3(_record.HomePos), bedPos) < 0.3f);
            // Bed requests from another colony are ignored, as is the same bed at the same place.
            // The same bed moved 1 m is saved again with its new position.
            if (_record.ColonyId != colonyId || (_record.Home == bedId && samePos)) return;
            if (bedId.Length == 0) _record.ClearHome();
            else
            {
                _record.Home = bedId;
                _record.HomePos = ToFloats(bedPos);
            }
            Save();
            Log.Info(bedId.Length == 0 ? _record.Name + " has no home now." : _record.Name + "'s home is bed " + bedId + ".");
        }

        void RPC_Recall(long sender)
        {
            string result;
            // A non-owner, or a record that can't be loaded, answers "try again".
            if (!PrepareOwnerChange()) result = "$vc_recall_try_again";
            else
            {
                // Checks in order: a hall and AI exist, the sender may manage that hall, the AI
                // accepts the recall. The first failure sets the answer.
                var hall = ColonyBuilding.FindTownHall(_record.ColonyId);
                var ai = GetComponent<CitizenAI>();
                if (hall == null || ai == null) result = "$vc_recall_no_hall";
                else if (!ColonyPermissions.SenderMayManage(hall, sender)) result = "$vc_not_your_colony";
                else if (!ai.Recall()) result = "$vc_recall_no_spot";
                else result = ai.IndoorsNow ? "$vc_recalled_goes_in" : "$vc_recalled";
            }
            // Only failures are logged, and the sender always gets an answer.
            if (result != "$vc_recalled" && result != "$vc_recalled_goes_in")
                Log.Info(CitizenName + " wasn't called back (" + result + ").");
            // The reply goes to the asking peer, where RPC_RecallResult shows it.
            _nview.InvokeRPC(sender, RpcRecallResult, result);
        }

        void RPC_RecallToHut(long sender)
        {
            string result;
            if (!PrepareOwnerChange()) result = "$vc_recall_try_again";
            else
            {
                var hut = ColonyBuilding.FindById(_record.Workplace);
                var ai = GetComponent<CitizenAI>();
                if (hut == null || ai == null) result = "$vc_recall_no_hut";
                else if (!ColonyPermissions.SenderMayManage(hut, sender)) result = "$vc_not_your_colony";
                else if (!ai.RecallToHut()) result = "$vc_recall_no_spot_hut";
                else result = ai.IndoorsNow ? "$vc_recalled_hut_goes_in" : "$vc_recalled_to_hut";
            }
            if (result != "$vc_recalled_to_hut" && result != "$vc_recalled_hut_goes_in")
                Log.Info(CitizenName + " wasn't called back to their hut (" + result + ").");
            _nview.InvokeRPC(sender, RpcRecallResult, result);
        }

        // Shows the answer in an open colony window, else as a message.
        void RPC_RecallResult(long sender, string token)
        {
            // The token's text is formatted with the settler's name as seen on this client.
            var text = SafeText.Format(Localization.instance.Localize(token), new object[] { CitizenName });
            // An open town hall window is preferred, then an open hut window, then a centre
            // message to the local player.
            if (Gui.Windows.TownHall.IsOpen) { Gui.Windows.TownHall.ShowMessage(text); return; }
            if (Gui.Windows.Hut.IsOpen) { Gui.Windows.Hut.ShowMessage(text); return; }
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        void RPC_JoinColony(long sender, string colonyId, Vector3 hallPos)
        {
            // A non-finite hall position ends the request before any reload.
            if (!RecordCodec.IsFinite(hallPos.x, hallPos.y, hallPos.z)) return;
            // A settler marked Leaving can't join a colony.
            if (!PrepareOwnerChange() || !ColonyRules.CanJoinColony(_record, colonyId) || _record.Leaving) return;
            _record.ColonyId = colonyId;
            _record.ColonyPos = ToFloats(hallPos);
            // Joining drops any workplace from before.
            _record.ClearWorkplace();
            Save();
            Log.Info(_record.Name + " joined colony " + colonyId);
        }

        internal void CountKill(string creature, string creatureId)
        {
            // The owner counts the kill at once. Other clients forward it, with nulls sent as
            // empty strings.
            if (IsOwner) AddKill(creature, creatureId);
            else if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSettlerSlew, creature ?? "", creatureId ?? "");
        }

        void RPC_SettlerSlew(long sender, string creature, string creatureId)
        {
            if (PrepareOwnerChange()) AddKill(creature, creatureId);
        }

        void AddKill(string creature, string creatureId)
        {
            // A creature id that _slain does not accept ends the count here.
            if (!PrepareOwnerChange() || !_slain.Remember(creatureId)) return;
            bool troll = creature == TrollPrefab;
            // Bynames.CountKill returns the byname earned by this kill, or null.
            string earned = Bynames.CountKill(_record, troll, Today());
            Save();
            LogEarned(earned, troll ? "troll" : "slain");
            // Only guards add to the Kills total; every job counts towards bynames.
            if (_record.Job != "guard") return;
            _record.Kills++;
            Save();
            Log.Info(string.Format("{0} has killed {1} monsters", _record.Name, _record.Kills));
        }

        // A lifetime deed count the record keeps, towards a byname.
        public void CountDeed(string key, int amount = 1)
        {
            if (!PrepareOwnerChange()) return;
            // Returns the newly earned byname, or null.
            string earned = Bynames.Count(_record, key, amount, Today());
            Save();
            LogEarned(earned, key);
        }

        void LogEarned(string earned, string key)
        {
            // Logs only when a byname was earned, with the deed's count after this change.
            if (earned != null)
                Log.Event("byname: " + _record.Name + " earned " + earned + " (" + key + " " + _record.Deeds.Count(key) + ")");
        }

        // The owner may change the record: reloaded first when it may be stale.
        bool PrepareOwnerChange()
        {
            // Every RPC handler that changes the record calls this first; non-owners get false and
            // change nothing.
            if (!IsOwner) return false;
            // A stale copy is replaced from the ZDO, so changes made elsewhere aren't overwritten.
            if (!_recordIsFresh) LoadRecord();
            return _record != null;
        }

        // Use builds a skill.
        public void Practise(WorkSkill skill)
        {
            if (!IsOwner || _record == null || skill == WorkSkill.None) return;
            // Practice per hit is derived from the configured learning rate; Practise reports
            // whether the level rose.
            var improved = _record.Practise(skill, SettlerSkill.PracticePerHit(ColonyConfig.LearningRate.Value));
            Save();
            if (improved) Log.Info(string.Format("{0}'s {1} is now {2:0}", _record.Name, skill, _record.Level(skill)));
        }

        /// <summary>
        /// The settler's overall work speed scaled by the level of that one skill.
        /// </summary>
        public float SkillSpeed(WorkSkill skill) => WorkSpeed * SettlerSkill.SpeedFactor(Record.Level(skill));

        public void Unemploy()
        {
            if (!IsOwner || _record == null || !_record.IsEmployed) return;
            // The hut word and the gear hand-back use the workplace id, so both run before
            // ClearWorkplace empties it.
            var hutWord = Saga.HutWord(ColonyBuilding.FindById(_record.Workplace));
            Gear.JobLost(_record.Workplace);
            _record.OwnGear = true;
            _record.ClearWorkplace();
            _record.JoblessSince = Today();
            Save();
            ApplyClothes();
            ColonyEvents.RaiseCitizenFired(this);
            // The saga line goes to the colony the settler is still in.
            if (hutWord.Length > 0) Saga.Tell(this, _record.ColonyId, "left", new[] { _record.Name, hutWord });
        }

        public void LeaveColony()
        {
            if (!IsOwner || _record == null) return;
            // Job gear goes back for the current workplace before ClearColony clears the record.
            Gear.JobLost(_record.Workplace);
            _record.OwnGear = true;
            _record.ClearColony();
            Save();
        }

        public void RememberOwner(long owner)
        {
            // Owner id 0 and an unchanged owner are ignored.
            if (!IsOwner || _record == null || owner == 0L || _record.Owner == owner) return;
            _record.Owner = owner;
            Save();
        }

        // From the host, about the hall this settler lost: when it was lost, to set out
        // for the host's camp, or to close in on the camp edge.
        void RPC_LeftBehind(long sender, ZPackage pkg)
        {
            // Only the host is heard. The verb and old colony are read before any check, since
            // every verb starts with them.
            if (!LeftBehindWatch.FromHost(sender)) return;
            var verb = pkg.ReadInt();
            var oldColony = pkg.ReadString();
            // Messages about a colony the settler no longer belongs to are ignored.
            if (!PrepareOwnerChange() || !LeftBehind.StillOf(_record, oldColony)) return;
            if (verb == LeftBehindLostAt)
            {
                var at = pkg.ReadDouble();
                // The lost time is kept only when the hall is not already counted as lost and the
                // time is finite and not negative.
                if (!ColonyGrace.IsLost(_record.HallLostAt) && at >= 0 && !double.IsInfinity(at)) MarkHallLost(at);
                return;
            }
            if (verb == LeftBehindMoveTo)
            {
                var edge = pkg.ReadVector3();
                var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
                // The settler moves to the camp edge only once their arrival time is up.
                if (!RecordCodec.IsFinite(edge.x, edge.y, edge.z) || !LeftBehind.TimeUp(_record.Arrives, now)) return;
                GetComponent<CitizenAI>()?.MoveToCampEdge(edge);
                return;
            }
            // Unknown verb codes are ignored.
            if (verb != LeftBehindSetOut) return;
            var colonyId = pkg.ReadString();
            var camp = pkg.ReadVector3();
            var arrives = pkg.ReadDouble();
            var host = pkg.ReadLong();
            // An empty colony id, a non-finite camp or a non-finite arrival time drops the
            // message.
            if (string.IsNullOrEmpty(colonyId) || !RecordCodec.IsFinite(camp.x, camp.y, camp.z) ||
                double.IsNaN(arrives) || double.IsInfinity(arrives)) return;
            var wasEmployed = _record.IsEmployed;
            // Goods that can't travel the way the settler goes (LeftBehindWatch.ThroughPortal)
            // stay behind; the rest stay with them.
            var stays = CarryLoad.Together(
                LeftBehind.StaysBehind(Carry, LeftBehindWatch.ThroughPortal),
                LeftBehind.StaysBehind(InHand, LeftBehindWatch.ThroughPortal));
            if (stays.Total > 0)
            {
                // Left goods go into a cairn at the settler's current spot, labelled with name,
                // job and byname.
                SettlerCairn.RaiseLeft(transform.position, _record.Name, _record.Job, stays, _record.Byname);
                Log.Event("vc_leftbehind: " + _record.Name + " leaves " + stays.Serialize() + " at the old camp");
            }
            // LeftBehind.SetOut rewrites the record for the trip; saving and dressing follow at
            // once.
            LeftBehind.SetOut(_record, colonyId, ToFloats(camp), arrives, host, Today());
            Save();
            ApplyClothes();
            // The fired event goes out only if the settler had a job before setting out.
            if (wasEmployed) ColonyEvents.RaiseCitizenFired(this);
            Log.Info(string.Format("{0} sets out for the camp of colony {1} ({2:0} m): on their way",
                _record.Name, colonyId, Utils.DistanceXZ(transform.position, camp)));
        }

        public void RememberColonyPos(Vector3 pos)
        {
            if (!IsOwner || _record == null) return;
            var at = ToFloats(pos);
            // Compares the three floats exactly, so the same position is not saved again.
            if (_record.ColonyPos != null && _record.ColonyPos.SequenceEqual(at)) return;
            _record.ColonyPos = at;
            Save();
        }

        public static float[] ToFloats(Vector3 v) => new[] { v.x, v.y, v.z };

        public static Vector3 ToVector3(float[] values)
        {
            // Anything but three values gives Vector3.zero.
            if (values == null || values.Length != 3) return Vector3.zero;
            return new Vector3(values[0], values[1], values[2]);
        }

        VikingColonies.Core.CitizenRecord ReadRecord()
        {
            var zdo = Zdo;
            // With no ZDO a blank record is returned. Changes to the returned object are never
            // saved.
            if (zdo == null) return new VikingColonies.Core.CitizenRecord();
            var encoded = zdo.GetString(RecordKey, "");
            // Every call decodes afresh, so non-owners see the ZDO as it is now.
            return !string.IsNullOrEmpty(encoded) ? VikingColonies.Core.CitizenRecord.Decode(encoded) : FromV1Keys(zdo);
        }

        /// <summary>
        /// Missing v1 colours default to Vector3.one.
        /// </summary>
        static VikingColonies.Core.CitizenRecord FromV1Keys(ZDO zdo) =>
            VikingColonies.Core.CitizenRecord.FromV1(
                zdo.GetString(V1Colony, ""), zdo.GetString(V1Name, ""), zdo.GetInt(V1Model, 0),
                zdo.GetString(V1Hair, ""), zdo.GetString(V1Beard, ""),
                ToFloats(zdo.GetVec3(V1Skin, Vector3.one)), ToFloats(zdo.GetVec3(V1HairColor, Vector3.one)),
                zdo.GetString(V1Carry, ""), zdo.GetString(V1Status, ""));

        // Body, hair, beard and colours from the record; the owner also writes the ZDO keys.
        public void ApplyAppearance()
        {
            // Every client sets the visuals from Record; without a ZDO or VisEquipment nothing is
            // shown.
            if (Zdo == null || _vis == null) return;
            var r = Record;
            _vis.SetModel(r.Model);
            _vis.SetHairItem(Hash(r.Hair));
            // The beard is passed through BeardFor again, so women show none even if the record
            // holds a beard.
            _vis.SetBeardItem(Hash(NorseNames.BeardFor(r.Model, r.Beard)));
            _vis.SetSkinColor(ToVector3(r.Skin));
            _vis.SetHairColor(ToVector3(r.HairColor));
            // Only the owner writes the game's model and colour keys, so other clients that read
            // those keys see the same look.
            if (!IsOwner) return;
            Zdo.Set(ZDOVars.s_modelIndex, r.Model, false);
            Zdo.Set(ZDOVars.s_skinColor, ToVector3(r.Skin));
            Zdo.Set(ZDOVars.s_hairColor, ToVector3(r.HairColor));
        }

        public string DescribeBody()
        {
            // A one-line description for logs: record model, saved ZDO model, the player flag and
            // the mesh name.
            if (Zdo == null || _vis == null) return "body unknown";
            var mesh = _vis.m_bodyModel;
            return string.Format("body {0} (saved {1}, player-style {2}, ", Record.Model, Zdo.GetInt(ZDOVars.s_modelIndex, 0), _vis.m_isPlayer)
                + "mesh " + (mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.name : "none") + ")";
        }

        /// <summary>
        /// An empty name hashes to 0, so the hair or beard slot shows nothing.
        /// </summary>
        static int Hash(string prefabName) =>
            string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();

        static string PickCustomization(string prefix, System.Random rng)
        {
            // Customization items whose names start with the prefix, without the variants ending
            // in "None".
            var names = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix)
                .Select(item => Utils.GetPrefabName(item.gameObject))
                .Where(name => !name.EndsWith("None"))
                .ToList();
            // No candidates gives an empty name, which Hash turns into no item.
            return names.Count != 0 ? names[rng.Next(names.Count)] : "";
        }

        // One piece they should wear: the prefab, its outfit mark and its quality.
        sealed class Wanted
        {
            /// <summary>
            /// Compared with a drop prefab's name.
            /// </summary>
            public string Prefab;
            public string Mark;
            /// <summary>
            /// Defaults to 1; Matches treats an item quality below 1 as 1.
            /// </summary>
            public int Quality = 1;

            /// <summary>
            /// A match needs the same prefab, the same vc_outfit mark and the same quality, so an
            /// outfit piece never stands in for an armour copy of the same prefab.
            /// </summary>
            public bool Matches(ItemDrop.ItemData item) =>
                item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab &&
                item.m_customData.TryGetValue("vc_outfit", out var mark) && mark == Mark &&
                Mathf.Max(1, item.m_quality) == Quality;
        }
    }
}
