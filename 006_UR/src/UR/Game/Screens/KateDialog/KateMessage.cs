namespace UR.Game.Screens.KateDialog {
    /// A message: a title line and a body line.
    public sealed class KateMessage {
        public string Title;
        public string Text;
        public KateMessage(string title, string text) { Title = title; Text = text; }
    }

    /// One chat line for a painter: whether it is mine, the sender label, title and body;
    /// TextIsKey marks a body that is a catalog key.
    public sealed class KateLine {
        public bool Me;
        public string Sender;
        public string Title;
        public string Text;
        /// <summary>
        /// When true, Text holds a catalog key rather than display text.
        /// </summary>
        public bool TextIsKey;
    }
}
