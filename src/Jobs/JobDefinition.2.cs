using System;

namespace VikingColonies.Jobs
{
    // A job the population can be assigned: the link from a building's job id to the thing
    // that makes a citizen do it.
    public sealed class JobDefinition
    {
        /// <summary>
        /// The definition only stores the four values; it checks none of them, so a null factory or
        /// id fails later, where it is used.
        /// </summary>
        public JobDefinition(string id,
                             string titleToken,
                             string buildingTypeId,
                             Func<Citizens.Citizen, AI.CitizenAI, Buildings.ColonyBuilding, Job> createBrain)
        {
            Id = id;
            TitleToken = titleToken;
            BuildingTypeId = buildingTypeId;
            CreateBrain = createBrain;
        }

        public string Id { get; }
        public string TitleToken { get; }
        public string BuildingTypeId { get; }
        /// <summary>
        /// A new Job is made on each call; the building is passed as the hut the job works from.
        /// </summary>
        public Func<Citizens.Citizen, AI.CitizenAI, Buildings.ColonyBuilding, Job> CreateBrain { get; }
    }
}
