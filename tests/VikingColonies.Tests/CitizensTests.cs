using System.Collections.Generic;
using VikingColonies.Core;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// The rules a settler's tools rest on: which tools a job keeps, which one is taken from the
    /// stores, where it is mended, how it wears and what the settler says about it.
    /// </summary>
    public class CitizensTests
    {
        [Fact]
        public void TheBestToolWithinTheHutsCapIsTaken()
        {
            var axes = new List<GearCandidate>
            {
                new GearCandidate { Kind = GearKind.Axe, Tier = 1, Quality = 3, Store = 0 },
                new GearCandidate { Kind = GearKind.Axe, Tier = 2, Quality = 1, DurabilityShare = 0.4f, Store = 1 },
                new GearCandidate { Kind = GearKind.Axe, Tier = 2, Quality = 1, DurabilityShare = 0.9f, Store = 2 },
                new GearCandidate { Kind = GearKind.Axe, Tier = 3, Quality = 1, Store = 3 },
                new GearCandidate { Kind = GearKind.Pickaxe, Tier = 2, Quality = 4, Store = 4 },
            };
            // Tier 3 is above the cap; of the two tier-2 axes the less worn one.
            Assert.Equal(2, GearRules.Choose(axes, GearKind.Axe, 0, 2).Store);
            Assert.Null(GearRules.Choose(axes, GearKind.Hoe, 0, 4));
            // To mend in place of a tier-2 axe of quality 1, only a better one (tier 3) is worth it.
            Assert.Equal(3, GearRules.ToMend(axes, GearKind.Axe, 4, 2, 1).Store);
            Assert.Null(GearRules.ToMend(axes, GearKind.Axe, 2, 2, 1));
        }

        [Fact]
        public void ToolsTheJobDoesNotUseGoBack()
        {
            // In keeping order: a whole axe, a second whole axe, a broken axe, a pickaxe.
            var kinds = new List<GearKind> { GearKind.Axe, GearKind.Axe, GearKind.Axe, GearKind.Pickaxe };
            var tiers = new List<int> { 2, 1, -1, 1 };
            var qualities = new List<int> { 1, 1, 1, 1 };
            Assert.Equal(new List<int> { 1, 2, 3 }, GearRules.Unneeded("lumberjack", kinds, tiers, qualities));
            // The builder keeps one of each of his three kinds.
            Assert.Equal(new List<int> { 1, 2 }, GearRules.Unneeded("builder", kinds, tiers, qualities));
            // With no whole one of a kind, the first broken one stays to be mended.
            Assert.Empty(GearRules.Unneeded("lumberjack", new List<GearKind> { GearKind.Axe },
                new List<int> { -1 }, new List<int> { 1 }));
            // A job without tools hands back everything.
            Assert.Equal(4, GearRules.Unneeded("cook", kinds, tiers, qualities).Count);
        }

        [Fact]
        public void TheNearestStationNotRestingMends()
        {
            var distances = new List<float> { 5f, 12f, 30f };
            Assert.Equal(1, GearRules.PickStation(distances, new List<bool> { true, false, false }, out bool onlyResting));
            Assert.False(onlyResting);
            Assert.Equal(-1, GearRules.PickStation(distances, new List<bool> { true, true, true }, out onlyResting));
            Assert.True(onlyResting);
            Assert.Equal(-1, GearRules.PickStation(new List<float>(), new List<bool>(), out onlyResting));
            Assert.False(onlyResting);
            // The repair station wins over the crafting one; the bench must be of the level, the piece of this world.
            Assert.True(GearWear.CanRepairAt("$piece_workbench", "$piece_forge", "$piece_forge", 2, 2, 0, 0, true));
            Assert.False(GearWear.CanRepairAt("$piece_workbench", "$piece_forge", "$piece_workbench", 4, 1, 0, 0, true));
            Assert.False(GearWear.CanRepairAt("$piece_forge", "", "$piece_forge", 1, 2, 0, 0, true));
            Assert.False(GearWear.CanRepairAt("$piece_forge", "", "$piece_forge", 4, 1, 0, 1, true));
        }

        [Fact]
        public void ToolsWearByTheColonysPercent()
        {
            // Drain 1, 10 uses, 100 % and a world rate of 1: 1 point of durability.
            Assert.Equal(99f, GearWear.After(100f, 1f, 10f, 100, 1f), 3);
            Assert.Equal(98f, GearWear.After(100f, 1f, 10f, 200, 1f), 3);
            Assert.Equal(0f, GearWear.After(0.5f, 1f, 10f, 100, 1f));
            Assert.Equal(200, GearWear.ClampPercent(500));
            Assert.False(GearWear.Wears(100, buildersFree: true));
            Assert.True(GearWear.RepairDue(40f, 100f, true));
            Assert.False(GearWear.RepairDue(60f, 100f, true));
        }

        [Fact]
        public void TheGearNoteReadsBackWhatWasWritten()
        {
            GearNeed need = GearWords.Need(true, true, true, false, true);
            Assert.Equal(GearNeed.BenchLevel, need);
            Assert.True(GearWords.Stops(need));
            Assert.False(GearWords.Stops(GearWords.Need(true, false, true, true, false)));

            string note = GearWords.Note(need, GearKind.Axe, "$piece_forge", 3);
            Assert.True(GearWords.ReadNote(note, out GearNeed read, out GearKind kind, out string station, out int level));
            Assert.Equal((GearNeed.BenchLevel, GearKind.Axe, "$piece_forge", 3), (read, kind, station, level));
            Assert.False(GearWords.ReadNote("", out _, out _, out _, out _));
            Assert.False(GearWords.ReadNote("9|x", out _, out _, out _, out _));
        }

        [Fact]
        public void OnUpdateDayALumberjackGetsAtLeastTheFloorAxe()
        {
            var lent = new Dictionary<GearKind, string>();
            Assert.Equal(new List<string> { "AxeFlint" },
                GearUpdateDay.Gifts("lumberjack", lent, "AxeFlint", new GearKind[0]));
            lent[GearKind.Axe] = "AxeBronze";
            Assert.Equal(new List<string> { "AxeBronze" },
                GearUpdateDay.Gifts("lumberjack", lent, "AxeFlint", new GearKind[0]));
            // An axe already carried is not given again; a job without tools is looked at later.
            Assert.Empty(GearUpdateDay.Gifts("lumberjack", lent, "AxeFlint", new[] { GearKind.Axe }));
            Assert.Null(GearUpdateDay.Gifts("guard", lent, "AxeFlint", new GearKind[0]));
            Assert.Equal("", GearUpdateDay.AxeLent("AxeStone", 0, 1));
        }
    }
}
