/*
 * While On is set, a prefix on TextInput.RequestText prints the topic, the receiver's type and up
 * to eight calling methods, innermost first and joined by " < ". The request itself goes on
 * unchanged.
 */
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// While on, prints each time the game asks for a text box, with the calls that led there.
    /// </summary>
    internal static class TextRequestWatch
    {
        internal static bool On;

        [HarmonyPatch]
        private static class RequestHook
        {
            [HarmonyPatch(typeof(TextInput), "RequestText")]
            [HarmonyPrefix]
            private static void Asked(TextReceiver sign, string topic)
            {
                if (!On) return;
                // Skipping the first frame leaves out the prefix itself, and a null frame array
                // becomes empty.
                StackFrame[] frames = new StackTrace().GetFrames() ?? new StackFrame[0];
                string calls = string.Join(" < ", frames.Skip(1).Take(8)
                    .Select(f => f.GetMethod())
                    .Where(m => m != null)
                    .Select(m => m.DeclaringType?.Name + "." + m.Name)
                    .ToArray());
                BuildCommand.Print("vc_ui: a text box was asked for ('" + topic + "', for "
                    + sign?.GetType().Name + "): " + calls);
            }
        }
    }
}
