using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Packs a building plan's text into a blob for storage and reads it back.
    /// </summary>
    internal static class PlanStore
    {
        public static byte[] Pack(string text) => PlanBlob.Pack(text);

        /// <summary>
        /// The text a blob carries, or "" when it can't be read; an unreadable blob is logged.
        /// </summary>
        public static string Unpack(byte[] blob)
        {
            // An unreadable blob gives empty text, so that hut is treated as built.
            if (PlanBlob.TryUnpack(blob, out var text, out var why)) return text;
            Log.Warn($"A saved building plan couldn't be read ({why}); that hut counts as built.");
            return "";
        }
    }
}
