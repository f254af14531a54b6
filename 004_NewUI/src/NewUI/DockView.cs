using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using UR;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Dock;

namespace NewUI
{
    /// <summary>
    /// The five-tab game dock (Market / Collection / Play / Missions / Shop)
    /// on a UI Toolkit panel. Singleton: screens drive it through
    /// SetActiveTab, RefreshLocked, RefreshNotifications and SetChromeVisible.
    ///
    /// - tab state, locks and notification dots live in DockPresenter; its
    ///   Changed event repaints the panel
    /// - the platform composition picks the layout (bottom dock, side rail or
    ///   top bar) and how the active tab is rendered
    /// - the active tab turns into a Home button (home glyph, "Home" label)
    /// - Collection and Market carry hover menus
    /// - keyboard shortcuts go through KeyboardMng: 1-5 jump tabs, P/Space
    ///   start the play flow, plus gamepad buttons
    /// </summary>
    public class DockView : MonoBehaviour, IDockViewCompositionHost
    {
        public static DockView Instance;

        [Header("UI Toolkit")]
        [SerializeField] private UIDocument document;
        [SerializeField] private StyleSheet themeStyleSheet;
        [Header("Icons (existing sprites)")]
        [SerializeField] private Sprite iconMarket;
        [SerializeField] private Sprite iconCollection;
        [SerializeField] private Sprite iconPlay;
        [SerializeField] private Sprite iconMissions;
        [SerializeField] private Sprite iconShop;

        public const float DockHeight = 64f;   // mob flavour's 64px dock height

        private VisualElement root;
        private VisualElement dock;
        private readonly Dictionary<string, VisualElement> tabs = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, VisualElement> dots = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, VisualElement> icons = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, Label> labels = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> glyphs = new Dictionary<string, Label>();
        private readonly Dictionary<string, string> tabLabels = new Dictionary<string, string>();
        private VisualElement playFab;                 // the play tab's fab shell (gold when active)
        private bool built;
        private IDockViewComposition composition;
        private DockPresenter presenter;
        private bool chromeVisible = true;             // whether the whole dock panel is shown
        private readonly List<global::KeyboardActionClass> kbActions = new List<global::KeyboardActionClass>();

        // ----- The gateway to every screen stays open unless something system-level over it -----

        private static bool NavAllowed()
        {
            // Every shortcut and the hint context go through this gate. It returns false while
            // HomeScene or KeyboardMng is missing, so a shortcut does nothing rather than throw.
            if (global::HomeScene.Instance == null) return false;                       // nothing to act on
            if (UR.KeyboardMng.Instance == null) return false;                     // dock outlives KeyboardMng
            if (UR.KeyboardMng.Instance.AnyModalOpen()) return false;              // a modal is up - it owns the keys
            // 99 is the priority this check treats as a plain screen on top of the escape stack.
            // Any other value means something system-level (a loader, for example) owns input, and
            // navigation is refused.
            if (UR.KeyboardMng.Instance.GetHighestEscapePriority() != 99) return false; // the stack's top is not a screen (loading, ShowLoader)
            return true;
        }

        // ----- Keybind hints: which map the player is on -----

        private static DockHintContext CurrentHintCtx()
        {
            // The checks run in priority order: combat beats the deck builder, which beats modal
            // or blocked states, and Home is the fallback.
            if (CombatHUDUITKView.Instance != null) return DockHintContext.Combat;
            if (global::TeamBattleUITKView.Instance != null && global::TeamBattleUITKView.Instance.DeckBuilderOpen) return DockHintContext.DeckBuilder;
            if (UINavMng.IsModalOpen || !NavAllowed()) return DockHintContext.Modal;
            return DockHintContext.Dock;
        }
        private IDockViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IDockViewCompositionHost, IDockViewComposition>(p, this);

