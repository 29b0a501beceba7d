namespace VikingColonies.Core
{
    /// <summary>What a peer request asks for.</summary>
    public enum PeerAction
    {
        List,
        Join,
        Leave
    }
}
