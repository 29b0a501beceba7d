// Colonies and other players run from the program's start as the host joins it: the plug-in added, the test world
// loaded, Jotunn's events raised, then the mod's own test commands with game time passing.
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.DevTools;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class ColonyRunTests
    {
        private readonly StartedWorld _world;

        // The started world (JobRunTests.cs), shared with the job runs.
        public ColonyRunTests(StartedWorld world)
        {
            _world = world;
            world.Run("vc_world wipe 100", 2f);
        }

        [Fact]
        public void ASecondPlayerJoinsAsARemoteCharacterAndLeaves()
        {
            var log = JobRunTests2.RunTest("vc_peertest", 300f);
            JobRunTests2.Logged(log, "vc_peertest: check 1 PASS Bjorn joins as a remote character");
            JobRunTests2.Logged(log, "vc_peertest: check 5 PASS Bjorn leaves cleanly");
        }
        [Fact]
        public void TheSettlersOfALostCampGoToTheBuildersNextCampWhichBringsNoNewFounders()
        {
            var player = Player.m_localPlayer;
            var me = player.GetPlayerID();
            var at = player.transform.position + player.transform.forward * 12f;
            var a = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, at, Quaternion.identity, me);
            HostLoop.Run(12f);
            var ids = Citizen.All.Where(c => c != null && c.Record.ColonyId == a.ColonyId).Select(c => c.Id).ToList();
            Assert.NotEmpty(ids);
            LeftBehindWatch.OnInTestWorlds = true;
            LeftBehindWatch.OnlyForTest = new System.Collections.Generic.HashSet<string>(ids);
            try
            {
                LeftBehindWatch.LookNow();
                VikingColonies.DevTools.TestKit.Remove(a.gameObject);
                HostLoop.Run(2f);
                // 60 m from the lost camp, past the player: within his active area wherever he stands and faces (a camp two
                // zones off has no owner to found it).
                var b = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, at + (player.transform.position - at).normalized * 60f, Quaternion.identity, me);
                HostLoop.Run(15f);
                var ofB = Citizen.All.Where(c => c != null && c.Record.ColonyId == b.ColonyId).Select(c => c.Id).ToList();
                Assert.Equal(ids.OrderBy(i => i), ofB.OrderBy(i => i));
            }
            finally
            {
                LeftBehindWatch.OnInTestWorlds = false;
                LeftBehindWatch.OnlyForTest = null;
                _world.Run("vc_world wipe 100", 2f);
            }
        }

        [Fact]
        public void AnEmptiedCampIsFoundedAnewTheNextMorning()
        {
            var log = JobRunTests2.RunTest("vc_emptycamptest", 600f);
            JobRunTests2.Logged(log, "vc_emptycamptest: PASS The next morning new founders walk in to the empty camp");
        }
        [Fact]
        public void AWatchtowersOutlineByTheBorderShowsTheLandItAdds()
        {
            var log = JobRunTests2.RunTest("vc_bordertest", 300f);
            JobRunTests2.Logged(log, "vc_bordertest: PASS by-the-border: the colony's rule says Full");
            JobRunTests2.Logged(log, "vc_bordertest: PASS by-the-border: the land ring is the circle it adds");
        }
    }
}
