/*
 * Picks the localization key for a counted line. Category sorts a number into a plural category by
 * language: Russian's rules, Chinese's single form, or one-versus-other elsewhere. KeyFor adds
 * that category as a suffix only when the language writes a form for it and the language file has
 * the key. Otherwise it uses the base singular key.
 */
using System;
namespace VikingColonies.Core;

/// <summary>Plural agreement for a number a line counts. Base keys are the singular; a counted form
/// lives in a sibling key named after its category (<c>_one</c>, <c>_few</c>), and a language or
/// category without one keeps the singular.</summary>
public static class Plurals
{
    /// <summary>Exactly one of them.</summary>
    public const string One = "one";

    /// <summary>Russian's 2–4, 22–24 and the like.</summary>
    public const string Few = "few";

    /// <summary>Russian's 0, 5–20 and the like.</summary>
    public const string Many = "many";

    /// <summary>Everything else — English's whole plural.</summary>
    public const string Other = "other";

    /// <summary>The category of a count in a language: Russian's one, few or many, always other in
    /// Chinese, and elsewhere one at exactly one and other for the rest. A negative count reads as
    /// its positive.</summary>
    public static string Category(string? language, long n)
    {
        // Counts are compared by magnitude, so -1 is treated like 1.
        if (n < 0) n = -n;
        if (language == "Russian")
        {
            // Russian looks at the last digit and the last two digits. 21 gives One, 11 Many, 23
            // Few, 13 Many, and 112 Many, because its last two digits, 12, fall in 12–14.
            long tens = n % 100, last = n % 10;
            if (last == 1 && tens != 11) return One;
            if (last >= 2 && last <= 4 && (tens < 12 || tens > 14)) return Few;
            return Many;
        }
        // Chinese has no singular, so every count is Other.
        if (language == "Chinese") return Other;
        // Elsewhere only exactly 1 is One, and 0 is Other.
        return n == 1 ? One : Other;
    }

    /// <summary>Whether a language writes a counted form for a category: none in Chinese, one and
    /// few in Russian, one elsewhere.</summary>
    public static bool Uses(string? language, string category)
    {
        // Chinese writes no counted forms at all.
        if (language == "Chinese") return false;
        // Russian's many has no suffixed key; KeyFor sends it to the base key.
        if (language == "Russian") return category == One || category == Few;
        // Other languages write only the _one form.
        return category == One;
    }

    /// <summary>Whether a language's singular is exactly one: every language but Russian and
    /// Chinese.</summary>
    public static bool OneIsExactlyOne(string? language) => language != "Russian" && language != "Chinese";

    /// <summary>The key to take for a number: the written form for that number's category,
    /// falling back to the singular key — so a category nobody has written a form for, or a
    /// language with none at all, gets the singular.</summary>
    /// <param name="key">The singular key.</param>
    /// <param name="language">The localization asking, English if none.</param>
    /// <param name="n">The number the line counts.</param>
    /// <param name="has">Whether a language file carries that key.</param>
    public static string KeyFor(string key, string? language, long n, Func<string, bool> has)
    {
        string category = Category(language, n);
        // Other never gets a suffixed key, nor does any category the language doesn't write. A
        // count of 5 in Russian is Many, so the base key is returned.
        if (category == Other || !Uses(language, category)) return key;
        string counted = key + "_" + category;
        // The suffixed key is used only if the language file carries it. A count of 3 in Russian
        // takes "key_few" when it is there, else the base key.
        return has(counted) ? counted : key;
    }
}
