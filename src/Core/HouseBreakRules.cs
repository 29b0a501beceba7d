/*
 * Holds the rules for putting broken house pieces back. They decide whether a dropped item
 * returns, which of several parallel candidates to keep, what materials are still missing, and
 * where spilled containers lie. The core test, InTheHole, checks whether a standing oriented box
 * fills the gap a broken box left. InHoleAtBreak records the deep pieces already present when
 * something breaks. StoodInHole and InItsHole later use that record so that those same pieces are
 * not treated as blockers.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// An oriented box made of a centre, a rotation and half extents measured along the box's own
    /// axes.
    /// </summary>
    public struct TurnedBox
    {
        public TurnedBox(Vec3 middle, Quat turn, Vec3 half) { Middle = middle; Turn = turn; Half = half; }

        public Vec3 Middle { get; }
        public Quat Turn { get; }
        public Vec3 Half { get; }
    }

    public static class HouseBreakRules
    {
        /// <summary>
        /// World distance within which a drop counts as near a container spot; the test is
        /// inclusive.
        /// </summary>
        public const float SpillReach = 6f;
        /// <summary>
        /// Margin trimmed from box faces so that boxes which only touch or barely graze each other
        /// do not count as overlapping.
        /// </summary>
        public const float HoleClip = 0.1f;

        /// <summary>
        /// True only for a listed item that was not taken by hand; an unlisted item is never put
        /// back.
        /// </summary>
        public static bool PutBack(bool takenByHand, bool listed) => listed && !takenByHand;

        /// <summary>
        /// Walks the three parallel lists up to the shortest one, so extra entries are ignored.
        /// Index 0 becomes the keeper first, and each later index replaces it when ComesDown, given
        /// the current keeper's values and the candidate's, returns true. Returns -1 for a null or
        /// empty list.
        /// </summary>
        public static int Keeper(IList<double>? scannedAt, IList<long>? users, IList<uint>? ids)
        {
            if (scannedAt == null || users == null || ids == null) return -1;
            int n = Math.Min(scannedAt.Count, Math.Min(users.Count, ids.Count));
            int keeper = -1;
            for (int i = 0; i < n; i++)
                if (keeper < 0 || HouseHuts.ComesDown(scannedAt[keeper], users[keeper], ids[keeper],
                                                      scannedAt[i], users[i], ids[i]))
                    keeper = i;
            return keeper;
        }

        /// <summary>
        /// Plans a single cost as a one-entry job with an unlimited count and returns only the
        /// planner's Missing part. A null load or null sources are replaced with empty ones, and an
        /// empty cost returns an empty result without planning.
        /// </summary>
        public static Dictionary<string, int> Missing(
            IReadOnlyDictionary<string, int>? cost,
            CarryLoad? carried,
            IReadOnlyList<IReadOnlyDictionary<string, int>>? sources)
        {
            if (cost == null || cost.Count == 0) return new Dictionary<string, int>();
            return MaterialPlanner.Plan(
                new List<IReadOnlyDictionary<string, int>> { cost },
                carried ?? new CarryLoad(),
                int.MaxValue,
                sources ?? new List<IReadOnlyDictionary<string, int>>()).Missing;
        }

        /// <summary>
        /// Takes what is still wanted beyond what is carried, capped by the stack and floored at
        /// zero. For example, stack 10, wanted 7 and carried 3 gives 4, while carried 9 gives 0.
        /// </summary>
        public static int TakeFromDrop(int stack, int wanted, int carried) =>
            Math.Max(0, Math.Min(stack, wanted - carried));

        public static bool NearSpill(Vec3 drop, IEnumerable<Vec3>? containerSpots)
        {
            if (containerSpots == null) return false;
            foreach (var spot in containerSpots)
                if (Vec3.Distance(drop, spot) <= SpillReach) return true;
            return false;
        }

        /// <summary>
        /// Only records that are Down or Skipped give a spot, and only when holdsThings accepts
        /// their prefab; Back records are left out.
        /// </summary>
        public static List<Vec3> SpillSpots(IEnumerable<PutBackRecord>? putBacks, Func<string, bool>? holdsThings)
        {
            var spots = new List<Vec3>();
            if (putBacks == null || holdsThings == null) return spots;
            foreach (var p in putBacks)
            {
                if (p == null) continue;
                if (p.State != PutBackState.Down && p.State != PutBackState.Skipped) continue;
                if (holdsThings(p.Prefab)) spots.Add(p.Position);
            }
            return spots;
        }

        /// <summary>
        /// Works in the broken box's local frame and takes its thinnest axis as the hole's normal.
        /// The standing box must either sit over the face or cover the broken centre. It must also
        /// overlap the broken slab along the normal by more than HoleClip. For example, two equal
        /// aligned boxes with half thickness 0.1, offset 0.05 along the normal, pass because 0.05
        /// &lt;= 0.1+0.1-0.1; at an offset of 0.15 they fail.
        /// </summary>
        public static bool InTheHole(TurnedBox broken, TurnedBox standing)
        {
            var turn = broken.Turn.Normalized;
            var delta = turn.Inverse.Rotate(standing.Middle - broken.Middle);

            int thin = 0;
            // The comparison is strict, so on a tie the lower axis wins; a cube picks X.
            for (int i = 1; i < 3; i++)
                if (Axis(broken.Half, i) < Axis(broken.Half, thin)) thin = i;

            var standingTurn = standing.Turn.Normalized;
            if (!MiddleInside(delta, broken.Half, thin) && !Covers(standing, standingTurn, broken.Middle)) return false;

            var normal = turn.Rotate(Unit(thin));
            float reach = 0f;
            // Sums each standing half extent projected onto the normal, which gives the standing
            // box's half width along the hole's normal.
            for (int i = 0; i < 3; i++)
                reach += Math.Abs(Vec3.Dot(normal, standingTurn.Rotate(Unit(i)))) * Axis(standing.Half, i);

            return Math.Abs(Axis(delta, thin)) <= Axis(broken.Half, thin) + reach - HoleClip;
        }

        /// <summary>
        /// Gathers the deep listed pieces around a break at the moment it happens. It skips pieces
        /// with no prefab and the broken piece itself, meaning the same prefab whose record Fills
        /// the break point. The result keeps only the 8 nearest to the break point, matching the
        /// storage cap.
        /// </summary>
        public static List<Vec3> InHoleAtBreak(string prefab, Vec3 at,
            IEnumerable<HousePiece>? listed, Func<HousePiece, bool>? deep)
        {
            if (listed == null || deep == null) return new List<Vec3>();
            return listed
                .Where(h => !string.IsNullOrEmpty(h.Prefab) && !(h.Prefab == prefab && HouseRecord.Fills(h, at)) && deep(h))
                .Select(h => h.Position)
                .OrderBy(p => Vec3.Distance(p, at))
                .Take(8)
                .ToList();
        }

        /// <summary>
        /// A position matches one recorded at break time when it lies within 0.05 units of it.
        /// </summary>
        public static bool StoodInHole(PutBackRecord? putBack, Vec3 at) =>
            putBack != null && putBack.InHoleAtBreak != null &&
            putBack.InHoleAtBreak.Any(v => Vec3.Distance(v, at) <= 0.05f);

        /// <summary>
        /// Returns the first listed piece that blocks this put-back. A piece is passed over when it
        /// has no prefab or is itself still owed, meaning a non-Back record of its prefab Fills at
        /// that record's spot. It is also passed over when it already stood in the hole at break
        /// time, is not deep, or fails the optional stands test. When nothing blocks, blocker keeps
        /// its default.
        /// </summary>
        public static bool InItsHole(PutBackRecord? putBack,
            IEnumerable<HousePiece>? listed,
            IEnumerable<PutBackRecord>? putBacks,
            Func<HousePiece, bool>? deep,
            Func<HousePiece, bool>? stands,
            out HousePiece blocker)
        {
            blocker = default;
            if (putBack == null || listed == null || deep == null) return false;
            // Built once as a list so the inner Any does not re-run the filter for every listed
            // piece.
            var waiting = (putBacks ?? Enumerable.Empty<PutBackRecord>()).Where(b => b != null && !(b.State == PutBackState.Back)).ToList();
            foreach (var h in listed)
            {
                if (string.IsNullOrEmpty(h.Prefab) || waiting.Any(b => b.Prefab == h.Prefab && HouseRecord.Fills(h, b.Position))) continue;
                if (StoodInHole(putBack, h.Position)) continue;
                if (!deep(h)) continue;
                if (stands != null && !stands(h)) continue;
                blocker = h;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks only the two in-face axes, each shrunk by HoleClip or by half the extent when
        /// that is smaller, so the limit never goes negative. For example, a half extent of 0.5
        /// gives a limit of 0.4, and 0.08 gives 0.04.
        /// </summary>
        private static bool MiddleInside(Vec3 d, Vec3 half, int thin)
        {
            for (int i = 0; i < 3; i++)
            {
                if (i == thin) continue;
                float h = Axis(half, i);
                if (Math.Abs(Axis(d, i)) > h - Math.Min(HoleClip, h * 0.5f)) return false;
            }
            return true;
        }

        /// <summary>
        /// The point is tested in the standing box's frame: its thinnest axis at full depth, the
        /// other two shrunk like MiddleInside.
        /// </summary>
        private static bool Covers(TurnedBox standing, Quat standingTurn, Vec3 point)
        {
            var delta = standingTurn.Inverse.Rotate(point - standing.Middle);
            int thin = 0;
            for (int i = 1; i < 3; i++)
                if (Axis(standing.Half, i) < Axis(standing.Half, thin)) thin = i;

            for (int i = 0; i < 3; i++)
            {
                float h = Axis(standing.Half, i);
                float limit = (i == thin) ? h : h - Math.Min(HoleClip, h * 0.5f);
                if (Math.Abs(Axis(delta, i)) > limit) return false;
            }
            return true;
        }

        /// <summary>
        /// Any index other than 0 or 1 reads Z.
        /// </summary>
        private static float Axis(Vec3 v, int i) => i == 0 ? v.X : (i == 1 ? v.Y : v.Z);

        private static Vec3 Unit(int i) => i == 0 ? new Vec3(1f, 0f, 0f) : (i == 1 ? new Vec3(0f, 1f, 0f) : new Vec3(0f, 0f, 1f));
    }
}
