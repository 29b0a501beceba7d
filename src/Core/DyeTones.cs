/*
 * Describes each dye as a pair of factors and applies that pair to an RGB colour. The colour is
 * converted to hue, saturation and value, the latter two are scaled, and the result is converted
 * back. Of supplies the factors, Changes tells whether they differ from one, and Apply does the
 * colour work, always leaving hue untouched.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// How a dye changes a colour, as two factors: the one a dye scales the colour's saturation
    /// by, and the one it scales its brightness by.
    /// </summary>
    public static class DyeTones
    {
        /// <summary>The saturation and brightness factors of a dye; a dye without a tone leaves
        /// both at one.</summary>
        public static void Of(Dye dye, out float saturation, out float brightness)
        {
            // Any dye value not listed in these cases gets factors of one, which leaves the colour
            // as it was.
            switch (dye)
            {
                case Dye.Rust:
                    saturation = 0.65f;
                    brightness = 0.85f;
                    break;
                case Dye.Woad:
                    saturation = 0.75f;
                    brightness = 0.78f;
                    break;
                case Dye.Ochre:
                    saturation = 0.85f;
                    brightness = 0.68f;
                    break;
                default:
                    saturation = 1f;
                    brightness = 1f;
                    break;
            }
        }

        /// <summary>True when the dye moves the colour at all, whichever axis it moves on.</summary>
        public static bool Changes(Dye dye)
        {
            Of(dye, out var saturation, out var brightness);
            // Comparing exactly with 1f is enough here because the factors only ever come from the
            // literals in Of.
            return saturation != 1f || brightness != 1f;
        }

        /// <summary>
        /// Scale the colour's own saturation and its own value (HSV), then convert back to RGB,
        /// with Unity's HSVToRGB reproduced as its sextant switch. All factors and results are in
        /// 0-1; each scaled number is clamped to its range before its use.
        /// </summary>
        public static void Apply(float r, float g, float b, float saturation, float brightness,
                                 out float r2, out float g2, out float b2)
        {
            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            var v = max;
            var delta = max - min;
            var s = max > 0f ? delta / max : 0f;
            var h = 0f;
            // A grey (delta zero) keeps hue 0 and saturation 0, so it comes back as a grey scaled
            // by brightness alone. Hue is counted in sextants, from 0 up to but not including 6,
            // and the branch is picked by the largest channel; r wins a tie with g or b.
            if (delta > 0f)
            {
                if (max == r)
                {
                    h = (g - b) / delta;
                }
                else if (max == g)
                {
                    h = 2f + (b - r) / delta;
                }
                else
                {
                    h = 4f + (r - g) / delta;
                }

                // Only the red branch can come out negative, when b exceeds g; adding 6 moves that
                // hue into the last sextant.
                if (h < 0f)
                {
                    h += 6f;
                }
            }

            // With factors at or below one, scaling cannot push either value above 1, but the
            // clamp keeps the result in 0-1 for any factor a caller passes to Apply.
            s = Clamp(s * saturation);
            v = Clamp(v * brightness);

            // Unity's HSVToRGB:
            // p = v(1-s), q = v(1-s·f), t = v(1-s(1-f)).
            var sextant = (int)Math.Floor(h) % 6;
            var f = h - (float)Math.Floor(h);
            var p = v * (1f - s);
            var q = v * (1f - (s * f));
            var t = v * (1f - (s * (1f - f)));
            // Worked example: (1, 0.5, 0) with Rust's 0.65 and 0.85 gives h = 0.5, s = 1 scaled to
            // 0.65, and v = 1 scaled to 0.85. Sextant 0 with f = 0.5 gives p = 0.2975 and t =
            // 0.57375, so the result is (0.85, 0.57375, 0.2975). The default case handles sextant
            // 5.
            switch (sextant)
            {
                case 0:
                    r2 = v;
                    g2 = t;
                    b2 = p;
                    break;
                case 1:
                    r2 = q;
                    g2 = v;
                    b2 = p;
                    break;
                case 2:
                    r2 = p;
                    g2 = v;
                    b2 = t;
                    break;
                case 3:
                    r2 = p;
                    g2 = q;
                    b2 = v;
                    break;
                case 4:
                    r2 = t;
                    g2 = p;
                    b2 = v;
                    break;
                default:
                    r2 = v;
                    g2 = p;
                    b2 = q;
                    break;
            }
        }

        /// <summary>0-1 clamp shared by the scaled values.</summary>
        private static float Clamp(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
