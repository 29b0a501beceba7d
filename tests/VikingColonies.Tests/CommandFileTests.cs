// The mod's command file as its users run it: the setting on, the game's devcommands typed, then a line written into
// BepInEx/VikingColonies-commands.txt runs in the started world and is echoed to the output file.
using System.IO;
using VikingColonies.Config;
using VikingColonies.DevTools;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class CommandFileTests
    {
        public CommandFileTests(StartedWorld world)
        {
        }

        [Fact]
        public void DevcommandsSwitchesCheatsOnAndTheCommandFileRuns()
        {
            ColonyConfig.CommandFile.Value = true;
            File.WriteAllText(DevRunner.OutputPath, "");
            try
            {
                Assert.True(Host.GameStart.RunGameCommand("devcommands"));
                Assert.True(Console.instance.IsCheatsEnabled());
                File.WriteAllText(DevRunner.CommandsPath, "vc_world wipe 100\n");
                UnityEngine.HostLoop.Run(3f);
                Assert.Contains("> vc_world wipe 100", File.ReadAllText(DevRunner.OutputPath));
                Assert.Equal("", File.ReadAllText(DevRunner.CommandsPath));
            }
            finally
            {
                ColonyConfig.CommandFile.Value = false;
                if (Console.instance.IsCheatsEnabled()) Host.GameStart.RunGameCommand("devcommands");
            }
        }
    }
}
