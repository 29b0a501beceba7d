using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// A stockpile building's keep-list: what the colony is to keep stocked, stored on the
    /// building's own ZDO. The town hall's list is the colony's own. Owner-evaluated, set by RPC.
    /// </summary>
    public class StockModule : MonoBehaviour
    {
        private const string RpcSetKeep = "vc_SetKeep";
        private const string RpcMessage = "vc_StockMessage";
        private const string RpcSetTakeRest = "vc_SetTakeRest";

        private ColonyBuilding _building;
        private ZNetView _nview;

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;
            _nview.Register<string>(RpcSetKeep, OnSet);
            _nview.Register<string>(RpcMessage, OnMessage);
            _nview.Register<bool>(RpcSetTakeRest, OnSetTakeRest);
        }

        /// <summary>The stockpile building's ZDO: the building owner's store.</summary>
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>The colony's own keep-list rides on the hall.</summary>
        private bool IsTownHall => _building != null && _building.IsTownHall;

        /// <summary>The list kept here, read off this building's ZDO.</summary>
        public StockList List => StockList.Decode(Zdo?.GetString("vc_keep", "") ?? "", IsTownHall);

        /// <summary>How many items the longhouse (or stockpile building) at its level keeps listed —
        /// the hall keeps the same building-sized GUI.</summary>
        public int MaxEntries => StockList.MaxEntries(
            IsTownHall || (_building != null && _building.TypeId == "longhouse"),
            IsTownHall || _building == null ? 1 : _building.Level);

        /// <summary>
        /// Whether the colony sends its couriers home to rest. Absent reads as resting.
        /// </summary>
        public bool CouriersTakeRest => Zdo == null || !Zdo.GetBool("vc_couriers_leave");

        /// <summary>Ask to change it (any client; the owner's handler decides).</summary>
        public void RequestSetTakeRest(bool on)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSetTakeRest, on);
        }

        /// <summary>
        /// Calls the handler directly, skipping the RPC, but still checks ownership and permission.
        /// </summary>
        internal void SetTakeRestAsForTest(long sender, bool on) => OnSetTakeRest(sender, on);

        private void OnSetTakeRest(long sender, bool on)
        {
            // Only the owner writes the ZDO; other clients receiving the call do nothing.
            if (_nview == null || !_nview.IsOwner()) return;
            if (!ColonyPermissions.SenderMayManage(_building, sender))
            {
                // The refusal goes back only to the sender, as a localization token his client
                // translates.
                _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony");
                return;
            }
            // Written onto this building. Absent reads as resting, so the key stores whether
            // couriers leave.
            _nview.GetZDO().Set("vc_couriers_leave", !on);
        }

        /// <summary>Ask to save this list (any client; the owner's handler decides).</summary>
        public void RequestSet(StockList list)
        {
            if (_nview != null && _nview.IsValid() && list != null)
                _nview.InvokeRPC(RpcSetKeep, list.Encode());
        }

        private void OnMessage(long sender, string token)
            => Gui.Windows.Reply(Localization.instance.Localize(token));

        internal void SetAsForTest(long sender, string encoded) => OnSet(sender, encoded);

        private void OnSet(long sender, string encoded)
        {
            if (_nview == null || !_nview.IsOwner()) return;
            if (!ColonyPermissions.SenderMayManage(_building, sender))
            {
                _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony");
                return;
            }
            // Clamp at the level the building has now — keeps enforced where it's decided.
            var incoming = StockList.Decode(string.IsNullOrEmpty(encoded) ? "1|" : encoded, false);
            var clean = new StockList();
            // Read once here so every entry is checked against the same limit.
            int max = MaxEntries;
            // Each entry is re-added through Add with the current maximum, so a list made when the
            // building was higher or one sent by another client cannot hold more than this level
            // allows.
            foreach (var e in incoming.Entries) clean.Add(e.Item, e.Amount, max);
            _nview.GetZDO().Set("vc_keep", clean.Encode());
        }
    }
}
