using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What a settler wears for their job; rags for any other.
    public static class Wardrobe
    {
        public static string[] For(string jobId)
        {
            string[] items;
            // An unknown job or a null job gets rags, not an empty set.
            return jobId != null && s_byJob.TryGetValue(jobId, out items) ? items : s_rags;
        }

        // The job's gear in every slot the settler's own armour leaves free,
        // then the own armour.
        public static string[] Merge(IEnumerable<KeyValuePair<string, string>> tradeBySlot,
            IReadOnlyDictionary<string, string> armour)
        {
            var items = new List<string>();
            // Slots the armour already fills drop the job's item. A null trade list leaves only
            // the armour.
            foreach (var taken in tradeBySlot ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
                if (armour == null || !armour.ContainsKey(taken.Key))
                    items.Add(taken.Value);
            if (armour != null)
                items.AddRange(armour.Values);
            return items.ToArray();
        }

        // Every item any job or the rags can put on, once each.
        public static IEnumerable<string> AllItems
        {
            get
            {
                // Distinct keeps each name once, since several jobs share leather and rags items.
                return s_byJob.Values.SelectMany(v => v).Concat(s_rags).Distinct();
            }
        }

        static readonly string[] s_rags = { "ArmorRagsChest", "ArmorRagsLegs" };
        static readonly Dictionary<string, string[]> s_byJob = new Dictionary<string, string[]>
        {
            { "lumberjack", new[] { "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "builder", new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" } },
            { "farmer", new[] { "ArmorRagsChest", "ArmorLeatherLegs" } },
            { "forager", new[] { "ArmorRagsChest", "ArmorTrollLeatherLegs" } },
            { "guard", new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" } },
            { "courier", new[] { "ArmorRagsChest", "ArmorLeatherLegs", "CapeDeerHide" } },
        };
    }
}
