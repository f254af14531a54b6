using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MessagingSheet
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum MessagingChange
    {
        /// <summary>
        /// The Notif and Conv families are parallel: Restart clears, List redraws the contents and
        /// footer, Page animates a page entrance.
        /// </summary>
        None           = 0,
        NotifRestart   = 1 << 0,  // multiple columns cleared-0 — "" on the table
        NotifList      = 1 << 1,  // empty wording and the paging footer under the table
        NotifPage      = 1 << 2,  // the user-driven page entrance (accent CSS animation)
        ConvRestart    = 1 << 3,
        ConvList       = 1 << 4,
        ConvPage       = 1 << 5,
        Dots           = 1 << 6,  // cy()/In()/Com()/Bm() dot updates + the clubed treatment
        ReplyArea      = 1 << 7,
        // dr(): the scope menu, the club-subject dispatch and — when the messaging
        // split is closed — the List/Thread pane swap.
        Scope          = 1 << 8,
        // r.Mm up-loader: innerHTML, the paging footer and the empty caption.
        Blacklist      = 1 << 9,
        // r.Im(): the contacts column + the open negotiation.
        Negotiations   = 1 << 10,
    }

    // The chat live-update seam (El.Com + clubed' handlers); the host routes the
    // "msg" and "nego" bubbles — the negotiations code registers a second "msg"
    // subscriber for that purpose (game_01.js:888521) — Bm()/cy().
    public enum ClubChangeAction { None, ShowClub, Hide, ShowNotifs }

    // Opens the store tripwires — setMessagingTab(tab) (game_01.js:897628).
    public static class MessagingTabs
    {
        /// <summary>
        /// These strings are the tab identifiers passed to setMessagingTab, so renaming one breaks
        /// the match.
        /// </summary>
        public const string Notifs = "notifs";
        public const string Dm = "dm";
        public const string Club = "club";
        /// <summary>
        /// The value is "nego", not the constant's name; compare against the constant, not a
        /// literal.
        /// </summary>
        public const string Negotiations = "nego";
        public const string Blacklist = "blacklist";
        // The "notification-messaging-scope" menu item.
        public const string Scope = "scope";
    }

    // The -830000 column narrowing ends on the messaging tab
    // (hideMessagingSheet, game_01.js:643112).
    // The facade of MessagingSheetScreen's view-model (MessagingSheetLogic.cs): the
    // host screen + its managers must implement it. It isolates the store derivations
    // (conversation scroll metrics, store mutations — notification ids, the tabs' first
    // page, mark-as-read, page size, blacklist), the network + IO-channel managers of
    // LoginScreenLogic.cs:43 and the cross-screen orchestrations behind testable seams.
    // The closing count-recalc / column requests are host calls (settings.CheckForNewMessages
    // / RequestClubNotRead / RequestPrivateNegotiationsNotRead and AdjustNegotiationsColumnWidth)
    // the screen makes itself from the notifications/club/ -830000 signals.
    public interface IMessagingData
    {
        /// <summary>
        /// Read-only state, read by the view-model when it decides on each tab.
        /// </summary>
        bool InClub { get; }
        bool InCombat { get; }
        long MyPlayerId { get; }
        string MessagingScope { get; }
        bool NegotiationsOpen { get; }
        int NotificationsUnread { get; }
        int MessagesUnread { get; }
        // The Kate read marker over the club content (PlayerLog.ClubHasNew) — the
        // games (613521+) and the panel read it too.
        bool ClubHasNew { get; set; }

        // The club Kate channel + its content (LiveScene.Kate/ReadableContents,
        // game_01.js:887191+) — the club tab's loader/autolimit read them.
        bool ClubChatAvailable { get; }
        /// <summary>
        /// ClubContent is only meaningful once this is true.
        /// </summary>
        bool ClubChatLoaded { get; }
        List<ChatBubble> ClubContent { get; }
        /// <summary>
        /// This can be set, so the view-model moves the seen marker itself.
        /// </summary>
        int ClubSeen { get; set; }

        /// <summary>
        /// Paged with an explicit perPage; failed is a separate path, so a failed load never calls
        /// loaded.
        /// </summary>
        void LoadNotifications(int page, int perPage, Action<List<Notification>, bool> loaded, Action failed);
        /// <summary>
        /// Loads only the ids, for bulk actions such as delete-all over the first page.
        /// </summary>
        void LoadNotificationIds(int perPage, Action<List<int>> loaded);
        void DeleteNotifications(List<int> ids, Action done);
        /// <summary>
        /// This takes an array while DeleteNotifications takes a List; callers convert between the
        /// two.
        /// </summary>
        void SetNotificationsRead(int[] ids, Action done);
        // Notifications.read() / Store_RemoveNotifications() store side.
        void DecrementUnreadNotifications();
        void LoadUnreadNotifications();
        void GetNotificationRewards(int id, Action<List<Reward>> done);

        /// <summary>
        /// The page size here is left to the data side, unlike notifications.
        /// </summary>
        void LoadConversations(int page, Action<List<Conversation>, bool> loaded, Action failed);
        /// <summary>
        /// Conversation ids are long while notification ids are int.
        /// </summary>
        void DeleteConversations(List<long> ids, Action done);
        void MarkConversationsRead(List<long> ids, Action done);
        void LoadMessages(Conversation c, Action done);
        void ReplyTo(Conversation c, string text, Action done);
        void DecrementUnreadMessages();
        void LoadUnreadMessages();

        void LoadProfile(Player p, Action done);
        /// <summary>
        /// Check this before SendGG so the same battle does not get a second send.
        /// </summary>
        bool GGSent(long battleId);
        // The in-fight "Good game" thank — MESSAGING_GG_FINISH (v44 MatchResult).
        void SendGG(long battleId, Action sent, Action<bool, string> refused);

        void GetNegotiation(long conversationId, Action<MarketNegotiation> done);
        void LoadNegotiations(Action<List<MarketNegotiation>> done);

        void LoadBlacklist(Action<List<Player>> done);
        void RemoveFromBlacklist(int playerId, Action done);

        // The scope pick + its SET_MESSAGE_CONCERN save (game_01.js:859230).
        void SetMessagingScope(string scope, Action done);

        // The club history load (setMessagingSheetClubContent-feed) and the send;
        // the live updates arrive through the hook below — Bm()'s "msg" handler.
        void LoadClubMessages(Action done);
        void SendClubMessage(string text);
        /// <summary>
        /// The four callbacks are registered together, and the same delegate instances must be
        /// passed to the two Unhook calls to remove them.
        /// </summary>
        void HookClub(Action<bool> availability, Action<ChatBubble> message,
            Action<ChatBubble> system, Action reset);
        /// <summary>
        /// The availability hook is removed separately from the stream, so the stream can stay
        /// subscribed on its own.
        /// </summary>
        void UnhookClubAvailability(Action<bool> availability);
        void UnhookClubStream(Action<ChatBubble> message, Action<ChatBubble> system, Action reset);
    }

    // The cross-screen seam of the sheet orchestrations (confirms, alerts,
    // navigation, rewards/new-message popups, SFX, community tabs).
    public interface IMessagingHost
    {
        /// <summary>
        /// Only yes has a callback, and the single arg fills the text key.
        /// </summary>
        void Confirm(string titleKey, string textKey, string arg, Action yes);
        /// <summary>
        /// Shows the text as given, without looking up a localization key.
        /// </summary>
        void AlertLiteral(string titleKey, string text);
        void RefreshTopBar();
        void OpenCommunity();
        void CloseSheet();
        void OpenSitePage(string path);
        /// <summary>
        /// sent fires only after the new message has actually gone out.
        /// </summary>
        void ShowNewMessage(Action sent);
        void ShowRewards(List<Reward> rewards);
        // The shared report form (ClubThread.AskReport's seam).
        void AskReport(string objectType, int objectId, int timestamp);
        void PlaySfx(string name);
        // The clubing-vs-messaging split layout (the 556px wide layout).
        bool ConvListBesideThread { get; }
        // The live "msg" bubble into the club list — Ef.pm + the v54 clubed/unclubed
        // concern filter (filterChatBubbleForClubed + unclubedLimitChat); false = filtered.
        bool AppendClubBubble(ChatBubble m);
        // The in-session system bubble ("use /help to list the commands") — Remj via
        // ShowClubMessage; the host scans, renders and keeps it visible in "System" concern.
        bool AppendClubSystem(ChatBubble m);
        /// <summary>
        /// Refills the club list from the stored content instead of appending to it.
        /// </summary>
        void RefillClub();
        // The scrolled-away live refresh — id_chatcontent.innerHTML = El.zi()
        // (clubed' MESSAGE_CLUB), re-filled and re-sized; the host applies the current tab.
        void RerenderClub();
    }
}
