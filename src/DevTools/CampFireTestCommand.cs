/*
 * Registers the vc_campfiretest console command. It checks for a local player in a test world,
 * then hands the whole placement test to CampFireTest.Run as a coroutine on the plugin instance,
 * so the command returns at once while the test runs over later frames.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// "vc_campfiretest": in a test world, builds a Chieftain's Camp here at once, then takes it away and
    /// places it again on the same spot turned (90°, then 180°), counting the fire pits round the spot each
    /// time; then another camp whose fire is moved and turned after it's built, its repair looked at.
    /// The test itself runs as a coroutine in CampFireTest and removes what it made.
    /// </summary>
    internal sealed class CampFireTestCommand : ConsoleCommand
    {
        public override string Name => "vc_campfiretest";

        public override string Help =>
            "VikingColonies (test worlds): a Chieftain's Camp here built at once, then taken away and placed" +
            " again on the same spot turned (90°, then 180°), each built at once; counts the fire pits round" +
            " the spot each time. Then another camp whose fire is moved 0.3 m and turned 20° after it's built" +
            " (as another mod might), its repair looked at: still one fire?" +
            " Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            // Without a local player or a loaded test world nothing is started, so no test
            // building appears in a normal world.
            if (p == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_campfiretest: test worlds only");
                return;
            }

            // The coroutine gets the player captured now, not one looked up again later.
            Plugin.Instance.StartCoroutine(CampFireTest.Run(p));
        }
    }
}
