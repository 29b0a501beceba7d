using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    public class StartTests
    {
        // The plug-in started as the host starts it: its GameObject, Plugin added (Awake runs every
        // start step), then Jotunn's events, then a typed 'help' through the console.
        [Fact]
        public void EveryStartStepRunsAndTheCommandsAreRegistered()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var go = new GameObject(Plugin.PluginGuid);
            try
            {
                go.AddComponent<Plugin>();
                Assert.Empty(GameCheck.StartupFailures);
                Assert.NotEmpty(Harmony.GetAllPatchedMethods());

                PrefabManager.RaiseVanillaPrefabsAvailable();
                ItemManager.RaiseItemsRegistered();

                var said = new StringWriter();
                var was = System.Console.Out;
                System.Console.SetOut(said);
                try
                {
                    Assert.True(CommandManager.Instance.TryRun("help"));
                }
                finally
                {
                    System.Console.SetOut(was);
                }
                Assert.Contains("vc_beds - ", said.ToString());
                Assert.Contains("vc_ui - ", said.ToString());
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
