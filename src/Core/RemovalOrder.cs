/*
 * Works out the order in which an old hut's pieces come down, using axis-aligned boxes. RestsOn
 * decides whether one box sits on another, and every other method is built from it. Next picks a
 * free top piece that no staying piece depends on, through HoldsUp and HeldUpBy. NextDoorway first
 * gathers the pieces blocking a doorway, plus everything stacked on them, and then hands that set
 * to Next. TopOf climbs a stack, and InDoorway tests overlap with the new doorway boxes. Every
 * method returns a caller key taken from the pairs, not a list position, and -1 means there is no
 * piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The order a hut's pieces are taken down: from the top, never a piece that something still standing rests on,
    /// and never one that would leave a staying piece with nothing under it.
    /// </summary>
    public static class RemovalOrder
    {
        /// <summary>A piece's bottom within this much of the other's top is resting on it.</summary>
        public const float Touch = 0.15f;

        /// <summary>Two boxes count as resting together only if their footprints overlap by more than this — a seam is not a support.</summary>
        public const float Overlap = 0.1f;

        /// <summary>A doorway is inset into its wall by about this much.</summary>
        public const float DoorwayInset = 0.15f;

        /// <summary>Whether <paramref name="upper"/> sits on top of <paramref name="lower"/>.</summary>
        public static bool RestsOn(PieceBox upper, PieceBox lower)
        {
            // The first test compares the sums of Min.Y and Max.Y, which means comparing vertical
            // centres, so the upper box must be centred higher. Its bottom must lie within Touch
            // of the lower box's top, and both horizontal overlaps must exceed Overlap. Example:
            // lower Y 0..2 and upper Y 2.1..3 give sums 5.1 > 2 and a gap of 0.1 ≤ 0.15, so the
            // upper rests on the lower if the footprints overlap.
            return upper.Min.Y + upper.Max.Y > lower.Min.Y + lower.Max.Y
                   && Math.Abs(upper.Min.Y - lower.Max.Y) <= Touch
                   && Math.Min(upper.Max.X, lower.Max.X) - Math.Max(upper.Min.X, lower.Min.X) > Overlap
                   && Math.Min(upper.Max.Z, lower.Max.Z) - Math.Max(upper.Min.Z, lower.Min.Z) > Overlap;
        }

        /// <summary>
        /// Which of the pieces still here comes off first: the topmost one nothing rests on and that holds up none of
        /// the staying pieces. <c>-1</c> when there is none — unless <paramref name="allBuilt"/>, in which case the
        /// topmost piece nothing rests on is taken anyway.
        /// </summary>
        public static int Next(IReadOnlyList<KeyValuePair<int, PieceBox>> old, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround, bool allBuilt)
        {
            // topmost is the best candidate that is free and holds up no staying piece. The strict
            // > comparisons mean the earliest entry wins a tie.
            var topmost = -1;
            var topmostTop = float.MinValue;
            // Despite its name, this records the piece with the highest top among those nothing
            // rests on, whether or not it holds anything up. It is used only for the allBuilt
            // fallback.
            var northernmost = -1;
            var northernmostTop = float.MinValue;
            for (var i = 0; i < old.Count; i++)
            {
                var box = old[i].Value;
                var resting = false;
                // Only other old pieces count as resting on a candidate here. Staying pieces on it
                // are handled by HoldsUp below.
                for (var j = 0; j < old.Count && !resting; j++)
                {
                    resting = j != i && RestsOn(old[j].Value, box);
                }

                if (resting)
                {
                    continue;
                }

                var top = box.Max.Y;
                if (top > northernmostTop)
                {
                    northernmost = old[i].Key;
                    northernmostTop = top;
                }

                if (!HoldsUp(box, staying, onGround) && top > topmostTop)
                {
                    topmost = old[i].Key;
                    topmostTop = top;
                }
            }

            if (topmost >= 0)
            {
                return topmost;
            }

            // An empty list gives -1 whether or not allBuilt is set.
            return allBuilt ? northernmost : -1;
        }

        /// <summary>Whether an old piece lies in one of the new doorways deeply enough to be in the way of it.</summary>
        public static bool InDoorway(PieceBox old, IReadOnlyList<PieceBox> newDoors)
        {
            foreach (var door in newDoors)
            {
                var x = Math.Min(old.Max.X, door.Max.X) - Math.Max(old.Min.X, door.Min.X);
                var y = Math.Min(old.Max.Y, door.Max.Y) - Math.Max(old.Min.Y, door.Min.Y);
                var z = Math.Min(old.Max.Z, door.Max.Z) - Math.Max(old.Min.Z, door.Min.Z);
                // Vertical overlap must exceed DoorwayInset. Both horizontal overlaps must be
                // positive, and at least one must be deeper than the inset. Example: a wall piece
                // that reaches 0.1 into the door along X but spans 2 along Z counts as in the way.
                // A box that touches a corner by less than 0.15 each way does not.
                if (y > DoorwayInset && x > 0f && z > 0f && (x > DoorwayInset || z > DoorwayInset))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The next piece to take out of a doorway: among the doorway's pieces and everything resting on them,
        /// directly or through each other, the one <see cref="Next"/> picks. <c>-1</c> when none is in the doorway.
        /// </summary>
        public static int NextDoorway(IReadOnlyList<KeyValuePair<int, PieceBox>> old, ICollection<int> doorway, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround)
        {
            // cut holds positions in old, not keys. It starts with the pieces named in the doorway
            // set.
            var cut = new HashSet<int>();
            for (var i = 0; i < old.Count; i++)
            {
                if (doorway.Contains(old[i].Key))
                {
                    cut.Add(i);
                }
            }

            if (cut.Count == 0)
            {
                return -1;
            }

            // Each pass adds at most one piece and then rescans from the start, thanks to the
            // !grew loop condition. Passes repeat until nothing new rests on anything in cut. The
            // result is everything stacked on the doorway pieces, directly or through other
            // pieces.
            var grew = true;
            while (grew)
            {
                grew = false;
                for (var i = 0; i < old.Count && !grew; i++)
                {
                    if (cut.Contains(i))
                    {
                        continue;
                    }

                    foreach (var j in cut)
                    {
                        if (RestsOn(old[i].Value, old[j].Value))
                        {
                            grew = true;
                            break;
                        }
                    }

                    if (grew)
                    {
                        cut.Add(i);
                    }
                }
            }

            var pieces = new List<KeyValuePair<int, PieceBox>>();
            foreach (var i in cut)
            {
                pieces.Add(old[i]);
            }

            // allBuilt is false here, so the result can be -1 even when cut is not empty. That
            // happens when every free piece in it still holds up a staying piece.
            return Next(pieces, staying, onGround, false);
        }

        /// <summary>
        /// The top of the stack standing on <paramref name="key"/>: climbing from that piece to the highest piece
        /// resting on it, again and again. <paramref name="key"/> itself when it is not among the pieces or nothing
        /// rests on it.
        /// </summary>
        public static int TopOf(IReadOnlyList<KeyValuePair<int, PieceBox>> old, int key)
        {
            var floor = -1;
            for (var i = 0; i < old.Count && floor < 0; i++)
            {
                if (old[i].Key == key)
                {
                    floor = i;
                }
            }

            if (floor < 0)
            {
                return key;
            }

            // chain stops the climb from stepping back onto a piece already visited. At each level
            // the climb takes the resting piece with the highest top.
            var chain = new HashSet<int> { floor };
            while (true)
            {
                var above = -1;
                var aboveTop = float.MinValue;
                for (var i = 0; i < old.Count; i++)
                {
                    if (!chain.Contains(i) && RestsOn(old[i].Value, old[floor].Value) && old[i].Value.Max.Y > aboveTop)
                    {
                        above = i;
                        aboveTop = old[i].Value.Max.Y;
                    }
                }

                if (above < 0)
                {
                    return old[floor].Key;
                }

                chain.Add(above);
                floor = above;
            }
        }

        /// <summary>Whether taking this piece off would leave a staying piece with nothing under it.</summary>
        private static bool HoldsUp(PieceBox candidate, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround)
        {
            // The count is the number of staying pieces that would be left hanging. Any count
            // above zero blocks removal.
            return HeldUpBy(candidate, staying, onGround).Count > 0;
        }

        /// <summary>
        /// The staying pieces that rest on <paramref name="old"/>, are not on the ground, and rest on no other
        /// staying piece — the ones left hanging once it comes off.
        /// </summary>
        public static List<int> HeldUpBy(PieceBox old, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround)
        {
            // The returned values are positions in staying.
            var held = new List<int>();
            for (var i = 0; i < staying.Count; i++)
            {
                // Staying pieces on the ground are never at risk, whatever they rest on.
                if (!RestsOn(staying[i], old) || onGround(staying[i]))
                {
                    continue;
                }

                var supports = false;
                for (var j = 0; j < staying.Count && !supports; j++)
                {
                    // Only another staying piece counts as support. A staying piece resting on a
                    // different old piece is still reported.
                    supports = j != i && RestsOn(staying[i], staying[j]);
                }
                if (!supports)
                {
                    held.Add(i);
                }
            }

            return held;
        }
    }
}
