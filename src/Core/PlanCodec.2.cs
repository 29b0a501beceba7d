using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// A plan, as text: one line per piece - prefab name, then position and
    /// rotation, the numbers culture-invariant and round-trippable. A line that
    /// cannot be read becomes a piece with no prefab, so indices stay in place.
    /// </summary>
    public static class PlanCodec
    {
        public static string Encode(IReadOnlyList<PlannedPiece> pieces)
        {
            // Prefab names are written raw, so a ';' or newline in one would break the line into
            // other fields or pieces when read back.
            return string.Join("\n", pieces.Select((PlannedPiece p) => string.Join(";", new[]
            {
                p.Prefab,
                F(p.Position.X), F(p.Position.Y), F(p.Position.Z),
                F(p.Rotation.X), F(p.Rotation.Y), F(p.Rotation.Z), F(p.Rotation.W)
            })));
        }

        public static List<PlannedPiece> Decode(string text)
        {
            List<PlannedPiece> pieces = new List<PlannedPiece>();
            if (string.IsNullOrEmpty(text))
                return pieces;
            // Every line makes one piece, including an empty last line, so piece indices follow
            // line numbers.
            foreach (string line in text.Split(new[] { '\n' }))
            {
                string[] f = line.Split(';');
                float[] n = new float[7];
                bool ok = f.Length == 8 && f[0].Length > 0;
                // Any field that is missing, not a number or not finite makes the whole line a
                // blank piece.
                for (int i = 0; ok && i < 7; i++)
                    ok = RecordCodec.TryParseFinite(f[i + 1], out n[i]);
                pieces.Add(ok
                    ? new PlannedPiece(pieces.Count, f[0],
                        new Vec3(n[0], n[1], n[2]), new Quat(n[3], n[4], n[5], n[6]).Normalized)
                    : new PlannedPiece(pieces.Count, "", Vec3.Zero, Quat.Identity));
            }
            return pieces;
        }

        private static string F(float value)
        {
            // "R" round-trips the float exactly, and the invariant culture keeps '.' as the
            // decimal point.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
