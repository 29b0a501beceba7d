/*
 * Decides where a sheltering settler goes and where he stands. ChooseRefuge picks a hut by
 * distance, threat, chaser and, when loads are given, queue and free room. Spot then puts him on
 * one of six points fanned round that hut's chest towards its door, preferring points clear of the
 * door lane and landing and spreading settlers by a hash of their id. WayIn gives points to stand
 * on to get past a door, and Room counts how many the hut holds. Everything is static; the Func
 * arguments bring the world checks in.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Indoor Rest: a place to rest beside a hearth, and which hut to shelter in.
    public static class IndoorRules
    {
        /// <summary>
        /// The six spots lie 1.2 m from the chest, spread across 75 degrees either side of the
        /// bearing to the door, which makes a 150-degree fan.
        /// </summary>
        public const float SpotDistance   = 1.2f;
        public const int   SpotCount      = 6;
        public const double SpotFanDegrees = 75;

        // The lane from a door to the chest behind it: a way to get to the bed, not a place to stop.
        public const float LaneLength = 2f;
        /// <summary>
        /// These clearances divide the distances in Clearness. A spot exactly LaneClearance from
        /// the lane, DoorClearance from the door and LandingClearance from the point StepLanding
        /// metres inside scores 1, which counts as clear.
        /// </summary>
        public const float LaneClearance = 0.8f;
        public const float StepLanding = 1.5f;
        public const float DoorClearance = 1.5f;
        public const float LandingClearance = 1.3f;
        public const double SkipSeconds = 300;

        // The night status tracks what the body is doing.
        public static string NightStatus(bool lying)
        {
            return lying ? "$vc_status_sleeping" : "$vc_status_resting_night";
        }

        public static bool IsNightStatus(string status)
        {
            return status == "$vc_status_sleeping" || status == "$vc_status_resting_night";
        }

        // Far enough in from the door to settle.
        public static bool RoomToSettle(float fromDoor) { return fromDoor >= SettleDoorClearance; }
        /// <summary>
        /// Inside means on the hut's own ground, with no wall between him and the chest, and at
        /// least 1.5 m from the door. RoomToSettle asks for the larger 2.5 m.
        /// </summary>
        public static bool WithinWalls(bool onItsGround, bool wallToChest, float fromDoor)
        {
            return onItsGround && !wallToChest && fromDoor >= DoorClearance;
        }

        public const float GiveUpSeconds = 45f;
        public const float SettleAnywhereSeconds = 8f;
        public const float SpotProgress = 0.3f;
        public const float SettleDoorClearance = 2.5f;
        public const float DoorClear = 6f;
        public const float BesideDoor = 1f;
        public const float QueueMetres = 5f;
        public const float MaxDetour = 20f;
        // How much further in each try at getting past the door goes.
        static readonly float[] WayInMore = new[] { 0.5f, 1.2f, 1.9f };

        /// <summary>
        /// The dot product is how far the monster stands along outward from the door, and it may be
        /// up to 1 m on the inner side. Example: door at the origin, outward (1,0), monster at
        /// (-0.5, 2): along is -0.5 and the distance is about 2.06, so it is at the door.
        /// </summary>
        public static bool AtTheDoor(GroundPoint monster, GroundPoint door,
                                     GroundPoint outward, bool monsterInside)
        {
            return !monsterInside
                && (monster.X - door.X) * outward.X + (monster.Z - door.Z) * outward.Z >= -BesideDoor
                && ColonyRules.Distance(monster, door) <= DoorClear;
        }

        /// <summary>
        /// He stays only while a monster outside is at the door and he has more than half his
        /// health; at exactly 0.5 he leaves.
        /// </summary>
        public static bool LeavesAfterHit(bool monsterInside, bool atTheDoor, float health01)
        {
            return monsterInside || !atTheDoor || health01 <= 0.5f;
        }

        /// <summary>
        /// The checks run in priority order, so a settler fleeing at night during a raid gets
        /// Attack.
        /// </summary>
        public static IndoorReason Reason(bool fleeing, bool raidAtColony,
                                          bool shelterInRaids, bool night, bool indoorsAtNight)
        {
            if (fleeing) return IndoorReason.Attack;
            if (raidAtColony && shelterInRaids) return IndoorReason.Raid;
            if (night && indoorsAtNight) return IndoorReason.Night;
            return IndoorReason.None;
        }

        public static bool RaidCovers(GroundPoint raid, float range, GroundPoint spot, float spotHeight)
        {
            return spotHeight <= 3000f && ColonyRules.Distance(raid, spot) < range;
        }

        // Which hut to run to. The one he's already heading for (or in) wins, then his own; otherwise
        // the nearest usable one — never one the threat is closer to than he is. With loads known, a
        // hut within MaxDetour of the nearest is picked by distance plus QueueMetres for each one on
        // the way there, and a hut with room always beats a full one.
        public static int ChooseRefuge(IReadOnlyList<Refuge> huts, string ownId, GroundPoint me, GroundPoint? threat,
                                       Func<string, bool> skip = null, string current = null,
                                       Func<string, RefugeLoad> load = null, Chaser? chaser = null,
                                       Func<string, bool> standsIn = null)
        {
            // own and any are indices into huts, and -1 means none. best is the nearest passing
            // distance, and the load pass measures MaxDetour from it.
            int own = -1;
            int any = -1;
            float best = float.MaxValue;
            // Holds the distance for each hut that passed every filter, and -1 for one that did
            // not; the second pass reads only these.
            var wasHowFarOff = new float[huts.Count];
            for (int i = 0; i < huts.Count; i++)
            {
                wasHowFarOff[i] = -1f;
                var hut = huts[i];
                if (!hut.Usable) continue;
                if (skip != null && skip(hut.Id)) continue;
                float d = ColonyRules.Distance(me, hut.Chest);
                if (threat.HasValue && ColonyRules.Distance(hut.Chest, threat.Value) < d) continue;
                // He won't run to a hut the chaser gets to before him — unless he already stands in it.
                if (chaser.HasValue && !DoorRace.GetsIn(me, hut, chaser.Value,
                    string.IsNullOrEmpty(current) || hut.Id != current ? 1f : 0f)
                    && (standsIn == null || !standsIn(hut.Id))) continue;
                // A hut he's on his way to (or in) is kept.
                if (!string.IsNullOrEmpty(current) && hut.Id == current) return i;
                // The current hut is returned only after it passes the usable, skip, threat and
                // chaser checks. Otherwise his own hut wins after the loop, however far away it
                // is.
                if (!string.IsNullOrEmpty(ownId) && hut.Id == ownId) own = i;
                wasHowFarOff[i] = d;
                if (d < best) { any = i; best = d; }
            }
            if (own >= 0) return own;
            if (load == null || any < 0) return any;   // no loads — the nearest one

            // Now what he'd share: distance plus the number already on the way, within MaxDetour
            // of the nearest.
            int pick = -1;              // with room — and a queue has none
            bool picked = false;
            float bestScore = float.MaxValue;
            float bestOff = float.MaxValue;
            for (int i = 0; i < huts.Count; i++)
            {
                float off = wasHowFarOff[i];
                if (off < 0) continue;
                // Example: with the nearest hut at 10 m, anything past 30 m drops out. The nearest
                // hut itself always passes, so pick ends at 0 or above.
                if (off > best + MaxDetour) continue;
                var there = load(huts[i].Id);
                // A Room of zero or less sets no limit.
                bool room = !(huts[i].Room > 0 && there.Taken >= huts[i].Room);
                // Example: the nearest hut, 10 m off with 4 on the way, scores 10 + 5 × 4 = 30. A
                // hut 25 m off with nobody on the way scores 25 and wins if both have room.
                float score = off + QueueMetres * Math.Max(0, there.OnTheWay);
                // Room beats no room — a full hut is the last thing he picks, never the first.
                if (pick < 0 || (room == picked ? score < bestScore || score == bestScore && off < bestOff
                                                : room))
                {
                    // A hut is taken when it is the first seen, when it has room and the held pick
                    // has none, or when both match on room and it scores lower; on an equal score,
                    // the shorter distance wins.
                    pick = i;
                    picked = room;
                    bestScore = score;
                    bestOff = off;
                }
            }
            return pick;
        }

        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId)
        {
            return Spot(chest, door, inward, settlerId, null);
        }

        // A spot the hut takes, or else the point towards the door.
        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId,
                                       Func<GroundPoint, bool> hutTakes)
        {
            // The fallbacks run in order: a slot the hut takes, then the point towards the door,
            // then a slot picked with no check at all.
            if (TryPick(chest, door, inward, settlerId, hutTakes, out var spot)) return spot;
            var camp = TowardsDoor(chest, door);
            return hutTakes(camp) ? camp : Spot(chest, door, inward, settlerId, null);
        }

        // As above, but when the hut takes none of them, a spot clear of the fires; null when there
        // is none.
        public static GroundPoint? Spot(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId,
                                        Func<GroundPoint, bool> hutTakes, Func<GroundPoint, bool> clearOfFires)
        {
            // A null result tells the caller there is no spot clear of the fires either.
            if (TryPick(chest, door, inward, settlerId, hutTakes, out var spot)) return spot;
            var camp = TowardsDoor(chest, door);
            if (hutTakes(camp)) return camp;
            if (clearOfFires == null)
                return Spot(chest, door, inward, settlerId, null);
            if (TryPick(chest, door, inward, settlerId, clearOfFires, out spot)) return spot;
            if (!clearOfFires(camp)) return null;   // nowhere clear — he waits outside
            return camp;
        }

        // Where to stand to get in past a door: further in each try, the first that fits.
        public static GroundPoint WayIn(GroundPoint door, GroundPoint inward, float stopShort,
                                        Func<GroundPoint, bool> fits)
        {
            // The first try is kept for when none fits. Example: stopShort 0.5 gives 3.5, 4.2 and
            // 4.9 m in from the door.
            var guess = default(GroundPoint);
            for (int i = 0; i < WayInMore.Length; i++)
            {
                float t = SettleDoorClearance + stopShort + WayInMore[i];
                var spot = new GroundPoint(door.X + inward.X * t, door.Z + inward.Z * t);
                if (i == 0) guess = spot;
                if (fits == null || fits(spot)) return spot;
            }
            return guess;   // none fits — the nearest try
        }

        static bool TryPick(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId,
                            Func<GroundPoint, bool> takes, out GroundPoint spot)
        {
            // The first pass counts the fully clear slots the check allows and keeps the clearest
            // allowed one as a fallback. The second pass takes the clear slot numbered by the hash
            // modulo their count. Example: three clear slots and a remainder of 2 pick the third,
            // so each id keeps the same spot.
            uint h = StableHash(settlerId);
            int ranked = 0, clearOnes = -1;
            float bestClearness = float.MinValue;
            var affords = new bool[SpotCount];
            for (int i = 0; i < SpotCount; i++)
            {
                affords[i] = takes == null || takes(SpotAt(chest, door, i));
                if (!affords[i]) continue;
                float c = Clearness(SpotAt(chest, door, i), door, inward);
                if (c >= 1f) ranked++;
                if (c > bestClearness) { bestClearness = c; clearOnes = i; }
            }
            spot = default(GroundPoint);
            if (clearOnes < 0) return false;

            spot = SpotAt(chest, door, clearOnes);
            if (ranked == 0) return true;                 // none fully clear: the best one, whatever it is
            int pick = (int)(h % (uint)ranked);
            for (int i = 0; i < SpotCount; i++)
            {
                var candidate = SpotAt(chest, door, i);
                if (!affords[i]) continue;
                if (Clearness(candidate, door, inward) < 1f) continue;
                if (pick-- == 0) { spot = candidate; return true; }
            }
            return true;
        }

        public static StandAsk ShelterAsk(Vec3 chest, Vec3 spot, IEnumerable<FireRing> fires)
        {
            return new StandAsk { Anchor = chest, Ground = StandOn.AsGiven, Candidates = new[] { spot },
                                  Fires = fires, FireGap = LaneClearance, Body = StandBody.AmongFurniture,
                                  WallFrom = chest };
        }

        // How many will fit: the spots the hut takes, and never fewer than one.
        public static int Room(GroundPoint chest, GroundPoint door, Func<GroundPoint, bool> hutTakes)
        {
            // A null check counts all six slots.
            int here = 0;
            for (int i = 0; i < SpotCount; i++)
                if (hutTakes == null || hutTakes(SpotAt(chest, door, i))) here++;
            return Math.Max(1, here);
        }

        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, string settlerId)
        {
            return SpotAt(chest, door, (int)(StableHash(settlerId) % (uint)SpotCount));
        }

        // A point from the chest towards the door: LaneClearance, or half way if the door is closer.
        static GroundPoint TowardsDoor(GroundPoint chest, GroundPoint door)
        {
            // Example: a door 1 m away gives t = min(0.8, 0.5) / 1 = 0.5, half way; a door 4 m
            // away gives 0.8 / 4 = 0.2, which is 0.8 m out.
            float distanceToDoor = ColonyRules.Distance(chest, door);
            if (distanceToDoor < 0.01f) return chest;
            float t = Math.Min(LaneClearance, distanceToDoor / 2) / distanceToDoor;
            return new GroundPoint(chest.X + (door.X - chest.X) * t, chest.Z + (door.Z - chest.Z) * t);
        }

        // Six points round the chest, fanned evenly across SpotFanDegrees either side of the bearing
        // to the door.
        static GroundPoint SpotAt(GroundPoint chest, GroundPoint door, int slot)
        {
            // The step is 30 degrees, so the slots sit at -75, -45, -15, 15, 45 and 75 degrees
            // from the bearing to the door.
            const int SideTurns = 6;
            double half = SpotFanDegrees * Math.PI / 180.0;
            double step = 2 * half / (SideTurns - 1);
            double toDoor = Math.Atan2(door.Z - chest.Z, door.X - chest.X) - half + slot * step;
            return new GroundPoint(chest.X + (float)(Math.Cos(toDoor) * SpotDistance),
                                   chest.Z + (float)(Math.Sin(toDoor) * SpotDistance));
        }

        // How clear a spot is of the lane, the door and the landing inside it; 1 or more is clear.
        static float Clearness(GroundPoint spot, GroundPoint door, GroundPoint inward)
        {
            // The weakest ratio decides. Example: a spot 0.4 m from the lane scores 0.5 and is not
            // clear, however far it is from the door.
            var head = new GroundPoint(door.X + inward.X * StepLanding, door.Z + inward.Z * StepLanding);
            return Math.Min(FromLane(spot, door, inward) / LaneClearance,
                            Math.Min(ColonyRules.Distance(spot, door) / DoorClearance,
                                     ColonyRules.Distance(spot, head) / LandingClearance));
        }

        static float FromLane(GroundPoint point, GroundPoint door, GroundPoint inward)
        {
            // The projection is clamped to 0..LaneLength, so a point behind the door measures to
            // the door and a point past 2 m measures to the lane's end. The result reads in metres
            // only when inward has length one.
            float px = point.X - door.X, pz = point.Z - door.Z;
            float along = Math.Max(0f, Math.Min(LaneLength, px * inward.X + pz * inward.Z));
            float dx = px - inward.X * along, dz = pz - inward.Z * along;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        static uint StableHash(string text)
        {
            unchecked
            {
                uint h = 2166136261;   // FNV-1a: stable across runs, unlike string.GetHashCode
                foreach (char c in text ?? "") { h ^= c; h *= 16777619; }
                return h;
            }
        }
    }
}
