using VikingColonies.Jobs;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// The jobs a settler can hold: the roster that turns a building's job id into the brain that works it.
    /// </summary>
    public class JobsTests
    {
        [Fact]
        public void EveryJobIdBuildsItsOwnBrainForItsBuilding()
        {
            // Each definition makes a new brain of its own kind; the brains keep the citizen, the AI and the
            // hut as given, so none is needed to build one.
            Assert.IsType<LumberjackJob>(JobDefinitions.Get("lumberjack").CreateBrain(null, null, null));
            Assert.IsType<ForagerJob>(JobDefinitions.Get("forager").CreateBrain(null, null, null));
            Assert.IsType<FarmerJob>(JobDefinitions.Get("farmer").CreateBrain(null, null, null));
            Assert.IsType<GuardJob>(JobDefinitions.Get("guard").CreateBrain(null, null, null));
            Assert.Equal("CourierJob", JobDefinitions.Get("courier").CreateBrain(null, null, null).GetType().Name);
            Assert.IsType<CookJob>(JobDefinitions.Get("cook").CreateBrain(null, null, null));
            Assert.NotSame(JobDefinitions.Cook.CreateBrain(null, null, null), JobDefinitions.Cook.CreateBrain(null, null, null));

            Assert.Equal("lumberjack_hut", JobDefinitions.Get("lumberjack").BuildingTypeId);
            Assert.Equal("watchtower", JobDefinitions.Get("guard").BuildingTypeId);
            Assert.Equal("storehouse", JobDefinitions.Get("courier").BuildingTypeId);
            Assert.Equal("meadhall", JobDefinitions.Get("cook").BuildingTypeId);
            Assert.Equal<string>(new[] { "lumberjack", "builder", "forager", "farmer", "guard", "courier", "cook" }, JobDefinitions.Ids);
        }

        [Fact]
        public void UnknownJobIdsFindNothing()
        {
            // Ids are matched exactly: a capital letter, an empty or a missing id is no job, and has no title.
            Assert.Null(JobDefinitions.Get("Guard"));
            Assert.Null(JobDefinitions.Get(""));
            Assert.Null(JobDefinitions.Get(null));
            Assert.Equal("", JobDefinitions.TitleOf("miner"));
        }
    }
}
