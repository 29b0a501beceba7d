/*
 * Maps a job id to the item names a settler of that job wears, and lists every distinct item
 * across all outfits. A null id or an id that is not listed gets the rags pair.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class Wardrobe
    {
        private static readonly string[] s_rags = { "ArmorRagsChest", "ArmorRagsLegs" };

        // Rags for any job not listed.
        private static readonly Dictionary<string, string[]> s_byJob = new Dictionary<string, string[]>
        {
            { "lumberjack", new[] { "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "builder",    new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" } },
            { "farmer",     new[] { "ArmorRagsChest", "ArmorLeatherLegs" } },
            { "forager",    new[] { "ArmorRagsChest", "ArmorTrollLeatherLegs" } },
            { "guard",      new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" } },
            { "courier",    new[] { "ArmorRagsChest", "ArmorLeatherLegs", "CapeDeerHide" } },
            { "cook",       new[] { "ArmorRagsChest", "ArmorRagsLegs" } }
        };

        /// <summary>
        /// The lookup uses the dictionary's default case-sensitive comparison, so "Guard" gets
        /// rags. The stored array itself is returned, so writing into it changes that outfit for
        /// every later call.
        /// </summary>
        public static string[] For(string jobId)
        {
            string[] w;
            return jobId != null && s_byJob.TryGetValue(jobId, out w) ? w : s_rags;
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

        // Every piece any of them wears.
        public static IEnumerable<string> AllItems
        {
            get
            {
                // Distinct removes repeats such as ArmorLeatherLegs, which several jobs share, so
                // each item name appears once.
                return s_byJob.Values.SelectMany(v => v).Concat(s_rags).Distinct();
            }
        }
    }
}
