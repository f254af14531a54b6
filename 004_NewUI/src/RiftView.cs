/*
 * Builds and drives the Rift hub screen in UI Toolkit: a header with a skill-points tile, a hero
 * info panel that can switch to an inline skill tree, ranking and intro bottom sheets, and a
 * pannable, zoomable skill-tree graph drawn with Painter2D. OnEnable calls ShowRiftUITK. That
 * builds the element tree once per live root, hides the legacy uGUI content, then chains
 * LoadCurrentRift and GetRiftPlayer before refreshing stats and skills. Play, back, reset and
 * ranking flows go through a lazily created RiftHubPresenter, fed by the nested HubData and
 * HubNavigation adapters, and its Changed flags call back into the matching refresh. The graph
 * state (gTx, gTy, gScale, selectedSkillID, hiddenBranches, links) is shared by the pointer
 * handlers, the layout pass in RefreshSkillsUITK and the draw callbacks. A 33 ms scheduled Tick
 * advances animT and repaints the lines and pulsing stations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens.RiftHub;

public class RiftView : MonoBehaviour, IRiftViewCompositionHost
{
    // ---------------------------------------------------------------------
    // Intro overlay (UITK): why the Rift draws from your own collection and
    // how your skills shape it, with a learn-more link. Plays once per player
    // on the first open, then replays from the info button.
    // ---------------------------------------------------------------------

    const string IntroGlyph = "\uF5FD";   // fa-dungeon
    /// <summary>
    /// Text of the info button built in BuildActions; ArrangeHero later finds that button by its
    /// fas class and moves it into the header's right cluster.
    /// </summary>
    const string InfoGlyph = "\uF05A";    // fa-circle-info

    /// <summary>
    /// Set once by BuildIntroOverlay; OpenIntroUITK and CloseIntroUITK test introPanel for null, so
    /// both do nothing before the hub is built.
    /// </summary>
    VisualElement introRoot, introScrim, introPanel;

    /// <summary>
    /// Keyed by player ID, so each account on the device gets its own seen flag; the getter
    /// dereferences PlayerMng.Instance.Player, which is why both callers check it for null first.
    /// </summary>
    static string IntroSeenKey => "RIFT_INTRO_SEEN_" + PlayerMng.Instance.Player.ID;

    /// <summary>
    /// Builds the intro sheet closed. The scrim, the close button, the Let's go button and a swipe
    /// on the body all end in CloseIntroUITK. It appends to riftRoot, so it must run after
    /// BuildRiftUITK has set that root.
    /// </summary>
    void BuildIntroOverlay()
    {
        introRoot = NewUI.UITK.E("rift-rank-root gp-root rift-intro-root");
        // While closed, the root ignores picking so pointer events reach the graph and hub
        // underneath; OpenIntroUITK switches it to Position.
        introRoot.pickingMode = PickingMode.Ignore;
        introScrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(introScrim, CloseIntroUITK);
        introRoot.Add(introScrim);

        introPanel = NewUI.UITK.E("sheet gp-sheet rift-rank-sheet rift-intro-sheet");
        introPanel.Add(NewUI.UITK.E("grab"));

        VisualElement head = NewUI.UITK.E("sh-head");
        head.Add(NewUI.UITK.L("h3 komik", T._("The Rift")));
        head.Add(NewUI.UITK.CloseBtn(CloseIntroUITK));
        introPanel.Add(head);

        ScrollView body = NewUI.UITK.SheetScroll("rift-intro-content");
        VisualElement content = body.contentContainer;
        VisualElement main = NewUI.UITK.E("rift-intro-main");
        VisualElement glyph = NewUI.UITK.E("rift-intro-glyph");
        glyph.Add(NewUI.UITK.L("fas rift-intro-glyph-ic", IntroGlyph));
        main.Add(glyph);
        VisualElement copy = NewUI.UITK.E("rift-intro-copy");
        main.Add(copy);
        content.Add(main);
        copy.Add(NewUI.UITK.L("rift-intro-title komik", T._("Your collection is your deck")));
        copy.Add(NewUI.UITK.L("rift-intro-text", T._("Every card you draw in the Rift comes from your own collection: the more characters you own, the further you can go.")));
        copy.Add(NewUI.UITK.L("rift-intro-text muted", T._("Your skills decide how many of them you can draw and which rarities.")));
        VisualElement play = NewUI.UITK.E("rift-play komik rift-intro-cta");
        play.Add(NewUI.UITK.L(null, T._("Let's go")));
        NewUI.UITK.OnClick(play, CloseIntroUITK);
        NewUI.UITK.ApplyGoldRelief(play);
        copy.Add(play);
        copy.Add(NewUI.UITK.Btn("rift-intro-more muted", T._("Learn more"), OnMoreInfos));
        introPanel.Add(body);
        // A swipe on the scroll body closes the sheet through the same path as the scrim.
        NewUI.UITK.EnableSheetSwipe(body, introPanel, CloseIntroUITK);
        introRoot.Add(introPanel);
        // Added after the ranking overlay, so as a later sibling the intro draws above it when
        // both are open.
        riftRoot.Add(introRoot);
        // Landscape puts the copy beside the glyph instead of stacking it,
        // keeping the whole pitch above the Let's go button.
        introRoot.RegisterCallback<GeometryChangedEvent>(_ =>
            introRoot.EnableInClassList("rift-intro--land", introRoot.layout.width > introRoot.layout.height));
    }

    /// <summary>
    /// Shows the intro only the first time for the current player; it returns quietly while the
    /// player is not loaded yet.
    /// </summary>
    void MaybeShowIntroUITK()
    {
        if (PlayerMng.Instance == null || PlayerMng.Instance.Player == null) return;
        // A stored 0, or no stored value, means the intro has not been seen.
        if (SaveHandler.GetValue<int>(IntroSeenKey, 0) != 0) return;
        // The flag is written before the sheet opens, so the intro counts as seen even if the
        // player closes it at once or leaves the screen.
        SaveHandler.SetValue(IntroSeenKey, 1);
        OpenIntroUITK();
    }

    /// <summary>
    /// Calls CancelClose on the panel before re-adding the on classes and playing SheetIn. It also
    /// makes the root pickable so the scrim can catch taps. The info button calls this directly, so
    /// replays skip the seen flag.
    /// </summary>
    void OpenIntroUITK()
    {
        if (introPanel == null) return;
        NewUI.UITK.CancelClose(introPanel);
        introRoot.pickingMode = PickingMode.Position;
        introScrim.AddToClassList("on");
        introPanel.AddToClassList("on");
        NewUI.UITK.SheetIn(introPanel);
    }

    /// <summary>
    /// Cleanup runs in CloseSheet's completion callback: only then is the on class removed and
    /// picking returned to Ignore, so until it runs the overlay still takes input.
    /// </summary>
    void CloseIntroUITK()
    {
        if (introPanel == null) return;
        NewUI.UITK.CloseSheet(introScrim, introPanel, () =>
        {
            introPanel.RemoveFromClassList("on");
            if (introRoot != null) introRoot.pickingMode = PickingMode.Ignore;
        });
    }

    // Presentation routing: each UI platform carries its own composition.
    IRiftViewComposition HubComposition
    {
        // Created on first access for the UI platform reported at that moment and then cached, so
        // later platform changes do not swap the composition.
        get { return hubComposition ?? (hubComposition = HubCompositionFor(NewUI.UiPlatforms.Current())); }
    }

    IRiftViewComposition hubComposition;

    /// <summary>
    /// The factory receives this view as its IRiftViewCompositionHost, which is all the composition
    /// can reach.
    /// </summary>
    IRiftViewComposition HubCompositionFor(UR.Game.Screens.UiPlatform p)
    {
        return UR.Game.Screens.UiCompositions.Create<IRiftViewCompositionHost, IRiftViewComposition>(p, this);
    }

    // IRiftViewCompositionHost: the narrow seam a composition drives; it
    // exposes the view's surface read-only.
    UIDocument IRiftViewCompositionHost.uiDocument { get { return uiDocument; } }
    /// <summary>
    /// Explicit interface members forward to private fields and methods, so a composition reaches
    /// them only through the host interface.
    /// </summary>
    VisualElement IRiftViewCompositionHost.actionsEl { get { return actionsEl; } }
    VisualElement IRiftViewCompositionHost.zoomEl { get { return zoomEl; } }
    void IRiftViewCompositionHost.ApplyDesktopScale() { ApplyDesktopScale(); }
    PanelSettings IRiftViewCompositionHost.DesktopPanelSettings(PanelSettings source)
    {
        return DesktopPanelSettings(source);
    }

    /// <summary>
    /// True when a UIDocument is assigned in the inspector.
    /// </summary>
    bool UseUITK
    {
        get { return uiDocument != null; }
    }

    /// <summary>
    /// Aliases of RiftSkillTree's palette and identity names, so the graph, the legend and the
    /// skills modal use the same colors and labels.
    /// </summary>
    static Color[] BranchColors => RiftSkillTree.BranchColors;
    static Color HubColor => RiftSkillTree.HubColor;
    static Color SignalColor => RiftSkillTree.SignalColor;
    static string[] IdentityNames => RiftSkillTree.IdentityNames;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument uiDocument;
    /// <summary>
    /// Added to the root once per build; the Contains check keeps it from being added twice when
    /// the same root is reused.
    /// </summary>
    [SerializeField] StyleSheet uiTheme;
    /// <summary>
    /// When left unassigned, BuildRiftUITK loads UITK/RiftTheme from Resources instead.
    /// </summary>
    [SerializeField] StyleSheet riftTheme;
    [Tooltip("Legacy uGUI content root (Group-SafeArea) deactivated while the UITK hub is shown.")]
    [SerializeField] GameObject uguiContentRoot;

    /// <summary>
    /// Branch count, copied from the skill tree by RefreshSkillsUITK; BuildLegendRows scans
    /// branchIdentity up to this count.
    /// </summary>
    int branchCount;
    /// <summary>
    /// Null until the first RefreshSkillsUITK finds a FirstSkill; ShowSkillPanel does nothing while
    /// it is null.
    /// </summary>
    RiftSkillTree skillTree;

    /// <summary>
    /// Entry point on every enable. It builds or reuses the UI, clears didInitialCenter so the next
    /// layout pass frames the tree again, and hides the uGUI content. It fills the stats from
    /// cached data, then loads the rift and the rift player in sequence before refreshing again.
    /// </summary>
    void ShowRiftUITK()
    {
        BuildRiftUITK();
        didInitialCenter = false;

        // Hide the legacy uGUI content while the UITK hub is shown.
        GameObject content = uguiContentRoot != null ? uguiContentRoot
            : transform.Find("Group-SafeArea") != null ? transform.Find("Group-SafeArea").gameObject : null;
        // With no inspector reference, it falls back to a child transform named Group-SafeArea; if
        // neither exists nothing is hidden.
        if (content != null) content.SetActive(false);

        // First pass with whatever RiftMng already holds, so the screen is not blank while the
        // requests are in flight.
        RefreshInfosUITK();
        RiftMng.Instance.LoadCurrentRift(() => {
            // Unity's overloaded == makes this true for a destroyed view, so a callback arriving
            // after the screen is gone does nothing.
            if (this == null || riftRoot == null) return;
            RiftMng.Instance.GetRiftPlayer(() => {
                if (this == null || riftRoot == null) return;
                RefreshInfosUITK();
                RefreshSkillsUITK();
                // Read before MaybeShowIntroUITK, because that call sets the seen flag. On the
                // very first open the intro shows and the skills panel is not opened on top of it.
                bool first = PlayerMng.Instance != null && PlayerMng.Instance.Player != null && SaveHandler.GetValue<int>(IntroSeenKey, 0) == 0;
                MaybeShowIntroUITK();
                RiftPlayer rp = RiftMng.Instance.RiftPlayer;
                // On later opens, unspent skill points open the skills panel straight away.
                if (!first && rp != null && rp.AvailableSkillPoints > 0) OpenSkillsModal();
            });
        });
    }

    /// <summary>
    /// The desktop clone of the panel settings, cached across builds.
    /// </summary>
    PanelSettings desktopPanel;

    // On desktop the hub draws at the app's 1745x982 reference.
    PanelSettings DesktopPanelSettings(PanelSettings source)
    {
        // A null source gives null.
        if (source == null) return null;
        // The clone is made once; later calls return it even when passed a different source.
        if (desktopPanel == null)
        {
            // Instantiate copies the asset, so changing the reference resolution does not alter
            // the shared PanelSettings asset.
            desktopPanel = Instantiate(source);
            desktopPanel.name = source.name + " (desktop)";
            desktopPanel.referenceResolution = APP_REFERENCE_RESOLUTION;
            desktopPanel.match = APP_REFERENCE_MATCH;
        }
        return desktopPanel;
    }

    // APP_REFERENCE_RESOLUTION is the app-wide desktop reference (1745x982).
    const float APP_REFERENCE_MATCH = 0.5f;
    /// <summary>
    /// Used together with APP_REFERENCE_MATCH; a match of 0.5 weights width and height equally when
    /// the panel scales in width-or-height match mode.
    /// </summary>
    static readonly Vector2Int APP_REFERENCE_RESOLUTION = new Vector2Int(1745, 982);

    // Shrink the hub on the landscape canvas.
    void ApplyDesktopScale()
    {
        // Called by the composition through the host interface; the factor is passed unchanged to
        // the shared landscape shrink helper.
        NewUI.UITK.ApplyLandscapeUIShrink(uiDocument, 1.35f);
    }

    /// <summary>
    /// Set by the first build. Together with the root checks below, it decides whether a later
    /// ShowRiftUITK can reuse the elements.
    /// </summary>
    bool riftUIBuilt;
    /// <summary>
    /// GameObject created under this transform on each build and destroyed before the next rebuild,
    /// so only one exists at a time.
    /// </summary>
    Transform riftLoaders;

    /// <summary>
    /// Returns early when the built tree is still the document's current root and still attached to
    /// a panel; otherwise it rebuilds from scratch. The Build calls depend on their order:
    /// BuildStats adds into brandEl from BuildHeader, and ArrangeHero moves elements made by
    /// BuildStats, BuildHeader and BuildActions.
    /// </summary>
    void BuildRiftUITK()
    {
        if (riftUIBuilt && riftRoot != null && riftRoot == uiDocument.rootVisualElement && riftRoot.panel != null)
            return;
        riftUIBuilt = true;
        // A rebuild creates a new pCta label, so the once-per-build gold relief must be applied
        // again.
        ctaReliefApplied = false;
        didInitialCenter = false;
        if (riftLoaders != null) { Destroy(riftLoaders.gameObject); riftLoaders = null; }

        PanelSettings rp = Resources.Load<PanelSettings>("UITK/RiftPanelSettings");
        // The composition applies its panel settings before the root is read below.
        HubComposition.ApplyPanel(rp);
        riftRoot = uiDocument.rootVisualElement;
        // Clears elements left from an earlier build on the same root.
        riftRoot.Clear();
        if (uiTheme != null) { if (!riftRoot.styleSheets.Contains(uiTheme)) riftRoot.styleSheets.Add(uiTheme); }
        UR.Bootstrap.PlatformStyles.Add(riftRoot);
        StyleSheet thWin = riftTheme != null ? riftTheme : Resources.Load<StyleSheet>("UITK/RiftTheme");
        if (thWin != null) { if (!riftRoot.styleSheets.Contains(thWin)) riftRoot.styleSheets.Add(thWin); }

        riftRoot.AddToClassList("root");
        riftRoot.AddToClassList("rift-root");
        // Backdrop image and vortex go in first, so everything added later draws over them.
        riftRoot.style.backgroundImage = new StyleBackground(NewUI.RiftFX.BodyBackground());
        NewUI.RiftFX.AddVortex(riftRoot);
        BuildCanvas();
        // The CRT layer is added after the graph canvas and before the header, so it covers the
        // graph but not the chrome.
        NewUI.RiftFX.AddCRT(riftRoot);
        BuildHeader();
        BuildStats();
        BuildZoom();
        BuildPanel();
        BuildLegend();
        BuildActions();
        // PlaceZoom needs zoomEl, so it runs only after BuildZoom.
        HubComposition.PlaceZoom();
        // With the canvas hidden, RefreshSkillsUITK stops after updating the tree data and the
        // points text, so no graph layout, stations or legend rows are built in this arrangement.
        canvasEl.style.display = DisplayStyle.None;
        zoomEl.style.display = DisplayStyle.None;
        legendEl.style.display = DisplayStyle.None;
        // Must follow BuildStats and BuildActions: it moves infosEl, the play button and hint, the
        // objectives tile, the points tile and the ranking and info buttons into the hero and the
        // header.
        ArrangeHero();
        BuildRankingOverlay();
        BuildIntroOverlay();

        // Stored in riftLoaders so the next rebuild can destroy it; SetParent with false keeps its
        // local transform values.
        GameObject lg = new GameObject("RiftUITKLoaders", typeof(RectTransform));
        lg.transform.SetParent(transform, false);
        riftLoaders = lg.transform;

        // Drives all animation: every 33 ms Tick advances animT and repaints the lines and pulsing
        // stations.
        riftRoot.schedule.Execute(Tick).Every(33);
    }

    // Graph with drag-pan & wheel-zoom
    VisualElement riftRoot;
    /// <summary>
    /// gridLayer and linesLayer stay as the first two children of graphEl; every other child is a
    /// station that RefreshSkillsUITK rebuilds.
    /// </summary>
    VisualElement canvasEl, graphEl, linesLayer, gridLayer;
    /// <summary>
    /// gTx and gTy are the graph's translation in canvas pixels; animT is the animation clock that
    /// Tick advances.
    /// </summary>
    float gTx, gTy, animT;

    /// <summary>
    /// Layout grid: each tree depth is one 214 px column, each leaf row is 120 px, and PAD
    /// surrounds the tree. For example, depth 3 with 5 leaf rows gives a graph of 130*2 + 3*214 =
    /// 902 by 130*2 + 4*120 = 740.
    /// </summary>
    const float COL_W = 214f, ROW_H = 120f, PAD = 130f;

    /// <summary>
    /// Builds the canvas and the pan and zoom handlers. The grid and line layers ignore picking, so
    /// pointer events go to the stations and the canvas.
    /// </summary>
    void BuildCanvas()
    {
        canvasEl = NewUI.UITK.E("rift-canvas");
        graphEl = NewUI.UITK.E("rift-graph");

        gridLayer = NewUI.UITK.E("rift-grid"); gridLayer.pickingMode = PickingMode.Ignore;
        gridLayer.generateVisualContent += DrawGrid;
        linesLayer = NewUI.UITK.E("rift-lines"); linesLayer.pickingMode = PickingMode.Ignore;
        linesLayer.generateVisualContent += DrawLines;

        graphEl.Add(gridLayer); graphEl.Add(linesLayer);
        canvasEl.Add(graphEl);
        riftRoot.Add(canvasEl);

        // Locals captured by the closures below, so each build's handlers share one drag state.
        bool down = false, dragging = false;
        Vector2 start = default; float otx = 0, oty = 0, moved = 0;
        // Records the pointer start and the graph offset at press time; the drag is measured from
        // these, not step by step.
        canvasEl.RegisterCallback<PointerDownEvent>(e => { down = true; dragging = false; moved = 0;
            start = e.position; otx = gTx; oty = gTy; });
        canvasEl.RegisterCallback<PointerMoveEvent>(e => { if (!down) return;
            Vector2 d = (Vector2)e.position - start; moved = Mathf.Abs(d.x) + Mathf.Abs(d.y);
            // A drag starts once |dx|+|dy| passes 6 px, e.g. a 4,3 move gives 7. Capturing the
            // pointer keeps move and up events coming even when the pointer leaves the canvas.
            if (!dragging && moved > 6) { dragging = true; canvasEl.CapturePointer(e.pointerId); }
            // The new offset is the press-time offset plus the whole delta; ApplyGraph then clamps
            // it.
            if (dragging) { gTx = otx + d.x; gTy = oty + d.y; ApplyGraph(); } });
        canvasEl.RegisterCallback<PointerUpEvent>(e => { down = false;
            // Capture is taken only when a drag started, so it is released only if held.
            if (canvasEl.HasPointerCapture(e.pointerId)) canvasEl.ReleasePointer(e.pointerId);
            // Tapping the empty canvas closes the selection panel.
            if (moved < 6 && (e.target == canvasEl || e.target == graphEl)) DeselectSkill(); });
        canvasEl.RegisterCallback<WheelEvent>(e => {
            // Each wheel step scales by 1.12, or divides by 1.12, depending on the sign of
            // delta.y.
            float f = e.delta.y < 0 ? 1.12f : 1f / 1.12f;
            Vector2 m = canvasEl.WorldToLocal(e.mousePosition);
            // Scale stays in 0.4 to 2; at a limit ns equals gScale, so the translation below does
            // not change.
            float ns = Mathf.Clamp(gScale * f, 0.4f, 2f);
            // Keeps the graph point under the cursor fixed. With the cursor at x=500, gTx=100 and
            // scale 1 going to 1.12: 500 - 400*1.12 = 52, so the point 400 graph units in stays
            // under the cursor.
            gTx = m.x - (m.x - gTx) * (ns / gScale);
            gTy = m.y - (m.y - gTy) * (ns / gScale);
            gScale = ns; ApplyGraph(); });
    }

    /// <summary>
    /// Clamps the pan so the graph cannot be pushed fully out of view, then writes translate and
    /// scale. The clamp is skipped while the canvas has no size, e.g. when it is hidden or not yet
    /// laid out.
    /// </summary>
    void ApplyGraph()
    {
        float vw = canvasEl.resolvedStyle.width, vh = canvasEl.resolvedStyle.height;
        if (vw > 1 && vh > 1)
        {
            // The bounds lie between 140 and vw - graphW*scale - 140, with Min/Max ordering them,
            // so the same code works whether the graph is narrower or wider than the view. With
            // vw=1000 and graphW=902 at scale 1 the range is [-42, 140].
            float minX = Mathf.Min(vw - graphW * gScale - 140, 140), maxX = Mathf.Max(vw - graphW * gScale - 140, 140);
            float minY = Mathf.Min(vh - graphH * gScale - 140, 140), maxY = Mathf.Max(vh - graphH * gScale - 140, 140);
            gTx = Mathf.Clamp(gTx, minX, maxX);
            gTy = Mathf.Clamp(gTy, minY, maxY);
        }
        graphEl.style.translate = new Translate(gTx, gTy);
        graphEl.style.scale = new Scale(new Vector3(gScale, gScale, 1f));
    }

    /// <summary>
    /// Runs when a station gets focus: it nudges the pan so the station's world rect sits at least
    /// 110 px inside the canvas edges. It returns when the station is detached or the layout is not
    /// ready, since worldBound is NaN before layout.
    /// </summary>
    void EnsureSkillVisible(VisualElement station)
    {
        if (station == null || station.panel == null || canvasEl == null)
            return;
        Rect view = canvasEl.worldBound, target = station.worldBound;
        if (float.IsNaN(target.x) || float.IsNaN(view.width) || view.width <= 1f)
            return;
        const float margin = 110f;
        float dx = 0f;
        // Each axis is moved only as far as needed. With the view starting at x=0 and the station
        // at x=50, dx = 0 + 110 - 50 = 60.
        if (target.xMin < view.xMin + margin) dx = view.xMin + margin - target.xMin;
        else if (target.xMax > view.xMax - margin) dx = view.xMax - margin - target.xMax;
        float dy = 0f;
        if (target.yMin < view.yMin + margin) dy = view.yMin + margin - target.yMin;
        else if (target.yMax > view.yMax - margin) dy = view.yMax - margin - target.yMax;
        // Shifts under 1 px on both axes are skipped, so the graph is not re-applied for nothing.
        if (Mathf.Abs(dx) < 1f && Mathf.Abs(dy) < 1f) return;
        gTx += dx; gTy += dy;
        ApplyGraph();
    }

    /// <summary>
    /// Resets to scale 1 with the root station at the canvas center, using the screen size when the
    /// canvas is not laid out. FitTreeBetweenChrome may then overwrite scale and offset, and
    /// ApplyGraph clamps the result. It uses rootPos from the latest RefreshSkillsUITK.
    /// </summary>
    void CenterOnRoot()
    {
        float vw = canvasEl.resolvedStyle.width, vh = canvasEl.resolvedStyle.height;
        if (vw <= 1) vw = Screen.width;
        if (vh <= 1) vh = Screen.height;
        gScale = 1f;
        gTx = vw * 0.5f - rootPos.x * gScale;
        gTy = vh * 0.5f - rootPos.y * gScale;
        FitTreeBetweenChrome(vh);
        ApplyGraph();
    }

    /// <summary>
    /// Room left below the lowest station row for its title label, so fitting does not cut labels
    /// off.
    /// </summary>
    const float TreeLabelReach = 70f;
    /// <summary>
    /// The fit never shrinks below 55 %, even if the tree still overflows.
    /// </summary>
    const float TreeFitMinScale = 0.55f;
    /// <summary>
    /// Side margin used when fitting horizontally and as the grid's far-edge inset in DrawGrid.
    /// </summary>
    const float TreeSideMargin = 40f;

    // Only shrink-to-fit when the full tree overflows the space between the
    // header and the action bar; otherwise center 100% with no dead margins.
    void FitTreeBetweenChrome(float h)
    {
        // Without the header and action bar there is no band to fit into, so the centered scale-1
        // framing from CenterOnRoot stays.
        if (headEl == null || actionsEl == null) return;
        const float margin = 60f, sideMargin = TreeSideMargin;
        float top = headEl.layout.height, bottom = h - actionsEl.layout.height;
        if (float.IsNaN(top) || float.IsNaN(bottom) || bottom - top <= 1f)
            return;
        // Vertical extent of the drawn tree in graph units, from 60 down to the last row plus
        // label room. With graphH=620, yMax = 620-130+70 = 560 and treeH = 500.
        float yMin = margin, yMax = graphH - PAD + TreeLabelReach;
        float treeH = yMax - yMin;
        if (treeH <= 1f) return;
        float vw = canvasEl.resolvedStyle.width;
        if (vw <= 1) vw = Screen.width;
        // The scale is band height over tree height, capped at 1, so only an overflowing tree
        // shrinks. With a band of 80 to 600, 520/500 = 1.04 gives scale 1.
        gScale = Mathf.Clamp((bottom - top) / treeH, TreeFitMinScale, 1f);
        if (graphW * gScale <= vw - 2f * sideMargin)
            gTx = (vw - graphW * gScale) * 0.5f;                 // both sides fit: center
        else
            gTx = sideMargin - (rootPos.x - PAD) * gScale;       // root branch to the edge
        // Centers the tree extent in the band. Continuing the example: (80+600)/2 - (60+560)/2 =
        // 340 - 310 = 30.
        gTy = (top + bottom) * 0.5f - (margin + yMax) * 0.5f * gScale;
    }

    /// <summary>
    /// Same pivot math as the wheel handler, but around the canvas center and with the zoom
    /// buttons' 1.2 step. If the canvas has no size the pivot falls to its top-left corner.
    /// </summary>
    void ZoomBy(float f)
    {
        float vw = canvasEl.resolvedStyle.width, vh = canvasEl.resolvedStyle.height;
        Vector2 m = new Vector2(vw / 2, vh / 2); // zoom centrée écran
        float ns = Mathf.Clamp(gScale * f, 0.4f, 2f);
        gTx = m.x - (m.x - gTx) * (ns / gScale);
        gTy = m.y - (m.y - gTy) * (ns / gScale);
        gScale = ns; ApplyGraph();
    }

    // Top header with brand + points. The points tile toggles the skills panel.
    VisualElement headEl;
    /// <summary>
    /// Holds the back button; BuildStats adds the stats row here before ArrangeHero moves it to the
    /// hero panel.
    /// </summary>
    VisualElement brandEl;
    /// <summary>
    /// SetPointsTileRun swaps these between the points count and the "Current run" back link.
    /// </summary>
    Label ptsValue, ptsLabel;
    /// <summary>
    /// brand is the same element as headEl. ArrangeHero later moves the points tile out of the
    /// header by its rift-points class; the reset button stays in rift-headr.
    /// </summary>
    void BuildHeader()
    {
        headEl = NewUI.UITK.E("rift-head");
        VisualElement brand = headEl;
        brandEl = NewUI.UITK.E("rift-brand");
        brandEl.Add(NewUI.UITK.Btn("rift-back back-gold", "‹ " + T._("Back"), OnBack));
        brand.Add(brandEl);

        VisualElement right = NewUI.UITK.E("rift-headr");
        VisualElement pts = NewUI.UITK.E("rift-points");
        ptsValue = NewUI.UITK.L("rp-v komik", "0");
        pts.Add(ptsValue);
        ptsLabel = NewUI.UITK.L("rp-l", T._("skill points"));
        pts.Add(ptsLabel);
        right.Add(pts);
        // The tile keeps this handler after ArrangeHero moves it into the hero side column.
        NewUI.UITK.OnClick(pts, ToggleSkillsUITK);

        // The reset request goes through the presenter, which owns the confirm and reset flow.
        Label resetSkillsBtn = NewUI.UITK.Btn("rift-bbtn icon rift-reset fas", "\uF0E2", OnResetSkillsClick);
        resetSkillsBtn.tooltip = T._("Reset skills");
        right.Add(resetSkillsBtn);
        brand.Add(right);

        riftRoot.Add(brand);
    }

    // Stats row; ArrangeHero later moves it into the hero info panel
    VisualElement infosEl;
    /// <summary>
    /// Filled by RefreshInfosUITK, and liTime also by RefreshRiftTimeLeft.
    /// </summary>
    Label liTime, liFights, liDraws, liLives;
    /// <summary>
    /// Must run after BuildHeader, since it appends into brandEl. Countdown receives
    /// RefreshRiftTimeLeft, which rewrites the time text and returns what is left.
    /// </summary>
    void BuildStats()
    {
        infosEl = NewUI.UITK.E("rift-infos");
        VisualElement infos = infosEl;
        infos.Add(InfoTile(out liTime, T._("Time left"), "time"));
        infos.Add(InfoTile(out liFights, T._("Fights"), null));
        infos.Add(InfoTile(out liDraws, T._("Draws left"), null));
        infos.Add(InfoTile(out liLives, T._("Lives"), "lives"));
        brandEl.Add(infos);
        NewUI.UITK.Countdown(liTime, RefreshRiftTimeLeft);
    }

    /// <summary>
    /// The mod string, when given, becomes an extra class on the tile; the value label starts as
    /// "-" until the first refresh.
    /// </summary>
    VisualElement InfoTile(out Label value, string label, string mod)
    {
        VisualElement col = NewUI.UITK.E("rift-info" + (mod != null ? " " + mod : ""));
        value = NewUI.UITK.L("ri-v komik", "-");
        col.Add(value);
        col.Add(NewUI.UITK.L("ri-l", label));
        return col;
    }

    VisualElement zoomEl;
    /// <summary>
    /// The plus and minus buttons step by 1.2 around the canvas center; the composition places this
    /// element after the build.
    /// </summary>
    void BuildZoom()
    {
        VisualElement z = NewUI.UITK.E("rift-zoom");
        zoomEl = z;
        z.Add(NewUI.UITK.Btn("zbtn", "+", () => ZoomBy(1.2f)));
        z.Add(NewUI.UITK.Btn("zbtn", "−", () => ZoomBy(1f / 1.2f)));
        // fa-crosshairs: re-center, framing the tree to fit
        z.Add(NewUI.UITK.Btn("zbtn fas zbtn-center", "\uF05B", CenterOnRoot));
        riftRoot.Add(z);
    }

    /// <summary>
    /// Builds the skill detail panel hidden; SelectSkill fills every label and adds the show class.
    /// </summary>
    void BuildPanel()
    {
        panel = NewUI.UITK.E("rift-panel");
        // Stops clicks inside the panel from bubbling to ancestor handlers.
        panel.RegisterCallback<ClickEvent>(e => e.StopPropagation());

        VisualElement head = NewUI.UITK.E("rp-head");
        pGlyphTile = NewUI.UITK.E("rp-g"); pGlyphIc = NewUI.UITK.E("rp-g-ic"); pGlyphTile.Add(pGlyphIc);
        head.Add(pGlyphTile);
        VisualElement titles = NewUI.UITK.E(null);
        pName = NewUI.UITK.L("rp-name komik", "—");
        VisualElement tag = NewUI.UITK.E("rp-tag");
        pTagDot = NewUI.UITK.E("rp-dot"); pTagName = NewUI.UITK.L(null, "—");
        tag.Add(pTagDot); tag.Add(pTagName);
        titles.Add(pName); titles.Add(tag);
        head.Add(titles);
        panel.Add(head);
        VisualElement body = NewUI.UITK.E("rp-body");
        pDesc = NewUI.UITK.L("rp-desc", "");
        body.Add(pDesc);
        panel.Add(body);
        pState = NewUI.UITK.L("rp-state", "");
        panel.Add(pState);
        // The call-to-action starts disabled-looking; SelectSkill replaces its classes, styles and
        // click target each time.
        pCta = NewUI.UITK.L("rp-cta komik off", "—");
        panel.Add(pCta);
        riftRoot.Add(panel);
    }

    // Narrow layouts draw the legend and the action bar in the same band at
    // the bottom; when the legend reaches into the action bar, the root gets
    // the narrow class instead of letting them collide
    VisualElement legendEl, actionsEl;
    /// <summary>
    /// The title label stays child 0; BuildLegendRows removes only what comes after it. Every
    /// legend size change re-runs the narrow check.
    /// </summary>
    void BuildLegend()
    {
        legendEl = NewUI.UITK.E("rift-legend");
        legendEl.Add(NewUI.UITK.L("lt", T._("Network lines")));
        legendEl.RegisterCallback<GeometryChangedEvent>(_ => UpdateNarrowActions());
        riftRoot.Add(legendEl);
    }

    /// <summary>
    /// playBtn and playHint are moved into the hero's CTA block by ArrangeHero and refreshed by
    /// RefreshPlayUITK.
    /// </summary>
    VisualElement playBtn;
    Label playLabel, playHint;
    /// <summary>
    /// objBtn moves into the hero side column; objBadge shows the pending objectives count.
    /// </summary>
    VisualElement objBtn;
    Label objBadge;

    /// <summary>
    /// Child order matters: ArrangeHero removes the play items and objectives tile, then takes the
    /// first remaining element with class icon as the ranking button and the first with class fas
    /// as the info button.
    /// </summary>
    void BuildActions()
    {
        actionsEl = NewUI.UITK.E("rift-actions");
        // Action bar: [Play, primary] [Objectives] [Skills] icon [Ranking] icon [Info]
        VisualElement actions = actionsEl;

        VisualElement play = NewUI.UITK.E("rift-play komik");
        play.Add(NewUI.UITK.ImgIcon("vs-ic", Resources.Load<Sprite>("UITK/Icon-Play")));
        playLabel = NewUI.UITK.L(null, T._("Play"));
        play.Add(playLabel);
        playBtn = play;
        playHint = NewUI.UITK.L("rift-play-hint", "");
        // Hidden until the presenter reports a shortfall.
        playHint.style.display = DisplayStyle.None;
        actions.Add(playHint);
        NewUI.UITK.OnClick(play, OnPlay); NewUI.UITK.ApplyGoldRelief(play);
        actions.Add(play);

        objBtn = NewUI.UITK.E("rift-bbtn");
        objBtn.Add(NewUI.UITK.L(null, T._("Objectives")));
        NewUI.UITK.OnClick(objBtn, OnObjectivesUITK);
        objBadge = NewUI.UITK.L("rift-abadge komik", "");
        objBadge.style.display = DisplayStyle.None;
        objBtn.Add(objBadge);
        actions.Add(objBtn);

        VisualElement skillsBtn = NewUI.UITK.E("rift-bbtn");
        skillsBtn.Add(NewUI.UITK.L(null, T._("Skills")));
        NewUI.UITK.OnClick(skillsBtn, OpenSkillsModal);
        actions.Add(skillsBtn);

        actions.Add(NewUI.UITK.IconBtnImg("rift-bbtn icon", NewUI.UITK.CrownSprite, "", OpenRankingUITK));
        actions.Add(NewUI.UITK.Btn("rift-bbtn icon fas", InfoGlyph, OpenIntroUITK));

        riftRoot.Add(actions);
        // Root size changes re-check the legend and action-bar overlap as well.
        riftRoot.RegisterCallback<GeometryChangedEvent>(_ => UpdateNarrowActions());
    }

    // The root goes narrow when the legend's extent reaches into the first
    // action button
    void UpdateNarrowActions()
    {
        // Returns while nothing can be measured; after ArrangeHero moves the other buttons out,
        // index 0 of the action bar is the Skills button.
        if (riftRoot == null || legendEl == null || actionsEl == null || actionsEl.childCount == 0) return;
        Rect lb = legendEl.worldBound, ab = actionsEl[0].worldBound;
        // Zero or NaN bounds mean an element is hidden or not laid out, e.g. the action bar that
        // ArrangeHero sets to display none, so the class is left as it is.
        if (lb.width <= 0f || ab.width <= 0f || float.IsNaN(lb.xMax) || float.IsNaN(ab.xMin)) return;
        bool near = lb.xMax > ab.xMin;
        riftRoot.EnableInClassList("rift--narrow", near);
    }

    /// <summary>
    /// Writes the remaining time text and returns expiration minus the current timestamp. With no
    /// run, or a rift still at step NEW, it shows "-" and returns long.MaxValue.
    /// </summary>
    long RefreshRiftTimeLeft()
    {
        Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        if (rift == null || rift.Step == RiftConfig.STEP.NEW)
        { liTime.text = "-"; return long.MaxValue; }
        liTime.text = BradaRio.GetTimerTextFromTimestamp(rift.TimeExpiration, true, 8, true, true);
        return rift.TimeExpiration - AcuteUtils.Timestamp;
    }

    // ---------------------------------------------------------------------
    // Hero info + inline mini skill tree
    // ---------------------------------------------------------------------

    Label heroStatus, heroSub, heroLives;
    /// <summary>
    /// heroBody and heroSkills are the two faces of the hero panel; only one is displayed at a
    /// time.
    /// </summary>
    VisualElement heroLivesFill, heroBody, heroSkills, heroSkillHost, heroSkillHead;

    // Switch the hero info panel to the inline mini skill tree. The points
    // tile becomes a "‹ Current run" resume tile
    void ShowSkillPanel()
    {
        // Does nothing before ArrangeHero has built the panel or before the first skill tree has
        // loaded.
        if (heroSkills == null || skillTree == null) return;
        heroBody.style.display = DisplayStyle.None;
        heroSkills.style.display = DisplayStyle.Flex;
        // The inline tree renders into heroSkillHost; unlocking there runs OnSkillUnlockedUITK,
        // which refreshes the hub too.
        RiftSkillsModal.ShowInline(skillTree, heroSkillHost, OnSkillUnlockedUITK, HubComposition.SkillDetailInBubble);
        // The points pill lives in the skill panel chrome for the inline view
        VisualElement pill = RiftSkillsModal.PointsPill;
        // The pill is moved into this panel's header once; the parent check keeps it from being
        // re-added on each open.
        if (pill != null && pill.parent != heroSkillHead) heroSkillHead.Add(pill);
        SetPointsTileRun(true);
    }

    /// <summary>
    /// Reads the inline display style, which ShowSkillPanel and HideSkillPanel are the ones to set.
    /// </summary>
    bool SkillPanelShown => heroSkills != null && heroSkills.style.display == DisplayStyle.Flex;

    // Open the inline mini tree, or back to the stats
    void ToggleSkillsUITK()
    {
        // Used by the points tile, so the same tile opens the skills and brings back the stats.
        if (SkillPanelShown) HideSkillPanel();
        else OpenSkillsModal();
    }

    /// <summary>
    /// ptsLabel's parent is the points tile, so the class marks the whole tile while it acts as a
    /// back link.
    /// </summary>
    void SetPointsTileRun(bool run)
    {
        if (ptsLabel == null) return;
        ptsValue.style.display = run ? DisplayStyle.None : DisplayStyle.Flex;
        ptsLabel.text = run ? "‹ " + T._("Current run") : T._("skill points");
        ptsLabel.parent?.EnableInClassList("rh-skills--run", run);
    }

    /// <summary>
    /// Restores the stats face and the points count.
    /// </summary>
    void HideSkillPanel()
    {
        if (heroSkills == null) return;
        RiftSkillsModal.HideInline();
        heroSkills.style.display = DisplayStyle.None;
        heroBody.style.display = DisplayStyle.Flex;
        SetPointsTileRun(false);
    }

    // Build the .rift-hero overlay once: the clan art backdrop, the info
    // rail over the art, the tile column on the right
    void ArrangeHero()
    {
        // Built once per BuildRiftUITK; it reuses elements from the header, stats and action bar
        // rather than making new ones.
        VisualElement hero = NewUI.UITK.E("rift-hero");
        hero.pickingMode = PickingMode.Ignore; // let graph pan/zoom land

        VisualElement main = NewUI.UITK.E("rh-main ur-skin");
        NewUI.UrSkin.Attach(main);
        VisualElement art = NewUI.UITK.E("rh-art");
        art.pickingMode = PickingMode.Ignore;
        IReadOnlyList<Clan> clans = ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
        // A random clan is picked on each build, so the backdrop can change between rebuilds; with
        // no clans there is no image.
        Clan clan = clans != null && clans.Count > 0 ? clans[UnityEngine.Random.Range(0, clans.Count)] : null;
        Sprite bg = clan != null ? ClansMng.Instance.GetClanBackground(clan) : null;
        if (bg != null) art.style.backgroundImage = new StyleBackground(bg);
        main.Add(art);
        VisualElement fade = NewUI.UITK.E("rh-fade");
        fade.pickingMode = PickingMode.Ignore;
        main.Add(fade);

        VisualElement info = NewUI.UITK.E("rh-body");
        info.Add(NewUI.UITK.L("rh-k komik", "THE RIFT"));
        heroStatus = NewUI.UITK.L("rh-title comics", "");
        info.Add(heroStatus);
        heroSub = NewUI.UITK.L("rh-sub", "");
        info.Add(heroSub);
        // Moves the stats row out of the header's brand group into the hero body.
        infosEl.RemoveFromHierarchy();
        infosEl.AddToClassList("rh-stats");
        info.Add(infosEl);
        VisualElement lives = NewUI.UITK.E("rh-lives");
        heroLivesFill = NewUI.UITK.E("rh-lives-fill");
        lives.Add(heroLivesFill);
        heroLives = NewUI.UITK.L("rh-lives-t komik", "");
        lives.Add(heroLives);
        info.Add(lives);
        VisualElement cta = NewUI.UITK.E("rh-cta");
        // Both play elements are detached from the action bar and re-added with the button first
        // and the hint below it.
        playHint.RemoveFromHierarchy();
        playBtn.RemoveFromHierarchy();
        cta.Add(playBtn);
        cta.Add(playHint);
        info.Add(cta);
        main.Add(info);
        // Kept so ShowSkillPanel and HideSkillPanel can swap this body with the skills panel.
        heroBody = info;

        heroSkills = NewUI.UITK.E("rh-skillpanel");
        VisualElement skHead = NewUI.UITK.E("rh-sk-head");
        skHead.Add(NewUI.UITK.L("rh-sk-title comics", T._("Skills").ToUpperInvariant()));
        heroSkillHead = skHead;
        // The points pill joins this header in ShowSkillPanel
        heroSkills.Add(skHead);
        heroSkillHost = NewUI.UITK.E("rh-sk-host");
        heroSkills.Add(heroSkillHost);
        // Hidden until ShowSkillPanel.
        heroSkills.style.display = DisplayStyle.None;
        main.Add(heroSkills);
        hero.Add(main);

        VisualElement side = NewUI.UITK.E("rh-side");
        // The moved points tile keeps its click handler and the ptsValue and ptsLabel references.
        VisualElement skTile = headEl.Q(className: "rift-points");
        if (skTile != null)
        {
            skTile.RemoveFromHierarchy();
            skTile.AddToClassList("rh-tile");
            skTile.AddToClassList("rh-skills");
            NewUI.UrSkin.Attach(skTile);
            side.Add(skTile);
        }
        // The objectives tile keeps its badge and click handler after the move.
        if (objBtn != null) { objBtn.RemoveFromHierarchy(); objBtn.AddToClassList("rh-tile"); side.Add(objBtn); }
        // After the moves above, the first element in the action bar with class icon is the crown
        // ranking button.
        VisualElement rankBtn = actionsEl.Q(className: "icon");
        if (rankBtn != null)
        {
            rankBtn.RemoveFromHierarchy();
            rankBtn.AddToClassList("rh-tile");
            rankBtn.AddToClassList("rh-rank");
            // The button's own image is hidden when an element with class btn-img is found inside
            // it.
            VisualElement rimg = rankBtn.Q(className: "btn-img");
            if (rimg != null) rimg.style.display = DisplayStyle.None; // the podium crowns replace the image
            // Podium crowns: 2nd/1st/3rd
            VisualElement crowns = NewUI.UITK.E("rh-crowns");
            crowns.pickingMode = PickingMode.Ignore;
            crowns.Add(NewUI.UITK.PodiumCrown(2));
            crowns.Add(NewUI.UITK.PodiumCrown(1));
            crowns.Add(NewUI.UITK.PodiumCrown(3));
            rankBtn.Add(crowns);
            rankBtn.Add(NewUI.UITK.L("rh-tile-l", T._("Ranking")));
            side.Add(rankBtn);
        }
        // Detached tiles get stable first/last-child markers
        NewUI.UITK.MarkEnds(side);
        hero.Add(side);
        // Inserted just before the action bar, so the action bar and the overlays built after this
        // draw above the hero.
        riftRoot.Insert(riftRoot.IndexOf(actionsEl), hero);

        // The info button joins the header's right cluster and the action
        // bar is hidden
        var fasBtn = actionsEl.Q(className: "fas");
        VisualElement headr = headEl.Q(className: "rift-headr");
        if (fasBtn != null && headr != null) { fasBtn.RemoveFromHierarchy(); headr.Add(fasBtn); }
        // Only the Skills button is left in the hidden bar, so the points tile is the way into the
        // skills.
        actionsEl.style.display = DisplayStyle.None;
    }

    // The hero info panel tracks the same state the action bar does
    void RefreshHeroUITK(Rift rift, bool noRun)
    {
        // Does nothing before ArrangeHero has built the hero labels.
        if (heroStatus == null) return;
        heroStatus.text = (noRun ? T._("Ready for a new run") : T._("Current run")).ToUpperInvariant();
        // Shows the upcoming fight; with 2 fights played and 1 victory it reads "Fight 3 · 1
        // wins".
        heroSub.text = noRun ? "" : T._("Fight {0} · {1} wins", new object[] { rift.FightsCount + 1, rift.VictoriesCount });
        heroSub.style.display = noRun ? DisplayStyle.None : DisplayStyle.Flex;
        // maxLives is at least 1 so the percentage never divides by zero, and lives is clamped
        // into 0..max. For example 2 of 3 lives fills 66.7 %.
        int maxLives = noRun ? 0 : Mathf.Max(1, rift.PlayerMaxLives);
        int lives = noRun ? 0 : Mathf.Clamp(rift.PlayerLives, 0, maxLives);
        heroLivesFill.style.width = Length.Percent(noRun ? 0f : 100f * lives / maxLives);
        heroLives.text = noRun ? "" : lives + " / " + maxLives;
        // The parent is the rh-lives bar, hidden along with its text when there is no run.
        heroLives.parent.style.display = noRun ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Reads the presenter's state: Wait and Play map to their own text and any other label reads
    /// "Continue". The button is disabled while a run is starting. The hint shows only when the
    /// presenter returns shortfall arguments, formatted with ShortfallKey.
    /// </summary>
    void RefreshPlayUITK()
    {
        if (playBtn == null) return;
        RiftPlayLabel label = Hub.PlayLabel;
        playLabel.text = label == RiftPlayLabel.Wait ? T._("Wait...") : label == RiftPlayLabel.Play ? T._("Play") : T._("Continue");
        playBtn.SetEnabled(!Hub.StartingRun);
        object[] shortfall = Hub.PlayHintArgs;
        string hint = shortfall != null ? T._(RiftHubPresenter.ShortfallKey, shortfall) : null;
        playHint.text = hint ?? "";
        playHint.style.display = hint != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Refreshes every run-dependent label in one pass; a missing rift or one at step NEW counts as
    /// no run, and the stat tiles show "-".
    /// </summary>
    void RefreshInfosUITK()
    {
        if (riftRoot == null) return;
        Rift rift = RiftMng.Instance.CurrentRift;
        bool noRun = rift == null || rift.Step == RiftConfig.STEP.NEW;
        if (noRun)
        { liTime.text = "-"; liFights.text = "-"; liDraws.text = "-"; liLives.text = "-"; }
        else
        {
            RefreshRiftTimeLeft();
            liFights.text = rift.FightsCount.ToString();
            liDraws.text = rift.PicksLeftCount.ToString();
            liLives.text = rift.PlayerLives.ToString();
        }
        RefreshPlayUITK();
        RefreshHeroUITK(rift, noRun);
        RiftPlayer rp = RiftMng.Instance.RiftPlayer;
        ptsValue.text = rp != null ? rp.AvailableSkillPoints.ToString() : "0";
        // The badge shows the count of pending objective notifications and hides at 0, which also
        // undoes HideObjectivesBadge once new ones arrive.
        int objCount = RiftDialogsUITKView.Instance != null ? RiftDialogsUITKView.Instance.NotificationObjectivesIDs.Count : 0;
        if (objBadge != null)
        {
            objBadge.text = objCount.ToString();
            objBadge.style.display = objCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    // ------------------------------------------------------------------

    public void SetAutoRotation()
    {
        // Sets Unity's Screen.orientation directly, not through OrientationService, which OnEnable
        // uses to lock landscape.
        Screen.orientation = ScreenOrientation.AutoRotation;
    }

    /// <summary>
    /// Public entry point that runs the full skills refresh.
    /// </summary>
    public void RefreshSkills()
    {
        RefreshSkillsUITK();
    }

    public void OnPlay()
    {
        // The play, back, reset and info handlers only forward to the presenter, which creates
        // itself on first use.
        Hub.Play();
    }

    public void OnBack()
    {
        Hub.Back();
    }

    public void OnResetSkillsClick()
    {
        Hub.ResetSkills();
    }

    public void OnMoreInfos()
    {
        Hub.MoreInfos();
    }

    /// <summary>
    /// Adapter that gives the presenter read access to RiftMng and PlayerMng and wraps their async
    /// calls.
    /// </summary>
    sealed class HubData : UR.Game.Screens.RiftHub.IRiftHubData
    {
        readonly RiftView view;
        public HubData(RiftView view) { this.view = view; }

        public bool HasRun
        {
            // True only when a rift exists and has moved past step NEW.
            get { Rift r = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null; return r != null && r.Step != RiftConfig.STEP.NEW; }
        }
        /// <summary>
        /// Unlike HasRun, this reads RiftMng.Instance without a null check; a missing run does not block.
        /// </summary>
        public bool ResetBlockedByRun { get { Rift r = RiftMng.Instance.CurrentRift; return r != null && r.Step != RiftConfig.STEP.NEW; } }
        public int ResetCost { get { return RiftMng.Instance.ResetCost; } }
        public bool ExplorerUnlocked { get { return RiftMng.Instance.IsExplorerTabUnlocked(); } }

        /// <summary>
        /// With no rift player loaded, both outs are 0 and the result is false.
        /// </summary>
        public bool LacksPlayableCharacters(out int min, out int now)
        {
            RiftPlayer rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
            min = rp != null ? rp.MinPlayableCharacters : 0;
            now = rp != null ? rp.NbPlayableCharacters : 0;
            return rp != null && rp.LacksPlayableCharacters;
        }

        public void CreateNewRift(Action ok, Action failed)
        {
            // The captured view is tested with Unity's overloaded ==, so after the view is
            // destroyed neither callback reaches the presenter.
            RiftMng.Instance.CreateNewRift(() => { if (view == null) return; ok(); },
                                           () => { if (view == null) return; failed(); });
        }

        public void FetchRanking(Action<Ranking> done)
        {
            // GetRanking's callback carries no data, so the ranking is read from RiftMng once it
            // completes.
            RiftMng.Instance.GetRanking(() => { if (view == null) return; done(RiftMng.Instance.Ranking); });
        }

        public Player Me { get { return PlayerMng.Instance != null ? PlayerMng.Instance.Player : null; } }

        public void ResetSkills(Action done)
        {
            // The rift player is reloaded after the reset, so the refreshed skill points exist
            // before done runs; done is skipped when HomeScene is gone.
            RiftMng.Instance.ResetSkills(() => RiftMng.Instance.GetRiftPlayer(() => {
                if (HomeScene.Instance != null) done();
            }));
        }
    }

    /// <summary>
    /// Navigation side of the presenter: screen changes, site links, objectives and popups.
    /// </summary>
    sealed class HubNavigation : UR.Game.Screens.RiftHub.IRiftHubNavigation
    {
        readonly RiftView view;
        public HubNavigation(RiftView view) { this.view = view; }

        public void ShowRift() { ScenesMng.Instance.ShowRift(); }
        public void Back()
        {
            NewUI.OrientationService.BackToApp();
            HomeScene.Instance.OnPlay(); // back to the home hub
        }
        public void OpenSite(string path) { LinkURL.OpenSitePage(path); }
        public void ShowObjectives()
        {
            if (RiftDialogsUITKView.Instance != null) RiftDialogsUITKView.Instance.ShowObjectives();
        }
        /// <summary>
        /// Hides the badge at once; the next RefreshInfosUITK shows it again if the count is still
        /// above 0.
        /// </summary>
        public void HideObjectivesBadge()
        {
            if (view.objBadge != null) view.objBadge.style.display = DisplayStyle.None;
        }
        public void Alert(string titleKey, string textKey, params object[] args)
        {
            // Reuse the project popup system (GenericPopupView unified API)
            GenericPopupView.HorizontalInstance.Show(T._(titleKey), Text(textKey, args), false);
        }
        public void Confirm(string titleKey, string textKey, object[] args, Action yes)
        {
            // The yes action is passed as the confirm callback and null as the other one.
            GenericPopupView.HorizontalInstance.Show(T._(titleKey), Text(textKey, args), yes, null, false);
        }
        /// <summary>
        /// Formats with arguments only when some are given; null or empty args use the plain
        /// translation.
        /// </summary>
        static string Text(string key, object[] args)
        {
            return args == null || args.Length == 0 ? T._(key) : T._(key, args);
        }
    }

    // ------------------------------------------------------------------
    // Hub presenter: owns the play, reset and ranking flows; the ranking
    // DTOs come straight from the server.
    // ------------------------------------------------------------------

    RiftHubPresenter hub;
    /// <summary>
    /// Created on first use and subscribed once; OnDestroy unsubscribes and disposes it.
    /// </summary>
    RiftHubPresenter Hub
    {
        get
        {
            if (hub == null)
            {
                hub = new RiftHubPresenter(new HubData(this), new HubNavigation(this));
                hub.Changed += OnHubChanged;
            }
            return hub;
        }
    }

    /// <summary>
    /// The change value is a flag set, so one notification can refresh several parts; Play together
    /// with Ranking, for example, re-renders both.
    /// </summary>
    void OnHubChanged(RiftHubChange c)
    {
        if ((c & RiftHubChange.Play) != 0) RefreshPlayUITK();
        if ((c & RiftHubChange.Skills) != 0) RefreshSkills();
        if ((c & RiftHubChange.Ranking) != 0) RenderRankingUITK();
    }

    /// <summary>
    /// Runs on every enable, and each time ends in ShowRiftUITK, which reuses the built UI when its
    /// root is still live.
    /// </summary>
    protected void OnEnable()
    {
        // Lock landscape for as long as the Rift is up
        NewUI.OrientationService.LockLandscape();
        SoundMng.Instance.PlayMusic("music_home_*", true, true);
        HomeScene.Instance.ShowRiftBackground();
        Telemetry.ScreenView("rift_view");
        ShowRiftUITK();
    }

    // Leaving the hub closes the skills modal
    protected void OnDisable()
    {
        // OnDisable only closes the skills modal.
        RiftSkillsModal.Close();
    }

    protected void OnDestroy()
    {
        if (hub != null) { hub.Changed -= OnHubChanged; hub.Dispose(); }
    }

    // Ranking overlay (UITK sheet over the hub)
    VisualElement rankRoot, rankScrim, rankPanel, rankList, rankMeRow;

    /// <summary>
    /// Same sheet pattern as the intro: picking is off until opened, and the scrim, the hero close
    /// button and a swipe all close it. The player's own row stays hidden until RenderRankingUITK
    /// has data for it.
    /// </summary>
    void BuildRankingOverlay()
    {
        rankRoot = NewUI.UITK.E("rift-rank-root gp-root");
        rankRoot.pickingMode = PickingMode.Ignore;
        rankScrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(rankScrim, CloseRankingUITK);
        rankRoot.Add(rankScrim);

        rankPanel = NewUI.UITK.E("sheet gp-sheet rift-rank-sheet rk-site");
        rankPanel.Add(NewUI.UITK.E("grab"));
        // Hero: clan art backdrop with the gold header over it, the card list
        // threaded into the same sheet below
        VisualElement hero = NewUI.UITK.E("rk-hero");
        var clans = ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
        // A random clan backdrop per build, as in ArrangeHero.
        Clan clan = clans != null && clans.Count > 0 ? clans[UnityEngine.Random.Range(0, clans.Count)] : null;
        Sprite bg = clan != null ? ClansMng.Instance.GetClanBackground(clan) : null;
        if (bg != null) hero.style.backgroundImage = new StyleBackground(bg);
        VisualElement fade = NewUI.UITK.E("rk-hero-fade");
        fade.pickingMode = PickingMode.Ignore;
        hero.Add(fade);
        VisualElement heroTxt = NewUI.UITK.E("rk-hero-txt");
        heroTxt.pickingMode = PickingMode.Ignore;
        heroTxt.Add(NewUI.UITK.L("rk-hero-title komik", T._("Ranking")));
        heroTxt.Add(NewUI.UITK.L("rk-hero-sub", "The Rift"));
        hero.Add(heroTxt);
        Label heroClose = NewUI.UITK.CloseBtn(CloseRankingUITK);
        heroClose.AddToClassList("rk-hero-close");
        hero.Add(heroClose);
        rankPanel.Add(hero);
        ScrollView body = NewUI.UITK.SheetScroll(null);
        rankList = body.contentContainer;
        rankPanel.Add(body);
        NewUI.UITK.EnableSheetSwipe(body, rankPanel, CloseRankingUITK);

        rankMeRow = NewUI.UITK.E("rk-me ur-skin");
        NewUI.UrSkin.Attach(rankMeRow);
        rankMeRow.style.display = DisplayStyle.None;
        rankPanel.Add(rankMeRow);

        rankRoot.Add(rankPanel);
        riftRoot.Add(rankRoot);
    }

    /// <summary>
    /// Opens at once with a placeholder and the player row hidden, then asks the presenter to load.
    /// The data arrives later through OnHubChanged and RenderRankingUITK. Callable only after
    /// BuildRiftUITK has built the overlay.
    /// </summary>
    void OpenRankingUITK()
    {
        NewUI.UITK.CancelClose(rankPanel);
        rankRoot.pickingMode = PickingMode.Position;
        rankScrim.AddToClassList("on"); rankPanel.AddToClassList("on");
        NewUI.UITK.SheetIn(rankPanel);
        rankList.Clear();
        rankList.Add(NewUI.UITK.L("empty-note muted", "…"));
        rankMeRow.style.display = DisplayStyle.None;
        Hub.LoadRanking();
    }

    void RenderRankingUITK()
    {
        // Skips rendering while the list is detached or the presenter has not loaded a ranking
        // yet.
        if (rankList == null || rankList.panel == null || !Hub.RankingLoaded) return;
        rankList.Clear();
        Ranking ranking = Hub.Ranking;
        if (ranking == null || ranking.RankingLines == null || ranking.RankingLines.Count == 0)
        {
            rankList.Add(NewUI.UITK.L("tiny t3", T._("No ranking.")));
        }
        else
        {
            IReadOnlyList<RankingLine> lines = ranking.RankingLines;
            // Podium: visual pedestal order 2nd, 1st, 3rd by rank
            VisualElement row = NewUI.UITK.E("rk-podium-row");
            // Indices 1, 0, 2 put first place in the middle. With only 2 lines the loop adds
            // indices 1 and 0 and skips 2.
            foreach (int idx in new[] { 1, 0, 2 })
                if (idx < lines.Count) row.Add(RiftPodiumStep(lines[idx]));
            rankList.Add(row);
            // Lines from index 3 on become plain rows under the podium.
            for (int i = 3; i < lines.Count; i++) rankList.Add(RiftRankRow(lines[i]));
        }

        // The player row appears only when the server sends a line for the player; otherwise it
        // stays hidden from OpenRankingUITK.
        if (ranking != null && ranking.PlayerRankingLine != null)
        {
            PlayerRankingLine me = ranking.PlayerRankingLine;
            Player player = Hub.Me;
            rankMeRow.Clear();
            rankMeRow.style.display = DisplayStyle.Flex;
            VisualElement rk = NewUI.UITK.E("rk-me-k");
            rk.Add(NewUI.UITK.L("rk-me-kt", T._("Your rank").ToUpperInvariant()));
            // A rank of 0 or less shows a dash instead of a number.
            rk.Add(NewUI.UITK.L("rk-me-rank comics", me.Rank > 0 ? BradaRio.GetCleanNumber(me.Rank) : "—"));
            rankMeRow.Add(rk);
            if (player != null) rankMeRow.Add(NewUI.UITK.Avatar(player, "rk-me-av"));
            VisualElement nm = NewUI.UITK.E("rk-me-b");
            nm.Add(NewUI.UITK.L("rk-me-n komik", player != null ? player.Name : T._("You")));
            rankMeRow.Add(nm);
            rankMeRow.Add(NewUI.UITK.E("rk-me-mid")); // pushes the score to the right edge
            rankMeRow.Add(NewUI.UITK.L("rk-me-score komik", BradaRio.GetCleanNumber(me.Score) + " " + T._("pts")));
        }
    }

    // Rank podium step, built from the ranking line fields alone
    VisualElement RiftPodiumStep(RankingLine line)
    {
        // The step class, the crown and the plate all use the rank clamped to 1..3, so a line with
        // rank 4 in the third slot shows as 3.
        int r = Mathf.Clamp(line.Rank, 1, 3);
        VisualElement step = NewUI.UITK.E("rk-step r" + r);
        VisualElement card = NewUI.UITK.E("rk-step-card");
        card.Add(NewUI.UITK.PodiumCrown(r));
        VisualElement av = NewUI.UITK.E("rk-step-av");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemoteRift(line.PictureURL, av);
        VisualElement frameOv = NewUI.UITK.AvatarFrameOverlay(line.AvatarFrame);
        if (frameOv != null) av.Add(frameOv);
        card.Add(av);
        card.Add(NewUI.UITK.L("rk-step-n komik", line.Name));
        if (!string.IsNullOrEmpty(line.Club)) card.Add(NewUI.UITK.L("rk-step-club", line.Club));
        VisualElement sc = NewUI.UITK.E("rk-step-sv");
        sc.Add(NewUI.UITK.L("rk-step-s komik", BradaRio.GetCleanNumber(line.Score)));
        sc.Add(NewUI.UITK.L("rk-step-pts komik", T._("pts")));
        card.Add(sc);
        step.Add(card);
        VisualElement plate = NewUI.UITK.E("rk-step-plate");
        plate.Add(NewUI.UITK.L("rk-step-rank comics", r.ToString()));
        step.Add(plate);
        return step;
    }

    // Rank row straight from the ranking line
    VisualElement RiftRankRow(RankingLine line)
    {
        VisualElement row = NewUI.UITK.E("rank-row");
        // Ranks of 3 or better get the gold class.
        row.Add(NewUI.UITK.L(line.Rank <= 3 ? "pos gold komik" : "pos komik", "#" + line.Rank));
        VisualElement av = NewUI.UITK.E("av");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemoteRift(line.PictureURL, av);
        VisualElement frameOv = NewUI.UITK.AvatarFrameOverlay(line.AvatarFrame);
        if (frameOv != null) av.Add(frameOv);
        row.Add(av);
        VisualElement mid = NewUI.UITK.E("rank-b");
        mid.style.flexGrow = 1;
        VisualElement nmRow = NewUI.UITK.E("nm-row");
        nmRow.Add(NewUI.UITK.L("nm komik", line.Name));
        Sprite certSprite = NewUI.UITK.CertificationSprite(line.CertificationLevel);
        if (certSprite != null)
        {
            VisualElement cert = NewUI.UITK.E("pi-cert");
            cert.style.backgroundImage = new StyleBackground(certSprite);
            nmRow.Add(cert);
        }
        mid.Add(nmRow);
        // Sub line reads grade, then "Lvl" and the level passed through ToDisplayedLevel.
        mid.Add(NewUI.UITK.L("sub", line.Grade + " · " + T._("Lvl") + " " + BradaRio.ToDisplayedLevel(line.Level)));
        row.Add(mid);
        row.Add(NewUI.UITK.L("rank-score komik", BradaRio.GetCleanNumber(line.Score)));
        return row;
    }

    // Remote portrait load for ranking/podium rows
    void LoadRemoteRift(string url, VisualElement ve)
    {
        // Both the podium and the rows load their avatar through this one wrapper.
        NewUI.UITK.LoadRemote(url, ve);
    }

    /// <summary>
    /// Same close pattern as the intro: input is released only in the completion callback.
    /// </summary>
    void CloseRankingUITK()
    {
        if (rankPanel == null) return;
        NewUI.UITK.CloseSheet(rankScrim, rankPanel, () =>
        {
            rankPanel.RemoveFromClassList("on");
            if (rankRoot != null) rankRoot.pickingMode = PickingMode.Ignore;
        });
    }

    /// <summary>
    /// For each branch index, an index into IdentityNames and BranchColors; empty until the first
    /// skills refresh.
    /// </summary>
    int[] branchIdentity = Array.Empty<int>();
    RiftSkillTree.Node[] branchRoots = Array.Empty<RiftSkillTree.Node>();

    /// <summary>
    /// Zoom factor shared by the wheel, the zoom buttons, centering and fitting.
    /// </summary>
    float gScale = 1f;
    /// <summary>
    /// Graph size in graph units; these defaults hold until RefreshSkillsUITK lays out a tree.
    /// </summary>
    float graphW = 1000f, graphH = 700f;
    /// <summary>
    /// Graph-local center of the root station, set after each layout and used by CenterOnRoot and
    /// the fit.
    /// </summary>
    Vector2 rootPos;
    /// <summary>
    /// Cleared on each show and build, so the first layout after either one re-frames the tree.
    /// </summary>
    bool didInitialCenter;
    /// <summary>
    /// Whether ApplyGoldRelief has been run on the current pCta.
    /// </summary>
    bool ctaReliefApplied;

    static readonly Color MutedRing = new Color(0.47f, 0.5f, 0.57f, 0.35f);

    /// <summary>
    /// -1 means nothing is selected; DrawStationLit draws the ring on the station whose skill ID
    /// matches.
    /// </summary>
    int selectedSkillID = -1;
    /// <summary>
    /// Branch indices switched off in the legend; their links and stations are skipped until
    /// switched back on.
    /// </summary>
    readonly HashSet<int> hiddenBranches = new HashSet<int>();
    /// <summary>
    /// Indexed in parallel with IdentityNames in BuildLegendRows, so it needs an entry for each
    /// identity.
    /// </summary>
    static readonly string[] IdentitySubs = { "damage & allies", "vision & loot", "lives & defense", "meta & progression" };
    // Link geometry, kept apart from drawing so the legend toggles redraw
    // instantly
    struct LinkRec { public float ax, ay, bx, by; public Color color; public bool acq, avail; public int branch; }
    /// <summary>
    /// Rebuilt on each skills refresh; DrawLines only reads it, so redraws and animation need no
    /// tree walk.
    /// </summary>
    readonly List<LinkRec> links = new List<LinkRec>();
    /// <summary>
    /// Stations repainted on every Tick so their halo animates; all of them are available stations.
    /// </summary>
    readonly List<VisualElement> pulsers = new List<VisualElement>();
    readonly List<VisualElement> availStations = new List<VisualElement>();

    /// <summary>
    /// Lines every 80 px from 80 up to the far edge minus 40. With graphW=902 the vertical lines
    /// fall at x=80, 160, … 800, since 880 passes 862.
    /// </summary>
    void DrawGrid(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(0.35f, 0.39f, 0.45f, 1f);
        p.lineWidth = 1f;
        const float margin = TreeSideMargin;
        for (float x = 80f; x <= graphW - margin; x += 80f)
        { p.BeginPath(); p.MoveTo(new Vector2(x, 60)); p.LineTo(new Vector2(x, graphH - margin)); p.Stroke(); }
        for (float y = 80f; y <= graphH - margin; y += 80f)
        { p.BeginPath(); p.MoveTo(new Vector2(80, y)); p.LineTo(new Vector2(graphW - margin, y)); p.Stroke(); }
    }

    /// <summary>
    /// Draws each link by the state of the child it leads to. Links on hidden branches are skipped,
    /// but hub links with a negative branch always draw.
    /// </summary>
    void DrawLines(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;
        for (int i = 0; i < links.Count; i++)
        {
            LinkRec l = links[i];
            if (l.branch >= 0 && hiddenBranches.Contains(l.branch)) continue;
            Vector2 a = new Vector2(l.ax, l.ay), b = new Vector2(l.bx, l.by);
            // An unlocked link gets a wide faint halo, then a solid 7 px core over it.
            if (l.acq)
            {
                p.strokeColor = new Color(l.color.r, l.color.g, l.color.b, 0.25f);
                p.lineWidth = 13f;
                p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
                p.strokeColor = new Color(l.color.r, l.color.g, l.color.b, 0.98f);
                p.lineWidth = 7f;
                p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
                // Moving energy packet
                float t = (animT * 0.42f + i * 0.17f) % 1f;
                // The per-link offset of i*0.17 keeps the packets out of step; each one crosses
                // its link once per 1/0.42 ≈ 2.4 units of animT.
                Vector2 pk = Vector2.Lerp(a, b, t);
                p.fillColor = new Color(1f, 1f, 1f, 0.85f);
                p.BeginPath(); p.Arc(pk, 3f, Angle.Turns(0), Angle.Turns(1)); p.Fill();
            }
            else
            {
                // Broken line
                float jx = (Mathf.PerlinNoise(animT * 1.7f, i) - 0.5f) * 5f;
                // PerlinNoise returns about 0..1, so each offset stays within about ±2.5 px;
                // swapping jx and jy on the far end makes the two ends wobble differently.
                float jy = (Mathf.PerlinNoise(i, animT * 1.7f) - 0.5f) * 5f;
                Vector2 a2 = a + new Vector2(jx, jy), b2 = b + new Vector2(jy, jx);
                p.strokeColor = new Color(l.color.r, l.color.g, l.color.b, 0.32f);
                p.lineWidth = 6f;
                p.BeginPath(); p.MoveTo(a2); p.LineTo(b2); p.Stroke();
                // Available links get a signal-colored dash pattern over the straight, unjittered
                // segment.
                if (l.avail)
                {
                    p.strokeColor = new Color(SignalColor.r, SignalColor.g, SignalColor.b, 0.85f);
                    p.lineWidth = 3f;
                    Vector2 dir = (b - a); float len = dir.magnitude; dir.Normalize();
                    // 2 px dashes every 10 px; a 214 px link gets dashes at d = 0, 10, … 210, 22
                    // in all.
                    for (float d = 0; d < len; d += 10f)
                    {
                        Vector2 s = a + dir * d, e = a + dir * Mathf.Min(d + 2f, len);
                        p.BeginPath(); p.MoveTo(s); p.LineTo(e); p.Stroke();
                    }
                }
            }
        }
    }

    void Tick(TimerState _)
    {
        // Matches the 33 ms schedule, so animT runs at about one unit per second.
        animT += 0.033f;
        if (linesLayer != null) linesLayer.MarkDirtyRepaint();
        // Available stations breathe with the signal
        for (int i = 0; i < pulsers.Count; i++) pulsers[i].MarkDirtyRepaint();
    }

    // Skills panel (bottom-right)
    VisualElement panel, pGlyphTile, pGlyphIc, pTagDot;
    /// <summary>
    /// Filled by SelectSkill; pCta's look and click target change with the selected skill's state.
    /// </summary>
    Label pName, pTagName, pDesc, pState, pCta;
    /// <summary>
    /// The skill the CTA unlocks, or -1 so that a click does nothing.
    /// </summary>
    int pendingUnlockID = -1;

    /// <summary>
    /// acq, avail, col and branch are the values captured when the station was built, so they hold
    /// until RefreshSkillsUITK rebuilds the stations; the skill points are read live.
    /// </summary>
    void SelectSkill(RiftSkill skill, bool acq, bool avail, Color col, int branch)
    {
        selectedSkillID = skill.ID;
        pName.text = RiftConfig.GetSkillTitle(skill);
        Sprite icon = RiftConfig.GetSkillIcon(skill);
        // A missing icon clears the image through a null Texture2D, as StyleBackground needs a
        // typed value.
        pGlyphIc.style.backgroundImage = icon != null ? new StyleBackground(icon) : (StyleBackground)(Texture2D)null;
        pGlyphIc.style.unityBackgroundImageTintColor = col;
        pTagDot.style.backgroundColor = col;
        pTagName.text = T._("Line") + " · " + BranchLabel(branch);
        pDesc.text = RiftConfig.GetSkillDescription(skill);

        RiftPlayer rp = RiftMng.Instance.RiftPlayer;
        // Removes the classes and inline styles of the previous selection, so each state branch
        // below starts from the same base.
        pCta.RemoveFromClassList("on"); pCta.RemoveFromClassList("off"); pCta.RemoveFromClassList("done");
        pCta.style.backgroundImage = StyleKeyword.Null;
        pCta.style.borderBottomWidth = 0f;
        pState.style.color = StyleKeyword.Null;
        if (acq)
        {
            pState.text = "◆ " + T._("Signal restored");
            // Unlocked skills color their state text with BranchColors[1], whatever the skill's
            // branch.
            pState.style.color = BranchColors[1];
            pCta.AddToClassList("done");
            pCta.text = T._("Unlocked");
            pCta.SetEnabled(false);
        }
        else if (avail)
        {
            bool canUnlock = rp != null && rp.AvailableSkillPoints > 0;
            pState.text = T._("Available");
            pState.style.color = SignalColor;
            pCta.AddToClassList(canUnlock ? "on" : "off");
            pCta.text = T._("Unlock · {0} pt", new object[] { 1 });
            pCta.SetEnabled(canUnlock);
            // The active CTA is a gold button with a bottom bevel
            if (canUnlock)
            {
                // The gold relief is applied once per build; on later selections the gradient and
                // bottom border, cleared by the reset above, are set again inline.
                if (!ctaReliefApplied)
                {
                    NewUI.UITK.ApplyGoldRelief(pCta);
                    ctaReliefApplied = true;
                }
                else
                {
                    pCta.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientV("#FFE76B,#EFA200"));
                    pCta.style.borderBottomWidth = 2f;
                }
            }
        }
        else
        {
            // A ParentID of 0 has no parent title to show, so a dash stands in the message.
            string anchor = skill.ParentID != 0 ? RiftConfig.GetSkillTitle(skill.ParentID) : "—";
            pState.text = "⚠ " + T._("Signal lost · requires : {0}", new object[] { anchor });
            pState.style.color = new Color(0.49f, 0.52f, 0.58f);
            pCta.AddToClassList("off");
            pCta.text = T._("Locked");
            pCta.SetEnabled(false);
        }

        // Unlock button
        int skillID = skill.ID;
        bool canAct = avail && rp != null && rp.AvailableSkillPoints > 0;
        // No lambda stacking: re-selecting a skill must not add a second click
        // callback (the old one unlocked the PREVIOUSLY selected skill)
        pCta.UnregisterCallback<ClickEvent>(OnCtaClick);
        // Unlockable only when the skill is available and a point is free; otherwise -1 turns the
        // click into a no-op.
        pendingUnlockID = canAct ? skillID : -1;
        pCta.RegisterCallback<ClickEvent>(OnCtaClick);

        panel.AddToClassList("show");
        linesLayer.MarkDirtyRepaint();
        // Repaints the stations so the selection ring moves to the new skill.
        RepaintStations();
    }

    /// <summary>
    /// A method group gives the same delegate each time, so the unregister in SelectSkill removes
    /// it.
    /// </summary>
    void OnCtaClick(ClickEvent _) { if (pendingUnlockID >= 0) UnlockSkillUITK(pendingUnlockID); }

    // Close the skills detail and drop the highlighted ring
    void DeselectSkill()
    {
        // Only the selection ID and the panel class change; the panel's contents stay until the
        // next selection.
        selectedSkillID = -1;
        panel.RemoveFromClassList("show");
        RepaintStations();
    }

    /// <summary>
    /// Every child of graphEl besides the two layers is a station, and each draws its own selection
    /// ring.
    /// </summary>
    void RepaintStations()
    {
        foreach (var c in graphEl.Children())
        {
            if (c == gridLayer || c == linesLayer) continue;
            c.MarkDirtyRepaint();
        }
    }

    string BranchLabel(int branch)
    {
        // A negative branch is the hub itself; an index with no identity gives an empty label.
        if (branch < 0) return T._("The Rift");
        if (branchIdentity != null && branch < branchIdentity.Length)
            return T._(IdentityNames[branchIdentity[branch]]);
        return "";
    }

    /// <summary>
    /// Rebuilds the state badges and one row per identity that has branches, while the title stays.
    /// Identity 3 always gets a row, even with no branches, in which case clicking it does nothing.
    /// </summary>
    void BuildLegendRows(RiftSkillTree.Node root)
    {
        if (legendEl == null) return;
        while (legendEl.childCount > 1) legendEl.RemoveAt(legendEl.childCount - 1); // keep the static title

        // State badges the stations share
        VisualElement states = NewUI.UITK.E("lstates");
        string[][] stateDefs =
        {
            new[] { "ok", "\uF00C", T._("Unlocked") },
            new[] { "plus", "\uF067", T._("Available") },
            new[] { "lock", "\uF023", T._("Locked") },
        };
        foreach (string[] def in stateDefs)
        {
            VisualElement row = NewUI.UITK.E("lstate");
            VisualElement badge = NewUI.UITK.E("rift-st-badge lbadge " + def[0]);
            badge.Add(NewUI.UITK.L("fas", def[1]));
            row.Add(badge);
            row.Add(NewUI.UITK.L("lname", def[2]));
            states.Add(row);
        }
        legendEl.Add(states);

        for (int i = 0; i < IdentityNames.Length; i++)
        {
            List<int> branches = new List<int>();
            // Groups branch indices by identity, so one legend row controls every branch of that
            // identity.
            for (int b = 0; b < branchCount; b++) if (branchIdentity[b] == i) branches.Add(b);
            if (branches.Count == 0 && i != 3) continue;
            int cat = i;
            // A row shows as off when its first branch is hidden; the click handler toggles from
            // that same branch.
            bool hide0 = branches.Count > 0 && hiddenBranches.Contains(branches[0]);
            VisualElement row = NewUI.UITK.E("lrow" + (hide0 ? " off" : ""));
            VisualElement sw = NewUI.UITK.E("sw");
            sw.style.backgroundColor = BranchColors[cat];
            row.Add(sw);
            row.Add(NewUI.UITK.L("lname", T._(IdentityNames[cat])));
            row.Add(NewUI.UITK.L("lsub", T._(IdentitySubs[cat])));
            NewUI.UITK.OnClick(row, () =>
            {
                if (branches.Count == 0) return;
                bool hide = hiddenBranches.Contains(branches[0]);
                // All branches of the row follow the first one: with branches 2 and 5 and branch 2
                // hidden, both are shown again, otherwise both are hidden.
                foreach (int b in branches) { if (hide) hiddenBranches.Remove(b); else hiddenBranches.Add(b); }
                if (hide) row.RemoveFromClassList("off"); else row.AddToClassList("off");
                // A full refresh rebuilds links, stations and the legend rows, so this row element
                // is replaced too.
                RefreshSkillsUITK();
            });
            legendEl.Add(row);
        }
    }

    void UnlockSkillUITK(int skillID)
    {
        // Unlocks on the server, reloads the rift player so points and skills are current, then
        // refreshes the hub; no failure callback is passed.
        RiftMng.Instance.UnlockSkill(skillID, () => RiftMng.Instance.GetRiftPlayer(OnSkillUnlockedUITK));
    }

    void OnSkillUnlockedUITK()
    {
        // Same destroyed-view guard as the load callbacks, since this can arrive after the screen
        // closes.
        if (this == null || riftRoot == null) return;
        RefreshInfosUITK();
        RefreshSkillsUITK();
        // Gold counter bump
        if (ptsValue != null)
        {
            // Scales the points value to 1.4 and resets it after the 220 delay given to Once.
            ptsValue.style.scale = new Scale(new Vector3(1.4f, 1.4f, 1f));
            NewUI.UITK.Once(ptsValue, () => ptsValue.style.scale = new Scale(Vector3.one), 220);
        }
    }

    void OnObjectivesUITK()
    {
        Hub.OpenObjectives();
    }

    /// <summary>
    /// Runs on every change. It rebuilds the tree from FirstSkill, refreshes the open modal and the
    /// points, then, only while the canvas is visible, lays out rows, resizes the graph, rebuilds
    /// links, stations and legend, and frames or clamps the view.
    /// </summary>
    void RefreshSkillsUITK()
    {
        if (graphEl == null) return;
        RiftSkill first = RiftMng.Instance.FirstSkill;
        // With no first skill loaded, the previous tree and layout stay as they are.
        if (first == null) return;
        skillTree = RiftSkillTree.Build(first);
        RiftSkillTree.Node root = skillTree.Root;
        branchRoots = skillTree.BranchRoots;
        branchCount = skillTree.BranchCount;
        branchIdentity = skillTree.BranchIdentity;

        RiftSkillsModal.RefreshIfOpen();
        RiftPlayer rp0 = RiftMng.Instance.RiftPlayer;
        if (ptsValue != null) ptsValue.text = rp0 != null ? rp0.AvailableSkillPoints.ToString() : "0";

        // Skip the graph layout while the canvas is hidden
        if (canvasEl != null && canvasEl.style.display == DisplayStyle.None) return;

        float leaves = 0; int maxDepth = 0;
        AssignRows(root, ref leaves, ref maxDepth);
        // Rows come from the leaf count, at least 1. With 5 leaves and depth 3 the graph is 130*2
        // + 3*214 = 902 wide and 130*2 + 4*120 = 740 tall.
        int rows = Mathf.Max(1, Mathf.CeilToInt(leaves));
        graphW = PAD * 2 + (maxDepth * COL_W);
        graphH = PAD * 2 + (rows - 1) * ROW_H;
        graphEl.style.width = graphW;
        graphEl.style.height = graphH;
        gridLayer.style.width = graphW; gridLayer.style.height = graphH;
        linesLayer.style.width = graphW; linesLayer.style.height = graphH;

        RiftPlayer rp = RiftMng.Instance.RiftPlayer;
        if (ptsValue != null) ptsValue.text = rp != null ? rp.AvailableSkillPoints.ToString() : "0";

        // Reset dynamic children (keep grid + lines)
        for (int i = graphEl.childCount - 1; i >= 0; i--)
        {
            // Walks backwards, so RemoveAt does not shift the children still to be checked.
            var c = graphEl[i];
            if (c != gridLayer && c != linesLayer) graphEl.RemoveAt(i);
        }
        // Cleared together, so the draw callbacks never see links or pulsers from the old tree.
        links.Clear(); pulsers.Clear(); availStations.Clear();

        CollectLinks(root, rp);
        BuildStations(root, rp);
        BuildLegendRows(root);
        // Set after layout, since Pos reads the row value that AssignRows just wrote.
        rootPos = Pos(root);
        linesLayer.MarkDirtyRepaint();
        gridLayer.MarkDirtyRepaint();

        // Frame the full tree on first open
        if (!didInitialCenter)
        {
            // The flag is set before centering, so later refreshes, such as after an unlock or a
            // legend toggle, keep the player's pan and zoom and only clamp them.
            didInitialCenter = true;
            CenterOnRoot();
            // Next frame: re-center with final canvas size
            canvasEl.schedule.Execute(CenterOnRoot).StartingIn(0);
        }
        else
        {
            ApplyGraph();
        }
    }

    Color BranchColor(int branch)
    {
        // The hub, and any branch without an identity, take HubColor; the modulo wraps identity
        // indices past the palette length.
        if (branch < 0 || branchIdentity == null || branch >= branchIdentity.Length) return HubColor;
        return BranchColors[branchIdentity[branch] % BranchColors.Length];
    }

    /// <summary>
    /// Post-order layout: leaves take consecutive rows 0, 1, 2, … and each parent sits at the mean
    /// of its children's rows. Children at rows 0, 1 and 2 put the parent at 1. It also records the
    /// deepest depth for the graph width.
    /// </summary>
    void AssignRows(RiftSkillTree.Node n, ref float leaf, ref int maxDepth)
    {
        if (n.depth > maxDepth) maxDepth = n.depth;
        float y;
        if (n.children.Count == 0) { y = leaf; leaf += 1f; }
        else
        {
            float sum = 0;
            foreach (RiftSkillTree.Node c in n.children) { AssignRows(c, ref leaf, ref maxDepth); sum += c.y; }
            y = sum / n.children.Count;
        }
        n.y = y;
    }

    /// <summary>
    /// Maps depth to a column and the row value to y; depth 2 at row 1.5 lands at (130+428,
    /// 130+180) = (558, 310).
    /// </summary>
    Vector2 Pos(RiftSkillTree.Node n) { return new Vector2(PAD + n.depth * COL_W, PAD + n.y * ROW_H); }

    // Shared tree state predicates (RiftSkillTree)
    static bool IsUnlocked(RiftSkillTree.Node n, RiftPlayer rp) { return RiftSkillTree.IsUnlocked(n, rp); }

    /// <summary>
    /// Both state checks are delegated to RiftSkillTree, so the graph and the skills modal agree on
    /// unlocked and available.
    /// </summary>
    static bool IsAvailable(RiftSkillTree.Node n, RiftPlayer rp) { return RiftSkillTree.IsAvailable(n, rp); }

    /// <summary>
    /// With the hero built, this opens the inline panel; only without it does it fall back to the
    /// modal.
    /// </summary>
    void OpenSkillsModal()
    {
        // The hub's skill panel is an inline strip inside the hero, not an overlay
        if (heroSkills != null) { ShowSkillPanel(); return; }
        RiftSkillsModal.Show(skillTree, OnSkillUnlockedUITK);
    }

    /// <summary>
    /// Pre-order walk that adds one record per parent-to-child edge, taking color, state and branch
    /// from the child, so a link lights up when the skill it leads to is unlocked.
    /// </summary>
    void CollectLinks(RiftSkillTree.Node n, RiftPlayer rp)
    {
        Vector2 a = Pos(n);
        foreach (RiftSkillTree.Node c in n.children)
        {
            Vector2 b = Pos(c);
            Color col = BranchColor(c.branch);
            bool acq = IsUnlocked(c, rp), avail = IsAvailable(c, rp);
            links.Add(new LinkRec { ax = a.x, ay = a.y, bx = b.x, by = b.y, color = col, acq = acq, avail = avail, branch = c.branch });
            CollectLinks(c, rp);
        }
    }

    void BuildStations(RiftSkillTree.Node n, RiftPlayer rp)
    {
        // Hub nodes always get a station; a hidden branch's node is skipped, but the walk still
        // visits its children.
        if (n.branch < 0 || !hiddenBranches.Contains(n.branch)) AddStation(n, rp);
        foreach (RiftSkillTree.Node c in n.children) BuildStations(c, rp);
    }

    /// <summary>
    /// Each station is a 68 px box centered on its position: the -34 offset here matches the
    /// (34,34) center in DrawStation. Forks and the root draw larger. The state flags are captured
    /// at build time for drawing and selection.
    /// </summary>
    void AddStation(RiftSkillTree.Node n, RiftPlayer rp)
    {
        bool acq = IsUnlocked(n, rp), avail = IsAvailable(n, rp);
        bool inter = n.depth == 0 || n.children.Count >= 2;
        bool cap = n.children.Count == 0;
        Color col = BranchColor(n.branch);
        Vector2 pos = Pos(n);

        VisualElement st = NewUI.UITK.E("rift-station");
        st.style.left = pos.x - 34; st.style.top = pos.y - 34;
        st.generateVisualContent += (MeshGenerationContext ctx) =>
        {
            DrawStation(ctx, n.skill.ID, col, acq, avail, inter, cap);
        };
        Sprite icon = RiftConfig.GetSkillIcon(n.skill);
        if (icon != null)
        {
            VisualElement glyph = NewUI.UITK.E("rift-st-ic");
            glyph.pickingMode = PickingMode.Ignore;
            glyph.style.backgroundImage = new StyleBackground(icon);
            // Unlocked and available icons are untinted white; locked ones are dimmed grey.
            glyph.style.unityBackgroundImageTintColor = (acq || avail) ? Color.white : new Color(0.59f, 0.62f, 0.68f, 0.45f);
            st.Add(glyph);
        }

        // Labels in the lower half of the content band, and the root's label, go below the
        // station. With graphH=740 the midpoint is 130 + 480*0.5 = 370, so a station at y=370 gets
        // its label below.
        bool below = pos.y >= PAD + Mathf.Max(1f, graphH - PAD * 2f) * 0.5f || n.depth == 0;
        string title = RiftConfig.GetSkillTitle(n.skill);
        Label label = NewUI.UITK.L("rift-st-label " + (below ? "below" : "above") + (acq ? "" : avail ? " avail" : " locked"), title);
        label.pickingMode = PickingMode.Ignore;
        st.Add(label);

        VisualElement badge = NewUI.UITK.E("rift-st-badge " + (acq ? "ok" : avail ? "plus" : "lock"));
        badge.pickingMode = PickingMode.Ignore;
        badge.Add(NewUI.UITK.L("fas", acq ? "\uF00C" : avail ? "\uF067" : "\uF023"));
        st.Add(badge);

        // Available stations are registered for per-tick repaint, so their halo breathes.
        if (avail) { pulsers.Add(st); availStations.Add(st); }
        RiftSkill skill = n.skill;
        // The click passes this station's captured state to SelectSkill.
        NewUI.UITK.OnClick(st, () => SelectSkill(skill, acq, avail, col, n.branch));
        VisualElement stationEl = st;
        // Focusing a station, for example by keyboard navigation, pans it clear of the canvas
        // edges.
        st.RegisterCallback<FocusEvent>(_ => EnsureSkillVisible(stationEl));
        graphEl.Add(st);
    }

    void DrawStation(MeshGenerationContext ctx, int id, Color col, bool acq, bool avail, bool inter, bool cap)
    {
        Painter2D p = ctx.painter2D;
        // Fixed center of the 68 px station box.
        Vector2 c = new Vector2(34, 34);
        p.lineCap = LineCap.Round;
        DrawStationLit(p, c, id, col, acq, avail, inter);
    }

    // Station disc: unlocked, available (pulsing) or locked
    void DrawStationLit(Painter2D p, Vector2 c, int id, Color col, bool acq, bool avail, bool inter)
    {
        // Forks and the root draw at radius 25, other stations at 22; the selection ring sits 8 px
        // outside that.
        float r = inter ? 25f : 22f;
        // Selection ring
        if (selectedSkillID == id) { p.strokeColor = new Color(1f, 1f, 1f, 0.95f); p.lineWidth = 2f; p.BeginPath(); p.Arc(c, r + 8f, Angle.Turns(0), Angle.Turns(1)); p.Stroke(); }
        if (acq)
        {
            // Unlocked: a 30 % branch-color halo, a fill darkened 35 % toward black, and a white 3
            // px rim.
            p.fillColor = new Color(col.r, col.g, col.b, 0.30f);
            p.BeginPath(); p.Arc(c, r + 5f, Angle.Turns(0), Angle.Turns(1)); p.Fill();
            p.fillColor = Color.Lerp(col, Color.black, 0.35f);
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Fill();
            p.strokeColor = Color.white;
            p.lineWidth = 3f;
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Stroke();
        }
        else if (avail)
        {
            // bt swings between 0 and 1 about every 2.2 units of animT. As the halo grows from r+3
            // to r+10 its alpha fades from 0.35 to 0.05.
            float bt = Mathf.Sin(animT * 2.85f) * 0.5f + 0.5f;
            p.fillColor = new Color(SignalColor.r, SignalColor.g, SignalColor.b, Mathf.Lerp(0.35f, 0.05f, bt));
            p.BeginPath(); p.Arc(c, Mathf.Lerp(r + 3f, r + 10f, bt), Angle.Turns(0), Angle.Turns(1)); p.Fill();
            p.fillColor = new Color(0.08f, 0.08f, 0.11f, 1f);
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Fill();
            p.strokeColor = SignalColor;
            p.lineWidth = 4f;
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Stroke();
        }
        else
        {
            // Locked: dark fill with a thin grey rim and no halo.
            p.fillColor = new Color(0.10f, 0.11f, 0.13f, 1f);
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Fill();
            p.strokeColor = new Color(0.36f, 0.38f, 0.43f, 1f);
            p.lineWidth = 2f;
            p.BeginPath(); p.Arc(c, r, Angle.Turns(0), Angle.Turns(1)); p.Stroke();
        }
    }
}
