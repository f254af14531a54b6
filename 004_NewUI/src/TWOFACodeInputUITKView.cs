/*
 * Shows a modal two-factor code sheet with UI Toolkit as a view over TwoFACodeInputPresenter.
 * Awake creates the presenter with a TwoFAHost adapter, subscribes to Changed and picks a platform
 * composition. Start waits for the document root, and Build styles it, lets the composition mount
 * the scrim and sheet, and creates a paused one-second timer that calls presenter.Tick. Show
 * forwards to the presenter and focuses the input only when the presenter accepts. Change flags
 * then update the input, the send button and visibility, and the timer runs only while the sheet
 * is visible.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.TwoFACodeInput;

public class TWOFACodeInputUITKView : MonoBehaviour, ITWOFACodeInputUITKViewCompositionHost
{
    /// <summary>
    /// Set by every Awake, so it points at the most recently awakened view.
    /// </summary>
    public static TWOFACodeInputUITKView Instance;

    /// <summary>
    /// Becomes true only at the end of Build; before that, public calls and presenter changes are
    /// ignored because the elements do not exist yet.
    /// </summary>
    bool built;
    ITWOFACodeInputUITKViewComposition composition;
    TwoFACodeInputPresenter presenter;
    public TwoFACodeInputPresenter Presenter { get { return presenter; } }

    void ITWOFACodeInputUITKViewCompositionHost.AddScrim() { AddScrim(); }
    void ITWOFACodeInputUITKViewCompositionHost.AddSheet() { AddSheet(); }

    void Awake()
    {
        Instance = this;
        presenter = new TwoFACodeInputPresenter(new TwoFAHost());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() { presenter?.Dispose(); }

    ITWOFACodeInputUITKViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<ITWOFACodeInputUITKViewCompositionHost, ITWOFACodeInputUITKViewComposition>(p, this);
    }

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;
    VisualElement root, scrim, sheet;
    TextField codeInput;
    Label sendBtn;

    class TwoFAHost : ITwoFAHost
    {
        /// <summary>
        /// Reports true both when no player is loaded and when the player has 2FA.
        /// </summary>
        public bool PlayerHas2FA { get { return PlayerMng.Instance.Player == null || PlayerMng.Instance.Player.Has2FA; } }
        public long Now { get { return AcuteUtils.Timestamp; } }
        public void SendCode(string phone, Action<long> cooldownUntil)
        {
            // Both of Send2FACode's callbacks forward their timestamp, so the presenter receives a
            // cooldown end on either outcome.
            PlayerMng.Instance.Send2FACode(delegate (long t) { cooldownUntil(t); }, delegate (long t) { cooldownUntil(t); }, phone);
        }
        public void ShowError(string titleKey, string textKey)
        {
            // Both keys are translated before the generic popup shows them.
            GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), false);
        }
    }

    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    UnityEngine.UIElements.IVisualElementScheduledItem timer;

    void Build()
    {
        // Places this document in the sorting order among other UIDocuments, so the sheet can draw
        // above them.
        document.sortingOrder = 114f;
        root = document.rootVisualElement; root.Clear();
        if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
        PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root");
        // The idle overlay ignores picking; Open and FinishClose toggle it.
        root.AddToClassList("gp-root"); root.pickingMode = PickingMode.Ignore;
        composition.Mount();
        // Ticks the presenter every 1000 ms, paused until the sheet becomes visible.
        timer = root.schedule.Execute(presenter.Tick).Every(1000);
        timer.Pause();
        built = true;
    }

    void AddScrim()
    {
        // Tapping the background cancels, like the Cancel button.
        scrim = UITK.E("scrim"); UITK.OnClick(scrim, presenter.Cancel); root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet"); sheet.Add(UITK.E("grab"));
        sheet.Add(UITK.L("gp-title komik center", T._("Two-factor authentication")));

        var content = UITK.E("gp-content");
        content.Add(Seg(T._("Enter the code you received to confirm this action.")));
        var ps = UITK.E("search gp-input");
        codeInput = new TextField { isPasswordField = false }; codeInput.value = "";
        // The placeholder ignores picking so clicks reach the input, and the callback hides it
        // once text is entered.
        var ph = UITK.L("search-ph", T._("2FA code")); ph.pickingMode = PickingMode.Ignore; codeInput.Add(ph);
        codeInput.RegisterValueChangedCallback(e =>
        {
            ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            presenter.SetInput(e.newValue);
        });
        // Pressing Enter acts like Ok.
        TextFieldSubmit.SubmitOnEnter(codeInput, presenter.Ok);
        ps.Add(codeInput); content.Add(ps);
        sendBtn = UITK.Btn("btn sm dlg-sendcode", T._("Receive a 2FA code"), presenter.SendCode);
        content.Add(sendBtn);
        sheet.Add(content);

        var btnRow = UITK.E("gp-btns"); sheet.Add(btnRow);
        btnRow.Add(UITK.Btn("btn sm", T._("Cancel"), presenter.Cancel));
        btnRow.Add(UITK.Btn("btn sm primary", T._("Ok"), presenter.Ok));

        UITK.MarkSheetModal(sheet);
        root.Add(sheet);
    }

    static Label Seg(string s) { var t = new Label(s) { enableRichText = true }; UITK.AddClasses(t, "gp-content-seg tiny center muted"); return t; }

    public void Show(Action<string> validate, Action onSkip, Action cancel, bool force = false, string phone = "")
    {
        if (!built) return;
        // The input is focused only when the presenter accepts the request.
        if (!presenter.Show(validate, onSkip, cancel, force, phone)) return;
        UINavMng.FocusInitial(codeInput);
    }

    public void Hide()
    {
        if (!built) return;
        presenter.Hide();
    }

    void OnPresenterChanged(TwoFAChange change)
    {
        if (!built) return;
        // Pushes the presenter's input back into the field, for example when the presenter resets
        // it.
        if ((change & TwoFAChange.Input) != 0) codeInput.value = presenter.Input;
        if ((change & TwoFAChange.Send) != 0) RenderSend();
        if ((change & TwoFAChange.Visible) != 0)
        {
            // The timer runs only while the sheet is visible, so the send cooldown text updates
            // once per second during that time.
            if (presenter.Visible) { timer.Resume(); Open(); }
            else { timer.Pause(); UITK.CloseSheet(scrim, sheet, FinishClose, 240); }
        }
    }

    void RenderSend()
    {
        if (sendBtn == null) return;
        sendBtn.SetEnabled(presenter.SendEnabled);
        // While waiting, the label reads "Wait" plus the remaining time until CooldownUntil;
        // otherwise it shows the normal send text.
        sendBtn.text = presenter.SendWaiting ? T._("Wait") + " " + BradaRio.GetTimerTextFromTimestamp(presenter.CooldownUntil, false) : T._("Receive a 2FA code");
    }

    void Open()
    {
        // Cancels a pending close before reopening, then lets the overlay take input.
        UITK.CancelClose(sheet); root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on");
        // Restores pass-through input once the sheet has fully closed.
        root.pickingMode = PickingMode.Ignore;
    }
}
