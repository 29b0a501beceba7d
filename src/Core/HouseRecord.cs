/*
 * Keeps one hut scan as an object that is saved as key/value text by Encode and read back by
 * Decode, while the hut's pieces are packed apart into a byte blob by PackPieces and read by
 * UnpackPieces. Decode refuses older versions and shapes that do not decode, but tolerates damaged
 * list entries by dropping them. Match pairs scanned pieces with saved ones. NewSince returns only
 * the unmatched scanned pieces, and Merge builds the replacing record together with the list of
 * pieces the colony keeps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// One scan of one hut, saved so the colony can be re-derived without standing near it:
    /// the drawn shape, its doors and openings, the scanned area, when and by whom it was scanned.
    /// </summary>
    public sealed class HouseRecord
    {
        /// <summary>
        /// Decode returns null for any record whose "v" is lower than this, so raising it makes
        /// every record saved before the change unreadable.
        /// </summary>
        public const int Version = 1;

        /// <summary>What was drawn here.</summary>
        public RoomShape Shape { get; set; }

        /// <summary>How many of the doors and openings the shape gave out.</summary>
        public int DoorsOut { get; set; }
        public int OpeningsOut { get; set; }
        /// <summary>
        /// The lists are get-only and never null; Decode and Merge fill them in place rather than
        /// replacing them.
        /// </summary>
        public List<Vec3> Doors { get; } = new List<Vec3>();
        public List<RoomEdge> Openings { get; } = new List<RoomEdge>();

        /// <summary>One outward direction per door, parallel to <see cref="Doors"/>.</summary>
        public List<Vec3> DoorForward { get; } = new List<Vec3>();

        /// <summary>
        /// Decode clamps a negative saved area to 0.
        /// </summary>
        public int Area { get; set; }
        /// <summary>
        /// Encode writes this with the "R" format, so the double reads back as the same value; an
        /// unreadable value decodes to 0.
        /// </summary>
        public double ScannedAt { get; set; }
        public string By { get; set; } = "";

        /// <summary>True when <paramref name="text"/> is any non-empty text, i.e. a hut has a
        /// sighting to show.</summary>
        public static bool IsHouseText(string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>Prefab, position in whole centimetres, angles in whole degrees and creator,
        /// one piece per line. Prefabs that would break the line format are skipped.</summary>
        public static byte[] PackPieces(List<HousePiece> pieces)
        {
            StringBuilder text = new StringBuilder();
            if (pieces != null)
            {
                foreach (HousePiece piece in pieces)
                {
                    HousePiece p = piece;
                    // A comma or line break in a prefab would shift the fields, and UnpackPieces
                    // drops any line without exactly eight fields, so such pieces are left out
                    // here. An empty prefab is skipped because UnpackPieces rejects an empty first
                    // field.
                    if (string.IsNullOrEmpty(p.Prefab) || p.Prefab.IndexOfAny(new[] { ',', '\n', '\r' }) >= 0) continue;
                    // Separators go only between lines, so the text never ends in an empty line.
                    if (text.Length > 0) text.Append('\n');
                    // Positions are stored as whole centimetres and read back as metres, so an X
                    // of 1.234 is written as 123 and returns as 1.23. Angles are stored as whole
                    // degrees in 0 to 359, so -90 is written as 270.
                    text.Append(p.Prefab).Append(',')
                        .Append(Whole(p.Position.X * 100f)).Append(',')
                        .Append(Whole(p.Position.Y * 100f)).Append(',')
                        .Append(Whole(p.Position.Z * 100f)).Append(',')
                        .Append(Degrees(p.Angles.X)).Append(',')
                        .Append(Degrees(p.Angles.Y)).Append(',')
                        .Append(Degrees(p.Angles.Z)).Append(',')
                        .Append(p.Creator.ToString(CultureInfo.InvariantCulture));
                }
            }
            return PlanBlob.Pack(text.ToString());
        }

        public static List<HousePiece> UnpackPieces(byte[] blob)
        {
            List<HousePiece> pieces = new List<HousePiece>();
            string text, hash;
            // A blob that does not unpack gives an empty list, never null.
            if (!PlanBlob.TryUnpack(blob, out text, out hash)) return pieces;
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Split(',');
                // Each line must hold the prefab plus seven numbers; any other line is skipped, so
                // one damaged line loses only that piece.
                if (f.Length != 8 || f[0].Length == 0) continue;
                long[] value = new long[7];
                bool ok = true;
                for (int i = 0; i < 7 && ok; ++i)
                    ok = long.TryParse(f[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value[i]);
                if (!ok) continue;
                pieces.Add(new HousePiece
                {
                    Prefab = f[0],
                    Position = new Vec3(value[0] / 100f, value[1] / 100f, value[2] / 100f),
                    Angles = new Vec3(value[3], value[4], value[5]),
                    Creator = value[6],
                });
            }
            return pieces;
        }

        /// <summary>The text a record is saved as. Every term is written at every save; lists are
        /// separated by semicolons and coordinates are written invariantly.</summary>
        public string Encode()
        {
            StringBuilder doors = new StringBuilder();
            foreach (Vec3 d in Doors)
            {
                if (doors.Length > 0) doors.Append(';');
                // Centi rounds each coordinate to centimetres, so a door at 1.237 is written as
                // 1.24.
                doors.Append(Centi(d.X)).Append(',').Append(Centi(d.Y)).Append(',').Append(Centi(d.Z));
            }
            StringBuilder openings = new StringBuilder();
            foreach (RoomEdge o in Openings)
            {
                if (openings.Length > 0) openings.Append(';');
                // Openings are whole grid cells plus a one-step direction along X or Z, so they
                // are written as integers.
                openings.Append(RecordCodec.FormatInt(o.X)).Append(',')
                    .Append(RecordCodec.FormatInt(o.Z)).Append(',')
                    .Append(RecordCodec.FormatInt(o.Dx)).Append(',')
                    .Append(RecordCodec.FormatInt(o.Dz));
            }
            StringBuilder forward = new StringBuilder();
            foreach (Vec3 f in DoorForward)
            {
                if (forward.Length > 0) forward.Append(';');
                // Only X and Z of each direction are written; Decode rebuilds them with a Y of 0.
                forward.Append(Centi(f.X)).Append(',').Append(Centi(f.Z));
            }
            return RecordCodec.Encode(new[]
            {
                new KeyValuePair<string, string>("v", RecordCodec.FormatInt(Version)),
                new KeyValuePair<string, string>("shape", Shape == null ? "" : Shape.Encode()),
                new KeyValuePair<string, string>("doors", doors.ToString()),
                new KeyValuePair<string, string>("openings", openings.ToString()),
                new KeyValuePair<string, string>("area", RecordCodec.FormatInt(Area)),
                new KeyValuePair<string, string>("at", ScannedAt.ToString("R", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("by", By ?? ""),
                new KeyValuePair<string, string>("fwd", forward.ToString()),
                // How many of the doors and openings the shape gave out.
                new KeyValuePair<string, string>("out", RecordCodec.FormatInt(DoorsOut) + "," + RecordCodec.FormatInt(OpeningsOut)),
            });
        }

        /// <summary>Null on empty text, a version older than this one, or a shape that does not
        /// decode. Unknown keys are ignored.</summary>
        public static HouseRecord Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Dictionary<string, string> p = RecordCodec.Decode(text);
            // With a fallback of 0, a record with no readable version is always below Version and
            // is refused.
            if (RecordCodec.ParseInt(RecordCodec.Get(p, "v"), 0) < Version) return null;
            RoomShape shape = RoomShape.Decode(RecordCodec.Get(p, "shape"));
            if (shape == null) return null;

            HouseRecord h = new HouseRecord { Shape = shape };
            // ok turns false when any door or direction entry fails to read. A bad door is dropped
            // while the rest still load, but ok then also drops every door direction.
            bool ok = true;

            foreach (string one in Parts(RecordCodec.Get(p, "doors")))
            {
                // A door needs exactly three numbers; a null result marks an entry that did not
                // read.
                float[] xyz = RecordCodec.ParseFloats(one, 3);
                if (xyz != null) h.Doors.Add(new Vec3(xyz[0], xyz[1], xyz[2]));
                else ok = false;
            }
            foreach (string one in Parts(RecordCodec.Get(p, "openings")))
            {
                string[] f = one.Split(',');
                if (f.Length != 4) continue;
                int x = RecordCodec.ParseInt(f[0], int.MinValue);
                int z = RecordCodec.ParseInt(f[1], int.MinValue);
                int dx = RecordCodec.ParseInt(f[2], 0);
                int dz = RecordCodec.ParseInt(f[3], 0);
                // An opening is dropped on the wrong field count, on an unreadable cell (the
                // int.MinValue fallback), or on a direction that is not one unit step: (1,0) and
                // (0,-1) pass, while (1,1) and (0,0) do not.
                if (x == int.MinValue || z == int.MinValue || System.Math.Abs(dx) + System.Math.Abs(dz) != 1) continue;
                h.Openings.Add(new RoomEdge { X = x, Z = z, Dx = dx, Dz = dz, Door = -1 });
            }
            h.Area = System.Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(p, "area"), 0));
            // A date that does not read becomes 0.
            h.ScannedAt = RecordCodec.TryParseFinite(RecordCodec.Get(p, "at"), out double at) ? at : 0;
            h.By = RecordCodec.Get(p, "by");

            List<Vec3> forward = new List<Vec3>();
            foreach (string one in Parts(RecordCodec.Get(p, "fwd")))
            {
                float[] xy = RecordCodec.ParseFloats(one, 2);
                if (xy != null) forward.Add(new Vec3(xy[0], 0, xy[1]));
                else ok = false;
            }
            // Directions are kept only when every door and direction read cleanly and there is
            // one direction per door; otherwise the record carries none.
            if (ok && forward.Count == h.Doors.Count) h.DoorForward.AddRange(forward);

            // A record saved without the counts decodes to the whole lists. Counts are only
            // taken when both are non-negative, and are bounded by the lists they count.
            string[] c = RecordCodec.Get(p, "out").Split(',');
            // For example, "2,1" with three doors and one opening gives DoorsOut 2 and OpeningsOut
            // 1. "5,1" with three doors gives 3, because the count is bounded by the list. "7,-1"
            // is not counted, so both counts become the whole lists.
            int outDoors = c.Length == 2 ? RecordCodec.ParseInt(c[0], -1) : -1;
            int outOpenings = c.Length == 2 ? RecordCodec.ParseInt(c[1], -1) : -1;
            bool counted = outDoors >= 0 && outOpenings >= 0;
            h.DoorsOut = counted ? System.Math.Min(outDoors, h.Doors.Count) : h.Doors.Count;
            h.OpeningsOut = counted ? System.Math.Min(outOpenings, h.Openings.Count) : h.Openings.Count;
            return h;
        }

        /// <summary>Whether two standing pieces are the same piece: same prefab, and close enough
        /// in position and rotation for DesignDiff.SamePiece.</summary>
        public static bool Same(HousePiece a, HousePiece b)
        {
            // A null prefab never matches, not even another null one. The distance and turn limits
            // belong to DesignDiff.SamePiece, which is given the position gap and the angle
            // between the two rotations.
            return a.Prefab != null && a.Prefab == b.Prefab &&
                   DesignDiff.SamePiece(Vec3.Distance(a.Position, b.Position), Quat.Angle(Quat.Euler(a.Angles), Quat.Euler(b.Angles)));
        }

        public static bool Fills(HousePiece standing, Vec3 spot)
        {
            // A piece fills a spot when it stands within 5 cm of it.
            return Vec3.Distance(standing.Position, spot) <= 0.05f;
        }

        /// <summary>The part of a scan that is NEW - every scanned piece that matched no saved one.</summary>
        public static List<HousePiece> NewSince(IList<HousePiece> oldPieces, IList<HousePiece> scannedPieces)
        {
            List<HousePiece> merged; List<HousePiece> fresh;
            // A null saved list counts as empty, so every scanned piece comes back as new.
            Match(oldPieces ?? new HousePiece[0], scannedPieces, out merged, out fresh);
            return fresh;
        }

        /// <summary>Pairs each scanned piece with the first unmatched saved piece it is the
        /// <see cref="Same"/> as. <paramref name="merged"/> holds the saved piece where one matched
        /// and the scanned piece otherwise; <paramref name="fresh"/> holds only the unmatched
        /// scanned pieces. The result marks which saved pieces were matched.</summary>
        private static bool[] Match(IList<HousePiece> oldPieces, IList<HousePiece> scannedPieces, out List<HousePiece> merged, out List<HousePiece> fresh)
        {
            scannedPieces = scannedPieces ?? new HousePiece[0];
            merged = new List<HousePiece>();
            fresh = new List<HousePiece>();
            // been marks saved pieces already used. A saved piece therefore absorbs at most one
            // scanned piece: two identical scanned pieces over one saved piece give one match and
            // one fresh piece.
            bool[] been = new bool[oldPieces.Count];
            foreach (HousePiece piece in scannedPieces)
            {
                int found = -1;
                // The first unused saved piece in saved order wins, and scanned pieces are handled
                // in scan order, so the pairing depends on both orders.
                for (int i = 0; i < oldPieces.Count && found < 0; ++i)
                    if (!been[i] && Same(oldPieces[i], piece)) found = i;
                if (found >= 0)
                {
                    been[found] = true;
                    merged.Add(oldPieces[found]);
                }
                else
                {
                    merged.Add(piece);
                    fresh.Add(piece);
                }
            }
            return been;
        }

        /// <summary>The record a fresh scan supersedes the old one with, and the pieces the
        /// colony keeps: the matched and new scanned pieces, plus any saved piece that was taken
        /// down and whose spot no new piece fills.</summary>
        public static HouseRecord Merge(HouseRecord old, HouseRecord scanned, IList<HousePiece> oldPieces, IList<HousePiece> scannedPieces, IList<HousePiece> down, out List<HousePiece> merged)
        {
            oldPieces = oldPieces ?? new HousePiece[0];
            down = down ?? new HousePiece[0];
            List<HousePiece> freshPieces; List<HousePiece> appended;
            bool[] been = Match(oldPieces, scannedPieces, out freshPieces, out appended);
            // merged starts in scan order; saved pieces kept below are appended after it.
            merged = freshPieces;

            // A saved piece the scan did not find is kept only if it is one that was taken down
            // and no new piece now stands in its place.
            for (int i = 0; i < oldPieces.Count; ++i)
            {
                // Example: a saved chest the scan missed is kept only when it appears in down and
                // no newly scanned piece stands within 5 cm of where it stood.
                if (been[i]) continue;
                HousePiece lost = oldPieces[i];
                bool ours = false;
                foreach (HousePiece g in down)
                    if (Same(g, lost)) { ours = true; break; }
                if (!ours) continue;
                bool replaced = false;
                foreach (HousePiece f in appended)
                    if (Fills(f, lost.Position)) { replaced = true; break; }
                if (!replaced) merged.Add(lost);
            }

            // Shape, area, counts and the door and opening lists always come from the scan, so
            // scanned must not be null.
            HouseRecord h = new HouseRecord { Shape = scanned.Shape, Area = scanned.Area, DoorsOut = scanned.DoorsOut, OpeningsOut = scanned.OpeningsOut };
            // A fresh scan keeps the date and scanner of the old record where there is one.
            h.ScannedAt = old != null ? old.ScannedAt : scanned.ScannedAt;
            h.By = old != null ? old.By : scanned.By;
            h.Doors.AddRange(scanned.Doors);
            h.DoorForward.AddRange(scanned.DoorForward);
            h.Openings.AddRange(scanned.Openings);
            return h;
        }

        private static System.Collections.Generic.IEnumerable<string> Parts(string text)
        {
            // Empty text yields no parts. A single empty part would otherwise fail to read as a
            // door and clear ok.
            return string.IsNullOrEmpty(text) ? new string[0] : text.Split(';');
        }

        private static string Centi(float value)
        {
            // Rounds to two decimals and drops trailing zeros: 2.5 gives "2.5" and 3 gives "3".
            return (System.Math.Round(value * 100d) / 100d).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Integral decimal with no exponent or separators; non-finite values become 0
        /// and the rest are clamped to +-1e12.</summary>
        private static string Whole(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            // Clamping before the cast keeps the value within long range; NaN and infinities are
            // written as "0".
            long rounded = (long)System.Math.Round(System.Math.Max(-1e12d, System.Math.Min(1e12d, value)));
            return rounded.ToString(CultureInfo.InvariantCulture);
        }

        private static string Degrees(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            // Example: -450 % 360 gives -90, and the second step turns that into 270. 359.6 rounds
            // to 360, which the second modulo brings to 0, so the result always lies in 0 to 359.
            long normalized = (long)System.Math.Round(value % 360d);
            normalized = ((normalized % 360L) + 360L) % 360L;
            return normalized.ToString(CultureInfo.InvariantCulture);
        }
    }
}
