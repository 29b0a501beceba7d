using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>One chest that keeps something: its place and how much of the item it holds and can keep.</summary>
public struct KeptChest
{
    public KeptChest(string building, int held, int spare, int forOrder = 0)
    {
        // A null building name is stored as empty.
        Building = building ?? "";
        Held = held;
        Spare = spare;
        // A negative order is treated as none.
        ForOrder = Math.Max(0, forOrder);
    }

    public string Building { get; }

    public int Held { get; }

    public int Spare { get; }

    /// <summary>
    /// Kept is what is held beyond the spare part, never below zero; held 30 with spare 10 keeps
    /// 20.
    /// </summary>
    public int Kept => Math.Max(0, Held - Spare);

    public int ForOrder { get; }

    /// <summary>
    /// A chest counts as held for its order when the order is at least half of what it keeps: order
    /// 10 against kept 20 qualifies, against 21 it does not.
    /// </summary>
    public bool ForItsOrder => ForOrder > 0 && ForOrder * 2 >= Kept;
}

/// <summary>What a building keeps of an item, has spare of it, and is short of.</summary>
public static class StockRules
{
    /// <summary>
    /// Where a settler reaches for one: the chest that keeps the most of it.
    /// Setting aside is no forecast, and the nearest chest with a line taken from it
    /// like some nearer one with a line is no colony at all: a settler walks on by the
    /// storehouse to pull what the Town Hall is kept stocked with.
    /// </summary>
    public static string KeptIn(IEnumerable<KeptChest> chests)
    {
        return MostKept(chests)?.Building;
    }

    /// <summary>
    /// The chest a settler draws from for the item: whole, not just its place.
    /// A nearer hall or holding barrel under the line draws through to the
    /// chest that holds it or the storehouse, so the line has to name that
    /// chest's spare as well, by the same reasoning.
    /// </summary>
    public static KeptChest? MostKept(IEnumerable<KeptChest> chests)
    {
        if (chests == null)
        {
            return null;
        }

        KeptChest? most = null;
        foreach (KeptChest chest in chests)
        {
            // Chests keeping nothing are never chosen, so every chest empty gives null.
            if (chest.Kept <= 0)
            {
                continue;
            }

            // Ties keep the earlier chest, so input order decides between equal ones.
            if (most != null && chest.Kept <= most.Value.Kept)
            {
                continue;
            }

            most = chest;
        }

        return most;
    }

    /// <summary>A settler may carry an item only if it stacks, so a meal joins the food pile instead of taking the hands.</summary>
    public static bool Carried(int maxStack)
    {
        return maxStack > 1;
    }

    /// <summary>Whether a settler may take from a store: anything they can work with, or a tool they lack.</summary>
    public static bool MayTake(int maxStack, bool toBuildWith)
    {
        return toBuildWith || Carried(maxStack);
    }

    /// <summary>
    /// How long a settler studies a chest before taking from it.
    ///
    /// Just behind a golden chest watching it open nothing else just hears wood
    /// again and again, so they stand a moment after a take that brought
    /// nothing, then go on: a second store is a real find, and taking from it
    /// now doesn't have to wait for the next lap.
    /// </summary>
    public static float FetchPause(int taken)
    {
        // No pause after a take that moved items, five seconds after one that moved none.
        return taken != 0 ? 0 : 5;
    }

    /// <summary>What one item may be taken to: a line keeps only the surplus above it, and further taking is left to the hungry.</summary>
    public static int Spare(IReadOnlyDictionary<string, int> contents, StockList keep, string item, Func<string, bool> isFood, bool ownUse, IReadOnlyDictionary<string, int> working = null, IReadOnlyDictionary<string, int> ordered = null)
    {
        int held = Held(contents, item);
        if (ownUse)
        {
            // A building's own use may take all it holds, ignoring every line.
            return held;
        }

        int spare = held;
        if (keep != null)
        {
            // Spare can go negative here; the final clamp brings it to zero.
            spare -= keep.Kept(item);
            int any = keep.Kept(StockList.AnyFood);
            if (any > 0 && isFood != null && isFood(item))
            {
                // Only what the other food leaves once it is kept is food.
                // Measuring each chest on its own counts a barrel of mead
                // and a barrel of berries as two lots of spare food, and a
                // building holding fifty spare mead and ten berries then says
                // it has sixty and goes on making mead, which is how a coarse
                // step reads as ignoring what is asked of it.
                spare = Math.Min(spare, FoodBeyondNamed(contents, keep, isFood) - any);
            }
        }

        // What the building's own settlers will work on: seed for a farmer,
        // a tool for somebody who has it marked, what someone is cooking right now.
        if (working != null && item != null && working.TryGetValue(item, out int needed))
        {
            // The working need is measured from what is held, not from what is left after the
            // lines, and only lowers spare.
            spare = Math.Min(spare, held - needed);
        }

        // What the crafting menu has been told to make: queued or being made,
        // so a settler does not take the ore or the fuel the order is waiting on,
        // and make again what has already been asked for.
        if (ordered != null && item != null && ordered.TryGetValue(item, out int asked) && asked > 0)
        {
            // Ordered amounts are subtracted on top, so a line and an order together can take all
            // spare.
            spare -= asked;
        }

        // Never negative, so callers can test for above zero.
        return Math.Max(0, spare);
    }

    /// <summary>What a building holds of an item for keeping account: the wildcard is the food not named in the list.</summary>
    public static int Held(IReadOnlyDictionary<string, int> contents, StockList keep, string item, Func<string, bool> isFood)
    {
        if (item == StockList.AnyFood)
        {
            // A null list counts every food held as beyond the named lines.
            return FoodBeyondNamed(contents, keep ?? new StockList(), isFood);
        }

        return Held(contents, item);
    }

    /// <summary>What a building is short of: each line kept against the food a chest holds beyond the named lines.</summary>
    public static List<KeepEntry> Short(IReadOnlyDictionary<string, int> contents, StockList keep, Func<string, bool> isFood)
    {
        var shortfall = new List<KeepEntry>();
        if (keep == null)
        {
            return shortfall;
        }

        foreach (KeepEntry entry in keep.Entries)
        {
            // The wildcard line is met only by food not already counting towards a named line.
            int held = entry.Item == StockList.AnyFood
                ? FoodBeyondNamed(contents, keep, isFood)
                : Held(contents, entry.Item);
            if (held < entry.Amount)
            {
                // The shortfall is what is missing, not the line's amount: keep 10, hold 4, short
                // 6.
                shortfall.Add(new KeepEntry { Item = entry.Item, Amount = entry.Amount - held });
            }
        }

        return shortfall;
    }

    /// <summary>
    /// What a building holds of any kind of food the named lines don't
    /// already account for.
    /// </summary>
    private static int FoodBeyondNamed(IReadOnlyDictionary<string, int> contents, StockList keep, Func<string, bool> isFood)
    {
        if (contents == null || isFood == null)
        {
            return 0;
        }

        int food = 0;
        int counted = 0;
        foreach (KeyValuePair<string, int> stack in contents)
        {
            if (!isFood(stack.Key))
            {
                continue;
            }

            food += stack.Value;
            // Each food counts towards its own line only up to the line's amount; 30 berries
            // against a line of 10 leave 20 for the wildcard.
            counted += Math.Min(stack.Value, keep.Kept(stack.Key));
        }

        return food - counted;
    }

    private static int Held(IReadOnlyDictionary<string, int> contents, string item)
    {
        return contents == null || item == null || !contents.TryGetValue(item, out int held) ? 0 : held;
    }
}
