/*
 * Sizes and positions come from a Theme built for the display's DPI. The close timer starts only
 * once the form is shown, and the timer and the theme are both disposed with the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
  // Shows a display's number large near the bottom left of that display, as
  // Windows does when it identifies displays. Closes after a few seconds or
  // on a click.
  internal sealed class IdentifyForm : Form {
    private readonly Theme theme;
    private readonly string number;
    private readonly Timer close = new Timer();

    public IdentifyForm(DisplayInfo display) {
      // A theme at this display's DPI, so that S and F scale the 150-pixel square and the 96-pixel
      // digits to it.
      theme = new Theme(display.Dpi);
      number = display.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      AutoScaleMode = AutoScaleMode.None;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      ShowInTaskbar = false;
      TopMost = true;
      Size = new Size(theme.S(150), theme.S(150));
      Rectangle b = display.Bounds;
      // 48 scaled pixels in from the left edge and up from the bottom of the display's bounds.
      Location = new Point(b.X + theme.S(48), b.Bottom - theme.S(48) - Height);
      BackColor = MarkStyle.Display.From;
      Text = display.Title;
      close.Interval = 3000;
      close.Tick += delegate { Close(); };
    }

    /// <summary>
    /// Showing the form does not take the focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Starting here rather than in the constructor counts the 3000 ms from the moment the form
      // appears.
      close.Start();
    }

    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      Close();
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Rectangle r = ClientRectangle;
      using (LinearGradientBrush b = new LinearGradientBrush(r, MarkStyle.Display.From, MarkStyle.Display.To, 45f))
        g.FillRectangle(b, r);
      using (Font f = new Font("Segoe UI Semibold", theme.F(96), FontStyle.Regular, GraphicsUnit.Pixel)) {
        Size s = Ui.Measure(number, f);
        // The measured size centres the number in the client area.
        Ui.TextAt(g, number, f, Color.White, (r.Width - s.Width) / 2, (r.Height - s.Height) / 2);
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        close.Dispose();
        theme.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
