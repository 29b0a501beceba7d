/*
 * Lays out each report window from the top down, given its width and, for tables, its row count.
 * Every method starts from the same side inset, subtitle line and top box. Each following box is
 * placed under the bottom of the box above it, with fixed gaps. Every method ends with a lowest
 * box whose bottom, plus CloseRoom, becomes the window height. All y values are negative and grow
 * more negative further down, so heights are negated bottoms.
 */
namespace VikingColonies.Core
{
    /// <summary>
    ///     Where each box of a tick list sits, and how tall its window is, for every width.
    /// </summary>
    public static class TickListLayout
    {
        public const int PerPage = 12;
        public const float TitleBottom = -54f;
        public const float CloseRoom = 58f;
        public const float TickColumn = 44f;
        public const float TickSize = 28f;
        public const float RowHeight = 30f;
        public const float HeadedTickColumn = 90f;
        const float Side = 30f;
        const float Pad = 10f;
        const float SubtitleTop = -58f;
        const float SubtitleHeight = 24f;
        const float BoxTop = -90f;
        const float PageWidth = 70f;
        const float FootHeight = 30f;

        public static TickListBoxes For(float width, float hintHeight, int rows, int ticks,
            float tickColumn = TickColumn)
        {
            // half is half the width less Side, and the margins come a further Pad in; width 600
            // gives half 270 and margins at -260 and 260.
            var half = width / 2 - Side;
            var left = -half + Pad;
            var right = half - Pad;

            TickListBoxes t = default(TickListBoxes);
            t.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);

            t.Hint = CampWindowLayout.FromTo(left, right, -120f, hintHeight);

            // The table sits 6 below the hint and is 26 plus one RowHeight per row tall.
            var box = new UiBox(0, t.Hint.Bottom - 6f, right - left, 26f + rows * RowHeight);

            // Each tick column is tickColumn wide, and the last column takes what is left after 12
            // and 8 per tick are taken off. Example: width 600 with 2 ticks gives 520 - 12 - 16 =
            // 492, so the last column is 492 - 88 = 404.
            var chosen = box.Width - 12f - 8 * ticks;
            var widths = new float[ticks + 1];
            for (var i = 0; i < ticks; i++) widths[i] = tickColumn;
            widths[ticks] = chosen - ticks * tickColumn;
            t.Table = CampWindowLayout.TallRows(box, rows, RowHeight, 0, widths);

            var foot = box.Bottom - 8f;
            // Next is placed 35, half its width, in from the right margin, and Prev is one button
            // width plus 8 to its left. Foot fills the space from the left margin up to 8 before
            // Prev.
            t.Next = new UiBox(right - 35f, foot, PageWidth, FootHeight);
            t.Prev = new UiBox(t.Next.X - PageWidth - 8f, foot, PageWidth, FootHeight);
            t.Foot = CampWindowLayout.FromTo(left, t.Prev.Left - 8f, foot, FootHeight);

            // The lowest control ends FootHeight plus 10 below foot. Box spans from BoxTop down to
            // there, and Height adds CloseRoom below it.
            var controls = foot - FootHeight - 10f;
            t.Box = new UiBox(0, BoxTop, 2 * half, BoxTop - controls);
            t.Height = -controls + CloseRoom;
            return t;
        }

        /// <summary>
        ///     Where a column's tick starts, a little to the left of the column.
        /// </summary>
        public static float TickLeft(TickListBoxes t, int column)
        {
            return t.Table.Columns[column].X - 14f;
        }

        /// <summary>
        ///     A field page's boxes and window height, for every width.
        /// </summary>
        public static FieldBoxes Field(float width)
        {
            const float rows = 52f;
            const float assignment = 66f;

            var half = width / 2 - Side;
            var left = -half + Pad;
            var right = half - Pad;

            FieldBoxes f = default(FieldBoxes);
            f.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);

            const float field = 76f;
            // The field box is 76 plus 52 tall, and its body ends 6 above the top of the Crop
            // button at its foot.
            f.Field = new UiBox(0, BoxTop, 2 * half, field + rows);
            f.Bigger = CampWindowLayout.FootButton(f.Field, right - 25f, 50f);
            f.Smaller = CampWindowLayout.FootButton(f.Field, f.Bigger.Left - 8f - 25f, 50f);
            f.Crop = CampWindowLayout.FootButton(f.Field, left + HeadedTickColumn, 180f);
            f.FieldBody = CampWindowLayout.Body(f.Field, f.Crop.Top + 6f);

