/*
 * A borderless, topmost window is sized from the DPI at the centre of the display it is opened
 * for, and it is centred on that display. Showing the window starts a stopwatch and a 33 ms timer.
 * Each tick moves on to the next colour and repaints only the square, until the stopwatch reaches
 * the limit. The mouse handlers share the dragging flag and the last cursor point: a left press
 * outside Stop starts a move, and a release that ended no drag closes the window if it lands on
 * Stop. Closing stops the timer and the stopwatch, and disposing frees the timer and the theme.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
  // The stuck pixel helper: a small window that flashes red, green, blue,
  // white and black in a square the user drags over the stuck pixel. It stops
  // on Esc or Stop, and by itself after 10 minutes. Everything, the Stop
  // button included, is painted in OnPaint, so DrawToBitmap shows the whole
  // window even when it was never shown.
  internal sealed class StuckPixelForm : Form {
    /// <summary>
    /// The order in which the square cycles. colour indexes into this list and wraps with modulo,
    /// so with five entries it runs 0, 1, 2, 3, 4, 0.
    /// </summary>
    private static readonly Color[] Colors = {
      Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255), Color.White, Color.Black
    };
    /// <summary>
    /// This is compared against running, which starts only in OnShown, so time before the window is
    /// shown does not count.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);
    private const string Hint = "Drag this window so the square covers the stuck pixel. Look away while it flashes.";

    private readonly Theme theme;
    private readonly Timer flash = new Timer();
    private readonly Stopwatch running = new Stopwatch();
    /// <summary>
    /// The index into Colors of the square's current fill. It starts at 0, so an unshown window
    /// captured with DrawToBitmap shows the first colour.
    /// </summary>
    private int colour;
    /// <summary>
    /// stopHot remembers whether the cursor was last over Stop, so the button is repainted only
    /// when that changes.
    /// </summary>
    private bool dragging, stopHot;
    /// <summary>
    /// The last cursor position during a drag, in screen coordinates.
    /// </summary>
    private Point dragFrom;

    public StuckPixelForm(Rectangle screenBounds) {
      // The DPI is read at the target display's centre point. For bounds (1920, 0, 1920, 1080)
      // that point is (2880, 540). Every size below is scaled through this theme.
      theme = new Theme(Win32.MonitorDpi(screenBounds.X + screenBounds.Width / 2, screenBounds.Y + screenBounds.Height / 2));
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // Sizes already come from theme.S, so WinForms' own automatic scaling is turned off.
      AutoScaleMode = AutoScaleMode.None;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Size = new Size(theme.S(260), theme.S(318));
      // Centred on the display it was opened for.
      Location = new Point(screenBounds.X + (screenBounds.Width - Width) / 2, screenBounds.Y + (screenBounds.Height - Height) / 2);
      TopMost = true;
      KeyPreview = true;
      BackColor = PatternPainter.ScreenBack;
      Text = AppInfo.ProductName + " — stuck pixel helper";
      // About 30 colour changes a second.
      flash.Interval = 33;
      // The anonymous delegate ignores the sender and arguments and only calls OnFlash.
      flash.Tick += delegate { OnFlash(); };
    }

    /// <summary>True when the helper closed itself after 10 minutes.</summary>
    public bool TimedOut { get; private set; }

    private Rectangle Square {
      // A square 120 units wide, centred horizontally and 104 units from the top. At scale 1 in a
      // 260-wide window this gives (70, 104, 120, 120).
      get { int s = theme.S(120); return new Rectangle((Width - s) / 2, theme.S(104), s, s); }
    }

    private Rectangle StopButton {
      // Inset 20 units from the left, right and bottom, and 40 units high. At scale 1 in a 260x318
      // window this gives (20, 258, 220, 40).
      get { return new Rectangle(theme.S(20), Height - theme.S(20) - theme.S(40), Width - theme.S(40), theme.S(40)); }
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // The timer and stopwatch start here and not in the constructor, so a window that is never
      // shown neither flashes nor counts time.
      running.Start();
      flash.Start();
    }

    private void OnFlash() {
      // The limit is checked before the colour advances, so the final tick closes the window
      // without another change. TimedOut is set before Close, so code that reads it after closing
      // sees true.
      if (running.Elapsed >= Limit) { TimedOut = true; Close(); return; }
      colour = (colour + 1) % Colors.Length;
      // Only the square is invalidated, so each tick repaints just that area and not the text or
      // the button.
      Invalidate(Square);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // Returning true consumes Esc after closing, so the key is not processed any further.
      if (keyData == Keys.Escape) { Close(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // Right and middle presses, and presses on Stop, start no drag. This lets a click on Stop
      // close the window on release.
      if (e.Button != MouseButtons.Left || StopButton.Contains(e.Location)) return;
      // Anywhere but Stop moves the window; the offset is kept in screen coordinates.
      dragging = true;
      // Screen coordinates are used because the window moves under the cursor. A client-relative
      // e.Location would shift with every move.
      dragFrom = Cursor.Position;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      if (dragging) {
        Point p = Cursor.Position;
        // The window moves by the cursor's change since the last event. If the cursor goes from
        // (500, 300) to (510, 296), the window moves 10 right and 4 up. dragFrom is then reset so
        // the deltas do not add up twice.
        Location = new Point(Left + p.X - dragFrom.X, Top + p.Y - dragFrom.Y);
        dragFrom = p;
        return;
      }
      bool hot = StopButton.Contains(e.Location);
      Cursor = hot ? Cursors.Hand : Cursors.SizeAll;
      // The cursor shows SizeAll everywhere except over Stop, where it shows Hand.
      if (hot != stopHot) { stopHot = hot; Invalidate(StopButton); }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      // Any button release ends a drag. wasDragging keeps the earlier state: a press that began on
      // Stop never set dragging, so its release closes the window, while a drag that ends over
      // Stop does not.
      bool wasDragging = dragging;
      dragging = false;
      if (!wasDragging && e.Button == MouseButtons.Left && StopButton.Contains(e.Location)) Close();
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Ui.Smooth(g);
      g.Clear(PatternPainter.ScreenBack);
      // The border is drawn to Width - 1 and Height - 1 because a drawn rectangle covers one pixel
      // more than its width and height.
      using (Pen border = new Pen(Palette.Faint)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
      int pad = theme.S(20), inner = Width - pad * 2;
      Ui.TextFit(g, "Stuck pixel helper", theme.BodyBold, Color.White, pad, theme.S(16), inner);
      // The hint's wrapped height is measured at the inner width first, so the wrapped text gets a
      // rectangle that fits it exactly below the title.
      int hh = Ui.WrappedHeight(Hint, theme.Small, inner);
      Ui.Wrapped(g, Hint, theme.Small, Palette.Faint, new Rectangle(pad, theme.S(42), inner, hh));
      using (SolidBrush b = new SolidBrush(Colors[colour])) g.FillRectangle(b, Square);
      Rectangle r = StopButton;
      RectangleF rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
      Ui.Fill(g, stopHot ? Palette.Hover : Palette.Card, rf, theme.F(10));
      Size label = Ui.Measure("Stop  ·  Esc", theme.Button);
      // The label is centred by its measured size, using integer division.
      Ui.TextAt(g, "Stop  ·  Esc", theme.Button, Palette.Text, r.X + (r.Width - label.Width) / 2, r.Y + (r.Height - label.Height) / 2);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      // The timer stops on every kind of close, whether Esc, Stop or the timeout, so no tick runs
      // against a closed window.
      flash.Stop();
      running.Stop();
      base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        flash.Dispose();
        // The theme is created in the constructor and belongs to this window, so it is disposed
        // here together with the timer.
        theme.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
