namespace VikingColonies.Core
{
    /// <summary>The kinds of note shown for a dish on the kitchen page.</summary>
    public enum DishNoteKind
    {
        Needs,
        Uses,
        Ingredients,
        CantMake,
        FoodLow,
        HallFull,
        StationWaits
    }
}
