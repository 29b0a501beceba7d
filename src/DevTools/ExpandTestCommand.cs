/*
 * Registers a console command that works only when a local player exists and the current world is
 * a test world. Anywhere else it prints a refusal and does nothing. When allowed, it starts the
 * ExpandTest coroutine on the plugin and returns at once, so the checks and cleanup take place in
 * that coroutine over later frames.
 */
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test worlds only: places a Town Hall and then a Builder's Hut just outside it, builds onto it the way a player
    /// does — a first own room against the hut, then extensions that a piece replaces (a roof, a beam and a wall where
    /// the frame piece replaces the pole, a torch where the pole does) and ones built beside what is there (a wall) —
    /// and removes one of the hut's walls, with the hammer, as a player might, then checks that the hut's upgrade to
    /// level 2 is chosen by the hut's own builder, in what that upgrade brings in. Removes what it made.
    /// </summary>
    internal sealed class ExpandTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_expandtest";
        public override string Help => "VikingColonies (test worlds): place a Town Hall and a Builder's Hut here, build" +
                                      " onto it as a player would (a room of their own against it, a roof and a beam on" +
                                      " the wall the next level replaces, a wall where the next level builds, a beam and" +
                                      " a torch on a replaced pole, one of the hut's walls taken away with the hammer)," +
                                      " and check its upgrade to level 2 by its builder. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The player and network object are checked first, so the world name is only read when
            // it can be.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_expandtest: test worlds only");
                return;
            }
            // The checked player is passed in. The console sees nothing more, because results come
            // later from the coroutine.
            Plugin.Instance.StartCoroutine(ExpandTest.Run(player));
        }
    }
}
