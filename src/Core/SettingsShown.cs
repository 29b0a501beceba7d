/*
 * Sorts each setting into Shown, Advanced or Hidden from its section, its key and whether the
 * server syncs it, using the two key lists below.
 */
using System;
using System.Linq;
namespace VikingColonies.Core
{
    // Pure rules for which settings stand on the settings screen.
    public static class SettingsShown
    {
        // What the settings screen does with a setting, by its section, its key and
        // whether it is synced from the server. Developer settings are shown unless
        // hidden by name; the listed synced settings in "Messages" are shown; every
        // other synced setting is advanced.
        public static SettingShow For(string section, string key, bool synced)
        {
            if (section == "Developer")
            {
                // In Developer the synced flag plays no part; only the name list decides, matched
                // exactly and by case.
                return HiddenKeys.Contains(key, StringComparer.Ordinal) ? SettingShow.Hidden : SettingShow.Shown;
            }
            if (section == "Messages" && ShownSynced.Contains(key, StringComparer.Ordinal))
            {
                return SettingShow.Shown;
            }
            // So ("Messages", "HuginTips", true) is Shown, ("Messages", "Other", true) is
            // Advanced, and every unsynced setting outside Developer is Shown.
            return synced ? SettingShow.Advanced : SettingShow.Shown;
        }

        // The developer settings that stand in the configuration file and nowhere
        // on the screen.
        public static readonly string[] HiddenKeys =
        {
            "CommandFile", "SkipIntro", "AutoStartCharacter", "AutoStartWorld", "TestFrameCap", "SettingsUpdate"
        };

        // The synced settings that stand on the screen although the server has
        // them.
        public static readonly string[] ShownSynced =
        {
            "HuginTips", "AskForFeedback"
        };
    }
}
