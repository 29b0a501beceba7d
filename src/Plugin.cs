/*
 * Starts the mod when BepInEx loads the plugin. The settings are bound first, as a step of their
 * own, and only if that succeeds is every other part wrapped as a named StartupStep and run. Those
 * parts are text and key registration, event subscriptions that register pieces and settlers once
 * Jotunn's vanilla prefabs exist, a Harmony hook for every type in the assembly, Unity components
 * on the plugin's own GameObject, and the console commands. Their failures are kept in
 * GameCheck.StartupFailures, and GameCheck.Run comes last. One Harmony instance, named by the
 * plugin GUID, is used by Hook and handed to the test-server step, and OnDestroy removes the
 * patches made under that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools;
using VikingColonies.Gui;
using VikingColonies.Visuals;

namespace VikingColonies
{
    /// <summary>
    /// Jotunn's network check requires the mod on every connected side, with versions matching up
    /// to the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "welvobex.vikingcolonies";
        public const string PluginName = "VikingColonies";
        public const string PluginVersion = "1.9.0";

        /// <summary>
        /// Set at the very start of Awake, before any step runs, so it is set even when the
        /// settings fail and the rest never starts.
        /// </summary>
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// Created before the settings step, so it exists whenever Awake has run, including when
        /// startup stops early.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony(PluginGuid);

            // Each part is its own step: if one can't start, the mod says which part.
            var settingsLoaded = StartupSteps.Run(new[]
            {
                new StartupStep("settings", "the mod's settings", () => ColonyConfig.Bind(Config))
            });
            // StartupSteps.Run hands back the failures of the steps it ran; an empty list means
            // the settings were bound, and the first entry is the text reported otherwise.
            if (settingsLoaded.Count > 0)
            {
                // No settings — nothing else is started.
                Log.Error("VikingColonies " + PluginVersion + " didn't start: " + settingsLoaded[0]);
                return;
            }
            // Order matters only in that these run after the settings. Every entry is an action
            // that has not run yet; StartupSteps.Run calls them later and reports failures under
            // each step's name and description.
            var parts = new List<StartupStep>
            {
                new StartupStep("placement keys", "turning and placing huts",
                    PlacementPatches.RegisterKeys),
                new StartupStep("texts", "the mod's texts", Translations.Register),
                new StartupStep("settler deaths", "settler deaths told to players", SettlerDeaths.Register),
                new StartupStep("pieces and settlers", "the colony's buildings, settlers and the builder's ground work", () =>
                {
                    // This only subscribes; the registering happens when Jotunn raises the event.
                    // A failure inside the handlers therefore comes later and is not a failure of
                    // this step.
                    PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
                    ItemManager.OnItemsRegistered += GroundShaper.Register;
                })
            };
            // Every type in this assembly gets its own hook step, so a type whose patches fail is
            // named in the failure list while the others still get their turn.
            var patchParts = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly);
            foreach (var part in patchParts)
            {
                var patchType = part;
                // The name carries one enclosing class when there is one: a type Inner nested in
                // Outer becomes "hook Outer.Inner", and a top-level type Foo becomes "hook Foo".
                parts.Add(new StartupStep("hook " + (patchType.DeclaringType != null ? patchType.DeclaringType.Name + "." : "") + patchType.Name,
                    "a part of the mod (" + patchType.FullName + ")", () => Hook(patchType)));
            }
            // Gets the plugin's own Harmony instance instead of creating one, so its patches carry
            // the plugin GUID like the hook steps' patches.
            parts.Add(new StartupStep("test server second game",
                "join2's second test game on the runner's own server (a test tool, only when the runner asks)",
                () => TestServerSecondGame.Apply(_harmony)));
            // Each AddPart step attaches its component to the plugin's GameObject when the step
            // runs. The component then lives and dies with the plugin object.
            parts.Add(AddPart<AreaRings>("colony rings"));
            parts.Add(AddPart<FieldOutline>("field outlines"));
            parts.Add(AddPart<BuildOutline>("the placement outline"));
            parts.Add(AddPart<DevRunner>("the test tools' background work"));
            parts.Add(AddPart<WatchdogRunner>("the test tools' watchdog (test worlds, when a test turns it on)"));
            parts.Add(AddPart<ComputerPlayers>("knowing a far player's requests as theirs (the world's host's list of who is at which computer)"));
            parts.Add(AddPart<LeftBehindWatch>("settlers left behind by a moved camp finding the new one (the world's host)"));
            // Every console command is a separate step named "command" plus its class name. A
            // command whose constructor or registration throws is therefore reported by name.
            parts.AddRange(new[]
            {
                Command<SelfTestCommand>(), Command<BuildCommand>(), Command<BlueprintCommand>(),
                Command<ReportCommand>(), Command<GotoCommand>(), Command<ViewCommand>(), Command<DoorsCommand>(), Command<WalkCommand>(), Command<SettlersCommand>(),
                Command<BedsCommand>(), Command<UiCommand>(), Command<SetCommand>(), Command<MovedSettingCommand>(), Command<RemoveCommand>(), Command<KillCommand>(),
                Command<PerfCommand>(), Command<PlaceCommand>(), Command<FindFlatCommand>(), Command<WhereCommand>(), Command<GroundCommand>(), Command<HoeCommand>(),
                Command<BorderTest>(), Command<AreaCommand>(), Command<AreaTestCommand>(), Command<FindRockCommand>(), Command<SpeedCommand>(), Command<QuitCommand>(), Command<ReloadCommand>(),
                Command<WorldCommand>(), Command<PoseCommand>(), Command<DressCommand>(), Command<DeedsCommand>(), Command<LifeTestCommand>(),
                Command<PolishTestCommand>(), Command<SeatTestCommand>(), Command<WalkTestCommand>(),
                Command<WalkWatchCommand>(), Command<CropsCommand>(), Command<ObserveCommand>(),
                Command<WorkerTestCommand>(), Command<GuardTestCommand>(), Command<BynameTestCommand>(), Command<VictoryCommand>(),
                Command<CelebrationTestCommand>(), Command<YuleCommand>(), Command<FallenCommand>(), Command<YuleTestCommand>(),
                Command<OutfitTestCommand>(), Command<HallTestCommand>(), Command<WeakTestCommand>(), Command<FleeFireTestCommand>(), Command<GuardNightCommand>(), Command<FallTestCommand>(), Command<BurnWatchCommand>(), Command<SeatReloadCommand>(), Command<StepsTestCommand>(), Command<MemorialTestCommand>(), Command<GroundFarTestCommand>(), Command<MendTestCommand>(), Command<EmptyCampTestCommand>(), Command<GearTestCommand>(), Command<AxeTreesCommand>(), Command<CampFireTestCommand>(),
                Command<StandFireCommand>(), Command<StandMeasureCommand>(), Command<MapTileTestCommand>(), Command<GuardPostCommand>(), Command<PostLooksCommand>(), Command<GuardWatchCommand>(), Command<GuardRoundsCommand>(), Command<GuardStopCommand>(), Command<SettingsUpdateCommand>(), Command<NearTellTestCommand>(),
                Command<TrollHitsCommand>(), Command<CookTestCommand>(), Command<KitchenTestCommand>(), Command<PastimeTestCommand>(), Command<DancePoleTestCommand>(),
                Command<CreativeTestCommand>(), Command<StorehouseTestCommand>(), Command<OwnPieceTestCommand>(), Command<HiveTestCommand>(), Command<WatchCommand>(), Command<ShotCommand>(), Command<BugReportCommand>(), Command<PieceDumpCommand>(), Command<CoverTestCommand>(), Command<MeshFindCommand>(), Command<SpawnInfoCommand>(), Command<CamCommand>(),
                Command<StampCommand>(), Command<PreviewCommand>(), Command<TurretCommand>(), Command<BuildRunCommand>(), Command<WatchdogCommand>(),
                Command<SeedCommand>(), Command<HuginCommand>(), Command<ScarecrowCommand>(), Command<LookCommand>(), Command<LangCommand>(),
                Command<MomentTestCommand>(), Command<LeftBehindCommand>(), Command<LeftBehindTestCommand>(),
                Command<PeerCommand>(), Command<PeerTestCommand>(), Command<FinitePlaceTestCommand>(), Command<FarOwnerTestCommand>(),
                Command<PadCommand>(), Command<ForageTestCommand>(), Command<DownedProbeCommand>(),
                Command<FirstDaysTestCommand>(), Command<CampWarnTestCommand>(), Command<DangerTestCommand>(),
                Command<QuickStartTestCommand>(), Command<RoomCommand>(), Command<HouseCommand>(), Command<LogRestlessCommand>(), Command<WallTakeCommand>(), Command<StoreWallCommand>(), Command<ExpandTestCommand>(), Command<TrollDoorTestCommand>(), Command<HutLeftTestCommand>(), Command<HouseJobsCommand>(), Command<SettlerLogsTestCommand>(), Command<HouseLevelsCommand>(), Command<PlayersCommand>(),
                Command<NetStatCommand>(), Command<GuardGiveUpCommand>(), Command<GuardFlyerCommand>(), Command<OutsideUpgradeTestCommand>(), Command<MakeWayFireTestCommand>()
            });
            parts.Add(AddPart<SettlerWords>("words above settlers' heads and Hugin's night tip"));
            parts.Add(AddPart<HutSignsView>("signs over huts that need you"));
            parts.Add(AddPart<DoorSignWriter>("the hut's mark on an empty sign by its door"));
            parts.Add(AddPart<FeedbackAsker>("asking once what the player thinks of the mod"));
            parts.Add(AddPart<SettlerBodies>("settlers passing through each other and players instead of shoving"));
            // The list is cleared before the new failures are added, so it holds only this load's
            // failures by the time GameCheck.Run reads it on the next lines.
            GameCheck.StartupFailures.Clear();
            GameCheck.StartupFailures.AddRange(StartupSteps.Run(parts));

            // A null answer, meaning no build revision was written, leaves out the "built from
            // source" line entirely.
            var built = BuildSource();
            if (built != null) Log.Event(PluginName + " built from source " + built);
            Log.Event(PluginName + " " + PluginVersion + " loaded");
            GameCheck.Run();
        }

        // The source revision the DLL was built from, if the build wrote it
        // into the assembly; a copy without it has no line here.
        private static string BuildSource()
        {
            // Only attributes declared on this assembly are searched. The first one keyed
            // "VcSource" with a non-empty value wins, and later ones are never looked at.
            foreach (var attribute in typeof(Plugin).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                var meta = attribute as AssemblyMetadataAttribute;
                if (meta != null && meta.Key == "VcSource" && !string.IsNullOrEmpty(meta.Value))
                    return meta.Value;
            }
            return null;
        }

        /// <summary>
        /// Creates the StartupStep without touching the GameObject; the component is added only
        /// when the step's action runs, so any exception from the component's own Awake surfaces
        /// inside that step.
        /// </summary>
        private StartupStep AddPart<T>(string feature) where T : UnityEngine.Component
        {
            return new StartupStep("component " + typeof(T).Name, feature,
                () => gameObject.AddComponent<T>());
        }

        /// <summary>
        /// new T() is called inside the action, so a command whose constructor throws fails its own
        /// step and not the building of the parts list.
        /// </summary>
        private static StartupStep Command<T>() where T : ConsoleCommand, new()
        {
            return new StartupStep("command " + typeof(T).Name, "a console command",
                () => CommandManager.Instance.AddConsoleCommand(new T()));
        }

        /// <summary>
        /// Turns one type into Harmony patches under the plugin's id. It is called for every type
        /// in the assembly through the hook steps built in Awake.
        /// </summary>
        private void Hook(Type type)
        {
            // A type with no Harmony attribute has no patches; Harmony would otherwise take its own
            // Prepare or Cleanup methods for a patch class's.
            if (!type.IsDefined(typeof(HarmonyAttribute), false)) return;
            // For a patch class, run its static constructor and those of the
            // classes it is nested in before Harmony processes it.
            if (type.IsDefined(typeof(HarmonyPatch), false))
            {
                // Walks outward from the patch class through each enclosing class and forces its
                // static constructor to run now. An exception from one of them is then thrown
                // inside this type's hook step.
                for (Type nestType = type; nestType != null; nestType = nestType.DeclaringType)
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(nestType.TypeHandle);
            }
            // Processed through the shared instance, so OnDestroy's UnpatchAll removes these
            // patches too.
            _harmony.CreateClassProcessor(type).Patch();
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes before registering anything, so the pieces, settlers and cairn are
            // registered at most once even if Jotunn raises the event again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            BuildingPieces.Register();
            CitizenPrefab.Register();
            SettlerCairn.Register();
            // Which blueprint pieces are still placeholder shapes.
            BlueprintLibrary.LogPlaceholderShapes();
        }

        /// <summary>
        /// The null check covers the plugin being destroyed before Awake has created the Harmony
        /// instance.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(PluginGuid);
    }
}
