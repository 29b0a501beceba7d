/*
 * A console command that, in a test world only, hands the local player to OutfitTest.Run and
 * starts that routine as a coroutine on the plugin's object. The word 'older' dresses the settlers
 * as an older computer would, so the same-for-everyone check must fail.
 */
using System.Linq;
using Jotunn.Entities;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_outfittest [older]</c> (in a test world): starts the work clothes test for the
    /// local player (<see cref="OutfitTest"/>).
    /// </summary>
    internal sealed class OutfitTestCommand : ConsoleCommand
    {
        public override string Name => "vc_outfittest";

        public override string Help =>
            "VikingColonies (test worlds): a small colony here; settlers go to work in the clothes" +
            " their job calls for, change when let go, bring borrowed clothes back, and look the" +
            " same on every computer ('older': dressed as an older computer would, that check" +
            " must fail). Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_outfittest: test worlds only");
                return;
            }
            // The word may stand anywhere, in any case; null args mean a plain run.
            bool older = args != null && args.Any(a => string.Equals(a, "older", System.StringComparison.OrdinalIgnoreCase));
            Plugin.Instance.StartCoroutine(OutfitTest.Run(player, older));
        }
    }
}
