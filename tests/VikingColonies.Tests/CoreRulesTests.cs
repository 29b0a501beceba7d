using VikingColonies.Core;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>Rules of Core L-Z that the lumberjack's and the builder's work rests on.</summary>
    public class CoreRulesTests
    {
        [Fact]
        public void LumberjackChopsCarriesHomeAndWaits()
        {
            var working = new LumberjackSituation { HasHall = true, CarryCapacity = 20, HasChopTarget = true };
            Assert.Equal(LumberjackAction.Chop, LumberjackBrain.Decide(working));

            // A full load goes home; seeds kept for a planting spot are not counted as load.
            working.CarryTotal = 20;
            Assert.Equal(LumberjackAction.Deposit, LumberjackBrain.Decide(working));
            working.ReservedSeeds = 5;
            Assert.Equal(LumberjackAction.Chop, LumberjackBrain.Decide(working));

            // A full store stops him only while he carries wood; the night sends him home.
            working.StorageFull = true;
            Assert.Equal(LumberjackAction.WaitStorageFull, LumberjackBrain.Decide(working));
            working.StorageFull = false;
            working.IsNight = true;
            Assert.Equal(LumberjackAction.Deposit, LumberjackBrain.Decide(working));

            Assert.Equal(LumberjackAction.Unemployed, LumberjackBrain.Decide(new LumberjackSituation { HasChopTarget = true }));
            Assert.Equal(LumberjackAction.WaitNoTrees, LumberjackBrain.Decide(new LumberjackSituation { HasHall = true, CarryCapacity = 20 }));
        }

        [Fact]
        public void LumberjackWithEnoughWoodOnlyPlantsAndTidiesLeftovers()
        {
            var s = new LumberjackSituation
            {
                HasHall = true, CarryCapacity = 20, EnoughWood = true, HasChopTarget = true,
                PlantSpotPending = true, HasSeedForPlantSpot = true,
            };
            Assert.Equal(LumberjackAction.Plant, LumberjackBrain.Decide(s));
            s.ReplantBlocked = true;
            Assert.Equal(LumberjackAction.WaitEnoughWood, LumberjackBrain.Decide(s));
            s.ChopTargetIsLeftover = true;
            Assert.Equal(LumberjackAction.Chop, LumberjackBrain.Decide(s));
        }

        // The lumberjack's catalog: what a prefab is, whether his axe can take it, and what
        // he plants back where a tree stood.
        private static TreeCatalog Meadows()
        {
            var catalog = new TreeCatalog();
            catalog.AddTree("Beech1", 0, "Beech_Stub");
            catalog.AddTree("FirTree", 0, "FirTree_Stub");
            catalog.AddTree("Oak1", 2, "OakStub");
            catalog.AddLog("BeechLog", 0);
            catalog.AddStump("Beech_Stub", 0);
            catalog.AddSapling("Beech_Sapling", "BeechSeeds", new[] { "Beech1" });
            catalog.AddSapling("Oak_Sapling", "Acorn", new[] { "Oak1", "Beech1" }, seedOnly: false);
            return catalog;
        }

        [Fact]
        public void TreeCatalogTellsWhatATargetIsAndWhichToolTakesIt()
        {
            TreeCatalog catalog = Meadows();

            Assert.Equal(ChopKind.Tree, catalog.KindOf("Beech1"));
            Assert.Equal(ChopKind.Log, catalog.KindOf("BeechLog"));
            Assert.Equal(ChopKind.Stump, catalog.KindOf("Beech_Stub"));
            Assert.Equal(ChopKind.None, catalog.KindOf("Rock"));
            Assert.Equal(ChopKind.None, catalog.KindOf(null));

            Assert.True(catalog.CanChop("Beech1", 0));
            Assert.False(catalog.CanChop("Oak1", 1));
            Assert.True(catalog.CanChop("Oak1", 2));
            Assert.False(catalog.CanChop("Rock", 9));
            Assert.True(catalog.HasStump("Oak1"));
        }

        [Fact]
        public void TreeCatalogFindsTheReplantForATreeOrItsStump()
        {
            TreeCatalog catalog = Meadows();

            // The first sapling listed for a tree is the one planted back.
            Assert.True(catalog.TryGetReplantForStump("Beech_Stub", out ReplantInfo beech));
            Assert.Equal("Beech_Sapling", beech.Sapling);
            Assert.Equal("BeechSeeds", beech.Seed);
            Assert.False(catalog.TryGetReplantForStump("FirTree_Stub", out _));
            Assert.True(catalog.IsCollectible("Acorn"));

            // A sapling's tier is the highest of the trees it grows into; seed-only is kept.
            SaplingInfo oak = catalog.Saplings[1];
            Assert.Equal(2, oak.TreeTier);
            Assert.False(oak.SeedOnly);
            Assert.True(catalog.Saplings[0].SeedOnly);
        }

        [Fact]
        public void SwingTrackerTurnsDirectDamageOnAfterFourEmptySwingsOnAnOwnTarget()
        {
            var swings = new SwingTracker();
            SwingOutcome outcome = default;
            for (int i = 0; i < SwingTracker.SwingsBeforeDirectDamage; i++)
                outcome = swings.OnSwingFinished(targetDamaged: false, targetIsMine: true, directDamageOn: false);

            Assert.True(outcome.EnableDirectDamage);
            Assert.True(outcome.ApplyDirectHit);
            Assert.False(outcome.GiveUp);

            // Not on a target that isn't his.
            var other = new SwingTracker();
            for (int i = 0; i < SwingTracker.SwingsBeforeDirectDamage; i++)
                outcome = other.OnSwingFinished(false, targetIsMine: false, directDamageOn: false);
            Assert.False(outcome.EnableDirectDamage);
        }

        [Fact]
        public void SwingTrackerGivesUpAfterTwelveSwingsWithoutDamageAndStartsOverOnDamage()
        {
            var swings = new SwingTracker();
            SwingOutcome outcome = default;
            // Swings that hit something else count toward giving up, not toward direct damage.
            for (int i = 0; i < SwingTracker.SwingsBeforeGivingUp - 1; i++)
            {
                outcome = swings.OnSwingFinished(false, true, false, hitSomethingElse: true);
                Assert.False(outcome.EnableDirectDamage);
            }
            Assert.False(outcome.GiveUp);
            Assert.True(swings.OnSwingFinished(false, true, false, true).GiveUp);

            // A swing that damages the target starts the count over.
            outcome = swings.OnSwingFinished(targetDamaged: true, targetIsMine: true, directDamageOn: false);
            Assert.False(outcome.GiveUp);
            Assert.Equal(0, swings.SwingsWithoutDamage);
        }

        [Fact]
        public void TriggerHitIsAddedOnlyWhenTheTargetWasMissed()
        {
            Assert.True(SwingTracker.ShouldHitAtTrigger(directDamageOn: true, hitTarget: false));
            Assert.True(SwingTracker.ShouldHitAtTrigger(false, false, hitOther: true));
            Assert.False(SwingTracker.ShouldHitAtTrigger(true, hitTarget: true));
            Assert.False(SwingTracker.ShouldHitAtTrigger(false, false));
        }

        [Fact]
        public void TheColonyWaitsForTheHeroOfTheBossAndFeastsOnce()
        {
            var waiting = Victory.News(Victory.FirstTick(), "$enemy_eikthyr", 10);
            Assert.Equal(VictoryPhase.Waiting, waiting.Phase);

            // Only the boss waited on brings the hero home; home in the evening, the feast is the next day's.
            Assert.Null(Victory.Home(waiting, "$enemy_gdking", "Ragnar", 100, 11, 0.5));
            var home = Victory.Home(waiting, "$enemy_eikthyr", "Rag|nar", 100, 11, 0.8);
            Assert.Equal(VictoryPhase.Home, home.Phase);
            Assert.Equal("Ragnar", home.Name);
            Assert.Equal(12, home.ToastDay);
            Assert.Equal(home.Encode(), VictoryState.Decode(home.Encode()).Encode());
            // A second homecoming changes nothing.
            Assert.Null(Victory.Home(home, "$enemy_eikthyr", "Ragnar", 200, 11, 0.9));

            // Nobody home by the end of the wait: the colony feasts without a hero.
            Assert.Same(waiting, Victory.Tick(waiting, 13, 0.5));
            var alone = Victory.Tick(waiting, 14, 0.5);
            Assert.Equal(VictoryPhase.Home, alone.Phase);
            Assert.Equal("", alone.Name);
        }

        [Fact]
        public void TheRaiseEveryHutLineSaysNoneIsInTheChestsOnlyWhenTheStoresHoldNoneOfIt()
        {
            var cost = new System.Collections.Generic.Dictionary<string, int> { { "Wood", 10 }, { "Stone", 4 } };
            Assert.Equal(RaiseAllCost.NoneInChests, RaiseAll.CostForm(cost, cost));
            Assert.Equal(RaiseAllCost.OneToBring, RaiseAll.CostForm(cost, new System.Collections.Generic.Dictionary<string, int> { { "Wood", 3 } }));
        }

        [Fact]
        public void OnlyAManagerSendsAwayASettlerOnTheRoll()
        {
            var entry = new RosterEntry { CitizenId = "c1", Name = "Ragnar" };
            Assert.Equal(SendAwayRefusal.NotYours, SendAwayRules.Check(false, entry));
            Assert.Equal(SendAwayRefusal.NotOnRoster, SendAwayRules.Check(true, null));
            Assert.Equal(SendAwayRefusal.None, SendAwayRules.Check(true, entry));
            entry.MissingSinceDay = 3;
            Assert.Equal(SendAwayRefusal.Missing, SendAwayRules.Check(true, entry));
            // The answer says whether what they carried all went into the chest.
            Assert.Equal("$vc_send_away_done_nothing", SendAwayRules.DoneToken(0, 0));
            Assert.Equal("$vc_send_away_done_beside", SendAwayRules.DoneToken(5, 2));
            Assert.Equal("$vc_send_away_done", SendAwayRules.DoneToken(5, 0));
        }
    }
}
