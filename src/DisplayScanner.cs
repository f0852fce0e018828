/*
 * Builds one DisplayInfo per active display from two Windows sources. The GDI device enumeration
 * supplies the name, position, size, orientation and integer refresh rates. The display
 * configuration paths, matched to a GDI device through their source name, add the exact refresh
 * rate, connection, monitor name, maker and product codes, native resolution and HDR state. Scan
 * reads the active paths once and walks the GDI devices, calling FromDevice for each device and
 * then FromPath for each matching path; FromPath in turn reads the EDID from the registry.
 * CurrentRefresh repeats the path lookup for a single device, and fields that nothing fills keep
 * their defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.DisplayTester
{
    /// <summary>Reads the active displays from Windows: the GDI display devices and their modes,
    /// the display configuration (connection, names, exact refresh rate, colour) and the monitors'
    /// EDID in the registry. What Windows does not report stays empty.</summary>
    internal static class DisplayScanner
    {
        /// <summary>
        /// Passed as the mode number, this asks EnumDisplaySettingsEx for the mode in use rather
        /// than an entry from the list of supported modes.
        /// </summary>
        const int ENUM_CURRENT_SETTINGS = -1;
        const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
        const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
        const int DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8;
        const uint QDC_ONLY_ACTIVE_PATHS = 2;
        /// <summary>
        /// Request types written into a DISPLAYCONFIG_DEVICE_INFO_HEADER; each one selects which
        /// structure DisplayConfigGetDeviceInfo fills, and the header's size is that of the
        /// structure passed.
        /// </summary>
        const uint GET_SOURCE_NAME = 1, GET_TARGET_NAME = 2, GET_TARGET_PREFERRED_MODE = 3, GET_ADVANCED_COLOR_INFO = 9;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Must hold the structure's size before each EnumDisplayDevices call; NewDevice sets
            /// it.
            /// </summary>
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        /// <summary>DEVMODEW with the display half of its unions.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            /// <summary>
            /// NewMode sets dmSize and leaves dmDriverExtra at 0, so no driver data follows the
            /// structure.
            /// </summary>
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct LUID { public uint LowPart; public int HighPart; }

        [StructLayout(LayoutKind.Sequential)]
        struct DISPLAYCONFIG_PATH_INFO
        {
            public LUID sourceAdapterId;
            public uint sourceId, sourceModeInfoIdx, sourceStatusFlags;
            public LUID targetAdapterId;
            public uint targetId, targetModeInfoIdx, outputTechnology, rotation, scaling;
            /// <summary>
            /// The exact vertical refresh as a fraction, for example 60000/1001 ≈ 59.94 Hz; callers
            /// skip a path whose denominator is 0.
            /// </summary>
            public uint refreshNumerator, refreshDenominator;
            public uint scanLineOrdering;
            public int targetAvailable;
            public uint targetStatusFlags;
            public uint flags;
        }

        /// <summary>Only passed through; its 64 bytes are not read here.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        struct DISPLAYCONFIG_MODE_INFO { public uint infoType; }

        [StructLayout(LayoutKind.Sequential)]
        struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public uint type, size;
            public LUID adapterId;
            public uint id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint flags, outputTechnology;
            public ushort edidManufactureId, edidProductCodeId;
            public uint connectorInstance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
        }

        /// <summary>The target mode that follows width and height (it starts 8-aligned, at 32) is
        /// not read.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 80)]
        struct DISPLAYCONFIG_TARGET_PREFERRED_MODE
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint width, height;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public uint value, colorEncoding, bitsPerColorChannel;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplayDevices(string device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettingsEx(string deviceName, int modeNum, ref DEVMODE dm, uint flags);

        [DllImport("user32.dll")]
        static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

        /// <summary>
        /// numPaths and numModes go in as the array lengths and come back as the counts actually
        /// filled.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] DISPLAYCONFIG_PATH_INFO[] paths, ref uint numModes, [Out] DISPLAYCONFIG_MODE_INFO[] modes, IntPtr topologyId);

        /// <summary>
        /// One overload per request structure; each structure begins with the header, from which
        /// the type and size are read.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME info);

        [DllImport("user32.dll")]
        static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME info);

        [DllImport("user32.dll")]
        static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_PREFERRED_MODE info);

        [DllImport("user32.dll")]
        static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO info);

        /// <summary>One entry per active display, in Windows' order.</summary>
        public static List<DisplayInfo> Scan()
        {
            List<DisplayInfo> list = new List<DisplayInfo>();
            // The paths are read once for the whole scan, and every GDI device is matched against
            // this snapshot.
            List<DISPLAYCONFIG_PATH_INFO> paths = ActivePaths();
            DISPLAY_DEVICE dd = NewDevice();
            // Each call overwrites dd, so a fresh one with cb set is made for every index; the
            // loop ends at the first index that Windows rejects.
            for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd = NewDevice())
            {
                // Only devices attached to the desktop that are not mirroring drivers become
                // displays.
                if ((dd.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0 || (dd.StateFlags & DISPLAY_DEVICE_MIRRORING_DRIVER) != 0) continue;
                DEVMODE dm = NewMode();
                // A device whose current mode cannot be read is left out entirely.
                if (!EnumDisplaySettingsEx(dd.DeviceName, ENUM_CURRENT_SETTINGS, ref dm, 0)) continue;

                // Duplicated displays share one GDI device: each of its paths is a display.
                List<DISPLAYCONFIG_PATH_INFO> own = paths.FindAll(delegate(DISPLAYCONFIG_PATH_INFO p) { return string.Equals(SourceName(p), dd.DeviceName, StringComparison.OrdinalIgnoreCase); });
                // With no matching path, for example when ActivePaths came back empty, the device
                // gets a single entry from GDI data alone, without connection, monitor name or
                // HDR.
                if (own.Count == 0)
                {
                    list.Add(FromDevice(dd, dm));
                    continue;
                }
                foreach (DISPLAYCONFIG_PATH_INFO p in own)
                {
                    // Each path gets its own DisplayInfo built from the shared device and mode, so
                    // duplicated displays share their bounds and number but differ in the path
                    // data that FromPath adds.
                    DisplayInfo d = FromDevice(dd, dm);
                    // Set only when two or more paths lead to this device.
                    d.Mirrored = own.Count > 1;
                    FromPath(d, p);
                    list.Add(d);
                }
            }
            return list;
        }

        /// <summary>The display's exact current refresh rate in Hz; 0 when unknown.</summary>
        public static double CurrentRefresh(string deviceName)
        {
            // The first active path whose source is this device and whose denominator is non-zero
            // decides; for example, 144000/1000 gives 144.0.
            foreach (DISPLAYCONFIG_PATH_INFO p in ActivePaths())
                if (string.Equals(SourceName(p), deviceName, StringComparison.OrdinalIgnoreCase) && p.refreshDenominator > 0)
                    return (double)p.refreshNumerator / p.refreshDenominator;
            DEVMODE dm = NewMode();
            // 0 and 1 stand for the hardware's default rate, which is not a number.
            if (EnumDisplaySettingsEx(deviceName, ENUM_CURRENT_SETTINGS, ref dm, 0) && dm.dmDisplayFrequency > 1) return dm.dmDisplayFrequency;
            // Also returned when the device name matches nothing.
            return 0;
        }

        static DISPLAY_DEVICE NewDevice()
        {
            DISPLAY_DEVICE dd = new DISPLAY_DEVICE();
            dd.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            return dd;
        }

        static DEVMODE NewMode()
        {
            DEVMODE dm = new DEVMODE();
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return dm;
        }

        static DisplayInfo FromDevice(DISPLAY_DEVICE dd, DEVMODE dm)
        {
            DisplayInfo d = new DisplayInfo();
            d.DeviceName = dd.DeviceName;
            // \\.\DISPLAY3 is display 3.
            int n;
            // TrimEnd strips the trailing digits and Substring keeps exactly what was stripped; a
            // name without trailing digits gives an empty string, TryParse fails and Number keeps
            // its default.
            string digits = dd.DeviceName.Substring(dd.DeviceName.TrimEnd("0123456789".ToCharArray()).Length);
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) d.Number = n;
            d.Primary = (dd.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0;
            d.Bounds = new Rectangle(dm.dmPositionX, dm.dmPositionY, dm.dmPelsWidth, dm.dmPelsHeight);
            d.Width = dm.dmPelsWidth;
            d.Height = dm.dmPelsHeight;
            d.Orientation = dm.dmDisplayOrientation;
            // Rates of 0 and 1 leave RefreshHz at its default.
            if (dm.dmDisplayFrequency > 1) d.RefreshHz = dm.dmDisplayFrequency;
            // The highest rate offered at the current resolution.
            DEVMODE mode = NewMode();
            // Walks every mode index until the call fails, with a fresh DEVMODE each time. Only
            // modes with the current width and height count, at any colour depth, and MaxRefreshHz
            // keeps the largest frequency seen.
            for (int i = 0; EnumDisplaySettingsEx(dd.DeviceName, i, ref mode, 0); i++, mode = NewMode())
                if (mode.dmPelsWidth == dm.dmPelsWidth && mode.dmPelsHeight == dm.dmPelsHeight && mode.dmDisplayFrequency > d.MaxRefreshHz)
                    d.MaxRefreshHz = mode.dmDisplayFrequency;
            // The DPI is taken at the centre of the bounds; for example, bounds at (1920, 0) sized
            // 2560×1440 give the point (3200, 720).
            d.Dpi = Win32.MonitorDpi(d.Bounds.X + d.Bounds.Width / 2, d.Bounds.Y + d.Bounds.Height / 2);
            // The GDI name is the fallback key; FromPath replaces it when the device has a path.
            d.Key = dd.DeviceName;
            return d;
        }

        static void FromPath(DisplayInfo d, DISPLAYCONFIG_PATH_INFO p)
        {
            // Replaces the integer rate that FromDevice set with the exact fraction.
            if (p.refreshDenominator > 0) d.RefreshHz = (double)p.refreshNumerator / p.refreshDenominator;
            // Adapter LUID in hex plus the target id; for example, HighPart 0, LowPart 0x1A2B and
            // target 4352 give "target 000001A2B:4352". It stays only when the name query fails or
            // returns no device path.
            d.Key = "target " + p.targetAdapterId.HighPart.ToString("X", CultureInfo.InvariantCulture) + p.targetAdapterId.LowPart.ToString("X8", CultureInfo.InvariantCulture) + ":" + p.targetId.ToString(CultureInfo.InvariantCulture);
            string connection = ConnectionName(p.outputTechnology);
            // An unlisted code leaves Connection as it was.
            if (connection != null) d.Connection = connection;
            // True for exactly the codes that ConnectionName labels as built-in.
            d.Internal = p.outputTechnology == 6 || p.outputTechnology == 11 || p.outputTechnology == 13 || p.outputTechnology == 0x80000000;

            DISPLAYCONFIG_TARGET_DEVICE_NAME target = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
            // Every request carries the target adapter and id from the path.
            target.header = Header(GET_TARGET_NAME, Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME)), p.targetAdapterId, p.targetId);
            // Any non-zero result is a failure, and then none of the name data is used.
            if (DisplayConfigGetDeviceInfo(ref target) == 0)
            {
                if (!string.IsNullOrEmpty(target.monitorFriendlyDeviceName)) d.FriendlyName = target.monitorFriendlyDeviceName;
                // 0x4 is edidIdsValid. The maker id arrives byte-swapped: three 5-bit letters, A = 1.
                if ((target.flags & 0x4) != 0)
                {
                    // Worked through: the raw value 0x2104 swaps to 0x0421, whose three 5-bit
                    // groups are 1, 1 and 1, giving "AAA".
                    int id = ((target.edidManufactureId & 0xFF) << 8) | (target.edidManufactureId >> 8);
                    d.MakerCode = new string(new[] { (char)('@' + ((id >> 10) & 31)), (char)('@' + ((id >> 5) & 31)), (char)('@' + (id & 31)) });
                    // Four uppercase hex digits; for example, 0x00A1 gives "00A1".
                    d.ProductCode = target.edidProductCodeId.ToString("X4", CultureInfo.InvariantCulture);
                }
                // The device path names this monitor on this port, so it survives renumbering.
                if (!string.IsNullOrEmpty(target.monitorDevicePath))
                {
                    d.Key = target.monitorDevicePath;
                    ReadEdid(d, target.monitorDevicePath);
                }
            }

            DISPLAYCONFIG_TARGET_PREFERRED_MODE preferred = new DISPLAYCONFIG_TARGET_PREFERRED_MODE();
            preferred.header = Header(GET_TARGET_PREFERRED_MODE, Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_PREFERRED_MODE)), p.targetAdapterId, p.targetId);
            // A failed call or a zero width or height leaves NativeWidth and NativeHeight unset.
            if (DisplayConfigGetDeviceInfo(ref preferred) == 0 && preferred.width > 0 && preferred.height > 0)
            {
                d.NativeWidth = (int)preferred.width;
                d.NativeHeight = (int)preferred.height;
            }

            // Advanced colour needs Windows 10 1709; before that HDR stays unknown.
            DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO color = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO();
            color.header = Header(GET_ADVANCED_COLOR_INFO, Marshal.SizeOf(typeof(DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO)), p.targetAdapterId, p.targetId);
            if (DisplayConfigGetDeviceInfo(ref color) == 0)
            {
                // Bit 0 of value reports support and bit 1 reports whether HDR is on; the bits per
                // channel are copied as Windows gives them.
                d.HdrSupported = (color.value & 0x1) != 0;
                d.HdrEnabled = (color.value & 0x2) != 0;
                d.BitsPerColor = (int)color.bitsPerColorChannel;
            }
        }

        /// <summary>
        /// Maps the path's output technology code to a label; unlisted codes return null so that
        /// the caller keeps any earlier Connection.
        /// </summary>
        static string ConnectionName(uint technology)
        {
            switch (technology)
            {
                case 0: return "VGA";
                case 1: return "S-Video";
                case 2: return "Composite";
                case 3: return "Component";
                case 4: return "DVI";
                case 5: return "HDMI";
                case 6: return "Built-in (LVDS)";
                case 9: return "SDI";
                case 10: return "DisplayPort";
                case 11: return "Built-in (eDP)";
                case 12: return "UDI";
                case 13: return "Built-in (UDI)";
                case 15: return "Wireless (Miracast)";
                case 16: return "USB or dock";
                case 17: return "Virtual";
                case 18: return "USB-C (DisplayPort)";
                case 0x80000000: return "Built-in";
                default: return null;
            }
        }

        /// <summary>Year of manufacture and the image size in cm, from the monitor's EDID that
        /// Windows keeps under Enum\DISPLAY\model\instance.</summary>
        static void ReadEdid(DisplayInfo d, string devicePath)
        {
            // \\?\DISPLAY#GSM5B7F#5&2ac3b3b&0&UID4353#{e6f07b5f-...}
            string[] parts = devicePath.Split('#');
            // A path with fewer than two '#' separators cannot name a registry key, so nothing is
            // read.
            if (parts.Length < 3) return;
            try
            {
                // parts[1] and parts[2] are the model and instance segments; a missing key gives k
                // as null.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + parts[1] + "\\" + parts[2] + @"\Device Parameters"))
                {
                    byte[] edid = k != null ? k.GetValue("EDID") as byte[] : null;
                    // Requires at least the 128-byte base block and checks bytes 0, 1 and 7 of its
                    // fixed header; anything else leaves the fields unset.
                    if (edid == null || edid.Length < 128 || edid[0] != 0 || edid[1] != 0xFF || edid[7] != 0) return;
                    // Byte 17 counts years from 1990, so 30 gives 2020; a 0 leaves Year unset.
                    if (edid[17] > 0) d.Year = 1990 + edid[17];
                    // Bytes 21 and 22 are the width and height in whole centimetres, and a 0 is
                    // copied as it is.
                    d.WidthCm = edid[21];
                    d.HeightCm = edid[22];
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The size is the marshalled size of the whole request structure that this header begins.
        /// </summary>
        static DISPLAYCONFIG_DEVICE_INFO_HEADER Header(uint type, int size, LUID adapter, uint id)
        {
            return new DISPLAYCONFIG_DEVICE_INFO_HEADER { type = type, size = (uint)size, adapterId = adapter, id = id };
        }

        /// <summary>
        /// Returns the GDI name of a path's source, such as \\.\DISPLAY1, or null when the query
        /// fails, so that such a path matches no device.
        /// </summary>
        static string SourceName(DISPLAYCONFIG_PATH_INFO p)
        {
            DISPLAYCONFIG_SOURCE_DEVICE_NAME source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            source.header = Header(GET_SOURCE_NAME, Marshal.SizeOf(typeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME)), p.sourceAdapterId, p.sourceId);
            return DisplayConfigGetDeviceInfo(ref source) == 0 ? source.viewGdiDeviceName : null;
        }

        /// <summary>The active paths of the display configuration; none before Windows 7.</summary>
        static List<DISPLAYCONFIG_PATH_INFO> ActivePaths()
        {
            List<DISPLAYCONFIG_PATH_INFO> list = new List<DISPLAYCONFIG_PATH_INFO>();
            try
            {
                uint numPaths, numModes;
                // A non-zero result is a Windows error code; the list comes back empty and callers
                // fall back to GDI data.
                if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out numPaths, out numModes) != 0) return list;
                DISPLAYCONFIG_PATH_INFO[] paths = new DISPLAYCONFIG_PATH_INFO[numPaths];
                DISPLAYCONFIG_MODE_INFO[] modes = new DISPLAYCONFIG_MODE_INFO[numModes];
                // If the configuration changes between the two calls, the buffers can be too small
                // and the query fails, which again gives an empty list.
                if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref numPaths, paths, ref numModes, modes, IntPtr.Zero) != 0) return list;
                // numPaths now holds how many entries Windows filled, which may be fewer than were
                // allocated.
                for (int i = 0; i < numPaths; i++) list.Add(paths[i]);
            }
            catch (EntryPointNotFoundException) { }
            return list;
        }
    }
}
