using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.DevTools;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// The host's list of who is at which computer, as it travels to the far computers: what a far
    /// player's request is known by.
    /// </summary>
    public class DevToolsTests
    {
        [Fact]
        public void TheHostsListReachesAFarComputerWhole()
        {
            var host = new ComputerPlayerMap();
            host.Replace(new List<long> { 11, 22, 33 }, new List<long> { 101, 202, 303 });
            // Sent as one package inside the call's arguments, the way the routed call carries it.
            var args = new ZPackage();
            args.Write(ComputerPlayers.Write(host));

            var far = new ComputerPlayerMap();
            far.Replace(new List<long> { 99 }, new List<long> { 999 });
            Assert.True(ComputerPlayers.Read(new ZPackage(args.GetArray()).ReadPackage(), far));

            Assert.Equal(3, far.Count);
            Assert.Equal(202, far.PlayerOf(22));
            // What the far computer held before is replaced, not added to.
            Assert.Equal(0, far.PlayerOf(99));
        }

        [Fact]
        public void ATypedBuildingWordNamesItsTypeAndAnyOtherWordIsAnId()
        {
            // Trimmed and lower-cased, the short words and aliases the dev commands take.
            Assert.Same(BuildingTypes.TownHall, DevHelpers.TypeByWord(" Hall "));
            Assert.Same(BuildingTypes.SmelterHut, DevHelpers.TypeByWord("stoker"));
            Assert.Same(BuildingTypes.MinerHut, DevHelpers.TypeByWord("MINE"));
            // Any other word goes on as a building id; one that names nothing gives null.
            Assert.Same(BuildingTypes.Storehouse, DevHelpers.TypeByWord("storehouse"));
            Assert.Null(DevHelpers.TypeByWord("castle"));
            Assert.Null(DevHelpers.TypeByWord(null));
        }
    }
}