        void IDockViewCompositionHost.MountBottomDock() => MountBottomDock();
        void IDockViewCompositionHost.MountSideRail() => MountSideRail();
        void IDockViewCompositionHost.MountTopBar() => MountTopBar();
        void IDockViewCompositionHost.RenderMorphingTabs() => RenderMorphingTabs();
        void IDockViewCompositionHost.RenderLitTabs() => RenderLitTabs();
        void IDockViewCompositionHost.DecorateTagFab(VisualElement fab) => DecorateTagFab(fab);
        private IEnumerator Start()
        {
            composition = CreateComposition(UiPlatforms.Current());
            // Start runs as a coroutine because the document's root may not exist yet. The
            // composition is created before anything else, so a hosted platform destroys this
            // object before Instance is set or the presenter exists.
            if (composition.Caps.Hosted)
            {
                Destroy(gameObject);             // hosted composition: this dock is not used
                yield break;
            }
            // Instance is assigned only on the non-hosted path, so DockView.Instance stays null
            // wherever the composition is hosted.
            Instance = this;
            presenter = new DockPresenter(new DockData(this), new DockNavigation(), composition.Caps);
            presenter.Changed += OnPresenterChanged;
            // The presenter is told the current chrome state right away, so a SetChromeVisible
            // call made before Start is not lost.
            presenter.SetChromeVisible(chromeVisible);
            // Waits frame by frame until the UIDocument and its root exist. Build dereferences
            // both, so it must not run earlier.
            while (document == null || document.rootVisualElement == null)
                yield return null;
            Build();
            RefreshNotifications();
        }

        private void OnEnable()
        {
            if (built) RefreshNotifications();
        }

        private void OnPresenterChanged(DockChange c)
        {
            // Changes that arrive before Build are dropped. Build calls RefreshLocked,
            // RefreshNotifications and SetActiveTab itself, so the first paint still happens.
            if (!built) return;
            // DockChange is a flag set, so one notification can repaint locks, dots, the active
            // tab and the chrome together.
            if ((c & DockChange.Locked) != 0)
                foreach (var key in DockPresenter.Tabs)
                    if (tabs.TryGetValue(key, out var t)) t.EnableInClassList("locked", presenter.IsLocked(key));
            if ((c & DockChange.Dots) != 0)
                foreach (var kvp in dots) kvp.Value.style.display = presenter.Dot(kvp.Key) ? DisplayStyle.Flex : DisplayStyle.None;
            if ((c & DockChange.ActiveTab) != 0) composition.RenderActiveTab();
            if ((c & DockChange.Chrome) != 0) ApplyChromeVisibility();
        }

        // ----- Overlay host -----

        /// <summary>Overlay host: the panel's full-screen document root. Null until built.</summary>
        public VisualElement OverlayRoot => root;

        /// <summary>False until built, while the dock is hidden or while its root is detached from a panel.</summary>
        public bool OverlayUsable => built && ChromeVisible && root != null && root.panel != null;

        /// <summary>Coroutine runner for overlays, on this dock's object.</summary>
        public Coroutine RunOverlay(IEnumerator routine) => StartCoroutine(routine);

        // ----- Chrome visibility -----

        private bool ChromeVisible => chromeVisible;

        /// <summary>Shows or hides the whole dock panel.</summary>
        public void SetChromeVisible(bool visible)
        {
            chromeVisible = visible;
            // With a presenter, the visual change goes through its Changed event. Before Start
            // creates one, the style is applied directly, and that does nothing while root is
            // still null.
            if (presenter != null) presenter.SetChromeVisible(visible);   // fires Changed -> ApplyChromeVisibility
            else ApplyChromeVisibility();
        }

