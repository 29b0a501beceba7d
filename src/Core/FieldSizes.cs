/*
 * Lays out square farm fields and hands them to farms. FieldSizes keeps sizes to the odd values 3
 * to 11; FieldGrid turns a centre, rotation, size and spacing into plot positions and an outline;
 * FieldAssignment and FieldKeeping decide which farm a field belongs to and what to do when that
 * farm changes; FieldCrops builds a field's crop list. FireWays takes a walking path and inserts
 * corner points so each leg keeps outside every fire's reach plus a clearance, with an optional
 * straight-line test deciding which detours can be walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The sizes a square field comes in. Odd, so that the centre sits in the middle of its field.
    public static class FieldSizes
    {
        // How big a field that has not been sized yet is taken to be.
        public const int New = 5;

        /// <summary>
        /// Must stay ascending and odd: Valid, Bigger and Smaller read the first and last entries
        /// as bounds and step through them in order.
        /// </summary>
        public static readonly int[] All = new[] { 3, 5, 7, 9, 11 };

        // A size read from anywhere: smaller than the smallest becomes the new size, larger than the largest becomes
        // the largest, and an even one becomes the next odd one.
        public static int Valid(int size)
        {
            // Example: 1 gives 5 rather than 3, 4 gives 5, 12 gives 11 and 7 stays 7; negative
            // sizes also fall below the smallest and give 5.
            if (size < All[0])
            {
                return New;
            }
            if (size > All[All.Length - 1])
            {
                return All[All.Length - 1];
            }

            return size % 2 == 1 ? size : size + 1;
        }

        public static int Bigger(int size)
        {
            // Example: 7 gives 9; for 11 nothing is larger, FirstOrDefault returns 0, and the
            // largest size is kept.
            var bigger = All.FirstOrDefault(s => s > Valid(size));
            return bigger > 0 ? bigger : All[All.Length - 1];
        }

        public static int Smaller(int size)
        {
            // Example: 5 gives 3; for 3 nothing is smaller, LastOrDefault returns 0, and the
            // smallest is kept. Size 1 is first made 5, so Smaller(1) is 3.
            var smaller = All.LastOrDefault(s => s < Valid(size));
            return smaller > 0 ? smaller : All[0];
        }
    }

    // Where the plots of a square field lie around its centre.
    public static class FieldGrid
    {
        // Every plot of the field, leaving the centre itself out.
        public static List<Vec3> Plots(Vec3 centre, Quat rotation, int size, float spacing)
        {
            // Size 5 gives half 2, offsets from -2 to 2 on each axis, and 24 plots once the centre
            // is left out.
            int half = FieldSizes.Valid(size) / 2;
            var plots = new List<Vec3>();
            for (int x = -half; x <= half; x++)
            {
                for (int z = -half; z <= half; z++)
                {
                    if (x == 0 && z == 0)
                    {
                        continue;
                    }
                    // Offsets are laid out flat in the field's own frame, scaled by spacing, then
                    // turned by the rotation, so the plots follow the field's facing.
                    plots.Add(centre + rotation.Rotate(new Vec3(x * spacing, 0f, z * spacing)));
                }
            }
            return plots;
        }

        // Whether a point lies on the field, reaching half a plot past its outer plots.
        public static bool Covers(Vec3 centre, Quat rotation, int size, float spacing, Vec3 point)
        {
            // Integer division runs first: size 5 with spacing 2 gives (2 + 0.5) * 2 = 5, passed
            // as both reach values.
            float reach = (FieldSizes.Valid(size) / 2 + 0.5f) * spacing;
            return new Footprint(centre, rotation, reach, reach).Contains(point);
        }

        // The field's four corners, half a plot past its outer plots.
        public static Vec3[] Corners(Vec3 centre, Quat rotation, int size, float spacing)
        {
            float reach = (FieldSizes.Valid(size) / 2 + 0.5f) * spacing;
            return new Footprint(centre, rotation, reach, reach).Corners();
        }
    }

    // One plot the player has set a crop for, and the field it belongs to.
    public sealed class PlotRule
    {
        public string FieldId = "";
        public Vec3 At;
        public string Crop = "";
    }

    // One farm and the work it gives out: where it is, its level, how many fields are assigned to it and whether it
    // is finished.
    public sealed class FarmSlot
    {
        public string Id = "";
        public Vec3 At;
        public int Level;
        public int Assigned;
        public bool Finished;
    }

    // Which farm a field goes to.
    public static class FieldAssignment
    {
        // A farm holds one field per level, at least one and at most five.
        public static int Capacity(int level)
        {
            // Level 0 or below still holds one field; level 7 holds five.
            return Math.Max(1, Math.Min(5, level));
        }

        // Whether a hut's own work counts: when it is built, or while it is being upgraded.
        public static bool Works(bool isBuilt, bool isUpgrading)
        {
            return isBuilt || isUpgrading;
        }

        // Whether a farm takes another field: only when it is finished and below its capacity.
        public static bool HasRoom(FarmSlot farm)
        {
            // A null farm has no room, so Choose passes over null entries.
            return farm != null && farm.Finished && farm.Assigned < Capacity(farm.Level);
        }

        // The id of the nearest farm with room, or the empty string when there is none.
        public static string Choose(IReadOnlyList<FarmSlot> farms, Vec3 field)
        {
            FarmSlot near = null;
            double nearD = double.MaxValue;
            // A null list is treated as empty, which returns the empty string.
            foreach (var farm in farms ?? new List<FarmSlot>())
            {
                if (!HasRoom(farm))
                {
                    continue;
                }
                // Distance uses only X and Z, so height plays no part. Example: a farm at (3, 10,
                // 4) is 5 from a field at the origin.
                double d = Math.Sqrt((double)((farm.At.X - field.X) * (farm.At.X - field.X)
                    + (farm.At.Z - field.Z) * (farm.At.Z - field.Z)));
                // Only a strictly nearer farm replaces the one held, so on equal distance the
                // earlier farm in the list wins.
                if (d >= nearD)
                {
                    continue;
                }
                near = farm;
                nearD = d;
            }
            return near == null ? "" : near.Id;
        }
    }

    // One line of a field's crop list. 'Key' is the crop's piece, or the empty string on the blank line that lets the
    // farmer choose. 'Grows' is false for a crop that does not grow in the field's biome, and for a costlier crop kept
    // only because it was chosen.
    public sealed class FieldCropLine
    {
        public string Key = "";
        public CropInfo Crop;
        public bool Grows;
        public bool Chosen;
        public bool CostsMore;
    }

    public static class FieldCrops
    {
        // The blank line first, then the plain crops in order, then the chosen crop when it is one that costs more.
        // A chosen crop that is neither leaves the blank line chosen.
        public static List<FieldCropLine> Lines(
            IEnumerable<CropInfo> crops, int fieldBiome, string chosen,
            IEnumerable<CropInfo> costingMore = null)
        {
            var plain = (crops ?? Enumerable.Empty<CropInfo>()).ToList();
            // Only the first costlier crop whose piece matches the chosen key is kept.
            var asked = (costingMore ?? Enumerable.Empty<CropInfo>()).FirstOrDefault(c => c.Piece == chosen);
            // A chosen key found in neither list collapses to the empty string, so the blank line
            // is the chosen one.
            string named = plain.Any(c => c.Piece == chosen) || asked != null ? chosen : "";
            var lines = new List<FieldCropLine>
            {
                new FieldCropLine { Key = "", Crop = null, Grows = true, Chosen = named.Length == 0 }
            };
            foreach (var c in plain)
            {
                lines.Add(new FieldCropLine
                {
                    Key = c.Piece, Crop = c,
                    Grows = c.Biomes == 0 || fieldBiome == 0 || (c.Biomes & fieldBiome) != 0,
                    Chosen = c.Piece == named && named.Length > 0
                });
            }
            if (asked != null)
            {
                lines.Add(new FieldCropLine
                {
                    Key = asked.Piece, Crop = asked, Grows = false, Chosen = true, CostsMore = true
                });
            }
            return lines;
        }
    }

    // What happens next to a field's farm assignment.
    public static class FieldKeeping
    {
        public static FieldFarmStep Next(
            bool farmSet, bool farmThere, bool farmGroundLoaded,
            bool missingLongEnough, bool overCapacity, bool byHand)
        {
            // With no farm set, a field picks one unless the farm is set by hand. A farm that is
            // there is kept unless over capacity. A missing farm is given up only once its ground
            // is loaded and it has been gone long enough; until then the step is to wait.
            if (!farmSet)
            {
                return !byHand ? FieldFarmStep.Choose : FieldFarmStep.Keep;
            }
            if (farmThere)
            {
                return !overCapacity ? FieldFarmStep.Keep : FieldFarmStep.Leave;
            }
            return farmGroundLoaded && missingLongEnough ? FieldFarmStep.FarmGone : FieldFarmStep.Wait;
        }
    }

    // One fire that walking settlers keep clear of: its middle and how far it reaches.
    public struct FireSpot
    {
        public FireSpot(Vec3 middle, float reach)
        {
            Middle = middle;
            Reach = reach;
        }
        public Vec3 Middle { get; }
        public float Reach { get; }
    }

    // Bends a walking path around fires.
    public static class FireWays
    {
        // How far past a fire's reach a path keeps.
        public const float Clearance = 1f;

        // How much further out than the clearance a bend's corners are set.
        private const float CornerOut = 1.05f;

        // The most bends one path gets.
        public const int MostBends = 6;

        // How close the first point may be to the start before it is no longer dropped.
        private const float OwnSpot = 0.5f;

        // The path bent around every fire in its way. Points near a fire are dropped first where that leaves a
        // straight way; if dropping them still crosses a fire, the path is bent from the original instead. Returns
        // the given path when nothing changed.
        public static List<Vec3> Around(
            Vec3 from, List<Vec3> path, IList<FireSpot> fires, Func<Vec3, Vec3, bool> straight = null)
        {
            // A null or empty path or fire list comes back unchanged.
            if (path == null || path.Count == 0 || fires == null || fires.Count == 0)
            {
                return path;
            }
            var way = new List<Vec3>(path);
            bool shortened = false;
            // Walks backwards so removals do not shift the indices still to visit; it starts one
            // before the end, so the final point, the destination, is never dropped.
            for (int i = way.Count - 2; i >= 0; i--)
            {
                if (!NearAFire(way[i], fires))
                {
                    continue;
                }
                // The first point is kept when it is where the walk starts.
                if (i == 0 && Across(way[0], from) < OwnSpot)
                {
                    continue;
                }
                // The leg that would replace the dropped point runs from the point before it, or
                // from the start for the first point, to the point after it.
                Vec3 here = i == 0 ? from : way[i - 1];
                Vec3 on = way[i + 1];

                // Without a straight way past it, the point is only dropped when the leg crosses a fire anyway.
                if (straight != null && !straight(here, on))
                {
                    if (!CrossesAFire(here, new List<Vec3> { on }, fires))
                    {
                        continue;
                    }
                }
                way.RemoveAt(i);
                shortened = true;
            }

            // After dropping, every leg that still passes a fire gets bends.
            int bends = BendAll(from, way, fires, straight);
            // If the shortened path still crosses a fire after bending, it is thrown away and the
            // untouched path is bent instead; shortened is cleared so that only the new bends
            // decide what is returned.
            if (shortened && CrossesAFire(from, way, fires))
            {
                way = new List<Vec3>(path);
                bends = BendAll(from, way, fires, straight);
                shortened = false;
            }
            // When nothing was dropped and no bend was added, the caller's own list comes back, so
            // comparing references tells whether anything changed.
            return bends > 0 || shortened ? way : path;
        }

        // Inserts bends leg by leg, up to the most allowed, and returns how many it inserted.
        private static int BendAll(
            Vec3 from, List<Vec3> way, IList<FireSpot> fires, Func<Vec3, Vec3, bool> straight)
        {
            int done = 0;
            Vec3 start = from;
            int leg = 0;
            // After an insert the loop does not advance: the same start is checked against the new
            // first corner, so one leg can be split again and again until it clears or MostBends
            // is reached.
            while (leg < way.Count && done < MostBends)
            {
                Vec3 inside;
                Vec3 outside;
                if (!Bend(start, way[leg], fires, straight, out inside, out outside))
                {
                    start = way[leg];
                    leg++;
                    continue;
                }
                way.Insert(leg, outside);
                // Inserting outside first and then inside at the same index leaves them in walking
                // order: inside, outside, then the old point.
                way.Insert(leg, inside);
                done++;
            }
            return done;
        }

        private static bool NearAFire(Vec3 point, IList<FireSpot> fires)
        {
            foreach (var fire in fires)
            {
                if (Across(point, fire.Middle) < fire.Reach + Clearance)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CrossesAFire(Vec3 from, List<Vec3> way, IList<FireSpot> fires)
        {
            var start = from;
            foreach (var leg in way)
            {
                foreach (var fire in fires)
                {
                    float at = AlongLeg(fire.Middle, start, leg);
                    // Only fires whose projection falls strictly inside the leg count, and the
                    // 0.01 margin keeps a leg lying exactly on the clearance from reading as a
                    // crossing.
                    if (at > 0 && at < 1 && FromLeg(fire.Middle, start, leg) < fire.Reach + Clearance - 0.01f)
                    {
                        return true;
                    }
                }
                start = leg;
            }
            return false;
        }

        // Two corners that take the leg around the fire met first along it: on the side away from the fire, or on the
        // fire's own side when the far side is not clear. False when no fire is in the leg's way or no side fits.
        private static bool Bend(
            Vec3 a, Vec3 b, IList<FireSpot> fires, Func<Vec3, Vec3, bool> straight,
            out Vec3 first, out Vec3 second)
        {
            first = second = a;
            float picked = float.MaxValue;
            bool found = false;
            foreach (var fire in fires)
            {
                float apex = fire.Reach + Clearance;
                float at = AlongLeg(fire.Middle, a, b);

                // Fires beyond the leg's ends, already clear of it, or farther along than the
                // nearest fire found so far are passed over, so the bend goes around the first
                // fire met.
                if (at <= 0 || at >= 1 || FromLeg(fire.Middle, a, b) >= apex || (found && at >= picked))
                {
                    continue;
                }

                // The direction the leg goes in, and the side away from the fire.
                Vec3 along = new Vec3(b.X - a.X, 0f, b.Z - a.Z).Normalized;
                Vec3 aside = new Vec3(-along.Z, 0f, along.X);
                // The dot product of the start-to-fire vector with the perpendicular gives the
                // fire's side; outward is then the perpendicular pointing away from the fire.
                bool side = Vec3.Dot(new Vec3(fire.Middle.X - a.X, 0f, fire.Middle.Z - a.Z), aside) > 0;
                Vec3 outward = side ? aside * -1f : aside;

                // Corners sit 5% beyond reach plus clearance. Example: reach 2 gives apex 3 and
                // corners 3.15 out from the fire's middle.
                float reach = apex * CornerOut;
                // Corner height is the leg's height at the fire's position along it, clamped to
                // the leg's ends.
                float onner = a.Y + (b.Y - a.Y) * System.Math.Max(0f, System.Math.Min(1f, at));
                Vec3 center = new Vec3(fire.Middle.X, onner, fire.Middle.Z);
                float extent = Across(a, b);
                // Corners are shifted back and forward along the leg by up to the corner distance,
                // but never past the leg's ends; a fire at 0.5 along a 4-unit leg with corner
                // distance 3.15 gives shifts of 2 each way.
                float cut = System.Math.Min(reach, at * extent);
                float cutting = System.Math.Min(reach, (1f - at) * extent);
                Vec3 out1 = center + outward * reach - along * cut;
                Vec3 out2 = center + outward * reach + along * cutting;

                // When the far side is not clear, try the fire's own side.
                bool clear = straight == null || (straight(a, out1) && straight(out1, out2) && straight(out2, b));
                if (!clear || NearAFire(out1, fires) || NearAFire(out2, fires))
                {
                    Vec3 in1 = center - outward * reach - along * cut;
                    Vec3 in2 = center - outward * reach + along * cutting;
                    // The inner side is taken only when each of its three legs stays at least as
                    // far from the fire as the original leg did, less a small tolerance, and both
                    // corners are clear of every fire.
                    float eave = FromLeg(fire.Middle, a, b) - 0.01f;
                    bool through = FromLeg(fire.Middle, a, in1) >= eave
                        && FromLeg(fire.Middle, in1, in2) >= eave && FromLeg(fire.Middle, in2, b) >= eave
                        && !NearAFire(in1, fires) && !NearAFire(in2, fires)
                        && (straight == null
                            || (straight(a, in1) && straight(in1, in2) && straight(in2, b)));
                    if (through)
                    {
                        out1 = in1;
                        out2 = in2;
                    }
                    else if (!clear)
                    {
                        // When neither side fits and the far side failed the straight test, this
                        // fire gives no bend; when the far corners were only near another fire,
                        // they are still used.
                        continue;
                    }
                }
                first = out1;
                second = out2;
                picked = at;
                found = true;
            }
            return found;
        }

        // How far a point is from a leg's nearest point, its ends included, on the ground plane.
        public static float FromLeg(Vec3 point, Vec3 a, Vec3 b)
        {
            // Clamping makes points beyond either end measure to that end.
            float along = System.Math.Max(0f, System.Math.Min(1f, AlongLeg(point, a, b)));
            float x = a.X + (b.X - a.X) * along - point.X;
            float z = a.Z + (b.Z - a.Z) * along - point.Z;
            return (float)System.Math.Sqrt((double)(x * x + z * z));
        }

        // Where along the leg the point's projection falls, 0 at 'a' and 1 at 'b', unclamped; 0 for a leg of no length.
        private static float AlongLeg(Vec3 point, Vec3 a, Vec3 b)
        {
            float x = b.X - a.X;
            float z = b.Z - a.Z;
            float span = x * x + z * z;
            // Example: a at the origin, b at (4, 0, 0) and a point at (1, 0, 3) give 4 / 16 =
            // 0.25; a point behind a gives a negative value.
            return span < 0.000001f ? 0f : ((point.X - a.X) * x + (point.Z - a.Z) * z) / span;
        }

        /// <summary>
        /// Ground-plane distance: the Y difference is ignored.
        /// </summary>
        private static float Across(Vec3 a, Vec3 b)
        {
            float x = a.X - b.X;
            float z = a.Z - b.Z;
            return (float)System.Math.Sqrt((double)(x * x + z * z));
        }
    }
}
