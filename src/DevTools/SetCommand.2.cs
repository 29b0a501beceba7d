using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_set' changes a setting from the console, at once, without editing a file or a
    /// restart - so a colony behaviour can be judged by watching it: 'vc_set
    /// Colony.SettlersEat false', 'vc_set Colony.SettlersEat true'. With no value
    /// given it says what the setting is now.
    /// </summary>
    internal sealed class SetCommand : ConsoleCommand
    {
        public override string Name => "vc_set";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_set <Section.Key> <value>' changes a setting at once, e.g. "
            + "'vc_set Colony.SettlersEat false'; 'vc_set <Section.Key>' shows it";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;

            if (args == null || args.Length < 1 || !args[0].Contains("."))
            {
                BuildCommand.Print("vc_set: say which setting, e.g. 'vc_set Colony.SettlersEat false'");
                return;
            }

            // Only the first dot splits, so 'A.B.C' is section 'A' and key 'B.C'.
            int dot = args[0].IndexOf('.');
            string section = args[0].Substring(0, dot);
            string key = args[0].Substring(dot + 1);

            var config = Plugin.Instance.Config;
            // Section matching ignores spaces and case, so 'Colony' finds a section written with
            // spaces; the key ignores case but not spaces.
            ConfigDefinition definition = config.Keys.FirstOrDefault(k =>
                string.Equals(k.Section.Replace(" ", ""), section.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                && string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
            {
                BuildCommand.Print($"vc_set: no setting {args[0]}");
                return;
            }

            var entry = config[definition];
            if (args.Length > 1)
            {
                // The old value is read first so the message can show the change; the value
                // printed after is read back, so it shows what the setting really took, which may
                // differ from what was typed.
                string before = entry.GetSerializedValue();
                // Words after the name are joined with single spaces, so a value holding spaces
                // can be typed without quotes.
                entry.SetSerializedValue(string.Join(" ", args.Skip(1)));
                BuildCommand.Print($"vc_set: {definition.Section}.{definition.Key} {before} -> {entry.GetSerializedValue()}");
            }
            else
            {
                BuildCommand.Print($"vc_set: {definition.Section}.{definition.Key} = {entry.GetSerializedValue()}");
            }
        }
    }
}