            // The worked-by box starts 12 below the field box, and its body stops 6 above Assign.
            f.WorkedBy = new UiBox(0, f.Field.Bottom - 12f, 2 * half, field + assignment);
            f.Assign = CampWindowLayout.FootButton(f.WorkedBy, 0, 220f);
            f.WorkedByBody = CampWindowLayout.Body(f.WorkedBy, f.Assign.Top + 6f);

            f.Reply = CampWindowLayout.FromTo(-half, half, f.WorkedBy.Bottom - 6f, TickSize);
            f.Height = -f.Reply.Bottom + CloseRoom;
            return f;
        }

        /// <summary>
        ///     A tower page's report, stock table and page switch, for every width and every number of stock rows.
        /// </summary>
        public static AreaBoxes Area(float width, int rows)
        {
            const float stock = 76f;

            var half = width / 2 - Side;
            var left = -half + Pad;
            var right = half - Pad;
            const float give = TickSize;

            AreaBoxes a = default(AreaBoxes);
            a.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);

            const float asked = 92f;
            a.Area = new UiBox(0, BoxTop, 2 * half, stock + asked);
            // The two foot buttons share the inner width with a 12 gap, each placed half its width
            // in from its own margin.
            var wide = (right - left - 12f) / 2;
            a.TakeBack = CampWindowLayout.FootButton(a.Area, left + wide / 2, wide);
            a.Keep = CampWindowLayout.FootButton(a.Area, right - wide / 2, wide);
            a.AreaBody = CampWindowLayout.Body(a.Area, a.TakeBack.Top + 6f);

            var stockTop = a.Area.Bottom - 12f;
            // The table starts one RowHeight under stockTop, and its four columns take 28, 28, 24
            // and 20 percent of the width.
            var tableBox = new UiBox(0, stockTop - RowHeight, right - left, 26f + rows * RowHeight);
            a.Table = CampWindowLayout.TallRows(tableBox, rows, RowHeight, 0, 0.28f, 0.28f, 0.24f, 0.2f);

            var given = a.Table.Columns[a.Table.Columns.Length - 1];
            a.GiveButtons = new UiBox[rows];
            // Each give button is TickSize tall and sits (30 - 28) / 2 = 1 below its row's top in
            // the last column. With 0 rows the array is empty.
            for (var i = 0; i < rows; i++)
                a.GiveButtons[i] = new UiBox(given.X, a.Table.Row(i).Top - (RowHeight - give) / 2, given.Width, give);

            a.Note = CampWindowLayout.FromTo(left, right, a.Table.Box.Bottom - 6f, 24f);

            var foot = a.Note.Bottom - 6f;
            a.Prev = new UiBox(left + HeadedTickColumn / 2, foot, HeadedTickColumn, RowHeight);
            a.Next = new UiBox(right - HeadedTickColumn / 2, foot, HeadedTickColumn, RowHeight);
            // Page fills the space between Prev and Next, with a gap of 8 on each side.
            a.Page = CampWindowLayout.FromTo(a.Prev.Right + 8f, a.Next.Left - 8f, foot, RowHeight);

            var controls = foot - RowHeight - Pad;
            // Give spans from the stock top down to Pad below the page switch, so it frames the
            // table, the note and the switch.
            a.Give = new UiBox(0, stockTop, 2 * half, stockTop - controls);
            a.Reply = CampWindowLayout.FromTo(-half, half, a.Give.Bottom - 6f, TickSize);
            a.Height = -a.Reply.Bottom + CloseRoom;
            return a;
        }

        /// <summary>
        ///     A tower page's report alone, for every width.
        /// </summary>
        public static GuardPostBoxes GuardPost(float width)
        {
            var half = width / 2 - Side;

            GuardPostBoxes report = default(GuardPostBoxes);
            report.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);

            const float asked = 66f;
            report.Tower = new UiBox(0, BoxTop, 2 * half, 76f + asked);
            report.Next = CampWindowLayout.FootButton(report.Tower, 0, 220f);
            report.TowerBody = CampWindowLayout.Body(report.Tower, report.Next.Top + 6f);

            report.Reply = CampWindowLayout.FromTo(-half, half, report.Tower.Bottom - 6f, TickSize);
            report.Height = -report.Reply.Bottom + CloseRoom;
            return report;
        }
    }
}
