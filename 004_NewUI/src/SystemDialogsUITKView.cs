/*
 * Runs a bottom-sheet dialog built with UI Toolkit for system messages: welcome back, a new
 * missions or EFC season, and account deletion. All state and rules live in
 * SystemDialogsPresenter. Awake creates the presenter with a SysHost adapter that reads player and
 * game data, subscribes to its Changed event and picks a platform composition. Start waits for the
 * document root, then the composition's Mount builds the tree, reaching MountRoot, AddScrim and
 * AddSheet through the host interface. Public Show methods forward to the presenter once built,
 * and the presenter's change flags drive OnPresenterChanged to render, refresh, open or close the
 * sheet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens.SystemDialogs;
using UR.Game.Screens;

public class SystemDialogsUITKView : MonoBehaviour, ISystemDialogsUITKViewCompositionHost
{
    /// <summary>
    /// Set by every Awake, so it points at the most recently awakened view.
    /// </summary>
    public static SystemDialogsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;
    private VisualElement root, scrim, sheet;
    /// <summary>
    /// content and btnRow are emptied and refilled for each dialog; delCheck holds the consent row
    /// of the last rendered deletion dialog, which RefreshDeleteYes restyles.
    /// </summary>
    private VisualElement content, btnRow, delCheck;
    TextField delPassword; Label delYesBtn;
    ScrollView body; Label titleLbl;
    /// <summary>
    /// Becomes true only after the composition has mounted, and public entry points return early
    /// until then, so calls made before Start finishes are dropped.
    /// </summary>
    bool built;
    ISystemDialogsUITKViewComposition composition;

    /// <summary>
    /// Explicit interface members let the composition drive the private builders without exposing
    /// them on the component.
    /// </summary>
    void ISystemDialogsUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void ISystemDialogsUITKViewCompositionHost.AddScrim() { AddScrim(); }
    void ISystemDialogsUITKViewCompositionHost.AddSheet() { AddSheet(); }
    SystemDialogsPresenter presenter;
    public SystemDialogsPresenter Presenter { get { return presenter; } }

    void Awake()
    {
        Instance = this;
        presenter = new SystemDialogsPresenter(new SysHost(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() { presenter?.Dispose(); }

    ISystemDialogsUITKViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<ISystemDialogsUITKViewCompositionHost, ISystemDialogsUITKViewComposition>(p, this);
    }

    class SysHost : ISystemDialogsHost
    {
        readonly SystemDialogsUITKView view;
        public SysHost(SystemDialogsUITKView view) { this.view = view; }
        /// <summary>
        /// Yields an empty string when no player is loaded.
        /// </summary>
        public string PlayerName { get { return PlayerMng.Instance.Player == null ? "" : PlayerMng.Instance.Player.Name; } }
        /// <summary>
        /// False when no player is loaded.
        /// </summary>
        public bool HasPassword { get { return PlayerMng.Instance.Player != null && PlayerMng.Instance.Player.IsPasswordSet; } }
        public bool HasEfcVotes { get { return PlayerMng.Instance.HasEFCVotes; } }
        public long MissionSeasonEndTime { get { return GameMng.Instance.ClientParameters.MissionSeasonEndTime; } }
        public long EfcSeasonEndTime { get { return GameMng.Instance.ClientParameters.EfcSeasonEndTime; } }
        public string FormatDate(long unixSeconds)
        {
            // Converts Unix seconds to a UTC date, shifts it to local time and formats it with the
            // current culture's short date pattern ("d"), so a US culture gives month/day/year.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).DateTime.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        }
        public long LastPlayerRefresh { get { return PlayerMng.Instance.LastPlayerFullRefreshTimestamp; } }
        public long Now { get { return AcuteUtils.Timestamp; } }
        /// <summary>
        /// The load is tied to this view's GameObject, and done runs when the player loader's
        /// callback fires.
        /// </summary>
        public void ReloadPlayer(Action done) { PlayerMng.Instance.LoadPlayer(view.gameObject, () => done(), true); }
        public void OpenSitePage(string path) { LinkURL.OpenSitePage(path, false); }
        public void OpenUrl(string url) { LinkURL.OpenURL(url, true); }
        public void ShowEfcVote() { EFCVoteUITKView.Instance.Show(); }
    }

    public void ShowWelcomeBack()
    {
        if (!built) return;
        presenter.ShowWelcomeBack();
    }

    public void ShowNewSeason(bool missions)
    {
        if (!built) return;
        presenter.ShowNewSeason(missions);
    }

    public void ShowDeleteAccount(Action<string, bool> onValidate, Action onCancel)
    {
        if (!built) return;
        presenter.ShowDeleteAccount(onValidate, onCancel);
    }

    /// <summary>
    /// Polls once per frame until the document and its root element exist, then builds exactly
    /// once.
    /// </summary>
    IEnumerator Start()
    {
        while ((document == null) || (document.rootVisualElement == null)) yield return null;
        Build();
    }

    void Build()
    {
        composition.Mount();
        built = true;
    }

    void MountRoot()
    {
        // Clearing first keeps a rebuild from stacking duplicate children.
        root = document.rootVisualElement; root.Clear();
        // The Contains check keeps the theme sheet from being added twice.
        if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
        PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root");
        // While idle the overlay ignores picking so input reaches the UI beneath; Open switches it
        // to Position and FinishClose switches it back.
        root.AddToClassList("gp-root"); root.pickingMode = PickingMode.Ignore;
    }

    void AddScrim()
    {
        // Tapping the dimmed background dismisses through the presenter.
        scrim = UITK.E("scrim"); UITK.OnClick(scrim, presenter.Dismiss); root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet"); sheet.Add(UITK.E("grab"));

        titleLbl = UITK.L("gp-title komik center", "");
        sheet.Add(titleLbl);

        body = new ScrollView(ScrollViewMode.Vertical); body.AddToClassList("sh-body");
        // Scrollbars stay hidden; scrolling comes from the drag helper, and a swipe on the body
        // can dismiss the sheet.
        body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        content = UITK.E("gp-content"); body.Add(content);
        btnRow = UITK.E("gp-btns"); body.Add(btnRow);
        sheet.Add(body); UITK.EnableDragScroll(body);
        UITK.EnableSheetSwipe(body, sheet, presenter.Dismiss);
        root.Add(sheet);
    }

    /// <summary>
    /// Every render method calls this first, so no content or buttons carry over from the previous
    /// dialog.
    /// </summary>
    void Begin(string title)
    {
        titleLbl.text = title;
        content.Clear(); btnRow.Clear();
    }

    /// <summary>
    /// Rich text is enabled so translated strings may carry markup.
    /// </summary>
    Label Seg(string t) { var l = new Label(t) { enableRichText = true }; UITK.AddClasses(l, "gp-content-seg tiny center muted"); return l; }

    void OnPresenterChanged(SysDialogChange c)
    {
        // An Opened change is handled exclusively: the render call returns, so any other flags in
        // the same change are skipped. Each render already builds its buttons, and the deletion
        // render also refreshes the Delete state. Unknown kinds render nothing.
        if ((c & SysDialogChange.Opened) != 0)
        {
            switch (presenter.Kind)
            {
                case SysDialogKind.WelcomeBack: RenderWelcomeBack(); return;
                case SysDialogKind.NewMissionsSeason: RenderNewSeason(true); return;
                case SysDialogKind.NewEfcSeason: RenderNewSeason(false); return;
                case SysDialogKind.DeleteAccount: RenderDeleteAccount(); return;
                default: return;
            }
        }
        // Rebuilds the button row and refocuses its Ok button, or null when the presenter offers
        // no Ok.
        if ((c & SysDialogChange.Buttons) != 0) composition.FocusInitial(RenderButtons());
        if ((c & SysDialogChange.DeleteYes) != 0) RefreshDeleteYes();
        if ((c & SysDialogChange.Closing) != 0) Hide();
    }

    void RenderWelcomeBack()
    {
        Begin(T._("Welcome back {0}!", presenter.PlayerName));
        content.Add(Seg(T._("Good to see you back in Clint City's streets!")));
        // Counts 0 when the card database or its collection is missing, and the collection line
        // appears only for a positive count.
        int n = CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null ? CardsDB.Instance.CollectionCards.Count : 0;
        if (n > 0) content.Add(Seg(T._("Your collection is waiting for you: {0} cards.", n)));
        // My decks sits in its own row; the other three links share a second row.
        content.Add(WrapBtn(LinkBtn(T._("My decks"), SysAction.Decks)));
        var row = UITK.E("dlg-actions"); content.Add(row);
        row.Add(LinkBtn(T._("What's new"), SysAction.Timeline));
        row.Add(LinkBtn(T._("Rules"), SysAction.Rules));
        row.Add(LinkBtn("Discord", SysAction.Discord));
        // Buttons are created before Open so the focus target already exists when the sheet shows.
        Label defElement = RenderButtons();
        Open();
        composition.FocusInitial(defElement);
    }

    void RenderNewSeason(bool missions)
    {
        Begin(missions ? T._("New missions season") : T._("New EFC season"));
        // The composed text contains {0} and is passed through T._ again with SeasonEndDate, which
        // fills the date into the season-end sentence.
        content.Add(Seg(T._(missions ? MissionText() : EFCText(), presenter.SeasonEndDate)));
        Label defElement = RenderButtons();
        Open();
        composition.FocusInitial(defElement);
    }

    Label RenderButtons()
    {
        btnRow.Clear(); Label def = null;
        // Only Discord, EfcVote, EfcInfos and Ok get buttons here; any other action in the list is
        // skipped. Only Ok is styled primary and returned as the default focus.
        foreach (var a in presenter.Buttons)
        {
            // Each click handler captures its own copy of the action.
            SysAction act = a;
            switch (a)
            {
                case SysAction.Discord: btnRow.Add(UITK.Btn("btn sm", "Discord", () => presenter.Act(act))); break;
                case SysAction.EfcVote: btnRow.Add(UITK.Btn("btn sm", T._("EFC vote"), () => presenter.Act(act))); break;
                case SysAction.EfcInfos: btnRow.Add(UITK.Btn("btn sm", T._("Infos"), () => presenter.Act(act))); break;
                case SysAction.Ok: def = UITK.Btn("btn sm primary", T._("Ok"), () => presenter.Act(act)); btnRow.Add(def); break;
            }
        }
        return def;
    }

    static string MissionText()
    {
        return T._("A new season of MISSIONS has started!") + "\n" + T._("Join the community and try to complete as many missions as possible to win phenomenal rewards!") + "\n\n" + T._("The season ends on  {0}.") + "\n" + T._("If you need information or details, join our Discord (or find all the content on the official website)!");
    }

    static string EFCText() { return T._("A new season of EFC has started!") + "\n\n" + T._("The season ends on  {0}.") + "\n" + T._("For more details, check out this page !"); }

    void RenderDeleteAccount()
    {
        Begin(T._("Account deletion"));
        content.Add(Seg(T._("Deleting your account is an irreversible action and purchases made can't be refunded. All your personal data will be deleted from our servers.")));
        // The password field appears only when the presenter asks for it; otherwise delPassword is
        // cleared so focus falls to the consent row.
        if (presenter.HasPasswordField)
        {
            var ps = UITK.E("search gp-input");
            delPassword = new TextField { isPasswordField = true }; delPassword.value = "";
            // The placeholder sits inside the field and ignores picking so clicks reach the input;
            // the callback hides it once text is entered.
            var ph = UITK.L("search-ph", T._("Password")); ph.pickingMode = PickingMode.Ignore; delPassword.Add(ph);
            delPassword.RegisterValueChangedCallback(e =>
            {
                ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
                presenter.SetPassword(e.newValue);
            });
            // Pressing Enter in the field submits the password through the presenter.
            TextFieldSubmit.SubmitOnEnter(delPassword, presenter.SubmitPassword);
            ps.Add(delPassword); content.Add(ps);
        }
        else delPassword = null;

        var row = UITK.E("check-row");
        row.Add(UITK.L("check-box", "\uF00C"));
        row.Add(UITK.L("ck-t", T._("I understand and want to permanently delete my account")));
        // A click anywhere on the row toggles consent; its checked look comes from the "on" class
        // that RefreshDeleteYes sets.
        UITK.OnClick(row, presenter.ToggleConsent);
        delCheck = row;
        content.Add(row);

        btnRow.Add(UITK.Btn("btn sm", T._("No"), presenter.CancelDelete));
        delYesBtn = UITK.Btn("btn sm red", T._("Delete"), presenter.ConfirmDelete);
        delYesBtn.style.backgroundImage = new StyleBackground(UITK.GradientV("#ef4444,#b91c1c"));
        btnRow.Add(delYesBtn);

        // Syncs the Delete button with the presenter before showing, so it starts enabled or
        // disabled correctly.
        RefreshDeleteYes();
        Open();
        composition.FocusInitial(delPassword != null ? (VisualElement)delPassword : row);
    }

    void RefreshDeleteYes()
    {
        // The row mirrors presenter.Consent, and the Delete button follows DeleteYesEnabled, shown
        // at 0.45 opacity while disabled.
        if (delCheck != null) delCheck.EnableInClassList("on", presenter.Consent);
        if (delYesBtn == null) return;
        bool on = presenter.DeleteYesEnabled;
        delYesBtn.SetEnabled(on); delYesBtn.style.opacity = on ? 1f : 0.45f;
    }

    Label LinkBtn(string label, SysAction a) { return UITK.Btn("btn sm", label, () => presenter.Act(a)); }

    VisualElement WrapBtn(VisualElement b) { var r = UITK.E("dlg-actions"); r.Add(b); return r; }

    void Open()
    {
        // Cancels any close still running on the sheet, then lets the overlay take input before
        // the show animation.
        UITK.CancelClose(sheet); root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each opening starts scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // FinishClose runs as the completion callback of the close animation.
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }
}
