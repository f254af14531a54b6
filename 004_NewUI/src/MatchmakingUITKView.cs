using System;
using System.Collections;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;   // UiPlatform, UiCompositions
using UR.Game.Screens.Matchmaking;

// "Searching for opponent" top bar while queued for a match.
// :root topbar-root; "mm-clip" sits at safe-top + (fight ? 0 : 54) and holds the bar,
// which slides in from above (translate -100% -> 0). Only the bar blocks clicks.
public class MatchmakingUITKView : MonoBehaviour, IMatchmakingUITKViewCompositionHost {
    public static MatchmakingUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;      // sortingOrder set in code (OrderOverSheets)
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root, clip, bar;
    private VisualElement deckChip;
    private Label modeLbl, timerLbl;
    private Label cancelBtn;
    private IVisualElementScheduledItem timer, hostWatch;
    private const float OrderOverSheets = 250f;
    bool built, shown;
    private IMatchmakingUITKViewComposition composition;

    // The host seat for the platform compositions.
    VisualElement IMatchmakingUITKViewCompositionHost.bar => bar;
    VisualElement IMatchmakingUITKViewCompositionHost.clip => clip;

    // The shared presenter driving this view.
    public MatchmakingPresenter Presenter => presenter;

    void Awake() {
        Instance = this;
        composition = CreateComposition(UiPlatforms.Current());
        presenter = new MatchmakingPresenter(new Host(), composition.Capabilities);
        presenter.Changed += OnPresenterChanged;
    }
    void OnDestroy() => presenter?.Dispose();

    private IMatchmakingUITKViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<IMatchmakingUITKViewCompositionHost, IMatchmakingUITKViewComposition>(p, this);
    private void OnPresenterChanged(MatchmakingChange c) {
        if ((c & MatchmakingChange.Open) != 0) {
            Open();
        }
        if ((c & MatchmakingChange.Ticking) != 0) {
            if (presenter.TimerRunning) timer.Resume(); else timer.Pause();
        }
        if ((c & MatchmakingChange.Mode) != 0) {
            // The mode text is translated only when the presenter marks it as a key; otherwise it
            // is shown as given.
            modeLbl.text = T._(MatchmakingPresenter.SearchingInKey,
                               presenter.ModeIsKey ? T._(presenter.ModeText) : presenter.ModeText);
        }
        if ((c & MatchmakingChange.DeckChip) != 0) {
            deckChip.SetEnabled(presenter.DeckEnabled);
        }
        if ((c & MatchmakingChange.Timer) != 0) {
            // The estimate is appended only when a real elapsed time is shown and an estimate
            // exists.
            timerLbl.text = presenter.TimerText +
                            (presenter.TimerText != "--:--" && presenter.EstimateText.Length > 0 ? $"  ({presenter.EstimateText} {T._(MatchmakingPresenter.EstimatedKey)})" : "");
        }
        if ((c & MatchmakingChange.Close) != 0) {
            Close();
        }
    }

