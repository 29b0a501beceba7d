using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.Buildings;

/// <summary>
/// The heart of a colony: the Town Hall.
/// Once its area is loaded the colony is founded: the first settlers appear and loose
/// settlers nearby are adopted. The hall keeps the roster of residents, their keepsakes,
/// the colony's saga and deeds and its fallen, welcomes newcomers, raises its own level
/// and sounds the colony's alarm.
/// </summary>
public class TownHallModule : MonoBehaviour
{
    private const string FoundedKey = "vc_founded";
    /// <summary>When the camp was founded, in game seconds (the host's watch sends settlers lost since to it).</summary>
    private const string FoundedAtKey = "vc_founded_at";
    private const string RosterKey = "vc_roster";
    private const float TickSeconds = 3f;
    private const float RosterRewriteSeconds = 15f;
    /// <summary>Days the roster keeps someone who is missing, in case they come back.</summary>
    private const int MissingDaysBeforeRemoval = 3;
    private const float NewcomerCheckSeconds = 10f;
    private const string KeepsakesKey = "vc_keepsakes";
    private const string RpcBringBack = "vc_BringBack";
    private const string RpcBringBackResult = "vc_BringBackResult";
    private const string RpcAlarm = "vc_Alarm";
    private const string RpcRaise = "vc_RaiseHall";
    private const string RpcRaiseResult = "vc_RaiseHallResult";
    private const string RpcCreativeHall = "vc_CreativeHall";
    private const string RpcRaiseAll = "vc_RaiseAll";
    private const string RpcRaiseAllResult = "vc_RaiseAllResult";
    private const string RaiseAllKey = "vc_raise_all";
    private const string RaiseWaitKey = "vc_raise_wait";

    private ColonyBuilding _building;
    private ZNetView _nview;
    private float _timer;
    private float _lastRosterWrite;
    private int _ticksSinceLoad;
    private bool _rosterDirty;
    private float _newcomerTimer = NewcomerCheckSeconds;
    private ColonyDeeds _deeds;
    private uint _deedsRevision;
    private readonly RevisionCache<Keepsakes> _keepsakes = new();
    private int _appliedLevel = -1;
    private float _appliedRadius = -1f;
    private float _levelCheck;
    private int _noBodyDay = -1;
    internal static int CelebratedForTest;

    /// <summary>The effect spawned at the hall when it is raised a level.</summary>
    internal const string RaiseEffect = "fx_GP_Activation";
    /// <summary>Each colony's most recent alarm state, read at most twice a second no matter how many ask.</summary>
    private sealed class AlarmSeen
    {
        public float At;
        public bool On;
        public Vector3 Point;
    }
    private static readonly Dictionary<string, AlarmSeen> s_alarmSeen = new();
    private const float AlarmLookSeconds = 0.5f;
    private bool _alarmWas;
    private bool _owned;
    private readonly RaidWatch _raidWatch = new();
    private bool _raidWas;
    internal static bool LastEdgeSeen;
    internal static int LastUnseenUsable;
    // the layers that block a player's view of a spot
    private static int s_viewMask;
    /// <summary>Height above the ground an edge spot is tried at: chest, head, shoulder.</summary>
    private static readonly float[] s_seenHeights = { 0.8f, 1.6f, 2.4f };
    // the pieces around the Town Hall, gathered again each time trophies are looked up
    private static readonly List<Piece> s_stands = new();
    /// <summary>A trophy within this many metres of the Town Hall counts as kept.</summary>
    public const float TrophyRange = 10f;

    public bool Founded => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(FoundedKey, false);

    /// <summary>The colony's residents and where they are, read from the hall's zdo.</summary>
    public ColonyRoster Roster {
        get {
            if (_nview == null || !_nview.IsValid()) return new ColonyRoster();
            return ColonyRoster.Decode(_nview.GetZDO().GetString(RosterKey, ""));
        }
    }

    /// <summary>The residents' keepsakes (cached until the zdo changes).</summary>
    public Keepsakes Keepsakes {
        get {
            if (_nview == null || !_nview.IsValid()) return new Keepsakes();
            // The cache is keyed on the zdo's DataRevision. Any write to the zdo, even to another
            // key, makes the next read decode the keepsakes again.
            return _keepsakes.Get(_nview.GetZDO().DataRevision,
                () => Keepsakes.Decode(_nview.GetZDO().GetString(KeepsakesKey, "")));
        }
    }

    public void RequestBringBack(string citizenId)
    {
        _nview.InvokeRPC(RpcBringBack, citizenId ?? "");
    }

    // --- sending a settler away ---

    private const string RpcSendAway = "vc_SendAway";
    private const string RpcSentAway = "vc_SentAway";

    /// <summary>Asks the hall's owner to send a settler of this colony away; the answer comes as a bring-back result.</summary>
    public void RequestSendAway(string citizenId)
    {
        _nview.InvokeRPC(RpcSendAway, citizenId ?? "");
    }

