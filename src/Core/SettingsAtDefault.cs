/*
 * Builds a report of settings changed from their defaults: Checked filters out key bindings and
 * the Developer section, IsOff compares value with default, and OffLine and CountLine write the
 * report lines.
 */
using System;
namespace VikingColonies.Core
{
    // Pure rules when asking which of a player's own settings have been changed from
    // the defaults.
    public static class SettingsAtDefault
    {
        // Whether a setting is looked at: not a key binding and not in the
        // Developer section.
        public static bool Checked(string section, bool isKey)
        {
            // The section is matched exactly and by case, so "developer" is still checked.
            return !isKey && !string.Equals(section, "Developer", StringComparison.Ordinal);
        }

        // Whether a setting stands other than the default it was given. Both given as
        // the text their line carries and compared exactly.
        public static bool IsOff(string value, string defaultValue)
        {
            // Null counts as empty and no number reading is done, so 20 against 20.00 counts as
            // off.
            return !string.Equals(value ?? "", defaultValue ?? "", StringComparison.Ordinal);
        }

        // The report line for one setting standing off the default.
        public static string OffLine(string section, string key, string value, string defaultValue)
        {
            return "vc_set: off " + section + "." + key + " = " + value + " (default " + defaultValue + ")";
        }

        // The closing count line, which stands whether or not any line stood off.
        public static string CountLine(int off, int of)
        {
            return string.Format("vc_set: {0} off of {1}", off, of);
        }
    }
}
