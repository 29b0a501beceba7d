/*
 * Decides which crops appear in the farmers' list and whether each is ticked, maps a box to its
 * saved entry, and picks the next crop to plant by cycling through the ticked ones. Lines, Entry
 * and EntrySaved share one convention: the saved list holds only exceptions, so unticked crops and
 * ticked bushes are written and every other box falls back to its default. PlotRetry gives the
 * wait before a failed plot is tried again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Which crops the farmers may grow, and which one they plant next.
    public static class CropChoice
    {
        // Below this much of a crop's yield in store, a non-food crop whose yield seeds another crop is still worth planting.
        public const int SeedReserve = 6;

        // One row per crop worth offering, followed by a row for each crop that costs more, which is never offered.
        public static List<CropLine> Lines(
            IEnumerable<CropInfo> crops, int hutBiome, ICollection<string> unticked,
            IEnumerable<CropInfo> costingMore = null)
        {
            return crops.Select(c =>
                {
                    // A crop with Biomes 0 grows anywhere, and a hut biome of 0 accepts any crop;
                    // otherwise the two bit masks must share a bit. Example: Biomes 0b0110 is
                    // offered for hutBiome 0b0100 but not for 0b0001.
                    bool offered = !c.CostsMore && (c.Biomes == 0 || hutBiome == 0 || (c.Biomes & hutBiome) != 0);

                    // A crop is ticked unless the player took the tick away; a bush is ticked only when the
                    // player put one there.
                    return new CropLine
                    {
                        Crop = c,
                        Offered = offered,
                        Ticked = offered && unticked.Contains(Entry(c)) == c.IsBush,
                        CostsMore = c.CostsMore
                    };
                })
                .Concat((costingMore ?? Enumerable.Empty<CropInfo>())
                    .Select(c => new CropLine { Crop = c, CostsMore = true }))
                .ToList();
        }

        // What one box means in the saved list: crops give a plain entry, bushes the same entry with a '+' in front.
        public static string Entry(CropInfo crop)
        {
            return crop.IsBush ? "+" + crop.Piece : crop.Piece;
        }

        // Whether a box's state is written to the saved list: a ticked bush, or an unticked crop.
        public static bool EntrySaved(CropInfo crop, bool ticked)
        {
            return crop.IsBush ? ticked : !ticked;
        }

        // Whether growing one of them is worth it. Food crops always count. A non-food crop counts when no other crop
        // grows from its yield, or while the colony has less of that yield in store than the reserve.
        public static bool WorthPlanting(CropInfo crop, IEnumerable<CropInfo> crops, Func<string, int> stock)
        {
            // The middle test skips the crop itself by reference, so a crop whose seed is its own
            // yield does not count as feeding another crop; the stock lookup is only called when
            // the first two tests fail.
            return crop.IsFood
                || !crops.Any(c => !ReferenceEquals(c, crop) && c.Seed == crop.Yield)
                || stock(crop.Yield) < SeedReserve;
        }

        // The crop the farmers plant next: the ticked crops in turn, taking the first that the colony has the seed for.
        // Null when it has seed for none of them.
        public static CropInfo Next(IReadOnlyList<CropInfo> ticked, Func<string, bool> hasSeed, ref int turn)
        {
            // An empty list never enters the loop and returns null, so turn % n is never taken
            // with n of zero.
            for (int n = ticked.Count, i = 0; i < n; i++)
            {
                // Adding n before the last modulo keeps the index non-negative when turn is
                // negative. Example: n = 3, turn = -1, i = 0 gives ((-1) + 3 + 0) % 3 = 2.
                int index = ((turn % n) + n + i) % n;
                if (hasSeed(ticked[index].Seed))
                {
                    // turn is left one past the planted crop, so the next call starts with the
                    // crop after it; with three crops and index 2, turn becomes 3, which wraps to
                    // 0 next time.
                    turn = index + 1;
                    return ticked[index];
                }
            }
            return null;
        }
    }

    // How long before a plot that did not take is looked at again: ten minutes after the first failure, half an hour
    // after the second, and an hour after that.
    public static class PlotRetry
    {
        public static float Seconds(int failures)
        {
            // Zero or negative failure counts are treated as the first failure.
            switch (failures < 1 ? 1 : failures)
            {
                case 1:  return 600f;
                case 2:  return 1800f;
                default: return 3600f;
            }
        }
    }
}
