/*
 * Shows a player's profile as a modal sheet in a UI Toolkit document and, on the same sheet, the
 * owner's account settings page. The MonoBehaviour is a lazily loaded singleton: ProfileData and
 * ProfileHost adapt game managers and popups to a ProfilePresenter, which holds the current player
 * and tab, and the presenter's Changed flags drive OnOpened, Render and RenderPane. A platform
 * composition mounts the sheet through MountSheet, and Show or settings requests that arrive
 * before that are queued in pendingShow and replayed once built is set. Rows are written into the
 * body field, which Into can redirect. Async loads check that their host is still attached and the
 * same player is still shown before they touch the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;                     // PlatformStyles
using UR.Game.Screens; using UR.Game.Screens.ProfileScreen; // UiCompositions / IUiComposition
using NewUITK = NewUI.UITK;
using NewUITKCards = NewUI.UITKCards;

/// <summary>
/// UI Toolkit player profile (Views/Profile), rendered in a full-screen overlay document.
///
/// Profile modal: a sheet over the pointer-blocking scrim, closed by its close button,
/// a scrim click or a swipe. The header is the player's skinned HUD (avatar, name,
/// flag, certification, presence dot), followed by chips, levels, bio, the action
/// pills, the social strip and the Showcase / Decks tabs. The same sheet also hosts
/// the owner's account settings page.
/// </summary>
public class ProfileUITKView : MonoBehaviour, IProfileUITKViewCompositionHost
{
    /// <summary>
    /// Data adapter handed to the presenter: each member forwards to a game manager or static
    /// handler, so the presenter never touches them directly. The view reference is kept only so
    /// LoadProfile can pass the view's GameObject to the player manager. Me returns null when the
    /// player manager does not exist yet, instead of throwing.
    /// </summary>
    private sealed class ProfileData : IProfileData {
        private readonly ProfileUITKView view;
        public ProfileData(ProfileUITKView view) { this.view = view; }
        public Player Me { get { return PlayerMng.Instance != null ? PlayerMng.Instance.Player : null; } }
        public void LoadProfile(Player p, Action done) { PlayerMng.Instance.LoadProfile(view.gameObject, p, done); }
        public void Follow(Player p, Action done) { CommunityHandler.FollowPlayer(p, done); }
        public void Unfollow(Player p, Action done) { CommunityHandler.UnfollowPlayer(p, done); }
        public bool IsPinned(int playerId) { return PinsHandler.IsPlayerPinned(playerId); }
        public void TogglePin(int playerId) { PinsHandler.TogglePlayer(playerId); }
        public void Unpin(int playerId) { PinsHandler.UnpinPlayer(playerId); }
        public bool IsEmoteMuted(int playerId) { return PlayersHandler.EmoteMutes.Contains(playerId); }
        public void MuteEmotes(int playerId, Action done) { PlayersHandler.MuteEmotes(playerId, done); }
        public void UnmuteEmotes(int playerId, Action done) { PlayersHandler.UnmuteEmotes(playerId, done); }
        public bool IsBlacklisted(int playerId) { return PlayersHandler.IsBlacklisted(playerId); }
        public void AddToBlacklist(int playerId, Action done) { PlayersHandler.AddToBlacklist(playerId, done); }
        public void RemoveFromBlacklist(int playerId, Action done) { PlayersHandler.RemoveFromBlacklist(playerId, done); }
        public bool DaresEnabled { get { return DaresHandler.IsEnabled; } }
        public void LoadClubSettings(Club club, Action done) { ClubHandler.LoadSettings(club, done); }
        public bool HasClubRight(Club club, string right) { return ClubHandler.HasPlayerRight(club, right); }
        public bool IsClubPresident(Club club) { return ClubHandler.IsPlayerPresident(club); }
        public void ClubInvite(int playerId) { ClubHandler.InviteToClub(playerId); }
        public void ClubAccept(int playerId) { ClubHandler.AcceptToClub(playerId); }
        public void ClubKickOrRefuse(int playerId) { ClubHandler.KickOrRefuse(playerId); }
        public void ClubPromote(int playerId) { ClubHandler.Promote(playerId); }
        public void ClubDemote(int playerId) { ClubHandler.Demote(playerId); }
    }
    /// <summary>
    /// UI side of the presenter: popups, matchmaking, sound and closing the sheet. SettingsShown
    /// reads the view's flag live, so the presenter can tell when the settings page, not the
    /// profile, occupies the body. Alert shows one message; Confirm passes the yes action as the
    /// popup's confirm callback and null for the other.
    /// </summary>
    private sealed class ProfileHost : IProfileHost {
        private readonly ProfileUITKView view;
        public ProfileHost(ProfileUITKView view) { this.view = view; }
        public bool SettingsShown { get { return view.settingsShown; } }
        public void Alert(string titleKey, string textKey) { GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), false); }
        public void Confirm(string titleKey, string textKey, Action yes) { GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), yes, null, false); }
        public void ChallengePlayer(Player p) { MatchmakingMng.Instance.ChallengePlayer(p); }
        public void PlayPinSound() { SoundMng.Instance.PlaySFX("pin_toggle", 1f); }
        public void Hide() { view.Hide(); }
    }
    /// <summary>
    /// Lookups for the account settings page. Unlike ProfileData.Me, Me here reads
    /// PlayerMng.Instance.Player without a null check, so the settings page assumes the player
    /// manager exists. ProfileParameter is true only when the parameter dictionary exists, holds
    /// the key and stores true; a null dictionary or a missing key reads as off.
    /// </summary>
    private static class SettingsServices {
        public static Player Me { get { return PlayerMng.Instance.Player; } }
        public static void ShowFriends() { CommunityUITKView.Instance.Show("friends"); }
        public static bool ProfileParameter(string param) { bool on; return PlayerMng.Instance.ProfileParameters != null && PlayerMng.Instance.ProfileParameters.TryGetValue(param, out on) && on; }
        public static void SetProfileParameter(string param, bool on, Action done) { PlayerMng.Instance.SetProfileParameter(param, on, done); }
        public static void LoadExternalAccounts(Action done) { PlayerMng.Instance.LoadExternalAccounts(done); }
        /// <summary>
        /// A null linked-accounts list counts as not linked; the enum value is cast to int because
        /// the list holds ints.
        /// </summary>
        public static bool IsLinked(ServerConfig.EXTERNAL_ACCOUNT type) { return PlayerMng.Instance.ExternalAccountsLinked != null && PlayerMng.Instance.ExternalAccountsLinked.Contains((int)type); }
        /// <summary>
        /// Falls back to "everyone" when the player manager is missing, the same default
        /// AddMessagingScope uses.
        /// </summary>
        public static string MessagingScope { get { return PlayerMng.Instance != null ? PlayerMng.Instance.MessagingScope : "everyone"; } }
        public static void SetMessagingScope(string scope, Action done) { PlayerMng.Instance.SetMessagingScope(scope, done); }
        /// <summary>
        /// With no toast view the message is dropped without an error.
        /// </summary>
        public static void Toast(string text) { if (NewUI.HomeToastView.Instance != null) NewUI.HomeToastView.Instance.ShowToast(text); }
    }
    /// <summary>
    /// Shortcuts to singleton instances. Each getter reads the singleton anew, so a value can be
    /// null whenever that manager or view does not exist; the code below checks Home, CommonAssets,
    /// SeasonLevel, ClanPopup and Toast before use, and uses the others directly.
    /// </summary>
    private static class Svc {
        public static PlayerMng Players { get { return PlayerMng.Instance; } }
        public static GenericPopupView Popup { get { return GenericPopupView.Instance; } }
        public static HomeScene Home { get { return HomeScene.Instance; } }
        public static CardsDB Cards { get { return CardsDB.Instance; } }
        public static ClansMng Clans { get { return ClansMng.Instance; } }
        public static CommonAssetsMng CommonAssets { get { return CommonAssetsMng.Instance; } }
        public static TWOFACodeInputUITKView TwoFA { get { return TWOFACodeInputUITKView.Instance; } }
        public static PhoneNumberInputUITKView PhoneInput { get { return PhoneNumberInputUITKView.Instance; } }
        public static ClanPopupUITKView ClanPopup { get { return ClanPopupUITKView.Instance; } }
        public static SeasonLevelUITKView SeasonLevel { get { return SeasonLevelUITKView.Instance; } }
        public static ClintCityPassView Pass { get { return ClintCityPassView.Instance; } }
        public static ClubzView Clubz { get { return ClubzView.Instance; } }
        public static SpotMng Spot { get { return SpotMng.Instance; } }
        public static void ShowCommunity(string tab) { CommunityUITKView.Instance.Show(tab); }
        public static GameMng Game { get { return GameMng.Instance; } }
        public static ServerMng Server { get { return ServerMng.Instance; } }
        public static PopupsMng Popups { get { return PopupsMng.Instance; } }
        public static InfoCardView InfoCard { get { return InfoCardView.Instance; } }
        public static NewUI.HomeToastView Toast { get { return NewUI.HomeToastView.Instance; } }
    }                                       // toasts

    /// <summary>
    /// Resources path of the prefab that Instance loads and instantiates on first access.
    /// </summary>
    const string PREFAB_PATH = "Views/Profile";
    /// <summary>
    /// Written by the Instance getter and by Awake, so it also points at a copy that was placed in
    /// a scene rather than loaded.
    /// </summary>
    static ProfileUITKView instance;
    /// <summary>The live instance, instantiating it from Resources on first access. Null if the UI document prefab is missing.</summary>
    public static ProfileUITKView Instance
    {
        get
        {
            // Lazy creation: when the prefab is missing, null is returned and nothing is cached,
            // so every later access tries the load again. DontDestroyOnLoad keeps the view alive
            // across scene loads. If the prefab is active, Awake has already set instance during
            // Instantiate; it is set again from the component here.
            if (instance == null)
            {
                var prefab = Resources.Load<GameObject>(PREFAB_PATH);
                if (prefab == null) return null;
                var go = Instantiate(prefab);
                // Instantiate appends "(Clone)" to the name; copying the prefab name keeps the
                // object named as the prefab.
                go.name = prefab.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<ProfileUITKView>();
            }
            return instance;
        }
    }

    /// <summary>The one composition-hook method, exposed for the "Views/Profile" prefab's
    /// ProfileUITKView MonoBehaviour.</summary>
    void IProfileUITKViewCompositionHost.MountSheet() { MountSheet(); }

    /// <summary>
    /// The document whose rootVisualElement MountSheet clears and refills; Start waits until it and
    /// its root exist.
    /// </summary>
    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    /// <summary>
    /// Optional theme, added to the root only once even when the sheet is mounted again.
    /// </summary>
    [SerializeField] StyleSheet themeStyleSheet;

    // --- showcase 3D (the same card prefab the collection uses) -------------
    // The Showcase tab renders its cards with the shared Card3DStage (its own camera /
    // RenderTexture / layer). Switching tabs calls ClearShowcase3D(); hiding releases
    // the RenderTexture and destroying the view releases the stage.
    [Header("Showcase 3D (rendered by the shared Card3DStage)")]
    [Tooltip("The SAME 3D card prefab the Collection uses (CollectionCardHandlerPrefab).")]
    [SerializeField] GameObject showcaseCardPrefab;
    /// <summary>
    /// Set only when Open joins an already open sheet panel; FinishClose hands it back by ref to
    /// LeaveSheetPanel.
    /// </summary>
    PanelSettings panelBeforeHost;          // the shared document's panel, restored on close
    /// <summary>
    /// Created in Awake; when it is not Available, RenderShowcase draws plain card thumbnails
    /// instead of 3D cards.
    /// </summary>
    NewUI.Card3DStage showcaseStage;       // not Available -> plain-tile fallback
    /// <summary>
    /// Passed to the Card3DStage constructor together with the card prefab and the stage name.
    /// </summary>
    const float SC_ISO_OFFSET = 9000f;     // the stage's 3D slot offset

    /// <summary>
    /// body starts out as the ScrollView itself, so adding to it lands in the scroll content; Into
    /// can point body at another element for a while, while bodyScroll always stays the scroll view
    /// used for offsets.
    /// </summary>
    VisualElement root, scrim, sheet, body;
    ScrollView bodyScroll;
    Label titleLbl, subLbl;
    /// <summary>
    /// A RectTransform GameObject created under this view in MountSheet.
    /// </summary>
    Transform loadersParent;
    /// <summary>
    /// Set at the end of MountSheet. Before that, Show and RenderSiteSettings queue themselves in
    /// pendingShow, Hide does nothing and HideIfOpen skips the view.
    /// </summary>
    bool built;
    /// <summary>
    /// Armed by OnOpened and cleared by the first Render that moves focus, so focus moves once per
    /// open at most.
    /// </summary>
    bool focusOnRender;
    /// <summary>
    /// True while the settings page fills the body. RenderSiteSettings uses it to keep the scroll
    /// offset on a re-render, and ShowPreferences / ShowAccount use it to choose between keeping
    /// the position and jumping to their section.
    /// </summary>
    bool settingsShown;
    /// <summary>
    /// One queued action: Show replaces it, while RenderSiteSettings wraps the existing one so both
    /// run in order.
    /// </summary>
    Action pendingShow;

    /// The presenter: it owns which profile is current, its tab, capabilities and the
    /// social/moderation action state. This view is the UI Toolkit adapter.
    ProfilePresenter presenter;
    /// <summary>
    /// Chosen per platform in Awake. Build calls its Mount, and the only route to the private
    /// MountSheet shown here is the explicit IProfileUITKViewCompositionHost.MountSheet, so the
    /// sheet exists only once the composition calls it.
    /// </summary>
    IProfileUITKViewComposition composition;

    /// Fallback aspect (width/height) of the skinned header HUD when no skin sprite is found.
    const float HUDFallbackAspect = 2.254f;

    /// The player as declared by the presenter.
    Player player                            { get { return presenter.Player; } }
    /// <summary>
    /// isSelf and canChallenge read the presenter on every access, so they follow the player the
    /// presenter currently holds.
    /// </summary>
    bool isSelf                              { get { return presenter.IsSelf; } }
    bool canChallenge                        { get { return presenter.CanChallenge; } }
    /// <summary>
    /// Maps the presenter's enum to the string keys used by chips and panes: Decks gives "decks",
    /// every other value gives "showcase".
    /// </summary>
    string tab {
        get {
            return presenter.Tab == ProfileTab.Decks
                ? "decks"
                : "showcase";
        }
    }

    public ProfilePresenter Presenter { get { return presenter; } }

    /// <summary>
    /// Order matters: instance is set first, the presenter gets its adapters, the composition is
    /// created for the current platform and its capabilities are copied to the presenter before the
    /// Changed and ModerationReady handlers are attached. The showcase stage is built last, from
    /// the serialized card prefab.
    /// </summary>
    void Awake()
    {
        instance = this;
        presenter = new ProfilePresenter(new ProfileData(this), new ProfileHost(this));
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        presenter.Capabilities = composition.Capabilities;
        presenter.Changed += OnPresenterChanged;
        presenter.ModerationReady += OnModerationReady;
        showcaseStage = new NewUI.Card3DStage(this, showcaseCardPrefab, SC_ISO_OFFSET, "ProfileShowcase") { SizeFromSlot = true, SlabIle = true, SlabAroundCard = true };
    }

    /// <summary>
    /// Polls once per frame until the document and its root exist, then builds once; if both are
    /// ready on the first check, Build runs right away.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null)
            yield return null;
        Build();
    }

    /// <summary>
    /// Asks UiCompositions for the composition matching platform p, with this view as its host.
    /// </summary>
    IProfileUITKViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<IProfileUITKViewCompositionHost, IProfileUITKViewComposition>(p, this);
    }

    /// <summary>
    /// Everything visible is created by the composition's Mount.
    /// </summary>
    void Build()
    {
        composition.Mount();
    }

    /// <summary>Builds the sheet: scrim, modal sheet, scroll body and close button.</summary>
    void MountSheet()
    {
        // The root is cleared so a second mount replaces the old tree instead of stacking on it.
        // Picking is set to Ignore so the overlay lets input through while the sheet is closed;
        // Open switches it to Position.
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.pickingMode = PickingMode.Ignore;

        // Clicking the scrim closes the sheet the same way the close button does.
        scrim = NewUITK.E("scrim");
        NewUITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = NewUITK.E("sheet gp-sheet msg-sheet prof-sheet");
        sheet.AddToClassList("prof-modal");
        if (NewUITK.PhoneLayout) sheet.AddToClassList("prof--phone");
        // On every geometry change the narrow class follows the width, except on the phone layout.
        // For example, 800 wide adds prof--narrow, 1200 removes it, and on phone layout the class
        // is always off.
        sheet.RegisterCallback<GeometryChangedEvent>(e => sheet.EnableInClassList("prof--narrow", !NewUITK.PhoneLayout && e.newRect.width < 992f));
        sheet.Add(NewUITK.E("grab"));

        titleLbl = NewUITK.L("h3", "");
        subLbl = NewUITK.L("sub", "");
        var close = NewUITK.CloseBtn(Hide);
        close.AddToClassList("prof-close");

        // flexGrow 1 with minHeight 0 lets the scroll view fill the sheet and shrink below its
        // content height, so long content scrolls instead of growing the sheet. Both scrollbars
        // are hidden.
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1f;
        scroll.style.minHeight = 0f;
        scroll.contentContainer.AddToClassList("sheet-content");
        // A swipe on the scroll view calls Hide, like the scrim and the close button.
        NewUITK.EnableSheetSwipe(scroll, sheet, Hide);
        // body and bodyScroll start as the same object; body may later be redirected by Into,
        // while bodyScroll keeps the scroll offset.
        bodyScroll = scroll;
        body = scroll;
        sheet.Add(scroll);
        // The close button is added after the scroll view, so as the later sibling it draws over
        // the content.
        sheet.Add(close);
        root.Add(sheet);

        var loaders = new GameObject("ProfileLoaders", typeof(RectTransform));
        loaders.transform.SetParent(transform, false);
        loadersParent = loaders.transform;
        // built is set before the replay, so a queued Show or RenderSiteSettings that now runs
        // sees the sheet ready and does not queue itself again.
        built = true;
        ReplayPendingShow();
    }

    /// <summary>Opens the profile of a player (deferred until the sheet is built).</summary>
    public void Show(Player p, bool challenge = false)
    {
        // A null player is ignored. Before the sheet is built, only the latest request is kept; it
        // replaces any earlier queued action, including a queued settings request.
        if (p == null) return;
        if (!built) { pendingShow = () => Show(p, challenge); return; }
        presenter.Show(p, challenge);
    }

    /// <summary>
    /// change is a set of flags and one event may carry several. They are handled in a fixed order:
    /// for Opened plus Body, OnOpened first puts a placeholder and then Render replaces it. The
    /// Body render is skipped until the sheet is built.
    /// </summary>
    void OnPresenterChanged(ProfileChange change)
    {
        if ((change & ProfileChange.Opened) != 0) OnOpened();
        if ((change & ProfileChange.Body) != 0 && built) Render();
        if ((change & ProfileChange.Pane) != 0)
        {
            // RenderPane reads paneHolder, which only exists after a first Render.
            RefreshTabChips();       // the chips stay mounted, only their highlight follows
            RenderPane();
        }
    }

    void OnOpened()
    {
        // The title shows the name only on the owner's own profile. The body holds a placeholder
        // until the presenter reports Body; LeaveSettings runs so a settings page left open from a
        // previous show does not keep its class or scroll handler.
        var p = player;
        titleLbl.text = isSelf ? p.Name : "";
        subLbl.text = "";
        body.Clear();
        body.Add(NewUITK.L("empty-note muted", "…"));
        Open();
        focusOnRender = true;
        LeaveSettings();
    }

    /// Season level of the HUD badge, refreshed in place once the season info loads.
    Label seasonBadge;

    VisualElement paneHolder, tabsRow;
    /// <summary>
    /// Placeholder added by BuildOtherActions; OnModerationReady fills it when the presenter
    /// reports moderation facts.
    /// </summary>
    VisualElement modHost;                   // moderate row (current club), filled async
    /// <summary>
    /// RefreshLinkRows reloads into it when it is set; while it is null, that method re-renders the
    /// settings page instead.
    /// </summary>
    VisualElement linkRowsHost;              // account linking/unlinking panel

    // verify-email flow: the resend button on the email panel
    Label resendMailBtn;
    /// <summary>
    /// Timestamp, from the server's endDelayTimestamp, before which resending is refused; 0 means
    /// no wait. It is compared with AcuteUtils.Timestamp.
    /// </summary>
    long resendMailNextAt;
    /// <summary>
    /// The pending one-second refresh of the resend label; it is paused before a new one is
    /// scheduled so only one countdown runs.
    /// </summary>
    IVisualElementScheduledItem resendMailTick;
    /// Character cap on the email-change proof text.
    const int MailProofMaxChars = 2000;
    /// Lock seconds applied to a client if the server refuses (22).
    const int LockoutSeconds = 900;
    /// <summary>
    /// Static so a lock outlives the view object. 0 or any past value means unlocked; IsLocked
    /// compares them with AcuteUtils.Timestamp.
    /// </summary>
    static long twoFALockedUntil, passwordLockedUntil;

    // ---------------------------------------------------------------------------
    // SETTINGS — every account action lives on this same profile sheet: banner on
    // top, menu on the left, sections stacked on the right.
    // ---------------------------------------------------------------------------
    readonly Dictionary<string, VisualElement> setSections = new Dictionary<string, VisualElement>();
    /// <summary>
    /// setSections maps a section key to its card and setNav to its menu entry. Both are cleared on
    /// every settings render and refilled by AddSetSection; JumpTo, MarkNav and the scroll follower
    /// read them.
    /// </summary>
    readonly Dictionary<string, VisualElement> setNav = new Dictionary<string, VisualElement>();

    /// <summary>Show the settings of the current profile, scrolled to a section.</summary>
    void RenderSiteSettings(string anchor)
    {
        // Before the sheet is built the request is chained after whatever is already queued, so an
        // earlier Show still runs first and the settings page is drawn after it.
        if (!built)
        {
            Action before = pendingShow;
            pendingShow = () => { before?.Invoke(); RenderSiteSettings(anchor); };
            return;
        }
        // A re-render with no anchor while settings are already shown keeps the reader's place:
        // with the scroll at 640, keepY is 640 and is restored 16 ms later, once the new content
        // is laid out. Any anchor, or a first entry into settings, starts from 0.
        bool keep = settingsShown && anchor == null;
        float keepY = keep ? bodyScroll.scrollOffset.y : 0f;
        // The flag and the class are set before building, and the old section maps are cleared
        // because the body that held their elements is cleared too.
        settingsShown = true;
        sheet.AddToClassList("prof-settings");
        body.Clear();
        setSections.Clear(); setNav.Clear();
        var me = SettingsServices.Me;
        // Without a logged-in player only a note is shown; the flag and the prof-settings class
        // stay set.
        if (me == null) { body.Add(NewUITK.L("empty-note muted", T._("You're not logged in."))); return; }

        body.Add(SettingsBanner(me));

        var cols = NewUITK.E("pst-cols");
        var nav = NewUITK.E("pst-nav");
        var main = NewUITK.E("pst-main");
        cols.Add(nav); cols.Add(main);
        body.Add(cols);
        // Sections are added in this fixed order, and the menu entries follow the same order.
        AddSetSection(nav, main, "profile", "\uf4ff", T._("Profile"), SecProfile(me));
        AddSetSection(nav, main, "appearance", "\uf53f", T._("Appearance"), SecAppearance());
        AddSetSection(nav, main, "security", "\uf3ed", T._("Security"), SecSecurity(me));
        AddSetSection(nav, main, "links", "\uf0c1", T._("Linked accounts"), SecLinks());
        AddSetSection(nav, main, "privacy", "\uf502", T._("Privacy"), SecPrivacy());
        AddSetSection(nav, main, "preferences", "\uf1de", T._("Preferences"), SecPreferences());
        AddSetSection(nav, main, "push", "\uf0f3", T._("Push notifications"), SecPush());
        // The newsletter section exists only when the account has a password and a non-empty email
        // address.
        if (me.IsPasswordSet && !string.IsNullOrEmpty(me.Email))
            AddSetSection(nav, main, "newsletter", "\uf1ea", T._("Newsletter"), SecNewsletter(me));
        AddSetSection(nav, main, "sponsoring", "\uf06b", T._("Sponsoring"), SecSponsoring(me));
        // logout: the big always-visible button at the foot of the page
        var logoutCta = NewUITK.E("pst-logout");
        logoutCta.Add(SetCta(T._("Log out"), OnLogoutUITK, "danger"));
        main.Add(logoutCta);
        AddSetSection(nav, main, "danger", "\uf071", T._("Sensitive area"), SecDanger());
        // Runs after every section exists, so the follower sees the full section map.
        FollowScroll(cols, nav);

        // Three cases: keep restores the old offset; an anchor other than "profile" is scrolled to
        // 32 ms later, because worldBound positions are only valid after layout; otherwise the
        // page starts at the top. With a null anchor the profile entry is marked until the scroll
        // follower updates it.
        if (keep) NewUITK.Once(main, () => { bodyScroll.scrollOffset = new Vector2(0f, keepY); }, 16);
        else if (!string.IsNullOrEmpty(anchor) && anchor != "profile")
            // laid out first, then scrolled to
            NewUITK.Once(main, () => JumpTo(anchor), 32);
        else bodyScroll.scrollOffset = Vector2.zero;
        MarkNav(anchor ?? "profile");
    }

    /// <summary>Scroll callback installed by FollowScroll; detached when settings close.</summary>
    Action<float> navFollow;

    /// <summary>Leave settings: back to the normal profile content.</summary>
    void LeaveSettings()
    {
        // Safe before the sheet exists thanks to the null checks. Detaching the handler matters:
        // it holds the old columns and menu, and would keep moving detached elements on every
        // scroll.
        settingsShown = false;
        if (sheet != null) sheet.RemoveFromClassList("prof-settings");
        if (navFollow != null && bodyScroll != null) bodyScroll.verticalScroller.valueChanged -= navFollow;
        navFollow = null;
    }

    /// <summary>The nav sticks to the top of the page while the sections scroll past
    /// (translated inside its column, except on the phone layout), and the entry of
    /// the section currently in view is highlighted.</summary>
    void FollowScroll(VisualElement cols, VisualElement nav)
    {
        // Any previous handler is removed first, so re-rendering the settings never stacks several
        // followers.
        if (navFollow != null) bodyScroll.verticalScroller.valueChanged -= navFollow;
        navFollow = y => {
            // top is the columns' offset in the scroll content, and room is how far the menu may
            // slide inside its column; both are NaN before layout, and then nothing happens.
            float top = cols.layout.y;
            float room = cols.layout.height - nav.layout.height;
            if (float.IsNaN(top) || float.IsNaN(room)) return;
            if (!NewUITK.PhoneLayout)
                nav.style.translate = new Translate(0f, Mathf.Clamp(y - top + 12f, 0f, Mathf.Max(0f, room)));
            string current = null;
            // The active entry is the last section, in enumeration order, whose card offset plus
            // top is at or above y + 80. At y 500 the threshold is 580, so sections at 300 and 720
            // make the first one active.
            foreach (var pair in setSections)
                if (pair.Value.layout.y + top <= y + 80f) current = pair.Key;
            if (current != null) MarkNav(current);
        };
        bodyScroll.verticalScroller.valueChanged += navFollow;
    }

    /// Build the banner: avatar, name and the page's quick actions as chips; on touch
    /// layouts the profile's own HUD replaces the avatar/name block.
    VisualElement SettingsBanner(Player p)
    {
        // The desktop layout is built first. On touch-first layouts the banner is cleared and
        // rebuilt from the skinned HUD plus the same chips element, which the Clear detached from
        // its old parent. The verified block is appended in both layouts when the certification
        // level is above 0, with only its text when CertBadge returns null.
        var banner = NewUITK.E("pst-banner");
        var av = NewUITK.Avatar(p, "pst-av", false);
        banner.Add(av);
        var id = NewUITK.E("pst-id");
        id.Add(NewUITK.L("pst-kicker", T._("Account settings").ToUpperInvariant()));
        id.Add(NewUITK.L("pst-name komik", p.Name));
        var chips = NewUITK.E("pst-chips");
        // "My profile" leaves the settings and re-renders the profile in place, Friends closes the
        // sheet and opens the community view, and the invite chip scrolls to the sponsoring
        // section.
        chips.Add(BannerChip("\uf2c2", T._("My profile"), () => { LeaveSettings(); Render(); }));
        chips.Add(BannerChip("\uf500", T._("Friends"), () => { Hide(); SettingsServices.ShowFriends(); }));
        chips.Add(BannerChip("\uf1d8", T._("Invite friends"), () => JumpTo("sponsoring")));
        id.Add(chips);
        banner.Add(id);
        // touch: the banner is the skinned player HUD with the chips under it
        if (NewUITK.TouchFirst) {
            banner.Clear();
            banner.AddToClassList("pst-banner--hud");
            banner.Add(PlayerHUD());
            banner.Add(chips);
        }
        if (p.CertificationLevel > 0) {
            var cert = NewUITK.E("pst-cert");
            var badge = NewUITK.CertBadge(p, "pst-cert-ic");
            if (badge != null) cert.Add(badge);
            cert.Add(NewUITK.L("pst-cert-t komik", T._("Verified account")));
            banner.Add(cert);
        }
        return banner;
    }

    static VisualElement BannerChip(string glyph, string text, Action onClick)
    {
        var row = NewUITK.E("pst-chip");
        row.Add(NewUITK.L("fas pst-chip-ic", glyph));
        row.Add(NewUITK.L("pst-chip-t", text));
        NewUITK.OnClick(row, onClick);
        return row;
    }

    /// <summary>A settings page: a nav entry + a white card holding its content.</summary>
    void AddSetSection(VisualElement nav, VisualElement main, string key, string glyph, string title, VisualElement content)
    {
        // Registers one section under key in both maps; reusing a key would overwrite the map
        // entries while both elements stay on the page. The "danger" key alone gets the extra
        // danger class on its card.
        var navItem = NewUITK.E("pst-navi");
        navItem.Add(NewUITK.L("fas pst-navi-ic", glyph));
        navItem.Add(NewUITK.L("pst-navi-t", title));
        NewUITK.OnClick(navItem, () => JumpTo(key));
        nav.Add(navItem);
        setNav[key] = navItem;

        var card = NewUITK.E(key == "danger" ? "pst-card danger" : "pst-card");
        var head = NewUITK.E("pst-card-h");
        head.Add(NewUITK.L("pst-card-t", title));
        card.Add(head);
        card.Add(content);
        main.Add(card);
        setSections[key] = card;
    }

    /// <summary>Scroll so a section's header lands just under the top of the page.</summary>
    void JumpTo(string key)
    {
        // Unknown keys are ignored. delta is the section's distance from the top of the scroll
        // content in world space, and the offset is delta - 12 clamped to [0, content height -
        // viewport height]. With content 2400 and viewport 800, max is 1600: delta 900 scrolls to
        // 888 and delta 2300 stops at 1600. The entry is marked even when clamped.
        if (!setSections.TryGetValue(key, out var s)) return;
        float delta = s.worldBound.y - bodyScroll.contentContainer.worldBound.y;
        float max = Mathf.Max(0f, bodyScroll.contentContainer.layout.height - bodyScroll.contentViewport.layout.height);
        bodyScroll.scrollOffset = new Vector2(0f, Mathf.Clamp(delta - 12f, 0f, max));
        MarkNav(key);
    }

    void MarkNav(string key)
    {
        // Exactly the entry for key gets "act"; a key that is not in the map clears every
        // highlight.
        foreach (var pair in setNav) pair.Value.EnableInClassList("act", pair.Key == key);
    }

    /// <summary>Row builders target `body` at the time they run. To build rows INSIDE
    /// another element, redirect `body` to the host for the build and put it back.</summary>
    void Into(VisualElement host, Action build)
    {
        // The try/finally puts body back even when build throws, so later rows never land in the
        // borrowed host by mistake.
        VisualElement saved = body;
        body = host;
        try { build(); } finally { body = saved; }
    }

    /// <summary>A setting row: label column (title + optional hint), control column.
    /// The control column is returned.</summary>
    static VisualElement Field(string label, string hint, out VisualElement control)
    {
        // The hint label is added only when the hint is non-empty. The caller fills the right-hand
        // control column through the out parameter, and the whole row is returned.
        var field = NewUITK.E("pst-field");
        var lead = NewUITK.E("pst-fl");
        lead.Add(NewUITK.L("pst-fl-t", label));
        if (!string.IsNullOrEmpty(hint)) lead.Add(NewUITK.L("pst-fl-d", hint));
        field.Add(lead);
        control = NewUITK.E("pst-fc");
        field.Add(control);
        return field;
    }
    /// <summary>Setting values read dark on the white card.</summary>
    static Label Value(string text) { return NewUITK.L("pst-val", text); }

    /// <summary>Settings page buttons; variants are class-only deltas ("red" danger,
    /// "go" primary, "sm" small).</summary>
    static Label SetCta(string text, Action onClick, string kind = "") {
        // kind is appended to the base class, so each variant is only extra USS classes on the
        // same button.
        return NewUITK.Btn("pst-btn " + kind, text, onClick);
    }

    /// <summary>On/off setting row; the switch flips on the spot and is resynced with
    /// the stored value once the server answers.</summary>
    VisualElement Switch(string label, string hint, string param)
    {
        // The switch starts from the stored parameter. A click flips the class at once, sends the
        // new value, and when the server answers the switch is set again from the stored value, so
        // a refused change snaps back. The next value comes from the class, not from the captured
        // on, so repeated clicks keep alternating.
        VisualElement ctl;
        var row = Field(label, hint, out ctl);
        bool on = SettingsServices.ProfileParameter(param);
        var sw = NewUITK.E(on ? "pst-switch on" : "pst-switch");
        sw.Add(NewUITK.E("pst-knob"));
        NewUITK.OnClick(sw, () => {
            bool now = !sw.ClassListContains("on");
            sw.EnableInClassList("on", now);
            SettingsServices.SetProfileParameter(param, now, () => sw.EnableInClassList("on", SettingsServices.ProfileParameter(param)));
        });
        ctl.Add(sw);
        return row;
    }

    /// <summary>Segmented choice control (applied as soon as it is picked).</summary>
    static VisualElement Segments(List<(string label, string value)> options, string current, Action<string> onPick) {
        // opt is copied per iteration for the click closure. A pick clears "act" on every option,
        // marks the picked one and calls onPick, even when it was already active. A current value
        // that matches no option leaves none highlighted.
        var seg = NewUITK.E("pst-seg");
        foreach (var o in options) {
            var opt = o;
            var b = NewUITK.L(opt.value == current ? "pst-seg-o act" : "pst-seg-o", opt.label);
            NewUITK.OnClick(b, () => { foreach (var child in seg.Children()) child.RemoveFromClassList("act"); b.AddToClassList("act"); onPick(opt.value); });
            seg.Add(b);
        }
        return seg;
    }

    /// <summary>Navigation link inside a settings card.</summary>
    static VisualElement CardLink(string text, Action onClick) {
        var link = NewUITK.E("pst-link");
        link.Add(NewUITK.L("pst-link-t", text));
        link.Add(NewUITK.L("fas pst-link-ic", "\uf061"));
        NewUITK.OnClick(link, onClick);
        return link;
    }

    /// <summary>
    /// Into points body at the username row's label column while AddLoginChangeRule runs, so the
    /// weekly-change rule shows under the label instead of at the end of the page. The returned
    /// wrapper puts the "See my profile" link above the card.
    /// </summary>
    VisualElement SecProfile(Player p) {
        var card = NewUITK.E("pst-sec pst-prof");
        var av = NewUITK.E("pst-avcol");
        av.Add(NewUITK.Avatar(p, "pst-av big"));
        var avBtns = NewUITK.E("pst-avbtns");
        avBtns.Add(SetCta(T._("Change"), OnUploadAvatarUITK, "go sm"));
        av.Add(avBtns);
        card.Add(av);
        var fields = NewUITK.E("pst-fields");
        VisualElement ctl;
        VisualElement nameRow = Field(T._("Username"), null, out ctl);
        Into(nameRow.Q(className: "pst-fl"), () => AddLoginChangeRule(p));
        ctl.Add(Value(p.Name));
        ctl.Add(SetCta(T._("Edit"), OnEditUsernameUITK, "go"));
        fields.Add(nameRow);
        // biography: heading in the label column, text above the control
        var bioRow = NewUITK.E("pst-field col");
        var bioHead = NewUITK.E("pst-fl");
        bioHead.Add(NewUITK.L("pst-fl-t", T._("Biography")));
        bioRow.Add(bioHead);
        // An empty biography reads "None" instead of leaving a blank line.
        bioRow.Add(NewUITK.L("pst-bio", string.IsNullOrEmpty(p.Bio) ? T._("None") : p.Bio));
        var bioEnd = NewUITK.E("pst-fc end");
        bioEnd.Add(SetCta(T._("Edit"), OnEditBioUITK, "go"));
        bioRow.Add(bioEnd);
        fields.Add(bioRow);
        card.Add(fields);
        var wrap = NewUITK.E();
        wrap.Add(CardLink(T._("See my profile"), () => { LeaveSettings(); Render(); }));
        wrap.Add(card);
        return wrap;
    }

    /// <summary>
    /// Both rows show the current label, computed by HUDSkinLabel or AvatarFrameLabel, next to a
    /// button that opens the matching choice popup.
    /// </summary>
    VisualElement SecAppearance() {
        var card = NewUITK.E("pst-sec");
        card.Add(NewUITK.L("pst-note", T._("Your HUD, at the top of every page, and the frame of your avatar.")));
        VisualElement hudCtl, frameCtl;
        var hud = Field(T._("HUD Skin"), null, out hudCtl);
        hudCtl.Add(Value(HUDSkinLabel()));
        hudCtl.Add(SetCta(T._("Change"), OnSelectHUDUITK, "go"));
        card.Add(hud);
        var frame = Field(T._("Avatar frame"), null, out frameCtl);
        frameCtl.Add(Value(AvatarFrameLabel()));
        frameCtl.Add(SetCta(T._("Change"), OnSelectAvatarFrameUITK, "go"));
        card.Add(frame);
        return card;
    }

    /// <summary>
    /// The confirmation rows are written, through Into, into their own block under the email row,
    /// and only when an address is set. For two-factor: when enabled, the number is shown and the
    /// disable button only if a password exists; when disabled, the enable button appears only with
    /// a password. Without a password there is no 2FA button.
    /// </summary>
    VisualElement SecSecurity(Player p) {
        var card = NewUITK.E("pst-sec");
        card.Add(NewUITK.L("pst-note", T._("Never give your password to anyone.")));
        var emailGroup = NewUITK.E("pst-field col");
        VisualElement emailCtl, pwCtl, twoCtl;
        VisualElement emailRow = Field(T._("Email address"), null, out emailCtl);
        emailCtl.Add(Value(string.IsNullOrEmpty(p.Email) ? T._("Not set") : p.Email));
        emailCtl.Add(SetCta(T._("Edit"), OnEditMailUITK, "go"));
        emailGroup.Add(emailRow);
        if (!string.IsNullOrEmpty(p.Email))
        {
            var mailShort = NewUITK.E("pst-mailst");
            Into(mailShort, () => AddMailConfirmRows(p));
            emailGroup.Add(mailShort);
        }
        card.Add(emailGroup);
        VisualElement pwRow = Field(T._("Password"), T._("Once your password is changed, your account is logged out of every device and browser."), out pwCtl);
        pwCtl.Add(SetCta(T._("Change password"), OnEditPasswordUITK, "go"));
        card.Add(pwRow);
        var twoFaHint = p.Has2FA ? T._("Your account is properly secured ")
            : T._("(optional) Enable the two-factor authentication to secure your account");
        var twoFaRow = Field(T._("Two-factor authentication"), twoFaHint, out twoCtl);
        if (p.Has2FA) {
            twoCtl.Add(NewUITK.L("fas pst-shield", "\uf3ed"));
            twoCtl.Add(Value(string.IsNullOrEmpty(p.Number) ? T._("Not set") : p.Number));
            if (p.IsPasswordSet) twoCtl.Add(SetCta(T._("Disable 2FA"), OnRemove2FAUITK, "red"));
        } else if (p.IsPasswordSet) {
            twoCtl.Add(SetCta(T._("Enable 2FA"), On2FAUITK, "go"));
        }
        card.Add(twoFaRow);
        return card;
    }

    /// <summary>
    /// A placeholder shows until the external accounts load. The callback skips a grid that is no
    /// longer attached, for example when the settings page was re-rendered in the meantime, and
    /// then builds one tile per supported account type.
    /// </summary>
    VisualElement SecLinks() {
        var grid = NewUITK.E("pst-links");
        grid.Add(NewUITK.L("empty-note muted", "…"));
        SettingsServices.LoadExternalAccounts(() => {
            if (grid.panel == null) return;
            grid.Clear();
            grid.Add(LinkTile("Facebook", "\uf09a", ServerConfig.EXTERNAL_ACCOUNT.FACEBOOK));
            grid.Add(LinkTile("Google", "\uf1a0", ServerConfig.EXTERNAL_ACCOUNT.GOOGLE));
            grid.Add(LinkTile("Apple", "\uf179", ServerConfig.EXTERNAL_ACCOUNT.APPLE));
            grid.Add(LinkTile("Steam", "\uf1b6", ServerConfig.EXTERNAL_ACCOUNT.STEAM));
            grid.Add(LinkTile("Discord", "\uf392", ServerConfig.EXTERNAL_ACCOUNT.DISCORD));
            NewUITK.MarkEnds(grid);
        });
        return grid;
    }

    /// <summary>
    /// The label, status text and button style follow the linked state. Both buttons go to
    /// OnExternalAccountUnlinkUITK, which decides between linking and unlinking from the current
    /// state.
    /// </summary>
    VisualElement LinkTile(string name, string glyph, ServerConfig.EXTERNAL_ACCOUNT type) {
        bool linked = SettingsServices.IsLinked(type);
        var tile = NewUITK.E(linked ? "pst-lt on" : "pst-lt");
        tile.Add(NewUITK.L("fab pst-lt-ic", glyph));
        tile.Add(NewUITK.L("pst-lt-n", name));
        tile.Add(NewUITK.L("pst-lt-s", linked ? "✓ " + T._("Linked") : T._("Not linked")));
        tile.Add(SetCta(linked ? T._("Unlink") : T._("Link"), () => OnExternalAccountUnlinkUITK(type, name), linked ? "sm" : "go sm"));
        return tile;
    }

    VisualElement SecPrivacy() {
        var card = NewUITK.E("pst-sec");
        // the blacklist is the first privacy item
        card.Add(CardLink(T._("Blacklist"), ShowBlacklist));
        VisualElement scopeCtl;
        var scopeRow = Field(T._("Who can send me private messages"), null, out scopeCtl);
        string current = SettingsServices.MessagingScope;
        // A pick sends the new scope and, once it is stored, re-renders the settings with no
        // anchor, so the scroll position is kept.
        scopeCtl.Add(Segments(new List<(string, string)> { (T._("Everyone"), "everyone"), (T._("Friends"), "friends"), (T._("Nobody"), "nobody") }, current, scope => SettingsServices.SetMessagingScope(scope, () => RenderSiteSettings(null))));
        card.Add(scopeRow);
        card.Add(Switch(T._("Make my showcase public"), null, "showcase_public"));
        return card;
    }
    VisualElement SecPreferences() {
        var card = NewUITK.E("pst-sec");
        // Each switch reads and writes the profile parameter named by its third argument.
        card.Add(Switch(T._("Show the average card price"), null, "clintz_card"));
        card.Add(Switch(T._("I must confirm my purchases"), null, "market_purchaseconfirm"));
        return card;
    }
    VisualElement SecPush() {
        var card = NewUITK.E("pst-sec");
        card.Add(Switch(T._("When I have a new follower"), null, "push_new_follower"));
        card.Add(Switch(T._("When I receive a new private message"), null, "push_new_pm"));
        card.Add(Switch(T._("When I sell a character on the market"), null, "push_new_sale"));
        return card;
    }
    VisualElement SecNewsletter(Player p) {
        var card = NewUITK.E("pst-sec");
        // The hint is formatted with the account's address, which SecNewsletter only receives when
        // it is non-empty.
        card.Add(Switch(T._("I want to receive the DalraRix newsletter"), T._("News, events and game updates, sent to {0}. You can unsubscribe at any time.", p.Email), "newsletter"));
        return card;
    }

    VisualElement SecSponsoring(Player p) {
        var card = NewUITK.E("pst-sec");
        card.Add(CardLink(T._("Open the Invite tab"), () => { Hide(); SettingsServices.ShowFriends(); }));
        // Trailing slashes are trimmed from the site base before "/join/" and the player ID are
        // appended, so a base ending in a slash and ID 4521 give a single slash before join and
        // end in /join/4521.
        string link = ServerConfig.WEBSITE_URL.TrimEnd('/') + "/join/" + p.ID.ToString();
        // one row: the link and its copy button, the hint under the label
        VisualElement lkCtl;
        var row = Field(T._("Invite your friends"), T._("Your link ties them to you: you become friends from their very first day."), out lkCtl);
        lkCtl.Add(Value(link));
        // Copy writes the link to the system clipboard through GUIUtility.systemCopyBuffer, then
        // shows a toast when a toast view exists.
        lkCtl.Add(SetCta(T._("Copy"), () => { GUIUtility.systemCopyBuffer = link; SettingsServices.Toast(T._("Link copied")); }, "go"));
        card.Add(row);
        return card;
    }

    VisualElement SecDanger() {
        var card = NewUITK.E("pst-sec");
        VisualElement ctl;
        // Its one button, OnDeleteAccountUITK, only opens the site's account-deletion page.
        var row = Field(T._("Account control"), null, out ctl);
        ctl.Add(SetCta(T._("Delete my account"), OnDeleteAccountUITK, "red"));
        card.Add(row);
        return card;
    }

    /// <summary>The skinned player HUD: skin art sized by its aspect, avatar, flag, name
    /// (shrunk to fit), certification, presence, grade, friend badge and level bar,
    /// over the clan's stage art when there is one.</summary>
    VisualElement PlayerHUD()
    {
        var hud = NewUITK.E("prof-hud");
        // The skin sprite is looked up by the player's HUD skin, "default" when unset, and is null
        // when the common assets manager is missing. With a skin the aspect comes from the sprite
        // rect, guarded against a zero height; without one the fallback aspect and the plain class
        // are used.
        var skin = Svc.CommonAssets != null ? Svc.CommonAssets.GetHUDSkin(player.HUDSKIN ?? "default") : null;
        float aspect = HUDFallbackAspect;
        if (skin != null)
        {
            hud.style.backgroundImage = new StyleBackground(skin);
            hud.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            if (skin.rect.height > 0f) aspect = skin.rect.width / skin.rect.height;
        }
        else hud.AddToClassList("prof-hud-plain");
        // The height follows the width at the skin's aspect: a 1200 x 480 sprite gives 2.5, so a
        // HUD 500 wide gets 200 high. Widths of 1 or less, seen before layout, are ignored.
        hud.RegisterCallback<GeometryChangedEvent>(evt => {
            float w = evt.newRect.width;
            if (w > 1f) hud.style.height = w / aspect;
        });

        var inner = NewUITK.E("prof-hud-in");
        var av = NewUITK.Avatar(player, "prof-hud-av", true);
        // The avatar is kept square by copying its laid-out height to its width.
        av.RegisterCallback<GeometryChangedEvent>(evt => {
            float h = evt.newRect.height;
            if (h > 1f) av.style.width = h;
        });
        inner.Add(av);

        var meta = NewUITK.E("prof-hud-meta");
        var nameRow = NewUITK.E("prof-name-row");
        if (!string.IsNullOrEmpty(player.Country)) nameRow.Add(NewUITK.Flag(player.Country, "prof-flag"));
        var nameLbl = NewUITK.L("pn komik", player.Name);
        nameRow.Add(nameLbl);
        // The name font is refitted every time the name row changes size; see FitNameFont.
        nameRow.RegisterCallback<GeometryChangedEvent>(_ => FitNameFont(nameRow, nameLbl));
        var cert = NewUITK.CertBadge(player, null);
        if (cert != null) nameRow.Add(cert);
        // The presence dot is shown only on other players' profiles, and only when presence is
        // known.
        if (!isSelf && player.HasPresence) nameRow.Add(NewUITK.PresenceDot(player.IsOnline, null));
        meta.Add(nameRow);

        var gradeRow = NewUITK.E("prof-grade-row");
        gradeRow.Add(NewUITK.L("pt", player.Grade));
        var friend = NewUITK.FriendBadge(player, true, null);
        if (friend != null) gradeRow.Add(friend);
        meta.Add(gradeRow);

        var lvRow = NewUITK.E("prof-hud-lvrow");
        // Only the owner gets the season badge; it shows "–" until ProfileLevels loads the season
        // and writes the level into it.
        if (isSelf)
        {
            seasonBadge = NewUITK.L("prof-hud-season komik", "–");
            NewUITK.OnClick(seasonBadge, OpenMissions);
            lvRow.Add(seasonBadge);
        }
        var bar = NewUITK.E("prof-hud-lvbar");
        var fill = NewUITK.E("prof-hud-lvfill");
        // The fill width is the XP progress as a percentage, so other players always show a full
        // bar.
        fill.style.width = Length.Percent(LegacyProgress() * 100f);
        bar.Add(fill);
        bar.Add(NewUITK.L("prof-hud-lvn komik", BradaRio.ToDisplayedLevel(player.LevelNumber).ToString()));
        lvRow.Add(bar);
        meta.Add(lvRow);
        inner.Add(meta);
        hud.Add(inner);

        // The stage wraps the HUD. When a clan background exists under Resources at
        // Clans/<skin>/bg, it and a vertical gradient shade go underneath, both ignoring pointer
        // events, and the HUD is added last so it draws on top.
        var stage = NewUITK.E("prof-hud-stage");
        var art = Resources.Load<Sprite>("Clans/" + (player.HUDSKIN ?? "default") + "/bg");
        if (art != null)
        {
            var bg = NewUITK.E("prof-hud-art");
            bg.pickingMode = PickingMode.Ignore;
            bg.style.backgroundImage = new StyleBackground(art);
            stage.Add(bg);
            var shade = NewUITK.E("prof-hud-art");
            shade.pickingMode = PickingMode.Ignore;
            shade.style.backgroundImage = new StyleBackground(NewUITK.GradientV("#0B0C1000,#0B0C10D9"));
            stage.Add(shade);
        }
        stage.Add(hud);
        return stage;
    }

    /// <summary>The player's real XP progress (full for other players).</summary>
    float LegacyProgress() {
        // Real progress only on the owner's profile with a positive next-level target: 750 of 1000
        // points gives 0.75. Any other case returns 1, which also avoids dividing by zero.
        var self = Svc.Players.Player;
        return isSelf && self != null && self.NextLevelPoints > 0 ? Mathf.Clamp01((float)self.CurrentLevelPoints / self.NextLevelPoints) : 1f;
    }

    // ---------------------------------------------------------------------------
    // RENDER — HUD, chips, levels, bio, actions, social strip, then the tabs and
    // their pane.
    // ---------------------------------------------------------------------------
    void Render() {
        // Leaving settings first detaches the scroll follower and drops the settings class before
        // the body is rebuilt.
        LeaveSettings();   // rendering the profile leaves the settings page
        body.Clear();
        // no subtitle: the name/level sit on the HUD
        subLbl.text = "";

        // Fixed order: HUD, chips, levels, the bio when non-empty, the action block for self or
        // for others, then the social strip, which is null for other players or while counts are
        // pending.
        body.Add(PlayerHUD());
        body.Add(ProfileChips());
        body.Add(ProfileLevels());
        if (!string.IsNullOrEmpty(player.Bio)) body.Add(BioPanel());
        if (isSelf) BuildSelfActions();
        else BuildOtherActions();
        var social = SocialStrip();
        if (social != null) body.Add(social);
        // tabs under the profile content
        tabsRow = NewUITK.E("ptabs");
        var tabShowcase = TabChip("showcase", T._("Showcase"));
        tabsRow.Add(tabShowcase);
        // The decks chip exists only when the presenter allows it, so RefreshTabChips may find a
        // single chip.
        if (presenter.DecksTabShown) tabsRow.Add(TabChip("decks", T._("Decks")));
        body.Add(tabsRow);
        // on open, the first tab takes the navigation focus where the platform asks for it
        if (focusOnRender && presenter.Capabilities.FocusOnRender) {
            focusOnRender = false;
            NewUI.UINavMng.FocusInitial(tabShowcase);
        }

        // paneHolder is rebuilt on every Render, and RenderPane fills it for the current tab.
        paneHolder = NewUITK.E();
        body.Add(paneHolder);
        RenderPane();
    }

    void OpenClub() {
        // Nothing happens for a player without a club; otherwise the sheet closes before the club
        // view opens.
        if (player.Club == null) return;
        Hide();
        Svc.Clubz.ShowClub(player.Club);
    }

    /// <summary>Jump into the collection's showcase / deck tab.</summary>
    void OpenCollectionTab(string tabKey) {
        // Without a home scene nothing happens. The collection tab is chosen before the home
        // switches to the collection.
        if (Svc.Home == null) return;
        Hide();
        Svc.Home.CollectionView.OpenColTab(tabKey);
        Svc.Home.OnCollection();
    }

    /// <summary>One profile tab; userData carries the tab id so the highlight can be
    /// flipped in place on the chips row.</summary>
    Label TabChip(string key, string label) {
        // A click only asks the presenter for the tab; the highlight and the pane change when the
        // presenter reports Pane. userData stores the key that RefreshTabChips compares with the
        // current tab.
        var chip = NewUITK.Btn(key == tab ? "chip act" : "chip", label, () => presenter.SelectTab(
            key == "decks" ? ProfileTab.Decks : ProfileTab.Showcase));
        chip.userData = key;
        return chip;
    }

    void RefreshTabChips() {
        // Does nothing before the first Render. Each chip's highlight is recomputed from its
        // stored key, so no chip is rebuilt.
        if (tabsRow == null) return;
        foreach (var el in tabsRow.Children()) el.EnableInClassList("act", (string)el.userData == tab);
    }

    /// <summary>Hold the pane's current height while its children are replaced by an async
    /// load, so the scroll range does not collapse during the fetch.</summary>
    void HoldPaneHeight() {
        // resolvedStyle.height can be 0 or NaN before layout, and neither passes the > 0 test, so
        // no minimum is set then.
        float h = paneHolder.resolvedStyle.height;
        if (h > 0f) paneHolder.style.minHeight = h;
    }

    /// <summary>
    /// Clearing the inline value hands the height back to the style sheets; each async pane fill
    /// calls this once it has replaced the placeholder.
    /// </summary>
    void ReleasePaneHeight() { paneHolder.style.minHeight = StyleKeyword.Null; }

    void RenderPane() {
        // The 3D cards of the old pane are cleared first, then the height is held while the new
        // pane's load runs.
        ClearShowcase3D();
        // hold the current height while the async loads below refill the pane
        HoldPaneHeight();
        paneHolder.Clear();
        switch (tab) {
            case "showcase": RenderShowcase(); break;
            case "decks": RenderDecks(); break;
            default: RenderShowcase(); break;
        }
    }

    /// <summary>The owner's action block: the Clint City Visa pass, the yearly recap
    /// (in season), the promotion offer, then Preferences / Clint City and the dares.</summary>
    void BuildSelfActions() {
        // Rows in order: the pass, the yearly recap when the client parameters say it is recap
        // time, the promotion row, a row of two actions, then the dares. The pass and recap rows
        // close the sheet before opening their own view.
        var pass = NewUITK.E("visa-row");
        pass.Add(NewUITK.ImgIcon("vs vs-img", NewUITK.CCPassSprite));
        var passText = NewUITK.E();
        passText.style.flexGrow = 1;
        passText.Add(NewUITK.L("vt", T._("Clint City Visa")));
        passText.Add(NewUITK.L("vd", T._("Tap to view your pass")));
        pass.Add(passText);
        pass.Add(NewUITK.L("mgo", "›"));
        NewUITK.OnClick(pass, () => { Hide(); Svc.Pass.Show(); });
        body.Add(pass);
        if (Svc.Game.ClientParameters.IsYearlyRecapTime) {
            var rcp = NewUITK.E("visa-row");
            rcp.Add(NewUITK.L("fas vs", "\uf06b"));
            var rcpText = NewUITK.E();
            rcpText.style.flexGrow = 1;
            rcpText.Add(NewUITK.L("vt", T._("Your year at Clint City")));
            rcpText.Add(NewUITK.L("vd", T._("Kate's recap, to read again")));
            rcp.Add(rcpText);
            rcp.Add(NewUITK.L("mgo", "›"));
            NewUITK.OnClick(rcp, () => { Hide(); NewUI.KateDialogUITKView.Instance.ShowCall(true, false); });
            body.Add(rcp);
        }
        var promo = NewUITK.E("visa-row");
        promo.Add(NewUITK.L("fas vs", "\uf0a1"));
        var promoText = NewUITK.E();
        promoText.style.flexGrow = 1;
        promoText.Add(NewUITK.L("vt", T._("Promote me")));
        promoText.Add(NewUITK.L("vd", T._("Come first among the players to follow")));
        promo.Add(promoText);
        promo.Add(NewUITK.L("mgo", "›"));
        // The promotion view opens with a null argument, and the profile sheet stays open.
        NewUITK.OnClick(promo, () => SpotPromotionUITKView.ShowForProfile(null));
        body.Add(promo);
        var act = NewUITK.E("prof-actions");
        act.Add(ProfAct("\uf0f3", T._("Preferences"), ShowPreferences));
        // The faction page opens only when the clan popup view exists.
        act.Add(ProfAct("\uf279", T._("Clint City"), () => { if (Svc.ClanPopup != null) Svc.ClanPopup.ShowFactionsPage(); }));
        body.Add(act);
        BuildSelfDares();
    }

    /// <summary>The dares block (when the feature is enabled): proposals waiting for
    /// the player, the ongoing dare and the slate counters, built once the state loads.</summary>
    void BuildSelfDares() {
        // Returns at once when dares are disabled. The host is added right away so its place in
        // the body is fixed before the async state arrives; the callback ignores a detached host
        // or a profile that now shows another player.
        if (!DaresHandler.IsEnabled) return;
        var dareHost = NewUITK.E();
        body.Add(dareHost);
        var target = player;
        DaresHandler.GetState((proposed, active, outgoing, owedTotal, owedByTotal) => {
            if (dareHost.panel == null || player != target) return;
            foreach (var d0 in proposed) {
                var d = d0;
                var row = NewUITK.E("set-row");
                row.Add(NewUITK.L("sl", T._("Dared: \"{0}\"", d.MissionLabel)));
                var acts = NewUITK.E("set-val");
                // Accept and Decline record the outcome against the challenger, then call Show
                // again for the same player with the same challenge flag, so the presenter reopens
                // and reloads the profile.
                acts.Add(NewUITK.Btn("btn sm primary", T._("Accept"), () => DaresHandler.Accept(d.ID, _ => { DaresHandler.NoteAccepted(d.IDChallenger); Show(player, canChallenge); })));
                acts.Add(NewUITK.Btn("btn sm", T._("Decline"), () => DaresHandler.Decline(d.ID, () => { DaresHandler.NoteDeclined(d.IDChallenger); Show(player, canChallenge); })));
                row.Add(acts);
                dareHost.Add(row);
            }
            if (active != null) dareHost.Add(NewUITK.L("acc-quote", T._("Ongoing dare: finish \"{0}\" in time!", active.MissionLabel)));
            if (owedTotal > 0 || owedByTotal > 0) dareHost.Add(NewUITK.L("acc-quote", T._("The slate: you owe {0} Bernie dish(es) · {1} owed to you", owedTotal, owedByTotal)));
        });
    }

    void OpenMissions() {
        // Proceeds only with a home scene and when RequireUnlocked returns true for the missions
        // feature, and closes the sheet before switching.
        if (Svc.Home == null || !ClintCityPassView.RequireUnlocked(PassFeature.MISSIONS)) return;
        Hide();
        Svc.Home.OnMissions();
    }

    void ShowSeasonLevel() {
        if (Svc.SeasonLevel == null) return;
        // A null season shows a popup instead of the season view.
        MissionsHandler.LoadSeasonInfos((season, seasonPlayer) => {
            if (season == null) { Svc.Popup.Show(T._("Season"), T._("No current season"), false); return; }
            Svc.SeasonLevel.Show(season, seasonPlayer);
        });
    }

    void AddSocialActions() {
        // target and both flags are captured when the row is built. Labels and icons come from the
        // state at render time, and each toggle passes the current state to the presenter.
        var target = player;
        var act = NewUITK.E("prof-actions");
        bool muted = presenter.EmotesMuted;
        act.Add(ProfAct(muted ? "\uf028" : "\uf6a9", muted ? T._("Unmute emotes") : T._("Mute emotes"), () => presenter.ToggleEmoteMute(target, muted)));
        bool ignored = presenter.Blacklisted;
        act.Add(ProfAct(ignored ? "\uf0e2" : "\uf05e", ignored ? T._("Remove from blacklist") : T._("Blacklist"), () => presenter.ToggleBlacklist(target, ignored)));
        body.Add(act);
    }

    /// <summary>My blacklist — ignored players, one row each with a remove button.</summary>
    void ShowBlacklist() {
        // The flag is cleared so the back button's ShowPreferences enters settings at the
        // Preferences anchor. Inside the loop below, body is a local row element, not the field,
        // so player rows go into that local and not into the page. Removing a player reloads the
        // whole list by calling ShowBlacklist again.
        settingsShown = false;   // the list renders in the profile's own area
        body.Clear();
        body.Add(NewUITK.Btn("dm-back back-gold", "‹ " + T._("Preferences"), ShowPreferences));
        AddPrefGroup(" " + T._("Blacklist"));
        var holder = NewUITK.E();
        body.Add(holder);
        holder.Add(NewUITK.L("tiny t3", T._("Loading...")));
        PlayersHandler.LoadBlacklist(players => {
            // The load is ignored when the holder was detached, for example after the page was
            // replaced, and an empty list shows a note instead of rows.
            if (holder.panel == null) return;
            holder.Clear();
            if (players.Count == 0) { holder.Add(NewUITK.L("tiny t3", T._("Nobody is blacklisted."))); return; }
            foreach (var bp in players) {
                var row = NewUITK.E("dm-row");
                var body = NewUITK.E("db");
                var nameRow = NewUITK.E("nm-row");
                nameRow.Add(NewUITK.L("dn-n", bp.Name));
                var badge = NewUITK.CertBadge(bp);
                if (badge != null) nameRow.Add(badge);
                body.Add(nameRow);
                row.Add(body);
                row.Add(NewUITK.Btn("btn sm", T._("Remove"), () => PlayersHandler.RemoveFromBlacklist(bp.ID, ShowBlacklist)));
                holder.Add(row);
            }
        });
    }

    /// <summary>Shrinks the name's font so it fits beside the other items of its row
    /// (the original size is kept in the label's userData).</summary>
    static void FitNameFont(VisualElement row, Label name)
    {
        // Skips rows not laid out yet. The label's first resolved size is cached in userData, so
        // later shrinks always start from the original size and not from an already reduced one.
        float width = row.contentRect.width;
        if (float.IsNaN(width) || width < 1f) return;
        float baseSize;
        if (name.userData is float stored) baseSize = stored;
        else name.userData = baseSize = name.resolvedStyle.fontSize;
        float others = 0f;
        foreach (var child in row.Children())
            if (child != name) others += child.layout.width + child.resolvedStyle.marginLeft + child.resolvedStyle.marginRight;
        name.style.fontSize = baseSize;
        float textWidth = name.MeasureTextSize(name.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
        float room = width - others - 1f;
        // The font is scaled by room / textWidth and floored. Row 300, others 120: room is 179,
        // and a 240-wide name at 24 becomes floor(24 * 179 / 240) = 17. The resize fires another
        // geometry change, which resets to 24 and arrives at the same 17.
        if (textWidth > room && textWidth > 0f) name.style.fontSize = Mathf.Floor(baseSize * room / textWidth);
    }

    // A profile action: icon over its label; the "add" glyph is drawn as a plus.
    VisualElement ProfAct(string icon, string label, Action onClick) {
        // When the icon equals the glyph BuildOtherActions uses for Follow, a text "+" is drawn
        // instead, with its own class. WirePress hooks up the pressed look of the skinned button.
        var b = NewUITK.E("prof-act ur-skin");
        if (icon == "\uf067") b.Add(NewUITK.L("pai pai-plus", "+"));
        else b.Add(NewUITK.L("pai", icon));
        b.Add(NewUITK.L("pal", label));
        NewUITK.OnClick(b, onClick);
        NewUI.UrSkin.WirePress(b);
        return b;
    }

    /// <summary>The other-profile action pill: Follow (toggles) · Pin · Message · Fight ·
    /// Club, then the social actions, dare and club moderation.</summary>
    void BuildOtherActions() {
        var act = NewUITK.E("prof-actions");
        // The label and icon follow the player's current Followed flag, and the presenter's
        // ToggleFollow decides which call to make.
        act.Add(ProfAct(player.Followed ? "\uf058" : "\uf067", player.Followed ? T._("Unfollow") : T._("Follow"), presenter.ToggleFollow));
        bool pinned = presenter.IsPinned;
        if (presenter.PinShown) act.Add(ProfAct("\uf08d", pinned ? T._("Unpin") : T._("Pin"), presenter.TogglePin));
        // With messaging refused the button stays visible but disabled and dimmed, and the refusal
        // reason is written under the row.
        bool refused = presenter.MessageRefused;
        var msgBtn = ProfAct("\uf1d8", T._("Message"), () => Svc.Popups.ShowNewMessage(null, player.Name));
        if (refused) { msgBtn.SetEnabled(false); msgBtn.style.opacity = 0.4f; }
        act.Add(msgBtn);
        msgBtn.AddToClassList("pa-msg");
        // Child 0 is always the Follow action, the one marked as primary.
        act[0].AddToClassList("pa-go");
        if (canChallenge) act.Add(ProfAct("\uf71d", T._("Fight"), presenter.Challenge));
        if (player.Club != null) act.Add(ProfAct("\ue533", T._("Club"), OpenClub));
        body.Add(act);
        if (refused) body.Add(NewUITK.L("acc-quote", PlayerActionsUITKView.ContactRefusalText(player.ContactRefusalReason)));
        AddSocialActions();
        if (presenter.DareShown) {
            var da = NewUITK.E("prof-actions");
            da.Add(ProfAct("\uf0e7", T._("Dare"), OnDareTarget));
            body.Add(da);
        }
        // club moderation (invite / accept / refuse / kick / promote / demote) +
        // dare slate — facts arrive async
        modHost = NewUITK.E();
        body.Add(modHost);
        presenter.LoadModeration();
        BuildDareSlate();
    }

    void OnDareTarget() {
        // The predicate lets the dare flow check that this profile still shows the same player
        // when it completes.
        Player target = player;
        DaresHandler.StartDare(target, () => player == target);
    }

    void BuildDareSlate() {
        // Reads dare tab 0 and keeps only the row for the shown player; nothing is added when
        // there is no such row or both counts are zero.
        if (!DaresHandler.IsEnabled) return;
        var dareHost = NewUITK.E();
        body.Add(dareHost);
        var target = player;
        DaresHandler.GetTab(0, rows => {
            if (dareHost.panel == null || player != target) return;
            var row = rows.FirstOrDefault(r => r.IDPlayer == target.ID);
            if (row == null || (row.OwedByMe == 0 && row.OwedToMe == 0)) return;
            dareHost.Add(NewUITK.L("acc-quote", T._("The slate: you owe {0} Bernie dish(es) · {1} owed to you", row.OwedByMe, row.OwedToMe)));
        });
    }

    // the pending membership label while a join request is being handled
    string MyPendingClubLabel() {
        // Returns null with no player; ProfileChips then falls back to the club's name.
        if (player == null) return null;
        return ClubConfig.GetPendingMembershipLabel(player.Club);
    }

    /// <summary>Async callback: moderation facts arrived, extend the actions pill.</summary>
    void OnModerationReady(Player target) {
        // A missing or detached host means the profile was re-rendered or left, so the late answer
        // is dropped. Each lambda captures that iteration's act and the given target, and the row
        // is added only if at least one action applies.
        if (modHost == null || modHost.panel == null) return;
        modHost.Clear();
        var mod = NewUITK.E("prof-actions");
        foreach (ModerationAction act in presenter.ModerationActions(target)) {
            switch (act) {
                case ModerationAction.Invite: mod.Add(ProfAct("\uf0e0", T._("Invite"), () => presenter.Moderate(act, target))); break;
                case ModerationAction.Accept: mod.Add(ProfAct("\uf058", T._("Accept"), () => presenter.Moderate(act, target))); break;
                case ModerationAction.Refuse: mod.Add(ProfAct("\uf057", T._("Refuse"), () => presenter.Moderate(act, target))); break;
                case ModerationAction.Promote: mod.Add(ProfAct("\uf062", T._("Promote"), () => presenter.Moderate(act, target))); break;
                case ModerationAction.Demote: mod.Add(ProfAct("\uf063", T._("Demote"), () => presenter.Moderate(act, target))); break;
                case ModerationAction.Kick: mod.Add(ProfAct("\uf05e", T._("Kick"), () => presenter.Moderate(act, target))); break;
            }
        }
        if (mod.childCount > 0) modHost.Add(mod);
    }

    /// <summary>The showcase card prefab used by the 3D stage.</summary>
    public GameObject ShowcaseCardPrefab { get { return showcaseCardPrefab; } }

    VisualElement ProfileChips() {
        // Chips in order: ID, grade (opens the grades modal), certification when a badge exists,
        // club, league when above 0, and the registration date when set.
        var row = NewUITK.E("pf-chips");
        row.Add(PfChip("\uf0c1", "#" + player.ID.ToString()));
        var grade = PfChip("\uf5a2", player.Grade, "pf-chip--grade");
        NewUITK.OnClick(grade, () => NewUI.GradesModal.Show(player));
        row.Add(grade);
        var cert = NewUITK.CertBadge(player);
        if (cert != null) { var c = NewUITK.E("pf-chip"); c.Add(cert); c.Add(NewUITK.L("pf-chip-t", T._("Certified"))); row.Add(c); }
        if (player.Club != null) {
            // With grade name X and club name Y the chip reads "X · Y"; without a grade name only
            // the name, or the pending label when there is one.
            string gradePrefix = string.IsNullOrEmpty(player.Club.GradeName) ? "" : player.Club.GradeName + " · ";
            var club = PfChip("\ue533", gradePrefix + (MyPendingClubLabel() ?? player.Club.Name), "pf-chip--link");
            NewUITK.OnClick(club, OpenClub);
            row.Add(club);
        }
        if (player.EFCleague > 0) row.Add(PfChip("\uf091", ModesConfig.GetEFCLeagueName(player.EFCleague)));
        // The timestamp is shown as two-digit day, month and year.
        if (player.RegistrationTime > 0) row.Add(PfChip("\uf133", T._("Member since {0}", AcuteUtils.GetDateTimeFromTimestamp(player.RegistrationTime).ToString("dd/MM/yy"))));
        return row;
    }

    static VisualElement PfChip(string glyph, string text, string extra = null) {
        var c = NewUITK.E(extra == null ? "pf-chip" : "pf-chip " + extra);
        c.Add(NewUITK.L("fas pf-chip-i", glyph));
        c.Add(NewUITK.L("pf-chip-t", text));
        return c;
    }

    VisualElement ProfileLevels() {
        var row = NewUITK.E("pf-levels");
        // legacy level: its number on a shield, the XP progress for the owner
        var legacy = NewUITK.E("pf-level pf-level--legacy");
        // The shield always shows the displayed level number; the progress track and XP note
        // appear only on the owner's profile with a positive next-level target.
        var shield = NewUITK.E("pf-shield");
        shield.Add(NewUITK.L("pf-shield-n komik", BradaRio.ToDisplayedLevel(player.LevelNumber).ToString()));
        legacy.Add(shield);
        var legacyBody = NewUITK.E("pf-level-body");
        legacyBody.Add(NewUITK.L("pf-level-kind", T._("Legacy level").ToUpper()));
        var self = Svc.Players.Player;
        if (isSelf && self != null && self.NextLevelPoints > 0) {
            legacyBody.Add(Track(LegacyProgress()));
            // With 750 of 1000 points at level 12, the note reads 750 / 1000 XP to level 13, the
            // numbers passing through BradaRio.GetCleanNumber.
            legacyBody.Add(NewUITK.L("pf-level-note", T._("{0} / {1} XP to level {2}", BradaRio.GetCleanNumber(self.CurrentLevelPoints), BradaRio.GetCleanNumber(self.NextLevelPoints), self.LevelNumber + 1)));
        }
        legacy.Add(legacyBody);
        row.Add(legacy);
        // The season block shows "–" until the season info arrives; it is clickable and opens the
        // missions.
        if (isSelf) {
            // season level, filled once the season info loads (also updates the HUD badge)
            var season = NewUITK.E("pf-level pf-level--season");
            var tile = NewUITK.L("pf-season-n komik", "–");
            season.Add(tile);
            var seasonBody = NewUITK.E("pf-level-body");
            var kind = NewUITK.L("pf-level-kind", T._("Season level").ToUpper());
            seasonBody.Add(kind);
            var note = NewUITK.L("pf-level-note", "");
            seasonBody.Add(note);
            season.Add(seasonBody);
            NewUITK.OnClick(season, OpenMissions);
            row.Add(season);
            MissionsHandler.LoadSeasonInfos((s, sp) => {
                // A detached tile means the profile was re-rendered, so the answer is dropped. A
                // null season player counts as level 0. The same number also goes to the HUD
                // badge, and the season title joins the heading only when a season exists.
                if (tile.panel == null) return;
                int lvl = sp != null ? sp.Level : 0;
                tile.text = lvl.ToString();
                if (seasonBadge != null) seasonBadge.text = lvl.ToString();
                if (s != null) kind.text = (T._("Season level") + " · " + s.Title).ToUpper();
                note.text = T._("Level {0}", lvl);
            });
        }
        return row;
    }

    static VisualElement Track(float pct) {
        var t = NewUITK.E("pf-track");
        var f = NewUITK.E("pf-track-fill");
        // pct runs from 0 to 1: 0.75 gives a 75% wide fill.
        f.style.width = Length.Percent(pct * 100f);
        t.Add(f);
        return t;
    }

    /// <summary>The player's self-description, at its natural height.</summary>
    VisualElement BioPanel()
    {
        var bio = NewUITK.E("pf-bio");
        bio.Add(NewUITK.L("pf-bio-t bd-text", player.Bio));
        var cap = NewUITK.L("pf-bio-cap komik", T._("Biography"));
        // The caption ignores pointer events, so clicks pass through to what lies under it.
        cap.pickingMode = PickingMode.Ignore;
        bio.Add(cap);
        return bio;
    }

    /// <summary>Followers / following / friends counts of the owner, each opening the
    /// matching community tab. null → the section stays hidden (other players, or the
    /// count fetch is still pending).</summary>
    VisualElement SocialStrip()
    {
        var spot = Svc.Spot;
        // Hidden for other players, without the spot manager, or while the friends count is still
        // negative.
        if (!isSelf || spot == null || spot.FriendsCount < 0) return null;   // a 0 is a real count, only -1 is pending
        var row = NewUITK.E("pf-social");
        Stat(spot.FollowersCount, T._("Followers"), "followers");
        Stat(spot.FollowedCount, T._("Following"), "following");
        Stat(spot.FriendsCount, T._("Friends"), "friends");
        return row;

        void Stat(int n, string label, string tab)
        {
            var c = NewUITK.E("pf-social-c");
            // From 1000 up the count is shown in thousands with at most one decimal, in invariant
            // culture: 1000 gives 1K, 1520 gives 1.5K and 12345 gives 12.3K. Lower counts are
            // shown as is.
            c.Add(NewUITK.L("pf-social-n komik", n >= 1000 ? (n / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K" : n.ToString()));
            c.Add(NewUITK.L("pf-social-t", label.ToUpper()));
            // Each stat closes the sheet and opens the community view on the tab named by its key.
            NewUITK.OnClick(c, () => { Hide(); Svc.ShowCommunity(tab); });
            row.Add(c);
        }
    }

    void RenderGrade() {
        // Built synchronously, so the held height is released at once. The back button runs
        // RenderPane, which redraws the current tab.
        ClearShowcase3D();
        paneHolder.Clear(); ReleasePaneHeight();
        var back = NewUITK.GoldBack(NewUITK.L("dm-back", "‹ " + T._("Back")));
        NewUITK.OnClick(back, RenderPane);
        paneHolder.Add(back);
        paneHolder.Add(NewUITK.L("grade-big komik", player.Grade));

        // collection completion and the per-clan split
        int owned = Svc.Cards.GetTotalOwnedDistinct();
        int total = Svc.Cards.GetTotalCards();
        // Completion is owned / total, or 0 when the total is 0: 123 of 400 gives 0.3075, shown as
        // 30.75% and as a 30.75% bar.
        float completion = total > 0 ? (float)owned / total : 0f;
        paneHolder.Add(NewUITK.L("grade-pct komik", (completion * 100f).ToString("0.00") + "%"));
        paneHolder.Add(NewUITK.L("grade-sub", T._("Collection completion")));
        var bar = NewUITK.E("grade-bar");
        var fill = NewUITK.E("grade-bar-fill");
        fill.style.width = Length.Percent(completion * 100f);
        bar.Add(fill);
        paneHolder.Add(bar);
        paneHolder.Add(NewUITK.L("grade-next", GradesConfig.GetNextGradePercent(player.Grade) + "% " + T._("required for next rank")));
        var clans = NewUITK.E("grade-clans");
        foreach (var clan in Svc.Clans.Clans) {
            // The clan with ID 0 is skipped. Each line captures its own clan for the click that
            // opens the clan popup.
            if (clan.ID == 0) continue;
            var line = NewUITK.E("grade-clan");
            var ic = NewUITK.E("grade-clan-ic");
            var spr = Svc.Clans.GetClanFullSprite(clan, false);
            if (spr != null) { ic.style.backgroundImage = new StyleBackground(spr); ic.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit; }
            line.Add(ic);
            // collected/total, e.g. 6 / 18
            line.Add(NewUITK.L("grade-clan-n", clan.NbOwnedDistinct + " / " + clan.TotalCharacters));
            var c = clan;
            NewUITK.OnClick(line, () => Svc.ClanPopup.ShowClan(c));
            clans.Add(line);
        }
        paneHolder.Add(clans);
    }

    // The showcase: cards through the shared 3D stage when available (plain thumbnails
    // otherwise), stickers as images on their pedestal, three per row.
    void RenderShowcase() {
        ClearShowcase3D();                                     // tab switched: instances destroyed now
        paneHolder.Clear();
        paneHolder.Add(NewUITK.L("empty-note muted", "…"));
        // The score and like state are filled by the last argument of GetShowcase and read when
        // the items arrive, so they are still 0 / false unless that callback ran first.
        int scScore = 0; bool scLiked = false;
        var target = player;
        ShowcaseHandler.GetShowcase(items => {
            // The items are dropped when the pane was detached, the player changed or the tab is
            // no longer the showcase.
            if (paneHolder.panel == null || player != target || tab != "showcase") return;
            paneHolder.Clear(); ReleasePaneHeight();
            // Only the owner gets the edit button, and only when a home scene exists to open the
            // collection.
            if (isSelf && Svc.Home != null) paneHolder.Add(NewUITK.IconBtn("sm primary prof-edit", "\uf304", T._("Edit my Showcase"), () => OpenCollectionTab("showcase")));
            if (items == null || items.Count == 0) { paneHolder.Add(NewUITK.L("tiny t3", T._("Empty showcase."))); return; }
            if (!isSelf) paneHolder.Add(NewUI.ShowcaseTilesUITK.LikeToggle(player.ID, scScore, scLiked));
            // In 3D mode the stage's render layer is inserted at the current end of the pane,
            // after the edit button and like toggle and before the grid.
            bool is3D = showcaseStage != null && showcaseStage.Available;
            if (is3D) showcaseStage.EnsureLayer(paneHolder, paneHolder.childCount, "prof-sc-rt");
            var grid = NewUITK.E("cgrid");
            NewUITK.CardRowsOfThree(grid);                   // three-in-a-row frames
            foreach (var it in items) {
                // Item data may be missing: the type and ID default to 0, the level to the card's
                // maximum (as does any level of 0 or less), the state to "" and the serial to 0.
                // Type 2 is drawn as a sticker and every other type as a card.
                int typ = it.ItemData != null && it.ItemData.TryGetValue("idType", out var tv) ? Convert.ToInt32(tv) : 0;
                int id = it.ItemData != null && it.ItemData.ContainsKey("id") ? Convert.ToInt32(it.ItemData["id"]) : 0;
                var tile = NewUITK.E("cc-sc cc-sc--ped");        // pedestal cell
                NewUITK.Card3D.DriveCellHeight(tile);
                if (typ == 2) { // sticker: image + its own pedestal
                    var simg = NewUITK.E("stk-img");
                    simg.style.flexGrow = 1; simg.style.width = Length.Percent(100f);
                    simg.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                    NewUI.ShowcaseTilesUITK.StickerPictureURL(id, pic => LoadRemote(pic, simg));
                    tile.Add(simg);
                    NewUI.ShowcaseTilesUITK.StickerPedestal(tile, simg);
                }
                else {
                    // A card not found in the collection leaves its cell empty but still in the
                    // grid.
                    var card = Svc.Cards.CollectionCards != null && Svc.Cards.CollectionCards.TryGetValue(id, out var c0) ? c0 : null;
                    if (card != null) {
                        int lvl = it.ItemData != null && it.ItemData.ContainsKey("level") ? Convert.ToInt32(it.ItemData["level"]) : card.LevelMax;
                        if (lvl <= 0) lvl = card.LevelMax;
                        string state = it.ItemData != null && it.ItemData.ContainsKey("state") ? Convert.ToString(it.ItemData["state"]) : "";
                        int serial = it.ItemData != null && it.ItemData.ContainsKey("serial") ? Convert.ToInt32(it.ItemData["serial"]) : 0;
                        if (is3D) {
                            tile.AddToClassList("cc-sc-3d");     // 3D cell: the pedestal is the art's own base
                            // In 3D mode the cell is registered with the stage, which draws the
                            // card and its pedestal; otherwise a plain thumbnail fills it. Both
                            // open the card info on click.
                            showcaseStage.Add(tile, new CardInCollection(card, lvl, state, serial));
                            showcaseStage.AddPedestal(tile);
                        }
                        else tile.Add(NewUITK.CardThumb(card, lvl, "card-thumb--fill", false));   // no 3D stage → plain tile
                        NewUITK.OnClick(tile, () => Svc.InfoCard.ShowCardInfos(card, "#infos", lvl, state, false));
                    }
                }
                grid.Add(tile);
            }
            paneHolder.Add(grid);
            // Ticking starts only once the grid is in the pane.
            if (is3D) showcaseStage.StartTick(paneHolder);
        }, isSelf ? 0 : player.ID, false, (s, liked) => { scScore = s; scLiked = liked; });
    }

    void OnDestroy() {
        // Releases the stage's resources and disposes the presenter when the view is destroyed.
        if (showcaseStage != null) showcaseStage.Release();
        if (presenter != null)
            presenter.Dispose();
    }

    /// The shared stage is cleared when the showcase pane is replaced.
    void ClearShowcase3D() {
        // Clears the stage so the cards of the replaced pane are not drawn into the new one.
        if (showcaseStage != null) showcaseStage.Clear();
    }

    void RenderDecks() {
        // The placeholder goes into a pane that RenderPane has just cleared. The owner's decks
        // come from the collection; another player's come from the preset list: page 0, sorted by
        // "date", 20 per page, for the shown player's ID.
        paneHolder.Add(NewUITK.L("empty-note muted", "…"));
        var target = player;
        if (isSelf) {
            // my own decks, straight from my collection (current deck marked)
            RenderOwnDecks(target);
            return;
        }
        PresetsHandler.GetPresetsList(0, (presets, hasNext) => {
            // A detached pane or a changed player drops the list. Each row shows the preset name
            // and its star sum, plus " · " and the format name when the preset has a format.
            if (paneHolder.panel == null || player != target) return;
            paneHolder.Clear(); ReleasePaneHeight();
            if (Svc.Home != null) paneHolder.Add(NewUITK.IconBtn("sm primary prof-edit", "\uf304", T._("Open the deck builder"), () => OpenCollectionTab("deck")));
            if (presets == null || presets.Count == 0) { paneHolder.Add(NewUITK.L("tiny t3", T._("No deck."))); return; }
            foreach (var p in presets) {
                var row = NewUITK.E("preset");
                var text = NewUITK.E();
                text.style.flexGrow = 1;
                text.Add(NewUITK.L("pn", p.Name));
                text.Add(NewUITKCards.LevelStarText(p.StarSum + (p.DeckFormat != null ? " · " + p.DeckFormat.Name : ""), "pd"));
                row.Add(text);
                paneHolder.Add(row);
            }
        }, "date", 20, target != null ? target.ID : 0);
    }

    void RenderOwnDecks(Player target) {
        // Both the success and the error callback drop their result when the pane was detached or
        // the player changed; the error path replaces the placeholder with the empty note.
        CollectionHandler.GetDecks(gameObject, decks => {
            if (paneHolder.panel == null || player != target) return;
            paneHolder.Clear(); ReleasePaneHeight();
            if (Svc.Home != null) paneHolder.Add(NewUITK.IconBtn("sm primary prof-edit", "\uf0ad", T._("Open the deck builder"), () => OpenCollectionTab("deck")));
            if (decks == null || decks.Count == 0) { paneHolder.Add(NewUITK.L("tiny t3", T._("No deck."))); return; }
            foreach (var d in decks) {
                var row = NewUITK.E(d.IsCurrent ? "preset on" : "preset");
                // The current deck gets the "on" class and a gold glow and has no Select button.
                // Select re-renders the pane only if the decks tab and the same player are still
                // shown.
                if (d.IsCurrent) NewUITK.SetSelectionGlow(row, true, NewUITK.GlowGold, 12f, 13f, 0.55f);
                var text = NewUITK.E();
                text.style.flexGrow = 1;
                var clans = NewUITK.E("deck-clans");
                text.Add(NewUITK.L("pn", d.Name));
                text.Add(clans);
                if (d.IsCurrent) text.Add(NewUITK.L("pd", T._("current")));
                text.Add(NewUITK.DeckMeta(d, clans));
                row.Add(text);
                if (!d.IsCurrent) row.Add(NewUITK.Btn("btn sm primary", T._("Select"), () => { CollectionHandler.SelectDeck(d, () => { if (tab == "decks" && player == target) RenderPane(); }); }));
                paneHolder.Add(row);
            }
        }, () => {
            // transport error: clear the loading line
            if (paneHolder.panel == null || player != target) return;
            paneHolder.Clear(); ReleasePaneHeight();
            paneHolder.Add(NewUITK.L("tiny t3", T._("No deck.")));
        });
    }

    // ---------------------------------------------------------------------------
    // SETTINGS BODIES
    // ---------------------------------------------------------------------------

    /// <summary>Opens the settings on the Preferences section.</summary>
    void ShowPreferences() { RenderSiteSettings(settingsShown ? null : "preferences"); }

    /// <summary>Who can write to me: three check rows.</summary>
    void AddMessagingScope() {
        // One check row per scope, with the current one marked; the player manager is optional
        // here and "everyone" is the fallback.
        string scope = Svc.Players != null ? Svc.Players.MessagingScope : "everyone";
        AddScopeChoice(T._("Everyone can write to me"), "everyone", scope);
        AddScopeChoice(T._("Only friends can write to me"), "friends", scope);
        AddScopeChoice(T._("Nobody can write to me"), "nobody", scope);
    }

    void AddScopeChoice(string label, string scope, string current)
    {
        // Clicking the active row does nothing. Otherwise the settings are drawn again at once and
        // again when the server has stored the new scope.
        bool on = current == scope;
        var row = NewUITK.E(on ? "check-row on" : "check-row");
        row.Add(NewUITK.L("check-box", "\uf00c"));
        row.Add(NewUITK.L("ck-t", label));
        NewUITK.OnClick(row, () => {
            if (on) return;
            Svc.Players.SetMessagingScope(scope, () => ShowPreferences());
            ShowPreferences();   // optimistic: repaint now
        });
        body.Add(row);
    }

    /// <summary>A small bold header line.</summary>
    void AddPrefGroup(string label) { body.Add(NewUITK.L("acc-section komik", label)); }

    void AddPref(string label, string param)
    {
        // Reads the stored flag with the same missing-key rule as
        // SettingsServices.ProfileParameter. A click flips the class at once and redraws the
        // settings when the server answers.
        bool on = Svc.Players.ProfileParameters != null && Svc.Players.ProfileParameters.ContainsKey(param) && Svc.Players.ProfileParameters[param];
        var row = NewUITK.E(on ? "check-row on" : "check-row");
        row.Add(NewUITK.L("check-box", "\uf00c"));
        row.Add(NewUITK.L("ck-t", label));
        NewUITK.OnClick(row, () => { row.EnableInClassList("on", !on); Svc.Players.SetProfileParameter(param, !on, () => ShowPreferences()); });
        body.Add(row);
    }

    /// <summary>Opens the settings on the Profile section.</summary>
    public void ShowAccount() { RenderSiteSettings(settingsShown ? null : "profile"); }

    /// <summary>The username change rule (one change per week) and, when locked, the
    /// date of the next possible change.</summary>
    void AddLoginChangeRule(Player p)
    {
        string rule = T._("One change per week");
        // The next-change date appears only while it lies ahead. FromUnixTimeSeconds reads the
        // value as seconds, shown in local time with the current culture's short format. The text
        // goes to body, which SecProfile redirects into the username label.
        if (p.NextLoginChangeAt > AcuteUtils.Timestamp)
            rule += "\n" + T._("Next change possible: {0}", DateTimeOffset.FromUnixTimeSeconds(p.NextLoginChangeAt).ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        body.Add(NewUITK.L("acc-quote", rule));
    }

    /// <summary>The e-mail status row; when unconfirmed, the instructions, the refresh
    /// button and the resend button with its countdown.</summary>
    void AddMailConfirmRows(Player p)
    {
        // A confirmed address gets only the status row. Otherwise the instructions, the refresh
        // button and the resend button follow; the resend button is kept in resendMailBtn for its
        // countdown.
        var row = NewUITK.E("set-row");
        row.Add(NewUITK.L("sl", T._("Email status")));
        var ctrl = NewUITK.E("set-val " + (p.IsConfirmed ? "good" : "bad"));
        ctrl.Add(NewUITK.L("fa sv-ic", p.IsConfirmed ? "\uf058" : "\uf071"));
        ctrl.Add(NewUITK.L(null, p.IsConfirmed ? T._("Confirmed") : T._("Not confirmed")));
        row.Add(ctrl);
        body.Add(row);
        if (p.IsConfirmed) return;                               // pure info, no actions
        body.Add(NewUITK.L("acc-quote", T._("Send the confirmation email, then open the link it contains and tap below. Check your spam folder if you cannot find it.")));
        body.Add(AccBtn(" " + T._("I confirmed it, refresh"), "", OnRefreshMailConfirmUITK));
        resendMailBtn = AccBtn(" " + T._("Send the confirmation email"), "", OnResendMailConfirmUITK) as Label;
        body.Add(resendMailBtn);
        RefreshResendMailBtn();
    }

    /// <summary>While the resend delay runs, the disabled label counts down.</summary>
    void RefreshResendMailBtn()
    {
        // While now is before resendMailNextAt, the button gets the locked class and a countdown
        // and refreshes every second. With 45 s left it ticks down until the lock passes, then
        // shows the normal label and stops scheduling.
        if (resendMailBtn == null) return;
        bool locked = resendMailNextAt - AcuteUtils.Timestamp > 0;
        resendMailBtn.EnableInClassList("locked", locked);
        resendMailBtn.text = locked ? " " + T._("Send again in {0}", BradaRio.GetTimerTextFromTimestamp(resendMailNextAt, true, -1, true)) : " " + T._("Send the confirmation email");
        resendMailTick?.Pause();
        if (locked) resendMailTick = resendMailBtn.schedule.Execute(RefreshResendMailBtn).StartingIn(1000);
    }

    void OnResendMailConfirmUITK()
    {
        // Taps during the wait are ignored. On an error the message is shown and the player is
        // reloaded as a refresh would.
        if (resendMailNextAt - AcuteUtils.Timestamp > 0) return;
        API.DoSingleApiCall(new APICall("general.sendEmailConfirmation", null, (data, errors) => {
            if (errors != null && errors.HasErrors()) { Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); OnRefreshMailConfirmUITK(); return; }
            bool sent = data.Get<bool>("sent");
            // The next allowed time comes from the answer, or 0 when absent, which unlocks the
            // button at once.
            resendMailNextAt = data.Exist("endDelayTimestamp") ? data.Get<long>("endDelayTimestamp") : 0;
            RefreshResendMailBtn();
            // A sent email shows a toast when a toast view exists; a refused send shows the wait
            // popup instead.
            if (sent && Svc.Toast != null) { Svc.Toast.ShowToast(" " + T._("Confirmation email sent. Check your inbox and your spam folder.")); return; }
            if (!sent) Svc.Popup.Show(T._("Please wait"), T._("A confirmation email was sent recently. You can ask for another one shortly."), false);
        }));
    }

    void OnRefreshMailConfirmUITK()
    {
        // Reloads the player, warns when the address is still unconfirmed, and redraws the
        // settings in both cases.
        Svc.Players.LoadPlayer(gameObject, () => { if (Svc.Players.Player != null && !Svc.Players.Player.IsConfirmed) Svc.Popup.Show(T._("Not confirmed yet"), T._("Your email address is still not confirmed. Send the confirmation email, open the link it contains, then try again."), false); ShowAccount(); }, true);
    }

    /// <summary>One settings row (tappable when onClick != null).</summary>
    VisualElement AccRow(string label, string value, Action onClick)
    {
        // The chevron and the click handler are added only when onClick is given.
        var row = NewUITK.E("set-row");
        row.Add(NewUITK.L("sl", label));
        var right = NewUITK.E("set-val");
        right.Add(NewUITK.L(null, value));
        if (onClick != null) right.Add(NewUITK.L("cv", "›"));
        row.Add(right);
        if (onClick != null) NewUITK.OnClick(row, onClick);
        return row;
    }

    /// <summary>A full-width settings button (variant: "red" danger, "" default).</summary>
    VisualElement AccBtn(string label, string variant, Action onClick)
    {
        // The "red" variant also gets an inline red gradient background; any other variant only
        // adds its class.
        var b = NewUITK.L("set-btn" + (string.IsNullOrEmpty(variant) ? "" : " " + variant), label);
        if (variant == "red") b.style.backgroundImage = new StyleBackground(NewUITK.GradientV("#ef4444,#b91c1c"));
        NewUITK.OnClick(b, onClick);
        return b;
    }

    void RefreshLinkRows()
    {
        // Without a link-row host, the settings page is redrawn when shown, since its tiles come
        // from SecLinks; otherwise the accounts are reloaded and the rows rebuilt in the host, if
        // it is still attached.
        if (linkRowsHost == null) { if (settingsShown) RenderSiteSettings(null); return; }
        SettingsServices.LoadExternalAccounts(() => {
            if (linkRowsHost == null || linkRowsHost.panel == null) return;
            linkRowsHost.Clear();
            linkRowsHost.Add(LinkAccRow("Facebook", ServerConfig.EXTERNAL_ACCOUNT.FACEBOOK));
            linkRowsHost.Add(LinkAccRow("Apple", ServerConfig.EXTERNAL_ACCOUNT.APPLE));
            linkRowsHost.Add(LinkAccRow("Google", ServerConfig.EXTERNAL_ACCOUNT.GOOGLE));
            linkRowsHost.Add(LinkAccRow("Steam", ServerConfig.EXTERNAL_ACCOUNT.STEAM));
            linkRowsHost.Add(LinkAccRow("Discord", ServerConfig.EXTERNAL_ACCOUNT.DISCORD));
        });
    }

    VisualElement LinkAccRow(string name, ServerConfig.EXTERNAL_ACCOUNT type)
    {
        // Same linked check as SettingsServices.IsLinked, here through the player manager
        // directly; the whole row is clickable.
        bool linked = Svc.Players.ExternalAccountsLinked != null && Svc.Players.ExternalAccountsLinked.Contains((int)type);
        var row = NewUITK.E("set-row");
        row.Add(NewUITK.L("sl", name));
        var right = NewUITK.E("set-val");
        right.Add(NewUITK.L(null, linked ? T._("Linked") : T._("Link")));
        row.Add(right);
        NewUITK.OnClick(row, () => OnExternalAccountUnlinkUITK(type, name));
        return row;
    }

    // ---------------------------------------------------------------------------
    // ACCOUNT HANDLERS
    // ---------------------------------------------------------------------------
    void OnEditUsernameUITK()
    {
        // Unconfirmed (including no e-mail at all) → confirm first
        var me = Svc.Players.Player;
        // An unconfirmed account cannot rename: with no email at all it goes straight to the email
        // prompt, otherwise a popup points to the confirmation steps.
        if (me != null && !me.IsConfirmed)
        {
            if (string.IsNullOrEmpty(me.Email)) { OnEditMailUITK(); return; }
            Svc.Popup.Show(T._("Email not confirmed"), T._("Confirm your email address to change your username. The confirmation steps are just below your email address."), false);
            return;
        }
        Telemetry.ScreenView("pseudo_prompt");
        // The prompt is filled with the current name. PlayerNames.Validate returns a message when
        // the name is refused, so the request is sent only when it returns null, with the name
        // trimmed.
        Svc.Popup.Show(T._("Change username"), T._("Enter your new username"), Svc.Players.Player.Name, (newName) => {
            Telemetry.Tap("pseudo_submit");
            var pn = PlayerNames.Validate(newName, true);
            if (pn != null) { Telemetry.ScreenView("pseudo_rejected", "client"); Svc.Popup.Show(T._("Error"), pn, false); return; }
            API.DoSingleApiCall(new APICall("general.setLogin", new Dictionary<string, object> { { "login", newName.Trim() } }, (data, errors) => {
                if (errors != null && errors.HasErrors()) { Telemetry.ScreenView("pseudo_rejected", "code=" + errors.Errors[0].ErrorCode); Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); return; }
                // On success the player is reloaded, then the top bar and the settings page are
                // refreshed; the success popup is shown at once, without waiting for that reload.
                Svc.Players.LoadPlayer(gameObject, () => { if (Svc.Home != null && Svc.Home.TopBar != null) Svc.Home.TopBar.RefreshPlayer(); ShowAccount(); }, true);
                Svc.Popup.Show(T._("Success"), T._("Username changed!"), false);
            }));
        }, null);
    }

    void OnEditMailUITK()
    {
        Telemetry.ScreenView("account_finalize_prompt");
        var me = Svc.Players.Player;
        SupportConfig support = SupportHandler.Config;
        // The full change form, with the lost-address option, is used only for a confirmed,
        // non-bounced address when support accepts requests; every other case gets a simple prompt
        // sent through TwoFactorGrace.
        if (me != null && me.IsConfirmed && !me.IsMailBounced && support != null && support.CanOpenRequests)
        {
            ShowEmailChange();
            return;
        }
        Svc.Popup.Show(T._("Change Email"), T._("Enter your new email address"), Svc.Players.Player.Email, (newMail) => {
            Telemetry.Tap("email_submit");
            TwoFactorGrace.Call("general.setEmail", new Dictionary<string, object> { { "email", newMail } }, (data, errors) => {
                if (errors != null && errors.HasErrors()) { Telemetry.ScreenView("email_error", "code=" + errors.Errors[0].ErrorCode); Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); return; }
                Svc.Players.LoadPlayer(gameObject, () => ShowAccount(), true);
                Svc.Popup.Show(T._("Success"), T._("Check your mailbox to confirm the change."), false);
            });
        }, null);
    }

    /// <summary>The e-mail change form. The player may declare the current address
    /// lost and give proof of ownership; the request then goes to the support team.
    /// The server decides whether a check is required.</summary>
    void ShowEmailChange()
    {
        // The form replaces the body directly; its back button goes to the settings page. The
        // proof box stays hidden until the lost-address row is ticked.
        body.Clear();
        body.Add(NewUITK.Btn("dm-back back-gold", "‹ " + T._("Account"), ShowAccount));
        var me = Svc.Players.Player;
        AddPrefGroup(" " + T._("Change Email"));
        body.Add(NewUITK.L("bug-lbl", T._("Enter your new email address")));
        var mailField = new TextField { value = "" };
        mailField.AddToClassList("bug-desc");
        mailField.AddToClassList("mail-field");
        body.Add(mailField);
        bool lost = false;
        var proofBox = NewUITK.E("mail-proof");
        proofBox.style.display = DisplayStyle.None;
        proofBox.Add(NewUITK.L("bug-lbl", T._("Proof that the account is yours")));
        proofBox.Add(NewUITK.L("acc-quote mail-proof-hint", T._("Nothing is sent to that address: your request goes to the support team, who will check your proof before changing it. If the account's address has changed since it was created, the first one is the best proof; a purchase receipt or order number (from the store, PayPal or your bank statement) and your former usernames help too.")));
        var proofField = new TextField { multiline = true, value = "", maxLength = MailProofMaxChars };
        proofField.AddToClassList("bug-desc");
        proofBox.Add(proofField);
        var lostRow = NewUITK.E("check-row");
        lostRow.Add(NewUITK.L("check-box", "\uf00c"));
        lostRow.Add(NewUITK.L("ck-t", T._("I no longer have access to {0}", me.Email)));
        // The tick state lives in the local lost, and the row's class and the proof box follow it.
        NewUITK.OnClick(lostRow, () => { lost = !lost; lostRow.EnableInClassList("on", lost); proofBox.style.display = lost ? DisplayStyle.Flex : DisplayStyle.None; });
        body.Add(lostRow);
        body.Add(proofBox);
        var validate = NewUITK.Btn("btn primary block mail-send", T._("Ok"), () => {
            string mail = mailField.value.Trim();
            // The address is trimmed and must not be empty, and a proof is required only when the
            // current address is declared lost.
            if (string.IsNullOrEmpty(mail)) { Svc.Popup.Show(T._("Error"), T._("Enter your new email address"), false); return; }
            string proof = proofField.value.Trim();
            if (lost && string.IsNullOrEmpty(proof)) { Svc.Popup.Show(T._("Error"), T._("Tell the support team how they can check that the account is yours."), false); return; }
            SubmitEmailChange(mail, lost, proof);
        });
        body.Add(validate);
        bodyScroll.scrollOffset = Vector2.zero;
    }

    void SubmitEmailChange(string newMail, bool currentAddressLost, string proofs)
    {
        Telemetry.Tap("email_submit");
        var args = new Dictionary<string, object> { { "email", newMail } };
        // The lost flag and the proofs are sent only when the address is declared lost; a plain
        // change carries the email alone.
        if (currentAddressLost) { args.Add("currentAddressLost", true); args.Add("proofs", proofs); }
        TwoFactorGrace.Call("general.setEmail", args, (data, errors) => {
            if (errors != null && errors.HasErrors()) { Telemetry.ScreenView("email_error", "code=" + errors.Errors[0].ErrorCode); Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); return; }
            Svc.Players.LoadPlayer(gameObject, () => ShowAccount(), true);
            // a straight change waits for the confirmation link; a support request waits for the proof check
            if (data != null && data.Exist("supportRequested") && data.Get<bool>("supportRequested"))
                Svc.Popup.Show(T._("Success"), T._("Your request has gone to the support team, who will check your proof before changing the address. Their answer will appear in \"My requests\", with a notification."), false);
            else
                Svc.Popup.Show(T._("Success"), T._("Check your mailbox to confirm the change."), false);
        });
    }

    void OnEditBioUITK()
    {
        // On success the new biography is stored on the local player without a reload, then the
        // settings page is redrawn.
        Svc.Popup.Show(T._("Change biography"), T._("Enter your new biography"), "", (newBio) => {
            API.DoSingleApiCall(new APICall("general.setBio", new Dictionary<string, object> { { "bio", newBio } }, (data, errors) => {
                if (errors != null && errors.HasErrors()) { Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); return; }
                Svc.Players.Player.Bio = newBio;
                Svc.Popup.Show(T._("Success"), T._("Biography changed!"), false);
                ShowAccount();
            }));
        }, null, false, false, true, Svc.Players.Player.Bio);
    }

    void OnEditPasswordUITK()
    {
        // A running lockout shows the remaining time and stops here. With a password set, the
        // current one is asked first; otherwise the new-password prompts open directly with an
        // empty old password.
        if (IsLocked(passwordLockedUntil)) return;
        Telemetry.ScreenView("password_prompt");
        if (Svc.Players.Player.IsPasswordSet)
            Svc.Popup.Show(T._("Change password"), T._("Enter your current password"), T._("Current password"), (oldPass) => SetNewPasswordUITK(oldPass), null, true, true);
        else
            SetNewPasswordUITK("");
    }

    void SetNewPasswordUITK(string oldPass)
    {
        // The new password is asked twice and must match exactly. The old password is sent only
        // when one was given.
        Svc.Popup.Show(T._("Change password"), T._("Enter your new password"), T._("New password"), (newPass1) => {
            Svc.Popup.Show(T._("Change password"), T._("Please confirm your new password"), T._("New password"), (newPass2) => {
                if (!newPass1.Equals(newPass2)) { Telemetry.ScreenView("password_error", "mismatch"); Svc.Popup.Show(T._("Error"), T._("Your new password confirmation doesn't match, please try again"), false); return; }
                var args = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(oldPass)) args.Add("oldPassword", oldPass);
                args.Add("newPassword", newPass1);
                Telemetry.Tap("password_submit");
                TwoFactorGrace.Call("general.changePassword", args, (data, errors) => {
                    if (errors != null && errors.HasErrors()) {
                        Telemetry.ScreenView("password_error", "code=" + errors.Errors[0].ErrorCode);
                        // Error 22 locks this form for 900 seconds from now. Success marks the
                        // local player as having a password, so the security section offers the
                        // 2FA buttons afterwards.
                        if (errors.Errors[0].ErrorCode == 22) passwordLockedUntil = AcuteUtils.Timestamp + LockoutSeconds;
                        Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, true); return;
                    }
                    Svc.Popup.Show(T._("Success"), T._("Password changed!"), true);
                    Svc.Players.Player.IsPasswordSet = true;
                });
            }, null, true, true);
        }, null, true, true);
    }

    /// <summary>Throttle gate after the server answered 22: tell the time left on the
    /// lockout instead of asking again.</summary>
    static bool IsLocked(long until)
    {
        // A lock in the past or now lets the caller go on. With 300 s left it shows the remaining
        // time and returns true.
        if (until <= AcuteUtils.Timestamp) return false;
        Svc.Popup.Show(T._("Wait!"), T._("Too many tries. Please try again in {0}.", BradaRio.GetTimerTextFromTimestamp(until)), false);
        return true;
    }

    /// <summary>A masked-password prompt that asks again on empty input.</summary>
    static void AskAccountPassword(string content, Action<string> onPassword)
    {
        Svc.Popup.Show(T._("Password"), content, T._("Current password"), (pass) => {
            // An empty answer asks again, repeating until a password is typed or the prompt is
            // dismissed.
            if (string.IsNullOrEmpty(pass)) { AskAccountPassword(content, onPassword); return; }
            onPassword(pass);
        }, null, true, true);
    }

    /// <summary>Two-factor failures, shared by enable and disable; each retry is a plain
    /// call carrying its own code and password.</summary>
    void Handle2FAFailure(int errorCode, string message, string code, string password, Action<string, string> retry, Func<Action<string>, Action> reaskCode)
    {
        // Every retry reuses the code and password of the failed attempt, except for the one that
        // changes. For 2 the password is asked again and sent with the same code; for 11 and 12,
        // reaskCode turns a code callback into the action run on OK, which asks for a new code and
        // retries with the same password. For 3 the local player is marked as having no password
        // and the settings page is redrawn.
        switch (errorCode)
        {
            case 2:                                                 // password missing
                AskAccountPassword(message, pass => retry(code, pass)); break;
            case 3:                                                 // no password on the account
                Svc.Players.Player.IsPasswordSet = false;
                Svc.Popup.Show(T._("Error"), message, false);
                ShowAccount(); break;
            case 22:                                                // server throttle
                twoFALockedUntil = AcuteUtils.Timestamp + LockoutSeconds;
                Svc.Popup.Show(T._("Error"), message, false); break;
            case 4:                                                 // invalid code
                Svc.Popup.Show(T._("Error"), message, false); break;
            case 11:                                                // code already sent / too early
            case 12:
                Svc.Popup.ShowOk(T._("Error"), message, null, reaskCode(c => retry(c, password))); break;
            default:
                Svc.Popup.Show(T._("Error"), message, false); break;
        }
    }

    void On2FAUITK()
    {
        var me = Svc.Players.Player;
        // 2FA needs a confirmed address and a password; the message names the first missing step,
        // checked in this order: no email, no password, then an unconfirmed address.
        if (!me.IsConfirmed || !me.IsPasswordSet)
        {
            Svc.Popup.Show(T._("Wait!"), string.IsNullOrEmpty(me.Email) ? T._("Add an email address and verify it first")
                : !me.IsPasswordSet ? T._("Set a password first") : T._("Verify your email address first"), false);
            return;
        }
        // Flow: lockout check, current password, phone number, then the code prompt, whose code
        // goes to send together with the password. Cancelling the number input does nothing.
        if (IsLocked(twoFALockedUntil)) return;
        AskAccountPassword(T._("Enter your current password"), (password) => Svc.PhoneInput.Show((number) =>
        {
            Action<string, string> send = null;                      // declared first: the retry must see it
            send = (code, pass) => Svc.Players.SetPhoneNumber(code, number, pass, On2FAEnabled, (errorCode, message) =>
                Handle2FAFailure(errorCode, message, code, pass, send, c => () => Svc.TwoFA.Show(c, null, null, true, number)));
            Svc.TwoFA.Show((code) => send(code, password), null, null, true, number);
        }, () => { }));
    }

    void OnRemove2FAUITK()
    {
        // The lock is checked only after the player confirms. The code prompt gets an empty phone
        // number, and success shows a popup and redraws the settings.
        Svc.Popup.Show(T._("Removing 2FA"), T._("Do you really want to remove 2FA protection from this account?"), () => {
            if (IsLocked(twoFALockedUntil)) return;
            AskAccountPassword(T._("Enter your current password"), (password) => {
                Action<string, string> send = null;
                send = (code, pass) => Svc.Players.Revoke2FA(code, pass, () => {
                    Svc.Popup.Show(T._("2FA Removed"), T._("Succesfully removed 2FA for this account"), false);
                    ShowAccount();
                }, (errorCode, message) =>
                    Handle2FAFailure(errorCode, message, code, pass, send, c => () => Svc.TwoFA.Show(c, null, null, true, "")));
                Svc.TwoFA.Show((code) => send(code, password), null, null, true, "");
            });
        }, null, false);
    }

    // Confirmation once two-factor authentication is enabled.
    void On2FAEnabled()
    {
        // Called by SetPhoneNumber on success; it redraws the settings so the security section
        // shows 2FA as enabled.
        Svc.Popup.Show(T._("2FA Enabled"), T._("Succesfully enabled 2FA for this account"), false);
        ShowAccount();
    }

    void OnExternalAccountUnlinkUITK(ServerConfig.EXTERNAL_ACCOUNT type, string name)
    {
        // An already linked account asks for confirmation, unlinks it, then refreshes the link
        // rows. An unlinked one opens the site's account-linking page, so no link is made in the
        // app.
        if (Svc.Players.ExternalAccountsLinked != null && Svc.Players.ExternalAccountsLinked.Contains((int)type))
        {
            Svc.Popup.Show(T._("Unlink account"), T._("Do you really want to unlink your {0} account? By doing it, you won't be able to use it to log in to the game any more", name), () => {
                Svc.Players.UnlinkExternalAccount(type, () => { Svc.Popup.Show(T._("Account unlinked"), T._("Account succesfully unlinked"), false); RefreshLinkRows(); });
            }, null, false);
        }
        else LinkURL.OpenSitePage("/player/edit.php#account-linking", false);
    }

    void OnDeleteAccountUITK()
    {
        // Only opens the site's account-deletion page for a logged-in player.
        if (Svc.Players.Player == null) { Svc.Popup.Show(T._("Error"), T._("You're not logged in."), false); return; }
        LinkURL.OpenSitePage("/player/edit.php#account-deletion", false);
    }

    void OnLogoutUITK()
    {
        // After confirmation the sheet is closed before the server logout runs.
        Svc.Popup.Show(T._("Log out"), T._("Do you really want to log out?"), () => { Hide(); Svc.Server.Logout(); }, null, false);
    }

    string AvatarFrameLabel()
    {
        // Empty or "none" reads None and "lvl1000" reads Level 1000; any other key is shown with
        // its first letter upper-cased, so "gold" reads Gold.
        string af = Svc.Players.Player.AvatarFrame;
        if (string.IsNullOrEmpty(af) || af.Equals("none")) return T._("None");
        if (af.Equals("lvl1000")) return T._("Level 1000");
        return char.ToUpper(af[0]) + af.Substring(1);
    }

    void OnSelectAvatarFrameUITK()
    {
        // Labels follow the same rules as AvatarFrameLabel. The selection starts at the current
        // frame's index, or 0 when none matches, and the picked index is mapped back to
        // AvailableAvatarFrames.
        var choices = new List<string>(); int selection = 0;
        var frames = Svc.Players.Player.AvailableAvatarFrames;
        for (int i = 0; i < frames.Count; i++)
        {
            string af = frames[i];
            choices.Add(af.Equals("none") ? T._("None")
                      : af.Equals("lvl1000") ? T._("Level 1000")
                      : char.ToUpper(af[0]) + af.Substring(1));
            if (string.Equals(Svc.Players.Player.AvatarFrame, af)) selection = i;
        }
        ChoicePopupView.Show(T._("Avatar frame"), choices, selection, (newSelection) => {
            API.DoSingleApiCall(new APICall("general.setAvatarFrame", new Dictionary<string, object> { { "avatarFrame", Svc.Players.Player.AvailableAvatarFrames[newSelection] } }, (data, errors) => {
                if (errors != null && errors.HasErrors()) Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false);
                // The player is reloaded even after an error, so the avatar and the settings
                // always show the stored frame.
                Svc.Players.LoadPlayer(gameObject, () => { RefreshHomeAvatar(); ShowAccount(); }, false);
            }));
        });
    }

    string HUDSkinLabel()
    {
        // No skin or "default" reads Default; otherwise the clan with that key gives the name, and
        // the raw key is shown when there is none.
        string sk = Svc.Players.Player.HUDSKIN;
        if (sk == null || sk.Equals("default")) return T._("Default");
        var clan = Svc.Clans.GetClan(sk);
        return clan != null ? clan.Name : sk;                    // skins are named after clans
    }

    void OnSelectHUDUITK()
    {
        var choices = new List<string>(); var skins = new List<Sprite>(); int selection = 0;
        // each choice shows the skin's own HUD sprite from CommonAssetsMng
        int idx = 0;
        // The choice, sprite and selection lists are built in the dictionary's enumeration order;
        // the pick is mapped back with ElementAt on the same dictionary, and the sprite is null
        // without the common assets manager.
        foreach (var kvp in Svc.Players.Player.AvailableHUDSkins)
        {
            choices.Add(kvp.Value);
            skins.Add(Svc.CommonAssets != null ? Svc.CommonAssets.GetHUDSkin(kvp.Key) : null);
            if ((Svc.Players.Player.HUDSKIN ?? "default").Equals(kvp.Key)) selection = idx;
            idx++;
        }
        ChoicePopupView.Show(T._("HUD Skin"), choices, skins, selection, (newSelection) => {
            API.DoSingleApiCall(new APICall("general.setHUDSkin", new Dictionary<string, object> { { "HUDSkin", Svc.Players.Player.AvailableHUDSkins.ElementAt(newSelection).Key } }, (data, errors) => {
                if (errors != null && errors.HasErrors()) Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false);
                // The home HUD is refreshed only when the home view is active; the settings are
                // redrawn in any case.
                Svc.Players.LoadPlayer(gameObject, () => { if (Svc.Home != null && Svc.Home.HomeView.isActiveAndEnabled) Svc.Home.HomeView.RefreshHUDSkin(); ShowAccount(); }, false);
            }));
        });
    }

    void RefreshHomeAvatar()
    {
        // Refreshes the home top bar so it shows the new avatar or frame.
        if (Svc.Home != null && Svc.Home.TopBar != null) Svc.Home.TopBar.RefreshPlayer();
    }

    // Avatar upload: the picked image is squared and sent as JPEG; a GIF is uploaded
    // whole (base64), up to 450 KB.
    void OnUploadAvatarUITK()
    {
        // A cancelled pick gives an empty path and nothing happens.
        string path = NewUI.NativeFilePicker.PickImage(T._("Choose an avatar"));
        if (string.IsNullOrEmpty(path)) return;
        OnAvatarSelectedUITK(path);
    }

    void OnAvatarSelectedUITK(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // A GIF is sent byte for byte, up to 460800 bytes, which is 450 KB: a 500000-byte file is
        // refused with 488 KB in the message. Other images are loaded at most 1024 in size,
        // squared to 120 and sent as JPEG base64; a null result means the image could not be read.
        if (Path.GetExtension(path).ToLowerInvariant().Contains(".gif"))
        {
            // animated avatars: the GIF buffer travels untouched
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > 460800) { Svc.Popup.Show(T._("Error"), T._("This animated avatar is too heavy: {0} KB, the limit is {1} KB.", bytes.Length / 1024, 450), false); return; }
            string gifBase64 = Convert.ToBase64String(bytes);
            API.DoSingleApiCall(new APICall("general.setPicture", new Dictionary<string, object> { { "fileInBase64", gifBase64 }, { "extension", "gif" } }, OnAvatarUploadedUITK));
            return;
        }
        string base64 = ImageResizer.ToJpegBase64(ImageResizer.SquareThumb(NativeGallery.LoadImageAtPath(path, 1024, false), 120));
        if (base64 == null) { Svc.Popup.Show(T._("Error"), T._("Unsupported image"), false); return; }
        API.DoSingleApiCall(new APICall("general.setPicture", new Dictionary<string, object> { { "fileInBase64", base64 }, { "extension", "jpg" } }, OnAvatarUploadedUITK));
    }

    void OnAvatarUploadedUITK(Data data, ErrorsData errors)
    {
        // On success the player is reloaded, then the top bar and the profile body are redrawn
        // with the new picture.
        if (errors != null && errors.HasErrors()) { Svc.Popup.Show(T._("Error"), errors.Errors[0].Message, false); return; }
        Svc.Players.LoadPlayer(gameObject, () => { RefreshHomeAvatar(); Render(); }, true);
    }

    static string Truncate(string s, int max)
    {
        // Null, empty or short strings come back unchanged; longer ones are cut to max characters,
        // stripped of trailing spaces and given an ellipsis: ("Hello world", 6) gives "Hello…".
        return string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max).TrimEnd() + "…";
    }

    // ---------------------------------------------------------------------------
    // OPEN / CLOSE
    // ---------------------------------------------------------------------------
    void Open()
    {
        // share the document with an already open sheet panel when there is one
        var shared = NewUITK.JoinOpenSheetPanel(document);
        // A non-null result of JoinOpenSheetPanel is kept so FinishClose can hand the panel back.
        // Picking switches to Position so the scrim catches clicks, the "on" classes show scrim
        // and sheet, and each open starts at the top.
        if (shared != null) panelBeforeHost = shared;
        NewUITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUITK.SheetIn(sheet);
        bodyScroll.scrollOffset = Vector2.zero;
    }

    /// <summary>Hides the profile if it is currently open.</summary>
    public static void HideIfOpen() {
        // The sheet's "on" class marks it as open; the check is skipped for a missing or unbuilt
        // instance.
        if (instance != null && instance.built && instance.sheet != null && instance.sheet.ClassListContains("on")) instance.Hide();
    }

    public void Hide() {
        // Does nothing before the sheet is built. The showcase render texture is released at once,
        // and the scrim and sheet are handed to CloseSheet with FinishClose as the callback.
        if (!built) return;
        if (showcaseStage != null) showcaseStage.ReleaseRT();
        NewUITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        // Removes the "on" classes, lets input pass through the overlay again and restores the
        // panel that Open recorded.
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        NewUITK.LeaveSheetPanel(document, ref panelBeforeHost);
    }

    /// <summary>
    /// Loads the image at url onto ve; used for sticker pictures in the showcase.
    /// </summary>
    void LoadRemote(string url, VisualElement ve) { NewUITK.LoadRemote(url, ve); }

    /// <summary>Runs the show request that arrived before the sheet was built.</summary>
    void ReplayPendingShow()
    {
        // The queue is emptied before the action runs, so a replayed request is never run twice.
        Action pending = pendingShow;
        pendingShow = null;
        if (pending != null) pending();
    }

    /// <summary>
    /// Opens the new-message popup addressed to the shown player's name.
    /// </summary>
    void MessagePlayer() { Svc.Popups.ShowNewMessage(null, player.Name); }
}
