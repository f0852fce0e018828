/*
 * Paints display test patterns into 32bpp bitmaps, along with a translucent help overlay and a
 * centred card screen with buttons. Render picks a painter by pattern kind. Ramps, stripes and
 * line grids go through FillRows, which builds one stamp per repeating row and copies it straight
 * into locked bitmap memory. Squares, labels and text use a Graphics over the same bitmap.
 * OverlayRect sizes the help card with the same measurements DrawOverlay makes, so both should get
 * the same Theme and OverlayInfo. RenderCard clears its bitmap and returns the button rectangles
 * in button order for hit testing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
    // Pixel-exact canvases and the translucent help card.
    static class PatternPainter {
        /// <summary>
        /// Background that RenderCard clears to before it draws the card.
        /// </summary>
        public static readonly Color ScreenBack = Color.FromArgb(22, 24, 31);

        /// <summary>
        /// Unscaled padding; every use goes through t.F so it follows the theme scale.
        /// </summary>
        const float OverlayPad = 20f;

        // Fresh 32bpp canvas.
        public static Bitmap NewCanvas(Size size) {
            // Each dimension is clamped to at least 1 because a Bitmap cannot have zero width or
            // height. The format matches the one FillRows locks with, so the packed ints from Rgb
            // land as pixels.
            return new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppRgb);
        }

        /// <summary>
        /// Every case covers the whole bitmap, so nothing from an earlier pattern shows through.
        /// </summary>
        public static void Render(Bitmap bmp, Pattern p, Theme t) {
            int w = bmp.Width, h = bmp.Height;
            Rectangle full = new Rectangle(0, 0, w, h);
            switch (p.Kind) {
                case PatternKind.Solid:
                    using (var g = Graphics.FromImage(bmp)) g.Clear(p.Color);
                    break;
                case PatternKind.GreyRamp:
                    FillRows(bmp, full, 1, (x, y) => Grey(Ramp(x, w, 0, 255)));
                    break;
                case PatternKind.RgbRamps: {
                    // The last band takes the leftover rows. For example, h = 1081 gives bands of
                    // 270 rows and a grey band of 271 rows starting at y = 810.
                    int band = h / 4;
                    FillRows(bmp, new Rectangle(0, 0, w, band), 1, (x, y) => Rgb(Ramp(x, w, 0, 255), 0, 0));
                    FillRows(bmp, new Rectangle(0, band, w, band), 1, (x, y) => Rgb(0, Ramp(x, w, 0, 255), 0));
                    FillRows(bmp, new Rectangle(0, band * 2, w, band), 1, (x, y) => Rgb(0, 0, Ramp(x, w, 0, 255)));
                    FillRows(bmp, new Rectangle(0, band * 3, w, h - band * 3), 1, (x, y) => Grey(Ramp(x, w, 0, 255)));
                    break; }
                case PatternKind.DarkBrightRamps: {
                    int mid = h / 2;
                    // The top half covers 0–48 and the bottom half 207–255, so each half has 49
                    // levels.
                    FillRows(bmp, new Rectangle(0, 0, w, mid), 1, (x, y) => Grey(Ramp(x, w, 0, 48)));
                    FillRows(bmp, new Rectangle(0, mid, w, h - mid), 1, (x, y) => Grey(Ramp(x, w, 207, 255)));
                    break; }
                case PatternKind.BlackLevels: Levels(bmp, t, true); break;
                case PatternKind.WhiteLevels: Levels(bmp, t, false); break;
                case PatternKind.GammaChart: Gamma(bmp, t); break;
                case PatternKind.FineLines: FineLines(bmp, t); break;
                case PatternKind.SmallText: SmallText(bmp, t); break;
                case PatternKind.ViewingAngles: ViewingAngles(bmp); break;
                default:
                    using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
                    break;
            }
        }

        /// <summary>
        /// Maps column 0..width-1 linearly onto lo..hi with rounding, so the first column is
        /// exactly lo and the last exactly hi. For example, width 1920 with 0–255 gives x = 960 →
        /// 960·255/1919 ≈ 127.56 → 128. Width ≤ 1 returns lo to avoid dividing by zero.
        /// </summary>
        static int Ramp(int x, int width, int lo, int hi) {
            if (width <= 1) return lo;
            return lo + (int)Math.Round(x * (double)(hi - lo) / (width - 1));
        }

        static int Grey(int v) { return Rgb(v, v, v); }
        /// <summary>
        /// Packs 0xAARRGGBB, which matches the in-memory pixel layout of a 32bpp bitmap on
        /// little-endian Windows. Callers pass components in 0–255.
        /// </summary>
        static int Rgb(int r, int g, int b) { return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b; }

        // Stamp a row pattern by copying it down the rectangle: rows that repeat
        // with a period (levels, 1-px lines, RGB bands) cost O(rows/period)
        // colour calls instead of O(rows × width).
        public static void FillRows(Bitmap bmp, Rectangle r, int rowPeriod, Func<int, int, int> colorAt) {
            // Clipping keeps LockBits inside the bitmap, and an empty overlap returns early.
            r.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (r.Width <= 0 || r.Height <= 0) return;
            // The period is clamped to 1..height. colorAt gets absolute bitmap coordinates, so
            // parity-based patterns stay aligned to the screen grid and not to the rectangle. The
            // pattern must really repeat vertically with this period, because row r0 is copied
            // from stamps[r0 % period].
            int period = Math.Max(1, Math.Min(rowPeriod, r.Height));
            var stamps = new int[period][];
            for (int r0 = 0; r0 < period; r0++) {
                var row = new int[r.Width];
                for (int c = 0; c < r.Width; c++) row[c] = colorAt(r.X + c, r.Y + r0);
                stamps[r0] = row;
            }
            // Scan0 points at the rectangle's top-left pixel, and each row advances by Stride
            // bytes. The finally block unlocks the bits even if a copy throws.
            BitmapData data = bmp.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try {
                for (int r0 = 0; r0 < r.Height; r0++)
                    Marshal.Copy(stamps[r0 % period], 0, new IntPtr(data.Scan0.ToInt64() + (long)r0 * data.Stride), r.Width);
            } finally { bmp.UnlockBits(data); }
        }

        static void FillRect(Graphics g, Color c, Rectangle r) {
            using (var b = new SolidBrush(c)) g.FillRectangle(b, r);
        }

        static Font PxFont(string family, float px) {
            // Fonts are sized in pixels, not points, so pattern text does not depend on DPI; 6 px
            // is the floor.
            return new Font(family, Math.Max(6f, px), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Centres the text horizontally on cx; y is the top edge of the text.
        /// </summary>
        static void Label(Graphics g, string text, Font f, Color fore, int cx, int y) {
            Size s = TextRenderer.MeasureText(g, text, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, text, f, new Point(cx - s.Width / 2, y), fore, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        static void LabelBox(Graphics g, string text, Font f, Color fore, Color back, int cx, int y, int pad) {
            Size s = TextRenderer.MeasureText(g, text, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The box extends pad on the left and right and pad/2 above and below the measured
            // text.
            FillRect(g, back, new Rectangle(cx - s.Width / 2 - pad, y - pad / 2, s.Width + pad * 2, s.Height + pad));
            TextRenderer.DrawText(g, text, f, new Point(cx - s.Width / 2, y), fore, back, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        // 10 numbered squares, each 3 levels further from black (or white).
        static void Levels(Bitmap bmp, Theme t, bool dark) {
            int w = bmp.Width, h = bmp.Height;
            using (var g = Graphics.FromImage(bmp)) {
                Color bg = dark ? Color.Black : Color.White;
                g.Clear(bg);
                // The divisor 12.7 is ten squares plus nine gaps of 0.3·size, so the row fills the
                // width inside the margins. It is capped at 20% of the height. For w = 1920, h =
                // 1080: margin 115, size = min(133.07, 216) → 133, gap 39, row 1681, x0 = 119.
                int margin = (int)(w * 0.06);
                int size = (int)Math.Min((w - margin * 2) / 12.7, h * 0.2);
                int gap = (int)(size * 0.3);
                int row = 10 * size + 9 * gap;
                int x0 = (w - row) / 2, y0 = (h - size) / 2 - (int)(h * 0.04);
                Color lineCol = Color.FromArgb(0x78, 0x78, 0x78);
                using (Font num = PxFont("Segoe UI Semibold", Math.Max(t.F(15), size * 0.22f)))
                using (Font cap = PxFont("Segoe UI", Math.Max(t.F(16), Math.Min(t.F(26), size * 0.2f)))) {
                    for (int i = 0; i < 10; i++) {
                        // Dark squares run 3, 6, …, 30. Light squares run 252 down to 225.
                        int v = dark ? 3 * (i + 1) : 255 - 3 * (i + 1);
                        int x = x0 + i * (size + gap);
                        FillRect(g, Color.FromArgb(v, v, v), new Rectangle(x, y0, size, size));
                        Label(g, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), num, lineCol,
                            x + size / 2, y0 + size + (int)(size * 0.12));
                    }
                    // The caption sits above the squares: 0.55·size for clearance plus the caption
                    // font's pixel height.
                    Label(g, dark ? "Can you see squares 1–5 against the black?" : "Can you see squares 1–5 against the white?",
                        cap, lineCol, w / 2, y0 - (int)(size * 0.55) - (int)cap.Size);
                }
            }
        }

        // Full-screen 1px black/white horizontal stripes with solid grey patches
        // matching common gamma values.
        static void Gamma(Bitmap bmp, Theme t) {
            int w = bmp.Width, h = bmp.Height;
            int black = Grey(0), white = Grey(255);
            // Rows alternate black (even y) and white (odd y), so the stripes average half of
            // white's light output.
            FillRows(bmp, new Rectangle(0, 0, w, h), 2, (x, y) => (y & 1) == 0 ? black : white);
            double[] gammas = { 1.8, 2.0, 2.2, 2.4, 2.6 };
            // Five patches plus four gaps of 0.4·size fit the width for w·0.12 on a 16:9 screen;
            // the height cap guards other aspect ratios.
            int size = (int)Math.Min(w * 0.12, h * 0.26);
            int gap = (int)(size * 0.4);
            int row = gammas.Length * size + (gammas.Length - 1) * gap;
            int x0 = (w - row) / 2, y0 = (h - size) / 2;
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font num = PxFont("Segoe UI Semibold", Math.Max(t.F(16), size * 0.16f)))
            using (Font cap = PxFont("Segoe UI", Math.Max(t.F(16), Math.Min(t.F(24), size * 0.14f)))) {
                for (int i = 0; i < gammas.Length; i++) {
                    // This is the grey code whose displayed light under gamma γ equals half of
                    // white, the same as the stripe average. For γ = 2.2: 0.5^(1/2.2) ≈ 0.7297 →
                    // 186.
                    int v = (int)Math.Round(255 * Math.Pow(0.5, 1.0 / gammas[i]));
                    int x = x0 + i * (size + gap);
                    FillRect(g, Color.FromArgb(v, v, v), new Rectangle(x, y0, size, size));
                    LabelBox(g, gammas[i].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), num,
                        Color.White, Color.Black, x + size / 2, y0 - (int)(num.Size * 1.9f), (int)(num.Size * 0.5f));
                }
                LabelBox(g, "Squint: which patch blends into the stripes? That is your gamma (2.2 is standard).", cap,
                    Color.FromArgb(220, 220, 220), Color.Black, w / 2, y0 + size + (int)(size * 0.35f), (int)(cap.Size * 0.6f));
            }
        }

        // One-pixel features specific to 1:1 mapping and the panel's native pitch.
        static void FineLines(Bitmap bmp, Theme t) {
            int w = bmp.Width, h = bmp.Height;
            int black = Grey(0), white = Grey(255);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(24, 24, 24));
            // The layout is a 3×2 grid of cells. Each cell has a label strip of height `label`
            // above its pattern.
            int pad = Math.Max(t.S(36), (int)(w * 0.035));
            int label = t.S(34), gapX = t.S(28), gapY = t.S(22);
            int cellW = (w - pad * 2 - gapX * 2) / 3;
            int cellH = (h - pad * 2 - gapY) / 2;
            int imgH = cellH - label;
            string[] names = { "1-px vertical lines", "1-px horizontal lines", "1-px checkerboard", "2-px vertical lines", "2-px checkerboard", "1-px red · green · blue lines" };
            Func<int, int, int>[] pats = {
                (x, y) => (x & 1) == 0 ? white : black,
                (x, y) => (y & 1) == 0 ? white : black,
                (x, y) => ((x + y) & 1) == 0 ? white : black,
                (x, y) => ((x >> 1) & 1) == 0 ? white : black,
                (x, y) => (((x >> 1) + (y >> 1)) & 1) == 0 ? white : black,
                (x, y) => (x % 3) == 0 ? Rgb(255, 0, 0) : (x % 3) == 1 ? Rgb(0, 255, 0) : Rgb(0, 0, 255)
            };
            // Each entry is the vertical repeat of the matching pattern. Vertical lines repeat
            // every row (1), horizontal lines and the 1-px checkerboard every 2, and the 2-px
            // checkerboard every 4.
            int[] rowPeriods = { 1, 2, 2, 1, 4, 1 };
            var rects = new Rectangle[6];
            for (int i = 0; i < 6; i++) {
                int cx = i % 3, cy = i / 3;
                // The pattern rectangle starts below its label strip, so FillRows never writes
                // over the labels.
                rects[i] = new Rectangle(pad + cx * (cellW + gapX), pad + cy * (cellH + gapY) + label, cellW, imgH);
                FillRows(bmp, rects[i], rowPeriods[i], pats[i]);
            }
            // Labels are drawn into the strip above each rectangle, on the same dark grey the
            // canvas was cleared to.
            using (var g = Graphics.FromImage(bmp))
            using (Font f = PxFont("Segoe UI", t.F(15)))
                for (int i = 0; i < 6; i++)
                    TextRenderer.DrawText(g, names[i], f, new Point(rects[i].X, rects[i].Y - label + t.S(6)),
                        Color.FromArgb(0xD2, 0xD2, 0xD2), Color.FromArgb(24, 24, 24), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // White border walk: which edge is cut off?
            FillRows(bmp, new Rectangle(0, 0, w, 1), 1, (x, y) => white);
            // Together with the top row, these lines form a one-pixel white frame on the outermost
            // rows and columns. An edge missing on screen shows the display crops that side.
            FillRows(bmp, new Rectangle(0, h - 1, w, 1), 1, (x, y) => white);
            FillRows(bmp, new Rectangle(0, 0, 1, h), 1, (x, y) => white);
            FillRows(bmp, new Rectangle(w - 1, 0, 1, h), 1, (x, y) => white);
        }

        // Rendering/clipping stress at real sizes, dark-on-light and light-on-dark.
        static void SmallText(Bitmap bmp, Theme t) {
            int w = bmp.Width, h = bmp.Height;
            // The top half is black text on white and the bottom half is white text on black; each
            // half is laid out separately, up to its own `limit`.
            int half = h / 2;
            int[] sizes = { 8, 9, 10, 11, 12, 14, 16, 20 };
            using (var g = Graphics.FromImage(bmp)) {
                FillRect(g, Color.White, new Rectangle(0, 0, w, half));
                FillRect(g, Color.Black, new Rectangle(0, half, w, h - half));
                for (int band = 0; band < 2; band++) {
                    Color fore = band == 0 ? Color.Black : Color.White;
                    Color back = band == 0 ? Color.White : Color.Black;
                    int x = Math.Max(t.S(40), (int)(w * 0.04));
                    int y = (band == 0 ? 0 : half) + t.S(28);
                    int limit = band == 0 ? half : h;
                    foreach (int px in sizes) {
                        using (Font f = PxFont("Segoe UI", px * t.Scale))
                        using (Font sub = PxFont("Segoe UI", 11f * t.Scale)) {
                            // Lines advance by 1.75× the font's pixel size. The loop stops at the
                            // first size that would run past the half's bottom margin, so larger
                            // sizes are dropped on short screens.
                            int step = (int)(f.Size * 1.75f);
                            if (y + step > limit - t.S(8)) break;
                            // The small size tag is pushed down by the font size difference so it
                            // roughly lines up with the bottom of the sample line.
                            TextRenderer.DrawText(g, px + " px", sub, new Point(x, y + (int)(f.Size - sub.Size)),
                                Color.FromArgb(128, 128, 128), back, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                            TextRenderer.DrawText(g, "The quick brown fox jumps over the lazy dog. 0123456789 (illegal 1Il|) ÄÖÜ €",
                                f, new Point(x + t.S(64), y), fore, back, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                            y += step;
                        }
                    }
                    // Paragraph and monospace code, side by side.
                    y += t.S(18);
                    // The remaining height is split into two equal columns. The block is skipped
                    // if less than S(40) remains.
                    int col = t.S(48), colW = (w - x * 2 - col) / 2, blockH = limit - y - t.S(12);
                    if (blockH >= t.S(40)) {
                        using (Font para = PxFont("Segoe UI", 12f * t.Scale))
                        using (Font mono = PxFont("Consolas", 13f * t.Scale)) {
                            TextRenderer.DrawText(g, Paragraph, para, new Rectangle(x, y, colW, blockH), fore, back,
                                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                            TextRenderer.DrawText(g, Mono, mono, new Rectangle(x + colW + col, y, colW, blockH), fore, back,
                                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drawn with WordBreak, so it wraps to the column width.
        /// </summary>
        const string Paragraph =
            "Small text shows how sharp the panel and the scaling are. Letters should have clean edges, the dots on i and j should be round, and thin strokes should not shimmer or change colour. Compare the dark-on-light half with the light-on-dark half: some panels look softer or show coloured fringes in one of them. If text looks blurry everywhere, make sure Windows uses the native resolution and that the monitor's sharpness setting is neutral. On TVs, turn off overscan (often called Just Scan, Screen Fit or 1:1 pixel mapping).";

        /// <summary>
        /// Drawn without WordBreak. The embedded CRLFs set the line breaks, and text wider than the
        /// column is clipped.
        /// </summary>
        const string Mono =
            "0O 1lI| 5S 8B 2Z rn m vv w cl d\r\n{ } [ ] ( ) < > ~ ! @ # $ % ^ & * _ + = ;\r\nfor (int i = 0; i < 10; i++) total += i;\r\nABCDEFGHIJKLMNOPQRSTUVWXYZ\r\nabcdefghijklmnopqrstuvwxyz 0123456789";

        // Viewing angles: twelve colour, grey and skin-tone swatches on mid grey.
        static void ViewingAngles(Bitmap bmp) {
            int w = bmp.Width, h = bmp.Height;
            Color[] swatches = {
                Color.FromArgb(0xFF, 0x00, 0x00), Color.FromArgb(0x00, 0xFF, 0x00), Color.FromArgb(0x00, 0x00, 0xFF),
                Color.FromArgb(0x00, 0xFF, 0xFF), Color.FromArgb(0xFF, 0x00, 0xFF), Color.FromArgb(0xFF, 0xFF, 0x00),
                Color.White, Color.FromArgb(0xBF, 0xBF, 0xBF), Color.FromArgb(0x40, 0x40, 0x40), Color.Black,
                Color.FromArgb(0xE9, 0xB4, 0x8C), Color.FromArgb(0x8D, 0x55, 0x24)
            };
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Color.FromArgb(128, 128, 128));
                int margin = (int)(w * 0.07), gap = (int)(w * 0.018);
                int swW = (w - margin * 2 - gap * 5) / 6;
                // Swatches sit six per row in two rows. Each is square unless the height is too
                // small, in which case it gets shorter.
                int swH = Math.Min(swW, (h - margin * 2 - gap) / 2);
                int y0 = (h - swH * 2 - gap) / 2;
                for (int i = 0; i < swatches.Length; i++) {
                    int cx = i % 6, cy = i / 6;
                    FillRect(g, swatches[i], new Rectangle(margin + cx * (swW + gap), y0 + cy * (swH + gap), swW, swH));
                }
            }
        }

        // ---- Help card ----

        public static Rectangle OverlayRect(Graphics g, Size size, Theme t, OverlayInfo info) {
            // The card is at most S(760) wide and narrows to keep S(48) of margin. The fixed
            // height part is top and bottom padding plus the 4 px progress track and its 14 px gap
            // above.
            int w = Math.Min(t.S(760), size.Width - t.S(48));
            float inner = w - t.F(OverlayPad) * 2;
            float h = t.F(OverlayPad) * 2 + t.F(4) + t.F(14);
            // A null title is measured as one space so the title line keeps its height, which is
            // the same substitution DrawOverlay makes.
            h += g.MeasureString(info.Title ?? " ", t.CardTitle, (int)inner).Height + t.F(4);
            if (!string.IsNullOrEmpty(info.Body)) h += g.MeasureString(info.Body, t.Body, (int)inner).Height + t.F(8);
            h += g.MeasureString(info.Footer ?? " ", t.Small, (int)inner).Height;
            int ch = (int)Math.Ceiling(h);
            // The card is horizontally centred, with its bottom S(40) above the bottom edge.
            return new Rectangle((size.Width - w) / 2, size.Height - ch - t.S(40), w, ch);
        }

        static int Wrapped(Graphics g, string text, Font f, int width) {
            // Empty text measures 0, which RenderCard uses to drop the body section and its
            // spacing.
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(g, text, f, new Size(width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak |
                TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding).Height;
        }

        public static void DrawOverlay(Graphics g, Rectangle r, Theme t, OverlayInfo info, float alpha) {
            // alpha fades the whole card; at or below 0.01 nothing is drawn at all.
            if (alpha <= 0.01f) return;
            // Scales each element's base opacity by the fade factor and clamps it to a valid byte.
            Func<int, int> a = v => Math.Max(0, Math.Min(255, (int)(v * alpha)));
            // Rendering modes are changed below; Restore at the end returns the caller's Graphics
            // to its prior state.
            var saved = g.Save();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The half-pixel inset places the 1 px outline on pixel centres so it stays sharp.
            var rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            using (var b = new SolidBrush(Color.FromArgb(a(232), 17, 19, 25)))
            using (var p = Ui.Rounded(rf, t.F(14)))
                g.FillPath(b, p);
            using (var pen = new Pen(Color.FromArgb(a(70), 255, 255, 255), 1))
            using (var p = Ui.Rounded(rf, t.F(14)))
                g.DrawPath(pen, p);
            float pad = t.F(OverlayPad);
            float x = r.X + pad, y = r.Y + pad, w = r.Width - pad * 2;
            using (var title = new SolidBrush(Color.FromArgb(a(255), 255, 255, 255)))
            using (var body = new SolidBrush(Color.FromArgb(a(255), 214, 219, 229)))
            using (var faint = new SolidBrush(Color.FromArgb(a(255), Palette.Faint))) {
                // Sizes are measured with the same strings, fonts and widths as OverlayRect, so
                // the content fills the rectangle it computed.
                var th = g.MeasureString(info.Title ?? " ", t.CardTitle, (int)w);
                g.DrawString(info.Title ?? "", t.CardTitle, title, new RectangleF(x, y, w, th.Height));
                y += th.Height + t.F(4);
                if (!string.IsNullOrEmpty(info.Body)) {
                    var bh = g.MeasureString(info.Body, t.Body, (int)w);
                    g.DrawString(info.Body, t.Body, body, new RectangleF(x, y, w, bh.Height + 2));
                    y += bh.Height + t.F(8);
                }
                var fh = g.MeasureString(info.Footer ?? " ", t.Small, (int)w);
                g.DrawString(info.Footer ?? "", t.Small, faint, new RectangleF(x, y, w, fh.Height + 2));
                // After the footer comes the same S(14) gap OverlayRect reserved, then the
                // progress track.
                y += fh.Height + t.F(14);
            }
            var track = new RectangleF(x, y, w, t.F(4));
            using (var tb = new SolidBrush(Color.FromArgb(a(60), 255, 255, 255)))
            using (var p = Ui.Rounded(track, track.Height / 2f))
                g.FillPath(tb, p);
            // Progress is clamped to 0.02–1, so a sliver always shows. For example, Progress 0
            // gives a fill 2% of w wide.
            var fill = new RectangleF(x, y, (float)(w * Math.Max(0.02, Math.Min(1, info.Progress))), t.F(4));
            using (var fb = new SolidBrush(Color.FromArgb(a(255), Palette.Green)))
            using (var p = Ui.Rounded(fill, fill.Height / 2f))
                g.FillPath(fb, p);
            g.Restore(saved);
        }

        public static System.Collections.Generic.List<Rectangle> RenderCard(Bitmap bmp, Theme t, CardScreen c) {
            // Holds one rectangle per button, in the same order as c.Buttons.
            var hits = new System.Collections.Generic.List<Rectangle>();
            int w = bmp.Width, h = bmp.Height;
            using (var g = Graphics.FromImage(bmp))
            using (var heading = PxFont("Segoe UI Semibold", t.F(22))) {
                g.Clear(ScreenBack);
                Ui.Smooth(g);
                int cw = Math.Min(t.S(700), w - t.S(48)), pad = t.S(32);
                int inner = cw - pad * 2;
                // Heights are measured first so the whole card can be vertically centred before
                // anything is drawn.
                int kickerH = Ui.Measure("A", t.Label).Height, headH = Wrapped(g, c.Heading, heading, inner);
                int bodyH = string.IsNullOrEmpty(c.Body) ? 0 : Wrapped(g, c.Body, t.Body, inner);
                int btnH = t.S(44), footH = string.IsNullOrEmpty(c.Footer) ? 0 : Ui.Measure(c.Footer, t.Small).Height;
                // The sum follows the drawing order below: kicker, heading, optional body, gap,
                // buttons, optional footer, each with its spacing. Any change to the steps below
                // must be matched here.
                int ch = pad + kickerH + t.S(10) + headH + (bodyH > 0 ? t.S(12) + bodyH : 0) + t.S(28) + btnH + (footH > 0 ? t.S(20) + footH : 0) + pad;
                var card = new Rectangle((w - cw) / 2, (h - ch) / 2, cw, ch);
                Ui.Fill(g, Palette.Card, new RectangleF(card.X + 0.5f, card.Y + 0.5f, card.Width - 1, card.Height - 1), t.F(16));
                int x = card.X + pad, y = card.Y + pad;
                Ui.TextFit(g, (c.Kicker ?? "").ToUpperInvariant(), t.Label, Palette.Indigo, x, y, inner);
                y += kickerH + t.S(10);
                Ui.Wrapped(g, c.Heading, heading, Palette.Text, new Rectangle(x, y, inner, headH));
                y += headH;
                if (bodyH > 0) { y += t.S(12); Ui.Wrapped(g, c.Body, t.Body, Palette.Muted, new Rectangle(x, y, inner, bodyH)); y += bodyH; }
                y += t.S(28);
                int n = c.Buttons.Count, gap = t.S(10);
                // Buttons share the inner width equally, with integer division dropping leftover
                // pixels. No buttons gives width 0 and an empty list.
                int bw = n == 0 ? 0 : (inner - gap * (n - 1)) / n;
                for (int i = 0; i < n; i++) {
                    var br = new Rectangle(x + i * (bw + gap), y, bw, btnH);
                    hits.Add(br);
                    // PrimaryIndex and Hover are compared against each index, so a value outside
                    // the range highlights no button.
                    bool primary = i == c.PrimaryIndex, hot = i == c.Hover;
                    var rf = new RectangleF(br.X + 0.5f, br.Y + 0.5f, br.Width - 1, br.Height - 1);
                    if (primary) Ui.Fill(g, hot ? Palette.GreenDark : Palette.Green, rf, t.F(10));
                    else {
                        Ui.Fill(g, hot ? Palette.Hover : Palette.Card, rf, t.F(10));
                        Ui.Stroke(g, hot ? Palette.Faint : Palette.Border, 1, rf, t.F(10));
                    }
                    Color fore = primary ? Color.White : Palette.Text;
                    // Keys may be shorter than Buttons; a button without a key gets no key chip.
                    string key = i < c.Keys.Count ? c.Keys[i] : null;
                    Size label = Ui.Measure(c.Buttons[i], t.Button);
                    int keyW = string.IsNullOrEmpty(key) ? 0 : Ui.Measure(key, t.SmallBold).Width + t.S(12);
                    // The label and key chip are centred together as one group inside the button.
                    int total = label.Width + (keyW > 0 ? keyW + t.S(10) : 0);
                    int lx = br.X + (br.Width - total) / 2;
                    Ui.TextAt(g, c.Buttons[i], t.Button, fore, lx, br.Y + (br.Height - label.Height) / 2);
                    if (keyW > 0) {
                        int kx = lx + label.Width + t.S(10);
                        int kh = Ui.Measure(key, t.SmallBold).Height + t.S(6);
                        var kr = new RectangleF(kx, br.Y + (br.Height - kh) / 2f, keyW, kh);
                        Ui.Fill(g, primary ? Color.FromArgb(60, 255, 255, 255) : Palette.Track, kr, t.F(5));
                        Ui.TextAt(g, key, t.SmallBold, primary ? Color.White : Palette.Muted, kx + t.S(6), (int)kr.Y + t.S(3));
                    }
                }
                y += btnH;
                if (footH > 0) { y += t.S(20); Ui.TextFit(g, c.Footer, t.Small, Palette.Faint, x, y, inner); }
            }
            return hits;
        }
    }
}
