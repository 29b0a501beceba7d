using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// One stack of food, as the meal logic sees it: which item, how many there are, and how
/// much being hungry it relieves.
/// </summary>
public readonly struct FoodStock
{
    public FoodStock(string item, int count, float value)
    {
        // A null item becomes empty, so the name ordering and the recent-meal lookups never see
        // null.
        Item = item ?? "";
        Count = count;
        Value = value;
    }

    public string Item { get; }

    public int Count { get; }

    public float Value { get; }
}

/// <summary>
/// How a character fares with food: what she eats, when she should eat, and how much she
/// slows down while hungry. Pure rules; the character applies them.
/// </summary>
public static class Meals
{
    /// <summary>A day on which she never ate.</summary>
    public const int NeverAte = -1;

    /// <summary>The slowest a hungry character ever works, as a fraction of her normal speed.</summary>
    public const float SlowestWork = 0.1f;

    /// <summary>How many of the last meals she has had she will not eat again, while she has a choice.</summary>
    public const int AvoidLast = 3;

    /// <summary>How long a hungry character waits before looking for food again.</summary>
    public const float HungryLookSeconds = 30f;

    /// <summary>
    /// What she eats from the stock, with no memory of earlier meals: see
    /// <see cref="Choose(IEnumerable{FoodStock}, IReadOnlyList{string})"/>.
    /// </summary>
    public static string Choose(IEnumerable<FoodStock> stock) => Choose(stock, null);

    /// <summary>
    /// What she eats. Only food she has and that relieves hunger counts; the least filling
    /// comes first, then the most plentiful, then by name. An item she ate in the last
    /// <see cref="AvoidLast"/> meals is passed over while another is at hand; when all were
    /// eaten lately, she takes the one eaten longest ago. Nothing to eat is null.
    /// </summary>
    public static string Choose(IEnumerable<FoodStock> stock, IReadOnlyList<string> recent)
    {
        // Least filling first, so richer food is saved; a stack with no count or no value is never
        // chosen.
        var items = stock.Where(f => f.Count > 0 && f.Value > 0)
            .OrderBy(f => f.Value)
            .ThenByDescending(f => f.Count)
            .ThenBy(f => f.Item, StringComparer.Ordinal)
            .Select(f => f.Item)
            .ToList();
        if (items.Count == 0)
        {
            return null;
        }

        // With no memory the pick is the first of the ordering; null and an empty list behave the
        // same.
        if (recent == null || recent.Count == 0)
        {
            return items[0];
        }

        // Only the last AvoidLast entries of recent are avoided: with recent [a,b,c,d,e] only c, d
        // and e are passed over.
        var lately = recent.Skip(Math.Max(0, recent.Count - AvoidLast)).ToList();
        // Keeps the first-choice ordering among the foods not eaten lately.
        string fresh = items.FirstOrDefault(i => !lately.Contains(i));
        if (fresh != null)
        {
            return fresh;
        }

        // Everything has been eaten lately: take what she ate longest ago.
        var eaten = recent.ToList();
        // LastIndexOf gives the latest position of each item in the whole memory; the item with
        // the smallest one was eaten longest ago. An item not in the full memory gets -1 and would
        // go first, but the step before has already returned any such item.
        return items.OrderBy(i => eaten.LastIndexOf(i)).First();
    }

    /// <summary>
    /// Whether a character counts as fed. One not eating at all, or who has never eaten, always
    /// does; otherwise she must not be hungry and must have eaten today or yesterday -- a meal
    /// day ahead of today does not count.
    /// </summary>
    public static bool Fed(int lastMealDay, bool hungry, int today, bool eating) =>
        !eating
        || FirstDay(lastMealDay)
        || !hungry && lastMealDay <= today && today - lastMealDay <= 1;

    /// <summary>
    /// Whether today still wants her eating: she has eaten before, has not eaten today, and it
    /// is not night.
    /// </summary>
    public static bool Due(int lastMealDay, int today, bool night) =>
        !FirstDay(lastMealDay) && today != lastMealDay && !night;

    /// <summary>
    /// Whether she should look for food again: she is hungry although she ate today, it is
    /// not night, and she last looked at least <see cref="HungryLookSeconds"/> ago.
    /// </summary>
    public static bool LooksAgain(bool hungry, int lastMealDay, int today, bool night, float sinceLooked) =>
        hungry && lastMealDay == today && !night && sinceLooked >= HungryLookSeconds;

    /// <summary>
    /// Whether she should look for a meal now at all: she is looking again
    /// (<paramref name="again"/>), or a meal is due and she is not already at the table.
    /// </summary>
    public static bool ShouldLook(bool due, bool again, bool atTable) =>
        again || (due && !atTable);

    /// <summary>Whether she has never eaten.</summary>
    public static bool FirstDay(int lastMealDay) => lastMealDay == NeverAte;

    /// <summary>How fast she works: full speed when fed; when hungry, the given speed kept between <see cref="SlowestWork"/> and full.</summary>
    public static float WorkSpeed(bool hungry, float hungrySpeed) =>
        !hungry ? 1f : Math.Max(SlowestWork, Math.Min(1f, hungrySpeed));
}
