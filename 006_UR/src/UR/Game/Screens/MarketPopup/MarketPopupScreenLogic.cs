using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MarketPopup
{
    // The offer list under the card — game Jq(). The host (MarketScreen) owns the
    // offers-list construction, the BUY/SEND dispatch through the robust log_in guard,
    // the alerts and the page boards; this popup owns the snapshots and the server pagination.
    public interface IMarketPopupActions
    {
        /// <summary>
        /// Every action takes a completion callback, so the popup can refresh once the host has
        /// finished.
        /// </summary>
        void CancelSale(MarketOffer o, Action done);
        void BuyOffer(MarketOffer o, Action done);
        /// <summary>
        /// The name and price go with the cede; the data side exposes MinCedePricePerCopy as the
        /// lower bound per copy.
        /// </summary>
        void CedeSale(MarketOffer o, string name, long price, Action done);
        void RefreshSalesDots();
        void ShowProfile(Player p);
        void OpenSitePage(string path);
        void Alert(string titleKey, string text);
    }

    // The data source — the MarketScreen view-model, which owns the provider and Data.
    public interface IMarketPopupData
    {
        /// <summary>
        /// The bool in each page callback comes back with the page; the search string narrows the
        /// server query.
        /// </summary>
        void LoadMySales(int page, Action<List<MarketOffer>, bool> done, string search);
        void LoadPrivateSales(int page, Action<List<MarketOffer>, bool> done, string search);
        void GetSalesHistory(int page, Action<List<MarketOffer>, bool> done);
        void GetPurchasesHistory(int page, Action<List<MarketOffer>, bool> done);
        /// <summary>
        /// This loads one server page: page and perPage set the slice, and the three filters mirror
        /// the properties below.
        /// </summary>
        void LoadOffers(CardInMarket card, Action<List<MarketOffer>> done, int page, int perPage,
            string stateFilter, string saleKind, bool hideNegotiable);
        void GetCedeCandidates(MarketOffer o, Action<List<MarketHandler.CedeCandidate>> done);
        string OffersStateFilter { get; }     // the "my investments" place filter
        /// <summary>
        /// Null means there is no sale-kind filter.
        /// </summary>
        string SaleKind { get; }              // "public" / "private" / null
        bool HideNegotiable { get; }
        string ActiveEditionName { get; }     // book title of the chosen edition
        /// <summary>
        /// Offers are matched against the chosen edition on the client side, in addition to the
        /// server filters.
        /// </summary>
        bool OfferMatchesEdition(MarketOffer o);
        int SiteOfferCount(CardInMarket card);
        /// <summary>
        /// This re-sorts merged offers into the server's order, so paging stays consistent after a
        /// local merge.
        /// </summary>
        IEnumerable<MarketOffer> InServerOrder(IEnumerable<MarketOffer> offers);
        bool NegotiationOpen { get; }
        /// <summary>
        /// This is a per-copy floor, so a multi-copy cede price has to be checked against it
        /// multiplied by the copy count.
        /// </summary>
        long MinCedePricePerCopy { get; }
        long MaxSalePrice { get; }
        int NbDaysExpirationSales { get; }
    }

    // What changed — the host re-renders the matching slice.
    [Flags]
    public enum MarketPopupChange
    {
        /// <summary>
        /// The bits can be combined, so the host re-renders each slice whose bit is set.
        /// </summary>
        None = 0,
        Head = 1 << 0,
        List = 1 << 1,
        CardOffers = 1 << 2,
        CardOffersRows = 1 << 3,
        Cede = 1 << 4,
        /// <summary>
        /// This asks the host to clear the search field, separately from re-rendering the list.
        /// </summary>
        SearchReset = 1 << 5,
    }
}
