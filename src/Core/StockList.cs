using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// One line of a stock list: how many of an item a building keeps.
/// </summary>
public sealed class KeepEntry
{
    public string Item = "";
    public int Amount;
}

/// <summary>
/// What a kind of building is supposed to keep in stock.
///
/// The player sets this once, and settlers do the rest: they fetch from
/// another building until the target is met. It is what makes a stock of
/// food a settlement has actually stocked behave differently from one that
/// has food only because someone walked out of their home carrying a cooked
/// meat and dropped it in the ocean the night before, which is how every one
/// of them goes hungry.
///
/// A list travels on an individual building as one string, because that is
/// the only shape a ZDO holds: items joined with semicolons, amounts joined to
/// them with an equals sign. The version in front is so a save from this alpha can be
/// told apart from one a later build wrote, rather than silently read wrongly.
/// </summary>
public sealed class StockList
{
    /// <summary>
    /// The reserved entry for any kind of food. Placed from the food list
    /// on the menu, and by default in every Town Hall: being hungry is the
    /// one need a settler cannot work around.
    /// </summary>
    public const string AnyFood = "*food";

    /// <summary>
    /// The range an amount may take. Above it is not reachable with one step
    /// of either button, and below one is the same as not keeping it at all.
    /// </summary>
    public const int MinAmount = 1;
    /// <summary>
    /// Amounts are held to 1..999 on read, add, set and step.
    /// </summary>
    public const int MaxAmount = 999;

    /// <summary>
    /// The fine step, for eight and mead.
    /// </summary>
    public const int StepBy = 5;

    /// <summary>
    /// A coarse step keeps to whole stacks, so an amount is a count of full
    /// barrels or crates and not a count that needs a line worked out.
    /// </summary>
    public const int AnyFoodStack = 10;
    public const int TownHallFood = 10;

    /// <summary>
    /// The version prefix is written on every encode and stripped on decode when present; a string
    /// without it is read the same way.
    /// </summary>
    private const string Version = "1|";

    /// <summary>
    /// What a keeping building may hold. A player editing saves by hand, or
    /// a save that was shared, must not be able to make one of these a thing
    /// to walk to: settlers read this string sixty times a second around
    /// every keeping building within their range, and a list is part of the
    /// region's save, not of the player's account.
    ///
    /// The editor never builds one longer than its caps already allow,
    /// which is between them, so nothing of what someone can build is cut.
    /// </summary>
    public const int MaxDecoded = 200;

    private readonly System.Collections.Generic.List<KeepEntry> _entries = new System.Collections.Generic.List<KeepEntry>();

    public System.Collections.Generic.IReadOnlyList<KeepEntry> Entries => _entries;

    /// <summary>
    /// Most lines one building may keep.
    /// </summary>
    public static int MaxEntries(bool hallOrLonghouse, int level)
    {
        // Uses the literal 10, which must stay equal to PerLevelHallOrLonghouse.
        int perLevel = hallOrLonghouse ? 10 : PerLevel;
        return perLevel * System.Math.Max(1, System.Math.Min(5, level));
    }
    /// <summary>
    /// Plain buildings keep 5 lines per level and a hall or longhouse 10, with the level held to
    /// 1..5, so at most 25 or 50.
    /// </summary>
    public const int PerLevel = 5;
    public const int PerLevelHallOrLonghouse = 10;

    /// <summary>
    /// Reads one that was saved. A building that has never been given one
    /// gets the Town Hall default, which is the one a newcomer finds: a
    /// colony that opens on hungry settlers every time is a colony someone
    /// stops playing on purpose.
    /// </summary>
    public static StockList Decode(string saved, bool isTownHall)
    {
        var list = new StockList();
        // Only a missing or empty string gets the default; a saved empty list ("1|") comes back
        // empty, even for a Town Hall.
        if (string.IsNullOrEmpty(saved))
        {
            if (isTownHall)
            {
                list._entries.Add(new KeepEntry { Item = AnyFood, Amount = TownHallFood });
            }

            return list;
        }

        string body = saved.StartsWith(Version, System.StringComparison.Ordinal) ? saved.Substring(Version.Length) : saved;
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (string pair in body.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Reading stops at 200 lines, whatever the save holds.
            if (list._entries.Count >= MaxDecoded)
            {
                break;
            }
            // The editor stores "item=amount" joined with a semicolon, since a
            // save cannot hold \n. One line without an "=" in it is simply dropped.
            int at = pair.IndexOf('=');
            // An "=" at the start leaves no item name, so that pair is dropped too.
            if (at <= 0)
            {
                continue;
            }

            string item = pair.Substring(0, at).Trim();
            // Only the first line for an item counts; repeats are ignored.
            if (item.Length == 0 || !seen.Add(item))
            {
                continue;
            }

            // An amount that does not parse drops the line; one that parses is clamped, so "0"
            // becomes 1 and "5000" becomes 999.
            if (int.TryParse(pair.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
            {
                list._entries.Add(new KeepEntry { Item = item, Amount = Clamp(amount) });
            }
        }

        return list;
    }

    /// <summary>
    /// Back to the string a ZDO keeps.
    /// </summary>
    public string Encode()
    {
        // Items are written as given; an item holding ";" or "=" would not read back the same.
        return Version + string.Join(";", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(_entries,
            e => e.Item + "=" + e.Amount.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Adds a line, or reports that there is no room or the line is already
    /// there. Changing an amount is not adding: the amount stepper is for
    /// that, and folding the two together would make picking a second food
    /// mean two clicks instead of one.
    /// </summary>
    public bool Add(string item, int amount, int max)
    {
        // The limit is the caller's max, so the same list can be capped by building level.
        if (string.IsNullOrEmpty(item) || _entries.Count >= max || System.Linq.Enumerable.Any(_entries, e => e.Item == item))
        {
            return false;
        }

        _entries.Add(new KeepEntry { Item = item, Amount = Clamp(amount) });
        return true;
    }

    public void Remove(string item)
    {
        // Removing an item not on the list does nothing.
        _entries.RemoveAll(e => e.Item == item);
    }

    public void SetAmount(string item, int amount)
    {
        KeepEntry entry = System.Linq.Enumerable.FirstOrDefault(_entries, e => e.Item == item);
        // Setting the amount of an item not on the list does nothing.
        if (entry != null)
        {
            entry.Amount = Clamp(amount);
        }
    }

    /// <summary>
    /// What this building keeps of one item in one entry.
    ///
    /// 0 rather than an exception for an item nobody put a line on: Kept is checked
    /// once per nearby item a settler sees.
    /// </summary>
    public int Kept(string item)
    {
        KeepEntry entry = System.Linq.Enumerable.FirstOrDefault(_entries, e => e.Item == item);
        return entry == null ? 0 : entry.Amount;
    }

    /// <summary>
    /// The amount a stepper would land on: whole stacks when the item comes
    /// in them, fives otherwise, and never below one.
    ///
    /// down is from the player, not from MinAmount: the one way out of a line is
    /// Remove.
    /// </summary>
    public static int Step(int amount, bool up, bool wholeStack, int stackSize)
    {
        // A stack size of 0 or less steps by 1 instead.
        int by = wholeStack ? System.Math.Max(1, stackSize) : StepBy;
        // Stepping down from 5 by 5 lands on 1, not 0, so a line never goes away by stepping.
        return Clamp(up ? amount + by : amount - by);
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

    private static int Clamp(int amount)
    {
        return System.Math.Max(MinAmount, System.Math.Min(MaxAmount, amount));
    }
}
