using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// The Town Hall's settings: whether it is on, the colony's radius and how it grows, and
/// how many settlers each level allows.
/// </summary>
public struct HallSettings
{
    public HallSettings(bool enabled, float baseRadius, float radiusPerLevel,
        int settlersAtLevel1, int settlersPerLevel, int maxSettlers)
    {
        Enabled = enabled;
        BaseRadius = baseRadius;
        // Negative growths and counts are floored at 0, so a level up never shrinks the colony;
        // BaseRadius is kept as given.
        RadiusPerLevel = Math.Max(0f, radiusPerLevel);
        SettlersAtLevel1 = Math.Max(0, settlersAtLevel1);
        SettlersPerLevel = Math.Max(0, settlersPerLevel);
        MaxSettlers = Math.Max(0, maxSettlers);
    }

    public bool Enabled { get; }

    /// <summary>The colony's radius at level 1, [m].</summary>
    public float BaseRadius { get; }

    /// <summary>How much bigger each level up makes it, [m].</summary>
    public float RadiusPerLevel { get; }

    /// <summary>Settlers allowed at level 1.</summary>
    public int SettlersAtLevel1 { get; }

    /// <summary>More at each level up.</summary>
    public int SettlersPerLevel { get; }

    /// <summary>And never more than this.</summary>
    public int MaxSettlers { get; }
}

/// <summary>What the Town Hall's level gives: the colony's radius, how many settlers, and
/// the highest hut level.</summary>
public struct HallPerks
{
    public HallPerks(float radius, int settlers, int hutCap)
    {
        Radius = radius;
        Settlers = settlers;
        HutCap = hutCap;
    }
    public float Radius { get; }
    public int Settlers { get; }
    public int HutCap { get; }
}

/// <summary>
/// The Hall's level: which trophies the next one needs, what it costs, and whether it may
/// be raised.
/// </summary>
public static class TownHallLevels
{
    public const int MaxLevel = 5;

    /// <summary>A raise is celebrated for this long after it happened, [s].</summary>
    public const double CelebrateSeconds = 10.0;

    /// <summary>How far the raise time may lie ahead of the clock and still count, [s].</summary>
    private const double ClockSlack = 2.0;