        private void ApplyChromeVisibility()
        {
            // Hiding sets display None on the whole document root, so overlays hosted on
            // OverlayRoot disappear with the dock.
            if (root != null) root.style.display = ChromeVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ----- Build -----

        private void Build()
        {
            root = document.rootVisualElement;
            // Clear wipes anything already in the document root, so the tabs are never added twice
            // if the root is reused.
            root.Clear();
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
            PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("dock-root");
            // The root covers the full screen. With picking ignored, clicks outside the dock reach
            // the UI underneath.
            root.pickingMode = PickingMode.Ignore;     // transparent except the dock itself

            dock = UITK.E("dock");
            // Tabs are added in this order: market, collection, play, missions, shop. MountTopBar
            // later reorders them by DockPresenter.TopNavOrder.
            dock.Add(NavButton("market", iconMarket));
            dock.Add(NavButton("collection", iconCollection));
            dock.Add(NavFab("play", UITK.TouchFirst ? (Resources.Load<Sprite>("UITK/VS") ?? iconPlay) : iconPlay)); // touch platforms use the VS sprite when present
            dock.Add(NavButton("missions", iconMissions));
            dock.Add(NavButton("shop", iconShop));
            root.Add(dock);

            // Mount runs after every tab exists in the dictionaries, because the flavours reorder
            // tabs, reparent the dock and build menus keyed by tab.
            composition.Mount();

            // built must be true before the Refresh calls and SetActiveTab, since each of them
            // returns early while it is false.
            built = true;
            RefreshLocked();
            RefreshNotifications();
            if (HomeScene.Instance != null) SetActiveTab(HomeScene.Instance.CurrentView);
            ApplyChromeVisibility();
        }

        /// <summary>Bottom flavour: on every geometry change the dock takes the bottom safe-area
        /// inset as padding and grows its height by the same amount.</summary>
        private void MountBottomDock()
        {
            dock.AddToClassList("dock--mob");
            root.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // The dock grows by exactly the bottom inset. For example, a 34px inset gives 34px
                // of padding and a height of 64 + 34 = 98.
                UITK.GetSafeArea(dock, out _, out var bottom);
                dock.style.paddingBottom = bottom;
                dock.style.height = DockHeight + bottom;
            });
        }

        // ----- Tab construction -----

        private VisualElement NavButton(string key, Sprite icon)
        {
            // The label is read through the presenter, so NavButton must run after the presenter
            // exists. Build is only reached after Start creates it.
            var text = T._(presenter.LabelKey(key));
            var tab = UITK.E("nav");
            var ic = UITK.E("nav-ic");
            if (icon != null) ic.style.backgroundImage = new StyleBackground(icon);
            tab.Add(ic);
            var glyph = HomeGlyph("nav-glyph");
            tab.Add(glyph);
            var label = UITK.L("nav-lb", text);
            tab.Add(label);
            icons[key] = ic;
            labels[key] = label;
            glyphs[key] = glyph;
            tabLabels[key] = text;
            // Dots start hidden. Their visibility changes only through OnPresenterChanged with the
            // Dots flag.
            var dot = UITK.NotifDot("ndot");
            dot.style.display = DisplayStyle.None;
            tab.Add(dot);
            dots[key] = dot;
            UITK.OnClick(tab, () => presenter.Tap(key));
            tabs[key] = tab;
            // Spotlight ids are "dock-" plus the tab key, for example "dock-market".
            SpotlightTargets.Register("dock-" + key, tab);
            return tab;
        }

        private VisualElement NavFab(string key, Sprite icon)
        {
            var text = T._(presenter.LabelKey(key));
            var wrap = UITK.E("nav-fabwrap");
            var fab = UITK.E("nav-fab");
            // Decoration comes before the label is placed, so the composition decides both the
            // skin and where the label sits.
            composition.DecorateFab(fab);
            if (presenter.Caps.PlayLabelUpper) text = text.ToUpper();
            if (key == "play") playFab = fab;
            var ic = UITK.E("nav-fab-ic");
            if (icon != null) ic.style.backgroundImage = new StyleBackground(icon);
            fab.Add(ic);
            var dot = UITK.NotifDot("ndot");
            dot.style.display = DisplayStyle.None;
            fab.Add(dot);
            dots[key] = dot;
            var glyph = HomeGlyph("nav-fab-glyph");
            fab.Add(glyph);
            UITK.OnClick(fab, () => presenter.Tap(key));
            wrap.Add(fab);
            var label = UITK.L("nav-fab-lb", text);
            composition.PlaceFabLabel(wrap, fab, label);
            icons[key] = ic;
            labels[key] = label;
            glyphs[key] = glyph;
            tabLabels[key] = text;
            // For the fab, the wrap (not the inner fab) is the tab entry. The locked and act
            // classes therefore land on the wrap.
            tabs[key] = wrap;
            SpotlightTargets.Register("dock-" + key, wrap);
            return wrap;
        }

