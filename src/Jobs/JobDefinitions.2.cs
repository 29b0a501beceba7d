/*
 * Keeps one JobDefinition per job as a public static field and gathers them into a private array
 * in a fixed order. Lookup by id, the id list and localized titles are all answered from that
 * array. Each definition's factory wraps the matching Job subclass around the hosting building.
 * Lookups are linear scans, which is enough for seven entries.
 */
namespace VikingColonies.Jobs;

using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;

/// <summary>
/// The roster of jobs a citizen can take. To add a new job: define a
/// <see cref="JobDefinition"/> here, give it a brain class extending Job,
/// and list it in s_jobs.
/// </summary>
public static class JobDefinitions
{
    public static readonly JobDefinition Lumberjack = new(
        id: "lumberjack",
        titleToken: "$vc_lumberjack",
        buildingTypeId: "lumberjack_hut",
        createBrain: (citizen, ai, hut) => new LumberjackJob(citizen, ai, hut));

    public static readonly JobDefinition Builder = new(
        id: "builder",
        titleToken: "$vc_builder",
        buildingTypeId: "builder_hut",
        createBrain: (citizen, ai, hut) => new BuilderJob(citizen, ai, hut));

    public static readonly JobDefinition Forager = new(
        id: "forager",
        titleToken: "$vc_forager",
        buildingTypeId: "forager_hut",
        createBrain: (citizen, ai, hut) => new ForagerJob(citizen, ai, hut));

    public static readonly JobDefinition Farmer = new(
        id: "farmer",
        titleToken: "$vc_farmer",
        buildingTypeId: "farm",
        createBrain: (citizen, ai, hut) => new FarmerJob(citizen, ai, hut));

    /// <summary>
    /// Guard takes its id from the GuardId constant, while the other definitions repeat their id as
    /// a literal that must match its constant below.
    /// </summary>
    public static readonly JobDefinition Guard = new(
        id: GuardId,
        titleToken: "$vc_guard",
        buildingTypeId: "watchtower",
        createBrain: (citizen, ai, hut) => new GuardJob(citizen, ai, hut));

    public static readonly JobDefinition Courier = new(
        id: "courier",
        titleToken: "$vc_courier",
        buildingTypeId: "storehouse",
        createBrain: (citizen, ai, hut) => new CourierJob(citizen, ai, hut));

    public static readonly JobDefinition Cook = new(
        id: "cook",
        titleToken: "$vc_cook",
        buildingTypeId: "meadhall",
        createBrain: (citizen, ai, hut) => new CookJob(citizen, ai, hut));

    /// <summary>
    /// s_jobs has to stay below the definitions it lists, because static fields are initialized in
    /// text order and an earlier array would hold nulls. The string constants are compile-time
    /// values and don't depend on order.
    /// </summary>
    private static readonly JobDefinition[] s_jobs = { Lumberjack, Builder, Forager, Farmer, Guard, Courier, Cook };

    public const string LumberjackId = "lumberjack";
    public const string BuilderId = "builder";
    public const string ForagerId = "forager";
    public const string FarmerId = "farmer";
    public const string GuardId = "guard";
    public const string CourierId = "courier";
    public const string CookId = "cook";

    /// <summary>
    /// A null or empty id returns null without scanning, and an unknown id returns null too.
    /// Matching is exact and case-sensitive.
    /// </summary>
    public static JobDefinition Get(string id) =>
        string.IsNullOrEmpty(id) ? null : s_jobs.FirstOrDefault(j => j.Id == id);

    /// <summary>The ids of every job, in definition order (lumberjack, builder, forager, farmer, …).</summary>
    public static IReadOnlyList<string> Ids => s_jobs.Select(j => j.Id).ToList();

    /// <summary>The localized display title for a job id; empty if the id isn't known.</summary>
    public static string TitleOf(string jobId)
    {
        // An unknown id returns an empty string before Localization is touched.
        JobDefinition def = Get(jobId);
        return def == null ? "" : Localization.instance.Localize(def.TitleToken);
    }
}
