using System;
using System.Collections.Generic;

namespace UR.Game.Screens.SalesPopup
{
    // The market calls of the sales popup — the card's offers, the buy and the
    // market refresh once an offer is bought.
    public interface ISalesPopupServices
    {
        /// <summary>
        /// The offers for a single card.
        /// </summary>
        void LoadOffers(Card card, Action<List<MarketOffer>> done);
        /// <summary>
        /// done fires after the buy, and RefreshMarketAfterBuy then brings the market up to date.
        /// </summary>
        void BuyOffer(MarketOffer offer, Action done);
        void RefreshMarketAfterBuy(MarketOffer offer);
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum SalesChange
    {
        /// <summary>
        /// More is set when more offers are appended, not on a full reload.
        /// </summary>
        None   = 0,
        Opened = 1 << 0,
        Offers = 1 << 1,
        More   = 1 << 2,
    }
}
