namespace VikingColonies.Core
{
    /// <summary>How a settler's death is told: in the middle of the screen and in chat, or in chat only.</summary>
    public enum DeathMessageStyle
    {
        CentreAndChat,
        ChatOnly
    }
}
