/*
 * Gathers chests' food accounts into running totals and a per-food list of chest indices. Add is
 * called once per chest: it takes the next chest number, adds the kept food less what the kitchen
 * is working with, and adds the spare food separately. Menu offers the spare totals while any
 * exist and the kept totals otherwise, and Chests says where a food is kept.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a colony's food ought to be asked for, in the order it should be eaten.
    /// </summary>
    /// <remarks>
    /// The stocks are the chests' own accounts, added one chest at a time. What remains here is
    /// the recipe: which food is on the menu, and which chests hold each food, in the order
    /// they were added.
    /// </remarks>
    public sealed class Pantry
    {
        /// <summary>
        /// Add ignores non-food lines; a null test treats nothing as food.
        /// </summary>
        private readonly Func<string, bool> _isFood;
        /// <summary>
        /// The next chest index; the first Add call is chest 0.
        /// </summary>
        private int _chests;
        private readonly Dictionary<string, int> _stock = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _spare = new Dictionary<string, int>();
        /// <summary>
        /// For each food, the chests holding kept stock of it, in the order Add met them.
        /// </summary>
        private readonly Dictionary<string, List<int>> _where = new Dictionary<string, List<int>>();

        public Pantry(Func<string, bool> isFood)
        {
            _isFood = isFood ?? (_ => false);
        }

        /// <summary>Add one chest's account to the pantry. <paramref name="contents"/> is what it is kept
        /// for; <paramref name="spare"/> is what it holds spare, which is eaten ahead of the kept
        /// stock. <paramref name="kitchen"/> is what is on hand to cook with and not on the menu, by
        /// the kind it is — work in the doing.</summary>
        public void Add(IEnumerable<KeyValuePair<string, int>> contents,
            IEnumerable<KeyValuePair<string, int>> spare, IReadOnlyDictionary<string, int> kitchen)
        {
            int chest = _chests++;
            foreach (var line in contents)
            {
                if (!_isFood(line.Key)) continue;
                // Example: a chest kept for 10 fish while the kitchen has 4 in hand counts 6; with
                // 10 or more in hand the line adds nothing and the chest is not listed.
                int kept = line.Value - (kitchen != null && kitchen.TryGetValue(line.Key, out int hot) ? hot : 0);
                if (kept <= 0) continue;
                _stock[line.Key] = (_stock.TryGetValue(line.Key, out int had) ? had : 0) + kept;
                if (!_where.TryGetValue(line.Key, out List<int> found)) _where[line.Key] = found = new List<int>();
                // A chest is recorded for a food only when it adds a positive kept amount.
                found.Add(chest);
            }
            foreach (var line in spare)
            {
                if (!_isFood(line.Key)) continue;
                // Spare food is summed without the kitchen deduction and records no chest. Any
                // spare food line, even one with a count of zero, adds a key and so moves the menu
                // off the kept stock.
                _spare[line.Key] = (_spare.TryGetValue(line.Key, out int had) ? had : 0) + line.Value;
            }
        }

        /// <summary>Whether the pantry holds no spare food, so that only the kept stock is on the menu.</summary>
        public bool KeptOnly { get { return _spare.Count == 0; } }

        /// <summary>What there is on the menu: the spare food while there is any, otherwise the
        /// kept stock.</summary>
        public IReadOnlyDictionary<string, int> Menu { get { return KeptOnly ? (IReadOnlyDictionary<string, int>)_stock : _spare; } }

        /// <summary>The chests that hold this food, in the order they were met — the same order
        /// <see cref="Add"/> saw them in.</summary>
        public IReadOnlyList<int> Chests(string item)
        {
            // Null or unknown food gives an empty array; otherwise the pantry's own list is
            // returned, and later Add calls extend it.
            if (item == null || !_where.TryGetValue(item, out List<int> found)) return new int[0];
            return found;
        }
    }
}
