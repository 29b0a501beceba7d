// Guarding, cooking, carrying and the settlers' daily life run from the program's start as the host joins it: the
// plug-in added, the test world loaded, Jotunn's events raised, then the mod's own test commands with game time passing.
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class JobRunTests2
    {
        // The started world (JobRunTests.cs), shared with the other job runs.
        public JobRunTests2(StartedWorld world)
        {
            // What other tests left in this world goes first, as for the stocked colony (JobRunTests.cs).
            world.Run("vc_world wipe 100", 2f);
        }

        /// <summary>
        /// Runs a console line as the host does, then lets game time pass, ten seconds at a time, until the log says
        /// the command's run is done or holds every line looked for (or the limit is reached); returns what was logged.
        /// </summary>
        internal static string RunTest(string command, float limit, params string[] lookedFor)
        {
            var before = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Assert.True(CommandManager.Instance.TryRun(command), "command taken: " + command);
                HostLoop.Frame();
                for (var t = 0f; t < limit && !log.ToString().Contains(command + ": done")
                    && !(lookedFor.Length > 0 && System.Array.TrueForAll(lookedFor, log.ToString().Contains)); t += 10f)
                    HostLoop.Run(10f);
            }
            finally
            {
                System.Console.SetOut(before);
            }
            return log.ToString();
        }

        /// <summary>Asserts the run logged that line; on failure shows the run's PASS and FAIL lines.</summary>
        internal static void Logged(string log, string line)
        {
            var checks = string.Join("\n", log.Split('\n').Where(l => l.Contains(": PASS") || l.Contains(": FAIL") || l.Contains(": done")));
            Assert.True(log.Contains(line), "not logged: " + line + "\n" + checks);
        }

        [Fact]
        public void AWatchtowerGuardIsHiredArmedAndKillsAGreyling()
        {
            var log = RunTest("vc_guardtest", 1200f);
            Logged(log, "vc_guardtest: PASS A Watchtower hires a guard who keeps watch");
            Logged(log, "vc_guardtest: PASS The guard kills a Greyling by the far hut within a minute");
        }

        [Fact]
        public void TheCookRoastsTheCampsRawMeatIntoTheMeadHallsChest()
        {
            var log = RunTest("vc_cooktest", 600f);
            Logged(log, "vc_cooktest: check 1 PASS");
        }

        [Fact]
        public void WorkersAndTheCourierCarryLoadsIntoTheStorehouse()
        {
            var log = RunTest("vc_storehousetest", 1200f);
            Logged(log, "vc_storehousetest: PASS A full worker takes the load to the storehouse before the Town Hall");
            Logged(log, "vc_storehousetest: PASS A level-2 storehouse hires one courier");
        }

        [Fact]
        public void AtYuleOneGatheredRaisesTheCupsAndTheSagaTellsIt()
        {
            var log = RunTest("vc_yuletest", 1200f);
            Logged(log, "vc_yuletest: PASS The camp picks one at the gathering and freezes six names");
            Logged(log, "vc_yuletest: PASS The cups are done and the Saga tells it");
        }

        [Fact]
        public void AFallOnAnotherComputersSettlerInTheFirstDaysIsAKnockOutThere()
        {
            var log = RunTest("vc_firstdaystest", 1200f);
            Logged(log, "vc_firstdaystest: PASS Two computers: down on theirs, seen down here");
        }

        [Fact]
        public void NewcomersArriveAtTheTownHallAndADeathIsRemembered()
        {
            // The memorial's run ends within minutes; the life run is let run to its end, so neither is left running.
            var memorial = RunTest("vc_memorialtest", 600f);
            Logged(memorial, "vc_memorialtest: PASS A settler's death goes on the camp's fallen list");
            Logged(memorial, "vc_memorialtest: PASS A memorial stone in the colony names the dead");
            var life = RunTest("vc_lifetest", 3000f);
            Logged(life, "vc_lifetest: PASS Settlers came (4)");
            Logged(life, "vc_lifetest: PASS The first settlers walk in from the colony's edge to the Town Hall");
            Logged(life, "vc_lifetest: PASS Settlers pass through each other and through you instead of shoving");
            Logged(life, "vc_lifetest: PASS A settler greets the player by name");
            Logged(life, "vc_lifetest: PASS Settlers make small talk above their heads");
            Logged(life, "vc_lifetest: PASS With the hammer out the settlers' words still show");
            Logged(life, "vc_lifetest: PASS Breakfast at the table");
            Logged(life, "vc_lifetest: PASS Meals vary");
        }
    }
}
