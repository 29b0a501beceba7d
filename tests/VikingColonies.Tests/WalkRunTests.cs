// Walking from the program's start as the host joins it: the mod's walk check run in the started world, a settler
// going in and out of a hut the check puts up, by its door and round its walls.
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class WalkRunTests
    {
        public WalkRunTests(StartedWorld world)
        {
            world.Run("vc_world wipe 100", 2f);
        }

        [Fact]
        public void ASettlerWalksRoundTheHutInByItsDoorAndOutAgain()
        {
            var before = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Assert.True(CommandManager.Instance.TryRun("vc_walktest builder"));
                HostLoop.Frame();
                for (var t = 0f; t < 600f && !log.ToString().Contains("vc_walktest: done"); t += 10f) HostLoop.Run(10f);
            }
            finally
            {
                System.Console.SetOut(before);
            }
            var checks = string.Join("\n", log.ToString().Split('\n').Where(l => l.Contains(": PASS") || l.Contains(": FAIL") || l.Contains(": done")));
            Assert.True(log.ToString().Contains("vc_walktest: PASS builder_hut level 1, running in to shelter from a back corner"), checks);
            Assert.True(log.ToString().Contains("vc_walktest: PASS builder_hut level 1, out to behind its back wall"), checks);
        }
    }
}
