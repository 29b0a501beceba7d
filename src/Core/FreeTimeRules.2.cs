using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// Free time: when a settler's work is done it rests and does sensible
    /// things - sits by the fire, chats, takes a turn tending the fire -
    /// instead of hovering on the spot. Pure decisions.
    public static class FreeTimeRules
    {
        /// <summary>
        /// How far a settler may wander for leisure; no shown rule reads it.
        /// </summary>
        public const float Radius = 15f;
        /// How close a hearth must be for a settler to take a turn tending it.
        public const float FireReach = 18f;
        /// How far from a fire settlers sit.
        public const float FireSitMin = 2f;
        /// How close to a fire a spot may be before it is too near.
        public const float FireClearance = 1.6f;
        /// <summary>
        /// Outer bound of the sitting ring; spots fall between FireSitMin and this, 2 to 3 metres
        /// out.
        /// </summary>
        public const float FireSitMax = 3f;
        /// How far apart the spots around a fire are kept.
        public const float FireSpacing = 1f;

        /// <summary>
        /// Tending needs all four: the option on, free time, a fire that burns fuel, and a hearth
        /// within FireReach, so 18.0 passes and 18.01 does not.
        /// </summary>
        public static bool Tends(bool tendFires, bool freeTime, bool infiniteFuel, float fromNearestHome) =>
            tendFires && freeTime && !infiniteFuel && fromNearestHome <= FireReach;

        /// True when the spot is closer to any fire than the clearance.
        public static bool TooNearAFire(GroundPoint spot, System.Collections.Generic.IEnumerable<GroundPoint> fires) =>
            fires != null && fires.Any(f =>
                Math.Sqrt((f.X - spot.X) * (f.X - spot.X) + (f.Z - spot.Z) * (f.Z - spot.Z)) < FireClearance);

        // How far a settler looks for someone to talk to.
        public const float ChatRange = 20f;
        // How far apart two chatting settlers stand.
        public const float ChatGap = 1.6f;
        /// <summary>
        /// Distance within which a settler turns to look at a player, in metres.
        /// </summary>
        public const float LookAtPlayer = 6f;
        public const float SeatNearPlayer = 0.5f;
        public const float FireNearSeat = 6f;

        /// <summary>
        /// Pick walks this order, so on a roll that lands exactly on a boundary the earlier entry
        /// wins; tending and carrying come first.
        /// </summary>
        static readonly Leisure[] s_order =
        {
            // Work first, then the quieter things.
            Leisure.TendFire, Leisure.CarryStock,
            Leisure.Seat, Leisure.Fire, Leisure.Chat, Leisure.Stroll, Leisure.SitDown
        };

        /// <summary>
        /// Relative chance of each activity; zero rules it out. Stroll is never zero, so when every
        /// other choice is off a settler still strolls.
        /// </summary>
        public static int Weight(Leisure leisure, LeisureChoices choices)
        {
            switch (leisure)
            {
                case Leisure.Seat: return choices.Seat ? 3 : 0;
                case Leisure.Fire: return choices.Fire ? 3 : 0;
                case Leisure.Chat: return choices.Partner ? 2 : 0;
                case Leisure.Stroll: return 1;
                // Sitting down is ruled out while wet, not merely made rarer.
                case Leisure.SitDown: return choices.Wet ? 0 : 1;
                case Leisure.TendFire: return choices.Tend ? 5 : 0;
                case Leisure.CarryStock: return choices.Carry ? 4 : 0;
                default: return 0;
            }
        }

        // Waiting states that count as free time.
        static readonly string[] s_freeWaits =
        {
            "$vc_status_jobless", "$vc_status_no_trees",
            "$vc_status_crops_growing", "$vc_status_nothing_to_pick",
            "$vc_status_no_work"
        };

        public static bool IsFreeWait(string status) =>
            status != null && Array.IndexOf(s_freeWaits, status) >= 0;

        public static Leisure Pick(LeisureChoices choices, double roll) =>
            Pick(choices, roll, null);

        public static Leisure Pick(LeisureChoices choices, double roll, Trait? trait)
        {
            // With a trait the base weight passes through Traits.LeisureWeight, which may change
            // it; the same function feeds both the total and the walk so they agree.
            int Weighed(Leisure l) => trait.HasValue ? Traits.LeisureWeight(trait.Value, l, Weight(l, choices)) : Weight(l, choices);
            int total = 0;
            foreach (Leisure l in s_order)
                total += Weighed(l);
            // Only possible with a trait, since Stroll alone gives 1 without one; None means
            // nothing to do.
            if (total == 0)
                return Leisure.None;
            // Clamp keeps v below total, so some activity always matches. Example: weights Seat 3,
            // Stroll 1, SitDown 1 give total 5; roll 0.7 gives v 3.5, past Seat's 3, so Stroll.
            double v = Clamp(roll) * total;
            int acc = 0;
            Leisure last = Leisure.None;
            foreach (Leisure l in s_order)
            {
                int w = Weighed(l);
                // Zero-weight entries are skipped so they can never be returned or become the
                // fallback.
                if (w == 0)
                    continue;
                acc += w;
                last = l;
                if (v < acc)
                    return l;
            }
            // Reached only if rounding lets v reach acc; falls back to the last activity with
            // weight.
            return last;
        }

        /// How long a settler keeps to what they have just chosen.
        public static float ChoiceSeconds(double roll) =>
            (float)(30.0 + 60.0 * Clamp01(roll));

        /// How long each leisure activity lasts before the settler picks again.
        public static float DoSeconds(Leisure leisure, double roll)
        {
            // Rolls outside 0..1 are pinned, so each range holds: Seat and Fire 40 to 90 seconds,
            // Chat 20 to 45, Stroll 5 to 10, SitDown 30 to 60.
            double a = Clamp01(roll);
            switch (leisure)
            {
                case Leisure.Seat:
                case Leisure.Fire:
                    return (float)(40.0 + 50.0 * a);
                case Leisure.Chat:
                    return (float)(20.0 + 25.0 * a);
                case Leisure.Stroll:
                    return (float)(5.0 + 5.0 * a);
                case Leisure.SitDown:
                    return (float)(30.0 + 30.0 * a);
                // TendFire, CarryStock, Evening and None get no set length here.
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Seconds between gestures, 4 to 7.
        /// </summary>
        public static float GestureEverySeconds(double roll) =>
            (float)(4.0 + 3.0 * Clamp01(roll));

        /// <summary>
        /// Stays below 1 so roll times total never equals total, which would run past the last
        /// bucket in Pick.
        /// </summary>
        static double Clamp(double roll) => roll < 0 ? 0 : (roll >= 1 ? 0.9999999 : roll);
        static double Clamp01(double roll) => roll < 0 ? 0 : (roll > 1 ? 1 : roll);
    }

    /// A settler shown as free time, for the chat pairing to read.
    public struct ChatCandidate
    {
        public string Id { get; }
        public GroundPoint At { get; }
        public bool Free { get; }

        public ChatCandidate(string id, GroundPoint at, bool free)
        {
            // Null ids become empty, which Partners then leaves out.
            Id = id ?? "";
            At = at;
            Free = free;
        }
    }

    /// The two spots two settlers meet at, facing each other.
    public struct ChatMeeting
    {
        public GroundPoint First { get; }
        public GroundPoint Second { get; }
        public ChatMeeting(GroundPoint first, GroundPoint second)
        {
            First = first;
            Second = second;
        }
    }

    /// Who a chatting settler talks to, and where.
    public static class ChatPairing
    {
        public const int Tries = 3;
        public const float DoorClearance = 3f;

        /// Who should come and talk to this settler: the nearest free settler.
        public static string Partner(string me, GroundPoint at, System.Collections.Generic.IEnumerable<ChatCandidate> others)
        {
            // Empty string when nobody is free and in reach.
            System.Collections.Generic.List<string> s_all = Partners(me, at, others);
            return s_all.Count > 0 ? s_all[0] : "";
        }

        /// Who they would talk to, nearest first: the free settlers in reach.
        public static System.Collections.Generic.List<string> Partners(string me, GroundPoint at, System.Collections.Generic.IEnumerable<ChatCandidate> others)
        {
            // Skips the asker, anyone not free, empty ids and anyone beyond ChatRange, then sorts
            // by distance; a null list gives no one.
            return (others ?? new ChatCandidate[0])
                .Where(c => c.Free && c.Id != me && c.Id.Length > 0 && ColonyRules.Distance(at, c.At) <= FreeTimeRules.ChatRange)
                .OrderBy(c => ColonyRules.Distance(at, c.At))
                .Select(x => x.Id)
                .ToList();
        }

        /// Who this settler invites: the nearest free settlers, up to a few.
        public static System.Collections.Generic.List<string> ToAsk(string me, GroundPoint at, System.Collections.Generic.IEnumerable<ChatCandidate> others)
        {
            // At most Tries (3) names, nearest first.
            return Partners(me, at, others).Take(Tries).ToList();
        }

        public static string Names(System.Collections.Generic.IList<string> names)
        {
            if (names == null || names.Count == 0)
                return "nobody";
            if (names.Count == 1)
                return names[0];
            // Joins as "a, b or c" for a spoken list.
            return string.Join(", ", names.Take(names.Count - 1)) + " or " + names[names.Count - 1];
        }

        /// Exactly one of the two asks.
        public static bool Asks(string me, string other) => string.CompareOrdinal(me ?? "", other ?? "") < 0;

        /// Where two settlers may meet: the spots between them first, then
        /// the first settler's own spot with the other a gap away, then the
        /// second settler's own spot with the first a gap away.
        public static System.Collections.Generic.List<ChatMeeting> Meetings(GroundPoint a, GroundPoint b)
        {
            ChatMeeting s_first = Meeting(a, b);
            // Unit direction from a to b, since Meeting's two spots are exactly ChatGap apart.
            float ux = (s_first.Second.X - s_first.First.X) / FreeTimeRules.ChatGap;
            float uz = (s_first.Second.Z - s_first.First.Z) / FreeTimeRules.ChatGap;
            const float Step = FreeTimeRules.ChatGap;
            return new System.Collections.Generic.List<ChatMeeting>
            {
                s_first,
                new ChatMeeting(a, new GroundPoint(a.X + ux * Step, a.Z + uz * Step)),
                new ChatMeeting(new GroundPoint(b.X - ux * Step, b.Z - uz * Step), b)
            };
        }

        /// True when the meeting clears every door.
        public static bool ClearOfDoors(ChatMeeting meeting,
                                        System.Collections.Generic.IEnumerable<GroundPoint> doors)
        {
            // A null door list counts as clear.
            foreach (GroundPoint d in doors ?? System.Linq.Enumerable.Empty<GroundPoint>())
                if (ColonyRules.Distance(meeting.First, d) < DoorClearance
                    || ColonyRules.Distance(meeting.Second, d) < DoorClearance)
                    return false;
            return true;
        }

        /// The height two settlers talk at: the second settler's for the third
        /// meeting, the first settler's for the second, else midway.
        public static float MeetingHeight(int meeting, float myHeight, float theirHeight)
        {
            // Index into Meetings: 0 between them, 1 at a's spot, 2 at b's spot.
            switch (meeting)
            {
                case 2: return theirHeight;
                case 1: return myHeight;
                default: return (myHeight + theirHeight) / 2f;
            }
        }

        /// The two spots two settlers meet at: midway between them, a gap
        /// apart, facing each other.
        public static ChatMeeting Meeting(GroundPoint a, GroundPoint b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Settlers on the same spot get an arbitrary direction along X so the division below
            // never divides by zero.
            if (d < 0.01f)
            {
                dx = 1f; dz = 0f; d = 1f;
            }
            dx /= d; dz /= d;

            // Example: a at (0,0) and b at (10,0) meet at (4.2,0) and (5.8,0), 1.6 apart around
            // the midpoint 5.
            float midX = (a.X + b.X) / 2f, midZ = (a.Z + b.Z) / 2f;
            float s = FreeTimeRules.ChatGap / 2f;
            return new ChatMeeting(
                new GroundPoint(midX - dx * s, midZ - dz * s),
                new GroundPoint(midX + dx * s, midZ + dz * s));
        }
    }

    /// Which day each settler last greeted each player.
    public sealed class GreetMemory
    {
        readonly System.Collections.Generic.Dictionary<string, int> _greeted = new System.Collections.Generic.Dictionary<string, int>();

        public bool ShouldGreet(string settlerId, long playerId, int today, float distance)
        {
            // Only within 6 metres, the same as LookAtPlayer.
            if (distance > 6f)
                return false;
            int day;
            // Greets when never greeted or last greeted on another day, so a new day allows one
            // more greeting.
            return !_greeted.TryGetValue(Key(settlerId, playerId), out day) || day != today;
        }

        public void Mark(string settlerId, long playerId, int today) =>
            _greeted[Key(settlerId, playerId)] = today;

        /// <summary>
        /// Invariant culture keeps the key text the same whatever the machine's locale.
        /// </summary>
        static string Key(string settlerId, long playerId) =>
            settlerId + "|" + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

}
