// Fights from the program's start as the host joins it: the mod's Troll check run in the started world, a Troll
// striking the Watchtower's guard it is set on.
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class FightRunTests
    {
        public FightRunTests(StartedWorld world)
        {
            world.Run("vc_world wipe 100", 2f);
        }

        [Fact]
        public void ATrollStrikesTheGuardItIsSetOn()
        {
            const string line = "vc_trollhits: PASS no armour, normal: the Troll hits the guard";
            // The run is let finish (its other cases too), so nothing of it is left in the world.
            JobRunTests2.Logged(JobRunTests2.RunTest("vc_trollhits", 1200f), line);
        }
    }
}
