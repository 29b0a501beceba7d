/*
 * Lays out speech bubbles on screen without overlaps. Place sorts the asks and, for each one, lets
 * FirstFree try a fixed list of spots for a whole body. Inside clamps each spot sideways, and Free
 * tests it against the boxes already placed and the keep-out boxes. When no spot is free, the
 * bubble falls back to a sign. Every placed box, whole body or sign, joins the shared `taken`
 * list, so the order of placement decides who gets the better spots. Results come back in the
 * order asked, each with a tail x that TailAt keeps within its body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // One box on screen: X is the centre, Top the upper edge, in screen space with y
    // growing upward.
    public struct ScreenBox
    {
        public readonly float X, Top, Width, Height;

        public ScreenBox(float x, float top, float width, float height)
        {
            X = x;
            Top = top;
            Width = width;
            Height = height;
        }

        public float Left { get { return X - Width / 2; } }
        public float Right { get { return X + Width / 2; } }
        public float Bottom { get { return Top - Height; } }

        // Boxes that only touch at an edge do not overlap.
        public bool Overlaps(ScreenBox o)
        {
            // The comparisons are strict, so boxes that share an edge exactly do not overlap.
            return Left < o.Right && o.Left < Right && Bottom < o.Top && o.Bottom < Top;
        }
    }

    // What is asked of `BubbleLayout.Place` about one bubble: where the voice hangs, the
    // body's size, what kind it is, how far off, and which bubble it stands beside.
    public struct BubbleAsk
    {
        public readonly float AnchorX, AnchorY, Width, Height, Metres;
        public readonly BubbleKind Kind;
        /// <summary>
        /// The index of another ask in the same list; a negative or out-of-range index, or the
        /// bubble's own, means it has no partner.
        /// </summary>
        public readonly int Partner;

        public BubbleAsk(float anchorX, float anchorY, float width, float height, BubbleKind kind, float metres, int partner)
        {
            AnchorX = anchorX;
            AnchorY = anchorY;
            Width = width;
            Height = height;
            Kind = kind;
            Metres = metres;
            Partner = partner;
        }
    }

    // What one bubble is told, in the order it was asked: either the whole bubble — `Body`,
    // its tail ending at `TailX` — or the sign (`Body` then its box, `TailX` its tail).
    public struct BubblePlace
    {
        public readonly bool Whole;
        public readonly ScreenBox Body;
        public readonly float TailX;

        public BubblePlace(bool whole, ScreenBox body, float tailX)
        {
            Whole = whole;
            Body = body;
            TailX = tailX;
        }
    }

    // Where each of several speech bubbles goes on screen. Bubbles are placed by kind, then
    // nearest first; each takes the first spot over its speaker that touches no bubble
    // already placed, stays under the screen top and clear of the keep-out boxes. Past
    // MostWhole whole bubbles, or where no spot is free, a bubble gets a small sign instead.
    public static class BubbleLayout
    {
        // Most bubbles with a whole body.
        public const int MostWhole = 6;
        public const float Tail = 12f;          // from the anchor up to the body
        public const float Gap = 6f;            // clear space between boxes
        public const float TailInset = 22f;     // tail clear of the body's own edge

        // The size of the sign shown instead of a whole bubble.
        public const float SignWidth = 56f;
        public const float SignHeight = 44f;

        public static List<BubblePlace> Place(IReadOnlyList<BubbleAsk> asks,
            float screenWidth, float screenHeight, IReadOnlyList<ScreenBox> keepOut)
        {
            return Place(asks, screenWidth, screenHeight, keepOut, SignWidth, SignHeight);
        }

        public static List<BubblePlace> Place(IReadOnlyList<BubbleAsk> asks,
            float screenWidth, float screenHeight, IReadOnlyList<ScreenBox> keepOut,
            float signWidth, float signHeight)
        {
            // By kind, then nearest first, then in the order asked.
            var placed = new BubblePlace[asks.Count];
            var taken = new List<ScreenBox>();
            int wholeBodies = 0;
            // Lower Kind values go first regardless of distance; within one kind, a bubble at 4 m
            // is placed before one at 9 m, and two at 4 m keep the order they were asked in.
            foreach (int i in Enumerable.Range(0, asks.Count).OrderBy(i => (int)asks[i].Kind).ThenBy(i => asks[i].Metres).ThenBy(i => i))
            {
                BubbleAsk a = asks[i];
                // Once MostWhole whole bodies are placed, FirstFree is not tried again and every
                // remaining bubble gets a sign.
                ScreenBox? whole = wholeBodies >= MostWhole ? (ScreenBox?)null
                    : FirstFree(a, Lean(asks, i), screenWidth, screenHeight, taken, keepOut);
                if (whole.HasValue)
                {
                    wholeBodies++;
                    taken.Add(whole.Value);
                    placed[i] = new BubblePlace(true, whole.Value, TailAt(a.AnchorX, whole.Value, TailInset));
                    continue;
                }
                // A sign over the speaker, or one step higher when that spot is taken and
                // the higher one is free.
                ScreenBox mine = Inside(new ScreenBox(a.AnchorX, a.AnchorY + Tail + signHeight,
                    signWidth, signHeight), screenWidth);
                // Example: anchor y 100, sign height 44, bubble height 60: the first sign's Top is
                // 156, and the higher one's is 156 + 60 + 6 = 222.
                ScreenBox first = Inside(new ScreenBox(a.AnchorX, mine.Top + Math.Max(signHeight, a.Height) + Gap,
                    signWidth, signHeight), screenWidth);
                // The higher spot is used only when the first is taken and the higher one is free;
                // otherwise the sign keeps its first spot, so every ask gets a place.
                if (!Free(mine, screenHeight, taken, keepOut) && Free(first, screenHeight, taken, keepOut))
                {
                    mine = first;
                }
                // Signs join `taken` too, so later bubbles keep clear of them.
                taken.Add(mine);
                // The sign's tail stays at least half the sign's height from its edges.
                placed[i] = new BubblePlace(false, mine, TailAt(a.AnchorX, mine, signHeight / 2));
            }
            return placed.ToList();
        }

        // −1 leans left, 1 right, 0 keeps over the head: each bubble moves away from its
        // partner's anchor, and of two over one spot the earlier one moves left.
        private static int Lean(IReadOnlyList<BubbleAsk> asks, int i)
        {
            int j = asks[i].Partner;
            // Each bubble leans only by comparing its own anchor with its partner's; whether the
            // partner names it back is not checked.
            if (j < 0 || j >= asks.Count || j == i) return 0;
            float x = asks[i].AnchorX, y = asks[j].AnchorX;
            // Example: two asks both over x 300 naming each other: the lower index leans -1 and
            // the other 1, so they part.
            return x < y || (x == y && i < j) ? -1 : 1;
        }

        // Up over the head at three heights, shifted towards `lean`; then beside the head
        // on either side at two heights, first the side away from what is in the way. The
        // first free one wins.
        private static ScreenBox? FirstFree(BubbleAsk a, int lean, float screenWidth, float screenHeight,
            List<ScreenBox> taken, IReadOnlyList<ScreenBox> keepOut)
        {
            // The bottom of the first try; At adds the body's height to get its Top.
            float overHead = a.AnchorY + Tail;
            float lift = a.Height + Gap;
            // How far the body slides while its tail stays TailInset in from its edge; zero for
            // bodies narrower than twice TailInset.
            float shift = Math.Max(0, a.Width / 2 - TailInset);
            var tries = new List<ScreenBox>();
            for (int step = 0; step <= 2; step++)
            {
                // Three tries straight up, each one a body height plus Gap higher than the last.
                tries.Add(At(a.AnchorX + lean * shift, overHead + step * lift, a, screenWidth));
            }
            // The leaning side first, or else the side away from what the first try touches.
            ScreenBox first = tries[0];
            // With no lean, the side is chosen from the first over-head try alone.
            int spill = lean != 0 ? lean : AwayFrom(first, a.AnchorX, taken);
            foreach (int side in new[] { spill, -spill })
            {
                for (int step = 0; step <= 1; step++)
                {
                    // Side tries move by half the width plus Gap, so the body's near edge sits Gap
                    // beyond the anchor's x.
                    tries.Add(At(a.AnchorX + side * (a.Width / 2 + Gap), overHead + step * lift, a, screenWidth));
                }
            }

            // The list order is the order of preference: three over the head, then two on one
            // side, then two on the other.
            foreach (ScreenBox box in tries)
            {
                if (Free(box, screenHeight, taken, keepOut))
                {
                    return box;
                }
            }
            return null;
        }

        // Whether `box` stays under the screen top, touches no placed box and overlaps no
        // keep-out box.
        private static bool Free(ScreenBox box, float screenHeight, List<ScreenBox> taken, IReadOnlyList<ScreenBox> keepOut)
        {
            // Placed boxes must stay Gap apart, while keep-out boxes may meet an edge exactly;
            // only the top is tested against the screen here, since Inside has already handled
            // left and right.
            return box.Top <= screenHeight && !taken.Any(t => Touches(box, t)) && !keepOut.Any(k => k.Overlaps(box));
        }

        // The side away from the first placed box that `box` touches; right when none.
        private static int AwayFrom(ScreenBox box, float anchorX, List<ScreenBox> taken)
        {
            foreach (ScreenBox t in taken)
            {
                if (Touches(box, t))
                {
                    // Example: an anchor at 200 touching a box centred at 260 gives -1, to the
                    // left.
                    return anchorX < t.X ? -1 : 1;
                }
            }
            return 1;
        }

        // Closer than Gap counts as touching.
        private static bool Touches(ScreenBox a, ScreenBox b)
        {
            // Each box is in effect grown by Gap, so boxes less than Gap apart count as touching.
            return a.Left < b.Right + Gap && b.Left < a.Right + Gap
                && a.Bottom < b.Top + Gap && b.Bottom < a.Top + Gap;
        }

        private static ScreenBox At(float x, float bottom, BubbleAsk a, float screenWidth)
        {
            // `bottom` is the body's lower edge, so its Top is bottom plus height.
            return Inside(new ScreenBox(x, bottom + a.Height, a.Width, a.Height), screenWidth);
        }

        private static ScreenBox Inside(ScreenBox box, float screenWidth)
        {
            float x = box.X;
            // A body as wide as the screen or wider is centred; otherwise it slides back until it
            // meets the nearer edge. The height is never clamped.
            if (box.Width >= screenWidth)
            {
                x = screenWidth / 2;
            }
            else if (box.Left < 0)
            {
                x = box.Width / 2;
            }
            else if (box.Right > screenWidth)
            {
                x = screenWidth - box.Width / 2;
            }
            return new ScreenBox(x, box.Top, box.Width, box.Height);
        }

        // The tail meets the body as close over the anchor as the inset allows.
        private static float TailAt(float anchorX, ScreenBox body, float inset)
        {
            // Example: a body from 100 to 300 with inset 22 keeps the tail between 122 and 278, so
            // an anchor at 90 gives 122; for a body narrower than twice the inset both limits meet
            // at its centre.
            float inLeft = body.Left + Math.Min(inset, body.Width / 2);
            float inRight = body.Right - Math.Min(inset, body.Width / 2);
            return Math.Max(inLeft, Math.Min(inRight, anchorX));
        }
    }
}
