/*
 * Drives the game's bottom dock: the tab labels, the active tab, the locks, the notification dots,
 * tab taps, the app menu actions and the help balloon's key hints. It reads player state through
 * IDockData and acts through IDockNavigation. Most state changes raise Changed with a DockChange
 * that names what moved, so the view can redraw only that part. RefreshNotifications rebuilds the
 * locks first, then sets the dots, and some dots are set again later from asynchronous callbacks.
 * Dispose removes the subscribers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.Dock
{
    public sealed class DockPresenter : IDisposable
    {
        /// <summary>
        /// Snapshot walks this array, so its locked and dots lists always follow this order.
        /// </summary>
        public static readonly string[] Tabs = { "market", "collection", "play", "missions", "shop" };

        public static readonly string[] TopNavOrder = { "missions", "collection", "market", "shop", "play" };

        /// <summary>
        /// "play" has no entry, so RefreshLocked never locks the play tab; this matches Tap and
        /// GoPlay, which skip the Require check for play.
        /// </summary>
        static readonly Dictionary<string, PassFeature> lockFeatures = new Dictionary<string, PassFeature>
        {
            { "market", PassFeature.MARKET },
            { "collection", PassFeature.COLLECTION },
            { "missions", PassFeature.MISSIONS },
            { "shop", PassFeature.SHOP },
        };

        /// <summary>
        /// MenuAction parses these actions: a "col:" prefix opens that collection tab, a "site:"
        /// prefix opens that site path, and anything else is matched by name. An item with no
        /// Action is a separator.
        /// </summary>
        public static readonly DockMenuItem[] CollectionMenu =
        {
            new DockMenuItem { TextKey = T._TAG("My collection and deck builder"), Action = "col:album" },
            new DockMenuItem { TextKey = T._TAG("My decks"), Action = "decks" },
            new DockMenuItem { TextKey = T._TAG("My collection statistics"), Action = "site:/collection/stats/" },
            new DockMenuItem { TextKey = T._TAG("History of my generated characters"), Action = "site:/collection/history/" },
            new DockMenuItem(),
            new DockMenuItem { TextKey = T._TAG("My Stickerz"), Action = "col:stickerz" },
            new DockMenuItem { TextKey = T._TAG("My Showcase"), Action = "col:showcase" }
        };

        public static readonly DockMenuItem[] MarketMenu =
        {
            new DockMenuItem { TextKey = T._TAG("Card exchange"), Action = "market" },
            new DockMenuItem { TextKey = T._TAG("The Hub"), Action = "hub" },
            new DockMenuItem(),
            new DockMenuItem { TextKey = T._TAG("My current sales"), Action = "mysales" },
            new DockMenuItem { TextKey = T._TAG("Transaction history"), Action = "history" }
        };

        private readonly IDockData data;

        private readonly IDockNavigation nav;

        /// <summary>
        /// A tab missing from this dictionary counts as having no dot, because Dot uses
        /// TryGetValue.
        /// </summary>
        private readonly Dictionary<string, bool> dots = new Dictionary<string, bool>();

        /// <summary>
        /// RefreshLocked rebuilds this set from scratch each time, so a feature that becomes
        /// unlocked drops out at the next refresh.
        /// </summary>
        private readonly HashSet<string> locked = new HashSet<string>();

        public DockCaps Caps { get; }

        /// <summary>
        /// Null when the current view maps to no tab, and HomeActive is then true. For
        /// CommunityView it holds "community", which is not in Tabs, so no dock tab is active and
        /// HomeActive is false.
        /// </summary>
        public string ActiveTab { get; private set; }

        public bool ChromeVisible { get; private set; } = true;

        public bool HintsOpen { get; private set; }

        public DockHintContext HintContext { get; private set; }

        public bool HintsPad { get; private set; }

        public event Action<DockChange> Changed;

        public DockPresenter(IDockData data, IDockNavigation nav, DockCaps caps)
        {
            // A missing caps object falls back to the DockCaps defaults: the active tab morphs,
            // the collection label uses its default key, and every other flag is false.
            this.data = data ?? throw new ArgumentNullException("data");
            this.nav = nav ?? throw new ArgumentNullException("nav");
            Caps = caps ?? new DockCaps();
        }

        /// <summary>
        /// Maps a view name to its tab name. For example, "ShopView" gives "shop", and any view not
        /// listed (the home view included) gives null.
        /// </summary>
        public static string ViewToTab(string view)
        {
            switch (view)
            {
                case "MarketView": return "market";
                case "CollectionView": return "collection";
                case "PlayView": return "play";
                case "MissionsView": return "missions";
                case "ShopView": return "shop";
                case "CommunityView": return "community";
                default: return null;
            }
        }

        /// <summary>
        /// Only the collection label comes from Caps, so a host can rename that slot. Community and
        /// unknown tabs return null.
        /// </summary>
        public string LabelKey(string tab)
        {
            switch (tab)
            {
                case "market": return T._TAG("Market");
                case "collection": return Caps.CollectionLabelKey;
                case "play": return T._TAG("Play");
                case "missions": return T._TAG("Missions");
                case "shop": return T._TAG("Shop");
                default: return null;
            }
        }

        public bool IsLocked(string tab) => locked.Contains(tab);

        public bool Dot(string tab) => dots.TryGetValue(tab, out bool on) && on;

        public bool IsActive(string tab) => tab == ActiveTab;

        public bool HomeActive => string.IsNullOrEmpty(ActiveTab);

        /// <summary>
        /// Raises ActiveTab even when the tab has not changed.
        /// </summary>
        public void SetActiveView(string view)
        {
            ActiveTab = ViewToTab(view);
            Raise(DockChange.ActiveTab);
        }

        public void SetChromeVisible(bool visible)
        {
            ChromeVisible = visible;
            Raise(DockChange.Chrome);
        }

        /// <summary>
        /// Example: if data reports SHOP locked and every other feature unlocked, the set becomes
        /// {"shop"}, and Locked is raised once at the end.
        /// </summary>
        public void RefreshLocked()
        {
            locked.Clear();
            foreach (KeyValuePair<string, PassFeature> kv in lockFeatures)
            {
                if (!data.Unlocked(kv.Value)) locked.Add(kv.Key);
            }
            Raise(DockChange.Locked);
        }

        public void RefreshNotifications()
        {
            RefreshLocked();
            // Battle mode counts toward the missions dot only while missions is unlocked.
            bool bm = data.Unlocked(PassFeature.MISSIONS) && data.BattleModeRunning;
            bool dared = data.DaresEnabled && data.PendingDares > 0;
            SetDot("missions", bm || dared);
            // Runs only when dares are enabled but none are pending. Its callback can only turn
            // the missions dot on, never off.
            if (data.DaresEnabled && !dared) data.RefreshDares(() => SetDot("missions", true));
            // This callback can finish before or after the dares callback. Because it ORs in the
            // dot's current state, a late "no unclaimed" result cannot clear a dot that bm, dared
            // or the dares callback already set.
            if (data.Unlocked(PassFeature.MISSIONS)) data.LoadSeason(unclaimed => SetDot("missions", Dot("missions") || unclaimed));
            // Kept in a local so the promo callback below combines with this value, not with
            // whatever the shop dot holds when the callback runs.
            bool newBloods = data.CurrentTaskIsStarterPack
                || (data.Unlocked(PassFeature.NOTIF_NEWBLOODS) && data.ShowNewBloods);
            SetDot("shop", newBloods);
            if (data.Unlocked(PassFeature.SHOP))
            {
                data.HasPromoGauge(promo => SetDot("shop", newBloods || promo));
            }
            SetDot("play", data.HappyHourOpen);
        }

        /// <summary>
        /// Raises Dots on every call, even when the value is the same. A full refresh therefore
        /// raises it at least three times synchronously, plus once per callback that fires.
        /// </summary>
        private void SetDot(string tab, bool on)
        {
            dots[tab] = on;
            Raise(DockChange.Dots);
        }

        /// <summary>
        /// Each gated tab stops when nav.Require returns false. Play has no gate and plays its
        /// sound first. An unknown tab name does nothing.
        /// </summary>
        public void Tap(string tab)
        {
            bool locked;
            switch (tab)
            {
                case "market":
                    locked = !nav.Require(PassFeature.MARKET); if (locked) return;
                    Nav("MarketView");
                    break;
                case "collection":
                    locked = !nav.Require(PassFeature.COLLECTION); if (locked) return;
                    Nav("CollectionView");
                    break;
                case "missions":
                    locked = !nav.Require(PassFeature.MISSIONS); if (locked) return;
                    Nav("MissionsView");
                    break;
                case "play":
                    nav.PlaySfx("button_play");
                    Nav("PlayView");
                    break;
                case "shop":
                    locked = !nav.Require(PassFeature.SHOP); if (locked) return;
                    Nav("ShopView");
                    break;
            }
        }

        /// <summary>
        /// Tapping the tab of the view already shown goes home instead. Example: with CurrentView
        /// "ShopView", tapping shop logs "home" and calls Home. From any other view, tapping shop
        /// logs "shop" and calls Go("ShopView").
        /// </summary>
        private void Nav(string view)
        {
            bool same = nav.CurrentView == view;
            nav.Telemetry(same ? "home" : ViewToTab(view));
            if (same) nav.Home();
            else nav.Go(view);
        }

        public void GoHome() => nav.Home();

        /// <summary>
        /// Unlike Tap, the Go methods log no telemetry and never turn into Home: they navigate even
        /// when that view is already shown.
        /// </summary>
        public void GoMarket() { if (nav.Require(PassFeature.MARKET)) nav.Go("MarketView"); }

        public void GoCollection() { if (nav.Require(PassFeature.COLLECTION)) nav.Go("CollectionView"); }

        public void GoMissions() { if (nav.Require(PassFeature.MISSIONS)) nav.Go("MissionsView"); }

        public void GoShop() { if (nav.Require(PassFeature.SHOP)) nav.Go("ShopView"); }

        public void GoPlay() { nav.PlaySfx("button_play"); nav.Go("PlayView"); }

        public void GoFriends() => nav.Go("CommunityView");

        public void GoMenu()
        {
            if (Caps.MenuIsSettings) nav.ShowSettings();
            else nav.ShowSmallMenu();
        }

        public void GoDeck()
        {
            GoCollection();
            // This check runs after GoCollection, so it sees whatever state that navigation left.
            if (nav.HasCollectionView) nav.OpenCollectionTab("deck");
        }

        public bool MenuAvailable(PassFeature feature) => data.Unlocked(feature);

        /// <summary>
        /// Prefixes are matched ordinally and checked before the name switch. Example:
        /// "site:/collection/stats/" calls OpenSite("/collection/stats/"), and "col:showcase" calls
        /// OpenCollectionTab("showcase"). Actions that match nothing are ignored.
        /// </summary>
        public void MenuAction(string action)
        {
            if (action.StartsWith("col:", StringComparison.Ordinal))
            { OpenCollectionTab(action.Substring(4)); return; }
            if (action.StartsWith("site:", StringComparison.Ordinal))
            { nav.OpenSite(action.Substring(5)); return; }
            switch (action)
            {
                case "market":
                    // Does not navigate when the market is already shown.
                    if (nav.Require(PassFeature.MARKET) && nav.CurrentView != "MarketView")
                        nav.Go("MarketView");
                    break;
                case "hub": nav.ShowHub(); break;
                case "decks":
                    if (nav.Require(PassFeature.COLLECTION)) nav.ShowDecks();
                    break;
                case "mysales": nav.ShowMarketPopup("mysales"); break;
                case "history": nav.ShowMarketHistory(); break;
            }
        }

        private void OpenCollectionTab(string key)
        {
            if (!nav.Require(PassFeature.COLLECTION)) return;
            // The tab is selected before navigating, and Go runs only when the collection view is
            // not already current.
            nav.OpenCollectionTab(key);
            if (nav.CurrentView != "CollectionView") nav.Go("CollectionView");
        }

        /// <summary>
        /// The hints button shows only when there is no current view or the current view is
        /// HomeView.
        /// </summary>
        public bool HintsFabShown => string.IsNullOrEmpty(nav.CurrentView) || nav.CurrentView == "HomeView";

        public void ToggleHints()
        {
            HintsOpen = !HintsOpen;
            Raise(DockChange.Hints);
        }

        /// <summary>
        /// Returns true only when the context or the input mode changed. Neither this method nor
        /// SetHints raises Changed, so the caller uses this result to decide whether to redraw.
        /// </summary>
        public bool UpdateHints(DockHintContext ctx, bool pad)
        {
            if (ctx == HintContext && pad == HintsPad) return false;
            SetHints(ctx, pad);
            return true;
        }

        public void SetHints(DockHintContext ctx, bool pad)
        {
            HintContext = ctx;
            HintsPad = pad;
        }

        public string HintsNoteKey => HintsPad ? T._TAG("Gamepad") : T._TAG("Keyboard & mouse");

        /// <summary>
        /// Every list starts with Navigate and Select. Round marks gamepad face buttons. Compact
        /// mode drops the secondary lines. Example: keyboard in the default context gives 8 lines,
        /// and compact mode leaves 4: Navigate, Select, P Play and Esc Back.
        /// </summary>
        public List<DockHint> Hints(bool compact)
        {
            List<DockHint> hints = new List<DockHint>();
            bool pad = HintsPad;
            DockHintContext ctx = HintContext;
            // Local helper that appends one hint to the list being built.
            void k(string key, string text, bool round = false)
                => hints.Add(new DockHint { Key = key, TextKey = text, Round = round });
            k("↑↓←→", T._TAG("Navigate"));
            if (pad) k("A", T._TAG("Select"), true);
            else k("↵", T._TAG("Select"));
            if (ctx == DockHintContext.Combat)
            {
                if (pad)
                {
                    k("X", T._TAG("Fury"), true);
                    if (!compact) k("Y", T._TAG("Battle log"), true);
                }
                else
                {
                    k("0–9", T._TAG("Pillz"));
                    k("F", T._TAG("Fury"));
                    if (!compact) k("L", T._TAG("Battle log"));
                }
            }
            else if (ctx == DockHintContext.DeckBuilder)
            {
                if (pad)
                {
                    k("Y", T._TAG("Card info"), true);
                    k("B", T._TAG("Close"), true);
                }
                else
                {
                    k("I", T._TAG("Card info"));
                    k("Esc", T._TAG("Close"));
                }
            }
            else if (ctx == DockHintContext.Modal)
            {
                if (pad) k("B", T._TAG("Close"), true);
                else k("Esc", T._TAG("Close"));
            }
            else if (pad)
            {
                k("B", T._TAG("Back"), true);
                k("X", T._TAG("Play"), true);
                if (!compact) k("Y", T._TAG("Deck"), true);
                if (!compact) k("LB/RB", T._TAG("Cycle"));
            }
            else
            {
                if (!compact) k("Tab", T._TAG("Cycle"));
                if (!compact) k("1–5", T._TAG("Screens"));
                k("P", T._TAG("Play"));
                if (!compact) k("D", T._TAG("Deck"));
                if (!compact) k("M", T._TAG("Menu"));
                k("Esc", T._TAG("Back"));
            }
            return hints;
        }

        /// <summary>
        /// Produces one line such as
        /// "active=shop;locked=market,;dots=play,;chrome=True;hints=closed:" followed by the
        /// context name, ":keys;topbar=False". A null ActiveTab prints as "-", and each listed tab
        /// keeps its trailing comma.
        /// </summary>
        public string Snapshot()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("active=").Append(ActiveTab ?? "-");
            sb.Append(";locked=");
            foreach (string tab in Tabs)
            {
                if (locked.Contains(tab)) sb.Append(tab).Append(',');
            }
            sb.Append(";dots=");
            foreach (string tab in Tabs)
            {
                if (Dot(tab)) sb.Append(tab).Append(',');
            }
            sb.Append(";chrome=").Append(ChromeVisible);
            sb.Append(";hints=").Append(HintsOpen ? "open" : "closed")
                .Append(':').Append(HintContext).Append(HintsPad ? ":pad" : ":keys");
            sb.Append(";topbar=").Append(Caps.TopBar);
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing when no one is subscribed.
        /// </summary>
        private void Raise(DockChange c) => Changed?.Invoke(c);

        /// <summary>
        /// Callbacks still pending from data can update the dots after this, but they no longer
        /// raise any event.
        /// </summary>
        public void Dispose() => Changed = null;
    }
}
