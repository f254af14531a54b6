/*
 * Drives the dock, top bar, small menu and back button presenters through hand-written fakes of
 * their data, navigation and host interfaces, then checks snapshot strings, dot flags and the
 * ordered call logs the fakes keep. The data fakes hand back their async callbacks as public
 * fields or lists, so each test can fire late answers in any order after a refresh or show. The
 * navigation fakes log each route as a short tag, and a feature put in a Locked or Refused set is
 * the only thing that makes anything unavailable.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.BackButton;
using UR.Game.Screens.Dock;
using UR.Game.Screens.SmallMenu;
using UR.Game.Screens.TopBar;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 3, navigation: the dock's locks, dots and taps, the top bar's wallet and chat, the small menu, the back stack.</summary>
    public class NavigationTests
    {
        /// <summary>
        /// Every feature is unlocked unless added to Locked; RefreshDares, LoadSeason and
        /// HasPromoGauge only store their callbacks, which stay null until the presenter asks.
        /// </summary>
        sealed class DockData : IDockData
        {
            public HashSet<PassFeature> Locked = new HashSet<PassFeature>();
            public bool BattleModeRunning { get; set; }
            public bool DaresEnabled { get; set; }
            public int PendingDares { get; set; }
            public Action Dares; public Action<bool> Season, Promo;
            public bool Unlocked(PassFeature feature) => !Locked.Contains(feature);
            public void RefreshDares(Action hasPending) => Dares = hasPending;
            public void LoadSeason(Action<bool> hasUnclaimed) => Season = hasUnclaimed;
            public bool CurrentTaskIsStarterPack { get; set; }
            public bool ShowNewBloods { get; set; }
            public void HasPromoGauge(Action<bool> done) => Promo = done;
            public bool HappyHourOpen { get; set; }
        }

        /// <summary>
        /// Logs each navigation as a tag such as go:MarketView or tab:album; Require refuses only
        /// features placed in Refused, and CurrentView tells the presenter which view is already
        /// open.
        /// </summary>
        sealed class DockNav : IDockNavigation
        {
            public readonly List<string> Calls = new List<string>();
            public HashSet<PassFeature> Refused = new HashSet<PassFeature>();
            public string CurrentView { get; set; }
            public bool Require(PassFeature feature) => !Refused.Contains(feature);
            public void Telemetry(string entry) => Calls.Add("tel:" + entry);
            public void PlaySfx(string name) { }
            public void Home() => Calls.Add("home");
            public void Go(string view) => Calls.Add("go:" + view);
            public void OpenCollectionTab(string key) => Calls.Add("tab:" + key);
            public void ShowDecks() => Calls.Add("decks");
            public bool HasCollectionView => true;
            public void OpenSite(string path) => Calls.Add("site:" + path);
            public void ShowHub() => Calls.Add("hub");
            public void ShowMarketPopup(string tab) => Calls.Add("popup:" + tab);
            public void ShowMarketHistory() => Calls.Add("history");
            public void ShowSettings() => Calls.Add("settings");
            public void ShowSmallMenu() => Calls.Add("menu");
        }

        [Fact]
        public void DockDotsFromLateAnswersAddToTheLocalReasonsButNeverClearThem()
        {
            // Battle mode running, new Bloods to show and dares enabled are the local reasons at
            // the first refresh; the three locks below decide which dots may show.
            var data = new DockData { BattleModeRunning = true, ShowNewBloods = true, DaresEnabled = true };
            data.Locked.Add(PassFeature.MARKET);
            data.Locked.Add(PassFeature.SHOP);
            data.Locked.Add(PassFeature.NOTIF_NEWBLOODS);
            var dock = new DockPresenter(data, new DockNav(), null);
            dock.RefreshNotifications();
            // A late season answer with nothing unclaimed leaves the missions dot that the running
            // battle mode turned on.
            data.Season(false);
            Assert.True(dock.Dot("missions"));
            Assert.False(dock.Dot("shop"));                 // new Bloods need their own unlock here
            Assert.Null(data.Promo);                         // no promo asked while the shop is locked
            Assert.Equal("active=-;locked=market,shop,;dots=missions,;chrome=True;hints=closed:Dock:keys;topbar=False", dock.Snapshot());

            data.Locked.Clear();
            data.BattleModeRunning = false;
            data.CurrentTaskIsStarterPack = true;
            // The second refresh works the local reasons out again: with battle mode off the
            // missions dot is gone until a late answer lights it.
            dock.RefreshNotifications();
            Assert.False(dock.Dot("missions"));
            data.Season(false);
            data.Dares();                                    // a pending dare found by the refresh
            data.Promo(false);                               // a late "no promo" keeps the starter-pack dot
            // The starter-pack task keeps the shop dot and the pending dare gives missions, so
            // both remain after every answer is in.
            Assert.Equal("active=-;locked=;dots=missions,shop,;chrome=True;hints=closed:Dock:keys;topbar=False", dock.Snapshot());
        }

        [Fact]
        public void ALateSeasonWithNothingUnclaimedKeepsTheMissionsDotTheDaresTurnedOn()
        {
            // Only dares are enabled, so a missions dot can come only from the dare callback.
            var data = new DockData { DaresEnabled = true };
            var dock = new DockPresenter(data, new DockNav(), null);
            dock.RefreshNotifications();
            data.Dares();                                    // a pending dare found first
            // The season answer arriving after the dare must not clear the dot the dare set.
            data.Season(false);
            Assert.True(dock.Dot("missions"));
        }

        /// <summary>
        /// A tab logs its telemetry then goes to its view; tapping the tab whose view is open logs
        /// home and goes home; a refused MARKET drops both telemetry and navigation but leaves
        /// other tabs alone; an unknown tab does nothing.
        /// </summary>
        [Theory]
        [InlineData("market", "", "", "tel:market,go:MarketView")]
        [InlineData("market", "MarketView", "", "tel:home,home")]
        [InlineData("market", "", "MARKET", "")]
        [InlineData("play", "", "MARKET", "tel:play,go:PlayView")]
        [InlineData("nothing", "", "", "")]
        public void ATabGoesToItsViewUnlessLockedAndTheOpenTabGoesHome(string tab, string current, string refused, string calls)
        {
            var nav = new DockNav { CurrentView = current };
            // The refused feature is given by its enum member name, and an empty string means
            // nothing is refused.
            if (refused != "") nav.Refused.Add(Enum.Parse<PassFeature>(refused));
            new DockPresenter(new DockData(), nav, null).Tap(tab);
            Assert.Equal(calls, string.Join(",", nav.Calls));
        }

        /// <summary>
        /// col: opens that collection tab and also goes to CollectionView only when another view is
        /// current; site: passes the rest of the string as the path; market while on MarketView
        /// does nothing; mysales opens the market popup on that tab.
        /// </summary>
        [Theory]
        [InlineData("col:stickerz", "CollectionView", "tab:stickerz")]
        [InlineData("col:album", "HomeView", "tab:album,go:CollectionView")]
        [InlineData("site:/collection/stats/", "", "site:/collection/stats/")]
        [InlineData("market", "MarketView", "")]
        [InlineData("mysales", "", "popup:mysales")]
        public void MenuActionsCarryTheirPayloadAfterThePrefix(string action, string current, string calls)
        {
            var nav = new DockNav { CurrentView = current };
            new DockPresenter(new DockData(), nav, null).MenuAction(action);
            Assert.Equal(calls, string.Join(",", nav.Calls));
        }

        // ---- Top bar ----

        sealed class TopData : ITopBarData
        {
            /// <summary>
            /// Features are open unless locked; Subscribe and Unsubscribe only count, so Subscribed
            /// shows whether the presenter is listening.
            /// </summary>
            public HashSet<TopBarFeature> Locked = new HashSet<TopBarFeature>();
            public Player Player { get; set; }
            public long Amount(TopBarCurrency c) => 0;
            public bool Unlocked(TopBarFeature f) => !Locked.Contains(f);
            public bool InClub { get; set; }
            public bool ClubChatUnread { get; set; }
            public int UnreadInbox { get; set; }
            public string AvatarFrame(Player p) => null;
            public string DisplayedLevel(int level) => level.ToString();
            public string CleanNumber(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            public int Subscribed;
            public void Subscribe(Action moneyChanged, Action notificationsChanged) => Subscribed++;
            public void Unsubscribe(Action moneyChanged, Action notificationsChanged) => Subscribed--;
        }

        sealed class TopNav : ITopBarNavigation
        {
            /// <summary>
            /// Refused features make RequireUnlocked fail; each opening is logged, messaging with
            /// its tab name.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public HashSet<TopBarFeature> Refused = new HashSet<TopBarFeature>();
            public bool RequireUnlocked(TopBarFeature f) => !Refused.Contains(f);
            public void OpenMarket() => Calls.Add("market");
            public void OpenShop() => Calls.Add("shop");
            public void OpenPlay() => Calls.Add("play");
            public void OpenProfile(Player p) => Calls.Add("profile");
            public void OpenMessaging(string tab) => Calls.Add("msg:" + tab);
            public void OpenSettings() => Calls.Add("settings");
            public void OpenShortcutsMenu() => Calls.Add("shortcuts");
        }

        /// <summary>
        /// Below 10000 the value shows as is; above, it is put in a K, M or B band and truncated,
        /// not rounded, to one decimal, with a trailing .0 dropped. Example: 49999 / 1000 = 49.999
        /// shows 49.9K, and 1050000 / 1000000 = 1.05 becomes 1.0 and shows 1M.
        /// </summary>
        [Theory]
        [InlineData(512L, "512")]
        [InlineData(9999L, "9999")]
        [InlineData(10000L, "10K")]
        [InlineData(49999L, "49.9K")]
        [InlineData(999999L, "999.9K")]
        [InlineData(1050000L, "1M")]
        [InlineData(3450000L, "3.4M")]
        [InlineData(5600000000L, "5.6B")]
        public void TheWalletShortensByBandAndTruncatesToOneDecimal(long value, string shown)
        {
            Assert.Equal(shown, new TopBarPresenter(new TopData(), new TopNav(), null).FormatWallet(value));
        }

        /// <summary>
        /// The expected string is ChatVisible, ChatLocked, ChatDot. Not club-only, chat always
        /// shows: a locked Messages shows it locked with no dot, otherwise unread mail or unread
        /// club chat lights it. Club-only, it is hidden outside a club, and inside one only unread
        /// club chat lights the dot, whatever the inbox holds.
        /// </summary>
        [Theory]
        [InlineData(false, false, 2, false, true, "True,False,True")]
        [InlineData(false, false, 0, true, true, "True,False,True")]
        [InlineData(false, false, 2, false, false, "True,True,False")]
        [InlineData(true, false, 2, true, true, "False,False,False")]
        [InlineData(true, true, 2, false, true, "True,False,False")]
        [InlineData(true, true, 0, true, true, "True,False,True")]
        public void TheChatDotFollowsUnreadMailOrClubChatAndNeverShowsWhileLocked(bool clubOnly, bool inClub, int inbox, bool clubUnread, bool messages, string chat)
        {
            var data = new TopData { InClub = inClub, UnreadInbox = inbox, ClubChatUnread = clubUnread, Player = new Player(new Data()) };
            if (!messages) data.Locked.Add(TopBarFeature.Messages);
            var bar = new TopBarPresenter(data, new TopNav(), new TopBarCapabilities { ChatIsClubOnly = clubOnly, ClubChatButton = true });
            bar.RefreshNotifications();
            Assert.Equal(chat, bar.ChatVisible + "," + bar.ChatLocked + "," + bar.ChatDot);
            // The club chat button's dot needs both club membership and unread club chat in every
            // mode.
            Assert.Equal(inClub && clubUnread, bar.ClubChatDot);
        }

        [Fact]
        public void TheWalletHidesWhenAllIsLockedAndItsEntriesOpenOnlyWhenUnlocked()
        {
            var data = new TopData();
            var nav = new TopNav();
            var bar = new TopBarPresenter(data, nav, null);
            Assert.False(bar.RefreshMoney());                // nobody signed in yet
            data.Player = new Player(new Data());
            // With Clintz, Shop and Evo all locked the wallet hides; opening Evo alone shows it
            // again.
            data.Locked.UnionWith(new[] { TopBarFeature.Clintz, TopBarFeature.Shop, TopBarFeature.Evo });
            bar.RefreshMoney();
            Assert.False(bar.WalletVisible);
            data.Locked.Remove(TopBarFeature.Evo);
            bar.RefreshMoney();
            Assert.True(bar.WalletVisible);

            // With Market and Messages refused, two of the five calls below open nothing, while
            // the club chat entry still opens the club messaging tab.
            nav.Refused.Add(TopBarFeature.Market);
            nav.Refused.Add(TopBarFeature.Messages);
            bar.Go(TopBarCurrency.Clintz);
            bar.Go(TopBarCurrency.Credits);
            bar.Go(TopBarCurrency.Xp);
            bar.OpenMessaging();
            bar.OpenClubChat();
            Assert.Equal("shop,play,msg:club", string.Join(",", nav.Calls));

            // Attaching twice subscribes only once, and Dispose takes that one subscription off.
            bar.Attach(); bar.Attach();
            Assert.Equal(1, data.Subscribed);
            bar.Dispose();
            Assert.Equal(0, data.Subscribed);
        }

        // ---- Small menu ----

        sealed class MenuHost : ISmallMenuHost
        {
            /// <summary>
            /// Each open's missions and promo callbacks are kept in order, so index 0 belongs to
            /// the first Show and index 1 to the second.
            /// </summary>
            public HashSet<MenuGate> Locked = new HashSet<MenuGate>();
            public readonly List<Action<bool>> Missions = new List<Action<bool>>(), Promos = new List<Action<bool>>();
            public readonly List<string> Calls = new List<string>();
            public bool Unlocked(MenuGate gate) => !Locked.Contains(gate);
            public bool HubOpen { get; set; }
            public bool HubNew { get; set; }
            public bool MissionsBusy { get; set; }
            public void LoadMissionsUnclaimed(Action<bool> done) => Missions.Add(done);
            public void LoadPromoGauge(Action<bool> done) => Promos.Add(done);
            public bool WarRunning { get; set; }
            public bool ShowNewBloods { get; set; }
            public bool InFightOrRift { get; set; }
            public void Navigate(MenuItem item) => Calls.Add("nav:" + item);
            public void PromptQuit() => Calls.Add("quit");
        }

        [Fact]
        public void TheSmallMenuLightsDotsOnlyForTheOpenThatAskedAndOffersQuitOutsideFights()
        {
            var host = new MenuHost { HubOpen = true, WarRunning = true };
            host.Locked.Add(MenuGate.Hub);
            host.Locked.Add(MenuGate.Market);
            var menu = new SmallMenuPresenter(host, new SmallMenuCapabilities { OffersQuit = true });
            menu.Show();
            host.InFightOrRift = true;
            // The second open, made inside a fight, supersedes the first: only its own answers may
            // light dots.
            menu.Show();
            host.Missions[0](true);                          // the first open's late answer
            host.Promos[1](true);
            // Missions has no star because only the first open answered it, Shop has one from the
            // second open's promo answer, and quit= is empty because the latest open was in a
            // fight.
            Assert.Equal("Missions;Collection;Market(locked);Hub;Community*;Shop*;Settings;quit=", menu.Snapshot());

            // After Dispose even the current open's answer no longer lights a dot.
            menu.Dispose();
            host.Missions[1](true);
            Assert.DoesNotContain("Missions*", menu.Snapshot());

            var quitting = new SmallMenuPresenter(host, new SmallMenuCapabilities { OffersQuit = true });
            // Changed events go into the same log as the host calls, so their order against
            // quitting and navigation shows.
            quitting.Changed += c => host.Calls.Add(c.ToString());
            host.InFightOrRift = false;
            quitting.Show();
            Assert.Single(quitting.QuitRows);
            host.Calls.Clear();
            quitting.Pick(MenuItem.BackToDesktop);
            quitting.Pick(MenuItem.Hub);
            // Picking quit raises Closing before prompting, while picking Hub navigates first and
            // raises Closing after.
            Assert.Equal("Closing,quit,nav:Hub,Closing", string.Join(",", host.Calls));
        }

        // ---- Back button ----

        sealed class BackHost : IBackButtonHost
        {
            /// <summary>
            /// Priorities in registration order; HighestEscapePriority is the last one registered
            /// but never below 10, so an empty host reports 10.
            /// </summary>
            public readonly List<int> Registered = new List<int>();
            public int HighestEscapePriority => Registered.Count == 0 ? 10 : Math.Max(10, Registered[Registered.Count - 1]);
            public void RegisterEscape(int priority) => Registered.Add(priority);
            public void UnregisterEscape(int priority) => Registered.Remove(priority);
        }

        [Fact]
        public void BackRunsTheLatestCallerAndHidingReturnsItsPriority()
        {
            var host = new BackHost();
            // Each Show puts its caller on top with its callback; Back runs only the top caller's
            // callback and keeps it shown; Hide removes a caller and gives its priority back to
            // the host.
            var back = new BackButtonPresenter(host);
            var ran = new List<string>();
            object a = new object(), b = new object();
            back.Show(a, () => ran.Add("a"));
            back.Show(b, () => ran.Add("b"));
            back.Back();
            back.Show(a, () => ran.Add("a2"));               // shown again: back on top
            back.Back();
            Assert.Equal(new[] { "b", "a2" }, ran);

            back.Hide(a);
            back.Back();
            Assert.Equal("b", ran[2]);
            // Only b is still shown, and its priority 12 is the only one left registered with the
            // host.
            Assert.Equal("visible=1 priorities=12", back.Snapshot());
            back.Hide(b);
            // With nothing shown, Back runs no callback and the button is hidden.
            back.Back();
            Assert.False(back.Visible);
            Assert.Equal(3, ran.Count);
        }
    }
}
