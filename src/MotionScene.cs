/*
 * Lays out and paints a motion test screen: a caption band, a row of frame-counter boxes and three
 * full-width lanes on black, grey and white, each carrying the same small figure that moves a
 * fixed number of pixels per frame. The constructor computes every rectangle once from the screen
 * size and theme scale. PaintStatic draws a whole frame, and after it DrawFrame can be called once
 * per frame to repaint only what changed and return those areas as dirty rectangles. Positions
 * depend only on the frame number, so DrawFrame assumes the previous frame drawn was frame minus
 * one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
    internal sealed class MotionScene {
        private static readonly Color Back = Color.FromArgb(24, 26, 32);
        private static readonly Color[] LaneBack = new Color[] { Color.Black, Color.FromArgb(128, 128, 128), Color.White };
        private static readonly Color[] ObjFore = new Color[] { Color.White, Color.White, Color.FromArgb(20, 20, 20) };
        private static readonly string[] LaneNames = new string[] { "Black background", "Grey background", "White background" };
        private readonly Size size;
        private readonly Theme t;
        private readonly Rectangle info, counter;
        private readonly int objW, objH, boxes, boxW, lanesTop, lanesBottom;
        private readonly Rectangle[] lanes = new Rectangle[3];

        public MotionScene(Size size, Theme t, double hz) {
            this.size = size; this.t = t;
            // Rates of 1 Hz or less fall back to 60.
            Hz = hz <= 1 ? 60 : hz;
            // The speed aims for at least 960 px/s, or a quarter of the screen width per second on
            // wider screens, divided by the refresh rate and rounded, never below 1; e.g. 1920 px
            // at 60 Hz gives 960/60 = 16 px per frame, and at 144 Hz 6.67 rounds to 7.
            PxPerFrame = Math.Max(1, (int) Math.Round(Math.Max(960, size.Width / 4.0) / Hz));

            int margin = Math.Max(t.S(32), (int)(size.Width * .03));
            info = new Rectangle(margin, t.S(22), size.Width - margin * 2, t.S(34));
            int fh = t.S(24); // room for the strip's own caption line
            // The counter sits below the info band, with a gap plus room for its caption, which
            // PaintStatic draws t.S(24) above it.
            counter = new Rectangle(margin, info.Bottom + t.S(14) + fh, size.Width - margin * 2, t.S(22));
            // There is one box per refresh, clamped to 10..240, so at 60 Hz the lit box wraps back
            // to the first box once a second.
            boxes = Math.Max(10, Math.Min(240, (int) Math.Round(Hz)));
            // Each box is at least 2 px wide, and the counter width is trimmed to an exact
            // multiple so the last box ends flush; e.g. 1850 px over 60 boxes gives 30 px boxes
            // and a 1800 px counter.
            boxW = Math.Max(2, counter.Width / boxes);
            counter.Width = boxW * boxes;

            int lnTop = counter.Bottom + t.S(26), lnBot = size.Height - t.S(200);
            // When fewer than t.S(160) pixels remain above the bottom reserve, the lanes take that
            // space too, leaving only a t.S(16) margin.
            if (lnBot - lnTop < t.S(160)) lnBot = size.Height - t.S(16);
            // Each lane gets a third of the available height, minus its caption room and gap,
            // clamped between t.S(40) and t.S(180).
            int th = Math.Max(t.S(40), Math.Min(t.S(180), (lnBot - lnTop) / 3 - fh - t.S(12)));
            int y = lnTop;
            for (int i = 0; i < 3; i++) {
                y += fh;
                lanes[i] = new Rectangle(0, y, size.Width, th);
                y += th + t.S(12);
            }
            lanesTop = lanes[0].Top; lanesBottom = lanes[2].Bottom;
            // The figure is two thirds of the lane thickness high and twice that wide.
            objH = (int) (th * .66); objW = objH * 2;
        }

        public double Hz { get; private set; }
        public int PxPerFrame { get; private set; }
        public Rectangle InfoRect { get { return info; } }

        /// <summary>Full static frame: background, lane captions, frame-counter boxes, objects.</summary>
        public void PaintStatic(Graphics g, long frame) {
            g.Clear(Back);
            using (Font f = new Font("Segoe UI", t.F(13), FontStyle.Regular, GraphicsUnit.Pixel)) {
                TextRenderer.DrawText(g, "Frame counter — one box lights up per frame; gaps in a camera photo mean skipped frames",
                    f, new Point(counter.X, counter.Y - t.S(24)), Palette.Faint, Back, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                for (int i = 0; i < 3; i++) {
                    TextRenderer.DrawText(g, LaneNames[i] + " · " + PxPerFrame + " px per frame (" + Math.Round(PxPerFrame * Hz) + " px/s)",
                        f, new Point(counter.X, lanes[i].Y - t.S(22)), Palette.Faint, Back, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    using (SolidBrush b = new SolidBrush(LaneBack[i])) g.FillRectangle(b, lanes[i]);
                }
            }
            // The lit box is the frame number modulo the box count.
            for (int i = 0; i < boxes; i++) DrawBox(g, i, i == frame % boxes);
            for (int i = 0; i < 3; i++) DrawObject(g, i, X(frame));
        }

        /// <summary>Delta render: erase every object at its previous position (1 px wider for
        /// anti-aliased edges), draw it at the new position and move the lit counter box.
        /// The dirty region is returned for a partial present.</summary>
        public List<Rectangle> DrawFrame(Graphics g, long frame) {
            var dirty = new List<Rectangle>();
            // Both positions come from frame numbers, so the erase hits where the previous frame
            // drew only if frames are drawn in sequence.
            int x0 = X(frame - 1), x1 = X(frame);
            for (int i = 0; i < 3; i++) {
                Rectangle erase = ObjRect(i, x0);
                // Growing by 1 px covers the anti-aliased fringe, and clipping to the lane keeps
                // captions and gaps untouched.
                erase.Inflate(1, 1);
                erase.Intersect(lanes[i]);
                using (SolidBrush b = new SolidBrush(LaneBack[i])) g.FillRectangle(b, erase);
            }
            for (int i = 0; i < 3; i++) DrawObject(g, i, x1);

            var screen = new Rectangle(Point.Empty, size);
            // In the normal case one band runs from the old left edge to the new right edge and
            // covers all three lanes with the gaps between them, with 1 px of margin on each side.
            if (x1 >= x0) {
                Rectangle d = Rectangle.FromLTRB(x0 - 1, lanesTop, x1 + objW + 1, lanesBottom);
                d.Intersect(screen);
                if (d.Width > 0) dirty.Add(d);
            } else { // object wrapped around the right edge: two slim bands
                Rectangle a = Rectangle.FromLTRB(x0 - 1, lanesTop, x0 + objW + 1, lanesBottom);
                Rectangle b = Rectangle.FromLTRB(x1 - 1, lanesTop, x1 + objW + 1, lanesBottom);
                a.Intersect(screen); b.Intersect(screen);
                if (a.Width > 0) dirty.Add(a);
                if (b.Width > 0) dirty.Add(b);
            }
            DrawBox(g, (int) ((frame - 1) % boxes), false); // blink turns off ...
            DrawBox(g, (int) (frame % boxes), true);        // ... and on
            // The counter row is always reported dirty because a box changes every frame.
            dirty.Add(counter);
            return dirty;
        }

        /// <summary>The glance text on the dark caption band (erase + draw).</summary>
        public void DrawInfo(Graphics g, string text) {
            // The whole band is filled with the background first, so a shorter text leaves no
            // remnants of the previous one.
            using (SolidBrush b = new SolidBrush(Back)) g.FillRectangle(b, info);
            using (Font font = new Font("Segoe UI Semibold", t.F(18), FontStyle.Regular, GraphicsUnit.Pixel)) {
                TextRenderer.DrawText(g, text, font, new Point(info.X, info.Y + t.S(4)), Color.White, Back,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }

        private int X(long frame) {
            // The period is screen width plus figure width, so the figure starts fully off the
            // left edge at x = -objW and leaves fully past the right edge before wrapping; e.g.
            // width 1920, objW 200, 16 px/frame, frame 10 gives 160 - 200 = -40.
            long period = size.Width + objW;
            return (int) ((frame * PxPerFrame) % period) - objW;
        }

        private Rectangle ObjRect(int lane, int x) {
            Rectangle l = lanes[lane];
            // The figure is centred vertically in its lane.
            return new Rectangle(x, l.Y + (l.Height - objH) / 2, objW, objH);
        }

        private void DrawBox(Graphics g, int i, bool lit) {
            // Boxes 5 px or wider leave a 1 px gap to their neighbour.
            var r = new Rectangle(counter.X + i * boxW, counter.Y, boxW - (boxW >= 5 ? 1 : 0), counter.Height);
            using (SolidBrush b = new SolidBrush(lit ? Color.White : Color.FromArgb(52, 56, 66))) g.FillRectangle(b, r);
        }

        /// <summary>A small figure: a blue head, a body in the lane's contrast color
        /// and three eyes across the body.</summary>
        private void DrawObject(Graphics g, int lane, int x) {
            Rectangle r = ObjRect(lane, x);
            // The caller's smoothing mode is saved and restored at the end, so anti-aliasing does
            // not carry over into the later drawing of the boxes.
            var smooth = g.SmoothingMode;
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            using (var head = new SolidBrush(Color.FromArgb(56, 189, 248)))
                g.FillEllipse(head, r.X + r.Width * .30f, r.Y + r.Height * .04f, r.Width * .40f, r.Height * .62f);
            using (var body = new SolidBrush(ObjFore[lane]))
                g.FillEllipse(body, r.X + 1, r.Y + r.Height * .38f, r.Width - 2, r.Height * .50f);
            using (var eye = new SolidBrush(lane == 2 ? Color.FromArgb(250, 204, 21) : Color.FromArgb(239, 68, 68))) {
                float d = r.Height * .14f;
                for (int e = 0; e < 3; e++)
                    g.FillEllipse(eye, r.X + r.Width * (.27f + .23f * e) - d / 2, r.Y + r.Height * .63f - d / 2, d, d);
            }
            g.SmoothingMode = smooth;
        }
    }
}
