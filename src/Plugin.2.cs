/*
 * Entry point that BepInEx loads. Awake binds the settings first and gives up if that fails, then
 * builds a list of start-up steps and hands them to StartupSteps.Run, which returns the ones that
 * failed. The steps register keys, texts and death handling, and subscribe to Jotunn events that
 * register prefabs and ground work later. They also apply Harmony patches for every type in the
 * mod's assembly, add components to the plugin's own GameObject and register console commands. The
 * failures are stored in GameCheck.StartupFailures before GameCheck.Run reports them alongside any
 * missing game members.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools;
using VikingColonies.Gui;
using VikingColonies.Visuals;

namespace VikingColonies
{
    /// <summary>
    /// Jotunn is a hard dependency, and its NetworkCompatibility rule requires every peer in a
    /// session to have this mod at a version matching up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "welvobex.vikingcolonies";
        public const string PluginName = "VikingColonies";

        // String-based version for Thunderstore
        public const string PluginVersion = "1.5.1";

        /// <summary>
        /// Set at the start of Awake, so it is null until BepInEx has loaded the plugin.
        /// </summary>
        public static Plugin Instance { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // One Harmony id for all patches, the same id OnDestroy unpatches by.
            _harmony = new Harmony(PluginGuid);

            // Without the settings nothing else can run, so a failure here stops the start-up.
            List<string> startupFailures = StartupSteps.Run(new[] {
                new StartupStep("settings", "the mod's settings", () => ColonyConfig.Bind(Config))
            });
            // The settings step's failure text is logged, and Awake returns before any patch,
            // component or command is added.
            if (startupFailures.Count > 0)
            {
                Log.Error(PluginName + " " + PluginVersion + " didn't start: " + startupFailures[0]);
                return;
            }

            // Everything the mod hooks into the game or adds to it. Each of them in its own piece,
            // run in the order given, none of them stopping the rest (see StartupSteps).
            List<StartupStep> parts = new List<StartupStep> {
                new StartupStep("placement keys", "turning and placing huts", PlacementPatches.RegisterKeys),
                new StartupStep("texts", "the mod's texts", Translations.Register),
                new StartupStep("settler deaths", "settler deaths told to players", SettlerDeaths.Register),
                new StartupStep("pieces and settlers", "the colony's buildings, settlers and the builder's ground work", () =>
                {
                    // Build pieces, creature and cairn prefabs are registered once the game's own
                    // prefabs are available.
                    PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

                    // The builder's ground work, once all items are registered.
                    ItemManager.OnItemsRegistered += GroundShaper.Register;
                })
            };
            // Every type in the mod's assembly gets a hook step, patch class or not; each step's
            // name, such as "hook Outer.Inner" for a nested type, identifies it in the failure
            // list.
            Type[] partTypes = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly);
            for (int index = 0; index < partTypes.Length; index++)
            {
                // Declared inside the loop body so that each lambda captures its own type;
                // capturing the loop index instead would leave every step reading its final value
                // when StartupSteps runs them.
                Type partType = partTypes[index];
                parts.Add(new StartupStep("hook " + (partType.DeclaringType != null ? partType.DeclaringType.Name + "." : "") + partType.Name,
                    "a part of the mod (" + partType.FullName + ")", () => Hook(partType)));
            }
            parts.Add(AddPart<AreaRings>("colony rings"));
            parts.Add(AddPart<FieldOutline>("field outlines"));
            parts.Add(AddPart<BuildOutline>("the placement outline"));
            parts.Add(AddPart<DevRunner>("the test tools' background work"));
            parts.AddRange(new[] {
                Command<SelfTestCommand>(), Command<BuildCommand>(), Command<BlueprintCommand>(),
                Command<ReportCommand>(), Command<GotoCommand>(), Command<ViewCommand>(),
                Command<DoorsCommand>(), Command<WalkCommand>(), Command<SettlersCommand>(),
                Command<BedsCommand>(), Command<UiCommand>(), Command<SetCommand>(),
                Command<RemoveCommand>(), Command<KillCommand>(), Command<PerfCommand>(),
                Command<PlaceCommand>(), Command<FindFlatCommand>(), Command<GroundCommand>(),
                Command<SpeedCommand>(), Command<QuitCommand>(), Command<WorldCommand>(),
                Command<PoseCommand>(), Command<LifeTestCommand>(), Command<PolishTestCommand>(),
                Command<WalkTestCommand>(), Command<WalkWatchCommand>(), Command<CropsCommand>(), Command<ObserveCommand>(),
                Command<WorkerTestCommand>(), Command<GuardTestCommand>(), Command<HallTestCommand>(), Command<WeakTestCommand>(), Command<StepsTestCommand>(), Command<MemorialTestCommand>(), Command<CreativeTestCommand>(),
                Command<StorehouseTestCommand>(), Command<WatchCommand>(), Command<ShotCommand>(), Command<BugReportCommand>(), Command<PieceDumpCommand>(),
                Command<SpawnInfoCommand>(), Command<CamCommand>(), Command<StampCommand>(), Command<PreviewCommand>(), Command<TurretCommand>(), Command<BuildRunCommand>()
            });
            parts.Add(AddPart<SettlerWords>("words above settlers' heads and Hugin's night tip"));
            parts.Add(AddPart<FeedbackAsker>("asking once what the player thinks of the mod"));
            parts.Add(AddPart<SettlerBodies>("settlers passing through each other and players instead of shoving"));
            // Cleared before filling, so the list holds only this start-up's failures when
            // GameCheck.Run reads it below.
            GameCheck.StartupFailures.Clear();
            GameCheck.StartupFailures.AddRange(StartupSteps.Run(parts));

            Log.Event(PluginName + " " + PluginVersion + " loaded");

            // Where a game update has taken something the mod reads away, report each in a line.
            GameCheck.Run();
        }

        private void Hook(Type type)
        {
            // For a Harmony patch class, run every static constructor along the class and the
            // classes it is nested in before patching it.
            if (type.IsDefined(typeof(HarmonyPatch), false))
            {
                // Walks outward through the declaring types, so each enclosing class's static
                // fields are set up before any patch method can run.
                for (Type holder = type; holder != null; holder = holder.DeclaringType)
                {
                    RuntimeHelpers.RunClassConstructor(holder.TypeHandle);
                }
            }
            // Reads the class's Harmony attributes and applies them under this plugin's Harmony
            // id.
            _harmony.CreateClassProcessor(type).Patch();
        }

        private StartupStep AddPart<T>(string feature) where T : Component
        {
            // The component goes onto the plugin's own GameObject and is destroyed with it.
            return new StartupStep("component " + typeof(T).Name, feature, () => gameObject.AddComponent<T>());
        }

        private static StartupStep Command<T>() where T : ConsoleCommand, new()
        {
            // A fresh instance of each command class is registered with Jotunn's CommandManager.
            return new StartupStep("command " + typeof(T).Name, "a console command", () => CommandManager.Instance.AddConsoleCommand(new T()));
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes first, so the registrations run only once even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            BuildingPieces.Register();
            CitizenPrefab.Register();
            SettlerCairn.Register();

            // Logs the pieces whose shape is still a placeholder.
            BlueprintLibrary.LogPlaceholderShapes();
        }

        private void OnDestroy()
        {
            // Removes every patch made under PluginGuid.
            _harmony?.UnpatchSelf();
        }
    }
}
