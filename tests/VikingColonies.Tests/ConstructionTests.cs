/*
 * Exercises BuildOrderRecord on its own, with no game objects: the encoded line survives a round
 * trip, pieces are counted as done, skipped or taken, a builder's claim expires after
 * ClaimSeconds, states only move forward, and a finished order reopens for repair a limited number
 * of times.
 */
using System.Linq;
using VikingColonies.Core;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>The build order every site keeps on its ZDO: the rules the builders and the site's owner rest on.</summary>
    public class ConstructionTests
    {
        [Fact]
        public void OrderSurvivesItsSavedLine()
        {
            var order = new BuildOrderRecord { Kind = OrderKind.Upgrade, TargetLevel = 2, Created = 120.5, Total = 4, TakeAwayTotal = 2, Watched = true };
            // A kept piece counts as done, so Done reads 0 and 1 after decoding.
            order.MarkKept(0);
            order.MarkDone(1);
            order.MarkSkipped(2);
            // One of the two take-away pieces is taken, which leaves TakeAwayLeft at 1.
            order.MarkTaken(1);
            order.TryClaim("b1", 130);
            order.Needs = "$item_wood|x=1";
            order.PutBacks.Add(new PutBackRecord("piece_chest_wood", new Vec3(1, 2, 3), new Quat(0, 0, 0, 1), 77, "Chest"));

            var back = BuildOrderRecord.Decode(order.Encode());

            // Encoding the decoded order gives the same line, so no field is lost or reordered.
            Assert.Equal(order.Encode(), back.Encode());
            Assert.Equal(new[] { 0, 1 }, back.Done);
            Assert.True(back.IsSkipped(2) && back.IsOpen(3) && !back.IsOpen(1));
            Assert.Equal(1, back.TakeAwayLeft);
            Assert.Equal("$item_wood|x=1", back.Needs);
            // Ground was never set, and it decodes as NaN.
            Assert.True(float.IsNaN(back.Ground));
            Assert.Equal(1, back.PutBacksLeft);
            Assert.True(back.IsStamped(order.Stamp));
            Assert.Null(BuildOrderRecord.Decode(""));
        }

        [Fact]
        public void OrderFinishesOnlyWhenEveryPieceIsHandled()
        {
            var order = new BuildOrderRecord { Total = 2, TakeAwayTotal = 1 };
            order.MarkDone(0);
            // A piece that falls goes back on the list; the third fall leaves it out.
            Assert.False(order.MarkFailed(1));
            Assert.True(order.IsOpen(1));
            Assert.False(order.MarkFailed(1));
            Assert.True(order.MarkFailed(1));
            Assert.True(order.BuildHandled);
            // Every build piece is handled, but one take-away piece is still left, so the order is
            // not finished.
            Assert.False(order.AllHandled);
            order.MarkTaken(0);
            Assert.True(order.AllHandled);
            Assert.Equal(1, order.DoneCount);
            Assert.Equal(1, order.SkippedCount);
        }

        [Fact]
        public void ClaimHoldsUntilItLapses()
        {
            var order = new BuildOrderRecord { Total = 1 };
            Assert.True(order.TryClaim("a", 10));
            // One second before the claim window ends, a second builder is refused.
            Assert.False(order.TryClaim("b", 10 + BuildOrderRecord.ClaimSeconds - 1));
            Assert.True(order.IsClaimedByOther("b", 20));
            // Release by a builder who does not hold the claim leaves it with "a".
            order.Release("b");
            Assert.Equal("a", order.Builder);
            // At exactly 10 + ClaimSeconds the first claim has lapsed, and "b" takes it.
            Assert.True(order.TryClaim("b", 10 + BuildOrderRecord.ClaimSeconds));
            Assert.False(order.HasLiveClaim(10 + 2 * BuildOrderRecord.ClaimSeconds + 1));
        }

        [Fact]
        public void StatesOnlyMoveForward()
        {
            var order = new BuildOrderRecord();
            Assert.True(order.Advance(BuildState.Clearing));
            Assert.True(order.Advance(BuildState.Shaping));
            // Going back a state, or skipping Building to reach Done, is refused.
            Assert.False(order.Advance(BuildState.Clearing));
            Assert.False(order.Advance(BuildState.Done));
            Assert.True(order.Advance(BuildState.Building));
            order.MarkBuilt();
            Assert.Equal(BuildState.Done, order.State);
        }

        [Fact]
        public void MissingPiecesReopenAsRepairUntilTheyKeepFalling()
        {
            var order = new BuildOrderRecord { Total = 3 };
            foreach (int i in Enumerable.Range(0, 3)) order.MarkDone(i);
            order.MarkBuilt();

            // An order from before pieces were watched takes what is missing now as its baseline.
            Assert.Equal(1, order.TakeBaseline(new[] { 2 }));
            Assert.True(order.Watched && order.IsSkipped(2));

            // Each pass reopens piece 1 as a repair, then finishes it again.
            for (int time = 0; time < BuildOrderRecord.RepairsAtMost; time++)
            {
                Assert.True(order.ReopenForRepair(new[] { 1 }, 500 + time));
                Assert.Equal(OrderKind.Repair, order.Kind);
                Assert.Equal(BuildState.Waiting, order.State);
                Assert.True(order.IsOpen(1));
                order.MarkDone(1);
                order.MarkBuilt();
            }
            // Past RepairsAtMost the order does not reopen, and the piece that keeps going missing
            // is skipped.
            Assert.False(order.ReopenForRepair(new[] { 1 }, 900));
            Assert.True(order.IsSkipped(1));
        }
    }
}
