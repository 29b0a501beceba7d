// Stand-in for the game's FileHelpers: where a save file lives.
public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }
}
