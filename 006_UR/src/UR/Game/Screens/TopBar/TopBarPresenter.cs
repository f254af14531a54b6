/*
 * Holds the top bar's display state (player identity, which wallet entries and chat indicators
 * show, and chrome visibility) and raises Changed with a TopBarChange tag after each refresh, so
 * the view repaints only that part. Values come from ITopBarData: Attach registers callbacks that
 * rerun RefreshMoney and RefreshNotifications when the data changes, and RefreshAll runs all three
 * refreshes at once. The capabilities choose between club-only and shared chat, whether the
 * club-chat button is managed, and where the menu leads. Currency and menu actions go through
 * ITopBarNavigation, some behind an unlock check, and Dispose detaches and drops every listener.
 */
using System;
using System.Globalization;

namespace UR.Game.Screens.TopBar
{
    /// <summary>
    /// State & decisions of the top bar. No view code: the data & the navigation
    /// live behind <see cref="ITopBarData"/> / <see cref="ITopBarNavigation"/>.
    /// </summary>
    public sealed class TopBarPresenter : IDisposable
    {
        /// <summary>
        /// Static readonly, so the tag is computed once per type rather than per presenter.
        /// </summary>
        public static readonly string LevelKey = T._TAG("Lvl");

        readonly ITopBarData data;
        readonly ITopBarNavigation nav;
        readonly TopBarCapabilities caps;

        /// <summary>
        /// Guards Attach and Detach so the callbacks are subscribed at most once and unsubscribed
        /// only after a subscribe.
        /// </summary>
        bool attached;

        // state: what the view paints from
        public Player Player { get; private set; }
        /// <summary>
        /// Text fields start empty until RefreshPlayer succeeds; the avatar fields start null,
        /// which Snapshot prints as "-".
        /// </summary>
        public string Name { get; private set; } = "";
        public string Grade { get; private set; } = "";
        public string Level { get; private set; } = "";
        public string AvatarUrl { get; private set; }
        public string AvatarFrame { get; private set; }

        public bool ClintzVisible { get; private set; }
        public bool CreditsVisible { get; private set; }
        public bool XpVisible { get; private set; }
        public bool WalletVisible { get; private set; }

        /// <summary>
        /// Starts true; only the club-only branch of RefreshNotifications can turn it false.
        /// </summary>
        public bool ChatVisible { get; private set; } = true;
        public bool ChatLocked { get; private set; }
        public bool ChatDot { get; private set; }
        /// <summary>
        /// These two change only when caps.ClubChatButton is set; otherwise they stay false.
        /// </summary>
        public bool ClubChatVisible { get; private set; }
        public bool ClubChatDot { get; private set; }

        public bool ChromeVisible { get; private set; } = true;

        /// <summary>One event per change, with what it concerns: the view repaints
        /// that part instead of the whole bar.</summary>
        public event Action<TopBarChange> Changed;

        public TopBarPresenter(ITopBarData data, ITopBarNavigation nav, TopBarCapabilities caps)
        {
            this.data = data ?? throw new ArgumentNullException("data");
            this.nav = nav ?? throw new ArgumentNullException("nav");
            // A null caps falls back to all-false capabilities: no club-chat button, the shared
            // chat, and the shortcuts menu.
            this.caps = caps ?? new TopBarCapabilities();
        }

        /// <summary>Attaching twice does not subscribe twice.</summary>
        public void Attach()
        {
            if (attached)
                return;
            attached = true;

            // Detach passes the same two methods, so they are the ones removed.
            data.Subscribe(OnMoney, OnNotifications);
        }

        public void Detach()
        {
            if (!attached)
                return;
            attached = false;

            data.Unsubscribe(OnMoney, OnNotifications);
        }

        void OnMoney()
        {
            RefreshMoney();
        }

        void OnNotifications()
        {
            RefreshNotifications();
        }

        /// <summary>Everything: player, wallet and notifications.</summary>
        public void RefreshAll()
        {
            RefreshPlayer();
            RefreshMoney();
            RefreshNotifications();
        }

