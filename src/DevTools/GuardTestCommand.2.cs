/*
 * A console command that, in a test world with a local player, starts the guard test coroutine for
 * that player and returns at once; the results come from that coroutine, not from this method.
 */
using BepInEx;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>vc_guardtest: the guards' own test battery (<see cref="GuardTest"/>).</summary>
    internal sealed class GuardTestCommand : ConsoleCommand
    {
        public override string Name => "vc_guardtest";
        public override string Help => "VikingColonies (test worlds): place a Town Hall and two Watchtowers here and check the guards of 1.1 (the border and its reach, a guard's weapon, killing a Greyling, leaving a deer, the leash, night and raids, the mood, no weapon). Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_guardtest: test worlds only");
                return;
            }
            ((MonoBehaviour)Plugin.Instance).StartCoroutine(DevTools.GuardTest.Run(player));
        }
    }
}
