/*
 * Lays replant spots on a grid inside a wood's footprint, sorts them nearest the hut first, and
 * supplies the tests a spot must pass. Grid turns the footprint and its first post into world
 * positions. InOrder gives the order a replanter walks, and Bare and Keeps fold the caller's
 * checks into one answer per spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Where a felled wood is replanted.
    public static class WoodSpots
    {
        private const float InsideBy = 0.001f;
        public const float MinToPiece = 4f;

        // Spots on a grid of ``spacing``-metre cells, laid from the first post along the
        // wood's own axes and pointing into the wood. A cell counts while its centre lies
        // inside the wood's size.
        public static List<Vec3> Grid(Footprint wood, Vec3 firstPost, float spacing = 5f)
        {
            // The floor keeps the loops finite: with zero spacing every centre would sit at 0 and
            // always fit.
            spacing = Math.Max(0.5f, spacing);
            // The post's offset in the wood's own frame sets the direction: a post on the +X side
            // gives sx = -1, so cells run back toward -X, into the wood.
            Vec3 sign = wood.Rotation.Inverse.Rotate(firstPost - wood.Centre);
            float sx = sign.X > 0 ? -1f : 1f;
            float sz = sign.Z > 0 ? -1f : 1f;
            float sizeX = 2f * wood.HalfX;
            float sizeZ = 2f * wood.HalfZ;

            List<Vec3> spots = new List<Vec3>();
            // With the wood 10 m wide and spacing 5, centres at 2.5 and 7.5 fit and 12.5 does not,
            // giving two columns; InsideBy keeps out a centre that lands right on the far edge.
            for (int x = 0; spacing * (x + 0.5f) < sizeX - InsideBy; x++)
            {
                for (int z = 0; spacing * (z + 0.5f) < sizeZ - InsideBy; z++)
                {
                    spots.Add(firstPost + wood.Rotation.Rotate(new Vec3(sx * spacing * (x + 0.5f), 0f, sz * spacing * (z + 0.5f))));
                }
            }
            return spots;
        }

        public static List<Vec3> InOrder(IEnumerable<Vec3> spots, Vec3 hut)
        {
            return spots.OrderBy(s => Vec3.Distance(s.Flat, hut.Flat))
                .ThenBy(s => s.X).ThenBy(s => s.Z).ToList();
        }

        public static bool Bare(Vec3 spot, IEnumerable<Vec3> treesStumpsSaplings, float clear = 2f)
        {
            // An empty list counts as bare, and anything exactly clear metres away still blocks,
            // because the test is strictly greater.
            return treesStumpsSaplings.All(t => Vec3.Distance(t.Flat, spot.Flat) > clear);
        }

        public static bool Keeps(bool bare, bool ownWood, bool roomToGrow, float toPieceButPost,
            bool inFieldLaneOrOrder, bool clearFall, float minToPiece = MinToPiece)
        {
            return bare && ownWood && roomToGrow && toPieceButPost >= minToPiece
                && !inFieldLaneOrOrder && clearFall;
        }

        // How far a spot lies from a piece's box on the ground, 0 inside it: the toPieceButPost a spot is judged by.
        public static float DistanceTo(Vec3 spot, GroundBox box)
        {
            float dx = Math.Max(Math.Max(box.MinX - spot.X, 0f), spot.X - box.MaxX);
            float dz = Math.Max(Math.Max(box.MinZ - spot.Z, 0f), spot.Z - box.MaxZ);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
