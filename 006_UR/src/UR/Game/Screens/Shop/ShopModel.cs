namespace UR.Game.Screens.Shop {
    /// <summary>
    /// Views test single bits, so several changes can be reported in one update.
    /// </summary>
    [System.Flags]
    public enum ShopChange {
        None = 0,
        Data = 1 << 0,     // full catalogue replaced
        Section = 1 << 1,  // active tab or its groups
        Pending = 1 << 2,  // a purchase completed
        Popups = 1 << 3,
        Loading = 1 << 4,
        /// <summary>
        /// All is the five bits above OR-ed together (1+2+4+8+16 = 31); a new flag must be added to
        /// it by hand.
        /// </summary>
        All = 0x1F
    }

    public enum ShopSection {
        Packs,
        Credits,
        Singles
    }
}
