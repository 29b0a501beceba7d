/*
 * Registers the vc_foragetest cheat command, which starts the foraging test as a coroutine on the
 * plugin and returns at once.
 */
using Jotunn.Entities;
 
namespace VikingColonies.DevTools
{
    internal sealed class ForageTestCommand : ConsoleCommand
    {
        public override string Name => "vc_foragetest";

        public override string Help => "VikingColonies (test worlds): a Forager's Hut and a Farm here, a Raspberry bush the player planted, one the player planted on the Farm's field, and a wild one; the forager picks the planted one and the wild one, never the one on the field. Needs Plant Everything. Removes what it made. About 4 minutes.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Does nothing with no local player, or when the check refuses because this isn't a
            // test world.
            if (player == null || DevHelpers.RefuseOutsideTestWorld(Name))
                return;
            Plugin.Instance.StartCoroutine(ForageTest.Run(player));
        }
    }
}
