/*
 * Holds a build file in memory and converts it to and from text lines. Parse walks the lines once,
 * filling the four header fields, collecting piece lines into Pieces and recording each unreadable
 * piece line in Problems. ToLines writes the headers, a "#Pieces" marker and one
 * semicolon-separated line per piece, in the field order Parse reads back. Quote and Unquote
 * escape the description and each piece's info, so they survive the round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // One piece of a saved build, read and written here, with no engine in it.
    public sealed class BlueprintPiece
    {
        public BlueprintPiece(string name, string category, Vec3 position, Quat rotation, Vec3 scale, string info)
        {
            // A null category or info is stored as an empty string; the name is kept as given.
            Name = name; Category = category ?? ""; Position = position;
            Rotation = rotation; Scale = scale; Info = info ?? "";
        }

        public string Name { get; }
        public string Category { get; }
        public Vec3 Position { get; }
        public Quat Rotation { get; }
        public Vec3 Scale { get; }
        public string Info { get; }
    }

    // Reading and writing a build file. The parse is lenient on purpose: a bad line becomes a
    // reported problem, it does not stop the rest from being read. Piece lines are read until a
    // header other than "#Pieces" turns reading off; "#Pieces" turns it on again.
    public sealed class BlueprintFile
    {
        private const string HeaderName = "#Name:";
        private const string HeaderCreator = "#Creator:";
        private const string HeaderDescription = "#Description:";
        private const string HeaderCategory = "#Category:";
        private const string SectionPieces = "#Pieces";

        public string Name = "";
        public string Creator = "";
        public string Description = "";
        public string Category = "";

        public readonly List<BlueprintPiece> Pieces = new List<BlueprintPiece>();
        public readonly List<string> Problems = new List<string>();

        public static BlueprintFile Parse(IEnumerable<string> lines)
        {
            var file = new BlueprintFile();
            // Starts off, so piece lines before any header are read as pieces.
            bool skipping = false;
            // Counts every line, blank ones included, so the numbers in Problems match the file's
            // own line numbers, starting at 1.
            int lineNumber = 0;
            foreach (string raw in lines ?? Enumerable.Empty<string>())
            {
                lineNumber++;
                // Strips a byte order mark at the start of the line, then any surrounding
                // whitespace.
                string line = (raw ?? "").TrimStart('\uFEFF').Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#"))
                {
                    // A header's value is everything after its colon; the whole line is already
                    // trimmed, but a space right after the colon is kept.
                    if (line.StartsWith(HeaderName)) file.Name = line.Substring(HeaderName.Length);
                    else if (line.StartsWith(HeaderCreator)) file.Creator = line.Substring(HeaderCreator.Length);
                    else if (line.StartsWith(HeaderDescription)) file.Description = Unquote(line.Substring(HeaderDescription.Length));
                    else if (line.StartsWith(HeaderCategory)) file.Category = line.Substring(HeaderCategory.Length);
                    else skipping = line != SectionPieces;
                    continue;
                }
                if (skipping) continue;
                if (TryParsePiece(line, out var piece, out string why)) file.Pieces.Add(piece);
                else file.Problems.Add($"line {lineNumber}: {why}");
            }
            return file;
        }

        public IEnumerable<string> ToLines()
        {
            // Headers come first and "#Pieces" last, so every line that follows is read back as a
            // piece.
            yield return HeaderName + Name;
            yield return HeaderCreator + Creator;
            yield return HeaderDescription + Quote(Description);
            yield return HeaderCategory + Category;
            yield return SectionPieces;
            foreach (var piece in Pieces)
            {
                // Thirteen fields: name; category; position x, y, z; rotation x, y, z, w; quoted
                // info; scale x, y, z. These match the indices TryParsePiece reads.
                yield return string.Join(";", new[]
                {
                    piece.Name, piece.Category, F(piece.Position.X), F(piece.Position.Y), F(piece.Position.Z),
                    F(piece.Rotation.X), F(piece.Rotation.Y), F(piece.Rotation.Z), F(piece.Rotation.W),
                    Quote(piece.Info), F(piece.Scale.X), F(piece.Scale.Y), F(piece.Scale.Z)
                });
            }
        }

        private static bool TryParsePiece(string line, out BlueprintPiece piece, out string why)
        {
            piece = null;
            // Commas in the number fields become dots, so a number written as 1,5 is read as 1.5;
            // the text fields keep their commas.
            string[] fields = SplitFields(line);
            // Nine fields is the minimum: name, category and the seven position and rotation
            // numbers; info and scale are optional.
            if (fields.Length < 9) { why = "a piece line needs at least 9 fields"; return false; }
            // Anything from the first '(' on is dropped, so "wall(1)" is read as "wall".
            string prefab = fields[0].Split('(')[0].Trim();
            if (prefab.Length == 0) { why = "no piece name"; return false; }
            var numbers = new float[7];
            for (int i = 0; i < 7; i++)
            {
                if (!RecordCodec.TryParseFinite(fields[i + 2].Replace(',', '.'), out numbers[i])) { why = $"'{fields[i + 2]}' is not a number"; return false; }
            }
            // Info is unquoted only when it is wrapped in double quotes; otherwise it is kept as
            // written.
            string info = fields.Length > 9 ? Unquote(fields[9]) : "";
            // A literal null in the info field is read as empty.
            if (info == "null") info = "";
            Vec3 scale = new Vec3(1f, 1f, 1f);
            // The scale is used only when all three fields exist and read as numbers; otherwise
            // the piece keeps 1, 1, 1.
            if (fields.Length > 12 && RecordCodec.TryParseFinite(fields[10].Replace(',', '.'), out var sx)
                && RecordCodec.TryParseFinite(fields[11].Replace(',', '.'), out var sy) && RecordCodec.TryParseFinite(fields[12].Replace(',', '.'), out var sz))
            {
                scale = new Vec3(sx, sy, sz);
            }
            // The rotation is stored normalized.
            piece = new BlueprintPiece(
                prefab,
                fields[1],
                new Vec3(numbers[0], numbers[1], numbers[2]),
                new Quat(numbers[3], numbers[4], numbers[5], numbers[6]).Normalized,
                scale, info);
            why = null;
            return true;
        }

        /// <summary>
        /// At most six decimals, trailing zeros dropped and always a dot whatever the culture: 2f
        /// is written "2" and 0.1234567f "0.123457".
        /// </summary>
        private static string F(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        // Splits on ';', except inside a field that starts with a double quote, where ';' is kept
        // until the closing unescaped quote.
        private static string[] SplitFields(string line)
        {
            var fields = new List<string>();
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted) { if (ch == '\\') i++; else if (ch == '"') quoted = false; }
                else if (ch == '"' && i == start) quoted = true;
                else if (ch == ';') { fields.Add(line.Substring(start, i - start)); start = i + 1; }
            }
            fields.Add(line.Substring(start));
            return fields.ToArray();
        }

        private static string Quote(string text)
        {
            // Backslashes are doubled first, so the backslashes added before quotes and newlines
            // are not doubled again; the text a"b is written as "a\"b", quotes included.
            return "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }

        private static string Unquote(string text)
        {
            // Text shorter than two characters, or not wrapped in double quotes, is returned as it
            // is.
            if (text == null || text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') return text ?? "";
            // a backslash is followed by what it stands for and removes the pair; at the end of the
            // text there is nothing left to stand for, so the character is copied instead
            var output = new System.Text.StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char ch = text[i];
                // A backslash followed by n becomes a newline; any other escaped character, such
                // as a quote or a backslash, is copied as itself.
                if (ch == '\\' && i + 1 < text.Length - 1)
                {
                    char after = text[++i];
                    output.Append(after == 'n' ? '\n' : after);
                }
                else output.Append(ch);
            }
            return output.ToString();
        }
    }
}
