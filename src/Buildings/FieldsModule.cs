using System.Collections.Generic;
using System.Linq;
using VikingColonies.Colony;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Farm settings: how many fields are worked, and whether the hut decides which.
    /// </summary>
    public class FieldsModule : MonoBehaviour
    {
        private const string RpcSetAuto = "vc_SetFieldsAuto";
        private ColonyBuilding _building;
        private ZNetView _nview;
        private Dictionary<string, int> _working;
        private float _workingAt = float.NegativeInfinity;
        /// <summary>
        /// WorkingStock is cached this long, so several reads in one page refresh share one count.
        /// </summary>
        private const float WorkingSeconds = 2;

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;
            _nview.Register<bool>(RpcSetAuto, (sender, on) => Set(sender, "vc_fields_auto", on));
        }

        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>Whether the hut decides which fields get worked, or the Leader does.</summary>
        public bool AutoAssign => Zdo?.GetBool("vc_fields_auto", true) ?? true;

        /// <summary>How many fields are worked at once, by this hut's level.</summary>
        public int Capacity => FieldAssignment.Capacity(_building != null ? _building.Level : 1);

        /// <summary>This farm's fields, in a stable order the page can rely on.</summary>
        public List<FieldMarker> Fields()
        {
            var farm = _building != null ? _building.Id : "";
            return FieldMarker.All
                .Where(m => m != null && m.IsValid && farm.Length > 0 && m.FarmId == farm)
                .OrderBy(m => m.Id)
                .ToList();
        }

        /// <summary>Asks to switch automatic assignment on or off.</summary>
        public void RequestSetAutoAssign(bool on) => _nview.InvokeRPC(RpcSetAuto, on);

        /// <summary>
        /// What is seeded or planted on this farm's own fields and not yet grown, by crop.
        /// Recomputed on a short timer, not on every play frame (spec §12.1).
        /// </summary>
        public IReadOnlyDictionary<string, int> WorkingStock()
        {
            if (_working != null && Time.time - _workingAt < WorkingSeconds) return _working;
            // A field with a crop of its own counts for that crop; any other counts for what this
            // hut is set to plant.
            IEnumerable<CropInfo> ticked = CropList.For(_building).Where(l => l.Ticked).Select(l => l.Crop).ToList();
            _working = Core.WorkingStock.OfFarm(Fields().Select(m =>
            {
                var planted = m.Crop.Length > 0 ? CropList.Crops.FirstOrDefault(c => c.Piece == m.Crop) : null;
                // A field of side Size holds Size squared cells less one, e.g. 8 seeds for a field
                // of side 3.
                var seeds = m.Size * m.Size - 1;
                return new FieldSeeds(seeds, planted != null ? new[] { planted } : ticked);
            }));
            _workingAt = Time.time;
            return _working;
        }

        private void Set(long sender, string key, bool on)
        {
            // Only the owner writes the ZDO; the permission check then runs against the sender who
            // asked.
            if (_nview == null || !_nview.IsOwner()) return;
            if (!ColonyPermissions.SenderMayManage(_building, sender))
            {
                _nview.InvokeRPC(sender, "vc_Message", "$vc_not_your_colony");
                return;
            }
            _nview.GetZDO().Set(key, on);
        }
    }
}
