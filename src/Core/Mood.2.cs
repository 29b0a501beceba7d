using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// One reason a character is as happy as she is: a change of <see cref="Change"/> points,
/// with the sentence it names stored as the token it is written under.
///
/// <see cref="Name"/> is a part a reason stands for -- such as who died -- so the reason
/// carries it with it. Empty for the reasons that stand on their own.
/// </summary>
public readonly struct MoodReason
{
    public MoodReason(string token, int change, string name = "")
    {
        Token = token ?? "";
        Change = change;
        Name = name ?? "";
    }

    /// The localisation key of the sentence this reason stands for.
    public string Token { get; }

    /// The points it takes or gives her.
    public int Change { get; }

    /// The part of it she names, when it has one.
    public string Name { get; }
}

/// <summary>
/// A character's mood, computed: the answer, and the reasons behind it in the order they
/// were worked out.
/// </summary>
public sealed class MoodResult
{
    public MoodResult(int value, IReadOnlyList<MoodReason> reasons)
    {
        Value = value;
        Reasons = reasons;
    }

    /// <summary>0..100, where 50 is how nothing going badly counts as.</summary>
    public int Value { get; }

    /// <summary>The level the number falls in.</summary>
    public MoodLevel Level => MoodLevels.Of(Value);

    /// <summary>What counted for her, in order.</summary>
    public IReadOnlyList<MoodReason> Reasons { get; }
}

/// <summary>
/// How content each character is. Each reason adds or takes points from a middle value;
/// the sum, kept within 0..100, is her mood.
/// </summary>
public static class Mood
{
    /// The number a character with nothing going for her or against her has.
    public const int Start = 50;

    /// "Not yet worked out".
    public const int Unknown = -1;

    /// All the sentences a mood can be made out of, for the game to localise at start.
    public static readonly IReadOnlyList<string> ReasonTokens = new[]
    {
        "$vc_mood_home",
        "$vc_mood_nohome",
        "$vc_mood_cosy",
        "$vc_mood_ate",
        "$vc_mood_hungry",
        "$vc_mood_varied",
        "$vc_mood_samefood",
        "$vc_mood_evening",
        "$vc_mood_company",
        "$vc_mood_calling",
        "$vc_mood_jobless",
        "$vc_mood_death",
        "$vc_mood_hit",
        "$vc_mood_repelled",
        "$vc_mood_guarded",
        "$vc_mood_cheerful",
        "$vc_mood_grumpy",
    };

    /// The sentences that take happiness away. Everything else gives it.
    private static readonly HashSet<string> s_takesAway = new(new[]
    {
        "$vc_mood_nohome", "$vc_mood_hungry", "$vc_mood_samefood", "$vc_mood_jobless",
        "$vc_mood_death", "$vc_mood_hit", "$vc_mood_grumpy",
    });

    /// Whether a sentence is a loss.
    public static bool TakesAway(string token) => token != null && s_takesAway.Contains(token);

