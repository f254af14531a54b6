/*
 * Holds the state and rules of a community hub screen, with no UI, and reports each change through
 * the Changed event as a CommunityHubChange value. All server access goes through
 * ICommunityHubData, and every jump to another screen or page goes through
 * ICommunityHubNavigation. Requests are asynchronous callbacks, so most of the code loads, then
 * checks that the reply still matches the current tab, scope or generation counter before touching
 * state. There are two modes: web-light keeps only the followers, following and newcomers lists.
 * The full site mode adds the spot tab, a friend walk, a side panel, filter rows, blacklist and
 * mutes lists, and paged showcases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.CommunityHub
{
    // The Community hub's state and rules, with no UI.
    public sealed class CommunityHubPresenter : IDisposable
    {
        /// <summary>
        /// Tab keys; CurTab and ContactTab hold one of these strings, and the static helpers below
        /// switch on them.
        /// </summary>
        public const string Spot = "spot";
        public const string Showcases = "showcases";
        public const string Contacts = "contacts";
        public const string Friends = "friends";
        public const string Followers = "followers";
        public const string Following = "following";
        public const string Suggestions = "suggestions";
        public const string Newcomers = "newcomers";
        public const string Blacklist = "blacklist";
        public const string Mutes = "mutes";

        /// <summary>
        /// Opened by the Discord action in RunAction.
        /// </summary>
        public const string DiscordUrl = "https://discord.gg/EXAMPLE";
        /// <summary>
        /// Site page opened by the More info action.
        /// </summary>
        public const string RulesPath = "/game/rules/?question=97";

        /// <summary>
        /// The keys that count as contact tabs; SelectTab remembers the last one in ContactTab so
        /// the Contacts key can reopen it.
        /// </summary>
        public static readonly string[] ContactTabs =
            { Friends, Followers, Following, Suggestions, Newcomers, Blacklist, Mutes };

        readonly ICommunityHubData data;
        readonly ICommunityHubNavigation nav;

        /// <summary>
        /// The data and navigation objects are required and checked at once; a null caps becomes a
        /// default CommunityHubCaps. Web-light starts on Followers and the site starts on Spot,
        /// before Show picks the real tab.
        /// </summary>
        public CommunityHubPresenter(ICommunityHubData data,
            ICommunityHubNavigation nav, CommunityHubCaps caps)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (nav == null) throw new ArgumentNullException("nav");
            this.data = data;
            this.nav = nav;
            this.caps = caps ?? new CommunityHubCaps();
            CurTab = this.caps.WebLight ? Followers : Spot;
        }

        public string CurTab { get; private set; }
        /// <summary>
        /// Last contact tab picked in site mode; SelectTab sends the Contacts key here.
        /// </summary>
        public string ContactTab { get; private set; } = Friends;
        public bool HasNext { get; private set; }
        public bool Loading { get; private set; }

        public List<Player> People { get; } = new List<Player>();
        public List<Player> SuggestionList { get; } = new List<Player>();
        public List<WelcomeHandler.WelcomeArrival> Arrivals
        {
            get;
        } = new List<WelcomeHandler.WelcomeArrival>();

        public string Query { get; private set; } = "";
        public bool Alpha { get; private set; }
        public NetworkFilter Filter { get; private set; }
        public string FilterLabelKey { get; private set; }

        public List<Player> NetFriends { get; } = new List<Player>();
        public bool NetDone { get; private set; }

        public List<Player> SitePlayers { get; } = new List<Player>();
        public bool SiteListLoading { get; private set; }
        public int SuggestionsCount { get; private set; }

        public List<WelcomeHandler.WelcomeArrival> SideArrivals { get; private set; }
        public List<Player> SideSuggestions { get; private set; }

        public string Scope { get; private set; } = "all";
        public List<Player> ShowcasePeople { get; } = new List<Player>();
        public bool ShowcaseHasNext { get; private set; }
        public bool ShowcasesBusy { get; private set; }

        /// <summary>
        /// -1 means no showcase is open; ExpandedItems treats any negative value as none.
        /// </summary>
        public int Expanded { get; private set; } = -1;

        readonly CommunityHubCaps caps;

        /// <summary>
        /// Next page index for LoadMore; reset to 0 on each tab selection and moved up by one per
        /// accepted reply.
        /// </summary>
        int page;
        /// <summary>
        /// Which list the pending LoadMore request asked for, so a reply can be matched against the
        /// current tab.
        /// </summary>
        bool isFollowersLoad;
        /// <summary>
        /// Bumped by each SelectTab; a LoadMore reply carrying an older value is ignored.
        /// </summary>
        int loadGen;
        /// <summary>
        /// True while WalkNetwork is paging through friends, so a second walk is not started
        /// alongside it.
        /// </summary>
        bool netWalking;
        /// <summary>
        /// Bumped by each RefreshSide; only the latest call may write SideArrivals and
        /// SideSuggestions.
        /// </summary>
        int sideGen;

        int showcasePage;
        /// <summary>
        /// Player IDs already listed as showcase cards, used to drop repeats that come back on
        /// later pages.
        /// </summary>
        readonly HashSet<int> showcaseAsked = new HashSet<int>();
        readonly Dictionary<int, int> showcaseCounts = new Dictionary<int, int>();
        /// <summary>
        /// Per player, the showcase score and whether the current user has liked it.
        /// </summary>
        readonly Dictionary<int, ValueTuple<int, bool>> showcaseLikes
            = new Dictionary<int, ValueTuple<int, bool>>();
        /// <summary>
        /// Detail items per player, filled once by ToggleShowcase and cleared by ResetShowcases.
        /// </summary>
        readonly Dictionary<int, List<ShowcaseItem>> showcasesByPlayer
            = new Dictionary<int, List<ShowcaseItem>>();
        /// <summary>
        /// Bumped on each expand and collapse, so a detail reply for an older expansion is dropped.
        /// </summary>
        int expansionSeq;

        /// <summary>
        /// Raised with flags that say which parts changed; Dispose drops every handler.
        /// </summary>
        public event Action<CommunityHubChange> Changed;

        public bool WebLight { get { return caps.WebLight; } }

        public static bool IsContactTab(string key)
        {
            return Array.IndexOf(ContactTabs, key) >= 0;
        }

        void Fire(CommunityHubChange c)
        {
            // Raising with no handler attached is a no-op, which is what happens after Dispose.
            if (Changed != null) Changed(c);
        }

        // Web-light never opens spot or friends; the site lands on spot.
        public void Show(string tab)
        {
            // A null tab, or spot and friends in web-light, falls back to Followers when the user
            // has any followers and to Following otherwise.
            if (caps.WebLight)
            {
                if (tab == Spot || tab == Friends) tab = null;
                SelectTab(tab ?? (data.FollowersCount > 0 ? Followers : Following));
                return;
            }
            // Site mode starts the friend walk and refreshes the side panel and counts before the
            // tab loads.
            SiteOnShow();
            SelectTab(tab ?? Spot);
        }

        public void SelectContactTab(string key)
        {
            // A count row says where it started; carrying that into the next
            // spot would hide every row of the new source.
            ClearFilter();
            SelectTab(key);
        }

        /// <summary>
        /// Clears every list and paging state, bumps loadGen, and fires Tab before it starts any
        /// load, so the view resets before replies arrive. Site tabs that fill their own lists stop
        /// at SiteSelect. Spot loads nothing here, and showcases page through LoadShowcases.
        /// Newcomers loads arrivals. Every other key pages People through LoadMore. In web-light,
        /// Following also loads suggestions.
        /// </summary>
        public void SelectTab(string key)
        {
            // In site mode the Contacts key reopens the last contact tab, Friends by default.
            if (!caps.WebLight && key == Contacts) key = ContactTab;
            CurTab = key;
            People.Clear();
            SuggestionList.Clear();
            Arrivals.Clear();
            page = 0;
            HasNext = false;
            Loading = false;
            loadGen++;
            // ContactTab is kept only in site mode, so web-light never moves it from its default.
            if (!caps.WebLight)
            {
                ResetShowcases();
                if (IsContactTab(key)) ContactTab = key;
            }
            Fire(CommunityHubChange.Tab);

            if (!caps.WebLight)
            {
                if (SiteSelect(key)) return;
                if (key == Spot) return;
                if (key == Showcases) { LoadShowcases(); return; }
            }
            if (key == Newcomers) { LoadNewcomers(); return; }
            if (caps.WebLight && key == Following) LoadSuggestions();
            LoadMore();
        }

        void LoadNewcomers()
        {
            // A reply that comes back after the user left Newcomers is ignored; a null list leaves
            // the tab empty.
            data.GetArrivals(delegate(List<WelcomeHandler.WelcomeArrival> list)
            {
                if (CurTab != Newcomers) return;
                Arrivals.Clear();
                if (list != null) Arrivals.AddRange(list);
                Fire(CommunityHubChange.List);
            });
        }

        void LoadSuggestions()
        {
            // Used only on the web-light Following tab; the reply is dropped once the tab changes.
            data.LoadSuggestions(delegate(List<Player> list)
            {
                if (CurTab != Following) return;
                SuggestionList.Clear();
                if (list != null) SuggestionList.AddRange(list);
                Fire(CommunityHubChange.List);
            });
        }

        /// <summary>
        /// Fetches the followers page when CurTab is Followers and the followed page for any other
        /// tab, one request at a time. For example, the first call asks for page 0; a reply with
        /// next=true sets page to 1 and HasNext, and OnNearBottom or TopUp then asks for page 1.
        /// </summary>
        void LoadMore()
        {
            if (Loading) return;
            Loading = true;
            int gen = loadGen;
            // Runs on both paths; a reply that comes back for an old tab selection is dropped,
            // since selecting a tab already cleared the busy flag.
            Action<List<Player>, bool> done = delegate(List<Player> list, bool next)
            {
                // The stale reply returns before it clears Loading, because the newer selection
                // owns that flag.
                if (gen != loadGen) return;
                Loading = false;
                // The tab moved on while the POST was in flight; the reply is
                // for a tab that no longer exists.
                if ((CurTab == Followers) != isFollowersLoad) return;
                HasNext = next;
                page++;
                if (list != null) People.AddRange(list);
                // A page marks only its own side (CommunityHandler); the friends walked are marked both.
                foreach (Player p in People)
                    if (NetFriends.Exists(delegate(Player f) { return f.ID == p.ID; })) p.Followed = p.Following = true;
                Fire(CommunityHubChange.List);
            };
            if (CurTab == Followers)
            {
                isFollowersLoad = true;
                data.LoadFollowers(page, done);
            }
            else
            {
                isFollowersLoad = false;
                data.LoadFollowed(page, done);
            }
        }

        /// <summary>
        /// Showcases page on their own guard; other tabs page only when more rows exist and nothing
        /// is in flight.
        /// </summary>
        public void OnNearBottom()
        {
            if (!caps.WebLight && CurTab == Showcases) { LoadShowcases(); return; }
            if (Loading || !HasNext) return;
            LoadMore();
        }

        /// <summary>
        /// Only the Following tab puts pinned players first; other tabs keep server order.
        /// </summary>
        public IEnumerable<Player> OrderedPeople()
        {
            if (CurTab != Following) return People;
            return data.SortPinnedFirst(People);
        }

        // Rows not yet welcomed come first; the sort is stable, so each
        // group keeps its date order.
        public IEnumerable<WelcomeHandler.WelcomeArrival> OrderedArrivals()
        {
            return Arrivals.OrderBy(delegate(WelcomeHandler.WelcomeArrival a)
            {
                return a.Welcomed ? 1 : 0;
            });
        }

        /// <summary>
        /// The four helpers below pass through to the data object; IsMe is false while the current
        /// user is not known.
        /// </summary>
        public bool IsPromoted(Player p) { return data.IsPromoted(p); }
        public bool IsPinned(Player p) { return data.IsPinned(p.ID); }
        public bool IsMe(Player p) { return data.Me != null && p.ID == data.Me.ID; }
        public bool WelcomeToastOn { get { return data.WelcomeToastOn; } }
        public void ToggleWelcomeToast()
        {
            data.WelcomeToastOn = !data.WelcomeToastOn;
        }

        /// <summary>
        /// Builds the action menu in a fixed order. My club appears only for a club member, and for
        /// members the club entry reads Browse clubs instead of Find a club. The Discord label is
        /// marked literal, unlike the others, which go through T._TAG.
        /// </summary>
        public List<CommunityActionEntry> Actions()
        {
            bool inClub = data.Me != null && data.Me.Club != null;
            List<CommunityActionEntry> l = new List<CommunityActionEntry>();
            l.Add(new CommunityActionEntry { Id = CommunityAction.FindPlayers,
                Icon = "\uF002", Label = T._TAG("Find players") });
            if (inClub)
                l.Add(new CommunityActionEntry { Id = CommunityAction.MyClub,
                    Icon = "\uE533", Label = T._TAG("My club") });
            l.Add(new CommunityActionEntry { Id = CommunityAction.BrowseClubs,
                Icon = "\uE0DE", Label = inClub ? T._TAG("Browse clubs") : T._TAG("Find a club") });
            l.Add(new CommunityActionEntry { Id = CommunityAction.Discord,
                Icon = "\uF392", Label = "Discord", LabelIsLiteral = true });
            l.Add(new CommunityActionEntry { Id = CommunityAction.MoreInfo,
                Icon = "\uF05A", Label = T._TAG("More info") });
            return l;
        }

        /// <summary>
        /// Membership is read again here rather than taken from the menu; MyClub reads data.Me.Club
        /// without a check and relies on Actions listing it only for members.
        /// </summary>
        public void RunAction(CommunityAction id)
        {
            bool inClub = data.Me != null && data.Me.Club != null;
            switch (id)
            {
                case CommunityAction.FindPlayers:
                    nav.ShowFindPlayer();
                    break;
                case CommunityAction.MyClub:
                    // Goes back to home before opening the club screen.
                    nav.LeaveToHome();
                    nav.ShowClub(data.Me.Club);
                    break;
                case CommunityAction.BrowseClubs:
                    // A club member is not locked out of the club list.
                    if (!inClub && !nav.RequireClubsUnlocked()) break;
                    nav.ShowClubBrowser();
                    break;
                case CommunityAction.Discord:
                    nav.OpenUrl(DiscordUrl, true);
                    break;
                case CommunityAction.MoreInfo:
                    nav.OpenSitePage(RulesPath);
                    break;
            }
        }

        public void ShowProfile(Player p) { nav.ShowProfile(p); }

        public void ShowArrivalProfile(WelcomeHandler.WelcomeArrival a)
        {
            // Resolves the arrival's player ID to a Player first; when no player is found, nothing
            // opens.
            data.FindPlayer(a.PlayerID, delegate(Player p)
            {
                if (p != null) nav.ShowProfile(p);
            });
        }

        /// <summary>
        /// The local Followed flag changes only in the server callback, so a request that never
        /// calls back leaves the row as it was. An unfollow also removes the pin. synced is
        /// optional and runs after the flag is set.
        /// </summary>
        public void ToggleFollow(Player p, Action synced)
        {
            if (p.Followed)
                data.Unfollow(p, delegate()
                {
                    p.Followed = false;
                    data.Unpin(p.ID);
                    if (synced != null) synced();
                });
            else
                data.Follow(p, delegate()
                {
                    p.Followed = true;
                    if (synced != null) synced();
                });
        }

        public void Wave(WelcomeHandler.WelcomeArrival a)
        {
            // On reply the user gets a toast built from the result, the arrival is marked welcomed
            // so OrderedArrivals moves it to the end, and the site side panel is refreshed.
            data.SendWelcome(a.PlayerID, delegate(string result)
            {
                nav.Toast(data.WelcomeResultText(result, a.Name));
                a.Welcomed = true;
                if (!caps.WebLight) RefreshSide();
                if (CurTab == Newcomers) Fire(CommunityHubChange.List);
            });
        }

        // ---- site: spot ------------------------------------------------

        void SiteOnShow()
        {
            // A walk already in flight keeps its partial list; otherwise the friend list is
            // rebuilt from scratch each time the hub is shown.
            if (!netWalking)
            {
                NetFriends.Clear();
                NetDone = false;
                WalkNetwork();
            }
            Fire(CommunityHubChange.Stats);
            RefreshSide();
            // The mute and blacklist loads here only refresh the counts; their data is not stored
            // by this class.
            data.LoadEmoteMutes(delegate()
            {
                Fire(CommunityHubChange.Stats);
            });
            data.LoadBlacklist(delegate(List<Player> _)
            {
                Fire(CommunityHubChange.Stats);
            });
        }

        /// <summary>
        /// Pages through the whole friend list one request after another, appending to NetFriends.
        /// For example, replies with next=true, true, false make three requests for pages 0, 1 and
        /// 2, and NetDone is set after the third. Only a call with page 0 can start a walk, and
        /// only while none is running.
        /// </summary>
        void WalkNetwork(int p = 0)
        {
            if (p == 0)
            {
                if (netWalking) return; // first request still in flight
                netWalking = true;
            }
            data.LoadFriends(p, delegate(List<Player> list, bool next)
            {
                if (list != null) NetFriends.AddRange(list);
                // The last page ends the walk, updates the counts and refreshes the side panel,
                // which depends on NetDone.
                if (!next)
                {
                    netWalking = false;
                    NetDone = true;
                    Fire(CommunityHubChange.Stats);
                    RefreshSide();
                }
                // An open friends tab re-renders after every page, so rows appear while the walk
                // goes on.
                if (CurTab == Friends) Fire(CommunityHubChange.List);
                if (next) WalkNetwork(p + 1);
            });
        }

        // True when the site tab fills its own list.
        bool SiteSelect(string key)
        {
            switch (key)
            {
                // Friends render at once from whatever the walk has gathered; WalkNetwork returns
                // early if a walk is already running.
                case Friends:
                    if (!NetDone) WalkNetwork();
                    Fire(CommunityHubChange.List);
                    return true;
                case Suggestions:
                    // SuggestionsCount is replaced with the size of this reply, zero for a null
                    // list.
                    SiteListLoading = true;
                    data.LoadSuggestions(delegate(List<Player> list)
                    {
                        if (CurTab != Suggestions) return;
                        SiteListLoading = false;
                        SuggestionsCount = list != null ? list.Count : 0;
                        SuggestionList.Clear();
                        if (list != null) SuggestionList.AddRange(list);
                        Fire(CommunityHubChange.List | CommunityHubChange.Stats);
                    });
                    return true;
                case Blacklist:
                    // Cleared before the request and again on reply, so an old list never shows
                    // under the loading state.
                    SitePlayers.Clear();
                    SiteListLoading = true;
                    data.LoadBlacklist(delegate(List<Player> list)
                    {
                        if (CurTab != Blacklist) return;
                        SiteListLoading = false;
                        SitePlayers.Clear();
                        if (list != null) SitePlayers.AddRange(list);
                        Fire(CommunityHubChange.List | CommunityHubChange.Stats);
                    });
                    return true;
                case Mutes:
                    LoadMutedPlayers();
                    return true;
                default:
                    return false;
            }
        }

        // The muted IDs are resolved one by one and the tab keeps their
        // stored order; a player who cannot be found is skipped.
        void LoadMutedPlayers()
        {
            SitePlayers.Clear();
            List<int> ids = data.EmoteMuteIds();
            // With no muted IDs the empty tab renders at once and is not marked loading.
            SiteListLoading = ids.Count > 0;
            if (ids.Count == 0) { Fire(CommunityHubChange.List); return; }
            // Counts down to zero as each lookup replies; only the last reply builds the list. For
            // example, IDs 7, 3, 9 whose replies come back as 9, 7, 3 with 3 not found give a list
            // of 7 and 9.
            int pending = ids.Count;
            Dictionary<int, Player> found = new Dictionary<int, Player>();
            foreach (int pid in ids)
            {
                data.FindPlayer(pid, delegate(Player p)
                {
                    if (p != null) found[pid] = p;
                    if (--pending > 0) return;
                    // The tab check comes after the countdown, so the counter still reaches zero
                    // when the user has left the tab.
                    if (CurTab != Mutes) return;
                    SiteListLoading = false;
                    SitePlayers.Clear();
                    foreach (int id in ids)
                    {
                        Player found_p;
                        if (found.TryGetValue(id, out found_p))
                            SitePlayers.Add(found_p);
                    }
                    Fire(CommunityHubChange.List);
                });
            }
        }

        // ---- site: contacts ---------------------------------------------

        public List<Player> VisibleContacts(out bool busy)
        {
            List<Player> src;
            switch (CurTab)
            {
                case Friends:
                    src = NetFriends;
                    busy = !NetDone;
                    break;
                case Suggestions:
                    src = SuggestionList;
                    busy = SiteListLoading;
                    break;
                case Blacklist: case Mutes:
                    src = SitePlayers;
                    busy = SiteListLoading;
                    break;
                default:
                    src = People;
                    busy = Loading || HasNext;
                    break;
            }
            return SiteOrder(src.Where(Matches).ToList());
        }

        /// <summary>
        /// True when a network filter or a search query hides some rows.
        /// </summary>
        public bool Narrowed { get { return Filter != NetworkFilter.None || !String.IsNullOrEmpty(Query); } }

        // A narrowed view keeps loading pages until it has enough rows to be
        // useful or the server says there is no more.
        public bool ShouldTopUp(int shown)
        {
            // For example, a narrowed Followers view that shows 12 rows with HasNext set and
            // nothing loading returns true, and the view calls TopUp; at 30 rows or more it stops.
            return (CurTab == Followers || CurTab == Following) && HasNext && !Loading
                && shown < 30 && Narrowed;
        }

        public void TopUp()
        {
            // Only the two paged tabs top up; other tabs are ignored.
            if (Loading || !HasNext) return;
            if (CurTab == Followers || CurTab == Following) LoadMore();
        }

        public IEnumerable<WelcomeHandler.WelcomeArrival> VisibleArrivals()
        {
            return OrderedArrivals().Where(delegate(WelcomeHandler.WelcomeArrival a)
            {
                // A case-insensitive substring match on the name; a null name matches only when
                // the query is empty.
                return String.IsNullOrEmpty(Query)
                    || ((a.Name ?? "").IndexOf(Query, StringComparison.OrdinalIgnoreCase) >= 0);
            });
        }

        /// <summary>
        /// Null rows are dropped. The network filter is checked first, then the query, which is a
        /// case-insensitive substring test on the name.
        /// </summary>
        bool Matches(Player p)
        {
            if (p == null) return false;
            if (Filter != NetworkFilter.None && !FilterMatches(Filter, p)) return false;
            if (!String.IsNullOrEmpty(Query))
                return (p.Name ?? "").IndexOf(Query, StringComparison.OrdinalIgnoreCase) >= 0;
            return true;
        }

        bool FilterMatches(NetworkFilter f, Player p)
        {
            switch (f)
            {
                // Followed is false when the user does not follow the player back, so the row is a
                // follower who is not a friend.
                case NetworkFilter.FollowersNotFriends: return !p.Followed;
                case NetworkFilter.FollowingNoBack: return !p.Following;
                case NetworkFilter.ClubFriends:
                    // False for everyone when the user has no club.
                    Player me = data.Me;
                    return me != null && me.Club != null && p.Club != null
                        && p.Club.ID == me.Club.ID;
                default: return true;
            }
        }

        // Online players first (or by name when Alpha); friends and
        // following also put the pinned on top.
        List<Player> SiteOrder(List<Player> list)
        {
            // Without Alpha, the index is paired with each row and used as the tie-break, so
            // online players come first and each group keeps its source order. With Alpha, names
            // sort case-insensitively.
            bool pin = (CurTab == Friends || CurTab == Following);
            IEnumerable<Player> o;
            if (Alpha)
                o = list.OrderBy(delegate(Player p) { return p.Name; },
                    StringComparer.OrdinalIgnoreCase);
            else
                o = list.Select(delegate(Player p, int i) { return new ValueTuple<Player, int>(p, i); })
                    .OrderBy(delegate(ValueTuple<Player, int> t) { return t.Item1.HasPresence && t.Item1.IsOnline ? 0 : 1; })
                    .ThenBy(delegate(ValueTuple<Player, int> t) { return t.Item2; })
                    .Select(delegate(ValueTuple<Player, int> t) { return t.Item1; });
            List<Player> sorted = o.ToList();
            return pin ? data.SortPinnedFirst(sorted) : sorted;
        }

        /// <summary>
        /// Returns the translated note for a contact tab, and an empty string for tabs without one.
        /// </summary>
        public static string NoteKey(string tab)
        {
            switch (tab)
            {
                case Friends:
                    return T._TAG("A friend is a player you follow and who follows you. Pin your favourites to keep them at the top.");
                case Followers:
                    return T._TAG("The players who follow you. Follow them back to become friends.");
                case Following:
                    return T._TAG("The players you follow. When they follow you back, you are friends.");
                case Suggestions: return T._TAG("Players you may know.");
                case Blacklist: return T._TAG("Blacklisted players cannot write to you.");
                case Mutes: return T._TAG("You no longer see these players' emotes in battle.");
                default: return "";
            }
        }

        /// <summary>
        /// Any tab not listed, Suggestions included, gets the suggestions text.
        /// </summary>
        public static string EmptyKey(string tab)
        {
            switch (tab)
            {
                case Friends: return T._TAG("No friend yet");
                case Followers: return T._TAG("No followers for now");
                case Following: return T._TAG("You don't follow anyone yet");
                case Blacklist: return T._TAG("Nobody is blacklisted");
                case Mutes: return T._TAG("No muted player");
                default: return T._TAG("No suggestion for now");
            }
        }

        // Promoted players are marked only inside the suggestions.
        public bool PromotedSub(Player p) { return CurTab == Suggestions && data.IsPromoted(p); }

        public void SetQuery(string q)
        {
            // A null query becomes empty and spaces at the ends are trimmed, so a query of only
            // spaces narrows nothing.
            Query = (q ?? "").Trim();
            Fire(CommunityHubChange.List);
        }

        public void PickSort()
        {
            // Index 1 is the alphabetical order and index 0 the presence order; the picked index
            // comes back in OnSortPicked.
            nav.ChooseSort(Alpha ? 1 : 0, OnSortPicked);
        }

        public void OnSortPicked(int index)
        {
            Alpha = (index == 1);
            Fire(CommunityHubChange.List | CommunityHubChange.Sort);
        }

        /// <summary>
        /// Pin state lives in the data object; the list only re-renders, and SiteOrder moves the
        /// pinned rows.
        /// </summary>
        public void TogglePin(Player p)
        {
            data.TogglePin(p.ID);
            Fire(CommunityHubChange.List);
        }

        public void RemoveFromBlacklist(Player p)
        {
            // The row is removed only after the server confirms; Stats fires because the count
            // shown on the tab changes.
            data.RemoveFromBlacklist(p.ID, delegate()
            {
                SitePlayers.Remove(p);
                Fire(CommunityHubChange.List | CommunityHubChange.Stats);
            });
        }

        public void Unmute(Player p)
        {
            data.UnmuteEmotes(p.ID, delegate()
            {
                SitePlayers.Remove(p);
                Fire(CommunityHubChange.List | CommunityHubChange.Stats);
            });
        }

        // ---- site: respond side ------------------------------------------

        // -1 while the walk is still running.
        public int StatFriends
        {
            get
            {
                if (data.FriendsCount < 0) return NetDone ? NetFriends.Count : -1;
                return data.FriendsCount;
            }
        }

        public int StatFriendsOnline
        {
            // Counts friends with presence who are online, and stays -1 until the walk is done.
            get { return NetDone ? NetFriends.Count(delegate(Player f) { return f.HasPresence && f.IsOnline; }) : -1; }
        }

        public int StatFollowers { get { return data.FollowersCount; } }
        public int StatFollowing { get { return data.FollowedCount; } }

        /// <summary>
        /// -1 means the tab shows no count. The mutes count is read from the stored ID list, so it
        /// is known before the tab is opened.
        /// </summary>
        public int TabCount(string key)
        {
            switch (key)
            {
                case Friends: return StatFriends;
                case Followers: return StatFollowers;
                case Following: return StatFollowing;
                case Suggestions: return SuggestionsCount;
                case Blacklist: return data.BlacklistCount;
                case Mutes: return data.EmoteMuteIds().Count;
                default: return -1;
            }
        }

        /// <summary>
        /// Builds the rows of the network panel from the counts. For example, 40 followers, 25
        /// followed and 18 friends give 22 followers who are not friends and 7 follows without a
        /// follow back; each value is clamped at 0. The two rows are left out while the friend
        /// count is still unknown, and the club row shows -1 until the walk is done.
        /// </summary>
        public List<NetworkRow> NetworkRows()
        {
            List<NetworkRow> l = new List<NetworkRow>();
            int f = data.FriendsCount;
            if (f < 0 && NetDone) f = NetFriends.Count;
            if (f >= 0)
            {
                l.Add(new NetworkRow { Filter = NetworkFilter.FollowersNotFriends,
                    LabelKey = T._TAG("Followers who are not your friends"),
                    Value = Math.Max(0, data.FollowersCount - f) });
                l.Add(new NetworkRow { Filter = NetworkFilter.FollowingNoBack,
                    LabelKey = T._TAG("Following without a follow back"),
                    Value = Math.Max(0, data.FollowedCount - f) });
            }
            Player me = data.Me;
            if (me != null && me.Club != null)
            {
                int clubID = me.Club.ID;
                l.Add(new NetworkRow { Filter = NetworkFilter.ClubFriends,
                    LabelKey = T._TAG("Friends from your club"),
                    Value = NetDone ? NetFriends.Count(delegate(Player p)
                        { return p.Club != null && p.Club.ID == clubID; }) : -1 });
            }
            return l;
        }

        // SelectTab resets a tab, so a tab that is already open only
        // re-renders.
        public void ApplyFilter(NetworkRow row)
        {
            // The club row opens Friends, like any row that is not one of the two follow rows.
            string tab = row.Filter == NetworkFilter.FollowersNotFriends ? Followers
                : row.Filter == NetworkFilter.FollowingNoBack ? Following : Friends;
            // The filter is set before SelectTab, and SelectTab does not clear it, so the new tab
            // opens already narrowed.
            Filter = row.Filter;
            FilterLabelKey = row.LabelKey;
            if (CurTab == tab) { Fire(CommunityHubChange.List | CommunityHubChange.Filter); return; }
            SelectTab(tab);
        }

        public void ClearFilter()
        {
            // Fires Filter only; callers that also need the rows redrawn use ClearFilterAndRender.
            Filter = NetworkFilter.None;
            FilterLabelKey = null;
            Fire(CommunityHubChange.Filter);
        }

        public void ClearFilterAndRender()
        {
            ClearFilter();
            Fire(CommunityHubChange.List);
        }

        void RefreshSide()
        {
            // The side lists are set to null to mean loading, and a loaded but empty reply becomes
            // an empty list, so the view can tell the two apart.
            int gen = ++sideGen;
            SideArrivals = null;
            SideSuggestions = null;
            Fire(CommunityHubChange.Side);
            data.GetArrivals(delegate(List<WelcomeHandler.WelcomeArrival> list)
            {
                bool ok = list != null && list.Count > 0;
                // A non-empty reply also refills the main Arrivals list unless the Newcomers tab
                // is open, which loads its own. This runs even for a stale reply, before the
                // generation check.
                if (ok && CurTab != Newcomers)
                {
                    Arrivals.Clear();
                    Arrivals.AddRange(list);
                }
                if (gen != sideGen) return;
                SideArrivals = ok ? list : new List<WelcomeHandler.WelcomeArrival>();
                Fire(CommunityHubChange.Side);
            });
            data.LoadSuggestions(delegate(List<Player> list)
            {
                bool ok = list != null && list.Count > 0;
                // An empty reply leaves the last known count in place.
                if (ok)
                {
                    // Kept fresh here even off the suggestions tab, so the
                    // respond count shows before the tab is ever opened.
                    SuggestionsCount = list.Count;
                    Fire(CommunityHubChange.Stats);
                }
                if (gen != sideGen) return;
                SideSuggestions = ok ? list : new List<Player>();
                Fire(CommunityHubChange.Side);
            });
        }

        // ---- site: invite verbs ------------------------------------------

        public string InviteLink
        {
            // Null until the current user is known; a trailing slash on the site address is
            // trimmed so the path joins with a single slash.
            get { return data.Me == null ? null : ServerConfig.WEBSITE_URL.TrimEnd('/') + "/join/" + data.Me.ID; }
        }

        public void CopyInvite() { if (InviteLink != null) nav.CopyLink(InviteLink); }
        public void OpenShare(string url) { nav.OpenUrl(url, false); }
        public void OpenMail(string url) { nav.OpenSystem(url); }

        /// <summary>
        /// Both go through SelectContactTab, so any network filter is cleared first.
        /// </summary>
        public void SeeAllNewcomers() { SelectContactTab(Newcomers); }
        public void SeeAllSuggestions() { SelectContactTab(Suggestions); }

        // ---- site: showcases ---------------------------------------------

        public void SelectScope(string scope)
        {
            // Picking the scope already shown does nothing, so its loaded pages are kept.
            if (scope == Scope) return;
            Scope = scope;
            ResetShowcases();
            Fire(CommunityHubChange.Scope);
            LoadShowcases();
        }

        void ResetShowcases()
        {
            // Collapsing first bumps expansionSeq, so a detail reply still in flight cannot reopen
            // a card.
            CollapseShowcase();
            ShowcasePeople.Clear();
            showcasesByPlayer.Clear();
            showcaseCounts.Clear();
            showcaseLikes.Clear();
            showcaseAsked.Clear();
            showcasePage = 0;
            ShowcaseHasNext = false;
            // Cleared so that the load following a reset can start at once.
            ShowcasesBusy = false;
        }

        public void LoadShowcases()
        {
            // Page 0 may always load; later pages load only while the server reported more, and
            // never while a request is in flight.
            if (ShowcasesBusy || (showcasePage > 0 && !ShowcaseHasNext)) return;
            ShowcasesBusy = true;
            int p = showcasePage;
            string scope = Scope;
            data.ListShowcases(p, scope, delegate(List<ShowcaseEntry> list, bool next)
            {
                ShowcasesBusy = false;
                // The reply is ignored when the user left the tab, changed scope, or
                // data.ListAttached is false; the busy flag is cleared before this check.
                if (CurTab != Showcases || scope != Scope || !data.ListAttached) return;
                ShowcaseHasNext = next;
                showcasePage = p + 1;
                if (list != null)
                    foreach (ShowcaseEntry e in list)
                    {
                        // Entries without a player or with no items get no card.
                        if (e.Player == null || e.NbItems <= 0) continue;
                        // The card is fed once per id even across pages.
                        if (!showcaseAsked.Add(e.Player.ID)) continue;
                        showcaseCounts[e.Player.ID] = e.NbItems;
                        showcaseLikes[e.Player.ID] = new ValueTuple<int, bool>(e.Score, e.HasLiked);
                        ShowcasePeople.Add(e.Player);
                    }
                Fire(CommunityHubChange.ShowcaseRows);
            });
        }

        public string ShowcaseCount(int playerId)
        {
            int n;
            // An empty string for a player without a card.
            return showcaseCounts.TryGetValue(playerId, out n) ? n.ToString() : "";
        }

        public ValueTuple<int, bool> ShowcaseLike(int playerId)
        {
            ValueTuple<int, bool> v;
            // Item1 is the score and Item2 whether the user liked it; a player without a card gets
            // (0, false).
            return showcaseLikes.TryGetValue(playerId, out v) ? v
                : new ValueTuple<int, bool>(0, false);
        }

        // null while the detail reply is pending.
        public List<ShowcaseItem> ExpandedItems
        {
            get
            {
                List<ShowcaseItem> l;
                return Expanded >= 0 && showcasesByPlayer.TryGetValue(Expanded, out l) ? l : null;
            }
        }

        // The detail is fetched once per player and then served from memory.
        public void ToggleShowcase(Player p)
        {
            // Opening the card that is already open closes it; any other open card is closed
            // first, so at most one is open.
            bool same = p.ID == Expanded;
            CollapseShowcase();
            if (same) return;
            // Only players listed as showcase cards can open.
            if (!ShowcasePeople.Contains(p)) return;
            Expanded = p.ID;
            int seq = ++expansionSeq;
            Fire(CommunityHubChange.ShowcaseExpansion);
            // Cached detail is served at once with no request.
            if (showcasesByPlayer.ContainsKey(p.ID)) return;
            int id = p.ID;
            data.GetShowcase(id, delegate(List<ShowcaseItem> items)
            {
                // The tab moved on, or the player was collapsed or reopened,
                // while the GET was in flight.
                if (CurTab != Showcases || Expanded != id || seq != expansionSeq) return;
                showcasesByPlayer[id] = items;
                Fire(CommunityHubChange.ShowcaseExpansion);
            });
        }

        public void CollapseShowcase()
        {
            Expanded = -1;
            // Any detail reply still pending for the card just closed is now ignored.
            expansionSeq++;
            Fire(CommunityHubChange.ShowcaseExpansion);
        }

        /// <summary>
        /// Builds a one-line text dump of the tab, paging, list IDs, query, sort, filter, walk,
        /// site list and showcase state.
        /// </summary>
        public string Snapshot()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("tab=").Append(CurTab).Append(" contact=").Append(ContactTab);
            s.Append(" page=").Append(page).Append(" next=").Append(HasNext)
                .Append(" loading=").Append(Loading);
            s.Append(" people=").Append(string.Join(",", People.Select(delegate(Player p) { return p.ID; })));
            s.Append(" sugg=").Append(string.Join(",", SuggestionList.Select(delegate(Player p) { return p.ID; })));
            s.Append(" arrivals=").Append(Arrivals.Count);
            s.Append(" query=").Append(Query).Append(" alpha=").Append(Alpha)
                .Append(" filter=").Append(Filter);
            s.Append(" net=").Append(NetFriends.Count).Append(NetDone ? "/done" : "/walking");
            s.Append(" site=").Append(string.Join(",", SitePlayers.Select(delegate(Player p) { return p.ID; })))
                .Append(SiteListLoading ? "/loading" : "");
            s.Append(" scope=").Append(Scope)
                .Append(" showcases=").Append(string.Join(",", ShowcasePeople.Select(delegate(Player p) { return p.ID; })));
            s.Append(" expanded=").Append(Expanded);
            return s.ToString();
        }

        public void Dispose()
        {
            // Drops every handler, so replies that arrive after disposal still update state but
            // notify no one.
            Changed = null;
        }
    }
}
