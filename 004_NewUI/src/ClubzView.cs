/*
 * Builds and drives a club detail sheet in UI Toolkit, while a ClubzPresenter decides what the
 * sheet shows. The Presenter property creates the presenter on first use. It passes in two adapter
 * classes that forward data loads and club actions to ClubHandler and other singletons, subscribes
 * to its Opened, Changed and Closing events, and picks a platform composition. OnOpened shows the
 * popup, mounts the composition and puts up a placeholder; MountClubRoot, AddClubSheet and
 * SlideClubSheetIn are exposed to the composition through the host interface. Each Changed event
 * then rebuilds the hero and tabs, re-highlights tabs or redraws the pane, depending on its flags.
 * Remote pictures are fetched through hidden UI Image objects and copied into element backgrounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens.Clubz;
using UR.Game.Screens;
using Image = UnityEngine.UI.Image;

// Club page sheet. The detail view shows a hero (picture, name, chips, actions), a stat
// strip (members / level / bonus) and Info / Members / Settings tabs.
public class ClubzView : MonoBehaviour, IClubzViewCompositionHost, IInit
{
    /// <summary>
    /// The document whose root is cleared and rebuilt on every mount, and an optional theme added
    /// to that root once.
    /// </summary>
    [HeaderAttribute("UI Toolkit")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private StyleSheet uiTheme;

    private VisualElement clubRoot, clubScrim, clubSheet;
    private VisualElement clubBody;   // scroll content container
    private VisualElement clubPanes;  // info/roster-or-settings pane inside the body
    private Label clubTitleLbl;
    /// <summary>
    /// Parent for hidden picture loader objects. It is created once by AddClubSheet, and until then
    /// LoadRemoteClub does nothing.
    /// </summary>
    private Transform clubLoaders;
    /// <summary>
    /// Tab chips from the latest RenderClubSite. The list is cleared at each rebuild, so
    /// RefreshClubTabs only touches chips that are on screen.
    /// </summary>
    private readonly List<Label> clubTabChips = new List<Label>();

    ClubzPresenter presenter;
    IClubzViewComposition composition;

    /// <summary>
    /// Set both in Awake and in Init, so the instance is reachable whichever of the two runs first.
    /// </summary>
    public static ClubzView Instance;

    [HeaderAttribute("Popup (canvas reveal, shared with the UITK partial)")]
    [SerializeField] private DraggablePopup draggablePopup;

    // === Controller-facing API ==============================================================

    void Awake() { Instance = this; }

    public void Init() { Instance = this; }

    public void OnDisable()
    {
        // The null-conditional call means disabling the view before any club was shown doesn't
        // create a presenter just to detach it.
        BackView.Instance.HideBackButton(gameObject);
        presenter?.Detached();
    }

    public void ShowClub(Club c)
    {
        // Going through the Presenter property means the first call also builds the presenter and
        // composition; rendering then follows the presenter's events, not this call.
        Presenter.ShowClub(c);
    }

    public void ReloadClub()
    {
        Presenter.Reload();
    }

    // Hides the popup sheet.
    public void Hide()
    {
        // CloseClubSheet hands this method to NewUI.UITK.CloseSheet, so closing by scrim, swipe or
        // close button all end here.
        draggablePopup.Hide(false);
    }

    public void OnForum()
    {
        Presenter.OpenForum();
    }

    // === Gameplay bindings for the presenter ================================================

    private sealed class ClubzData : IClubzData
    {
        /// <summary>
        /// Data adapter for the presenter: the local club and id come from PlayerMng, and the view
        /// is kept only to pass its gameObject to LoadClubData.
        /// </summary>
        private readonly ClubzView view;
        public ClubzData(ClubzView view) { this.view = view; }

        public Club MyClub { get { return PlayerMng.Instance.Player.Club; } }
        public int MyPlayerId { get { return PlayerMng.Instance.Player.ID; } }

        public void LoadClubData(Club club, Action done) { ClubHandler.LoadClubData(view.gameObject, club, done); }
        public void LoadMembers(Club club, int page, string sortBy, string orderBy, Action<bool> done)
        {
            // Paging and sort arguments pass through unchanged; the bool given to done comes from
            // ClubHandler.
            ClubHandler.LoadClubMembers(club, page, sortBy, orderBy, done);
        }
        public void LoadSettings(Club club, Action done) { ClubHandler.LoadSettings(club, () => done()); }
        public bool HasRight(Club club, string right) { return ClubHandler.HasPlayerRight(club, right); }
    }

    /// <summary>
    /// Stateless action adapter: every member forwards straight to ClubHandler, a view singleton or
    /// a popup, with no checks of its own.
    /// </summary>
    private sealed class ClubzActions : IClubzActions
    {
        public void Apply(int clubId) { ClubHandler.ApplyToClub(clubId); }
        public void Accept(int playerId) { ClubHandler.AcceptToClub(playerId); }
        public void Leave() { ClubHandler.LeaveClub(); }
        public void Promote(int playerId) { ClubHandler.Promote(playerId); }
        public void Demote(int playerId) { ClubHandler.Demote(playerId); }
        /// <summary>
        /// Kick goes to KickOrRefuse, so the same presenter action serves both cases that call
        /// covers.
        /// </summary>
        public void Kick(int playerId) { ClubHandler.KickOrRefuse(playerId); }
        public void SetRecruitment(bool on) { ClubHandler.SetRecruitment(on); }
        public void SetRecruitmentLevel(int level) { ClubHandler.SetRecruitmentLevel(level); }
        public void SetDescription(string text) { ClubHandler.SetDescription(text); }
        public void StartWar(Action done) { ClubHandler.StartWar(() => done()); }
        public void StopWar(Action done) { ClubHandler.StopWar(() => done()); }
        /// <summary>
        /// The war is fetched first and only shown, through the ClubBrowserUITKView singleton, once
        /// the callback hands it over.
        /// </summary>
        public void ShowWar(int clubId) { ClubHandler.GetClubWar(clubId, w => ClubBrowserUITKView.Instance.ShowWar(w)); }
        public void ShowProfile(Player p) { ProfileUITKView.Instance.Show(p, false); }
        public void OpenUrl(string url) { LinkURL.OpenURL(url, false); }
        public void Confirm(string titleKey, string textKey, Action yes)
        {
            // Both keys are translated with T._ before display, and only the yes branch is wired
            // to a callback.
            GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), () => yes(), null, false);
        }
    }

    /// <summary>
    /// Rebuilds the whole body: the hero, the tabs and a new empty clubPanes. Any pane content has
    /// to be rendered after this call, or it lands in the discarded container.
    /// </summary>
    void RenderClubSite()
    {
        clubBody.Clear();
        clubSheet.AddToClassList("club-site");

        // Subtitle row is redundant with the name hero — hide it.
        clubTitleLbl.parent.parent.style.display = DisplayStyle.None;

        // Hero card: banner photo + corner actions + name/chips + stat strip (site markup).
        var hero = NewUI.UITK.E("cls-hero");
        var top = NewUI.UITK.E("cls-top");
        var pic = NewUI.UITK.E("cls-pic");
        pic.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        // With an empty picture URL the loader returns at once and the element keeps its styled
        // background.
        LoadRemoteClub(club.GetPictureURL(), pic);
        top.Add(pic);
        var id = NewUI.UITK.E("cls-id");
        id.Add(NewUI.UITK.L("cls-name komik", club.Name));
        var chips = NewUI.UITK.E("cls-chips");
        if (!string.IsNullOrEmpty(club.Country))
        {
            var ck = NewUI.UITK.E("cls-chip");
            ck.Add(NewUI.UITK.Flag(club.Country));
            ck.Add(NewUI.UITK.L("cls-chip-t", club.Country.ToUpperInvariant()));
            chips.Add(ck);
        }
        // Level chip text: level 12 with grade "B" gives "Level 12 · B", and with an empty grade
        // just "Level 12".
        chips.Add(ClubChip("\uf005", T._("Level") + " " + club.Level + (string.IsNullOrEmpty(club.Grade) ? "" : (" · " + club.Grade))));
        // CreationTime is in Unix seconds, and values of zero or less skip the chip.
        // FromUnixTimeSeconds gives a zero offset, so the dd/MM/yy date is UTC, formatted with the
        // invariant culture.
        if (club.CreationTime > 0)
            chips.Add(ClubChip("\uf1fd", T._("Created") + " " + DateTimeOffset.FromUnixTimeSeconds(club.CreationTime).DateTime.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture)));
        if (club.IsRecruiting)
        {
            var rc = ClubChip("\uf02d", T._("Recruiting"));
            rc.AddToClassList("ok");
            chips.Add(rc);
            // The minimum level chip shows only for recruiting clubs with a minimum above zero.
            if (club.MinPlayerLevelRecruiting > 0)
                chips.Add(ClubChip("\uf007", T._("Min level") + " " + club.MinPlayerLevelRecruiting));
        }
        id.Add(chips);
        var actions = NewUI.UITK.E("cls-acts");
        // Each button is gated by its own presenter flag, so any mix of them, or none, can appear.
        if (presenter.CanForum) actions.Add(ClubSiteBtn("\uf086", T._("Forum"), "", presenter.OpenForum));
        if (presenter.CanWar) actions.Add(ClubSiteBtn("\uf71d", T._("War"), "", presenter.ShowWar));
        if (presenter.CanJoin) actions.Add(ClubSiteBtn(null, T._("Join"), "go", presenter.Join));
        if (presenter.CanAcceptInvite) actions.Add(ClubSiteBtn(null, T._("Accept invite"), "go", presenter.AcceptInvite));
        if (presenter.CanLeave) actions.Add(ClubSiteBtn(null, T._("Leave"), "red", presenter.AskLeave));
        id.Add(actions);
        top.Add(id);
        var close = NewUI.UITK.CloseBtn(CloseClubSheet);
        close.AddToClassList("cls-close");
        top.Add(close);
        hero.Add(top);
        var stats = NewUI.UITK.E("cls-stats");
        // For example, 18 members out of 30 shows "18" with a "/30" suffix.
        stats.Add(ClubStat(club.TotalMembers.ToString(), "/" + club.MaxMembers, T._("members")));
        stats.Add(ClubStat(club.Level.ToString(), "", T._("Level")));
        // A null bonus list counts as zero bonuses rather than failing.
        stats.Add(ClubStat(club.BonusList == null ? "0" : club.BonusList.Count.ToString(), "", T._("Club bonus")));
        NewUI.UITK.MarkEnds(stats);
        hero.Add(stats);
        clubBody.Add(hero);

        // Tabs (Info / Members / Settings).
        clubTabChips.Clear();
        var tabs = NewUI.UITK.E("cls-tabs");
        tabs.Add(ClubTab(ClubzTab.Home, " " + T._("Info")));
        var membersTab = ClubTab(ClubzTab.Members, " " + T._("Members"));
        tabs.Add(membersTab);
        // A bare count label placed right after the Members chip. It is not in clubTabChips, so
        // tab highlighting never touches it.
        tabs.Add(NewUI.UITK.L("cls-tab-n", club.TotalMembers.ToString()));
        // The Settings tab exists only for admins. Without it, presenter.Tab can't be set to
        // Settings from this strip.
        if (presenter.IsAdmin)
            tabs.Add(ClubTab(ClubzTab.Settings, " " + T._("Settings")));
        clubBody.Add(tabs);
        clubPanes = NewUI.UITK.E("cls-panes");
        clubBody.Add(clubPanes);
    }

    static VisualElement ClubChip(string glyph, string text)
    {
        var c = NewUI.UITK.E("cls-chip");
        c.Add(NewUI.UITK.L("fas cls-chip-ic", glyph));
        c.Add(NewUI.UITK.L("cls-chip-t", text));
        return c;
    }

    static VisualElement ClubSiteBtn(string glyph, string text, string kind, Action onClick)
    {
        var b = NewUI.UITK.E("cls-btn " + kind);
        // Join, Accept invite and Leave pass a null glyph, so they get a text-only button.
        if (!string.IsNullOrEmpty(glyph)) b.Add(NewUI.UITK.L("fas cls-btn-ic", glyph));
        b.Add(NewUI.UITK.L("cls-btn-t", text));
        NewUI.UITK.OnClick(b, onClick);
        return b;
    }

    /// <summary>
    /// The value and optional suffix share one row, and the caption sits under them, upper-cased
    /// with the current culture.
    /// </summary>
    static VisualElement ClubStat(string value, string suffix, string label)
    {
        var s = NewUI.UITK.E("cls-stat");
        var v = NewUI.UITK.E("cls-stat-v");
        v.Add(NewUI.UITK.L("cls-stat-n komik", value));
        if (!string.IsNullOrEmpty(suffix)) v.Add(NewUI.UITK.L("cls-stat-s", suffix));
        s.Add(v);
        s.Add(NewUI.UITK.L("cls-stat-k", label.ToUpper()));
        return s;
    }

    /// <summary>
    /// The About block appears only when there is a description. The bonus section is always added
    /// and shows a note when the list is null or empty.
    /// </summary>
    void RenderClubInfoSite()
    {
        if (!string.IsNullOrEmpty(club.Description))
        {
            var about = NewUI.UITK.E("pf-bio cls-about");
            about.Add(NewUI.UITK.L("pf-bio-cap komik", T._("About the club")));
            about.Add(NewUI.UITK.L("pf-bio-t bd-text", club.Description));
            clubPanes.Add(about);
        }
        var bonus = NewUI.UITK.E("cls-bonus");
        bonus.Add(NewUI.UITK.L("cls-sec komik", T._("Club bonus")));
        var grid = NewUI.UITK.E("cls-bgrid");
        if (club.BonusList == null || club.BonusList.Count == 0)
            grid.Add(NewUI.UITK.L("mks-note", T._("No bonus.")));
        else
            foreach (var b in club.BonusList) grid.Add(BonusTile(b));
        bonus.Add(grid);
        clubPanes.Add(bonus);
    }

    // One bonus tile: glyph per effect · name/description · 10-dash level meter,
    // marked "off" when disabled.
    static VisualElement BonusTile(ClubBonus b)
    {
        // Disabled bonuses get the extra "off" class. Effect ids 1 to 3 each get their own glyph,
        // and any other id falls back to the glyph used by the level chip.
        var t = NewUI.UITK.E("cls-btile" + (b.IsEnabled ? "" : " off"));
        string glyph;
        switch (b.EffectID)
        {
            case 1: glyph = "\uf3ed"; break;
            case 2: glyph = "\uf51e"; break;
            case 3: glyph = "\uf0e7"; break;
            default: glyph = "\uf005"; break;
        }
        t.Add(NewUI.UITK.L("fas cls-btile-ic", glyph));
        var m = NewUI.UITK.E("cls-btile-m");
        m.Add(NewUI.UITK.L("cls-btile-n", b.Name));
        m.Add(NewUI.UITK.L("cls-btile-d", b.Description));
        var dashes = NewUI.UITK.E("cls-dashes");
        // The meter always has ten dashes, and the first Level of them are lit. Level 3 lights 3
        // and leaves 7 dim, a level above 10 lights all ten, and zero or less lights none.
        for (int i = 0; i < 10; i++)
            dashes.Add(NewUI.UITK.E(i < b.Level ? "cls-dash on" : "cls-dash"));
        m.Add(dashes);
        t.Add(m);
        return t;
    }

    VisualElement MemberRowSite(ClubMember m)
    {
        // The member's player may be null. The row then shows "?" as the name, an empty level, no
        // avatar picture or flag, and an unlit dot.
        var p = m.Player;
        var r = NewUI.UITK.E("cls-mrow");
        var dot = NewUI.UITK.E("cls-mdot");
        // The dot is lit only when the player has presence data and is online.
        dot.EnableInClassList("on", p != null && p.HasPresence && p.IsOnline);
        r.Add(dot);
        var av = NewUI.UITK.E("cls-mav");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        if (p != null) LoadRemoteClub(p.PictureURL, av);
        r.Add(av);
        r.Add(NewUI.UITK.L("cls-mname komik", p != null ? p.Name : "?"));
        var cert = NewUI.UITK.CertBadge(p);
        if (cert != null) r.Add(cert);
        if (p != null && !string.IsNullOrEmpty(p.Country))
            r.Add(NewUI.UITK.Flag(p.Country, "cls-mflag"));
        r.Add(NewUI.UITK.E("cls-msp"));
        // The raw level number goes through BradaRio.ToDisplayedLevel before display.
        r.Add(NewUI.UITK.L("cls-mlv komik", p != null ? BradaRio.ToDisplayedLevel(p.LevelNumber).ToString() : ""));
        // Grade ids of 5 and above get the extra "pres" class.
        var grade = NewUI.UITK.L("cls-mgrade" + (m.GradeID >= 5 ? " pres" : ""), m.GradeString);
        r.Add(grade);
        var mod = NewUI.UITK.E("cls-mmod");
        // Each moderation button shows only if the presenter allows that action for this member.
        // Kick goes through AskKick, not a direct kick.
        if (presenter.CanPromote(m))
            mod.Add(NewUI.UITK.Btn("fas cls-mbtn", "\uf077", () => presenter.Promote(m)));
        if (presenter.CanDemote(m))
            mod.Add(NewUI.UITK.Btn("fas cls-mbtn", "\uf078", () => presenter.Demote(m)));
        if (presenter.CanKick(m))
            mod.Add(NewUI.UITK.Btn("fas cls-mbtn red", "\uf235", () => presenter.AskKick(m)));
        r.Add(mod);
        // Only the avatar is clickable, not the whole row.
        NewUI.UITK.OnClick(av, () => presenter.OpenProfile(p));
        return r;
    }

    // === Presenter view layer ================================================================

    public ClubzPresenter Presenter
    {
        get
        {
            // The first access wires the events and creates the composition for the platform
            // current at that moment. Later calls reuse both, so events are never subscribed
            // twice.
            if (presenter == null)
            {
                presenter = new ClubzPresenter(new ClubzData(this), new ClubzActions());
                presenter.Changed += OnPresenterChanged;
                presenter.Opened += OnOpened;
                presenter.Closing += CloseClubSheet;
                composition = CreateComposition(NewUI.UiPlatforms.Current());
            }
            return presenter;
        }
    }

    /// <summary>
    /// Reads the field, not the property, so it must only be used once the presenter exists.
    /// </summary>
    Club club { get { return presenter.Club; } }

    // Composition host (IClubzViewCompositionHost).
    void IClubzViewCompositionHost.AddClubSheet() { AddClubSheet(); }
    void IClubzViewCompositionHost.MountClubRoot() { MountClubRoot(); }
    void IClubzViewCompositionHost.SlideClubSheetIn() { SlideClubSheetIn(); }

    /// <summary>
    /// The presenter is disposed only if it was ever created.
    /// </summary>
    void OnDestroy() { presenter?.Dispose(); }

    IClubzViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<IClubzViewCompositionHost, IClubzViewComposition>(p, this);
    }

    void OnOpened()
    {
        // clubBody and clubTitleLbl are assigned only in AddClubSheet, so composition.Mount has to
        // run before the lines below that use them.
        draggablePopup.Show(false);
        composition.Mount();
        // Blank the body and show the club name.
        clubBody.Clear();
        // This placeholder stays until the presenter's first Changed event renders the club.
        clubBody.Add(NewUI.UITK.L("empty-note muted", "…"));
        clubTitleLbl.text = club.Name;
    }

    void MountClubRoot()
    {
        // Clearing the document root drops any earlier scrim and sheet. The Contains check keeps
        // the theme from being added again when the sheet reopens.
        clubRoot = uiDocument.rootVisualElement;
        clubRoot.Clear();
        if (uiTheme != null && !clubRoot.styleSheets.Contains(uiTheme)) clubRoot.styleSheets.Add(uiTheme);
        UR.Bootstrap.PlatformStyles.Add(clubRoot);
        clubRoot.AddToClassList("root");
        clubRoot.AddToClassList("topbar-root");
        clubRoot.AddToClassList("gp-root");
        clubScrim = NewUI.UITK.E("scrim");
        // Tapping the dimmed area outside the sheet closes it the same way as the close button.
        NewUI.UITK.OnClick(clubScrim, CloseClubSheet);
        clubRoot.Add(clubScrim);
    }

    /// <summary>
    /// Needs clubRoot, so MountClubRoot must have run first.
    /// </summary>
    void AddClubSheet()
    {
        clubSheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        clubSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titles = NewUI.UITK.E();
        titles.style.flexGrow = 1;
        clubTitleLbl = NewUI.UITK.L("h3", "");
        titles.Add(clubTitleLbl);
        head.Add(titles);
        head.Add(NewUI.UITK.CloseBtn(CloseClubSheet));
        clubSheet.Add(head);
        var body = new ScrollView(ScrollViewMode.Vertical);
        body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // A minimum height of 0 lets the scroll view shrink inside the flex column instead of
        // growing with its content.
        body.style.flexGrow = 1; body.style.minHeight = 0;
        body.contentContainer.AddToClassList("sheet-content");
        // Swiping the sheet closes it through the same path as the close button.
        NewUI.UITK.EnableSheetSwipe(body, clubSheet, CloseClubSheet);
        // clubBody is the ScrollView itself; adding to a ScrollView puts children in its
        // contentContainer, which carries the sheet-content class.
        clubBody = body;
        clubSheet.Add(body);
        clubRoot.Add(clubSheet);
        // Container for throwaway club-banner loaders (sibling of the scene component).
        if (clubLoaders == null)
        {
            // Created only once and reused across reopenings. It is parented under this component
            // with worldPositionStays false.
            var lgo = new GameObject("ClubLoaders", typeof(RectTransform));
            lgo.transform.SetParent(transform, false);
            clubLoaders = lgo.transform;
        }
    }

    void SlideClubSheetIn()
    {
        // The "on" class on both scrim and sheet drives their visible state before the SheetIn
        // animation.
        clubScrim.AddToClassList("on");
        clubSheet.AddToClassList("on");
        NewUI.UITK.SheetIn(clubSheet);
    }

    void CloseClubSheet()
    {
        NewUI.UITK.CloseSheet(clubScrim, clubSheet, Hide, 240);
    }

    void OnPresenterChanged(ClubzChange c)
    {
        if (clubSheet == null) return; // closed: the next open rebuilds (fresh data)
        // The flags are checked on their own and in a fixed order. The Club flag rebuilds the tab
        // chips and clubPanes, so a Club|Pane change first rebuilds the hero and then fills the
        // new pane.
        if (0 != (c & ClubzChange.Club)) { RenderClubSite(); }
        if (0 != (c & ClubzChange.Tabs)) { RefreshClubTabs(); }
        if (0 != (c & ClubzChange.Pane)) { RenderClubPane(); }
    }

    Label ClubTab(ClubzTab key, string label)
    {
        // The key goes into userData so RefreshClubTabs can compare each chip against
        // presenter.Tab without rebuilding it.
        var c = NewUI.UITK.Btn(key == presenter.Tab ? "chip act" : "chip", label, () => presenter.SelectTab(key));
        c.userData = key;
        clubTabChips.Add(c);
        return c;
    }

    void RefreshClubTabs()
    {
        // Only the "act" class is toggled, so switching tabs doesn't rebuild the chips.
        foreach (var c in clubTabChips) c.EnableInClassList("act", (ClubzTab)c.userData == presenter.Tab);
    }

    void RenderClubPane()
    {
        // The pane is always rebuilt from empty. The default branch covers Info and any other pane
        // value.
        clubPanes.Clear();
        switch (presenter.Pane)
        {
            case ClubzPane.MembersLoading:
            case ClubzPane.SettingsLoading:
                clubPanes.Add(NewUI.UITK.L("empty-note muted", "…"));
                break;
            case ClubzPane.Members:
                RenderClubMembers();
                break;
            case ClubzPane.Settings:
                RenderClubSettings();
                break;
            default: // Info
                RenderClubInfoSite();
                break;
        }
    }

    void RenderClubMembers()
    {
        // An empty list shows a note and returns early, so no Load more button appears.
        if (presenter.Members.Count == 0)
        {
            clubPanes.Add(NewUI.UITK.L("tiny t3", T._("No member.")));
            return;
        }
        foreach (var m in presenter.Members) clubPanes.Add(MemberRowSite(m));
        // Load more is added after the rows loaded so far, and the presenter decides whether more
        // exist.
        if (presenter.HasNextMembers)
            clubPanes.Add(NewUI.UITK.Btn("btn block", T._("Load more"), presenter.LoadMoreMembers));
    }

    void RenderClubSettings()
    {
        clubPanes.Clear();
        // Recruitment toggle.
        clubPanes.Add(NewUI.UITK.L("acc-section komik", T._("Recruitment")));
        // The current recruiting flag sets the row's look, and a click calls ToggleRecruiting.
        clubPanes.Add(SettingToggle(T._("Club is recruiting"), club.IsRecruiting, presenter.ToggleRecruiting));
        // Minimum level (submit on focus loss / enter).
        var lvlRow = NewUI.UITK.E("flt-price");
        var lf = new TextField();
        lf.value = club.MinPlayerLevelRecruiting.ToString();
        var ph = NewUI.UITK.L("search-ph", T._("Min level"));
        ph.pickingMode = PickingMode.Ignore;
        lf.Add(ph);
        ph.style.display = string.IsNullOrEmpty(lf.value) ? DisplayStyle.Flex : DisplayStyle.None;
        // The raw text is handed to the presenter when focus leaves the field; this code does no
        // parsing here.
        lf.RegisterCallback<FocusOutEvent>(_ => presenter.SetMinLevel(lf.value));
        TextFieldSubmit.SubmitOnEnter(lf);
        lvlRow.Add(NewUI.UITK.L("ck-t", T._("Min level") + " "));
        lvlRow.Add(lf);
        clubPanes.Add(lvlRow);
        // Club biography.
        clubPanes.Add(NewUI.UITK.L("acc-section komik", T._("Biography")));
        var bio = new TextField { multiline = true };
        bio.value = club.Description;
        bio.AddToClassList("club-bio");
        // The description is sent to the presenter when focus leaves the field, not on each
        // keystroke.
        bio.RegisterCallback<FocusOutEvent>(_ => presenter.SetDescription(bio.value));
        clubPanes.Add(bio);
        // Club wars.
        clubPanes.Add(NewUI.UITK.L("acc-section komik", T._("Club wars")));
        clubPanes.Add(NewUI.UITK.L("tiny t3", T._(presenter.WarStatusKey)));
        // War buttons show only while the club is not playing wars. Matchmaking state picks Stop
        // or Start.
        if (!club.IsPlayingWars)
        {
            if (club.IsInMatchmaking)
                clubPanes.Add(NewUI.UITK.Btn("btn block", T._("Stop war matchmaking"), presenter.StopWar));
            else
                clubPanes.Add(NewUI.UITK.Btn("gbtn block", T._("Start war matchmaking"), presenter.StartWar));
        }
    }

    VisualElement SettingToggle(string label, bool on, Action toggle)
    {
        // The row takes its look from the value passed in. Clicking doesn't flip its own class, so
        // the shown state changes only when the pane is rendered again.
        var r = NewUI.UITK.E(on ? "check-row on" : "check-row");
        r.Add(NewUI.UITK.L("check-box", "\uf00c"));
        r.Add(NewUI.UITK.L("ck-t", label));
        NewUI.UITK.OnClick(r, toggle);
        return r;
    }

    // Load a remote image URL into a VisualElement's background through a hidden UI Image loader.
    void LoadRemoteClub(string url, VisualElement ve)
    {
        // Returns at once for an empty URL, or when AddClubSheet hasn't yet created the loader
        // parent.
        if (string.IsNullOrEmpty(url) || clubLoaders == null) return;
        // Each call adds a hidden UI Image under clubLoaders. The loader object is destroyed once
        // its picture has been copied into the element.
        var go = new GameObject("cloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(clubLoaders, false);
        var img = go.GetComponent<Image>();
        // Disabled so the loader image is never drawn; it only holds the downloaded sprite.
        img.enabled = false;
        ImageAPI.LoadImage(gameObject, url, img, () =>
        {
            // Unity's null check catches a loader or image destroyed before the callback. The
            // sprite is copied only when one actually arrived.
            if (img != null && img.sprite != null && ve != null) ve.style.backgroundImage = new StyleBackground(img.sprite);
            // The loader is destroyed once the callback runs, even when no sprite came back.
            if (go != null) Destroy(go);
        }, true, false);
    }
}