    /// <summary>
    /// What a character is as happy as, and the reasons behind it: each of the things that
    /// applies to her, in a fixed order, on top of <see cref="Start"/>, kept within 0..100.
    /// </summary>
    public static MoodResult Compute(MoodInputs i)
    {
        var reasons = new List<MoodReason>();
        void When(bool when, string token, int change, string name = "")
        {
            if (when)
            {
                reasons.Add(new MoodReason(token, change, name));
            }
        }

        // Reasons are appended in this fixed order, which is the order the reasons line shows and
        // the save keeps.
        When(i.HasHome, "$vc_mood_home", 5);
        // Homelessness only counts when she has no home, so the two home reasons never both apply.
        When(i.Homeless && !i.HasHome, "$vc_mood_nohome", -15);
        // Comfort 7 or more gives 10; from 4 up to 7 gives 5; below 4 gives nothing. LastComfort
        // reads these same two changes back as 7 and 4.
        if (i.HasHome && i.BedComfort >= 7)
        {
            When(true, "$vc_mood_cosy", 10);
        }
        else
        {
            When(i.HasHome && !(i.BedComfort < 4), "$vc_mood_cosy", 5);
        }

        // Eating and hunger exclude each other here: a hungry character who ate today gets only
        // the -20.
        When(i.AteToday && !i.Hungry, "$vc_mood_ate", 5);
        When(i.Hungry, "$vc_mood_hungry", -20);
        // Four or more kinds give 10, exactly three give 5; the token is the same, only the points
        // differ.
        if (i.DistinctFoods >= 4)
        {
            When(true, "$vc_mood_varied", 10);
        }
        else
        {
            When(i.DistinctFoods >= 3, "$vc_mood_varied", 5);
        }

        When(i.SameFoodRunning, "$vc_mood_samefood", -5);
        When(i.EveningByFire, "$vc_mood_evening", 5);
        // Company only counts on top of an evening by the fire.
        When(i.EveningByFire && i.EveningCompany, "$vc_mood_company", 5);
        When(i.InCalling, "$vc_mood_calling", 5);
        When(i.JoblessDays >= 2, "$vc_mood_jobless", -5);
        // The dead name rides along as the reason's name, to fill the {0} of its sentence.
        When(!string.IsNullOrEmpty(i.Death), "$vc_mood_death", -10, i.Death);
        When(i.HitYesterday, "$vc_mood_hit", -5);
        When(i.RaidRepelled, "$vc_mood_repelled", 5);
        When(i.Guarded, "$vc_mood_guarded", 3);

        When(i.Trait == Trait.Cheerful, "$vc_mood_cheerful", 10);
        When(i.Trait == Trait.Grumpy, "$vc_mood_grumpy", -10);

        // Sum on Start, clamped: 50 with -20, -15 and -10 is 5; with enough gains past 100 it
        // stays 100.
        int value = Math.Max(0, Math.Min(100, Start + reasons.Sum(r => r.Change)));
        return new MoodResult(value, reasons);
    }
}

/// <summary>
/// A character's mood as the game shows and carries it: a level, the reasons that make
/// it, and the small things that follow. The reasons ride in the save as a comma-joined list.
/// </summary>
public static class MoodLevels
{
    /// The level a mood value falls in; an unknown one reads as content.
    public static MoodLevel Of(int value)
    {
        // Unknown is checked first, because -1 would otherwise read as miserable.
        if (value == Mood.Unknown)
        {
            return MoodLevel.Content;
        }

        if (value >= 75)
        {
            return MoodLevel.Joyful;
        }

        if (value >= 40)
        {
            return MoodLevel.Content;
        }

        // Bands: 75 and up joyful, 40 to 74 content, 20 to 39 unhappy, below 20 miserable.
        return value >= 20 ? MoodLevel.Unhappy : MoodLevel.Miserable;
    }

    /// How fast a mood lets her work: quicker when happy, slower when it is bad.
    public static float WorkFactor(MoodLevel level) => level switch
    {
        MoodLevel.Joyful => 1.15f,
        MoodLevel.Unhappy => 0.85f,
        MoodLevel.Miserable => 0.7f,
        _ => 1f,
    };

    /// <summary>
    /// What the bed did for her, as the mood last reckoned it, read back from what it
    /// kept: 7 for a comfortable bed, 4 for a plain one, or -1 when no sentence about
    /// comfort was among them.
    /// </summary>
    public static int LastComfort(string whyMood)
    {
        foreach (var reason in Decode(whyMood))
        {
            if (reason.Token == "$vc_mood_cosy")
            {
                // Matches the two changes Compute gives cosy: 10 means the bed had comfort 7 or
                // more, 5 the plain band.
                return reason.Change >= 10 ? 7 : 4;
            }
        }

        return -1;
    }

    /// Whether a mood is low enough for her to say so on her own.
    public static bool ShowsWords(MoodLevel level) => level <= MoodLevel.Unhappy;

    /// <summary>
    /// The token of the line she says about a reason: "$vc_mood_words_" plus the reason's
    /// token without its "$vc_mood_" prefix.
    /// </summary>
    public static string WordsToken(MoodReason reason) =>
        "$vc_mood_words_" + (reason.Token.StartsWith("$vc_mood_", StringComparison.Ordinal)
            ? reason.Token.Substring("$vc_mood_".Length)
            : reason.Token);