        /// <summary>Player name, grade, avatar, level, frame. False: nobody is
        /// logged in yet.</summary>
        public bool RefreshPlayer()
        {
            var p = data.Player;
            // No player: returns false with no event, and the previous player fields stay as they
            // were.
            if (p == null)
                return false;

            Player = p;
            Name = p.Name;
            Grade = p.Grade;
            // The level text leads with a space: if DisplayedLevel returns "12", Level is " 12".
            Level = " " + data.DisplayedLevel(p.LevelNumber);
            AvatarFrame = data.AvatarFrame(p);
            AvatarUrl = p.PictureURL;

            Raise(TopBarChange.Player);
            return true;
        }

        /// <summary>Which wallet entries are shown, by what is unlocked. False: no
        /// player yet.</summary>
        public bool RefreshMoney()
        {
            // Same guard as RefreshPlayer: no player means false, no event and unchanged flags.
            if (data.Player == null)
                return false;

            ClintzVisible = data.Unlocked(TopBarFeature.Clintz);
            CreditsVisible = data.Unlocked(TopBarFeature.Shop);
            XpVisible = data.Unlocked(TopBarFeature.Evo);
            // The wallet shows if at least one of the three entries is unlocked.
            WalletVisible = ClintzVisible || CreditsVisible || XpVisible;

            Raise(TopBarChange.Money);
            return true;
        }

        /// <summary>Chat and club-chat red dots, the club-only chat decision, the
        /// club-chat button visibility.</summary>
        public void RefreshNotifications()
        {
            if (caps.ClubChatButton)
            {
                var club = data.InClub;
                ClubChatVisible = club;
                ClubChatDot = club && data.ClubChatUnread;
            }

            if (caps.ChatIsClubOnly)
            {
                // club chat only: not the shared chat at all outside a club
                ChatVisible = data.InClub;
                // Outside a club only the visibility changes; ChatLocked and ChatDot keep their
                // earlier values, yet the event is still raised.
                if (!ChatVisible)
                {
                    Raise(TopBarChange.Notifications);
                    return;
                }
                bool unread = data.ClubChatUnread;
                bool lockedClub = !data.Unlocked(TopBarFeature.Messages);
                ChatLocked = lockedClub;
                // A locked Messages feature hides the dot even with unread club messages.
                ChatDot = unread && !lockedClub;
                Raise(TopBarChange.Notifications);
                return;
            }

            // Shared chat: the dot lights for any unread inbox item or unread club chat, unless
            // Messages is locked; ChatVisible is not touched here.
            bool any = data.UnreadInbox > 0 || data.ClubChatUnread;
            bool locked = !data.Unlocked(TopBarFeature.Messages);
            ChatLocked = locked;
            ChatDot = any && !locked;
            Raise(TopBarChange.Notifications);
        }

        /// <summary>Hides or shows the whole chrome.</summary>
        public void SetChromeVisible(bool visible)
        {
            ChromeVisible = visible;
            Raise(TopBarChange.Chrome);
        }

        // the wallet ---------------------------------------------------------

        public long Amount(TopBarCurrency c)
        {
            return data.Amount(c);
        }

        /// <summary>Compact display: 512, 9999, 12.3K, 3.4M, 5.6B. No rounding:
        /// 49,999 is 49.9K, not 50K.</summary>
        public string FormatWallet(long v)
        {
            // Thresholds: below 10,000 the full number (9,999 stays as is, and so does any
            // negative value); from 10,000 to 999,999 K (12,345 gives 12.3K); below a billion M;
            // above that B.
            if (v < 1000*1000*1000L)
            {
                if (v < 1000*1000L)
                {
                    if (v < 10000)
                        return data.CleanNumber(v);
                    return Short(v, 1000) + "K";
                }
                return Short(v, 1000*1000L) + "M";
            }
            return Short(v, 1000*1000*1000L) + "B";
        }

