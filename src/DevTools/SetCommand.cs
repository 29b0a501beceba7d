/*
 * Handles vc_set over the plugin's BepInEx config. A 'Section.Key' word is split at its first dot
 * and matched ignoring case, with spaces ignored in the section. The entry is then shown, or set
 * from serialized text. The 'off' and 'reset' words walk every entry in section and key order and
 * compare its serialized value with its serialized default through the Core.SettingsAtDefault
 * helpers. Entries that differ are printed, or restored first, and a count line ends the output.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev setting of anything: 'vc_set HuginDefence.Enabled false' changes that setting at once; with the setting alone it is shown.
    /// 'off' lists the settings away from their defaults, 'reset' puts them back. Refused outside the test worlds.
    /// </summary>
    internal sealed class SetCommand : ConsoleCommand
    {
        public override string Name => "vc_set";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_set <Section.Key> <value>' changes a setting at once, e.g. 'vc_set Colony.SettlersEat false'; " +
            "'vc_set <Section.Key>' shows it; 'vc_set off' lists the settings away from their defaults, 'vc_set reset' puts them back";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // 'off' and 'reset' are taken only as the sole argument. They contain no dot, so with
            // more words they fall through to the usage message.
            if (args != null && args.Length == 1 && (args[0] == "off" || args[0] == "reset")) { Off(args[0] == "reset"); return; }
            if (args == null || args.Length < 1 || !args[0].Contains(".")) { BuildCommand.Print("vc_set: say which setting, e.g. 'vc_set Colony.SettlersEat false'"); return; }

            // Splitting at the first dot lets keys hold dots themselves: 'A.B.C' is section 'A'
            // and key 'B.C'.
            int dot = args[0].IndexOf('.');
            string section = args[0].Substring(0, dot);
            string key = args[0].Substring(dot + 1);
            var config = Plugin.Instance.Config;
            // Spaces are dropped from both section names, so 'Hugin Defence' can be typed as
            // 'HuginDefence'; the first matching key is used.
            var definition = config.Keys.FirstOrDefault(k => string.Equals(k.Section.Replace(" ", ""), section.Replace(" ", ""),
                StringComparison.OrdinalIgnoreCase) && string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
            if (definition == null) { BuildCommand.Print($"vc_set: no setting {args[0]}"); return; }
            ConfigEntryBase setting = config[definition];

            if (args.Length > 1)
            {
                string before = setting.GetSerializedValue();
                // All remaining arguments are joined with single spaces, so a value with spaces
                // can be typed unquoted. The entry's own converter reads the text, and the value
                // read back afterwards is what gets printed.
                setting.SetSerializedValue(string.Join(" ", args.Skip(1)));
                BuildCommand.Print($"vc_set: {definition.Section}.{definition.Key} {before} -> {setting.GetSerializedValue()}");
            }
            else BuildCommand.Print($"vc_set: {definition.Section}.{definition.Key} = {setting.GetSerializedValue()}");
        }

        private static void Off(bool reset)
        {
            var config = Plugin.Instance.Config;
            int count = 0, shown = 0;
            // A sorted copy is taken so output comes in section-then-key order and entries can be
            // changed while looping.
            foreach (ConfigDefinition definition in config.Keys.OrderBy(k => k.Section).ThenBy(k => k.Key).ToList())
            {
                ConfigEntryBase setting = config[definition];
                // Entries that Checked rejects are neither counted nor listed; whether the entry
                // is a key binding is passed in as a flag.
                if (!Core.SettingsAtDefault.Checked(definition.Section, setting.SettingType == typeof(KeyCode) || setting.SettingType == typeof(KeyboardShortcut))) continue;
                ++count;
                string current = setting.GetSerializedValue();
                // The default is written in the same TOML text form as the current value, so the
                // two strings can be compared.
                string original = TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType);
                if (!Core.SettingsAtDefault.IsOff(current, original)) continue;
                if (reset) { setting.SetSerializedValue(original); BuildCommand.Print($"vc_set: {definition.Section}.{definition.Key} {current} -> {setting.GetSerializedValue()}");
                    // After a reset, an entry that now matches its default is left out of the
                    // list. One that still differs is listed and counted as shown.
                    if (!Core.SettingsAtDefault.IsOff(setting.GetSerializedValue(), original)) continue; }
                ++shown;
                BuildCommand.Print(Core.SettingsAtDefault.OffLine(definition.Section, definition.Key, setting.GetSerializedValue(), original));
            }
            BuildCommand.Print(Core.SettingsAtDefault.CountLine(shown, count));
        }
    }
}
