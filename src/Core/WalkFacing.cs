/*
 * Pulls an optional facing= word out of a walk command's arguments and converts between compass
 * readings and direction vectors. TryTake parses the number and passes it through Normalised.
 * HeadingOf and Direction are inverses built on one convention, with north as +z and east as +x,
 * so a heading read from a vector turns back into that vector.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    // Which way the player is facing, read and given as a compass reading in degrees.
    //
    // Compass reading: north is 0, east is 90, south is 180, west is 270, clockwise when seen
    // from above.
    public static class WalkFacing
    {
        // The command word: "vc_walk ... facing=90".
        public const string Word = "facing=";

        // The reading taken out of a word list (the word is removed), so the words left are
        // exactly those of a walk without it: "vc_walk 45 10 north 1 facing=90" -> what
        // "vc_walk 45 10 north 1" is. False when there is no such word (nothing is touched).
        public static bool TryTake(List<string> args, out float degrees, out string why)
        {
            degrees = 0f;
            why = "";
            // Matching ignores case, so FACING=90 counts, and null entries are skipped. Only the
            // first match's number is read.
            int at = args.FindIndex(a => a != null
                && a.StartsWith(Word, System.StringComparison.OrdinalIgnoreCase));
            if (at < 0)
            {
                return false;
            }

            string text = args[at].Substring(Word.Length);
            // Every occurrence goes, so a later one is not left to be read as another word.
            args.RemoveAll(a => a != null && a.StartsWith(Word, System.StringComparison.OrdinalIgnoreCase));
            float value;
            // A word whose number can't be read (facing=east, or NaN) also returns false. By then
            // the words are already gone and why is filled, so false with an empty why means there
            // was no word at all.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || float.IsNaN(value) || float.IsInfinity(value))
            {
                why = $"'{text}' isn't a number of degrees";
                return false;
            }

            degrees = Normalised(value);
            return true;
        }

        // The same direction as an angle within -180..180.
        public static float Normalised(float degrees)
        {
            // % keeps the sign of its input, so -450 gives -90 and 270 gives 270, which the next
            // step turns into -90. Results lie in (-180, 180]: 540 becomes 180, and -180 becomes
            // 180.
            float a = degrees % 360f;
            if (a > 180f)
            {
                a -= 360f;
            }

            if (a <= -180f)
            {
                a += 360f;
            }

            return a;
        }

        // The reading of the direction (x, z) is looking in.
        public static float HeadingOf(float x, float z)
        {
            // Atan2 is given x before z so that +z reads 0 and +x reads 90: (1, 0) gives 90, and
            // (0, -1) gives 180.
            return Normalised((float)(Math.Atan2(x, z) * 180.0 / Math.PI));
        }

        // The direction a reading looks in: +z (north) at 0, toward +x (east) for 90, south for
        // 180, west for 270 - clockwise as seen from above.
        public static void Direction(float degrees, out float x, out float z)
        {
            // Sine feeds x and cosine feeds z, the inverse of HeadingOf: 90 gives about (1, 0),
            // and every reading gives a unit-length vector.
            double a = degrees * Math.PI / 180.0;
            x = (float)Math.Sin(a);
            z = (float)Math.Cos(a);
        }
    }
}
