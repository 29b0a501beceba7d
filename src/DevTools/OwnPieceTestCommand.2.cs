/*
 * Registers a console command that, after checking for a local player and a test world, starts the
 * own-piece upgrade test as a coroutine, or prints a refusal.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // vc_ownpiecetest - test worlds (1.6): its builder keeps the player's own pieces. Places a Town Hall
    // and a Builder's Hut, puts the player's own pieces in and on the hut, then checks that the hut's
    // upgrade to level 2 keeps them (run it at vc_speed 5). Removes what it made.
    internal sealed class OwnPieceTestCommand : ConsoleCommand
    {
        public override string Name => "vc_ownpiecetest";

        public override string Help => "VikingColonies (test worlds): place a Town Hall and a Builder's Hut here, put the player's own pieces "
            + "in and on the hut, and check its upgrade to level 2 by its builder keeps them (1.6). Run it at vc_speed 5. Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The null checks come first so that short-circuiting stops GetWorldName from being
            // called on a missing ZNet instance.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_ownpiecetest: test worlds only");
                return;
            }
            // The test runs as a coroutine on the plugin, so it can span many frames while the
            // builder works, and Run returns at once.
            Plugin.Instance.StartCoroutine(OwnPieceTest.Run(player));
        }
    }
}
