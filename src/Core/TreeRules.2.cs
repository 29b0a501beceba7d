using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a standing tree may be taken for wood, beyond whether it is a tree
    /// the axe stands up to.
    /// </summary>
    public static class TreeRules
    {
        /// <summary>
        /// The one place "does this piece count as a building" is written: a
        /// player-placed structure that is not a field marker.
        /// </summary>
        public static bool CountsAsBuilding(bool placedByPlayer, bool structure, bool fieldMarker)
            => placedByPlayer && structure && !fieldMarker;

        /// <summary>
        /// Whether a tree stands within <paramref name="metres"/> of any of the
        /// building pieces' boxes, measured flat on the ground. At zero metres or
        /// below, or with no list, nothing is near.
        /// </summary>
        public static bool NearBuilding(GroundPoint tree, IReadOnlyList<GroundBox> buildingPieces, float metres)
        {
            // Zero or negative distances and a missing list both mean that nothing is near.
            if (metres <= 0f || buildingPieces == null) return false;
            float m2 = metres * metres;
            for (int i = 0; i < buildingPieces.Count; i++)
            {
                // The distance from the tree's own spot to this piece's box,
                // compared squared.
                float dx = System.Math.Max(0f, System.Math.Max(
                    buildingPieces[i].MinX - tree.X, tree.X - buildingPieces[i].MaxX));
                // Each axis is zero inside the box's span and the gap outside it: a tree at x 5
                // against a box from 0 to 3 is 2 metres off on that axis.
                float dz = System.Math.Max(0f, System.Math.Max(
                    buildingPieces[i].MinZ - tree.Z, tree.Z - buildingPieces[i].MaxZ));
                // Compared squared to save a square root; the edge counts as near.
                if (dx * dx + dz * dz <= m2) return true;
            }
            return false;
        }
    }
}
