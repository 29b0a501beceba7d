/*
 * Chooses which on-screen box a gamepad selection moves to. Coordinates grow upward, since First
 * treats the largest Top as topmost. Next scores every other box by its distance in the pressed
 * direction plus doubled sideways misalignment, and rejects boxes that lie behind or too far off
 * line. First and its filtered form pick the starting box, and Same keeps the selection near its
 * old place after the boxes are rebuilt. Every method returns an index into the list it was given,
 * or -1.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Moves a gamepad selection between boxes laid out on screen: the stick chooses the box that lies
    /// that way from the one lit. Pure: boxes in, index out.
    /// </summary>
    public static class GamepadMap
    {
        /// <summary>Overlap tolerated when judging direction and alignment.</summary>
        private const float Slack = 2f;

        /// <summary>The box that lies that way from this one, or -1 if nothing does. Nearest that way
        /// counts first, then how well the two line up.</summary>
        public static int Next(IReadOnlyList<UiBox> places, int from, PadWay way)
        {
            // A null list or an out-of-range starting index gives -1 instead of throwing.
            if (places == null || from < 0 || from >= places.Count) return -1;
            var here = places[from];
            int best = -1;
            float bestCost = float.MaxValue;
            for (int i = 0; i < places.Count; i++)
            {
                if (i == from) continue;
                var there = places[i];
                bool across = way == PadWay.Left || way == PadWay.Right;
                float gap;
                switch (way)
                {
                    // Gap along the pressed direction, positive when the other box lies wholly
                    // beyond; the default case handles Left.
                    case PadWay.Right: gap = there.Left - here.Right; break;
                    case PadWay.Up: gap = there.Bottom - here.Top; break;
                    case PadWay.Down: gap = here.Bottom - there.Top; break;
                    default: gap = here.Left - there.Right; break;
                }
                // Overlap up to Slack is still accepted, so boxes that touch or overlap slightly
                // stay reachable.
                if (gap < -Slack) continue; // lies the other way
                // How far the two stand apart in the other direction.
                float apart = across ? Gap(here.Bottom, here.Top, there.Bottom, there.Top)
                    : Gap(here.Left, here.Right, there.Left, there.Right);
                // Allow more misalignment the further away the box lies.
                float openness = Math.Max(0f, gap) + Slack;
                // With a gap of 10, a box up to 12 off line is accepted; with no gap, only up to
                // 2.
                if (apart > openness) continue;
                // Nearest that way, then most nearly in line.
                float away = across ? Math.Abs(Middle(here) - Middle(there)) : Math.Abs(here.X - there.X);
                // The gap counts once, misalignment twice and the centre offset a tenth. Moving
                // right, a level box 10 away costs 10, while a box 5 away but 6 off line costs at
                // least 17, so the level box wins.
                float cost = Math.Max(0f, gap) + 2f * apart + 0.1f * away;
                if (cost < bestCost) { bestCost = cost; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The box the menu opens on: the leftmost of those level with the topmost box.
        /// </summary>
        public static int First(IReadOnlyList<UiBox> places)
        {
            if (places == null || places.Count == 0) return -1;
            int top = 0;
            for (int i = 1; i < places.Count; i++)
            {
                // The largest Top is the topmost box; ties keep the earlier index.
                if (places[i].Top > places[top].Top) top = i;
            }
            // Among the boxes that overlap the topmost one vertically, take the leftmost.
            int first = top;
            for (int i = 0; i < places.Count; i++)
            {
                // Gap is zero when the two vertical ranges overlap or touch, so this keeps only
                // boxes level with the topmost.
                if (Gap(places[i].Bottom, places[i].Top, places[top].Bottom, places[top].Top) <= 0f)
                {
                    if (places[i].Left < places[first].Left) first = i;
                }
            }
            return first;
        }

        /// <summary>
        /// As First, but only among boxes whose top is not above the given line; all boxes when none is.
        /// </summary>
        public static int First(IReadOnlyList<UiBox> places, float below)
        {
            if (places == null) return -1;
            var below2 = new List<UiBox>();
            var index = new List<int>();
            for (int i = 0; i < places.Count; i++)
            {
                // Boxes whose top lies more than Slack above the line are left out; index maps
                // positions in the filtered list back to the original list.
                if (places[i].Top > below + Slack) continue;
                below2.Add(places[i]);
                index.Add(i);
            }
            int picked = First(below2);
            // If nothing lies under the line, this falls back to the whole list.
            return picked < 0 ? First(places) : index[picked];
        }

        /// <summary>
        /// The box nearest to where the chosen one stood once the list has been rebuilt, or First when
        /// nothing was chosen.
        /// </summary>
        public static int Same(IReadOnlyList<UiBox> before, int chosen, IReadOnlyList<UiBox> after)
        {
            if (after == null || after.Count == 0) return -1;
            // With no previous selection, or an invalid one, the selection starts afresh with
            // First.
            if (before == null || chosen < 0 || chosen >= before.Count) return First(after);
            var at = before[chosen];
            int best = 0;
            float bestCost = float.MaxValue;
            for (int i = 0; i < after.Count; i++)
            {
                var b = after[i];
                float across = b.X - at.X;
                float away = Middle(b) - Middle(at);
                // Squared distance between the X values and the vertical middles. The index found
                // is in the rebuilt list, and ties keep the earlier box.
                float cost = across * across + away * away;
                if (cost < bestCost) { bestCost = cost; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Top minus half the height.
        /// </summary>
        private static float Middle(UiBox b) => b.Top - b.Height / 2f;

        /// <summary>
        /// The tab beside the open one, or -1 when the open one is out of range or the step leaves it.
        /// </summary>
        public static int StepTab(int tabs, int open, int step)
        {
            if (open < 0 || open >= tabs) return -1;
            int next = open + step;
            return next < 0 || next >= tabs ? -1 : next;
        }

        /// <summary>
        /// Distance between two ranges, or zero when they overlap or touch.
        /// </summary>
        private static float Gap(float lowA, float highA, float lowB, float highB)
            => Math.Max(0f, Math.Max(lowA - highB, lowB - highA));
    }
}
