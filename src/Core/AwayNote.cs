/*
 * Writes and reads a text note that names a structure and the time until which it holds a settler
 * away, and checks whether the note is still in force. Decode reverses Encode: it strips the
 * optional level mark, then splits at the last bar, so an id that contains bars still comes back
 * whole.
 */
using System;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a settler who walked off an unfinished structure says he was bound, and
    /// until when, kept as a short text note.
    /// </summary>
    public static class AwayNote
    {
        private const string LevelMark = "|level";

        /// <summary>"id|until", with a mark when it is for a higher level.</summary>
        public static string Encode(string buildingId, double until, bool forHigherLevel = false)
            => buildingId + "|" + until.ToString("R", CultureInfo.InvariantCulture)
               + (forHigherLevel ? LevelMark : "");

        /// <summary>The structure's id and when it stops holding him; false when not ours to read.</summary>
        public static bool Decode(string note, out string buildingId, out double until)
        {
            bool forHigherLevel;
            return Decode(note, out buildingId, out until, out forHigherLevel);
        }

        /// <summary>As Decode, plus whether the note is for a higher level.</summary>
        public static bool Decode(string note, out string buildingId, out double until, out bool forHigherLevel)
        {
            buildingId = "";
            until = 0;
            forHigherLevel = false;
            if (string.IsNullOrEmpty(note)) return false;
            // The mark is removed before splitting, because otherwise the last bar found would be
            // the mark's own.
            if (note.EndsWith(LevelMark, StringComparison.Ordinal))
            {
                forHigherLevel = true;
                note = note.Substring(0, note.Length - LevelMark.Length);
            }
            int cut = note.LastIndexOf('|');
            // A note with no bar, or with an empty id in front of the bar, fails.
            if (cut <= 0) return false;
            buildingId = note.Substring(0, cut);
            // Encode writes the time with the "R" round-trip format, so it parses back to the same
            // value here; NaN and infinities are refused.
            return double.TryParse(note.Substring(cut + 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out until) && !double.IsNaN(until) && !double.IsInfinity(until);
        }

        /// <summary>
        /// Whether a note still holds: not run out, and not dated further ahead than a
        /// note is ever written for.
        /// </summary>
        public static bool Shows(double now, double until)
            => now < until && until - now <= 301;

        /// <summary>When a note written now runs out: five minutes on.</summary>
        public static double Until(double now) => now + 300;
    }
}
