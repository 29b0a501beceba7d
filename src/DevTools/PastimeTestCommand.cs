/*
 * Starts the pastime test from the console in test worlds. Run checks for a local player and a
 * test world, takes an optional facing out of the arguments, and hands player and facing to
 * PastimeTest.Run as a coroutine on the plugin instance.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_pastimetest' sets up a camp with pastime furnishings, runs the settlers
    /// through it and takes it away. Test worlds only.
    /// </summary>
    internal sealed class PastimeTestCommand : ConsoleCommand
    {
        public override string Name => "vc_pastimetest";

        public override string Help =>
            "VikingColonies (test worlds): a Chieftain's Camp here with an archery target, a training dummy, " +
            "a table with two chairs, a banner pole, a trophy on a stand, a cartography table and a fire; its " +
            "settlers take pastimes there. Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // All three are needed: the player anchors the camp, and the world name decides
            // whether this is a test world.
            if (player == null || ZNet.instance == null ||
                !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print(Name + ": test worlds only");
                return;
            }
            // An optional facing among the arguments is passed on to the test;
            // a facing that cannot be read is refused.
            List<string> rest = new List<string>(args);
            float? toward = null;
            // TryTake either yields a facing, or fails with an empty error when none was given,
            // leaving toward null, or fails with a message when the facing cannot be read.
            if (Core.WalkFacing.TryTake(rest, out float facing, out string error))
            {
                toward = facing;
            }
            else if (error.Length > 0)
            {
                BuildCommand.Print(Name + ": facing: " + error);
                return;
            }
            // Runs over several frames, so Run returns before the test finishes.
            Plugin.Instance.StartCoroutine(PastimeTest.Run(player, toward));
        }
    }
}
