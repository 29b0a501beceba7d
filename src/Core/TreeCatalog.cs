/*
 * Holds a name-keyed catalog that is filled by the Add calls and then queried by prefab name.
 * AddTree, AddLog and AddStump record each prefab's kind and the lowest tool tier that fells it.
 * AddSapling links a sapling to the trees it grows into and registers its seed as collectible.
 * Stumps are linked back to the trees that leave them, so a stump's replant answer comes through
 * those trees. Order matters: a sapling's level comes from tiers already recorded, so trees should
 * be added before their saplings. Queries answer None, 0 or false for a null or unknown name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The sapling a tree is planted back with, and the seed it grows from.
    public sealed class ReplantInfo
    {
        public ReplantInfo(string sapling, string seed)
        {
            Sapling = sapling;
            Seed = seed;
        }
        public string Sapling { get; }
        public string Seed { get; }
    }

    // One sapling the catalogue knows: its seed, its display name, the highest tool
    // tier among the trees it grows into, the biomes it grows in, and whether it is
    // planted from its seed alone.
    public sealed class SaplingInfo
    {
        public SaplingInfo(string sapling, string seed, string name, int treeTier, int biomes, bool seedOnly)
        {
            Sapling = sapling;
            Seed = seed;
            Name = name;
            TreeTier = treeTier;
            Biomes = biomes;
            SeedOnly = seedOnly;
        }
        public string Sapling { get; }
        public string Seed { get; }
        public string Name { get; }
        public int TreeTier { get; }
        public int Biomes { get; }
        public bool SeedOnly { get; }
    }

    // The trees, logs and stumps the colony can fell, with the tool tier each needs;
    // the stumps standing trees leave; the saplings that grow into each tree and the
    // seed each takes to plant; and the items worth picking up. Game-free in itself.
    public sealed class TreeCatalog
    {
        /// <summary>
        /// Each prefab's kind. AddTree overwrites an entry, while AddLog and AddStump keep whatever
        /// entry came first.
        /// </summary>
        private readonly Dictionary<string, ChopKind> _kinds = new Dictionary<string, ChopKind>();
        /// <summary>
        /// Set in step with _kinds, so every name in _kinds has a tier here; CanChop and Trees
        /// index it directly on that basis.
        /// </summary>
        private readonly Dictionary<string, int> _tiers = new Dictionary<string, int>();
        private readonly HashSet<string> _treesWithStump = new HashSet<string>();
        /// <summary>
        /// Stump name to the trees that leave it, each listed once, in the order they were added.
        /// </summary>
        private readonly Dictionary<string, List<string>> _treesOfStump = new Dictionary<string, List<string>>();
        /// <summary>
        /// One replant answer per tree: the first sapling registered for it wins.
        /// </summary>
        private readonly Dictionary<string, ReplantInfo> _replantOfTree = new Dictionary<string, ReplantInfo>();
        private readonly Dictionary<string, List<string>> _saplingsOfTree = new Dictionary<string, List<string>>();
        private readonly HashSet<string> _collectibles = new HashSet<string>();
        private readonly HashSet<string> _saplings = new HashSet<string>();
        /// <summary>
        /// One entry per distinct sapling name, in order of first registration.
        /// </summary>
        private readonly List<SaplingInfo> _saplingInfos = new List<SaplingInfo>();

        public int TreeCount => _kinds.Values.Count(k => k == ChopKind.Tree);
        public int SaplingCount => _saplings.Count;
        public int CollectibleCount => _collectibles.Count;
        public IReadOnlyList<SaplingInfo> Saplings => _saplingInfos;
        /// <summary>
        /// A fresh dictionary on every read, of trees only, each with its tier.
        /// </summary>
        public IReadOnlyDictionary<string, int> Trees => _kinds.Where(k => k.Value == ChopKind.Tree).ToDictionary(k => k.Key, k => _tiers[k.Key]);

        // A standing tree. Its stump is optional.
        public void AddTree(string tree, int minToolTier, string stump)
        {
            // Unlike AddIfNew, this overwrites, so a name first added as a log or stump becomes a
            // tree with the new tier.
            _kinds[tree] = ChopKind.Tree;
            _tiers[tree] = minToolTier;
            // Without a stump the tree is still recorded, but HasStump stays false and no stump
            // points back to it.
            if (string.IsNullOrEmpty(stump)) return;
            _treesWithStump.Add(tree);
            if (!_treesOfStump.TryGetValue(stump, out var trees))
                _treesOfStump[stump] = trees = new List<string>();
            if (!trees.Contains(tree)) trees.Add(tree);
        }

        public void AddLog(string log, int minToolTier) => AddIfNew(log, ChopKind.Log, minToolTier);
        public void AddStump(string stump, int minToolTier) => AddIfNew(stump, ChopKind.Stump, minToolTier);

        public void AddSapling(string sapling, string seed, IEnumerable<string> growsInto, int biomes = -1, string name = null, bool seedOnly = true)
        {
            // Materialised once because the list is read twice, for the level and for the links.
            var trees = growsInto.ToList();
            // A repeated sapling adds no second info, but its links and seed below are still
            // recorded.
            if (_saplings.Add(sapling))
            {
                // The highest tier among the listed trees already in the catalog, e.g. trees at
                // tiers 1 and 3 give 3; unknown trees are ignored and none known gives 0.
                int minLevel = trees.Where(_tiers.ContainsKey).Select(t => _tiers[t]).DefaultIfEmpty(0).Max();
                _saplingInfos.Add(new SaplingInfo(sapling, seed, name ?? sapling, minLevel, biomes, seedOnly));
            }
            // Registered even for a repeated sapling; an empty seed is skipped by AddCollectible.
            AddCollectible(seed);
            foreach (var tree in trees)
            {
                if (!_replantOfTree.ContainsKey(tree)) _replantOfTree[tree] = new ReplantInfo(sapling, seed);
                if (!_saplingsOfTree.TryGetValue(tree, out var grown)) _saplingsOfTree[tree] = grown = new List<string>();
                if (!grown.Contains(sapling)) grown.Add(sapling);
            }
        }

        public void AddCollectible(string item)
        {
            if (!string.IsNullOrEmpty(item)) _collectibles.Add(item);
        }

        public ChopKind KindOf(string prefab) => prefab != null && _kinds.TryGetValue(prefab, out var kind) ? kind : ChopKind.None;
        public int TierOf(string prefab) => prefab != null && _tiers.TryGetValue(prefab, out var tier) ? tier : 0;
        /// <summary>
        /// Indexing _tiers is sound because any kind other than None means the name is in _kinds,
        /// which always has a tier; a null name stops at KindOf. A tree at tier 2 falls to a tool
        /// of tier 2 or more.
        /// </summary>
        public bool CanChop(string prefab, int toolTier) => KindOf(prefab) != ChopKind.None && _tiers[prefab] <= toolTier;
        public bool HasStump(string tree) => tree != null && _treesWithStump.Contains(tree);
        public bool IsCollectible(string item) => item != null && _collectibles.Contains(item);
        public bool TryGetReplantForTree(string tree, out ReplantInfo info)
        {
            info = null;
            return tree != null && _replantOfTree.TryGetValue(tree, out info);
        }

        // Every sapling that grows into the tree.
        public IEnumerable<string> SaplingsOfTree(string tree) =>
            tree != null && _saplingsOfTree.TryGetValue(tree, out var grown) ? grown : Enumerable.Empty<string>();

        // For a stump, via any standing tree that leaves it.
        public bool TryGetReplantForStump(string stump, out ReplantInfo info)
        {
            info = null;
            // The stump's trees are tried in the order they were added, and the first with replant
            // info answers.
            if (stump == null || !_treesOfStump.TryGetValue(stump, out var trees)) return false;
            foreach (var tree in trees)
                if (TryGetReplantForTree(tree, out info)) return true;
            return false;
        }

        private void AddIfNew(string prefab, ChopKind kind, int minToolTier)
        {
            // An empty name is ignored, and an existing entry of any kind keeps its kind and tier.
            if (string.IsNullOrEmpty(prefab) || _kinds.ContainsKey(prefab)) return;
            _kinds[prefab] = kind;
            _tiers[prefab] = minToolTier;
        }
    }
}
