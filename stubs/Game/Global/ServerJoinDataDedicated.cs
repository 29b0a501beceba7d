// Stand-in for the game's ServerJoinDataDedicated: a dedicated server's address.
public class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }
}
