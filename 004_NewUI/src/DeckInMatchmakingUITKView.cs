/*
 * Shows the player's quick-battle deck in a sheet and redraws it from presenter change flags. The
 * Instance getter loads and instantiates the prefab on first use and keeps it across scene loads.
 * Awake creates the presenter with a DeckInMatchmakingHost that makes the API call and opens
 * popups. Start waits for the document root and calls Build, which styles the root, mounts the
 * composition, creates the 3D stage and only then marks the view built. A Show that arrives before
 * that is stored and replayed at that point. From then on, Visible changes open or close the sheet
 * and Cards changes re-render the grid.
 */
using System;
using System.Collections.Generic;
using NewUI;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.DeckInMatchmaking;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit view for the battle-deck preview shown while the player is
/// in the matchmaking queue.
///
/// Content: a read-only grid of the deck, each card rendered either as a
/// <see cref="UITK.CardTile"/> or, when available, through the 3D card
/// stage; tapping a card opens its info.
///
/// Data: <c>battles.quickBattleDeck</c>, whose <c>charactersList</c> is
/// read as <c>CardInDeck</c> entries, matched against the collection cards.
/// A payload carrying errors is reported through the failure callback.
///
/// <c>Show</c> before the document is built is buffered and replayed once
/// it mounts.
/// </summary>
public class DeckInMatchmakingUITKView : MonoBehaviour, IDeckInMatchmakingUITKViewCompositionHost
{
    const string PREFAB_PATH = "Views/DeckInMatchmaking";

    /// <summary>
    /// Also set in Awake, so a scene-placed instance registers itself here as well.
    /// </summary>
    static DeckInMatchmakingUITKView instance;
    public static DeckInMatchmakingUITKView Instance
    {
        get
        {
            // If no prefab exists at PREFAB_PATH, Instance returns null and the next access tries
            // again.
            if (instance == null)
            {
                var prefab = Resources.Load<GameObject>(PREFAB_PATH);
                if (prefab == null) return null;
                var holder = Instantiate(prefab);
                holder.name = prefab.name;
                DontDestroyOnLoad(holder);
                // If the prefab root lacks this component, instance stays null and the load
                // repeats on the next access.
                instance = holder.GetComponent<DeckInMatchmakingUITKView>();
            }
            return instance;
        }
    }

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;
    // Card3D render path.
    [SerializeField] GameObject cardPrefab3D;

    VisualElement root, scrim, sheet, grid;
    bool built;

    NewUI.Card3DStage stage3D;
    /// <summary>
    /// Width-to-height ratio for 3D cells: a cell 148 wide gets a height of 148 / 0.74 = 200.
    /// </summary>
    const float CARD_ASPECT = 0.74f;

    IDeckInMatchmakingUITKViewComposition composition;

    /// <summary>
    /// Holds at most one deferred Show; calls made before Build overwrite it with the same
    /// delegate.
    /// </summary>
    Action pendingShow;

    public DeckInMatchmakingPresenter Presenter { get; private set; }

    void IDeckInMatchmakingUITKViewCompositionHost.AddScrim() => AddScrim();
    void IDeckInMatchmakingUITKViewCompositionHost.AddSheet() => AddSheet();

    void Awake()
    {
        instance = this;
        Presenter = new DeckInMatchmakingPresenter(new DeckInMatchmakingHost(this));
        Presenter.Changed += OnPresenterChanged;

        composition = CreateComposition(UiPlatforms.Current());
    }

    IDeckInMatchmakingUITKViewComposition CreateComposition(UiPlatform platform)
        => UiCompositions.Create<IDeckInMatchmakingUITKViewCompositionHost, IDeckInMatchmakingUITKViewComposition>(platform, this);

    System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        document.sortingOrder = 121f;
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.pickingMode = PickingMode.Ignore;

        // The composition reaches AddScrim and AddSheet only through the host interface, and this
        // runs before the stage is created and before built is set.
        composition.Mount();
        stage3D = new NewUI.Card3DStage(this, cardPrefab3D, 21000f, "MatchmakingDeck");

