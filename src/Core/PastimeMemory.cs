/*
 * Keeps a settler's recent pastimes as a list of strings such as "Nap@12", a pastime name and an
 * in-game day. Add copies the stored list, appends the newest entry and drops the oldest beyond
 * five. Distinct, Did and DidFavourite read entries back through TryRead and pass over any entry
 * that fails to parse. Callers store the list Add returns and pass the current day to every query.
 */
using System.Globalization;

using System.Collections.Generic;
namespace VikingColonies.Core;

/// <summary>Which pastimes a settler did of late, kept as a string list of "name@day" entries: how
/// many distinct ones they did lately, whether they did one today, and whether it was a favourite.</summary>
public static class PastimeMemory
{
    /// <summary>How many pastimes a settler remembers.</summary>
    public const int Remembered = 5;

    /// <summary>How many days a pastime is remembered.</summary>
    public const int Days = 2;

    /// <summary>
    /// Separates the name from the day; TryRead splits on its first occurrence.
    /// </summary>
    const char At = '@';

    /// <summary>The entry for a pastime done on a day: its name, the at, the day.</summary>
    static string Entry(Pastime p, int day) =>
        p.ToString() + At + day.ToString(CultureInfo.InvariantCulture);

    /// <summary>The list with this one added (<c>None</c> adds nothing), trimmed back to the last
    /// <see cref="Remembered"/>.</summary>
    /// <param name="last">The stored list (null, empty).</param>
    /// <param name="p">The pastime just done.</param>
    /// <param name="day">Its in-game day.</param>
    public static List<string> Add(IReadOnlyList<string>? last, Pastime p, int day)
    {
        // The stored list is copied, never changed in place; a null list starts empty.
        var now = last is null ? new List<string>() : new List<string>(last);
        if (p == Pastime.None) return now;
        // New entries go at the end, so the oldest sits at index 0 and is the one trimmed: a sixth
        // entry removes the first.
        now.Add(Entry(p, day));
        while (now.Count > Remembered) now.RemoveAt(0);
        return now;
    }

    /// <summary>How many <b>different</b> pastimes the list holds within the last
    /// <see cref="Days"/>.</summary>
    public static int Distinct(IReadOnlyList<string>? last, int today)
    {
        // The set counts a pastime once however often it appears: Nap, Nap and Map within the
        // window give 2.
        var seen = new HashSet<Pastime>();
        if (last is not null)
            foreach (string e in last)
                if (TryRead(e, out Pastime p, out int day) && MoodDays.Within(day, today, Days))
                    seen.Add(p);
        return seen.Count;
    }

    /// <summary>Whether this settler did this pastime today already.</summary>
    public static bool Did(IReadOnlyList<string>? last, Pastime p, int today)
    {
        // Only an entry with this pastime and exactly today's day counts.
        if (last is not null)
            foreach (string e in last)
                if (TryRead(e, out Pastime q, out int day) && q == p && day == today) return true;
        return false;
    }

    /// <summary>Whether this settler did a pastime their temper likes today.</summary>
    public static bool DidFavourite(IReadOnlyList<string>? last, Trait trait, int today)
    {
        // IsFavourite is used, so a cheerful settler's either dance counts.
        if (last is not null)
            foreach (string e in last)
                if (TryRead(e, out Pastime p, out int day) && day == today && PastimeRules.IsFavourite(p, trait))
                    return true;
        return false;
    }

    /// <summary>The pastime and the day an entry is about — false on one that isn't a pastime,
    /// or a day that doesn't parse.</summary>
    private static bool TryRead(string? entry, out Pastime p, out int day)
    {
        // The defaults leave the out values set when the method returns false.
        p = Pastime.None; day = -1;
        if (string.IsNullOrEmpty(entry)) return false;
        int at = entry.IndexOf(At);
        // At 0 the name is empty; at -1 there is no separator.
        if (at <= 0) return false;
        string name = entry.Substring(0, at);
        // Names are matched exactly against PastimeRules.All, so an unknown name, a different case
        // or "None" leaves p at None.
        foreach (Pastime q in PastimeRules.All) if (q.ToString() == name) { p = q; break; }
        // The day is everything after the first '@'; a second '@' or any other non-integer text
        // fails the parse.
        return p != Pastime.None && int.TryParse(entry.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out day);
    }
}
