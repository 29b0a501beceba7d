using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Combat;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// vc_weaktest: a colony near the player, with a Lumberjack's Hut and a Watchtower, and Necks, a
    /// Troll and a Greyling set on its settlers: they fight weak ones off, run when hurt or from strong
    /// ones, heal, and the guard drives a weak one out of the colony. It removes what it made afterwards
    /// (WeakTest runs the session).
    internal sealed class WeakTestCommand : ConsoleCommand
    {
        public override string Name => "vc_weaktest";
        public override string Help => "VikingColonies (test worlds): a colony here with a Lumberjack's Hut "
                                      + "and a Watchtower; Necks, a Troll and a Greyling set on its "
                                      + "settlers: they fight weak ones off, run when hurt or from strong "
                                      + "ones, heal, and the guard drives a weak one out of the colony. "
                                      + "Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Checked here too, as it builds and later removes real buildings and creatures in the
            // world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_weaktest: test worlds only");
                return;
            }
            // Runs on the plugin's object over many frames, so the command returns at once while
            // the test goes on.
            Plugin.Instance.StartCoroutine(WeakTest.Run(player));
        }
    }
}
