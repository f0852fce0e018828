using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>How a row, chip or notice reads: its colour, not its words.</summary>
    internal enum Tone { Neutral, Info, Good, Warn, Bad }

    internal enum ButtonKind { Primary, Secondary, Link }

    /// <summary>The two colours of a program's gradient mark.</summary>
    internal sealed class MarkStyle
    {
        public static readonly MarkStyle Display = new MarkStyle(Color.FromArgb(99, 102, 241), Color.FromArgb(56, 189, 248));

        private MarkStyle(Color from, Color to) { From = from; To = to; }

        public Color From { get; private set; }
        public Color To { get; private set; }
    }

    internal static class Palette
    {
        public static readonly Color Text = Color.FromArgb(31, 36, 48);
        public static readonly Color Muted = Color.FromArgb(91, 100, 117);
        public static readonly Color Faint = Color.FromArgb(150, 158, 173);
        public static readonly Color Card = Color.White;
        public static readonly Color Hover = Color.FromArgb(245, 246, 250);
        public static readonly Color Border = Color.FromArgb(227, 230, 237);
        public static readonly Color Page = Color.FromArgb(243, 244, 248);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenDark = Color.FromArgb(21, 128, 61);
        public static readonly Color Track = Color.FromArgb(236, 238, 243);

        /// <summary>Text and strong marks in the tone.</summary>
        public static Color Fore(Tone t)
        {
            switch (t)
            {
                case Tone.Info: return Color.FromArgb(37, 99, 235);
                case Tone.Good: return GreenDark;
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Color.FromArgb(220, 38, 38);
                default: return Muted;
            }
        }

        /// <summary>The light fill behind text in the tone.</summary>
        public static Color Back(Tone t)
        {
            switch (t)
            {
                case Tone.Info: return Color.FromArgb(232, 240, 254);
                case Tone.Good: return Color.FromArgb(231, 246, 236);
                case Tone.Warn: return Color.FromArgb(254, 243, 226);
                case Tone.Bad: return Color.FromArgb(253, 236, 236);
                default: return Track;
            }
        }
    }

    /// <summary>Sizes and fonts for one DPI. Everything is designed at 96 dpi in pixels and scaled
    /// here, so a window looks the same at every scaling.</summary>
    internal sealed class Theme : IDisposable
    {
        public Theme(int dpi)
        {
            Dpi = dpi <= 0 ? 96 : dpi;
            Scale = Dpi / 96f;
            CardTitle = Px("Segoe UI Semibold", 16, FontStyle.Regular);
            Body = Px("Segoe UI", 14, FontStyle.Regular);
            BodyBold = Px("Segoe UI Semibold", 14, FontStyle.Regular);
            Small = Px("Segoe UI", 12.5f, FontStyle.Regular);
            SmallBold = Px("Segoe UI Semibold", 12, FontStyle.Regular);
            Label = Px("Segoe UI Semibold", 11.5f, FontStyle.Regular);
            Button = Px("Segoe UI Semibold", 14, FontStyle.Regular);
        }

        public int Dpi { get; private set; }
        public float Scale { get; private set; }

        public Font CardTitle { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Label { get; private set; }
        public Font Button { get; private set; }

        /// <summary>Design pixels to device pixels, rounded.</summary>
        public int S(int px) { return (int)Math.Round(px * Scale); }
        public float F(float px) { return px * Scale; }

        private Font Px(string family, float px, FontStyle style)
        {
            return new Font(family, F(px), style, GraphicsUnit.Pixel);
        }

        public void Dispose()
        {
            CardTitle.Dispose(); Body.Dispose(); BodyBold.Dispose(); Small.Dispose();
            SmallBold.Dispose(); Label.Dispose(); Button.Dispose();
        }
    }
}
