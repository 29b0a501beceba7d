using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Everything the colony may cut, carry off and plant: which prefabs count as
    // trees, logs and stumps, which tool tier each wants, and the sapling that
    // plants each tree back.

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
    // tier among the trees it grows into, and the biomes it grows in.
    public sealed class SaplingInfo
    {
        public SaplingInfo(string sapling, string seed, string name, int treeTier, int biomes)
        {
            Sapling = sapling;
            Seed = seed;
            Name = name;
            TreeTier = treeTier;
            Biomes = biomes;
        }
        public string Sapling { get; }
        public string Seed { get; }
        public string Name { get; }
        public int TreeTier { get; }
        public int Biomes { get; }
    }

    public sealed class TreeCatalog
    {
        private readonly Dictionary<string, ChopKind> _kinds = new Dictionary<string, ChopKind>();
        // The tool each chop wants, keyed the same as the kinds.
        private readonly Dictionary<string, int> _tiers = new Dictionary<string, int>();
        // Prefab names of the trees known to have a stump.
        private readonly HashSet<string> _treesWithStump = new HashSet<string>();
        // Inverse of the stump link: which trees leave a given stump behind,
        // so a stump can be traced back to the sapling that could replant it.
        private readonly Dictionary<string, List<string>> _treesOfStump = new Dictionary<string, List<string>>();
        // Tree prefab -> the sapling it is put back with, and the seed it grows from.
        private readonly Dictionary<string, ReplantInfo> _replantOfTree = new Dictionary<string, ReplantInfo>();
        // Tree prefab -> every sapling that grows into it.
        private readonly Dictionary<string, List<string>> _saplingsOfTree = new Dictionary<string, List<string>>();
        // Anything the catalogue knows as worth collecting, such as seeds.
        private readonly HashSet<string> _collectibles = new HashSet<string>();
        // Sapling prefabs added so far.
        private readonly HashSet<string> _saplings = new HashSet<string>();
        // What each sapling is, beside its seed - for the window's readout.
        private readonly List<SaplingInfo> _saplingInfos = new List<SaplingInfo>();

        // The number of prefabs known as trees.
        public int TreeCount => _kinds.Values.Count(k => k == ChopKind.Tree);
        public int SaplingCount => _saplings.Count;
        public int CollectibleCount => _collectibles.Count;
        public IReadOnlyList<SaplingInfo> Saplings => _saplingInfos;

        // Every tree prefab with the tool tier it needs.
        public IReadOnlyDictionary<string, int> Trees
            => _kinds.Where(k => k.Value == ChopKind.Tree).ToDictionary(k => k.Key, k => _tiers[k.Key]);

        // Adds a tree with the tool tier it needs and, if it has one, the stump it leaves.
        public void AddTree(string tree, int minToolTier, string stump)
        {
            _kinds[tree] = ChopKind.Tree;
            _tiers[tree] = minToolTier;
            if (string.IsNullOrEmpty(stump)) return;
            _treesWithStump.Add(tree);
            List<string> trees;
            // Builds the stump-to-trees link in the same order as AddTree is called, which is the
            // order TryGetReplantForStump asks in.
            if (!_treesOfStump.TryGetValue(stump, out trees)) _treesOfStump[stump] = trees = new List<string>();
            if (!trees.Contains(tree)) trees.Add(tree);
        }
        public void AddLog(string log, int minToolTier) => AddIfNew(log, ChopKind.Log, minToolTier);
        public void AddStump(string stump, int minToolTier) => AddIfNew(stump, ChopKind.Stump, minToolTier);

        public void AddSapling(string sapling, string seed, IEnumerable<string> growsInto, int biomes = -1, string name = null)
        {
            var trees = growsInto.ToList();
            // Every sapling is listed as growing each of its trees; the first one
            // added for a tree is the one it is planted back with.
            if (_saplings.Add(sapling))
            {
                // The tier shown is the highest among the trees already added. Trees added after
                // their sapling are not counted, and a sapling with no known tree gets 0.
                int tier = trees.Where(_tiers.ContainsKey).Select(t => _tiers[t]).DefaultIfEmpty(0).Max();
                _saplingInfos.Add(new SaplingInfo(sapling, seed, name ?? sapling, tier, biomes));
            }
            AddCollectible(seed);
            foreach (string tree in trees)
            {
                // The first sapling added for a tree is kept for replanting; later ones only join
                // the list of saplings that grow it.
                if (!_replantOfTree.ContainsKey(tree)) _replantOfTree[tree] = new ReplantInfo(sapling, seed);
                List<string> grows;
                if (!_saplingsOfTree.TryGetValue(tree, out grows)) _saplingsOfTree[tree] = grows = new List<string>();
                if (!grows.Contains(sapling)) grows.Add(sapling);
            }
        }
        public void AddCollectible(string item) { if (!string.IsNullOrEmpty(item)) _collectibles.Add(item); }

        public ChopKind KindOf(string prefab)
            => prefab == null || !_kinds.TryGetValue(prefab, out ChopKind kind) ? ChopKind.None : kind;
        /// <summary>
        /// A known prefab always has a tier, because every path that sets a kind also sets its
        /// tier, so the lookup does not throw once KindOf finds it.
        /// </summary>
        public bool CanChop(string prefab, int toolTier) => KindOf(prefab) != ChopKind.None && _tiers[prefab] <= toolTier;

        public bool HasStump(string tree) => tree != null && _treesWithStump.Contains(tree);
        public bool IsCollectible(string item) => item != null && _collectibles.Contains(item);

        // How to put a felled tree back: asked of the sapling that grew it.
        public bool TryGetReplantForTree(string tree, out ReplantInfo info)
        {
            info = null;
            return tree != null && _replantOfTree.TryGetValue(tree, out info);
        }

        // Every sapling that grows into a tree. Empty for a tree nothing in the
        // catalogue grows.
        public IEnumerable<string> SaplingsOfTree(string tree) =>
            tree != null && _saplingsOfTree.TryGetValue(tree, out List<string> s) ? s : new string[0];

        // What a stump's tree is planted back as: asked of each tree that leaves this
        // stump, the first one with a sapling wins.
        public bool TryGetReplantForStump(string stump, out ReplantInfo info)
        {
            info = null;
            if (stump == null || !_treesOfStump.TryGetValue(stump, out List<string> trees)) return false;
            foreach (string tree in trees)
                if (TryGetReplantForTree(tree, out info)) return true;
            return false;
        }

        private void AddIfNew(string prefab, ChopKind kind, int minToolTier)
        {
            // Logs and stumps keep their first registration and never overwrite a tree, while
            // AddTree always overwrites.
            if (string.IsNullOrEmpty(prefab) || _kinds.ContainsKey(prefab)) return;
            _kinds[prefab] = kind;
            _tiers[prefab] = minToolTier;
        }
    }
}
