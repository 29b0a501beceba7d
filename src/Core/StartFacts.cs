/*
 * Holds the plain facts the guided start reads; GuidedStart.Done turns each of them into one
 * step's result.
 */
namespace VikingColonies.Core
{
    /// <summary>What the plugin knows of a settlement's first steps, for the guided start.</summary>
    public sealed class StartFacts
    {
        public bool HasCamp;
        public bool BuiltBuilderHut;
        public bool HasWorker;
        public bool BuiltLonghouse;
        public bool BuiltWatchtower;
        /// <summary>True when camp levels are switched on; the camp level step counts
        /// only then.</summary>
        public bool LevelsOn = true;
        /// <summary>True when settlers eat; the food step counts only then.</summary>
        public bool SettlersEat = true;
        /// <summary>The food the camp holds, and a settler's share of it.</summary>
        public int CampFood;
        /// <summary>
        /// Done reads a FoodEach of 0 or less as 1, so when settlers eat, the food step needs at
        /// least one food.
        /// </summary>
        public int FoodEach;
        /// <summary>The level the camp has reached.</summary>
        public int CampLevel;
    }
}
