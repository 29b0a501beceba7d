/*
 * Reads the game's Pathfinding tiles by reflection and sums the two link lists of each tile. It
 * returns one line for the log, with a warning once the total passes LinksNearLimit. A reflection
 * miss or a throw becomes an 'unknown' line, never an exception.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace VikingColonies.DevTools
{
    /// <summary>How heavy the game's own walking map is - asked of its private store so the watch is of the game, not the mod.</summary>
    internal static class WalkingMap
    {
        /// <summary>
        /// Null when the field isn't there, which the null-conditional below turns into 'unknown'.
        /// </summary>
        static readonly FieldInfo s_tiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");

        /// <summary>
        /// Past this many links the description warns that Unity's limit of about
        /// 65,535 is near and paths may start failing.
        /// </summary>
        public const int LinksNearLimit = 49_000;

        public static string Describe()
        {
            try
            {
                if (!(s_tiles?.GetValue(Pathfinding.instance) is IDictionary tiles))
                {
                    return "walking map: unknown (the game renamed its parts)";
                }
                var links = 0;
                foreach (var tile in tiles.Values)
                {
                    if (tile == null)
                    {
                        continue;
                    }
                    var type = tile.GetType();
                    // Fields are looked up on each tile's own type; a missing field, or a value
                    // that isn't a collection, adds 0.
                    links += Count(AccessTools.Field(type, "m_links1")?.GetValue(tile)) + Count(AccessTools.Field(type, "m_links2")?.GetValue(tile));
                }
                // For example, 120 tiles with 50,200 links in all get the warning, while exactly
                // 49,000 links do not.
                return "walking map: " + tiles.Count + " tiles, " + links + " links" + (links > LinksNearLimit ? ", near Unity's limit of about 65,535 (paths may start failing)" : "");
            }
            catch (Exception e)
            {
                return "walking map: unknown (" + e.Message + ")";
            }
        }

        static int Count(object list)
        {
            return list is ICollection c ? c.Count : 0;
        }
    }
}
