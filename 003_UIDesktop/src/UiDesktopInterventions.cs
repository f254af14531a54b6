/*
 * Supplies the desktop variant of many screen compositions: small objects that decide how each
 * screen's visual tree is assembled and laid out. Each class registers a factory with
 * UiCompositions under UiPlatform.Desktop when the runtime starts up. Screens that pass a host get
 * a composition that keeps that host and calls its mount steps in a fixed order. Others simply
 * return desktop flags and offsets. Settings and Shop build their element trees here and write the
 * created elements back into host fields, such as sheet, body, bview and cfBadge, which the host's
 * later calls then read.
 */
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.ProfileScreen;
using UR.Game.Screens.Settings;
using UR.Game.Screens.Shop;
using UR.UI.Foundation;

namespace UI.Desktop {
public sealed class PlayViewComposition : IPlayViewComposition
{
    /// <summary>
    /// SubsystemRegistration runs before any scene loads, so the desktop factory is in place before
    /// a screen asks UiCompositions for its composition. This parameterless form creates the
    /// composition without a host.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register() => UiCompositions.Register<IPlayViewComposition>(UiPlatform.Desktop, () => new PlayViewComposition());
    public UiPlatform Kind { get { return UiPlatform.Desktop; } }
    /// <summary>
    /// Desktop reports true here, so alerts are shown as icons.
    /// </summary>
    public bool AlertsAsIcons { get { return true; } }

    /// <summary>Full-bleed tabs: push the scroll column past the desktop rail and clear its
    /// bottom margin once the panel has real geometry.</summary>
    public void FrameScroll(VisualElement root, ScrollView scroll)
    {
        // The callback fires on every geometry change of root, not just the first, so the margins
        // are applied again after each resize. Each call to FrameScroll registers one more
        // callback.
        root.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // The rail width is read each time the callback runs, so a rail that changes width is
            // picked up on the next geometry change.
            scroll.style.marginLeft   = UiKit.CurrentRailWidth;
            scroll.style.marginBottom = 0f;
        });
    }
}
    public sealed class GallarexComposition : IGallarexViewComposition
    {
        /// <summary>
        /// Host view that owns the actual elements; every call on this composition is forwarded to
        /// it.
        /// </summary>
        private readonly IGallarexViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The host-taking overload registers a factory that receives the screen's host, so
            // each screen instance gets its own composition bound to that host.
            UiCompositions.Register<IGallarexViewCompositionHost, IGallarexViewComposition>(UiPlatform.Desktop,
                h => new GallarexComposition(h));
        }
        public GallarexComposition(IGallarexViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
    }
    public sealed class RoomViewComposition : IRoomViewComposition
    {
        /// <summary>
        /// Holds the current narrow-width handler so that a later FitSheet call can unregister it
        /// before adding a new one. Without this, each call would leave one more live handler
        /// behind.
        /// </summary>
        private EventCallback<GeometryChangedEvent> narrowCb;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => UiCompositions.Register<IRoomViewComposition>(UiPlatform.Desktop,
            () => new RoomViewComposition());
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void DecorateRoot(VisualElement root)
        {
            // Only the phone class is added. On a desktop-width layout the root is left
            // undecorated.
            if (UiKit.PhoneLayout) root.AddToClassList("rm--phone");
        }
        public void FitSheet(VisualElement root, VisualElement sheet)
        {
            // Removes the handler from the previous FitSheet call. If root differs from the
            // earlier call, the old handler stays on the old root.
            if (narrowCb != null) root.UnregisterCallback(narrowCb);
            narrowCb = e =>
            {
                // The lambda captures sheet. A null sheet makes the handler do nothing rather than
                // throw.
                var sh = sheet; if (sh == null) return;
                // Toggles the narrow class from the new width on each resize. For example, 800
                // switches it on and 1280 switches it off; exactly 992 counts as wide.
                sh.EnableInClassList("rm-narrow", e.newRect.width < 992f);
            };
            root.RegisterCallback(narrowCb);
            // The handler only runs on a later geometry change, so the class is also set once
            // right away.
            float w = root.layout.width;
            // Before the first layout pass, width is NaN. That case is treated as narrow, so the
            // sheet begins in the narrow style until real geometry arrives.
            sheet.EnableInClassList("rm-narrow", float.IsNaN(w) || w < 992f);
        }
    }
    public sealed class SalesPopupComposition : ISalesPopupUITKViewComposition
    {
        private readonly ISalesPopupUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered like the other host compositions. Mount hands the whole build to the
            // host's MountSheet.
            UiCompositions.Register<ISalesPopupUITKViewCompositionHost, ISalesPopupUITKViewComposition>(UiPlatform.Desktop,
                h => new SalesPopupComposition(h));
        }
        public SalesPopupComposition(ISalesPopupUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
    }
    public sealed class SeasonLevelComposition : ISeasonLevelUITKViewComposition
    {
        private readonly ISeasonLevelUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<ISeasonLevelUITKViewCompositionHost, ISeasonLevelUITKViewComposition>(UiPlatform.Desktop,
                h => new SeasonLevelComposition(h));
        }
        public SeasonLevelComposition(ISeasonLevelUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
        /// <summary>
        /// Separate from Mount, so the host decides when the countdown is mounted relative to the
        /// sheet.
        /// </summary>
        public void MountTimer() { v.MountCountdown(); }
    }
    public sealed class RewardsCalendarComposition : IRewardsCalendarUITKViewComposition
    {
        private readonly IRewardsCalendarUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IRewardsCalendarUITKViewCompositionHost, IRewardsCalendarUITKViewComposition>(UiPlatform.Desktop,
                h => new RewardsCalendarComposition(h));
        }
        public RewardsCalendarComposition(IRewardsCalendarUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
    }
    public sealed class RewardsViewComposition : IRewardsViewComposition
    {
        private readonly IRewardsViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IRewardsViewCompositionHost, IRewardsViewComposition>(UiPlatform.Desktop,
                h => new RewardsViewComposition(h));
        }
        public RewardsViewComposition(IRewardsViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// Desktop puts a Notifications button ahead of Ok, so the won items can be looked at
        /// straight away.
        /// </summary>
        public void AddSummaryFooterButtons(VisualElement footer)
        {
            // Adds only the Notifications button. Because the summary says it sits ahead of Ok,
            // the Ok button has to be added after this call by the caller.
            footer.Add(UiKit.Btn("btn", T._("Notifications"), v.OnNotifications));
        }
        public VisualElement SummaryGrid()
        {
            // Each call returns a new grid element; nothing is cached, so calling it twice gives
            // two separate grids.
            var grid = UiKit.E("rw-grid");
            // The landscape modifier is added on top of the base grid class, so styles for the
            // base class still apply.
            grid.AddToClassList("rw-grid--land");
            return grid;
        }
    }
