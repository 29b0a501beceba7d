/*
 * Computes the screen boxes of the hut management window: centred tabs, the four-panel hut page,
 * the fields table and a paged list, with the same paging buttons near the bottom of the content
 * area. A box's X is its centre and Y grows upward, so rows move down by subtraction. Panels are
 * cut into a body plus foot buttons through CampWindowLayout helpers. HutListBoxes keeps the list
 * geometry so the foot can be placed again once the number of shown rows is known.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core {
    public struct HutListBoxes {
        public UiBox Box, Header, Foot, Prev, Next, Page;
        public float RowsTop, RowStep, RowHeight, Left, Right;
        public int Rows;
        /// <summary>
        /// Row i sits RowStep below row i - 1, counted down from RowsTop.
        /// </summary>
        public UiBox Row(int i) => CampWindowLayout.FromTo(Left, Right, RowsTop - RowStep * i, RowHeight);
        public UiBox FootAfter(int shown) {
            // The last shown row is clamped to 1..Rows, so with no rows shown the foot still sits
            // under row 0. For example, Rows 10 and shown 3 put it under row 2.
            int last = Math.Max(1, Math.Min(shown, Rows)) - 1;
            return CampWindowLayout.FromTo(Left, Right, Row(last).Bottom - 8f, Foot.Height);
        }
    }

    public static class HutWindowLayout {
        public const float Width = 760f, Height = 740f;
        public const float TabTop = -62f, TabHeight = 34f, ReplyHeight = 28f, FieldRow = 32f, BedsHeight = 150f;
        const float Pad = 10f, Gap = 12f, ButtonHeight = 30f, Half = 350f;
        public static UiBox Content => CampWindowLayout.Span(-132f, -682f);

        public static UiBox[] Tabs(int count) {
            // Tabs are as wide as fit in 700 with Pad between them, capped at BedsHeight (150).
            // For example, 5 tabs get (700 - 40) / 5 = 132.
            float w = Math.Min(BedsHeight, (Half * 2f - Pad * (count - 1)) / count);
            // left is the centre of the first tab, which centres the row on 0. For example, 4 tabs
            // of 150 get centres -240, -80, 80 and 240.
            float left = -(count * w + (count - 1) * Pad) / 2f + w / 2f;
            var boxes = new UiBox[count];
            for (int i = 0; i < count; i++) boxes[i] = new UiBox(left + i * (w + Pad), TabTop, w, TabHeight);
            return boxes;
        }

        public static HutBoxes Hut(bool workers, bool job, int jobButtons) {
            var l = new HutBoxes();
            l.Reply = CampWindowLayout.FromTo(-Half, Half, -654f, ReplyHeight);
            // The hut page fills from bodyTop down to 6 above the reply line's top.
            float bodyTop = -132f, topLimit = l.Reply.Top + 6f;
            float middle = (bodyTop - topLimit - Gap) / 2f;
            float colWidth = 344f;
            // With a worker or job panel, the top row takes half the space left after the Gap.
            // Otherwise it keeps BedsHeight, and the lower Level and Building row takes the rest.
            float topHeight = workers || job ? middle : BedsHeight;
            float lowHeight = bodyTop - topLimit - Gap - topHeight;
            float lowTop = bodyTop - topHeight - Gap;
            float leftX = -Half + colWidth / 2f, rightX = Half - colWidth / 2f;
            // Without a job panel, the worker panel spans the full 700 width, centred. The job
            // panel then stays as a zero-height box in the right column.
            l.Worker = job ? new UiBox(leftX, bodyTop, colWidth, topHeight) : new UiBox(0f, bodyTop, 700f, topHeight);
            l.Job = job ? new UiBox(rightX, bodyTop, colWidth, topHeight) : new UiBox(rightX, bodyTop, colWidth, 0f);
            l.Level = new UiBox(leftX, lowTop, colWidth, lowHeight);
            l.Building = new UiBox(rightX, lowTop, colWidth, lowHeight);
            // Two action buttons fit side by side in a column: (344 - 20 - 8) / 2 = 158, capped at
            // 200.
            float actionWidth = Math.Min((colWidth - Pad * 2f - 8f) / 2f, 200f);
            float recallX = l.Worker.Right - Pad - actionWidth / 2f, hireX = recallX - actionWidth - 8f;
            var recall = CampWindowLayout.FootButton(l.Worker, recallX, actionWidth);
            // Hire and Fire form a second row, ButtonHeight + 8 above the Recall and AutoHire row.
            float rowTwo = recall.Top + ButtonHeight + 8f;
            l.Hire = new UiBox(hireX, rowTwo, actionWidth, ButtonHeight);
            l.Fire = new UiBox(recallX, rowTwo, actionWidth, ButtonHeight);
            l.AutoHire = new UiBox(hireX, recall.Top, actionWidth, ButtonHeight);
            l.Recall = recall;
            // The worker body stops above the second button row only when workers is set.
            // Otherwise it reaches down to Pad above the panel bottom.
            l.WorkerBody = CampWindowLayout.Body(l.Worker, workers ? rowTwo + 6f : l.Worker.Bottom + Pad);
            l.JobButtons = new UiBox[jobButtons];
            if (jobButtons > 0) {
                float inner = l.Job.Width - Pad * 2f;
                // A single job button is up to 220 wide; several buttons are paired at 158 each.
                float buttonWidth = jobButtons == 1 ? Math.Min(220f, inner) : Math.Min((inner - 8f) / 2f, 200f);
                int rows = (jobButtons + 1) / 2;
                var base0 = CampWindowLayout.FootButton(l.Job, l.Job.X, buttonWidth);
                for (int i = 0; i < jobButtons; i++) {
                    int column = i / 2;
                    // column counts pairs, and sitting is how many buttons share that pair, so a
                    // leftover last button is centred.
                    int sitting = Math.Min(2, jobButtons - column * 2);
                    float x = sitting == 1 ? l.Job.X : l.Job.X + (i % 2 == 0 ? -1f : 1f) * (buttonWidth + 8f) / 2f;
                    // Pairs stack upward from the foot row, with the first pair highest. For
                    // example, 3 buttons put 0 and 1 one row above the foot and 2 alone, centred,
                    // on it.
                    l.JobButtons[i] = new UiBox(x, base0.Top + (rows - 1 - column) * (ButtonHeight + 8f), buttonWidth, ButtonHeight);
                }
            }
            // JobButtons[0] is in the top button row, so the job body ends above every button.
            float jobBodyTop = jobButtons > 0 ? l.JobButtons[0].Top + 6f : l.Job.Bottom + Pad;
            l.JobBody = job ? CampWindowLayout.Body(l.Job, jobBodyTop) : new UiBox(l.Job.X, bodyTop, colWidth, 0f);
            l.Upgrade = CampWindowLayout.FootButton(l.Level, l.Level.X, 220f);
            l.LevelBody = CampWindowLayout.Body(l.Level, l.Upgrade.Top + 6f);
            float halfWidth = (colWidth - Pad * 2f - 8f) / 2f;
            // Build and TakeDown split the building foot into two halves of 158 each, inset by
            // Pad.
            l.Build = CampWindowLayout.FootButton(l.Building, l.Building.Left + Pad + halfWidth / 2f, halfWidth);
            l.TakeDown = CampWindowLayout.FootButton(l.Building, l.Building.Right - Pad - halfWidth / 2f, halfWidth);
            l.BuildingBody = CampWindowLayout.Body(l.Building, l.Build.Top + 6f);
            return l;
        }

        public static HutFieldsBoxes Fields(int rows) {
            var l = new HutFieldsBoxes { Box = Content };
            float left = l.Box.Left + Pad, right = l.Box.Right - Pad;
            // Below the count line come an auto tick box with its label to the right, then the
            // table, then a message line.
            l.Count = CampWindowLayout.FromTo(left, right, l.Box.Top - ButtonHeight, ReplyHeight);
            l.AutoTick = new UiBox(left + 14f, l.Count.Bottom - 6f, ReplyHeight, ReplyHeight);
            l.AutoLabel = CampWindowLayout.FromTo(l.AutoTick.Right + 8f, right, l.AutoTick.Top, ReplyHeight);
            var body = new UiBox(0f, l.AutoLabel.Bottom - Pad, right - left, 26f + rows * FieldRow);
            // The table is 26 tall plus FieldRow per row, and the five column shares add up to 1.
            l.Table = CampWindowLayout.TallRows(body, rows, FieldRow, 0f, 0.3f, 0.14f, 0.14f, 0.24f, 0.18f);
            var assign = l.Table.Columns[l.Table.Columns.Length - 1];
            l.Assign = new UiBox[rows];
            // Each assign button sits in the last column, 1 above its row's top, and is capped at
            // 110 wide.
            for (int i = 0; i < rows; i++) l.Assign[i] = new UiBox(assign.X, l.Table.Row(i).Top - 1f, Math.Min(assign.Width, 110f), ButtonHeight);
            l.Message = CampWindowLayout.FromTo(left, right, l.Table.Box.Bottom - Pad, 26f);
            Pages(l.Box, out l.Prev, out l.Next, out l.Page);
            return l;
        }

        public static HutListBoxes List(int rows, float foot) {
            var l = new HutListBoxes { Box = Content, Rows = rows };
            l.Left = l.Box.Left + Pad;
            l.Right = l.Box.Right - Pad;
            l.Header = CampWindowLayout.FromTo(l.Left, l.Right, l.Box.Top - ButtonHeight, ReplyHeight);
            l.RowsTop = l.Header.Bottom - 4f;
            l.RowStep = ButtonHeight;
            l.RowHeight = ReplyHeight;
            // The foot goes under the last of all rows; FootAfter moves it up when fewer rows are
            // shown.
            l.Foot = CampWindowLayout.FromTo(l.Left, l.Right, l.Row(rows - 1).Bottom - 8f, foot);
            Pages(l.Box, out l.Prev, out l.Next, out l.Page);
            return l;
        }

        static void Pages(UiBox box, out UiBox prev, out UiBox next, out UiBox page) {
            // Paging buttons sit Pad + ButtonHeight above the box bottom, with Prev and Next 105
            // to either side of the page label.
            float y = box.Bottom + Pad + ButtonHeight;
            prev = new UiBox(box.X - 105f, y, 90f, ButtonHeight);
            next = new UiBox(box.X + 105f, y, 90f, ButtonHeight);
            page = new UiBox(box.X, y, 100f, ButtonHeight);
        }
    }
}
