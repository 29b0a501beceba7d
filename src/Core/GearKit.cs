/*
 * Stores a settler's gear as text and picks which items go to a cairn. GearKit.Encode writes each
 * item as its own RecordCodec record and nests those records under their list index in an outer
 * record. Decode reverses this, restoring list order from the numeric keys and dropping entries
 * without a prefab. GearItem.Copy gives an independent custom data dictionary, and GearLoss
 * filters a gear list without copying its items.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class GearItem
    {
        /// <summary>What a whole item reads: nothing worn off.</summary>
        public const float Full = -1f;

        public const string TagKey = "vc_gear";

        public string Id = "";
        public string Prefab = "";
        public int Quality = 1;
        public float Durability = Full;
        public int Variant;
        public long CrafterId;
        public string CrafterName = "";
        public int WorldLevel;
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();

        /// <summary>
        /// The custom data dictionary is duplicated, so editing the copy's entries leaves the
        /// original untouched; a null dictionary becomes an empty one.
        /// </summary>
        public GearItem Copy() => new GearItem
        {
            Id = Id,
            Prefab = Prefab,
            Quality = Quality,
            Durability = Durability,
            Variant = Variant,
            CrafterId = CrafterId,
            CrafterName = CrafterName,
            WorldLevel = WorldLevel,
            CustomData = CustomData != null ? new Dictionary<string, string>(CustomData) : new Dictionary<string, string>(),
        };
    }

    /// <summary>
    /// Encodes a list of items as one string of plain key/value pairs via RecordCodec, and back.
    /// </summary>
    public static class GearKit
    {
        public static string Encode(IReadOnlyList<GearItem> items)
        {
            // An empty or null list is stored as the empty string.
            if (items == null || items.Count == 0)
            {
                return "";
            }
            return RecordCodec.Encode(items.Select((item, i) => Pair(RecordCodec.FormatInt(i), EncodeItem(item))));
        }

        public static List<GearItem> Decode(string text)
        {
            var list = new List<GearItem>();
            // Non-integer keys are skipped, and keys are sorted as numbers, so 10 comes after 2
            // rather than after 1.
            foreach (var entry in RecordCodec.Decode(text).Where(pair => int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)).OrderBy(pair => int.Parse(pair.Key, CultureInfo.InvariantCulture)))
            {
                // Entries without a prefab come back null and are dropped, so the returned list
                // can be shorter than the list that was encoded.
                var item = DecodeItem(entry.Value);
                if (item != null)
                {
                    list.Add(item);
                }
            }
            return list;
        }

        private static string EncodeItem(GearItem item)
        {
            // Durability uses the round-trip format so it reads back as the same float; the other
            // numbers use RecordCodec.FormatInt or the invariant culture.
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("id", item.Id),
                Pair("p", item.Prefab),
                Pair("q", RecordCodec.FormatInt(item.Quality)),
                Pair("d", item.Durability.ToString("R", CultureInfo.InvariantCulture)),
                Pair("v", RecordCodec.FormatInt(item.Variant)),
                Pair("cid", item.CrafterId.ToString(CultureInfo.InvariantCulture)),
                Pair("cn", item.CrafterName),
                Pair("wl", RecordCodec.FormatInt(item.WorldLevel)),
            };
            // Custom data is nested as its own encoded record and is left out entirely when empty.
            if (item.CustomData != null && item.CustomData.Count > 0)
            {
                pairs.Add(Pair("cd", RecordCodec.Encode(item.CustomData)));
            }
            return RecordCodec.Encode(pairs);
        }

        private static GearItem DecodeItem(string text)
        {
            var map = RecordCodec.Decode(text);
            var prefab = RecordCodec.Get(map, "p");
            // The prefab is the only required field; every other field falls back to a default,
            // such as quality 1, durability Full and crafter id 0.
            if (prefab.Length == 0)
            {
                return null;
            }
            return new GearItem
            {
                Id = RecordCodec.Get(map, "id"),
                Prefab = prefab,
                Quality = RecordCodec.ParseInt(RecordCodec.Get(map, "q"), 1),
                Durability = RecordCodec.TryParseFinite(RecordCodec.Get(map, "d"), out float d) ? d : GearItem.Full,
                Variant = RecordCodec.ParseInt(RecordCodec.Get(map, "v"), 0),
                CrafterId = long.TryParse(RecordCodec.Get(map, "cid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var cid) ? cid : 0L,
                CrafterName = RecordCodec.Get(map, "cn"),
                WorldLevel = RecordCodec.ParseInt(RecordCodec.Get(map, "wl"), 0),
                CustomData = RecordCodec.Decode(RecordCodec.Get(map, "cd")),
            };
        }

        /// <summary>
        /// Null values are written as empty strings.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value ?? "");
    }

    /// <summary>
    /// Which of a settler's items go to the cairn: everything with a prefab except the pieces of her
    /// outfit, which are told apart by the vc_outfit key in their custom data.
    /// </summary>
    public static class GearLoss
    {
        /// <summary>An outfit piece carries the vc_outfit key in its custom data; the value is not read.</summary>
        public static bool IsOutfitPiece(IDictionary<string, string> customData) => customData != null && customData.ContainsKey("vc_outfit");

        /// <summary>
        /// Returns a new list holding the same item objects, not copies. Null items, items without
        /// a prefab and outfit pieces are skipped, and null gear gives an empty list.
        /// </summary>
        public static List<GearItem> ForCairn(IEnumerable<GearItem> gear)
        {
            var stays = new List<GearItem>();
            if (gear == null)
            {
                return stays;
            }
            foreach (var item in gear)
            {
                if (item != null && !string.IsNullOrEmpty(item.Prefab) && !IsOutfitPiece(item.CustomData))
                {
                    stays.Add(item);
                }
            }
            return stays;
        }
    }
}
