using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The main window of a kit program: a header with the mark, the product name, a
    /// subtitle and buttons, and under it a scrolling page of cards.</summary>
    internal class AppWindow : Form
    {
        private readonly MarkStyle mark;
        private readonly Header header;
        private readonly Panel content;
        private readonly ToolTip tips = new ToolTip();
        private readonly List<FlatButton> headerButtons = new List<FlatButton>();
        private CardBase[] shown = new CardBase[0];
        private bool laying;
        private Size initialSize;

        public AppWindow(MarkStyle mark)
        {
            this.mark = mark;
            // The theme follows the DPI of the monitor the window opens on, so it exists before the
            // derived window builds its cards.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            T = new Theme(Win32.MonitorDpi(area.X + area.Width / 2, area.Y + area.Height / 2));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Text = AppInfo.ProductName;
            BackColor = Palette.Page;
            Font = T.Body;

            content = new Panel();
            content.Dock = DockStyle.Fill;
            content.AutoScroll = true;
            content.BackColor = Palette.Page;
            content.Resize += delegate { LayoutCards(); };
            Controls.Add(content);

            header = new Header(this);
            header.Dock = DockStyle.Top;
            header.Height = T.S(68);
            header.Resize += delegate { LayoutHeader(); };
            Controls.Add(header);
        }

        protected Theme T { get; private set; }

        /// <summary>The window's size at 96 dpi; it opens scaled to the DPI and kept inside the
        /// screen's working area.</summary>
        protected Size InitialSize
        {
            get { return initialSize; }
            set
            {
                initialSize = value;
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                Size = new Size(Math.Min(T.S(value.Width), area.Width), Math.Min(T.S(value.Height), area.Height));
            }
        }

        /// <summary>What the program reads and sends, shown by About.</summary>
        protected string PrivacyText { get; set; }

        private string subtitle;

        protected void SetSubtitle(string text)
        {
            subtitle = text;
            header.Invalidate();
        }

        protected void AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            if (tooltip != null) tips.SetToolTip(b, tooltip);
            headerButtons.Add(b);
            header.Controls.Add(b);
            LayoutHeader();
        }

        /// <summary>The site button (https://lanmelio.com + sitePath) and About.</summary>
        protected void AddStandardButtons(string sitePath)
        {
            string url = SiteLinks.Site + sitePath;
            AddHeaderButton("lanmelio.com", "\uE774", ButtonKind.Link, "Open " + url, delegate { Links.Open(this, url); });
            AddHeaderButton("About", "\uE946", ButtonKind.Link, "About this program and privacy", ShowAbout);
        }

        protected virtual void ShowAbout()
        {
            MessageBox.Show(this, AppInfo.ProductName + " " + AppInfo.Version + "\n\n" + PrivacyText, "About " + AppInfo.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void LayoutHeader()
        {
            int x = header.Width - T.S(20);
            for (int i = headerButtons.Count - 1; i >= 0; i--)
            {
                FlatButton b = headerButtons[i];
                x -= b.Width;
                b.Location = new Point(x, (header.Height - b.Height) / 2);
                x -= T.S(8);
            }
            header.Invalidate();
        }

        /// <summary>Left edge of the header buttons, so the title and subtitle stop short of
        /// them.</summary>
        private int ButtonsLeft
        {
            get { return headerButtons.Count > 0 ? headerButtons[0].Left : header.Width - T.S(20); }
        }

        /// <summary>Shows these cards as the page, in a 12-column grid by Span. scrollTop scrolls
        /// to the top; otherwise the scroll position stays.</summary>
        protected void ShowCards(bool scrollTop, params CardBase[] cards)
        {
            content.SuspendLayout();
            foreach (CardBase old in shown)
            {
                if (Array.IndexOf(cards, old) >= 0) continue;
                content.Controls.Remove(old);
                // Message cards are made for one showing (disposed after the current message, as
                // the click that replaced one may be its own); the program's cards are kept.
                if (old is MessageCard) Defer(old.Dispose);
            }
            shown = cards;
            foreach (CardBase c in cards)
                if (c.Parent != content) content.Controls.Add(c);
            if (scrollTop) content.AutoScrollPosition = Point.Empty;
            LayoutCards();
            content.ResumeLayout();
        }

        internal void LayoutCards()
        {
            if (laying) return;
            laying = true;
            try
            {
                // A scroll bar that comes or goes with the new height changes the width: lay out
                // again for it.
                for (int pass = 0; pass < 3; pass++)
                {
                    int before = content.ClientSize.Width;
                    LayoutOnce();
                    if (content.ClientSize.Width == before) break;
                }
            }
            finally { laying = false; }
        }

        private void LayoutOnce()
        {
            int margin = T.S(24), gap = T.S(16);
            int width = Math.Min(content.ClientSize.Width - margin * 2, T.S(1240));
            if (width <= 0) return;
            int left = (content.ClientSize.Width - width) / 2;
            int top = content.AutoScrollPosition.Y;
            double column = (width - gap * 11) / 12.0;
            int y = margin;
            int i = 0;
            while (i < shown.Length)
            {
                // A row takes cards while their spans fit in 12 columns.
                int end = i, used = 0;
                while (end < shown.Length && (end == i || used + shown[end].Span <= 12)) used += shown[end++].Span;
                int[] widths = new int[end - i];
                int rowHeight = 0, taken = 0;
                for (int k = i; k < end; k++)
                {
                    int span = shown[k].Span;
                    int w = (int)Math.Round(column * span + gap * (span - 1));
                    // A full row ends exactly at the right edge.
                    if (k == end - 1 && used == 12) w = width - taken;
                    widths[k - i] = w;
                    taken += w + gap;
                    rowHeight = Math.Max(rowHeight, shown[k].MeasureHeight(w));
                }
                int x = left;
                for (int k = i; k < end; k++)
                {
                    shown[k].Bounds = new Rectangle(x, y + top, widths[k - i], rowHeight);
                    shown[k].Invalidate();
                    x += widths[k - i] + gap;
                }
                y += rowHeight + gap;
                i = end;
            }
            content.AutoScrollMinSize = new Size(0, y - gap + margin);
        }

        /// <summary>A card in place of the page while work runs.</summary>
        protected void ShowBusy(string title, string text)
        {
            ShowCards(true, new MessageCard(this, T, Tone.Info, title, text));
        }

        /// <summary>A message in place of the page; AddAction on the result adds its
        /// buttons.</summary>
        protected MessageCard ShowMessage(Tone tone, string title, string text)
        {
            MessageCard m = new MessageCard(this, T, tone, title, text);
            ShowCards(true, m);
            return m;
        }

        /// <summary>Runs work off the UI thread, then done or failed back on it; neither runs once
        /// the window is gone.</summary>
        protected void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                TResult result = default(TResult);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                Defer(delegate { if (error != null) failed(error); else done(result); });
            });
        }

        /// <summary>Runs action on the UI thread after the current message.</summary>
        protected void Defer(Action action)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
            }
            catch (InvalidOperationException) { } // the window closed meanwhile
        }

        /// <summary>Called once the first page is drawn. With --capture, saves the window as
        /// CaptureDir/CaptureName.png ("shot" by default) and closes.</summary>
        protected void ContentReady()
        {
            string dir = KitProgram.CaptureDir;
            if (dir == null) return;
            Defer(delegate
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // The page is painted to the end first, then taken from the screen as shown.
                    Refresh();
                    Application.DoEvents();
                    using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                        b.Save(Path.Combine(dir, (KitProgram.CaptureName ?? "shot") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex) { KitProgram.LogError(ex); }
                Close();
            });
        }

        /// <summary>The wheel reaches the window itself when nothing on the page has the focus;
        /// it scrolls the page.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int y = -content.AutoScrollPosition.Y - e.Delta * T.S(48) / 120;
            content.AutoScrollPosition = new Point(0, Math.Max(0, y));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tips.Dispose();
                T.Dispose();
            }
            base.Dispose(disposing);
        }

        private void PaintHeader(Graphics g)
        {
            Ui.Smooth(g);
            using (Pen line = new Pen(Palette.Border)) g.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
            int size = T.S(36), x = T.S(24), y = (header.Height - size) / 2;
            RectangleF box = new RectangleF(x, y, size, size);
            using (LinearGradientBrush b = new LinearGradientBrush(box, mark.From, mark.To, 45f))
            using (GraphicsPath p = Ui.Rounded(box, T.F(9)))
                g.FillPath(b, p);
            // A small screen on its stand, in white on the gradient.
            using (Pen pen = new Pen(Color.White, T.F(2)))
            {
                g.DrawRectangle(pen, x + T.F(8), y + T.F(9), size - T.F(16), T.F(13));
                g.DrawLine(pen, x + size / 2f, y + T.F(22), x + size / 2f, y + T.F(27));
                g.DrawLine(pen, x + size / 2f - T.F(5), y + T.F(27), x + size / 2f + T.F(5), y + T.F(27));
            }
            int tx = x + size + T.S(12), tw = ButtonsLeft - T.S(16) - tx;
            int th = Ui.Measure("Ag", T.CardTitle).Height, sh = Ui.Measure("Ag", T.Small).Height;
            int ty = (header.Height - th - sh - T.S(2)) / 2;
            Ui.TextFit(g, AppInfo.ProductName, T.CardTitle, Palette.Text, tx, ty, tw);
            Ui.TextFit(g, subtitle, T.Small, Palette.Muted, tx, ty + th + T.S(2), tw);
        }

        private sealed class Header : Control
        {
            private readonly AppWindow owner;

            public Header(AppWindow owner)
            {
                this.owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                         | ControlStyles.ResizeRedraw, true);
                BackColor = Palette.Card;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                owner.PaintHeader(e.Graphics);
            }
        }
    }

    /// <summary>A message shown in place of the page: a title, a text and buttons added with
    /// AddAction.</summary>
    internal sealed class MessageCard : CardBase
    {
        private readonly AppWindow owner;
        private readonly string text;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public MessageCard(AppWindow owner, Theme t, Tone tone, string title, string text) : base(t)
        {
            this.owner = owner;
            this.text = text;
            Title = title;
            Accent = Palette.Fore(tone);
        }

        /// <summary>Adds a working button; returns this message, so calls chain.</summary>
        public MessageCard AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            buttons.Add(b);
            AddButton(b);
            owner.LayoutCards();
            LayoutChildren();
            return this;
        }

        private int TextWidth(int width) { return width - Pad * 2; }

        public override int MeasureHeight(int width)
        {
            int h = Pad + TitleHeight + Ui.WrappedHeight(text, T.Body, TextWidth(width)) + Pad;
            return buttons.Count > 0 ? h + T.S(18) + buttons[0].Height : h;
        }

        protected override void LayoutChildren()
        {
            int x = Pad;
            foreach (FlatButton b in buttons)
            {
                b.Location = new Point(x, Height - Pad - b.Height);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int h = Ui.WrappedHeight(text, T.Body, TextWidth(Width));
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, TextWidth(Width), h));
        }
    }
}
