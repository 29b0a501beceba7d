using System.Linq;
using VikingColonies.Buildings;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class WindowWordsTests
    {
        private readonly StartedWorld _world;

        public WindowWordsTests(StartedWorld world) => _world = world;

        // The plug-in started as the host starts it, a Town Hall placed in the test world, and its
        // window opened as the mod opens it: every text it shows is English (no "$vc_" key, no
        // "[vc_" unknown key, no unfilled "{0}").
        [Fact]
        public void TownHallWindowShowsEnglishWords()
        {
            _world.Run("vc_place townhall 0 -60 0", 1f);
            var hall = ColonyBuilding.All.First(b => b != null && b.IsTownHall);
            try
            {
                Gui.Windows.TownHall.Open(hall);
                string shown = Gui.Windows.TownHall.TextForTest();
                Assert.Contains("Chieftain's Camp", shown);
                Assert.DoesNotContain("$vc_", shown);
                Assert.DoesNotContain("[vc_", shown);
                Assert.DoesNotContain("{0}", shown);
            }
            finally
            {
                Gui.Windows.TownHall.Close();
            }
        }

        // The Town Hall window's buttons carry their hover texts through the game's tooltip, borrowed from the
        // inventory grid's slot.
        [Fact]
        public void TownHallWindowButtonsShowTheirTooltips()
        {
            _world.Run("vc_place townhall 0 -60 0", 1f);
            var hall = ColonyBuilding.All.First(b => b != null && b.IsTownHall);
            try
            {
                Gui.Windows.TownHall.Open(hall);
                Assert.Contains("Sound the alarm: Calls every settler to shelter", Gui.Windows.TownHall.TipsForTest());
            }
            finally
            {
                Gui.Windows.TownHall.Close();
            }
        }
    }
}
