/*
 * Builds and runs the shop screen in UI Toolkit along one of two paths. When the presenter switch
 * is on and the display is touch, a ShopPresenter owns the catalogue and a per-form-factor
 * composition draws it, reaching this view's private state through IShopViewCompositionHost.
 * Otherwise the view loads packs straight from ShopMng and draws the sections into bview itself.
 * PreInitialize builds the scaffold and PostInitializeWithAnimationsDone loads data, so nothing
 * renders before the intro animation ends. Around the catalogue it keeps 3D card stages rendered
 * off-screen, a separate lottery info sheet, and a post-purchase animation that flies a coin into
 * each gauge that grew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Shop;
using UR.UI.Foundation;
using UR.Game;

/// <summary>
/// Implements the composition host so a phone or tablet composition can read and replace the
/// scroll, body and gauge elements this view later relies on, without those fields becoming public.
/// </summary>
public class ShopView : View, IShopViewCompositionHost {
    static class ShopSvc {
        //Reroute the shop's services onto the engine singletons. Only the call
        //surface this view needs — nothing else.
        public static ShopMng Shop => ShopMng.Instance;
        public static FirebaseMng Firebase => FirebaseMng.Instance;
        public static SoundMng Sound => SoundMng.Instance;
        public static NewsMng News => NewsMng.Instance;
        public static HomeScene Home => HomeScene.Instance;
        public static ClansMng Clans => ClansMng.Instance;
        public static ClientParams Params => GameMng.Instance.ClientParameters;
        public static Dictionary<int, Card> CollectionCards => CardsDB.Instance.CollectionCards;
        public static GenericPopupView Popup => GenericPopupView.Instance;
        public static GenericToolTipView ToolTip => GenericToolTipView.Instance;
        public static ShopPackInfoView PackInfo => ShopPackInfoView.Instance;
        public static NewBloodsUITKView NewBloods => NewBloodsUITKView.Instance;
        public static ProfileUITKView Profile => ProfileUITKView.Instance;
        public static RewardsView Rewards => RewardsView.Instance;
        public static bool Unlocked(PassFeature f) => ClintCityPassView.Instance.IsFeatureUnlocked(f);
        public static void ShowCardInfos(Card c, string redirect, int level, string state, bool riftMode = false)
            => InfoCardView.Instance.ShowCardInfos(c, redirect, level, state, riftMode, null);
    }

    // Layer entries pushed for each shop popup, by popup id (LayerEntry carries no back-reference).
    readonly Dictionary<int, LayerEntry> popupEntries = new Dictionary<int, LayerEntry>();
    /// <summary>
    /// Product lookup for StartCreditsPurchase: a presenter product id is turned into the offer
    /// passed to creditsTap, and an id missing here makes that purchase report false.
    /// </summary>
    readonly Dictionary<string, AcuteProduct> creditsById = new Dictionary<string, AcuteProduct>();
    /// <summary>
    /// Chips made by TabChip, each carrying its tab key in userData so RefreshTabChips can move the
    /// "act" class; emptied before every rebuild so stale chips from an old body are not toggled.
    /// </summary>
    readonly List<Label> uiTabChips = new List<Label>();
    /// <summary>
    /// Either "packs" or "credits". PullState derives it from the presenter section, and
    /// RenderShopTab drops it back to "packs" when purchases are self-excluded.
    /// </summary>
    string shopTab = "packs";
    /// <summary>
    /// Routes layer-service results back to the presenter: both an answer and a cancel close the
    /// popup whose id sits in entry.State, and an entry whose State is not an int is ignored.
    /// </summary>
    sealed class ShopPopupBridge : IPopupPresenter
    {
        readonly ShopView view;
        public ShopPopupBridge(ShopView view) => this.view = view;
        public void OnAnswer(LayerEntry entry, object answer)
        { if (entry.State is int id) view.shopPresenter?.ClosePopup(id); }
        public void OnCancel(LayerEntry entry)
        { if (entry.State is int id) view.shopPresenter?.ClosePopup(id); }
    }

    //Gauge hook: the element a fed gauge lives in and how to show a value on it.
    sealed class GaugeHook
    {
        public VisualElement host;
        public Action<int> show;
    }

    /// <summary>
    /// Empty component whose only job is to give a new GameObject a MonoBehaviour for the lottery
    /// stages; destroying that GameObject in OnDestroy removes the host.
    /// </summary>
    class LottoStageHost : MonoBehaviour { }

    /// <summary>
    /// Price tag element per pack ID, written by PackCard (a repeated ID overwrites) and read by
    /// PlayGaugeFeed as the point the coin flies from.
    /// </summary>
    readonly Dictionary<int, VisualElement> packPriceTags = new Dictionary<int, VisualElement>();

    /// <summary>
    /// Depth in front of the singles camera at which cards are placed; it also sizes the
    /// orthographic view, e.g. 10.19 × tan(30°) ≈ 5.88 world units of half-height.
    /// </summary>
    [SerializeField] float scWorldDist = 10.19f;
    /// <summary>
    /// Rotation reapplied to every singles card each frame in PositionSinglesCards3D.
    /// </summary>
    [SerializeField] Vector3 scCardEuler = new Vector3(90, 0, 0);
    /// <summary>
    /// Each pair is the UI thumb a card must sit under and the prefab instance drawn there; cleared
    /// with the instances in ClearSinglesCards3D.
    /// </summary>
    readonly List<KeyValuePair<VisualElement, CollectionCardHandlerPrefab>> scCards = new List<KeyValuePair<VisualElement, CollectionCardHandlerPrefab>>();

    // One self-contained 3D stage per lottery slab, each on its own far-away cell.
    readonly List<NewUI.Card3DStage> lottoStages = new List<NewUI.Card3DStage>();
    /// <summary>
    /// Base offset for the first lottery stage; stage i is built at 33000 + i × 1000, so index 2
    /// lands at 35000.
    /// </summary>
    const float LOTTO_ISO_OFFSET = 33000f;

    // Host object the lottery stages run on. Built lazily and kept.
    MonoBehaviour lottoStageOwner;

    /// <summary>
    /// Lottery sheet parts, built by BuildLotterySheet; lotBuilt gates the build and is reset
    /// whenever lotDoc is destroyed on a rebuild of the shop.
    /// </summary>
    VisualElement lotScrim;
    VisualElement lotSheet;
    ScrollView lotBody;
    bool lotBuilt;


    /// <summary>
    /// Separate document for the lottery sheet so it can draw above the shop at its own sorting
    /// order while sharing the shop's panel settings.
    /// </summary>
    UIDocument lotDoc;
    VisualElement lotRoot;
    /// <summary>
    /// Parent transform for the hidden image loaders LoadRemoteImage creates, made on first use
    /// under this view.
    /// </summary>
    Transform shopLoaders;
    /// <summary>
    /// One-shot: invoked the first time pack data arrives on either path, then set to null.
    /// </summary>
    Action onPacksLoaded;
    /// <summary>
    /// Cleared in OnBack.
    /// </summary>
    Action onBuyPopupOpened;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument uiDocument;
    /// <summary>
    /// Added to the root only if not already present, so repeated mounts do not stack copies.
    /// </summary>
    [SerializeField] StyleSheet uiThemeStyleSheet;
    /// <summary>
    /// Document root; cleared and restyled on every build or mount.
    /// </summary>
    VisualElement uiRoot;
    /// <summary>
    /// Body container the legacy renderers write into; RenderShopTab swaps it temporarily to render
    /// into a sub-section.
    /// </summary>
    VisualElement bview;
    ScrollView uiScroll;
    /// <summary>
    /// Catalogue data, filled by PullState on the presenter path or by the LoadCardsPacks callback
    /// otherwise.
    /// </summary>
    List<CardsPack> uiPacks;
    List<ShopBundle> uiBundles;
    List<AcuteProduct> uiCreditsOffers;
    SkinGauge uiSkinGauge;
    /// <summary>
    /// Kept null when the server gauge has MaxValue 0, so the promo tile and its feed are skipped.
    /// </summary>
    PromoGauge uiPromoGauge;
    ImmortalLottery uiLottery;

    /// <summary>
    /// Write-only hooks set by callers before the shop loads.
    /// </summary>
    public Action OnPacksLoaded { set => onPacksLoaded = value; }
    public Action OnBuyPopupOpened { set => onBuyPopupOpened = value; }

    int numberOfCardsOffers;
    /// <summary>
    /// Stored and returned as set; nothing in this view reads it.
    /// </summary>
    public int NumberOfCardsOffers { get => numberOfCardsOffers; set => numberOfCardsOffers = value; }
    public GameObject BuyPopupGroup {
        get { return null; }
    }
    public GameObject BuyPackBtn {
        get { return null; }
    }

    /// <summary>
    /// Explicit host members: the composition builds its own scroll, body, pending note and badge
    /// and hands them back through these setters, which later calls such as RenderPending and
    /// RevealGauge use.
    /// </summary>
    VisualElement IShopViewCompositionHost.uiRoot {
        get { return uiRoot; }
    }
    ScrollView IShopViewCompositionHost.uiScroll {
        get { return uiScroll; }
        set { uiScroll = value; }
    }
    List<Label> IShopViewCompositionHost.uiTabChips {
        get { return uiTabChips; }
    }
    void IShopViewCompositionHost.OpenNewBloods() {
        OpenNewBloods();
    }
    void IShopViewCompositionHost.OpenHub() {
        HubUITKView.Show();
    }
    /// <summary>
    /// On the presenter path the presenter's answer wins; otherwise the client parameters are read
    /// directly.
    /// </summary>
    bool IShopViewCompositionHost.PurchasesSelfExcluded {
        get {
            return PresenterPathMounted
                ? shopPresenter.PurchasesSelfExcluded
                : ShopSvc.Params.PurchasesSelfExcluded;
        }
    }
    // Server-admin art cap for the pack row (<= 0 = default PackArtHeight).
    float packArtHeightOverride;
    /// <summary>
    /// Values of 0 or less fall back to PackArtHeight through ArtH.
    /// </summary>
    float IShopViewCompositionHost.PackArtHeightOverride {
        get { return packArtHeightOverride; }
        set { packArtHeightOverride = value; }
    }
    VisualElement IShopViewCompositionHost.pendingNote {
        get { return pendingNote; }
        set { pendingNote = value; }
    }
    VisualElement IShopViewCompositionHost.bview {
        get { return bview; }
        set { bview = value; }
    }
    void IShopViewCompositionHost.ClearSinglesCards3D() {
        ClearSinglesCards3D();
    }
    void IShopViewCompositionHost.ClearLottoStages() {
        ClearLottoStages();
    }
    VisualElement IShopViewCompositionHost.cfBadge {
        get { return cfBadge; }
        set { cfBadge = value; }
    }
    /// <summary>
    /// Drops both gauge hooks so a later feed cannot animate elements of a body that was replaced.
    /// </summary>
    void IShopViewCompositionHost.ResetGaugeHooks() {
        promoHook = null;
        cfHook = null;
    }
    Dictionary<int, VisualElement> IShopViewCompositionHost.packPriceTags {
        get { return packPriceTags; }
    }
    ImmortalLottery IShopViewCompositionHost.uiLottery {
        get { return uiLottery; }
    }
    VisualElement IShopViewCompositionHost.LotteryBanner(bool slabOnStand) {
        return LotteryBanner(slabOnStand);
    }
    List<CardsPack> IShopViewCompositionHost.uiPacks {
        get { return uiPacks; }
    }
    PromoGauge IShopViewCompositionHost.uiPromoGauge {
        get { return uiPromoGauge; }
    }
    SkinGauge IShopViewCompositionHost.uiSkinGauge {
        get { return uiSkinGauge; }
    }
    VisualElement IShopViewCompositionHost.ChromafluxBadge() {
        return ChromafluxBadge();
    }
    ShopPresenter IShopViewCompositionHost.shopPresenter {
        get { return shopPresenter; }
    }
    void IShopViewCompositionHost.RenderCreditsTab() {
        RenderCreditsTab();
    }
    void IShopViewCompositionHost.RenderSinglesTab() {
        RenderSinglesTab();
    }
    VisualElement IShopViewCompositionHost.PromoCard() {
        return PromoCard();
    }
    VisualElement IShopViewCompositionHost.PackCard(CardsPack p) {
        return PackCard(p);
    }
    VisualElement IShopViewCompositionHost.DefaultPopup(LayerEntry entry, ShopPopup popup) {
        return DefaultPopup(entry, popup);
    }
    VisualElement IShopViewCompositionHost.Marker(string itemId) {
        return Marker(itemId);
    }
    string IShopViewCompositionHost.AnchorPrefix {
        get { return AnchorPrefix; }
    }

    //---------- shop presenter path ----------
    static bool PresenterActive => ShopPresenterSwitch.Enabled && DisplayProfile.IsTouch;

    /// <summary>
    /// Created once by EnsurePresenter and disposed in DisposePresenterPath.
    /// </summary>
    ShopPresenter shopPresenter;
    ShopPurchaseService shopPurchaseService;
    IShopViewComposition composition;
    FormFactorDebouncer formFactor;
    /// <summary>
    /// Scheduler item sampling the screen every 100 ms; paused before a new one is started.
    /// </summary>
    IVisualElementScheduledItem formFactorTick;
    VisualElement pendingNote;
    ShopPopupBridge popupBridge;
    Action<AcuteProduct> creditsTap;
    /// <summary>
    /// True only while creditsTap runs inside StartCreditsPurchase.
    /// </summary>
    bool buyingThroughPresenter;
    /// <summary>
    /// Reset to false before creditsTap; StartCreditsPurchase returns it, so it reports true only
    /// if set during that tap.
    /// </summary>
    bool purchaseStarted;
    const string AnchorPrefix = "anchor:";
    /// <summary>
    /// Blocks CaptureScrollAnchor while a restore is still waiting for layout, so a half-laid-out
    /// offset cannot overwrite the saved anchor.
    /// </summary>
    bool anchorRestorePending;
    /// <summary>
    /// While set, SampleFormFactor neither hot-switches nor reapplies panel contracts.
    /// </summary>
    public static bool HoldFormFactor;
    /// <summary>
    /// Target form factor waiting for a dimensional transition to finish; only the latest request
    /// is kept.
    /// </summary>
    FormFactor? deferredSwitch;
    /// <summary>
    /// The transition manager this view subscribed to, kept so the handler can be removed.
    /// </summary>
    DimensionalTransitionManager awaitedTransition;

    public ShopPresenter Presenter => shopPresenter;
    /// <summary>
    /// Phone when no composition is mounted.
    /// </summary>
    public FormFactor CurrentFormFactor => composition == null ? FormFactor.Phone : composition.Kind;

    public OrientationPolicy AppliedOrientation { get; private set; }
    public bool SwitchDeferred => deferredSwitch.HasValue;

    /// <summary>
    /// Sets background, music and telemetry, then builds the empty scaffold; data loading waits for
    /// PostInitializeWithAnimationsDone.
    /// </summary>
    protected override System.Collections.IEnumerator PreInitialize() {
        ShopSvc.Home.ShowHomeBackground();
        ShopSvc.Home.LoadServerBackground(gameObject, ShopSvc.News.MobileBackground1URL, ShopSvc.Home.HomeBackground, false);
        ShopSvc.Sound.PlayMusic("music_home_*", true, true, false, 1f);
        RefreshMoney();
        Telemetry.ScreenView("shop_view", null);
        if (uiDocument != null) BuildShopUITK();
        yield return null;
    }

    /// <summary>
    /// Loads pack data only after the screen's entry animations, on whichever path BuildShopUITK
    /// chose.
    /// </summary>
    protected override System.Collections.IEnumerator PostInitializeWithAnimationsDone() {
        if (uiDocument != null) LoadShopUITK();
        yield return null;
    }

    private static bool CreditsShopAvailableUITK() => false;

    public void RefreshMoney() { RefreshShopWalletUITK(); }

    /// <summary>
    /// Clears the buy-popup hook first so it cannot fire after leaving the shop.
    /// </summary>
    public void OnBack() {
        onBuyPopupOpened = null;
        ShopSvc.Home.OnHome(false);
    }

    public void LoadPacks() {
        if (uiDocument != null) LoadShopUITK();
    }

    /// <summary>
    /// The gain text is built from the difference, e.g. 1200 to 1500 credits shows 300 formatted by
    /// GetCleanNumber and followed by the translated word.
    /// </summary>
    public void ShowCreditsIncreaseAnimation(long oldCredits, long newCredits) {
        ShopSvc.Sound.PlaySFX("card_sell", 1f);
        GenericFXsUI.Instance.SpawnFadingTextFromUICameraPosition("+" + BradaRio.GetCleanNumber(newCredits - oldCredits) + " " + T._("Credits"), true, GenericFXsUI.TEXT_COLOR.INCREASE, Vector2.zero, 2.0f, 1.5f, false);
        RefreshMoney();
    }

    /// <summary>
    /// No-op until a skin gauge has been received.
    /// </summary>
    public void OnSkinGauge() {
        if (uiSkinGauge == null) return;
        ShopSvc.PackInfo.Show(uiSkinGauge);
    }

    /// <summary>
    /// A null gauge keeps the previous one; the tab is re-rendered either way.
    /// </summary>
    public void SetSkinGauge(SkinGauge gauge) {
        if (gauge != null) uiSkinGauge = gauge;
        RenderShopTab();
    }

    public void OnPromoGauge() {
        if (uiPromoGauge == null) return;
        ShopSvc.PackInfo.Show(uiPromoGauge);
    }

    /// <summary>
    /// A gauge with MaxValue 0 is treated as no promo, so AddPackTiles does not place the promo
    /// tile.
    /// </summary>
    public void SetPromoGauge(PromoGauge gauge) {
        uiPromoGauge = gauge != null && gauge.MaxValue > 0 ? gauge : null;
        RenderShopTab();
    }

    // After a purchase: take in the new gauges, repaint, then animate what grew.
    public void OnPurchaseDone(PromoGauge gauge, SkinGauge skinGauge, ImmortalLottery lottery, CardsPack pack = null) {
        // Taken before any field is overwritten; otherwise the before and after values would match
        // and PlayGaugeFeed would find no growth to animate.
        GaugeSnapshot before = SnapshotGauges();
        if (skinGauge != null) uiSkinGauge = skinGauge;
        if (lottery != null) uiLottery = lottery;
        RefreshMoney();
        // SetPromoGauge already re-renders, so RenderShopTab only runs in the else branch to avoid
        // drawing twice.
        if (gauge != null) SetPromoGauge(gauge);
        else RenderShopTab();
        PlayGaugeFeed(before, pack);
    }

    public void OnCreditsOffers() {
        LinkURL.OpenSitePage("/shop/", false);
    }

    /// <summary>
    /// True only while the presenter path is allowed and a composition is mounted.
    /// </summary>
    public bool PresenterPathMounted => PresenterActive && composition != null;

    /// <summary>
    /// True when the anchor lies past the furthest scroll position and the view is already at the
    /// end. Example: content 3000, viewport 1000 gives maxY 2000; an anchor at 2400 with offset
    /// 2000 returns true.
    /// </summary>
    public bool AnchorBeyondScrollEnd(string itemId)
    {
        if (uiScroll == null) return false;
        VisualElement content = uiScroll.contentContainer;
        VisualElement a = content.Q(AnchorPrefix + itemId);
        if (a == null) return false;
        float maxY = Mathf.Max(0f, content.layout.height - uiScroll.contentViewport.layout.height);
        return a.worldBound.y - content.worldBound.y > maxY + 0.5f && uiScroll.scrollOffset.y >= maxY - 1f;
    }

    // Records the topmost anchor at or above the scroll offset, so the presenter can bring
    // the rebuilt document back where the player was.
    public void CaptureScrollAnchor()
    {
        // Skips while a restore is pending so the saved anchor is not replaced by a transient
        // offset.
        if (shopPresenter == null || uiScroll == null || anchorRestorePending) return;
        VisualElement content = uiScroll.contentContainer;
        float offset = uiScroll.scrollOffset.y;
        string best = null;
        float bestTop = float.MinValue;
        float bestH = 0f;
        // Keeps the lowest anchor whose top is at or above the offset; on a tie the later one wins
        // because of >=. Example: offset 1250 with anchors at 800 and 1200 picks the one at 1200.
        content.Query<VisualElement>().Where(e => e.name != null && e.name.StartsWith(AnchorPrefix)).ForEach(e =>
        {
            float top = e.worldBound.y - content.worldBound.y;
            if (top <= offset + 0.5f && top >= bestTop)
            {
                best = e.name.Substring(AnchorPrefix.Length);
                bestTop = top;
                bestH = e.worldBound.height;
            }
        });
        if (best == null) return;
        // Stores how far into the anchor the view was, e.g. offset 1250, top 1200, height 400
        // gives 50 / 400 = 0.125; a zero-height anchor stores 0.
        shopPresenter.SetScrollAnchor(best, bestH > 0f ? (offset - bestTop) / bestH : 0f);
    }

    /// <summary>
    /// Reverses CaptureScrollAnchor: offset = anchor top + fraction × anchor height, measured once
    /// the rebuilt content has laid out.
    /// </summary>
    void RestoreScrollAnchor()
    {
        if (uiScroll == null || shopPresenter == null || string.IsNullOrEmpty(shopPresenter.ScrollAnchor)) return;
        ScrollView scroll = uiScroll;
        string id = shopPresenter.ScrollAnchor;
        float frac = shopPresenter.ScrollAnchorFraction;
        bool applied = false;
        // Set before scheduling so CaptureScrollAnchor stays blocked until Apply runs.
        anchorRestorePending = true;
        // Applied on the next layout pass, or after a short delay, whichever comes first.
        EventCallback<GeometryChangedEvent> onGeometry = null;
        // Whichever trigger fires first with the scroll on a panel applies the offset; the applied
        // flag turns the other into a no-op.
        void Apply()
        {
            if (applied || scroll.panel == null) return;
            applied = true;
            anchorRestorePending = false;
            // The geometry callback is removed so later layout changes do not keep pulling the
            // scroll back.
            scroll.contentContainer.UnregisterCallback(onGeometry);
            var element = scroll.contentContainer.Q(AnchorPrefix + id);
            // The anchored item may be absent from the new body; then the offset is left as is.
            if (element == null) return;
            float top = element.worldBound.y - scroll.contentContainer.worldBound.y;
            scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, top + frac * element.worldBound.height);
        }
        onGeometry = _ => Apply();
        scroll.contentContainer.RegisterCallback(onGeometry);
        // Fallback in case no geometry change arrives, 50 ms after the call.
        scroll.schedule.Execute(Apply).ExecuteLater(50);
    }

    /// <summary>
    /// Named with the anchor prefix so the scroll capture and restore can find it; ignores picking
    /// so it never takes a tap meant for the item.
    /// </summary>
    static VisualElement Marker(string itemId)
        => new VisualElement { name = AnchorPrefix + itemId, pickingMode = PickingMode.Ignore };

    /// <summary>
    /// Built once per view; later mounts reuse the same presenter and its data.
    /// </summary>
    void EnsurePresenter()
    {
        if (shopPresenter != null) return;
        // Presenter purchases for credits are routed back into this view through
        // StartCreditsPurchase.
        shopPurchaseService = new ShopPurchaseService(StartCreditsPurchase);
        // The self-exclusion check tolerates a missing GameMng by answering false.
        shopPresenter = new ShopPresenter(new ShopMngDataService(), shopPurchaseService,
            () => GameMng.Instance != null && GameMng.Instance.ClientParameters.PurchasesSelfExcluded);
        shopPresenter.Changed += OnPresenterChanged;
        popupBridge = new ShopPopupBridge(this);
    }

    bool StartCreditsPurchase(string productId)
    {
        // Returns false with no tap handler, a null id, or an id not in creditsById.
        if (creditsTap == null || productId == null || !creditsById.TryGetValue(productId, out var product)) return false;
        buyingThroughPresenter = true;
        purchaseStarted = false;
        // The flag is reset in finally, so a throwing tap handler does not leave it stuck.
        try { creditsTap(product); }
        finally { buyingThroughPresenter = false; }
        return purchaseStarted;
    }

    /// <summary>
    /// Mounts the form-factor composition and starts the screen sampler; called from BuildShopUITK
    /// when the presenter path is active.
    /// </summary>
    void BuildShopPresenterPath()
    {
        EnsurePresenter();
        // Lazy: the first mount seeds the debouncer from the current screen.
        if (formFactor == null)
            formFactor = new FormFactorDebouncer(DisplayProfile.IsTabletScreen() ? FormFactor.Tablet : FormFactor.Phone);
        // The lottery sheet document belongs to the previous build and is rebuilt on next use.
        if (lotDoc != null) { Destroy(lotDoc.gameObject); lotDoc = null; }
        lotBuilt = false;
        composition = CreateComposition(formFactor.Current);
        MountComposition();
        formFactorTick?.Pause();
        // Sampling every 100 ms drives hot-switching between phone and tablet compositions.
        formFactorTick = uiDocument.rootVisualElement.schedule.Execute(SampleFormFactor).Every(100);
        RefreshShopWalletUITK();
    }

    /// <summary>
    /// Tablet maps to the tablet platform and every other form factor to phone.
    /// </summary>
    IShopViewComposition CreateComposition(FormFactor f)
        => UiCompositions.Create<IShopViewCompositionHost, IShopViewComposition>
            (f == FormFactor.Tablet ? UiPlatform.Tablet : UiPlatform.Phone, this);

    /// <summary>
    /// Resets the document root, then lets the composition build its body; Mount is expected to
    /// hand back the scroll and body through the host setters.
    /// </summary>
    void MountComposition()
    {
        uiRoot = uiDocument.rootVisualElement;
        uiRoot.Clear();
        if (uiThemeStyleSheet != null) { if (!uiRoot.styleSheets.Contains(uiThemeStyleSheet)) uiRoot.styleSheets.Add(uiThemeStyleSheet); }
        PlatformStyles.Add(uiRoot);
        uiRoot.AddToClassList("root");
        UITK.ApplyScreenRoot(uiRoot);
        // Runs after the root styling so the composition's elements inherit the theme and platform
        // classes.
        composition.Mount();
    }

    /// <summary>
    /// Tears down everything tied to the current body before a new composition mounts.
    /// </summary>
    void UnmountComposition()
    {
        // The pending feed is stopped first so it cannot animate hosts that are about to be
        // removed.
        gaugeFeedWait?.Pause();
        gaugeFeedWait = null;
        ClearSinglesCards3D();
        ClearLottoStages();
        cfBadge = null;
        promoHook = null;
        cfHook = null;
        packPriceTags.Clear();
        uiTabChips.Clear();
        pendingNote = null;
        // Everything parents under the document root, so a clear takes the whole
        // per-platform presentation with it.
        if (uiRoot != null) uiRoot.Clear();
        uiScroll = null;
        bview = null;
    }

    /// <summary>
    /// Presenter-path load: hooks stale notices once, optionally shows the loading placeholder,
    /// then asks the presenter to load.
    /// </summary>
    void LoadShopPresenterPath(bool showPlaceholder)
    {
        if (bview == null) return;
        // Subscribed once; shopStaleHooked is shared with the legacy path so the handler is never
        // added twice.
        if (!shopStaleHooked && ShopMng.Instance != null)
        {
            ShopMng.Instance.ShopStale += ReloadOnShopStale;
            shopStaleHooked = true;
        }
        if (showPlaceholder)
        {
            bview.Clear();
            bview.Add(UITK.L("empty-note muted", "…"));
        }
        // Results return through OnPresenterChanged rather than a callback here.
        shopPresenter.Load();
    }

    //---------- changeset applier ----------
    void OnPresenterChanged(ShopChange c)
    {
        // Changes are ignored while no composition or body exists, e.g. between unmount and
        // remount.
        if (composition == null || bview == null) return;
        // A data change re-renders everything, including the pending note and popups, so the other
        // flags need no separate handling.
        if ((c & ShopChange.Data) != 0)
        {
            // Data together with Loading marks the first answer of the pack feed.
            bool packsLoaded = (c & ShopChange.Loading) != 0;
            RenderFromState();
            //Header puff: the pack feed has now answered for the first time.
            if (packsLoaded) { onPacksLoaded?.Invoke(); onPacksLoaded = null; }
            // Returns here even if Section was also set, so no scroll restore follows a data
            // render.
            return;
        }
        // Without a data change each flag is applied on its own, in this order.
        if ((c & ShopChange.Pending) != 0) RenderPending();
        if ((c & ShopChange.Section) != 0) RestoreScrollAnchor();
        if ((c & ShopChange.Popups) != 0) SyncPopups();
    }

    /// <summary>
    /// Copies the presenter's snapshot into the fields the shared renderers read.
    /// </summary>
    void PullState()
    {
        ShopData d = shopPresenter.Data;
        uiPacks = d.Packs;
        uiBundles = d.Bundles;
        uiCreditsOffers = d.CreditsOffers;
        uiSkinGauge = d.SkinGauge;
        uiPromoGauge = d.PromoGauge;
        uiLottery = d.Lottery;
        shopTab = shopPresenter.Section == ShopSection.Credits ? "credits" : "packs";
    }

    /// <summary>
    /// Pulls state and re-renders body, pending note and popups from the presenter without
    /// reloading.
    /// </summary>
    void RenderFromState()
    {
        PullState();
        // While the first load is still running with no packs, the placeholder stays instead of an
        // empty body.
        if (shopPresenter.Data.Packs == null && shopPresenter.Loading) return;
        composition.RenderBody();
        RenderPending();
        SyncPopups();
    }

    /// <summary>
    /// Shows the translated status of the pending purchase, or nothing when there is none.
    /// </summary>
    void RenderPending()
    {
        if (pendingNote == null) return;
        pendingNote.Clear();
        ShopPendingPurchase p = shopPresenter.Pending;
        if (p != null) pendingNote.Add(UITK.L("empty-note muted", T._(p.StatusKey)));
    }

    //---------- form factor ----------
    void SampleFormFactor()
    {
        // Runs only while a composition is mounted on the presenter path.
        if (!PresenterActive || composition == null || formFactor == null) return;
        // Set on every tick so the flag is restored after OnDisable cleared it.
        DisplayProfile.ContractDrivenByScreen = true;
        if (HoldFormFactor) return;
        // Sample answers true when the debounced form factor has changed, e.g. after a rotation
        // keeps the new size past the debounce.
        if (formFactor.Sample(UnityEngine.Time.unscaledTime, UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.dpi))
        {
            HotSwitch(formFactor.Current);
            return;
        }
        // With no switch due, reapplies the panel contract if this view's panel has drifted, but
        // never during a transition or while a switch waits.
        if (!TransitionRunning() && !deferredSwitch.HasValue && !OwnPanelOnContract(composition.Kind))
            ApplyPanelContract(composition.Kind);
    }

    void OnDisable()
    {
        // Hands control of the panel contract back while the shop is not shown.
        if (PresenterActive) DisplayProfile.ContractDrivenByScreen = false;
    }

    /// <summary>
    /// Rebuilds the body for another form factor in place; returns false when inactive, already on
    /// that kind, or deferred behind a transition.
    /// </summary>
    public bool HotSwitch(FormFactor to)
    {
        if (!PresenterActive || composition == null || composition.Kind == to) return false;
        // A running transition defers the switch; OnTransitionRunning replays it when the
        // transition stops.
        if (TransitionRunning()) { DeferSwitch(to); return false; }
        deferredSwitch = null;
        // Captured before unmounting, since it needs the old layout.
        CaptureScrollAnchor();
        // Orientation and panel contract change before mounting so the new body lays out against
        // the new reference resolution.
        ApplyOrientation(to);
        ApplyPanelContract(to);
        UnmountComposition();
        composition = CreateComposition(to);
        // Forces the debouncer to the new kind so the next sample does not switch back.
        formFactor?.Force(to);
        MountComposition();
        // Renders from presenter state, not a reload, so the catalogue shows without a
        // placeholder.
        RenderFromState();
        RestoreScrollAnchor();
        // Popups on the layer service are rebuilt so their content comes from the new composition.
        LayerServiceHost.Service?.Rebuild(null);
        return true;
    }

    /// <summary>
    /// False when no transition manager exists.
    /// </summary>
    static bool TransitionRunning()
    {
        DimensionalTransitionManager m = DimensionalTransitionManager.Existing;
        return m != null && m.IsRunning;
    }

    /// <summary>
    /// Only called after TransitionRunning found a manager; subscribes once, and further calls just
    /// replace the target.
    /// </summary>
    void DeferSwitch(FormFactor to)
    {
        deferredSwitch = to;
        // Already subscribed: keeping one subscription avoids replaying the switch more than once.
        if (awaitedTransition != null) return;
        awaitedTransition = DimensionalTransitionManager.Existing;
        awaitedTransition.RunningChanged += OnTransitionRunning;
    }

    /// <summary>
    /// Replays a deferred switch once the transition stops; a start notice is ignored.
    /// </summary>
    void OnTransitionRunning(bool running)
    {
        if (running) return;
        if (awaitedTransition != null) awaitedTransition.RunningChanged -= OnTransitionRunning;
        awaitedTransition = null;
        FormFactor? pending = deferredSwitch;
        deferredSwitch = null;
        // The Unity null check skips the switch if this view was destroyed meanwhile.
        if (this != null && pending.HasValue) HotSwitch(pending.Value);
    }

    /// <summary>
    /// Maps the form factor's policy to the orientation service; any policy other than landscape
    /// lock or both falls to portrait lock.
    /// </summary>
    void ApplyOrientation(FormFactor f)
    {
        AppliedOrientation = PanelContract.OrientationFor(f);
        if (AppliedOrientation == OrientationPolicy.LockLandscape) { OrientationService.LockLandscape(-1f); return; }
        if (AppliedOrientation == OrientationPolicy.AllowBoth) { OrientationService.AllowBoth(); return; }
        OrientationService.LockPortrait(-1f);
    }

    /// <summary>
    /// Rewrites reference resolution and match only on app panels that differ, so panels already on
    /// contract are untouched.
    /// </summary>
    static void ApplyPanelContract(FormFactor f)
    {
        PanelContract contract = PanelContract.For(f, UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.dpi, DisplayProfile.OnIOS);
        foreach (PanelSettings ps in AppPanels())
        {
            if (!contract.Matches(ps.referenceResolution.x, ps.referenceResolution.y, ps.match))
            {
                ps.referenceResolution = new Vector2Int(contract.RefW, contract.RefH);
                ps.match = contract.Match;
            }
        }
    }

    /// <summary>
    /// A missing panel counts as on contract so SampleFormFactor does nothing.
    /// </summary>
    bool OwnPanelOnContract(FormFactor f)
    {
        PanelSettings ps = uiDocument != null ? uiDocument.panelSettings : null;
        if (ps == null) return true;
        PanelContract contract = PanelContract.For(f, UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.dpi, DisplayProfile.OnIOS);
        return contract.Matches(ps.referenceResolution.x, ps.referenceResolution.y, ps.match);
    }

    /// <summary>
    /// Collects distinct panel settings used by documents that draw to the screen and carry an
    /// app-contract resolution.
    /// </summary>
    public static List<PanelSettings> AppPanels()
    {
        List<PanelSettings> panels = new List<PanelSettings>();
        foreach (UIDocument d in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            PanelSettings ps = d != null ? d.panelSettings : null;
            // Panels drawing into a render texture are skipped, and a settings asset shared by
            // several documents is listed once.
            if (ps == null || ps.targetTexture != null || panels.Contains(ps)) continue;
            if (PanelContract.IsAppContract(ps.referenceResolution.x, ps.referenceResolution.y)) panels.Add(ps);
        }
        return panels;
    }

    //---------- popups ----------
    void SyncPopups()
    {
        // Mirrors the presenter's popup list onto the layer service: new ids are pushed, missing
        // ids popped, existing entries kept.
        LayerService layers = LayerServiceHost.Ensure(uiDocument);
        if (layers == null || shopPresenter == null) return;
        HashSet<int> live = new HashSet<int>();
        foreach (ShopPopup p in shopPresenter.Popups)
        {
            live.Add(p.Id);
            // A popup already pushed keeps its entry, so re-syncing does not stack duplicates.
            if (!popupEntries.ContainsKey(p.Id))
                popupEntries[p.Id] = layers.Push(new LayerRequest
                {
                    Key = "shop:" + p.Key,
                    State = p.Id,
                    Band = LayerBand.Modal,
                    Presenter = popupBridge,
                    Factory = BuildPopupEntry
                });
        }
        // Ids are gathered first because the dictionary cannot be modified while it is enumerated.
        List<int> gone = new List<int>();
        foreach (KeyValuePair<int, LayerEntry> kv in popupEntries)
            if (!live.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (int id in gone)
        {
            layers.Pop(popupEntries[id]);
            popupEntries.Remove(id);
        }
    }

    /// <summary>
    /// Layer factory: finds the popup whose id is in the entry state and lets the composition build
    /// it; null when the popup is gone or no composition is mounted.
    /// </summary>
    VisualElement BuildPopupEntry(LayerEntry e)
    {
        if (composition == null || shopPresenter == null) return null;
        int id = e.State is int s ? s : -1;
        foreach (ShopPopup p in shopPresenter.Popups)
            if (p.Id == id) return composition.BuildPopup(e, p);
        return null;
    }

    /// <summary>
    /// Generic popup body: translated title, optional string payload as text, and a close chip.
    /// </summary>
    VisualElement DefaultPopup(LayerEntry entry, ShopPopup popup)
    {
        VisualElement box = UITK.E("shop-site-sec");
        box.Add(UITK.L("shop-site-t komik", T._(popup.Key)));
        if (popup.Payload is string text) box.Add(UITK.L("shop-site-d", T._(text)));
        // Answering with null goes through the bridge's OnAnswer, which asks the presenter to
        // close this popup id.
        box.Add(UITK.Btn("chip", T._("Close"), () => LayerServiceHost.Service?.Answer(entry, null)));
        return box;
    }

    //---------- probes ----------
    public int CountShopElements()
    {
        if (uiRoot == null) return 0;
        int n = 0;
        // Counts every element the query visits under the root.
        uiRoot.Query<VisualElement>().ForEach(_ => { n++; });
        return n;
    }

    public int Count3DCards() => scCards.Count;

    /// <summary>
    /// Example: content 2400, viewport 800 gives maxY 1600, and f = 0.25 scrolls to 400; f is
    /// clamped to 0–1 first.
    /// </summary>
    public void ScrollToFraction(float f)
    {
        if (uiScroll == null) return;
        float maxY = Mathf.Max(0f, uiScroll.contentContainer.layout.height - uiScroll.contentViewport.layout.height);
        uiScroll.scrollOffset = new Vector2(0f, maxY * Mathf.Clamp01(f));
    }

    /// <summary>
    /// Puts back the service built in EnsurePresenter after something else was installed with
    /// SetPurchaseService.
    /// </summary>
    public void RestorePurchaseService()
    {
        shopPresenter?.SetPurchaseService(shopPurchaseService);
    }

    public int CountLottoStages() => lottoStages.Count;

    /// <summary>
    /// Undoes the presenter path: transition subscription, deferred switch, sampler, services and
    /// composition.
    /// </summary>
    void DisposePresenterPath()
    {
        if (awaitedTransition != null) awaitedTransition.RunningChanged -= OnTransitionRunning;
        awaitedTransition = null;
        deferredSwitch = null;
        // Only releases the panel contract when a composition was mounted and had taken it.
        if (composition != null) DisplayProfile.ContractDrivenByScreen = false;
        formFactorTick?.Pause();
        formFactorTick = null;
        shopPurchaseService?.Dispose();
        shopPresenter?.Dispose();
        shopPresenter = null;
        composition = null;
    }

    /// <summary>
    /// Shared by both load paths so ShopStale is subscribed at most once; OnDestroy removes it.
    /// </summary>
    bool shopStaleHooked;
    /// <summary>
    /// Composition cached for the legacy touch-first render, recreated only when the wanted kind
    /// changes.
    /// </summary>
    IShopViewComposition touchBody;

    // The legendary fetch answers from the presenter's data when it already holds the offers.
    void LoadLegendaryOffersOnce(Action<List<LegendaryOfferCard>> cb)
    {
        // Answers immediately from the presenter's data when it already holds offers.
        if (PresenterPathMounted && shopPresenter.Data.Legendaries != null) { cb(shopPresenter.Data.Legendaries); return; }
        ShopMng.Instance.LoadLegendaryOffers(offers =>
        {
            // Stores the fetched offers for the next call if the presenter path is mounted.
            if (PresenterPathMounted) shopPresenter.Data.Legendaries = offers;
            cb(offers);
        });
    }

    /// <summary>
    /// Legacy build: a drag-scrolled vertical scroll with a New Bloods chip row and an empty body;
    /// the presenter path branches off first.
    /// </summary>
    void BuildShopUITK() {
        if (PresenterActive) { BuildShopPresenterPath(); return; }
        uiRoot = uiDocument.rootVisualElement;
        uiRoot.Clear();
        if (uiThemeStyleSheet != null) { if (!uiRoot.styleSheets.Contains(uiThemeStyleSheet)) uiRoot.styleSheets.Add(uiThemeStyleSheet); }
        PlatformStyles.Add(uiRoot);
        uiRoot.AddToClassList("root");
        UITK.ApplyScreenRoot(uiRoot);
        // Scrollbars are hidden; scrolling relies on drag through EnableDragScroll.
        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        uiScroll = scroll;
        scroll.AddToClassList("screen-scroll");
        UITK.ClearDock(scroll);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        UITK.EnableDragScroll(scroll);
        VisualElement content = scroll.contentContainer;
        content.AddToClassList("screen-content");
        UITK.ApplyScreenLandscape(scroll);
        VisualElement chips = UITK.E("mkt-chips");
        uiTabChips.Clear();
        Label nbChip = UITK.Btn("chip", "", OpenNewBloods);
        nbChip.Add(UITK.L("chip-lbl chip-nb komik", "NB"));
        nbChip.Add(UITK.L("chip-lbl", " New Bloods"));
        chips.Add(nbChip);
        content.Add(chips);
        // Body with no class; LoadShopUITK later fills it.
        bview = UITK.E(null);
        content.Add(bview);
        uiRoot.Add(scroll);
        // Any previous lottery sheet document is destroyed with the rebuild and recreated on next
        // use.
        if (lotDoc != null) { Destroy(lotDoc.gameObject); lotDoc = null; }
        lotBuilt = false;
        RefreshShopWalletUITK();
    }

    void OpenNewBloods() {
        ShopSvc.NewBloods?.Show();
    }

    /// <summary>
    /// The credits key opens the web shop and is not added to uiTabChips, so it never gets the
    /// "act" class.
    /// </summary>
    Label TabChip(string key, string label) {
        if (key == "credits") return UITK.Btn("chip", label, OpenWebShopUITK);
        Label chip = UITK.Btn(key == shopTab ? "chip act" : "chip", label, () => {
            shopTab = key; RefreshTabChips(); RenderShopTab();
        });
        // The key in userData is what RefreshTabChips compares against shopTab.
        chip.userData = key; uiTabChips.Add(chip);
        return chip;
    }

    /// <summary>
    /// Builds a tab chip with an empty text, then adds an icon label and a text label to it.
    /// </summary>
    Label GlyphTabChip(string key, string glyph, string label) {
        Label chip = TabChip(key, "");
        chip.Add(UITK.L("chip-lbl chip-glyph fas", glyph));
        chip.Add(UITK.L("chip-lbl", label));
        return chip;
    }

    void RefreshTabChips() {
        foreach (Label c in uiTabChips) c.EnableInClassList("act", c.userData as string == shopTab);
    }

    public void RefreshShopWalletUITK() {}

    // Rebuild after the shop reports stale data, without putting the catalogue back to its loading state.
    void ReloadOnShopStale() { LoadShopUITK(false); }

    /// <summary>
    /// Default load shows the loading placeholder.
    /// </summary>
    void LoadShopUITK() => LoadShopUITK(true);

    /// <summary>
    /// Legacy load: hooks stale notices once, optionally shows the placeholder, then renders when
    /// ShopMng answers.
    /// </summary>
    void LoadShopUITK(bool showPlaceholder) {
        // The presenter path has its own load, which reports through OnPresenterChanged.
        if (PresenterPathMounted) { LoadShopPresenterPath(showPlaceholder); return; }
        if (bview == null) return;
        if (!shopStaleHooked && ShopSvc.Shop != null) { ShopSvc.Shop.ShopStale += ReloadOnShopStale; shopStaleHooked = true; }
        if (showPlaceholder) { bview.Clear(); bview.Add(UITK.L("empty-note muted", "…")); }
        ShopSvc.Shop.LoadCardsPacks((packs, gauge, skinGauge, bundles, lottery, credits) => {
            // The body may have been removed while the request was out; the answer is then
            // dropped.
            if (bview == null) return;
            uiPacks = packs; uiBundles = bundles; uiSkinGauge = skinGauge; uiLottery = lottery; uiCreditsOffers = credits;
            // A promo gauge with MaxValue 0 is stored as null, the same rule as SetPromoGauge.
            uiPromoGauge = gauge != null && gauge.MaxValue > 0 ? gauge : null;
            //Header puff: the pack feed has now answered for the first time.
            onPacksLoaded?.Invoke(); onPacksLoaded = null;
            RenderShopTab();
        });
    }

    /// <summary>
    /// Renders the current tab: forwards gauges to the presenter on that path, uses a touch
    /// composition when touch-first, else draws the site layout.
    /// </summary>
    void RenderShopTab() {
        if (PresenterPathMounted) {
            // The presenter path only receives the gauges here; this view does not draw them.
            shopPresenter.SetGauges(uiSkinGauge, uiPromoGauge, uiLottery);
            return;
        }
        if (bview == null) return;
        // A self-excluded player cannot stay on the credits tab.
        if (shopTab == "credits" && ShopSvc.Params.PurchasesSelfExcluded) shopTab = "packs";
        // Touch-first layouts reuse one composition per kind instead of the site layout below.
        if (UITK.TouchFirst)
        {
            var tk = UITK.PhoneLayout ? FormFactor.Phone : FormFactor.Tablet;
            if (touchBody == null || touchBody.Kind != tk) touchBody = CreateComposition(tk);
            touchBody.RenderBody();
            return;
        }
        ClearSinglesCards3D(); // the Site redraws every singles card; drop the old 3D stage
        ClearLottoStages();
        bview.Clear();
        // The badge is detached explicitly as well, since it may be parented outside bview.
        cfBadge?.RemoveFromHierarchy();
        cfBadge = null;
        promoHook = null;
        cfHook = null;
        packPriceTags.Clear();
        // On the site layout the lottery banner always uses the stand slab.
        if (uiLottery != null) bview.Add(LotteryBanner(true));
        VisualElement packsSec = UITK.E("shop-site-sec ur-skin");
        NewUI.UrSkin.Attach(packsSec);
        packsSec.Add(UITK.L("shop-site-t komik", T._("Packs")));
        packsSec.Add(UITK.L("shop-site-d", T._("As soon as you have enough Credits, pick one of the packs below to get new characters. Click a pack and confirm: the characters go straight into your Collection!")));
        // RenderPacksTab writes into bview, so bview points at the packs section for that call and
        // is then restored.
        VisualElement savedPacks = bview;
        bview = packsSec;
        RenderPacksTab(false);
        bview = savedPacks;
        bview.Add(packsSec);
        // Credits content is skipped entirely for self-excluded players.
        if (!ShopSvc.Params.PurchasesSelfExcluded) RenderCreditsTab();
        RenderSinglesTab();
    }

    VisualElement cfBadge;
    /// <summary>
    /// Floating skin-gauge badge; callers only build it when uiSkinGauge is set. It also installs
    /// cfHook so a feed can count its numbers up.
    /// </summary>
    VisualElement ChromafluxBadge() {
        VisualElement badge = UITK.E("cf-float");
        // Rewards above zero switch to the lit sprite and add the shine sweep.
        bool cfOn = uiSkinGauge.NBRewards > 0;
        VisualElement halo = UITK.E("cf-halo"); halo.pickingMode = PickingMode.Ignore;
        Sprite hs = Resources.Load<Sprite>("UITK/ChromaHalo");
        if (hs != null) halo.style.backgroundImage = new StyleBackground(hs);
        // One turn every 6 seconds.
        Spin(halo, 6f);
        badge.Add(halo);
        VisualElement img = UITK.E("cf-float-img");
        Sprite cf = Resources.Load<Sprite>(cfOn ? "UITK/ChromafluxOn" : "UITK/ChromafluxOff");
        if (cf != null) { img.style.backgroundImage = new StyleBackground(cf); if (cfOn) AddShineSweep(img, cf); }
        badge.Add(img);
        VisualElement mini = PrismMini(uiSkinGauge, "cf-mini--land");
        badge.Add(mini);
        VisualElement creds = UITK.E("cf-float-creds");
        Label credsN = UITK.L("cf-float-n komik", uiSkinGauge.NBCredits + "/" + uiSkinGauge.MaxCredits);
        creds.Add(credsN);
        creds.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 16f));
        badge.Add(creds);
        int cfMax = uiSkinGauge.MaxCredits;
        // The hook captures the max at build time, e.g. show(45) with max 60 fills the mini bar to
        // 75% and prints "45/60".
        cfHook = new GaugeHook { host = badge, show = v => { SetPrismMini(mini, v, cfMax); credsN.text = v + "/" + cfMax; } };
        UITK.OnClick(badge, OnSkinGauge);
        return badge;
    }

    /// <summary>
    /// Mini progress bar showing the gauge's credits against its max; ignores picking so taps reach
    /// the badge.
    /// </summary>
    static VisualElement PrismMini(SkinGauge g, string platformClass) {
        VisualElement bar = UITK.E("cf-mini " + platformClass);
        VisualElement fill = UITK.E("cf-mini-fill");
        bar.Add(fill);
        SetPrismMini(bar, g.NBCredits, g.MaxCredits);
        Sprite s = Resources.Load<Sprite>("UITK/PrismGauge");
        if (s != null) fill.style.backgroundImage = new StyleBackground(s);
        bar.pickingMode = PickingMode.Ignore;
        return bar;
    }

    /// <summary>
    /// Sets the fill width from value and max: 45 of 60 gives 75%, a value above max clamps to
    /// 100%, and max 0 gives 0%.
    /// </summary>
    static void SetPrismMini(VisualElement bar, int value, int max) {
        VisualElement fill = bar.Q(null, "cf-mini-fill");
        if (fill == null) return;
        float pct = max > 0 ? Mathf.Clamp01((float)value / max) : 0f;
        fill.style.width = Length.Percent(pct * 100f);
    }

    /// <summary>
    /// Packs section: optional lottery banner, then pack tiles with the badge beside them when a
    /// skin gauge exists.
    /// </summary>
    void RenderPacksTab(bool withLottery = true) {
        if (withLottery && uiLottery != null) { VisualElement lot = LotteryBanner(UITK.PhoneLayout); bview.Add(lot); }
        // The empty note appears only when there are no packs and no promo tile either.
        if ((uiPacks == null || uiPacks.Count == 0) && uiPromoGauge == null) { bview.Add(UITK.L("empty-note muted", T._("No pack."))); return; }
        VisualElement zone = UITK.E("pack-zone");
        VisualElement grid = UITK.E("pack-grid-land");
        AddPackTiles(grid);
        zone.Add(grid);
        if (uiSkinGauge != null) { zone.AddToClassList("pack-zone--cf"); zone.Add(ChromafluxBadge()); }
        bview.Add(zone);
    }

    // One full rotation spans `secondsPerTurn` of realtime — `rotate` with an angle, not `scale`.
    static void Spin(VisualElement ve, float secondsPerTurn) {
        // The angle is derived from real time, not incremented, so the speed holds at any frame
        // rate, e.g. 7.5 s at 6 s per turn is 450 mod 360 = 90 degrees; updates run every 33 ms.
        ve.schedule.Execute(() => ve.style.rotate = new StyleRotate(new Rotate(Angle.Degrees((UnityEngine.Time.realtimeSinceStartup / secondsPerTurn * 360f) % 360f)))).Every(33);
    }

    // Shared per-texture white-reveal mask: an 8-bit alpha grid of the sprite's
    // opaque pixels, so the glint only ever draws over the artwork itself.
    struct ShineMask { public byte[] a; public int w, h; }
    /// <summary>
    /// Static cache shared by every instance, keyed by texture; entries are never removed.
    /// </summary>
    static readonly Dictionary<Texture, ShineMask> shineMasks = new Dictionary<Texture, ShineMask>();

    /// <summary>
    /// Used by RevealGauge as milliseconds of scroll per pixel, before clamping.
    /// </summary>
    const float SweepSeconds = 0.8f;
    /// <summary>
    /// Seconds between two shine sweeps, and the shortest pause between two pack hops.
    /// </summary>
    const float SweepGap = 2.5f;
    /// <summary>
    /// Default pack art height when no server override is set.
    /// </summary>
    const float PackArtHeight = 300f;
    float ArtH => packArtHeightOverride > 0 ? packArtHeightOverride : PackArtHeight;

    /// <summary>
    /// Builds a small alpha grid for the sprite's rect: the long side becomes 110 px and the short
    /// side scales with it, never under 8, e.g. 300×450 gives 73×110.
    /// </summary>
    static ShineMask GetShineMask(Texture src, Rect rect) {
        if (src == null || rect.width <= 0 || rect.height <= 0) return default;
        // A cached mask is reused only if it actually holds data.
        if (shineMasks.TryGetValue(src, out ShineMask cached) && cached.a != null) return cached;
        int w, h;
        if (rect.width >= rect.height) { w = 110; h = Mathf.Max(8, Mathf.RoundToInt(110f * rect.height / rect.width)); }
        else { h = 110; w = Mathf.Max(8, Mathf.RoundToInt(110f * rect.width / rect.height)); }
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        // Scale and offset crop the sprite rect out of the texture so only its own pixels are
        // sampled.
        Graphics.Blit(src, rt, new Vector2(rect.width / src.width, rect.height / src.height), new Vector2(rect.x / src.width, rect.y / src.height));
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active render texture, so it is switched in and restored right
        // after.
        RenderTexture.active = rt;
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color32[] px = t.GetPixels32();
        Destroy(t);
        ShineMask m = new ShineMask { a = new byte[w * h], w = w, h = h };
        // Only the alpha channel is kept; the temporary Texture2D is already destroyed.
        for (int i = 0; i < px.Length; i++) m.a[i] = px[i].a;
        shineMasks[src] = m;
        return m;
    }

    // A slanted white band sweeping across the art, redrawn into a small Texture2D
    // masked by the art's own alpha and shown over the parent's bounds.
    void AddShineSweep(VisualElement img, Texture srcTex, Rect srcRect) {
        // Excluded from the generic CTA sweep so the two effects do not overlap.
        NewUI.CtaSweep.Exclude(img);
        ShineMask m = GetShineMask(srcTex, srcRect);
        if (m.a == null) return;
        // Horizontal shift per row, which slants the band.
        float tan = Mathf.Tan(0.349066f);
        int lw = m.w, lh = m.h;
        byte[] mask = m.a;
        // Glint texture matching the mask size, starting fully transparent; destroyed when the
        // image leaves the panel.
        Texture2D glintTex = new Texture2D(lw, lh, TextureFormat.RGBA32, false);
        glintTex.filterMode = FilterMode.Bilinear;
        Color32[] px = new Color32[lw * lh];
        glintTex.SetPixels32(px);
        glintTex.Apply();
        var glint = new VisualElement { pickingMode = PickingMode.Ignore };
        glint.style.position = Position.Absolute;
        glint.style.left = 0; glint.style.top = 0; glint.style.right = 0; glint.style.bottom = 0;
        glint.style.backgroundImage = new StyleBackground(glintTex);
        glint.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        img.Add(glint);
        img.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            if (glintTex != null) Destroy(glintTex);
        });
        // Progress of the current sweep; -1 means idle between sweeps.
        float t01 = -1f;
        bool cleared = true;
        // First sweep starts after a random 0 to 3.3 s so tiles do not glint in step.
        float nextAt = UnityEngine.Time.realtimeSinceStartup + UnityEngine.Random.Range(0f, 3.3f);
        // Runs every frame but returns early while the image is off the panel or scrolled out of
        // view, so hidden tiles cost only the bounds test.
        img.schedule.Execute(() =>
        {
            if (img.panel == null || !img.worldBound.Overlaps(img.panel.visualTree.worldBound)) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // While idle, the texture is cleared once after a sweep, then the tick waits for
            // nextAt.
            if (t01 < 0f)
            {
                if (!cleared) { Array.Clear(px, 0, px.Length); glintTex.SetPixels32(px); glintTex.Apply(); cleared = true; }
                if (now < nextAt) return;
                t01 = 0f;
            }
            // Fixed step per tick, so one sweep lasts 50 ticks whatever their duration.
            t01 += 0.02f;
            float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t01));
            // Half-width of the band, at least 4 pixels, e.g. 9.9 on a 110-pixel-wide mask.
            float s = Mathf.Max(4f, lw * 0.09f);
            // Full travel from fully off the left edge to fully off the right edge, including the
            // slant over all rows.
            float range = lw + lh * tan + 4f * s;
            // At e = 0 the band centre sits left of the image even on the last row; at e = 1 it
            // has passed the right edge.
            float cc = -2f * s - lh * tan + e * range;
            for (int y = 0; y < lh; y++)
            {
                // Rows are rewritten one by one: cleared, then only the pixels within s of the
                // band centre are filled.
                float cxRow = cc + y * tan;
                int row = y * lw;
                Array.Clear(px, row, lw);
                int x0 = Mathf.Max(0, Mathf.CeilToInt(cxRow - s));
                int x1 = Mathf.Min(lw - 1, Mathf.FloorToInt(cxRow + s));
                for (int x = x0; x <= x1; x++)
                {
                    float dd = Mathf.Abs(x - cxRow) / s;
                    if (dd >= 1f) continue;
                    float band = 1f - dd;
                    // Smoothstep on the distance so the band fades softly at its edges.
                    band = band * band * (3f - 2f * band);
                    // Alpha is the art's alpha × band × 0.85, so the glint never shows outside the
                    // artwork; e.g. opaque art at the band centre gives 216.
                    px[row + x] = new Color32(255, 255, 255, (byte)(mask[row + x] * band * 0.85f / 255f * 255f));
                }
            }
            glintTex.SetPixels32(px);
            glintTex.Apply();
            cleared = false;
            // A finished sweep goes idle and schedules the next one SweepGap seconds later.
            if (t01 >= 1f) { t01 = -1f; nextAt = now + SweepGap; }
        }).Every(0);
    }

    /// <summary>
    /// Sprite overload: a null sprite adds no sweep.
    /// </summary>
    void AddShineSweep(VisualElement img, Sprite sp) {
        if (sp != null) AddShineSweep(img, sp.texture, sp.rect);
    }

    // A periodic squash-and-hop on the card, replayed after a random pause.
    static void AddPackHop(VisualElement el) {
        // Holds the scheduled start of the next hop so a detach can cancel it.
        IVisualElementScheduledItem next = null;
        void Tick()
        {
            if (el.panel == null) return;
            // One 540 ms hop: squash up to 18%, hop of up to 24 px to 55%, landing squash to 75%,
            // then a small decaying bounce.
            el.experimental.animation
                .Start(0f, 1f, 540, (e, t) =>
                {
                    float dy = 0f, sx = 1f, sy = 1f;
                    // Anticipation: the card grows 8% taller and 8% narrower.
                    if (t < 0.18f) { float a = t / 0.18f; sy = 1f + 0.08f * a; sx = 1f - 0.08f * a; }
                    else if (t < 0.55f) { float queue = Mathf.Sin((t - 0.18f) / 0.37f * Mathf.PI); dy = -24f * queue; sy = 1f - 0.05f * queue; sx = 1f + 0.10f * queue; }
                    else if (t < 0.75f) { float land = Mathf.Sin((t - 0.55f) / 0.20f * Mathf.PI); sy = 1f + 0.11f * land; sx = 1f - 0.11f * land; }
                    else { float back = (t - 0.75f) / 0.25f; dy = -5f * Mathf.Sin(back * Mathf.PI) * (1f - back); }
                    e.style.translate = new StyleTranslate(new Translate(0f, dy));
                    // An identity scale clears the inline style so the stylesheet's scale applies
                    // again.
                    if (sx == 1f && sy == 1f) e.style.scale = StyleKeyword.Null;
                    else e.style.scale = new StyleScale(new Scale(new Vector2(sx, sy)));
                })
                .OnCompleted(() => { el.style.translate = new StyleTranslate(new Translate(0f, 0f)); el.style.scale = StyleKeyword.Null; Plan(); });
        }
        // Schedules the next hop after a random 2.5 to 8 s.
        void Plan()
        {
            next = el.schedule.Execute(Tick);
            next.ExecuteLater((long)(UnityEngine.Random.Range(SweepGap, 8f) * 1000f));
        }
        Plan();
        // Stops the pending hop once the card leaves the panel; Tick also exits when detached.
        el.RegisterCallback<DetachFromPanelEvent>(_ => next?.Pause());
    }

    /// <summary>
    /// Pack tile: art, price pill, optional timer, name, card count and hop; tapping opens the pack
    /// info.
    /// </summary>
    VisualElement PackCard(CardsPack p) {
        float artH = ArtH;
        // Starter packs get the "feat" class.
        VisualElement dz = UITK.E(p.IsStarter ? "pack feat" : "pack");
        // Art source order: a bundled sprite named after the pack, else the pack's picture URL,
        // else an icon glyph.
        Sprite sp = Resources.Load<Sprite>("Packs/" + p.CodeName);
        if (sp != null) {
            VisualElement pe = UITK.E("pe-img");
            pe.style.backgroundImage = new StyleBackground(sp);
            pe.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            // Width follows the art's ratio at the fixed height, e.g. 300 high with a 400×600
            // sprite gives 200 wide, capped at the tile width.
            float ratio = sp.rect.width / sp.rect.height;
            pe.style.height = artH;
            pe.style.width = artH * ratio;
            pe.style.maxWidth = Length.Percent(100);
            pe.style.alignSelf = Align.Center;
            AddShineSweep(pe, sp);
            dz.Add(pe);
        } else if (!string.IsNullOrEmpty(p.PictureURL)) {
            VisualElement pe = UITK.E("pe-img");
            pe.style.height = artH;
            pe.style.maxWidth = Length.Percent(100);
            pe.style.alignSelf = Align.Center;
            // Remote art gets its width and shine only once the texture has loaded; a
            // non-Texture2D result is ignored.
            TextureAPI.LoadTexture(gameObject, p.PictureURL, tex => {
                Texture2D t = tex as Texture2D;
                if (t == null) return;
                pe.style.backgroundImage = new StyleBackground(t);
                pe.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                pe.style.width = artH * ((float)t.width / t.height);
                AddShineSweep(pe, t, new Rect(0, 0, t.width, t.height));
            });
            dz.Add(pe);
        } else dz.Add(UITK.L("pe", "\uF49E"));
        VisualElement price = UITK.CurrencySuffix(p.Cost.ToString(), "pack-price komik", UITK.Currency.Credits, 28f);
        price.AddToClassList("pack-price-tag");
        price.pickingMode = PickingMode.Ignore; // so UITK.OnClick registers on the card itself.
        price.AddToClassList("pack-price-pill");
        dz.Add(price);
        // Registered so a later gauge feed can start its coin at this pack's price.
        packPriceTags[p.ID] = price;
        // Only time-limited packs get a timer, and PackTimerLine returns none once the end has
        // passed.
        if (p.IsTimeLimited) {
            VisualElement timer = PackTimerLine(p.EndDate);
            if (timer != null) dz.Add(timer);
        }
        dz.Add(UITK.L("pack-name komik", p.Name));
        // Omitted for packs with no card count; one card uses the singular text.
        if (p.NbCards > 0) dz.Add(UITK.L("pack-n", p.NbCards == 1 ? T._("1 character") : T._("{0} characters", p.NbCards)));
        AddPackHop(dz);
        UITK.OnClick(dz, () => ShopSvc.PackInfo.Show(p));
        return dz;
    }

    // The Promo tile goes before the first pack that is not a starter pack, or last.
    void AddPackTiles(VisualElement holder) {
        // Already placed when there is no promo gauge. Example: packs [starter A, starter B, C]
        // with a promo gives A, B, Promo, C.
        bool placed = uiPromoGauge == null;
        if (uiPacks != null) {
            foreach (CardsPack p in uiPacks) {
                if (!placed && !p.IsStarter) { holder.Add(PromoCard()); placed = true; }
                holder.Add(PackCard(p));
            }
        }
        // Every pack was a starter, or the list was null: the promo goes last.
        if (!placed) holder.Add(PromoCard());
    }

    /// <summary>
    /// Timer row counting down to the given timestamp; null when that time has already passed.
    /// </summary>
    VisualElement PackTimerLine(long endTimestamp) {
        if (endTimestamp <= AcuteUtils.Timestamp) return null;
        VisualElement line = UITK.E("pack-timer");
        line.Add(UITK.L("pt-ic fas", "\uF017"));
        Label txt = UITK.L("pt-t", "");
        // The callback recomputes the seconds left on each tick and returns them to Countdown.
        UITK.Countdown(txt, () => {
            long left = endTimestamp - AcuteUtils.Timestamp;
            txt.text = T._("Ends in") + " " + BradaRio.GetTimerTextFromSecondsLeft(left, true, 11, true, true);
            return left;
        });
        line.Add(txt);
        return line;
    }

    /// <summary>
    /// Promo tile; only built while uiPromoGauge is set. It installs promoHook so a feed can count
    /// the bar up.
    /// </summary>
    VisualElement PromoCard() {
        float artH = ArtH;
        PromoGauge g = uiPromoGauge;
        // A full gauge adds the "ready" class.
        VisualElement dz = UITK.E(g.CurrentValue >= g.MaxValue ? "pack promo-pack ready" : "pack promo-pack");
        VisualElement pe = UITK.E("pe-img");
        pe.style.height = artH;
        pe.style.maxWidth = Length.Percent(100); pe.style.alignSelf = Align.Center;
        TextureAPI.LoadTexture(gameObject, g.PictureURL, tex => {
            Texture2D t = tex as Texture2D;
            if (t == null) return;
            pe.style.backgroundImage = new StyleBackground(t);
            pe.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            pe.style.width = artH * ((float)t.width / t.height);
            AddShineSweep(pe, t, new Rect(0, 0, t.width, t.height));
        });
        VisualElement prog = UITK.E("promo-gauge");
        prog.pickingMode = PickingMode.Ignore;
        prog.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 18f));
        VisualElement tr = UITK.E("promo-track");
        // Bar fraction is current over max, or 0 when max is 0.
        VisualElement bar = UITK.Bar(g.MaxValue > 0 ? (float)g.CurrentValue / g.MaxValue : 0f);
        tr.Add(bar);
        // The printed value is capped at max, e.g. 130 of 100 shows "100 / 100".
        Label val = UITK.L("promo-val komik", Mathf.Min(g.CurrentValue, g.MaxValue) + " / " + g.MaxValue);
        tr.Add(val);
        prog.Add(tr);
        int promoMax = g.MaxValue;
        VisualElement barFill = bar.Q(null, "fill");
        // Captures the bar fill and max so a feed can redraw with the same clamping.
        promoHook = new GaugeHook { host = prog, show = v =>
        {
            if (barFill != null) barFill.style.width = Length.Percent(promoMax > 0 ? Mathf.Clamp01((float)v / promoMax) * 100f : 0f);
            val.text = Mathf.Min(v, promoMax) + " / " + promoMax;
        }};
        pe.Add(prog);
        dz.Add(pe);
        VisualElement timer = PackTimerLine(g.EndTimestamp);
        if (timer != null) dz.Add(timer);
        AddPackHop(dz);
        UITK.OnClick(dz, OnPromoGauge);
        return dz;
    }

    /// <summary>
    /// Credits section: live bundles in a grid, or a tappable note sending the player to the web
    /// store when there is nothing to show.
    /// </summary>
    void RenderCreditsTab() {
        bool creditsShop = CreditsShopAvailableUITK();
        if (creditsShop) {
            bview.Add(UITK.L("shop-sec komik", T._("Recharge credits")));
            VisualElement offersHolder = UITK.E(null);
            offersHolder.Add(UITK.L("empty-note muted", "…"));
            bview.Add(offersHolder);
            if (uiCreditsOffers != null) RenderCreditsOffers(offersHolder, uiCreditsOffers);
            else ShopSvc.Shop.LoadCreditsOffers(offers => { if (offersHolder.panel == null) return; RenderCreditsOffers(offersHolder, offers); });
        }
        // Only bundles that have not ended, through LiveBundles.
        var bundles = PlatformStoreOpenUITK() ? LiveBundles() : new List<ShopBundle>();
        if (bundles.Count > 0) {
            bview.Add(UITK.L("shop-sec komik", T._("Special bundles")));
            VisualElement grid = UITK.E("bundle-grid");
            foreach (ShopBundle b in bundles) grid.Add(BundleTile(b));
            bview.Add(grid);
        }
        if (!creditsShop && bundles.Count == 0) {
            Label r = UITK.L("tiny t3", T._("Credit packs are purchased from the store."));
            UITK.OnClick(r, OpenWebShopUITK);
            bview.Add(r);
        }
    }
    static void OpenWebShopUITK ()    => LinkURL.OpenSitePage("/shop/", false);
    static bool PlatformStoreOpenUITK() => true;

    void RenderCreditsOffers(VisualElement holder, List<AcuteProduct> offers) {
        holder.Clear();
        holder.Add(UITK.L("tiny t3", T._("Credit packs are purchased from the store.")));
    }

    /// <summary>
    /// Bundles with EndTimestamp 0 or less never end; others are kept while their end is still
    /// ahead.
    /// </summary>
    List<ShopBundle> LiveBundles() {
        List<ShopBundle> r = new List<ShopBundle>();
        if (uiBundles == null) return r;
        foreach (ShopBundle bd in uiBundles) if (bd.EndTimestamp <= 0 || bd.EndTimestamp > AcuteUtils.Timestamp) r.Add(bd);
        return r;
    }

    /// <summary>
    /// Bundle tile; the whole tile opens the web shop, and a bought bundle shows "Purchased" in
    /// place of its price.
    /// </summary>
    VisualElement BundleTile(ShopBundle bd) {
        VisualElement t = UITK.E("bundle");
        if (bd.IsPurchased) t.AddToClassList("bought");
        if (!string.IsNullOrEmpty(bd.PictureURL)) {
            VisualElement img = UITK.E("bundle-img");
            TextureAPI.LoadTexture(gameObject, bd.PictureURL, tex => {
                Texture2D tt = tex as Texture2D;
                if (tt == null) return;
                img.style.backgroundImage = new StyleBackground(tt);
            }); t.Add(img);
        } else t.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 40f));
        t.Add(UITK.L("amt komik", bd.Description ?? ""));
        t.Add(UITK.L("eur", bd.IsPurchased ? T._("Purchased") : (bd.Price ?? "")));
        // Bundles with no end time show no timer, because a timestamp of 0 or less has already
        // passed.
        UITK.OnClick(t, OpenWebShopUITK); VisualElement bundleTimer = PackTimerLine(bd.EndTimestamp); if (bundleTimer != null) t.Add(bundleTimer);
        return t;
    }

    // Shared catalogue primitives: buyer preview tile + a credits buy button.
    VisualElement ShopBuyTile(Card card, int level, string state, UITK.Currency cur, string price, Action onBuy, bool bought) {
        // Tile with a 3D card when the prefab is set, else a flat card; a bought item shows a
        // disabled tick instead of the buy button.
        VisualElement tile = UITK.E("shop-buy-tile");
        if (card != null && singlesCardPrefab != null) tile.Add(Buy3DCell(card, level, state, true));
        else tile.Add(UITK.CardTile(card, level, state, null));
        if (bought) {
            Label tick = UITK.Btn("gbtn shop-buy-btn komik", "\uF058", null);
            tick.SetEnabled(false);
            UITK.ApplyGoldRelief(tick);
            tile.Add(tick);
        } else {
            VisualElement btn = UITK.E("gbtn shop-buy-btn komik");
            btn.Add(UITK.CurrencyIcon(cur, 16f));
            btn.Add(UITK.L("sbt-price", " " + price));
            UITK.ApplyGoldRelief(btn);
            UITK.OnClick(btn, onBuy);
            tile.Add(btn);
        }
        return tile;
    }

    /// <summary>
    /// Marks the offer bought when its ID is among the shop's already bought legendaries.
    /// </summary>
    VisualElement LegendaryTile(LegendaryOfferCard o) {
        bool bought = ShopSvc.Shop.AlreadyBoughtLDs != null && ShopSvc.Shop.AlreadyBoughtLDs.Contains(o.ID);
        return ShopBuyTile(o.Card, o.Level, o.State, UITK.Currency.Credits, o.CostInCredits.ToString(), () => ConfirmBuyLegendary(o), bought);
    }

    /// <summary>
    /// Confirms, buys, then refreshes the wallet and reloads without the placeholder; a failed buy
    /// does nothing here.
    /// </summary>
    void ConfirmBuyLegendary(LegendaryOfferCard o) {
        ShopSvc.Popup.Show(T._("Buy {0}?", o.Card.Name), T._("Do you really want to buy {0} for {1} credits?", "<font=\"KOMIKAX_\">" + o.Card.Name + "</font>", o.CostInCredits), () => {
            ShopSvc.Shop.BuyLegendaryOffer(o.ID, _ => { RefreshMoney(); LoadShopUITK(false); }, () => { });
        }, null, false);
    }


    /// <summary>
    /// Legendary section with a placeholder body, filled when offers arrive; fetched again on every
    /// render.
    /// </summary>
    void RenderLegendarySite() {
        VisualElement sec = UITK.E("ld-sec shop-site-sec ur-skin");
        NewUI.UrSkin.Attach(sec);
        sec.Add(UITK.L("shop-site-t komik", T._("Legendary Shop")));
        sec.Add(UITK.L("ld-desc shop-site-d", T._("You can purchase unique copies of Legendary characters. The selection is renewed once per day, and is completely random.")));
        VisualElement body = UITK.E("ld-body");
        body.Add(UITK.L("empty-note muted", "…"));
        sec.Add(body);
        bview.Add(sec);
        // The backdrop is added now and follows the section's bounds on its own.
        AddLegendaryFill(sec);
        ShopSvc.Shop.LoadLegendaryOffers(offers => {
            // The section may have been cleared by a re-render before the answer arrived.
            if (body.panel == null) return;
            body.Clear();
            if (offers == null || offers.Count == 0) { body.Add(UITK.L("tiny t3", T._("Nothing here."))); return; }
            VisualElement row = UITK.E("ld-row");
            // Only unbought offers go into the total and into Buy all.
            List<LegendaryOfferCard> left = new List<LegendaryOfferCard>();
            foreach (LegendaryOfferCard o in offers) {
                bool bought = ShopSvc.Shop.AlreadyBoughtLDs != null && ShopSvc.Shop.AlreadyBoughtLDs.Contains(o.ID);
                if (!bought) left.Add(o);
                row.Add(LegendarySiteTile(o, bought));
            }
            body.Add(row);
            // Example: unbought costs of 500 and 700 give a foot reading 1200 with a Buy all for
            // both.
            if (left.Count > 0) {
                int total = 0; foreach (LegendaryOfferCard o in left) total += o.CostInCredits;
                VisualElement foot = UITK.E("ld-foot");
                VisualElement tot = UITK.E("ld-total");
                tot.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 20f));
                tot.Add(UITK.L("ld-total-n komik", total.ToString()));
                foot.Add(tot);
                Label buyAll = UITK.Btn("gbtn ld-buy-all komik", T._("Buy all"), () => ConfirmBuyAllLegendaries(left, total));
                UITK.ApplyGoldRelief(buyAll);
                foot.Add(buyAll);
                body.Add(foot);
            }
            VisualElement refresh = UITK.E("ld-refresh");
            refresh.Add(UITK.L("ld-refresh-t komik", T._("Refresh in")));
            // Counts down to the next daily reset in server time; when it completes, the shop
            // reloads 3 s later to fetch the new selection.
            refresh.Add(UITK.Countdown(() => NextDailyResetUtc(BreakingPointMng.ServerNow) - BreakingPointMng.ServerNow, false, null, () =>
                body.schedule.Execute(() => LoadShopUITK(false)).ExecuteLater(3000)));
            body.Add(refresh);
        });
    }

    // A backdrop inserted into the scroll viewport that tracks the legendary section's bounds.
    void AddLegendaryFill(VisualElement sec) {
        // Lives in the viewport rather than the content so it can sit behind the scrolling
        // content.
        var host = uiScroll != null ? uiScroll.contentViewport : null;
        if (host == null) return;
        VisualElement fill = UITK.E("ld-sec-fill");
        fill.pickingMode = PickingMode.Ignore;
        // Index 0 puts it behind everything already in the viewport.
        host.Insert(0, fill);
        // Realigned every frame to the section's bounds converted into viewport space.
        fill.schedule.Execute(() => {
            // Removes itself once the section has left the panel.
            if (sec.panel == null) { fill.RemoveFromHierarchy(); return; }
            // Keep the fill behind the singles render image sharing this viewport.
            if (scRtImage != null && scRtImage.parent == host && host.IndexOf(fill) > host.IndexOf(scRtImage)) fill.SendToBack();
            Rect wb = sec.worldBound;
            Rect r = host.WorldToLocal(wb);
            // Skips frames where the section has not been laid out yet.
            if (float.IsNaN(r.width) || r.width <= 0) return;
            fill.style.left = r.x;
            fill.style.top = r.y;
            fill.style.width = r.width;
            fill.style.height = r.height;
        }).Every(0);
    }

    /// <summary>
    /// Site tile: card, price, and a Buy button disabled when the offer is already bought.
    /// </summary>
    VisualElement LegendarySiteTile(LegendaryOfferCard o, bool bought) {
        VisualElement tile = UITK.E(bought ? "ld-tile bought" : "ld-tile");
        if (o.Card != null && singlesCardPrefab != null) tile.Add(Buy3DCell(o.Card, o.Level, o.State, true));
        else tile.Add(UITK.CardTile(o.Card, o.Level, o.State, null));
        VisualElement price = UITK.E("ld-price");
        price.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 18f));
        price.Add(UITK.L("ld-price-n komik", o.CostInCredits.ToString()));
        tile.Add(price);
        Label btn = UITK.Btn("gbtn ld-buy komik", T._("Buy"), () => ConfirmBuyLegendary(o));
        UITK.ApplyGoldRelief(btn);
        btn.SetEnabled(!bought);
        tile.Add(btn);
        return tile;
    }

    /// <summary>
    /// The total passed in is the one shown in the foot, built from the same list.
    /// </summary>
    void ConfirmBuyAllLegendaries(List<LegendaryOfferCard> left, int total) {
        ShopSvc.Popup.Show(T._("Buy all"), T._("Do you really want to buy {0} for {1} credits?", left.Count + " " + T._("Legendaries"), total), () => BuyLegendaryChain(left, 0), null, false);
    }

    /// <summary>
    /// Buys offers one after another: each success starts the next, and after the last the shop
    /// reloads. Example with 3: 0, 1, 2, then i = 3 reloads.
    /// </summary>
    void BuyLegendaryChain(List<LegendaryOfferCard> left, int i) {
        if (i >= left.Count) { RefreshMoney(); LoadShopUITK(false); return; }
        // The first failure stops the chain and reloads, so later offers are not attempted.
        ShopSvc.Shop.BuyLegendaryOffer(left[i].ID, _ => BuyLegendaryChain(left, i + 1), () => { RefreshMoney(); LoadShopUITK(false); });
    }

    // Legendary-shop refresh: the next midnight in Paris time, as a UTC timestamp.
    static long NextDailyResetUtc(long nowUtc) {
        // Example: a winter instant whose local time is 23:30 gives paris = k·86400 + 84600.
        long off = ParisOffsetSeconds(nowUtc);
        long paris = nowUtc + off;
        // Rounds up to the next whole local day, e.g. (k + 1)·86400.
        long resetParis = ((paris / 86400) + 1) * 86400; // next midnight in Paris
        // The offset is read again near the reset instant, so a daylight-saving change during the
        // day is taken into account; in the example the reset is 23:00 UTC.
        return resetParis - ParisOffsetSeconds(resetParis - off);
    }

    /// <summary>
    /// Returns 7200 inside the summer window and 3600 otherwise, using the UTC instant given.
    /// </summary>
    static long ParisOffsetSeconds(long utc) {
        DateTime t = System.DateTimeOffset.FromUnixTimeSeconds(utc).UtcDateTime;
        // CEST starts last Sunday of March, ends last Sunday of October (01:00 UTC transition)
        DateTime LastSunday(int month)
        {
            // Starts from the last day of the month at 01:00 UTC and walks back to a Sunday.
            DateTime d = new DateTime(t.Year, month, DateTime.DaysInMonth(t.Year, month), 1, 0, 0, DateTimeKind.Utc);
            while (d.DayOfWeek != DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }
        // The window starts at the March Sunday and ends just before the October one, both at
        // 01:00 UTC.
        return (t >= LastSunday(3) && t < LastSunday(10)) ? 2 * 3600 : 3600;
    }

    /// <summary>
    /// Set by PromoCard and ChromafluxBadge, cleared on each re-render; PlayGaugeFeed animates only
    /// gauges whose hook exists.
    /// </summary>
    GaugeHook promoHook;
    GaugeHook cfHook;

    /// <summary>
    /// Singles area: when the 3D prefab is set, adds the stage's render image behind the content
    /// and starts ticks, then renders the legendary section.
    /// </summary>
    void RenderSinglesTab() {
        // 3D card meshes rendered through an RT behind the scroll content.
        if (singlesCardPrefab != null)
        {
            // Stage, camera and render texture are created only once and re-enabled here.
            EnsureSinglesStage();
            scRtImage = new Image { image = scRT, scaleMode = ScaleMode.StretchToFill };
            scRtImage.AddToClassList("prof-sc-rt");
            scRtImage.pickingMode = PickingMode.Ignore;
            // The viewport is preferred so the image stays fixed while content scrolls over it.
            VisualElement holder = uiScroll != null ? uiScroll.contentViewport : bview;
            holder.Insert(0, scRtImage);
            // Repositions every 3D card under its cell each frame; paused by ClearSinglesCards3D.
            scTick = bview.schedule.Execute(PositionSinglesCards3D).Every(0);
            // The render texture changes without any UI change, so the image is marked dirty each
            // frame to be redrawn.
            scRtImage.schedule.Execute(() => scRtImage.MarkDirtyRepaint()).Every(0);
        }
        // The legendary tiles call Buy3DCell, which adds the cards this stage draws.
        RenderLegendarySite();
    }

    /// <summary>
    /// Lottery banner; only built while uiLottery is set. slabOnStand picks the dedicated slab art
    /// for each prize.
    /// </summary>
    VisualElement LotteryBanner(bool slabOnStand) {
        VisualElement root = UITK.E("lotto lotto--site");
        Card firstCard = null;
        // Background comes from the clan of the first pool card found in the collection; with none
        // found the clan lookup receives null.
        if (uiLottery.Pool != null) foreach (int id in uiLottery.Pool.Keys) if (ShopSvc.CollectionCards.TryGetValue(id, out firstCard)) break;
        Sprite bg = ShopSvc.Clans.GetClanBackground(firstCard?.Clan);
        if (bg != null) root.style.backgroundImage = new StyleBackground(bg);
        VisualElement halo = UITK.E("lotto-halo");
        halo.pickingMode = PickingMode.Ignore;
        Sprite hs = Resources.Load<Sprite>("UITK/LottoHalo");
        if (hs != null) halo.style.backgroundImage = new StyleBackground(hs);
        // One turn every 26 seconds.
        Spin(halo, 26);
        root.Add(halo);
        VisualElement inner = UITK.E("lotto-inner lotto-inner--land");
        VisualElement body = UITK.E("lotto-main");
        body.Add(UITK.L("lotto-title komik", T._("Ongoing {0} lottery", RarityConfig.GetSkinName("i"))));
        VisualElement sub = UITK.E("lotto-sub-row");
        // One label per word, empty pieces from double spaces skipped.
        foreach (string word in T._("The more credits you spend, the higher your chances of winning!").Split(' ')) if (word.Length > 0) sub.Add(UITK.L("lotto-sub lotto-word", word));
        Label info = UITK.L("fas lotto-rules", "\uF129");
        UITK.OnClick(info, ShowLotteryInfo);
        sub.Add(info);
        body.Add(sub);
        // Countdown only before the draw time.
        if (uiLottery.EndTimestamp > AcuteUtils.Timestamp) {
            VisualElement clock = UITK.E("lotto-clock");
            clock.Add(UITK.CountdownCases(uiLottery.EndTimestamp, null, 4));
            body.Add(clock);
        }
        VisualElement state = UITK.E("lotto-state");
        // Any credits spent counts as participation.
        if (uiLottery.NBSpentCredits > 0) {
            VisualElement ok = UITK.E("lotto-state-ok");
            ok.Add(UITK.L("fas lotto-ok", "\uF2F7"));
            ok.Add(UITK.L("lotto-ok", T._("Participation validated")));
            state.Add(ok);
            state.Add(SpentLine(uiLottery.NBSpentCredits));
        } else state.Add(UITK.L("lotto-state-t", T._("You have to spend some credits in the Shop (by buying packs for example) in order to participate.")));
        body.Add(state);
        body.Add(UITK.L("lotto-notice", T._("A serial number is drawn at random among those still available.")));
        inner.Add(body);
        if (uiLottery.Pool != null && uiLottery.Pool.Count > 0) {
            VisualElement copies = UITK.E("lotto-slabs");
            // Incremented only for cards found in the collection, so stage indices stay dense from
            // 0.
            int slot = 0;
            foreach (KeyValuePair<int, List<ImmortalCardData>> kv in uiLottery.Pool) {
                Card c;
                // Each prize gets its copy count and the total available read from its first
                // entry, or 0 when the list is empty.
                if (ShopSvc.CollectionCards.TryGetValue(kv.Key, out c))
                    copies.Add(LotteryPiece(c, kv.Value.Count, kv.Value.Count > 0 ? kv.Value[0].TotalAvailable : 0, slot++, slabOnStand));
            }
            inner.Add(copies);
        }
        root.Add(inner);
        return root;
    }

    // The spent-credits line shows a credits icon in place of {1}, keeping whatever word
    // order the translation gave it.
    VisualElement SpentLine(int credits) {
        // Example: "You spent {0} {1} so far" yields "You spent ", the number, " ", the credits
        // icon and " so far".
        VisualElement line = UITK.E("lotto-spent");
        string fmt = T._("You spent {0} {1} so far");
        int start = 0;
        // Each pass emits the text before the next placeholder, then the placeholder, and jumps 3
        // characters past it.
        while (start < fmt.Length) {
            int a = fmt.IndexOf("{0}", start, StringComparison.Ordinal);
            int b = fmt.IndexOf("{1}", start, StringComparison.Ordinal);
            // The earlier of the two placeholders is cut next; -1 means neither remains.
            int cut = a < 0 ? b : (b < 0 ? a : Mathf.Min(a, b));
            // With no placeholder left, the rest of the string becomes the last label.
            if (cut < 0) { line.Add(UITK.L("lotto-state-t", fmt.Substring(start))); break; }
            if (cut > start) line.Add(UITK.L("lotto-state-t", fmt.Substring(start, cut - start)));
            if (cut == a) line.Add(UITK.L("lotto-spent-n komik", BradaRio.GetCleanNumber(credits)));
            else line.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 15f));
            start = cut + 3;
        }
        return line;
    }

    // One stage per slab, each on its own 1000-unit cell past LOTTO_ISO_OFFSET.
    NewUI.Card3DStage LottoStage(int index) {
        // Creates stages up to the requested index on first use; existing stages are reused.
        while (lottoStages.Count <= index) {
            GameObject proto = ShopSvc.Profile != null ? ShopSvc.Profile.ShowcaseCardPrefab : null;
            // The host GameObject is created once and shared by all stages.
            if (lottoStageOwner == null) lottoStageOwner = new GameObject("ShopLottoStages").AddComponent<LottoStageHost>();
            // Stage i sits at LOTTO_ISO_OFFSET + i × 1000 with a numbered name.
            NewUI.Card3DStage st = new NewUI.Card3DStage(lottoStageOwner, proto, LOTTO_ISO_OFFSET + lottoStages.Count * 1000f,
                "ShopLotto" + lottoStages.Count);
            // Lottery cards draw 12% larger than the stage default.
            st.CardScale *= 1.12f;
            lottoStages.Add(st);
        }
        return lottoStages[index];
    }

    /// <summary>
    /// Clears the stages' cards but keeps the stages for reuse; OnDestroy releases them.
    /// </summary>
    void ClearLottoStages() {
        foreach (NewUI.Card3DStage st in lottoStages) st.Clear();
    }

    // The lottery's prize shown as a slabbed copy, with the count/total pill under it.
    VisualElement LotteryPiece(Card card, int count, int total, int index, bool slabOnStand) {
        // Slab with card, frame and label, an optional stand, and a count pill; tapping opens the
        // card's info.
        VisualElement piece = UITK.E("lotto-piece");
        VisualElement slab = UITK.E("lotto-slab");
        VisualElement cell = UITK.E("lotto-slab-card");
        slab.Add(cell);
        VisualElement frame = UITK.E("lotto-slab-frame");
        // The dedicated lottery slab on the disc stand, else the shared slab.
        Texture2D phoneSlab = slabOnStand ? Resources.Load<Texture2D>("UITK/Lottery/Slab") : null;
        // The dedicated slab also adds a site class; without it the shared slab sprite is used.
        if (phoneSlab != null) { frame.style.backgroundImage = new StyleBackground(phoneSlab); slab.AddToClassList("lotto-slab--site"); }
        else { Sprite slabSp = Resources.Load<Sprite>("UITK/Immortals/slab"); if (slabSp != null) frame.style.backgroundImage = new StyleBackground(slabSp);}
        frame.pickingMode = PickingMode.Ignore;
        slab.Add(frame);
        VisualElement label = UITK.E("lotto-slab-label");
        label.pickingMode = PickingMode.Ignore;
        label.Add(UITK.L("lotto-slab-brand", "DALRARIX · ILE"));
        label.Add(UITK.L("lotto-slab-name", card.Name.ToUpperInvariant()));
        slab.Add(label);
        // The 3D card is mounted once the slab is attached to a panel and released when it leaves.
        NewUI.Card3DStage mounted = null;
        // Tracks where the card was mounted so the detach handler removes it from the same
        // element.
        VisualElement mountedCell = cell;
        // The 3D card is added each time the slab joins a panel, e.g. after a re-render.
        slab.RegisterCallback<AttachToPanelEvent>(_ => {
            NewUI.Card3DStage st = LottoStage(index);
            // Falls back to a flat thumbnail, added only once even across several attaches.
            if (!st.Available) {
                // No 3D stage: fall back to the flat card image.
                if (cell.childCount == 0) cell.Add(UITK.CardThumb(card, card.LevelMax, "lotto-slab-thumb", false));
                return;
            }
            st.EnsureLayer(slab, 0, "card3d-rt");
            // With the slab renderer available and no dedicated slab, the frame and label are
            // hidden and the card is mounted on the whole slab.
            bool office = NewUI.IleSlab.Available && phoneSlab == null;
            frame.style.display = office ? DisplayStyle.None : DisplayStyle.Flex;
            label.style.display = office ? DisplayStyle.None : DisplayStyle.Flex;
            mountedCell = office ? slab : cell;
            st.Add(mountedCell, new CardInCollection(card, card.LevelMax, "i", 0), false, true, false, false);
            st.StartTick(slab);
            mounted = st;
        }, TrickleDown.NoTrickleDown);
        // Removing the card on detach frees the stage for the next render.
        slab.RegisterCallback<DetachFromPanelEvent>(_ => { mounted?.Remove(mountedCell); mounted = null; }, TrickleDown.NoTrickleDown);
        piece.Add(slab);
        // The lottery disc stand under the slab.
        Texture2D standTex = phoneSlab != null ? Resources.Load<Texture2D>("UITK/Lottery/SlabStand") : null;
        // The stand only goes with the dedicated slab art.
        if (standTex != null)
        {
            VisualElement stand = UITK.E("lotto-stand");
            stand.pickingMode = PickingMode.Ignore;
            stand.style.backgroundImage = new StyleBackground(standTex);
            piece.Add(stand);
        }
        VisualElement qty = UITK.E("lotto-qty");
        // The {0}/{1} order belongs to each translation; the two numbers get their own labels.
        string fmt = T._("{0} × out of {1}");
        // Splits the translated format so both numbers get their own labels; trace "{0} × out of
        // {1}" with 3 and 10 gives "3", " × out of ", "10".
        int ph = fmt.IndexOf("{0}", StringComparison.Ordinal);
        int tph = fmt.IndexOf("{1}", StringComparison.Ordinal);
        // This split only handles {0} before {1}.
        if (ph >= 0 && tph > ph) {
            if (ph > 0) qty.Add(UITK.L("lotto-qty-t", fmt.Substring(0, ph)));
            qty.Add(UITK.L("lotto-qty-n komik", count.ToString()));
            qty.Add(UITK.L("lotto-qty-t", fmt.Substring(ph + 3, tph - ph - 3)));
            qty.Add(UITK.L("lotto-qty-n komik", total.ToString()));
            if (tph + 3 < fmt.Length) qty.Add(UITK.L("lotto-qty-t", fmt.Substring(tph + 3)));
        } else qty.Add(UITK.L("lotto-qty-t", string.Format(fmt, count, total)));
        NewUI.UITK.PillShape(qty);
        piece.Add(qty);
        // Info opens at the card's max level in the "i" state.
        UITK.OnClick(piece, () => ShopSvc.ShowCardInfos(card, "#infos", card.LevelMax, "i", false));
        return piece;
    }

    // Sheet body scaffold, built once and reused across ShowLotteryInfo calls.
    void BuildLotterySheet() {
        // Builds the lottery sheet in its own document once; ShowLotteryInfo refills its body each
        // time.
        GameObject go = new GameObject("LotterySheetUITK");
        lotDoc = go.AddComponent<UIDocument>();
        // Shares the shop's panel settings so scaling matches.
        lotDoc.panelSettings = uiDocument.panelSettings;
        // Higher sorting order so the sheet draws above the shop document.
        lotDoc.sortingOrder = 132f;
        lotRoot = lotDoc.rootVisualElement;
        lotRoot.Clear();
        if (uiThemeStyleSheet != null) { if (!lotRoot.styleSheets.Contains(uiThemeStyleSheet)) lotRoot.styleSheets.Add(uiThemeStyleSheet); }
        PlatformStyles.Add(lotRoot);
        lotRoot.AddToClassList("root");
        lotRoot.AddToClassList("topbar-root");
        lotRoot.AddToClassList("gp-root");
        // The root ignores taps while closed so the shop underneath stays usable.
        lotRoot.pickingMode = PickingMode.Ignore;
        lotScrim = UITK.E("scrim");
        UITK.OnClick(lotScrim, HideLotteryInfo);
        lotRoot.Add(lotScrim);
        lotSheet = UITK.E("sheet gp-sheet msg-sheet");
        lotSheet.Add(UITK.E("grab"));
        VisualElement head = UITK.E("sh-head");
        VisualElement htxt = UITK.E(null); htxt.style.flexGrow = 1;
        htxt.Add(UITK.L("h3", T._("Immortal lottery")));
        head.Add(htxt);
        head.Add(UITK.CloseBtn(HideLotteryInfo));
        lotSheet.Add(head);
        ScrollView body = UITK.SheetScroll(null);
        body.style.flexGrow = 1; // fill the sheet height, else it stays short and undraggable
        body.style.minHeight = 0; // flex children default to auto min-height, which pins scroll geometry at 0
        lotBody = body;
        lotSheet.Add(body);
        UITK.EnableSheetSwipe(body, lotSheet, HideLotteryInfo);
        lotRoot.Add(lotSheet);
        // Set last, once every part the show and hide calls use exists.
        lotBuilt = true;
    }

    /// <summary>
    /// Rebuilds the sheet content from the current lottery and opens it; nothing happens without
    /// lottery data.
    /// </summary>
    void ShowLotteryInfo() {
        if (uiLottery == null) return;
        // Built lazily on the first open after each shop build.
        if (!lotBuilt) BuildLotterySheet();
        lotBody.Clear();
        VisualElement bannerImg = UITK.E("lotto-banner");
        LoadRemoteImage(uiLottery.Banner, bannerImg);
        lotBody.Add(bannerImg);
        lotBody.Add(UITK.RichText("gp-content-seg", T._("Spend credits in the Shop (by buying packs for example) to enter the Immortal lottery. When the timer ends, one lucky participant wins a numbered Immortal card!"), 14));
        // Participation line shows the spent credits, or the instructions when nothing was spent.
        lotBody.Add(UITK.L("tiny t3", uiLottery.NBSpentCredits > 0 ? T._("Participation validated") + "  ·  " + T._("(currently: {0} credits spent!)", uiLottery.NBSpentCredits) : T._("You have to spend some credits in the Shop (by buying packs for example) in order to participate.")));
        if (uiLottery.EndTimestamp > AcuteUtils.Timestamp) {
            VisualElement timer = UITK.E("pack-timer");
            timer.Add(UITK.L("pt-t", T._("Drawing in")));
            timer.Add(UITK.CountdownCases(uiLottery.EndTimestamp, null, 4));
            lotBody.Add(timer);
        }
        if (uiLottery.Pool != null && uiLottery.Pool.Count > 0) {
            lotBody.Add(UITK.L("acc-section komik", T._("Reward pool")));
            foreach (KeyValuePair<int, List<ImmortalCardData>> kv in uiLottery.Pool) {
                // Prizes whose card is not in the collection are skipped.
                if (!ShopSvc.CollectionCards.ContainsKey(kv.Key)) continue;
                Card c = ShopSvc.CollectionCards[kv.Key];
                int totalAvailable = kv.Value.Count > 0 ? kv.Value[0].TotalAvailable : 0;
                VisualElement row = UITK.E("set-row");
                VisualElement txt = UITK.E(null); txt.style.flexGrow = 1;
                txt.Add(UITK.L("sl", c.Name));
                txt.Add(UITK.L("tiny t3", string.Format(T._("{0} × out of {1}"), kv.Value.Count, totalAvailable)));
                row.Add(txt);
                // Rows open the card at its minimum level, unlike the banner slabs.
                UITK.OnClick(row, () => ShopSvc.ShowCardInfos(c, "#infos", c.LevelMin, "i", false));
                lotBody.Add(row);
            }
            lotBody.Add(UITK.L("lotto-draw-note tiny t3", T._("A serial number is drawn at random among those still available.")));
        }
        // Opens a fixed FAQ entry when the tooltip view exists.
        lotBody.Add(UITK.Btn("btn sm", T._("Learn more"), () => { if (ShopSvc.ToolTip != null) ShopSvc.ToolTip.ShowFAQ(199); }));
        OpenLotterySheet();
    }

    void OpenLotterySheet() {
        UITK.CancelClose(lotSheet);
        // The root takes pointer events only while the sheet is open.
        lotRoot.pickingMode = PickingMode.Position;
        lotScrim.AddToClassList("on"); lotSheet.AddToClassList("on");
        UITK.SheetIn(lotSheet);
        // Each opening starts at the top.
        lotBody.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Does nothing before the sheet was built.
    /// </summary>
    void HideLotteryInfo() {
        if (!lotBuilt) return;
        // After the 240 ms close, the "on" classes are removed and taps pass through to the shop
        // again.
        UITK.CloseSheet(lotScrim, lotSheet, () => { lotScrim.RemoveFromClassList("on"); lotSheet.RemoveFromClassList("on"); if (lotRoot != null) lotRoot.pickingMode = PickingMode.Ignore; }, 240);
    }

    /// <summary>
    /// Loads a remote image into a hidden UI Image and copies the sprite onto the element, sizing
    /// its height from its width and the sprite's ratio.
    /// </summary>
    void LoadRemoteImage(string url, VisualElement ve) {
        if (string.IsNullOrEmpty(url) || ve == null) return;
        // The loader parent is created once under this view.
        if (shopLoaders == null) { GameObject go = new GameObject("ShopUITKLoaders"); go.transform.SetParent(transform, false); shopLoaders = go.transform; }
        // A hidden UI Image acts as the load target for ImageAPI.
        GameObject lgo = new GameObject("loader", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
        lgo.transform.SetParent(shopLoaders, false);
        UnityEngine.UI.Image img = lgo.GetComponent<UnityEngine.UI.Image>(); img.enabled = false;
        // Decided on the URL's extension alone.
        bool isGif = Path.GetExtension(url).ToLowerInvariant().Contains(".gif");
        Sprite sp = null;
        // Example: width 600 with a 1200×400 sprite gives height 200; the height is left alone
        // while the width is not yet resolved.
        void ApplySprite() {
            if (sp == null || ve == null) return;
            ve.style.backgroundImage = new StyleBackground(sp);
            ve.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            float ratio = sp.rect.height / sp.rect.width;
            float w = ve.resolvedStyle.width;
            if (!float.IsNaN(w) && !float.IsInfinity(w) && w > 1) ve.style.height = w * ratio;
        }
        void OnLoaded() {
            // Animated images keep their loader and are polled every 100 ms, copying whichever
            // frame it currently shows.
            if (isGif) {
                // Animated: keep polling the loader's current frame.
                ve.schedule.Execute(() => { if (img != null && ve.panel != null) { sp = img.sprite; ApplySprite(); } }).Every(100);
                return;
            }
            // Static images copy the sprite once, re-size on layout changes, and drop the loader.
            sp = img != null ? img.sprite : null;
            ApplySprite();
            ve.RegisterCallback<GeometryChangedEvent>(_ => ApplySprite(), TrickleDown.NoTrickleDown);
            if (lgo != null) UnityEngine.Object.Destroy(lgo);
        }
        ImageAPI.LoadImage(gameObject, url, img, OnLoaded, true, false);
    }

    //---------- 3D singles cards (self-contained: no link to CollectionView) ----------
    // Cards live on an isolated, far-away spot seen by our own camera that clears to a
    // transparent render target, shown behind the scroll content.
    [Header("Singles 3D cards (self-contained copy of the Collection vitrine)")]
    [Tooltip("The SAME 3D card prefab the Collection uses (CollectionCardHandlerPrefab). Leave empty to keep flat 2D tiles.")]
    [SerializeField] GameObject singlesCardPrefab;
    /// <summary>
    /// Singles stage parts, created once by EnsureSinglesStage and torn down in OnDestroy.
    /// </summary>
    Camera scCam; RenderTexture scRT; Image scRtImage; Transform scRoot;
    IVisualElementScheduledItem scTick;
    /// <summary>
    /// Camera position on both x and y, far from the rest of the scene.
    /// </summary>
    const float SC_ISO_OFFSET = 15000f;

    // A grid cell whose card is a prefab instance on the singles stage, placed under the cell each frame.
    VisualElement Buy3DCell(Card card, int level, string state, bool forSale = false) {
        // Grid cell whose thumb reserves the card's place, with a 3D prefab instance on the
        // singles stage drawn at that place.
        VisualElement cell = UITK.E("cc cc-3d");
        VisualElement thumb = UITK.E("card-thumb cc-3d-thumb");
        // Keeps the thumb at the card's aspect, e.g. width 144 gives height 200.
        thumb.RegisterCallback<GeometryChangedEvent>(evt => {
            float w = evt.newRect.width;
            if (w > 1f) thumb.style.height = w / 0.72f;
        }, TrickleDown.NoTrickleDown);
        cell.Add(thumb);
        UITK.OnClick(cell, () => ShopSvc.ShowCardInfos(card, "#infos", level, state, false));
        EnsureSinglesStage();
        // Instantiated under the stage root so it shares its far-away space and is destroyed with
        // it.
        GameObject go = Instantiate(singlesCardPrefab, scRoot, false);
        CollectionCardHandlerPrefab h = go.GetComponent<CollectionCardHandlerPrefab>();
        // Sale tiles show as owned, without price tag or owned count.
        if (forSale) {
            h.ShowAsOwned = true;
            h.SuppressPriceTag = true;
            h.SuppressOwnedCount = true;
        }
        // A level of 0 or less is replaced by the card's max level.
        h.SetCard(new CardInCollection(card, level > 0 ? level : card.LevelMax, state, 0), false);
        // Hides the child named "Sprite-CurrentBoost" wherever it sits in the hierarchy, inactive
        // children included.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            if (t.name == "Sprite-CurrentBoost") t.gameObject.SetActive(false);
        // Registered so PositionSinglesCards3D can place it under the thumb each frame.
        scCards.Add(new KeyValuePair<VisualElement, CollectionCardHandlerPrefab>(thumb, h));
        return cell;
    }

    void EnsureSinglesStage() {
        // Root, camera and render texture are each created only when missing.
        if (scRoot == null) { GameObject root = new GameObject("ShopSingles3D"); scRoot = root.transform; }
        if (scCam == null)
        {
            GameObject cg = new GameObject("ShopSinglesCam");
            cg.transform.SetParent(scRoot, false);
            // Placed far away and rotated to look straight down at the stage.
            cg.transform.localPosition = new Vector3(SC_ISO_OFFSET, SC_ISO_OFFSET, 0f);
            cg.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            scCam = cg.AddComponent<Camera>();
            scCam.clearFlags = CameraClearFlags.SolidColor;
            scCam.backgroundColor = new Color(0f, 0f, 0f, 0f);   // clear alpha → transparent outside the cards
            // Draws only objects on the "Collection" layer.
            scCam.cullingMask = 1 << LayerMask.NameToLayer("Collection");
            scCam.fieldOfView = 60f;
            scCam.orthographic = true;
            // Field of view is unused by an orthographic camera except here, where it sizes the
            // view against scWorldDist.
            scCam.orthographicSize = scWorldDist * Mathf.Tan(scCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            scCam.nearClipPlane = 0.05f;
            scCam.farClipPlane = 200f;
        }
        // A 2048×2048 render texture, created once.
        if (scRT == null) { scRT = UITK.StageRT(2048, 2048, null); scRT.Create(); }
        // Aimed on every call, so the camera targets the texture again after being disabled.
        UITK.AimStage(scCam, scRT);
        scCam.enabled = true;
    }
    // Releases the presenter path, the singles + lottery stages and their RTs.
    void OnDestroy() {
        // Runs first so the transition subscription and sampler stop before the stages are
        // released.
        DisposePresenterPath();
        if (shopStaleHooked && ShopSvc.Shop != null) ShopSvc.Shop.ShopStale -= ReloadOnShopStale;
        ClearSinglesCards3D();
        foreach (NewUI.Card3DStage st in lottoStages) st.Release();
        lottoStages.Clear();
        if (lottoStageOwner != null) { Destroy(lottoStageOwner.gameObject); lottoStageOwner = null; }
        // The camera lets go of the texture before the texture is released.
        if (scCam != null && scCam.targetTexture == scRT) scCam.targetTexture = null;
        if (scRT != null) { scRT.Release(); Destroy(scRT); scRT = null;}
        if (scRoot != null) { Destroy(scRoot.gameObject); scRoot = null; scCam = null; }
    }

    // Position each singles prefab instance under its grid cell.
    void PositionSinglesCards3D() {
        // Waits until the render image is on a panel.
        if (scCam == null || scRtImage == null || scRtImage.panel == null) return;
        Rect sb = scRtImage.worldBound;
        // Waits until the image has a real size.
        if (sb.width <= 1 || sb.height <= 1) return;   // image not laid out yet
        // The camera aspect follows the image so viewport coordinates map straight onto it.
        scCam.aspect = sb.width / sb.height;
        foreach (KeyValuePair<VisualElement, CollectionCardHandlerPrefab> kv in scCards) {
            VisualElement cell = kv.Key; CollectionCardHandlerPrefab h = kv.Value;
            if (h == null || cell == null) continue;
            Rect cb = cell.worldBound;
            if (cb.width <= 0) continue;
            // Cell centre in image-relative units, e.g. image x 0 width 1000 and a cell centred at
            // 250 gives 0.25.
            float ux = (cb.x + cb.width * 0.5f - sb.x) / sb.width;
            float uy = (cb.y + cb.height * 0.5f - sb.y) / sb.height;   // UI y-down -> viewport y-up
            // Cards more than 40% outside the image are hidden instead of drawn.
            if (ux < -0.4f || ux > 1.4f || uy < -0.4f || uy > 1.4f) { h.gameObject.SetActive(false); continue; }
            h.gameObject.SetActive(true);
            // UI y grows downward and viewport y upward, so y is flipped, and the card sits at
            // scWorldDist depth.
            h.transform.position = scCam.ViewportToWorldPoint(new Vector3(ux, 1f - uy, scWorldDist));
            // A non-positive scale keeps the card's current scale.
            float sc = NewUI.UITK.Card3D.ScaleFor(scCam, sb, NewUI.UITK.Card3D.SlotWidth(cell));
            if (sc > 0f) h.transform.localScale = Vector3.one * sc;   // else keep the just-spawned scale
            h.transform.rotation = Quaternion.Euler(scCardEuler);
        }
    }
    /// <summary>
    /// Destroys the card instances and the render image but keeps the camera and texture for the
    /// next render.
    /// </summary>
    void ClearSinglesCards3D() {
        if (scTick != null) { scTick.Pause(); scTick = null; }
        foreach (KeyValuePair<VisualElement, CollectionCardHandlerPrefab> kv in scCards)
            if (kv.Value != null) Destroy(kv.Value.gameObject);
        scCards.Clear();
        if (scRtImage != null) { scRtImage.RemoveFromHierarchy(); scRtImage = null; }
        // Disabled rather than destroyed, so EnsureSinglesStage can re-enable it.
        if (scCam != null) scCam.enabled = false;
    }

    // Snapshot of the gauges taken just before a purchase, so each can count up from
    // what was on screen to what the server now says.
    struct GaugeSnapshot { public bool hasPromo, hasSkin; public int promo, skin; }

    /// <summary>
    /// Zero stands in for a gauge that did not exist; the has flags tell the two cases apart.
    /// </summary>
    GaugeSnapshot SnapshotGauges() => new GaugeSnapshot {
        hasPromo = uiPromoGauge != null, promo = uiPromoGauge != null ? uiPromoGauge.CurrentValue : 0,
        hasSkin = uiSkinGauge != null, skin = uiSkinGauge != null ? uiSkinGauge.NBCredits : 0
    };

    /// <summary>
    /// Poll waiting for the rewards view to close; paused on a new feed or an unmount.
    /// </summary>
    IVisualElementScheduledItem gaugeFeedWait;

    // Plays the gauge gains one after the other, once the rewards view is no longer showing.
    void PlayGaugeFeed(GaugeSnapshot before, CardsPack pack) {
        // A new feed cancels any previous one still waiting.
        gaugeFeedWait?.Pause();
        gaugeFeedWait = null;
        // No body, so nothing to animate.
        if (bview == null) return;
        var feeds = new List<(GaugeHook hook, int from, int to, Color glow)>();
        // A gauge feeds only if it existed before, still exists, has a hook, and grew. Example:
        // promo 40 to 55 and skin 10 to 12 queue promo first, then skin.
        if (before.hasPromo && promoHook != null && uiPromoGauge != null && uiPromoGauge.CurrentValue > before.promo)
            feeds.Add((promoHook, before.promo, uiPromoGauge.CurrentValue, UITK.GlowGold));
        if (before.hasSkin && cfHook != null && uiSkinGauge != null && uiSkinGauge.NBCredits > before.skin)
            feeds.Add((cfHook, before.skin, uiSkinGauge.NBCredits, UITK.GlowPurple));
        // Nothing grew: no wait and no animation.
        if (feeds.Count == 0) return;
        // The fresh render already shows the new values, so each hook is set back to its old value
        // until its turn.
        foreach (var f in feeds) f.hook.show(f.from);
        VisualElement origin = null;
        // Without a pack, or when its tag is missing, the coin starts from the screen centre.
        if (pack != null) packPriceTags.TryGetValue(pack.ID, out origin);
        int next = 0;
        // Each gauge's done callback starts the next one, so the gains play one after another.
        void FeedNext() {
            if (next >= feeds.Count || bview == null) return;
            var f = feeds[next++];
            // Scrolls the gauge into view first, then flies the coin and counts it up.
            RevealGauge(f.hook.host, () => FeedGauge(f.hook, f.from, f.to, origin, f.glow, FeedNext));
        }
        // Polls every 100 ms and starts only once the rewards view is no longer active.
        gaugeFeedWait = bview.schedule.Execute(() => {
            // Still waiting while the rewards view shows.
            if (ShopSvc.Rewards != null && ShopSvc.Rewards.gameObject.activeInHierarchy) return;
            gaugeFeedWait?.Pause();
            gaugeFeedWait = null;
            next = 0;
            FeedNext();
        }).Every(100);
    }

    // Scrolls the gauge into view if needed, then restores the CF badge's visibility and continues.
    void RevealGauge(VisualElement host, Action done) {
        // Without a panel or scroll the scroll step is skipped and the chain continues.
        if (host == null || host.panel == null || uiScroll == null) { done(); return; }
        // For the skin badge, also restores full opacity and taps before continuing.
        void Finish() {
            if (host == cfBadge) { host.style.opacity = 1f; host.pickingMode = PickingMode.Position; }
            done();
        }
        // Target offset is computed in world space against the viewport.
        Rect vp = uiScroll.contentViewport.worldBound;
        float cur = uiScroll.scrollOffset.y, target = cur;
        if (uiScroll.contentContainer.Contains(host))
        {
            Rect hb = host.worldBound;
            // A host within 16 px of either viewport edge is centred; one already well inside
            // leaves the offset as is.
            if (hb.yMin < vp.yMin + 16f || hb.yMax > vp.yMax - 16f)
                target = cur + (hb.center.y - vp.center.y);
        }
        // Clamped to the scroller's range.
        target = Mathf.Clamp(target, 0f, Mathf.Max(0f, uiScroll.verticalScroller.highValue));
        if (Mathf.Abs(target - cur) < 1f) { Finish(); return; }
        // About 0.8 ms per pixel, between 250 and 550 ms, e.g. 500 px takes 400 ms and 100 px
        // takes 250 ms.
        float ms = Mathf.Clamp(Mathf.Abs(target - cur) * SweepSeconds, 250, 550);
        // The completion waits one scheduler tick so the last offset has laid out before the next
        // step measures positions.
        uiScroll.experimental.animation
            .Start(cur, target, (int)ms, (el, v) => uiScroll.scrollOffset = new Vector2(uiScroll.scrollOffset.x, v))
            .Ease(Easing.InOutCubic)
            .OnCompleted(() => uiScroll.schedule.Execute(Finish));    // one layout pass to settle first
    }

    // Coin rises from the tag, then glides to the host while the figure counts up.
    void FeedGauge(GaugeHook hook, int from, int to, VisualElement origin, Color glow, Action done) {
        // A detached host or missing root jumps straight to the final value and continues.
        if (uiRoot == null || hook.host.panel == null) { hook.show(to); done(); return; }
        Rect root = uiRoot.layout;
        Vector2 end = uiRoot.WorldToLocal(hook.host.worldBound.center);
        // Kept 12 px inside the root horizontally.
        end.x = Mathf.Clamp(end.x, 12f, root.width - 12f);
        // Start is the tag's centre when it is on a panel, else the centre of the root, clamped
        // inside the root.
        Vector2 start = origin != null && origin.panel != null
            ? uiRoot.WorldToLocal(origin.worldBound.center)
            : new Vector2(root.width * 0.5f, root.height * 0.5f);
        start.x = Mathf.Clamp(start.x, 0f, root.width);
        start.y = Mathf.Clamp(start.y, 0f, root.height);
        // Arc height grows with distance up to 120, e.g. 200 px apart gives 70.
        float lift = Mathf.Min(120f, Vector2.Distance(start, end) * 0.35f);
        VisualElement coin = UITK.E("gauge-feed-coin");
        coin.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 22f));
        NewUI.UITK.AddGlow(coin, glow, 10f, 11f, 0.7f);
        coin.pickingMode = PickingMode.Ignore;
        coin.style.position = Position.Absolute;
        // Centres the coin on its position.
        coin.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
        uiRoot.Add(coin);
        coin.experimental.animation
            .Start(0f, 1f, 560, (e, t) =>
            {
                Vector2 p = Vector2.Lerp(start, end, t);
                // A parabola peaking at mid-flight with the full lift, while the coin shrinks to
                // 60%.
                p.y -= lift * 4f * t * (1f - t);
                e.style.left = p.x; e.style.top = p.y;
                float sc = Mathf.Lerp(1f, 0.6f, t);
                e.style.scale = new StyleScale(new Scale(new Vector3(sc, sc, 1f)));
            })
            .Ease(Easing.InOutQuad)
            .OnCompleted(() => { coin.RemoveFromHierarchy(); FillGauge(hook, from, to, glow, done); });
    }

    // The host scale-punches under a glow while the figure counts from `from` to `to`.
    void FillGauge(GaugeHook hook, int from, int to, Color glow, Action done) {
        // A host gone from the panel skips the fill but continues the chain.
        if (hook.host.panel == null) { done(); return; }
        VisualElement host = hook.host;
        // The glow is kept so it can fade out after the fill.
        VisualElement halo = NewUI.UITK.AddGlow(host, glow, 14f, 12f, 0.7f);
        // One second on a 0–1000 ms timeline: the scale pops to 1.2, settles to 1.15, holds, then
        // eases back to 1.
        host.experimental.animation
            .Start(0f, 1000f, 1000, (el, ms) =>
            {
                float sc;
                // The first 250 ms: up to 1.2 by 150 ms, then down to 1.15.
                if (ms < 250f) { float k = ms / 250f; sc = k < 0.6f ? Mathf.Lerp(1f, 1.2f, k / 0.6f) : Mathf.Lerp(1.2f, 1.15f, (k - 0.6f) / 0.4f); }
                else if (ms < 750f) sc = 1.15f;
                else sc = Mathf.Lerp(1.15f, 1f, Easing.OutCubic((ms - 250f - 500f) / 250f));
                el.style.scale = new StyleScale(new Scale(new Vector3(sc, sc, 1f)));
                // The figure counts from 250 to 750 ms, e.g. 40 to 55 at 500 ms rounds 47.5 to 48.
                float rt = Mathf.Clamp01((ms - 250f) / 500f);
                hook.show.Invoke(Mathf.RoundToInt(Mathf.Lerp(from, to, rt)));
            })
            .OnCompleted(() =>
            {
                host.style.scale = StyleKeyword.Null;
                hook.show.Invoke(to);   // land exactly
                halo.experimental.animation
                    .Start(1f, 0f, 500, (g, a) => g.style.opacity = a)
                    .OnCompleted(() => halo.RemoveFromHierarchy());
                // The chain continues right away, so the halo fade overlaps the next gauge.
                done();
            });
        // Shows the gain callout while the fill runs, e.g. +15 for 40 to 55.
        ShowGaugeGain(host, to - from);
    }

    // The "+N" callout, positioned beside the gauge rather than over it.
    void ShowGaugeGain(VisualElement host, int amount) {
        // No callout for a detached host or missing root.
        if (host == null || host.panel == null || uiRoot == null) return;
        VisualElement plus = UITK.E("gauge-feed-plus");
        plus.pickingMode = PickingMode.Ignore;
        plus.style.position = Position.Absolute;
        // Hidden until the first layout gives it a size.
        plus.style.visibility = Visibility.Hidden;      // revealed at its resting spot only once it can be placed
        plus.Add(UITK.L("gauge-feed-plus-n komik", "+" + BradaRio.GetCleanNumber(amount)));
        plus.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 16f));
        uiRoot.Add(plus);
        // Placement runs once, on the first geometry event with a real width.
        bool placed = false;
        plus.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            if (placed || uiRoot == null || host.panel == null) return;
            float bw = plus.layout.width, bh = plus.layout.height;
            // A zero or NaN width means the layout is not ready yet.
            if (float.IsNaN(bw) || bw <= 0f) return;
            placed = true;
            Rect root = uiRoot.layout;
            Rect h = host.worldBound;
            Vector2 a = uiRoot.WorldToLocal(h.min), b = uiRoot.WorldToLocal(h.max);
            float left, top;
            // A host on the right half with room gets the callout 10 px to its left, centred
            // vertically; otherwise it goes 8 px above, centred horizontally.
            if ((a.x + b.x) * 0.5f > root.width * 0.5f && a.x - bw - 10f >= 0f) { left = a.x - bw - 10f; top = (a.y + b.y) * 0.5f - bh * 0.5f; }
            else { left = (a.x + b.x) * 0.5f - bw * 0.5f; top = a.y - bh - 8f; }
            NewUI.UITK.GetSafeArea(uiRoot, out float safeTop, out float safeBottom);
            NewUI.UITK.GetSafeAreaSides(uiRoot, out float sideLeft, out float sideRight);
            // Kept 8 px inside the side safe areas; the max never drops below the min on narrow
            // screens.
            left = Mathf.Clamp(left, sideLeft + 8f, Mathf.Max(sideLeft + 8f, root.width - sideRight - 8f - bw));
            // Kept below the top inset plus 36 px and above the bottom safe area.
            top = Mathf.Clamp(top, safeTop + NewUI.UITK.ScreenTopInset + 8f + 28f, Mathf.Max(safeTop + 8f + 28f, root.height - safeBottom - 8f - bh));
            plus.style.left = left;
            plus.style.top = top;
            plus.style.visibility = Visibility.Visible;
            // 1500 ms: pops to 1.2 and back to 1 in the first quarter, holds, then rises 28 px and
            // fades out after 55%.
            plus.experimental.animation
                .Start(0f, 1f, 1500, (e, t) =>
                {
                    float k = t / 0.25f;
                    // k runs 0–1 over the first quarter: up to 1.2 by k = 0.6, down to 1 by k = 1.
                    float sc = t < 0.25f ? (k < 0.6f ? 1.2f * k / 0.6f : 1.2f - 0.2f * (k - 0.6f) / 0.4f) : 1f;
                    e.style.scale = new StyleScale(new Scale(new Vector3(sc, sc, 1f)));
                    // Rise and fade use the same factor, from 825 ms to the end.
                    float rise = Mathf.Clamp01((t - 0.55f) / 0.45f);
                    e.style.top = top - 28f * rise;
                    e.style.opacity = 1f - rise;
                })
                .OnCompleted(() => plus.RemoveFromHierarchy());
        }, TrickleDown.NoTrickleDown);
    }
}
