/*
 * Shows a bottom sheet listing the market offers for one card and lets the player buy one. Awake
 * creates a presenter around a SalesServices adapter and picks a composition for the current
 * platform. Start waits for the UIDocument panel and then mounts that composition, which can build
 * the sheet through the host interface's MountSheet. Show forwards to the presenter, whose Changed
 * flags drive rendering. Offer rows are added in batches: presenter.Shown says how many are
 * rendered, and MaybeMore asks RevealMore for the next range as the view nears the bottom.
 */
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.SalesPopup;

public class SalesPopupUITKView : MonoBehaviour, ISalesPopupUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened view.
    /// </summary>
    public static SalesPopupUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root, scrim, sheet, body, listHost;
    ScrollView scroll;
    /// <summary>
    /// Set only at the end of MountSheet; Show and Hide do nothing before then, so calls made
    /// before the panel exists are dropped.
    /// </summary>
    bool built;
    /// <summary>
    /// Buy button of the first offer row rendered since the last Opened change; it is the initial
    /// focus target.
    /// </summary>
    Label firstBuy;
    SalesPopupPresenter presenter;
    ISalesPopupUITKViewComposition composition;
    /// <summary>
    /// Explicit implementation lets the composition trigger sheet construction while MountSheet
    /// stays private.
    /// </summary>
    void ISalesPopupUITKViewCompositionHost.MountSheet() { MountSheet(); }

    public SalesPopupPresenter Presenter { get { return presenter; } }

    void Awake()
    {
        Instance = this;
        // The services adapter keeps a reference to this view so purchases can pass its gameObject
        // to MarketHandler.
        presenter = new SalesPopupPresenter(new SalesServices(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }
    void OnDestroy()
    {
        if (presenter != null) presenter.Dispose();
    }

    ISalesPopupUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform platform)
    {
        return UiCompositions.Create<ISalesPopupUITKViewCompositionHost, ISalesPopupUITKViewComposition>(platform, this);
    }

    System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing first means a second mount does not stack another scrim and sheet on the root.
        root.Clear();
        if (themeStyleSheet != null)
            if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        // Picking is ignored while closed so the empty root lets pointer events through; Open
        // switches it to Position.
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root"); root.pickingMode = PickingMode.Ignore;
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var hw = UITK.E();
        hw.style.flexGrow = 1;
        hw.Add(UITK.L("h3", T._("Buy a card")));
        head.Add(hw);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var sc = UITK.SheetScroll();
        sc.style.flexGrow = 1;
        sc.style.minHeight = 0;
        scroll = sc;
        body = UITK.E();
        sc.Add(body);
        // Each scroll movement rechecks whether the next batch of offers should be revealed.
        sc.verticalScroller.valueChanged += _ => MaybeMore();
        // A layout change checks as well, so a list that fits the viewport still grows.
        sc.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => MaybeMore());
        sheet.Add(sc);
        UITK.EnableSheetSwipe(sc, sheet, Hide);
        root.Add(sheet);

        built = true;
    }

    public void Show(Card c)
    {
        if (!built) return;
        presenter.Show(c);
    }

    void OnPresenterChanged(SalesChange change)
    {
        // Opened rebuilds the body: card header, then a fresh list host holding a "…" placeholder
        // until offers arrive. It is handled before Offers, so listHost exists if both flags come
        // together.
        if ((change & SalesChange.Opened) != 0)
        {
            firstBuy = null;
            body.Clear();
            body.Add(CardHeader(presenter.Card));
            listHost = UITK.E();
            body.Add(listHost);
            listHost.Add(UITK.L("empty-note muted", "…"));
            Open();
        }
        if ((change & SalesChange.Offers) != 0)
        {
            listHost.Clear();
            // With no offers the empty note replaces the list and focus is left unchanged.
            if (presenter.Offers.Count == 0)
            {
                listHost.Add(UITK.L("empty-note muted", T._("No offer for this card.")));
                return;
            }
            // Only the first presenter.Shown offers are rendered here; MaybeMore appends the rest.
            RenderRange(0, presenter.Shown);
            UINavMng.FocusInitial(firstBuy);
        }
    }

    VisualElement CardHeader(Card c)
    {
        var wrap = UITK.E("sale-head");
        wrap.Add(UITK.CardThumb(c, c.LevelMax, "card-thumb--row", false));
        var info = UITK.E();
        info.style.flexGrow = 1;
        info.Add(UITK.L("nm komik", c.Name));
        var evo = c.GetEvo(c.LevelMax);
        var stats = UITK.E("sale-head-dp");
        stats.Add(UITKCards.StarRow(c, "", c.LevelMax, "ic-ow-stars offer-stars", "ic-ow-star"));
        // A missing evolution at max level shows 0 for both stats.
        stats.Add(UITK.L("dp", "\uF71D " + (evo == null ? 0 : evo.Power) + "   \uE4DC " + (evo == null ? 0 : evo.Damages) + "   · " + T._("Owned") + " ×" + c.CollectionData.TotalOwned));
        info.Add(stats);
        wrap.Add(info);
        UITK.OnClick(wrap, () => InfoCardView.Instance.ShowCardInfos(c, "", c.LevelMax, "", false, null));
        return wrap;
    }

    void RenderRange(int from, int to)
    {
        // from is inclusive and to exclusive: RenderRange(0, 20) adds offers 0 to 19.
        for (int i = from; i < to; i++) listHost.Add(OfferRow(presenter.Offers[i]));
    }

    void MaybeMore()
    {
        // Does nothing before the sheet is built or once every offer is rendered.
        if (scroll == null || presenter.Shown >= presenter.Offers.Count) return;
        var viewH = scroll.contentViewport.layout.height;
        var contentH = scroll.contentContainer.layout.height;
        // If the content does not yet overflow the viewport there is nothing to scroll, so the
        // next batch is revealed at once.
        // Loads the next batch once the view is within 240 px of the bottom; for content 2000 and
        // viewport 600 that is an offset of 1160 or more.
        if (contentH > viewH && scroll.scrollOffset.y < contentH - viewH - 240) return;
        int from, to;
        if (presenter.RevealMore(out from, out to)) RenderRange(from, to);
    }

    VisualElement OfferRow(MarketOffer o)
    {
        Label buy = MarketView.OfferBuyButton(o, () => presenter.Buy(o));
        // Rows render in order, so firstBuy ends up as the first offer's button.
        if (firstBuy == null) firstBuy = buy;
        var row = MarketView.BuildOfferRow(o,
            o.Seller != null ? T._("by {0}", o.Seller.Name) : "",
            o.TimeEnd, null, buy, o.Card != null ? (System.Action)(() => { MarketView.ShowOfferCard(o); InfoCardView.Instance.SetCardSerial(o.Serial); }) : null);
        MarketView.MarkOwnOffer(row, o);
        return row;
    }

    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each open starts at the top of the list.
        scroll.scrollOffset = Vector2.zero;
    }
    public void Hide() { if (built) UITK.CloseSheet(scrim, sheet, FinishClose, 240); }
    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    sealed class SalesServices : ISalesPopupServices
    {
        readonly SalesPopupUITKView view;
        public SalesServices(SalesPopupUITKView view) { this.view = view; }
        public void LoadOffers(Card card, System.Action<List<MarketOffer>> done)
        {
            // Passes the loaded list straight through to the presenter's callback.
            MarketHandler.LoadOffers(card, list => done(list), 0, 9999, "all", "all", false);
        }
        public void BuyOffer(MarketOffer offer, System.Action done)
        {
            MarketHandler.BuyOffer(offer, done, view.gameObject, null, "slotmachine_bet_plus");
        }
        public void RefreshMarketAfterBuy(MarketOffer o)
        {
            // The market refresh only runs when the home scene and its market view exist.
            if (HomeScene.Instance != null && HomeScene.Instance.MarketView != null)
            {
                HomeScene.Instance.MarketView.RefreshCardsWithID(o.Card.ID);
                HomeScene.Instance.MarketView.RefreshMoney();
            }
        }
    }
}
