namespace VikingColonies.Core
{
    /// <summary>What a settler does with free time.</summary>
    public enum Leisure
    {
        None,
        Chat,
        Fire,
        TendFire,
        Seat,
        SitDown,
        Stroll,
        Pastime,
        CarryStock,
        Evening
    }
}