    // The hall's owner checks the asker and the roster, then the host lets the settler go (LeftBehindWatch).
    private void RPC_SendAway(long sender, string citizenId)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
        var entry = Roster.Get(citizenId);
        var name = entry?.Name ?? "?";
        var why = SendAwayRules.Check(ColonyPermissions.SenderMayManage(_building, sender), entry);
        // what they carry goes into the camp's chest, so there must be room for all of it
        var load = CarryLoad.Deserialize(LeftBehindWatch.RecordOf(LeftBehindWatch.SettlerZdo(citizenId))?.Carry ?? "");
        if (why == SendAwayRefusal.None && load.Total > 0 && (_building.Storage == null || !_building.Storage.FitsAll(load))) why = SendAwayRefusal.NoRoom;
        if (why != SendAwayRefusal.None) { _nview.InvokeRPC(sender, RpcBringBackResult, SendAwayRules.Token(why), name); return; }
        var pkg = new ZPackage();
        pkg.Write(_nview.GetZDO().m_uid);
        pkg.Write(_building.ColonyId);
        pkg.Write(citizenId);
        pkg.Write(sender);
        ZRoutedRpc.instance.InvokeRoutedRPC(LeftBehindWatch.RpcSendAwayHost, pkg);
    }

    // From the host once the settler is gone: what they carried and their own tools go into the hall's
    // chest, what doesn't fit into a cairn beside it; the asker hears how it went.
    private void RPC_SentAway(long sender, ZPackage pkg)
    {
        if (!LeftBehindWatch.FromHost(sender) || _nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
        string citizenId = pkg.ReadString(), name = pkg.ReadString(), load = pkg.ReadString();
        long asker = pkg.ReadLong();
        pkg.ReadString(); // the colony, checked by the host
        var tools = GearKit.Decode(pkg.ReadString());
        var carried = CarryLoad.Deserialize(load ?? "");
        int total = carried.Total + tools.Count;
        var rest = new List<GearItem>();
        if (_building.Storage != null && carried.Total > 0) _building.Storage.TryDeposit(carried);
        foreach (var tool in tools)
        {
            var item = GearItems.ToItemData(tool, false);
            if (item == null || _building.Storage == null || !_building.Storage.PutGear(item, out _)) rest.Add(tool);
        }
        int beside = carried.Total + rest.Count;
        if (beside > 0) SettlerCairn.RaiseSentAway(transform.position + transform.forward * 5f, name, carried, rest);
        var roster = Roster;
        roster.Remove(citizenId);
        _nview.GetZDO().Set(RosterKey, roster.Encode());
        Record("sentaway", name);
        Log.Event($"Colony {_building.ColonyId}: {name} was sent away ({total - beside} things into the chest, {beside} beside it)");
        if (asker != 0) _nview.InvokeRPC(asker, RpcBringBackResult, SendAwayRules.DoneToken(total, beside), name);
    }

    // The colony's saga: what happened, written by the hall's owner
    private VikingColonies.Core.SagaLog _saga;
    private uint _sagaRevision;
    private const string SagaKey = "vc_saga";
    private const string RpcSaga = "vc_Saga";
    private const string RpcDeed = "vc_Deed";
    // a written line is short: a kind and at most this many short words
    private const int MaxSagaWords = 6;
    private const int MaxSagaWordLength = 64;
    public VikingColonies.Core.SagaLog Saga
    {
        get
        {
            if (_nview == null || !_nview.IsValid()) return new VikingColonies.Core.SagaLog();
            var zdo = _nview.GetZDO();
            // This is the same revision-keyed cache as the keepsakes. A write to any key on the
            // hall's zdo sends the saga through a fresh decode.
            if (_saga == null || zdo.DataRevision != _sagaRevision)
            {
                _saga = VikingColonies.Core.SagaLog.Decode(zdo.GetString(SagaKey, ""));
                _sagaRevision = zdo.DataRevision;
            }
            return _saga;
        }
    }

    public void Record(string kind, params string[] args)
    {
        if (_nview == null || !_nview.IsValid() || string.IsNullOrEmpty(kind)) return;
        var pkg = new ZPackage();
        pkg.Write(kind);
        // Words beyond MaxSagaWords are dropped here, before sending. Null words are sent as empty
        // strings, because the package can't carry null.
        var words = (args ?? new string[0]).Take(MaxSagaWords).ToArray();
        pkg.Write(words.Length);
        foreach (var w in words) pkg.Write(w ?? "");
        _nview.InvokeRPC(RpcSaga, pkg);
    }

    /// <summary>
    /// A sender's word count is clamped to 0..MaxSagaWords and each word is cut to
    /// MaxSagaWordLength. This holds even if the sender skipped the limits in Record, so a saga
    /// line stays short. For example, a 100-character word is kept as its first 64 characters.
    /// </summary>
    private void RPC_Saga(long sender, ZPackage pkg) // received by the hall's owner, who keeps the zdo
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var kind = pkg.ReadString();
        if (!VikingColonies.Core.SagaLog.IsKnownKind(kind)) return; // only a known kind enters the saga
        // A negative count reads as no words. A count over 6 reads only the first 6 words, and
        // anything left in the package is ignored.
        var n = UnityEngine.Mathf.Clamp(pkg.ReadInt(), 0, MaxSagaWords);
        var words = new string[n];
        for (var i = 0; i < n; i++)
        {
            var w = pkg.ReadString() ?? "";
            words[i] = w.Length > MaxSagaWordLength ? w.Substring(0, MaxSagaWordLength) : w;
        }
        var day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        var log = Saga;
        log.Add(new VikingColonies.Core.SagaEntry(day, kind, words));
        _nview.GetZDO().Set(SagaKey, log.Encode());
        Log.Event($"Colony {_building?.ColonyId}: saga, day {day}: {kind} {string.Join(", ", words)}");
    }

    // The colony's deeds, counted the same way
    public VikingColonies.Core.ColonyDeeds Deeds
    {
        get
        {
            if (_nview == null || !_nview.IsValid()) return new VikingColonies.Core.ColonyDeeds();
            var zdo = _nview.GetZDO();
            if (_deeds == null || zdo.DataRevision != _deedsRevision)
            {
                _deeds = VikingColonies.Core.ColonyDeeds.Decode(zdo.GetString("vc_colony_deeds", ""));
                _deedsRevision = zdo.DataRevision;
            }
            return _deeds;
        }
    }

    public void CountDeed(string kind, int amount)
    {
        if (_nview == null || !_nview.IsValid() || !VikingColonies.Core.DeedKinds.IsKnown(kind) || amount < 1) return;
        _nview.InvokeRPC(RpcDeed, kind, amount);
    }

    /// <summary>
    /// Deeds are counted only on the owner. The kind and amount were checked by CountDeed on the
    /// caller's side. Nothing is written when Add refuses.
    /// </summary>
    private void RPC_Deed(long sender, string kind, int amount) // on the hall's owner, who keeps the zdo
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        var deeds = Deeds;
        // When Add reports no change, the zdo is left alone, so its revision doesn't move for
        // nothing.
        if (!deeds.Add(kind, amount, day)) return;
        _nview.GetZDO().Set("vc_colony_deeds", deeds.Encode());
    }

    private const string RpcComing = "vc_Coming";

    /// <summary>
    /// The host's word (CampMail.Coming) that a settler is on the way to this camp, or no longer is: kept in the roster
    /// by the hall's owner, as the host writes it where nobody runs the camp.
    /// </summary>
    private void RPC_Coming(long sender, ZPackage pkg)
    {
        if (!LeftBehindWatch.FromHost(sender) || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var citizenId = pkg.ReadString();
        var name = pkg.ReadString();
        var from = pkg.ReadVector3();
        var arrives = pkg.ReadDouble();
        var roster = ColonyRoster.Decode(_nview.GetZDO().GetString(RosterKey, ""));
        if (LeftBehind.OnTheWay(arrives)) roster.OnTheWay(citizenId, name, Citizen.ToFloats(from), EnvMan.instance != null ? EnvMan.instance.GetDay(LeftBehindWatch.Now) : 0, arrives);
        else roster.Remove(citizenId);
        _nview.GetZDO().Set(RosterKey, roster.Encode());
    }

    private void Awake()
    {
        _building = GetComponent<ColonyBuilding>();
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.IsValid())
        {
            _nview.Register<ZPackage>(RpcSaga, RPC_Saga);
            _nview.Register<string, int>(RpcDeed, RPC_Deed);
            _nview.Register<string>(RpcBringBack, RPC_BringBack);
            _nview.Register<string, string>(RpcBringBackResult, RPC_BringBackResult);
            _nview.Register<bool, Vector3>(RpcAlarm, RPC_Alarm);
            _nview.Register<int>(RpcRaise, RPC_Raise);
            _nview.Register<string, string>(RpcRaiseResult, RPC_RaiseResult);
            _nview.Register<int, int>(RpcCreativeHall, RPC_CreativeHall);
            _nview.Register<bool>(RpcRaiseAll, RPC_RaiseAll);
            _nview.Register<string, string>(RpcRaiseAllResult, RPC_RaiseResult);
            _nview.Register<string>(RpcFallen, RPC_Fallen);
            _nview.Register<string>(RpcSendAway, RPC_SendAway);
            _nview.Register<ZPackage>(RpcSentAway, RPC_SentAway);
            _nview.Register<string>(RpcHomeWithTrophy, RPC_HomeWithTrophy);
            _nview.Register<string>(RpcVictoryHeard, RPC_VictoryHeard);
            _nview.Register<ZPackage>(RpcComing, RPC_Coming);

            var wear = GetComponent<WearNTear>();
            // When the hall is destroyed, the fallen who were still due to return are logged as
            // lost.
            if (wear != null) wear.m_onDestroyed += OnCampDestroyed;
        }
        // Called after registering the RPCs, so the crafting station has the saved level's range
        // from the first frame.
        ApplyLevel();
    }

    /// <summary>Applies the hall's level to its crafting station's build and discover range,
    /// and celebrates a level that was just raised.</summary>
    private void ApplyLevel()
    {
        var craft = GetComponent<CraftingStation>();
        if (craft == null || _nview == null || !_nview.IsValid()) return;
        var zdo = _nview.GetZDO();
        var level = VikingColonies.Core.TownHallLevels.Clamp(zdo.GetInt("vc_level", 1));
        var radius = HallRules.PerksAt(level).Radius;
        // Nothing is reapplied while neither the level nor its radius changed. ApplyLevel runs
        // every two seconds, so an unchanged hall costs almost nothing.
        if (level == _appliedLevel && Mathf.Approximately(radius, _appliedRadius)) return;
        // A celebration happens only when the level goes up within the window
        // TownHallLevels.JustRaised allows after vc_hall_raised_at. _appliedLevel starts at -1, so
        // a hall that has only just loaded isn't celebrated for a level raised long ago.
        if (VikingColonies.Core.TownHallLevels.JustRaised(_appliedLevel, level, zdo.GetFloat("vc_hall_raised_at", 0f), Now))
            Celebrate(level);
        _appliedLevel = level;
        _appliedRadius = radius;
        // The build range comes from the level's radius through ColonyRules, and the discover
        // range is the radius itself.
        craft.m_rangeBuild = ColonyRules.HutBuildRange(radius);
        craft.m_discoverRange = radius;
    }

    private void OnEnable()
    {
        ColonyEvents.CitizenSpawned += MarkDirty;
        ColonyEvents.CitizenHired += MarkDirty;
        ColonyEvents.CitizenFired += MarkDirty;
        ColonyEvents.CitizenDied += OnCitizenDied;
    }

    private void OnDisable()
    {
        ColonyEvents.CitizenSpawned -= MarkDirty;
        ColonyEvents.CitizenHired -= MarkDirty;
        ColonyEvents.CitizenFired -= MarkDirty;
        ColonyEvents.CitizenDied -= OnCitizenDied;
    }

    /// <summary>
    /// Which of the boss trophies the colony shows, and where each is: on a stand within
    /// range of the hall, in the hall's chest, or only known by a beaten boss's global key.
    /// Looked up on demand.
    /// </summary>
    public Dictionary<string, TrophyPlace> TrophyPlaces()
    {
        var places = VikingColonies.Core.TownHallLevels.Trophies.ToDictionary(t => t, _ => TrophyPlace.None);

        s_stands.Clear();
        Piece.GetAllPiecesInRadius(transform.position, TrophyRange + 8f, s_stands);
        foreach (var p in s_stands)
        {
            // The search is 8 m wider than TrophyRange. It is then cut back by flat XZ distance,
            // so a stand on a floor above or below still counts.
            if (p == null || Utils.DistanceXZ(p.transform.position, transform.position) > TrophyRange) continue;
            var stand = p != null ? p.GetComponentInChildren<ItemStand>() : null;
            var item = stand != null ? stand.GetAttachedItem() : 0;
            if (item == 0) continue;
            foreach (var trophy in VikingColonies.Core.TownHallLevels.Trophies)
                if (trophy.GetStableHashCode() == item) places[trophy] = TrophyPlace.Stand;
        }

        var storage = _building != null ? _building.Storage : null;
        if (storage != null)
        {
            foreach (var trophy in VikingColonies.Core.TownHallLevels.Trophies)
                if (places[trophy] == TrophyPlace.None && storage.HasItem(trophy)) places[trophy] = TrophyPlace.Chest;
        }

        // Counting a beaten boss in place of a shown trophy is a config choice. When it is off,
        // only stands and the chest count.
        if (ColonyConfig.HallBeatenBossesCount.Value && ZoneSystem.instance != null)
        {
            foreach (var trophy in VikingColonies.Core.TownHallLevels.Trophies)
                if (places[trophy] == TrophyPlace.None
                    && ZoneSystem.instance.GetGlobalKey(VikingColonies.Core.TownHallLevels.BossKey(trophy)))
                    places[trophy] = TrophyPlace.Beaten;
        }
        return places;
    }

    /// <summary>Where one trophy is shown; none when unknown.</summary>
    public TrophyPlace WhereShown(string trophy) => Where(TrophyPlaces(), trophy);

    /// <summary>Pure lookup over an already-taken snapshot of TrophyPlaces (for callers asking per-row).</summary>
    public static TrophyPlace Where(Dictionary<string, TrophyPlace> places, string trophy)
        => !string.IsNullOrEmpty(trophy) && places.TryGetValue(trophy, out var where) ? where : TrophyPlace.None;

    /// <summary>The next trophy the hall level calls for but the colony doesn't show; pure, from a TrophyPlaces snapshot.</summary>
    public static string MissingTrophy(Dictionary<string, TrophyPlace> places, int level)
        => VikingColonies.Core.TownHallLevels.MissingTrophy(level, t => Where(places, t) != TrophyPlace.None);

    /// <summary>The hall's chest contents; empty when the hall has no storage.</summary>
    public Dictionary<string, int> ChestContents()
        => _building != null && _building.Storage != null
            ? _building.Storage.Contents()
            : new Dictionary<string, int>();

    /// <summary>Whether the next level can be raised right now.</summary>
    public RaiseLock RaiseCheck() => RaiseCheck(TrophyPlaces());

    /// <summary>
    /// Whether the next level can be raised right now, from the chest's contents and the trophies shown.
    /// seenLevel is the level the asker saw (-1 from a caller that doesn't show one).
    /// </summary>
    public RaiseLock RaiseCheck(Dictionary<string, TrophyPlace> places, int seenLevel = -1)
    {
        var level = _building != null ? _building.Level : 1;
        var next = level + 1;
        var contents = ChestContents();
        // The asker's seenLevel reaches CanRaise, so a click made while looking at an older level
        // can be refused as already raised. -1 means the asker's level isn't checked.
        return TownHallLevels.CanRaise(ColonyConfig.HallLevels.Value, level, MissingTrophy(places, next) == null,
            HallRules.Cost(next),
            item => contents.TryGetValue(item, out var n) ? n : 0,
            // an ingredient unknown to the ObjectDB can't be spent
            item => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) != null,
            TownHallLevels.UnreadableParts(ColonyConfig.HallLevelCost(next)).Count, seenLevel);
    }

    internal string SetLevelForTest(int level)
    {
        if (_nview == null || !_nview.IsValid() || _building == null) return "no Town Hall here.";
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        var was = _building.Level;
        level = TownHallLevels.Clamp(level);
        _building.SetLevel(level);
        ApplyLevel();
        GetComponent<ConstructionModule>()?.CampSoon();
        Log.Info($"vc_build halllevel: the Town Hall of colony {_building.ColonyId} goes from level {was} to {level}");
        return $"the Town Hall is now level {level} (from {was}); its camp grows a level at a time while a Builder's Hut allows it, and never goes down.";
    }

    /// <summary>Asks for the next level, as if the asker saw seenLevel.</summary>
    internal void RaiseForTest(int seenLevel) { if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcRaise, seenLevel); }

    /// <summary>Asks the Town Hall for the next level, saying the level the asker saw.</summary>
    public void RequestRaise()
    {
        if (_nview != null && _nview.IsValid() && _building != null) _nview.InvokeRPC(RpcRaise, _building.Level);
    }

    private void RPC_Raise(long sender, int seenLevel)       // the hall's owner, the one copy that counts and writes
    {
        if (_nview == null || !_nview.IsValid() || _building == null) return;
        // Only the owner may raise. A non-owner answers busy, because it can't write the zdo.
        if (!_nview.IsOwner()) { Answer(sender, "$vc_hall_raise_busy", ""); return; }
        if (!ColonyPermissions.SenderMayManage(_building, sender)) { Answer(sender, "$vc_hall_raise_not_yours", ""); return; }
        var storage = _building.Storage;
        // Claiming the hall's storage first keeps the materials from being spent by another taker
        // while they are checked and taken.
        if (storage == null || storage.Claim() != StorageModule.Access.Ready) { Answer(sender, "$vc_hall_raise_busy", ""); return; }
        var level = _building.Level;
        var next = level + 1;
        var places = TrophyPlaces();
        // The check runs again here on the owner, with the sender's seenLevel. Two players
        // clicking at once therefore can't raise the hall two levels.
        var why = RaiseCheck(places, seenLevel);
        if (why != RaiseLock.None)
        {
            Answer(sender, RefusalToken(why), why == RaiseLock.Already ? level.ToString()
                : why == RaiseLock.NoTrophy ? TownHallLevels.BossToken(MissingTrophy(places, next)) : next.ToString());
            return;
        }
        // TakeAll is the last check. When it fails, nothing about the level changes.
        if (!storage.TakeAll(HallRules.Cost(next))) { Answer(sender, "$vc_hall_raise_materials", next.ToString()); return; }
        _building.SetLevel(next);
        // The raise time is stored so every copy's ApplyLevel can tell a fresh raise from an old
        // one and celebrate only the fresh one.
        _nview.GetZDO().Set("vc_hall_raised_at", (float)Now);
        Record("raised", next.ToString(), TownHallLevels.BossesToken(next));
        Log.Event($"Colony {_building.ColonyId}: the Town Hall rose to level {next} ({string.Join(", ", TownHallLevels.TrophiesFor(next))} shown)");
        ApplyLevel();
        GetComponent<ConstructionModule>()?.CampSoon();
        Answer(sender, "$vc_hall_raised_you", next.ToString());
    }

    private float _raiseAllTimer;

    /// <summary>The colony's huts a raise-every-hut run may raise: every loaded site of the colony but the camp.</summary>
    public static List<ConstructionModule> RaiseSitesOf(string colonyId) =>
        ConstructionModule.All.Where(s => s != null && s.IsValid && s.Building != null && !string.IsNullOrEmpty(colonyId)
            && s.Building.ColonyId == colonyId && !s.IsCamp).ToList();

    /// <summary>The running raise-every-hut list, null while none runs.</summary>
    public RaiseList RaiseListNow => _nview != null && _nview.IsValid() ? RaiseList.Decode(_nview.GetZDO().GetString(RaiseAllKey, "")) : null;

    /// <summary>Why the run waits now (a text token), empty while it doesn't.</summary>
    public string RaiseWaitReason => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(RaiseWaitKey, "") : "";

    /// <summary>Starts or stops raising every hut of the colony to the level the hall allows (the owner runs it).</summary>
    public void RequestRaiseAll(bool start)
    {
        if (_nview != null && _nview.IsValid() && _building != null) _nview.InvokeRPC(RpcRaiseAll, start);
    }

    private void RPC_RaiseAll(long sender, bool start)       // the hall's owner, the one copy that writes
    {
        if (_nview == null || !_nview.IsValid() || _building == null || !_nview.IsOwner()) return;
        // The answer goes back to the one who asked, the way a raise's does.
        void Tell(string token, string arg = "")
        {
            if (sender == ZNet.GetUID() || sender == 0) RPC_RaiseResult(sender, token, arg);
            else _nview.InvokeRPC(sender, RpcRaiseAllResult, token, arg);
        }
        if (!ColonyPermissions.SenderMayManage(_building, sender)) { Tell("$vc_raiseall_not_yours"); return; }
        var zdo = _nview.GetZDO();
        zdo.Set(RaiseWaitKey, "");
        if (!start)
        {
            zdo.Set(RaiseAllKey, "");
            Log.Info($"Colony {_building.ColonyId}: raising every hut stopped by {sender}");
            Tell("$vc_raiseall_stopped");
            return;
        }
        var level = HallRules.PerksOf(_building.ColonyId).HutCap;
        var list = RaiseAll.Make(level, RaiseSitesOf(_building.ColonyId).Where(s => s.IsBuilt).Select(RaiseHutOf));
        zdo.Set(RaiseAllKey, list.Encode());
        _raiseAllTimer = 0f;
        Log.Info($"Colony {_building.ColonyId}: raising every hut to level {level}: {list.Encode()}");
        Tell("$vc_raiseall_started", level.ToString());
    }

    /// <summary>A site as the raise-every-hut rules see it.</summary>
    private RaiseHut RaiseHutOf(ConstructionModule site) => new RaiseHut
    {
        Id = site.Building.Id,
        IsBuilderHut = site.Building.TypeId == "builder_hut",
        Level = site.Building.Level,
        Distance = Vector3.Distance(site.transform.position, transform.position),
        OpenOrder = site.Order != null && site.Order.State != BuildState.Done,
        CanGoUp = site.HasNextDesign && site.UpgradeCheck() == UpgradeLock.None,
        Gone = site.IsTakingDown,
        Took = site.RaiseOrdersTaken,
    };

    /// <summary>One pass of a running raise-every-hut list: drops the huts done with, orders the next one whose
    /// site isn't red, and notes why it waits.</summary>
    private void RaiseAllPass()
    {
        var zdo = _nview.GetZDO();
        var list = RaiseList.Decode(zdo.GetString(RaiseAllKey, ""));
        if (list == null) return;
        var sites = RaiseSitesOf(_building.ColonyId).GroupBy(s => s.Building.Id).ToDictionary(g => g.Key, g => g.First());
        var huts = new Dictionary<string, RaiseHut>();
        RaiseHut Hut(string id)
        {
            if (huts.TryGetValue(id, out var known)) return known;
            return huts[id] = sites.TryGetValue(id, out var site) ? RaiseHutOf(site) : null;
        }
        list = RaiseAll.Update(list, Hut);
        if (list.Huts.Count == 0)
        {
            zdo.Set(RaiseAllKey, "");
            zdo.Set(RaiseWaitKey, "");
            Log.Info($"Colony {_building.ColonyId}: every hut is raised to level {list.Level}");
            return;
        }
        // One order a pass; a hut that can't go up yet (its builder's hut too low, say) waits its turn.
        var wait = "";
        var next = RaiseAll.Next(list, Hut, id =>
        {
            var preview = sites[id].PreviewUpgrade();
            if (preview == null || preview.Site.Colour != SiteColour.Red) return false;
            if (wait.Length == 0) wait = SiteText.RedToken(preview.Site.Red);
            return true;
        });
        if (next.Length > 0)
        {
            var site = sites[next];
            var target = site.Building.Level + 1;
            RaiseAll.Asked(list, next, target, site.RaiseOrdersTaken);
            site.RequestRaiseAllOrder(target);
            Log.Info($"Colony {_building.ColonyId}: raising every hut: {site.Building.TypeId} {next} to level {target}");
        }
        zdo.Set(RaiseWaitKey, wait);
        zdo.Set(RaiseAllKey, list.Encode());
    }

    private const string VictoryKey = "vc_victory";
    private const string YuleKey = "vc_yule";

    /// <summary>The date a test world keeps Yule by (set by vc_yule); a test world without one has no Yule.</summary>
    internal static System.DateTime? YuleTestDate;

    /// <summary>Tests: while set, a boss's fall starts no victory (no party, no victory screen).</summary>
    internal static bool VictoryOffForTest;

    /// <summary>Tests: how many homecoming messages this computer has had.</summary>
    internal static int VictoryHeardForTest;

    private const string RpcHomeWithTrophy = "vc_HomeWithTrophy";
    private const string RpcVictoryHeard = "vc_VictoryHeard";

    /// <summary>This computer's player is home with the boss's trophy: the hall's owner names him, once for the boss waited on.</summary>
    public void HomeWithTrophy(string boss) => _nview.InvokeRPC(RpcHomeWithTrophy, boss ?? "");

    private void RPC_HomeWithTrophy(long sender, string boss)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || EnvMan.instance == null || _building == null) return;
        // The sender's character must stand in the colony.
        var hero = Player.GetPlayer(ColonyPermissions.PlayerOf(sender));
        if (hero == null || ColonyAreas.ColonyAt(hero.transform.position) != _building.ColonyId) return;
        var home = Victory.Home(VictoryNow, boss, hero.GetPlayerName(), Now, EnvMan.instance.GetDay(Now), EnvMan.instance.GetDayFraction());
        // Null: not waiting on this boss, so a second homecoming changes nothing.
        if (home == null) return;
        _nview.GetZDO().Set(VictoryKey, home.Encode());
        Record("victory", home.Name, boss);
        _nview.InvokeRPC(ZNetView.Everybody, RpcVictoryHeard, home.Name);
    }

    private void RPC_VictoryHeard(long sender, string name)
    {
        VictoryHeardForTest++;
        Log.Event($"Colony {(_building != null ? _building.ColonyId : "?")}: {name} is home with the trophy");
    }

    private float _heroCheck = Victory.CheckSeconds;

    /// <summary>This computer's player, by day near the camp or a settler of it with the trophy of the boss the colony
    /// waits on (or alone on the server), comes home as the hero.</summary>
    private void WatchHero()
    {
        var player = Player.m_localPlayer;
        var victory = VictoryNow;
        if (player == null || victory == null || victory.Phase != VictoryPhase.Waiting || EnvMan.instance == null || _building == null) return;
        var trophy = TownHallLevels.Trophies.FirstOrDefault(t => TownHallLevels.BossToken(t) == victory.Boss);
        var carries = trophy != null && player.GetInventory().GetItem(trophy, isPrefabName: true) != null;
        var at = player.transform.position;
        var near = Utils.DistanceXZ(at, transform.position) <= Victory.HeroMetres
            || Citizen.All.Any(c => c != null && c.ColonyId == _building.ColonyId && Utils.DistanceXZ(at, c.transform.position) <= Victory.HeroMetres);
        if (Victory.IsHero(carries, Player.GetAllPlayers().Count, near, EnvMan.instance.GetDayFraction()))
            HomeWithTrophy(victory.Boss);
    }

    /// <summary>Tests: the boss waited on comes home with this player again.</summary>
    internal void HomeAgainForTest(string boss) => HomeWithTrophy(boss);

    /// <summary>Tests (vc_victory): "home" brings this player home with the boss waited on now; "toast" sets the feast for tonight.</summary>
    internal void VictoryForTest(string mode)
    {
        if (_nview == null || !_nview.IsValid() || EnvMan.instance == null) return;
        var now = VictoryNow;
        if (mode == "home" && now != null) HomeAgainForTest(now.Boss);
        if (mode != "toast" || now == null || now.Phase != VictoryPhase.Home || !_nview.IsOwner()) return;
        var tonight = now.Copy();
        tonight.ToastDay = EnvMan.instance.GetDay(Now);
        tonight.Raiser = "";
        _nview.GetZDO().Set(VictoryKey, tonight.Encode());
    }

    /// <summary>Raised to have every hall decide its Yule again now, not only when the day changes.</summary>
    internal static int YuleDecideAgain;
    private int _yuleDecidedFor = -1;
    private int _yuleDecidedDay = -1;

    /// <summary>The world's clock in seconds.</summary>
    public static double WorldNow => Now;

    /// <summary>The colony's boss victory as this hall keeps it, null before the hall has one.</summary>
    public VictoryState VictoryNow => _nview != null && _nview.IsValid() ? VictoryState.Decode(_nview.GetZDO().GetString(VictoryKey, "")) : null;

    /// <summary>The colony's Yule as this hall keeps it, null while there is none.</summary>
    public YuleState YuleNow => _nview != null && _nview.IsValid() ? YuleState.Decode(_nview.GetZDO().GetString(YuleKey, "")) : null;

    public static VictoryState VictoryOf(string colonyId) => HallOf(colonyId)?.VictoryNow;

    public static YuleState YuleOf(string colonyId) => HallOf(colonyId)?.YuleNow;

    private static TownHallModule HallOf(string colonyId)
    {
        var hall = string.IsNullOrEmpty(colonyId) ? null : ColonyBuilding.FindTownHall(colonyId);
        return hall != null ? hall.GetComponent<TownHallModule>() : null;
    }

    /// <summary>Who is on the way to each camp, as the host last answered for the Town Hall page (null: a camp
    /// the host doesn't know).</summary>
    private static readonly Dictionary<ZDOID, List<string>> s_coming = new();

    /// <summary>The host's answer to who is on the way to a camp.</summary>
    public static void ComingAnswered(ZDOID camp, List<string> names) => s_coming[camp] = names;

    /// <summary>The name a fallen one named at the Yule goes by; empty when the hall no longer lists the key.</summary>
    public static string YuleLabel(string colonyId, string key)
    {
        var hall = HallOf(colonyId);
        var line = hall != null ? hall.Fallen.Lines.FirstOrDefault(l => YuleState.CleanKey(l.Key) == key) : null;
        return line != null ? line.Name : "";
    }

    /// <summary>The player a victory's homecoming names, while he is in the world.</summary>
    public static Player HeroOf(VictoryState victory)
    {
        if (victory == null || victory.Name.Length == 0) return null;
        return Player.GetAllPlayers().FirstOrDefault(p => p != null && VictoryState.Clean(p.GetPlayerName()) == victory.Name);
    }

    /// <summary>The owner's daily look at the colony's feasts: the victory's wait and feast day move on, and the
    /// Yule's nights are decided once a day (or again when asked).</summary>
    private void DecideFeasts()
    {
        if (EnvMan.instance == null || ZNet.instance == null) return;
        var zdo = _nview.GetZDO();
        var day = EnvMan.instance.GetDay(Now);
        double fraction = EnvMan.instance.GetDayFraction();
        var victory = VictoryNow;
        var next = victory == null ? Victory.FirstTick() : Victory.Tick(victory, day, fraction);
        if (next != null && (victory == null || next.Encode() != victory.Encode())) zdo.Set(VictoryKey, next.Encode());
        if (day == _yuleDecidedDay && _yuleDecidedFor == YuleDecideAgain) return;
        _yuleDecidedDay = day;
        _yuleDecidedFor = YuleDecideAgain;
        var yule = YuleNow;
        var decided = Yule.Decide(yule, day, System.DateTime.Now, TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()), YuleTestDate, true, fraction);
        var text = decided != null ? decided.Encode() : "";
        if (text != zdo.GetString(YuleKey, "")) zdo.Set(YuleKey, text);
    }

    /// <summary>The statuses of a settler at the evening's gathering: by the fire, at the feast or at the hall.</summary>
    private static readonly string[] GatheredStatuses = { "$vc_status_evening_fire", "$vc_status_evening_feast", "$vc_status_evening_hall" };

    /// <summary>The owner's look at tonight's cups: once the standing for them begins, one of those gathered is picked
    /// to raise them (for the boss's homecoming, else for a Yule night whose cups are due, its fallen to name frozen
    /// with him); once the standing is over, the camp has toasted, or Yule's cups are done and the Saga tells it.</summary>
    private void KeepCups()
    {
        if (EnvMan.instance == null || ZNet.instance == null) return;
        var zdo = _nview.GetZDO();
        var day = EnvMan.instance.GetDay(Now);
        double fraction = EnvMan.instance.GetDayFraction();
        var roster = Roster.Entries;
        var gathered = roster.Where(e => GatheredStatuses.Contains(e.Status)).ToList();
        // The founders came on the founding day: the earliest arrival known.
        var founding = roster.Where(e => e.Arrived >= 0).Select(e => e.Arrived).DefaultIfEmpty(day).Min();
        var victory = VictoryNow;
        var toastTonight = victory != null && victory.Phase == VictoryPhase.Home && victory.ToastDay == day;
        if (toastTonight)
        {
            var next = victory.Copy();
            if (victory.Raiser.Length == 0 && Cups.Moment(fraction) != CupMoment.None)
                next.Raiser = Victory.CupRaiser(gathered, founding);
            else if (victory.Raiser.Length > 0 && fraction >= Cups.At(Cups.StandUntilShare))
                next.Phase = VictoryPhase.Toasted;
            if (next.Encode() != victory.Encode()) zdo.Set(VictoryKey, next.Encode());
        }
        var yule = YuleNow;
        if (!Yule.CupsDueTonight(yule, day, toastTonight)) return;
        if (yule.Raiser.Length == 0)
        {
            if (Cups.YuleMoment(fraction, 1) == Cups.YuleCup.None) return;
            var raiser = Victory.CupRaiser(gathered, founding);
            if (raiser.Length > 0) zdo.Set(YuleKey, Yule.Picked(yule, raiser, Yule.Dead(Fallen, yule)).Encode());
        }
        else if (fraction >= Cups.At(Cups.YuleStandUntilShare))
        {
            zdo.Set(YuleKey, Yule.CupsDone(yule, day).Encode());
            Record("yule");
        }
    }

    /// <summary>One creative change to the hall (the owner applies it).</summary>
    public void RequestCreative(HallCreativeAction action, int value)
    {
        if (_nview != null && _nview.IsValid() && _building != null) _nview.InvokeRPC(RpcCreativeHall, (int)action, value);
    }

    private void RPC_CreativeHall(long sender, int action, int value)       // the hall's owner, the one copy that writes
    {
        // An action number not in HallCreativeAction is dropped silently.
        if (_nview == null || !_nview.IsValid() || _building == null || !_nview.IsOwner()
            || !System.Enum.IsDefined(typeof(HallCreativeAction), action)) return;
        var kind = (HallCreativeAction)action;
        var refusal = VikingColonies.Colony.Creative.Refusal(_building, sender);
        if (refusal != CreativeRefusal.None)
        {
            Log.Info($"Colony {_building.ColonyId}: creative {kind} {value} from {sender}: refused ({refusal})");
            Answer(sender, VikingColonies.Colony.Creative.RefusalWords(refusal));
            return;
        }
        Log.Info($"Colony {_building.ColonyId}: creative {kind} {value} from {sender}");
        switch (kind)
        {
            case HallCreativeAction.SetLevel:
                var level = TownHallLevels.Clamp(value);
                _building.SetLevel(level);
                ApplyLevel();
                GetComponent<ConstructionModule>()?.CampSoon();
                Answer(sender, "$vc_creative_level_set", level.ToString());
                break;
            case HallCreativeAction.AddSettlers:
                // the lower of the configured cap and the hall level's
                var cap = System.Math.Min(ColonyConfig.MaxSettlers.Value, NewcomerRules.HallSettlers);
                // A value below 1 still asks for one settler.
                var room = CreativeRules.SettlersToAdd(System.Math.Max(1, value), Needs().Settlers, cap);
                if (room == 0) { Answer(sender, "$vc_creative_cap"); break; }
                var rng = new System.Random();
                var added = 0;
                for (var i = 0; i < room; i++)
                {
                    // Settlers are spread evenly around the hall. Their distance cycles through 3,
                    // 4 and 5 m, so neighbours don't stand on top of each other.
                    var pos = transform.position + Quaternion.Euler(0f, i * 360f / room, 0f) * Vector3.forward * (3f + i % 3);
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
                    var citizen = CitizenPrefab.Spawn(pos, Quaternion.identity);
                    if (citizen == null) break;
                    citizen.InitNew(_building.ColonyId, transform.position, rng);
                    added++;
                }
                // When fewer than asked were added, the cap is named as the reason.
                Answer(sender, room < value ? "$vc_creative_added_cap" : "$vc_creative_added", added.ToString());
                break;
            case HallCreativeAction.EatOff:
                _nview.GetZDO().Set("vc_colony_eat_off", value == 1 ? 1 : 0);
                Answer(sender, value == 1 ? "$vc_creative_eat_off" : "$vc_creative_eat_on");
                break;
        }
    }

    /// <summary>Finishes every building site of this colony, one after another, in the order
    /// CreativeRules.FinishAllSequence picks; each builds through its own creative request.</summary>
    public void FinishAllNow()
    {
        if (_building == null) return;
        var sites = new List<VikingColonies.Construction.ConstructionModule>();
        var candidates = new List<FinishCandidate>();
        foreach (var site in VikingColonies.Construction.ConstructionModule.All)
        {
            if (site == null || !site.IsValid || site.Building == null || site.Building.ColonyId != _building.ColonyId) continue;
            var order = site.Order;
            if (order == null) continue;
            sites.Add(site);
            // A site's index in sites matches its index in candidates. The sequence returns
            // indices, which are mapped back to the sites at the end.
            candidates.Add(new FinishCandidate { Created = order.Created, IsCamp = site.IsCamp, Kind = order.Kind, Done = order.State == BuildState.Done, Paused = order.Paused });
        }
        var order2 = CreativeRules.FinishAllSequence(candidates);
        // This is shown locally through the raise-result message and isn't sent over the net. The
        // sender is 0.
        RPC_RaiseResult(0, order2.Count > 0 ? "$vc_creative_finishing" : "$vc_creative_nothing", order2.Count.ToString());
        if (order2.Count > 0) StartCoroutine(FinishInTurn(order2.Select(i => sites[i]).ToList()));
    }

    private static System.Collections.IEnumerator FinishInTurn(System.Collections.Generic.List<VikingColonies.Construction.ConstructionModule> sites)
    {
        foreach (var site in sites)
        {
            if (site != null && site.IsValid) site.RequestCreative(CreativeAction.Build);
            yield return new UnityEngine.WaitForSeconds(0.5f); // one by one, so the colony sees them rise
        }
    }

    /// <summary>Answers the client that asked: directly on the owner's own copy, over the net to the rest.</summary>
    private void Answer(long sender, string token, string arg = "")
    {
        // Sender 0 or the local UID is answered in place. A send addressed to the local peer would
        // not reach this copy's handler directly.
        if (sender == ZNet.GetUID() || sender == 0) RPC_RaiseResult(sender, token, arg);     // the owner asking itself (or a local run): no self-send
        else _nview.InvokeRPC(sender, RpcRaiseResult, token, arg);
    }

    private void RPC_RaiseResult(long sender, string token, string arg)       // message on the client that asked
    {
        var line = SafeText.Format(Localization.instance.Localize(token), Localization.instance.Localize(arg ?? ""));
        if (Windows.TownHall.IsOpen) Windows.TownHall.ShowHallMessage(line);        // shown in the hall window when it is open
        else if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, line);
    }

    /// <summary>The localisation token a refusal is told by.</summary>
    internal static string RefusalToken(RaiseLock why) => why switch
    {
        RaiseLock.Off => "$vc_hall_off",
        RaiseLock.MaxLevel => "$vc_hall_top",
        RaiseLock.NoTrophy => "$vc_hall_raise_no_trophy",
        RaiseLock.UnknownItem => "$vc_hall_raise_unknown",
        RaiseLock.Already => "$vc_hall_raise_already",
        _ => "$vc_hall_raise_materials"
    };

    /// <summary>Runs on every copy of the hall when a raise is seen: a message for a local player inside the
    /// colony, and the raise effect (a networked effect only from the hall's owner).</summary>
    private void Celebrate(int level)
    {
        CelebratedForTest++;
        var local = Player.m_localPlayer;
        if (local != null && ColonyAreas.ColonyAt(local.transform.position) == _building.ColonyId)
            local.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$vc_hall_raised_all"),
                level, VikingColonies.Gui.HallTab.Perks(HallRules.PerksAt(level))));
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RaiseEffect) : null;
        // A networked effect is made only by the owner, so one copy exists across clients. An
        // effect that isn't networked is made on every copy.
        if (prefab != null && (prefab.GetComponent<ZNetView>() == null || _nview.IsOwner()))
            Object.Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);
    }

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    // --- the colony's alarm ---

    public bool AlarmOn => _nview != null && _nview.IsValid()
        && ColonyAlarm.Active(_nview.GetZDO().GetFloat("vc_alarm_until", 0f), Now);

    public Vector3 AlarmPoint => _nview != null && _nview.IsValid()
        ? _nview.GetZDO().GetVec3("vc_alarm_at", transform.position)
        : transform.position;

    public void RequestAlarm(bool on, Vector3 at)
    {
        if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcAlarm, on, at);
    }

    private void RPC_Alarm(long sender, bool on, Vector3 at)       // the hall's owner, the one copy that writes
    {
        if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
        // An alarm point further than MaxReach from the hall is moved to the hall itself.
        if (Utils.DistanceXZ(at, transform.position) > ColonyConfig.MaxReach.Value) at = transform.position;
        // Turning the alarm off writes 0 for the end time and leaves the last point in place.
        // AlarmOn reads only the end time.
        _nview.GetZDO().Set("vc_alarm_until", on ? (float)ColonyAlarm.Until(Now) : 0f);
        if (on) _nview.GetZDO().Set("vc_alarm_at", at);
        Log.Event($"Colony {_building.ColonyId}: " + (on ? $"the alarm sounds at ({at.x:0.0}, {at.z:0.0})" : "all clear"));
    }

    /// <summary>Whether the colony's alarm is on, and where it sounds; looked up at most every AlarmLookSeconds per colony.</summary>
    public static bool ColonyAlarmFor(string colonyId, out Vector3 at)
    {
        at = Vector3.zero;
        if (string.IsNullOrEmpty(colonyId)) return false;
        if (!s_alarmSeen.TryGetValue(colonyId, out var seen))
            s_alarmSeen[colonyId] = seen = new AlarmSeen { At = float.MinValue };
        var now = Time.time;
        // now < seen.At covers Time.time going backwards, for example after a reload. Without it
        // the cached state would stick until time caught up.
        if (now - seen.At >= AlarmLookSeconds || now < seen.At)
        {
            var hall = ColonyBuilding.FindTownHall(colonyId);
            var module = hall != null ? hall.GetComponent<TownHallModule>() : null;
            seen.At = now;
            seen.On = module != null && module.AlarmOn;
            // The point is read only while the alarm is on. Otherwise callers get zero.
            seen.Point = seen.On ? module.AlarmPoint : Vector3.zero;
        }
        at = seen.Point;
        return seen.On;
    }

    /// <summary>Tells a local player inside the colony when the alarm starts or ends.</summary>
    private void TellAlarm()
    {
        var on = AlarmOn;
        // A message is shown only when the alarm changes state on this copy, not on every frame.
        if (on == _alarmWas) return;
        _alarmWas = on;
        var local = Player.m_localPlayer;
        if (local == null || ColonyAreas.ColonyAt(local.transform.position) != _building.ColonyId) return;
        local.Message(MessageHud.MessageType.Center, Localization.instance.Localize(on ? "$vc_alarm_sounded" : "$vc_alarm_over"));
    }

    private void Update()
    {
        _levelCheck -= Time.deltaTime;
        if (_levelCheck <= 0f)
        {
            _levelCheck = 2f;
            ApplyLevel();
            // fallen lines waiting for this colony are recorded with its hall
            if (_nview != null && _nview.IsValid() && _building != null && !string.IsNullOrEmpty(_building.ColonyId))
                foreach (var line in VikingColonies.Colony.Fallen.TakeWaiting(_building.ColonyId))
                    RecordFallen(line);
        }
        // the alarm is told on every copy, not only the owner's
        if (_nview != null && _nview.IsValid() && _building != null && !string.IsNullOrEmpty(_building.ColonyId)) TellAlarm();
        // the hero's own computer tells the hall that he is home
        _heroCheck -= Time.deltaTime;
        if (_heroCheck <= 0f) { _heroCheck = Victory.CheckSeconds; WatchHero(); }

        // Everything below runs only on the hall's owner, the one copy that writes the zdo.
        // Becoming owner again restarts the raid watch, so a raid that was going on before the
        // hand-over isn't counted twice.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { _owned = false; return; }
        if (!_owned) { _owned = true; _raidWatch.Restart(); }
        _newcomerTimer -= Time.deltaTime;
        if (_newcomerTimer <= 0f)
        {
            _newcomerTimer = 10f;
            if (Founded) WelcomeNewcomers();
        }
        _timer -= Time.deltaTime;
        // A dirty roster skips the wait, so a spawn, hire, fire or bring-back shows in the roster
        // on the next frame and not up to three seconds later.
        _raiseAllTimer -= Time.deltaTime;
        if (_raiseAllTimer <= 0f)
        {
            _raiseAllTimer = RaiseAll.PassSeconds;
            RaiseAllPass();
        }
        if (_timer > 0f && !_rosterDirty) return;
        _timer = TickSeconds;
        _ticksSinceLoad++;

        // Founding waits at least two ticks, about six seconds, for the hall's area to be loaded
        // and for the host's word on which settlers are the builder's already. Settlers already
        // here then exist and are counted, so the colony isn't given a second set of first settlers.
        var asked = s_coming.TryGetValue(_nview.GetZDO().m_uid, out var buildersSettlers);
        if (!Founded && !asked) LeftBehindWatch.AskComing(_nview.GetZDO().m_uid);
        if (!Founded && asked && _ticksSinceLoad >= 2 && ZNetScene.instance.IsAreaReady(transform.position)) Found(buildersSettlers);
        else if (Founded) AdoptNearby();
        if (Founded) TrackRaid();
        if (Founded) TrackBoss();
        if (Founded) CheckFallen();
        if (Founded) DecideFeasts();
        if (Founded) KeepCups();
        if (Founded) WatchFirstDays();
        // The roster is refreshed even before founding, so it always reflects the citizens loaded
        // now.
        RefreshRoster();
    }

    /// <summary>Spawns the colony's first settlers (once) and adopts everyone already nearby.</summary>
    private void Found(List<string> buildersSettlers)
    {
        var colony = _building.ColonyId;
        if (string.IsNullOrEmpty(colony)) return;
        var at = transform.position;
        // Settlers already carrying this colony's id count against the starting number, as do the
        // builder's settlers elsewhere and the adopted ones. For example, 3 starting settlers with
        // 1 already here spawn 2.
        var here = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => c.Id).ToList();
        var adopted = AdoptNearby();
        var alreadyHere = here.Count + adopted;
        // A camp founded before and emptied since is founded anew, and the Saga tells it.
        var again = _nview.GetZDO().GetFloat(FoundedAtKey, -1f) >= 0f;
        // A hall that took over an existing colony spawns no one at first.
        var spawn = _building.TookOver && !again ? 0 : Mathf.Max(0, ColonyRules.FoundersFor(ColonyConfig.StartingCitizens.Value, buildersSettlers, here) - adopted);

        var rng = new System.Random();
        // the first settlers walk in from the colony's edge when walking in is enabled
        var edge = spawn > 0 && ColonyConfig.NewcomersWalkIn.Value ? EdgeSpot(founding: true) : null;
        var callings = Callings.Founders(rng, spawn, JobDefinitions.Ids);
        if (again && spawn > 0) Record("refounded");
        var names = new List<string>();
        for (var i = 0; i < spawn; i++)
        {
            // With an edge, settlers stand in a 1.5 m circle beside it. Without one, they stand in
            // a 3 m circle around the hall.
            var pos = (edge.HasValue
                    ? Beside(edge.Value, Quaternion.Euler(0f, i * 360f / spawn, 0f) * Vector3.forward * 1.5f)
                    : at + Quaternion.Euler(0f, i * 360f / spawn, 0f) * Vector3.forward * 3f)
                + Vector3.up * 0.5f;
            var citizen = CitizenPrefab.Spawn(pos, Quaternion.identity);
            if (citizen == null) break;
            citizen.InitNew(colony, at, rng, callings[i]);
            if (edge.HasValue) citizen.MarkArriving(true);
            names.Add(citizen.Record.Name);
            RecordCame(citizen.Record);
        }
        if (edge.HasValue && spawn > 0)
            Log.Event($"Colony {colony}: the first settlers walk in from ({edge.Value.x:0}, {edge.Value.z:0})");

        // The flag is set even if spawning stopped early, so founding never runs twice.
        _nview.GetZDO().Set(FoundedKey, true);
        _nview.GetZDO().Set(FoundedAtKey, (float)ZNet.instance.GetTimeSeconds());
        // the builder's settlers left behind elsewhere may set out for the new camp at once
        LeftBehindWatch.LookSoon();
        if (!_building.TookOver) HuginTips.ShowNear(at, "vc_tip_colony");
        Log.Event(_building.TookOver
            ? $"Colony {colony} has a Town Hall again: {alreadyHere} settlers here, adopted {adopted}"
            : $"Colony {colony} founded: adopted {adopted}, spawned {names.Count} of {spawn}");
        if (names.Count > 0 && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, at) < 60f)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                edge.HasValue
                    ? string.Format(Localization.instance.Localize("$vc_founders_coming"), names.Count, string.Join(", ", names))
                    : string.Format(Localization.instance.Localize("$vc_citizens_arrived"), names.Count));
    }

    /// <summary>Adopts every loose settler inside the colony's area. Returns how many.</summary>
    private int AdoptNearby()
    {
        var colony = _building.ColonyId;
        if (string.IsNullOrEmpty(colony)) return 0;
        var here = transform.position;
        var center = Ground(here);
        var radius = HallRules.PerksAt(_building.Level).Radius;
        var adopted = 0;
        foreach (var c in Citizen.All.ToList())
        {
            if (c == null) continue;
            // Adopt only when the colony is empty or free and the settler is inside the radius;
            // IsAdoptable decides this on the ground plane, not in full height.
            if (!ColonyRules.IsAdoptable(c.Record.ColonyId, Ground(c.transform.position), center, radius)) continue;
            // another player's settler joins only as the take-in rule lets them
            if (!ColonyPermissions.MayTakeIn(c.Record.Owner, ColonyBuilding.OwnerOfColony(colony), c.transform.position)) continue;
            c.RequestJoinColony(colony, here);
            adopted++;
        }
        return adopted;
    }

    /// <summary>
    /// Re-reads every citizen of this colony into the roster and keeps a keepsake of each.
    /// Citizens that now belong to another colony drop off, the dead are removed, and one not
    /// seen while its last area is loaded is marked missing; long-missing entries are pruned.
    /// The roster is written when it changed, and re-checked at least every RosterRewriteSeconds.
    /// </summary>
    /// <summary>Tests: the roster counted again now.</summary>
    internal void RefreshRosterForTest() => RefreshRoster();

    private void RefreshRoster()
    {
        var zdo = _nview.GetZDO();
        var before = zdo.GetString(RosterKey, "");
        var roster = ColonyRoster.Decode(before);
        var signature = roster.Signature();
        var colony = _building.ColonyId;
        var day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        var seenNow = new HashSet<string>();
        var keepsakes = Keepsakes.Decode(zdo.GetString(KeepsakesKey, ""));
        var keepsakesChanged = false;
        // Citizen.All holds only loaded citizens. Anyone out of range is left as they were and not
        // dropped.
        foreach (var c in Citizen.All)
        {
            if (c == null) continue;
            var r = c.Record;
            if (string.IsNullOrEmpty(r.Id)) continue;
            if (r.ColonyId == colony)
            {
                roster.Seen(r.Id, r.Name, r.Job, r.Workplace, r.Status, Citizen.ToFloats(c.transform.position), day,
                    r.Home, r.Mood, byname: r.Byname.Length > 0 ? Bynames.Ref(r.Byname, r.BynameDay) : "");
                seenNow.Add(r.Id);
                // a keepsake of each resident, so they can be brought back
                keepsakesChanged |= keepsakes.Set(r.Id, Keepsake.Of(r));
            }
            else
            {
                // A citizen now of another colony leaves this roster at once.
                roster.Remove(r.Id);
            }
        }
        // drop dead people from the roster
        foreach (var entry in roster.Entries.ToList())
        {
            // The dead are removed even when they were seen or are out of range.
            if (ColonyDeaths.IsDead(entry.CitizenId)) { roster.Remove(entry.CitizenId); continue; }
            if (seenNow.Contains(entry.CitizenId)) continue;
            // not seen: only move to missing if the area they were last in is loaded
            if (!AreaLoaded(entry.LastPos)) continue;
            roster.MarkMissing(entry.CitizenId, day);
        }
        // An entry missing longer than MissingDaysBeforeRemoval days is dropped, and its keepsake
        // goes with it on the next line.
        roster.PruneMissing(day, MissingDaysBeforeRemoval);
        keepsakesChanged |= keepsakes.Retain(new HashSet<string>(roster.Entries.Select(e => e.CitizenId)));
        if (keepsakesChanged) zdo.Set(KeepsakesKey, keepsakes.Encode());

        var recordChanged = roster.Signature() != signature;
        // A changed signature forces a write check. Otherwise the encoding is compared every 15 s
        // to catch changes the signature doesn't cover. The zdo is set only when the text actually
        // differs.
        if (recordChanged || Time.time - _lastRosterWrite >= RosterRewriteSeconds)
        {
            var encoded = roster.Encode();
            if (encoded != before)
            {
                zdo.Set(RosterKey, encoded);
                _lastRosterWrite = Time.time;
            }
        }
        _rosterDirty = false;

    }

    // --- newcomers arriving while the colony is going well ---

    public NewcomerRules NewcomerRules => new(
        ColonyConfig.NewcomersPerDay.Value, Newcomers.FoodEach(ColonyConfig.NewcomerFood.Value, _building == null || Creative.SettlersEat(_building.ColonyId)), ColonyConfig.MaxSettlers.Value,
        HallRules.PerksAt(_building != null ? _building.Level : 1).Settlers);
    /// <summary>The colony's standing for newcomers: settlers, beds, food, the last welcome day, today, night and mood.</summary>
    public VikingColonies.Core.ColonyNeeds Needs()
    {
        var colony = _building.ColonyId;
        // the larger of the settlers loaded here and those the roster has present
        var settlers = Mathf.Max(Citizen.All.Count(c => c != null && c.Record.ColonyId == colony), Roster.Entries.Count(e => !e.IsMissing));
        var beds = ResidenceModule.All
            .Where(r => r != null && r.Building != null && r.Building.IsValid && r.Building.ColonyId == colony)
            .Sum(r => r.Beds().Count);
        var storage = _building.Storage;
        var food = storage != null ? FoodItems.Count(storage.Contents()) : 0;
        var day = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(NewcomerDayKey, -1) : -1;
        var now = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        var mood = ColonyConfig.Mood.Value
            ? (VikingColonies.Core.MoodLevel)MoodLevels.Of(ColonyMoodValue())
            : VikingColonies.Core.MoodLevel.Content;   // with mood off the colony counts as content
        return new VikingColonies.Core.ColonyNeeds(settlers, beds, food, day, now, EnvMan.IsNight(), mood);
    }
    private const string NewcomerDayKey = "vc_newcomerday";
    /// <summary>The day the colony was found empty (Newcomers.EmptySince).</summary>
    private const string EmptySinceKey = "vc_empty_since";

    /// <summary>The colony's mood right now, from the residents present in the roster.</summary>
    public int ColonyMoodValue() => VikingColonies.Core.ColonyMood.Of(
        Roster.Entries.Where(e => !e.IsMissing).Select(e => e.Mood));

    /// <summary>Logs a raid at the colony starting or ending; a repelled raid goes into the saga with the guards on duty
    /// and is counted as a deed.</summary>
    private void TrackRaid()
    {
        var raiding = RaidHere();
        var day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        if (raiding != _raidWas)
            Log.Info($"Colony {_building.ColonyId}: {(raiding ? "a raid at the colony" : "the raid is over")} (day {day}).");
        _raidWas = raiding;
        if (!_raidWatch.Update(raiding, day, Saga)) return;

        var guards = GuardDuty.Names(GuardDuty.Guarding(Roster.Entries));
        if (guards.Length > 0) Record("repelled", guards);
        else Record("repelled");
        CountDeed("raids", 1);
    }

    /// <summary>The latest boss beaten in the world is recorded in the saga once.</summary>
    private void TrackBoss()
    {
        if (ZoneSystem.instance == null) return;
        var zdo = _nview.GetZDO();
        var heard = zdo.GetString("vc_boss_heard", "");
        var fell = TownHallLevels.LatestBeaten(key => ZoneSystem.instance.GetGlobalKey(key));
        if (!TownHallLevels.BossNews(heard, fell)) return;
        zdo.Set("vc_boss_heard", fell);
        Record("bossfell", fell);
        // The colony waits for the one who beat it to come home; a hall that has no victory yet
        // (a new camp) starts no party for a boss beaten before it.
        var waiting = VictoryOffForTest ? null : Victory.News(VictoryNow, fell, EnvMan.instance != null ? EnvMan.instance.GetDay(Now) : 0);
        if (waiting != null) zdo.Set(VictoryKey, waiting.Encode());
        Log.Event($"Colony {_building.ColonyId}: word came that {fell} has fallen");
    }

    private bool RaidHere()
    {
        if (VikingColonies.AI.CitizenAI.RaidForTest) return true;
        var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        var hall = transform.position;
        return ev is not null && VikingColonies.Core.IndoorRules.RaidCovers(new VikingColonies.Core.GroundPoint(ev.m_pos.x, ev.m_pos.z),
            ev.m_eventRange, new VikingColonies.Core.GroundPoint(hall.x, hall.z), hall.y);
    }

    /// <summary>Lets newcomers arrive when the colony has room and food for them; each one's food is taken
    /// from the hall's storage as they come.</summary>
    private void WelcomeNewcomers()
    {
        if (EnvMan.instance == null || ZNet.instance == null || string.IsNullOrEmpty(_building.ColonyId)) return;
        // An emptied colony is founded anew a day after it emptied, as a new one is (Found); after
        // a try it waits another day.
        var zdo = _nview.GetZDO();
        var emptySince = Newcomers.EmptySince(Needs(), zdo.GetInt(EmptySinceKey, Newcomers.NotEmpty));
        if (Newcomers.Refounds(Needs(), emptySince))
        {
            emptySince = Needs().Today;
            zdo.Set(FoundedKey, false);
            s_coming.Remove(zdo.m_uid);
        }
        if (emptySince != zdo.GetInt(EmptySinceKey, Newcomers.NotEmpty)) zdo.Set(EmptySinceKey, emptySince);
        if (!Founded) return;
        if (_building.Storage == null) return;
        // The cheap count comes first, so no storage claim or spawn is tried on a tick where no
        // one is due.
        if (Newcomers.HowMany(Needs(), NewcomerRules) == 0) return;
        if (!CitizenPrefab.Available)
        {
            // no settler body to spawn; say so once a day at most
            var today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // The missing-body warning is shown at most once per game day, however often the check
            // runs.
            if (_noBodyDay != today) CitizenPrefab.TellMissing(transform.position);
            _noBodyDay = today;
            return;
        }
        // Needs are read again after the claim, because the food in storage may have changed.
        if (_building.Storage.Claim() != StorageModule.Access.Ready) return; // busy; try next tick

        var needs = Needs();
        var arriving = Newcomers.HowMany(needs, NewcomerRules);
        var rng = new System.Random();
        var edge = ColonyConfig.NewcomersWalkIn.Value ? EdgeSpot(founding: false) : null;
        var arrived = 0;
        for (var i = 0; i < arriving; i++)
        {
            // Each newcomer's food is taken before they spawn. When food runs out the loop stops,
            // and those already fed keep arriving.
            if (!FeedNewcomer(NewcomerRules.FoodEach)) break;
            var citizen = SpawnNewcomer(rng, edge, i);
            if (citizen == null) break;
            Log.Event($"Colony {_building.ColonyId}: {citizen.Record.Name} came to live here (day {needs.Today}; {needs.Settlers + i + 1} settlers, {needs.Beds} beds)");
            arrived++;
        }
        // The welcome day is saved only when someone arrived, so a day with no arrivals doesn't
        // use up the day's welcome.
        if (arrived > 0) _nview.GetZDO().Set(NewcomerDayKey, needs.Today);
    }

    private Citizen SpawnNewcomer(System.Random rng, Vector3? edge, int index = 0)
    {
        var at = transform.position;
        // several from the same edge stand side by side
        var pos = (edge.HasValue
                ? Beside(edge.Value, Vector3.right * (index * 1.5f))
                : at + Quaternion.Euler(0f, rng.Next(360), 0f) * Vector3.forward * 3f)
            + Vector3.up * 0.5f;
        var citizen = CitizenPrefab.Spawn(pos, Quaternion.identity);
        if (citizen == null) return null;
        // the calling prefers a job whose hut has an opening
        citizen.InitNew(_building.ColonyId, at, rng,
            Callings.Pick(rng, JobDefinitions.Ids, OpenHutJobs()));
        // it walks in rather than appearing at the hall
        if (edge.HasValue) citizen.MarkArriving(true);
        var record = citizen.Record;
        VikingColonies.Citizens.NewcomerMessages.Send(record.Name + "|" + CallingWord(record.Calling) + "|" + record.Origin, at);
        RecordCame(record);
        return citizen;
    }

    /// <summary>Spawns one newcomer regardless of the colony's needs, for tests.</summary>
    internal Citizen NewcomerForTest()
    {
        var rng = new System.Random();
        var edge = ColonyConfig.NewcomersWalkIn.Value ? EdgeSpot(founding: false) : null;
        return SpawnNewcomer(rng, edge);
    }

    /// <summary>Records a settler's arrival in the saga: name, origin, calling and trait.</summary>
    private void RecordCame(CitizenRecord record) => Record("came", record.Name, record.Origin, CallingWord(record.Calling), Traits.Token(Traits.Parse(record.Trait, Trait.Cheerful)));

    /// <summary>A calling's localisation token ("$vc_calling_baker"); "$vc_calling_none" when there is none.</summary>
    public static string CallingWord(string calling) { return "$vc_calling_" + (string.IsNullOrEmpty(calling) ? "none" : calling); }
    /// <summary>The jobs of this colony's huts that may hire and have room.</summary>
    private List<string> OpenHutJobs()
    {
        var open = new List<string>();
        foreach (var hut in ColonyBuilding.All)
        {
            if (hut == null || !hut.IsValid || hut.ColonyId != _building.ColonyId) continue;
            var worker = hut.GetComponent<WorkerModule>();
            if (worker == null || string.IsNullOrEmpty(worker.JobId) || !worker.MayHire || !worker.HasRoom) continue;
            open.Add(worker.JobId);
        }
        return open;
    }

    /// <summary>
    /// A spot at the colony's edge for settlers to walk in from: tried on a ring of 35 m, then of 25 m, around the
    /// Town Hall. A spot must be loaded, dry and have a path towards the hall; one no player sees is taken at once.
    /// Otherwise the best spot over both rings is taken even if seen; null when there is none, or the world isn't ready.
    /// </summary>
    private const string FirstDaysOverKey = "vc_first_days_over";

    /// <summary>The colony's first days end for good once a built longhouse of it is seen (KnockOutHooks reads the
    /// key: until then a settler's fall knocks him out).</summary>
    private void WatchFirstDays()
    {
        var over = _nview.GetZDO().GetLong(FirstDaysOverKey, 0L) > 0L;
        if (over) return;
        var longhouse = ColonyBuilding.All.Any(b => b != null && b.IsValid && b.ColonyId == _building.ColonyId
            && b.TypeId == BuildingTypes.LonghouseId && (b.GetComponent<ConstructionModule>()?.IsBuilt ?? true));
        if (FirstDays.EndsNow(over, longhouse)) EndFirstDays("a built longhouse");
    }

    /// <summary>Ends the colony's first days now: from here a settler's fall is a death.</summary>
    public void EndFirstDays(string why)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
        if (_nview.GetZDO().GetLong(FirstDaysOverKey, 0L) > 0L) return;
        _nview.GetZDO().Set(FirstDaysOverKey, System.Math.Max(1L, (long)Now));
        Log.Event($"Colony {_building.ColonyId}: its first days are over ({why})");
    }

    /// <summary>Tests: the edge spot the hall would use for its next newcomer.</summary>
    internal Vector3? EdgeSpotForTest() => EdgeSpot(false);

    /// <summary>Tests: where a newcomer given this spot would stand: the walkable ground there, clear of what stands on it.</summary>
    internal static Vector3? StandingSpotForTest(Vector3 spot) => Pathfinding.instance != null ? OnTheWalkableGround(spot) : null;

    /// <summary>Tests: a spot set on the walkable ground, as a newcomer's is.</summary>
    internal static Vector3 OnTheWalkableGroundForTest(Vector3 spot) => OnTheWalkableGround(spot);

    private Vector3? EdgeSpot(bool founding)
    {
        if (ZoneSystem.instance == null || Pathfinding.instance == null || ZNetScene.instance == null) return null;
        var at = transform.position;
        var unloaded = 0; var inWater = 0; var stranded = 0;
        var rings = new List<IReadOnlyList<ArrivalCandidate>>();
        var spots = new List<Vector3>();
        foreach (var ring in new[] { 35f, 25f })
        {
            // There are 16 directions on each ring. The outer 35 m ring is tried first.
            var directions = ArrivalSpot.Directions(new GroundPoint(at.x, at.z), ring, 16);
            var candidates = new List<ArrivalCandidate>();
            foreach (var direction in directions)
            {
                var spot = new Vector3(direction.X, at.y, direction.Z);
                var loaded = ZNetScene.instance.IsAreaReady(spot);
                var height = loaded ? ZoneSystem.instance.GetGroundHeight(spot) : 0f;
                spot.y = height;
                // A spot must be more than 0.3 m above water level to count as dry.
                var dry = loaded && height > ZoneSystem.instance.m_waterLevel + 0.3f;
                // a point a few metres from the spot towards the hall, to test the way in
                var inward = at + (spot - at).normalized * 4f;
                inward.y = ZoneSystem.instance.GetGroundHeight(inward);
                var reachable = dry && Pathfinding.instance.HavePath(spot, inward, Pathfinding.AgentType.Humanoid);
                if (!loaded) unloaded++;
                else if (!dry) inWater++;
                else if (!reachable) stranded++;
                var playerDistance = float.MaxValue;
                foreach (var player in Player.GetAllPlayers())
                    if (player != null) playerDistance = Mathf.Min(playerDistance, Vector3.Distance(player.transform.position, spot));
                var walkable = dry ? OnTheWalkableGround(spot) : spot;
                candidates.Add(new ArrivalCandidate(direction, dry, reachable, playerDistance, dry && SeenByAPlayer(walkable)));
                spots.Add(walkable);
            }
            var chosen = ArrivalSpot.Choose(candidates);
            // A spot on this ring that no player sees is returned straight away, without trying
            // the inner ring.
            if (chosen >= 0 && !candidates[chosen].Seen)
            {
                LastEdgeSeen = false;
                LastUnseenUsable = candidates.Count(c => c.Dry && c.Reachable && !c.Seen);
                // spots holds every ring tried so far. This ring's spots are the last
                // candidates.Count entries.
                return spots[spots.Count - candidates.Count + chosen];
            }
            rings.Add(candidates);
        }
        var usable = rings.Sum(r => r.Count(c => c.Dry && c.Reachable && !c.Seen));
        var pick = ArrivalSpot.Choose(rings, founding);
        if (pick >= 0)
        {
            // The pick indexes both rings flattened in order, which is the same order as spots.
            LastEdgeSeen = rings.SelectMany(r => r).ToList()[pick].Seen;
            LastUnseenUsable = usable;
            if (LastEdgeSeen)
                Log.Info($"A newcomer comes from where a player can see them: no spot out of view has a way in ({usable} usable out of view).");
            return spots[pick];
        }
        Log.Info($"No spot at the colony's edge to walk in from ({unloaded} not loaded, {inWater} in water, {stranded} with no way in): by the Town Hall.");
        return null;
    }

    internal static bool SeenForTest(Vector3 spot) => SeenByAPlayer(spot);

    /// <summary>True when a player within 60 m, looking within 70 degrees of the spot, has a clear line to it at chest,
    /// head or shoulder height.</summary>
    private static bool SeenByAPlayer(Vector3 spot)
    {
        // The mask is built once. A value of 0 means it hasn't been built yet.
        if (s_viewMask == 0)
            s_viewMask = LayerMask.GetMask("piece", "static_solid", "terrain", "Default");
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            var eye = player.GetEyePoint();
            foreach (var height in s_seenHeights)
            {
                var target = spot + Vector3.up * height;
                var toTarget = target - eye;
                // Heights beyond 60 m, or more than 70 degrees off the player's look direction,
                // are skipped before any raycast is made.
                if (toTarget.magnitude > 60f || Vector3.Angle(player.GetLookDir(), toTarget) > 70f) continue;
                if (!Physics.Linecast(eye, target, s_viewMask, QueryTriggerInteraction.Ignore)) return true;
            }
        }
        return false;
    }
    // the nearest point on the pathfinding grid, or the spot itself when there is none
    private static Vector3 OnTheWalkableGround(Vector3 spot)
        => Pathfinding.instance != null && Pathfinding.instance.FindValidPoint(out var valid, spot, 2f, Pathfinding.AgentType.Humanoid) ? valid : spot;

    /// <summary>A walkable point at an offset beside an edge spot; the edge spot itself when there is none.</summary>
    private static Vector3 Beside(Vector3 edge, Vector3 offset)
    {
        // An offset of almost nothing returns the edge itself. This is the first settler, index 0.
        if (offset.sqrMagnitude < 0.01f || ZoneSystem.instance == null) return edge;
        var p = edge + offset; p.y = ZoneSystem.instance.GetGroundHeight(p);
        return Pathfinding.instance != null && Pathfinding.instance.FindValidPoint(out var v, p, 1.5f, Pathfinding.AgentType.Humanoid)
            ? v : edge;
    }

    /// <summary>Takes a newcomer's food, one meal at a time, from the hall's storage; false when it runs out.</summary>
    private bool FeedNewcomer(int items)
    {
        var load = new VikingColonies.Core.CarryLoad();
        for (var i = 0; i < items; i++)
        {
            var name = VikingColonies.Core.Meals.Choose(FoodItems.In(_building.Storage.Contents()));
            // Meals are chosen again for each item, from the storage as it is now. A failed take
            // stops the feeding.
            if (name == null || !_building.Storage.TryTakeItem(name, load, true, false, false)) return false;
        }
        return true;
    }

    // --- bringing a missing resident back ---

    private void MarkDirty(Citizen citizen) => _rosterDirty = true;

    private void RPC_BringBack(long sender, string citizenId)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var name = Roster.Get(citizenId)?.Name ?? "?";
        var refusal = MayBringBack(sender, citizenId);
        // The checks run before the body lookup, so a refused request costs no search.
        if (refusal != null) { Answer(sender, citizenId, name, refusal); return; }
        // first make sure the body isn't still somewhere in the world
        BodyCheck.Ask(citizenId, answer =>
        {
            // The answer can come later. The hall may be gone, or owned by someone else, by then.
            if (this == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;   // the hall is gone or changed hands meanwhile
            // Everything is checked again when the answer comes, because the roster, the keepsakes
            // or the permissions may have changed in the meantime.
            var token = MayBringBack(sender, citizenId) ?? (answer switch
            {
                BodyCheck.Answer.NoAnswer => "$vc_bring_back_try_again",
                BodyCheck.Answer.Found => "$vc_bring_back_found",
                _ => BringBack(citizenId)
            });
            Answer(sender, citizenId, name, token);
        });
    }

    /// <summary>Tells the asker how a bring-back went; a refusal is logged.</summary>
    private void Answer(long sender, string citizenId, string name, string result)
    {
        if (result != "$vc_bring_back_done")
            Log.Event($"Colony {_building.ColonyId}: {name} wasn't brought back ({result})");
        _nview.InvokeRPC(sender, RpcBringBackResult, result, name);
    }

    /// <summary>
    /// Null for a missing resident with a valid keepsake the sender may bring back now; else a UI token key.
    /// </summary>
    private string MayBringBack(long sender, string citizenId)
    {
        if (!ColonyPermissions.SenderMayManage(_building, sender)) return "$vc_not_your_colony";
        if (ColonyDeaths.IsDead(citizenId)) return "$vc_bring_back_dead";
        var entry = Roster.Get(citizenId);
        var snap = CitizenRecord.Decode(Keepsakes.Get(citizenId));
        if (entry == null || !entry.IsMissing || snap.Id != citizenId) return "$vc_bring_back_none";
        // A missing resident can be brought back only after the wait that
        // ColonyRoster.MayBringBack sets from the day they went missing.
        if (!ColonyRoster.MayBringBack(entry, Today())) return "$vc_bring_back_wait";
        // a body already out, or known to be somewhere in this world
        if (Citizen.All.Any(c => c != null && c.Id == citizenId) || Citizen.BodyKnown(citizenId)) return "$vc_bring_back_found";
        return null;
    }

    private static int Today()
    {
        return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    }

    /// <summary>Spawns the resident again at the hall from their keepsake.</summary>
    private string BringBack(string citizenId)
    {
        var snap = CitizenRecord.Decode(Keepsakes.Get(citizenId));
        if (snap.Id != citizenId) return "$vc_bring_back_none";
        // Life goes up by one on each return, and the counted life is stored in the keepsake
        // below.
        snap.Life++;
        var home = transform.position;
        var offset = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 3f;
        var body = CitizenPrefab.Spawn(home + offset + Vector3.up * 0.5f, Quaternion.identity);
        if (body == null) return "$vc_no_settler_body";
        body.InitRestored(snap, _building.ColonyId, home);
        if (_nview != null && _nview.IsValid() && _nview.IsOwner())
        {
            var keepsakes = Keepsakes.Decode(_nview.GetZDO().GetString(KeepsakesKey, ""));
            if (keepsakes.Set(citizenId, Keepsake.Of(snap))) _nview.GetZDO().Set(KeepsakesKey, keepsakes.Encode());
        }
        Record("returned", snap.Name);
        Log.Event($"Colony {_building.ColonyId}: {snap.Name} was brought back from the Town Hall's keepsake");
        _rosterDirty = true;
        return "$vc_bring_back_done";
    }

    private void RPC_BringBackResult(long sender, string token, string name)
    {
        Windows.Reply(SafeText.Format(Localization.instance.Localize(token), name));
    }

    /// <summary>Backdates a missing entry by some days, so the wait can be checked in tests.</summary>
    internal void BackdateMissingForTest(string citizenId, int days)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var roster = Roster;
        var entry = roster.Get(citizenId);
        if (entry == null || !entry.IsMissing) return;
        entry.MissingSinceDay -= days;
        _nview.GetZDO().Set(RosterKey, roster.Encode());
    }

    /// <summary>Drops one entry, or all missing entries, at once for tests. Returns how many were removed.</summary>
    internal int ForgetForTest(string citizenId = null)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return 0;
        var roster = Roster;
        // With no id, every missing entry is pruned at once. MaxValue as the day and a wait of 0
        // make every missing entry past due.
        var removed = citizenId != null
            ? (roster.Remove(citizenId) ? 1 : 0)
            : roster.PruneMissing(int.MaxValue, 0);
        if (removed > 0) _nview.GetZDO().Set(RosterKey, roster.Encode());
        return removed;
    }

    /// <summary>Drops a dead resident's roster entry.</summary>
    private void OnCitizenDied(Citizen citizen)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (citizen.Record.ColonyId != _building.ColonyId) return;
        var roster = Roster;
        if (roster.Remove(citizen.Record.Id)) _nview.GetZDO().Set(RosterKey, roster.Encode());
    }

    private static GroundPoint Ground(Vector3 v) => new(v.x, v.z);

    private static bool AreaLoaded(float[] pos)
    {
        return pos != null && pos.Length == 3 && ZNetScene.instance != null
            && ZNetScene.instance.IsAreaReady(Citizen.ToVector3(pos));
    }

    // --- the colony's fallen, and their return ---

    public FallenList Fallen
    {
        get
        {
            if (_nview == null || !_nview.IsValid()) return new FallenList();
            var zdo = _nview.GetZDO();
            if (_fallen == null || zdo.DataRevision != _fallenRevision)
            {
                _fallen = FallenList.Decode(zdo.GetString("vc_fallen", ""));
                _fallenRevision = zdo.DataRevision;
            }
            return _fallen;
        }
    }
    private FallenList _fallen;
    private uint _fallenRevision;
    private const string RpcFallen = "vc_Fallen";

    /// <summary>Asks the hall's owner to remember a fallen settler with the colony.</summary>
    public void RecordFallen(FallenLine line)
    {
        if (_nview == null || !_nview.IsValid() || line == null) return;
        var list = new FallenList();
        // A line that the list refuses is never sent.
        if (!list.Add(line)) return;
        _nview.InvokeRPC(RpcFallen, list.Encode());
    }

    private void RPC_Fallen(long sender, string text)                 // the owner's copy keeps the zdo
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
        var line = FallenList.Decode(text).Lines.FirstOrDefault();
        // The owner checks the line against a known death of that id and this colony. A line from
        // a settler who didn't die is dropped.
        var line2 = FallenChecks.Checked(line, _building.ColonyId, line != null && ColonyDeaths.IsDead(line.Id));
        if (line2 == null) { Log.Info($"Colony {_building.ColonyId}: a fallen line for '{line?.Name}' wasn't taken (no death known by that id, or not as the game sends it)"); return; }
        var list = FallenOrSaga();
        if (!list.Add(line2)) return;
        SaveFallen(list);
        Log.Event($"Colony {_building.ColonyId}: {line2.Name} is remembered among the fallen (day {line2.Day}" + (line2.Record.Length > 0 ? ", to return" : "") + ")");
    }

    /// <summary>Tests: a fallen line kept on the owner's copy as it is, without the check against a known death.</summary>
    internal void FallenForTest(FallenLine line)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || line == null) return;
        var list = FallenOrSaga();
        if (list.Add(line)) SaveFallen(list);
    }

    /// <summary>The saved list of the fallen, or, before one is saved, the list drawn from the saga.</summary>
    private FallenList FallenOrSaga() => FallenList.IsSaved(_nview.GetZDO().GetString("vc_fallen", "")) ? Fallen : VikingColonies.Core.FallenList.FromSaga(Saga);

    /// <summary>
    /// The cache is cleared, so the next read decodes what was just written.
    /// </summary>
    private void SaveFallen(FallenList list) { _nview.GetZDO().Set("vc_fallen", list.Encode()); _fallen = null; }

    private void CheckFallen()
    {
        // the first check saves the list drawn from the saga
        var started = !FallenList.IsSaved(_nview.GetZDO().GetString("vc_fallen", ""));
        var list = FallenOrSaga();
        var changed = started;
        // memorial stones of this colony add their words to the list
        foreach (var stone in VikingColonies.Colony.MemorialStone.All)
            if (stone != null && stone.IsValid && stone.ColonyId == _building.ColonyId)
                changed |= list.MergeFrom(stone.Words);
        if (changed) SaveFallen(list);
        TryReturn();
    }

    /// <summary>
    /// By day, lets the next fallen settler due return to the colony, walking in like a newcomer,
    /// while the colony is under its settler cap.
    /// </summary>
    private void TryReturn()
    {
        if (!ColonyConfig.FallenReturn.Value) return;
        if (EnvMan.instance == null || ZNet.instance == null || !EnvMan.IsDay() || !CitizenPrefab.Available) return;
        var now = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        var zdo = _nview.GetZDO();
        var needs = Needs();
        var rules = NewcomerRules;
        var list = Fallen;
        // Returns happen at most one a day, start after FallenReturnDays, and only while the
        // settler count is below the lower of the two caps.
        var due = list.NextBack(now, ColonyConfig.FallenReturnDays.Value, true,
            zdo.GetInt("vc_fallen_back_day", -1), needs.Settlers,
            System.Math.Min(rules.MaxSettlers, rules.HallSettlers));
        if (due == null) return;
        var rec = CitizenRecord.Decode(due.Record);
        if (string.IsNullOrEmpty(rec.Name))
        {
            // a record that can't be read: they never come back, and aren't tried again
            Log.Warn($"Colony {_building.ColonyId}: {due.Name}'s way back can't be read; they stay among the fallen");
            // The record is emptied and saved, so this one is never picked again.
            due.Record = "";
            SaveFallen(list);
            return;
        }
        var at = transform.position;
        var edge = ColonyConfig.NewcomersWalkIn.Value ? EdgeSpot(founding: false) : null;
        var pos = (edge.HasValue ? edge.Value : at + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 3f) + Vector3.up * 0.5f;
        var citizen = CitizenPrefab.Spawn(pos, Quaternion.identity);
        if (citizen == null) return;
        // The returned settler gets a new id. A death recorded under the old id then doesn't stop
        // them.
        var restored = FallenReturn.Restore(rec, System.Guid.NewGuid().ToString("N"), now);
        citizen.InitRestored(restored, _building.ColonyId, at);
        if (edge.HasValue) citizen.MarkArriving(true);
        list.MarkReturned(due.Key, now);                       // the same one, not another of the same name
        zdo.Set("vc_fallen_back_day", now);
        SaveFallen(list);
        Record("fallenback", restored.Name);
        Log.Event($"Colony {_building.ColonyId}: {restored.Name} returned from beyond the veil (died on day {due.Day}, back on day {now})");
        _rosterDirty = true;
    }

    /// <summary>When the hall is destroyed, the fallen still waiting to return are lost with it (logged).</summary>
    private void OnCampDestroyed()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null) return;
        foreach (var line in Fallen.Lines.Where(l => !l.Returned && l.Record.Length > 0))
            Log.Event($"Colony {_building.ColonyId}: the camp is gone, and {line.Name}'s return with it");
    }
}