        /// <summary>The hidden home glyph each tab shows while it is the active one.</summary>
        private static Label HomeGlyph(string klass)
        {
            var glyph = UITK.L(klass + " fa", "\uF3C5");
            glyph.style.display = DisplayStyle.None;
            glyph.pickingMode = PickingMode.Ignore;     // glyphs turn picking off - the tab is the button
            return glyph;
        }

        // ----- Side rail and top bar flavours -----

        public const float RailWidth = 92f;
        private VisualElement railHome;                    // Home in the top bar - its route is always open
        private VisualElement openMenu;                    // the tab whose menu stands open
        private IVisualElementScheduledItem menuHide;      // the grace timer closing it

        private void MountSideRail()
        {
            root.AddToClassList("dock-root--rail");
            dock.AddToClassList("dock--mob");
            dock.AddToClassList("dock--siderail");
            root.RegisterCallback<GeometryChangedEvent>(_ => PlaceRail());
            UITK.BindScreenTop(root, PlaceRail);
        }

        /// <summary>Keeps the rail below the screen top and padded by the bottom safe-area inset.</summary>
        private void PlaceRail()
        {
            UITK.GetSafeArea(dock, out _, out var bottom);
            dock.style.top = UITK.ScreenTop(root);
            dock.style.paddingBottom = bottom;
        }

        // Fab decoration: the ur-skin class plus press feedback.
        private static void DecorateTagFab(VisualElement fab)
        {
            fab.AddToClassList("ur-skin");
            UrSkin.WirePress(fab);
        }

        // Top bar flavour: the tabs move into the top bar's nav slot, Home in front, with the tab
        // menus, the keybind hints and the keyboard shortcuts.

        private void MountTopBar()
        {
            root.AddToClassList("dock-root--top");
            dock.AddToClassList("dock--top");
            ApplyCompactRail(UITK.IsCompact);
            root.RegisterCallback<GeometryChangedEvent>(_ => ApplyCompactRail(UITK.IsCompact));
            // Removing before adding keeps a single subscription if MountTopBar runs more than
            // once. OnDestroy removes it again.
            UITK.OnCompactChanged -= OnCompactChanged;
            UITK.OnCompactChanged += OnCompactChanged;
            // Home is inserted at index 0 before the reorder. BringToFront then moves each listed
            // tab to the end in TopNavOrder, and Home stays first.
            BuildRailHome();
            foreach (var key in DockPresenter.TopNavOrder)
                if (tabs.TryGetValue(key, out var t)) t.BringToFront();
            // The dock is moved only once TopBarView and its nav slot exist, which may be frames
            // later.
            StartCoroutine(MoveDockToTopBar());
            BuildCollectionMenu();
            BuildHints();
            RegisterShortcuts();
        }

        private IEnumerator MoveDockToTopBar()
        {
            while (TopBarView.Instance == null || TopBarView.Instance.NavSlot == null) yield return null;
            // Re-parenting takes the dock out of this document's root, so hiding root no longer
            // hides the tabs themselves.
            TopBarView.Instance.NavSlot.Add(dock);
        }

        // ----- Tab menus -----

        /// <summary>Hover menus on the Collection and Market tabs, each gated by its pass feature.</summary>
        private void BuildCollectionMenu()
        {
            BuildTabMenu("collection", PassFeature.COLLECTION, DockPresenter.CollectionMenu);
            BuildTabMenu("market", PassFeature.MARKET, DockPresenter.MarketMenu);
        }

        private void BuildTabMenu(string key, PassFeature feature, DockMenuItem[] items)
        {
            // A key with no tab gets no menu.
            if (!tabs.TryGetValue(key, out var tab)) return;
            var menu = UITK.E("nav-menu");
            menu.style.display = DisplayStyle.None;
            foreach (var item in items)
            {
                if (item.Separator) { menu.Add(UITK.E("nav-menu-sep")); continue; }
                var entry = UITK.L("nav-menu-it", T._(item.TextKey));
                var action = item.Action;
                // The menu is hidden before its action runs, so any screen the action opens does
                // not sit under a stale menu.
                UITK.OnClick(entry, () => { HideTabMenu(); presenter.MenuAction(action); });
                menu.Add(entry);
            }
            root.Add(menu);
            tab.RegisterCallback<PointerEnterEvent>(_ => ShowTabMenu(tab, menu, feature));
            tab.RegisterCallback<PointerLeaveEvent>(_ => HideTabMenuSoon());          // grace in case the cursor crosses to the menu
            // Entering the menu pauses the pending hide, so the 220 ms grace lets the cursor cross
            // from tab to menu.
            menu.RegisterCallback<PointerEnterEvent>(_ => menuHide?.Pause());
            menu.RegisterCallback<PointerLeaveEvent>(_ => HideTabMenuSoon());
        }

