/*
 * Shows a list of rewards either as a UI Toolkit bottom sheet or, on instances without a bound
 * UIDocument, as the legacy popup filled with prefabs under rewardsLayout. On the sheet path,
 * ShowRewardsUITK activates the object and hands the list to the lazily created presenter. When
 * the presenter reports Opened, the view mounts the platform composition and opens the sheet. It
 * then saves and reconfigures the reward camera, creates the RenderTexture and spawns one handler
 * per item. Closing reverses this in FinishHideUITK: handlers and texture are destroyed, the saved
 * camera settings are restored, the presenter is told and the object is deactivated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;

/// <summary>
/// UIDocument view for the Light Rewards sheet. The grid cells are sized by the presenter. Each
/// reward's 3D handler model is drawn by the reward camera on its own layer into one shared
/// RenderTexture. That texture is clipped to the scroll viewport, and the handlers are repositioned
/// over their cells every tick. When no UIDocument is bound, the legacy popup path
/// (ShowRewards / Hide) is used instead.
/// </summary>
public class LightRewardsView : MonoBehaviour, ILightRewardsViewCompositionHost, IInit
{
    ILightRewardsViewComposition composition;
    /// <summary>
    /// Reading this property creates the presenter, subscribes OnLrChanged and builds the
    /// composition in one step. So composition is set before the presenter can raise Changed.
    /// </summary>
    public UR.Game.Screens.LightRewards.LightRewardsPresenter Presenter { get { if (presenter == null) { presenter = new UR.Game.Screens.LightRewards.LightRewardsPresenter(new LightRewardsHost()); presenter.Changed += OnLrChanged; composition = CreateComposition(NewUI.UiPlatforms.Current()); } return presenter; } }
    UR.Game.Screens.LightRewards.LightRewardsPresenter presenter;
    ILightRewardsViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        // Passes this view as the host, so the composition reaches BuildRewardsUITK and the cell
        // constant through the explicit interface members below.
        return UR.Game.Screens.UiCompositions.Create<ILightRewardsViewCompositionHost, ILightRewardsViewComposition>(p, this);
    }
    void ILightRewardsViewCompositionHost.BuildRewardsUITK() { BuildRewardsUITK(); }
    float ILightRewardsViewCompositionHost.LR_LAND_CELL_WORLD => LR_LAND_CELL_WORLD;
    /// <summary>
    /// Uses the field rather than the property, so a view that was never shown does not create a
    /// presenter just to dispose it.
    /// </summary>
    void OnDestroy() { (presenter)?.Dispose(); }
    /// <summary>
    /// The predicate makes the cancel action apply only after BuildRewardsUITK has run and while a
    /// document is bound.
    /// </summary>
    void OnEnable() { NewUI.UICancel.Register(this, () => lrBuilt && uiDocument != null, HideUITK, 900); }
    void OnDisable() { NewUI.UICancel.Unregister(this); }

    [Header("UI Toolkit"), SerializeField] UIDocument uiDocument;
    [SerializeField] StyleSheet uiTheme;
    [SerializeField] Camera rewardsCamera; // the 3D reward camera
    [Tooltip("World distance from the reward camera at which the 3D items are placed.")]
    [SerializeField] float uitkDist = 10f;
    /// <summary>
    /// The three base scales are chosen per reward kind in LoadRewardsUITK and passed to
    /// composition.ArtScale every tick.
    /// </summary>
    [SerializeField] float uitkCardScale = 0.1747f;
    [SerializeField] float uitkRewardScale = 0.275f;
    [SerializeField] float uitkStickerScale = 0.1747f;
    /// <summary>
    /// Applied as the rotation of every visible handler on each tick.
    /// </summary>
    [SerializeField] Vector3 uitkEuler = new Vector3(90f, 0f, 0f);
    /// <summary>
    /// Only the RGB is used; the camera clear colour gets alpha 0.
    /// </summary>
    [SerializeField] Color uitkBg = new Color(0.055f, 0.043f, 0.098f, 1f);
    const float LR_LAND_CELL_WORLD = 3.65f;

    public GameObject UITKCardRewardPrefab => cardRewardPrefab;
    public GameObject UITKRewardPrefab => rewardPrefab;
    public GameObject UITKStickerRewardPrefab => stickerRewardPrefab;
    public Camera UITKRewardsCamera => rewardsCamera;
    public float UITKDist => uitkDist;
    public float UITKCardScale => uitkCardScale;
    public float UITKRewardScale => uitkRewardScale;
    public float UITKStickerScale => uitkStickerScale;
    public Vector3 UITKEuler => uitkEuler;
    public static void SetRewardLayerRecursively(GameObject go, int layer) { SetLayerRecursively(go, layer); }

    /// <summary>
    /// Pairs a grid cell with the 3D handler drawn over it; the handler follows the cell's
    /// worldBound each tick.
    /// </summary>
    class LrItem { public VisualElement Cell; public Transform Handler; public float Scale; }
    readonly List<LrItem> lrItems = new List<LrItem>();
    VisualElement lrRoot, lrGridContent, lrScrim, lrSheet, lrRtClip;
    Image lrRt;
    ScrollView lrScroll;
    Label lrCloseBtn;
    RenderTexture lrRT;
    /// <summary>
    /// True while lrSaved* hold the camera's original settings. It keeps a second open from
    /// overwriting them with the already modified values.
    /// </summary>
    bool lrCamSaved;
    Transform lrHandlerRoot;
    IVisualElementScheduledItem lrRepaint, lrWorldTick;
    /// <summary>
    /// Set at the end of BuildRewardsUITK; it gates the cancel predicate, handler positioning and
    /// the animated close.
    /// </summary>
    bool lrBuilt;
    CameraClearFlags lrSavedClear; Color lrSavedBg; int lrSavedMask; bool lrSavedOrtho; float lrSavedOrthoSize;

    // ===================================================== UI Toolkit =====================================================
    // Dedicated layer for the UI Toolkit reward handlers; the reward camera renders only this layer while the sheet is open.
    const int LR_LAYER = 19;
    public const int UITKRewardLayer = LR_LAYER; // handlers live here
    /// <summary>
    /// Init assigns one of these two according to isHorizontal; the instance initialised last wins.
    /// </summary>
    public static LightRewardsView Instance;
    public static LightRewardsView HorizontalInstance;
    [SerializeField] bool isHorizontal;
    [SerializeField] DraggablePopup popup;
    [SerializeField] GameObject rewardPrefab, cardRewardPrefab, stickerRewardPrefab;
    [SerializeField] Transform rewardsLayout;
    List<Reward> rewardsToShow;

    void ShowRewardsUITK(List<Reward> rewards, string title = null, string caption = null)
    {
        gameObject.SetActive(true);
        Presenter.Show(rewards, title, caption);
    }
    void OnLrChanged(UR.Game.Screens.LightRewards.LightRewardsChange c)
    {
        // Bit test on the change flags: changes without Opened are ignored.
        if ((c & UR.Game.Screens.LightRewards.LightRewardsChange.Opened) == 0) return;
        // OpenLrSheet and the focus call dereference lrScrim, lrSheet and lrCloseBtn, so the sheet
        // elements must exist after this call.
        composition.Mount();
        OpenLrSheet();
        NewUI.UINavMng.FocusInitial(lrCloseBtn);
        // The texture must exist before it becomes the camera's target below.
        EnsureLrRT();
        if (rewardsCamera != null)
        {
            // Captured only on the first open since the last restore; FinishHideUITK puts these
            // values back.
            if (!lrCamSaved) { lrCamSaved = true; lrSavedClear = rewardsCamera.clearFlags; lrSavedBg = rewardsCamera.backgroundColor; lrSavedMask = rewardsCamera.cullingMask; lrSavedOrtho = rewardsCamera.orthographic; lrSavedOrthoSize = rewardsCamera.orthographicSize; }
            rewardsCamera.clearFlags = CameraClearFlags.Color;
            // Zero alpha leaves pixels without a handler transparent, so the sheet shows through
            // the layered image.
            rewardsCamera.backgroundColor = new Color(uitkBg.r, uitkBg.g, uitkBg.b, 0f);
            rewardsCamera.cullingMask = (1 << LR_LAYER); // only the UI handlers' own layer
            // orthographicSize is not set here; PositionLrHandlers recomputes it every tick.
            rewardsCamera.orthographic = true;
            rewardsCamera.targetTexture = lrRT;
        }
        if (lrRt != null) lrRt.image = lrRT;
        // Runs after the camera points at the texture, so the new handlers render into it at once.
        LoadRewardsUITK();
    }

    void BuildRewardsUITK()
    {
        // Clearing the root first keeps a rebuild from stacking a second sheet on the old one.
        lrRoot = uiDocument.rootVisualElement; lrRoot.Clear();
        // The Contains check avoids attaching the theme twice across rebuilds.
        if (uiTheme != null) { if (!lrRoot.styleSheets.Contains(uiTheme)) lrRoot.styleSheets.Add(uiTheme); }
        PlatformStyles.Add(lrRoot);
        lrRoot.AddToClassList("root"); lrRoot.AddToClassList("topbar-root"); lrRoot.AddToClassList("gp-root");

        lrScrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(lrScrim, HideUITK);
        lrRoot.Add(lrScrim);

        lrSheet = NewUI.UITK.E("sheet gp-sheet msg-sheet lr-sheet");
        lrSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titleRow = NewUI.UITK.E("fa-title-row"); titleRow.style.flexGrow = 1;
        // A title literal from the presenter takes precedence over the localized default key.
        titleRow.Add(NewUI.UITK.L("h3 komik", Presenter.TitleLiteral ?? T._(UR.Game.Screens.LightRewards.LightRewardsPresenter.RewardsKey)));
        head.Add(titleRow);
        lrCloseBtn = NewUI.UITK.Btn("sh-close", "\uF00D", HideUITK);
        head.Add(lrCloseBtn);
        lrSheet.Add(head);
        if (Presenter.Caption != null)
        {
            var c = NewUI.UITK.L("lr-caption", Presenter.Caption);
            c.style.whiteSpace = WhiteSpace.Normal;
            lrSheet.Add(c);
        }

        // Grid: re-size the cells whenever the root's geometry changes.
        lrRoot.RegisterCallback<GeometryChangedEvent>(_ => RelayoutLrGrid());
        lrScroll = new ScrollView(ScrollViewMode.Vertical);
        lrScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        lrScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // A zero minimum height with shrink 1 lets the scroll view give up height inside the
        // sheet, so the items scroll instead of overflowing.
        lrScroll.style.minHeight = 0; lrScroll.style.flexShrink = 1;
        lrGridContent = lrScroll.contentContainer;
        lrGridContent.style.flexDirection = FlexDirection.Row;
        // Row direction with wrapping turns the fixed-size cells into a centred grid.
        lrGridContent.style.flexWrap = Wrap.Wrap;
        lrGridContent.style.justifyContent = Justify.Center;
        lrGridContent.style.paddingLeft = lrGridContent.style.paddingRight = 16;
        lrGridContent.style.paddingTop = 6; lrGridContent.style.paddingBottom = 10;
        lrSheet.Add(lrScroll);
        NewUI.UITK.EnableSheetSwipe(lrScroll, lrSheet, HideUITK); // swipe-down-to-close
        lrRoot.Add(lrSheet);

        // The 3D handlers: one RT layered over the sheet, clipped to the viewport rect.
        lrRtClip = NewUI.UITK.E("lr-rt-clip"); lrRtClip.pickingMode = PickingMode.Ignore;
        // Both the clip and the image ignore picking, so taps and drags reach the sheet and scroll
        // view beneath.
        lrRt = new Image { scaleMode = ScaleMode.ScaleAndCrop }; lrRt.AddToClassList("lr-rt"); lrRt.pickingMode = PickingMode.Ignore;
        lrRtClip.Add(lrRt);
        lrRoot.Add(lrRtClip);
        // Created once and reused; every handler is parented here, so all of them sit under this
        // view.
        if (lrHandlerRoot == null) { var go = new GameObject("LightRewardHandlers"); go.transform.SetParent(transform, false); lrHandlerRoot = go.transform; }
        // The texture changes without UI Toolkit noticing, so the image is marked dirty every
        // frame to show the new pixels.
        lrRepaint = lrRt.schedule.Execute(() => lrRt.MarkDirtyRepaint()).Every(0);
        lrWorldTick = lrRoot.schedule.Execute(PositionLrHandlers).Every(0);
        lrBuilt = true;
    }

    void LoadRewardsUITK()
    {
        // Destroys the previous handlers and grid cells, so each load starts empty.
        ClearLrItems();
        foreach (var it in Presenter.Items)
        {
            var r = it.Reward;
            var cell = NewUI.UITK.E("lr-cell");
            lrGridContent.Add(cell);
            Transform handler; float scale;
            // The kind selects the prefab and base scale: a Card item, for example, uses
            // cardRewardPrefab and uitkCardScale (0.1747 by default).
            if (it.Kind == UR.Game.Screens.LightRewards.LightRewardKind.Card)
            {
                // The layer must be set on the whole hierarchy, because the camera's culling mask
                // contains only this layer.
                var go = Instantiate(cardRewardPrefab, lrHandlerRoot, false); SetLayerRecursively(go, LR_LAYER);
                go.GetComponent<RewardCardHandlerPrefab>().SetCard(r.Card, true); handler = go.transform; scale = uitkCardScale;
            }
            else if (it.Kind == UR.Game.Screens.LightRewards.LightRewardKind.Sticker)
            {
                var go = Instantiate(stickerRewardPrefab, lrHandlerRoot, false); SetLayerRecursively(go, LR_LAYER);
                // The reward's Value is cast to int and used as the sticker id.
                go.GetComponent<RewardStickerHandlerPrefab>().SetSticker(StickerzHandler.Stickers[(int)r.Value], true); handler = go.transform; scale = uitkStickerScale;
            }
            else
            {
                var go = Instantiate(rewardPrefab, lrHandlerRoot, false); SetLayerRecursively(go, LR_LAYER);
                go.GetComponent<RewardPrefab>().SetReward(r, true); handler = go.transform; scale = uitkRewardScale;
            }
            lrItems.Add(new LrItem { Cell = cell, Handler = handler, Scale = scale });
        }
        // Sizes the new cells at once if the viewport already has a width; otherwise the retry
        // path takes over.
        RelayoutLrGrid();
    }

    // Once the grid has a real width, the presenter picks the cell size for the item count and height budget.
    void RelayoutLrGrid()
    {
        if (lrScroll == null || lrItems.Count == 0) return;
        // Before the first layout the width is NaN or near zero, so the method reschedules itself
        // through UITK.Once instead of sizing cells from a bogus width.
        float w = lrScroll.contentViewport.layout.width; if (float.IsNaN(w) || w <= 1f) { NewUI.UITK.Once(lrScroll, RelayoutLrGrid, 16); return; }
        // The presenter returns the cell width and height from the item count, viewport width and
        // the height left for the grid.
        UR.Game.Screens.LightRewards.LightRewardsPresenter.CellSize(lrItems.Count, w, LrGridHeightBudget(), out var cw, out var ch);
        foreach (var it in lrItems)
        {
            it.Cell.style.width = cw; it.Cell.style.height = ch;
            // Six units on each side, so each cell occupies its size plus 12 in both directions.
            it.Cell.style.marginLeft = it.Cell.style.marginRight = 6; it.Cell.style.marginTop = it.Cell.style.marginBottom = 6;
        }
    }
    /// <summary>
    /// Missing elements contribute 0 to the height inputs the presenter uses.
    /// </summary>
    float LrGridHeightBudget() => UR.Game.Screens.LightRewards.LightRewardsPresenter.GridHeightBudget(lrRoot != null ? lrRoot.layout.height : 0f, lrSheet != null ? lrSheet.layout.height : 0f, lrScroll != null ? lrScroll.layout.height : 0f);
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

    void PositionLrHandlers()
    {
        if (!lrBuilt || rewardsCamera == null || lrRoot == null) return;
        // Makes the orthographic view as tall as the perspective frustum at uitkDist. For example,
        // a 60° field of view at distance 10 gives 10 × tan 30° ≈ 5.77.
        rewardsCamera.orthographicSize = uitkDist * Mathf.Tan(rewardsCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Skips the tick while the root has no usable size, since the scale factors below divide
        // by it.
        var rb = lrRoot.worldBound; if (!Finite(rb.width) || !Finite(rb.height) || rb.width <= 1f) return;
        // Converts panel units to screen pixels; a 540-wide root on a 1080-pixel screen gives sx =
        // 2.
        float sx = Screen.width / rb.width, sy = Screen.height / rb.height;
        // Falls back to the whole root when there is no scroll view.
        var clipW = lrScroll != null ? lrScroll.contentViewport.worldBound : rb;
        if (lrRtClip != null && lrRt != null && Finite(clipW.width) && clipW.width > 1f)
        {
            // The clip box sits on the viewport. The image inside is offset back by the same
            // amount and sized to the root, so its pixels stay aligned with the full-screen
            // texture and only the viewport part shows.
            float left = clipW.x - rb.x, top = clipW.y - rb.y;
            lrRtClip.style.left = left; lrRtClip.style.top = top; lrRtClip.style.width = clipW.width; lrRtClip.style.height = clipW.height;
            lrRt.style.left = -left; lrRt.style.top = -top; lrRt.style.width = rb.width; lrRt.style.height = rb.height;
        }
        foreach (var it in lrItems)
        {
            if (it.Handler == null) continue;
            var cb = it.Cell.worldBound;
            // Handlers whose cell has no width or lies entirely above or below the viewport are
            // deactivated, so scrolled-out items disappear.
            if (!Finite(cb.x) || !(cb.width > 0f) || !(cb.yMax > clipW.yMin) || !(cb.yMin < clipW.yMax)) { if (it.Handler.gameObject.activeSelf) it.Handler.gameObject.SetActive(false); continue; }
            if (!it.Handler.gameObject.activeSelf) it.Handler.gameObject.SetActive(true);
            // Takes the cell centre in screen pixels and flips Y, because screen coordinates start
            // at the bottom and panel coordinates at the top.
            float pxX = (cb.x + cb.width * 0.5f) * sx, pxY = Screen.height - (cb.y + cb.height * 0.5f) * sy;
            if (!Finite(pxX) || !Finite(pxY)) continue;
            var wp = rewardsCamera.ScreenToWorldPoint(new Vector3(pxX, pxY, uitkDist));
            if (!Finite(wp.x) || !Finite(wp.y) || !Finite(wp.z)) continue;
            it.Handler.position = wp;
            // Cell width in pixels times world units per pixel. A 100-unit cell with sx 2,
            // orthographicSize 5 and height 1920 gives 200 × 10 / 1920 ≈ 1.04.
            float cellWorld = cb.width * sx * (2f * rewardsCamera.orthographicSize / Screen.height);
            it.Handler.localScale = Vector3.one * composition.ArtScale(it.Scale, cb.width, cellWorld);
            it.Handler.rotation = Quaternion.Euler(uitkEuler);
        }
    }

    /// <summary>
    /// Recurses through every descendant so the whole model renders on the camera's layer.
    /// </summary>
    static void SetLayerRecursively(GameObject go, int layer) { go.layer = layer; foreach (Transform t in go.transform) SetLayerRecursively(t.gameObject, layer); }

    void ClearLrItems()
    {
        // Null checks cover handlers that Unity has already destroyed.
        foreach (var it in lrItems) if (it.Handler != null) Destroy(it.Handler.gameObject);
        lrItems.Clear();
        if (lrGridContent != null) lrGridContent.Clear();
    }

    void EnsureLrRT()
    {
        // Keep one screen-sized RenderTexture; recreate it when the screen size changes.
        if (lrRT != null && lrRT.width == Screen.width && lrRT.height == Screen.height) return;
        if (lrRT != null)
        {
            // Detaches the texture from the camera before releasing it.
            if (rewardsCamera != null && rewardsCamera.targetTexture == lrRT) rewardsCamera.targetTexture = null;
            lrRT.Release(); Destroy(lrRT);
        }
        // A minimum of 2 on each side keeps the texture valid for a zero-sized screen; it has a
        // 24-bit depth buffer.
        lrRT = new RenderTexture(Mathf.Max(2, Screen.width), Mathf.Max(2, Screen.height), 24);
        lrRT.Create();
    }

    void OpenLrSheet()
    {
        NewUI.UITK.CancelClose(lrSheet); lrScrim.AddToClassList("on"); lrSheet.AddToClassList("on");
        NewUI.UITK.SheetIn(lrSheet);
        if (lrScroll != null) lrScroll.scrollOffset = Vector2.zero; // always reopen at the top
    }
    void HideUITK()
    {
        // Not built yet: finish the hide immediately.
        if (!lrBuilt) { FinishHideUITK(); return; }
        // FinishHideUITK runs as the completion callback of the close animation.
        NewUI.UITK.CloseSheet(lrScrim, lrSheet, FinishHideUITK);
    }

    void FinishHideUITK()
    {
        // The null-conditionals cover a hide that arrives before the sheet was built.
        lrScrim?.RemoveFromClassList("on"); lrSheet?.RemoveFromClassList("on");
        ClearLrItems();
        // Restores only when settings were saved, so a second finish leaves the camera alone.
        if (rewardsCamera != null && lrCamSaved)
        {
            lrCamSaved = false;
            if (rewardsCamera.targetTexture == lrRT) rewardsCamera.targetTexture = null;
            rewardsCamera.clearFlags = lrSavedClear; rewardsCamera.backgroundColor = lrSavedBg;
            rewardsCamera.cullingMask = lrSavedMask;
            rewardsCamera.orthographic = lrSavedOrtho; rewardsCamera.orthographicSize = lrSavedOrthoSize;
        }
        // The texture is destroyed on every close; EnsureLrRT creates a fresh one on the next
        // open.
        if (lrRT != null) { lrRT.Release(); Destroy(lrRT); lrRT = null; }
        if (lrRt != null) lrRt.image = null;
        // Uses the field, so closing never creates a presenter.
        presenter?.Closed();
        gameObject.SetActive(false);
    }

    public LightRewardsView() { }

    /// <summary>
    /// Adapter that lets the presenter reach the scene singletons it needs.
    /// </summary>
    sealed class LightRewardsHost : UR.Game.Screens.LightRewards.ILightRewardsHost
    {
        public void CloseBattleZoom() { if (BattleScene.Instance != null) BattleScene.Instance.CardInBattleZoomedUI.CloseZoomNow(); }
        public void HideInfoCard() { if (InfoCardView.Instance != null && InfoCardView.Instance.isActiveAndEnabled) InfoCardView.Instance.Hide(); }
        public bool HasSticker(int id) => StickerzHandler.Stickers.ContainsKey(id);
        public void LogView() { FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "LightRewardsView"); }
    }

    /// <summary>
    /// Picks this view if it has a document, else the portrait instance, else the horizontal one;
    /// with none, the legacy overload runs.
    /// </summary>
    public void ShowRewards(List<Reward> rewards, string title, string caption)
    {
        // Prefer whichever instance has the UIDocument panel; else the legacy path.
        LightRewardsView target = uiDocument != null ? this
            : (Instance != null && Instance.uiDocument != null) ? Instance
            : (HorizontalInstance != null && HorizontalInstance.uiDocument != null) ? HorizontalInstance : null;
        if (target == null) { ShowRewards(rewards); return; }
        target.ShowRewardsUITK(rewards, title, caption);
    }
    public void ShowRewards(List<Reward> rewards)
    {
        // The UI Toolkit sheet is used when a document is bound; otherwise fall back to the legacy popup.
        if (uiDocument != null) { ShowRewardsUITK(rewards); return; }
        LightRewardsView target = Instance != null && Instance.uiDocument != null ? Instance
            : (HorizontalInstance != null && HorizontalInstance.uiDocument != null) ? HorizontalInstance : null;
        // The target != this check keeps the call from re-entering itself; a match on this falls
        // through to the legacy popup.
        if (target != null && target != this) { target.ShowRewardsUITK(rewards); return; }
        // In a battle or rift scene the portrait instance hands off to the horizontal one.
        if (!isHorizontal)
        {
            // The portrait instance passes the call to the horizontal one whenever a battle or
            // rift scene exists.
            if (BattleScene.Instance != null || RiftScene.Instance != null) { HorizontalInstance.ShowRewards(rewards); return; }
        }
        if (BattleScene.Instance != null) BattleScene.Instance.CardInBattleZoomedUI.CloseZoomNow();
        popup.Show(false);
        rewardsToShow = rewards;
        if (InfoCardView.Instance.isActiveAndEnabled) InfoCardView.Instance.Hide();
        LoadRewards();

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "LightRewardsView");
    }

    private void LoadRewards()
    {
        int idx = 0;
        // Removes the previous previews before adding new ones.
        foreach (Transform child in rewardsLayout) Destroy(child.gameObject);

        foreach (Reward r in rewardsToShow)
        {
            // Matches on the Type string. A sticker whose id is not in StickerzHandler.Stickers
            // falls through to the generic reward prefab.
            if (rewardsToShow[idx].Type.Equals("card"))
            {
                GameObject item = Instantiate(cardRewardPrefab, rewardsLayout, false);
                // Cards and stickers get a scale of 25; generic rewards get 40.
                item.transform.localScale = new Vector3(25, 25, 25);
                item.GetComponent<RewardCardHandlerPrefab>().SetCard(rewardsToShow[idx].Card, true);
            }
            else if (rewardsToShow[idx].Type.Equals("sticker") && StickerzHandler.Stickers.ContainsKey((int)rewardsToShow[idx].Value))
            {
                GameObject item = Instantiate(stickerRewardPrefab, rewardsLayout, false);
                item.transform.localScale = new Vector3(25, 25, 25);
                item.GetComponent<RewardStickerHandlerPrefab>().SetSticker(StickerzHandler.Stickers[(int)rewardsToShow[idx].Value], true);
            }
            else
            {
                GameObject item = Instantiate(rewardPrefab, rewardsLayout, false);
                item.transform.localScale = new Vector3(40, 40, 40);
                item.GetComponent<RewardPrefab>().SetReward(rewardsToShow[idx], true);
            }
            idx++;
        }
    }

    // Destroy the legacy previews and hide the panel.
    public void Hide()
    {
        foreach (Transform child in rewardsLayout) Destroy(child.gameObject);
        popup.Hide(false);
    }

    /// <summary>
    /// Registers the static instance as soon as the component wakes.
    /// </summary>
    void Awake() => Init();

    public void Init()
    {
        if (isHorizontal) HorizontalInstance = this;
        else Instance = this;
    }
}
