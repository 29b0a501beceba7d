/*
 * Locates a room's doors and doorways and the ground a follower crosses to leave it. Spots builds
 * one outline from the record's shape and runs two passes, outward openings first. Each pass adds
 * doors from the record's paired door lists, then doorways from the gaps in its opening edges.
 * Landings reruns Spots, keeps only the outward spots and hands each one to DoorLanding reversed,
 * along with an outline of its own.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Door and doorway positions read off a built room.
    public static class HouseDoors
    {
        // Each door and doorway opening of a room, turned to face inward: Forward is flat, unit length,
        // and points at the room. Openings that lead out are listed first, doors before doorways.
        // Skips doors whose inner side the room cannot tell.
        public static List<HutDoorSpot> Spots(HouseRecord record)
        {
            List<HutDoorSpot> spots = new List<HutDoorSpot>();
            if (record == null || record.Shape == null) return spots;

            RoomOutline outline = new RoomOutline(record.Shape, 0f);
            foreach (bool outside in new[] { true, false })
            {
                AddDoors(record, outline, outside, spots);
                AddDoorways(record, outside, spots);
            }
            return spots;
        }

        // The landing of every outward-facing opening, as a ground footprint. This is the path a follower
        // leaves by, past the wall. Empty when no opening leads out.
        public static List<Footprint> Landings(HouseRecord record)
        {
            List<Footprint> landings = new List<Footprint>();
            if (record == null || record.Shape == null) return landings;

            RoomOutline outline = new RoomOutline(record.Shape, 0f);
            foreach (HutDoorSpot spot in Spots(record))
            {
                if (!spot.LeadsOut) continue;
                // Forward points into the room, so it is negated here to give the outward
                // direction the landing is laid along.
                landings.Add(DoorLanding.For(outline, spot.At, spot.Forward * -1f));
            }
            return landings;
        }

        private static void AddDoors(HouseRecord record, RoomOutline room, bool leadsOut,
            List<HutDoorSpot> spots)
        {
            // Doors and their facings are paired by index, so when the two lists differ in length
            // no door is added at all, in either pass.
            if (record.DoorForward.Count != record.Doors.Count) return;

            for (int i = 0; i < record.Doors.Count; i++)
            {
                // The first DoorsOut doors lead out: with three doors and DoorsOut of 1, door 0
                // goes in the outward pass and doors 1 and 2 in the inner one.
                if ((i < record.DoorsOut) != leadsOut) continue;

                Vec3 at = record.Doors[i];
                Vec3 forward = record.DoorForward[i];
                // A zero side is skipped; otherwise the flattened, normalised facing is multiplied
                // by the side returned.
                int inner = room.InnerSide(at, forward);
                if (inner == 0) continue;

                spots.Add(new HutDoorSpot
                {
                    At = at,
                    Forward = (forward.Flat.Normalized * inner),
                    Door = i,
                    LeadsOut = leadsOut,
                });
            }
        }

        private static void AddDoorways(HouseRecord record, bool leadsOut, List<HutDoorSpot> spots)
        {
            RoomShape shape = record.Shape;
            foreach (List<RoomEdge> gap in RoomEdges.Gaps(record.Openings))
            {
                RoomEdge edge = gap[0];
                // A gap's first edge decides its pass by its place in Openings against
                // OpeningsOut. A gap whose first edge crosses into another cell of the room is
                // skipped.
                if ((record.Openings.IndexOf(edge) < record.OpeningsOut) != leadsOut) continue;
                if (shape.Has(edge.X + edge.Dx, edge.Z + edge.Dz)) continue;

                // The spot is the mean of the midpoints between each edge's cell centre and its
                // neighbour's, at the shape origin's height; two edges with midpoint X of 1 and 3
                // give X of 2.
                float cx = 0f, cz = 0f;
                foreach (RoomEdge e in gap)
                {
                    Vec3 a = shape.CentreOf(e.X, e.Z);
                    Vec3 b = shape.CentreOf(e.X + e.Dx, e.Z + e.Dz);
                    cx += (a.X + b.X) / 2f;
                    cz += (a.Z + b.Z) / 2f;
                }

                // Runs from the cell across the edge back to the room cell, so the facing points
                // inward as a door's does.
                Vec3 inside = shape.CentreOf(edge.X, edge.Z) - shape.CentreOf(edge.X + edge.Dx, edge.Z + edge.Dz);
                Vec3 flat = inside.Flat.Normalized;
                spots.Add(new HutDoorSpot
                {
                    At = new Vec3(cx / gap.Count, shape.Origin.Y, cz / gap.Count),
                    Forward = flat,
                    Door = -1,
                    LeadsOut = leadsOut,
                });
            }
        }
    }
}
