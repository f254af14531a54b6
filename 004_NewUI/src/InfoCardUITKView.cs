/*
 * Presents one card's details as a UI Toolkit overlay. A sheet holds tabs for infos, owned copies,
 * market offers and biography. Above it, a card image shows either sprite art or a 3D card that
 * the stage renders into a RenderTexture. An InfoCardPresenter holds the open card, level, state
 * and tab: ShowCardInfos hands it the card, and OnPresenterChanged applies each change flag it
 * raises by opening the sheet, re-posing the card or re-rendering tabs and body. Build waits for
 * the UIDocument and lets the platform composition mount the sheet; a show requested before then
 * is replayed afterwards. Zoom moves and resizes the card image by script and rebuilds the render
 * target to match its on-screen size. The copies tab runs evolve, devolve, sell, showcase and deck
 * actions through the InfoServices facade, and their callbacks re-render the body.
 */
using NewUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.InfoCardScreen;
using UR.UI.Foundation;

// Card detail as a UI Toolkit overlay: the stage-rendered 3D card is drawn into a
// RenderTexture shown by an Image above a UI Toolkit sheet, and zooming is a layout change
// of that image, not a parent swap. The view is spawned from the "Views/InfoCard" prefab
// on first use.
public class InfoCardUITKView : MonoBehaviour, IInfoCardUITKViewCompositionHost
{
    // Header banner clan art + site head block refs.
    VisualElement clanBg, siteHead, siteHeadLogo, siteHeadChips, siteHeadMeta, siteHeadQuote;
    Label siteHeadOwned, siteHeadName;
    // Floating sell modal over the Copies list, closed by a tap on its backdrop or ×.
    VisualElement sellModal;
    const string PREFAB_PATH = "Views/InfoCard";
    /// <summary>
    /// Set by Awake and again by the Instance getter. The spawned object is marked
    /// DontDestroyOnLoad, so it survives scene loads.
    /// </summary>
    static InfoCardUITKView instance;
    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    /// <summary>
    /// MountSheet adds this to the root before the platform styles, and the Contains check keeps it
    /// from being added twice.
    /// </summary>
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root, sheet, headBox, cardZone, tabsBox;
    VisualElement prevArrow, nextArrow, scrimEl, zoomBtn;
    // Shows the shared 3D card rendered into cardRT (or the sprite art when no stage is available).
    Image cardImg;
    /// <summary>
    /// Panel settings saved when the document joins an already open sheet's panel because the layer
    /// mount was refused; Hide hands them back through LeaveSheetPanel.
    /// </summary>
    PanelSettings panelBeforeHost;
    /// <summary>
    /// Created on the first Open and reused after that. Its close callback un-zooms first and hides
    /// otherwise, like the other dismiss paths.
    /// </summary>
    LayerMount layerMount;
    bool layerMounted;                        // the last Mount() call was accepted
    // The RenderTexture the stage 3D card renders into, displayed by cardImg. Released on Hide.
    RenderTexture cardRT;
    IVisualElementScheduledItem rtRepaint;   // re-paints the card image while 3D is active
    bool threeDActive;                        // the 3D card is being shown
    bool dragging;                            // manual drag-rotate of the 3D card (no inertia)
    bool dragMoved;                           // the press crossed the tap threshold
    float dragLastX, dragLastY;               // pointer position last event
    const int MaxStatValue = 9;

    ScrollView scroll;
    VisualElement body;
    bool built;
    InfoCardPresenter presenter;
    IInfoCardUITKViewComposition composition;

    // Copies-section state: copies to evolve/sell for the selected level.
    int secLevel;
    /// <summary>
    /// Certificate serial of the row that opened the section; 0 when the row had none, which
    /// ShownItem matches as a plain level/state entry.
    /// </summary>
    int secSerial;
    /// <summary>
    /// Asks EvolveSection for the devolve variant; EvolveSection honours it only for state "i".
    /// </summary>
    bool secDevolve;
    /// <summary>
    /// The secSellType value for a listing with no price; the other type values are compared as
    /// literals where they are used.
    /// </summary>
    const int SellNegotiate = 3;
    /// <summary>
    /// Sell as a single lot. SellSection and DoSell apply it only when lots are open, the state is
    /// neither "i" nor "rp", the type is not bank, and (in SellSection) enough copies are owned.
    /// </summary>
    bool secLot;
    /// <summary>
    /// Price text as typed. Null means not yet defaulted: SellSection then fills it with the market
    /// price, or with the bank price when there is no market price.
    /// </summary>
    string secPriceText;
    string secState = "";
    /// <summary>
    /// Copies chosen in the stepper. Each section clamps it to its own bounds before using it, so a
    /// value left over from another row is brought back into range.
    /// </summary>
    int secCopies = 1;
    int secSellType = -1;             // -1 unset (first entry), 0 public, 1 private, 2 bank, 3 negotiate
    string secTargetText = "";        // target player name when secSellType == 1

    bool zoomed;
    bool showing;
    Action<Card, int, string> onHide;

    /// <summary>
    /// Re-entrancy guard: writing the width inside ApplyCardZoneWide raises GeometryChangedEvent
    /// again, and that event calls back into LayoutCardZoneWide.
    /// </summary>
    bool layoutWideBusy;
    /// <summary>
    /// Pass count within layoutWideFrame; it resets when Time.frameCount moves on.
    /// </summary>
    int layoutWidePasses;
    int layoutWideFrame = -1;
    /// <summary>
    /// Last width written. NaN forces the next pass to write, and SetZoom resets it to NaN.
    /// </summary>
    float lastCardW = float.NaN;

    // Slab under the card: pivot-parent pose over the placement, eased by the mix.
    Transform slabCard, slabPivot;
    /// <summary>
    /// Pivot pose captured when the slab attaches; ClearSlab writes it back.
    /// </summary>
    Vector3 slabPivotPos, slabPivotScale;
    /// <summary>
    /// At a mix of 0 the pivot has its captured pose; at 1 it is dropped and shrunk into the card
    /// slot. StepSlab eases from slabMixFrom to slabMixTo over slabMixDuration seconds of unscaled
    /// time, counted from slabMixStart.
    /// </summary>
    float slabMix, slabMixFrom, slabMixTo, slabMixStart, slabMixDuration;
    IVisualElementScheduledItem slabTick;
    /// <summary>
    /// SyncSlab checks this first when deciding whether to attach the slab.
    /// </summary>
    static readonly bool SlabInSheet = false;

    // Zoom motion state: the resting card rect in panel space, the rect being tweened toward,
    // and the tween's running state.
    const float ZoomFactor = 1.7f;   // readable size / resting size
    const float ZoomPad = 6f;        // card keeps this far from the viewport edges
    /// <summary>
    /// One duration, in seconds, shared by the image tween, the stage zoom framing and the slab
    /// ease.
    /// </summary>
    const float ZoomTweenTime = 0.22f;

    Rect restVis;                            // resting card rect, panel space
    /// <summary>
    /// Panel-space rects of the running tween; StepZoomTween re-measures tweenTo at each step.
    /// </summary>
    Rect tweenFrom, tweenTo;
    IVisualElementScheduledItem tweenItem;
    /// <summary>
    /// Unscaled start time of the tween. A negative value means no tween is running, which is what
    /// Tweening tests.
    /// </summary>
    float tweenStart = -1f;
    // Cap for the zoomed render target height.
    const int MaxZoomRTHeight = 2832;
    int zoomRTHeight;                        // RT height for the zoom target — see ApplyZoomResolution
    /// <summary>
    /// Extent of the card in the stage card's local space, passed to TryGetCardLocalRectUV to find
    /// where the card lies inside the RT.
    /// </summary>
    static readonly Vector2 CardLocalSize = new Vector2(10.0848f, 14.1522f);

    /// <summary>
    /// True from a pointer down in the scroll view until its up, cancel or leave. A render clears
    /// body, which would remove the element under the finger, so renders wait for the release.
    /// </summary>
    bool bodyPressed;
    /// <summary>
    /// Set when a render was skipped during a press; ReleaseBodyPress runs it once the press ends.
    /// </summary>
    bool bodyRenderPending;

    /// <summary>
    /// Upper bound on copies in one non-lot sale. The stepper applies it, and DoSell applies it
    /// again.
    /// </summary>
    const int MaxSellPerCall = 1000;
    /// <summary>
    /// Smallest step of the price − and + buttons; larger prices step by a tenth of themselves.
    /// </summary>
    const long PriceStep = 100L;
    /// <summary>
    /// Holds only the latest ShowCardInfos made before the build finished; each early call
    /// overwrites it.
    /// </summary>
    Action pendingShow;

    /// <summary>
    /// Matches "player:&lt;id&gt;" with an optional ":&lt;base64 name&gt;" suffix; group 1 is the
    /// id and group 2 the encoded name. The lookahead rejects a match followed by a digit or colon,
    /// so an id is never cut short. For the same reason, an id followed by a colon without a valid
    /// suffix does not match at all.
    /// </summary>
    static readonly Regex BioPlayerRef = new Regex("\\bplayer:(\\d+)(?::([A-Za-z0-9+/_\\-]+=*))?(?![\\d:])");
    /// <summary>
    /// Static cache of resolved names by player id, kept across cards and openings.
    /// </summary>
    static readonly Dictionary<int, string> bioPlayerNames = new Dictionary<int, string>();
    /// <summary>
    /// Ids whose profile load is in flight, so re-renders don't start a second load for the same
    /// id.
    /// </summary>
    static readonly HashSet<int> bioPlayerPending = new HashSet<int>();

    public static InfoCardUITKView Instance
    {
        get
        {
            // Spawns lazily: loads the prefab from Resources, keeps the copy across scene loads
            // and returns its component. Returns null when the prefab can't be loaded. Awake runs
            // during Instantiate and has already set instance by the time GetComponent assigns it.
            if (instance == null)
            {
                var pres = Resources.Load<GameObject>(PREFAB_PATH);
                if (pres == null) return null;
                var go = Instantiate(pres);
                go.name = pres.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<InfoCardUITKView>();
            }
            return instance;
        }
    }

    /// <summary>
    /// False until the presenter has capabilities. Awake assigns them right after creating the
    /// presenter, so layout code that runs after Awake sees the composition's value.
    /// </summary>
    bool WideModal => presenter != null && presenter.Capabilities != null && presenter.Capabilities.WideModal;
    // Target resolution for the 3D card render target.
    int CardRTWidth => WideModal ? 1024 : NewUI.UITK.PhoneLayout ? 512 : 1024;
    int CardRTHeight => WideModal ? 1416 : NewUI.UITK.PhoneLayout ? 708 : 1416;
    /// <summary>
    /// Explicit host member that lets the composition, created with this view as its host, reach
    /// the private MountSheet.
    /// </summary>
    void IInfoCardUITKViewCompositionHost.MountSheet() => MountSheet();

    // Current card screen state lives in the presenter; these properties forward to it.
    public InfoCardPresenter Presenter => presenter;
    /// <summary>
    /// These forward straight to presenter, which Awake creates before Start builds the sheet.
    /// </summary>
    Card card => presenter.Card;
    int currentLevel { get => presenter.Level; set => presenter.Level = value; }
    string currentState { get => presenter.State; set => presenter.State = value; }
    int serial { get => presenter.Serial; set => presenter.Serial = value; }
    bool riftMode => presenter.RiftMode;
    string tab { get => presenter.Tab; set => presenter.Tab = value; }
    string ownedSection { get => presenter.OwnedSection; set => presenter.OwnedSection = value; }
    public bool IsShowing => showing;
    List<ShowcaseItem> showcase { get => presenter.Showcase; set => presenter.Showcase = value; }
    /// <summary>
    /// Chips in tab order. BuildTabs refills this list, and OnOpened focuses its first entry.
    /// </summary>
    readonly List<Label> tabChips = new List<Label>();

    /// <summary>
    /// Builds the presenter with its data and host ports, creates the platform composition and
    /// copies its capabilities onto the presenter, then subscribes OnPresenterChanged. Those
    /// capabilities must be in place before Build, because WideModal and the RT sizes read them.
    /// </summary>
    void Awake()
    {
        instance = this;
        presenter = new InfoCardPresenter(new InfoCardData(), new InfoCardHost(this));
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        presenter.Capabilities = composition.Capabilities;
        presenter.Changed += OnPresenterChanged;
    }

    void OnDestroy()
    {
        presenter?.Dispose();
    }

    IInfoCardUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IInfoCardUITKViewCompositionHost, IInfoCardUITKViewComposition>(p, this);

    /// <summary>
    /// Coroutine that polls each frame until the UIDocument and its root exist, because MountSheet
    /// clears and fills that root.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void OnEnable()
    {
        // The predicate keeps this cancel handler active only while the sheet is showing. The
        // action un-zooms if zoomed and closes otherwise, the same rule as the scrim and card-zone
        // taps. The value 135 equals the document sorting order that MountSheet sets.
        UICancel.Register(this, () => showing, () =>
        {
            if (zoomed) SetZoom(false); else Hide();
        }, 135);
    }

    void OnDisable()
    {
        UICancel.Unregister(this);
    }

    void Build()
    {
        // Mounting is left to the platform composition. MountSheet sets built and replays a
        // pending show at its end.
        composition.Mount();
    }

