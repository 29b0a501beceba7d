/*
 * Builds pseudolocalized text to test translation: each English word is replaced by accented
 * Latin, Cyrillic or CJK filler. The result is longer by a share that shrinks as the line grows,
 * and is wrapped in brackets. Placeholders, tags, $tokens and line breaks pass through unchanged.
 * Make counts letters outside those pieces to set the growth, then sends each remaining piece
 * through Words, Word and Letter.
 */
using System.Text.RegularExpressions;

using System;
using System.Collections.Generic;
namespace VikingColonies.Core;

/// <summary>Makes a stand-in for English in the shape another script goes: pseudolocalization,
/// one word at a time, grown by a share that shrinks with the line's length, bracketed, and with
/// what isn't a word left as it is — <c>{0}</c>, the <c>$</c> tokens, the tags, the line breaks.
/// Anything still in Latin letters on screen is then text that escaped translation.</summary>
public static class PseudoText
{
    /// <summary>Whether a key's text is missing: empty, or the key itself in brackets.</summary>
    /// <param name="token">The key, as the line's <c>$key</c>.</param>
    /// <param name="localized">What the language file gives.</param>
    public static bool Missing(string token, string? localized)
        => string.IsNullOrEmpty(localized) || localized == "[" + token.TrimStart('$') + "]";

    /// <summary>
    /// Each of these four strings holds 26 letters in a to z order, and Letter indexes them by the
    /// letter's offset from 'a'.
    /// </summary>
    const string Accented = "äbçdéfghíjklmñöpqrßtüvwxýz";
    const string AccentedUpper = "ÄBÇDÉFGHÍJKLMÑÖPQRSTÜVWXÝZ";
    const string Cyrillic = "абцдефгхийклмнопщрстувшжыз";
    const string CyrillicUpper = "АБЦДЕФГХИЙКЛМНОПЩРСТУВШЖЫЗ";
    /// <summary>
    /// The pool of glyphs the CJK form draws from; Word picks from it by hash modulo its length.
    /// </summary>
    const string Cjk =
        "的一是不了人我在有他这中大来上国个到说们为子和你地出道也时年得就那要下以生会" +
        "自着去之过家学对可她里后小么心多天而能好都然没日于起还发成事只作当想看文无开" +
        "手十用主行方又如前所本见经头面公同三已老从动两长";

    /// <summary>How many CJK glyphs stand in for one letter.</summary>
    const double CjkPerLetter = 0.6;

    /// <summary>How much longer the stand-in is than the English, as a fraction: 0.6 up to ten
    /// letters, 0.5 up to twenty, 0.4 up to fifty, 0.3 beyond.</summary>
    /// <param name="letters">Letters in the line.</param>
    public static double Growth(int letters) => letters > 50 ? 0.3
        : letters > 20 ? 0.4
        : letters > 10 ? 0.5
        : 0.6;

    /// <summary>The stand-in for a line in a script: its Latin letters counted to find the growth,
    /// then every run that isn't kept turned word by word, the whole in brackets.</summary>
    /// <param name="english">The line.</param>
    /// <param name="script">Which script; accented Latin otherwise.</param>
    public static string Make(string english, PseudoScript script)
    {
        // Null or empty text comes back as it is, without brackets.
        if (string.IsNullOrEmpty(english)) return english;
        int letters = 0;
        // Letters inside kept pieces, such as a placeholder's name, don't count toward the growth.
        foreach (string word in Parts(english))
            if (!Kept.IsMatch(word)) foreach (char c in word) if (IsLatinLetter(c)) letters++;

        // Eight letters gives a growth factor of 1.6, and sixty letters gives 1.3.
        double grow = 1 + Growth(letters);
        var s = new System.Text.StringBuilder("[");
        // Parts runs the regex a second time here; kept pieces go through unchanged, and
        // everything else is converted word by word.
        foreach (string part in Parts(english)) s.Append(Kept.IsMatch(part) ? part : Words(part, script, grow));
        return s.Append(']').ToString();
    }

    /// <summary>What must not change: a <c>{…}</c> placeholder, a tag, a <c>$token</c>, a line
    /// break.</summary>
    static readonly Regex Kept = new(@"\{[^{}]*\}|<[^<>]*>|\$\w+|\r?\n", RegexOptions.Compiled);

