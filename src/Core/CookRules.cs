/*
 * Holds the cook's decisions as pure functions of the state passed in: which station to work and
 * where to stand, how many hot meals to keep, which raw food goes next, what a fire needs and how
 * the gathering trips run. None of them keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Cooking, decided rather than mined.
    public static class CookRules
    {
        // How near a cook inside has to be to a station inside to work it.
        public const float InsideWorkReach = 3f;

        // Bands for the spots around a station inside.
        public const float InsideSpotNear = 1f, InsideSpotFar = 1.8f;
        public const float StationSkipSeconds = 60f;
        public const int   VaryLast = 3;
        public const float HallLoadSeconds = 30f;
        public const float CatchSeconds = 5f;
        public const float PlanAgainSeconds = 3f;
        public const float TripSeconds = 90f;
        public const float SlotSyncTimeout = 10f;
        public const float GatherSeconds = 30f;

        public static bool MayWorkStation(bool stationInside, bool cookInside, float distance)
        {
            // A station outside may always be worked. One inside needs the cook inside and within
            // 3 m.
            return !stationInside || (cookInside && distance <= InsideWorkReach);
        }

        // Every fire ring but the ones the station stands in.
        public static IEnumerable<FireRing> FiresBut(IEnumerable<FireRing> fires, Vec3 station)
        {
            // A negative radius counts as zero. The sequence is lazy, so it is read again on every
            // pass.
            if (fires == null) yield break;
            foreach (var ring in fires)
            {
                float dx = station.X - ring.X, dz = station.Z - ring.Z;
                if (Math.Sqrt(dx * dx + dz * dz) > Math.Max(0, ring.Radius)) yield return ring;
            }
        }

        // Where to stand at a station inside, clear of the other fires and the doors.
        public static StandAsk InsideAsk(Vec3 station, IList<Vec3> spots, IEnumerable<FireRing> otherFires,
                                         IEnumerable<Vec3> doors)
        {
            return new StandAsk { Anchor = station, Ground = StandOn.AsGiven, Candidates = spots,
                                  Fires = otherFires, FireGap = 0.8f, Doors = doors, DoorGap = 1.3f,
                                  Body = StandBody.AmongFurniture };
        }

        // Spots round a station, facing the middle of the hall: five bearings, three distances each.
        public static IReadOnlyList<Vec3> InsideSpots(Vec3 station, Vec3 middle)
        {
            float vx = middle.X - station.X, vz = middle.Z - station.Z;
            float len = (float)Math.Sqrt(vx * vx + vz * vz);
            // A station at the middle has no direction, so the spots face +Z.
            if (len < 0.01f) { vx = 0f; vz = 1f; }
            else { vx /= len; vz /= len; }

            var spots = new List<Vec3>();
            // The spots go bearing by bearing: 0 degrees first at 1, 1.4 and 1.8 m, then ±35 and
            // ±70, fifteen spots in all.
            foreach (float degrees in new[] { 0f, 35f, -35f, 70f, -70f })
            {
                double a = degrees * Math.PI / 180.0;
                float dx = (float)(vx * Math.Cos(a) - vz * Math.Sin(a));
                float dz = (float)(vx * Math.Sin(a) + vz * Math.Cos(a));
                foreach (float trench in new[] { 1f, 1.4f, InsideSpotFar })
                    spots.Add(new Vec3(station.X + dx * trench, station.Y, station.Z + dz * trench));
            }
            return spots;
        }

        // How many hot meals there should be in the hall: one per settler, plus two.
        public static int HotTarget(int settlers) { return Math.Max(0, settlers) + 2; }

        // Roast until the hall holds the target.
        public static bool ShouldRoast(int hotInHall, int settlers) { return hotInHall < HotTarget(settlers); }

        // What to cook from the spare: the lowest cooked value the station takes, skipping what
        // was cooked in the last VaryLast runs when there's anything else.
        public static RawFood NextRaw(IEnumerable<RawFood> spare, ICollection<string> stationTakes, IReadOnlyList<string> cookedLately)
        {
            if (spare == null || stationTakes == null) return null;
            var left = spare.Where(r => r != null && r.Spare > 0 && stationTakes.Contains(r.Item))
                            .OrderBy(r => r.CookedValue).ThenBy(r => r.Item, StringComparer.Ordinal).ToList();
            if (left.Count == 0) return null;

            // Only the tail of cookedLately is read. Example: [A, B, C, D] gives [B, C, D]. The
            // cheapest kind whose cooked result is not among them wins; if every one is, the
            // cheapest kind overall.
            var lately = cookedLately == null ? new List<string>() : cookedLately.Skip(Math.Max(0, cookedLately.Count - VaryLast)).ToList();
            return left.FirstOrDefault(r => !lately.Contains(r.Cooked)) ?? left[0];
        }

        public static bool HoldsDone(bool stationInMeadHall, bool hallHasCook)
        {
            return stationInMeadHall && hallHasCook;
        }

        // Without a hall in sight, the last known answer holds while the hall may still be loading.
        public static bool HoldsWithoutHall(bool lastKnown, float secondsSinceLoaded)
        {
            return lastKnown && secondsSinceLoaded < HallLoadSeconds;
        }

        /// <summary>
        /// The wait start moves to now until the hall area is ready.
        /// </summary>
        public static float HallWaitFrom(float waitingSince, bool hallAreaReady, float now)
        {
            return hallAreaReady ? waitingSince : now;
        }

        public static bool FireBurns(bool gameSaysLit, bool hasHearth, bool hearthHasFuel)
        {
            return gameSaysLit && (!hasHearth || hearthHasFuel);
        }

        /// <summary>
        /// Unknown fuel always gives WontBurn unless the fire is lit. Example: fuel left and fed 3
        /// s ago gives Catching, while 6 s ago gives WontBurn. The default sinceFed never counts as
        /// catching.
        /// </summary>
        public static FireNeed Need(bool lit, bool fuelKnown, float fuelHave, float sinceFed = float.PositiveInfinity)
        {
            if (lit) return FireNeed.Burns;
            if (fuelKnown && fuelHave <= 0f) return FireNeed.Fuel;
            if (fuelKnown && sinceFed < CatchSeconds) return FireNeed.Catching;
            return FireNeed.WontBurn;
        }

        /// <summary>
        /// WontBurn and anything else rank -1.
        /// </summary>
        public static int PutOnRank(FireNeed need)
        {
            switch (need)
            {
                case FireNeed.Fuel:
                case FireNeed.Catching:
                    return 1;
                case FireNeed.Burns:
                    return 0;
            }
            return -1;
        }

        // The first station that takes the spare: one that burns, then one short of fuel, then one
        // catching.
        public static int BreakfastStation(IReadOnlyList<FireNeed> needs, IReadOnlyList<bool> takesSpare)
        {
            // The list is searched once per need, so a burning station at any index wins over
            // fuel-short ones, and only the first index counts. Only indices both lists have are
            // read.
            if (needs == null || takesSpare == null) return -1;
            foreach (var need in new[] { FireNeed.Burns, FireNeed.Fuel, FireNeed.Catching })
                for (int i = 0; i < needs.Count && i < takesSpare.Count; i++)
                    if (takesSpare[i] && needs[i] == need) return i;
            return -1;
        }

        public static bool NeedsFuel(bool lit, int freeSlots, int uncooked)
        {
            return !lit && (freeSlots > 0 || uncooked > 0);
        }

        /// <summary>
        /// failedAt is the last failed plan; he plans again once 3 s have passed since.
        /// </summary>
        public static bool MayPlan(float now, float failedAt)
        {
            return now - failedAt >= PlanAgainSeconds;
        }

        public static bool HasFreeTime(string status, int onTheFire)
        {
            return onTheFire == 0 && (status == "$vc_status_cook_ready" || status == "$vc_status_cook_list_ready");
        }

        public static bool TripOver(float sinceStarted)
        {
            return sinceStarted >= TripSeconds;
        }

        // More goes on once the slots show what was sent, or after a timeout.
        public static bool MayAddMore(int filledNow, int filledExpected, float sinceSent)
        {
            return filledNow >= filledExpected || sinceSent >= SlotSyncTimeout;
        }

        public static bool KeepGathering(int owed, float sinceTakeOff)
        {
            return owed > 0 && sinceTakeOff < GatherSeconds;
        }

        public static int Load(int carryCapacity, int freeSlots, int spare)
        {
            // This is the smallest of the three, never below zero. Example: capacity 10, 4 free
            // slots and 7 spare give 4.
            return Math.Max(0, Math.Min(carryCapacity, Math.Min(freeSlots, spare)));
        }

        public static bool TakeMoreOff(int carried, int carryCapacity, bool anotherDone, float distance)
        {
            // He takes more off only when another station is done, he has room and it is within 8
            // m.
            return anotherDone && carried < carryCapacity && distance <= 8f;
        }

        public static GatherStep Gather(bool there, bool stuck, float distance)
        {
            if (there) return GatherStep.PickUp;
            if (!stuck) return GatherStep.Walk;
            // When stuck, he picks up from where he stands if MoveRules.DeliverFromHere allows it
            // at this distance, and otherwise gives up.
            return MoveRules.DeliverFromHere(true, distance) ? GatherStep.PickUp : GatherStep.GiveUp;
        }
    }
}
