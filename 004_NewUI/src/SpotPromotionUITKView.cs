/*
 * A Unity MonoBehaviour singleton that shows a UI Toolkit bottom sheet for buying a promotion of a
 * post or of the player's profile, redrawn from a SpotPromotionPresenter. The static Show methods
 * create the GameObject on first use, and Build wires the presenter and a platform-chosen
 * composition that calls back into MountRoot and MountSheet. They then forward to presenter.Open.
 * Change flags from the presenter drive the view: Opened slides the sheet in, Loading and Error
 * replace the scroll body, and Body rebuilds all content through Render, Scope and HistoryRow. The
 * nested Host passes the presenter's load, buy and result requests on to SpotMng and
 * GenericPopupView.
 */
using System;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.SpotPromotion;

/// <summary>
/// Sheet for promoting a post or the current player's profile: the balance, the choice of duration for the player's
/// language or for all languages, the buy button and the earlier promotions of the target.
/// </summary>
public class SpotPromotionUITKView : UnityEngine.MonoBehaviour, ISpotPromotionUITKViewCompositionHost
{
    /// <summary>
    /// Set only in Open on the first call, and reused by every later call.
    /// </summary>
    public static SpotPromotionUITKView Instance;
    UnityEngine.UIElements.UIDocument document;
    VisualElement root;
    VisualElement scrim, sheet;
    ScrollView body;
    Label titleLbl;
    /// <summary>
    /// Holds the panel returned when the document joins an already open sheet panel, so
    /// LeaveSheetPanel in Hide can get it back.
    /// </summary>
    PanelSettings panelBeforeHost;

    ISpotPromotionUITKViewComposition composition;

    /// <summary>
    /// Explicit interface members let the composition reach the private mount methods and the root
    /// without making them public.
    /// </summary>
    void ISpotPromotionUITKViewCompositionHost.MountRoot() { MountRoot(); }
    VisualElement ISpotPromotionUITKViewCompositionHost.root => root;
    void ISpotPromotionUITKViewCompositionHost.MountSheet() { MountSheet(); }

    SpotPromotionPresenter presenter;

    public SpotPromotionPresenter Presenter => presenter;

    /// <summary>
    /// Read from the presenter on every access, so it reflects the most recent offer the presenter
    /// holds.
    /// </summary>
    SpotPromotionOffer offer => presenter.Offer;

    /// <summary>Promotes this post.</summary>
    public static void ShowForPost(SpotPost post, Action onBought = null)
    {
        // A null post returns with nothing opened.
        if (post == null) return;
        Open("post", post.ID, onBought);
    }

    /// <summary>Promotes the current player's profile.</summary>
    public static void ShowForProfile(Action onBought = null)
    {
        // The profile has no post, so 0 is passed as the post ID.
        Open("profile", 0, onBought);
    }

    /// <summary>Can this player open the promotion screen for this post at all?</summary>
    public static bool IsPromotable(SpotPost post)
    {
        if (post == null || post.Player == null || PlayerMng.Instance.Player == null) return false;
        // Only POST and PETITION activities count as in-group; every other activity type passes
        // false.
        bool inGroup = post.ActivityType == SpotConfig.ACTIVITY_TYPE.POST || post.ActivityType == SpotConfig.ACTIVITY_TYPE.PETITION;
        return SpotPromotionPresenter.IsPromotable(post.Player.ID, PlayerMng.Instance.Player.ID, inGroup);
    }

    static void Open(string kind, int postID, Action onBought)
    {
        // Build must run before presenter.Open, because presenter stays null until Build assigns
        // it.
        if (Instance == null)
        {
            var go = new UnityEngine.GameObject("SpotPromotionUITKView");
            Instance = go.AddComponent<SpotPromotionUITKView>();
            Instance.Build();
        }
        Instance.presenter.Open(kind, postID, onBought);
    }

    /// <summary>
    /// The ?. covers a component that is destroyed before Build has assigned the presenter.
    /// </summary>
    void OnDestroy() => presenter?.Dispose();

    ISpotPromotionUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<ISpotPromotionUITKViewCompositionHost, ISpotPromotionUITKViewComposition>(p, this);

    void Build()
    {
        presenter = new SpotPromotionPresenter(new Host());
        // The handlers use body, scrim, sheet and titleLbl, which are assigned in MountSheet.
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        composition.Mount();
    }

