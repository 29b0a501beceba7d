using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>One of the colony's shelters, for where an indoors colonist stands: the storage at
    /// its centre, its door and the heading from the door into it.</summary>
    public struct Refuge
    {
        /// <summary>
        /// Without a door, the door is taken to be the storage itself.
        /// </summary>
        public Refuge(string id, GroundPoint chest, bool usable) : this(id, chest, usable, chest) { }

        /// <summary>
        /// An inward of zero makes the lane and the landing collapse onto the door.
        /// </summary>
        public Refuge(string id, GroundPoint chest, bool usable, GroundPoint door) : this(id, chest, usable, door, new GroundPoint(0f, 0f)) { }

        public Refuge(string id, GroundPoint chest, bool usable, GroundPoint door, GroundPoint inward)
        {
            // A null id is stored as empty, so comparisons with it never throw.
            Id = id ?? "";
            Chest = chest;
            Usable = usable;
            Door = door;
            Inward = inward;
        }

        public string Id { get; }
        public GroundPoint Chest { get; }
        /// <summary>Whether anyone could still settle there.</summary>
        public bool Usable { get; }
        /// <summary>
        /// The door of the refuge. Defaults to the storage, so a refuge asked without its door
        /// costs nothing.
        /// </summary>
        public GroundPoint Door { get; }
        /// <summary>
        /// The heading from the doorway into the hut. Zero when nobody asks which side the door is on.
        /// </summary>
        public GroundPoint Inward { get; }
    }

    /// <summary>
    /// Where a colonist who belongs indoors goes: why they are indoors, which refuge they take,
    /// and the spot they stand on inside it.
    /// </summary>
    public static class IndoorRules
    {
        /// <summary>
        /// How a colonist picks their spot for the night: among this many evenly spaced around
        /// the hut's storage, skipping what is taken.
        /// </summary>
        public const float SpotDistance = 1.2f;
        /// <summary>
        /// The spots are spread across the fan, not round the whole circle: with 75 degrees either
        /// side, the six lie 30 degrees apart.
        /// </summary>
        public const int SpotCount = 6;

        /// <summary>How far either side of facing the door the chosen spots are spread.</summary>
        public const double SpotFanDegrees = 75.0;

        /// <summary>How far the lane runs from the door into the hut.</summary>
        public const float LaneLength = 2f;

        /// <summary>How close to the lane a spot may lie.</summary>
        public const float LaneClearance = 0.8f;

        /// <summary>The distance from the door inwards to the landing.</summary>
        public const float StepLanding = 1.5f;

        /// <summary>How close to the door someone inside may stand.</summary>
        public const float DoorClearance = 1.5f;

        /// <summary>How close to the landing a spot may lie.</summary>
        public const float LandingClearance = 1.3f;

        /// <summary>
        /// SkipSeconds, GiveUpSeconds, SettleAnywhereSeconds and SpotProgress are not read by this
        /// class.
        /// </summary>
        public const double SkipSeconds = 300.0;

        public const float GiveUpSeconds = 45f;

        public const float SettleAnywhereSeconds = 8f;

        public const float SpotProgress = 0.3f;

        /// <summary>How far from the door a colonist must be to count as having room to settle.</summary>
        public const float SettleDoorClearance = 2.5f;

        /// <summary>How far from its door a monster counts as being at it.</summary>
        public const float DoorClear = 6f;

        /// <summary>How far inside the doorway a monster may stand and still count as at the door.</summary>
        public const float BesideDoor = 1f;

        /// <summary>
        /// Why a colonist is indoors: an attack before a raid, a raid before the night.
        /// </summary>
        public static IndoorReason Reason(bool fleeing, bool raidAtColony, bool shelterInRaids,
            bool night, bool indoorsAtNight) =>
            fleeing ? IndoorReason.Attack :
            raidAtColony && shelterInRaids ? IndoorReason.Raid :
            night && indoorsAtNight ? IndoorReason.Night :
            IndoorReason.None;

        /// <summary>
        /// Whether a raid is within range of a spot that does not stand too high up.
        /// </summary>
        public static bool RaidCovers(GroundPoint raid, float range, GroundPoint spot, float spotHeight) =>
            spotHeight <= 3000f && ColonyRules.Distance(raid, spot) < range;

        /// <summary>
        /// The check is inclusive: a colonist exactly 2.5 from the door has room to settle.
        /// </summary>
        public static bool RoomToSettle(float fromDoor) => fromDoor >= SettleDoorClearance;

        /// <summary>
        /// Whether someone is inside the storage's own walls: on the ground the storage stands on,
        /// with no wall between them and it, and clear of the door.
        /// </summary>
        public static bool WithinWalls(bool onItsGround, bool wallToChest, float fromDoor) =>
            onItsGround && !wallToChest && fromDoor >= DoorClearance;

        /// <summary>Whether a monster outside stands at the door: not far inside its line and near enough to it.</summary>
        public static bool AtTheDoor(GroundPoint monster, GroundPoint door, GroundPoint outward, bool monsterInside) =>
            !monsterInside &&
            (monster.X - door.X) * outward.X + (monster.Z - door.Z) * outward.Z >= -BesideDoor &&
            ColonyRules.Distance(monster, door) <= DoorClear;

        /// <summary>Whether a colonist hit at their spot leaves it: when the monster is inside, when it is
        /// not at the door, or at half health or less.</summary>
        public static bool LeavesAfterHit(bool monsterInside, bool atTheDoor, float health01) =>
            monsterInside || !atTheDoor || health01 <= 0.5f;

        /// <summary>
        /// The refuge to take among the usable ones not skipped and not nearer the threat than to
        /// the colonist: the current one at once, otherwise the colonist's own, otherwise the
        /// nearest. -1 when none is left.
        /// </summary>
        public static int ChooseRefuge(IReadOnlyList<Refuge> huts, string ownId, GroundPoint me,
            GroundPoint? threat, Func<string, bool> skip = null, string current = null)
        {
            int best = -1, own = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < huts.Count; i++)
            {
                var refuge = huts[i];
                if (!refuge.Usable || (skip != null && skip(refuge.Id))) continue;
                float distance = ColonyRules.Distance(me, refuge.Chest);
                // A refuge nearer the threat than the colonist is skipped, even when it is the
                // current one or their own.
                if (threat != null && ColonyRules.Distance(refuge.Chest, (GroundPoint)threat) < distance) continue;
                // The current refuge is returned at once, ahead of the colonist's own.
                if (!string.IsNullOrEmpty(current) && refuge.Id == current) return i;
                if (!string.IsNullOrEmpty(ownId) && refuge.Id == ownId) own = i;
                if (distance < bestDistance) { best = i; bestDistance = distance; }
            }
            // The colonist's own refuge is preferred over the nearest; with neither, the result is
            // -1.
            return own < 0 ? best : own;
        }

        /// <summary>The settler's own spot without asking what the hut takes: see
        /// <see cref="Spot(GroundPoint, GroundPoint, GroundPoint, string, Func{GroundPoint, bool})"/>.</summary>
        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId) =>
            Spot(chest, door, inward, settlerId, null);

        /// <summary>
        /// The settler's own spot for the night: among the six evenly spaced around the
        /// shelter's storage and facing its door, those the hut takes and that lie clear of
        /// the lane, the door and the landing; the stable hash of the id picks among them.
        /// </summary>
        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, GroundPoint inward, string settlerId,
            Func<GroundPoint, bool> hutTakes)
        {
            uint hash = StableHash(settlerId);
            int total = 0, first = -1;
            float most = float.MinValue;
            var taken = new bool[SpotCount];
            for (int slot = 0; slot < SpotCount; slot++)
            {
                // Without a hutTakes test every slot counts as taken.
                taken[slot] = hutTakes == null || hutTakes(SpotAt(chest, door, slot));
                if (!taken[slot]) continue;
                float clearness = Clearness(SpotAt(chest, door, slot), door, inward);
                // Only fully clear spots count towards the hashed choice; first holds the clearest
                // one whatever its score.
                if (clearness >= 1f) total++;
                if (clearness > most) { most = clearness; first = slot; }
            }
            // A hut that takes no spot at all: the point eased from the storage towards the door,
            // or else the spot picked without asking the hut.
            if (first < 0)
            {
                var towards = TowardsDoor(chest, door);
                // This branch is reached only when hutTakes is set, since otherwise every slot is
                // taken.
                return hutTakes(towards) ? towards : Spot(chest, door, inward, settlerId);
            }
            // No spot fully clear: the clearest of those the hut takes.
            if (total == 0) return SpotAt(chest, door, first);
            // The hash picks the nth fully clear slot in slot order; with three clear slots, a
            // hash of 7 picks the second.
            int rest = (int)(hash % (uint)total);
            for (int slot = 0; slot < SpotCount; slot++)
            {
                var place = SpotAt(chest, door, slot);
                if (!taken[slot] || Clearness(place, door, inward) < 1f) continue;
                if (rest-- == 0) return place;
            }
            // Not reached once total is above zero, since the loop finds every clear slot it
            // counted.
            return SpotAt(chest, door, first);
        }

        /// <summary>The settler's slot by the hash of the id alone, without asking about clearance
        /// or what the hut takes.</summary>
        public static GroundPoint Spot(GroundPoint chest, GroundPoint door, string settlerId) =>
            SpotAt(chest, door, (int)(StableHash(settlerId) % (uint)SpotCount));

        /// <summary>
        /// The chest eased towards its door by at most <see cref="LaneClearance"/> and at most
        /// half the way.
        /// </summary>
        private static GroundPoint TowardsDoor(GroundPoint chest, GroundPoint door)
        {
            float length = ColonyRules.Distance(chest, door);
            // A storage standing on its door gives no direction, so the storage itself is
            // returned.
            if (length < 0.01f) return chest;
            // With a door 1 metre away, the point moves half the way, 0.5; with one 4 metres away,
            // it moves 0.8.
            float ease = Math.Min(LaneClearance, length / 2f) / length;
            return new GroundPoint(chest.X + (door.X - chest.X) * ease,
                chest.Z + (door.Z - chest.Z) * ease);
        }

        /// <summary>
        /// The point of a slot: <see cref="SpotCount"/> evenly spaced a <see cref="SpotDistance"/>
        /// out around the storage, spread <see cref="SpotFanDegrees"/> either side of facing
        /// the door.
        /// </summary>
        private static GroundPoint SpotAt(GroundPoint chest, GroundPoint door, int slot)
        {
            double toDoor = Math.Atan2(door.Z - chest.Z, door.X - chest.X);
            // Five steps of 30 degrees cover the 150 degree fan, so slots 0 and 5 lie on its
            // edges.
            double fan = SpotFanDegrees * Math.PI / 180.0, step = 2 * fan / (SpotCount - 1);
            double angle = toDoor - fan + slot * step;
            return new GroundPoint(chest.X + (float)(Math.Cos(angle) * SpotDistance),
                chest.Z + (float)(Math.Sin(angle) * SpotDistance));
        }

        /// <summary>
        /// How clear a spot lies, 1 or more being clear enough: the least of its distance from the
        /// lane against <see cref="LaneClearance"/>, from the door against <see cref="StepLanding"/>
        /// and from the landing against <see cref="LandingClearance"/>.
        /// </summary>
        private static float Clearness(GroundPoint spot, GroundPoint door, GroundPoint inward)
        {
            // The landing lies StepLanding along inward from the door; with inward of zero it is
            // the door itself.
            var landing = new GroundPoint(door.X + inward.X * StepLanding, door.Z + inward.Z * StepLanding);
            // Each distance is divided by its clearance, so the least ratio decides and 1 means
            // just clear.
            return Math.Min(FromLane(spot, door, inward) / LaneClearance,
                Math.Min(ColonyRules.Distance(spot, door) / StepLanding,
                    ColonyRules.Distance(spot, landing) / LandingClearance));
        }

        /// <summary>
        /// How far a point lies from the nearest point of the lane, which runs from the door
        /// <see cref="LaneLength"/> inwards.
        /// </summary>
        private static float FromLane(GroundPoint point, GroundPoint door, GroundPoint inward)
        {
            float x = point.X - door.X, z = point.Z - door.Z;
            // The nearest point of the lane is clamped to run from the door to LaneLength inside.
            float along = Math.Max(0f, Math.Min(LaneLength, x * inward.X + z * inward.Z));
            float dx = x - inward.X * along, dz = z - inward.Z * along;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>FNV-1a over an id, stable for the life of the colony.</summary>
        private static uint StableHash(string text)
        {
            // The same id always gives the same hash, so a settler keeps their slot from one night
            // to the next.
            uint hash = 0x811c9dc5;
            foreach (char c in text ?? "")
            {
                hash ^= c;
                hash *= 0x01000193;
            }
            return hash;
        }
    }
}
