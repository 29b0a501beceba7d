using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What the placing mode works with, so the sizes can be tested without the game.
    // Odd numbers only, so there is a middle.
    public static class FieldSizes
    {
        public static readonly int[] All = { 3, 5, 7, 9, 11 };
        public const int New = 5;

        // A saved size that is not offered becomes one that is: too small gives the
        // size for a new field, too large the largest, an even one the next odd one.
        public static int Valid(int size)
        {
            if (size < All[0]) return New;
            if (size > All[All.Length - 1]) return All[All.Length - 1];
            // An even size inside the range moves up, e.g. 4 becomes 5 and 10 becomes 11.
            return size % 2 == 1 ? size : size + 1;
        }

        public static int Bigger(int size)
        {
            // FirstOrDefault gives 0 when nothing is bigger, which the next line turns into the
            // largest size, so 11 stays 11.
            int bigger = All.FirstOrDefault(s => s > Valid(size));
            return bigger > 0 ? bigger : All[All.Length - 1];
        }

        public static int Smaller(int size)
        {
            // Likewise 0 when nothing is smaller, so 3 stays 3.
            int smaller = All.LastOrDefault(s => s < Valid(size));
            return smaller > 0 ? smaller : All[0];
        }
    }

    // The planting spots of a square field. The middle is left clear.
    public static class FieldGrid
    {
        // All spots in order, row by row from one corner, skipping the middle.
        public static List<Vec3> Plots(Vec3 centre, Quat rotation, int size, float spacing)
        {
            // Size 5 gives half 2: a 5 by 5 grid less the middle, 24 spots.
            int half = FieldSizes.Valid(size) / 2;
            var spots = new List<Vec3>();
            for (int dx = -half; dx <= half; dx++)
                for (int dz = -half; dz <= half; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    // Offsets are along the field's own axes, spacing apart, then turned into the
                    // world.
                    spots.Add(centre + rotation.Rotate(new Vec3(dx * spacing, 0f, dz * spacing)));
                }
            return spots;
        }

        // The field's outline, its four corners.
        public static Vec3[] Corners(Vec3 centre, Quat rotation, int size, float spacing)
        {
            // Half a spacing beyond the outer spots, so each spot sits in the middle of its own
            // cell: size 5 at spacing 1 gives a half-span of 2.5.
            float span = (FieldSizes.Valid(size) / 2 + 0.5f) * spacing;
            return new Footprint(centre, rotation, span, span).Corners();
        }
    }

    // One planting spot the player set apart from the others, kept with their crop.
    public sealed class PlotRule
    {
        public Vec3 At;
        public string FieldId = "";
        public string Crop = "";   // the crop's prefab name, empty for bare earth
    }

    // Where a farm the player has built may stand if the men sow it, and how full it is.
    public sealed class FarmSlot
    {
        public Vec3 At;
        public int Level;
        public int Assigned;   // fields already sent to it
        public bool Finished;  // a farm still being raised is no use yet
        public string Id = "";
    }

    public static class FieldAssignment
    {
        // How many fields the men will send to one farm, judged by its level.
        public static int Capacity(int level) { return Math.Max(1, Math.Min(5, level)); }

        // The men work a finished farm, and one being raised for them.
        public static bool Works(bool isBuilt, bool isUpgrading) { return isBuilt || isUpgrading; }

        public static bool HasRoom(FarmSlot farm)
        {
            // A farm still being raised has no room here, even though Works counts it as worked.
            return farm != null && farm.Finished && farm.Assigned < Capacity(farm.Level);
        }

        // The nearest farm with room, stepping past one that is full; empty when none
        // has room.
        public static string Choose(IReadOnlyList<FarmSlot> farms, Vec3 field)
        {
            FarmSlot chosen = null;
            double nearest = double.MaxValue;
            foreach (var farm in farms ?? new List<FarmSlot>())
            {
                if (!HasRoom(farm)) continue;
                // Distance on the ground only; height is left out.
                double d = Math.Sqrt((double)((farm.At.X - field.X) * (farm.At.X - field.X)
                                   + (farm.At.Z - field.Z) * (farm.At.Z - field.Z)));
                // Strictly less, so of two farms at the same distance the first in the list wins.
                if (d < nearest) { chosen = farm; nearest = d; }
            }
            return chosen == null ? "" : chosen.Id;
        }
    }

    // One row of the crop list: a crop this area can grow and whether this field may hold
    // it. An empty key is bare earth, which the list always offers.
    public sealed class FieldCropLine
    {
        public string Key = "";        // the seed's prefab name, empty for bare earth
        public CropInfo Crop;
        public bool Grows;             // this field's biome can grow it
        public bool Chosen;
    }

    public static class FieldCrops
    {
        // What the field's menu lists, bare earth first. The choice is validated here too,
        // so a field saved against a crop that is gone falls back to bare earth instead of
        // naming something the men will not sow.
        public static List<FieldCropLine> Lines(IEnumerable<CropInfo> crops, int fieldBiome,
            string chosen)
        {
            var all = (crops ?? System.Linq.Enumerable.Empty<CropInfo>()).ToList();
            // A saved crop no longer in the list becomes bare earth, and only the bare-earth line
            // is then chosen.
            string pick = all.Any(c => c.Piece == chosen) ? chosen : "";
            var lines = new List<FieldCropLine>
                { new FieldCropLine { Key = "", Crop = null, Grows = true, Chosen = pick.Length == 0 } };
            foreach (var info in all)
            {
                lines.Add(new FieldCropLine
                {
                    Key = info.Piece,
                    Crop = info,
                    Grows = info.Biomes == 0 || fieldBiome == 0 || (info.Biomes & fieldBiome) != 0,
                    Chosen = info.Piece == pick && pick.Length > 0
                });
            }
            return lines;
        }
    }

    // What to do about the farm a field is sent to.
    public static class FieldKeeping
    {
        // Without a farm one is chosen, unless the field was set by hand; a farm that is
        // there is kept unless it is over capacity; a missing farm is given up only once
        // its ground is loaded and it has been missing long enough.
        public static FieldFarmStep Next(bool farmSet, bool farmThere, bool farmGroundLoaded,
            bool missingLongEnough, bool overCapacity, bool byHand)
        {
            // A field set by hand with no farm is left alone rather than given one.
            if (!farmSet) return byHand ? FieldFarmStep.Keep : FieldFarmStep.Choose;
            if (farmThere) return overCapacity ? FieldFarmStep.Leave : FieldFarmStep.Keep;
            // While the farm's ground is not loaded it cannot be known gone, so the field waits.
            return farmGroundLoaded && missingLongEnough ? FieldFarmStep.FarmGone : FieldFarmStep.Wait;
        }
    }
}
