namespace VikingColonies.Core
{
    /// <summary>Whether a text fits its box: it fits, it is drawn too small to read, or it is cut.</summary>
    public enum FitVerdict
    {
        Fits,
        Small,
        Cut
    }
}
