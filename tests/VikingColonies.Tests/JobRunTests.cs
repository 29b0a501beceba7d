// The settlers' jobs run from the program's start as the host joins it: the plug-in added, the test world loaded,
// Jotunn's events raised, then the mod's own console commands and game time passing.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using Xunit;
using Xunit.Abstractions;

namespace VikingColonies.Tests
{
    /// <summary>One started world for every test class that uses it (the stand-ins keep it in static singletons).</summary>
    public class StartedWorld
    {
        private static bool s_started;

        public StartedWorld()
        {
            if (s_started) return;
            s_started = true;
            System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            System.IO.Directory.CreateDirectory(BepInEx.Paths.PluginPath);
            var go = new GameObject(VikingColonies.Plugin.PluginGuid);
            Object.DontDestroyOnLoad(go);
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

    /// <summary>
    /// The tests that run in the started plug-in's world: one collection, so the world starts once and these tests
    /// never run between tests that put their own singletons in its place.
    /// </summary>
    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<StartedWorld>
    {
    }

    /// <summary>
    /// The started world with vc_observe's stocked colony put up by day (a Town Hall, a Builder's Hut, a Lumberjack's
    /// Hut, a Forager's Hut, a Farm with its field and seeds, a Longhouse, and a Longhouse left for the builder).
    /// </summary>
    public class StartedColony : StartedWorld, System.IDisposable
    {
        /// <summary>The colony goes again, so the next class's tests have the world to themselves.</summary>
        public void Dispose() => Run("vc_world wipe 100", 2f);

        public StartedColony()
        {
            // What another class's tests left in this world goes first, so these huts and settlers are the only ones.
            Run("vc_world wipe 100", 2f);
            Run("vc_hugin morning", 1f);
            Run("vc_observe 30", 40f);
        }

        public ColonyBuilding Hut(BuildingType type) =>
            Object.FindObjectsByType<ColonyBuilding>(FindObjectsSortMode.None).FirstOrDefault(b => b.Type == type);

        public Citizen Worker(string job) => Citizen.All.FirstOrDefault(c => c != null && c.Record.Job == job);
    }

    [Collection("World")]
    public class JobRunTests : IClassFixture<StartedColony>
    {
        private readonly StartedColony _world;
        private readonly ITestOutputHelper _out;

        public JobRunTests(StartedColony world, ITestOutputHelper output)
        {
            _world = world;
            _out = output;
        }

        private void Tell()
        {
            foreach (var c in Citizen.All.Where(c => c != null))
                _out.WriteLine($"{c.CitizenName} {c.Record.Job} '{c.Status}' carry {c.Carry.Total} at {c.transform.position}");
        }

        [Fact]
        public void TheLumberjackFellsTheTreesAndGathersTheirWood()
        {
            var hut = _world.Hut(BuildingTypes.LumberjackHut);
            var chest = hut.GetComponent<Container>().GetInventory();
            chest.AddItem(ObjectDB.instance.GetItemPrefab("AxeFlint"), 1);
            _world.Run("vc_world plant Beech1 6 40", 1f);
            var lumberjack = _world.Worker("lumberjack");
            Assert.NotNull(lumberjack);
            var wood = chest.CountItems("$item_wood") + lumberjack.Carry.Total;
            HostLoop.Run(120f);
            Tell();
            // The wood split from the felled trees' logs, carried or already in the hut's chest.
            Assert.True(chest.CountItems("$item_wood") + lumberjack.Carry.Total > wood, "wood gathered from the felled trees");
        }

        [Fact]
        public void TheForagerPicksTheWildBushesIntoHerHutsChest()
        {
            var chest = _world.Hut(BuildingTypes.ForagerHut).GetComponent<Container>().GetInventory();
            _world.Run("vc_world plant RaspberryBush 8 30", 1f);
            var picked = chest.CountItems("$item_raspberry");
            HostLoop.Run(90f);
            Tell();
            Assert.True(chest.CountItems("$item_raspberry") > picked, "what was picked is in the hut's chest");
        }

        [Fact]
        public void TheFarmerSowsHisFieldAndReapsTheCropIntoTheFarmsChest()
        {
            var chest = _world.Hut(BuildingTypes.Farm).GetComponent<Container>().GetInventory();
            // Time to sow the field, each trip for seeds going in and out by the Farm's door.
            HostLoop.Run(150f);
            Assert.NotEmpty(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
            _world.Run("vc_world grow 60", 90f);
            Tell();
            Assert.True(chest.CountItems("$item_carrot") > 0, "carrots in the Farm's chest");
        }

        [Fact]
        public void TheBuilderPutsUpPiecesOfTheBuiltInBlueprint()
        {
            var builder = _world.Worker("builder");
            Assert.NotNull(builder);
            HostLoop.Run(60f);
            Tell();
            var sites = Object.FindObjectsByType<ConstructionModule>(FindObjectsSortMode.None)
                .Where(d => d.Order != null && !d.IsBuilt).ToList();
            Assert.NotEmpty(sites);
            Assert.True(sites.Sum(d => d.Order.Done.Count) > 0, "pieces put up by the builder");
        }
    }
}
