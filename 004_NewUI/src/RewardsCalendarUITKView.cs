/*
 * Shows the daily rewards calendar as a bottom-sheet overlay whose days, tile states and claim
 * flow come from the presenter. Awake wires the presenter to CalendarServices and picks a platform
 * composition, which Start mounts once the UIDocument root exists and which reaches MountSheet and
 * the sheet through the host interface. Each Changed event carries flags: Opened opens the sheet
 * with a placeholder and background, and Days rebuilds the tile grid. Tile taps go back to the
 * presenter, and CalendarServices connects it to game managers, reward views and the calendar
 * handler.
 */
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.RewardsCalendar;

// Daily rewards calendar (advent) — UI Toolkit sheet overlay. The day grid + claim logic
// come from the shared RewardsCalendarPresenter; this view only handles presentation.
[DefaultExecutionOrder(-800)]
public class RewardsCalendarUITKView : MonoBehaviour, IRewardsCalendarUITKViewCompositionHost {

    public static RewardsCalendarUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    /// <summary>
    /// body is the only part refilled after mounting: a placeholder on open, then the day grid or
    /// an empty note, while thumb mirrors the sheet background in the header.
    /// </summary>
    VisualElement root, scrim, sheet, body, thumb;
    ScrollView scroll;
    bool built;

    RewardsCalendarPresenter presenter;
    IRewardsCalendarUITKViewComposition composition;

    void IRewardsCalendarUITKViewCompositionHost.MountSheet() { MountSheet(); }
    VisualElement IRewardsCalendarUITKViewCompositionHost.Sheet { get { return sheet; } }

    public RewardsCalendarPresenter Presenter { get { return presenter; } }

