/*
 * Tests two rules on real files and strings. ConfigMoves.Move carries a setting from an old
 * section to its new one, and TranslationRules.CheckPlayerFile filters a player's translation
 * against the English texts. Each test instance gets its own temporary folder. FileWith creates it
 * on first write, and Dispose, which xUnit calls after each test, deletes it with all its
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using VikingColonies.Config;
using Xunit;

namespace VikingColonies.Tests
{
    public class GuiTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format is 32 hex digits with no hyphens, which gives each test instance a
        /// folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vc-gui-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private ConfigFile FileWith(string text)
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, "moves.cfg");
            File.WriteAllText(path, text);
            return new ConfigFile(path, true);
        }

        [Fact]
        public void MovedSettingTakesItsOldValueAndTheOldNameLeavesTheFile()
        {
            // The old value 0.5 sits under [Lumberjack], while Bind creates the setting under
            // [Colony] with a default of 0.25. After the move the value must be 0.5, and the old
            // section must be gone from the saved text.
            var config = FileWith("[Lumberjack]\nLearningRate = 0.5\n");
            var rate = config.Bind("Colony", "LearningRate", 0.25f, "How fast settlers learn");

            ConfigMoves.Move(config, "Lumberjack", "LearningRate", rate);

            Assert.Equal(0.5f, rate.Value);
            var text = File.ReadAllText(config.ConfigFilePath);
            Assert.DoesNotContain("[Lumberjack]", text);
            Assert.Contains("[Colony]", text);
        }

        [Fact]
        public void MovedSettingKeepsAValueAlreadySetUnderItsNewName()
        {
            // Both sections hold a value here. The 1 already under the new name wins over the old
            // 0.5, but the old section is still dropped.
            var config = FileWith("[Colony]\nLearningRate = 1\n\n[Lumberjack]\nLearningRate = 0.5\n");
            var rate = config.Bind("Colony", "LearningRate", 0.25f, "How fast settlers learn");

            ConfigMoves.Move(config, "Lumberjack", "LearningRate", rate);

            Assert.Equal(1f, rate.Value);
            Assert.DoesNotContain("[Lumberjack]", File.ReadAllText(config.ConfigFilePath));
        }

        [Fact]
        public void PlayerTranslationKeepsOnlyKnownTextsWithTheSamePlaces()
        {
            var english = new Dictionary<string, string>
            {
                { "vc_close", "Close" },
                { "vc_citizens_count", "Citizens: {0}   Jobless: {1}" },
            };
            // "$vc_close" is accepted as vc_close, so a leading $ on a key is allowed. The German
            // vc_citizens_count keeps only {0} where the English has {0} and {1}, so it is
            // skipped. vc_nothing is no English key, so it is skipped too, which makes two
            // skipped.
            var file = TranslationRules.CheckPlayerFile(english,
                "{ \"$vc_close\": \"Schließen\", \"vc_citizens_count\": \"Siedler: {0}\", \"vc_nothing\": \"x\" }", "German");

            Assert.Null(file.Error);
            Assert.Equal("Schließen", file.Accepted["vc_close"]);
            Assert.False(file.Accepted.ContainsKey("vc_citizens_count"));
            Assert.Equal(2, file.Skipped.Count);
        }

        [Fact]
        public void PlayerTranslationThatDoesNotReadIsKeptOutWhole()
        {
            // The JSON text is cut off, so it cannot be read. Error is set, and not even vc_close
            // is accepted.
            var file = TranslationRules.CheckPlayerFile(new Dictionary<string, string> { { "vc_close", "Close" } },
                "{ \"vc_close\": ", "German");

            Assert.NotNull(file.Error);
            Assert.Empty(file.Accepted);
        }
    }
}
