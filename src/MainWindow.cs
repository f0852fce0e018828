using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    internal sealed class MainWindow : AppWindow
    {
        const string SitePath = "/apps/display-tester";
        bool demo;
        readonly Dictionary<string, DisplayResults> realResults = new Dictionary<string, DisplayResults>();
        Dictionary<string, DisplayResults> demoResults = DemoData.Results();
        List<DisplayInfo> displays = new List<DisplayInfo>();
        bool firstRender = true;
        readonly string testPlayerDir, renderDir;

        readonly NoticeCard notice;
        readonly DisplaysCard displaysCard;
        readonly StatCard sizeStat, resStat, hzStat, scaleStat;
        readonly LauncherCard launcher;
        readonly ScoreCard verdict;
        readonly ItemsCard results, summary, recs;
        readonly KeyValueCard details;
        readonly ToolsCard tools;

        MachineInfo machine;
        int selected;
        string selectedKey;
        PlayerForm player;
        StuckPixelForm helper;
        string oneTimeNotice;

        public MainWindow(bool demo, string testPlayerDir, string renderDir) : base(MarkStyle.Display)
        {
            this.demo = demo;
            this.testPlayerDir = testPlayerDir;
            this.renderDir = renderDir;
            InitialSize = new Size(1180, 820);
            PrivacyText = "Display Tester reads display information from Windows on this PC: names, sizes, resolutions, refresh rates and scaling (no serial numbers). Your test answers stay in memory and are never saved or sent. The only network use is opening lanmelio.com pages in your browser when you click a link.";
            AddHeaderButton("Start test", "\uE768", ButtonKind.Primary, "Run all tests full screen on the selected display (Ctrl+T)", () => StartTest(TestCatalog.Groups));
            AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary, "Read the displays again (F5)", Start);
            AddStandardButtons(SitePath);

            notice = new NoticeCard(T);
            displaysCard = new DisplaysCard(T);
            displaysCard.SelectAction = Select;
            displaysCard.IdentifyAction = Identify;
            sizeStat = new StatCard(T, "Screen size");
            resStat = new StatCard(T, "Resolution");
            hzStat = new StatCard(T, "Refresh rate");
            scaleStat = new StatCard(T, "Windows scaling");
            launcher = new LauncherCard(T);
            launcher.StartAction = () => StartTest(TestCatalog.Groups);
            launcher.HelperAction = HelperWarning;
            verdict = new ScoreCard(T, "Verdict");
            verdict.Span = 4;
            results = new ItemsCard(T, "Test results");
            summary = new ItemsCard(T, "Summary");
            recs = new ItemsCard(T, "Recommendations");
            details = new KeyValueCard(T, "Display details");
            tools = new ToolsCard(T, this);
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); Start(); }

        void Start()
        {
            if (demo)
            {
                Render(new Snapshot { Displays = DemoData.Displays(), Machine = DemoData.Machine() });
                return;
            }
            SetSubtitle("Reading your displays…");
            ShowBusy("Reading your displays", "Names, sizes, resolutions and refresh rates from Windows.");
            // The scan runs off the UI thread. A failure shows a message with a retry action
            // instead of a page.
            RunAsync(delegate { return new Snapshot { Displays = DisplayScanner.Scan(), Machine = MachineInfo.Collect() }; },
                Render,
                delegate(Exception ex) { ShowMessage(Tone.Bad, "Could not read the displays", ex.Message).AddAction("Try again", ButtonKind.Primary, "\uE72C", Start); });
        }

        void Render(Snapshot s)
        {
            // A null display list is treated as empty.
            displays = s.Displays ?? new List<DisplayInfo>();
            machine = s.Machine;
            // Selection is restored by display key, so a refresh keeps the same display even if
            // Windows renumbers them. With no match, demo mode picks the built-in panel and real
            // mode picks the primary display; failing both, the first display is used.
            int wanted = selectedKey == null ? -1 : displays.FindIndex(delegate(DisplayInfo d) { return d.Key == selectedKey; });
            if (wanted < 0) wanted = demo ? displays.FindIndex(delegate(DisplayInfo d) { return d.Internal; }) : displays.FindIndex(delegate(DisplayInfo d) { return d.Primary; });
            if (wanted < 0) wanted = 0;
            // Clamping to Count - 1 leaves selected at 0 when the list is empty, so Selected
            // returns null and RenderPage shows the "No display found" message instead of indexing
            // into nothing.
            selected = Math.Max(0, Math.Min(wanted, displays.Count - 1));
            RenderPage(true);

            // The steps below run on the first render only; later refreshes just redraw the page.
            if (!firstRender) return;
            firstRender = false;
            // Render mode and the automated player test return before ContentReady.
            if (renderDir != null) { Defer(delegate { RenderAllPatterns(renderDir); Close(); }); return; }
            if (testPlayerDir != null) { Defer(AutoTest); return; }
            if (demo && KitProgram.CaptureDir != null) SavePlayerShots(KitProgram.CaptureDir, KitProgram.CaptureName ?? "shot");
            ContentReady();
        }

        /// <summary>
        /// Demo and real answers live in separate stores, so demo results never mix with the user's
        /// own.
        /// </summary>
        Dictionary<string, DisplayResults> Store { get { return demo ? demoResults : realResults; } }

        DisplayResults Results(DisplayInfo d)
        {
            if (d == null) return new DisplayResults();
            DisplayResults r;
            // A missing entry is created and stored, so later answers for this display land in the
            // same object.
            if (!Store.TryGetValue(d.Key, out r)) { r = new DisplayResults(); Store[d.Key] = r; }
            return r;
        }

        DisplayInfo Selected { get { return selected >= 0 && selected < displays.Count ? displays[selected] : null; } }

        void Select(int i)
        {
            // Out-of-range indexes, such as a digit key for a display that does not exist, are
            // ignored.
            if (i < 0 || i >= displays.Count) return;
            selected = i;
            selectedKey = displays[i].Key;
            RenderPage(false);
        }

        // --- page ----------------------------------------------------------

        bool DataMissing
        {
            get
            {
                // A virtual machine counts as missing data even when every field is filled.
                // Otherwise, any display without a width, or any external display with neither
                // name nor maker code, triggers the notice.
                if (machine != null && machine.IsVirtualMachine) return true;
                return displays.Any(delegate(DisplayInfo d) { return d.WidthCm <= 0 || (!d.Internal && d.FriendlyName == null && d.MakerCode == null); });
            }
        }

        void RenderPage(bool scrollTop)
        {
            DisplayInfo d = Selected;
            if (d == null) { ShowMessage(Tone.Warn, "No display found", "Windows did not report any active display.").AddAction("Show demo", ButtonKind.Secondary, "\uE768", delegate { SwitchDemo(true); }); return; }
            DisplayResults r = Results(d);

            // The machine name is left out when empty or when it is the generic "This PC".
            string host = machine != null && !string.IsNullOrEmpty(machine.DisplayName) && machine.DisplayName != "This PC" ? " · " + machine.DisplayName : "";
            SetSubtitle(Fmt.Plural(displays.Count, "display", "displays") + host + (demo ? " · demo" : ""));

            // Notice priority: demo banner, then the one-time notice, then the missing-data
            // warning, then the default preparation tips.
            if (demo)
                notice.Set(Tone.Info, "Demo data — two sample displays: a 15.6″ laptop panel with one stuck pixel and a 27″ 144 Hz monitor. Your own displays are not shown.", "Show my displays", delegate { SwitchDemo(false); });
            else if (oneTimeNotice != null)
            {
                // The field is cleared as it is read, so the notice appears on one render only.
                string text = oneTimeNotice; oneTimeNotice = null;
                notice.Set(Tone.Info, text, "Show example results", delegate { SwitchDemo(true); });
            }
            else if (DataMissing)
                notice.Set(Tone.Warn, "Windows did not report the name or size of " + (displays.Count > 1 ? "every display" : "this display") + " (common in virtual machines, with docks and some adapters). All tests still work. Want to see a complete result first?", "Show demo", delegate { SwitchDemo(true); });
            else
                notice.Set(Tone.Info, "Before you start: clean the screen, set brightness to maximum and sit straight in front of it. The full test takes about 3 minutes.", "Show example results", delegate { SwitchDemo(true); });

            // The last argument is true only for real data with more than one display.
            displaysCard.Set(displays, Results, selected, !demo && displays.Count > 1);
            FillStats(d);

            List<KeyValuePair<string, Tone>> steps = new List<KeyValuePair<string, Tone>>();
            foreach (TestGroup g in TestCatalog.Groups)
            {
                Answer a = r.Get(g.Id);
                // NotSure maps to Info, Problem to the group's own tone, Pass to Good, and
                // anything else to Neutral.
                steps.Add(new KeyValuePair<string, Tone>(g.Title,
                    a == Answer.NotSure ? Tone.Info : a == Answer.Problem ? g.ProblemTone : a == Answer.Pass ? Tone.Good : Tone.Neutral));
            }
            launcher.Set("Test " + (displays.Count > 1 ? "display " + d.Number + " — " : "the ") + d.Title,
                TestCatalog.PatternCount + " full-screen patterns and " + TestCatalog.Groups.Count + " quick questions, about 3 minutes. Patterns use every physical pixel at " + d.ResolutionText + ". The motion test shows moving objects (no flashing).",
                steps);

            FillVerdict(r);
            FillResults(d, r);
            FillSummary();
            FillRecommendations(d, r);
            FillDetails(d);
            ShowCards(scrollTop, notice, displaysCard, sizeStat, resStat, hzStat, scaleStat, launcher, verdict, results, summary, recs, details, tools);
        }

        void FillStats(DisplayInfo d)
        {
            double? ppi = d.Ppi;
            string sizeDetail = d.WidthCm > 0 ? d.WidthCm + " × " + d.HeightCm + " cm reported" : null;
            sizeStat.Set(d.InchesText ?? "—", null, d.InchesText == null ? "The display did not report its size." : sizeDetail + (ppi != null ? " · " + Math.Round(ppi.Value) + " PPI" : ""), Tone.Neutral);
            sizeStat.ChipText = d.Internal ? "Built-in" : null;

            if (!d.KnowsNative) { resStat.Set(d.ResolutionText, null, d.AspectText, Tone.Neutral); resStat.ChipText = null; }
            else if (d.IsNative) { resStat.Set(d.ResolutionText, null, "Native resolution · " + d.AspectText, Tone.Good); resStat.ChipText = "Native"; }
            else { resStat.Set(d.ResolutionText, null, "Native is " + d.NativeText + " — use it for sharp text", Tone.Warn); resStat.ChipText = "Not native"; }

            // The 1 Hz margin keeps fractional rates from warning. For example, 59.94 Hz rounds to
            // 60 against a maximum of 60, and a maximum of 61 at 60 Hz gives 61 > 61, which is
            // false. 144 available at 60 does warn.
            bool higherHz = d.MaxRefreshHz > d.RefreshRounded + 1;
            hzStat.Set(d.RefreshRounded > 0 ? d.RefreshRounded.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—", "Hz",
                higherHz ? "Up to " + d.MaxRefreshHz + " Hz is available but not in use" : "Highest rate available" + (d.RefreshText != d.RefreshRounded + " Hz" ? " (" + d.RefreshText + ")" : ""),
                higherHz ? Tone.Warn : Tone.Neutral);
            hzStat.ChipText = d.RefreshRounded >= 120 ? "High refresh" : null;

            scaleStat.Set(d.ScalePercent + "%", null, "Text and apps are scaled; the test patterns ignore it and use every physical pixel.", Tone.Neutral);
        }

        void FillVerdict(DisplayResults r)
        {
            int total = TestCatalog.Groups.Count;
            string detail;
            List<TestGroup> issues = r.Problems;
            // Order of precedence: untested, then found problems, then a partial run, then all
            // passed.
            if (r.Tested == 0) detail = "Run the full test to get a verdict for this display.";
            else if (issues.Count > 0) detail = "Found: " + string.Join(", ", issues.Select(delegate(TestGroup g) { return g.Short.ToLowerInvariant(); }).ToArray()) + ".";
            else if (r.Tested < total) detail = (total - r.Tested) + " of " + total + " tests not run yet.";
            else detail = "All " + total + " tests passed — no defects seen.";
            // The score divides by all groups, not by those tested, so untested groups count as
            // not passed: 7 passed of 9 gives 77.8. With nothing tested the score is 0.
            verdict.Set(r.Tested == 0 ? 0 : r.Passed * 100.0 / total, r.Passed + "/" + total, r.Tested == 0 ? "Not tested yet" : r.VerdictText, r.VerdictTone, detail);
        }

        void FillResults(DisplayInfo d, DisplayResults r)
        {
            results.TitleNote = d.Title + " · " + r.Tested + " of " + TestCatalog.Groups.Count + " done";
            List<Item> rows = new List<Item>();
            foreach (TestGroup g in TestCatalog.Groups)
            {
                Answer a = r.Get(g.Id);
                // Each row's action starts only its own group.
                TestGroup run = g;
                Item row;
                if (a == Answer.Pass) row = new Item(Tone.Good, g.Title, g.PassText) { Value = "Pass" };
                else if (a == Answer.Problem) { row = new Item(g.ProblemTone, g.Title, g.ProblemText) { Value = "Problem" }; row.Chip(g.Short, g.ProblemTone); }
                else if (a == Answer.NotSure) row = new Item(Tone.Info, g.Title, "You were not sure. Run it again closer to the screen, with the room a little darker.") { Value = "Not sure" };
                else row = new Item(Tone.Neutral, g.Title, g.What) { Value = "Not tested" };
                if (g.Id == "motion" && r.Motion != null)
                {
                    row.Chip(r.Motion.FpsText, r.Motion.RateOk ? Tone.Good : Tone.Warn);
                    row.Chip(Fmt.Plural(r.Motion.Skipped, "skipped frame", "skipped frames"), r.Motion.PacingOk ? Tone.Good : Tone.Warn);
                }
                row.WithAction(a == Answer.NotTested ? "Run" : "Run again", "\uE768", delegate { StartTest(new[] { run }); });
                rows.Add(row);
            }

            if (d.KnowsNative)
            {
                if (d.IsNative) rows.Add(new Item(Tone.Good, "Native resolution", "Runs at the native " + d.NativeText + ", so text is sharp and the test patterns are pixel-exact.") { Value = "OK" });
                else rows.Add(new Item(Tone.Warn, "Native resolution", "Runs at " + d.ResolutionText + ", but the native resolution is " + d.NativeText + ". Text and test patterns look softer — choose " + d.NativeText + " in Settings › System › Display.") { Value = "Check" });
            }
            // This uses the same threshold as FillStats so the stat card and the result row agree.
            if (d.MaxRefreshHz > d.RefreshRounded + 1)
                rows.Add(new Item(Tone.Warn, "Refresh rate setting", "Runs at " + d.RefreshRounded + " Hz although " + d.MaxRefreshHz + " Hz is available. Choose it in Settings › System › Display › Advanced display.") { Value = "Check" });
            else if (d.RefreshRounded > 0)
                rows.Add(new Item(Tone.Good, "Refresh rate setting", "Runs at " + d.RefreshText + ", the highest rate available at this resolution.") { Value = "OK" });
            if (d.HdrEnabled)
                rows.Add(new Item(Tone.Info, "HDR is on", "Windows maps these standard (SDR) test patterns into HDR, which changes levels and gradients. For the most accurate result, turn HDR off in Settings › System › Display while testing.") { Value = "Note" });
            if (r.Motion != null)
            {
                MotionStats m = r.Motion;
                // "0.##" drops trailing zeros: 143.97 stays "143.97" and 60 becomes "60".
                string hz = m.ExpectedHz.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Hz";
                if (m.RateOk && m.PacingOk)
                    rows.Add(new Item(Tone.Good, "Measured frame rate", "The motion test ran at " + m.FpsText + " on this " + hz + " display with " + Fmt.Plural(m.Skipped, "skipped frame", "skipped frames") + ".") { Value = "OK" });
                else
                {
                    // A wrong frame rate takes precedence over skipped frames when both fail.
                    string note = !m.RateOk
                        ? "The motion test ran at " + m.FpsText + " although the display is set to " + hz + ". With several monitors at different refresh rates Windows may pace everything to one of them; also check the cable and the graphics driver."
                        : Fmt.Plural(m.Skipped, "frame was", "frames were") + " skipped in " + m.Seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s, so motion can stutter. Close heavy apps and run the motion test again.";
                    rows.Add(new Item(Tone.Warn, "Measured frame rate", note) { Value = "Check" });
                }
            }
            results.SetItems(rows);
        }

        void FillSummary()
        {
            List<Item> rows = new List<Item>();
            int total = TestCatalog.Groups.Count;
            foreach (DisplayInfo d in displays)
            {
                DisplayResults r = Results(d);
                List<TestGroup> issues = r.Problems;
                string detail;
                if (r.Tested == 0) detail = "Not tested yet · " + d.SpecLine;
                else if (issues.Count > 0) detail = "Problem" + (issues.Count > 1 ? "s" : "") + ": " + string.Join(", ", issues.Select(delegate(TestGroup g) { return g.Title.ToLowerInvariant(); }).ToArray()) + ". " + r.Passed + " of " + total + " tests passed" + (r.Tested < total ? ", " + (total - r.Tested) + " not run yet." : ".");
                else if (r.Tested < total) detail = r.Passed + " passed, " + (total - r.Tested) + " not run yet.";
                else detail = "All " + total + " tests passed — no dead pixels, bleed, banding or motion problems seen.";

                Item row = new Item(r.VerdictTone, "Display " + d.Number + " · " + d.Title, detail) { Value = r.VerdictText };
                if (d.InchesText != null) row.Chip(d.InchesText, Tone.Neutral);
                row.Chip(d.Internal ? "Built-in" : d.Connection, Tone.Neutral);
                if (r.Motion != null) row.Chip(r.Motion.FpsText, r.Motion.RateOk ? Tone.Good : Tone.Warn);
                // This local gives each row's action its own display.
                DisplayInfo target = d;
                // An internal panel with a defect gets a replacement-screen link, an external one
                // a monitor link. Only untested, unselected displays get Select, and only when
                // there is more than one display.
                if (r.HasPanelDefect && d.Internal) row.WithAction("Find a replacement screen", "\uE7BF", delegate { Links.Open(this, ScreenLink(target)); });
                else if (r.HasPanelDefect) row.WithAction("See monitors", "\uE7BF", delegate { Links.Open(this, MonitorLink(target, false)); });
                else if (r.Tested == 0 && displays.Count > 1 && d != Selected) row.WithAction("Select", "\uE7F4", delegate { Select(displays.IndexOf(target)); });
                rows.Add(row);
            }
            summary.SetItems(rows);
        }

        void FillRecommendations(DisplayInfo d, DisplayResults r)
        {
            List<Item> rows = new List<Item>();
            if (r.Get("pixels") == Answer.Problem)
                rows.Add(new Item(Tone.Info, "Try the stuck pixel helper", "A stuck (coloured) pixel can sometimes be revived by rapidly changing colours over it for 5–10 minutes. Dead (black) pixels cannot be fixed this way. Shows a photosensitivity warning first.") { Glyph = "\uE945" }.WithAction("Open helper", "\uE945", HelperWarning));
            if (r.HasPanelDefect && d.Internal)
            {
                string model = machine != null && machine.FriendlyModel != null ? " for the " + machine.FriendlyModel : "";
                rows.Add(new Item(Tone.Warn, "Replace the laptop screen", (d.InchesText != null ? d.InchesText + " " : "") + ResName(d.ResClass) + " replacement panels" + model + ". Check the connector and touch / non-touch before you order, and claim the warranty first if the laptop still has it.") { Glyph = "\uE7F4" }
                    .WithAction("Find a replacement screen", "\uE7BF", delegate { Links.Open(this, ScreenLink(d)); }));
            }
            else if (r.HasPanelDefect)
            {
                rows.Add(new Item(Tone.Warn, "Return or replace the monitor", "If the monitor is new, check the seller's return policy or the maker's pixel warranty. Otherwise compare monitors of the same size and speed.") { Glyph = "\uE7F4" }
                    .WithAction("See monitors", "\uE7BF", delegate { Links.Open(this, MonitorLink(d, false)); }));
            }
            rows.Add(new Item(Tone.Info, "Dead pixel guide", "What counts as a defect, how warranty pixel policies work, and how to photograph a dead or stuck pixel for a claim.") { Glyph = "\uE897" }
                .WithAction("Read the guide", "\uE8E5", delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "dead-pixels"))); }));
            rows.Add(new Item(Tone.Info, "Warranty pixel policies", "Many makers replace a panel only above a set number of faulty pixels (the ISO 9241-307 class II allows a few). Bright pixels and pixels near the centre usually count more, and some brands promise zero bright pixels. Note the colour and position and take a photo.") { Glyph = "\uEA18" });
            rows.Add(new Item(Tone.Info, "Clean before you judge", "Dust and smudges look like dead pixels. Switch the screen off and wipe it with a dry microfibre cloth (slightly damp with water for smudges). Never spray liquid onto the screen.") { Glyph = "\uE946" });
            // Only the first external display is considered for the upgrade suggestion.
            DisplayInfo ext = displays.FirstOrDefault(delegate(DisplayInfo x) { return !x.Internal; });
            if (ext == null)
                rows.Add(new Item(Tone.Info, "Add an external monitor", "A 27″ 1440p monitor at 144 Hz gives more space and smoother motion than most laptop screens.") { Glyph = "\uE7F4" }
                    .WithAction("See monitors", "\uE7BF", delegate { Links.Open(this, SiteLinks.Go("monitor", SiteLinks.P("inches", "27", "hz", "144", "res", "1440p"))); }));
            else if (!Results(ext).HasPanelDefect)
            {
                Dictionary<string, string> p = UpgradeParams(ext);
                // UpgradeParams always fills inches, hz and res, so these lookups cannot miss.
                rows.Add(new Item(Tone.Info, "Want a bigger or faster monitor?", "Your " + ext.Title + " is " + (ext.InchesText != null ? ext.InchesText + ", " : "") + ResName(ext.ResClass) + " at " + ext.RefreshRounded + " Hz. A step up would be " + p["inches"] + "″ " + ResName(p["res"]) + " at " + p["hz"] + " Hz.") { Glyph = "\uE7F4" }
                    .WithAction("See monitors", "\uE7BF", delegate { Links.Open(this, SiteLinks.Go("monitor", UpgradeParams(ext))); }));
            }
            recs.SetItems(rows);
        }

        void FillDetails(DisplayInfo d)
        {
            details.Title = "Display details · " + d.Title;
            details.Clear();
            details.Add("Name", d.FriendlyName ?? (d.Internal ? "Built-in panel (no name in EDID)" : "Not reported"));
            details.Add("Manufacturer", d.Maker == null ? "Not reported" : d.Maker + (d.MakerCode != null && d.Maker != d.MakerCode ? " (" + d.MakerCode + ")" : ""));
            details.Add("Model code", d.MakerCode != null && d.ProductCode != null ? d.MakerCode + d.ProductCode : null);
            details.Add("Made in", d.Year > 0 ? d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
            details.Add("Type", d.Internal ? "Built-in laptop panel" : "External monitor");
            details.Add("Connection", d.Connection);
            details.Add("Windows display", "Display " + d.Number + (d.Primary ? " (main display)" : "") + (d.Mirrored ? ", duplicated" : ""));
            details.Add("Screen size", d.InchesText == null ? "Not reported" : d.InchesText + " (" + d.WidthCm + " × " + d.HeightCm + " cm)");
            details.Add("Native resolution", d.NativeText ?? "Not reported");
            details.Add("Current mode", d.ResolutionText + " at " + d.RefreshText, d.IsNative ? Tone.Neutral : Tone.Warn);
            details.Add("Highest refresh", d.MaxRefreshHz > 0 ? d.MaxRefreshHz + " Hz" : null);
            double? ppi = d.Ppi;
            details.Add("Pixel density", ppi != null ? Math.Round(ppi.Value) + " PPI" : null);
            details.Add("Aspect ratio", d.AspectText);
            details.Add("Colour depth", d.BitsPerColor > 0 ? d.BitsPerColor + " bits per colour" : "Not reported");
            details.Add("HDR", d.HdrSupported == null ? "Not reported" : !d.HdrSupported.Value ? "Not supported" : d.HdrEnabled ? "Supported, on" : "Supported, off");
            details.Add("Scaling", d.ScalePercent + "% (" + d.Dpi + " dpi)");
            details.Add("Orientation", d.OrientationText);
        }

        string ScreenLink(DisplayInfo d)
        {
            Dictionary<string, string> p = SiteLinks.Machine(machine);
            if (d.NominalInches != null) p["inches"] = SiteLinks.Num(d.NominalInches.Value);
            return SiteLinks.Go("screen", p);
        }

        string MonitorLink(DisplayInfo d, bool upgrade)
        {
            if (upgrade) return SiteLinks.Go("monitor", UpgradeParams(d));
            Dictionary<string, string> p = new Dictionary<string, string>();
            if (d.NominalInches != null) p["inches"] = SiteLinks.Num(d.NominalInches.Value);
            if (d.MaxRefreshHz > 0) p["hz"] = d.MaxRefreshHz.ToString(System.Globalization.CultureInfo.InvariantCulture);
            p["res"] = d.ResClass;
            return SiteLinks.Go("monitor", p);
        }

        /// <summary>
        /// Only "4k" is renamed; other resolution classes are shown as they are.
        /// </summary>
        static string ResName(string res) { return res == "4k" ? "4K" : res; }

        static Dictionary<string, string> UpgradeParams(DisplayInfo d)
        {
            string res = d.ResClass;
            // The higher of the maximum and current rate is used, so a display that reports no
            // maximum still gets a sensible base.
            int hz = Math.Max(d.MaxRefreshHz, d.RefreshRounded);
            // 1080p steps up to 1440p. 1440p goes to 4K only at 120 Hz or more; below that the
            // resolution stays and the refresh rate is the step up. Any other class, including 4k
            // itself, maps to 4K.
            string nextRes = res == "1080p" ? "1440p" : res == "1440p" && hz >= 120 ? "4k" : res == "1440p" ? "1440p" : "4k";
            // Below 120 Hz the suggestion is 144 Hz; otherwise the current rate is kept but never
            // below 144, e.g. 60 → 144 and 165 → 165.
            int nextHz = hz < 120 ? 144 : Math.Max(hz, 144);
            // An unknown size is treated as 24″. Anything under 26.5″ suggests 27″, larger
            // suggests 32″, e.g. 27″ → 32″.
            double diagonal = d.NominalInches ?? 24;
            int nextSize = diagonal < 26.5 ? 27 : 32;
            return SiteLinks.P("inches", nextSize.ToString(System.Globalization.CultureInfo.InvariantCulture), "hz", nextHz.ToString(System.Globalization.CultureInfo.InvariantCulture), "res", nextRes);
        }

        // --- demo / test flow ------------------------------------------------

        void SwitchDemo(bool on)
        {
            // Switching data sets is ignored while a test runs, since the player writes its
            // answers back to the current store.
            if (player != null) return;
            demo = on;
            // The key is cleared so Render falls back to the default display for the new data set.
            selectedKey = null;
            // A fresh demo set is built each time demo mode is entered, so earlier demo answers
            // are discarded.
            if (on) demoResults = DemoData.Results();
            Start();
        }

        Screen FindScreen(DisplayInfo d)
        {
            // Screens are sorted left to right, then top to bottom, so the index fallback below
            // follows their physical order.
            Screen[] all = Screen.AllScreens.OrderBy(delegate(Screen s) { return s.Bounds.X; }).ThenBy(delegate(Screen s) { return s.Bounds.Y; }).ToArray();
            // Demo displays have no real device name, so in demo mode only the index fallback is
            // used.
            if (!demo)
            {
                Screen match = all.FirstOrDefault(delegate(Screen s) { return string.Equals(s.DeviceName, d.DeviceName, StringComparison.OrdinalIgnoreCase); });
                if (match != null) return match;
            }
            // The display number (1-based) picks a screen by position, clamped to the available
            // screens. The primary screen is used only when Windows lists none.
            return all.Length > 0 ? all[Math.Max(0, Math.Min(d.Number - 1, all.Length - 1))] : Screen.PrimaryScreen;
        }

        void StartTest(IEnumerable<TestGroup> groups)
        {
            DisplayInfo d = Selected;
            if (d == null) return;
            if (player != null)
            {
                // A test is already running full screen; bring it to the front
                // instead of starting another.
                player.Activate();
                return;
            }
            // Only one full-screen window runs at a time, so the helper is closed before a test
            // starts. Its FormClosed handler still sees player as null and redraws the page.
            if (helper != null) helper.Close();
            player = new PlayerForm(FindScreen(d), groups, null);
            // The display is captured when the test starts, so answers go to the tested display
            // even if the user selects another one meanwhile.
            player.Finished = delegate(PlayerResult res) { PlayerDone(d, res); };
            player.Show();
        }

        void PlayerDone(DisplayInfo d, PlayerResult res)
        {
            DisplayResults r = Results(d);
            // The run's answers are merged over the stored ones, so groups not run this time keep
            // their earlier answers. Motion stats are replaced only when the run produced new
            // ones.
            foreach (KeyValuePair<string, Answer> kv in res.Answers) r.Answers[kv.Key] = kv.Value;
            if (res.Motion != null) r.Motion = res.Motion;
            player = null;
            if (IsDisposed) return;
            RenderPage(false);
            Activate();
        }

        void Identify()
        {
            foreach (DisplayInfo d in displays) new IdentifyForm(d).Show();
        }

        // --- stuck pixel helper ------------------------------------------------

        void HelperWarning()
        {
            // Only one helper runs at a time; a second request just brings it forward.
            if (helper != null) { helper.Activate(); return; }
            ShowMessage(Tone.Warn, "Photosensitivity warning",
                "The stuck pixel helper flashes rapidly changing colours (red, green, blue, white, black) in a small square. Do not use it if you, or anyone who can see the screen, has photosensitive epilepsy or is sensitive to flashing light. Look away while it runs and stop at once if you feel unwell. It stops by itself after 10 minutes; Esc or Stop ends it sooner.")
                .AddAction("Back", ButtonKind.Primary, null, delegate { RenderPage(true); })
                .AddAction("I understand — start the helper", ButtonKind.Secondary, "\uE7BA", StartHelper);
            SetSubtitle("Stuck pixel helper · read the warning first");
        }

        void StartHelper()
        {
            DisplayInfo d = Selected;
            if (d == null) return;
            helper = new StuckPixelForm(FindScreen(d).Bounds);
            helper.FormClosed += delegate
            {
                // TimedOut is read before helper is cleared, because the handler has no other
                // reference to the closing form.
                bool timedOut = helper != null && helper.TimedOut;
                helper = null;
                // This notice is consumed by the next RenderPage, which shows it once and then
                // clears it.
                if (timedOut) oneTimeNotice = "The stuck pixel helper stopped after 10 minutes. Run “Dead & stuck pixels” again to see whether the pixel recovered.";
                // The page is not redrawn while a test player is up or after this window is
                // disposed.
                if (!IsDisposed && player == null) RenderPage(false);
            };
            helper.Show();
            // This replaces the warning message with the normal page.
            RenderPage(true);
        }

        protected override void ShowAbout()
        {
            string text = AppInfo.ProductName + " " + AppInfo.Version + "\n\nFree tool by lanmelio.com — the laptop parts finder.\n\nFull-screen patterns for dead and stuck pixels, backlight bleed, uniformity, banding, black and white levels, sharpness, motion and viewing angles.\n\n" + PrivacyText + "\n\nPhotosensitivity: the motion test shows moving objects (no flashing). The optional stuck pixel helper flashes colours in a small square; it starts only after a warning and your confirmation, and stops after 10 minutes.\n\nhttps://lanmelio.com";
            MessageBox.Show(this, text, "About " + AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5) { Start(); return true; }
            if (keyData == (Keys.T | Keys.Control)) { StartTest(TestCatalog.Groups); return true; }
            // Digit keys 1–9 select display n-1, e.g. 3 selects index 2. They are left alone while
            // a text box has focus so digits can still be typed there.
            if (!(ActiveControl is TextBoxBase) && keyData >= Keys.D1 && keyData <= Keys.D9)
            {
                int n = (int)keyData - (int)Keys.D1;
                if (n < displays.Count) { Select(n); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Finished is cleared before closing so PlayerDone does not run against a window that
            // is shutting down.
            if (player != null) { player.Finished = null; player.Close(); }
            if (helper != null) helper.Close();
            base.OnFormClosing(e);
        }

        // --- development renders ----------------------------------------------

        void SavePlayerShots(string dir, string prefix)
        {
            try
            {
                Directory.CreateDirectory(dir);
                List<Step> plan = Step.Plan(TestCatalog.Groups);
                Size size = ClientSize;
                // First throws if the plan lacks one of these steps; the catch below logs the
                // failure.
                Step showcase = plan.First(delegate(Step s) { return s.Pattern != null && s.Pattern.Id == "rgb"; });
                Step question = plan.First(delegate(Step s) { return s.Kind == StepKind.Question && s.Group.Id == "pixels"; });
                Step motion = plan.First(delegate(Step s) { return s.Pattern != null && s.Pattern.Kind == PatternKind.Motion; });
                using (Bitmap b = StepPainter.RenderPreview(showcase, plan, size, T, true, 60, null))
                    b.Save(Path.Combine(dir, prefix + "-player-1.png"), System.Drawing.Imaging.ImageFormat.Png);
                using (Bitmap b = StepPainter.RenderPreview(question, plan, size, T, false, 60, null))
                    b.Save(Path.Combine(dir, prefix + "-player-2.png"), System.Drawing.Imaging.ImageFormat.Png);
                // The fixed 143.97 Hz matches the 144 Hz demo monitor.
                using (Bitmap b = StepPainter.RenderPreview(motion, plan, size, T, true, 143.97, "Measured 143.9 fps   ·   Display 143.97 Hz   ·   Skipped frames 0"))
                    b.Save(Path.Combine(dir, prefix + "-player-3.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex) { KitProgram.LogError(ex); }
        }

        void RenderAllPatterns(string dir)
        {
            Directory.CreateDirectory(dir);
            DisplayInfo d = Selected;
            Screen screen = FindScreen(d);
            Size size = screen.Bounds.Size;
            StringBuilder log = new StringBuilder();
            log.AppendLine("screen " + screen.DeviceName + " bounds " + screen.Bounds + " display " + d.Title + " " + d.ResolutionText + " " + d.RefreshText + " dpi " + d.Dpi);

            List<Step> plan = Step.Plan(TestCatalog.Groups);
            using (Theme th = new Theme(d.Dpi))
            {
                foreach (Step s in plan)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    string name = s.Kind == StepKind.Pattern ? s.Pattern.Id : (s.Kind == StepKind.Intro ? "intro" : "q-" + s.Group.Id);
                    bool open = s.Kind == StepKind.Pattern && (s.Pattern.Id == "black" || s.Pattern.Id == "rgb" || s.Pattern.Id == "motion");
                    using (Bitmap bmp = StepPainter.RenderPreview(s, plan, size, th, open, d.RefreshHz, "Measured 60.0 fps   ·   Display 60 Hz   ·   Skipped frames 0"))
                    {
                        long ms = sw.ElapsedMilliseconds;
                        log.AppendLine(name + ": " + bmp.Width + "x" + bmp.Height + " in " + ms + " ms" + Probe(bmp, s));
                        // The full render is saved at one third of its size.
                        SaveScaled(bmp, Path.Combine(dir, "r-" + name + ".png"), 3);
                        if (s.Pattern != null && (s.Pattern.Kind == PatternKind.FineLines || s.Pattern.Kind == PatternKind.SmallText || s.Pattern.Kind == PatternKind.GammaChart))
                        {
                            // The crop is 640 × 400 at the top left, or centred for the gamma
                            // chart.
                            Rectangle crop = new Rectangle(0, 0, Math.Min(640, bmp.Width), Math.Min(400, bmp.Height));
                            if (s.Pattern.Kind == PatternKind.GammaChart) crop.Location = new Point(bmp.Width / 2 - 320, bmp.Height / 2 - 200);
                            using (Bitmap part = bmp.Clone(crop, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                                part.Save(Path.Combine(dir, "r-" + name + "-crop.png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }

            // 240 frames of the motion scene, drawn and blitted, to put a cost
            // on each frame.
            using (Theme th = new Theme(d.Dpi))
            using (DibCanvas dib = new DibCanvas(size))
            using (DibCanvas texts = new DibCanvas(size))
            using (Graphics g = Graphics.FromImage(dib.Bitmap))
            using (Graphics gt = Graphics.FromImage(texts.Bitmap))
            {
                MotionScene motion = new MotionScene(size, th, d.RefreshHz);
                motion.PaintStatic(g, 0);
                // The device context must be released in the finally block before the Graphics
                // object is disposed.
                IntPtr hdc = gt.GetHdc();
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    long px = 0;
                    for (int f = 1; f <= 240; f++)
                    {
                        List<Rectangle> rects = motion.DrawFrame(g, f);
                        // A synchronous flush makes each frame's drawing finish before it is
                        // blitted and timed.
                        g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
                        foreach (Rectangle r in rects) { dib.BlitTo(hdc, r); px += (long)r.Width * r.Height; }
                    }
                    // Time and blitted pixels are averaged over the 240 frames.
                    log.AppendLine("motion frame cost: " + (sw.Elapsed.TotalMilliseconds / 240).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " ms/frame, " + px / 240 + " px blitted per frame, " + motion.PxPerFrame + " px/frame");
                }
                finally { gt.ReleaseHdc(hdc); }
            }

            // The stuck pixel helper window.
            using (StuckPixelForm f = new StuckPixelForm(screen.Bounds))
            {
                using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(Path.Combine(dir, "r-helper.png"), System.Drawing.Imaging.ImageFormat.Png);
                    log.AppendLine("helper window: " + f.Width + "x" + f.Height);
                }
            }

            File.WriteAllText(Path.Combine(dir, "render-test.txt"), log.ToString());
        }

        static void SaveScaled(Bitmap bmp, string path, int div)
        {
            // Each side is kept at least 1 pixel, e.g. a width of 2 divided by 3 is 0 and becomes
            // 1.
            using (Bitmap small = new Bitmap(Math.Max(1, bmp.Width / div), Math.Max(1, bmp.Height / div)))
            {
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(bmp, new Rectangle(0, 0, small.Width, small.Height));
                }
                small.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        static string Probe(Bitmap bmp, Step s)
        {
            if (s.Pattern == null) return "";
            // The mask drops alpha, so each pixel prints as RRGGBB.
            Func<int, int, string> px = delegate(int x, int y) { return (bmp.GetPixel(x, y).ToArgb() & 0xFFFFFF).ToString("X6"); };
            Func<int, int, int, string> run = delegate(int x, int y, int n)
            {
                return string.Join(" ", System.Linq.Enumerable.Range(0, n).Select(delegate(int i) { return px(x + i, y); }).ToArray());
            };
            int w = bmp.Width, h = bmp.Height;
            switch (s.Pattern.Kind)
            {
                case PatternKind.GreyRamp:
                    return " | left " + px(0, h / 2) + " mid " + px(w / 2, h / 2) + " right " + px(w - 1, h / 2);
                case PatternKind.FineLines:
                    return " | edge " + px(0, h / 2) + " " + px(1, h / 2) + " " + px(w - 1, h / 2) + " | tile1 " + run(w / 6, h / 3, 6) + " | tile3 rows " + run(w * 5 / 6, h / 3, 4) + " / " + run(w * 5 / 6, h / 3 + 1, 4) + " | rgb " + run(w * 5 / 6, h * 3 / 4, 6);
                case PatternKind.GammaChart:
                    return " | stripes " + px(10, 10) + " " + px(10, 11) + " " + px(10, 12) + " | centre " + px(w / 2, h / 2);
                case PatternKind.BlackLevels:
                case PatternKind.WhiteLevels:
                    // The sample row is 4% of the height above centre, e.g. h = 1080 gives y = 540
                    // - 43 = 497.
                    return " | centre row " + px(w / 2, h / 2 - (int)(h * 0.04));
            }
            return "";
        }

        void AutoTest()
        {
            DisplayInfo d = Selected;
            // The automated run covers only the sharpness and motion groups.
            TestGroup[] groups = new[] { TestCatalog.Find("sharpness"), TestCatalog.Find("motion") };
            player = new PlayerForm(FindScreen(d), groups, testPlayerDir);
            player.Finished = delegate(PlayerResult res)
            {
                PlayerDone(d, res);
                try
                {
                    StringBuilder b = new StringBuilder();
                    foreach (Item it in results.Items) b.AppendLine(it.Title + ": " + it.Value + " — " + it.Detail);
                    // An IOException while writing the log is ignored so the window still closes.
                    File.AppendAllText(Path.Combine(testPlayerDir, "player-test.txt"), "\r\nresults after the run:\r\n" + b);
                }
                catch (IOException) { }
                Defer(Close);
            };
            player.Show();
        }
    }
}
