using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// Identifies a colony structure and gives it a stable, world-saved id. A colony's
/// buildings find each other through that id, never through the character that placed
/// them, so a colony outlives any one player.
/// </summary>
public class ColonyBuilding : MonoBehaviour
{
    /// <summary>
    /// Version of the save-data layout. Bump this whenever the ZDO keys change, so code
    /// that reads old saves knows which shape it is looking at.
    /// </summary>
    public const int DataVersion = 2;

    private const string IdKey = "vc_building_id";
    private const string ColonyKey = "vc_colony_id";
    private const string HallLostKey = "vc_hall_lost_at";
    private const string TookOverKey = "vc_took_over";
    private const string ColonyOwnerKey = "vc_colony_owner";
    private const string ColonyPosKey = "vc_colony_pos";
    private const string ColonyLevelKey = "vc_colony_level";
    private const string TypeKey = "vc_building_type";
    /// <summary>Hut upgrade level. Public so the interaction menu can offer the upgrade.</summary>
    public const string LevelKey = "vc_level";
    private const string VersionKey = "vc_data_version";

    private static readonly List<ColonyBuilding> s_all = new List<ColonyBuilding>();
    /// <summary>The player a test places a building for, set only for the span of its Instantiate.</summary>
    internal static long PlacingFor;

    /// <summary>Which kind of structure this is, by id.</summary>
    public string TypeId = "";

    private ZNetView _nview;
    private StorehouseModule _storehouse;

    /// <summary>Every colony structure currently loaded.</summary>
    public static IReadOnlyList<ColonyBuilding> All => s_all;

    /// <summary>The <c>ZNetView</c>, exposed so generic interactions can pin this colony building.</summary>
    public ZNetView View => _nview;

    /// <summary>True once the structure is instantiated and its save data is attached.</summary>
    public bool IsValid => _nview != null && _nview.IsValid();

    /// <summary>True when this client owns the structure and may write its save data.</summary>
    public bool IsOwner => IsValid && _nview.IsOwner();

    private ZDO Zdo => IsValid ? _nview.GetZDO() : null;

    /// <summary>Stable id of this structure.</summary>
    public string Id => Zdo?.GetString(IdKey, "") ?? "";

    /// <summary>Id of the colony this structure belongs to.</summary>
    public string ColonyId => Zdo?.GetString(ColonyKey, "") ?? "";

    /// <summary>Position of this colony's hall, stamped onto every structure. Zero until a hall saves it.</summary>
    public UnityEngine.Vector3 ColonyPos => Zdo?.GetVec3(ColonyPosKey, UnityEngine.Vector3.zero) ?? UnityEngine.Vector3.zero;

    /// <summary>True once this hut knows where its colony is.</summary>
    public bool HasColonyPos => ColonyPos != UnityEngine.Vector3.zero;

    /// <summary>The colony's level, kept on every structure so any member can look it up.</summary>
    public int ColonyLevel => Zdo == null ? 1 : System.Math.Max(1, Zdo.GetInt(ColonyLevelKey, 1));

    /// <summary>Sets the colony's level on this structure, owner-only.</summary>
    public void SetColonyLevel(int level)
    {
        // Skipped when unchanged, so a repeated call does not write the same value to the save
        // data again.
        if (!IsOwner || ColonyLevel == level)
        {
            return;
        }

        // The stored value is clamped, but the check above compares the raw argument, so an
        // out-of-range level is rewritten on every call.
        Zdo.Set(ColonyLevelKey, TownHallLevels.Clamp(level));
    }

    /// <summary>This structure's own upgrade level.</summary>
    public int Level => Zdo?.GetInt(LevelKey, 1) ?? 1;

    /// <summary>Which kind of structure this is.</summary>
    public BuildingType Type => BuildingTypes.Get(TypeId);

    /// <summary>True for the Town Hall.</summary>
    public bool IsTownHall => TypeId == "townhall";

    /// <summary>True for a storehouse.</summary>
    public bool IsStorehouse => TypeId == "storehouse";

    /// <summary>True for a mead hall.</summary>
    public bool IsMeadHall => TypeId == BuildingTypes.MeadHallId;

    /// <summary>True for a miner's hut.</summary>
    public bool IsMinerHut => TypeId == BuildingTypes.MinerHutId;

    /// <summary>True for a smelter's hut.</summary>
    public bool IsSmelterHut => TypeId == BuildingTypes.SmelterHutId;

    /// <summary>The level the hut works as: its built level, or less while a house's rooms fall short of it
    /// (ConstructionModule.LookAtHouse keeps that in "vc_house_works", 0 while the built level holds).</summary>
    public int WorkLevel
    {
        get
        {
            int works = Zdo?.GetInt("vc_house_works", 0) ?? 0;
            return works > 0 ? System.Math.Min(works, Level) : Level;
        }
    }

