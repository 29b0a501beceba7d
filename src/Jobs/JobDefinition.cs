/*
 * An immutable record that pairs a job's id and UI title token with the building type hosting it
 * and a factory for its brain. The factory is called with the citizen, his AI and the hosting
 * building. JobDefinitions creates every instance and looks them up by Id.
 */
namespace VikingColonies.Jobs;

using System;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;

/// <summary>
/// A static description of one job a citizen can take: which building type hosts it
/// and how to construct its brain. The roster of known jobs lives in <see cref="JobDefinitions"/>.
/// </summary>
public sealed class JobDefinition
{
    public JobDefinition(string id, string titleToken, string buildingTypeId, Func<Citizen, CitizenAI, ColonyBuilding, Job> createBrain)
    {
        Id = id;
        TitleToken = titleToken;
        BuildingTypeId = buildingTypeId;
        CreateBrain = createBrain;
    }

    /// <summary>Stable identifier for the job (e.g. "lumberjack", "builder"),
    /// used as the key in citizen records and as the roster key.</summary>
    public string Id { get; }

    /// <summary>Localization key for the job's title in the UI.</summary>
    public string TitleToken { get; }

    /// <summary>String id of the building type that hosts this job (e.g. "lumberjack_hut").</summary>
    public string BuildingTypeId { get; }

    /// <summary>
    /// Every roster entry builds a new brain on each call, so each citizen gets his own job state.
    /// </summary>
    public Func<Citizen, CitizenAI, ColonyBuilding, Job> CreateBrain { get; }
}
