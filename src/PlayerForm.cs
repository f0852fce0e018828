/*
 * Shows a planned list of steps full screen, one at a time, tracked by index. The steps are
 * patterns, intro cards and questions. GoTo repaints an offscreen DIB back buffer for each step,
 * and OnPaint copies that buffer to the window and then draws the fading hint overlay on top. Keys
 * and mouse clicks go through Next, Back and Press, and answers are stored in result by group id.
 * Motion steps draw frames in an Application.Idle loop, time each one against the expected refresh
 * rate and save statistics in StopMotion. A 40 ms timer fades the hints and hides the cursor. With
 * autoDir set, the timer also walks through the steps by itself, compares captured window pixels
 * with the back buffer and writes a log on close, before Finished is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
  // Presents one screen's test sequence full screen: static patterns,
  // questions between groups and the animated motion pattern, which is timed
  // frame by frame against the display refresh rate. Answers and motion
  // statistics are recorded in PlayerResult, which is handed to Finished on close.
  internal sealed class PlayerForm : Form {
    /// <summary>
    /// Swallowed in WndProc so the window keeps the screen's pixel bounds.
    /// </summary>
    private const int WM_DPICHANGED = 0x02E0;

    private readonly Screen screen;
    private readonly List<Step> steps;
    private Theme theme;
    private readonly PlayerResult result = new PlayerResult();
    /// <summary>
    /// Expected refresh rate in Hz, read once per form. It sets the skipped-frame period, the
    /// fallback sleep length and the text on the motion info line.
    /// </summary>
    private readonly double hz;

    // Back buffer drawn with GDI+. Each finished frame is pushed to the window
    // straight from this offscreen surface.
    private DibCanvas dib;
    /// <summary>
    /// The bitmap belongs to dib. Before canvas is rendered as a whole or its pixels are locked,
    /// canvasGraphics is disposed, and afterwards it is recreated. GoTo, RenderCard and
    /// CheckCapture all follow this order.
    /// </summary>
    private Bitmap canvas;
    private Graphics canvasGraphics;

    /// <summary>
    /// Stays -1 until OnShown calls GoTo(0); Current returns null for any index outside steps.
    /// </summary>
    private int index = -1;
    private CardScreen card;
    /// <summary>
    /// Hit rectangles from the last card render; the position in the list is the button number
    /// passed to Press.
    /// </summary>
    private List<Rectangle> buttons = new List<Rectangle>();
    private OverlayInfo overlay;
    private Rectangle overlayRect;
    /// <summary>
    /// Opacity of the hint overlay, from 0 to 1; shownAt is the moment its 3.5 s hold began.
    /// </summary>
    private float overlayAlpha;
    private bool hintsHidden;
    private DateTime shownAt;
    private bool cursorHidden;
    private DateTime lastMouse;
    private Point lastMousePos;
    /// <summary>
    /// Makes Finish run only once. OnDeactivate also reads it, so a closing window does not drop
    /// TopMost.
    /// </summary>
    private bool finished;

    /// <summary>
    /// When non-null, turns on automatic mode: the cursor is never hidden, TopMost is kept,
    /// AutoStep runs each tick and a log file is written on close.
    /// </summary>
    private readonly string autoDir;
    private readonly StringBuilder autoLog = new StringBuilder();
    private readonly Timer ui = new Timer();

    private MotionScene scene;
    private bool motionRunning;
    private long frame;
    private IntPtr windowDC;
    /// <summary>
    /// Motion timing in Stopwatch ticks. lastStamp is the end of the previous frame; windowStart
    /// and windowFrames cover the current half-second info window.
    /// </summary>
    private long workTicks, flushTicks, lastStamp, windowStart;
    private int windowFrames;
    /// <summary>
    /// Statistics for the whole run, counted only after the warmup frames.
    /// </summary>
    private int statFrames, statSkipped, warmup;
    private double statSeconds;
    private readonly Stopwatch clock = new Stopwatch();
    private DateTime nextInfo;

    /// <summary>
    /// Plans the steps and reads the refresh rate, then sets up an opaque, borderless, topmost
    /// window covering the whole screen. Painting never erases the background; OnPaint fills every
    /// pixel from the back buffer. KeyPreview lets ProcessCmdKey see keys first.
    /// </summary>
    public PlayerForm(Screen screen, IEnumerable<TestGroup> groups, string autoDir) {
      this.screen = screen; this.autoDir = autoDir;
      steps = Step.Plan(groups);
      hz = DisplayScanner.CurrentRefresh(screen.DeviceName);
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      AutoScaleMode = AutoScaleMode.None;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Bounds = screen.Bounds;
      TopMost = true;
      ShowInTaskbar = false;
      KeyPreview = true;
      BackColor = Color.Black;
      Text = AppInfo.ProductName + " — test patterns";
      ui.Interval = 40;
      ui.Tick += delegate { OnUiTick(); };
    }

    // Called once when the player closes with whatever was recorded.
    public Action<PlayerResult> Finished { get; set; }

    /// <summary>
    /// The DPI comes from GetDpiForWindow. If that entry point is missing or returns 0, the monitor
    /// DPI at the screen's centre is used instead. Theme is built here, before OnShown needs it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      int d = 0;
      try { d = (int)Win32.GetDpiForWindow(Handle); } catch (EntryPointNotFoundException) { }
      if (d <= 0) d = Win32.MonitorDpi(screen.Bounds.X + screen.Bounds.Width / 2,
                                      screen.Bounds.Y + screen.Bounds.Height / 2);
      theme = new Theme(d);
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Applies the screen bounds again if the window was moved or resized before it was shown.
      if (Bounds != screen.Bounds) Bounds = screen.Bounds;
      // The back buffer is created only here, so OnPaint clears to black while canvas is still
      // null.
      dib = new DibCanvas(ClientSize);
      canvas = dib.Bitmap;
      canvasGraphics = Graphics.FromImage(canvas);
      Activate();
      HideCursor();
      lastMouse = DateTime.Now;
      lastMousePos = Cursor.Position;
      if (autoDir != null) {
        Directory.CreateDirectory(autoDir);
        autoLog.AppendLine("screen " + screen.DeviceName + " bounds " + screen.Bounds
                           + " primary=" + screen.Primary);
        autoLog.AppendLine("window bounds " + Bounds + " client " + ClientSize + " dpi " + theme.Dpi
                           + " awareness " + Win32.Awareness(Handle));
        autoLog.AppendLine("expected refresh " + hz.ToString("0.###", CultureInfo.InvariantCulture) + " Hz");
      }
      GoTo(0);
      ui.Start();
    }

    private Step Current {
      get { return index >= 0 && index < steps.Count ? steps[index] : null; }
    }

    //==================================================== stepping

    private void GoTo(int i) {
      StopMotion();
      if (i < 0) i = 0;
      if (i >= steps.Count) { Finish(); return; }
      index = i;
      Step s = steps[i];
      card = null;
      overlay = null;
      buttons = new List<Rectangle>();

      if (s.Kind == StepKind.Pattern) {
        if (s.Pattern.Kind == PatternKind.Motion) {
          // A new scene is built for each visit to a motion step. Frame 0 is painted as a static
          // background with a placeholder info line.
          scene = new MotionScene(canvas.Size, theme, hz);
          frame = 0;
          scene.PaintStatic(canvasGraphics, frame);
          scene.DrawInfo(canvasGraphics, "Measuring the frame rate…");
        } else {
          canvasGraphics.Dispose();
          PatternPainter.Render(canvas, s.Pattern, theme);
          canvasGraphics = Graphics.FromImage(canvas);
        }
        overlay = StepPainter.Overlay(s, steps);
        overlayRect = PatternPainter.OverlayRect(canvasGraphics, canvas.Size, theme, overlay);
      } else {
        card = StepPainter.Card(s, steps);
        RenderCard();
      }
      // Invalidate plus Update paints the whole buffer at once. Motion frames later copy only
      // dirty rectangles, so the full background has to be on screen before StartMotion.
      overlayAlpha = 1;
      shownAt = DateTime.Now;
      Invalidate();
      Update();
      if (s.Kind == StepKind.Pattern && s.Pattern.Kind == PatternKind.Motion) StartMotion();
    }

    private void RenderCard() {
      canvasGraphics.Dispose();
      buttons = PatternPainter.RenderCard(canvas, theme, card);
      canvasGraphics = Graphics.FromImage(canvas);
    }

    /// <summary>
    /// Next never leaves a question step; it only restarts the hint fade. A question moves on only
    /// through an answer.
    /// </summary>
    private void Next() {
      Step s = Current;
      if (s == null) return;
      if (s.Kind == StepKind.Question) { ShowHintsAgain(); return; }
      GoTo(index + 1);
    }

    private void Back() { if (index > 0) GoTo(index - 1); }

    private void AnswerCurrent(Answer a) {
      Step s = Current;
      if (s == null || s.Kind != StepKind.Question) return;
      // Answers are keyed by group id, so going back and answering again replaces the earlier
      // answer.
      result.Answers[s.Group.Id] = a;
      GoTo(index + 1);
    }

    /// <summary>
    /// Moves past every consecutive step whose Group equals the current one. For example, if steps
    /// 3 to 7 share a group, GoTo(8) follows.
    /// </summary>
    private void SkipGroup() {
      Step s = Current;
      if (s == null) return;
      int i = index;
      while (i < steps.Count && steps[i].Group == s.Group) i++;
      GoTo(i);
    }

    // Buttons in on-screen order: 0 = first, 1 = second, 2 = third.
    private void Press(int button) {
      Step s = Current;
      if (s == null) return;
      // On an intro, button 0 enters the group and any other button skips it.
      if (s.Kind == StepKind.Intro) { if (button == 0) GoTo(index + 1); else SkipGroup(); return; }
      if (s.Kind != StepKind.Question) return;
      // FromYesNo turns yes or no into the group's own answer, while button 2 records NotSure.
      // Other button numbers are ignored.
      if (button == 0) AnswerCurrent(s.Group.FromYesNo(true));
      else if (button == 1) AnswerCurrent(s.Group.FromYesNo(false));
      else if (button == 2) AnswerCurrent(Answer.NotSure);
    }

    // Shows the hints again and restarts their fade.
    private void ShowHintsAgain() {
      overlayAlpha = 1;
      shownAt = DateTime.Now;
      if (overlay != null) Invalidate(Inflate(overlayRect));
    }

    /// <summary>
    /// Close leads to OnFormClosed, which stops the motion, writes the log and calls Finished.
    /// </summary>
    private void Finish() { if (finished) return; finished = true; Close(); }

    //==================================================== input

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // Returning true consumes the key. Enter, Space, Page Down and Right start the group on an
      // intro and call Next elsewhere. Y presses the first button on intro and question steps. S
      // skips the group on an intro and answers NotSure on a question. H toggles the hints only on
      // pattern steps.
      Step s = Current;
      bool onCard = s != null && s.Kind != StepKind.Pattern;
      switch (keyData) {
        case Keys.Escape:
          Finish(); return true;
        case Keys.Return: case Keys.Space:
        case Keys.Next: case Keys.Right:
          if (s != null && s.Kind == StepKind.Intro) Press(0); else Next();
          return true;
        case Keys.Back:
        case Keys.Prior: case Keys.Left:
          Back(); return true;
        case Keys.H:
          if (!onCard) {
            hintsHidden = !hintsHidden;
            overlayAlpha = hintsHidden ? 0f : 1f;
            shownAt = DateTime.Now;
            Invalidate(Inflate(overlayRect));
          }
          return true;
        case Keys.Y: Press(0); return true;
        case Keys.N: if (s != null && s.Kind == StepKind.Question) Press(1); return true;
        case Keys.S:
          if (s != null && s.Kind == StepKind.Intro) Press(1); else Press(2);
          return true;
        default:
          return base.ProcessCmdKey(ref msg, keyData);
      }
    }

    /// <summary>
    /// Any click shows the cursor again. A right click goes back. A left click advances a pattern,
    /// or presses the card button under the pointer.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      ShowCursor();
      Step s = Current;
      if (s == null) return;
      if (e.Button == MouseButtons.Right) { Back(); return; }
      if (e.Button != MouseButtons.Left) return;
      if (s.Kind == StepKind.Pattern) { Next(); return; }
      for (int i = 0; i < buttons.Count; i++)
        if (buttons[i].Contains(e.Location)) { Press(i); return; }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      Point cp = Cursor.Position;
      // Manhattan distance: a move of (1,1) adds up to 2 and is ignored, while (2,1) adds up to 3
      // and counts.
      if (Math.Abs(cp.X - lastMousePos.X) + Math.Abs(cp.Y - lastMousePos.Y) < 3) {
        // Jitter of a pixel or two is not the person moving.
        return;
      }
      lastMousePos = cp;
      lastMouse = DateTime.Now;
      ShowCursor();
      // If rectangles overlap, the last matching button wins. The card is drawn again only when
      // the hovered button changes, not on every move.
      if (card != null) {
        int b = -1;
        for (int i = 0; i < buttons.Count; i++)
          if (buttons[i].Contains(e.Location)) b = i;
        if (b != card.Hover) { card.Hover = b; RenderCard(); Invalidate(); }
        Cursor = b >= 0 ? Cursors.Hand : Cursors.Default;
      }
    }

    private void HideCursor() {
      // The cursorHidden flag keeps Hide and Show calls paired, so each Hide has exactly one
      // matching Show.
      if (cursorHidden || autoDir != null) return;
      Cursor.Hide();
      cursorHidden = true;
    }

    private void ShowCursor() {
      if (!cursorHidden) return;
      Cursor.Show();
      cursorHidden = false;
    }

    protected override void OnActivated(EventArgs e) {
      base.OnActivated(e);
      // Puts back the TopMost that OnDeactivate dropped.
      if (!TopMost) TopMost = true;
    }

    // Drops topmost while another window is active, and restores the cursor:
    // a test that quietly went behind the others must not leave the mouse hidden.
    protected override void OnDeactivate(EventArgs e) {
      base.OnDeactivate(e);
      if (!finished && autoDir == null) TopMost = false;
      ShowCursor();
    }

    // The window keeps the screen's bounds; the size Windows suggests on a
    // DPI change is not applied.
    protected override void WndProc(ref Message m) {
      if (m.Msg == WM_DPICHANGED) { m.Result = IntPtr.Zero; return; }
      base.WndProc(ref m);
    }

    /// <summary>
    /// A theme-scaled 4 px margin. It is used both for invalidating the overlay and for the band
    /// left out of capture comparisons.
    /// </summary>
    private Rectangle Inflate(Rectangle r) { r.Inflate(theme.S(4), theme.S(4)); return r; }

    //==================================================== drawing

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      if (canvas == null) { g.Clear(Color.Black); return; }
      // Flushes pending GDI+ drawing so the DIB holds finished pixels before it is copied through
      // the raw HDC, and only the clip rectangle is copied. The overlay is drawn onto the window
      // Graphics, not into canvas.
      canvasGraphics.Flush(FlushIntention.Sync);
      IntPtr hdc = g.GetHdc();
      try { dib.BlitTo(hdc, e.ClipRectangle); } finally { g.ReleaseHdc(hdc); }
      if (overlay != null && !hintsHidden && overlayAlpha > 0.01f
          && overlayRect.IntersectsWith(e.ClipRectangle))
        PatternPainter.DrawOverlay(g, overlayRect, theme, overlay, overlayAlpha);
    }

    private void OnUiTick() {
      // Hints stay for 3.5 s, then fade out over 0.6 s.
      if (overlay != null && !hintsHidden) {
        double a = (DateTime.Now - shownAt).TotalSeconds;
        // Example: at a = 3.8 s, t = 1 - 0.3 / 0.6 = 0.5; from 4.1 s on, t is 0. The overlay is
        // repainted only when the alpha changes by more than 0.001, so a steady overlay costs
        // nothing per tick.
        float t = a < 3.5 ? 1f : a < 4.1 ? (float)(1 - (a - 3.5) / 0.6) : 0f;
        if (Math.Abs(t - overlayAlpha) > 0.001f) { overlayAlpha = t; Invalidate(Inflate(overlayRect)); }
      }
      // The cursor would otherwise sit over the middle of the patterns being
      // judged.
      if (!cursorHidden && card == null
          && (DateTime.Now - lastMouse).TotalSeconds > 1.5) HideCursor();
      if (autoDir != null) AutoStep();
    }

    //==================================================== motion timing

    private void StartMotion() {
      // The window DC is taken once for the whole run and released in StopMotion. The first 20
      // frames are not counted, and the first info update comes after 500 ms.
      if (motionRunning || scene == null) return;
      motionRunning = true;
      windowDC = Win32.GetDC(Handle);
      workTicks = flushTicks = 0;
      statFrames = statSkipped = windowFrames = 0;
      statSeconds = 0;
      warmup = 20; // let the clock settle before the first sample
      clock.Restart();
      lastStamp = windowStart = clock.ElapsedTicks;
      nextInfo = DateTime.Now.AddMilliseconds(500);
      Application.Idle += OnIdle;
    }

    private void StopMotion() {
      if (!motionRunning) return;
      motionRunning = false;
      Application.Idle -= OnIdle;
      clock.Stop();
      if (windowDC != IntPtr.Zero) { Win32.ReleaseDC(Handle, windowDC); windowDC = IntPtr.Zero; }
      // workTicks and flushTicks also include the 20 warmup frames, which is why the divisor is
      // statFrames + 20.
      if (autoDir != null && statFrames > 0)
        autoLog.AppendLine("motion timing: work "
                           + (workTicks * 1000.0 / Stopwatch.Frequency / (statFrames + 20)).ToString("0.00", CultureInfo.InvariantCulture)
                           + " ms/frame, flush wait "
                           + (flushTicks * 1000.0 / Stopwatch.Frequency / (statFrames + 20)).ToString("0.00", CultureInfo.InvariantCulture)
                           + " ms/frame");
      // A run too short to be measured should not overwrite an earlier one.
      if (statSeconds >= 1.5 && statFrames > 0)
        result.Motion = new MotionStats {
          ExpectedHz = hz, Frames = statFrames, Seconds = statSeconds,
          Skipped = statSkipped, MeasuredFps = statFrames / statSeconds
        };
    }

    // Frames are on demand between input events rather than on a fixed timer:
    // a busy old machine simply shows fewer of them, and the reported frame
    // rate is the one actually achieved.
    private void OnIdle(object sender, EventArgs e) {
      // Draws frames only while no messages are waiting, so input still gets handled. Once one
      // arrives the loop returns, and the next Idle event starts it again. If Flush returns false,
      // the loop sleeps one period instead, for example 16 ms at 60 Hz, and never less than 1 ms.
      while (motionRunning && !IsDisposed && Win32.AppIdle()) {
        long t0 = clock.ElapsedTicks;
        MotionFrame();
        long t1 = clock.ElapsedTicks;
        if (!Win32.Flush()) System.Threading.Thread.Sleep(Math.Max(1, (int)(1000 / hz)));
        long t2 = clock.ElapsedTicks;
        workTicks += t1 - t0;
        flushTicks += t2 - t1;
        // dt runs from the end of one flush to the end of the next, so it covers drawing and
        // waiting together.
        double dt = (double)(t2 - lastStamp) / Stopwatch.Frequency;
        lastStamp = t2;
        // During warmup the info window keeps restarting, and nothing is added to the statistics.
        if (warmup > 0) { warmup--; windowStart = t2; windowFrames = 0; continue; }
        double period = 1.0 / hz;
        statFrames++; statSeconds += dt;
        // At 60 Hz the period is 16.67 ms and the threshold is 25 ms. A dt of 35 ms rounds to 2
        // periods and counts 1 skipped frame; a dt of 50 ms rounds to 3 and counts 2.
        if (dt > period * 1.5) statSkipped += Math.Max(1, (int)Math.Round(dt / period) - 1);
        windowFrames++;
        // Every 500 ms the frame rate over the window is shown, for example 30 frames in 0.5 s
        // gives 60.0 fps. Only InfoRect is copied to the window.
        if (DateTime.Now >= nextInfo) {
          double win = (double)(t2 - windowStart) / Stopwatch.Frequency;
          double fps = win > 0 ? windowFrames / win : 0;
          windowStart = t2;
          windowFrames = 0;
          nextInfo = DateTime.Now.AddMilliseconds(500);
          scene.DrawInfo(canvasGraphics,
            "Measured " + fps.ToString("0.0", CultureInfo.InvariantCulture)
            + " fps   ·   Display " + hz.ToString("0.##", CultureInfo.InvariantCulture)
            + " Hz   ·   Skipped frames " + statSkipped);
          canvasGraphics.Flush(FlushIntention.Sync);
          dib.BlitTo(windowDC, scene.InfoRect);
        }
      }
    }

    private void MotionFrame() {
      frame++;
      // The scene returns the rectangles it changed, and only these are copied to the window DC.
      List<Rectangle> dirty = scene.DrawFrame(canvasGraphics, frame);
      canvasGraphics.Flush(FlushIntention.Sync);
      foreach (Rectangle r in dirty) dib.BlitTo(windowDC, r);
    }

    private void AutoStep() {
      Step s = Current;
      if (s == null) return;
      // Motion is held for 3 s, so the run passes the 1.5 s threshold after warmup. Static
      // patterns are held for 0.5 s and cards for 0.3 s.
      double hold = s.Kind == StepKind.Pattern ? (s.Pattern.Kind == PatternKind.Motion ? 3 : 0.5) : 0.3;
      if ((DateTime.Now - shownAt).TotalSeconds < hold) return;
      // Motion is stopped before the capture, so the window stays unchanged while it is read.
      StopMotion();
      CheckCapture(s);
      if (s.Kind == StepKind.Question) AnswerCurrent(Answer.NotSure);
      else GoTo(index + 1);
    }

    // Compares what the window shows against the back buffer, leaving out the
    // overlay band while the hints are visible, and saves the capture.
    private void CheckCapture(Step s) {
      string tag = s.Kind == StepKind.Pattern ? s.Pattern.Id
                 : (s.Kind == StepKind.Intro ? "intro" : "question-" + s.Group.Id);
      Size size = ClientSize;
      using (Bitmap live = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb)) {
        // PrintWindow pulls the window's own pixels rather than what the GPU
        // scans out.
        using (Graphics g = Graphics.FromImage(live)) {
          IntPtr hdc = g.GetHdc();
          try { Win32.PrintWindow(Handle, hdc, 2); }
          finally { g.ReleaseHdc(hdc); }
        }
        // While the hints show, the overlay band is skipped, because the overlay exists only on
        // screen. Rectangle.Empty contains no points, so otherwise every pixel is compared.
        bool hintsVisible = overlay != null && !hintsHidden && overlayAlpha > 0;
        Rectangle band = hintsVisible ? Inflate(overlayRect) : Rectangle.Empty;
        // canvasGraphics is released before canvas is locked, then recreated right after the copy.
        canvasGraphics.Dispose();
        int differ = 0, compared = 0;
        int[] liveP = Pixels(live), canvP = Pixels(canvas);
        canvasGraphics = Graphics.FromImage(canvas);
        for (int y = 0; y < size.Height; y++)
          for (int x = 0; x < size.Width; x++) {
            if (band.Contains(x, y)) continue;
            int i = y * size.Width + x; compared++;
            // Only the low 24 bits (RGB) are compared; the top byte is ignored.
            if ((liveP[i] & 0xFFFFFF) != (canvP[i] & 0xFFFFFF)) differ++;
          }
        autoLog.AppendLine("step " + tag + ": compared " + compared + " px, differ " + differ);
        // Downscaled for a glance, and a native crop for judging fine detail.
        using (Bitmap small = new Bitmap(size.Width / 3, size.Height / 3)) {
          using (Graphics g = Graphics.FromImage(small)) {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(live, new Rectangle(0, 0, small.Width, small.Height));
          }
          small.Save(Path.Combine(autoDir, "live-" + tag + ".png"), ImageFormat.Png);
        }
        using (Bitmap crop = live.Clone(new Rectangle(0, 0, Math.Min(480, size.Width), Math.Min(320, size.Height)),
                                        PixelFormat.Format32bppRgb))
          crop.Save(Path.Combine(autoDir, "live-" + tag + "-crop.png"), ImageFormat.Png);
      }
    }

    /// <summary>
    /// Copies row by row using Stride, so any row padding does not shift pixels; pixel (x, y) ends
    /// up at y * Width + x.
    /// </summary>
    private static int[] Pixels(Bitmap bmp) {
      BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                  ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
      try {
        int[] a = new int[bmp.Width * bmp.Height];
        for (int y = 0; y < bmp.Height; y++) Marshal.Copy((IntPtr)(d.Scan0.ToInt64() + (long)y * d.Stride), a, y * bmp.Width, bmp.Width);
        return a;
      } finally { bmp.UnlockBits(d); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      // StopMotion runs first, so a motion step still showing at close records its statistics
      // before the log and Finished read them.
      StopMotion();
      ui.Stop();
      ShowCursor();
      if (autoDir != null) {
        if (result.Motion != null)
          autoLog.AppendLine("motion: " + result.Motion.FpsText + " over "
                             + result.Motion.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, frames "
                             + result.Motion.Frames + ", skipped " + result.Motion.Skipped + ", px/frame "
                             + (scene != null ? scene.PxPerFrame : 0));
        // A failed write is ignored, and closing carries on.
        try { File.WriteAllText(Path.Combine(autoDir, "player-test.txt"), autoLog.ToString()); }
        catch (IOException) { }
      }
      base.OnFormClosed(e);
      // Finished is cleared before it is invoked, so it runs at most once.
      Action<PlayerResult> done = Finished;
      Finished = null;
      if (done != null) done(result);
    }

    /// <summary>
    /// Releases the timer, the GDI+ surface, the DIB and the theme that this form created.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        ui.Dispose();
        if (canvasGraphics != null) canvasGraphics.Dispose();
        if (dib != null) dib.Dispose();
        if (theme != null) theme.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
