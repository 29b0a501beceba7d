using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Colony logic for a building that employs people: hiring, firing, auto-hire and the
    /// lists of what its workers may plant, fell, pick and grow.
    ///
    /// Requests are sent by a player's machine and run by the owner. The reply is a token;
    /// the requester's own machine localizes it.
    /// </summary>
    public class WorkerModule : MonoBehaviour
    {
        public enum WorkerState { None, Loaded, Elsewhere, Unknown }

        /// <summary>The job this building employs its people in, from its type — null when
        /// the type has none.</summary>
        public string JobId => _building.Type?.JobId;

        private ColonyBuilding _building;
        private ZNetView _nview;
        private ConstructionModule _construction;
        private float _hirePendingUntil;
        /// <summary>
        /// The first auto-hire check comes two seconds after spawn rather than a full tick later.
        /// </summary>
        private float _timer = 2f;

        private const string AutoHireKey = "vc_autohire";
        private const string UntickedKey = "vc_unticked";
        private const string UnfelledKey = "vc_unfelled";
        private const string WoodLimitKey = "vc_wood_limit";
        private const string RpcSetFell = "vc_SetFell";
        private const string RpcSetWoodLimit = "vc_SetWoodLimit";
        private const string RpcHire = "vc_Hire";
        private const string RpcFire = "vc_Fire";
        private const string RpcSetAutoHire = "vc_SetAutoHire";
        private const float TickSeconds = 5f;
        /// <summary>
        /// After a worker is asked, further hires are refused for this long so the same place is
        /// not offered twice before the answer arrives.
        /// </summary>
        private const float HireAnswerSeconds = 3f;

        /// <summary>A building with fewer people than its places asks for one every few
        /// seconds while the switch is on; firing switches it off.</summary>
        public bool AutoHire =>
            _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(AutoHireKey, true);

        /// <summary>The builder's hut may always hire; everything else once it is built or
        /// while it is being upgraded.</summary>
        internal bool MayHire =>
            _building.TypeId == "builder_hut" || _construction == null || _construction.IsBuilt || _construction.IsUpgrading;

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            _construction = GetComponent<ConstructionModule>();
            if (_nview == null || !_nview.IsValid()) return;
            _nview.Register(RpcHire, OnHire);
            _nview.Register(RpcFire, OnFire);
            _nview.Register<bool>(RpcSetAutoHire, OnSetAutoHire);
            _nview.Register<string>(RpcMessage, OnMessage);
            _nview.Register<string, bool>(RpcSetTicked, OnSetTicked);
            // Felling shares the generic tick handler and only differs in which ZDO key it writes.
            _nview.Register<string, bool>(RpcSetFell, (sender, kind, fell) => SetTicked(sender, UnfelledKey, kind, fell));
            _nview.Register<int>(RpcSetWoodLimit, OnSetWoodLimit);
            _nview.Register<string, bool>(RpcSetPickTicked, OnSetPickTicked);
            _nview.Register<string, bool>(RpcSetGrowTicked, OnSetGrowTicked);
        }

        // ---- which saplings, trees, forage and crops the workers may use ----

        private const string RpcSetTicked = "vc_SetTicked";

        /// <summary>
        /// The stored lists hold what is switched off; anything not named there is allowed.
        /// </summary>
        public HashSet<string> Unticked => TickList.Parse(Saved(UntickedKey));

        /// <summary>What the foragers may pick.</summary>
        private const string PickUntickedKey = "vc_unpicked";
        private const string RpcSetPickTicked = "vc_SetPickTicked";
        private const string GrowUntickedKey = "vc_ungrown";
        private const string RpcSetGrowTicked = "vc_SetGrowTicked";

        public HashSet<string> PickUnticked => TickList.Parse(Saved(PickUntickedKey));

        public void RequestSetTicked(string sapling, bool ticked) => _nview.InvokeRPC(RpcSetTicked, sapling, ticked);

        public HashSet<string> Unfelled => TickList.Parse(Saved(UnfelledKey));

        /// <summary>The wood limit chosen for this building — 0 when none is set.</summary>
        public int WoodLimit => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetInt(WoodLimitKey, 0) : 0;

        public void RequestSetWoodLimit(int limit) => _nview.InvokeRPC(RpcSetWoodLimit, limit);

        public void RequestSetFell(string kind, bool fell) => _nview.InvokeRPC(RpcSetFell, kind, fell);

        private void OnSetWoodLimit(long sender, int limit)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            // Only limits in WoodLimit.Options are kept; any other value sent is stored as 0,
            // meaning no limit.
            _nview.GetZDO().Set(WoodLimitKey, Array.IndexOf(VikingColonies.Core.WoodLimit.Options, limit) >= 0 ? limit : 0);
        }

        /// <summary>Only items the forage list knows are sent, under their entry's name.</summary>
        public void RequestSetPickTicked(string item, bool ticked)
        {
            var kind = ForageList.Kind(item);
            if (kind == null) return;
            // The flag is inverted because the stored list records what is unticked.
            _nview.InvokeRPC(RpcSetPickTicked, ForageChoice.Entry(kind), !ForageChoice.EntrySaved(kind, ticked));
        }

        public HashSet<string> GrowUnticked => TickList.Parse(Saved(GrowUntickedKey));

        public void RequestSetGrowTicked(string crop, bool ticked)
        {
            // A bush's tick is stored on its entry rather than on the piece itself.
            var info = System.Linq.Enumerable.FirstOrDefault(CropList.Crops, c => c.Piece == crop);
            // Crops not in the list, or not bushes, are sent under the piece name itself.
            if (info != null && info.IsBush)
            {
                _nview.InvokeRPC(RpcSetGrowTicked, CropChoice.Entry(info), !CropChoice.EntrySaved(info, ticked));
                return;
            }
            RequestSetGrowTickedRaw(crop, ticked);
        }

        private void RequestSetGrowTickedRaw(string crop, bool ticked) => _nview.InvokeRPC(RpcSetGrowTicked, crop, ticked);

        private void OnSetGrowTicked(long sender, string crop, bool ticked) => SetTicked(sender, GrowUntickedKey, crop, ticked);

        private void OnSetTicked(long sender, string sapling, bool ticked) => SetTicked(sender, UntickedKey, sapling, ticked);
        private void OnSetPickTicked(long sender, string item, bool ticked) => SetTicked(sender, PickUntickedKey, item, ticked);

        private void SetTicked(long sender, string key, string name, bool ticked)
        {
            // An empty name is dropped before any check that could answer the sender.
            if (!_nview.IsOwner() || string.IsNullOrEmpty(name) || !Allowed(sender)) return;
            var set = TickList.Parse(Saved(key));
            // Ticking removes the name and unticking adds it; repeating either leaves the set
            // unchanged.
            if (ticked) set.Remove(name); else set.Add(name);
            _nview.GetZDO().Set(key, TickList.Save(set));
        }

        /// <summary>
        /// A missing or invalid net view reads as an empty list, so everything counts as allowed.
        /// </summary>
        private string Saved(string key) =>
            _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(key, "") : "";

        // ---- who works here ----

        /// <summary>A watchtower employs its level's guards, a storehouse its level's
        /// couriers, every other building a single worker.</summary>
        public int Capacity =>
            _building == null ? 1
            : _building.TypeId == "watchtower" ? GuardLevels.Guards(_building.Level)
            : _building.IsStorehouse ? CourierRules.Couriers(_building.Level) : 1;

        /// <summary>This building's people.
        /// `loaded` are loaded right now; `elsewhere` are on the roster but not loaded.
        /// While the hall is not around to be asked, true only if the loaded ones fill the
        /// places or the building belongs to no colony.</summary>
        public bool Workers(out List<Citizen> loaded, out List<RosterEntry> elsewhere)
        {
            var id = _building.Id;
            // Name order keeps the list stable across calls, which TryFire relies on when it takes
            // the last one.
            loaded = Citizen.All.Where(c => c != null && c.Record.Workplace == id)
                .OrderBy(c => c.CitizenName, StringComparer.Ordinal).ToList();
            elsewhere = new List<RosterEntry>();

            var hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            var m = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Without a hall the roster cannot be read, so true here means the count is known to
            // be enough, not that it is complete.
            if (m == null) return loaded.Count >= Capacity || string.IsNullOrEmpty(_building.ColonyId);
            var here = new HashSet<string>(loaded.Select(c => c.Id));
            // Roster entries already loaded are skipped, so nobody is counted twice.
            elsewhere = m.Roster.WorkersOf(id).Where(e => !here.Contains(e.CitizenId)).ToList();
            return true;
        }

        /// <summary>
        /// False also when the hall cannot be asked and the loaded workers leave places open, which
        /// blocks hiring rather than risking too many workers.
        /// </summary>
        public bool HasRoom => Workers(out var loaded, out var elsewhere) && loaded.Count + elsewhere.Count < Capacity;

        public WorkerState FindWorker(out Citizen loaded, out RosterEntry elsewhere)
        {
            var id = _building.Id;
            loaded = Citizen.All.Where(c => c != null && c.Record.Workplace == id)
                .OrderBy(c => c.CitizenName, StringComparer.Ordinal).FirstOrDefault();
            elsewhere = null;
            if (loaded != null) return WorkerState.Loaded;

            var hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            var m = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // No colony means no worker at all; a colony whose hall is not loaded leaves the
            // answer unknown.
            if (m == null) return string.IsNullOrEmpty(_building.ColonyId) ? WorkerState.None : WorkerState.Unknown;
            elsewhere = m.Roster.WorkerOf(id);
            return elsewhere != null ? WorkerState.Elsewhere : WorkerState.None;
        }

        public void RequestHire()     => _nview.InvokeRPC(RpcHire);
        public void RequestFire()     => _nview.InvokeRPC(RpcFire);
        public void RequestSetAutoHire(bool on) => _nview.InvokeRPC(RpcSetAutoHire, on);

        // ---- executed on the owner's machine ----

        private void OnHire(long sender)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            var reply = TryHire();
            if (reply != null) Reply(sender, reply);
        }

        private void OnFire(long sender)
        {
            if (!_nview.IsOwner() || !Allowed(sender)) return;
            var reply = TryFire();
            if (reply != null) Reply(sender, reply);
        }

        private void OnSetAutoHire(long sender, bool on)
        {
            // A request from someone not allowed is answered with a refusal, and nothing is
            // written.
            if (_nview.IsOwner() && Allowed(sender)) _nview.GetZDO().Set(AutoHireKey, on);
        }

        /// <summary>An ask is accepted only from those who may manage the colony; anyone
        /// else is told so.</summary>
        private bool Allowed(long sender)
        {
            if (ColonyPermissions.SenderMayManage(_building, sender)) return true;
            // The refusal goes back to the sender, so the caller only has to return.
            Reply(sender, "$vc_not_your_colony");
            return false;
        }

        private void OnMessage(long sender, string token) => Gui.Windows.Reply(Localization.instance.Localize(token));

        internal const string RpcMessage = "vc_Message";

        private void Reply(long sender, string token) => _nview.InvokeRPC(sender, RpcMessage, token);

        /// <summary>Returns a localization token describing why no one was asked, or null
        /// once a worker was asked.</summary>
        private string TryHire()
        {
            if (string.IsNullOrEmpty(_building.ColonyId)) return "$vc_build_near_town_hall";
            if (!MayHire) return "$vc_not_built";
            if (!Workers(out var loaded, out var elsewhere)) return "$vc_town_hall_not_loaded";
            var taken = loaded.Count + elsewhere.Count;
            // Buildings with several places and single-worker buildings get different refusal
            // tokens.
            if (taken >= Capacity) return Capacity > 1 ? "$vc_places_taken" : "$vc_has_worker";
            // Checked after the capacity tests, so a full building answers "taken" even while a
            // hire is pending.
            if (Time.time < _hirePendingUntil) return "$vc_hire_pending";

            var pick = ColonyRules.PickWorker(Ground(transform.position), _building.ColonyId,
                Citizen.All.Where(c => c != null)
                .Select(c => new CitizenInfo(c.Record.Id, c.Record.ColonyId, c.Record.Workplace, Ground(c.transform.position), c.Record.Calling)),
                JobId);
            if (pick == null) return "$vc_no_jobless";

            // The pick comes from this same list, so First is expected to find it.
            var chosen = Citizen.All.First(c => c != null && c.Record.Id == pick);
            chosen.RequestEmploy(_building, JobId);
            // The wait starts only once a worker was actually asked.
            _hirePendingUntil = Time.time + HireAnswerSeconds;
            Log.Info("Asked " + chosen.CitizenName + " to work at " + _building.TypeId + " " + _building.Id);
            return null;
        }

        /// <summary>Switches auto-hire off, then lets every loaded worker go. Runs only on
        /// the owner's machine.</summary>
        internal void LetGo()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(AutoHireKey, false);
            // The result is ignored: only loaded workers can be let go here, and roster entries
            // elsewhere stay.
            Workers(out var loaded, out _);
            foreach (var c in loaded) c.RequestUnemploy(_building.Id);
        }

        /// <summary>Fires the last loaded worker in name order and, if the switch was on,
        /// switches auto-hire off so the building stays empty until someone hires again.</summary>
        private string TryFire()
        {
            Workers(out var loaded, out var elsewhere);
            // A worker on the roster who is not loaded cannot be fired from here.
            if (loaded.Count == 0) return elsewhere.Count > 0 ? "$vc_worker_far" : "$vc_no_worker";

            var c = loaded[loaded.Count - 1];
            var wasAuto = AutoHire;
            // Switched off before the worker leaves, so the next auto-hire tick does not refill
            // the place at once.
            if (wasAuto) _nview.GetZDO().Set(AutoHireKey, false);
            c.RequestUnemploy(_building.Id);
            Log.Info(c.CitizenName + " was fired from " + _building.TypeId + " " + _building.Id);
            // Null means nothing to report when auto-hire was already off.
            return wasAuto ? "$vc_fired_autohire_off" : null;
        }

        private void Update()
        {
            // Only the owner auto-hires, so no two machines hire for the same building.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;

            // HasRoom comes last because it walks every citizen and the roster.
            if (AutoHire && MayHire && HasRoom) TryHire();
        }

        private static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);
    }
}
