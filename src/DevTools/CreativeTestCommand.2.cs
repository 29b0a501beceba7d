/*
 * Runs the creative mode's checks from the console: once a local player and a test world are
 * confirmed, it hands the player to CreativeTest.Run and lets the plugin run that as a coroutine.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // "vc_creativetest": the creative mode's checks (CreativeTest.cs) in a colony of their own at the player.
    internal sealed class CreativeTestCommand : ConsoleCommand
    {
        public override string Name => "vc_creativetest";
        public override string Help => "VikingColonies (test worlds): creative mode's checks in a colony of "
            + "its own here: placing built, Build, Upgrade and Repair now, Finish all now, the Town Hall's "
            + "level, Add settlers, free builders, meals off, every refusal. Turns the world's No build cost on "
            + "for the test and back as it was; removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // ZNet.instance is checked before its world name is read, so outside a loaded world
            // the refusal prints instead of throwing.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_creativetest: test worlds only");
                return;
            }
            // Run returns as soon as the coroutine starts; the checks go on over later frames.
            Plugin.Instance.StartCoroutine(CreativeTest.Run(player));
        }
    }
}
