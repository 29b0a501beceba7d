/*
 * Runs the two-press removal of a camp and keeps the danger readings around its site. The first
 * press arms the button for ConfirmSeconds. A later press confirms only while the armed time has
 * not run out. Line chooses the warning text shown while the button is armed. CampSiteFacts keeps,
 * for each danger kind, the nearest offset within that kind's reach, and saves the results as text
 * so the distance and direction always come from the same offset.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// The second press that carries out taking a camp away, and the words that press says: the first press arms the
    /// button for a while, and only a press within that time confirms.
    /// </summary>
    public static class CampTakeDown
    {
        /// <summary>The span a click stands confirmed for, in seconds.</summary>
        public const float ConfirmSeconds = 8f;

        /// <summary>
        /// Count formatting receives a token, the number the wording agrees with, and further
        /// arguments. Line passes one count's result into another.
        /// </summary>
        public delegate string Counter(string token, int n, params object[] args);

        /// <summary>
        /// What the button says, by how many settlers the camp holds and how many days of grace are left.
        /// </summary>
        public static string Line(int settlers, int graceDays, Func<string, string> text, Counter count)
        {
            // When there is grace left, the days phrase is built first and handed to the main line
            // as its argument. For example, 3 settlers and 2 days nest "$vc_camp_within_days"
            // inside "$vc_camp_takedown_sure".
            if (settlers > 0)
                return graceDays > 0
                    ? count("$vc_camp_takedown_sure", settlers, count("$vc_camp_within_days", graceDays))
                    : count("$vc_camp_takedown_sure_no_grace", settlers);
            // An empty camp gets a plain text that carries no count. For ArmUntil and Confirmed
            // below, an arm at 10 lasts until 18. A press at 17.9 confirms, and one at exactly 18
            // does not.
            return text("$vc_camp_takedown_sure_nobody");
        }

        /// <summary>Until when a press made now stays armed.</summary>
        public static float ArmUntil(float now) { return now + ConfirmSeconds; }

        /// <summary>Whether the press now is the confirming one.</summary>
        public static bool Confirmed(float armedUntil, float now) { return now < armedUntil; }
    }

    /// <summary>
    /// The nearest danger of each kind around a settlement's site, with the offset to it, kept so that the direction
    /// and the distance to a danger always agree.
    /// </summary>
    public sealed class CampSiteFacts
    {
        /// <summary>
        /// These are three slots indexed by the kind's int value, so CampDanger must fit within
        /// 0..2.
        /// </summary>
        readonly float[] _dx = new float[3], _dz = new float[3];
        /// <summary>
        /// Positive infinity marks a kind that has no reading. Any, Encode and Keep all rely on
        /// this.
        /// </summary>
        readonly float[] _distance = { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity };

        public bool Any { get { return Array.Exists(_distance, d => !float.IsPositiveInfinity(d)); } }

        public float Distance(CampDanger kind) { return _distance[(int)kind]; }

        public float Dx(CampDanger kind) { return _dx[(int)kind]; }

        public float Dz(CampDanger kind) { return _dz[(int)kind]; }

        /// <summary>Notes a danger at an offset, kept only within the reach of its own kind.</summary>
        public void Note(CampDanger kind, float dx, float dz)
        {
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            // A danger farther than the reach CampWarning gives for its kind is ignored, even if
            // that slot is empty.
            if (distance > CampWarning.Reach(kind)) return;
            Keep(kind, dx, dz, distance);
        }

        /// <summary>Keeps the nearest of what was found of its kind, rather than the nearest of everything.</summary>
        void Keep(CampDanger kind, float dx, float dz, float distance)
        {
            int i = (int)kind;
            // An equal distance does not replace the stored one, so the first of two equally near
            // dangers is kept.
            if (distance >= _distance[i]) return;
            _distance[i] = distance;
            _dx[i] = dx;
            _dz[i] = dz;
        }

        /// <summary>
        /// The site's readings, one letter of the kind and the offset to it each, joined by bars in the order the
        /// kinds are given in.
        /// </summary>
        public string Encode()
        {
            // Kinds are written in CampWarning.Kinds order with offsets at one decimal, for
            // example "W 3.2 -4.0". Empty kinds are left out.
            var shown = new System.Collections.Generic.List<string>();
            foreach (CampDanger kind in CampWarning.Kinds)
                if (!float.IsPositiveInfinity(Distance(kind)))
                    shown.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0} {1:0.0} {2:0.0}", Letter(kind), Dx(kind), Dz(kind)));
            return string.Join("|", shown);
        }

        public static CampSiteFacts Decode(string text)
        {
            var facts = new CampSiteFacts();
            if (string.IsNullOrEmpty(text)) return facts;
            foreach (string part in text.Split('|'))
            {
                // A part must have exactly three space-separated fields, or it is skipped.
                string[] fields = part.Split(' ');
                if (fields.Length != 3) continue;
                int kind = "FWN".IndexOf(fields[0], StringComparison.Ordinal);
                float dx, dz;
                // IndexOf returns 0 for an empty string, and a two-letter field could also match,
                // so the length test keeps such fields from reading as a kind.
                if (fields[0].Length != 1 || kind < 0) continue;
                if (!float.TryParse(fields[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out dx)) continue;
                if (!float.TryParse(fields[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out dz)) continue;
                // The distance is recomputed from the rounded offsets. No reach check is made
                // here, and the nearest reading per kind still wins.
                facts.Keep((CampDanger)kind, dx, dz, (float)Math.Sqrt(dx * dx + dz * dz));
            }
            return facts;
        }

        /// <summary>
        /// The letter is the character at the kind's index, the reverse of the lookup Decode uses.
        /// </summary>
        static string Letter(CampDanger kind) { return "FWN".Substring((int)kind, 1); }
    }
}
