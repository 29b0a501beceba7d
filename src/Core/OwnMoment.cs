/*
 * Gives every settler his own moment to go in at evening, come out at dawn or leave shelter after
 * a raid, so the colony staggers its movements. Share hashes the colony seed, the moment, the
 * settler's id and the day into a fraction, and Window gives each moment's span in seconds. Wait
 * multiplies the two together. The verdict methods compare that wait with two clocks: a day clock
 * built from the time-of-day fraction, and the seconds of play since the moment began. Whichever
 * clock has run further decides.
 */
using System;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>
    /// When each settler, on his own, goes in at evening, comes out at dawn, and stays in after a raid.
    /// </summary>
    /// <remarks>
    /// Each settler gets a deterministic share of a window, so the colony does not all move at
    /// the same instant. The evening and going-in windows are read off the world's day length;
    /// dawn and the end of a raid have fixed windows in seconds.
    /// </remarks>
    public static class OwnMoment
    {
        /// <summary>The share of the evening window a settler's evening wait is drawn from.</summary>
        public const float EveningShare = 0.25f;

        /// <summary>The share of the evening window the per-settler going-in check may lead the
        /// clock by.</summary>
        public const float GoingInShare = 0.2f;

        /// <summary>Dawn's window in seconds. A world with no day length gives no window at all.</summary>
        public const float DawnSeconds = 40f;

        /// <summary>The window in seconds a settler stays in after a raid has ended.</summary>
        public const float RaidEndSeconds = 30f;

        /// <summary>Where dawn's wait begins, as a fraction of the day.</summary>
        public const float DawnAt = 0.25f;

        /// <summary>Where evening ends and night has fallen, as a fraction of the day.</summary>
        public const float NightStart = 0.75f;

        /// <summary>The factor by which a span of the day is stretched into settler seconds.</summary>
        public const float DaySpeed = 1.4f;

        /// <summary>How many settler seconds a span of the day is, for a day of the given length.</summary>
        public static float DaySeconds(float span, float dayLengthSeconds)
        {
            // Example: a span of 0.05 of an 1800-second day gives 0.05 × 1800 × 1.4 = 126 settler
            // seconds.
            return span * dayLengthSeconds * DaySpeed;
        }

        /// <summary>
        /// A Viking's share of a window, deterministically. <paramref name="id"/> is his biography
        /// id, <paramref name="day"/> the in-game day, <paramref name="moment"/> keeps his going-in
        /// and waking shares apart. A new day brings a new share — last night's early Viking is not
        /// necessarily tomorrow's.
        ///
        /// <paramref name="seed"/> is the colony's; the span is in seconds (see <see cref="Window"/>).
        /// </summary>
        public static float Share(Moment moment, string id, int day, int? seed)
        {
            // Invariant formatting: the hash must agree wherever the colony ticks a biography.
            string key = (seed.HasValue ? seed.Value.ToString(CultureInfo.InvariantCulture) : "")
                + "|moment|" + moment + "|" + id + "|" + day.ToString(CultureInfo.InvariantCulture);
            // The remainder is at most 9999, so dividing by 9999 maps a remainder of 0 to exactly
            // 0 and 9999 to exactly 1. A null seed leaves the key's prefix empty. The moment is
            // written into the key by its enum name, so renaming a Moment member shifts every
            // share drawn for it.
            return (ColonyRandom.Fnv1a(key) % 10000) / 9999f;
        }

        public static float Window(Moment moment, float dayLengthSeconds)
        {
            // The stretch of evening before night falls, in settler seconds; never negative.
            float dead = Math.Max(0f, DaySeconds(NightStart - 0.7f, dayLengthSeconds));
            switch (moment)
            {
                case Moment.Evening:
                    return EveningShare * dead;
                case Moment.GoingIn:
                    return GoingInShare * dead;
                case Moment.Dawn:
                    // The negated comparison also returns 0 for a NaN day length.
                    if (!(dayLengthSeconds > 0f)) return 0f;
                    return DawnSeconds;
                default:
                    // Any moment not listed, RaidEnd included, gets the fixed raid window.
                    return RaidEndSeconds;
            }
        }

        /// <summary>The same as <see cref="Share"/>, in seconds: the share times the moment's window
        /// for the colony's day length <paramref name="dayLengthSeconds"/>.</summary>
        public static float Wait(Moment moment, string id, int day, int? seed, float dayLengthSeconds)
        {
            // Example: a share of 0.5 waits 20 seconds at dawn, and 15.75 seconds at evening with
            // an 1800-second day.
            return Share(moment, id, day, seed) * Window(moment, dayLengthSeconds);
        }

        /// <summary>
        /// Whether a settler's wait is over, by the later of the two clocks: the day's clock or the
        /// seconds of play since the moment began.
        /// </summary>
        public static bool Arrived(float clockSeconds, float playSeconds, float wait)
        {
            // Example: with a wait of 20, a clock of 5 and play of 19.995, 19.995 ≥ 19.99, so he
            // has arrived. A wait of 0 is met as soon as either clock reaches −0.01.
            return Math.Max(clockSeconds, playSeconds) >= wait - ArrivalTolerance;
        }

        /// <summary>How much earlier than the wait a settler still counts as arrived.</summary>
        public const float ArrivalTolerance = 0.01f;

        /// <summary>Evening's own proportional-window verdict: has this settler's window opened?
        /// <paramref name="wait"/> is the evening wait (from <see cref="Wait"/>).</summary>
        public static bool EveningStarted(float fraction, float playSeconds, float wait,
            float dayLengthSeconds)
        {
            // Before fraction 0.7 the day clock is negative, so only play seconds can open the
            // window. With an 1800-second day, fraction 0.72 reads as 50.4 seconds.
            return Arrived(DaySeconds(fraction - 0.7f, dayLengthSeconds), playSeconds, wait);
        }

        /// <summary>
        /// Whether a settler goes in before night falls because what is left of the evening is
        /// within his <paramref name="lead"/> seconds. <paramref name="fraction"/> is the time of
        /// day; <paramref name="dayLengthSeconds"/> the colony's day, for the seconds the lead is read in.
        /// </summary>
        public static bool GoesInEarly(float fraction, float lead, float dayLengthSeconds)
        {
            // This holds only between 0.7 and NightStart, and never with a zero lead. Example: at
            // fraction 0.74 of an 1800-second day about 25.2 seconds remain, so a lead of about
            // 25.2 or more sends him in now.
            return lead > 0f && fraction >= 0.7f && fraction < NightStart
                && DaySeconds(NightStart - fraction, dayLengthSeconds) <= lead;
        }

        /// <summary>
        /// Whether a settler is still inside at dawn: it is past dawn but before evening, and his
        /// dawn wait has not yet run out.
        /// </summary>
        public static bool StaysInAtDawn(float fraction, float playSeconds, float wait,
            float dayLengthSeconds)
        {
            // The day clock counts from DawnAt: at fraction 0.26 of an 1800-second day it reads
            // 25.2 seconds. A dawn wait of 30 keeps him in until either that clock or play reaches
            // about 29.99.
            return fraction >= DawnAt
                && fraction < 0.7f
                && !Arrived(DaySeconds(fraction - DawnAt, dayLengthSeconds), playSeconds, wait);
        }

        /// <summary>Whether a settler who was in for a raid stays in a while after it has ended.</summary>
        public static bool StaysAfterRaid(IndoorReason was, IndoorReason now, float playSinceEnd, float wait)
        {
            // Only a change from Raid to None starts this wait, and the strict comparison lets him
            // out as soon as playSinceEnd reaches the wait.
            return was == IndoorReason.Raid && now == IndoorReason.None && playSinceEnd < wait;
        }
    }

    /// <summary>
    /// What kind of waiting a settler is doing. Each has its own window, so dawn can differ from
    /// evening for the same man on the same day.
    /// </summary>
    public enum Moment { Evening, GoingIn, Dawn, RaidEnd }
}
