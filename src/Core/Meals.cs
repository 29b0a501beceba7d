/*
 * Chooses what a settler eats and tracks meal timing by day number. Choose filters the stock to
 * food that is present and has value, ranks it and prefers foods not among the last AvoidLast
 * meals, hot ones first. Fed, Due, LooksAgain and ShouldLook decide from the last meal day, hunger
 * and night whether the settler counts as fed and when to look for food. WorkSpeed gives how much
 * hunger slows work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public struct FoodStock
    {
        public FoodStock(string item, int count, float value)
        {
            // A null item name is stored as an empty string.
            Item = item ?? "";
            Count = count;
            Value = value;
        }

        public string Item { get; }

        public int Count { get; }

        public float Value { get; }
    }

    /// <summary>What a settler eats, and whether they have eaten today.</summary>
    public static class Meals
    {
        /// <summary>
        /// Last-meal-day value for a settler who has never eaten.
        /// </summary>
        public const int NeverAte = -1;
        public const float SlowestWork = 0.1f;
        public const int AvoidLast = 3;
        public const float HungryLookSeconds = 30f;

        public static string Choose(IEnumerable<FoodStock> stock)
        {
            return Choose(stock, null);
        }

        public static string Choose(IEnumerable<FoodStock> stock, IReadOnlyList<string> recent)
        {
            return Choose(stock, recent, null);
        }

        /// <summary>
        /// A food not among the last few meals, hot ones first; when every food was
        /// eaten lately, the one eaten longest ago. Null with nothing to eat.
        /// </summary>
        public static string Choose(IEnumerable<FoodStock> stock, IReadOnlyList<string> recent, Func<string, bool> isHot)
        {
            // Food with no count or no value is dropped. The rest is ranked lowest value first,
            // then larger stock first, then by name, so ties always order the same way.
            List<string> foods = stock
                .Where(f => f.Count > 0 && f.Value > 0f)
                .OrderBy(f => f.Value)
                .ThenByDescending(f => f.Count)
                .ThenBy(f => f.Item, StringComparer.Ordinal)
                .Select(f => f.Item)
                .ToList();
            if (foods.Count == 0)
            {
                return null;
            }

            List<string> lately = recent == null
                ? new List<string>()
                : recent.Skip(Math.Max(0, recent.Count - AvoidLast)).ToList();
            List<string> fresh = foods.Where(f => !lately.Contains(f)).ToList();

            // The first hot food that was not eaten lately, in the ranking order, wins outright.
            string hot = isHot == null ? null : fresh.FirstOrDefault(isHot);
            if (hot != null)
            {
                return hot;
            }
            if (fresh.Count > 0)
            {
                return fresh[0];
            }

            // Reached only when every food was eaten lately, so recent is not null here. The food
            // whose last appearance is earliest wins. Example: recent [a, b, c] with foods c, a, b
            // gives a.
            List<string> eaten = recent.ToList();
            return foods.OrderBy(f => eaten.LastIndexOf(f)).First();
        }

        public static bool Fed(int lastMealDay, bool hungry, int today, bool eating)
        {
            // Not eating or never having eaten counts as fed. Otherwise a settler is fed when not
            // hungry and the last meal was today or yesterday; a last meal day after today does
            // not count.
            return !eating || FirstDay(lastMealDay) || (!hungry && lastMealDay <= today && today - lastMealDay <= 1);
        }

        public static bool Due(int lastMealDay, int today, bool night)
        {
            // A meal is due once a day, on any day after the first meal, and never at night.
            return !FirstDay(lastMealDay) && today != lastMealDay && !night;
        }

        public static bool LooksAgain(bool hungry, int lastMealDay, int today, bool night, float sinceLooked)
        {
            // A hungry settler who ate today looks again every HungryLookSeconds during the day.
            return hungry && lastMealDay == today && !night && sinceLooked >= HungryLookSeconds;
        }

        public static bool ShouldLook(bool due, bool again, bool atTable)
        {
            // A looking-again settler searches even at the table; a due one only when not already
            // at it.
            return again || (due && !atTable);
        }

        public static bool FirstDay(int lastMealDay)
        {
            return lastMealDay == NeverAte;
        }

        public static float WorkSpeed(bool hungry, float hungrySpeed)
        {
            if (!hungry)
            {
                return 1f;
            }
            // Hungry work speed is held between SlowestWork and full speed.
            return Math.Max(SlowestWork, Math.Min(1f, hungrySpeed));
        }
    }
}
