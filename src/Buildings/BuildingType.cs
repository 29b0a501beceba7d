/*
 * Immutable record of one building kind, set once in the constructor: id, prefab name,
 * localization token and job id, which may be null.
 */
namespace VikingColonies.Buildings;

/// <summary>A building kind (game build-menu category), independent of its upgrade tier.</summary>
public sealed class BuildingType {
    public BuildingType(string id, string prefabName, string nameToken, string jobId) {
        Id = id;
        PrefabName = prefabName;
        NameToken = nameToken;
        JobId = jobId;
    }

    public string Id { get; }
    public string PrefabName { get; }
    public string NameToken { get; }
    public string JobId { get; }
}