    // The seven bosses in order: their trophies, their keys and their name tokens.
    private static readonly string[] s_trophies =
        { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
          "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
    /// <summary>
    /// These three arrays and the trophy array line up by index; reordering one breaks BossKey,
    /// BossToken and LatestBeaten.
    /// </summary>
    private static readonly string[] s_bossKeys =
        { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
          "defeated_goblinking", "defeated_queen", "defeated_fader" };
    private static readonly string[] s_bosses =
        { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
          "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };

    /// <summary>What each level from 2 up costs by default.</summary>
    private static readonly string[] s_defaultCosts =
    {
        "Wood:40, Stone:20, DeerHide:10",
        "RoundLog:40, Stone:40, Bronze:20, Iron:20",
        "FineWood:40, Silver:30, BlackMetal:20",
        "YggdrasilWood:30, BlackMarble:40, Eitr:10",
    };

    // The trophies each level from 2 up needs.
    private static readonly string[][] s_levelTrophies =
    {
        new[] { "TrophyEikthyr" },
        new[] { "TrophyTheElder", "TrophyBonemass" },
        new[] { "TrophyDragonQueen", "TrophyGoblinKing" },
        new[] { "TrophySeekerQueen" },
    };

    /// <summary>Whether the latest beaten boss comes later in the order than the one
    /// already heard of.</summary>
    public static bool BossNews(string heard, string latest)
    {
        var heardAt = Array.IndexOf(s_bosses, heard ?? "");
        var latestAt = Array.IndexOf(s_bosses, latest ?? "");
        // A heard name not in the list is -1, so any known latest counts as news; an unknown
        // latest never does.
        return latestAt >= 0 && latestAt > heardAt;
    }

    /// <summary>The name token of the last boss in the order whose key is set, or empty.</summary>
    public static string LatestBeaten(Func<string, bool> isBeaten)
    {
        // Searched from the end, so the latest boss in the order wins even if earlier ones are not
        // set.
        for (var i = s_bossKeys.Length - 1; i >= 0; i--)
        {
            if (isBeaten != null && isBeaten(s_bossKeys[i])) return s_bosses[i];
        }
        return "";
    }

    /// <summary>The seven trophies, in boss order.</summary>
    public static IReadOnlyList<string> Trophies => s_trophies;

    public static int Clamp(int level) => Math.Max(1, Math.Min(MaxLevel, level));

    /// <summary>
    /// The Hall's perks at this level: its radius, how many settlers, and the highest hut
    /// level. With the Hall off: the base radius, the settler cap and the top level.
    /// </summary>
    public static HallPerks Perks(int level, HallSettings s)
    {
        // With the Hall off every hut level up to the top is allowed.
        if (!s.Enabled) return new HallPerks(s.BaseRadius, s.MaxSettlers, MaxLevel);
        // Level becomes the number of raises past 1; e.g. level 3 with base 30 and 10 per level
        // gives radius 50.
        level = Clamp(level) - 1;
        return new HallPerks(s.BaseRadius + s.RadiusPerLevel * level,
            Math.Min(s.MaxSettlers, s.SettlersAtLevel1 + s.SettlersPerLevel * level),
            Math.Min(MaxLevel, Clamp(level + 1)));
    }

    /// <summary>Which trophies count at this level (level 1 and anything outside the levels
    /// count none).</summary>
    public static IReadOnlyList<string> TrophiesFor(int level)
    {
        if (level < 2 || level > MaxLevel) return new string[0];
        // Index 0 is level 2, so the arrays hold MaxLevel - 1 entries.
        return s_levelTrophies[level - 2];
    }

    /// <summary>The first trophy this level needs that is not shown, or null.</summary>
    public static string MissingTrophy(int level, Func<string, bool> shown) =>
        TrophiesFor(level).FirstOrDefault(t => !shown(t));

    /// <summary>The name token of the boss a trophy belongs to, or empty.</summary>
    public static string BossToken(string trophy)
    {
        var found = Array.IndexOf(s_trophies, trophy);
        return found < 0 ? "" : s_bosses[found];
    }

    /// <summary>The bosses a level needs, as name tokens joined by the "and" token.</summary>
    public static string BossesToken(int level) =>
        string.Join(" $vc_and ", TrophiesFor(level).Select(BossToken));

    public static string BossKey(string trophy)
    {
        var found = Array.IndexOf(s_trophies, trophy);
        return found < 0 ? "" : s_bossKeys[found];
    }

    /// <summary>What level <paramref name="level"/> costs by default, or empty outside
    /// levels 2 to the highest.</summary>
    public static string DefaultCost(int level) =>
        level < 2 || level > MaxLevel ? "" : s_defaultCosts[level - 2];

    /// <summary>
    /// A cost -- Item:count pairs separated by commas -- with repeated items summed. Parts
    /// that cannot be read are left out.
    /// </summary>
    public static List<KeyValuePair<string, int>> ParseCost(string text)
    {
        var parts = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrEmpty(text)) return parts;
        foreach (var part in text.Split(','))
        {
            if (!ReadPart(part, out var item, out var count)) continue;
            // Item names compare ordinally and case-sensitively, so "wood" and "Wood" stay apart.
            var found = parts.FindIndex(c => c.Key == item);
            if (found >= 0) parts[found] = new KeyValuePair<string, int>(item, parts[found].Value + count);
            else parts.Add(new KeyValuePair<string, int>(item, count));
        }
        return parts;
    }

    /// <summary>Whether the level rose past the one seen, with the raise time on the same
    /// clock as <paramref name="now"/> and no older than <see cref="CelebrateSeconds"/>.</summary>
    public static bool JustRaised(int seenLevel, int level, double raisedAt, double now) =>
        seenLevel > 0 && level > seenLevel
        && raisedAt > 0 && now + ClockSlack >= raisedAt && now - raisedAt <= CelebrateSeconds;

    /// <summary>What in a cost could not be read -- not Item:count, or a count below
    /// one -- trimmed, so the panel can show it back.</summary>
    public static List<string> UnreadableParts(string text)
    {
        var caught = new List<string>();
        if (string.IsNullOrEmpty(text)) return caught;
        foreach (var part in text.Split(','))
        {
            // Blank parts, such as a trailing comma, are not reported as unreadable.
            if (part.Trim().Length > 0 && !ReadPart(part, out _, out _)) caught.Add(part.Trim());
        }
        return caught;
    }

    private static bool ReadPart(string part, out string item, out int count)
    {
        item = "";
        count = 0;
        var split = part.Split(':');
        // Exactly one colon; "Wood" or "Wood:1:2" fail.
        if (split.Length != 2) return false;
        item = split[0].Trim();
        // Counts are read with the invariant culture, so a player's locale does not change the
        // cost.
        return item.Length > 0
            && int.TryParse(split[1].Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && count >= 1;
    }

    /// <summary>
    /// Whether the Hall may be raised from this level: the system on, the level already
    /// seen (if any) still the current one, below the highest level, the trophies shown,
    /// every part of the cost readable and known to the game, and the whole cost in the chest.
    /// </summary>
    public static RaiseLock CanRaise(bool enabled, int level, bool trophiesShown,
        IReadOnlyList<KeyValuePair<string, int>> cost, Func<string, int> inChest, Func<string, bool> known,
        int unreadable = 0, int seenLevel = -1)
    {
        if (!enabled) return RaiseLock.Off;
        // Refuses when the level has moved since it was seen, so two raises from one view do not
        // both go through.
        if (seenLevel > 0 && seenLevel != Clamp(level)) return RaiseLock.Already;
        if (Clamp(level) >= MaxLevel) return RaiseLock.MaxLevel;
        if (!trophiesShown) return RaiseLock.NoTrophy;
        // Unreadable parts lock the raise even if the rest reads fine.
        if (unreadable > 0 || cost.Any(c => !known(c.Key))) return RaiseLock.UnknownItem;
        if (!cost.All(c => inChest(c.Key) >= c.Value)) return RaiseLock.Materials;
        return RaiseLock.None;
    }
}

public static class TownHallHits
{
    /// <summary>
    /// Only a player's hits on the Hall count.
    /// </summary>
    public static bool Counts(bool attackerIsPlayer) => attackerIsPlayer;
}
