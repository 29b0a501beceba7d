/*
 * Pure yes-or-no tests about trees and buildings, fed plain values from the caller.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // The decisions about trees, with nothing from the game in them.
    public static class TreeRules
    {
        // A structure a player placed, except the pieces that only mark a field.
        public static bool CountsAsBuilding(bool placedByPlayer, bool structure, bool fieldMarker)
        {
            return placedByPlayer && structure && !fieldMarker;
        }

        // Within `metres`, counting from the nearest edge of a footprint rather than
        // its centre. A radius of zero or less, or no pieces, is never near.
        public static bool NearBuilding(GroundPoint tree, IReadOnlyList<GroundBox> buildingPieces, float metres)
        {
            if (metres <= 0f || buildingPieces == null) return false;
            // Squared distances are compared, so no square root is needed.
            float inReach = metres * metres;
            foreach (var footprint in buildingPieces)
            {
                // The gap outside the box on each axis, zero inside: a box spanning X 0 to 4 with
                // the tree at X 6 gives dx 2.
                float dx = Math.Max(0f, Math.Max(footprint.MinX - tree.X, tree.X - footprint.MaxX));
                float dz = Math.Max(0f, Math.Max(footprint.MinZ - tree.Z, tree.Z - footprint.MaxZ));
                // A tree exactly at the radius counts as near.
                if (dx * dx + dz * dz <= inReach) return true;
            }
            return false;
        }
    }
}
