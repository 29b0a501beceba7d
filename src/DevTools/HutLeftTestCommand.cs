/*
 * Console command that, in a test world with a local player, starts the HutLeftTest coroutine for
 * the hut window's leftovers by a Lumberjack's Hut and a Longhouse.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>1.7.1, test worlds, the hut panel's three leftovers by a Lumberjack's Hut and a Longhouse.</summary>
    internal sealed class HutLeftTestCommand : ConsoleCommand
    {
        public override string Name => "vc_hutlefttest";

        public override string Help =>
            "VikingColonies (test worlds): the hut window's three leftovers by a Lumberjack's Hut and a Longhouse " +
            "(1.7.1).";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // A missing player or network is refused with the same message as a world that isn't a
            // test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_hutlefttest: test worlds only");
                return;
            }
            // Returns at once; the test runs over frames as a coroutine on the plugin.
            Plugin.Instance.StartCoroutine(HutLeftTest.Run(player));
        }
    }
}
