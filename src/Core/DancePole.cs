/*
 * Judges whether a dance pole stands clear of nearby building parts. KindOf classes each part as
 * floor, wall, roof or other. Judge then rejects the pole as soon as one classed part touches it,
 * and otherwise reports the first part standing in its dance ring. DancePole and NearPart carry
 * the positions and bounds that Judge compares.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // A dance pole, as DancePoleRules judges it.
    public struct DancePole
    {
        public DancePole(float x, float z, float footY, float topY, float radius, bool maypole, bool campsOwn)
        {
            X = x;
            Z = z;
            FootY = footY;
            TopY = topY;
            Radius = radius;
            Maypole = maypole;
            CampsOwn = campsOwn;
        }

        public float X { get; }
        public float Z { get; }
        public float FootY { get; }
        public float TopY { get; }
        public float Radius { get; }

        // A maypole is always accepted.
        public bool Maypole { get; }

        // A pole the camp raised itself is always accepted.
        public bool CampsOwn { get; }
    }

    // A building part near a pole, with its bounds.
    public struct NearPart
    {
        /// <summary>
        /// Passes -1 for across, so Judge measures the distance from the bounds.
        /// </summary>
        public NearPart(
            PoleNeighbour kind,
            float minX,
            float minY,
            float minZ,
            float maxX,
            float maxY,
            float maxZ)
            : this(kind, minX, minY, minZ, maxX, maxY, maxZ, -1f)
        {
        }

        public NearPart(
            PoleNeighbour kind,
            float minX,
            float minY,
            float minZ,
            float maxX,
            float maxY,
            float maxZ,
            float across)
        {
            Kind = kind;
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
            // A known horizontal distance to the pole, or negative to measure it from the bounds.
            Across = across;
        }

        public PoleNeighbour Kind { get; }
        public float Across { get; }
        public float MinX { get; }
        public float MinY { get; }
        public float MinZ { get; }
        public float MaxX { get; }
        public float MaxY { get; }
        public float MaxZ { get; }
    }

    // Whether a dance pole stands clear of buildings.
    public static class DancePoleRules
    {
        // A part within this much of the pole counts as touching it.
        public const float Touch = 0.25f;

        // A part must reach this far above the foot to count as touching the pole.
        public const float StandsOn = 0.3f;

        public const float BodyRoom = 0.5f;

        // The height band above the foot where a part gets in the dancers' way.
        public const float DancerFrom = 0.4f;
        public const float DancerTo = 1.8f;

        // Sizes that count as broad and as thin when classing an unnamed part.
        public const float Broad = 1.5f;
        public const float Thin = 0.6f;

        private const float Slack = 0.001f;

        // What kind of part a piece is: by name first, then by its footprint - a flat
        // thing floors, a slender upright walls, nothing else counts.
        public static PoleNeighbour KindOf(string prefabName, bool structure,
                                           float sizeX, float sizeY, float sizeZ)
        {
            if (!structure)
            {
                return PoleNeighbour.Other;
            }
            // Name tests are lowercase substring matches checked in order, so a name containing
            // both roof and wall is a Roof.
            var name = (prefabName ?? "").ToLowerInvariant();
            if (name.Contains("roof"))
            {
                return PoleNeighbour.Roof;
            }
            if (name.Contains("floor") || name.Contains("stair"))
            {
                return PoleNeighbour.Floor;
            }
            if (name.Contains("wall") || name.Contains("door") || name.Contains("gate") ||
                name.Contains("grate"))
            {
                return PoleNeighbour.Wall;
            }
            // Only a part broad in exactly two ways counts.
            var broad = (sizeX >= Broad ? 1 : 0) + (sizeY >= Broad ? 1 : 0) + (sizeZ >= Broad ? 1 : 0);
            // Example: a 2 × 0.2 × 2 piece is broad twice and thin in height, so it is a Floor. A
            // 2 × 3 × 0.2 piece is a Wall. Pieces of 2 × 2 × 2 or 2 × 0.2 × 0.2 are Other.
            if (broad != 2)
            {
                return PoleNeighbour.Other;
            }
            if (sizeY < Thin)
            {
                return PoleNeighbour.Floor;
            }
            return sizeX < Thin || sizeZ < Thin ? PoleNeighbour.Wall : PoleNeighbour.Other;
        }

        // Whether the pole stands clear of the colony's buildings, and why not.
        public static bool Judge(DancePole pole, float ringRadius, IEnumerable<NearPart> near, out string why)
        {
            why = null;
            // A null list is accepted, like an empty one.
            if (pole.Maypole || pole.CampsOwn || near == null)
            {
                return true;
            }
            string crowded = null;
            foreach (NearPart part in near)
            {
                if (part.Kind == PoleNeighbour.Other)
                {
                    continue;
                }
                float across = part.Across >= 0f ? part.Across : Across(pole, part);
                bool underShoesMore = part.MaxY > pole.FootY + StandsOn + Slack;
                // Touching needs all three conditions: within the pole's radius plus Touch,
                // reaching more than StandsOn above the foot, and starting no higher than Touch
                // above the top. Example: with radius 0.1 and foot 0, a wall 0.3 away with MaxY 2
                // touches, since 0.3 ≤ 0.351 and 2 > 0.301. A touch returns at once, even after a
                // crowded part was seen.
                if (across <= pole.Radius + Touch + Slack && underShoesMore && part.MinY <= pole.TopY + Touch + Slack)
                {
                    why = part.Kind == PoleNeighbour.Wall ? "a wall touches it"
                        : part.Kind == PoleNeighbour.Floor ? "a floor rests on it"
                        : "a roof rests on it";
                    return false;
                }
                // A part not touching the pole can still stand in its dance ring.
                if (crowded == null && across <= ringRadius + 0.5f + Slack
                    && part.MaxY >= pole.FootY + DancerFrom - Slack && part.MinY <= pole.FootY + DancerTo + Slack)
                {
                    // Only the first crowding part is kept, and the loop goes on because a later
                    // touching part still overrides it. The ring reaches 0.5 past ringRadius, and
                    // the height band runs from 0.4 to 1.8 above the foot.
                    crowded = "a " + Word(part.Kind) + " stands in its dance ring";
                }
            }
            // With no touching part, the pole is clear only if nothing crowded its ring, and why
            // is then null.
            why = crowded;
            return crowded == null;
        }

        // The horizontal distance to the nearest point of a part.
        private static float Across(DancePole pole, NearPart part)
        {
            // Distance from the pole's centre to the part's footprint rectangle, zero when the
            // centre lies over it. A pole at (0, 0) and a part spanning x 1..2 and z -1..1 give dx
            // 1, dz 0 and a result of 1.
            float dx = pole.X < part.MinX ? part.MinX - pole.X : pole.X > part.MaxX ? pole.X - part.MaxX : 0f;
            float dz = pole.Z < part.MinZ ? part.MinZ - pole.Z : pole.Z > part.MaxZ ? pole.Z - part.MaxZ : 0f;
            return (float)Math.Sqrt((double)(dx * dx + dz * dz));
        }

        private static string Word(PoleNeighbour kind)
        {
            switch (kind)
            {
                case PoleNeighbour.Floor: return "floor";
                case PoleNeighbour.Wall: return "wall";
                // Any kind other than Floor or Wall reads as roof.
                default: return "roof";
            }
        }
    }
}
