/*
 * Keeps a placed field marker's crop, plot-grid size, assigned Farm and colony on its network ZDO,
 * so every client reads the same values. Every valid copy refreshes the floating crop text once a
 * second. Only the ZDO's owner runs the five-second tick, which joins the colony under the marker
 * and then keeps, drops or picks its Farm. Changes from the field window travel as RPCs to the
 * owner, which checks that the sender may manage the colony and sends refusals back to that sender
 * as a message RPC. A static list of the markers loaded here is used to count how many fields each
 * Farm holds and to order them against its capacity.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Colony
{
    // A field's marker. Its settings live on the marker's own ZDO, so they survive a restart:
    //
    //   crop  — the crop's piece name, or "" for a mixed field
    //   size  — the side of the plot grid
    //   farm  — the id of the Farm building the field serves, or "" if none
    public class FieldMarker : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The four RPC names are registered on the marker's view in Awake.
        /// </summary>
        private const string RpcSetCrop = "vc_FieldSetCrop";
        private const string RpcSetSize = "vc_FieldSetSize";
        private const string RpcAssign = "vc_FieldAssign";
        private const string RpcMessage = "vc_FieldMessage";

        /// <summary>
        /// The owner's tick interval; it is also passed to ColonyRules.GoneChecksFor to set up the
        /// Farm-gone tracker.
        /// </summary>
        private const float TickSeconds = 5f;
        private const float TextSeconds = 1f;

        /// <summary>
        /// Filled in Awake only for valid markers and emptied in OnDestroy, so every count built
        /// from it covers only markers loaded on this machine.
        /// </summary>
        private static readonly List<FieldMarker> s_all = new List<FieldMarker>();

        // The markers loaded here.
        public static IReadOnlyList<FieldMarker> All { get { return s_all; } }

        public TMPro.TMP_Text TextWidget;

        private ZNetView _nview;
        /// <summary>
        /// Starts at 2, so the first owner tick comes two seconds after load instead of five.
        /// </summary>
        private float _timer = 2f;
        /// <summary>
        /// Starts at 0, so the crop text is drawn on the first frame.
        /// </summary>
        private float _textTimer;
        /// <summary>
        /// The last text written, so the widget is only touched when the text changes.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Keeps the "may not manage" log to a single line per marker.
        /// </summary>
        private bool _strangerLogged;
        /// <summary>
        /// Where the Farm was last seen loaded; FarmGroundLoaded checks this spot once it is known,
        /// and a release clears it.
        /// </summary>
        private Vector3? _farmSeenAt;
        /// <summary>
        /// KeepFarm feeds it one Presence observation per owner tick, and it reports when the Farm
        /// should count as gone.
        /// </summary>
        private readonly GoneTracker _farmGone = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));

        public bool IsValid { get { return _nview != null && _nview.IsValid(); } }
        public bool IsOwner { get { return IsValid && _nview.IsOwner(); } }
        /// <summary>
        /// Null when the view is not valid, so the getters below fall back to their defaults.
        /// </summary>
        private ZDO Zdo { get { return IsValid ? _nview.GetZDO() : null; } }

        // The marker's own ZDO id.
        public string Id { get { return Zdo == null ? "" : Zdo.m_uid.ToString(); } }

        public string ColonyId { get { return Zdo?.GetString("vc_colony_id", "") ?? ""; } }
        public string Crop { get { return Zdo?.GetString("vc_field_crop", "") ?? ""; } }

        /// <summary>
        /// A missing value reads as 5, and both reads and writes go through FieldSizes.Valid.
        /// </summary>
        public int Size { get { return FieldSizes.Valid(Zdo?.GetInt("vc_field_size", 5) ?? 5); } }
        public string FarmId { get { return Zdo?.GetString("vc_field_farm", "") ?? ""; } }

        // The crop, size, farm and horizontal position in one string, so a change to any of them shows.
        public string Signature
        {
            get
            {
                // Positions are rounded to one decimal; for example, a mixed field of size 5 with
                // no Farm at x 10.04, z 3.2 gives "|5||10.0,3.2".
                return string.Format("{0}|{1}|{2}|{3:0.0},{4:0.0}", Crop, Size, FarmId, transform.position.x, transform.position.z);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // An invalid view registers nothing and never joins s_all.
            if (!IsValid) { return; }
            _nview.Register<string>(RpcSetCrop, RPC_SetCrop);
            _nview.Register<int>(RpcSetSize, RPC_SetSize);
            _nview.Register<string>(RpcAssign, RPC_Assign);
            _nview.Register<string>(RpcMessage, RPC_Message);

            s_all.Add(this);

            WearNTear wearNTear = GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                // Only writes to the log when the marker breaks.
                wearNTear.m_onDestroyed += delegate
                    {
                        Log.Info(string.Format("Field {0} at {1}: its marker broke (health or support)", Id, transform.position));
                    };
            }
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
            if (_nview != null)
            {
                ZDO zdo = _nview.GetZDO();
                // Logs only when ZDOMan no longer has the ZDO, telling a real removal apart from
                // the marker just unloading.
                if (zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo.m_uid) == null)
                {
                    Log.Info(string.Format("Field {0} at {1} is gone from the world", zdo.m_uid, transform.position));
                }
            }
        }

        private void Update()
        {
            if (!IsValid) { return; }

            // The crop is shown on every client: it rides the ZDO.
            _textTimer -= Time.deltaTime;
            if (_textTimer <= 0f)
            {
                _textTimer = TextSeconds;
                ShowCrop();
            }

            // Everything else belongs to the owner of the marker.
            if (!IsOwner) { return; }

            // The timer resets to the full interval before the work runs.
            _timer -= Time.deltaTime;
            if (_timer > 0f) { return; }
            _timer = TickSeconds;

            // JoinColony runs first, so KeepFarm sees a colony id set in this same tick.
            JoinColony();
            KeepFarm();
        }

        // Where the plots of this field lie, each set on the ground under it.
        public List<Vector3> PlotPositions()
        {
            // Each plot point from FieldGrid keeps its x and z and takes the terrain height there
            // as y, so plots follow a slope.
            return FieldGrid.Plots(CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), Size, 1.25f)
                .Select(delegate (Vec3 p)
                {
                    Vector3 v = CoreVectors.U(p);
                    v.y = ZoneSystem.instance.GetGroundHeight(v);
                    return v;
                }).ToList();
        }

        // The crop's display name, looked up by its piece name.
        public string CropName()
        {
            string crop = Crop;
            if (crop.Length == 0) { return Localization.instance.Localize("$vc_field_mixed"); }
            // Both crop lists are searched; an unknown piece name is shown as the raw name passed
            // through Localize.
            CropInfo info = CropList.Crops.Concat(CropList.CostingMore).FirstOrDefault(c => c.Piece == crop);
            return Localization.instance.Localize(info != null ? info.NameToken : crop);
        }

        private void ShowCrop()
        {
            if (TextWidget == null) { return; }
            string shown = CropName();
            if (shown == _shown) { return; }
            _shown = shown;
            TextWidget.text = shown;
        }

        // A marker without a loaded colony joins the colony whose ground it stands on, unless its builder
        // may not build there.
        private void JoinColony()
        {
            string current = ColonyId;
            // Does nothing while the current colony's town hall is loaded; a marker whose colony
            // is unloaded can move to another colony whose loaded area it stands in.
            if (current.Length > 0 && ColonyBuilding.FindTownHall(current) != null) { return; }

            ColonyBuilding townHall = ColonyAreas.BuildingAt(transform.position);
            // The marker stays as it is if there is no town hall here, if that town hall has no
            // id, or if it is the same colony.
            if (townHall == null || townHall.ColonyId.Length == 0 || townHall.ColonyId == current) { return; }

            long creator = Zdo.GetLong(ZDOVars.s_creator, 0L);
            // A creator of 0 skips the permission check; otherwise a builder without building
            // rights at this spot keeps the marker out of the colony.
            if (creator != 0L && !ColonyPermissions.MayBuildAt(townHall, transform.position, creator))
            {
                if (!_strangerLogged)
                {
                    Log.Info("Field " + Id + ": its builder may not manage colony " + townHall.ColonyId + "; it stays out of it.");
                }
                _strangerLogged = true;
                return;
            }

            Zdo.Set("vc_colony_id", townHall.ColonyId);
            Log.Info("Field " + Id + " joined colony " + townHall.ColonyId);
        }

        // ------------------------------------------------------------- the farm --

        // The colony's Farms, each with how many fields besides the given marker are assigned to it.
        public static List<FarmSlot> FarmsOf(string colony, FieldMarker except = null)
        {
            // An empty colony id yields no Farms. Assigned counts every other valid marker
            // pointing at each Farm, so a field asking about itself is not counted against it.
            return ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == "farm" && b.ColonyId == colony && colony.Length > 0)
                .Select(b => new FarmSlot
                {
                    Id = b.Id,
                    At = CoreVectors.V(b.transform.position),
                    Level = b.WorkLevel,
                    Assigned = s_all.Count(m => m != null && m != except && m.IsValid && m.FarmId == b.Id),
                    Finished = IsFinished(b),
                })
                .ToList();
        }

        private static bool IsFinished(ColonyBuilding farm)
        {
            ConstructionModule construction = farm.GetComponent<ConstructionModule>();
            // A Farm with no ConstructionModule counts as finished.
            return construction == null || FieldAssignment.Works(construction.IsBuilt, construction.IsUpgrading);
        }

        // Whether the ground where the Farm stands is loaded, so its absence means something: where it was
        // last seen, or else around the town hall out to its radius.
        private bool FarmGroundLoaded(ColonyBuilding hall)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { return false; }
            // Once the Farm has been seen, only its last position is checked.
            if (_farmSeenAt.HasValue) { return scene.IsAreaReady(_farmSeenAt.Value); }
            Vector3 here = hall.transform.position;
            float radius = HallRules.PerksAt(hall.Level).Radius;
            // Otherwise the town hall and four points at its radius must all be ready: for radius
            // 30 at the origin, these are (0,0,±30) and (±30,0,0).
            return scene.IsAreaReady(here)
                && scene.IsAreaReady(here + Vector3.forward * radius)
                && scene.IsAreaReady(here - Vector3.forward * radius)
                && scene.IsAreaReady(here + Vector3.right * radius)
                && scene.IsAreaReady(here - Vector3.right * radius);
        }

        // How a Farm is named for a field: by its worker's name when it has one.
        public static string FarmLabel(ColonyBuilding farm)
        {
            if (farm == null) { return Localization.instance.Localize("$vc_field_no_farm_short"); }
            WorkerModule workers = farm.GetComponent<WorkerModule>();
            if (workers != null)
            {
                Citizen who; RosterEntry entry;
                string name;
                // A worker who is away uses their roster name and a loaded one their citizen name;
                // any other state falls through to the plain Farm label.
                switch (workers.FindWorker(out who, out entry))
                {
                    case WorkerModule.WorkerState.Elsewhere:
                        name = entry.Name;
                        break;
                    case WorkerModule.WorkerState.Loaded:
                        name = who.CitizenName;
                        break;
                    default:
                        name = "";
                        break;
                }
                if (name.Length > 0) { return Words.Format("$vc_field_farm_of", name); }
            }
            return Localization.instance.Localize("$vc_hut_farm");
        }

        private void KeepFarm()
        {
            string colony = ColonyId;
            ColonyBuilding hall = colony.Length > 0 ? ColonyBuilding.FindTownHall(colony) : null;
            // Without a loaded town hall the owner does no Farm keeping at all.
            if (hall == null) { return; }

            string farmId = FarmId;
            ColonyBuilding farm = farmId.Length > 0 ? ColonyBuilding.FindById(farmId) : null;
            // A Farm found under this id but belonging to another colony counts as not loaded.
            bool farmLoaded = farm != null && farm.ColonyId == colony;
            if (farmLoaded)
            {
                _farmSeenAt = farm.transform.position;
            }
            // The ground is checked only when a Farm is assigned but not loaded, so its absence
            // can be told apart from simply not knowing.
            bool groundLoaded = farmId.Length > 0 && !farmLoaded && FarmGroundLoaded(hall);
            // With no Farm id nothing is observed and farmGone stays false.
            bool farmGone = farmId.Length > 0 && _farmGone.Observe(farmLoaded ? Presence.Present
                : groundLoaded ? Presence.Gone : Presence.Unknown);
            // A Farm keeps only as many fields as it has room for, taken in order of their ids.
            bool overCapacity = farmLoaded && !(s_all
                .Where(m => m != null && m.IsValid && m.FarmId == farmId)
                .OrderBy(m => m.Id)
                .ToList()
                .IndexOf(this) < FieldAssignment.Capacity(farm.Level));

            // Keep and Wait leave the assignment alone; FarmGone and Leave clear it along
            // with the by-hand mark and go on to choose; any other step goes straight to choosing.
            switch (FieldKeeping.Next(farmId.Length > 0, farmLoaded, groundLoaded, farmGone, overCapacity, ByHand))
            {
                case FieldFarmStep.Keep:
                case FieldFarmStep.Wait:
                    return;
                case FieldFarmStep.FarmGone:
                case FieldFarmStep.Leave:
                    Log.Info("Field " + Id + ": its Farm " + farmId + " is " + (farmLoaded ? "full" : "gone") + "; it looks for another.");
                    Zdo.Set("vc_field_farm", "");
                    if (ByHand) { Zdo.Set("vc_field_by_hand", false); }
                    _farmSeenAt = null;
                    break;
            }

            // Only Farms whose FieldsModule has AutoAssign on are offered, each counted without
            // this marker; an empty choice leaves the field unassigned until a later tick.
            string choice = FieldAssignment.Choose(
                FarmsOf(colony, this).Where(f => ColonyBuilding.FindById(f.Id)?.GetComponent<FieldsModule>()?.AutoAssign == true).ToList(),
                CoreVectors.V(transform.position));
            if (choice.Length == 0) { return; }

            Zdo.Set("vc_field_farm", choice);
            Log.Info(string.Format("Field {0} ({1}, {2}x{3}) joined the Farm {4}", Id, CropName(), Size, Size, choice));
        }

        /// <summary>
        /// Set to true by RPC_Assign and cleared when KeepFarm releases the Farm.
        /// </summary>
        public bool ByHand { get { return Zdo != null && Zdo.GetBool("vc_field_by_hand", false); } }

        // Whether the local player may manage this field's colony.
        public bool LocalMayManage()
        {
            ColonyBuilding hall = ColonyBuilding.FindTownHall(ColonyId);
            return hall != null && ColonyPermissions.LocalMayManage(hall);
        }

        // The changes the window makes, each asked of the marker's owner.
        public void RequestSetCrop(string crop) { _nview.InvokeRPC(RpcSetCrop, crop ?? ""); }
        public void RequestSetSize(int size) { _nview.InvokeRPC(RpcSetSize, size); }
        /// <summary>
        /// A null id becomes "", which RPC_Assign takes to mean removing the field from its Farm.
        /// </summary>
        public void RequestAssign(string farmId) { _nview.InvokeRPC(RpcAssign, farmId ?? ""); }

        // Whether the sender may change this field: those who may manage its colony.
        private bool Allowed(long sender)
        {
            ColonyBuilding hall = ColonyBuilding.FindTownHall(ColonyId);
            if (hall != null && ColonyPermissions.SenderMayManage(hall, sender)) { return true; }
            // With no town hall loaded the sender hears "no colony", otherwise "not your colony";
            // the reply goes out before false is returned.
            Reply(sender, hall == null ? "$vc_field_no_colony" : "$vc_not_your_colony");
            return false;
        }

        private void RPC_SetCrop(long sender, string crop)
        {
            // Copies that are not the owner ignore the call, so only the owner writes the ZDO.
            if (!IsOwner || !Allowed(sender)) { return; }
            Zdo.Set("vc_field_crop", crop ?? "");
        }

        private void RPC_SetSize(long sender, int size)
        {
            if (!IsOwner || !Allowed(sender)) { return; }
            // The size is passed through FieldSizes.Valid before it is stored.
            Zdo.Set("vc_field_size", FieldSizes.Valid(size));
        }

        // "" takes the marker off its Farm; otherwise the Farm must be the colony's and have room. Either
        // way the assignment is marked as made by hand.
        private void RPC_Assign(long sender, string farmId)
        {
            if (!IsOwner || !Allowed(sender)) { return; }
            if (string.IsNullOrEmpty(farmId))
            {
                Zdo.Set("vc_field_farm", "");
                // The by-hand mark goes into FieldKeeping.Next on later ticks, even though no Farm
                // is set.
                Zdo.Set("vc_field_by_hand", true);
                Log.Info("Field " + Id + " taken from its Farm by hand");
                return;
            }
            // The Farm must be one of this colony's, with its room counted without this field, so
            // asking again for the Farm it already has is not refused.
            FarmSlot slot = FarmsOf(ColonyId, this).FirstOrDefault(f => f.Id == farmId);
            if (slot == null || !FieldAssignment.HasRoom(slot))
            {
                Reply(sender, "$vc_field_farm_full");
                return;
            }
            Zdo.Set("vc_field_farm", farmId);
            Zdo.Set("vc_field_by_hand", true);
            Log.Info("Field " + Id + " assigned to the Farm " + farmId);
        }

        private void Reply(long sender, string token)
        {
            // The reply goes only to the sender's peer.
            _nview.InvokeRPC(sender, RpcMessage, token);
        }

        // Applies a size change as the given sender would, for tests.
        internal void SetSizeAsForTest(long sender, int size) { RPC_SetSize(sender, size); }

        // A reply shows in whichever window is open, or else as a message on screen.
        private void RPC_Message(long sender, string token)
        {
            string text = Localization.instance.Localize(token);
            // The field window takes the message first, then the hut window, and only then a
            // centre-screen message.
            if (Gui.Windows.Field.IsOpen) { Gui.Windows.Field.ShowMessage(text); return; }
            if (Gui.Windows.Hut.IsOpen) { Gui.Windows.Hut.ShowMessage(text); return; }
            if (Player.m_localPlayer != null) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
        }

        // -------------------------------------------------------- Interactable --

        public string GetHoverText()
        {
            if (!IsValid) { return ""; }
            ColonyBuilding farm = ColonyBuilding.FindById(FarmId);
            // A null Farm gets the short "no farm" label.
            string farmLabel = FarmLabel(farm);
            string text = Words.Format("$vc_field_hover", CropName(), Size, farmLabel)
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $vc_field_open";
            return Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$vc_field_marker");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        // Opens the field window.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing; only a press opens the window.
            if (hold || !IsValid) { return false; }
            Gui.Windows.Field.OpenOn(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on a marker.
            return false;
        }
    }
}
