/*
 * Builds and runs the home screen as a UI Toolkit tree inside one vertical scroll. The scroll
 * holds account banners, a shuffled strip of event cards, a news slider, a spot feed, rankings and
 * a daily contract. Blocks go either into landscape columns or into a reorderable stack. OnEnable
 * starts a coroutine that waits for the document root, then Build creates every section empty and
 * RefreshAll fills them from asynchronous callbacks, many of which show a pulsing skeleton first.
 * Ranking and contract data come through HomePresenter, whose Changed flags pick the render to
 * run. The nested HomeData, HomeHost and Services classes collect every call into the game's
 * singleton managers, and Build can run again on a layout change, so callbacks tied to the root
 * are guarded to register once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.HomeScreen;
using UR.UI.Foundation;

namespace NewUI {

    /// <summary>
    /// Owns the home UIDocument and also acts as the composition host, so the platform composition
    /// can reach the root, the session hint flag and the background loaders through explicit
    /// interface members.
    /// </summary>
    public class HomeUITKView : MonoBehaviour, IHomeUITKViewCompositionHost {
        [Header("UI Toolkit")]
        [SerializeField] private UIDocument document;
        /// <summary>
        /// Added to the root only when the root does not already list it, so repeated builds on the
        /// same root never stack the sheet.
        /// </summary>
        [SerializeField] private StyleSheet themeStyleSheet;
        [Header("Avatar frame sprites (static)")]
        [SerializeField] private Sprite borderBaseSprite;
        [SerializeField] private Sprite borderPurpleSprite;

        /// <summary>
        /// Reassigned from the document on every Build, and the chromeRoot and sheenRoot checks
        /// compare against it.
        /// </summary>
        private VisualElement root;
        /// <summary>
        /// The section container inside the vertical scroll. FitEvents, FillSpotFriends and
        /// NewsCard read layout classes on it, such as stage-content--phone, to size cards and cap
        /// counts.
        /// </summary>
        private VisualElement content;
        private VisualElement ccpassBanner, ccStamps, ccDot;
        private Label ccTitleLbl, ccSubLbl, ccTaskLbl;
        private VisualElement eventsSection, eventsRow, aiBotSection, aiBotEvHost, seasonCard, newsSection, newsRow, rankSection, rankTabsRow, rankCard, missionsSection, missionsCard;
        private Label missionsTitle, rankSlideTitle;
        private VisualElement rankDots;
        /// <summary>
        /// Each tab label stores its ranking name in userData. RenderRankingSelected reads these
        /// labels to mark the active tab and to build the dots, even though the row holding them
        /// stays hidden.
        /// </summary>
        private readonly List<VisualElement> rankTabs = new List<VisualElement>();
        private const string PRESETS_RANKING = "presets";
        private HomePresenter presenter;
        /// <summary>
        /// Created on first access, and its Changed event is hooked only then, so every
        /// presenter-driven render goes through OnPresenterChanged exactly once per change.
        /// </summary>
        public HomePresenter Presenter {
            get {
                if (presenter == null) {
                    presenter = new HomePresenter(new HomeData(this), new HomeHost());
                    presenter.Changed += OnPresenterChanged;
                }
                return presenter;
            }
        }

        private IHomeUITKViewComposition composition;

        /// <summary>
        /// Resolved lazily for the current platform and cached, so Build, the chrome callback and
        /// the layout code all share one composition per view.
        /// </summary>
        private IHomeUITKViewComposition Composition => composition ?? (composition = CreateComposition(UiPlatforms.Current()));

        /// <summary>
        /// The view passes itself as the host, so the composition works through the
        /// IHomeUITKViewCompositionHost members defined below.
        /// </summary>
        private IHomeUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IHomeUITKViewCompositionHost, IHomeUITKViewComposition>(p, this);


        /// <summary>
        /// Preferred event-card width in pixels. FitEvents divides the viewport plus one gap by
        /// this width plus the gap to decide how many cards fit in one view.
        /// </summary>
        private const float WidgetTargetWidth = 267f;
        // phone peek: the next card partly shows from the right
        private const float PhonePeekShare = 0.86f;
        /// <summary>
        /// Sheen overlays that the shared driver picks from at random. The driver prunes entries
        /// that have left the panel on each tick, so stale ones do not pile up across refreshes.
        /// </summary>
        private readonly List<VisualElement> sheens = new List<VisualElement>();
        /// <summary>
        /// A child object created once under this transform. RefreshAll destroys everything under
        /// it before reloading, so loaders from an earlier refresh do not linger.
        /// </summary>
        private Transform loadersParent;
        /// <summary>
        /// Set at the very end of Build. Refresh entry points, the compact-layout handler and the
        /// highlight setter all return or defer until it is true.
        /// </summary>
        private bool built;
        /// <summary>
        /// Rebuilt on every Build so it captures the newest scroll view. The geometry and
        /// screen-top callbacks that call it are registered only once per root and reach it through
        /// this field.
        /// </summary>
        private Action applyChrome;
        /// <summary>
        /// Remember which root already carries the chrome callbacks and the sheen driver, so
        /// rebuilding on the same root does not register them a second time.
        /// </summary>
        private VisualElement chromeRoot, sheenRoot;
        /// <summary>
        /// One reorder controller per block group. The landscape layout uses hero, main and side,
        /// and the stacked layout uses hero and grid. ExitReorder tolerates any of them being null.
        /// </summary>
        private BlockReorder heroReorder, gridReorder, mainReorder, sideReorder;
        /// <summary>
        /// Number of whole cards visible at once, written by FitEvents and read by paging, the
        /// arrows and the dots. It stays at 1 until the first fit runs.
        /// </summary>
        private int eventsPerView = 1;
        private VisualElement delBanner, mailBanner, mailCheckBanner, newsChar, eventsDots;
        private Label mailCheckLinkLbl, delBannerLbl;
        /// <summary>
        /// Horizontal scroll offset captured at pointer down. On pointer up it is compared with the
        /// new offset to decide whether a swipe moved a page.
        /// </summary>
        private float eventsDownX;
        private ScrollView eventsScroll;
        private static bool eventsHintUsed;
        private SlideHint eventsHint;
        private const float NewsSlideSeconds = 6f;
        private const int NewsSlidesMax = 6;
        /// <summary>
        /// Maps each event card to the shadow element inserted behind it in the same row.
        /// FrameWidgets drops pairs whose card is no longer in that row.
        /// </summary>
        private readonly Dictionary<VisualElement, VisualElement> widgetShadows = new Dictionary<VisualElement, VisualElement>();
        private VisualElement newsFoot;
        /// <summary>
        /// Index of the slide currently shown, always kept in range by the modulo in ShowNews.
        /// </summary>
        private int newsIndex;
        private bool newsHover;
        /// <summary>
        /// Unscaled time of the last slide change. The once-a-second ticker advances only when
        /// NewsSlideSeconds have passed since this moment.
        /// </summary>
        private float newsNavAt;
        private readonly List<VisualElement> newsSlides = new List<VisualElement>();
        private readonly List<VisualElement> newsDots = new List<VisualElement>();
        private VisualElement welcomeSection, welcomeRow, friendsSection, friendsRow;
        /// <summary>
        /// Poll interval for the friends list in milliseconds, which is 20 seconds.
        /// </summary>
        private const long FriendsPollMs = 20000;
        private VisualElement spotSectionRoot, spotBody;
        /// <summary>
        /// Upper bound on friend faces in the spot header outside the phone layout, where the cap
        /// drops to two.
        /// </summary>
        private const int SpotFacesMax = 5;
        private const int SpotCardsMax = 5;
        private Label spotFollowersLbl, spotFollowingLbl;
        private VisualElement spotFriends;
        /// <summary>
        /// Avatar size handed to the top bar when the reveal starts over the chip.
        /// </summary>
        private const float MicrochipAvatarSize = 132f;
        /// <summary>
        /// Cached across all instances. MicroChipSprite fills it from Resources on first use.
        /// </summary>
        private static Sprite _microChipSprite;
        private const string MadClanzPath = "/game/play/webgames/madclanz/";
        /// <summary>
        /// Matches any angle-bracket tag or square-bracket tag. For example, "&lt;b&gt;Hi&lt;/b&gt;
        /// [img]x" becomes " Hi   x", and after the whitespace collapse in FillNewsSlider it reads
        /// "Hi x".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _htmlTagRx = new System.Text.RegularExpressions.Regex("<[^>]*>|\\[[^\\]]*\\]");
        /// <summary>
        /// Matches opening and closing link tags in any letter case, with their attributes, and
        /// leaves the text between them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _linkTagRx = new System.Text.RegularExpressions.Regex("</?link[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// The background URL comes from the news manager, so loading waits for news. The scene
        /// instance is checked again inside the callback because it can be gone by the time news
        /// arrives. Only the first background loads here, with true as the last argument, and the
        /// second and third background objects are switched off right away.
        /// </summary>
        private void LoadWebBackground() {
            if (HomeScene.Instance==null) return;
            NewsMng.Instance.LoadNews(gameObject, () => {
                if (HomeScene.Instance==null) return;
                HomeScene.Instance.LoadServerBackground(gameObject, NewsMng.Instance.MobileBackground1URL, HomeScene.Instance.HomeBackground, true);
            });
            if (HomeScene.Instance.HomeBackground2!=null) HomeScene.Instance.HomeBackground2.gameObject.SetActive(false);
            if (HomeScene.Instance.HomeBackground3!=null) HomeScene.Instance.HomeBackground3.gameObject.SetActive(false);
        }

        /// <summary>
        /// Loads all three backgrounds, each from its own URL and target, with false as the last
        /// argument. Nothing is hidden here, unlike LoadWebBackground.
        /// </summary>
        private void LoadMobileBackgrounds() {
            if (HomeScene.Instance==null) return;
            NewsMng.Instance.LoadNews(gameObject, () => {
                if (HomeScene.Instance==null) return;
                HomeScene.Instance.LoadServerBackground(gameObject, NewsMng.Instance.MobileBackground1URL, HomeScene.Instance.HomeBackground, false);
                HomeScene.Instance.LoadServerBackground(gameObject, NewsMng.Instance.MobileBackground2URL, HomeScene.Instance.HomeBackground2, false);
                HomeScene.Instance.LoadServerBackground(gameObject, NewsMng.Instance.MobileBackground3URL, HomeScene.Instance.HomeBackground3, false);
            });
        }

        /// <summary>
        /// The arrows pass -1 or +1. The presenter moves the selection and reports it back through
        /// Changed.
        /// </summary>
        private void StepRanking(int dir) {
            Presenter.StepRanking(dir);
        }

        /// <summary>
        /// The composition reaches the view only through these explicit members, so they stay out
        /// of the class's public surface.
        /// </summary>
        VisualElement IHomeUITKViewCompositionHost.Root => root;
        // persists for the session
        bool IHomeUITKViewCompositionHost.EventsHintUsed { get => eventsHintUsed; set => eventsHintUsed = value; }
        void IHomeUITKViewCompositionHost.LoadMobileBackgrounds() => LoadMobileBackgrounds();
        void IHomeUITKViewCompositionHost.LoadWebBackground() => LoadWebBackground();
        /// <summary>
        /// Skipped quietly when no home scene instance exists.
        /// </summary>
        void IHomeUITKViewCompositionHost.UseServerScenery() { if (HomeScene.Instance!=null) HomeScene.Instance.UseServerScenery(); }

        /// <summary>
        /// Disposes the presenter only if the Presenter property ever created it.
        /// </summary>
        private void OnDestroy() {
            presenter?.Dispose();
        }

        /// <summary>
        /// HomeChange is a set of flags, so one notification can carry several bits. They run in a
        /// fixed order: tabs, selection, presets, board, contract. That way a selection's skeleton
        /// is drawn before a board arriving in the same call replaces it. Preset and contract
        /// renders are skipped while their cards are not attached to a panel.
        /// </summary>
        private void OnPresenterChanged(HomeChange c) {
            if ((c & HomeChange.RankingTabs) != 0) RenderRankingTabs();
            if ((c & HomeChange.RankingSelected) != 0) RenderRankingSelected();
            if ((c & HomeChange.PresetRanking) != 0 && rankCard.panel != null) RenderPresetRanking(Presenter.TopPresets);
            if ((c & HomeChange.RankingBoard) != 0) RenderRanking(Presenter.RankingBoard);
            if ((c & HomeChange.Contract) != 0 && missionsCard != null && missionsCard.panel != null) RenderContractAny(Presenter.Contract);
        }

        // feature locked behind a Clint City Pass step, one flag from the server
        private static bool Unlocked(PassFeature f) => Services.Unlocked(f);

        /// <summary>
        /// Same check as Unlocked(PassFeature.SEASONS), in a form used where a property reads
        /// better.
        /// </summary>
        private static bool SeasonsUnlocked => Services.Unlocked(PassFeature.SEASONS);

        /// <summary>
        /// Every enable subscribes to the service events and starts a fresh build, and OnDisable
        /// removes the same handlers, so the pairs stay balanced across repeated enable and
        /// disable. A highlight stored while the screen was inactive is replayed 0.9 s later,
        /// giving the build coroutine time to finish first.
        /// </summary>
        void OnEnable() {
            Services.BreakingPointChanged += RenderBreakingPoint;
            Services.ContractChanged += OnContractChanged;
            StartCoroutine(BuildAndLoad());
            if (pendingHighlight != PassHighlight.NONE) Invoke(nameof(ShowPendingHighlight), 0.9f);
            StartEventsHint();
            UITK.OnCompactChanged += OnCompactChanged;
        }

        /// <summary>
        /// Besides unsubscribing, this stops the events hint and leaves reorder mode, so no dragged
        /// block chips stay on the shared root while the screen is disabled.
        /// </summary>
        void OnDisable() {
            Services.BreakingPointChanged -= RenderBreakingPoint;
            Services.ContractChanged -= OnContractChanged;
            StopEventsHint();
            ExitReorder();
            UITK.OnCompactChanged -= OnCompactChanged;
        }
        /// <summary>
        /// Ignored until the first build has finished. Afterwards it rebuilds the tree for the new
        /// layout and refills it, because Build leaves every section empty.
        /// </summary>
        void OnCompactChanged() { if (!built || document == null || document.rootVisualElement == null) return; Build(); RefreshAll(); }

        /// <summary>
        /// Waits one frame at a time for the document root. The order matters: Build creates the
        /// elements and sets built, the home entry runs, RefreshAll fills the sections (it does
        /// nothing before built), and the progression checks run last.
        /// </summary>
        private IEnumerator BuildAndLoad() {
            while (document==null || document.rootVisualElement==null) yield return null;
            Build();
            RunHomeEntry();
            RefreshAll();
            RunProgressionChecks();
        }

        private void RunProgressionChecks() => Presenter.RunProgressionChecks();

        // toasts own the visuals, the old pop-ups are the fallback when they're missing
        private static void Toast(Action<HomeToastView> show, Action fallback) {
            var toast = Services.Toast;
            if (toast != null) show(toast);
            else fallback?.Invoke();
        }

        private void RunHomeEntry() => Presenter.RunEntry();

        /// <summary>
        /// Rebuilds the whole tree from scratch. It can run more than once per view, so per-root
        /// registrations below are guarded.
        /// </summary>
        private void Build() {
            // chips left in the root by another screen would float over this one
            ExitReorder();
            root = document.rootVisualElement;
            // Clearing drops every previous element. After this call all section fields point at
            // fresh elements, and any callback still holding an old element finds it detached.
            root.Clear();
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
            UR.Bootstrap.PlatformStyles.Add(root);
            root.AddToClassList("root"); root.AddToClassList("screen-root");
            // The root itself takes no pointer events, while its children still do.
            root.pickingMode = PickingMode.Ignore;
            // The floating news character is only built for non-touch-first input, so on touch
            // layouts newsChar stays null and RefreshNewsCharacter returns early.
            if (!UITK.TouchFirst) BuildNewsCharacter();
            var scroll = new ScrollView(ScrollViewMode.Vertical) { verticalScrollerVisibility = ScrollerVisibility.Hidden, horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            scroll.AddToClassList("screen-scroll");
            UITK.ClearDock(scroll);
            UITK.EnableDragScroll(scroll);
            root.Add(scroll);
            content = UITK.E("stage-content");
            scroll.Add(content);
            Composition.DecorateScroll(scroll);
            // Runs on every geometry change and screen-top change. The top padding follows the
            // screen top, and the bottom margin is 64 plus the safe-area bottom, so a 34 px safe
            // area gives a 98 px margin.
            applyChrome = () => {
                UITK.GetSafeArea(root, out _, out var safeBottom);
                root.style.paddingTop = UITK.ScreenTop(root);
                scroll.style.marginBottom = 64 + safeBottom;
                Composition.ApplyChrome(scroll);
            };
            // A rebuild on the same root would otherwise add a second geometry callback and a
            // second screen-top binding, and each would run applyChrome again.
            if (!ReferenceEquals(chromeRoot, root)) {
                chromeRoot = root;
                root.RegisterCallback<GeometryChangedEvent>(_ => applyChrome?.Invoke());
                UITK.BindScreenTop(root, () => applyChrome?.Invoke());
            }
            // The order these sections are built in sets their initial order in content. The
            // layout step afterwards moves them into columns or reorders them.
            BuildAccountDeletionBanner();
            BuildMailBouncedBanner();
            BuildMailCheckBanner();
            BuildCCPassBanner();
            BuildEventsSection();
            BuildAIBotSection();
            BuildNewsSection();
            BuildWelcomeSection();
            BuildFriendsSection();
            BuildSpotTicker();
            BuildRankingsSection();
            BuildMissionsSection();
            // Both targets are registered after the sections exist. The pass banner is registered
            // while it is still detached, since RefreshEvents only inserts it into the strip
            // later.
            SpotlightTargets.Register("home-ccpass", ccpassBanner);
            SpotlightTargets.Register("home-spot", spotSectionRoot);
            // The wide layout moves blocks into hero and column containers. Otherwise blocks stay
            // in content and are reordered in place.
            if (UITK.WideLayout) ReflowLandscape(); else BuildCompactReorder();
            // Created only the first time, because the transform outlives rebuilds.
            if (loadersParent==null) { var go = new GameObject("HomeLoaders", typeof(RectTransform)); go.transform.SetParent(transform, worldPositionStays: false); loadersParent = go.transform; }
            RegisterSheen(ccpassBanner);
            StartSheenDriver();
            // Set last, so no refresh can touch half-built sections.
            built = true;
        }

        private void RegisterSheen(VisualElement host) => RegisterSheen(sheens, host);

        // static: every screen with category strips reuses it
        public static void RegisterSheen(List<VisualElement> sheens, VisualElement host) {
            if (host == null) return;
            // replaces the sheen already on a reused render
            var stale = host.Q(null, "sheen-clip");
            if (stale != null) { sheens.Remove(stale.Q(null, "sheen")); stale.RemoveFromHierarchy(); }
            var s = UITK.AttachSheen(host);
            // AttachSheen can return null, and then nothing is tracked.
            if (s != null) sheens.Add(s);
        }

        /// <summary>
        /// Gives every strip card a sheen except cards carrying the bot class.
        /// </summary>
        public static void RegisterStripSheens(VisualElement row, List<VisualElement> sheens) {
            foreach (var card in row.Query<VisualElement>(null, "ev-card").ToList())
                if (!card.ClassListContains("bot")) RegisterSheen(sheens, card);
        }

        /// <summary>
        /// Starts the driver at most once per root element. Later builds only refill the shared
        /// sheens list that the running driver already reads.
        /// </summary>
        private void StartSheenDriver() {
            if (ReferenceEquals(sheenRoot, root)) return;
            sheenRoot = root;
            StartSheenDriver(root, sheens);
        }

        // static: other screens with sheens reuse the same driver
        public static void StartSheenDriver(VisualElement root, List<VisualElement> sheens) {
            void Tick() {
                // Removes sheens that were destroyed or detached by a rebuild, so the list only
                // holds live candidates.
                sheens.RemoveAll(s => s == null || s.panel == null);
                var onScreen = new List<VisualElement>();
                foreach (var s in sheens) {
                    var pane = s.parent?.parent;
                    // The sheen's grandparent is the pane it sits in. A pane that is hidden or not
                    // yet laid out is skipped, so sheens never run on invisible cards.
                    if (pane == null || pane.resolvedStyle.display == DisplayStyle.None) continue;
                    if (pane.worldBound.width > 1f) onScreen.Add(s);
                }
                // Picks one visible sheen at random and plays it for 850 ms.
                if (onScreen.Count > 0) UITK.RunSheen(onScreen[UnityEngine.Random.Range(0, onScreen.Count)], 850);
                UITK.Once(root, Tick, UnityEngine.Random.Range(2200, 5400));
            }
            UITK.Once(root, Tick, 1400);
        }

        /// <summary>
        /// Landscape layout: a narrow hero strip across the top, then a main column and a side
        /// column. Each reorder controller appends its blocks into the matching container in the
        /// order it applies.
        /// </summary>
        private void ReflowLandscape() {
            content.AddToClassList("stage-content--land");
            // alert then events then bot hook, narrow column at the top
            var hero = UITK.E("home-hero");
            foreach (var e in new[] { delBanner, eventsSection, aiBotSection }) if (e != null) hero.Add(e);
            content.Add(hero);
            var cols = UITK.E("home-cols");
            var main = UITK.E("home-col home-col--main");
            var side = UITK.E("home-col home-col--side");
            cols.Add(main); cols.Add(side);
            content.Add(cols);
            // Placed in the side column before the side reorder appends its blocks, so the
            // missions section stays first there and is not part of any reorder.
            if (missionsSection != null) side.Add(missionsSection);
            var clock = AnimatedClintCityClock();
            PlateBlocks();
            // The hero key is the same one the stacked layout uses, so both layouts share the same
            // key for the events and bot block order.
            heroReorder = new BlockReorder("home_desk_hero", content, root, els => { foreach (var e in els) hero.Add(e); }, ReorderBottom);
            AddHeroBlocks(heroReorder);
            mainReorder = new BlockReorder("home_desk_main", content, root, els => { foreach (var e in els) main.Add(e); }, ReorderBottom);
            mainReorder.Add("news", newsSection);
            mainReorder.Add("spot", spotSectionRoot);
            sideReorder = new BlockReorder("home_desk_side", content, root, els => { foreach (var e in els) side.Add(e); }, ReorderBottom);
            sideReorder.Add("newcomers", welcomeSection);
            sideReorder.Add("rankings", rankSection);
            sideReorder.Add("clock", clock);
            // Linked before the saved orders are applied.
            BlockReorder.Link(heroReorder, mainReorder, sideReorder);
            heroReorder.ApplySaved(); mainReorder.ApplySaved(); sideReorder.ApplySaved();
        }

        /// <summary>
        /// Builds the clock and animates its icon every 50 ms. t gains 0.05 per tick, so it runs at
        /// about one unit per second. By day the icon turns 24 degrees per unit, one full turn in
        /// 15. At night it swings within plus or minus 12 degrees. The scale breathes between 0.94
        /// and 1.06. Ticks do nothing once the clock is detached.
        /// </summary>
        private VisualElement AnimatedClintCityClock() {
            var clock = UITK.ClintCityClock("home-clock ur-skin");
            UrSkin.Attach(clock);
            var ic = clock.Q(null, "ccclock-ic");
            float t = 0f;
            clock.schedule.Execute(() => {
                if (ic == null || clock.panel == null) return;
                t += 0.05f;
                bool night = clock.ClassListContains("night");
                ic.style.rotate = new StyleRotate(new Rotate(night ? Mathf.Sin(t * 1.6f) * 12f : (t * 24f) % 360f));
                float s = 1f + Mathf.Sin(t * 2.2f) * 0.06f;
                ic.style.scale = new StyleScale(new Vector2(s, s));
            }).Every(50);
            return clock;
        }

        /// <summary>
        /// Gives the main blocks the shared panel look. The missions section is not in this list,
        /// and the stacked phone layout plates it separately.
        /// </summary>
        private void PlateBlocks() {
            foreach (var b in new[] { newsSection, spotSectionRoot, welcomeSection, rankSection })
                if (b != null) { b.AddToClassList("home-panel"); b.AddToClassList("ur-skin"); UrSkin.Attach(b); }
        }

        private float ReorderBottom() => Composition.ReorderBottom();

        /// <summary>
        /// Stacked layout. The reorder callbacks only remember each group's order.
        /// BringOrderToFront then moves every block to the end of content in sequence, hero blocks
        /// first and grid blocks after, so content ends in that combined order whichever group
        /// applies last.
        /// </summary>
        private void BuildCompactReorder() {
            List<VisualElement> heroOrder = null, gridOrder = null;
            content.AddToClassList("stage-content--stack");
            if (UITK.PhoneLayout) content.AddToClassList("stage-content--phone");
            if (UITK.PhoneLayout && eventsSection != null) eventsSection.AddToClassList("carousel--peek");
            PlateBlocks();
            if (UITK.PhoneLayout && missionsSection != null) { missionsSection.AddToClassList("home-panel"); missionsSection.AddToClassList("ur-skin"); UrSkin.Attach(missionsSection); }
            var clock = AnimatedClintCityClock();
            content.Add(clock);
            // Same hero key as the landscape layout.
            heroReorder = new BlockReorder("home_desk_hero", content, root, els => { heroOrder = els; BringOrderToFront(); }, ReorderBottom);
            AddHeroBlocks(heroReorder);
            gridReorder = new BlockReorder("home_stack_grid", content, root, els => { gridOrder = els; BringOrderToFront(); }, ReorderBottom);
            gridReorder.Add("missions", missionsSection);
            gridReorder.Add("news", newsSection);
            gridReorder.Add("rankings", rankSection);
            // the clock goes after the spot on the phone
            if (UITK.PhoneLayout) { gridReorder.Add("spot", spotSectionRoot); gridReorder.Add("clock", clock); }
            else { gridReorder.Add("clock", clock); gridReorder.Add("spot", spotSectionRoot); }
            BlockReorder.Link(heroReorder, gridReorder);
            heroReorder.ApplySaved(); gridReorder.ApplySaved();

            // BringToFront moves an element to the end of its parent's children. Calling it in
            // list order therefore leaves the blocks in that order at the tail of content.
            void BringOrderToFront() {
                if (heroOrder != null) foreach (var b in heroOrder) b.BringToFront();
                if (gridOrder != null) foreach (var b in gridOrder) b.BringToFront();
            }
        }

        /// <summary>
        /// The events strip and the bot section are the hero blocks in both layouts.
        /// </summary>
        private void AddHeroBlocks(BlockReorder z) { z.Add("events", eventsSection); z.Add("aibot", aiBotSection); }

        /// <summary>
        /// Any controller can be null before a layout has run, or because only one layout's set was
        /// created.
        /// </summary>
        private void ExitReorder() { heroReorder?.Exit(); gridReorder?.Exit(); mainReorder?.Exit(); sideReorder?.Exit(); }

        /// <summary>
        /// Placeholder of count children with the given class, optionally laid out as a row. The
        /// pulse toggle is scheduled on the placeholder itself, so the timer is bound to that
        /// element.
        /// </summary>
        private static VisualElement Skel(int count, string cls, bool row = false) {
            var s = UITK.E(row ? "skel row" : "skel");
            for (int i = 0; i < count; i++) s.Add(UITK.E(cls));
            // widgets wait on the server, the placeholder breathes to make the lag clear
            s.schedule.Execute(() => s.ToggleInClassList("pulse")).Every(700);
            return s;
        }

        /// <summary>
        /// Builds a header with an h2 title, prefixed by an icon row when a sprite is given. The
        /// action label is added only for non-empty text, and it is clickable only when a handler
        /// is supplied.
        /// </summary>
        private VisualElement SecHeader(string title, string action, Action onAction, Sprite icon = null) {
            var h = UITK.E("sec-h");
            if (icon != null) {
                var titleRow = UITK.E("fa-title-row");
                titleRow.Add(UITK.ImgIcon("img-title", icon));
                titleRow.Add(UITK.L("h2", title));
                h.Add(titleRow);
            } else h.Add(UITK.L("h2", title));
            if (!string.IsNullOrEmpty(action)) {
                var a = UITK.L("all", action);
                if (onAction != null) UITK.OnClick(a, onAction);
                h.Add(a);
            }
            return h;
        }

        /// <summary>
        /// Horizontal scroll with both scrollbars hidden. Drag scrolling is switched on, so pointer
        /// drags move it.
        /// </summary>
        public static ScrollView HScroll() {
            var sv = new ScrollView(ScrollViewMode.Horizontal) { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
            UITK.EnableDragScroll(sv);
            return sv;
        }

        // shows only when the URL is set and the download lands, idle until then
        private void BuildNewsCharacter() {
            newsChar = UITK.E("home-newschar");
            newsChar.pickingMode = PickingMode.Ignore;
            newsChar.style.display = DisplayStyle.None;
            root.Add(newsChar);
            RefreshNewsCharacter();
        }

        /// <summary>
        /// Returns when the character was never built or the news manager is absent. An empty URL
        /// hides the character, and otherwise it stays hidden until the remote picture loads.
        /// </summary>
        public void RefreshNewsCharacter() {
            if (newsChar == null || !Services.NewsReady) return;
            string url = Services.NewsPictURL;
            if (string.IsNullOrEmpty(url)) { newsChar.style.display = DisplayStyle.None; return; }
            LoadRemote(url, newsChar, () => { if (newsChar != null) newsChar.style.display = DisplayStyle.Flex; });
        }

        /// <summary>
        /// Hidden until RefreshAccountDeletionBanner finds a scheduled date. The cancel callback
        /// shows a popup and then refreshes, which hides the banner once the date is cleared.
        /// </summary>
        private void BuildAccountDeletionBanner() {
            delBanner = UITK.E("del-banner hsec");
            delBannerLbl = UITK.L("del-banner-lbl", "");
            delBanner.Add(delBannerLbl);
            var btn = UITK.Btn("btn sm red", T._("Cancel"), () => {
                Services.CancelAccountDeletion(() => {
                    Services.Popup(T._("Account"), T._("Your account deletion has been canceled."));
                    RefreshAccountDeletionBanner();
                });
            });
            delBanner.Add(btn);
            delBanner.style.display = DisplayStyle.None;
            content.Add(delBanner);
            RefreshAccountDeletionBanner();
        }

        /// <summary>
        /// A timestamp of zero or less hides the banner, and Services returns -1 when the player
        /// manager is missing. A positive Unix time in seconds is shown as a local dd/MM/yyyy date.
        /// </summary>
        public void RefreshAccountDeletionBanner() {
            if (delBanner == null) return;
            long when = Services.AccountDeletionScheduledAt;
            bool show = when > 0;
            delBanner.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show) delBannerLbl.text = T._("Your account will be deleted on {0}.", DateTimeOffset.FromUnixTimeSeconds(when).ToLocalTime().ToString("dd/MM/yyyy"));
        }

        /// <summary>
        /// Hidden until the refresh finds a bounced address on the player. Its button opens the
        /// account page.
        /// </summary>
        private void BuildMailBouncedBanner() {
            mailBanner = UITK.E("mail-banner hsec");
            var lbl = UITK.L("del-banner-lbl", T._("Our emails no longer reach your address: replace it with one that works to keep recovering your account."));
            mailBanner.Add(lbl);
            mailBanner.Add(UITK.Btn("btn sm", T._("Account"), () => Services.ShowAccount()));
            mailBanner.style.display = DisplayStyle.None;
            content.Add(mailBanner);
            RefreshMailBouncedBanner();
        }

        /// <summary>
        /// Also refreshes the address-check banner, because that banner is suppressed whenever the
        /// address bounces.
        /// </summary>
        public void RefreshMailBouncedBanner() {
            if (mailBanner == null) return;
            var player = Services.Player;
            mailBanner.style.display = (player != null && player.IsMailBounced) ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshMailCheckBanner();
        }

        // the address check also suggests linking an external login when none is linked
        private void BuildMailCheckBanner() {
            mailCheckBanner = UITK.E("mail-banner mail-banner--stack hsec");
            mailCheckBanner.Add(UITK.L("del-banner-lbl", T._("Is your account's email address still the right one? It's what gets your account back if you lose access.")));
            mailCheckLinkLbl = UITK.L("del-banner-lbl", T._("Linking Google, Apple or Steam gives you another way in."));
            mailCheckLinkLbl.style.display = DisplayStyle.None;
            mailCheckBanner.Add(mailCheckLinkLbl);
            var row = UITK.E("mail-banner-btns");
            row.Add(UITK.Btn("btn sm", T._("Yes, it is"), OnKeepEmail));
            row.Add(UITK.Btn("btn sm", T._("Change it"), () => Services.ShowAccount()));
            mailCheckBanner.Add(row);
            mailCheckBanner.style.display = DisplayStyle.None;
            content.Add(mailCheckBanner);
            RefreshMailCheckBanner();
        }

        /// <summary>
        /// Shown only when a check is due and the address has not bounced, so this banner and the
        /// bounced banner never show together. With no linked external accounts, either a null or
        /// an empty list, the extra line is shown.
        /// </summary>
        public void RefreshMailCheckBanner() {
            if (mailCheckBanner == null) return;
            var player = Services.Player;
            bool show = player != null && player.IsMailCheckDue && !player.IsMailBounced;
            mailCheckBanner.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            Services.LoadExternalAccounts(linked => {
                if (mailCheckLinkLbl == null) return;
                mailCheckLinkLbl.style.display = linked == null || linked.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            });
        }

        /// <summary>
        /// Confirms the address with the server. On error the first message goes to a popup.
        /// Otherwise the due flag is taken from the response, where a missing key counts as false,
        /// and the banner refreshes to hide itself.
        /// </summary>
        private void OnKeepEmail() {
            API.DoSingleApiCall(new APICall("general.keepEmail", null, (data, errors) => {
                if (errors != null && errors.HasErrors()) { Services.Popup(T._("Error"), errors.Errors[0].Message); return; }
                var player = Services.Player;
                if (player != null) player.IsMailCheckDue = data.Exist("isMailCheckDue") && data.Get<bool>("isMailCheckDue");
                RefreshMailCheckBanner();
            }));
        }

        /// <summary>
        /// Builds the pass banner and then turns it into an event-strip card. RefreshEvents later
        /// inserts it into the strip, and RefreshCCPass fills its texts and stamps.
        /// </summary>
        private void BuildCCPassBanner() {
            ccpassBanner = UITK.E("ccpass-banner hsec");
            var top = UITK.E("cc-top");
            var stampIcon = UITK.ImgIcon("stamp stamp-img", UITK.CCPassSprite);
            stampIcon.pickingMode = PickingMode.Ignore;
            top.Add(stampIcon);
            var text = UITK.E("cc-id");
            text.style.flexGrow = 1f;
            ccTitleLbl = UITK.L("cc-t", T._("Clint City Visa"));
            ccSubLbl = UITK.L("cc-s", "");
            text.Add(ccTitleLbl); text.Add(ccSubLbl);
            top.Add(text);
            ccDot = UITK.NotifDot("cc-dot");
            ccDot.style.display = DisplayStyle.None;
            top.Add(ccDot);
            top.Add(UITK.L("cc-arrow", "›"));
            ccpassBanner.Add(top);
            ccStamps = UITK.E("cc-progress");
            ccpassBanner.Add(ccStamps);
            ccTaskLbl = UITK.L("cc-task", "");
            ccpassBanner.Add(ccTaskLbl);
            UITK.OnClick(ccpassBanner, OnClintCityPass);
            // the banner rides in the events strip as a widget card
            ccpassBanner.RemoveFromClassList("hsec");
            ccpassBanner.AddToClassList("ev-card"); ccpassBanner.AddToClassList("pass");
            ccpassBanner.Add(UITK.L("ev-badge pass", "Kate"));
            // The composition receives every part of the card, so a platform can arrange them its
            // own way.
            Composition.ArrangePass(new HomePassCard { Banner = ccpassBanner, Top = top, Stamp = stampIcon, Title = ccTitleLbl, Sub = ccSubLbl, Steps = ccStamps, Task = ccTaskLbl });
        }

        /// <summary>
        /// ENDGAME and CITIZEN get their own names, and every other category falls back to the
        /// third one.
        /// </summary>
        private static string PassCategoryName(PassTask.CATEGORY cat) => cat == PassTask.CATEGORY.ENDGAME ? T._("Endgame") : cat == PassTask.CATEGORY.CITIZEN ? T._("Citizen") : T._("Visa");

        /// <summary>
        /// The strip is a horizontal scroll whose paging depends on the input. Touch-first input
        /// gets a swipeable carousel with dots. Other input gets prev and next arrows plus snapping
        /// after a drag or wheel.
        /// </summary>
        private void BuildEventsSection() {
            eventsSection = UITK.E("ev-scroll hsec");
            var sv = HScroll();
            eventsRow = UITK.E("hrow");
            sv.Add(eventsRow);
            eventsSection.Add(sv);
            content.Add(eventsSection);
            BindEventsHint(sv);
            eventsSection.AddToClassList("ev-scroll--rail");
            if (UITK.TouchFirst) { BuildEventsCarousel(sv); return; }
            // The arrow layout marks the session hint as used, as the carousel does.
            eventsHintUsed = true;
            Label prev = UITK.Btn("w-arrow prev fas", "\uF053", () => PageEvents(sv, -1));
            Label next = UITK.Btn("w-arrow next fas", "\uF054", () => PageEvents(sv, 1));
            eventsSection.Add(prev); eventsSection.Add(next);

            // Greys out an arrow at either end. The end is the offset of the last whole view, so
            // with 6 cards, 3 per view and a step of 277 the end is 3*277 = 831, capped by the
            // scroller's highValue. Before the cards are laid out the step is at most 1, and
            // highValue alone is used.
            void toggleArrows() {
                float off = sv.scrollOffset.x, step = EventsStep();
                // only the whole cards, leftover pixels never count as an extra view
                int cards = 0; foreach (var e in eventsRow.Query<VisualElement>(null, "ev-card").ToList()) cards++;
                float end = step > 1f ? Mathf.Max(0, cards - eventsPerView) * step : sv.horizontalScroller.highValue;
                prev.EnableInClassList("off", off <= 0.5f);
                next.EnableInClassList("off", off >= Mathf.Min(end, sv.horizontalScroller.highValue) - 0.5f);
            }
            // Any layout change rechecks the arrows and refits the card widths.
            sv.RegisterCallback<GeometryChangedEvent>(_ => { toggleArrows(); FitEvents(sv); });
            sv.horizontalScroller.valueChanged += _ => toggleArrows();
            // The trickle-down phase catches the release and the wheel before child cards handle
            // them. Either one books a snap to the nearest card once scrolling stops.
            sv.RegisterCallback<PointerUpEvent>(_ => SnapEventsSoon(sv), TrickleDown.TrickleDown);
            sv.RegisterCallback<WheelEvent>(_ => SnapEventsSoon(sv), TrickleDown.TrickleDown);
            eventsScroll = sv;
        }

        // touch screens page the strip with dots and swipes
        private void BuildEventsCarousel(ScrollView sv) {
            eventsHintUsed = true;
            eventsScroll = sv;
            eventsDots = UITK.E("rank-dots ev-dots");
            eventsSection.Add(eventsDots);
            sv.RegisterCallback<GeometryChangedEvent>(_ => { FitEvents(sv); RefreshEventsDots(); });
            sv.horizontalScroller.valueChanged += (_) => RefreshEventsDots();
            sv.RegisterCallback<PointerDownEvent>(_ => eventsDownX = sv.scrollOffset.x, TrickleDown.TrickleDown);
            // For example, a press at offset 554 with a step of 277 starts from view 2. Releasing
            // 45 px further on goes to view 3, while a 20 px drag stays on view 2.
            sv.RegisterCallback<PointerUpEvent>(_ => {
                float step = EventsStep(); if (step <= 1f) return;
                float drag = sv.scrollOffset.x - eventsDownX;
                int from = Mathf.RoundToInt(eventsDownX / step);
                PageEventsTo(sv, from + (drag > 30f ? 1 : drag < -30f ? -1 : 0));
            }, TrickleDown.TrickleDown);
        }

        // one dot per page, the current page lit
        private void RefreshEventsDots() {
            if (eventsDots == null || eventsScroll == null) return;
            float step = EventsStep();
            int cards = 0; foreach (var e in eventsRow.Children()) if (e.ClassListContains("ev-card")) cards++;
            int pages = Mathf.Max(1, cards - eventsPerView + 1);
            int page = step > 1f ? Mathf.Clamp(Mathf.RoundToInt(eventsScroll.scrollOffset.x / step), 0, pages - 1) : 0;
            // Dots are rebuilt only when the page count changes, so their click handlers are not
            // recreated on every scroll.
            if (eventsDots.childCount != pages) {
                eventsDots.Clear();
                for (int d = 0; d < pages; d++) { int p = d; var dot = UITK.E("news-dot"); UITK.OnClick(dot, () => PageEventsTo(eventsScroll, p)); eventsDots.Add(dot); }
            }
            for (int d = 0; d < eventsDots.childCount; d++) eventsDots[d].EnableInClassList("on", d == page);
            // A single page shows no dots.
            eventsDots.style.display = pages > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // per view count and a peek state give the card its width, the gaps come off the viewport first
        private void FitEvents(ScrollView sv) {
            if (eventsRow == null) return;
            float va = sv.contentViewport.layout.width;
            // Before the first real layout the width is NaN or tiny, and fitting then would write
            // nonsense widths.
            if (float.IsNaN(va) || va < 50f) return;
            var cardsQ = eventsRow.Query<VisualElement>(null, "ev-card").ToList();
            if (cardsQ.Count == 0) return;
            // The gap is read from the first card's right margin, and NaN counts as zero.
            float gap = cardsQ[0].resolvedStyle.marginRight; if (float.IsNaN(gap)) gap = 0f;
            int per; float w;
            if (content != null && content.ClassListContains("stage-content--phone")) {
                per = 1;
                w = Mathf.Floor((va - gap) * PhonePeekShare);
            } else if (UITK.TouchFirst) {
                per = Mathf.Max(1, Mathf.FloorToInt((va + gap) / (WidgetTargetWidth + gap)));
                w = Mathf.Floor((va) / per - gap);
            } else {
                // the desktop never peeks, count times the width plus the gaps is the viewport
                per = Mathf.Max(1, Mathf.RoundToInt((va + gap) / (WidgetTargetWidth + gap)));
                w = Mathf.Floor((va - (per - 1) * gap) / per);
            }
            eventsPerView = per;
            // only writes a changed width, so the layout pass settles
            foreach (var c in cardsQ)
                if (Mathf.Abs(c.resolvedStyle.width - w) > 0.5f) c.style.width = w;
        }

        // the real distance is the first card with its gap
        private float EventsStep() {
            var first = eventsRow?.Q(null, "ev-card");
            return first != null ? first.layout.width + first.resolvedStyle.marginRight : 0f;
        }

        // settle once the scroll comes to rest
        private IVisualElementScheduledItem eventsSnap;
        /// <summary>
        /// Debounce: every new release or wheel cancels the pending snap and books another 180 ms
        /// later, so only the last input snaps.
        /// </summary>
        private void SnapEventsSoon(ScrollView sv) {
            eventsSnap?.Pause();
            eventsSnap = UITK.Once(sv, () => PageEvents(sv, 0), 180);
        }

        /// <summary>
        /// A direction of 0 snaps to the nearest card: an offset of 400 with a step of 277 rounds
        /// to card 1 and scrolls to 277. A non-zero direction counts as using the hint and stops
        /// it.
        /// </summary>
        private void PageEvents(ScrollView sv, int dir) {
            if (dir != 0) { eventsHintUsed = true; StopEventsHint(); }
            float step = EventsStep(); if (step <= 1f) return;
            PageEventsTo(sv, Mathf.RoundToInt(sv.scrollOffset.x / step) + dir);
        }

        // targets the view's first card by index
        private void PageEventsTo(ScrollView sv, int index) {
            float step = EventsStep(); if (step <= 1f) return;
            UITK.StopDragScroll(sv);
            int cards = eventsRow.Query<VisualElement>(null, "ev-card").ToList().Count;
            float from = sv.scrollOffset.x;
            // a partial last card is not a view, count only the whole cards beyond the width
            int view = Mathf.Max(0, cards - eventsPerView);
            index = Mathf.Clamp(index, 0, view);
            float to = Mathf.Min(index * step, sv.horizontalScroller.highValue);
            if (Mathf.Abs(to - from) < 0.5f) return;
            float t0 = Time.unscaledTime;
            // cancel first, a still-running tween would fight this one
            eventsPage?.Pause();
            eventsPage = sv.schedule.Execute(() => {
                float u = Mathf.Clamp01((Time.unscaledTime - t0) / 0.28f);
                // Ease-out over 0.28 s, ticking every 16 ms. Halfway through, at u = 0.5, the
                // offset has covered 1 - 0.25 = 75% of the distance.
                sv.scrollOffset = new Vector2(Mathf.Lerp(from, to, 1f - (1f - u) * (1f - u)), sv.scrollOffset.y);
                if (u >= 1f) eventsPage?.Pause();
            }).Every(16);
        }

        /// <summary>
        /// Handle of the running page tween, paused before a new one starts and when the current
        /// one ends.
        /// </summary>
        private IVisualElementScheduledItem eventsPage;

        /// <summary>
        /// Refits the widths and dots 16 ms later, after the new cards have a layout. It then keeps
        /// one shadow behind each card in this row and upper-cases every badge. It can run several
        /// times on the same row, which is why existing shadows are reused.
        /// </summary>
        private void FrameWidgets(VisualElement row) {
            if (eventsScroll != null) UITK.Once(eventsScroll, () => { FitEvents(eventsScroll); RefreshEventsDots(); }, 16);
            // Iterates over a copy because entries are removed inside the loop. A shadow whose
            // card moved out of this row is detached as well.
            foreach (var kv in widgetShadows.ToList())
                if (kv.Key.parent != row) { kv.Value.RemoveFromHierarchy(); widgetShadows.Remove(kv.Key); }
            foreach (var card in row.Query<VisualElement>(null, "ev-card").ToList()) {
                foreach (var b in card.Query<Label>(null, "ev-badge").ToList()) b.text = b.text.ToUpper();
                if (widgetShadows.TryGetValue(card, out var shadow) && shadow.parent == row) continue;
                var s = UITK.E("w-shadow");
                s.pickingMode = PickingMode.Ignore;
                // Inserted as the row's first child, so it is drawn underneath the cards. It
                // follows its card's layout rectangle through SnapShadow.
                row.Insert(0, s);
                widgetShadows[card] = s;
                card.RegisterCallback<GeometryChangedEvent>(_ => SnapShadow());
                SnapShadow();
                // Copies the card's layout box onto the shadow, and skips it while the width is
                // still NaN.
                void SnapShadow() {
                    var b = card.layout;
                    if (float.IsNaN(b.width)) return;
                    s.style.left = b.x; s.style.top = b.y; s.style.width = b.width; s.style.height = b.height;
                }
            }
        }

        /// <summary>
        /// The composition supplies the hint, and it may return null, which is why Start and Stop
        /// use the null-conditional call.
        /// </summary>
        private void BindEventsHint(ScrollView sv) => eventsHint = Composition.EventsHint(sv);
        private void StartEventsHint() => eventsHint?.Start();
        private void StopEventsHint() => eventsHint?.Stop();

        /// <summary>
        /// Stays hidden. The breaking point card is placed in the event strip through aiBotEvHost
        /// instead, and RefreshEvents hides this section again on every refresh.
        /// </summary>
        private void BuildAIBotSection() {
            aiBotSection = UITK.E("hsec");
            aiBotSection.style.display = DisplayStyle.None;
            content.Add(aiBotSection);
        }

        private void BuildNewsSection() {
            newsSection = UITK.E(null);
            // bare section, the slides carry their own plates
            newsSection.AddToClassList("news-slider-sec");
            newsRow = UITK.E("news-slider");
            // hovering holds the slider on the current slide
            newsRow.RegisterCallback<PointerEnterEvent>(_ => newsHover = true);
            newsRow.RegisterCallback<PointerLeaveEvent>(_ => newsHover = false);
            newsSection.Add(newsRow);
            newsFoot = UITK.E("news-foot");
            newsSection.Add(newsFoot);
            newsSection.schedule.Execute(() => {
                if (newsHover || newsSlides.Count < 2) return;
                if (Time.unscaledTime - newsNavAt < NewsSlideSeconds) return;
                ShowNews(newsIndex + 1, false);
            }).Every(1000);
            content.Add(newsSection);
        }

        /// <summary>
        /// Wraps any index into range: with 4 slides, -1 gives ((-1 % 4) + 4) % 4 = 3, and 4 gives
        /// 0. Only the visible slide takes pointer input. A change made by the player clears the
        /// hover flag, so auto-advance can resume even with the pointer still inside.
        /// </summary>
        private void ShowNews(int i, bool byPlayer) {
            if (newsSlides.Count == 0) return;
            newsIndex = ((i % newsSlides.Count) + newsSlides.Count) % newsSlides.Count;
            for (int k = 0; k < newsSlides.Count; k++) {
                bool on = k == newsIndex;
                newsSlides[k].EnableInClassList("on", on);
                newsSlides[k].pickingMode = on ? PickingMode.Position : PickingMode.Ignore;
                newsDots[k].EnableInClassList("on", on);
            }
            newsNavAt = Time.unscaledTime;
            if (byPlayer) newsHover = false;
        }

        /// <summary>
        /// Shows at most six slides, each with a dot whose index is captured per iteration. Each
        /// body has its tags removed and its whitespace collapsed, and it is cut to 140 characters.
        /// An empty body adds no excerpt.
        /// </summary>
        private void FillNewsSlider(IEnumerable<News> news) {
            newsRow.Clear();
            newsFoot.Clear();
            newsSlides.Clear();
            newsDots.Clear();
            var crumb = UITK.E("news-dots");
            foreach (var n in news.Take(NewsSlidesMax)) {
                var card = NewsCard(n);
                card.AddToClassList("news-slide");
                string body = _htmlTagRx.Replace(n.Body ?? "", " ");
                body = System.Text.RegularExpressions.Regex.Replace(body, @"\s+", " ").Trim();
                body = Truncate(body, 140);
                if (!string.IsNullOrEmpty(body)) card.Add(UITK.L("nf-excerpt", body));
                newsRow.Add(card);
                newsSlides.Add(card);
                int idx = newsSlides.Count - 1;
                var dot = UITK.E("news-dot");
                UITK.OnClick(dot, () => ShowNews(idx, true));
                crumb.Add(dot);
                newsDots.Add(dot);
            }
            // Arrows appear only when there is more than one slide to move between.
            if (newsSlides.Count > 1) {
                newsRow.Add(UITK.Btn("w-arrow prev fas", "\uF053", () => ShowNews(newsIndex - 1, true)));
                newsRow.Add(UITK.Btn("w-arrow next fas", "\uF054", () => ShowNews(newsIndex + 1, true)));
            }
            newsFoot.Add(crumb);
            newsFoot.Add(UITK.Btn("btn go sm news-viewall", T._("View all news") + " ›", OnNews));
            // Starts on the first slide and resets the auto-advance timer.
            ShowNews(0, false);
        }

        /// <summary>
        /// Kept hidden, though it is still a spotlight target and a side-column block. New arrivals
        /// are shown as toasts by RefreshWelcome.
        /// </summary>
        private void BuildWelcomeSection() {
            welcomeSection = UITK.E(null);
            welcomeSection.Add(SecHeader(T._("New citizens"), null, null));
            var sv = HScroll();
            welcomeRow = UITK.E("hrow");
            sv.Add(welcomeRow);
            welcomeSection.Add(sv);
            welcomeSection.style.display = DisplayStyle.None;
            SpotlightTargets.Register("home-newcomers", welcomeSection);
            content.Add(welcomeSection);
        }

        /// <summary>
        /// The callback returns if the section was rebuilt or detached in the meantime. Arrivals
        /// not yet welcomed go to toasts, and the section stays hidden.
        /// </summary>
        public void RefreshWelcome() {
            if (welcomeSection == null) return;
            Services.GetRecentArrivals(arrivals => {
                // the service can answer after the player leaves the screen
                if (welcomeSection == null || welcomeSection.panel == null) return;
                welcomeRow.Clear();
                var pending = new List<global::WelcomeHandler.WelcomeArrival>();
                if (arrivals != null) foreach (var a in arrivals) if (!a.Welcomed) pending.Add(a);
                welcomeSection.style.display = DisplayStyle.None;
                ToastArrivals(pending);
            });
        }

        /// <summary>
        /// Does nothing without a toast view. PickArrivalToasts receives the ids in the same order
        /// as pending, so each index it returns points back at the matching arrival. The toast
        /// action sends the welcome, marks the arrival as welcomed, and shows the result text as
        /// another toast.
        /// </summary>
        private static void ToastArrivals(List<global::WelcomeHandler.WelcomeArrival> pending) {
            if (Services.Toast == null) return;
            var ids = new List<int>(pending.Count);
            foreach (var a in pending) ids.Add(a.PlayerID);
            foreach (int idx in HomePresenter.PickArrivalToasts(ids)) {
                var a = pending[idx];
                string text = a.Name + " " + T._("just became a citizen!") + (string.IsNullOrEmpty(a.Locale) ? "" : " · " + a.Locale.ToUpper());
                Services.Toast.ShowActionToast(text, Services.WaveLabel, () => Services.SendWelcome(a.PlayerID, result => {
                    a.Welcomed = true;
                    if (Services.Toast != null) Services.Toast.ShowToast(Services.WelcomeResultText(result, a.Name));
                }));
            }
        }

        /// <summary>
        /// Polls every 20 s on the section's own scheduler, because online status changes while the
        /// screen stays open. The section itself stays hidden.
        /// </summary>
        private void BuildFriendsSection() {
            friendsSection = UITK.E(null);
            friendsSection.Add(SecHeader(T._("My friends"), T._("See all my friends"), () => Services.ShowFriends(), null));
            var sv = HScroll();
            friendsRow = UITK.E("hrow");
            sv.Add(friendsRow);
            friendsSection.Add(sv);
            friendsSection.style.display = DisplayStyle.None;
            content.Add(friendsSection);
            // online status drifts while the screen stays open
            friendsSection.schedule.Execute(RefreshFriends).Every(FriendsPollMs);
        }

        /// <summary>
        /// Skips while the object is inactive. The loaded list fills only the faces in the spot
        /// header and leaves the friends section hidden.
        /// </summary>
        public void RefreshFriends() {
            if (friendsSection == null || !gameObject.activeInHierarchy) return;
            // pinned first, the spot row shows at most five
            Services.LoadFriendsPinnedFirst(rows => {
                if (friendsSection == null || friendsSection.panel == null) return;
                friendsSection.style.display = DisplayStyle.None;
                FillSpotFriends(rows);
            });
        }

        /// <summary>
        /// Holds a header with the title, follower counts, friend faces and an add button, and a
        /// body that RefreshSpot fills. The composer is added only when the spot view exists at
        /// build time.
        /// </summary>
        private void BuildSpotTicker() {
            var sec = UITK.E("spot-ticker hsec");
            var head = UITK.E("st-head");
            head.AddToClassList("st-head--site");
            var title = UITK.L("st-title-site komik", T._("The spot"));
            UITK.OnClick(title, OnSpot);
            head.Add(title);
            head.Add(UITK.E("st-spacer"));
            head.Add(SpotCounter(T._("Followers").ToLower(), out spotFollowersLbl));
            head.Add(SpotCounter(T._("Following").ToLower(), out spotFollowingLbl));
            spotFriends = UITK.E("st-faces");
            head.Add(spotFriends);
            head.Add(UITK.Btn("st-more komik", "+", () => Services.ShowFriends()));
            sec.Add(head);
            spotBody = UITK.E("st-body");
            sec.Add(spotBody);
            // the composer sits above the posts
            if (Services.SpotReady) {
                // After a post the whole spot list reloads through RefreshSpot.
                var composer = Services.SpotComposer(RefreshSpot);
                composer.AddToClassList("st-cin");
                composer.AddToClassList("st-cin--top");
                sec.Insert(sec.IndexOf(spotBody), composer);
            }
            spotSectionRoot = sec;
            content.Add(sec);
        }

        /// <summary>
        /// Adds the site styling to a header and the komik class to its h2 titles.
        /// </summary>
        private static void SiteTitle(VisualElement header) {
            header.AddToClassList("sec-h--site");
            header.Query<Label>(null, "h2").ForEach(t => t.AddToClassList("komik"));
        }

        /// <summary>
        /// The value label is handed back through the out parameter so RefreshSpot can fill it. It
        /// shows a dash until the counts load.
        /// </summary>
        private static VisualElement SpotCounter(string caption, out Label value) {
            var c = UITK.E("st-cnt");
            value = UITK.L("st-cnt-n komik", "–");
            c.Add(value);
            c.Add(UITK.L("st-cnt-l", caption));
            return c;
        }

        /// <summary>
        /// Clears the old faces on every call, and a null list leaves none. The phone layout shows
        /// two faces and other layouts five. The online dot needs both presence and online status,
        /// and pinned players get a pin glyph.
        /// </summary>
        private void FillSpotFriends(List<global::Player> rows) {
            if (spotFriends == null) return;
            spotFriends.Clear();
            if (rows == null) return;
            int cap = content != null && content.ClassListContains("stage-content--phone") ? 2 : SpotFacesMax;
            foreach (var f in rows.Take(cap)) {
                var p = f;
                var face = UITK.E("st-face");
                face.Add(UITK.Avatar(p, "st-face-av"));
                if (p.HasPresence && p.IsOnline) face.Add(UITK.E("st-face-on"));
                if (Services.IsPlayerPinned(p.ID)) face.Add(UITK.L("fas st-face-pin", "\uF08D"));
                UITK.OnClick(face, () => Services.ShowProfile(p));
                spotFriends.Add(face);
            }
        }

        /// <summary>
        /// The chip row is built but kept hidden. Its tabs still hold the selection state that the
        /// slider title, the dots and the active class are derived from.
        /// </summary>
        private void BuildRankingsSection() {
            rankSection = UITK.E(null);
            // arrows walk the ranking modes one at a time, the card below shows the active one
            var head = SecHeader(T._("Rankings"), T._("Modes"), () => OnPlay(), UITK.CrownSprite);
            SiteTitle(head);
            rankSection.Add(head);
            var fg = UITK.E("fgroup rank-fg");
            rankTabsRow = UITK.E("chip-row");
            fg.Add(rankTabsRow);
            rankSection.Add(fg);
            fg.style.display = DisplayStyle.None;
            var slider = UITK.E("rank-slider");
            slider.Add(UITK.Btn("w-arrow prev fas", "\uF053", () => StepRanking(-1)));
            rankSlideTitle = UITK.L("rank-slide-t", "");
            slider.Add(rankSlideTitle);
            slider.Add(UITK.Btn("w-arrow next fas", "\uF054", () => StepRanking(1)));
            rankSection.Add(slider);
            rankDots = UITK.E("rank-dots");
            rankSection.Add(rankDots);
            rankCard = UITK.E("card rank-card");
            rankSection.Add(rankCard);
            content.Add(rankSection);
        }

        /// <summary>
        /// The title label is kept so the contract renders can rename the section once a contract
        /// is known.
        /// </summary>
        private void BuildMissionsSection() {
            missionsSection = UITK.E("home-contract");
            var head = SecHeader(T._("Daily missions"), T._("See all"), () => OnMissions(), Resources.Load<Sprite>("UITK/MissionsIcon"));
            SiteTitle(head);
            missionsSection.Add(head);
            missionsTitle = head.Q<Label>(null, "h2");
            missionsCard = UITK.E("card tight-v");
            missionsSection.Add(missionsCard);
            content.Add(missionsSection);
        }

        /// <summary>
        /// These public entry points pass through the presenter's host, so every navigation lands
        /// in HomeHost. OnShop is the one exception and goes through the presenter itself.
        /// </summary>
        public void OnClintCityPass() => Presenter.Host.ShowClintCityPass();

        public void OnMissions() => Presenter.Host.ShowMissions();

        public void OnPlay() => Presenter.Host.ShowPlay();

        public void OnSpot() => Presenter.Host.ShowSpot();

        public void OnNews() => Presenter.Host.ShowNews();

        public void OnSpecificNews(News news) => Presenter.Host.ShowSpecificNews(news);

        public void OnAdventCalendar() => Presenter.Host.ShowAdventCalendar();

        public void OnPoll() => Presenter.Host.ShowPoll();

        public void OnCollection() => Presenter.Host.ShowCollection();

        public void OnMarket() => Presenter.Host.ShowMarket();

        public void OnCommunity() => Presenter.Host.ShowCommunity();

        public void OnShop() => Presenter.OpenShop();

        public void OnProfile() => Presenter.Host.ToggleProfile();

        public void OnSlotMachine() => Presenter.Host.ShowSlotMachine();

        public void OnDiscordLink() => Presenter.Host.OpenDiscord();

        public void OnDiscordBtn() => OnDiscordLink();

        public void OnDiscord() => Presenter.Host.WelcomeToDiscord();

        /// <summary>
        /// Ignored before the build or without a player, because the routine reads the root and the
        /// player's name.
        /// </summary>
        public void ShowMicrochip() {
            if (!built || root == null || Services.Player==null) return;
            StartCoroutine(MicrochipRoutine());
        }
        /// <summary>
        /// Loaded from Resources on first use and cached in the static field.
        /// </summary>
        private static Sprite MicroChipSprite => _microChipSprite != null ? _microChipSprite : (_microChipSprite = Resources.Load<Sprite>("UITK/MicroChip"));

        /// <summary>
        /// Full-screen reveal sequence. The overlay fades in, the title drops in, the avatar reveal
        /// grows over the chip stack, and the chip rises with a screen shake. The chip then travels
        /// to the avatar's resting place and the overlay fades out. The dock chrome stays hidden
        /// throughout and is restored at the end.
        /// </summary>
        private IEnumerator MicrochipRoutine() {
            var ov = UITK.E("mchip-ov");
            // The overlay takes pointer events, so taps do not reach the screen below during the
            // sequence.
            ov.pickingMode = PickingMode.Position;
            root.Add(ov);
            var dock = Services.Dock;
            if (dock != null) dock.SetChromeVisible(false);
            var title = UITK.L("mchip-title komik", T._("Visa unlocked"));
            var sub = UITK.L("mchip-sub", string.Format(T._("Congratulations, {0}!"), Services.Player.Name));
            ov.Add(title); ov.Add(sub);
            var stack = UITK.E("mchip-stack");
            // The glow starts invisible and is faded in later with the chip.
            var glow = UITK.AddGlow(stack, UITK.GlowGold, 34f, 30f, 0.85f);
            glow.style.opacity = 0f;
            var chip = UITK.E("mchip-chip");
            if (MicroChipSprite != null) chip.style.backgroundImage = new StyleBackground(MicroChipSprite);
            stack.Add(chip);
            ov.Add(stack);
            var bar = Services.TopBar;
            var line = UITK.L("mchip-line komik", T._("You're a citizen of Clint City now. Go get them!"));
            ov.Add(line);
            yield return Fade(ov, 0f, 1f, 0.22f);
            // the avatar reveal starts over the chip
            if (bar != null) { bar.BeginAvatarReveal(MicrochipAvatarSize, NormalisedCentre(stack)); bar.SetAvatarReveal(0f, 0f); }
            // Ease-out cubic. Title opacity is full after the first third of the tween while the
            // title shrinks from 1.6x to 1x.
            yield return Tween(0.38f, t => {
                float e = 1f - Mathf.Pow(1f - t, 3f);
                title.style.opacity = Mathf.Clamp01(t * 3f);
                title.style.scale = new StyleScale(Vector2.one * Mathf.Lerp(1.6f, 1f, e));
            });
            yield return Fade(sub, 0f, 1f, 0.25f);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Tween(0.55f, t => { float e = 1f - Mathf.Pow(1f - t, 3f); if (bar != null) bar.SetAvatarReveal(e, 0f); });
            yield return Fade(glow, 0f, 0.35f, 0.2f);
            // The chip rises from 160 px below its place to 44 px above it and is fully opaque
            // after the first quarter of the tween.
            yield return Tween(0.9f, t => {
                float e = 1f - Mathf.Pow(1f - t, 3f);
                chip.style.translate = new StyleTranslate(new Translate(0, Mathf.Lerp(160f, -44f, e)));
                chip.style.opacity = Mathf.Clamp01(t * 4f);
            });
            Services.PlaySFX("microchip_1");
            // Runs in parallel with the pulse below instead of being awaited.
            StartCoroutine(Shake(root, 5.0f, 0.32f));
            // sin(t*pi) peaks halfway, so the avatar bulges by up to 6% and the glow flares to
            // full before settling at 0.55.
            yield return Tween(0.22f, t => { float p = Mathf.Sin(t * Mathf.PI); if (bar != null) bar.SetAvatarReveal(1f, 0.06f * p); glow.style.opacity = Mathf.Lerp(0.35f, 1f, p); });
            glow.style.opacity = 0.55f;
            yield return Fade(line, 0f, 1f, 0.25f);
            yield return new WaitForSecondsRealtime(1.1f);
            Services.PlaySFX("microchip_2");
            // These fades run together, and the routine waits their 0.3 s length before the trip
            // starts.
            StartCoroutine(Fade(glow, 0.55f, 0f, 0.3f));
            StartCoroutine(Fade(line, 1f, 0f, 0.2f));
            StartCoroutine(Fade(title, 1f, 0f, 0.3f));
            StartCoroutine(Fade(sub, 1f, 0f, 0.3f));
            yield return new WaitForSecondsRealtime(0.3f);
            // the trip ends at the avatar's docked centre
            var bd = root.worldBound;
            // Without a top bar, the trip aims at the middle of the root.
            var rest = bar != null ? bar.AvatarRestNormalised : new Vector2(0.5f, 0.5f);
            Vector2 avatar = new Vector2(bd.x + rest.x * bd.width, bd.y + rest.y * bd.height);
            var from = stack.worldBound.center;
            Vector2 tripDelta = avatar - from;
            // Scales the chip to the avatar's resting size. A reveal scale of 2 gives 0.5, and a
            // missing bar or non-positive scale keeps 1.
            float restScale = bar != null && bar.AvatarRevealScale > 0f ? 1f / bar.AvatarRevealScale : 1f;
            // How far the chip's centre sits from the stack centre. It offsets the shift that
            // scaling causes, so the chip stays on its path.
            float seatedOffset = chip.worldBound.center.y - from.y;
            // e = t*t, so the trip accelerates toward the avatar. The 44 px lift left by the rise
            // is kept in the y term. At t = 0.85 the opacity is InverseLerp(1, 0.7, 0.85) = 0.5.
            yield return Tween(0.55f, t => {
                float e = t * t;
                if (bar != null) bar.SetAvatarReveal(1f - e, 0f);
                float s = Mathf.Lerp(1f, restScale, e);
                chip.style.translate = new StyleTranslate(new Translate(tripDelta.x * e, tripDelta.y * e - 44f + seatedOffset * (s - 1f)));
                chip.style.scale = new StyleScale(Vector2.one * s);
                // holds through the trip, only the last stretch fades
                chip.style.opacity = t < 0.7f ? 1f : Mathf.InverseLerp(1f, 0.7f, t);
            });
            if (bar != null) bar.EndAvatarReveal();
            yield return Fade(ov, 1f, 0f, 0.18f);
            ov.RemoveFromHierarchy();
            if (dock != null) dock.SetChromeVisible(true);
        }

        /// <summary>
        /// Position of the element's centre as a fraction of the root's bounds. A root from x 0 to
        /// 1000 with the element centred at 250 gives 0.25. Bounds not yet laid out give the
        /// middle.
        /// </summary>
        private Vector2 NormalisedCentre(VisualElement ve) {
            var b = root.worldBound;
            var p = ve.worldBound;
            if (b.width < 1f || b.height < 1f || p.width < 1f) return new Vector2(0.5f, 0.5f);
            return new Vector2((p.center.x - b.x) / b.width, (p.center.y - b.y) / b.height);
        }

        /// <summary>
        /// Advances t by frame time over the duration on unscaled time, so it also runs while the
        /// game is paused. The last call always gets exactly 1. At 60 fps a 0.38 s tween takes
        /// about 23 frames.
        /// </summary>
        private static IEnumerator Tween(float seconds, Action<float> apply) {
            float t = 0f;
            while (t < 1f) { t += Time.unscaledDeltaTime / seconds; apply(Mathf.Clamp01(t)); yield return null; }
        }

        /// <summary>
        /// The start value is set at once, before the first frame, so the element does not show its
        /// old opacity for a frame.
        /// </summary>
        private static IEnumerator Fade(VisualElement ve, float from, float to, float seconds) {
            ve.style.opacity = from;
            return Tween(seconds, t => ve.style.opacity = Mathf.Lerp(from, to, t));
        }

        /// <summary>
        /// A diagonal shake whose amplitude falls linearly to zero. The translate is reset at the
        /// end so nothing is left offset.
        /// </summary>
        private static IEnumerator Shake(VisualElement ve, float amplitude, float seconds) => Tween(seconds, t => {
            float k = (1f - t) * amplitude;
            ve.style.translate = new StyleTranslate(new Translate(Mathf.Sin(t * 46f) * k, Mathf.Sin(t * 37f) * k * 0.6f));
            if (t >= 1f) ve.style.translate = new StyleTranslate(new Translate(0, 0));
        });

        /// <summary>
        /// NONE is ignored, and so is any highlight while the highlight view is missing. While the
        /// screen is unbuilt or inactive the value is stored and replayed from OnEnable. Otherwise
        /// the stored one is cleared and the highlight shown now.
        /// </summary>
        public PassHighlight CurrentHighlight {
            set {
                if (value == PassHighlight.NONE || !Services.HighlightReady) return;
                // an inactive or unbuilt screen keeps it for later
                if (!built || !isActiveAndEnabled) { pendingHighlight = value; return; }
                pendingHighlight = PassHighlight.NONE;
                Services.Highlight(value);
            }
        }
        /// <summary>
        /// Static, so a highlight requested while no home view is active survives until the next
        /// one is enabled.
        /// </summary>
        private static PassHighlight pendingHighlight = PassHighlight.NONE;
        /// <summary>
        /// Clears the stored value before passing it back through the setter. If the setter still
        /// finds the screen unready, it stores the value again.
        /// </summary>
        private void ShowPendingHighlight() {
            if (pendingHighlight == PassHighlight.NONE || !built || !isActiveAndEnabled) return;
            var h = pendingHighlight; pendingHighlight = PassHighlight.NONE;
            CurrentHighlight = h;
        }

        /// <summary>
        /// The first flag is not used here. Both pass refresh entry points redraw the banner, but
        /// only after the build.
        /// </summary>
        public void RefreshCurrentPassTask(bool first) { if (built) RefreshCCPass(); }

        public void RefreshPlayerInfosPostAnimation() => RunProgressionChecks();

        public void RefreshPassNotification() { if (built) RefreshCCPass(); }

        /// <summary>
        /// Redraws the sections that have lock veils, after a feature may have been unlocked.
        /// </summary>
        public void RefreshLockedContent(bool first) {
            if (!built) return;
            RefreshNews(); RefreshSpot(); RefreshRankings(); RefreshMissions();
        }

        /// <summary>
        /// These notification entry points do nothing in this view.
        /// </summary>
        public void RefreshPlayNotifications() { }
        public void RefreshNotificationsIcons() { }
        public void RefreshAdventCalendarNotification() { }
        public void RefreshHUDSkin() { }
        public void RefreshChatNotification() { }
        public void RefreshBMNotification() { }
        public void RefreshAvatarNotification() { }

        /// <summary>
        /// Does nothing before the build. Loader objects are destroyed from the last child to the
        /// first, then every section reloads in a fixed order, starting with the pass banner
        /// because RefreshEvents inserts it into the strip.
        /// </summary>
        public void RefreshAll() {
            if (!built) return;
            if (loadersParent!=null) for (int i = loadersParent.childCount - 1; i >= 0; i--) Destroy(loadersParent.GetChild(i).gameObject);
            RefreshCCPass(); RefreshEvents(); RefreshHomeBackground(); RefreshNews(); RefreshWelcome(); RefreshFriends(); RefreshSpot(); RefreshRankings(); RefreshMissions();
        }

        /// <summary>
        /// Runs the pass flow first, and the banner is drawn in its completion callback. Without a
        /// current task the banner is hidden.
        /// </summary>
        private void RefreshCCPass() {
            Services.RunHomePassFlow(true, () => {
                var current = Services.CurrentPassTask;
                if (current == null) { ccpassBanner.style.display = DisplayStyle.None; return; }
                ccpassBanner.style.display = DisplayStyle.Flex;
                var cat = current.Category;
                int done = Services.CompletedPassTasks(cat); int total = Services.PassTasks(cat);
                // With 2 of 5 tasks done, the subtitle reads "2/5" with the stamps text. The task
                // line reads the category name, 2/5, the task title if any, and the arrow. Five
                // steps are drawn, the first two marked on.
                ccSubLbl.text = T._("{0}/{1} stamps", done, total);
                ccTaskLbl.text = PassCategoryName(cat) + " " + done + "/" + total + (string.IsNullOrEmpty(current.Title) ? "" : " · " + current.Title) + " ›";
                ccStamps.Clear();
                for (int i = 0; i < total; i++) ccStamps.Add(UITK.E(i < done ? "cc-step on" : "cc-step"));
                ccDot.style.display = Services.PassNotification ? DisplayStyle.Flex : DisplayStyle.None;
            });
        }

        /// <summary>
        /// Rebuilds the strip from scratch. Clearing the row also removes the old shadows, so the
        /// shadow map is emptied to match. The fill, the pass card, MadClanzCard and the shuffle
        /// all happen here. The mode cards are inserted later, after rooms load.
        /// </summary>
        private void RefreshEvents() {
            eventsRow.Clear(); seasonCard = null;
            if (aiBotSection != null) aiBotSection.style.display = DisplayStyle.None;
            bool seasons = Unlocked(PassFeature.SEASONS);
            widgetShadows.Clear();
            // The seasons unlock is passed as the bot slot flag, so the breaking point host exists
            // only once seasons are unlocked.
            FillEventsStrip(eventsRow, gameObject, seasons, true, out aiBotEvHost, out seasonCard);
            if (aiBotEvHost != null) LoadAIBot();
            if (ccpassBanner != null) eventsRow.Insert(0, ccpassBanner);
            eventsRow.Add(MadClanzCard());
            // Shuffles every child, so the pass card inserted at the front also lands at a random
            // place.
            ShuffleWidgets(eventsRow);
            RegisterStripSheens(eventsRow, sheens);
            FrameWidgets(eventsRow);
            eventsSection.style.display = eventsRow.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            AddEventModeEncarts();
        }

        /// <summary>
        /// Both images are optional resources, and the logo ignores picking so taps reach the card.
        /// A tap opens the site path held in MadClanzPath.
        /// </summary>
        private static VisualElement MadClanzCard() {
            var c = UITK.E("ev-card madclanz");
            var bg = Resources.Load<Texture2D>("UITK/Home/MadClanzBg");
            if (bg != null) c.style.backgroundImage = new StyleBackground(bg);
            var logo = UITK.E("ev-mc-logo"); logo.pickingMode = PickingMode.Ignore; // clicks pass to the card
            var lg = Resources.Load<Texture2D>("UITK/Home/MadClanzLogo");
            if (lg != null) logo.style.backgroundImage = new StyleBackground(lg);
            c.Add(logo);
            c.Add(UITK.L("ev-badge madclanz", T._("Mini-game").ToUpperInvariant()));
            c.Add(UITK.L("ev-mc-line", T._("Link the clans, blow up Clint City") + "  ›"));
            UITK.OnClick(c, () => LinkURL.OpenSitePage(MadClanzPath));
            return c;
        }

        // the strip rebuilds on every home visit in a new order
        private static void ShuffleWidgets(VisualElement row) {
            var cards = new List<VisualElement>(row.Children());
            for (int i = cards.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (cards[i], cards[j]) = (cards[j], cards[i]); }
            foreach (var c in cards) row.Add(c);
        }

        /// <summary>
        /// Waits for rooms, then replaces any mode cards from an earlier refresh with the current
        /// ones. Without a play view nothing happens, and a row that was rebuilt or detached in the
        /// meantime is left alone.
        /// </summary>
        private void AddEventModeEncarts() {
            var play = Services.PlayView;
            if (play == null) return;
            var row = eventsRow;
            // mode cards need room names, which load from the server
            Services.LoadRooms(() => {
                if (row == null || row.panel == null) return;
                foreach (var c in row.Query<VisualElement>(null, "pw-ev-mode").ToList()) c.RemoveFromHierarchy();
                // mode cards go in before the hub card
                var hub = row.Q(null, "hub");
                // Cards go right before the hub card. Without a hub they go at the end, and the
                // running index keeps the modes in their listed order.
                int at = hub != null ? row.IndexOf(hub) : row.childCount;
                foreach (var r in Services.ActiveStripModes()) {
                    var card = play.StripModeEncart(r);
                    row.Insert(at++, card);
                    RegisterSheen(card);
                }
                FrameWidgets(row);
                eventsSection.style.display = row.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            });
        }

        /// <summary>
        /// Public so other screens can fill their own strip. Advent and poll cards depend on client
        /// parameters and lock behind the community feature. The hub card is always added, though
        /// it may be in its locked state. The temple card needs both the mode flag and the slot
        /// machine parameter, and the season card is always added, locked unless seasons are
        /// unlocked.
        /// </summary>
        public void FillEventsStrip(VisualElement row, GameObject loaderHost, bool botSlot, bool modeEncarts, out VisualElement botHost, out VisualElement season) {
            botHost = null; season = null;
            var cp = Services.ClientParameters;
            bool commUnlocked = Unlocked(PassFeature.CommunityParties);
            if (cp.AdventCalendar) row.Add(LockedIf(AdventCard(loaderHost), PassFeature.CommunityParties, !commUnlocked));
            if (cp.HasPoll) row.Add(LockedIf(PollCard(), PassFeature.CommunityParties, !commUnlocked));
            if (botSlot) { botHost = UITK.E(null); row.Add(botHost); }
            // the hub is gated behind a visa step: the card stays but says it needs one
            bool hubLocked = !cp.HubOpen && !Unlocked(PassFeature.HUB);
            row.Add(HubCard(hubLocked));
            if (modeEncarts && cp.SlotMachine) row.Add(LockedIf(TempleCard(), PassFeature.Slots, !Unlocked(PassFeature.Slots)));
            row.Add(GallarexCard());
            season = LockedIf(BuildSeasonCard(), PassFeature.SEASONS, !SeasonsUnlocked);
            row.Add(season);
        }

        // the whole card locks, not just the banner
        private VisualElement LockedIf(VisualElement card, PassFeature feature, bool locked) {
            SetLocked(card, feature, locked);
            return card;
        }

        // breaking point data lands late, this repaints its card
        private void RenderBreakingPoint() {
            var bp = Services.BreakingPoint;
            bool shown = Services.BreakingPointShown(bp);
            if (aiBotEvHost == null || aiBotEvHost.panel == null) return;
            aiBotEvHost.Clear();
            aiBotEvHost.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown) return;
            var card = Services.BreakingPointCard(bp);
            card.style.flexGrow = 1f;
            aiBotEvHost.Add(card);
        }

        /// <summary>
        /// Draws whatever breaking point data is current, then asks for a fresh load, whose change
        /// event repaints the card. It also requests a contract refresh.
        /// </summary>
        private void LoadAIBot() {
            RenderBreakingPoint();
            Services.LoadBreakingPoint();
            Services.RefreshContract();
        }

        /// <summary>
        /// The level and the mission count load independently. renderSub writes the full label only
        /// once the level is known, so the later of the two results completes it, for example
        /// "Level 12 · 3/8". Three of eight seasonal missions done fills the bar to 37.5%.
        /// </summary>
        private VisualElement BuildSeasonCard() {
            var c = UITK.E("ev-card season");
            UITK.SetGradient(c, "#3d2b73,#1c1430");
            c.Add(UITK.L("ev-badge", T._("Season")));
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            c.Insert(0, banner);
            var title = UITK.L("evt", T._("Season"));
            var levelLbl = UITK.L("evd", "…");
            var bar = UITK.Bar(0);
            var timerLbl = UITK.L("evd ev-timer", "");
            c.Add(title); c.Add(levelLbl); c.Add(bar); c.Add(timerLbl);
            UITK.OnClick(c, OnMissions);
            int? lvl = null; string cnt = null;
            Action renderSub = () => {
                if (!lvl.HasValue) return;
                levelLbl.text = T._("Level {0}", lvl.Value) + (cnt != null ? " · " + cnt : "");
            };
            Services.LoadSeasonInfos((season, sp) => {
                // Drops the result if the card was rebuilt away in the meantime.
                if (title.panel == null) return;
                if (season == null) { title.text = T._("Season"); levelLbl.text = T._("No current season"); return; }
                title.text = season.Title;
                if (!string.IsNullOrEmpty(season.BannerURL)) LoadRemote(season.BannerURL, banner, () => banner.AddToClassList("on"));
                // A season without player data counts as level 0.
                lvl = sp != null ? sp.Level : 0; renderSub();
                // The timer shows only while the season's end lies in the future.
                timerLbl.text = season.EndTimestamp > AcuteUtils.Timestamp ? "\uF252 " + BradaRio.GetTimerTextFromTimestamp(season.EndTimestamp) : "";
            });
            Services.LoadMissions(m => {
                HomePresenter.CountSeasonalMissions(m, out int total, out int done);
                var fill = bar.Q(null, "fill");
                if (fill != null) fill.style.width = Length.Percent(total > 0 ? (float)done / total * 100f : 0f);
                cnt = done + "/" + total; renderSub();
            });
            return c;
        }

        /// <summary>
        /// Loads the background and icon from the campaign URLs through loaderHost. Without an icon
        /// URL a glyph label stands in.
        /// </summary>
        private VisualElement AdventCard(GameObject loaderHost) {
            var c = UITK.E("ev-card advent");
            UITK.SetGradient(c, "#2b2114,#16110a");
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            var camp = Services.ClientParameters;
            if (!string.IsNullOrEmpty(camp.AdventCalendarBackgroundURL))
                TextureAPI.LoadTexture(loaderHost, camp.AdventCalendarBackgroundURL, tex => {
                    // A result that is not a Texture2D is ignored, and the banner keeps its
                    // gradient.
                    if (tex is not Texture2D tex2) return;
                    banner.style.backgroundImage = new StyleBackground(tex2);
                    banner.AddToClassList("on");
                });
            c.Add(banner);
            var ic = UITK.E("ev-advent-ic");
            if (!string.IsNullOrEmpty(camp.AdventCalendarIconURL))
                TextureAPI.LoadTexture(loaderHost, camp.AdventCalendarIconURL, tex => { if (tex is Texture2D tex2) ic.style.backgroundImage = new StyleBackground(tex2); });
            else ic.Add(UITK.L("evi", "\uF06B"));
            c.Add(ic);
            c.Add(UITK.L("ev-badge", T._("EVENT")));
            c.Add(UITK.L("evt", T._("Advent calendar")));
            var row = UITK.E("ev-foot");
            row.Add(UITK.L("ev-cta", T._("Claim your daily gift") + " ›"));
            c.Add(row);
            UITK.OnClick(c, OnAdventCalendar);
            return c;
        }

        private VisualElement PollCard() {
            var c = UITK.E("ev-card poll");
            // the packaged welcome screen stands in until a clan background is known
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            // Tries the wide image first, then the regular one.
            var bg = Resources.Load<Sprite>("UITK/WelcomeScreenWide") ?? Resources.Load<Sprite>("UITK/WelcomeScreen");
            if (bg != null) { banner.style.backgroundImage = new StyleBackground(bg); banner.AddToClassList("on"); }
            c.Add(banner);
            c.Add(UITK.L("ev-badge gallarex", T._("COMMUNITY")));
            var title = UITK.L("evt", T._("Poll"));
            c.Add(title);
            var line = UITK.L("evd", "");
            c.Add(line);
            var row = UITK.E("ev-foot");
            var cta = UITK.L("ev-cta", T._("Give your opinion") + " ›");
            row.Add(cta);
            c.Add(row);
            UITK.OnClick(c, () => OnPoll());
            // Ignored when the card is detached or no poll arrives. The title becomes the
            // question, and the line joins the state text, the leading answer when results are
            // public, and the vote count. For example, "Ends in …" followed by "Yes 62.5%" and
            // "140 votes".
            Services.LoadPoll(poll => {
                if (c.panel == null || poll == null) return;
                if (!string.IsNullOrEmpty(poll.Question)) title.text = UITK.KeepPunctuation(poll.Question);
                // The first answer that has a share counts as the leader, and only when the poll
                // shows results.
                var leader = poll.ShowsResults ? poll.Answers.Find(a => a.Share.HasValue) : null;
                string t;
                if (poll.State == "levelTooLow") t = T._("Reach level {0} to vote.", poll.MinLevel);
                else if (poll.IsOver || poll.State == "closed") t = T._("This poll is closed.");
                else t = T._("Ends in {0}", BradaRio.GetTimerTextFromSecondsLeft(Math.Max(0, poll.EndTime - AcuteUtils.Timestamp)));
                if (leader != null) t += " · " + leader.Label + " " + leader.Share.Value.ToString("0.#") + "%";
                line.text = t + " · " + T._("{0} votes", poll.TotalVotes);
                // "Vote" only while the state is open, otherwise the results call to action.
                cta.text = (poll.State == "open" ? T._("Vote") : T._("See the results")) + " ›";
                // The first clan background replaces the packaged image when the poll names clans
                // and the clans manager exists.
                if (poll.BackgroundClanIds.Count > 0 && Services.ClansReady) {
                    var spr = Services.ClanBackground(poll.BackgroundClanIds[0]);
                    if (spr != null) { banner.style.backgroundImage = new StyleBackground(spr); banner.AddToClassList("on"); }
                }
            });
            return c;
        }

        private VisualElement TempleCard() {
            var c = UITK.E("ev-card temple");
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            var art = Services.BattleRuleBackground(ModesConfig.SLOT);
            if (art != null) { banner.style.backgroundImage = new StyleBackground(art); banner.AddToClassList("on"); }
            c.Add(banner);
            // The happy-hour badge replaces the solo badge while happy hour is open.
            c.Add(Services.HappyHourOpen ? UITK.L("ev-badge hh", T._("Happy Hour")) : UITK.L("ev-badge", T._("SOLO")));
            var logo = UITK.ImgIcon("temple-logo", Services.BattleRuleLogo(ModesConfig.SLOT));
            logo.pickingMode = PickingMode.Ignore;
            c.Add(logo);
            c.Add(UITK.L("ev-s", T._("Try your luck")));
            var row = UITK.E("ev-foot");
            row.Add(UITK.L("ev-cta", T._("Enter the Temple") + " ›"));
            c.Add(row);
            UITK.OnClick(c, OnSlotMachine);
            return c;
        }

        private VisualElement GallarexCard() {
            var c = UITK.E("ev-card gallarex");
            UITK.SetGradient(c, "#14282b,#0a1416");
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            var gallarex = Resources.Load<Sprite>("UITK/bgrhynnjpg");
            if (gallarex != null) { banner.style.backgroundImage = new StyleBackground(gallarex); banner.AddToClassList("on"); }
            c.Add(banner);
            c.Add(UITK.L("ev-badge gallarex", T._("COMMUNITY")));
            c.Add(UITK.L("ev-t gallarex-title komik", "GALLAREX"));
            c.Add(UITK.L("ev-s", T._("Chat with the devs & shape the game.")));
            var row = UITK.E("ev-foot");
            row.Add(UITK.L("ev-cta gallarex-cta", T._("Join the Discord") + " ›"));
            c.Add(row);
            UITK.OnClick(c, Services.ShowGallarex);
            return c;
        }

        /// <summary>
        /// The market badge and the new badge rule each other out through HubNew. A locked card
        /// returns early with the lock reason as its footer, and a tap asks for the unlock instead
        /// of opening the hub.
        /// </summary>
        private VisualElement HubCard(bool locked) {
            var c = UITK.E("ev-card hub");
            var banner = UITK.E("ev-banner");
            banner.pickingMode = PickingMode.Ignore;
            var dim = UITK.E("nf-dim");
            dim.pickingMode = PickingMode.Ignore;
            banner.Add(dim);
            var hubArt = Resources.Load<Sprite>("Modes/MARKET");
            if (hubArt != null) { banner.style.backgroundImage = new StyleBackground(hubArt); banner.AddToClassList("on"); }
            c.Add(banner);
            if (!Services.ClientParameters.HubNew) c.Add(UITK.L("ev-badge hub", T._("MARKET")));
            var logo = UITK.ImgIcon("hub-logo", Resources.Load<Sprite>("UITK/hublogo"));
            logo.pickingMode = PickingMode.Ignore;
            c.Add(logo);
            c.Add(UITK.L("ev-s", T._("Chests, cards and auctions: all the best deals in one place.")));
            var row = UITK.E("ev-foot");
            if (locked) {
                c.AddToClassList("locked");
                row.Add(UITK.L("ev-cta hub-cta", " " + Services.LockReason(PassFeature.HUB)));
                c.Add(row);
                UITK.OnClick(c, () => Services.RequireUnlocked(PassFeature.HUB));
                return c;
            }
            if (Services.ClientParameters.HubNew) c.Add(UITK.L("hub-new hub-card-new", T._("New")));
            row.Add(UITK.L("ev-cta hub-cta", " " + T._("Visit the Hub") + " ›"));
            c.Add(row);
            UITK.OnClick(c, HubUITKView.Show);
            return c;
        }

        // dims a section and puts a lock veil over it
        private void SetLocked(VisualElement section, PassFeature feature, bool locked) {
            if (section == null) return;
            VisualElement veil = null;
            foreach (var ch in section.Children()) if (ch.ClassListContains("home-lock-veil")) { veil = ch; break; }
            section.EnableInClassList("home-locked", locked);
            if (!locked) { veil?.RemoveFromHierarchy(); return; }
            if (veil == null) {
                veil = UITK.E("home-lock-veil");
                var pill = UITK.E("home-lock-pill");
                pill.Add(UITK.L("fa home-lock-ic", "\uF023"));
                pill.Add(UITK.L("home-lock-t komik", T._("Locked")));
                veil.Add(pill);
                string reason = Services.LockReason(feature);
                if (!string.IsNullOrEmpty(reason)) veil.Add(UITK.L("home-lock-d", reason));
                UITK.OnClick(veil, () => Services.ShowPassList());
            }
            // Adding the veil again moves it to the end of the section, so it covers children
            // added since the last call.
            section.Add(veil);
        }

        /// <summary>
        /// The section stays visible even when locked, with the veil over it. A one-card skeleton
        /// shows until news loads, after which the character and the slider are refreshed together.
        /// </summary>
        private void RefreshNews() {
            SetLocked(newsSection, PassFeature.CommunityParties, !Unlocked(PassFeature.CommunityParties));
            // locked or not, news keeps its place
            newsSection.style.display = DisplayStyle.Flex;
            newsRow.Clear();
            newsRow.Add(Skel(1, "sk-newscard"));
            Services.LoadNews(gameObject, () => {
                newsRow.Clear();
                RefreshNewsCharacter();
                FillNewsSlider(Services.News);
            });
        }

        private void RefreshHomeBackground() => Composition.LoadBackground();

        /// <summary>
        /// A card with a banner loads its art remotely. On the phone layout the tag is tinted from
        /// that art once it arrives. Every card gets a title, a local dd/MM/yyyy date, a tap that
        /// opens that news item, and a sheen.
        /// </summary>
        private VisualElement NewsCard(News n) {
            var c = UITK.E("news-card");
            if (!string.IsNullOrEmpty(n.Banner)) {
                var banner = UITK.E("nf-banner");
                banner.pickingMode = PickingMode.Ignore;
                var dim = UITK.E("nf-dim");
                dim.pickingMode = PickingMode.Ignore;
                banner.Add(dim);
                c.Add(banner);
                // the tag tint is drawn off the art once it has loaded
                LoadRemote(n.Banner, banner, () => {
                    banner.AddToClassList("on");
                    if (content != null && content.ClassListContains("stage-content--phone")) TintTagFromArt(c, banner);
                });
            }
            // 'New Bloods' names server-flagged additions
            c.Add(UITK.L("nf-tag", n.IsNB ? "New Bloods" : T._("News")));
            c.Add(UITK.L("nf-title komik", n.Title));
            var date = DateTimeOffset.FromUnixTimeSeconds((long)n.Date).LocalDateTime.ToString("dd/MM/yyyy");
            c.Add(UITK.L("nf-date", date + " ›"));
            UITK.OnClick(c, () => OnSpecificNews(n));
            RegisterSheen(c);
            return c;
        }

        // the tag takes the picture's own dominant vivid colour, not a grey average
        private static void TintTagFromArt(VisualElement card, VisualElement art) {
            var bg = art.style.backgroundImage.value;
            var tex = bg.texture != null ? bg.texture : (bg.sprite != null ? bg.sprite.texture : null);
            var tag = card.Q<Label>(null, "nf-tag");
            if (tex == null || tag == null || !ArtAccent(tex, out var accent)) return;
            tag.AddToClassList("nf-tag--art");
            tag.style.backgroundColor = accent;
            // bright accents take the dark text
            float luma = 0.299f * accent.r + 0.587f * accent.g + 0.114f * accent.b;
            tag.style.color = luma > 0.55f ? UITK.Plate : Color.white;
        }

        /// <summary>
        /// Downsamples the texture to 16x16 through a temporary render target and reads the 256
        /// pixels back. The previous active target is restored before the temporary one is
        /// released, and the readback texture is destroyed.
        /// </summary>
        private static bool ArtAccent(Texture tex, out Color accent) {
            accent = default;
            var small = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(tex, small);
            RenderTexture.active = small;
            var read = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
            read.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(small);
            var pixels = read.GetPixels();
            UnityEngine.Object.Destroy(read);
            // hue bands, weighted by saturation and brightness, the dominant band wins
            var weight = new float[12];
            var sum = new Color[12];
            foreach (var px in pixels) {
                Color.RGBToHSV(px, out float h, out float s, out float v);
                // Weight is saturation squared times value, so vivid bright pixels dominate, and
                // pixels with saturation under 0.25 or value under 0.2 are skipped. There are
                // twelve bands of 30 degrees each: a hue of 0.5 falls in band 6, and 1.0 is
                // clamped into band 11.
                float w = s * s * v;
                if (s < 0.25f || v < 0.2f) continue;
                int band = Mathf.Min(11, (int)(h * 12f));
                weight[band] += w; sum[band] += px * w;
            }
            int best = 0;
            for (int i = 1; i < 12; i++) if (weight[i] > weight[best]) best = i;
            // No band gathered enough weight, meaning the art is mostly grey or dark.
            if (weight[best] <= 0.01f) return false;
            Color.RGBToHSV(sum[best] / weight[best], out float hue, out float sat, out _);
            // raise the saturation and brightness
            accent = Color.HSVToRGB(hue, Mathf.Max(sat, 0.7f), 0.95f);
            return true;
        }

        /// <summary>
        /// Shows a three-row skeleton, then the counts and posts. An empty list shows a message.
        /// With the spot view present, up to five cards appear on wide layouts and three otherwise,
        /// plus a "View more" button. Without it, three plain rows are built here.
        /// </summary>
        private void RefreshSpot() {
            SetLocked(spotSectionRoot, PassFeature.SPOT, !Unlocked(PassFeature.SPOT));
            spotSectionRoot.style.display = DisplayStyle.Flex;
            spotBody.Clear();
            spotBody.Add(Skel(3, "sk-spotrow"));
            Services.LoadSpotPosts(gameObject, 0, (posts, followers, followed, hasMore) => {
                if (spotFollowersLbl != null) spotFollowersLbl.text = BradaRio.GetCleanNumber(followers);
                if (spotFollowingLbl != null) spotFollowingLbl.text = BradaRio.GetCleanNumber(followed);
                spotBody.Clear();
                if (posts == null || posts.Count == 0) { spotBody.Add(UITK.L("msg", T._("No message yet."))); return; }
                if (Services.SpotReady) {
                    foreach (var p in posts.Take(UITK.WideLayout ? 5 : 3)) spotBody.Add(Services.SpotCard(p));
                    var showMore = UITK.Btn("btn st-showmore komik", T._("View more"), OnSpot);
                    spotBody.Add(showMore);
                    return;
                }
                foreach (var p in posts.Take(3)) spotBody.Add(SpotRow(p));
            });
        }

        /// <summary>
        /// Compact post row with avatar, name, optional promoted tag, age, preview and reply and
        /// like counts. A tap opens the spot screen.
        /// </summary>
        private VisualElement SpotRow(SpotPost post) {
            var row = UITK.E("cmsg");
            var av = UITK.E("cav");
            av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            if (post.Player != null) LoadRemote(post.Player.PictureURL, av);
            UITK.ApplyAvatarFrame(av, post.Player);
            row.Add(av);
            var b = UITK.E("cb");
            var nameRow = UITK.E("cn-row");
            nameRow.Add(UITK.L("cn", post.Player != null ? post.Player.Name : "?"));
            if (post.IsPromoted) nameRow.Add(UITK.L("pr-tag spot-promo", T._("Promoted")));
            nameRow.Add(UITK.L("cn-time", TimeAgo(post.DatePost)));
            b.Add(nameRow);
            // link markup is stripped for the short preview
            var body = new Label(Truncate(StripLinks(BradaRio.GenerateLinksWithTag(post.Text ?? "")).Replace("\r\n", " ").Replace("\n", " "), 90)) { enableRichText = true };
            UITK.AddClasses(body, "ct");
            b.Add(body);
            b.Add(UITK.L("tiny t3", "\uF075 " + post.Replies + "    \uF004 " + post.Liked));
            row.Add(b);
            UITK.OnClick(row, OnSpot);
            return row;
        }

        /// <summary>
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string StripLinks(string s) => string.IsNullOrEmpty(s) ? s : _linkTagRx.Replace(s, "");

        // the last row of a list drops its bottom border
        private static void StripLastBorder(VisualElement list) {
            // An empty list is left as it is.
            if (list.childCount > 0) list[list.childCount - 1].style.borderBottomWidth = 0f;
        }

        /// <summary>
        /// Cuts at max characters, trims trailing spaces and adds an ellipsis. A 150-character text
        /// keeps its first 140 and becomes 141 long or shorter. Null or short strings pass through
        /// unchanged.
        /// </summary>
        private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max).TrimEnd() + "…";

        /// <summary>
        /// Integer division rounds down: 7300 seconds gives 2 hours, and 59 seconds counts as just
        /// now.
        /// </summary>
        private static string TimeAgo(long ts) {
            long d = AcuteUtils.Timestamp - ts;
            if (d < 60) return T._("just now");
            if (d < 3600) return T._("{0}m ago", d / 60);
            if (d < 86400) return T._("{0}h ago", d / 3600);
            return T._("{0}d ago", d / 86400);
        }

        /// <summary>
        /// The section stays visible under its lock veil, and the presenter's load comes back
        /// through the RankingTabs and RankingSelected changes.
        /// </summary>
        private void RefreshRankings() {
            SetLocked(rankSection, PassFeature.SEASONS, !Unlocked(PassFeature.SEASONS));
            rankSection.style.display = DisplayStyle.Flex;
            Presenter.LoadRankings();
        }

        /// <summary>
        /// The first tab starts active. RenderRankingSelected sets the real active tab once the
        /// presenter reports a selection.
        /// </summary>
        private void RenderRankingTabs() {
            rankTabsRow.Clear();
            rankTabs.Clear();
            var rankings = Presenter.Rankings;
            for (int i = 0; i < rankings.Count; i++) {
                string name = rankings[i];
                var tab = UITK.L(i == 0 ? "chip act" : "chip", RankLabel(name));
                tab.userData = name;
                UITK.OnClick(tab, () => SelectRanking(name));
                rankTabs.Add(tab);
                rankTabsRow.Add(tab);
            }
        }

        /// <summary>
        /// Matches case-insensitively, and null is treated as empty. Unknown names go to T._ as
        /// they are.
        /// </summary>
        public static string RankLabel(string name) {
            switch ((name ?? "").ToLowerInvariant()) {
                case "elo": return T._("EFC");
                case "survivor": return T._("Survivor");
                case "tourney": return T._("Tourney");
                case "clubwars": return T._("Club Wars");
                case "teamdraft": return T._("Team Draft");
                case "collection": return T._("Collection");
                case "battlepoints": return T._("Combat points");
                case PRESETS_RANKING: return T._("Best presets");
                default: return T._(name);
            }
        }

        private void SelectRanking(string ranking) => Presenter.SelectRanking(ranking);

        /// <summary>
        /// Marks the matching tab, sets the slider title and rebuilds one dot per tab. It then puts
        /// a five-row skeleton in the card until the board for this ranking arrives.
        /// </summary>
        private void RenderRankingSelected() {
            string selected = Presenter.CurrentRanking;
            foreach (var tab in rankTabs) tab.EnableInClassList("act", (string)tab.userData == selected);
            if (rankSlideTitle != null) rankSlideTitle.text = RankLabel(selected);
            // one dot per ranking, a tap jumps straight to it
            if (rankDots != null) {
                rankDots.Clear();
                foreach (var tab in rankTabs) {
                    string name = (string)tab.userData;
                    var dot = UITK.E(name == selected ? "news-dot on" : "news-dot");
                    UITK.OnClick(dot, () => SelectRanking(name));
                    rankDots.Add(dot);
                }
            }
            rankCard.Clear();
            rankCard.Add(Skel(5, "sk-rankrow"));
        }

        // top 5, then the player's own position when outside it
        private void RenderRanking(RankingData data) {
            rankCard.Clear();
            var top = data.RankedPlayers ?? new List<RankedPlayer>();
            long myId = Services.Player.ID;
            foreach (var rp in top.Take(5)) rankCard.Add(RankRow(rp.Rank, rp.Score, rp, rp.ID == myId, () => Services.ShowProfile(rp)));
            var own = data.PlayerRankingData;
            // When the player ranks 12th, the five top rows are followed by a sixth row for the
            // player. A rank of 0 or less, or a place already in the top five, adds nothing.
            if (own != null && own.Rank > 0 && !top.Take(5).Any(p => p.ID == myId)) {
                var me = Services.Player;
                rankCard.Add(RankRow(own.Rank, own.Score, me, true, () => Services.ShowOwnProfile(me)));
            }
            StripLastBorder(rankCard);
            RegisterSheen(rankCard);
        }

        /// <summary>
        /// An empty or null list shows a note instead. Positions come from the list order: #1 to #3
        /// get the gold style and a podium crown. The player's own presets get the me style, and
        /// the owner line adds the deck format's name when it has one.
        /// </summary>
        private void RenderPresetRanking(List<Preset> presets) {
            rankCard.Clear();
            if (presets == null || presets.Count == 0) { rankCard.Add(UITK.L("empty-note muted", T._("No preset."))); return; }
            long myId = Services.Player.ID;
            for (int i = 0; i < presets.Count; i++) {
                var p = presets[i];
                var me = p.Player;
                var row = UITK.E(me != null && me.ID == myId ? "rank-row me" : "rank-row");
                row.Add(UITK.L(i < 3 ? "pos gold komik" : "pos komik", "#" + (i + 1)));
                // avatar frame like on the player rows
                var wrap = UITK.E("avwrap");
                var av = UITK.E("av");
                av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                if (me != null) { LoadRemote(me.PictureURL, av); UITK.ApplyAvatarFrame(av, me); }
                wrap.Add(av);
                row.Add(wrap);
                // the top three get the crown pendant like the podium rows
                if (i < 3) row.Add(UITK.PodiumCrown(i + 1));
                var id = UITK.E("rk-id");
                id.Add(UITK.L("nm", p.Name));
                string owner = me != null ? me.Name : "?";
                if (p.DeckFormat != null && !string.IsNullOrEmpty(p.DeckFormat.Name)) owner += " · " + p.DeckFormat.Name;
                var nmRow = UITK.E("nm-row");
                nmRow.Add(UITK.L("rk-sub", owner));
                var crownBadge = UITK.CertBadge(me);
                if (crownBadge != null) nmRow.Add(crownBadge);
                id.Add(nmRow);
                row.Add(id);
                row.Add(UITK.L("sc", BradaRio.GetCleanNumber(p.Score) + " " + T._("pts")));
                UITK.OnClick(row, () => Services.ShowPreset(p));
                rankCard.Add(row);
            }
            StripLastBorder(rankCard);
            RegisterSheen(rankCard);
        }

        private VisualElement RankRow(int rank, int score, global::Player p, bool me, Action onClick) {
            // ranked rows carry their league, the own-position row reads it from the player
            int league = (p as global::RankedPlayer)?.League ?? p.EFCleague;
            return UITK.SitePlayerRow(rank, p, BradaRio.GetCleanNumber(score) + " " + T._("pts"), league, me, onClick);
        }

        /// <summary>
        /// Shows a three-row skeleton until the presenter reports the contract through the Contract
        /// change.
        /// </summary>
        private void RefreshMissions() {
            SetLocked(missionsSection, PassFeature.MISSIONS, !Unlocked(PassFeature.MISSIONS));
            missionsSection.style.display = DisplayStyle.Flex;
            missionsCard.Clear();
            missionsCard.Add(Skel(3, "sk-mmrow"));
            Presenter.LoadContract();
        }

        /// <summary>
        /// Changes that arrive before the build are dropped, since the renders need the missions
        /// card.
        /// </summary>
        private void OnContractChanged() {
            if (!built) return;
            Presenter.ContractChanged();
        }

        /// <summary>
        /// The open look needs an open contract with at least one task. Anything else, including a
        /// null contract, gets the closed look.
        /// </summary>
        private void RenderContractAny(Contract c) {
            if (c != null && c.IsOpen && c.Tasks != null && c.Tasks.Count > 0) RenderContract(c);
            else RenderContractClosed(c);
        }

        // closed days keep the whole contract look
        private void RenderContractClosed(Contract c) {
            if (missionsTitle != null) missionsTitle.text = T._("Kate's contract");
            missionsCard.Clear();
            missionsCard.AddToClassList("kc-home");
            missionsCard.AddToClassList("kc-closed");
            // same day track as the open contract, greyed out
            var track = UITK.E("kc-track");
            // A closed day always shows three numbered stops followed by a locked box.
            for (int i = 0; i < 3; i++) {
                var stop = UITK.E("kc-stop");
                stop.Add(UITK.L("kc-stop-t komik", (i + 1).ToString()));
                track.Add(stop);
                track.Add(UITK.E("kc-link"));
            }
            var goal = UITK.E("kc-box kc-goal ur-skin locked");
            UrSkin.Attach(goal);
            goal.Add(UITK.L("fas kc-box-ic", "\uF023"));
            track.Add(goal);
            missionsCard.Add(track);
            var cap = UITK.E("kc-cap");
            cap.Add(UITK.L("kc-state", T._("Kate has no contract for you today")));
            cap.Add(UITK.E("mks-grow"));
            var capGoal = UITK.E("kc-cap-goal");
            capGoal.Add(UITK.L("kc-cap-g komik", T._("Daily reward").ToUpperInvariant()));
            // countdown only in the last ten minutes before the next contract
            if (c != null && c.SecondsLeft > 0 && c.SecondsLeft <= 600) {
                var openSoon = UITK.L("kc-timer", "");
                Action renderOpening = () => {
                    long s = c.SecondsLeft;
                    // For example, 545 seconds left reads 09:05. The label updates every second on
                    // its own scheduler.
                    openSoon.text = T._("Next contract in {0}", string.Format("{0:00}:{1:00}", s / 60, s % 60));
                };
                renderOpening();
                openSoon.schedule.Execute(renderOpening).Every(1000);
                capGoal.Add(openSoon);
            }
            cap.Add(capGoal);
            missionsCard.Add(cap);
            StripLastBorder(missionsCard);
        }

        // the contract as a completion track plus one summary, then the task rows
        private void RenderContract(Contract c) {
            if (missionsTitle != null) missionsTitle.text = T._("Kate's contract");
            missionsCard.Clear();
            missionsCard.AddToClassList("kc-home");
            missionsCard.RemoveFromClassList("kc-closed");
            var claim = Services.LastContractClaim;
            // Gold only when this box is already opened and the last claim was gold.
            bool goldEarned = c.BoxOpened && claim != null && claim.IsGold;
            int done = 0;
            foreach (var t in c.Tasks) if (t.IsDone) done++;
            // the first unfinished stop, whichever order they were done in
            int next = c.Tasks.FindIndex(t => !t.IsDone);
            var track = UITK.E("kc-track");
            var stops = new List<VisualElement>();
            for (int i = 0; i < c.Tasks.Count; i++) {
                var t = c.Tasks[i];
                // When every task is done, next is -1 and no stop gets the next class.
                var stop = UITK.E("kc-stop" + (t.IsDone ? " done" : i == next ? " next" : ""));
                stop.Add(t.IsDone ? UITK.L("fa kc-stop-t", "\uF058") : UITK.L("kc-stop-t komik", (i + 1).ToString()));
                track.Add(stop);
                stops.Add(stop);
                track.Add(UITK.E("kc-link" + (t.IsDone ? " done" : "")));
            }
            // State priority: opened beats ready, and ready beats locked. The icon follows the
            // same order.
            var goal = UITK.E("kc-box kc-goal ur-skin " + (c.BoxOpened ? "opened" : c.BoxCanOpen ? "ready" : "locked"));
            UrSkin.Attach(goal);
            if (goldEarned) goal.AddToClassList("gold");
            goal.Add(UITK.L("fas kc-box-ic", c.BoxOpened ? "\uF49E" : c.BoxCanOpen ? "\uF06B" : "\uF023"));
            track.Add(goal);
            missionsCard.Add(track);
            var tip = ContractStopTip(c, stops);
            missionsCard.Add(tip);
            var cap = UITK.E("kc-cap");
            cap.Add(UITK.L("kc-cap-n komik", done + " / " + c.Tasks.Count));
            cap.Add(UITK.L("kc-state", c.BoxOpened ? (goldEarned ? T._("Golden box opened") : T._("Box opened")) : c.BoxCanOpen ? T._("Your box is ready") : T._("Finish the three tasks to open the box")));
            cap.Add(UITK.E("mks-grow"));
            var capGoal = UITK.E("kc-cap-goal");
            capGoal.Add(UITK.L("kc-cap-g komik", T._("Daily reward").ToUpperInvariant()));
            var deadline = UITK.L("kc-timer", "");
            Action renderDeadline = () => {
                long s = c.SecondsLeft;
                // For example, 3725 seconds reads 01:02:05. The hours value is not wrapped, so
                // 100000 seconds shows 27 hours.
                deadline.text = T._("Ends in {0}", string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60));
            };
            renderDeadline();
            deadline.schedule.Execute(renderDeadline).Every(1000);
            capGoal.Add(deadline);
            cap.Add(capGoal);
            missionsCard.Add(cap);
            for (int i = 0; i < c.Tasks.Count; i++) missionsCard.Add(ContractMiniRow(c.Tasks[i], i + 1, i == next));
            if (c.BoxCanOpen && !c.BoxOpened) {
                Label cta = null;
                // The button disables itself before claiming, so further taps do not call
                // ClaimContract again while this card is still shown. cta is declared first so the
                // lambda can refer to it.
                cta = UITK.Btn("gbtn room-play komik block kc-cta", T._("Open the box").ToUpperInvariant(), () => { cta.SetEnabled(false); Services.ClaimContract(); });
                UITK.ApplyGoldRelief(cta);
                missionsCard.Add(cta);
            }
            StripLastBorder(missionsCard);
            RegisterSheen(missionsCard);
        }

        // tapping a stop number shows that task's title and description in a bubble under the track
        private VisualElement ContractStopTip(Contract c, List<VisualElement> stops) {
            var tip = UITK.E("kc-tip ur-skin");
            UrSkin.Attach(tip);
            // closed until a stop is tapped
            tip.style.display = DisplayStyle.None;
            // Shared by every stop's handler, so only one stop shows as selected at a time.
            int shown = -1;
            for (int i = 0; i < stops.Count && i < c.Tasks.Count; i++) {
                int idx = i;
                var task = c.Tasks[i];
                if (string.IsNullOrEmpty(task.Name) && string.IsNullOrEmpty(task.Description)) continue;
                stops[i].AddToClassList("kc-stop--tap");
                UITK.OnClick(stops[i], () => {
                    foreach (var s in stops) s.RemoveFromClassList("sel");
                    if (shown == idx) { shown = -1; tip.style.display = DisplayStyle.None; return; }
                    shown = idx;
                    stops[idx].AddToClassList("sel");
                    tip.Clear();
                    var head = UITK.E("kc-tip-hd");
                    head.Add(task.IsDone ? UITK.L("fa kc-num", "\uF00C") : UITK.L("kc-num komik", (idx + 1).ToString()));
                    head.Add(UITK.L("kc-tip-name komik", task.Name));
                    tip.Add(head);
                    if (!string.IsNullOrEmpty(task.Description)) tip.Add(UITK.TextOrRich("kc-tip-desc", task.Description, 14));
                    if (!task.IsDone) {
                        var pr = UITK.E("kc-mm-pr");
                        // A goal of 0 draws an empty bar instead of dividing by zero.
                        pr.Add(UITK.Bar(task.Goal > 0 ? (float)task.Progress / task.Goal : 0f));
                        pr.Add(UITK.L("md", task.Progress + " / " + task.Goal));
                        tip.Add(pr);
                    } else tip.Add(UITK.L("md", T._("Completed")));
                    tip.style.display = DisplayStyle.Flex;
                });
            }
            return tip;
        }

        // a task taps for its rewards, one without rewards opens the missions screen
        private VisualElement ContractMiniRow(ContractTask t, int n, bool next) {
            var row = UITK.E("mm-row kc-mm" + (t.IsDone ? " done" : next ? " next" : ""));
            row.Add(t.IsDone ? UITK.L("fa kc-num", "\uF058") : UITK.L("kc-num komik", n.ToString()));
            var b = UITK.E("mm-b");
            b.Add(UITK.L("mt", t.Name));
            if (!t.IsDone) {
                var pr = UITK.E("kc-mm-pr");
                pr.Add(UITK.Bar(t.Goal > 0 ? (float)t.Progress / t.Goal : 0f));
                pr.Add(UITK.L("md", t.Progress + " / " + t.Goal));
                b.Add(pr);
            } else b.Add(UITK.L("md", T._("Completed")));
            row.Add(b);
            UITK.OnClick(row, () => {
                // no rewards pushed for a task, open the sheet instead of an empty popup
                if (t.RewardsDescription == null || !t.RewardsDescription.Exists(x => !string.IsNullOrEmpty(x))) OnMissions();
                else RewardsPreview.ShowServerLines(t.Name, T._("Waiting in Kate's box:"), t.RewardsDescription);
            });
            return row;
        }

        /// <summary>
        /// Thin wrapper so the view's calls read the same way everywhere.
        /// </summary>
        private void LoadRemote(string url, VisualElement ve, Action onLoaded = null) => UITK.LoadRemote(url, ve, onLoaded);

        /// <summary>
        /// Data side of the presenter. Each member reads from or writes to a game manager or the
        /// save store, and the loads call done once their manager finishes.
        /// </summary>
        private sealed class HomeData : IHomeData {
            private readonly HomeUITKView view;

            public HomeData(HomeUITKView view) {
                this.view = view;
            }

            public void LoadProgress(Action<HomeProgress?> done) {
                PlayerMng.Instance.LoadPlayer(view.gameObject, () => {
                    // Also catches a view destroyed while loading, since Unity's overloaded null
                    // check is true for destroyed objects.
                    if (view == null || PlayerMng.Instance.Player == null) { done(null); return; }
                    var player = PlayerMng.Instance.Player;
                    // A grade change is detected by comparing the old grade with the current one
                    // through Equals.
                    done(new HomeProgress { OldLevel = player.OldLevel, Level = player.LevelNumber, Urbanniversary = player.ShowUrbanniversaryPopup, GradeChanged = !player.OldGrade.Equals(player.Grade), Grade = player.Grade });
                }, false);
            }

            public void SyncLevel() => PlayerMng.Instance.Player.SyncLevel();

            public void SyncGrade() => PlayerMng.Instance.Player.SyncGrade();

            public void ClearUrbanniversary() => PlayerMng.Instance.Player.ShowUrbanniversaryPopup = false;

            public void LoadReachLevelPrizes(int level, Action<List<Reward>> done) {
                MissionsHandler.LoadReachLevelReward(level, m => done(m == null ? null : m.MissionPrizes));
            }

            public bool IsYearlyRecapTime => GameMng.Instance.ClientParameters.IsYearlyRecapTime;

            public bool HasYearlyRecapFlag => SaveHandler.HasValue("YEARLY_RECAP_SHOWN");

            /// <summary>
            /// True only when the flag exists and is stored as true, while the property above only
            /// asks whether the key exists.
            /// </summary>
            public bool YearlyRecapShown => SaveHandler.HasValue("YEARLY_RECAP_SHOWN") && SaveHandler.GetValue<bool>("YEARLY_RECAP_SHOWN", null);

            public void ResetYearlyRecapShown() => SaveHandler.SetValue("YEARLY_RECAP_SHOWN", false);

            public void LoadRankings(Action<List<string>> done) {
                RankingsMng.Instance.LoadRankings(view.gameObject, () => done(RankingsMng.Instance.Rankings));
            }

            public void LoadRankingData(string ranking, Action<RankingData> done) {
                RankingsMng.Instance.LoadRankingData(view.gameObject, ranking, () => {
                    // Gives null when no data dictionary exists or it has no entry for this
                    // ranking.
                    if (RankingsMng.Instance.RankingsData == null || !RankingsMng.Instance.RankingsData.TryGetValue(ranking, out var data)) { done(null); return; }
                    done(data);
                });
            }

            public void LoadTopPresets(Action<List<Preset>> done) {
                PresetsHandler.GetPresetsList(0, (presets, _) => done(presets), "score", 5, 0L, "desc", 0, 0);
            }

            public Contract LastContract => ContractHandler.Last;

            public void RefreshContract(Action done) => ContractHandler.Refresh(done);
        }

        /// <summary>
        /// Action side of the presenter: navigation, toasts and the effects of entering home, each
        /// forwarded to a scene or view singleton.
        /// </summary>
        private sealed class HomeHost : IHomeHost {
            public void EnterHome() {
                Telemetry.ScreenView("main_menu", null);
                TutorialHandler.ShowTutorial(false);
            }

            public void ShowYearlyRecapCall() {
                KateDialogUITKView.Instance.ShowCall(true, false, null, null, PassHighlight.NONE, default(PassTask.CATEGORY), false);
            }

            public void AfterEntry() {
                SoundMng.Instance.PlayMusic("music_home_*", true, true, false, 1f);
                HomeScene.Instance.ShowHomeBackground();
                CardsDB.Instance.LoadCardBoosts();
                NotificationsMng.Instance.LoadUnreadMessages();
                NotificationsMng.Instance.LoadUnreadNotifications();
            }

            public void ToastLevelUp(int reached, Action sync, Action claim) {
                // Without a toast view the sync callback runs directly, so the level is still
                // synced. The grade-up toast below follows the same pattern.
                HomeUITKView.Toast(t => t.ShowLevelUp(reached, sync, claim), sync);
            }

            public void ToastUrbanniversary() {
                HomeUITKView.Toast(t => t.ShowUrbanniversary(null), null);
            }

            public void ToastGradeUp(string grade, Action sync) {
                HomeUITKView.Toast(t => t.ShowGradeUp(grade, sync), sync);
            }

            public void ShowRewards(List<Reward> rewards) {
                RewardsView.Instance.ShowRewards(rewards, null, null, null);
            }

            public void ShowClintCityPass() => ClintCityPassView.Instance.Show();

            public void ShowMissions() => HomeScene.Instance.OnMissions();

            public void ShowPlay() => HomeScene.Instance.OnPlay();

            public void ShowSpot() => SpotUITKView.Instance.Show();

            public void ShowNews() => NewsUITKView.Instance.ShowNewsList();

            public void ShowSpecificNews(News news) => NewsUITKView.Instance.ShowSpecificNews(news);

            public void ShowAdventCalendar() => RewardsCalendarUITKView.Instance.Show();

            public void ShowPoll() => PollUITKView.Show();

            public void ShowCollection() => HomeScene.Instance.OnCollection();

            public void ShowMarket() => HomeScene.Instance.OnMarket();

            public void ShowCommunity() => HomeScene.Instance.OnCommunity(null);

            public bool ShopUnlocked => HomeUITKView.Unlocked(PassFeature.SHOP);

            public void ShowShop() => HomeScene.Instance.OnShop();

            public void ToggleProfile() {
                // Acts as a toggle: when the legacy profile is open it goes back, otherwise it
                // opens the player's own profile.
                if (ProfileView.Legacy.gameObject.activeSelf) { ProfileView.Legacy.OnBack(); return; }
                PopupsMng.Instance.ShowProfile(PlayerMng.Instance.Player);
            }

            public void ShowSlotMachine() => SlotMachinePopupView.Instance.Show();

            public void OpenDiscord() => LinkURL.OpenURL("https://discord.gg/your-invite-code", true);

            public void WelcomeToDiscord() {
                GenericPopupView.Instance.Show(T._("Welcome to CLINT CITY {0}!", PlayerMng.Instance.Player.Name), T._("Dive into the DalraRix universe: join our community full of passionate players ready to help you discover all the secrets of Clint City!"), () => OpenDiscord(), null, T._("Join Discord"), T._("Close"), false);
            }
        }

        /// <summary>
        /// The single place where the view touches game singletons. Most members forward one call,
        /// and the player, account deletion, play view and readiness members check for a missing
        /// instance first.
        /// </summary>
        private static class Services {
            public static bool Unlocked(PassFeature f) => ClintCityPassView.Instance.IsFeatureUnlocked(f);

            /// <summary>
            /// Forwards subscriptions straight to the manager's event, so OnEnable and OnDisable
            /// add and remove the exact handler there. ContractChanged works the same way.
            /// </summary>
            public static event Action BreakingPointChanged {
                add => BreakingPointMng.Changed += value;
                remove => BreakingPointMng.Changed -= value;
            }

            public static void LoadBreakingPoint() => BreakingPointMng.Load(null);

            public static global::BreakingPoint BreakingPoint => BreakingPointMng.Current;

            public static event Action ContractChanged {
                add => ContractHandler.OnChanged += value;
                remove => ContractHandler.OnChanged -= value;
            }

            public static void RefreshContract() => ContractHandler.Refresh(null);

            public static ContractClaim LastContractClaim => ContractHandler.LastClaim;

            public static void ClaimContract() => ContractHandler.Claim(_ => { });

            public static void RunHomePassFlow(bool first, Action done) => ClintCityPassView.Instance.RunHomePassFlow(first, done);

            public static PassTask CurrentPassTask => ClintCityPassView.Instance.CurrentPassTask;

            public static int CompletedPassTasks(PassTask.CATEGORY cat) => ClintCityPassView.Instance.GetCompletedPassTasksCountForCategory(cat);

            public static int PassTasks(PassTask.CATEGORY cat) => ClintCityPassView.Instance.GetPassTasksCountForCategory(cat);

            public static bool PassNotification => ClintCityPassView.Instance.ShouldShowNotification;

            public static global::PlayView PlayView => HomeScene.Instance != null ? HomeScene.Instance.PlayView : null;

            public static void LoadRooms(Action done) => BattleRulesMng.Instance.LoadRooms(done);

            public static Sprite BattleRuleBackground(long id) => BattleRulesMng.Instance.GetBattleRuleBackground(id);

            public static Sprite BattleRuleLogo(long id) => BattleRulesMng.Instance.GetBattleRuleLogo(id);

            public static bool HappyHourOpen => SlotMachineHandler.HappyHourOpen;

            public static bool ClansReady => ClansMng.Instance != null;

            public static Sprite ClanBackground(int clanId) => ClansMng.Instance.GetClanBackground(ClansMng.Instance.GetClan(clanId));

            public static bool NewsReady => NewsMng.Instance != null;

            public static string NewsPictURL => NewsMng.Instance.NewsPictURL;

            public static void LoadNews(GameObject caller, Action done) => NewsMng.Instance.LoadNews(caller, done);

            public static List<global::News> News => NewsMng.Instance.News;

            public static void LoadSpotPosts(GameObject caller, int page, Action<List<SpotPost>, int, int, bool> done) => SpotMng.Instance.LoadSpotPosts(caller, page, done);

            public static bool SpotReady => SpotUITKView.Instance != null;

            public static VisualElement SpotCard(SpotPost post) => SpotUITKView.Instance.SiteCard(post);

            public static VisualElement SpotComposer(Action onPosted) => SpotUITKView.Instance.CreateComposer(onPosted, out _);

            public static global::Player Player => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;

            /// <summary>
            /// Gives -1 without a player manager, which RefreshAccountDeletionBanner treats as no
            /// deletion scheduled.
            /// </summary>
            public static long AccountDeletionScheduledAt => PlayerMng.Instance != null ? PlayerMng.Instance.AccountDeletionScheduledAt : -1;

            public static void CancelAccountDeletion(Action done) => PlayerMng.Instance.CancelAccountDeletion(done);

            /// <summary>
            /// Hands over the manager's linked-account list once loading finishes, and that list
            /// may be null.
            /// </summary>
            public static void LoadExternalAccounts(Action<List<int>> done) {
                PlayerMng.Instance.LoadExternalAccounts(() => done(PlayerMng.Instance.ExternalAccountsLinked));
            }

            public static void Popup(string title, string text) => GenericPopupView.Instance.Show(title, text, false);

            public static void ShowAccount() {
                ProfileUITKView.Instance.Show(PlayerMng.Instance.Player, false);
                ProfileUITKView.Instance.ShowAccount();
            }

            public static void ShowProfile(global::Player p) => ProfileUITKView.Instance.Show(p, false);

            public static void ShowOwnProfile(global::Player p) => PopupsMng.Instance.ShowProfile(p);

            public static void ShowPreset(Preset p) => DeckToolsUITKView.Instance.ShowPreset(p);

            public static void ShowFriends() => HomeScene.Instance.OnCommunity("friends");

            public static void ShowGallarex() => GallarexView.Instance.Show();

            public static void ShowPassList() {
                if (ClintCityPassUITKView.Instance != null) ClintCityPassUITKView.Instance.ShowList();
            }

            public static HomeToastView Toast => HomeToastView.Instance;

            public static DockView Dock => DockView.Instance;

            public static TopBarView TopBar => TopBarView.Instance;

            public static void PlaySFX(string name) => SoundMng.Instance.PlaySFX(name, 1f);

            public static bool HighlightReady => HighlightView.Instance != null;

            public static void Highlight(PassHighlight h) => HighlightView.Instance.HighlightUI(h);

            public static void GetRecentArrivals(Action<List<global::WelcomeHandler.WelcomeArrival>> done) => global::WelcomeHandler.GetRecentArrivals(done);

            public static string WaveLabel => global::WelcomeHandler.WaveLabel;

            public static void SendWelcome(int playerId, Action<string> done) => global::WelcomeHandler.SendWelcome(playerId, done);

            public static string WelcomeResultText(string result, string name) => global::WelcomeHandler.GetResultText(result, name);

            public static void LoadFriendsPinnedFirst(Action<List<global::Player>> done) => CommunityHandler.LoadFriendsPinnedFirst(done);

            public static bool IsPlayerPinned(long id) => PinsHandler.IsPlayerPinned(id);

            public static ClientParams ClientParameters => GameMng.Instance.ClientParameters;

            public static List<BattleRule> ActiveStripModes() => global::PlayView.ActiveStripModes();

            public static bool BreakingPointShown(global::BreakingPoint bp) => BreakingPointUITKView.Shown(bp);

            public static VisualElement BreakingPointCard(global::BreakingPoint bp) => BreakingPointUITKView.EvCard(bp);

            public static void LoadSeasonInfos(Action<MissionSeason, SeasonPlayer> done) => MissionsHandler.LoadSeasonInfos(done);

            public static void LoadMissions(Action<Dictionary<int, List<PlayerMission>>> done, bool priority = false) => MissionsHandler.LoadMissions(done, priority);

            public static void LoadPoll(Action<Poll> done) => PollsHandler.Get(done, null);

            public static string LockReason(PassFeature f) => ClintCityPassView.LockReason(f);

            public static void RequireUnlocked(PassFeature f) => ClintCityPassView.RequireUnlocked(f);
        }
    }
}
