/*
 * Console cheat command that starts the Danger scenario for the local player.
 */
using Jotunn.Entities;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Checks the Danger line of the camp's Town Hall window against live
    /// enemies: a Greydwarf spawned 30 m east (the way named, the count going
    /// up, the rule with it) and gone again once killed; a Deer nearby never
    /// showing anything. The spawned monsters are removed again.
    /// </summary>
    internal sealed class DangerTestCommand : ConsoleCommand
    {
        public override string Name => "vc_dangertest";

        public override string Help =>
            "VikingColonies (test worlds): a camp here, Greydwarfs and a " +
            "Deer by it, the Danger box's words checked. Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Does nothing outside a test world or when there is no local player yet.
            if (DevHelpers.RefuseOutsideTestWorld(Name) || Player.m_localPlayer == null)
            {
                return;
            }
            // Runs as a coroutine on the plugin object because the scenario waits over several
            // seconds of game time.
            Plugin.Instance.StartCoroutine(
                FirstHourTests.Danger(Player.m_localPlayer));
        }
    }
}
