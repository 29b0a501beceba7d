/*
 * Pure stock and movement rules that take plain numbers, names and dictionaries and return
 * decisions, so none of it touches game objects. StockList holds a building's keep rows and
 * round-trips them through a "1|item=n;item=n" string. StockRules.Short turns a keep list into
 * demand and StockRules.Spare turns chest contents into supply, with WorkingStock supplying the
 * amounts a building's own work holds back. StockRuns.Choose pairs that demand and supply into one
 * carry. FullChest, StorageClaim, StorehouseRules and the other helpers each decide one step;
 * StorageClaim and StraightWalk keep state between calls, so each instance should follow one visit
 * or one walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A carried item and its stack size, as plain data so the rules can be tested without the game.</summary>
    public struct BagItem
    {
        /// <summary>
        /// Compared with StorageRules.Carried and used by AddChoices: only a MaxStack above 1 lets
        /// a carried item be offered as a keep row.
        /// </summary>
        public readonly string Name;
        public readonly int MaxStack;

        public BagItem(string name, int maxStack)
        {
            Name = name;
            MaxStack = maxStack;
        }
    }

    /// <summary>What a building keeps in stock.</summary>
    public sealed class StockList
    {
        /// <summary>The keep row that counts any food.</summary>
        public const string AnyFood = "*food";
        /// <summary>
        /// Every stored amount is forced into MinAmount..MaxAmount by Clamp, so a listed row never
        /// reads 0 and Kept can use 0 to mean "not listed".
        /// </summary>
        public const int MinAmount = 1;
        public const int MaxAmount = 999;
        public const int StepBy = 5;
        public const int AnyFoodStack = 10;
        public const int TownHallFood = 10;
        /// <summary>Rows allowed per building level.</summary>
        public const int PerLevel = 5;
        /// <summary>
        /// The row the Town Hall gets when its save is blank, counting any food at this amount.
        /// </summary>
        public const int PerLevelHallOrLonghouse = 10;

        /// <summary>
        /// Caps the rows read from one save, whatever MaxEntries allows; rows past 200 are dropped
        /// while decoding.
        /// </summary>
        public const int MaxDecoded = 200;
        /// <summary>
        /// Prefix written by Encode; Decode accepts strings with or without it.
        /// </summary>
        private const string Version = "1|";
        private readonly List<KeepEntry> _entries = new List<KeepEntry>();

        public IReadOnlyList<KeepEntry> Entries => _entries;

        /// <summary>How many rows a building of this level may keep; the level counts as 1..5.</summary>
        public static int MaxEntries(bool hallOrLonghouse, int level)
        {
            // The level is clamped to 1..5 before multiplying: a Town Hall or longhouse at level 3
            // gets 10 * 3 = 30 rows, any other building at level 0 gets 5 * 1 = 5, and at level 7
            // gets 5 * 5 = 25.
            return (hallOrLonghouse ? PerLevelHallOrLonghouse : PerLevel) * Math.Max(1, Math.Min(5, level));
        }

        /// <summary>A blank save gives a Town Hall a food row and any other building an empty list.</summary>
        public static StockList Decode(string saved, bool isTownHall)
        {
            var list = new StockList();
            // Only a null or empty string gets the default; a saved "1|" (what Encode writes for
            // an empty list) decodes to an empty list even for a Town Hall, so a cleared food row
            // stays cleared.
            if (string.IsNullOrEmpty(saved))
            {
                if (isTownHall)
                {
                    list._entries.Add(new KeepEntry { Item = AnyFood, Amount = TownHallFood });
                }
                return list;
            }
            var body = saved.StartsWith(Version, StringComparison.Ordinal) ? saved.Substring(Version.Length) : saved;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Each piece must read "item=amount"; a piece with no '=' or a leading '=' is skipped,
            // the first row for a name wins over later duplicates, and an amount that does not
            // parse as an invariant-culture integer drops the row.
            foreach (var piece in body.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (list._entries.Count >= MaxDecoded)
                {
                    break;
                }
                var at = piece.IndexOf('=');
                if (at <= 0)
                {
                    continue;
                }
                var item = piece.Substring(0, at).Trim();
                if (item.Length == 0 || !seen.Add(item) || !int.TryParse(piece.Substring(at + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                {
                    continue;
                }
                // Parsed amounts are clamped, so "wood=0" loads as 1 and "wood=5000" as 999.
                list._entries.Add(new KeepEntry { Item = item, Amount = Clamp(amount) });
            }
            return list;
        }

        public string Encode()
        {
            // Amounts are written with the invariant culture so Decode reads them back the same on
            // any locale.
            return Version + string.Join(";", _entries.Select(e => e.Item + "=" + e.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        public bool Add(string item, int amount, int max)
        {
            // Refuses an empty name, a full list (max comes from MaxEntries) and a name already
            // listed; an existing row's amount is not changed here, SetAmount does that.
            if (string.IsNullOrEmpty(item) || _entries.Count >= max || _entries.Any(e => e.Item == item))
            {
                return false;
            }
            _entries.Add(new KeepEntry { Item = item, Amount = Clamp(amount) });
            return true;
        }

        public void Remove(string item)
        {
            _entries.RemoveAll(e => e.Item == item);
        }

        /// <summary>One row's tick: on keeps it at amount, off drops the row. Nothing to drop is a no-op.</summary>
        public bool Tick(string item, bool on, int amount, int max)
        {
            if (on)
            {
                // Ticking on a row that is already listed returns false and leaves its amount as
                // it was.
                return Add(item, amount, max);
            }
            if (Kept(item) == 0)
            {
                return false;
            }
            Remove(item);
            return true;
        }

        /// <summary>A tick can be clicked only when the building may be managed, and the list is not full or its row is already there.</summary>
        public static bool TickUsable(bool kept, bool full, bool mayManage)
        {
            // A ticked row can always be unticked when managing is allowed; an unticked row can be
            // ticked only while the list has space.
            return mayManage && (kept || !full);
        }

        /// <summary>What the + offers: the colony's items in order, then the carried items that stack, then those already shown.</summary>
        public static IEnumerable<string> AddChoices(IEnumerable<string> colony, IEnumerable<BagItem> bag, IEnumerable<string> shown = null)
        {
            // One set spans all three sources, so a name appears once, at its first place; the
            // method yields lazily, so nothing is read until the caller enumerates it.
            var seen = new HashSet<string>();
            foreach (var c in colony ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(c) && seen.Add(c))
                {
                    yield return c;
                }
            }
            foreach (var b in bag ?? Enumerable.Empty<BagItem>())
            {
                // Carried items with MaxStack 1 are left out, since only stacking items may be
                // carried.
                if (b.MaxStack > 1 && !string.IsNullOrEmpty(b.Name) && seen.Add(b.Name))
                {
                    yield return b.Name;
                }
            }
            // Names already shown are added last, so a listed row stays choosable even when
            // nothing in the colony or the bag holds it now.
            foreach (var s in shown ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(s) && seen.Add(s))
                {
                    yield return s;
                }
            }
        }

        /// <summary>An entry belongs to the owner only when it is marked with the owner's id; an unmarked entry belongs to no one.</summary>
        public static bool ByEntry(long markedBy, long owner)
        {
            // An id of 0 means unmarked, so it never matches, even an owner id of 0.
            return markedBy != 0 && markedBy == owner;
        }

        /// <summary>Sets a row from a typed amount: zero or less drops it, and onlyIfNew leaves existing rows alone.</summary>
        public bool SetEntry(string item, int amount, int max, bool onlyIfNew = false)
        {
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }
            var had = Kept(item);
            // onlyIfNew guards only against changing an existing row's amount; an amount of zero
            // or less still drops the row.
            if (onlyIfNew && amount > 0 && had > 0)
            {
                return false;
            }
            if (amount <= 0)
            {
                if (had == 0)
                {
                    return false;
                }
                Remove(item);
                return true;
            }
            if (had == 0)
            {
                return Add(item, amount, max);
            }
            // Comparing with the clamped amount means typing 1200 into a row already at 999
            // reports no change.
            if (had == Clamp(amount))
            {
                return false;
            }
            SetAmount(item, amount);
            return true;
        }

        public void SetAmount(string item, int amount)
        {
            // Changes only an existing row; an unlisted item is ignored and not added.
            var row = _entries.FirstOrDefault(e => e.Item == item);
            if (row != null)
            {
                row.Amount = Clamp(amount);
            }
        }

        /// <summary>What the list asks to hold, 0 when it does not list it.</summary>
        public int Kept(string item)
        {
            var row = _entries.FirstOrDefault(e => e.Item == item);
            return row == null ? 0 : row.Amount;
        }

        /// <summary>The arrows' step: a whole stack when asked for, otherwise StepBy.</summary>
        public static int Step(int amount, bool up, bool wholeStack, int stackSize)
        {
            // A whole stack steps by the stack size (at least 1), otherwise by 5, and the result
            // is clamped: 3 down by 5 gives -2, which becomes 1; 10 up by a stack of 50 gives 60.
            var step = wholeStack ? Math.Max(1, stackSize) : StepBy;
            return Clamp(up ? amount + step : amount - step);
        }

        private static int Clamp(int amount)
        {
            return Math.Max(1, Math.Min(MaxAmount, amount));
        }
    }

    /// <summary>One colony chest, what it holds, how much of it is spare, and how much is for its own order.</summary>
    public struct KeptChest
    {
        public KeptChest(string building, int held, int spare, int forOrder = 0)
        {
            Building = building ?? "";
            Held = held;
            Spare = spare;
            // A negative order share is stored as 0, so ForItsOrder is false for it.
            ForOrder = Math.Max(0, forOrder);
        }

        public string Building { get; }
        public int Held { get; }
        public int Spare { get; }
        /// <summary>What the chest holds back from giving out.</summary>
        public int Kept => Math.Max(0, Held - Spare);
        public int ForOrder { get; }
        /// <summary>Whether at least half of what is kept is for the building's own order.</summary>
        public bool ForItsOrder => ForOrder > 0 && ForOrder * 2 >= Kept;
    }

    public static class StockRules
    {
        /// <summary>The building of the chest keeping the most, or null when none keeps anything.</summary>
        public static string KeptIn(IEnumerable<KeptChest> chests)
        {
            var most = MostKept(chests);
            return most == null ? null : most.Value.Building;
        }

        /// <summary>Which chest keeps the most, or null when none keeps anything.</summary>
        public static KeptChest? MostKept(IEnumerable<KeptChest> chests)
        {
            if (chests == null)
            {
                return null;
            }
            KeptChest? most = null;
            foreach (var c in chests)
            {
                // Only a strictly larger Kept replaces the current best, so on a tie the earlier
                // chest wins, and chests keeping nothing are never chosen.
                if (c.Kept > 0 && (most == null || c.Kept > most.Value.Kept))
                {
                    most = c;
                }
            }
            return most;
        }

        /// <summary>Whether an item stacks, and so may be carried.</summary>
        public static bool Carried(int maxStack) => maxStack > 1;

        /// <summary>An item that does not stack is still taken when it is being built with.</summary>
        public static bool MayTake(int maxStack, bool toBuildWith) => toBuildWith || Carried(maxStack);

        /// <summary>How long a person waits after a fetch that took nothing.</summary>
        public static float FetchPause(int taken) => taken == 0 ? 5f : 0f;

        /// <summary>What a chest may give out: what it holds, less what its keep holds back (and for food, the food beyond its named rows less its food row), less what its own work still uses (<paramref name="working"/>) and what orders have claimed (<paramref name="ordered"/>). For its own use it gives everything it holds.</summary>
        public static int Spare(IReadOnlyDictionary<string, int> contents, StockList keep, string item, Func<string, bool> isFood, bool ownUse, IReadOnlyDictionary<string, int> working = null, IReadOnlyDictionary<string, int> ordered = null)
        {
            var held = Held(contents, item);
            if (ownUse)
            {
                // The building's own use ignores every keep, working and order reserve.
                return held;
            }
            var spare = held;
            if (keep != null)
            {
                // The item's own row comes off first; a building with no row for the item gives
                // out all it holds before the checks below.
                spare = held - keep.Kept(item);
                var food = keep.Kept(StockList.AnyFood);
                if (food > 0 && isFood != null && isFood(item))
                {
                    // Food is also capped by the shared food row. Example: bread 8 and meat 5,
                    // keep bread=3 and *food=6: bread's own row leaves 5, food beyond named is 13
                    // - 3 = 10, less 6 is 4, so 4 bread is spare.
                    spare = Math.Min(spare, FoodBeyondNamed(contents, keep, isFood) - food);
                }
            }
            if (working != null && item != null && working.TryGetValue(item, out var stocking))
            {
                // Working stock caps spare at held minus that amount rather than subtracting
                // again, so an item listed both as a keep row and as working stock is held back
                // once, by the larger of the two.
                spare = Math.Min(spare, held - stocking);
            }
            if (ordered != null && item != null && ordered.TryGetValue(item, out var paid) && paid > 0)
            {
                // Claimed orders are subtracted on top of the keep and working reserves.
                spare -= paid;
            }
            // Any of the steps above can go negative (a food row larger than the food beyond named
            // rows, say); the result never does.
            return Math.Max(0, spare);
        }

        /// <summary>How much of an item the contents hold; for the food row, the food beyond what the named rows keep.</summary>
        public static int Held(IReadOnlyDictionary<string, int> contents, StockList keep, string item, Func<string, bool> isFood)
        {
            if (item != StockList.AnyFood)
            {
                return Held(contents, item);
            }
            // With no keep list every food counts as beyond named rows, since an empty list names
            // none.
            return FoodBeyondNamed(contents, keep ?? new StockList(), isFood);
        }

        /// <summary>The kept rows a building does not hold enough of, each with the amount still missing. The food row counts the food beyond the named rows.</summary>
        public static List<KeepEntry> Short(IReadOnlyDictionary<string, int> contents, StockList keep, Func<string, bool> isFood)
        {
            var has = new List<KeepEntry>();
            if (keep == null)
            {
                return has;
            }
            foreach (var kept in keep.Entries)
            {
                var held = kept.Item == StockList.AnyFood ? FoodBeyondNamed(contents, keep, isFood) : Held(contents, kept.Item);
                if (held < kept.Amount)
                {
                    // The row carries the shortfall, not the target: a keep of wood=50 with 35
                    // held gives wood=15.
                    has.Add(new KeepEntry { Item = kept.Item, Amount = kept.Amount - held });
                }
            }
            return has;
        }

        /// <summary>Food the contents hold beyond what the named rows keep.</summary>
        private static int FoodBeyondNamed(IReadOnlyDictionary<string, int> contents, StockList keep, Func<string, bool> isFood)
        {
            if (contents == null || isFood == null)
            {
                return 0;
            }
            var total = 0;
            var served = 0;
            foreach (var held in contents)
            {
                if (isFood(held.Key))
                {
                    total += held.Value;
                    // Each named row only claims what is actually held, so keep bread=3 with 8
                    // bread leaves 5 bread counting toward the food row, and keep meat=10 with 5
                    // meat claims 5.
                    served += Math.Min(held.Value, keep.Kept(held.Key));
                }
            }
            return total - served;
        }

        private static int Held(IReadOnlyDictionary<string, int> contents, string item)
        {
            // A missing item, a null dictionary or a null name all read as 0.
            return contents != null && item != null && contents.TryGetValue(item, out var n) ? n : 0;
        }
    }

    /// <summary>One carry: a few of one item from one building to another.</summary>
    public sealed class StockRun
    {
        public string To = "";
        public string From = "";
        public string Item = "";
        /// <summary>
        /// Need is the row being filled and Item is what gets carried; they differ for the food
        /// row, where Need is "*food" and Item is the actual food chosen.
        /// </summary>
        public string Need = "";
        public int Amount;
    }

    public static class StockRuns
    {
        public const int MaxCarry = 20;

        /// <summary>What is being filled, so two people are not sent for the same one.</summary>
        public static string ClaimKey(string buildingId, string item)
        {
            // Made from the receiving building and its row name, so a food row claims "*food" as a
            // whole rather than each food item.
            return "stock:" + buildingId + ":" + item;
        }

        /// <summary>The nearest unclaimed need, met from the source with the shortest trip, or null when none can be met.</summary>
        public static StockRun Choose(IReadOnlyList<StockNeed> needs, IReadOnlyList<StockSource> sources, GroundPoint me, Func<string, bool> claimed, Func<string, bool> isFood, Func<string, string, bool> fits = null)
        {
            if (needs == null || sources == null)
            {
                return null;
            }
            // Needs are tried nearest to the walker first, and the first one any source can meet
            // is returned, even when a farther need would have a shorter total trip.
            foreach (var need in needs.Where(n => n.Missing > 0).OrderBy(n => Distance(me, n.At)))
            {
                if (claimed != null && claimed(ClaimKey(need.BuildingId, need.Item)))
                {
                    continue;
                }
                var food = need.Item == StockList.AnyFood;
                StockSource? nearest = null;
                var best = float.MaxValue;
                foreach (var s in sources)
                {
                    // A source is skipped when it has nothing spare or is the needing building
                    // itself; for the food row any food item qualifies, otherwise the item names
                    // must match exactly.
                    if (s.Spare <= 0 || s.BuildingId == need.BuildingId || (food ? (isFood == null || !isFood(s.Item)) : s.Item != need.Item))
                    {
                        continue;
                    }
                    if (fits != null && !fits(need.BuildingId, s.Item))
                    {
                        continue;
                    }
                    // The whole trip counts: to the source, then on to the need.
                    var cost = Distance(me, s.At) + Distance(s.At, need.At);
                    // A new source must be shorter by more than 0.01, so near ties keep the
                    // earlier source in the list.
                    if (cost < best - 0.01f)
                    {
                        nearest = s;
                        best = cost;
                    }
                }
                if (nearest != null)
                {
                    // The load is the smallest of the shortfall, the source's spare and MaxCarry:
                    // missing 35 with 12 spare carries 12, and missing 35 with 40 spare carries
                    // 20.
                    return new StockRun { To = need.BuildingId, From = nearest.Value.BuildingId, Item = nearest.Value.Item, Need = need.Item, Amount = Math.Min(MaxCarry, Math.Min(need.Missing, nearest.Value.Spare)) };
                }
            }
            return null;
        }

        private static float Distance(GroundPoint a, GroundPoint b)
        {
            // Only X and Z are used, so height differences do not change a trip's cost.
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }
    }
    /// <summary>What a field needs: its plots, and the crops it grows that have a seed.</summary>
    public sealed class FieldSeeds
    {
        public FieldSeeds(int plots, IEnumerable<CropInfo> crops)
        {
            Plots = Math.Max(0, plots);
            // Crops without a seed are dropped here, so they neither get seeds in OfFarm nor share
            // the field's plots; a null crop list counts as no crops.
            Crops = (crops ?? new CropInfo[0]).Where(c => c != null && !string.IsNullOrEmpty(c.Seed)).ToList();
        }

        public int Plots { get; }
        public IReadOnlyList<CropInfo> Crops { get; }
    }

    public static class WorkingStock
    {
        /// <summary>The replant seeds a lumberjack keeps, each at the given amount.</summary>
        public static Dictionary<string, int> OfLumberjack(IEnumerable<string> replantSeeds, int each = 10)
        {
            var kept = new Dictionary<string, int>();
            foreach (var seed in replantSeeds ?? new string[0])
            {
                if (!string.IsNullOrEmpty(seed))
                {
                    // A name listed twice keeps one entry; empty names are skipped.
                    kept[seed] = each;
                }
            }
            return kept;
        }

        /// <summary>Whether a building holds stock for its own order: a house being raised always does, camps and storehouses do not.</summary>
        public static bool HoldsOrder(bool isCamp, bool isStorehouse, bool isHouseRaise = false) => isHouseRaise || (!isCamp && !isStorehouse);

        /// <summary>What a farm keeps ready: for each field, its plots shared over its crops, times the seeds each crop needs. Bushes need none.</summary>
        public static Dictionary<string, int> OfFarm(IEnumerable<FieldSeeds> fields)
        {
            var kept = new Dictionary<string, int>();
            foreach (var field in fields ?? new FieldSeeds[0])
            {
                // Fields with no plots or no seeded crops add nothing.
                if (field == null || field.Plots <= 0 || field.Crops.Count == 0)
                {
                    continue;
                }
                // Plots over the crops, rounded up, so every crop is covered.
                var plants = (field.Plots + field.Crops.Count - 1) / field.Crops.Count;
                // Bushes still count in the division above, so they take their share of plots
                // without adding seeds. Example: 10 plots over 3 crops gives 4 plants each; a crop
                // needing 2 seeds per plant keeps 8. The same seed across several fields adds up.
                foreach (var crop in field.Crops.Where(c => !c.IsBush))
                {
                    kept[crop.Seed] = (kept.TryGetValue(crop.Seed, out var already) ? already : 0) + plants * crop.SeedCount;
                }
            }
            return kept;
        }
    }
    /// <summary>Where a carrier puts down what it has no room for.</summary>
    public static class FullChest
    {
        /// <summary>The storehouse first, then the Town Hall, then the nearest chest with room; null when none has any.</summary>
        public static string Choose(IReadOnlyList<ChestRoom> chests, GroundPoint me)
        {
            if (chests == null)
            {
                return null;
            }
            // The storehouse and Town Hall passes take the first one in list order that has room,
            // however far away it is; distance is only used by the last pass.
            foreach (var chest in chests)
            {
                if (chest.IsStorehouse && chest.HasRoom)
                {
                    return chest.BuildingId;
                }
            }
            foreach (var chest in chests)
            {
                if (chest.IsTownHall && chest.HasRoom)
                {
                    return chest.BuildingId;
                }
            }
            string nearest = null;
            var best = float.MaxValue;
            foreach (var chest in chests)
            {
                if (!chest.HasRoom)
                {
                    continue;
                }
                // Ground distance on X and Z only; among equally near chests the first in the list
                // wins.
                var d = (float)Math.Sqrt((chest.At.X - me.X) * (chest.At.X - me.X) + (chest.At.Z - me.Z) * (chest.At.Z - me.Z));
                if (d < best)
                {
                    best = d;
                    nearest = chest.BuildingId;
                }
            }
            return nearest;
        }
    }

    /// <summary>Asks a chest's owner before using it, and takes it after a few asks.</summary>
    public sealed class StorageClaim
    {
        public const float AskAgainAfter = 1f;
        public const int AsksBeforeTaking = 5;

        /// <summary>
        /// The owner being asked now; 0 means no ask is running, so the next visit to an owned
        /// chest starts counting again.
        /// </summary>
        private long _askedOwner;
        private int _asks;
        /// <summary>
        /// Starts at 0, but a new owner skips the wait check, so the first ask is never delayed.
        /// </summary>
        private float _lastAsked;

        /// <summary>The next step for one visit to one chest: use your own, wait while it is open here, take an unowned one; otherwise ask the owner once a second, and take it after enough asks while nobody has it open.</summary>
        public StorageStep Next(bool isOwner, bool openHere, bool openOnNetwork, long owner, float now)
        {
            if (isOwner || openHere || owner == 0)
            {
                _askedOwner = 0;
                // Using your own chest, finding it open here or taking an unowned one (owner 0)
                // clears any running ask.
                return isOwner ? StorageStep.Use : openHere ? StorageStep.Busy : StorageStep.Take;
            }
            if (owner != _askedOwner)
            {
                _askedOwner = owner;
                _asks = 0;
            }
            else if (now - _lastAsked < AskAgainAfter)
            {
                return StorageStep.Wait;
            }
            // Trace for one owner, a second apart, chest closed on the network: visits 1 to 5
            // return Ask and raise the count to 5; visit 6 returns Take. While the chest is open
            // on the network the asks still go out but are not counted, so it is never taken then.
            if (_asks >= AsksBeforeTaking && !openOnNetwork)
            {
                _askedOwner = 0;
                return StorageStep.Take;
            }
            if (!openOnNetwork)
            {
                _asks++;
            }
            _lastAsked = now;
            return StorageStep.Ask;
        }
    }

    /// <summary>What the colony store looks for, so the rules can be tested without the game.</summary>
    public static class StorehouseRules
    {
        /// <summary>How often the store is scanned.</summary>
        public const float ScanSeconds = 5f;
        /// <summary>How far below the floor a piece may sit and still count.</summary>
        public const float UnderTheFloor = 0.3f;
        /// <summary>A piece flush with another is overlapping not at all. Only a real overlap counts.</summary>
        public const float Through = 0.1f;

        /// <summary>Why a storehouse will not go where it is being put, or none.</summary>
        public static RedReason PlaceRed(int otherStorehousesInColony, bool hasBuilderHut)
        {
            if (otherStorehousesInColony > 0)
            {
                // A second storehouse is refused before the builder hut is checked, so it reports
                // OnlyOneStorehouse even when no hut exists.
                return RedReason.OnlyOneStorehouse;
            }
            if (!hasBuilderHut)
            {
                return RedReason.NeedsBuilderHut;
            }
            return RedReason.None;
        }

        /// <summary>A piece belongs to the store when it is inside the room, is a piece, is not a colony building or anyone's own, is not on a vehicle, and sits no deeper than UnderTheFloor below the floor.</summary>
        public static bool Joins(bool insideRoom, bool isPiece, bool isColonyBuilding, bool isPersonal, bool onVehicle, float aboveFloor = 0f)
        {
            // aboveFloor -0.3 still counts; -0.31 does not. Colony buildings, personal pieces and
            // anything on a vehicle are never part of the store.
            return insideRoom && isPiece && !isColonyBuilding && !isPersonal && !onVehicle && aboveFloor >= -UnderTheFloor;
        }

        /// <summary>Which of the new pieces the chest runs through, or -1 when it runs through none of them.</summary>
        public static int InTheWayOf(PieceBox chest, IReadOnlyList<PieceBox> newPieces)
        {
            if (newPieces == null)
            {
                return -1;
            }
            for (var i = 0; i < newPieces.Count; i++)
            {
                if (RunsThrough(chest, newPieces[i]))
                {
                    // Returns the first piece in list order it runs through, not the deepest
                    // overlap.
                    return i;
                }
            }
            return -1;
        }

        private static bool RunsThrough(PieceBox a, PieceBox b)
        {
            // The overlap must exceed Through on all three axes: boxes on 0..1 and 0.95..2 along X
            // share 0.05 and do not count, and boxes that only touch share 0.
            return Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > Through
                && Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > Through
                && Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > Through;
        }

        /// <summary>Which building a chest's things are put into first: a person's own hut, then a building site, then a storehouse, then the Town Hall, then any other colony building.</summary>
        public static int Rank(bool isOwnHut, bool isStorehouse, bool isTownHall)
        {
            // This overload treats the building as not a site, so it never returns 1.
            return Rank(isOwnHut, isStorehouse, isTownHall, false);
        }

        public static int Rank(bool isOwnHut, bool isStorehouse, bool isTownHall, bool isSite)
        {
            // Lower ranks are filled first; the checks run in this order, so a hut that is also a
            // storehouse still ranks 0.
            if (isOwnHut)
            {
                return 0;
            }
            if (isSite)
            {
                return 1;
            }
            if (isStorehouse)
            {
                return 2;
            }
            return isTownHall ? 3 : 4;
        }
    }

    /// <summary>Which warning the store window shows, so the rule can be tested without the game.</summary>
    public static class StorehouseWarnings
    {
        public static StorehouseWarning For(bool hasStorehouse, bool storeFull, int couriers, int holding)
        {
            // With neither couriers nor holding there is no warning, even if the store is full.
            if (Math.Max(couriers, holding) <= 0)
            {
                return StorehouseWarning.None;
            }
            if (hasStorehouse && storeFull)
            {
                // A full store is reported when couriers exist even if nothing is held, e.g. 2
                // couriers, 0 holding, full store gives Full, not full gives None.
                return StorehouseWarning.Full;
            }
            if (holding <= 0)
            {
                return StorehouseWarning.None;
            }
            // Holding without a storehouse gives HoldingUnseen.
            return hasStorehouse ? StorehouseWarning.Holding : StorehouseWarning.HoldingUnseen;
        }
    }

    /// <summary>How a scan becomes the room gauge's verdict: null to keep the last one.</summary>
    public static class StoreFullness
    {
        /// <summary>Not full while the window is closed; null when nothing was scanned; otherwise full when the inside has no room.</summary>
        public static bool? Judge(bool open, bool scanned, bool insideHasRoom)
        {
            if (!open)
            {
                return false;
            }
            if (!scanned)
            {
                // null tells the caller to keep its previous verdict rather than change it.
                return null;
            }
            return !insideHasRoom;
        }
    }
    /// <summary>Where one pile is, and what it holds.</summary>
    public sealed class ChestCount
    {
        public ChestCount(string where, IReadOnlyDictionary<string, int> items)
        {
            Where = where ?? "";
            // A null name becomes "" and null contents become empty, so Totals can read any
            // ChestCount without further checks.
            Items = items ?? new Dictionary<string, int>();
        }

        public string Where { get; }
        public IReadOnlyDictionary<string, int> Items { get; }
    }

    /// <summary>One row of what the chests hold between them.</summary>
    public sealed class StockLine
    {
        public string Item = "";
        public int Total;
        /// <summary>The biggest single pile, and where it is.</summary>
        public int MostCount;
        public string MostAt = "";
    }

    public static class ColonyStock
    {
        /// <summary>What the chests hold between them, largest total first. A row names where its biggest pile is.</summary>
        public static List<StockLine> Totals(IEnumerable<ChestCount> chests)
        {
            var lines = new Dictionary<string, StockLine>();
            if (chests != null)
            {
                foreach (var chest in chests)
                {
                    if (chest == null)
                    {
                        continue;
                    }
                    foreach (var held in chest.Items)
                    {
                        if (string.IsNullOrEmpty(held.Key) || held.Value <= 0)
                        {
                            continue;
                        }
                        if (!lines.TryGetValue(held.Key, out var line))
                        {
                            // Empty names and zero or negative counts were skipped above, so every
                            // row made here has a positive total.
                            line = new StockLine { Item = held.Key };
                            lines[held.Key] = line;
                        }
                        line.Total += held.Value;
                        // Only a strictly bigger pile moves MostAt, so on equal piles the first
                        // chest listed keeps it. Example: chests A wood=5, B wood=9, C wood=9 give
                        // Total 23, MostCount 9, MostAt B.
                        if (held.Value > line.MostCount)
                        {
                            line.MostCount = held.Value;
                            line.MostAt = chest.Where;
                        }
                    }
                }
            }
            // Equal totals are ordered by item name with ordinal comparison, so the order does not
            // depend on culture.
            return lines.Values.OrderByDescending(l => l.Total).ThenBy(l => l.Item, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>Watches a walker for lack of progress: checks once a second, hops on the first stop, sidesteps for a moment on the next, and changes side every two sidesteps.</summary>
    public sealed class StraightWalk
    {
        /// <summary>
        /// Seconds between progress checks; a move of at least Progress units since the last check
        /// counts as progress.
        /// </summary>
        public const double CheckSeconds = 1;
        public const float Progress = 0.25f;
        public const double AsideSeconds = 0.8;

        private float _x;
        private float _z;
        private double _checkAt;
        private double _asideUntil = double.NegativeInfinity;
        private int _stops;
        private int _asides;
        /// <summary>
        /// Always 1 or -1; Start sets it, and Side flips from it in pairs.
        /// </summary>
        private int _firstSide = 1;

        public int Side { get; private set; } = 1;

        /// <summary>
        /// Must be called at the start of each walk: it sets the reference position and first check
        /// time and clears all counts, since otherwise Next measures from stale values.
        /// </summary>
        public void Start(float x, float z, double now, int firstSide)
        {
            _x = x;
            _z = z;
            _checkAt = now;
            _asideUntil = double.NegativeInfinity;
            _stops = 0;
            _asides = 0;
            // Zero counts as positive, so it starts on side 1.
            _firstSide = firstSide >= 0 ? 1 : -1;
            Side = _firstSide;
        }

        public UnstuckMove Next(float x, float z, double now)
        {
            // While a sidestep lasts it keeps returning Sidestep without checking progress.
            if (now < _asideUntil)
            {
                return UnstuckMove.Sidestep;
            }
            if (now - _checkAt < CheckSeconds)
            {
                return UnstuckMove.None;
            }
            var dx = x - _x;
            var dz = z - _z;
            // Only ground distance counts; the new position becomes the reference whether or not
            // the walker moved.
            var moved = Math.Sqrt(dx * dx + dz * dz) >= Progress;
            _x = x;
            _z = z;
            _checkAt = now;
            if (moved)
            {
                // Progress resets the stop count but not the sidestep count, so the side pattern
                // carries on through the walk.
                _stops = 0;
                return UnstuckMove.None;
            }
            _stops++;
            // Odd stops hop and even stops sidestep: stop 1 hops, stop 2 sidesteps, stop 3 hops,
            // and so on.
            if (_stops % 2 == 1)
            {
                return UnstuckMove.Hop;
            }
            // Sidesteps 1 and 2 go to the first side, 3 and 4 to the other, 5 and 6 back to the
            // first. The next check is a full second after this one, after the 0.8-second sidestep
            // has ended.
            Side = _asides / 2 % 2 == 0 ? _firstSide : -_firstSide;
            _asides++;
            _asideUntil = now + AsideSeconds;
            return UnstuckMove.Sidestep;
        }
    }

    /// <summary>A remote call as data: the component and method, its arguments, the answer and refusal, and the keys that go with it.</summary>
    public sealed class StrangerRpc
    {
        /// <summary>
        /// Holds strings and one flag only, with no behaviour of its own in this file.
        /// </summary>
        public string Component;
        public string Name;
        public string Args;
        public string Answer;
        public string Refusal;
        public string Keys;
        public bool Pre;
    }
}