    void OnPresenterChanged(SpotPromotionChange c)
    {
        // Each flag is tested on its own, so one change can do several things. Body is checked
        // last, so when Error and Body come together, Render's content is what stays.
        if ((c & SpotPromotionChange.Opened) != 0) OpenSheet();
        if ((c & SpotPromotionChange.Loading) != 0) { body.Clear(); body.Add(NewUI.UIMotion.ClanLoader()); }
        if ((c & SpotPromotionChange.Error) != 0) { body.Clear(); body.Add(NewUI.UITK.L("empty-note muted", presenter.ErrorLiteral)); }
        if ((c & SpotPromotionChange.Body) != 0) Render();
    }

    // ------------------------------------------------------------------ building

    void MountRoot()
    {
        // Panel settings and the theme are borrowed from the settings view when it exists;
        // otherwise the new UIDocument keeps its defaults.
        var settings = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;
        document = gameObject.AddComponent<UnityEngine.UIElements.UIDocument>();
        if (settings != null) document.panelSettings = settings.panelSettings;
        document.sortingOrder = 140f;
        root = document.rootVisualElement;
        root.Clear();
        var sheetStyle = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;
        // The Contains check keeps the shared theme from being added twice to the root.
        if (sheetStyle != null && !root.styleSheets.Contains(sheetStyle)) root.styleSheets.Add(sheetStyle);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
    }

    void MountSheet()
    {
        // The root ignores pointers while closed, so clicks reach whatever lies underneath.
        // OpenSheet switches it to Position and the Hide callback switches it back.
        root.pickingMode = PickingMode.Ignore;

        scrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = NewUI.UITK.E("sheet gp-sheet msg-sheet promo-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var hl = NewUI.UITK.E(null);
        hl.style.flexGrow = 1;
        titleLbl = NewUI.UITK.L("h3", "");
        hl.Add(titleLbl);
        head.Add(hl);
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);

        var sb = NewUI.UITK.SheetScroll(null);
        sb.style.flexGrow = 1;
        // A zero minimum height with flexGrow lets the scroll view shrink inside the sheet, so
        // long content scrolls instead of stretching the sheet.
        sb.style.minHeight = 0;
        body = sb;
        sheet.Add(sb);
        NewUI.UITK.EnableSheetSwipe(sb, sheet, Hide);
        root.Add(sheet);
    }

    void OpenSheet()
    {
        // Reopening during the 240 ms close animation cancels that pending close before the sheet
        // comes back in.
        NewUI.UITK.CancelClose(sheet);
        var native = NewUI.UITK.JoinOpenSheetPanel(document);
        if (native != null) panelBeforeHost = native;
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        // The title is set on each open because the same instance serves both post and profile
        // targets.
        titleLbl.text = T.@_(presenter.TitleKey);
    }

