namespace VikingColonies.Core
{
    /// <summary>Where a settler's reply shows.</summary>
    public enum ReplyPlace
    {
        Corner,
        HutWindow,
        HallWindow
    }
}
