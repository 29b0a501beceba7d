/*
 * Console command that, in a test world, starts the BurnWatch coroutine for a number of seconds
 * given as its one word.
 */
using System.Globalization;
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>Test worlds: every lit fire and every citizen's spell of burning, logged over a span of seconds.</summary>
    internal sealed class BurnWatchCommand : ConsoleCommand
    {
        // How long the watch runs when no number of seconds is typed.
        private const float DefaultSeconds = 60f;

        public override string Name => "vc_burnwatch";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_burnwatch [seconds]' logs every lit fire and every citizen catching fire, " +
            "burning and going out, for the seconds given (" + DefaultSeconds + " when none).";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            float seconds = DefaultSeconds;
            if (args != null && args.Length > 0 && (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0f))
            {
                BuildCommand.Print("vc_burnwatch: the seconds must be a number above 0");
                return;
            }
            // Returns at once; the watch runs over frames as a coroutine on the plugin.
            Plugin.Instance.StartCoroutine(BurnWatch.Run(seconds));
        }
    }
}
