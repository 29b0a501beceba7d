using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The decision itself, kept out of the game so it is testable.</summary>
    public static class FarmerBrain
    {
        public static FarmerAction Decide(FarmerSituation s)
        {
            // Seeds are counted out of what is carried only when there is a plot to sow, never
            // more than is carried. Example: carrying 12 with 5 seeds and a plantable plot leaves
            // 7 grain; without a plot all 12 count.
            var grain = System.Math.Max(0, s.CarryTotal - (s.PlantablePlot
                ? System.Math.Min(System.Math.Max(0, s.SeedsInHand), s.CarryTotal) : 0));
            // Without a hut nothing else matters, not even grain in hand.
            if (!s.HasHut) return FarmerAction.Unemployed;

            // Something to put away and no room for it: wait.
            if (s.StorageFull && grain > 0) return FarmerAction.WaitStorageFull;
            // Night outranks every trade.
            if (s.IsNight) return grain > 0 ? FarmerAction.Deposit : FarmerAction.Rest;
            // A capacity of 0 or less is raised to 1 so a farmer holding any grain deposits
            // instead of never filling up.
            var full = System.Math.Max(1, s.CarryCapacity);
            if (grain >= full) return FarmerAction.Deposit;
            // With no field any grain goes home first; only an empty-handed farmer waits.
            if (!s.HasField) return grain > 0 ? FarmerAction.Deposit : FarmerAction.WaitNoField;
            if (s.DropsNearby) return FarmerAction.Gather;       // her own grain, lying where she left it
            if (s.RipeCrop) return FarmerAction.Harvest;
            if (s.PlantablePlot && s.SeedToPlant) return FarmerAction.Plant;
            if (s.UncultivatedPlot && s.HasCultivator) return FarmerAction.Cultivate;
            // Grain below a full load is banked only once there is no field work left.
            if (grain > 0) return FarmerAction.Deposit;          // bring the crop home and bank it
            if (s.UncultivatedPlot) return FarmerAction.WaitNeedsCultivator;
            if (s.PlantablePlot) return FarmerAction.WaitNeedsSeeds; // nothing to put in them
            return FarmerAction.WaitGrowing;
        }
    }

    /// <summary>What the fields have been found to hold, drawn as the tally.</summary>
    public sealed class PlotTally
    {
        public int Fields;
        public int Plots;
        public int Building;
        public int Water;
        public int Slope;
        public int Blocked;
        /// <summary>
        /// Not floored: if the excluded counts overlap, Usable can go negative, which Tally shows
        /// as none free.
        /// </summary>
        public int Usable { get { return Plots - Building - Water - Slope - Blocked; } }
    }

    /// <summary>
    /// The sentences the plots page is made of.
    /// </summary>
    public static class FieldWords
    {
        /// <summary>
        /// The status when no plot can be worked: the colony has no field,
        /// or its fields have no usable ground.
        /// </summary>
        public static string NoFieldStatus(int fields) =>
            fields <= 0 ? "$vc_status_needs $vc_a_field" : "$vc_status_field_no_ground";

        /// <summary>
        /// Whether to show the build tip for a field: only while there is none.
        /// </summary>
        public static bool ShowsFieldTip(int fields) => fields == 0;

        public static string Tally(PlotTally t) =>
            $"{t.Fields} field{(t.Fields == 1 ? "" : "s")}, {t.Plots} plots, {(t.Usable > 0 ? t.Usable + " free" : "none free")}: " +
            $"{t.Building} by a building, {t.Water} in water, {t.Slope} off the marker's height, {t.Blocked} with something on them";
    }

    /// <summary>How many seeds, and how often, a farmer fetches.</summary>
    public static class SeedBatch
    {
        /// <summary>At most this many in one trip.</summary>
        public const int Max = 20;

        /// <summary>
        /// How long before the chest is looked in again when a trip took
        /// nothing.
        /// </summary>
        public const float RetrySeconds = 2f;

        /// <summary>
        /// No wait after a trip that took seeds; otherwise the retry delay.
        /// </summary>
        public static float LookAgainIn(int taken) => taken != 0 ? 0f : RetrySeconds;

        /// <summary>What the plots still want beyond what is in hand, no more
        /// than the chest holds or the hand has room for, rounded down to
        /// whole packets of the seed count. Never negative.</summary>
        public static int ToTake(int plotsWanting, int seedCount, int inChest, int inHand)
        {
            var count = System.Math.Max(1, seedCount);
            // Example: 3 plots wanting, 2 per packet, 1 in hand gives need 5; room is 19; with 4
            // in chest whole is 4 and 4 are taken.
            var need = System.Math.Max(0,
                plotsWanting * count - System.Math.Max(0, inHand));
            var room = System.Math.Max(0, Max - System.Math.Max(0, inHand));
            var whole = System.Math.Min(need, System.Math.Min(room, System.Math.Max(0, inChest)));
            // Rounds down to a whole number of packets, so a packet is never split across trips;
            // if room or chest hold less than one packet, nothing is taken.
            return whole - whole % count;
        }
    }

    /// <summary>
    /// The geometry of a field and the rules about which plots it keeps.
    /// </summary>
    public static class FieldPlots
    {
        /// <summary>
        /// How close, on the ground, a point must be to a plot to count as
        /// on it.
        /// </summary>
        public const float OnPlotTolerance = 0.4f;

        /// <summary>
        /// The size of a field's cell.
        /// </summary>
        public const float Spacing = 1.25f;

        /// <summary>
        /// Whether a plot is left out: for a field that is not the colony's
        /// own, or while the site is busy, the plots on the site's margin;
        /// otherwise those inside walls.
        /// </summary>
        public static bool LeftOut(bool onSiteMargin, bool insideWalls, bool ownFarm, bool siteBusy) =>
            !ownFarm || siteBusy ? onSiteMargin : insideWalls;

        /// <summary>Whether an unfinished build or upgrade order holds the site.</summary>
        public static bool SiteBusy(OrderKind kind, bool done) =>
            !done && (kind == OrderKind.Build || kind == OrderKind.Upgrade);

        static double Flat(Vec3 a, Vec3 b) =>
            System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

        /// <summary>The rules of both lists, earlier first, dropping any that
        /// stands within twice the tolerance of one already kept.</summary>
        public static List<PlotRule> Merge(IEnumerable<PlotRule> earlier, IEnumerable<PlotRule> later)
        {
            var merged = new List<PlotRule>();
            // Twice the tolerance so two kept rules can never both claim a point within tolerance
            // of each.
            double near = OnPlotTolerance * 2f;
            // Earlier rules come first, so on a clash the earlier list wins; null lists and null
            // rules are skipped.
            foreach (var rule in (earlier ?? Enumerable.Empty<PlotRule>()).Concat(later ?? Enumerable.Empty<PlotRule>()))
            {
                if (rule == null || merged.Any(k => Flat(k.At, rule.At) <= near)) continue;
                merged.Add(rule);
            }
            return merged;
        }

        /// <summary>Whether any plot stands within tolerance of the point.</summary>
        public static bool OnPlot(Vec3 at, IEnumerable<Vec3> plots) =>
            plots.Any(p => (p.X - at.X) * (p.X - at.X) + (p.Z - at.Z) * (p.Z - at.Z)
                           <= OnPlotTolerance * OnPlotTolerance);
    }

    /// <summary>
    /// A colony's plots and which of them are taken, indexed by a flat cell
    /// grid so a lookup only visits the cells around the point.
    /// </summary>
    public sealed class PlotIndex
    {
        readonly IReadOnlyList<Vec3> _plots;
        readonly float _tolerance;
        readonly float _cell;
        readonly bool[] _taken;
        readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public PlotIndex(IReadOnlyList<Vec3> plots, float tolerance)
        {
            _plots = plots ?? new List<Vec3>();
            _tolerance = tolerance;
            // The cell is twice the tolerance, so the 3x3 cells visited cover the reach of both
            // IndexOf and MarkStanding; the 0.01 floor keeps a zero tolerance from dividing by
            // zero.
            _cell = System.Math.Max(0.01f, tolerance * 2f);
            _taken = new bool[_plots.Count];
            for (var i = 0; i < _plots.Count; i++)
            {
                var key = Key(Cell(_plots[i].X), Cell(_plots[i].Z));
                if (!_cells.TryGetValue(key, out var list))
                    _cells[key] = list = new List<int>();
                list.Add(i);
            }
        }

        public int Count => _plots.Count;

        /// <summary>The plot nearest the point within tolerance, the lower
        /// index on a tie; -1 when there is none.</summary>
        public int IndexOf(Vec3 at)
        {
            var best = -1;
            // Starting at the tolerance squared means only plots within tolerance can be chosen;
            // equal distance counts as on.
            var bestDist = _tolerance * _tolerance;
            var cx = Cell(at.X);
            var cz = Cell(at.Z);
            for (var x = cx - 1; x <= cx + 1; x++)
                for (var z = cz - 1; z <= cz + 1; z++)
                {
                    if (!_cells.TryGetValue(Key(x, z), out var list)) continue;
                    foreach (var i in list)
                    {
                        var p = _plots[i];
                        var d = (p.X - at.X) * (p.X - at.X) + (p.Z - at.Z) * (p.Z - at.Z);
                        if (d > bestDist) continue;
                        // On an equal distance the lower index wins whatever order the cells are
                        // visited in.
                        if (best < 0 || d < bestDist || i < best)
                        {
                            best = i;
                            bestDist = d;
                        }
                    }
                }
            return best;
        }

        /// <summary>Marks every plot within twice the tolerance of something
        /// standing there as taken.</summary>
        public void MarkStanding(Vec3 at)
        {
            double reach = _tolerance * 2d;
            var cx = Cell(at.X);
            var cz = Cell(at.Z);
            for (var x = cx - 1; x <= cx + 1; x++)
                for (var z = cz - 1; z <= cz + 1; z++)
                {
                    if (!_cells.TryGetValue(Key(x, z), out var list)) continue;
                    foreach (var i in list)
                    {
                        var p = _plots[i];
                        double dx = p.X - at.X;
                        double dz = p.Z - at.Z;
                        if (dx * dx + dz * dz <= reach * reach) _taken[i] = true;
                    }
                }
        }

        public bool IsTaken(int plot) => plot >= 0 && plot < _taken.Length && _taken[plot];

        public void ClearStanding() => System.Array.Clear(_taken, 0, _taken.Length);

        int Cell(float v) => (int)System.Math.Floor(v / _cell);

        /// <summary>
        /// The x cell takes the high 32 bits and z, cast to uint so a negative one does not
        /// sign-extend, the low 32, so distinct cells get distinct keys.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    }

    public sealed class PlantInfo
    {
        /// <summary>How many plants one seed puts down. Floored at 1.</summary>
        public int SeedCount { get; }
        /// <summary>Whether the plant is a vine.</summary>
        public bool IsVine { get; }
        /// <summary>Whether what it yields is food.</summary>
        public bool IsFood { get; }
        public PlantInfo(string piece, string seed, string nameToken, string grown,
            string yieldItem, bool isPickable, int biomes, float growRadius,
            bool isVine = false, bool isFood = false, int seedCount = 1)
        {
            // Floored at 1 so packet rounding in SeedBatch.ToTake never divides by zero.
            SeedCount = System.Math.Max(1, seedCount);
            IsVine = isVine;
            IsFood = isFood;
            Piece = piece;
            Seed = seed;
            NameToken = nameToken;
            Grown = grown;
            YieldItem = yieldItem;
            IsPickable = isPickable;
            Biomes = biomes;
            GrowRadius = growRadius;
        }

        /// <summary>The prefab name of what is planted.</summary>
        public string Piece { get; }
        /// <summary>The seed asked for.</summary>
        public string Seed { get; }
        /// <summary>The plant's own name.</summary>
        public string NameToken { get; }
        /// <summary>What the plant grows into.</summary>
        public string Grown { get; }
        /// <summary>What one harvest gives.</summary>
        public string YieldItem { get; }
        /// <summary>Whether the grown plant can be picked.</summary>
        public bool IsPickable { get; }
        /// <summary>All biomes set are accepted.</summary>
        public int Biomes { get; }
        /// <summary>The room the plant needs to grow.</summary>
        public float GrowRadius { get; }
    }

    /// <summary>
    /// One crop a colony can grow: the piece that is planted, the seed that
    /// puts it down, what it grows into and what it yields.
    /// </summary>
    public sealed class CropInfo
    {
        /// <summary>How many plants one seed puts down. Floored at 1.</summary>
        public int SeedCount { get; }
        /// <summary>Whether what it yields is food.</summary>
        public bool IsFood { get; }
        public CropInfo(string piece, string seed, string grown, string yield, string nameToken,
            int biomes, float growRadius, bool isFood = false, int seedCount = 1)
        {
            SeedCount = System.Math.Max(1, seedCount);
            IsFood = isFood;
            Piece = piece;
            Seed = seed;
            Grown = grown;
            Yield = yield;
            NameToken = nameToken;
            Biomes = biomes;
            GrowRadius = growRadius;
        }

        /// <summary>The prefab name of what is planted.</summary>
        public string Piece { get; }
        /// <summary>What is put down to plant it.</summary>
        public string Seed { get; }
        /// <summary>What the plant is once grown.</summary>
        public string Grown { get; }
        /// <summary>What one harvest gives.</summary>
        public string Yield { get; }
        /// <summary>The plant's own name.</summary>
        public string NameToken { get; }
        /// <summary>All biomes set are accepted.</summary>
        public int Biomes { get; }
        /// <summary>The room the plant needs to grow.</summary>
        public float GrowRadius { get; }

        /// <summary>A bush is its own grown stage.</summary>
        public bool IsBush => Piece == Grown;
    }

    public static class CropCatalog
    {
        /// <summary>
        /// Every pickable plant that is not a vine and has a seed, a grown
        /// stage and a yield, one per piece: the first declared wins.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CropInfo> Crops(
            System.Collections.Generic.IEnumerable<PlantInfo> plants) =>
            plants.Where(p => p != null && p.IsPickable && !p.IsVine
                && !string.IsNullOrEmpty(p.Seed) && !string.IsNullOrEmpty(p.Grown)
                && !string.IsNullOrEmpty(p.YieldItem))
                .GroupBy(p => p.Piece, System.StringComparer.Ordinal)
                .Select(g => g.First())
                .Select(p => new CropInfo(p.Piece, p.Seed, p.Grown, p.YieldItem,
                    p.NameToken, p.Biomes, p.GrowRadius, p.IsFood, p.SeedCount))
                .ToList();
    }

    /// <summary>One crop on the field-task panel.</summary>
    public sealed class CropLine
    {
        public CropInfo Crop;
        public bool Ticked;
        public bool Offered;
    }

    /// <summary>
    /// Which crops the field-task panel offers and ticks, and which one an
    /// idle grower starts on.
    /// </summary>
    public static class CropChoice {
        /// <summary>Below this stock of its yield, a crop whose yield seeds
        /// another is still worth planting.</summary>
        public const int SeedReserve = 6;

        /// <summary>One line per crop: offered where it grows in the hut's
        /// biome (0 matches any), and ticked only where offered. A bush is
        /// ticked when its entry is in <paramref name="unticked"/>, anything
        /// else when it is not.</summary>
        public static System.Collections.Generic.List<CropLine> Lines(
            System.Collections.Generic.IEnumerable<CropInfo> crops, int hutBiome,
            System.Collections.Generic.ICollection<string> unticked) =>
            crops.Select(c => {
                // A 0 on either side means any biome, so an unknown hut biome offers everything.
                var offered = c.Biomes == 0 || hutBiome == 0 || (c.Biomes & hutBiome) != 0;
                return new CropLine { Crop = c, Offered = offered,
                    Ticked = offered && unticked.Contains(Entry(c)) == c.IsBush };
            }).ToList();

        /// <summary>How a choice names a crop: a bush by its piece with the
        /// "+" mark, anything else by its own piece.</summary>
        public static string Entry(CropInfo crop) => crop.IsBush ? "+" + crop.Piece : crop.Piece;

        /// <summary>Whether a crop's entry is saved: a bush when ticked,
        /// anything else when not.</summary>
        public static bool EntrySaved(CropInfo crop, bool ticked) => crop.IsBush ? ticked : !ticked;

        /// <summary>Whether a crop is worth planting: food always; otherwise
        /// one whose yield seeds no other crop, or whose yield is short in
        /// stock.</summary>
        public static bool WorthPlanting(CropInfo crop,
            System.Collections.Generic.IEnumerable<CropInfo> crops,
            System.Func<string, int> stock) =>
            crop.IsFood || !crops.Any(c => !ReferenceEquals(c, crop) && c.Seed == crop.Yield)
                || stock(crop.Yield) < SeedReserve;

        /// <summary>
        /// The first ticked crop from the turn onward that has seed, with the
        /// turn moved past it; null when none has.
        /// </summary>
        public static CropInfo Next(System.Collections.Generic.IReadOnlyList<CropInfo> ticked,
            System.Func<string, bool> hasSeed, ref int turn)
        {
            // An empty list returns null at once, before turn % count could divide by zero.
            var count = ticked.Count;
            for (var j = 0; j < count; j++)
            {
                // Adding count keeps a negative turn in range; example: turn -1 with 4 crops
                // starts at index 3.
                var i = ((turn % count) + count + j) % count;
                if (!hasSeed(ticked[i].Seed)) continue;
                // Turn may equal count here; the next call wraps it to 0.
                turn = i + 1;
                return ticked[i];
            }
            return null;
        }
    }

    /// <summary>
    /// How long a plot the grower could not seed is kept off the open list.
    /// </summary>
    public static class PlotRetry
    {
        /// <summary>By how many times it has come back unseeded: ten minutes,
        /// half an hour at the second time, an hour from the third.</summary>
        public static float Seconds(int failures) =>
            failures >= 3 ? 3600f : failures == 2 ? 1800f : 600f;
    }
}
