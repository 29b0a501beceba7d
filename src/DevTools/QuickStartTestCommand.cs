/*
 * Console cheat command that starts the Quick start scenario for the local player.
 */
using Jotunn.Entities;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Quick start on this spot, waited on for its three suggestions, checked
    /// (three, apart from each other, green), and placed; then the same on a
    /// camp 200 m east with less wood, where one is placed. Run on a test
    /// world (it leaves the camps and sites behind).
    /// </summary>
    internal sealed class QuickStartTestCommand : ConsoleCommand
    {
        public override string Name => "vc_quickstarttest";

        public override string Help =>
            "VikingColonies (test worlds): Quick start on a camp here and one " +
            "200 m east, checked. Leaves the camps and sites.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Does nothing outside a test world or when there is no local player yet.
            if (DevHelpers.RefuseOutsideTestWorld(Name) || Player.m_localPlayer == null)
            {
                return;
            }
            // Runs as a coroutine on the plugin object because the scenario waits, teleports and
            // polls across many frames.
            Plugin.Instance.StartCoroutine(
                FirstHourTests.Quick(Player.m_localPlayer));
        }
    }
}
