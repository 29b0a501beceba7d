/*
 * Saves records as one line of key=value pairs joined by '|', escaping the separators so values
 * can hold any text. It also supplies invariant-culture number parsing that rejects non-finite
 * values. RefugeProgress tracks a villager taking shelter indoors and turns each Step into a
 * RefugeStep saying whether the villager is in, has just settled, or has given up. Restart begins
 * an attempt and should come before stepping, since the give-up clock starts from it. PieceBox
 * holds a piece's Min and Max corners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    public static class RecordCodec
    {
        /// <summary>
        /// Null values are written as empty strings.
        /// </summary>
        public static string Encode(params KeyValuePair<string, string>[] fields) => Encode((IEnumerable<KeyValuePair<string, string>>)fields);

        public static string Encode(IEnumerable<KeyValuePair<string, string>> fields)
        {
            var pairs = new List<string>();
            foreach (var kv in fields) pairs.Add(Escape(kv.Key) + "=" + Escape(kv.Value ?? ""));
            return string.Join("|", pairs.ToArray());
        }

        /// <summary>
        /// Escaping leaves raw '|' and '=' only as separators, so the first '=' splits key from
        /// value. Parts without '=' or with an empty key are skipped, and a repeated key keeps its
        /// last value.
        /// </summary>
        public static Dictionary<string, string> Decode(string text)
        {
            var map = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return map;
            foreach (var part in text.Split('|'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) map[Unescape(part.Substring(0, eq))] = Unescape(part.Substring(eq + 1));
            }
            return map;
        }

        /// <summary>
        /// Backslash is doubled first; otherwise the backslashes added for the other characters
        /// would be doubled too. "a|b=c" becomes "a\pb\ec".
        /// </summary>
        public static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("=", "\\e").Replace("\n", "\\n");

        /// <summary>
        /// A backslash takes the next character: p, e and n map back to '|', '=' and newline, and
        /// anything else stands for itself, so a doubled backslash gives one. A lone backslash at
        /// the end is kept.
        /// </summary>
        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char next = s[++i];
                sb.Append(next == 'p' ? '|' : next == 'e' ? '=' : next == 'n' ? '\n' : next);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The "R" format writes floats so they parse back to the same value.
        /// </summary>
        public static string FormatFloats(params float[] values)
            => values == null ? "" : string.Join(",",
                values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// When NaN or infinity makes the result false, value still holds the parsed number.
        /// </summary>
        public static bool TryParseFinite(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !float.IsNaN(value) && !float.IsInfinity(value);

        public static bool IsFinite(float x, float y, float z)
            => !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z)
                && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z);

        public static bool TryParseFinite(string text, out double value)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Needs exactly count comma-separated parts, all finite, or returns null. FormatFloats of
        /// an empty array gives "", which parses back as null.
        /// </summary>
        public static float[] ParseFloats(string text, int count)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split(',');
            if (parts.Length != count) return null;
            var result = new float[count];
            for (int i = 0; i < count; i++)
            {
                if (!TryParseFinite(parts[i], out result[i])) return null;
            }
            return result;
        }

        public static int ParseInt(string text, int fallback)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value : fallback;

        public static string FormatInt(int value)
            => value.ToString(CultureInfo.InvariantCulture);

        public static long ParseLong(string text, long fallback)
            => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                ? value : fallback;

        /// <summary>
        /// Missing keys read as "".
        /// </summary>
        public static string Get(Dictionary<string, string> fields, string key)
            => fields.TryGetValue(key, out string value) ? value : "";
    }

    public struct RefugeStep
    {
        public RefugeStep(bool @in, bool justSettled, bool givesUp)
        {
            In = @in;
            JustSettled = justSettled;
            GivesUp = givesUp;
        }

        public bool In { get; }
        public bool JustSettled { get; }
        public bool GivesUp { get; }
    }

    public sealed class RefugeProgress
    {
        public bool Settled { get; private set; }

        /// <summary>
        /// Start of the current attempt. Step gives up once more than 45 s pass without being in,
        /// being inside the walls, or a new door pass.
        /// </summary>
        private double _tryingSince;
        /// <summary>
        /// -1 means the villager is not kept off the spot. _closest is the nearest distance to the
        /// spot since that timer last started.
        /// </summary>
        private double _keptOffSince = -1d;
        private float _closest;
        /// <summary>
        /// Stays -1 until the first Step records the door pass count.
        /// </summary>
        private int _passesSeen = -1;

        public void Restart(double now)
        {
            Settled = false;
            _keptOffSince = -1d;
            _tryingSince = now;
        }

        /// <summary>
        /// Pushes the give-up clock forward without touching Settled.
        /// </summary>
        public void Wait(double now) { _tryingSince = now; }

        public RefugeStep Step(bool onSpot, bool withinWalls, float fromDoor,
                               float toSpot, int doorPasses, bool doorBusy, double now)
        {
            // A change in door passes restarts the give-up clock, except on the first Step, which
            // only records the count.
            if (doorPasses != _passesSeen)
            {
                if (_passesSeen >= 0) _tryingSince = now;
                _passesSeen = doorPasses;
            }

            bool confirming = withinWalls && IndoorRules.RoomToSettle(fromDoor);

            // Settled is dropped once the villager is on the spot itself, or is no longer
            // confirmed inside with room to settle.
            if (Settled && (onSpot || !confirming)) Settled = false;

            // Being inside but off the spot starts the settle timer, and getting more than 0.3
            // closer than the closest so far restarts it, so settling needs 8 s without progress.
            // Kept off at t 10 at distance 5 and still 4.8 away at t 18: the villager settles.
            // Being 4.5 away at t 14 would have moved the start to 14.
            bool keptOff = !onSpot && confirming;
            if (!keptOff) _keptOffSince = -1d;
            else if (_keptOffSince < 0d || toSpot < _closest - 0.3f)
            {
                _keptOffSince = now;
                _closest = toSpot;
            }

            bool justSettled = false;
            if (!Settled && keptOff && now - _keptOffSince >= 8d)
            {
                Settled = true;
                justSettled = true;
            }

            bool henIn = onSpot || Settled;

            if (henIn || withinWalls) _tryingSince = now;
            // A busy door holds off giving up but doesn't refresh the clock, so once the door
            // frees the step can give up at once.
            bool gaveUpNow = !doorBusy && now - _tryingSince > 45d;

            return new RefugeStep(henIn, justSettled, gaveUpNow);
        }
    }

    public struct PieceBox
    {
        public PieceBox(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Min { get; }
        public Vec3 Max { get; }
    }
}
