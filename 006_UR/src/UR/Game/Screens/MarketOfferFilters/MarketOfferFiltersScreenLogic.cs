using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MarketOfferFilters
{
    public interface IMarketOfferFiltersData
    {
        List<string> UnlockedSkins { get; }
        string SearchText { get; }
        bool LotsOpen { get; }
        void LoadFormats(Action<List<DeckFormat>> done);
        DeckFormat NoRestrictions();
        /// <summary>
        /// A true result keeps the card out of the list under that format.
        /// </summary>
        bool FormatExcludes(DeckFormat format, CardInMarket card);
        bool IsBoosted(int cardId);
        /// <summary>
        /// This is nullable: null means the amount is not known, which is different from a balance
        /// of zero.
        /// </summary>
        long? PlayerClintz { get; }
        // The opaque serialized filters (Compute read via MarketFiltersScreen). The screen
        // stores + clears it on Reset; the data layer parses it and applies it to the list.
        string SavedFilters { get; set; }
    }

    /// <summary>
    /// The host applies the filters; the filter view-model only decides when that should happen.
    /// </summary>
    public interface IMarketOfferFiltersHost
    {
        void ApplyFilters();
        /// <summary>
        /// A full refetch is needed here, because re-filtering the cached list would still show the
        /// removed offers.
        /// </summary>
        void Reload();                // a soon-to-end buy removed the card's offers — refetch
        /// <summary>
        /// This does nothing when the screen is hidden, so the live toggle has no cost off-screen.
        /// </summary>
        void ApplyFiltersIfShown();   // live "only my skins" refresh while the screen is open
    }

    // game_01.js:260440 — the InMarket rarity sequence. SUPER is the Meteora edition extra.
    public struct MarketEditionSpec
    {
        /// <summary>
        /// The edition is described by the rarity, the state string and the extra boolean markers
        /// together.
        /// </summary>
        public RarityConfig.RARITIES Rarity;
        public string State;
        public bool Meteora, Leader, Oculus, Noel, Miss;
    }

    /// <summary>
    /// One bit covers every control, so any change to a filter re-renders the whole control set.
    /// </summary>
    [Flags]
    public enum MarketOfferFiltersChange { None = 0, Controls = 1 << 0 }
}
