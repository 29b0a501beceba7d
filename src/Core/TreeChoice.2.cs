using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One kind of tree in the window's tree tab, with whether it is felled
    /// and the saplings that grow it back.</summary>
    public sealed class TreeLine
    {
        /// <summary>Every sapling that grows this kind of tree, from the replant lines.</summary>
        public System.Collections.Generic.List<SaplingInfo> Saplings = new System.Collections.Generic.List<SaplingInfo>();
        /// <summary>The first of <see cref="Saplings"/>; null for a kind with no sapling.</summary>
        public SaplingInfo Sapling => Saplings.Count > 0 ? Saplings[0] : null;
        /// <summary>The kind, as <see cref="TreeKinds.Of"/> names it.</summary>
        public string Kind = "";
        /// <summary>The kind's localisation token.</summary>
        public string Token = "";
        /// <summary>The lowest tool tier among the kind's prefabs.</summary>
        public int Tier;
        /// <summary>Whether the hut's level allows an axe of that tier.</summary>
        public bool CanFell;
        /// <summary>The hut level where this kind becomes choppable; 0 once it is.</summary>
        public int NeedsLevel;
        /// <summary>Whether this kind is felled: it can be, and it is not held back.</summary>
        public bool Fell;
        /// <summary>Whether any of its saplings is offered for replanting.</summary>
        public bool ReplantOffered;
        /// <summary>The lowest level at which one of its saplings can be replanted; 0
        /// when one is offered already.</summary>
        public int ReplantNeedsLevel;
        /// <summary>Whether any of its saplings is ticked for replanting.</summary>
        public bool Replant;
        /// <summary>Whether every one of its saplings grows in the wrong biome.</summary>
        public bool WrongBiome;
    }

    /// <summary>
    /// The tree tab's table: one line per kind of tree.
    /// </summary>
    public static class TreeChoice
    {
        /// <summary>
        /// Groups the catalogue's trees into kinds, one line each, ordered by tier and
        /// then by kind. <paramref name="unfelled"/> holds the kinds the colony is not
        /// to fell.
        /// </summary>
        public static List<TreeLine> Lines(IReadOnlyDictionary<string, int> trees, IReadOnlyList<ReplantLine> replant,
            Func<string, IEnumerable<string>> saplingsOfTree, int hutLevel, ICollection<string> unfelled)
        {
            // The highest axe tier that this hut level allows.
            int cap = HutLevels.ToolTierCap(ToolKind.Axe, hutLevel);
            var lines = new List<TreeLine>();
            foreach (IGrouping<string, KeyValuePair<string, int>> kind in (trees ?? new Dictionary<string, int>())
                .GroupBy(t => TreeKinds.Of(t.Key)))
            {
                // Prefabs that yield no kind are left out of the table.
                if (kind.Key.Length == 0) continue;
                // A kind counts as fellable as soon as its easiest prefab is.
                int tier = kind.Min(t => t.Value);
                // Every sapling that grows one of the kind's prefabs, and the replant
                // lines for them.
                var mine = new HashSet<string>(kind.SelectMany(t => saplingsOfTree?.Invoke(t.Key) ?? Enumerable.Empty<string>())
                    .Where(s => !string.IsNullOrEmpty(s)));
                // Only replant lines whose sapling grows one of this kind's prefabs are linked to
                // the kind; a line with no sapling is skipped.
                List<ReplantLine> havelines = replant == null ? new List<ReplantLine>() : replant.Where(l => l.Sapling != null && mine.Contains(l.Sapling.Sapling)).ToList();
                bool candy = tier <= cap;
                lines.Add(new TreeLine
                {
                    Kind = kind.Key,
                    Token = TreeKinds.Token(kind.Key),
                    Tier = tier,
                    CanFell = candy,
                    NeedsLevel = candy ? 0 : HutLevels.LevelForTool(ToolKind.Axe, tier),
                    Fell = candy && (unfelled == null || !unfelled.Contains(kind.Key)),
                    Saplings = havelines.Select(l => l.Sapling).ToList(),
                    ReplantOffered = havelines.Any(l => l.Offered),
                    ReplantNeedsLevel = havelines.Any(l => l.Offered) ? 0 : havelines.Where(l => l.NeedsLevel > 0).Select(l => l.NeedsLevel).DefaultIfEmpty(0).Min(),
                    Replant = havelines.Any(l => l.Ticked),
                    WrongBiome = havelines.Count > 0 && havelines.All(l => l.WrongBiome)
                });
            }
            // Ordinal order keeps the rows the same whatever the culture.
            return lines.OrderBy(l => l.Tier).ThenBy(l => l.Kind, StringComparer.Ordinal).ToList();
        }

        /// <summary>Whether the colony may fell a prefab: its kind is not among
        /// <paramref name="unfelled"/>.</summary>
        public static bool MayFell(string prefab, ICollection<string> unfelled)
            => unfelled == null || unfelled.Count == 0 || !unfelled.Contains(TreeKinds.Of(prefab));
    }
}
