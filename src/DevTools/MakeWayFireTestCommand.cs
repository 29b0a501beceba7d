/*
 * A console command that, in a test world only, hands the local player to MakeWayFireTest.Run and
 * starts that routine as a coroutine on the plugin's object, so the test runs over several frames
 * while the command itself returns at once.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_makewaytest</c> (in a test world): starts the make-way fire test
    /// for the local player (<see cref="MakeWayFireTest"/>).
    /// </summary>
    internal sealed class MakeWayFireTestCommand : ConsoleCommand
    {
        public override string Name => "vc_makewaytest";

        public override string Help =>
            "VikingColonies (test worlds): a Town Hall and a Builder's Hut here, built;" +
            " where a settler making way for its builder would stand outside its door," +
            " then a lit fire pit put on that spot, and the spot asked again: it is clear" +
            " of the fire. Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Refuses with a console message when there is no local player or network instance, or
            // when the world is not a test world; the player read before the check is the one
            // passed on.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_makewaytest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(MakeWayFireTest.Run(player));
        }
    }
}
