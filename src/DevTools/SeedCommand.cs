/*
 * Sets or clears the seed that the mod's random choices draw from, in test worlds only, and prints
 * the seed in force. A number seeds both ColonyRandom and Unity's own generator. 'off' clears only
 * ColonyRandom's seed and leaves Unity's generator where it was. WatchdogRunner also clears the
 * seed once the world stops being a test world.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using VikingColonies.Buildings;

namespace VikingColonies.DevTools
{
    /// <summary>vc_seed: the seed every mod choice of the run comes from, so a picture run can be set up twice the same; the game's own randomness is seeded too.</summary>
    internal sealed class SeedCommand : ConsoleCommand
    {
        public override string Name => "vc_seed";

        public override string Help => "VikingColonies (test worlds): 'vc_seed N': the mod's random choices (who is founded and how, newcomers, pastimes, timing, rolls, spots) come from "
            + "seed N, a stream per purpose and settler; the game's own randomness is seeded too but parts from it within seconds (its AI, physics and frame "
            + "timing are never exact). 'vc_seed off': unseeded again. 'vc_seed': the seed now";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_seed: test worlds only");
                return;
            }
            // The word is lowercased, so 'OFF' and 'Off' work too.
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                ColonyRandom.SetSeed(null);
                Log.Event("vc_seed: off (unseeded)");
            }
            else if (args.Length > 0 && int.TryParse(args[0], out var seed))
            {
                ColonyRandom.SetSeed(seed);
                UnityEngine.Random.InitState(seed);
                Log.Event($"vc_seed: seed {seed}");
            }
            else if (args.Length > 0)
            {
                BuildCommand.Print("vc_seed: a whole number, or off");
                return;
            }
            // Reached after 'off', after a seed, or with no words at all.
            BuildCommand.Print("vc_seed: " + (ColonyRandom.Seed.HasValue ? $"seed {ColonyRandom.Seed.Value}" : "unseeded"));
        }
    }
}