    /// <summary>
    /// Builds the whole tree in order: backdrop class, scrim, card zone with arrows and card image,
    /// then the sheet with head, banner, tabs and scrolling body. The order matters: cardZone must
    /// exist before BuildSiteHead moves the zoom button into it, and headBox must already hold the
    /// close button before BuildSiteBanner lifts it out.
    /// </summary>
    void MountSheet()
    {
        if (document != null) document.sortingOrder = 135f;
        root = document.rootVisualElement;
        // Clearing first means a second mount rebuilds the tree instead of appending a duplicate.
        root.Clear();
        // Theme stylesheet first on the root; platform styles after.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        if (NewUI.UITK.PhoneLayout)
            root.AddToClassList("ic--phone");
        // Pass-through while hidden.
        root.pickingMode = PickingMode.Ignore;

        BuildSiteBackdrop();

        // Tap outside the card/sheet closes (or un-zooms).
        scrimEl = NewUI.UITK.E("ic-scrim");
        scrimEl.style.display = DisplayStyle.None;
        scrimEl.RegisterCallback<PointerDownEvent>(_ =>
        {
            if (zoomed) SetZoom(false); else Hide();
        });
        root.Add(scrimEl);

        // ---- Card zone: big card above the sheet ----
        cardZone = NewUI.UITK.E("ic-cardzone");

        prevArrow = NewUI.UITK.Btn("ic-arrow", "‹", () => PrevEvo());
        // Card display: drag rotates the 3D card while zoomed, a tap without drag hits the card.
        cardImg = new Image { scaleMode = ScaleMode.ScaleToFit };
        cardImg.AddToClassList("ic-card");
        cardImg.pickingMode = PickingMode.Position;
        // Pointer capture keeps move and up events on the image even when the finger slides off
        // it, so a drag always ends here.
        cardImg.RegisterCallback<PointerDownEvent>(e =>
        {
            dragging = true; dragMoved = false;
            dragLastX = e.position.x; dragLastY = e.position.y;
            PointerCaptureHelper.CapturePointer(cardImg, e.pointerId);
        });
        cardImg.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!dragging) return;
            float dx = e.position.x - dragLastX; dragLastX = e.position.x;
            float dy = e.position.y - dragLastY; dragLastY = e.position.y;
            // Any move of more than half a point on either axis turns the press into a drag.
            // Rotation happens only while zoomed with the 3D card showing, so at rest a drag
            // merely suppresses the tap.
            if (Mathf.Abs(dx) > 0.5f || Mathf.Abs(dy) > 0.5f) dragMoved = true;
            if (!zoomed || !threeDActive || InfoServices.Stage == null) return;
            InfoServices.Stage.RotateCardForUITK(dx, dy);
        });
        cardImg.RegisterCallback<PointerUpEvent>(e =>
        {
            if (PointerCaptureHelper.HasPointerCapture(cardImg, e.pointerId)) PointerCaptureHelper.ReleasePointer(cardImg, e.pointerId);
            // A release without movement counts as a tap; dragging is cleared in every case.
            if (dragging && !dragMoved) OnCardTap(e.position);
            dragging = false;
        });
        nextArrow = NewUI.UITK.Btn("ic-arrow", "›", () => NextEvo());

        cardZone.Add(prevArrow);
        cardZone.Add(cardImg);
        cardZone.Add(nextArrow);
        StyleSiteArrows();
        cardZone.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.target != cardZone) return;   // children manage their own taps
            if (zoomed) SetZoom(false); else Hide();
        });
        // In wide mode the card's width follows its height. These hooks re-run the fit when the
        // zone, the image or the arrow changes size, and LayoutCardZoneWide limits how many passes
        // run per frame.
        if (WideModal)
        {
            cardZone.RegisterCallback<GeometryChangedEvent>(_ => LayoutCardZoneWide());
            cardImg.RegisterCallback<GeometryChangedEvent>(_ => LayoutCardZoneWide());
            nextArrow.RegisterCallback<GeometryChangedEvent>(_ => LayoutCardZoneWide());
        }
        // Re-places the zoomed card when the zone resizes; ApplyZoomGeometry returns at once
        // unless the card is zoomed and no tween runs.
        cardZone.RegisterCallback<GeometryChangedEvent>(_ => ApplyZoomGeometry());
        cardZone.style.display = DisplayStyle.None;
        // In wide mode the card zone and the sheet go inside a wrapper that ignores picking;
        // otherwise both are added straight to the root.
        var modalTarget = root;
        if (WideModal)
        {
            var modalWrap = NewUI.UITK.E("ic-modal-wrap");
            modalWrap.pickingMode = PickingMode.Ignore;
            root.Add(modalWrap);
            modalTarget = modalWrap;
        }
        modalTarget.Add(cardZone);

        // ---- Sheet ----
        sheet = NewUI.UITK.E("ic-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        headBox = NewUI.UITK.E("ic-head");
        zoomBtn = NewUI.UITK.E("ic-zoombtn");
        zoomBtn.Add(NewUI.UITK.L("fa zh-ic", "\uF00E"));
        zoomBtn.Add(NewUI.UITK.L("zh-lbl", T._("Zoom")));
        NewUI.UITK.OnClick(zoomBtn, ToggleZoom);
        headBox.Add(zoomBtn);
        headBox.Add(NewUI.UITK.E("ic-head-sp"));
        // The close button is made here, but BuildSiteBanner later moves it onto the banner by its
        // sh-close class.
        headBox.Add(NewUI.UITK.CloseBtn(Hide));
        BuildSiteHead();

        // Header banner: clan art behind the head block; the close × moves onto it.
        sheet.Add(BuildSiteBanner());

        tabsBox = NewUI.UITK.E("ic-tabs");
        sheet.Add(tabsBox);

        // Scrollable body.
        scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1;
        scroll.style.minHeight = 0;
        scroll.contentContainer.AddToClassList("sheet-content");
        // Every render clears and refills this element. The scroll offset is reset separately, by
        // OnPresenterChanged, Open and the section open/close.
        body = NewUI.UITK.E(null);
        scroll.Add(body);
        // Track presses so body re-renders wait until release.
        scroll.RegisterCallback<PointerDownEvent>(_ => bodyPressed = true, TrickleDown.TrickleDown);
        scroll.RegisterCallback<PointerUpEvent>(_ => ReleaseBodyPress(), TrickleDown.TrickleDown);
        scroll.RegisterCallback<PointerCancelEvent>(_ => ReleaseBodyPress(), TrickleDown.TrickleDown);
        scroll.RegisterCallback<PointerLeaveEvent>(_ => ReleaseBodyPress());
        sheet.Add(scroll);
        // Drag-down close.
        NewUI.UITK.EnableSheetSwipe(scroll, sheet, Hide);
        // A sheet that is not wide is centred as an absolute sheet unless the platform already
        // gave it the gp-modal class; a wide sheet is marked as a wide modal instead.
        if (!WideModal && !sheet.ClassListContains("gp-modal")) NewUI.UITK.CenterAbsoluteSheet(sheet, 430f, 0f);
        if (WideModal)
            NewUI.UITK.MarkWideModal(sheet);
        modalTarget.Add(sheet);

        // Set before the replay, since ShowCardInfos stores the request instead of showing the
        // card while built is false.
        built = true;
        ReplayPendingShow();
    }

    #region Site head

    void BuildSiteBackdrop()
    {
        root.AddToClassList("ic-site");
    }

    VisualElement BuildSiteBanner()
    {
        var banner = NewUI.UITK.E("ic-site-banner");
        clanBg = NewUI.UITK.E("ic-banner-art");
        clanBg.pickingMode = PickingMode.Ignore;
        banner.Add(clanBg);
        var fade = NewUI.UITK.E("ic-banner-fade");
        fade.pickingMode = PickingMode.Ignore;
        banner.Add(fade);
        banner.Add(headBox);
        // Looks for the close button by its sh-close class. When found, it moves onto the banner
        // with an extra class; otherwise the banner is returned without one.
        var close = headBox.Q(null, "sh-close");
        if (close != null)
        {
            close.RemoveFromHierarchy();
            close.AddToClassList("ic-banner-close");
            banner.Add(close);
        }
        return banner;
    }

    // Enter motion: add `.pre`, then remove it shortly after so the transition plays.
    void SiteEnterMotion()
    {
        // Each element starts with the `pre` class and drops it 30 ms plus its delay later, so the
        // card zone lags the sheet by 60 ms. Null elements are skipped.
        void Enter(VisualElement e, int delayMs)
        {
            if (e == null) return;
            e.AddToClassList("pre");
            e.schedule.Execute(() => e.RemoveFromClassList("pre")).StartingIn(30 + delayMs);
        }
        // A sheet styled as ebs-sheet skips its own enter motion; the card zone and banner art
        // still animate.
        if (!sheet.ClassListContains("ebs-sheet")) Enter(sheet, 0);
        Enter(cardZone, 60);
        Enter(clanBg, 0);
    }

    /// <summary>
    /// Both arrows are Labels returned by UITK.Btn, so their text is replaced by icon glyphs and
    /// they get the icon font classes.
    /// </summary>
    void StyleSiteArrows()
    {
        foreach (var (arrow, glyph) in new[] { (prevArrow, "\uF053"), (nextArrow, "\uF054") })
        {
            arrow.AddToClassList("w-arrow");
            arrow.AddToClassList("fas");
            ((Label)arrow).text = glyph;
        }
    }

    /// <summary>
    /// Moves the zoom button from the head onto the card zone, then builds the empty title, owned,
    /// chip, meta and quote slots that RefreshSiteHead fills. The head block is inserted first in
    /// headBox.
    /// </summary>
    void BuildSiteHead()
    {
        headBox.Remove(zoomBtn);
        zoomBtn.AddToClassList("ic-zoombtn--card");
        cardZone.Add(zoomBtn);
        if (NewUI.UITK.PhoneLayout) BounceZoomGlass();
        siteHead = NewUI.UITK.E("ic-site-head");
        var titleRow = NewUI.UITK.E("ic-site-titlerow");
        siteHeadLogo = NewUI.UITK.E("ic-site-logo");
        NewUI.UITK.OnClick(siteHeadLogo, () =>
        {
            if (card != null && card.Clan != null) InfoServices.ShowClan(card.Clan);
        });
        titleRow.Add(siteHeadLogo);
        siteHeadName = NewUI.UITK.L("ic-site-name komik", "");
        titleRow.Add(siteHeadName);
        siteHead.Add(titleRow);
        siteHeadOwned = NewUI.UITK.L("ic-site-owned", "");
        siteHead.Add(siteHeadOwned);
        siteHeadChips = NewUI.UITK.E("ic-site-chips");
        siteHead.Add(siteHeadChips);
        siteHeadMeta = NewUI.UITK.E("ic-site-meta");
        siteHead.Add(siteHeadMeta);
        siteHeadQuote = NewUI.UITK.E("ic-site-quote");
        siteHead.Add(siteHeadQuote);
        headBox.Insert(0, siteHead);
    }

    // Phone hint: the zoom glass hops every few seconds while it is on a panel.
    void BounceZoomGlass()
    {
        var glass = zoomBtn.Q<Label>(null, "zh-ic");
        if (glass == null) return;
        ScheduleGlassBounce(glass);
    }

    /// <summary>
    /// Reschedules itself after a random 2.2–5.5 s, and the chain ends once the label is no longer
    /// on a panel. The hop curve is sin(kπ)·(1 − k/2): at k = 0.5 it gives 0.75, meaning 5.25
    /// points up and −10.5°, and it falls back to 0 at k = 1.
    /// </summary>
    static void ScheduleGlassBounce(Label glass)
    {
        glass.schedule.Execute(() =>
        {
            if (glass.panel == null) return;
            glass.experimental.animation.Start(0f, 1f, 420, (e, k) =>
            {
                float a = Mathf.Sin(k * Mathf.PI) * (1f - k * 0.5f);
                e.style.translate = new Translate(0f, -7f * a);
                e.style.rotate = new Rotate(-14f * a);
            });
            ScheduleGlassBounce(glass);
        }).StartingIn((long)UnityEngine.Random.Range(2200f, 5500f));
    }

    /// <summary>
    /// The Leader and Oculus flags take precedence over rarity; a rarity not listed falls through
    /// to the common label.
    /// </summary>
    static string RarityLabel(Card c)
    {
        if (c.IsLeader) return T._("Leader");
        if (c.IsOculus) return T._("Oculus");
        switch (c.Rarity)
        {
            case RarityConfig.RARITIES.uncommon: return T._("Uncommon character");
            case RarityConfig.RARITIES.rare: return T._("Rare character");
            case RarityConfig.RARITIES.collector: return T._("Collector character");
            case RarityConfig.RARITIES.legendary: return T._("Legendary character");
            default: return T._("Common character");
        }
    }

    static VisualElement SiteChip(VisualElement icon, string text)
    {
        var chip = NewUI.UITK.E("ic-site-chip");
        if (icon != null) chip.Add(icon);
        if (!string.IsNullOrEmpty(text)) chip.Add(NewUI.UITK.L("ic-site-chip-t", text));
        return chip;
    }

    /// <summary>
    /// Fills the head slots from the current card; it runs when a card loads and after a sale.
    /// Chips are rebuilt every time: rarity, clan (a tap opens the clan), the edition when the
    /// state is not empty, then a market chip that switches to the market tab.
    /// </summary>
    void RefreshSiteHead()
    {
        if (card == null || siteHead == null) return;
        siteHeadName.text = card.Name;
        // With nothing owned the line is left empty and gets the empty class, so styles can
        // collapse it.
        int owned = card.CollectionData != null ? card.CollectionData.TotalOwned : 0;
        siteHeadOwned.text = owned > 0
            ? T._("You own {0} of them, congratulations!!", BradaRio.GetCleanNumber(owned)).ToUpperInvariant()
            : "";
        siteHeadOwned.EnableInClassList("empty", owned <= 0);
        var clan = card.Clan;
        var logo = clan != null ? InfoServices.ClanSpriteLow(clan) : null;
        // The logo hides when there is no clan or no sprite, so a card without a clan doesn't keep
        // the previous card's logo visible.
        siteHeadLogo.style.display = logo != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (logo != null) siteHeadLogo.style.backgroundImage = new StyleBackground(logo);

        siteHeadChips.Clear();
        siteHeadChips.Add(SiteChip(NewUI.UITK.RarityIcon(card), RarityLabel(card)));
        if (clan != null)
        {
            var clanChip = SiteChip(NewUI.UITK.E("ic-site-dot"), clan.Name);
            NewUI.UITK.OnClick(clanChip, () =>
            {
                // Reads card at tap time, so the chip opens the clan of whatever card is showing
                // then.
                if (card != null && card.Clan != null) InfoServices.ShowClan(card.Clan);
            });
            siteHeadChips.Add(clanChip);
        }
        if (!string.IsNullOrEmpty(currentState))
        {
            var edition = NewUI.UITKCards.EditionIcon(card, currentState, "ic-site-ed");
            if (edition != null) siteHeadChips.Add(SiteChip(edition, null));
        }
        var marketChip = SiteChip(NewUI.UITK.L("fas ic-site-chip-ic", "\uF07A"), T._("Market"));
        marketChip.AddToClassList("link");
        marketChip.AddToClassList("ic-site-chip--market");
        NewUI.UITK.OnClick(marketChip, () => presenter.SelectTab("market", true));
        siteHeadChips.Add(marketChip);

        siteHeadMeta.Clear();
        if (card.Artist != null && !string.IsNullOrEmpty(card.Artist.Name))
        {
            siteHeadMeta.Add(NewUI.UITK.L("ic-site-meta-k", T._("Art by")));
            siteHeadMeta.Add(NewUI.UITK.L("ic-site-meta-v komik comics", card.Artist.Name));
        }
        if (card.TryGetReleaseDay(out var released))
            siteHeadMeta.Add(NewUI.UITK.L("ic-site-meta-k",
                T._("Released {0}", released.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern))));

        siteHeadQuote.Clear();
        // The quote slot is emptied and hidden on every refresh.
        siteHeadQuote.style.display = DisplayStyle.None;
        var bg = InfoServices.ClanBackground(clan);
        // Without a clan background the image is set to none, so the previous card's art does not
        // stay behind.
        clanBg.style.backgroundImage = bg != null ? new StyleBackground(bg) : new StyleBackground(StyleKeyword.None);
    }

    #endregion

    #region Show / hide

    public void ShowCardInfos(Card c, string redirect = "", int level = 0, string state = "", bool riftMode = false,
        Action<Card, int, string> callbackOnClose = null)
    {
        // A null card is ignored. Before the build finishes, the call is stored and replayed.
        // Otherwise the previous 3D session ends, the close callback is replaced and zoom is
        // cleared before the presenter loads the card and raises its change flags.
        if (c == null) return;
        if (!built)
        {
            // Opened before Build() finished: replay once it has.
            pendingShow = () => ShowCardInfos(c, redirect, level, state, riftMode, callbackOnClose);
            return;
        }

        // Ending 3D first makes the next RefreshCardVisual start a fresh session with a new RT at
        // the resting size.
        End3D();
        onHide = callbackOnClose;
        zoomed = false;
        presenter.Show(c, redirect, level, state, riftMode);
    }

    // One applier per presenter change kind; kinds combine as flags.
    void OnPresenterChanged(InfoCardChange c)
    {
        // Order matters: Opened builds the sheet and tab chips before the later flags render into
        // them. CardLoaded refreshes both the card and the head, while Level only re-poses the
        // card.
        if ((c & InfoCardChange.Opened) != 0) OnOpened();
        if ((c & InfoCardChange.CardLoaded) != 0) { RefreshCardVisual(); RefreshSiteHead(); }
        if ((c & InfoCardChange.Level) != 0) RefreshCardVisual();
        if ((c & InfoCardChange.Tabs) != 0) RenderTabs();
        if ((c & InfoCardChange.Body) != 0) RenderBody();
        if ((c & InfoCardChange.ScrollTop) != 0) scroll.scrollOffset = Vector2.zero;
    }

    void OnOpened()
    {
        Open();
        BuildTabs();
        // Focus lands on the first tab chip when the sheet opens.
        if (presenter.Capabilities.SiteEnter)
        {
            NewUI.UINavMng.FocusInitial(tabChips.Count > 0 ? tabChips[0] : null);
            SiteEnterMotion();
        }
        // An ellipsis fills the body until a Body change renders the real content.
        body.Clear();
        body.Add(NewUI.UITK.L("tiny t3", "…"));
    }

    // Set the displayed card's serial and update the slab label showing it.
    public void SetCardSerial(int s)
    {
        serial = s;
        if (slabCard != null) NewUI.IleSlab.Sync(slabCard, true)?.SetLabel(card?.Name, serial);
    }

    /// <summary>
    /// When showing, plays the sell sound and re-renders the body; the two amounts are not read
    /// here.
    /// </summary>
    public void ShowClintzIncreaseAnimation(long oldClintz, long newClintz)
    {
        if (!showing) return;
        InfoServices.Sfx("card_sell");
        RenderBody();
    }

    public void Hide()
    {
        // Flags and 3D teardown take effect at once, while the scrim, sheet class and layer or
        // panel are restored in the close callback 240 ms later. The close callback passed to
        // ShowCardInfos runs right away, with the card, level and state as they are at hide time.
        if (!built || !showing) return;
        showing = false;
        CloseSellModal();
        End3D();
        cardZone.style.display = DisplayStyle.None;
        root.pickingMode = PickingMode.Ignore;
        NewUI.UITK.CloseSheet(null, sheet, () =>
        {
            scrimEl.style.display = DisplayStyle.None;
            sheet.RemoveFromClassList("on");
            sheet.style.display = DisplayStyle.None;
            // Unmounts only when Mount was accepted; otherwise the document leaves the borrowed
            // panel and gets panelBeforeHost back.
            if (layerMount != null && layerMounted) layerMount.Unmount();
            else NewUI.UITK.LeaveSheetPanel(document, ref panelBeforeHost);
        }, 240);
        var cb = onHide; var cc = card; var lvl = currentLevel; var st = currentState;
        if (cb != null) cb(cc, lvl, st);
    }

    void Open()
    {
        // The layer mount is made once and reused. If Mount is refused, the document joins the
        // panel of the sheet already open and is raised over the other open documents instead.
        if (layerMount == null)
            layerMount = new LayerMount(document, "card-sheet", LayerBand.Modal, () =>
            {
                if (zoomed) SetZoom(false); else Hide();
            });
        layerMounted = layerMount.Mount();
        if (!layerMounted)
        {
            var host = NewUI.UITK.JoinOpenSheetPanel(document);
            if (host != null) panelBeforeHost = host;
            NewUI.UITK.RaiseOverOpenDocuments(document, 135f);
        }
        showing = true;
        root.pickingMode = PickingMode.Position;
        NewUI.UITK.CancelClose(sheet);

        // SetZoom(false) clears any zoom geometry and RT size left from the previous session
        // before the zone is shown.
        SetZoom(false);
        scrimEl.style.display = DisplayStyle.Flex;
        cardZone.style.display = DisplayStyle.Flex;
        sheet.style.display = DisplayStyle.Flex;
        sheet.AddToClassList("on");
        // A wide sheet is placed at zero translate directly; any other sheet plays the slide-in.
        if (WideModal)
            sheet.style.translate = new StyleTranslate(new Translate(0, 0));
        else
            NewUI.UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    void SetLevelState(int level, string state)
    {
        presenter.SetLevelState(level, state);
    }

    void ReplayPendingShow()
    {
        // Cleared before the call, so a replayed show that is stored again cannot loop back here.
        var show = pendingShow;
        pendingShow = null;
        if (show != null) show();
    }

    #endregion

    #region 3D card on UITK (RenderTexture)

    /// <summary>
    /// 3D needs a stage with its info camera and is never used in rift mode, where the sprite art
    /// is shown instead.
    /// </summary>
    bool Use3D => !riftMode && InfoServices.Stage != null && InfoServices.Stage.InfoCardCamera != null;

    CardPrefab StageCardPrefab()
    {
        var t = InfoServices.Stage != null ? InfoServices.Stage.UITKCardTransform : null;
        return t != null ? t.GetComponent<CardPrefab>() : null;
    }

    // Plays the evolution FX on the stage card; false when it could not be played.
    bool PlayEvolutionFX(Action atClimax, Action done)
    {
        var stage = InfoServices.Stage;
        var cardTf = stage != null ? stage.UITKCardTransform : null;
        var prefab = cardTf != null ? cardTf.GetComponent<CardPrefab>() : null;
        var model = prefab != null && prefab.CardModel != null ? prefab.CardModel.GetComponent<Renderer>() : null;
        return CardEvolutionFXController.Play(cardTf, model, stage != null ? stage.InfoCardCamera : null, atClimax, done);
    }

    // Re-pose the card for the current level/state.
    void RefreshCardVisual()
    {
        if (card == null) return;
        if (Use3D)
        {
            // The first 3D refresh starts the session; later refreshes only change the level and
            // state of the stage card. The slab is synced with no easing.
            if (!threeDActive) Begin3D();
            else InfoServices.Stage.UpdateCardLevelForUITK(currentLevel, currentState);
            SyncSlab(0f);
        }
        else NewUI.UITK.LoadCardArt(cardImg, card, currentLevel, false, false);
        // Both arrows grey out when the card has a single level.
        bool ml = card.LevelMax > card.LevelMin;
        prevArrow.EnableInClassList("off", !ml);
        nextArrow.EnableInClassList("off", !ml);
    }

    // WideModal: keep the card image at the RT's aspect for its resolved height.
    // A per-frame pass budget bounds a layout that refuses to converge.
    void LayoutCardZoneWide()
    {
        if (cardZone == null || layoutWideBusy) return;
        int frame = Time.frameCount;
        if (frame != layoutWideFrame) { layoutWideFrame = frame; layoutWidePasses = 0; }
        // The three geometry hooks can all fire while the width is being written. After three
        // passes in one frame, further calls return until the next frame.
        if (++layoutWidePasses > 3) return;
        layoutWideBusy = true;
        try { ApplyCardZoneWide(); }
        finally { layoutWideBusy = false; }
    }
    /// <summary>
    /// Skipped while zoomed or tweening, because the image is then placed by script. Width = height
    /// × RT aspect; for example, 708 high gives 708 × 1024/1416 = 512 wide. A change of half a
    /// point or less is not written, which stops geometry events from feeding back on each other.
    /// </summary>
    void ApplyCardZoneWide()
    {
        if (zoomed || Tweening) return;
        if (cardImg != null)
        {
            var ch = cardImg.resolvedStyle.height;
            var cw = ch * (CardRTWidth / (float)CardRTHeight);
            if (!float.IsNaN(ch) && ch > 1f && cw > 1f && (float.IsNaN(lastCardW) || Mathf.Abs(lastCardW - cw) > 0.5f))
            {
                lastCardW = cw;
                cardImg.style.flexGrow = 0;
                cardImg.style.width = cw;
            }
        }
    }

    /// <summary>
    /// Reuses the RT while one exists; End3D drops it and ApplyZoomResolution swaps it for another
    /// size.
    /// </summary>
    void EnsureCardRT() { if (cardRT != null) return; cardRT = NewCardRT(CardRTWidth, CardRTHeight); }
    RenderTexture NewCardRT(int w, int h)
    {
        var rt = NewUI.UITK.StageRT(w, h, "InfoCardUITK_RT");
        rt.filterMode = FilterMode.Bilinear;
        rt.Create();
        // Pre-clear to transparent.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(true, true, Color.clear);
        RenderTexture.active = prev;
        return rt;
    }

    /// <summary>
    /// Order matters: the RT must exist before the stage is told to render into it, and the card is
    /// posed before the image shows it. The image is marked dirty every frame because UI Toolkit is
    /// not told when the RT's contents change.
    /// </summary>
    void Begin3D()
    {
        EnsureCardRT();
        InfoServices.Stage.BeginUITKRender(cardRT);
        InfoServices.Stage.PrepareCardForUITK(card, currentLevel, currentState, false);
        cardImg.image = cardRT;
        cardImg.style.backgroundImage = StyleKeyword.None;   // the RT is the art
        threeDActive = true;
        // Continuous repaint while 3D shows.
        rtRepaint?.Pause();
        rtRepaint = cardImg.schedule.Execute(() => cardImg.MarkDirtyRepaint()).Every(0);
    }

    void End3D()
    {
        // Returns unless a session is active, so repeated calls do nothing. The slab is cleared
        // while the stage card is still posed, then the stage stops rendering before the RT is
        // released and destroyed.
        if (!threeDActive) return;
        ClearSlab();
        threeDActive = false;
        rtRepaint?.Pause(); rtRepaint = null;
        if (InfoServices.Stage != null)
            InfoServices.Stage.EndUITKRender();
        if (cardImg != null)
            cardImg.image = null;
        if (cardRT != null)
        {
            cardRT.Release();
            Destroy(cardRT);
            cardRT = null;
        }
    }

    /// <summary>Point the slab at the stage card (or hide it). duration > 0 eases the mix on
    /// unscaled time.</summary>
    void SyncSlab(float duration)
    {
        var stage = InfoServices.Stage;
        var rc = threeDActive && stage != null ? stage.UITKCardTransform : null;
        // The slab attaches only when SlabInSheet is set, a 3D stage card exists, IleSlab handles
        // the current state and the active scene allows it; otherwise any slab is cleared.
        if (!(SlabInSheet && rc != null && NewUI.IleSlab.IsIle(currentState) && NewUI.IleSlab.AllowedInActiveScene))
        { ClearSlab(); return; }
        if (NewUI.IleSlab.Sync(rc, true) == null) { ClearSlab(); return; }
        // For a different stage card, the old slab is detached and the new pivot's pose captured,
        // and the mix snaps to 0 with no easing.
        if (slabCard != rc)
        {
            ClearSlab();
            NewUI.IleSlab.Sync(rc, true);
            slabCard = rc;
            slabPivot = rc.parent; slabPivotPos = slabPivot.localPosition; slabPivotScale = slabPivot.localScale;
            slabMix = 0f; duration = 0f;
        }
        slabMixFrom = slabMix;
        // Zooming pulls the mix back to 0; at rest it heads to 1.
        slabMixTo = zoomed ? 0f : 1f;
        slabMixStart = Time.unscaledTime;
        slabMixDuration = duration;
        StepSlab();
        // Only a timed ease needs a ticking item; an instant sync has already finished in the
        // StepSlab call above.
        if (duration > 0f && slabTick == null && cardImg != null)
            slabTick = cardImg.schedule.Execute(StepSlab).Every(16);
    }

    void StepSlab()
    {
        if (slabCard == null || slabPivot == null) { slabTick?.Pause(); slabTick = null; return; }
        // Smoothstep of the elapsed fraction: at t = 0.5 the mix is halfway, and at t = 0.25 it is
        // 0.156 of the way. The tick stops on arrival or when the slab has been cleared.
        float t = slabMixDuration > 0f ? Mathf.Clamp01((Time.unscaledTime - slabMixStart) / slabMixDuration) : 1f;
        slabMix = Mathf.Lerp(slabMixFrom, slabMixTo, t * t * (3f - 2f * t));
        ApplySlabPose(slabMix);
        if (t >= 1f) { slabTick?.Pause(); slabTick = null; }
    }

    /// <summary>
    /// Scales the pivot from its captured scale toward FitInCardSlot and drops it along the card's
    /// down axis by mix times a fixed length. The drop is converted into the pivot parent's space,
    /// and z stays where it is. The label and fade follow the same mix.
    /// </summary>
    void ApplySlabPose(float mix)
    {
        float s = Mathf.Lerp(1f, NewUI.IleSlab.FitInCardSlot, mix);
        slabPivot.localScale = slabPivotScale * s;
        // Drop the pivot along the card's own down axis, keeping its z.
        Vector3 drop = slabCard.TransformVector(Vector3.down * (1.7754929f * mix));
        Vector3 local = slabPivot.parent != null ? slabPivot.parent.InverseTransformVector(drop) : drop;
        slabPivot.localPosition = new Vector3(slabPivotPos.x + local.x, slabPivotPos.y + local.y, slabPivot.localPosition.z);
        var il = NewUI.IleSlab.Sync(slabCard, true);
        if (il != null) { il.SetLabel(card?.Name, serial); il.SetFade(mix); }
    }

    void ClearSlab()
    {
        // Restores the captured pose. When no slab card is tracked, it still detaches any slab
        // left on the current stage card.
        slabTick?.Pause(); slabTick = null;
        if (slabPivot != null)
        {
            slabPivot.localScale = slabPivotScale;
            slabPivot.localPosition = new Vector3(slabPivotPos.x, slabPivotPos.y, slabPivot.localPosition.z);
        }
        if (slabCard != null) NewUI.IleSlab.Sync(slabCard, false);
        else if (InfoServices.Stage != null) NewUI.IleSlab.Sync(InfoServices.Stage.UITKCardTransform, false);
        slabCard = null; slabPivot = null;
        slabMix = 0f;
    }

    void PrevEvo()
    {
        presenter.PrevLevel();
    }

    void NextEvo()
    {
        presenter.NextLevel();
    }

    void ToggleZoom() => SetZoom(!zoomed);

    // Card tap: a tap on the clan name painted on the 3D card opens the clan; otherwise it
    // toggles the zoom. panelPos is mapped into the fitted RT area to get the card UV.
    void OnCardTap(Vector2 panelPos)
    {
        if (threeDActive && card != null && card.Clan != null && InfoServices.Stage != null)
        {
            Vector2 loc = cardImg.WorldToLocal(panelPos);
            Rect rect = cardImg.contentRect;
            if (rect.width > 0f && rect.height > 0f)
            {
                // Example: a 200×300 content rect with a 1024×1416 RT gives fit = min(0.195,
                // 0.212) = 0.195. The RT is then drawn 200×276.6, with 11.7 points of letterbox
                // above and below. v is flipped so that 0 is the bottom edge, as in texture UVs.
                float fit = Mathf.Min(rect.width / CardRTWidth, rect.height / CardRTHeight);
                float bw = CardRTWidth * fit, bh = CardRTHeight * fit;
                float u = (loc.x - rect.x - (rect.width - bw) * 0.5f) / bw;
                float v = 1f - (loc.y - rect.y - (rect.height - bh) * 0.5f) / bh;
                if (u >= 0f && u <= 1f && v >= 0f && v <= 1f && InfoServices.Stage.ClanHitForUITK(new Vector2(u, v)))
                {
                    InfoServices.ShowClan(card.Clan);
                    return;
                }
            }
        }
        ToggleZoom();
    }

    void SetZoom(bool on)
    {
        // The rest rect is captured only on a real off→on change, before the classes change the
        // layout. The sheet is hidden while zoomed. The stage framing and the slab ease over
        // ZoomTweenTime only on that change, and un-zooming also resets the drag rotation.
        var changed = zoomed != on;
        zoomed = on;
        if (changed && on) CaptureRestRect();   // measured rest rect for the zoom tween
        cardImg.EnableInClassList("zoom", on);
        cardZone.EnableInClassList("zoom", on);
        if (WideModal)
        { lastCardW = float.NaN; cardImg.schedule.Execute(LayoutCardZoneWide).Every(16).ForDuration(400); }
        if (showing) sheet.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        if (threeDActive && InfoServices.Stage != null) InfoServices.Stage.SetUITKZoomFraming(on, changed && on ? ZoomTweenTime : 0f);
        if (!on && threeDActive && InfoServices.Stage != null)
            InfoServices.Stage.ResetCardRotationForUITK();
        SyncSlab(changed ? ZoomTweenTime : 0f);
        // Turning zoom on starts a tween from the rest rect. When already zoomed, the card is
        // placed directly and re-placed for 400 ms while layout settles. Turning it off stops the
        // tween, hands the image back to flex layout and shrinks the RT.
        if (changed && on) StartZoomTween();
        else if (on) { ApplyZoomGeometry(); cardImg.schedule.Execute(ApplyZoomGeometry).Every(16).ForDuration(400); }
        else
        {
            StopZoomTween();
            ClearZoomGeometry();     // back to flex layout
            ApplyZoomResolution();   // back to the resting RT size
        }
    }

    // ---- Zoomed-card geometry: scripted while zoomed; flex at rest ----

    // Card RT aspect (width / height).
    static float CardAspect => 1024f / 1416f;
    bool Tweening => tweenStart >= 0f;

    /// <summary>
    /// Returns the card's sub-rect inside the RT in 0..1 units. When there is no 3D stage, or the
    /// reported rect is 5 % or less of the RT on either side, it returns the full rect and false.
    /// </summary>
    bool TryGetCardUV(out Rect uv)
    {
        uv = new Rect(0f, 0f, 1f, 1f);
        if (!threeDActive || InfoServices.Stage == null) return false;
        if (InfoServices.Stage.TryGetCardLocalRectUV(Vector2.zero, CardLocalSize, out uv)
            && uv.width > 0.05f && uv.height > 0.05f) return true;
        uv = new Rect(0f, 0f, 1f, 1f);
        return false;
    }

    /// <summary>
    /// Turns the image's on-screen bounds into the panel rect of the card itself: first the
    /// letterboxed RT area, then the card's UV sub-rect within it. A zero-size image leaves restVis
    /// unchanged.
    /// </summary>
    void CaptureRestRect()
    {
        if (cardImg == null || cardZone == null) return;
        var vis = cardImg.worldBound;
        if (float.IsNaN(vis.width) || vis.width <= 1f || vis.height <= 1f) return;
        float fit = Mathf.Min(vis.width / CardRTWidth, vis.height / CardRTHeight);
        float bw = CardRTWidth * fit, bh = CardRTHeight * fit;
        float bx = vis.x + (vis.width - bw) * 0.5f, by = vis.y + (vis.height - bh) * 0.5f;
        TryGetCardUV(out var uv);
        restVis = new Rect(bx + bw * uv.x, by + bh * uv.y, bw * uv.width, bh * uv.height);
    }

    // Zoom target (panel space): the rest rect scaled by ZoomFactor, bounded by the padded
    // safe viewport, centered in it.
    bool TryGetZoomTarget(out Rect vis)
    {
        vis = default;
        if (cardImg == null || cardZone == null || cardZone.panel == null) return false;
        var visTree = cardZone.panel.visualTree;
        float vw = visTree.layout.width, vh = visTree.layout.height;
        if (float.IsNaN(vw) || float.IsNaN(vh) || vw <= 1f || vh <= 1f) return false;
        NewUI.UITK.GetSafeArea(cardZone, out float safeH, out float safeV);
        NewUI.UITK.GetSafeAreaSides(cardZone, out float safeL, out float safeR);

        // Example: a 390×844 panel with 47 and 34 points of top and bottom insets and no side
        // insets leaves 378 wide and 751 high after the 6-point pads.
        float availW = vw - safeL - safeR - ZoomPad * 2f, availH = vh - safeH - safeV - ZoomPad * 2f;
        if (availW <= 1f || availH <= 1f) return false;
        if (restVis.width <= 1f || restVis.height <= 1f) return false;
        TryGetCardUV(out var uv);
        float cardW = CardAspect * (uv.width / uv.height);
        // Example: a rest height of 300 scales to 510. With availH 751 and a full-card aspect of
        // 0.723, availW 378 allows 378 / 0.723 ≈ 523, so the target is 510 high, 369 wide and
        // centred.
        float targetH = Mathf.Min(new[] { restVis.height * ZoomFactor, availH, availW / cardW });
        float targetW = targetH * cardW;
        vis = new Rect(safeL + ZoomPad + (availW - targetW) * 0.5f, safeH + ZoomPad + (availH - targetH) * 0.5f, targetW, targetH);
        return true;
    }

    // Place the card image so the card's UV rect lands exactly on vis (panel space).
    void PlaceCardAt(Rect vis)
    {
        // Inverse of CaptureRestRect: the image is sized so that its UV sub-rect covers vis.
        // Example: uv (0.1, 0.05, 0.8, 0.9) with vis 450 high gives an image 500 high and 361.6
        // wide, placed 36.2 left of vis.x and 25 above vis.y.
        Rect uv; TryGetCardUV(out uv);
        float h = vis.height / uv.height;
        float w = h * CardAspect;
        cardImg.style.position = Position.Absolute;
        cardImg.style.left = vis.x - w * uv.x;
        cardImg.style.top = vis.y - h * uv.y;
        cardImg.style.width = w;
        cardImg.style.height = h;
        cardImg.style.flexGrow = 0;
    }

    // Tween restRect → zoom target; the target is re-measured each step.
    void StartZoomTween()
    {
        // Falls back to direct placement when there is no target or no rest rect. The RT is
        // enlarged for the target before the first step, so the card stays sharp while it grows.
        StopZoomTween();
        if (!TryGetZoomTarget(out var target))
        { ApplyZoomGeometry(); return; }
        if (restVis.width <= 1f || restVis.height <= 1f)
        { ApplyZoomGeometry(); return; }
        SetZoomResolutionFor(target);
        tweenFrom = restVis;
        tweenTo = target;
        tweenStart = Time.unscaledTime;
        PlaceCardAt(tweenFrom);
        tweenItem = cardImg.schedule.Execute(StepZoomTween).Every(16);
    }

    void StopZoomTween()
    {
        tweenStart = -1f;
        tweenItem?.Pause(); tweenItem = null;
    }

    static Rect LerpRect(Rect a, Rect b, float t)
    {
        return new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t),
            Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));
    }

    // Ease-out cubic.
    float TweenEase()
    {
        // At t = 0.5 the eased value is already 0.875, so most of the motion happens early.
        float t = Mathf.Clamp01((Time.unscaledTime - tweenStart) / ZoomTweenTime);
        float inv = 1f - t;
        return 1f - inv * inv * inv;
    }

    void StepZoomTween()
    {
        if (!Tweening) { tweenItem?.Pause(); return; }
        float t = TweenEase();
        if (zoomed && TryGetZoomTarget(out var vis)) tweenTo = vis;   // track drag-rotate (uv moves)
        PlaceCardAt(LerpRect(tweenFrom, tweenTo, t));
        // At t = 1 the tween stops and the final geometry and RT size are applied.
        if (t < 1f) return;
        StopZoomTween();
        ApplyZoomGeometry();
    }

    // Final geometry while zoomed and not tweening.
    void ApplyZoomGeometry()
    {
        // Does nothing at rest or during a tween, leaving the card to flex layout or the tween.
        if (!zoomed || Tweening || !TryGetZoomTarget(out var vis)) return;
        PlaceCardAt(vis);
        SetZoomResolutionFor(vis);
    }

    /// <summary>
    /// Converts the target height into physical pixels for the whole RT. Example: a 2400-pixel
    /// screen over an 800-point panel gives 3 px per point, so a 500-point card covering 0.9 of the
    /// RT height needs ceil(500 × 3 / 0.9) = 1667 rows.
    /// </summary>
    void SetZoomResolutionFor(Rect vis)
    {
        if (cardZone == null || cardZone.panel == null) return;
        float panH = cardZone.panel.visualTree.layout.height;
        TryGetCardUV(out var uv);
        float res = Screen.height > 0 && panH > 0f ? Screen.height / panH : 1f;   // physical px per panel pt
        zoomRTHeight = Mathf.CeilToInt(vis.height * res / uv.height);
        ApplyZoomResolution();
    }

    // Rebuild the RT only on a real (>5 %) size change.
    void ApplyZoomResolution()
    {
        if (!threeDActive || cardRT == null || InfoServices.Stage == null) return;
        // Zoomed, the height is clamped between the resting height and MaxZoomRTHeight; at rest it
        // returns to the resting height.
        int want = zoomed ? Mathf.Clamp(zoomRTHeight, CardRTHeight, MaxZoomRTHeight) : CardRTHeight;
        // Example: 1416 current against 1667 wanted differs by 251, which is more than 5 % of 1667
        // (83), so a 1206×1667 RT replaces it. The stage is switched to the new target before the
        // old one is released.
        if (want <= 0 || Mathf.Abs(cardRT.height - want) <= want * 0.05f) return;
        var old = cardRT;
        cardRT = NewCardRT(Mathf.RoundToInt(want * CardAspect), want);
        cardImg.image = cardRT;
        InfoServices.Stage.SetUITKRenderTarget(cardRT);
        old.Release(); Destroy(old);
    }

    /// <summary>
    /// Removes the inline values so the stylesheet and flex layout size the image again.
    /// </summary>
    void ClearZoomGeometry()
    {
        if (cardImg == null) return;
        cardImg.style.position  = StyleKeyword.Null;
        cardImg.style.left      = StyleKeyword.Null;
        cardImg.style.top       = StyleKeyword.Null;
        cardImg.style.width     = StyleKeyword.Null;
        cardImg.style.height    = StyleKeyword.Null;
        cardImg.style.flexGrow  = StyleKeyword.Null;
    }

    #endregion

    #region Site layout

    // Tabs: Infos, Owned (when shown), Market, Biography (when the card has one).
    void BuildTabs()
    {
        // Rebuilt from scratch on each call, so the owned count and the conditional tabs stay
        // current.
        tabsBox.Clear();
        tabChips.Clear();
        AddTab("infos", T._("Infos"));
        int owned = presenter.OwnedCount;
        if (presenter.OwnedTabShown)
            AddTab("owned", " " + T._("Owned") + "  " + BradaRio.GetCleanNumber(owned));
        AddTab("market", " " + T._("Market"));
        if (presenter.StoryTabShown)
            AddTab("story", " " + T._("Biography"));
    }

    void AddTab(string key, string label)
    {
        var t = NewUI.UITK.Btn("chip", label, () => presenter.SelectTab(key, false));
        t.userData = key;   // RenderTabs keys `.act` off the data
        tabChips.Add(t);
        tabsBox.Add(t);
    }

    void RenderTabs()
    {
        // NormalizeTab runs before the chips are rebuilt and marked, so the marked chip is the tab
        // the presenter settles on.
        presenter.NormalizeTab();
        BuildTabs();
        for (int i = 0; i < tabChips.Count; i++)
            tabChips[i].EnableInClassList("act", (string)tabChips[i].userData == tab);
    }

    // Release of a body press runs a render that was deferred while pressed.
    void ReleaseBodyPress()
    {
        if (!bodyPressed) return;
        bodyPressed = false;
        if (!bodyRenderPending) return;
        bodyRenderPending = false;
        if (showing) RenderBody();
    }

    // Render now, or after the current press is released.
    void RenderBodyWhenIdle()
    {
        if (bodyPressed) { bodyRenderPending = true; return; }
        RenderBody();
    }

    void RenderBody()
    {
        // Clears and refills the body for the current tab. The sell modal stays only while the
        // owned tab shows its sell section. The market, story and other non-owned tabs return
        // early to their site renderers. On the owned tab, sell renders the copies list under the
        // modal, and any other section replaces the list.
        if (card == null) return;
        body.Clear();
        if ((ownedSection != "sell" || tab != "owned")) CloseSellModal();
        if (tab == "market") { RenderSiteOffers(); return; }
        if (tab == "story") { RenderSiteStory(); return; }
        if (tab != "owned") { RenderSiteInfos(); return; }
        // Copies tab: selling opens a floating modal over the list.
        if (ownedSection == "sell") { RenderOwned(); ShowSellModal(); return; }
        switch (tab)
        {
            case "owned":
                if (ownedSection != "") { RenderOwnedSection(); return; }
                RenderOwned();
                break;
            case "market":
                RenderMarket();
                break;
            default:
                RenderInfos();
                break;
        }
    }

    // Biography tab: the bio on a paper card tagged with the card name.
    void RenderSiteStory()
    {
        var paper = NewUI.UITK.E("clp-paper ic-bio-paper ur-skin");
        NewUI.UrSkin.Attach(paper);
        paper.Add(NewUI.UITK.L("clp-paper-tag komik", card.Name));
        var bio = BioBlock(card);
        bio.AddToClassList("ic-bio-paper-b");
        paper.Add(bio);
        body.Add(paper);
    }

    void ShowSellModal()
    {
        // Rebuilt on every body render in sell mode; the previous modal is closed first. The
        // backdrop and the × both close the owned section, which re-renders without the modal.
        CloseSellModal();
        int owned = card.CollectionData.GetOwnedForLevel(secLevel, secState);
        sellModal = NewUI.UITK.E("ic-sell-modal");
        var scrim = NewUI.UITK.E("ic-sell-scrim");
        NewUI.UITK.OnClick(scrim, CloseOwnedSection);
        sellModal.Add(scrim);
        var box = NewUI.UITK.E("ic-sell-box");
        var head = NewUI.UITK.E("ic-sell-head");
        head.Add(NewUI.UITK.L("ic-sell-title komik", T._("Sell") + " " + card.Name));
        head.Add(NewUI.UITK.CloseBtn(CloseOwnedSection));
        box.Add(head);
        var scroll = new ScrollView(ScrollViewMode.Vertical);   // the sell form can be taller than the modal
        scroll.AddToClassList("ic-sell-form");
        scroll.Add(SellSection(owned));
        box.Add(scroll);
        sellModal.Add(box);
        // The sheet's layer (else the root) holds the scrim, so the modal lies over the sheet.
        scrimEl.parent.Add(sellModal);
        sellModal.BringToFront();
    }

    void CloseSellModal()
    {
        sellModal?.RemoveFromHierarchy();
        sellModal = null;
    }

    void RenderSiteOffers()
    {
        // A locked feature or a legendary card gets a note instead of a table. On phones the table
        // sits in a horizontal drag-scroll with hidden scrollbars.
        if (!InfoServices.Unlocked(PassFeature.Show_Item) || card.Rarity == RarityConfig.RARITIES.legendary)
        { body.Add(NewUI.UITK.L("mks-note", T._("No offer for this card."))); return; }
        var tbl = NewUI.UITK.E("mks-tbl ic-mk-tbl");
        var container = tbl;
        if (NewUI.UITK.PhoneLayout)
        {
            tbl.AddToClassList("mks-card--scroll");
            var hscroll = new ScrollView(ScrollViewMode.Horizontal);
            hscroll.AddToClassList("mks-hscroll");
            hscroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            hscroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            NewUI.UITK.EnableDragScroll(hscroll);
            var inner = NewUI.UITK.E("mks-hinner");
            hscroll.Add(inner);
            tbl.Add(hscroll);
            container = inner;
        }
        container.Add(MarketView.SiteOfferHeader());
        var rows = NewUI.UITK.E("mks-rows");
        rows.Add(NewUI.UITK.L("mks-note", "…"));   // rows arrive with the fetch
        container.Add(rows);
        body.Add(tbl);
        var requested = card;
        // Asks for page 0 with at most 8 offers. The reply is dropped if the sheet has closed,
        // another card is open, or the rows left the panel in a later re-render.
        InfoServices.LoadOffers(card, offers =>
        {
            if (!showing || card != requested || rows.panel == null) return;
            rows.Clear();
            if (offers == null || offers.Count == 0)
            { rows.Add(NewUI.UITK.L("mks-note", T._("No offer for this card."))); return; }
            foreach (var o in MarketView.InServerOrder(offers))
                rows.Add(MarketView.SiteOfferRow(o, gameObject));
            // The button works only when the sales view exists; the card is read before Hide so
            // the sales view gets the one that was showing.
            tbl.Add(NewUI.UITK.Btn("mks-all", T._("See all offers"), () =>
            {
                if (InfoServices.SalesReady)
                {
                    var c = card; Hide(); InfoServices.ShowSales(c);
                }
            }));
        }, 0, 8);
    }

    void AddOwnedLine()
    {
        int owned = card.CollectionData != null ? card.CollectionData.TotalOwned : 0;
        if (owned > 0) body.Add(NewUI.UITK.L("ic-owned-line",
            T._("You own {0} of them, congratulations!!", BradaRio.GetCleanNumber(owned))));
    }

    // Infos tab: stats, ability, clan bonus and clan cells; boosts; owned skins; relations.
    void RenderSiteInfos()
    {
        AddOwnedLine();
        var evo = card.GetEvo(currentLevel);
        var section = SiteSection(T._("Abilities and bonus"));
        var shelf = NewUI.UITK.E("ic-site-trio");
        var stats = NewUI.UITK.E("ic-site-cell");
        stats.Add(StatRow("strenght_centered_icon", "power", evo != null ? evo.Power : 0));
        stats.Add(StatRow("damage_icon", "dmg", evo != null ? evo.Damages : 0));
        if (!riftMode && card.Evos != null && evo != null)
        {
            // Example: viewing level 2 when the current tier unlocks at level 3 shows the max
            // level's description instead; a null ability gives an empty text.
            var a = evo.GetCurrentAbility();
            // The current tier's description when its ability unlocks at or before the level,
            // else the max tier's.
            var abilityText = a == null || a.UnlockLevel <= currentLevel ? a?.LongDescription
                : card.GetEvo(card.LevelMax).GetCurrentAbility()?.LongDescription;
            stats.Add(SiteCellHead(NewUI.UITKCards.AbilitySprite, T._("Ability")));
            stats.Add(NewUI.UITK.RichText("ic-site-cell-t", abilityText ?? "", 14));
        }
        shelf.Add(stats);
        var bonus = card.Clan != null ? card.Clan.GetCurrentBonus() : null;
        if (bonus != null)
        {
            var bonusCell = NewUI.UITK.E("ic-site-cell");
            bonusCell.Add(SiteCellHead(NewUI.UITKCards.BonusSprite, string.IsNullOrEmpty(bonus.Description) ? T._("Bonus") : bonus.Description));
            bonusCell.Add(NewUI.UITK.RichText("ic-site-cell-t", bonus.LongDescription ?? "", 14));
            shelf.Add(bonusCell);
        }
        if (card.Clan != null)
        {
            var clanCell = NewUI.UITK.E("ic-site-cell link");
            clanCell.Add(SiteCellHead(InfoServices.ClanSpriteLow(card.Clan), card.Clan.Name));
            if (!string.IsNullOrEmpty(card.Clan.Biography)) clanCell.Add(NewUI.UITK.RichText("ic-site-cell-t", card.Clan.Biography, 14));
            var clan = card.Clan;
            NewUI.UITK.OnClick(clanCell, () => InfoServices.ShowClan(clan));
            shelf.Add(clanCell);
        }
        // MarkEnds runs after the last cell is added, since the bonus and clan cells are optional.
        NewUI.UITK.MarkEnds(shelf);
        section.Add(shelf);
        body.Add(section);
        if (InfoServices.CardsBoosts.ContainsKey(card.ID))
            body.Add(BoostBlock(InfoServices.CardsBoosts[card.ID]));
        // Skins: one entry per state the player owns, at its highest owned level.
        if (!riftMode && card.CollectionData != null)
        {
            var skins = NewUI.UITK.E("ic-site-shelf");
            int lo0 = card.LevelMin, hi = card.LevelMax;
            foreach (var st in RarityConfig.STATES)
            {
                int lvl = 0, total = 0;
                // Scans from the top level down, so the first owned level found is the highest,
                // and total adds copies of this state across the range. lvl staying 0 means none
                // are owned, and the state is skipped.
                for (int lvlf = hi; lvlf >= lo0; lvlf--)
                {
                    int ownedHere = card.CollectionData.GetOwnedForLevel(lvlf, st);
                    if (ownedHere <= 0) continue;
                    if (lvl == 0) lvl = lvlf;             // highest owned level of this state
                    total += ownedHere;
                }
                if (lvl == 0) continue;
                string stateArg = st;
                int lvlArg = lvl;
                bool activeSkin = currentState == st;
                var skin = NewUI.UITK.E(activeSkin ? "ic-site-evo ic-site-skin on" : "ic-site-evo ic-site-skin");
                var art = NewUI.UITK.E("ic-site-skin-art");
                art.Add(NewUI.UITK.CardThumb(card, lvl, "ic-site-evo-card", false));
                var badge = NewUI.UITKCards.EditionIcon(card, st, "ic-site-skin-ed");
                if (badge != null) art.Add(badge);
                skin.Add(art);
                skin.Add(NewUI.UITK.L("ic-site-evo-l komik", string.IsNullOrEmpty(st) ? T._("Classic") : RarityConfig.GetSkinName(st)));
                skin.Add(NewUI.UITK.Qty((long)total, "ic-site-skin-n"));   // owned count across the level span
                skin.tooltip = string.IsNullOrEmpty(st) ? T._("Classic") : RarityConfig.GetSkinName(st);
                NewUI.UITK.OnClick(skin, () =>
                {
                    // Tapping the active skin at its own level does nothing. Otherwise the
                    // presenter switches level and state, and the card and body are redrawn.
                    if (stateArg == currentState && lvlArg == currentLevel) return;
                    SetLevelState(lvlArg, stateArg);
                    RefreshCardVisual(); RenderBody();
                });
                skins.Add(skin);
            }
            if (skins.childCount > 0)
            {
                var sec = SiteSection(T._("Skins"));
                sec.Add(skins);
                body.Add(sec);
            }
        }
        if (card.Relations != null && card.Relations.Count > 0)
        {
            var sec = SiteSection(T._("Related characters"));
            sec.Add(SiteRelations());
            body.Add(sec);
        }
    }

    static VisualElement SiteSection(string title)
    {
        var sec = NewUI.UITK.E("ic-site-sec");
        sec.Add(NewUI.UITK.L("ic-site-sec-t", title));
        return sec;
    }

    static VisualElement SiteCellHead(Sprite icon, string title)
    {
        var head = NewUI.UITK.E("ic-site-cell-h");
        if (icon != null) head.Add(NewUI.UITK.ImgIcon("ic-site-cell-ic", icon));
        head.Add(NewUI.UITK.L("ic-site-cell-ttl komik", title));
        return head;
    }

    // Relations: thumb grid with the relation caption; a tap opens the related card.
    VisualElement SiteRelations()
    {
        var shelf = NewUI.UITK.E("ic-rel-grid");
        foreach (var rel in card.Relations)
        {
            // Relations without a loaded card are skipped.
            if (rel.Card == null) continue;
            var target = rel.Card;
            var item = NewUI.UITK.E("ic-rel-cell");
            // The last argument is true when the related card is not owned.
            item.Add(NewUI.UITK.CardThumb(target, target.LevelMax, "ic-rel-card", target.CollectionData == null || target.CollectionData.TotalOwned == 0));
            item.Add(NewUI.UITK.L("ic-rel-name komik", target.Name));
            item.Add(NewUI.UITK.L("ic-rel-how", rel.GetRelationString()));
            NewUI.UITK.OnClick(item, () => ShowCardInfos(target));
            shelf.Add(item);
        }
        return shelf;
    }

    // Classic infos layout: stats, ability, bonus, boost, bio, relations, clan link, release and artist.
    void RenderInfos()
    {
        var evo = card.GetEvo(currentLevel);
        int power = evo != null ? evo.Power : 0;
        int dmg = evo != null ? evo.Damages : 0;
        body.Add(StatRow("strenght_centered_icon", "power", power));
        body.Add(StatRow("damage_icon", "dmg", dmg));
        if (!riftMode && card.Evos != null)
        {
            // Same tier rule as in RenderSiteInfos: if the ability unlocks above the current
            // level, the max level's text is shown.
            var a = card.GetEvo(currentLevel).GetCurrentAbility();
            var abilityText = a == null || a.UnlockLevel <= currentLevel ? a?.LongDescription
                : card.GetEvo(card.LevelMax).GetCurrentAbility()?.LongDescription;
            body.Add(IconBlock(NewUI.UITKCards.AbilitySprite, T._("Ability"), abilityText, false));
        }
        if (card.Clan != null && card.Clan.GetCurrentBonus() != null)
            body.Add(IconBlock(NewUI.UITKCards.BonusSprite, T._("Bonus"), card.Clan.GetCurrentBonus().LongDescription, false));
        if (InfoServices.CardsBoosts.ContainsKey(card.ID))
            body.Add(BoostBlock(InfoServices.CardsBoosts[card.ID]));
        if (!string.IsNullOrEmpty(card.Biography))
            body.Add(BioBlock(card));
        if (card.Relations != null && card.Relations.Count > 0)
        {
            body.Add(NewUI.UITK.L("ic-section ic-rel-t", T._("Relations")));
            body.Add(SiteRelations());
        }
        if (card.Clan != null)
        {
            var clanLink = NewUI.UITK.L("ic-section ic-clan-link", card.Clan.Name + "  ›");
            NewUI.UITK.OnClick(clanLink, () =>
            {
                if (card.Clan != null) InfoServices.ShowClan(card.Clan);
            });
            body.Add(clanLink);
            if (!string.IsNullOrEmpty(card.Clan.Biography))
                body.Add(IconBlock(InfoServices.ClanSpriteLow(card.Clan), card.Clan.Name, card.Clan.Biography, true));
        }
        if (card.TryGetReleaseDay(out var released))
            body.Add(NewUI.UITK.L("tiny t3", T._("Released {0}", released.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern))));
        if (card.Artist != null && !string.IsNullOrEmpty(card.Artist.Name))
            body.Add(NewUI.UITK.L("tiny t3", T._("Art by") + " " + card.Artist.Name));
    }

    #endregion

    #region Rows / chips

    static Dictionary<string, Sprite> _statIcons;

    // Stat icons from the shared sprite assets, cached by name.
    static Sprite StatSprite(string name)
    {
        // Loads the whole sprite folder on the first call only; later misses return null without
        // reloading.
        if (_statIcons == null)
        {
            _statIcons = new Dictionary<string, Sprite>();
            foreach (var sp in Resources.LoadAll<Sprite>("Sprite Assets/urspriteassets"))
                _statIcons[sp.name] = sp;
        }
        _statIcons.TryGetValue(name, out var s);
        return s;
    }

    static Sprite XpSprite() => InfoServices.XpSprite();

    // Pin glyphs for the showcase toggle (card in / out of the showcase).
    static Sprite _pinOn, _pinOff;
    static bool _pinsLoaded;

    static void EnsurePins()
    {
        if (_pinsLoaded) return;
        // Marked as loaded before loading, so a missing sprite is cached as null and never
        // retried.
        _pinsLoaded = true;
        _pinOn = Resources.Load<Sprite>("UITK/pinned");
        _pinOff = Resources.Load<Sprite>("UITK/PinIT");
    }

    static Sprite PinOnSprite()
    {
        EnsurePins();
        return _pinOn;
    }

    static Sprite PinOffSprite()
    {
        EnsurePins();
        return _pinOff;
    }

    VisualElement ActIcon(Sprite sp, bool dim)
    {
        // A dimmed icon gets the off class, which the showcase pin uses for cards not in the
        // showcase.
        var img = NewUI.UITK.E("ic-act-img" + (dim ? " off" : ""));
        if (sp != null) img.style.backgroundImage = new StyleBackground(sp);
        return img;
    }

    Label IconActBtn(string classes, VisualElement icon, Action onClick)
    {
        var b = NewUI.UITK.Btn(classes, "", onClick);   // label stays empty; icon child below
        b.Add(icon);
        return b;
    }

    // Stat row: icon, a bar filled to value / MaxStatValue, then the number.
    VisualElement StatRow(string iconName, string kind, int value)
    {
        var row = NewUI.UITK.E("ic-stat");
        var iconWrap = NewUI.UITK.E("ic-stat-ic");
        var img = NewUI.UITK.E("ic-stat-img");
        var sp = StatSprite(iconName);
        if (sp != null)
        {
            img.style.backgroundImage = new StyleBackground(sp);
            img.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        iconWrap.Add(img);
        row.Add(iconWrap);
        var bar = NewUI.UITK.E("ic-stat-bar " + kind + " bar");
        var fill = NewUI.UITK.E("fill");
        // Example: 6 fills 66.7 %, any value of 9 or more fills the bar, and negative values clamp
        // to empty.
        fill.style.width = Length.Percent(Mathf.Clamp01(value / 9f) * 100f);
        bar.Add(fill);
        row.Add(bar);
        row.Add(NewUI.UITK.L("ic-stat-v", value.ToString()));
        return row;
    }

    VisualElement bioBlock; // splice target for resolved player names

    VisualElement BioBlock(Card c)
    {
        var b = c.Biography;
        // Player tokens become player links: a token carrying a name uses it; id-only tokens use
        // a cached name or a placeholder until the profile loads, then the block is rebuilt.
        var missing = new List<int>();   // ids whose name is still unknown
        string computed = BioPlayerRef.Replace(b,
            match =>
            {
                // Example: "player:42" with no cached name shows "…" and queues 42; with a name
                // suffix, the base64 part is decoded and shown at once. Quotes are stripped from
                // the name only inside the link attribute.
                int pid = int.Parse(match.Groups[1].Value);
                string nm;
                if (match.Groups[2].Success)
                    nm = PlayerNames.ForDisplay(BradaRio.Base64Decode(match.Groups[2].Value));
                else if (!bioPlayerNames.TryGetValue(pid, out nm)) { missing.Add(pid); nm = "…"; }
                return "<link=\"player:" + pid + ":" + nm.Replace("\"", "") + "\"><color=#FEAD01>" + nm + "</color></link>";
            });
        var block = Block(T._("Biography"), computed, true);
        NewUI.UITK.WireLinks(block);
        bioBlock = block;
        // HashSet.Add returns false for an id already loading, so each id has at most one load in
        // flight. On load, the name (or "#id" when it is empty) is cached, and the current bio
        // block is replaced by a fresh build at the same index if the view, the block's parent and
        // the card are unchanged.
        foreach (var pid in missing) if (bioPlayerPending.Add(pid))
        {
            var p = new Player(pid, "");
            InfoServices.LoadProfile(gameObject, p, () =>
            {
                bioPlayerPending.Remove(pid);
                bioPlayerNames[pid] = string.IsNullOrEmpty(p.Name) ? "#" + pid : PlayerNames.ForDisplay(p.Name);
                var node = bioBlock;
                if (this == null || node == null || node.parent == null || card != c) return;   // card changed meanwhile
                var at = node.parent; int i = at.IndexOf(node);
                at.RemoveAt(i); at.Insert(i, BioBlock(c));
            });
        }
        return block;
    }

    // Block: optional title + text (rich when asked or when it contains sprite markup).
    VisualElement Block(string title, string text, bool rich)
    {
        var b = NewUI.UITK.E("ic-block");
        if (!string.IsNullOrEmpty(title)) b.Add(NewUI.UITK.L("ttl", title));
        // A text containing sprite markup is rendered as rich text even when rich is false.
        if (rich || (text != null && text.Contains("<sprite")))
        { var t = NewUI.UITK.RichText("txt", text ?? "", 14); b.Add(t); }
        else b.Add(NewUI.UITK.L("txt", text ?? ""));
        return b;
    }

    // Block with an icon before the title.
    VisualElement IconBlock(Sprite icon, string title, string text, bool rich)
    {
        var b = Block(title, text, rich);
        var ttl = b.Q<Label>(null, "ttl");
        // Without an icon, or without a title label, the plain block is returned unchanged.
        if (icon == null || ttl == null) return b;
        b.Remove(ttl);
        var head = NewUI.UITK.E("ic-block-hd");
        head.Add(NewUI.UITK.ImgIcon("ic-block-ic", icon));
        head.Add(ttl);
        b.Insert(0, head);
        return b;
    }

    // Boost banner block: kind, multiplier, battle rules and the remaining time.
    VisualElement BoostBlock(CardBoost cB)
    {
        var box = NewUI.UITK.E("ic-block ic-boost");
        if (cB.BoostType == "clintz")
            box.Add(NewUI.UITK.CurrencyAmount(NewUI.UITK.Currency.Clintz, T._("Clintz boost!"), "ttl", 16f));
        else if (cB.BoostType == "bpoints")
            box.Add(NewUI.UITK.L("ttl", T._("Battle points boost!")));
        else box.Add(NewUI.UITK.L("ttl", T._("XP Boost!")));
        // Example: a multiplier of 2 with rules A and B reads "x2  IN A | B".
        string txt = "x" + cB.Multiplier + "  " + T._("IN") + " ";
        bool first = true;
        if (cB.Battlerules != null)
            foreach (var r in cB.Battlerules)
            {
                txt += (first ? "" : " | ") + r;
                first = false;
            }
        box.Add(NewUI.UITK.L("txt", txt));
        // The countdown appears only while the end time hasn't passed, and it recomputes the
        // remaining time on each tick.
        if (cB.EndTimestamp >= AcuteUtils.Timestamp)
        {
            long end = cB.EndTimestamp;
            var row = NewUI.UITK.E("fa-title-row");
            row.Add(NewUI.UITK.L("tiny t3", T._("Ends in")));
            row.Add(NewUI.UITK.Countdown(() => end - AcuteUtils.Timestamp, true));
            box.Add(row);
        }
        return box;
    }

    // Copies tab: one row per owned (level, state), highest level first; levels outside the
    // card's evolution range get a plain row.
    void RenderOwned()
    {
        AddOwnedLine();
        var cart = NewUI.UITK.E("ic-block");
        cart.Add(NewUI.UITK.L("ttl", T._("Copies") + " x" + BradaRio.GetCleanNumber(card.CollectionData.TotalOwned)));
        body.Add(cart);
        bool any = false;
        foreach (var state in RarityConfig.STATES)
        {
            // Certificate serials for this card, lowest first, handed out one per row.
            var certs = state.Equals("i") ? InfoServices.Player.ImmortalCertificates.ToList()
                : state.Equals("rp") ? InfoServices.Player.RampageCertificates.ToList()
                : new List<CardCertificate>();
            certs = certs.Where(c => c.CharacterID == card.ID).OrderBy(c => c.Serial).ToList();
            // Scans from max(LevelMax, 5) down to 1, so copies at levels above a low LevelMax
            // still get a stray row. Certificates are dealt one per in-range row in that order, so
            // the lowest serial goes to the highest-level row.
            for (int lvl = Mathf.Max(card.LevelMax, 5); lvl >= 1; lvl--)
            {
                int owned = card.CollectionData.GetOwnedForLevel(lvl, state);
                if (owned <= 0) continue;
                any = true;
                if (lvl < card.LevelMin || lvl > card.LevelMax)
                    body.Add(StrayOwnedRow(lvl, state, owned));
                else
                {
                    int serial = 0;
                    // Rows without a certificate left get serial 0; only states "i" and "rp" have
                    // certificate lists.
                    if (certs.Count > 0) { serial = certs[0].Serial; certs.RemoveAt(0); }
                    body.Add(OwnedRow(lvl, state, owned, serial));
                }
            }
        }
        if (!any) body.Add(NewUI.UITK.L("tiny t3", T._("You don't own this card.")));
    }

    VisualElement StrayOwnedRow(int lvl, string state, int owned)
    {
        // No actions on these rows, because their level lies outside the card's evolution range.
        var row = NewUI.UITK.E("ic-owned-row ic-ow-row");
        NewUI.UITKCards.FillOwnedCartouche(row, card, lvl, state, "x" + BradaRio.GetCleanNumber(owned), null);
        return row;
    }

    VisualElement OwnedRow(int lvl, string state, int owned, int serial)
    {
        var row = NewUI.UITK.E("ic-owned-row ic-ow-row");
        var cart = NewUI.UITKCards.FillOwnedCartouche(row, card, lvl, state, "x" + BradaRio.GetCleanNumber(owned), null);
        // A tap on the cartouche shows that row's level, state and serial on the card.
        if (cart != null) NewUI.UITK.OnClick(cart, () =>
        {
            SetLevelState(lvl, state);
            SetCardSerial(serial);
            RefreshCardVisual();
        });
        var actions = NewUI.UITK.E("ic-owned-actions ic-owned-acts");
        // Evolve only below max level, or for state 'i'.
        if (lvl < card.LevelMax || state == "i")
        if (InfoServices.Unlocked(PassFeature.Make_Evolution)) actions.Add(IconActBtn("btn sm round", ActIcon(XpSprite(), false), () =>
            OpenOwnedSection("evolve", lvl, state, serial)));
        actions.Add(IconActBtn("btn sm round", NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 16f), () =>
            OpenOwnedSection("sell", lvl, state, serial)));
        var ctype = ShowcaseItem.ITEM_TYPE.CARD;
        var item = new ShowcaseItem(ctype, card.ID, lvl, state, serial);
        // Read at render time; the toggle's reload re-renders the body, which rebuilds this button
        // with the new state.
        bool inShowcase = ShownItem(lvl, state, serial) != null;
        // Showcase pin: adding needs the feature unlocked, removing is always allowed.
        actions.Add(IconActBtn("btn sm round" + (inShowcase ? " primary" : ""), ActIcon(inShowcase ? PinOnSprite() : PinOffSprite(), !inShowcase), () =>
        {
            if (!inShowcase && !ClintCityPassView.RequireUnlocked(PassFeature.Pull)) return;
            ToggleShowcase(item, lvl, state);
        }));
        var topRow = row.Q(null, "ic-ow-top");
        // Actions go into the cartouche's top row when it has one, otherwise at the end of the
        // row.
        if (topRow != null) topRow.Add(actions); else row.Add(actions);
        var deck = NewUI.UITK.E("ic-ow-deck");
        AddDeckButton(deck, lvl, state, serial, owned);
        if (deck.childCount > 0) row.Add(deck);
        return row;
    }

    // The collection's deckbuilder while a deck is being edited, else null.
    static DeckbuilderUI EditingDeckbuilder()
    {
        var cv = InfoServices.CollectionView;
        var db = cv != null ? cv.DeckbuilderUI : null;
        return db != null && db.IsEditingDeck() ? db : null;
    }

    void AddDeckButton(VisualElement actions, int lvl, string state, int serial, int owned)
    {
        // Add is offered while the deck is below its limit for this card, level and state given
        // the owned copies; remove is offered while the copy is in the deck, and both can show.
        // The click fetches the deckbuilder again because editing may have ended. The press flags
        // are reset so the render is not deferred.
        var db = EditingDeckbuilder();
        if (db == null) return;
        var cic = new CardInCollection(card, lvl, state, serial);
        bool inDeck = db.IsCardContainedInSelectedDeck(cic);
        bool canAdd = !db.HasMaxCardInSelectedDeck(card.ID, lvl, state, owned);
        Action<bool> apply = add =>
        {
            var db2 = EditingDeckbuilder();
            if (db2 == null) return;
            if (add) db2.AddCardToSelectedDeck(card, lvl, state);
            else db2.RemoveCardFromSelectedDeck(new CardInCollection(card, lvl, state, serial));
            InfoServices.CollectionView.RefreshDeckAfterExternalEdit();
            bodyPressed = false; bodyRenderPending = false;
            if (showing) RenderBody();
        };
        if (canAdd) actions.Add(NewUI.UITK.Btn("btn sm ic-deck-btn primary", T._("Add to deck"), () => apply(true)));
        if (inDeck) actions.Add(NewUI.UITK.Btn("btn sm ic-deck-btn", T._("Remove from deck"), () => apply(false)));
    }

    void OpenOwnedSection(string kind, int lvl, string state, int serial = 0)
    {
        if (kind == "evolve")
            Telemetry.ScreenView("evo_screen");
        // Starting a section resets every section field, and the card display jumps to that row's
        // level and state.
        ownedSection = kind; secLevel = lvl; secState = state; secSerial = serial; secCopies = 1; secDevolve = false;
        secSellType = -1;   // first entry re-reads the availability gates
        secPriceText = null;
        secTargetText = "";
        secLot = false;
        currentLevel = lvl; currentState = state;   // show the card the section is about
        RefreshCardVisual();
        if (kind == "sell")
        {
            // Selling first asks for the next bank value refresh and for the card's bank price. If
            // the owned tab is still showing when the price arrives, the body re-renders, deferred
            // if a press is in progress.
            InfoServices.ClientParameters.CalculateNextBankValueRefresh();
            InfoServices.CardBankPrice(card, () => { if (showing && tab == "owned") RenderBodyWhenIdle(); });
        }
        RenderBody();
        scroll.scrollOffset = Vector2.zero;
    }

    void CloseOwnedSection()
    {
        // Leaving the section returns the owned tab to the copies list and scrolls it to the top.
        ownedSection = "";
        RenderBody();
        scroll.scrollOffset = Vector2.zero;
    }

    void RenderOwnedSection()
    {
        body.Add(NewUI.UITK.Btn("btn block sm", "‹ " + T._("Copies"), CloseOwnedSection));
        int owned = card.CollectionData.GetOwnedForLevel(secLevel, secState);
        body.Add(ownedSection == "evolve" ? EvolveSection(owned) : SellSection(owned));
    }

    // Qty stepper: "−" [x N / max] "+" + Max. `onChanged` refreshes dependent UI.
    VisualElement CopiesStepper(int max, Action onChanged, int min = 1)
    {
        var row = NewUI.UITK.E("ic-qty");
        // The labels are declared before paint so the closures can use them, and paint runs once
        // at the end to set the first text. Example: with max 5, min 1 and 5 copies, + and Max are
        // greyed; set(7) clamps to 5, finds no change and does nothing.
        Label val = null, minus = null, plus = null, maxBtn = null;
        Action paint = () =>
        {
            val.text = "x" + secCopies + " / " + max;
            minus.EnableInClassList("off", secCopies <= min);
            plus.EnableInClassList("off", secCopies >= max);
            maxBtn.EnableInClassList("off", secCopies >= max);
        };
        Action<int> set = v =>
        {
            int nv = Mathf.Clamp(v, min, max);
            if (nv == secCopies) return;
            secCopies = nv;
            paint();
            if (onChanged != null) onChanged();
        };
        minus = NewUI.UITK.Btn("qb fa", "\uF068", () => set(secCopies - 1));
        val = NewUI.UITK.L("qv komik", "");   // paint() sets the text
        plus = NewUI.UITK.Btn("qb fa", "\uF067", () => set(secCopies + 1));
        maxBtn = NewUI.UITK.Btn("qb qb-max", T._("Max"), () => set(max));
        row.Add(minus);
        row.Add(val);
        row.Add(plus);
        // The Max button is shown only when there is a range to pick from.
        if (max > min) row.Add(maxBtn);
        paint();
        return row;
    }

    VisualElement EvolveSection(int owned)
    {
        var box = NewUI.UITK.E("ic-block");
        // Devolve counts only for state "i". atEdge means the min level for devolve and the max
        // level otherwise, and it hides the apply button. The target stays in range: level 4 of
        // 1..5 evolves to 5 and devolves to 3.
        bool immortal = secState == "i";
        bool dev = secDevolve && immortal;   // devolve only for state 'i'
        bool atEdge = dev ? secLevel <= card.LevelMin : secLevel >= card.LevelMax;
        secCopies = Mathf.Clamp(secCopies, 1, owned);
        box.Add(NewUI.UITK.L("ttl", dev ? T._("Devolve") : T._("Level up")));
        int target = dev ? Mathf.Max(secLevel - 1, card.LevelMin) : Mathf.Min(secLevel + 1, card.LevelMax);
        // Stars before → after.
        var lvRow = NewUI.UITK.E("ic-evo-lv");
        lvRow.Add(NewUI.UITKCards.StarRow(card, secState, secLevel, "ic-ow-stars ic-evo-stars", "ic-ow-star"));
        lvRow.Add(NewUI.UITK.L("txt", "\uF061"));   // arrow-right
        lvRow.Add(NewUI.UITKCards.StarRow(card, secState, target, "ic-ow-stars ic-evo-stars", "ic-ow-star"));
        box.Add(lvRow);
        // The stepper re-renders the whole body, so the cost line follows the copy count.
        if (owned > 1) box.Add(CopiesStepper(owned, RenderBody, 1));
        int clintzCost = 0;
        if (atEdge) box.Add(NewUI.UITK.L("tiny t3", dev ? T._("Level min") : T._("Level max")));
        else if (immortal) box.Add(NewUI.UITK.L("tiny t3", T._("Free")));
        else
        {
            int needed = 0;
            // needed = the table entry for the next level × copies; an index error leaves it at 0.
            // The XP shown is the out value of EvoClintzCost, and clintzCost is what remains to
            // pay in clintz.
            try { needed = InfoServices.ClientParameters.EvoCostTable[secLevel + 1] * secCopies; } catch { }   // index errors → shows 0
            int missing = 0;
            clintzCost = InfoCardPresenter.EvoClintzCost(needed, InfoServices.Player.XPReserve.CurrentXP,
                InfoServices.ClientParameters.ClintzFor100CharacterXP, out missing);
            string cost = "\uF890 " + BradaRio.GetCleanNumber(missing) + " XP";
            if (clintzCost > 0)
            {
                // XP part + clintz remainder.
                cost += "  +  " + BradaRio.GetCleanNumber(clintzCost);
                box.Add(NewUI.UITK.CurrencySuffix(cost, "tiny t3", NewUI.UITK.Currency.Clintz, 14f));
            }
            else
                box.Add(NewUI.UITK.L("tiny t3", cost));
        }
        var acts = NewUI.UITK.E("ic-sec-row");
        acts.Add(NewUI.UITK.Btn("btn sm", T._("Cancel"), CloseOwnedSection));
        // Evolve/devolve toggle for state 'i'.
        if (immortal)
            acts.Add(NewUI.UITK.Btn("btn sm", "\uF021", () => { secDevolve = !secDevolve; RenderBody(); }));
        var apply = NewUI.UITK.Btn("btn sm primary", dev ? T._("Devolve") : T._("Level up"),
            () => { if (dev) DoDevolve(); else DoEvolve(clintzCost); });
        apply.EnableInClassList("off", atEdge);
        if (!atEdge) acts.Add(apply);
        box.Add(acts);
        return box;
    }

    void DoEvolve(int clintzCost)
    {
        // Level, state and copies are captured now, since the section can change before the server
        // replies.
        int level = secLevel;
        string state = secState;
        int copies = Mathf.Clamp(secCopies, 1, card.CollectionData.GetOwnedForLevel(level, state));
        Action doIt = () =>
        {
            // Preload the next level's picture so the swap after the server reply is instant.
            StageCardPrefab()?.PreloadPicture(Mathf.Min(level + 1, card.LevelMax));
            InfoServices.EvolveCard(card, level, state, copies, () =>
            {
                // The state is updated even if the sheet closed meanwhile; visuals change only
                // while it shows. Reaching the max level closes the section; otherwise the section
                // redraws for the next level.
                int newLevel = Mathf.Min(level + 1, card.LevelMax);
                InfoServices.Sfx(newLevel >= card.LevelMax ? "card_level_max" : "card_levelup");
                RefreshCollectionScreen();
                secLevel = newLevel; secCopies = 1;
                currentLevel = newLevel; currentState = state;
                if (!showing) return;
                Action finish = () =>
                {
                    if (!showing) return;
                    if (newLevel >= card.LevelMax) CloseOwnedSection();
                    else RenderBody();
                };
                // With the FX, the card swaps at its climax; without, right away.
                if (PlayEvolutionFX(() =>
                {
                    if (!showing) return;
                    var prefab = StageCardPrefab();
                    if (prefab != null) prefab.InstantNextPicture = true;
                    RefreshCardVisual();
                }, finish)) return;
                RefreshCardVisual();
                finish();
            }, () =>
            {
                if (showing) RenderBody();
            });
        };
        // A clintz cost asks for confirmation first; state "i" never does.
        if (clintzCost > 0 && state != "i")
            InfoServices.Popup(T._("Caution"), T._("Evolving will cost {0} clintz, continue?", clintzCost), () => doIt(), null);
        else doIt();
    }

    void DoDevolve()
    {
        int level = secLevel;
        string state = secState;
        int copies = Mathf.Clamp(secCopies, 1, card.CollectionData.GetOwnedForLevel(level, state));
        InfoServices.DevolveCard(card, level, state, copies, () =>
        {
            // Same flow as evolving, downward: the stage FX plays only with 3D active, and
            // reaching the min level closes the section.
            int newLevel = Mathf.Max(level - 1, card.LevelMin);
            InfoServices.Sfx(newLevel <= card.LevelMin ? "card_evolve_max" : "card_evolve");
            RefreshCollectionScreen();
            secLevel = newLevel; secCopies = 1;
            currentLevel = newLevel; currentState = state;
            if (!showing) return;
            RefreshCardVisual();
            if (threeDActive) InfoServices.PlayEvolveFX();
            if (newLevel <= card.LevelMin) { CloseOwnedSection(); return; }
            RenderBody();
        }, () =>
        {
            if (showing) RenderBody();
        });
    }

    // Sell form: sell type chips, optional lot toggle, copies stepper, price / target inputs
    // and the total.
    VisualElement SellSection(int owned)
    {
        var box = NewUI.UITK.E("ic-block");
        box.Add(NewUI.UITK.L("ttl", T._("Sell")));
        bool ile = secState == "i" || secState == "rp";
        // Public needs the feature and a non-legendary card. Private and negotiation both need
        // public, plus their own gate. The bank is closed to states "i" and "rp".
        bool canPublic = InfoServices.Unlocked(PassFeature.Show_Item) && card.Rarity != RarityConfig.RARITIES.legendary;
        bool canPrivate = canPublic && InfoServices.Unlocked(PassFeature.Private_Sale);
        bool canBank = !ile && InfoServices.Unlocked(PassFeature.Bank_Sale);
        bool canNegotiate = canPublic && InfoServices.NegotiationOpen;
        // The first entry picks public, else bank. A type whose gate is closed falls back the same
        // way, or to −1 when neither is open. For example, with public and bank both locked, −1
        // becomes 2, then −1, and only the note is shown.
        if (secSellType < 0) secSellType = canPublic ? 0 : 2;
        if ((secSellType == 0 && !canPublic) || (secSellType == 1 && !canPrivate)
            || (secSellType == 2 && !canBank) || (secSellType == SellNegotiate && !canNegotiate))
            secSellType = canPublic ? 0 : canBank ? 2 : -1;
        if (secSellType < 0)
        {
            box.Add(NewUI.UITK.L("tiny t3", T._("No offer for this card.")));
            return box;
        }

        var types = NewUI.UITK.E("ic-sec-row");
        if (canNegotiate) types.AddToClassList("ic-sell-types");
        if (canPublic) types.Add(SellTypeChip(0, T._("Public")));
        if (canNegotiate) types.Add(SellTypeChip(SellNegotiate, T._("To negotiate")));
        if (canPrivate) types.Add(SellTypeChip(1, T._("Private")));
        if (canBank) types.Add(SellTypeChip(2, T._("To Kate")));
        box.Add(types);

        // A lot needs lots open, a state other than "i"/"rp", a non-bank type and at least
        // MinLotCopies owned.
        bool lotAllowed = InfoServices.LotsOpen && !ile && secSellType != 2 && owned >= InfoServices.MinLotCopies;
        bool lot = lotAllowed && secLot;
        if (lotAllowed)
        {
            var lotRow = NewUI.UITK.E(lot ? "rar-row on ic-lot-row" : "rar-row ic-lot-row");
            lotRow.Add(NewUI.UITK.L("check-box", "\uF00C"));
            lotRow.Add(NewUI.UITK.L("rar-name", T._("As one lot, bought whole")));
            NewUI.UITK.OnClick(lotRow, () =>
            {
                // Switch the price between per-card and whole-lot.
                long price = ParsePrice(secPriceText);
                int n = Mathf.Max(InfoServices.MinLotCopies, secCopies);
                if (secPriceText != null && price > 0)
                    secPriceText = BradaRio.GetCleanNumber(secLot ? price / n : price * n);
                if (!secLot) secCopies = n;
                secLot = !secLot;
                RenderBody();
            });
            box.Add(lotRow);
        }

        // single: "i"/"rp" copies outside bank sales go one certificate at a time. Example: 40
        // owned as a lot allows 2..40; 2000 owned outside a lot allows 1..1000.
        bool single = ile && secSellType != 2;
        int minCopies = lot ? InfoServices.MinLotCopies : 1;
        int maxCopies = single ? 1 : Mathf.Min(owned, lot ? InfoServices.MaxLotCopies : MaxSellPerCall);
        secCopies = Mathf.Clamp(secCopies, minCopies, maxCopies);
        long bankPrice = card.BankData != null ? card.BankData.GetPriceForState(secState) : 0L;
        Label totalLbl = null;
        bool levelShown = ShownItem(secLevel, secState, secSerial) != null;
        var showcaseWarn = NewUI.UITK.L("tiny t3 ic-sell-showcase", T._("It will leave your showcase."));
        Action refreshWarn = () =>
            showcaseWarn.style.display = levelShown && (secSerial > 0 || secCopies >= owned) ? DisplayStyle.Flex : DisplayStyle.None;
        refreshWarn();
        // Example: a lot priced 1000 with 4 copies reads 250 each; otherwise 300 × 3 copies totals
        // 900, with the bank price used for bank sales.
        Func<string> totalText = () => lot
            ? T._("Price of the whole lot, i.e. {0} Clintz each", BradaRio.GetCleanNumber(ParsePrice(secPriceText) / Mathf.Max(1, secCopies)))
            : T._("Total") + ": " + BradaRio.GetCleanNumber((secSellType == 2 ? bankPrice : ParsePrice(secPriceText)) * secCopies);
        Action refreshTotal = () =>
        {
            if (totalLbl != null) totalLbl.text = totalText();
        };
        TextField priceField = null;
        // Copies the last price was set for, so a lot price can be rescaled when the count
        // changes.
        int pricedCopies = secCopies;
        Action onCopies = () =>
        {
            // A lot price scales with the number of copies in it.
            if (lot && secPriceText != null && pricedCopies > 0)
            {
                long price = ParsePrice(secPriceText);
                if (price > 0)
                {
                    // Example: 600 for 2 copies moved to 3 gives 600 / 2 × 3 = 900; the per-copy
                    // division is integer division.
                    secPriceText = BradaRio.GetCleanNumber(price / pricedCopies * secCopies);
                    if (priceField != null) priceField.SetValueWithoutNotify(secPriceText);
                }
            }
            pricedCopies = secCopies;
            refreshTotal();
            refreshWarn();
        };
        // The stepper is hidden when only one count is possible, except for a lot.
        if (maxCopies > minCopies || lot) box.Add(CopiesStepper(maxCopies, onCopies, minCopies));
        box.Add(showcaseWarn);

        if (secSellType == SellNegotiate)
            box.Add(NewUI.UITK.L("tiny t3", T._("Public sell to negotiate, with no price")));
        else if (secSellType == 2)
        {
            box.Add(NewUI.UITK.CurrencySuffix(T._("Price") + ": " + BradaRio.GetCleanNumber(bankPrice), "txt", NewUI.UITK.Currency.Clintz, 14f));
            var total = NewUI.UITK.CurrencySuffix(totalText(), "tiny t3", NewUI.UITK.Currency.Clintz, 14f);
            totalLbl = total.Q<Label>();
            box.Add(total);
        }
        else
        {
            // The default is the market price for this state, or the bank price when the market
            // has none.
            if (secPriceText == null)
            {
                long market = card.MarketData != null ? card.MarketData.GetPriceForState(secState) : 0L;
                secPriceText = BradaRio.GetCleanNumber(market > 0 ? market : bankPrice);
            }
            var priceRow = NewUI.UITK.E("ic-sec-row");
            priceRow.Add(NewUI.UITK.L("tiny t3", T._("Price")));
            var priceWrap = NewUI.UITK.E("search gp-input ic-sec-input");
            priceField = new TextField { value = secPriceText };
            priceField.RegisterValueChangedCallback(e =>
            {
                secPriceText = e.newValue;
                refreshTotal();
            });
            // Enter in either field submits the sale the same way as the Sell button.
            TextFieldSubmit.SubmitOnEnter(priceField, DoSell);
            priceField.selectAllOnFocus = true;
            // Selection is redone 30 ms after focus, so it is not lost to the click that gave the
            // focus.
            priceField.RegisterCallback<FocusInEvent>(_ => NewUI.UITK.Once(priceField, () => priceField.SelectAll(), 30));
            priceWrap.Add(priceField);
            // Price steps of a tenth of the price, at least PriceStep.
            Action<int> stepPrice = dir =>
            {
                long price = ParsePrice(secPriceText);
                // Example: 5000 steps by 500, while 600 steps by 100; the result never drops below
                // 0.
                long step = Math.Max(PriceStep, price / 10);
                price = Math.Max(0L, price + dir * step);
                secPriceText = BradaRio.GetCleanNumber(price);
                priceField.SetValueWithoutNotify(secPriceText);
                refreshTotal();
            };
            priceRow.Add(NewUI.UITK.Btn("qb fa", "\uF068", () => stepPrice(-1)));
            priceRow.Add(priceWrap);
            priceRow.Add(NewUI.UITK.Btn("qb fa", "\uF067", () => stepPrice(1)));
            box.Add(priceRow);
            if (secSellType == 1)
            {
                var targetRow = NewUI.UITK.E("ic-sec-row");
                targetRow.Add(NewUI.UITK.L("tiny t3", T._("To")));
                var targetWrap = NewUI.UITK.E("search gp-input ic-sec-input");
                var targetField = new TextField { value = secTargetText };
                targetField.RegisterValueChangedCallback(e => secTargetText = e.newValue);
                TextFieldSubmit.SubmitOnEnter(targetField, DoSell);
                targetWrap.Add(targetField);
                targetRow.Add(targetWrap);
                box.Add(targetRow);
            }
            VisualElement total = lot
                ? NewUI.UITK.L("tiny t3", totalText())
                : NewUI.UITK.CurrencySuffix(totalText(), "tiny t3", NewUI.UITK.Currency.Clintz, 14f);
            // The lot total is a bare Label; the currency version wraps one, which Q finds.
            totalLbl = total as Label ?? total.Q<Label>();
            box.Add(total);
        }

        var acts = NewUI.UITK.E("ic-sec-row");
        acts.Add(NewUI.UITK.Btn("btn sm", T._("Cancel"), CloseOwnedSection));
        acts.Add(NewUI.UITK.Btn("btn sm primary", T._("Sell"), DoSell));
        box.Add(acts);
        return box;
    }

    // Digits only; anything unparsable is 0.
    static long ParsePrice(string s)
    {
        // Example: "1 200 Clintz" keeps the digits and gives 1200; text with no digits, or too
        // long for a long, gives 0.
        if (string.IsNullOrEmpty(s)) return 0L;
        var digits = new StringBuilder(s.Length);
        foreach (char ch in s)
            if (char.IsDigit(ch)) digits.Append(ch);
        if (digits.Length <= 0 || !long.TryParse(digits.ToString(), out long value)) return 0L;
        return value;
    }

    // Warning appended when the unit price is below half the usual market price.
    string LowPriceWarning(string state, long price)
    {
        long usual = card.UsualSalePrices != null ? card.UsualSalePrices.GetPriceForState(state) : 0L;
        // Example: usually 1000, a price of 400 warns and 500 does not. No warning is given
        // without a usual price or a positive price.
        if (usual <= 0 || price <= 0 || price * 2 >= usual) return "";
        return "\n\n" + T._("Your price is less than half of what it usually sells for on the Market (usually sells for {0} Clintz).",
            BradaRio.GetCleanNumber(usual));
    }

    Label SellTypeChip(int type, string label)
    {
        // Re-renders only when the type actually changes; the act class marks the chip chosen when
        // it was built.
        return NewUI.UITK.Btn("chip" + (secSellType == type ? " act" : ""), label, () =>
        {
            if (secSellType != type)
            {
                secSellType = type;
                RenderBody();
            }
        });
    }

    void DoSellLotOrNegotiable(int level, string state, bool ile, bool lot, long price, Action onSold)
    {
        bool negotiate = secSellType == SellNegotiate;
        bool priv = secSellType == 1;
        int ownedHere = card.CollectionData.GetOwnedForLevel(level, state);
        // Copies are re-clamped to what is owned now and to the lot or per-call cap.
        int copies = Mathf.Clamp(secCopies, 1, Mathf.Min(ownedHere, lot ? InfoServices.MaxLotCopies : MaxSellPerCall));
        if (lot && copies < InfoServices.MinLotCopies)
        {
            InfoServices.Popup(T._("Error"), T._("A lot holds at least {0} copies.", InfoServices.MinLotCopies));
            return;
        }
        if (priv && string.IsNullOrEmpty(secTargetText))
        {
            InfoServices.Popup(T._("Error"), T._("Sell to {0}", "?"));
            return;
        }
        // A negotiation has no price; every other path needs a positive one.
        if (!negotiate && price <= 0) return;
        string target = secTargetText;
        if (negotiate)
        {
            string msg = T._("Put x{0} {1} level {2} to negotiate in the public market?", ile ? 1 : copies, card.Name, level);
            if (lot) msg += "\n\n" + T._("As one lot, bought whole");
            if (!ile)
            {
                InfoServices.Popup(T._("Sell to public"), msg,
                    () => InfoServices.SellCard(card, level, state, copies, 0L, onSold, -1, lot, true), null);
                return;
            }
            // Numbered editions list this card's certificates, and the chosen serial is listed
            // alone, with no price and no lot.
            var certs = state == "i" ? InfoServices.Player.ImmortalCertificates : InfoServices.Player.RampageCertificates;
            if (certs == null) return;
            var options = new Dictionary<string, Sprite>();
            var serials = new List<int>();
            foreach (var cert in certs)
            {
                if (cert.CharacterID != card.ID) continue;
                options.Add(state == "i" ? T._("Sell ILE #{0}", cert.Serial) : T._("Sell Rampage #{0}", cert.Serial), null);
                serials.Add(cert.Serial);
            }
            if (options.Count < 1) return;
            InfoServices.Selector.ShowOptions(options, 0, pos =>
            {
                int serial = serials[pos];
                InfoServices.Popup(T._("Sell to public"), msg,
                    () => InfoServices.SellCard(card, level, state, 1, 0L, onSold, serial, false, true), null);
            });
            return;
        }
        // The warning compares the unit price: a lot of 4 for 1000 is checked as 250.
        string warning = LowPriceWarning(state, price / copies);
        if (priv)
        {
            InfoServices.Popup(T._("Sell to {0}", target),
                T._("Sell a lot of x{0} {1} level {2} for {3} in total to {4}?", copies, card.Name, level, BradaRio.GetCleanNumber(price), target) + warning,
                () => InfoServices.SellCardToTarget(card, level, state, copies, price, target, onSold, -1, true), null);
            return;
        }
        InfoServices.Popup(T._("Sell to public"),
            T._("Put a lot of x{0} {1} level {2} for {3} in total in the public market?", copies, card.Name, level, BradaRio.GetCleanNumber(price)) + warning,
            () => InfoServices.SellCard(card, level, state, copies, price, onSold, -1, true, false), null);
    }

    void DoSell()
    {
        // Routes in order: a lot or negotiation, then bank, then public or private. Each path
        // confirms with a popup before calling the market.
        int level = secLevel;
        string state = secState;
        bool ile = state == "i" || state == "rp";
        int copies = Mathf.Clamp(secCopies, 1, Mathf.Min(card.CollectionData.GetOwnedForLevel(level, state), MaxSellPerCall));
        long price = ParsePrice(secPriceText);
        // After a sale, the head and tabs reflect the new count and the section closes; if the
        // sheet closed meanwhile, only the section is reset.
        Action onSold = () =>
        {
            InfoServices.Sfx("card_sell");
            RefreshCollectionScreen();
            if (showing) { RefreshSiteHead(); RenderTabs(); CloseOwnedSection(); }
            else ownedSection = "";
        };
        // The same lot conditions as in SellSection, except the owned-count minimum, which the lot
        // path checks as a copy count.
        bool asLot = InfoServices.LotsOpen && secLot && !ile && secSellType != 2;
        if (asLot || secSellType == SellNegotiate)
        {
            DoSellLotOrNegotiable(level, state, ile, asLot, price, onSold);
            return;
        }
        if (secSellType == 2)
        {
            if (ile)
            {
                InfoServices.Popup(T._("Error"), state == "i"
                    ? T._("You can't sell Immortal Legacy Edition cards to {0}", "Kate")
                    : T._("You can't sell Rampage Edition cards to {0}", "Kate"));
                return;
            }
            long bankPrice = card.BankData != null ? card.BankData.GetPriceForState(state) : 0L;
            InfoServices.Popup(T._("Sell to kate"),
                T._("Sell x{0} {1} level {2} for {3} to Kate?", copies, card.Name, level, BradaRio.GetCleanNumber(bankPrice * copies)),
                () => InfoServices.SellCardToBank(card, level, state, copies, onSold), null);
            return;
        }
        // Any other type value ends here without selling.
        if (secSellType != 0 && secSellType != 1) return;
        bool priv = secSellType == 1;
        if (priv && string.IsNullOrEmpty(secTargetText))
        {
            InfoServices.Popup(T._("Error"), T._("Sell to {0}", "?"));
            return;
        }
        if (price <= 0) return;
        // Numbered editions pick a certificate in a selector, and each sale is one copy at the
        // price given per card.
        if (ile)
        {
            // Numbered editions are sold one certificate at a time.
            var certs = state == "i" ? InfoServices.Player.ImmortalCertificates : InfoServices.Player.RampageCertificates;
            if (certs == null) return;
            var options = new Dictionary<string, Sprite>();
            var serials = new List<int>();
            foreach (var cert in certs)
            {
                if (cert.CharacterID != card.ID) continue;
                options.Add(state == "i" ? T._("Sell ILE #{0}", cert.Serial) : T._("Sell Rampage #{0}", cert.Serial), null);
                serials.Add(cert.Serial);
            }
            if (options.Count < 1) return;
            InfoServices.Selector.ShowOptions(options, 0, pos =>
            {
                int serial = serials[pos];
                string question = state == "i"
                    ? (priv
                        ? T._("Are you really sure you want to sell your {0} Immortal Legacy Edition #{1} at level {2} for {3} to {4}?", card.Name, serial, level, BradaRio.GetCleanNumber(price), secTargetText)
                        : T._("Are you really sure you want to sell your {0} Immortal Legacy Edition #{1} at level {2} for {3} in the public market?", card.Name, serial, level, BradaRio.GetCleanNumber(price)))
                    : (priv
                        ? T._("Are you really sure you want to sell your {0} Rampage Edition #{1} at level {2} for {3} to {4}?", card.Name, serial, level, BradaRio.GetCleanNumber(price), secTargetText)
                        : T._("Are you really sure you want to sell your {0} Rampage Edition #{1} at level {2} for {3} in the public market?", card.Name, serial, level, BradaRio.GetCleanNumber(price)));
                InfoServices.Popup(T._("Sell to public"), question + LowPriceWarning(state, price), () =>
                {
                    if (priv) InfoServices.SellCardToTarget(card, level, state, 1, price, secTargetText, onSold, serial, false);
                    else InfoServices.SellCard(card, level, state, 1, price, onSold, serial, false, false);
                }, null);
            });
            return;
        }
        // A private sale sends the per-card price and copies to the named player.
        if (priv)
        {
            InfoServices.Popup(T._("Sell to {0}", secTargetText),
                T._("Sell x{0} {1} level {2} for {3} per card to {4}?", copies, card.Name, level, BradaRio.GetCleanNumber(price), secTargetText) + LowPriceWarning(state, price),
                () => InfoServices.SellCardToTarget(card, level, state, copies, price, secTargetText, onSold, -1, false), null);
            return;
        }
        InfoServices.Popup(T._("Sell to public"),
            T._("Put x{0} {1} level {2} for {3} per card in the public market?", copies, card.Name, level, BradaRio.GetCleanNumber(price)) + LowPriceWarning(state, price),
            () => InfoServices.SellCard(card, level, state, copies, price, onSold, -1, false, false), null);
    }

    void ToggleShowcase(ShowcaseItem item, int lvl, string state)
    {
        // The edition name only feeds the success message.
        string edition = RarityConfig.GetStateName(card.Rarity, state, card.IsMeteora, card.IsLeader, card.IsOculus, card.IsNoel, card.IsMiss);
        int itemSerial = 0;
        if (item.ItemData.TryGetValue("serial", out var raw) && raw != null)
            int.TryParse(raw.ToString(), out itemSerial);
        Action<List<ShowcaseItem>> reload = s =>
        {
            showcase = s ?? new List<ShowcaseItem>();
            if (showing) RenderBody();
        };
        // A showcase entry already present is removed; otherwise the item is added. Either way the
        // showcase is reloaded and the body redrawn.
        var shown = ShownItem(lvl, state, itemSerial);
        if (shown != null)
        {
            InfoServices.RemoveFromShowcase(shown, () =>
            {
                InfoServices.Popup(T._("Success!"), T._("{0} level {1} edition {2} succesfully removed from your showcase", card.Name, lvl, edition));
                InfoServices.GetShowcase(reload);
            });
            return;
        }
        InfoServices.AddToShowcase(item, () =>
        {
            InfoServices.Popup(T._("Success!"), T._("{0} level {1} edition {2} succesfully added to your showcase", card.Name, lvl, edition));
            InfoServices.GetShowcase(reload);
        });
    }

    // The showcase entry for this card at (lvl, state[, serial]), or null.
    ShowcaseItem ShownItem(int lvl, string state, int serial)
    {
        // Serial 0 matches through ShowcaseItem equality on type, id, level and state. A positive
        // serial compares the stored fields, with idType defaulting to "1" and serial to "0".
        if (serial <= 0)
            return showcase.Find(s => s.Equals(new ShowcaseItem(ShowcaseItem.ITEM_TYPE.CARD, card.ID, lvl, state, 0)));
        return showcase.Find(s =>
            s.ItemData != null
            && ItemField(s, "idType", "1") == ((int)ShowcaseItem.ITEM_TYPE.CARD).ToString()
            && ItemField(s, "id", "") == card.ID.ToString()
            && ItemField(s, "state", "") == (state ?? "")
            && ItemField(s, "serial", "0") == serial.ToString());
    }

    static string ItemField(ShowcaseItem s, string key, string fallback)
    {
        // A missing or null key yields the fallback, so a partial entry compares as its defaults.
        if (!s.ItemData.TryGetValue(key, out var value) || value == null) return fallback;
        return value.ToString();
    }

    void RefreshCollectionScreen()
    {
        InfoServices.RefreshCollectionCard(card.ID);
    }

    void RenderMarket()
    {
        // Classic market layout: the reply replaces the whole body, placeholder included.
        if (!InfoServices.Unlocked(PassFeature.Show_Item) || card.Rarity == RarityConfig.RARITIES.legendary)
        {
            body.Add(NewUI.UITK.L("tiny t3", T._("No offer for this card.")));
            return;
        }
        body.Add(NewUI.UITK.L("tiny t3", "…"));
        var holder = NewUI.UITK.E(null);
        body.Add(holder);
        var requested = card;
        InfoServices.LoadOffers(card, offers =>
        {
            if (!showing || card != requested) return;
            body.Clear();
            var list = NewUI.UITK.E(null);
            body.Add(list);
            if (offers == null || offers.Count == 0)
                list.Add(NewUI.UITK.L("tiny t3", T._("No offer for this card.")));
            else
                foreach (var o in offers) list.Add(OfferRow(o));
            body.Add(NewUI.UITK.Btn("btn go block sm", T._("See all offers") + " ›", () =>
            {
                if (InfoServices.SalesReady)
                {
                    var c = card; Hide(); InfoServices.ShowSales(c);
                }
            }));
        }, 0, 8);
    }

    VisualElement OfferRow(MarketOffer o)
    {
        // Buying refreshes the market view's copy of this card and re-renders the body if the
        // sheet still shows.
        var row = MarketView.BuildOfferRow(o, () =>
        {
            InfoServices.BuyOffer(o, () =>
            {
                InfoServices.RefreshMarketCard(o.Card.ID);
                if (showing) RenderBody();
            }, gameObject);
        });
        row.AddToClassList("ic-offer-row");
        var who = row.Q(null, "who");
        // Tapping the seller area shows the offer's level and state on the card.
        if (who != null)
            NewUI.UITK.OnClick(who, () =>
            {
                SetLevelState(o.Level, o.State);
                RefreshCardVisual();
            });
        return row;
    }

    #endregion

    #region Ports

    /// <summary>
    /// Data port handed to the presenter in Awake.
    /// </summary>
    sealed class InfoCardData : IInfoCardData
    {
        public void LoadCardData(Card c, Action done)
        {
            c.LoadCardData(done);
        }

        public void GetShowcase(Action<List<ShowcaseItem>> done)
        {
            ShowcaseHandler.GetShowcase(done, 0, false, null);
        }

        public void PlaySfx(string name)
        {
            SoundMng.Instance.PlaySFX(name, 1f);
        }
    }

    /// <summary>
    /// Host port that lets the presenter read whether the view is showing.
    /// </summary>
    sealed class InfoCardHost : IInfoCardHost
    {
        readonly InfoCardUITKView view;

        public InfoCardHost(InfoCardUITKView view)
        {
            this.view = view;
        }

        public bool Showing => view.showing;
    }

    // The game services this view talks to.
    static class InfoServices
    {
        /// <summary>
        /// Bounds on a lot's size, used by the stepper and checked again before listing.
        /// </summary>
        public const int MinLotCopies = 2;
        public const int MaxLotCopies = 10000;

        public static void Popup(string title, string text, bool force = false)
        {
            GenericPopupView.Instance.Show(title, text, force);
        }

        public static void Popup(string title, string text, Action yes, Action no, bool force = false)
        {
            GenericPopupView.Instance.Show(title, text, yes, no, force);
        }

        public static void Popup(string title, string text, Action yes, Action no, string yesText, string noText, bool force = false)
        {
            GenericPopupView.Instance.Show(title, text, yes, no, yesText, noText, force);
        }

        /// <summary>
        /// The stage that renders the 3D card; several callers treat null as "no 3D available".
        /// </summary>
        public static InfoCardView Stage => InfoCardView.Instance;

        public static void Sfx(string name)
        {
            SoundMng.Instance.PlaySFX(name, 1f);
        }

        public static void ShowClan(Clan clan)
        {
            ClanPopupUITKView.Instance.ShowClan(clan);
        }

        public static Sprite ClanSpriteLow(Clan clan)
        {
            // These return null while the clan manager is missing, so callers hide the art.
            if (ClansMng.Instance == null) return null;
            return ClansMng.Instance.GetClanSpriteLow(clan, false);
        }

        public static Sprite ClanBackground(Clan clan)
        {
            if (ClansMng.Instance == null) return null;
            return ClansMng.Instance.GetClanBackground(clan);
        }

        public static Dictionary<int, CardBoost> CardsBoosts => CardsDB.Instance.CardsBoosts;

        public static void CardBankPrice(Card card, Action done)
        {
            CardsDB.Instance.CardBankPrice(card, done);
        }

        public static Sprite XpSprite()
        {
            if (HomeScene.Instance == null || HomeScene.Instance.TopBar == null) return null;
            return HomeScene.Instance.TopBar.IconXp;
        }

        public static void LoadProfile(GameObject caller, Player p, Action done)
        {
            PlayerMng.Instance.LoadProfile(caller, p, done);
        }

        public static Player Player => PlayerMng.Instance.Player;

        public static ClientParams ClientParameters => GameMng.Instance.ClientParameters;

        public static CollectionView CollectionView => HomeScene.Instance != null ? HomeScene.Instance.CollectionView : null;

        public static GenericSelectorPopup Selector => GenericSelectorPopup.Instance;

        public static bool Unlocked(PassFeature f)
        {
            return ClintCityPassView.Instance.IsFeatureUnlocked(f);
        }

        public static void EvolveCard(Card c, int level, string state, int quantity, Action done, Action failed)
        {
            CollectionHandler.EvolveCard(c, level, state, quantity, done, failed);
        }

        public static void DevolveCard(Card c, int level, string state, int quantity, Action done, Action failed)
        {
            CollectionHandler.DevolveCard(c, level, state, quantity, done, failed);
        }

        public static void PlayEvolveFX()
        {
            if (InfoCardView.Instance != null) InfoCardView.Instance.PlayEvolveFXForUITK();
        }

        public static bool LotsOpen => MarketHandler.LotsOpen;

        public static bool NegotiationOpen => MarketHandler.NegotiationOpen;

        public static void SellCard(Card card, int level, string state, int quantity, long price, Action done,
            int serial = -1, bool asLot = false, bool negotiable = false)
        {
            MarketHandler.SellCard(card, level, state, quantity, price, done, serial, asLot, negotiable);
        }

        public static void SellCardToTarget(Card card, int level, string state, int quantity, long price, string target,
            Action done, int serial = -1, bool asLot = false)
        {
            MarketHandler.SellCardToTarget(card, level, state, quantity, price, target, done, serial, asLot);
        }

        public static void SellCardToBank(Card card, int level, string state, int quantity, Action done)
        {
            MarketHandler.SellCardToBank(card, level, state, quantity, done);
        }

        public static void GetShowcase(Action<List<ShowcaseItem>> done)
        {
            ShowcaseHandler.GetShowcase(done, 0, false, null);
        }

        public static void AddToShowcase(ShowcaseItem item, Action done)
        {
            ShowcaseHandler.AddToShowcase(item, done);
        }

        public static void RemoveFromShowcase(ShowcaseItem item, Action done)
        {
            ShowcaseHandler.RemoveFromShowcase(item, done);
        }

        public static void RefreshCollectionCard(int cardId)
        {
            // Only a collection view that is active and enabled is refreshed.
            if (HomeScene.Instance != null && HomeScene.Instance.CollectionView != null && HomeScene.Instance.CollectionView.isActiveAndEnabled)
                HomeScene.Instance.CollectionView.RefreshCardsWithID(cardId);
        }

        public static long LoadOffers(Card card, Action<List<MarketOffer>> done, int page, int max)
        {
            return MarketHandler.LoadOffers(card, done, page, max, "all", "all", false);
        }

        public static void BuyOffer(MarketOffer offer, Action done, GameObject buyPrefab)
        {
            MarketHandler.BuyOffer(offer, done, buyPrefab, null, "slotmachine_bet_plus");
        }

        /// <summary>
        /// The "See all offers" buttons check this before hiding the sheet.
        /// </summary>
        public static bool SalesReady => SalesPopupUITKView.Instance != null;

        public static void ShowSales(Card card)
        {
            SalesPopupUITKView.Instance.Show(card);
        }

        public static void RefreshMarketCard(int cardId)
        {
            if (HomeScene.Instance != null && HomeScene.Instance.MarketView != null && HomeScene.Instance.MarketView.isActiveAndEnabled)
            {
                HomeScene.Instance.MarketView.RefreshCardsWithID(cardId);
                HomeScene.Instance.MarketView.RefreshMoney();
            }
        }
    }

    #endregion
}
