// Stand-in for the game's Version: the running game's version, as text.
public static class Version
{
    public static int m_major = 0;
    public static int m_minor = 0;
    public static int m_patch = 0;
    public static uint m_networkVersion = 0;

    /// <summary>"major.minor.patch", with the network version after it when asked.</summary>
    public static string GetVersionString(bool includeMergeVersion = false)
    {
        string version = m_major + "." + m_minor + "." + m_patch;
        return includeMergeVersion ? version + " (network " + m_networkVersion + ")" : version;
    }
}
