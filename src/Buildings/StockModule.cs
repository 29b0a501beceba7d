/*
 * Keeps a building's stock list and its couriers-take-rest switch in the building's ZDO, where
 * only the owner writes them. Any client sends a request over RPC. The owner checks the sender's
 * right to manage the colony, applies the change under the current entry cap and saves it, or
 * sends a localized refusal back. The owner also writes its own id into an entry key at regular
 * intervals. When ByEntry holds, clients send single entry or step changes. Otherwise a client
 * edits its own copy of the list and sends the whole encoded list, which the owner rebuilds under
 * the cap.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Buildings;

/// <summary>
/// What a building keeps stocked for itself. The settings are checked against <c>ColonyPermissions.SenderMayManage</c>:
/// a client sends a request, the owner applies and saves it, and a refused sender gets a message back.
/// </summary>
public class StockModule : MonoBehaviour
{
    /// <summary>
    /// RPC names; both sides must register and invoke the same strings, so renaming one breaks the
    /// link between clients and owner.
    /// </summary>
    private const string RpcSetKeep    = "vc_SetKeep";
    private const string RpcMessage    = "vc_StockMessage";
    private const string RpcSetTakeRest = "vc_SetTakeRest";
    private const string RpcSetEntry    = "vc_SetKeepEntry";
    private const string RpcStep        = "vc_StepKeep";

    private ColonyBuilding _building;

    private ZNetView _nview;

    private void Awake()
    {
        _building = GetComponent<ColonyBuilding>();
        _nview = GetComponent<ZNetView>();
        // Without a valid view nothing is registered, so every request sent to this object is
        // dropped.
        if (_nview == null || !_nview.IsValid()) return;
        _nview.Register<string>(RpcSetKeep,    OnSet);
        _nview.Register<string>(RpcMessage,    OnMessage);
        _nview.Register<bool>(RpcSetTakeRest, OnSetTakeRest);
        _nview.Register<string, int, bool>(RpcSetEntry, OnSetEntry);
        _nview.Register<string, bool, bool>(RpcStep,      OnStep);
        // Runs once at load so a freshly owned building announces its id without waiting for the
        // first timer pass.
        SayByEntry();
    }

    private float _sayAt;

    private void Update()
    {
        // _sayAt starts at zero, so the first Update announces at once; after that it runs every 3
        // seconds.
        if ((_sayAt -= Time.deltaTime) > 0f) return;
        _sayAt = 3f;
        SayByEntry();
    }

    /// <summary>
    /// As the owner, writes our own id into the entry key when it holds another.
    /// </summary>
    private void SayByEntry()
    {
        // Only the owner writes, and only when the stored id differs, so the ZDO is not dirtied
        // every pass.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
        ZDO z = _nview.GetZDO();
        long ours = ZNet.GetUID();
        if (z.GetLong("vc_keep_by_entry", 0L) != ours) z.Set("vc_keep_by_entry", ours);
    }

    /// <summary>Whether changes go to the owner one entry at a time, as the entry key and the owner decide.</summary>
    private bool ByEntry
    {
        get
        {
            ZDO z = Zdo;
            // The decision rests on StockList.ByEntry comparing the stored id with the ZDO's
            // current owner; with no ZDO it is false and the whole-list path is used.
            return z != null && StockList.ByEntry(z.GetLong("vc_keep_by_entry", 0L), z.GetOwner());
        }
    }

    /// <summary>One place for the nview plumbing the three settings share.</summary>
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    /// <summary>
    /// A missing building counts as not the town hall.
    /// </summary>
    private bool IsTownHall => _building != null && _building.IsTownHall;

    /// <summary>The remembered list, read back fresh.</summary>
    public StockList List => StockList.Decode(Zdo?.GetString("vc_keep", "") ?? "", IsTownHall);

    /// <summary>Entries the panel has space for.</summary>
    public int MaxEntries => StockList.MaxEntries(
        IsTownHall || (_building != null && _building.TypeId == "longhouse"),
        IsTownHall || _building == null ? 1 : _building.WorkLevel);

    /// <summary>Whether couriers take the rest; on unless switched off.</summary>
    public bool CouriersTakeRest => Zdo == null || !Zdo.GetBool("vc_couriers_leave", false);

    /// <summary>Sends the setting to the owner.</summary>
    public void RequestSetTakeRest(bool on)
    {
        if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSetTakeRest, on);
    }

    /// <summary>Tests call this directly; <see cref="RequestSetTakeRest"/> is the same handler over the wire.</summary>
    internal void SetTakeRestAsForTest(long sender, bool on) => OnSetTakeRest(sender, on);

    private void OnSetTakeRest(long sender, bool on)
    {
        // Only the owner writes the setting; other peers that receive the RPC ignore it.
        if (_nview == null || !_nview.IsOwner()) return;
        if (!ColonyPermissions.SenderMayManage(_building, sender))
        {
            // The refusal goes only to the sender, whose OnMessage shows it in the panel.
            _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony");
            return;
        }
        // Persisted inverted, so an unwritten field means on.
        _nview.GetZDO().Set("vc_couriers_leave", !on);
    }

    /// <summary>Sends one entry change; the owner applies, clamps and saves it.</summary>
    public void RequestEntry(string item, int amount, bool onlyIfNew = false)
    {
        // An empty item name is dropped before anything is sent.
        if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(item)) return;
        if (ByEntry) { _nview.InvokeRPC(RpcSetEntry, item, amount, onlyIfNew); return; }
        // Otherwise the change is applied here and the whole list goes over.
        StockList list = List;
        // Nothing is sent when SetEntry reports no change; the owner still re-applies the cap in
        // OnSet.
        if (list.SetEntry(item, amount, MaxEntries, onlyIfNew)) _nview.InvokeRPC(RpcSetKeep, list.Encode());
    }

    /// <summary>
    /// Raises or lowers an existing entry by one step, sized from the item's stack by
    /// StockList.Step; items not on the list are left alone.
    /// </summary>
    public void RequestStep(string item, bool up, bool shift)
    {
        if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(item)) return;
        if (ByEntry) { _nview.InvokeRPC(RpcStep, item, up, shift); return; }
        StockList list = List;
        int now = list.Kept(item);
        // A zero amount means the item is not kept, so stepping never creates an entry.
        if (now == 0) return;
        list.SetAmount(item, StockList.Step(now, up, shift, Gui.StockTab.StackOf(item)));
        _nview.InvokeRPC(RpcSetKeep, list.Encode());
    }

    /// <summary>Owner-only; shared by the three setters so the check cannot drift between them.</summary>
    private bool MayChange(long sender)
    {
        if (_nview == null || !_nview.IsOwner()) return false;
        // Re-announcing here makes the entry key current before the change is applied.
        SayByEntry();
        if (ColonyPermissions.SenderMayManage(_building, sender)) return true;
        _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony");
        return false;
    }

    private void OnSetEntry(long sender, string item, int amount, bool onlyIfNew)
    {
        if (!MayChange(sender)) return;
        StockList list = List;
        if (list.SetEntry(item, amount, MaxEntries, onlyIfNew)) _nview.GetZDO().Set("vc_keep", list.Encode());
    }

    private void OnStep(long sender, string item, bool up, bool shift)
    {
        if (!MayChange(sender)) return;
        StockList list = List;
        int now = list.Kept(item);
        if (now == 0) return;
        list.SetAmount(item, StockList.Step(now, up, shift, Gui.StockTab.StackOf(item)));
        _nview.GetZDO().Set("vc_keep", list.Encode());
    }

    /// <summary>
    /// Runs on the client that made the refused request.
    /// </summary>
    private void OnMessage(long sender, string token)
    {
        // Localized here before it reaches the panel.
        Windows.StockReply(Localization.instance.Localize(token));
    }

    /// <summary>Counts whole-list sets, for tests.</summary>
    internal static int WholeListsForTest;

    /// <summary>Tests call this directly; over the wire it is the whole-list RPC.</summary>
    internal void SetAsForTest(long sender, string encoded) => OnSet(sender, encoded);

    private void OnSet(long sender, string encoded)
    {
        // Counted before the permission check, so refused sends are counted as well.
        WholeListsForTest++;
        if (!MayChange(sender)) return;
        // Re-added one by one under the current cap.
        StockList incoming = StockList.Decode(string.IsNullOrEmpty(encoded) ? "1|" : encoded, false);
        StockList list = new StockList();
        int max = MaxEntries;
        // Entries are added one at a time under the cap, so a list longer than MaxEntries is cut
        // back before it is saved.
        foreach (KeepEntry e in incoming.Entries) list.Add(e.Item, e.Amount, max);
        _nview.GetZDO().Set("vc_keep", list.Encode());
    }
}