        private void ShowTabMenu(VisualElement tab, VisualElement menu, PassFeature feature)
        {
            if (!presenter.MenuAvailable(feature))
                return;                            // gate locked - nothing to show
            menuHide?.Pause();
            // Only one menu is open at a time; opening another hides the previous one.
            if (openMenu != null && openMenu != menu) openMenu.style.display = DisplayStyle.None;
            var b = tab.worldBound;
            // The tab's world bottom-left corner is converted into root space, and the menu opens
            // 2px below it.
            var local = root.WorldToLocal(new Vector2(b.xMin, b.yMax));       // just below the tab, in root space
            menu.style.left = local.x;
            menu.style.top = local.y + 2f;
            menu.style.display = DisplayStyle.Flex;
            menu.BringToFront();
            openMenu = menu;
        }

        private void HideTabMenuSoon()
        {
            menuHide?.Pause();
            // Each leave restarts one 220 ms timer on the open menu. With no menu open, nothing is
            // scheduled.
            if (openMenu != null) menuHide = UITK.Once(openMenu, HideTabMenu, 220);
        }

        private void HideTabMenu()
        {
            menuHide?.Pause();
            if (openMenu != null) openMenu.style.display = DisplayStyle.None;
            openMenu = null;
        }

        // ----- The top bar's Home tab -----

        private void BuildRailHome()
        {
            railHome = UITK.E("nav rail-home");
            var glyph = UITK.L("nav-glyph fa", "");            // paper glyph - hides with the lit rule
            glyph.style.display = DisplayStyle.None;           // rail Home is never lit
            glyph.pickingMode = PickingMode.Ignore; // glyphs turn picking off - the wrap is the button
            railHome.Add(glyph);
            railHome.Add(UITK.L("nav-lb", T._("Home")));
            UITK.OnClick(railHome, presenter.GoHome); // always open
            dock.Insert(0, railHome);
        }

        // A compact flip re-applies the compact classes and refills the hints.
        private void OnCompactChanged()
        {
            // Compact changes can fire before Build; the root and bars do not exist yet.
            if (!built || root == null) return;        // not built yet
            ApplyCompactRail(UITK.IsCompact);
            if (hintsBar != null) FillHints();
        }

        private void ApplyCompactRail(bool compact)
        {
            // Each part is null-checked because this also runs from the geometry callback and
            // before the hints exist.
            if (root != null) root.EnableInClassList("dock-root--compact", compact);
            if (hintsBar != null) hintsBar.EnableInClassList("kb-hints--compact", compact);
            if (dock != null) dock.EnableInClassList("dock--top-compact", compact);
        }

        // ----- Keybind hints -----
        // A bar of key chips and their actions for the current context, opened from a fab in the
        // corner; the content comes from DockPresenter.Hints.

        private VisualElement hintsBar, hintsFab;
        private Label hintsNote;

        private void BuildHints()
        {
            hintsBar = UITK.E("kb-pop");    // transition lives on the class
            hintsBar.pickingMode = PickingMode.Ignore;
            root.Add(hintsBar);
            hintsFab = UITK.E("kb-fab");
            hintsFab.Add(UITK.L("fa kb-fab-ic", "\uF11B"));
            UITK.OnClick(hintsFab, ToggleHints);
            root.Add(hintsFab);
            ScheduleHintsWiggle();
            // The hints start in the Home context with gamepad off; the 250 ms poll below corrects
            // both.
            presenter.SetHints(DockHintContext.Dock, false);
            FillHints();
            hintsBar.schedule.Execute(() =>
            {
                var isGame = HomeScene.Instance != null && presenter.HintsFabShown;
                hintsFab.style.display = isGame ? DisplayStyle.Flex : DisplayStyle.None;
                // When the fab hides while the hints are open, they are toggled shut so the bar is
                // not left open with no way to close it.
                if (!isGame && presenter.HintsOpen) ToggleHints();       // fab hidden with the hints open
                // The bar is refilled only when UpdateHints reports a change of context or input
                // device, not on every tick.
                if (presenter.UpdateHints(CurrentHintCtx(), UINavMng.GamepadActive))  // gamepad input
                    FillHints();
            }).Every(250);
        }

