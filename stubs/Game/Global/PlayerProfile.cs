// Stand-in for the game's PlayerProfile: a character's saved profile (name, id, file name).
public class PlayerProfile
{
    private string m_playerName = "Player";
    private long m_playerID;
    private readonly string m_filename;

    public PlayerProfile(string filename = null)
    {
        m_filename = filename ?? "player";
        m_playerID = Utils.GenerateUID();
    }

    public string GetName() => m_playerName;

    public void SetName(string name) => m_playerName = name;

    public long GetPlayerID() => m_playerID;

    public string GetFilename() => m_filename;

    /// <summary>Profiles live for the run only: nothing is written.</summary>
    public bool Save() => true;

    /// <summary>Nothing here logs out of a world, so no profile holds a logout point.</summary>
    public bool HaveLogoutPoint() => false;

    /// <summary>No bed here is slept in, so no profile holds a custom spawn point.</summary>
    public bool HaveCustomSpawnPoint() => false;
}
