using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// A building's job post: hires and fires its workers through the colony's Town Hall,
    /// holds the owner's switches for what its crew may plant, pick and fell, and keeps
    /// the list of work-area posts the building was given.
    /// Only the owner of the building's ZDO writes; other peers ask through RPCs.
    /// </summary>
    public class WorkerModule : MonoBehaviour
    {
        private const string AutoHireKey = "vc_autohire";
        private const string UntickedKey = "vc_unticked";
        private const string FellUntickedKey = "vc_unfelled";
        private const string PickUntickedKey = "vc_unpicked";
        private const string GrowUntickedKey = "vc_ungrown";
        private const string WoodLimitKey = "vc_wood_limit";

        private const string RpcSetTicked = "vc_SetTicked";
        private const string RpcSetFell = "vc_SetFell";
        private const string RpcSetWoodLimit = "vc_SetWoodLimit";
        private const string RpcSetPickTicked = "vc_SetPickTicked";
        private const string RpcSetGrowTicked = "vc_SetGrowTicked";
        private const string RpcHire = "vc_Hire";
        private const string RpcFire = "vc_Fire";
        private const string RpcSetAutoHire = "vc_SetAutoHire";
        private const string RpcAreaAdd = "vc_AreaAdd";
        private const string RpcAreaRemove = "vc_AreaRemove";
        private const string RpcSetAreasOnly = "vc_SetAreasOnly";
        internal const string RpcMessage = "vc_Message";

        private const float TickSeconds = 5f;
        private const float HireAnswerSeconds = 3f;

        private ColonyBuilding _building;
        private ZNetView _nview;
        private ConstructionModule _construction;

        private float _timer = 2f;  // first check shortly after the hut comes to life

        // The wait check reads the roster at most every two seconds.
        private List<string> _waitIds = new List<string>();
        private float _waitIdsAt = float.NegativeInfinity;
        private bool _waitIdsKnown;

        // Per-post trackers for a work-area post that has gone missing or names another hut,
        // and the last spot each post was seen at.
        private readonly Dictionary<string, GoneTracker> _areaGone = new Dictionary<string, GoneTracker>();
        private readonly Dictionary<string, GoneTracker> _areaNotNamed = new Dictionary<string, GoneTracker>();
        private readonly Dictionary<string, Vector3> _areaSeenAt = new Dictionary<string, Vector3>();

        public string JobId => _building.Type?.JobId;

        /// <summary>
        /// Whether the hut keeps hiring from its colony for its post — true when "AutoHire" is
        /// unset. Only the owner writes it (<see cref="RequestSetAutoHire"/>).
        /// </summary>
        public bool AutoHire => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(AutoHireKey, true);

        /// <summary>
        /// Whether this hut may take a worker: the builder's hut always, otherwise when it
        /// has no construction, is built, or is being upgraded.
        /// </summary>
        internal bool MayHire
        {
            get
            {
                return _building.TypeId == "builder_hut"
                    || _construction == null
                    || _construction.IsBuilt
                    || _construction.IsUpgrading;
            }
        }

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            _construction = GetComponent<ConstructionModule>();
            if (_nview == null || !_nview.IsValid()) return;

            _nview.Register(RpcHire, new Action<long>(OnHire));
            _nview.Register(RpcFire, new Action<long>(OnFire));
            _nview.Register<bool>(RpcSetAutoHire, new Action<long, bool>(OnSetAutoHire));
            _nview.Register<string>(RpcMessage, new Action<long, string>(OnMessage));
            _nview.Register<string, bool>(RpcSetTicked, new Action<long, string, bool>(OnSetTicked));
            _nview.Register<string, bool>(RpcSetFell, (s, kind, fell) => SetTicked(s, FellUntickedKey, kind, fell));
            _nview.Register<int>(RpcSetWoodLimit, new Action<long, int>(OnSetWoodLimit));
            _nview.Register<string, bool>(RpcSetPickTicked, new Action<long, string, bool>(OnSetPickTicked));
            _nview.Register<string, bool>(RpcSetGrowTicked, new Action<long, string, bool>(OnSetGrowTicked));
            _nview.Register<string, UnityEngine.Vector3>(RpcAreaAdd, new Action<long, string, UnityEngine.Vector3>(OnAreaAdd));
            _nview.Register<string>(RpcAreaRemove, new Action<long, string>(OnAreaRemove));
            _nview.Register<bool>(RpcSetAreasOnly, new Action<long, bool>(OnSetAreasOnly));
        }

        /// <summary>Every few seconds on the owner: hire when there is room and hiring is on,
        /// then keep the list of work areas (<see cref="KeepAreas"/>).</summary>
        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;
            if (AutoHire && MayHire && HasRoom) TryHire();
            KeepAreas();
        }

        // ---------- pointing a hut at its places of work ----------

        /// <summary>The spots where this hut's posts were last seen, by post id.</summary>
        private Dictionary<string, Vec3> SavedSpots => AreaSpots.Parse(Saved("vc_areas_at"));

        /// <summary>Saves where a post stands, unless it is already saved within half a metre.</summary>
        private void RememberSpot(string postId, Vector3 at)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || string.IsNullOrEmpty(postId) || at == Vector3.zero) return;
            var spots = SavedSpots;
            if (spots.TryGetValue(postId, out var old) && Utils.DistanceXZ(new Vector3(old.X, 0f, old.Z), at) < 0.5f) return;
            spots[postId] = new Vec3(at.x, 0f, at.z);
            _nview.GetZDO().Set("vc_areas_at", AreaSpots.Save(spots));
        }

        /// <summary>The work-area posts this hut holds.</summary>
        public List<string> GivenAreas => AreaList.Parse(Saved("vc_areas"));

        /// <summary>Whether the crew works only inside its areas; unset falls back to the job's default.</summary>
        public bool AreasOnly
        {
            get
            {
                var saved = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt("vc_areas_only", -1) : -1;
                return VikingColonies.Core.AreasOnly.Works(JobId, saved >= 0 ? saved == 1 : (bool?)null);
            }
        }

        public void RequestSetAreasOnly(bool only)
        {
            _nview.InvokeRPC(RpcSetAreasOnly, only);
        }

        private void OnSetAreasOnly(long sender, bool only)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            _nview.GetZDO().Set("vc_areas_only", only ? 1 : 0);
            Log.Info(_building.TypeId + " " + _building.Id + ": only in its areas " + (only ? "on" : "off"));
        }

        /// <summary>The sapling crops this hut's crew may not plant.</summary>
        public HashSet<string> GrowUnticked => TickList.Parse(Saved(GrowUntickedKey));

        /// <summary>A bush is switched under its crop entry; anything else under its own name.</summary>
        public void RequestSetGrowTicked(string crop, bool ticked)
        {
            var info = CropList.Crops.FirstOrDefault(c => c.Piece == crop);
            if (info != null && info.IsBush)
            {
                _nview.InvokeRPC(RpcSetGrowTicked,
                    CropChoice.Entry(info), !CropChoice.EntrySaved(info, ticked));
                return;
            }
            RequestSetGrowTickedRaw(crop, ticked);
        }

        private void RequestSetGrowTickedRaw(string crop, bool ticked)
        {
            _nview.InvokeRPC(RpcSetGrowTicked, crop, ticked);
        }

        public HashSet<string> Unticked => TickList.Parse(Saved(UntickedKey));
        public HashSet<string> PickUnticked => TickList.Parse(Saved(PickUntickedKey));

        /// <summary>Switches a sapling on or off for this hut's crew; written on the hut's own ZDO.</summary>
        public void RequestSetTicked(string sapling, bool ticked)
        {
            _nview.InvokeRPC(RpcSetTicked, sapling, ticked);
        }

        /// <summary>Switches a forage item, saved under its forage kind's entry.</summary>
        public void RequestSetPickTicked(string item, bool ticked)
        {
            var kind = ForageList.Kind(item);
            if (kind == null) return;
            _nview.InvokeRPC(RpcSetPickTicked, ForageChoice.Entry(kind), !ForageChoice.EntrySaved(kind, ticked));
        }

        private void OnSetGrowTicked(long sender, string crop, bool ticked)
        {
            SetTicked(sender, GrowUntickedKey, crop, ticked);
        }

        private void OnSetTicked(long sender, string sapling, bool ticked)
        {
            SetTicked(sender, UntickedKey, sapling, ticked);
        }

        private void OnSetPickTicked(long sender, string item, bool ticked)
        {
            SetTicked(sender, PickUntickedKey, item, ticked);
        }

        private void SetTicked(long sender, string key, string name, bool ticked)
        {
            if (!_nview.IsOwner() || string.IsNullOrEmpty(name)) return;
            if (!Allowed(sender)) return;
            var list = TickList.Parse(Saved(key));
            if (ticked) list.Remove(name);   // a tick takes the name off the list of excluded ones
            else list.Add(name);
            _nview.GetZDO().Set(key, TickList.Save(list));
        }

        private string Saved(string key)
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(key, "") : "";
        }

        #region hiring: the Town Hall's roster, into this hut's ZDO

        // Capacity: a watchtower takes as many guards as its level gives, a storehouse as
        // many couriers; everything else is one worker.
        public int Capacity
        {
            get
            {
                if (_building == null) return 1;
                if (_building.TypeId == "watchtower")
                    return GuardLevels.Guards(_building.WorkLevel);
                if (_building.IsStorehouse)
                    return CourierRules.Couriers(_building.WorkLevel);
                return 1;
            }
        }

        /// <summary>The loaded citizens whose recorded workplace is this hut, ordered by name,
        /// and the Town Hall roster's workers of this hut that are not loaded. False when the
        /// Town Hall is not loaded and the loaded workers do not already fill the hut.</summary>
        public bool Workers(out List<Citizen> loaded, out List<RosterEntry> elsewhere)
        {
            var my = _building.Id;
            loaded = Citizen.All
                .Where(c => c != null
                            && c.Record.Workplace == my)
                .OrderBy(c => c.CitizenName, StringComparer.Ordinal)
                .ToList();
            elsewhere = new List<RosterEntry>();
            var townHall = ColonyBuilding.FindTownHall(_building.ColonyId);
            var roster = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
            if (roster == null) return loaded.Count >= Capacity || string.IsNullOrEmpty(_building.ColonyId);
            var here = new HashSet<string>(loaded.Select(c => c.Id));
            elsewhere = roster.Roster.WorkersOf(my)
                .Where(e => !here.Contains(e.CitizenId))
                .ToList();
            return true;
        }

        /// <summary>Whether the citizen waits at this hut while it is below its level.</summary>
        public bool Waits(string citizenId)
        {
            if (_building == null || string.IsNullOrEmpty(citizenId) || _building.WorkLevel >= _building.Level) return false;
            if (Time.time - _waitIdsAt >= 2f)
            {
                _waitIdsAt = Time.time;
                _waitIds.Clear();
                _waitIdsKnown = Workers(out var loaded, out var elsewhere);
                _waitIds.AddRange(loaded.Select(c => c.Id));
                _waitIds.AddRange(elsewhere.Select(e => e.CitizenId));
            }
            return _waitIdsKnown && WorkerPlaces.Waits(_waitIds, citizenId, Capacity);
        }

        /// <summary>Whether the roster is known and the hut has a free place.</summary>
        public bool HasRoom => Workers(out var loaded, out var elsewhere) && loaded.Count + elsewhere.Count < Capacity;

        /// <summary>Sends the add or remove of a work-area post to the hut's owner.</summary>
        internal void RequestAddArea(string postId, Vector3 at)
        {
            OwnerSend.Invoke(_nview, RpcAreaAdd, postId ?? "", at);
        }

        internal void RequestRemoveArea(string postId)
        {
            OwnerSend.Invoke(_nview, RpcAreaRemove, postId ?? "");
        }

        private bool AreaFinished
        {
            get
            {
                return _construction == null || FieldAssignment.Works(_construction.IsBuilt, _construction.IsUpgrading);
            }
        }

        private void OnAreaAdd(long sender, string postId, Vector3 at)
        {
            if (!_nview.IsOwner() || string.IsNullOrEmpty(postId)) return;
            if (!RecordCodec.IsFinite(at.x, at.y, at.z)) return;
            var areas = GivenAreas;
            if (areas.Contains(postId)) return;   // already listed; nothing to decide
            var post = AreaPost.Find(postId);
            if (post != null && !AreaKeeping.HutTakes(post.HutId, _building.Id)) return;
            if (!AreaAssignment.HasRoom(_building.WorkLevel, areas.Count, AreaFinished))
            {
                // A claim that does not fit turns the post back.
                Log.Info($"{_building.TypeId} {_building.Id}: no room for the work area {postId} " +
                         $"({areas.Count} of {AreaAssignment.Capacity(_building.WorkLevel)}); turned back");
                post?.RequestTurnedBack(_building.Id);
                return;
            }
            areas.Add(postId);
            _nview.GetZDO().Set("vc_areas", AreaList.Save(areas));
            // Remember where the post stood: the loaded post when it is here, else the
            // position the sender gave.
            RememberSpot(postId, post != null ? post.transform.position : at);
            Log.Info($"{_building.TypeId} {_building.Id} lists the work area {postId} ({areas.Count} of {AreaAssignment.Capacity(_building.WorkLevel)})");
            SagaOnce();
        }

        private void OnAreaRemove(long sender, string postId)
        {
            if (!_nview.IsOwner() || string.IsNullOrEmpty(postId)) return;
            // A post that still names this hut stays on its list.
            var post = AreaPost.Find(postId);
            if (post != null && post.HutId == _building.Id) return;
            DropArea(postId, "taken from it");
        }

        private void DropArea(string postId, string why)
        {
            var areas = GivenAreas;
            if (!areas.Remove(postId)) return;
            _nview.GetZDO().Set("vc_areas", AreaList.Save(areas));
            // A dropped post clears its remembered spot too.
            var seen = SavedSpots;
            if (seen.Remove(postId)) _nview.GetZDO().Set("vc_areas_at", AreaSpots.Save(seen));
            _areaGone.Remove(postId);
            _areaNotNamed.Remove(postId);
            _areaSeenAt.Remove(postId);
            Log.Info($"{_building.TypeId} {_building.Id} dropped the work area {postId} ({why})");
        }

        /// <summary>The first time a garden or wood hut holds a work area, a saga line names
        /// its worker — once per hut.</summary>
        private void SagaOnce()
        {
            var zdo = _nview.GetZDO();
            if (zdo.GetBool("vc_area_saga", false)) return;
            var use = AreaAssignment.UseFor(JobId);
            if (use != AreaUse.Garden && use != AreaUse.Wood) return;
            string worker;
            switch (FindWorker(out var loaded, out var elsewhere))
            {
                case WorkerState.Elsewhere: worker = elsewhere.Name; break;
                case WorkerState.Loaded: worker = loaded.CitizenName; break;
                default: worker = ""; break;
            }
            if (worker.Length == 0) return;
            Saga.Tell(_building, _building.ColonyId, use == AreaUse.Garden ? "garden" : "wood", worker);
            zdo.Set("vc_area_saga", true);
        }

        /// <summary>Keeps the hut's list of work areas: each tick every post is seen as
        /// present, missing (its ground is loaded but it is not there) or unknown, and
        /// whether it still names this hut; <see cref="AreaKeeping.HutKeeps"/> decides
        /// from the trackers whether the post stays.</summary>
        private void KeepAreas()
        {
            var areas = GivenAreas;
            if (areas.Count == 0) return;
            var mine = _building.Id;
            Dictionary<string, Vec3> seen = null;   // parsed once this call, only if a post needs a spot
            foreach (var postId in areas)
            {
                var post = AreaPost.Find(postId);
                if (post != null) { _areaSeenAt[postId] = post.transform.position; RememberSpot(postId, post.transform.position); }
                var loaded = false;
                if (post == null)
                {
                    if (seen == null) seen = SavedSpots;
                    loaded = _areaSeenAt.TryGetValue(postId, out var here) ? AreaPost.GroundLoaded(here)
                           : seen.TryGetValue(postId, out var spot) ? AreaPost.GroundLoaded(new UnityEngine.Vector3(spot.X, 0f, spot.Z))
                           : ReachLoaded();
                }
                var gone = Tracker(_areaGone, postId).Observe(post != null
                    ? Presence.Present
                    : (loaded ? Presence.Gone : Presence.Unknown));
                var notNamed = Tracker(_areaNotNamed, postId).Observe(post == null ? Presence.Unknown
                    : (post.HutId == mine ? Presence.Present : Presence.Gone));
                if (!AreaKeeping.HutKeeps(post != null, post != null ? post.HutId : "", mine, loaded, gone, notNamed))
                    DropArea(postId, post != null ? "it names '" + post.HutId + "' now" : "its first post is gone");
            }
        }

        private static GoneTracker Tracker(Dictionary<string, GoneTracker> trackers, string id)
        {
            if (!trackers.TryGetValue(id, out var t)) trackers[id] = t = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));
            return t;
        }

        private bool ReachLoaded()
        {
            // The ring an unseen post could stand on, for this hut's number of work areas.
            var reach = AreaKeeping.UnseenPostRing(WorkAreas.Of(_building).GetValueOrDefault(),
                ColonyConfig.AreaMaxDistance.Value, ColonyConfig.AreaMaxSide.Value);
            var centre = transform.position;
            return AreaPost.GroundLoaded(centre)
                && AreaPost.GroundLoaded(centre + UnityEngine.Vector3.forward * reach)
                && AreaPost.GroundLoaded(centre - UnityEngine.Vector3.forward * reach)
                && AreaPost.GroundLoaded(centre + UnityEngine.Vector3.right * reach)
                && AreaPost.GroundLoaded(centre - UnityEngine.Vector3.right * reach);
        }

        /// <summary>Tree kinds this hut's crew may not fell.</summary>
        public HashSet<string> Unfelled => TickList.Parse(Saved(FellUntickedKey));

        /// <summary>A hut's lumber cap as saved: 0 when none is set.</summary>
        public int WoodLimit
        {
            get => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(WoodLimitKey, 0) : 0;
        }

        public void RequestSetWoodLimit(int limit)
        {
            _nview.InvokeRPC(RpcSetWoodLimit, limit);
        }

        private void OnSetWoodLimit(long sender, int limit)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            _nview.GetZDO().Set(WoodLimitKey, Array.IndexOf(VikingColonies.Core.WoodLimit.Options, limit) >= 0 ? limit : 0);
        }

        /// <summary>Switch a whole tree kind on or off for felling.</summary>
        public void RequestSetFell(string kind, bool fell)
        {
            _nview.InvokeRPC(RpcSetFell, kind, fell);
        }

        public WorkerState FindWorker(out Citizen loaded, out RosterEntry elsewhere)
        {
            var my = _building.Id;
            loaded = Citizen.All
                .Where(c => c != null
                            && c.Record.Workplace == my)
                .OrderBy(c => c.CitizenName, StringComparer.Ordinal)
                .FirstOrDefault();
            elsewhere = null;
            if (loaded != null) return WorkerState.Loaded;
            var townHall = ColonyBuilding.FindTownHall(_building.ColonyId);
            var roster = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
            if (roster == null)
                return string.IsNullOrEmpty(_building.ColonyId) ? WorkerState.None : WorkerState.Unknown;
            elsewhere = roster.Roster.WorkerOf(my);
            return elsewhere != null ? WorkerState.Elsewhere : WorkerState.None;
        }

        /// <summary>Until this time a hire that was asked for is still awaited.</summary>
        private float _hirePendingUntil;

        public void RequestHire() { _nview.InvokeRPC(RpcHire); }
        public void RequestFire() { _nview.InvokeRPC(RpcFire); }
        public void RequestSetAutoHire(bool on) { _nview.InvokeRPC(RpcSetAutoHire, on); }

        /// <summary>
        /// Hires directly on the owner, for tests: null when the hire was asked for,
        /// otherwise the refusal.
        /// </summary>
        internal string HireForTest()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return "not this hut's owner";
            return TryHire();
        }

        private void OnHire(long sender)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            var refusal = TryHire();
            if (refusal != null) Reply(sender, refusal);
        }

        private void OnFire(long sender)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            var refusal = TryFire();
            if (refusal != null) Reply(sender, refusal);
        }

        private void OnSetAutoHire(long sender, bool on)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            _nview.GetZDO().Set(AutoHireKey, on);
        }

        /// <summary>Gate for the owner's acts: the sender must be allowed to manage this
        /// building (<see cref="ColonyPermissions.SenderMayManage"/>); a refusal is answered
        /// to the sender.</summary>
        private bool Allowed(long sender)
        {
            if (ColonyPermissions.SenderMayManage(_building, sender)) return true;
            Reply(sender, "$vc_not_your_colony");
            return false;
        }

        private void OnMessage(long sender, string token)
        {
            Windows.Reply(Localization.instance.Localize(token));
        }

        private void Reply(long sender, string token)
        {
            _nview.InvokeRPC(sender, RpcMessage, token);
        }

        /// <summary>Null did the hiring; otherwise the refusal's token.</summary>
        private string TryHire()
        {
            if (string.IsNullOrEmpty(_building.ColonyId)) return "$vc_build_near_town_hall";
            if (!MayHire) return "$vc_not_built";
            if (!Workers(out var loaded, out var elsewhere)) return "$vc_town_hall_not_loaded";
            if (loaded.Count + elsewhere.Count >= Capacity)
                return Capacity <= 1 ? "$vc_has_worker" : "$vc_places_taken";
            if (Time.time < _hirePendingUntil) return "$vc_hire_pending";
            var pick = ColonyRules.PickWorker(Ground(transform.position), _building.ColonyId,
                Citizen.All.Where(c => c != null)
                    .Select(c => new CitizenInfo(c.Record.Id, c.Record.ColonyId, c.Record.Workplace,
                                                 Ground(c.transform.position), c.Record.Calling)),
                JobId);
            if (pick == null)
                return "$vc_no_jobless";
            var chosen = Citizen.All.First(c => c != null && c.Record.Id == pick);
            chosen.RequestEmploy(_building, JobId);
            _hirePendingUntil = Time.time + HireAnswerSeconds;
            Log.Info("Asked " + chosen.CitizenName + " to work at " + _building.TypeId + " " + _building.Id);
            return null;
        }

        /// <summary>
        /// Releases the post: auto-hire is switched off before the workers are let go,
        /// so the next tick does not hire them back. The owning peer only.
        /// </summary>
        internal void LetGo()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(AutoHireKey, false);
            Workers(out var loaded, out _);
            foreach (var worker in loaded) worker.RequestUnemploy(_building.Id);
        }

        /// <summary>Null did the firing; otherwise its refusal's token.</summary>
        private string TryFire()
        {
            Workers(out var loaded, out var elsewhere);
            if (loaded.Count == 0)
                return elsewhere.Count > 0 ? "$vc_worker_far" : "$vc_no_worker";
            // The last of the loaded workers, by name order.
            var chosen = loaded[loaded.Count - 1];
            // Firing switches auto-hire off, so the hut does not hire straight away again.
            var wasOn = AutoHire;
            if (wasOn) _nview.GetZDO().Set(AutoHireKey, false);
            chosen.RequestUnemploy(_building.Id);
            Log.Info(chosen.CitizenName + " was fired from " + _building.TypeId + " " + _building.Id);
            return wasOn ? "$vc_fired_autohire_off" : null;
        }

        #endregion

        private static GroundPoint Ground(UnityEngine.Vector3 v) => new GroundPoint(v.x, v.z);

        public enum WorkerState
        {
            None,
            Loaded,
            Elsewhere,
            Unknown
        }
    }
}