    /// <summary>The line as runs: the kept pieces and the text between them, in order.</summary>
    static IEnumerable<string> Parts(string text)
    {
        // at marks where the last kept match ended, so the text between matches is yielded before
        // each match.
        int at = 0;
        foreach (Match m in Kept.Matches(text))
        {
            if (m.Index > at) yield return text.Substring(at, m.Index - at);
            yield return m.Value;
            at = m.Index + m.Length;
        }

        // Text after the last match, or the whole line when nothing matched.
        if (at < text.Length) yield return text.Substring(at);
    }

    /// <summary>A run of text with each word of Latin letters turned and everything else kept; in
    /// CJK a space between two words is dropped.</summary>
    static string Words(string text, PseudoScript script, double grow)
    {
        var s = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            // Digits, punctuation, spaces and any non-ASCII character are copied unchanged.
            if (!IsLatinLetter(text[i]))
            {
                // In CJK, a space between two Latin letters is dropped, so "Open door" becomes two
                // glyph runs joined together. A space next to punctuation stays.
                bool dropped = script == PseudoScript.Cjk && text[i] == ' '
                    && i > 0 && IsLatinLetter(text[i - 1])
                    && i + 1 < text.Length && IsLatinLetter(text[i + 1]);
                if (!dropped) s.Append(text[i]);
                i++;
            }
            else
            {
                // A word is a maximal run of ASCII letters; an apostrophe or digit splits it.
                int start = i;
                while (i < text.Length && IsLatinLetter(text[i])) i++;
                s.Append(Word(text.Substring(start, i - start), script, grow));
            }
        }
        return s.ToString();
    }

    /// <summary>A word: key names (Shift, Ctrl, Alt) and single capitals stay as they are. In CJK,
    /// glyphs picked by the word's hash, <see cref="CjkPerLetter"/> a letter; otherwise the word's
    /// letters swapped one-for-one and spread over the grown length.</summary>
    static string Word(string word, PseudoScript script, double grow)
    {
        // Key names and a lone capital, such as a key letter "E", pass through so key hints stay
        // readable.
        if (word is "Shift" or "Ctrl" or "Alt"
            || (word.Length == 1 && word[0] is >= 'A' and <= 'Z'))
            return word;

        if (script == PseudoScript.Cjk)
        {
            // Glyph count is the letter count times 0.6, rounded up: "Door" gives ceil(2.4) = 3
            // glyphs.
            int shown = (int)Math.Ceiling(word.Length * CjkPerLetter);
            var cjk = new System.Text.StringBuilder();
            // The hash is computed here from the characters, so the same word always gets the same
            // glyphs.
            int h = 0;
            foreach (char c in word) h = unchecked(h * 31 + c);
            // Each later glyph steps 7 further through the pool, and the uint cast keeps the index
            // non-negative when h is negative.
            for (int i = 0; i < shown; i++) cjk.Append(Cjk[unchecked((int)((uint)(h + (i * 7)) % Cjk.Length))]);
            return cjk.ToString();
        }

        // "Hello" with a factor of 1.6 gives ceil(8.0) = 8 letters.
        int count = (int)Math.Ceiling(word.Length * grow);
        var s = new System.Text.StringBuilder();
        // Output letter i takes source letter i × length / count. For "Hello" with 8 letters that
        // is indexes 0,0,1,1,2,3,3,4, so every source letter appears and some repeat.
        for (int i = 0; i < count; i++) s.Append(Letter(word[i * word.Length / count], script));
        return s.ToString();
    }

    static char Letter(char c, PseudoScript script)
    {
        // Only ASCII letters reach here, so at lies in 0–25.
        bool upper = c is >= 'A' and <= 'Z';
        int at = char.ToLowerInvariant(c) - 'a';
        // Cyrillic uses its own tables, and every other script uses the accented Latin ones.
        if (script == PseudoScript.Cyrillic) return upper ? CyrillicUpper[at] : Cyrillic[at];
        return upper ? AccentedUpper[at] : Accented[at];
    }

    /// <summary>
    /// Only ASCII a–z and A–Z count as letters, so accented and non-Latin characters are never
    /// rewritten.
    /// </summary>
    static bool IsLatinLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
