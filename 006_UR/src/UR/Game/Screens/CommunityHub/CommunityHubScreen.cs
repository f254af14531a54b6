namespace UR.Game.Screens.CommunityHub {
    /// <summary>One card of the hub's Play column.</summary>
    public sealed class CommunityActionEntry {
        public CommunityAction Id;
        public string Icon;
        public string Label;
        /// <summary>
        /// When set, Label is shown as written instead of being used as a dictionary key.
        /// </summary>
        public bool LabelIsLiteral;
    }

    /// <summary>One dashboard row: the dictionary key and the count it carries.</summary>
    public sealed class NetworkRow {
        public NetworkFilter Filter;
        public string LabelKey;
        /// <summary>
        /// Value is the count that sits next to the label in the row.
        /// </summary>
        public int Value;
    }

    public sealed class CommunityHubCaps {
        public bool WebLight;
    }
}
