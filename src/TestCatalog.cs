/*
 * Defines the fixed checklist of display tests. Build() creates it once into a static list, and
 * Groups returns that same instance every time. Each group pairs one or more full-screen patterns
 * with a single yes/no question, a note, and the text shown for a pass or a problem. A group's Id
 * is the key its answer is stored under in DisplayResults.Answers. Find looks up a group by Id,
 * and PatternCount totals the patterns across all eight groups.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DisplayTester
{
    /// <summary>The display checklist. Patterns follow the order they are run in:
    /// defects first, then brightness, contrast and sharpness, motion and viewing angles last.</summary>
    internal static class TestCatalog
    {
        /// <summary>
        /// Builds an opaque grey with equal red, green and blue. Values outside 0–255 make
        /// Color.FromArgb throw.
        /// </summary>
        static Color Grey(int v)
        {
            return Color.FromArgb(v, v, v);
        }

        static List<TestGroup> Build()
        {
            // Groups are added in the order they are run, so a group's position in this list is
            // its place in the test sequence.
            var list = new List<TestGroup>();

            var pixels = new TestGroup();
            pixels.Id = "pixels"; pixels.Title = "Dead & stuck pixels"; pixels.Short = "Dead/stuck pixel";
            pixels.Glyph = "\uE7F4";
            pixels.What = "Six solid colours to spot pixels that stay black or stay lit.";
            pixels.Question = "Did you see any dots that stay black, white or coloured?";
            pixels.QuestionNote = "Dust moves when you wipe the screen — a dead or stuck pixel stays put.";
            // This is the only group that sets ProblemTone. The others keep whatever TestGroup has
            // by default.
            pixels.ProblemTone = Tone.Bad;
            pixels.PassText = "No dead or stuck pixels seen on six solid colours.";
            pixels.ProblemText = "You saw pixels that stay black or lit. Take a photo on the colour where it shows best for a warranty claim; a stuck (coloured) pixel can sometimes be revived with the stuck pixel helper.";
            // The six solid fields are black, white, the three primaries at full strength, and a
            // mid grey. Each pattern carries its own hint text.
            pixels.Patterns.Add(new Pattern("black", "Black", PatternKind.Solid, Color.Black, "Look for bright dots that stay lit — those are stuck pixels."));
            pixels.Patterns.Add(new Pattern("white", "White", PatternKind.Solid, Color.White, "Look for dark dots — dead pixels. Dust moves when you wipe; pixels don't."));
            pixels.Patterns.Add(new Pattern("red", "Red", PatternKind.Solid, Color.FromArgb(255, 0, 0), "A stuck or dead subpixel shows as a dot of a different colour."));
            pixels.Patterns.Add(new Pattern("green", "Green", PatternKind.Solid, Color.FromArgb(0, 255, 0), "Look for dots of a different colour or black dots."));
            pixels.Patterns.Add(new Pattern("blue", "Blue", PatternKind.Solid, Color.FromArgb(0, 0, 255), "Look for dots of a different colour or black dots."));
            // Grey(128) is about 50%. Its id "grey50" differs from the "grey50u" used for the same
            // grey under uniformity, which keeps every pattern id in the catalog distinct.
            pixels.Patterns.Add(new Pattern("grey50", "Grey 50%", PatternKind.Solid, Grey(128), "Look for dots, and for a colour tint across the screen."));
            list.Add(pixels);

            // Backlight bleed has a single black pattern. Its hint asks for a dim room and maximum
            // brightness.
            var bleed = new TestGroup();
            bleed.Id = "bleed"; bleed.Title = "Backlight bleed"; bleed.Short = "Backlight bleed";
            bleed.Glyph = "\uE945";
            bleed.What = "Pure black in a dim room shows light leaking at the edges and corners.";
            bleed.Question = "Did you see bright patches or light leaking at the edges or corners?";
            bleed.QuestionNote = "A soft, even glow that changes when you move your head is normal IPS glow.";
            bleed.PassText = "No backlight bleed seen on pure black.";
            bleed.ProblemText = "Light leaks at the edges or corners. Mild bleed is common on IPS panels; strong, visible bleed on a new screen is worth a warranty claim.";
            // The pattern id "bleed" repeats the group id. It is still unique among pattern ids.
            bleed.Patterns.Add(new Pattern("bleed", "Black in a dim room", PatternKind.Solid, Color.Black, "Dim the room, set brightness to maximum and look straight at the screen. Light leaking at the edges or corners is backlight bleed."));
            list.Add(bleed);

            var uniformity = new TestGroup();
            uniformity.Id = "uniformity"; uniformity.Title = "Uniformity"; uniformity.Short = "Uneven brightness";
            uniformity.Glyph = "\uE9D2";
            uniformity.What = "Grey 25%, 50% and 75% fields show clouding, dark corners and tinted areas.";
            uniformity.Question = "Did you see darker areas, clouds, bands or tinted patches on the grey screens?";
            uniformity.QuestionNote = "Small differences at the very edges are normal on most screens.";
            uniformity.PassText = "Brightness and colour look even.";
            uniformity.ProblemText = "Brightness or colour is uneven (clouding, dark corners or bands).";
            // The values 64, 128 and 191 out of 255 are about 25%, 50% and 75%.
            uniformity.Patterns.Add(new Pattern("grey25", "Grey 25%", PatternKind.Solid, Grey(64), "The whole screen should look like one even shade. Look for darker corners, clouds or vertical bands."));
            uniformity.Patterns.Add(new Pattern("grey50u", "Grey 50%", PatternKind.Solid, Grey(128), "Look for clouds, a dirty-looking pattern or tinted areas."));
            uniformity.Patterns.Add(new Pattern("grey75", "Grey 75%", PatternKind.Solid, Grey(191), "Look for darker corners and a pink or green tint in parts of the screen."));
            list.Add(uniformity);

            var gradients = new TestGroup();
            gradients.Id = "gradients"; gradients.Title = "Gradients & banding"; gradients.Short = "Banding";
            gradients.Glyph = "\uE9D2";
            gradients.What = "Smooth grey and colour ramps reveal banding and colour depth problems.";
            gradients.Question = "Did you see clear stripes or steps (banding) in the gradients?";
            gradients.QuestionNote = "Faint steps are normal on many laptop screens; strong bands or colour blotches are not.";
            gradients.PassText = "Gradients look smooth.";
            gradients.ProblemText = "Visible banding. Common on 6-bit panels; turn off colour enhancement or dynamic contrast and check the colour depth setting of your graphics driver.";
            // Non-solid kinds receive Color.Empty instead of a colour. The three ramps cover grey,
            // colour, and the extreme dark and bright ends.
            gradients.Patterns.Add(new Pattern("ramp", "Grey gradient", PatternKind.GreyRamp, Color.Empty, "The ramp should look smooth from black to white. Visible stripes are banding."));
            gradients.Patterns.Add(new Pattern("rgb", "Colour gradients", PatternKind.RgbRamps, Color.Empty, "Each colour ramp should be smooth, without steps or colour blotches."));
            // This hint says faint, even steps are expected, so only wide uneven bands or blotches
            // count as a problem.
            gradients.Patterns.Add(new Pattern("darkbright", "Dark and bright gradients", PatternKind.DarkBrightRamps, Color.Empty, "Faint, evenly spaced steps are normal in these very dark and very bright ramps; wide uneven bands or colour blotches are banding."));
            list.Add(gradients);

            var levels = new TestGroup();
            levels.Id = "levels"; levels.Title = "Black & white levels"; levels.Short = "Lost shadow detail";
            levels.Glyph = "\uE713";
            levels.What = "Near-black and near-white steps plus a gamma chart.";
            levels.Question = "Could you see squares 1–5 on both the dark and the bright screen?";
            levels.QuestionNote = "Most good screens show at least squares 1–5 on both.";
            // Here the question is worded so that yes is the good answer ("Could you see squares
            // 1–5"). This is the only group that sets YesIsProblem, and it sets it to false.
            levels.YesIsProblem = false;
            levels.PassText = "Shadow and highlight detail is visible.";
            levels.ProblemText = "Dark or bright detail is lost (crushed blacks or clipped whites). Try other brightness, contrast or picture-mode settings.";
            levels.Patterns.Add(new Pattern("blacklevel", "Near-black steps", PatternKind.BlackLevels, Color.Empty, "Squares 1–5 should stand out from the black. If not, dark detail is crushed."));
            levels.Patterns.Add(new Pattern("whitelevel", "Near-white steps", PatternKind.WhiteLevels, Color.Empty, "Squares 1–5 should stand out from the white. If not, bright detail is clipped."));
            // The gamma chart is the third pattern of this group, and its hint names 2.2 as the
            // target.
            levels.Patterns.Add(new Pattern("gamma", "Gamma chart", PatternKind.GammaChart, Color.Empty, "Step back and squint: the patch that blends into the stripes shows your gamma. 2.2 is the Windows standard."));
            list.Add(levels);

            var sharp = new TestGroup();
            sharp.Id = "sharpness"; sharp.Title = "Sharpness & text"; sharp.Short = "Blurry image";
            sharp.Glyph = "\uE946";
            sharp.What = "1-pixel lines, checkerboards, an edge frame and small text.";
            sharp.Question = "Did lines or text look blurry, wavy or colour-fringed?";
            // This note links crisp 1-pixel lines to the native resolution. The problem text
            // likewise advises switching to it.
            sharp.QuestionNote = "At the native resolution every 1-pixel line should be crisp.";
            sharp.PassText = "Lines and text look sharp.";
            sharp.ProblemText = "Lines or text look soft or fringed. Use the native resolution, and on TVs turn off overscan and sharpness.";
            sharp.Patterns.Add(new Pattern("lines", "Fine lines", PatternKind.FineLines, Color.Empty, "Every line should be crisp and the checkerboards an even grey. The thin white frame should be visible on all four edges."));
            sharp.Patterns.Add(new Pattern("text", "Small text", PatternKind.SmallText, Color.Empty, "Text should be crisp at every size, without blur or colour fringes."));
            list.Add(sharp);

            var motion = new TestGroup();
            motion.Id = "motion"; motion.Title = "Motion & refresh rate"; motion.Short = "Motion blur";
            motion.Glyph = "\uE768";
            motion.What = "Objects moving in step with the refresh rate show ghosting, smearing and skipped frames.";
            motion.Question = "Did the moving objects leave long smears, ghost copies or stutter?";
            motion.QuestionNote = "Some blur is normal on 60 Hz screens; long trails or ghost copies are not.";
            // Only this group sets MotionIntro.
            motion.MotionIntro = true;
            motion.PassText = "Motion looks clean.";
            motion.ProblemText = "Visible smearing, ghosting or stutter. Try the monitor's overdrive / response time setting, or a higher refresh rate.";
            // The motion group has one pattern, and it is the only pattern of kind Motion.
            motion.Patterns.Add(new Pattern("motion", "Moving objects", PatternKind.Motion, Color.Empty, "Follow the objects with your eyes. Long smears or ghost copies are ghosting; uneven jumps are stutter."));
            list.Add(motion);

            var angles = new TestGroup();
            angles.Id = "angles"; angles.Title = "Viewing angles"; angles.Short = "Colour shift";
            // This Glyph value is the same as the pixels group's, just as uniformity and gradients
            // share one.
            angles.Glyph = "\uE7F4";
            angles.What = "Colour and grey patches to check from the side, above and below.";
            angles.Question = "Did colours change strongly or invert when you looked from an angle?";
            angles.QuestionNote = "IPS and OLED screens change little; TN screens change a lot from below.";
            angles.PassText = "Colours stay stable at an angle.";
            // Unlike the other groups' problem texts, this one says the result is not a defect.
            angles.ProblemText = "Colours shift strongly at an angle — typical of TN panels, not a defect.";
            angles.Patterns.Add(new Pattern("angles", "Colour patches", PatternKind.ViewingAngles, Color.Empty, "Look from the left, right, above and below. Colours and contrast should stay similar."));
            list.Add(angles);

            return list;
        }

        /// <summary>
        /// Build runs once, when TestCatalog is first initialised, so every caller sees the same
        /// group and pattern objects.
        /// </summary>
        static readonly List<TestGroup> groups = Build();
        /// <summary>
        /// Returns the list built at start-up, typed as IList, instead of a copy.
        /// </summary>
        public static IList<TestGroup> Groups { get { return groups; } }

        public static TestGroup Find(string id)
        {
            foreach (TestGroup g in groups)
            {
                // Ids are compared with ordinal, case-sensitive equality, so "Pixels" does not
                // find "pixels". An unknown or null id returns null.
                if (g.Id == id) return g;
            }
            return null;
        }

        public static int PatternCount
        {
            get
            {
                int n = 0;
                // With the groups above, this sums 6 + 1 + 3 + 3 + 3 + 2 + 1 + 1 = 20 patterns.
                // The total is recounted on each read.
                foreach (TestGroup g in groups) n += g.Patterns.Count;
                return n;
            }
        }
    }
}
