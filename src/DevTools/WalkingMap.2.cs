using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace VikingColonies.DevTools
{
    /// The size of the walking map, for log lines: how many tiles the game's pathfinding holds and how
    /// many links they carry, so a log shows when the map has grown large enough for paths to fail.
    internal static class WalkingMap
    {
        /// Above this many links the line warns that the map is near Unity's limit.
        public const int LinksNearLimit = 49000;

        /// The map's size as one log line - or "unknown": pathfinding's private tile map reached by
        /// reflection (possibly renamed by the game; the line then just says so, never throws).
        public static string Describe()
        {
            try
            {
                // Only ever get: adding an empty tile for a never-visited position (an indexer's getter
                // does) would grow the very map the line measures, from the diagnostics.
                var tilesNow = s_tiles?.GetValue(Pathfinding.instance) as IDictionary;
                if (tilesNow == null) return "walking map: unknown (the game renamed its parts)";
                var links = 0;
                // Enumerating only reads, so tiles are not added while counting.
                foreach (var tile in tilesNow.Values)
                {
                    // Fields looked up per tile by its own type; a missing field counts as zero
                    // links rather than failing.
                    if (tile == null) continue;
                    var t = tile.GetType();
                    links += Count(AccessTools.Field(t, "m_links1")?.GetValue(tile))
                             + Count(AccessTools.Field(t, "m_links2")?.GetValue(tile));
                }
                return $"walking map: {tilesNow.Count} tiles, {links} links"
                       + (links > LinksNearLimit ? " — near Unity's limit of about 65,535 (paths may start failing)" : "");
            }
            catch (Exception e)
            {
                return "walking map: unknown (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Anything that isn't a collection, null included, counts as none.
        /// </summary>
        private static int Count(object list) => list is ICollection ? ((ICollection)list).Count : 0;

        /// <summary>
        /// Null when the field is missing, which Describe reports as unknown instead of throwing.
        /// </summary>
        private static readonly FieldInfo s_tiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");
    }
}