        /// <summary>Rebuilds the hint bar from the presenter's current hints, with the note in front.</summary>
        private void FillHints()
        {
            // The note is rebuilt each time and inserted at index 0, so it always sits before the
            // key chips.
            hintsBar.Clear();
            foreach (var h in presenter.Hints(UITK.IsCompact))
            {
                var wrap = UITK.E("kb-hint");
                wrap.Add(UITK.L(h.Round ? "kb-key kb-pad komik" : "kb-key komik", h.Key));
                wrap.Add(UITK.L("kb-lb", T._(h.TextKey)));
                hintsBar.Add(wrap);
            }
            hintsNote = UITK.L("kb-hint-note komik", T._(presenter.HintsNoteKey));
            hintsBar.Insert(0, hintsNote);
        }

        private void ToggleHints()
        {
            presenter.ToggleHints();
            hintsBar.EnableInClassList("on", presenter.HintsOpen);
            hintsFab.EnableInClassList("on", presenter.HintsOpen);
        }

        /// <summary>Every 8-16s the fab pops with a short wobble while the hints are closed.</summary>
        private void ScheduleHintsWiggle()
        {
            UITK.Once(hintsFab, () =>
            {
                // No wobble while detached from a panel or while the hints are open. The loop
                // still reschedules itself, so it never ends while the fab lives.
                if (hintsFab.panel != null && !presenter.HintsOpen)
                    WiggleHintsFab();
                ScheduleHintsWiggle();
            }, (long)UnityEngine.Random.Range(8000f, 16000f));
        }

        private void WiggleHintsFab()
        {
            var start = Time.realtimeSinceStartup;
            const float duration = 0.7f;
            IVisualElementScheduledItem tick = null;
            tick = hintsFab.schedule.Execute(() =>
            {
                // u runs from 0 to 1 over 0.7 s of real time, so a paused timescale does not stall
                // the wobble.
                var u = (Time.realtimeSinceStartup - start) / duration;
                if (u >= 1f)
                {
                    // At the end the inline rotate and scale are cleared back to the stylesheet
                    // values.
                    hintsFab.style.rotate = StyleKeyword.Null;
                    hintsFab.style.scale = StyleKeyword.Null;
                    tick.Pause();
                    return;
                }
                var fade = 1f - u;
                // Three full swings over the run, starting at ±14 degrees and shrinking linearly
                // to 0.
                var sway = Mathf.Sin(u * Mathf.PI * 6f) * 14f * fade;            // sway in degrees, fading out
                // The scale peaks at 1.08 halfway through, at u = 0.5.
                var pop = 1f + 0.08f * Mathf.Sin(u * Mathf.PI);                  // small bell-curve scale for the pop
                hintsFab.style.rotate = new StyleRotate(new Rotate(new Angle(sway, AngleUnit.Degree)));
                hintsFab.style.scale = new StyleScale(new Scale(new Vector2(pop, pop)));
            }).Every(0);
        }

