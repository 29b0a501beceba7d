/*
 * Lets settlers deposit into and take from a networked chest. Every method that changes the
 * inventory through a settler's load first calls Claim, which asks a StorageClaim step machine
 * whether this peer may use the chest now. When it may, the inventory is reloaded from the ZDO;
 * otherwise the owner may be asked by RPC to hand ownership over. Spare amounts start from
 * Contents and subtract what the stock list keeps, the building's working stock and what its
 * construction order still needs; the last two are cached for five seconds. Update grows the
 * chest's rows once a second to follow the building level.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Buildings
{
  public class StorageModule : MonoBehaviour
  {
    /// <summary>
    /// RPC registered in Awake; the peer receiving it hands the ZDO over in OnHandOver.
    /// </summary>
    private const string RpcHandOver = "vc_HandOver";
    private const float LevelCheckSeconds = 1f;

    private ZNetView _nview;
    private Container _container;
    private StorageClaim _claim = new StorageClaim();
    private const float WorkingSeconds = 5f;
    /// <summary>
    /// Cached lumberjack working stock, rebuilt when _workingAt is WorkingSeconds or more in the
    /// past.
    /// </summary>
    private Dictionary<string, int> _working;
    private float _workingAt;
    private Dictionary<string, int> _orderHold;
    private StockModule _stock;
    private float _orderHoldAt = float.NegativeInfinity;
    private float _levelCheck;
    public string SizeText
    {
      get { return _container != null && _container.GetInventory() != null ? _container.GetInventory().GetWidth() + "x" + _container.GetInventory().GetHeight() : ""; }
    }

    public int Rows
    {
      get { return _container != null && _container.GetInventory() != null ? _container.GetInventory().GetHeight() : 0; }
    }

    public float Fill
    {
      get
      {
        var inv = _container != null ? _container.GetInventory() : null;
        var total = inv != null ? inv.GetWidth() * inv.GetHeight() : 0;
        if (total <= 0) return 0;
        return Mathf.Clamp01((float)inv.GetAllItems().Count / total);
      }
    }

    public bool HasEmptySlot
    {
      get { return _container != null && _container.GetInventory() != null && _container.GetInventory().HaveEmptySlot(); }
    }

    /// <summary>
    /// Writable reference to Inventory's private m_height field, used by ApplyRows to grow the live
    /// inventory in place.
    /// </summary>
    static readonly HarmonyLib.AccessTools.FieldRef<Inventory, int> s_inventoryHeight =
      HarmonyLib.AccessTools.FieldRefAccess<Inventory, int>("m_height");
    /// <summary>
    /// Inventory height seen on the first ApplyRows, or -1 before that; growth is always computed
    /// from this base, so repeated calls do not compound.
    /// </summary>
    int _baseRows = -1;

    private void Awake()
    {
      _nview = GetComponent<ZNetView>();
      _container = GetComponent<Container>();
      _stock = GetComponent<StockModule>();
      if (_nview != null && _nview.IsValid())
        _nview.Register(RpcHandOver, new Action<long>(OnHandOver));
      ApplyRows();
    }

    private void Update()
    {
      // Counts down so ApplyRows runs once per LevelCheckSeconds rather than every frame.
      _levelCheck -= Time.deltaTime;
      if (_levelCheck > 0f) return;
      _levelCheck = LevelCheckSeconds;
      ApplyRows();
    }

    public void ApplyRows()
    {
      if (_container == null || _nview == null || !_nview.IsValid()) return;
      var b = GetComponent<ColonyBuilding>();
      if (b == null) return;
      var inv = _container.GetInventory();
      if (inv == null) return;
      if (_baseRows < 0) _baseRows = inv.GetHeight();
      var level = _nview.GetZDO().GetInt("vc_level", 1);
      var rows = HutLevels.ChestRows(_baseRows, ColonyConfig.RowsPerLevel.Value, level);
      // Rows only grow: if the level gives no more rows than the inventory already has, nothing
      // changes, so items in higher rows are never cut off when the level drops.
      if (rows <= inv.GetHeight()) return;
      s_inventoryHeight(inv) = rows;
      // Keeps the container's own height field in step with the inventory's.
      _container.m_height = rows;
    }

    public enum DepositResult
    {
      Stored,
      StorageFull,
      Busy
    }

    /// <summary>
    /// Returns Busy without touching the load when the claim is not ready. Otherwise
    /// ItemTransfer.Deposit moves what fits, honouring keep and only. Unknown item names are
    /// logged. Stored is returned only when nothing is left over.
    /// </summary>
    public DepositResult TryDeposit(CarryLoad load, IReadOnlyDictionary<string, int> keep = null, string only = null)
    {
      if (Claim() != Access.Ready) return DepositResult.Busy;
      var unknown = new List<string>();
      var leftover = ItemTransfer.Deposit(
          load,
          new InventoryStore(_container.GetInventory()),
          keep,
          unknown,
          only);
      foreach (var item in unknown)
        Log.Warn("Unknown item '" + item + "' in a settler's load; discarding it.");
      return leftover == 0 ? DepositResult.Stored : DepositResult.StorageFull;
    }

    /// <summary>
    /// Delegate to Container's non-public Load method; Reload calls it so the inventory reflects
    /// the ZDO before changes are made.
    /// </summary>
    private static readonly Func<Container, bool> s_load =
      AccessTools.MethodDelegate<Func<Container, bool>>(
        AccessTools.Method(typeof(Container), "Load"));

    public bool HasItem(string prefabName)
    {
      // Reads the current local copy without claiming the chest.
      return _container.GetInventory().GetItem(prefabName, -1, true) != null;
    }

    public enum Access
    {
      Ready,
      Waiting,
      Busy
    }

    /// <summary>
    /// Returns 0 with busy false when the request is empty, the item is not a carried kind or none
    /// is spare; busy is true only when Claim is not ready. Example: count 10, spare 6, stacks of 4
    /// and 5: want 6, the first stack gives 4, the second gives 2, so 6 go into the load.
    /// </summary>
    public int TakeUpTo(string prefabName, int count, CarryLoad into, out bool busy)
    {
      busy = false;
      if (count <= 0 || string.IsNullOrEmpty(prefabName)) return 0;
      if (!Carried(prefabName)) return 0;
      if (Spare(prefabName) <= 0) return 0;
      if (Claim() != Access.Ready) { busy = true; return 0; }
      var want = Math.Min(count, Spare(prefabName));
      var got0 = want;
      var inv = _container.GetInventory();
      // The matches are copied with ToList because RemoveItem changes the inventory's item list
      // during the loop.
      foreach (var item in inv.GetAllItems().Where(
          i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).ToList())
      {
        var take = Math.Min(want, item.m_stack);
        // want falls only when RemoveItem succeeds, so got counts only items actually removed.
        if (inv.RemoveItem(item, take)) want -= take;
        if (want <= 0) break;
      }
      var got = got0 - want;
      if (got > 0) into.Add(prefabName, got);
      return got;
    }

    /// <summary>
    /// Estimates capacity as free slots times max stack plus the top-up left in partial stacks of
    /// this item. Example: max stack 50, 3 free slots and one stack of 30 gives 150 + 20 = 170.
    /// Returns 0 without an inventory or a known prefab.
    /// </summary>
    public int RoomFor(string prefabName)
    {
      var inv = _container != null ? _container.GetInventory() : null;
      var drop = ObjectDB.instance != null
          ? ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()
          : null;
      if (inv == null || drop == null) return 0;
      // Clamped to at least 1 so a zero max stack still counts one item per slot.
      var maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
      var freeSlots = inv.GetWidth() * inv.GetHeight() - inv.GetAllItems().Count;
      var room = Math.Max(0, freeSlots) * maxStack;
      foreach (var item in inv.GetAllItems().Where(
          i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName))
        room += Math.Max(0, maxStack - item.m_stack);
      return room;
    }

    /// <summary>
    /// All-or-nothing check first: if any cost is short, false is returned and nothing is removed.
    /// Shortfalls found during removal are only logged and the result is still true. Does not call
    /// Claim.
    /// </summary>
    public bool TakeAll(IEnumerable<KeyValuePair<string, int>> cost)
    {
      var cost2 = cost.ToList();
      var have = Contents();
      if (cost2.Any(c => !have.TryGetValue(c.Key, out var h) || h < c.Value)) return false;
      var inv = _container.GetInventory();
      foreach (var kv in cost2)
      {
        var need = kv.Value;
        foreach (var item in inv.GetAllItems().Where(
            i => i.m_dropPrefab != null && i.m_dropPrefab.name == kv.Key).ToList())
        {
          var take = Math.Min(need, item.m_stack);
          if (inv.RemoveItem(item, take)) need -= take;
          if (need <= 0) break;
        }
        if (need > 0)
          Log.Warn($"Raising the Town Hall: {need} {kv.Key} could not be taken from its chest");
      }
      return true;
    }

    public bool TryTakeItem(string prefabName, CarryLoad into, bool ownUse = false, bool toBuildWith = false, bool forOwnOrder = false)
    {
      // Spare is checked before Claim to avoid claiming for nothing, then again after it, because
      // a successful claim reloads the inventory and the counts may have changed. ownUse skips
      // both checks.
      if (!ownUse && Spare(prefabName, false, forOwnOrder) <= 0) return false;
      if (Claim() != Access.Ready) return false;
      if (!ownUse && Spare(prefabName, false, forOwnOrder) <= 0) return false;
      var inv = _container.GetInventory();
      var item = inv.GetItem(prefabName, -1, true);
      // StockRules.MayTake decides by the item's max stack size and whether it is taken to build
      // with.
      if (item == null || !StockRules.MayTake(item.m_shared.m_maxStackSize, toBuildWith) || !inv.RemoveItem(item, 1)) return false;
      into.Add(prefabName, 1);
      return true;
    }

    /// <summary>
    /// False when ObjectDB is not ready or the prefab has no ItemDrop.
    /// </summary>
    public static bool Carried(string prefabName)
    {
      var drop = ObjectDB.instance != null
          ? ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()
          : null;
      return drop != null && StockRules.Carried(drop.m_itemData.m_shared.m_maxStackSize);
    }

    public static bool IsFood(string item) { return FoodItems.Value(item) > 0; }

    public StockList Keep { get { return _stock == null ? null : _stock.List; } }

    public IReadOnlyDictionary<string, int> Ordered
    {
      get { return OrderHold(); }
    }

    /// <summary>
    /// Cached for WorkingSeconds. Gives an empty dictionary when the building is missing or
    /// invalid, is not a kind that holds orders, or has no active unpaused order; otherwise the
    /// construction site's remaining needs.
    /// </summary>
    IReadOnlyDictionary<string, int> OrderHold()
    {
      if (_orderHold != null && Time.time - _orderHoldAt < WorkingSeconds) return _orderHold;
      _orderHoldAt = Time.time;
      _orderHold = new Dictionary<string, int>();
      var b = GetComponent<ColonyBuilding>();
      if (b == null || !b.IsValid || !WorkingStock.HoldsOrder(b.IsTownHall, b.IsStorehouse)) return _orderHold;
      var site = b.GetComponent<ConstructionModule>();
      if (site == null || !site.IsValid || site.Order == null || site.Order.Paused) return _orderHold;
      _orderHold = site.RemainingNeeds();
      return _orderHold;
    }
    /// <summary>
    /// A FieldsModule supplies its own working stock; lumberjack huts hold seeds of ticked replant
    /// entries, rebuilt every WorkingSeconds; any other building gets null.
    /// </summary>
    public IReadOnlyDictionary<string, int> Working
    {
      get
      {
        var fields = GetComponent<FieldsModule>();
        if (fields != null) return fields.WorkingStock();
        var b = GetComponent<ColonyBuilding>();
        if (b == null || b.TypeId != "lumberjack_hut") return null;
        if (_working == null || Time.time - _workingAt >= WorkingSeconds)
        {
          _working = WorkingStock.OfLumberjack(ReplantList.For(b).Where(l => l.Ticked).Select(l => l.Sapling.Seed), 10);
          _workingAt = Time.time;
        }
        return _working;
      }
    }
    /// <summary>
    /// ownUse drops the keep list; forOwnOrder drops order holds so the building's own order can
    /// use them.
    /// </summary>
    public int Spare(string item, bool ownUse = false, bool forOwnOrder = false)
    {
      var contents = Contents();
      var keep = ownUse ? null : Keep;
      return StockRules.Spare(contents, keep, item, IsFood, ownUse, Working, forOwnOrder ? null : Ordered);
    }

    /// <summary>
    /// ownUse returns the full contents; otherwise only items with a positive spare amount are
    /// listed.
    /// </summary>
    public Dictionary<string, int> SpareContents(bool ownUse = false, bool forOwnOrder = false)
    {
      var contents = Contents();
      if (ownUse) return contents;
      var keep = Keep;
      var working = Working;
      var ordered = forOwnOrder ? null : Ordered;
      var spare = new Dictionary<string, int>();
      foreach (var kv in contents)
      {
        var n = StockRules.Spare(contents, keep, kv.Key, IsFood, false, working, ordered);
        if (n > 0) spare[kv.Key] = n;
      }
      return spare;
    }

    public bool CanTake(string item)
    {
      if (_container == null || string.IsNullOrEmpty(item)) return false;
      var inv = new InventoryStore(_container.GetInventory());
      return inv.Accepts(item) && inv.CanAdd(item, 1);
    }

    /// <summary>
    /// True as soon as any one item of the load could be added, not the whole load.
    /// </summary>
    public bool HasRoomFor(CarryLoad load)
    {
      if (_container == null || load == null) return false;
      var inv = new InventoryStore(_container.GetInventory());
      foreach (var name in load.ItemNames)
        if (inv.Accepts(name) && inv.CanAdd(name, 1))
          return true;
      return false;
    }

    /// <summary>
    /// Sums stack sizes per drop prefab name, so stacks of 20 and 15 of one item give 35; items
    /// without a drop prefab are skipped.
    /// </summary>
    public Dictionary<string, int> Contents()
    {
      var contents = new Dictionary<string, int>();
      if (_container == null) return contents;
      foreach (var item in _container.GetInventory().GetAllItems())
      {
        if (item.m_dropPrefab == null) continue;
        var name = item.m_dropPrefab.name;
        int prev;
        contents[name] = (contents.TryGetValue(name, out prev) ? prev : 0) + item.m_stack;
      }
      return contents;
    }

    /// <summary>
    /// Busy when the view is invalid. classic is the game's own in-use flag on the ZDO. Use reloads
    /// and is ready; Ask sends the hand-over RPC to the owner and waits; Take claims ownership and
    /// is ready only if it took effect.
    /// </summary>
    public Access Claim()
    {
      if (_nview == null || !_nview.IsValid()) return Access.Busy;
      var zdo = _nview.GetZDO();
      var classic = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;

      switch (_claim.Next(_nview.IsOwner(), _container.IsInUse(), classic, zdo.GetOwner(), Time.time))
      {
        case StorageStep.Use:
          Reload();
          return Access.Ready;
        case StorageStep.Busy:
          return Access.Busy;
        case StorageStep.Ask:
          _nview.InvokeRPC(zdo.GetOwner(), RpcHandOver);
          return Access.Waiting;
        case StorageStep.Take:
          _nview.ClaimOwnership();
          if (!_nview.IsOwner()) return Access.Waiting;
          Reload();
          return Access.Ready;
        default:
          return Access.Waiting;
      }
    }

    private void Reload()
    {
      s_load?.Invoke(_container);
    }

    private void OnHandOver(long sender)
    {
      // Hands over only when this peer owns the chest, the sender is another peer and the chest is
      // not open here; the ZDO is sent to the sender before its owner is changed.
      if (!_nview.IsOwner() || sender == ZNet.GetUID() || _container.IsInUse()) return;
      ZDOMan.instance.ForceSendZDO(sender, _nview.GetZDO().m_uid);
      _nview.GetZDO().SetOwner(sender);
    }
  }
}
