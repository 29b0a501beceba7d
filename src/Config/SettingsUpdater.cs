/*
 * Moves settings that still hold an old version's default to today's default, once per file. The
 * number in Settings.FileUpdate is compared with the newest update in the change list. For each
 * setting, SettingsUpdates.RowFor picks the step that applies from that number, and
 * SettingsUpdates.Moves decides from the saved text whether to reset the setting. Saving on every
 * set is turned off for the loop and restored in finally. The file is written once at the end,
 * with the newest update number recorded.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    /// <summary>
    /// A setting's default changes with the versions (<see cref="DefaultChange"/>); this moves a setting that
    /// still holds an old default to today's default, and leaves one the player chose alone. <c>Settings.FileUpdate</c>
    /// records how far the updates have run.
    /// </summary>
    internal static class SettingsUpdater
    {
        /// <summary>Runs the default changes that <paramref name="fileUpdate"/> (<c>Settings.FileUpdate</c>) says
        /// haven't run yet, then records the newest one and saves the file.</summary>
        public static void Apply(ConfigFile config, ConfigEntry<int> fileUpdate)
        {
            // The public overload uses the built-in change list; the internal one takes any list.
            Apply(config, fileUpdate, SettingsUpdates.Changes);
        }

        internal static void Apply(ConfigFile config, ConfigEntry<int> fileUpdate, IReadOnlyList<DefaultChange> changes)
        {
            if (config == null || fileUpdate == null || changes == null) return;

            int current = fileUpdate.Value;
            int newest = SettingsUpdates.Newest(changes);
            // E.g. a file at 3 with newest 3 returns here; a file at 1 with newest 3 runs the
            // steps.
            if (current >= newest) return;   // already settled on an earlier run

            // The file is written once at the end, instead of once per changed setting.
            bool saveOnSet = config.SaveOnConfigSet;
            // If a step throws, the old setting is restored, the number isn't raised and the save
            // at the end is skipped, so the same updates run again next time.
            config.SaveOnConfigSet = false;
            try
            {
                foreach (var setting in SettingsUpdates.Settings(changes))
                {
                    DefaultChange step = SettingsUpdates.RowFor(current, changes, setting.Key, setting.Value);
                    // A null step means this setting has nothing to change from the current update
                    // on.
                    if (step == null) continue;

                    var definition = new ConfigDefinition(step.Section, step.Key);
                    if (!config.ContainsKey(definition))
                    {
                        // A setting deleted or renamed since the version it shipped in: nothing to settle, and
                        // the rest of the update shouldn't be lost with it.
                        Log.Warn($"Settings: update {step.Update} names {step.Section}.{step.Key}, which isn't a setting; skipped");
                        continue;
                    }

                    ConfigEntryBase entry = config[definition];
                    string saved = entry.GetSerializedValue();
                    // The saved text is read before the reset, so the log line can show both the
                    // old value and the new one.
                    if (SettingsUpdates.Moves(current, step, saved))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                        Log.Info("Settings: " + step.Section + "." + step.Key + " was " + saved +
                                 ", the old default; now today's default, " + entry.GetSerializedValue() +
                                 " (set it again if you had chosen that)");
                    }
                }
                // This is set while saving on set is off, so it is written by the Save below,
                // together with the reset values.
                fileUpdate.Value = newest;
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }
            config.Save();
        }
    }
}
