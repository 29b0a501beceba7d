// The colony's founding from the program's start: a Town Hall placed through the mod's command brings its first settlers.
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using Xunit;

namespace VikingColonies.Tests
{
    public class FoundingTests : IClassFixture<StartedWorld>
    {
        private readonly StartedWorld _world;

        public FoundingTests(StartedWorld world) => _world = world;

        [Fact]
        public void TheFirstSettlersOfANewColonyEachHaveTheirOwnName()
        {
            _world.Run("vc_place townhall 0 200 30", 12f);
            var hall = UnityEngine.Object.FindObjectsByType<TownHallModule>(FindObjectsSortMode.None)
                .First(h => h.transform.position.x > 100f);
            var colony = hall.GetComponent<ColonyBuilding>().ColonyId;
            var names = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => c.Record.Name).ToList();
            Assert.NotEmpty(names);
            Assert.DoesNotContain(names, string.IsNullOrEmpty);
            Assert.Equal(names.Count, names.Distinct().Count());
        }
    }
}
