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

        // On the Work tab, Do first marks an order first; on the order that is first the button reads "not first" and
        // takes the mark off.
        [Fact]
        public void DoFirstOnTheWorkTabMarksTheOrderAndNotFirstTakesTheMarkOff()
        {
            _world.Run("vc_place townhall 0 -60 -60", 1f);
            _world.Run("vc_place lumberjack 0 -60 -46", 3f);
            var hall = ColonyBuilding.All.First(b => b != null && b.IsTownHall && b.transform.position.z < -50f);
            var site = ColonyBuilding.All.First(b => b != null && b.TypeId == "lumberjack_hut" && b.transform.position.z < -40f)
                .GetComponent<Construction.ConstructionModule>();
            try
            {
                Gui.Windows.TownHall.Open(hall);
                Assert.Equal("Do first", Gui.Windows.TownHall.PressFirstForTest(site.Building.Id));
                UnityEngine.HostLoop.Run(1f);
                Assert.True(site.Order.First > 0d);
                Gui.Windows.TownHall.Close();
                Gui.Windows.TownHall.Open(hall);
                Assert.Equal("not first", Gui.Windows.TownHall.PressFirstForTest(site.Building.Id));
                UnityEngine.HostLoop.Run(1f);
                Assert.False(site.Order.First > 0d);
            }
            finally
            {
                Gui.Windows.TownHall.Close();
            }
        }

        // A Forager's Hut's window, then a Farm's: the farm's one job button moves to its slot, though the forager's
        // had as many.
        [Fact]
        public void FarmWindowAfterAForagersPutsItsJobButtonInItsSlot()
        {
            _world.Run("vc_place townhall 0 60 0", 1f);
            _world.Run("vc_place forager 0 60 16", 3f);
            _world.Run("vc_place farm 0 76 0", 3f);
            try
            {
                Gui.Windows.Hut.Open(ColonyBuilding.All.First(b => b != null && b.TypeId == "forager_hut"));
                Gui.Windows.Hut.Close();
                Gui.Windows.Hut.Open(ColonyBuilding.All.First(b => b != null && b.TypeId == "farm"));
                var grow = Gui.Windows.Hut.PanelForTest.GetComponentsInChildren<UnityEngine.UI.Button>(false)
                    .First(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "What to grow…");
                var slot = Core.HutWindowLayout.Hut(true, true, 1).JobButtons[0];
                Assert.Equal(new UnityEngine.Vector2(slot.X, slot.Top),
                    grow.GetComponent<UnityEngine.RectTransform>().anchoredPosition);
            }
            finally
            {
                Gui.Windows.Hut.Close();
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

        // A site's orange line agrees with how much stands above the level: "1 tree needs" it, "2 rocks
        // need" it and are cleared as "them".
        [Fact]
        public void SiteLineAgreesWithHowMuchStandsAboveTheLevel()
        {
            Core.SiteVerdict Above(Core.ClearKind kind, int count) => new Core.SiteVerdict
            {
                AboveLevel = new[] { new System.Collections.Generic.KeyValuePair<Core.ClearKind, int>(kind, count) },
                NeedsLevel = 2
            };
            Assert.Contains("1 tree needs a level 2 Builder's Hut — or clear it yourself", Construction.SiteText.AboveLevel(Above(Core.ClearKind.Tree, 1)));
            Assert.Contains("2 rocks need a level 2 Builder's Hut — or clear them yourself", Construction.SiteText.AboveLevel(Above(Core.ClearKind.Rock, 2)));
        }

        // A player's wall standing where a hut would go: the site is red, and its words say a building is in the way.
        [Fact]
        public void WallWhereAHutGoesSaysABuildingIsInTheWay()
        {
            var at = new UnityEngine.Vector3(-60f, 0f, 60f);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), at + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
            try
            {
                UnityEngine.HostLoop.Run(1f);
                var verdict = DevTools.DevHelpers.Judge(BuildingTypes.LumberjackHut, at, UnityEngine.Quaternion.identity);
                Assert.Equal(Core.SiteColour.Red, verdict.Colour);
                Assert.Contains("Another building is in the way", Construction.SiteText.Describe(verdict));
            }
            finally
            {
                ZNetScene.instance.Destroy(wall);
            }
        }
    }
}
