/*
 * Console command vc_lifetest: on a test world with a local player, it starts LifeTest.Run on the
 * plugin as a coroutine wrapped in LifeTest.Guarded, passing whether to keep what it builds.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class LifeTestCommand : ConsoleCommand
    {
        public override string Name => "vc_lifetest";

        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall here and check the settlers' free time: a seat, a fire, a chat, greetings and small talk, recall and the setting (~3 minutes). Removes what it made; 'vc_lifetest keep' leaves it.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Refuses, with a printed note, when there is no local player, no network instance, or
            // the world isn't a test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_lifetest: test worlds only");
                return;
            }

            // True only if some argument is exactly "keep"; null args mean false.
            bool keep = args != null && args.Any(a => a == "keep");
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(LifeTest.Run(player, keep)));
        }
    }
}
