/*
 * Drives a bottom-sheet messaging screen built with Unity UI Toolkit, with tabs for notifications,
 * private conversations, club chat and market negotiations, plus blacklist and messaging-scope
 * panels. The MonoBehaviour only builds and repaints elements. User actions are handed to a
 * MessagingSheetPresenter, which reports back through its Changed event as MessagingChange flags
 * that OnPresenterChanged maps to render methods. A platform composition, created in Awake, picks
 * layout variants such as the wide split message view and calls back through the
 * IMessagingViewCompositionHost members. The nested MessagingData and MessagingHost adapt game
 * managers, API calls and popups for the presenter, and Show does nothing until Start has run
 * Build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.MessagingSheet;

public class MessagingView : MonoBehaviour, IMessagingViewCompositionHost
{
    /// <summary>
    /// Set by Awake, so the last instance to wake wins. The static accessors below read it and
    /// answer false or null while it is unset or the sheet is closed.
    /// </summary>
    public static MessagingView Instance;

    static Player MePlayer => PlayerMng.Instance.Player;
    static void RefreshTopBar() => NewUI.TopBarView.Instance?.RefreshNotifications();
    /// <summary>
    /// PaintReplyArea treats a non-null result as the notice to show in place of a reply box, and a
    /// null result as permission to write.
    /// </summary>
    static string MessagingRefusal(Player other) => PlayerActionsUITKView.MessagingRefusal(other);
    /// <summary>
    /// True only when the player manager and its player both exist and ClubConfig accepts the
    /// player's club as a real membership. ApplyCombatTabs uses it to show or hide the Club chip
    /// whatever the combat state.
    /// </summary>
    public static bool InClub => PlayerMng.Instance != null && PlayerMng.Instance.Player != null && ClubConfig.IsRealClubMember(PlayerMng.Instance.Player.Club);

    // UI Toolkit sheet
    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;
    /// <summary>
    /// Created in Build and null before it runs, which is why several methods check built or these
    /// fields before touching them.
    /// </summary>
    VisualElement root, scrim, sheet, body, tabsRow, searchBar, infoBtn;
    TextField searchInput;
    Label searchPh;
    VisualElement footer;       // fixed action strip below the scroller
    Transform loadersParent;    // loaders host
    bool built;
    /// <summary>
    /// Elements of the wide split message layout, created by BuildDmSplit. dmList also decides
    /// SiteSplit, and ShowInboxPanel sets it back to null.
    /// </summary>
    VisualElement dmSplit, dmList, dmThread, dmReply;
    ScrollView dmListSv, dmThreadSv;
    VisualElement dmReadAll;             // “mark all read” line on the left list
    Label blacklistPill, scopePill;      // Site inbox pills
    ScrollView scroll;
    VisualElement clubList;
    /// <summary>
    /// Track the previous bubble so consecutive messages from one author can be grouped. Time
    /// labels, the new-messages separator and system lines reset both fields to break a run.
    /// </summary>
    ChatBubble clubLastMsg;
    VisualElement clubLastTextCol;
    bool clubHooked;
    /// <summary>
    /// True while the club list holds only the empty-state note. ClearClubEmpty checks it so the
    /// note is removed before the first real bubble is added.
    /// </summary>
    bool clubEmpty;
    /// <summary>
    /// Chips keyed by tab key ("notifs", "dm", "club", "nego"), filled by Tab during Build.
    /// MountSiteBar indexes "dm" directly, so it must only run after Build has created the chips.
    /// </summary>
    readonly Dictionary<string, VisualElement> tabChips = new Dictionary<string, VisualElement>();
    /// <summary>
    /// This and the similar properties below read presenter state on every access. The view keeps
    /// no copy, so each render sees the presenter's current values.
    /// </summary>
    string searchText => presenter.SearchText;

    string curTab => presenter.Tab;
    /// <summary>
    /// The footer holds at most one element. Passing null empties it and hides the strip entirely,
    /// so it takes no space under the scroller.
    /// </summary>
    void SetFooter(VisualElement el)
    {
        footer.Clear();
        if (el != null) { footer.Add(el); footer.style.display = DisplayStyle.Flex; }
        else footer.style.display = DisplayStyle.None;
    }
    bool notifHasNext => presenter.NotifHasNext;
    bool convHasNext => presenter.ConvHasNext;
    bool convLoading => presenter.ConvLoading;
    List<Notification> notifs => presenter.Notifs;
    List<Conversation> convs => presenter.Convs;
    Conversation currentConv => presenter.CurrentConv;

    /// <summary>
    /// True only while the left list column is attached to a panel. Once body.Clear detaches the
    /// split, panel is null and every caller takes the single-column path, even if dmList is still
    /// set.
    /// </summary>
    bool SiteSplit => dmList != null && dmList.panel != null; // wide Site layout

    Notification.CATEGORY? notifFilter => presenter.NotifFilter;

    MessagingSheetPresenter presenter;
    public MessagingSheetPresenter Presenter => presenter;
    IMessagingViewComposition composition;

    /// <summary>
    /// Passes this view as the host, so the composition can call back into the explicit interface
    /// members at the end of the class.
    /// </summary>
    IMessagingViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IMessagingViewCompositionHost, IMessagingViewComposition>(p, this);

    // Folds each presenter change into the matching repaint
    void OnPresenterChanged(MessagingChange c)
    {
        // Each flag is tested on its own, in a fixed order, so one change can fire several
        // repaints. For example, NotifRestart together with NotifList first rebuilds the skeleton
        // and starts a load, then paints the loaded rows.
        if ((c & MessagingChange.NotifRestart) != 0) RenderNotifs();
        if ((c & MessagingChange.NotifList) != 0) RenderNotifList();
        // MaybeAutoLoad reads layout heights, so it is deferred through UITK.Once with a delay
        // argument of 16 rather than called now. That gives the newly added rows a chance to be
        // laid out before the check runs.
        if ((c & MessagingChange.NotifPage) != 0 && notifHasNext) NewUI.UITK.Once(body, MaybeAutoLoad, 16);
        if ((c & MessagingChange.ConvRestart) != 0) RenderMessages();
        if ((c & MessagingChange.ConvList) != 0) RenderConvList();
        if ((c & MessagingChange.ConvPage) != 0 && convHasNext) NewUI.UITK.Once(body, MaybeAutoLoad, 16);
        if ((c & MessagingChange.Dots) != 0) RefreshTabDots();
        if ((c & MessagingChange.ReplyArea) != 0) PaintReplyArea(currentConv);
        if ((c & MessagingChange.Scope) != 0)
        {
            // The scope panel is repainted only if it is the one on screen, but the pill labels
            // are refreshed either way because they are visible from every tab.
            if (curTab == "scope") RenderScope();
            RefreshInboxPills();
        }
        if ((c & MessagingChange.Blacklist) != 0) { RenderBlacklist(); RefreshInboxPills(); }
        if ((c & MessagingChange.Negotiations) != 0) RenderNegotiationList();
    }

    // Every negotiation as a row; a tap opens the conversation the deal runs in
    void RenderNegotiations()
    {
        body.Clear();
        // The skeleton stays until the presenter raises the Negotiations flag, which routes to
        // RenderNegotiationList.
        body.Add(Skel(4, "sk-dmrow"));
        presenter.LoadNegotiations();
    }

    void RenderNegotiationList()
    {
        // A negotiation load can finish after the player has switched tabs. This guard stops a
        // late result from overwriting another tab's body.
        if (curTab != "nego") return;
        body.Clear();
        if (presenter.Negotiations.Count == 0)
        {
            body.Add(NewUI.UITK.L("empty-note muted", T._("No negotiation yet.")));
            return;
        }
        foreach (MarketNegotiation n in presenter.Negotiations)
            body.Add(NegotiationRow(n));
    }

    VisualElement NegotiationRow(MarketNegotiation n)
    {
        // The "unread" class is reused to flag negotiations where it is the player's turn.
        VisualElement row = NewUI.UITK.E("dmx-row nego-row ur-skin" + (n.IsMyTurn ? " unread" : ""));

        row.Add(NewUI.UITK.Avatar(n.OtherPlayer, "dmx-av"));

        VisualElement b = NewUI.UITK.E("dmx-b");
        b.Add(NewUI.UITK.L("dmx-subj", NewUI.MarketNegotiationUITK.Title(n)));
        string details = NewUI.MarketNegotiationUITK.Details(n);
        if (details.Length > 0) b.Add(NewUI.UITK.L("nego-sub", details));
        // A missing counterpart shows "?". A buyer sees "Sold by" with the other player's name,
        // and a seller sees "Coveted by".
        string title = n.OtherPlayer != null ? n.OtherPlayer.Name : "?";
        b.Add(NewUI.UITK.L("dmx-who", n.IsBuyer ? T._("Sold by {0}", title) : T._("Coveted by {0}", title)));
        row.Add(b);

        VisualElement side = NewUI.UITK.E("nego-row-side");
        // The price goes through BradaRio.GetCleanNumber before it is shown with the currency
        // icon.
        side.Add(NewUI.UITK.CurrencyAmount(NewUI.UITK.Currency.Clintz, BradaRio.GetCleanNumber(n.Price), "nego-price"));
        side.Add(NewUI.UITK.L("nego-pill " + n.Status, NewUI.MarketNegotiationUITK.Pill(n)));
        row.Add(side);

        // The tap switches to the Messages tab first, which re-renders the message list.
        // OpenThread then checks SiteSplit at that point and either fills the right column or
        // replaces the whole body with the thread.
        NewUI.UITK.OnClick(row, () =>
        {
            Conversation conv = presenter.ConversationOf(n);
            SelectTab("dm");
            OpenThread(conv);
        });
        return row;
    }

    void Awake()
    {
        // The composition is created before the presenter because the presenter is constructed
        // with composition.Caps.
        Instance = this;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        presenter = new MessagingSheetPresenter(new MessagingData(this), new MessagingHost(this), composition.Caps);
        // Changed is the only route by which loaded data reaches the screen. Without this
        // subscription, loads would finish but nothing would repaint.
        presenter.Changed += OnPresenterChanged;
        PlayerMng.ClubChanged += OnClubChanged;
    }

    void OnDestroy()
    {
        // ClubChanged is a static event, so it is removed here. Otherwise it would keep calling
        // into a destroyed view.
        PlayerMng.ClubChanged -= OnClubChanged;
        presenter?.Dispose();
    }

    // If kicked out, fall back on a viable tab so the sheet doesn't sit on a
    // dead Club screen
    void OnClubChanged()
    {
        // Club changes are ignored until the sheet is built and open. The next ShowOn runs
        // ApplyCombatTabs again anyway.
        if (!built || !isOpen) return;
        ApplyCombatTabs();
        // The presenter decides what follows a club change. Any return value not listed here
        // leaves the current tab as it is.
        switch (presenter.ClubChanged())
        {
            case ClubChangeAction.ShowClub: SelectTab("club"); break;
            case ClubChangeAction.Hide: Hide(); break;
            case ClubChangeAction.ShowNotifs: SelectTab("notifs"); break;
        }
    }

    bool isOpen => presenter != null && presenter.IsOpen;
    /// <summary>
    /// True only while the sheet is open on the club chat tab.
    /// </summary>
    public static bool IsShowingClub => Instance != null && Instance.isOpen && Instance.curTab == "club";

    // The UIDocument behind the open sheet, null while it is closed
    public static UIDocument OpenSheetDocument
    {
        get { return Instance != null && Instance.isOpen ? Instance.document : null; }
    }

    /// <summary>
    /// Records that panelSettings has already been replaced by this instance's own copy, so
    /// ApplyOrientationContract clones it at most once.
    /// </summary>
    bool ownPanel; // orientation contract applied to the instance's own panel

    void ApplyOrientationContract()
    {
        if (document == null || document.panelSettings == null) return;
        if (!ownPanel)
        {
            // PanelSettings is an asset that other UIDocuments may reference. Cloning it means the
            // contract applied next changes only this view's panel.
            document.panelSettings = Instantiate(document.panelSettings);
            ownPanel = true;
        }
        NewUI.UITK.ApplyAppPanelContract(document);
    }

    /// <summary>
    /// A coroutine Start waits one frame at a time until the UIDocument and its root exist, then
    /// builds the tree exactly once.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        // Clears anything already in the document, so the tree is built from scratch.
        root = document.rootVisualElement; root.Clear();
		if (themeStyleSheet != null)
		{
			// The Contains check stops the theme sheet from being added twice to a root that
			// already has it.
			if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
		}
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root");
        // While closed the root ignores picking, so pointer input passes through to whatever is
        // underneath. Open switches it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;
        // A tap on the scrim outside the sheet closes it, the same as the close button.
        scrim = NewUI.UITK.E("scrim"); NewUI.UITK.OnClick(scrim, Hide); root.Add(scrim);
        sheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        // A flexible slot for the title. MountSiteBar may later empty it and put the tab row here
        // instead.
        var title = NewUI.UITK.E(null);
        title.style.flexGrow = 1;
        title.Add(composition.Title());
        head.Add(title);
        infoBtn = NewUI.UITK.Btn("sh-close sh-info", "\uF05A", OnMoreInfo);
        head.Add(infoBtn);
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);
        // Chips are created in this order. Tab registers each one in tabChips and marks it active
        // if it matches the presenter's current tab.
        tabsRow = NewUI.UITK.E("chat-tabs msg-tabs");
        tabsRow.Add(Tab("notifs", T._("Notifications")));
        tabsRow.Add(Tab("dm", T._("Messages")));
        tabsRow.Add(Tab("club", T._("Club")));
        tabsRow.Add(Tab("nego", T._("Negotiations")));
        sheet.Add(tabsRow);
        // Runs after the head, title slot and tabsRow all exist, because a composition may move
        // the tabs into the head through MountSiteBar.
        composition.MountBar(head, title);
        // search bar
        searchBar = NewUI.UITK.E("search mkt-pop-search");
        searchBar.Add(NewUI.UITK.L(null, "\uF002"));
        searchInput = new TextField();
        searchPh = NewUI.UITK.L("search-ph", T._("Search…"));
        searchPh.pickingMode = PickingMode.Ignore;
        // keep the placeholder's ChangeEvent from bubbling
        searchPh.RegisterCallback<ChangeEvent<string>>((e) => e.StopPropagation());
        searchInput.Add(searchPh);
        // Every edit goes through OnSearchChanged, with a null value turned into an empty string.
        searchInput.RegisterValueChangedCallback((evt) => OnSearchChanged(evt.newValue ?? ""));
        TextFieldSubmit.SubmitOnEnter(searchInput, null);
        searchBar.Add(searchInput);
        // clear button
        var clr = NewUI.UITK.L("clr", "×");
        // Setting value, unlike SetValueWithoutNotify, fires the change callback. OnSearchChanged
        // therefore runs, the presenter receives the empty search, and the placeholder comes back.
        NewUI.UITK.OnClick(clr, () => { searchInput.value = ""; });
        searchBar.Add(clr);
        // Hidden until UpdateToolbar decides that the current tab allows search.
        searchBar.style.display = DisplayStyle.None;
        sheet.Add(searchBar);
        // This local shadows the scroll field until it is assigned a few lines below.
        // MaybeAutoLoad and FitDmSplit use the field.
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1; scroll.style.minHeight = 0;
        scroll.style.paddingTop = scroll.style.paddingBottom = scroll.style.paddingLeft = scroll.style.paddingRight = 0;
        scroll.contentContainer.AddToClassList("sheet-content");
        body = NewUI.UITK.E(null); scroll.Add(body);
        NewUI.UITK.EnableSheetSwipe(scroll, sheet, Hide);
        this.scroll = scroll;
        composition.WatchViewport(scroll);
        // Any scroll movement re-checks whether the next page of notifications or conversations
        // should load.
        scroll.verticalScroller.valueChanged += (float _) => MaybeAutoLoad();
        sheet.Add(scroll);
        footer = NewUI.UITK.E("msg-footer");
        footer.style.display = DisplayStyle.None;
        sheet.Add(footer);
        // The arrow callbacks step one entry back or forward through NavStep.
        NewUI.UITK.ScrollArrows(scroll, sheet, () => NavStep(-1), () => NavStep(1));
        root.Add(sheet);

        // host for the loaders
        var lHost = new GameObject("MsgLoaders", typeof(RectTransform));
        lHost.transform.SetParent(transform, false);
        loadersParent = lHost.transform;

        // Set last, so ShowOn, Hide, OnClubChanged and OnUnreadPushed keep ignoring calls until
        // the whole tree exists.
        built = true;
    }

    VisualElement Tab(string key, string label)
    {
        // Reads curTab at creation, so a chip starts active only if the presenter is already on
        // that tab. SelectTab updates the "act" class afterwards.
        VisualElement t = NewUI.UITK.E(key == curTab ? "chip act" : "chip");
        t.style.flexShrink = 0;
        Label lbl = NewUI.UITK.L("chip-lbl", label);
        lbl.style.whiteSpace = WhiteSpace.NoWrap;
        t.Add(lbl);
        NewUI.UITK.OnClick(t, () => SelectTab(key));
        // The indexer overwrites any chip already stored under the same key.
        tabChips[key] = t;
        return t;
    }

    // Site bar: the tabs take the title's place in the head row, with the
    // blacklist + scope pills right before the info button
    void MountSiteBar(VisualElement head, VisualElement tw)
    {
        // The "msg-sheet--site" class is the Site chrome re-skin applied to the sheet.
        sheet.AddToClassList("msg-sheet--site"); // the Site chrome re-skin
        tabsRow.Insert(0, tabChips["dm"]);       // Site order: Messages, Notifications, Club, Negotiations
        // The "dm" chip is already a child of tabsRow, so Insert moves it to the front instead of
        // duplicating it. Clearing tw and adding tabsRow then reparents the whole row into the
        // head's title slot.
        tw.Clear();
        tw.Add(tabsRow);
        blacklistPill = NewUI.UITK.Btn("msg-pill", T._("Blacklist"), RenderBlacklist);
        scopePill = NewUI.UITK.Btn("msg-pill", ScopeLabel(), RenderScope);
        // Both pills are inserted at the info button's current index, and each insert pushes the
        // button right. The final order is blacklist, scope, info.
        head.Insert(head.IndexOf(infoBtn), blacklistPill);
        head.Insert(head.IndexOf(infoBtn), scopePill);
    }

    /// <summary>
    /// Returns null when no notifications are loaded, so the caller can skip the row entirely.
    /// </summary>
    VisualElement NotifTools()
    {
        if (notifs.Count > 0)
        {
            var row = NewUI.UITK.E("notif-tools");
            row.Add(NewUI.UITK.Btn("btn sm nx-delete", T._("Delete all"), AskDeleteAllNotifs));
            return row;
        }
        return null;
    }

    // Empties the panel and drops the active tab, a blacklist/scope panel
    // replaces the tab's list
    void ShowInboxPanel(string key)
    {
        // The presenter is updated first so curTab becomes the panel's key. The blacklist load
        // callback later relies on that to check it is still showing.
        presenter.ShowInboxPanel(key);
        dmList = null; // the Site split goes with the body, so SiteSplit reads false
        SetFooter(null);
        ResetSearch();
        UpdateToolbar();
        // While an inbox panel is shown, no tab chip is marked active.
        foreach (var kv in tabChips) kv.Value.RemoveFromClassList("act");
        body.Clear();
    }

    /// <summary>
    /// Only the notifications chip gets a number badge, and returning true for it makes SetChipDot
    /// skip the plain dot. Every other key returns false and falls back to the dot.
    /// </summary>
    bool SiteChipBadge(string key, VisualElement chip)
    {
        if (key == "notifs")
        {
            int n = presenter.NotificationsUnread;
            var q = chip.Q<Label>(null, "tab-count");
            if (n > 0 && q == null) { q = NewUI.UITK.L("tab-count", ""); q.pickingMode = PickingMode.Ignore; chip.Add(q); }
            // The label is created the first time the count is positive and only hidden when it
            // drops back to zero. Counts above 99 read "99+", so 150 shows as "99+" and 42 as
            // "42".
            if (q != null) { q.text = n > 99 ? "99+" : n.ToString(); q.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None; }
            return true;
        }
        return false;
    }

    string ScopeLabel() => T._(MessagingSheetPresenter.ScopeKey(presenter.MessagingScope));

    void MountSitePillsRow()
    {
        var pills = NewUI.UITK.E("msg-pills");
        blacklistPill = NewUI.UITK.Btn("msg-pill", T._("Blacklist"), RenderBlacklist);
        scopePill = NewUI.UITK.Btn("msg-pill", ScopeLabel(), RenderScope);
        pills.Add(blacklistPill);
        pills.Add(scopePill);
        // Places the pills row directly after tabsRow in the same parent, so tabsRow must already
        // be attached to a parent.
        tabsRow.parent.Insert(tabsRow.parent.IndexOf(tabsRow) + 1, pills);
    }

    void FocusTab(string key)
    {
        // An unknown key passes null to FocusInitial.
        NewUI.UINavMng.FocusInitial(tabChips.TryGetValue(key, out var c) ? c : null);
    }

    /// <summary>
    /// Registered in the trickle-down phase, so the handler sees Return or keypad Enter before the
    /// text field handles it. StopPropagation then keeps the key from reaching anything else.
    /// </summary>
    static void SendOnEnter(TextField input, Action sendChat)
    {
        input.RegisterCallback<KeyDownEvent>((e) =>
        {
            // Any other key returns without stopping propagation, so normal typing still reaches
            // the field.
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            e.StopPropagation();
            sendChat();
        }, TrickleDown.TrickleDown);
    }

    public void Show() { ShowOn(null); }
    public void Show(string tab) { ShowOn(tab); }
    /// <summary>
    /// The order matters. BeforeShow runs before CanShow is checked, PrepareShow resolves the
    /// starting tab, chip visibility is applied before that tab renders, and the sheet animates in
    /// only after its content exists.
    /// </summary>
    void ShowOn(string tab)
    {
        if (!built) return;
        composition.BeforeShow();
        // When the presenter refuses, the sheet stays closed and nothing is rendered.
        if (!presenter.CanShow) return;
        string initial = presenter.PrepareShow(tab);
        ApplyCombatTabs();
        SelectTab(initial);
        Open();
        composition.AfterShow(initial);
    }

    bool ClubSheet => presenter.ClubSheet;

    // In combat the inbox tabs and pills are hidden; the Club tab shows only
    // for club members, Negotiations only when enabled
    void ApplyCombatTabs()
    {
        // Combat hides the pills and the Notifications and Messages chips. The Club and
        // Negotiations chips follow their own rules just below.
        bool combat = presenter.InboxHidden;
        if (blacklistPill != null) blacklistPill.style.display = combat ? DisplayStyle.None : DisplayStyle.Flex;
        if (scopePill != null) scopePill.style.display = combat ? DisplayStyle.None : DisplayStyle.Flex;
        if (tabChips.TryGetValue("notifs", out var n)) n.style.display = combat ? DisplayStyle.None : DisplayStyle.Flex;
        if (tabChips.TryGetValue("dm", out var d)) d.style.display = combat ? DisplayStyle.None : DisplayStyle.Flex;
        // Club visibility depends only on membership, not on combat.
        if (tabChips.TryGetValue("club", out var c)) c.style.display = InClub ? DisplayStyle.Flex : DisplayStyle.None;
        if (tabChips.TryGetValue("nego", out var nego)) nego.style.display = presenter.NegotiationsShown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // Search + info views
    void UpdateToolbar()
    {
        bool infoShown = presenter.InfoShown;
        bool canSearch = presenter.SearchBarShown;

        // Leaving search on a tab without a search bar clears the query, so no filter stays
        // applied out of sight.
        if (!canSearch && !string.IsNullOrEmpty(searchText)) ResetSearch();
        if (searchBar != null) searchBar.style.display = canSearch ? DisplayStyle.Flex : DisplayStyle.None;
        // The presenter is told the bar is shown only if the bar exists and the tab allows search.
        presenter.SetSearchShown(searchBar != null && canSearch);

        if (infoBtn != null) infoBtn.style.display = infoShown ? DisplayStyle.Flex : DisplayStyle.None;
        // the placeholder follows the current tab
        if (infoShown && searchPh != null) searchPh.text = T._(presenter.SearchPlaceholderKey);
    }

    /// <summary>
    /// Clears the presenter's query and the field together. SetValueWithoutNotify avoids firing
    /// OnSearchChanged, so the placeholder is shown again directly.
    /// </summary>
    void ResetSearch()
    {
        presenter.ResetSearch();
        // A notifying set here would call presenter.SetSearch a second time with the same empty
        // value.
        if (searchInput != null) searchInput.SetValueWithoutNotify("");
        if (searchPh != null) searchPh.style.display = DisplayStyle.Flex;
    }

    void OnSearchChanged(string v)
    {
        // The placeholder label lives inside the field, so it is hidden whenever text is present.
        if (searchPh != null) searchPh.style.display = string.IsNullOrEmpty(v) ? DisplayStyle.Flex : DisplayStyle.None;
        presenter.SetSearch(v);
    }

    bool SearchActive => presenter.SearchActive;

    bool Matches(params string[] fields)
    {
        return presenter.Matches(fields);
    }

	void OnMoreInfo() { presenter.OpenMoreInfo(); }

	// Push hook: a pushed message or notification bumps the tab badges at
	// once. No-op while the sheet isn't shown.
	public void OnUnreadPushed(bool messages)
	{
        // Pushes are ignored until the sheet is built and while the root is hidden with display
        // None.
        if (!built || root == null || root.style.display == DisplayStyle.None) return;
        presenter.UnreadPushed(messages);
	}

    void SelectTab(string key)
    {
        // Order: the presenter switches tab first, then the footer, search and toolbar are reset
        // for the new tab before its content is rendered.
        presenter.SelectTab(key);
        SetFooter(null);
        ResetSearch();
        UpdateToolbar();
        foreach (var kv in tabChips) kv.Value.EnableInClassList("act", kv.Key == key);
        // Any key other than notifs, dm and nego renders the club tab.
        if (key == "notifs") RenderNotifs();
        else if (key == "dm") RenderMessages();
        else if (key == "nego") RenderNegotiations();
        else RenderClub();
        RefreshTabDots();
        // The top bar is refreshed on every tab change, as well as the chip dots.
        RefreshTopBar();
    }

    // Notifications
    int expandedNotifId => presenter.ExpandedNotifId;

    // Every render starts from the first page, whatever filter is set
    void RenderNotifs()
    {
        presenter.RestartNotifs();
        body.Clear();
        body.Add(Skel(5, "sk-notif"));
        LoadMoreNotifs();
    }

    void LoadMoreNotifs() { presenter.LoadMoreNotifs(); }

    void RenderNotifList() // re-filter locally without a reload
    {
        body.Clear();
        VisualElement head = composition.NotifHeader();
        if (head != null) body.Add(head);
        int shown = 0;
        foreach (var n in notifs)
        {
            if (!presenter.NotifShown(n)) continue;
            shown++;
            body.Add(composition.NotifRow(n));
            // The expansion panel is added right after its row, and only for the single
            // notification whose ID the presenter marks as expanded.
            if (n.ID == expandedNotifId) body.Add(NotifExpansion(n));
        }
        if (shown == 0)
            body.Add(NewUI.UITK.L("empty-note muted", !SearchActive ? T._("No notification.") : T._("No notification matches your search.")));
        // The "…" placeholder marks that more pages exist. MaybeAutoLoad fetches the next one once
        // the list is scrolled near its end.
        if (notifHasNext) body.Add(InfiniteSpinner());
        // The community link is always the last row, including when nothing matches.
        body.Add(LinkRow("\uF500", T._("See my friends & invitations"), presenter.OpenCommunity));
    }

    void AskDeleteAllNotifs() { presenter.AskDeleteAllNotifs(); }

    void MarkNotifRead(Notification n) { presenter.MarkNotifRead(n); }

    void RefreshTabDots()
    {
        SetChipDot("notifs", presenter.NotifsUnread);
        SetChipDot("dm", presenter.MessagesUnread);
        SetChipDot("club", presenter.ClubHasNew);
    }

    // A composition may draw its own badge on the chip instead of the dot
    void SetChipDot(string key, bool on)
    {
        if (!tabChips.TryGetValue(key, out var chip)) return;
        // A composition that draws its own badge returns true, and the default dot logic is
        // skipped.
        if (composition.ChipBadge(key, chip)) return;
        VisualElement dot = chip.Q(null, "tab-dot");
        // The dot is created once and never duplicated. The return is reached only after a missing
        // dot has been added.
        if (on && dot == null)
        {
            dot = NewUI.UITK.NotifDot("tab-dot");
            dot.pickingMode = PickingMode.Ignore;
            chip.Add(dot);
            return;
        }
        if (!on && dot != null) dot.RemoveFromHierarchy();
    }

    /// <summary>
    /// Null or short strings pass through unchanged. A 70-character body with max 60 keeps the
    /// first 60 characters, drops trailing spaces and adds an ellipsis.
    /// </summary>
    static string Truncate(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max).TrimEnd() + "…";

    /// <summary>
    /// The thresholds treat the difference between AcuteUtils.Timestamp and ts as seconds. Integer
    /// division rounds down, so 5399 gives "1h ago" and 90000 gives "1d ago".
    /// </summary>
    static string TimeAgo(long ts)
    {
        long ago = AcuteUtils.Timestamp - ts;
        // A ts later than the current timestamp gives a negative difference and also reads "just
        // now".
        if (ago < 60) return T._("just now");
        if (ago < 3600) return T._("{0}m ago", ago / 60);
        if (ago < 86400) return T._("{0}h ago", ago / 3600);
        return T._("{0}d ago", ago / 86400);
    }

    // A row's bare delete button. Stops its own pointer-down AND click from
    // bubbling to the row, so a click on it doesn't also expand the
    // notification or open a message thread.
    VisualElement RowDelete(Action onDelete)
    {
        var del = NewUI.UITK.Btn("btn sm dm-delete row-del", "\uF1F8", onDelete);
        del.RegisterCallback<PointerDownEvent>((e) => e.StopPropagation());
        del.RegisterCallback<ClickEvent>((e) => e.StopPropagation());
        return del;
    }

    void DeleteNotif(Notification n) => presenter.AskDeleteNotif(n);

    void DeleteConv(Conversation c) => presenter.AskDeleteConv(c);

    // Report flow — objectType is the type sent to the backend ("privateMessage"
    // for a PM, "clubChat" for a club chat post)
    void AskReport(string objectType, int objectId, int timestamp = 0) => presenter.Report(objectType, objectId, timestamp);

    VisualElement ReportBtn(Action onReport)
    {
        var btn = NewUI.UITK.Btn("btn sm dm-delete row-del", "\uF024", onReport);
        btn.tooltip = T._("Report");
        btn.RegisterCallback<PointerDownEvent>((e) => e.StopPropagation());
        btn.RegisterCallback<ClickEvent>((e) => e.StopPropagation());
        return btn;
    }

    VisualElement NotifRow(Notification n)
    {
        bool open = n.ID == expandedNotifId;
        // The "open" class on the expanded row is also what NavStep looks for when it scrolls to
        // it.
        var row = NewUI.UITK.E((n.IsRead ? "notif" : "notif unread") + (open ? " open" : ""));
        // Notifications carrying rewards show the reward sprite; all others show a plain icon
        // label.
        if (n.Rewards) row.Add(NewUI.UITK.ImgIcon("nf-ic nf-ic-img", NewUI.UITK.RewardSprite));
        else row.Add(NewUI.UITK.L("nf-ic", "\uF0F3"));
        var b = NewUI.UITK.E("nf-b");
        b.Add(NewUI.UITK.L("nf-t", n.Title));
        b.Add(NewUI.UITK.L("nf-time", TimeAgo(n.Date)));
        row.Add(b);
        row.Add(RowDelete(() => DeleteNotif(n)));
        if (!n.IsRead) row.Add(NewUI.UITK.E("nf-unread"));
        // A tap only asks the presenter to toggle the notification. The row and its expansion are
        // redrawn when the presenter reports the change.
        NewUI.UITK.OnClick(row, () => presenter.ToggleNotif(n));
        return row;
    }

    VisualElement NotifExpansion(Notification n)
    {
        var ex = NewUI.UITK.E("notif-exp");
        // The raw message is normalised by RealLineBreaks before it is rendered as linked rich
        // text.
        ex.Add(NewUI.UITK.LinkedRichText("nx-msg", RealLineBreaks(n.RawMessage), 14));
        var actions = NewUI.UITK.E("nx-actions");
        if (n.Rewards) actions.Add(NewUI.UITK.IconBtnImg("sm primary nx-rewards", NewUI.UITK.RewardSprite, T._("Rewards"), () => presenter.ClaimRewards(n)));
        actions.Add(NewUI.UITK.Btn("btn sm nx-delete", T._("Delete"), () => DeleteNotif(n)));
        ex.Add(actions);
        return ex;
    }

    // Messages may arrive line-broken either as the HTML `<br/>` tag or as
    // the two characters "\n" (escaped); either way, turn them all into a real
    // line feed.
    static string RealLineBreaks(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // "\r\n" is replaced first so a CRLF pair becomes one line feed, not two, and the escaped
        // pair is handled before the lone escaped "\n". For example, "a\r\nb" and the literal text
        // a\nb both become "a", line feed, "b".
        s = s.Replace("\r\n", "\n").Replace("\\r\\n", "\n").Replace("\\n", "\n").Replace('\r', '\n');
        // BrRx matches <br>, <br/> and <br />, in any letter case.
        return BrRx.Replace(s, "\n");
    }

    static readonly System.Text.RegularExpressions.Regex BrRx = new System.Text.RegularExpressions.Regex(@"<br\s*/?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Conversations
    void RenderMessages()
    {
        // Clears the footer because an open thread's reply box may still be there. The composition
        // then chooses between the split layout and the single list.
        SetFooter(null);
        presenter.RestartConvs();
        UpdateToolbar();
        composition.MountMessages();
    }

    void MountMessagesSplit() // Site master/detail
    {
        // BuildDmSplit empties the body, and the skeleton goes into the left column only, leaving
        // the right column's empty state in place.
        BuildDmSplit();
        dmList.Add(Skel(5, "sk-dmrow"));
        LoadMoreConvs();
    }

    void MountMessagesList()
    {
        body.Clear();
        body.Add(NewMessageBtn());
        body.Add(Skel(5, "sk-dmrow"));
        LoadMoreConvs();
    }

    void LoadMoreConvs() { presenter.LoadMoreConvs(); }

    VisualElement NewMessageBtn()
    {
        var btn = NewUI.UITK.Btn("dm-new", T._("New message"), () => presenter.NewMessage());
        NewUI.UITK.ApplyGoldRelief(btn);
        return btn;
    }

    VisualElement ConvsReadAllRow()
    {
        var tools = NewUI.UITK.E("dm-tools");
        tools.Add(NewUI.UITK.E("dm-spacer"));
        tools.Add(NewUI.UITK.Btn("msg-pill", T._("Mark all as read"), presenter.MarkAllConvsRead));
        return tools;
    }

    // Refreshes the message list without a reload: Site paints its master column
    // in place, otherwise filter the loaded page rows locally
    void RenderConvList()
    {
        if (SiteSplit) { RenderConvColumn(); return; }
        body.Clear();
        body.Add(NewMessageBtn());
        // The mark-all-read row appears only when at least one loaded conversation is unread.
        if (presenter.AnyUnreadConv) body.Add(ConvsReadAllRow());
        int shown = 0;
        foreach (var c in convs)
        {
            if (!presenter.ConvShown(c)) continue;
            shown++;
            // Caps.SiteConvRows picks the Site row style even when the single-column list is used.
            body.Add(composition.Caps.SiteConvRows ? SiteConvRow(c) : ConvRow(c));
        }
        if (shown == 0)
            body.Add(NewUI.UITK.L("empty-note muted", !SearchActive ? T._("No message yet.") : T._("No message matches your search.")));
        if (convHasNext) body.Add(InfiniteSpinner());
    }

    VisualElement InfiniteSpinner() { return NewUI.UITK.L("empty-note muted", "…"); }

    void MaybeAutoLoad()
    {
        // Returns while Build has not assigned the scroll field.
        if (scroll == null) return;
        if (SearchActive) return;   // don't keep loading the whole history behind a search
        // loads the next page once the list is scrolled near its end (or
        // doesn't fill the viewport)
        float vh = scroll.contentViewport.layout.height;
        float total = scroll.contentContainer.layout.height;
        // The next page loads when content is no taller than the viewport, or when the offset is
        // within 240 of the end. With a 600 viewport and 2000 of content, the threshold is 1160,
        // so an offset of 1200 loads.
        bool nearBottom = total <= vh || scroll.scrollOffset.y >= total - vh - 240;
        if (!nearBottom) return;
        // Conversations page in only from the list view. An open thread or the split layout, whose
        // left column has its own loader, blocks it here.
        if (curTab == "notifs" && notifHasNext) LoadMoreNotifs();
        else if (curTab == "dm" && currentConv == null && convHasNext && !SiteSplit) LoadMoreConvs(); // Site's left column loads by scroll separately
    }

    VisualElement ConvRow(Conversation c)
    {
        var row = NewUI.UITK.E(c.HasUnread ? "dm-row unread" : "dm-row");
        row.Add(NewUI.UITK.Avatar(c.OtherPlayer, "da"));
        var b = NewUI.UITK.E("db");
        var top = NewUI.UITK.E("dn");
        top.Add(NewUI.UITK.L(null, c.OtherPlayer != null ? c.OtherPlayer.Name : "?"));
        var cert = NewUI.UITK.CertBadge(c.OtherPlayer, "nm-cert");
        if (cert != null) top.Add(cert);
        top.Add(NewUI.UITK.L("tm", TimeAgo(c.DateCreation))); // relative time
        b.Add(top);
        // GG conversations show fixed text; any other body is cut to 60 characters.
        b.Add(NewUI.UITK.L("dp", c.IsGG ? T._("GG after a battle") : Truncate(c.Body ?? "", 60)));
        row.Add(b);
        row.Add(RowDelete(() => DeleteConv(c)));
        if (c.HasUnread) row.Add(NewUI.UITK.E("du"));
        NewUI.UITK.OnClick(row, () => OpenThread(c));
        return row;
    }

    // Thread view: back to the conversation list, the whole conversation oldest-first, and a reply box at the foot.

    void OpenThread(Conversation c)
    {
        // While the split is mounted, the thread opens in the right column and the list stays
        // visible.
        if (SiteSplit) { OpenThreadInColumn(c); return; } // Site's wide dm split
        presenter.SetThread(c);
        UpdateToolbar();
        body.Clear();
        // The back link and skeleton appear at once, so the player can leave before the thread has
        // loaded.
        var back = NewUI.UITK.GoldBack<Label>(NewUI.UITK.L("dm-back", "‹ " + T._("Messages")));
        NewUI.UITK.OnClick(back, RenderMessages);
        body.Add(back);
        body.Add(Skel(4, "sk-bubble"));

        // Once messages arrive, the whole body is rebuilt with the back link, header, messages, GG
        // button, negotiation slot and reply area.
        presenter.LoadThread(c, () =>
        {
            body.Clear();
            var backLink = NewUI.UITK.GoldBack<Label>(NewUI.UITK.L("dm-back", "‹ " + T._("Messages")));
            NewUI.UITK.OnClick(backLink, RenderMessages);
            body.Add(backLink);

            var tHead = NewUI.UITK.E("dm-thread-head");
            tHead.Add(NewUI.UITK.Avatar(c.OtherPlayer, "dta"));
            var tInfo = NewUI.UITK.E(null);
            tInfo.style.flexGrow = 1;
            var named = NewUI.UITK.E("nm-row");
            named.Add(NewUI.UITK.L("dtn komik", c.OtherPlayer != null ? c.OtherPlayer.Name : "?"));
            var cert = NewUI.UITK.CertBadge(c.OtherPlayer, null);
            if (cert != null) named.Add(cert);
            tInfo.Add(named);
            tHead.Add(tInfo);
            Label dbtn = NewUI.UITK.Btn("btn sm dm-delete", "\uF1F8", () => DeleteConv(c));
            tHead.Add(dbtn);
            body.Add(tHead);

            var scroll = NewUI.UITK.E("clist");
            // the thread is shown oldest-first, sorted here as a view artifact only
            var thread = new List<Message>(c.Messages);
            thread.Sort((x, y) => x.ID.CompareTo(y.ID));
            foreach (var msg in thread)
            {
                // The player's own messages get no report action. Others report as
                // "privateMessage" with the message ID cast to int.
                var b = Bubble(msg.IsFromPlayer, MePlayer, c.OtherPlayer, msg.IsGG ? T._("GG!") : msg.Body, TimeAgo(msg.DateCreation), msg.IsFromPlayer ? (Action)null : () => AskReport("privateMessage", (int)msg.ID));
                // GG messages get an extra class, and an icon is added to their "cb" element when
                // there is one.
                if (msg.IsGG) { b.AddToClassList("cmsg--gg"); b.Q(null, "cb")?.Add(NewUI.UITK.L("fa cmsg-gg-ic", "\uF2B5")); }
                scroll.Add(b);
            }
            body.Add(scroll);
            var gg = GGReplyButton(c); if (gg != null) body.Add(gg);

            VisualElement nego = NewUI.UITK.E(null);
            body.Add(nego);
            // The slot is added at once and filled when the negotiation arrives. If the slot has
            // left the panel by then, nothing is added, and its refresh reopens the thread only if
            // it is still current.
            presenter.GetNegotiation(c, (n) =>
            {
                if (nego.panel == null) return;
                nego.Add(NewUI.MarketNegotiationUITK.BuildPanel(n, () => { if (currentConv == c) OpenThread(c); }));
            });

            PaintReplyArea(c);
            presenter.MarkThreadRead(c);
            presenter.ThreadShown();
        });
    }

    // A text button ("Reply GG") for the GG conversation's battle, nothing when
    // there is none; the button disables itself on press, and is removed once
    // the GG is definitely refused.
    VisualElement GGReplyButton(Conversation c)
    {
        // A battle ID of 0 means there is no GG to answer, so no button is built.
        long battleID = presenter.GGReplyBattle(c);
        if (battleID == 0) return null;
        Label btn = null;
        btn = NewUI.UITK.Btn("btn primary dm-gg-reply", T._("Reply GG"), () =>
        {
            // UITK buttons never disable themselves on click, so a second tap
            // still fires this handler; guard it explicitly so only the first
            // tap sends
            if (!btn.enabledSelf) return;
            // Disabled before the send call, so the enabledSelf guard above turns away further
            // taps until the outcome is known.
            btn.SetEnabled(false);
            presenter.SendGG(battleID, () =>
            {
                if (currentConv == c) OpenThread(c); // backend created the conversation — reload so the new GG shows
            }, (bool final) =>
            {
                // A final refusal removes the button for good; otherwise it is re-enabled so the
                // player can retry.
                if (final) btn.RemoveFromHierarchy();
                else btn.SetEnabled(true); // transient failure — let them retry
            });
        });
        return btn;
    }

    // Paints whatever the open conversation's reply area should be — the
    // "you can't message this player" notice when applicable, otherwise the
    // reply input — legacy into the footer, Site into the right column's
    // own .dm-reply-host
    void PaintReplyArea(Conversation c)
    {
        // Reads c.OtherPlayer directly and passes it to MessagingRefusal; only the name lookup
        // below guards against null.
        Player other = c.OtherPlayer;
        string refusal = MessagingRefusal(other);
        if (SiteSplit) // Site's right column owns its own reply box
        {
            dmReply.Clear();
            dmReply.Add(refusal != null ? NewUI.UITK.L("empty-note muted", refusal)
                : SiteReplyBox(c));
        }
        else if (refusal != null) SetFooter(NewUI.UITK.L("empty-note muted", refusal));
        else SetFooter(InputRow(T._("Write to {0}…", other != null ? other.Name : ""), (txt, sent) => presenter.Reply(c, txt, () => { sent(); OpenThread(c); })));
        // ProbeContact is called after the reply area is painted, whichever branch painted it.
        presenter.ProbeContact(c);
    }

    // Fits the Site split to the viewport height
    void FitDmSplit()
    {
        if (dmSplit == null || dmSplit.panel == null) return;
        float h = scroll.contentViewport.layout.height;
        // Before the first layout pass the height is NaN or zero, and the split keeps its current
        // height.
        if (!float.IsNaN(h) && h > 0) dmSplit.style.height = h;
    }

    /// <summary>
    /// Returns the ScrollView and hands back, through the out parameter, the inner element that
    /// rows are added to.
    /// </summary>
    static ScrollView ColumnScroll(out VisualElement content)
    {
        var sv = new ScrollView(ScrollViewMode.Vertical)
        {
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        sv.AddToClassList("dm-col-scroll");
        NewUI.UITK.EnableDragScroll(sv);
        content = NewUI.UITK.E("dm-col-body");
        sv.Add(content);
        return sv;
    }

    // Site master/detail: conversation list on the left, open thread and its
    // reply box on the right
    void BuildDmSplit()
    {
        body.Clear();
        dmSplit = NewUI.UITK.E("dm-split");
        var listCol = NewUI.UITK.E("dm-col dm-col--list ur-skin");
        var listTop = NewUI.UITK.E("dm-list-top");
        listTop.Add(NewMessageBtn());
        dmReadAll = ConvsReadAllRow();
        listTop.Add(dmReadAll);
        listCol.Add(listTop);
        dmListSv = ColumnScroll(out dmList);
        // The left column pages on its own scroll events through MaybeLoadConvColumn.
        // MaybeAutoLoad skips conversations while SiteSplit holds.
        dmListSv.verticalScroller.valueChanged += (float _) => MaybeLoadConvColumn();
        listCol.Add(dmListSv);
        var threadCol = NewUI.UITK.E("dm-col dm-col--thread ur-skin");
        dmThreadSv = ColumnScroll(out dmThread);
        threadCol.Add(dmThreadSv);
        dmReply = NewUI.UITK.E("dm-reply-host");
        threadCol.Add(dmReply);
        dmSplit.Add(listCol);
        dmSplit.Add(threadCol);
        body.Add(dmSplit);
        FitDmSplit();
        // The right column starts on the empty state until a conversation is picked.
        ThreadEmpty();
    }

    void ThreadEmpty()
    {
        dmThread.Clear();
        dmReply.Clear();
        var empty = NewUI.UITK.E("dm-empty");
        empty.Add(NewUI.UITK.L("fa dm-empty-ic", "\uF2B6"));
        empty.Add(NewUI.UITK.L("dm-empty-t", T._("Select a conversation")));
        empty.Add(NewMessageBtn());
        dmThread.Add(empty);
    }

    void RenderConvColumn()
    {
        dmList.Clear();
        // The mark-all-read row is hidden rather than removed, because it lives in the column
        // header that is built only once.
        if (dmReadAll != null) dmReadAll.style.display = presenter.AnyUnreadConv ? DisplayStyle.Flex : DisplayStyle.None;
        int shown = 0;
        foreach (var c in convs)
        {
            if (!presenter.ConvShown(c)) continue;
            shown++;
            dmList.Add(SiteConvRow(c));
        }
        if (shown == 0)
            dmList.Add(NewUI.UITK.L("empty-note muted", !SearchActive ? T._("No message yet.") : T._("No message matches your search.")));
        if (convHasNext) dmList.Add(InfiniteSpinner());
        // One deferred check after each render lets a short list that does not fill the column
        // pull the next page without any scrolling.
        if (convHasNext) NewUI.UITK.Once(dmList, MaybeLoadConvColumn, 16);
    }

    void MaybeLoadConvColumn()
    {
        // Also skips while a page is loading, so scroll events cannot start overlapping requests.
        // It uses the same 240 margin as MaybeAutoLoad.
        if (dmListSv == null || SearchActive || !convHasNext || convLoading) return;
        float vh = dmListSv.contentViewport.layout.height;
        float total = dmListSv.contentContainer.layout.height;
        if (total > vh && dmListSv.scrollOffset.y < total - vh - 240) return;
        LoadMoreConvs();
    }

    VisualElement SiteConvRow(Conversation c)
    {
        // The "sel" class marks the row for the conversation that is currently open.
        var row = NewUI.UITK.E("dmx-row ur-skin" + (c.HasUnread ? " unread" : "") + (c == currentConv ? " sel" : ""));
        // The conversation is stored on the row, so OpenThreadInColumn can restyle the row in
        // place without rebuilding the list.
        row.userData = c;
        row.Add(NewUI.UITK.Avatar(c.OtherPlayer, "dmx-av"));
        var b = NewUI.UITK.E("dmx-b");
        string who = c.OtherPlayer != null ? c.OtherPlayer.Name : "?";
        // GG conversations get fixed text; otherwise the subject is shown, or the other player's
        // name when the subject is empty.
        b.Add(NewUI.UITK.L("dmx-subj", c.IsGG ? T._("GG after a battle") : string.IsNullOrEmpty(c.Subject) ? who : c.Subject));
        var meta = NewUI.UITK.E("dmx-meta");
        meta.Add(NewUI.UITK.L("dmx-who", who));
        meta.Add(NewUI.UITK.L("dmx-date", TimeAgo(c.DateCreation)));
        b.Add(meta);
        row.Add(b);
        Label menu = null;
        // The menu opens a tip whose action deletes the conversation. Stopping pointer-down and
        // click keeps the row from also opening the thread.
        menu = NewUI.UITK.Btn("dmx-menu", "\uF141", () => NewUI.BdTip.Show(menu, null, null, T._("Delete conversation"), () => DeleteConv(c)));
        menu.RegisterCallback<PointerDownEvent>((e) => e.StopPropagation());
        menu.RegisterCallback<ClickEvent>((e) => e.StopPropagation());
        row.Add(menu);
        if (c.HasUnread) row.Add(NewUI.UITK.E("du"));
        NewUI.UITK.OnClick(row, () => OpenThread(c));
        return row;
    }

    void OpenThreadInColumn(Conversation c)
    {
        presenter.SetThread(c);
        // Moves the selection highlight by matching each row's userData against the chosen
        // conversation.
        foreach (VisualElement row in dmList.Children()) row.EnableInClassList("sel", row.userData == c);
        dmThread.Clear();
        dmReply.Clear();
        dmThread.Add(Skel(4, "sk-bubble"));
        presenter.LoadThread(c, () =>
        {
            // If the split was torn down while loading, for example by another tab or panel
            // clearing the body, the result is dropped.
            if (!SiteSplit) return;
            dmThread.Clear();
            var list = NewUI.UITK.E("clist");
            var thread = new List<Message>(c.Messages);
            thread.Sort((x, y) => x.ID.CompareTo(y.ID));
            foreach (var msg in thread)
            {
                var b = Bubble(msg.IsFromPlayer, MePlayer, c.OtherPlayer, msg.IsGG ? T._("GG!") : msg.Body, TimeAgo(msg.DateCreation), msg.IsFromPlayer ? (Action)null : () => AskReport("privateMessage", (int)msg.ID));
                if (msg.IsGG) { b.AddToClassList("cmsg--gg"); b.Q(null, "cb")?.Add(NewUI.UITK.L("fa cmsg-gg-ic", "\uF2B5")); }
                list.Add(b);
            }
            dmThread.Add(list);
            var gg = GGReplyButton(c); if (gg != null) dmThread.Add(gg);

            VisualElement nego = NewUI.UITK.E(null);
            dmThread.Add(nego);
            presenter.GetNegotiation(c, (n) =>
            {
                if (nego.panel == null) return;
                nego.Add(NewUI.MarketNegotiationUITK.BuildPanel(n, () => { if (currentConv == c) OpenThread(c); }));
            });

            PaintReplyArea(c);
            NewUI.UITK.PinBottom(dmThreadSv, 400, null);
            // When the presenter reports a change, the matching row loses its unread class and dot
            // in place, with no list re-render.
            if (presenter.MarkThreadRead(c))
            {
                foreach (VisualElement r in dmList.Children())
                {
                    if (r.userData != c) continue;
                    r.RemoveFromClassList("unread");
                    r.Q(null, "du")?.RemoveFromHierarchy();
                }
            }
            presenter.ThreadShown();
        });
    }

    // Site reply box; Send stays disabled until the reply returns (or 4 s pass)
    VisualElement SiteReplyBox(Conversation c)
    {
        var box = NewUI.UITK.E("dm-replybox ur-skin");
        var top = NewUI.UITK.E("dm-replybox-top");
        top.Add(NewUI.UITK.L("dm-replybox-t", T._("Answer") + " · " + (c.OtherPlayer != null ? c.OtherPlayer.Name : "")));
        top.Add(NewUI.UITK.E("dm-spacer"));
        // Same 20000-character cap as the single-column input row, with multiline text allowed.
        TextField input = new TextField { value = "", maxLength = 20000, multiline = true };
        input.AddToClassList("dm-replybox-in");
        top.Add(NewUI.UITK.SmileyButton(input));
        box.Add(top);
        box.Add(input);
        Label send = null;
        send = NewUI.UITK.Btn("btn primary dm-replybox-send", T._("Send"), () =>
        {
            // The trimmed text is sent, and the raw value is kept so it can be compared when the
            // reply returns.
            string txt = (input.value ?? "").Trim();
            if (string.IsNullOrEmpty(txt) || !send.enabledSelf) return;
            string sent = input.value;
            send.SetEnabled(false);
            presenter.Reply(c, txt, () =>
            {
                send.SetEnabled(true);
                // The box is cleared only if it still holds exactly what was sent, so edits made
                // while the reply was in flight survive.
                if (input.value == sent) input.value = "";
                OpenThread(c);
            });
            // Send is re-enabled after 4000 ms even if the reply never calls back.
            send.schedule.Execute(() => send.SetEnabled(true)).StartingIn(4000);
        });
        box.Add(send);
        return box;
    }

    // Site notifications: category filters and rows
    static string CatLabel(Notification.CATEGORY c)
    {
        // OTHER and any category not listed fall to the default label.
        switch (c)
        {
            case Notification.CATEGORY.REWARDS: return T._("Rewards");
            case Notification.CATEGORY.MISSIONS: return T._("Missions");
            case Notification.CATEGORY.CLUB: return T._("Clubz");
            default: return T._("Other");
        }
    }

    static string CatGlyph(Notification.CATEGORY c)
    {
        switch (c)
        {
            case Notification.CATEGORY.REWARDS: return "\uF06B";
            case Notification.CATEGORY.MISSIONS: return "\uF140";
            case Notification.CATEGORY.CLUB: return "\uF3ED";
            default: return "\uF0E0";
        }
    }

    VisualElement NotifFilters()
    {
        VisualElement bar = NewUI.UITK.E("nf-filters");
        // Builds one chip per category. A null category is the "All" chip, and a chip is "on" when
        // its category equals the current filter, so "All" is on when no filter is set.
        void Filter(string label, Notification.CATEGORY? cat, string glyph)
        {
            int count = presenter.CategoryCount(cat);
            // Each chip shows presenter.CategoryCount for its category, and a tap passes that
            // category to the presenter as the new filter.
            var chip = NewUI.UITK.E(notifFilter == cat ? "nf-filter on" : "nf-filter");
            if (glyph != null) chip.Add(NewUI.UITK.L("fa nf-filter-ic", glyph));
            chip.Add(NewUI.UITK.L("nf-filter-t", label));
            chip.Add(NewUI.UITK.L("nf-filter-n", count.ToString()));
            NewUI.UITK.OnClick(chip, () => presenter.SetNotifFilter(cat));
            bar.Add(chip);
        }
        Filter(T._("All"), null, null);
        Filter(CatLabel(Notification.CATEGORY.MISSIONS), Notification.CATEGORY.MISSIONS, CatGlyph(Notification.CATEGORY.MISSIONS));
        Filter(CatLabel(Notification.CATEGORY.REWARDS), Notification.CATEGORY.REWARDS, CatGlyph(Notification.CATEGORY.REWARDS));
        Filter(CatLabel(Notification.CATEGORY.CLUB), Notification.CATEGORY.CLUB, CatGlyph(Notification.CATEGORY.CLUB));
        // The OTHER chip is given its own glyph here instead of CatGlyph's default.
        Filter(CatLabel(Notification.CATEGORY.OTHER), Notification.CATEGORY.OTHER, "\uF141");
        bar.Add(NewUI.UITK.E("dm-spacer"));
        if (presenter.AnyUnreadNotif) bar.Add(NewUI.UITK.Btn("msg-pill", T._("Mark all as read"), MarkAllNotifsRead));
        if (notifs.Count > 0)
        {
            var delAll = NewUI.UITK.Btn("nf-del nf-del--all", "\uF1F8", AskDeleteAllNotifs);
            bar.Add(delAll);
        }
        return bar;
    }

    VisualElement SiteNotifRow(Notification n)
    {
        bool open = n.ID == expandedNotifId;
        // The category name is lowercased into a modifier class, so CATEGORY.REWARDS adds
        // "nf-row--rewards".
        var row = NewUI.UITK.E("nf-row ur-skin nf-row--" + n.Category.ToString().ToLowerInvariant() + (n.IsRead ? "" : " unread") + (open ? " open" : ""));
        var disc = NewUI.UITK.E("nf-disc");
        disc.Add(NewUI.UITK.L("fa nf-disc-ic", CatGlyph(n.Category)));
        row.Add(disc);
        var b = NewUI.UITK.E("nf-row-b");
        b.Add(NewUI.UITK.L("nf-row-t", n.Title));
        var sub = NewUI.UITK.E("nf-row-sub");
        if (n.Rewards) sub.Add(NewUI.UITK.L("fa nf-row-gift", "\uF06B"));
        sub.Add(NewUI.UITK.L("nf-row-cat", CatLabel(n.Category)));
        b.Add(sub);
        row.Add(b);
        row.Add(NewUI.UITK.L("nf-row-date", TimeAgo(n.Date)));
        var del = NewUI.UITK.Btn("nf-del", "\uF1F8", () => DeleteNotif(n));
        del.RegisterCallback<PointerDownEvent>((e) => e.StopPropagation());
        del.RegisterCallback<ClickEvent>((e) => e.StopPropagation());
        row.Add(del);
        NewUI.UITK.OnClick(row, () => presenter.ToggleNotif(n));
        return row;
    }

    void MarkAllNotifsRead() { presenter.MarkAllNotifsRead(); }

    // Site inbox panels: blacklist and who may write to me
    void RefreshInboxPills()
    {
        // The scope label updates at once. The blacklist count needs a load, and the callback
        // checks the pill still exists first.
        if (scopePill != null) scopePill.text = ScopeLabel();
        if (blacklistPill == null) return;
        // The count is written after three spaces following the translated label.
        presenter.LoadBlacklist((players) =>
        {
            if (blacklistPill == null || players == null) return;
            blacklistPill.text = T._("Blacklist") + "   " + players.Count;
        });
    }

    void RenderBlacklist()
    {
        ShowInboxPanel("blacklist");
        VisualElement holder = NewUI.UITK.E("inbox-panel");
        holder.Add(NewUI.UITK.L("inbox-panel-t komik", T._("Blacklist")));
        holder.Add(NewUI.UITK.L("empty-note muted", T._("Loading...")));
        body.Add(holder);
        presenter.LoadBlacklist((players) =>
        {
            // The result is ignored if the player has left the blacklist panel or the holder is no
            // longer attached.
            if (curTab != "blacklist" || holder.panel == null) return;
            holder.Clear();
            holder.Add(NewUI.UITK.L("inbox-panel-t komik", T._("Blacklist")));
            if (players == null || players.Count == 0)
            {
                holder.Add(NewUI.UITK.L("empty-note muted", T._("Nobody is blacklisted.")));
                return;
            }
            foreach (Player bp in players)
            {
                var row = NewUI.UITK.E("dmx-row ur-skin");
                row.Add(NewUI.UITK.Avatar(bp, "dmx-av"));
                var b = NewUI.UITK.E("dmx-b");
                b.Add(NewUI.UITK.L("dmx-subj", bp.Name));
                row.Add(b);
                row.Add(NewUI.UITK.Btn("btn sm", T._("Remove"), () => presenter.RemoveFromBlacklist(bp)));
                holder.Add(row);
            }
            // After each load the pills are refreshed, which issues one more LoadBlacklist to
            // update the count.
            RefreshInboxPills();
        });
    }

    void RenderScope()
    {
        ShowInboxPanel("scope");
        VisualElement holder = NewUI.UITK.E("inbox-panel");
        string cur = presenter.MessagingScope;
        void Option(string label, string scope)
        {
            // Compares against the scope read when the panel was built. Tapping the current option
            // does nothing, and any other option calls SetScope, whose Scope change repaints this
            // panel.
            bool on = cur == scope;
            var row = NewUI.UITK.E(on ? "check-row on" : "check-row");
            row.Add(NewUI.UITK.L("check-box", on ? "\uF00C" : ""));
            row.Add(NewUI.UITK.L("ck-t", label));
            // The on flag is captured per row, so the tap handler uses the state the row was built
            // with.
            NewUI.UITK.OnClick(row, () => { if (!on) presenter.SetScope(scope); });
            holder.Add(row);
        }
        Option(T._("Everyone can write to me"), "everyone");
        Option(T._("Only friends can write to me"), "friends");
        Option(T._("Nobody can write to me"), "nobody");
        body.Add(holder);
    }


    // Club chat
    // Clears the club tab's empty state before the first real bubble lands
    void ClearClubEmpty()
    {
        // A no-op after the first call, so every bubble can call it cheaply.
        if (!clubEmpty) return;
        clubList.Clear();
        clubList.RemoveFromClassList("club-empty");
        clubEmpty = false;
    }

    void RenderClub() // Club chat tab
    {
        body.Clear();
        // no club (or no club chat available): a notice instead
        if (!presenter.EnterClub())
        {
            SetFooter(null);
            body.Add(NewUI.UITK.L("empty-note muted", T._("Club chat unavailable, did you join a club?")));
            return;
        }

        VisualElement title = NewUI.UITK.RichText("tiny t3", T._("Club") + " · <b>" + (MePlayer?.Club != null ? MePlayer.Club.Name : "") + "</b>", 14);
        title.style.marginBottom = 9;
        body.Add(title);
        VisualElement list = NewUI.UITK.E("clist club-chat");
        clubList = list;
        // Resetting the stamp makes the first bubble of the fresh list carry a time label.
        clubLastStamp = 0;
        body.Add(list);
        SetFooter(ClubFooter());

        // The stream is hooked before filling, so messages that arrive live are appended through
        // AppendClubBubble.
        presenter.HookClubStream();

        // Content already loaded is painted at once; otherwise a placeholder shows until LoadClub
        // calls FillClub.
        if (presenter.ClubChatLoaded) { FillClub(); return; }
        list.Add(Loading());
        presenter.LoadClub(FillClub);
    }

    // Appends in place, never the full tab re-render that would wipe whatever's
    // in the box. Returns false while the club list isn't mounted.
    bool AppendClubBubble(ChatBubble m)
    {
        if (clubList == null) return false;
        AddClubBubble(m);
        ScrollClubBottom();
        return true;
    }

    bool AppendClubSystem(ChatBubble m)
    {
        if (clubList == null) return false;
        AddClubSystemBubble(m);
        ScrollClubBottom();
        return true;
    }

    void RefillClub() { if (clubList != null) FillClub(); }

    void UnhookClub()
    {
        presenter.UnhookClub();
    }

    void FillClub()
    {
        // Clears the list and every grouping field so the rebuild starts with no previous author
        // and no previous time.
        clubList.Clear();
        clubLastMsg = null;
        clubLastTextCol = null;
        clubLastStamp = 0;
        var content = presenter.ClubContent;
        clubEmpty = content.Count == 0;
        clubList.EnableInClassList("club-empty", clubEmpty);
        if (clubEmpty)
        {
            clubList.Add(NewUI.UITK.L("empty-note muted", T._("No message yet. Say hi! \uE1A7")));
            return;
        }

        // First never-displayed message gets the "New messages" separator right
        // before it.
        int firstUnseen = presenter.ClubFirstUnseen();
        VisualElement sepEl = null;
        for (int i = 0; i < content.Count; i++)
        {
            // The separator goes before the message at the first-unseen index. An index outside
            // the list never matches, so no separator is added and PinBottom gets no anchor.
            if (i == firstUnseen)
            {
                sepEl = NewUI.UITK.L("chat-newsep", T._("New messages"));
                clubList.Add(sepEl);
                clubLastMsg = null; // a new-message separator always breaks a consecutive-author grouping
                clubLastTextCol = null;
            }
            AddClubBubble(content[i]);
        }
        // After a full refill, the list is pinned to the bottom using the new-messages separator
        // as its anchor when there is one.
        NewUI.UITK.PinBottom(scroll, 1500, sepEl);
    }

    const int CLUB_TIME_GAP = 300; // show a timestamp when this much time has passed since the last message
    int clubLastStamp;

    void AddClubBubble(ChatBubble m)
    {
        ClearClubEmpty();
        // With a previous stamp of 1000, a message at 1250 is within the 300 gap and gets no
        // label, while one at 1300 does. The first message always does.
        if (clubLastStamp == 0 || m.Timestamp - clubLastStamp >= CLUB_TIME_GAP)
        {
            clubList.Add(NewUI.UITK.L("chat-time", m.Date));
            clubLastMsg = null; // a fresh time separator always breaks a consecutive-author grouping
            clubLastTextCol = null;
        }
        clubLastStamp = m.Timestamp;
        // A bubble continues a run only when the previous bubble came from the same player with no
        // separator in between.
        bool cont = clubLastMsg != null && clubLastMsg.PlayerID == m.PlayerID;
        bool mine = m.PlayerID == presenter.MyPlayerId;
        var el = NewUI.UITK.E(mine ? "cmsg me" : "cmsg");
        if (cont) el.AddToClassList("cont");
        // Other players' name rows and report buttons are drawn only on the first bubble of a run;
        // the player's own messages never get them.
        if (!mine && !cont)
        {
            var row = NewUI.UITK.E("cn-row");
            row.Add(NewUI.UITK.L("cn", m.PlayerLogin + (m.PlayerLevel > 0 ? " · " + T._("Lv.{0}", m.PlayerLevel) : "")));
            // A club chat report sends the author's player ID as the object ID, together with the
            // message timestamp.
            row.Add(ReportBtn(() => AskReport("clubChat", m.PlayerID, m.Timestamp)));
            el.Add(row);
        }
        var text = NewUI.UITK.E("cb");
        VisualElement textCol = null;
        // Emote bubbles render the emote for the message's emote ID and the author's level instead
        // of text.
        if (m.IsEmote)
        {
            text.AddToClassList("emote");
            VisualElement emote = NewUI.UITK.E("cemote");
            NewUI.UITK.SetEmote(emote, NewUI.UITK.EmoteLevelSlot(emote), (EmotesConfig.EMOTE)m.EmoteID, m.PlayerLevel);
            text.Add(emote);
        }
        else { textCol = text; text.Add(NewUI.UITK.LinkedRichText("ct", m.Message ?? "", 14)); }
        el.Add(text);
        clubList.Add(el);
        clubLastMsg = m;
        clubLastTextCol = textCol;
    }

    // A one-line system message in the club log
    void AddClubSystemBubble(ChatBubble m)
    {
        ClearClubEmpty();
        clubList.Add(NewUI.UITK.LinkedRichText("club-sys", m.Message ?? "", 14));
        // A system line breaks any author run, so the next bubble shows its name row again.
        clubLastMsg = null;
        clubLastTextCol = null;
    }


    // Bottom is where the whole list sits.
    void ScrollClubBottom() { NewUI.UITK.PinBottom(scroll, 400, null); }

    // Page-Up/Down steps list entries — the open notification, or conversation
    // rows while no thread is open — and chat bubbles otherwise.
    void NavStep(int dir)
    {
        if (curTab == "notifs")
        {
            // When the presenter has nothing to step to, nothing happens. Otherwise, after the
            // re-render, the view scrolls to the element carrying the "open" class.
            if (!presenter.StepNotif(dir)) return;
            NewUI.UITK.Once(body, () => { var open = body.Q(null, "open"); if (open != null) scroll.scrollOffset = new Vector2(0, NewUI.UITK.ItemTop(scroll, open)); }, 16);
            return;
        }

        // The conversation list without an open thread steps by dm-row; every other view steps by
        // chat bubble.
        string cls = curTab == "dm" && currentConv == null ? "dm-row" : "cmsg";
        NewUI.UITK.ScrollStep(scroll, scroll.contentContainer.Query(null, cls).ToList(), dir);
    }

    VisualElement ClubFooter()
    {
        var foot = NewUI.UITK.E("club-footer");
        var row = NewUI.UITK.E("cin");
        TextField input = new TextField { value = "" };
        input.style.flexGrow = 1;
        // Blank input is ignored. Unlike InputRow, the box clears right after the send without
        // waiting for a result.
        Action send = () =>
        {
            if (string.IsNullOrWhiteSpace(input.value)) return;
            presenter.SendClubMessage(input.value);
            input.value = "";
        };
        composition.WireChatInput(input, send);
        row.Add(NewUI.UITK.SmileyButton(input)); // emoji picker
        row.Add(input);
        row.Add(NewUI.UITK.Btn("btn primary", T._("Send"), send));
        foot.Add(row);
        return foot;
    }

    VisualElement Bubble(bool me, Player mePlayer, Player otherPlayer, string text, string time = null, Action onReport = null)
    {
        // Unlike club bubbles, every thread bubble carries its own avatar and name row.
        var row = NewUI.UITK.E(me ? "cmsg me" : "cmsg");
        Player a = me ? mePlayer : otherPlayer;
        row.Add(NewUI.UITK.Avatar(a, "cav"));
        var col = NewUI.UITK.E("cb");
        var meta = NewUI.UITK.E("cn-row");
        meta.Add(NewUI.UITK.L("cn", a != null ? a.Name : "?"));
        var cb = NewUI.UITK.CertBadge(a, "nm-cert");
        if (cb != null) meta.Add(cb);
        if (!string.IsNullOrEmpty(time)) meta.Add(NewUI.UITK.L("ct-time", time));
        if (onReport != null) meta.Add(ReportBtn(onReport));
        col.Add(meta);
        // The author is passed to the StaffSmileys renderer along with the text.
        col.Add(NewUI.StaffSmileys.LinkedRichText("ct", text ?? "", a, 14));
        row.Add(col);
        return row;
    }

    VisualElement InputRow(string placeholder, Action<string, Action> onSend)
    {
        var row = NewUI.UITK.E("cin");
        TextField input = new TextField { value = "" };
        input.maxLength = 20000; // message length cap
        input.style.flexGrow = 1;
        // onSend receives the trimmed text and a callback to run on success.
        Action send = () =>
        {
            if (string.IsNullOrWhiteSpace(input.value)) return;
            // Clear only on confirmed success, and only if the box still holds
            // exactly what was sent (the player may have kept editing while the
            // call was pending).
            string sentText = input.value;
            // The trimmed text is sent, but the raw value is what the success callback compares
            // against.
            onSend((sentText ?? "").Trim(), () =>
            {
                if (input.value == sentText) input.value = "";
            });
        };
        TextFieldSubmit.SubmitOnEnter(input, send);
        row.Add(NewUI.UITK.SmileyButton(input));
        row.Add(input);
        row.Add(NewUI.UITK.Btn("btn primary", T._("Send"), send));
        return row;
    }

    VisualElement LinkRow(string icon, string text, Action onClick)
    {
        var row = NewUI.UITK.E("msg-linkrow");
        row.Add(NewUI.UITK.L("mi", icon));
        row.Add(NewUI.UITK.L("mt", text));
        row.Add(NewUI.UITK.L("mg", "›"));
        NewUI.UITK.OnClick(row, onClick);
        return row;
    }

    VisualElement Loading() { return NewUI.UITK.L("empty-note muted", "…"); }

    static VisualElement Skel(int count, string cls)
    {
        var skel = NewUI.UITK.E("skel");
        for (int i = 0; i < count; i++) skel.Add(NewUI.UITK.E(cls));
        // UI Toolkit's scheduler toggles the pulse class every 700 ms for as long as the element
        // exists.
        skel.schedule.Execute(() => skel.ToggleInClassList("pulse")).Every(700);
        return skel;
    }

    // Sheet chrome

    void Open()
    {
        // CancelClose comes before the classes are re-added, so reopening during a close animation
        // is not undone when that animation finishes.
        presenter.Opened();
        NewUI.UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        // Other tabs start at the top; the club tab pins itself to the bottom.
        if (curTab != "club") scroll.scrollOffset = Vector2.zero;
        composition.AfterOpen();
    }
    public void Hide()
    {
        if (!built) return;
        // The club stream is unhooked as soon as closing starts. CloseSheet is given FinishClose
        // to run when it completes.
        UnhookClub();
        NewUI.UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        presenter.Closed();
        scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on");
        // Input passes through to the scene again only after the close has finished.
        root.pickingMode = PickingMode.Ignore;
    }

    // helpers
    void LoadRemote(string url, VisualElement ve) { NewUI.UITK.LoadRemote(url, ve); }

    // IMessagingViewCompositionHost
    Label IMessagingViewCompositionHost.ClubChatTitle() => NewUI.UITK.L("h3", T._("Club chat"));
    Label IMessagingViewCompositionHost.MessagingTitle() => NewUI.UITK.L("h3", T._("Messaging"));
    /// <summary>
    /// Explicit implementations forward to private members, so the composition can reach them
    /// without widening the view's public surface.
    /// </summary>
    void IMessagingViewCompositionHost.MountSiteBar(VisualElement head, VisualElement tw) => MountSiteBar(head, tw);
    void IMessagingViewCompositionHost.FitDmSplit() => FitDmSplit();
    void IMessagingViewCompositionHost.RefreshInboxPills() => RefreshInboxPills();
    void IMessagingViewCompositionHost.SendOnEnter(TextField input, Action sendChat) => SendOnEnter(input, sendChat);
    void IMessagingViewCompositionHost.ApplyOrientationContract() => ApplyOrientationContract();
    VisualElement IMessagingViewCompositionHost.NotifTools() => NotifTools();
    VisualElement IMessagingViewCompositionHost.NotifRow(Notification n) => NotifRow(n);
    bool IMessagingViewCompositionHost.SiteChipBadge(string key, VisualElement chip) => SiteChipBadge(key, chip);
    void IMessagingViewCompositionHost.FocusTab(string key) => FocusTab(key);
    VisualElement IMessagingViewCompositionHost.NotifFilters() => NotifFilters();
    VisualElement IMessagingViewCompositionHost.SiteNotifRow(Notification n) => SiteNotifRow(n);
    void IMessagingViewCompositionHost.MountSitePillsRow() => MountSitePillsRow();
    void IMessagingViewCompositionHost.MountMessagesSplit() => MountMessagesSplit();
    void IMessagingViewCompositionHost.MountMessagesList() => MountMessagesList();

    /// <summary>
    /// Adapts game singletons and API calls to IMessagingData. Guarded getters fall back to
    /// defaults such as "everyone" for the scope and 0 for unread counts.
    /// </summary>
    sealed class MessagingData : IMessagingData
    {
        readonly MessagingView view;
        public MessagingData(MessagingView view) { this.view = view; }

        public bool InClub { get { return MessagingView.InClub; } }
        public bool InCombat
        {
            get
            {
                // Combat means a battle scene and manager both exist and the current battle has a
                // non-zero ID.
                return BattleScene.Instance != null && BattleMng.Instance != null
                    && BattleMng.Instance.CurrentBattle != null
                    && BattleMng.Instance.CurrentBattle.ID != 0;
            }
        }
        public long MyPlayerId { get { return PlayerMng.Instance.Player.ID; } }
        /// <summary>
        /// Falls back to "everyone" while no player manager exists.
        /// </summary>
        public string MessagingScope { get { return PlayerMng.Instance != null ? PlayerMng.Instance.MessagingScope : "everyone"; } }
        public bool NegotiationsOpen { get { return GameMng.Instance != null && GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.MarketNegotiation; } }
        public int NotificationsUnread { get { return NotificationsMng.Instance != null ? NotificationsMng.Instance.NbNotificationsUnread : 0; } }
        public int MessagesUnread { get { return NotificationsMng.Instance != null ? NotificationsMng.Instance.NbMessagesUnread : 0; } }
        public bool ClubHasNew
        {
            get { return ClubChatMng.Instance != null && ClubChatMng.Instance.HasNewMessage; }
            set { ClubChatMng.Instance.HasNewMessage = value; }
        }
        public bool ClubChatAvailable { get { return GameMng.Instance.ClubChatAvailable; } }
        public bool ClubChatLoaded { get { return ClubChatMng.Instance.IsLoaded; } }
        public List<ChatBubble> ClubContent { get { return ClubChatMng.Instance.ChatContent; } }
        public int ClubSeen
        {
            // The seen marker is saved through SaveHandler under ClubChatMng.SeenKey and reads 0
            // when nothing has been stored.
            get { return SaveHandler.GetValue<int>(ClubChatMng.SeenKey, 0); }
            set { SaveHandler.SetValue(ClubChatMng.SeenKey, value); }
        }

        public void LoadNotifications(int page, int perPage,
            Action<List<Notification>, bool> loaded, Action failed)
        {
            CommunityHandler.LoadNotifications(loaded, page, failed, perPage);
        }

        public void LoadNotificationIds(int perPage, Action<List<int>> loaded)
        {
            // Requests page 0 with the given page size and keeps only each notification's ID.
            var dic = new Dictionary<string, object>();
            dic.Add("page", 0);
            dic.Add("nbPerPage", perPage);
            API.DoSingleApiCall(new APICall("notifications.get", dic, (Data data, ErrorsData errors) =>
            {
                var ids = new List<int>();
                // On errors, or when the data has no notifications list, loaded is still called,
                // with an empty list.
                if (errors == null || !errors.HasErrors())
                {
                    if (data.Exist("notifications"))
                    {
                        var list = data.Get("notifications") as List<object>;
                        if (list != null)
                            foreach (var notif in list) ids.Add(new Notification(new Data(notif)).ID);
                    }
                }
                loaded(ids);
            }));
        }

        public void DeleteNotifications(List<int> ids, Action done)
        {
            CommunityHandler.DeleteNotifications(ids, done);
        }

        public void SetNotificationsRead(int[] ids, Action done)
        {
            API.DoSingleApiCall(new APICall("notifications.setRead",
                new Dictionary<string, object> { { "notificationsIDs", ids } },
                (Data data, ErrorsData errors) =>
                {
                    // done runs only when the call succeeds; on errors no callback runs at all.
                    if (errors != null && errors.HasErrors()) return;
                    done();
                }));
        }

        public void DecrementUnreadNotifications() { NotificationsMng.Instance.DecrementUnreadNotifications(1); }
        public void LoadUnreadNotifications() { NotificationsMng.Instance?.LoadUnreadNotifications(); }

        public void GetNotificationRewards(int id, Action<List<Reward>> done)
        {
            CommunityHandler.GetNotificationRewards(id, done);
        }

        public void LoadConversations(int page, Action<List<Conversation>, bool> loaded, Action failed)
        {
            CommunityHandler.LoadConversations(loaded, page, failed);
        }

        public void DeleteConversations(List<long> ids, Action done)
        {
            CommunityHandler.DeleteConversations(ids, done);
        }

        public void MarkConversationsRead(List<long> ids, Action done)
        {
            CommunityHandler.MarkConversationsRead(ids, done);
        }

        public void LoadMessages(Conversation c, Action done) { CommunityHandler.LoadMessages(c, done); }
        public void ReplyTo(Conversation c, string text, Action done)
        {
            CommunityHandler.ReplyTo(c, text, done);
        }

        public void DecrementUnreadMessages() { NotificationsMng.Instance.DecrementUnreadMessages(1); }
        public void LoadUnreadMessages() { NotificationsMng.Instance.LoadUnreadMessages(); }

        public void LoadProfile(Player p, Action done)
        {
            PlayerMng.Instance.LoadProfile(view.gameObject, p, done);
        }

        public bool GGSent(long battleId) { return GGHandler.HasSent(battleId); }

        public void SendGG(long battleId, Action sent, Action<bool, string> refused)
        {
            // The refusal flag is true only for codes 20 and 21 and false for every other code;
            // the message is passed through unchanged.
            GGHandler.Send(battleId, sent, (int code, string message) => refused(code == 20 || code == 21, message));
        }

        public void GetNegotiation(long conversationId, Action<MarketNegotiation> done) { MarketHandler.GetNegotiation(conversationId, done); }
        public void LoadNegotiations(Action<List<MarketNegotiation>> done) { MarketHandler.GetNegotiations(done); }

        public void LoadBlacklist(Action<List<Player>> done)
        {
            PlayersHandler.LoadBlacklist(done);
        }

        public void RemoveFromBlacklist(int playerId, Action done)
        {
            PlayersHandler.RemoveFromBlacklist(playerId, done);
        }

        public void SetMessagingScope(string scope, Action done) { PlayerMng.Instance.SetMessagingScope(scope, done); }

        public void LoadClubMessages(Action done) { ClubChatMng.Instance.LoadMessages(done); }
        public void SendClubMessage(string text) { ClubChatMng.Instance.SendNewMessage(text); }

        /// <summary>
        /// Only one availability handler is kept. The OnAvailability method is what gets
        /// subscribed, so the same delegate can be removed later whatever handler is stored.
        /// </summary>
        Action<bool> availabilityHandler;
        void OnAvailability(bool available) { if (availabilityHandler != null) availabilityHandler(available); }

        public void HookClub(Action<bool> availability, Action<ChatBubble> message, Action<ChatBubble> system, Action reset)
        {
            // Each HookClub call with an availability handler replaces the stored handler and
            // subscribes OnAvailability again.
            if (availability != null) { availabilityHandler = availability; GameMng.Instance.OnClubChatAvailabilityChanged += OnAvailability; }
            if (message != null) ClubChatMng.Instance.OnMessageAppended += message;
            if (system != null) ClubChatMng.Instance.OnSystemMessageAppended += system;
            if (reset != null) ClubChatMng.Instance.OnContentReset += reset;
        }

        public void UnhookClubAvailability(Action<bool> availability)
        {
            // Removes the OnAvailability subscription and clears the stored handler; the parameter
            // itself is not read.
            GameMng.Instance.OnClubChatAvailabilityChanged -= OnAvailability;
            availabilityHandler = null;
        }

        public void UnhookClubStream(Action<ChatBubble> message, Action<ChatBubble> system, Action reset)
        {
            // Removal only works when these are the same delegate instances that were passed to
            // HookClub.
            ClubChatMng.Instance.OnMessageAppended -= message;
            ClubChatMng.Instance.OnSystemMessageAppended -= system;
            ClubChatMng.Instance.OnContentReset -= reset;
        }
    }

    sealed class MessagingHost : IMessagingHost
    {
        readonly MessagingView view;
        public MessagingHost(MessagingView view) { this.view = view; }

        public void Confirm(string titleKey, string textKey, string arg, Action yes)
        {
            // When arg is given it is formatted into the translated text; yes runs on
            // confirmation.
            GenericPopupView.Instance.Show(T._(titleKey), arg != null ? T._(textKey, arg) : T._(textKey), yes, null, false);
        }

        public void AlertLiteral(string titleKey, string text)
        {
            GenericPopupView.Instance.Show(T._(titleKey), text, false);
        }

        public void RefreshTopBar() { MessagingView.RefreshTopBar(); }
        public void OpenCommunity() { HomeScene.Instance.OnCommunity(); } // friends & invitations live on the Community hub
        public void CloseSheet() { view.Hide(); }
        public void OpenSitePage(string path) { LinkURL.OpenSitePage(path); }
        public void ShowNewMessage(Action sent) { PopupsMng.Instance.ShowNewMessage(sent); }

        public void ShowRewards(List<Reward> rewards)
        {
            RewardsView.Instance.ShowRewards(rewards);
        }

        public void AskReport(string objectType, int objectId, int timestamp)
        {
            // Same report-reasons panel the club chat uses
            PlayerActionsUITKView.Instance?.ShowReportReasons(reason =>
            {
                // The report is sent with the reason picked in the panel and the object type, ID
                // and timestamp passed in.
                ModerationHandler.Report(objectType, objectId, reason, timestamp);
            });
        }

        public void PlaySfx(string name) { SoundMng.Instance.PlaySFX(name); }

        /// <summary>
        /// Tells the presenter whether the split layout shows the conversation list beside the
        /// thread.
        /// </summary>
        public bool ConvListBesideThread => view.SiteSplit;

        /// <summary>
        /// These forward live club events to the view, which returns false while no club list is
        /// mounted.
        /// </summary>
        public bool AppendClubBubble(ChatBubble m) { return view.AppendClubBubble(m); }
        public bool AppendClubSystem(ChatBubble m) { return view.AppendClubSystem(m); }
        public void RefillClub() { view.RefillClub(); }
        public void RerenderClub() { view.RenderClub(); }
    }
}
