/*
 * Measures RGBA texels and meshes for look comparison. Measure scans a width by height byte buffer
 * once to build brightness, colour, saturation and hue sums over opaque texels, and can be limited
 * to a mask. It then scans again for grain between neighbouring texels. UvMask builds such a mask
 * from a mesh's UVs and triangles, and its output can be passed straight to Measure.
 * TexelsPerMetre, Lopsided and NormalStrength measure a mesh or a normal map on their own. ToJson
 * writes the measured figures with invariant formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>
    /// Figures describing how a texture looks: brightness, colour, hue and grain,
    /// plus helpers for UV coverage, texel density, mesh symmetry and normal maps.
    /// </summary>
    public sealed class LookStats
    {
        /// <summary>
        /// Number of texels measured; the means and fractions below are all taken over this count.
        /// </summary>
        public int Texels;
        public double Luma;
        public double LumaSpread;
        public double Saturation;
        /// <summary>
        /// HueMean and HueSpread are in degrees and stay 0 when no texel is coloured enough to have
        /// a hue.
        /// </summary>
        public double HueMean;
        public double HueSpread;
        public double Grain;
        /// <summary>
        /// Dark and Light are fractions of the measured texels whose luma is below DarkBelow or
        /// above LightAbove.
        /// </summary>
        public double Dark;
        public double Light;
        public double R;
        public double G;
        public double B;

        public const double DarkBelow = 0.15;
        public const double LightAbove = 0.7;
        public const double ColouredSaturation = 0.15;
        public const double ColouredValue = 0.1;
        public const int LopsidedPoints = 3000;

        /// <summary>
        /// Measures the opaque texels (alpha at least 128), limited to the mask when
        /// one is given. Null when no texel counts.
        /// </summary>
        public static LookStats Measure(byte[] rgba, int width, int height, bool[] mask = null)
        {
            // The buffer must hold four bytes per texel in R, G, B, A order; a longer buffer is
            // allowed and its extra bytes are ignored.
            if (rgba == null || rgba.Length < width * height * 4)
            {
                throw new ArgumentException("rgba must hold width x height x 4 bytes");
            }
            if (mask != null && mask.Length < width * height)
            {
                throw new ArgumentException("mask must hold width x height");
            }

            int count = width * height;
            var luma = new double[count];
            var counted = new bool[count];
            double lumaSum = 0d, lumaSquares = 0d, saturationSum = 0d;
            double redSum = 0d, greenSum = 0d, blueSum = 0d;
            double hueCos = 0d, hueSin = 0d;
            int texels = 0, coloured = 0, dark = 0, light = 0;

            for (int i = 0; i < count; i++)
            {
                // Texels with alpha below 128, or outside a given mask, are left out of every
                // figure, including grain.
                if (rgba[i * 4 + 3] < 128 || (mask != null && !mask[i]))
                {
                    continue;
                }

                double r = rgba[i * 4] / 255d;
                double g = rgba[i * 4 + 1] / 255d;
                double b = rgba[i * 4 + 2] / 255d;
                // Luma weights green most and blue least; each channel is scaled to 0..1 first.
                double y = 0.2126 * r + 0.7152 * g + 0.0722 * b;

                luma[i] = y;
                counted[i] = true;
                texels++;
                lumaSum += y;
                lumaSquares += y * y;
                redSum += r;
                greenSum += g;
                blueSum += b;
                if (y < DarkBelow)
                {
                    dark++;
                }
                if (y > LightAbove)
                {
                    light++;
                }

                double max = Math.Max(r, Math.Max(g, b));
                double min = Math.Min(r, Math.Min(g, b));
                // Saturation is (max minus min) over max, so black counts as unsaturated instead
                // of dividing by zero.
                double saturation = max > 0d ? (max - min) / max : 0d;
                saturationSum += saturation;
                // Only texels that are clearly coloured and not near black add to the hue, since
                // greys and very dark texels have no meaningful hue.
                if (saturation > ColouredSaturation && max > ColouredValue)
                {
                    double angle = Hue(r, g, b, max, min) * Math.PI / 180d;
                    // Hues are added as unit vectors so that wrapping averages correctly: 350 and
                    // 10 degrees average to 0, not 180.
                    hueCos += Math.Cos(angle);
                    hueSin += Math.Sin(angle);
                    coloured++;
                }
            }

            // Returns null, not zeros, when nothing was measured, so callers must check before
            // using the result.
            if (texels == 0)
            {
                return null;
            }

            double grainSum = 0d;
            int pairs = 0;
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int at = row * width + col;
                    if (!counted[at])
                    {
                        continue;
                    }
                    // Each neighbouring pair is counted once, looking only right and down, and
                    // only when both texels were measured.
                    if (col + 1 < width && counted[at + 1])
                    {
                        grainSum += Math.Abs(luma[at] - luma[at + 1]);
                        pairs++;
                    }
                    if (row + 1 < height && counted[at + width])
                    {
                        grainSum += Math.Abs(luma[at] - luma[at + width]);
                        pairs++;
                    }
                }
            }

            double mean = lumaSum / texels;
            var stats = new LookStats
            {
                Texels = texels,
                Luma = mean,
                LumaSpread = Math.Sqrt(Math.Max(0d, lumaSquares / texels - mean * mean)),
                Saturation = saturationSum / texels,
                Grain = pairs > 0 ? grainSum / pairs : 0d,
                Dark = (double)dark / texels,
                Light = (double)light / texels,
                R = redSum / texels,
                G = greenSum / texels,
                B = blueSum / texels,
            };

            if (coloured > 0)
            {
                // Length of the summed hue vectors over the coloured count: 1 when every hue is
                // the same, near 0 when hues spread all round the circle.
                double resultant = Math.Sqrt(hueCos * hueCos + hueSin * hueSin) / coloured;
                // Atan2 gives -180..180 degrees; adding 360 and taking the remainder moves it into
                // 0..360.
                stats.HueMean = (Math.Atan2(hueSin, hueCos) * 180d / Math.PI + 360d) % 360d;
                // The circular spread is sqrt(-2 ln R) in degrees; R at or above 1 means no
                // spread, and the 1e-9 floor keeps the log finite when hues cancel out.
                stats.HueSpread = resultant >= 1d
                    ? 0d
                    : Math.Sqrt(-2d * Math.Log(Math.Max(resultant, 1e-09))) * 180d / Math.PI;
            }
            return stats;
        }

        /// <summary>Hue in degrees, 0 to 360; 0 for greys.</summary>
        public static double Hue(double r, double g, double b, double max, double min)
        {
            double range = max - min;
            // Greys, with max equal to min, have no hue and return 0.
            if (range <= 0d)
            {
                return 0d;
            }

            double hue;
            if (max == r)
            {
                // Red-dominant hues can be negative here. Example: r 1, g 0, b 0.5 gives -0.5,
                // times 60 is -30, returned as 330.
                hue = (g - b) / range % 6d;
            }
            else if (max == g)
            {
                hue = (b - r) / range + 2d;
            }
            else
            {
                hue = (r - g) / range + 4d;
            }

            hue *= 60d;
            return hue < 0d ? hue + 360d : hue;
        }

        /// <summary>The texels that the mesh's triangles cover in UV space.</summary>
        public static bool[] UvMask(float[] uv, int[] triangles, int width, int height)
        {
            var mask = new bool[width * height];
            // Reads whole triples only; a trailing one or two indices are ignored. UVs are stored
            // as u, v pairs per vertex.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                double ax = Wrap(uv[triangles[t] * 2]) * width;
                double ay = Wrap(uv[triangles[t] * 2 + 1]) * height;
                double bx = Wrap(uv[triangles[t + 1] * 2]) * width;
                double by = Wrap(uv[triangles[t + 1] * 2 + 1]) * height;
                double cx = Wrap(uv[triangles[t + 2] * 2]) * width;
                double cy = Wrap(uv[triangles[t + 2] * 2 + 1]) * height;
                // Twice the signed area in texel units; its sign gives the winding, used below to
                // read the edge tests either way round.
                double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);

                // Triangles with no area fill nothing but still mark their corner texels below.
                if (Math.Abs(area) >= 1e-12)
                {
                    // The bounding box is clamped to the texture so triangles reaching past the
                    // edges only touch texels that exist.
                    int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
                    int maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
                    int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
                    int maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));

                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            // Each texel is tested at its centre; a texel counts when its centre
                            // is on the inner side of all three edges, edges included.
                            double px = x + 0.5;
                            double py = y + 0.5;
                            double edgeA = (bx - px) * (cy - py) - (cx - px) * (by - py);
                            double edgeB = (cx - px) * (ay - py) - (ax - px) * (cy - py);
                            double edgeC = (ax - px) * (by - py) - (bx - px) * (ay - py);
                            bool inside = area > 0d
                                ? edgeA >= 0d && edgeB >= 0d && edgeC >= 0d
                                : edgeA <= 0d && edgeB <= 0d && edgeC <= 0d;
                            if (inside)
                            {
                                mask[y * width + x] = true;
                            }
                        }
                    }
                }

                // Corners are always marked so that thin triangles that miss every texel centre
                // still leave their texels in the mask.
                Mark(mask, width, height, ax, ay);
                Mark(mask, width, height, bx, by);
                Mark(mask, width, height, cx, cy);
            }
            return mask;
        }

        private static void Mark(bool[] mask, int width, int height, double x, double y)
        {
            // Clamping keeps a coordinate of exactly width or height, from a UV of 1, on the last
            // texel.
            int col = Math.Min(width - 1, Math.Max(0, (int)Math.Floor(x)));
            int row = Math.Min(height - 1, Math.Max(0, (int)Math.Floor(y)));
            mask[row * width + col] = true;
        }

        private static double Wrap(float v)
        {
            // Values in 0..1 pass through, so 1 stays 1 rather than wrapping to 0.
            if (v >= 0f && v <= 1f)
            {
                return v;
            }
            // Other values keep only their fractional part: 1.25 becomes 0.25 and -0.25 becomes
            // 0.75.
            return v - Math.Floor((double)v);
        }

        /// <summary>Texels per metre: the square root of texel area over mesh surface area.</summary>
        public static double TexelsPerMetre(float[] positions, float[] uv, int[] triangles, int width, int height, double scaleU = 1d, double scaleV = 1d)
        {
            double texelArea = 0d;
            double surfaceArea = 0d;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int i0 = triangles[t];
                int i1 = triangles[t + 1];
                int i2 = triangles[t + 2];

                // UV edges are scaled to texels here without wrapping, so tiling UVs past 0..1
                // count their full area. scaleU and scaleV stretch the texture per axis.
                double u1 = (uv[i1 * 2] - uv[i0 * 2]) * width * scaleU;
                double v1 = (uv[i1 * 2 + 1] - uv[i0 * 2 + 1]) * height * scaleV;
                double u2 = (uv[i2 * 2] - uv[i0 * 2]) * width * scaleU;
                double v2 = (uv[i2 * 2 + 1] - uv[i0 * 2 + 1]) * height * scaleV;
                // Half the absolute cross product of the two UV edges gives the triangle's area in
                // texels.
                texelArea += Math.Abs(u1 * v2 - v1 * u2) / 2d;

                double x1 = positions[i1 * 3] - positions[i0 * 3];
                double y1 = positions[i1 * 3 + 1] - positions[i0 * 3 + 1];
                double z1 = positions[i1 * 3 + 2] - positions[i0 * 3 + 2];
                double x2 = positions[i2 * 3] - positions[i0 * 3];
                double y2 = positions[i2 * 3 + 1] - positions[i0 * 3 + 1];
                double z2 = positions[i2 * 3 + 2] - positions[i0 * 3 + 2];
                double nx = y1 * z2 - z1 * y2;
                double ny = z1 * x2 - x1 * z2;
                double nz = x1 * y2 - y1 * x2;
                // Half the length of the 3D cross product gives the triangle's surface area.
                surfaceArea += Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2d;
            }

            // No area, or a NaN sum, gives 0 instead of dividing.
            if (!(surfaceArea > 0d))
            {
                return 0d;
            }
            // The square root turns an area ratio into a linear one. Example: a one square metre
            // quad mapped over a whole 512 by 512 texture gives 262144 texels and 512 per metre.
            return Math.Sqrt(texelArea / surfaceArea);
        }

        /// <summary>
        /// How far the mesh is from mirroring itself across x or z: the mean distance
        /// from each mirrored point to the nearest real one, over the bounding diagonal.
        /// </summary>
        public static double Lopsided(float[] positions)
        {
            // Rounding to three decimals and a sorted set merge vertices that share a position,
            // such as those split for seams. The set orders points by x, then y, then z.
            var unique = new SortedSet<Tuple<double, double, double>>();
            for (int i = 0; i + 2 < positions.Length; i += 3)
            {
                unique.Add(Tuple.Create(Round(positions[i]), Round(positions[i + 1]), Round(positions[i + 2])));
            }

            // The nearest-point search below compares every point with every other, so the count
            // is thinned to about LopsidedPoints by taking every stride-th point. Example: 7000
            // unique points give stride 3 and 2334 points kept.
            int stride = unique.Count > LopsidedPoints ? (unique.Count + LopsidedPoints - 1) / LopsidedPoints : 1;
            var points = new List<double[]>();
            int index = 0;
            foreach (Tuple<double, double, double> point in unique)
            {
                if (index++ % stride == 0)
                {
                    points.Add(new[] { point.Item1, point.Item2, point.Item3 });
                }
            }

            if (points.Count == 0)
            {
                return 0d;
            }

            var low = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var high = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] point in points)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    low[axis] = Math.Min(low[axis], point[axis]);
                    high[axis] = Math.Max(high[axis], point[axis]);
                }
            }

            double diagonal = Math.Sqrt(
                (high[0] - low[0]) * (high[0] - low[0]) +
                (high[1] - low[1]) * (high[1] - low[1]) +
                (high[2] - low[2]) * (high[2] - low[2]));
            // A mesh collapsed to one point counts as perfectly balanced.
            if (diagonal == 0d)
            {
                return 0d;
            }

            double best = double.MaxValue;
            // Only mirrors across x and z are tried; height is never flipped.
            foreach (int axis in new[] { 0, 2 })
            {
                // The mirror plane passes through the centre of the bounding box on that axis.
                double centre = (low[axis] + high[axis]) / 2d;
                double total = 0d;
                foreach (double[] point in points)
                {
                    double mirroredX = axis == 0 ? 2d * centre - point[0] : point[0];
                    double mirroredZ = axis == 2 ? 2d * centre - point[2] : point[2];
                    double nearest = double.MaxValue;
                    foreach (double[] other in points)
                    {
                        double dx = mirroredX - other[0];
                        double dy = point[1] - other[1];
                        double dz = mirroredZ - other[2];
                        nearest = Math.Min(nearest, dx * dx + dy * dy + dz * dz);
                    }
                    total += Math.Sqrt(nearest);
                }
                // The mean distance is divided by the diagonal so meshes of any size compare
                // alike; the better of the two mirrors is returned.
                best = Math.Min(best, total / points.Count / diagonal);
            }
            return best;
        }

        private static double Round(float v)
        {
            // Rounds halves to even at three decimals, so the same position always lands on the
            // same key.
            return Math.Round((double)v, 3, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Mean tilt of a normal map, 0 for flat. A mostly-white red channel means the
        /// x component is stored in alpha.
        /// </summary>
        public static double NormalStrength(byte[] rgba, int width, int height)
        {
            int count = width * height;
            if (count == 0)
            {
                return 0d;
            }

            double redSum = 0d;
            for (int i = 0; i < count; i++)
            {
                redSum += rgba[i * 4];
            }
            // A red average above 242.25 on the 0..255 scale is taken to mean the red channel is
            // mostly white, so x is read from alpha instead.
            bool xInAlpha = redSum / count > 242.25;

            double tilt = 0d;
            for (int i = 0; i < count; i++)
            {
                // Each channel is mapped from 0..255 to -1..1 before use.
                double x = (xInAlpha ? rgba[i * 4 + 3] : rgba[i * 4]) / 255d * 2d - 1d;
                double y = rgba[i * 4 + 1] / 255d * 2d - 1d;
                // Tilt is the length of the x and y components, capped at 1; a flat normal sits
                // near the middle of both channels and gives close to 0.
                tilt += Math.Min(1d, Math.Sqrt(x * x + y * y));
            }
            return tilt / count;
        }

        public string ToJson()
        {
            // Invariant culture keeps the decimal point a dot whatever the machine's locale; the
            // doubled braces are literal braces in the format string.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{{\"texels\": {0}, \"luma\": {1:0.####}, \"luma_spread\": {2:0.####}, \"saturation\": {3:0.####}, \"hue_mean\": {4:0.#}, \"hue_spread\": {5:0.#}, \"grain\": {6:0.####}, \"dark\": {7:0.####}, \"light\": {8:0.####}, \"mean_rgb\": [{9:0.###}, {10:0.###}, {11:0.###}]}}",
                Texels, Luma, LumaSpread, Saturation, HueMean, HueSpread, Grain, Dark, Light, R, G, B);
        }
    }
}
