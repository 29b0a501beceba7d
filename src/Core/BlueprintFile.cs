/*
 * Reads and writes blueprint text files made of headers and ';'-separated piece lines, and holds
 * the result as a BlueprintFile with a list of BlueprintPiece. Parse walks the lines once,
 * tracking whether the current section is skipped. It hands each piece line to TryParsePiece,
 * which records a numbered reason in Problems instead of throwing. ToLines writes the headers and
 * then a #Pieces mark, so Parse reads what it writes as piece lines. Quote and Unquote pair up for
 * the description and each piece's info text, and F writes numbers in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    // One piece of a blueprint: a prefab name, its category, its pose and scale relative to
    // the blueprint's origin, and its configured text.
    public sealed class BlueprintPiece
    {
        /// <summary>
        /// Null category and info become empty; the name is kept as given, and TryParsePiece only
        /// passes non-empty names.
        /// </summary>
        public BlueprintPiece(string name, string category, Vec3 position, Quat rotation, Vec3 scale, string info)
        {
            Name = name;
            Category = category ?? "";
            Position = position;
            Rotation = rotation;
            Scale = scale;
            Info = info ?? "";
        }

        public string Name { get; }
        public string Category { get; }
        public Vec3 Position { get; }
        public Quat Rotation { get; }
        public Vec3 Scale { get; }
        public string Info { get; }
    }

    // A blueprint as a file holds it: its name, who made it, its description, the hut
    // categories it is for, and its pieces.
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
        // The hut categories the blueprint is for, comma-separated.
        public string Category = "";
        /// <summary>
        /// Filled by Parse in file order; ToLines keeps that order, and BlueprintPlan numbers the
        /// planned pieces from it.
        /// </summary>
        public readonly List<BlueprintPiece> Pieces = new List<BlueprintPiece>();
        // Piece lines that were not read, with the reason.
        public readonly List<string> Problems = new List<string>();

        // Reads a blueprint file: '#' lines are headers or section marks; piece lines before
        // any section mark or under #Pieces are read, those under any other '#' line are
        // skipped. A piece line has seven pose fields, then quoted text, then an optional
        // scale. A piece line without a full pose is skipped with a reason rather than read
        // as 0,0,0.
        public static BlueprintFile Parse(IEnumerable<string> lines)
        {
            var file = new BlueprintFile();
            // Starts false, so piece lines that come before any '#' line are read.
            bool skipping = false;
            // Counts every line, blank ones included, so the numbers in Problems match the file's
            // own line numbers counted from 1.
            int number = 0;
            foreach (string raw in lines ?? Enumerable.Empty<string>())
            {
                // Without this, a byte order mark at the start of the first line would keep
                // '#Name:' from matching.
                string line = (raw ?? "").TrimStart('\uFEFF').Trim();
                number++;
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("#"))
                {
                    // Headers and sections:
                    //   #Name:        what the blueprint calls itself
                    //   #Creator:     who made it
                    //   #Description: what it is for, quoted
                    //   #Category:    the hut categories it is for, comma-separated
                    //   #Pieces       starts the piece lines; any other '#' line skips what follows
                    if (line.StartsWith(HeaderName))
                    {
                        // Header values are taken right after the colon without trimming, so
                        // '#Name: Hut' keeps its leading space.
                        file.Name = line.Substring(HeaderName.Length);
                    }
                    else if (line.StartsWith(HeaderCreator))
                    {
                        file.Creator = line.Substring(HeaderCreator.Length);
                    }
                    else if (line.StartsWith(HeaderDescription))
                    {
                        file.Description = Unquote(line.Substring(HeaderDescription.Length));
                    }
                    else if (line.StartsWith(HeaderCategory))
                    {
                        file.Category = line.Substring(HeaderCategory.Length);
                    }
                    else
                    {
                        // Only an exact '#Pieces' turns skipping off and any other unknown '#'
                        // line turns it on; the four headers above leave it unchanged.
                        skipping = line != SectionPieces;
                    }
                    continue;
                }
                if (skipping)
                {
                    continue;
                }
                if (TryParsePiece(line, out BlueprintPiece piece, out string why))
                {
                    file.Pieces.Add(piece);
                }
                else
                {
                    // The bad line is left out of Pieces and reading goes on with the next line.
                    file.Problems.Add("line " + number + ": " + why);
                }
            }
            return file;
        }

        // Writes the file: the headers, then one ';'-separated line per piece.
        public IEnumerable<string> ToLines()
        {
            // Only the description and the piece info are quoted; the other headers are written as
            // they are, and Parse reads them back from after the colon.
            yield return HeaderName + Name;
            yield return HeaderCreator + Creator;
            yield return HeaderDescription + Quote(Description);
            yield return HeaderCategory + Category;
            yield return SectionPieces;
            foreach (BlueprintPiece piece in Pieces)
            {
                // Thirteen fields in the order TryParsePiece reads them; the name and category are
                // written unquoted.
                yield return string.Join(";", piece.Name, piece.Category,
                    F(piece.Position.X), F(piece.Position.Y), F(piece.Position.Z),
                    F(piece.Rotation.X), F(piece.Rotation.Y), F(piece.Rotation.Z), F(piece.Rotation.W),
                    Quote(piece.Info), F(piece.Scale.X), F(piece.Scale.Y), F(piece.Scale.Z));
            }
        }

        // One piece line, in this field order:
        //   prefab(id);category;posX;posY;posZ;rotX;rotY;rotZ;rotW;info;scaleX;scaleY;scaleZ
        private static bool TryParsePiece(string line, out BlueprintPiece piece, out string why)
        {
            piece = null;
            // Comma decimals: a comma in a number field is read as a point.
            string[] p = SplitFields(line);
            // Nine fields cover the name, the category and the seven pose numbers; info and scale
            // are optional.
            if (p.Length < 9)
            {
                why = "a piece line needs at least 9 fields";
                return false;
            }
            // The part before '(', or the whole field when there is none.
            string name = p[0].Split('(')[0].Trim();
            if (name.Length == 0)
            {
                why = "no piece name";
                return false;
            }
            var floats = new float[7];  // posXYZ rotXYZW
            for (int i = 0; i < 7; i++)
            {
                // The pose numbers start at field 2, after the name and category; a non-finite
                // value fails the line as well.
                if (!RecordCodec.TryParseFinite(p[i + 2].Replace(',', '.'), out floats[i]))
                {
                    why = "'" + p[i + 2] + "' is not a number";
                    return false;
                }
            }
            string info = p.Length > 9 ? Unquote(p[9]) : "";
            // The word null in the info field is read as no text.
            if (info == "null") info = "";
            var scale = new Vec3(1, 1, 1);
            // The scale is used only when all three fields read as finite numbers; otherwise it
            // stays 1,1,1 rather than being applied in part.
            if (p.Length > 12 && RecordCodec.TryParseFinite(p[10].Replace(',', '.'), out float sx)
                && RecordCodec.TryParseFinite(p[11].Replace(',', '.'), out float sy) && RecordCodec.TryParseFinite(p[12].Replace(',', '.'), out float sz))
            {
                scale = new Vec3(sx, sy, sz);
            }
            piece = new BlueprintPiece(name, p[1],
                new Vec3(floats[0], floats[1], floats[2]),
                new Quat(floats[3], floats[4], floats[5], floats[6]).Normalized, scale, info);
            why = null;
            return true;
        }

        // Splits a piece line on ';', keeping a ';' inside a quoted field as part of that field.
        private static string[] SplitFields(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '\\' && i + 1 < line.Length)
                {
                    sb.Append(c).Append(line[++i]);
                    continue;
                }
                if (c == '"' && (quoted || sb.Length == 0))
                {
                    quoted = !quoted;
                }
                else if (c == ';' && !quoted)
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            fields.Add(sb.ToString());
            return fields.ToArray();
        }

        // The number as text that reads back to the same number.
        private static string F(float value)
        {
            // Up to six decimals with no trailing zeros; example: 0.5 is written as '0.5' and 2 as
            // '2'.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        // The text in double quotes, with backslashes, quotes and newlines escaped.
        private static string Quote(string text)
        {
            // Backslashes are escaped first, so the backslashes added for quotes and newlines are
            // not doubled again.
            return "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }

        // The text without its double quotes, if it has any, with the escapes undone.
        private static string Unquote(string text)
        {
            // Text that is not wrapped in quotes comes back unchanged, escapes included.
            if (text == null || text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"')
            {
                return text ?? "";
            }
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char c = text[i];
                // A backslash makes the next character literal, with 'n' becoming a newline; a
                // backslash just before the closing quote is kept as it is.
                if (c == '\\' && i + 1 < text.Length - 1)
                {
                    char next = text[++i];
                    sb.Append(next == 'n' ? '\n' : next);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
