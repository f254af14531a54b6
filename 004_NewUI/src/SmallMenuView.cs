/*
 * A bottom-sheet menu overlay built with UI Toolkit, whose rows and behaviour come from a
 * SmallMenuPresenter. Awake picks a composition for the current UI platform, then creates the
 * presenter over a MenuHost adapter and subscribes to its Changed event. Start waits for the
 * UIDocument root and then mounts the composition. The composition can call the private builders
 * MountRoot, AddScrim, AddSheet and AddLoadersParent through the host interface. Show and Hide
 * both go through the presenter, which answers with Changed flags: Rows rebuilds the list, Dots
 * toggles the notification dots, and Closing plays the close animation before FinishClose resets
 * the overlay.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.SmallMenu;

// Full-screen "small menu": shortcuts to the main destinations, gated on the
// active Clint City Pass (PassFeature). Opens as a bottom-sheet overlay over
// the current screen (same UITK.CloseSheet / SheetIn machinery as the settings
// view). Shop/Market/Community/Missions are opened through the existing
// HomeScene openers.
public class SmallMenuView : MonoBehaviour, ISmallMenuViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so the most recently awoken instance is the one referenced.
    /// </summary>
    public static SmallMenuView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root;
    VisualElement scrim;
    VisualElement sheet;
    VisualElement body;
    /// <summary>
    /// One notification dot per MenuRow, refilled on every BuildMenu so that OnPresenterChanged can
    /// toggle dots without rebuilding rows.
    /// </summary>
    readonly Dictionary<MenuRow, VisualElement> dots = new();
    Transform loadersParent;

    /// <summary>
    /// Set only after composition.Mount returns. Show and the Closing animation are both skipped
    /// while it is false, because scrim and sheet may still be null.
    /// </summary>
    bool built;
    ISmallMenuViewComposition composition;

    // ISmallMenuViewComposition seam — bodies run on UnityUiPlatform.
    void ISmallMenuViewCompositionHost.MountRoot() => MountRoot();
    void ISmallMenuViewCompositionHost.AddScrim() => AddScrim();
    void ISmallMenuViewCompositionHost.AddSheet() => AddSheet();
    void ISmallMenuViewCompositionHost.AddLoadersParent() => AddLoadersParent();

    SmallMenuPresenter presenter;
    public SmallMenuPresenter Presenter => presenter;

    void Awake()
    {
        Instance = this;
        // Platform-selected composition; the presenter owns rows/dots/sections/hides
        // and talks to the legacy singletons through ISmallMenuHost.
        composition = CreateComposition(UiPlatforms.Current());
        // The composition must exist first, because the presenter takes its Capabilities.
        presenter = new SmallMenuPresenter(new MenuHost(this), composition.Capabilities);
        presenter.Changed += OnPresenterChanged;
    }

    void OnDestroy() => presenter?.Dispose();

    private ISmallMenuViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<ISmallMenuViewCompositionHost, ISmallMenuViewComposition>(p, this);

    /// <summary>
    /// Polls once per frame, so any Show call made before the first build returns early.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        composition.Mount();
        built = true;
    }

    void MountRoot()
    {
        root = document.rootVisualElement;
        // Clearing makes a remount start from an empty root, and the Contains check adds the theme
        // sheet only once.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed the overlay ignores pointer input, so taps reach the screen underneath.
        // Open switches this to Position and FinishClose restores Ignore.
        root.pickingMode = PickingMode.Ignore;
    }

    void AddScrim()
    {
        scrim = UITK.E("scrim");
        // A tap on the scrim calls Hide, which asks the presenter to close rather than closing the
        // sheet directly.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    void AddSheet()
    {
        // The sheet holds a grab handle, a header with a title column and a close button, and then
        // the scrolling body.
        sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var col = UITK.E();
        col.style.flexGrow = 1;
        col.Add(UITK.L("h3", T._("Menu")));
        col.Add(UITK.L("sub", T._("Shortcuts & settings")));
        head.Add(col);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var scroll = new ScrollView(ScrollViewMode.Vertical)
        {
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        // Menu is flush edge-to-edge with full-width rows — .sheet-content
        // zeroes the scroll padding.
        scroll.style.paddingTop = 0;
        scroll.style.paddingBottom = 0;
        scroll.style.paddingLeft = 0;
        scroll.style.paddingRight = 0;
        scroll.style.flexGrow = 1;
        scroll.style.minHeight = 0; // Let the sheet cap it
        scroll.contentContainer.AddToClassList("sheet-content");
        UITK.EnableSheetSwipe(scroll, sheet, Hide); // Drag/flick the sheet to close it
        // Stored as a VisualElement; BuildMenu fills it, and Open casts it back to ScrollView to
        // reset the scroll position.
        body = scroll;
        sheet.Add(scroll);
        root.Add(sheet);
    }

    void AddLoadersParent()
    {
        // Holder for loaders, parented on this transform outside the sheet.
        var holderGo = new GameObject("MenuLoaders", typeof(RectTransform));
        // Passing false keeps the holder's local transform values instead of preserving its world
        // position.
        holderGo.transform.SetParent(transform, false);
        loadersParent = holderGo.transform;
    }

    // region Public API

    public void Show()
    {
        if (!built) return;  // document not ready yet (standalone/demo)
        // The presenter is told first, then the sheet is animated in.
        presenter.Show();
        Open();
    }

    // endregion

    void OnPresenterChanged(SmallMenuChange c)
    {
        // Each flag is tested separately, so one change can do several things. For example,
        // Rows|Dots rebuilds the rows and then re-applies dot visibility.
        if ((c & SmallMenuChange.Rows) != 0) BuildMenu();
        if ((c & SmallMenuChange.Dots) != 0)
            foreach (var kv in dots)
                if (kv.Value.panel != null)
                    kv.Value.style.display = kv.Key.Dot ? DisplayStyle.Flex : DisplayStyle.None;
        // Plays the 240 close animation and then calls FinishClose.
        if ((c & SmallMenuChange.Closing) != 0 && built)
            UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    /// <summary>
    /// Any item not listed gets an empty icon string.
    /// </summary>
    static string Icon(MenuItem item) => item switch
    {
        MenuItem.Missions => "\uF0AE",         // duotone list-check
        MenuItem.Collection => "\uE4DF",       // rug (regular)
        MenuItem.Market => "\uF24E",           // arrow-right-arrow-left (regular)
        MenuItem.Hub => "\uF2B5",              // street-view (regular)
        MenuItem.Community => "\uF500",        // discord (brands)
        MenuItem.Shop => "\uF290",             // cart-shopping (regular)
        MenuItem.Settings => "\uF013",         // gear (regular)
        MenuItem.BackToDesktop => "\uF08B",    // right-from-bracket (regular)
        _ => ""
    };

    // region Menu

    /// <summary>(Re)build the rows from the presenter's two sections.</summary>
    void BuildMenu()
    {
        body.Clear();
        // Clearing the dots together with the body keeps the dictionary limited to rows that are
        // on screen.
        dots.Clear();

        var main = UITK.E("menu-list");
        foreach (var row in presenter.Rows)
            main.Add(MenuBtn(row, "›"));
        body.Add(main);

        // The QUIT header and list appear only when the presenter supplies quit rows, and those
        // rows get an empty arrow.
        if (presenter.QuitRows.Count > 0)
        {
            body.Add(UITK.L("menu-sec komik", T._("QUIT")));
            var quit = UITK.E("menu-list");
            foreach (var row in presenter.QuitRows)
                quit.Add(MenuBtn(row, ""));
            body.Add(quit);
        }
    }

    VisualElement MenuBtn(MenuRow r, string arrow)
    {
        var icon = UITK.L("mic", Icon(r.Item));
        var row = UITK.E("menu-btn");
        // The variant is always added as a class. The four known variants also get an inline
        // background; any other variant relies on styling by class alone.
        if (!string.IsNullOrEmpty(r.Variant)) row.AddToClassList(r.Variant);
        if (r.Variant == "gold") UITK.ApplyGoldRelief(row); // Missions: softened gold bar
        else if (r.Variant == "settings")
            row.style.backgroundImage = new StyleBackground(UITK.GradientV("#8B5CF6,#5B21B6")); // gear → gradient purple
        else if (r.Variant == "discord")
            row.style.backgroundImage = new StyleBackground(UITK.GradientV("#6E7BF2,#4C58D6")); // brand blurple
        else if (r.Variant == "danger")
            row.style.backgroundImage = new StyleBackground(UITK.GradientV("#ff6b4d,#d63a1e")); // quit
        // A disabled row is marked locked and gets no click handler at all.
        if (!r.Enabled) row.AddToClassList("locked");
        row.Add(icon);
        row.Add(UITK.L("mtx komik", T._(r.Label)));
        // Hidden unless the row asks for a dot.
        var dot = UITK.NotifDot("mdot");
        dot.style.display = r.Dot ? DisplayStyle.Flex : DisplayStyle.None;
        dots[r] = dot;
        row.Add(dot);
        row.Add(UITK.L("mgo", arrow));
        // The closure captures the item value rather than the whole row.
        var item = r.Item;
        if (r.Enabled) UITK.OnClick(row, () => presenter.Pick(item));
        return row;
    }

    // endregion

    // region Row actions

    // Menu row -> presenter; the presenter gates on HubOpen etc. and navigates
    // through ISmallMenuHost.Navigate.
    public void OnMissions() => presenter.Pick(MenuItem.Missions);
    public void OnCollection() => presenter.Pick(MenuItem.Collection);
    public void OnMarket() => presenter.Pick(MenuItem.Market);
    public void OnHub() => presenter.Pick(MenuItem.Hub);
    public void OnCommunity() => presenter.Pick(MenuItem.Community);
    public void OnShop() => presenter.Pick(MenuItem.Shop);
    public void OnSettings() => presenter.Pick(MenuItem.Settings);
    public void OnBackToDesktop() => presenter.Pick(MenuItem.BackToDesktop);

    // endregion

    // region Sheet machinery

    void Open()
    {
        // Cancels any pending close on the sheet before reopening it.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        ((ScrollView)body).scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Never closes directly; the sheet closes only when the presenter raises a Closing change.
    /// </summary>
    public void Hide() => presenter.Hide();

    void FinishClose()
    {
        // Reverses Open: the overlay classes are removed and pointer input passes through again.
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // region Host (production wiring)

    /// <summary>Production ISmallMenuHost: thin wrappers over the legacy
    /// singletons / views (HubOpen, HubNew, MissionsBusy, WarRunning,
    /// ShowNewBloods, InFightOrRift, PassFeature gates, Navigate destinations).</summary>
    private sealed class MenuHost : ISmallMenuHost
    {
        /// <summary>
        /// Used only to supply a GameObject to the promo gauge query.
        /// </summary>
        private readonly SmallMenuView view;

        public MenuHost(SmallMenuView view) => this.view = view;

        /// <summary>
        /// Maps the gate to a PassFeature and asks the ClintCityPassView instance whether that
        /// feature is unlocked.
        /// </summary>
        public bool Unlocked(MenuGate gate)
            => ClintCityPassView.Instance.IsFeatureUnlocked(Feature(gate));

        /// <summary>
        /// For example, MenuGate.Spot maps to CommunityVideo; any gate not listed falls back to
        /// PassFeature.Menu.
        /// </summary>
        private static PassFeature Feature(MenuGate gate) => gate switch
        {
            MenuGate.Missions => PassFeature.HubMissions,
            MenuGate.Collection => PassFeature.COLLECTION,
            MenuGate.Market => PassFeature.MarketPlace,
            MenuGate.Hub => PassFeature.LobbyHub,
            MenuGate.Spot => PassFeature.CommunityVideo,
            _ => PassFeature.Menu, // Shop, Settings
        };

        public bool HubOpen => HubHandler.IsOpen;
        public bool HubNew => GameMng.Instance.ClientParameters.HubNew;
        /// <summary>
        /// True when the missions manager exists and reports IsBMRunning, or when dares are enabled
        /// with at least one pending proposal.
        /// </summary>
        public bool MissionsBusy =>
            (MissionsProgressMng.Instance != null && MissionsProgressMng.Instance.IsBMRunning)
            || (DaresHandler.IsEnabled && DaresHandler.PendingProposals > 0);
        /// <summary>
        /// The checks short-circuit, so a null player never reaches the club lookups.
        /// </summary>
        public bool WarRunning =>
               PlayerMng.Instance.Player != null
            && ClubConfig.IsRealClubMember(PlayerMng.Instance.Player.Club)
            && PlayerMng.Instance.Player.Club.IsPlayingWars;
        public bool ShowNewBloods => GameMng.Instance.ClientParameters.ShowNewBloods;
        public bool InFightOrRift => SettingsUITKView.InFight || SettingsUITKView.InRift;

        /// <summary>
        /// Reports true only when the season progress is non-null and has unclaimed rewards; the
        /// season argument is ignored.
        /// </summary>
        public void LoadMissionsUnclaimed(System.Action<bool> done)
            => MissionsHandler.LoadSeasonInfos((season, sp) => done(sp != null && sp.HasUnclaimedRewards));

        public void LoadPromoGauge(System.Action<bool> done)
            => ShopMng.Instance.HasPromoGauge(view.gameObject, promo => done(promo));

        /// <summary>
        /// The HomeScene destinations are silently skipped when no HomeScene instance exists. Hub
        /// and Settings open their own views, and BackToDesktop or any other item matches no case
        /// and does nothing here.
        /// </summary>
        public void Navigate(MenuItem item)
        {
            switch (item)
            {
                case MenuItem.Missions:
                    if (HomeScene.Instance != null) HomeScene.Instance.OnMissions();
                    break;
                case MenuItem.Collection: if (HomeScene.Instance != null) HomeScene.Instance.OnCollection(); break;
                case MenuItem.Market: if (HomeScene.Instance != null) HomeScene.Instance.OnMarket(); break;
                case MenuItem.Hub: HubUITKView.Show(); break;
                // The Community opener is called with a null argument.
                case MenuItem.Community: if (HomeScene.Instance != null) HomeScene.Instance.OnCommunity(null); break;
                case MenuItem.Shop: if (HomeScene.Instance != null) HomeScene.Instance.OnShop(); break;
                case MenuItem.Settings: SettingsUITKView.Instance.Show(); break;
            }
        }

        /// <summary>
        /// Quitting is delegated to the settings view's quit prompt.
        /// </summary>
        public void PromptQuit() => SettingsUITKView.PromptQuitGame();
    }

    // endregion
}
