namespace VikingColonies.Core
{
    /// <summary>Why a settler keeps indoors (None or NotIndoors: they do not).</summary>
    public enum IndoorReason
    {
        None,
        NotIndoors = None,
        Night,
        Raid,
        Attack
    }
}
