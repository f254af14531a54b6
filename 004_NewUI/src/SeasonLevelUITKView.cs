/*
 * Shows a season pass sheet: a summary card with title, time left and the player's season level,
 * followed by the season levels whose rewards can be claimed. Awake builds a presenter around a
 * Host adapter that forwards to MissionsHandler, the reward views, popups and telemetry. Start
 * waits for the UIDocument panel and mounts the platform composition, which reaches MountSheet,
 * MountCountdown and StartRunningTimer through the host interface. The presenter's Changed flags
 * drive everything after that: Card rebuilds the summary, LevelsLoading saves the scroll offset,
 * Levels rebuilds the rows and restores or animates the scroll, and Opened shows the sheet.
 */
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UR;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.SeasonLevel;

// Season summary card + levels list.
public class SeasonLevelUITKView : MonoBehaviour, ISeasonLevelUITKViewCompositionHost
{
    public static SeasonLevelUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root, scrim, sheet, body, levelsHost;
    ScrollView scroll;
    Label titleLbl, timerLbl, levelLbl;
    /// <summary>
    /// Set in Build after composition.Mount returns; Show and Hide ignore calls until then.
    /// </summary>
    bool built;
    /// <summary>
    /// Handles passed by ref to Coroutines.SecureStart, one for the text countdown and one for the
    /// scroll movement.
    /// </summary>
    Coroutine timerCr, scrollCr;
    /// <summary>
    /// Scroll offset captured when levels start reloading and reapplied after the rows are rebuilt,
    /// unless the presenter asks for a target row.
    /// </summary>
    float keptOffset;
    ISeasonLevelUITKViewComposition composition;

    SeasonLevelPresenter presenter;
    void ISeasonLevelUITKViewCompositionHost.MountSheet() { MountSheet(); }
    void ISeasonLevelUITKViewCompositionHost.MountCountdown() { MountCountdown(); }
    void ISeasonLevelUITKViewCompositionHost.StartRunningTimer() { StartRunningTimer(); }

    public SeasonLevelPresenter Presenter { get { return presenter; } }
    /// <summary>
    /// Read again on every use, so the countdown and timer follow whatever season the presenter
    /// currently holds.
    /// </summary>
    MissionSeason season { get { return presenter.Season; } }

    void Awake()
    {
        Instance = this;
        presenter = new SeasonLevelPresenter(new Host());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }
    void OnDestroy()
    {
        if (presenter != null) presenter.Dispose();
    }

    ISeasonLevelUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform platform)
    {
        return UiCompositions.Create<ISeasonLevelUITKViewCompositionHost, ISeasonLevelUITKViewComposition>(platform, this);
    }

    IEnumerator Start()
    {   // wait for the UIDocument panel
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        composition.Mount();
        built = true;
    }

    /// <summary>
    /// Flags are handled in a fixed order. Card runs before Levels so rows go into the new
    /// levelsHost, and LevelsLoading runs before Levels so the old offset is saved first. Open
    /// resets the scroll to zero, but RestoreScroll runs two frames later and sets the final
    /// offset.
    /// </summary>
    void OnPresenterChanged(SeasonLevelChange c)
    {
        if ((c & SeasonLevelChange.Card) != 0) RenderCard();
        // With no scroll view yet the saved offset is 0.
        if ((c & SeasonLevelChange.LevelsLoading) != 0) keptOffset = scroll != null ? scroll.scrollOffset.y : 0;
        if ((c & SeasonLevelChange.Levels) != 0) RenderLevels();
        if ((c & SeasonLevelChange.Opened) != 0) Open();
    }

    void MountSheet()
    {
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null)
            if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root"); root.pickingMode = PickingMode.Ignore;
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var hw = UITK.E();
        hw.style.flexGrow = 1;
        titleLbl = UITK.L("h3", "");
        hw.Add(titleLbl);
        head.Add(hw);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var sc = UITK.SheetScroll();
        sc.style.flexGrow = 1;
        sc.style.minHeight = 0;
        scroll = sc;
        body = UITK.E();
        sc.Add(body);
        sheet.Add(sc);
        UITK.EnableSheetSwipe(sc, sheet, Hide);
        root.Add(sheet);
    }

    public void Show(MissionSeason s, SeasonPlayer sp)
    {
        if (!built) return;
        presenter.Show(s, sp);
    }

    void RenderCard()
    {
        var s = presenter.Season;
        var sp = presenter.SeasonPlayer;
        // A null season shows generic titles, and a null player shows "-" as the level.
        titleLbl.text = s != null ? s.Title : T._("Season");
        body.Clear();

        // season summary card (#season-card)
        var card = UITK.E("season-card");
        var top = UITK.E("sc-top");
        top.Add(UITK.L("sc-badge", T._("SEASON PASS")));
        // A new label is created on every render; composition.MountTimer then chooses how the time
        // left is shown.
        timerLbl = UITK.L("sc-time", "");
        top.Add(timerLbl);
        card.Add(top);
        card.Add(UITK.L("sc-title", s != null ? s.Title : T._("No current season")));
        var lvlRow = UITK.E("sc-lvl");
        levelLbl = UITK.L("lvl-badge", sp != null ? sp.Level.ToString() : "-");
        lvlRow.Add(levelLbl);
        var meta = UITK.E("lvl-meta");
        meta.Add(UITK.L(null, T._("Season level")));
        lvlRow.Add(meta);
        card.Add(lvlRow);
        if (s != null && !string.IsNullOrEmpty(s.Description))
        {
            var lore = UITK.L("sc-lore", s.Description);
            // Normal white space lets a long description wrap.
            lore.style.whiteSpace = WhiteSpace.Normal;
            card.Add(lore);
        }
        body.Add(card);

        body.Add(UITK.L("acc-section komik", T._("Rewards")));
        levelsHost = UITK.E();
        // Placeholder until the Levels change replaces it.
        levelsHost.Add(UITK.L("empty-note muted", "…"));
        body.Add(levelsHost);
        composition.MountTimer();
    }

    void MountCountdown()
    {
        // Hides the text label and inserts a live countdown element just before it. The countdown
        // is added only while the season's end is still in the future.
        timerLbl.style.display = DisplayStyle.None;
        if (season != null && season.EndTimestamp > AcuteUtils.Timestamp)
        {
            // Copied into a local so the countdown closure uses this end time.
            var end = season.EndTimestamp;
            timerLbl.parent.Insert(timerLbl.parent.IndexOf(timerLbl), UITK.Countdown(() => end - AcuteUtils.Timestamp, true, null, null));
        }
    }

    void StartRunningTimer()
    {
        Coroutines.SecureStart(SeasonTimer(), ref timerCr);
    }

    void RenderLevels()
    {
        // Skips rendering when no card has been built yet or the host is no longer on a panel.
        if (levelsHost == null || levelsHost.panel == null) return;
        levelsHost.Clear();
        var levels = presenter.Levels;
        if (levels.Count == 0)
        {
            levelsHost.Add(UITK.L("empty-note muted", T._("No season level.")));
            return;
        }
        VisualElement target = null;
        foreach (var lv in levels)
        {
            var el = LevelRow(lv);
            // The row whose ID equals presenter.ScrollTarget becomes the scroll target; if several
            // match, the last one wins.
            if (lv.ID == presenter.ScrollTarget) target = el;
            levelsHost.Add(el);
        }
        // after a claim: glide to the next reward to claim; otherwise restore position
        if (presenter.Scroll == SeasonScroll.NextClaim)
        {
            if (target != null) Coroutines.SecureStart(ScrollUpToClaim(target), ref scrollCr);
        }
        else Coroutines.SecureStart(RestoreScroll(presenter.Scroll == SeasonScroll.Intro ? target : null, keptOffset), ref scrollCr);
    }

    IEnumerator RestoreScroll(VisualElement target, float fallbackOffset)
    {
        yield return null;
        // Two frames pass so the rebuilt rows have a layout before positions are read.
        yield return null;   // let layout settle after rebuild
        if (scroll == null || scroll.panel == null) yield break;
        // Maximum offset is content height minus viewport height, floored at 0: content 1500 and
        // viewport 600 give 900.
        var max = Mathf.Max(0f, scroll.contentContainer.layout.height - scroll.contentViewport.layout.height);
        float off = fallbackOffset;
        if (target != null && target.panel != null)
            off = target.ChangeCoordinatesTo(scroll.contentContainer, Vector2.zero).y - scroll.contentViewport.layout.height * 0.35f;
        scroll.scrollOffset = new Vector2(0, Mathf.Clamp(off, 0f, max));
    }

    // start at the bottom, then glide up to the claim button, eased
    IEnumerator ScrollUpToClaim(VisualElement target)
    {
        yield return null;
        yield return null;   // layout settle
        if (scroll == null || target.panel == null) yield break;
        var max = Mathf.Max(0f, scroll.contentContainer.layout.height - scroll.contentViewport.layout.height);
        // If the content fits the viewport there is nothing to animate.
        if (max <= 0f) yield break;
        scroll.scrollOffset = new Vector2(0, max);
        var to = Mathf.Clamp(target.ChangeCoordinatesTo(scroll.contentContainer, Vector2.zero).y - scroll.contentViewport.layout.height * 0.35f, 0f, max);
        // If the target clamps to the bottom, the view stays at max without a glide.
        if (to >= max) yield break;
        yield return new WaitForSecondsRealtime(0.35f);   // brief pause so the rise reads
        float t = 0f;
        while (t < 1f)
        {
            if (scroll.panel == null) yield break;
            // Unscaled time makes the glide last 0.9 s whatever the game's timeScale is.
            t += Time.unscaledDeltaTime / 0.9f;   // ease-out-cubic (a touch slower)
            // Ease-out cubic: k = 1 - (1 - t)^3, so at t = 0.5 k is 0.875 and most of the distance
            // is covered early.
            var k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);
            scroll.scrollOffset = new Vector2(0, Mathf.Lerp(max, to, k));
            yield return null;
        }
    }

    VisualElement LevelRow(SeasonLevel level)
    {
        // Claimed rows get the extra "done" class.
        var row = UITK.E("mrow" + (level.Claimed ? " done" : ""));
        var imgContainer = UITK.E("mi");
        imgContainer.Add(UITK.L(null, level.ID.ToString()));
        row.Add(imgContainer);
        var mid = UITK.E();
        mid.style.flexGrow = 1;
        mid.Add(UITK.L("mn", T._("Season level") + " " + level.ID));
        var info = UITK.E("fa-title-row");
        // Three states in priority order: claimed, then not available (locked), otherwise
        // claimable.
        if (level.Claimed)
        {
            info.Add(UITK.L("mdsc", T._("obtained")));
            info.Add(UITK.L("mdsc fa", "\uF058"));
        }
        else if (!level.Available)
        {
            info.Add(UITK.L("mdsc fas", "\uF30D"));
            info.Add(UITK.L("mdsc", " " + T._("Locked")));
        }
        else
        {
            info.Add(UITK.ImgIcon("img-reward-sm", UITK.RewardSprite));
            info.Add(UITK.L("mdsc", T._("Reward available")));
        }
        mid.Add(info);
        row.Add(mid);

        if (level.Claimed) row.Add(UITK.L("chk fa", "\uF058"));
        else if (level.Available)
        {
            var cb = UITK.Btn("btn sm primary", T._("Claim"), null);
            // Stops the click from bubbling to the row, whose handler would call presenter.Click
            // for the same level a second time.
            cb.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); presenter.Click(level); });
            CtaSweep.Register(cb);
            row.Add(cb);
        }
        else row.Add(UITK.L("mtimer fas", "\uF30D"));

        // A click anywhere on the row goes to the presenter, which decides what happens for that
        // level's state.
        UITK.OnClick(row, () => presenter.Click(level));
        return row;
    }

    // countdown text, refreshed every second
    IEnumerator SeasonTimer()
    {
        // Reads the timerLbl field on every pass, so after RenderCard makes a new label the loop
        // updates that label instead.
        while (gameObject.activeSelf && timerLbl != null && timerLbl.panel != null)
        {
            if (season != null && season.EndTimestamp > AcuteUtils.Timestamp)
                timerLbl.text = BradaRio.GetTimerTextFromTimestamp((long)season.EndTimestamp, true, -1, true, true) + " " + T._("left");
            else timerLbl.text = "";
            // A realtime wait keeps the countdown ticking while the game's timeScale is changed.
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    void Open()
    {
        UITK.CancelClose(sheet);   // finish any pending close before reopening so the open transition is clean
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }
    public void Hide() { if (built) UITK.CloseSheet(scrim, sheet, FinishClose, 240); }
    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// Stateless adapter that forwards the presenter's requests to the game's handlers and shared
    /// views.
    /// </summary>
    sealed class Host : ISeasonLevelHost
    {
        public void GetLevels(System.Action<List<SeasonLevel>> done) { MissionsHandler.GetLevels(done); }
        public void ClaimReward(SeasonLevel level, System.Action<List<Reward>> done) { MissionsHandler.ClaimSeasonLevelReward(level, done); }
        public void GetReward(SeasonLevel level, System.Action<List<Reward>, List<string>> done) { MissionsHandler.GetSeasonLevelReward(level, done); }
        public void ShowLightRewards(List<Reward> rewards) { LightRewardsView.Instance.ShowRewards(rewards); }
        public void ShowRewards(List<Reward> rewards, System.Action then) { RewardsView.Instance.ShowRewards(rewards, then, (CardsPack)null, (PromoGauge)null); }
        public void ShowLockedInfo(int levelId, string description) { GenericPopupView.Instance.Show(T._("Season level") + " " + levelId, description, false); }
        public void PromptRating() { SettingsMng.Instance.TryPromptRating(); }
        /// <summary>
        /// Notification icons are refreshed only when the home scene exists and its view is active
        /// and enabled.
        /// </summary>
        public void RefreshHomeIcons() { if (HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled) HomeScene.Instance.HomeView.RefreshNotificationsIcons(); }
        public void ScreenView() { Telemetry.ScreenView("season_view", null); }
    }
}
