using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class StartTests
    {
        public StartTests(StartedWorld world)
        {
        }

        // The plug-in started as the host starts it (the started world: its GameObject, Plugin added so Awake runs
        // every start step, then Jotunn's events), then a typed 'help' through the console.
        [Fact]
        public void EveryStartStepRunsAndTheCommandsAreRegistered()
        {
            Assert.Empty(GameCheck.StartupFailures);
            Assert.NotEmpty(Harmony.GetAllPatchedMethods());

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
    }
}
