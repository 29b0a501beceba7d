// Colonies and other players run from the program's start as the host joins it: the plug-in added, the test world
// loaded, Jotunn's events raised, then the mod's own test commands with game time passing.
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class ColonyRunTests
    {
        // The started world (JobRunTests.cs), shared with the job runs.
        public ColonyRunTests(StartedWorld world)
        {
            world.Run("vc_world wipe 100", 2f);
        }

        /// <summary>Runs a console line as the host does, then lets game time pass until the log says the run is done (or the limit); returns what was logged.</summary>
        private static string RunTest(string command, float limit)
        {
            var before = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Assert.True(CommandManager.Instance.TryRun(command), "command taken: " + command);
                HostLoop.Frame();
                for (var t = 0f; t < limit && !log.ToString().Contains(command + ": done"); t += 10f) HostLoop.Run(10f);
            }
            finally
            {
                System.Console.SetOut(before);
            }
            return log.ToString();
        }

        private static void Logged(string log, string line)
        {
            var checks = string.Join("\n", log.Split('\n').Where(l => l.Contains("PASS") || l.Contains("FAIL") || l.Contains(": done")));
            Assert.True(log.Contains(line), "not logged: " + line + "\n" + checks);
        }

        [Fact]
        public void ASecondPlayerJoinsAsARemoteCharacterAndLeaves()
        {
            var log = RunTest("vc_peertest", 300f);
            Logged(log, "vc_peertest: check 1 PASS Bjorn joins as a remote character");
            Logged(log, "vc_peertest: check 5 PASS Bjorn leaves cleanly");
        }
    }
}
