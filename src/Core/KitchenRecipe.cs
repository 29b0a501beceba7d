/*
 * Describes a recipe: its product and yield, its station and level, whether it cooks on fire, and
 * its ingredient amounts.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    public sealed class KitchenRecipe
    {
        public bool OnFire;
        public string Product = "";
        public int Makes = 1;
        public string Station = "";
        public int Level = 1;
        public List<Ingredient> Ingredients = new List<Ingredient>();
    }
    public sealed class Ingredient
    {
        public string Item = "";
        public int Amount;
    }
}