    public void Hide()
    {
        // The class and picking cleanup runs only in the callback after the close animation, so
        // the sheet stays visible while it slides out.
        NewUI.UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
            NewUI.UITK.LeaveSheetPanel(document, ref panelBeforeHost);
        }, 240);
    }

    // ------------------------------------------------------------------ content

    void Render()
    {
        // Each render throws away and rebuilds all body content, including the loader or error
        // note.
        body.Clear();
        var col = NewUI.UITK.E("promo-body");
        col.Add(NewUI.UITK.L("tiny t3", T.@_(presenter.IntroKey)));

        // The player's wallet.
        var balance = NewUI.UITK.E("promo-balance");
        balance.Add(NewUI.UITK.L("tiny t3", T.@_("Your Clintz")));
        balance.Add(NewUI.UITK.CurrencyAmount(NewUI.UITK.Currency.Clintz, BradaRio.GetCleanNumber(offer.Clintz), "komik", 16));
        col.Add(balance);

        // The locale is shown uppercased, so an offer locale "fr" reads "In your language (FR)".
        col.Add(Scope(false, string.IsNullOrEmpty(offer.Locale) ? T.@_("In your language") : T.@_("In your language ({0})", offer.Locale.ToUpperInvariant()), offer.MyLanguage));
        col.Add(Scope(true, T.@_("In all languages"), offer.AllLanguages));

        if (!string.IsNullOrEmpty(offer.RefusalMessage)) col.Add(NewUI.UITK.L("promo-refusal", offer.RefusalMessage));

        // The price appears in the button text only once hours have been chosen; before that the
        // label is plain "Promote".
        int price = presenter.ChosenPrice();
        var acts = NewUI.UITK.E("bm-acts");
        var buy = NewUI.UITK.Btn("gbtn",
            presenter.ChosenHours > 0 ? T.@_("Promote for {0} Clintz", BradaRio.GetCleanNumber(price)) : T.@_("Promote"),
            presenter.Buy);
        buy.SetEnabled(presenter.CanBuy);
        buy.style.flexGrow = 1;
        acts.Add(buy);
        col.Add(acts);

        if (offer.History.Count > 0)
        {
            col.Add(NewUI.UITK.L("acc-section komik", T.@_("Previous promotions")));
            foreach (var h in offer.History) col.Add(HistoryRow(h));
        }

        body.Add(col);
    }

    VisualElement Scope(bool all, string title, SpotPromotionScope scope)
    {
        var box = NewUI.UITK.E("promo-scope");
        box.Add(NewUI.UITK.L("promo-scope-t komik", title));

        // The wait is in seconds: NextFreeAt 1000 at timestamp 940 gives 60 seconds left.
        // NextFreeAt 0 shows no notice, and a time already past shows "No place left right now".
        long wait = scope.NextFreeAt - AcuteUtils.Timestamp;
        if (scope.NextFreeAt > 0)
            box.Add(NewUI.UITK.L("tiny t3", wait > 0
                ? T.@_("No place left: one frees up in {0}", BradaRio.GetTimerTextFromSecondsLeft(wait, false, -1, false, true))
                : T.@_("No place left right now")));

        var row = NewUI.UITK.E("promo-opts");
        foreach (var kv in scope.Prices)
        {
            int hours = kv.Key, price = kv.Value;
            bool chosen = presenter.IsChosen(all, hours);
            var opt = NewUI.UITK.E("promo-opt" + (chosen ? " on" : ""));
            opt.Add(NewUI.UITK.L("promo-opt-h komik", T.@_("{0} h", hours)));
            opt.Add(NewUI.UITK.CurrencyAmount(NewUI.UITK.Currency.Clintz, BradaRio.GetCleanNumber(price), null, 16));
            bool ok = presenter.Usable(scope, price);
            opt.SetEnabled(ok);
            // Only usable options get a click handler, and unusable ones are also disabled.
            if (ok) NewUI.UITK.OnClick(opt, () => presenter.Choose(all, hours));
            row.Add(opt);
        }
        box.Add(row);
        return box;
    }

    VisualElement HistoryRow(SpotPromotionResult h)
    {
        var row = NewUI.UITK.E("set-row promo-hist");
        // A staff removal wins over running. The remaining time is clamped at 0, so an entry still
        // marked running after EndsAt shows zero rather than a negative timer.
        string state = h.IsRemoved ? T.@_("Removed by the staff")
                      : h.IsRunning ? T.@_("Running, {0} left", BradaRio.GetTimerTextFromSecondsLeft(Math.Max(0, h.EndsAt - AcuteUtils.Timestamp), false, -1, false, true))
                      : T.@_("Ended");
        var l = NewUI.UITK.E(null);
        l.style.flexGrow = 1;
        l.style.flexShrink = 1;
        l.Add(NewUI.UITK.L("sl", T.@_("{0} h", h.Hours) + " · " + state));
        // Post promotions report likes and replies, while profile promotions report followers and
        // friends.
        string stats = presenter.IsPost ? T.@_("{0} views · {1} likes · {2} replies", h.Viewers, h.Likes, h.Replies)
                                           : T.@_("{0} views · {1} followers · {2} friends", h.Viewers, h.Followers, h.Friends);
        l.Add(NewUI.UITK.L("tiny t3", stats));
        row.Add(l);
        return row;
    }

    sealed class Host : ISpotPromotionHost
    {
        public void LoadOffer(string kind, int postID, Action<SpotPromotionOffer> done, Action<string> failed) =>
            SpotMng.Instance.LoadPromotionOffer(kind, postID, done, failed);

        public void Buy(string kind, int postID, bool allLanguages, int hours, Action done, Action<string> refused) =>
            SpotMng.Instance.BuyPromotion(kind, postID, allLanguages, hours,
                _ => done(), (code, msg) => refused(msg));

        public void ShowResult(string titleKey, string text, bool textIsKey) =>
            GenericPopupView.Instance.Show(T.@_(titleKey), textIsKey ? T.@_(text) : text, false);
    }
}
