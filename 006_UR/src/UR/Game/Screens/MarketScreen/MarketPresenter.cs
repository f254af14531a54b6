using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UR.Game.Screens.MarketScreen
{
    /// <summary>State and rules of the market screen: the search, the hold-up display,
    /// the chooser of own copies to sell and the sale basket. Every value is read
    /// through <see cref="IMarketServices"/>.</summary>
    public sealed class MarketPresenter : System.IDisposable
    {
        public const int CardsPerPage = 10;
        /// <summary>One page of the own-copies grid.</summary>
        public const int SellPerPage = 40;
        /// <summary>
        /// 1.25% tax on every type except a sale to Kate, despite the name.
        /// </summary>
        public const float KateTax = 0.0125f;

        /// <summary>The chooser's sort keys.</summary>
        public enum SellSortKey { Name, Qty, Clan, Rarity, Level, Price }

        private readonly IMarketServices s;
        private bool searchLogged;
        private List<MarketBasketLine> pendingSale;

        public event Action<MarketChange> Changed;

        /// <summary>The last search text, starting empty.</summary>
        public string LastSearch { get; private set; } = "";
        public List<CardInMarket> Cards { get; private set; } = new List<CardInMarket>();
        public List<CardInMarket> Filtered { get; private set; } = new List<CardInMarket>();

        // The own-copies chooser. Page is zero-based.
        public string SellQuery { get; private set; } = "";
        /// <summary>-1 shows every card.</summary>
        public int SellRarity { get; private set; } = -1;
        public string SellEdition { get; private set; } = "";    // "", "default", "parallel"
        private readonly HashSet<int> sellOpenRows = new HashSet<int>();

        // The consignment basket. The unique fields feed "use the same price
        // for all cards".
        private readonly List<MarketBasketLine> basket = new List<MarketBasketLine>();
        public IReadOnlyList<MarketBasketLine> Basket => basket;
        public MarketSellType BasketType { get; private set; }
        public string BasketTarget { get; private set; } = "";
        public bool BasketUnique { get; private set; }
        public string BasketUniquePrice { get; private set; } = "";
        public bool BasketOpen { get; private set; }
        /// <summary>In flight: no second post.</summary>
        public bool Selling { get; private set; }

        public MarketPresenter(IMarketServices services)
        {
            s = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// Dropping every handler keeps the presenter from keeping subscribers alive.
        /// </summary>
        public void Dispose() => Changed = null;

        private void Raise(MarketChange c) => Changed?.Invoke(c);

        // ---- Entering the screen -------------------------------------------------

        public void CheckFirstVisit()
        {
            if (s.FaqSeen) return;
            // Shown before it is marked seen.
            s.ShowFaq();
            s.MarkFaqSeen();
        }

        public void ClearStaleHoldUpCheck()
        {
            // Clears the checked mark only once the hold-up has ended.
            if (!s.HoldUp.Active) s.ClearHoldUpCheck();
        }

        // ---- Hold-up -------------------------------------------------------------

        /// <summary>The pending clubs and the index the next button advances.</summary>
        public List<Club> HoldUpClubs { get; private set; }
        public int HoldUpIndex { get; private set; }

        /// <summary>The ticker's last shown value. Unset reads as 0.</summary>
        public long HoldUpShownValue { get; private set; }

        /// <summary>The ticker's step: from 0 the first time, otherwise from the last
        /// shown value, to the current hold-up value, which is stored as shown.</summary>
        public void StepHoldUp(bool first, out long from, out long to)
        {
            to = HoldUpValue();
            from = first ? 0L : HoldUpShownValue;
            // Stored so the next step starts where this one ended.
            HoldUpShownValue = to;
        }

        public Club HoldUpClub =>
            HoldUpClubs != null && HoldUpClubs.Count > 0 ? HoldUpClubs[HoldUpIndex] : null;

        /// <summary>Loads the pending clubs. False when there is nothing pending.</summary>
        public bool RefreshHoldUp()
        {
            MarketHoldUp h = s.HoldUp;
            // A missing, inactive or empty hold-up leaves the previous clubs as they are.
            if (h == null || !h.Active || h.ClubIds == null || h.ClubIds.Count == 0)
            {
                return false;
            }
            // The load is asynchronous: true only means it was started; the clubs and the index
            // change in the callback, which raises HoldUp.
            s.LoadHoldUpClubs(h.ClubIds, clubs =>
            {
                HoldUpClubs = clubs;
                HoldUpIndex = 0;
                Raise(MarketChange.HoldUp);
            });
            return true;
        }

        /// <summary>baseClintz * (elapsed/duration), truncated.</summary>
        public long HoldUpValue()
        {
            MarketHoldUp h = s.HoldUp;
            // A window of zero or fewer days pays the full base value at once.
            long duration = h.DurationDays * 60L * 60L * 24L;
            return duration <= 0
                ? h.BaseClintz
                : (long)(h.BaseClintz * ((float)(s.Now - h.StartTime) / duration));
        }

        public long HoldUpEnd => s.HoldUp.StartTime + s.HoldUp.DurationDays * 86400L;

        /// <summary>Fraction of the window already run, clamped to 0..1, or 0 when unset.</summary>
        public float HoldUpElapsed01()
        {
            long duration = s.HoldUp.DurationDays * 86400L;
            if (duration <= 0) return 0f;
            // Before the start the fraction is clamped to 0, after the end to 1.
            float r = (float)(s.Now - s.HoldUp.StartTime) / duration;
            return r < 0f ? 0f : (r > 1f ? 1f : r);
        }

        /// <summary>Moves to the next pending club, wrapping.</summary>
        public void AdvanceHoldUp()
        {
            if (HoldUpClubs != null && HoldUpClubs.Count > 1)
            {
                // Stays in 0..Count-1. With a single club the index never moves.
                HoldUpIndex = (HoldUpIndex + 1) % HoldUpClubs.Count;
            }
        }

        /// <summary>Marks the hold-up as checked and shows the current club.</summary>
        public void OpenHoldUpClub()
        {
            s.MarkHoldUpChecked();
            if (HoldUpClubs != null && HoldUpClubs.Count > 0)
            {
                s.ShowClub(HoldUpClubs[HoldUpIndex]);
            }
        }

        // ---- The clan selector ---------------------------------------------------

        public Clan CurrentClan { get; private set; }

        /// <summary>Returns true when the selection changed.</summary>
        public bool SetClan(Clan clan, bool force)
        {
            // Reference comparison: an equal clan held in a different object still counts as a
            // change.
            if (ReferenceEquals(CurrentClan, clan) && !force) return false;
            CurrentClan = clan;
            return true;
        }

        public void ClearClan() => CurrentClan = null;

        /// <summary>The index of the current clan in the list, 0 when it is absent.</summary>
        public int ClanIndex(IList<Clan> clans)
        {
            int index = 0;
            for (int i = 0; i < clans.Count; i++)
            {
                // Compares by ID, not reference; on repeated IDs the last match wins.
                if (CurrentClan != null && CurrentClan.ID == clans[i].ID) index = i;
            }
            return index;
        }

        // ---- The query -----------------------------------------------------------

        /// <summary>A fresh visit logs Search once; a repeat of the same text does nothing.
        /// Returns true when the list must reload.</summary>
        public bool Search(string text)
        {
            // Throws when text is null. Equal text leaves the list as it is.
            if (LastSearch.Equals(text)) return false;
            LastSearch = text;
            // Search is logged once per visit until ResetVisit clears the flag.
            if (!searchLogged)
            {
                searchLogged = true;
                s.LogSearch();
            }
            return true;
        }

        /// <summary>The site's page indicator, zero-based.</summary>
        public int SitePage { get; private set; }

        public void ResetVisit() => searchLogged = false;

        public void SetCards(List<CardInMarket> cards) => Cards = cards;
        public void SetFiltered(List<CardInMarket> cards) => Filtered = cards;
        public void SetSitePage(int page) => SitePage = page;

        /// <summary>Clamps the page to the filtered list and returns the page count.</summary>
        public int ClampSitePage()
        {
            // Integer ceiling. Example: 21 filtered cards make 3 pages; an empty list keeps 1
            // page.
            int pages = Math.Max(1, (Filtered.Count + CardsPerPage - 1) / CardsPerPage);
            SitePage = Math.Max(0, Math.Min(SitePage, pages - 1));
            return pages;
        }

        // ---- Own-copies chooser ------------------------------------------------

        public bool SellMode { get; private set; }
        public int SellPage { get; private set; }                // zero-based

        /// <summary>Only the cards owned two or more times.</summary>
        public bool SellDoublesOnly { get; private set; }
        public int SellClanId { get; private set; }
        public int SellMaxLevel { get; private set; }            // 0 all
        public int SellKind { get; private set; }                // 0 all 1 leader 2 noel 3 miss 4 meteora
        public int SellArtistId { get; private set; }
        public bool SellBoostedOnly { get; private set; }

        public bool SetSellMode(bool on)
        {
            if (on == SellMode) return false;
            SellMode = on;
            return true;
        }

        public void ResetSellMode() => SellMode = false;

        public SellSortKey SellSort { get; private set; }
        public bool SellSortDesc { get; private set; }

        /// <summary>A fresh filter starts at page one.</summary>
        public void SetSellQuery(string text)
        {
            SellQuery = (text ?? "").Trim();
            SellPage = 0;
            Raise(MarketChange.SellList);
        }

        /// <summary>-1 is the grid's All.</summary>
        public void SetSellRarity(int rarity)
        {
            SellRarity = rarity;
            SellPage = 0;
            Raise(MarketChange.SellList);
        }

        /// <summary>Toggles the doubles filter and starts at page one.</summary>
        public void ToggleDoublesOnly()
        {
            SellDoublesOnly = !SellDoublesOnly;
            SellPage = 0;
            Raise(MarketChange.SellList);
        }

        public void SetSellClan(int clanId) { SellClanId = clanId; SellFiltersChanged(); }
        public void SetSellMaxLevel(int level) { SellMaxLevel = level; SellFiltersChanged(); }
        public void SetSellEdition(string state) { SellEdition = state ?? ""; SellFiltersChanged(); }
        public void SetSellKind(int kind) { SellKind = kind; SellFiltersChanged(); }
        public void SetSellArtist(int artistId) { SellArtistId = artistId; SellFiltersChanged(); }
        public void ToggleSellBoosted() { SellBoostedOnly = !SellBoostedOnly; SellFiltersChanged(); }

        public void ResetSellFilters()
        {
            SellRarity = -1;
            SellDoublesOnly = SellBoostedOnly = false;
            SellKind = SellArtistId = SellMaxLevel = SellClanId = 0;
            SellEdition = "";
            SellFiltersChanged();
        }

        private void SellFiltersChanged()
        {
            SellPage = 0;
            Raise(MarketChange.SellList);
        }

        /// <summary>Header click: sorted by that field; already-sorted flips the
        /// direction; Name and Clan open ascending, the others descending; the list
        /// goes back to page one.</summary>
        public void SetSellSort(SellSortKey key)
        {
            if (SellSort == key)
            {
                SellSortDesc = !SellSortDesc;
            }
            else
            {
                SellSort = key;
                // Text keys start A to Z; numeric keys start with the highest value.
                SellSortDesc = key != SellSortKey.Name && key != SellSortKey.Clan;
            }
            SellPage = 0;
            Raise(MarketChange.SellList);
        }

        /// <summary>Clicking a copy row opens it; clicking the open row closes it.</summary>
        public bool IsSellRowOpen(int cardId) => sellOpenRows.Contains(cardId);

        public void ToggleSellRow(int cardId)
        {
            // Remove returns false when the row was not open, and then the row is opened.
            if (!sellOpenRows.Remove(cardId)) sellOpenRows.Add(cardId);
            Raise(MarketChange.SellList);
        }

        public void SetSellPage(int page)
        {
            SellPage = page;
            Raise(MarketChange.SellList);
        }

        /// <summary>Asks the list to redraw.</summary>
        public void RefreshSellList() => Raise(MarketChange.SellList);

        /// <summary>Clamps the page to the given count and returns the page count.</summary>
        public int ClampSellPage(int count)
        {
            // Example: 81 cards make 3 pages; 0 cards still make 1 page, so page 0 stays valid.
            int pages = Math.Max(1, (int)Math.Ceiling(count / (float)SellPerPage));
            SellPage = Math.Max(0, Math.Min(SellPage, pages - 1));
            return pages;
        }

        /// <summary>The owned cards the chooser's filters keep, sorted by its key.
        /// Empty when no collection is given.</summary>
        public List<Card> Sellable(IEnumerable<Card> all, Func<Card, string> ability,
            Func<int, bool> isBoosted = null, Func<Card, long> minPrice = null)
        {
            var sellable = new List<Card>();
            if (all == null) return sellable;
            foreach (Card card in all)
            {
                if (card == null || card.CollectionData == null) continue;
                // Cards with no owned copies never show, whatever the filters say.
                if (card.CollectionData.TotalOwned <= 0) continue;
                if (SellRarity >= 0 && (int)card.Rarity != SellRarity) continue;
                // "Only the cards with doubles" selects cards owned two or more times
                if (SellDoublesOnly && card.CollectionData.TotalOwned < 2) continue;
                if (SellClanId > 0 && (card.Clan == null || card.Clan.ID != SellClanId)) continue;
                // The level filter wants LevelMax to equal the chosen level exactly; it is not an
                // upper bound.
                if (SellMaxLevel > 0 && card.LevelMax != SellMaxLevel) continue;
                if (SellArtistId > 0 && (card.Artist == null || card.Artist.ID != SellArtistId)) continue;
                if (SellEdition.Length > 0 && !OwnsEdition(card, SellEdition)) continue;
                if (SellKind == 1 && !card.IsLeader) continue;
                if (SellKind == 2 && !card.IsNoel) continue;
                if (SellKind == 3 && !card.IsMiss) continue;
                if (SellKind == 4 && !card.IsMeteora) continue;
                if (SellBoostedOnly && (isBoosted == null || !isBoosted(card.ID))) continue;
                if (SellQuery.Length > 0)
                {
                    StringComparison c = StringComparison.OrdinalIgnoreCase;
                    // Matches the name, the ability text or the clan name, ignoring case. The
                    // ability delegate must not be null when a query is set.
                    bool hit = (card.Name ?? "").IndexOf(SellQuery, c) >= 0
                        || (ability(card) ?? "").IndexOf(SellQuery, c) >= 0
                        || (card.Clan != null && (card.Clan.Name ?? "").IndexOf(SellQuery, c) >= 0);
                    if (!hit) continue;
                }
                sellable.Add(card);
            }
            return SortSell(sellable, minPrice).ToList();
        }

        // Sorted by the chosen key, then by name
        private IEnumerable<Card> SortSell(List<Card> cards, Func<Card, long> minPrice)
        {
            var sort = StringComparer.OrdinalIgnoreCase;
            switch (SellSort)
            {
                case SellSortKey.Qty:
                    return O(cards, c => c.CollectionData.TotalOwned).ThenBy(c => c.Name, sort);
                case SellSortKey.Clan:
                    return O(cards, c => c.Clan == null ? "" : (c.Clan.Name ?? ""), sort).ThenBy(c => c.Name, sort);
                case SellSortKey.Rarity:
                    return O(cards, c => (int)c.Rarity).ThenBy(c => c.Name, sort);
                case SellSortKey.Level:
                    return O(cards, c => c.LevelMax).ThenBy(c => c.Name, sort);
                case SellSortKey.Price:
                    // minPrice may be null, and then every card sorts as unpriced.
                    return O(cards, c => PriceKey(c, minPrice))
                        .ThenBy(c => c.Name, sort);
            }
            return O(cards, c => c.Name, sort);
        }

        private System.Linq.IOrderedEnumerable<Card> O<T>(List<Card> cards, Func<Card, T> key, System.Collections.Generic.IComparer<T> cmp = null)
        {
            // OrderBy is stable, and the ThenBy by name settles equal keys.
            return SellSortDesc ? cards.OrderByDescending(key, cmp) : cards.OrderBy(key, cmp);
        }

        // A card with no price sorts last in either direction
        private long PriceKey(Card c, Func<Card, long> minPrice)
        {
            long price = minPrice != null ? minPrice(c) : 0L;
            if (price > 0) return price;
            // -1 sits below every real price in descending order, long.MaxValue above every one in
            // ascending order, so unpriced cards end up last either way.
            return SellSortDesc ? -1L : long.MaxValue;
        }

        // The card has the edition at some level in its range.
        private static bool OwnsEdition(Card c, string state)
        {
            // Checks every level from LevelMin to LevelMax inclusive; a card with LevelMin above
            // LevelMax never matches.
            for (int level = c.LevelMin; level <= c.LevelMax; level++)
            {
                if (c.CollectionData.GetOwnedForLevel(level, state) > 0) return true;
            }
            return false;
        }

        // ---- The consignment basket ----------------------------------------------

        // One line per card, level and edition; the line holds its own price and lot flag.
        public void AddToBasket(Card c, int level, string state)
        {
            // Numbered editions never enter the basket.
            if (IsNumbered(state))
            {
                s.Alert(T._TAG("Sell"), T._TAG("Numbered copies are put on sale from their card sheet, where their number is chosen."));
                return;
            }
            MarketBasketLine existing = basket.FirstOrDefault(l =>
                l.Card.ID == c.ID && l.Level == level && l.State == state);
            if (existing != null)
            {
                // the quantity never goes past the owned count
                existing.Qty = Math.Min(existing.Qty + 1, Owned(existing));
            }
            else
            {
                long marketPrice = s.MarketPrice(c, state);
                long bankPrice = s.BankPrice(c, state);
                // a set unique price is the new line's price; otherwise the market
                // price, then the bank price
                basket.Add(new MarketBasketLine
                {
                    Card = c, Level = level, State = state, Qty = 1,
                    PriceText = BasketUnique && ParseClintz(BasketUniquePrice) > 0
                        ? BasketUniquePrice
                        : s.Number(marketPrice > 0 ? marketPrice : bankPrice)
                });
            }
            Raise(MarketChange.Basket);
        }

        public void ToggleBasketOpen()
        {
            BasketOpen = !BasketOpen;
            Raise(MarketChange.Basket);
        }

        public bool TypeOk(MarketSellType type)
        {
            bool unlocked = s.MarketUnlocked;
            switch (type)
            {
                case MarketSellType.Public: return unlocked;
                case MarketSellType.Negotiable: return unlocked && s.NegotiationOpen;
                case MarketSellType.Private: return unlocked && s.PrivateSalesUnlocked;
                case MarketSellType.Kate: return s.ClintzUnlocked;
            }
            return false;
        }

        public void FixBasketType()
        {
            // falls back to public, otherwise to a private sale
            if (!TypeOk(BasketType))
            {
                // Private is the fallback even when it is not allowed itself; the type is changed
                // with no event raised.
                BasketType = TypeOk(MarketSellType.Public)
                    ? MarketSellType.Public : MarketSellType.Private;
            }
        }

        public void SetBasketType(MarketSellType type)
        {
            BasketType = type;
            Raise(MarketChange.BasketBody);
        }

        public void SetBasketTarget(string text) => BasketTarget = (text ?? "").Trim();

        public void ToggleBasketUnique()
        {
            BasketUnique = !BasketUnique;
            Raise(MarketChange.BasketBody);
        }

        /// <summary>Every line takes the figure.</summary>
        public void SetBasketUniquePrice(string text)
        {
            BasketUniquePrice = text;
            // Overwrites every line's own figure, including ones typed by hand.
            foreach (MarketBasketLine l in basket) l.PriceText = text;
        }

        public void SetLinePrice(MarketBasketLine l, string text) => l.PriceText = text;

        public void LineQtyDown(MarketBasketLine l)
        {
            // a lot can never drop below its minimum copies
            l.Qty = Math.Max(l.Lot ? s.MinLotCopies : 1, l.Qty - 1);
            Raise(MarketChange.BasketBody);
        }

        public void LineQtyUp(MarketBasketLine l)
        {
            // Never goes past the count owned at that level and edition.
            l.Qty = Math.Min(Owned(l), l.Qty + 1);
            Raise(MarketChange.BasketBody);
        }

        public int Owned(MarketBasketLine l) => s.Owned(l.Card, l.Level, l.State);

        public bool LotAllowed(MarketBasketLine l)
        {
            // A sale to Kate never takes lots, and the line must own at least the minimum copies.
            return s.LotsOpen && BasketType != MarketSellType.Kate && Owned(l) >= s.MinLotCopies;
        }

        /// <summary>Switches a line between a single copy and a lot. Making it a lot raises
        /// the quantity to the lot minimum and scales the figure to the whole lot; making
        /// it a single copy divides the figure back by the quantity.</summary>
        public void ToggleLineLot(MarketBasketLine l)
        {
            // Read before Lot flips, so the figure is taken in the old meaning, per copy or per
            // lot.
            long single = l.Price;
            if (!l.Lot)
            {
                // The quantity is raised before the price is scaled, so the total covers the
                // quantity the lot ends up with.
                l.Qty = Math.Max(s.MinLotCopies, l.Qty);
                // The line's figure becomes the lot total. Example: 200 each with a minimum of 5
                // gives 1,000.
                if (single > 0) l.PriceText = s.Number(single * l.Qty);
            }
            else if (single > 0)
            {
                // Integer division drops the remainder. Example: 1,000 over 3 copies gives 333.
                l.PriceText = s.Number(single / Math.Max(1, l.Qty));
            }
            l.Lot = !l.Lot;
            Raise(MarketChange.BasketBody);
        }

        public void RemoveLine(MarketBasketLine l)
        {
            basket.Remove(l);
            Raise(MarketChange.Basket);
        }

        /// <summary>Empties the basket.</summary>
        public void ResetBasket()
        {
            basket.Clear();
            Raise(MarketChange.Basket | MarketChange.SellList);
        }

        // Only a sale to Kate carries a legendary card.
        public bool LineOk(MarketBasketLine l) =>
            BasketType == MarketSellType.Kate || !s.IsLegendary(l.Card);

        // bank price * quantity for a sale to Kate, nothing for a negotiable sale,
        // the line's figure for a lot, price * quantity for single copies
        public long LineRevenue(MarketBasketLine l)
        {
            // A sale to Kate uses the bank price and ignores the line's own figure.
            if (BasketType == MarketSellType.Kate) return s.BankPrice(l.Card, l.State) * l.Qty;
            if (BasketType == MarketSellType.Negotiable) return 0;   // amount 0 until a buyer answers
            // A lot's figure already covers the whole lot; a single-copy line holds the price of
            // one copy.
            return l.Lot ? l.Price : l.Price * l.Qty;
        }

        /// <summary>Distinct characters, the header's count.</summary>
        public int BasketCharacters =>
            basket.Select(l => l.Card.ID).Distinct().Count();
        public int BasketCopies => basket.Sum(l => l.Qty);

        /// <summary>The revenue of the sellable lines.</summary>
        public long BasketGross =>
            basket.Where(LineOk).Sum(LineRevenue);

        /// <summary>The 1.25% tax; none on a sale to Kate.</summary>
        public long BasketTax => BasketType == MarketSellType.Kate
            ? 0
            : (long)Math.Round(BasketGross * KateTax);

        /// <summary>Checks the sellable lines, then asks for confirmation.</summary>
        public void ConfirmSale()
        {
            if (Selling || basket.Count == 0) return;
            // Legendary lines are skipped when the type is not a sale to Kate; they stay in the
            // basket after the sale.
            List<MarketBasketLine> sellable = basket.Where(LineOk).ToList();
            if (sellable.Count == 0)
            {
                s.Alert(T._TAG("Error"), T._TAG("Nothing in the basket can go to this sale."));
                return;
            }
            if (BasketType == MarketSellType.Private && string.IsNullOrEmpty(BasketTarget))
            {
                s.Alert(T._TAG("Error"), T._TAG("Sell to {0}"), "?");
                return;
            }
            // a public sale and a sale to one person both set prices per line
            if ((BasketType == MarketSellType.Public || BasketType == MarketSellType.Private)
                && sellable.Any(l => l.Price <= 0))
            {
                s.Alert(T._TAG("Error"), T._TAG("Every line needs a price."));
                return;
            }
            // A lot whose quantity fell below the minimum, for instance after the minimum changed,
            // blocks the whole sale.
            if (sellable.Any(l => l.Lot && l.Qty < s.MinLotCopies))
            {
                s.Alert(T._TAG("Error"), T._TAG("A lot holds at least {0} copies."), s.MinLotCopies);
                return;
            }
            long gross = sellable.Sum(LineRevenue);
            // The take is gross minus the rounded tax, the same rounding as BasketTax. Example:
            // gross 10,000 gives tax 125 and a take of 9,875; a sale to Kate takes the whole
            // gross.
            long take = BasketType == MarketSellType.Kate
                ? gross : gross - (long)Math.Round(gross * KateTax);
            int copies = sellable.Sum(l => l.Qty);
            int characters = sellable.Select(l => l.Card.ID).Distinct().Count();
            string title = BasketType == MarketSellType.Kate
                ? T._TAG("Sell to kate")
                : BasketType == MarketSellType.Private ? T._TAG("Sell to {0}") : T._TAG("Sell to public");
            object[] parameters = BasketType == MarketSellType.Private ? new object[] { BasketTarget } : new object[0];
            // Kept until the answer arrives; OnSaleConfirmed takes it and clears it, so a repeated
            // Yes posts nothing twice.
            pendingSale = sellable;
            // a negotiable sale asks about putting copies up for negotiation, every
            // other type about selling for the amount
            if (BasketType == MarketSellType.Negotiable)
            {
                s.Confirm(title, parameters,
                    T._TAG("Put {0} copies of {1} characters to negotiate in the public market?"),
                    new object[] { copies, characters }, OnSaleConfirmed);
            }
            else
            {
                s.Confirm(title, parameters,
                    T._TAG("Sell {0} copies of {1} characters for {2} Clintz in total?"),
                    new object[] { copies, characters, s.Number(take) }, OnSaleConfirmed);
            }
        }

        /// <summary>Yes: the confirmed lines are posted one at a time.</summary>
        public void OnSaleConfirmed()
        {
            List<MarketBasketLine> lines = pendingSale;
            pendingSale = null;
            if (lines != null) SellNext(lines, 0, 0);
        }

        private void SellNext(List<MarketBasketLine> lines, int i, int done)
        {
            // Set on every step, so a second ConfirmSale during the chain returns early.
            Selling = true;
            if (i >= lines.Count)
            {
                Selling = false;
                // one sound once any line has sold
                if (done > 0) s.PlaySoldSound();
                Raise(MarketChange.Basket | MarketChange.SellList | MarketChange.SalesDots);
                return;
            }
            MarketBasketLine l = lines[i];
            // Runs only when the service reports this line sold: the line leaves the basket, then
            // the next line is posted, so lines go out strictly one after another.
            Action again = () =>
            {
                basket.Remove(l);
                SellNext(lines, i + 1, done + 1);
            };
            // Posts at least one copy and never more than the owned count; with Owned at 0 or
            // below it still posts one. Example: Qty 5, Owned 3 gives 3.
            int copies = Math.Max(1, Math.Min(l.Qty, Math.Max(1, Owned(l))));
            s.Sell(BasketType, l, copies, BasketTarget, again);
            // a line that gets no answer frees the basket after fifteen seconds
            int at = i;
            s.After(15000, () =>
            {
                if (Selling && lines.Count > at && basket.Contains(lines[at]))
                {
                    Selling = false;
                    Raise(MarketChange.Basket);
                }
            });
        }

        // ---- State dump ------------------------------------------------------------

        public string Snapshot()
        {
            var b = new StringBuilder();
            b.Append("clan=").Append(CurrentClan != null ? CurrentClan.ID.ToString() : "-");
            b.Append(";search=").Append(LastSearch).Append(";logged=").Append(searchLogged);
            b.Append(";cards=").Append(Cards.Count).Append(";filtered=").Append(Filtered.Count).Append(";page=").Append(SitePage);
            b.Append(";holdup=").Append(HoldUpClubs != null ? HoldUpClubs.Count : 0).Append('@').Append(HoldUpIndex);
            b.Append(";sell=").Append(SellMode).Append(";q=").Append(SellQuery).Append(";rar=").Append(SellRarity)
                .Append(";doubles=").Append(SellDoublesOnly)
                .Append(";sellPage=").Append(SellPage).Append(";open=")
                .Append(string.Join(",", sellOpenRows.OrderBy(x => x)));
            b.Append(";basket=").Append(string.Join(",", basket.Select(l =>
                l.Card.ID.ToString() + "/" + l.Level.ToString() + "/" + l.State
                + "x" + l.Qty.ToString() + (l.Lot ? "L" : "") + "@" + l.PriceText)));
            b.Append(";type=").Append(BasketType).Append(";to=").Append(BasketTarget)
                .Append(";unique=").Append(BasketUnique).Append('|').Append(BasketUniquePrice)
                .Append(";basketOpen=").Append(BasketOpen).Append(";selling=").Append(Selling);
            return b.ToString();
        }

        /// <summary>The digits of the text as a number; other characters are skipped,
        /// and reading stops once the value passes 9,999,999,999.</summary>
        public static long ParseClintz(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            long value = 0;
            foreach (char c in text)
            {
                if (c < '0' || c > '9') continue;
                value = value * 10 + (c - '0');
                if (value > 9999999999L) break;
            }
            return value;
        }

        /// <summary>Numbered copies are put on sale from the card sheet, never from the
        /// chooser.</summary>
        public static bool IsNumbered(string state) => state == "i" || state == "rp";
    }
}
