/*
 * Turns test groups into one linear list of steps and produces the text and still images shown for
 * each step. Step.Plan numbers patterns and questions in running sequences across all groups.
 * StepPainter reads those numbers and counts over the whole list to build overlay and card
 * content. RenderPreview draws a step into a new bitmap as a card, a motion scene frozen at one
 * frame, or a static pattern, with the overlay optionally on top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester {
    /// <summary>One screen of the flow: a plan is pattern pages with its question after each
    /// group, plus an intro before a group that opens with animation.</summary>
    internal enum StepKind { Pattern, Question, Intro }

    internal sealed class Step {
        public StepKind Kind { get; set; }
        public TestGroup Group { get; set; }
        public Pattern Pattern { get; set; }
        public int PatternNumber { get; set; }
        public int QuestionNumber { get; set; }

        /// <summary>
        /// Each group adds an intro when MotionIntro is set, then its patterns, then one question,
        /// even when it has no patterns. The numbers are 1-based and continue across groups; e.g.
        /// groups of 2 and 3 patterns give patterns 1–5 and questions 1–2.
        /// </summary>
        public static List<Step> Plan(IEnumerable<TestGroup> groups) {
            var steps = new List<Step>();
            int pattern = 0, question = 0;
            foreach (TestGroup g in groups) {
                if (g.MotionIntro) steps.Add(new Step { Kind = StepKind.Intro, Group = g });
                foreach (Pattern p in g.Patterns)
                    steps.Add(new Step { Kind = StepKind.Pattern, Group = g, Pattern = p, PatternNumber = ++pattern });
                steps.Add(new Step { Kind = StepKind.Question, Group = g, QuestionNumber = ++question });
            }
            return steps;
        }
    }

    /// <summary>What a run produced: one answer per question step plus the motion
    /// measurement.</summary>
    internal sealed class PlayerResult {
        public PlayerResult() {
            Answers = new Dictionary<string, Answer>();
        }

        public Dictionary<string, Answer> Answers { get; private set; }
        public MotionStats Motion { get; set; }
    }

    /// <summary>Builds the overlay and card content of the steps and renders still
    /// previews of them.</summary>
    internal static class StepPainter {
        public const string Keys = "Space / → next  ·  ← back  ·  H hide hints  ·  Esc exit";

        /// <summary>
        /// This reads s.Pattern, so it suits pattern steps only. Progress is the step's position
        /// over the total; e.g. the 3rd of 12 steps gives 0.25. IndexOf compares references here,
        /// so s must come from steps itself.
        /// </summary>
        public static OverlayInfo Overlay(Step s, List<Step> steps) {
            int patterns = steps.Count(x => x.Kind == StepKind.Pattern);
            return new OverlayInfo {
                Title = s.Group.Title + " — " + s.Pattern.Name,
                Body = s.Pattern.Hint,
                Footer = "Pattern " + s.PatternNumber + " of " + patterns + "   ·   " + Keys,
                Progress = (steps.IndexOf(s) + 1) / (double) steps.Count};
        }

        public static CardScreen Card(Step s, List<Step> steps) {
            var c = new CardScreen { Hover = -1 };
            // Intro steps return early with their own card, and each button is paired with the key
            // at the same index.
            if (s.Kind == StepKind.Intro) {
                c.Kicker = "Motion test · photosensitivity note";
                c.Heading = "Next: objects moving across the screen";
                c.Body = "Three objects move at a constant speed in step with the refresh rate, "
                    + "and the frame rate is measured. There is no flashing, but if moving "
                    + "patterns make you feel unwell, skip this test.";
                c.Buttons.Add("Start"); c.Keys.Add("Space");
                c.Buttons.Add("Skip motion test"); c.Keys.Add("S");
                c.PrimaryIndex = 0;
                c.Footer = "← back  ·  Esc to finish later";
                return c;
            }
            // The total counts question steps across the whole plan, not just this group.
            int questions = steps.Count(x => x.Kind == StepKind.Question);
            c.Kicker = "Question " + s.QuestionNumber + " of " + questions + " · " + s.Group.Title;
            c.Heading = s.Group.Question;
            c.Body = s.Group.QuestionNote;
            c.Buttons.Add("Yes"); c.Keys.Add("Y");
            c.Buttons.Add("No"); c.Keys.Add("N");
            c.Buttons.Add("Not sure"); c.Keys.Add("S");
            // Unlike the intro's Start button, no answer is set as primary.
            c.PrimaryIndex = -1;
            c.Footer = "← back to look again  ·  Esc to finish later";
            return c;
        }

        public static Bitmap RenderPreview(Step s, List<Step> steps, Size size, Theme t,
                bool overlay, double hz, string motionInfo) {
            Bitmap bmp = PatternPainter.NewCanvas(size);
            // Intro and question steps render as cards and return before the overlay is
            // considered.
            if (s.Kind != StepKind.Pattern) {
                PatternPainter.RenderCard(bmp, t, Card(s, steps));
                return bmp;
            }
            if (s.Pattern.Kind == PatternKind.Motion) {
                var scene = new MotionScene(size, t, hz);
                using (Graphics g = Graphics.FromImage(bmp)) {
                    // The frame is chosen so the figure has moved about 42% of the width; e.g.
                    // width 1920 at 16 px gives frame 50, putting its left edge at 800 - objW.
                    long frame = (long) (size.Width * 0.42 / scene.PxPerFrame); // motion is visible mid-screen
                    scene.PaintStatic(g, frame);
                    // A null measurement text is drawn as an empty string.
                    scene.DrawInfo(g, motionInfo ?? "");
                }
            } else {
                PatternPainter.Render(bmp, s.Pattern, t);
            }
            // The overlay is drawn last, so it sits above the pattern or motion frame.
            if (overlay) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    OverlayInfo info = Overlay(s, steps);
                    Rectangle panel = PatternPainter.OverlayRect(g, size, t, info);
                    PatternPainter.DrawOverlay(g, panel, t, info, 1f);
                }
            }
            return bmp;
        }
    }
}
