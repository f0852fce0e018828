/*
 * Holds what Windows reports about one display and derives everything shown about the panel from
 * those raw numbers. The physical size in centimetres drives DiagonalInches. NominalInches snaps
 * that diagonal to a common retail size, which then feeds InchesText, Ppi and SpecLine. The
 * resolution-based properties (Ppi, ResClass, AspectText) use the native resolution when it is
 * known and otherwise the current mode. PnpNames turns the maker code into a brand name for Maker
 * and Title. Every derived value is recomputed on each read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    /// <summary>One display as Windows reports it, plus what is knowable about the panel without asking the
    /// user anything: diagonal size from the physical dimensions, pixel density, HDR support and the
    /// highest refresh rate it reaches.</summary>
    internal sealed class DisplayInfo
    {
        public DisplayInfo()
        {
            // Connection is the only property given a default here. The others start at their type
            // defaults.
            Connection = "Unknown";
        }

        public int Number { get; set; }
        public string DeviceName { get; set; }
        public Rectangle Bounds { get; set; }
        public bool Primary { get; set; }
        public bool Internal { get; set; }
        public string Connection { get; set; }
        public string FriendlyName { get; set; }
        public string MakerCode { get; set; }
        public string ProductCode { get; set; }
        public int Year { get; set; }
        public int WidthCm { get; set; }
        public int HeightCm { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double RefreshHz { get; set; }
        public int MaxRefreshHz { get; set; }
        public int NativeWidth { get; set; }
        public int NativeHeight { get; set; }
        public int Dpi { get; set; }
        /// <summary>
        /// OrientationText reads this as 1 portrait, 2 flipped landscape and 3 flipped portrait.
        /// Zero and any other value show as landscape.
        /// </summary>
        public int Orientation { get; set; }
        public int BitsPerColor { get; set; }
        /// <summary>Null when HDR support is unknown.</summary>
        public bool? HdrSupported { get; set; }
        public bool HdrEnabled { get; set; }
        public bool Mirrored { get; set; }
        /// <summary>Id used to key results.</summary>
        public string Key { get; set; }

        public string Maker
        {
            // Null when MakerCode is null or empty. A code not in the table comes back as itself,
            // trimmed and upper-cased.
            get { return PnpNames.Name(MakerCode); }
        }

        public string Title
        {
            // The first matching rule wins. A built-in panel is always titled "Built-in display",
            // even when it has a friendly name. With neither a friendly name nor a maker code, the
            // title falls back to "Display " plus Number.
            get
            {
                if (Internal) return "Built-in display";
                if (!string.IsNullOrEmpty(FriendlyName)) return FriendlyName;
                if (!string.IsNullOrEmpty(Maker)) return Maker + " monitor";
                return "Display " + Number;
            }
        }

        public int ScalePercent
        {
            // A DPI of 96 is 100%, 120 gives 125, and 144 gives 150. A DPI of zero or below is
            // treated as 96.
            get { return (int)Math.Round((Dpi <= 0 ? 96 : Dpi) * 100.0 / 96.0); }
        }

        public int RefreshRounded
        {
            // Math.Round rounds halves to even by default, so 59.5 becomes 60 and 60.5 also
            // becomes 60.
            get { return (int)Math.Round(RefreshHz); }
        }

        public double? DiagonalInches
        {
            get
            {
                // Sides of zero or below, or beyond 400 × 300 cm, give null instead of a size.
                if (WidthCm <= 0 || HeightCm <= 0 || WidthCm > 400 || HeightCm > 300) return null;
                // Each whole-centimetre side is raised by a quarter centimetre before Pythagoras.
                // For 34 × 19 cm this gives √(34.25² + 19.25²) ≈ 39.29 cm, which is about 15.47
                // inches.
                double w = WidthCm + 0.25, h = HeightCm + 0.25;
                return Math.Sqrt(w * w + h * h) / 2.54;
            }
        }

        /// <summary>The rounded size the panel is sold by (13.3, 15.6, 27, 32…), found from the
        /// physical size. Null when the size looks implausible.</summary>
        public double? NominalInches
        {
            get
            {
                double? d = DiagonalInches;
                if (d == null) return null;
                double best = 0, bestGap = double.MaxValue;
                foreach (double s in CommonSizes)
                {
                    double gap = Math.Abs(s - d.Value);
                    // Because the comparison is strictly less-than, an exact tie keeps the
                    // earlier, smaller size.
                    if (gap < bestGap) { bestGap = gap; best = s; }
                }
                // Example: 15.47 inches is 0.13 from 15.6, so it reports 15.6. A diagonal more
                // than 0.45 from every listed size is shown rounded to one decimal instead.
                return bestGap <= 0.45 ? best : Math.Round(d.Value, 1);
            }
        }

        public string InchesText
        {
            get
            {
                double? inches = NominalInches;
                // Null when no plausible size is known. Otherwise the number is formatted by
                // SiteLinks.Num and followed by the inch sign.
                return inches == null ? null : SiteLinks.Num(inches.Value) + "″";
            }
        }

        public bool KnowsNative
        {
            // Both native sides must be positive. A zero in either means the native mode is
            // unknown.
            get { return NativeWidth > 0 && NativeHeight > 0; }
        }

        /// <summary>True when the current mode is the panel's own resolution, and also when the native
        /// resolution is unknown.</summary>
        public bool IsNative
        {
            get
            {
                if (!KnowsNative) return true;
                // A rotated mode also counts as native: 1080 × 1920 matches a native 1920 × 1080.
                return (Width == NativeWidth && Height == NativeHeight) || (Width == NativeHeight && Height == NativeWidth);
            }
        }

        public double? Ppi
        {
            get
            {
                double? diag = DiagonalInches;
                double? nominal = NominalInches;
                // Native pixels are used when known, so a panel running below its native mode
                // still reports the panel's own density.
                int w = KnowsNative ? NativeWidth : Width;
                int h = KnowsNative ? NativeHeight : Height;
                if (diag == null || w <= 0 || h <= 0) return null;
                double pixels = Math.Sqrt((double)w * w + (double)h * h);
                // Diagonal pixel count divided by the nominal size. For 1920 × 1080, √(1920² +
                // 1080²) ≈ 2202.9 pixels, and over 15.6 inches that is about 141 PPI.
                return pixels / (nominal ?? diag.Value);
            }
        }

        // Sizes panels are sold by, in inches; the physical size is given in whole centimetres,
        // so the size has to be chosen rather than measured.
        static readonly double[] CommonSizes = { 10.1, 11.6, 12.5, 13.3, 13.5, 14, 15, 15.6, 16, 17.3, 18.5, 19, 19.5, 20, 21.5, 22, 23, 23.8, 24, 24.5, 25, 27, 28, 29, 31.5, 32, 34, 35, 37.5, 38, 40, 42, 43, 45, 48, 49, 50, 55, 65 };

        public string ResolutionText
        {
            get { return Width + " × " + Height; }
        }

        public string NativeText
        {
            get { return KnowsNative ? NativeWidth + " × " + NativeHeight : null; }
        }

        public string ResClass
        {
            get
            {
                // Taking the long and short sides classes a portrait mode the same as its
                // landscape form.
                int longSide = Math.Max(KnowsNative ? NativeWidth : Width, KnowsNative ? NativeHeight : Height);
                int shortSide = Math.Min(KnowsNative ? NativeWidth : Width, KnowsNative ? NativeHeight : Height);
                // Either side can qualify: 3840 × 2160 passes on both, and 3840 × 1600 passes on
                // the long side alone. Anything with a short side below 1400 falls to "1080p",
                // including smaller modes.
                if (shortSide >= 2000 || longSide >= 3800) return "4k";
                if (shortSide >= 1400) return "1440p";
                return "1080p";
            }
        }

        public string AspectText
        {
            get
            {
                int w = KnowsNative ? NativeWidth : Width, h = KnowsNative ? NativeHeight : Height;
                if (w <= 0 || h <= 0) return null;
                // Sides are swapped for portrait so the ratio is always at least 1.
                if (h > w) { int tmp = w; w = h; h = tmp; }
                double ratio = (double)w / h;
                // The standard ratios are tried in order with a 0.02 tolerance. The two ultrawide
                // ratios get wider tolerances: 3440 × 1440 is 2.39, which is within 0.08 of 21:9's
                // 2.33.
                if (Math.Abs(ratio - 16.0 / 9.0) < 0.02) return "16:9";
                if (Math.Abs(ratio - 16.0 / 10.0) < 0.02) return "16:10";
                if (Math.Abs(ratio - 3.0 / 2.0) < 0.02) return "3:2";
                if (Math.Abs(ratio - 4.0 / 3.0) < 0.02) return "4:3";
                if (Math.Abs(ratio - 5.0 / 4.0) < 0.02) return "5:4";
                if (Math.Abs(ratio - 21.0 / 9.0) < 0.08) return "21:9";
                if (Math.Abs(ratio - 32.0 / 9.0) < 0.05) return "32:9";
                // Any other ratio is printed with invariant culture as a two-decimal value, for
                // example "1.85:1".
                return ratio.ToString("0.00", CultureInfo.InvariantCulture) + ":1";
            }
        }

        public string RefreshText
        {
            get
            {
                if (RefreshHz <= 0) return "—";
                // Rates within 0.05 Hz of a whole number show as that number (143.97 gives "144
                // Hz"). Other rates keep up to two decimals (59.94 gives "59.94 Hz").
                double frac = Math.Abs(RefreshHz - Math.Round(RefreshHz));
                return frac < 0.05 ? RefreshRounded + " Hz" : RefreshHz.ToString("0.##", CultureInfo.InvariantCulture) + " Hz";
            }
        }

        public string OrientationText
        {
            get
            {
                switch (Orientation)
                {
                    case 1: return "Portrait";
                    case 2: return "Landscape (flipped)";
                    case 3: return "Portrait (flipped)";
                    default: return "Landscape";
                }
            }
        }

        /// <summary>Inches · resolution · refresh · scale.</summary>
        public string SpecLine
        {
            get
            {
                List<string> parts = new List<string>();
                if (InchesText != null) parts.Add(InchesText);
                parts.Add(ResolutionText);
                // The refresh part always uses the rounded rate and is left out when RefreshHz is
                // not positive. The inches part is left out when no size is known.
                if (RefreshHz > 0) parts.Add(RefreshRounded + " Hz");
                parts.Add(ScalePercent + "%");
                return string.Join(" · ", parts.ToArray());
            }
        }
    }

    /// <summary>Manufacturer three-letter PNP IDs, reduced to the brand that sells the panel.
    /// Unknown codes fall back to the code itself, upper-cased.</summary>
    internal static class PnpNames
    {
        /// <summary>
        /// Lookup ignores case, so "gsm" and "GSM" both give "LG". Several codes map to one brand,
        /// such as CMN and INL for Innolux.
        /// </summary>
        static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AUO", "AU Optronics" }, { "BOE", "BOE" }, { "LGD", "LG Display" }, { "SHP", "Sharp" },
            { "SDC", "Samsung Display" }, { "CMN", "Innolux" }, { "INL", "Innolux" }, { "CMO", "Chi Mei" },
            { "IVO", "InfoVision" }, { "CSO", "CSOT" }, { "HSD", "HannStar" }, { "NCP", "Panda" },
            { "GSM", "LG" }, { "SAM", "Samsung" }, { "DEL", "Dell" }, { "ACI", "ASUS" }, { "AUS", "ASUS" },
            { "ACR", "Acer" }, { "AOC", "AOC" }, { "PHL", "Philips" }, { "HWP", "HP" }, { "HPN", "HP" },
            { "LEN", "Lenovo" }, { "VSC", "ViewSonic" }, { "MSI", "MSI" }, { "GBT", "Gigabyte" },
            { "BNQ", "BenQ" }, { "NEC", "NEC" }, { "EIZ", "EIZO" }, { "ENC", "EIZO" }, { "IVM", "iiyama" },
            { "APP", "Apple" }, { "SNY", "Sony" }, { "HKC", "HKC" }, { "KTC", "KTC" }, { "TCL", "TCL" },
            { "MEI", "Panasonic" }, { "XMI", "Xiaomi" }, { "VIZ", "Vizio" }, { "TOS", "Toshiba" },
            { "FUS", "Fujitsu" }, { "HRE", "Haier" }, { "SKG", "Skyworth" }, { "MZI", "Digital Media" },
            { "PNR", "Planar" }, { "HSP", "HannStar" }, { "CHD", "ChangHong" }, { "RTK", "Realtek" },
            { "MSH", "Microsoft" }, { "MSF", "Microsoft" }, { "VMW", "VMware" }, { "RHT", "Red Hat (virtual)" }
        };

        public static string Name(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string value;
            // The code is trimmed for both the lookup and the fallback, so " xyz " comes back as
            // "XYZ".
            return names.TryGetValue(code.Trim(), out value) ? value : code.Trim().ToUpperInvariant();
        }
    }
}
