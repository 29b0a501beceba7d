/*
 * Checks whether a build order is the one that raises a hut to a given level. It also saves the
 * materials cost of that raise as text tagged with its level, and reads it back. EncodeCost and
 * DecodeCost pair up through RecordCodec: encoding puts the level first, and decoding refuses text
 * whose level does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // The half-cost order that raises a hut to its next level: a one-piece Upgrade order whose saved
    // cost carries the level it is for.
    public static class HouseRaise
    {
        // Seconds a living works one raise.
        public const float WorkSeconds = 20f;

        /// <summary>
        /// A reserved key: a material named "level" is dropped when encoding and ignored when
        /// decoding.
        /// </summary>
        private const string LevelField = "level";

        // Whether a hut's order may raise it to the next level.
        public static bool Accepts(BuildOrderRecord order, int level)
        {
            // Only a single-piece upgrade that is not done, has no piece done yet and targets
            // exactly this level is accepted.
            return order != null
                && order.State != BuildState.Done
                && order.Kind == OrderKind.Upgrade
                && order.TargetLevel == level
                && order.Total == 1
                && order.DoneCount == 0;
        }

        public static string EncodeCost(int level, IReadOnlyDictionary<string, int> cost)
        {
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(LevelField, level.ToString(CultureInfo.InvariantCulture))
            };
            if (cost != null)
            {
                // Items are sorted by ordinal key, so the same cost always yields its pairs in the
                // same order; counts that are not positive are left out.
                foreach (KeyValuePair<string, int> kv in cost.OrderBy(delegate(KeyValuePair<string, int> kv) { return kv.Key; }, StringComparer.Ordinal))
                    if (kv.Key != LevelField && kv.Value > 0)
                        pairs.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture)));
            }
            return RecordCodec.Encode(pairs);
        }

        // The saved cost of the raise, leaving out items without a positive count, or null when the
        // saved text belongs to another level or none.
        public static Dictionary<string, int> DecodeCost(string saved, int level)
        {
            if (string.IsNullOrEmpty(saved)) return null;

            var pairs = RecordCodec.Decode(saved);
            string text;
            int at;
            if (!pairs.TryGetValue(LevelField, out text) || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out at) || at != level) return null;

            var cost = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                int need;
                if (pair.Key != LevelField && int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out need) && need > 0)
                    cost[pair.Key] = need;
            }
            // Can be empty but not null when the level matches and no item has a positive count.
            return cost;
        }
    }
}
