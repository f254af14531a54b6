/*
 * Declares the market history screen's data seam, which fetches purchases and sales a page at a
 * time through callbacks, plus enums naming its tabs, table columns, date labels and change
 * signals.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MarketHistory
{
    public interface IMarketHistoryData
    {
        void GetPurchases(int page, Action<List<MarketOffer>, bool> done);
        void GetSales(int page, Action<List<MarketOffer>, bool> done);
        DateTime Today { get; }
    }

    public enum MarketHistoryKind { All, Purchases, Sales }
    public enum MarketHistoryCol { Clan, Rarity, Name, Level, Price, Date }
    public enum MarketHistoryWhen { None, Today, Yesterday, Date }

    /// <summary>
    /// Values are distinct bits, so they combine: Tabs | Table gives 5 and signals both slices in
    /// one change.
    /// </summary>
    [Flags]
    public enum MarketHistoryChange { None = 0, Tabs = 1 << 0, Loading = 1 << 1, Table = 1 << 2 }
}
