/*
 * Shows the season's new characters in a bottom sheet on a UI Toolkit document, while a presenter
 * owns the data and decides when to open, refresh or close. Awake creates the 3D card stage, the
 * presenter and a composition chosen for the current platform. Start waits for the document's
 * visual tree, then Build lets the composition mount the root, scrim and sheet through the host
 * callbacks. Each presenter Changed event carries flags: Content rebuilds the whole list, Prices
 * rewrites only the price labels, and Closing animates the sheet out. Show is ignored until Build
 * has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;

/// <summary>
/// UI Toolkit view of the new characters of the season (shop detail).
/// RENDERING ONLY: the state, clock and price query are in
/// UR.Game.Screens.NewBloods.NewBloodsPresenter.
/// The previous and current seasons are shown in a single free-scroll list.
/// </summary>
public class NewBloodsUITKView : MonoBehaviour, INewBloodsUITKViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so the most recently awakened view is the one held here.
    /// </summary>
    public static NewBloodsUITKView Instance;

    // Live cards of the overlay's 3D content
    private Card3DStage stage3D;
    /// <summary>
    /// Width over height of a card, used to derive the thumb height from its laid-out width.
    /// </summary>
    private const float CARD_ASPECT = 0.72f;    // 63.36/88.0 mm physical ratio

    // ---------------------------------------------------------------
    // UI Toolkit
    // ---------------------------------------------------------------

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;
    [SerializeField] private GameObject cardPrefab3D;      // the 3D carousel cards
    private VisualElement root, scrim, sheet, body;
    private ScrollView scroll;
    private bool built;
    private INewBloodsUITKViewComposition composition;
    private UR.Game.Screens.NewBloods.NewBloodsPresenter presenter;

    public GameObject CardPrefab3D { get { return cardPrefab3D; } }

    public UR.Game.Screens.NewBloods.NewBloodsPresenter Presenter { get { return presenter; } }

    /// <summary>
    /// These explicit interface members only forward to the private builders, so the composition
    /// can call them while they stay hidden on the class.
    /// </summary>
    void INewBloodsUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void INewBloodsUITKViewCompositionHost.AddScrim() { AddScrim(); }
    void INewBloodsUITKViewCompositionHost.AddSheet() { AddSheet(); }

    void Awake()
    {
        Instance = this;
        // The stage receives the serialized 3D prefab and is created before the presenter, so
        // Render can rely on it from the first Changed event.
        stage3D = new Card3DStage(this, cardPrefab3D, 24000f, "NewBloods");
        presenter = new UR.Game.Screens.NewBloods.NewBloodsPresenter(new NewBloodsHost());
        // The subscription is made before any Show, so the first Content change is never missed.
        presenter.Changed += OnPresenterChanged;
        // Composition is chosen here but only mounted in Build, once the document's root exists.
        composition = CreateComposition(UiPlatforms.Current());
    }

    private INewBloodsUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        return UR.Game.Screens.UiCompositions.Create<INewBloodsUITKViewCompositionHost, INewBloodsUITKViewComposition>(p, (INewBloodsUITKViewCompositionHost)this);
    }

    // Waits for the document's visual tree before building the sheet.
    private System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    private void Build()
    {
        composition.Mount();
        // Set only after Mount, because Show and the Closing branch both check it to avoid
        // touching a sheet that does not exist yet.
        built = true;
    }

    /// <summary>Host of the presenter: reads the seasons and the new characters
    /// from GameMng/CardsDB, served here so the presenter needs nothing of the
    /// game.</summary>
    private sealed class NewBloodsHost : UR.Game.Screens.NewBloods.INewBloodsHost
    {
        /// <summary>
        /// Reads the game singletons on every access, so the presenter always sees the current
        /// client parameters.
        /// </summary>
        public IList<int> SeasonIds { get { return GameMng.Instance.ClientParameters.SeasonNewCharactersIDs; } }
        public bool TryGetCard(int id, out UR.Game.Screens.NewBloods.CardStamp card)
        {
            // Unknown ids yield a default stamp and false instead of throwing.
            if (CardsDB.Instance.CollectionCards.TryGetValue(id, out var c)) { card = new UR.Game.Screens.NewBloods.CardStamp(c.ID, c.TimestampAvailable); return true; }
            card = default;
            return false;
        }
        public IEnumerable<UR.Game.Screens.NewBloods.CardStamp> AllCards
        {
            // Lazy iterator: each enumeration walks the collection again and builds new stamps.
            get { foreach (var c in CardsDB.Instance.CollectionCards.Values) yield return new UR.Game.Screens.NewBloods.CardStamp(c.ID, c.TimestampAvailable); }
        }
        public long SeasonStart { get { return GameMng.Instance.ClientParameters.SeasonStartDate; } }
        public long SeasonEnd { get { return GameMng.Instance.ClientParameters.MissionSeasonEndTime; } }
        public long CachedMinPrice(int id)
        {
            var md = CardsDB.Instance.CollectionCards.TryGetValue(id, out var c) ? c.MarketData : null;
            // Returns 0 when the card is unknown or has no market data; RenderPrices then shows
            // "-".
            return md != null ? md.GetMinPrice() : 0L;
        }
        public void LoadMarket(Action<List<KeyValuePair<int, long>>> done)
        {
            // A null market list is passed on as null; otherwise each entry becomes an (id,
            // minimum price) pair.
            MarketHandler.LoadMarket(list =>
            {
                if (list == null) { done(null); return; }
                var best = new List<KeyValuePair<int, long>>();
                foreach (var md in list) best.Add(new KeyValuePair<int, long>(md.ID, md.GetMinPrice()));
                done(best);
            }, "all");
        }
    }

    private void MountRoot()
    {
        root = document.rootVisualElement;
        // Clearing first keeps a second mount from stacking old content, and the theme sheet is
        // added only when it is not already present.
        root.Clear();
        if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root");
        // Ignore lets input reach what is under the hidden overlay; Open switches it to Position
        // and FinishClose back.
        root.pickingMode = PickingMode.Ignore;
    }

    private void AddScrim()
    {
        scrim = UITK.E("scrim");
        // A tap on the scrim goes through Hide, so closing is always driven by the presenter.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    private void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var titleArea = UITK.E(null);
        titleArea.style.flexGrow = 1;
        titleArea.Add(UITK.L("h3", "New Bloods"));
        titleArea.Add(UITK.L("sub", T._("This season's new characters")));
        head.Add(titleArea);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        // The local body is the scroll view; the field this.body is the inner container that
        // Render clears and fills.
        var body = UITK.SheetScroll();
        body.style.flexGrow = 1f;
        body.style.minHeight = 0f;
        scroll = body;
        this.body = UITK.E(null);      // no fixed width: owned by the scroll's
                                       // scrollContainer
        body.Add(this.body);
        sheet.Add(body);
        // Swiping the scroll area drags the whole sheet and calls Hide when dismissed.
        UITK.EnableSheetSwipe(body, sheet, Hide);
        root.Add(sheet);
    }

    // ---------------------------------------------------------------
    // Data - the presenter owns the state, clock and price query, this view
    // rebuilds on each Changed
    // ---------------------------------------------------------------

    /// <summary>Entry point; does nothing until the sheet is built.</summary>
    public void Show() { if (!built) return; presenter.Show(); }

    private void OnPresenterChanged(global::UR.Game.Screens.NewBloods.NewBloodsChange c)
    {
        // Flags are tested separately, so one change can rebuild content and refresh prices.
        // Prices only run while body is attached to a panel.
        if ((c & UR.Game.Screens.NewBloods.NewBloodsChange.Content) != 0) { Render(); }
        if ((c & UR.Game.Screens.NewBloods.NewBloodsChange.Prices) != 0 && body.panel != null) { RenderPrices(); }
        if ((c & UR.Game.Screens.NewBloods.NewBloodsChange.Closing) != 0 && built) UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    /// <summary>
    /// Keyed by card ID; only previous-season rows register here, and Render empties it before
    /// rebuilding.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Label> priceLabels = new System.Collections.Generic.Dictionary<int, Label>();

    private void Render()
    {
        body.Clear();
        priceLabels.Clear();
        // Body, labels and stage are all reset together so no stale label or 3D card survives a
        // rebuild.
        stage3D.Clear();   // rebuild from scratch
        var current = Cards(presenter.Season);
        var previous = Cards(presenter.Previous);
        // An empty result still opens the sheet, with a single note instead of the lists.
        if (presenter.Empty)
        {
            body.Add(UITK.L("empty-note muted", T._("No new character.")));
            Open();
            return;
        }
        // 3D carousel; flat tiles only if a platform cannot host the scene
        bool use3d = stage3D.Available;
        // The 3D layer is placed in the scroll's viewport, where the stage draws over the thumb
        // placeholders.
        if (use3d) stage3D.EnsureLayer(scroll.contentViewport, 0, "card3d-rt");
        if (current.Count > 0)
        {
            var seasonCl = UITK.E("cgrid nb-grid");
            foreach (var c in current) seasonCl.Add(use3d ? SeasonTile3D(c) : SeasonTile(c));
            body.Add(seasonCl);
        }
        if (previous.Count > 0)
        {
            body.Add(UITK.L("shop-sec komik", T._("Previous season's new characters")));
            foreach (var c in previous) body.Add(PreviousRow(c));
        }
        // Runs right after the rows exist, so already known prices replace the "…" placeholders at
        // once.
        RenderPrices();
        Open();
        // The stage tick starts only after Open, once the sheet is visible.
        if (use3d) stage3D.StartTick(root);
        // Focus goes to the first current-season tile, or else to the first previous-season row;
        // it is null when there are neither.
        composition.FocusInitial(body.Q(className: "cc") ?? body.Q(className: "offer"));
    }

    private static List<Card> Cards(System.Collections.Generic.IReadOnlyList<int> ids)
    {
        var list = new List<Card>();
        foreach (var id in ids)
        {
            // Ids missing from the collection are skipped, and the remaining cards keep the
            // presenter's order.
            if (CardsDB.Instance.CollectionCards.TryGetValue(id, out var c)) list.Add(c);
        }
        return list;
    }

    // .cgrid.nb-grid + .cc (collection card stands: media area + .nb-extra overlay)
    private VisualElement SeasonTile(Card c)
    {
        var tile = UITK.CardTile(c);
        tile.Add(SeasonExtra(c));
        return tile;
    }

    // 3D tile in the shared stage layer; the .nb-extra overlay is added after it.
    private VisualElement SeasonTile3D(Card c)
    {
        var tile = UITK.E("cc cc-3d card3d-cell");
        var thumb = UITK.E("card-thumb cc-3d-thumb");
        // height follows the width to keep the physical 63.36/88.0 ratio
        thumb.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            float w = evt.newRect.width;
            // Skips collapsed layouts; for example a width of 180 gives a height of 180 / 0.72 =
            // 250.
            if (w > 1f) thumb.style.height = w / CARD_ASPECT;
        });
        tile.Add(thumb);
        tile.Add(SeasonExtra(c));
        UITK.OnClick(tile, () => { InfoCardView.Instance.ShowCardInfos(c, "#infos", c.LevelMax, "", false, null); });
        // Registers the thumb with the stage, which then keeps a 3D card of this character at its
        // maximum level over that element.
        stage3D.Add(thumb, new CardInCollection(c, c.LevelMax, "", 0), false, true, false, false);
        return tile;
    }

    // .nb-extra: the date since which the character is available, under the stand
    private VisualElement SeasonExtra(Card c)
    {
        var extra = UITK.E("meta nb-extra");
        extra.Add(UITK.L("tiny t3 center", T._("Available since {0}", Date(c))));
        return extra;
    }

    // offer row: rarity icon (.sl), .who (name, rank stars + power/damage +
    // ability line, availability date), .currency market price (trailing)
    private VisualElement PreviousRow(Card c)
    {
        var row = UITK.E("offer");
        var icon = UITK.E("sl");
        if (CommonAssetsMng.Instance != null)
        {
            var raritySprite = CommonAssetsMng.Instance.GetRarityIcon(c.IsLeader, c.IsOculus, c.Rarity);
            if (raritySprite != null) { icon.style.backgroundImage = new StyleBackground(raritySprite); icon.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit; }
        }
        row.Add(icon);
        var who = UITK.E("who");
        who.Add(UITK.L(null, c.Name));
        var evo = c.GetEvo(c.LevelMax);
        string ability = AbilityText(c);
        var sub = UITK.E("sub");
        sub.Add(UITKCards.StarRow(c, "", c.LevelMax, "ic-ow-stars offer-stars", "ic-ow-star"));
        if (evo != null) sub.Add(UITK.L("small", "· " + evo.Power + "/" + evo.Damages));
        if (!string.IsNullOrEmpty(ability)) sub.Add(UITKCards.AbilityLine(ability, "small", "nb-ab"));
        who.Add(sub);
        who.Add(UITK.L("small", T._("Available since {0}", Date(c))));
        row.Add(who);
        // Starts as "…" until RenderPrices writes the known price.
        var price = UITK.CurrencyAmount(UITK.Currency.Clintz, "…", "op", 16f);
        // The label is kept by ID so price updates can touch only this text without a rebuild.
        priceLabels[c.ID] = price.Q<Label>();
        row.Add(price);
        UITK.OnClick(row, () => { InfoCardView.Instance.ShowCardInfos(c, "#infos", c.LevelMax, "", false, null); });
        return row;
    }

    private static string AbilityText(Card c)
    {
        var evo = c.GetEvo(c.LevelMax);
        var ab = evo != null ? evo.GetCurrentAbility() : null;
        // Empty when there is no evolution or no ability, and PreviousRow then leaves out the
        // ability line.
        return ab == null ? "" : ab.Description;
    }

    // Release day as dd/MM/yyyy, empty when unknown
    private static string Date(Card c)
    {
        // An unknown release day gives an empty string, leaving "Available since" with no date
        // after it.
        if (!c.TryGetReleaseDay(out var release)) return "";
        return release.ToString("dd/MM/yyyy");
    }

    // Writes the presenter's known minimum price of each listed character, "-" when none.
    private void RenderPrices()
    {
        foreach (var kv in priceLabels)
        {
            long p = presenter.Price(kv.Key);
            // For example, a price of 0 shows "-", while any positive price is formatted by
            // GetCleanNumber.
            kv.Value.text = p > 0 ? BradaRio.GetCleanNumber(p) : "-";
        }
    }

    // ---------------------------------------------------------------
    // OPEN / CLOSE
    // ---------------------------------------------------------------

    private void Open()
    {
        // A close that may still be running on the sheet is cancelled before the sheet is marked
        // open again.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // scroll position back to the top
        scroll.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Does not close anything directly: the presenter answers with a Closing change, which runs
    /// the close animation.
    /// </summary>
    public void Hide() { presenter.Hide(); }

    /// <summary>
    /// Called at the end of the close animation; releasing the stage's render texture frees its
    /// memory while the sheet is hidden.
    /// </summary>
    private void FinishClose() { scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on"); root.pickingMode = PickingMode.Ignore; stage3D.ReleaseRT(); }
    /// <summary>
    /// Null-conditional because OnDestroy can run on an object whose Awake did not complete.
    /// </summary>
    private void OnDestroy() { stage3D?.Release(); presenter?.Dispose(); }
}
