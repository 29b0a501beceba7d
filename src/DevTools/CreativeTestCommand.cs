/*
 * A cheat console command that, in test worlds only, starts CreativeTest.Run as a coroutine on the
 * plugin for the local player. All the creative-mode checks live in that routine, and this class
 * only guards entry and starts it.
 */
using Jotunn.Entities;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class CreativeTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_creativetest"; } }
        public override string Help { get { return "VikingColonies (test worlds): creative mode's checks in a colony of its own here: placing built, Build, Upgrade and Repair now, Finish all now, the Town Hall's level, Add settlers, free builders, meals off, every refusal. Turns the world's No build cost on for the test and back as it was; removes what it made."; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Without a local player or a network instance, or outside a listed test world, a
            // message is printed and nothing starts.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_creativetest: test worlds only");
                return;
            }
            // Run returns at once, and the test then proceeds over later frames.
            Plugin.Instance.StartCoroutine(CreativeTest.Run(player));
        }
    }
}
