namespace UR.Game.Screens.ShopPackInfo {
    public enum PackInfoMode {
        Pack,
        Promo,
        Skin
    }

    [System.Flags]
    public enum ShopPackInfoChange {
        None = 0,
        Site = 1 << 0,
        SkinSite = 1 << 1,
        Opened = 1 << 2,
        OpenedQuiet = 1 << 3,
        Purchase = 1 << 4,
        Potentials = 1 << 5,
        // Promo-only surfaces (Pack and Skin ignore them):
        PromoSite = 1 << 6
    }

    /// <summary>
    /// Data the pack info screen reads from the game, plus the purchase calls it makes.
    /// </summary>
    public interface IShopPackInfoData {
        // Null while the player's credits are not known.
        long? Credits { get; }

        /// <summary>
        /// Random numbers come from the host rather than the screen's own generator.
        /// </summary>
        int RandomRange(int min, int max);

        /// <summary>
        /// Quantity and clan list go with the pack in one call.
        /// </summary>
        void BuyPack(CardsPack pack, int qty, System.Collections.Generic.List<Clan> clans);

        void OpenPromoGauge();
        void OpenChromaflux();
    }
}
