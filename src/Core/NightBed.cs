/*
 * Makes the decisions that keep a sleeping settler in his bed. WhileLying classifies the bed at
 * each check, and LooksAgainTonight and RetryAfter turn that result into whether and how soon to
 * check again. SameHome and NewSpot compare homes by id and position to tell a new spot from the
 * old one. DayCount counts events on the current game day, for example how many lets-go a settler
 * has had.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>What a sleeping settler's bed looks like this instant.</summary>
    public enum BedCheck { Stay, LetGo, Gone, Refused }

    /// <summary>
    /// Holding a settler to the bed he sleeps in.
    ///
    /// A bed that is gone or no longer his ends the hold. A bed that is not free is
    /// refused. Otherwise he is let go once a night, and held after that.
    /// </summary>
    public static class NightBed
    {
        /// <summary>Lets-go a sleeping settler gets before we hold instead.</summary>
        public const int LetGoesANight = 1;

        /// <summary>How long the bed has to look free before trying again.</summary>
        public const float LetGoRetrySeconds = 5f;

        /// <summary>How far apart two spots may be and still be the same bed.</summary>
        public const float MovedDistance = 0.3f;

        /// <param name="bedThere">The bed has not gone (despawned for distance, destroyed).</param>
        /// <param name="stillTheirs">Its claimed user is still the settler we hold.</param>
        /// <param name="bedFree">It reports free.</param>
        /// <param name="held">We have already let him go once and are only watching now.</param>
        /// <param name="letGoesTonight">How many times we have already let him go.</param>
        public static BedCheck WhileLying(bool bedThere, bool stillTheirs, bool bedFree, bool held, int letGoesTonight)
        {
            // Checked first, so a bed that is gone or changed hands reports Gone even when it
            // would also look busy.
            if (!bedThere || !stillTheirs) return BedCheck.Gone;
            if (!bedFree) return BedCheck.Refused;
            if (held) return BedCheck.Stay;
            // A settler not yet held is let go while he has had fewer than LetGoesANight lets-go
            // tonight; after that, even a free bed is refused.
            return letGoesTonight < LetGoesANight ? BedCheck.LetGo : BedCheck.Refused;
        }

        /// <summary>Whether the held settler will reconsider the bed tonight rather than wait for morning.</summary>
        public static bool LooksAgainTonight(BedCheck check) =>
            check == BedCheck.Gone || check == BedCheck.LetGo;

        /// <summary>Seconds until trying again: only a bed that looked free is worth a frequent look.</summary>
        public static float RetryAfter(BedCheck check) => check == BedCheck.LetGo ? LetGoRetrySeconds : 0f;

        /// <summary>
        /// Whether a spot is a new one: another hut, or in the home hut but not the
        /// same home as now.
        /// </summary>
        public static bool NewSpot(bool sameHut, bool homeHut, string homeNow, float[] homeNowAt,
            string spotFor, float[] spotForAt)
            => !sameHut || (homeHut && !SameHome(homeNow, homeNowAt, spotFor, spotForAt));

        /// <summary>The same home, allowing a small horizontal difference in position.</summary>
        public static bool SameHome(string a, float[] aAt, string b, float[] bAt)
        {
            // A null id counts as an empty string, so null and "" name the same home.
            if ((a ?? "") != (b ?? "")) return false;
            bool good = aAt != null && aAt.Length == 3, other = bAt != null && bAt.Length == 3;
            if (good != other) return false;       // whether a position is known is part of it
            // Two unknown positions with equal ids count as the same home.
            if (!good) return true;
            // Only x and z are compared and height is ignored; 0.2 apart on both axes is about
            // 0.28, which is still the same home.
            float dx = aAt[0] - bAt[0], dz = aAt[2] - bAt[2];
            return Math.Sqrt(dx * dx + dz * dz) <= MovedDistance;
        }
    }

    /// <summary>
    /// What happened how many times today, kept on the day and nothing else: once a day
    /// goes by it counts from zero again.
    /// </summary>
    public sealed class DayCount
    {
        /// <summary>
        /// Starts at int.MinValue so On reports zero for any day before the first Add.
        /// </summary>
        private int _day = int.MinValue;
        private int _count;

        /// <summary>How many times on that day; zero on any other.</summary>
        public int On(int day) => day == _day ? _count : 0;

        /// <summary>One more, counting from zero when the day is a new one.</summary>
        public void Add(int day)
        {
            // The first Add on a new day resets the count, so Add(5), Add(5), Add(6) leaves On(6)
            // at 1 and On(5) at 0.
            if (day != _day) { _day = day; _count = 0; }
            _count++;
        }
    }
}
