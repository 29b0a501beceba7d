using System.Linq;
using Jotunn.Entities;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_selftest</c>: puts a Town Hall, a Builder's Hut and a Lumberjack's
    /// Hut into the loaded world and tests hiring and building against them.
    /// It then takes the lot away again unless told to keep it. Test worlds
    /// only; cheat.
    /// </summary>
    internal sealed class SelfTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_selftest"; } }

        public override string Help
        {
            get
            {
                return "VikingColonies: place a Town Hall, a Builder's Hut and a Lumberjack's Hut here and "
                    + "test hiring and building (test worlds only, ~4 minutes). Removes what it made "
                    + "afterwards; 'vc_selftest keep' leaves it standing.";
            }
        }

        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // Stops before any placing when the world is not a test world.
            if (DevHelpers.RefuseOutsideTestWorld("vc_selftest")) return;

            // The keyword may stand anywhere among the arguments.
            var keep = args != null
                && args.Any(a => string.Equals(a, "keep", System.StringComparison.OrdinalIgnoreCase));

            // Runs as a coroutine on the plugin so the minutes-long test spans frames without
            // blocking the console.
            Plugin.Instance.StartCoroutine(SelfTest.Run(Player.m_localPlayer, keep));
        }
    }
}
