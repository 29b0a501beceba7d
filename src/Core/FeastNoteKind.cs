namespace VikingColonies.Core
{
    /// <summary>The kinds of note shown for a feast dish.</summary>
    public enum FeastNoteKind
    {
        Needs,
        Asked,
        CanMake,
        FoodLow
    }
}
