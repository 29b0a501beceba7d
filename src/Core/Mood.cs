/*
 * Turns a citizen's day into a mood from 0 to 100 and carries that mood through the colony's other
 * rules. MoodInputs.Of reads a record into flags. Mood.Compute adds a signed change for each flag
 * onto a start of 50 and clamps the total. MoodLevels maps the number to a level, a work factor,
 * card text and a stored form that Encode and Decode round-trip. MoodSaga and RaidWatch read the
 * saga for deaths and repelled raids, and MoodDays does the day arithmetic they share. The
 * remaining static classes hold separate rules for meal memory, movement, hiding model parts, name
 * tag height and who hears a tale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What a citizen's day held, weighed by <see cref="Mood.Compute"/> into a
    /// mood of 0..100.
    /// </summary>
    public struct MoodInputs
    {
        /// <summary>A value that was not worked out when the read was made.</summary>
        public const int Unknown = -1;

        public bool HasHome;
        public bool Homeless;
        /// <summary>
        /// Unknown (-1) when there is no home; Compute only rewards a comfort of 4 or more, so -1
        /// adds nothing.
        /// </summary>
        public int BedComfort;
        public bool AteToday;
        public bool Hungry;
        public int DistinctFoods;
        public bool SameFoodRunning;
        public bool LastMealHot;
        /// <summary>
        /// Null when no feast counts; Compute only rewards 0 or 1 days ago and ignores null or
        /// negative values.
        /// </summary>
        public int? FeastDaysAgo;
        public int DistinctPastimes;
        public bool FavouriteToday;
        public bool EveningByFire;
        public bool EveningCompany;
        public bool InCalling;
        public int JoblessDays;
        /// <summary>
        /// The fallen's name, or null or empty when no recent death weighs on the citizen.
        /// </summary>
        public string Death;
        public bool HitYesterday;
        public bool RaidRepelled;
        public bool Guarded;
        public Trait? Trait;

        /// <summary>The day's reading of a citizen's record, with the bed comfort,
        /// the saga and the guard worked out by the caller.</summary>
        public static MoodInputs Of(CitizenRecord r, int today, bool eat,
            int bedComfort, SagaLog saga, bool guarded, Trait trait,
            Func<string, bool> isHot)
        {
            // When eat is off, every meal flag except AteToday is false or zero, so meals neither
            // reward nor punish; AteToday is left to Meals.Fed. Jobless days count only while
            // unemployed. EveningByFire covers today and yesterday, and a citizen whose job is
            // "guard" is never marked as hit.
            return new MoodInputs
            {
                HasHome = r.HasHome,
                Homeless = !r.HasHome,
                BedComfort = r.HasHome ? bedComfort : Unknown,
                AteToday = Meals.Fed(r.LastMealDay, r.Hungry, today, eat),
                Hungry = eat && r.Hungry,
                DistinctFoods = eat ? MealMemory.Distinct(r.LastMeals) : 0,
                SameFoodRunning = eat && MealMemory.SameRunning(r.LastMeals),
                LastMealHot = eat && isHot != null && isHot(MealMemory.Last(r.LastMeals)),
                FeastDaysAgo = FeastRules.DaysAgo(r.LastFeast, today),
                DistinctPastimes = PastimeMemory.Distinct(r.LastPastimes, today),
                FavouriteToday = PastimeMemory.DidFavourite(r.LastPastimes, trait, today),
                EveningByFire = MoodDays.Within(r.EveningDay, today, 2),
                EveningCompany = r.EveningCompany,
                InCalling = r.IsEmployed && Callings.Matches(r.Calling, r.Job),
                JoblessDays = r.IsEmployed ? 0
                    : MoodDays.Since(r.JoblessSince, today),
                Death = MoodSaga.RecentDeath(saga, today),
                HitYesterday = r.Job != "guard" && MoodDays.Within(r.HitDay, today, 2),
                RaidRepelled = MoodSaga.Repelled(saga, today),
                Guarded = guarded,
                Trait = trait,
            };
        }
    }

    /// <summary>One weighting that fed a mood, as the card will say it.</summary>
    public struct MoodReason
    {
        public MoodReason(string token, int change, string name = "")
        {
            // Null token or name become empty strings, so reasons built here never carry null into
            // Encode, WordsToken or the token comparisons.
            Token = token ?? "";
            Change = change;
            Name = name ?? "";
        }

        /// <summary>The card text it reports, e.g. "$vc_mood_cosy".</summary>
        public string Token { get; }
        public int Change { get; }

        /// <summary>The name it dwelt on — the fallen for a death — empty for a
        /// reason whose text stands on its own.</summary>
        public string Name { get; }
    }

    /// <summary>A mood and the reasons that made it, in the order they were weighed.</summary>
    public sealed class MoodResult
    {
        public MoodResult(int value, IReadOnlyList<MoodReason> reasons)
        {
            Value = value;
            Reasons = reasons;
        }

        /// <summary>0..100.</summary>
        public int Value { get; }
        /// <summary>
        /// Worked out from Value on every read, so it always follows the current level bands.
        /// </summary>
        public MoodLevel Level => MoodLevels.Of(Value);
        public IReadOnlyList<MoodReason> Reasons { get; }
    }

    public static class Mood
    {
        public const int Start = 50;

        /// <summary>No reading is on record — told apart from the 0 Miserable level.</summary>
        public const int Unknown = -1;

        /// <summary>The reasons that lower a mood.</summary>
        private static readonly HashSet<string> s_takesAway = new HashSet<string> {
            "$vc_mood_nohome", "$vc_mood_hungry", "$vc_mood_samefood",
            "$vc_mood_jobless", "$vc_mood_death", "$vc_mood_hit", "$vc_mood_grumpy",
        };

        /// <summary>True when the reason lowers a mood.</summary>
        public static bool TakesAway(string token)
        {
            return token != null && s_takesAway.Contains(token);
        }

        /// <summary>Every token <see cref="Compute"/> may ever give a citizen.</summary>
        public static readonly IReadOnlyList<string> ReasonTokens = new[] {
            "$vc_mood_home", "$vc_mood_nohome", "$vc_mood_cosy", "$vc_mood_ate", "$vc_mood_hungry",
            "$vc_mood_varied", "$vc_mood_samefood", "$vc_mood_hotmeal", "$vc_mood_feast",
            "$vc_mood_varied_free", "$vc_mood_favourite", "$vc_mood_evening", "$vc_mood_company",
            "$vc_mood_calling", "$vc_mood_jobless", "$vc_mood_death", "$vc_mood_hit",
            "$vc_mood_repelled", "$vc_mood_guarded", "$vc_mood_cheerful", "$vc_mood_grumpy",
        };

        public static MoodResult Compute(MoodInputs i)
        {
            // The list keeps the order of the reason calls below, and ReasonsLine and Encode
            // preserve it. Worst also uses this order to break ties between equal penalties.
            List<MoodReason> reasons = new List<MoodReason>();
            // Adds a reason only when its condition holds, so each line below is one condition
            // with one signed change.
            void reason(bool when, string token, int change,
                string name = "")
            {
                if (when) reasons.Add(new MoodReason(token, change, name));
            }

            reason(i.HasHome, "$vc_mood_home", 5);
            reason(i.Homeless && !i.HasHome, "$vc_mood_nohome", -15);
            // A comfort of 7 or more gives +10, 4 to 6 gives +5, and anything lower, or Unknown,
            // gives nothing. LastComfort maps these back to 7 and 4.
            if (i.HasHome && i.BedComfort >= 7)
                reason(true, "$vc_mood_cosy", 10);
            else reason(i.HasHome && i.BedComfort >= 4, "$vc_mood_cosy", 5);

            // Hunger overrides eating: a hungry citizen gets -20, with no +5 for having eaten and
            // no hot-meal bonus.
            reason(i.AteToday && !i.Hungry, "$vc_mood_ate", 5);
            reason(i.Hungry, "$vc_mood_hungry", -20);
            if (i.DistinctFoods >= 4) reason(true, "$vc_mood_varied", 10);
            else reason(i.DistinctFoods >= 3, "$vc_mood_varied", 5);
            reason(i.SameFoodRunning, "$vc_mood_samefood", -5);
            reason(i.LastMealHot && i.AteToday && !i.Hungry, "$vc_mood_hotmeal", 5);

            // A feast counts on its own day and the day after.
            reason(i.FeastDaysAgo.HasValue && i.FeastDaysAgo.Value >= 0
                && i.FeastDaysAgo.Value < 2, "$vc_mood_feast", 10);
            if (i.DistinctPastimes >= 4) reason(true, "$vc_mood_varied_free", 10);
            else reason(i.DistinctPastimes >= 3, "$vc_mood_varied_free", 5);
            reason(i.FavouriteToday, "$vc_mood_favourite", 3);

            reason(i.EveningByFire, "$vc_mood_evening", 5);
            // Company only counts on an evening spent by the fire.
            reason(i.EveningByFire && i.EveningCompany, "$vc_mood_company", 5);

            reason(i.InCalling, "$vc_mood_calling", 5);
            reason(i.JoblessDays >= 2, "$vc_mood_jobless", -5);

            reason(!string.IsNullOrEmpty(i.Death), "$vc_mood_death", -10, i.Death);
            reason(i.HitYesterday, "$vc_mood_hit", -5);
            reason(i.RaidRepelled, "$vc_mood_repelled", 5);
            reason(i.Guarded, "$vc_mood_guarded", 3);
            reason(i.Trait == Trait.Cheerful, "$vc_mood_cheerful", 10);
            reason(i.Trait == Trait.Grumpy, "$vc_mood_grumpy", -10);

            // Worked example: a home with comfort 7 (+15), a meal eaten (+5), a calling (+5) and a
            // cheerful trait (+10) sum to 35, and 50 + 35 gives 85, which is Joyful. A homeless,
            // hungry, grumpy citizen sums to -45 and lands on 5. Any total above 100 or below 0 is
            // clamped.
            int sum = reasons.Sum(r => r.Change);
            return new MoodResult(Math.Max(0, Math.Min(100, Start + sum)), reasons);
        }
    }

    public static class MoodLevels
    {
        public static MoodLevel Of(int value)
        {
            // The Unknown marker reads as Content, so a citizen with no reading yet gets the plain
            // work factor of 1.00.
            if (value == Mood.Unknown) return MoodLevel.Content;
            // The bands are: below 20 Miserable, 20 to 39 Unhappy, 40 to 74 Content, and 75 or
            // more Joyful. So 19 is Miserable and 75 is Joyful.
            if (value < 20) return MoodLevel.Miserable;
            if (value < 40) return MoodLevel.Unhappy;
            return value < 75 ? MoodLevel.Content : MoodLevel.Joyful;
        }

        /// <summary>How much work a citizen does at the given level.</summary>
        public static float WorkFactor(MoodLevel level) => level switch
        {
            MoodLevel.Joyful => 1.15f,
            MoodLevel.Unhappy => 0.85f,
            MoodLevel.Miserable => 0.70f,
            _ => 1.00f,
        };

        /// <summary>The bed comfort a stored mood text implies through its cosy
        /// reason; -1 when it names none.</summary>
        public static int LastComfort(string whyMood)
        {
            // Only the first cosy reason is read; its +10 or +5 becomes the lowest comfort that
            // earns it, 7 or 4.
            foreach (MoodReason r in Decode(whyMood))
                if (r.Token == "$vc_mood_cosy")
                    return r.Change >= 10 ? 7 : 4;
            return -1;
        }

        /// <summary>Whether a mood level is low enough to show in a citizen's words.</summary>
        public static bool ShowsWords(MoodLevel level)
        {
            return level <= MoodLevel.Unhappy;
        }

        /// <summary>Whether this body's turn to speak its mood falls now — one
        /// six-second slot in ten, offset by a seed from its id.</summary>
        public static bool WordsDue(double worldSeconds, string id)
        {
            // The world clock is cut into six-second slots, and the id's seed, masked to a
            // non-negative number, picks which slot in every ten belongs to this body. Example:
            // with a seed of 5, the words are due when the slot reaches 15, which is from 90 to
            // just under 96 seconds, because 15 + 5 leaves 0 when divided by 10.
            return ((int)(worldSeconds / 6d)
                    + (SmallTalk.Seed(id, 0) & int.MaxValue)) % 10 == 0;
        }

        /// <summary>The token of the words a reason is spoken with —
        /// "$vc_mood_cosy" becomes "$vc_mood_words_cosy".</summary>
        public static string WordsToken(MoodReason reason)
        {
            // A token without the usual prefix is appended whole, so "x" becomes
            // "$vc_mood_words_x".
            return "$vc_mood_words_"
                   + (reason.Token.StartsWith("$vc_mood_", StringComparison.Ordinal)
                       ? reason.Token.Substring("$vc_mood_".Length) : reason.Token);
        }

        /// <summary>The reasons as one comma-separated line.</summary>
        public static string ReasonsLine(IEnumerable<MoodReason> reasons, Func<string, string> words)
        {
            // A null sequence yields an empty line.
            return string.Join(", ", (reasons ?? Enumerable.Empty<MoodReason>()).Select(
                r => ReasonText(r, words)));
        }

        /// <summary>A reason as its signed change and its text, e.g. "+5 ...".</summary>
        public static string ReasonText(MoodReason r, Func<string, string> words)
        {
            // A change of zero shows as "+0". The absolute value is printed with invariant digits,
            // so the sign appears only once.
            return (r.Change >= 0 ? "+" : "-")
                   + Math.Abs(r.Change).ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + " " + Named(words(r.Token) ?? "", r.Name);
        }

        /// <summary>Puts the name into a text that has a place for it.</summary>
        private static string Named(string text, string name)
        {
            // A text without a {0} slot is returned unformatted, so stray braces in it cannot
            // throw.
            if (text.IndexOf("{0}", StringComparison.Ordinal) < 0) return text;
            try
            {
                return string.Format(text, name);
            }
            catch (FormatException)
            {
                // A text with {0} but also a malformed brace or another slot falls back to the
                // unfilled text, so one bad text does not fail the whole line.
                return text;
            }
        }

        public static string Token(MoodLevel level)
        {
            // For example, Unhappy gives "$vc_mood_level_unhappy".
            return "$vc_mood_level_" + level.ToString().ToLowerInvariant();
        }

        /// <summary>The token for a mood value, or the settling text when none is on record.</summary>
        public static string CellToken(int value)
        {
            return value == Mood.Unknown ? "$vc_mood_settling" : Token(Of(value));
        }

        /// <summary>The reason that lowered the mood most; null when nothing did.</summary>
        public static MoodReason? Worst(IEnumerable<MoodReason> reasons)
        {
            // Only negative changes are candidates, and the comparison is strict, so among equal
            // penalties the first one weighed is kept. A list of gains only returns null.
            MoodReason? worst = null;
            foreach (MoodReason r in reasons ?? Enumerable.Empty<MoodReason>())
                if (r.Change < 0 && (worst == null || r.Change < worst.Value.Change))
                    worst = r;
            return worst;
        }

        /// <summary>The reasons as stored text, each with the name it dwelt on.</summary>
        public static string Encode(IEnumerable<MoodReason> reasons)
        {
            // Each reason is stored as token:change, plus :name when it has one, and the reasons
            // are joined with commas; Decode reads this form back.
            return string.Join(",", (reasons ?? Enumerable.Empty<MoodReason>()).Select(
                r => r.Token + ":" + RecordCodec.FormatInt(r.Change)
                     + (r.Name.Length > 0 ? ":" + Clean(r.Name) : "")));
        }

        public static IReadOnlyList<MoodReason> Decode(string text)
        {
            List<MoodReason> reasons = new List<MoodReason>();
            if (string.IsNullOrEmpty(text)) return reasons;
            // Malformed pieces, such as an empty token or a change that is not an integer, are
            // skipped silently, so damaged text still yields the reasons it can. A fourth
            // colon-separated part is ignored.
            foreach (string one in text.Split(','))
            {
                string[] parts = one.Split(':');
                if (parts.Length >= 2 && parts[0].Length > 0
                    && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int change))
                    reasons.Add(new MoodReason(parts[0], change,
                        parts.Length > 2 ? parts[2] : ""));
            }
            return reasons;
        }

        /// <summary>A name must not break the two separators of the stored text.</summary>
        private static string Clean(string name)
        {
            // Separators become spaces rather than being escaped, so a name like "Ulf:Ragna"
            // decodes as "Ulf Ragna".
            return name.Replace(':', ' ').Replace(',', ' ');
        }
    }

    public static class ColonyMood
    {
        /// <summary>Average over citizens with a real value (not -1); 50 when none.</summary>
        public static int Of(IEnumerable<int> moods)
        {
            // Negative values, including the Unknown marker, are left out. Example: 50, 51 and -1
            // average to 50.5, which rounds away from zero to 51.
            List<int> real = (moods ?? Enumerable.Empty<int>()).Where(m => m >= 0).ToList();
            return real.Count == 0
                ? Mood.Start
                : (int)Math.Round(real.Average(), MidpointRounding.AwayFromZero);
        }
    }

    public static class MoodDays
    {
        /// <summary>True when a recorded day falls inside the last <paramref name="days"/>
        /// — today included. A day never recorded (-1) is never within.</summary>
        public static bool Within(int day, int today, int days)
        {
            // Example with days 2: on day 10, days 10 and 9 count but day 8 does not; a day after
            // today never counts.
            return day >= 0 && day <= today && today - day < days;
        }

        /// <summary>Whole days since a recorded day; 0 when the day was never
        /// recorded or lies in the future.</summary>
        public static int Since(int day, int today)
        {
            // Example: day 7 with today 10 gives 3.
            return day < 0 || day > today ? 0 : today - day;
        }
    }

    /// <summary>
    /// When a body's mood first settles after it comes into the world, spread by
    /// its id so the colony does not settle all at once.
    /// </summary>
    public static class MoodClock
    {
        /// <summary>The wait every body owes before his first settling, at least.</summary>
        public const float Settle = 6f;

        /// <summary>The settling wait plus the id hashed into 0 to 59.9 seconds.</summary>
        public static float FirstDelay(string id)
        {
            // This is the 32-bit FNV-1a hash over the id's UTF-16 characters; a null id hashes the
            // same as an empty one.
            uint hash = 2166136261u;
            string text = id ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                hash = (hash ^ text[i]) * 16777619u;
            }
            // hash % 600 lies in 0 to 599, so dividing by ten spreads delays from 0 to 59.9
            // seconds in tenths, which gives 6 to 65.9 seconds in all.
            return Settle + hash % 600u / 10f;
        }
    }

    /// <summary>
    /// Watches a raid from start to end and tells whether it was repelled — seen
    /// arriving and ending without a colony death in between.
    /// </summary>
    public sealed class RaidWatch
    {
        private bool _seen;              // the raid state has been looked at at least once
        private bool _on;                // a raid is being watched
        private bool _late;              // first seen with the raid already on
        private int _startDay;           // the day the watched raid began
        /// <summary>
        /// Kept so that the end of the raid can tell whether a new death was logged in between. It
        /// is counted from the start day, so deaths earlier that same day are part of the baseline.
        /// </summary>
        private int _deathsAtStart;      // colony deaths logged since that day, at its start

        /// <summary>The longest a saved raid may lie behind before it is no longer
        /// taken up again on the first look.</summary>
        public const double LongestRaidSeconds = 900d;

        /// <summary>Forgets the raid this watch was timing.</summary>
        public void Restart()
        {
            // Clears only the watching state; a hand-over from Resume that is not yet taken up
            // stays pending for the next Update.
            _seen = _on = _late = false;
        }

        /// <summary>Whether a raid is being watched that was seen arriving.</summary>
        public bool Watching => _on && !_late;

        /// <summary>The day the watched raid began.</summary>
        public int StartDay => _startDay;

        /// <summary>Colony deaths logged since the start day when the raid began.</summary>
        public int DeathsAtStart => _deathsAtStart;

        /// <summary>Hands over a saved raid's start, to be taken up on the first
        /// look if the raid is still on and was saved recently enough.</summary>
        public void Resume(int startDay, int deathsAtStart, double secondsAgo)
        {
            // Nothing is decided here; Update takes the hand-over up, or drops it, on its very
            // next call.
            _resume = true;
            _resumeAgo = secondsAgo;
            _resumeDay = startDay;
            _resumeDeaths = deathsAtStart;
        }

        /// <summary>
        /// True exactly when a watched raid ends that was seen arriving (or taken
        /// up from a recent save) and no colony death was logged during it.
        /// </summary>
        public bool Update(bool raidNow, int today, SagaLog saga)
        {
            // The first call, or the first after Restart, is what separates a raid seen arriving
            // from one already under way.
            bool first = !_seen;
            _seen = true;
            bool resumed = _resume;
            // The hand-over is consumed on every call, so it can only take effect on the first
            // look.
            _resume = false;
            // A saved raid is taken up only if the raid is still on and was saved 0 to 900 seconds
            // ago. It then counts as seen arriving, with its saved day and death count.
            if (first && resumed && raidNow && _resumeAgo >= 0d
                && _resumeAgo <= LongestRaidSeconds)
            {
                _on = true;
                _late = false;
                _startDay = _resumeDay;
                _deathsAtStart = _resumeDeaths;
                return false;
            }
            if (raidNow && !_on)
            {
                // A raid already going at the first look was not seen arriving,
                // so it is never claimed as repelled.
                _on = true;
                _late = first;
                _startDay = today;
                _deathsAtStart = MoodSaga.DeathsSince(saga, today);
                return false;
            }
            // Past this line, a watched raid has just ended. The result is true only if the raid
            // was seen arriving and the death count since its start day is unchanged; a raid first
            // seen already under way gives false.
            if (raidNow || !_on) return false;
            _on = false;
            return !_late
                   && MoodSaga.DeathsSince(saga, _startDay) == _deathsAtStart;
        }
        private bool _resume;  // a saved raid was handed over by Resume
        private int _resumeDay;
        private int _resumeDeaths;
        private double _resumeAgo;  // how long ago the saved raid was last seen, in seconds
    }

    public static class MoodSaga
    {
        /// <summary>How many days a colony death counts against the living.</summary>
        public const int DeathDays = 3;

        /// <summary>How many days a repelled raid lifts the mood.</summary>
        public const int RepelledDays = 2;

        /// <summary>The name of the colony's most recent death within the last
        /// days, unless that name has since come back; null when none.</summary>
        public static string RecentDeath(SagaLog saga, int today)
        {
            if (saga == null) return null;
            // A fallen name that has come back is not a grievance any longer.
            HashSet<string> revived = new HashSet<string>();
            // Only the entries Page(0, 60) yields are examined. A "fallenback" entry cancels only
            // a death that comes after it in that order, and the first uncancelled death within
            // three days is returned.
            foreach (SagaEntry entry in saga.Page(0, 60))
            {
                if (entry.Kind == "fallenback" && entry.Args.Count > 0)
                    revived.Add(entry.Args[0]);
                else if (entry.Kind == "died" && entry.Args.Count > 0
                         && entry.Args[0].Length > 0
                         && !revived.Contains(entry.Args[0])
                         && MoodDays.Within(entry.Day, today, DeathDays))
                    return entry.Args[0];
            }
            return null;
        }

        /// <summary>Colony deaths logged on or after the given day.</summary>
        public static int DeathsSince(SagaLog saga, int day)
        {
            if (saga == null) return 0;
            int count = 0;
            // Counts the "died" entries dated on or after the day among those same entries;
            // RaidWatch compares two such counts.
            foreach (SagaEntry entry in saga.Page(0, 60))
                if (entry.Kind == "died" && entry.Day >= day)
                    count++;
            return count;
        }

        /// <summary>True while a repelled raid is logged within the last two days.</summary>
        public static bool Repelled(SagaLog saga, int today)
        {
            if (saga == null) return false;
            // Any "repelled" entry dated today or yesterday is enough.
            foreach (SagaEntry entry in saga.Page(0, 60))
                if (entry.Kind == "repelled" && MoodDays.Within(entry.Day, today, RepelledDays))
                    return true;
            return false;
        }
    }

    /// <summary>The last meals a citizen remembers, oldest first.</summary>
    public static class MealMemory
    {
        public const int Remembered = 5;

        public static void Add(List<string> meals, string item)
        {
            if (meals == null || string.IsNullOrEmpty(item)) return;
            // Null lists and empty items are ignored; otherwise the oldest meals are dropped from
            // the front until five remain.
            meals.Add(item);
            while (meals.Count > Remembered)
                meals.RemoveAt(0);
        }

        public static string Last(IReadOnlyList<string> meals)
        {
            return meals == null || meals.Count <= 0 ? null : meals[meals.Count - 1];
        }

        public static int Distinct(IEnumerable<string> meals)
        {
            // The comparison is ordinal, so names that differ only in case count as different
            // foods.
            return meals == null ? 0 : meals.Distinct(StringComparer.Ordinal).Count();
        }

        /// <summary>True when every remembered meal, a full memory of them, was the same.</summary>
        public static bool SameRunning(IReadOnlyList<string> meals)
        {
            // Needs a full memory of five, so four identical meals do not yet make a run.
            return meals != null && meals.Count >= Remembered && Distinct(meals) == 1;
        }
    }

    /// <summary>
    /// When a walking body counts as arrived, runs, or delivers from where it stands.
    /// </summary>
    public static class MoveRules
    {
        public const float MinStopDistance = 0.8f;
        public const float ArriveSlack = 0.5f;
        public const float PathEndSlack = 2f;

        /// <summary>The stop distance asked for, but never below the minimum.</summary>
        public static float StopDistance(float requested)
        {
            // For example, asking for 0.3 gives 0.8.
            return Math.Max(requested, MinStopDistance);
        }

        /// <summary>The last step is done once the body is close enough or has
        /// tried long enough.</summary>
        public static bool LastStepDone(float off, float seconds)
        {
            return off <= LastStepStop || seconds >= LastStepSeconds;
        }

        /// <summary>Inside the stop distance; a body already arrived stays so
        /// within the slack beyond it.</summary>
        public static bool Arrived(bool wasArrived, float distance, float stopDistance)
        {
            // With a stop distance of 0.8, a body arrives at 0.8 and stays arrived out to 1.3, so
            // small drift near the goal does not flip the state.
            return distance <= stopDistance
                || wasArrived && distance <= stopDistance + ArriveSlack;
        }

        /// <summary>Arrived, and a new arrival does not count through a wall.</summary>
        public static bool InReach(bool wasArrived, float distance, float stopDistance,
            bool wallBetween)
        {
            // A wall only blocks a new arrival; a body that has already arrived keeps its reach
            // even with a wall reported between.
            return Arrived(wasArrived, distance, stopDistance) && (wasArrived || !wallBetween);
        }

        /// <summary>Only a hurried walk runs, and it walks again once the goal is
        /// almost reached.</summary>
        public static bool ShouldRun(bool runningNow, float distance, bool hurry)
        {
            // A hurried body starts running beyond 12 and keeps running down to 8. Between 8 and
            // 12 it keeps whichever gait it had, and below 8 it walks.
            return hurry && (distance > RunAbove || (runningNow && distance >= WalkBelow));
        }

        /// <summary>A stuck body near its goal delivers from where it stands.</summary>
        public static bool DeliverFromHere(bool stuck, float distance)
        {
            // A stuck body within 8 of its goal may deliver where it stands; farther off it may
            // not.
            return stuck && distance <= StuckDeliveryRange;
        }

        /// <summary>Delivering from a stuck spot, but not through a wall.</summary>
        public static bool ReachFromHere(bool stuck, float distance, bool wallBetween)
        {
            return DeliverFromHere(stuck, distance) && !wallBetween;
        }

        /// <summary>Two heights count as the same storey within a metre and a half.</summary>
        public static bool SameStorey(float y, float otherY)
        {
            // Example: heights 10 and 11.5 share a storey, but 10 and 11.6 do not.
            return Math.Abs(y - otherY) <= StoreyApart;
        }
        public const float RunAbove = 12f;
        public const float WalkBelow = 8f;
        public const float NewGoalDistance = 1f;
        public const float LastStepStop = 0.25f;
        public const float LastStepSeconds = 3f;
        public const float StuckDeliveryRange = 8f;
        public const float StoreyApart = 1.5f;

        /// <summary>True when the path has ended and the feet are at its end, within
        /// the slack beyond the stop distance.</summary>
        public static bool ReachedPathEnd(bool pathEnded, float distance, float stopDistance)
        {
            // Example: with a stop distance of 0.8, a finished path counts as reached within 2.8.
            return pathEnded && distance <= stopDistance + PathEndSlack;
        }
    }

    /// <summary>
    /// Which parts of a model to hide so only the kept ones show: everything
    /// beneath the roots that is neither kept nor on the way up to a keeper.
    /// </summary>
    public static class NamesOnly
    {
        /// <summary>What to hide beneath the given roots. <paramref name="children"/>
        /// and <paramref name="parent"/> walk the tree; <paramref name="keepers"/> and
        /// everything below them stay visible, and their ancestors are searched
        /// through rather than hidden. The walk uses a stack, not recursion.</summary>
        public static List<T> ToHide<T>(IEnumerable<T> roots,
            Func<T, IEnumerable<T>> children, Func<T, T> parent,
            IEnumerable<T> keepers) where T : class
        {
            // show holds the keepers, and spine holds the keepers plus every ancestor up their
            // parent chains.
            HashSet<T> show = new HashSet<T>();
            HashSet<T> spine = new HashSet<T>();
            if (keepers != null)
                foreach (T keeper in keepers)
                {
                    if (keeper == null) continue;
                    show.Add(keeper);
                    // The climb stops at a null parent or at the first node already in spine, so
                    // shared ancestors are walked only once.
                    for (T step = keeper; step != null && spine.Add(step); step = parent(step))
                        ;
                }
            List<T> hidden = new List<T>();
            HashSet<T> seen = new HashSet<T>();
            Stack<T> stack = new Stack<T>();
            if (roots != null)
                foreach (T root in roots)
                    if (root != null) stack.Push(root);
            while (stack.Count > 0)
            {
                T one = stack.Pop();
                // A keeper is skipped before the spine test, so its children are never pushed and
                // its whole subtree stays visible. seen keeps a node reached twice from being
                // listed twice.
                if (!seen.Add(one) || show.Contains(one)) continue;
                if (spine.Contains(one))
                {
                    foreach (T child in children(one))
                        if (child != null) stack.Push(child);
                    continue;
                }
                // A node off the spine is hidden whole and its children are not pushed, so the
                // list holds only the highest parts to hide. Example: a root R with children A and
                // B, and a keeper K under A: R and A are searched through, B is hidden and K
                // stays.
                hidden.Add(one);
            }
            return hidden;
        }
    }

    /// <summary>
    /// Where a name floats: above the head, or at the top of the box when the
    /// head would leave it too close.
    /// </summary>
    public static class NameTag
    {
        /// <summary>How far above a head the name floats.</summary>
        public const float AboveHead = 0.3f;

        /// <summary>The smallest gap owed between the name and the box's top.</summary>
        public const float Margin = 0.05f;

        /// <summary>Whether a name above <paramref name="headY"/> stays clear below a
        /// box topping out at <paramref name="topY"/>.</summary>
        public static bool AtHead(float topY, float headY)
        {
            // Example: a head at 1.5 puts the name at 1.8, which is clear of a top at 2.0 because
            // 1.8 < 1.95. A head at 1.8 would put it at 2.1, which is not clear.
            return headY + AboveHead < topY - Margin;
        }

        /// <summary>The float's height — above the head, or the box's top when the
        /// name would not stay clear of it.</summary>
        public static float Height(float topY, float headY)
        {
            // The name therefore never floats above the box's top; when the gap is too small, it
            // sits exactly at topY.
            return AtHead(topY, headY) ? headY + AboveHead : topY;
        }
    }

    /// <summary>
    /// Which listeners are within hearing of a tale, each told it only once.
    /// </summary>
    public static class NearTellRules
    {
        /// <summary>
        /// The indices of the listeners within <paramref name="range"/>. With a
        /// <paramref name="told"/> set and a <paramref name="what"/>, a listener who
        /// already heard it is skipped and the rest are marked as told.
        /// </summary>
        public static List<int> Hearers(IList<TellListener> near, float range,
            ICollection<string> told, string what)
        {
            List<int> hearers = new List<int>();
            if (near == null) return hearers;
            // Without both a told set and a what, everyone in range hears and nothing is recorded.
            bool mark = told != null && !string.IsNullOrEmpty(what);
            for (int index = 0; index < near.Count; index++)
            {
                // Listeners out of range are neither told nor marked, so they can still hear the
                // tale later once they are close enough.
                if (near[index].Distance > range) continue;
                if (mark)
                {
                    string key = Key(what, near[index].Player);
                    if (told.Contains(key)) continue;
                    // Because marking happens while the list is built, a player listed twice in
                    // near hears the tale only once.
                    told.Add(key);
                }
                hearers.Add(index);
            }
            return hearers;
        }

        public static string Key(string what, long player)
        {
            // Example: "tale" and player 42 give "tale|42".
            return what + "|" + player;
        }
    }
}
