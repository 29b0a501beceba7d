/*
 * Checks at start-up that the game members the mod patches or reads by name still exist, and logs
 * each one that is missing. A fixed table of entries, built by small factory methods, records for
 * each member its type, its name, what kind of member it is and which features depend on it. Run
 * looks up every entry through Harmony's AccessTools and sorts the misses into feature parts and
 * test-tool-only parts. It then logs one line per miss, one per start-up failure recorded
 * elsewhere, and a closing summary. Missing and MissingForTests are refilled on each run, while
 * StartupFailures is only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VikingColonies
{
// ------------------------------------------------------------------------------------------
// Looks up every part of the game's own code that the mod patches or reads by name, and logs
// what is missing. The report is advisory: a missing part only means that part of the mod
// won't work until it is updated.
// ------------------------------------------------------------------------------------------
internal static class GameCheck
{
    // A part whose features are all test tools is reported at Event rather than Warn level.
    internal static bool TestToolOnly(string feature)
    {
        // The text must end in one of the two test-tool markers and must not contain "; also ".
        // For example, "vc_speed (a test tool)" is test-only, but "the cook working the cooking
        // stations; ...; also the cook test, the kitchen test (test tools)" is not, because a real
        // feature comes before "; also". Null is not test-only.
        return feature != null && !feature.Contains("; also ")
            && (feature.EndsWith("(a test tool)") || feature.EndsWith("(test tools)"));
    }
    /// <summary>
    /// One entry to look up. Flags left at their default mean a field lookup by name. IsProperty
    /// wins over IsMethod, and TypeOnly wins over both. A null Type, from a type name or nested
    /// type that did not resolve, always counts as missing.
    /// </summary>
    private struct Part
    {
        public Type Type;                // the type itself
        public string TypeName;          // the name shown in the log, when set
        public string Name;
        public bool IsMethod;
        public Type[] Args;              // method parameter types; null takes the first overload
        public string Feature;           // which parts of the mod depend on it
        public Type FieldType;           // also check the field's type, when set
        public bool IsProperty;          // check among the properties, not the fields
        public bool TypeOnly;            // the name is a type on its own, not a member of one
    }

    /// <summary>
    /// The entries are built when GameCheck is first used, and their order is the order of the log
    /// lines. Named, Inner and InnerType entries resolve their types here, so a type that is gone
    /// shows up as a null Type and is reported, not thrown. Entries may repeat a member under
    /// another feature, and each copy is checked and reported on its own.
    /// </summary>
    private static readonly Part[] s_parts =
    {
        Field  (typeof(BaseAI), "m_path", "settlers looking ahead for doors and getting unstuck"),
        Field  (typeof(BaseAI), "m_lastFindPathTime", "settlers finding a new way at once"),
        Field  (typeof(BaseAI), "m_lastFindPathTarget", "settlers looking ahead for doors"),
        Method (typeof(BaseAI), "FindPath", "settlers going round burning fires, and ways that loop out of their tile of the walking map"),
        Method (typeof(Pathfinding), "GetSettings", "settlers going round burning fires"),
        Named  ("Pathfinding+AgentSettings", "m_build", false, "settlers going round burning fires"),
        Named  ("Pathfinding+AgentSettings", "m_areaMask", false, "settlers going round burning fires"),
        Field  (typeof(Character), "m_maxAirAltitude", "no fall damage when a settler is moved out or recalled"),
        Field  (typeof(Character), "m_lastHit", "the cause of a settler's death"),
        Method (typeof(Character), "CheckDeath", "settlers knocked out, not killed, in a colony's first days"),
        Method (typeof(Character), "RPC_Damage", "nothing hurts a knocked-out settler"),
        Method (typeof(Character), "ApplyDamage", "nothing hurts a knocked-out settler (fire too)"),
        Method (typeof(BaseAI), "IsEnemy", "monsters leave a knocked-out settler", typeof(Character), typeof(Character)),
        Method (typeof(Player), "Interact", "E helps a knocked-out settler up"),
        Method (typeof(MonsterAI), "UpdateTarget", "a monster leaves colony chests"),
        Field  (typeof(MonsterAI), "m_targetStatic", "a monster leaves colony chests"),
        Method (typeof(EffectArea), "IsPointInsideArea", "a settler down by a fire put clear of it"),
        Field  (typeof(Humanoid), "m_rightItem", "what a settler holds when they fight off a weak creature"),
        Field  (typeof(PrivateArea), "m_allAreas", "doors in warded areas and colony permissions"),
        Method (typeof(PrivateArea), "IsEnabled", "doors in warded areas"),
        Method (typeof(PrivateArea), "IsInside", "doors in warded areas and colony permissions"),
        Method (typeof(PrivateArea), "IsPermitted", "doors in warded areas and colony permissions"),
        Field  (typeof(PrivateArea), "m_piece", "doors in warded areas and colony permissions"),
        Field  (typeof(Inventory), "m_height", "hut chests growing with their level"),
        Method (typeof(Container), "Load", "settlers' deliveries in multiplayer"),
        Field  (typeof(Chat), "m_hideTimer", "settler deaths shown in chat"),
        Typed  (typeof(Chat), "m_npcTexts", typeof(List<Chat.NpcText>), "settlers' speech bubbles (their look, kept apart, faded by distance)"),
        Method (typeof(Chat), "UpdateNpcTexts", "settlers' speech bubbles kept apart, faded by distance and hidden behind walls"),
        Field  (typeof(EnemyHud), "m_huds", "settlers' speech bubbles sitting just above their name"),
        Field  (typeof(InventoryGui), "m_currentContainer", "settler cairns"),
        Field  (typeof(Minimap), "m_pins", "map pins for settler cairns"),
        Field  (typeof(Player), "m_placementGhost", "the placement outline and colony rings"),
        Field  (typeof(Player), "m_placementStatus", "the placement colour of huts"),
        Method (typeof(Player), "SetPlacementGhostValid", "the placement colour of huts"),
        Field  (typeof(Player), "m_buildPieces", "the placement outline"),
        Field  (typeof(WearNTear), "s_rayMask", "the builder's support check"),
        Field  (typeof(WearNTear), "m_renderers", "the guard post's looks (vc_gpost look)"),
        Method (typeof(WearNTear), "GetHighlightRenderers", "the guard post's looks (vc_gpost look)"),
        Field  (typeof(WearNTear), "s_terrainLayer", "the builder's support check"),
        Field  (typeof(WearNTear), "m_support", "the builder's support check"),
        Method (typeof(WearNTear), "GetMaterialProperties", "the builder's support check"),
        Field  (typeof(Pickable), "m_nview", "the forager"),
        Field  (typeof(Game), "m_timeScale", "vc_speed (a test tool)"),
        Field  (typeof(Character), "m_animator", "settlers sitting, lying and gesturing"),
        Field  (typeof(Character), "m_zanim", "settlers sitting, lying and gesturing"),
        Method (typeof(Humanoid), "ShowHandItems", "settlers taking their tool out again after sitting"),
        Field  (typeof(Character), "m_blocking", "guards holding their shield up"),
        Field  (typeof(Humanoid), "m_attackDrawTime", "guards drawing their bow"),
        Typed  (typeof(ZNetScene), "m_instances", typeof(Dictionary<ZDO, ZNetView>), "fast world scans (the slow way is used instead: settlers may make the game stutter)"),
        Field  (typeof(EnemyHud), "m_huds", "settlers' name tags over their head when seated or lying"),
        Method (typeof(EnemyHud), "UpdateHuds", "settlers' name tags over their head when seated or lying"),
        Inner  (typeof(EnemyHud), "HudData", "m_gui", "settlers' name tags over their head when seated or lying"),
        Inner  (typeof(EnemyHud), "HudData", "m_character", "settlers' name tags over their head when seated or lying"),
        Field  (typeof(Pathfinding), "m_tiles", "vc_perf's walking map (a test tool)"),
        Method (typeof(Tameable), "Tame", "vc_standfire's tame Boar (a test tool)"),
        Method (typeof(Localization), "SetupLanguage", "the Language setting and a player's own translation file"),
        Typed  (typeof(Localization), "m_translations", typeof(Dictionary<string, string>), "the Language setting and a player's own translation file"),
        Field  (typeof(Localization), "m_cache", "the Language setting and a player's own translation file showing at once"),
        Method (typeof(FejdStartup), "SetupGui", "a player's own translation file after a return to the main menu (Jötunn puts its words in again there)"),
        Named  ("Jotunn.Managers.LocalizationManager", "LoadAndSetupModLanguages", true, "vc_lang reapply, Jötunn's main-menu re-apply of our texts (a test tool)"),
        Named  ("UnifiedPopup", "IsVisible", true, "the test runner naming a popup (a test tool)"),
        Named  ("UnifiedPopup", "instance", false, "the test runner naming a popup (a test tool)"),
        Named  ("UnifiedPopup", "headerText", false, "the test runner naming a popup (a test tool)"),
        Named  ("UnifiedPopup", "bodyText", false, "the test runner naming a popup (a test tool)"),
        Prop   (typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries", "old settings moved to their new names"),
        Method (typeof(CookingStation), "GetSlot", "the cook working the cooking stations; the hall knowing what cooks on its stations; also the cook test, the kitchen test (test tools)"),
        Field  (typeof(CookingStation), "m_nview", "the cook working the cooking stations"),
        Method (typeof(Humanoid), "SetupEquipment", "settlers' pastimes (archery and the like)"),
        Field  (typeof(Humanoid), "m_chestItem", "settlers' outfits"),
        Field  (typeof(Humanoid), "m_currentAttack", "settlers' pastimes (archery and the like); also the weak creatures test (a test tool)"),
        Field  (typeof(Humanoid), "m_helmetItem", "settlers' outfits"),
        Field  (typeof(Humanoid), "m_hiddenRightItem", "the farmer's tool in hand (only the hand is looked at without it); also the gear test (a test tool)"),
        Field  (typeof(Humanoid), "m_legItem", "settlers' outfits"),
        Field  (typeof(Humanoid), "m_shoulderItem", "settlers' outfits"),
        Field  (typeof(PieceTable), "m_availablePiecesByCategory", "the build menu hiding colony pieces until their hut is there"),
        Method (typeof(Player), "UpdatePlacementGhost", "raising and lowering a hut's outline before it is placed"),
        Field  (typeof(Player), "m_noPlacementCost", "taking a camp down with the hammer"),
        Field  (typeof(Player), "m_removeRayMask", "taking a camp down with the hammer"),
        Field  (typeof(Player), "m_shownTutorials", "Hugin's colony tips; also vc_hugin, the self-test (test tools)"),
        Field  (typeof(Raven), "m_tempTexts", "Hugin's colony tips"),
        Field  (typeof(UITooltip), "m_current", "tooltips in the colony windows"),
        Field  (typeof(UITooltip), "m_hovered", "tooltips in the colony windows"),
        Field  (typeof(UITooltip), "m_showTimer", "tooltips in the colony windows"),
        Field  (typeof(UITooltip), "m_tooltip", "tooltips in the colony windows"),
        Field  (typeof(VisEquipment), "m_chestItemInstances", "settlers' outfit colours"),
        Field  (typeof(WearNTear), "m_bounds", "the builder's support check"),
        Field  (typeof(WearNTear), "m_supportColliders", "the builder's support check"),
        Field  (typeof(WearNTear), "m_supportValue", "the builder's support check"),
        Method (typeof(CookingStation), "HaveDoneItem", "the cook taking finished food off the cooking stations"),
        Method (typeof(CookingStation), "GetFuel", "the cook adding fuel to the cooking stations"),
        Named  ("LRUCache`1", "EvictAll", true, "a player's own translation file showing at once"),
        Inner  (typeof(EnemyHud), "HudData", "m_name", "settlers' speech bubbles sitting just above their name"),
        Inner  (typeof(WearNTear), "BoundData", "m_pos", "the builder's support check"),
        Inner  (typeof(WearNTear), "BoundData", "m_rot", "the builder's support check"),
        Inner  (typeof(WearNTear), "BoundData", "m_size", "the builder's support check"),
        Field  (typeof(Pathfinding), "m_queuedAreas", "the walk tests (a test tool)"),
        Field  (typeof(Pathfinding), "m_edgeBuildQueue", "the walk tests (a test tool)"),
        Field  (typeof(Pathfinding), "m_linkRemoveQueue", "the walk tests (a test tool)"),
        Field  (typeof(Pathfinding), "m_tileRemoveQueue", "the walk tests (a test tool)"),
        Inner  (typeof(Pathfinding), "NavMeshTile", "m_tile", "the walking map test and vc_watch (test tools)"),
        Inner  (typeof(Pathfinding), "NavMeshTile", "m_buildTime", "the walking map test and vc_watch (test tools)"),
        Inner  (typeof(Pathfinding), "NavMeshTile", "m_pokeTime", "the walking map test and vc_watch (test tools)"),
        Inner  (typeof(Pathfinding), "NavMeshTile", "m_links1", "the walking map test and vc_watch (test tools)"),
        Inner  (typeof(Pathfinding), "NavMeshTile", "m_links2", "the walking map test and vc_watch (test tools)"),
        Field  (typeof(PieceTable), "m_categories", "vc_ui (a test tool)"),
        Field  (typeof(PieceTable), "m_categoryLabels", "vc_ui (a test tool)"),
        Method (typeof(FejdStartup), "OnStartGame", "auto-start into a test world (a test tool)"),
        Method (typeof(FejdStartup), "SetSelectedProfile", "auto-start into a test world (a test tool)", typeof(string)),
        Method (typeof(FejdStartup), "OnCharacterStart", "auto-start into a test world (a test tool)"),
        Method (typeof(FejdStartup), "UpdateWorldList", "auto-start into a test world (a test tool)", typeof(bool)),
        Method (typeof(FejdStartup), "SetSelectedWorld", "auto-start into a test world (a test tool)", typeof(int), typeof(bool)),
        Method (typeof(FejdStartup), "OnWorldStart", "auto-start into a test world (a test tool)"),
        Method (typeof(FejdStartup), "SetServerToJoin", "a test game joining a test server (a test tool)", typeof(ServerJoinData)),
        Method (typeof(FejdStartup), "JoinServer", "a test game joining a test server (a test tool)"),
        Method (typeof(World), "GetCreateWorld", "a test server's world on the runner's land (a test tool)"),
        Method (typeof(World), "GenerateSeed", "a test server's world on the runner's land (a test tool)"),
        Method (typeof(ZSteamMatchmaking), "VerifySessionTicket", "join2's second test game on the runner's own server (a test tool)"),
        Method (typeof(ZNet), "IsPasswordDialogShowing", "a test game joining a test server (a test tool)"),
        Method (typeof(ZNet), "OnPasswordEntered", "a test game joining a test server (a test tool)", typeof(string)),
        Field  (typeof(FejdStartup), "m_profiles", "auto-start into a test world (a test tool)"),
        Field  (typeof(FejdStartup), "m_worlds", "auto-start into a test world (a test tool)"),
        Field  (typeof(PlayerProfile), "m_playerID", "a run's second game as a player of its own (a test tool)"),
        Prop   (typeof(ZoneSystem), "LocationsGenerated", "the flat test world (a test tool)"),
        Method (typeof(ZoneSystem), "GetLocation", "the flat test world (a test tool)", typeof(string)),
        Method (typeof(ZoneSystem), "RegisterLocation", "the flat test world (a test tool)", typeof(ZoneSystem.ZoneLocation), typeof(UnityEngine.Vector3), typeof(bool)),
        Field  (typeof(ZoneSystem), "m_locationInstances", "the flat test world (a test tool)"),
        Field  (typeof(ZoneSystem), "m_locationIcons", "the flat test world (a test tool)"),
        Field  (typeof(ZoneSystem), "m_generateLocationsProgress", "the flat test world (a test tool)"),
        Inner  (typeof(ZoneSystem), "LocationInstance", "m_location", "the flat test world (a test tool)"),
        Inner  (typeof(ZoneSystem), "LocationInstance", "m_position", "the flat test world (a test tool)"),
        Inner  (typeof(ZoneSystem), "LocationInstance", "m_placed", "the flat test world (a test tool)"),
        Field  (typeof(Game), "m_playerProfile", "the flat test world (a test tool)"),
        Field  (typeof(Game), "m_requestRespawn", "the flat test world (a test tool)"),
        Field  (typeof(Game), "m_respawnWait", "the flat test world (a test tool)"),
        Field  (typeof(TerrainComp), "m_width", "the flat test world (a test tool)"),
        Field  (typeof(TerrainComp), "m_levelDelta", "the flat test world (a test tool)"),
        Field  (typeof(TerrainComp), "m_smoothDelta", "the flat test world (a test tool)"),
        Field  (typeof(TerrainComp), "m_modifiedHeight", "the flat test world (a test tool)"),
        Method (typeof(BaseAI), "SetAlerted", "the knocked-out tests, the first days test, the fire test, the troll door test, the weak creatures test (test tools)", typeof(bool)),
        Method (typeof(Beehive), "CheckBiome", "the hive test (a test tool)"),
        Method (typeof(Beehive), "GetHoneyLevel", "the hive test (a test tool)"),
        Method (typeof(Beehive), "HaveFreeSpace", "the hive test (a test tool)"),
        Method (typeof(Character), "UpdateEyeRotation", "vc_hoe (a test tool)"),
        Field  (typeof(Character), "m_lookYaw", "vc_hoe (a test tool)"),
        Field  (typeof(Character), "m_visual", "vc_preview's pictures (a test tool)"),
        Method (typeof(CookingStation), "IsFireLit", "the cook seeing a cooking station's fire lit; also vc_build stations (a test tool)"),
        Method (typeof(CookingStation), "SetSlot", "the cook test (a test tool)"),
        InnerType(typeof(CookingStation), "Status", "the cook test (a test tool)"),
        Field  (typeof(CraftingStation), "m_haveFire", "vc_build stations (a test tool)"),
        Method (typeof(MonsterAI), "SetAlerted", "the guard test (a test tool)"),
        Field  (typeof(MonsterAI), "m_beenAtLastPos", "the troll door test (a test tool)"),
        Field  (typeof(MonsterAI), "m_lastKnownTargetPos", "the troll door test (a test tool)"),
        Field  (typeof(MonsterAI), "m_targetCreature", "the knocked-out tests, the first days test, the fire test, the guard test, the troll door test, the weak creatures test (test tools)"),
        Method (typeof(Pathfinding), "GetTile", "the walking map test (a test tool)"),
        Field  (typeof(Pathfinding), "m_buildOperation", "the walk tests (a test tool)"),
        Field  (typeof(Pathfinding), "m_buildTile", "the walking map test (a test tool)"),
        Field  (typeof(Pathfinding), "m_tileSize", "the walking map test, the walk tests (test tools)"),
        Method (typeof(Player), "TakeInput", "vc_hoe (a test tool)"),
        Method (typeof(Player), "UpdateAvailablePiecesList", "vc_scarecrow (a test tool)"),
        Field  (typeof(Player), "m_hoveringCreature", "vc_pose (a test tool)"),
        Field  (typeof(Player), "m_knownRecipes", "vc_scarecrow (a test tool)"),
        Field  (typeof(Player), "m_lookPitch", "the test commands' camera, vc_hoe (test tools)"),
        Field  (typeof(Player), "m_lookYaw", "the test commands' camera (a test tool)"),
        Field  (typeof(Player), "m_maxPlaceDistance", "vc_hoe (a test tool)"),
        Field  (typeof(Player), "m_placePressedTime", "vc_hoe (a test tool)"),
        Field  (typeof(Player), "m_placeRayMask", "vc_hoe (a test tool)"),
        Field  (typeof(Player), "m_placeRotation", "vc_house (a test tool)"),
        Method (typeof(PrivateArea), "AddPermitted", "the second player test (a test tool)"),
        Method (typeof(Raven), "IsAway", "vc_hugin (a test tool)"),
        Method (typeof(Raven), "IsFlying", "vc_hugin (a test tool)"),
        Method (typeof(Raven), "IsSpawned", "vc_hugin, the walk tests (test tools)"),
        Field  (typeof(Raven), "m_currentText", "vc_hugin (a test tool)"),
        Field  (typeof(Raven), "m_groundObject", "vc_hugin (a test tool)"),
        Field  (typeof(Raven), "m_hasTalked", "vc_hugin, the walk tests (test tools)"),
        Field  (typeof(Turret), "m_target", "the guard test, vc_turret (test tools)"),
        Field  (typeof(Turret), "m_updateTargetTimer", "the guard test (a test tool)"),
        Field  (typeof(VisEquipment), "m_currentChestItemHash", "the outfit test (a test tool)"),
        Field  (typeof(VisEquipment), "m_currentHelmetItemHash", "the outfit test (a test tool)"),
        Field  (typeof(VisEquipment), "m_currentLegItemHash", "the outfit test (a test tool)"),
        Field  (typeof(VisEquipment), "m_currentShoulderItemHash", "the outfit test (a test tool)"),
        Method (typeof(WearNTear), "GetSupportColorValue", "vc_preview's pictures (a test tool)"),
        Prop   (typeof(ZDO), "Owner", "vc_peer, the second player (a test tool)"),
        Method (typeof(ZDO), "SetOwnerInternal", "vc_peer, the second player (a test tool)"),
        Field  (typeof(ZDOMan), "m_sessionID", "vc_peer, the second player (a test tool)"),
        Field  (typeof(ZNet), "m_isServer", "vc_peer, the second player (a test tool)"),
        Field (typeof(ZNet), "m_peers", "vc_peer, the second player (a test tool)"),
        Typed (typeof(ZRpc), "m_sentData", typeof(int), "vc_netstat, what a camp sends (a test tool)"),
        Typed (typeof(ZRpc), "m_recvData", typeof(int), "vc_netstat, what a camp sends (a test tool)"),
        Typed (typeof(ZDOMan), "m_statTimer", typeof(float), "vc_netstat, what a camp sends (a test tool)"),
        Method (typeof(ZRoutedRpc), "GetServerPeerID", "vc_peer, the second player (a test tool)"),
        Method (typeof(ZRoutedRpc), "HandleRoutedRPC", "vc_peer, the second player (a test tool)"),
        Method (typeof(ZRoutedRpc), "RouteRPC", "vc_peer, the second player (a test tool)"),
        Field  (typeof(ZRoutedRpc), "m_id", "vc_peer, the second player (a test tool)"),
    };

    // How many game parts the check looks up.
    public static int Count => s_parts.Length;

    // The parts the last check found missing that the mod's own features need.
    public static readonly List<string> Missing = new List<string>();
    // The missing parts whose features are all test tools, kept apart from the mod's own.
    public static readonly List<string> MissingForTests = new List<string>();
    // The start-up parts that failed, logged by Run.
    public static readonly List<string> StartupFailures = new List<string>();

    /// <summary>
    /// Can run more than once; each run rebuilds both missing lists from scratch and does not
    /// change the table.
    /// </summary>
    public static void Run()
    {
        // StartupFailures is deliberately not cleared; it is filled elsewhere, and this method
        // only reports it.
        Missing.Clear();
        MissingForTests.Clear();
        foreach (Part part in s_parts)
        {
            bool found;
            try
            {
                // The checks are tried in order. For a TypeOnly entry, a resolved nested type is
                // enough. A property is looked up by name. A method with no Args is looked up by
                // name, and with Args by those exact parameter types. A field must exist, and when
                // FieldType is set its type must be exactly that, so Typed(ZRpc, "m_sentData",
                // typeof(int)) counts as missing if the field becomes a long.
                found = part.Type != null
                     && (part.TypeOnly
                      ? true
                      : part.IsProperty
                      ? AccessTools.Property(part.Type, part.Name) != null
                      : part.IsMethod
                      ? AccessTools.Method(part.Type, part.Name, part.Args) != null
                      : AccessTools.Field(part.Type, part.Name) is FieldInfo f &&
                        (part.FieldType == null || f.FieldType == part.FieldType));
            }
            catch (Exception) { found = false; }
            // Any exception from a lookup counts as missing, so one failed lookup cannot stop the
            // rest of the check.
            if (!found)
            {
                // The log name prefers TypeName, so an entry whose type did not resolve is still
                // named, for example "LRUCache`1.EvictAll" or "WearNTear.BoundData.m_pos",
                // followed by its feature text in brackets.
                string name = (part.TypeName ?? part.Type?.Name) + "." + part.Name
                            + " (" + part.Feature + ")";
                // Test-only misses go to MissingForTests and are logged at Event level. All others
                // go to Missing and get a warning, so a missing test-tool part does not look like
                // a broken feature.
                if (TestToolOnly(part.Feature)) MissingForTests.Add(name);
                else Missing.Add(name);
                // One line per missing part, so the log names each one.
                if (TestToolOnly(part.Feature)) Log.Event("Game check: " + name + " is missing: a test tool that won't work until it is updated.");
                else Log.Warn("Game check: " + name + " is missing. A Valheim update? That part of the mod won't work until it is updated.");
            }
        }
        // One error line is written per recorded start-up failure, before the summary, whatever
        // the lookups found.
        foreach (string f in StartupFailures)
            Log.Error("Game check: a part of the start-up failed: " + f
                    + ". A Valheim update? That part of the mod won't work until it is updated; the rest runs.");
        // The suffix is ", and every part of the start-up ran" when there were no failures, or,
        // for two failures, "; 2 parts of the start-up failed".
        string crashes = StartupFailures.Count == 0
            ? ", and every part of the start-up ran" : $"; {StartupFailures.Count} parts of the start-up failed";
        // Nothing is missing, so a single Event line gives the number of parts checked plus the
        // start-up suffix.
        if (Missing.Count == 0 && MissingForTests.Count == 0)
        {
            Log.Event($"Game check: all {s_parts.Length} game parts the mod reads were found" + crashes);
            return;
        }
        // Only test-tool parts are missing, so the summary stays at Event level and gives their
        // count.
        if (Missing.Count == 0)
        {
            Log.Event($"Game check: every game part the mod's features read was found; {MissingForTests.Count} of the test tools' "
                      + $"{s_parts.Length} parts are missing (see the lines above)" + crashes);
            return;
        }
        // At least one feature part is missing. For example, with 3 feature misses and 5 test-tool
        // misses, the line reads "3 of <table size> game parts missing; see the lines above (and 5
        // of the test tools')", followed by the start-up suffix.
        Log.Warn($"Game check: {Missing.Count} of {s_parts.Length} game parts missing; see the lines above"
                 + (MissingForTests.Count > 0 ? $" (and {MissingForTests.Count} of the test tools')" : "") + crashes);
    }

    /// <summary>
    /// A field lookup by name with no type check, so any field type passes.
    /// </summary>
    private static Part Field(Type type, string name, string feature)
    {
        return new Part { Type = type, Name = name, IsMethod = false, Feature = feature };
    }
    private static Part Method(Type type, string name, string feature, params Type[] args)
    {
        // With no parameter types given, Args stays null and the lookup goes by name alone. With
        // types given, as in SetAlerted(bool), only that exact signature counts.
        return new Part { Type = type, Name = name, IsMethod = true, Feature = feature, Args = args != null && args.Length > 0 ? args : null };
    }
    /// <summary>
    /// The type is found from its full name at table build time. For a generic type the name
    /// carries the arity after a backtick, as in "LRUCache`1". With isMethod false the member is
    /// checked as a field.
    /// </summary>
    private static Part Named(string typeName, string name, bool isMethod, string feature)
    {
        // The type is looked up by name; a missing one is reported, never a crash here.
        return new Part { Type = HarmonyLib.AccessTools.TypeByName(typeName), TypeName = typeName, Name = name, IsMethod = isMethod, Feature = feature };
    }
    // An inner class's own field, checked on the inner type found from the one declaring it.
    private static Part Inner(Type outer, string inner, string name, string feature)
    {
        // TypeName is built from outer.Name and the inner name even when the nested type is not
        // found, so the log still names "Outer.Inner.field".
        return new Part { Type = HarmonyLib.AccessTools.Inner(outer, inner), TypeName = outer.Name + "." + inner, Name = name, IsMethod = false, Feature = feature };
    }
    /// <summary>
    /// IsMethod stays false; IsProperty alone sends the check to the properties.
    /// </summary>
    private static Part Prop(Type type, string name, string feature)
    {
        return new Part { Type = type, Name = name, IsProperty = true, Feature = feature };
    }
    private static Part InnerType(Type outer, string inner, string feature)
    {
        // Name holds the nested type's own name, and TypeOnly makes the check pass whenever that
        // type resolved, so the log reads, for example, "CookingStation.Status".
        return new Part { Type = HarmonyLib.AccessTools.Inner(outer, inner), TypeName = outer.Name, Name = inner, TypeOnly = true, Feature = feature };
    }
    private static Part Typed(Type type, string name, Type fieldType, string feature)
    {
        // The field must exist with exactly this type. A subtype or another generic argument
        // counts as missing.
        return new Part { Type = type, Name = name, IsMethod = false, Feature = feature, FieldType = fieldType };
    }
}
}
