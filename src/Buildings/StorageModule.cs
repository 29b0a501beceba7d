/*
 * Gives a building's chest its colony behaviour. The chest grows by rows as the building's level
 * rises, and access goes through a claim that moves ZDO ownership to the peer using it. The module
 * also works out how much of each item the chest may give away. It holds back the player's keep
 * list, the working stock the building runs on, and what its running order still needs. Every call
 * that changes the chest claims it first and reports Busy or Waiting while ownership is elsewhere.
 * Reads such as Contents, Spare and RoomFor look only at the local inventory. The order and
 * working reserves are cached for WorkingSeconds so settlers can ask often.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Buildings;

/// <summary>
/// The chest half of a building that has one. Access goes through a claim, so one owner at a time: a
/// claim asks the holder for the chest, and the holder hands ownership over. What may leave the chest
/// follows the keep rules in <see cref="StockRules"/>. The chest grows by rows as the building levels.
/// </summary>
public class StorageModule : MonoBehaviour
{
    /// <summary>
    /// Carries the claim's state between calls, so repeated Claim calls move from asking to taking
    /// or using.
    /// </summary>
    private readonly StorageClaim _claim = new StorageClaim();

    private const string RpcHandOver = "vc_HandOver";
    private const float LevelCheckSeconds = 1f;
    private const float WorkingSeconds = 5f;

    /// <summary>
    /// Writes Inventory's private height field, so ApplyRows can resize a grid that has already
    /// been created.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, int> s_inventoryHeight =
        AccessTools.FieldRefAccess<Inventory, int>("m_height");

    /// <summary>
    /// Delegate to Container's non-public Load, used to read the chest's contents back from its ZDO
    /// after a claim; it may be null if the method is not found.
    /// </summary>
    private static readonly Func<Container, bool> s_load =
        AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

    private ZNetView _nview;
    private Container _container;

    private float _levelCheck;
    /// <summary>
    /// -1 until ApplyRows first reads the grid; the height seen then is the base the level rows are
    /// added to.
    /// </summary>
    private int _baseRows = -1;

    /// <summary>The chest's grid as width x height; empty without a chest.</summary>
    public string SizeText
    {
        get
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            return inventory == null ? "" : $"{inventory.GetWidth()}x{inventory.GetHeight()}";
        }
    }

    public int Rows
    {
        get
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            return inventory == null ? 0 : inventory.GetHeight();
        }
    }

    /// <summary>Share of the grid's cells in use, 0 to 1.</summary>
    public float Fill
    {
        get
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            int cells = inventory != null ? inventory.GetWidth() * inventory.GetHeight() : 0;
            // Each stack takes one cell, so this counts stacks against cells: 8 stacks in an 8x4
            // grid give 0.25.
            return cells <= 0 ? 0f : Mathf.Clamp01((float)inventory.GetAllItems().Count / cells);
        }
    }

    public bool HasEmptySlot =>
        _container != null && _container.GetInventory() != null && _container.GetInventory().HaveEmptySlot();

    /// <summary>Grows the chest by the rows its building's level grants; never shrinks it.</summary>
    public void ApplyRows()
    {
        // Needs a valid view and a ColonyBuilding, since the level comes from the ZDO and only
        // colony buildings grow.
        if (_container == null || _nview == null || !_nview.IsValid()) return;
        if (GetComponent<ColonyBuilding>() == null) return;
        Inventory inventory = _container.GetInventory();
        if (inventory == null) return;
        if (_baseRows < 0) _baseRows = inventory.GetHeight();
        int level = _nview.GetZDO().GetInt("vc_level", 1);
        int rows = HutLevels.ChestRows(_baseRows, ColonyConfig.RowsPerLevel.Value, level);
        // The chest only grows: a lower level or setting never removes rows and the items in them.
        if (rows <= inventory.GetHeight()) return;
        // The inventory's field and the container's m_height are both set so they agree.
        s_inventoryHeight(inventory) = rows;
        _container.m_height = rows;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _container = GetComponent<Container>();
        _stock = GetComponent<StockModule>();
        // Registered only with a valid view; otherwise hand-over requests to this chest go
        // unanswered.
        if (_nview != null && _nview.IsValid()) _nview.Register(RpcHandOver, OnHandOver);
        ApplyRows();
    }

    private void Update()
    {
        // Rechecks the level every LevelCheckSeconds, so a level-up widens the chest within about
        // a second.
        _levelCheck -= Time.deltaTime;
        if (_levelCheck > 0f) return;
        _levelCheck = LevelCheckSeconds;
        ApplyRows();
    }

    private StockModule _stock;

    /// <summary>What the building's stock list keeps on hand; null without a stock module.</summary>
    public StockList Keep => _stock != null ? _stock.List : null;

    /// <summary>
    /// What the building's running order still needs, held back from others. Empty when there is no
    /// order, when it is paused, or when the building does not hold stock for its order.
    /// </summary>
    public IReadOnlyDictionary<string, int> Ordered => OrderHold();

    private Dictionary<string, int> _orderHold;
    private float _orderHoldAt = float.NegativeInfinity;

    private IReadOnlyDictionary<string, int> OrderHold()
    {
        // Cached for WorkingSeconds; _orderHoldAt starts at negative infinity so the first read
        // always computes. Empty results are cached too.
        if (_orderHold != null && Time.time - _orderHoldAt < WorkingSeconds) return _orderHold;
        _orderHoldAt = Time.time;
        _orderHold = new Dictionary<string, int>();
        ColonyBuilding building = GetComponent<ColonyBuilding>();
        if (building == null || !building.IsValid) return _orderHold;
        ConstructionModule construction = building.GetComponent<ConstructionModule>();
        if (construction == null || !construction.IsValid || construction.Order == null || construction.Order.Paused)
            return _orderHold;
        // A house being upgraded holds its order whatever WorkingStock.HoldsOrder says of its kind.
        bool houseUpgrade = construction.IsHouse && construction.Order.Kind == OrderKind.Upgrade;
        if (!houseUpgrade && !WorkingStock.HoldsOrder(building.IsTownHall, building.IsStorehouse)) return _orderHold;
        // Replaces the empty dictionary with what the construction still needs.
        _orderHold = construction.RemainingNeeds();
        return _orderHold;
    }

    private IReadOnlyDictionary<string, int> _working;
    private float _workingAt;

    // The hall's held stock, and the lists it was counted from.
    private IReadOnlyDictionary<string, int> _held;
    private string _heldList, _heldFeast;

    /// <summary>
    /// Working stock reserved on top of <see cref="Keep"/>, so what the building runs its daily work on is
    /// not handed out: a fields hut's stock, the mead hall's held stock, a lumberjack hut's saplings.
    /// Null for other buildings.
    /// </summary>
    public IReadOnlyDictionary<string, int> Working
    {
        get
        {
            // Checked in order: fields, mead hall, lumberjack. The first module found decides.
            FieldsModule fields = GetComponent<FieldsModule>();
            if (fields != null) return fields.WorkingStock();
            MeadHallModule hall = GetComponent<MeadHallModule>();
            if (hall != null)
            {
                // Recounted only when the hall's lists change, or once the count is WorkingSeconds old.
                string list = hall.SavedList, feast = hall.FeastAsked;
                // The hall's lists are compared as strings, so any change to them forces a recount
                // straight away.
                if (_held == null || list != _heldList || feast != _heldFeast
                    || Time.time - _workingAt >= WorkingSeconds)
                {
                    // Counted from the chest's current contents.
                    _held = hall.Held(Contents());
                    _heldList = list;
                    _heldFeast = feast;
                    _workingAt = Time.time;
                }
                return _held;
            }
            ColonyBuilding b = GetComponent<ColonyBuilding>();
            // Other building types reserve nothing beyond the keep list.
            if (b == null || b.TypeId != "lumberjack_hut") return null;
            // Saplings for the ticked replant lines.
            if (_working == null || Time.time - _workingAt >= WorkingSeconds)
            {
                // Only ticked replant lines count; the hall and lumberjack branches share
                // _workingAt, and only one of them applies to a building.
                _working = WorkingStock.OfLumberjack(ReplantList.For(b).Where(l => l.Ticked).Select(l => l.Sapling.Seed), 10);
                _workingAt = Time.time;
            }
            return _working;
        }
    }

    /// <summary>
    /// What this chest may give of an item above what it keeps, what this building's work reserves
    /// (<see cref="Working"/>) and what its order holds (<see cref="Ordered"/>).
    /// </summary>
    /// <param name="ownUse">Ignores the keep list.</param>
    /// <param name="forOwnOrder">Ignores what the building's own order holds.</param>
    public int Spare(string item, bool ownUse = false, bool forOwnOrder = false) =>
        StockRules.Spare(Contents(), ownUse ? null : Keep, item, IsFood, ownUse, Working, forOwnOrder ? null : Ordered);

    /// <summary>
    /// What a feast may take from this chest: the keep list and the order count, the work reserve does not.
    /// </summary>
    public int SpareForFeast(string item) => StockRules.Spare(Contents(), Keep, item, IsFood, false, null, Ordered);

    /// <summary>
    /// Everything this chest may give elsewhere, item to amount; everything it holds under ownUse.
    /// </summary>
    /// <param name="ownUse"><see cref="Spare"/>'s.</param>
    public Dictionary<string, int> SpareContents(bool ownUse = false, bool forOwnOrder = false)
    {
        Dictionary<string, int> have = Contents();
        // For own use nothing is held back, so the full contents are returned.
        if (ownUse) return have;
        StockList keep = Keep;
        IReadOnlyDictionary<string, int> working = Working;
        IReadOnlyDictionary<string, int> ordered = forOwnOrder ? null : Ordered;
        Dictionary<string, int> spare = new Dictionary<string, int>();
        foreach (KeyValuePair<string, int> kv in have)
        {
            // The keep, working and order reserves are read once before the loop, so every item is
            // judged against the same values.
            int amount = StockRules.Spare(have, keep, kv.Key, IsFood, false, working, ordered);
            // Items with nothing spare are left out rather than stored as zero.
            if (amount > 0) spare[kv.Key] = amount;
        }
        return spare;
    }

    /// <summary>True when an item could go into this chest now: accepted, with room for one.</summary>
    public bool CanTake(string item)
    {
        if (_container == null || string.IsNullOrEmpty(item)) return false;
        // A fresh InventoryStore over the live inventory on every call, so the answer reflects the
        // chest as it is now.
        InventoryStore store = new InventoryStore(_container.GetInventory());
        return store.Accepts(item) && store.CanAdd(item, 1);
    }

    /// <summary>Room in this chest for at least one of anything in <paramref name="load"/>.</summary>
    public bool HasRoomFor(CarryLoad load)
    {
        if (_container == null || load == null) return false;
        InventoryStore store = new InventoryStore(_container.GetInventory());
        foreach (string item in load.ItemNames)
            if (store.Accepts(item) && store.CanAdd(item, 1)) return true;
        return false;
    }

    /// <summary>
    /// Whether the whole load fits: the free grid cells by the item's stack size, plus the room left in
    /// every existing pile of it.
    /// </summary>
    public bool FitsAll(CarryLoad load)
    {
        Inventory inventory = _container != null ? _container.GetInventory() : null;
        if (inventory == null || load == null) return false;
        // Free cells are total cells minus stacks, since each stack takes one cell.
        int freeCells = inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count;
        List<KeyValuePair<string, int>> items = load.ItemNames.Select(i => new KeyValuePair<string, int>(i, load.Count(i))).ToList();
        return SendAwayRules.Fits(items, freeCells, StackOf,
            item =>
            {
                int stack = StackOf(item);
                // Room left in existing piles. With a stack size of 50, piles of 30 and 45 leave
                // 20 + 5 = 25.
                return inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item)
                    .Sum(i => Math.Max(0, stack - i.m_stack));
            });
    }

    /// <summary>Max stack size of an item prefab, the room an empty grid cell gives;
    /// 0 for an unknown name.</summary>
    private static int StackOf(string item)
    {
        ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
        // Unknown names give 0; known items give at least 1, even when the prefab's max stack is
        // 0.
        return drop ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 0;
    }

    /// <summary>
    /// Every item in the chest's grid that has a prefab.
    /// </summary>
    public List<ItemDrop.ItemData> Pieces() =>
        _container != null ? _container.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null).ToList()
                           : new List<ItemDrop.ItemData>();

    /// <summary>
    /// Claim access to the chest. The holder vs requester pattern itself is
    /// <see cref="VikingColonies.Core.StorageClaim"/>.
    /// </summary>
    public Access Claim()
    {
        if (_nview == null || !_nview.IsValid()) return Access.Busy;

        ZDO zdo = _nview.GetZDO();
        // The ZDO's in-use flag tells StorageClaim whether the owner has the chest open.
        bool ownerInUse = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        switch (_claim.Next(_nview.IsOwner(), _container.IsInUse(), ownerInUse, zdo.GetOwner(), Time.time))
        {
            case StorageStep.Use:
                // The contents are reloaded from the ZDO before use, so the local grid matches
                // what the owner last saved.
                Reload();
                return Access.Ready;
            case StorageStep.Busy:
                return Access.Busy;
            case StorageStep.Ask:
                // Asks the current owner to hand the chest over through OnHandOver, then waits for
                // the next call.
                _nview.InvokeRPC(zdo.GetOwner(), RpcHandOver);
                return Access.Waiting;
            case StorageStep.Take:
                _nview.ClaimOwnership();
                // ClaimOwnership may not take effect here; Waiting lets a later call retry.
                if (!_nview.IsOwner()) return Access.Waiting;  // Conflict: the ask pass handles it.
                Reload();
                return Access.Ready;
            default:
                return Access.Waiting;
        }
    }

    private void Reload() => s_load?.Invoke(_container);

    private void OnHandOver(long sender)
    {
        // Only the owner can hand over, and a request from this same peer is ignored.
        if (!_nview.IsOwner() || sender == ZNet.GetUID()) return;
        // A chest that is open on this peer is not handed over; the requester keeps waiting.
        if (_container.IsInUse()) return;
        // The latest ZDO is sent to the requester before ownership moves, so the new owner starts
        // from current contents.
        ZDOMan.instance.ForceSendZDO(sender, _nview.GetZDO().m_uid);
        _nview.GetZDO().SetOwner(sender);
    }

    /// <summary>
    /// Outcomes of <see cref="TryDeposit"/>.
    /// </summary>
    public enum DepositResult
    {
        Stored,
        StorageFull,
        Busy,
    }

    /// <summary>
    /// The transfer rules live in <see cref="ItemTransfer"/>; this adds the claim and the chest's inventory.
    /// Unknown items are logged and discarded.
    /// </summary>
    public DepositResult TryDeposit(CarryLoad load, IReadOnlyDictionary<string, int> keep = null, string only = null)
    {
        if (Claim() != Access.Ready) return DepositResult.Busy;
        List<string> unknown = new List<string>();
        // ItemTransfer reports what it could not place; items it could not resolve are collected
        // in the unknown list.
        int rest = ItemTransfer.Deposit(load, new InventoryStore(_container.GetInventory()), keep, unknown, only);
        foreach (string item in unknown)
            Log.Warn("Unknown item '" + item + "' in a settler's load; discarding it.");
        // Any remainder, even one item, reports StorageFull.
        return rest == 0 ? DepositResult.Stored : DepositResult.StorageFull;
    }

    /// <summary>Whether the chest holds any of a prefab at all, kept or not.</summary>
    public bool HasItem(string prefabName) =>
        _container.GetInventory().GetItem(prefabName, -1, true) != null;

    /// <summary>
    /// Up to <paramref name="count"/> of the prefab out of the chest into a load, at most what the chest may spare.
    /// </summary>
    /// <param name="ownUse">Ignores the keep list.</param>
    public int TakeUpTo(string prefabName, int count, CarryLoad into, out bool busy, bool ownUse = false)
    {
        busy = false;
        // Checked before claiming, so no claim is requested for an item that cannot be carried or
        // has nothing spare.
        if (count <= 0 || string.IsNullOrEmpty(prefabName) || !Carried(prefabName) ||
            Spare(prefabName, ownUse) <= 0) return 0;
        // busy is set only when the claim fails, so callers can tell a busy chest from an empty
        // one.
        if (Claim() != Access.Ready) { busy = true; return 0; }
        // Spare is read again after the claim. With 30 asked for and 25 spare, 25 is the cap;
        // piles of 10 and 20 then give 10 and 15.
        int capped = Math.Min(count, Spare(prefabName, ownUse));
        int want = capped;
        Inventory inventory = _container.GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                     .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).ToList())
        {
            int take = Math.Min(want, item.m_stack);
            if (inventory.RemoveItem(item, take)) want -= take;
            if (want <= 0) break;
        }
        // Only what was actually removed goes into the load and is returned.
        if (capped - want > 0) into.Add(prefabName, capped - want);
        return capped - want;
    }

    /// <summary>
    /// Takes one piece of gear out of the chest, within what it may spare; removes that very instance.
    /// </summary>
    public ItemDrop.ItemData TakeGear(string prefabName, bool ownUse, out bool busy, bool broken = false,
        Func<ItemDrop.ItemData, bool> only = null)
    {
        busy = false;
        if (string.IsNullOrEmpty(prefabName) || _container == null || Spare(prefabName, ownUse) <= 0) return null;
        if (Claim() != Access.Ready) { busy = true; return null; }
        // Re-checked once claimed: a holder who just took the last piece must not be lent anyway.
        if (Spare(prefabName, ownUse) <= 0) return null;
        Inventory inventory = _container.GetInventory();
        // The best piece first, by quality, then durability.
        ItemDrop.ItemData pick = inventory.GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName
                        && GearItems.IsBroken(i) == broken && !GearLoss.IsOutfitPiece(i.m_customData) && (only == null || only(i)))
            .OrderByDescending(i => i.m_quality).ThenByDescending(i => i.m_durability)
            .FirstOrDefault();
        // Returns the removed instance itself, so the piece keeps its quality, durability and
        // custom data.
        return pick != null && inventory.RemoveItem(pick) ? pick : null;
    }

    /// <summary>Puts a piece of gear back into the chest. Refuses an outfit piece.</summary>
    public bool PutGear(ItemDrop.ItemData item, out bool busy)
    {
        busy = false;
        // Outfit pieces are refused before any claim is made.
        if (item == null || _container == null || GearLoss.IsOutfitPiece(item.m_customData)) return false;
        if (Claim() != Access.Ready) { busy = true; return false; }
        Inventory inventory = _container.GetInventory();
        // The space check comes first, so a full chest returns false without trying to add the
        // piece.
        return inventory.CanAddItem(item, 1) && inventory.AddItem(item);
    }

    /// <summary>How many of a prefab still fit: free cells by its stack size, plus the room left in its piles.</summary>
    public int RoomFor(string prefabName)
    {
        Inventory inventory = _container != null ? _container.GetInventory() : null;
        ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>() : null;
        if (inventory == null || drop == null) return 0;
        int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        // The same sum as FitsAll for a single item. A negative free-cell count is treated as
        // none.
        int freeCells = inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count;
        int room = Math.Max(0, freeCells) * stack;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                     .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName))
            room += Math.Max(0, stack - item.m_stack);
        return room;
    }

    /// <summary>Hands one item out of this chest if anything survives the keep bar (ownUse turns that rule off).</summary>
    public bool TryTakeItem(string prefabName, CarryLoad into, bool ownUse = false, bool toBuildWith = false, bool forOwnOrder = false)
    {
        // Checked before the claim, to avoid asking for a chest with nothing to give, and again
        // after it, since the holder may have emptied it meanwhile.
        if (!ownUse && Spare(prefabName, false, forOwnOrder) <= 0) return false;
        if (Claim() != Access.Ready) return false;
        if (!ownUse && Spare(prefabName, false, forOwnOrder) <= 0) return false;
        Inventory inventory = _container.GetInventory();

        ItemDrop.ItemData item = inventory.GetItem(prefabName, -1, true);
        // StockRules.MayTake decides from the stack size and whether the item is for building;
        // exactly one item leaves.
        if (item == null || !StockRules.MayTake(item.m_shared.m_maxStackSize, toBuildWith) || !inventory.RemoveItem(item, 1)) return false;
        into.Add(prefabName, 1);
        return true;
    }

    public static bool Carried(string prefabName)
    {
        ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>() : null;
        // Unknown prefabs count as not carried.
        return drop != null && StockRules.Carried(drop.m_itemData.m_shared.m_maxStackSize);
    }

    /// <summary>
    /// Whether an item counts as food.
    /// </summary>
    public static bool IsFood(string item) => FoodItems.Value(item) > 0f;

    /// <summary>Everything the chest holds as item name to total count.</summary>
    public Dictionary<string, int> Contents()
    {
        Dictionary<string, int> counts = new Dictionary<string, int>();
        if (_container == null) return counts;
        foreach (ItemDrop.ItemData item in _container.GetInventory().GetAllItems())
        {
            // Items without a drop prefab have no name to count by and are skipped.
            if (item.m_dropPrefab == null) continue;
            string prefab = item.m_dropPrefab.name;
            // Stacks of the same prefab are summed, so two piles of 20 and 15 give 35.
            counts[prefab] = (counts.TryGetValue(prefab, out int n) ? n : 0) + item.m_stack;
        }
        return counts;
    }

    /// <summary>
    /// Takes a whole cost out of the chest, or nothing when any part of it is short. Logs whatever could
    /// not be removed after the check passed.
    /// </summary>
    public bool TakeAll(IEnumerable<KeyValuePair<string, int>> cost)
    {
        List<KeyValuePair<string, int>> need = cost.ToList();
        Dictionary<string, int> have = Contents();
        // All-or-nothing: if any part of the cost is short, nothing is removed.
        if (need.Any(c => !have.TryGetValue(c.Key, out int n) || n < c.Value)) return false;
        Inventory inventory = _container.GetInventory();
        foreach (KeyValuePair<string, int> want in need)
        {
            int left = want.Value;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                         .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == want.Key).ToList())
            {
                int take = Math.Min(left, item.m_stack);
                if (inventory.RemoveItem(item, take)) left -= take;
                if (left <= 0) break;
            }
            // A shortfall after the check is logged, and the method still returns true.
            if (left > 0) Log.Warn($"Taking a level's cost: {left} {want.Key} could not be taken from the {GetComponent<ColonyBuilding>()?.TypeId ?? name} chest");
        }
        return true;
    }

    /// <summary>How a claim on the chest turned out.</summary>
    public enum Access { Ready, Waiting, Busy }
}
