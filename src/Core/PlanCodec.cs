/*
 * Turns an ordered list of planned pieces into text, one line per piece, and reads that text back.
 * Encode writes the prefab and seven round-trip floats for position and rotation. Decode keeps one
 * entry per line, so piece indexes match line numbers. A line that fails gives an empty piece
 * rather than being dropped.
 */
using System.Globalization;

using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core;

/// <summary>A plan, as text. Each piece is one line of eight fields split on ';': prefab, position
/// xyz, then rotation quaternion xyzw — every number round-trip formatted — and the lines are
/// <b>split on newlines</b>. For travelling the text is packed inside a <see cref="PlanBlob"/>.</summary>
public static class PlanCodec
{
    /// <summary>The plan as text, one line a piece.</summary>
    /// <param name="pieces">The pieces, in order.</param>
    public static string Encode(IReadOnlyList<PlannedPiece> pieces) =>
        string.Join("\n", pieces.Select(p => string.Join(";",
            p.Prefab, F(p.Position.X), F(p.Position.Y), F(p.Position.Z),
            F(p.Rotation.X), F(p.Rotation.Y), F(p.Rotation.Z), F(p.Rotation.W))));

    /// <summary>Reads a plan back, each piece numbered by its line. A line that doesn't parse comes
    /// back as an empty piece at its own index.</summary>
    public static List<PlannedPiece> Decode(string? text)
    {
        var pieces = new List<PlannedPiece>();
        // Null or empty text gives an empty plan, not one empty piece.
        if (string.IsNullOrEmpty(text)) return pieces;
        // Take raw lines without removing empties, so a piece that didn't parse keeps an entry at its
        // own index and the order check can see the whole plan, not just its survivors.
        foreach (string line in text.Split('\n'))
        {
            // A line needs exactly eight fields and a non-empty prefab. A trailing newline leaves
            // a final empty line, which becomes an empty piece.
            string[] p = line.Split(';');
            var v = new float[7];
            bool ok = p.Length == 8 && p[0].Length > 0;
            // Parsing stops at the first field that fails RecordCodec.TryParseFinite.
            for (int i = 0; ok && i < 7; i++)
                ok = RecordCodec.TryParseFinite(p[i + 1], out v[i]);
            // The index is the line's position counted from 0, and the rotation is normalized on
            // the way in. A failed line gets an empty prefab at Vec3.Zero with Quat.Identity.
            pieces.Add(ok
                ? new PlannedPiece(pieces.Count, p[0],
                    new Vec3(v[0], v[1], v[2]),
                    new Quat(v[3], v[4], v[5], v[6]).Normalized)
                : new PlannedPiece(pieces.Count, "", Vec3.Zero, Quat.Identity));
        }
        return pieces;
    }

    /// <summary>
    /// The "R" format round-trips, so a decoded float equals the encoded one, and the invariant
    /// culture keeps '.' as the decimal mark whatever the client's locale.
    /// </summary>
    static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
}
