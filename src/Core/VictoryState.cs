/*
 * VictoryState is one colony's victory record with its save line, and Victory moves it between
 * phases. Every transition returns a copy or a new state and leaves the input as it was. News
 * starts the wait. Home, or Tick once the wait runs out, sets a feast evening. OnLoad and Tick
 * settle an evening already past, NobodyCame pushes the feast on a day, and Within lapses it once
 * it drifts too far from the start. The feast helpers derive the raiser, the cheer delays and the
 * call lines from ids, so every machine picks the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    public enum VictoryPhase { None, Waiting, Home, Toasted, Lapsed }

    // The phases one boss victory for one colony goes through. The rules take the
    // day as a number and everything else as an answer from the caller.
    public sealed class VictoryState
    {
        public VictoryPhase Phase;
        public string Boss = "";            // the boss's prefab
        public int Day;                     // the world day waiting began
        public string Name = "";            // the adventurer's name in "home"
        public double HomeTime;             // when the adventurer came home
        public int ToastDay;                // the evening to hold the feast on
        public string Raiser = "";          // who raises the cup, once settled

        /// <summary>
        /// A shallow copy, and every field is a value or a string, so the copy changes apart from
        /// the original.
        /// </summary>
        public VictoryState Copy() => (VictoryState)MemberwiseClone();

        // ---- the save record ---------------------------------------------------

        private static readonly string[] s_phases = { "none", "waiting", "home", "toasted", "lapsed" };

        // Fields are joined by '|', which Clean strips from the text fields.
        public string Encode()
        {
            // Seven fields, with the double in round-trip form so it reads back exactly.
            return string.Join("|", new[]
            {
                s_phases[(int)Phase], Clean(Boss), Day.ToString(CultureInfo.InvariantCulture),
                Clean(Name), HomeTime.ToString("R", CultureInfo.InvariantCulture),
                ToastDay.ToString(CultureInfo.InvariantCulture), Clean(Raiser),
            });
        }

        // A line that does not read as a whole record is read as nothing.
        public static VictoryState Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var f = text.Split('|');
            // Any other field count, such as a stray '|' inside a field, rejects the whole line.
            if (f.Length != 7) return null;
            int phase = Array.IndexOf(s_phases, f[0]);
            if (phase < 0) return null;
            int day, toastDay;
            double homeTime;
            if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)) return null;
            if (!RecordCodec.TryParseFinite(f[4], out homeTime)) return null;
            if (!int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out toastDay)) return null;
            return new VictoryState
            {
                Phase = (VictoryPhase)phase, Boss = f[1], Day = day, Name = Clean(f[3]),
                HomeTime = homeTime, ToastDay = toastDay, Raiser = f[6],
            };
        }

        public static string Clean(string text)
        {
            var cleaned = (text ?? "").Replace("|", "");
            // Null becomes "" and the text is cut to 64 characters after the bars are removed.
            return cleaned.Length <= 64 ? cleaned : cleaned.Substring(0, 64);
        }
    }

    // The story of one colony's boss victory: the wait for the adventurer to come
    // home, the feast on a settled evening, and the cheers on the way. Nothing here
    // touches the game: it gets the world's day and answers, and gives back states.
    public static class Victory
    {
        public const int WaitDays = 3;
        public const float HeroMetres = 30f;
        public const float WakeFrom = 0.25f, WakeUntil = 0.75f;
        public const float CheckSeconds = 3f;
        public const float CheerSpread = 3f;
        public const int CallOuts = 3, CallLines = 6;
        public const float SameVisitSeconds = 60f;
        public const float CallSeconds = 8f;
        public const float CheerWindow = 5f;

        public static VictoryState FirstTick() => new VictoryState { Phase = VictoryPhase.None };

        // The boss is down: given a state, the colony starts waiting on this boss.
        public static VictoryState News(VictoryState now, string boss, int day)
        {
            // A null state stays null. Otherwise a new wait replaces whatever came before, a
            // pending feast included.
            return now != null ? new VictoryState { Phase = VictoryPhase.Waiting, Boss = boss ?? "", Day = day } : null;
        }

        // Near the camp or a settler, by day, and carrying the trophy unless the
        // player is alone on the server.
        public static bool IsHero(bool carriesTrophy, int playersOnServer, bool nearCampOrSettler, double dayFraction)
        {
            // The window includes 0.25 and excludes 0.75; a lone player need not carry the trophy.
            return nearCampOrSettler && dayFraction >= WakeFrom && dayFraction < WakeUntil && (carriesTrophy || playersOnServer == 1);
        }

        // Only for the boss being waited on. The feast is this evening, or the next
        // one once this evening has passed.
        public static VictoryState Home(VictoryState waiting, string boss, string name, double homeTime, int homeDay, double homeFraction)
        {
            // Null means no change: the colony is not waiting, or is waiting on another boss.
            if (waiting == null || waiting.Phase != VictoryPhase.Waiting || waiting.Boss != boss) return null;
            var s = waiting.Copy();
            s.Phase = VictoryPhase.Home;
            s.Name = VictoryState.Clean(name);
            s.HomeTime = homeTime;
            // Home on day 10 at fraction 0.5 sets the feast for day 10; at 0.8 it is day 11.
            s.ToastDay = NextEvening(homeDay, homeFraction);
            s.Raiser = "";
            return s;
        }

        // The owner's watch: after the wait runs out the colony is home without an
        // adventurer; otherwise as on load.
        public static VictoryState Tick(VictoryState s, int today, double fraction)
        {
            if (s == null) return null;
            // Waiting since day 4 lasts through day 7, and the change comes on day 8.
            if (s.Phase == VictoryPhase.Waiting && today > s.Day + WaitDays)
            {
                var home = s.Copy();
                home.Phase = VictoryPhase.Home;
                home.Name = "";
                // An empty name and a HomeTime of zero mark a homecoming without an adventurer.
                home.HomeTime = 0;
                home.ToastDay = NextEvening(today, fraction);
                return Within(home);
            }
            // A state past the wait falls through to the same overdue rule used on load.
            return OnLoad(s, today, fraction);
        }

        // A feast day already past: toasted if a raiser was settled, else moved to
        // the next evening.
        public static VictoryState OnLoad(VictoryState s, int today, double fraction)
        {
            // Only a feast day strictly before today is settled; today's feast is left alone.
            if (s == null || s.Phase != VictoryPhase.Home || s.ToastDay >= today) return s;
            var late = s.Copy();
            // A settled raiser means the toast counts as held, even though the evening passed.
            if (s.Raiser.Length > 0)
            {
                late.Phase = VictoryPhase.Toasted;
                return late;
            }
            late.ToastDay = NextEvening(today, fraction);
            late.Raiser = "";
            return Within(late);
        }

        // Nobody came to the feast: it moves to the next evening. Never a toast.
        public static VictoryState NobodyCame(VictoryState s)
        {
            if (s == null || s.Phase != VictoryPhase.Home) return s;
            var late = s.Copy();
            // Counted from the feast day, not from today.
            late.ToastDay = s.ToastDay + 1;
            late.Raiser = "";
            return Within(late);
        }

        private static VictoryState Within(VictoryState s)
        {
            // Changes its argument in place, and is only given copies here. With waiting begun on
            // day 10 the limit is 6 days, so a feast on day 16 holds and day 17 lapses.
            if (s.ToastDay - s.Day <= WaitDays + 3) return s;
            s.Phase = VictoryPhase.Lapsed;
            return s;
        }

        // Today's evening while the fraction is before 0.7, else tomorrow's.
        private static int NextEvening(int day, double fraction) => fraction < 0.7f ? day : day + 1;

        // ---- the feast -----------------------------------------------------------

        // The earliest arrived settler present with a citizen id, ties by id, so the
        // choice is the same everywhere. Nobody if there is nobody.
        public static string CupRaiser(IEnumerable<RosterEntry> roster, int foundingDay)
        {
            // Missing settlers and those without an id are skipped, and a negative arrival counts
            // as the founding day.
            var chosen = (roster ?? Enumerable.Empty<RosterEntry>())
                .Where(e => e != null && !e.IsMissing && !string.IsNullOrEmpty(e.CitizenId))
                .OrderBy(e => e.Arrived >= 0 ? e.Arrived : foundingDay)
                .ThenBy(e => e.CitizenId, StringComparer.Ordinal)
                .FirstOrDefault();
            return chosen == null ? "" : chosen.CitizenId;
        }

        // Spread by the settler's own id, so the cheers do not all come at once.
        public static float CheerDelay(string citizenId) => (ColonyRandom.Fnv1a(citizenId ?? "") % 3001) / 1000f;

        // Keyed by the settler and the homecoming time, so the same homecoming
        // always gives the same line.
        public static string CallLine(string citizenId, double homeTime)
        {
            // The remainder by CallLines plus one numbers the lines from 1.
            return "$vc_victory_call_" + (1 + ColonyRandom.Fnv1a(citizenId + ":" + homeTime.ToString("R", CultureInfo.InvariantCulture)) % CallLines);
        }
    }
}
