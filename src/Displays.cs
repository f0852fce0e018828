/*
 * Holds the test catalogue's building blocks (patterns grouped into test groups), the checks
 * applied to a measured motion run, and the per-display answer store from which a verdict is
 * derived. DisplayResults keeps answers keyed by group id and judges them only against the groups
 * listed in TestCatalog.Groups, so answers under other ids never count. Each verdict property
 * recomputes from the answers on every read, so nothing needs refreshing after an answer changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    // ------------------------------------------------------------------ //
    //  The catalogue of tests
    // ------------------------------------------------------------------ //

    internal sealed class Pattern
    {
        /// <summary>
        /// Every property has a private setter and is set only here, so a pattern cannot change
        /// after construction.
        /// </summary>
        public Pattern(string id, string name, PatternKind kind, Color color, string hint)
        {
            Id = id; Name = name; Kind = kind; Color = color; Hint = hint;
        }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public PatternKind Kind { get; private set; }
        public Color Color { get; private set; }
        public string Hint { get; private set; }
    }

    internal sealed class TestGroup
    {
        /// <summary>
        /// A new group has an empty pattern list, treats a "yes" answer as a problem and reports
        /// problems with the Warn tone unless the catalogue sets otherwise.
        /// </summary>
        public TestGroup()
        {
            Patterns = new List<Pattern>();
            ProblemTone = Tone.Warn;
            YesIsProblem = true;
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string Short { get; set; }
        public string Glyph { get; set; }
        public string What { get; set; }
        public string Question { get; set; }
        public string QuestionNote { get; set; }
        /// <summary>True when a "yes" answer means something is wrong.</summary>
        public bool YesIsProblem { get; set; }
        /// <summary>Tone used when the verdict is "problem".</summary>
        public Tone ProblemTone { get; set; }
        public string PassText { get; set; }
        public string ProblemText { get; set; }
        public bool MotionIntro { get; set; }
        public List<Pattern> Patterns { get; private set; }

        /// <summary>
        /// Maps a yes/no reply through YesIsProblem: with the default true, yes gives Problem and
        /// no gives Pass; with false the mapping flips, so yes gives Pass.
        /// </summary>
        public Answer FromYesNo(bool yes)
        {
            return yes == YesIsProblem ? Answer.Problem : Answer.Pass;
        }
    }

    internal sealed class MotionStats
    {
        public double MeasuredFps { get; set; }
        public double ExpectedHz { get; set; }
        public int Skipped { get; set; }
        public int Frames { get; set; }
        public double Seconds { get; set; }
        public bool RateOk
        {
            // The tolerance is the larger of 1.5 fps or 4% of the expected rate: 60 Hz allows 2.4
            // fps, so 58 fps passes; 30 Hz allows 1.5. An unknown rate (zero or below) passes.
            get { return ExpectedHz <= 0 || Math.Abs(MeasuredFps - ExpectedHz) <= Math.Max(1.5, ExpectedHz * 0.04); }
        }
        public bool PacingOk
        {
            // Up to the larger of 2 or one percent of the frames (integer division) may be
            // skipped: 600 frames allow 6, 150 frames allow 2, and no frames passes.
            get { return Frames <= 0 || Skipped <= Math.Max(2, Frames / 100); }
        }
        public string FpsText
        {
            // Invariant culture keeps the decimal point a dot whatever the user's locale.
            get { return MeasuredFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " fps"; }
        }
    }

    // ------------------------------------------------------------------ //
    //  Results for one display
    // ------------------------------------------------------------------ //

    internal sealed class DisplayResults
    {
        public DisplayResults()
        {
            Answers = new Dictionary<string, Answer>();
        }

        public Dictionary<string, Answer> Answers { get; private set; }
        public MotionStats Motion { get; set; }

        /// <summary>
        /// An id with no stored answer reads as NotTested, so callers never need to check the
        /// dictionary themselves.
        /// </summary>
        public Answer Get(string groupId)
        {
            Answer a;
            return Answers.TryGetValue(groupId, out a) ? a : Answer.NotTested;
        }

        /// <summary>
        /// Both counts walk the catalogue, so an answer stored under an id that is not in it is
        /// ignored.
        /// </summary>
        public int Tested { get { return TestCatalog.Groups.Count(g => Get(g.Id) != Answer.NotTested); } }
        public int Passed { get { return TestCatalog.Groups.Count(g => Get(g.Id) == Answer.Pass); } }

        public List<TestGroup> Problems
        {
            get { return TestCatalog.Groups.Where(g => Get(g.Id) == Answer.Problem).ToList(); }
        }

        public bool HasBadProblem
        {
            get { return Problems.Any(g => g.ProblemTone == Tone.Bad); }
        }

        /// <summary>
        /// Only this fixed set of group ids counts as a fault in the panel itself; any other
        /// problem leaves this false.
        /// </summary>
        public bool HasPanelDefect
        {
            get
            {
                return Problems.Any(g => g.Id == "pixels" || g.Id == "bleed" ||
                    g.Id == "uniformity" || g.Id == "levels" || g.Id == "sharpness");
            }
        }

        public Tone VerdictTone
        {
            get
            {
                // Order matters: nothing tested is neutral, a Bad-toned problem outranks ordinary
                // ones, any problem outranks an unfinished run, and Good needs every group
                // answered with no problems.
                if (Tested == 0) return Tone.Neutral;
                if (HasBadProblem) return Tone.Bad;
                if (Problems.Count > 0) return Tone.Warn;
                if (Tested != TestCatalog.Groups.Count) return Tone.Info;
                return Tone.Good;
            }
        }

        public string VerdictText
        {
            get
            {
                int p = Problems.Count;
                if (Tested == 0) return "Not tested";
                // Problems take precedence over coverage, so 2 problems among 3 of 8 tested groups
                // read "2 problems", not "3 of 8 tested".
                if (p > 0) return p == 1 ? "1 problem" : p + " problems";
                if (Tested < TestCatalog.Groups.Count) return Tested + " of " + TestCatalog.Groups.Count + " tested";
                return "Looks good";
            }
        }
    }
}
