using System.Collections.Generic;

namespace LanmeLio.DisplayTester
{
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
