using System;
using System.Drawing;
using System.Drawing.Imaging;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
  // Entry point: opens the main window with the demo and test options taken
  // from the command line.
  internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
      AppInfo.Init("LanmeLio Display Tester", "display", "1.0");
      // The exit code is whatever KitProgram.Run returns. The window is built from the parsed
      // options.
      return KitProgram.Run(args,
        a => new MainWindow(KitProgram.HasFlag(a, "--demo"),
                            KitProgram.Option(a, "--test-player"),
                            KitProgram.Option(a, "--render-patterns")));
    }
  }

  // A Graphics surface that can be handed straight to the display through
  // BitBlt: copying the finished region out of the DIB section leaves no
  // extra copy in the path being timed.
  internal sealed class DibCanvas : IDisposable {
    private readonly IntPtr hbmp, memDC, old;
    public Bitmap Bitmap { get; private set; }
    public Size Size { get { return Bitmap.Size; } }

    public DibCanvas(Size size) {
      // A zero-sized client still gets a 1×1 DIB.
      int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
      Win32.BITMAPINFOHEADER hdr = new Win32.BITMAPINFOHEADER();
      hdr.biSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32.BITMAPINFOHEADER));
      // Negative height makes the DIB top-down, so row 0 is the top row, as in the Bitmap wrapping
      // it. At 32 bpp rows need no padding, so the stride is w × 4.
      hdr.biWidth = w; hdr.biHeight = -h; hdr.biPlanes = 1; hdr.biBitCount = 32;
      IntPtr bits;
      hbmp = Win32.CreateDIBSection(IntPtr.Zero, ref hdr, 0, out bits, IntPtr.Zero, 0);
      if (hbmp == IntPtr.Zero || bits == IntPtr.Zero)
        throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
      memDC = Win32.CreateCompatibleDC(IntPtr.Zero);
      // The previous object is kept so it can be selected back before the DC is deleted.
      old = Win32.SelectObject(memDC, hbmp);
      // The Bitmap shares the DIB section's pixels, so GDI+ drawing lands
      // where BitBlt reads from.
      Bitmap = new Bitmap(w, h, w * 4, PixelFormat.Format32bppRgb, bits);
    }

    public void BlitTo(IntPtr hdc, Rectangle r) {
      // Rectangles are clipped to the bitmap. An empty result copies nothing.
      r.Intersect(new Rectangle(Point.Empty, Bitmap.Size));
      if (r.Width <= 0 || r.Height <= 0) return;
      // Batched GDI work on the DIB is completed before the copy.
      Win32.GdiFlush();
      Win32.BitBlt(hdc, r.X, r.Y, r.Width, r.Height, memDC, r.X, r.Y, Win32.SRCCOPY);
    }

    public void Dispose() {
      // The Bitmap points into the DIB section's memory, so it is disposed before DeleteObject
      // frees that memory.
      Bitmap.Dispose();
      Win32.SelectObject(memDC, old);
      Win32.DeleteDC(memDC);
      Win32.DeleteObject(hbmp);
    }
  }
}
