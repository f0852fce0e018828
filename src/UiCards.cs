/*
 * Draws two cards for the tester's main screen. DisplaysCard lays one tile per connected display
 * in one to three columns chosen by width, maps the mouse to a tile for hover and selection, and
 * asks a caller-supplied function for each display's results so its verdict can be shown as a
 * chip. LauncherCard shows a heading, wrapped text, a wrapping row of test chips and a keys line,
 * with its two buttons pinned to the bottom edge. In both cards MeasureHeight repeats the same
 * geometry that painting uses, so a change to one must be made in the other. Clicks are reported
 * through Action properties, which the owner sets after construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    // ------------------------------------------------------------------ //
    //  The connected displays
    // ------------------------------------------------------------------ //

    internal sealed class DisplaysCard : CardBase
    {
        /// <summary>
        /// Stays hidden until Set is called with canIdentify true.
        /// </summary>
        private readonly FlatButton identify;

        private List<DisplayInfo> displays = new List<DisplayInfo>();
        /// <summary>
        /// Looked up per tile while painting; when null, tiles show no verdict chip.
        /// </summary>
        private Func<DisplayInfo, DisplayResults> results;
        /// <summary>
        /// Index into displays compared with each tile index for the selected look; hover uses -1
        /// for no tile under the mouse.
        /// </summary>
        private int selected;
        private int hover = -1;
        private string note;

        public DisplaysCard(Theme t) : base(t)
        {
            Title = "Your displays";

            identify = new FlatButton(t, "Identify", ButtonKind.Link, "\uE7F4");
            identify.Compact = true;
            identify.Visible = false;
            // The action is read at click time, so it may be assigned or replaced after the card
            // is built.
            identify.Click += delegate { if (IdentifyAction != null) IdentifyAction(); };
            AddButton(identify);
        }

        public Action IdentifyAction { get; set; }
        public Action<int> SelectAction { get; set; }

        /// <summary>
        /// A null list becomes empty. The hint about number keys appears only with two or more
        /// displays and caps the range at 9, so 12 displays give "1–9".
        /// </summary>
        public void Set(List<DisplayInfo> list, Func<DisplayInfo, DisplayResults> res, int sel, bool canIdentify)
        {
            displays = list ?? new List<DisplayInfo>();
            results = res;
            selected = sel;
            identify.Visible = canIdentify;
            note = displays.Count > 1
                ? "Click a display (or press 1–" + Math.Min(9, displays.Count) + ") to choose which one to test"
                : null;
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Thresholds are on the width inside the padding and scale with T.S, so the column count
        /// follows DPI: at scale 1, an inner width of 600 gives 2 columns.
        /// </summary>
        private int Columns(int width)
        {
            int inner = width - Pad * 2;
            if (inner >= T.S(900)) return 3;
            return inner >= T.S(540) ? 2 : 1;
        }

        private int TileHeight { get { return T.S(122); } }

        /// <summary>
        /// Tiles fill row by row: with 3 columns, index 4 lands at column 1, row 1. Tile width is
        /// the inner width less the gaps, divided by the column count; any remainder from integer
        /// division is left at the right.
        /// </summary>
        private Rectangle Tile(int i, int width)
        {
            int cols = Columns(width);
            int gap = T.S(12);
            int tw = (width - Pad * 2 - gap * (cols - 1)) / cols;
            int col = i % cols, row = i / cols;
            return new Rectangle(Pad + col * (tw + gap), Pad + TitleHeight + row * (TileHeight + gap), tw, TileHeight);
        }

        /// <summary>
        /// Rows round up and never drop below one, so an empty list still reserves a tile row: 5
        /// displays in 2 columns give 3 rows with 2 gaps between them.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            int cols = Columns(width);
            int rows = Math.Max(1, (displays.Count + cols - 1) / cols);
            return Pad + TitleHeight + rows * TileHeight + (rows - 1) * T.S(12) + Pad;
        }

        protected override void LayoutChildren()
        {
            identify.SetTheme(T);
            identify.Compact = true;
            // Anchored to the top-right corner, lifted 6 scaled pixels above the content padding.
            identify.Location = new Point(Width - Pad - identify.Width, Pad - T.S(6));
        }

        /// <summary>
        /// Uses the same Tile geometry and current Width as painting, so a hit matches what is
        /// drawn; gaps between tiles return -1.
        /// </summary>
        private int HitTest(Point p)
        {
            for (int i = 0; i < displays.Count; i++)
                if (Tile(i, Width).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = HitTest(e.Location);
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered tile changes, not on every mouse move.
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != -1) { hover = -1; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int h = HitTest(e.Location);
            // Only reports the clicked index; the highlighted tile changes when the owner calls
            // Set again with a new selection.
            if (h >= 0 && SelectAction != null) SelectAction(h);
        }

        protected override void PaintContent(Graphics g)
        {
            if (!string.IsNullOrEmpty(note))
            {
                // The note sits between the measured title and either the Identify button, when
                // visible, or the right padding.
                int left = Pad + Ui.Measure(Title, T.CardTitle).Width + T.S(14);
                int right = identify.Visible ? identify.Left - T.S(10) : Width - Pad;
                Ui.TextFit(g, note, T.Small, Palette.Muted, left, Pad + T.S(2), right - left);
            }

            for (int i = 0; i < displays.Count; i++) PaintTile(g, i, Tile(i, Width));

            // With a single display and room for more than one column, the empty second slot shows
            // a hint instead.
            if (displays.Count == 1 && Columns(Width) > 1)
            {
                // A hint for the next one: a second display just appears as another tile.
                var r = Tile(1, Width);
                // Stretches the slot to the right edge, so with three columns the hint spans both
                // free slots.
                r.Width = Width - Pad - r.X;
                string hint = "Have a second monitor? Connect it and press Refresh — every display gets its own test and results.";
                // The wrapped height is measured first so the text can be centred vertically in
                // the tile.
                int h = Ui.WrappedHeight(hint, T.Body, r.Width - T.S(20));
                Ui.Wrapped(g, hint, T.Body, Palette.Muted, new Rectangle(r.X + T.S(10), r.Y + (r.Height - h) / 2, r.Width - T.S(20), h));
            }
        }

        private void PaintTile(Graphics g, int i, Rectangle r)
        {
            var d = displays[i];
            bool sel = i == selected;

            // The half-pixel inset puts a one-pixel stroke on whole pixels; the selected tile gets
            // a pale fill and a thicker indigo border, taking precedence over hover.
            var box = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            Ui.Fill(g, sel ? Color.FromArgb(247, 247, 255) : (i == hover ? Palette.Hover : Palette.Card),
                box, T.F(10));
            Ui.Stroke(g, sel ? Palette.Indigo : (i == hover ? Palette.Faint : Palette.Border),
                sel ? T.F(2) : 1f, box, T.F(10));

            // The display's own icon: a monitor plus its real aspect ratio, so "built-in" and
            // "external" are not carried by colour alone.
            var icon = new RectangleF(r.X + T.F(16), r.Y + T.F(18), T.F(70), T.F(56));
            DrawScreenIcon(g, icon, d);

            int tx = (int)icon.Right + T.S(16);
            int tw = r.Right - tx - T.S(14);
            int ty = r.Y + T.S(14);

            Ui.TextFit(g, d.Title, T.BodyBold, Palette.Text, tx, ty, tw);
            // Each line advances by the height of "Ag", which covers both ascenders and
            // descenders.
            ty += Ui.Measure("Ag", T.BodyBold).Height + T.S(1);

            var sub = new List<string>();
            sub.Add("Display " + d.Number);
            // For external displays the maker is added only when the friendly name does not
            // already begin with it, so the name is not repeated; built-in displays get the maker
            // as "panel" instead.
            if (!d.Internal && !string.IsNullOrEmpty(d.Maker) &&
                (d.FriendlyName == null || !d.FriendlyName.StartsWith(d.Maker, StringComparison.OrdinalIgnoreCase)))
                sub.Add(d.Maker);
            if (d.Internal && !string.IsNullOrEmpty(d.Maker)) sub.Add(d.Maker + " panel");
            sub.Add(d.Internal ? "built-in" : d.Connection);
            Ui.TextFit(g, string.Join(" · ", sub.ToArray()), T.Small, Palette.Muted, tx, ty, tw);
            ty += Ui.Measure("Ag", T.Small).Height + T.S(4);

            Ui.TextFit(g, d.SpecLine, T.Body, Palette.Text, tx, ty, tw);
            ty += Ui.Measure("Ag", T.Body).Height + T.S(8);

            // Chips: how it answered, whether it is the main one
            int cx = tx;
            var chips = new List<KeyValuePair<string, Tone>>();
            // No verdict chip when there is no callback or it returns null for this display.
            var res = results != null ? results(d) : null;
            if (res != null) chips.Add(new KeyValuePair<string, Tone>(res.VerdictText, res.VerdictTone));
            if (d.Primary) chips.Add(new KeyValuePair<string, Tone>("Main display", Tone.Info));
            // "Selected" appears only when there is more than one display to choose from.
            if (sel && displays.Count > 1) chips.Add(new KeyValuePair<string, Tone>("Selected", Tone.Info));

            foreach (var chip in chips)
            {
                int cw = Ui.ChipWidth(T, chip.Key);
                // The first chip that would cross the tile's right margin ends the row, so it and
                // every chip after it are left out.
                if (cx + cw > r.Right - T.S(10)) break;
                cx += Ui.Chip(g, T, chip.Key, chip.Value, cx, ty) + T.S(6);
            }
        }

        /// <summary>A monitor outline with the number shown in it — the Windows convention.</summary>
        private void DrawScreenIcon(Graphics g, RectangleF box, DisplayInfo d)
        {
            // Prefers the native resolution over the current mode. Orientation 1 or 3 is drawn as
            // portrait: 1920×1080 becomes 1080 wide by 1920 high. Unknown sizes fall back to 16:9.
            int pw = d.KnowsNative ? d.NativeWidth : d.Width;
            int ph = d.KnowsNative ? d.NativeHeight : d.Height;
            if (d.Orientation == 1 || d.Orientation == 3) { int tmp = pw; pw = Math.Min(pw, ph); ph = Math.Max(tmp, ph); }
            float aspect = (pw > 0 && ph > 0) ? (float)pw / ph : (16f / 9f);

            // Fits by width first, then caps the height to leave 12 scaled pixels for the stand.
            // At scale 1 a 16:9 screen in the 70×56 box is 70×39.4; a 9:16 one would be 124 high,
            // so it is capped to 44 high and 24.75 wide.
            float w = box.Width, h = w / aspect;
            float maxH = box.Height - T.F(12);
            if (h > maxH) { h = maxH; w = h * aspect; }

            var screen = new RectangleF(box.X + (box.Width - w) / 2f, box.Y, w, h);
            var style = MarkStyle.Display;
            // Both the brush and the path are disposed after the single fill.
            using (var b = new LinearGradientBrush(screen, style.From, style.To, 45f))
            using (var path = Ui.Rounded(screen, T.F(5)))
                g.FillPath(b, path);

            // The number, centred, on the screen it belongs to.
            using (var font = new System.Drawing.Font("Segoe UI Semibold", T.F(17), FontStyle.Regular, GraphicsUnit.Pixel))
            {
                string num = d.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var s = Ui.Measure(num, font);
                Ui.TextAt(g, num, font, Color.White, (int)(screen.X + (screen.Width - s.Width) / 2f),
                    (int)(screen.Y + (screen.Height - s.Height) / 2f));
            }

            var stand = Color.FromArgb(148, 156, 174);
            // Built-in displays get a flat trapezoid wider than the screen beneath it; external
            // ones get a narrow neck and a rounded foot.
            if (d.Internal)
            {
                float nw = screen.Width * 1.16f;
                var neck = new PointF[] {
                    new PointF(screen.X + screen.Width * 0.02f, screen.Bottom + T.F(2)),
                    new PointF(screen.Right - screen.Width * 0.02f, screen.Bottom + T.F(2)),
                    new PointF(screen.X + screen.Width / 2 + nw / 2, screen.Bottom + T.F(7)),
                    new PointF(screen.X + screen.Width / 2 - nw / 2, screen.Bottom + T.F(7)) };
                using (var sb = new SolidBrush(stand)) g.FillPolygon(sb, neck);
            }
            else
            {
                using (var sb = new SolidBrush(stand))
                {
                    g.FillRectangle(sb, screen.X + screen.Width / 2 - T.F(3), screen.Bottom, T.F(6), T.F(6));
                    Ui.Fill(g, stand, new RectangleF(screen.X + screen.Width / 2 - T.F(14), screen.Bottom + T.F(5),
                        T.F(28), T.F(4)), T.F(2));
                }
            }
        }
    }

    // ------------------------------------------------------------------ //
    //  Launcher: what the whole sequence is, before it starts
    // ------------------------------------------------------------------ //

    internal sealed class LauncherCard : CardBase
    {
        /// <summary>
        /// Shown under the chips and counted in MeasureHeight through its wrapped height.
        /// </summary>
        private const string KeysLine = "Keys: Space or → next  ·  ← back  ·  H hide hints  ·  Y / N / S answer  ·  Esc exit";

        private readonly FlatButton start;
        private readonly FlatButton helper;
        private string heading;
        private string text;
        private List<KeyValuePair<string, Tone>> tests = new List<KeyValuePair<string, Tone>>();

        public LauncherCard(Theme t) : base(t)
        {
            Accent = Palette.Indigo;

            start = new FlatButton(t, "Start full test", ButtonKind.Primary, "\uE768");
            start.Click += delegate { if (StartAction != null) StartAction(); };

            helper = new FlatButton(t, "Stuck pixel helper", ButtonKind.Secondary, "\uE945");
            helper.Click += delegate { if (HelperAction != null) HelperAction(); };

            AddButton(start);
            AddButton(helper);
            Span = 8;
        }

        public Action StartAction { get; set; }
        public Action HelperAction { get; set; }

        /// <summary>
        /// A null test list becomes empty so painting and measuring can iterate it without checks.
        /// </summary>
        public void Set(string newHeading, string newText, List<KeyValuePair<string, Tone>> newTests)
        {
            heading = newHeading;
            text = newText;
            tests = newTests ?? new List<KeyValuePair<string, Tone>>();
            Invalidate();
        }

        private int TextLeft { get { return Pad + T.S(10); } }

        /// <summary>
        /// Mirrors the chip wrapping in PaintContent. A row breaks only when it already holds a
        /// chip, so a chip wider than the whole row sits alone on one row instead of leaving an
        /// empty row before it.
        /// </summary>
        private int ChipRows(int w)
        {
            int rows = 1, x = 0;
            foreach (var chip in tests)
            {
                int cw = Ui.ChipWidth(T, chip.Key);
                if (x + cw > w && x > 0) { rows++; x = 0; }
                x += cw + T.S(6);
            }
            return rows;
        }

        /// <summary>
        /// Adds title, wrapped text, chip rows, keys line and button. Chip rows times (chip height
        /// + 6), plus 6, equals what painting uses: one step per extra row, then the chip height
        /// plus 12.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            // A floor of 100 scaled pixels keeps the wrap width positive on very narrow cards.
            int w = Math.Max(T.S(100), width - TextLeft - Pad);
            int h = Pad + Ui.Measure("Ag", T.CardTitle).Height + T.S(6)
                  + Ui.WrappedHeight(text, T.Body, w) + T.S(14);
            h += ChipRows(w) * (Ui.ChipHeight(T) + T.S(6)) + T.S(6);
            h += Ui.WrappedHeight(KeysLine, T.Small, w) + T.S(18) + start.Height;
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            start.SetTheme(T);
            helper.SetTheme(T);
            // Buttons sit at the bottom of the card's actual height, so they follow the measured
            // height rather than where the text ends.
            int y = Height - Pad - start.Height;
            start.Location = new Point(TextLeft, y);
            helper.Location = new Point(start.Right + T.S(8), y);
        }

        protected override void PaintContent(Graphics g)
        {
            int x = TextLeft;
            int textWidth = Math.Max(T.S(100), Width - x - Pad);
            int ty = Pad;

            Ui.TextFit(g, heading, T.CardTitle, Palette.Text, x, ty, textWidth);
            ty += Ui.Measure("Ag", T.CardTitle).Height + T.S(6);

            int th = Ui.WrappedHeight(text, T.Body, textWidth);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(x, ty, textWidth, th));
            ty += th + T.S(14);

            int cx = x;
            foreach (var chip in tests)
            {
                int w = Ui.ChipWidth(T, chip.Key);
                // Same break rule as ChipRows, so the painted rows match the measured height.
                if (cx + w > x + textWidth && cx > x) { cx = x; ty += Ui.ChipHeight(T) + T.S(6); }
                cx += Ui.Chip(g, T, chip.Key, chip.Value, cx, ty) + T.S(6);
            }
            ty += Ui.ChipHeight(T) + T.S(12);

            int kh = Ui.WrappedHeight(KeysLine, T.Small, textWidth);
            Ui.Wrapped(g, KeysLine, T.Small, Palette.Faint, new Rectangle(x, ty, textWidth, kh));
        }
    }
}