    /// <summary>This structure's storage module, or null for one that holds nothing itself.</summary>
    public StorageModule Storage { get; private set; }

    /// <summary>Every open chest that holds part of this colony's stores — the hall's own chest and its storehouse's.</summary>
    public IReadOnlyList<StorageModule> Stores
    {
        // Builds a new list on each read, with the structure's own chest first; storehouse chests
        // appear only while the storehouse is open.
        get
        {
            var result = new List<StorageModule>();
            if (Storage != null)
            {
                result.Add(Storage);
            }
            if (_storehouse != null && _storehouse.Open)
            {
                foreach (var chest in _storehouse.Chests)
                {
                    // A storehouse chest that is this structure's own storage is skipped so it is
                    // not counted twice.
                    if (chest != null && chest != Storage)
                    {
                        result.Add(chest);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>A storehouse's expansion module, or null for a structure without one.</summary>
    public StorehouseModule Storehouse => _storehouse;

    /// <summary>A stock pen's shelves, or null for a structure that holds no livestock.</summary>
    public StockModule Stock { get; private set; }

    /// <summary>True when this structure was given its id on this load — in effect, when it
    /// was newly built rather than restored from the world save.</summary>
    public bool PlacedThisSession { get; private set; }

    /// <summary>Returns the structure holding this id, or null.</summary>
    public static ColonyBuilding FindById(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Linear scan over every loaded structure; an id on an unloaded structure is not found.
        return All.FirstOrDefault(b => b != null && b.Id == id);
    }

    /// <summary>Returns the Town Hall belonging to a colony, or null.</summary>
    public static ColonyBuilding FindTownHall(string colonyId)
    {
        if (string.IsNullOrEmpty(colonyId))
        {
            return null;
        }

        return All.FirstOrDefault(b => b != null && b.IsTownHall && b.ColonyId == colonyId);
    }

    /// <summary>Returns the storehouse expanding this colony, or null.</summary>
    public static ColonyBuilding FindStorehouse(string colonyId)
    {
        if (string.IsNullOrEmpty(colonyId))
        {
            return null;
        }

        // Unlike the hall lookup, this also requires the structure to be valid.
        return All.FirstOrDefault(b => b != null && b.IsValid && b.IsStorehouse && b.ColonyId == colonyId);
    }

    /// <summary>Every live Town Hall.</summary>
    public static IEnumerable<ColonyBuilding> TownHalls() =>
        All.Where(b => b != null && b.IsTownHall && b.IsValid);

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        Storage = GetComponent<StorageModule>();
        Stock = GetComponent<StockModule>();
        _storehouse = GetComponent<StorehouseModule>();
        if (!IsValid)
        {
            return;
        }

        // Save data is written by the owning client only.
        bool placed = false;
        // Only the owning client assigns ids, so two clients never stamp different ids on one
        // structure; a non-owner has PlacedThisSession false even for a new piece.
        if (_nview.IsOwner())
        {
            placed = EnsureSavedData();
        }

        PlacedThisSession = placed;
        // Registered only when valid, so All never holds a structure without save data.
        s_all.Add(this);

        // Only a newly placed structure announces itself.
        if (placed)
        {
            // Raised after registration, so handlers already find this structure through All and
            // FindById.
            ColonyEvents.RaiseBuildingPlaced(this);
        }
    }

    private void Start()
    {
        var nearWearable = GetComponent<WearNTear>();
        if (nearWearable != null)
        {
            // The handler captures this instance, so a handler looking the structure up still sees
            // the loaded component.
            nearWearable.m_onDestroyed += () => ColonyEvents.RaiseBuildingDestroyed(this);
        }
    }

    private void OnDestroy()
    {
        // Called for every destroyed instance, including ones never added in Awake; removing an
        // absent item does nothing.
        s_all.Remove(this);
    }

    /// <summary>True when this hall took over a colony that had lost its own hall.</summary>
    public bool TookOver => Zdo != null && Zdo.GetBool(TookOverKey, false);

    /// <summary>When this colony lost its hall, in world time seconds, or -1 while it has one.</summary>
    public double HallLostAt => Zdo == null ? -1 : Zdo.GetFloat(HallLostKey, -1f);

    /// <summary>Sets when this colony lost its hall. Owner-only; a no-op if the value is unchanged.</summary>
    public void SetHallLostAt(double at)
    {
        // The time is stored as a float, so changes under half a second are ignored rather than
        // written back as noise.
        if (!IsOwner || System.Math.Abs(HallLostAt - at) < 0.5)
        {
            return;
        }
        // Float precision drops as world time grows; a time near 10,000,000 seconds is kept only
        // to about the nearest second.
        Zdo.Set(HallLostKey, (float)at);
    }

    /// <summary>Whole in-game days of grace left to this colony since its hall was lost,
    /// or 0 when it has not lost its hall.</summary>
    public int GraceDaysLeft =>
        ColonyGrace.IsLost(HallLostAt) && ZNet.instance != null
            ? ColonyGrace.DaysLeft(HallLostAt, ZNet.instance.GetTimeSeconds(),
                ColonyConfig.TownHallGraceDays.Value, GraceDaySeconds)
            : 0;

    /// <summary>Seconds in one in-game day, or 1800 when the day length is unknown.</summary>
    public static double GraceDaySeconds =>
        EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
            ? EnvMan.instance.m_dayLengthSec
            : 1800d;

    /// <summary>Who owns this structure's colony, by player id. Stamped on every structure so
    /// authority needs neither the owner nearby nor a roster to be loaded.</summary>
    public long ColonyOwner => Zdo == null ? 0 : Zdo.GetLong(ColonyOwnerKey, 0);

    /// <summary>Records who owns the colony. Owner-only; a no-op if unchanged.</summary>
    public void SetColonyOwner(long owner)
    {
        if (!IsOwner || ColonyOwner == owner)
        {
            return;
        }
        Zdo.Set(ColonyOwnerKey, owner);
    }

    /// <summary>The owner of a colony, read from its hall or any of its structures, or 0
    /// when none exists.</summary>
    public static long OwnerOfColony(string colonyId)
    {
        // An empty id means no colony, so there is no owner to report.
        if (string.IsNullOrEmpty(colonyId))
        {
            return 0;
        }
        var hall = FindTownHall(colonyId);
        // The hall's piece creator is authoritative; otherwise any structure's stamped owner.
        var piece = hall != null ? hall.GetComponent<Piece>() : null;
        if (piece != null)
        {
            // A standing hall always wins, even over a different owner stamped on its structures.
            return piece.GetCreator();
        }
        // Without a hall, the first loaded structure with a nonzero stamp decides; the result
        // depends on load order if the stamps disagree.
        foreach (var b in All)
        {
            if (b != null && b.ColonyId == colonyId && b.ColonyOwner != 0)
            {
                return b.ColonyOwner;
            }
        }
        return 0;
    }

    /// <summary>Stamps this structure's colony id and its hall's position. Owner-only.</summary>
    public void SetColony(string colonyId, UnityEngine.Vector3 hallPos)
    {
        if (!IsOwner)
        {
            return;
        }
        // A structure that changes colony drops the colony level it carried from the old one.
        if ((colonyId ?? "") != ColonyId)
        {
            Zdo.Set(ColonyLevelKey, 1);
        }
        Zdo.Set(ColonyKey, colonyId ?? "");
        // Leaving a colony also clears the hall position, so HasColonyPos turns false.
        Zdo.Set(ColonyPosKey, string.IsNullOrEmpty(colonyId) ? UnityEngine.Vector3.zero : hallPos);
    }

    /// <summary>Sets this structure's upgrade level (clamped). Owner-only.</summary>
    public void SetLevel(int level)
    {
        if (!IsOwner)
        {
            return;
        }
        Zdo.Set(LevelKey, HutLevels.Clamp(level));
    }

    /// <summary>The colony this hut is orphaned and still close to, or null.
    /// The base's rules decide; this only supplies what it cannot see.</summary>
    private string OrphanColonyHere()
    {
        // Without a network there is no world time to measure grace from, so no takeover happens.
        if (ZNet.instance == null)
        {
            return null;
        }
        var now = ZNet.instance.GetTimeSeconds();
        // Only a colony of the player raising this hall is taken over: the one a test places it
        // for, else the local player, who places it.
        long builder = PlacingFor != 0 ? PlacingFor : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        var candidates = new List<OrphanHut>();
        foreach (var hut in All)
        {
            // Only colonies with no loaded hall count; a hall elsewhere that is merely unloaded is
            // not seen here.
            if (hut == null || hut == this || hut.IsTownHall || string.IsNullOrEmpty(hut.ColonyId)
                || FindTownHall(hut.ColonyId) != null || (builder != 0 && hut.ColonyOwner != 0 && hut.ColonyOwner != builder))
            {
                continue;
            }
            // A colony counts as orphaned either because its loss is recorded or because its
            // hall's area is loaded yet no hall is found there; in the second case the loss time
            // is taken as now.
            if (ColonyGrace.IsLost(hut.HallLostAt) || (hut.HasColonyPos && ZNetScene.instance.IsAreaReady(hut.ColonyPos)))
            {
                candidates.Add(new OrphanHut(hut.ColonyId,
                    new GroundPoint(hut.transform.position.x, hut.transform.position.z),
                    ColonyGrace.IsLost(hut.HallLostAt) ? hut.HallLostAt : now));
            }
        }
        foreach (var citizen in Citizen.All)
        {
            if (citizen == null || !citizen.Record.HasColony || (builder != 0 && citizen.Record.Owner != 0 && citizen.Record.Owner != builder))
            {
                continue;
            }
            if (FindTownHall(citizen.Record.ColonyId) != null)
            {
                continue;
            }
            var pos = citizen.Record.ColonyPos;
            bool lost = ColonyGrace.IsLost(citizen.Record.HallLostAt);
            // Expects the position as exactly three numbers; any other shape is ignored unless the
            // loss is already recorded.
            if (lost || (pos != null && pos.Length == 3
                && ZNetScene.instance.IsAreaReady(new UnityEngine.Vector3(pos[0], pos[1], pos[2]))))
            {
                candidates.Add(new OrphanHut(citizen.Record.ColonyId,
                    new GroundPoint(citizen.transform.position.x, citizen.transform.position.z),
                    lost ? citizen.Record.HallLostAt : now));
            }
        }
        // The reach searched is that of the strongest orphaned colony.
        var orphanColonies = new HashSet<string>(candidates.Select(h => h.ColonyId));
        // With no orphan structures loaded, the search falls back to a level 1 radius.
        int strongest = All
            .Where(b => b != null && b != this && !b.IsTownHall
                && orphanColonies.Contains(b.ColonyId))
            .Select(b => b.ColonyLevel)
            .DefaultIfEmpty(1).Max();
        return TownHallTakeover.Choose(candidates,
            new GroundPoint(transform.position.x, transform.position.z),
            HallRules.PerksAt(strongest).Radius, now,
            ColonyConfig.TownHallGraceDays.Value, GraceDaySeconds);
    }

    /// <summary>
    /// Gives this structure its stable id and its colony membership. A structure that
    /// survived a restart keeps the same id and colony it was built with.
    /// </summary>
    private bool EnsureSavedData()
    {
        ZDO zdo = Zdo;
        // The id is the only marker of a new structure: an empty id means it has never been saved.
        bool isNew = string.IsNullOrEmpty(zdo.GetString(IdKey, ""));

        if (isNew)
        {
            // A GUID in N format, 32 hex digits with no dashes, stays the same across restarts
            // because it lives in the ZDO.
            zdo.Set(IdKey, System.Guid.NewGuid().ToString("N"));
        }

        if (zdo.GetString(TypeKey, "") != TypeId)
        {
            zdo.Set(TypeKey, TypeId);
        }

        // Every structure starts at level 1.
        if (zdo.GetInt(LevelKey, 0) < 1)
        {
            zdo.Set(LevelKey, 1);
        }

        if (IsTownHall)
        {
            if (string.IsNullOrEmpty(zdo.GetString(ColonyKey, "")))
            {
                // A colony whose hall was lost is tracked by its huts; a new hall that lands
                // in reach of one adopts that colony rather than orphaning what is left.
                string orphan = isNew ? OrphanColonyHere() : null;
                zdo.Set(ColonyKey, orphan ?? System.Guid.NewGuid().ToString("N"));
                if (orphan != null)
                {
                    // This is a takeover: record it and carry over the colony's level.
                    zdo.Set(TookOverKey, true);
                    // Takes the highest colony level among the adopted colony's loaded structures,
                    // so a level stored on a single hut is enough to carry it over.
                    var orphanLevel = All
                        .Where(b => b != null && b != this && b.ColonyId == orphan)
                        .Select(b => b.ColonyLevel).DefaultIfEmpty(1).Max();
                    if (orphanLevel > 1)
                    {
                        zdo.Set(LevelKey, TownHallLevels.Clamp(orphanLevel));
                    }
                    Log.Info($"The new Town Hall at ({transform.position.x:0}, {transform.position.z:0}) takes over colony {orphan}, which had lost its own.");
                }
            }

            // Keep this current so huts can locate their colony without the hall being loaded.
            if (zdo.GetVec3(ColonyPosKey, UnityEngine.Vector3.zero) != transform.position)
            {
                zdo.Set(ColonyPosKey, transform.position);
            }
        }

        // The version is only raised, never lowered, so a newer save read here keeps its own
        // number.
        if (zdo.GetInt(VersionKey, 0) < DataVersion)
        {
            zdo.Set(VersionKey, DataVersion);
        }

        // Reports whether the id was created now, which Awake uses as the placement signal.
        return isNew;
    }
}
