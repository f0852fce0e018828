using System;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit
{
    /// <summary>The Windows functions the kit and its programs call directly: GDI for pixel-exact
    /// drawing, DPI, the message queue and DWM.</summary>
    internal static class Win32
    {
        public const uint SRCCOPY = 0x00CC0020;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint PM_NOREMOVE = 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern bool GdiFlush();

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        /// <summary>Windows 10 1607 and later.</summary>
        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        /// <summary>Windows 8.1 and later.</summary>
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);

        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>The effective DPI of the monitor at this point of the desktop; 96 when Windows
        /// is too old to tell.</summary>
        public static int MonitorDpi(int x, int y)
        {
            try
            {
                IntPtr monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
                uint dx, dy;
                // 0 is MDT_EFFECTIVE_DPI, the DPI that scaling is based on.
                if (GetDpiForMonitor(monitor, 0, out dx, out dy) == 0 && dx > 0) return (int)dx;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return 96;
        }

        /// <summary>The window's DPI awareness as text, for logs.</summary>
        public static string Awareness(IntPtr hwnd)
        {
            try
            {
                switch (GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(hwnd)))
                {
                    case 0: return "unaware";
                    case 1: return "system";
                    case 2: return "per-monitor";
                    default: return "invalid";
                }
            }
            catch (EntryPointNotFoundException) { return "unknown (before Windows 10 1607)"; }
        }

        /// <summary>True while no message waits in this thread's queue; the message is left
        /// there.</summary>
        public static bool AppIdle()
        {
            MSG msg;
            return !PeekMessage(out msg, IntPtr.Zero, 0, 0, PM_NOREMOVE);
        }

        /// <summary>Waits for the next composition. False when DWM cannot (composition off, or no
        /// dwmapi), so the caller waits one refresh period itself.</summary>
        public static bool Flush()
        {
            try { return DwmFlush() == 0; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
