/*
 * Wraps PlanBlob: Pack passes straight through, while Unpack turns an unreadable blob into an
 * empty plan with a logged warning.
 */
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Turns a plan's string form into the bytes that are stored, and back. The layout is
    /// Core's (`PlanBlob`).
    /// </summary>
    internal static class PlanStore
    {
        public static byte[] Pack(string text)
        {
            return PlanBlob.Pack(text);
        }

        public static string Unpack(byte[] blob)
        {
            if (PlanBlob.TryUnpack(blob, out string text, out string error))
            {
                return text;
            }
            Log.Warn("A saved building plan couldn't be read (" + error
                     + "); that hut counts as built.");
            // On failure callers get an empty string, never null.
            return "";
        }
    }
}
