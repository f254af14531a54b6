/*
 * Tests the market presenter's hold-up value, sell basket, sale flow, sell chooser, search logging
 * and page clamps. It also covers the search sheet, offer filters, trade history and offers popup,
 * each against recording implementations that park callbacks and timers for the test to fire. The
 * last tests drive the signed-in program for a countdown and the card-details sell modal. O,
 * MakeCard and Offer build cards and offers from dictionaries shaped like server data. Services
 * answers prices, owned counts and unlock flags from public fields, so one test can change them
 * between calls.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.MarketFilters;
using UR.Game.Screens.MarketHistory;
using UR.Game.Screens.MarketOfferFilters;
using UR.Game.Screens.MarketPopup;
using UR.Game.Screens.MarketScreen;
using UnityEngine.StandIn;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 6, the market: hold-ups, the sell chooser and basket, the search sheet, offer filters, history and the offers popup.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class MarketTests
    {
        /// <summary>
        /// Builds a dictionary from key-value pairs. ToDictionary throws if a key repeats.
        /// </summary>
        static Dictionary<string, object> O(params (string k, object v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);

        /// <summary>
        /// Gives the card one evolution per level, numbered from 1 with fixed power and damages,
        /// and a fresh CollectionData. The owned string is comma-separated state:level:count
        /// triples. For example, ":1:2,p:3:1" adds two copies at level 1 in state "" and one at
        /// level 3 in state "p". Empty parts are skipped.
        /// </summary>
        static Card MakeCard(int id, string name, int levels, string owned = "", int rarity = 0)
        {
            var evos = Enumerable.Range(1, levels).Select(l => (object)O(("level", l), ("power", 5), ("damages", 5))).ToList();
            var card = new Card(new Data(O(("id", id), ("name", name), ("rarity", rarity), ("evos", evos))));
            card.CollectionData = new CollectionData(new Data());
            foreach (var part in owned.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                card.CollectionData.AddOwned(int.Parse(f[1]), f[0], int.Parse(f[2]));
            }
            return card;
        }

        /// <summary>
        /// Nests the level under character, as the offer data expects.
        /// </summary>
        static MarketOffer Offer(int id, long price = 100, int qty = 1, long saleTime = 0, int level = 1) =>
            new MarketOffer(new Data(O(("id", id), ("price", price), ("quantity", qty), ("saleTime", saleTime), ("character", O(("level", level))))), null);

        // ---- Market screen ----

        sealed class Services : IMarketServices
        {
            public readonly List<string> Calls = new List<string>();
            public long Now { get; set; }
            public MarketHoldUp HoldUp { get; set; } = new MarketHoldUp();
            public void LoadHoldUpClubs(List<int> ids, Action<List<Club>> done) { }
            public void MarkHoldUpChecked() { }
            public void ClearHoldUpCheck() { }
            public void ShowClub(Club club) { }
            public bool FaqSeen => true;
            public void MarkFaqSeen() { }
            public void ShowFaq() { }
            public void LogSearch() => Calls.Add("logSearch");
            public bool LotsOpen { get; set; } = true;
            public bool NegotiationOpen { get; set; } = true;
            public int MinLotCopies { get; set; } = 5;
            public bool MarketUnlocked { get; set; } = true;
            public bool PrivateSalesUnlocked { get; set; } = true;
            public bool ClintzUnlocked { get; set; } = true;
            public int OwnedCopies = 6;
            /// <summary>
            /// Every card, level and state reports the same owned count. A test sets OwnedCopies to
            /// cap basket quantities.
            /// </summary>
            public int Owned(Card card, int level, string state) => OwnedCopies;
            public long Market = 200, Bank = 50;
            /// <summary>
            /// Every card gets the same market price and bank price. Setting Market to 0 lets a
            /// test see the bank price used instead.
            /// </summary>
            public long MarketPrice(Card card, string state) => Market;
            public long BankPrice(Card card, string state) => Bank;
            /// <summary>
            /// Ids of 100 and up count as legendary.
            /// </summary>
            public bool IsLegendary(Card card) => card.ID >= 100;
            public string Number(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            public readonly List<Action> Sold = new List<Action>();
            public readonly List<Action> Timers = new List<Action>();
            /// <summary>
            /// Logs the card id and quantity and parks done, so the test decides which lines sell
            /// and when.
            /// </summary>
            public void Sell(MarketSellType type, MarketBasketLine line, int qty, string target, Action done) { Calls.Add("sell:" + line.Card.ID + "x" + qty); Sold.Add(done); }
            public void PlaySoldSound() => Calls.Add("sound");
            /// <summary>
            /// Timers are parked unrun, letting a test fire a sale's timeout by hand.
            /// </summary>
            public void After(int ms, Action action) => Timers.Add(action);
            public void Alert(string titleKey, string textKey, params object[] args) => Calls.Add("alert:" + textKey);
            public Action Yes;
            /// <summary>
            /// Logs the text arguments joined by "/" and keeps the yes action for the test to
            /// press.
            /// </summary>
            public void Confirm(string titleKey, object[] titleArgs, string textKey, object[] textArgs, Action yes) { Calls.Add("confirm:" + string.Join("/", textArgs)); Yes = yes; }
        }

        /// <summary>
        /// The value is the base times the share of the duration elapsed: 5 of 10 days on 1000
        /// gives 500, and no time elapsed gives 0. A duration of 0 days pays the whole base.
        /// </summary>
        [Theory]
        [InlineData(0L, 10, 1000L, 0L)]
        [InlineData(5L * 86400, 10, 1000L, 500L)]
        [InlineData(3L * 86400, 0, 1000L, 1000L)]
        public void AHoldUpPaysItsBaseInProportionToTheTimeRun(long elapsed, int days, long baseClintz, long value)
        {
            var s = new Services { Now = 1000 + elapsed, HoldUp = new MarketHoldUp { Active = true, StartTime = 1000, DurationDays = days, BaseClintz = baseClintz } };
            var market = new MarketPresenter(s);
            Assert.Equal(value, market.HoldUpValue());
            // Stepping with true animates from 0 up to the value. A later step with false starts
            // from that value.
            market.StepHoldUp(true, out long from, out long to);
            market.StepHoldUp(false, out long from2, out _);
            Assert.Equal((0L, value, value), (from, to, from2));
        }

        [Fact]
        public void BasketLinesMergeUpToTheOwnedCopiesAndLotsScaleTheirFigure()
        {
            var s = new Services { OwnedCopies = 2 };
            var market = new MarketPresenter(s);
            var card = MakeCard(1, "A", 3);
            // A copy in state "i" is not added to the basket.
            market.AddToBasket(card, 1, "i");
            Assert.Empty(market.Basket);                    // numbered copies sell from their sheet
            // Three adds of the same level-1 copy merge into one line, capped at the 2 owned
            // copies, priced at 200.
            market.AddToBasket(card, 1, ""); market.AddToBasket(card, 1, ""); market.AddToBasket(card, 1, "");
            s.Market = 0;
            // With the market price at 0, the level-2 line falls back to the bank price, 50.
            market.AddToBasket(card, 2, "");
            Assert.Equal("1/1/x2@200,1/2/x1@50", string.Join(",", market.Basket.Select(l => l.Card.ID + "/" + l.Level + "/" + l.State + "x" + l.Qty + "@" + l.PriceText)));

            s.OwnedCopies = 9;
            var line = market.Basket[0];
            // With 9 owned, making the first line a lot raises it to the minimum of 5 copies and
            // shows 5 × 200 = 1000 as its price.
            market.ToggleLineLot(line);
            Assert.Equal((5, "1000"), (line.Qty, line.PriceText));
            // In lot mode the quantity does not drop below the minimum lot size.
            market.LineQtyDown(line);
            Assert.Equal(5, line.Qty);
            // One step up makes the lot 6 copies. Switching lot mode off then turns its price back
            // into a per-copy figure.
            market.LineQtyUp(line);
            market.ToggleLineLot(line);
            Assert.Equal("166", line.PriceText);            // 1,000 over 6 copies, truncated
            market.ToggleBasketUnique();
            // The unique price is applied to every line, including a line added after it was set.
            market.SetBasketUniquePrice("1 000");
            market.AddToBasket(MakeCard(2, "B", 1), 1, "");
            Assert.All(market.Basket, l => Assert.Equal("1 000", l.PriceText));
        }

        /// <summary>
        /// Public excludes the legendary line, so 2 × 200 plus the 2600 lot gives 3000, taxed 38.
        /// Kate takes every copy at the bank price: (2 + 5 + 1) × 50 = 400, untaxed. A negotiable
        /// sale carries no gross.
        /// </summary>
        [Theory]
        [InlineData(MarketSellType.Public, 3000L, 38L)]
        [InlineData(MarketSellType.Kate, 400L, 0L)]
        [InlineData(MarketSellType.Negotiable, 0L, 0L)]
        public void BasketRevenueDependsOnTheSaleTypeAndLegendaryCardsGoOnlyToKate(MarketSellType type, long gross, long tax)
        {
            var s = new Services();
            var market = new MarketPresenter(s);
            market.AddToBasket(MakeCard(1, "A", 1), 1, ""); market.AddToBasket(MakeCard(1, "A", 1), 1, "");  // 2 x 200
            market.AddToBasket(MakeCard(2, "B", 1), 1, "");
            market.ToggleLineLot(market.Basket[1]);                                                          // a lot of 5 for 1,000
            market.AddToBasket(MakeCard(100, "L", 1), 1, "");                                               // legendary: 1 x 200
            market.SetLinePrice(market.Basket[1], "2600");
            market.SetBasketType(type);
            Assert.Equal(gross, market.BasketGross);
            Assert.Equal(tax, market.BasketTax);
        }

        [Fact]
        public void ASaleIsCheckedConfirmedThenPostedLineByLineAndATimeoutFreesTheBasket()
        {
            var s = new Services();
            var market = new MarketPresenter(s);
            market.AddToBasket(MakeCard(100, "L", 1), 1, "");
            market.ConfirmSale();                            // only a legendary line for a public sale
            market.AddToBasket(MakeCard(1, "A", 1), 1, "");
            market.AddToBasket(MakeCard(2, "B", 1), 1, "");
            market.SetBasketType(MarketSellType.Private);
            market.ConfirmSale();                            // no buyer named
            market.SetBasketTarget("  bob ");
            market.SetLinePrice(market.Basket[2], "");
            market.ConfirmSale();                            // a line without a price
            market.SetLinePrice(market.Basket[2], "300");
            market.ConfirmSale();
            Assert.Equal(new[] { "alert:Nothing in the basket can go to this sale.", "alert:Sell to {0}", "alert:Every line needs a price.", "confirm:2/2/494" },
                s.Calls);

            // Yes starts posting. A second ConfirmSale while the sale is in flight adds nothing.
            s.Yes();
            market.ConfirmSale();                            // in flight: nothing more
            s.Sold[0]();
            Assert.Equal(new[] { "sell:1x1", "sell:2x1" }, s.Calls.Skip(4));
            s.Timers[0]();                                   // line 1 already sold: no effect
            Assert.True(market.Selling);
            s.Timers[1]();                                   // line 2 unanswered
            Assert.False(market.Selling);
            // After the timeout, the unanswered line stays in the basket beside the legendary
            // line, which this private sale never took.
            Assert.Equal(new[] { 100, 2 }, market.Basket.Select(l => l.Card.ID));

            s.Sold[1]();
            Assert.Equal("sound", s.Calls.Last());
            Assert.Equal(new[] { 100 }, market.Basket.Select(l => l.Card.ID));
        }

        [Fact]
        public void TheSellChooserKeepsOwnedCardsByItsFiltersAndSortsUnpricedCardsLast()
        {
            var market = new MarketPresenter(new Services());
            var cards = new[]
            {
                MakeCard(1, "Bob", 3, ":1:2"), MakeCard(2, "al", 2, ":1:1"), MakeCard(3, "Cy", 3, ":2:1,p:3:1"),
                MakeCard(4, "Dee", 3), MakeCard(5, "Eve", 3, ":1:3", rarity: 2),
            };
            var prices = new Dictionary<int, long> { { 1, 300 }, { 3, 100 }, { 5, 900 } };
            Func<Card, long> price = c => prices.TryGetValue(c.ID, out var p) ? p : 0;
            // The first Price sort is descending: 5 (900), 1 (300), 3 (100), then 2 with no price.
            // Card 4 has no copies and is not offered.
            market.SetSellSort(MarketPresenter.SellSortKey.Price);
            Assert.True(market.SellSortDesc);
            Assert.Equal(new[] { 5, 1, 3, 2 }, market.Sellable(cards, c => "", null, price).Select(c => c.ID));
            // Choosing Price again flips to ascending, yet the unpriced card stays last.
            market.SetSellSort(MarketPresenter.SellSortKey.Price);
            Assert.Equal(new[] { 3, 1, 5, 2 }, market.Sellable(cards, c => "", null, price).Select(c => c.ID));
            // Switching to Name starts ascending.
            market.SetSellSort(MarketPresenter.SellSortKey.Name);
            Assert.False(market.SellSortDesc);

            market.ToggleDoublesOnly();
            market.SetSellMaxLevel(3);
            // Doubles-only keeps cards with at least two copies: 1 has two at one level, 3 has two
            // across states, 5 has three. Card 2 has one.
            Assert.Equal(new[] { 1, 3, 5 }, market.Sellable(cards, c => "").Select(c => c.ID));
            market.SetSellEdition("p");
            // The query is given with spaces around it. Only card 3 passes, with its "p" copy and
            // its name.
            market.SetSellQuery(" c ");
            Assert.Equal(new[] { 3 }, market.Sellable(cards, c => c.ID == 3 ? "" : "acid").Select(c => c.ID));
            market.ResetSellFilters();
            market.SetSellQuery("");
            market.SetSellRarity(2);
            // Rarity 2 leaves only card 5.
            Assert.Equal(new[] { 5 }, market.Sellable(cards, c => "").Select(c => c.ID));
        }

        [Fact]
        public void SearchIsLoggedOncePerVisitAndThePagesStayInRange()
        {
            var s = new Services();
            var market = new MarketPresenter(s);
            // An empty query reports false. The first non-empty one in a visit is logged, and
            // later ones in the same visit are not.
            Assert.False(market.Search(""));
            Assert.True(market.Search("a"));
            Assert.True(market.Search("ab"));
            market.ResetVisit();
            // After ResetVisit, the next search is logged again, making two in all.
            market.Search("abc");
            Assert.Equal(2, s.Calls.Count(c => c == "logSearch"));

            market.SetFiltered(Enumerable.Range(0, 21).Select(i => new CardInMarket(i)).ToList());
            market.SetSitePage(7);
            // With 21 items, page 7 is out of range: ClampSitePage reports 3 pages and moves the
            // page to the last, index 2.
            Assert.Equal(3, market.ClampSitePage());
            Assert.Equal(2, market.SitePage);
            market.SetSellPage(-2);
            // An empty list still counts as one page, and a negative page clamps to 0.
            Assert.Equal(1, market.ClampSellPage(0));
            Assert.Equal(0, market.SellPage);
        }

        // ---- Search sheet ----

        sealed class SheetSource : IMarketFiltersSource
        {
            public bool Available => true;
            public MarketFiltersStage Stage = new MarketFiltersStage();
            public readonly List<string> Calls = new List<string>();
            public Action Loaded;
            public MarketFiltersStage Read() => Stage;
            public void ApplyFromSheet(MarketFiltersStage s) => Calls.Add("apply");
            public void SetSaleFilters(int kind, bool hideNegotiable) => Calls.Add("sale:" + kind + hideNegotiable);
            public void ResetAll() { }
            public bool LotsOpen { get; set; }
            /// <summary>
            /// Only editions 2 and 5 are offered, so a staged edition outside them snaps to one of
            /// these.
            /// </summary>
            public List<int> AvailableEditionIndexes() => new List<int> { 2, 5 };
            public List<string> EditionOptions() => new List<string> { "a", "b" };
            public List<string> FormatNames() => null;
            public int FormatIndex => 3;
            /// <summary>
            /// Parks the format-load callback so the test can answer it while the sheet is open.
            /// </summary>
            public void EnsureFormatsLoaded(Action onLoaded) => Loaded = onLoaded;
        }

        sealed class SheetHost : IMarketFiltersHost { public void Choose(MarketFilterSel sel, string titleKey, List<string> options, bool optionsAreKeys, int current) { } }

        [Fact]
        public void TheSearchSheetSnapsBadPicksAndAppliesSaleFiltersOnlyInLotMode()
        {
            var source = new SheetSource { Stage = new MarketFiltersStage { Format = 2, Edition = 9, SaleKind = 7 } };
            var sheet = new MarketFiltersPresenter(source, new SheetHost());
            sheet.Open();
            // Before the formats load, format 2 snaps to 0 and edition 9 snaps to 2, the first
            // available. SaleKind 7 is left alone while lots are closed.
            sheet.Normalize();
            Assert.Equal((0, 2, 7), (sheet.Stage.Format, sheet.Stage.Edition, sheet.Stage.SaleKind));
            // Once the formats load while the sheet is open, the stage takes the source's
            // FormatIndex, 3.
            source.Loaded();
            Assert.Equal(3, sheet.Stage.Format);             // the loaded list's index, while open
            sheet.Apply();
            source.LotsOpen = true;
            // With lots open, SaleKind 7 is out of range and resets to 0.
            sheet.Normalize();
            Assert.Equal(0, sheet.Stage.SaleKind);
            // Stepping back from 0 wraps to kind 2. The next Apply sends the sale filters first,
            // then applies; the Apply made while lots were closed sent only "apply".
            sheet.Step(MarketFilterSel.SaleKind, -1);
            sheet.ToggleHideNegotiable();
            sheet.Apply();
            Assert.Equal(new[] { "apply", "sale:2True", "apply" }, source.Calls);
            // A negative minimum price is stored as 0.
            sheet.SetMinPrice(-5);
            Assert.Equal(0, sheet.Stage.MinC);
        }

        // ---- Offer filters ----

        sealed class OfferData : IMarketOfferFiltersData
        {
            public List<string> UnlockedSkins { get; set; } = new List<string>();
            public string SearchText => "";
            public bool LotsOpen { get; set; }
            public Action<List<DeckFormat>> PendingFormats;
            /// <summary>
            /// Parks the format-list callback so each presenter's load is answered when the test
            /// chooses.
            /// </summary>
            public void LoadFormats(Action<List<DeckFormat>> done) => PendingFormats = done;
            public DeckFormat NoRestrictions() => new DeckFormat("None", true);
            public bool FormatExcludes(DeckFormat format, CardInMarket card) => false;
            public bool IsBoosted(int cardId) => false;
            public long? PlayerClintz { get; set; }
            /// <summary>
            /// Outlives a presenter, so a new presenter on the same data starts from what an
            /// earlier one saved.
            /// </summary>
            public string SavedFilters { get; set; }
        }

        sealed class OfferHost : IMarketOfferFiltersHost
        {
            public readonly List<string> Calls = new List<string>();
            public void ApplyFilters() => Calls.Add("apply");
            public void Reload() => Calls.Add("reload");
            public void ApplyFiltersIfShown() => Calls.Add("ifShown");
        }

        static DeckFormat Format(int id) => new DeckFormat(new Data(O(("id", id), ("name", "f" + id))));

        [Fact]
        public void OfferFiltersAreSavedWithTheFormatIdAndRestoreItOnceTheFormatsLoad()
        {
            var data = new OfferData();
            var host = new OfferHost();
            var filters = new MarketOfferFiltersPresenter(data, host);
            filters.EnsureFormatsLoaded(null);
            data.PendingFormats(new List<DeckFormat> { Format(4), Format(9) });
            filters.ApplyFromSheet(2, 4, 1, 9, 1, 9, true, true, false, true, true, 3, 1, true, 2, 500, 0, 2);
            filters.ApplySaleFilters(9, true);
            // Across the sheet apply and the sale filters, the host sees one reload and one apply.
            Assert.Equal(new[] { "reload", "apply" }, host.Calls);

            var again = new MarketOfferFiltersPresenter(data, host);
            // A new presenter restores the saved filters but holds format index 0 until the
            // formats arrive.
            again.Start();
            Assert.Equal(0, again.FormatIndex);
            data.PendingFormats(new List<DeckFormat> { Format(9), Format(4) });
            // Once the reordered list arrives, the saved format is found again by its ID at a new
            // index and the filters are reapplied if shown.
            Assert.Equal(1, again.FormatIndex);              // found by ID in the new order
            Assert.Equal("ifShown", host.Calls.Last());
            Assert.Equal(filters.Snapshot().Replace("format=2", "format=1"), again.Snapshot());
            Assert.Equal("all", again.SaleKind);             // kept, but off while lots are closed
            data.LotsOpen = true;
            Assert.Equal("lot", again.SaleKind);
            Assert.Equal(9, again.AppliedFiltersCount());

            var stale = new MarketOfferFiltersPresenter(data, host);
            stale.Start();
            // The saved format's ID is not in this list, so the index stays 0.
            data.PendingFormats(new List<DeckFormat> { Format(1) });
            Assert.Equal(0, stale.FormatIndex);
        }

        /// <summary>
        /// A negative minimum becomes 0. A maximum below the minimum is raised to it, while a
        /// maximum of 0 stays 0.
        /// </summary>
        [Theory]
        [InlineData(-5L, 200L, 0L, 200L)]
        [InlineData(500L, 200L, 500L, 500L)]
        [InlineData(500L, 0L, 500L, 0L)]
        public void APriceRangeIsNeverNegativeAndASetMaximumNeverFallsBelowTheMinimum(long min, long max, long expMin, long expMax)
        {
            var filters = new MarketOfferFiltersPresenter(new OfferData(), new OfferHost());
            filters.SetPriceRange(min, max);
            Assert.Equal((expMin, expMax), (filters.MinClintz, filters.MaxClintz));
        }

        [Fact]
        public void MarketEditionsNeedTheirSkinsAndOnlyAnEditionChangeReloads()
        {
            var data = new OfferData();
            var host = new OfferHost();
            var filters = new MarketOfferFiltersPresenter(data, host);
            // Without skins, editions 0–8, 15 and 16 are offered. Unlocking the two skins adds 12
            // and 17.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 15, 16 }, filters.AvailableEditionIndexes());
            data.UnlockedSkins.AddRange(new[] { "noel", "rampage" });
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 15, 16, 17 }, filters.AvailableEditionIndexes());
            Assert.Equal("all", filters.OffersStateFilter);
            filters.SetEdition(1);
            Assert.Equal("", filters.OffersStateFilter);
            filters.ResetAllFilters();
            filters.SetOwned(2);
            filters.ResetAllFilters();
            // SetEdition reloads, and the reset after it reloads again because the edition changes
            // back. SetOwned and the reset after it only reapply.
            Assert.Equal(new[] { "reload", "reload", "apply", "apply" }, host.Calls);
        }

        /// <summary>
        /// The card sits at level 2 with copies built from the triples. Rows one and two differ
        /// only in whether a copy in state "" exists, so edition 0 counts those copies and not "p"
        /// ones.
        /// </summary>
        [Theory]
        [InlineData(0, 3, ":2:1,p:2:1", true)]
        [InlineData(0, 3, "p:2:2", false)]
        [InlineData(3, 1, ":2:1", true)]
        [InlineData(3, 1, "p:1:1", false)]
        [InlineData(0, 4, ":1:1,:2:1", true)]
        [InlineData(0, 4, ":1:1,:2:1,:3:1", false)]
        [InlineData(0, 5, ":1:1", false)]
        [InlineData(0, 5, ":1:1,:2:1,:3:1", true)]
        public void TheOwnedFilterCountsTheCopiesOfTheChosenEdition(int edition, int owned, string copies, bool hidden)
        {
            var card = new CardInMarket(1) { Level = 2 };
            card.SetCardData(MakeCard(1, "A", 3, copies));
            var filters = new MarketOfferFiltersPresenter(new OfferData(), new OfferHost());
            filters.SetEdition(edition);
            filters.SetOwned(owned);
            Assert.Equal(hidden, filters.ShouldDisable(card));
        }

        // ---- History ----

        sealed class HistoryData : IMarketHistoryData
        {
            public readonly List<string> Asked = new List<string>();
            public readonly List<Action<List<MarketOffer>, bool>> Buys = new List<Action<List<MarketOffer>, bool>>(), Sales = new List<Action<List<MarketOffer>, bool>>();
            /// <summary>
            /// Each history request logs its side and page and parks its callback.
            /// </summary>
            public void GetPurchases(int page, Action<List<MarketOffer>, bool> done) { Asked.Add("buy" + page); Buys.Add(done); }
            public void GetSales(int page, Action<List<MarketOffer>, bool> done) { Asked.Add("sell" + page); Sales.Add(done); }
            public DateTime Today => new DateTime(2026, 5, 2);
        }

        [Fact]
        public void HistoryPullsEachSideThatHasMoreAndRaisesTheTableOnceBothAnswered()
        {
            var data = new HistoryData();
            var history = new MarketHistoryPresenter(data);
            var tables = 0;
            history.Changed += c => { if (c == MarketHistoryChange.Table) tables++; };
            history.Reload();
            data.Buys[0](new List<MarketOffer> { Offer(1, 500, saleTime: 10) }, false);
            // No table change while the sales side is still unanswered.
            Assert.Equal(0, tables);
            data.Sales[0](new List<MarketOffer> { Offer(2, 100, saleTime: 30), Offer(3, 900, saleTime: 20) }, true);
            Assert.Equal(1, tables);
            // Purchases answered with no more pages, and sales with more, so only sales pages
            // follow. Two LoadNext calls ask for sales pages 1 and 2 without waiting.
            Assert.True(history.CanLoadMore);
            history.LoadNext();
            history.LoadNext();                              // claims the next page before the reply
            Assert.Equal(new[] { "buy0", "sell0", "sell1", "sell2" }, data.Asked);

            // The default order is by sale time, newest first: 30, 20, 10.
            Assert.Equal(new[] { 2, 3, 1 }, history.Sorted().Select(r => r.O.OfferID));
            history.SortBy(MarketHistoryCol.Price);
            history.SortBy(MarketHistoryCol.Price);
            // The first Price click sorts descending, the second ascending: 100, 500, 900.
            Assert.Equal(new[] { 2, 1, 3 }, history.Sorted().Select(r => r.O.OfferID));
            history.SortBy(MarketHistoryCol.Name);
            Assert.False(history.SortDesc);

            // Switching kind asks for purchases page 0 again and clears the rows. The Name sort is
            // kept.
            history.SelectKind(MarketHistoryKind.Purchases);
            Assert.Equal("buy0", data.Asked.Last());
            Assert.Equal("kind=Purchases;sort=Name+;pages=1/0;more=True;rows=0", history.Snapshot());
            // A time late on the day before Today reads as Yesterday.
            Assert.Equal(MarketHistoryWhen.Yesterday, history.When(new DateTime(2026, 5, 1, 23, 0, 0)));
        }

        // ---- Offers popup ----

        sealed class PopupData : IMarketPopupData
        {
            public readonly List<string> Asked = new List<string>();
            public Action<List<MarketOffer>, bool> Page;
            public readonly List<Action<List<MarketOffer>>> Offers = new List<Action<List<MarketOffer>>>();
            public Action<List<MarketHandler.CedeCandidate>> Candidates;
            public int Total = 25;
            /// <summary>
            /// Logs the page and search term and keeps only the latest callback, shared with
            /// private sales.
            /// </summary>
            public void LoadMySales(int page, Action<List<MarketOffer>, bool> done, string search) { Asked.Add("my" + page + ":" + search); Page = done; }
            public void LoadPrivateSales(int page, Action<List<MarketOffer>, bool> done, string search) { Asked.Add("private" + page + ":" + search); Page = done; }
            public void GetSalesHistory(int page, Action<List<MarketOffer>, bool> done) { }
            public void GetPurchasesHistory(int page, Action<List<MarketOffer>, bool> done) { }
            public void LoadOffers(CardInMarket card, Action<List<MarketOffer>> done, int page, int perPage, string stateFilter, string saleKind, bool hideNegotiable)
            { Asked.Add("offers" + card.ID + "@" + page); Offers.Add(done); }
            public void GetCedeCandidates(MarketOffer o, Action<List<MarketHandler.CedeCandidate>> done) => Candidates = done;
            public string OffersStateFilter => "";
            public string SaleKind => null;
            public bool HideNegotiable => false;
            public string ActiveEditionName => "";
            /// <summary>
            /// Offers priced 13 count as not matching the active edition.
            /// </summary>
            public bool OfferMatchesEdition(MarketOffer o) => o.Price != 13;
            /// <summary>
            /// Every card reports 25 offers on the site.
            /// </summary>
            public int SiteOfferCount(CardInMarket card) => Total;
            public IEnumerable<MarketOffer> InServerOrder(IEnumerable<MarketOffer> offers) => offers;
            public bool NegotiationOpen => true;
            public long MinCedePricePerCopy => 100;
            public long MaxSalePrice => 5000;
            public int NbDaysExpirationSales => 7;
        }

        sealed class PopupActions : IMarketPopupActions
        {
            public readonly List<string> Calls = new List<string>();
            public Action Ceded;
            public void CancelSale(MarketOffer o, Action done) => done();
            public void BuyOffer(MarketOffer o, Action done) { }
            public void CedeSale(MarketOffer o, string name, long price, Action done) { Calls.Add("cede:" + name + ":" + price); Ceded = done; }
            public void RefreshSalesDots() => Calls.Add("dots");
            public void ShowProfile(Player p) { }
            public void OpenSitePage(string path) { }
            public void Alert(string titleKey, string text) => Calls.Add("alert");
        }

        /// <summary>
        /// Search always holds the trimmed text, but the result follows the term sent. The rows fit
        /// a two-letter term not being sent: "" to "ab" changes nothing sent, while "abc" to "ab"
        /// does.
        /// </summary>
        [Theory]
        [InlineData("", "ab", false, "ab")]
        [InlineData("ab", " abc ", true, "abc")]
        [InlineData("abc", "ab", true, "ab")]
        [InlineData("abc", "abcd", true, "abcd")]
        [InlineData("abc", "abc", false, "abc")]
        public void TheSearchRefetchesOnlyWhenTheTermSentToTheServerChanges(string before, string typed, bool refetch, string search)
        {
            var popup = new MarketPopupPresenter(new PopupData(), new PopupActions(), 10);
            popup.Show(MarketPopupPresenter.MySales);
            popup.SearchTyped(before);
            Assert.Equal(refetch, popup.SearchTyped(typed));
            Assert.Equal(search, popup.Search);
        }

        [Fact]
        public void AListReplyForAModeLeftBeforeItLandedIsDropped()
        {
            var data = new PopupData();
            var popup = new MarketPopupPresenter(data, new PopupActions(), 10);
            popup.Show(MarketPopupPresenter.MySales);
            var mine = data.Page;
            popup.Show(MarketPopupPresenter.PrivateSales);
            // The reply for the mode already left is dropped.
            mine(new List<MarketOffer> { Offer(1) }, true);
            Assert.Null(popup.Offers);
            // The current mode's reply fills Offers and its more flag.
            data.Page(new List<MarketOffer> { Offer(2) }, false);
            Assert.Equal(new[] { 2 }, popup.Offers.Select(o => o.OfferID));
            Assert.False(popup.HasNext);
        }

        [Fact]
        public void CardOffersArePagedFromTheServerTotalAndAStaleAnswerIsDropped()
        {
            var data = new PopupData();
            var popup = new MarketPopupPresenter(data, new PopupActions(), 10);
            var card = new CardInMarket(8);
            popup.ShowCardOffers(card);
            // 25 offers at 10 per page make 3 pages, so page 9 clamps to the last, 2.
            popup.CardOffersGoTo(9);
            Assert.Equal((2, 3), (popup.CardOffersPage, popup.CardOffersPages));
            // The answer for page 0 arrives after the jump and is dropped.
            data.Offers[0](new List<MarketOffer> { Offer(1) });
            Assert.Null(popup.CardOffers);
            // The offer priced 13 fails the edition check and is left out.
            data.Offers[1](new List<MarketOffer> { Offer(2), Offer(3, 13) });
            Assert.Equal(new[] { 2 }, popup.CardOffers.Select(o => o.OfferID));
            Assert.Equal(new[] { "offers8@0", "offers8@2" }, data.Asked);
        }

        [Fact]
        public void ACedeChecksThePricePerCopyAndReturnsToMySalesOnlyIfStillThere()
        {
            var data = new PopupData();
            var act = new PopupActions();
            var popup = new MarketPopupPresenter(data, act, 10);
            var offer = Offer(5, 1000, qty: 3);
            popup.ShowCede(offer);
            popup.SetCedePrice("299");
            popup.Cede();                                    // no buyer named
            popup.SetCedeName(" bob ");
            popup.Cede();                                    // under 3 x 100
            popup.SetCedePrice("6 000");
            popup.Cede();                                    // over the maximum
            // The comma is accepted, giving 1001. Per copy that is 1001 / 3 = 333, truncated,
            // which clears the 100 minimum; the total stays under 5000.
            popup.SetCedePrice("1,001");
            Assert.Equal(333, popup.CedePriceEach);
            popup.Cede();
            Assert.Equal(new[] { "alert", "alert", "cede:bob:1001" }, act.Calls);
            // A null candidate list leaves Negotiators empty.
            data.Candidates(null);
            Assert.Empty(popup.Negotiators);

            popup.Show(MarketPopupPresenter.PrivateSales);
            // A cede finishing while the popup shows another mode does not change the mode.
            act.Ceded();
            Assert.Equal(MarketPopupPresenter.PrivateSales, popup.Mode);
            popup.ShowCede(offer);
            popup.SetCedeName("ann");
            popup.SetCedePrice("900");
            popup.Cede();
            // Finished while the cede view is open, the cede returns to my sales and reloads it.
            act.Ceded();
            Assert.Equal("mode=mysales;page=0;next=False;search=;loading=True;offers=-;card=-@0/0;cede=-|ann|900", popup.Snapshot());
        }

        // The program signed in: the hold-up's countdown (two days left) that drops under a day, then under an hour, names
        // its first number's unit as it goes: Hours, then Minutes.
        [Fact]
        public void TheHoldUpCountdownNamesHoursThenMinutesAsItDrops()
        {
            StartTests.SignIn();
            // Two days, in seconds.
            long left = 2 * 86400;
            var row = NewUI.UITK.Countdown(() => left, false, "cd--sm", null);
            var num = (UnityEngine.UIElements.Label)row[0][0];     // the first box: its number, then its unit
            var unit = (UnityEngine.UIElements.Label)row[0][1];
            Driver.Find("LayerServiceHost-container").Add(row);
            try
            {
                Assert.Equal(T._("Days"), unit.text);
                left = 5000;
                // 5000 seconds read 1:23:20 and are labelled Hours.
                Assert.True(TestServer.Pump(() => num.text == "1:23:20", 5));
                Assert.Equal(T._("Hours"), unit.text);
                left = 300;
                // 300 seconds read 5:00 and are labelled Minutes.
                Assert.True(TestServer.Pump(() => num.text == "5:00", 5));
                Assert.Equal(T._("Minutes"), unit.text);
            }
            finally { row.RemoveFromHierarchy(); }
        }

        // The program signed in (its own start): a card's details on its copies, their sell button: the sell modal lies on the
        // card sheet's layer (the layer host's document, where the sheet is), and its Sell, once confirmed, puts a copy on sale.
        [Fact]
        public void TheCardDetailsSellModalLiesOnTheSheetsLayerAndSells()
        {
            StartTests.SignIn();
            var console = Console.Out;
            var log = new System.IO.StringWriter();
            // Console output goes to a synchronized writer so the server's request line can be
            // searched. It is restored in the finally block.
            Console.SetOut(System.IO.TextWriter.Synchronized(log));
            try
            {
                var limit = DateTime.UtcNow.AddSeconds(30);
                InfoCardView.Instance.ShowCardInfos(CardsDB.Instance.CollectionCards[23], "#owned");   // Fern, owned
                UIInput.Click(StartTests.Await(() => Driver.Find("@LayerServiceHost cur-ic"), limit, "the copies' sell button"));
                StartTests.Await(() => Driver.Find("@LayerServiceHost ic-sell-modal"), limit, "the sell modal on the sheet's layer");
                // Enters 150 as the sale price.
                Driver.Run("type @LayerServiceHost unity-text-field 150");
                Driver.Run("click @LayerServiceHost #2 Sell");
                UIInput.Click(StartTests.Await(() => Driver.Find("@LayerServiceHost Yes"), limit, "the sale's confirmation"));
                while (Driver.Find("@LayerServiceHost ic-sell-modal") != null && DateTime.UtcNow < limit) Driver.Frame();   // sold
                // The request must carry the card, a quantity of 1 and the typed price of 150.
                Assert.Contains("[server] market.sell {\"id\":23,\"level\":1,\"state\":\"\",\"quantity\":1,\"price\":150,\"type\":\"public\"}", log.ToString());
            }
            finally
            {
                InfoCardUITKView.Instance.Hide();
                Console.SetOut(console);
            }
        }

        // The program signed in: two copies of Marlo sold from the card sheet; its header and its Owned tab count what is left.
        [Fact]
        public void ASaleFromTheCardDetailsRedrawsItsHeaderAndOwnedTab()
        {
            StartTests.SignIn();
            var limit = DateTime.UtcNow.AddSeconds(30);
            var marlo = CardsDB.Instance.CollectionCards[11];
            // The count expected once two copies are sold.
            int left = marlo.CollectionData.TotalOwned - 2;
            try
            {
                InfoCardView.Instance.ShowCardInfos(marlo, "#owned");
                UIInput.Click(StartTests.Await(() => Driver.Find("@LayerServiceHost cur-ic"), limit, "the copies' sell button"));
                StartTests.Await(() => Driver.Find("@LayerServiceHost ic-sell-modal"), limit, "the sell modal");
                Driver.Run("click @LayerServiceHost #2 qb");     // two copies
                Driver.Run("click @LayerServiceHost #2 Sell");
                UIInput.Click(StartTests.Await(() => Driver.Find("@LayerServiceHost Yes"), limit, "the sale's confirmation"));
                // Waits for the copies label to show the new count before reading the header.
                StartTests.Await(() => Driver.Find("@LayerServiceHost Copies x" + left), limit, "the copies left");
                Assert.Equal("YOU OWN " + left + " OF THEM, CONGRATULATIONS!!", ((UnityEngine.UIElements.Label)Driver.Find("@LayerServiceHost ic-site-owned")).text);
                Assert.NotNull(Driver.Find("@LayerServiceHost Owned  " + left));
            }
            finally { InfoCardUITKView.Instance.Hide(); }
        }
    }
}
