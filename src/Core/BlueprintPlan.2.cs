/*
 * Turns a parsed build file into world positions and rotations. TryPlace needs a chest line to act
 * as the origin. Each other piece's offset from that line is undone by the chest line's rotation,
 * then turned by the real chest's rotation and added to the real chest's position. PlaceAround
 * does the same around a given origin, using the file's own coordinates as they are.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Where each piece of a build file goes, given where its chest is and which way it faces -
    // answered here with no engine in it. The blueprint's anchor line (the chest) is the origin,
    // every other piece keeps its place in that frame, and the frame itself turns the way the
    // chest does. "vc_*" lines are skipped.
    public sealed class PlannedPiece
    {
        public PlannedPiece(int index, string prefab, Vec3 position, Quat rotation)
        {
            Index = index;
            Prefab = prefab ?? "";
            Position = position;
            Rotation = rotation;
        }

        /// <summary>
        /// The piece's position in the returned list, counting only the pieces kept, so skipped
        /// lines leave no gaps.
        /// </summary>
        public int Index { get; }
        public string Prefab { get; }
        public Vec3 Position { get; }
        public Quat Rotation { get; }
        public bool IsValid => Prefab.Length > 0;
    }

    public static class BlueprintPlan
    {
        public static bool TryPlace(BlueprintFile blueprint, string anchorPrefab, Vec3 chestPosition,
            Quat chestRotation, out List<PlannedPiece> pieces, out string problem)
        {
            pieces = new List<PlannedPiece>();
            // Only the first line with the anchor name is the origin; every line with that name,
            // later ones included, is left out of the result.
            BlueprintPiece anchor = blueprint != null
                ? blueprint.Pieces.FirstOrDefault(p => p.Name == anchorPrefab)
                : null;
            if (anchor == null)
            {
                problem = "no " + anchorPrefab + " line marks where the chest goes";
                return false;
            }

            Quat inverse = (anchor.Rotation.Normalized).Inverse;
            Quat chest = chestRotation.Normalized;
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                if (piece.Name == anchorPrefab || piece.Name.StartsWith("vc_")) continue;
                // With identity rotations, a chest line at (10, 0, 10), a piece at (12, 0, 10) and
                // the real chest at (100, 5, 50) put the piece at (102, 5, 50).
                Vec3 position = inverse.Rotate(piece.Position - anchor.Position);
                Quat relative = inverse * piece.Rotation.Normalized;
                pieces.Add(new PlannedPiece(
                    pieces.Count,
                    piece.Name,
                    chestPosition + chest.Rotate(position),
                    (chest * relative).Normalized));
            }

            // Fails, with an empty list, when the file holds nothing but chest and vc_ lines.
            problem = pieces.Count > 0 ? null : "the blueprint has no pieces besides the chest";
            return pieces.Count > 0;
        }

        // The same frame anchored at a given origin and turned the given way, with no chest in it.
        // "vc_*" lines are skipped, as above.
        public static List<PlannedPiece> PlaceAround(BlueprintFile blueprint, Vec3 origin, Quat turn)
        {
            var pieces = new List<PlannedPiece>();
            // A null blueprint gives an empty list rather than an error.
            if (blueprint == null) return pieces;
            Quat rotation = turn.Normalized;
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                if (piece.Name.StartsWith("vc_")) continue;
                pieces.Add(new PlannedPiece(pieces.Count, piece.Name,
                    origin + rotation.Rotate(piece.Position),
                    (rotation * piece.Rotation.Normalized).Normalized));
            }
            return pieces;
        }
    }
}
