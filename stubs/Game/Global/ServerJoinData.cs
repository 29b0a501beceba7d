// Stand-in for the game's ServerJoinData: which server to join.
public class ServerJoinData
{
    public ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_dedicated = dedicated;
    }
}