public sealed class RewardsPreviewComposition : IRewardsPreviewComposition
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register() => UiCompositions.Register<IRewardsPreviewComposition>(UiPlatform.Desktop, () => new RewardsPreviewComposition());
    public UiPlatform Kind { get { return UiPlatform.Desktop; } }
    /// <summary>
    /// Desktop asks for the short form of the draw labels.
    /// </summary>
    public bool ShortDrawLabels { get { return true; } }
    /// <summary>
    /// Empty on purpose in the sense that desktop adds nothing to the sheet; the sheet stays as the
    /// caller built it.
    /// </summary>
    public void MountSheet(VisualElement sheet) { }
}
    public sealed class NewBloodsComposition : INewBloodsUITKViewComposition
    {
        private readonly INewBloodsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<INewBloodsUITKViewCompositionHost, INewBloodsUITKViewComposition>(UiPlatform.Desktop,
                h => new NewBloodsComposition(h));
        }
        public NewBloodsComposition(INewBloodsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount()
        {
            // Order matters: the root must exist before the scrim and sheet are added. The scrim
            // is added before the sheet, so the sheet is drawn above it, because later children
            // draw on top in UI Toolkit.
            v.MountRoot();
            v.AddScrim();
            v.AddSheet();
        }
        /// <summary>
        /// Forwards the element the host prefers to UiKit.FocusInitial; the composition picks no
        /// focus target of its own.
        /// </summary>
        public void FocusInitial(VisualElement preferred) { UiKit.FocusInitial(preferred); }
    }
    public sealed class RiftViewComposition : IRiftViewComposition
    {
        private readonly IRiftViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => UiCompositions.Register<IRiftViewCompositionHost, IRiftViewComposition>(UiPlatform.Desktop,
            h => new RiftViewComposition(h));
        public RiftViewComposition(IRiftViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// On desktop, skill details are shown in a bubble.
        /// </summary>
        public bool SkillDetailInBubble { get { return true; } }
        public void ApplyPanel(PanelSettings landscape)
        {
            // The panel settings are swapped only when landscape settings were passed. The desktop
            // scale below is applied in either case.
            if (landscape != null) v.uiDocument.panelSettings = v.DesktopPanelSettings(landscape);
            v.ApplyDesktopScale();
        }
        public void PlaceZoom()
        {
            // The bar modifier class is added before the element moves, so it is styled for the
            // bar as soon as it lands there.
            v.zoomEl.AddToClassList("rift-zoom--bar");
            v.actionsEl.Insert(0, v.zoomEl);   // leftmost slot of the bottom bar
        }
    }
    public sealed class ProgressedMissionsComposition : IProgressedMissionsUITKViewComposition
    {
        private readonly IProgressedMissionsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IProgressedMissionsUITKViewCompositionHost, IProgressedMissionsUITKViewComposition>(UiPlatform.Desktop,
                h => new ProgressedMissionsComposition(h));
        }
        public ProgressedMissionsComposition(IProgressedMissionsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountToast(); }
        /// <summary>
        /// Desktop takes no action when a mission is shown; the toast from Mount is left as it is.
        /// </summary>
        public void MissionShown(PlayerMission m) { }
        /// <summary>
        /// Fixed desktop offsets for the result toast, given as top, right and logo-gap values for
        /// the host to apply.
        /// </summary>
        public float ResultToastTop { get { return 14f; } }
        public float ResultToastRight { get { return 232f; } }
        public float ResultToastLogoGap { get { return 24f; } }
    }
    public sealed class NewsComposition : INewsUITKViewComposition
    {
        private readonly INewsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<INewsUITKViewCompositionHost, INewsUITKViewComposition>(UiPlatform.Desktop,
                h => new NewsComposition(h));
        }
        public NewsComposition(INewsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount()
        {
            v.MountRoot();
            v.AddScrim();
            // The sheet is built first and only then attached to root. AddLoadersParent comes
            // last, so the loaders' parent sits after the sheet in root's child order.
            v.BuildSheet();
            v.root.Add(v.sheet);
            v.AddLoadersParent();
        }
    }
    public sealed class PollComposition : IPollUITKViewComposition
    {
        private readonly IPollUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IPollUITKViewCompositionHost, IPollUITKViewComposition>(UiPlatform.Desktop,
                h => new PollComposition(h));
        }
        public PollComposition(IPollUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount()
        {
            v.MountRoot();
            v.AddScrim();
            v.AddSheet();
        }
    }
    public sealed class RiftHUDComposition : IRiftHUDUITKViewComposition
    {
        private readonly IRiftHUDUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IRiftHUDUITKViewCompositionHost, IRiftHUDUITKViewComposition>(UiPlatform.Desktop,
                h => new RiftHUDComposition(h));
        }
        public RiftHUDComposition(IRiftHUDUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount()
        {
            // The landscape shrink with factor 1.35 is applied to the document before the root
            // gets its landscape class.
            UiKit.ApplyLandscapeUIShrink(v.document, 1.35f);
            v.root.AddToClassList("rhud--land");
        }
        /// <summary>
        /// Runs after the host has built its tree, so the navigation is attached to a root that
        /// already has its content.
        /// </summary>
        public void AfterBuild() { UiKit.AttachRiftNav(v.root); }
    }
    public sealed class RankingsComposition : IRankingsUITKViewComposition
    {
        private readonly IRankingsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IRankingsUITKViewCompositionHost, IRankingsUITKViewComposition>(UiPlatform.Desktop,
                h => new RankingsComposition(h));
        }
        public RankingsComposition(IRankingsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// Passes the phone-layout flag through, so the host can still lay the sheet out for a
        /// phone-sized window while running on desktop.
        /// </summary>
        public void Mount() { v.MountSheet(UiKit.PhoneLayout); }
    }
    public sealed class PresetsModalComposition : IPresetsModalComposition
    {
        private readonly IPresetsModalCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IPresetsModalCompositionHost, IPresetsModalComposition>(UiPlatform.Desktop,
                h => new PresetsModalComposition(h));
        }
        public PresetsModalComposition(IPresetsModalCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// The caller supplies the box, and the host mounts the table inside it.
        /// </summary>
        public void Mount(VisualElement box) { v.MountTable(box); }
    }
    public sealed class SettingsComposition : ISettingsUITKViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<ISettingsUITKViewCompositionHost, ISettingsUITKViewComposition>(UiPlatform.Desktop,
                h => new SettingsComposition(h));
        }

        /// <summary>
        /// Desktop turns on text size, display settings and a quit button. Capabilities not set
        /// here keep the defaults of SettingsCapabilities.
        /// </summary>
        public SettingsCapabilities Capabilities { get; } = new SettingsCapabilities
        {
            TextSize = true, DisplaySettings = true, QuitButton = true,
        };

        private readonly ISettingsUITKViewCompositionHost v;
        public SettingsComposition(ISettingsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }

        /// <summary>
        /// Builds the sheet (scrim, head, body) and the choice picker beside it. The root stays
        /// click-through until the view opens the sheet; the picker stays hidden until a choice
        /// opens, and shows as a centred modal on desktop.
        /// </summary>
        public void Mount()
        {
            var root = v.root;
            // Clearing first makes Mount rebuildable: a second call replaces the whole tree
            // instead of stacking a second sheet.
            root.Clear();
            // The Contains check keeps repeated Mount calls from adding the same theme sheet
            // twice. A null theme is skipped.
            if (v.themeStyleSheet != null && !root.styleSheets.Contains(v.themeStyleSheet)) root.styleSheets.Add(v.themeStyleSheet);
            root.AddToClassList("root");
            // Ignore lets clicks pass through the root to what lies beneath until the scrim and
            // sheet handle them.
            root.pickingMode = PickingMode.Ignore;

            v.scrim = UiKit.E("scrim");
            // Clicking the scrim outside the sheet hides the view, the same as the close button.
            UiKit.OnClick(v.scrim, v.Hide);
            root.Add(v.scrim);

            v.sheet = UiKit.E("sheet gp-sheet");
            v.sheet.Add(UiKit.E("grab"));
            var head = UiKit.E("sh-head");
            var col = UiKit.E();
            col.style.flexGrow = 1;
            col.Add(UiKit.L("h3", T._("Settings")));
            var sub = new System.Collections.Generic.List<string>();
            // Each subtitle key is translated on its own. With keys for sound and display, the
            // label reads the two translations joined by " · ". With no keys the label is empty.
            foreach (var key in v.presenter.SubtitleKeys) sub.Add(T._(key));
            col.Add(UiKit.L("sub", string.Join(" · ", sub)));
            head.Add(col);
            head.Add(UiKit.CloseBtn(v.Hide));
            v.sheet.Add(head);

            var body = new ScrollView(ScrollViewMode.Vertical)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            body.style.flexGrow = 1;
            // A zero minimum height lets the scroll view shrink inside the sheet's flex column, so
            // long content scrolls instead of pushing the sheet taller.
            body.style.minHeight = 0;
            body.contentContainer.AddToClassList("sheet-content");
            // Swiping the body can dismiss the sheet through the same Hide used by the scrim and
            // close button.
            UiKit.EnableSheetSwipe(body, v.sheet, v.Hide);
            // The body is stored on the host because RenderBody and the host add entries to it
            // later.
            v.body = body;
            v.sheet.Add(body);
            root.Add(v.sheet);

            // The choice scrim and box are added after the sheet, so when shown they draw above
            // it. Both start with display None until the presenter opens a choice.
            v.choiceScrim = UiKit.E("scrim");
            v.choiceScrim.style.display = DisplayStyle.None;
            // Clicking outside an open choice closes only that choice through the presenter, not
            // the whole settings sheet.
            UiKit.OnClick(v.choiceScrim, v.presenter.CloseChoice);
            root.Add(v.choiceScrim);
            v.choiceBox = UiKit.E("sheet gp-sheet gp-modal");
            v.choiceBox.style.display = DisplayStyle.None;
            root.Add(v.choiceBox);
        }

        public void RenderBody()
        {
            // Appends entries to the body without clearing it, so each call should follow a fresh
            // Mount. Calling it twice on the same body lists every entry twice.
            foreach (SettingsEntry entry in v.presenter.Entries) v.body.Add(v.EntryElement(entry));
        }
    }
    public sealed class ShopViewComposition : IShopViewComposition
    {
        private readonly IShopViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IShopViewCompositionHost, IShopViewComposition>(UiPlatform.Desktop,
                h => new ShopViewComposition(h));
        }
        public ShopViewComposition(IShopViewCompositionHost view) { v = view; }
        public FormFactor Kind { get { return FormFactor.Desktop; } }
        /// <summary>
        /// One scrolling column under the prepared root: the chips (New Bloods, Hub), the pending
        /// purchase note, then the body that RenderBody fills.
        /// </summary>
        public void Mount()
        {
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            // The scroll is stored on the host before it is filled, so the host can reach it while
            // the column is being built.
            v.uiScroll = scroll;
            scroll.AddToClassList("screen-scroll");
            UiKit.ClearDock(scroll);
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UiKit.EnableDragScroll(scroll);
            var content = scroll.contentContainer;
            content.AddToClassList("screen-content");
            UiKit.ApplyScreenLandscape(scroll);
            var chips = UiKit.E("mkt-chips");
            v.uiTabChips.Clear();
            // The chip is made with empty text and gets two labels instead, so the short tag and
            // the name can be styled apart.
            var nbChip = UiKit.Btn("chip", "", v.OpenNewBloods);
            nbChip.Add(UiKit.L("chip-lbl chip-nb komik", "NB"));
            nbChip.Add(UiKit.L("chip-lbl", " New Bloods"));
            chips.Add(nbChip);
            chips.Add(UiKit.Btn("chip", T._("Hub"), v.OpenHub));
            content.Add(chips);
            // The note and the body container are empty placeholders kept on the host. RenderBody
            // fills bview, and the host writes into pendingNote.
            v.pendingNote = UiKit.E();
            content.Add(v.pendingNote);
            v.bview = UiKit.E();
            content.Add(v.bview);
            // The column is attached to uiRoot last, after the chips, note and body are in place.
            v.uiRoot.Add(scroll);
        }
        public void RenderBody()
        {
            // Root-element refs and the gauge hook delegate must die with the old tree.
            v.ClearSinglesCards3D();
            v.ClearLottoStages();
            v.bview.Clear();
            // The badge is removed from its parent and the field set to null, so the check at 422
            // can make a new one without leaving the old badge in the tree.
            v.cfBadge?.RemoveFromHierarchy(); v.cfBadge = null;
            v.ResetGaugeHooks();
            v.packPriceTags.Clear();

            // The lottery section, with its marker, is added only when a lottery is present, and
            // it always comes before Packs.
            if (v.uiLottery != null)
            {
                v.bview.Add(v.Marker("section:lottery"));
                v.bview.Add(v.LotteryBanner(slabOnStand: true));
            }
            // Each section starts with a marker named by its section anchor, so the host can
            // locate and scroll to that section.
            v.bview.Add(v.Marker(ShopPresenter.SectionAnchor(ShopSection.Packs)));
            var packsTab = UiKit.E("shop-site-sec ur-skin");
            UiKit.UrSkinAttach(packsTab);
            packsTab.Add(UiKit.L("shop-site-t komik", T._("Packs")));
            packsTab.Add(UiKit.L("shop-site-d", T._("As soon as you have enough Credits, pick one of the packs below to get new characters. Click a pack and confirm: the characters go straight into your Collection!")));
            // The empty note shows only when there are no packs and no promo gauge. With no packs
            // but a gauge, the else branch runs and the grid holds only the promo card.
            if ((v.uiPacks == null || v.uiPacks.Count == 0) && v.uiPromoGauge == null)
            {
                packsTab.Add(UiKit.L("empty-note muted", T._("No pack.")));
            }
            else
            {
                var holder = UiKit.E("pack-zone pack-zone--phone");
                if (v.uiSkinGauge != null)
                {
                    // The badge is made only when a skin gauge exists. It is kept in cfBadge so
                    // the next RenderBody can remove it.
                    v.cfBadge = v.ChromafluxBadge();
                    v.cfBadge.AddToClassList("cf-float--inline");   // one line above Packs
                    holder.Add(v.cfBadge);
                }
                var grid = UiKit.E("pack-grid-land");
                AddAnchoredPackTiles(grid);
                holder.Add(grid);
                packsTab.Add(holder);
            }
            v.bview.Add(packsTab);

            // Credits tab, unless purchases are self-excluded.
            if (!v.shopPresenter.PurchasesSelfExcluded)
            {
                v.bview.Add(v.Marker(ShopPresenter.SectionAnchor(ShopSection.Credits)));
                v.RenderCreditsTab();
            }

            // Singles tab.
            v.bview.Add(v.Marker(ShopPresenter.SectionAnchor(ShopSection.Singles)));
            v.RenderSinglesTab();
        }
        /// <summary>Pack tiles, with the promo card placed ahead of the first non-starter pack
        /// (or last when there is none). Each tile is named with the anchor prefix and its pack ID.</summary>
        private void AddAnchoredPackTiles(VisualElement holder)
        {
            // Starting as true when there is no promo gauge means the promo card is never added in
            // that case.
            bool promoUsed = v.uiPromoGauge == null;
            if (v.uiPacks != null)
            {
                foreach (var p in v.uiPacks)
                {
                    // The promo goes just before the first pack that is not a starter. For packs
                    // starter A, starter B and C, the order is A, B, promo, C.
                    if (!promoUsed && !p.IsStarter)
                    {
                        holder.Add(v.PromoCard());
                        promoUsed = true;
                    }
                    var tile = v.PackCard(p);
                    // Tile names follow the anchor prefix, then "pack:", then the ID. A pack with
                    // ID 7 is named with the prefix followed by "pack:7".
                    tile.name = v.AnchorPrefix + "pack:" + p.ID;
                    holder.Add(tile);
                }
            }
            // Reached when every pack is a starter or uiPacks is null. The promo card then goes
            // after all the tiles, or stands alone.
            if (!promoUsed) holder.Add(v.PromoCard());
        }
        /// <summary>
        /// Desktop builds no popup of its own and returns the host's default popup for every entry
        /// and popup.
        /// </summary>
        public VisualElement BuildPopup(LayerEntry entry, ShopPopup popup) { return v.DefaultPopup(entry, popup); }
    }
    public sealed class ShopPackInfoComposition : IShopPackInfoViewComposition
    {
        private readonly IShopPackInfoViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IShopPackInfoViewCompositionHost, IShopPackInfoViewComposition>(UiPlatform.Desktop,
                h => new ShopPackInfoComposition(h));
        }
        public ShopPackInfoComposition(IShopPackInfoViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
    }
    public sealed class SiteModalComposition : ISiteModalComposition
    {
        private readonly ISiteModalCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<ISiteModalCompositionHost, ISiteModalComposition>(UiPlatform.Desktop,
                h => new SiteModalComposition(h));
        }
        public SiteModalComposition(ISiteModalCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// This host mounts a plate through MountPlate, not a sheet like the other modals here.
        /// </summary>
        public void Mount() { v.MountPlate(); }
    }
    public sealed class PhoneNumberInputComposition : IPhoneNumberInputUITKViewComposition
    {
        private readonly IPhoneNumberInputUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IPhoneNumberInputUITKViewCompositionHost, IPhoneNumberInputUITKViewComposition>(UiPlatform.Desktop,
                h => new PhoneNumberInputComposition(h));
        }
        public PhoneNumberInputComposition(IPhoneNumberInputUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount()
        {
            // Unlike the other scrim-and-sheet mounts, no MountRoot is called here, so the host's
            // root has to exist before Mount.
            v.AddScrim();
            v.AddSheet();
        }
    }
    public sealed class PlayerActionsComposition : IPlayerActionsUITKViewComposition
    {
        private readonly IPlayerActionsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IPlayerActionsUITKViewCompositionHost, IPlayerActionsUITKViewComposition>(UiPlatform.Desktop,
                h => new PlayerActionsComposition(h));
        }
        public PlayerActionsComposition(IPlayerActionsUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
        public void FocusInitial(VisualElement field) { UiKit.FocusInitial(field); }
    }
    public sealed class ProfileComposition : IProfileUITKViewComposition
    {
        /// <summary>
        /// Desktop allows pinning and moves focus when the profile renders. Other capabilities keep
        /// their defaults.
        /// </summary>
        public ProfileCapabilities Capabilities { get; } = new ProfileCapabilities
        {
            CanPin = true, FocusOnRender = true,
        };

        private readonly IProfileUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IProfileUITKViewCompositionHost, IProfileUITKViewComposition>(UiPlatform.Desktop,
                h => new ProfileComposition(h));
        }
        public ProfileComposition(IProfileUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        public void Mount() { v.MountSheet(); }
    }
    public sealed class ProgressedTaskComposition : IProgressedTaskUITKViewComposition
    {
        private readonly IProgressedTaskUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IProgressedTaskUITKViewCompositionHost, IProgressedTaskUITKViewComposition>(UiPlatform.Desktop,
                h => new ProgressedTaskComposition(h));
        }
        public ProgressedTaskComposition(IProgressedTaskUITKViewCompositionHost view) { v = view; }
        public UiPlatform Kind { get { return UiPlatform.Desktop; } }
        /// <summary>
        /// Mount only mounts the toast; any positioning is left to the host.
        /// </summary>
        public void Mount() { v.MountToast(); }
    }
}