        private void RegisterShortcuts()
        {
            // Without KeyboardMng no shortcuts are registered, and nothing is bound later.
            if (KeyboardMng.Instance == null) return;
            // The number row and the keypad share each target: 1 Home, 2 Missions, 3 Collection, 4
            // Market, 5 Shop.
            Bind(KeyCode.Alpha1, presenter.GoHome);
            Bind(KeyCode.Keypad1, presenter.GoHome);
            Bind(KeyCode.Alpha2, presenter.GoMissions);
            Bind(KeyCode.Keypad2, presenter.GoMissions);
            Bind(KeyCode.Alpha3, presenter.GoCollection);
            Bind(KeyCode.Keypad3, presenter.GoCollection);
            Bind(KeyCode.Alpha4, presenter.GoMarket);
            Bind(KeyCode.Keypad4, presenter.GoMarket);
            Bind(KeyCode.Alpha5, presenter.GoShop);
            Bind(KeyCode.Keypad5, presenter.GoShop);
            Bind(KeyCode.P, presenter.GoPlay);
            Bind(KeyCode.Space, presenter.GoPlay);
            Bind(KeyCode.F, presenter.GoFriends);
            Bind(KeyCode.D, presenter.GoDeck);
            Bind(KeyCode.M, presenter.GoMenu);
            Bind(KeyCode.Semicolon, presenter.GoMenu);
            Bind(KeyCode.JoystickButton2, presenter.GoPlay);    // gamepad X
            Bind(KeyCode.JoystickButton3, presenter.GoDeck);    // Y
            Bind(KeyCode.JoystickButton7, presenter.GoMenu);    // Start
        }

        private void Bind(KeyCode key, Action act)
        {
            var e = new UnityEvent();
            // The gate is checked at key time, not at bind time, so shortcuts stay registered but
            // do nothing under modals or loaders.
            e.AddListener(() => { if (NavAllowed()) act(); });
            // 10 is the priority handed to KeyboardMng for every dock shortcut.
            var ka = new global::KeyboardActionClass(10, key, e, false);
            UR.KeyboardMng.Instance.RegisterAction(ka);
            // Each action is kept so OnDestroy can unregister exactly these instances.
            kbActions.Add(ka);
        }

        private void OnDestroy()
        {
            presenter?.Dispose();
            UITK.OnCompactChanged -= OnCompactChanged;
            // If KeyboardMng is already gone, there is nothing left to unregister.
            if (KeyboardMng.Instance == null) { kbActions.Clear(); return; }
            foreach (var ka in kbActions) KeyboardMng.Instance.UnregisterAction(ka);
            kbActions.Clear();
        }

        // ----- Screen hooks -----

        /// <summary>Forwards the current view to the presenter's tab state (Changed repaints Render).</summary>
        public void SetActiveTab(string view)
        {
            if (!built) return;
            presenter.SetActiveView(view);
        }

        // Morphing tabs: the active tab turns into a Home button - its icon gives way to the home
        // glyph and its label reads Home; inactive tabs show their icon and their own label.
        private void RenderMorphingTabs()
        {
            foreach (var kvp in tabs)
            {
                var act = presenter.IsActive(kvp.Key);
                kvp.Value.EnableInClassList("act", act);
                icons[kvp.Key].style.display = act ? DisplayStyle.None : DisplayStyle.Flex;
                glyphs[kvp.Key].style.display = act ? DisplayStyle.Flex : DisplayStyle.None;
                // The active tab's label reads Home; tabLabels holds the original text to restore
                // once it is inactive.
                labels[kvp.Key].text = act ? T._("Home") : tabLabels[kvp.Key];
            }
        }

        // Lit rule: the active tab carries the act class, the top bar's Home too while home is
        // current, and the play fab turns gold while play is active.

        private void RenderLitTabs()
        {
            foreach (var kvp in tabs) kvp.Value.EnableInClassList("act", presenter.IsActive(kvp.Key));
            if (railHome != null) railHome.EnableInClassList("act", presenter.HomeActive);
            // The gold state follows play being active.
            UITK.SetGoldPressed(playFab, presenter.IsActive("play"));
        }

        // Lock state comes from the presenter; its Changed event applies the locked class.

        public void RefreshLocked()
        {
            if (!built) return;
            presenter.RefreshLocked();
        }

        // Notification dots come from the presenter; its Changed event shows or hides each tab's dot.

        public void RefreshNotifications()
        {
            if (!built) return;
            presenter.RefreshNotifications();
        }

        // ----- Presenter data and navigation -----

        private sealed class DockData : IDockData
        {
            private readonly DockView view;

            public DockData(DockView view)
            {
                this.view = view;
            }

            /// <summary>
            /// This reads ClintCityPassView.Instance without a null check, so the pass view must
            /// exist whenever locks are evaluated.
            /// </summary>
            public bool Unlocked(PassFeature feature) => global::ClintCityPassView.Instance.IsFeatureUnlocked(feature);

