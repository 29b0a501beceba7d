/*
 * Holds the game's language name for other classes to read; it is "English" until the game reports
 * one.
 */
namespace VikingColonies.Config
{
    /// <summary>
    /// The game's own language, set once Jotunn has added its texts and whenever the game sets up a language.
    /// It's what <c>Messages.Language</c> falls back to when it's left empty.
    /// </summary>
    internal static class GameLanguage
    {
        public static string Current { get; internal set; } = "English";
    }
}
