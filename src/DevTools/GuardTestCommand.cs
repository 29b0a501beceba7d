/*
 * Registers the cheat console command vc_guardtest, which in a test world only starts the
 * GuardTest coroutine on the plugin. Passing tame as the first argument selects the tame-only run;
 * any other argument, or none, runs the full guard test.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class GuardTestCommand : ConsoleCommand
    {
        public override string Name => "vc_guardtest";
        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall and two Watchtowers here and check the guards of 1.1 (the border and its reach, a guard's weapon, killing a Greyling, leaving a deer, the leash, night and raids, the mood, no weapon). Removes what it made. 'vc_guardtest tame': only a Boar being tamed by the guard's post (1.6.1).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardtest: test worlds only");
                return;
            }
            // args[0] is read only after the length check, so a call with no arguments runs the
            // full test.
            Plugin.Instance.StartCoroutine(GuardTest.Run(player, args.Length > 0 && args[0] == "tame"));
        }
    }
}