    IEnumerator Start() {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build() {
        document.sortingOrder = OrderOverSheets;
        root = document.rootVisualElement;
        // Clearing makes Build start from an empty root and not stack a second bar.
        root.Clear();
        if (themeStyleSheet) {
            if (!root.styleSheets.Contains(themeStyleSheet)) {
                root.styleSheets.Add(themeStyleSheet);
            }
        }
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root");
        root.pickingMode = PickingMode.Ignore;

        clip = UITK.E("mm-clip");
        clip.pickingMode = PickingMode.Ignore;
        bar = UITK.E("mm-bar");
        bar.pickingMode = PickingMode.Position;

        var grip = DragHandleManipulator.CreateHandle("mm-bar-grip");
        bar.Add(grip);
        var info = UITK.E("mm-bar-info");
        modeLbl = UITK.L("mm-bar-mode", ""); info.Add(modeLbl);
        timerLbl = UITK.L("mm-bar-time komik", "00:00"); info.Add(timerLbl);
        bar.Add(info);
        deckChip = UITK.E("chip mm-bar-chip");
        deckChip.Add(UITK.L("chip-lbl chip-glyph fa", "\uE4DF")); deckChip.Add(UITK.L("chip-lbl", T._("Deck")));
        // The click callback fires even when the chip is disabled by style, so enabledSelf is
        // checked again.
        deckChip.RegisterCallback<ClickEvent>(_ => { if (deckChip.enabledSelf) DeckInMatchmakingUITKView.Instance.Show(); });
        bar.Add(deckChip);
        cancelBtn = UITK.Btn("btn sm red mm-bar-cancel", T._("Cancel"), OnCancel);
        bar.Add(cancelBtn);

        clip.Add(bar);
        root.Add(clip);

        grip.AddManipulator(new DragHandleManipulator(clip, "matchmaking-bar"));

        composition.Decorate();

        // Both schedules start paused; the presenter resumes the timer, and Open resumes the host
        // watcher.
        timer = root.schedule.Execute(presenter.Tick).Every(1000); timer.Pause();
        hostWatch = root.schedule.Execute(WatchHost).Every(200); hostWatch.Pause();

        built = true;
        // Close runs with shown false, so it only culls the clip and leaves no slide-out pending.
        Close();
    }

    // ---------------------- Public API ----------------------

    /// <summary>Passes the raw queue status to the presenter.</summary>
    public void SetMatchmaking(string rawInfos) {
        // Calls before Build finishes are dropped, not queued, since labels and schedules do not
        // exist yet.
        if (!built) return;
        presenter.SetMatchmaking(rawInfos);
    }

    /// <summary>Re-show the last status.</summary>
    public void ShowMatchmakingView() {
        if (!built) return;
        presenter.ShowView();
    }

    /// <summary>Close the bar.</summary>
    public void HideMatchmakingView() {
        if (!built) return;
        presenter.HideView();
    }

    /// <summary>Show the bar in its canceling state.</summary>
    public void ShowAsCancelingMM() {
        if (!built) return;
        presenter.ShowAsCanceling();
    }

    void OnCancel() {
        presenter.Cancel();
    }

    // ---------------------- Fight-panel aware ----------------------

    /// <summary>
    /// Re-evaluates which panel hosts the bar and re-places it while shown.
    /// </summary>
    public void RefreshHost() {
        if (!built) return;
        SyncHost();
        if (shown) PlaceClip();
    }

    // No target panel = document keeps its own PanelSettings (app panel); otherwise re-point
    // it at the fight HUD / open sheet while shown there.
    void SyncHost() {
        PanelSettings fight = null;
        bool fightHud = false;
        // Only a shown bar may join another panel; when hidden, SyncHost always falls through to
        // restoring the app panel.
        if (shown && composition.JoinsFightPanel) {
            var hud = CombatHUDUITKView.Instance;
            var hudDoc = hud != null && hud.isActiveAndEnabled ? hud.Document : null;
            if (hudDoc != null && hudDoc.panelSettings != null) {
                fight = hudDoc.panelSettings;
                fightHud = true;
            }
        }
        if (fight == null && shown) {
            var sheet = MessagingView.OpenSheetDocument;
            if (sheet != null && sheet.panelSettings != null) fight = sheet.panelSettings;   // fall back to the open sheet panel
        }
        var appPS = appPanel != null ? appPanel : document.panelSettings;
        // If the chosen panel is the app panel itself, treat it as no override so appPanel is
        // never captured as equal to the target and later restored wrongly.
        if (fight == appPS) fight = null;
        inFightPanel = fightHud && fight != null;
        if (fight != null) {
            // capture the app panel once, before the first override
            if (document.panelSettings == fight) return;   // already there
            // appPanel is captured only on the first override; a second override (hud to sheet)
            // must not overwrite it with the fight panel, or closing would never return to the app
            // panel.
            if (appPanel == null) appPanel = document.panelSettings;
            document.panelSettings = fight;
        }
        else if (appPanel != null) {
            document.panelSettings = appPanel;
            appPanel = null;
        }
    }

    PanelSettings appPanel;
    bool inFightPanel;

    bool InFightPanel => inFightPanel;

    // Change-detect the host while shown. Poll keeps it following fight open/close.
    void WatchHost() {
        if (!shown) return;
        var before = document.panelSettings;
        SyncHost();
        // Re-placing only on an actual panel change keeps the 200 ms poll from rewriting the style
        // every tick.
        if (document.panelSettings != before) PlaceClip();
    }

    // ---------------------- Internal ----------------------

    void PlaceClip() {
        UITK.GetSafeArea(root, out float t, out float b);
        // The clip sits 54 px below the safe top on the app panel to clear its header, and at the
        // safe top itself on the fight HUD, e.g. safe top 20 gives 74 or 20.
        clip.style.top = (InFightPanel ? 0 : 54f) + t;
    }

    void Open() {
        bool was = shown;
        shown = true;
        presenter.SetShown(true);
        // SyncHost reads shown, so it must run after shown is set or the bar would stay on the app
        // panel.
        SyncHost();   // host depends on shown; clip top switches between app/fight panel seats
        PlaceClip();
        hostWatch.Resume();   // change-detect host while shown (poll, not a tween)
        // A repeated Open still re-syncs the host and placement but does not restart the slide-in.
        if (was) return;               // already open (e.g. update text only) -> don't replay slide-in

        clip.style.display = DisplayStyle.Flex;  // un-cull the clip before the slide-in
        bar.style.translate = new StyleTranslate(new Translate(0, Length.Percent(-100f)));  // start hidden above the clip
        // Setting the on-screen translate in the same frame as the -100% start would let the style
        // resolve straight to 0 with no transition; deferring 16 ms lets the hidden start be
        // applied first so the slide-in animates.
        UITK.Once(bar, () => bar.style.translate = new StyleTranslate(new Translate(0, 0)), 16);  // next frame -> transition runs
    }
    void Close() {
        // Closing an already hidden bar still culls the clip and pauses the watcher; Build relies
        // on this to start hidden without a slide-out.
        if (!shown) { ClipOff(); return; }
        shown = false;
        presenter.SetShown(false);
        bar.style.translate = new StyleTranslate(new Translate(0, Length.Percent(-100f)));  // slide back out, then hide clip
        // The guard matters because Open may run during the 200 ms out-tween; without it the clip
        // would be culled under a freshly reopened bar.
        UITK.Once(bar, () => { if (!shown) ClipOff(); }, 200);  // after the out-tween
    }
    void ClipOff() {
        bar.style.translate = new StyleTranslate(new Translate(0, Length.Percent(-100f)));  // reset for next slide-in
        clip.style.display = DisplayStyle.None;
        hostWatch.Pause();
        // With shown now false this returns the document to the app panel.
        SyncHost();
    }

    // -------- Presenter Host + the shared state machine --------

    private MatchmakingPresenter presenter;

    /// <summary>The view's seat into the shared state machine: pure
    /// translations onto MatchmakingMng and StatusHandler.</summary>
    private sealed class Host : IMatchmakingHost {
        public void SetInQueue(bool inQueue) => MatchmakingMng.Instance.SetInQueue(inQueue);
        public bool InQueue => MatchmakingMng.Instance.InQueue;
        public void StopMatchmaking() => MatchmakingMng.Instance.StopMatchmaking();
        public string ModeName(int gamemodeID) => ModesConfig.GetModeName(gamemodeID);
        public bool IsTeamDraft(int gamemodeID) => gamemodeID == ModesConfig.TEAM_DRAFT;
        /// <summary>
        /// Wall-clock Unix seconds in UTC, used by the presenter as its time base.
        /// </summary>
        public long Now => new DateTimeOffset(System.DateTime.UtcNow).ToUnixTimeSeconds();
        public void ShowNoChallenger() => GenericPopupView.Instance.Show(T._("Oh no!"), T._("No challenger has been found, please try again!"), false);
        /// <summary>
        /// True only when the battle manager exists and holds no current battle.
        /// </summary>
        public bool OutOfBattle => BattleMng.Instance != null && BattleMng.Instance.CurrentBattle == null;
        public void RefreshStatus() => StatusHandler.GetStatusNow();
    }
}
