// Stand-in for the game's StringExtensionMethods: a hash of a string that stays the same from run to run.
public static class StringExtensionMethods
{
    /// <summary>A 32-bit FNV-1a hash of the string's characters (the same on every run and machine).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? "")
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
