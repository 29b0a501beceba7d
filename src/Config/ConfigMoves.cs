/*
 * Carries a setting's saved value from its old section to the section it is now asked for under.
 * The file's value under the old name survives only in BepInEx's OrphanedEntries dictionary, which
 * is read through reflection. The old entry is removed from that dictionary before saving, so the
 * next save no longer writes the old name. The saved value is copied over only when the new entry
 * still holds its default.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    /// <summary>
    /// Giving a setting its new name. A setting that changes name reads as brand new, so without this it
    /// falls back to its default.
    ///
    /// BepInEx keeps what the setting file holds under a name the mod doesn't ask for in its own dictionary
    /// (<c>ConfigFile.OrphanedEntries</c>). The value is taken from there and set on the new name's entry,
    /// but only when that entry still holds its default; otherwise the value already there is kept.
    /// </summary>
    internal static class ConfigMoves
    {
        /// <summary>Moves the value of a setting that has taken a new name (<paramref name="entry"/> is the
        /// asked-for name's entry) out of BepInEx's copy into <paramref name="config"/>.</summary>
        public static void Move(ConfigFile config, string oldSection, string key, ConfigEntryBase entry)
        {
            // With no config or entry there is nothing to move, and nothing is logged.
            if (config == null || entry == null) return;
            // The property is reached by reflection, and the ?. and the as-cast leave orphans null
            // when the property is missing or has another type; that case is handled just below.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                                     .GetValue(config, null) as Dictionary<ConfigDefinition, string>;
            var oldDefinition = new ConfigDefinition(oldSection, key);
            if (orphans == null)
            {
                Log.Warn($"Settings: BepInEx's old settings can't be read here; {oldSection}.{key} isn't moved to {entry.Definition.Section}.{key} (set it there by hand)");
                return;
            }
            // When the file never held the old name, the method returns without saving.
            if (!orphans.TryGetValue(oldDefinition, out string value)) return;
            orphans.Remove(oldDefinition);

            // The value under the new name is the one to keep, unless it's still the default.
            bool kept = !Equals(entry.BoxedValue, entry.DefaultValue);
            // Equals compares the boxed values; e.g. a default of 10 with 15 under the new name is
            // kept, and the old value is only dropped.
            if (!kept) entry.SetSerializedValue(value);
            // The file is saved even when the new value is kept, so the removal of the old name is
            // written out.
            config.Save();

            Log.Event(kept
                ? $"Settings: dropped the old {oldSection}.{key} ({value}); kept yours: {entry.Definition.Section}.{key} = {entry.GetSerializedValue()}"
                : $"Settings: moved {oldSection}.{key} ({value}) to {entry.Definition.Section}.{key}");
        }
    }
}
