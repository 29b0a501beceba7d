/*
 * Chooses which fire a colony gathers at and seats each gatherer on rings around it. Members
 * merges the roster and the loaded ids into one ordinal list, and Place picks the fire. InnerFor
 * sizes the first ring to clear the fire, and Ring turns a gatherer's position, found with Index,
 * into a point on the ground. Index sorts the same way as Members, so the positions agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>A fire the settlers may gather around.</summary>
    public struct GatheringFire
    {
        public GatheringFire(string id, GroundPoint at, bool burning, bool roofed, bool atHall = false, bool inHut = false, bool cooks = false)
        {
            // A null id is stored as an empty string.
            Id = id ?? "";
            At = at;
            Burning = burning;
            Roofed = roofed;
            AtHall = atHall;
            InHut = inHut;
            Cooks = cooks;
        }

        public bool Cooks { get; }
        public bool InHut { get; }
        public string Id { get; }
        public GroundPoint At { get; }
        public bool Burning { get; }
        public bool Roofed { get; }
        public bool AtHall { get; }
    }

    /// <summary>Where the settlers gather: which fire, and the rings of places around it.</summary>
    public static class Gathering
    {
        public const float RingInner = 2.2f;
        public const float RingStep = 1f;
        public const float Spacing = 1f;

        /// <summary>Everyone who gathers, once each, in ordinal order.</summary>
        public static List<string> Members(IEnumerable<string> roster, IEnumerable<string> loaded)
        {
            return (roster ?? Enumerable.Empty<string>())
                .Concat(loaded ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The index of the fire to gather at, or -1: a burning one in the colony that is not in a hut and does
        /// not cook, the hall's before others, a roofed one before an open one, then the nearest to the hall.</summary>
        public static int Place(IReadOnlyList<GatheringFire> fires, GroundPoint hall, float colonyRadius)
        {
            int best = -1;
            for (int i = 0; i < fires.Count; i++)
            {
                GatheringFire fire = fires[i];
                // A fire that is out, in a hut, cooking, or beyond the colony radius never
                // qualifies. The result is -1 when no fire does.
                if (!fire.Burning || fire.InHut || fire.Cooks || ColonyRules.Distance(fire.At, hall) > colonyRadius)
                {
                    continue;
                }
                if (best < 0 || Better(fire, fires[best], hall))
                {
                    best = i;
                }
            }
            return best;
        }

        private static bool Better(GatheringFire a, GatheringFire b, GroundPoint hall)
        {
            // The hall's fire beats a roofed one, and a roofed one beats a nearer one. On equal
            // distance the earlier fire keeps its place, because the comparison is strict.
            if (a.AtHall != b.AtHall) { return a.AtHall; }
            if (a.Roofed != b.Roofed) { return a.Roofed; }
            return ColonyRules.Distance(a.At, hall) < ColonyRules.Distance(b.At, hall);
        }

        public static float InnerFor(float fireRadius)
        {
            // A fire radius of 2 puts the first ring at 2.8. Any radius up to 1.4 keeps the
            // default of 2.2.
            return Math.Max(RingInner, fireRadius + 0.8f);
        }

        /// <summary>How many places a ring seats at the spacing.</summary>
        public static int RingCapacity(int ring, float inner = RingInner)
        {
            double radius = inner + ring * RingStep;
            // Each seat takes an arc whose chord is Spacing. Ring 0 at 2.2 gives asin(0.227) ≈
            // 0.229 and π/0.229 ≈ 13.7, so it seats 13.
            return Math.Max(1, (int)Math.Floor(Math.PI / Math.Asin(Spacing * 0.5 / radius)));
        }

        /// <summary>The place of one gatherer among count around the centre, filling the inner rings first.</summary>
        public static GroundPoint Ring(GroundPoint centre, int index, int count, float inner = RingInner)
        {
            int ring = 0;
            int first = 0;
            // Whole rings are skipped until the index falls inside one. Index 15 passes ring 0's
            // 13 seats and lands in ring 1, whose radius of 3.2 seats 20, at place 2.
            while (index >= first + RingCapacity(ring, inner))
            {
                first += RingCapacity(ring++, inner);
            }
            // The last ring spreads its gatherers evenly around the circle. With 16 gatherers,
            // ring 1 holds the last 3, spaced 120 degrees apart.
            int seats = Math.Min(RingCapacity(ring, inner), Math.Max(1, count - first));
            double radius = inner + ring * RingStep;
            // Each ring is turned half a radian further than the one inside it, so seats on
            // neighbouring rings don't line up.
            double angle = 2d * Math.PI * (index - first) / seats + ring * 0.5;
            return new GroundPoint(centre.X + (float)(Math.Cos(angle) * radius), centre.Z + (float)(Math.Sin(angle) * radius));
        }

        /// <summary>The position of an id among the ids in ordinal order, or -1.</summary>
        public static int Index(string id, IEnumerable<string> ids)
        {
            // The result is -1 when id is absent.
            return ids.OrderBy(s => s, StringComparer.Ordinal).ToList().IndexOf(id);
        }
    }
}
