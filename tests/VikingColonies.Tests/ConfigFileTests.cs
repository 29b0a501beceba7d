/*
 * Checks BepInEx's ConfigFile against real files in a temporary folder unique to each test
 * instance, which Dispose deletes. Binding writes the section, description and default; editing
 * the file and calling Reload raises SettingChanged and brings values to their range. A value
 * already in the file wins over the default, and setting a value writes it back without dropping
 * unbound lines.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace VikingColonies.Tests
{
    public class ConfigFileTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each instance gives every test its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vc-config-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void BoundSettingIsWrittenToItsFileAndReadBackAfterTheFileChanges()
        {
            var path = Path.Combine(_folder, "welvobex.vikingcolonies.cfg");
            var config = new ConfigFile(path, true);
            var wood = config.Bind("Town Hall", "WoodCost", 20,
                new ConfigDescription("Wood needed", new AcceptableValueRange<int>(0, 500)));

            var text = File.ReadAllText(path);
            Assert.Contains("[Town Hall]", text);
            Assert.Contains("## Wood needed", text);
            Assert.Contains("WoodCost = 20", text);

            var changed = 0;
            wood.SettingChanged += (sender, e) => changed++;
            // Only the file text changes here; the bound entry sees 35 after Reload, and the
            // handler counts exactly one change.
            File.WriteAllText(path, text.Replace("WoodCost = 20", "WoodCost = 35"));
            config.Reload();
            Assert.Equal(35, wood.Value);
            Assert.Equal(1, changed);

            // A value out of the range is brought to its nearest end.
            File.WriteAllText(path, text.Replace("WoodCost = 20", "WoodCost = 900"));
            config.Reload();
            Assert.Equal(500, wood.Value);
        }

        [Fact]
        public void FileValueWinsOverTheDefaultAtStartAndUnboundLinesSurviveASave()
        {
            var path = Path.Combine(_folder, "start.cfg");
            // The file is written by hand before any ConfigFile exists, so its folder must be made
            // first.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(path, "[Colony]\n\n## Citizens who arrive\nStartingCitizens = 7\n\n[Old]\nGone = kept\n");

            var config = new ConfigFile(path, true);
            var citizens = config.Bind("Colony", "StartingCitizens", 4, "Citizens who arrive");
            Assert.Equal(7, citizens.Value);

            // Setting Value saves the file at once, so the text read next already holds 9.
            citizens.Value = 9;
            var text = File.ReadAllText(path);
            Assert.Contains("StartingCitizens = 9", text);
            Assert.Contains("Gone = kept", text);
            // A second ConfigFile over the same path reads the saved 9 in place of the default 4.
            Assert.Equal(9, new ConfigFile(path, false).Bind("Colony", "StartingCitizens", 4, "Citizens who arrive").Value);
        }
    }
}
