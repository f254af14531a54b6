/*
 * Runs the club browser screen on a UI Toolkit document, turning the state of a
 * ClubBrowserPresenter into sheets, rows and chips. Awake creates the presenter with two adapters:
 * ClubBrowserData, which fetches pages from the game managers, and ClubBrowserNavigation, which
 * opens other screens. Awake also subscribes to the presenter's events and picks a platform
 * composition. Start waits for the document root and then calls Build, which hands control to
 * composition.Mount; the composition can call back into MountRoot, the four Add...Sheet builders
 * and the rank-row builders through the host interface. After that, the presenter's Changed flags
 * choose what to redraw, SheetToggled slides single sheets in or out, and Hidden closes them all.
 * Rows feed taps back into the presenter.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.ClubBrowser;

public class ClubBrowserUITKView : MonoBehaviour, IClubBrowserUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so it points at whichever instance woke last.
    /// </summary>
    public static ClubBrowserUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    /// <summary>
    /// Filled by MountRoot and AddMainSheet. body and scroll end up as the same ScrollView.
    /// </summary>
    private VisualElement root, scrim, sheet, body, filterRow;
    private VisualElement createSheet, createBody;
    private VisualElement warSheet, warBody;
    private VisualElement faceOffsSheet, faceOffsBody;
    private ScrollView scroll;
    private Label sortChip, orderChip;
    /// <summary>
    /// Filled by Tab(). It is used to move the "act" class, to show or hide the Ranking chip, and
    /// to give Show its first focus target.
    /// </summary>
    private readonly Dictionary<ClubTab, VisualElement> tabChips = new Dictionary<ClubTab, VisualElement>();
    /// <summary>
    /// Transform of the "ClubBrowserLoaders" child created in Build.
    /// </summary>
    private Transform loadersParent;
    /// <summary>
    /// Set only at the end of Build. Until then, every public method and presenter handler returns
    /// early, because the elements they touch do not exist yet.
    /// </summary>
    private bool built;

    // Championship countdown labels, refreshed by a 1 Hz timer
    private Label foTeaserCountdown, foSheetCountdown;
    /// <summary>
    /// Created paused in Build. OnPresenterChanged resumes or pauses it when a Countdown change
    /// arrives.
    /// </summary>
    private IVisualElementScheduledItem foTimer;

    /// <summary>
    /// Replaced with new fields on every RenderCreateForm.
    /// </summary>
    private TextField createNameField, createDescField;

    // The screen logic lives in ClubBrowserPresenter; this view wires it to the UI Toolkit elements and compositions.
    private ClubBrowserPresenter presenter;
    /// <summary>
    /// Chosen once in Awake from the current platform. It mounts the sheets and builds the ranking
    /// rows in RenderRanking.
    /// </summary>
    private IClubBrowserUITKViewComposition composition;

    /// <summary>
    /// These explicit interface members forward to private methods, so the composition can reach
    /// the builders through the host interface while other callers cannot.
    /// </summary>
    void IClubBrowserUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void IClubBrowserUITKViewCompositionHost.AddMainSheet() { AddMainSheet(); }
    void IClubBrowserUITKViewCompositionHost.AddCreateSheet() { AddCreateSheet(); }
    void IClubBrowserUITKViewCompositionHost.AddWarSheet() { AddWarSheet(); }
    void IClubBrowserUITKViewCompositionHost.AddFaceOffsSheet() { AddFaceOffsSheet(); }
    VisualElement IClubBrowserUITKViewCompositionHost.AppMeRankRow(PlayerRankingData d) { return AppMeRankRow(d); }
    VisualElement IClubBrowserUITKViewCompositionHost.AppRankRow(RankedPlayer rp, bool me) { return AppRankRow(rp, me); }
    VisualElement IClubBrowserUITKViewCompositionHost.SiteMeRankRow(PlayerRankingData d) { return SiteMeRankRow(d); }
    VisualElement IClubBrowserUITKViewCompositionHost.SiteRankRow(RankedPlayer rp, bool me) { return SiteRankRow(rp, me); }

    public ClubBrowserPresenter Presenter => presenter;

    // ===================== LIFECYCLE =====================

    private void Awake()
    {
        // Order matters: the presenter and composition must exist before Start runs Build, which
        // calls composition.Mount and wires presenter callbacks into the elements.
        Instance = this;
        presenter = new ClubBrowserPresenter(new ClubBrowserData(this), new ClubBrowserNavigation());
        presenter.Changed += OnPresenterChanged;
        presenter.SheetToggled += OnSheetToggled;
        presenter.Hidden += OnHidden;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }

    private void OnDestroy()
    {
        // The null-conditional keeps OnDestroy from throwing if the presenter was never assigned.
        presenter?.Dispose();
    }

    private IClubBrowserUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        // The composition factory gets the platform and this view as host; the type arguments pick
        // the host and composition interfaces.
        return UR.Game.Screens.UiCompositions.Create<IClubBrowserUITKViewCompositionHost, IClubBrowserUITKViewComposition>(p, this);
    }

    /// <summary>
    /// Polls once per frame until the UIDocument is assigned and has a root. If it never is, Build
    /// never runs and built stays false.
    /// </summary>
    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    private void Build()
    {
        // root must be set before Mount, because the composition's mounting path goes through
        // MountRoot, which clears and decorates root.
        root = document.rootVisualElement;
        composition.Mount();
        var loaders = new GameObject("ClubBrowserLoaders", typeof(RectTransform));
        loaders.transform.SetParent(transform, false);
        loadersParent = loaders.transform;
        // The countdown tick is scheduled every 1000 on the root's scheduler and paused straight
        // away; it only runs while the presenter reports the countdown as running.
        foTimer = root.schedule.Execute(TickFaceOffsCountdown).Every(1000);
        foTimer.Pause();
        built = true;
    }

    // ===================== BUILD =====================

    private void MountRoot()
    {
        // Clearing root drops anything already in the document. The Contains check keeps a
        // repeated mount from adding the theme sheet twice.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // With Ignore, an empty root lets input pass through while no sheet is open.
        // OnSheetToggled switches it to Position when a sheet rises, and the close callbacks
        // switch it back.
        root.pickingMode = PickingMode.Ignore;
        scrim = NewUI.UITK.E("scrim");
        // Tapping the dimmed backdrop asks the presenter to close only the topmost sheet.
        NewUI.UITK.OnClick(scrim, presenter.CloseTop);
        root.Add(scrim);
    }

    private void AddMainSheet()
    {
        sheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E(null); titles.style.flexGrow = 1f;
        titles.Add(NewUI.UITK.L("h3", T._("Clubs")));
        titles.Add(NewUI.UITK.L("sub", T._("Clubs · Wars · Ranking")));
        head.Add(titles);
        // Closing the main sheet hides the whole browser, while the other sheets' close buttons
        // close only their own sheet.
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);

        var tabs = NewUI.UITK.E("chat-tabs msg-tabs");
        tabs.Add(Tab(ClubTab.Clubs, T._("Clubs")));
        tabs.Add(Tab(ClubTab.Wars, T._("Wars")));
        tabs.Add(Tab(ClubTab.Ranking, T._("Ranking"), NewUI.UITK.CrownSprite));
        // The Ranking chip starts hidden. It appears when a RankingTab change arrives with
        // RankingTabVisible true.
        tabChips[ClubTab.Ranking].style.display = DisplayStyle.None;
        sheet.Add(tabs);

        filterRow = NewUI.UITK.E("rk-selrow");
        // Both chips start with a dash, which RenderFilterChips replaces at once. Tapping a chip
        // cycles the presenter's sort or order, which comes back as a Filters change.
        sortChip = NewUI.UITK.Btn("chip clan-chip", "—", presenter.CycleSort);
        orderChip = NewUI.UITK.Btn("chip clan-chip", "—", presenter.CycleOrder);
        filterRow.Add(sortChip);
        filterRow.Add(orderChip);
        RenderFilterChips();
        sheet.Add(filterRow);

        var sv = NewUI.UITK.SheetScroll(null);
        sv.style.flexGrow = 1f;
        sv.style.minHeight = 0f;
        scroll = sv;
        // Two aliases of the same ScrollView: body is cleared and refilled by the renderers,
        // scroll supplies offsets and layout to MaybeAutoLoad.
        body = sv;
        // Every scrollbar movement re-checks whether the next page should be requested.
        sv.verticalScroller.valueChanged += _ => MaybeAutoLoad();
        // Swiping the main sheet away calls Hide, like its close button.
        NewUI.UITK.EnableSheetSwipe(sv, sheet, Hide);
        sheet.Add(sv);
        root.Add(sheet);
    }

    private void AddCreateSheet()
    {
        createSheet = NewUI.UITK.E("sheet gp-sheet");
        createSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E(null); titles.style.flexGrow = 1f;
        titles.Add(NewUI.UITK.L("h3", T._("Create a club")));
        titles.Add(NewUI.UITK.L("sub", T._("Found your own club")));
        head.Add(titles);
        // The close button and swipe both close just the Create sheet through presenter.Close,
        // leaving any sheet below it open.
        head.Add(NewUI.UITK.CloseBtn(() => presenter.Close(ClubSheet.Create)));
        createSheet.Add(head);
        var sv = NewUI.UITK.SheetScroll(null);
        sv.style.flexGrow = 1f;
        sv.style.minHeight = 0f;
        createBody = sv;
        NewUI.UITK.EnableSheetSwipe(sv, createSheet, () => presenter.Close(ClubSheet.Create));
        createSheet.Add(sv);
        root.Add(createSheet);
    }

    private void AddWarSheet()
    {
        warSheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        warSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E(null); titles.style.flexGrow = 1f;
        titles.Add(NewUI.UITK.L("h3", T._("Club war")));
        head.Add(titles);
        // The war sheet closes only itself, matching the swipe gesture set up below.
        head.Add(NewUI.UITK.CloseBtn(() => presenter.Close(ClubSheet.War)));
        warSheet.Add(head);
        var sv = NewUI.UITK.SheetScroll(null);
        sv.style.flexGrow = 1f;
        sv.style.minHeight = 0f;
        warBody = sv;
        NewUI.UITK.EnableSheetSwipe(sv, warSheet, () => presenter.Close(ClubSheet.War));
        warSheet.Add(sv);
        root.Add(warSheet);
    }

    private void AddFaceOffsSheet()
    {
        faceOffsSheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        faceOffsSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E(null); titles.style.flexGrow = 1f;
        // The crown icon and title share one row, with the subtitle underneath.
        var titleRow = NewUI.UITK.E("fa-title-row");
        titleRow.Add(NewUI.UITK.ImgIcon("img-title", NewUI.UITK.CrownSprite));
        titleRow.Add(NewUI.UITK.L("h3", T._("Clubs Championship")));
        titles.Add(titleRow);
        titles.Add(NewUI.UITK.L("sub", T._("Face-offs")));
        head.Add(titles);
        head.Add(NewUI.UITK.CloseBtn(() => presenter.Close(ClubSheet.FaceOffs)));
        faceOffsSheet.Add(head);
        var sv = NewUI.UITK.SheetScroll(null);
        sv.style.flexGrow = 1f;
        sv.style.minHeight = 0f;
        faceOffsBody = sv;
        NewUI.UITK.EnableSheetSwipe(sv, faceOffsSheet, () => presenter.Close(ClubSheet.FaceOffs));
        faceOffsSheet.Add(sv);
        root.Add(faceOffsSheet);
    }

    private VisualElement Tab(ClubTab key, string label, Sprite icon = null)
    {
        // The chip starts active when its key is already the presenter's tab; later switches move
        // "act" in OnPresenterChanged.
        var chip = NewUI.UITK.E(key == presenter.Tab ? "chip act" : "chip");
        // flexShrink 0 and NoWrap keep each chip at its full label width instead of squeezing in
        // the tab row.
        chip.style.flexShrink = 0f;
        if (icon != null) chip.Add(NewUI.UITK.ImgIcon("chip-img", icon));
        var lbl = NewUI.UITK.L("chip-lbl", label);
        lbl.style.whiteSpace = WhiteSpace.NoWrap;
        chip.Add(lbl);
        NewUI.UITK.OnClick(chip, () => presenter.SelectTab(key));
        // Registers the chip under its key, replacing any chip stored there by an earlier mount.
        tabChips[key] = chip;
        return chip;
    }

    // ===================== PUBLIC API =====================

    public void Show()
    {
        // Does nothing before Build. Focus goes to the Clubs chip, or null when that chip was
        // never created.
        if (!built) return;
        presenter.Show();
        NewUI.UINavMng.FocusInitial(tabChips.TryGetValue(ClubTab.Clubs, out var c) ? c : null);
    }
    /// <summary>
    /// A null war is ignored, as is any call before Build.
    /// </summary>
    public void ShowWar(ClubWar w) { if (!built || w == null) return; presenter.ShowWar(w); }
    public void ShowFaceOffs() { if (!built) return; presenter.ShowFaceOffs(); }
    public void RefreshWarIfOpen() { if (!built) return; presenter.RefreshWarIfOpen(); }
    public void Hide() { if (!built) return; presenter.Hide(); }

    // ===================== PRESENTER EVENTS =====================

    private void OnPresenterChanged(ClubBrowserChange c)
    {
        if (!built) return;
        // Changed carries a flag set, and each set bit redraws one part. Tab is handled first so
        // its loading row is in place before a Body redraw. Example: Tab|Body moves "act", shows
        // the filter row only for Clubs, puts "…" in the body and resets the scroll, and then
        // RenderBody replaces the "…" unless Placeholder is true.
        if ((c & ClubBrowserChange.Tab) != 0)
        {
            foreach (var kv in tabChips) kv.Value.EnableInClassList("act", kv.Key == presenter.Tab);
            filterRow.style.display = presenter.Tab == ClubTab.Clubs ? DisplayStyle.Flex : DisplayStyle.None;
            body.Clear(); body.Add(Loading());
            // Resets to the top so a new tab does not open at the old tab's scroll position.
            scroll.scrollOffset = Vector2.zero;
        }
        if ((c & ClubBrowserChange.Filters) != 0) RenderFilterChips();
        if ((c & ClubBrowserChange.RankingTab) != 0)
            tabChips[ClubTab.Ranking].style.display = presenter.RankingTabVisible ? DisplayStyle.Flex : DisplayStyle.None;
        // While the presenter reports Placeholder, the body keeps its loading row instead of being
        // re-rendered.
        if ((c & ClubBrowserChange.Body) != 0 && !presenter.Placeholder) RenderBody();
        if ((c & ClubBrowserChange.War) != 0) RenderWarDetail(presenter.ShownWar);
        if ((c & ClubBrowserChange.FaceOffs) != 0) RenderFaceOffs();
        if ((c & ClubBrowserChange.CreateForm) != 0) RenderCreateForm();
        if ((c & ClubBrowserChange.Countdown) != 0)
        {
            if (presenter.CountdownRunning) foTimer.Resume(); else foTimer.Pause();
        }
    }

    /// <summary>
    /// Main, and any value not listed, maps to the main sheet.
    /// </summary>
    private VisualElement SheetOf(ClubSheet s)
    {
        switch (s) { case ClubSheet.Create: return createSheet; case ClubSheet.War: return warSheet; case ClubSheet.FaceOffs: return faceOffsSheet; }
        return sheet;
    }

    private void OnSheetToggled(ClubSheet which, bool up)
    {
        if (!built) return;
        var s = SheetOf(which);
        if (up)
        {
            // Cancels a close still running on this sheet, so its late callback cannot strip "on"
            // from a sheet that has just reopened.
            NewUI.UITK.CancelClose(s);
            root.pickingMode = PickingMode.Position;
            // BringToFront puts the newest sheet above the ones already open.
            scrim.AddToClassList("on"); s.AddToClassList("on"); s.BringToFront(); NewUI.UITK.SheetIn(s);
        }
        else
        {
            // After the close animation, started with 240, the callback drops "on" from the sheet.
            // The scrim stays on if the presenter's Stack still holds sheets; otherwise root goes
            // back to ignoring input.
            NewUI.UITK.CloseSheet(scrim, s, () => { s.RemoveFromClassList("on"); if (presenter.Stack.Count > 0) scrim.AddToClassList("on"); else root.pickingMode = PickingMode.Ignore; }, 240);
            // Marks the scrim on right away while other sheets stay open, without waiting for the
            // callback.
            if (presenter.Stack.Count > 0) scrim.AddToClassList("on");
        }
    }

    /// <summary>
    /// were lists the sheets that were open when the presenter hid.
    /// </summary>
    private void OnHidden(List<ClubSheet> were)
    {
        if (!built) return;
        // Sheets above the main sheet are reset at once; the main sheet and scrim are reset by FinishClose.
        foreach (var s in were)
            if (s != ClubSheet.Main)
            {
                var el = SheetOf(s);
                el.RemoveFromClassList("on");
                el.style.translate = new StyleTranslate(new Translate(0, Length.Percent(100)));
            }
        NewUI.UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    private void FinishClose()
    {
        // Runs after the main sheet's close; it switches the scrim and the main sheet off and lets
        // input pass through root again.
        scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // ===================== RENDER =====================

    private void RenderFilterChips()
    {
        // The chip texts come from the presenter's SortKey and OrderKey, run through T._.
        sortChip.text = T._(presenter.SortKey);
        orderChip.text = T._(presenter.OrderKey);
    }

    private void RenderBody()
    {
        // Anything other than Clubs or Wars renders the Ranking tab.
        if (presenter.Tab == ClubTab.Clubs) RenderClubs();
        else if (presenter.Tab == ClubTab.Wars) RenderWars();
        else RenderRanking();
    }

    private void RenderClubs()
    {
        body.Clear();
        // The top link row appears only when there is a current player. It opens their club,
        // showing the pending-membership label when there is one, or it offers club creation.
        if (presenter.Me != null)
        {
            var club = presenter.MyClub;
            if (club != null) body.Add(LinkRow("\uE533", presenter.MyClubPendingLabel ?? T._("My club: {0}", club.Name), () => presenter.OpenClub(club)));
            else body.Add(LinkRow("\uF067", T._("Create a club"), presenter.OpenCreate));
        }
        // The empty note is held back while a page is loading, so a first request in flight does
        // not read as "No clubs found".
        if (presenter.Clubs.Count == 0 && !presenter.Loading) body.Add(NewUI.UITK.L("empty-note muted", T._("No clubs found")));
        foreach (var c in presenter.Clubs) body.Add(ClubRow(c));
        // The trailing "…" row marks that more pages exist; scrolling near it triggers NearEnd
        // through MaybeAutoLoad.
        if (presenter.HasNext) body.Add(Loading());
    }

    private VisualElement ClubRow(Club c)
    {
        var row = NewUI.UITK.E("dm-row");
        var av = NewUI.UITK.E("da"); av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        // The club picture is loaded remotely into the avatar's background, cropped to fill it.
        LoadRemote(c.GetPictureURL(), av); row.Add(av);
        var col = NewUI.UITK.E("db");
        var nm = NewUI.UITK.E("dn"); nm.Add(NewUI.UITK.L(null, c.Name)); nm.Add(NewUI.UITK.L("tm", T._("{0} members", c.TotalMembers))); col.Add(nm);
        // The second line joins the recruiting text and the war-mode text with a middle dot.
        col.Add(NewUI.UITK.L("dp", T._(ClubBrowserPresenter.RecruitingKey(c)) + " · " + T._(ClubBrowserPresenter.WarModeKey(c))));
        row.Add(col);
        NewUI.UITK.OnClick(row, () => presenter.OpenClub(c));
        return row;
    }

    private void RenderWars()
    {
        body.Clear();
        // Cleared before rebuilding, because the old label leaves the body. BuildFaceOffsTeaser
        // sets it again only when a championship exists.
        foTeaserCountdown = null;
        var teaser = BuildFaceOffsTeaser();
        if (teaser != null) body.Add(teaser);

        // "No ongoing wars" is skipped once history is shown, since the history section follows
        // below.
        if (presenter.Wars.Count == 0 && !presenter.Loading && !presenter.WarHistoryShown) body.Add(NewUI.UITK.L("empty-note muted", T._("No ongoing wars")));
        foreach (var w in presenter.Wars) body.Add(WarRow(w));
        // Before history is requested, a button asks for it; afterwards, a section header and the
        // history rows take its place.
        if (!presenter.WarHistoryShown)
        {
            var more = NewUI.UITK.Btn("btn block", T._("War history"), presenter.ShowWarHistory);
            more.style.marginTop = 8; body.Add(more);
        }
        else
        {
            body.Add(NewUI.UITK.L("acc-section komik", T._("War history")));
            if (presenter.WarsHistory.Count == 0 && !presenter.Loading) body.Add(NewUI.UITK.L("empty-note muted", T._("No past wars")));
            foreach (var h in presenter.WarsHistory) body.Add(WarHistoryRow(h));
        }
        if (presenter.HasNext) body.Add(Loading());
    }

    private VisualElement WarRow(ClubWar w)
    {
        var row = NewUI.UITK.E("dm-row");
        var col = NewUI.UITK.E("db");
        // Attacker on the left, defender on the right, separated by an icon glyph.
        col.Add(NewUI.UITK.L("dn", w.AttackerData.Club.Name + "  \uF71D  " + w.DefenderData.Club.Name));
        col.Add(NewUI.UITK.L("dp", T._(ClubBrowserPresenter.WarStateKey(w.StateID))));
        row.Add(col);
        row.Add(NewUI.UITK.L("mg", "›"));
        NewUI.UITK.OnClick(row, () => presenter.ShowWar(w));
        return row;
    }

    private VisualElement WarHistoryRow(ClubWarHistory h)
    {
        var row = NewUI.UITK.E("dm-row");
        var col = NewUI.UITK.E("db");
        col.Add(NewUI.UITK.L("dn", h.AttackingClub.Name + "  \uF71D  " + h.DefendingClub.Name));
        // A level ending gets its own text. Otherwise the winner's name is chosen by AttackersWon.
        col.Add(NewUI.UITK.L("dp", h.EndedLevel ? T._("War ended level") : T._("War won by {0}", h.AttackersWon() ? h.AttackingClub.Name : h.DefendingClub.Name)));
        row.Add(col);
        return row;
    }

    private void RenderWarDetail(ClubWar w)
    {
        warBody.Clear();
        // A null war leaves the detail sheet empty.
        if (w == null) return;
        warBody.Add(WarSideHeader(w.AttackerData));
        warBody.Add(WarSideHeader(w.DefenderData));
        // Section titles and which side's objectives come first are both decided by the presenter
        // for this war.
        warBody.Add(NewUI.UITK.L("acc-section komik", T._(presenter.FirstObjectivesKey(w))));
        AddObjectives(presenter.FirstObjectivesSide(w));
        warBody.Add(NewUI.UITK.L("acc-section komik", T._(presenter.SecondObjectivesKey(w))));
        AddObjectives(presenter.SecondObjectivesSide(w));
    }

    private VisualElement WarSideHeader(ClubInWarData side)
    {
        var row = NewUI.UITK.E("dm-row");
        var av = NewUI.UITK.E("da"); av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemote(side.Club.GetPictureURL(), av); row.Add(av);
        var col = NewUI.UITK.E("db");
        col.Add(NewUI.UITK.L("dn", side.Club.Name));
        col.Add(NewUI.UITK.L("dp", T._("Score: {0}", BradaRio.GetCleanNumber(side.Score))));
        row.Add(col);
        return row;
    }

    private void AddObjectives(ClubInWarData side)
    {
        // A null or empty objective list shows a single dash note instead of rows.
        if (side.ObjectivesList == null || side.ObjectivesList.Count == 0) { warBody.Add(NewUI.UITK.L("empty-note muted", "—")); return; }
        foreach (var o in side.ObjectivesList)
        {
            var row = NewUI.UITK.E("dm-row");
            var ico = NewUI.UITK.E("da"); ico.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit; LoadRemote(o.IconURL, ico); row.Add(ico);
            var col = NewUI.UITK.E("db");
            var nm = NewUI.UITK.E("dn"); nm.Add(NewUI.UITK.L(null, o.Name)); nm.Add(NewUI.UITK.L("tm", BradaRio.GetCleanNumber(o.Points) + T._("pts"))); col.Add(nm);
            // The quantity follows the description, e.g. Quantity 3 and MaxQuantity 5 append
            // "3/5".
            col.Add(NewUI.UITK.TextOrRich("dp", o.Description + "   " + o.Quantity + "/" + o.MaxQuantity, 14));
            row.Add(col);
            warBody.Add(row);
        }
    }

    // ---- Clubs Championship: teaser on the Wars tab + the face-off sheet ----

    private VisualElement BuildFaceOffsTeaser()
    {
        var champ = presenter.Championship;
        // Without championship data there is no teaser, and foTeaserCountdown stays null.
        if (champ == null) return null;

        var card = NewUI.UITK.E("card fo-teaser");
        var col = NewUI.UITK.E("db");
        var title = NewUI.UITK.E("fa-title-row");
        title.Add(NewUI.UITK.ImgIcon("img-title-sm", NewUI.UITK.CrownSprite));
        title.Add(NewUI.UITK.L("dn fo-title komik", T._("Clubs Championship")));
        col.Add(title);
        col.Add(NewUI.UITK.L("dp", T._("STATUS: {0}", champ.GetCurrentStateName())));
        // Kept in a field so TickFaceOffsCountdown can refresh it every second.
        foTeaserCountdown = NewUI.UITK.L("fo-count", FoCountdownText());
        col.Add(foTeaserCountdown);
        // The participating-clubs line is added only for a count above zero.
        if (presenter.ParticipatingCount > 0) col.Add(NewUI.UITK.L("dp muted", T._("{0} participating clubs", presenter.ParticipatingCount)));
        card.Add(col);
        card.Add(NewUI.UITK.L("mg", "›"));
        // Goes through the public ShowFaceOffs, so the built guard applies to this tap too.
        NewUI.UITK.OnClick(card, ShowFaceOffs);
        return card;
    }

    private void RenderFaceOffs()
    {
        faceOffsBody.Clear();
        // Reset for the same reason as the teaser label: the old label left with the cleared body.
        foSheetCountdown = null;
        var champ = presenter.Championship;
        if (champ != null)
        {
            faceOffsBody.Add(NewUI.UITK.L("dn-n komik", champ.GetCurrentStateName()));
            foSheetCountdown = NewUI.UITK.L("fo-count", FoCountdownText());
            faceOffsBody.Add(foSheetCountdown);
        }
        // The state and countdown are drawn before this check, so they stay visible while the
        // bracket loads.
        if (!presenter.FaceOffsLoaded) { faceOffsBody.Add(Loading()); return; }

        // Counts match rows across all rounds; if no round holds a match, the "not drawn yet" note
        // is shown.
        int total = 0;
        foreach (var kv in presenter.Bracket())
        {
            faceOffsBody.Add(NewUI.UITK.L("acc-section komik", T._(ClubBrowserPresenter.RoundKey(kv.Key))));
            foreach (var d in kv.Value) { faceOffsBody.Add(FaceOffMatchRow(d)); total++; }
        }
        if (total == 0) faceOffsBody.Add(NewUI.UITK.L("empty-note muted", T._("The bracket is not drawn yet.")));

        var fo = presenter.FaceOffs;
        // Ranking and participating-club sections appear only when the face-off data holds
        // non-empty lists.
        if (fo != null && fo.FinalRanking != null && fo.FinalRanking.Count > 0)
        {
            var rh = NewUI.UITK.E("fa-title-row acc-section");
            rh.Add(NewUI.UITK.ImgIcon("img-title-sm", NewUI.UITK.CrownSprite));
            rh.Add(NewUI.UITK.L("komik", T._("Ranking")));
            faceOffsBody.Add(rh);
            foreach (var r in fo.FinalRanking) faceOffsBody.Add(FaceOffRankRow(r));
        }
        if (fo != null && fo.ParticipatingClubs != null && fo.ParticipatingClubs.Count > 0)
        {
            faceOffsBody.Add(NewUI.UITK.L("acc-section komik", T._("Participating clubs")));
            foreach (var c in fo.ParticipatingClubs) faceOffsBody.Add(FaceOffClubRow(c));
        }
    }

    private VisualElement FaceOffMatchRow(FaceOffsData d)
    {
        bool isLive = presenter.IsLive(d);
        // Only live matches get the "live" class and a tap handler.
        var card = NewUI.UITK.E("fo-match" + (isLive ? " live" : ""));
        var sides = NewUI.UITK.E("fo-match-row");

        // A side is marked as winner only when WinnerID is positive and equals that side's club,
        // so WinnerID 0 marks neither. Example: WinnerID 7, Club1ID 7, Club2ID 9 gives "fo-side
        // win" on the left and plain "fo-side right" on the right.
        var s1 = NewUI.UITK.E("fo-side" + (d.WinnerID > 0 && d.WinnerID == d.Club1ID ? " win" : ""));
        s1.Add(NewUI.UITK.L("fo-name", presenter.ClubName(d.Club1ID)));
        s1.Add(NewUI.UITK.L("fo-score", BradaRio.GetCleanNumber(d.Club1Score) + T._("points")));
        sides.Add(s1);

        sides.Add(NewUI.UITK.L("fo-vs", "\uF71D"));

        var s2 = NewUI.UITK.E("fo-side right" + (d.WinnerID > 0 && d.WinnerID == d.Club2ID ? " win" : ""));
        s2.Add(NewUI.UITK.L("fo-name", presenter.ClubName(d.Club2ID)));
        s2.Add(NewUI.UITK.L("fo-score", BradaRio.GetCleanNumber(d.Club2Score) + T._("points")));
        sides.Add(s2);
        card.Add(sides);

        card.Add(FaceOffStatusLabel(d));

        if (isLive) NewUI.UITK.OnClick(card, () => presenter.OpenFaceOffWar(d)); // tap the ongoing match → ClubWar detail
        return card;
    }

    private Label FaceOffStatusLabel(FaceOffsData d)
    {
        // Any status other than Won, DoubleForfeit or Live is shown as awaiting war.
        switch (presenter.Status(d))
        {
            case FaceOffStatus.Won: return NewUI.UITK.L("fo-status win", presenter.ClubName(d.WinnerID) + " " + T._("won!"));
            case FaceOffStatus.DoubleForfeit: return NewUI.UITK.L("fo-status", T._("Double forfeit"));
            case FaceOffStatus.Live: return NewUI.UITK.L("fo-status live", T._("The war is raging!"));
            default: return NewUI.UITK.L("fo-status", T._("Awaiting war"));
        }
    }

    private VisualElement FaceOffClubRow(Club c)
    {
        var row = NewUI.UITK.E("dm-row");
        var av = NewUI.UITK.E("da"); av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemote(c.GetPictureURL(), av); row.Add(av);
        var col = NewUI.UITK.E("db");
        col.Add(NewUI.UITK.L("dn", c.Name));
        col.Add(NewUI.UITK.L("dp", T._("{0} members", c.TotalMembers)));
        row.Add(col);
        return row;
    }

    private VisualElement FaceOffRankRow(FaceOffsRanking r)
    {
        var row = NewUI.UITK.E("rk-row");
        row.Add(NewUI.UITK.L("rk-pos komik", "#" + r.Rank.ToString()));
        var col = NewUI.UITK.E("db");
        col.Add(NewUI.UITK.L("dn-n", presenter.ClubName(r.ClubID)));
        row.Add(col);
        return row;
    }

    private string FoCountdownText()
    {
        var t = presenter.CountdownText();
        // A null countdown gives an empty string, which blanks the labels instead of showing a
        // bare prefix.
        return t != null ? (T._("Ends in") + " " + t) : "";
    }

    private void TickFaceOffsCountdown(TimerState _)
    {
        var t = FoCountdownText();
        // Each label is written only if it exists and is still attached to a panel. A label from a
        // cleared body has no panel and is skipped.
        if (foTeaserCountdown != null && foTeaserCountdown.panel != null) foTeaserCountdown.text = t;
        if (foSheetCountdown != null && foSheetCountdown.panel != null) foSheetCountdown.text = t;
    }

    private void RenderRanking()
    {
        body.Clear();
        // Own and own-club rows go above the ranking; the platform's composition builds the rows.
        if (presenter.RankedMe != null && presenter.RankedMe.Rank > 0)
            body.Add(composition.MeRankRow(presenter.RankedMe));
        if (presenter.RankedClub != null && presenter.RankedClub.Rank > 0)
            body.Add(composition.RankRow(presenter.RankedClub, true));
        if (presenter.Ranked.Count == 0 && !presenter.Loading) body.Add(NewUI.UITK.L("empty-note muted", T._("No ranking yet.")));
        // Listed players are always built with me = false.
        foreach (var rp in presenter.Ranked) body.Add(composition.RankRow(rp, false));
        if (presenter.HasNext) body.Add(Loading());
    }

    // The Site ranking rows delegate to the shared builder SitePlayerRow and fill in presenter data.
    private VisualElement SiteMeRankRow(PlayerRankingData d)
    {
        // The Site variant builds the own row from presenter.Me, and tapping it opens the player's
        // own profile.
        return NewUI.UITK.SitePlayerRow(d.Rank, presenter.Me, BradaRio.GetCleanNumber(d.Score), d.League, true, presenter.OpenMyProfile);
    }

    private VisualElement SiteRankRow(RankedPlayer rp, bool me)
    {
        // Tapping a Site row opens that ranked player's profile through the presenter.
        return NewUI.UITK.SitePlayerRow(rp.Rank, rp, BradaRio.GetCleanNumber(rp.Score), rp.League, me, () => presenter.OpenRankedProfile(rp));
    }

    // The App ranking rows: position, avatar, name with the certified badge, league or grade with level, and score.

    private VisualElement AppMeRankRow(PlayerRankingData d)
    {
        // p may be null. The name then falls back to T._("You"), the grade becomes empty and the
        // level part is dropped.
        var p = presenter.Me;
        var row = NewUI.UITK.E("rk-row me");
        row.Add(NewUI.UITK.L("rk-pos komik", "#" + d.Rank.ToString()));
        row.Add(NewUI.UITK.Avatar(p, "da", false));
        var col = NewUI.UITK.E("db");
        var nmrow = NewUI.UITK.E("nm-row");
        nmrow.Add(NewUI.UITK.L("dn-n", p != null ? p.Name : T._("You")));
        var cert = NewUI.UITK.CertBadge(p);
        if (cert != null) nmrow.Add(cert);
        col.Add(nmrow);
        // A positive league wins over the grade. Example: League 3 with a player gives "League 3 ·
        // Lv." followed by the displayed level.
        col.Add(NewUI.UITK.L("dp", (d.League > 0 ? T._("League {0}", d.League) : (p != null ? p.Grade : "")) + (p != null ? " · " + T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber)) : "")));
        row.Add(col);
        row.Add(NewUI.UITK.L("rk-score komik", BradaRio.GetCleanNumber(d.Score)));
        return row;
    }

    private VisualElement AppRankRow(RankedPlayer rp, bool me)
    {
        // The me flag switches the row to the "rk-row me" style.
        var row = NewUI.UITK.E(me ? "rk-row me" : "rk-row");
        row.Add(NewUI.UITK.L("rk-pos komik", "#" + rp.Rank.ToString()));
        row.Add(NewUI.UITK.Avatar(rp, "da", false));
        var col = NewUI.UITK.E("db");
        var nmrow = NewUI.UITK.E("nm-row");
        nmrow.Add(NewUI.UITK.L("dn-n", rp.Name));
        var cert = NewUI.UITK.CertBadge(rp);
        if (cert != null) nmrow.Add(cert);
        col.Add(nmrow);
        // Same rule as the own row, but rp is read without null checks and the level part is
        // always present.
        col.Add(NewUI.UITK.L("dp", (rp.League > 0 ? T._("League {0}", rp.League) : rp.Grade) + " · " + T._("Lv.{0}", BradaRio.ToDisplayedLevel(rp.LevelNumber))));
        row.Add(col);
        row.Add(NewUI.UITK.L("rk-score komik", BradaRio.GetCleanNumber(rp.Score)));
        return row;
    }

    private void RenderCreateForm()
    {
        // The form is rebuilt from the presenter's CreateName and CreateDescription, so typed text
        // survives a redraw. Each change is pushed back at once.
        createBody.Clear();
        createBody.Add(NewUI.UITK.L("bug-lbl", T._("Club name")));
        createNameField = new TextField { value = presenter.CreateName };
        createNameField.AddToClassList("bug-desc");
        createNameField.RegisterValueChangedCallback(e => presenter.SetCreateName(e.newValue));
        // Enter in the name field submits. The multiline description gets no submit-on-enter.
        TextFieldSubmit.SubmitOnEnter(createNameField, presenter.SubmitCreate);
        createBody.Add(createNameField);
        createBody.Add(NewUI.UITK.L("bug-lbl", T._("Description")));
        createDescField = new TextField { value = presenter.CreateDescription, multiline = true };
        createDescField.AddToClassList("bug-desc");
        createDescField.RegisterValueChangedCallback(e => presenter.SetCreateDescription(e.newValue));
        createBody.Add(createDescField);
        var go = NewUI.UITK.Btn("btn primary block", T._("Create a club"), presenter.SubmitCreate); go.style.marginTop = 12;
        createBody.Add(go);
    }

    // ---- shared bits ----

    private VisualElement LinkRow(string icon, string text, System.Action onClick)
    {
        // An icon, text and chevron row; the whole row takes the tap.
        var r = NewUI.UITK.E("msg-linkrow");
        r.Add(NewUI.UITK.L("mi", icon));
        r.Add(NewUI.UITK.L("mt", text));
        r.Add(NewUI.UITK.L("mg", "›"));
        NewUI.UITK.OnClick(r, onClick);
        return r;
    }

    /// <summary>
    /// The same "…" row serves as the tab-switch placeholder and the more-pages marker.
    /// </summary>
    private VisualElement Loading() { return NewUI.UITK.L("empty-note muted", "…"); }

    // Load the next page when the user scrolls near the end of a scrollable list
    // (offset >= content height - viewport height - 240).
    private void MaybeAutoLoad()
    {
        if (scroll == null) return;
        // Uses the last layout pass's heights. Example: viewport 800, content 2000 puts the
        // trigger at 960, so an offset of 1000 calls NearEnd and 900 does not.
        float vh = scroll.contentViewport.layout.height;
        float ch = scroll.contentContainer.layout.height;
        // When the content fits in the viewport, no paging request is made from scrolling.
        if (ch <= vh) return;
        if (scroll.scrollOffset.y < ch - vh - 240f) return;
        // Called on every scroll change past the threshold, not just once.
        presenter.NearEnd();
    }

    private void LoadRemote(string url, VisualElement ve) { NewUI.UITK.LoadRemote(url, ve); }

    // ===================== PRESENTER ADAPTERS =====================

    private sealed class ClubBrowserData : IClubBrowserData
    {
        /// <summary>
        /// Adapts game singletons and ClubHandler to the presenter's data interface. The view is
        /// kept to own ranking loads.
        /// </summary>
        private readonly ClubBrowserUITKView view;

        public ClubBrowserData(ClubBrowserUITKView view) { this.view = view; }

        /// <summary>
        /// Null when there is no PlayerMng instance.
        /// </summary>
        public Player Me => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;

        public string PendingMembershipLabel(Club club) { return ClubConfig.GetPendingMembershipLabel(club); }

        public ClubsChampionship Championship =>
            GameMng.Instance != null && GameMng.Instance.ClientParameters != null ? GameMng.Instance.ClientParameters.ClubsChampionship : null;

        public string ChampionshipCountdown(ClubsChampionship champ)
        {
            // champ is dereferenced here, so callers must pass a non-null championship.
            return BradaRio.GetTimerTextFromTimestamp(champ.GetCurrentStateTimestamp(), true, -1, true, true);
        }

        public void GetClubs(int page, string sortBy, string orderBy, System.Action<List<Club>, bool> done)
        {
            // Forwards the page list and the has-next flag unchanged to the presenter's callback.
            ClubHandler.GetClubList(page, sortBy, orderBy, (list, next) => done(list, next));
        }

        public void GetWars(int page, System.Action<List<ClubWar>, bool> done)
        {
            ClubHandler.GetClubWarsList(page, (list, next) => done(list, next));
        }

        public void GetWarsHistory(int page, System.Action<List<ClubWarHistory>, bool> done)
        {
            ClubHandler.GetClubWarsHistoryList(page, (list, next) => done(list, next));
        }

        public void GetWar(int clubId, System.Action<ClubWar> done)
        {
            // Fetches the war for the given club id.
            ClubHandler.GetClubWar(clubId, w => done(w));
        }

        public void GetFaceOffs(System.Action<FaceOffs> done)
        {
            ClubHandler.GetFaceOffs(fo => done(fo));
        }

        public void GetRanking(int page, System.Action<ClubRankingPage> done)
        {
            // Loads one "clubwars" page, then reads the shared RankingsData entry and packs it
            // into a ClubRankingPage, with the loader's next flag as HasNext.
            RankingsMng.Instance.LoadRankingDataPage(view.gameObject, page, "clubwars", next =>
            {
                var data = RankingsMng.Instance.RankingsData["clubwars"];
                done(new ClubRankingPage { HasNext = next, Me = data.PlayerRankingData, Club = data.ClubRankingData, Players = data.RankedPlayers });
            });
        }

        public void ProbeRanking(System.Action<bool> done)
        {
            // Loads page 0 and reports true only when the cached "clubwars" entry has at least one
            // ranked player.
            RankingsMng.Instance.LoadRankingDataPage(view.gameObject, 0, "clubwars", _ =>
            {
                var data = RankingsMng.Instance.RankingsData["clubwars"];
                done(data?.RankedPlayers != null && data.RankedPlayers.Count > 0);
            });
        }
    }

    /// <summary>
    /// Forwards navigation and checks from the presenter to the matching game singletons and
    /// helpers.
    /// </summary>
    private sealed class ClubBrowserNavigation : IClubBrowserNavigation
    {
        public void ShowClub(Club club) { ClubzView.Instance.ShowClub(club); }

        public void ShowProfile(Player p) { PopupsMng.Instance.ShowProfile(p); }

        public void ShowRankedProfile(RankedPlayer p) { ProfileUITKView.Instance.Show(p, false); }

        /// <summary>
        /// Returns whatever the pass check reports for club creation.
        /// </summary>
        public bool RequireClubCreationUnlocked() { return ClintCityPassView.RequireUnlocked(PassFeature.CLUB_CREATION); }

        /// <summary>
        /// Returns the result of PlayerNames.Validate for the proposed name.
        /// </summary>
        public string ValidateClubName(string name) { return PlayerNames.Validate(name, false); }

        public void CreateClub(string name, string description, System.Action done) { ClubHandler.CreateClub(name, description, done); }

        public void Alert(string titleKey, string text, bool textIsKey)
        {
            // The title always goes through T._. The text goes through it only when textIsKey is
            // true; otherwise it is shown as given.
            GenericPopupView.Instance.Show(T._(titleKey), textIsKey ? T._(text) : text, false);
        }
    }
}
