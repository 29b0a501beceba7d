/*
 * Console command that, in a test world with a local player, starts the LeftBehindTest coroutine
 * for what becomes of a lost camp's settlers.
 */
using Jotunn.Entities;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>Test worlds: a lost camp's settlers setting out for their builder's next camp, or staying.</summary>
    internal sealed class LeftBehindTestCommand : ConsoleCommand
    {
        public override string Name => "vc_leftbehindtest";

        public override string Help =>
            "VikingColonies (test worlds): what becomes of a lost camp's settlers - they set out for their builder's " +
            "next camp, stay without a colony, or are taken over by a camp raised again in place.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_leftbehindtest: test worlds only");
                return;
            }
            // Returns at once; the test runs over frames as a coroutine on the plugin.
            Plugin.Instance.StartCoroutine(LeftBehindTest.Run(player));
        }
    }
}
