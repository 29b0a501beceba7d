/*
 * Decides what happens to the owner's own building pieces when a colony hut is taken down or
 * replaced, treating every piece as an axis-aligned box. Fates first marks pieces that collide
 * with the colony's new build as in the way. It then keeps re-judging the rest until nothing
 * changes, so pieces that leaned on a departing piece are judged again. The other methods order
 * the resulting work: what comes down first, when a piece may go back, and what a settler says
 * about a hold-up. All of them build on Touches, DependsOn and RemovalOrder.RestsOn.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>One piece in a colony hut's own structure — a wall, an exit door, a shelf, a
    /// bench, a brazier — with what is needed to judge it.</summary>
    public sealed class OwnPiece
    {
        public OwnPiece(PieceBox box, bool onGround, bool holdsThings, bool playersBed)
        { Box = box; OnGround = onGround; HoldsThings = holdsThings; PlayersBed = playersBed; }

        public PieceBox Box { get; }
        /// <summary>
        /// A grounded piece always stays in Judge, whatever is removed around it.
        /// </summary>
        public bool OnGround { get; }
        /// <summary>A chest, a cooking surface, a fire pit, a rack, a table — anything that
        /// holds or makes a thing. Its contents survive it: never take it down full.</summary>
        public bool HoldsThings { get; }
        /// <summary>A bed the colony did not build.</summary>
        public bool PlayersBed { get; }
    }

    // Why a piece has to wait, and for what.
    public enum OwnPieceWait
    {
        /// <summary>
        /// The wait of every piece that stays, is put back or is in the way.
        /// </summary>
        None,
        /// <summary>It holds something.</summary>
        HoldsThings,
        /// <summary>A bed of the owner's own.</summary>
        PlayersBed,
        /// <summary>Nothing will hold it up once the hut is down.</summary>
        NothingHoldsIt,
    }

    /// <summary>
    /// One piece's outcome; Fates returns these in the same order as the own list.
    /// </summary>
    public struct OwnPieceVerdict
    {
        public OwnPieceVerdict(OwnPieceFate fate, OwnPieceWait wait, int which)
        { Fate = fate; Wait = wait; Which = which; }

        public OwnPieceFate Fate { get; }
        /// <summary>What keeps it for now — <see cref="OwnPieceWait.None"/> when nothing does.</summary>
        public OwnPieceWait Wait { get; }
        /// <summary>The colony's piece it runs into when <see cref="Fate"/> is
        /// <see cref="OwnPieceFate.InTheWay"/>, the removed piece it touches when it is put back,
        /// otherwise −1.</summary>
        public int Which { get; }
    }

    /// <summary>
    /// What happens to a colony hut's own structure when the hut is taken down: which of the
    /// owner's pieces stand, which are in the way of the colony's, which are put back, and which
    /// have to wait.
    /// </summary>
    public static class OwnPieceRules
    {
        /// <summary>True when two boxes meet on a face: they overlap on at least two axes and are
        /// not apart on any.</summary>
        public static bool Touches(PieceBox a, PieceBox b)
        {
            // Each span is the length of overlap along one axis; a negative span is the gap
            // between the boxes on that axis.
            float xSpan = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X);
            float ySpan = Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y);
            float zSpan = Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z);
            // A gap wider than 0.15 on any axis means the boxes are apart, so slightly smaller
            // gaps still count as contact.
            if (xSpan < -0.15f || ySpan < -0.15f || zSpan < -0.15f) return false;
            // An axis counts as shared only with more than 0.1 of overlap, and two shared axes
            // make a face contact. Example: two 2×2×2 cubes 0.05 apart along X give spans −0.05, 2
            // and 2, so they touch; cubes meeting only along an edge share one axis and do not.
            int faces = (xSpan > 0.1f ? 1 : 0) + (ySpan > 0.1f ? 1 : 0) + (zSpan > 0.1f ? 1 : 0);
            return faces >= 2;
        }

        /// <summary>The fate of every own piece, in order, against the colony's pieces that are
        /// built, kept, kept for a while and taken away.</summary>
        public static List<OwnPieceVerdict> Fates(
            IReadOnlyList<OwnPiece> own,
            IReadOnlyList<PieceBox> built,
            IReadOnlyList<PieceBox> kept,
            IReadOnlyList<PieceBox> keptForAWhile,
            IReadOnlyList<PieceBox> takenAway)
        {
            // Everything that leaves from the own pieces' point of view, takenAway first and then
            // keptForAWhile; a put-back verdict's Which indexes this combined list.
            var goUnder = new List<PieceBox>(takenAway);
            goUnder.AddRange(keptForAWhile);

            // What is where after the hut is down.
            var newLevel = new List<PieceBox>(built);
            // Everything standing once the hut is down; Judge checks a leaving piece against this
            // to see whether it can be put back.
            newLevel.AddRange(kept);
            newLevel.AddRange(keptForAWhile);

            var fate = new List<OwnPieceVerdict>();
            // Stays until it is shown to be in the way, or left to wait.
            var stays = new bool[own.Count];
            for (int i = 0; i < own.Count; i++)
            {
                // RunsInto gives the index of the first built box this piece collides with, or a
                // negative number. Pieces found in the way here are never judged again.
                int hitsBuilding = RunsInto(own[i].Box, built);
                if (hitsBuilding >= 0)
                {
                    fate.Add(new OwnPieceVerdict(OwnPieceFate.InTheWay, OwnPieceWait.None, hitsBuilding));
                    stays[i] = false;
                }
                else
                {
                    fate.Add(new OwnPieceVerdict(OwnPieceFate.Stays, OwnPieceWait.None, -1));
                    stays[i] = true;
                }
            }

            // Repeats until no staying piece changes. stays only ever flips from true to false, so
            // the loop runs at most one pass per own piece, plus one more.
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int i = 0; i < own.Count; i++)
                {
                    if (fate[i].Fate == OwnPieceFate.InTheWay) continue;
                    OwnPieceVerdict verdict = Judge(i, own, stays, kept, goUnder, newLevel);
                    // An unchanged verdict is skipped. A changed one is always stored, but only a
                    // flip of stays forces another pass.
                    if (verdict.Fate == fate[i].Fate && verdict.Wait == fate[i].Wait
                        && verdict.Which == fate[i].Which) continue;
                    fate[i] = verdict;
                    // Once it is going, a piece may be the one thing holding up the piece
                    // built on top of it, and that goes too.
                    if (stays[i] && verdict.Fate != OwnPieceFate.Stays)
                    {
                        stays[i] = false;
                        changed = true;
                    }
                }
            }
            return fate;
        }

        private static OwnPieceVerdict Judge(int i, IReadOnlyList<OwnPiece> own, bool[] stays,
            IReadOnlyList<PieceBox> kept, List<PieceBox> removed, List<PieceBox> newLevel)
        {
            OwnPiece piece = own[i];
            // A piece that is grounded, or rests on a kept box or on an own piece still staying,
            // keeps its support whatever else is removed.
            if (piece.OnGround || RestsOnAny(piece.Box, kept) || RestsOnOwn(i, own, stays))
                return new OwnPieceVerdict(OwnPieceFate.Stays, OwnPieceWait.None, -1);

            int runsUnder = -1;
            bool goesNow = false;
            // The piece goes if it touches a removed box, which records the first such index, or
            // touches another own piece that has stopped staying; in the latter case runsUnder
            // stays −1.
            for (int k = 0; k < removed.Count && !goesNow; k++)
                if (Touches(piece.Box, removed[k])) { goesNow = true; runsUnder = k; }
            for (int j = 0; j < own.Count && !goesNow; j++)
                goesNow = j != i && !stays[j] && Touches(piece.Box, own[j].Box);
            // Nothing it touches is leaving, so it stays even though it rests on nothing kept.
            if (!goesNow) return new OwnPieceVerdict(OwnPieceFate.Stays, OwnPieceWait.None, -1);

            // A bed he brought waits.
            if (piece.PlayersBed) return new OwnPieceVerdict(OwnPieceFate.Waits, OwnPieceWait.PlayersBed, -1);
            // Anything holding or making a thing waits too.
            if (piece.HoldsThings) return new OwnPieceVerdict(OwnPieceFate.Waits, OwnPieceWait.HoldsThings, -1);

            // Otherwise the test is what is standing there after the hut is down: if something
            // holds it, it is put back; if nothing does, it waits.
            bool rests = false;
            // The new level counts by touch, not by resting, and every box is tested with no early
            // exit.
            foreach (PieceBox bought in newLevel)
                rests |= Touches(piece.Box, bought);
            // Own pieces still staying can also hold it.
            for (int j = 0; j < own.Count && !rests; j++)
                rests = j != i && stays[j] && Touches(piece.Box, own[j].Box);
            return rests
                ? new OwnPieceVerdict(OwnPieceFate.PutBack, OwnPieceWait.None, runsUnder)
                : new OwnPieceVerdict(OwnPieceFate.Waits, OwnPieceWait.NothingHoldsIt, -1);
        }

        private static bool RestsOnAny(PieceBox box, IReadOnlyList<PieceBox> under)
        {
            foreach (PieceBox g in under)
                if (RemovalOrder.RestsOn(box, g)) return true;
            return false;
        }

        /// <summary>
        /// Only own pieces still marked as staying can carry piece i, so a piece that stops staying
        /// takes its load with it on the next pass.
        /// </summary>
        private static bool RestsOnOwn(int i, IReadOnlyList<OwnPiece> own, bool[] stays)
        {
            for (int j = 0; j < own.Count; j++)
                if (j != i && stays[j] && RemovalOrder.RestsOn(own[i].Box, own[j].Box)) return true;
            return false;
        }

        /// <summary>
        /// Collision with the built level is decided by StorehouseRules.InTheWayOf, and its index
        /// becomes the verdict's Which.
        /// </summary>
        private static int RunsInto(PieceBox box, IReadOnlyList<PieceBox> built)
        {
            return StorehouseRules.InTheWayOf(box, built);
        }

        /// <summary>Which of the kept boxes are held up by any of <paramref name="takenAway"/>,
        /// in ascending order.</summary>
        public static List<int> KeptForAWhile(
            IReadOnlyList<PieceBox> kept,
            IReadOnlyList<PieceBox> takenAway,
            Func<PieceBox, bool> onGround)
        {
            // The SortedSet drops duplicates when one kept box is held up by several taken-away
            // boxes, and it keeps the indices in ascending order.
            var held = new SortedSet<int>();
            foreach (PieceBox down in takenAway)
                foreach (int i in RemovalOrder.HeldUpBy(down, kept, onGround))
                    held.Add(i);
            return new List<int>(held);
        }

        /// <summary>The first of a list of verdicts that is keeping a piece back — either in the
        /// way or waiting — or −1 when none is.</summary>
        public static int FirstWait(IReadOnlyList<OwnPieceVerdict> verdicts)
        {
            // Example: verdicts Stays, PutBack, Waits give 2.
            for (int i = 0; i < verdicts.Count; i++)
                if (verdicts[i].Fate == OwnPieceFate.InTheWay || verdicts[i].Fate == OwnPieceFate.Waits)
                    return i;
            return -1;
        }

        /// <summary>How many of a list of verdicts are put back.</summary>
        public static int PutBackCount(IReadOnlyList<OwnPieceVerdict> verdicts)
        {
            int count = 0;
            foreach (OwnPieceVerdict verdict in verdicts)
                if (verdict.Fate == OwnPieceFate.PutBack) count++;
            return count;
        }

        public static OwnPieceWhy WhyOf(OwnPieceVerdict verdict, bool stand)
        {
            // stand chooses how a piece that holds things is described: true reads as KeepsWhat,
            // false as Full.
            return WhyOf(verdict, stand ? OwnPieceWhy.KeepsWhat : OwnPieceWhy.Full);
        }

        /// <summary>What a settler should say, keeping back from taking a hut down that cannot come
        /// down as it stands. <paramref name="holds"/> is why a waiting piece holds things, resolved
        /// per piece: <see cref="OwnPieceWhy.HasItem"/> or <see cref="OwnPieceWhy.KeepsWhat"/> are
        /// passed through, anything else reads as <see cref="OwnPieceWhy.Full"/>.</summary>
        public static OwnPieceWhy WhyOf(OwnPieceVerdict verdict, OwnPieceWhy holds)
        {
            // In the way takes precedence over any wait; stays and put-back give None.
            if (verdict.Fate == OwnPieceFate.InTheWay) return OwnPieceWhy.InTheWay;
            if (verdict.Fate != OwnPieceFate.Waits) return OwnPieceWhy.None;
            switch (verdict.Wait)
            {
                case OwnPieceWait.HoldsThings:
                    // Any other holds value, None included, reads as Full.
                    return holds == OwnPieceWhy.KeepsWhat || holds == OwnPieceWhy.HasItem ? holds : OwnPieceWhy.Full;
                case OwnPieceWait.PlayersBed: return OwnPieceWhy.PlayersBed;
                // NothingHoldsIt, and any other wait on a waiting verdict, give NothingHoldsIt.
                default: return OwnPieceWhy.NothingHoldsIt;
            }
        }

        /// <summary>Which of an own hut's pieces take part in taking it away: those that do not
        /// simply stay.</summary>
        public static List<int> ForTakeDown(IReadOnlyList<OwnPiece> own, IReadOnlyList<PieceBox> hutPieces)
        {
            // With nothing built, kept or kept for a while, the new level is empty, so a piece is
            // put back only against an own piece that stays; every hut piece counts as taken away.
            List<OwnPieceVerdict> verdicts = Fates(own, new PieceBox[0], new PieceBox[0],
                new PieceBox[0], hutPieces);
            var part = new List<int>();
            for (int i = 0; i < verdicts.Count; i++)
                if (verdicts[i].Fate != OwnPieceFate.Stays) part.Add(i);
            return part;
        }

        /// <summary>Whether <paramref name="a"/> has to come down before <paramref name="b"/>:
        /// either it rests on it, or it touches it without carrying it and is the smaller of the two.</summary>
        public static bool DependsOn(PieceBox a, PieceBox b)
        {
            // If a rests on b, a must come down first.
            if (RemovalOrder.RestsOn(a, b)) return true;
            // If b rests on a, or the two do not touch, a does not depend on b. Example: a 1×1×1
            // box touching a 2×2×2 one depends on it, since 1 < 7.92. Two boxes within 1% of each
            // other's volume depend on neither, so the relation never holds both ways by size.
            if (RemovalOrder.RestsOn(b, a) || !Touches(a, b)) return false;
            // Of two touching pieces, the clearly smaller one is taken to be wedged into the larger.
            return Volume(a) < Volume(b) * 0.99f;
        }

        private static float Volume(PieceBox box)
        {
            // A negative extent counts as zero, so an inverted box has no volume.
            return Math.Max(0f, box.Max.X - box.Min.X) * Math.Max(0f, box.Max.Y - box.Min.Y)
                * Math.Max(0f, box.Max.Z - box.Min.Z);
        }

        /// <summary>Whether <paramref name="putBack"/> touches <paramref name="old"/>, so it has
        /// to be taken down first.</summary>
        public static bool TakeDownFirst(PieceBox putBack, PieceBox old)
        {
            return Touches(putBack, old);
        }

        /// <summary>
        /// Whether <paramref name="putBack"/> may be put down as it is: it touches none of
        /// <paramref name="oldStanding"/>, and every piece of the new level it touches is standing.
        /// </summary>
        public static bool ReadyToGoBack(PieceBox putBack, IReadOnlyList<PieceBox> oldStanding,
            IReadOnlyList<PieceBox> newLevel, IReadOnlyList<bool> newStanding)
        {
            // Any contact with a still-standing old piece blocks the piece. A newStanding list
            // shorter than newLevel counts its missing entries as not standing.
            foreach (PieceBox old in oldStanding)
                if (Touches(putBack, old)) return false;
            // A hut goes up a piece at a time, so each piece it touches has to be standing already.
            for (int i = 0; i < newLevel.Count; i++)
                if (Touches(putBack, newLevel[i]) && (i >= newStanding.Count || !newStanding[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// The own piece that must come down first for <paramref name="old"/> to come down —
        /// the one touching it, or the one that depends on that — or −1 when none is.
        /// Pieces already counted are skipped, so the chain cannot loop.
        /// </summary>
        public static int FirstToTakeDown(PieceBox old, IReadOnlyList<PieceBox> standing)
        {
            // Starts from the first standing piece that touches old.
            int wedge = -1;
            for (int i = 0; i < standing.Count && wedge < 0; i++)
                if (TakeDownFirst(standing[i], old)) wedge = i;
            if (wedge < 0) return -1;
            var counted = new HashSet<int>();
            // Then walks up the chain, moving each time to the first uncounted piece that depends
            // on the current one, until none does. Example: a shelf touches the old wall and a
            // lamp rests on the shelf, so the lamp is returned. counted.Add fails on a repeat,
            // which ends the walk.
            while (wedge >= 0 && counted.Add(wedge))
            {
                int resting = -1;
                for (int i = 0; i < standing.Count && resting < 0; i++)
                    if (!counted.Contains(i) && DependsOn(standing[i], standing[wedge])) resting = i;
                if (resting < 0) break;
                wedge = resting;
            }
            return wedge;
        }

        /// <summary>
        /// The next own piece to put back: one that is ready to go back and depends on no other
        /// piece that is down. −1 when nothing is ready to move.
        /// </summary>
        public static int NextToPutBack(IReadOnlyList<PieceBox> down, IReadOnlyList<PieceBox> oldStanding,
            IReadOnlyList<PieceBox> newLevel, IReadOnlyList<bool> newStanding)
        {
            // Pieces are tried in list order, so the first ready piece that depends on no other
            // down piece wins.
            for (int i = 0; i < down.Count; i++)
            {
                if (!ReadyToGoBack(down[i], oldStanding, newLevel, newStanding)) continue;
                // If piece i depends on another piece still down, that one must go back first, so
                // i is passed over for now.
                bool bearing = false;
                for (int j = 0; j < down.Count && !bearing; j++)
                    bearing = j != i && DependsOn(down[i], down[j]);
                if (!bearing) return i;
            }
            return -1;
        }

        /// <summary>
        /// The axis-aligned box of a shape placed at <paramref name="position"/> with <paramref
        /// name="rotation"/>, seen relative to <paramref name="origin"/> with <paramref name="turn"/>
        /// taken out.
        /// </summary>
        public static PieceBox BoxIn(Vec3 shapeMin, Vec3 shapeMax, Vec3 position, Quat rotation,
            Vec3 origin, Quat turn)
        {
            // Puts the placement into the frame of origin and turn: the offset is rotated by the
            // inverse turn, and the shape's rotation is combined with that inverse; both
            // quaternions are normalized first.
            Quat away = turn.Normalized.Inverse;
            Vec3 at = away.Rotate(position - origin);
            Quat then = away * rotation.Normalized;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            // The eight corners come from the three low bits of corner: bit 0 picks X, bit 1 Y and
            // bit 2 Z, with min for 0 and max for 1, so corner 5 is max X, min Y, max Z.
            for (int corner = 0; corner < 8; corner++)
            {
                var p = new Vec3((corner & 1) == 0 ? shapeMin.X : shapeMax.X,
                                 (corner & 2) == 0 ? shapeMin.Y : shapeMax.Y,
                                 (corner & 4) == 0 ? shapeMin.Z : shapeMax.Z);
                Vec3 w = at + then.Rotate(p);
                // The result is the smallest axis-aligned box around the turned corners, so a
                // rotated shape gets a box larger than its own.
                minX = Math.Min(minX, w.X); minY = Math.Min(minY, w.Y); minZ = Math.Min(minZ, w.Z);
                maxX = Math.Max(maxX, w.X); maxY = Math.Max(maxY, w.Y); maxZ = Math.Max(maxZ, w.Z);
            }
            return new PieceBox(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
        }
    }
}
