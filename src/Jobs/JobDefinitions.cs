/*
 * Keeps a fixed table of seven job kinds. Each entry pairs an id string, a loc token and a
 * building type id with a factory lambda that builds the matching Job subclass from a citizen, its
 * AI and the building. Get finds an entry by searching the table in order. TitleOf looks up an
 * entry by id and localizes its token on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Core;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Citizens;

namespace VikingColonies.Jobs;

/// <summary>One kind of job a citizen can hold: its id, the loc token for its name,
/// the building type it works from, and how to build its brain.</summary>
public sealed class JobDefinition
{
    /// <summary>
    /// The constructor only stores the four values and checks none of them, so a null factory fails
    /// only when CreateBrain is invoked.
    /// </summary>
    public JobDefinition(string id, string titleToken, string buildingTypeId,
        Func<Citizen, CitizenAI, ColonyBuilding, Job> createBrain)
    {
        Id = id;
        TitleToken = titleToken;
        BuildingTypeId = buildingTypeId;
        CreateBrain = createBrain;
    }

    public string Id { get; }
    /// <summary>The loc token for the job's name.</summary>
    public string TitleToken { get; }
    /// <summary>The building type this job works from.</summary>
    public string BuildingTypeId { get; }
    /// <summary>
    /// It is called with the citizen, its AI and the building the job works from, and each
    /// definition's lambda passes them straight to that job's constructor.
    /// </summary>
    public Func<Citizen, CitizenAI, ColonyBuilding, Job> CreateBrain { get; }
}

/// <summary>The jobs a citizen can take.</summary>
public static class JobDefinitions
{
    public const string LumberjackId = "lumberjack";
    public const string BuilderId = "builder";
    public const string ForagerId = "forager";
    public const string FarmerId = "farmer";
    public const string GuardId = "guard";
    public const string CourierId = "courier";
    public const string CookId = "cook";

    public static readonly JobDefinition Lumberjack = new(
        LumberjackId, "$vc_lumberjack", "lumberjack_hut",
        (citizen, ai, hut) => new LumberjackJob(citizen, ai, hut));

    public static readonly JobDefinition Builder = new(
        BuilderId, "$vc_builder", "builder_hut",
        (citizen, ai, hut) => new BuilderJob(citizen, ai, hut));

    public static readonly JobDefinition Forager = new(
        ForagerId, "$vc_forager", "forager_hut",
        (citizen, ai, hut) => new ForagerJob(citizen, ai, hut));

    public static readonly JobDefinition Farmer = new(
        FarmerId, "$vc_farmer", "farm",
        (citizen, ai, hut) => new FarmerJob(citizen, ai, hut));

    public static readonly JobDefinition Guard = new(
        GuardId, "$vc_guard", "watchtower",
        (citizen, ai, hut) => new GuardJob(citizen, ai, hut));

    public static readonly JobDefinition Courier = new(
        CourierId, "$vc_courier", "storehouse",
        (citizen, ai, hut) => new CourierJob(citizen, ai, hut));

    public static readonly JobDefinition Cook = new(
        CookId, "$vc_cook", "meadhall",
        (citizen, ai, hut) => new CookJob(citizen, ai, hut));

    /// <summary>
    /// The order here sets the order of Ids. Static fields initialize in textual order, so all
    /// seven definitions exist before this array is built.
    /// </summary>
    private static readonly JobDefinition[] s_jobs = { Lumberjack, Builder, Forager, Farmer, Guard, Courier, Cook };

    /// <summary>
    /// A null or empty id returns null without searching. Otherwise the match is ordinal and
    /// case-sensitive, so "Guard" finds nothing and "guard" finds the Guard entry.
    /// </summary>
    public static JobDefinition? Get(string? id)
        => string.IsNullOrEmpty(id) ? null : s_jobs.FirstOrDefault(j => j.Id == id);

    /// <summary>The ids of all jobs, in list order.</summary>
    public static IReadOnlyList<string> Ids => s_jobs.Select(j => j.Id).ToList();

    /// <summary>A job's name in the current language, or empty for an unknown id.</summary>
    public static string TitleOf(string? jobId)
    {
        // An unknown id gives an empty string rather than a token. For example, TitleOf("cook")
        // localizes "$vc_cook".
        var definition = Get(jobId);
        return definition == null ? "" : Localization.instance.Localize(definition.TitleToken);
    }
}
