/*
 * Gathers what a site scan found for SiteCheck.Judge. It keeps a count per obstacle kind and the
 * set of blocking reasons. For each axe or pickaxe obstacle it keeps a tier entry, with the
 * highest tier per tool. It also holds flags and figures about digging, raising and the player's
 * own piece.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class SiteFindings
    {
        /// <summary>
        /// The sorted collections keep kinds and reasons in enum-value order, so Judge's First() on
        /// Red gives the lowest-valued reason.
        /// </summary>
        private readonly SortedDictionary<ClearKind, int> _clear = new SortedDictionary<ClearKind, int>();
        private readonly SortedSet<RedReason> _red = new SortedSet<RedReason>();
        private readonly List<KeyValuePair<ClearKind, int>> _tiers = new List<KeyValuePair<ClearKind, int>>();

        public IReadOnlyDictionary<ClearKind, int> Clear { get { return _clear; } }
        public IReadOnlyCollection<RedReason> Red { get { return _red; } }
        public IReadOnlyList<KeyValuePair<ClearKind, int>> Tiers { get { return _tiers; } }

        public bool Dig { get; set; }
        public bool DeepDig { get; set; }

        public bool Raise { get; set; }
        public int Stone { get; set; }

        public float Floor { get; set; }

        public float ReachBelow { get; set; }

        public float Natural { get; set; }

        public float Target { get; set; }

        public OwnPieceWhy OwnPieceWhy { get; set; }
        public int PutBacks { get; set; }

        /// <summary>
        /// A value of -1 means no obstacle needing this tool was added; the first such obstacle
        /// lifts it to at least 0.
        /// </summary>
        public int AxeTier { get; private set; } = -1;
        public int PickaxeTier { get; private set; } = -1;

        public List<string> Unbreakable { get; } = new List<string>();

        public string OwnPiece { get; set; } = "";

        public string OwnPieceNewPiece { get; set; } = "";

        public void Add(ClearKind kind, int toolTier = 0)
        {
            _clear[kind] = _clear.TryGetValue(kind, out int n) ? n + 1 : 1;

            // Negative tiers are stored as 0. Every kind is counted in Clear, but only kinds that
            // need a tool also go into Tiers, one entry per call.
            toolTier = System.Math.Max(0, toolTier);
            ToolKind? tool = SiteCheck.ToolFor(kind);
            if (tool == ToolKind.Axe) AxeTier = System.Math.Max(AxeTier, toolTier);
            if (tool == ToolKind.Pickaxe) PickaxeTier = System.Math.Max(PickaxeTier, toolTier); // Per-tool maximum only

            if (tool != null)
            {
                _tiers.Add(new KeyValuePair<ClearKind, int>(kind, toolTier));
            }
        }

        public void AddRed(RedReason reason)
        {
            if (reason != RedReason.None) _red.Add(reason);
        }
    }
}
