/*
 * Decides whether newcomers join a colony, how many, and when an emptied colony is founded again.
 * ColonyNeeds is a snapshot of the colony, and NewcomerRules holds the player's settings clamped
 * to zero or more. WaitsFor checks the blocking reasons in a fixed order, and HowMany returns zero
 * unless that check finds none. EmptySince is meant to be called each tick with its own previous
 * result, and Refounds compares that stored day with today.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>What a colony is worth for one decision.</summary>
    public struct ColonyNeeds
    {
        public ColonyNeeds(int settlers, int beds, int food, int lastArrivalDay, int today, bool night,
            MoodLevel mood = MoodLevel.Content, int away = 0)
        {
            Settlers = settlers; Beds = beds; Food = food;
            LastArrivalDay = lastArrivalDay; Today = today; Night = night; Mood = mood;
            // A negative away count is clamped so it reads as nobody away, and it cannot keep a
            // colony from counting as empty.
            Away = Math.Max(0, away);
        }
        public int Settlers { get; }
        public int Beds { get; }
        public int Food { get; }
        public int LastArrivalDay { get; }
        public int Today { get; }
        public bool Night { get; }
        /// <summary>How the colony feels.</summary>
        public MoodLevel Mood { get; }
        /// <summary>
        /// Settlers gone on their own, asleep in their house, or fallen and about to come
        /// back. A colony with any of them is not empty.
        /// </summary>
        public int Away { get; }
        /// <summary>
        /// Never negative: more settlers than beds gives zero, which WaitsFor reports as Bed.
        /// </summary>
        public int FreeBeds => Math.Max(0, Beds - Settlers);
    }

    /// <summary>What the player has asked for. Meaning, not values.</summary>
    public struct NewcomerRules
    {
        public NewcomerRules(int perDay, int foodEach, int maxSettlers, int hallSettlers = int.MaxValue)
        {
            // Every setting is clamped to zero or more; when no hall limit is given, HallSettlers
            // stays at int.MaxValue and does not limit anything.
            PerDay = Math.Max(0, perDay); FoodEach = Math.Max(0, foodEach);
            MaxSettlers = Math.Max(0, maxSettlers); HallSettlers = Math.Max(0, hallSettlers);
        }
        public int PerDay { get; }
        public int FoodEach { get; }
        public int MaxSettlers { get; }
        /// <summary>Where they stop, beds or not: how many settlers the hall allows.</summary>
        public int HallSettlers { get; }
    }

    /// <summary>Why the next newcomer has not come.</summary>
    public enum NewcomerWait { None, Founders, Off, Full, HallFull, Bed, Food, Mood, Tomorrow, Morning }

    /// <summary>
    /// Who walks up to the camp, and how many at a time.
    ///
    /// There have to be beds and food first, the colony's mood must not be low, and
    /// between two arrivals a game day has to pass.
    ///
    /// An emptied colony starts over once a day has gone by. A colony with someone
    /// away or a bed standing is not empty and waits as it always has.
    /// </summary>
    public static class Newcomers
    {
        /// <summary>No arrival yet.</summary>
        public const int NeverCame = -1;

        /// <summary>Not empty, right now. The stamp keeps whatever day it has.</summary>
        public const int NotEmpty = -1;

        /// <summary>
        /// How much food each settler is allowed against. Zero when settlers do not eat.
        /// </summary>
        public static int FoodEach(int setting, bool settlersEat)
        {
            if (!settlersEat) return 0;
            return Math.Max(0, setting);
        }

        public static int HowMany(ColonyNeeds colony, NewcomerRules rules)
        {
            // Any wait reason, including an empty colony waiting for founders, means nobody
            // arrives.
            if (WaitsFor(colony, rules) != NewcomerWait.None) return 0;
            // A joyful mood bids for one more than the rate allows, and no more.
            int wanted = rules.PerDay + (colony.Mood == MoodLevel.Joyful ? 1 : 0);
            // With no food cost, food never limits the count. Example: PerDay 2 with a Joyful mood
            // wants 3, Food 10 at 4 each feeds 2, there are 5 free beds, and 8 of a cap of 10
            // settlers leaves room for 2, so 2 arrive.
            int fed = rules.FoodEach > 0 ? colony.Food / rules.FoodEach : wanted;
            return Math.Max(0, Min(wanted, colony.FreeBeds, Math.Min(rules.MaxSettlers, rules.HallSettlers) - colony.Settlers, fed));
        }

        /// <summary>What has to change before someone walks up.</summary>
        public static NewcomerWait WaitsFor(ColonyNeeds colony, NewcomerRules rules)
        {
            // The first reason that applies is the one reported, so a full colony with no free bed
            // reports Full, not Bed.
            if (Empty(colony)) return NewcomerWait.Founders;
            if (rules.PerDay == 0) return NewcomerWait.Off;
            if (colony.Settlers >= rules.MaxSettlers) return NewcomerWait.Full;
            if (colony.Settlers >= rules.HallSettlers) return NewcomerWait.HallFull;
            if (colony.FreeBeds == 0) return NewcomerWait.Bed;
            if (colony.Food < rules.FoodEach) return NewcomerWait.Food;
            if (colony.Mood < MoodLevel.Neutral) return NewcomerWait.Mood;
            // Only one arrival day per game day; Today has to move past the last arrival day
            // before anyone else comes.
            if (colony.LastArrivalDay == colony.Today) return NewcomerWait.Tomorrow;
            if (colony.Night) return NewcomerWait.Morning;
            return NewcomerWait.None;
        }

        /// <summary>
        /// The day the colony came up empty, read across ticks: storing the instant
        /// would make two minutes count as a day.
        /// </summary>
        public static int EmptySince(ColonyNeeds colony, int saved)
        {
            // Any settler, anyone away or any bed resets the stored day to NotEmpty.
            if (!Empty(colony)) return NotEmpty;
            // A stored day later than today is replaced by today; otherwise the first empty day is
            // kept, so a stored 7 checked on day 9 stays 7.
            return saved != NotEmpty && saved <= colony.Today ? saved : colony.Today;
        }

        /// <summary>
        /// Whether an emptied colony should be refounded now: a day after it emptied,
        /// not at night, and not while someone fallen is still coming back.
        /// </summary>
        public static bool Refounds(ColonyNeeds colony, int emptySince, bool fallenToReturn = false)
            => Empty(colony) && emptySince != NotEmpty && colony.Today > emptySince
               && !colony.Night && !fallenToReturn;

        /// <summary>Empty means nobody there, nobody away and no beds.</summary>
        private static bool Empty(ColonyNeeds colony) => colony.Settlers == 0 && colony.Away == 0 && colony.Beds == 0;

        private static int Min(int a, int b, int c, int d) => Math.Min(Math.Min(a, b), Math.Min(c, d));
    }
}