        // built is set before the replay so the replayed Show passes its guard instead of storing
        // itself again.
        built = true;
        ReplayPendingShow();
    }

    void AddScrim()
    {
        scrim = UITK.E("scrim");
        // Hide goes through the presenter, so the sheet actually closes when a Visible change
        // comes back.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var tcol = UITK.E();
        tcol.style.flexGrow = 1;
        tcol.Add(UITK.L("h3", T._("Battle deck")));
        head.Add(tcol);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1;
        // A zero minimum height with flexGrow lets the scroll view shrink inside the sheet instead
        // of growing with the grid.
        scroll.style.minHeight = 0;
        // Swiping the scroll area can also dismiss the sheet through Hide.
        UITK.EnableSheetSwipe(scroll, sheet, Hide);

        var content = scroll.contentContainer;
        content.AddToClassList("sheet-content");
        content.Add(UITK.L("tiny t3", T._("The deck you'll play this battle with.")));
        grid = UITK.E("cgrid");
        content.Add(grid);

        sheet.Add(scroll);
        root.Add(sheet);
    }

    // === DATA ===

    public void Show()
    {
        // Before Build, the call is kept rather than dropped, and ReplayPendingShow invokes it
        // once the view is built.
        if (!built) { pendingShow = Show; return; }
        Presenter.Show();
    }

    void OnPresenterChanged(DeckInMatchmakingChange change)
    {
        // Changes raised before Build are ignored, since scrim, sheet and grid are still null.
        if (!built) return;
        
        // Visible and Cards are separate flags, so one change can open the sheet and render the
        // cards, in that order.
        if ((change & DeckInMatchmakingChange.Visible) != 0)
        {
            if (Presenter.Visible) Open();
            else Close();
        }
        
        if ((change & DeckInMatchmakingChange.Cards) != 0)
        {
            RenderCards();
        }
    }

    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
    }

    void RenderCards()
    {
        // While loading, only a placeholder is shown and the 3D stage is left untouched.
        if (Presenter.State == DeckListState.Loading)
        {
            grid.Clear();
            grid.Add(UITK.L("empty-note muted", "…"));
            return;
        }
        grid.Clear();
        // The stage is cleared along with the grid so no 3D card stays bound to a removed cell.
        stage3D.Clear();
        if (Presenter.State == DeckListState.Empty)
        {
            grid.Add(UITK.L("tiny t3", T._("No card in this deck.")));
            return;
        }
        // Availability is read once per render, so every card in one pass takes the same path.
        bool render3d = stage3D.Available;
        if (render3d) stage3D.EnsureLayer(sheet, 1, "card3d-rt");
        foreach (var visibleCard in Presenter.Cards)
        {
            var c = (Card)visibleCard.Card;
            if (!render3d)
            {
                // Fallback path: a plain tile, with no click handler added by this method.
                grid.Add(UITK.CardTile(c, visibleCard.Level, visibleCard.State, null));
                continue;
            }
            var cell = UITK.E("cc-sc card3d-cell");
            // Height is recomputed whenever layout changes. Widths of 1 or less, as before the
            // first layout pass, are skipped.
            cell.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float w = cell.resolvedStyle.width;
                if (w > 1f) cell.style.height = w / CARD_ASPECT;
            });
            // The click lambda captures this local, so each cell opens its own card.
            var cardInDeck = visibleCard;
            UITK.OnClick(cell, () => Presenter.OpenCard(cardInDeck));
            grid.Add(cell);
            stage3D.Add(cell, new CardInCollection(c, visibleCard.Level, visibleCard.State));
        }
        // Ticking starts only after all cells are added, and only on the 3D path.
        if (render3d) stage3D.StartTick(root);
    }

    public void Hide()
    {
        if (!built) return;
        Presenter.Hide();
    }

    void Close()
    {
        UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
            // The render texture is released in the close callback, after the on classes are
            // removed and picking is reset.
            stage3D.ReleaseRT();
        }, 240);
    }

    void OnDestroy()
    {
        stage3D?.Release();
        Presenter?.Dispose();
    }

    void ReplayPendingShow()
    {
        // The field is cleared before invoking, so the same deferred call cannot run a second
        // time.
        var pending = pendingShow;
        pendingShow = null;
        pending?.Invoke();
    }

    sealed class DeckInMatchmakingHost : IDeckInMatchmakingHost
    {
        readonly DeckInMatchmakingUITKView view;
        public DeckInMatchmakingHost(DeckInMatchmakingUITKView view) => this.view = view;

        public void LoadQuickBattleDeck(Action<List<DeckCard>> done, Action<string> failed)
        {
            API.DoSingleApiCall(new APICall("battles.quickBattleDeck", null,
                (Data data, ErrorsData errors) =>
                {
                    // Only the first error's message reaches the failure callback.
                    if (errors != null && errors.HasErrors())
                    {
                        failed(errors.Errors[0].Message);
                        return;
                    }
                    var cards = new List<DeckCard>();
                    // A missing or non-list charactersList gives an empty list, which is still
                    // passed to done.
                    var list = data.Get("charactersList") as List<object>;
                    if (list != null) foreach (var o in list)
                    {
                        // Prefer the collection card; fall back to the deck entry itself.
                        var inDeck = new CardInDeck(new Data(o));
                        // Level and state always come from the deck entry, even when the card
                        // object is taken from the collection.
                        var card = CardsDB.Instance.CollectionCards.ContainsKey(inDeck.ID) ? CardsDB.Instance.CollectionCards[inDeck.ID] : inDeck;
                        cards.Add(new DeckCard { Card = card, Level = inDeck.Level, State = inDeck.State });
                    }
                    done(cards);
                },
                null, false));
        }

        /// <summary>
        /// True only when the grid exists and is attached to a panel.
        /// </summary>
        public bool ListAttached => view.grid != null && view.grid.panel != null;

        public void ShowError(string titleKey, string literalMessage)
        {
            GenericPopupView.Instance.Show(T._(titleKey), literalMessage, false);
        }

        public void ShowCardInfo(DeckCard card)
        {
            // Casts the stored card to Card, the same cast RenderCards uses.
            InfoCardView.Instance.ShowCardInfos((Card)card.Card, "#infos", card.Level, card.State);
        }
    }
}