    /// <summary>
    /// Every reason she has for her mood: each with its signed points, in the order they
    /// were worked out, words passed in so the rule carries no localisation of its own.
    /// </summary>
    public static string ReasonsLine(IEnumerable<MoodReason> reasons, Func<string, string> words)
    {
        return string.Join(", ", (reasons ?? Enumerable.Empty<MoodReason>())
            .Select(r => (r.Change >= 0 ? "+" : "-") +
                Math.Abs(r.Change).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                Named(words(r.Token) ?? "", r.Name)));
    }

    /// A sentence with its {0} filled in; one without a part to name comes back as it is.
    private static string Named(string text, string name)
    {
        // Text without a {0} is returned as it is, so a name never gets appended to a sentence
        // that has no place for it.
        if (text.IndexOf("{0}", StringComparison.Ordinal) < 0)
        {
            return text;
        }

        try
        {
            // A stray brace in a localised string throws FormatException; the unformatted text is
            // shown instead of failing the whole line.
            return string.Format(text, name);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>The sentence a level reads as; the game localises it.</summary>
    public static string Token(MoodLevel level) =>
        "$vc_mood_level_" + level.ToString().ToLowerInvariant();

    /// <summary>
    /// The reason that cost her the most; null when nothing went against her.
    /// </summary>
    public static MoodReason? Worst(IEnumerable<MoodReason> reasons)
    {
        MoodReason? worst = null;
        foreach (var reason in reasons ?? Enumerable.Empty<MoodReason>())
        {
            // Only losses count; a tie keeps the earlier reason, because the later one must be
            // strictly lower to replace it.
            if (reason.Change >= 0 || (worst != null && reason.Change >= worst.Value.Change))
            {
                continue;
            }

            worst = reason;
        }

        return worst;
    }

    /// <summary>
    /// The reasons, as the save's comma-joined list encodes them: each token with her
    /// change beside it, and the part it named after those when it had one.
    /// </summary>
    public static string Encode(IEnumerable<MoodReason> reasons) =>
        string.Join(",", (reasons ?? Enumerable.Empty<MoodReason>()).Select(r =>
            r.Token + ":" + RecordCodec.FormatInt(r.Change) + (r.Name.Length > 0 ? ":" + Clean(r.Name) : "")));

    /// <summary>The reasons back out of what the save wrote; an entry that does not parse is left out.</summary>
    public static IReadOnlyList<MoodReason> Decode(string text)
    {
        var reasons = new List<MoodReason>();
        if (string.IsNullOrEmpty(text))
        {
            return reasons;
        }

        foreach (string item in text.Split(','))
        {
            // An entry is token:change or token:change:name; more parts than that are ignored past
            // the third.
            string[] parts = item.Split(':');
            if (parts.Length >= 2 && parts[0].Length > 0 &&
                int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int change))
            {
                // An entry with an empty token or a change that does not parse is dropped
                // silently, as the summary says.
                reasons.Add(new MoodReason(parts[0], change, parts.Length > 2 ? parts[2] : ""));
            }
        }

        return reasons;
    }

    private static string Clean(string name) => name.Replace(':', ' ').Replace(',', ' ');
}

/// <summary>
/// The colony's mood: the average of the characters' known moods.
/// </summary>
public static class ColonyMood
{
    /// The rounded average of the known moods; <see cref="Mood.Start"/> when none is known.
    public static int Of(IEnumerable<int> moods)
    {
        // Negative values, such as Mood.Unknown, are unknown moods and stay out of the average.
        var known = (moods ?? Enumerable.Empty<int>()).Where(m => m >= 0).ToList();
        // Rounds halves away from zero: 50 and 51 average to 50.5, which rounds to 51.
        return known.Count == 0
            ? Mood.Start
            : (int)Math.Round(known.Average(), MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// Game days, read whether a thing counts for a mood or has slipped into the past.
/// </summary>
public static class MoodDays
{
    /// <summary>
    /// Whether something on <paramref name="day"/> counts now: today or within the last
    /// <paramref name="days"/> days. An unknown or future day does not count.
    /// </summary>
    public static bool Within(int day, int today, int days) =>
        day >= 0 && day <= today && today - day < days;

    /// <summary>How many days ago it was; 0 for an unknown or future day.</summary>
    public static int Since(int day, int today) => day < 0 || day > today ? 0 : today - day;
}

/// <summary>
/// When a character takes her first look at how she feels. The delay comes from her id,
/// so it is the same every time and the looks stay spread out.
/// </summary>
public static class MoodClock
{
    /// Seconds after her spawn before her first look at the earliest.
    public const float Settle = 6f;

    /// <summary>How long she waits from her spawn to her first mood moment: <see cref="Settle"/>
    /// plus up to a minute more, taken from her id.</summary>
    public static float FirstDelay(string id)
    {
        uint h = 2166136261u; // FNV-1a over the id, so it is the same on every machine
        string s = id ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            // unchecked lets the multiply wrap in 32 bits, so a checked build context cannot throw
            // here.
            h = unchecked((h ^ s[i]) * 16777619u);
        }

        // h % 600 is 0..599, and dividing by 10 gives 0 to 59.9 seconds on top of Settle.
        return MoodClock.Settle + (h % 600) / 10f;
    }
}

/// <summary>
/// Finding the end of a raid the colony beat off without losses.
///
/// A raid already on at the first observation began before it was watched, so it never
/// counts.
/// </summary>
public sealed class RaidWatch
{
    // Tick memory rather than saved state.
    private bool _seen;
    private bool _on;
    private bool _late;
    private int _startDay;
    private int _deathsAtStart;

    /// <summary>Forget the raid in hand.</summary>
    public void Restart() => _seen = _on = _late = false;

    /// <summary>
    /// Whether a raid just ended that began while watched and cost no lives since its
    /// start day. <paramref name="raidNow"/> is whether a raid is on now.
    /// </summary>
    public bool Update(bool raidNow, int today, SagaLog saga)
    {
        bool firstLook = !_seen;
        _seen = true;
        if (raidNow && !_on)
        {
            _on = true;
            // A raid already on at the very first update is marked late, and a late raid never
            // counts as repelled when it ends.
            _late = firstLook;
            _startDay = today;
            // Deaths counted from the start day on, so deaths already logged that day are
            // baselined and do not spoil the result.
            _deathsAtStart = MoodSaga.DeathsSince(saga, today);
            return false;
        }

        if (raidNow || !_on)
        {
            return false;
        }

        _on = false;
        // Repelled only when no death was added since the start, counted again from the same start
        // day.
        return !_late && MoodSaga.DeathsSince(saga, _startDay) == _deathsAtStart;
    }
}

/// <summary>
/// Deaths and raids for the mood, read off what the saga kept.
///
/// A death followed up by a "fallenback" entry for the same name does not count.
/// </summary>
public static class MoodSaga
{
    /// How many days a death keeps on a character's mind.
    public const int DeathDays = 3;

    /// How many days a repelled raid keeps.
    public const int RepelledDays = 2;

    /// <summary>Who died within the last <see cref="DeathDays"/> days and has not fallen back; null when no one.</summary>
    public static string RecentDeath(SagaLog saga, int today)
    {
        if (saga == null)
        {
            return null;
        }

        var gone = new HashSet<string>();
        // Only the first 60 entries of the saga are read; an older death or raid beyond them is
        // not seen.
        foreach (var entry in saga.Page(0, 60))
        {
            // Assumes the page lists newer entries first, so a later fallenback entry is met
            // before the death it cancels.
            if (entry.Kind == "fallenback" && entry.Args.Count > 0)
            {
                gone.Add(entry.Args[0]);
            }
            else if (entry.Kind == "died" && entry.Args.Count > 0 && entry.Args[0].Length > 0 &&
                     !gone.Contains(entry.Args[0]) && MoodDays.Within(entry.Day, today, MoodSaga.DeathDays))
            {
                // The first recent uncancelled death found is returned; others within the window
                // are not reported.
                return entry.Args[0];
            }
        }

        return null;
    }

    /// <summary>How many deaths the saga holds on days from <paramref name="day"/> on.</summary>
    public static int DeathsSince(SagaLog saga, int day)
    {
        if (saga == null)
        {
            return 0;
        }

        int lost = 0;
        foreach (var entry in saga.Page(0, 60))
        {
            if (entry.Kind == "died" && entry.Day >= day)
            {
                lost++;
            }
        }

        return lost;
    }

    /// <summary>Whether a raid was repelled within the last <see cref="RepelledDays"/> days.</summary>
    public static bool Repelled(SagaLog saga, int today)
    {
        if (saga == null)
        {
            return false;
        }

        foreach (var entry in saga.Page(0, 60))
        {
            if (entry.Kind == "repelled" && MoodDays.Within(entry.Day, today, MoodSaga.RepelledDays))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// What a character remembers of her last meals.
/// </summary>
public static class MealMemory
{
    /// How many of the last meals a character remembers, to keep off a run of one food.
    public const int Remembered = 5;

    /// <summary>
    /// Adds an item to a character's memory of what she ate, keeping only the most recent.
    /// No list, and no item, changes nothing.
    /// </summary>
    public static void Add(List<string> meals, string item)
    {
        if (meals == null || string.IsNullOrEmpty(item))
        {
            return;
        }

        meals.Add(item);
        // Drops the oldest from the front, keeping the last Remembered meals in eating order,
        // which Choose relies on.
        while (meals.Count > Remembered)
        {
            meals.RemoveAt(0);
        }
    }

    /// <summary>What she last ate; null when her meals are unknown or she has not eaten.</summary>
    public static string Last(IReadOnlyList<string> meals) =>
        meals != null && meals.Count > 0 ? meals[meals.Count - 1] : null;

    /// <summary>How many different kinds are in what she remembers; an absent list, none.</summary>
    public static int Distinct(IEnumerable<string> meals) =>
        meals?.Distinct(StringComparer.Ordinal).Count() ?? 0;

    /// <summary>
    /// Whether every meal she remembers was the same item, over a full memory of them. Less
    /// than that is no run of anything.
    /// </summary>
    public static bool SameRunning(IReadOnlyList<string> meals) =>
        meals != null && meals.Count >= Remembered && Distinct(meals) == 1;
}

/// <summary>
/// How she walks, beyond finding the way there -- arrival, and when she hurries.
/// </summary>
public static class MoveRules
{
    /// The shortest stop distance she is ever given; anything nearer is not reliably
    /// reachable.
    public const float MinStopDistance = 0.8f;

    /// How much farther she may be and still count as arrived, once she had arrived.
    public const float ArriveSlack = 0.5f;

    /// Beyond this distance a hurrying character starts to run.
    public const float RunAbove = 12f;

    /// Below this distance a running character goes back to walking.
    public const float WalkBelow = 8f;

    /// How far a goal must move to count as a new one.
    public const float NewGoalDistance = 1f;

    /// How far short of the stop distance the end of a path may still leave her.
    public const float PathEndSlack = 2f;

    /// How near a stuck character must be to deliver from where she stands.
    public const float StuckDeliveryRange = 8f;

    /// <summary>The stop distance to use: the one asked for, but never below <see cref="MinStopDistance"/>.</summary>
    public static float StopDistance(float requested) => Math.Max(requested, MinStopDistance);

    /// <summary>Whether she is there: within the stop distance, or within the slack once she had arrived.</summary>
    public static bool Arrived(bool wasArrived, float distance, float stopDistance) =>
        distance <= stopDistance || wasArrived && distance <= stopDistance + ArriveSlack;

    /// <summary>Whether she can reach the target: arrived, and no wall in between unless she had arrived already.</summary>
    public static bool InReach(bool wasArrived, float distance, float stopDistance, bool wallBetween) =>
        Arrived(wasArrived, distance, stopDistance) && (wasArrived || !wallBetween);

    /// <summary>Whether she runs: only in a hurry, beyond <see cref="RunAbove"/>, or still running down to <see cref="WalkBelow"/>.</summary>
    public static bool ShouldRun(bool runningNow, float distance, bool hurry) =>
        hurry && (distance > RunAbove || runningNow && distance >= WalkBelow);

    /// <summary>Whether a stuck character close enough delivers from where she is.</summary>
    public static bool DeliverFromHere(bool stuck, float distance) =>
        stuck && distance <= StuckDeliveryRange;

    /// <summary>Whether the end of her path is close enough to the target to count.</summary>
    public static bool ReachedPathEnd(bool pathEnded, float distance, float stopDistance) =>
        pathEnded && distance <= stopDistance + PathEndSlack;
}
