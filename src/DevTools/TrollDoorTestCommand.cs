/*
 * A console command that, in a test world only, hands the local player to TrollDoorTest.Run and
 * starts that routine as a coroutine on the plugin's object, so the test runs over many frames
 * while the command itself returns at once.
 */
using Jotunn.Entities;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_trolldoor</c> (in a test world): starts the charging Troll test for the local
    /// player (<see cref="TrollDoorTest"/>).
    /// </summary>
    internal sealed class TrollDoorTestCommand : ConsoleCommand
    {
        public override string Name => "vc_trolldoor";

        public override string Help =>
            "VikingColonies (test worlds): a Town Hall and a Lumberjack's Hut here, and a charging" +
            " Troll set on its worker from each side of the hut: he runs in by the door or stays" +
            " in by the chest. Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_trolldoor: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(TrollDoorTest.Run(player));
        }
    }
}
