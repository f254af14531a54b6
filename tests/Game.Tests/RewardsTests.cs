/*
 * Tests four rewards presenters: the reveal screen and its summary, the light rewards sheet, the
 * prize preview and the daily calendar. Unlike the other test files, it builds small hand-written
 * fakes of each presenter's data, host and service interfaces. These answer from fixed
 * dictionaries and record the calls made on them as strings. Static layout helpers of the light
 * sheet and the preview are checked directly with worked numbers. Rewards and cards are built from
 * plain dictionaries through the PlayTests.D helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.LightRewards;
using UR.Game.Screens.RewardsCalendar;
using UR.Game.Screens.RewardsPreview;
using UR.Game.Screens.RewardsScreen;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 16, Rewards: the reveal and its summary, the light sheet's grid, the prize preview's lines, the daily calendar.</summary>
    public class RewardsTests
    {
        /// <summary>
        /// Market data for card id 1 with one price, for the normal state only.
        /// </summary>
        static Dictionary<string, object> Market(long price) => new Dictionary<string, object> { { "id", 1L }, { "market", new Dictionary<string, object> { { "normal", new Dictionary<string, object> { { "price", price } } } } } };

        /// <summary>
        /// An ownPrice of -1 leaves the card without market data; any value from 0 up attaches one
        /// with that normal price.
        /// </summary>
        static Reward CardReward(int id, string state = "normal", long ownPrice = -1)
        {
            var card = new Dictionary<string, object> { { "id", (long)id }, { "state", state }, { "name", "c" + id } };
            var r = new Reward(PlayTests.D(("type", "card"), ("card", card)));
            if (ownPrice >= 0) r.Card.MarketData = new MarketData(new Data(Market(ownPrice)));
            return r;
        }
        static Reward Other(string type, long value) => new Reward(PlayTests.D(("type", type), ("value", value)));

        /// <summary>
        /// Collection prices and owned counts keyed by card id; an id not listed gives null market
        /// data and a count of 0.
        /// </summary>
        sealed class ScreenData : IRewardsScreenData
        {
            public Dictionary<int, long> Collection = new Dictionary<int, long>();
            public Dictionary<int, int> Owned = new Dictionary<int, int>();
            public MarketData CollectionMarketData(int cardId) => Collection.TryGetValue(cardId, out var p) ? new MarketData(new Data(Market(p))) : null;
            public int OwnedCount(Card c) => Owned.TryGetValue(c.ID, out var n) ? n : 0;
        }

        /// <summary>
        /// Each snapshot returns a set holding the running snapshot count, so Reveals shows which
        /// snapshot every reveal was given.
        /// </summary>
        sealed class ScreenHost : IRewardsScreenHost
        {
            public int Snapshots; public readonly List<HashSet<long>> Reveals = new List<HashSet<long>>();
            public HashSet<long> SnapshotCertificates() { Snapshots++; return new HashSet<long> { Snapshots }; }
            public void RevealCertificates(List<Reward> rewards, HashSet<long> before) => Reveals.Add(before);
            public bool OpenNotifications() => true;
        }

        [Fact]
        public void TheSummaryMergesCardsByIdAndStateAndSumsRewardsButNotStickers()
        {
            // The collection has normal prices for cards 2 and 3 only.
            var data = new ScreenData { Collection = { { 2, 40 }, { 3, 7 } } };
            var p = new RewardsScreenPresenter(data, new ScreenHost());
            p.Begin(new List<Reward>
            {
                CardReward(1, ownPrice: 100), CardReward(1), CardReward(1, "gold"), CardReward(2, ownPrice: 0), CardReward(3, "gold"),
                Other("clintz", 50), Other("sticker", 4), Other("clintz", 25), Other("sticker", 4),
            });
            // The 30 added before BuildSummary does not show in the 140 below.
            p.AddToPackValue(30);
            p.BuildSummary();
            Assert.Equal(140, p.PackValue);                            // 100 own + 40 from the collection; no price for card 3 in gold, nor card 1 without data
            Assert.Equal(new[] { ("c1", "normal", 2), ("c1", "gold", 1), ("c2", "normal", 1), ("c3", "gold", 1) },
                p.CardsSummary.Select(kv => (kv.Key.Name, kv.Key.State, kv.Value)));
            // Clintz rewards are summed to 75, while each sticker keeps its own entry.
            Assert.Equal(new[] { ("clintz", 75L), ("sticker", 4L), ("sticker", 4L) }, p.RewardsSummary.Select(kv => (kv.Key.Type, kv.Value)));
            // All five card rewards count as won cards, gold copies included.
            Assert.Equal(5, p.WonCards().Count);

            var noPrice = CardReward(3, "normal", ownPrice: 0).Card;
            p.FillMissingMarketData(noPrice);
            // A card whose own price is 0 takes the collection price, 7, for card 3.
            Assert.Equal(7, noPrice.MarketData.GetPriceForState("normal"));
        }

        [Theory]
        [InlineData(2, false, true)]    // owning as many as the batch brought: new
        [InlineData(3, false, false)]
        [InlineData(0, true, false)]    // already announced in this batch
        public void ACardIsNewWhenNoMoreCopiesAreOwnedThanTheBatchBrought(int owned, bool marked, bool isNew)
        {
            // The batch brings two copies of card 1, so owning 2 counts as new and owning 3 does
            // not.
            var data = new ScreenData { Owned = { { 1, owned } } };
            var p = new RewardsScreenPresenter(data, new ScreenHost());
            p.Begin(new List<Reward> { CardReward(1), CardReward(1), CardReward(2) });
            // A card marked in this batch is not announced again, whatever the owned count.
            if (marked) p.MarkNewCard(1);
            Assert.Equal(isNew, p.IsNewCard(p.Rewards[0].Card));
        }

        [Fact]
        public void TheRevealGatesTapsClosesOnceAndRevealsCertificatesOncePerBatch()
        {
            var host = new ScreenHost();
            var p = new RewardsScreenPresenter(new ScreenData(), host);
            p.Begin(new List<Reward> { CardReward(1), CardReward(2) });
            Assert.True(p.SummaryAfterLast);
            // Auto play cannot be turned on while the pack is still sealed.
            Assert.False(p.ToggleAuto(packSealed: true));
            Assert.True(p.CanTap(false));
            Assert.True(p.ToggleAuto(false));
            // Once auto play is on, taps are no longer taken.
            Assert.False(p.CanTap(false));
            p.Advance(); p.Advance();
            // Two Advance calls reach the end of the two rewards, so nothing follows index 2.
            Assert.False(p.HasNext(2));
            Assert.True(p.BeginClosing());
            // Only the first BeginClosing starts the close; a second returns false.
            Assert.False(p.BeginClosing());
            p.Closed(); p.Closed();
            Assert.Equal("rewards=2;current=2;auto=1;closing=1;value=0;cards=0;others=0", p.Snapshot());

            p.Begin(new List<Reward> { Other("xp", 5) });
            // Begin resets the index, auto and closing state for the new batch.
            Assert.Equal("rewards=1;current=0;auto=0;closing=0;value=0;cards=0;others=0", p.Snapshot());
            p.Closed();
            // One reveal per batch, fed snapshots 1 and 2; the second Closed on the first batch
            // added none.
            Assert.Equal(new long[] { 1, 2 }, host.Reveals.Select(r => r.Single()));
        }

        sealed class LightHost : ILightRewardsHost
        {
            public readonly List<string> Calls = new List<string>();
            public void CloseBattleZoom() => Calls.Add("zoom");
            public void HideInfoCard() => Calls.Add("info");
            /// <summary>
            /// Only sticker 4 is owned, so sticker 5 is kinded as Other below.
            /// </summary>
            public bool HasSticker(int id) => id == 4;
            public void LogView() => Calls.Add("log");
        }

        [Fact]
        public void TheLightSheetClosesWhatCoversItAndKindsItsRewards()
        {
            var host = new LightHost();
            var p = new LightRewardsPresenter(host);
            p.Show(new List<Reward> { CardReward(1), Other("sticker", 4), Other("sticker", 5), Other("clintz", 5) }, "", "Well done");
            // An empty title shows as "-"; the card, the owned sticker and then two Others make up
            // the items.
            Assert.Equal("open=True;title=-;caption=Well done;items=Card,Sticker,Other,Other", p.Snapshot());
            // Showing closes the battle zoom, then the info card, then logs the view, in that
            // order.
            Assert.Equal(new[] { "zoom", "info", "log" }, host.Calls);
            p.Closed();
            // Closing empties the items but keeps the caption.
            Assert.Equal("open=False;title=-;caption=Well done;items=", p.Snapshot());
        }

        [Theory]
        [InlineData(2, 400, 0, 169, 234.72)]     // no height budget: the first count that fits MinCell
        [InlineData(6, 400, 500, 107, 148.61)]   // 2 columns are too tall, 3 fit
        [InlineData(10, 400, 100, 77, 106.94)]   // nothing fits: the last width tried is kept
        [InlineData(3, 20, 0, 1, 1)]             // a tiny viewport clamps to 1
        public void TheGridAddsColumnsUntilItsRowsFit(int n, float width, float availH, float cellW, double cellH)
        {
            LightRewardsPresenter.CellSize(n, width, availH, out var w, out var h);
            Assert.Equal(cellW, w);
            Assert.Equal(cellH, h, 2);
        }

        [Theory]
        [InlineData(800, 600, 500, 604)]
        [InlineData(800, float.NaN, 500, 626)]
        [InlineData(float.NaN, 600, 500, 0)]
        public void TheGridBudgetIsNinetyPercentOfTheRootLessTheChrome(float root, float sheet, float scroll, float budget)
            => Assert.Equal(budget, LightRewardsPresenter.GridHeightBudget(root, sheet, scroll), 3);

        sealed class PreviewData : IRewardsPreviewData
        {
            /// <summary>
            /// Ids below 50 resolve to cards named "card" plus the id; higher ids do not resolve.
            /// </summary>
            public bool TryCard(int id, out Card card) { card = id < 50 ? new Card(PlayTests.D(("id", (long)id), ("name", "card" + id))) : null; return card != null; }
            /// <summary>
            /// Every sticker lookup succeeds, with a null sticker.
            /// </summary>
            public bool TrySticker(int id, out Sticker sticker) { sticker = null; return true; }
        }

        sealed class PreviewHost : IRewardsPreviewHost
        {
            public readonly List<string> Calls = new List<string>();
            public void Hide() => Calls.Add("hide");
            public void ShowCardInfo(Card card) => Calls.Add("card:" + card.ID);
        }

        /// <summary>
        /// Flattens a line as Kind|label|Qty|Note|Tag|Jackpot, taking the label from Label, else
        /// LabelKey, else LabelKeys joined with LabelSeparator.
        /// </summary>
        static string Describe(PrizeLine l) => $"{l.Kind}|{l.Label ?? l.LabelKey ?? (l.LabelKeys == null ? "" : string.Join(l.LabelSeparator, l.LabelKeys))}|{l.Qty}|{l.Note}|{l.Tag}|{l.Jackpot}";

        /// <summary>
        /// Spaced or dotted thousands such as "1 200" and "1.500" become 1200 and 1500. A
        /// parenthesised percent becomes the tag with its space dropped, and other parenthesised
        /// text the note. Card 77 does not resolve, so that line is a single card. A 100% share
        /// marks a jackpot instead of a tag. A trailing ": 3" sets the quantity. Short labels turn
        /// the common and rare sprites into words, but a line with an unknown sprite keeps its raw
        /// text.
        /// </summary>
        [Theory]
        [InlineData("<sprite name=clintz>: 1 200 (55 %)", false, "Currency||1200||55%|False")]
        [InlineData("<sprite name=\"xp\"> (bonus): 1.500", false, "Currency||1500|bonus||False")]
        [InlineData("card:12 in a box (7,5%)", false, "Card|card12|1||7,5%|False")]
        [InlineData("card:12 or card:77 maybe", false, "Card|card12|1|||False")]
        [InlineData("One of card:12, card:99 and card:13 here", false, "Draw|1 character drawn among these {0}|1|||False")]
        [InlineData("Pack <sprite name=legendary> (100%)", false, "Back|Pack <sprite name=legendary>|1|||True")]
        [InlineData("Chest (from the weekly ranking event): 3", false, "Back|Chest|3|from the weekly ranking event||False")]
        [InlineData("Pack <sprite name=common> / <sprite name=rare>", true, "Back|Common / Rare|1|||False")]
        [InlineData("Pack <sprite name=common> <sprite name=odd>", true, "Back|<sprite name=common> <sprite name=odd>|1|||False")]
        public void AServerLineBecomesItsTile(string line, bool shortLabels, string tile)
            => Assert.Equal(tile, Describe(new RewardsPreviewPresenter(new PreviewData(), new PreviewHost()).ParseServerLine(line, shortLabels)));

        [Fact]
        public void TheLeadingRuleIsLiftedAndExtrasCarryTheirNoteAndJackpot()
        {
            var host = new PreviewHost();
            var p = new RewardsPreviewPresenter(new PreviewData(), host);
            // The blank line is skipped, the leading "· " line becomes the rule, and the bold tags
            // are stripped.
            var lines = p.FromServerLines(new[] { " ", "· Pick one of these", "<b>card:1</b> (50%)", "Second rule line" },
                new[] { new PrizeExtra { Note = "Jackpot", Jackpot = true, Lines = new[] { "ignored rule", "<sprite name=rare> Pack (from a very long story)" } } }, false, out var rule);
            Assert.Equal("Pick one of these", rule);
            // The second rule line is not leading, so it stays a tile. The extra's first line is
            // dropped, and its note joins the parenthesised text with " · ".
            Assert.Equal(new[] { "Card|card1|1||50%|False", "Back|Second rule line|1|||False", "Back|<sprite name=rare> Pack|1|Jackpot · from a very long story||True" }, lines.Select(Describe));

            bool claimed = false;
            // One true flag among six gives one jackpot and five regular tiles.
            p.Open("Prizes", "", "rule", new[] { false, true, false, false, false, false }, true, () => claimed = host.Calls.Contains("hide"));
            Assert.Equal("open=True;title=Prizes;sub=;rule=RULE;regular=5;jackpots=1;wide=True;action=True", p.Snapshot());
            p.Claim();
            // The claim callback saw "hide" already recorded, so Claim hides the preview before
            // running it.
            Assert.True(claimed);
            Assert.Equal("rwp-tile solo", RewardsPreviewPresenter.TileClass(false, 1));
            p.Open("Prizes", null, null, null, false, () => claimed = false);
            // Opening with the action flag false shows no action even though a callback is passed.
            Assert.False(p.HasAction);
        }

        sealed class CalendarServices : IRewardsCalendarServices
        {
            public readonly List<string> Calls = new List<string>();
            public List<RewardsCalendarDay> Days;
            public string BackgroundUrl => "bg";
            public void SetHasUnclaimed(bool value) => Calls.Add("unclaimed:" + value);
            /// <summary>
            /// Both calls answer at once, and Days starts null.
            /// </summary>
            public void GetCalendar(Action<List<RewardsCalendarDay>> done) => done(Days);
            public void RefreshHomeNotification() => Calls.Add("notify");
            public void ShowClaimedRewards(List<Reward> rewards) => Calls.Add("claimed-rewards");
            public void Claim(RewardsCalendarDay day, Action<List<Reward>> done) { Calls.Add("claim:" + day.ID); done(new List<Reward>()); }
            public void ShowNewRewards(List<Reward> rewards) => Calls.Add("new-rewards");
        }

        static RewardsCalendarDay Day(string id, bool available, bool claimed) => new RewardsCalendarDay(PlayTests.D(("id", id), ("available", available), ("claimed", claimed)));

        [Fact]
        public void TheCalendarFlagsUnclaimedDaysAndAClaimReloadsIt()
        {
            var s = new CalendarServices();
            var p = new RewardsCalendarPresenter(s);
            p.Show();
            Assert.Equal("days=0", p.Snapshot());
            // A null day list shows no days and reports nothing unclaimed.
            Assert.Equal(new[] { "unclaimed:False" }, s.Calls);

            s.Days = new List<RewardsCalendarDay> { Day("1", true, true), Day("2", true, false), Day("3", false, false), Day("4", false, true) };
            s.Calls.Clear();
            p.Show();
            Assert.Equal("days=4 claimed avail locked claimed", p.Snapshot());
            foreach (var d in s.Days) p.Tap(d);
            // Show reports false and then true, then refreshes the home notification. Claimed day
            // 1 shows its rewards and available day 2 is claimed, which reloads and repeats that
            // sequence before the new rewards. The locked day 3 and the claimed, unavailable day 4
            // make no calls.
            Assert.Equal(new[] { "unclaimed:False", "unclaimed:True", "notify", "claimed-rewards", "claim:2", "unclaimed:False", "unclaimed:True", "notify", "new-rewards" }, s.Calls);
        }
    }
}
