using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Compares an old plan with a new one: what can be kept as it stands, what
    // has to be built, and what has to be taken away.
    public sealed class DesignDiff
    {
        // Two pieces are the same piece if they are the same prefab, within a few
        // centimetres of each other and turned alike.
        public const float SamePlace = 0.05f;
        /// <summary>
        /// In degrees, as compared against Quat.Angle.
        /// </summary>
        public const float SameTurn = 2f;

        // Kept and Build index the new plan, TakeAway the old one.
        public List<int> Kept { get; } = new List<int>();
        public List<int> Build { get; } = new List<int>();
        public List<int> TakeAway { get; } = new List<int>();

        public static DesignDiff Compare(IReadOnlyList<PlannedPiece> oldPlan, IReadOnlyList<PlannedPiece> newPlan)
        {
            var diff = new DesignDiff();
            // Each old piece may match only one new piece, so two identical new pieces need two
            // old ones to be kept.
            var used = new bool[oldPlan.Count];
            for (var i = 0; i < newPlan.Count; i++)
            {
                var match = -1;
                // An invalid new piece never matches and is always put under Build.
                if (newPlan[i].IsValid)
                    for (var j = 0; j < oldPlan.Count && match < 0; j++)
                        if (!used[j] && Same(oldPlan[j], newPlan[i])) match = j;
                if (match >= 0)
                {
                    used[match] = true;
                    diff.Kept.Add(i);
                }
                else diff.Build.Add(i);
            }
            // What the old plan had that the new one does not; invalid pieces are
            // never taken away.
            for (var i = 0; i < oldPlan.Count; i++)
                if (!used[i] && oldPlan[i].IsValid) diff.TakeAway.Add(i);
            return diff;
        }

        public static bool Same(PlannedPiece a, PlannedPiece b)
        {
            return a.Prefab == b.Prefab
                && SamePiece(Vec3.Distance(a.Position, b.Position), Quat.Angle(a.Rotation, b.Rotation));
        }

        public static bool SamePiece(float distance, float angle)
        {
            // Both limits are inclusive: exactly 5 cm and exactly 2 degrees still count as the
            // same.
            return distance <= SamePlace && angle <= SameTurn;
        }
    }
}
