/*
 * Computes the boxes of one kitchen page from the content box, either for the three-column dish
 * table or the two-column feast table. Rows fixes the row count first. Page then derives every
 * other box in dependency order, so the card comes after the foot, because the card's height is
 * the space between the list and the foot. Boxes are given as centre x, top, width and height, so
 * buttons sit half their width in from the edge they hug.
 */
using System;

namespace VikingColonies.Core
{
    // One page of the kitchen: the list with its table and pager on top, the
    // card with its two buttons below it, and the foot with its button at the
    // bottom. The number of table rows follows from the height left over.
    public static class KitchenLayout
    {
        public const int MinRows = 3;
        public const int MaxRows = 8;
        public const float PagerHeight = 28f;
        public const float PagerButtonHeight = 26f;
        public const float PagerButtonWidth = 90f;
        public const float CardMin = 100f;
        public const float FootHeight = 82f;
        public const float StepWidth = 44f;
        public const float LayWidth = 130f;
        public const float CancelWidth = 90f;
        public const float TurnWidth = 110f;

        private const float Pad = 10f;
        private const float Gap = 12f;
        private const float HeadingRoom = 30f;
        private const float ButtonHeight = 30f;
        private const float ListFixed = 95f;

        public static KitchenPage Dishes(UiBox content)
        {
            // Dish table: a wide name column plus two narrow ones, with two step-sized card
            // buttons.
            return Page(content, StepWidth, StepWidth, new[] { 0.62f, 0.19f, 0.19f });
        }

        public static KitchenPage Feasts(UiBox content)
        {
            return Page(content, LayWidth, CancelWidth, 0.45f, 0.55f);
        }

        public static int Rows(UiBox content)
        {
            // Height left after the list's fixed part, the card's minimum, the foot and two gaps
            // is Height - 301. A height of 520 gives 219, or 8 rows of 26; 380 gives 3; anything
            // smaller, even negative, clamps to 3.
            float space = content.Height - ListFixed - Gap - CardMin - Gap - FootHeight;
            return Math.Max(MinRows, Math.Min(MaxRows, (int)Math.Floor(space / PagerButtonHeight)));
        }

        private static KitchenPage Page(UiBox c, float leftWidth, float rightWidth, params float[] shares)
        {
            var p = new KitchenPage();
            int rows = Rows(c);
            float width = c.Width - 20f;
            var list = new UiBox(c.X, c.Top, c.Width, ListFixed + rows * PagerButtonHeight);
            var heading = new UiBox(c.X, list.Top - HeadingRoom, width, PagerButtonHeight + rows * PagerButtonHeight);
            p.List = list;
            p.Table = Table(heading, rows, shares);
            p.Pager = new UiBox(c.X, p.Table.Box.Bottom - 2f, width, PagerHeight);
            // On narrow pages the pager buttons shrink to a fifth of the width, so a width of 300
            // gives 60 instead of 90.
            float pb = Math.Min(PagerButtonWidth, width * 0.2f);
            p.Next = new UiBox(p.Pager.Right - pb / 2f, p.Pager.Top - 1f, pb, PagerButtonHeight);
            p.Prev = new UiBox(p.Next.Left - 6f - pb / 2f, p.Pager.Top - 1f, pb, PagerButtonHeight);
            p.PagerText = FromTo(p.Pager.Left, p.Prev.Left - 8f, p.Pager.Top, PagerHeight);
            p.Foot = new UiBox(c.X, c.Bottom + FootHeight, c.Width, FootHeight);
            p.FootButton = FootButton(p.Foot, p.Foot.Right - Pad - TurnWidth / 2f, TurnWidth);
            p.FootBody = FromTo(p.Foot.Left + Pad, p.FootButton.Left - Pad, p.Foot.Top - HeadingRoom, p.Foot.Height - HeadingRoom - Pad);
            p.Card = new UiBox(c.X, list.Bottom - Gap, c.Width, list.Bottom - Gap - (p.Foot.Top + Gap));
            p.CardRight = FootButton(p.Card, p.Card.Right - Pad - rightWidth / 2f, rightWidth);
            // Placed 6 units left of the right button, so CardRight must exist first.
            p.CardLeft = FootButton(p.Card, p.CardRight.Left - 6f - leftWidth / 2f, leftWidth);
            p.CardMessage = FromTo(p.Card.Left + Pad, p.CardLeft.Left - Pad, p.CardLeft.Top, HeadingRoom);
            p.CardBody = FromTo(p.Card.Left + Pad, p.Card.Right - Pad, p.Card.Top - HeadingRoom, p.Card.Top - HeadingRoom - (p.CardLeft.Top + 4f));
            return p;
        }

        private static UiBox FromTo(float left, float right, float top, float height)
        {
            return new UiBox((left + right) / 2f, top, right - left, height);
        }

        private static UiBox FootButton(UiBox box, float x, float width)
        {
            // Buttons sit 40 units from their box's bottom edge: 10 of padding plus 30 of heading
            // room.
            return new UiBox(x, box.Bottom + Pad + HeadingRoom, width, ButtonHeight);
        }

        private static UiTable Table(UiBox box, int rows, float[] shares)
        {
            float left = box.Left + 6f, right = box.Right - 6f;
            float total = 0f; foreach (float s in shares) total += s;
            // Shares are divided by their total, so they need not sum to 1. A 400-wide box leaves
            // 388 inside its margins, and two 8-unit gaps leave 372, giving dish columns of about
            // 230.6, 70.7 and 70.7.
            float usable = right - left - 8f * (shares.Length - 1);
            var columns = new UiColumn[shares.Length];
            float x = left;
            for (int i = 0; i < shares.Length; i++)
            {
                float w = usable * shares[i] / total;
                columns[i] = new UiColumn(x + w / 2f, w);
                x += w + 8f;
            }
            return new UiTable(box, PagerButtonHeight, PagerButtonHeight, rows, columns);
        }
    }
}
