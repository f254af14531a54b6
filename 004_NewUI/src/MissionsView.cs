/*
 * Builds and drives a UI Toolkit missions screen: a loading skeleton, then a page with a sticky
 * jump bar, a season hero, a horizontally scrolling reward track, a contract block, friend dares,
 * a search and filter toolbar and grouped mission lists. State and loading sit behind a lazily
 * created MissionsPresenter, whose Changed event sends a flag set; OnPresenterChanged repaints
 * only the parts whose flags are set. PreInitialize must run first: it waits for the document
 * root, builds the element tree, shows the skeleton and starts the load, so later repaint handlers
 * find their containers already built. Track tiers fetch reward details lazily through a bounded
 * request queue, and the results go into static caches shared by every instance. Nested classes
 * implement the presenter's data and navigation ports and wrap the game's singletons and handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using NativeGalleryNamespace;
using NewUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.MissionsScreen;

/// <summary>
/// One MonoBehaviour view owns the whole page tree; the fields below are filled by BuildSkeleton
/// and its builders, and are reused by the repaint methods that run on presenter changes, contract
/// events and scroll callbacks.
/// </summary>
public class MissionsView : View {
    // ---------------- Site body sections ----------------
    private VisualElement siteSeasonSec, siteClassicSec, siteLore, siteClimb, siteGauge, siteClaim;
    private Label siteLoreText, siteLoreMore, siteLevelLine, siteSeasonTitle;
    private VisualElement siteCountdownHost;
    /// <summary>
    /// Count labels of the three status pills, indexed like the presenter's status filter (0 all, 1
    /// in progress, 2 completed), not in the order the pills are shown.
    /// </summary>
    private readonly Label[] siteStatusCounts = new Label[3];
    private bool siteLoreOpen;
    /// <summary>
    /// Tier element per season level ID for the current track build; lookups by ID drive scrolling,
    /// prisma placement and tier filling when a reward reply arrives.
    /// </summary>
    private readonly Dictionary<int, VisualElement> siteTiers = new Dictionary<int, VisualElement>();
    private VisualElement siteTrackBg, jumpBar, jumpSpot;
    /// <summary>
    /// Upper bound on reward requests running at the same time; PumpDescs starts a new one only
    /// when a reply frees a slot.
    /// </summary>
    private const int TrackDescConcurrency = 3;
    /// <summary>
    /// Half-width of the index window fetched around the focus tier; with 10 and focus index 3,
    /// levels 0 to 12 are queued.
    /// </summary>
    private const int TrackDescAround = 10;
    /// <summary>
    /// Level IDs waiting for a reward request, served first in, first out by PumpDescs.
    /// </summary>
    private readonly Queue<int> descQueue = new Queue<int>();
    /// <summary>
    /// Level IDs already queued during this track build, so scrolling over the same tiers does not
    /// enqueue them twice; cleared on each rebuild.
    /// </summary>
    private readonly HashSet<int> descAsked = new HashSet<int>();
    private List<SeasonLevel> siteLevels;
    /// <summary>
    /// Reward description lines and reward lists per level ID, static so they survive reopening the
    /// screen; both are cleared together when the season key changes.
    /// </summary>
    private static readonly Dictionary<int, List<string>> levelDescs = new Dictionary<int, List<string>>();
    private static readonly Dictionary<int, List<Reward>> levelRewards = new Dictionary<int, List<Reward>>();
    /// <summary>
    /// Season key the static caches belong to; -1 never equals a real key, so the first track build
    /// always starts from empty caches.
    /// </summary>
    private static int levelDescsSeason = -1;
    /// <summary>
    /// Requests started and not yet answered; decremented in each reply callback before the next
    /// pump.
    /// </summary>
    private int descInFlight;
    /// <summary>
    /// Guards the horizontal scroller subscription so repeated track builds add only one
    /// valueChanged handler.
    /// </summary>
    private bool trackScrollHooked;
    /// <summary>
    /// Captures the digits after "card:" in a reward description line; PrizeOf uses the number of
    /// matches to pick one card face or a card back.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CharRx = new System.Text.RegularExpressions.Regex(@"card:(\d+)");
    /// <summary>
    /// Captures the lowercase sprite name after a sprite tag, with or without an opening quote, to
    /// pick a currency animation or a card back.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IconRx = new System.Text.RegularExpressions.Regex(@"<sprite name=""?([a-z]+)");
    /// <summary>
    /// Reward types and sprite keys for which an animated currency element is tried before the
    /// rich-text sprite fallback.
    /// </summary>
    private static readonly HashSet<string> CurrencyIcons = new HashSet<string> { "clintz", "credits", "xp" };
    private VisualElement sitePrisma;
    /// <summary>
    /// Static so the gradient texture is built once per process and shared by every prisma zone.
    /// </summary>
    private static Texture2D prismaTex;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    private MissionsPresenter presenter;
    private IMissionsViewComposition composition;
    private TextField searchField;
    private VisualElement root, content, mainContent, skeleton;
    private VisualElement seasonSection, trackBox;
    private ScrollView trackScroll;
    private VisualElement blackMarketBox, missionList;
    private Label seasonTitleLbl, seasonTimerLbl, seasonLevelLbl, seasonCountLbl;
    private VisualElement seasonXpBar, seasonBanner;
    private VisualElement scopeTabsBox, subCatBox;
    /// <summary>
    /// Scope indices used for tab building; category ids are laid out as scope * CATS_PER_SCOPE +
    /// sub index, so classic covers 0 to 2 and seasonal 3 to 5.
    /// </summary>
    private const int SCOPE_CLASSIC = 0;
    private const int SCOPE_SEASONAL = 1;
    private const int CATS_PER_SCOPE = 3;
    private VisualElement contractBox, daresBox;
    private VisualElement dareSheetRoot, dareSheetList;
    private KeyboardActionClass dareSheetBackKey;

    /// <summary>
    /// Builds the page body inside mainContent in display order; mainContent, content and the page
    /// ScrollView must already exist, which BuildSkeleton guarantees by calling this last.
    /// </summary>
    private void BuildSiteBody() {
        // Jump bar (sticky, revealed on scroll)
        var jb = NewUI.UITK.E("msn-jump");
        jb.AddToClassList("msn-jump--sticky");
        jb.pickingMode = PickingMode.Ignore;
        jb.Add(JumpLink("\uf005", T._("Season missions"), () => JumpTo(siteSeasonSec ?? seasonSection)));
        jb.Add(JumpLink("\uf0ae", T._("Classic missions"), () => JumpTo(siteClassicSec)));
        // The spot stays in the flow at the bar's rest position; PinJumpBar reads its layout to
        // place the absolutely positioned bar and sizes it to the bar's height so content below
        // does not jump.
        jumpSpot = NewUI.UITK.E("msn-jump-spot");
        jumpSpot.pickingMode = PickingMode.Ignore; // invisible anchor: declared position = at-rest position
        mainContent.Add(jumpSpot);
        jumpBar = jb;

        // Season section (hero + track)
        seasonSection = NewUI.UITK.E("msn-season-wrap");
        // BuildSiteSeason also sets siteSeasonSec and the hero labels that SiteSeasonInfos fills
        // later.
        seasonSection.Add(BuildSiteSeason());
        // Track heading: title + two buttons in one right column
        var tHead = NewUI.UITK.E("msn-track-h");
        tHead.Add(NewUI.UITK.L("msn-sec-t komik", T._("Rewards")));
        var tBtns = NewUI.UITK.E("msn-track-btns");
        tBtns.Add(NewUI.UITK.Btn("msn-pill msn-mylevel", T._("My level"), JumpToMyLevel));
        tBtns.Add(NewUI.UITK.Btn("msn-pill", T._("Prisma zone"), JumpToPrisma));
        tHead.Add(tBtns);
        seasonSection.Add(tHead);
        trackBox = NewUI.UITK.E("track");
        // The track scrolls freely — drag and touch flick.
        trackScroll = new ScrollView(ScrollViewMode.Horizontal);
        trackScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        trackScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        NewUI.UITK.EnableDragScroll(trackScroll);
        trackScroll.Add(trackBox);
        siteTrackBg = NewUI.UITK.E("msn-track-bg");
        siteTrackBg.Add(trackScroll);
        seasonSection.Add(siteTrackBg);
        mainContent.Add(seasonSection);

        // Kate's contract + friend dares, then filters, then the mission groups.
        contractBox = NewUI.UITK.E();
        mainContent.Add(contractBox);
        daresBox = NewUI.UITK.E("msn-dares");
        mainContent.Add(daresBox);
        mainContent.Add(BuildSiteToolbar());
        blackMarketBox = NewUI.UITK.E();
        mainContent.Add(blackMarketBox);
        missionList = NewUI.UITK.E("msn-sections");
        mainContent.Add(missionList);
        mainContent.Add(jumpBar);   // absolute overlay: must come AFTER the flow children (same painter group)
        // The page scroll view is an ancestor of content; if none exists the bar is never pinned
        // and stays where its styles put it.
        PinJumpBar(ScrollOf(content));
    }

    /// <summary>
    /// Nearest ScrollView above the element, or null when it is detached or not inside one.
    /// </summary>
    private static ScrollView ScrollOf(VisualElement ve) {
        return ve.GetFirstAncestorOfType<ScrollView>();
    }

    /// <summary>
    /// UI Toolkit has no position:sticky: the bar is out of layout and
    /// repositioned here from the page scroll position and its anchor spot.
    /// </summary>
    private void PinJumpBar(ScrollView page) {
        // Without a page scroll view there is nothing to follow, so no handlers are registered.
        if (page == null) return;
        var bar = jumpBar;
        // The bar always takes its relative position from the anchor spot in the flow.
        var spot = jumpSpot;
        // Recomputes the bar's top from the spot and the scroll offset; it runs on scroll and on
        // layout changes of both elements, and bails out while either has no resolved layout or
        // the bar is detached.
        void Sync() {
            if (bar.panel == null || float.IsNaN(bar.layout.height) || float.IsNaN(spot.layout.y)) return;
            var s = bar.resolvedStyle;
            // Height the spot must reserve: the bar's height minus its top and bottom padding plus
            // its bottom margin, so the spot matches the bar's visible box and spacing.
            float boxH = bar.layout.height - s.paddingTop - s.paddingBottom + s.marginBottom;
            // Writes the height only when it differs by more than half a pixel, so the
            // GeometryChanged callback it causes does not loop forever on tiny differences.
            if (Mathf.Abs(spot.resolvedStyle.height - boxH) > 0.5f) spot.style.height = boxH; // allow-manual-position (anchor spot, not a button)
            float atRestY = spot.ChangeCoordinatesTo(page.contentContainer, Vector2.zero).y;
            // How far the page has scrolled past the bar's rest point; with the spot at 400, top
            // padding 8 and scroll 500, delta is 500 - 392 = 108, and it stays 0 while the spot is
            // still on screen.
            float delta = Mathf.Max(0f, page.scrollOffset.y - (atRestY - s.paddingTop));
            // The stuck class is toggled with the same half-pixel tolerance, so the style can
            // change only once the bar really follows the scroll.
            bar.EnableInClassList("msn-jump--stuck", delta > 0.5f);
            // Rest position plus the scroll overshoot keeps the bar at the viewport's top edge;
            // using the example numbers, top = spot y - 8 + 108.
            float top = spot.layout.y - s.paddingTop + delta;
            if (Mathf.Abs(s.top - top) > 0.25f) bar.style.top = top; // allow-manual-position (scroll pin, hide/show only)
        }
        page.verticalScroller.valueChanged += a => Sync();
        bar.RegisterCallback<GeometryChangedEvent>(a => Sync()); // hidden→shown layout pass
        spot.RegisterCallback<GeometryChangedEvent>(a => Sync()); // anchor settled
    }

    /// <summary>
    /// Scroll the page so the section's heading lands exactly at the jump
    /// bar's bottom. Handles a detached section.
    /// </summary>
    private void JumpTo(VisualElement section) {
        var page = ScrollOf(content);
        if (page == null || section == null || section.panel == null) return;
        if (float.IsNaN(page.contentViewport.layout.height)) {
            // A NaN viewport height means the first layout pass has not run yet; the jump retries
            // on the next scheduler tick rather than scroll to a wrong spot.
            page.schedule.Execute(() => JumpTo(section));         // one tick: fresh tree not laid out yet
            return;
        }
        Vector2 inView = section.ChangeCoordinatesTo(page.contentContainer, Vector2.zero);
        float target = inView.y - jumpBar.layout.height;                 // land just under the sticky bar
        // Largest valid offset; with content 3000 and viewport 800 it is 2200, so a section at
        // 2500 under a 60-pixel bar (target 2440) is clamped to 2200.
        float maxScroll = Mathf.Max(0f, page.contentContainer.layout.height - page.contentViewport.layout.height);
        page.scrollOffset = new Vector2(page.scrollOffset.x, Mathf.Clamp(target, 0f, maxScroll));
    }

    /// <summary>
    /// Jump-bar entry: an icon label, a text label and a click handler on the wrapper, so the whole
    /// entry is clickable.
    /// </summary>
    private static VisualElement JumpLink(string glyph, string text, System.Action onClick) {
        var a = NewUI.UITK.E("msn-jump-a");
        a.Add(NewUI.UITK.L("fas msn-jump-ic", glyph));
        a.Add(NewUI.UITK.L("msn-jump-t", text));
        NewUI.UITK.OnClick(a, onClick);
        return a;
    }

    // Hero panel (banner cover + timer + title + 2-col body)
    private VisualElement BuildSiteSeason() {
        var card = NewUI.UITK.E("msn-season");
        siteSeasonSec = card;
        // Backdrop: the season banner
        seasonBanner = NewUI.UITK.E("msn-cover");
        seasonBanner.Add(NewUI.UITK.E("msn-cover-fade"));
        var cover = NewUI.UITK.E("msn-cover-top");
        cover.Add(NewUI.UITK.L("msn-caption", T._("Season pass")));
        siteCountdownHost = NewUI.UITK.E("msn-clock");
        cover.Add(siteCountdownHost);
        seasonBanner.Add(cover);
        siteSeasonTitle = NewUI.UITK.L("msn-title komik", "");
        seasonBanner.Add(siteSeasonTitle);
        card.Add(seasonBanner);
        // Hidden labels and bar kept in the tree so DisplaySeasonInfos can write into the same
        // fields the older card layout used without null checks.
        seasonTitleLbl = NewUI.UITK.L(null, "");
        seasonTimerLbl = NewUI.UITK.L(null, "");
        seasonCountLbl = NewUI.UITK.L(null, "");
        seasonXpBar = NewUI.UITK.Bar(0);
        foreach (var d in new[] { seasonTitleLbl, seasonTimerLbl, seasonCountLbl, seasonXpBar }) { d.style.display = DisplayStyle.None; card.Add(d); }
        var body = NewUI.UITK.E("msn-body");
        // Touch narrow: side columns wrap below the banner; mouse stays 2-col.
        if (NewUI.UITK.TouchFirst && !NewUI.UITK.PhoneLayout) body.RegisterCallback<GeometryChangedEvent>(e => body.EnableInClassList("msn-body--stack", e.newRect.width < 992f));

        // ---- left col: lore ("This season" block: intro + more) ----
        siteLore = NewUI.UITK.E("msn-lore");
        siteLore.Add(NewUI.UITK.L("msn-lore-tag komik", T._("This season")));
        siteLoreText = NewUI.UITK.L("msn-lore-t", "");
        siteLore.Add(siteLoreText);
        // Toggles the expanded lore state, the open class that styles it, and the button text
        // together, so the three always agree.
        siteLoreMore = NewUI.UITK.Btn("msn-lore-more", T._("Read more"), () => {
            siteLoreOpen = !siteLoreOpen;
            siteLore.EnableInClassList("open", siteLoreOpen);
            siteLoreMore.text = siteLoreOpen ? T._("Read less") : T._("Read more");
        });
        siteLore.Add(siteLoreMore);
        siteLore.Add(CardLink(T._("More informations"), () => Presenter.ShowSeasonDetails()));
        body.Add(siteLore);

        // ---- right col: .climb ----
        siteClimb = NewUI.UITK.E("msn-climb");
        // ticket with the level number on it
        var pass = NewUI.UITK.E("msn-pass");
        seasonLevelLbl = NewUI.UITK.L("msn-ticket komik", "-");
        pass.Add(seasonLevelLbl);
        var passText = NewUI.UITK.E("msn-pass-t");
        passText.Add(NewUI.UITK.L("msn-pass-k", T._("Season level").ToUpperInvariant()));
        siteLevelLine = NewUI.UITK.L("msn-pass-l komik", "");
        passText.Add(siteLevelLine);
        passText.Add(NewUI.UITK.L("msn-pass-s", T._("1 mission point = 1 level")));
        pass.Add(passText);
        siteClimb.Add(pass);
        // Clicking the level ticket scrolls the page to the track and then the track to the
        // player's level.
        NewUI.UITK.OnClick(pass, ShowMyLevelOnTrack);
        siteGauge = NewUI.UITK.Bar(0);
        siteGauge.AddToClassList("msn-gauge");
        siteClimb.Add(siteGauge);
        // Hidden until SiteSeasonInfos sees unclaimed rewards; clicking it rebuilds the track from
        // the server.
        siteClaim = NewUI.UITK.Btn("btn primary msn-claim komik", T._("Get my rewards"), DisplaySeasonTrack);
        CtaSweep.Register(siteClaim);
        siteClaim.style.display = DisplayStyle.None;
        siteClimb.Add(siteClaim);
        body.Add(siteClimb);
        card.Add(body);
        return card;
    }

    /// <summary>
    /// Link row with a text label and an icon label; the click is on the row, so both parts react.
    /// </summary>
    private static VisualElement CardLink(string text, System.Action onClick) {
        // "More infos" row: the .more link (text → right arrow)
        var r = NewUI.UITK.E("msn-link");
        r.Add(NewUI.UITK.L("msn-link-t", text));
        r.Add(NewUI.UITK.L("fas msn-link-ic", "\uf061"));
        NewUI.UITK.OnClick(r, onClick);
        return r;
    }

    /// <summary>Feed the site panel from the loaded season (DisplaySeasonInfos).</summary>
    private void SiteSeasonInfos(MissionSeason season, SeasonPlayer sp) {
        // The labels are built by BuildSiteSeason; if that has not run, the method does nothing.
        if (siteSeasonTitle == null) return;   // OnDestroy leftover
        siteSeasonTitle.text = season == null ? T._("No current season") : season.Title;
        siteLoreText.text = season == null ? "" : (season.Description ?? "");
        siteLore.style.display = season != null && !string.IsNullOrEmpty(season.Description) ? DisplayStyle.Flex : DisplayStyle.None;
        int lvl = sp != null ? sp.Level : 0, max = season != null ? season.MaxLevel : 0;
        // With a known max level the line reads as level over max; with max 0 only the level
        // number is shown.
        siteLevelLine.text = max > 0 ? T._("Level {0} / {1}", lvl, max) : T._("Level {0}", lvl);
        var fill = siteGauge.Q(null, "fill");
        // Gauge width is level over max as a percentage, clamped to 0 to 100; level 12 of 40 gives
        // 30%, and max 0 gives an empty gauge.
        if (fill != null) fill.style.width = Length.Percent(max > 0 ? Mathf.Clamp01((float)lvl / max) * 100f : 0f);
        siteClaim.style.display = sp != null && sp.HasUnclaimedRewards ? DisplayStyle.Flex : DisplayStyle.None;
        // The countdown is rebuilt every call, so a season that has ended leaves the clock empty.
        siteCountdownHost.Clear();
        if (season != null && season.EndTimestamp > AcuteUtils.Timestamp) {
            // The end time is copied into a local so the countdown closure keeps the value it saw
            // at this call.
            var end = season.EndTimestamp;
            siteCountdownHost.Add(NewUI.UITK.Countdown(() => end - AcuteUtils.Timestamp, true));
        }
    }

    // Toolbar = one line: grow-search + pills (Status / Sort)
    private VisualElement BuildSiteToolbar() {
        var tb = NewUI.UITK.E("msn-toolbar");
        VisualElement pills = NewUI.UITK.E("msn-tools");
        // The chip lists are cleared before being refilled so RefreshFilterChips only sees the
        // chips of this build.
        statusChips.Clear();
        var statusChips3 = new VisualElement[3];
        // Order is fixed by site: All | In progress | Completed.
        var statusLabels = new[] { T._("All"), T._("In progress"), T._("Completed") };
        for (int i = 0; i < 3; i++) {
            int idx = i;
            // Pills start active according to the current presenter filter; later changes go
            // through RefreshFilterChips.
            var pill = NewUI.UITK.E(i == statusFilter ? "msn-pill act" : "msn-pill");
            pill.Add(NewUI.UITK.L("msn-pill-t", statusLabels[i]));
            siteStatusCounts[i] = NewUI.UITK.L("msn-pill-n", "");
            pill.Add(siteStatusCounts[i]);
            NewUI.UITK.OnClick(pill, () => Presenter.SetStatus(idx));
            statusChips3[i] = pill;
            // statusChips is filled in filter-index order, which RefreshFilterChips relies on,
            // even though the pills are displayed in a different order below.
            statusChips.Add(pill);
        }
        // Group order per site: In progress · Completed · All
        pills.Add(statusChips3[1]);
        pills.Add(statusChips3[2]);
        pills.Add(statusChips3[0]);

        sortChips.Clear();
        var sort = NewUI.UITK.E("msn-sort");
        var sortLabels = new[] { T._("By date"), T._("By progression") };
        for (int i = 0; i < 2; i++) {
            int idx = i;
            // Sort index 0 is by date and 1 by progression, matching the presenter's sort mode.
            var o = NewUI.UITK.L(i == sortMode ? "msn-sort-o act" : "msn-sort-o", sortLabels[i]);
            NewUI.UITK.OnClick(o, () => Presenter.SetSort(idx));
            sortChips.Add(o);
            sort.Add(o);
        }
        pills.Add(sort);

        // Search grows with the width; pills follow on the same line.
        var search = BuildSearchBox();
        search.AddToClassList("msn-search");
        tb.Add(search);
        tb.Add(pills);
        return tb;
    }

    /// <summary>
    /// Site sections: while searching, only the Search results section; else
    /// the season group (when seasons are unlocked) and the classic group with
    /// its sub-tabs. The status filter counts follow the regular missions.
    /// </summary>
    private void SiteRenderMissions() {
        // Reset first so a search render, which returns early, leaves no stale classic section for
        // the jump bar.
        siteClassicSec = null;   // site groups inline, no standalone classic section
        var classic = Presenter.AllRegular();
        siteStatusCounts[0].text = classic.Count.ToString();
        // Counts split by done state: with 10 missions and 4 done, the pills read 10, 6 and 4.
        siteStatusCounts[1].text = classic.Count(m => !m.IsDone).ToString();
        siteStatusCounts[2].text = classic.Count(m => m.IsDone).ToString();

        // While searching only the results section is built, with category names shown on each row
        // since results mix categories.
        if (Searching) {
            var sec = SiteSection(T._("Search results"), null);
            sec.Add(SiteList(Presenter.SearchResults(), true));
            missionList.Add(sec);
            return;
        }
        if (SeasonsUnlocked) {
            var seasonSec = SiteSection(T._("Season missions"), null);
            // Seasonal scope is 1, so these three tabs map to category ids 3, 4 and 5.
            seasonSec.Add(SiteTabs(1, new[] { T._("Character of the day"), T._("Story of the week"), T._("Season challenges") }));
            seasonSec.Add(SiteList(ScopeMissions(1), false));
            missionList.Add(seasonSec);
        }
        int doneClassic = Presenter.DoneClassic();
        var aside = NewUI.UITK.E("msn-stat");
        aside.Add(NewUI.UITK.L("msn-stat-n komik", doneClassic.ToString()));
        aside.Add(NewUI.UITK.L("msn-stat-t", T._("missions completed")));
        siteClassicSec = SiteSection(T._("Classic missions"), aside);
        // Classic scope 0 maps these tabs to category ids 0, 1 and 2.
        siteClassicSec.Add(SiteTabs(0, new[] { T._("Daily"), T._("Weekly"), T._("Permanent") }));
        siteClassicSec.Add(NewUI.UITK.L("msn-intro", T._("They do not raise your season level.")));
        siteClassicSec.Add(SiteList(ScopeMissions(0), false));
        missionList.Add(siteClassicSec);
    }

    /// <summary>Filtered missions of a group scope, sorted for its layout.</summary>
    private IEnumerable<PlayerMission> ScopeMissions(int scope) {
        return Presenter.ScopeMissions(scope);
    }

    private static VisualElement SiteSection(string title, VisualElement aside) {
        var sec = NewUI.UITK.E("msn-sec");
        var head = NewUI.UITK.E("msn-sec-h");
        head.Add(NewUI.UITK.L("msn-sec-t komik", title));
        if (aside != null) head.Add(aside);
        sec.Add(head);
        return sec;
    }

    /// <summary>
    /// Builds three sub-tabs for a scope; each shows the count the presenter reports as left for
    /// its category id, and the active one is the last sub-tab picked in that scope.
    /// </summary>
    private VisualElement SiteTabs(int scope, string[] labels) {
        var tabs = NewUI.UITK.E("msn-tabs");
        for (int i = 0; i < 3; i++) {
            int idx = i;
            // Category id = scope * 3 + tab index, e.g. seasonal tab 2 is id 5.
            int left = Presenter.LeftIn(scope * CATS_PER_SCOPE + i);
            var t = NewUI.UITK.E(Presenter.LastSubInScope(scope) == i ? "msn-tab act" : "msn-tab");
            t.Add(NewUI.UITK.L("msn-tab-t", labels[i]));
            // A count is shown only when it is positive, so finished categories show just their
            // label.
            if (left > 0) t.Add(NewUI.UITK.L("msn-tab-n", left.ToString()));
            // Passes false as the third argument, while the segmented control in RefreshTabs
            // passes true for the same call.
            NewUI.UITK.OnClick(t, () => Presenter.SelectSub(scope, idx, false));
            tabs.Add(t);
        }
        return tabs;
    }

    /// <summary>Site .msn-list: flat separator rows.</summary>
    private VisualElement SiteList(IEnumerable<PlayerMission> list, bool showCategory) {
        var box = NewUI.UITK.E("msn-list");
        foreach (var pM in list) box.Add(SiteMissionRow(pM, showCategory));
        if (box.childCount == 0) box.Add(NewUI.UITK.L("tiny t3 empty-note", T._("No mission here.")));
        return box;
    }

    /// <summary>Site .msm row: icon, name + description + progress, then aside (bonus lv., gift, time, category).</summary>
    private VisualElement SiteMissionRow(PlayerMission pM, bool showCategory) {
        var m = pM.Mission;
        var r = NewUI.UITK.E(pM.IsDone ? "msn-row done" : "msn-row");
        if (m.IsBlackMarket()) r.AddToClassList("bm");
        bool contract = Presenter.IsContractTask(pM);
        if (contract) r.AddToClassList("kc-mrow");   // Kate's contract task: faint blue-grey box
        // Missions share the unified rarity border language (m.Rarity → color)
        if (!string.IsNullOrEmpty(m.Rarity)) r.style.borderLeftColor = RarityConfig.GetRarityColor(RarityConfig.ToRarity(m.Rarity));
        var sprite = MissionIcon(m.IconName);
        var ic = NewUI.UITK.E("msn-ic");
        if (sprite != null) ic.style.backgroundImage = new StyleBackground(sprite);
        r.Add(ic);
        var b = NewUI.UITK.E("msn-row-t");
        b.Add(NewUI.UITK.L("msn-name komik", m.Name));
        b.Add(NewUI.UITK.RichText("msn-desc", GetDescriptionText(pM)));
        if (!pM.IsDone) {
            var prog = NewUI.UITK.E("mprog-row");
            // Progress ratio is player quantity over mission goal; 3 of 10 gives 0.3, and a goal
            // of 0 gives an empty bar instead of a division by zero.
            prog.Add(NewUI.UITK.Bar(m.Quantity > 0 ? (float)pM.Quantity / m.Quantity : 0f));
            prog.Add(NewUI.UITK.L("mprog", pM.Quantity + " / " + m.Quantity));
            b.Add(prog);
        }
        if (contract) b.Add(NewUI.UITK.L("kc-mrow-lbl", T._("Reward in Kate's box")));
        r.Add(b);
        var side = NewUI.UITK.E("msn-side");
        // Missions worth more than one level get the double class on their level badge.
        if (m.Points > 0) side.Add(NewUI.UITK.L(m.Points > 1 ? "msn-points komik double" : "msn-points komik", T._("+{0} lv.", m.Points)));
        if (HasPrizes(pM)) side.Add(NewUI.UITK.L("fas msn-gift", "\uf06b"));
        // Countdown only for missions not done and still running; the end value is copied so the
        // closure ignores later changes to the mission.
        if (m.DateEnd > AcuteUtils.Timestamp && !pM.IsDone) {
            long end = m.DateEnd;  // capture value, NOT the mutable mission object
            side.Add(NewUI.UITK.Countdown(() => end - AcuteUtils.Timestamp, true, "msn-time"));
        }
        if (showCategory) side.Add(NewUI.UITK.L("msn-cat", CategoryName(m.CategoryID)));
        if (pM.IsDone) side.Add(NewUI.UITK.L("fa msn-check", "\uf058"));
        r.Add(side);
        // Rows open the mission through the presenter with prizes off, unlike OnMissionClick's
        // default.
        NewUI.UITK.OnClick(r, () => OnMissionClick(pM, false));
        return r;
    }

    /// <summary>
    /// An empty category key yields an empty string, so nothing is translated for unknown
    /// categories.
    /// </summary>
    private string CategoryName(int categoryID) {
        string key = MissionsPresenter.CategoryKey(categoryID);
        return key.Length > 0 ? T._(key) : "";
    }

    /// <summary>
    /// Loads the mission sprite from Resources; if none exists and the name starts with "ld" and is
    /// longer than two characters, it retries without that prefix, so "ldabc" falls back to
    /// "Missions/abc".
    /// </summary>
    private static Sprite MissionIcon(string iconName) {
        if (string.IsNullOrEmpty(iconName)) return null;
        var sprite = Resources.Load<Sprite>("Missions/" + iconName);
        if (sprite == null && iconName.StartsWith("ld", System.StringComparison.Ordinal) && iconName.Length > 2)
            sprite = Resources.Load<Sprite>("Missions/" + iconName.Substring(2));
        return sprite;
    }

    // ---------------- Site season track ----------------
    private void DisplaySiteTrack(List<SeasonLevel> levels) {
        // The season end timestamp keys the static caches; a different season, or no season (key
        // 0), invalidates them.
        int seasonKey = currentMissionSeason != null ? currentMissionSeason.EndTimestamp : 0;
        if (seasonKey != levelDescsSeason) {   // cached rewards belong to another season
            levelDescs.Clear();
            levelRewards.Clear();
            levelDescsSeason = seasonKey;
        }
        siteLevels = levels;
        siteTiers.Clear();
        descQueue.Clear();
        descAsked.Clear();
        descInFlight = 0;
        trackBox.Clear();
        sitePrisma = null;
        trackBox.AddToClassList("stack");
        // Focus becomes the last level that is available and unclaimed; if none, the first locked
        // level; if none, level 0. For claimed, claimed, ready, ready, locked, focus is index 3.
        int focus = -1, firstLocked = -1;
        for (int i = 0; i < levels.Count; i++) {
            var level = levels[i];
            var tier = SiteTier(level);
            siteTiers[level.ID] = tier;
            trackBox.Add(tier);
            if (level.Available && !level.Claimed) focus = i;
            else if (!level.Available && firstLocked < 0) firstLocked = i;
        }
        // Needs siteTiers filled, so it runs after the loop; it does nothing if the season is not
        // loaded yet and is retried by DisplaySeasonInfos.
        PlacePrismaZone();
        if (focus < 0) focus = firstLocked < 0 ? 0 : firstLocked;
        // Runs after focus is resolved, so an empty level list still calls with index 0 and just
        // queues nothing.
        RequestDescsAround(focus);
        if (!trackScrollHooked && trackScroll != null) {
            trackScrollHooked = true;
            // One subscription for the view's lifetime: scrolling the track queues reward requests
            // for tiers near the viewport.
            trackScroll.horizontalScroller.valueChanged += _ => RequestVisibleDescs();
        }
        VisualElement target;
        // The scroll is deferred through the helper with a 32 argument, as layout of the new tiers
        // is not yet done; an empty level list skips it since focus 0 is not below the count.
        if (focus < levels.Count && siteTiers.TryGetValue(levels[focus].ID, out target) && trackScroll != null)
            NewUI.UITK.Once(trackBox, () => NewUI.UITK.SafeScrollTo(trackScroll, target), 32);
    }

    /// <summary>
    /// Scrolls the track to the same focus tier DisplaySiteTrack picks; with no track built yet it
    /// requests one instead.
    /// </summary>
    private void JumpToMyLevel() {
        if (siteLevels == null || siteLevels.Count == 0 || trackScroll == null) {
            DisplaySeasonTrack();
            return;
        }
        int focus = -1, firstLocked = -1;
        for (int i = 0; i < siteLevels.Count; i++) {
            if (siteLevels[i].Available && !siteLevels[i].Claimed) focus = i;
            else if (!siteLevels[i].Available && firstLocked < 0) firstLocked = i;
        }
        if (focus < 0) focus = firstLocked < 0 ? 0 : firstLocked;
        VisualElement tier;
        // No tier for the focus level means the track is from another build; nothing is scrolled.
        if (!siteTiers.TryGetValue(siteLevels[focus].ID, out tier)) return;
        // Stops drag momentum first so an ongoing fling does not override the programmatic scroll.
        NewUI.UITK.StopDragScroll(trackScroll);
        NewUI.UITK.SafeScrollTo(trackScroll, tier);
        // Vertical offset is forced back to 0 so the horizontal track never stays shifted
        // vertically.
        trackScroll.scrollOffset = new Vector2(trackScroll.scrollOffset.x, 0f);
        RequestVisibleDescs();
    }

    // The prisma zone sits right before the first level past the free ones.
    private void PlacePrismaZone() {
        int maxFree = currentMissionSeason != null ? currentMissionSeason.MaxFreeLevel : 0;
        if (sitePrisma != null || maxFree <= 0 || trackBox == null) return;
        VisualElement firstPaid;
        // Bails out when no tier has that ID or the tier was detached from the current track.
        if (!siteTiers.TryGetValue(maxFree + 1, out firstPaid) || firstPaid.parent != trackBox) return;
        int at = trackBox.IndexOf(firstPaid);
        sitePrisma = PrismaZone();
        trackBox.Insert(at, sitePrisma);
    }

    private void JumpToPrisma() {
        if (sitePrisma == null || trackScroll == null) return;
        NewUI.UITK.StopDragScroll(trackScroll);
        NewUI.UITK.SafeScrollTo(trackScroll, sitePrisma);
        trackScroll.scrollOffset = new Vector2(trackScroll.scrollOffset.x, 0f);
        RequestVisibleDescs();
    }

    /// <summary>
    /// Two scrolls in sequence: the page brings the track into view, then the track moves to the
    /// player's level.
    /// </summary>
    private void ShowMyLevelOnTrack() {
        var page = ScrollOf(content);
        if (page != null && siteTrackBg != null) NewUI.UITK.SafeScrollTo(page, siteTrackBg);
        JumpToMyLevel();
    }

    private static VisualElement PrismaZone() {
        var zone = NewUI.UITK.E("stier-prisma");
        var tex = PrismaGradient();
        if (tex != null) zone.style.backgroundImage = new StyleBackground(tex);
        var title = NewUI.UITK.L("stier-prisma-t komik", T._("Prisma zone").ToUpperInvariant());
        title.pickingMode = PickingMode.Ignore;
        zone.Add(title);
        return zone;
    }

    // Vertical rainbow strip, built once and shared.
    private static Texture2D PrismaGradient() {
        if (prismaTex != null) return prismaTex;
        var stops = new[] {
            new Color(1f, 0.35f, 0.8f), new Color(0.65f, 0.4f, 1f), new Color(0.35f, 0.6f, 1f),
            new Color(0.3f, 0.95f, 0.95f), new Color(0.45f, 1f, 0.55f), new Color(1f, 0.95f, 0.4f),
            new Color(1f, 0.6f, 0.35f)
        };
        var tex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        prismaTex = tex;
        for (int y = 0; y < 64; y++) {
            // Row 0 is the texture's bottom, so pos runs from 6 at y 0 down to 0 at y 63, putting
            // the first stop at the top.
            float pos = (1f - y / 63f) * (stops.Length - 1);
            // Clamping seg to 5 keeps seg + 1 inside the array: at y 0, pos 6 gives seg 5 and
            // weight 1, i.e. the last stop.
            int seg = Mathf.Min(stops.Length - 2, (int)pos);
            prismaTex.SetPixel(0, y, Color.Lerp(stops[seg], stops[seg + 1], pos - seg));
        }
        // Uploads the pixels and makes the texture no longer readable, so pixels cannot be set on
        // it again.
        prismaTex.Apply(false, true);
        return prismaTex;
    }

    /// <summary>
    /// Creates a tier in one of three states (claimed, locked, ready) with a wait placeholder as
    /// art; cached rewards replace the placeholder at once, otherwise FillTier does it when a
    /// request returns.
    /// </summary>
    private VisualElement SiteTier(SeasonLevel level) {
        var tier = NewUI.UITK.E("stier" + (level.Claimed ? " claimed" : !level.Available ? " locked" : " ready"));
        var art = NewUI.UITK.E("stier-art");
        art.Add(NewUI.UITK.L("stier-wait", "…"));
        tier.Add(art);
        if (level.Claimed) {
            tier.Add(NewUI.UITK.L("fas stier-ok", "\uf00c"));
        } else if (!level.Available) {
            tier.Add(NewUI.UITK.L("fas stier-lock", "\uf023"));
        } else {
            var dot = NewUI.UITK.NotifDot("dot stier-notif");
            dot.pickingMode = PickingMode.Ignore;
            tier.Add(dot);
        }
        tier.Add(NewUI.UITK.L("stier-n komik", level.ID.ToString()));
        NewUI.UITK.MakeNavigable(tier);
        NewUI.UITK.OnClick(tier, () => SiteTierClick(level));
        // Registered here as well as by the caller so FillTier below can find the tier by ID.
        siteTiers[level.ID] = tier;
        if (levelDescs.ContainsKey(level.ID) || levelRewards.ContainsKey(level.ID)) FillTier(level.ID);
        return tier;
    }

    /// <summary>
    /// Queues the level IDs from index - 10 up to index + 9, clipped to the list, then starts as
    /// many requests as the limit allows.
    /// </summary>
    private void RequestDescsAround(int index) {
        if (siteLevels == null) return;
        int from = Mathf.Max(0, index - TrackDescAround);
        int to = Mathf.Min(siteLevels.Count, index + TrackDescAround);
        for (int i = from; i < to; i++) QueueDesc(siteLevels[i].ID);
        PumpDescs();
    }

    /// <summary>
    /// Queues every tier whose box lies within 200 pixels of the visible track window, so nearby
    /// tiers are filled before they scroll into view.
    /// </summary>
    private void RequestVisibleDescs() {
        if (trackScroll == null || siteLevels == null) return;
        float left = trackScroll.scrollOffset.x;
        float right = left + trackScroll.layout.width;
        foreach (var kv in siteTiers) {
            var rect = kv.Value.layout;
            if (rect.xMax >= left - 200f && rect.xMin <= right + 200f) QueueDesc(kv.Key);
        }
        PumpDescs();
    }

    /// <summary>
    /// Skips levels already cached or already queued in this build; HashSet.Add returns false for
    /// duplicates.
    /// </summary>
    private void QueueDesc(int id) {
        if (levelDescs.ContainsKey(id) || levelRewards.ContainsKey(id) || !descAsked.Add(id)) return;
        descQueue.Enqueue(id);
    }

    // At most TrackDescConcurrency reward requests in flight at once.
    private void PumpDescs() {
        // Starts requests until three are in flight or the queue is empty; each reply frees a slot
        // and pumps again.
        while (descInFlight < TrackDescConcurrency && descQueue.Count > 0) {
            int id = descQueue.Dequeue();
            var level = siteLevels != null ? siteLevels.Find(l => l.ID == id) : null;
            // An ID that is no longer in the level list is dropped without using a slot.
            if (level == null) continue;
            descInFlight++;
            Services.GetSeasonLevelReward(level, (rewards, desc) => {
                descInFlight--;
                // Null replies are stored as empty lists so the level counts as cached and is not
                // requested again; empty description lines are removed.
                levelRewards[id] = rewards ?? new List<Reward>();
                levelDescs[id] = (desc ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                // A reply arriving after the view is destroyed updates the caches but touches no
                // elements and stops pumping.
                if (this != null && trackBox != null) {
                    FillTier(id);
                    PumpDescs();
                }
            });
        }
    }

    /// <summary>
    /// Replaces a tier's art with the prize picked by PrizeOf and its name label; does nothing if
    /// the tier or its art slot is missing.
    /// </summary>
    private void FillTier(int id) {
        VisualElement tier;
        if (!siteTiers.TryGetValue(id, out tier)) return;
        var art = tier.Q(null, "stier-art");
        if (art == null) return;
        art.Clear();
        string name;
        bool face;
        art.Add(PrizeOf(id, out name, out face));
        // The wide class is set only when a card face is shown, and removed otherwise so a
        // refilled tier can shrink again.
        tier.EnableInClassList("wide", face);
        // Removes any name label left from an earlier fill so refills do not stack labels.
        tier.Q<Label>(null, "stier-name")?.RemoveFromHierarchy();
        if (!string.IsNullOrEmpty(name)) {
            var nameLbl = NewUI.UITK.L("stier-name komik", name.ToUpperInvariant());
            nameLbl.pickingMode = PickingMode.Ignore;
            art.Add(nameLbl);
        }
    }

    // Tier art: the reward card, a currency, a card back, or the gift glyph.
    private VisualElement PrizeOf(int id, out string name, out bool face) {
        name = null;
        face = false;
        List<Reward> rewards;
        if (levelRewards.TryGetValue(id, out rewards) && rewards.Count > 0) {
            var rewardCard = rewards[0].Card;
            if (rewardCard != null) {
                Card known;
                // Prefers the collection's copy of the card when it exists, falling back to the
                // reward's own card.
                Card card = MissionsSvc.TryCollectionCard(((Card)rewardCard).ID, out known) ? known : rewardCard;
                name = card.Name;
                face = true;
                return NewUI.UITK.CardThumb(card, rewardCard.Level, "stier-card", false);
            }
            string type = (rewards[0].Type ?? "").ToLowerInvariant();
            if (CurrencyIcons.Contains(type))
                return NewUI.RewardAnim.Element(type, (double)rewards[0].Value, "stier-cur-anim", false)
                    ?? NewUI.UITK.RichText("stier-cur", "<sprite name=" + type + ">", 40);
        }
        List<string> descs;
        // The first description line is skipped; only the second line, or an empty string, is
        // parsed.
        string line = (levelDescs.TryGetValue(id, out descs) ? descs.Skip(1) : Enumerable.Empty<string>()).FirstOrDefault() ?? "";
        var cards = CharRx.Matches(line);
        int cardId;
        Card found;
        // Exactly one card id that the collection knows shows its face at level 1; an unknown id
        // falls through to the checks below.
        if (cards.Count == 1 && int.TryParse(cards[0].Groups[1].Value, out cardId) && MissionsSvc.TryCollectionCard(cardId, out found)) {
            name = found.Name;
            face = true;
            return NewUI.UITK.CardThumb(found, 1, "stier-card", false);
        }
        // Several card ids show a generic card back.
        if (cards.Count > 1) return NewUI.RewardsPreview.CardBack(Array.Empty<string>());
        var icon = IconRx.Match(line);
        if (icon.Success) {
            string key = icon.Groups[1].Value;
            if (CurrencyIcons.Contains(key))
                return NewUI.RewardAnim.Element(key, 0d, "stier-cur-anim", false)
                    ?? NewUI.UITK.RichText("stier-cur", "<sprite name=" + key + ">", 40);
            // A sprite key that is not a currency is passed to the card back.
            return NewUI.RewardsPreview.CardBack(new[] { key });
        }
        return GiftIcon("stier-gift");
    }

    /// <summary>
    /// Opens the reward preview for a level, fetching its rewards first when neither cache has
    /// them; the fetched reply also fills the tier.
    /// </summary>
    private void SiteTierClick(SeasonLevel level) {
        int id = level.ID;
        void Preview() {
            var prizes = new List<NewUI.RewardsPreview.Prize>();
            List<Reward> rewards;
            // Structured rewards win; description lines are used only when no reward list is
            // cached or it is empty.
            if (levelRewards.TryGetValue(id, out rewards) && rewards.Count > 0) {
                foreach (var reward in rewards) {
                    Card known;
                    Card card = reward.Card != null && MissionsSvc.TryCollectionCard(((Card)reward.Card).ID, out known) ? known : reward.Card;
                    string type = (reward.Type ?? "").ToLowerInvariant();
                    VisualElement visual;
                    // The card level comes from the reward's own card even when the collection
                    // copy is shown.
                    if (card != null) visual = NewUI.UITK.CardThumb(card, reward.Card.Level, "rwp-card", false);
                    else if (CurrencyIcons.Contains(type))
                        visual = NewUI.RewardAnim.Element(type, (double)reward.Value, "rwp-cur-anim", true)
                            ?? NewUI.UITK.RichText("rwp-cur", "<sprite name=" + type + ">", 56);
                    else visual = NewUI.RewardsPreview.CardBack(Array.Empty<string>());
                    var prize = new NewUI.RewardsPreview.Prize();
                    prize.Visual = visual;
                    // Cards are labelled by name, other rewards by their value formatted as a
                    // number.
                    prize.Label = card != null ? card.Name : BradaRio.GetCleanNumber(reward.Value);
                    prize.Komik = card == null;
                    prizes.Add(prize);
                }
            } else {
                List<string> descs;
                if (levelDescs.TryGetValue(id, out descs))
                    foreach (var line in descs.Skip(1)) prizes.Add(NewUI.RewardsPreview.FromServerLine(line));
            }
            // Counts every claimable level in the current track, so the Claim all button appears
            // from any tier, even a locked one.
            int claimable = siteLevels != null ? siteLevels.Count(l => l.Available && !l.Claimed) : 0;
            string sub = level.Claimed ? T._("Already claimed")
                : level.Available ? T._("Unlocked: claim it now") : T._("Unlocked at season level {0}", id);
            NewUI.RewardsPreview.Show(T._("Season level") + " " + id, sub, prizes,
                claimable > 0 ? T._("Claim all ({0})", claimable) : null,
                claimable > 0 ? new Action(ClaimAllLevels) : null, null, null);
        }
        if (levelDescs.ContainsKey(id) || levelRewards.ContainsKey(id)) {
            Preview();
            return;
        }
        Services.GetSeasonLevelReward(level, (rewards, desc) => {
            levelRewards[id] = rewards ?? new List<Reward>();
            levelDescs[id] = (desc ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            FillTier(id);
            Preview();
        });
    }

    // Claims every claimable level one after the other, then shows all rewards at once.
    private void ClaimAllLevels() {
        if (siteLevels == null) return;
        // Snapshot of the claimable levels taken once, so levels marked claimed during the chain
        // do not change the list being walked.
        var todo = siteLevels.Where(l => l.Available && !l.Claimed).ToList();
        var all = new List<Reward>();
        void ClaimNext(int i) {
            if (i >= todo.Count) {
                // The rewards screen opens only when at least one reward came back; the refreshes
                // run regardless.
                if (all.Count > 0) Services.ShowRewards(all);
                DisplaySeasonTrack();
                Services.RefreshHomeNotifications();
                RefreshSeasonNotification();
                return;
            }
            var level = todo[i];
            Services.ClaimSeasonLevelReward(level, rewards => {
                level.Claimed = true;
                // Cached rewards for a claimed level are dropped, so its tier is fetched again on
                // the next track build.
                levelRewards.Remove(level.ID);
                levelDescs.Remove(level.ID);
                if (rewards != null) all.AddRange(rewards);
                ClaimNext(i + 1);
            });
        }
        ClaimNext(0);
    }

    /// <summary>
    /// Creates the presenter on first access and subscribes OnPresenterChanged once; any member
    /// that touches Presenter, even before PreInitialize, triggers this.
    /// </summary>
    public MissionsPresenter Presenter {
        get {
            if (presenter == null) {
                presenter = new MissionsPresenter(new MissionsData(), new MissionsNavigation());
                presenter.Changed += OnPresenterChanged;
            }
            return presenter;
        }
    }

    private Dictionary<int, List<PlayerMission>> missions => Presenter.Missions;
    private MissionSeason currentMissionSeason => Presenter.Season;
    private SeasonPlayer currentSeasonPlayer => Presenter.SeasonPlayer;
    private int curCat => Presenter.CurCat;
    private int statusFilter => Presenter.StatusFilter;
    private int sortMode => Presenter.SortMode;
    /// <summary>
    /// Write-only switches that are passed straight to the presenter.
    /// </summary>
    public bool ShouldForceUnfinishedFilter { set => Presenter.ForceUnfinished = value; }
    public bool ShouldForcePermanentFilter { set => Presenter.ForcePermanent = value; }

    /// <summary>Current scope: 0 standard, 1 seasonal (MissionsPresenter.CatId order).</summary>
    private int Scope => Presenter.Scope;
    private static int CatId(int idx) => MissionsPresenter.CatId(idx);

    private bool SeasonsUnlocked => Presenter.SeasonsUnlocked;

    // ---------------- Composition ----------------
    private IMissionsViewComposition Composition => composition ?? (composition = CreateComposition(NewUI.UiPlatforms.Current()));
    private IMissionsViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IMissionsViewComposition>(p);

    /// <summary>
    /// Unsubscribes before disposing so a late change event cannot reach a destroyed view.
    /// </summary>
    private void OnDestroy() {
        if (presenter != null) presenter.Changed -= OnPresenterChanged;
        presenter?.Dispose();
    }

    /// <summary>
    /// Each set flag repaints one part; several flags in one event are handled in the order
    /// written, with Loaded first so the page is visible before its parts fill.
    /// </summary>
    private void OnPresenterChanged(MissionsChange c) {
        if ((c & MissionsChange.Loaded) != 0) {
            skeleton.style.display = DisplayStyle.None;
            // Without this the page stays on the skeleton, since nothing else shows mainContent.
            mainContent.style.display = DisplayStyle.Flex;  // there or we stay on skeleton, forever
            seasonSection.style.display = SeasonsUnlocked ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if ((c & MissionsChange.Season) != 0) DisplaySeasonInfos(currentMissionSeason, currentSeasonPlayer);
        if ((c & MissionsChange.Track) != 0) DisplaySeasonTrack();
        if ((c & MissionsChange.Tabs) != 0) RefreshTabs();
        if ((c & MissionsChange.Filters) != 0) RefreshFilterChips();
        if ((c & MissionsChange.List) != 0) RenderMissions();
        if ((c & MissionsChange.Contract) != 0) BuildContractBlock();
        if ((c & MissionsChange.Dares) != 0) {
            BuildDaresEncart();
            // After the dares repaint the minute timer coroutine is started through SecureStart
            // with its field passed by ref.
            Coroutines.SecureStart(MissionTimers(), ref missionTimersCr);
        }
    }

    /// <summary>
    /// Setup sequence: enter the screen, wait for the document root, build the tree, show the
    /// skeleton, start the load, then subscribe to contract changes and request a refresh.
    /// </summary>
    protected override IEnumerator PreInitialize() {
        Services.EnterScreen(gameObject);
        while (document == null || document.rootVisualElement == null) yield return null;
        BuildSkeleton();
        Telemetry.ScreenView("missions_view");
        skeleton.style.display = DisplayStyle.Flex;
        StartLoad();
        // Removing before adding keeps a single subscription when the view is initialized again.
        Services.ContractChanged -= OnContractChanged;
        Services.ContractChanged += OnContractChanged;
        // The refresh is requested only after the handler is attached, so its answer is not
        // missed.
        Services.RefreshContract();   // our events must be live already
        yield return null;
    }

    protected override IEnumerator PostInitializeWithAnimationsDone() {
        yield return null;
    }

    /// <summary>
    /// Closing the sheet also unregisters its Escape action; the contract handler is detached until
    /// the next PreInitialize.
    /// </summary>
    void OnDisable() { CloseDareCandidatesSheet(); Services.ContractChanged -= OnContractChanged; }

    private void OnContractChanged() {
        // Late reply after Destroy (Unity "fake null") or hidden view: no rows repaint.
        if (this == null || !isActiveAndEnabled) return;
        BuildContractBlock();
        RenderMissions();
    }

    private void StartLoad() => Presenter.Load();

    // Public entry point for an external refresher: skip a destroyed or
    // inactive view.
    public void RefreshMissionsList() {
        // The predicate lets the presenter skip work once the view is inactive.
        Presenter.Refresh(() => isActiveAndEnabled);
    }

    // Kate's contract box at the TOP of the missions page: 3 progress bars, box gauge, countdown
    private void BuildContractBlock() {
        if (contractBox == null) return;
        contractBox.Clear();
        var c = Services.LastContract;
        if (c == null || !c.IsOpen) return;
        contractBox.Add(BuildSecHeader(T._("Kate's contract")));
        var panel = NewUI.UITK.E("kc-panel");
        var head = NewUI.UITK.E("kc-head");
        var box = NewUI.UITK.E("kc-box");
        var claim = Services.LastContractClaim;
        // The gold look requires the box opened and a gold claim result.
        bool goldOpened = c.BoxOpened && claim != null && claim.IsGold;
        box.AddToClassList(c.BoxOpened ? "opened" : c.BoxCanOpen ? "ready" : "locked");
        if (goldOpened) box.AddToClassList("gold");
        box.Add(NewUI.UITK.L("fas kc-box-ic", c.BoxOpened ? "\uf49e" : c.BoxCanOpen ? "\uf06b" : "\uf023"));
        head.Add(box);
        var info = NewUI.UITK.E("kc-info");
        info.Add(NewUI.UITK.L("kc-state", c.BoxOpened
            ? (goldOpened ? T._("Golden box opened") : T._("Box opened"))
            : c.BoxCanOpen ? T._("Your box is ready") : T._("Finish the three tasks to open the box")));
        var deadline = NewUI.UITK.L("kc-timer", "");
        // Formats the seconds left as hours, minutes and seconds; 3725 seconds reads 01:02:05.
        void Upd() {
            long t = c.SecondsLeft;
            deadline.text = T._("Ends in {0}", string.Format("{0:00}:{1:00}:{2:00}", t / 3600, (t / 60) % 60, t % 60));
        }
        Upd();
        // Ticks every second via the label's scheduler for as long as the label exists.
        deadline.schedule.Execute(Upd).Every(1000);
        info.Add(deadline);
        head.Add(info);
        panel.Add(head);
        foreach (var t in c.Tasks) panel.Add(BuildContractTask(t));
        if (c.CardSize > 0) {
            // Fidelity card: stamped circles, the last one marked.
            var card = NewUI.UITK.E("kc-card");
            for (int i = 0; i < c.CardSize; i++) {
                // Stamps before CardStamps are checked; the rest show their number starting at 1,
                // and the final stamp gets the last class.
                var stamp = NewUI.UITK.L(i < c.CardStamps ? "fas kc-stamp on" : "fas kc-stamp",
                    i < c.CardStamps ? "\uf00c" : (i + 1).ToString());
                if (i == c.CardSize - 1) stamp.AddToClassList("last");
                card.Add(stamp);
            }
            panel.Add(card);
            if (c.CardJokerUsed)
                panel.Add(NewUI.UITK.L("tiny t3 kc-note", T._("Joker used: one more missed day starts a new card.")));
        }
        if (c.BoxCanOpen && !c.BoxOpened) {
            Label cta = null;
            // The button disables itself on click so a second tap cannot send another claim before
            // the repaint.
            cta = NewUI.UITK.Btn("gbtn komik block kc-cta", T._("Open the box"), () => {
                cta.SetEnabled(false);
                Presenter.ClaimContract();
            });
            panel.Add(cta);
        }
        contractBox.Add(panel);
    }

    /// <summary>
    /// Contract task row: name, optional description, progress for unfinished tasks and a check
    /// when done; a goal of 0 gives an empty bar.
    /// </summary>
    private VisualElement BuildContractTask(ContractTask t) {
        var row = NewUI.UITK.E(t.IsDone ? "kc-task done" : "kc-task");
        var b = NewUI.UITK.E("mb");
        b.Add(NewUI.UITK.L("mn", t.Name));
        if (!string.IsNullOrEmpty(t.Description)) b.Add(NewUI.UITK.RichText("mdsc", t.Description));
        if (!t.IsDone) {
            var prog = NewUI.UITK.E("mprog-row");
            prog.Add(NewUI.UITK.Bar(t.Goal > 0 ? (float)t.Progress / t.Goal : 0f));
            prog.Add(NewUI.UITK.L("mprog", t.Progress + " / " + t.Goal));
            b.Add(prog);
        }
        row.Add(b);
        if (t.IsDone) row.Add(NewUI.UITK.L("chk fa", "\uf058"));
        NewUI.UITK.OnClick(row, () => {
            // Only opens the preview when at least one reward line is non-empty.
            if (t.RewardsDescription == null || !t.RewardsDescription.Any(p => !string.IsNullOrEmpty(p))) return;
            NewUI.RewardsPreview.ShowServerLines(t.Name, T._("Waiting in Kate's box:"), t.RewardsDescription);
        });
        return row;
    }

    /// <summary>Same-window repaint for the dare answer notify.</summary>
    public void RefreshDares() {
        // Skips destroyed or inactive views, so accept and decline callbacks after leaving the
        // page do nothing.
        if (this == null || !gameObject.activeInHierarchy) return;
        BuildDaresEncart();
    }

    /// <summary>
    /// Friend-dares encart on the missions page: incoming proposals
    /// (accept / decline), the dare I am running and the ones I sent.
    /// </summary>
    private void BuildDaresEncart() {
        if (daresBox == null) return;
        daresBox.Clear();
        if (!Services.DaresEnabled) return;

        Services.GetDaresState((proposed, active, outgoing, owedTotal, owedByTotal) => {
            // The reply may come after the box was removed from its panel, in which case nothing
            // is drawn.
            if (daresBox == null || daresBox.panel == null) return;   // async: screen may be gone
            daresBox.Clear();
            daresBox.Add(BuildSecHeader(" " + T._("Friend dares")));
            foreach (var d in proposed) daresBox.Add(BuildDareRow(d, true, true));
            if (active != null) daresBox.Add(BuildDareRow(active, true, false));
            foreach (var d in outgoing) daresBox.Add(BuildDareRow(d, false, false));
            // IDs of players already in a dare with me, taken from proposals, the active dare and
            // sent dares; they are excluded from the candidate list.
            var paired = new HashSet<long>();
            foreach (var d in proposed) paired.Add(d.IDChallenger);
            if (active != null) paired.Add(active.IDChallenger);
            foreach (var d in outgoing) paired.Add(d.IDTarget);
            var candHost = NewUI.UITK.E();
            daresBox.Add(candHost);
            BuildDareCandidates(candHost, paired);
            Services.RefreshDockNotifications();
        });
    }

    /// <summary>
    /// "Friends you can dare": followed players online, filtered to friends
    /// not engaged in a dare. The dock shows a small row with the count that
    /// opens the candidates popup.
    /// </summary>
    private void BuildDareCandidates(VisualElement host, HashSet<long> paired) {
        var hint = NewUI.UITK.L("msub", T._("Loading..."));
        host.Add(hint);
        Services.LoadOnlineFollowed((players, hasNext) => {
            if (host.panel == null) return;
            host.Remove(hint);
            // Friends only — other followed players cannot be dared.
            var candidates = players.Where(p => p.IsFriend && !paired.Contains(p.ID)).ToList();
            if (dareSheetList != null) FillDareCandidatesSheet(candidates);
            if (candidates.Count == 0) { host.Add(NewUI.UITK.L("msub", T._("No friend to dare right now"))); return; }
            host.Add(BuildDareCandidatesCountRow(candidates));
        });
    }

    /// <summary>Dock summary row: count of dareable friends → opens the scroll popup.</summary>
    private VisualElement BuildDareCandidatesCountRow(List<Player> candidates) {
        var r = NewUI.UITK.E("mrow dare-cands-row");
        var b = NewUI.UITK.E("mb");
        b.Add(NewUI.UITK.L("mn", candidates.Count == 1
            ? T._("1 friend you can dare") : T._("{0} friends you can dare", candidates.Count)));
        r.Add(b);
        r.Add(NewUI.UITK.L("dare-cands-chev", "\uf054"));
        NewUI.UITK.OnClick(r, () => OpenDareCandidatesSheet(candidates));
        return r;
    }

    /// <summary>Max-height scroll popup listing every dareable friend (one row each, Dare button).</summary>
    private void OpenDareCandidatesSheet(List<Player> candidates) {
        if (root == null || dareSheetRoot != null) return;
        dareSheetRoot = NewUI.UITK.E("gp-root dare-sheet-root");
        var scrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(scrim, CloseDareCandidatesSheet);
        dareSheetRoot.Add(scrim);

        var sheet = NewUI.UITK.E("sheet gp-sheet");
        NewUI.UITK.ClearDock(sheet);
        sheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E();
        titles.style.flexGrow = 1;
        titles.Add(NewUI.UITK.L("h3", T._("Friends you can dare")));
        head.Add(titles);
        head.Add(NewUI.UITK.CloseBtn(CloseDareCandidatesSheet));
        sheet.Add(head);
        var scroll = NewUI.UITK.SheetScroll();
        scroll.style.flexGrow = 1;            // fill the capped panel,
        scroll.style.minHeight = 0;           // otherwise the list grows with its rows
        NewUI.UITK.EnableSheetSwipe(scroll, sheet, CloseDareCandidatesSheet);
        // Stored so FillDareCandidatesSheet and BuildDareCandidates can refill the list while the
        // sheet is open.
        dareSheetList = scroll.contentContainer;
        sheet.Add(scroll);
        dareSheetRoot.Add(sheet);
        root.Add(dareSheetRoot);
        FillDareCandidatesSheet(candidates);

        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        if (dareSheetBackKey == null && MissionsSvc.Keyboard != null) {
            var evt = new UnityEvent();
            evt.AddListener(CloseDareCandidatesSheet);
            // Priority one above the current highest Escape action, so Escape closes this sheet
            // first.
            dareSheetBackKey = new KeyboardActionClass(
                MissionsSvc.Keyboard.GetHighestEscapePriority() + 1, KeyCode.Escape, evt, true);
            MissionsSvc.Keyboard.RegisterAction(dareSheetBackKey);
        }
    }

    private void FillDareCandidatesSheet(List<Player> candidates) {
        if (dareSheetList == null) return;
        dareSheetList.Clear();
        if (candidates.Count == 0) {
            dareSheetList.Add(NewUI.UITK.L("msub", T._("No friend to dare right now")));
            return;
        }
        foreach (var p in candidates) dareSheetList.Add(BuildDareCandidateRow(p));
    }

    /// <summary>
    /// Unregisters the Escape action, then clears the fields before the close animation, so the
    /// sheet can be opened again at once; the old root is removed when the animation ends.
    /// </summary>
    private void CloseDareCandidatesSheet() {
        if (dareSheetBackKey != null) {
            if (MissionsSvc.Keyboard != null) MissionsSvc.Keyboard.UnregisterAction(dareSheetBackKey);
            dareSheetBackKey = null;
        }
        if (dareSheetRoot == null) return;
        var r = dareSheetRoot;
        dareSheetRoot = null;
        dareSheetList = null;
        NewUI.UITK.CloseSheet(r.Q(null, "scrim"), r.Q(null, "gp-sheet"), () => r.RemoveFromHierarchy());
    }

    private VisualElement BuildDareCandidateRow(Player p) {
        var row = NewUI.UITK.E("mrow dare-row");
        var av = NewUI.UITK.E("mi dare-av");
        av.Add(NewUI.UITK.Avatar(p, "dare-av-img"));
        NewUI.UITK.OnClick(av, () => Presenter.ShowProfile(p));
        row.Add(av);
        var b = NewUI.UITK.E("mb");
        var nameRow = NewUI.UITK.E("nm-row");
        nameRow.Add(NewUI.UITK.L("mn", p.Name));
        var badge = NewUI.UITK.CertBadge(p, null);
        if (badge != null) nameRow.Add(badge);
        b.Add(nameRow);
        b.Add(NewUI.UITK.L("mdsc", T._("Online")));
        row.Add(b);
        var acts = NewUI.UITK.E("dare-acts");
        acts.Add(NewUI.UITK.Btn("btn sm primary", T._("Dare"), () => {
            CloseDareCandidatesSheet();
            // The sheet closes before the dare starts.
            Presenter.Dare(p);
        }));
        row.Add(acts);
        return row;
    }

    /// <summary>One dare row. iAmRunner: I run this dare; else I sent it.</summary>
    private VisualElement BuildDareRow(Dare d, bool iAmRunner, bool needsAnswer) {
        var row = NewUI.UITK.E("mrow dare-row");
        long otherID = iAmRunner ? d.IDChallenger : d.IDTarget;

        var av = NewUI.UITK.E("mi dare-av");
        row.Add(av);

        var b = NewUI.UITK.E("mb");
        b.Add(NewUI.UITK.L("mn", d.MissionLabel));
        var who = NewUI.UITK.L("mdsc", "");   // "{Name} dared you" → refreshed with the resolved player
        b.Add(who);

        // Live progress: my own mission for the dare I run, the other player's otherwise
        var pr = NewUI.UITK.E("mprog-row");
        // Progress stays hidden until SetDareProgress gets a quantity.
        pr.style.display = DisplayStyle.None;
        var bar = NewUI.UITK.Bar(0);
        bar.AddToClassList(iAmRunner ? "mine" : "theirs");
        var progTxt = NewUI.UITK.L("mprog", "");
        pr.Add(bar);
        pr.Add(progTxt);
        b.Add(pr);
        if (iAmRunner) {
            // My own progress comes from my local missions; the other player's needs a request.
            var pm = Presenter.FindPlayerMission(d.IDMission);
            if (pm != null) SetDareProgress(pm.Quantity);
        } else {
            Services.GetDarePlayerMissions((int)otherID, (dareable, reason, missions) => {
                // Ignores the reply when the row has left the panel.
                if (row.panel == null) return;
                var dm = missions.Find(x => x.IDMission == d.IDMission);
                if (dm != null) SetDareProgress(dm.Quantity);
            }, silent: true);
        }

        // Dares waiting for an answer show the ACCEPT deadline instead of the mission end.
        b.Add(DeadlineLabel(needsAnswer ? d.AcceptDeadline : d.MissionDateEnd, needsAnswer ? T._("{0} left to accept") : T._("{0} left")));
        row.Add(b);

        if (needsAnswer) {
            var acts = NewUI.UITK.E("dare-acts");
            acts.Add(NewUI.UITK.Btn("btn sm primary", T._("Accept"), () =>
                Presenter.AcceptDare(d, RefreshDares)));
            acts.Add(NewUI.UITK.Btn("btn sm", T._("Decline"), () =>
                Presenter.DeclineDare(d, RefreshDares)));
            row.Add(acts);
        }

        BindDarePlayer(av, who, otherID, iAmRunner, needsAnswer, d.Status);
        return row;

        void SetDareProgress(int quantity) {
            // A goal of 0 or less keeps the progress row hidden; otherwise 7 of 10 sets the bar to
            // 70%.
            if (d.QuantityGoal <= 0) return;
            var fill = bar.Q<VisualElement>(null, "fill");
            if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01((float)quantity / d.QuantityGoal) * 100f);
            progTxt.text = quantity + " / " + d.QuantityGoal;
            pr.style.display = DisplayStyle.Flex;
        }
    }

    /// <summary>
    /// Resolved players by ID for the process lifetime; failed lookups are not stored, so they are
    /// retried on the next build.
    /// </summary>
    private static readonly Dictionary<long, Player> darePlayers = new Dictionary<long, Player>();  // id → resolved player (session cache)

    /// <summary>Resolve the other player, then bind their avatar (profile tap) and the dare message.</summary>
    private void BindDarePlayer(VisualElement av, Label who, long otherID, bool iAmRunner, bool needsAnswer, int status) {
        Player p;
        if (darePlayers.TryGetValue(otherID, out p) && p != null) { BindP(p); return; }
        Services.FindPlayer(otherID, result => {
            if (result == null) return;
            darePlayers[otherID] = result;
            BindP(result);
        });
        void BindP(Player pl) {
            av.Clear();
            av.Add(NewUI.UITK.Avatar(pl, "dare-av-img"));
            NewUI.UITK.OnClick(av, () => Presenter.ShowProfile(pl));
            // Message depends on my role: asked to answer, running the dare, or sender waiting
            // (status 0) versus sender whose dare was taken.
            who.text = needsAnswer ? T._("{0} dared you", pl.Name)
                : iAmRunner ? T._("You took {0}'s dare", pl.Name)
                : status == 0 ? T._("Waiting for {0} to answer", pl.Name) : T._("{0} took your dare", pl.Name);
        }
    }

    /// <summary>"{0} left" label that ticks once a minute; empty once the end is past.</summary>
    private Label DeadlineLabel(long end, string pattern) {
        var lbl = NewUI.UITK.L("msub", "");
        void Tick() => lbl.text = end > AcuteUtils.Timestamp
            ? string.Format(pattern, BradaRio.GetTimerTextFromTimestamp((int)end)) : "";
        Tick();
        lbl.schedule.Execute(Tick).Every(60000);
        return lbl;
    }

    private Coroutine missionTimersCr;

    /// <summary>
    /// Every 60 seconds refreshes the timer labels in timerLabels; it ends when the view is
    /// destroyed or its GameObject deactivated.
    /// </summary>
    private IEnumerator MissionTimers() {
        while (this != null && gameObject.activeSelf) {   // stop pulse on Back → gameObject deactivated
            yield return new WaitForSecondsRealtime(60);
            if (this == null) yield break;
            long now = AcuteUtils.Timestamp;
            foreach (var (lbl, end) in timerLabels)
                if (lbl != null) lbl.text = end > now ? "\uf252 " + BradaRio.GetTimerTextFromTimestamp(end) : "";
        }
    }

    /// <summary>
    /// Rebuilds the whole tree on the document root: page scroll view, content, skeleton, hidden
    /// mainContent and the site body, plus safe-area handling.
    /// </summary>
    private void BuildSkeleton() {
        // Runs before the root is cleared, so the Escape action of an old sheet is unregistered
        // too.
        CloseDareCandidatesSheet();   // rebound root: drop any sheet bound to the old one
        root = document.rootVisualElement;
        root.Clear();
        dareSheetRoot = null;
        dareSheetList = null;
        // The theme sheet is added only once even when the skeleton is rebuilt.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("screen-root");   // zero-inset overlay panel — bars float over the board, nothing gets cropped
        root.pickingMode = PickingMode.Ignore; // empty root must not own taps; children stay targetable

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // .screen-scroll: the panel extends behind the bars.
        scroll.AddToClassList("screen-scroll");
        NewUI.UITK.ClearDock(scroll);
        NewUI.UITK.EnableDragScroll(scroll);
        root.Add(scroll);
        content = NewUI.UITK.E("stage-content");
        scroll.Add(content);
        var comp = Composition;
        // The composition frames the root, scroll and content for the platform before the chrome
        // handler uses its scroll bottom.
        comp.Frame(root, scroll, content);
        // Top padding and scroll bottom margin follow the safe area, and are reapplied on root
        // geometry changes and screen-top changes.
        Action applyChrome = () => {
            NewUI.UITK.GetSafeArea(root, out _, out float safeBottom);
            root.style.paddingTop = NewUI.UITK.ScreenTop(root);
            scroll.style.marginBottom = comp.ScrollBottom(safeBottom);
        };
        root.RegisterCallback<GeometryChangedEvent>(_ => applyChrome());  // rotation / resume → new safe-area margins
        NewUI.UITK.BindScreenTop(root, applyChrome);

        // Loading skeleton (light placeholders in site panel shapes)
        skeleton = BuildLoadingSkeleton();
        content.Add(skeleton);

        // Main content container (hidden until Header change)
        mainContent = NewUI.UITK.E();
        mainContent.style.display = DisplayStyle.None;
        content.Add(mainContent);

        // Site page body: jumpbar + season hero + track, then Kate's contract,
        // friend dares, filters, black market and the mission sections.
        BuildSiteBody();
    }

    private VisualElement BuildLoadingSkeleton() {
        var skel = NewUI.UITK.E("skel");
        // Season hero placeholder
        skel.Add(NewUI.UITK.E("sk-card"));
        skel.Add(NewUI.UITK.E("sk-title"));
        // Track placeholders
        var track = NewUI.UITK.E("sk-track");
        for (int i = 0; i < 4; i++) track.Add(NewUI.UITK.E("sk-tier"));
        skel.Add(track);
        // Mission row placeholders
        skel.Add(NewUI.UITK.E("sk-title"));
        for (int i = 0; i < 7; i++) skel.Add(NewUI.UITK.E("sk-mrow"));
        // The pulse class toggles every 900 ms for as long as the skeleton exists.
        skel.schedule.Execute(() => skel.ToggleInClassList("pulse")).Every(900);
        return skel;
    }

    private VisualElement BuildSecHeader(string title) {
        var h = NewUI.UITK.E("sec-h");
        h.Add(NewUI.UITK.L("h2", title));
        return h;
    }

    // Scope switch tabs (Standard / Seasonal) above the category segmented control.
    private VisualElement ScopeTab(string label, int scope) {
        var t = NewUI.UITK.L(Scope == scope ? "mscope-tab act" : "mscope-tab", label);
        NewUI.UITK.OnClick(t, () => Presenter.SelectScope(scope));
        return t;
    }

    // Search box: typing drives the presenter search; the X clears the field.
    private VisualElement BuildSearchBox() {
        var box = NewUI.UITK.E("search");
        box.Add(NewUI.UITK.L(null, "\uf002"));
        searchField = new TextField();
        var ph = NewUI.UITK.L("search-ph", T._("Search a mission..."));
        ph.pickingMode = PickingMode.Ignore;
        searchField.Add(ph);
        searchField.RegisterValueChangedCallback(evt => {
            ph.style.display = string.IsNullOrEmpty(evt.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            Presenter.SetSearch(evt.newValue);
        });
        // Enter submits the field through the helper.
        TextFieldSubmit.SubmitOnEnter(searchField);
        box.Add(searchField);
        var clear = NewUI.UITK.L("clr", "\uf00d");
        NewUI.UITK.OnClick(clear, () => searchField.value = "");
        box.Add(clear);
        return box;
    }

    private VisualElement BuildFilterGroups() {
        // Status first, then Sort.
        var c = NewUI.UITK.E("filters mfilters");
        statusChips.Clear();
        // Option keys are translated when each chip is built, inside BuildChoiceRow.
        c.Add(BuildChoiceRow(T._("Status"), new[] { "All", "In progress", "Completed" },
            statusChips, () => statusFilter, Presenter.SetStatus));
        sortChips.Clear();
        c.Add(BuildChoiceRow(T._("Sort"), new[] { "By date", "By progression" },
            sortChips, () => sortMode, Presenter.SetSort));
        return c;
    }

    // Shared pill-row builder for the filter groups (Status / Sort).
    private VisualElement BuildChoiceRow(string label, string[] options, List<VisualElement> chips,
            System.Func<int> get, System.Action<int> set) {
        var g = NewUI.UITK.E("fgroup");
        g.Add(NewUI.UITK.L("fl", label));
        var row = NewUI.UITK.E("chip-row");
        for (int i = 0; i < options.Length; i++) {
            int idx = i;
            var chip = NewUI.UITK.L(i == get() ? "chip act" : "chip", T._(options[i]));
            NewUI.UITK.OnClick(chip, () => set(idx));
            chips.Add(chip);
            row.Add(chip);
        }
        g.Add(row);
        return g;
    }

    /// <summary>
    /// Marks active chips by list index; status chips are disabled while a search runs, sort chips
    /// stay enabled.
    /// </summary>
    private void RefreshFilterChips() {
        for (int i = 0; i < statusChips.Count; i++) {
            statusChips[i].EnableInClassList("act", i == statusFilter);
            statusChips[i].SetEnabled(!Searching);
        }
        for (int i = 0; i < sortChips.Count; i++)
            sortChips[i].EnableInClassList("act", i == sortMode);
    }

    private VisualElement BuildSeasonCard() {
        var card = NewUI.UITK.E("season-card season-edge");
        NewUI.UITK.SetGradient(card, "#241a3a,#14101e");
        // Banner section (fills entire hero: banner + dimming)
        seasonBanner = NewUI.UITK.E("ev-banner");
        seasonBanner.pickingMode = PickingMode.Ignore;
        var dim = NewUI.UITK.E("nf-dim");
        dim.pickingMode = PickingMode.Ignore;
        seasonBanner.Add(dim);
        card.Add(seasonBanner);
        // Countdown badge (top of hero)
        var top = NewUI.UITK.E("sc-top");
        top.Add(NewUI.UITK.L("sc-badge", T._("SEASON PASS")));
        seasonTimerLbl = NewUI.UITK.L("sc-time", "");
        top.Add(seasonTimerLbl);
        card.Add(top);
        // Season title
        seasonTitleLbl = NewUI.UITK.L("sc-title", "");
        card.Add(seasonTitleLbl);
        // Level bubble + XP column
        var lvl = NewUI.UITK.E("sc-lvl");
        seasonLevelLbl = NewUI.UITK.L("lvl-badge", "-");
        lvl.Add(seasonLevelLbl);
        var meta = NewUI.UITK.E("lvl-meta");
        var xpRow = NewUI.UITK.E("xp");
        xpRow.Add(NewUI.UITK.L(null, T._("Missions")));
        seasonCountLbl = NewUI.UITK.L(null, "-");
        xpRow.Add(seasonCountLbl);
        meta.Add(xpRow);
        seasonXpBar = NewUI.UITK.Bar(0);
        meta.Add(seasonXpBar);
        lvl.Add(meta);
        card.Add(lvl);
        // Season info link
        var lore = NewUI.UITK.L("sc-lore", T._("More informations") + " ›");
        NewUI.UITK.OnClick(lore, () => Presenter.ShowSeasonDetails());
        card.Add(lore);
        return card;
    }

    /// <summary>
    /// Loads a banner through a temporary UGUI Image as the loader's target, copies the sprite into
    /// the element's background and destroys the helper object.
    /// </summary>
    private void LoadBanner(string url, VisualElement ve) {
        if (string.IsNullOrEmpty(url) || ve == null) return;
        var go = new GameObject("imgloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
        go.transform.SetParent(transform, false);
        var img = go.GetComponent<UnityEngine.UI.Image>();
        img.enabled = false;
        ImageAPI.LoadImage(gameObject, url, img, () => {
            if (img != null && img.sprite != null && ve.panel != null) {
                ve.style.backgroundImage = new StyleBackground(img.sprite);
                // The on class is added only when a sprite actually loaded and the element is
                // still in a panel.
                ve.AddToClassList("on");   // fade in only if a real banner loads
            }
            if (go != null) Destroy(go);
        });
    }

    /// <summary>
    /// Fills the hidden labels and then the site hero, and restarts the season timer; done over
    /// total missions drives the bar, e.g. 3 of 12 is 25%.
    /// </summary>
    private void DisplaySeasonInfos(MissionSeason season, SeasonPlayer seasonPlayer) {
        seasonTitleLbl.text = season == null ? T._("No current season") : season.Title;
        if (season != null && !string.IsNullOrEmpty(season.BannerURL)) LoadBanner(season.BannerURL, seasonBanner);
        seasonLevelLbl.text = seasonPlayer == null ? "-" : seasonPlayer.Level.ToString();
        Presenter.SeasonCounts(out int done, out int total);
        seasonCountLbl.text = season == null ? "-" : done + "/" + total;
        var fill = seasonXpBar.Q<VisualElement>(null, "fill");
        if (fill != null) fill.style.width = Length.Percent(total > 0 ? (float)done / total * 100f : 0f);
        Coroutines.SecureStart(SeasonTimer(), ref seasonTimerCr);
        SiteSeasonInfos(season, seasonPlayer);
        // The season is now known, so the prisma zone is placed if the track was built first.
        PlacePrismaZone();
    }

    // The track: one tier per season level, loaded asynchronously.
    private void DisplaySeasonTrack() {
        // Cleared before the request and again on reply.
        trackBox.Clear();
        Services.GetSeasonLevels(levels => {   // async: gone if screen destroyed
            if (trackBox == null) return;
            trackBox.Clear();
            DisplaySiteTrack(levels);
        });
    }

    /// <summary>Gift glyph with its idle anim: a decaying wobble with a small scale pulse at the start of each 2.4 s cycle, then rest. Ticks at 60 Hz; the glyph is passive (PickingMode.Ignore).</summary>
    private static VisualElement GiftIcon(string cls) {
        var g = NewUI.UITK.L("fa " + cls, "\uf06b");
        g.pickingMode = PickingMode.Ignore;
        float t0 = Time.realtimeSinceStartup - UnityEngine.Random.Range(0f, 2.4f);   // per-tile phase desync
        g.schedule.Execute(() => {
            float c = (Time.realtimeSinceStartup - t0) % 2.4f;
            float r = 0f;
            float s = 1f;
            const float settle = 0.5f;
            if (c < settle) {
                float u = c / settle;
                r = 14f * Mathf.Sin(u * Mathf.PI * 4f) * (1f - u);
                s = 1f + 0.14f * Mathf.Sin(u * Mathf.PI);
            }
            g.style.rotate = new Rotate(new Angle(r));
            g.style.scale = new Scale(new Vector2(s, s));
        }).Every(16);
        return g;
    }

    /// <summary>
    /// Tier with a name, gift glyph and a state row; only available unclaimed levels get the notify
    /// dot.
    /// </summary>
    private VisualElement BuildTier(SeasonLevel level) {
        var tier = NewUI.UITK.E("tier prem" + (level.Claimed ? " claimed" : "") + (!level.Available ? " locked" : ""));
        // Order: name on top, reward circle, state row at bottom.
        tier.Add(NewUI.UITK.L("tn", T._("LV") + " " + level.ID));
        var rw = NewUI.UITK.E("rw");
        rw.Add(GiftIcon("tier-gift"));
        if (level.Claimed) {
            // Collected: "obtained" + check.
            var row = NewUI.UITK.E("fa-title-row");
            row.Add(NewUI.UITK.L("lock", T._("obtained")));
            row.Add(NewUI.UITK.L("lock fa", "\uf058"));
            rw.Add(row);
        } else if (!level.Available) {
            // Locked: lock below the gift.
            rw.Add(NewUI.UITK.L("lock fas", "\uf30d"));
        } else {
            rw.Add(NewUI.UITK.L("claim", T._("Claim")));
        }
        // Red notify dot on claimable levels.
        if (level.Available && !level.Claimed) {
            var dot = NewUI.UITK.NotifDot("dot tier-notif");
            dot.pickingMode = PickingMode.Ignore;
            rw.Add(dot);
        }
        tier.Add(rw);
        NewUI.UITK.OnClick(tier, () => OnTierClick(level));
        return tier;
    }

    /// <summary>
    /// Available and claimed shows the rewards lightly, available and unclaimed claims and
    /// refreshes, locked shows the description lines in an alert.
    /// </summary>
    private void OnTierClick(SeasonLevel level) {
        if (level.Available) {
            if (level.Claimed) {
                Services.GetSeasonLevelReward(level, (rewards, desc) => {
                    Services.ShowLightRewards(rewards);
                });
            } else {
                Services.ClaimSeasonLevelReward(level, rewards => {
                    Services.ShowRewards(rewards);
                    level.Claimed = true;
                    DisplaySeasonTrack();
                    Services.RefreshHomeNotifications();   // badge fed by unclaimed season rewards
                    RefreshSeasonNotification();
                });
            }
        } else {
            Services.GetSeasonLevelReward(level, (rewards, desc) => {
                string text = string.Join("\n", desc.Where(s => !string.IsNullOrEmpty(s)));
                Services.Alert(T._("Season level") + " " + level.ID, text);
            });
        }
    }

    /// <summary>Repaint the season track without closing the page.</summary>
    public void RefreshSeasonNotification() {
        if (SeasonsUnlocked) DisplaySeasonTrack();
    }

    private Coroutine seasonTimerCr;

    /// <summary>
    /// Updates the timer label each second; the text is empty when there is no season or it has
    /// ended.
    /// </summary>
    private IEnumerator SeasonTimer() {
        while (this != null && gameObject.activeSelf) {   // stop pulse on Back/Home → gameObject deactivated
            if (currentMissionSeason == null || currentMissionSeason.EndTimestamp <= AcuteUtils.Timestamp) {
                seasonTimerLbl.text = "";
            } else {
                seasonTimerLbl.text = "\uf252 " + BradaRio.GetTimerTextFromTimestamp(currentMissionSeason.EndTimestamp)
                    + " " + T._("left");
            }
            yield return new WaitForSecondsRealtime(1);
        }
    }

    private bool Searching => Presenter.Searching;

    /// <summary>
    /// Rebuilds scope tabs and the segmented control when both boxes exist; the seasonal tab
    /// appears only once seasons are unlocked, and both are disabled while searching.
    /// </summary>
    private void RefreshTabs() {
        if (scopeTabsBox == null || subCatBox == null) return;
        scopeTabsBox.Clear();
        scopeTabsBox.Add(ScopeTab(T._("Standard"), SCOPE_CLASSIC));
        if (SeasonsUnlocked) scopeTabsBox.Add(ScopeTab(T._("Seasonal"), SCOPE_SEASONAL));
        int scope = Scope;
        subCatBox.Clear();
        // Segmented control: the three section pills side by side (disabled while searching).
        var grp = NewUI.UITK.E("mseg");
        for (int i = 0; i < CATS_PER_SCOPE; i++) {
            int idx = i;
            // Category id for the pill, e.g. scope 1, index 2 gives 5, which also indexes
            // CategoryKeys.
            int catId = scope * CATS_PER_SCOPE + i;
            var item = NewUI.UITK.L(catId == curCat ? "mseg-item act" : "mseg-item",
                T._(MissionsPresenter.CategoryKeys[catId]));
            NewUI.UITK.OnClick(item, () => Presenter.SelectSub(scope, idx, true));
            grp.Add(item);
        }
        subCatBox.Add(grp);
        scopeTabsBox.SetEnabled(!Searching);
        subCatBox.SetEnabled(!Searching);
    }

    /// <summary>
    /// Clears both containers and the timer list, then builds the black market section and the site
    /// sections; a null mission map leaves them empty.
    /// </summary>
    private void RenderMissions() {
        blackMarketBox.Clear();
        missionList.Clear();
        timerLabels.Clear();
        if (missions == null) return;
        // BM banner above the mission sections
        bool bmHeader = false;
        foreach (var pM in Presenter.BlackMarket()) {
            // The header is added only before the first black market mission, so no header appears
            // when there are none.
            if (!bmHeader) { blackMarketBox.Add(BuildSecHeader("Black Market")); bmHeader = true; }
            blackMarketBox.Add(BuildMissionRow(pM));
        }
        SiteRenderMissions();
    }

    private bool PassesFilters(PlayerMission pM) {
        return Presenter.PassesFilters(pM);
    }

    private bool MatchesSearch(PlayerMission pM) {
        return Presenter.MatchesSearch(pM);
    }

    private IEnumerable<PlayerMission> SortMissions(List<PlayerMission> list) {
        return Presenter.Sort(list);
    }

    private VisualElement BuildMissionRow(PlayerMission pM) {
        return SiteMissionRow(pM, false);
    }

    private string GetDescriptionText(PlayerMission pM) {
        return Presenter.DescriptionText(pM);
    }

    private void OnMissionClick(PlayerMission pM, bool showPrizes = true) {
        Presenter.MissionClicked(pM, showPrizes);
    }

    private static bool HasPrizes(PlayerMission pM) {
        return MissionsPresenter.HasPrizes(pM);
    }

    public PlayerMission GetMissionByID(int id) {
        return Presenter.MissionByID(id);
    }

    /// <summary>Back action.</summary>
    public void OnBack() {
        Presenter.Back();
    }

    /// <summary>"More infos" button action.</summary>
    public void OnMoreInfos() {
        Presenter.MoreInfos();
    }

    private readonly List<VisualElement> statusChips = new List<VisualElement>();
    private readonly List<VisualElement> sortChips = new List<VisualElement>();
    private readonly List<(Label, int)> timerLabels = new List<(Label, int)>();  // rows are rebuilt; only the LEFT labels tick
    /// <summary>Data port implementation for the missions presenter.</summary>
    private sealed class MissionsData : IMissionsData {
        public bool SeasonsUnlocked => ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.MISSIONS);
        public void LoadMissions(bool priority, Action<Dictionary<int, List<PlayerMission>>> done) =>
            MissionsHandler.LoadMissions(m => done(m), priority);
        public void LoadSeasonInfos(Action<MissionSeason, SeasonPlayer> done) =>
            MissionsHandler.LoadSeasonInfos(done);
        public bool IsContractTask(int missionId) => ContractHandler.IsTask(missionId);
        /// <summary>
        /// Calls the translation with an argument only when one is given.
        /// </summary>
        public string Text(string key, string arg = null) => arg != null ? T._(key, arg) : T._(key);
        public void ClaimContract() => ContractHandler.Claim(_ => { });
        /// <summary>
        /// Notes the challenger after accepting or declining, then calls done.
        /// </summary>
        public void AcceptDare(Dare d, Action done) => DaresHandler.Accept(d.ID, nd => { DaresHandler.NoteAccepted(d.IDChallenger); done(); });
        public void DeclineDare(Dare d, Action done) => DaresHandler.Decline(d.ID, () => { DaresHandler.NoteDeclined(d.IDChallenger); done(); });
    }
    /// <summary>Sole navigation port implementation for the missions surface.</summary>
    private sealed class MissionsNavigation : IMissionsNavigation {
        public void Alert(string title, string text) => GenericPopupView.Instance.Show(title, text, false);
        public void PreviewPrizes(string title, string sub, List<string> lines) => NewUI.RewardsPreview.ShowServerLines(title, sub, lines);
        public void ShowSeasonLevel(MissionSeason season, SeasonPlayer player) => SeasonLevelUITKView.Instance.Show(season, player);
        public void Home() => HomeScene.Instance.OnHome(false);
        public void OpenRules() => LinkURL.OpenSitePage("/game/rules/?question=93", false);
        public void StartDare(Player target) => DaresHandler.StartDare(target, null);
        public void ShowProfile(Player p) => ProfileUITKView.Instance.Show(p, false);
    }

    /// <summary>Keyboard and card collection lookups.</summary>
    private static class MissionsSvc {
        public static UR.KeyboardMng Keyboard => UR.KeyboardMng.Instance;
        public static bool TryCollectionCard(int id, out Card card) {
            card = null;
            return CardsDB.Instance != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out card);
        }
    }
    /// <summary>
    /// Static wrappers over the game's handlers and screen singletons used by this view.
    /// </summary>
    private static class Services {
        /// <summary>
        /// Shows the home background, loads the server background, starts the music and marks the
        /// first onboarding step done.
        /// </summary>
        public static void EnterScreen(GameObject screen) {
            HomeScene.Instance.ShowHomeBackground();
            HomeScene.Instance.LoadServerBackground(screen, NewsMng.Instance.MobileBackground1URL, HomeScene.Instance.HomeBackground);
            SoundMng.Instance.PlayMusic("music_home_*", true, true, false, 1f);
            OnboardingMng.Instance.DoneFirstOnboardingStep();
        }
        // Kate's contract cache — MissionsView clears the handler in OnDisable and
        // re-subscribes in PreInitialize after BuildSkeleton.
        public static event Action ContractChanged { add => ContractHandler.OnChanged += value; remove => ContractHandler.OnChanged -= value; }
        public static void RefreshContract() => ContractHandler.Refresh(null);
        public static Contract LastContract => ContractHandler.Last;
        public static ContractClaim LastContractClaim => ContractHandler.LastClaim;
        public static bool DaresEnabled => DaresHandler.IsEnabled;
        public static void GetDaresState(Action<List<Dare>, Dare, List<Dare>, long, long> done) =>
            DaresHandler.GetState(done);
        public static void GetDarePlayerMissions(int idPlayer, Action<bool, string, List<DareMission>> done, bool silent = false) =>
            DaresHandler.GetPlayerMissions(idPlayer, done, silent);
        public static void LoadOnlineFollowed(Action<List<Player>, bool> done) =>
            CommunityHandler.LoadOnlineFollowed(done);
        public static void FindPlayer(long id, Action<Player> done) =>
            CommunityHandler.FindPlayerByID(id, done);
        public static void GetSeasonLevels(Action<List<SeasonLevel>> done) =>
            MissionsHandler.GetLevels(done);
        public static void GetSeasonLevelReward(SeasonLevel level, Action<List<Reward>, List<string>> done) =>
            MissionsHandler.GetSeasonLevelReward(level, done);
        public static void ClaimSeasonLevelReward(SeasonLevel level, Action<List<Reward>> done) =>
            MissionsHandler.ClaimSeasonLevelReward(level, done);
        public static void ShowRewards(List<Reward> rewards) =>
            RewardsView.Instance.ShowRewards(rewards);
        public static void ShowLightRewards(List<Reward> rewards) =>
            LightRewardsView.Instance.ShowRewards(rewards);
        public static void Alert(string title, string text) =>
            GenericPopupView.Instance.Show(title, text, false);
        public static void RefreshDockNotifications() =>
            DockView.Instance?.RefreshNotifications();
        /// <summary>
        /// Refreshes the home icons only when the home view is active.
        /// </summary>
        public static void RefreshHomeNotifications() {
            if (HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled)
                HomeScene.Instance.HomeView.RefreshNotificationsIcons();   // badge fed by unclaimed season rewards
        }
    }
}
