using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    /// <summary>A question's answer for one display; NotTested until the question is answered.</summary>
    internal enum Answer { NotTested, Pass, Problem, NotSure }

    /// <summary>How PatternPainter draws a pattern; Motion is drawn frame by frame by MotionScene.</summary>
    internal enum PatternKind
    {
        Solid, GreyRamp, RgbRamps, DarkBrightRamps, BlackLevels, WhiteLevels, GammaChart,
        FineLines, SmallText, ViewingAngles, Motion
    }

    /// <summary>One reading of the displays and the machine, taken off the UI thread and then
    /// rendered.</summary>
    internal sealed class Snapshot
    {
        public List<DisplayInfo> Displays { get; set; }
        public MachineInfo Machine { get; set; }
    }

    internal sealed class OverlayInfo
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Footer { get; set; }
        public double Progress { get; set; }
    }

    internal sealed class CardScreen
    {
        /// <summary>
        /// Lists start empty and setters are private, so Buttons and Keys are never null; callers
        /// add items instead of replacing lists.
        /// </summary>
        public CardScreen() { Buttons = new List<string>(); Keys = new List<string>(); }
        public string Kicker { get; set; }
        public string Heading { get; set; }
        public string Body { get; set; }
        public string Footer { get; set; }
        public List<string> Buttons { get; private set; }
        public List<string> Keys { get; private set; }
        /// <summary>
        /// Nothing checks this against Buttons.Count.
        /// </summary>
        public int PrimaryIndex { get; set; }
        public int Hover { get; set; }
    }
}