    void Awake() {
        Instance = this;
        presenter = new RewardsCalendarPresenter(new CalendarServices());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() {
        if (presenter != null) presenter.Dispose();
    }

    IRewardsCalendarUITKViewComposition CreateComposition(UiPlatform p) {
        return UR.Game.Screens.UiCompositions.Create<IRewardsCalendarUITKViewCompositionHost, IRewardsCalendarUITKViewComposition>(p, this);
    }

    System.Collections.IEnumerator Start() {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    void MountSheet() {
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        thumb = UITK.E("cal-thumb");
        head.Add(thumb);
        var titles = UITK.E("cal-head-t");
        titles.style.flexGrow = 1;
        titles.Add(UITK.L("h3 cal-title", T._("Rewards calendar")));
        titles.Add(UITK.L("sub cal-sub", T._("Claim your daily rewards")));
        titles.Add(UITK.L("sub cal-sub-gift", T._("Collect your daily gift")));
        head.Add(titles);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var s = UITK.SheetScroll();
        // flexGrow 1 with minHeight 0 lets the scroll view shrink to the space under the header
        // and scroll, rather than grow to its content's height.
        s.style.flexGrow = 1;
        s.style.minHeight = 0;
        scroll = s;
        body = UITK.E();
        s.Add(body);
        sheet.Add(s);
        UITK.EnableSheetSwipe(s, sheet, Hide);
        root.Add(sheet);
        built = true;
    }

    // ----- presentation -----
    public void Show() {
        if (!built) return;
        presenter.Show();
    }

    void OnPresenterChanged(CalendarChange change) {
        // Both flags can come in one change, and Opened runs first so its placeholder is replaced
        // by the grid in the same call.
        if ((change & CalendarChange.Opened) != 0) ShowOpened();
        if ((change & CalendarChange.Days) != 0) RenderDays();
    }

    void ShowOpened() {
        body.Clear();
        body.Add(UITK.L("empty-note muted", "…"));
        Open();
        var url = presenter.BackgroundUrl;
        var fallback = Resources.Load<Texture2D>("UITK/advent-calendar-bg-dark");
        // Each open resets to the bundled fallback and drops the remote class, so an earlier
        // remote image is not kept. With no fallback, StyleKeyword.Null clears the image.
        sheet.RemoveFromClassList("cal-bg-remote");
        sheet.style.backgroundImage = fallback != null ? new StyleBackground(fallback) : (StyleBackground)StyleKeyword.Null;
        thumb.style.backgroundImage = sheet.style.backgroundImage;
        sheet.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        if (!string.IsNullOrEmpty(url)) {
            // The load is asynchronous. On success it replaces both backgrounds and adds the
            // remote class back, and a null or non-Texture2D result leaves the fallback in place.
            TextureAPI.LoadTexture(gameObject, url, tex => {
                Texture2D t = tex as Texture2D;
                if (t == null || sheet == null) return;
                sheet.style.backgroundImage = new StyleBackground(t);
                thumb.style.backgroundImage = new StyleBackground(t);
                sheet.AddToClassList("cal-bg-remote");
            });
        }
    }

    void RenderDays() {
        body.Clear();
        var grid = UITK.E("cal-grid");
        // With no days the empty note is shown, and the grid built above is never added.
        if (presenter.Days.Count == 0) { body.Add(UITK.L("empty-note muted", T._("No reward available."))); return; }
        foreach (var d in presenter.Days) grid.Add(DayTile(d));
        body.Add(grid);
    }

    VisualElement DayTile(RewardsCalendarDay day) {
        // The presenter's state string becomes an extra USS class, so each state's look is set in
        // the stylesheet.
        string state = RewardsCalendarPresenter.State(day);
        var t = UITK.E("cal-day " + state);
        t.Add(UITK.L("cal-day-n komik", day.ID));
        t.Add(UITK.L("cal-day-num comics", DayOfMonth(day.ID)));
        t.Add(UITK.L("cal-day-ic", day.Claimed ? "\uF058" : (day.Available ? "\uF06B" : "\uF30D")));  // circle-check / gift / lock
        // The lambda captures this tile's day, so the presenter receives exactly the tapped day.
        UITK.OnClick(t, () => presenter.Tap(day));
        return t;
    }

    // Day number shown big in the tile: the number after the day id's last '-' (2026-05 -> 5).
    static string DayOfMonth(string id) {
        // Null or empty gives an empty label. "05-07" gives "7" because parsing drops the leading
        // zero, and an id with no '-', a trailing '-', or a non-numeric tail such as "day-x" is
        // shown whole.
        if (string.IsNullOrEmpty(id)) return "";
        int i = id.LastIndexOf('-');
        return (i >= 0 && int.TryParse(id.Substring(i + 1), out int d)) ? d.ToString() : id;
    }

    void Open() {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide() {
        if (!built) return;
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose() {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // ------------------------------------------------------------------ services

    sealed class CalendarServices : IRewardsCalendarServices {
        public string BackgroundUrl {
            get {
                // Null when the game manager or its client parameters are missing, which makes
                // ShowOpened skip the remote load.
                return GameMng.Instance != null && GameMng.Instance.ClientParameters != null
                    ? GameMng.Instance.ClientParameters.AdventCalendarBackgroundURL
                    : null;
            }
        }
        public void SetHasUnclaimed(bool value) { PlayerMng.Instance.HasAdventUnclaimedRewards = value; }

        /// <summary>
        /// Forwards to RewardsCalendarHandler, passing the presenter's callback through unchanged,
        /// as Claim does below.
        /// </summary>
        public void GetCalendar(System.Action<List<RewardsCalendarDay>> done) {
            RewardsCalendarHandler.GetCalendar(done);
        }
        public void RefreshHomeNotification() {
            // The home notification is refreshed only when the home scene exists and its view is
            // active and enabled.
            if (HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled) HomeScene.Instance.HomeView.RefreshAdventCalendarNotification();
        }
        public void ShowClaimedRewards(List<Reward> rewards) {
            LightRewardsView.Instance.ShowRewards(rewards);
        }
        public void Claim(RewardsCalendarDay day, System.Action<List<Reward>> done) {
            RewardsCalendarHandler.ClaimRewards(day, done);
        }
        public void ShowNewRewards(List<Reward> rewards) {
            RewardsView.Instance.ShowRewards(rewards, null, null, null);
        }
    }
}
