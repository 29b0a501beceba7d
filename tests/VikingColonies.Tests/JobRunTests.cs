// The settlers' jobs run from the program's start as the host joins it: the plug-in added, the test world loaded,
// Jotunn's events raised, then the mod's own console commands and game time passing.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>One started world for the job runs (the stand-ins keep it in static singletons).</summary>
    public class StartedWorld
    {
        private static bool s_started; // one world for every test class that uses it

        public StartedWorld()
        {
            if (s_started) return;
            s_started = true;
            System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            System.IO.Directory.CreateDirectory(BepInEx.Paths.PluginPath);
            var go = new GameObject(VikingColonies.Plugin.PluginGuid);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<VikingColonies.Plugin>();
            Host.GameStart.LoadWorld("VCTestFlat");
            HostLoop.Run(2 * HostLoop.FrameStep);
        }

        /// <summary>Runs a console line as the host does, then lets that many seconds of game time pass.</summary>
        public void Run(string line, float seconds)
        {
            Assert.True(CommandManager.Instance.TryRun(line), "command taken: " + line);
            HostLoop.Frame();
            HostLoop.Run(seconds);
        }
    }

    public class JobRunTests : IClassFixture<StartedWorld>
    {
        private readonly StartedWorld _world;

        public JobRunTests(StartedWorld world) => _world = world;

        [Fact]
        public void BuildingATownHallFoundsTheColonyAndABuilderTakesTheBuildersHut()
        {
            _world.Run("vc_place townhall 0 0 30", 12f);
            var hall = UnityEngine.Object.FindObjectsByType<TownHallModule>(FindObjectsSortMode.None).FirstOrDefault();
            Assert.NotNull(hall);
            var colony = hall.GetComponent<ColonyBuilding>().ColonyId;
            Assert.True(Citizen.All.Count(c => c != null && c.Record.ColonyId == colony) >= 3, "first settlers arrived");

            _world.Run("vc_place builder 0 -12 30", 10f);
            Assert.Contains(Citizen.All, c => c != null && c.Record.ColonyId == colony && !string.IsNullOrEmpty(c.Record.Job));
        }
    }
}
