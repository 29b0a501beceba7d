using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Colony
{
    // A Field: a square of farmland the colony owns, marked by a sign at its corner.
    //
    // The data lives on the sign, and a Farm of the colony cares for it.
    public class FieldMarker : MonoBehaviour, Hoverable, Interactable
    {
        private const string RpcSetCrop   = "vc_FieldSetCrop";
        private const string RpcSetSize   = "vc_FieldSetSize";
        private const string RpcAssign    = "vc_FieldAssign";
        private const string RpcMessage   = "vc_FieldMessage";

        private const float TickSeconds = 5f;
        private const float TextSeconds = 1f;

        public TMP_Text TextWidget;

        private ZNetView _nview;
        /// <summary>
        /// Starts at 2 rather than TickSeconds, so the first owner check runs two seconds after the
        /// sign loads.
        /// </summary>
        private float _timer = 2f;
        private float _textTimer;
        private string _shown;
        private bool _strangerLogged;
        private Vector3? _farmSeenAt;			// where the Farm was last seen

        // How long a farm must be seen gone before the field lets it go.
        private readonly GoneTracker _farmGone = new GoneTracker(ColonyRules.GoneChecksFor(5f));

        private static readonly List<FieldMarker> s_all = new List<FieldMarker>();
        public static IReadOnlyList<FieldMarker> All => s_all;

        public bool IsValid => _nview != null && _nview.IsValid();
        public bool IsOwner => IsValid && _nview.IsOwner();

        private ZDO Zdo => IsValid ? _nview.GetZDO() : null;

        public string Id => Zdo == null ? "" : Zdo.m_uid.ToString();
        public string ColonyId => Zdo?.GetString("vc_colony_id", "") ?? "";
        public string Crop => Zdo?.GetString("vc_field_crop", "") ?? "";
        public int Size => FieldSizes.Valid(Zdo?.GetInt("vc_field_size", 5) ?? 5);
        public string FarmId => Zdo?.GetString("vc_field_farm", "") ?? "";

        // What the browser draws above it: which crop, and how big.
        public string Signature => $"{Crop}|{Size}|{FarmId}|{transform.position.x:0.0},{transform.position.z:0.0}";

        /// <summary>
        /// Registers the RPCs and joins the list only when the view is valid, so a marker whose
        /// view is not valid answers no RPC and is never counted by FarmsOf.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (!IsValid) return;

            _nview.Register<string>(RpcSetCrop, RPC_SetCrop);
            _nview.Register<int>(RpcSetSize, RPC_SetSize);
            _nview.Register<string>(RpcAssign, RPC_Assign);
            _nview.Register<string>(RpcMessage, RPC_Message);

            s_all.Add(this);

            var nt = GetComponent<WearNTear>();
            if (nt != null) nt.m_onDestroyed += () => Log.Info($"Field {Id} at {transform.position}: its sign broke (health or support)");
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
            if (_nview != null)
            {
                var gone = _nview.GetZDO();
                if (gone != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(gone.m_uid) == null)
                    Log.Info($"Field {gone.m_uid} at {transform.position} is gone from the world");
            }
        }

        private void Update()
        {
            if (!IsValid) return;

            // What it grows is looked up by the client, which is the one drawing.
            _textTimer -= Time.deltaTime;
            // Runs on every client, owner or not, since each client draws its own sign text.
            if (_textTimer <= 0f)
            {
                _textTimer = TextSeconds;
                ShowCrop();
            }

            // What it is in, and which farm cares for it, are decided by the owner.
            if (!IsOwner) return;

            // Only the owner writes the ZDO, so colony and farm choices are not fought over by
            // peers.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;

            JoinColony();
            KeepFarm();
        }

        // The plots it marks: a square of Size by Size whose corner the sign is, turned with the
        // sign, each set on the ground.
        public List<Vector3> PlotPositions()
            => new List<Vector3>(FieldGrid.Plots(CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation),
                Size, 1.25f).Select(p =>
            {
                var at = CoreVectors.U(p);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                return at;
            }));

        // ---- what grows in it ----------------------------------------------

        // Localised, because it is shown to the player. A crop that is not in the crop list
        // keeps its own name.
        public string CropName()
        {
            var crop = Crop;
            if (crop.Length == 0) return Localization.instance.Localize("$vc_field_mixed");

            var known = CropList.Crops.FirstOrDefault(c => c.Piece == crop);
            return Localization.instance.Localize(known != null ? known.NameToken : crop);
        }

        private void ShowCrop()
        {
            if (TextWidget == null) return;

            var text = CropName();
            // Setting the TMP text only on a change avoids rebuilding the mesh once a second.
            if (text == _shown) return;
            _shown = text;
            TextWidget.text = text;
        }

        // ---- which colony it belongs to -------------------------------------

        // Claimed by whichever colony's building covers the ground it was built on, while the
        // colony it is in has no town hall.
        private void JoinColony()
        {
            var home = ColonyId;
            // A colony that still has a town hall keeps its field; only a field with no colony, or
            // one whose hall is gone, may be taken over by the area's colony.
            if (home.Length > 0 && ColonyBuilding.FindTownHall(home) != null) return;

            var area = ColonyAreas.BuildingAt(transform.position);
            if (area == null) return;

            var area_colony = area.ColonyId;
            if (area_colony.Length == 0 || area_colony == home) return;

            // Only if whoever built the field may build there.
            var creator = Zdo.GetLong(ZDOVars.s_creator, 0L);
            // A creator of 0 is let through without the permission check.
            if (creator != 0L && !ColonyPermissions.MayBuildAt(area, transform.position, creator))
            {
                if (!_strangerLogged)
                    Log.Info($"Field {Id}: its builder may not manage colony {area_colony}; it stays out of it.");
                // The flag keeps the log to one line, but the check still runs on every tick, so
                // the field joins once the builder gains the right.
                _strangerLogged = true;
                return;
            }

            Zdo.Set("vc_colony_id", area_colony);
            Log.Info($"Field {Id} joined colony {area_colony}");
        }

        // ---- which Farm works it --------------------------------------------

        // The Farms the colony has, with how many fields each holds, the given field excepted.
        public static List<FarmSlot> FarmsOf(string colony, FieldMarker except = null)
            => ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == "farm" && b.ColonyId == colony && colony.Length > 0)
                .Select(b => new FarmSlot
                {
                    Id       = b.Id,
                    At       = CoreVectors.V(b.transform.position),
                    Level    = b.Level,
                    Assigned = All.Count(m => m != null && m != except && m.IsValid && m.FarmId == b.Id),
                    Finished = IsFinished(b),
                })
                .ToList();

        private static bool IsFinished(ColonyBuilding farm)
        {
            var man = farm.GetComponent<ConstructionModule>();
            return man == null || FieldAssignment.Works(man.IsBuilt, man.IsUpgrading);
        }

        // Checks that the Farm it is in may still have it: a Farm knocked down, its colony
        // changed, or one with no room left for it. A field without a Farm looks for one.
        private void KeepFarm()
        {
            var home = ColonyId;
            var hall = home.Length > 0 ? ColonyBuilding.FindTownHall(home) : null;
            if (hall == null) return;

            var farm_id = FarmId;
            var farm    = farm_id.Length > 0 ? ColonyBuilding.FindById(farm_id) : null;
            var present = farm != null && farm.ColonyId == home;

            if (present) _farmSeenAt = new Vector3?(farm.transform.position);

            // A Farm that is not loaded is not a Farm that is gone: it only counts as missing
            // where its ground is loaded.
            var visible  = farm_id.Length > 0 && !present && FarmGroundLoaded(hall);
            // Observe is fed on every owner tick while a farm id is set, so Unknown ticks, where
            // the ground is not loaded, keep a Farm that is merely out of sight from counting
            // toward being gone.
            var gone     = farm_id.Length > 0 && _farmGone.Observe(present ? Presence.Present : visible ? Presence.Absent : Presence.Unknown);
            // Fields of one Farm are ranked by Id, so every owner ranks them the same way; only
            // the first Capacity(Level) of them are held, and any beyond it is let go as full.
            var held     = present && s_all
                               .Where(m => m != null && m.IsValid && m.FarmId == farm_id)
                               .OrderBy(m => m.Id)
                               .ToList()
                               .IndexOf(this) < FieldAssignment.Capacity(farm.Level);

            var verdict = FieldKeeping.Next(farm_id.Length > 0, present, visible, gone, held, ByHand);

            // Keep and Wait end the tick here; Release and Drop clear the old Farm and then fall
            // through to choosing a new one in this same tick.
            if (verdict == FieldFarmStep.Keep || verdict == FieldFarmStep.Wait) return;

            if (verdict == FieldFarmStep.Release || verdict == FieldFarmStep.Drop)
            {
                Log.Info($"Field {Id}: its Farm {farm_id} is {(present ? "full" : "gone")}; it looks for another.");
                Zdo.Set("vc_field_farm", "");
                // Clearing ByHand on release lets the next tick choose a Farm again; a hand-set
                // field that stays marked keeps any automatic choice away.
                if (ByHand) Zdo.Set("vc_field_by_hand", false);
                // A stale place would make FarmGroundLoaded judge the next Farm by the old Farm's
                // ground.
                _farmSeenAt = null;		// the old Farm's place means nothing about the new one
            }

            // Only Farms whose FieldsModule has AutoAssign on are offered, and the field itself is
            // left out of their counts so it does not take up its own room.
            var chosen = FieldAssignment.Choose(
                FarmsOf(home, this).Where(f => ColonyBuilding.FindById(f.Id)?.GetComponent<FieldsModule>()?.AutoAssign == true).ToList(),
                CoreVectors.V(transform.position));

            // An empty result means no Farm has room, so the field stays without one until a later
            // tick.
            if (chosen.Length == 0) return;

            Zdo.Set("vc_field_farm", chosen);
            Log.Info($"Field {Id} ({CropName()}, {Size}x{Size}) joined the Farm {chosen}");
        }

        // ---- the player's changes -------------------------------------------
        //
        // Sent to the sign, which is the thing that owns the data.

        public bool ByHand => Zdo != null && Zdo.GetBool("vc_field_by_hand", false);

        // Whether the ground the Farm stands on is loaded, so that its absence means something.
        private bool FarmGroundLoaded(ColonyBuilding hall)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return false;

            // Where the Farm was last seen, if it ever was. Otherwise the hall and the four ends
            // of its radius, since a Farm is built inside its radius.
            if (_farmSeenAt.HasValue) return scene.IsAreaReady(_farmSeenAt.Value);

            // The hall's centre and four points at Radius along the x and z axes, e.g. radius 30
            // gives points 30 m north, south, east and west, and all five must be ready.
            var here   = hall.transform.position;
            var radius = HallRules.PerksAt(hall.Level).Radius;

            return scene.IsAreaReady(here)
                && scene.IsAreaReady(here + Vector3.forward * radius) && scene.IsAreaReady(here - Vector3.forward * radius)
                && scene.IsAreaReady(here + Vector3.right * radius)   && scene.IsAreaReady(here - Vector3.right * radius);
        }

        // Whether the local player may manage the colony this field is in.
        public bool LocalMayManage()
        {
            var hall = ColonyBuilding.FindTownHall(ColonyId);
            return hall != null && ColonyPermissions.LocalMayManage(hall);
        }

        public void RequestSetCrop(string crop) => _nview.InvokeRPC(RpcSetCrop, crop ?? "");
        public void RequestSetSize(int size)    => _nview.InvokeRPC(RpcSetSize, size);

        // "" takes it back from its Farm and hands it over by hand, so another Farm's order
        // cannot take it again.
        public void RequestAssign(string farmId) => _nview.InvokeRPC(RpcAssign, farmId ?? "");

        // Only the colony's manager may change it, judged on the peer running the sign.
        private bool Allowed(long sender)
        {
            var hall = ColonyBuilding.FindTownHall(ColonyId);
            if (hall != null && ColonyPermissions.SenderMayManage(hall, sender)) return true;

            Reply(sender, hall == null ? "$vc_field_no_colony" : "$vc_not_your_colony");
            return false;
        }

        private void RPC_SetCrop(long sender, string crop)
        {
            // The owner check comes first so that only the peer holding the sign answers and
            // replies with a refusal.
            if (!IsOwner || !Allowed(sender)) return;

            Zdo.Set("vc_field_crop", crop ?? "");
        }

        private void RPC_SetSize(long sender, int size)
        {
            if (!IsOwner || !Allowed(sender)) return;

            // Sizes are passed through FieldSizes.Valid again here, so a raw size from a peer is
            // never stored as is.
            Zdo.Set("vc_field_size", FieldSizes.Valid(size));
        }

        private void RPC_Assign(long sender, string farmId)
        {
            if (!IsOwner || !Allowed(sender)) return;

            // An empty id still marks the field by hand, so KeepFarm does not hand it straight
            // back to a Farm on its next tick.
            if (string.IsNullOrEmpty(farmId))
            {
                Zdo.Set("vc_field_farm", "");
                Zdo.Set("vc_field_by_hand", true);
                Log.Info($"Field {Id} taken from its Farm by hand");
                return;
            }

            // The field is left out of the count, so asking again for the Farm it already has does
            // not count it twice against the room.
            var farm = FarmsOf(ColonyId, this).FirstOrDefault(f => f.Id == farmId);
            if (farm == null || !FieldAssignment.HasRoom(farm))
            {
                Reply(sender, "$vc_field_farm_full");
                return;
            }

            Zdo.Set("vc_field_farm", farmId);
            Zdo.Set("vc_field_by_hand", true);
            Log.Info($"Field {Id} assigned to the Farm {farmId}");
        }

        private void Reply(long sender, string token) => _nview.InvokeRPC(sender, RpcMessage, token);

        // For tests: runs the size change as if it came from the given sender.
        internal void SetSizeAsForTest(long sender, int size) => RPC_SetSize(sender, size);

        // The reason goes where the one who asked is already looking: the window they used,
        // if it is open, or the centre of the screen.
        private void RPC_Message(long sender, string token)
        {
            var text = Localization.instance.Localize(token);

            if (Gui.Windows.Field.IsOpen)
            {
                Gui.Windows.Field.ShowMessage(text);
                return;
            }

            if (Gui.Windows.Hut.IsOpen)
            {
                Gui.Windows.Hut.ShowMessage(text);
                return;
            }

            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        // How a Farm is named: after the one who works it, wherever they are, or simply as a Farm.
        public static string FarmLabel(ColonyBuilding farm)
        {
            // A missing Farm gets the short no-farm label rather than an empty name.
            if (farm == null) return Localization.instance.Localize("$vc_field_no_farm_short");

            var module = farm.GetComponent<WorkerModule>();
            if (module != null)
            {
                var state = module.FindWorker(out var citizen, out var entry);
                // A worker who is Elsewhere is named from the entry, a Loaded one from the
                // citizen; any other state falls back to the plain Farm word.
                var name  = state == WorkerModule.WorkerState.Elsewhere ? entry.Name
                          : state == WorkerModule.WorkerState.Loaded    ? citizen.CitizenName
                          : "";

                if (name.Length > 0)
                    return string.Format(Localization.instance.Localize("$vc_field_farm_of"), name);
            }

            return Localization.instance.Localize("$vc_hut_farm");
        }

        // ---- Hoverable / Interactable ---------------------------------------

        public string GetHoverText()
        {
            if (!IsValid) return "";

            var farm = FarmLabel(ColonyBuilding.FindById(FarmId));
            return Localization.instance.Localize(
                   $"{string.Format(Localization.instance.Localize("$vc_field_hover"), CropName(), Size, farm)}\n" +
                   "[<color=yellow><b>$KEY_Use</b></color>] $vc_field_open");
        }

        public string GetHoverName() => Localization.instance.Localize("$vc_field_marker");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsValid) return false;

            Gui.Windows.Field.OpenOn(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
