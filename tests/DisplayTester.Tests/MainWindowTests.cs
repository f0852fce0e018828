/*
 * xUnit tests drive MainWindow and the forms it opens the way a user would: they send keys and
 * clicks through the Ui test helper, read window state by field name, and pump messages until an
 * asynchronous result appears. Tests that open with true expect the demo page, whose subtitle ends
 * in "demo". Three tests start the built program as a separate process under mono, each in a new
 * temporary folder, and check the files it writes. The nested AboutWindow exercises the base
 * window's About button and its asynchronous failure callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.DisplayTester.Tests
{
    /// <summary>What a user does, run through MainWindow as the program runs it.</summary>
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsTheDisplaysOfTheXServer()
        {
            using (MainWindow w = Ui.Open(false))
            {
                // These assertions expect the test machine to report one primary display at 60 Hz
                // whose bounds match the primary screen.
                DisplayInfo d = Ui.Get<List<DisplayInfo>>(w, "displays")[0];
                Assert.Equal(Screen.PrimaryScreen.Bounds, d.Bounds);
                Assert.Equal(60, d.RefreshHz);
                Assert.Equal("1 display", Ui.Get<string>(w, "subtitle"));
                Assert.Contains(Ui.Get<DisplaysCard>(w, "displaysCard"), Ui.Get<Panel>(w, "content").Controls.Cast<Control>());
            }
        }

        [Fact]
        public void TileClickDigitKeyAndRefreshKeepTheSelection()
        {
            using (MainWindow w = Ui.Open(true))
            {
                // D2 selects the second display and F5 rescans. Once the demo subtitle returns,
                // the selection must still be index 1.
                Ui.Key(w, Keys.D2);
                Ui.Key(w, Keys.F5);
                Assert.True(Ui.Pump(() => Ui.Get<string>(w, "subtitle").EndsWith("demo")));
                Assert.Equal(1, Ui.Get<int>(w, "selected"));
                DisplaysCard card = Ui.Get<DisplaysCard>(w, "displaysCard");
                // The first tile's rectangle is computed for the card's current width, and a click
                // 5 px inside it must switch the selection to index 0.
                Rectangle first = (Rectangle)Ui.Call(card, "Tile", 0, card.Width);
                Ui.Call(card, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, first.X + 5, first.Y + 5, 0));
                Assert.Equal(0, Ui.Get<int>(w, "selected"));
            }
        }

        [Fact]
        public void IdentifyShowsTheNumberOnItsDisplayAndCloses()
        {
            DisplayInfo d = DisplayScanner.Scan()[0];
            using (IdentifyForm f = new IdentifyForm(d))
            {
                f.Show();
                Assert.True(d.Bounds.Contains(f.Bounds));
                // The identify window must lie inside its display and close itself within 6000 ms,
                // either by being disposed or by hiding.
                Assert.True(Ui.Pump(() => f.IsDisposed || !f.Visible, 6000));
            }
        }

        static PlayerForm StartTest(MainWindow w, params string[] groups)
        {
            // The group ids are mapped to catalog groups and started as one run. The helper then
            // waits until the player reports step index 0.
            Ui.Call(w, "StartTest", groups.Select(TestCatalog.Find));
            PlayerForm p = Ui.Get<PlayerForm>(w, "player");
            Assert.True(Ui.Pump(() => Ui.Get<int>(p, "index") == 0));
            return p;
        }

        [Fact]
        public void FullTestAnswersAreMergedIntoThePage()
        {
            using (MainWindow w = Ui.Open(false))
            {
                PlayerForm p = StartTest(w, "pixels", "bleed");
                // After six Space presses and Y, Escape ends the run. The answer is expected on
                // pixels as Problem, while bleed, which was never reached, stays NotTested.
                for (int i = 0; i < 6; i++) Ui.Key(p, Keys.Space);
                Ui.Key(p, Keys.Y);
                Ui.Key(p, Keys.Escape);
                Assert.True(Ui.Pump(() => Ui.Get<PlayerForm>(w, "player") == null));
                // Single also checks that exactly one display has real results.
                DisplayResults r = Ui.Get<Dictionary<string, DisplayResults>>(w, "realResults").Values.Single();
                Assert.Equal(Answer.Problem, r.Get("pixels"));
                Assert.Equal(Answer.NotTested, r.Get("bleed"));
                Assert.Equal("Problem", Ui.Get<ItemsCard>(w, "results").Items[0].Value);
            }
        }

        [Fact]
        public void RunAgainStartsOnlyItsGroup()
        {
            using (MainWindow w = Ui.Open(true))
            {
                Item bleed = Ui.Get<ItemsCard>(w, "results").Items.First(i => i.Title == "Backlight bleed");
                Assert.Equal("Run again", bleed.ActionText);
                bleed.Action();
                PlayerForm p = Ui.Get<PlayerForm>(w, "player");
                // Running one group again must plan exactly two steps, and both must belong to
                // bleed.
                Assert.Equal(new[] { "bleed", "bleed" }, Ui.Get<List<Step>>(p, "steps").Select(s => s.Group.Id));
                Ui.Key(p, Keys.Escape);
                Assert.True(Ui.Pump(() => Ui.Get<PlayerForm>(w, "player") == null));
            }
        }

        [Fact]
        public void HelperStartsAfterTheWarningAndItsTimeoutIsNoticedOnce()
        {
            using (MainWindow w = Ui.Open(false))
            {
                Ui.Call(w, "HelperWarning");
                // The helper opens only after the warning's confirm button is clicked.
                Ui.Click(Ui.Button(w, "I understand — start the helper"));
                StuckPixelForm helper = Ui.Get<StuckPixelForm>(w, "helper");
                Assert.True(helper.Visible);
                // TimedOut has a private setter, so reflection sets it to stand for the 10-minute
                // limit without waiting.
                typeof(StuckPixelForm).GetProperty("TimedOut").SetValue(helper, true, null);
                helper.Close();
                // Closing the helper must clear MainWindow's helper field, and the timeout must
                // then show in the notice.
                Assert.True(Ui.Pump(() => Ui.Get<StuckPixelForm>(w, "helper") == null));
                NoticeCard notice = Ui.Get<NoticeCard>(w, "notice");
                Assert.Contains("stopped after 10 minutes", Ui.Get<string>(notice, "text"));
                // After a re-render the notice no longer carries the timeout text, so the timeout
                // is reported only once.
                Ui.Call(w, "RenderPage", false);
                Assert.DoesNotContain("stopped after 10 minutes", Ui.Get<string>(notice, "text"));
            }
        }

        [Fact]
        public void DemoShowsTheSampleDisplaysAndGoesBack()
        {
            using (MainWindow w = Ui.Open(true))
            {
                Assert.Equal("2 displays · Lenovo ThinkPad E15 Gen 2 · demo", Ui.Get<string>(w, "subtitle"));
                Ui.Click(Ui.Button(w, "Show my displays"));
                // Going back from the demo rescans the real displays, and the subtitle returns to
                // the single-display text.
                Assert.True(Ui.Pump(() => Ui.Get<string>(w, "subtitle") == "1 display"));
            }
        }

        [Fact]
        public void LinksCarryTheMachineAndTheDisplay()
        {
            using (MainWindow w = Ui.Open(true))
            {
                List<DisplayInfo> d = Ui.Get<List<DisplayInfo>>(w, "displays");
                // ScreenLink builds its query from the demo machine and the first display, with
                // spaces percent-encoded and inches written without trailing zeros. MonitorLink
                // takes the second display with its flag set to true.
                Assert.Equal("https://lanmelio.com/go/screen?brand=Lenovo&model=ThinkPad%20E15%20Gen%202&product=20TD00GSUS&inches=15.6", Ui.Call(w, "ScreenLink", d[0]));
                Assert.Equal("https://lanmelio.com/go/monitor?inches=32&hz=144&res=4k", Ui.Call(w, "MonitorLink", d[1], true));
            }
        }

        /// <summary>
        /// This AppWindow subclass counts ShowAbout calls. Fail runs RunAsync with work that
        /// throws, so the exception reaches the failure callback.
        /// </summary>
        internal sealed class AboutWindow : AppWindow
        {
            public int Abouts;
            /// <summary>
            /// AddStandardButtons adds the About button that the next test clicks.
            /// </summary>
            public AboutWindow() : base(MarkStyle.Display) { AddStandardButtons("/apps/test"); }
            protected override void ShowAbout() { Abouts++; }
            public void Fail(Action<Exception> failed) { RunAsync<int>(delegate { throw new InvalidOperationException("no displays"); }, delegate { }, failed); }
        }

        [Fact]
        public void AboutButtonCallsShowAbout()
        {
            using (AboutWindow w = new AboutWindow())
            {
                w.Show();
                Ui.Click(Ui.Button(w, "About"));
                Assert.Equal(1, w.Abouts);
            }
        }

        [Fact]
        public void FailedScanAndNoDisplayShowTheirMessages()
        {
            using (AboutWindow w = new AboutWindow())
            {
                w.Show();
                Exception seen = null;
                w.Fail(ex => seen = ex);
                // The failure arrives asynchronously, so messages are pumped until the callback
                // has run. The message must then be the one thrown.
                Assert.True(Ui.Pump(() => seen != null));
                Assert.Equal("no displays", seen.Message);
            }
            using (MainWindow w = Ui.Open(false))
            {
                // Rendering a snapshot with an empty display list must produce exactly one
                // MessageCard, and its Show demo button must switch to the demo page.
                Ui.Call(w, "Render", new Snapshot { Displays = new List<DisplayInfo>() });
                MessageCard m = Ui.Get<Panel>(w, "content").Controls.OfType<MessageCard>().Single();
                Assert.Equal("No display found", m.Title);
                Ui.Click(Ui.Button(m, "Show demo"));
                Assert.True(Ui.Pump(() => Ui.Get<string>(w, "subtitle").EndsWith("demo")));
            }
        }

        /// <summary>The program as a user starts it, in a folder of its own.</summary>
        static string Run(params string[] args)
        {
            // A GUID in N format gives 32 hex digits with no hyphens, so each run gets its own
            // folder. Any DIR in the arguments is replaced by this path.
            string dir = Path.Combine(Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "DisplayTester.exe");
            // The built exe is expected beside the test assembly and is run through mono. Its path
            // is quoted, and the arguments are joined with single spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args).Replace("DIR", dir)) { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                // The run must end within 90 seconds with exit code 0.
                Assert.True(p.WaitForExit(90000));
                Assert.Equal(0, p.ExitCode);
            }
            return dir;
        }

        [Fact]
        public void RenderPatternsWritesEveryStep()
        {
            string dir = Run("--render-patterns", "DIR");
            string log = File.ReadAllText(Path.Combine(dir, "render-test.txt"));
            Assert.Contains("motion frame cost", log);
            Assert.Contains("helper window", log);
            // There must be one r-*.png per planned step plus one more, not counting the -crop.png
            // files.
            Assert.Equal(Step.Plan(TestCatalog.Groups).Count + 1, Directory.GetFiles(dir, "r-*.png").Count(f => !f.EndsWith("-crop.png")));
        }

        [Fact]
        public void TestPlayerCapturesWhatIsOnScreen()
        {
            string dir = Run("--test-player", "DIR");
            string log = File.ReadAllText(Path.Combine(dir, "player-test.txt"));
            Assert.Contains("expected refresh 60 Hz", log);
            Assert.Contains("results after the run", log);
            Assert.Contains("motion: ", log);
            // Every log line that starts with "step " must end in a number below 100 after its
            // last space. The whole line is used as the failure message.
            foreach (string line in log.Split('\n').Where(l => l.StartsWith("step ")))
                Assert.True(int.Parse(line.Substring(line.LastIndexOf(' ') + 1)) < 100, line);
        }

        [Fact]
        public void DemoCaptureSavesTheWindowAndPlayerShots()
        {
            string dir = Run("--demo", "--capture", "DIR", "--capture-name", "page");
            // The capture name prefixes the window shot and three player shots. The window shot
            // must be wider than 600 px.
            foreach (string name in new[] { "page.png", "page-player-1.png", "page-player-2.png", "page-player-3.png" })
                Assert.True(File.Exists(Path.Combine(dir, name)), name);
            using (Bitmap shot = new Bitmap(Path.Combine(dir, "page.png")))
                Assert.True(shot.Width > 600);
        }
    }
}
