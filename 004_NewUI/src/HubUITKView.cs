/*
 * Builds and runs the Hub screen as a bottom sheet in its own UI Toolkit document. It renders the
 * dealer's offers (orders, Collectors, Legendaries, finds, exchanges, auctions), a workshop for
 * upgrading Collectors, the player's business panel and deal history. Show or ShowBoard creates
 * the single instance on first use. Build then wires a presenter to a data adapter over HubHandler
 * and mounts the tree through a platform composition that calls back MountRoot and MountSheet. The
 * presenter owns the board, workshop, section and sub-page state, and its Changed flags drive the
 * repaints. Card names, thumbnails and 3D cards arrive later through WithCard, so many labels
 * start empty or with a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using NewUI;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.UIElements;
using PlatformStyles = UR.Bootstrap.PlatformStyles;
using UITK = NewUI.UITK;

/// <summary>
/// The MonoBehaviour that holds the sheet's visual tree. It implements the composition host so the
/// platform composition can reach the private mount steps.
/// </summary>
public class HubUITKView : MonoBehaviour, IHubUITKViewCompositionHost
{
    /// <summary>
    /// Show and ShowBoard create this only when it is null, so every later call reuses the same
    /// GameObject, document and presenter.
    /// </summary>
    public static HubUITKView Instance;

    /// <summary>
    /// Added in MountRoot on this same GameObject. Its root element is cleared and styled there,
    /// before MountSheet adds the scrim and the sheet.
    /// </summary>
    UIDocument document;
    VisualElement root;
    VisualElement scrim;
    VisualElement sheet;
    /// <summary>
    /// The scroll view that every page renders into. ClearBody, RenderBoard and the sub-pages
    /// replace its children wholesale.
    /// </summary>
    ScrollView body;
    /// <summary>
    /// A footer kept outside the scroll view, so the picker's note and confirm button stay visible
    /// while the list of copies scrolls. It is hidden unless a picker is showing.
    /// </summary>
    VisualElement pickFoot;
    Label titleLbl;
    Label backBtn;
    /// <summary>
    /// Kept after each render so RenderBoard can scroll to the block the presenter asks to focus.
    /// It is reset to null on every render, so a stale element is never a target.
    /// </summary>
    VisualElement businessBlock;
    VisualElement workshopBlock;

    /// <summary>
    /// Holds the state the view reads through the board, workshop and inSubPage shortcuts. Its
    /// Changed event is the only path that repaints the board.
    /// </summary>
    UR.Game.Screens.HubScreen.HubPresenter presenter;
    IHubUITKViewComposition composition;
    UR.Game.Screens.HubScreen.IHubData hub;

    /// <summary>
    /// Static, so the static helpers (InfoTip, EntryLabel, CardFace and the others) can reach
    /// popups and other screens without an instance.
    /// </summary>
    static readonly IHubUi Ui = new HubUi();

    /// <summary>
    /// Explicit implementations let the composition call the private mount steps. MountSheet adds
    /// its elements to root, so it needs MountRoot to have run first.
    /// </summary>
    void IHubUITKViewCompositionHost.MountRoot() => MountRoot();
    void IHubUITKViewCompositionHost.MountSheet() => MountSheet();

    /// <summary>
    /// Every call this view makes into other screens and managers goes through this interface,
    /// which HubUi implements.
    /// </summary>
    interface IHubUi
    {
        UIDocument SettingsDocument { get; }
        StyleSheet SettingsTheme { get; }
        GameObject ShowcaseCardPrefab { get; }
        void Popup(string title, string content);
        void Popup(string title, string content, Action onYes, Action onNo);
        void Popup(string title, string content, Action onYes, Action onNo, string yesText, string noText);
        void PopupInput(string title, string content, string placeholder, Action<string> onValidate,
                        Action onCancel, string initialValue = null);
        void Toast(string text);
        void ShowRewards(List<Reward> rewards, Action callback = null);
        void ShowCard(Card c, int level, string state);
        void Choice(string title, List<string> options, int current, Action<int> onPicked);
        void ServerLines(string title, string sub, IEnumerable<string> lines, string actionLabel,
                         Action action, params RewardsPreview.Extra[] extras);
        Clan GetClan(int id);
        Sprite ClanSpriteLow(Clan clan);
        Sprite StateOrRarityIcon(RarityConfig.RARITIES rarity, string state);
        string StickerName(int id);
        void RequireBotVisa();
    }

    /// <summary>
    /// Each method forwards its arguments unchanged to the static HubHandler, which lets the
    /// presenter depend on IHubData alone. Action callbacks share one shape: onDone gets the
    /// result, onBoard gets a fresh board when the request returns one, and onRefused gets a code
    /// and a message.
    /// </summary>
    sealed class HubData : UR.Game.Screens.HubScreen.IHubData
    {
        public void Get(bool fresh, Action<HubBoard> onLoaded, Action<string> onFailed) =>
            HubHandler.Get(fresh, onLoaded, onFailed);

        public void Workshop(Action<HubWorkshop> onLoaded, Action<string> onFailed) =>
            HubHandler.Workshop(onLoaded, onFailed);

        public void Picker(int offerId, Action<List<HubPickerEntry>> onLoaded, Action<string> onFailed) =>
            HubHandler.Picker(offerId, onLoaded, onFailed);

        public void Order(int offerId, List<HubCopy> copies, Action<List<Reward>, HubDouble> onDone,
                          Action<HubBoard> onBoard, Action<int, string> onRefused) =>
            HubHandler.Order(offerId, copies, onDone, onBoard, onRefused);

        public void Stake(int offerId, List<HubCopy> copies, Action onDone, Action<HubBoard> onBoard,
                          Action<int, string> onRefused) =>
            HubHandler.Stake(offerId, copies, onDone, onBoard, onRefused);

        public void Buy(int offerId, Action<List<Reward>> onDone, Action<HubBoard> onBoard,
                        Action<int, string> onRefused) =>
            HubHandler.Buy(offerId, onDone, onBoard, onRefused);

        public void Subscribe(int offerId, Action<int> onDone, Action<HubBoard> onBoard,
                              Action<int, string> onRefused) =>
            HubHandler.Subscribe(offerId, onDone, onBoard, onRefused);

        public void Double(int claimId, Action<bool, List<HubGrant>> onDone, Action<HubBoard> onBoard,
                           Action<int, string> onRefused) =>
            HubHandler.Double(claimId, onDone, onBoard, onRefused);

        public void Register(int offerId, HubCardRef piece, Action onDone, Action<HubBoard> onBoard,
                             Action<int, string> onRefused) =>
            HubHandler.Register(offerId, piece, onDone, onBoard, onRefused);

        public void Exchange(int offerId, HubCardRef piece, Action<HubCardRef> onDone, Action<HubBoard> onBoard,
                             Action<int, string> onRefused) =>
            HubHandler.Exchange(offerId, piece, onDone, onBoard, onRefused);

        public void Bid(int offerId, long maxBid, Action<long> onDone, Action<HubBoard> onBoard,
                        Action<int, string> onRefused) =>
            HubHandler.Bid(offerId, maxBid, onDone, onBoard, onRefused);

        public void History(Action<List<HubHistoryDeal>, int> onLoaded, Action<string> onFailed) =>
            HubHandler.History(onLoaded, onFailed);

        public void WorkshopCards(string show, string search, int page, Action<HubWorkshopPage> onLoaded,
                                  Action<string> onFailed) =>
            HubHandler.WorkshopCards(show, search, page, onLoaded, onFailed);

        public void WorkshopCraft(int characterId, int step, Action<HubWorkshopOutcome> onDone,
                                  Action<HubBoard> onBoard, Action<HubWorkshop> onWorkshop,
                                  Action<int, string> onRefused) =>
            HubHandler.WorkshopCraft(characterId, step, onDone, onBoard, onWorkshop, onRefused);
    }

    /// <summary>
    /// The presenter's outward hooks. Each one does nothing when HomeScene has no instance.
    /// </summary>
    sealed class HubHost : UR.Game.Screens.HubScreen.IHubHost
    {
        public void RefreshHomeNotifications()
        {
            // Refreshes the home icons only when the home view exists and is active and enabled,
            // so a hidden home screen is left alone.
            if (HomeScene.Instance != null && HomeScene.Instance.HomeView != null &&
                HomeScene.Instance.HomeView.isActiveAndEnabled)
                HomeScene.Instance.HomeView.RefreshNotificationsIcons();
        }

        public void OpenMarket()
        {
            if (HomeScene.Instance != null) HomeScene.Instance.OnMarket();
        }
    }

    /// <summary>
    /// Some members null-check their singleton and return null or do nothing. Popup, ShowRewards,
    /// ShowCard and the popup input call their Instance directly.
    /// </summary>
    sealed class HubUi : IHubUi
    {
        /// <summary>
        /// MountRoot copies this document's panel settings, so the Hub renders on the same panel
        /// configuration as the settings screen. With no settings view, this is null and the
        /// defaults stay.
        /// </summary>
        public UIDocument SettingsDocument =>
            SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;

        public StyleSheet SettingsTheme =>
            SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;

        /// <summary>
        /// The prefab that the 3D card stage in RealCard is built with. It is null when no profile
        /// view exists.
        /// </summary>
        public GameObject ShowcaseCardPrefab =>
            ProfileUITKView.Instance != null ? ProfileUITKView.Instance.ShowcaseCardPrefab : null;

        public void Popup(string title, string content) =>
            GenericPopupView.Instance.Show(title, content, false);

        public void Popup(string title, string content, Action onYes, Action onNo) =>
            GenericPopupView.Instance.Show(title, content, onYes, onNo, false);

        public void Popup(string title, string content, Action onYes, Action onNo, string yesText, string noText) =>
            GenericPopupView.Instance.Show(title, content, onYes, onNo, yesText, noText, false);

        public void PopupInput(string title, string content, string placeholder, Action<string> onValidate,
                               Action onCancel, string initialValue = null) =>
            GenericPopupView.Instance.Show(title, content, placeholder, onValidate, onCancel, false, false, false,
                initialValue);

        public void Toast(string text)
        {
            if (HomeToastView.Instance != null) HomeToastView.Instance.ShowToast(text);
        }

        public void ShowRewards(List<Reward> rewards, Action callback = null) =>
            RewardsView.Instance.ShowRewards(rewards, callback);

        public void ShowCard(Card c, int level, string state) =>
            InfoCardView.Instance.ShowCardInfos(c, "#infos", level, state, false);

        public void Choice(string title, List<string> options, int current, Action<int> onPicked) =>
            ChoicePopupView.Show(title, options, current, onPicked);

        public void ServerLines(string title, string sub, IEnumerable<string> lines, string actionLabel,
                                Action action, params RewardsPreview.Extra[] extras) =>
            RewardsPreview.ShowServerLines(title, sub, lines, actionLabel, action, extras);

        public Clan GetClan(int id) =>
            ClansMng.Instance != null ? ClansMng.Instance.GetClan(id) : null;

        public Sprite ClanSpriteLow(Clan clan) =>
            ClansMng.Instance != null ? ClansMng.Instance.GetClanSpriteLow(clan) : null;

        public Sprite StateOrRarityIcon(RarityConfig.RARITIES rarity, string state) =>
            CommonAssetsMng.Instance != null
                ? CommonAssetsMng.Instance.GetStateOrRarityIcon(rarity, state, false)
                : null;

        /// <summary>
        /// Falls back to "#" plus the id when the sticker is missing from the catalogue. For
        /// example, an unknown id 42 shows as "#42".
        /// </summary>
        public string StickerName(int id) => StickerzHandler.Stickers.TryGetValue(id, out var s) ? s.Name : "#" + id;

        public void RequireBotVisa() => ClintCityPassView.RequireUnlocked(PassFeature.BotVisa);
    }

    /// <summary>
    /// Gates entry to the screen. It is reachable when HubHandler reports the Hub open or when the
    /// pass feature for Hub access is unlocked.
    /// </summary>
    static class HubGate
    {
        public static bool IsReachable() =>
            HubHandler.IsOpen || ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.HubAccess);

        public static void RequireUnlocked() => ClintCityPassView.RequireUnlocked(PassFeature.HubAccess);
    }

    // ===== The data, read back from the server ==============
    public UR.Game.Screens.HubScreen.HubPresenter Presenter => presenter;

    /// <summary>
    /// Read through the presenter on every access, so render methods always see the board the
    /// presenter last received, never a copy taken at render start.
    /// </summary>
    HubBoard board => presenter.Board;
    HubWorkshop workshop => presenter.Workshop;
    bool inSubPage => presenter.InSubPage;

    public static void Show() => Show(null);

    /// <summary>
    /// The gate check runs before anything is created. An unreachable Hub only asks for the unlock
    /// and returns, leaving Instance as it was.
    /// </summary>
    public static void Show(string section)
    {
        if (!HubGate.IsReachable())
        {
            HubGate.RequireUnlocked();
            return;
        }
        // Lazy creation: Build must run before Open, because Open touches sheet, scrim and
        // presenter, which Build's mounting creates.
        if (Instance == null)
        {
            var go = new GameObject("HubUITKView");
            Instance = go.AddComponent<HubUITKView>();
            Instance.Build();
        }
        Instance.Open(section);
    }

    /// <summary>
    /// Subscribes to presenter.Changed before the composition mounts the tree. The composition type
    /// depends on the current UI platform, and its Mount builds the document through the host
    /// callbacks.
    /// </summary>
    void Build()
    {
        hub = new HubData();
        presenter =
            new UR.Game.Screens.HubScreen.HubPresenter(hub, new HubHost());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        composition.Mount();
    }

    /// <summary>
    /// The null-conditional covers a component destroyed before Build ran.
    /// </summary>
    void OnDestroy() => presenter?.Dispose();

    IHubUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p) =>
        UR.Game.Screens.UiCompositions.Create<IHubUITKViewCompositionHost, IHubUITKViewComposition>(p, this);

    /// <summary>
    /// The UIDocument is added at runtime. Clearing root drops anything already in it. The Contains
    /// check keeps the theme from being added twice.
    /// </summary>
    void MountRoot()
    {
        var main = Ui.SettingsDocument;
        document = gameObject.AddComponent<UIDocument>();
        if (main != null) document.panelSettings = main.panelSettings;
        // Sorting order decides which document draws on top; 115 places this sheet above documents
        // with a lower order.
        document.sortingOrder = 115;
        root = document.rootVisualElement;
        root.Clear();
        var sheet = Ui.SettingsTheme;
        if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Ignore lets clicks pass through the empty root while the sheet is closed. Open switches
        // it to Position, and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// Layout, top to bottom: the scrim (a click hides the sheet), then the sheet with its grab
    /// handle, header, scrolling body and a hidden footer. The body is also wired for
    /// swipe-to-close.
    /// </summary>
    void MountSheet()
    {
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet hub-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        // The column grows to take the free width, which pushes the back and close buttons to the
        // header's end.
        var col = UITK.E();
        col.style.flexGrow = 1;
        titleLbl = UITK.L("h3", T._("The Hub"));
        col.Add(titleLbl);
        head.Add(col);
        // The back button returns to the board page. OnPresenterChanged hides it on a page change,
        // and EnterSubPage shows it again.
        backBtn = UITK.Btn("btn sm round fas hub-history-btn", "\uF060", ShowBoardPage);
        head.Add(backBtn);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);
        body = UITK.SheetScroll("hub-content");
        // flexGrow together with minHeight 0 lets the scroll view shrink inside the sheet, so long
        // content scrolls instead of stretching the sheet.
        body.style.flexGrow = 1;
        body.style.minHeight = 0;
        sheet.Add(body);
        // The bar that closes a deal stays at the foot while the list scrolls.
        pickFoot = UITK.E("msg-footer hub-pick-foot");
        pickFoot.style.display = DisplayStyle.None;
        sheet.Add(pickFoot);
        UITK.EnableSheetSwipe(body, sheet, Hide);
        root.Add(sheet);
    }

    // ================================================================
    //  One screen: the Hub
    // ================================================================
    public static void ShowBoard(HubBoard b, string section = null, HubWorkshop w = null)
    {
        // Unlike Show, this path skips the HubGate check. It opens the sheet with the board and
        // workshop it is given.
        if (Instance == null)
        {
            var go = new GameObject("HubUITKView");
            Instance = go.AddComponent<HubUITKView>();
            Instance.Build();
        }
        // Opens with load false so the presenter starts no request of its own. Preload then hands
        // it the board and workshop, which presumably raise Changed for the repaint.
        Instance.Open(section, false);
        Instance.presenter.Preload(b, w);
    }

    /// <summary>
    /// CancelClose runs before the "on" classes go back on. The root then starts catching pointer
    /// events, and presenter.Open decides the section and whether to load.
    /// </summary>
    void Open(string focus, bool load = true)
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        presenter.Open(focus, load);
    }

    /// <summary>
    /// Before MountRoot has run, root is null and there is nothing to close. FinishClose runs at
    /// the end of CloseSheet, which is given 240 as its duration argument.
    /// </summary>
    public void Hide()
    {
        if (root == null) return;
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    /// <summary>
    /// Clears the shared 3D stage along with the body, so cards from the previous page release
    /// their slots. The stage is null until the first 3D card is mounted.
    /// </summary>
    void ClearBody()
    {
        stage?.Clear();
        body.Clear();
        pickFoot.Clear();
        pickFoot.style.display = DisplayStyle.None; // the counter comes back for a pick
    }

    /// <summary>
    /// Only visual state is reset. The body keeps its children until the next render, and the root
    /// goes back to letting clicks through.
    /// </summary>
    void FinishClose()
    {
        stage?.Clear();
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // The presenter mutates state and says what to repaint; the screen reuses
    // the existing render methods so the look is unchanged while the lifecycle
    // moves out of the view.
    void OnPresenterChanged(UR.Game.Screens.HubScreen.HubChange c)
    {
        // HubChange is a flag set, and one call can carry several flags, handled in this order.
        // For example, Page|Board first resets the title and hides the back button, then rebuilds
        // the board. Loading and LoadFailed each replace the body entirely.
        if ((c & UR.Game.Screens.HubScreen.HubChange.Page) != 0)
        {
            titleLbl.text = T._("The Hub");
            backBtn.style.display = DisplayStyle.None;
        }
        if ((c & UR.Game.Screens.HubScreen.HubChange.Loading) != 0)
        {
            body.Clear();
            body.Add(UIMotion.ClanLoader());
        }
        if ((c & UR.Game.Screens.HubScreen.HubChange.LoadFailed) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted", presenter.LoadError));
        }
        if ((c & UR.Game.Screens.HubScreen.HubChange.Board) != 0) RenderBoard();
    }

    /// <summary>
    /// Passed as the onBoard and onWorkshop callbacks of server requests. The presenter stores the
    /// data and raises Changed, which repaints through OnPresenterChanged.
    /// </summary>
    void OnBoard(HubBoard b) => presenter.ReceiveBoard(b);
    void OnWorkshop(HubWorkshop w) => presenter.ReceiveWorkshop(w);

    void ShowBoardPage() => presenter.ShowBoardPage();

    /// <summary>
    /// Marks the presenter as being in a sub-page. Async results from the picker, history and
    /// workshop rows check inSubPage and are dropped once the player has gone back. The loader
    /// stays until the page's data replaces it.
    /// </summary>
    void EnterSubPage(string title)
    {
        presenter.EnterSubPage();
        titleLbl.text = title;
        backBtn.style.display = DisplayStyle.Flex;
        ClearBody();
        body.Add(UIMotion.ClanLoader());   // every page replaces it on arrival
        // A sub-page always starts at the top, whatever the board was scrolled to.
        body.scrollOffset = Vector2.zero;
    }

    // The strip of section links: one pill per section, marked when that is
    // where the page is.
    VisualElement JumpBar(List<UR.Game.Screens.HubScreen.HubJump> links)
    {
        // One pill per link. "on" marks the presenter's current section, the count badge shows
        // only when above zero, and "New" shows when the link flags it.
        var bar = UITK.E("hub-jump");
        var strip = UITK.E("hub-jump-in");
        foreach (var j in links)
        {
            // The id is copied to a local, so the click handler keeps this link's id.
            var id = j.Id;
            var pill = UITK.E("hub-jl" + (presenter.Section == id ? " on" : ""));
            pill.Add(UITK.L("hub-jl-t", T._(j.LabelKey)));
            if (j.Count > 0) pill.Add(UITK.L("hub-jl-n", j.Count.ToString()));
            if (j.IsNew) pill.Add(UITK.L("hub-new hub-jl-new", T._("New")));
            UITK.PillShape(pill);
            // A new section starts at the top of the body.
            UITK.OnClick(pill, () => { if (presenter.SelectSection(id)) body.scrollOffset = Vector2.zero; });
            UITK.MakeNavigable(pill);
            var cell = UITK.E("hub-jl-cell");
            cell.Add(pill);
            strip.Add(cell);
        }
        bar.Add(strip);
        return bar;
    }

    /// <summary>
    /// Build order: the dealer block, the closing-auction banner, the jump bar, a non-empty
    /// business block, then the sections, then an empty business block at the bottom, and last the
    /// focus scroll.
    /// </summary>
    void RenderBoard()
    {
        ClearBody();
        body.Add(KateBlock());
        var closing = ClosingAuctionBanner();
        if (closing != null) body.Add(closing);

        // ResolveSection runs before JumpBar, so the pill marked "on" matches the section the body
        // shows.
        var links = presenter.JumpLinks();
        if (links.Count > 0)
        {
            presenter.ResolveSection(links);
            body.Add(JumpBar(links));
        }

        businessBlock = null;
        // A business panel with content goes above the offers. An empty one is added at the end
        // instead (see below), so the same field can point to either.
        if (!board.BusinessIsEmpty) body.Add(businessBlock = BusinessBlock());

        var section = presenter.Section;
        // A section with no jump link always shows, and a linked one shows only when selected.
        // Jumps requires a link, so exchanges and auctions render only through the bar. With links
        // [orders, auctions] and section "auctions": Shows("orders") is false, Shows("finds") is
        // true, and Jumps("exchanges") is false.
        bool Shows(string id) => !links.Any(j => j.Id == id) || section == id;
        bool Jumps(string id) => links.Any(j => j.Id == id) && section == id;

        if (Shows("orders"))
            body.Add(Section(T._("Orders"), null,
                T._("Kate asks for copies and destroys them. In return you open one of her crates: a single reward comes out of it, at the odds shown. Some orders add a bonus, and what you get can go double or nothing.") + " " +
                T._("Every Monday at 18:00, Paris time, she posts the golden deal of the week, open to everyone once."),
                board.Orders, OrderCard,
                T._("No order on the counter right now. Kate writes them as the goods come in, at no hour in particular.")));

        // Reset before the Collectors section may set it, so TakeFocus below is told whether a
        // workshop block exists in this render.
        workshopBlock = null;
        if (Shows("collectors"))
        {
            // One menu: her orders, and upgrading YOUR Collectors.
            var g = Section(T._("Collectors"), null,
                T._("Upgrade YOUR Collectors into skins: pick one of your Collectors and the step, Kate does the rest. The copies you give up are destroyed. Each month, from the first Monday at 18:00, Paris time, you have your own crafts: no stock to share, no race. Her melt takes Collectors of any card and any edition for a crate."),
                new List<HubOffer>(), OrderCard);
            // Only when the presenter holds a workshop. Otherwise the section shows the Collector
            // orders alone.
            if (workshop != null) g.Add(workshopBlock = WorkshopBlock());
            foreach (var o in board.Collectors)
            {
                var card = OrderCard(o);
                if (card != null) g.Add(card);
            }
            body.Add(g);
        }

        if (Shows("legendaries"))
            body.Add(Section(T._("The Legendaries"), null,
                T._("Kate trades in Legendaries. Give up copies, or a pile of Rares, and she swaps them for one you are missing, crafts you a prismatic one, or hands you an arcade — the rarest edition there is. Her week of deals opens every Monday at 18:00, Paris time, and her swap changes every day at midnight."),
                board.Legendaries, OrderCard,
                T._("No Legendary deal right now. Kate posts one when the pieces for it turn up.")));

        if (Shows("finds"))
            body.Add(Section(T._("Finds"), null,
                T._("Cards you will rarely see on the Market, at a price Kate sets herself and holds until the deal closes. The rarest go to a drawing, and anyone not drawn gets their Clintz back in full."),
                board.Finds, FindCard,
                T._("No finds right now. What comes in comes in when it comes in.")));

        // Exchanges pass their text as the tip (the heading's info button) rather than as a
        // description. Upcoming exchanges are added after the open ones.
        if (Jumps("exchanges"))
        {
            var g = Section(T._("Exchanges"),
                T._("A Rampage you hold for a brand-new one of another card, and no Clintz change hands. Kate draws the new number from her drawer, never in order, and it arrives at its lowest level; the piece you give goes back into her pool. You can come out of it ahead or behind — that is the black market."),
                null, board.Exchanges, ExchangeCard);
            foreach (var o in board.UpcomingExchanges)
            {
                var card = UpcomingExchangeCard(o);
                if (card != null) g.Add(card);
            }
            body.Add(g);
        }

        if (Jumps("auctions"))
        {
            var g = Section(T._("Auctions"),
                T._("Numbered pieces, one at a time. You name your maximum and the Hub bids for you, just enough to stay ahead; if somebody passes you, your Clintz come straight back."),
                null, board.Auctions, AuctionCard);

            // No lot on show but the next one is known: say so, with its countdown.
            if (board.Auctions.Count == 0 && board.NextAuctionAt > 0)
                g.Add(CountdownLine(T._("The next auction opens in {0}"), board.NextAuctionAt, true, false));

            body.Add(g);
        }

        // BusinessIsEmpty is the same test as at the top, so the business block is added exactly
        // once per render.
        if (board.BusinessIsEmpty) body.Add(businessBlock = BusinessBlock());

        // TakeFocus gets whether a workshop block exists. The result "business" or "workshop"
        // picks the block, and any other value scrolls nowhere.
        var focus = presenter.TakeFocus(workshopBlock != null);
        if (focus != null)
        {
            VisualElement target = focus == "business" ? businessBlock
                : focus == "workshop" ? workshopBlock
                : null;
            // The scroll is deferred through UITK.Once so layout can settle first. The panel check
            // skips a target that a newer render has already detached.
            if (target != null) UITK.Once(body, () => { if (target.panel != null) body.ScrollTo(target); }, 16);
        }
    }

    /// <summary>
    /// Builds one section panel. A factory that returns null is skipped, so offers the card methods
    /// reject leave no gap. The empty note appears only when there are no offers and empty text was
    /// given.
    /// </summary>
    VisualElement Section(string title, string tip, string description, List<HubOffer> offers,
                          Func<HubOffer, VisualElement> card, string empty = null)
    {
        var sec = UITK.E("hub-panel hub-section");
        sec.Add(SectionHead(title, tip));
        if (!string.IsNullOrEmpty(description)) sec.Add(UITK.L("hub-desc", description));
        if (offers.Count == 0 && empty != null) sec.Add(InfoAlert(empty));
        foreach (var o in offers)
        {
            var c = card(o);
            if (c != null) sec.Add(c);
        }
        return sec;
    }

    // ================================================================
    //  What the Hub explains in words
    // ================================================================
    // A sentence with a small info icon in front of it.
    static VisualElement InfoAlert(string text)
    {
        // A notice row: an icon label followed by the text label.
        var box = UITK.E("hub-alert");
        box.Add(UITK.L("fas hub-alert-ic", "\uF05A"));
        box.Add(UITK.L("hub-alert-t", text));
        return box;
    }

    // A section's heading, and its help button at the end of it.
    static VisualElement SectionHead(string title, string tip)
    {
        // The title is uppercased. The help button appears only for a non-empty tip.
        var row = UITK.E("hub-sec-row");
        row.Add(UITK.L("hub-sec komik", title.ToUpper()));
        if (!string.IsNullOrEmpty(tip)) row.Add(InfoTip(tip));
        return row;
    }

    static Label InfoTip(string rule)
    {
        // A help icon that opens a popup with the given rule text, reachable by navigation as well
        // as by click.
        var b = UITK.L("fas hub-info", "\uF05A");
        UITK.OnClick(b, () => Ui.Popup(T._("The Hub"), rule));
        UITK.MakeNavigable(b);
        return b;
    }

    VisualElement ClosingAuctionBanner()
    {
        // Null when the board names no closing lot, when that id is not among the auctions, or
        // when the lot has no card.
        var lot = board.ClosingAuctionId > 0
            ? board.Auctions.FirstOrDefault(a => a.Id == board.ClosingAuctionId) : null;
        if (lot?.Auction?.Card == null) return null;
        var box = UITK.E("hub-panel hub-closing");
        var name = UITK.L("hub-closing-n komik", "");
        // The name label starts empty and is filled once the card loads, with the edition and the
        // auction serial appended.
        PieceName(new HubCardRef(lot.Auction.Card.Id)
            { State = lot.Auction.Card.State, Serial = lot.Auction.Serial }, n => name.text = n);
        box.Add(name);
        box.Add(CountdownLine(T._("Ends in {0}"), lot.EndsAt, false, true));
        // A click shows the auctions section and scrolls to its top.
        UITK.OnClick(box, () => { presenter.ShowSection("auctions"); body.scrollOffset = Vector2.zero; });
        return box;
    }

    // Kate's face and her line of the day.
    VisualElement KateBlock()
    {
        // The dealer's portrait comes from Resources. A missing sprite leaves the face element
        // without a background. The line of the day wraps.
        var box = UITK.E("hub-kate");
        var face = UITK.E("hub-kate-face");
        var tex = Resources.Load<Sprite>("UITK/Hub/kate");
        if (tex != null) face.style.backgroundImage = new StyleBackground(tex);
        box.Add(face);
        box.Add(UITK.L("fas hub-kate-q", "\uF10D"));
        var line = UITK.L("hub-kate-t", board.KateLine);
        line.style.whiteSpace = WhiteSpace.Normal;
        box.Add(line);
        return box;
    }

    // ================================================================

    static bool IsOpenToMe(HubOffer o) => o.Standing == "open" || o.Standing == "short";

    /// <summary>
    /// Only "great" and "golden" get their own style class; any other tier, for example "silver",
    /// gets "hub-tier regular". TierName follows the same three-way split for the label.
    /// </summary>
    static Label TierBadge(string tier) =>
        UITK.L("hub-tier " + (tier == "great" || tier == "golden" ? tier : "regular"), TierName(tier));

    // The rainbow band behind the exceptional badge, drawn once and shared.
    static Texture2D prismaticBand;

    /// <summary>
    /// The pixel width of both the shine texture and its alpha mask. The height follows the
    /// sprite's aspect ratio.
    /// </summary>
    const int SHINE_SIZE = 128;
    const float SHINE_PERIOD = 5.5f;  // seconds
    /// <summary>
    /// The idle share of each period. With a 5.5 s period, the crate stays dark for about 3.85 s,
    /// then the band sweeps over the last 1.65 s.
    /// </summary>
    const float SHINE_IDLE = 0.7f;    // of the period spent dark

    /// <summary>
    /// Built on first use in DrawShine and shared by every crate.
    /// </summary>
    static Color[] shineColors;
    /// <summary>
    /// Six positions on the lum axis, one per shineColors entry. A pixel is lit only while lum lies
    /// strictly between the first and the last stop.
    /// </summary>
    static readonly float[] shineStops = { 0.32f, 0.40f, 0.46f, 0.52f, 0.58f, 0.66f };

    /// <summary>
    /// Built once and cached in the static field. It is a 64×1 gradient through four colour stops,
    /// clamped so the ends do not wrap.
    /// </summary>
    static Texture2D PrismaticBand()
    {
        if (prismaticBand != null) return prismaticBand;
        var stops = new[] { UITK.Hex("#ff5e8a"), UITK.Hex("#ffd640"), UITK.Hex("#4be0ff"), UITK.Hex("#b67bff") };
        const int W = 64;
        prismaticBand = new Texture2D(W, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (var i = 0; i < W; i++)
        {
            // t maps the pixel index onto 0..3, across three segments. For i=21, t=21/63×3=1.0,
            // which gives k=1 at fraction 0: exactly the second stop.
            var t = i / (float)(W - 1) * (stops.Length - 1);
            // The Min clamps k for the last pixel. For i=63, t=3 would give k=3 and overrun the
            // array, but the clamp gives k=2 at fraction 1, which is the last stop.
            var k = Mathf.Min((int)t, stops.Length - 2);
            prismaticBand.SetPixel(i, 0, Color.Lerp(stops[k], stops[k + 1], t - k));
        }
        prismaticBand.Apply();
        return prismaticBand;
    }

    // A crate image: the local asset under UITK/Hub/ named after the URL's
    // file, then the remote file when there is none.
    static void CrateArt(string url, VisualElement art)
    {
        // Keeps only the file's base name. For example, "art/crates/box-red.png?v=2" loses its
        // query, keeps "box-red.png" and becomes "box-red", looked up as "UITK/Hub/box-red". A
        // null url gives an empty name and skips the local lookup.
        var path = url ?? "";
        var cut = path.IndexOf('?');
        if (cut >= 0) path = path.Substring(0, cut);
        path = System.IO.Path.GetFileNameWithoutExtension(path.Substring(path.LastIndexOf('/') + 1));
        var local = path.Length > 0 ? Resources.Load<Sprite>("UITK/Hub/" + path) : null;
        if (local != null) { art.style.backgroundImage = new StyleBackground(local); return; }
        // The remote load gets the full url, query included.
        UITK.LoadRemote(url, art);
    }

    // The Prismatic treatment of a crate's artwork: a coloured diagonal band
    // sweeping over the drawing's own alpha on the wall clock, dark for most
    // of the period.
    static void PrismaticShine(VisualElement art)
    {
        // Works only when the art already holds a sprite background at call time, which
        // ExceptionalDeal arranges by calling CrateArt just before. Without one there is no mask
        // and no shine element.
        var src = art.style.backgroundImage.value.sprite;
        var mask = src != null ? ShineMask(src) : null;
        if (mask == null) return;
        var tr = src.textureRect;
        const int w = SHINE_SIZE;
        // Keeps the sprite's aspect ratio. A 256×384 texture rect gives h = round(128×384/256) =
        // 192, and the floor of 1 covers degenerate rects.
        var h = Mathf.Max(1, Mathf.RoundToInt(SHINE_SIZE * tr.height / tr.width));
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // The texture and pixel buffer are allocated once per crate and rewritten on every tick.
        var px = new Color32[w * h];
        var shine = UITK.E("hub-crate-shine");
        shine.pickingMode = PickingMode.Ignore;
        shine.style.backgroundImage = new StyleBackground(tex);
        shine.style.display = DisplayStyle.None;
        art.Add(shine);
        // The texture dies with the element it lit.
        shine.RegisterCallback<DetachFromPanelEvent>(_ => Destroy(tex));
        var start = Time.realtimeSinceStartup;
        // Ticks every 33 ms, about 30 times a second. phase is the position in the current 5.5 s
        // period, from 0 to 1, measured on the real-time clock.
        shine.schedule.Execute(() =>
        {
            var phase = ((Time.realtimeSinceStartup - start) % SHINE_PERIOD) / SHINE_PERIOD;
            if (phase < SHINE_IDLE) { shine.style.display = DisplayStyle.None; return; }
            // Only crates on screen are lit.
            if (art.panel == null || !art.panel.visualTree.worldBound.Overlaps(art.worldBound))
            { shine.style.display = DisplayStyle.None; return; }
            // Maps the active 30% of the period onto 0..1, then smoothsteps it so the band eases
            // in and out. At phase 0.85, t=0.5, which stays 0.5, and centre = -1.025 + 0.5×3.15 =
            // 0.55.
            var t = (phase - SHINE_IDLE) / (1f - SHINE_IDLE);
            t = t * t * (3f - 2f * t);
            var centre = Mathf.Lerp(-1.025f, 2.125f, t);
            DrawShine(px, mask, w, h, centre);
            tex.SetPixels32(px);
            // Apply(false) uploads the pixels without generating mipmaps.
            tex.Apply(false);
            shine.style.display = DisplayStyle.Flex;
        }).Every(33);
    }

    // The sweep: a band of colour stops along the diagonal, centred on
    // `centre`, weighted by the drawing's alpha.
    static void DrawShine(Color32[] px, byte[] mask, int w, int h, float centre)
    {
        // The outer colours carry zero alpha, so the band fades at both edges instead of ending
        // hard.
        if (shineColors == null)
        {
            Color C(string hex, float l) { var c = UITK.Hex(hex); c.a = l; return c; }
            shineColors = new[] {
                C("#ff5e8a", 0f), C("#ff5e8a", .75f), C("#ffd640", .75f),
                C("#4be0ff", .75f), C("#b67bff", .75f), C("#b67bff", 0f) };
        }
        var texScale = h / (float)w;
        for (var y = 0; y < h; y++)
        {
            // v runs bottom to top and is scaled by h/w, so u and v share one unit: u goes from 0
            // to 1 across the width, and v from 0 to texScale up the height.
            var v = (1f - (y + 0.5f) / h) * texScale;
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                // Mask rows are stored row by row, the same y×w+x order the pixel buffer uses.
                var alpha = mask[i];
                if (alpha == 0) { px[i] = default; continue; }
                var u = (x + 0.5f) / w;
                // g across the card, along the diagonal.
                var g = (u - 0.5f) * 0.906f + (v - texScale * 0.5f) * 0.423f + 0.5f;
                // lum is the pixel's position inside the band. The band lights pixels whose g lies
                // within about 0.425 of centre. With centre 0.55 and g 0.5, lum = 0.49 - 0.02 =
                // 0.47.
                var lum = 0.49f + (g - centre) / 2.5f;
                if (lum <= shineStops[0] || lum >= shineStops[5]) { px[i] = default; continue; }
                var k = 1;
                while (lum > shineStops[k]) k++;
                var c = Color.Lerp(shineColors[k - 1], shineColors[k],
                    (lum - shineStops[k - 1]) / (shineStops[k] - shineStops[k - 1]));
                // Scaling by the mask keeps transparent parts of the drawing unlit and softens its
                // edges.
                c.a *= alpha / 255f;
                px[i] = c;
            }
        }
    }

    // The drawing's own alpha, read back through a GPU blit so source textures
    // that have no read access still yield their pixels. Cached per sprite.
    static readonly Dictionary<Sprite, byte[]> shineMasks = new Dictionary<Sprite, byte[]>();

    /// <summary>
    /// Cached per Sprite reference, and entries stay for the life of the dictionary. The whole
    /// texture is blitted scaled by f=128/rect width, then the sprite's rect is read back. Example:
    /// a 1024×1024 atlas with a 256×384 rect at (512,0) gives f=0.5, a 512×512 render texture, and
    /// a read of (256,0,128,192).
    /// </summary>
    static byte[] ShineMask(Sprite sp)
    {
        if (shineMasks.TryGetValue(sp, out var known)) return known;
        var tr = sp.textureRect;
        const int w = SHINE_SIZE;
        var h = Mathf.Max(1, Mathf.RoundToInt(SHINE_SIZE * tr.height / tr.width));
        var src = sp.texture;
        var f = w / tr.width;
        var rt = RenderTexture.GetTemporary(
            Mathf.Max(1, Mathf.RoundToInt(src.width * f)), Mathf.Max(1, Mathf.RoundToInt(src.height * f)),
            0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The active render texture is saved before the blit and restored after the read, so later
        // rendering is not left targeting the temporary one.
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // ReadPixels copies from the active GPU target. That is why textures without CPU read
        // access still give their alpha.
        tex.ReadPixels(new Rect(Mathf.RoundToInt(tr.x * f), Mathf.RoundToInt(tr.y * f), w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        // The drawing's alpha, discarded once read: only its shape is kept.
        var px = tex.GetPixels32();
        Destroy(tex);
        var mask = new byte[px.Length];
        for (var i = 0; i < px.Length; i++) mask[i] = px[i].a;
        shineMasks[sp] = mask;
        return mask;
    }

    /// <summary>
    /// Any tier other than "great" or "golden", null included, gets the regular label.
    /// </summary>
    static string TierName(string tier)
    {
        switch (tier)
        {
            case "great": return T._("Great deal");
            case "golden": return T._("Golden deal");
            default: return T._("Regular deal");
        }
    }

    /// <summary>
    /// Any unknown flavour falls back to the generic order label.
    /// </summary>
    static string FlavourName(HubOffer o)
    {
        switch (o.Flavour)
        {
            case "doubleOrNothing": return T._("Double or nothing");
            case "craftCollector": return T._("Collector craft");
            case "meltCollector": return T._("Collector melt");
            case "legendaryCraft": return T._("Legendary craft");
            case "prismaticCraft": return T._("Prismatic craft");
            case "legendarySwap": return T._("Legendary swap");
            case "arcadeCraft": return T._("Arcade craft");
            case "rareTradeIn": return T._("Rare trade-in");
            case "shipment": return T._("Shipment");
            case "skinDraw": return T._("Prize draw");
            case "stickerTradeIn": return T._("Stickerz trade-in");
            case "exceptionalDeal": return T._("Exceptional deal");
            case "exceptionalFind": return T._("Exceptional find");
            default: return T._("Kate's order");
        }
    }

    /// <summary>
    /// The glyph label is added only when a glyph is given.
    /// </summary>
    static VisualElement Badge(string kind, string glyph, string text)
    {
        var row = UITK.E("hub-badge " + kind);
        if (!string.IsNullOrEmpty(glyph)) row.Add(UITK.L("fas hub-badge-ic", glyph));
        row.Add(UITK.L("hub-badge-t", text));
        return row;
    }

    static VisualElement IconLine(string glyph, string text, string classes = "hub-icline",
                                  string iconClasses = "")
    {
        var row = UITK.E(classes);
        row.Add(UITK.L("fas hub-icline-ic " + iconClasses, glyph));
        row.Add(UITK.L("hub-icline-t", text));
        return row;
    }

    /// <summary>
    /// The whole row is the click target and is reachable by navigation.
    /// </summary>
    static VisualElement IconLink(string glyph, string text, Action onClick,
                                  string classes = "hub-linkrow")
    {
        var row = UITK.E(classes);
        row.Add(UITK.L("fas hub-link-ic", glyph));
        row.Add(UITK.L("hub-link", text));
        UITK.OnClick(row, onClick);
        UITK.MakeNavigable(row);
        return row;
    }

    // One translated string with its {0} held apart: the text before and
    // after it wraps the inner element, wherever a language puts it.
    static VisualElement Around(string translated, VisualElement inner, string hostClasses, string textClasses)
    {
        // Only the first "{0}" counts, and the text on each side is trimmed. "Ends in {0}" gives a
        // lead label, then the inner element, with no trail. "{0} left" gives the inner element,
        // then "left". Without a "{0}", all the text goes before the inner element.
        var host = UITK.E(hostClasses);
        var at = translated.IndexOf("{0}", StringComparison.Ordinal);
        var lead = (at < 0 ? translated : translated.Substring(0, at)).Trim();
        var trail = (at < 0 ? "" : translated.Substring(at + 3)).Trim();
        if (lead.Length > 0) host.Add(UITK.L(textClasses, lead));
        host.Add(inner);
        if (trail.Length > 0) host.Add(UITK.L(textClasses, trail));
        return host;
    }

    /// <summary>
    /// shortForm passes 2 instead of 4 to CountdownCases, along with the class for the inner cases.
    /// </summary>
    static VisualElement Cases(long endsAt, bool shortForm) =>
        UITK.CountdownCases(endsAt, "hub-cd-in", shortForm ? 2 : 4);

    // "Ends in 2d 4h", the countdown inside the sentence.
    static VisualElement CountdownLine(string format, long endsAt, bool big = false, bool shortForm = true)
    {
        // The big form uppercases the format before splitting, which leaves "{0}" intact because
        // braces and digits have no case.
        if (!big) return Around(format, Cases(endsAt, shortForm), "hub-cdl", "hub-cdl-t");
        // The same sentence, larger.
        return Around(format.ToUpper(), Cases(endsAt, shortForm), "hub-cdl hub-cdl-big", "hub-cdl-t komik");
    }

    // ===== Labels shared with the reveal and the history ===========
    static string N(long v) => BradaRio.GetCleanNumber(v);

    // The Clintz coin icon.
    static VisualElement SiteCoin(string classes)
    {
        // The coin sprite comes from Resources. When it is missing, the element has no background.
        var b = UITK.E(classes);
        var tex = Resources.Load<Sprite>("UITK/Hub/icon-clintz");
        if (tex != null) b.style.backgroundImage = new StyleBackground(tex);
        return b;
    }

    // A figure with its Clintz coin.
    static VisualElement ClintzAmount(long clintz)
    {
        var b = UITK.E("hub-amt");
        b.Add(UITK.L("hub-amt-n komik", N(clintz)));
        b.Add(SiteCoin("hub-coin"));
        return b;
    }

    /// <summary>
    /// Unix seconds are converted to local time and formatted with the current culture's "g"
    /// pattern (short date, short time).
    /// </summary>
    static string Date(long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("g");

    /// <summary>
    /// Does nothing for a null ref or an id of 0 or less, and then never calls `then`. Labels
    /// waiting on it keep their placeholder text. Otherwise `then` runs once the card's data has
    /// loaded.
    /// </summary>
    static void WithCard(HubCardRef r, Action<Card> then)
    {
        if (r == null || r.Id <= 0) return;
        var c = new Card(r.Id);
        c.LoadCardData(() => then(c));
    }

    /// <summary>
    /// Clamps the copy's level to the card's range, with both bounds at least 1. With LevelMin 1
    /// and LevelMax 5, a level of 0 gives 1 and a level of 9 gives 5.
    /// </summary>
    static int Lvl(HubCardRef r, Card c) => Mathf.Clamp(r.Level, Mathf.Max(1, c.LevelMin), Mathf.Max(1, c.LevelMax));

    // The treatment of a state on a card of this rarity:
    // a Collector's Prismatic is GA and its Savage GS.
    static string DisplayState(Card c, string state)
    {
        // A null card or a non-Collector keeps its state as given, and null becomes "". Collectors
        // map "p" to "ga" and "s" to "gs", and leave other states unchanged.
        if (c == null || c.Rarity != RarityConfig.RARITIES.Collector) return state ?? "";
        return state == "p" ? "ga" : state == "s" ? "gs" : state ?? "";
    }

    // One edition's name.
    static string StateEdition(string state)
    {
        // An unknown state gives "", which callers treat as no edition. "" itself maps to the
        // Classic label.
        switch (state)
        {
            case "": return T._("{0} Edition", "Classic");
            case "p": return T._("{0} Edition", "Prismatic");
            case "s": return T._("{0} Edition", "Savage");
            case "ga": return T._("{0} Edition", "Golden Aura");
            case "gs": return T._("{0} Edition", "Golden Savage");
            case "m1": return T._("{0} Edition", "Sapphire Deep Blue");
            case "a1": return T._("{0} Edition", "Andromeda");
            case "k1": return T._("{0} Edition", "Knight Blaze");
            case "v1": return T._("{0} Edition", "Void");
            case "c1": return T._("{0} Edition", "Cold");
            case "g1": return T._("{0} Edition", "Glam");
            case "ar1": return T._("{0} Edition", "Arcade");
            case "m2": return T._("{0} Edition", "Frost Platinum");
            case "m3": return T._("{0} Edition", "Wonder Spectrum");
            case "rp": return T._("{0} Edition", "Rampage");
            case "i": return T._("{0} Edition", "Immortal Legacy");
            default: return "";
        }
    }

    // The way of naming one copy: "Name · Edition". A plain
    // character is its name.
    static string CardWithEdition(Card c, string state)
    {
        // An empty state skips StateEdition, so classic copies show the bare name rather than the
        // Classic label. An unknown state also ends as the bare name. A Collector with "p" shows
        // its name with the "ga" edition label.
        var s = DisplayState(c, state);
        var ed = s == "" ? "" : StateEdition(s);
        return ed == "" ? c.Name : c.Name + " · " + ed;
    }

    static string CardAtLevel(Card c, string state, int level) =>
        T._("{0}, level {1}", CardWithEdition(c, state), level);

    // A copy's name, serial included.
    static void PieceName(HubCardRef p, Action<string> then)
    {
        // A null piece answers "" at once. Otherwise the answer comes after the card loads; for
        // example, serial 7 gives the name with edition followed by " #7".
        if (p == null) { then(""); return; }
        WithCard(p, c => then(CardWithEdition(c, p.State) + " #" + p.Serial));
    }

    // The card's thumbnail at the copy's level, clickable for its details.
    static VisualElement CardFace(HubCardRef r, string classes)
    {
        // The host is returned at once and stays empty until the card loads. The thumbnail is
        // inserted at index 0, so it sits before anything the caller added.
        var host = UITK.E(classes);
        WithCard(r, c =>
        {
            // If a thumbnail is already there, nothing more is added, neither a second thumbnail
            // nor a second click handler.
            if (host.Q(null, "card-thumb") != null) return;   // dressed once only
            var level = Lvl(r, c);
            host.Insert(0, UITK.CardThumb(c, level, "card-thumb--fill"));
            UITK.OnClick(host, () => Ui.ShowCard(c, level, r.State));
        });
        return host;
    }

    // A card's name inline, with its edition icon or its clan, optionally its
    // level, clickable for its details.
    static VisualElement InlineCard(HubCardRef r, bool withLevel)
    {
        // Shows "…" until the card loads. A non-empty state gets the edition icon, and a null icon
        // or an empty state falls back to the clan emblem when the clan has one. Stars are added
        // only when withLevel is set.
        var row = UITK.E("hub-inl");
        var name = UITK.L("hub-inl-n komik", "…");
        row.Add(name);
        WithCard(r, c =>
        {
            var level = Lvl(r, c);
            name.text = c.Name;
            var ed = string.IsNullOrEmpty(r.State) ? null : NewUI.UITKCards.EditionIcon(c, r.State, "hub-inl-ed");
            if (ed != null) row.Add(ed);
            else
            {
                // The clan's small emblem.
                var helmet = c.Clan != null ? Ui.ClanSpriteLow(c.Clan) : null;
                if (helmet != null)
                {
                    var badge = UITK.E("hub-inl-clan");
                    badge.style.backgroundImage = new StyleBackground(helmet);
                    row.Add(badge);
                }
            }
            if (withLevel) row.Add(NewUI.UITKCards.StarRow(c, r.State, level, "hub-inl-stars", "hub-inl-star"));
            // The detail page keeps the edition.
            UITK.OnClick(row, () => Ui.ShowCard(c, level, r.State));
        });
        return row;
    }

    // ===== Three D cards =====
    // One stage shared by every 3D card on the Hub. A card that leaves the
    // panel gives its slot back.
    NewUI.Card3DStage stage;

    /// <summary>
    /// Returns the cell at once. Once the card loads, it joins the view's shared 3D stage, or shows
    /// a flat thumbnail when the stage is not available.
    /// </summary>
    VisualElement RealCard(HubCardRef r, string classes)
    {
        var cell = UITK.E("cc-sc cc-sc-3d " + classes);
        UITK.Card3D.DriveCellHeight(cell);
        // Per cell: the stage this cell is mounted on, or null, so attach and detach never add or
        // remove twice.
        NewUI.Card3DStage mounted = null;
        WithCard(r, c =>
        {
            var level = Lvl(r, c);
            void Mount()
            {
                // Waits while the cell is off-panel; the AttachToPanelEvent handler retries. The
                // stage is created once per view and reused by every 3D card.
                if (mounted != null || cell.panel == null) return;
                if (stage == null) stage = new NewUI.Card3DStage(this,
                    Ui.ShowcaseCardPrefab, 31000f, "HubCards");
                if (!stage.Available)   // no capture: the plain thumbnail
                {
                    cell.Add(UITK.CardThumb(c, level, "card-thumb--fill"));
                    return;
                }
                var host = body.contentViewport;
                // The layer goes into the body's content viewport, at its current child count.
                stage.EnsureLayer(host, host.childCount, "card3d-rt");
                stage.Add(cell, new CardInCollection(c, level, r.State, 0), false, true, false, false);
                stage.StartTick(host);
                mounted = stage;
            }
            // Registered only after the card loads, so the direct Mount call below covers a cell
            // that was attached before the data arrived.
            cell.RegisterCallback<AttachToPanelEvent>(_ => Mount());
            cell.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                // Removing on detach frees the cell's slot when ClearBody or a re-render drops it.
                // Resetting mounted lets a re-attached cell mount again.
                mounted?.Remove(cell);
                mounted = null;
            });
            Mount();
            UITK.OnClick(cell, () => Ui.ShowCard(c, level, r.State));
        });
        return cell;
    }

    // A 3D card, centred in its wrapper.
    VisualElement CenteredCard(HubCardRef r, string classes)
    {
        var wrap = UITK.E("hub-real-wrap");
        wrap.Add(RealCard(r, classes));
        return wrap;
    }

    // A copy's band: its edition's name and its number, over the card on its
    // pedestal.
    VisualElement PieceHead(HubCardRef r, int serial)
    {
        // The mark and the pedestal layers ignore picking, so clicks fall through to the 3D card's
        // own handler.
        var head = UITK.E("hub-piece");
        var mark = UITK.E("hub-piece-mark");
        mark.pickingMode = PickingMode.Ignore;
        var ed = UITK.L("hub-piece-ed komik", "");
        mark.Add(ed);
        head.Add(mark);
        // The edition's name over the card's last evolution, in grey.
        WithCard(r, c =>
        {
            // The edition label, uppercased. It is empty for a state StateEdition does not know.
            ed.text = StateEdition(DisplayState(c, r.State)).ToUpper();
            // A missing evolution has no picture to stamp with.
            var evo = c.GetEvo(c.LevelMax);
            // The stamp needs the max-level evolution's HD picture and the live instance's
            // GameObject as the texture load's owner. If either is missing, the mark keeps only
            // its text.
            if (evo == null || string.IsNullOrEmpty(evo.HDPictureURL) || Instance == null) return;
            TextureAPI.LoadTexture(Instance.gameObject, evo.HDPictureURL, tex =>
            {
                if (!(tex is Texture2D t)) return;   // remote picture not read back: no stamp
                var orig = UITK.GrayscaleArt(evo.HDPictureURL, t);
                if (orig != null) mark.style.backgroundImage = new StyleBackground(orig);
            });
        });
        // The serial block appears only for a positive serial; exchanges pass 0.
        if (serial > 0)
        {
            var no = UITK.E("hub-piece-serial");
            no.Add(UITK.L("hub-piece-hash komik", "#"));
            no.Add(UITK.L("hub-piece-no komik", serial.ToString()));
            head.Add(no);
        }

        // The back layer is added before the card and the front layer after it, so the front draws
        // over the card's base. Either layer is skipped when its texture is missing.
        var stand = UITK.E("hub-stand");
        var back = Resources.Load<Texture2D>("UITK/ShowcasePedestal");
        var front = Resources.Load<Texture2D>("UITK/ShowcasePedestalFront");
        if (back != null)
        {
            var b = UITK.E("hub-stand-back");
            b.style.backgroundImage = new StyleBackground(back);
            b.pickingMode = PickingMode.Ignore;
            stand.Add(b);
        }
        stand.Add(CenteredCard(r, "hub-real hub-real-lg"));
        if (front != null)
        {
            var f = UITK.E("hub-stand-front");
            f.style.backgroundImage = new StyleBackground(front);
            f.pickingMode = PickingMode.Ignore;
            stand.Add(f);
        }
        head.Add(stand);
        return head;
    }

    // One character's name, filled in when the card is read. format lets a
    // sentence carry it.
    static Label CardNameLabel(HubCardRef r, string classes, Func<Card, string> format = null)
    {
        // Starts empty. Once the card loads, it shows the format's output, or the card name when
        // no format is given.
        var l = UITK.L(classes, "");
        WithCard(r, c => l.text = format != null ? format(c) : c.Name);
        return l;
    }

    static Label Gold(string text, Action onClick) => UITK.Btn("btn primary komik hub-cta", text, onClick);

    // A disabled action: the same strip, no click.
    static Label Grey(string text) => UITK.L("btn komik hub-cta hub-cta-off", text);

    // The "Already taken" stamp.
    static VisualElement TakenStamp()
    {
        var row = UITK.E("hub-stamp-row");
        var stamp = UITK.E("hub-stamp");
        var tex = Resources.Load<Sprite>("UITK/Hub/taken-stamp");
        if (tex != null) stamp.style.backgroundImage = new StyleBackground(tex);
        row.Add(stamp);
        row.Add(UITK.L("hub-state komik", T._("Already taken")));
        return row;
    }

    // What the player can do with an offer: its action in gold, or the
    // reason it is not open.
    static void AddStanding(VisualElement foot, HubOffer o, string action, Action onAct,
                            VisualElement shortWhy = null, Func<VisualElement> price = null)
    {
        // Standings handled here: "open" gets the price and a gold button; "short" gets the price,
        // a grey strip and the reason; other known standings get a status text. "registered",
        // "subscribed", "ineligible" and unknown values add nothing, so callers show those
        // themselves first. The price is a factory, built only for open or short.
        switch (o.Standing)
        {
            case "open":
                if (price != null) foot.Add(price());
                foot.Add(Gold(action, onAct));
                break;
            case "short":
                if (price != null) foot.Add(price());
                foot.Add(Grey(action));
                if (shortWhy != null) foot.Add(shortWhy);
                break;
            case "taken":
                foot.Add(TakenStamp());
                break;
            case "soldOut":
                foot.Add(UITK.L("hub-state komik", T._("Sold out")));
                break;
            case "drawing":
                foot.Add(UITK.L("hub-state komik", T._("The draw is under way.")));
                break;
            case "complete":
                foot.Add(UITK.L("hub-small",
                    T._("You already have every sticker Kate can trade you. She will have more when new stickers come out.")));
                break;
            case "closed":
                // Exceptional offers get the pending-draw text here; any other closed offer gets
                // the auction-closed text.
                foot.Add(UITK.L("hub-state komik",
                    o.Exceptional != null ? T._("The draw is on its way.") : T._("This auction is closed.")));
                break;
        }
    }

    // ===== One offer =================================================

    VisualElement OrderCard(HubOffer o)
    {
        // Without an order, the card is skipped (Section ignores null). Exceptional offers are
        // handed to ExceptionalDeal before any layout starts.
        var order = o.Order;
        if (order == null) return null;
        if (o.Exceptional != null) return ExceptionalDeal(o);

        // Dimmed unless the standing is open or short.
        var box = UITK.E("hub-case hub-order" + (IsOpenToMe(o) ? "" : " hub-dim"));
        var head = UITK.E("hub-head");
        if (o.IsNew) head.Add(UITK.L("hub-new", T._("New")));
        head.Add(UITK.L("hub-title komik", FlavourName(o).ToUpper()));
        head.Add(TierBadge(o.Tier));
        if (order.IsDangerous) head.Add(Badge("danger", null, T._("Wide odds")));
        box.Add(head);

        var art = UITK.E("hub-crate");
        CrateArt(order.ArtworkUrl, art);
        // The crate art and the "look inside" link open the same detail.
        UITK.OnClick(art, () => LookInside(o));
        box.Add(art);
        box.Add(CountdownLine(T._("Ends in {0}"), o.EndsAt));
        box.Add(IconLink("\uF002", T._("Look inside"), () => LookInside(o)));

        box.Add(UITK.L("hub-sub komik", T._("What Kate takes").ToUpper()));
        foreach (var e in order.Entries) box.Add(EntryLine(e));

        box.Add(UITK.L("hub-sub komik", T._("What you get").ToUpper()));
        var gets = UITK.E("hub-gets");
        // The server's prize lines come first, and PrizeLine drops the kinds it cannot word.
        // Otherwise one fallback: the reward card inline, or the drawn-Legendary or sticker text,
        // or the flavour name. DrawnPrize gives "" for an unknown state.
        if (order.PrizeLines.Count > 0)
        {
            foreach (var l in order.PrizeLines)
            {
                var line = PrizeLine(l);
                if (line != null) gets.Add(line);
            }
        }
        else gets.Add(order.Reward != null ? InlineCard(order.Reward, true)
            : UITK.L("hub-line", o.SubjectKind == "drawnLegendary" ? DrawnPrize(o.SubjectState, "legendary")
                   : o.SubjectKind == "drawnSticker" ? T._("a sticker you do not have yet")
                   : FlavourName(o)));
        box.Add(gets);

        // The bonus line appears only for a positive share. The double-or-nothing line needs both
        // that flavour and positive odds.
        if (order.BonusSharePercent > 0)
            box.Add(IconLine("\uF06B", T._("Bonus crates for {0}% of the players, drawn at closing", order.BonusSharePercent),
                "hub-icline", "gold"));
        if (o.Flavour == "doubleOrNothing" && order.DoubleWinOneIn > 0)
            box.Add(IconLine("\uF522", T._("Double or nothing: 1 chance in {0} to double your rewards.", order.DoubleWinOneIn),
                "hub-icline", "gold"));

        // A pending double with no grants would have nothing to stake, so it is left out.
        if (order.PendingDouble != null && order.PendingDouble.Grants.Count > 0)
            box.Add(PendingDoubleBlock(order.PendingDouble));

        var foot = UITK.E("hub-foot");
        foot.Add(UITK.L("hub-count", CountsLine(o, T._("closed {0} / {1}", o.MyCompletions, o.MaxPerPlayer))));
        // Closing the deal opens the picker. The short reason shows only for the "short" standing.
        AddStanding(foot, o, T._("Close the deal"), () => OpenPicker(o),
            UITK.L("hub-short", T._("You are short of the copies it asks for.")));
        box.Add(foot);
        return box;
    }

    /// <summary>
    /// Shows completions against the quota when a quota is set, and a running count otherwise.
    /// Either way it follows the player's own count and a " · ".
    /// </summary>
    static string CountsLine(HubOffer o, string mine) =>
        o.CommunityQuota > 0
            ? mine + " · " + T._("{0} / {1} completions", o.Completions, o.CommunityQuota)
            : mine + " · " + T._("completions so far: {0}", o.Completions);

    // One thing an order asks for, and how much of it the player holds.
    VisualElement EntryLine(HubEntry e)
    {
        // Each entry gets three parts: a line naming what is asked, a progress bar of what is
        // held, and for missing buyable characters, a link to the market.
        var row = UITK.E("hub-entry");
        var line = UITK.E("hub-entry-row");
        line.Add(UITK.L("hub-qty komik", e.Quantity.ToString() + " ×"));
        if (e.Kind == "character" && e.CharacterId > 0)
        {
            // An any-edition entry passes an empty state, so InlineCard shows the clan emblem
            // rather than an edition icon, and "(any edition)" follows.
            line.Add(InlineCard(new HubCardRef(e.CharacterId) { State = e.AnyState ? "" : e.State }, false));
            if (e.AnyState) line.Add(UITK.L("hub-entry-n", "(" + T._("any edition") + ")"));
        }
        else line.Add(UITK.L("hub-entry-n", EntryLabel(e)));
        row.Add(line);

        // have is capped at the quantity, and a quantity of 0 gives width 0 rather than a division
        // by zero. With owned 7 of 5, the bar is full; with 2 of 5, it is at 40%.
        var have = Math.Min(e.Owned, e.Quantity);
        // The "ok" style and the check mark follow the server's IsCovered flag, not the computed
        // have.
        var bar = UITK.E("hub-bar" + (e.IsCovered ? " ok" : ""));
        var fill = UITK.E("hub-bar-fill");
        fill.style.width = Length.Percent(e.Quantity > 0 ? 100f * have / e.Quantity : 0);
        bar.Add(fill);
        var text = UITK.E("hub-bar-tr");
        if (e.IsCovered) text.Add(UITK.L("fas hub-bar-ic", "\uF00C"));
        text.Add(UITK.L("hub-bar-t", T._("You have {0} / {1}", N(have), N(e.Quantity))));
        bar.Add(text);
        row.Add(bar);

        // The market link closes the sheet first, then opens the market through the presenter's
        // host.
        if (!e.IsCovered && e.IsBuyable && e.CharacterId > 0)
            row.Add(IconLink("\uF07A", T._("buy it on the Market"), () =>
            {
                Hide();
                presenter.Host.OpenMarket();
            }, "hub-linkrow hub-linkrow-l"));
        return row;
    }

    /// <summary>
    /// Three kinds are worded: clan, rarity and special list. Any other kind gives "…" with no
    /// edition. An unknown clan id shows as "#" plus the id. Unknown rarity or list codes are shown
    /// raw.
    /// </summary>
    static string EntryLabel(HubEntry e)
    {
        string who;
        switch (e.Kind)
        {
            case "clan":
                var c = Ui.GetClan(e.ClanId);
                who = c != null ? c.Name : "#" + e.ClanId;
                break;
            case "rarity":
                switch (e.Rarity)
                {
                    case "c": who = T._("Common characters"); break;
                    case "u": who = T._("Uncommon characters"); break;
                    case "r": who = T._("Rare characters"); break;
                    case "l": who = T._("Legendary characters"); break;
                    case "cr": who = T._("Collector characters"); break;
                    default: who = e.Rarity; break;
                }
                break;
            case "specialList":
                switch (e.SpecialList)
                {
                    case "noel": who = "Noel"; break;
                    case "miss": who = "Miss"; break;
                    case "meteora": who = "Meteora"; break;
                    default: who = e.SpecialList; break;
                }
                break;
            default: return "…";
        }
        // Any edition gets its own text. Otherwise Edition goes to StateEdition, so null or ""
        // gives the Classic label in brackets, and an unknown code gives none.
        var ed = e.AnyState ? T._("any edition") : StateEdition(e.Edition ?? "");
        return string.IsNullOrEmpty(ed) ? who : who + " (" + ed + ")";
    }

    // ---- Emphasised wording in an ordinary paragraph ---------------------
    // Control characters mark the figures to set apart in a sentence.
    static string B(long v) => "\u0002" + v.ToString() + "\u0003";

    static void Words(VisualElement row, string text, string classes)
    {
        foreach (var w in text.Split(' '))
        {
            if (w.Length == 0) continue;
            var a = w.IndexOf('\u0002');
            var b = w.IndexOf('\u0003');
            // A word without both markers in order is a plain label. Only the first marked figure
            // in a word is set apart.
            if (a < 0 || b < a) { row.Add(UITK.L(classes + " hub-w", w)); continue; }
            var group = UITK.E("hub-wg");
            if (a > 0) group.Add(UITK.L(classes + " hub-wp", w.Substring(0, a)));
            group.Add(UITK.L(classes + " hub-num komik", w.Substring(a + 1, b - a - 1)));
            if (b + 1 < w.Length) group.Add(UITK.L(classes + " hub-wp", w.Substring(b + 1)));
            row.Add(group);
        }
    }

    // One possible grant, worded out: what it is, how many copies, and its
    // drop rate; a fixed card shows as the card itself.
    static VisualElement PrizeLine(HubPrizeLine p)
    {
        // A range when the maximum exceeds the minimum, otherwise the single maximum, each figure
        // marked for emphasis.
        var copies = p.MaxCopies > p.MinCopies
            ? T._("between {0} and {1}", B(p.MinCopies), B(p.MaxCopies))
            : B(p.MaxCopies);

        // A drawn kind has no card of its own: only words.
        if (p.Card == null)
        {
            var line = DrawnLine(p.DrawnKind, p.DrawnState);
            if (string.IsNullOrEmpty(line)) return null;
            var fixedRow = UITK.E("hub-prize");
            Words(fixedRow, T._("{0}: {1} (drop rate: {2}%)", line, copies, B(p.DropRate)), "hub-line");
            return fixedRow;
        }

        var text = T._("{0}: {1} (drop rate: {2}%)", "\u0001", copies, B(p.DropRate));
        var cut = text.IndexOf('\u0001');

        var row = UITK.E("hub-prize");
        if (cut > 0) Words(row, text.Substring(0, cut).Trim(), "hub-line");

        row.Add(InlineCard(p.Card, true));

        Words(row, cut < 0 ? text : text.Substring(cut + 1).Trim(), "hub-line");
        return row;
    }

    /// <summary>
    /// The Legendary kinds are worded by DrawnPrize from their state. An unknown kind gives null.
    /// </summary>
    static string DrawnLine(string kind, string state)
    {
        switch (kind)
        {
            case "common": return T._("a common drawn at random");
            case "unco": return T._("an uncommon drawn at random");
            case "rare": return T._("a rare drawn at random");
            case "prismaticsavage_common": return T._("a prismatic or savage common drawn at random");
            case "prismaticsavage_unco": return T._("a prismatic or savage uncommon drawn at random");
            case "prismaticsavage_rare": return T._("a prismatic or savage rare drawn at random");
            case "collector": return T._("a Collector drawn at random, with its chances of a skin");
            case "legendary":
            case "unowned_legendary":
            case "prismatic_legendary":
            case "arcade_card":
                return DrawnPrize(state, kind);
            default: return null;
        }
    }

    /// <summary>
    /// Only "", "p" and "ar1" are worded. Any other state gives "", which DrawnPrize passes on as
    /// "".
    /// </summary>
    static string DrawnLegendary(string state)
    {
        switch (state ?? "")
        {
            case "": return T._("a Legendary");
            case "p": return T._("a prismatic Legendary");
            case "ar1": return T._("an arcade Legendary");
            default: return "";
        }
    }

    // What the service owes a legendary prize: what the player still lacks
    // first, then a level, then anything.
    static string DrawnPrize(string state, string kind = "legendary")
    {
        // "unowned_legendary" gets the longer priority order, and every other kind the shorter
        // one. For example, state "p" with kind "legendary" gives the prismatic wording plus the
        // shorter order.
        var what = DrawnLegendary(state);
        if (what == "") return "";
        var order = kind == "unowned_legendary"
            ? T._("one you hold in no edition first, then one missing from your base edition, then a level you are missing, then any one")
            : T._("one you do not have first, then a level you are missing, then any one");
        return what + " (" + order + ")";
    }

    // Look inside an order: what it takes, the odds and the bonus crates,
    // as the service words them.
    void LookInside(HubOffer o)
    {
        // Waits for every entry name, then opens the server-worded rewards preview with no action
        // button. The bonus extra is added only when there is a bonus share and the server sent
        // lines for it.
        var order = o.Order;
        EntryNames(order.Entries, takes =>
        {
            var extra = order.BonusSharePercent > 0 && order.BonusRewardsDescription.Count > 0
                ? new RewardsPreview.Extra
                {
                    Note = T._("Bonus crate:") + " " + T._("Bonus crates drawn when the deal closes, one each at most, for {0}% of the players who closed it", order.BonusSharePercent),
                    Lines = order.BonusRewardsDescription
                }
                : null;
            Ui.ServerLines(FlavourName(o), T._("What Kate takes: {0}", takes), order.RewardsDescription, null, null, extra);
        });
    }

    // Every entry named, in order, in one string.
    static void EntryNames(List<HubEntry> entries, Action<string> then)
    {
        // Names are stored by index, so the joined string keeps the entries' order whatever order
        // the cards load in. left counts down to a single call of `then`. Zero entries answer ""
        // at once. Non-character entries are named synchronously.
        var names = new string[entries.Count];
        var left = entries.Count;
        if (left == 0) { then(""); return; }
        for (var i = 0; i < entries.Count; i++)
        {
            var k = i;
            var e = entries[i];
            if (e.Kind != "character" || e.CharacterId <= 0)
            {
                names[k] = e.Quantity + " × " + EntryLabel(e);
                if (--left == 0) then(String.Join(", ", names));
                continue;
            }
            WithCard(new HubCardRef(e.CharacterId), c =>
            {
                names[k] = e.Quantity + " × " +
                    (e.AnyState ? c.Name + " (" + T._("any edition") + ")" : CardWithEdition(c, e.State));
                if (--left == 0) then(String.Join(", ", names));
            });
        }
    }

    // A double or nothing still to play on this order, with its countdown.
    VisualElement PendingDoubleBlock(HubDouble d)
    {
        // The stake label fills in once all grant names resolve.
        var box = UITK.E("hub-double");
        var stake = UITK.L("hub-small", "");
        GrantList(d.Grants, s => stake.text = T._("Your double or nothing is still on the table: {0}.", s));
        box.Add(stake);
        box.Add(CountdownLine(T._("Ends in {0}"), d.EndsAt));
        var play = Gold(T._("Double or nothing"), () => PlayDouble(d));
        play.AddToClassList("hub-cta-sm");
        box.Add(play);
        return box;
    }

    // "copies × card" of each grant once its name is here.
    static void GrantList(List<HubGrant> grants, Action<string> then)
    {
        // Same countdown scheme as EntryNames. A grant without a card counts at once as "copies ×
        // ?".
        var names = new string[grants.Count];
        var left = grants.Count;
        if (left == 0) { then(""); return; }
        for (var i = 0; i < grants.Count; i++)
        {
            var k = i;
            var g = grants[i];
            if (g.Card == null)
            {
                names[k] = g.Copies + " × ?";
                if (--left == 0) then(String.Join(", ", names));
                continue;
            }
            WithCard(g.Card, c =>
            {
                names[k] = g.Copies + " × " + CardAtLevel(c, g.Card.State, Lvl(g.Card, c));
                if (--left == 0) then(String.Join(", ", names));
            });
        }
    }

    void PlayDouble(HubDouble d)
    {
        // Grant names are resolved first, then the confirmation popup opens. Yes sends the claim.
        // The result lists the grants the server returns, with won choosing the doubled or lost
        // wording. No does nothing.
        GrantList(d.Grants, stake => Ui.Popup(T._("Double or nothing"),
            T._("Stake {0}? 1 chance in {1} to double them, otherwise you lose them.", stake, d.WinOneIn),
            () => hub.Double(d.ClaimId, (won, grants) => GrantList(grants, s => Ui.Popup(T._("Double or nothing"),
                won ? T._("Doubled! {0}", s) : T._("Lost: {0}", s))), OnBoard, OnRefused), null));
    }

    void OnRefused(int code, string message)
    {
        // A null or empty message shows the generic failure text instead.
        Ui.Popup(T._("The Hub"), string.IsNullOrEmpty(message) ? T._("That did not go through.") : message);
    }

    // ===== What the player brings ====================================

    void OpenPicker(HubOffer o)
    {
        // The sub-page title depends on whether the offer is a stake or a destroying order.
        EnterSubPage(IsStake(o) ? T._("What Kate holds until the draw") : T._("Name the copies you give up"));
        hub.Picker(o.Id, entries =>
        {
            // The result is drawn only if the player is still on the sub-page.
            if (inSubPage) RenderPicker(o, entries);
        }, err =>
        {
            ShowBoardPage();
            Ui.Popup(T._("The Hub"), err);
            // A failure returns to the board and reloads it with fresh set, because the copies
            // listed may have changed.
            presenter.Load(true);   // the copies may no longer be there
        });
    }

    // The copies to give up, pre-picked, with a counter per entry and the
    // confirmation at the foot.
    void RenderPicker(HubOffer o, List<HubPickerEntry> entries, bool keepOnePerCard = false)
    {
        // The mode buttons call this again with the other flag, which rebuilds the body and footer
        // from the same entries. Picks reset to the server's suggestion for that mode, and
        // clicking the active mode does nothing.
        body.Clear();
        pickFoot.Clear();
        var guide = UITK.L("hub-note", T._("The copies you are least likely to miss are picked for you: never one your deck plays, never your last one, never an edition as rare as what you get. Change them if you want."));
        guide.style.whiteSpace = WhiteSpace.Normal;
        body.Add(guide);
        var mode = UITK.E("hub-pick-mode");
        mode.Add(UITK.Btn("btn sm" + (keepOnePerCard ? "" : " primary"), T._("Keep one per level"),
            () => { if (keepOnePerCard) RenderPicker(o, entries); }));
        mode.Add(UITK.Btn("btn sm" + (keepOnePerCard ? " primary" : ""), T._("Keep one per card"),
            () => { if (!keepOnePerCard) RenderPicker(o, entries, true); }));
        // The mode buttons lose "one-line" and may wrap, since their labels can be long.
        foreach (var child in mode.Children())
            if (child is Label l) { l.RemoveFromClassList("one-line"); l.style.whiteSpace = WhiteSpace.Normal; }
        body.Add(mode);

        // Each count is a one-element array shared with PickRow's buttons, so a click there
        // changes the value Recount and the confirm button read.
        var picks = new List<(HubPickerEntry entry, HubPickerRow row, int[] n)>();
        var counters = new List<(HubPickerEntry, Label)>();
        Label confirm = null;

        // Sums each entry's picks. The counter is marked "ok", and confirm is enabled only when
        // every entry is met exactly; over-picking also disables. With 5 asked, rows 3+2 enable
        // confirm and 3+3 do not.
        void Recount()
        {
            var ok = true;
            foreach (var (entry, label) in counters)
            {
                var n = picks.Where(p => p.entry == entry).Sum(p => p.n[0]);
                label.text = T._("{0} / {1} picked", n, entry.Entry.Quantity);
                label.EnableInClassList("ok", n == entry.Entry.Quantity);
                ok &= n == entry.Entry.Quantity;
            }
            confirm.SetEnabled(ok);
            confirm.EnableInClassList("hub-cta-off", !ok);
        }

        foreach (var entry in entries)
        {
            var head = UITK.E("hub-pick-head");
            var name = UITK.L("hub-sec-sm", entry.Entry.Quantity + " × " + EntryLabel(entry.Entry));
            if (entry.Entry.Kind == "character" && entry.Entry.CharacterId > 0)
                WithCard(new HubCardRef(entry.Entry.CharacterId), c => name.text = entry.Entry.Quantity + " × " + c.Name);
            head.Add(name);
            var count = UITK.L("hub-pick-count", "");
            head.Add(count);
            body.Add(head);
            counters.Add((entry, count));
            if (entry.Rows.Count == 0)
                body.Add(UITK.L("hub-panel hub-empty", T._("None of your cards matches.")));
            foreach (var row in entry.Rows)
            {
                // Starts at the server's suggestion for the current mode, capped at what is held.
                // Held 2 with a suggestion of 3 starts at 2.
                var n = new[] { Math.Min(row.Held, keepOnePerCard ? row.PickedKeepingOnePerCard : row.PickedKeepingOnePerLevel) };
                picks.Add((entry, row, n));
                body.Add(PickRow(row, n, Recount));
            }
        }

        // A stake gets the neutral note explaining the hold; an order gets the warning that the
        // copies are destroyed.
        var stake = IsStake(o);
        var note = UITK.L(stake ? "hub-note" : "hub-warn", stake
            ? T._("Your stake is held until the draw: if it does not pick you, every copy comes back to you.") + " " +
              T._("If it picks you, your stake is destroyed and your crate opens: a Rampage, the jackpot, the good deal or the consolation.")
            : T._("These copies are DESTROYED. There is no going back."));
        note.style.whiteSpace = WhiteSpace.Normal;
        pickFoot.Add(note);
        // Collects the rows with a count above 0 and names each line once its card loads. The
        // confirmation opens only after the last line resolves. With no copies picked, no popup
        // opens.
        confirm = Gold(stake ? T._("Stake") : T._("Destroy and close"), () =>
        {
            var copies = picks.Where(p => p.n[0] > 0)
                              .Select(p => new HubCopy { Card = p.row.Card, Count = p.n[0] }).ToList();
            var total = copies.Sum(c => c.Count);
            var lines = new string[copies.Count];
            var left = copies.Count;
            for (var i = 0; i < copies.Count; i++)
            {
                var k = i;
                var cp = copies[i];
                WithCard(cp.Card, cd =>
                {
                    // The copy's level is shown as given, not clamped through Lvl.
                    lines[k] = cp.Count + " × " + CardAtLevel(cd, cp.Card.State, cp.Card.Level);
                    if (--left > 0) return;
                    if (stake)
                        Ui.Popup(T._("Stake"),
                            T._("{0} will be held until the draw: if it picks you, they are destroyed and your crate opens; if not, they come back to you. Go ahead?",
                                string.Join(", ", lines)), () => DoStake(o, copies), null);
                    else
                        Ui.Popup(T._("Close the deal"),
                            T._("{0} copies will be DESTROYED, for good. Go ahead?", total) + "\n\n" + string.Join("\n", lines),
                            () => DoOrder(o, copies), null);
                });
            }
        });
        pickFoot.Add(confirm);
        pickFoot.style.display = DisplayStyle.Flex;
        // The first Recount runs once confirm exists, so the button starts enabled or disabled to
        // match the suggested picks.
        Recount();
    }

    /// <summary>
    /// The sub-line takes the "warn" style when the copy is in a deck, is a last copy, or is
    /// premium. The stepper is bounded to 0..Held, and each change updates its label, then calls
    /// changed.
    /// </summary>
    VisualElement PickRow(HubPickerRow row, int[] n, Action changed)
    {
        var line = UITK.E("hub-pick-row");
        line.Add(CardFace(row.Card, "hub-pick-face"));
        var mid = UITK.E("hub-pick-mid");
        mid.Add(CardNameLabel(row.Card, "hub-pick-n", c => CardWithEdition(c, row.Card.State)));
        var detail = new List<string> { T._("Level {0}", row.Card.Level), T._("Held") + " " + row.Held };
        if (row.InDeck > 0) detail.Add(T._("{0} in your deck", row.InDeck));
        if (row.IsLastCopy) detail.Add(T._("your last copies"));
        // A copy in the deck, a last copy or a premium edition is flagged.
        var sub = UITK.L("hub-pick-sub" + (row.InDeck > 0 || row.IsLastCopy || row.IsPremium ? " warn" : ""),
            string.Join(" · ", detail));
        sub.style.whiteSpace = WhiteSpace.Normal;
        mid.Add(sub);
        line.Add(mid);

        var step = UITK.E("hub-step");
        var val = UITK.L("hub-step-n komik", n[0].ToString());
        var minus = UITK.Btn("btn sm round fas", "\uF068", () =>
        {
            if (n[0] <= 0) return;
            n[0]--; val.text = n[0].ToString(); changed();
        });
        var plus = UITK.Btn("btn sm round fas", "+", () =>
        {
            if (n[0] >= row.Held) return;
            n[0]++; val.text = n[0].ToString(); changed();
        });
        minus.tooltip = T._("One copy less");
        plus.tooltip = T._("One copy more");
        step.Add(minus);
        step.Add(val);
        step.Add(plus);
        line.Add(step);
        return line;
    }

    /// <summary>
    /// A stake is an exceptional offer of type "order". Its copies are held until the draw instead
    /// of destroyed at once.
    /// </summary>
    static bool IsStake(HubOffer o) => o.Exceptional != null && o.Type == "order";

    /// <summary>
    /// Both success and refusal return to the board page first. A board in the response goes to the
    /// presenter through OnBoard.
    /// </summary>
    void DoStake(HubOffer o, List<HubCopy> copies)
    {
        hub.Stake(o.Id, copies, () =>
        {
            ShowBoardPage();   // the strip shows "held until the draw"
            Ui.Toast(T._("Your stake is held until the draw: every copy comes back if it does not pick you."));
        }, OnBoard, (code, msg) =>
        {
            ShowBoardPage();
            OnRefused(code, msg);
        });
    }

    void DoOrder(HubOffer o, List<HubCopy> copies)
    {
        // On success, the board page comes back and the rewards are shown.
        hub.Order(o.Id, copies, (rewards, dbl) =>
        {
            ShowBoardPage();
            Ui.ShowRewards(rewards, () =>
            {
                // Double or nothing is offered on the deal just closed.
                if (dbl == null) return;
                // After the rewards close, the returned claim is looked up in the board at that
                // moment. A claim that is no longer there is not offered.
                var d = board?.Doubles.FirstOrDefault(x => x.ClaimId == dbl.ClaimId);
                if (d != null) PlayDouble(d);
            });
        }, OnBoard, (code, msg) =>
        {
            ShowBoardPage();
            OnRefused(code, msg);
        });
    }

    /// <summary>
    /// Unlike OrderCard, this dims only a closed offer. The footer follows a fixed order: a
    /// registered player sees the hold and their stake; otherwise an ineligible player sees the
    /// lock; otherwise the standing with "Stake".
    /// </summary>
    VisualElement ExceptionalDeal(HubOffer o)
    {
        var e = o.Exceptional;
        var box = UITK.E("hub-case hub-order" + (o.Standing == "closed" ? " hub-dim" : ""));
        var head = UITK.E("hub-head");
        if (o.IsNew) head.Add(UITK.L("hub-new", T._("New")));
        head.Add(UITK.L("hub-title komik", T._("Kate's order").ToUpper()));
        head.Add(ExceptionalBadge());
        box.Add(head);

        // The crate's own picture carries the shimmer.
        var art = UITK.E("hub-crate");
        CrateArt(e.ArtworkUrl, art);
        // CrateArt has just set any local sprite, which PrismaticShine needs for its mask.
        PrismaticShine(art);
        UITK.OnClick(art, () => LookInsideDeal(o));
        box.Add(art);
        box.Add(CountdownLine(T._("Ends in {0}"), o.EndsAt));
        box.Add(IconLink("\uF002", T._("Look inside"), () => LookInsideDeal(o)));

        box.Add(UITK.L("hub-sub komik", T._("What Kate holds until the draw").ToUpper()));
        foreach (var entry in o.Order.Entries) box.Add(EntryLine(entry));

        box.Add(UITK.L("hub-sub komik", T._("What you get").ToUpper()));
        var gets = UITK.E("hub-gets");
        // Outcomes are listed most likely first, and those with no odds are left out.
        foreach (var outcome in ByOdds(e.Outcomes)) gets.Add(OutcomeLine(outcome));
        box.Add(gets);

        // The pity line needs both a consolation streak and a threshold. It switches to the
        // guaranteed wording once IsGuaranteed is set.
        if (e.ConsolationsInARow > 0 && e.GuaranteedAfter > 0)
            box.Add(IconLine("\uF2F7", e.IsGuaranteed
                    ? T._("Your next draw here gives you at least the good deal.")
                    : T._("After {0} consolations in a row in Kate's exceptional deals, your next draw here gives you at least the good deal.", e.GuaranteedAfter),
                "hub-icline", "ok"));

        var foot = UITK.E("hub-foot");
        foot.Add(UITK.L("hub-count", T._("players drawn: {0} · entered so far: {1}", N(e.Places), N(e.Registrants))));
        if (o.Standing == "registered")
        {
            foot.Add(IconLine("\uF2F7", T._("Your stake is held until the draw: every copy comes back if it does not pick you."),
                "hub-icline hub-icline-c", "ok"));
            if (e.MyStake.Count > 0)
            {
                var held = UITK.L("hub-small", "");
                // The staked copies fill in once their names load.
                GrantList(e.MyStake, s => held.text = s);
                foot.Add(held);
            }
        }
        else if (!AddLock(foot, o))
            AddStanding(foot, o, T._("Stake"), () => OpenPicker(o),
                UITK.L("hub-short", T._("You are short of the copies it asks for.")));
        box.Add(foot);
        return box;
    }

    /// <summary>
    /// The artwork is a card back loaded straight from the URL, with no local lookup and no shine.
    /// A subscribed player sees the recording or refund line instead of a button.
    /// </summary>
    VisualElement ExceptionalFind(HubOffer o)
    {
        var e = o.Exceptional;
        var f = o.Find;
        var box = UITK.E("hub-case hub-find" + (o.Standing == "closed" ? " hub-dim" : ""));
        var head = UITK.E("hub-head");
        if (o.IsNew) head.Add(UITK.L("hub-new", T._("New")));
        head.Add(ExceptionalBadge());
        head.Add(Badge("gold", "\uF145", T._("Prize draw")));
        head.Add(Badge("light", null, T._("buyers drawn: {0}", f.DrawWinners)));
        box.Add(head);

        // The image here is the card's back.
        var shown = UITK.E("hub-real-wrap");
        var back = UITK.E("hub-real hub-cardback");
        UITK.LoadRemote(e.ArtworkUrl, back);
        shown.Add(back);
        box.Add(shown);

        box.Add(CountdownLine(T._("Ends in {0}"), o.EndsAt));
        var foot = UITK.E("hub-foot");
        foot.Add(UITK.L("hub-count", T._("subscribers so far: {0}", f.Subscribers)));
        if (o.Standing == "subscribed")
            foot.Add(IconLine("\uF2F7",
                f.MySubscriptionState == "recording"
                    ? T._("Your subscription is being recorded.")
                    : T._("Subscribed — refunded in full if you are not drawn."), "hub-icline hub-icline-c", "ok"));
        else if (!AddLock(foot, o))
            AddStanding(foot, o, T._("Subscribe"), () => ConfirmFind(o),
                f.ShortOfClintz > 0 ? Around(T._("You are short of {0}."), ClintzAmount(f.ShortOfClintz), "hub-short-row", "hub-short") : null,
                () => PriceTag(f.Price));
        box.Add(foot);
        return box;
    }

    static Label ExceptionalBadge()
    {
        var b = UITK.L("hub-tier exceptional", T._("Exceptional deal"));
        // The shared 64×1 prismatic band, used as the badge's background.
        b.style.backgroundImage = new StyleBackground(PrismaticBand());
        return b;
    }

    // Why an ineligible account cannot enter: an unfinished visa, or a ban.
    bool AddLock(VisualElement foot, HubOffer o)
    {
        // Returns false for any standing but "ineligible", so callers fall through to AddStanding.
        // Only the "visa" reason gets a clickable row leading to the visa requirement; any other
        // reason shows the ban text. Callers pass exceptional offers only.
        if (o.Standing != "ineligible") return false;
        var bot = o.Exceptional.IneligibleReason == "visa";
        var row = IconLine("\uF023", bot
            ? T._("Finish your Clint City Visa to enter Kate's exceptional deals.")
            : T._("A ban for automation keeps you out of Kate's exceptional deals for now."),
            "hub-icline hub-icline-c", "ko");
        if (bot)
        {
            UITK.OnClick(row, () => Ui.RequireBotVisa());
            UITK.MakeNavigable(row);
        }
        foot.Add(row);
        return true;
    }

    /// <summary>
    /// Outcomes with OutOf of 0 or less are dropped, which also keeps DropRate from dividing by
    /// zero. The double cast avoids integer division: 1/50 (0.02) sorts before 3/200 (0.015).
    /// </summary>
    static IEnumerable<HubOutcome> ByOdds(List<HubOutcome> outcomes) =>
        outcomes.Where(o => o.OutOf > 0).OrderByDescending(o => (double)o.Chances / o.OutOf);

    /// <summary>
    /// Percent rounded to two decimals, with trailing zeros dropped. 1 in 3 gives "33.33" and 1 in
    /// 4 gives "25", using the current culture's decimal separator.
    /// </summary>
    static string DropRate(HubOutcome o) =>
        Math.Round(100d * o.Chances / o.OutOf, 2).ToString("0.##");

    /// <summary>
    /// Any outcome other than "rampage" is worded as random Collectors.
    /// </summary>
    static string OutcomeWhat(HubOutcome o) =>
        o.Outcome == "rampage" ? T._("a Rampage from Kate's reserve") : T._("Collectors drawn at random");

    static VisualElement OutcomeLine(HubOutcome o)
    {
        var line = UITK.L("hub-line hub-outcome", T._("{0}: {1} (drop rate: {2}%)", OutcomeWhat(o), OutcomeCopies(o), DropRate(o)));
        line.style.whiteSpace = WhiteSpace.Normal;
        return line;
    }

    /// <summary>
    /// A Rampage is always one piece. A crate lists its lines as "copies × skin": [(2,"p"),
    /// (1,"m1")] gives "2 × Golden Aura, 1 × Sapphire Deep Blue".
    /// </summary>
    static string OutcomeCopies(HubOutcome o) => o.Outcome == "rampage"
        ? "1"
        : string.Join(", ", o.Crate.Select(l => l.Copies + " × " + SkinName(l.State)));

    // What an exceptional deal holds and gives, in plain words.
    void LookInsideDeal(HubOffer o)
    {
        // The popup has the held entries, a blank line, a heading, then one line per outcome in
        // the same order as the card.
        EntryNames(o.Order.Entries, holds =>
        {
            var lines = new List<string>
            {
                T._("What Kate holds until the draw: {0}", holds), "", T._("Rewards:")
            };
            foreach (var outcome in ByOdds(o.Exceptional.Outcomes))
                lines.Add(T._("{0}: {1} (drop rate: {2}%)", OutcomeWhat(outcome), OutcomeCopies(outcome), DropRate(outcome)));
            Ui.Popup(T._("Exceptional deal"), String.Join("\n", lines));
        });
    }


    // ===== Finds =====================================================

    VisualElement FindCard(HubOffer o)
    {
        // Exceptional finds are handed off before the card check, since they show a card back. An
        // ordinary find without a card is skipped.
        var f = o.Find;
        if (f != null && o.Exceptional != null) return ExceptionalFind(o);
        if (f == null || f.Card == null) return null;

        // A shipment is shown as rows only when it has prize lines; otherwise the single card is
        // shown.
        var shipment = f.IsShipment && f.PrizeLines.Count > 0;
        // Dimmed unless open, short or subscribed.
        var box = UITK.E("hub-case hub-find" + (IsOpenToMe(o) || o.Standing == "subscribed" ? "" : " hub-dim"));
        var head = UITK.E("hub-head hub-head-one");
        if (o.IsNew) head.Add(UITK.L("hub-new", T._("New")));
        head.Add(TierBadge(o.Tier));
        if (shipment)
        {
            head.Add(Badge("gold", "\uF468", T._("Shipment")));
            head.Add(InfoTip(f.IsDraw ? T._("Everything shown goes to each buyer drawn, at its lowest level.")
                : T._("Everything shown is yours, at its lowest level.")));
        }
        if (f.IsDraw)
        {
            head.Add(Badge("gold", "\uF3FF", T._("Prize draw")));
            head.Add(Badge("light", null, T._("buyers drawn: {0}", f.DrawWinners)));
        }
        box.Add(head);

        if (shipment)
        {
            var rows = UITK.E("hub-ship");
            foreach (var l in f.PrizeLines)
                if (l.Card != null) rows.Add(ShipmentRow(l));
            box.Add(rows);
        }
        else box.Add(CenteredCard(f.Card, "hub-real"));
        box.Add(CountdownLine(T._("Ends in {0}"), o.EndsAt));

        var foot = UITK.E("hub-foot");
        foot.Add(UITK.L("hub-count", f.IsDraw
            ? T._("subscribers so far: {0}", f.Subscribers)
            : T._("bought {0} / {1} by you", o.MyCompletions, o.MaxPerPlayer) +
              (o.CommunityQuota > 0 ? " · " + T._("{0} / {1} sold", o.Completions, o.CommunityQuota) : "")));
        if (o.Standing == "subscribed")
            foot.Add(IconLine("\uF2F7",
                f.MySubscriptionState == "recording" ? T._("Your subscription is being recorded.")
                : f.MyClintzHeld > 0 ? T._("Subscribed: {0} Clintz held, refunded in full if you are not drawn.", N(f.MyClintzHeld))
                : T._("Subscribed — refunded in full if you are not drawn."), "hub-icline hub-icline-c", "ok"));
        else AddStanding(foot, o, f.IsDraw ? T._("Subscribe") : T._("Buy"), () => ConfirmFind(o),
            f.ShortOfClintz > 0 ? Around(T._("You are short of {0}."), ClintzAmount(f.ShortOfClintz), "hub-short-row", "hub-short") : null,
            () => PriceTag(f.Price));
        box.Add(foot);
        return box;
    }

    // One card of a shipment: its thumbnail, its name in its rarity colour,
    // and how many copies.
    static VisualElement ShipmentRow(HubPrizeLine p)
    {
        // The thumbnail and the rarity style arrive after the card loads. The quantity shown is
        // MaxCopies.
        var row = UITK.E("hub-ship-row");
        var thumb = UITK.E("hub-ship-thumb");
        row.Add(thumb);
        var bar = UITK.E("hub-ship-bar");
        bar.Add(InlineCard(p.Card, true));
        row.Add(bar);
        var qty = UITK.E("hub-ship-q");
        qty.Add(UITK.L("hub-ship-x", "x"));
        qty.Add(UITK.L("hub-ship-n komik", p.MaxCopies.ToString()));
        row.Add(qty); // last, so it sits beside the card name
        WithCard(p.Card, c =>
        {
            thumb.Add(UITK.CardThumb(c, Lvl(p.Card, c), "card-thumb--fill"));
            bar.AddToClassList(RarityClass(c));
        });
        return row;
    }

    static string RarityClass(Card c)
    {
        // Leader, Oculus and Meteora flags outrank rarity, checked in that order. Common and any
        // unlisted rarity get "hub-rar-c".
        if (c.IsLeader) return "hub-rar-leader";
        if (c.IsOculus) return "hub-rar-oculus";
        if (c.IsMeteora) return "hub-rar-meteora";
        switch (c.Rarity)
        {
            case RarityConfig.RARITIES.Uncommon: return "hub-rar-u";
            case RarityConfig.RARITIES.Rare: return "hub-rar-r";
            case RarityConfig.RARITIES.Collector: return "hub-rar-cr";
            case RarityConfig.RARITIES.Legendary: return "hub-rar-l";
            default: return "hub-rar-c";
        }
    }

    // A price, the coin left of the number.
    static VisualElement PriceTag(long price)
    {
        // The coin comes first, then the formatted figure, in a pill shape.
        var tag = UITK.E("hub-price-tag");
        tag.Add(SiteCoin("hub-coin hub-coin-lg"));
        tag.Add(UITK.L("hub-price-n komik", N(price)));
        UITK.PillShape(tag);
        return tag;
    }

    void ConfirmFind(HubOffer o)
    {
        var f = o.Find;
        var price = N(f.Price);
        // The action depends on IsDraw: subscribing ends with a toast, buying shows the rewards. A
        // refused request shows its popup through OnRefused either way.
        Action go = () =>
        {
            if (f.IsDraw) hub.Subscribe(o.Id, held =>
                Ui.Toast(T._("Subscribed — refunded in full if you are not drawn.")), OnBoard, OnRefused);
            else hub.Buy(o.Id, rewards => Ui.ShowRewards(rewards), OnBoard, OnRefused);
        };
        // The confirmation wording depends on the find: draws and shipments are asked at once, and
        // a single card is named at its level once it loads.
        if (f.IsDraw)
            Ui.Popup(T._("Subscribe"), T._("Subscribe for {0} Clintz? They are held now, and given back in full if you are not drawn.", price), go, null);
        else if (f.IsShipment)
            Ui.Popup(T._("Buy"), T._("Buy this shipment for {0} Clintz?", price), go, null);
        else WithCard(f.Card, c => Ui.Popup(T._("Buy"), T._("Buy {0} for {1} Clintz?", CardAtLevel(c, f.Card.State, Lvl(f.Card, c)), price), go, null));
    }

    // ===== Auctions ==================================================

    VisualElement AuctionCard(HubOffer o)
    {
        // Skipped without an auction or its card. The shown price is the current one, or
        // MinimumBid when no bid has been placed yet.
        var a = o.Auction;
        if (a == null || a.Card == null) return null;

        var box = UITK.E("hub-case hub-auction");
        if (o.IsNew) box.Add(UITK.L("hub-new hub-new-c", T._("New")));
        box.Add(PieceHead(a.Card, a.Serial));
        box.Add(CountdownLine(T._("The auction closes in {0}"), o.EndsAt, true, false));
        var head = UITK.E("hub-head hub-head-c");
        head.Add(Badge("danger", "\uF0E3", T._("Hard close")));
        head.Add(InfoTip(T._("The auction ends at that second, with no extension.")));
        head.Add(Badge("light", null, T._("bidders: {0}", a.Bidders)));
        box.Add(head);

        // Leading changes the hint and adds the leading line. "outbid" gets its own line, and any
        // other state adds neither.
        var winning = a.MyBidState == "leading";
        box.Add(UITK.L("hub-small", a.Price > 0 ? T._("Current price") : T._("Opening price")));
        box.Add(PriceTag(a.Price > 0 ? a.Price : a.MinimumBid));
        // The next-bid hint appears only once there is a current price.
        if (a.Price > 0)
            box.Add(UITK.L("hub-small", winning
                ? T._("to raise your maximum: at least {0}", N(a.MinimumBid))
                : T._("next bid at least {0}", N(a.MinimumBid))));
        if (winning) box.Add(IconLine("\uF521", T._("You are leading."), "hub-icline hub-icline-c", "ok"));
        else if (a.MyBidState == "outbid")
            box.Add(IconLine("\uF063", T._("You have been outbid. Your Clintz are back."), "hub-icline hub-icline-c", "ko"));
        if (a.MyMaxBid > 0)
            box.Add(UITK.L("hub-small", T._("your maximum: {0} — you alone see it", N(a.MyMaxBid))));

        var foot = UITK.E("hub-foot");
        if (o.Standing == "open")
            foot.Add(Gold(T._("Bid"), () => AskBid(o)));
        else foot.Add(UITK.L("hub-state komik", T._("This auction is closed.")));
        box.Add(foot);
        return box;
    }

    void AskBid(HubOffer o)
    {
        var a = o.Auction;
        // The opening line uses OpeningPrice when no price is set, along with the minimum bid and
        // the proxy-bid rules.
        var content = (a.Price > 0
                ? T._("Current price: {0} Clintz.", N(a.Price))
                : T._("Opening price: {0} Clintz.", N(a.OpeningPrice))) + "\n" +
            T._("The minimum bid is {0} Clintz.", N(a.MinimumBid)) + "\n\n" +
            T._("Name your maximum: the Hub bids for you, just enough to stay ahead. The winner pays the second price and an increment, never their maximum.");
        // The input starts at the minimum bid. Text that does not parse as a long sends nothing,
        // with no message. Cancel does nothing.
        Ui.PopupInput(T._("Your maximum"), content, T._("Your maximum"),
            max =>
            {
                if (long.TryParse(max, out var bid))
                    hub.Bid(o.Id, bid, price => Ui.Toast(T._("You are leading.")), OnBoard, OnRefused);
            },
            null, a.MinimumBid.ToString());
    }

    // ===== Black market ==============================================

    VisualElement ExchangeCard(HubOffer o)
    {
        // The number in yellow, so it stands out.
        string Hash(int n) => "<color=#FFC400>#" + n + "</color>";
        // Hash wraps the serial in a colour tag, which renders because the range label enables
        // rich text. The card is skipped without an exchange, a card, or serials left.
        var x = o.Exchange;
        if (x == null || x.Card == null || x.SerialsLeft <= 0) return null;

        // Dimmed unless open, short or registered.
        var box = UITK.E("hub-case hub-exchange" + (IsOpenToMe(o) || o.Standing == "registered" ? "" : " hub-dim"));
        if (o.IsNew) box.Add(UITK.L("hub-new hub-new-c", T._("New")));
        box.Add(PieceHead(x.Card, 0));
        // A registration draw counts down to DrawAt; an immediate exchange counts down to the
        // offer's end.
        box.Add(x.TakesRegistrations
            ? CountdownLine(T._("The draw takes place in {0}"), x.DrawAt, true, false)
            : CountdownLine(T._("The exchange closes in {0}"), o.EndsAt, true, false));

        var drw = UITK.E("hub-drawer");
        var range = UITK.L("hub-drawer-t", x.SerialsLeft == 1
            ? T._("One number left in the drawer: {0}", Hash(x.HighestSerial))
            : T._("{0} numbers left in the drawer, from {1} to {2}", x.SerialsLeft, Hash(x.LowestSerial), Hash(x.HighestSerial)));
        range.enableRichText = true;
        drw.Add(range);
        drw.Add(InfoTip(T._("It takes a Rampage of any other card, numbered #{0} or under.", x.HighestSerial)));
        box.Add(drw);

        if (x.TakesRegistrations)
            box.Add(UITK.L("hub-small",
                T._("A draw first: until {0}, Kate holds the pieces put in, then draws as many as she has numbers and hands the others back.", Date(x.DrawAt)) +
                " " + T._("{0} registered for {1} numbers.", x.Registrants, x.SerialsLeft)));

        var foot = UITK.E("hub-foot");
        // A registered player with a piece in the draw sees only that piece. Everyone else gets
        // the count line (not for registrations or during a draw) and then the standing.
        if (o.Standing == "registered" && x.MyRegistrationPiece != null)
        {
            var reg = UITK.L("hub-state", "");
            PieceName(x.MyRegistrationPiece, s =>
                reg.text = T._("{0} is in the draw: Kate holds it until then, and hands it back if the draw does not pick you.", s));
            foot.Add(reg);
        }
        else
        {
            if (!x.TakesRegistrations && o.Standing != "drawing")
                foot.Add(UITK.L("hub-count", T._("exchanged {0} / {1} by you", o.MyCompletions, o.MaxPerPlayer)));
            AddStanding(foot, o, x.TakesRegistrations ? T._("Register for the draw") : T._("Exchange"), () => PickPiece(o),
                UITK.L("hub-short", T._("You hold no Rampage this exchange takes.")));
        }
        box.Add(foot);
        return box;
    }

    // What opens soon, plainly: the piece, the stock and the countdown, with
    // no number range and no button.
    VisualElement UpcomingExchangeCard(HubOffer o)
    {
        // A preview with no serial range and no action; it is skipped without a subject card.
        var card = o.SubjectCard;
        if (card == null) return null;
        var box = UITK.E("hub-case hub-upcoming");
        var status = Badge("focus hub-badge-c", "\uF362", T._("Coming up"));
        box.Add(status);
        box.Add(PieceHead(card, 0));
        box.Add(CountdownLine(T._("The exchange opens in {0}"), o.StartsAt, true, false));
        box.Add(UITK.L("hub-small",
            T._("Stock: {0} · {1} per account", o.Stock, o.MaxPerPlayer)));
        return box;
    }

    // One of the player's own Rampages, picked from a list of their names.
    void PickPiece(HubOffer o)
    {
        // With no pieces, nothing opens. Names go into slots by index and the choice opens when
        // the last one loads, so the selected index maps to the same piece in MyPieces.
        var x = o.Exchange;
        if (x.MyPieces.Count == 0) return;
        var names = new string[x.MyPieces.Count];
        var left = names.Length;
        for (var i = 0; i < x.MyPieces.Count; i++)
        {
            var k = i;
            var p = x.MyPieces[i];
            WithCard(p.Piece, cd =>
            {
                // The star marks a piece whose serial beats anything this exchange can hand out.
                names[k] = T._("{0} #{1}, level {2}", cd.Name, p.Piece.Serial, p.Piece.Level) + (p.IsBetter ? " ★" : "");
                if (--left > 0) return;
                Ui.Choice(T._("Pick the Rampage you give."), new List<string>(names), 0,
                    sel => ConfirmPiece(o, x.MyPieces[sel], names[sel]));
            });
        }
    }

    void ConfirmPiece(HubOffer o, HubPiece p, string name)
    {
        var x = o.Exchange;
        // The wording depends on registration versus immediate exchange, and a better piece adds
        // an extra warning. Yes sends Register or Exchange accordingly.
        WithCard(x.Card, reward =>
        {
            var ask = x.TakesRegistrations
                ? T._("Put {0} in the draw for a new Rampage of {1}? Kate holds it until the draw: picked, you get a number between #{2} and #{3}, at its lowest level; not picked, it comes back to you.", name, reward.Name, x.LowestSerial, x.HighestSerial)
                : T._("Give {0} for a new Rampage of {1}? Kate draws the number, somewhere between #{2} and #{3}, and it arrives at its lowest level.", name, reward.Name, x.LowestSerial, x.HighestSerial);
            if (p.IsBetter) ask += "\n\n" + T._("The serial you give is BETTER than any this exchange can hand out. Kate will not say no.");
            Ui.Popup(T._("Rampage exchange"), ask, () =>
            {
                if (x.TakesRegistrations)
                    hub.Register(o.Id, p.Piece, () => Ui.Toast(T._("You are in the draw.")), OnBoard, OnRefused);
                else hub.Exchange(o.Id, p.Piece, piece =>
                {
                    // A null piece from the exchange means the board update carries the outcome,
                    // so no popup is shown.
                    if (piece == null) return;   // the board already told the outcome
                    WithCard(piece, cd => Ui.Popup(T._("The deal is done"), T._("Your new Rampage: {0} #{1}", cd.Name, piece.Serial)));
                }, OnBoard, OnRefused);
            }, null);
        });
    }

    // ===== The Workshop ==============================================

    string wsShow = "open";
    /// <summary>
    /// The picker's filter ("open" or "all"), search text and zero-based page live here, so paging
    /// and searching reuse them across requests.
    /// </summary>
    string wsSearch = "";
    int wsPage;
    /// <summary>
    /// Incremented by every load. A response whose ticket no longer matches belongs to an earlier
    /// filter, page or screen and is dropped.
    /// </summary>
    int wsRequest;
    VisualElement wsRows;
    VisualElement wsPager;
    /// <summary>
    /// The pending debounced search, paused when a new keystroke arrives.
    /// </summary>
    IVisualElementScheduledItem wsTyping;

    // A skin's name.
    static string SkinName(string state)
    {
        // "p" and "s" are named as the Golden editions here, matching DisplayState's Collector
        // mapping. Unknown states are returned raw.
        switch (state)
        {
            case "": return T._("Classic");
            case "p": return "Golden Aura";
            case "s": return "Golden Savage";
            case "m1": return "Sapphire Deep Blue";
            case "m2": return "Frost Platinum";
            case "m3": return "Wonder Spectrum";
            default: return state;
        }
    }

    /// <summary>
    /// Joined with the "or" word between. ["m2","m3"] gives both skin names around it.
    /// </summary>
    static string SkinNames(List<string> states) => String.Join(" " + T._("or") + " ", states.Select(SkinName));

    // A skin's short name, for where space is tight.
    static string SkinShort(string state)
    {
        // Abbreviations of the same states. Unknown states are returned raw, as in SkinName.
        switch (state)
        {
            case "": return T._("Classic");
            case "p": return "GA";
            case "s": return "GS";
            case "m1": return "SDB";
            case "m2": return "FP";
            case "m3": return "WS";
            default: return state;
        }
    }

    // The icon of a Collector's edition.
    static VisualElement SkinIcon(string state, string classes)
    {
        var b = UITK.E(classes);
        // A missing icon leaves the element with no background.
        var sp = Ui.StateOrRarityIcon(RarityConfig.RARITIES.Collector, state);
        if (sp != null) b.style.backgroundImage = new StyleBackground(sp);
        return b;
    }

    static string MissedJumps(int missed, int pity)
    {
        // Four cases in order. missed ≥ pity is already guaranteed (with pity 0, this holds even
        // at 0 misses), then exactly one miss, then several, then none. With pity 5: 5 misses
        // gives the first case, 3 the third, 0 the last.
        if (missed >= pity) return T._("You missed {0} jumps in a row: your next jump is guaranteed.", missed);
        if (missed == 1) return T._("You missed 1 jump. After {0} misses in a row, your next one is guaranteed.", pity);
        if (missed > 1) return T._("You missed {0} jumps in a row. After {1}, your next one is guaranteed.", missed, pity);
        return T._("After {0} missed jumps in a row, your next one is guaranteed.", pity);
    }

    // One pip per allowed miss, crossed once missed, then the guaranteed one.
    static VisualElement PityPips(int missed, int pity)
    {
        // With pity 4 and 2 misses: pips 1–2 are marked missed, pips 3–4 are open, and the final
        // star is not yet "ready". At 4 misses, the star gets "ready".
        var row = UITK.E("hub-ws-pity");
        for (var i = 1; i <= pity; i++)
            row.Add(UITK.L("fas hub-ws-pip" + (i <= missed ? " missed" : ""), i <= missed ? "\uF00D" : "\uF0E7"));
        // The last one: the guaranteed jump.
        row.Add(UITK.L("fas hub-ws-pip sure" + (missed >= pity ? " ready" : ""), "\uF005"));
        return row;
    }

    VisualElement WorkshopBlock()
    {
        // The quota box appears only when there are quotas. Each slot shows its states' icons with
        // tooltips, the crafts left and the monthly cap.
        var ws = workshop;
        var col = UITK.E("hub-ws");

        VisualElement box;
        if (ws.Quota.Count > 0)
        {
            box = UITK.E("hub-case hub-ws-box");
            box.Add(UITK.L("hub-h5 hub-ws-h", T._("My crafts this month")));
            var bar = UITK.E("hub-ws-stock hub-ws-quota");
            foreach (var q in ws.Quota)
            {
                var slot = UITK.E("hub-ws-skin");
                var row = UITK.E("hub-ws-skin-row");
                foreach (var s in q.States)
                {
                    var icon = SkinIcon(s, "hub-ws-skin-ic");
                    icon.tooltip = SkinName(s);
                    row.Add(icon);
                }
                slot.Add(row);
                slot.Add(UITK.L("hub-ws-skin-left komik", N(q.Left)));
                slot.Add(UITK.L("hub-ws-skin-of", T._("of {0} this month", N(q.Cap))));
                bar.Add(slot);
            }
            box.Add(bar);
            box.Add(UITK.L("hub-small hub-small-l", T._("A jump costs {0} crafts to a Frost Platinum or a Wonder Spectrum. One Wonder Spectrum per Collector each month.", ws.JumpCost)));
            if (ws.MonthEndsAt > 0) box.Add(UITK.L("hub-small hub-small-l", T._("Your crafts come back on {0}.", Date(ws.MonthEndsAt))));
            // While the month is opening, a warning shows and the workshop is requested again
            // after 60000 ms. No failure callback is given.
            if (ws.IsOpening)
            {
                box.Add(UITK.L("hub-warn", T._("The workshop's month is opening: try again in a minute.")));
                col.schedule.Execute(() => hub.Workshop(OnWorkshop, null)).StartingIn(60000);
            }
            col.Add(box);
        }

        // The jumps box is always shown: this month's totals, the pity pips and the missed-jump
        // sentence.
        box = UITK.E("hub-case hub-ws-box");
        box.Add(UITK.L("hub-h5 hub-ws-h", T._("Jumps")));
        box.Add(UITK.L("hub-small hub-small-l", T._("This month, for everyone: {0} jumps tried, {1} landed.", N(ws.MonthTried), N(ws.MonthLanded))));
        box.Add(PityPips(ws.MissedInARow, ws.GuaranteedAfter));
        box.Add(UITK.L("hub-small hub-small-l", MissedJumps(ws.MissedInARow, ws.GuaranteedAfter)));
        col.Add(box);

        // Three cases: no step open or closed gives a notice; only closed steps give a link to all
        // Collectors; any open step gives the gold pick button with the count.
        if (ws.OpenCards == 0 && ws.ClosedCards == 0)
            col.Add(InfoAlert(T._("None of your Collectors has a step open in the workshop this month.")));
        else if (ws.OpenCards == 0)
        {
            var cta = UITK.E("hub-ws-cta");
            cta.Add(UITK.L("hub-small", T._("None of your Collectors can be crafted right now.")));
            cta.Add(IconLink("\uF03A", T._("See my Collectors"), () => OpenWorkshopPick("all"), "hub-linkrow"));
            col.Add(cta);
        }
        else
        {
            var cta = UITK.E("hub-ws-cta");
            cta.Add(Gold(T._("Pick a Collector"), () => OpenWorkshopPick("open")));
            cta.Add(UITK.L("hub-small", ws.OpenCards == 1
                ? T._("You can craft 1 of your Collectors right now.")
                : T._("You can craft {0} of your Collectors right now.", N(ws.OpenCards))));
            col.Add(cta);
        }

        if (ws.RecentCrafts.Count > 0)
        {
            var list = UITK.E("hub-ws-recent");
            list.style.display = DisplayStyle.None;
            Label chevron = null;
            // The recent crafts start collapsed. The link toggles the list, and the chevron label
            // (found by its class inside the link row) swaps glyphs to match.
            var mine = IconLink("\uF054", T._("My last crafts"), () =>
            {
                var show = list.style.display == DisplayStyle.None;
                list.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (chevron != null) chevron.text = show ? "\uF078" : "\uF054";
            }, "hub-linkrow hub-linkrow-l");
            chevron = mine.Q<Label>(null, "hub-link-ic");
            col.Add(mine);
            foreach (var c in ws.RecentCrafts) list.Add(RecentCraftRow(c));
            col.Add(list);
        }
        return col;
    }

    static string CraftResult(string result)
    {
        // Any other result gets the in-progress wording.
        switch (result)
        {
            case "crafted": return T._("crafted");
            case "jumpLanded": return T._("jump landed");
            case "jumpMissed": return T._("jump missed");
            default: return T._("going through");
        }
    }

    static VisualElement RecentCraftRow(HubWorkshopCraft c)
    {
        var name = UITK.L("hub-row-t hub-ws-recent-l", "");
        var tail = SkinName(c.State) + " · " + CraftResult(c.Result);
        // Shows the character id until the card loads, then the same line with the card's name.
        name.text = Date(c.CreatedAt) + " · #" + c.CharacterId + " " + tail;
        WithCard(new HubCardRef(c.CharacterId), cd => name.text = Date(c.CreatedAt) + " · " + cd.Name + " " + tail);
        return name;
    }

    void OpenWorkshopPick(string show, bool load = true)
    {
        // The filter state resets on every open. body.Clear removes the loader that EnterSubPage
        // added; the rows area shows its own loading state instead.
        EnterSubPage(T._("Craft one of my Collectors"));
        wsShow = show;
        wsSearch = "";
        wsPage = 0;
        body.Clear();

        var search = UITK.E("search hub-ws-search");
        search.Add(UITK.L(null, "\uF002"));
        var input = new TextField();
        var ph = UITK.L("search-ph", T._("Search one of my Collectors"));
        ph.pickingMode = PickingMode.Ignore;
        input.Add(ph);
        // A change is checked by its target, never by bubbling.
        input.RegisterValueChangedCallback(evt =>
        {
            // Value changes from child elements bubble up to the field, so only the field's own
            // event is handled.
            if (evt.target != input) return;
            var text = evt.newValue ?? "";
            ph.style.display = text.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // Each keystroke cancels the pending search and schedules a new one 250 ms out, so
            // typing "abc" quickly sends a single request for "abc" from page 0.
            wsTyping?.Pause();
            wsTyping = input.schedule.Execute(() =>
            {
                wsSearch = text;
                wsPage = 0;
                LoadWorkshopRows();
            }).StartingIn(250);
        });
        search.Add(input);
        body.Add(search);

        var mode = UITK.E("hub-pick-mode");
        Label openBtn = null, allBtn = null;
        // Picking the filter already shown does nothing. Otherwise the page resets and the
        // highlight moves at once, while the rows change when the response arrives.
        void Show(string s)
        {
            if (wsShow == s) return;
            wsShow = s;
            wsPage = 0;
            openBtn.EnableInClassList("primary", s == "open");
            allBtn.EnableInClassList("primary", s == "all");
            LoadWorkshopRows();   // the buttons move now, the rows when the server answers
        }
        openBtn = UITK.Btn("btn sm" + (show == "open" ? " primary" : ""), T._("What I can craft now"), () => Show("open"));
        allBtn = UITK.Btn("btn sm" + (show == "all" ? " primary" : ""), T._("All my Collectors"), () => Show("all"));
        mode.Add(openBtn);
        mode.Add(allBtn);
        body.Add(mode);
        body.Add(UITK.L("hub-note", T._("The lowest levels go first.")));
        wsRows = UITK.E("hub-ws-rows");
        body.Add(wsRows);
        wsPager = UITK.E("hub-ws-pager");
        body.Add(wsPager);
        // With load false, the caller supplies the page itself.
        if (load) LoadWorkshopRows();
    }

    public static void ShowWorkshopPage(HubWorkshopPage page, string show = "open")
    {
        // Does nothing until the view exists and holds a workshop, since the rows look up steps in
        // it.
        if (Instance == null || Instance.workshop == null) return;
        Instance.OpenWorkshopPickOffline(page, show);
    }

    void OpenWorkshopPickOffline(HubWorkshopPage page, string show)
    {
        OpenWorkshopPick(show, false);
        // Outdates any load in flight, so its response cannot overwrite the page supplied here.
        wsRequest++;   // whatever was on the way belongs to another screen
        RenderWorkshopRows(page);
    }

    void LoadWorkshopRows()
    {
        // Does nothing if the picker was never opened. Existing rows are dimmed by a class while
        // loading; an empty list gets a loading note instead.
        if (wsRows == null) return;
        var ticket = ++wsRequest;
        if (wsRows.childCount > 0) wsRows.AddToClassList("hub-ws-loading");
        else wsRows.Add(UITK.L("hub-note", T._("loading...")));
        // Both callbacks are dropped unless the ticket is still current and the player is still on
        // the sub-page.
        hub.WorkshopCards(wsShow, wsSearch, wsPage, page =>
        {
            if (ticket != wsRequest || !inSubPage) return;   // filter, page or a back click already changed
            RenderWorkshopRows(page);
        }, err =>
        {
            if (ticket != wsRequest || !inSubPage) return;
            wsRows.RemoveFromClassList("hub-ws-loading");
            wsRows.Clear();
            wsPager.Clear();
            wsRows.Add(UITK.L("hub-warn", T._("Your Collectors did not load. Try again.")));
        });
    }

    void RenderWorkshopRows(HubWorkshopPage page)
    {
        wsRows.RemoveFromClassList("hub-ws-loading");
        wsRows.Clear();
        // wsPage takes the page the server answered with, so prev and next step from it.
        wsPage = page.Page;
        if (page.Rows.Count == 0) wsRows.Add(InfoAlert(T._("No Collector matches.")));
        foreach (var row in page.Rows) wsRows.Add(WorkshopRow(row, page.JumpIsGuaranteed));

        wsPager.Clear();
        // Ten rows per page. Total 25 gives 3 pages, and Total 0 still counts as 1, which hides
        // the pager.
        var pages = Mathf.Max(1, Mathf.CeilToInt(page.Total / 10f));
        if (pages > 1)
        {
            var prev = UITK.Btn("btn sm round fas", "\uF053", () => { wsPage--; LoadWorkshopRows(); });
            // Prev is disabled on the first page. Next follows the server's HasNextPage rather
            // than the computed page count.
            prev.SetEnabled(page.Page > 0);
            var next = UITK.Btn("btn sm round fas", "\uF054", () => { wsPage++; LoadWorkshopRows(); });
            next.SetEnabled(page.HasNextPage);
            wsPager.Add(prev);
            wsPager.Add(UITK.L("hub-ws-page komik", T._("Page {0} / {1}", page.Page + 1, pages)));
            wsPager.Add(next);
        }
        body.scrollOffset = Vector2.zero;
    }

    VisualElement WorkshopRow(HubWorkshopRow r, bool jumpIsGuaranteed)
    {
        var row = UITK.E("hub-case hub-ws-row");
        var head = UITK.E("hub-ws-row-head");   // the card next to its copies
        head.Add(InlineCard(r.Card, false));
        if (r.IsLaunching) head.Add(Badge("ok", null, T._("New Collector")));
        row.Add(head);
        // Editions with copies are listed, and Classic always, even at zero.
        var owned = r.Copies.Where(c => c.Copies > 0 || c.State == "")
                            .Select(c => SkinShort(c.State) + " " + c.Copies);
        row.Add(UITK.L("hub-ws-owned", String.Join(" · ", owned)));
        foreach (var o in r.Options)
        {
            // Options whose step the workshop does not define are left out.
            if (workshop == null || !workshop.Steps.TryGetValue(o.Step, out var step)) continue;
            row.Add(WorkshopStepRow(r, o, step, jumpIsGuaranteed));
        }
        return row;
    }

    VisualElement WorkshopStepRow(HubWorkshopRow r, HubWorkshopOption o, HubWorkshopStep step, bool guaranteed)
    {
        var w = workshop.WinOneIn;
        var cardRow = UITK.E("hub-ws-step" + (step.IsJump ? " jump" : "") + (o.IsOpen ? "" : " closed"));
        var text = UITK.E("hub-ws-step-text");
        var recipe = UITK.E("hub-ws-recipe");
        if (step.IsJump) recipe.Add(Badge("gold", "\uF0E7", T._("Jump")));
        // The product's icon sits where the marker is in the sentence.
        const string arrow = "\u0001";
        var sentence = T._("{0} {1} → 1 {2}", step.Copies, SkinNames(step.InputStates), arrow);
        var cut = sentence.IndexOf(arrow, StringComparison.Ordinal);
        recipe.Add(UITK.L("hub-ws-step-t", (cut < 0 ? sentence : sentence.Substring(0, cut)).TrimEnd()));
        if (cut >= 0)
        {
            recipe.Add(SkinIcon(step.OutputState, "hub-ws-dot" + (step.IsJump ? " shiny" : "")));
            recipe.Add(UITK.L("hub-ws-step-t", SkinName(step.OutputState) + sentence.Substring(cut + arrow.Length)));
        }
        text.Add(recipe);

        string why;
        // The first matching reason wins: a closed-by cause, then a guaranteed jump, then the
        // jump's odds, then the stock left this month.
        if (o.ClosedBy == "opening") why = T._("The workshop's month is opening: try again in a minute.");
        else if (o.ClosedBy == "editionClosed") why = T._("Closed this month, back on {0}", Date(o.ReopensAt));
        else if (o.ClosedBy == "wonderCrafted") why = T._("Your Wonder Spectrum of this Collector is done this month");
        else if (o.ClosedBy == "quotaSpent") why = T._("No more crafts of this kind this month, back on {0}", Date(o.ReopensAt));
        else if (o.ClosedBy == "missingCopies") why = o.MissingCopies == 1
            ? T._("You are missing 1 copy")
            : T._("You are missing {0} copies", o.MissingCopies);
        else if (step.IsJump && guaranteed) why = T._("Guaranteed this time");
        else if (step.IsJump) why = T._("1 chance in {0}. Missed: your {1} cards are lost.", w, step.Copies);
        else why = T._("{0} left this month", o.StockLeft);
        text.Add(UITK.L("hub-ws-why", why));
        cardRow.Add(text);

        // Only an open option gets a button, labelled for a jump or a plain craft.
        if (o.IsOpen)
        {
            var cta = step.IsJump ? T._("Try the jump") : T._("Craft");
            var go = Gold(cta, () => ConfirmCraft(r, step, guaranteed, cta));
            go.AddToClassList("hub-cta-sm");
            cardRow.Add(go);
        }
        return cardRow;
    }

    void ConfirmCraft(HubWorkshopRow r, HubWorkshopStep step, bool guaranteed, string cta)
    {
        // Three wordings: a plain craft, a guaranteed jump, or a jump at its odds. The popup uses
        // the button's own label for yes.
        WithCard(r.Card, c =>
        {
            var from = SkinNames(step.InputStates);
            var to = SkinName(step.OutputState);
            var ask = !step.IsJump
                ? T._("Give up {0} {1} of {2} for 1 {3}? These copies are destroyed.", step.Copies, from, c.Name, to)
                : guaranteed
                    ? T._("Give up {0} {1} of {2} for 1 {3}? This jump is guaranteed.", step.Copies, from, c.Name, to)
                    : T._("Give up {0} {1} of {2} for 1 chance in {3} of 1 {4}? Landed or missed, these copies are destroyed.", step.Copies, from, c.Name, workshop.WinOneIn, to);
            ask += "\n\n" + T._("The lowest levels go first.");
            Ui.Popup(cta, ask, () => DoCraft(r.Card.Id, step), null, cta, T._("Cancel"));
        });
    }

    // The craft's outcome comes with the response: the reveal follows.
    void DoCraft(int characterId, HubWorkshopStep step)
    {
        // Success tells the presenter a craft happened, then reveals it. A workshop in the
        // response goes to WorkshopAfterCraft.
        hub.WorkshopCraft(characterId, step.Step, outcome =>
        {
            presenter.Crafted();
            RevealCraft(outcome, step);
        }, OnBoard, presenter.WorkshopAfterCraft, (code, msg) =>
        {
            OnRefused(code, msg);
            // The pick list may be out of date: reload it.
            if (inSubPage && wsRows != null && wsRows.panel != null) LoadWorkshopRows();
        });
    }

    void RevealCraft(HubWorkshopOutcome outcome, HubWorkshopStep step)
    {
        // The product name comes from the step when one is given, otherwise from the crafted
        // copy's state.
        var output = SkinName(step != null ? step.OutputState : outcome.Crafted?.State ?? "");
        // The recipe, from and to, before the result.
        var recipe = String.Join(", ", outcome.Burned.Select(x => x.Copies + " × " + SkinName(x.State))) +
                     " → 1 × " + output;
        var next = outcome.NextCraftAt > 0 ? T._("Your crafts come back on {0}.", Date(outcome.NextCraftAt)) : "";
        // Anything but a missed jump counts as won, provided a crafted copy came back.
        var won = outcome.Result != "jumpMissed" && outcome.Crafted != null;
        var kicker = outcome.Result == "jumpLanded" ? T._("Jump landed!")
            : outcome.Result == "jumpMissed" ? T._("Jump missed")
            : T._("Crafted!");
        if (!won)
        {
            // The pity line is added only when the workshop is known and has a positive threshold.
            // The return date is added when the response gives one.
            var pity = workshop != null ? workshop.GuaranteedAfter : 0;
            Ui.Popup(kicker, recipe + "\n\n" + T._("Missed. Kate shakes her head: no {0} this time.", output) +
                             (pity > 0 ? "\n" + MissedJumps(outcome.MissedJumpsInARow, pity) : "") +
                             (next != "" ? "\n\n" + next : ""));
            return;
        }
        // The reward reveal first, then the summary.
        var c = outcome.Crafted;
        // Builds a card reward from the crafted copy's id, level and state, so the shared rewards
        // screen can reveal it before the summary popup.
        var card = new Reward(new Data(new Dictionary<string, object>
        {
            ["type"] = "card",
            ["character"] = new Dictionary<string, object> { ["id"] = c.Id, ["level"] = c.Level, ["state"] = c.State }
        }));
        Ui.ShowRewards(new List<Reward> { card }, () =>
            WithCard(outcome.Crafted, cd => Ui.Popup(kicker, recipe + "\n\n" + T._("{0} goes {1}: it is in your collection.", cd.Name, output) +
                                        (next != "" ? "\n\n" + next : ""))));
    }

    // ===== My business ===============================================

    VisualElement BusinessBlock()
    {
        // The header links to the full history. The day count defaults to 7 when the board gives
        // none. An empty business block stops after its notice.
        var b = UITK.E("hub-panel hub-section hub-business");
        var label = UITK.E("hub-sec-row");
        label.Add(UITK.L("hub-sec komik", T._("My business").ToUpper()));
        label.Add(IconLink("\uF1DA", T._("Full history"), ShowHistory, "hub-linkrow hub-linkrow-r"));
        b.Add(label);
        var days = board.ResultsDays > 0 ? board.ResultsDays : 7;
        b.Add(UITK.L("hub-desc", T._("What the Hub holds for you, the doubles you can still play, and how your dealings of the last {0} days ended.", days)));
        if (board.BusinessIsEmpty)
        {
            b.Add(InfoAlert(T._("Nothing under way. How your draws, auctions and doubles end is told here.")));
            return b;
        }

        if (board.Escrows.Count > 0)
        {
            // What has left your balance or your collection and is waiting.
            b.Add(UITK.L("hub-h5", T._("Held for you")));
            b.Add(UITK.L("hub-small hub-small-l", T._("What has left your balance or your collection and is waiting on a result.")));
            foreach (var e in board.Escrows) b.Add(EscrowRow(e));
        }

        // Doubles without grants are skipped, as in PendingDoubleBlock.
        var playable = board.Doubles.Where(d => d.Grants.Count > 0).ToList();
        if (playable.Count > 0)
        {
            b.Add(UITK.L("hub-h5", T._("Still on the table")));
            foreach (var d in playable) b.Add(DoubleRow(d));
        }

        if (board.Results.Count > 0)
        {
            b.Add(UITK.L("hub-h5", T._("The last {0} days", days)));
            foreach (var r in board.Results) b.Add(ResultRow(r));
        }
        return b;
    }

    // ---- The held box and the latest deals -------------------------------
    static VisualElement EscrowRow(HubEscrow e)
    {
        // The status text: a piece or a stake is held for the draw, a bid is held, and anything
        // else is a held subscription. The right side shows the piece, the staked copies, or the
        // Clintz amount.
        var row = UITK.E("hub-row");
        var subject = UITK.L("hub-row-t", "");
        OfferSubject(e.Offer, s => subject.text = s);
        row.Add(subject);
        var stake = e.Kind == "stake";
        row.Add(UITK.L("hub-row-s", e.Piece != null || stake ? T._("held for the draw")
            : e.Kind == "bid" ? T._("bid held") : T._("subscription held")));
        if (e.Piece != null)
        {
            var piece = UITK.L("hub-row-r", "");
            PieceName(e.Piece, s => piece.text = s);
            row.Add(piece);
        }
        else if (stake)
        {
            var copies = UITK.L("hub-row-r hub-row-copies", "");
            GrantList(e.Copies, s => copies.text = s);
            row.Add(copies);
        }
        else
        {
            var amt = ClintzAmount(e.Clintz);
            amt.AddToClassList("hub-row-r");
            row.Add(amt);
        }
        return row;
    }

    // A double or nothing still to play: what is on it, the time left, and
    // the button to play it.
    VisualElement DoubleRow(HubDouble d)
    {
        // The stake text fills in when the grant names load. The short countdown and the play
        // button follow.
        var row = UITK.E("hub-row");
        var stake = UITK.L("hub-row-t", "");
        GrantList(d.Grants, s => stake.text = T._("Double or nothing on {0}", s));
        row.Add(stake);
        var ends = Cases(d.EndsAt, true);
        ends.AddToClassList("hub-row-r");
        row.Add(ends);
        var play = Gold(T._("Double or nothing"), () => PlayDouble(d));
        play.AddToClassList("hub-cta-sm");
        row.Add(play);
        return row;
    }

    static VisualElement ResultRow(HubResult r)
    {
        var row = UITK.E("hub-row hub-row-top");
        // A win gets the "ok" style, a loss gets "ko", and anything else stays neutral with the
        // info glyph.
        var mark = r.IsWin ? "\uF091" : r.IsLoss ? "\uF057" : "\uF05A";
        row.Add(UITK.L("fas hub-row-ic" + (r.IsWin ? " ok" : r.IsLoss ? " ko" : ""), mark));
        var text = UITK.L("hub-row-t", "");
        ResultText(r, s => text.text = s);
        row.Add(text);
        row.Add(UITK.L("hub-row-s hub-row-r", Date(r.Date)));
        return row;
    }

    // ---- Deal history -----------------------------------------------------
    static void OfferSubject(HubOffer o, Action<string> then)
    {
        // A null offer gives "". Shipments and subjects without a card are worded without loading
        // anything. A card subject waits for the card, and the serial is appended when positive.
        if (o == null) { then(""); return; }
        if (o.SubjectKind == "shipment") { then(T._("a shipment")); return; }
        if (o.SubjectCard == null || o.SubjectCard.Id <= 0)
        {
            then(o.SubjectKind == "drawnLegendary" ? DrawnLegendary(o.SubjectState)
                : o.SubjectKind == "drawnSticker" ? T._("a sticker you do not have yet")
                : FlavourName(o));
            return;
        }
        WithCard(o.SubjectCard,
            c => then(CardWithEdition(c, o.SubjectCard.State) + (o.SubjectSerial > 0 ? " #" + o.SubjectSerial : "")));
    }

    // One finished deal in plain words.
    static void ResultText(HubResult r, Action<string> then)
    {
        var clintz = N(r.Clintz);
        // Double results are worded from their grants alone. Every other kind waits for the
        // offer's subject first.
        if (r.Kind == "doubleWon" || r.Kind == "doubleLost")
        {
            GrantList(r.Grants, s => then(r.Kind == "doubleWon"
                ? T._("Double or nothing on {0}: won, the stake is doubled in your collection.", s)
                : T._("Double or nothing on {0}: lost, the stake left your collection.", s)));
            return;
        }
        OfferSubject(r.Offer, subject =>
        {
            switch (r.Kind)
            {
                case "drawWon":
                    // Grants are appended only when the draw was for a drawn skin.
                    WithGrants(T._("The draw for {0} picked you: it is in your collection.", subject),
                        r.Offer != null && r.Offer.SubjectKind == "drawnSkin" ? r.Grants : null, null, then);
                    break;
                case "stakeDrawn":
                    WithGrants(r.Outcome == "rampage" ? T._("The draw for {0} picked you: a Rampage from Kate's reserve is in your collection.", subject)
                        : r.Outcome == "consolation" ? T._("The draw for {0} picked you: the consolation, in your collection.", subject)
                        : T._("The draw for {0} picked you: your crate is in your collection.", subject), r.Grants, r.Piece, then);
                    break;
                case "stakeReturned":
                    then(T._("The draw for {0} did not pick you this time: your stake is back in your collection.", subject));
                    break;
                case "drawRefunded":
                    then(T._("The draw for {0} did not pick you this time: {1} Clintz back in your purse.", subject, clintz));
                    break;
                case "auctionWon":
                    then(T._("{0} is yours, for {1} Clintz.", subject, clintz));
                    break;
                case "auctionLost":
                    then(T._("{0} went to another bidder. Your Clintz came back when another bid passed yours.", subject));
                    break;
                case "auctionUnsold":
                    then(T._("The auction for {0} closed without a sale: your {1} Clintz are back.", subject, clintz));
                    break;
                case "bonusWon":
                    then(T._("A bonus crate on {0}: what it held is in your collection.", subject));
                    break;
                case "exchangeWon":
                    then(T._("The exchange draw for {0} picked you: the new Rampage is in your collection.", subject));
                    break;
                case "exchangeReturned":
                    PieceName(r.Piece,
                        piece => then(T._("The exchange draw for {0} did not pick you this time: {1} is back in your collection.", subject, piece)));
                    break;
                default:
                    // An unknown kind shows its raw value.
                    then(r.Kind);
                    break;
            }
        });
    }

    // The reward, or the piece handed back, tacked onto a line.
    static void WithGrants(string text, List<HubGrant> grants, HubCardRef piece, Action<string> then)
    {
        // No grants means the piece alone, if any, is appended. Otherwise the grant names resolve
        // first. With grants "2 × X" and piece "Y #3", the text gains " 2 × X, Y #3".
        if (grants == null || grants.Count == 0) { WithGrants(text, "", piece, then); return; }
        GrantList(grants, cards => WithGrants(text, cards, piece, then));
    }

    static void WithGrants(string text, string cards, HubCardRef piece, Action<string> then)
    {
        if (piece == null) { then(cards == "" ? text : text + " " + cards); return; }
        PieceName(piece, p => then(text + " " + (cards == "" ? p : cards + ", " + p)));
    }

    // Every deal of the account over the days the service keeps, one row each.
    void ShowHistory()
    {
        // The response is drawn only if the player is still on this sub-page; a failure replaces
        // the loader with the error text.
        EnterSubPage(T._("My deals at the Hub"));
        hub.History((deals, days) =>
        {
            if (!inSubPage) return;   // the body already left this page
            body.Clear();
            body.Add(UITK.L("hub-muted", T._("Your last deals, over the past {0} days.", days)));
            if (deals.Count == 0) body.Add(UITK.L("hub-panel hub-empty", T._("No deal yet.")));
            foreach (var d in deals) body.Add(HistoryRow(d));
        }, err =>
        {
            if (!inSubPage) return;
            body.Clear();
            body.Add(UITK.L("empty-note muted", err));
        });
    }

    VisualElement HistoryRow(HubHistoryDeal d)
    {
        // The title appears only with an offer. A stake's detail starts from HistoryDetail and is
        // replaced by StakeDetail once the subject is worded. Each non-empty list adds its own
        // label.
        var row = UITK.E("hub-panel hub-hist");
        var head = UITK.E("hub-head");
        if (d.Offer != null) head.Add(UITK.L("hub-title", FlavourOrKind(d)));
        head.Add(UITK.L("hub-hist-date", Date(d.Date)));
        row.Add(head);
        if (d.Offer?.SubjectCard != null) row.Add(CardNameLabel(d.Offer.SubjectCard, "hub-find-n"));
        var detail = UITK.L("hub-line", HistoryDetail(d));
        detail.style.whiteSpace = WhiteSpace.Normal;
        row.Add(detail);
        if (d.Kind == "stake") OfferSubject(d.Offer, subject =>
            detail.text = StakeDetail(d, subject));
        if (d.Given.Count > 0) row.Add(LinesLabel(T._("Given"), d.Given));
        if (d.Received.Count > 0) row.Add(LinesLabel(T._("Received"), d.Received));
        if (d.Stickers.Count > 0) row.Add(StickersLabel(T._("Received"), d.Stickers));
        if (d.Repaid.Count > 0) row.Add(LinesLabel(T._("Given back by Kate"), d.Repaid));
        return row;
    }

    // One deal's title: its kind, or the offer's flavour.
    static string FlavourOrKind(HubHistoryDeal d)
    {
        // Purchases, subscriptions, bids and exchanges get fixed titles. Other kinds use the
        // offer's flavour.
        switch (d.Kind)
        {
            case "purchase": return T._("Find");
            case "subscription": return T._("Prize draw");
            case "bid": return T._("Auction");
            case "exchange": return T._("Rampage exchange");
            default: return FlavourName(d.Offer);
        }
    }

    static string HistoryDetail(HubHistoryDeal d)
    {
        // Orders join the double-or-nothing result and the bonus into one line, which may be
        // empty. Stakes and unknown kinds give "" here.
        switch (d.Kind)
        {
            case "purchase":
                return T._("Paid {0} Clintz", N(d.ClintzPaid));
            case "subscription":
                return T._("Paid {0} Clintz", N(d.ClintzPaid)) + " · " + (d.SubscriptionState switch
                {
                    "won" => T._("Drawn: the card is yours"),
                    "refunded" => T._("Not drawn: refunded"),
                    _ => T._("The draw is still to come")
                });
            case "bid":
                return T._("Your maximum: {0}", N(d.MaxBid)) + " · " + (d.BidState switch
                {
                    "won" => T._("Won"),
                    "leading" => T._("You lead the bidding"),
                    _ => T._("Outbid: refunded")
                });
            case "order":
            {
                var bits = new List<string>();
                if (d.DoubleResult == "won") bits.Add(T._("Doubled on the double or nothing"));
                else if (d.DoubleResult == "lost") bits.Add(T._("Lost on the double or nothing"));
                if (d.BonusGranted) bits.Add(T._("A bonus crate"));
                return String.Join(" · ", bits);
            }
            default:
                return "";
        }
    }

    /// <summary>
    /// A drawn stake is worded by its outcome, a returned stake says so, and any other state means
    /// the draw is still to come.
    /// </summary>
    static string StakeDetail(HubHistoryDeal d, string subject) => d.StakeState switch
    {
        "drawn" => d.Outcome == "rampage"
            ? T._("The draw for {0} picked you: a Rampage from Kate's reserve is in your collection.", subject)
            : d.Outcome == "consolation"
                ? T._("The draw for {0} picked you: the consolation, in your collection.", subject)
                : T._("The draw for {0} picked you: your crate is in your collection.", subject),
        "returned" => T._("The draw for {0} did not pick you this time: your stake is back in your collection.", subject),
        _ => T._("The draw is still to come")
    };

    // Stickers by id, named from the catalogue.
    static VisualElement StickersLabel(string title, List<int> ids)
    {
        // The "…" is replaced at once, since sticker names come from the catalogue without
        // waiting.
        var l = UITK.L("hub-count", title + ": …");
        l.style.whiteSpace = WhiteSpace.Normal;
        l.text = title + ": " + String.Join(", ", ids.Select(id => Ui.StickerName(id)));
        return l;
    }

    static VisualElement LinesLabel(string title, List<HubHistoryLine> lines)
    {
        // Same countdown scheme as GrantList, with the serial appended when positive. Callers pass
        // non-empty lists only, so the "…" is always replaced.
        var l = UITK.L("hub-count", title + ": …");
        l.style.whiteSpace = WhiteSpace.Normal;
        var names = new string[lines.Count];
        var left = lines.Count;
        for (var i = 0; i < lines.Count; i++)
        {
            var k = i;
            var line = lines[i];
            if (line.Card == null)
            {
                names[k] = "?";
                if (--left == 0) l.text = title + ": " + String.Join(", ", names);
                continue;
            }
            WithCard(line.Card, c =>
            {
                names[k] = line.Copies + " × " + CardWithEdition(c, line.Card.State) +
                           (line.Serial > 0 ? " #" + line.Serial : "");
                if (--left == 0) l.text = title + ": " + String.Join(", ", names);
            });
        }
        return l;
    }
}
