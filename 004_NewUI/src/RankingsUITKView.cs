/*
 * Shows a rankings bottom sheet in UI Toolkit and draws it from a presenter's state. Awake builds
 * the presenter from the data and navigation adapters, subscribes to its Changed event and picks a
 * composition for the current platform. Start waits until the document's root exists and then
 * mounts that composition, which can call MountSheet through the host interface. MountSheet builds
 * the base sheet and BuildSite reshapes it into the site layout. After Show, each Changed flag
 * redraws only its part: placeholder, tabs, mode chip or board.
 */
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Rankings;

/// UI Toolkit rankings sheet: board tabs, a podium for the top three, ranked
/// rows and the player's own line. Show takes an optional forceMode so other
/// surfaces can preselect a board.
public class RankingsUITKView : MonoBehaviour, IRankingsUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so it points to the most recently awakened view.
    /// </summary>
    public static RankingsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    /// <summary>
    /// These stay null until MountSheet runs; the built flag lets Show and Hide return early before
    /// then.
    /// </summary>
    VisualElement root;
    VisualElement scrim, sheet, body;
    ScrollView scroll;
    Label modeChip;
    Transform loadersParent;
    bool built;

    private RankingsPresenter presenter;
    private IRankingsUITKViewComposition composition;

    /// Site-mode wiring across composition and view.
    void IRankingsUITKViewCompositionHost.MountSheet(bool phoneFit) { MountSheet(phoneFit); }

    /// <summary>
    /// Created by BuildSite. siteTabBtns holds the same labels as siteTabs' children so
    /// RenderSiteRanking can mark the selected one.
    /// </summary>
    VisualElement siteHero, siteTabs, siteMe;
    readonly List<Label> siteTabBtns = new List<Label>();
    Label siteHeroSub;

    /// <summary>
    /// Must run after MountSheet has added the grab handle, header, chip row and list. The hero is
    /// inserted at index 1, right after the grab handle, the tabs go at index 2, and the player's
    /// own line is appended after the list.
    /// </summary>
    void BuildSite()
    {
        sheet.AddToClassList("rk-site");
        // Header and chip row are hidden, not removed, so modeChip still exists for
        // OnPresenterChanged to update.
        var h = sheet.Q(null, "sh-head"); if (h != null) h.style.display = DisplayStyle.None;
        var s = sheet.Q(null, "rk-selrow"); if (s != null) s.style.display = DisplayStyle.None;
        siteHero = UITK.E("rk-hero");
        siteHero.Add(UITK.E("rk-hero-fade"));
        var txt = UITK.E("rk-hero-txt");
        txt.Add(UITK.L("rk-hero-title komik", T._("Rankings")));
        siteHeroSub = UITK.L("rk-hero-sub", "");
        txt.Add(siteHeroSub);
        siteHero.Add(txt);
        var sx = UITK.CloseBtn(Hide); sx.AddToClassList("rk-hero-close"); siteHero.Add(sx);
        sheet.Insert(1, siteHero);
        siteTabs = UITK.E("rk-tabs");
        // A horizontal strip with hidden scrollers that is moved by dragging rather than by a
        // scrollbar.
        var tabsScroll = new ScrollView(ScrollViewMode.Horizontal);
        tabsScroll.AddToClassList("rk-tabs-scroll");
        tabsScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        tabsScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        UITK.EnableDragScroll(tabsScroll);
        tabsScroll.Add(siteTabs);
        sheet.Insert(2, tabsScroll);
        siteMe = UITK.E("rk-me ur-skin");
        UrSkin.Attach(siteMe);
        sheet.Add(siteMe);
    }

    void RenderSiteTabs()
    {
        // Both collections are cleared together so the button list matches the rebuilt tabs.
        siteTabs.Clear();
        siteTabBtns.Clear();
        foreach (string r in presenter.SiteRankings())
        {
            string name = r;
            Sprite logo = RankingsArt.Logo(RankingsPresenter.RankingMode(name));
            // With a logo the label text is empty, it gets the "logo" class and an image child,
            // and the board name moves to the tooltip; without one the name is the label text.
            var tab = UITK.L("rk-tab" + (logo != null ? " logo" : ""),
                logo != null ? "" : HomeUITKView.RankLabel(name));
            if (logo != null)
            {
                var img = UITK.E("rk-tab-logo");
                // Ignoring picks lets clicks on the image fall through to the tab.
                img.pickingMode = PickingMode.Ignore;
                img.style.backgroundImage = new StyleBackground(logo);
                tab.Add(img);
                tab.tooltip = HomeUITKView.RankLabel(name);
            }
            // Only the "tourney" board gets a LIVE badge, and only while the tourney is running.
            if (name == "tourney" && presenter.TourneyRunning)
            {
                var live = UITK.L("rk-live komik", "LIVE");
                live.pickingMode = PickingMode.Ignore;
                tab.Add(live);
            }
            // The board name stored here is what RenderSiteRanking compares to decide which tab
            // gets "on".
            tab.userData = name;
            UITK.MakeNavigable(tab);
            UITK.OnClick(tab, () => presenter.SelectBoard(name));
            siteTabs.Add(tab);
            siteTabBtns.Add(tab);
        }
    }

    void RenderSiteRanking(string ranking, RankingData data)
    {
        foreach (var t in siteTabBtns)
            t.EnableInClassList("on", (string)t.userData == ranking);
        siteHeroSub.text = HomeUITKView.RankLabel(ranking);
        Sprite bg = RankingsArt.Background(RankingsPresenter.RankingMode(ranking));
        // Background already falls back to a bundled sprite, so StyleKeyword.None is used only if
        // that load also returns null.
        siteHero.style.backgroundImage = bg != null ? new StyleBackground(bg) : new StyleBackground(StyleKeyword.None);
        body.Clear();
        var lines = RankingsPresenter.Lines(data);
        if (lines.Count == 0)
        {
            body.Add(UITK.L("empty-note muted", T._("No ranking yet.")));
        }
        else
        {
            var podium = UITK.E("rk-podium-row");
            // Order 1, 0, 2 puts second place on the left, first in the middle and third on the
            // right. With two lines, index 2 is skipped and only second and first appear.
            foreach (int idx in new[] { 1, 0, 2 })
                if (idx < lines.Count) podium.Add(PodiumStep(lines[idx]));
            body.Add(podium);
            // Starts at 3 because the first three lines are on the podium.
            for (int i = 3; i < lines.Count; i++)
            {
                var rp = lines[i];
                body.Add(UITK.SitePlayerRow(rp.Rank, rp, BradaRio.GetCleanNumber(rp.Score), rp.League, false,
                    () => presenter.OpenProfile(rp)));
            }
        }
        RenderSiteMe(data);
    }

    VisualElement PodiumStep(RankedPlayer rp)
    {
        // The rank is clamped to 1..3 so the "r" class suffix and the crown stay in range; for
        // example, Rank 0 becomes 1 and Rank 7 becomes 3.
        int rank = Mathf.Clamp(rp.Rank, 1, 3);
        var step = UITK.E("rk-step r" + rank);
        var card = UITK.E("rk-step-card");
        card.Add(UITK.PodiumCrown(rank));
        card.Add(UITK.Avatar(rp, "rk-step-av"));
        card.Add(UITK.L("rk-step-n komik", rp.Name));
        if (rp.Club != null && !string.IsNullOrEmpty(rp.Club.Name))
            card.Add(UITK.L("rk-step-club", rp.Club.Name));
        // Shows the league number when it is positive, otherwise the grade text.
        card.Add(UITK.L("rk-step-g komik", rp.League > 0 ? T._("League {0}", rp.League) : rp.Grade));
        var sv = UITK.E("rk-step-sv");
        sv.Add(UITK.L("rk-step-s komik", BradaRio.GetCleanNumber(rp.Score)));
        sv.Add(UITK.L("rk-step-pts komik", T._("pts")));
        card.Add(sv);
        step.Add(card);
        var plate = UITK.E("rk-step-plate");
        plate.Add(UITK.L("rk-step-rank comics", rank.ToString()));
        step.Add(plate);
        UITK.OnClick(step, () => presenter.OpenProfile(rp));
        return step;
    }

    void RenderSiteMe(RankingData data)
    {
        siteMe.Clear();
        // Me is null when no player manager exists, so the name falls back to "You" and no avatar
        // is added.
        var me = presenter.Me;
        var line = RankingsPresenter.MeLine(data);
        var mine = line.Mine;
        var k = UITK.E("rk-me-k");
        k.Add(UITK.L("rk-me-kt", T._("Your rank").ToUpperInvariant()));
        // A dash is shown unless the player has a positive rank on this board.
        k.Add(UITK.L("rk-me-rank komik", mine != null && mine.Rank > 0 ? BradaRio.GetCleanNumber(mine.Rank) : "—"));
        siteMe.Add(k);
        if (me != null) siteMe.Add(UITK.Avatar(me, "rk-me-av"));
        var b = UITK.E("rk-me-b");
        b.Add(UITK.L("rk-me-n komik", me != null ? me.Name : T._("You")));
        if (me != null && me.Club != null && !string.IsNullOrEmpty(me.Club.Name))
            b.Add(UITK.L("rk-me-club", me.Club.Name));
        siteMe.Add(b);
        var mid = UITK.E("rk-me-mid");
        // Three cases: a player above gives the gap text and a progress bar; no player above and
        // no own line gives a not-ranked note; otherwise the middle block stays empty.
        if (line.Above != null)
        {
            int gap = line.Gap;
            var left = new Label("<b>" + BradaRio.GetCleanNumber(gap) + " " + T._("pts") + "</b> " + T._("to reach rank {0}", BradaRio.GetCleanNumber(line.Above.Rank))) { enableRichText = true };
            left.AddToClassList("rk-me-gap");
            mid.Add(left);
            var bar = UITK.E("rk-me-bar");
            var fill = UITK.E("rk-me-fill");
            // line.Fill is used as a percentage of the bar's width.
            fill.style.width = Length.Percent(line.Fill);
            bar.Add(fill);
            mid.Add(bar);
        }
        else if (mine == null)
        {
            mid.Add(UITK.L("rk-me-gap", T._("Not ranked on this board yet.")));
        }
        siteMe.Add(mid);
        // Always added, even empty when unranked, so the row keeps the same set of children.
        siteMe.Add(UITK.L("rk-me-score komik", mine != null ? BradaRio.GetCleanNumber(mine.Score) + " " + T._("pts") : ""));
    }

    /// The presenter behind this view.
    public RankingsPresenter Presenter => presenter;

    /// <summary>
    /// The presenter and its subscription exist before any Show call can reach it.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        presenter = new RankingsPresenter(new RankingsData(this), new RankingsNav(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }
    private void OnDestroy() { presenter?.Dispose(); }

    private IRankingsUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IRankingsUITKViewCompositionHost, IRankingsUITKViewComposition>(p, this);

    /// <summary>
    /// Yields one frame at a time until the document and its root element exist.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    /// <summary>
    /// The root is cleared first, so mounting again rebuilds the sheet from scratch.
    /// </summary>
    void MountSheet(bool phoneFit)
    {
        root = document.rootVisualElement;
        root.Clear();
        // The Contains check keeps the theme sheet from being added twice across remounts.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        if (phoneFit) root.AddToClassList("rk--phone");
        // While closed the root ignores picks so input reaches what lies underneath; Open switches
        // it to Position.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var titleRow = UITK.E("fa-title-row");
        titleRow.style.flexGrow = 1;
        titleRow.Add(UITK.ImgIcon("img-title", UITK.CrownSprite));
        titleRow.Add(UITK.L("h3", T._("Rankings")));
        head.Add(titleRow);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        // Mode row: chip with the current ranking that opens the picker.
        var selRow = UITK.E("rk-selrow");
        // Opens the board picker through the presenter; BuildSite hides this row in the site
        // layout.
        modeChip = UITK.Btn("chip clan-chip", "—", presenter.OpenPicker);
        selRow.Add(modeChip);
        sheet.Add(selRow);

        var list = UITK.SheetScroll();
        list.style.flexGrow = 1;
        list.style.minHeight = 0;
        scroll = list;
        // The same scroll view is both the scroller reset by Open and the body the renderers clear
        // and fill.
        body = list;
        sheet.Add(list);
        UITK.EnableSheetSwipe(list, sheet, Hide);

        root.Add(sheet);

        // A new child object is created on each mount and parented without keeping world position.
        var loaders = new GameObject("RankLoaders", typeof(RectTransform));
        loaders.transform.SetParent(transform, false);
        loadersParent = loaders.transform;

        BuildSite();

        // Set last, so Show and Hide stay no-ops until the whole sheet exists.
        built = true;
    }

    public void Show(string forceMode = "")
    {
        if (!built) return;
        // The sheet opens first and the presenter then loads, with updates arriving through
        // OnPresenterChanged.
        Open();
        presenter.Show(forceMode);
    }

    private void OnPresenterChanged(RankingsChange c)
    {
        // Flags combine, so one event can hit several branches in this order; a Board flag redraws
        // last and replaces any placeholder added above.
        if ((c & RankingsChange.Loading) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted", "…"));
        }
        if ((c & RankingsChange.Tabs) != 0) RenderSiteTabs();
        if ((c & RankingsChange.Selected) != 0)
        {
            modeChip.text = HomeUITKView.RankLabel(presenter.CurrentRanking);
            body.Clear();
            body.Add(UITK.L("empty-note muted", "…"));
        }
        if ((c & RankingsChange.Board) != 0)
        {
            body.Clear();
            RenderSiteRanking(presenter.CurrentRanking, presenter.Board);
        }
    }

    void Open()
    {
        // Any close still in progress on the sheet is cancelled before the "on" classes are added
        // again.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each open starts scrolled to the top.
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // FinishClose is passed as the callback that clears the classes and input capture.
        UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // ---- IO ----

    void LoadRemote(string url, VisualElement ve) => UITK.LoadRemote(url, ve, null, false);

    // ---- Data and navigation adapters ----

    private sealed class RankingsData : IRankingsData
    {
        /// <summary>
        /// Forwards to the singleton managers and passes the view's GameObject into the load calls.
        /// </summary>
        private readonly RankingsUITKView view;
        public RankingsData(RankingsUITKView view) { this.view = view; }
        public List<string> Rankings => RankingsMng.Instance.Rankings;
        public RankingData Board(string ranking) => RankingsMng.Instance.RankingsData[ranking];
        public void LoadRankings(System.Action done) => RankingsMng.Instance.LoadRankings(view.gameObject, done);
        public void LoadRankingData(string ranking, System.Action done) =>
            RankingsMng.Instance.LoadRankingData(view.gameObject, ranking, done);
        /// <summary>
        /// False when no tourney manager exists.
        /// </summary>
        public bool TourneyRunning => TourneyMng.Instance != null && TourneyMng.Instance.IsTourneyRunning();
        public Player Me => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
    }

    private sealed class RankingsNav : IRankingsNav
    {
        private readonly RankingsUITKView view;
        public RankingsNav(RankingsUITKView view) { this.view = view; }
        /// <summary>
        /// Board names are shown as labels, the current index is preselected, and the pick goes
        /// back to presenter.PickedBoard.
        /// </summary>
        public void ChooseBoard(List<string> boards, int current) =>
            ChoicePopupView.Show(T._("Rankings"), boards.ConvertAll(HomeUITKView.RankLabel), current,
                view.presenter.PickedBoard);
        public void ShowProfile(RankedPlayer rp) => ProfileUITKView.Instance.Show(rp);
    }

    private static class RankingsArt
    {
        /// <summary>
        /// A negative mode or a missing rules manager gives no logo, so the tab shows its text
        /// label.
        /// </summary>
        public static Sprite Logo(int mode) =>
            mode >= 0 && BattleRulesMng.Instance != null ? BattleRulesMng.Instance.GetBattleRuleLogo(mode) : null;
        public static Sprite Background(int mode)
        {
            Sprite s = mode >= 0 && BattleRulesMng.Instance != null ? BattleRulesMng.Instance.GetBattleRuleBackground(mode) : null;
            // Used when the mode has no background or no rules manager exists.
            return s != null ? s : Resources.Load<Sprite>("UITK/WelcomeScreenWide");
        }
    }
}
