/*
 * Unit tests drive the community, community hub, messaging sheet, Spot wall, Spot promotion, toast
 * and new-bloods presenters through Seam fakes of their host and data interfaces. The tests then
 * check Snapshot strings, exposed state and the calls logged on those fakes. A test usually stubs
 * values with On and lets the presenter send its requests. It answers them later with Complete, or
 * by invoking a callback taken from the call log, so answers can arrive out of order or after the
 * presenter has moved on. The second class signs in to the running program, drives it through the
 * Player driver and reads the live UI tree.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.AdvancedNotifications;
using UR.Game.Screens.Community;
using UR.Game.Screens.CommunityHub;
using UR.Game.Screens.MessagingSheet;
using UR.Game.Screens.NewBloods;
using UR.Game.Screens.SpotPromotion;
using UR.Game.Screens.SpotWall;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 20: follows, the community hub, notifications and messaging, the Spot wall and its promotion.</summary>
    public class CommunityTests
    {
        /// <summary>
        /// Builds Given players with these IDs, in the order given; the tests pass these lists as
        /// pages of loaded players.
        /// </summary>
        static List<Player> Players(params int[] ids) => ids.Select(i => Given.Player(i)).ToList();

        /// <summary>
        /// Each row gives the clubs flag, the followed flag, the followers count the host reports,
        /// and the prefix the snapshot must start with after Enter. The clubs flag wins over the
        /// followed flag. With neither flag, the Friends tab shows the followers list only when
        /// there are followers, so a count of 0 falls back to the followed list.
        /// </summary>
        [Theory]
        [InlineData(true, false, 3, "tab=Clubs;followers=True")]
        [InlineData(false, true, 3, "tab=Friends;followers=False")]
        [InlineData(false, false, 0, "tab=Friends;followers=False")]   // no followers: the followed list
        [InlineData(false, false, 3, "tab=Friends;followers=True")]
        public void EnteringTheCommunityPicksTheTabOnceFromTheForceFlags(bool clubs, bool followed, int followers, string landed)
        {
            // ClubsUnlocked is stubbed true so that the clubs flag can actually land on the Clubs
            // tab.
            var host = Seam<ICommunityHost>.Make().On("FollowersCount", followers).On("ClubsUnlocked", true);
            var c = new CommunityPresenter(host.It) { ForceToClubs = clubs, ForceToFollowed = followed };
            c.Enter();
            Assert.StartsWith(landed, c.Snapshot());
            // Enter clears both force flags, so they steer only the one entry that follows them.
            Assert.False(c.ForceToClubs || c.ForceToFollowed);
        }

        /// <summary>
        /// Paging: one request in flight at a time, no request once a page says there is no next
        /// one, and none before the host's After delay has completed.
        /// </summary>
        [Fact]
        public void ScrollingAsksForOneNextPageUntilTheLastAndTheDelayHasPassed()
        {
            var host = Seam<ICommunityHost>.Make().On("FollowersCount", 3);
            var c = new CommunityPresenter(host.It);
            c.Enter();
            // The first page holds one player and says more pages follow.
            host.Complete("LoadFollowers", Players(1), true);
            c.Scrolled(true);
            c.Scrolled(true);
            // Enter asked for page 0 and the first scroll asked for page 1. The second scroll
            // added nothing because page 1 was still loading.
            Assert.Equal(new object[] { 0, 1 }, host.Log.Where(x => x.Name == "LoadFollowers").Select(x => x.Args[0]));
            // Page 1 arrives and is marked as the last one.
            host.Complete("LoadFollowers", Players(2), false);
            // Completing After ends the delay that follows a page. Because the last page said
            // there is no next one, the following scroll still asks for nothing.
            host.Complete("After");
            c.Scrolled(true);
            Assert.Equal(2, host.Count("LoadFollowers"));
            Assert.Contains("page=1;next=False;loading=False", c.Snapshot());
        }

        // --- Community hub

        static (CommunityHubPresenter, Seam<ICommunityHubData>, Seam<ICommunityHubNavigation>) Hub(bool webLight = false)
        {
            // SortPinnedFirst hands back its first argument unchanged, no muted IDs are stored,
            // and FriendsCount is -1. With -1 the hub has to count friends by walking the
            // LoadFriends pages.
            var data = Seam<ICommunityHubData>.Make().On("SortPinnedFirst", a => a[0]).On("EmoteMuteIds", new List<int>()).On("FriendsCount", -1);
            var nav = Seam<ICommunityHubNavigation>.Make();
            // The two seams are returned with the presenter so that each test can stub values and
            // answer the requests the presenter makes.
            return (new CommunityHubPresenter(data.It, nav.It, new CommunityHubCaps { WebLight = webLight }), data, nav);
        }

        [Fact]
        public void ContactsAreFilteredSearchedAndListedOnlineFirst()
        {
            // The web-light venue is used here.
            var (h, data, _) = Hub(true);
            h.Show(CommunityHubPresenter.Followers);
            var rows = new List<Player>
            {
                Given.Player(1, "name", "Ann", "followed", true),
                Given.Player(2, "name", "bob", "isOnline", true),
                Given.Player(3, "name", "Abe", "isOnline", true),
                Given.Player(4, "name", "Zed"),
            };
            data.Complete("LoadFollowers", rows, true);
            // Online players come first and each group keeps the loaded order: 2 and 3 are online,
            // then 1 and 4.
            Assert.Equal(new[] { 2, 3, 1, 4 }, h.VisibleContacts(out var busy).Select(p => p.ID));
            // The page said more may follow, so the list reports itself as still filling.
            Assert.True(busy);   // more pages may come

            h.ApplyFilter(new NetworkRow { Filter = NetworkFilter.FollowersNotFriends });
            // The query is trimmed and matched ignoring case, so "  B " keeps the two names that
            // contain a b: players 2 and 3.
            h.SetQuery("  B ");
            Assert.Equal(new[] { 2, 3 }, h.VisibleContacts(out _).Select(p => p.ID));
            h.OnSortPicked(1);
            // Sort option 1 orders by name ignoring case, which puts the name starting with A
            // (player 3) before the one starting with b (player 2).
            Assert.Equal(new[] { 3, 2 }, h.VisibleContacts(out _).Select(p => p.ID));
            // With two visible rows and more pages on the server, the hub asks to load more.
            Assert.True(h.ShouldTopUp(2));
        }

        [Fact]
        public void APageForATabLeftMeanwhileIsDropped()
        {
            var (h, data, _) = Hub(true);
            h.Show(CommunityHubPresenter.Followers);
            // The tab changes while the followers page is still on its way.
            h.SelectTab(CommunityHubPresenter.Following);
            // This answer belongs to the Followers tab, which is no longer shown.
            data.Complete("LoadFollowers", Players(1, 2), true);
            Assert.Empty(h.People);
            Assert.True(h.Loading);   // the new tab's first page was asked for
            // The page for the tab now shown is taken.
            data.Complete("LoadFollowed", Players(3), false);
            Assert.Equal(new[] { 3 }, h.People.Select(p => p.ID));
        }

        [Fact]
        public void MutedPlayersAreListedInTheStoredOrderWhateverTheRepliesOrder()
        {
            var (h, data, _) = Hub();
            // Three muted IDs are stored, in the order 5, 6, 7.
            data.On("EmoteMuteIds", new List<int> { 5, 6, 7 });
            h.Show(CommunityHubPresenter.Mutes);
            // Showing the mutes sends one FindPlayer per stored ID. The second argument of each
            // call is its reply callback, which the test invokes by hand below.
            var finds = data.Log.Where(c => c.Name == "FindPlayer").ToList();
            Assert.Equal(3, finds.Count);
            ((Action<Player>)finds[2].Args[1])(Given.Player(7));
            ((Action<Player>)finds[0].Args[1])(Given.Player(5));
            // Two of the three replies are in, so the list is still loading.
            Assert.True(h.SiteListLoading);
            ((Action<Player>)finds[1].Args[1])(null);
            // The null reply for 6 is left out. The others follow the stored order 5, 6, 7, not
            // the reply order 7 then 5.
            Assert.Equal(new[] { 5, 7 }, h.SitePlayers.Select(p => p.ID));
            Assert.False(h.SiteListLoading);
        }

        [Fact]
        public void NetworkCountsUseTheFriendsWalkWhenTheServerDoesNotKnow()
        {
            // The signed-in player belongs to club 9.
            var me = Given.Player(1); me.Club = Given.Club(9, 2);
            var (h, data, _) = Hub();
            data.On("Me", me).On("FollowersCount", 5).On("FollowedCount", 2);
            h.Show(null);
            // The server's -1 is kept until the friends walk ends.
            Assert.Equal(-1, h.StatFriends);
            // Until the walk has counted the friends, only the ClubFriends row is offered.
            Assert.Equal(new[] { NetworkFilter.ClubFriends }, h.NetworkRows().Select(r => r.Filter));
            var clubmate = Given.Player(2); clubmate.Club = Given.Club(9, 3);
            // The first friends page holds a club-9 clubmate and an online player, and says more
            // pages follow.
            data.Complete("LoadFriends", new List<Player> { clubmate, Given.Player(3, "isOnline", true) }, true);
            // Because more pages follow, the hub asks for the next page, index 1.
            Assert.Equal(1, (int)data.Last("LoadFriends")[0]);
            data.Complete("LoadFriends", Players(4), false);
            // Three friends over two pages, one of them online.
            Assert.Equal(3, h.StatFriends);
            Assert.Equal(1, h.StatFriendsOnline);
            // Once the walk is done, the network rows go beyond ClubFriends; the test pins their
            // values in order.
            Assert.Equal("2,0,1", string.Join(",", h.NetworkRows().Select(r => r.Value)));
        }

        [Fact]
        public void FriendsAmongFollowersAndFollowedAreMarkedBothSoTheNotFriendsFiltersLeaveThemOut()
        {
            var (h, data, _) = Hub();
            h.Show(null);
            // Player 2 arrives as the only friend, on a last page.
            data.Complete("LoadFriends", Players(2), false);
            h.ApplyFilter(new NetworkRow { Filter = NetworkFilter.FollowersNotFriends });
            var followers = Players(2, 3); followers.ForEach(p => p.Following = true);   // as CommunityHandler marks a page
            // The followers page also holds player 2.
            data.Complete("LoadFollowers", followers, false);
            // Player 2 is a friend, so the not-friends filter leaves only player 3.
            Assert.Equal(new[] { 3 }, h.VisibleContacts(out _).Select(p => p.ID));
            Assert.True(followers[0].Followed);   // its button reads Followed, not Follow back

            h.ApplyFilter(new NetworkRow { Filter = NetworkFilter.FollowingNoBack });
            var followed = Players(2, 4); followed.ForEach(p => p.Followed = true);
            // The followed page repeats player 2, the friend. The FollowingNoBack filter keeps
            // only player 4.
            data.Complete("LoadFollowed", followed, false);
            Assert.Equal(new[] { 4 }, h.VisibleContacts(out _).Select(p => p.ID));
        }

        /// <summary>
        /// Each row gives the venue flag, the tab asked for, the followers count and the tab landed
        /// on. On the web-light venue a null ask with no followers lands on Following. On the other
        /// venue, "contacts" lands on Friends.
        /// </summary>
        [Theory]
        [InlineData(true, "spot", 3, CommunityHubPresenter.Followers)]
        [InlineData(true, null, 0, CommunityHubPresenter.Following)]
        [InlineData(false, "contacts", 0, CommunityHubPresenter.Friends)]
        public void ShowFallsBackToTheTabsTheVenueHas(bool webLight, string asked, int followers, string landed)
        {
            var (h, data, _) = Hub(webLight);
            data.On("FollowersCount", followers);
            h.Show(asked);
            Assert.Equal(landed, h.CurTab);
        }

        // --- Messaging

        static Notification Notif(int id, bool read = false) => new Notification(new Data(Given.D("id", (long)id, "isRead", read, "title", "t" + id, "message", "")));

        /// <summary>
        /// InClub feeds the club checks. ClubChatOnly marks a venue that offers the club chat
        /// alone.
        /// </summary>
        static (MessagingSheetPresenter, Seam<IMessagingData>, Seam<IMessagingHost>) Messaging(bool inClub = true, bool clubOnly = false)
        {
            var data = Seam<IMessagingData>.Make().On("InClub", inClub);
            var host = Seam<IMessagingHost>.Make();
            return (new MessagingSheetPresenter(data.It, host.It, new MessagingCaps { ClubChatOnly = clubOnly }), data, host);
        }

        /// <summary>
        /// Each row gives the tab asked for, club membership, the club-only cap and the tab
        /// expected. The club tab needs membership. Unknown or null names fall back to notifs, and
        /// a club-only venue turns a dm request into club.
        /// </summary>
        [Theory]
        [InlineData("club", true, false, "club")]
        [InlineData("club", false, false, "notifs")]
        [InlineData("dm", true, false, "dm")]
        [InlineData("nope", true, false, "notifs")]
        [InlineData("dm", true, true, "club")]      // a club-only venue
        [InlineData(null, false, true, "notifs")]
        public void ASummonsLandsOnAnAllowedTab(string asked, bool inClub, bool clubOnly, string landed)
        {
            var (m, _, _) = Messaging(inClub, clubOnly);
            // PrepareShow returns the name of the tab it chose.
            Assert.Equal(landed, m.PrepareShow(asked));
        }

        [Fact]
        public void NotificationPagesFromARestartedRunAreDroppedAndAnEmptyPageEndsPaging()
        {
            var (m, data, _) = Messaging();
            // The first run asks for page 0. The third argument of that call is its page callback,
            // which is kept to answer it late.
            m.LoadMoreNotifs();
            var stale = (Action<List<Notification>, bool>)data.Last("LoadNotifications")[2];
            // Restarting while page 0 loads begins a new run, which sends its own request.
            m.RestartNotifs();
            m.LoadMoreNotifs();
            stale(new List<Notification> { Notif(1) }, true);
            // The late answer from the old run adds nothing and leaves the new run loading.
            Assert.Empty(m.Notifs);
            Assert.True(m.NotifLoading);
            data.Complete("LoadNotifications", new List<Notification> { Notif(2) }, true);
            // The page said more follow, so HasNext stays true.
            Assert.True(m.NotifHasNext);
            m.LoadMoreNotifs();
            // The next request asks for page 1.
            Assert.Equal(1, (int)data.Last("LoadNotifications")[0]);
            // An empty page ends paging even though its flag says more would follow.
            data.Complete("LoadNotifications", new List<Notification>(), true);
            Assert.False(m.NotifHasNext);
            m.LoadMoreNotifs();
            ((Action)data.Last("LoadNotifications")[3])();
            // Once the parameterless callback in the last request's fourth argument runs,
            // NotifLoading is false.
            Assert.False(m.NotifLoading);
        }

        [Fact]
        public void SteppingClampsAtTheEndsAndReadsOnlyUnreadRows()
        {
            var (m, data, _) = Messaging();
            m.LoadMoreNotifs();
            // Notification 1 is already read; 2 and 3 are unread.
            data.Complete("LoadNotifications", new List<Notification> { Notif(1, true), Notif(2), Notif(3) }, false);
            // With nothing expanded, a backward step still moves and expands the last row, 3.
            Assert.True(m.StepNotif(-1));
            Assert.Equal(3, m.ExpandedNotifId);
            m.StepNotif(1);
            // A forward step from the last row stays on it.
            Assert.Equal(3, m.ExpandedNotifId);
            m.StepNotif(-1);
            m.StepNotif(-1);
            Assert.Equal(1, m.ExpandedNotifId);
            // Row 3 is sent twice because its first read request is still unanswered when the
            // clamped step expands it again. Row 1 is already read and sends nothing.
            Assert.Equal(new[] { "SetNotificationsRead([3],cb)", "SetNotificationsRead([3],cb)", "SetNotificationsRead([2],cb)" }, data.Calls("SetNotificationsRead"));
            // Answering the last request marks its row, 2, as read and lowers the unread count
            // once.
            data.Complete("SetNotificationsRead");
            Assert.True(m.Notifs[1].IsRead);
            Assert.Equal(1, data.Count("DecrementUnreadNotifications"));
        }

        /// <summary>
        /// A conversation built from raw data holding only its ID.
        /// </summary>
        static Conversation Conv(int id) => new Conversation(new Data(Given.D("conversationID", (long)id)));

        [Fact]
        public void AConversationPageFromARestartedRunIsDroppedSoNoRowRepeats()
        {
            var (m, data, _) = Messaging();
            // The conversation list belongs to the dm tab.
            m.SelectTab("dm");
            m.RestartConvs();
            m.LoadMoreConvs();
            // The first argument of each LoadConversations call is the page index and the second
            // is the page callback. The old run's callback is kept here.
            var stale = (Action<List<Conversation>, bool>)data.Last("LoadConversations")[1];
            m.RestartConvs();                               // a push while the page loads
            m.LoadMoreConvs();
            stale(new List<Conversation> { Conv(1) }, true);
            data.Complete("LoadConversations", new List<Conversation> { Conv(1) }, true);
            // The old run's answer was dropped, so conversation 1 is listed once and not twice.
            Assert.Single(m.Convs);
            m.LoadMoreConvs();
            // The new run's page counted, so the next request is page 1.
            Assert.Equal(1, (int)data.Last("LoadConversations")[0]);
        }

        [Fact]
        public void DeleteAllRunsFullPassesAndNeverDeletesAnIdTwice()
        {
            var (m, data, host) = Messaging();
            // Delete-all first asks the host to confirm; nothing is loaded before the
            // confirmation.
            m.AskDeleteAllNotifs();
            host.Complete("Confirm");
            // A page exactly DeleteAllPage long counts as full, so another pass of ID loading
            // follows it.
            var full = Enumerable.Range(1, MessagingSheetPresenter.DeleteAllPage).ToList();
            data.Complete("LoadNotificationIds", full);
            data.Complete("DeleteNotifications");
            m.AskDeleteAllNotifs();
            // A second ask while the run is going shows no second confirmation.
            Assert.Single(host.Calls("Confirm"));   // one run at a time
            // The second pass lists 5 again next to two new IDs.
            data.Complete("LoadNotificationIds", new List<int> { 5, 201, 202 });
            // ID 5 was deleted in the first pass, so this pass deletes only 201 and 202.
            Assert.Equal(new List<int> { 201, 202 }, data.Last("DeleteNotifications")[0]);
            data.Complete("DeleteNotifications");
            // The second page was short, so no third pass is made: two ID loads, then one reload
            // of the unread notifications.
            Assert.Equal(2, data.Count("LoadNotificationIds"));
            Assert.Equal(1, data.Count("LoadUnreadNotifications"));
            m.AskDeleteAllNotifs();
            // Once the run has ended, a new ask shows the confirmation again.
            Assert.Equal(2, host.Calls("Confirm").Count);
        }

        /// <summary>
        /// A chat bubble built from raw data with its timestamp and author ID.
        /// </summary>
        static ChatBubble Bubble(int stamp, int player) => new ChatBubble(new Data(Given.D("timestamp", (long)stamp, "playerID", (long)player)));

        [Fact]
        public void TheClubChatMarksTheFirstUnseenMessageOfOthersAndMovesTheSeenMarkOnlyForAcceptedBubbles()
        {
            var (m, data, host) = Messaging();
            var seen = 100;
            // ClubSeen reads and set_ClubSeen writes the local seen stamp, so the test can watch
            // the mark move. The stored content holds bubbles at 90 by player 2, 120 by player 1
            // (the local player) and 130 by player 3.
            data.On("MyPlayerId", 1L).On("ClubSeen", _ => seen).On("set_ClubSeen", a => { seen = (int)a[0]; return null; })
                .On("ClubContent", new List<ChatBubble> { Bubble(90, 2), Bubble(120, 1), Bubble(130, 3) }).On("ClubChatAvailable", true);
            // Index 0 at 90 is not after the seen stamp 100, and index 1 at 120 is the local
            // player's own. That leaves index 2 as the first unseen bubble by someone else.
            Assert.Equal(2, m.ClubFirstUnseen());
            // Reading the first unseen bubble moves the mark to the newest stamp in the content,
            // 130.
            Assert.Equal(130, seen);

            m.SelectTab("club");
            Assert.True(m.EnterClub());
            m.HookClubStream();
            // The second argument of HookClub is the callback for each new club message.
            var onMessage = (Action<ChatBubble>)data.Last("HookClub")[1];
            onMessage(Bubble(140, 2));
            Assert.Equal(130, seen);   // the view refused it
            // From here on, the host's AppendClubBubble accepts bubbles.
            host.On("AppendClubBubble", true);
            onMessage(Bubble(150, 2));
            Assert.Equal(150, seen);
            // Only the accepted bubble played the chat sound.
            Assert.Equal(new[] { "PlaySfx(chat_pop)" }, host.Calls("PlaySfx"));
            m.SelectTab("dm");
            // Leaving the club tab unhooks both the availability and the message stream, once
            // each.
            Assert.Equal((1, 1), (data.Count("UnhookClubAvailability"), data.Count("UnhookClubStream")));
        }

        // --- Spot wall and promotion

        static SpotPost Post(int id, int author = 0) => new SpotPost(new Data(author == 0 ? Given.D("id", (long)id) : Given.D("id", (long)id, "player", Given.D("id", (long)author))));

        [Fact]
        public void TheUnreadSeparatorSitsAboveTheFirstNewCommentOfSomeoneElse()
        {
            // The reader is player 1 and the last comment seen is 10.
            var data = Seam<ISpotWallData>.Make().On("MyId", 1).On("LastSeenComment", 10);
            var wall = new SpotWallPresenter(data.It, Seam<ISpotWallNavigation>.Make().It);
            wall.OpenComments(Post(99));
            // A full first page of CommentsPerPage comments, numbered from 1, all by player 2
            // except 11.
            var page = Enumerable.Range(0, SpotWallPresenter.CommentsPerPage).Select(i => Post(i + 1, i == 10 ? 1 : 2)).ToList();   // 11 is mine
            data.Complete("LoadComments", page, true);
            // A full page may have more behind it, so the comments are not settled and no
            // separator is placed yet; 0 stands for that.
            Assert.False(wall.CommentsSettled);
            Assert.Equal(0, wall.NewSeparatorBefore);
            data.Complete("LoadComments", new List<SpotPost> { Post(60, 1), Post(61, 3) }, true);
            Assert.True(wall.CommentsSettled);
            // Comments up to 10 were seen and 11 is the reader's own, so the separator goes above
            // 12.
            Assert.Equal(12, wall.NewSeparatorBefore);
            // For post 99 the last-seen mark moves to the newest loaded comment, 61.
            Assert.Equal(new[] { "SetLastSeenComment(99,61)" }, data.Calls("SetLastSeenComment"));
        }

        [Fact]
        public void WallPagesSkipPostsAlreadyListedAndLikersOfAClosedWindowAreDropped()
        {
            var data = Seam<ISpotWallData>.Make();
            var wall = new SpotWallPresenter(data.It, Seam<ISpotWallNavigation>.Make().It);
            wall.ReloadWall();
            data.Complete("LoadPosts", new List<SpotPost> { Post(1), Post(2) }, true);
            wall.LoadMoreWall();
            // Post 2 is already on the wall and is skipped; this page also says no more follow.
            data.Complete("LoadPosts", new List<SpotPost> { Post(2), Post(3) }, false);
            wall.LoadMoreWall();
            // The extra LoadMoreWall after the last page leaves the page at 2.
            Assert.StartsWith("wall=1,2,3 page=2 next=False", wall.Snapshot());

            var post = Post(5);
            wall.OpenPeople(post, false);
            data.Complete("LoadPostPlayers", new List<Player>(), true);
            // An empty page that says more follow makes the wall fetch likers again, so
            // LoadPostPlayers runs twice.
            Assert.Equal(2, data.Count("LoadPostPlayers"));   // an empty page that can go on fetches again
            wall.ClosePeople();
            data.Complete("LoadPostPlayers", Players(1), false);
            // Closing the likers window drops the answer still on its way.
            Assert.Empty(wall.People);
        }

        /// <summary>
        /// Builds an offer whose own-language price list has a single entry of 2 hours for 50, with
        /// an empty all-languages section, and adds a refusal message when one is given.
        /// </summary>
        static SpotPromotionOffer Offer(long clintz, string refusal = null) => new SpotPromotionOffer(new Data(Given.D(
            "clintz", clintz, "myLanguage", Given.D("prices", new List<object> { Given.D("hours", 2L, "clintz", 50L) }), "allLanguages", Given.D())
            .Concat(refusal == null ? Given.D() : Given.D("refusal", Given.D("message", refusal))).ToDictionary(k => k.Key, k => k.Value)));

        [Fact]
        public void APromotionOfferForAnotherSubjectIsDroppedAndABuyReloadsTheCard()
        {
            var host = Seam<ISpotPromotionHost>.Make();
            var promo = new SpotPromotionPresenter(host.It);
            var bought = 0;
            // The callback counts purchases that the presenter reports as done.
            promo.Open(SpotPromotionPresenter.Post, 1, () => bought++);
            // The third argument of LoadOffer is its reply callback; the reply for post 1 is kept
            // to answer it late.
            var stale = (Action<SpotPromotionOffer>)host.Last("LoadOffer")[2];
            promo.Open(SpotPromotionPresenter.Post, 2, () => bought++);
            stale(Offer(100));
            // The offer for post 1 arrives after post 2 was opened and is dropped.
            Assert.Null(promo.Offer);
            host.Complete("LoadOffer", Offer(100));
            // No price is chosen yet, so nothing can be bought.
            Assert.False(promo.CanBuy);
            promo.Choose(false, 2);
            // The own-language entry of 2 hours costs 50.
            Assert.Equal(50, promo.ChosenPrice());
            promo.Buy();
            promo.Choose(true, 4);
            // The choice made during the purchase is ignored: the pick stays mine:2.
            Assert.Equal("kind=post;post=2;offer=True;chosen=mine:2;buying=True;error=-", promo.Snapshot());
            ((Action<string>)host.Last("Buy")[5])("Too many");
            // The purchase callback is the sixth argument of Buy. A failure message shows a result
            // under the post title, flagged unsuccessful.
            Assert.Equal(new[] { "ShowResult(Promote this post,Too many,False)" }, host.Calls("ShowResult"));
            // After the failure the offer and the choice are cleared and the purchase is no longer
            // running.
            Assert.Equal("kind=post;post=2;offer=False;chosen=mine:0;buying=False;error=-", promo.Snapshot());
            host.Complete("LoadOffer", Offer(100, "refused"));
            promo.Choose(false, 2);
            // An offer that carries a refusal cannot be bought, even with a price chosen.
            Assert.False(promo.CanBuy);
            // The purchase callback never ran, because the only purchase failed.
            Assert.Equal(0, bought);
        }

        [Fact]
        public void ToastsShowOneAtATimeAndANotReadyHostDropsTheNext()
        {
            // The host reports itself ready to show toasts.
            var host = Seam<IAdvancedNotificationsHost>.Make().On("Ready", true);
            var toasts = new AdvancedNotificationsPresenter(host.It);
            toasts.Add(new AdvancedNotification(4, ""));
            toasts.Add(new AdvancedNotification(5, "Kim"));
            toasts.Add(new AdvancedNotification(5, "Kim"));
            // The second identical toast was not queued, which leaves one waiting behind the toast
            // shown.
            Assert.Equal("showing=True;queued=1;text=A bot is available in {0}|key: Fight", toasts.Snapshot());
            toasts.Dismiss();
            // Dismissing does not bring the queued toast up by itself.
            Assert.Equal(1, toasts.Queued);
            toasts.ShowNext();
            // The live-video toast fills its name as a literal argument, where the bot toast used
            // a key.
            Assert.Equal("showing=True;queued=0;text=A live video by {0} is available right now!|lit:Kim", toasts.Snapshot());
            toasts.Dismiss();
            host.On("Ready", false);
            toasts.Add(new AdvancedNotification(1, ""));
            // With the host not ready, the new toast is neither shown nor queued, and the text of
            // the last toast remains.
            Assert.Equal("showing=False;queued=0;text=A live video by {0} is available right now!|lit:Kim", toasts.Snapshot());
        }

        [Fact]
        public void NewBloodsListThePreviousSeasonNewestFirstWithMarketPricesOverTheCache()
        {
            // Cards 1 and 2 are known, stamped 1200 and 1100.
            var cards = new Dictionary<int, CardStamp> { { 1, new CardStamp(1, 1200) }, { 2, new CardStamp(2, 1100) } };
            // Season ID 9 has no card, so TryGetCard fails for it. The cached minimum price of a
            // card is its ID times 10.
            var host = Seam<INewBloodsHost>.Make()
                .On("SeasonIds", new List<int> { 2, 1, 9 })
                .On("TryGetCard", a => { var ok = cards.TryGetValue((int)a[0], out var c); a[1] = c; return ok; })
                .On("AllCards", new[] { new CardStamp(3, 400), new CardStamp(4, 999), new CardStamp(5, 399), new CardStamp(6, 1000), new CardStamp(1, 800), new CardStamp(7, 700) })
                .On("SeasonStart", 1000L).On("SeasonEnd", 1600L)
                .On("CachedMinPrice", a => (long)(int)a[0] * 10);
            var nb = new NewBloodsPresenter(host.It);
            var changes = new List<NewBloodsChange>();
            // Every change event is recorded in order.
            nb.Changed += changes.Add;
            nb.Show();
            // The current season is listed newest first by stamp, 1 then 2, and ID 9 is dropped.
            // With the season running from 1000 to 1600, the previous season takes stamps 400 to
            // 999. That keeps 4 (999), 7 (700) and 3 (400), and leaves out 5 (399), 6 (1000) and
            // 1, which is a current-season card. Each price comes from the cache.
            Assert.Equal("season=1,2;previous=4:40,7:70,3:30", nb.Snapshot());
            host.Complete("LoadMarket", new List<KeyValuePair<int, long>> { new(4, 500), new(7, 0), new(8, 9) });
            // A market price of 500 replaces card 4's cached price. A zero keeps card 7's cached
            // 70, and card 8 is not listed, so it is ignored.
            Assert.Equal("season=1,2;previous=4:500,7:70,3:30", nb.Snapshot());
            // The content change comes first, then the price change.
            Assert.Equal(new[] { NewBloodsChange.Content, NewBloodsChange.Prices }, changes);
        }
    }

    /// <summary>Job 20 from the program's start (signed in as the start tests are, at Home).</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class CommunityProgramTests
    {
        // A toast dismissed with Ok, and the next one added during its slide-out: the next one stays shown.
        [Fact]
        public void AToastAddedWhileThePreviousSlidesOutStaysShown()
        {
            // Signs in as the start tests do, which leaves the program at Home.
            StartTests.SignIn();
            var toasts = AdvancedNotificationsUITKView.Instance;
            // The first toast's Ok button is awaited for at most 30 seconds.
            var limit = DateTime.UtcNow.AddSeconds(30);
            try
            {
                toasts.AddNewAdvancedNotification(new AdvancedNotification(4, ""));
                // The Ok click starts the first toast's slide-out.
                UnityEngine.StandIn.UIInput.Click(StartTests.Await(() => Driver.Find("@AdvancedNotificationsUITKView Ok"), limit, "the first toast"));
                // The next toast is added while the first one is still sliding out.
                toasts.AddNewAdvancedNotification(new AdvancedNotification(5, "Kim"));
                Driver.Run("wait 1s");
                Assert.NotNull(Driver.Find("@AdvancedNotificationsUITKView A live video by Kim"));
            }
            finally
            {
                // Dismissing here leaves no toast on screen for the tests that follow.
                toasts.Presenter.Dismiss();
                Driver.Run("wait 1s");
            }
        }

        // The Contacts' Suggestions tab: the same players in its grid and in the side column's Suggestions box, each
        // row with its avatar.
        [Fact]
        public void SuggestedPlayersKeepTheirAvatarsInTheGridAndTheSideColumn()
        {
            // Signs in and starts from Home.
            StartTests.SignIn();
            try
            {
                Driver.Run("click @CommunityUITKView Contacts");
                Driver.Run("wait 1s");
                Driver.Run("click @CommunityUITKView Suggestions");
                Driver.Run("wait 2s");
                // The fourth box in the side column holds the Suggestions title.
                var side = Driver.Find("@CommunityUITKView #4 cms-box-t");
                Assert.Equal("Suggestions", ((UnityEngine.UIElements.Label)side).text);
                // The title's parent box lists two players, each with an av avatar element.
                Assert.Equal(2, UnityEngine.UIElements.UQueryExtensions.Query(side.parent, className: "av").ToList().Count);
                // The grid holds the same two avatars.
                Assert.Equal(2, UnityEngine.UIElements.UQueryExtensions.Query(Driver.Find("@CommunityUITKView cms-grid"), className: "av").ToList().Count);
            }
            finally
            {
                // Going back to The Spot tab leaves the community screen as the other program
                // tests expect it.
                Driver.Run("click @CommunityUITKView The Spot");
                Driver.Run("wait 1s");
            }
        }
    }
}
