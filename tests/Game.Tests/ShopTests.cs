/*
 * Drives the shop presenter, the pack sheet and the sales popup through small hand-written fakes.
 * The fakes record calls and keep callbacks, so a test can answer requests late, out of order or
 * not at all. Catalog keeps every load callback, Store reports a set start result and raises
 * completions by product id, and the pack fakes log calls as strings. The last test signs the
 * running program in. Through the real shop manager, it checks that bought cards are counted in
 * the collection before the reward screen shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.SalesPopup;
using UR.Game.Screens.Shop;
using UR.Game.Screens.ShopPackInfo;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 7, the shop: catalog loads, credits purchases, its popups, the pack sheet and a card's sale listings.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class ShopTests
    {
        /// <summary>
        /// Builds the key/value dictionary that Data wraps; a repeated key makes ToDictionary
        /// throw.
        /// </summary>
        static Dictionary<string, object> O(params (string k, object v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);
        static PromoGauge Promo(int current, int max) => new PromoGauge(new Data(O(("currentValue", current), ("maxValue", max))));

        sealed class Catalog : IShopDataService
        {
            /// <summary>
            /// Every Load callback in call order, so a test can land loads in any order.
            /// </summary>
            public readonly List<Action<ShopData>> Loads = new List<Action<ShopData>>();
            public void Load(Action<ShopData> done) => Loads.Add(done);
        }

        sealed class Store : IShopPurchaseService
        {
            /// <summary>
            /// The start result that Buy reports.
            /// </summary>
            public bool Starts = true;
            public readonly List<string> Bought = new List<string>();
            public event Action<string, bool> Completed;
            public bool Buy(string productId) { Bought.Add(productId); return Starts; }
            /// <summary>
            /// Raises Completed with the given id and result, and does nothing when no one is
            /// subscribed.
            /// </summary>
            public void Complete(string id, bool ok) => Completed?.Invoke(id, ok);
        }

        [Fact]
        public void OnlyTheLatestCatalogLoadLandsAndAPromoGaugeWithoutMaximumIsDropped()
        {
            var catalog = new Catalog();
            var shop = new ShopPresenter(catalog, null, null);
            shop.Load();
            shop.Load();
            // The second load lands first, and the first lands after it. Only the latest counts,
            // so Packs stays the empty list, and the promo gauge with maximum 0 is dropped.
            catalog.Loads[1](new ShopData { Packs = new List<CardsPack>(), PromoGauge = Promo(3, 0) });
            catalog.Loads[0](new ShopData { Packs = null });
            Assert.False(shop.Loading);
            Assert.NotNull(shop.Data.Packs);
            Assert.Null(shop.Data.PromoGauge);
            // A gauge with a maximum of 10 is accepted.
            shop.SetGauges(null, Promo(1, 10), null);
            Assert.NotNull(shop.Data.PromoGauge);

            shop.Load();
            // After Dispose, the third load's callback changes nothing.
            shop.Dispose();
            catalog.Loads[2](null);
            Assert.True(shop.Loading);                       // a load in flight at disposal lands nowhere
        }

        [Fact]
        public void ACreditsPurchaseIsSingleFlightAndEndsOnlyWithItsOwnResult()
        {
            var store = new Store();
            bool excluded = false;
            var shop = new ShopPresenter(new Catalog(), store, () => excluded);
            Assert.True(shop.BuyCredits("c100"));
            // Only one purchase runs at a time: the second is refused while c100 is pending.
            Assert.False(shop.BuyCredits("c500"));
            // A completion for another product leaves c100 pending. The null-id failure that
            // follows clears it.
            store.Complete("c500", true);
            Assert.Equal("c100", shop.Pending.ProductId);
            store.Complete(null, false);
            Assert.Null(shop.Pending);

            store.Starts = false;
            Assert.False(shop.BuyCredits("c100"));
            Assert.Null(shop.Pending);                       // a checkout that did not start rolls back
            store.Starts = true;
            excluded = true;
            Assert.False(shop.BuyCredits("c100"));
            // With the exclusion check true, the store is not asked, so Bought holds only the two
            // c100 attempts.
            Assert.Equal(new[] { "c100", "c100" }, store.Bought);

            shop.SelectSection(ShopSection.Credits);
            // Selecting Credits leaves the presenter on the Packs section with its anchor.
            Assert.Equal((ShopSection.Packs, "section:packs"), (shop.Section, shop.ScrollAnchor));
            shop.SetScrollAnchor("item", 1.5f);
            // A fraction of 1.5 is clamped to 1.
            Assert.Equal(1f, shop.ScrollAnchorFraction);

            var other = new Store();
            // Swapping services moves the completion subscription: the old store's result no
            // longer ends the purchase, but the new one's does.
            shop.SetPurchaseService(other);
            excluded = false;
            shop.BuyCredits("c5");
            store.Complete("c5", true);                      // the old service is no longer heard
            Assert.NotNull(shop.Pending);
            other.Complete("c5", true);
            Assert.Null(shop.Pending);
        }

        [Fact]
        public void PopupsCloseByIdOrFromTheTopAndIdsAreNeverReused()
        {
            var shop = new ShopPresenter(new Catalog(), null, null);
            // Ids come from a counter: a is 1, b is 2 and c is 3. Closing a does not free its id.
            var a = shop.OpenPopup("a", null);
            var b = shop.OpenPopup("b", null);
            Assert.True(shop.ClosePopup(a.Id));
            // Closing by id succeeds only once.
            Assert.False(shop.ClosePopup(a.Id));
            shop.OpenPopup("c", null);
            // CloseTopPopup removes the newest popup, c, leaving b with id 2.
            Assert.True(shop.CloseTopPopup());
            Assert.EndsWith("popups=b#2,", shop.Snapshot());
            Assert.True(shop.CloseTopPopup());
            Assert.False(shop.CloseTopPopup());
        }

        // ---- Pack sheet ----

        sealed class PackData : IShopPackInfoData
        {
            public long? Credits { get; set; }
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Always returns the minimum, so any random pick is fixed.
            /// </summary>
            public int RandomRange(int min, int max) => min;
            /// <summary>
            /// Logs the pack id, the quantity and the clan ids in list order, or - when no clan
            /// list is given.
            /// </summary>
            public void BuyPack(CardsPack pack, int qty, List<Clan> clans) => Calls.Add("buy:" + pack.ID + "x" + qty + ":" + (clans == null ? "-" : string.Join("/", clans.Select(c => c.ID))));
            public void OpenPromoGauge() => Calls.Add("promo");
            public void OpenChromaflux() => Calls.Add("chroma");
        }

        sealed class PackHost : IShopPackInfoHost
        {
            public readonly List<string> Calls = new List<string>();
            public void ScreenView(string param) { }
            public void Tap(string tap, string context) => Calls.Add(tap);
            public void Close(bool siteModalToo) => Calls.Add("close:" + siteModalToo);
            public void HideSiteModal() { }
            public void HideRewardsPreview() { }
            public void OpenCreditsOffers() { }
            public void Alert(string titleKey, string textKey) => Calls.Add("alert");
        }

        static CardsPack Pack(int id, int cost, int clans, bool starter = false) =>
            new CardsPack(new Data(O(("id", id), ("cost", cost), ("nbClans", clans), ("isStarter", starter))));

        [Fact]
        public void ThePackQuantityStaysWithinOneToTenAndTheMissingCreditsFollowThePrice()
        {
            var data = new PackData { Credits = 250 };
            var sheet = new ShopPackInfoPresenter(data, new PackHost());
            sheet.ShowPack(Pack(3, 100, 0));
            // Quantity is kept in 1..10. At 10 packs of 100 the price is 1000, which is 750 over
            // the 250 credits.
            sheet.DecQty();
            Assert.Equal(1, sheet.Qty);
            for (int i = 0; i < 12; i++) sheet.IncQty();
            Assert.Equal(10, sheet.Qty);
            Assert.Equal((1000L, false, 750L), (sheet.Price, sheet.CanAfford, sheet.Missing));
            // With credits unknown, affordability is assumed and nothing is missing.
            data.Credits = null;
            Assert.Equal((true, 0L), (sheet.CanAfford, sheet.Missing));

            sheet.ShowPromo(Promo(4, 10));
            // Showing a promo resets quantity to 1. Progress of 4 of 10 leaves 6 missing.
            Assert.Equal((PackInfoMode.Promo, 1, 6), (sheet.Mode, sheet.Qty, sheet.PromoMissing));
            sheet.OpenPromo();
            Assert.Empty(data.Calls);                        // not full yet

            sheet.ShowSkin(new SkinGauge(new Data(O(("nbCredits", 2), ("maxCredits", 5)))));
            // A skin gauge at 2 of 5 credits leaves 3 missing.
            Assert.Equal((PackInfoMode.Skin, 3), (sheet.Mode, sheet.SkinMissing));
        }

        [Fact]
        public void AClanPackNeedsItsClansPickedWhichAreHandedOverInPickOrder()
        {
            var data = new PackData();
            var host = new PackHost();
            var sheet = new ShopPackInfoPresenter(data, host);
            sheet.ShowPack(Pack(7, 100, 2, starter: true));
            Clan a = new Clan(1, "a"), b = new Clan(2, "b"), c = new Clan(3, "c");
            sheet.ToggleClan(b);
            // Buying with one of the pack's two clans only raises the alert.
            sheet.Buy();
            Assert.Equal("alert", host.Calls.Single());
            sheet.ToggleClan(a);
            sheet.ToggleClan(c);                             // over the pack's two clans
            // The clans are listed in pick order, 2 then 1; c was refused.
            Assert.Equal("mode=Pack;site=1;pot=0;qty=1;clans=2,1", sheet.Snapshot());
            sheet.ToggleClan(new Clan(2, "again"));          // the same clan by ID leaves
            sheet.ToggleClan(c);
            sheet.IncQty();
            // With clans 1 and 3 and quantity 2, buying logs the starter and purchase taps and
            // closes the site modal too. The clans are handed over as 1/3.
            sheet.Buy();
            Assert.Equal("alert,buy_starter,purchase_flow_start,close:True", string.Join(",", host.Calls));
            Assert.Equal("buy:7x2:1/3", data.Calls.Single());

            sheet.ShowPack(Pack(8, 100, 0));
            // A pack with no clans buys with no clan list.
            sheet.Buy();
            Assert.Equal("buy:8x1:-", data.Calls.Last());
        }

        [Fact]
        public void TheChromafluxRuleIsTheFirstPlainLine()
        {
            // Blank lines are dropped, Rule comes back as the rule, and the marked-up line is
            // returned. In the second case the single line yields no rule and stays in lines.
            Assert.Equal("Rule", ShopPackInfoPresenter.SplitSkinRule(new List<string> { "", "Rule", "<b>x</b>", "" }, out var lines));
            Assert.Equal(new[] { "<b>x</b>" }, lines);
            Assert.Null(ShopPackInfoPresenter.SplitSkinRule(new List<string> { "50% more" }, out lines));
            Assert.Single(lines);
        }

        // ---- Sale listings ----

        sealed class SalesServices : ISalesPopupServices
        {
            /// <summary>
            /// Each load with its card and callback, so answers can come back in any order.
            /// </summary>
            public readonly List<(Card card, Action<List<MarketOffer>> done)> Loads = new List<(Card, Action<List<MarketOffer>>)>();
            public Action Bought;
            public readonly List<string> Calls = new List<string>();
            public void LoadOffers(Card card, Action<List<MarketOffer>> done) => Loads.Add((card, done));
            /// <summary>
            /// Keeps the purchase completion so the test decides when it finishes.
            /// </summary>
            public void BuyOffer(MarketOffer offer, Action done) => Bought = done;
            public void RefreshMarketAfterBuy(MarketOffer offer) => Calls.Add("refresh");
        }

        static List<MarketOffer> Offers(int n) => Enumerable.Range(1, n).Select(i => new MarketOffer(new Data(O(("id", i))), null)).ToList();

        [Fact]
        public void ListingsRevealSixtyAtATimeAndIgnoreAnAnswerForAnotherCard()
        {
            var services = new SalesServices();
            var sales = new SalesPopupPresenter(services);
            Card a = new Card(1), b = new Card(2);
            sales.Show(a);
            sales.Show(b);
            services.Loads[0].done(Offers(5));
            // Showing b supersedes a, so a's answer of 5 offers is ignored and the popup is still
            // loading.
            Assert.Equal("card=set loading=1 offers=0 shown=0", sales.Snapshot());
            services.Loads[1].done(Offers(150));
            // Of 150 offers, 60 are shown first. Each reveal adds up to 60, ending at 120..150,
            // and then nothing is left.
            Assert.Equal(60, sales.Shown);
            Assert.True(sales.RevealMore(out int from, out int to));
            Assert.True(sales.RevealMore(out from, out to));
            Assert.Equal((120, 150), (from, to));
            Assert.False(sales.RevealMore(out from, out to));

            sales.Buy(sales.Offers[0]);
            services.Bought();
            Assert.Equal("refresh", services.Calls.Single());
            Assert.Same(b, services.Loads[2].card);
            // A finished buy refreshes the market and reloads offers for the shown card, b, so the
            // popup is loading again.
            Assert.Equal("card=set loading=1 offers=0 shown=0", sales.Snapshot());
        }

        // The program signed in (its own start): the Harbor Pack bought (its sample reply wins Bram, Marlo and Nell) is revealed
        // with the copies owned now, the won one among them; the daily legendary bought (Rowan) joins the collection too.
        [Fact]
        public void ThePacksAndTheDailyLegendarysCardsJoinTheCollectionBeforeTheReveal()
        {
            StartTests.SignIn();
            var reveal = Seam<IRewardScreens>.Make();
            // The registered reward screens are kept so the finally block can put them back.
            var screens = Services.Find<IRewardScreens>();
            Func<int, int> owned = id => CardsDB.Instance.CollectionCards[id].CollectionData.TotalOwned;
            var before = new[] { 13, 11, 14 }.Select(owned).ToList();
            List<int> revealed = null;
            // Counts are read at the moment the reward screen shows, which is what proves the
            // cards were added before the reveal.
            reveal.On("ShowRewards", _ => revealed = new[] { 13, 11, 14 }.Select(owned).ToList());
            Services.Register(reveal.It);
            try
            {
                bool pack = false, legendary = false;
                ShopMng.Instance.BuyPack(new CardsPack(new Data(O(("id", 1L), ("name", "Harbor Pack")))), 1, null, (g, s, l) => pack = true);
                Assert.True(TestServer.Pump(() => pack));
                Assert.Equal(before.Select(n => n + 1), revealed);

                // Card 22's count before the legendary purchase.
                int rowan = owned(22);
                ShopMng.Instance.LoadLegendaryOffers(offers => ShopMng.Instance.BuyLegendaryOffer(offers[0].ID, r => legendary = true, null));
                Assert.True(TestServer.Pump(() => legendary));
                Assert.Equal(rowan + 1, owned(22));
            }
            finally { Services.Register(screens); }
        }
    }
}
