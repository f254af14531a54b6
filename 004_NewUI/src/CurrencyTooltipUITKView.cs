/*
 * Builds a bottom-sheet pop-up on a UI Toolkit document and refills it each time the presenter
 * raises Changed. Awake creates the presenter with a private TooltipServices and picks a platform
 * composition. Start waits for the document root, then mounts the composition, which reaches
 * MountSheet through the host interface. The public Show methods do nothing until that build has
 * run, then forward to the presenter. Its Changed event drives OnPresenterChanged, which either
 * hides the sheet or rebuilds the title, value row, description and buttons and opens it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.CurrencyTooltip;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit view for the Clintz / Credits / XP pop-up opened from the
/// currency indicators of the TopBar (<c>ShowClintz</c> / <c>ShowCredits</c>
/// / <c>ShowXP</c>).
///
/// One sheet: title, content, buttons.
///
/// * Currency rows (Clintz / Credits) render the currency amount bound to
///   the player's balance.
/// * XP row renders the XP icon and "current / max" as taken from the
///   presenter.
/// * The buttons and their actions are decided by the
///   <see cref="CurrencyTooltipPresenter"/>; <see cref="TooltipServices.Run"/>
///   executes them.
/// * Close: scrim tap.
/// </summary>
public class CurrencyTooltipUITKView : MonoBehaviour, ICurrencyTooltipUITKViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake and nowhere else in this class, so it holds the last instance that woke.
    /// </summary>
    public static CurrencyTooltipUITKView Instance;

    [Header("UI Toolkit")][SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    /// <summary>
    /// Filled by MountSheet and null until it runs, which is why the public entry points check
    /// built first.
    /// </summary>
    VisualElement root, scrim, sheet, content, btnRow;
    Label titleLbl;
    /// <summary>
    /// Set only at the end of MountSheet. ShowClintz, ShowCredits, ShowXP and Hide return early
    /// while it is false.
    /// </summary>
    bool built;

    /// <summary>Testable core. Null until Awake.</summary>
    public CurrencyTooltipPresenter Presenter { get; private set; }

    /// <summary>
    /// The host interface exposes MountSheet so the composition chosen in Awake can trigger the
    /// build.
    /// </summary>
    ICurrencyTooltipUITKViewComposition composition;

    /// <summary>
    /// Returns null when the home scene or its TopBar is missing. ValueSprite then leaves the icon
    /// slot without a background.
    /// </summary>
    static Sprite XpIcon()
    {
        // Same asset the TopBar xp button uses.
        return HomeScene.Instance != null && HomeScene.Instance.TopBar != null
            ? HomeScene.Instance.TopBar.IconXp : null;
    }
    
    void ICurrencyTooltipUITKViewCompositionHost.MountSheet() => MountSheet();

    void Awake()
    {
        Instance = this;
        // The presenter has to exist before Start, because the Changed subscription below and the
        // Show methods use it.
        Presenter = new CurrencyTooltipPresenter(new TooltipServices());
        Presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy()
    {
        Presenter?.Dispose();
    }

    ICurrencyTooltipUITKViewComposition CreateComposition(UiPlatform platform)
        => UiCompositions.Create<ICurrencyTooltipUITKViewCompositionHost, ICurrencyTooltipUITKViewComposition>(platform, this);

    /// <summary>
    /// Polls once per frame until the document field is assigned and has a root element, so
    /// mounting never touches a null root.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    /// <summary>The view-owned construction block.</summary>
    void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing lets a second mount start from an empty tree. The Contains check keeps the
        // theme sheet from being added twice.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // The root starts at Ignore so the hidden overlay does not catch taps. Open switches it to
        // Position and FinishClose restores Ignore.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        // A scrim tap calls Hide directly, closing the sheet without going through the presenter.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));
        titleLbl = UITK.L("gp-title komik center", "");
        sheet.Add(titleLbl);
        content = UITK.E("gp-content");
        sheet.Add(content);
        btnRow = UITK.E("gp-btns");
        sheet.Add(btnRow);
        UITK.MarkSheetModal(sheet);
        root.Add(sheet);
        // built flips only after every element exists, so Begin and Open never see null fields
        // once the guard passes.
        built = true;
    }

    // === CURRENCY CONTENT ===

    void Begin(string title)
    {
        titleLbl.text = title;
        // Both containers are cleared so each presenter change rebuilds content and buttons from
        // scratch instead of appending to them.
        content.Clear();
        btnRow.Clear();
    }

    void Value(string v, bool warn = false)
    {
        var l = new Label(v) { enableRichText = true };
        UITK.AddClasses(l, "tt-value komik center");
        if (warn) UITK.AddClasses(l, "danger-text");
        content.Add(l);
    }

    /// Currency icon + amount, kept in sync with the player's balance.
    void ValueCurrency(UITK.Currency kind, Func<long> getter)
    {
        // The first text comes from one getter call. BindWallet receives the same getter and
        // formatter, so later balance changes reformat the inner label the same way.
        var amt = UITK.CurrencyAmount(kind, BradaRio.GetCleanNumber(getter()), "tt-value komik", 24f);
        amt.style.justifyContent = Justify.FlexEnd;
        UITK.BindWallet(amt.Q<Label>(), getter, v => BradaRio.GetCleanNumber(v));
        content.Add(amt);
    }

    /// XP row — icon + absolute progress (current / max).
    void ValueSprite(Sprite icon, string amount, bool warn = false, bool small = false)
    {
        var row = UITK.E("cur-amt");
        row.style.justifyContent = Justify.FlexEnd;
        var ic = UITK.E("cur-ic");
        // A null icon leaves the 24x24 slot empty but it still takes space, so the amount keeps
        // its position.
        if (icon != null) ic.style.backgroundImage = new StyleBackground(icon);
        ic.style.width = 24; ic.style.height = 24;
        row.Add(ic);
        var lbl = UITK.L(small ? "tt-value sm komik" : "tt-value komik", amount);
        if (warn) lbl.AddToClassList("danger-text");
        row.Add(lbl);
        content.Add(row);
    }

    void Desc(string text) => content.Add(UITK.L("tt-desc", text));

    public void ShowClintz()
    {
        if (!built) return;
        Presenter.ShowClintz();
    }

    public void ShowCredits()
    {
        if (!built) return;
        Presenter.ShowCredits();
    }

    public void ShowXP()
    {
        if (!built) return;
        Presenter.ShowXP();
    }

    void OnPresenterChanged(TooltipChange change)
    {
        // This is a flag test, so any change that carries Hidden closes the sheet even if other
        // flags are set, and no content is rebuilt.
        if ((change & TooltipChange.Hidden) != 0)
        {
            Hide();
            return;
        }

        Begin(T._(Presenter.TitleKey));
        // Kinds without a case here add no value row; the description and buttons are still added.
        switch (Presenter.Kind)
        {
            case TooltipKind.Clintz:
                ValueCurrency(UITK.Currency.Clintz, () => PlayerMng.Instance.Player.Clintz);
                break;
            case TooltipKind.Credits:
                ValueCurrency(UITK.Currency.Credits, () => PlayerMng.Instance.Player.Credits);
                break;
            case TooltipKind.XP:
                // Absolute progress (current / max) from the presenter.
                ValueSprite(XpIcon(), BradaRio.GetCleanNumber(Presenter.XpCurrent) + " / " +
                                      BradaRio.GetCleanNumber(Presenter.XpMax), small: true);
                break;
        }
        Desc(T._(Presenter.DescKey));
        foreach (var b in Presenter.Buttons)
        {
            // Each button's callback captures this local and passes it to Presenter.Press when
            // tapped.
            var actionToRun = b.Action;
            btnRow.Add(UITK.Btn(b.Primary ? "btn sm primary" : "btn sm", T._(b.LabelKey),
                () => Presenter.Press(actionToRun)));
        }
        // Runs after all content is filled, on every change that does not carry Hidden.
        Open();
    }

    void Open()
    {
        // Any close that Hide started on this sheet is cancelled before the on classes are added
        // again.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
    }

    public void Hide()
    {
        if (!built) return;
        // Only animates the sheet out and does not notify the presenter. FinishClose is passed as
        // the completion callback, with 240 passed through to CloseSheet.
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        // Picking returns to Ignore only here, once the close completes.
        root.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// The actionable host: the help-page navigations and the bottom-menu
    /// entries the tooltip buttons lead to.
    /// </summary>
    sealed class TooltipServices : ICurrencyTooltipServices
    {
        /// <summary>
        /// Reported as false in every case.
        /// </summary>
        public bool SiteLinks => false;
        public bool HomeAvailable => HomeScene.Instance != null;

        /// <summary>
        /// These dereference HomeScene.Instance directly; HomeAvailable is the flag that reports
        /// whether it exists.
        /// </summary>
        public bool MarketOpen => HomeScene.Instance.MarketView.gameObject.activeSelf;
        public bool ShopOpen => HomeScene.Instance.ShopView.gameObject.activeSelf;

        /// <summary>
        /// Read from the player on each access, so the presenter sees current values rather than a
        /// snapshot.
        /// </summary>
        public int XpCurrent => PlayerMng.Instance.Player.XPReserve.CurrentXP;
        public int XpMax => PlayerMng.Instance.Player.XPReserve.MaxXP;

        public void Run(TooltipAction action)
        {
            // Actions without a case here run nothing.
            switch (action)
            {
                case TooltipAction.OpenSiteMarket:
                    LinkURL.OpenSitePage("/market/", false);
                    break;
                case TooltipAction.OpenMarket:
                    HomeScene.Instance.OnMarket();
                    break;
                case TooltipAction.OpenSiteShop:
                    LinkURL.OpenSitePage("/shop/", false);
                    break;
                case TooltipAction.OpenShop:
                    HomeScene.Instance.OnShop();
                    break;
                case TooltipAction.CreditsOffers:
                    HomeScene.Instance.ShopView.OnCreditsOffers();
                    break;
            }
        }
    }
}