            public bool BattleModeRunning => global::MissionsProgressMng.Instance != null && global::MissionsProgressMng.Instance.IsBMRunning;

            public bool DaresEnabled => global::DaresHandler.IsEnabled;

            public int PendingDares => global::DaresHandler.PendingProposals;

            public void RefreshDares(Action hasPending)
            {
                global::DaresHandler.RefreshPendingCount(count =>
                {
                    // The view check stands between the async count result and the callback into
                    // the dock.
                    if (count > 0 && view != null) hasPending();
                });
            }

            public void LoadSeason(Action<bool> hasUnclaimed)
            {
                global::MissionsHandler.LoadSeasonInfos((season, seasonPlayer) =>
                {
                    // With no season player, hasUnclaimed is never called, so the dot keeps its
                    // previous state.
                    if (seasonPlayer == null) return;
                    hasUnclaimed(seasonPlayer.HasUnclaimedRewards);
                });
            }

            public bool CurrentTaskIsStarterPack =>
                global::ClintCityPassView.Instance.CurrentPassTask != null
                && global::ClintCityPassConfig.StarterPackTasks.Contains(global::ClintCityPassView.Instance.CurrentPassTask.ID);

            public bool ShowNewBloods => global::GameMng.Instance.ClientParameters.ShowNewBloods;

            public void HasPromoGauge(Action<bool> done)
            {
                global::ShopMng.Instance.HasPromoGauge(view.gameObject, promo => done(promo));
            }

            public bool HappyHourOpen => global::SlotMachineHandler.HappyHourOpen;
        }

        private sealed class DockNavigation : IDockNavigation
        {
            public string CurrentView => global::HomeScene.Instance.CurrentView;

            public bool Require(PassFeature feature) => global::ClintCityPassView.RequireUnlocked(feature);

            public void Telemetry(string entry) => global::Telemetry.Dock(entry);

            public void PlaySfx(string name) => global::SoundMng.Instance.PlaySFX(name, 1f);

            public void Home() => global::HomeScene.Instance.OnHome(false);

            public void Go(string view)
            {
                switch (view)
                {
                    case "MarketView": global::HomeScene.Instance.OnMarket(); break;
                    case "CollectionView": global::HomeScene.Instance.OnCollection(); break;
                    case "MissionsView": global::HomeScene.Instance.OnMissions(); break;
                    case "ShopView": global::HomeScene.Instance.OnShop(); break;
                    case "PlayView": global::HomeScene.Instance.OnPlay(); break;
                    // Unknown view names fall through and do nothing.
                    case "CommunityView": global::HomeScene.Instance.OnCommunity(null); break;
                }
            }

            public bool HasCollectionView => global::HomeScene.Instance.CollectionView != null;

            public void OpenCollectionTab(string key)
            {
                var collection = global::HomeScene.Instance.CollectionView;
                if (collection != null) collection.OpenColTab(key);
            }

            public void ShowDecks()
            {
                var collection = global::HomeScene.Instance.CollectionView;
                // Without a collection view, this only navigates to Collection, and the deck list
                // is not opened.
                if (collection == null)
                {
                    global::HomeScene.Instance.OnCollection();
                    return;
                }
                collection.OpenDeckList();
                // The deck list opens first; the screen switches only when Collection is not
                // already current.
                if (global::HomeScene.Instance.CurrentView != "CollectionView") global::HomeScene.Instance.OnCollection();
            }

            public void OpenSite(string path) => global::LinkURL.OpenSitePage(path, false);

            public void ShowHub() => global::HubUITKView.Show();

            public void ShowMarketPopup(string tab) => global::MarketPopupUITKView.Instance?.Show(tab);

            public void ShowMarketHistory() => MarketHistoryModal.Show();

            public void ShowSettings()
            {
                if (global::SettingsUITKView.Instance != null) global::SettingsUITKView.Instance.Show();
            }

            public void ShowSmallMenu()
            {
                if (global::SmallMenuView.Instance != null) global::SmallMenuView.Instance.Show();
            }
        }
    }
}
