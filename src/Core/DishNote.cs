/*
 * Filled by KitchenView.Note; Item stays empty unless the kind names an item or station.
 */
namespace VikingColonies.Core
{
    /// <summary>What the kitchen says about one dish: why it can or cannot be made.</summary>
    public sealed class DishNote
    {
        public DishNoteKind Kind;
        public KitchenRecipe Recipe;
        public string Item = "";
    }
}
