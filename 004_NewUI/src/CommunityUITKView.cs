/*
 * Draws the Community UI on UI Toolkit and forwards every tap to CommunityHubPresenter, which
 * holds all state. Awake builds the 3D card stage, the platform composition and the presenter,
 * wiring the presenter to two adapters: CommunityData reads and writes game data, and
 * CommunityNavigation opens other screens. Start waits for the UIDocument root and then calls
 * Build. Build runs composition.Mount, which reaches MountScreen, MountSheet or
 * MountLandscapeExtras through the host interface. From then on, the presenter raises Changed with
 * a set of flags, and OnPresenterChanged maps each flag to a redraw of the matching part. The
 * element fields, chip dictionaries, avatar cache and showcase bookkeeping are shared by these
 * redraws, which reset them on tab, scope or close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

using NewUI;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.CommunityHub;
using UR;

/// <summary>
/// The Community view on UI Toolkit. On a phone it is a sheet with one list of people:
/// Followers, Following (topped by a suggestions block) and Newcomers. On a wide screen
/// it is a full screen with The Spot, Showcases and Contacts tabs, the contact tabs
/// under a shared head and a side column.
///
/// The tabs, paging, actions and promotion rules all live in
/// CommunityHubPresenter. Here there is only the drawing.
/// </summary>
public class CommunityUITKView : MonoBehaviour, ICommunityUITKViewCompositionHost
{
    // ── Contacts site head + side column ─────────────────────────────────────
    private VisualElement siteHead, siteCols, siteSide, siteStats, siteFilterRow;
    /// <summary>
    /// Sort label in the contact tools row, filled by SyncSiteSort; it stays null in the sheet
    /// layout, which is why SyncSiteSort checks it.
    /// </summary>
    private Label siteSortLbl;
    /// <summary>
    /// Contact tab chips by key; SyncSiteTabs adds the "act" class only to the chip whose key
    /// equals the current tab.
    /// </summary>
    private readonly Dictionary<string, VisualElement> siteTabChips = new Dictionary<string, VisualElement>();
    /// <summary>
    /// Count badges by tab key, filled by SiteTab; SetSiteCount ignores any key that has no entry
    /// here.
    /// </summary>
    private readonly Dictionary<string, Label> siteTabCounts = new Dictionary<string, Label>();
    /// <summary>
    /// Keys RenderSiteStats pushes counts for; "newcomers" is a site tab but not listed, so its
    /// badge is never filled and stays hidden.
    /// </summary>
    private static readonly string[] CountedTabs = { "friends", "followers", "following", "suggestions", "blacklist", "mutes" };
    /// <summary>List inside the network modal while it is open.</summary>
    private VisualElement netModalList;

    /// <summary>
    /// Set in Awake, so the last instance to wake is the one HideIfOpen and other screens reach.
    /// </summary>
    public static CommunityUITKView Instance;
    public CommunityHubPresenter Presenter => presenter;

    /// <summary>
    /// Start polls this every frame until both the document and its root element exist.
    /// </summary>
    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    /// <summary>
    /// Optional; MountRoot attaches it only when set and not already on the root.
    /// </summary>
    [SerializeField] private StyleSheet themeStyleSheet;
    /// <summary>3D card prefab the showcase stage renders its tiles with.</summary>
    [SerializeField] private GameObject cardPrefab3D;
    /// <summary>
    /// Created in Awake, its render texture is released whenever the open showcase closes, and the
    /// whole stage is released in OnDestroy.
    /// </summary>
    private Card3DStage stage3D;
    /// <summary>
    /// The scrim is created only by MountSheet; Open and FinishClose touch it only on the WebLight
    /// path.
    /// </summary>
    private VisualElement root, scrim, sheet;
    /// <summary>
    /// Main list scroll; its scroll position drives MaybeAutoLoad, and ShowSpotTab hides it while
    /// The Spot is shown.
    /// </summary>
    private ScrollView scroll;
    /// <summary>
    /// Every render pass clears body and refills it, so nothing outside the passes should keep
    /// children in it.
    /// </summary>
    private VisualElement body, tabsRow;
    /// <summary>Sub line under the header title.</summary>
    private Label headSub;
    /// <summary>Screen layout only: holds the contact columns and the Spot host.</summary>
    private VisualElement content;

    /// <summary>Host of the live Spot wall, shown only while The Spot tab is active.</summary>
    private VisualElement spotHost;
    /// <summary>
    /// Scroll view returned by the Spot wall; ApplyRail and ShowSpotTab keep its compact class in
    /// step with UITK.IsCompact.
    /// </summary>
    private ScrollView spotWallScroll;

    /// <summary>Parent of the card loaders of this view.</summary>
    private Transform loadersParent;

    /// <summary>
    /// False until Build has run; Show, Hide and OnPresenterChanged return early while it is false,
    /// so nothing touches unbuilt elements.
    /// </summary>
    private bool built;

    // The presenter owns tab/paging/filter/actions state; this view only renders it.
    private CommunityHubPresenter presenter;
    /// <summary>
    /// Platform-specific mounting; its WebLight and NetworkInModal flags decide the presenter caps
    /// and how network rows open.
    /// </summary>
    private ICommunityUITKViewComposition composition;

    // ── Showcases tab ────────────────────────────────────────────────────────
    private int scRendered;
    /// <summary>
    /// True while the expansion under a row is only the "…" placeholder, waiting for the showcase
    /// items.
    /// </summary>
    private bool scPending;
    /// <summary>
    /// The expansion element currently inserted under a showcase row, or null.
    /// </summary>
    private VisualElement scExpansion;
    /// <summary>
    /// Loading row that UpdateShowcaseTail keeps as the last child of body while more showcase
    /// pages may come.
    /// </summary>
    private VisualElement scLoadingRow;
    /// <summary>
    /// Horizontal strip of the All / Club / Friends scope chips, built only in the screen layout.
    /// </summary>
    private ScrollView scopeStrip;
    /// <summary>
    /// Chevron glyphs that MarkShowcaseRow swaps on open and close.
    /// </summary>
    private const string SC_CHEV_OPEN = "\uf077";
    private const string SC_CHEV_SHUT = "\uf078";
    /// <summary>
    /// Player ID whose expansion is on screen, or -1 when none is; SyncShowcaseExpansion compares
    /// it with presenter.Expanded.
    /// </summary>
    private int scShownFor = -1;
    /// <summary>
    /// Drawn showcase rows by player ID; SyncShowcaseExpansion needs a row here to know where to
    /// insert the expansion.
    /// </summary>
    private readonly Dictionary<int, VisualElement> showcaseRows = new Dictionary<int, VisualElement>();
    private readonly Dictionary<int, Label> showcaseChevrons = new Dictionary<int, Label>();
    /// <summary>
    /// Scope chips by scope key; RenderScope lights the one that equals presenter.Scope.
    /// </summary>
    private readonly Dictionary<string, VisualElement> scopeChips = new Dictionary<string, VisualElement>();

    /// <summary>
    /// Top-level tab chips by key. In the screen layout the "contacts" chip is also lit for every
    /// contact sub-tab.
    /// </summary>
    private readonly Dictionary<string, VisualElement> tabChips = new Dictionary<string, VisualElement>();
    /// <summary>
    /// Cleared in FinishClose, so avatars are reused only while the view stays open.
    /// </summary>
    private readonly Dictionary<int, VisualElement> avatarCache = new Dictionary<int, VisualElement>();
    /// <summary>
    /// Non-null only while the Escape action is registered; it prevents a second registration.
    /// </summary>
    private KeyboardActionClass backKey;

    /// <summary>
    /// Explicit implementations expose the private root, sheet and mount methods only to the
    /// composition, through the host interface.
    /// </summary>
    VisualElement ICommunityUITKViewCompositionHost.Root => root;
    VisualElement ICommunityUITKViewCompositionHost.Sheet => sheet;
    void ICommunityUITKViewCompositionHost.MountScreen() => MountScreen();
    void ICommunityUITKViewCompositionHost.MountSheet() => MountSheet();
    void ICommunityUITKViewCompositionHost.MountLandscapeExtras() => MountLandscapeExtras();

    /// <summary>"N followers · N following" plus the friends count whenever it is
    /// known.</summary>
    public static string SpotCountsLine(int followers, int following)
    {
        // With 12 followers, 30 following and 5 known friends, the result reads "12 followers · 30
        // following · 5 friends".
        string line = T._("{0} followers · {1} following", followers, following);
        int friends = KnownFriendsCount();
        // A count of 0 is still appended; only the unknown value -1 drops the friends part.
        if (friends >= 0) line += " · " + T._("{0} friends", friends);
        return line;
    }

    /// <summary>Full-screen layout: header with back button, action chips, the
    ///  Spot / Showcases / Contacts tabs, the showcase scope row, and the body with
    ///  the contact columns next to the Spot host.</summary>
    private void MountScreen()
    {
        // MountRoot clears the root first, so mounting again rebuilds the whole tree.
        MountRoot(true);

        sheet = UITK.E("sheet gp-sheet msg-sheet comm-screen");
        sheet.AddToClassList("comm-screen--land");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head fs-header");
        // Touch-first platforms get an extra mobile class; the button runs HandleBack, which also
        // returns home.
        head.Add(UITK.Btn((UITK.TouchFirst ? "fs-back back-gold comm-back--mob" : "fs-back back-gold"), "‹", HandleBack));
        var t = UITK.E(null); t.style.flexGrow = 1;
        t.Add(UITK.L("h3", T._("Community")));
        // Starts as the generic sub line; the Spot wall receives this label and ShowSpotTab
        // restores the text when leaving The Spot.
        headSub = UITK.L("sub", ScreenSub);
        t.Add(headSub);
        head.Add(t);
        sheet.Add(head);

        // Tabs — Spot first.
        tabsRow = UITK.E("chat-tabs msg-tabs");
        // Tab reads presenter.CurTab, so the presenter has to exist before mounting; Awake creates
        // it before Start calls Build.
        tabsRow.Add(Tab("spot", T._("The Spot")));
        tabsRow.Add(Tab("showcases", T._("Showcases")));
        tabsRow.Add(Tab("contacts", T._("Contacts")));
        // The action chips are added before the tab strip, so they sit above it.
        sheet.Add(ChipStrip(BuildActionChips()));
        var tabsStrip = ChipStrip(tabsRow);
        tabsStrip.AddToClassList("comm-tabs-strip");
        sheet.Add(tabsStrip);
        // Showcases only: All / Club / Friends, hidden while any other tab is shown.
        scopeStrip = ChipStrip(BuildScopeChips());
        scopeStrip.style.display = DisplayStyle.None;
        sheet.Add(scopeStrip);

        // The site head goes inside the scroll ahead of body, so the head scrolls away with the
        // list.
        scroll = NewListScroll();
        scroll.Add(BuildSiteHead());
        body = UITK.E(null);
        scroll.Add(body);
        // Each scroll movement checks whether the list is near its end.
        scroll.verticalScroller.valueChanged += _ => MaybeAutoLoad();

        // Holds the column row, which contains the list scroll, next to the Spot host; ShowSpotTab
        // and SyncSiteTabs decide which of them shows.
        content = UITK.E("comm-body");
        // BuildSiteCols parents the list scroll inside the column row; here, unlike in MountSheet,
        // the scroll is not added to the sheet directly.
        content.Add(BuildSiteCols(scroll));
        // The Spot tab's own host, hidden until the tab is picked.
        spotHost = UITK.E("comm-body");
        spotHost.style.display = DisplayStyle.None;
        content.Add(spotHost);
        sheet.Add(content);
        UITK.ClearDock(content);
        UITK.EnableDragScroll(scroll);
    }

    /// <summary>The list's vertical scroll view, scrollers hidden, content tagged
    ///  `sheet-content`.</summary>
    private ScrollView NewListScroll()
    {
        // A grow of 1 with a minimum height of 0 lets the scroll view shrink inside its flex
        // parent and scroll, instead of stretching to its content.
        var sc = new ScrollView(ScrollViewMode.Vertical)
        {
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            style = { flexGrow = 1f, minHeight = 0f },
        };
        sc.contentContainer.AddToClassList("sheet-content");
        return sc;
    }

    private void MountSheet()
    {
        // The sheet layout builds no site head, side column, scope strip or Spot host, so those
        // fields stay null and the methods that null-check them do nothing here.
        MountRoot(false);

        // Tapping the dimmed backdrop closes the sheet.
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        var t = UITK.E(null); t.style.flexGrow = 1;
        t.Add(UITK.L("h3", T._("Community")));
        // Fixed sub line; ShowSpotTab never runs its text changes here because spotHost is null.
        headSub = UITK.L("sub", T._("Followers · Following · Newcomers"));
        t.Add(headSub);
        head.Add(t);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        // The phone tabs are only Followers, Following and Newcomers.
        tabsRow = UITK.E("chat-tabs msg-tabs");
        tabsRow.Add(Tab("followers", T._("Followers")));
        tabsRow.Add(Tab("following", T._("Following")));
        tabsRow.Add(Tab("newcomers", T._("Newcomers")));
        sheet.Add(tabsRow);

        scroll = NewListScroll();
        body = UITK.E(null);
        scroll.Add(body);
        scroll.verticalScroller.valueChanged += _ => MaybeAutoLoad();
        // Hide is passed as the callback of the sheet's swipe handling.
        UITK.EnableSheetSwipe(scroll, sheet, Hide);
        sheet.Add(scroll);
        root.Add(sheet);
    }

    /// <summary>
    /// Order matters: the presenter's caps read composition.WebLight, so the composition is created
    /// first, and the Changed handler is attached only after the presenter exists.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        // Showcase tiles are drawn on this stage; BuildShowcaseExpansion falls back to flat tiles
        // when it is unavailable.
        stage3D = new Card3DStage(this, cardPrefab3D, 27000f, "CommunityShowcase") { SlabIle = true, SlabAroundCard = true };
        composition = CreateComposition(UiPlatforms.Current());
        // The data and navigation adapters keep a reference to this view, so they read its body
        // and presenter directly.
        presenter = new CommunityHubPresenter(new CommunityData(this), new CommunityNavigation(this), new CommunityHubCaps { WebLight = composition.WebLight });
        presenter.Changed += OnPresenterChanged;
    }

    /// <summary>
    /// Chooses the composition for the current platform and hands it this view as host.
    /// </summary>
    private ICommunityUITKViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<ICommunityUITKViewCompositionHost, ICommunityUITKViewComposition>(p, this);

    /// <summary>Builds once the document's root is reachable.</summary>
    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    private void Build()
    {
        // Root is set before Mount, because every mount method clears and styles it.
        root = document.rootVisualElement;
        composition.Mount();
        // An empty RectTransform object under this component, kept with its local placement.
        var lp = new GameObject("CommLoaders", typeof(RectTransform));
        lp.transform.SetParent(transform, false);
        loadersParent = lp.transform;   // shared by every card scene in this view
        // Set last, so Changed events raised while mounting are ignored until the tree is
        // complete.
        built = true;
    }

    // ─────────────────────────────────────────────────────────── card zoom

    /// <summary>Card detail for a showcase card.</summary>
    private void ShowCardInfos(Card card, int level, string state)
        => InfoCardView.Instance.ShowCardInfos(card, "#infos", level, state, false);

    /// <summary>Friends count for the header line, or -1 while not yet known (the caller
    ///  then hides the figure).</summary>
    private static int KnownFriendsCount()
        => SpotMng.Instance != null ? SpotMng.Instance.FriendsCount : -1;

    /// <summary>Points the dock at the given tab, or back to the current view.</summary>
    private static void PointDock(string tab)
    {
        // A null tab sends the dock back to the home scene's current view; without a home scene or
        // dock nothing happens.
        if (HomeScene.Instance != null && HomeScene.Instance.DockView != null)
            HomeScene.Instance.DockView.SetActiveTab(tab ?? HomeScene.Instance.CurrentView);
    }

    /// <summary>Returns to the home view.</summary>
    private static void GoHome()
    {
        // The false argument is passed to OnHome here, while LeaveToHome passes true.
        if (HomeScene.Instance != null) HomeScene.Instance.OnHome(false);
    }

    /// <summary>The owned collection card for an id, or null.</summary>
    private static Card ResolveCollectionCard(int id)
    {
        Card card;
        // Cards the player does not own resolve to null, and BuildShowcaseExpansion skips those
        // items.
        return CardsDB.Instance.CollectionCards != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out card)
            ? card : null;
    }

    /// <summary>Mounts the live Spot wall into the given host.</summary>
    private static bool MountSpotWall(VisualElement host, Label sub, out ScrollView wall)
    {
        // The out value must be assigned before the early return.
        wall = null;
        if (SpotUITKView.Instance == null) return false;   // no wall → keep the host empty
        // The wall is mounted on every switch to The Spot and takes headSub for its own sub line.
        wall = SpotUITKView.Instance.MountWall(host, sub);
        return true;
    }

    /// <summary>Closes the Spot wall's comments if they are open.</summary>
    private static bool CloseSpotCommentsHost() => SpotUITKView.Instance != null
        && SpotUITKView.Instance.CloseCommentsIfOpen();

    /// <summary>
    /// RegisterBackKey checks this first, because RegisterKey does not check for a missing manager.
    /// </summary>
    private static bool KeysAvailable => KeyboardMng.Instance != null;

    private static void RegisterKey(KeyboardActionClass key) => KeyboardMng.Instance.RegisterAction(key);

    private static void UnregisterKey(KeyboardActionClass key)
    {
        // Returns quietly when the keyboard manager is gone.
        if (KeyboardMng.Instance != null) KeyboardMng.Instance.UnregisterAction(key);
    }

    // ─────────────────────────────────────────── site head + side column ─────
    //  The contact chrome: a stats row, tab chips with counts, the search +
    //  sort row, the active filter chip, and a side column with the network rows,
    //  an invite box, new citizens and suggestions.

    /// <summary>Stats, contact tab chips, search field, sort toggle and the filter row.</summary>
    private VisualElement BuildSiteHead()
    {
        // Built only by MountScreen, so siteHead, siteStats and siteFilterRow exist only in the
        // screen layout.
        siteHead = UITK.E("cms-head");
        siteStats = UITK.E("cms-stats");
        siteHead.Add(siteStats);
        var panel = UITK.E("cms-panel");
        var tabs = UITK.E("cms-tabs");
        // Seven tabs; SiteTab also records each count badge under the same key.
        tabs.Add(SiteTab("friends", T._("Friends")));
        tabs.Add(SiteTab("followers", T._("Followers")));
        tabs.Add(SiteTab("following", T._("Following")));
        tabs.Add(SiteTab("suggestions", T._("Suggestions")));
        tabs.Add(SiteTab("newcomers", T._("Newcomers")));
        tabs.Add(SiteTab("blacklist", T._("Blacklist")));
        tabs.Add(SiteTab("mutes", T._("Muted emotes")));
        panel.Add(tabs);

        var tools = UITK.E("cms-tools");
        var search = UITK.E("search cms-search");
        search.Add(UITK.L("", "\uf002"));
        // Seeded from presenter.Query so a rebuilt head keeps the search. isDelayed false makes
        // each keystroke raise a value change.
        var field = new TextField { value = presenter.Query, isDelayed = false };
        field.style.flexGrow = 1f;
        var ph = UITK.L("search-ph", T._("Search a player"));
        // The placeholder ignores pointer picking, so taps fall through to the text field under
        // it.
        ph.pickingMode = PickingMode.Ignore;
        field.Add(ph);
        // On every edit the placeholder shows only while the text is empty, and the query goes to
        // the presenter.
        field.RegisterValueChangedCallback(e =>
        {
            ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            presenter.SetQuery(e.newValue);
        });
        search.Add(field);
        tools.Add(search);

        var sort = UITK.E("cms-sort");
        siteSortLbl = UITK.L("cms-sort-t", "");
        sort.Add(siteSortLbl);
        sort.Add(UITK.L("fas cms-sort-ic", "\uf078"));
        // The presenter handles the choice; the resulting Sort change later updates the label
        // through SyncSiteSort.
        UITK.OnClick(sort, presenter.PickSort);
        tools.Add(sort);
        panel.Add(tools);
        // Fills the label once at build time, before any Sort change arrives.
        SyncSiteSort();

        siteFilterRow = UITK.E("cms-filter");
        // Hidden until a network filter is applied; SyncSiteFilterRow owns its visibility.
        siteFilterRow.style.display = DisplayStyle.None;
        panel.Add(siteFilterRow);
        siteHead.Add(panel);
        return siteHead;
    }

    /// <summary>The list scroll next to the side column.</summary>
    private VisualElement BuildSiteCols(ScrollView main)
    {
        siteCols = UITK.E("cms-cols");
        // The list scroll gets the main-column class and becomes the first child of the column
        // row.
        main.AddToClassList("cms-main");
        siteCols.Add(main);
        // The side column scrolls on its own, with hidden scrollers and drag scrolling.
        var side = new ScrollView(ScrollViewMode.Vertical);
        side.AddToClassList("cms-side");
        side.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        side.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        UITK.EnableDragScroll(side);
        siteSide = side;
        siteCols.Add(side);
        return siteCols;
    }

    /// <summary>Presenter hook: the current sort choice, translated.</summary>
    private void SyncSiteSort()
    {
        // The label matches the order of the options in ChooseSort: online first, then
        // alphabetical.
        if (siteSortLbl != null)
            siteSortLbl.text = presenter.Alpha ? T._("Alphabetical order") : T._("Online first");
    }

    /// <summary>Opens the contact grid of a network row in a modal; the list keeps
    ///  loading pages while the reader scrolls.</summary>
    private void OpenNetworkModal(string title)
    {
        // While this is non-null the modal counts as open, and every Tab or List change re-renders
        // it through RefreshNetworkModal.
        netModalList = UITK.E("cms-netmodal");
        SiteModal.Show(title, netModalList);
        // The handler is attached to the modal's scroll view only once, even when the same scroll
        // view is reused for later modals; the userData tag records that.
        var sc = netModalList.GetFirstAncestorOfType<ScrollView>();
        if (sc != null && sc.userData as string != "cms-netmodal")
        {
            sc.userData = "cms-netmodal";
            // Within 300 pixels of the end of the modal's scroll range, more contacts are
            // requested, but only while the modal list is still attached.
            sc.verticalScroller.valueChanged += v =>
            {
                if (netModalList != null && netModalList.panel != null
                    && v >= sc.verticalScroller.highValue - 300f) presenter.TopUp();
            };
        }
        RefreshNetworkModal();
    }

    /// <summary>Re-renders the open modal's grid; forgets the modal once it is closed.</summary>
    private void RefreshNetworkModal()
    {
        if (netModalList == null) return;
        // A detached list or a closed modal clears the field, so later changes stop rendering into
        // it.
        if (netModalList.panel == null || !SiteModal.IsOpen) { netModalList = null; return; }
        netModalList.Clear();
        // The same visible contacts as the main grid, plus whether another page is loading.
        List<Player> people = presenter.VisibleContacts(out bool loading);
        // The "No player matches" note is shown only when nothing is loading; while loading, an
        // empty grid with the "…" row follows.
        if (people.Count == 0 && !loading)
        { netModalList.Add(UITK.L("empty-note muted", T._("No player matches"))); return; }
        // When the presenter asks for more, the request is scheduled once through UITK.Once, not
        // made during this render.
        if (presenter.ShouldTopUp(people.Count))
            UITK.Once(netModalList, presenter.TopUp, 16);
        var grid = UITK.E("cms-grid");
        foreach (var p in people) grid.Add(SiteCard(p));
        netModalList.Add(grid);
        // The loading row goes after the grid, so new pages appear above it.
        if (loading) netModalList.Add(Loading());
    }

    private VisualElement SiteTab(string key, string label)
    {
        var chip = UITK.E("chip cms-tab");
        chip.style.flexShrink = 0;
        var l = UITK.L("chip-lbl", label);
        l.style.whiteSpace = WhiteSpace.NoWrap;
        chip.Add(l);
        // Count badge, hidden until the tab has a fetched count above zero.
        var count = UITK.L("cms-tab-n", "");
        // Hidden at first; SetSiteCount shows it once a count above zero arrives.
        count.style.display = DisplayStyle.None;
        chip.Add(count);
        siteTabCounts[key] = count;
        // Picking a contact tab goes through SelectContactTab, not SelectTab.
        UITK.OnClick(chip, () => presenter.SelectContactTab(key));
        siteTabChips[key] = chip;
        return chip;
    }

    /// <summary>Tab highlight + the contact-only head and side column, one pass after
    ///  every tab change.</summary>
    private void SyncSiteTabs(string key)
    {
        // Decides whether the contact-only chrome shows for this key.
        bool contacts = CommunityHubPresenter.IsContactTab(key);
        // The top "Contacts" chip stays lit for every contact sub-tab.
        if (tabChips.TryGetValue("contacts", out var agg)) agg.EnableInClassList("act", contacts);
        foreach (var kv in siteTabChips) kv.Value.EnableInClassList("act", kv.Key == key);
        // Head and side column show only on contact tabs; the column row hides only on The Spot.
        // On "showcases", for example, the columns stay visible with the side column hidden.
        if (siteHead != null) siteHead.style.display = contacts ? DisplayStyle.Flex : DisplayStyle.None;
        if (siteSide != null) siteSide.style.display = contacts ? DisplayStyle.Flex : DisplayStyle.None;
        if (siteCols != null) siteCols.style.display = key == "spot" ? DisplayStyle.None : DisplayStyle.Flex;
        // Tab changes can clear or change the filter, so the filter chip is redrawn here too.
        SyncSiteFilterRow();
    }

    /// <summary>The contact tabs' render; false elsewhere so RenderList
    ///  draws the tab's own list.</summary>
    private bool SiteRenderList()
    {
        string tab = presenter.CurTab;
        // Returning false lets RenderList draw The Spot or Showcases tab its own way.
        if (!CommunityHubPresenter.IsContactTab(tab)) return false;
        SyncSiteFilterRow();
        // Newcomers has its own layout with the welcome option and arrival rows.
        if (tab == "newcomers") { RenderSiteNewcomers(); return true; }
        List<Player> people = presenter.VisibleContacts(out bool loading);
        // The tab's description line.
        string note = CommunityHubPresenter.NoteKey(tab);
        // The note label is always added, blank when the tab has no note key.
        body.Add(UITK.L("cms-note", string.IsNullOrEmpty(note) ? "" : T._(note)));
        if (people.Count == 0 && !loading)
        { body.Add(UITK.L("empty-note muted", presenter.Narrowed ? T._("No player matches") : T._(CommunityHubPresenter.EmptyKey(tab)))); return true; }
        // Extra pages are requested one frame later when the presenter judges the visible count
        // too small.
        if (presenter.ShouldTopUp(people.Count))
            UITK.Once(body, presenter.TopUp, 16);
        var grid = UITK.E("cms-grid");
        foreach (var p in people) grid.Add(SiteCard(p));
        body.Add(grid);
        if (loading) body.Add(Loading());
        return true;
    }

    /// <summary>One contact tile:
    ///   - avatar + online dot;
    ///   - name + cert badge + subtitle (online, club, or grade · level; "Promoted" when it applies);
    ///   - per-tab actions;
    ///  Tap opens the profile.</summary>
    private VisualElement SiteCard(Player p)
    {
        var card = UITK.E("cms-card");
        var av = UITK.E("cms-av");
        av.Add(CachedAvatar(p));
        // The dot appears only when presence is known; the "on" class marks online players.
        if (p.HasPresence) av.Add(UITK.E(p.IsOnline ? "cms-pdot on" : "cms-pdot"));
        card.Add(av);
        var mid = UITK.E("cms-mid");
        var nr = UITK.E("cms-nrow");
        nr.Add(UITK.L("cms-name komik", p.Name));
        var cert = UITK.CertBadge(p, "nm-cert");
        if (cert != null) nr.Add(cert);
        mid.Add(nr);
        bool onl = p.HasPresence && p.IsOnline;
        // Online players show "Online"; others show their club name, or else grade and level such
        // as "Grade · Lv.7".
        string sub = onl
            ? T._("Online")
            : (p.Club != null ? p.Club.Name : p.Grade + " · " + T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber)));
        // The promoted mark overrides every other subtitle, even "Online".
        if (presenter.PromotedSub(p)) sub = T._("Promoted");
        // The online class follows presence, even when the text became "Promoted".
        mid.Add(UITK.L(onl ? "cms-sub on" : "cms-sub", sub));
        card.Add(mid);
        var acts = UITK.E("cms-acts");
        AddSiteCardActions(p, acts);
        card.Add(acts);
        // Tapping anywhere else on the tile opens the profile; the action buttons stop their own
        // clicks.
        UITK.OnClick(card, () => presenter.ShowProfile(p));
        return card;
    }

    private void AddSiteCardActions(Player p, VisualElement acts)
    {
        // Newcomers and any unlisted tab get no action buttons.
        switch (presenter.CurTab)
        {
            case "friends":
                acts.Add(SitePin(p));
                break;
            case "followers": case "suggestions":
                acts.Add(SiteFollowBtn(p));
                break;
            case "following":
                // Following gets both the follow toggle and the pin.
                acts.Add(SiteFollowBtn(p));
                acts.Add(SitePin(p));
                break;
            case "blacklist":
                acts.Add(SiteCardBtn(T._("Remove"), "", () => presenter.RemoveFromBlacklist(p)));
                break;
            case "mutes":
                acts.Add(SiteCardBtn(T._("Unmute"), "", () => presenter.Unmute(p)));
                break;
        }
    }

    /// <summary>A small row button; it stops its own click from bubbling so it
    ///  never doubles as a row tap.</summary>
    private static Label SiteCardBtn(string text, string kind, System.Action onClick)
    {
        var b = UITK.L("cms-btn " + kind, text);
        // Stopping propagation keeps the tile's own click from opening the profile as well.
        b.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); onClick(); });
        return b;
    }

    private Label SiteFollowBtn(Player p)
    {
        // Declared before Refresh so the local function can capture the button before it exists.
        Label b = null;
        void Refresh()
        {
            // Followed shows "Followed"; a player who follows you but is not followed back shows
            // "Follow back"; anyone else shows "Follow".
            b.text = p.Followed ? T._("Followed") : (p.Following ? T._("Follow back") : T._("Follow"));
            b.EnableInClassList("go", !p.Followed);
        }
        // The presenter calls Refresh when the toggle completes, so the label reflects the result,
        // not the tap.
        b = SiteCardBtn("", "", () => presenter.ToggleFollow(p, Refresh));
        // Sets the starting text and class before the button is first drawn.
        Refresh();
        return b;
    }

    /// <summary>The pin toggle: a pin icon, marked "on" when pinned.</summary>
    private Label SitePin(Player p)
    {
        var pin = UITK.L("fas cms-pin", "\uf08d");
        // Reflects the pin state at render time; a pin toggle relies on a later redraw to update
        // it.
        pin.EnableInClassList("on", presenter.IsPinned(p));
        pin.RegisterCallback<ClickEvent>(e =>
        {
            e.StopPropagation();   // never also opens the row
            presenter.TogglePin(p);
        });
        return pin;
    }

    /// <summary>Newcomers: the welcome-toast option followed by one row per arrival.</summary>
    private void RenderSiteNewcomers()
    {
        // The welcome option is shown even when there are no arrivals.
        body.Add(WelcomeToastOption());
        // The empty check uses all arrivals, while the rows come from VisibleArrivals.
        if (presenter.Arrivals.Count == 0)
        { body.Add(UITK.L("empty-note muted", T._("No newcomer right now"))); return; }
        var list = UITK.E("cms-nlist");
        foreach (var a in presenter.VisibleArrivals())
            list.Add(NewcomerRow(a));
        body.Add(list);
    }

    /// <summary>Top stat tiles, then the tab chip counts.</summary>
    private void RenderSiteStats()
    {
        // Null in the sheet layout, so stats are drawn only on screen.
        if (siteStats == null) return;
        siteStats.Clear();
        siteStats.Add(SiteStat(presenter.StatFriends, T._("friends")));
        siteStats.Add(SiteStat(presenter.StatFriendsOnline, T._("friends online")));
        siteStats.Add(SiteStat(presenter.StatFollowers, T._("followers")));
        siteStats.Add(SiteStat(presenter.StatFollowing, T._("following")));
        // Each counted tab badge is refreshed along with the tiles.
        foreach (var key in CountedTabs) SetSiteCount(key, presenter.TabCount(key));
    }

    private static VisualElement SiteStat(int value, string label)
    {
        var box = UITK.E("cms-stat");
        // Negative values mean the figure is still unknown and show as "…".
        box.Add(UITK.L("cms-stat-n komik", value >= 0 ? BradaRio.GetCleanNumber(value) : "…"));
        box.Add(UITK.L("cms-stat-k", label));
        return box;
    }

    /// <summary>The tab counter: hidden at 0 or while unknown.</summary>
    private void SetSiteCount(string key, int n)
    {
        // Keys with no badge, such as a tab never built, are ignored.
        if (!siteTabCounts.TryGetValue(key, out var lbl)) return;
        lbl.text = n >= 0 ? n.ToString() : "";
        // -1 clears the text and hides the badge; 0 sets "0" but still hides it; 7 shows "7".
        lbl.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>Active network-filter chip above the grid: the row is hidden while no
    ///  filter is applied, and tapping the chip clears the filter.</summary>
    private void SyncSiteFilterRow()
    {
        if (siteFilterRow == null) return;
        siteFilterRow.Clear();
        // NetworkFilter.None means no filter chip.
        bool on = presenter.Filter != NetworkFilter.None;
        siteFilterRow.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on) return;
        var chip = UITK.E("chip act cms-fchip");
        chip.Add(UITK.L("chip-lbl", T._(presenter.FilterLabelKey) + "  ✕"));
        // Tapping the chip clears the filter and redraws the list.
        UITK.OnClick(chip, presenter.ClearFilterAndRender);
        siteFilterRow.Add(chip);
    }

    /// <summary>The side column: a "Your network" box, an invite box, a "New
    ///  citizens" box with the latest arrivals, and a "Suggestions" box.</summary>
    private void RenderSiteSide()
    {
        // The side column is rebuilt from scratch on every Side change.
        if (siteSide == null) return;
        siteSide.Clear();
        siteSide.Add(SiteNetworkBox());
        siteSide.Add(SiteInviteBox());

        var newcomers = SiteBox(T._("New citizens"));
        siteSide.Add(newcomers);
        // A null list means arrivals are still loading; an empty list means there are none.
        if (presenter.SideArrivals == null) newcomers.Add(Loading());
        else
        {
            newcomers.Add(WelcomeToastOption());
            if (presenter.SideArrivals.Count == 0)
                newcomers.Add(UITK.L("empty-note muted", T._("No newcomer right now")));
            else
            {
                // At most three arrivals are shown, followed by a "See more" button that opens the
                // full list.
                foreach (var a in presenter.SideArrivals.Take(3)) newcomers.Add(NewcomerRow(a));
                newcomers.Add(SiteMoreBtn(T._("See more"), presenter.SeeAllNewcomers));
            }
        }

        var sugg = SiteBox(T._("Suggestions"));
        siteSide.Add(sugg);
        var list = presenter.SideSuggestions;
        // Returning early is safe here because suggestions is the last box in the column.
        if (list == null) { sugg.Add(Loading()); return; }
        if (list.Count == 0)
        { sugg.Add(UITK.L("empty-note muted", T._("No suggestion for now"))); return; }
        // At most three suggestions, then a button that shows all of them.
        foreach (var p in list.Take(3)) sugg.Add(SideSuggestion(p));
        sugg.Add(SiteMoreBtn(T._("See all suggestions"), presenter.SeeAllSuggestions));
    }

    private static VisualElement SiteBox(string title)
    {
        var box = UITK.E("cms-box");
        box.Add(UITK.L("cms-box-t komik", title));
        return box;
    }

    /// <summary>The primary pill with the CTA sweep.</summary>
    private static VisualElement SiteMoreBtn(string text, System.Action onClick)
    {
        var b = UITK.Btn("btn primary cms-more komik", text, onClick);
        // Adds the sweep effect to the button; PlayerRow registers its follow button the same way.
        CtaSweep.Register(b);
        return b;
    }

    /// <summary>Each network row applies its filter; in modal mode it opens the
    ///  grid in a modal, otherwise it scrolls the list back to the top.</summary>
    private VisualElement SiteNetworkBox()
    {
        var box = SiteBox(T._("Your network"));
        foreach (var r in presenter.NetworkRows())
        {
            // The row is copied into a local so each click handler uses its own row.
            var row = r;
            box.Add(SiteNetRow(T._(row.LabelKey), row.Value, () =>
            {
                // The filter is applied first, so the modal or the scrolled list shows the
                // filtered contacts.
                presenter.ApplyFilter(row);
                // NetworkInModal comes from the composition; without it the main list is scrolled
                // back to its top.
                if (composition.NetworkInModal) OpenNetworkModal(T._(row.LabelKey));
                else scroll.scrollOffset = Vector2.zero;
            }));
        }
        return box;
    }

    private static VisualElement SiteNetRow(string label, int value, System.Action onClick)
    {
        var row = UITK.E("cms-net");
        row.Add(UITK.L("cms-net-t", label));
        // Same unknown-value rule as the stat tiles: negative shows "…".
        row.Add(UITK.L("cms-net-n komik", value >= 0 ? BradaRio.GetCleanNumber(value) : "…"));
        row.Add(UITK.L("fas cms-net-ic", "\uf054"));
        UITK.OnClick(row, onClick);
        return row;
    }

    /// <summary>The side column's invite box: the invite link with a copy button, and
    ///  share buttons for WhatsApp / Telegram / X / Facebook / e-mail / Discord. Empty
    ///  when there is no invite link.</summary>
    private VisualElement SiteInviteBox()
    {
        var box = SiteBox(T._("Invite your friends"));
        var link = presenter.InviteLink;
        // With no invite link the box keeps only its title.
        if (link == null) return box;
        box.Add(UITK.L("cms-box-d", T._("Your link ties them to you: you become friends from their very first day.")));
        var copyRow = UITK.E("cms-link");
        copyRow.Add(UITK.L("cms-link-t", link));
        copyRow.Add(SiteMoreBtn(T._("Copy"), presenter.CopyInvite));
        box.Add(copyRow);
        string msg = T._("Join me on DalraRix!");
        // Data-escaping makes spaces, ampersands and other reserved characters in the link and
        // message safe inside query strings. enc is the link alone; encMsg is the message, a
        // space, then the link.
        string enc = Uri.EscapeDataString(link), encMsg = Uri.EscapeDataString(msg + " " + link);
        var shares = UITK.E("cms-share");
        // Each share button builds a share address with the escaped link or text and hands it to
        // presenter.OpenShare.
        shares.Add(ShareBtn("\uf232", "WhatsApp", () => presenter.OpenShare("https://wa.me/?text=" + encMsg)));
        shares.Add(ShareBtn("\uf2c6", "Telegram", () => presenter.OpenShare("https://t.me/share/url?url=" + enc + "&text=" + Uri.EscapeDataString(msg))));
        shares.Add(ShareBtn("\ue61b", "X", () => presenter.OpenShare("https://twitter.com/intent/tweet?url=" + enc + "&text=" + Uri.EscapeDataString(msg))));
        shares.Add(ShareBtn("\uf09a", "Facebook", () => presenter.OpenShare("https://www.facebook.com/sharer/sharer.php?u=" + enc)));
        // The e-mail button uses a mailto address with the message as subject and the link as
        // body, opened through OpenMail.
        shares.Add(ShareBtn("\uf0e0", T._("E-mail"), () => presenter.OpenMail("mailto:?subject=" + Uri.EscapeDataString(msg) + "&body=" + enc)));
        // Discord has no share URL: copy the link instead.
        shares.Add(ShareBtn("\uf392", "Discord", presenter.CopyInvite));
        box.Add(shares);
        return box;
    }

    private static VisualElement ShareBtn(string glyph, string label, System.Action onClick)
    {
        // The glyph label uses the "fab" class, unlike the "fas" and "far" icons elsewhere.
        var b = UITK.E("cms-sh");
        b.Add(UITK.L("fab cms-sh-ic", glyph));
        b.Add(UITK.L("cms-sh-t", label));
        UITK.OnClick(b, onClick);
        return b;
    }

    /// <summary>A suggestion row in the side box: avatar + name + subtitle + a follow
    ///  button; tap opens the profile.</summary>
    private VisualElement SideSuggestion(Player p)
    {
        var row = UITK.E("cms-srow");
        var av = UITK.E("cms-av sm");
        // The same cached avatar and presence dot as the contact tiles, in the small size.
        av.Add(CachedAvatar(p));
        if (p.HasPresence) av.Add(UITK.E(p.IsOnline ? "cms-pdot on" : "cms-pdot"));
        row.Add(av);
        var mid = UITK.E("cms-mid");
        mid.Add(UITK.L("cms-name komik", p.Name));
        // The Promoted tag, else the club name when there is one, else the grade.
        mid.Add(UITK.L("cms-sub", presenter.IsPromoted(p) ? T._("Promoted") : (p.Club != null ? p.Club.Name : p.Grade)));
        row.Add(mid);
        // Reuses the contact tile's follow button, so the label rules are the same.
        row.Add(SiteFollowBtn(p));
        UITK.OnClick(row, () => presenter.ShowProfile(p));
        return row;
    }

    private VisualElement NewcomerRow(WelcomeHandler.WelcomeArrival a)
    {
        // Avatar + online dot, flag + name, arrival time, then a Wave button
        // (or the "Waved" mark).
        var row = UITK.E("cms-srow");
        // Arrivals carry no Player, so they get the default avatar; the dot shows only when
        // presence is known.
        var av = UITK.E("cms-av sm"); av.Add(UITK.Avatar(null)); if (a.HasPresence) av.Add(UITK.E(a.IsOnline ? "cms-pdot on" : "cms-pdot")); row.Add(av);
        var mid = UITK.E("cms-mid");
        var r = UITK.E("cms-nrow");
        // The flag is added only when the locale maps to a country code.
        string cc = LocaleCountry(a.Locale);
        if (!string.IsNullOrEmpty(cc)) r.Add(UITK.Flag(cc, "cms-flag"));
        r.Add(UITK.L("cms-name komik", a.Name));
        mid.Add(r);
        // Unix seconds converted to local time; a time of zero or less shows no time line. An
        // arrival today at 09:30 reads "today at 09:30"; an earlier one reads like "14/03 21:05".
        if (a.ArrivalTime > 0)
        {
            var when = DateTimeOffset.FromUnixTimeSeconds(a.ArrivalTime).LocalDateTime;
            mid.Add(UITK.L("cms-sub", when.Date == DateTime.Today ? T._("today at {0}", when.ToString("HH:mm")) : when.ToString("dd/MM HH:mm")));
        }
        row.Add(mid);
        // Waved arrivals get a mark instead of the Wave button.
        if (a.Welcomed) row.Add(UITK.L("cms-waved", "✓ " + T._("Waved")));
        else row.Add(SiteCardBtn(WelcomeHandler.WaveLabel, "go", () => presenter.Wave(a)));
        // The whole row opens the arrival's profile; the Wave button keeps its own handler.
        UITK.OnClick(row, () => presenter.ShowArrivalProfile(a));
        // The row click opens the arrival's profile.
        return row;
    }

    /// <summary>Locale → lowercase two-letter flag code: "en" shows the UK flag,
    ///  "ja"/"zh"/"ko" map to their country codes, other two-letter locales pass through.</summary>
    private static string LocaleCountry(string locale)
    {
        // Null or empty locales yield no flag.
        if (string.IsNullOrEmpty(locale)) return null;
        // Comparison is case-insensitive: "EN" gives "gb", "fr" passes through as "fr", and
        // "pt-BR" gives null because it is not two letters long.
        switch (locale.ToLowerInvariant())
        {
            case "en": return "gb";
            case "ja": return "jp";
            case "zh": return "cn";
            case "ko": return "kr";
            default: return locale.Length == 2 ? locale.ToLowerInvariant() : null;
        }
    }

    /// <summary>One avatar element per player, reused across renders until the view closes.</summary>
    private VisualElement CachedAvatar(Player p)
    {
        // Without a player, a fresh default avatar is returned and nothing is cached.
        if (p == null) return UITK.Avatar(null, "da", false);
        // An avatar element can sit in only one parent, so a cached one is detached before it is
        // reused in the new row; while it is still shown elsewhere a fresh one is returned instead.
        if (avatarCache.TryGetValue(p.ID, out var av))
        {
            if (av.panel != null) return UITK.Avatar(p, "da", false);
            av.RemoveFromHierarchy();
            return av;
        }
        // The first request for a player builds and stores the element; later renders reuse it
        // once the earlier rows have left the tree.
        av = UITK.Avatar(p, "da", false);
        avatarCache[p.ID] = av;
        return av;
    }

    private void MountRoot(bool screen)
    {
        // Only the full-screen layout changes the document's sorting order.
        if (screen) document.sortingOrder = 5f;
        // Clearing removes any earlier mount before the new one is built.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        if (screen)
        {
            root.AddToClassList("comm-screen-root");
            UITK.ApplyScreenRoot(root);
        }
        // The root ignores pointer picking while closed so taps reach what lies below; Open
        // switches it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;
    }

    private void MountLandscapeExtras()
    {
        // Landscape only: the list content gets the landscape class and the body loses its bottom
        // margin.
        scroll.contentContainer.AddToClassList("screen-content--land");
        content.style.marginBottom = 0f;
        ApplyRail();
        // Removing the handler before adding it keeps one subscription even if this runs twice;
        // OnDestroy removes it.
        UITK.OnCompactChanged -= ApplyRail;
        UITK.OnCompactChanged += ApplyRail;
    }

    private VisualElement Tab(string key, string label)
    {
        // The starting highlight comes from the presenter; RenderTab moves it later.
        var chip = UITK.E(key == presenter.CurTab ? "chip act" : "chip");
        chip.style.flexShrink = 0;
        var l = UITK.L("chip-lbl", label);
        l.style.whiteSpace = WhiteSpace.NoWrap;
        chip.Add(l);
        UITK.OnClick(chip, () => presenter.SelectTab(key));
        // Stored so RenderTab and SyncSiteTabs can light the chip again.
        tabChips[key] = chip;
        return chip;
    }

    public static void HideIfOpen()
    {
        // Static entry point for other screens; it does nothing when no instance exists.
        if (Instance != null) Instance.Hide();
    }

    public void Show(string tab = null)
    {
        // Calls made before Build are dropped.
        if (!built) return;
        PointDock("CommunityView");
        Telemetry.ScreenView("community_view", null);
        // The presenter may raise Changed during Show, before the sheet opens; those redraws still
        // run because built is already true.
        presenter.Show(tab);
        Open();
    }

    private void OnPresenterChanged(CommunityHubChange c)
    {
        if (!built) return;
        if ((c & CommunityHubChange.ShowcaseExpansion) != 0) SyncShowcaseExpansion();
        if ((c & CommunityHubChange.Tab) != 0) RenderTab();
        if ((c & CommunityHubChange.Scope) != 0) RenderScope();
        if ((c & CommunityHubChange.Stats) != 0) RenderSiteStats();
        if ((c & CommunityHubChange.Side) != 0) RenderSiteSide();
        if ((c & CommunityHubChange.Filter) != 0) SyncSiteFilterRow();
        if ((c & CommunityHubChange.Sort) != 0) SyncSiteSort();
        if ((c & CommunityHubChange.List) != 0) RenderList();
        // The network modal follows both tab switches and list updates.
        if ((c & (CommunityHubChange.Tab | CommunityHubChange.List)) != 0) RefreshNetworkModal();
        // Showcase rows go last, so they are inserted above the loading row that Tab or Scope put
        // in place.
        if ((c & CommunityHubChange.ShowcaseRows) != 0) RenderShowcaseRows();
    }

    private void RenderTab()
    {
        string tab = presenter.CurTab;
        foreach (var kv in tabChips) kv.Value.EnableInClassList("act", kv.Key == tab);
        body.Clear();
        // A placeholder fills body until the List change draws the real content.
        body.Add(Loading());
        // In WebLight mode only the chips and the placeholder change.
        if (presenter.WebLight) return;
        // Any tab switch restarts the showcase list from its first row.
        ResetShowcaseRows();
        if (scopeStrip != null)
            scopeStrip.style.display = tab == "showcases" ? DisplayStyle.Flex : DisplayStyle.None;
        // The Spot swaps the list scroll for the Spot host; other tabs bring the scroll back.
        ShowSpotTab(tab == "spot");
        SyncSiteTabs(tab);
        if (tab == "showcases")
        {
            // Showcases keep a named loading row, so RenderShowcaseRows can insert rows above it.
            body.Clear();
            scLoadingRow = Loading();
            body.Add(scLoadingRow);
        }
    }

    /// <summary>
    /// Sub line restored whenever The Spot is left.
    /// </summary>
    private static string ScreenSub => T._("The Spot · Friends · Followers · Following");

    private void ShowSpotTab(bool on)
    {
        // Null in the sheet layout, where there is no Spot tab.
        if (spotHost == null) return;
        spotHost.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // The Spot host and the list scroll are never shown together.
        scroll.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        if (!on)
        {
            headSub.text = ScreenSub;
            return;
        }
        // Without the Spot view nothing is mounted and the host stays empty.
        if (!MountSpotWall(spotHost, headSub, out spotWallScroll)) return;
        // The wall's content follows the same compact class as the list content.
        if (spotWallScroll != null)
            spotWallScroll.contentContainer.EnableInClassList("screen-content--compact", UITK.IsCompact);
    }

    private VisualElement BuildScopeChips()
    {
        var row = UITK.E("chat-tabs msg-tabs");
        row.Add(ScopeChip("all", T._("All")));
        row.Add(ScopeChip("club", T._("Club")));
        row.Add(ScopeChip("friends", T._("Friends")));
        return row;
    }

    private VisualElement ScopeChip(string scope, string label)
    {
        // The starting highlight comes from presenter.Scope; RenderScope moves it later.
        var chip = UITK.E(scope == presenter.Scope ? "chip act" : "chip");
        chip.style.flexShrink = 0;
        var l = UITK.L("chip-lbl", label);
        l.style.whiteSpace = WhiteSpace.NoWrap;
        chip.Add(l);
        UITK.OnClick(chip, () => presenter.SelectScope(scope));
        scopeChips[scope] = chip;
        return chip;
    }

    private void RenderScope()
    {
        // A scope change restarts the showcase list: chips relit, bookkeeping cleared, and body
        // reduced to the loading row.
        foreach (var kv in scopeChips) kv.Value.EnableInClassList("act", kv.Key == presenter.Scope);
        ResetShowcaseRows();
        body.Clear();
        scLoadingRow = Loading();
        body.Add(scLoadingRow);
    }

    private void ResetShowcaseRows()
    {
        // Only the row bookkeeping is cleared; the open expansion is handled by
        // SyncShowcaseExpansion.
        showcaseRows.Clear();
        showcaseChevrons.Clear();
        scRendered = 0;
        scLoadingRow = null;
    }

    /// <summary>Appends the showcase rows not yet drawn, above the loading row.</summary>
    private void RenderShowcaseRows()
    {
        List<Player> people = presenter.ShowcasePeople;
        // Appends only new entries, so a next page costs no redraw of earlier rows.
        while (scRendered < people.Count)
        {
            Player p = people[scRendered];
            var row = ShowcaseRow(p);
            showcaseRows[p.ID] = row;
            // Rows go just above the loading row while it is in body, and at the end otherwise.
            if (scLoadingRow != null && scLoadingRow.parent == body)
                body.Insert(body.IndexOf(scLoadingRow), row);
            else
                body.Add(row);
            scRendered++;
        }
        UpdateShowcaseTail();
    }

    /// <summary>Keeps the loading row last while more pages may come, loads the next
    ///  page when the list does not fill the viewport, and shows the empty note.</summary>
    private void UpdateShowcaseTail()
    {
        // Busy or more pages left: the loading row must exist and be the last child of body.
        if (presenter.ShowcasesBusy || presenter.ShowcaseHasNext)
        {
            if (scLoadingRow == null) scLoadingRow = Loading();
            // Moved back to the end whenever an insert left it elsewhere.
            if (scLoadingRow.parent != body || body.IndexOf(scLoadingRow) != body.childCount - 1)
            {
                scLoadingRow.RemoveFromHierarchy();
                body.Add(scLoadingRow);
            }
            // When idle with more pages left, a deferred check loads the next page if the content
            // does not fill the viewport. For example, with an 800 px viewport and 1000 px of
            // content, 1000 ≤ 1040, so another page loads; 1100 px would wait for scrolling.
            if (!presenter.ShowcasesBusy && presenter.ShowcaseHasNext)
            {
                UITK.Once(body, () =>
                {
                    // Re-checked inside the callback, since the tab or the loading state may have
                    // changed in the meantime.
                    if (presenter.CurTab != "showcases" || scroll == null || presenter.ShowcasesBusy || !presenter.ShowcaseHasNext) return;
                    if (scroll.contentContainer.layout.height <= scroll.contentViewport.layout.height + 240f)
                        presenter.LoadShowcases();
                }, 16);
            }
            return;
        }
        // No more pages: the loading row goes away, and an empty list gets the note instead.
        if (scLoadingRow != null)
        {
            scLoadingRow.RemoveFromHierarchy();
            scLoadingRow = null;
        }
        if (presenter.ShowcasePeople.Count == 0)
            body.Add(UITK.L("empty-note muted", T._("No showcase to show yet")));
    }

    private VisualElement ShowcaseRow(Player p)
    {
        var row = UITK.E("preset pr-row");
        // Gives the row a navigation key built from the player ID.
        UITK.SetNavKey(row, "showcase:" + p.ID);
        var av = UITK.E(null);
        av.Add(CachedAvatar(p));
        // Tapping the avatar opens the profile and stops the row's expand toggle.
        av.RegisterCallback<ClickEvent>(e =>
        {
            e.StopPropagation();
            presenter.ShowProfile(p);
        });
        row.Add(av);
        var info = UITK.E("pr-b");
        var nameRow = UITK.E("nm-row");
        nameRow.Add(UITK.L("pn komik pr-name", p.Name));
        var cert = UITK.CertBadge(p, null);
        if (cert != null) nameRow.Add(cert);
        info.Add(nameRow);
        // Grade and level, plus " · club" only when the player has a club.
        info.Add(UITK.L("dp", p.Grade + " · " + T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber)) + (p.Club != null ? " · " + p.Club.Name : "")));
        row.Add(info);
        row.Add(UITK.L("pr-tag sc-count", presenter.ShowcaseCount(p.ID)));
        // Your own showcase row has no like toggle; other rows get the presenter's two like values
        // for this player.
        if (!presenter.IsMe(p))
        {
            var like = presenter.ShowcaseLike(p.ID);
            row.Add(ShowcaseTilesUITK.LikeToggle(p.ID, like.Item1, like.Item2));
        }
        // Every row starts closed; MarkShowcaseRow changes the glyph.
        var chev = UITK.L("fa sc-chev", SC_CHEV_SHUT);
        showcaseChevrons[p.ID] = chev;
        row.Add(chev);
        // The tap only asks the presenter; the expansion appears on its ShowcaseExpansion change.
        UITK.OnClick(row, () => presenter.ToggleShowcase(p));
        return row;
    }

    /// <summary>Opens the expanded showcase under its row, closing any other; a
    ///  placeholder stands in until the items arrive.</summary>
    private void SyncShowcaseExpansion()
    {
        int expanded = presenter.Expanded;
        // A collapse, or a different row than the one shown, tears down the current expansion
        // first. For example, with row 7 open and row 9 tapped, row 7 is marked closed, the stage
        // texture released and the expansion removed, and row 9 is then inserted below.
        if (expanded < 0 || expanded != scShownFor)
        {
            if (scShownFor >= 0) MarkShowcaseRow(scShownFor, false);
            scShownFor = -1;
            scPending = false;
            if (stage3D != null) stage3D.ReleaseRT();
            if (scExpansion != null)
            {
                scExpansion.RemoveFromHierarchy();
                scExpansion = null;
            }
        }
        // -1 means nothing is expanded, so teardown is all.
        if (expanded < 0) return;
        List<ShowcaseItem> items = presenter.ExpandedItems;
        if (scShownFor < 0)
        {
            // If the row is not drawn yet, scShownFor stays -1, so a later call can retry.
            if (!showcaseRows.TryGetValue(expanded, out var row)) return;
            scShownFor = expanded;
            MarkShowcaseRow(expanded, true);
            // Items not fetched yet give a "…" placeholder, which the next call replaces.
            scPending = items == null;
            scExpansion = scPending ? UITK.L("empty-note muted", "…") : BuildShowcaseExpansion(items);
            // The expansion sits directly under its row.
            body.Insert(body.IndexOf(row) + 1, scExpansion);
            return;
        }
        // Items arrived for the row already shown: the placeholder is swapped at the same index.
        if (scPending && items != null)
        {
            int at = body.IndexOf(scExpansion);
            scExpansion.RemoveFromHierarchy();
            scExpansion = BuildShowcaseExpansion(items);
            scPending = false;
            body.Insert(at, scExpansion);
        }
    }

    private void MarkShowcaseRow(int playerID, bool open)
    {
        // Either lookup may miss, for example after a reset, and is then skipped.
        if (showcaseRows.TryGetValue(playerID, out var row)) row.EnableInClassList("open", open);
        if (showcaseChevrons.TryGetValue(playerID, out var chev)) chev.text = open ? SC_CHEV_OPEN : SC_CHEV_SHUT;
    }

    /// <summary>The showcase's cards on the 3D stage in rows of three (stickers as
    ///  pictures on a pedestal); flat tiles when the stage is unavailable.</summary>
    private VisualElement BuildShowcaseExpansion(List<ShowcaseItem> items)
    {
        var exp = UITK.E("preset-exp");
        if (stage3D == null || !stage3D.Available)
        {
            // Flat tiles without a per-card builder; the null is cast to pick the overload that
            // takes that delegate type.
            exp.Add(ShowcaseTilesUITK.Tiles(items, (Func<Card, int, string, VisualElement>)null));
            return exp;
        }
        // Attaches the stage's render layer to the expansion before any cells are added.
        stage3D.EnsureLayer(exp, 0, "card3d-rt");
        var grid = UITK.E("cgrid");
        UITK.CardRowsOfThree(grid);
        // Items are placed in their Index order, not in arrival order.
        foreach (var item in items.OrderBy(i => i.Index))
        {
            var data = (Dictionary<string, object>)item.ItemData;
            // A missing idType or id reads as 0, and a null ItemData reads as all defaults.
            int idType = data != null && data.TryGetValue("idType", out var rawType) ? Convert.ToInt32(rawType) : 0;
            int id = data != null && data.ContainsKey("id") ? Convert.ToInt32(data["id"]) : 0;
            var cell = UITK.E("cc-sc cc-sc--ped");
            UITK.Card3D.DriveCellHeight(cell);
            // Type 2 is drawn as a picture on a pedestal; every other type is looked up as a
            // collection card.
            if (idType == 2)
            {
                var simg = UITK.E("stk-img");
                simg.style.flexGrow = 1f;
                simg.style.width = Length.Percent(100f);
                simg.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                // The picture address is fetched asynchronously and then loaded into the image
                // element.
                ShowcaseTilesUITK.StickerPictureURL(id, url => LoadRemote(url, simg));
                cell.Add(simg);
                ShowcaseTilesUITK.StickerPedestal(cell, simg);
            }
            else
            {
                Card card = ResolveCollectionCard(id);
                // Cards not found in the collection are skipped, so the grid can hold fewer cells
                // than items.
                if (card == null) continue;
                int level = data != null && data.ContainsKey("level") ? Convert.ToInt32(data["level"]) : card.LevelMax;
                // A missing level, or one of 0 or less, falls back to the card's maximum level.
                if (level <= 0) level = card.LevelMax;
                string state = data != null && data.ContainsKey("state") ? Convert.ToString(data["state"]) : "";
                // Missing state becomes an empty string and a missing serial becomes 0.
                int serial = data != null && data.ContainsKey("serial") ? Convert.ToInt32(data["serial"]) : 0;
                cell.AddToClassList("cc-sc-3d");
                stage3D.Add(cell, new CardInCollection(card, level, state, serial), false, false, false, false);
                stage3D.AddPedestal(cell);
                // Tapping a 3D cell opens the card details with that level and state.
                UITK.OnClick(cell, () => ShowCardInfos(card, level, state));
            }
            grid.Add(cell);
        }
        exp.Add(grid);
        // Ticking starts only once every cell is in the grid.
        stage3D.StartTick(exp);
        return exp;
    }

    /// <summary>Checkbox row toggling the notification that greets newcomers.</summary>
    private VisualElement WelcomeToastOption()
    {
        var opt = UITK.E("cms-opt");
        var box = UITK.L("far cms-opt-box", "");
        var lbl = UITK.L("cms-opt-l", T._("Show the notification to greet newcomers"));
        // Reads the presenter's setting and redraws the box glyph and "on" class; it runs at build
        // time and after every toggle.
        void Sync()
        {
            bool on = presenter.WelcomeToastOn;
            box.text = on ? "\uf14a" : "\uf0c8";
            box.EnableInClassList("on", on);
        }
        Sync();
        opt.Add(box);
        opt.Add(lbl);
        // Makes the option reachable by keyboard or controller navigation.
        UITK.MakeNavigable(opt);
        opt.RegisterCallback<ClickEvent>(_ =>
        {
            presenter.ToggleWelcomeToast();
            Sync();
        });
        return opt;
    }

    private void RenderNewcomers()
    {
        body.Add(WelcomeToastOption());
        if (presenter.Arrivals.Count == 0)
        {
            body.Add(UITK.L("empty-note muted", T._("No newcomer right now")));
            return;
        }
        // Arrivals are drawn in the presenter's order.
        foreach (var arrival in presenter.OrderedArrivals())
        {
            var a = arrival;
            var row = UITK.E("dm-row");
            var db = UITK.E("db");
            var dn = UITK.E("dn");
            dn.Add(UITK.L("dn-n", a.Name));
            if (a.HasPresence) dn.Add(UITK.PresenceDot(a.IsOnline, null));
            db.Add(dn);
            // A non-empty locale is appended in upper case after the citizen line.
            db.Add(UITK.L("dp", T._("just became a citizen!") + (string.IsNullOrEmpty(a.Locale) ? "" : " · " + a.Locale.ToUpper())));
            row.Add(db);
            if (a.Welcomed) row.Add(UITK.L("nc-done", T._("Waved")));
            else row.Add(UITK.Btn("btn sm primary", WelcomeHandler.WaveLabel, () => presenter.Wave(a)));
            UITK.OnClick(row, () => presenter.ShowArrivalProfile(a));
            body.Add(row);
        }
    }

    private VisualElement MutualNote()
    {
        var note = UITK.E(null);
        note.Add(UITK.L("empty-note t3 tiny", T._("Follow each other to become friends!")));
        // The pin tip is left out in WebLight mode.
        if (!presenter.WebLight)
            note.Add(UITK.L("empty-note t3 tiny", T._("You can also pin friends to keep them at the top of the list.")));
        return note;
    }

    private void RenderList()
    {
        body.Clear();
        // WebLight puts the action rows at the top and then continues with the plain list;
        // otherwise the contact tabs render through SiteRenderList and stop here.
        if (presenter.WebLight) BuildActionRows();
        else if (SiteRenderList()) return;
        string tab = presenter.CurTab;
        if (tab == "newcomers")
        {
            RenderNewcomers();
            return;
        }
        // Both follower lists start with the mutual-follow note.
        if (tab == "followers" || tab == "following") body.Add(MutualNote());
        // Following shows the suggestions first under their own heading, then a "Following"
        // heading before the list.
        if (tab == "following" && presenter.SuggestionList.Count > 0)
        {
            body.Add(UITK.L("acc-section komik", T._("People you may know")));
            foreach (var p in presenter.SuggestionList) body.Add(PlayerRow(p, presenter.IsPromoted(p)));
            body.Add(UITK.L("acc-section komik", T._("Following")));
        }
        // The empty text is shown only when loading has finished.
        if (presenter.People.Count == 0 && !presenter.Loading)
            body.Add(UITK.L("empty-note muted", tab == "followers" ? T._("No followers for now") : T._("You don't follow anyone yet")));
        foreach (var p in presenter.OrderedPeople()) body.Add(PlayerRow(p, false));
        // More pages exist: a loading row stays at the end until MaybeAutoLoad fetches them.
        if (presenter.HasNext) body.Add(Loading());
    }

    private VisualElement PlayerRow(Player p, bool promoted = false)
    {
        var row = UITK.E("dm-row");
        row.Add(CachedAvatar(p));
        var db = UITK.E("db");
        var dn = UITK.E("dn");
        dn.Add(UITK.L(null, p.Name));
        var cert = UITK.CertBadge(p, "nm-cert");
        if (cert != null) dn.Add(cert);
        if (p.HasPresence) dn.Add(UITK.PresenceDot(p.IsOnline, null));
        // The friend badge, promoted tag and pin icon are added only when they apply.
        var friend = UITK.FriendBadge(p, false, null);
        if (friend != null) dn.Add(friend);
        if (promoted) dn.Add(UITK.L("pr-tag spot-promo", T._("Promoted")));
        if (presenter.IsPinned(p)) dn.Add(UITK.L("fa row-pin", "\uf08d"));
        db.Add(dn);
        db.Add(UITK.L("dp", p.Grade + " · " + T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber)) + (p.Club != null ? " · " + p.Club.Name : "")));
        row.Add(db);
        // Check glyph when followed, plus glyph with the primary style when not.
        var fb = UITK.Btn(p.Followed ? "btn sm round" : "btn sm round primary", p.Followed ? "\uf00c" : "\uf067", null);
        fb.RegisterCallback<ClickEvent>(e =>
        {
            // Stopping propagation keeps the follow tap from also opening the profile.
            e.StopPropagation();
            // The glyph and style update only when the presenter reports the toggle done.
            presenter.ToggleFollow(p, () =>
            {
                fb.text = p.Followed ? "\uf00c" : "\uf067";
                fb.EnableInClassList("primary", !p.Followed);
            });
        });
        CtaSweep.Register(fb);
        row.Add(fb);
        UITK.OnClick(row, () => presenter.ShowProfile(p));
        return row;
    }

    private void BuildActionRows()
    {
        // Each action's id is copied into a local so every row runs its own action.
        foreach (var entry in presenter.Actions())
        {
            CommunityAction id = entry.Id;
            // Literal labels are shown as given; all others are translated.
            body.Add(LinkRow(entry.Icon, entry.LabelIsLiteral ? entry.Label : T._(entry.Label), () => presenter.RunAction(id)));
        }
    }

    private VisualElement BuildActionChips()
    {
        var row = UITK.E("chat-tabs msg-tabs cm-actchips");
        foreach (var entry in presenter.Actions())
        {
            CommunityAction id = entry.Id;
            var chip = UITK.E("chip");
            chip.style.flexShrink = 0;
            // The icon and label share one no-wrap label, so the chip keeps its width inside the
            // strip.
            var l = UITK.L("chip-lbl", entry.Icon + " " + (entry.LabelIsLiteral ? entry.Label : T._(entry.Label)));
            l.style.whiteSpace = WhiteSpace.NoWrap;
            chip.Add(l);
            UITK.OnClick(chip, () => presenter.RunAction(id));
            row.Add(chip);
        }
        return row;
    }

    /// <summary>A horizontal drag-scrolling strip around a row of chips.</summary>
    private static ScrollView ChipStrip(VisualElement row)
    {
        // flexShrink 0 stops the strip from being squeezed by the list below it.
        var strip = new ScrollView(ScrollViewMode.Horizontal)
        {
            horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            style = { flexShrink = 0f },
        };
        UITK.EnableDragScroll(strip);
        strip.Add(row);
        return strip;
    }

    private VisualElement LinkRow(string icon, string text, System.Action onClick)
    {
        var row = UITK.E("msg-linkrow");
        row.Add(UITK.L("mi", icon));
        row.Add(UITK.L("mt", text));
        row.Add(UITK.L("mg", "›"));
        UITK.OnClick(row, onClick);
        return row;
    }

    /// <summary>
    /// Fresh "…" label each call; callers keep a reference only when they must move or remove it.
    /// </summary>
    private VisualElement Loading() => UITK.L("empty-note muted", "…");

    /// <summary>Asks the presenter for more once the list is scrolled near its end.</summary>
    private void MaybeAutoLoad()
    {
        if (scroll == null) return;
        // Scrolling is judged from layout heights. With an 800 px viewport and 2000 px of content,
        // the presenter is asked once the offset reaches 960.
        float viewport = scroll.contentViewport.layout.height;
        float contentHeight = scroll.contentContainer.layout.height;
        // Content that fits the viewport never triggers; UpdateShowcaseTail covers that case for
        // showcases.
        if (contentHeight <= viewport) return;
        if (scroll.scrollOffset.y < contentHeight - viewport - 240f) return;
        presenter.OnNearBottom();
    }

    private void Open()
    {
        // WebLight opens as a sheet: any pending close is cancelled, the scrim and sheet turn on,
        // the sheet animates in and the list returns to the top. No Escape key is registered on
        // this path.
        if (presenter.WebLight)
        {
            UITK.CancelClose(sheet);
            root.pickingMode = PickingMode.Position;
            scrim.AddToClassList("on");
            sheet.AddToClassList("on");
            UITK.SheetIn(sheet);
            scroll.scrollOffset = Vector2.zero;
            return;
        }
        // The full view enables picking, shows the sheet, resets the scroll and registers Escape.
        root.pickingMode = PickingMode.Position;
        sheet.AddToClassList("on");
        scroll.scrollOffset = Vector2.zero;
        RegisterBackKey();
    }

    public void Hide()
    {
        if (!built) return;
        // The dock returns to the home scene's current view.
        PointDock(null);
        if (presenter.WebLight)
        {
            // The sheet path animates out and runs FinishClose when the animation ends.
            UITK.CloseSheet(scrim, sheet, FinishClose, 240);
            return;
        }
        // A view that is not open returns here, so a repeated Hide does nothing.
        if (!sheet.ClassListContains("on")) return;
        UnregisterBackKey();
        // Open Spot comments are closed along with the view.
        CloseSpotComments();
        FinishClose();
    }

    private static bool CloseSpotComments() => CloseSpotCommentsHost();

    private void ApplyRail()
    {
        // Nothing to adjust before the sheet exists; otherwise the sheet is offset by the rail
        // width and the list and Spot content follow the compact state.
        if (sheet == null) return;
        sheet.style.marginLeft = UITK.CurrentRailWidth;
        if (scroll != null)
            scroll.contentContainer.EnableInClassList("screen-content--compact", UITK.IsCompact);
        if (spotWallScroll != null)
            spotWallScroll.contentContainer.EnableInClassList("screen-content--compact", UITK.IsCompact);
    }

    private void OnDestroy()
    {
        // Drops the static event subscription, then releases the stage and disposes the presenter.
        UITK.OnCompactChanged -= ApplyRail;
        stage3D?.Release();
        presenter?.Dispose();
    }

    private void FinishClose()
    {
        if (presenter.WebLight) scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // Cached avatars are dropped on close, so the next open builds new ones.
        avatarCache.Clear();
        // In the full view any open showcase is collapsed on close.
        if (!presenter.WebLight) presenter.CollapseShowcase();
    }

    private void RegisterBackKey()
    {
        // Skips registration when one is already registered or no keyboard manager exists.
        if (backKey != null || !KeysAvailable) return;
        var onBack = new UnityEvent();
        onBack.AddListener(HandleBack);
        // Escape runs HandleBack.
        backKey = new KeyboardActionClass(150, KeyCode.Escape, onBack, true);
        RegisterKey(backKey);
    }

    private void UnregisterBackKey()
    {
        // Nothing to remove when no key is registered; the field is cleared after unregistering.
        if (backKey == null) return;
        UnregisterKey(backKey);
        backKey = null;
    }

    /// <summary>Back closes the Spot comments first, otherwise the view, then goes home.</summary>
    private void HandleBack()
    {
        // When comments were open, Back only closes them and the view stays.
        if (CloseSpotComments()) return;
        Hide();
        GoHome();
    }

    /// <summary>
    /// Loads a remote image into the element with default options.
    /// </summary>
    private void LoadRemote(string url, VisualElement ve) => UITK.LoadRemote(url, ve, null, false, null);

    /// <summary>
    /// Adapter through which the presenter reads and changes game data, by forwarding to the game's
    /// managers and handlers.
    /// </summary>
    private sealed class CommunityData : ICommunityHubData
    {
        private readonly CommunityUITKView view;

        public CommunityData(CommunityUITKView view)
        {
            this.view = view;
        }

        /// <summary>
        /// Without the managers, Me is null, follower counts read 0, and the friends count reads -1
        /// for unknown.
        /// </summary>
        public Player Me => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
        public int FollowersCount => SpotMng.Instance != null ? SpotMng.Instance.FollowersCount : 0;
        public int FollowedCount => SpotMng.Instance != null ? SpotMng.Instance.FollowedCount : 0;
        public int FriendsCount => SpotMng.Instance != null ? SpotMng.Instance.FriendsCount : -1;
        /// <summary>
        /// True only while the list body is in a live panel.
        /// </summary>
        public bool ListAttached => view.body != null && view.body.panel != null;

        public bool WelcomeToastOn
        {
            // Both the getter and the setter go straight to WelcomeHandler.ToastOn.
            get => WelcomeHandler.ToastOn;
            set => WelcomeHandler.ToastOn = value;
        }

        public void LoadFollowers(int page, Action<List<Player>, bool> done)
            => CommunityHandler.LoadFollowers((l, n) => done(l, n), page);

        public void LoadFollowed(int page, Action<List<Player>, bool> done)
            => CommunityHandler.LoadFollowed((l, n) => done(l, n), page);

        public void LoadFriends(int page, Action<List<Player>, bool> done)
            => CommunityHandler.LoadFriends((l, n) => done(l, n), page);

        public void LoadSuggestions(Action<List<Player>> done)
            => CommunityHandler.LoadSuggestedFollows((l, _) => done(l), 0);

        public void FindPlayer(int id, Action<Player> done)
            => CommunityHandler.FindPlayerByID(id, p => done(p));

        public bool IsPromoted(Player p) => CommunityHandler.IsPromotedSuggestion(p);

        public void Follow(Player p, System.Action done) => CommunityHandler.FollowPlayer(p, done);

        public void Unfollow(Player p, System.Action done) => CommunityHandler.UnfollowPlayer(p, done);

        public void GetArrivals(Action<List<WelcomeHandler.WelcomeArrival>> done)
            => WelcomeHandler.GetRecentArrivals(l => done(l));

        public void SendWelcome(int playerId, Action<string> done)
            => WelcomeHandler.SendWelcome(playerId, r => done(r));

        public string WelcomeResultText(string result, string playerName)
            => WelcomeHandler.GetResultText(result, playerName);

        public void ListShowcases(int page, string scope, Action<List<ShowcaseEntry>, bool> done)
            => ShowcaseHandler.ListShowcases((l, n) => done(l, n), page, scope, 25);

        public void GetShowcase(int playerId, Action<List<ShowcaseItem>> done)
            => ShowcaseHandler.GetShowcase(items => done(items), playerId, true, null);

        public void LoadEmoteMutes(System.Action done) => PlayersHandler.LoadEmoteMutes(done);

        public void LoadBlacklist(Action<List<Player>> done)
            => PlayersHandler.LoadBlacklist(l => done(l));

        public int BlacklistCount => PlayersHandler.Blacklist.Count;

        /// <summary>
        /// Returns a new list built from the emote mute set.
        /// </summary>
        public List<int> EmoteMuteIds() => PlayersHandler.EmoteMutes.ToList();

        public void RemoveFromBlacklist(int playerId, System.Action done) => PlayersHandler.RemoveFromBlacklist(playerId, done);

        public void UnmuteEmotes(int playerId, System.Action done) => PlayersHandler.UnmuteEmotes(playerId, done);

        public bool IsPinned(int playerId) => PinsHandler.IsPlayerPinned(playerId);

        public void TogglePin(int playerId) => PinsHandler.TogglePlayer(playerId);

        public void Unpin(int playerId) => PinsHandler.UnpinPlayer(playerId);

        public List<Player> SortPinnedFirst(List<Player> players)
            => PinsHandler.SortPinnedFirst(players, p => (long)p.ID, true);
    }

    /// <summary>
    /// Adapter through which the presenter opens other screens, links, toasts and pickers.
    /// </summary>
    private sealed class CommunityNavigation : ICommunityHubNavigation
    {
        private readonly CommunityUITKView view;

        public CommunityNavigation(CommunityUITKView view)
        {
            this.view = view;
        }

        public void ShowProfile(Player p) => PopupsMng.Instance.ShowProfile(p);

        public void ShowFindPlayer() => PlayerActionsUITKView.Instance.ShowFindPlayer();

        public void LeaveToHome()
        {
            // Hides first; then, outside WebLight, asks the home scene to go home.
            view.Hide();
            if (!view.presenter.WebLight && HomeScene.Instance != null)
                HomeScene.Instance.OnHome(true);
        }

        public void ShowClub(Club club) => ClubzView.Instance.ShowClub(club);

        public bool RequireClubsUnlocked() => ClintCityPassView.RequireUnlocked(PassFeature.CLUBS);

        public void ShowClubBrowser() => ClubBrowserUITKView.Instance.Show();

        public void OpenUrl(string url, bool external) => LinkURL.OpenURL(url, external);

        public void OpenSitePage(string path) => LinkURL.OpenSitePage(path, false);

        public void Toast(string literal)
        {
            if (HomeToastView.Instance != null) HomeToastView.Instance.ShowToast(literal);
        }

        public void CopyLink(string link)
        {
            // Writes the link to the system clipboard, then confirms with a toast when the toast
            // view exists.
            GUIUtility.systemCopyBuffer = link;
            if (HomeToastView.Instance != null) HomeToastView.Instance.ShowToast(T._("Link copied"));
        }

        public void OpenSystem(string url) => Application.OpenURL(url);

        public void ChooseSort(int current, Action<int> picked)
        {
            string title = T._("Sort");
            // Index 0 is online first and index 1 is alphabetical; current and the picked index
            // use this order.
            var options = new List<string> { T._("Online first"), T._("Alphabetical order") };
            ChoicePopupView.Show(title, options, current, picked);
        }
    }
}
