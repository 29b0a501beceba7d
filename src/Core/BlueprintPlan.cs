/*
 * Turns a blueprint's relative piece poses into world poses for placing. TryPlace treats the
 * anchor line as the chest: it undoes the anchor's rotation on each piece's offset and rotation,
 * then turns the result by the chest's rotation and moves it to the chest's position. PlaceAround
 * instead turns every piece about a given origin as stored, leaving chests out by name. Both
 * number each PlannedPiece by its place in the output list, so skipped pieces leave no gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // One piece of a blueprint, placed in the world (Index is its place in the plan).
    public sealed class PlannedPiece
    {
        public PlannedPiece(int index, string prefab, Vec3 position, Quat rotation)
        {
            Index = index;
            Prefab = prefab ?? "";
            Position = position;
            Rotation = rotation;
        }

        public int Index { get; }
        public string Prefab { get; }
        public Vec3 Position { get; }
        public Quat Rotation { get; }
        public bool IsValid { get { return Prefab.Length > 0; } }
    }

    // Where a blueprint's pieces go, given where its anchor goes.
    public static class BlueprintPlan
    {
        // Rotates every piece by the anchor's rotation around the anchor, so walls keep
        // their orientation relative to the chest. False (with a reason) when the file has
        // no anchor line or nothing to place but it.
        public static bool TryPlace(BlueprintFile blueprint, string anchorPrefab,
            Vec3 chestPosition, Quat chestRotation,
            out List<PlannedPiece> pieces, out string problem)
        {
            pieces = new List<PlannedPiece>();
            BlueprintPiece anchor = blueprint == null
                ? null
                : blueprint.Pieces.FirstOrDefault(p => p.Name == anchorPrefab);
            // Without an anchor line there is no telling where the pieces go.
            if (anchor == null)
            {
                problem = "no " + anchorPrefab + " line marks where the chest goes";
                return false;
            }
            // Undoing the anchor's turn first means a blueprint saved with its chest turned still
            // places with the walls set the same way around the placed chest.
            Quat anchorRotation = anchor.Rotation.Normalized;
            Quat inverse = anchorRotation.Inverse;
            Quat turn = chestRotation.Normalized;
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                // Every vc_ piece is skipped here, a second anchor line included; PlaceAround
                // skips only chests.
                if (piece.Name == anchorPrefab || piece.Name.StartsWith("vc_"))
                {
                    continue;   // the anchor and the mod's own pieces are not placed
                }
                // Offset from the anchor in the anchor's own frame; example: an unturned anchor at
                // (2,0,0) and a piece at (5,0,0) give (3,0,0), which then lands 3 along the
                // chest's turned x axis.
                Vec3 relative = inverse.Rotate(piece.Position - anchor.Position);
                Quat pieceRotation = inverse * piece.Rotation.Normalized;
                pieces.Add(new PlannedPiece(pieces.Count, piece.Name,
                    chestPosition + turn.Rotate(relative),
                    (turn * pieceRotation).Normalized));
            }
            // A blueprint holding only the anchor and vc_ pieces fails here, and `pieces` comes
            // back empty.
            problem = pieces.Count == 0 ? "the blueprint has no pieces besides the chest" : null;
            return pieces.Count > 0;
        }

        // A prefab that marks where a hut or the hall sits.
        public static bool IsChest(string name)
        {
            // Ordinal, so the prefix test does not depend on the culture.
            return name != null && (name.StartsWith("vc_hut_", StringComparison.Ordinal)
                || name == "vc_colony_hall");
        }

        // Every piece of the blueprint, turned by `turn` around `origin`. Chests are left out.
        public static List<PlannedPiece> PlaceAround(BlueprintFile blueprint,
            Vec3 origin, Quat turn)
        {
            var pieces = new List<PlannedPiece>();
            if (blueprint == null)
            {
                return pieces;
            }
            // Normalized once, so every piece is turned by a unit rotation.
            Quat unit = turn.Normalized;
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                if (IsChest(piece.Name))
                {
                    continue;
                }
                // Positions are used as offsets from `origin` with no anchor taken off, so the
                // blueprint's own zero point lands on `origin`.
                pieces.Add(new PlannedPiece(pieces.Count, piece.Name,
                    origin + unit.Rotate(piece.Position),
                    (unit * piece.Rotation.Normalized).Normalized));
            }
            return pieces;
        }
    }
}
