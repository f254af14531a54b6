using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.MessagingSheet
{
    // The whole Messaging sheet's model and decisions between views: which
    // panel shows, pagination, search, the thread, the draft and send
    // feedback, the club chat buffer and its unseen payload, negotiation,
    // the thread contact probe, the GG battle to reply to, the messaging
    // scope, moderation.
    //
    // Pure data transforms and decisions use Core types only — no Unity API,
    // no part or layout state, and nothing about WHERE a view lives.
    // Every view is plugged in through IMessagingHost, behind one
    // MessagingCaps per venue, and one IMessagingData per backend.
    //
    // The expanded row and the thread remember WHICH notification or
    // conversation they concern (ids), never a position.
    public sealed class MessagingSheetPresenter : IDisposable
    {
        /// <summary>
        /// The site-relative page the FAQ entry opens; the host resolves it.
        /// </summary>
        public const string MoreInfoPath = "/game/rules/?question=97";
        /// <summary>
        /// Ids fetched per delete-all pass; a page shorter than this ends the run.
        /// </summary>
        public const int DeleteAllPage = 200;
        /// <summary>
        /// Caps the delete-all passes, so a server that keeps serving fresh ids cannot loop
        /// forever.
        /// </summary>
        const int DeleteAllMaxPasses = 50;

        readonly IMessagingData data;
        readonly IMessagingHost host;
        readonly MessagingCaps caps;

        bool clubSheet;
        int notifPage, convPage;
        /// <summary>
        /// Bumped on every notification restart; a load callback carrying an older value is
        /// dropped.
        /// </summary>
        int notifGen;
        /// <summary>
        /// Bumped on every conversation restart; a load callback carrying an older value is
        /// dropped.
        /// </summary>
        int convGen;

        // Which club callbacks are currently attached to the data backend.
        bool availabilityHooked, streamHooked;
        public event Action<MessagingChange> Changed;

        public string Tab { get; private set; } = "notifs";
        public bool IsOpen { get; private set; }
        public bool SearchShown { get; private set; }
        public string SearchText { get; private set; } = "";

        public List<Notification> Notifs { get; } = new List<Notification>();
        public bool NotifHasNext { get; private set; }
        public bool NotifLoading { get; private set; }
        public int ExpandedNotifId { get; private set; } = -1;
        public Notification.CATEGORY? NotifFilter { get; private set; }

        public List<Conversation> Convs { get; } = new List<Conversation>();
        public bool ConvHasNext { get; private set; }
        public bool ConvLoading { get; private set; }
        public Conversation CurrentConv { get; private set; }

        // Negotiation panel state.
        public List<MarketNegotiation> Negotiations { get; } = new List<MarketNegotiation>();

        // The thread's contact probe: which conversation's header was asked
        // for fresh data, so one open probes once.
        Conversation contactProbed;

        // One delete-all run at a time.
        bool deletingAll;

        public MessagingSheetPresenter(IMessagingData data, IMessagingHost host, MessagingCaps caps)
        {
            // The data backend and host are required; missing caps fall back to defaults.
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.caps = caps ?? new MessagingCaps();
        }

        public bool InClub { get { return data.InClub; } }
        public long MyPlayerId { get { return data.MyPlayerId; } }

        // Mid-battle the whole sheet collapses to the club.
        bool ClubOnly { get { return caps.ClubChatOnly || data.InCombat; } }

        // The club sheet: club-chat-only venues, combat, or a club pick.
        public bool ClubSheet { get { return ClubOnly || clubSheet; } }

        // A club-chat-only venue shows the sheet to club members only.
        public bool CanShow { get { return !caps.ClubChatOnly || data.InClub; } }

        public static bool IsTabKey(string key)
        {
            return key == "notifs" || key == "dm" || key == "club" || key == "nego";
        }

        // The tab a summons lands on: the requested one, the club while the
        // club sheet rules and the player is in a club, and notifications
        // for a clubless club request or an unknown key.
        public string PrepareShow(string tab)
        {
            // A summons with no tab clears the club pick, so only a club-only venue or combat
            // lands on the club.
            if (tab == null)
            {
                clubSheet = false;
                return ClubSheet && InClub ? "club" : "notifs";
            }
            // A club request from a clubless player degrades to notifications before the club pick
            // is recorded.
            if (tab == "club" && !InClub)
                tab = "notifs";
            clubSheet = tab == "club";
            return ClubSheet && InClub
                ? "club"
                : (IsTabKey(tab) ? tab : "notifs");
        }

        /// <summary>
        /// The inbox tabs hide in club-chat-only venues and whenever the club sheet shows for a
        /// club member.
        /// </summary>
        public bool InboxHidden { get { return caps.ClubChatOnly || (ClubSheet && InClub); } }

        public void Opened() { IsOpen = true; }
        public void Closed() { IsOpen = false; }

        // In or out of a club while the club panel shows: in, the club panel
        // refills; out, a club sheet hides and a normal sheet drops to
        // notifications.
        public ClubChangeAction ClubChanged()
        {
            // Only the club panel reacts; other tabs do not depend on membership.
            if (Tab != "club")
                return ClubChangeAction.None;
            if (InClub)
                return ClubChangeAction.ShowClub;
            return ClubSheet ? ClubChangeAction.Hide : ClubChangeAction.ShowNotifs;
        }

        // A push arrived: the visible list restarts, but an open thread is
        // never torn by one.
        public void UnreadPushed(bool messages)
        {
            // A restart would clear the list under an open thread, so pushes wait until it closes.
            if (CurrentConv != null)
                return;
            if (messages && Tab == "dm")
                Raise(MessagingChange.ConvRestart);
            else if (!messages && Tab == "notifs")
                Raise(MessagingChange.NotifRestart);
        }

        public void SelectTab(string key)
        {
            // The club callbacks detach before Tab moves, while it still names the club panel.
            UnhookClub(); // Tab still the club panel's here
            Tab = key;
            CurrentConv = null;
        }

        // The FAQ's more-info entry point, one place the venues share.
        public void OpenMoreInfo()
        {
            host.OpenSitePage(MoreInfoPath);
        }

        public void OpenCommunity()
        {
            host.OpenCommunity();
            host.CloseSheet();
        }

        public static bool Searchable(string key)
        {
            return key == "notifs" || key == "dm";
        }

        // The info header shows on the searchable tabs outside a thread.
        public bool InfoShown { get { return Searchable(Tab) && CurrentConv == null; } }

        // The search bar shows with the info header, outside notifications.
        public bool SearchBarShown
        {
            get { return InfoShown && Tab != "notifs"; }
        }

        public string SearchPlaceholderKey
        {
            get
            {
                return Tab == "notifs"
                    ? T._TAG("Search a notification…")
                    : T._TAG("Search a message…");
            }
        }

        public void SetSearchShown(bool on)
        {
            SearchShown = on;
        }

        public void ResetSearch()
        {
            SearchText = "";
        }

        // Notifications re-filter; the conversation list re-filters only
        // outside a thread.
        public void SetSearch(string v)
        {
            // Trim throws on null, so callers must pass a string; the stored text is always
            // trimmed.
            SearchText = v.Trim();
            if (Tab == "notifs")
                Raise(MessagingChange.NotifList);
            else if (Tab == "dm" && CurrentConv == null)
                Raise(MessagingChange.ConvList);
        }

        public bool SearchActive { get { return SearchShown && !string.IsNullOrEmpty(SearchText); } }

        public bool Matches(params string[] fields)
        {
            // With the bar hidden or empty, every row matches.
            if (!SearchActive)
                return true;
            foreach (var x in fields)
                if (!string.IsNullOrEmpty(x) && x.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // ----- notifications ------------------------------------------------

        public void RestartNotifs()
        {
            Notifs.Clear();
            notifPage = 0;
            // A read still in flight would otherwise keep the flag set and block every later load.
            NotifLoading = false; // else the read this restart races strands
            NotifHasNext = false;
            ExpandedNotifId = -1;
            notifGen++;
        }

        public void LoadMoreNotifs()
        {
            if (NotifLoading)
                return;
            NotifLoading = true;
            // The page and generation are captured now, since both can change before the callback.
            var requestedPage = notifPage;
            var gen = notifGen;
            data.LoadNotifications(requestedPage, caps.NotifPageSize, (list, hasNext) =>
            {
                // A stale page must also leave NotifLoading alone; the restart already reset it.
                if (gen != notifGen)
                    return; // restarted mid-flight: the old page must not land here
                NotifLoading = false;
                // Leaving the tab clears the flag but drops the page, so notifPage is not
                // advanced.
                if (Tab != "notifs")
                    return;
                // An empty page ends paging even when the server says more follow.
                NotifHasNext = hasNext && list.Count > 0;
                notifPage++;
                Notifs.AddRange(list);
                Raise(MessagingChange.NotifList | MessagingChange.NotifPage);
            }, () =>
            {
                // A failure clears the flag only for the current generation.
                if (gen == notifGen)
                    NotifLoading = false;
            });
        }

        public bool NotifShown(Notification n)
        {
            if (!Matches(n.Title, n.Message))
                return false;
            // The category filter applies after the search match; no filter shows every category.
            return !NotifFilter.HasValue || n.Category == NotifFilter.Value;
        }

        // The filter counts answer over the loaded notifications.
        public int CategoryCount(Notification.CATEGORY? cat)
        {
            // Counts ignore the search text; a null category counts every loaded notification.
            var count = 0;
            foreach (var x in Notifs)
                if (!cat.HasValue || x.Category == cat.Value)
                    count++;
            return count;
        }

        public bool AnyUnreadNotif { get { return Notifs.Exists(n => !n.IsRead); } }

        public void SetNotifFilter(Notification.CATEGORY? cat)
        {
            NotifFilter = cat;
            ExpandedNotifId = -1;
            Raise(MessagingChange.NotifList);
        }

        // Expanding also reads; collapsing does not.
        public void ToggleNotif(Notification n)
        {
            // Toggling the expanded row collapses it; any other row takes the expansion.
            var opening = n.ID != ExpandedNotifId;
            ExpandedNotifId = opening ? n.ID : -1;
            if (opening)
                MarkNotifRead(n);
            Raise(MessagingChange.NotifList);
        }

        // Keyboard stepping: the expansion moves by one matching row and
        // reads the row it lands on. Returns whether anything expanded.
        public bool StepNotif(int dir)
        {
            // Stepping follows the shown rows: the search matches and the category filter.
            var rows = new List<Notification>();
            foreach (var x in Notifs)
                if (NotifShown(x))
                    rows.Add(x);
            if (rows.Count == 0)
                return false;
            var pos = rows.FindIndex(n => n.ID == ExpandedNotifId);
            // With nothing expanded, forward starts at the first row and backward at the last;
            // otherwise the step clamps at both ends, e.g. pos 4 of 5 rows plus 1 stays at 4.
            var to = pos < 0 ? (dir > 0 ? 0 : rows.Count - 1)
                             : Math.Max(0, Math.Min(pos + dir, rows.Count - 1));
            var keep = rows[to];
            ExpandedNotifId = keep.ID;
            MarkNotifRead(keep);
            Raise(MessagingChange.NotifList);
            return true;
        }

        public void MarkNotifRead(Notification n)
        {
            // Already read: no request, so the unread badge is not decremented twice.
            if (n.IsRead)
                return;
            data.SetNotificationsRead(new[] { n.ID }, () =>
            {
                // The local flag and badge change only once the server confirms.
                n.IsRead = true;
                data.DecrementUnreadNotifications();
                data.LoadUnreadNotifications();
                if (Tab == "notifs")
                    Raise(MessagingChange.NotifList);
                Raise(MessagingChange.Dots);
                host.RefreshTopBar();
            });
        }

        public void MarkAllNotifsRead()
        {
            var unread = new List<int>();
            foreach (var x in Notifs)
                if (!x.IsRead)
                    unread.Add(x.ID);
            // Nothing unread: no request is sent.
            if (unread.Count == 0)
                return;
            // The badge recounts from the server.
            data.SetNotificationsRead(unread.ToArray(), () =>
            {
                // Only the loaded notifications flip; the server recount covers the rest.
                foreach (var x in Notifs)
                    x.IsRead = true;
                data.LoadUnreadNotifications();
                if (Tab == "notifs")
                    Raise(MessagingChange.NotifList);
                Raise(MessagingChange.Dots);
                host.RefreshTopBar();
            });
        }

        public void ClaimRewards(Notification n)
        {
            data.GetNotificationRewards(n.ID, r => host.ShowRewards(r));
        }

        public void AskDeleteNotif(Notification n)
        {
            host.Confirm(T._TAG("Delete notification"),
                         T._TAG("Do you really want to delete this notification?"),
                         null,
                         () => DeleteNotif(n));
        }

        public void DeleteNotif(Notification n)
        {
            data.DeleteNotifications(new List<int> { n.ID }, () =>
            {
                Notifs.RemoveAll(x => x.ID == n.ID);
                if (ExpandedNotifId == n.ID)
                    ExpandedNotifId = -1;
                if (Tab == "notifs")
                    Raise(MessagingChange.NotifList);
            });
        }

        public void AskDeleteAllNotifs()
        {
            // A second confirm during a run would start a parallel pass chain.
            if (deletingAll)
                return;
            host.Confirm(T._TAG("Delete all notifications"),
                         T._TAG("Do you really want to delete all your notifications?"),
                         null,
                         DeleteAllNotifs);
        }

        public void DeleteAllNotifs()
        {
            // Passes repeat: each one reads the first page of ids and
            // deletes it, until a page comes back empty or short.
            deletingAll = true;
            DeleteAllPass(new HashSet<int>(), 0);
        }

        // A further pass starts only when the page came back full
        // (DeleteAllPage). `done` carries the ids deleted so far, so an id
        // served again is not deleted twice; DeleteAllMaxPasses bounds the run.
        void DeleteAllPass(HashSet<int> done, int pass)
        {
            // Each pass asks for the first page again, since the previous pass deleted what sat
            // there.
            data.LoadNotificationIds(DeleteAllPage, page =>
            {
                var ids = new List<int>();
                // A null page counts as empty; ids already in done are skipped.
                if (page != null)
                    foreach (var x in page)
                        if (done.Add(x))
                            ids.Add(x);
                // No fresh ids or the pass cap ends the run with a refresh.
                if (ids.Count == 0 || pass >= DeleteAllMaxPasses)
                {
                    FinishDeleteAll();
                    return;
                }
                data.DeleteNotifications(ids, () =>
                {
                    // A short batch means the server had no more; a full one asks again.
                    if (ids.Count < DeleteAllPage)
                        FinishDeleteAll();
                    else
                        DeleteAllPass(done, pass + 1);
                });
            });
        }

        void FinishDeleteAll()
        {
            // The flag clears before the refresh so a new delete-all can follow.
            deletingAll = false;
            data.LoadUnreadNotifications();
            host.RefreshTopBar();
            if (Tab == "notifs")
                Raise(MessagingChange.NotifRestart);
            Raise(MessagingChange.Dots);
        }

        // ----- conversations ------------------------------------------------

        // The backend's unread counts, re-exposed for the badges.
        public bool NotifsUnread { get { return data.NotificationsUnread > 0; } }
        public int NotificationsUnread { get { return data.NotificationsUnread; } }
        public bool MessagesUnread { get { return data.MessagesUnread > 0; } }
        public bool ClubHasNew { get { return data.ClubHasNew; } }

        public void RestartConvs()
        {
            CurrentConv = null;
            Convs.Clear();
            convPage = 0;
            // The list-view gate in the load callback would otherwise leave the flag set for good.
            ConvLoading = false; // else the open's read strands behind the list-view gate
            ConvHasNext = false;
            convGen++;
        }

        public void LoadMoreConvs()
        {
            if (ConvLoading)
                return;
            ConvLoading = true;
            var gen = convGen;
            data.LoadConversations(convPage, (list, hasNext) =>
            {
                if (gen != convGen)
                    return; // restarted mid-flight: the old page must not land here
                ConvLoading = false;
                // The flag is cleared either way; the page is dropped when the tab changed or a
                // thread hides the list.
                if (Tab != "dm" || (CurrentConv != null && !host.ConvListBesideThread))
                    return; // changed while the page loaded: don't back-stamp the counter
                // An empty page ends paging regardless of hasNext.
                ConvHasNext = hasNext && list.Count > 0;
                convPage++;
                Convs.AddRange(list);
                Raise(MessagingChange.ConvList | MessagingChange.ConvPage);
            }, () =>
            {
                if (gen == convGen)
                    ConvLoading = false;
            });
        }

        public bool AnyUnreadConv { get { return Convs.Exists(c => c.HasUnread); } }

        public void MarkAllConvsRead()
        {
            var unread = Convs.FindAll(c => c.HasUnread);
            if (unread.Count == 0)
                return;
            // Only the rows unread at the call flip after the server confirms.
            data.MarkConversationsRead(unread.ConvertAll(c => c.ConversationID), () =>
            {
                foreach (var x in unread)
                    x.HasUnread = false;
                data.LoadUnreadMessages();
                if (Tab == "dm" && (CurrentConv == null || host.ConvListBesideThread))
                    Raise(MessagingChange.ConvList);
                Raise(MessagingChange.Dots);
                host.RefreshTopBar();
            });
        }

        public bool ConvShown(Conversation c)
        {
            return Matches(c.Subject, c.Body, c.OtherPlayer != null ? c.OtherPlayer.Name : null);
        }

        public void NewMessage()
        {
            host.ShowNewMessage(() => Raise(MessagingChange.ConvRestart));
        }

        // The thread the player reads.
        public void SetThread(Conversation c)
        {
            CurrentConv = c;
        }

        public void LoadThread(Conversation c, Action done)
        {
            data.LoadMessages(c, () =>
            {
                // Compared by reference: a reopened copy of the same conversation also drops the
                // result.
                if (CurrentConv != c)
                    return; // the player moved on during the request
                done();
            });
        }

        // Marks the thread read locally and recounts the unread messages;
        // returns whether it was unread.
        public bool MarkThreadRead(Conversation c)
        {
            // The badge moves only for an unread thread, so marking twice counts once.
            var unread = c.HasUnread;
            if (unread)
            {
                data.DecrementUnreadMessages();
                data.LoadUnreadMessages();
            }
            c.HasUnread = false;
            return unread;
        }

        public void ThreadShown()
        {
            Raise(MessagingChange.Dots);
            host.RefreshTopBar();
        }

        public void AskDeleteConv(Conversation c)
        {
            host.Confirm(T._TAG("Delete conversation"),
                         T._TAG("Do you really want to delete your conversation with {0}?"),
                         c.OtherPlayer != null ? c.OtherPlayer.Name : "",
                         () => DeleteConv(c));
        }

        public void DeleteConv(Conversation c)
        {
            data.DeleteConversations(new List<long> { c.ConversationID }, () =>
            {
                Convs.RemoveAll(x => x.ConversationID == c.ConversationID);
                if (Tab != "dm")
                    return;
                // Deleting the open thread raises ConvDeleted so the view can leave it.
                Raise(CurrentConv == c
                    ? MessagingChange.ConvRestart
                    : MessagingChange.ConvList);
            });
        }

        public void Reply(Conversation c, string text, Action done)
        {
            data.ReplyTo(c, text, done);
        }

        // The other player's profile is loaded once per open conversation
        // when the row carries no contact summary.
        public void ProbeContact(Conversation c)
        {
            var other = c.OtherPlayer;
            // Compared by reference, so each freshly opened instance probes once; a row with a
            // summary never probes.
            if (other == null || other.HasContactSummary || contactProbed == c)
                return;
            contactProbed = c;
            data.LoadProfile(other, () =>
            {
                if (CurrentConv == c && Tab == "dm")
                    Raise(MessagingChange.ReplyArea); // the header's state chips
            });
        }

        // The newest received message is a finished battle's GG report whose
        // author waits for an answer (id 0 when the thread asks for none).
        public long GGReplyBattle(Conversation c)
        {
            if (c.Messages == null || c.Messages.Count == 0)
                return 0;
            // The newest message is chosen by highest id, not list position.
            Message newest = c.Messages[0];
            foreach (var m in c.Messages)
                if (m.ID > newest.ID) newest = m;
            // Only a battle GG from the other player asks for an answer.
            if (!newest.IsGG || newest.IsFromPlayer || newest.BattleID <= 0)
                return 0;
            var battle = newest.BattleID;
            if (data.GGSent(battle))
                return 0;
            foreach (var m in c.Messages)
                if (m.IsGG && m.IsFromPlayer && m.BattleID == battle)
                    return 0; // answered
            return battle;
        }

        public void SendGG(long battleId, Action sent, Action<bool> refused)
        {
            data.SendGG(battleId, sent, (final, message) =>
            {
                host.AlertLiteral(T._TAG("Error"), message);
                // The flag from the backend tells the caller whether the refusal is final.
                refused(final);
            });
        }

        // ----- negotiation --------------------------------------------------

        public bool NegotiationsShown { get { return data.NegotiationsOpen && !InboxHidden; } }
        public bool NegotiationsLoading { get; private set; }

        public void LoadNegotiations()
        {
            NegotiationsLoading = true;
            data.LoadNegotiations(list =>
            {
                // Off the tab, the result is dropped and the loading flag stays set until the next
                // load.
                if (Tab != "nego")
                    return;
                NegotiationsLoading = false;
                Negotiations.Clear();
                if (list != null)
                    Negotiations.AddRange(list);
                Raise(MessagingChange.Negotiations);
            });
        }

        // The negotiation's conversation: a loaded one, or a bare one built
        // off the negotiation's id and other player.
        public Conversation ConversationOf(MarketNegotiation n)
        {
            // A loaded conversation wins, so its messages and read state are kept.
            foreach (var c in Convs)
                if (c.ConversationID == n.ConversationID)
                    return c;
            var other = new Dictionary<string, object>();
            if (n.OtherPlayer != null)
            {
                other["id"] = n.OtherPlayer.ID;
                other["login"] = n.OtherPlayer.Name;
                other["pictureURL"] = n.OtherPlayer.PictureURL;
            }
            // This local shadows the data field inside this method.
            var data = new Dictionary<string, object>();
            data["conversationID"] = n.ConversationID;
            // The built conversation counts as read, so opening it moves no badge.
            data["isRead"] = true;
            data["otherPlayer"] = other;
            return new Conversation(new Data(data));
        }

        // The thread's negotiation, fetched fresh.
        public void GetNegotiation(Conversation c, Action<MarketNegotiation> done)
        {
            data.GetNegotiation(c.ConversationID, n =>
            {
                // A stale or missing negotiation never reaches the caller.
                if (CurrentConv != c || n == null)
                    return;
                done(n);
            });
        }

        // ----- moderation ---------------------------------------------------

        // Reports go through the host; the timestamp travels 0 where the
        // reported object has an id.
        public void Report(string objectType, int objectId, int timestamp = 0)
        {
            host.AskReport(objectType, objectId, timestamp);
        }

        // ----- messaging scope ---------------------------------------------

        public string MessagingScope { get { return data.MessagingScope; } }

        public static string ScopeKey(string scope)
        {
            if (scope == "friends")
                return T._TAG("Only friends can write to me");
            if (scope == "nobody")
                return T._TAG("Nobody can write to me");
            return T._TAG("Everyone can write to me");
        }

        public void LoadBlacklist(Action<List<Player>> done)
        {
            data.LoadBlacklist(done);
        }

        public void RemoveFromBlacklist(Player p)
        {
            data.RemoveFromBlacklist(p.ID, () => Raise(MessagingChange.Blacklist));
        }

        public void SetScope(string scope)
        {
            // An unchanged scope sends no request.
            if (scope == MessagingScope)
                return;
            data.SetMessagingScope(scope, () => Raise(MessagingChange.Scope));
        }

        // ----- the merged inbox ---------------------------------------------

        // The tab switch the inbox venue uses: the club listeners leave first.
        public void ShowInboxPanel(string key)
        {
            UnhookClub(); // Tab still the club panel's here
            Tab = key;
            CurrentConv = null;
        }

        // ----- club chat ----------------------------------------------------

        public bool ClubChatAvailable { get { return data.ClubChatAvailable; } }
        public bool ClubChatLoaded { get { return data.ClubChatLoaded; } }
        public List<ChatBubble> ClubContent { get { return data.ClubContent; } }

        // Switching to the club panel: hook availability and hand it back;
        // the caller fetches the first page when this returns true. Entering
        // clears the stored pulse.
        public bool EnterClub()
        {
            // Unhooking first keeps one availability callback attached per entry.
            UnhookClub(); // a re-entry only re-points; nothing stacks
            availabilityHooked = true;
            data.HookClub(OnClubAvailability, null, null, null);
            if (!data.ClubChatAvailable)
                return false;
            // The stored pulse clears only when chat is available.
            data.ClubHasNew = false;
            return true;
        }

        // Called once the content has been filled by the entry fetch: the
        // realtime tail arrives on these callbacks.
        public void HookClubStream()
        {
            // Null arguments leave the availability hook as it stands.
            data.HookClub(null, OnClubMessage, OnClubSystem, OnClubReset);
            streamHooked = true;
        }

        public void LoadClub(Action done)
        {
            data.LoadClubMessages(() =>
            {
                if (Tab == "club")
                    done();
            });
        }

        // Only an open club panel rerenders on an availability change.
        void OnClubAvailability(bool available)
        {
            if (IsOpen && Tab == "club")
                host.RerenderClub();
        }

        void OnClubMessage(ChatBubble m)
        {
            // The seen mark moves only when the view accepted the bubble.
            if (Tab != "club" || !host.AppendClubBubble(m))
                return;
            data.ClubSeen = m.Timestamp;
            if (m.IsEmote)
                host.PlaySfx(EmotesConfig.GetEmoteSFXName((EmotesConfig.EMOTE)m.EmoteID));
            host.PlaySfx("chat_pop");
        }

        void OnClubSystem(ChatBubble m)
        {
            if (Tab == "club")
                host.AppendClubSystem(m);
        }

        void OnClubReset()
        {
            if (Tab == "club")
                host.RefillClub();
        }

        // The first unseen message's index (-1 for none): arrivals past the
        // last seen mark, the player's own messages never count; the newest
        // timestamp becomes the seen mark.
        public int ClubFirstUnseen()
        {
            var seen = data.ClubSeen;
            var newest = 0;
            var index = -1;
            var me = data.MyPlayerId;
            var content = data.ClubContent;
            for (var i = 0; i < content.Count; i++)
            {
                var m = content[i];
                newest = Math.Max(newest, m.Timestamp);
                // Only the first unseen message counts; the scan runs on to find the newest stamp,
                // so reading also advances the seen mark, e.g. seen 100 with stamps 90, 120, 130
                // returns index 1 and stores 130.
                if (index < 0 && m.Timestamp > seen && m.PlayerID != me)
                    index = i;
            }
            // Empty content leaves the seen mark unchanged.
            if (newest > 0)
                data.ClubSeen = newest;
            return index;
        }

        public void SendClubMessage(string text)
        {
            // Blank text is never sent; others are trimmed.
            if (string.IsNullOrWhiteSpace(text))
                return;
            data.SendClubMessage(text.Trim());
        }

        // The backend's club feeds must keep none of this presenter's callbacks.
        public void UnhookClub()
        {
            if (availabilityHooked)
            {
                data.UnhookClubAvailability(OnClubAvailability);
                availabilityHooked = false;
            }
            // Availability and stream hooks are tracked apart, since the stream is hooked later or
            // not at all.
            if (!streamHooked)
                return;
            data.UnhookClubStream(OnClubMessage, OnClubSystem, OnClubReset);
            streamHooked = false;
        }

        // ----- the headless arm's read ------------------
        public string Snapshot()
        {
            var s = new StringBuilder();
            s.Append("tab=").Append(Tab)
             .Append(";open=").Append(IsOpen)
             .Append(";clubSheet=").Append(ClubSheet);
            s.Append(";search=").Append(SearchText)
             .Append(SearchShown ? "(on)" : "(off)");
            s.Append(";notifs=").Append(Notifs.Count).Append(NotifHasNext ? "+" : "")
             .Append(";expanded=").Append(ExpandedNotifId);
            s.Append(";filter=").Append(NotifFilter.HasValue ? NotifFilter.Value.ToString() : "-");
            s.Append(";convs=").Append(Convs.Count).Append(ConvHasNext ? "+" : "");
            s.Append(";thread=").Append(CurrentConv != null);
            return s.ToString();
        }

        void Raise(MessagingChange c) { Changed?.Invoke(c); }

        public void Dispose()
        {
            // Dropping subscribers stops late backend callbacks from reaching disposed views.
            Changed = null;
            UnhookClub();
        }
    }
}
