using System;

namespace VikingColonies.Core
{
    /// <summary>What the rule reads about a colony: numbers, no objects.</summary>
    public struct ColonyNeeds
    {
        public ColonyNeeds(int settlers, int beds, int food, int lastArrivalDay, int today, bool night, MoodLevel mood = MoodLevel.Content)
        {
            Mood = mood;
            Settlers = settlers;
            Beds = beds;
            Food = food;
            LastArrivalDay = lastArrivalDay;
            Today = today;
            Night = night;
        }

        public int Settlers { get; }
        public int Beds { get; }
        public int Food { get; }
        public int LastArrivalDay { get; }
        public int Today { get; }
        public bool Night { get; }
        public MoodLevel Mood { get; }

        /// <summary>
        /// Never below 0, even when there are more settlers than beds.
        /// </summary>
        public int FreeBeds
        {
            get { return Math.Max(0, Beds - Settlers); }
        }
    }

    public struct NewcomerRules
    {
        /// <summary>
        /// Negative inputs are clamped to 0. hallSettlers defaults to int.MaxValue so that, when it
        /// is left out, only maxSettlers limits the count.
        /// </summary>
        public NewcomerRules(int perDay, int foodEach, int maxSettlers, int hallSettlers = int.MaxValue)
        {
            PerDay = Math.Max(0, perDay);
            FoodEach = Math.Max(0, foodEach);
            MaxSettlers = Math.Max(0, maxSettlers);
            HallSettlers = Math.Max(0, hallSettlers);
        }

        public int PerDay { get; }
        public int FoodEach { get; }
        public int MaxSettlers { get; }
        public int HallSettlers { get; }
    }

    public static class Newcomers
    {
        /// <summary>"Never" for a fresh colony, so that day 0 counts as a day.</summary>
        public const int NeverCame = -1;

        /// <summary>How many settlers walk in right now; 0 when something is missing.</summary>
        public static int HowMany(ColonyNeeds colony, NewcomerRules rules)
        {
            if (WaitsFor(colony, rules) != NewcomerWait.None)
                return 0;
            // A joyful colony gets one more newcomer than the daily number.
            int lot = rules.PerDay + (colony.Mood == MoodLevel.Joyful ? 1 : 0);
            // A FoodEach of 0 means food never limits the lot. With 10 food and 3 each, food
            // allows 3.
            int byFood = rules.FoodEach > 0 ? colony.Food / rules.FoodEach : lot;
            // With PerDay 2, 4 free beds, room for 5 more and food for 3, 2 arrive.
            return Math.Max(0, Min(lot, colony.FreeBeds, Math.Min(rules.MaxSettlers, rules.HallSettlers) - colony.Settlers, byFood));
        }

        /// <summary>
        /// What is holding the next arrival back, the worst thing first. None while nothing
        /// holds one back.
        /// </summary>
        public static NewcomerWait WaitsFor(ColonyNeeds colony, NewcomerRules rules)
        {
            // Checked in this order so that the reason shown is the most lasting one; a full
            // colony reports Full even at night.
            if (rules.PerDay == 0)
                return NewcomerWait.Off;
            if (colony.Settlers >= rules.MaxSettlers)
                return NewcomerWait.Full;
            if (colony.Settlers >= rules.HallSettlers)
                return NewcomerWait.HallFull;
            if (colony.FreeBeds == 0)
                return NewcomerWait.Bed;
            if (colony.Food < rules.FoodEach)
                return NewcomerWait.Food;
            if (colony.Mood < MoodLevel.Content)
                return NewcomerWait.Mood;
            // Waiting for the next day or the morning is told only once nothing
            // else holds an arrival back.
            if (colony.LastArrivalDay == colony.Today)
                return NewcomerWait.Tomorrow;
            if (colony.Night)
                return NewcomerWait.Morning;
            return NewcomerWait.None;
        }

        private static int Min(int a, int b, int c, int d)
        {
            return Math.Min(Math.Min(a, b), Math.Min(c, d));
        }
    }
}
