using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace VikingColonies.Config;

/// <summary>
/// Moves values from settings that changed their location across an update, so nobody has
/// to copy anything by hand: the value in the OLD location (in the .cfg) becomes the value in
/// the NEW one, and the old line is dropped -- except when the new location was already
/// customized, whose setting wins.
/// </summary>
internal static class ConfigMoves
{
    public static void Move(ConfigFile config, string oldSection, string key, ConfigEntryBase entry)
    {
        if (config == null || entry == null) return;
        // BepInEx keeps .cfg lines that no bound entry claims in OrphanedEntries; it is read by
        // reflection, so a missing property or another type yields null here.
        Dictionary<ConfigDefinition, string> orphans =
            AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                      ?.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
        ConfigDefinition definition = new ConfigDefinition(oldSection, key);
        if (orphans == null)
        {
            Log.Warn($"Settings: BepInEx's old settings can't be read here; {oldSection}." +
                     $"{key} isn't moved to {entry.Definition.Section}.{key} (set it there by hand)");
            return;
        }
        string old;
        // Nothing under the old key means there is nothing to move, so the file is left unsaved.
        if (!orphans.TryGetValue(definition, out old)) return;
        // Removed before saving so the old line is not written back to the .cfg.
        orphans.Remove(definition);
        // A value differing from its default counts as the user's own and is never overwritten.
        bool customized = !object.Equals(entry.BoxedValue, entry.DefaultValue);
        if (!customized) entry.SetSerializedValue(old);
        config.Save();
        Log.Info(customized
            ? $"Settings: dropped the old {oldSection}.{key} ({old}); kept yours: {entry.Definition.Section}.{key} = {entry.GetSerializedValue()}"
            : $"Settings: moved {oldSection}.{key} ({old}) to {entry.Definition.Section}.{key}");
    }
}
