/*
 * Builds the lines of a chest's tree choice. The catalog's trees are grouped by the kind
 * TreeKinds.Of gives, and each group takes its lowest tier, which is tested against the axe cap
 * for the hut's level. The group then gathers the replant lines of the saplings that grow into any
 * of its trees. MayFell is the per-prefab test against the set of kinds the player has left
 * unfelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // One line of a chest's tree choice: a kind and where the choice stands on it.
    // `Token` names the kind in the player's language. `Sapling` is the first
    // sapling of the kind, `SeedSapling` the first that only needs its seed.
    public sealed class TreeLine
    {
        public string Kind = "";
        public string Token = "";
        public List<SaplingInfo> Saplings = new List<SaplingInfo>();
        /// <summary>
        /// The lowest tier among the kind's trees.
        /// </summary>
        public int Tier;
        public bool CanFell;
        /// <summary>
        /// Zero when the axe already reaches the kind.
        /// </summary>
        public int NeedsLevel;
        /// <summary>
        /// Only a kind in reach can be ticked for felling.
        /// </summary>
        public bool Fell;
        public bool ReplantOffered;
        public int ReplantNeedsLevel;
        public bool Replant;
        public bool WrongBiome;
        public bool ReplantCostsMore;
        public SaplingInfo Sapling => Saplings.Count > 0 ? Saplings[0] : null;
        /// <summary>
        /// Falls back to the first sapling, or null, when none of them is seed-only.
        /// </summary>
        public SaplingInfo SeedSapling => Saplings.FirstOrDefault(s => s.SeedOnly) ?? Sapling;
    }

    // What a chest's tree choice offers: one line per kind of tree, with whether the
    // hut's axe reaches it and the replanting lines of the saplings that grow into it.
    // A kind's replanting needs no level once any of its lines is offered; otherwise
    // it needs the lowest level any of them asks for.
    public static class TreeChoice
    {
        public static List<TreeLine> Lines(
            IReadOnlyDictionary<string, int> trees,
            IReadOnlyList<ReplantLine> replant,
            Func<string, IEnumerable<string>> saplingsOfTree,
            int hutLevel,
            ICollection<string> unfelled)
        {
            int axeCap = HutLevels.ToolTierCap(ToolKind.Axe, hutLevel);
            var lines = new List<TreeLine>();
            // Null trees give an empty list.
            foreach (var group in (trees ?? new Dictionary<string, int>()).GroupBy(t => TreeKinds.Of(t.Key)))
            {
                // TreeKinds.Of returns an empty kind only for a null or empty name, and such names
                // are skipped.
                if (group.Key.Length == 0) continue;
                // The lowest tier decides, e.g. tiers 2 and 4 give 2, so the kind is in reach once
                // any of its trees is.
                int tier = group.Min(t => t.Value);
                // Sapling names across every tree of the kind, deduplicated; a null lookup
                // contributes none.
                var names = new HashSet<string>(group.SelectMany(t => saplingsOfTree?.Invoke(t.Key) ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)));
                // Keeps the order of the replant lines.
                var linesOfKind = replant == null ? new List<ReplantLine>() : replant.Where(l => l.Sapling != null && names.Contains(l.Sapling.Sapling)).ToList();
                bool inReach = tier <= axeCap;
                lines.Add(new TreeLine
                {
                    Kind = group.Key, Token = TreeKinds.Token(group.Key), Tier = tier,
                    CanFell = inReach,
                    NeedsLevel = inReach ? 0 : HutLevels.LevelForTool(ToolKind.Axe, tier),
                    Fell = inReach && (unfelled == null || !unfelled.Contains(group.Key)),
                    Saplings = linesOfKind.Select(l => l.Sapling).ToList(),
                    ReplantOffered = linesOfKind.Any(l => l.Offered),
                    ReplantNeedsLevel = linesOfKind.Any(l => l.Offered) ? 0 : linesOfKind.Where(l => l.NeedsLevel > 0).Select(l => l.NeedsLevel).DefaultIfEmpty(0).Min(),
                    Replant = linesOfKind.Any(l => l.Ticked),
                    WrongBiome = linesOfKind.Any(l => !l.CostsMore) && linesOfKind.Where(l => !l.CostsMore).All(l => l.WrongBiome),
                    ReplantCostsMore = linesOfKind.Count > 0 && linesOfKind.All(l => l.CostsMore),
                });
            }
            // Sorted by tier, then by kind in ordinal order, so the list reads the same on every
            // machine.
            return lines.OrderBy(l => l.Tier).ThenBy(l => l.Kind, StringComparer.Ordinal).ToList();
        }

        public static bool MayFell(string prefab, ICollection<string> unfelled)
        {
            // With no kinds left unfelled, everything may be felled.
            return unfelled == null || unfelled.Count == 0 || !unfelled.Contains(TreeKinds.Of(prefab));
        }
    }
}
