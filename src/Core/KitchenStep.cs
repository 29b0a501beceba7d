/*
 * One planned step: a recipe, how many times, and what it needs.
 */
namespace VikingColonies.Core
{
    public sealed class KitchenStep
    {
        public KitchenRecipe Recipe;
        public int Times;
        public string Needs = "";
    }
}
