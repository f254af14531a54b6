/*
 * Checks the hub presenter against an IHubData that parks each board and workshop load's
 * callbacks, so replies can arrive late, fail after a success, or land after the screen moved on
 * or was disposed. Offer and Board build hub objects from empty data and set their fields
 * directly. The presenter tests compare change events, focus tokens and the Snapshot string. The
 * two tests marked as running against the signed-in program act through the driver and wait with
 * TestServer.Pump or StartTests.Await, each bounded.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.HubScreen;
using UnityEngine.StandIn;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 8, the hub: the exchange board and workshop arriving in any order, its sections, jump links and scroll focus.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class HubTests
    {
        static HubOffer Offer(int id, bool isNew = false) { var o = new HubOffer(new Data()); o.Id = id; o.IsNew = isNew; return o; }
        /// <summary>
        /// fill runs on the new board before it is returned, so a test can add offers inline.
        /// </summary>
        static HubBoard Board(Action<HubBoard> fill = null) { var b = new HubBoard(new Data()); fill?.Invoke(b); return b; }

        /// <summary>
        /// Only Get and Workshop record anything. Get keeps both its success and failure callbacks,
        /// Workshop only its success one. Every other request is accepted and never answered.
        /// </summary>
        sealed class HubData : IHubData
        {
            public readonly List<(Action<HubBoard> ok, Action<string> failed)> Gets = new List<(Action<HubBoard>, Action<string>)>();
            public readonly List<Action<HubWorkshop>> Workshops = new List<Action<HubWorkshop>>();
            public void Get(bool fresh, Action<HubBoard> onLoaded, Action<string> onFailed) => Gets.Add((onLoaded, onFailed));
            public void Workshop(Action<HubWorkshop> onLoaded, Action<string> onFailed) => Workshops.Add(onLoaded);
            public void Picker(int offerId, Action<List<HubPickerEntry>> onLoaded, Action<string> onFailed) { }
            public void Order(int offerId, List<HubCopy> copies, Action<List<Reward>, HubDouble> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Stake(int offerId, List<HubCopy> copies, Action onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Buy(int offerId, Action<List<Reward>> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Subscribe(int offerId, Action<int> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Double(int claimId, Action<bool, List<HubGrant>> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Register(int offerId, HubCardRef piece, Action onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Exchange(int offerId, HubCardRef piece, Action<HubCardRef> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void Bid(int offerId, long maxBid, Action<long> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused) { }
            public void History(Action<List<HubHistoryDeal>, int> onLoaded, Action<string> onFailed) { }
            public void WorkshopCards(string show, string search, int page, Action<HubWorkshopPage> onLoaded, Action<string> onFailed) { }
            public void WorkshopCraft(int characterId, int step, Action<HubWorkshopOutcome> onDone, Action<HubBoard> onBoard, Action<HubWorkshop> onWorkshop, Action<int, string> onRefused) { }
        }

        sealed class HubHost : IHubHost
        {
            public int Refreshed;
            /// <summary>
            /// Counts the home-notification refreshes the presenter asks for.
            /// </summary>
            public void RefreshHomeNotifications() => Refreshed++;
            public void OpenMarket() { }
        }

        [Fact]
        public void ARefreshKeepsUnseenNewBadgesAndABoardArrivingInASubPageWaitsForTheReturn()
        {
            var data = new HubData();
            var hub = new HubPresenter(data, new HubHost());
            var changes = new List<HubChange>();
            hub.Changed += changes.Add;
            hub.Open("workshop");
            Assert.Equal("collectors", hub.Section);
            data.Gets[0].ok(Board(b => b.Orders.Add(Offer(1, isNew: true))));
            // This failure arrives after a board was already shown, so it is not recorded as
            // LoadError.
            data.Gets[0].failed("late error");
            Assert.Null(hub.LoadError);                      // a board is drawn: the error is dropped

            hub.EnterSubPage();
            // Cleared here so the check below sees only what the refresh raises while the sub-page
            // is open.
            changes.Clear();
            hub.Load(true);
            // The refreshed board lists offer 1 as not new, yet its IsNew badge from the first
            // board survives. No change is raised while the sub-page is open.
            data.Gets[1].ok(Board(b => { b.Orders.Add(Offer(1)); b.Orders.Add(Offer(2)); }));
            // Answers the second workshop request made so far.
            data.Workshops[1](new HubWorkshop(new Data()));
            Assert.Empty(changes);
            Assert.True(hub.Board.Orders[0].IsNew);
            // Back on the board page, the held-back changes arrive as one combined Page | Board
            // change.
            hub.ShowBoardPage();
            Assert.Equal(HubChange.Page | HubChange.Board, changes.Single());

            hub.Open("business");
            // Opening another section drops the board. Its failure is reported. After Dispose, a
            // late success no longer sets a board.
            Assert.Null(hub.Board);
            data.Gets[2].failed("down");
            Assert.Equal("down", hub.LoadError);
            hub.Dispose();
            data.Gets[2].ok(Board());
            Assert.Null(hub.Board);
        }

        [Fact]
        public void JumpLinksShowOnlySectionsWithContentAndAStaleSectionFallsBackToTheFirst()
        {
            var hub = new HubPresenter(new HubData(), new HubHost());
            hub.Open("legendaries", load: false);
            hub.Preload(Board(b =>
            {
                b.Exchanges.Add(Offer(5));
                b.UpcomingExchanges.Add(Offer(6, isNew: true));
                b.UpcomingExchanges.Add(Offer(7));
                b.NextAuctionAt = 99;
                b.Finds.Add(Offer(8, isNew: true));
            }), null);
            // Exchanges count 3: one exchange plus two upcoming ones. A new finds offer adds the *
            // marker. Auctions stay at 0 even though NextAuctionAt is set.
            Assert.Equal("section=legendaries sub=0 focus=legendaries board=1 workshop=0 [collectors:0] [finds:1*] [exchanges:3] [auctions:0]", hub.Snapshot());
            // Legendaries is not among the jump links, so the section falls back to the first
            // link, collectors.
            hub.ResolveSection(hub.JumpLinks());
            Assert.Equal("collectors", hub.Section);
            // SelectSection reports false when the section is already current and true when it
            // changes.
            Assert.False(hub.SelectSection("collectors"));
            Assert.True(hub.SelectSection("finds"));
        }

        [Fact]
        public void TheWorkshopFocusWaitsForTheShelfWhileOtherFocusesAreTakenAtOnce()
        {
            var hub = new HubPresenter(new HubData(), new HubHost());
            hub.Open("orders", load: false);
            Assert.Equal("orders", hub.TakeFocus(false));
            // The orders focus was consumed by the first take.
            Assert.Null(hub.TakeFocus(false));

            hub.EnterSubPage();
            hub.WorkshopAfterCraft(new HubWorkshop(new Data()));
            // A craft while the sub-page is open sets no focus yet.
            Assert.Null(hub.PendingFocus);                   // parked until the panel closes
            hub.Crafted();
            Assert.Equal("workshop", hub.TakeFocus(false));
            // The workshop focus outlives a take with false and is consumed only by a take with
            // true.
            Assert.Equal("workshop", hub.TakeFocus(true));
            Assert.Null(hub.TakeFocus(true));
        }

        // The program signed in (its own start): a deal closed (hub.order's sample reply wins Tess) is revealed with the copies
        // owned now, the won one among them, though the reload after it replaces Tess's record; so is a craft (Tess in Golden
        // Aura), whose reveal reads the collection card as the reply comes: the copies it burned taken off.
        [Fact]
        public void ADealsAndACraftsCardJoinTheCollectionBeforeTheReveal()
        {
            StartTests.SignIn();
            // Reads card 12's collection entry afresh on each call, so a reload that replaces the
            // entry shows up as a different instance.
            Func<CollectionData> tess = () => CardsDB.Instance.CollectionCards[12].CollectionData;
            var before = tess();
            int owned = before.TotalOwned, crafted = -1;
            List<Reward> won = null;
            HubHandler.Order(801, new List<HubCopy>(), (rewards, dbl) => won = rewards, null, null);
            // Waits until the order's rewards arrived and the reload replaced the entry. The won
            // card's count must then be one above the count before the order.
            Assert.True(TestServer.Pump(() => won != null && tess() != before));   // the reload is in
            Assert.Equal(owned + 1, won.Single().Card.CollectionData.TotalOwned);

            tess().AddOwned(1, "", 1);   // Classic x2, as the workshop board reads
            owned = tess().TotalOwned;
            int burned = -1;
            // crafted reads the collection count at the moment the reply arrives. It must equal
            // the earlier count minus every burned copy plus the one crafted.
            HubHandler.WorkshopCraft(12, 1, outcome => { crafted = tess().TotalOwned; burned = outcome.Burned.Sum(b => b.Copies); }, null, null, null);
            Assert.True(TestServer.Pump(() => crafted >= 0));
            Assert.Equal(owned - burned + 1, crafted);
        }

        // The program signed in: deal 801's picker, its keep-one rule switched there and back; the foot holds one warning
        // and one confirm, of the picks shown, not one more of each per switch.
        [Fact]
        public void SwitchingThePickersKeepOneRuleLeavesOneConfirm()
        {
            StartTests.SignIn();
            // One deadline shared by every wait in this test.
            var limit = DateTime.UtcNow.AddSeconds(30);
            try
            {
                HubUITKView.Show();
                UIInput.Click(StartTests.Await(() => Driver.Find("@HubUITKView Close the deal"), limit, "the deal's Close"));
                UIInput.Click(StartTests.Await(() => Driver.Find("@HubUITKView Keep one per card"), limit, "the picker's rules"));
                UIInput.Click(Driver.Find("@HubUITKView Keep one per level"));
                var foot = Driver.Screen("HubUITKView");
                // Exactly one confirm and one warning each after switching the rule there and
                // back.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(foot, "\"Destroy and close\""));
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(foot, "\"These copies are DESTROYED"));
            }
            finally { HubUITKView.Instance?.Hide(); }
        }
    }
}
