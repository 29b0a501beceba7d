/*
 * Turns saved area spots and id lists into and out of the comma-joined text they are stored as.
 * AreaSpots keeps ground x and z per id and rounds them to one decimal on save, so reading back
 * what was saved gives values up to 0.05 off. AreaList keeps an ordered list of ids without
 * duplicates. Both Parse methods treat null as empty text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // Saved spots, one per id, saved as "id|x|z" entries joined with "," (ground
    // coordinates only). Ids contain no "," and no "|".
    public static class AreaSpots
    {
        // The spots in `saved`, by id. A later spot replaces an earlier one with its
        // id; malformed entries and non-finite coordinates are skipped.
        public static Dictionary<string, Vec3> Parse(string saved)
        {
            var spots = new Dictionary<string, Vec3>();
            // Null or empty text splits into a single empty entry, which fails the three-part
            // check, so the result is an empty dictionary.
            foreach (string raw in (saved ?? "").Split(','))
            {
                string[] part = raw.Split('|');
                // Only the id is trimmed; the coordinate fields go to TryParseFinite exactly as
                // they are. A wrong field count, as in "a|1" or "a|1|2|3", skips the whole entry.
                if (part.Length == 3 && part[0].Trim().Length > 0
                    && RecordCodec.TryParseFinite(part[1], out float x)
                    && RecordCodec.TryParseFinite(part[2], out float z))
                {
                    // The height is always stored as 0; callers supply their own.
                    spots[part[0].Trim()] = new Vec3(x, 0, z);
                }
            }
            return spots;
        }

        // The spots as saved text. Empty ids, ids with a comma or a bar and non-finite
        // spots are dropped.
        public static string Save(IDictionary<string, Vec3> spots)
        {
            // Example: {"gate": (3.14, 9, -2)} saves as "gate|3.1|-2.0"; Y is never written.
            return string.Join(",", (spots ?? new Dictionary<string, Vec3>()).Where(
                kv => !string.IsNullOrEmpty(kv.Key) && kv.Key.IndexOf(',') < 0
                    && kv.Key.IndexOf('|') < 0 && RecordCodec.IsFinite(kv.Value.X, 0, kv.Value.Z)
            ).Select(kv => kv.Key + "|"
                + kv.Value.X.ToString("0.0", CultureInfo.InvariantCulture) + "|"
                + kv.Value.Z.ToString("0.0", CultureInfo.InvariantCulture)));
        }
    }

    // A saved list of words joined with ",".
    public static class AreaList
    {
        // The non-empty distinct entries of `saved`, trimmed, in order.
        public static List<string> Parse(string saved)
        {
            // Example: " a, b,,a " gives [a, b]; Distinct keeps the first occurrence of each
            // entry.
            return (saved ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        }

        // The entries as saved text, deduplicated and without empty entries or entries holding a comma.
        public static string Save(IEnumerable<string> ids)
        {
            // Entries are not trimmed here, so " a" and "a" both survive Save but merge when the
            // text is parsed back.
            return string.Join(",", (ids ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s) && s.IndexOf(',') < 0).Distinct());
        }
    }
}
