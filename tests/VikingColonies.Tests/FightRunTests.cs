// Fights from the program's start as the host joins it: the mod's Troll check run in the started world, a Troll
// striking the Watchtower's guard it is set on.
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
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
            var before = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Assert.True(CommandManager.Instance.TryRun("vc_trollhits"));
                HostLoop.Frame();
                // The run is let finish (its other cases too), so nothing of it is left in the world.
                for (var t = 0f; t < 1200f && !log.ToString().Contains("vc_trollhits: done"); t += 10f) HostLoop.Run(10f);
            }
            finally
            {
                System.Console.SetOut(before);
            }
            var checks = string.Join("\n", log.ToString().Split('\n').Where(l => l.Contains(": PASS") || l.Contains(": FAIL") || l.Contains(": done")));
            Assert.True(log.ToString().Contains(line), checks);
        }
    }
}
