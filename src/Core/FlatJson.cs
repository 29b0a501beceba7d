/*
 * Reads a JSON object whose values are all strings with a small hand-written reader, so a mistake
 * can be reported by line and column. Read drives Reader, which holds the position; every failure
 * is thrown as JsonError and caught in Read, which turns it into the error text and returns null.
 * Repeated keys keep their last value and are listed once each in duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A flat '{ "key": "text" }' file, read far enough to say where a mistake in it is and which keys are given twice.
    public static class FlatJson
    {
        public static Dictionary<string, string> Read(string text, out List<string> duplicates, out string error)
        {
            // duplicates is always set, even when reading fails; on failure the result is null
            // with error set, and on success error stays null.
            duplicates = new List<string>();
            error = null;
            if (text == null)
            {
                error = "no text";
                return null;
            }

            var reader = new Reader(text);

            var entries = new Dictionary<string, string>();
            try
            {
                // A byte order mark at the start is skipped.
                if (reader.Pos < text.Length && text[reader.Pos] == '\uFEFF')
                    reader.Pos++;

                reader.Expect('{', "the file to start with {");
                // An immediate '}' gives an empty object; otherwise at least one pair must follow,
                // and a comma right before '}' fails because String then expects a key.
                if (!reader.TryTake('}'))
                {
                    do
                    {
                        string key = reader.String("a key in quotes");
                        reader.Expect(':', "':' after the key");

                        string value = reader.String("a text in quotes");
                        // Example: keys a, b, a give two entries, a holding its second value, and
                        // duplicates holding a once.
                        if (entries.ContainsKey(key))
                        {
                            if (!duplicates.Contains(key)) duplicates.Add(key);
                        }
                        entries[key] = value;
                    }
                    while (reader.TryTake(','));

                    reader.Expect('}', "',' or '}'");
                }

                reader.SkipSpace();
                // Only whitespace may follow the closing brace.
                if (reader.Pos < text.Length) throw reader.Fail("nothing after the closing }");
            }
            catch (JsonError e)
            {
                error = e.Message;
                return null;
            }

            return entries;
        }
        private sealed class JsonError : Exception { public JsonError(string message) : base(message) { } }

        private sealed class Reader
        {
            private readonly string _text;
            public int Pos;

            public Reader(string text)
            {
                _text = text;
            }

            // An error naming what was expected and the line and column it was expected at.
            public JsonError Fail(string expected)
            {
                int line = 1;
                int column = 1;
                // Counts the characters before Pos: each newline starts a new line at column 1,
                // and every other character, including '\r' and tab, adds one column.
                for (int i = 0; i < Pos && i < _text.Length; i++)
                {
                    if (_text[i] == '\n') { line++; column = 1; } else { column++; }
                }
                return new JsonError(string.Format("expected {0} at line {1}, column {2}", expected, line, column));
            }

            public void SkipSpace()
            {
                // Only these four characters are skipped; the byte order mark is skipped only at
                // the very start.
                while (Pos < _text.Length && (_text[Pos] == ' ' || _text[Pos] == '\t' || _text[Pos] == '\r' || _text[Pos] == '\n'))
                    Pos++;
            }

            public bool TryTake(char c)
            {
                SkipSpace();
                if (Pos < _text.Length && _text[Pos] == c)
                {
                    Pos++;
                    return true;
                }
                return false;
            }

            public void Expect(char c, string expected)
            {
                if (!TryTake(c)) throw Fail(expected);
            }

            public string String(string expected)
            {
                SkipSpace();
                if (Pos >= _text.Length || _text[Pos] != '"') throw Fail(expected);
                Pos++;
                var built = new System.Text.StringBuilder();
                while (true)
                {
                    if (Pos >= _text.Length) throw Fail("the closing quote");
                    char c = _text[Pos];
                    if (c == '"')
                    {
                        Pos++;
                        return built.ToString();
                    }
                    // Raw control characters are refused inside quotes, and the message asks for
                    // the escape instead.
                    if (c < ' ')
                    {
                        throw Fail("\\n or \\t in place of a line break or a tab inside quotes");
                    }
                    if (c != '\\')
                    {
                        built.Append(c);
                        Pos++;
                        continue;
                    }
                    if (Pos + 1 >= _text.Length) throw Fail("the closing quote");
                    char esc = _text[Pos + 1];
                    switch (esc)
                    {
                        case '"': built.Append('"'); break;
                        case '\\': built.Append('\\'); break;
                        case '/': built.Append('/'); break;
                        case 'b': built.Append('\b'); break;
                        case 'f': built.Append('\f'); break;
                        case 'n': built.Append('\n'); break;
                        case 'r': built.Append('\r'); break;
                        case 't': built.Append('\t'); break;
                        case 'u':
                            int code;
                            // Pos still points at the backslash, so the hex digits are at Pos + 2
                            // to Pos + 5; Pos + 6 past the end means they are cut short.
                            if (Pos + 6 > _text.Length || !int.TryParse(_text.Substring(Pos + 2, 4), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out code))
                                throw Fail("four hex digits after \\u");
                            // Each escape becomes one UTF-16 unit, so a surrogate pair written as
                            // two escapes is rebuilt from two units.
                            built.Append((char)code);
                            // Together with the Pos += 2 below, this moves past all six characters
                            // of the escape.
                            Pos += 4;
                            break;
                        default:
                            throw Fail("one of \\\" \\\\ \\/ \\b \\f \\n \\r \\t \\u after \\");
                    }
                    Pos += 2;
                }
            }
        }
    }
}
