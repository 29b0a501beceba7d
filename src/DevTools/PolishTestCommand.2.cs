/*
 * Console command, marked as a cheat, that starts the PolishTest.Run coroutine on the plugin
 * instance for the local player. It does nothing but print a message outside test worlds or
 * without a player and network instance.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // Places a Town Hall and checks the colony polish. Test worlds only.

    internal sealed class PolishTestCommand : ConsoleCommand
    {
        public override string Name => "vc_polishtest";

        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall here and check the colony polish " +
            "of 0.19 (costs that follow the settings, no settler body). Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Every condition must hold. The world-name check decides whether a world counts as a
            // test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_polishtest: test worlds only");
                return;
            }

            ((MonoBehaviour)Plugin.Instance).StartCoroutine(PolishTest.Run(player));
        }
    }
}
