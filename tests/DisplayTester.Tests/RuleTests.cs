/*
 * Unit tests cover the rules beneath the page: machine naming, query and text formatting,
 * command-line parsing and the error log, the display scan, card layout, and the player's intro
 * keys. Most tests call static helpers directly, while the grid and player tests open MainWindow
 * through the Ui test helper and read its state. The scan test expects a single primary display at
 * 96 DPI and 60 Hz that reports no friendly name, HDR support or physical width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.DisplayTester.Tests
{
    /// <summary>The rules beneath what a user does: machine names, links, options, the scan, the
    /// grid and the player's keys.</summary>
    public class RuleTests
    {
        [Fact]
        public void MachineNamesPreferWhatPeopleKnow()
        {
            MachineInfo demo = DemoData.Machine();
            Assert.Equal("ThinkPad E15 Gen 2", demo.FriendlyModel);
            Assert.Equal("Lenovo ThinkPad E15 Gen 2", demo.DisplayName);
            Assert.False(demo.IsVirtualMachine);

            // A model that already begins with the manufacturer is not prefixed a second time.
            MachineInfo hp = new MachineInfo { Manufacturer = "HP", Model = "HP EliteBook 840 G5" };
            Assert.Equal("HP EliteBook 840 G5", hp.DisplayName);
            // With placeholder manufacturer and model strings there is no FriendlyModel, and
            // DisplayName falls back to "This PC".
            MachineInfo oem = new MachineInfo { Manufacturer = "To be filled by O.E.M.", Model = "System Product Name" };
            Assert.Null(oem.FriendlyModel);
            Assert.Equal("This PC", oem.DisplayName);
            // When only a manufacturer is known, the display name is a shortened form of it.
            Assert.Equal("Dell", new MachineInfo { Manufacturer = "Dell Inc." }.DisplayName);
            // Both manufacturer and model pairs must be recognised as virtual machines.
            Assert.True(new MachineInfo { Manufacturer = "innotek GmbH", Model = "VirtualBox" }.IsVirtualMachine);
            Assert.True(new MachineInfo { Manufacturer = "Microsoft Corporation", Model = "Virtual Machine" }.IsVirtualMachine);

            // Windows' keys are absent here: nothing is known, and nothing throws.
            Assert.Equal("This PC", MachineInfo.Collect().DisplayName);
        }

        [Fact]
        public void LinksAndTextFormatting()
        {
            // An empty parameter set adds no query string at all.
            Assert.Equal("https://lanmelio.com/go/tools", SiteLinks.Go("tools", new Dictionary<string, string>()));
            // P takes alternating keys and values. Go percent-encodes each value, so & becomes %26
            // and a space becomes %20, and it joins the pairs with &.
            Assert.Equal("https://lanmelio.com/go/guide?topic=a%26b%20c&x=1", SiteLinks.Go("guide", SiteLinks.P("topic", "a&b c", "x", "1")));
            Assert.Equal("15.6", SiteLinks.Num(15.6));
            // Whole numbers lose their ".0", while 15.6 keeps one decimal.
            Assert.Equal("27", SiteLinks.Num(27.0));
            Assert.Empty(SiteLinks.Machine(null));
            Assert.Equal("1 display", Fmt.Plural(1, "display", "displays"));
            // Only a count of 1 takes the singular, so zero uses the plural.
            Assert.Equal("0 skipped frames", Fmt.Plural(0, "skipped frame", "skipped frames"));
        }

        [Fact]
        public void CommandLineOptionsAndErrorLog()
        {
            string[] args = { "--demo", "--capture", "out", "--capture-name" };
            Assert.True(KitProgram.HasFlag(args, "--demo"));
            Assert.False(KitProgram.HasFlag(args, "--test-player"));
            Assert.Equal("out", KitProgram.Option(args, "--capture"));
            // Option returns the argument after the flag. A flag at the end with no value gives
            // null.
            Assert.Null(KitProgram.Option(args, "--capture-name"));

            string marker = Guid.NewGuid().ToString();
            // LogError returns the path of the file it wrote, and that file must contain the
            // exception message.
            string log = KitProgram.LogError(new InvalidOperationException(marker));
            Assert.Contains(marker, File.ReadAllText(log));
        }

        [Fact]
        public void ScanReportsHeadsAndKeepsKeys()
        {
            List<DisplayInfo> first = DisplayScanner.Scan(), again = DisplayScanner.Scan();
            DisplayInfo d = first[0];
            // The first display must be DISPLAY1, numbered 1 and primary.
            Assert.Equal(@"\\.\DISPLAY1", d.DeviceName);
            Assert.Equal(1, d.Number);
            Assert.True(d.Primary);
            Assert.Equal(60, d.MaxRefreshHz);
            Assert.Equal(96, d.Dpi);
            // No EDID, name or advanced colour: the page shows them as not reported.
            Assert.Null(d.FriendlyName);
            Assert.Null(d.HdrSupported);
            Assert.Equal(0, d.WidthCm);
            // Two scans must give the same keys in the same order, so keys can be used to keep a
            // selection across rescans.
            Assert.Equal(first.Select(x => x.Key), again.Select(x => x.Key));
            // An unknown device name yields 0 rather than an exception.
            Assert.Equal(0, DisplayScanner.CurrentRefresh(@"\\.\DISPLAY9"));
        }

        [Fact]
        public void GridPutsSpansInRows()
        {
            using (MainWindow w = Ui.Open(true))
            {
                StatCard[] stats = { Ui.Get<StatCard>(w, "sizeStat"), Ui.Get<StatCard>(w, "resStat"), Ui.Get<StatCard>(w, "hzStat"), Ui.Get<StatCard>(w, "scaleStat") };
                // The four stat cards sit on one row, in order from left to right and not
                // touching.
                Assert.Single(stats.Select(s => s.Top).Distinct());
                Assert.True(stats[0].Right < stats[1].Left);
                LauncherCard launcher = Ui.Get<LauncherCard>(w, "launcher");
                ScoreCard verdict = Ui.Get<ScoreCard>(w, "verdict");
                // The launcher and verdict cards share the next row below the stats, and the
                // launcher is at least as tall as it measures itself.
                Assert.Equal(launcher.Top, verdict.Top);
                Assert.True(launcher.Top > stats[0].Bottom);
                Assert.True(launcher.Height >= launcher.MeasureHeight(launcher.Width));
                // The results card lines up with the launcher's left edge.
                Assert.Equal(launcher.Left, Ui.Get<ItemsCard>(w, "results").Left);
            }
        }

        [Fact]
        public void PlayerIntroStartsOrSkipsButNeverAnswers()
        {
            using (MainWindow w = Ui.Open(false))
            {
                Ui.Call(w, "StartTest", (object)new[] { TestCatalog.Find("motion") });
                PlayerForm p = Ui.Get<PlayerForm>(w, "player");
                Assert.True(Ui.Pump(() => Ui.Get<int>(p, "index") == 0));
                // At the intro, N neither answers nor advances. S skips the run and closes the
                // player, which leaves motion NotTested.
                Ui.Key(p, Keys.N);
                Assert.Equal(0, Ui.Get<int>(p, "index"));
                Ui.Key(p, Keys.S);
                Assert.True(Ui.Pump(() => Ui.Get<PlayerForm>(w, "player") == null));
                Assert.Equal(Answer.NotTested, Ui.Get<Dictionary<string, DisplayResults>>(w, "realResults").Values.Single().Get("motion"));
            }
        }
    }
}
