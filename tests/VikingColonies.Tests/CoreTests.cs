using System.Collections.Generic;
using VikingColonies.Core;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>The engine-free vector math and rules of Core A-K that the settlers' work rests on.</summary>
    public class CoreTests
    {
        private static void Near(Vec3 expected, Vec3 actual)
        {
            Assert.True(Vec3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void RotationsFollowTheGameAxes()
        {
            // Left-handed, Y up: a quarter yaw turns forward (Z) to the right (X).
            Near(new Vec3(1f, 0f, 0f), Quat.Yaw(90f).Rotate(new Vec3(0f, 0f, 1f)));
            // Euler angles turn about Z first, then X, then Y: right goes up under Z and stays up under Y.
            Near(new Vec3(0f, 1f, 0f), Quat.Euler(new Vec3(0f, 90f, 90f)).Rotate(new Vec3(1f, 0f, 0f)));
            // The product turns by the right-hand rotation first.
            Near(Quat.Yaw(30f).Rotate(Quat.Euler(new Vec3(90f, 0f, 0f)).Rotate(new Vec3(0f, 0f, 1f))),
                (Quat.Yaw(30f) * Quat.Euler(new Vec3(90f, 0f, 0f))).Rotate(new Vec3(0f, 0f, 1f)));

            var turn = Quat.Euler(new Vec3(20f, 70f, -35f));
            var point = new Vec3(3f, -1f, 2f);
            Near(point, turn.Inverse.Rotate(turn.Rotate(point)));
            Assert.Equal(30f, Quat.Angle(Quat.Yaw(10f), Quat.Yaw(40f)), 3);
            Assert.Equal(0f, Quat.Angle(turn, new Quat(turn.X * 2f, turn.Y * 2f, turn.Z * 2f, turn.W * 2f)), 3);
        }

        [Fact]
        public void VectorMeasures()
        {
            Assert.Equal(5f, Vec3.Distance(new Vec3(0f, 0f, 0f), new Vec3(3f, 0f, 4f)), 5);
            Assert.Equal(90f, Vec3.Angle(new Vec3(1f, 0f, 0f), new Vec3(0f, 0f, 2f)), 3);
            Assert.Equal(0f, Vec3.Angle(Vec3.Zero, new Vec3(1f, 0f, 0f)));
            Assert.Equal(Vec3.Zero, Vec3.Zero.Normalized);
            Assert.Equal(1f, new Vec3(3f, 4f, 12f).Normalized.Length, 5);
            Assert.Equal(new Vec3(1f, 0f, 2f), new Vec3(1f, 7f, 2f).Flat);
        }

        [Fact]
        public void TurnedFootprintContainsOverlapsAndIsEntered()
        {
            // 2 m across X and 6 m along Z before the turn; a quarter yaw lays the long side along X.
            var box = new Footprint(new Vec3(10f, 0f, 10f), Quat.Yaw(90f), 1f, 3f);
            Assert.True(box.Contains(new Vec3(12.5f, 5f, 10f)));
            Assert.False(box.Contains(new Vec3(10f, 0f, 12.5f)));

            Assert.True(box.Overlaps(new Footprint(new Vec3(14f, 0f, 10f), Quat.Identity, 1.5f, 1f)));
            Assert.False(box.Overlaps(new Footprint(new Vec3(10f, 0f, 13f), Quat.Identity, 1f, 1f)));

            // A walk along Z through the middle enters at the near edge, a quarter of the way.
            Assert.Equal(0.25f, box.Enters(new Vec3(10f, 0f, 7f), new Vec3(10f, 0f, 15f)), 4);
            Assert.False(box.Crosses(new Vec3(0f, 0f, 0f), new Vec3(0f, 0f, 20f)));
        }

        [Fact]
        public void ARoomHoldsASettlerOnlyOnTheInnerSideOfItsDoor()
        {
            // A 4 by 4 room grown by half a metre, as a house's room is, with a door in the wall at z 3.5.
            var cells = new List<int>();
            for (int x = 0; x < 4; x++)
                for (int z = 0; z < 4; z++)
                    cells.Add(RoomShape.Key(x, z));
            var huts = new List<Footprint> { new RoomOutline(new RoomShape(Vec3.Zero, 0f, cells), 0.5f) };
            var door = new Vec3(1f, 0f, 3.5f);
            var forward = new Vec3(0f, 0f, 1f);

            Assert.True(DoorRules.InsideItsHut(door, forward, new Vec3(1f, 0f, 2.5f), huts));
            // Just past the door, still within the grown outline, the settler is outside the room.
            Assert.False(DoorRules.InsideItsHut(door, forward, new Vec3(1f, 0f, 3.8f), huts));
        }

        [Fact]
        public void FarmerWorksFieldsInOrderAndGoesHomeWithALoad()
        {
            var s = new FarmerSituation { HasHut = true, HasField = true, CarryCapacity = 10, RipeCrop = true, PlantablePlot = true, SeedToPlant = true };
            Assert.Equal(FarmerAction.Harvest, FarmerBrain.Decide(s));
            s.RipeCrop = false;
            Assert.Equal(FarmerAction.Plant, FarmerBrain.Decide(s));

            // Seeds about to go in the ground are no load: 12 carried with 5 seeds is 7, under 10.
            s.CarryTotal = 12;
            s.SeedsInHand = 5;
            Assert.Equal(FarmerAction.Plant, FarmerBrain.Decide(s));
            s.PlantablePlot = false;
            Assert.Equal(FarmerAction.Deposit, FarmerBrain.Decide(s));

            s.StorageFull = true;
            Assert.Equal(FarmerAction.WaitStorageFull, FarmerBrain.Decide(s));
            Assert.Equal(FarmerAction.WaitNeedsCultivator,
                FarmerBrain.Decide(new FarmerSituation { HasHut = true, HasField = true, CarryCapacity = 10, UncultivatedPlot = true }));
            Assert.Equal(FarmerAction.Unemployed, FarmerBrain.Decide(new FarmerSituation { HasField = true }));
        }

        [Fact]
        public void ForagerGathersDropsBeforePickingAndRestsAtNight()
        {
            var s = new ForagerSituation { HasHut = true, CarryCapacity = 10, HasPickTarget = true, JustPicked = true };
            Assert.Equal(ForagerAction.Gather, ForagerBrain.Decide(s));
            s.JustPicked = false;
            Assert.Equal(ForagerAction.Pick, ForagerBrain.Decide(s));
            s.IsNight = true;
            Assert.Equal(ForagerAction.Rest, ForagerBrain.Decide(s));
            s.CarryTotal = 1;
            Assert.Equal(ForagerAction.Deposit, ForagerBrain.Decide(s));

            // A plant set on a field is the farmer's.
            Assert.False(Foraging.IsHis(true, true, true, true, true));
            Assert.True(Foraging.IsHis(true, true, true, true, false));
        }

        [Fact]
        public void FullChestPrefersStorehouseThenHallThenNearest()
        {
            var me = new GroundPoint(0f, 0f);
            var rooms = new List<ChestRoom>
            {
                new ChestRoom { BuildingId = "near", At = new GroundPoint(1f, 0f), HasRoom = true },
                new ChestRoom { BuildingId = "far", At = new GroundPoint(50f, 0f), HasRoom = true },
                new ChestRoom { BuildingId = "hall", At = new GroundPoint(30f, 0f), IsTownHall = true, HasRoom = true },
                new ChestRoom { BuildingId = "store", At = new GroundPoint(40f, 0f), IsStorehouse = true, HasRoom = false },
            };
            Assert.Equal("hall", FullChest.Choose(rooms, me));
            rooms[3] = new ChestRoom { BuildingId = "store", At = new GroundPoint(40f, 0f), IsStorehouse = true, HasRoom = true };
            Assert.Equal("store", FullChest.Choose(rooms, me));
            rooms.RemoveRange(2, 2);
            Assert.Equal("near", FullChest.Choose(rooms, me));
            Assert.Null(FullChest.Choose(new[] { new ChestRoom { BuildingId = "x", HasRoom = false } }, me));
        }

        [Fact]
        public void BuildCursorWalksOneLapAndMarksStuck()
        {
            var cursor = new BuildCursor(new[] { 0, 1, 2, 3 });
            // Piece 1 is closed; 0 fails, 2 places.
            Assert.Equal(2, cursor.Next(i => i != 1, i => i == 2));
            Assert.False(cursor.Stuck);
            // Nothing can be placed: one lap of the open pieces, then stuck.
            Assert.Equal(-1, cursor.Next(i => i != 1, i => false));
            Assert.True(cursor.Stuck);
        }

        [Fact]
        public void BuilderHutLevelBoundsWhatItBuilds()
        {
            Assert.True(HutLevels.MayBuild(2, 2));
            Assert.False(HutLevels.MayBuild(2, 3));
            Assert.True(HutLevels.MayBuild(2, 3, ownHut: true));
        }

        [Fact]
        public void GravePinsMatchInAnyLanguage()
        {
            Assert.Equal("Astrid's cairn", Graves.PinName("Astrid"));
            Assert.Equal("Cairn of Astrid", Graves.PinName("Astrid", "Cairn of {0}"));
            // A translation without the name's place falls back to the plain pin.
            Assert.Equal("Astrid's cairn", Graves.PinName("Astrid", "Cairn"));
            var patterns = new[] { "Cairn", "Steinhaufen von {0}", "{0}'s cairn" };
            Assert.True(Graves.IsPinFor("Steinhaufen von Astrid", "Astrid", patterns));
            Assert.False(Graves.IsPinFor("Steinhaufen von Bjorn", "Astrid", patterns));
            Assert.True(Graves.HasGrave(new CarryLoad(), 2));
            Assert.False(Graves.HasGrave(null));
        }

        [Fact]
        public void AGuardsShortRoundSkipsEverySecondHut()
        {
            var outline = new List<RoundHut>
            {
                new RoundHut("a", 0f, 10f), new RoundHut("b", 10f, 0f), new RoundHut("c", 0f, -10f),
                new RoundHut("d", -10f, 0f), new RoundHut("e", -5f, 5f),
            };
            // Draws of 0: the nearest start, sunwise, and a short round ending at the camp.
            var plan = GuardRounds.Plan(outline, 0, () => 0, null, "camp");
            Assert.Equal(RoundShape.AlternateHuts, plan.Shape);
            Assert.Equal(new List<string> { "a", "c", "e", "camp" }, plan.Stops);
        }
    }
}
