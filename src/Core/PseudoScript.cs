namespace VikingColonies.Core
{
    /// <summary>The script a pseudolocalized line is made in; accented Latin otherwise.</summary>
    public enum PseudoScript
    {
        Accented,
        Cyrillic,
        Cjk
    }
}
