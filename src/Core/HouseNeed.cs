namespace VikingColonies.Core
{
    /// <summary>One thing a house level asks of the room: what it is, how much the room has and
    /// wants, whether that is met, and the stations still missing.</summary>
    public sealed class HouseNeed
    {
        public HouseNeedKind Kind;
        public int Have;
        public int Want;
        public bool Met;
        public string[] Missing;
    }
}
