using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Build lowest first, and centre first within a layer.
    public static class BuildSequence
    {
        public static List<int> Order(IReadOnlyList<PlannedPiece> pieces, Vec3 centre)
        {
            return pieces
                .Where(p => p.IsValid)
                .OrderBy(p => (int)System.Math.Round(p.Position.Y * 10f)) // tenths: forms out by a millimetre are one layer
                .ThenBy(p => Vec3.Distance(p.Position.Flat, centre.Flat))
                .ThenBy(p => p.Index)
                .Select(p => p.Index)
                .ToList();
        }
    }
}
