/*
 * Keeps the saved record of one midwinter Yule and the rules that move it from day to day.
 * YuleState packs nine fields into a |-separated string and back. Yule's methods take a state and
 * return a changed copy, leaving the one passed in alone, so callers must store the result. Decide
 * runs once per world day, settling an unmarked raiser and then ending or advancing the nights.
 * Dead, Picked and CupsDone record who raised the cups and which of the fallen were named, and
 * those names decide who is remembered the next year.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // The saved state of a Yule: its year, how many nights have passed, who raised the
    // cups and which of the dead were named.
    public sealed class YuleState
    {
        public int YuleYear;
        public int Nights;                 // how many nights have passed

        public int Today = -1;             // world day Nights was last dealt with
        public int DeadFrom = -1;          // day from which the dead are remembered
        public int CupsDay = -1;           // when the cups were raised, -1 not yet
        public string Raiser = "";         // who raised them
        public List<string> Named = new List<string>();  // the keys of the dead named
        /// <summary>
        /// The number of remembered dead who were counted rather than named.
        /// </summary>
        public int Others = 0;
        // The names of an earlier year, kept apart from the current year's.
        public List<string> LastNamed = new List<string>();

        /// <summary>
        /// Decode rejects text with fewer parts; extra parts are ignored.
        /// </summary>
        private const int Fields = 9;

        public YuleState Copy()
        {
            // MemberwiseClone shares the lists, so both are copied to keep the copy apart.
            YuleState c = (YuleState)MemberwiseClone();
            c.Named = new List<string>(Named);
            c.LastNamed = new List<string>(LastNamed);
            return c;
        }

        // Fields in a fixed order.
        public string Encode()
        {
            // A fresh state with Nights 1 and Today 40 encodes as "y|1|40|-1|-1|||0|", where y is
            // its year.
            return string.Join("|", new[]
            {
                N(YuleYear), N(Nights), N(Today), N(DeadFrom), N(CupsDay),
                CleanKey(Raiser),
                string.Join(",", Named.Select(CleanKey).ToArray()),
                N(Others),
                string.Join(",", LastNamed.Select(CleanKey).ToArray()),
            });
        }

        public static YuleState Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] b = text.Split('|');
            if (b.Length < Fields) return null;
            int yuleYear, nights, today, deadFrom, cups, others;
            // Any bad number drops the whole state rather than returning part of it.
            if (!I(b[0], out yuleYear) || !I(b[1], out nights) || !I(b[2], out today)
                || !I(b[3], out deadFrom) || !I(b[4], out cups) || !I(b[7], out others))
                return null;
            return new YuleState
            {
                YuleYear = yuleYear, Nights = nights, Today = today, DeadFrom = deadFrom, CupsDay = cups,
                Raiser = b[5], Named = Keys(b[6]), Others = others, LastNamed = Keys(b[8]),
            };
        }

        // '|' and ',' cannot survive the encoding; keys are cut to 64 characters.
        public static string CleanKey(string key)
        {
            // A null key becomes empty, and "a|b,c" becomes "abc".
            string k = (key ?? "").Replace("|", "").Replace(",", "");
            return k.Length <= 64 ? k : k.Substring(0, 64);
        }

        // Comma-separated keys; empty entries are dropped.
        private static List<string> Keys(string text)
        {
            return text.Length == 0 ? new List<string>()
                : text.Split(',').Where(k => k.Length > 0).ToList();
        }

        private static string N(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        private static bool I(string text, out int n)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }
    }

    // The Yule feast: its nights, the cups raised, and the dead named.
    public static class Yule
    {
        public const int NightsAYear = 3;

        // The most dead named by name; the rest are counted.
        public const int MostNamed = 6;
        public const int NamesALine = 3;

        public const string FeastBy = "yule";

        // The Yule this date belongs to: January days belong to the previous year's Yule.
        public static int YuleYear(DateTime date)
        {
            return date.Month == 1 ? date.Year - 1 : date.Year;
        }

        // 20 December to 6 January.
        public static bool InWindow(DateTime date)
        {
            return (date.Month == 12 && date.Day >= 20) || (date.Month == 1 && date.Day <= 6);
        }

        // The state for the given world day and date. A new Yule year starts at night one
        // and carries over the dead already remembered; each later day adds a night until
        // NightsAYear, after which the Yule is ended.
        public static YuleState Decide(YuleState s, int day, DateTime date,
            bool testWorld, DateTime? testDate, bool on, double fraction = 0.3)
        {
            // A second call on the same day hands back the very same state, so repeating the call
            // changes nothing.
            if (s != null && day == s.Today) return s;
            // A raiser from an earlier day is settled first, so the carry-over below sees their
            // cups as raised.
            s = Settled(s, day);
            DateTime? now = testWorld ? testDate : (DateTime?)date;
            // Being off, a missing test date, a date outside the window, or a fraction of 0.7 or
            // more all end any running night.
            if (!on || !now.HasValue || !InWindow(now.Value) || fraction >= 0.7f)
                return Ended(s, day);
            int year = YuleYear(now.Value);
            if (s == null || s.YuleYear != year)
            {
                YuleState fresh = new YuleState { YuleYear = year, Nights = 1, Today = day };
                // Where the cups were raised, the dead named then are carried as remembered.
                if (s != null)
                {
                    bool byKin = s.CupsDay >= 0;
                    // With cups raised on day 12 and names a and b, the new year remembers from
                    // day 12 and treats a and b as already named; without cups, the older marks
                    // carry on.
                    fresh.DeadFrom = byKin ? s.CupsDay : s.DeadFrom;
                    fresh.LastNamed = new List<string>(byKin ? s.Named : s.LastNamed);
                }
                return fresh;
            }
            // After the third night, or when the day runs backward, the Yule ends instead of
            // advancing.
            if (s.Nights >= NightsAYear || day < s.Today) return Ended(s, day);
            YuleState copy = s.Copy();
            copy.Nights = s.Nights + 1;
            copy.Today = day;
            // Cups not yet raised: the raiser and names are cleared for the new night.
            if (copy.CupsDay < 0)
            {
                copy.Raiser = "";
                copy.Named = new List<string>();
                copy.Others = 0;
            }
            return copy;
        }

        // A raiser picked on an earlier day whose cups were never marked counts as done
        // on that day.
        private static YuleState Settled(YuleState s, int day)
        {
            // Only a later day, a recorded raiser and no cups day trigger this; any other state is
            // returned as it is.
            if (s == null || s.Today < 0 || day <= s.Today || s.Raiser.Length == 0 || s.CupsDay >= 0) return s;
            YuleState copy = s.Copy();
            copy.CupsDay = s.Today;
            return copy;
        }

        // Once a later day comes, Today is cleared so no night is running.
        private static YuleState Ended(YuleState s, int day)
        {
            // A state already ended, or a day not past Today, is returned unchanged.
            if (s == null || s.Today < 0 || day <= s.Today) return s;
            YuleState copy = s.Copy();
            copy.Today = -1;
            return copy;
        }

        // The night running on this day, or 0.
        public static int NightOf(YuleState s, int day)
        {
            // With Today 40 and Nights 2, day 40 gives 2 and day 41 gives 0.
            return s == null || s.Today < 0 || s.Today != day ? 0 : s.Nights;
        }

        public static YuleDead Dead(FallenList list, YuleState s)
        {
            YuleDead dead = new YuleDead();
            if (list == null || s == null) return dead;
            HashSet<string> last = new HashSet<string>(s.LastNamed, StringComparer.Ordinal);
            // Kept are the fallen who have not returned and died after DeadFrom, or on that very
            // day if they were not named last time, so no one is named twice; a DeadFrom of -1
            // keeps everyone. The order is by day, then by list position.
            List<FallenLine> remembered = list.Lines
                .Select((l, i) => new { l, i })
                .Where(x => !x.l.Returned && (s.DeadFrom < 0
                    || x.l.Day > s.DeadFrom
                    || (x.l.Day == s.DeadFrom && !last.Contains(YuleState.CleanKey(x.l.Key)))))
                .OrderBy(x => x.l.Day).ThenBy(x => x.i).Select(x => x.l).ToList();
            // The earliest go unnamed: ten remembered give Others 4, and the six most recent are
            // named.
            dead.Others = Math.Max(0, remembered.Count - MostNamed);
            dead.Named = remembered.Skip(dead.Others).ToList();
            return dead;
        }

        public static List<List<FallenLine>> MinniLines(List<FallenLine> named)
        {
            List<List<FallenLine>> lines = new List<List<FallenLine>>();
            // Seven names give lines of three, three and one; null gives no lines.
            for (int i = 0; named != null && i < named.Count; i += NamesALine)
                lines.Add(named.Skip(i).Take(NamesALine).ToList());
            return lines;
        }

        // One moment per line of names, at least one, plus one for the count of the rest.
        public static int MinniMoments(int named, int others)
        {
            // Seven named and two others give three lines plus one, four moments in all; with
            // nothing at all there is still one.
            return Math.Max(1, (named + NamesALine - 1) / NamesALine) + (others > 0 ? 1 : 0);
        }

        public static YuleState Picked(YuleState s, string raiser, YuleDead dead)
        {
            YuleState copy = s.Copy();
            copy.Raiser = raiser ?? "";
            // s must not be null. Named stores cleaned keys, the same form that Dead compares
            // against.
            copy.Named = (dead?.Named ?? new List<FallenLine>()).Select(l => YuleState.CleanKey(l.Key)).ToList();
            copy.Others = dead != null ? dead.Others : 0;
            return copy;
        }

        public static YuleState CupsDone(YuleState s, int today)
        {
            YuleState copy = s.Copy();
            // A set cups day stops Decide clearing the names on later nights and carries them into
            // the next year's LastNamed.
            copy.CupsDay = today;
            return copy;
        }

        public static YuleState NobodyCame(YuleState s)
        {
            YuleState copy = s.Copy();
            // CupsDay is left as it is, so cups not yet raised stay due.
            copy.Raiser = "";
            copy.Named = new List<string>();
            copy.Others = 0;
            return copy;
        }

        // Cups are due on a running night when none were raised and no boss toast was
        // given tonight.
        public static bool CupsDueTonight(YuleState s, int day, bool bossToastTonight)
        {
            // A null state gives night 0, so s.CupsDay is never read.
            return NightOf(s, day) > 0 && s.CupsDay < 0 && !bossToastTonight;
        }

        // The feast may be asked for on the first night, once per Yule year.
        public static bool MayAskFeast(YuleState s, int day, string askedNow, bool canAsk, int askedYear)
        {
            return NightOf(s, day) == 1 && string.IsNullOrEmpty(askedNow) && canAsk && askedYear != s.YuleYear;
        }

        // A Yule feast asked for on an earlier day is taken back.
        public static bool TakeBack(string feastBy, int askedDay, int today)
        {
            // Feasts set by anything else are never taken back, and an ask made on the same day
            // stands.
            return feastBy == FeastBy && today != askedDay;
        }

        // The ask mark carries the Yule year and the day.
        public static string AskMark(int yuleYear, int day)
        {
            return yuleYear.ToString(CultureInfo.InvariantCulture) + ":" + day.ToString(CultureInfo.InvariantCulture);
        }

        public static bool ReadAskMark(string mark, out int yuleYear, out int day)
        {
            yuleYear = day = -1;
            string[] b = (mark ?? "").Split(':');
            // Needs exactly one colon. When this is false, the outs may hold 0 or a parsed part
            // rather than -1, so read them only on true.
            return b.Length == 2
                && int.TryParse(b[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out yuleYear)
                && int.TryParse(b[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out day);
        }
    }

    public sealed class YuleDead
    {
        /// <summary>
        /// The most recent remembered, at most MostNamed of them, oldest first.
        /// </summary>
        public List<FallenLine> Named = new List<FallenLine>();
        public int Others = 0;
    }
}