        /// <summary>One truncated decimal at most and none when it is zero, always
        /// with a point: 1.0 becomes 1, 1.25 becomes 1.2.</summary>
        static string Short(long v, long unit)
        {
            var inv = CultureInfo.InvariantCulture;
            // Trace for 49,999 in K: whole is 49, frac is 999/100 = 9, giving "49.9". For
            // 1,000,000 in M, frac is 0, giving "1".
            long whole = v/unit;
            long frac = (v%unit)/(unit/10);
            if (frac == 0)
                return whole.ToString(inv);
            // Invariant culture keeps the digits free of local formatting, and the point is a
            // literal, so the decimal separator is always ".".
            return whole.ToString(inv) + "." + frac.ToString(inv);
        }

        public static string TitleKey(TopBarCurrency c)
        {
            switch (c)
            {
                case TopBarCurrency.Credits: return T._TAG("Credits");
                case TopBarCurrency.Clintz: return T._TAG("Clintz");
                // Any currency other than Credits and Clintz takes the XP title.
                default: return T._TAG("XP");
            }
        }

        public static string GoKey(TopBarCurrency c)
        {
            switch (c)
            {
                case TopBarCurrency.Credits: return T._TAG("Shop");
                case TopBarCurrency.Clintz: return T._TAG("Market");
                default: return T._TAG("Play");
            }
        }

        /// <summary>The full figure with no short suffix.</summary>
        public string ExactAmount(TopBarCurrency c)
        {
            return data.CleanNumber(data.Amount(c));
        }

        public void Go(TopBarCurrency c)
        {
            switch (c)
            {
                case TopBarCurrency.Clintz:
                    // Market and Shop open only when RequireUnlocked returns true; the default
                    // branch opens Play with no unlock check.
                    if (nav.RequireUnlocked(TopBarFeature.Market))
                        nav.OpenMarket();
                    break;
                case TopBarCurrency.Credits:
                    if (nav.RequireUnlocked(TopBarFeature.Shop))
                        nav.OpenShop();
                    break;
                default:
                    nav.OpenPlay();
                    break;
            }
        }

        // the navigation ------------------------------------------------------

        public void OpenProfile()
        {
            var p = data.Player;
            // With nobody logged in the tap does nothing.
            if (p != null)
                nav.OpenProfile(p);
        }

        public void OpenMessaging()
        {
            // The same Messages unlock that drives ChatLocked gates the shared chat.
            if (!nav.RequireUnlocked(TopBarFeature.Messages))
                return;
            nav.OpenMessaging(null);
        }

        public void OpenClubChat()
        {
            // Unlike OpenMessaging, there is no Messages unlock check here, and "club" is passed
            // instead of null.
            nav.OpenMessaging("club");
        }

        /// <summary>The menu: the Settings page or the shortcuts screen, by
        /// capability.</summary>
        public void OpenMenu()
        {
            if (caps.MenuIsSettings)
                nav.OpenSettings();
            else
                nav.OpenShortcutsMenu();
        }

        /// <summary>Every decision as text, in a fixed order.</summary>
        public string Snapshot()
        {
            // Booleans append as True or False, so the string changes whenever any decision
            // changes.
            var b = new System.Text.StringBuilder();
            b.Append("name=").Append(Name).Append(";grade=").Append(Grade).Append(";lvl=").Append(Level);
            b.Append(";avatar=").Append(AvatarUrl ?? "-").Append(";frame=").Append(AvatarFrame ?? "-");
            b.Append(";wallet=").Append(WalletVisible).Append(':').Append(ClintzVisible).Append(',').Append(CreditsVisible).Append(',').Append(XpVisible);
            b.Append(";chat=").Append(ChatVisible).Append(',').Append(ChatLocked).Append(',').Append(ChatDot);
            b.Append(";club=").Append(ClubChatVisible).Append(',').Append(ClubChatDot);
            b.Append(";chrome=").Append(ChromeVisible);
            return b.ToString();
        }

        void Raise(TopBarChange c)
        {
            // Copying the delegate first means the null check and the call use the same handler
            // list.
            var h = Changed;
            if (h != null)
                h(c);
        }

        public void Dispose()
        {
            // Detach first so the data source stops calling back, then clear the listeners; Detach
            // does nothing if the presenter was never attached.
            Detach();
            Changed = null;
        }
    }
}
