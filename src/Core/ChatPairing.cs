/*
 * Pairs free settlers for a chat and places where they stand. Partners ranks free candidates
 * within ChatRange by distance, and ToAsk keeps only the nearest few. Asks decides which of the
 * two starts. Meeting and Meetings turn two positions into facing stand points, which the ClearOf
 * checks then accept or reject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// A null id is stored as empty, which Partners then skips.
    /// </summary>
    public struct ChatCandidate
    {
        public ChatCandidate(string id, GroundPoint at, bool free)
        {
            Id = id ?? "";
            At = at;
            Free = free;
        }

        public string Id { get; }
        public GroundPoint At { get; }
        public bool Free { get; }
    }

    public struct ChatMeeting
    {
        public ChatMeeting(GroundPoint first, GroundPoint second)
        {
            First = first;
            Second = second;
        }

        public GroundPoint First { get; }
        public GroundPoint Second { get; }
    }

    public static class ChatPairing
    {
        public const int Tries = 3;

        /// <summary>How far either end of a meeting keeps from a door.</summary>
        public const float DoorClearance = 3f;

        /// <summary>How far either end of a meeting keeps from a seat someone holds.</summary>
        public const float HeldSeatClearance = 3f;

        /// <summary>A pair already at a spot within this is not travelling to it.</summary>
        public const float StandsThereWithin = 0.3f;

        /// <summary>The one to ask first when several are near: the nearest free one, or empty.</summary>
        public static string Partner(string me, GroundPoint at, IEnumerable<ChatCandidate> others)
            => Partners(me, at, others).FirstOrDefault() ?? "";

        /// <summary>Everyone free within ChatRange, nearest first.</summary>
        public static List<string> Partners(string me, GroundPoint at, IEnumerable<ChatCandidate> others)
            => (others ?? new ChatCandidate[0])
                .Where(c => c.Free && c.Id != me && c.Id.Length > 0 && ColonyRules.Distance(at, c.At) <= FreeTimeRules.ChatRange)
                .OrderBy(c => ColonyRules.Distance(at, c.At))
                .Select(c => c.Id)
                .ToList();

        /// <summary>Those to ask: the nearest Tries of Partners.</summary>
        public static List<string> ToAsk(string me, GroundPoint at, IEnumerable<ChatCandidate> others)
            => Partners(me, at, others).Take(Tries).ToList();

        /// <summary>The names for a line of speech: "a, b or c", "a or b", or a single name.</summary>
        public static string Names(IList<string> names)
        {
            // Null or empty input gives "nobody". Three names a, b and c join as "a, b or c", and
            // two join as "a or b".
            if (names == null || names.Count == 0) return "nobody";
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.Take(names.Count - 1)) + " or " + names[names.Count - 1];
        }

        /// <summary>
        /// For two distinct ids exactly one side gets true, so only one settler approaches. Equal
        /// ids give false to both, and null counts as empty.
        /// </summary>
        public static bool Asks(string me, string other)
            => string.CompareOrdinal(me ?? "", other ?? "") < 0;

        /// <summary>Spots between two who find each other: the meeting at the centre, then one at each
        /// place in turn, facing the other.</summary>
        public static List<ChatMeeting> Meetings(GroundPoint a, GroundPoint b)
        {
            // The central meeting's two points are ChatGap apart, so dividing their offset by
            // ChatGap gives the unit direction from a to b.
            var mid = Meeting(a, b);
            float dx = (mid.Second.X - mid.First.X) / FreeTimeRules.ChatGap;
            float dz = (mid.Second.Z - mid.First.Z) / FreeTimeRules.ChatGap;
            float apart = FreeTimeRules.ChatGap;
            // After the centre come one spot with a in place and its partner ChatGap toward b, and
            // one spot with b in place. For a at (0,0) and b at (10,0) these are (0,0)-(1.3,0) and
            // (8.7,0)-(10,0).
            return new List<ChatMeeting>
            {
                mid,
                new ChatMeeting(a, new GroundPoint(a.X + dx * apart, a.Z + dz * apart)),
                new ChatMeeting(new GroundPoint(b.X - dx * apart, b.Z - dz * apart), b),
            };
        }

        /// <summary>
        /// False once the settler stands within 0.3 of the spot, meaning no travel is needed.
        /// </summary>
        public static bool NeedsRoom(GroundPoint spot, GroundPoint settler)
            => ColonyRules.Distance(spot, settler) > StandsThereWithin;

        /// <summary>True when neither end lands within HeldSeatClearance of a held seat.</summary>
        public static bool ClearOfHeldSeats(ChatMeeting meeting, IEnumerable<GroundPoint> heldSeats)
        {
            foreach (var seat in heldSeats ?? Enumerable.Empty<GroundPoint>())
            {
                // The comparison is strict, so an end exactly 3 from a seat still counts as clear;
                // a null list is clear.
                if (ColonyRules.Distance(meeting.First, seat) < HeldSeatClearance ||
                    ColonyRules.Distance(meeting.Second, seat) < HeldSeatClearance)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ClearOfFires(ChatMeeting meeting, IEnumerable<FireRing> fires)
            => StandPlace.ClearOfFires(meeting.First.X, meeting.First.Z, fires, 1.5f)
            && StandPlace.ClearOfFires(meeting.Second.X, meeting.Second.Z, fires, 1.5f);

        public static bool ClearOfDoors(ChatMeeting meeting, IEnumerable<GroundPoint> doors)
        {
            foreach (var door in doors ?? Enumerable.Empty<GroundPoint>())
            {
                // Same rule as for held seats, using DoorClearance.
                if (ColonyRules.Distance(meeting.First, door) < DoorClearance ||
                    ColonyRules.Distance(meeting.Second, door) < DoorClearance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Height of a meeting: 2 takes theirs, 1 takes mine, anything else the average.</summary>
        public static float MeetingHeight(int meeting, float myHeight, float theirHeight)
        {
            switch (meeting)
            {
                case 2: return theirHeight;
                case 1: return myHeight;
                // Any other value, including 0, takes the average: heights 2 and 4 give 3.
                default: return (myHeight + theirHeight) / 2f;
            }
        }

        /// <summary>Height a settler stands at during a chat meeting.</summary>
        public static float SpotHeight(int meeting, bool first, float myHeight, float theirHeight)
        {
            switch (meeting)
            {
                case 2: return theirHeight;
                case 1: return myHeight;
                // Unlike MeetingHeight, the default keeps each end at its own settler's height,
                // with first taking mine.
                default: return first ? myHeight : theirHeight;
            }
        }

        /// <summary>
        /// Returns two points ChatGap apart, centred on the midpoint along the line from a to b,
        /// with First toward a. For a at (0,0) and b at (10,0) they are (4.35,0) and (5.65,0).
        /// Coincident settlers use +X so the division stays finite.
        /// </summary>
        public static ChatMeeting Meeting(GroundPoint a, GroundPoint b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float apart = (float)Math.Sqrt(dx * dx + dz * dz);
            if (apart < 0.01f)
            {
                dx = 1f;
                dz = 0f;
                apart = 1f;
            }
            dx /= apart;
            dz /= apart;

            float mx = (a.X + b.X) / 2f, mz = (a.Z + b.Z) / 2f;
            float gap = FreeTimeRules.ChatGap / 2f;
            return new ChatMeeting(
                new GroundPoint(mx - dx * gap, mz - dz * gap),
                new GroundPoint(mx + dx * gap, mz + dz * gap));
        }
    }
}
