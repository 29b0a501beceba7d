namespace VikingColonies.Core
{
    /// <summary>The quick start card's parts: three lines, each with its move button, then Place, Not now and the message.</summary>
    public struct QuickStartParts
    {
        public UiBox[] Lines, Move;
        public UiBox Place, NotNow, Message;
    }
}
