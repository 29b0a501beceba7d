using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The order pieces are taken down in.  A piece that nothing else being taken down
    /// rests on goes before the pieces beneath it, and a piece that still holds up one
    /// of the pieces that stay is left until nothing else can go.
    /// </summary>
    public static class RemovalOrder
    {
	        // How far apart a piece and the one below it may be and still count as resting on it.
	        public const float Touch = 0.15f;
	        // How far two pieces have to overlap across and in depth for one to rest on the other.
	        public const float Overlap = 0.1f;
	        /// <summary>
	        /// Not read by any method here.
	        /// </summary>
	        public const float DoorwayInset = 0.15f;

        // One block rests on another when its middle is higher, its bottom is within a
        // touch of the other's top, and the two overlap by more than a little both across
        // and in depth, so a piece set against another is not above it.
        public static bool RestsOn(PieceBox upper, PieceBox lower)
        {
	            // Compared both ways, so a bottom a touch below the other's top still counts.
	            float sitting = Math.Abs(upper.Min.Y - lower.Max.Y);
	            // Comparing sums of bottom and top compares middles without halving: 0+2 against
	            // 1+3 puts the first below.
	            return upper.Min.Y + upper.Max.Y > lower.Min.Y + lower.Max.Y
                && sitting <= RemovalOrder.Touch
	                && Math.Min(upper.Max.X, lower.Max.X) - Math.Max(upper.Min.X, lower.Min.X) > Overlap
	                && Math.Min(upper.Max.Z, lower.Max.Z) - Math.Max(upper.Min.Z, lower.Min.Z) > Overlap;
	        }

        // Of the pieces being taken away that nothing else being taken away rests on, the
        // highest one that holds up none of the pieces staying.  Failing that, when
        // everything has been built, the highest of them anyway; otherwise -1.
        public static int Next(IReadOnlyList<KeyValuePair<int, PieceBox>> old, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround, bool allBuilt)
        {
            // Keys, not list positions, are returned; -1 means nothing was picked yet.
            int best = -1;
            int fallback = -1;
            float bestAbove = float.MinValue;
            float fallbackHeight = float.MinValue;
            for (int i = 0; i < old.Count; i++)
            {
                PieceBox box = old[i].Value;
                bool restsOnSomething = false;
                // Only pieces also being taken away can block one; staying pieces on top are
                // judged by HoldsUp.
                for (int j = 0; j < old.Count && !restsOnSomething; j++)
                {
                    restsOnSomething = j != i && RestsOn(old[j].Value, box);
                }
                if (restsOnSomething)
                {
                    continue;
                }
                float height = box.Max.Y;
                // The fallback is tracked before the HoldsUp test so it may be a piece that still
                // holds something up.
                if (height > fallbackHeight)
                {
                    fallback = old[i].Key;
                    fallbackHeight = height;
                }
	                if (HoldsUp(box, staying, onGround))
	                {
	                    continue;
	                }
                else if (height > bestAbove)
                {
                    best = old[i].Key;
                    bestAbove = height;
                }
            }
            // With nothing free to take, a supporting piece is taken only once everything has been
            // built; otherwise the caller waits.
            return best >= 0 ? best : (allBuilt ? fallback : -1);
        }

	        /// <summary>
	        /// Whether a piece overlaps one of the new doors by more than a touch in height
	        /// and by more than a touch across or in depth.
	        /// </summary>
        public static bool InDoorway(PieceBox old, IReadOnlyList<PieceBox> newDoors)
        {
	            foreach (PieceBox door in newDoors)
	            {
	                float across = Math.Min(old.Max.X, door.Max.X) - Math.Max(old.Min.X, door.Min.X);
	                float tall = Math.Min(old.Max.Y, door.Max.Y) - Math.Max(old.Min.Y, door.Min.Y);
	                float deep = Math.Min(old.Max.Z, door.Max.Z) - Math.Max(old.Min.Z, door.Min.Z);
	                // Across and depth must both overlap at all, and at least one by more than a
	                // touch, so a piece only grazing a door's edge stays.
	                if (tall > Touch && across > 0f && deep > 0f
	                    && (across > Touch || deep > Touch))
	                {
	                    return true;
	                }
	            }
            return false;
        }

        /// <summary>
        /// The next piece to take down of what stands in a doorway together with everything
        /// resting on it in turn, or -1 when nothing stands in the doorway.
        /// </summary>
	        public static int NextDoorway(IReadOnlyList<KeyValuePair<int, PieceBox>> old, ICollection<int> doorway, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround)
	        {
	            // Holds positions in old, not keys.
	            HashSet<int> seelct = new HashSet<int>();
	            for (int i = 0; i < old.Count; i++)
	            {
	                if (doorway.Contains(old[i].Key))
	                {
	                    seelct.Add(i);
	                }
	            }
	            if (seelct.Count == 0)
	            {
	                return -1;
	            }
	            // Grows one piece per pass and restarts the scan, until a full pass adds nothing;
	            // each piece joins at most once, so this ends.
	            bool grew = true;
	            while (grew)
	            {
	                grew = false;
	                for (int i = 0; i < old.Count; i++)
	                {
	                    if (seelct.Contains(i))
	                    {
	                        continue;
	                    }
	                    foreach (int c in seelct)
	                    {
	                        if (RestsOn(old[i].Value, old[c].Value))
	                        {
	                            seelct.Add(i);
	                            grew = true;
	                            break;
	                        }
	                    }
	                    if (grew)
	                    {
	                        break;
	                    }
	                }
	            }
	            List<KeyValuePair<int, PieceBox>> list = new List<KeyValuePair<int, PieceBox>>();
	            foreach (int i in seelct)
	            {
	                list.Add(old[i]);
	            }
	            // False, so a doorway stack whose every free piece still holds something up gives
	            // -1 rather than a fallback.
	            return Next(list, staying, onGround, false);
	        }

	        /// <summary>
	        /// The top of what rests on <paramref name="key"/>, climbing to the highest piece
	        /// resting on each in turn.  The key itself when it is not among the pieces or
	        /// nothing rests on it.
	        /// </summary>
	        public static int TopOf(IReadOnlyList<KeyValuePair<int, PieceBox>> old, int key)
	        {
	            int start = -1;
	            for (int i = 0; i < old.Count && start < 0; i++)
	            {
	                if (old[i].Key == key)
	                {
	                    start = i;
	                }
	            }
	            if (start < 0)
	            {
	                return key;
	            }
	            // Marks visited positions so two pieces resting on each other cannot loop forever.
	            HashSet<int> seen = new HashSet<int> { start };
	            while (true)
	            {
	                int up = -1;
	                float height = float.MinValue;
	                for (int i = 0; i < old.Count; i++)
	                {
	                    // Ties in height keep the earlier piece, since only a strictly higher top
	                    // replaces it.
	                    if (seen.Contains(i) || !RestsOn(old[i].Value, old[start].Value)
	                        || old[i].Value.Max.Y <= height)
	                    {
	                        continue;
	                    }
	                    up = i;
	                    height = old[i].Value.Max.Y;
	                }
	                if (up < 0)
	                {
	                    return old[start].Key;
	                }
	                seen.Add(up);
	                start = up;
	            }
	        }

	        private static bool HoldsUp(PieceBox candidate, IReadOnlyList<PieceBox> staying, Func<PieceBox, bool> onGround)
	        {
	            return HeldUpBy(candidate, staying, onGround).Count > 0;
	        }

	        /// <summary>
	        /// Which of the pieces that will remain rest on the piece being taken away
	        /// without standing on the ground or resting on another remaining piece.
	        /// Those would be left hanging, so the piece should not be removed yet.
	        /// </summary>
	        public static List<int> HeldUpBy(PieceBox old, IReadOnlyList<PieceBox> staying,
	            Func<PieceBox, bool> onGround)
	        {
	            List<int> holders = new List<int>();
	            for (int j = 0; j < staying.Count; j++)
	            {
	                // A staying piece on the ground never needs this one.
	                if (!RestsOn(staying[j], old) || onGround(staying[j]))
	                {
	                    continue;
	                }
	                bool ownSupport = false;
	                for (int i = 0; i < staying.Count && !ownSupport; i++)
	                {
	                    // Any other staying piece it rests on counts as support, even if that
	                    // piece is itself unsupported.
	                    ownSupport = i != j && RestsOn(staying[j], staying[i]);
	                }
	                if (!ownSupport)
	                {
	                    holders.Add(j);
	                }
	            }
	            return holders;
	        }
    }
}
