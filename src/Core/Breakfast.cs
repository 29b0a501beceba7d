/*
 * Decides where villagers gather for breakfast and where each one stands. Chest picks which chest
 * with food to go to. Places and PlacesAt lay out evenly spaced rings of standing points around
 * it, and PlaceAsk wraps those points into a stand request. Arrange splits near and far villagers
 * into those served at once and those who queue, and Choose gives each villager the nearest free
 * place. Delay staggers villagers by a wait that stays the same for each id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public struct BreakfastChest
    {
        public BreakfastChest(string id, GroundPoint at, bool townHall, bool hasFood, bool storehouse = false,
            bool meadHall = false)
        {
            Id = id ?? "";
            At = at;
            TownHall = townHall;
            HasFood = hasFood;
            Storehouse = storehouse;
            MeadHall = meadHall;
        }

        public bool MeadHall { get; }
        public bool Storehouse { get; }
        public string Id { get; }
        public GroundPoint At { get; }
        public bool TownHall { get; }
        public bool HasFood { get; }
    }

    public static class Breakfast
    {
        public const float SeatNear = 8f;
        public const float Spread = 60f;
        public const float StandOut = 1.3f;
        public const float WaitOut = 2.5f;
        public const float StandApart = 1f;

        public static float Delay(string id)
        {
            // Runs 32-bit FNV-1a over the id's chars, so an id always gets the same delay and null
            // counts as empty; hash % 600 / 10 gives 0 to 59.9 in tenths.
            const uint offset = 2166136261;
            const uint mult = 16777619;
            var hash = offset;
            var s = id ?? "";
            foreach (var c in s)
                hash = (hash ^ c) * mult;
            return hash % 600u / 10f;
        }

        public static List<GroundPoint> Places(GroundPoint chest, int ring)
        {
            // Ring 0 or below stands at StandOut; any outer ring waits farther out at WaitOut.
            return PlacesAt(chest, ring <= 0 ? StandOut : WaitOut, ring);
        }

        public static StandAsk PlaceAsk(Vec3 chest, IList<Vec3> places, IEnumerable<FireRing> fires,
            IEnumerable<Vec3> doors)
        {
            // Want is at least 1 even when the place list is empty.
            return new StandAsk {
                Anchor = chest,
                Ground = StandOn.AsGiven,
                Candidates = places,
                Want = Math.Max(1, places.Count),
                Fires = fires,
                FireGap = 0.8f,
                Doors = doors,
                DoorGap = Breakfast.StandOut,
                Body = StandBody.AmongFurniture,
                WallFrom = chest
            };
        }

        public static List<GroundPoint> PlacesAt(GroundPoint chest, double radius, int ring)
        {
            // Places are spaced so neighbours sit at least 1 apart: with a half-chord of 0.5,
            // count = floor(pi / asin(0.5 / r)). Radius 1.3 gives 7 places and 2.5 gives 15; a
            // radius of 0.5 or less gives a single place.
            var arc = 0.5 / Math.Max(radius, 0.01);
            var count = arc >= 1 ? 1 : Math.Max(1, (int)Math.Floor(Math.PI / Math.Asin(arc)));
            // Outer rings are turned by half their own step.
            var offset = ring <= 0 ? 0 : Math.PI / count;
            var places = new List<GroundPoint>(count);
            for (var i = 0; i < count; i++)
            {
                var a = 2 * Math.PI * i / count + offset;
                places.Add(new GroundPoint(chest.X + (float)(Math.Cos(a) * radius), chest.Z + (float)(Math.Sin(a) * radius)));
            }

            return places;
        }

        /// <summary>
        ///     Those near are served at once and the far ones queue; when nobody is near, the far ones are served at
        ///     once instead and nobody queues.
        /// </summary>
        public static void Arrange<T>(List<T> near, List<T> far, out List<T> atHand, out List<T> queue)
        {
            if (near.Count == 0)
            {
                // The same list objects are handed back, not copied.
                atHand = far;
                queue = new List<T>();
                return;
            }

            atHand = near;
            queue = far;
        }

        /// <summary>
        ///     The free place whose ground is closest to the villager, or -1 when none is free and usable.
        /// </summary>
        public static int Choose(IReadOnlyList<GroundPoint> places, IReadOnlyList<bool> free, GroundPoint me)
        {
            var best = -1;
            var bestDistance = float.MaxValue;
            // Stops at the end of the shorter list; a tie keeps the earlier index because only a
            // strictly smaller distance replaces it.
            for (var i = 0; i < places.Count && i < free.Count; i++)
            {
                if (!free[i]) continue;
                var d = ColonyRules.Distance(places[i], me);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        ///     Of the chests with food: the mead hall's first, the storehouse second, then the nearest, a tie going
        ///     to the town hall's.
        /// </summary>
        public static string Chest(IEnumerable<BreakfastChest> chests, GroundPoint me)
        {
            // Distance is rounded to 0.1, so chests at nearly the same distance tie and the town
            // hall's wins; the result is "" when no chest has food.
            return chests.Where(c => c.HasFood)
                .OrderByDescending(c => c.MeadHall)
                .ThenByDescending(c => c.Storehouse)
                .ThenBy(c => Math.Round(ColonyRules.Distance(c.At, me), 1))
                .ThenByDescending(c => c.TownHall)
                .Select(c => c.Id)
                .FirstOrDefault() ?? "";
        }
    }
}
