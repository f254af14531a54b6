using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.MarketHistory {
    /// One history row with its direction — Sale (I sold) vs Buy (I bought).
    public sealed class MarketHistoryRow {
        public MarketOffer O;
        public bool Sale;
    }

    /// Market history page: kind tab over both sides, sortable table, load-more.
    /// The source delivers a page a call and says if there is more.
    public sealed class MarketHistoryPresenter : IDisposable {
        private readonly IMarketHistoryData data;
        private readonly List<MarketHistoryRow> rows = new List<MarketHistoryRow>();
        private int buyPage, sellPage;
        private bool buyMore, sellMore;
        private int listGen;

        public MarketHistoryPresenter(IMarketHistoryData data) {
            this.data = data ?? throw new ArgumentNullException("data");
        }

        public event System.Action<MarketHistoryChange> Changed;
        public MarketHistoryKind Kind { get; private set; }
        public IReadOnlyList<MarketHistoryRow> Rows { get { return rows; } }
        public MarketHistoryCol SortCol { get; private set; } = MarketHistoryCol.Date;
        public bool SortDesc { get; private set; } = true;

        /// pull the list for the current kind from page 0 (a kind switch reloads)
        public void Reload() {
            // A reload starts both sides at page 0 with no rows; Raise(Tabs) goes out before the
            // first page request so the view repaints the tab strip first.
            rows.Clear(); buyPage = sellPage = 0;
            listGen++;
            // Outside the Sales and Purchases tabs both sides are flagged as having more, so the
            // first LoadNext asks each side for page 0.
            buyMore = sellMore = Kind != MarketHistoryKind.Sales && Kind != MarketHistoryKind.Purchases;
            if (Kind == MarketHistoryKind.Purchases) buyMore = true;
            if (Kind == MarketHistoryKind.Sales) sellMore = true;
            Raise(MarketHistoryChange.Tabs);
            LoadNext();
        }
        public void SelectKind(MarketHistoryKind k) {
            if (Kind == k) return;
            Kind = k;
            Reload();
        }

        /// one page per side that still has more (buy side = purchases, sell side = sales)
        public void LoadNext() {
            Raise(MarketHistoryChange.Loading);
            int pending = 0;
            int gen = listGen;
            // Table is raised once per LoadNext, after the last pending callback. If the source
            // answers synchronously, the first callback can bring pending to 0 before the second
            // request is counted, and Table is then raised more than once.
            Action finish = () => { if (--pending == 0) Raise(MarketHistoryChange.Table); };
            if (Kind != MarketHistoryKind.Sales && buyMore) {
                pending++;
                // The page number is claimed before the request goes out, so a second LoadNext
                // before the reply asks for the next page, not the same one.
                int p = buyPage++;
                data.GetPurchases(p, (list, hasMore) => {
                    // A reply for a kind or reload the user has since left is dropped.
                    if (gen != listGen) return;
                    // A null list adds no rows, but hasMore is still taken from the reply.
                    if (list != null) rows.AddRange(list.Select(o => new MarketHistoryRow { O = o, Sale = false }));
                    buyMore = hasMore; finish();
                });
            }
            if (Kind != MarketHistoryKind.Purchases && sellMore) {
                pending++;
                int p = sellPage++;
                data.GetSales(p, (list, hasMore) => {
                    if (gen != listGen) return;
                    if (list != null) rows.AddRange(list.Select(o => new MarketHistoryRow { O = o, Sale = true }));
                    sellMore = hasMore; finish();
                });
            }
            // With no side left to pull, no callback will ever raise Table, so it is raised here
            // to close the Loading state.
            if (pending == 0) Raise(MarketHistoryChange.Table);   // nothing left to pull
        }
        public bool CanLoadMore { get { return (Kind != MarketHistoryKind.Sales && buyMore) || (Kind != MarketHistoryKind.Purchases && sellMore); } }

        /// The sortable headers: the same column flips the direction; a new column starts descending for
        /// Date, Price and Level and ascending otherwise.
        public void SortBy(MarketHistoryCol col) {
            if (SortCol == col) SortDesc = !SortDesc;
            else { SortCol = col; SortDesc = col == MarketHistoryCol.Date || col == MarketHistoryCol.Price || col == MarketHistoryCol.Level; }
            Raise(MarketHistoryChange.Table);
        }
        /// <summary>
        /// Rows are appended page by page, so they are in arrival order; callers needing the chosen
        /// order read this rather than Rows.
        /// </summary>
        public IEnumerable<MarketHistoryRow> Sorted() {
            Func<MarketHistoryRow, IComparable> key;
            switch (SortCol) {
                // A missing card or clan sorts as an empty name, which places it first when
                // ascending.
                case MarketHistoryCol.Clan: key = r => (r.O.Card != null && r.O.Card.Clan != null) ? r.O.Card.Clan.Name : ""; break;
                case MarketHistoryCol.Rarity: key = r => r.O.Card != null ? (int)r.O.Card.Rarity : 0; break;
                case MarketHistoryCol.Name: key = r => r.O.Card != null ? r.O.Card.Name : ""; break;
                case MarketHistoryCol.Level: key = r => r.O.Level; break;
                case MarketHistoryCol.Price: key = r => r.O.Price; break;
                default: key = r => r.O.SaleTime; break;
            }
            return SortDesc ? rows.OrderByDescending(key) : rows.OrderBy(key);
        }

        /// the sprite name for a rarity tier
        public static string RaritySprite(RarityConfig.RARITIES r) {
            switch (r) {
                case RarityConfig.RARITIES.Common: return "common";
                case RarityConfig.RARITIES.Uncommon: return "uncommon";
                case RarityConfig.RARITIES.Rare: return "rare";
                case RarityConfig.RARITIES.Legendary: return "legendary";
                case RarityConfig.RARITIES.Collector: return "collector";
                default: return null;
            }
        }
        /// the sprite name for a stat effect state (prism/savage/rampage/immortal/metal), flavored by the collector flag
        public static string StateSprite(string state, bool collector) {
            switch (state ?? "") {
                case "p": return collector ? "golden" : "prismatic";
                case "s": return collector ? "goldensavage" : "savage";
                case "rp": return "rampage";
                case "i": return "immortal";
                case "m1": return "sapphire";
                case "m2": return "frost";
                case "m3": return "wonder";
                default: return null;
            }
        }
        /// <summary>
        /// Only the date part of d is compared; data.Today is compared as given.
        /// </summary>
        public MarketHistoryWhen When(DateTime d) {
            var today = data.Today;
            if (d.Date == today) return MarketHistoryWhen.Today;
            if (d.Date == today.AddDays(-1)) return MarketHistoryWhen.Yesterday;
            return MarketHistoryWhen.Date;
        }

        public string Snapshot() {
            var s = new System.Text.StringBuilder();
            s.Append("kind=").Append(Kind).Append(";sort=").Append(SortCol).Append(SortDesc ? "-" : "+");
            s.Append(";pages=").Append(buyPage).Append('/').Append(sellPage).Append(";more=").Append(CanLoadMore);
            s.Append(";rows=").Append(rows.Count);
            return s.ToString();
        }
        private void Raise(MarketHistoryChange c) { var e = Changed; if (e != null) e(c); }
        public void Dispose() { Changed = null; }
    }
}
