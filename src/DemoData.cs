/*
 * Builds a fixed set of sample data so the UI can be shown without real hardware: two displays,
 * one machine, and test answers for each display. Displays() and Results() are linked through the
 * Key values "DEMO-1" and "DEMO-2", which must equal the dictionary keys in Results(). Results()
 * loops over TestCatalog.Groups, so both displays get an answer for every group the catalog holds.
 */
using System.Collections.Generic;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    /// <summary>Sample numbers for taking screenshots of the UI without a real screen:
    /// roughly a 15.6" laptop panel plus an external panel.</summary>
    internal static class DemoData
    {
        public static List<DisplayInfo> Displays()
        {
            // At 34 × 19 cm, DisplayInfo computes a diagonal of about 15.47 inches, which snaps to
            // the 15.6 size. Dpi 120 gives a 125% scale.
            DisplayInfo internalPanel = new DisplayInfo();
            internalPanel.Number = 1;
            internalPanel.DeviceName = "\\\\.\\DISPLAY1";
            internalPanel.Bounds = new Rectangle(0, 0, 1920, 1080);
            internalPanel.Primary = true;
            internalPanel.Internal = true;
            internalPanel.Connection = "Built-in (eDP)";
            internalPanel.MakerCode = "AUO";
            internalPanel.ProductCode = "B68D";
            internalPanel.Year = 2021;
            internalPanel.WidthCm = 34;
            internalPanel.HeightCm = 19;
            internalPanel.Width = 1920;
            internalPanel.Height = 1080;
            internalPanel.RefreshHz = 60.02;
            internalPanel.MaxRefreshHz = 60;
            internalPanel.NativeWidth = 1920;
            internalPanel.NativeHeight = 1080;
            internalPanel.Dpi = 120;
            internalPanel.BitsPerColor = 8;
            internalPanel.HdrSupported = false;
            internalPanel.Key = "DEMO-1";

            DisplayInfo external = new DisplayInfo();
            external.Number = 2;
            external.DeviceName = "\\\\.\\DISPLAY2";
            // X 1920 places the external panel directly right of the 1920-wide internal one. Y
            // -180 with height 1440 spans -180 to 1260, so both screens share a vertical centre at
            // 540.
            external.Bounds = new Rectangle(1920, -180, 2560, 1440);
            external.Connection = "DisplayPort";
            external.FriendlyName = "LG ULTRAGEAR";
            external.MakerCode = "GSM";
            external.ProductCode = "5B7F";
            external.Year = 2022;
            // 60 × 34 cm works out to about 27.3 inches, which snaps to the 27 size.
            external.WidthCm = 60;
            external.HeightCm = 34;
            external.Width = 2560;
            external.Height = 1440;
            // 143.97 is within 0.05 of a whole number, so RefreshText shows it as 144 Hz.
            external.RefreshHz = 143.97;
            external.MaxRefreshHz = 144;
            external.NativeWidth = 2560;
            external.NativeHeight = 1440;
            external.Dpi = 96;
            external.BitsPerColor = 10;
            external.HdrSupported = true;
            external.HdrEnabled = false;
            external.Key = "DEMO-2";

            return new List<DisplayInfo> { internalPanel, external };
        }

        public static MachineInfo Machine()
        {
            // TotalRamBytes is 16 × 1024³, which is 16 GiB.
            return new MachineInfo
            {
                Manufacturer = "LENOVO", Model = "20TD00GSUS", Family = "ThinkPad E15 Gen 2",
                ProductCode = "20TD00GSUS", ProductVersion = "ThinkPad E15 Gen 2", IsLaptop = true,
                HasBattery = true, OsName = "Microsoft Windows 11 Pro", OsBuild = 22631,
                OsDisplayVersion = "23H2", CpuName = "Intel Core i5-1135G7 @ 2.40GHz",
                CpuCores = 4, CpuThreads = 8, TotalRamBytes = 17179869184L
            };
        }

        /// <summary>Passed results, except the dead-pixel question on the first display, which is
        /// answered as a problem.</summary>
        public static Dictionary<string, DisplayResults> Results()
        {
            Dictionary<string, DisplayResults> map = new Dictionary<string, DisplayResults>();

            DisplayResults first = new DisplayResults();
            foreach (TestGroup g in TestCatalog.Groups)
            {
                // Only the "pixels" group is answered Problem. Every other group in the catalog
                // gets Pass, whichever groups it holds.
                first.Answers[g.Id] = g.Id == "pixels" ? Answer.Problem : Answer.Pass;
            }
            // Frames over Seconds gives the measured rate: 719 / 11.99 ≈ 59.97 fps, just under the
            // expected 60.02 Hz, with no skipped frames.
            first.Motion = new MotionStats { MeasuredFps = 59.97, ExpectedHz = 60.02, Frames = 719, Seconds = 11.99, Skipped = 0 };
            // This key must equal internalPanel.Key for the results to belong to that display.
            map["DEMO-1"] = first;

            DisplayResults second = new DisplayResults();
            foreach (TestGroup g in TestCatalog.Groups)
            {
                second.Answers[g.Id] = Answer.Pass;
            }
            // 1727 / 12.0 ≈ 143.9 fps, measured against an expected 143.97 Hz.
            second.Motion = new MotionStats { MeasuredFps = 143.9, ExpectedHz = 143.97, Frames = 1727, Seconds = 12.0, Skipped = 0 };
            map["DEMO-2"] = second;

            return map;
        }
    }
}
