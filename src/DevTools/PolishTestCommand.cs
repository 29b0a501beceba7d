/*
 * Starts the settlement-polish self-test for the local player. Run first refuses with a message
 * unless a local player and ZNet exist and the world name passes TestWorlds.IsTestWorld. It then
 * passes the player to PolishTest.Run, which runs as a coroutine on the plugin instance.
 */
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test command for the colony polish of 0.19 (vc_polishtest, test worlds only): places a Town
    /// Hall here and checks costs that follow the settings and that no settler body is left; removes
    /// what it made.
    /// </summary>
    internal sealed class PolishTestCommand : ConsoleCommand
    {
        public override string Name => "vc_polishtest";
        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall here and check the colony polish of 0.19 (costs that " +
            "follow the settings, no settler body). Removes what it made.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_polishtest: test worlds only");
                return;
            }
            // The test runs across frames as a coroutine, so Run returns before it finishes.
            Plugin.Instance.StartCoroutine(PolishTest.Run(player));
        }
    }
}
