// Stand-in for the game's World: a world's name, folder name and seed.
using System;

public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_worldName = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = m_name.GetStableHashCode();
    }

    /// <summary>A new world of that name, its seed made from the name (worlds are not saved to disk here).</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        return new World(name, GenerateSeed(name)) { m_fileSource = source };
    }

    private static string GenerateSeed(string from = null)
    {
        const string letters = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        var random = new Random((from ?? Guid.NewGuid().ToString()).GetStableHashCode());
        var seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = letters[random.Next(letters.Length)];
        return new string(seed);
    }

    public int SaveNumber() => 1;

    /// <summary>Worlds live for the run only: nothing is written.</summary>
    public void SaveWorldFWLData(DateTime backupTimestamp) { }
}
