/*
 * Lays out the Camp window as plain rectangles in the window's own frame: x runs from -Half to
 * +Half about the middle, and y falls from 0 at the top, so lower boxes have more negative values.
 * Boxes are given by the middle of their top edge, and Left, Right and Bottom are worked out from
 * that. The page builders chain small helpers (Row, Span, FromTo, FootButton, Body, Pager,
 * TallRows), and each part is placed relative to ones already placed. For example, on the people
 * page the table comes first, then the pager under it, then the card, then its buttons from right
 * to left, then the message and the body. Every call builds its boxes afresh from constants, so no
 * state is shared between calls.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>One button of the window's bottom row: its middle and its width.</summary>
    public struct RowButton
    {
        /// <summary>The middle of the button, in the window's own coordinates.</summary>
        public readonly float X;
        public readonly float Width;

        public RowButton(float x, float width) { X = x; Width = width; }

        /// <summary>
        /// Close, at X 0 with Width 140, spans -70 to 70.
        /// </summary>
        public float Left { get { return X - Width / 2f; } }
        public float Right { get { return X + Width / 2f; } }
    }

    /// <summary>A rectangle laid on the window: the middle of its top edge, its width and its height.</summary>
    public struct UiBox
    {
        /// <summary>The middle of the top edge, in the window's own coordinates (-Y is downwards).</summary>
        public readonly float X;
        /// <summary>
        /// Top is the higher edge; a lower Top means further down the window.
        /// </summary>
        public readonly float Top;
        public readonly float Width;
        public readonly float Height;

        public UiBox(float x, float top, float width, float height)
        {
            X = x;
            Top = top;
            Width = width;
            Height = height;
        }

        public float Left { get { return X - Width / 2f; } }
        public float Right { get { return X + Width / 2f; } }
        /// <summary>
        /// Height is subtracted because y falls downwards, so Top -132 with Height 100 gives Bottom
        /// -232.
        /// </summary>
        public float Bottom { get { return Top - Height; } }
    }

    /// <summary>One column of a table: the middle of it and its width.</summary>
    public struct UiColumn
    {
        public readonly float X;
        public readonly float Width;

        public UiColumn(float x, float width) { X = x; Width = width; }

        public float Left { get { return X - Width / 2f; } }
        public float Right { get { return X + Width / 2f; } }
    }

    /// <summary>
    /// A table laid out: the box it sits in, the header row over it, and the rows
    /// under that, each a plain rectangle in the window's own frame.
    /// </summary>
    public struct UiTable
    {
        /// <summary>
        /// The box covers the header and all body rows together.
        /// </summary>
        public readonly UiBox Box;

        public readonly float HeaderHeight;
        public readonly float RowHeight;
        /// <summary>
        /// The number of body rows below the header.
        /// </summary>
        public readonly int Rows;
        /// <summary>
        /// An array, so copies of this struct share the same columns.
        /// </summary>
        public readonly UiColumn[] Columns;

        public UiTable(UiBox box, float headerHeight, float rowHeight, int rows, UiColumn[] columns)
        {
            Box = box;
            HeaderHeight = headerHeight;
            RowHeight = rowHeight;
            Rows = rows;
            Columns = columns;
        }

        /// <summary>The header row.</summary>
        public UiBox Header { get { return new UiBox(Box.X, Box.Top, Box.Width, HeaderHeight); } }

        /// <summary>One of the body's rows, from the top down.</summary>
        public UiBox Row(int i) { return new UiBox(Box.X, Box.Top - HeaderHeight - i * RowHeight, Box.Width, RowHeight); }
    }

    /// <summary>
    /// The settings box: one row per setting, a label on the left and its control
    /// on the right.
    /// </summary>
    public struct YourSettingsLayout
    {
        /// <summary>Which setting each line holds, top to bottom.</summary>
        public const int RowCount = 6;
        /// <summary>
        /// Row indices for Label, Control, Tick and Note. Less, SizeWords and More write row 4 out
        /// as a number, so moving Size means changing them too.
        /// </summary>
        public const int Hugin = 0;
        public const int WordsOverHeads = 1;
        public const int SmallTalk = 2;
        public const int Death = 3;
        public const int Size = 4;
        public const int Language = 5;

        /// <summary>One row to the next.</summary>
        public const float RowStep = 30f;

        /// <summary>
        /// The height of 28 against a step of 30 leaves a gap of 2 between rows.
        /// </summary>
        public const float RowHeight = 28f;

        /// <summary>
        /// Label centres at Left + 62, half of this width, so the label starts flush at Left;
        /// change both together.
        /// </summary>
        public const float LabelWidth = 124f;

        /// <summary>The width of the words between the size buttons.</summary>
        public const float SizeWordsWidth = 70f;

        /// <summary>The height the settings box takes.</summary>
        public static float BoxHeight { get { return 220f; } }

        /// <summary>Where the label goes: down its column, on the same line as the control.</summary>
        public UiBox Label(int i) { return new UiBox(Left + 62f, RowsTop - RowStep * i, LabelWidth, RowHeight); }

        /// <summary>Where the control goes: the rest of the row.</summary>
        public UiBox Control(int i)
        {
            // The control starts 8 after the label ends. With Camp's Left 16 and Right 340, split
            // is 148, so the control runs from 148 to 340: X 244, width 192.
            float split = Left + LabelWidth + 8f;
            return new UiBox((split + Right) / 2f, RowsTop - RowStep * i, Right - split, RowHeight);
        }

        /// <summary>The tick's own box, at the left of the control.</summary>
        public UiBox Tick(int i)
        {
            // A square RowHeight wide, flush with the control's left edge: from 148 to 176, X 162.
            UiBox c = Control(i);
            return new UiBox(c.Left + RowHeight / 2f, c.Top, RowHeight, RowHeight);
        }

        /// <summary>The remark after the tick, in the rest of the control's box.</summary>
        public UiBox Note(int i)
        {
            UiBox c = Control(i);
            UiBox tick = Tick(i);
            // The note starts 6 past the tick. In the same example it runs from 182 to 340: width
            // 158, X 261.
            return new UiBox((tick.Right + 6f + c.Right) / 2f, c.Top, c.Right - tick.Right - 6f, RowHeight);
        }

        /// <summary>The size line: the words with a button either side of them.</summary>
        public UiBox Less { get { return new UiBox(Control(Size).Left + 18f, RowsTop - RowStep * 4f, 36f, RowHeight); } }
        /// <summary>
        /// The 35 and 18 are half of SizeWordsWidth and of the 36 buttons, with gaps of 4. Less
        /// spans 148–184, the words 188–258, and More 262–298.
        /// </summary>
        public UiBox SizeWords { get { return new UiBox(Less.Right + 4f + 35f, RowsTop - RowStep * 4f, SizeWordsWidth, RowHeight); } }
        public UiBox More { get { return new UiBox(SizeWords.Right + 4f + 18f, RowsTop - RowStep * 4f, 36f, RowHeight); } }

        /// <summary>The top of the first row and the box's inner edges.</summary>
        public float RowsTop;
        /// <summary>
        /// Camp fills RowsTop, Left and Right. Every box above is worked out from them on each
        /// call; none is stored.
        /// </summary>
        public float Left;
        public float Right;
    }

    /// <summary>
    /// The Camp window, laid out once: its overview boxes, its pages and their
    /// tables, pagers and buttons, and the bottom row.
    /// </summary>
    public static class CampWindowLayout
    {
        /// <summary>
        /// The window's full size. The pages span 2 × Half = 700, leaving OverviewSide, 30, on each
        /// side.
        /// </summary>
        public const float Width = 760f;
        public const float Height = 740f;

        public const float CloseWidth = 140f;

        public const float SubtitleTop = -100f;

        /// <summary>The top and bottom of the pages' area.</summary>
        public const float OverviewTop = -132f;
        /// <summary>
        /// The pages' area is 550 tall, from -132 down to -682.
        /// </summary>
        public const float OverviewBottom = -682f;

        /// <summary>The margin either side of the pages and the gap between boxes.</summary>
        public const float OverviewSide = 30f;
        public const float BoxGap = 12f;

        /// <summary>The Discord line: one line.</summary>
        public const float DiscordLineHeight = 20f;
        public const float DiscordLineWidth = 420f;

        /// <summary>Where the overview's boxes end.</summary>
        public const float OverviewBoxesBottom = -656f;

        /// <summary>The quick start card and its buttons.</summary>
        public const float QuickLineHeight = 24f;
        public const float QuickMoveWidth = 90f;
        public const float QuickPlaceWidth = 150f;
        public const float QuickNotNowWidth = 110f;
        public const float HandOverWidth = 140f;
        public const float HandOverHeight = 30f;
        public const float BoxPad = 10f;
        /// <summary>
        /// 40: the button plus one pad below it.
        /// </summary>
        public const float HandOverRoom = HandOverHeight + BoxPad;
        public const float IdleLineHeight = 20f;
        public const float IdleLineRoom = 34f;
        public const float HeadingRoom = 30f;
        public const float ColumnGap = 8f;
        public const float TableHeader = 26f;
        public const float TableRow = 26f;
        public const float WordColumn = 66f;
        public const float BoxButtonHeight = 30f;
        public const float PagerHeight = 30f;
        public const float PagerButtonWidth = 90f;
        /// <summary>
        /// Half the width of the pages; every full-width box is 2 × Half.
        /// </summary>
        private const float Half = 350f;
        public const float RaiseAllHallWidth = 260f;
        public const float RaiseAllWorkWidth = 220f;
        public const float SortWidth = 130f;
        public const int PeopleTextSize = 14;
        public const float MessageHeight = 16f;

        /// <summary>The bottom row's buttons.</summary>
        public static readonly RowButton Alarm = new RowButton(-270f, 170f);
        /// <summary>
        /// The bottom row from left to right: Alarm -355..-185, Guide -175..-80, Close -70..70,
        /// Report 140..270, Feedback 280..370. Each stays inside the window's ±380.
        /// </summary>
        public static readonly RowButton Guide = new RowButton(-127.5f, 95f);
        public static readonly RowButton Close = new RowButton(0f, 140f);
        public static readonly RowButton Report = new RowButton(205f, 130f);
        public static readonly RowButton Feedback = new RowButton(325f, 90f);

        public static RowButton[] BottomRow
        {
            // A new array on every read, so callers may change it freely.
            get { return new[] { Alarm, Guide, Close, Report, Feedback }; }
        }

        /// <summary>The Discord line, just above the bottom of the pages' area.</summary>
        public static UiTable DiscordLine
        {
            // The line spans -662 to -682, which fills the strip between OverviewBoxesBottom and
            // OverviewBottom. Its single column is 12 narrower than the line, leaving 6 each side.
            get { return new UiTable(new UiBox(0f, -662f, DiscordLineWidth, DiscordLineHeight), 0f, DiscordLineHeight, 1, new[] { new UiColumn(0f, DiscordLineWidth - 12f) }); }
        }

        /// <summary>The overview's three top boxes, the row of boxes under them, and the work line under those.</summary>
        public static OverviewBoxes Overview(bool storehouse, bool steps) { return Overview(storehouse, steps, false, false); }

        /// <summary>
        /// With steps only, totalH = 524 - 24 = 500, giving good 190, wide 170 and work 140. With
        /// quick start the split is 180/150/170. With neither, 512 is split 256/256.
        /// </summary>
        public static OverviewBoxes Overview(bool storehouse, bool steps, bool danger, bool quickStart)
        {
            bool work = steps || quickStart;
            // One gap lies between the top and wide rows; a second appears when a work box
            // follows.
            float totalH = (OverviewTop - OverviewBoxesBottom) - (work ? 2f : 1f) * BoxGap;
            float goodH = quickStart ? totalH * 0.36f : work ? totalH * 0.38f : totalH * 0.5f;
            float wideH = quickStart ? totalH * 0.30f : work ? totalH * 0.34f : totalH - goodH;
            float workH = work ? totalH - goodH - wideH : 0f;
            // goodTop is where the wide row starts. With steps: -132 - 190 - 12 = -334; wideTop =
            // -334 - 170 - 12 = -516; the work box ends at -656.
            float goodTop = OverviewTop - goodH - BoxGap;
            float wideTop = goodTop - wideH - BoxGap;
            UiBox[] good = Row(OverviewTop, goodH, 3);
            // The wide row holds two to four boxes. Danger always takes the last, which is wide[3]
            // with a storehouse and wide[2] without.
            UiBox[] wide = Row(goodTop, wideH, 2 + (storehouse ? 1 : 0) + (danger ? 1 : 0));
            // A full-width box of zero height at the foot of the wide row, given to whichever work
            // box is not shown.
            var none = new UiBox(0f, goodTop - wideH, 2f * Half, 0f);

            // A missing Storehouse or Danger becomes a zero-height box at the top of Builders'
            // column. Quick start wins over steps, so only one work box is ever real.
            var o = new OverviewBoxes
            {
                Settlers = good[0],
                Food = good[1],
                Mood = good[2],
                Newcomer = wide[0],
                Builders = wide[1],
                Storehouse = storehouse ? wide[2] : new UiBox(wide[1].X, goodTop, wide[1].Width, 0f),
                Danger = danger ? wide[wide.Length - 1] : new UiBox(wide[1].X, goodTop, wide[1].Width, 0f),
                Steps = steps && !quickStart ? Row(wideTop, workH, 1)[0] : none,
                QuickStart = quickStart ? Row(wideTop, workH, 1)[0] : none,
            };
            return o;
        }

        /// <summary>The quick start card's parts: three lines each with a move button, then the buttons and the message along the bottom.</summary>
        public static QuickStartParts QuickStart(UiBox box)
        {
            var q = new QuickStartParts { Lines = new UiBox[3], Move = new UiBox[3] };
            // The text width is what is left after two pads, the move button and a gap: 700 - 20 -
            // 90 - 12 = 578 on a full-width card.
            float moveLeft = box.Width - 2f * BoxPad - QuickMoveWidth - BoxGap;
            for (int k = 0; k < 3; k++)
            {
                // Lines are 26 apart under the heading; each is 24 tall, so 2 separate them.
                float top = box.Top - HeadingRoom - k * 26f;
                q.Lines[k] = new UiBox(box.Left + BoxPad + moveLeft / 2f, top, moveLeft, QuickLineHeight);
                q.Move[k] = new UiBox(box.Right - BoxPad - QuickMoveWidth / 2f, top, QuickMoveWidth, QuickLineHeight);
            }

            // Adding the button height to the pad puts the buttons' bottom edge exactly BoxPad
            // above the card's bottom.
            float buttonTop = box.Bottom + BoxPad + BoxButtonHeight;
            q.Place = new UiBox(box.Left + BoxPad + QuickPlaceWidth / 2f, buttonTop, QuickPlaceWidth, BoxButtonHeight);
            q.NotNow = new UiBox(q.Place.Right + BoxGap + QuickNotNowWidth / 2f, buttonTop, QuickNotNowWidth, BoxButtonHeight);
            float messageLeft = q.NotNow.Right + BoxGap;
            float messageRight = box.Right - BoxPad;
            // The message takes whatever remains of the bottom line after Not now and a gap, up to
            // the right pad.
            q.Message = new UiBox((messageLeft + messageRight) / 2f, buttonTop, messageRight - messageLeft, BoxButtonHeight);
            return q;
        }

        /// <summary>The hand-over button's frame, at the bottom left of the Builders box.</summary>
        public static UiBox HandOver(UiBox builders)
        {
            // 70 is half of HandOverWidth, so the button's left edge sits at the box's left pad
            // and its bottom one pad above the box's bottom.
            return new UiBox(builders.Left + BoxPad + 70f, builders.Bottom + BoxPad + HandOverHeight, HandOverWidth, HandOverHeight);
        }

        /// <summary>The idle line: one row at the bottom of the settlers box.</summary>
        public static UiTable IdleLine(UiBox settlers)
        {
            float width = settlers.Width - BoxPad * 2f;
            // A one-row table with no header. Its 20-tall row ends one pad above the box's bottom,
            // and its column is 8 narrower than the row.
            return new UiTable(new UiBox(settlers.X, settlers.Bottom + BoxPad + 20f, width, 20f), 0f, 20f, 1, new[] { new UiColumn(settlers.X, width - 8f) });
        }

        private static UiBox[] Row(float top, float height, int count)
        {
            float width = 2f * Half;
            // Three boxes give (700 - 24) / 3 ≈ 225.33 each, the first centred at -350 + 112.67 =
            // -237.33.
            float boxW = (width - (count - 1) * BoxGap) / count;
            var row = new UiBox[count];
            for (int k = 0; k < count; k++)
                row[k] = new UiBox(-width / 2f + boxW / 2f + k * (boxW + BoxGap), top, boxW, height);
            return row;
        }

        /// <summary>The people page's boxes: the listing, the pager with its sort button, and the card under it with its message and buttons.</summary>
        public static PeopleBoxes People(int rows)
        {
            var p = new PeopleBoxes();
            // The shares total 656, which is exactly 700 less TallRows' 12 margin and four gaps of
            // 8, so each column's width equals its number.
            p.Table = Table(new UiBox(0f, OverviewTop, 2f * Half, TableHeader + rows * TableRow), rows, 0f,
                153.5f, 76.5f, 244f, 113.5f, 68.5f);
            // The pager sits 6 below the table.
            Pager(p.Table.Box.Bottom - 6f, out p.Pager, out p.PagerText, out p.Prev, out p.Next);
            // The sort button sits beside the pager's own buttons, and the pager
            // text ends before it.
            p.Sort = new UiBox(p.Prev.Left - 8f - 65f, p.Prev.Top, SortWidth, p.Prev.Height);
            // 65 is half of SortWidth, so Sort ends 8 left of Prev; the text box keeps its left
            // edge and stops 8 short of Sort.
            p.PagerText = FromTo(p.PagerText.Left, p.Sort.Left - 8f, p.PagerText.Top, p.PagerText.Height);
            // The card fills from 8 below the pager to the bottom of the pages' area.
            p.Card = Span(p.Pager.Bottom - 8f, OverviewBottom);
            // Buttons are placed right to left, 8 apart. 95 and 70 are half of 190 and 140, so
            // each position depends on the one placed before it.
            p.Recall = FootButton(p.Card, p.Card.Right - BoxPad - RaiseAllWorkWidth / 2f, RaiseAllWorkWidth);
            p.SendAway = FootButton(p.Card, p.Recall.Left - 8f - 95f, 190f);
            p.ShowMe = FootButton(p.Card, p.SendAway.Left - 8f - 70f, 140f);
            // Adding 4 plus the message's own height puts its bottom 4 above the buttons' top.
            p.Message = FromTo(p.Card.Left + BoxPad, p.Card.Right - BoxPad, p.Recall.Top + 4f + MessageHeight, MessageHeight);
            // Body spans from under the heading down to the given y, here 4 above the message.
            p.CardBody = Body(p.Card, p.Message.Top + 4f);
            return p;
        }

        /// <summary>The work page's boxes: the needs card with its two buttons, the table and its pager, then the card under it with its three buttons.</summary>
        public static WorkBoxes Work(int rows)
        {
            var p = new WorkBoxes();
            // 76 tall, from -132 to -208.
            p.Needs = Span(OverviewTop, -208f);
            float needsRight = p.Needs.Right - BoxPad;
            float buttonsH = 2f * BoxButtonHeight + 4f;
            // The two stacked buttons need 64 of the 76, so they are centred with 6 above and 6
            // below: the top is -138.
            float buttonsTop = p.Needs.Top - (p.Needs.Height - buttonsH) / 2f;
            p.RaiseAll = new UiBox(needsRight - RaiseAllWorkWidth / 2f, buttonsTop, RaiseAllWorkWidth, BoxButtonHeight);
            p.HandOver = new UiBox(needsRight - HandOverWidth / 2f, buttonsTop - BoxButtonHeight - 4f, HandOverWidth, BoxButtonHeight);
            // The text starts 28 below the card's top, ends 8 above its bottom (40 tall), and
            // stops a pad short of the buttons.
            p.NeedsText = FromTo(p.Needs.Left + BoxPad, p.RaiseAll.Left - BoxPad, p.Needs.Top - 28f, p.Needs.Height - 28f - 8f);
            // These shares are fractions that add up to 1. TallRows divides by their total, so
            // fractions and absolute numbers work alike.
            p.Table = Table(new UiBox(0f, p.Needs.Bottom - BoxGap, 2f * Half, TableHeader + rows * TableRow), rows, 0f,
                0.34f, 0.14f, 0.14f, 0.38f);
            Pager(p.Table.Box.Bottom - 6f, out p.Pager, out p.PagerText, out p.Prev, out p.Next);
            p.Card = Span(p.Pager.Bottom - 8f, OverviewBottom);
            // 85 and 65 are half of 170 and of SortWidth, so the three buttons sit 8 apart from
            // the right pad inwards.
            p.Cancel = FootButton(p.Card, p.Card.Right - BoxPad - 85f, 170f);
            p.Aside = FootButton(p.Card, p.Cancel.Left - 8f - 65f, SortWidth);
            p.First = FootButton(p.Card, p.Aside.Left - 8f - 65f, SortWidth);
            // The body stops 6 above the foot buttons.
            p.CardBody = Body(p.Card, p.Cancel.Top + 6f);
            return p;
        }

        /// <summary>The saga page's boxes: the saga on the left with its Newer and Older buttons, the deeds table on the right.</summary>
        public static SagaBoxes Saga()
        {
            var p = new SagaBoxes();
            // 688 is split 52% and 48%: the saga is 357.76 wide at X -171.12, and the deeds box is
            // 330.24 wide at X 184.88, leaving 12 between them.
            float width = 2f * Half - BoxGap;
            float sagaW = width * 0.52f;
            float height = OverviewTop - OverviewBottom;
            p.Saga = new UiBox(-Half + sagaW / 2f, OverviewTop, sagaW, height);
            p.Deeds = new UiBox(Half - (width - sagaW) / 2f, OverviewTop, width - sagaW, height);
            // The two buttons are 120 wide and 128 apart centre to centre, so 8 separate them
            // about the saga's middle.
            p.Newer = FootButton(p.Saga, p.Saga.X - 64f, 120f);
            p.Older = FootButton(p.Saga, p.Saga.X + 64f, 120f);
            p.SagaBody = Body(p.Saga, p.Newer.Top + 6f);
            // One table row for each deed kind.
            int deeds = DeedKinds.All.Count;
            float tableW = p.Deeds.Width - 2f * BoxPad;
            // This subtracts the same 12 margin and two gaps that TallRows removes. Since the
            // first share is available less two WordColumns, the shares sum to exactly what
            // TallRows divides, and the last two columns come out at exactly 66.
            float available = tableW - 12f - 2f * ColumnGap;
            p.DeedsTable = Table(new UiBox(p.Deeds.X, p.Deeds.Top - 30f, tableW, TableHeader + deeds * TableRow), deeds, 0f,
                available - 2f * WordColumn, WordColumn, WordColumn);
            return p;
        }

        /// <summary>The camp page's boxes: the levels box on the left with its buttons, the keep list and the settings box on the right.</summary>
        public static CampBoxes Camp()
        {
            var c = new CampBoxes();
            // The two halves are 344 wide each.
            float width = (2f * Half - BoxGap) / 2f;
            float height = OverviewTop - OverviewBottom;
            float settingsH = YourSettingsLayout.BoxHeight;
            c.Levels = new UiBox(-Half + width / 2f, OverviewTop, width, height);
            c.Stock = new UiBox(Half - width / 2f, OverviewTop, width, height - settingsH - BoxGap);
            // Settings runs from -462 down to -682; Stock is 318 tall, ending at -450, so 12 lies
            // between them.
            c.Settings = new UiBox(c.Stock.X, OverviewBottom + settingsH, width, settingsH);

            c.Yours = new YourSettingsLayout
            {
                RowsTop = c.Settings.Top - 30f,
                Left = c.Settings.Left + BoxPad,
                Right = c.Settings.Right - BoxPad,
            };

            // The buttons stack upward from the foot: Raise, then RaiseAll with its bottom 8 above
            // Raise's top, then StartCamp 8 above that.
            c.Raise = FootButton(c.Levels, c.Levels.X, RaiseAllWorkWidth);
            c.RaiseAll = new UiBox(c.Levels.X, c.Raise.Top + BoxButtonHeight + 8f, RaiseAllHallWidth, BoxButtonHeight);
            c.StartCamp = new UiBox(c.Levels.X, c.RaiseAll.Top + BoxButtonHeight + 8f, RaiseAllWorkWidth, BoxButtonHeight);
            // A message 28 tall whose bottom sits 6 above StartCamp.
            c.LevelsMessage = FromTo(c.Levels.Left + BoxPad, c.Levels.Right - BoxPad, c.StartCamp.Top + 28f + 6f, 28f);
            c.LevelsBody = Body(c.Levels, c.LevelsMessage.Top + 6f);
            // Only three keep rows fit above the settings box, and replies are shown in the hint's
            // place.
            c.Keep = KeepList(c.Stock, 3, true);
            return c;
        }

        /// <summary>The keep list's frames: the count and hint at the top, the rows with their buttons, the add buttons, the message, and the paging at the bottom.</summary>
        public static KeepListLayout KeepList(UiBox box, int rows = 6, bool replyOverHint = false)
        {
            float left = box.Left + BoxPad;
            float right = box.Right - BoxPad;

            var k = new KeepListLayout { Rows = rows, ReplyOverHint = replyOverHint };
            // Downwards from the top: the count 28 below the top and 22 tall, then the hint 4
            // lower and 58 tall, then the rows 8 below the hint.
            k.Count = FromTo(left, right, box.Top - 28f, 22f);
            k.RowStep = 34f;
            k.RowHeight = 30f;
            k.LabelDrop = 0f;
            k.ButtonWidth = 36f;
            k.Hint = FromTo(left, right, k.Count.Bottom - 4f, 58f);
            k.RowsTop = k.Hint.Bottom - 8f;
            // From the right edge inwards: remove, more, less, each 36 wide with 4 between.
            k.RemoveX = right - k.ButtonWidth / 2f;
            k.MoreX = k.RemoveX - k.ButtonWidth - 4f;
            k.LessX = k.MoreX - k.ButtonWidth - 4f;
            // The label ends 6 short of the Less button.
            float labelRight = k.LessX - k.ButtonWidth / 2f - 6f;
            k.LabelX = (left + labelRight) / 2f;
            k.LabelWidth = labelRight - left;
            // This is the foot of the last row less one pad; with 6 rows it is RowsTop - 170 - 30
            // - 10.
            float buttonTop = k.RowsTop - k.RowStep * (rows - 1) - k.RowHeight - BoxPad;
            k.Add = new UiBox(left + QuickPlaceWidth / 2f, buttonTop, QuickPlaceWidth, BoxButtonHeight);
            k.AddBeside = k.Add.X;
            // The Take rest button shrinks to whatever space is left right of Add when 260 won't
            // fit.
            float takeWidth = Math.Min(RaiseAllHallWidth, right - k.Add.Right - 8f);
            k.TakeRest = new UiBox(k.Add.Right + 8f + takeWidth / 2f, buttonTop, takeWidth, BoxButtonHeight);
            // With replyOverHint the message reuses the hint's box instead of a line under the add
            // buttons.
            k.Message = replyOverHint ? k.Hint : FromTo(left, right, k.Add.Bottom - 8f, 26f);
            float pageTop = box.Bottom + BoxPad + PagerHeight;
            // Prev spans X-150..X-60, the page label X-50..X+50, and Next X+60..X+150, leaving 10
            // between them.
            k.Prev = new UiBox(box.X - 105f, pageTop, 90f, PagerHeight);
            k.Next = new UiBox(box.X + 105f, pageTop, 90f, PagerHeight);
            k.Page = new UiBox(box.X, pageTop, 100f, PagerHeight);
            return k;
        }

        /// <summary>
        /// A full-width box whose height is top - bottom, both given as y values.
        /// </summary>
        internal static UiBox Span(float top, float bottom) { return new UiBox(0f, top, 2f * Half, top - bottom); }

        internal static UiBox FromTo(float left, float right, float top, float height)
        {
            return new UiBox((left + right) / 2f, top, right - left, height);
        }

        internal static UiBox FootButton(UiBox box, float x, float width)
        {
            return new UiBox(x, box.Bottom + BoxPad + BoxButtonHeight, width, BoxButtonHeight);
        }

        internal static UiBox Body(UiBox box, float bottom)
        {
            // The last argument is a y value, not a height: the body runs from 30 under the box's
            // top down to that y, inside the side pads.
            return FromTo(box.Left + BoxPad, box.Right - BoxPad, box.Top - HeadingRoom, box.Top - HeadingRoom - bottom);
        }

        internal static void Pager(float top, out UiBox pager, out UiBox text, out UiBox prev, out UiBox next)
        {
            pager = new UiBox(0f, top, 2f * Half, PagerHeight);
            // Next is flush with the right edge. Both buttons are 1 lower and 2 shorter, so they
            // sit inside the pager strip. 45 is half of their width, so Prev ends 8 before Next.
            next = new UiBox(Half - PagerButtonWidth / 2f, top - 1f, PagerButtonWidth, PagerHeight - 2f);
            prev = new UiBox(next.Left - 8f - 45f, top - 1f, PagerButtonWidth, PagerHeight - 2f);
            // The text runs from the left edge to 8 short of Prev.
            text = FromTo(-Half, prev.Left - 8f, top, PagerHeight);
        }

        /// <summary>
        /// Tables use the standard TableRow height.
        /// </summary>
        private static UiTable Table(UiBox box, int rows, float inset, params float[] shares)
        {
            return TallRows(box, rows, TableRow, inset, shares);
        }

        /// <summary>A table from its column shares, with a small margin either side and a gap between columns.</summary>
        internal static UiTable TallRows(UiBox box, int rows, float rowHeight, float inset, params float[] shares)
        {
            float left = box.Left + inset + 6f;
            float right = box.Right - inset - 6f;
            float total = 0f;
            foreach (float share in shares) total += share;
            // Each gap between columns is taken out before the shares are applied.
            float available = (right - left) - ColumnGap * (shares.Length - 1);

            var columns = new UiColumn[shares.Length];
            float x = left;
            for (int k = 0; k < shares.Length; k++)
            {
                // Each width is its share of the total. Shares 1 and 3 over 400 available give 100
                // and 300; the x positions advance by the width plus the gap.
                float width = available * shares[k] / total;
                columns[k] = new UiColumn(x + width / 2f, width);
                x += width + ColumnGap;
            }
            // The header is always TableHeader tall, whatever rowHeight is.
            return new UiTable(box, TableHeader, rowHeight, rows, columns);
        }
    }

    /// <summary>
    /// The keep list, laid out: the count and hint lines, the rows with their
    /// less, more and remove buttons, the add buttons, the message and the paging.
    /// </summary>
    public struct KeepListLayout
    {
        /// <summary>
        /// The default row count is also 6; Rows holds how many KeepList actually laid out.
        /// </summary>
        public const int RowCount = 6;

        public int Rows;
        public bool ReplyOverHint;
        public UiBox Count;
        public UiBox Hint;
        public UiBox Add;
        public UiBox TakeRest;
        public UiBox Message;
        public UiBox Prev;
        public UiBox Next;
        public UiBox Page;
        public float AddBeside;
        public float RowsTop;
        public float RowStep;
        public float RowHeight;
        public float LabelX;
        public float LabelWidth;
        /// <summary>
        /// The label row's extra drop; KeepList sets it to 0.
        /// </summary>
        public float LabelDrop;
        public float LessX;
        public float MoreX;
        public float RemoveX;
        public float ButtonWidth;

        /// <summary>
        /// Row i lies RowStep × i below RowsTop, and the label is lowered a further LabelDrop.
        /// </summary>
        public UiBox Label(int i) { return new UiBox(LabelX, RowsTop - RowStep * i - LabelDrop, LabelWidth, RowHeight); }

        public UiBox Less(int i) { return new UiBox(LessX, RowsTop - RowStep * i, ButtonWidth, RowHeight); }

        public UiBox More(int i) { return new UiBox(MoreX, RowsTop - RowStep * i, ButtonWidth, RowHeight); }

        /// <summary>
        /// Less, More and Remove share row i's line and differ only in their X.
        /// </summary>
        public UiBox Remove(int i) { return new UiBox(RemoveX, RowsTop - RowStep * i, ButtonWidth, RowHeight); }
    }
}
