// The colony's founding from the program's start: a Town Hall placed through the mod's command brings its first settlers.
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// Joins the shared started-world collection, so the plug-in's world is started once and reused
    /// by these tests.
    /// </summary>
    [Collection("World")]
    public class FoundingTests
    {
        private readonly StartedWorld _world;

        public FoundingTests(StartedWorld world) => _world = world;

        [Fact]
        public void TheFirstSettlersOfANewColonyEachHaveTheirOwnName()
        {
            // The hall goes far out on +x, so the x > 70 filter below finds this hall and not the
            // one the other test places at x -80.
            _world.Run("vc_place townhall 0 80 -80", 12f);
            var hall = UnityEngine.Object.FindObjectsByType<TownHallModule>(FindObjectsSortMode.None)
                .First(h => h.transform.position.x > 70f);
            var colony = hall.GetComponent<ColonyBuilding>().ColonyId;
            // Citizen.All may hold null entries, which are skipped, and only settlers of this
            // hall's colony are counted.
            var names = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => c.Record.Name).ToList();
            Assert.NotEmpty(names);
            Assert.DoesNotContain(names, string.IsNullOrEmpty);
            // Equal counts mean no two settlers share a name; for example, names A, B, A give 3
            // against 2 distinct, and the test fails.
            Assert.Equal(names.Count, names.Distinct().Count());
        }

        // With Eikthyr's trophy and the level-2 materials in its chest, the Town Hall rises when asked.
        [Fact]
        public void TheTownHallRisesWithTheTrophyAndTheMaterialsInItsChest()
        {
            _world.Run("vc_place townhall 0 -80 80", 12f);
            var hall = UnityEngine.Object.FindObjectsByType<ColonyBuilding>(FindObjectsSortMode.None)
                .First(b => b.IsTownHall && b.transform.position.x < -70f);
            var chest = hall.GetComponent<Container>().GetInventory();
            chest.AddItem(ObjectDB.instance.GetItemPrefab("TrophyEikthyr"), 1);
            // HallRules.Cost(2) yields item-name and amount pairs, and each is turned into its
            // prefab by name before going into the chest.
            foreach (var need in HallRules.Cost(2)) chest.AddItem(ObjectDB.instance.GetItemPrefab(need.Key), need.Value);

            hall.GetComponent<TownHallModule>().RequestRaise();
            // Two seconds of game time pass so the raise can complete before the level is read.
            HostLoop.Run(2f);

            Assert.Equal(2, hall.Level);
        }
    }
}
