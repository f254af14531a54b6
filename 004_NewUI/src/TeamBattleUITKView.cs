/*
 * Runs the team-battle overlay in UI Toolkit: sheets for a found match, a forfeit vote, team
 * matchmaking, friend invites, the result, picks and bans, and the deck-builder draft, plus team
 * emote balloons. Start waits for the UIDocument root, then Build creates one full-screen panel
 * per sheet and a 200 ms Tick that drives the countdown bars and asks the server for status when
 * one runs out. Awake builds a TeamBattlePresenter from two nested adapters: TeamBattleData reads
 * the managers, and TeamBattleActions sends requests, plays sound and opens popups. The
 * presenter's Changed flags are routed to per-sheet Refresh and Render methods. The draft grid can
 * lay pooled 3D card prefabs over its tiles through a Card3DStage, and platform-specific placement
 * goes through a composition chosen for the current UI platform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.TeamBattleScreen;

/// <summary>
/// Acts as the host for the platform composition, which reaches the root, the presenter and the
/// focused draft card only through the explicit interface members below.
/// </summary>
public class TeamBattleUITKView : MonoBehaviour, ITeamBattleUITKViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so it refers to the most recently awakened instance.
    /// </summary>
    public static TeamBattleUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    /// <summary>
    /// Build adds this sheet to the root only when it is set and not already present, so rebuilding
    /// never stacks duplicates.
    /// </summary>
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root;
    /// <summary>
    /// Each panel is a "tb-fs" element created in Build and stays null until then; the public Show
    /// methods check built before they touch one.
    /// </summary>
    private VisualElement foundPanel, invitePanel, mmPanel, forfeitPanel, resultPanel;
    private VisualElement pbPanel, dbPanel;
    /// <summary>
    /// Set as the last step of Build; public entry points return early while it is false.
    /// </summary>
    private bool built;
    /// <summary>
    /// Number of panels that currently carry the "on" class; the root takes pointer input only
    /// while it is above zero.
    /// </summary>
    private int visibleCount;
    private Transform loadersParent;
    private TeamBattlePresenter presenter;

    private ITeamBattleUITKViewComposition composition;
    VisualElement ITeamBattleUITKViewCompositionHost.root => root;
    void ITeamBattleUITKViewCompositionHost.FocusFirstNav(VisualElement panel, string preferredClass)
        => FocusFirstNav(panel, preferredClass);
    TeamBattlePresenter ITeamBattleUITKViewCompositionHost.presenter => presenter;
    /// <summary>
    /// Fixed height of 64 reported to the composition for whatever dock it lays out.
    /// </summary>
    float ITeamBattleUITKViewCompositionHost.DockHeight => 64f;
    CardInDeck ITeamBattleUITKViewCompositionHost.dbFocusedCard { get => dbFocusedCard; set => dbFocusedCard = value; }
    void ITeamBattleUITKViewCompositionHost.RegisterDbInfoShortcut() => RegisterDbInfoShortcut();
    void ITeamBattleUITKViewCompositionHost.UnregisterDbInfoShortcut() => UnregisterDbInfoShortcut();

    // ----- Team emotes (players Mine/Mate, balloon styled like the game screen's TeamBalloon) -----
    private VisualElement tbEmotePicker;
    private VisualElement tbEmoteBubbleMine, tbEmoteBubbleMate;
    private VisualElement tbEmoteImgMine, tbEmoteImgMate;
    private Label tbEmoteLvlMine, tbEmoteLvlMate, tbEmoteBtn;
    /// <summary>
    /// Pending hide jobs for the two balloons. ShowTeamEmote pauses the previous one so an older
    /// timer cannot hide a newer emote early.
    /// </summary>
    private IVisualElementScheduledItem tbEmoteHideMine, tbEmoteHideMate;

    private Label foundReadyLbl, foundReadyBtn;
    private VisualElement foundFill;
    /// <summary>
    /// Countdown length in seconds and its realtime deadline; Tick derives the bar width as the
    /// remaining time divided by foundTotal.
    /// </summary>
    private float foundTotal, foundEnd;
    /// <summary>
    /// One-shot latch so each showing of the sheet requests server status only once after the bar
    /// empties.
    /// </summary>
    private bool foundExpired;

    private Label forfeitBtn;
    private VisualElement forfeitFill;
    /// <summary>
    /// Realtime deadline of the forfeit vote; Tick scales the bar against a fixed 10-second window.
    /// </summary>
    private float forfeitEnd;
    private bool forfeitExpired;

    private Label mmStatusLbl;
    private ScrollView inviteList;
    private Label invitePageLbl, invitePrev, inviteNext;

    // Result
    private VisualElement resultXpBox, resultXpFill;
    private Label resultXpGain, resultXpLbl, resultScoreLbl;
    /// <summary>
    /// Repeating 25 ms job that counts the result score up; it pauses itself at the target and is
    /// paused again when the sheet reopens or hides.
    /// </summary>
    private IVisualElementScheduledItem resultScoreTick;

    // Picks & bans
    private VisualElement pbPlayersRow, pbClansGrid, pbActionsRow;
    private Label pbTitleLbl, pbTurnLbl;
    /// <summary>
    /// One-second job that keeps the picks-and-bans turn label and step expiry up to date;
    /// StartPbTimer replaces it.
    /// </summary>
    private IVisualElementScheduledItem pbTimer;

    // Deck builder
    private VisualElement dbClanRow, dbFiltersRow, dbGrid, dbDeckPanel, dbClanIcon, dbDeckThumbs, dbValidateBtn;
    private Label dbTimerLbl, dbClanNameLbl, dbCardsCountLbl, dbStarsCountLbl, dbSortLbl, dbSentLbl;
    private VisualElement dbTimerFill;
    /// <summary>
    /// Same scheme as the found-match bar: total seconds of the deck step and its realtime
    /// deadline, reset by ResetDbTimer.
    /// </summary>
    private float dbTotalTime, dbEnd;
    private bool dbExpired;

    /// <summary>CardInCollectionNestedPrefab — the same 3D card prefab the catalogue grids of
    /// this scene use. Left empty, the draft falls back to flat artwork thumbs.</summary>
    [Header("Draft 3D cards")]
    [Tooltip("CardInCollectionNestedPrefab — the same 3D card prefab the catalogue grids of " +
        "this scene use. Left empty, the draft falls back to flat artwork thumbs.")]
    [SerializeField] private GameObject cardPrefab3D;

    private Clan GetClan(int id) => ClansMng.Instance.GetClan(id);
    private Sprite ClanSprite(Clan clan, bool fromTeamBattle = false) => ClansMng.Instance.GetClanSpriteLow(clan, fromTeamBattle);
    private void ShowClanPopup(Clan clan) => ClanPopupUITKView.Instance.ShowClan(clan);
    private void PlayResultScoreSfx() => SoundMng.Instance.PlaySFX("result_score");
    /// <summary>
    /// Prefers the UI Toolkit info popup and falls back to the older InfoCardView when no UITK
    /// instance exists; both receive the same card, level, state and change callback.
    /// </summary>
    private void ShowCardInfo(CardInDeck c, Action<Card, int, string> onChanged)
    {
        if (InfoCardUITKView.Instance != null)
            InfoCardUITKView.Instance.ShowCardInfos(c, "#infos", c.Level, c.State, false, onChanged);
        else
            InfoCardView.Instance.ShowCardInfos(c, "#infos", c.Level, c.State, false, onChanged);
    }
    /// <summary>
    /// Hands the callback the PlayerMng player once LoadPlayer reports completion, so the caller
    /// sees the freshly loaded values.
    /// </summary>
    private void ReloadPlayer(Action<Player> done)
        => PlayerMng.Instance.LoadPlayer(gameObject, () => done(PlayerMng.Instance.Player));
    /// <summary>
    /// Plays the rank-up animation and syncs the league only when the league changed and the FX UI
    /// exists; if the FX UI is missing, the league is left unsynced.
    /// </summary>
    private static void ShowLeaguePromotion(Player pl)
    {
        if (pl.OldEFCLeague != pl.EFCleague && GenericFXsUI.Instance != null)
        { GenericFXsUI.Instance.ShowRankUpAnim(pl.OldEFCLeague, pl.EFCleague, null); pl.SyncLeague(); }
    }
    /// <summary>
    /// RegisterKey does not check for the manager, so callers test KeysAvailable first;
    /// UnregisterKey tolerates a null key and a missing manager.
    /// </summary>
    private static bool KeysAvailable => KeyboardMng.Instance != null;
    private static void RegisterKey(KeyboardActionClass key) => KeyboardMng.Instance.RegisterAction(key);
    private static void UnregisterKey(KeyboardActionClass key)
    {
        if (key != null && KeyboardMng.Instance != null)
            KeyboardMng.Instance.UnregisterAction(key);
    }

    /// <summary>
    /// The 3D card prefab for the draft: this view's own, else the one the NewBloods view
    /// holds. Null when neither exists; the draft then keeps the flat thumb path.
    /// </summary>
    private GameObject DraftCardPrefab()
    {
        // The lookup includes inactive objects and runs on every call while this view has no
        // prefab of its own, including once per newly instantiated draft card.
        if (cardPrefab3D != null) return cardPrefab3D;
        var nb = FindFirstObjectByType<NewBloodsUITKView>(FindObjectsInactive.Include);
        return nb == null ? null : nb.CardPrefab3D;
    }

    /// <summary>
    /// Two separate stages: the picked-deck strip is rebuilt whole by RefreshDeckPanel, while the
    /// grid stage attaches and detaches cards as tiles scroll past.
    /// </summary>
    private NewUI.Card3DStage dbDeckStage; // the picked-deck strip
    private NewUI.Card3DStage dbStage;     // the All Cards draft grid (iso offset 36000)

    private const float DB_ISO_OFFSET = 36000f;      // draft grid
    private const float DB_DECK_ISO_OFFSET = 39000f; // picked-deck strip
    /// <summary>
    /// The clip is a child of the sheet wrap that Sync methods size to the scroll viewport; host
    /// and viewport are the elements it is measured against.
    /// </summary>
    private VisualElement db3DClip, db3DHost, db3DViewport;
    private ScrollView dbGridScroll;
    private Transform dbHandlerRoot;
    /// <summary>
    /// Guards StartTick on the grid stage so it runs once per session; ClearDb3D resets it.
    /// </summary>
    private bool dbTicking;
    private CardInDeck dbFocusedCard;
    /// <summary>
    /// Keyboard and gamepad bindings that open the focused draft card's info; both are null while
    /// unregistered.
    /// </summary>
    private KeyboardActionClass dbInfoKey, dbInfoPadKey;

    /// <summary>Sets up the draft grid's 3D layer inside <paramref name="clipHost"/>; false
    /// when no 3D stage is available.</summary>
    private bool EnsureDb3D(VisualElement clipHost, VisualElement viewport)
    {
        // Returns false before creating anything when either target element is missing.
        if (clipHost == null || viewport == null) return false;
        // Created lazily once and reused by later deck-builder sessions; SizeFromSlot lets the
        // stage size cards from their slot.
        if (dbStage == null)
            dbStage = new NewUI.Card3DStage(this, DraftCardPrefab(), DB_ISO_OFFSET,
                "TeamBattleDraft") { SizeFromSlot = true };
        // With no usable stage the clip is never created, so Db3DOn stays false and DbCardTile
        // falls back to flat thumbs.
        if (!dbStage.Available) return false;
        // A child object of this view that parents every instantiated draft card and receives
        // detached ones.
        if (dbHandlerRoot == null)
        {
            var go = new GameObject("TBDraftCards");
            go.transform.SetParent(transform, false);
            dbHandlerRoot = go.transform;
        }
        db3DHost = clipHost; db3DViewport = viewport;
        // Created once; it ignores picking so taps pass through to the tiles underneath.
        if (db3DClip == null)
        {
            db3DClip = UITK.E("tb-db3dclip");
            db3DClip.pickingMode = PickingMode.Ignore;
        }
        // Each deck-builder session builds a new wrap, so the existing clip is moved into it at
        // index 0 to sit behind the grid.
        if (db3DClip.parent != clipHost)
        {
            db3DClip.RemoveFromHierarchy();
            clipHost.Insert(0, db3DClip); // behind the grid and its empty-state prose
        }
        // Re-shown here because ClearDb3D hides the clip when the deck builder closes.
        db3DClip.style.display = DisplayStyle.Flex;
        dbStage.EnsureLayer(db3DClip, 0, "tb-db3drt");
        return true;
    }

    private bool Db3DOn => dbStage != null && dbStage.Available && db3DClip != null;

    /// <summary>Keeps the 3D clip and its layer over the grid viewport.</summary>
    private void SyncDb3DClip()
    {
        // Skips work until the stage, clip, both measured elements and the stage's layer all
        // exist.
        if (!Db3DOn || db3DHost == null || db3DViewport == null || dbStage.Layer == null) return;
        Rect cr = db3DViewport.worldBound, hb = db3DHost.worldBound;
        // World bounds are NaN before the first layout and near zero while collapsed, so nothing
        // moves until both elements have a real size.
        if (float.IsNaN(cr.x) || float.IsNaN(hb.x) || cr.width <= 1f || hb.width <= 1f) return;
        // The clip is positioned relative to the host: a viewport at (120, 300) inside a host at
        // (100, 40) gives left 20 and top 260, with the viewport's width and height.
        db3DClip.style.left = cr.x - hb.x;
        db3DClip.style.top = cr.y - hb.y;
        db3DClip.style.width = cr.width;
        db3DClip.style.height = cr.height;
        var layer = (VisualElement)dbStage.Layer;
        layer.style.left = 0; layer.style.top = 0;
        layer.style.width = cr.width; layer.style.height = cr.height;
    }

    /// <summary>
    /// Attaches the pooled 3D card to every tile near the viewport and detaches the rest.
    /// Runs on scroll and on grid rebuild; the stage tick starts once something is attached.
    /// </summary>
    private void SyncDb3D()
    {
        if (!Db3DOn) return;
        SyncDb3DClip();
        // Visibility is tested against the clip's world rectangle, which SyncDb3DClip has just
        // aligned with the viewport.
        Rect clip = db3DClip.worldBound;
        if (float.IsNaN(clip.y) || clip.height <= 1f) return;
        // The margin is one full clip height above and below. With the clip at y 200 and height
        // 600, tiles spanning anywhere from -400 to 1400 keep their 3D card, so cards are ready
        // before they scroll into view.
        float margin = clip.height;
        bool changed = false;
        foreach (var kv in dbGridTiles)
        {
            VisualElement view = kv.Value.Q(null, "tb-dbcard-thumb");
            if (view == null) continue;
            Rect b = view.worldBound;
            // A tile with zero height has no layout yet and counts as not visible.
            bool vis = b.height > 0f && b.yMax > clip.y - margin && b.y < clip.yMax + margin;
            bool attached = dbHandlers.ContainsKey(kv.Key);
            // Only a change in visibility triggers work; tiles already in the right state are left
            // alone.
            if (vis == attached) continue;
            if (vis) { AttachDbCard(kv.Key, view); changed = true; }
            else { DetachDbCard(kv.Key, view); changed = true; }
        }
        // The stage tick starts only after a pass that attached or detached something and left at
        // least one card attached, and only once until ClearDb3D resets dbTicking.
        if (!changed || dbHandlers.Count == 0) return;
        if (!dbTicking)
        {
            dbStage.StartTick(db3DClip);
            dbTicking = true;
        }
    }

    private void AttachDbCard(CardInDeck c, VisualElement slot)
    {
        // Reuses a pooled handler when one is available; otherwise it instantiates the prefab
        // under dbHandlerRoot, which must carry a CollectionCardHandlerPrefab component.
        CollectionCardHandlerPrefab h = dbHandlerPool.Count > 0
            ? dbHandlerPool.Pop()
            : Instantiate(DraftCardPrefab(), dbHandlerRoot, false).GetComponent<CollectionCardHandlerPrefab>();
        h.gameObject.SetActive(true);
        h.SetCard(c, true);
        // Keyed by the card object, which is how SyncDb3D tells attached tiles apart and how
        // selection refreshes find the handler.
        dbHandlers[c] = h;
        dbStage.Attach(slot, h);
    }

    private void DetachDbCard(CardInDeck c, VisualElement slot)
    {
        // Cards without an attached handler are ignored, so detaching twice does nothing.
        if (!dbHandlers.TryGetValue(c, out var h)) return;
        dbStage.Detach(slot, dbHandlerRoot);
        // Handlers are deactivated before entering the pool; one that is already destroyed is only
        // dropped from the map.
        if (h != null) { h.gameObject.SetActive(false); dbHandlerPool.Push(h); }
        dbHandlers.Remove(c);
    }

    private void ClearDb3D()
    {
        // Iterates over a copy because DetachDbCard removes entries from dbHandlers; a card whose
        // tile is gone is detached with a null slot.
        foreach (var c in new List<CardInDeck>(dbHandlers.Keys))
        {
            VisualElement slot = dbGridTiles.TryGetValue(c, out var t)
                ? t.Q(null, "tb-dbcard-thumb") : null;
            DetachDbCard(c, slot);
        }
        dbHandlers.Clear();
        // Cleared so the next session's first SyncDb3D starts the stage tick again.
        dbTicking = false;
        dbStage?.Clear();
        // Hidden here and shown again by EnsureDb3D when the next deck-builder shell is built.
        if (db3DClip != null) db3DClip.style.display = DisplayStyle.None;
    }

    /// <summary>Per-card selection — surgical, no full rebuild on each click.</summary>
    private void RefreshDbCardSelected(CardInDeck c, bool selected)
    {
        // Only cards with an attached 3D handler are touched; flat tiles rely on their "sel" class
        // alone.
        if (dbHandlers.TryGetValue(c, out var h) && h != null)
            h.UpdateCollectionCardStateInTeamBattle(selected);
    }

    private void OnDestroy()
    {
        // Both calls are null-conditional, covering a destroy that happens before Awake completes.
        dbStage?.Release();
        presenter?.Dispose();
    }

    void Awake()
    {
        Instance = this;
        // Own off-screen loaders host.
        var lp = new GameObject("TBUITKLoaders");
        lp.transform.SetParent(transform, false);
        loadersParent = lp.transform;

        // The presenter owns the team-battle state and rules; the data adapter reads the managers,
        // using this view only for its GameObject, and the actions adapter performs side effects.
        presenter = new TeamBattlePresenter(new TeamBattleData(this), new TeamBattleActions());
        // The Changed flags drive whole-sheet refreshes, while the two card events do in-place
        // updates of single draft tiles.
        presenter.Changed += OnPresenterChanged;
        presenter.HideRequested += OnHideRequested;
        presenter.CardSelectionChanged += OnCardSelectionChanged;
        presenter.CardRefreshed += OnCardRefreshed;
        // The composition is chosen from the current platform before Build, which calls it to
        // mount the root.
        composition = CreateComposition(UiPlatforms.Current());
    }
    private ITeamBattleUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<ITeamBattleUITKViewCompositionHost, ITeamBattleUITKViewComposition>(p, this);

    /// <summary>
    /// The argument is a bit set, so one change can refresh several sheets in this fixed order. For
    /// example, DbGrid combined with DeckPanel rebuilds the grid before the picked-deck strip. Some
    /// branches also check the relevant element, since the sheet may not be built yet.
    /// </summary>
    private void OnPresenterChanged(TeamBattleChange c)
    {
        if ((c & TeamBattleChange.Matchmaking) != 0) RefreshMatchmaking();
        if ((c & TeamBattleChange.Invite) != 0) RefreshInvite();
        if ((c & TeamBattleChange.PicksAndBans) != 0) RefreshPicksAndBans();
        if ((c & TeamBattleChange.PbClans) != 0 && presenter.HasBattle && pbClansGrid != null) RenderPbClans();
        if ((c & TeamBattleChange.ForfeitSent) != 0 && forfeitBtn != null) forfeitBtn.SetEnabled(false);
        if ((c & TeamBattleChange.DeckTimer) != 0) ResetDbTimer();
        if ((c & TeamBattleChange.DbClan) != 0) RenderDbClanSelector();
        if ((c & TeamBattleChange.DbGrid) != 0 && dbGrid != null) RenderDbGrid();
        if ((c & TeamBattleChange.DbGridSelection) != 0) RefreshDbGridSelection();
        if ((c & TeamBattleChange.DeckPanel) != 0) RefreshDeckPanel();
    }

    /// <summary>
    /// Only matchmaking, invite and result can be closed this way; any other panel value is
    /// ignored.
    /// </summary>
    private void OnHideRequested(TeamBattlePanel p)
    {
        switch (p)
        {
            case TeamBattlePanel.Matchmaking: HideMatchmaking(); break;
            case TeamBattlePanel.Invite: HideInvite(); break;
            case TeamBattlePanel.Result: HideResult(); break;
        }
    }

    /// <summary>
    /// Waits frame by frame until the UIDocument and its root exist, then builds the UI once.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    /// <summary>
    /// Back closes the invite sheet, else the result sheet, while either is open.
    /// </summary>
    void OnEnable()
    {
        // The condition, action and priority 130 registered here let Back close the invite sheet
        // before the result sheet when both are open, and only after Build.
        NewUI.UICancel.Register(this,
            () => built && (Open(invitePanel) || Open(resultPanel)),
            () => { if (Open(invitePanel)) HideInvite(); else if (Open(resultPanel)) HideResult(); },
            130);
    }
    void OnDisable()
    {
        NewUI.UICancel.Unregister(this);
        UnregisterDbInfoShortcut();
    }
    /// <summary>
    /// A panel counts as open exactly while it carries the "on" class that ShowPanel adds and
    /// HidePanel removes.
    /// </summary>
    private static bool Open(VisualElement panel) => panel != null && panel.ClassListContains("on");

    /// <summary>True while the deck-builder sheet is open.</summary>
    public bool DeckBuilderOpen => built && Open(dbPanel);

    // ----------------------------------------------------------------- BUILD --

    private void Build()
    {
        // Sorting order 130 puts this document above lower-ordered UI documents.
        document.sortingOrder = 130; // above the game UI, like the rest of the TB screens
        root = document.rootVisualElement;
        // Clearing first means a second Build would not duplicate panels, though it does replace
        // the root's whole content.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);

        // Platform style classes on the screen root.
        PlatformStyles.Add(root);
        root.AddToClassList("wa-overlay");
        // The root starts transparent to pointers; ShowPanel switches it on while any sheet is
        // visible.
        root.pickingMode = PickingMode.Ignore;
        composition.MountRoot();

        // Each sheet is an empty full-screen panel at first; its content is built when the sheet
        // is shown.
        foundPanel = UITK.E("tb-fs");
        root.Add(foundPanel);
        forfeitPanel = UITK.E("tb-fs");
        root.Add(forfeitPanel);
        mmPanel = UITK.E("tb-fs");
        root.Add(mmPanel);
        resultPanel = UITK.E("tb-fs");
        root.Add(resultPanel);
        pbPanel = UITK.E("tb-fs");
        root.Add(pbPanel);
        dbPanel = UITK.E("tb-fs");
        root.Add(dbPanel);
        invitePanel = UITK.E("tb-fs");
        root.Add(invitePanel);

        // The balloons and picker are added after the panels, but ShowPanel's BringToFront later
        // moves a shown panel above them.
        BuildTeamEmotes();
        // The ticker runs for the life of the root, whether or not a sheet is open; each section
        // of Tick checks its own panel.
        root.schedule.Execute(Tick).Every(200);
        // Set last so no public entry point runs against half-created panels.
        built = true;
    }

    #region TEAM EMOTES
    // Two balloons (mine / mate) and a picker; sending goes through the presenter.

    void BuildTeamEmotes()
    {
        tbEmoteBubbleMine = BuildTbEmoteBubble("mine", out tbEmoteImgMine, out tbEmoteLvlMine);
        root.Add(tbEmoteBubbleMine);
        tbEmoteBubbleMate = BuildTbEmoteBubble("mate", out tbEmoteImgMate, out tbEmoteLvlMate);
        root.Add(tbEmoteBubbleMate);

        tbEmotePicker = UITK.E("chud-emote-picker tb-emote-picker");
        // Emotes 1 to 26 are made from their integer values; each button captures its own
        // loop-local emote, so clicks send the right one.
        for (int i = 1; i <= 26; i++)
        {
            var emote = (EmotesConfig.EMOTE)i;
            var btn = UITK.E("chud-emote-btn");
            var img = UITK.E("chud-emote-btn-img");
            // Picker icons use the local player's level, while balloons use the sender's level
            // passed to ShowTeamEmote.
            UITK.SetEmote(img, UITK.EmoteLevelSlot(img), emote, UITK.MyLevel());
            btn.Add(img);
            UITK.OnClick(btn, () => SendTbEmote(emote));
            tbEmotePicker.Add(btn);
        }
        // The picker starts hidden and is toggled by the Emotes chip.
        tbEmotePicker.style.display = DisplayStyle.None;
        root.Add(tbEmotePicker);
    }

    VisualElement BuildTbEmoteBubble(string sideClass, out VisualElement img, out Label lvl)
    {
        var wrap = UITK.E("tb-emote-bubble " + sideClass);
        wrap.pickingMode = PickingMode.Ignore;
        img = UITK.E("chud-emote-img");
        lvl = UITK.EmoteLevelSlot(img);
        wrap.Add(img);
        // Balloons start hidden and are shown for a limited time by ShowTeamEmote.
        wrap.style.display = DisplayStyle.None;
        return wrap;
    }

    VisualElement TbEmoteButton()
    {
        // Every call builds a fresh chip and overwrites tbEmoteBtn, so cooldown styling applies
        // only to the most recently built chip.
        tbEmoteBtn = UITK.Btn("chip", T._("Emotes"), () =>
        {
            if (tbEmotePicker == null) return;
            // Toggles by comparing the inline display value, which Build sets to None, so the
            // first click shows the picker.
            tbEmotePicker.style.display = tbEmotePicker.style.display == DisplayStyle.Flex
                ? DisplayStyle.None : DisplayStyle.Flex;
        });
        return tbEmoteBtn;
    }

    void RefreshEmoteCooldown()
    {
        // Polled from Tick every 200 ms and after each send, so the "off" style follows the
        // cooldown without any event.
        bool off = presenter.EmoteOnCooldown;
        if (tbEmoteBtn != null) tbEmoteBtn.EnableInClassList("off", off);
        if (tbEmotePicker != null) tbEmotePicker.EnableInClassList("off", off);
    }

    void SendTbEmote(EmotesConfig.EMOTE emote)
    {
        // Does nothing while EmoteReady is false, which includes the case where no emote UI exists
        // for the current phase.
        if (!presenter.EmoteReady) return;
        tbEmotePicker.style.display = DisplayStyle.None;
        presenter.SendEmote(emote);
        RefreshEmoteCooldown();
    }

    /// <summary>Shows an emote balloon on the given side for 2.4s.</summary>
    public void ShowTeamEmote(bool mineSide, EmotesConfig.EMOTE emote, int senderLevel)
    {
        // Calls arriving before Build are dropped.
        if (!built) return;
        var wrap = mineSide ? tbEmoteBubbleMine : tbEmoteBubbleMate;
        var img = mineSide ? tbEmoteImgMine : tbEmoteImgMate;
        var lvl = mineSide ? tbEmoteLvlMine : tbEmoteLvlMate;
        UITK.SetEmote(img, lvl, emote, senderLevel);
        wrap.style.display = DisplayStyle.Flex;
        (mineSide ? tbEmoteHideMine : tbEmoteHideMate)?.Pause();
        var w = wrap;
        // The hide job captures a local copy of the balloon, then is stored so the next emote on
        // this side can cancel it.
        var t = UITK.Once(w, () => w.style.display = DisplayStyle.None, 2400);
        if (mineSide) tbEmoteHideMine = t; else tbEmoteHideMate = t;
    }

    #endregion

    // FOUND A MATCH

    void FocusFirst(VisualElement panel, string preferredClass = "btn")
        => composition.FocusFirst(panel, preferredClass);

    void FocusFirstNav(VisualElement panel, string preferredClass)
    {
        if (panel == null) return;
        // Next frame, once the panel's buttons exist.
        UITK.Once(panel, () =>
        {
            // Skipped when the panel was closed within that delay.
            if (!panel.ClassListContains("on")) return;
            // Focuses the first element with the preferred class and falls back to the first chip.
            NewUI.UINavMng.FocusInitial(panel.Q(null, preferredClass) ?? panel.Q(null, "chip"));
        }, 16);
    }

    // Panels are shown with the `on` class; the root only takes pointer input while one is visible.
    void ShowPanel(VisualElement p)
    {
        if (p == null) return;
        // The count rises only when "on" is actually added, so showing an already open panel does
        // not inflate it.
        if (!p.ClassListContains("on")) { p.AddToClassList("on"); visibleCount++; }
        // The newly shown panel is moved to the end of the root so it draws above earlier ones.
        p.BringToFront();
        root.pickingMode = PickingMode.Position;
    }

    void HidePanel(VisualElement p)
    {
        if (p == null) return;
        // Only a real removal lowers the count, and it never goes below zero.
        if (p.ClassListContains("on")) { p.RemoveFromClassList("on"); visibleCount = Mathf.Max(0, visibleCount - 1); }
        if (visibleCount == 0) root.pickingMode = PickingMode.Ignore;
    }

    public void ShowFound()
    {
        if (!built) return;
        // The presenter is told first, then the bar is rebuilt for the new countdown.
        presenter.FoundShown();
        BuildFound(); // rebuild: the bar width belongs to the current timer
        // At least one second, so the bar never divides by zero. A StepTimeLeft of 0 gives a
        // one-second bar that expires and requests status after about a second.
        foundTotal = Mathf.Max(1, presenter.StepTimeLeft);
        foundEnd = Time.realtimeSinceStartup + foundTotal;
        foundExpired = false;
        // Fills the ready label and button before the panel appears.
        RefreshFound();
        ShowPanel(foundPanel);
        FocusFirst(foundPanel);
    }

    private void BuildFound()
    {
        foundPanel.Clear();
        var card = UITK.E("tb-card");
        card.Add(UITK.L("tb-title komik", T._("Match found!")));
        foundReadyLbl = UITK.L("tb-sub", "");
        card.Add(foundReadyLbl);
        var bar = UITK.E("tb-timer");
        foundFill = UITK.E("tb-timerfill");
        bar.Add(foundFill);
        card.Add(bar);
        foundReadyBtn = UITK.Btn("btn primary", T._("Ready"), OnFoundReady);
        card.Add(foundReadyBtn);
        foundPanel.Add(card);
    }

    public void RefreshFound()
    {
        // Returns when the sheet is not built yet or no battle is loaded.
        if (foundReadyLbl == null || !presenter.HasBattle) return;
        foundReadyLbl.text = T._("{0}/{1} players ready", presenter.ReadyCount, presenter.PlayersCount);
        // The Ready button stays enabled only while the local player is in the battle and not
        // marked ready.
        foundReadyBtn.SetEnabled(presenter.CanReadyInBattle);
    }

    private void OnFoundReady()
    {
        if (!presenter.HasBattle) return;
        // Disabled at once, so a second tap cannot resend before the server state returns.
        foundReadyBtn.SetEnabled(false);
        presenter.FoundReady();
    }

    public void HideFound() => HidePanel(foundPanel);

    // FORFEIT

    public void ShowForfeit()
    {
        if (!built) return;
        presenter.ForfeitShown();
        BuildForfeit();
        // ForfeitRemaining can be negative once the vote window has passed; the clamp makes such a
        // sheet expire on the next Tick and request status.
        float left = presenter.ForfeitRemaining;
        forfeitEnd = Time.realtimeSinceStartup + Mathf.Max(0f, left);
        forfeitExpired = false;
        RefreshForfeit();
        ShowPanel(forfeitPanel);
        FocusFirst(forfeitPanel);
    }

    private void BuildForfeit()
    {
        forfeitPanel.Clear();
        var card = UITK.E("tb-card");
        card.Add(UITK.L("tb-title komik", T._("A teammate wants to forfeit")));
        card.Add(UITK.L("tb-sub", T._("Do you also want to forfeit this battle?")));
        var bar = UITK.E("tb-timer");
        forfeitFill = UITK.E("tb-timerfill");
        bar.Add(forfeitFill);
        card.Add(bar);
        forfeitBtn = UITK.Btn("btn red", T._("Forfeit"), OnForfeit);
        card.Add(forfeitBtn);
        forfeitPanel.Add(card);
    }

    public void RefreshForfeit()
    {
        if (forfeitBtn == null || !presenter.HasBattle) return;
        forfeitBtn.SetEnabled(presenter.CanForfeit);
    }

    private void OnForfeit() => presenter.Forfeit();

    public void HideForfeit() => HidePanel(forfeitPanel);

    // MATCHMAKING

    public void ShowMatchmaking()
    {
        // Rebuilds the card before showing it, so the sheet opens with current team data.
        if (built) { RefreshMatchmaking(); ShowPanel(mmPanel); FocusFirst(mmPanel); }
    }

    public void HideMatchmaking()
    {
        // The matchmaking timer is stopped whenever the sheet closes.
        presenter.StopMatchmakingTimer();
        HidePanel(mmPanel);
    }

    public void RefreshMatchmaking()
    {
        if (!built) return;
        var team = presenter.Team;
        // The whole card is rebuilt on every call, which also replaces mmStatusLbl and the emote
        // chip.
        mmPanel.Clear();
        var card = UITK.E("tb-card wide");
        card.Add(UITK.L("tb-title komik", T._("Team")));
        var b = UITK.Btn("tb-back back-gold", "\uF060", OnLeaveTeam);
        // The composition decides where the back button goes relative to the card and panel.
        composition.PlaceBack(mmPanel, card, b);

        // The presenter returns flags for which slots and buttons to show; this method only turns
        // them into elements.
        var m = presenter.Matchmaking(); // the presenter's decision table
        var slots = UITK.E("tb-slots");

        // The first slot shows the team's first player, or the local player as not ready with no
        // score.
        if (m.FirstSlotFromTeam)
        {
            slots.Add(TeamSlot(team, team.Players[0]));
        }
        else slots.Add(Slot(presenter.Me, false, 0));
        // When no invite slot is asked for, the second slot reads team.Players[1], so the team
        // must hold at least two players in that case.
        if (m.SecondSlotInvite) slots.Add(InviteSlot());
        else slots.Add(TeamSlot(team, team.Players[1]));
        card.Add(slots);

        if (m.ShowEmotes) card.Add(TbEmoteButton());
        if (m.ShowReady) card.Add(UITK.Btn("btn primary", T._("Ready"), presenter.Ready));
        // A null status key gives an empty label; while the matchmaking timer runs, Tick
        // overwrites it with the elapsed time.
        mmStatusLbl = UITK.L("tb-sub", m.StatusKey != null ? T._(m.StatusKey) : "");
        card.Add(mmStatusLbl);
        if (m.ShowStop) card.Add(UITK.Btn("btn red", T._("Stop"), presenter.StopMatchmaking));
        if (m.ShowFind) card.Add(UITK.Btn("btn primary", T._("Find opponents"), presenter.StartMatchmaking));
        if (m.ShowInvite) card.Add(UITK.Btn("btn sm", T._("Invite a friend"), () => { ShowInvite(); }));
        mmPanel.Add(card);
    }

    // Teammates the presenter doesn't know show as an anonymous slot.
    private VisualElement TeamSlot(Team team, PlayerInTeamBattle p)
    {
        // Teammates the presenter does not recognise for this team kind show only their ready
        // state.
        if (!presenter.IsKnownTeammate(team.IsManualTeam, p.ID)) return AnonymousSlot(p.IsReady);
        return Slot(p, p.IsReady, p.Score);
    }

    // Name plus the player's certification badge, if any.
    private static VisualElement TbNameRow(Player p, string text)
    {
        var row = UITK.E("nm-row tb-nmrow");
        row.Add(UITK.L("tb-name", text));
        // The badge is added only when CertBadge returns an element.
        var c = UITK.CertBadge(p, null);
        if (c != null) row.Add(c);
        return row;
    }

    private VisualElement Slot(Player p, bool ready, int score)
    {
        // Ready players get the "active" class next to "tb-slot"; a null player gets an empty
        // name.
        var slot = UITK.E("tb-slot" + (ready ? " active" : ""));
        slot.Add(UITK.Avatar(p, "tb-av"));
        slot.Add(TbNameRow(p, p?.Name ?? ""));
        // The victory count appears only when it is above zero.
        if (score > 0) slot.Add(UITK.L("tb-slotscore", T._("{0} victories", score)));
        slot.Add(UITK.L(ready ? "tb-ready" : "tb-notready", ready ? T._("Ready") : T._("Not ready")));
        return slot;
    }

    // Unknown teammate: no avatar, name or score.
    private VisualElement AnonymousSlot(bool ready)
    {
        var slot = UITK.E("tb-slot" + (ready ? " active" : ""));
        slot.Add(UITK.L("tb-av tb-anon center", "?"));
        slot.Add(UITK.L("tb-name", T._("Random teammate")));
        slot.Add(UITK.L(ready ? "tb-ready" : "tb-notready", ready ? T._("Ready") : T._("Not ready")));
        return slot;
    }

    private VisualElement InviteSlot()
    {
        var slot = UITK.E("tb-slot");
        var av = UITK.L("tb-av tb-name center", "+");
        slot.Add(av);
        slot.Add(UITK.L("tb-name", T._("Invite")));
        // The whole slot is the click target that opens the invite sheet.
        UITK.OnClick(slot, () => { ShowInvite(); });
        return slot;
    }

    private void OnLeaveTeam() => presenter.Leave();

    /// <summary>Populates the matchmaking status from the server rawInfos string.</summary>
    public void SetMatchmakingTimer(string rawInfos)
    { if (built) presenter.SetMatchmakingTimer(rawInfos); }

    /// <summary>Drop back to the input form (all searches declined / timed out).</summary>
    public void StopMatchmakingTimer() { presenter.StopMatchmakingTimer(); RefreshMatchmaking(); }

    /// <summary>User declined a match: keep the matchmaking sheet open, showing
    /// "Stopping...", until the server answers.</summary>
    public void ShowAsCancelingMM()
    {
        if (!built) return;
        // Stopping the timer prevents Tick from overwriting the label below, so "Stopping..."
        // stays until the server answers.
        presenter.StopMatchmakingTimer();
        ShowPanel(mmPanel);
        if (mmStatusLbl != null) mmStatusLbl.text = T._("Stopping...");
    }

    // INVITE

    public void ShowInvite()
    {
        if (!built) return;
        // Built before OpenInvite, because RefreshInvite does nothing while inviteList is null and
        // the presenter may report a change at once.
        BuildInvite();
        presenter.OpenInvite(); // loading until the list arrives
        ShowPanel(invitePanel);
        FocusFirst(invitePanel);
    }

    private void BuildInvite()
    {
        invitePanel.Clear();
        var back = UITK.Btn("tb-back back-gold", "\uF060", HideInvite);
        var card = UITK.E("tb-card");
        composition.PlaceBack(invitePanel, card, back);

        card.Add(UITK.L("tb-title komik", T._("Invite a friend")));
        inviteList = UITK.SheetScroll();
        inviteList.AddToClassList("tb-list");
        card.Add(inviteList);

        var pager = UITK.E("tb-pager");
        // The pager buttons call the presenter directly; the resulting Invite change rebuilds the
        // list through RefreshInvite.
        invitePrev = UITK.Btn("btn sm", "\uF060", presenter.InvitePrev);
        invitePageLbl = UITK.L("tb-page", "1");
        inviteNext = UITK.Btn("btn sm", "\uF061", presenter.InviteNext);
        pager.Add(invitePrev); pager.Add(invitePageLbl); pager.Add(inviteNext);
        card.Add(pager);
        card.Add(UITK.Btn("btn sm", T._("Invite an AI"), OnInviteAI));
        invitePanel.Add(card);
    }

    private void RefreshInvite()
    {
        if (inviteList == null) return;
        inviteList.Clear();

        var players = presenter.InvitePlayers;
        // A null list means the request is still pending: a loading line is shown and both pager
        // buttons are disabled.
        if (players == null)
        {
            inviteList.Add(UITK.L("tb-sub", T._("Loading...")));
            invitePrev.SetEnabled(false); inviteNext.SetEnabled(false);
            return;
        }

        // Only the presenter's current page window is drawn, from InviteStart up to but not
        // including InviteEnd.
        for (int i = presenter.InviteStart; i < presenter.InviteEnd; i++)
        {
            var p = players[i];
            var row = UITK.E("tb-prow");
            row.Add(UITK.Avatar(p, "tb-av"));
            row.Add(TbNameRow(p, p.Name));
            // Each row's button captures its own player, since p is declared inside the loop.
            row.Add(UITK.Btn("btn sm primary", T._("Invite"), () => presenter.Invite(p)));
            inviteList.Add(row);
        }

        invitePrev.SetEnabled(presenter.InviteCanPrev);
        inviteNext.SetEnabled(presenter.InviteCanNext);
        // The page index is zero-based, so page 0 is shown as "1".
        invitePageLbl.text = (presenter.InvitePage + 1).ToString();
    }

    private void OnInviteAI() => presenter.InviteAI();

    public void HideInvite() => HidePanel(invitePanel);

    // RESULT

    public void ShowResult()
    {
        if (!built) return;
        // The presenter can refuse the result; the sheet then stays closed.
        if (!presenter.CanShowResult()) return;
        BuildResult();
        ShowPanel(resultPanel);
        FocusFirst(resultPanel);
        // Animation starts after the panel is shown, because the player reload callback checks the
        // "on" class.
        AnimateResult();
    }

    /// <summary>
    /// Score to count up to; -1 means no score line, which AnimateResult also treats as nothing to
    /// animate.
    /// </summary>
    private int resultScore = -1;

    private void BuildResult()
    {
        resultPanel.Clear();
        var tb = presenter.Battle;
        // Without a result, the panel is left empty.
        if (tb == null || tb.Result == null) return;
        var res = tb.Result;

        var card = UITK.E("tb-card wide");
        // The banner text key comes from the winning team ID and whether the local player won.
        card.Add(UITK.L("tb-title komik", T._(TeamBattlePresenter.ResultBannerKey(res.WinningTeamID, res.HasWon()))));

        // Scoreboard: both teams' lives.
        if (res.Teams != null && res.Teams.Count >= 2)
        {
            var lives = UITK.E("tb-lives");
            lives.Add(TeamLife(res, res.Teams[0]));
            lives.Add(UITK.L("tb-vs", "-"));
            lives.Add(TeamLife(res, res.Teams[1]));
            card.Add(lives);
            var slots = UITK.E("tb-slots tb-slots--result");
            AddResultPlayers(slots, res.Teams[0], tb);
            AddResultPlayers(slots, res.Teams[1], tb);
            card.Add(slots);
        }

        var me = res.GetPlayerInResult();
        if (me != null)
        {
            // A negative value from ResultScore leaves out the score label.
            resultScore = TeamBattlePresenter.ResultScore(res.WinningTeamID, me.NewScore);
            if (resultScore >= 0)
            {
                resultScoreLbl = UITK.L("tb-sub", T._("Score") + " : 0");
                card.Add(resultScoreLbl); // ticks up to resultScore
            }
            else resultScoreLbl = null;

            var rewards = UITK.E("tb-rewards");
            // Card rewards appear as card tiles at the card's maximum level; every other reward
            // becomes a chip.
            foreach (var r in me.Rewards)
            {
                if (r.Card != null) rewards.Add(UITK.CardTile(r.Card, r.Card.LevelMax, ""));
                else rewards.Add(RewardChip(r));
            }
            card.Add(rewards);
        }
        else
        {
            resultScore = -1;
            resultScoreLbl = null;
        }

        // XP bar, revealed once the player reload lands.
        resultXpBox = UITK.E("tb-xp");
        resultXpGain = UITK.L("tb-xpgain", "");
        resultXpBox.Add(resultXpGain);
        var bar = UITK.E("tb-xpbar");
        resultXpFill = UITK.E("tb-xpfill");
        bar.Add(resultXpFill);
        resultXpBox.Add(bar);
        resultXpLbl = UITK.L("tb-xplbl", "");
        resultXpBox.Add(resultXpLbl);
        // Kept hidden until AnimateResult receives a reloaded player and a positive xp gain.
        resultXpBox.style.display = DisplayStyle.None; // shown once there is real xp
        card.Add(resultXpBox);

        card.Add(UITK.Btn("btn primary", T._("Continue"), OnContinue));
        resultPanel.Add(card);
    }

    private VisualElement TeamLife(TeamBattleResult res, TeamResult tr)
    {
        var box = UITK.E("tb-lifebox");
        bool win = res.WinningTeamID == tr.ID;
        // With no winning team, no Victory or Defeat verdict is shown, but both life totals still
        // are.
        bool none = res.WinningTeamID == 0; // nobody won
        box.Add(UITK.L("tb-life" + (win ? " win" : ""), tr.Life.ToString()));
        if (!none) box.Add(UITK.L("tb-verdict" + (win ? " win" : " lose"),
            win ? T._("Victory!") : T._("Defeat")));
        return box;
    }

    private VisualElement RewardChip(Reward r)
    {
        var chip = UITK.E("tb-reward");
        // The type is lower-cased and null becomes an empty string. "playerxp", "player_xp" and
        // "battlepoints" share the Battle Points label, and unknown types show their raw name.
        switch ((r.Type ?? "").ToLowerInvariant())
        {
            case "playerxp": case "player_xp":
            case "battlepoints": chip.Add(UITK.L("tb-reward-k", T._("Battle Points"))); break;
            case "clintz": chip.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, 14)); chip.Add(UITK.L("tb-reward-k", T._("Clintz"))); break;
            case "credits": chip.Add(UITK.CurrencyIcon(UITK.Currency.Credits, 14)); chip.Add(UITK.L("tb-reward-k", T._("Credits"))); break;
            case "missionpoints": chip.Add(UITK.L("tb-reward-k", T._("Mission points"))); break;
            case "characterxp": chip.Add(UITK.L("tb-reward-k", T._("Character XP"))); break;
            default: chip.Add(UITK.L("tb-reward-k", r.Type)); break;
        }
        chip.Add(UITK.Qty(r.Value, "tb-reward-v"));
        return chip;
    }

    /// <summary>Score ticks up, then the xp bar appears once the player reload lands.</summary>
    private void AnimateResult()
    {
        // Any earlier count-up is paused, so reopening the sheet never runs two tickers against
        // one label.
        resultScoreTick?.Pause();
        if (resultScoreLbl != null && resultScore > 0)
        {
            PlayResultScoreSfx();
            int shown = 0;
            // Aims for about 20 steps. A score of 95 gives a step of 4, so the label reads 4, 8,
            // up to 92, then 95 on the 24th tick, about 0.6 seconds at 25 ms. Scores of 20 or less
            // count by one.
            int step = resultScore > 20 ? Mathf.FloorToInt(resultScore / 20f) : 1;
            resultScoreTick = resultPanel.schedule.Execute(() =>
            {
                shown = Mathf.Min(resultScore, shown + step);
                resultScoreLbl.text = T._("Score") + " : " + shown;
                // The job pauses itself once the shown value reaches the target.
                if (shown >= resultScore) resultScoreTick.Pause();
            }).Every(25);
        }
        else if (resultScoreLbl != null) resultScoreLbl.text = T._("Score") + " : " + Mathf.Max(0, resultScore);

        ReloadPlayer(pl =>
        {
            // The reload can finish after the sheet closed or was rebuilt; the result is then
            // dropped.
            if (resultPanel == null || !resultPanel.ClassListContains("on") || resultXpBox == null) return;
            long xp = ResultXP();
            // No xp reward leaves the bar hidden.
            if (xp <= 0) return;
            // A gain larger than the points now held in the current level means the level rolled
            // over. A gain of 150 with 40/500 shows "Level up"; a gain of 30 with 40/500 shows
            // "+30".
            bool up = xp > pl.CurrentLevelPoints;
            resultXpGain.text = up ? T._("Level up") : "+" + xp;
            resultXpLbl.text = pl.CurrentLevelPoints + "/" + pl.NextLevelPoints + " xp";
            // The fill is current over next level points, clamped to 0 to 1, and 0 when the next
            // level needs no points.
            float pct = pl.NextLevelPoints > 0 ? (float)pl.CurrentLevelPoints / pl.NextLevelPoints : 0f;
            resultXpFill.style.width = Length.Percent(Mathf.Clamp01(pct) * 100f);
            resultXpFill.EnableInClassList("ultra", pl.LevelNumber >= 1000);
            resultXpBox.style.display = DisplayStyle.Flex;
            // The reload just applied the new level; raise the league animation if it moved.
            ShowLeaguePromotion(pl);
        });
    }

    private long ResultXP()
    {
        var tb = presenter.Battle;
        // Returns 0 when there is no battle, no result or no local player in it; otherwise the
        // presenter sums the xp among the rewards.
        var me = tb?.Result != null ? tb.Result.GetPlayerInResult() : null;
        if (me == null) return 0;
        return TeamBattlePresenter.ResultXp(me.Rewards);
    }

    private void AddResultPlayers(VisualElement slots, TeamResult tr, TeamBattle tb)
    {
        if (tr == null || tr.Players == null) return;
        foreach (var p in tr.Players)
        {
            // The battle's player record supplies avatar and name; when it is missing the row
            // shows an empty name.
            var tbp = tb.GetPlayerInTeamBattleWithID(p.ID);
            var slot = UITK.E("tb-slot");
            slot.Add(UITK.Avatar(tbp, "tb-av"));
            slot.Add(TbNameRow(tbp, tbp?.Name ?? ""));
            if (p.ID == presenter.MyId) slot.AddToClassList("me");
            slots.Add(slot);
        }
    }

    private void OnContinue() => presenter.Continue();

    public void RefreshResult() { }

    public void HideResult()
    {
        // The count-up is paused before hiding so it stops writing to the label.
        resultScoreTick?.Pause();
        HidePanel(resultPanel);
    }

    // PICKS & BANS

    public void ShowPicksAndBans()
    {
        if (!built) return;
        // The order matters: the presenter starts the phase, the shell creates the rows that
        // Refresh fills, then the one-second timer starts.
        presenter.BeginPicksAndBans();
        BuildPicksAndBansShell();
        RefreshPicksAndBans();
        StartPbTimer();
        ShowPanel(pbPanel);
        FocusFirst(pbPanel);
    }

    private void BuildPicksAndBansShell()
    {
        pbPanel.Clear();
        var wrap = UITK.E("tb-pbwrap");
        pbTurnLbl = UITK.L("tb-pbturn komik", "");
        wrap.Add(pbTurnLbl);
        pbPlayersRow = UITK.E("tb-players");
        wrap.Add(pbPlayersRow);
        pbTitleLbl = UITK.L("tb-pbtitle", "");
        wrap.Add(pbTitleLbl);
        var scroll = UITK.SheetScroll();
        scroll.AddToClassList("tb-clansscroll");
        pbClansGrid = UITK.E("tb-clangrid");
        scroll.Add(pbClansGrid);
        wrap.Add(scroll);
        pbActionsRow = UITK.E("tb-actions");
        wrap.Add(pbActionsRow);
        wrap.Add(TbEmoteButton());
        pbPanel.Add(wrap);
    }

    public void RefreshPicksAndBans()
    {
        // Nothing happens before the shell exists or while no battle is loaded.
        if (!built || pbPlayersRow == null) return;
        var tb = presenter.Battle;
        if (tb == null) return;
        // The turn is recorded with the presenter before the players, clans and actions are drawn.
        presenter.NoteTurn();
        RenderPbPlayers(tb);
        RenderPbClans();
        RenderPbActions();
        UpdatePbTurnLabel();
    }

    private void RenderPbPlayers(TeamBattle tb)
    {
        pbPlayersRow.Clear();
        // Our team first, then the opponents.
        var myTeam = tb.GetPlayerTeam();
        var oppTeam = tb.GetOpponentTeam();
        if (myTeam != null && myTeam.Players != null)
            foreach (var pl in myTeam.Players) AddPbPlayer(tb, pl);
        if (oppTeam != null && oppTeam.Players != null)
            foreach (var pl in oppTeam.Players) AddPbPlayer(tb, pl);
    }

    private void AddPbPlayer(TeamBattle tb, PlayerInTeamBattle p)
    {
        if (p == null) return;
        var col = UITK.E("tb-pcard");
        // The player whose turn it is gets the "turn" class.
        if (tb.PlayerIDStepTurn == p.ID) col.AddToClassList("turn");
        bool done = TeamBattlePresenter.IsDonePicking(p.Picks);
        // Rendering also tells the presenter which players are done picking, so this is called on
        // every players refresh.
        if (done) { col.AddToClassList("done"); presenter.NotePlayerDone(p.ID); }
        col.Add(UITK.Avatar(p, "tb-av"));
        col.Add(TbNameRow(p, p.Name + (done ? "  \uF00C" : "")));
        if (p.Score > 0) col.Add(UITK.L("tb-slotscore", T._("{0} victories", p.Score)));
        var bans = UITK.E("tb-clanrow");
        foreach (var id in p.Bans) bans.Add(PbClanIcon(id));
        col.Add(bans);
        var picks = UITK.E("tb-clanrow");
        // Zero entries in the picks list are skipped; bans are drawn as they are.
        foreach (var id in p.Picks) if (id != 0) picks.Add(PbClanIcon(id));
        col.Add(picks);
        pbPlayersRow.Add(col);
    }

    private VisualElement PbClanIcon(int clanID)
    {
        var ic = UITK.E("tb-clanicon");
        var s = ClanSprite(GetClan(clanID), true);
        if (s != null) ic.style.backgroundImage = new StyleBackground(s);
        return ic;
    }

    private void RenderPbClans()
    {
        pbClansGrid.Clear();
        // The presenter supplies each tile's clan ID plus selected and banned state; this method
        // only draws them.
        foreach (var tile in presenter.PbClanTiles())
        {
            int clanID = tile.ClanId;
            var clan = GetClan(clanID);
            var ele = UITK.E("tb-clantile");
            var ic = UITK.E("tb-clantile-ic");
            var s = ClanSprite(clan, true);
            if (s != null) ic.style.backgroundImage = new StyleBackground(s);
            ele.Add(ic);
            // GetClan must return a clan for every tile ID, since its Name is read directly.
            ele.Add(UITK.L("tb-clantile-nm", clan.Name));
            if (tile.Selected)
            {
                ele.AddToClassList("sel");
                UITK.SetSelectionGlow(ele, true, UITK.GlowGold, 10f, 13f, 0.55f);
            }
            if (tile.Banned) ele.AddToClassList("banned");
            // A tap goes to the presenter, and a 500 ms press opens the clan popup.
            UITK.OnClick(ele, () => presenter.ClickClan(clanID));
            UITK.OnLongPress(ele, () => ShowClanPopup(clan), 500);
            pbClansGrid.Add(ele);
        }
    }

    private void RenderPbActions()
    {
        pbActionsRow.Clear();
        bool isBans = presenter.IsBansStep;
        bool myTurn = presenter.IsMyTurn;
        // Both phases keep their two buttons visible but disabled while it is not the local
        // player's turn.
        if (isBans)
        {
            pbTitleLbl.text = T._("Select up to two clans to ban");
            var ban = UITK.Btn("btn primary", T._("Ban"), presenter.Ban);
            ban.SetEnabled(myTurn);
            pbActionsRow.Add(ban);
            var skip = UITK.Btn("btn", T._("Skip"), presenter.SkipBans);
            skip.SetEnabled(myTurn);
            pbActionsRow.Add(skip);
        }
        else
        {
            // The title shows the local pick count against a cap of 8.
            pbTitleLbl.text = T._("Select clans to build your deck")
                + " (" + presenter.MyPicksCount + "/8 max)";
            var pick = UITK.Btn("btn primary", T._("Pick"), presenter.Pick);
            pick.SetEnabled(myTurn);
            pbActionsRow.Add(pick);
            var rnd = UITK.Btn("btn", T._("Random"), presenter.RandomOrFinish);
            rnd.SetEnabled(myTurn);
            pbActionsRow.Add(rnd);
        }
    }

    private void StartPbTimer()
    {
        // The previous timer is paused first, so reopening the sheet leaves only one timer
        // running.
        pbTimer?.Pause();
        pbTimer = root.schedule.Execute(PbTimerTick).Every(1000);
    }

    private void PbTimerTick()
    {
        // Ticks do nothing while the sheet is closed, though the job keeps running until
        // HidePicksAndBans pauses it.
        if (pbPanel == null || !pbPanel.ClassListContains("on")) return;
        // The presenter decides whether this second changed anything; when it did, the label is
        // redrawn and the step is checked for expiry.
        if (!presenter.PbTick()) return;
        UpdatePbTurnLabel();
        presenter.CheckStepExpired();
    }

    private void UpdatePbTurnLabel()
    {
        var tb = presenter.Battle;
        if (tb == null || pbTurnLbl == null) return;
        // Clamped so a step that has run over shows 0 seconds rather than a negative number.
        int timeLeft = Mathf.Max(0, presenter.StepTimeLeft);
        bool myTurn = presenter.IsMyTurn;
        // The turn player's name comes from the battle; when the ID matches no player the name is
        // empty.
        var turnPlayer = tb.GetPlayerInTeamBattleWithID(presenter.TurnPlayerId);
        string name = turnPlayer?.Name ?? "";
        pbTurnLbl.text = (myTurn ? T._("Your turn") : T._("{0}'s turn", name))
            + " : " + timeLeft + " " + T._("seconds left");
    }

    public void HidePicksAndBans()
    {
        pbTimer?.Pause();
        presenter.EndPicksAndBans();
        HidePanel(pbPanel);
    }

    // DECK BUILDER

    /// <summary>True when the card is in the draft deck.</summary>
    public bool IsCardInDraftDeck(Card card) => card != null && presenter.IsInDraftDeck(card.ID);

    public void ShowDeckBuilder()
    {
        if (!built) return;
        // The presenter starts the phase before the shell exists; the shell is then built so the
        // grid and labels are there when LoadDeckBuilder reports changes.
        presenter.BeginDeckBuilder();
        BuildDeckBuilderShell();
        ResetDbTimer();
        presenter.LoadDeckBuilder();
        ShowPanel(dbPanel);
        // The presenter is told the sheet is visible only after ShowPanel, then the composition
        // gets its own notice.
        presenter.SetDeckBuilderShown(true);
        FocusFirst(dbPanel);
        composition.DeckBuilderShown();
    }

    private void BuildDeckBuilderShell()
    {
        dbPanel.Clear();
        var wrap = UITK.E("tb-dbwrap");
        var top = UITK.E("tb-dbtop");
        var barBg = UITK.E("tb-dbtimer");
        dbTimerFill = UITK.E("tb-dbtimerfill");
        barBg.Add(dbTimerFill);
        top.Add(barBg);
        dbTimerLbl = UITK.L("tb-dbtimerlbl", "");
        top.Add(dbTimerLbl);
        wrap.Add(top);

        dbClanRow = UITK.E("tb-dbclans");
        // The arrows step the presenter's clan selection by minus or plus one; the DbClan change
        // then redraws the selector.
        dbClanRow.Add(UITK.Btn("tb-navbtn", "‹", () => CycleDbClan(-1)));
        var cb = UITK.E("tb-dbclanbox");
        dbClanIcon = UITK.E("tb-dbclanic");
        cb.Add(dbClanIcon);
        dbClanNameLbl = UITK.L("tb-dbclannm", "");
        cb.Add(dbClanNameLbl);
        dbClanRow.Add(cb);
        dbClanRow.Add(UITK.Btn("tb-navbtn", "›", () => CycleDbClan(+1)));
        wrap.Add(dbClanRow);

        dbFiltersRow = UITK.E("tb-dbfilters");
        var search = new TextField();
        search.AddToClassList("tb-dbsearch");
        // Every edit of the search text goes to the presenter.
        search.RegisterValueChangedCallback(e => presenter.SetSearch(e.newValue));
        dbFiltersRow.Add(search);
        dbSortLbl = UITK.Btn("chip", "", OnDbSort);
        dbFiltersRow.Add(dbSortLbl);
        dbFiltersRow.Add(UITK.Btn("chip", "\uF021", OnDbSortArrow));
        // Rarity indexes 0 to 4 follow the chip order from Common to Collector.
        dbFiltersRow.Add(DbRarityChip(T._("Common"), 0));
        dbFiltersRow.Add(DbRarityChip(T._("Uncommon"), 1));
        dbFiltersRow.Add(DbRarityChip(T._("Rare"), 2));
        dbFiltersRow.Add(DbRarityChip(T._("Legendary"), 3));
        dbFiltersRow.Add(DbRarityChip(T._("Collector"), 4));
        wrap.Add(dbFiltersRow);

        var gridScroll = UITK.SheetScroll();
        gridScroll.AddToClassList("tb-dbgridscroll");
        dbGrid = UITK.E("tb-cardgrid");
        gridScroll.Add(dbGrid);
        wrap.Add(gridScroll);
        dbGridScroll = gridScroll;

        // The 3D cards follow the scroll: (re)attach the pooled prefab onto every tile
        // that just came on screen.
        gridScroll.verticalScroller.valueChanged += _ => SyncDb3D();
        // Layout changes also resync, which covers the first layout and later resizes of the
        // scroll view.
        gridScroll.RegisterCallback<GeometryChangedEvent>(_ => SyncDb3D());

        dbDeckPanel = UITK.E("tb-dbdeck");
        var counts = UITK.E("tb-dbcounts");
        dbCardsCountLbl = UITK.L("tb-dbcount", "");
        counts.Add(dbCardsCountLbl);
        dbStarsCountLbl = UITK.L("tb-dbcount", "");
        counts.Add(dbStarsCountLbl);
        dbDeckPanel.Add(counts);
        dbDeckThumbs = UITK.E("tb-deckthumbs");
        dbDeckPanel.Add(dbDeckThumbs);
        var btns = UITK.E("tb-dbbtns");
        btns.Add(UITK.Btn("btn sm", T._("Random"), OnDbAuto));
        dbValidateBtn = UITK.Btn("btn sm primary", T._("Validate"), OnDbValidate);
        btns.Add(dbValidateBtn);
        dbSentLbl = UITK.L("tb-dbsent", "");
        btns.Add(dbSentLbl);
        dbDeckPanel.Add(btns);
        wrap.Add(dbDeckPanel);
        dbPanel.Add(wrap);

        // The return value is not needed here, because each tile checks Db3DOn when it is built.
        EnsureDb3D(wrap, gridScroll.contentViewport);
        RenderDbSortLabel();
    }

    /// <summary>
    /// Rarity filter toggle chip: carries the `off` class while its rarity is filtered out.
    /// </summary>
    private Label DbRarityChip(string label, int rarity)
    {
        var chip = UITK.L("chip tb-rar", label);
        // ToggleRarity returns the new shown state, so the chip is marked "off" when the rarity
        // has just been hidden.
        chip.RegisterCallback<ClickEvent>(_ => chip.EnableInClassList("off", !presenter.ToggleRarity(rarity)));
        UITK.MakeNavigable(chip);
        CtaSweep.Register(chip);
        // The initial style matches the presenter's current filter, so a reopened sheet keeps
        // earlier choices.
        chip.EnableInClassList("off", !presenter.RarityShown(rarity));
        return chip;
    }

    private void CycleDbClan(int dir) => presenter.CycleClan(dir);

    private void RenderDbClanSelector()
    {
        var clan = presenter.DbClan;
        // With no clan selected, the selector keeps its previous icon and name.
        if (clan == null) return;
        var s = ClanSprite(clan);
        if (s != null) dbClanIcon.style.backgroundImage = new StyleBackground(s);
        dbClanNameLbl.text = clan.Name;
    }

    private void OnDbSort()
    {
        presenter.NextSort();
        RenderDbSortLabel();
    }

    private void OnDbSortArrow()
    {
        presenter.FlipSort();
        RenderDbSortLabel();
    }

    // Name / Rarity / Power / Damages / Nb. Owned.
    private void RenderDbSortLabel()
    {
        // The names follow sort indexes 0 to 4, and the arrow glyph shows the direction.
        var names = new[] { T._("Name"), T._("Rarity"), T._("Power"), T._("Damages"), T._("Nb. Owned") };
        if (dbSortLbl != null)
            dbSortLbl.text = names[presenter.DbSortIndex] + (presenter.DbSortDesc ? " \uF063" : " \uF062");
    }

    /// <summary>
    /// The tiles of the current grid keyed by card, the 3D handlers attached to them, and a stack
    /// of inactive handlers for reuse.
    /// </summary>
    private readonly Dictionary<CardInDeck, VisualElement> dbGridTiles = new Dictionary<CardInDeck, VisualElement>();
    private readonly Dictionary<CardInDeck, CollectionCardHandlerPrefab> dbHandlers = new Dictionary<CardInDeck, CollectionCardHandlerPrefab>();
    private readonly Stack<CollectionCardHandlerPrefab> dbHandlerPool = new Stack<CollectionCardHandlerPrefab>();

    private void RenderDbGrid()
    {
        // Return the 3D handlers to the pool before the tiles go.
        ReleaseDbCards();
        dbGrid.Clear();
        dbGridTiles.Clear();
        // A null filtered list leaves the grid empty.
        if (presenter.DbFiltered == null) return;
        foreach (var c in presenter.DbFiltered)
        {
            var cell = DbCardTile(c);
            dbGridTiles[c] = cell;
            dbGrid.Add(cell);
        }
        // Re-attach once the new tiles have a layout.
        UITK.Once(dbGrid, SyncDb3D, 16);
    }

    /// <summary>
    /// Returns every attached 3D handler to the pool; runs before the grid is cleared in
    /// <see cref="RenderDbGrid"/>.
    /// </summary>
    private void ReleaseDbCards()
    {
        // Unlike ClearDb3D, this keeps the stage, its tick and the clip, since the grid is about
        // to be refilled.
        foreach (var c in new List<CardInDeck>(dbHandlers.Keys))
        {
            VisualElement slot = dbGridTiles.TryGetValue(c, out var t)
                ? t.Q(null, "tb-dbcard-thumb") : null;
            DetachDbCard(c, slot);
        }
    }

    private VisualElement DbCardTile(CardInDeck c)
    {
        var t = UITK.E("tb-dbcard");
        // A 3D tile holds an empty thumb element, and the stage later lays the pooled card over
        // it.
        if (Db3DOn)
        {
            t.AddToClassList("is3d");
            t.Add(UITK.E("tb-dbcard-thumb")); // kept as the handler's attach target
        }
        else t.Add(UITK.CardThumb(c, c.Level, "tb-dbcard-thumb")); // flat fallback: no 3D prefab available
        t.Add(UITK.L("tb-dbcard-nm", c.Name));
        // Star row, without steppers: selection in the draft is tap-the-tile.
        t.Add(UITKCards.StarRow(c, c.State, c.Level, "ic-ow-stars tb-dbcard-stars", "ic-ow-star"));
        // The selected state is applied when the tile is built; later changes are patched in place
        // by the card events.
        if (presenter.DbSelected.Contains(c))
        {
            t.AddToClassList("sel");
            UITK.SetSelectionGlow(t, true, UITK.GlowGold, 10f, 13f, 0.55f);
        }
        AttachDbCardGesture(t, c, false); // tap selects, long-press = info, pan-cancel
        UITK.MakeNavigable(t);
        // The navigation key is built from the card ID.
        UITK.SetNavKey(t, "tbdb:" + c.ID);
        return t;
    }

    /// <summary>The shared card gesture: tap toggles selection, long-press opens the
    /// card info popup, leaving the card or losing the pointer cancels both.</summary>
    private void AttachDbCardGesture(VisualElement ve, CardInDeck c, bool deckCard)
    {
        // Each element keeps its own gesture state in these captured variables.
        bool longFired = false, cancelled = false;
        IVisualElementScheduledItem lp = null;
        // Held in a one-element array so the composition shares the same storage and sees the
        // frame number the pointer handlers write.
        int[] pointerFrame = { -1 };
        ve.RegisterCallback<PointerDownEvent>(_ =>
        {
            longFired = false; cancelled = false;
            pointerFrame[0] = Time.frameCount;
            lp?.Pause();
            // After 500 ms the info popup opens, and the flag stops the following pointer-up from
            // also counting as a tap.
            lp = UITK.Once(ve, () => { longFired = true; OpenDbCardInfo(c); }, 500);
        });
        ve.RegisterCallback<PointerUpEvent>(_ =>
        {
            lp?.Pause();
            pointerFrame[0] = Time.frameCount;
            // A tap is passed to the presenter only when no long press fired and the pointer did
            // not leave or lose capture.
            if (longFired || cancelled) return;
            presenter.TapCard(c, deckCard);
        });
        ve.RegisterCallback<PointerLeaveEvent>(_ => { lp?.Pause(); cancelled = true; });
        ve.RegisterCallback<PointerCaptureOutEvent>(_ => { lp?.Pause(); cancelled = true; });
        composition.WireDraftCard(ve, c, deckCard, pointerFrame);
    }

    private void RegisterDbInfoShortcut()
    {
        // Returns early without a keyboard manager or when already registered, so repeated calls
        // do not stack bindings.
        if (!KeysAvailable || dbInfoKey != null) return;
        var evt = new UnityEngine.Events.UnityEvent();
        // The check on this skips the call when the component is already destroyed but the binding
        // still exists.
        evt.AddListener(() => { if (this != null) OpenFocusedDbCardInfo(); });
        dbInfoKey = new KeyboardActionClass(20, KeyCode.I, evt, false);
        dbInfoPadKey = new KeyboardActionClass(20, KeyCode.JoystickButton3, evt, false);
        RegisterKey(dbInfoKey);
        RegisterKey(dbInfoPadKey);
    }

    private void UnregisterDbInfoShortcut()
    {
        UnregisterKey(dbInfoKey);
        UnregisterKey(dbInfoPadKey);
        dbInfoKey = null;
        dbInfoPadKey = null;
        // The focused card is forgotten too, so a later registration starts with no focus.
        dbFocusedCard = null;
    }

    private void OpenFocusedDbCardInfo()
    {
        // Only acts while the deck builder is open and the composition has set a focused card
        // through the host.
        if (dbPanel == null || !dbPanel.ClassListContains("on") || dbFocusedCard == null) return;
        OpenDbCardInfo(dbFocusedCard);
    }

    private void OpenDbCardInfo(CardInDeck c)
    {
        // Level and state changed in the popup are applied to the draft card through the
        // presenter; the popup's own card argument is not used.
        ShowCardInfo(c, (card, level, state) => presenter.ApplyCardInfo(c, level, state));
    }

    private void RefreshDbTile(VisualElement tile, CardInDeck c)
    {
        // Level chip text tracks the picked level (surgical: just the label).
        var s = tile.Q<Label>(null, "tb-dbcard-s");
        if (s != null) s.text = c.Level.ToString() ?? "";

        // An attached 3D card is set again so it shows the card's new values.
        if (dbHandlers.TryGetValue(c, out var handler) && handler != null)
            handler.SetCard(c, true);
    }

    // The presenter's narrow shell events. Selection is one tile class (the
    // grid never rebuilds on a tap); a refresh is the surgical in-place update.
    private void OnCardSelectionChanged(CardInDeck c, bool on)
    {
        // Only cards with a tile in the current grid are restyled; the 3D handler is updated
        // either way.
        if (dbGridTiles.TryGetValue(c, out var cell))
        {
            if (on) cell.AddToClassList("sel"); else cell.RemoveFromClassList("sel");
            UITK.SetSelectionGlow(cell, on, UITK.GlowGold, 10f, 13f, 0.55f);
        }
        RefreshDbCardSelected(c, on);                  // pooled prefab's presentation
    }

    private void OnCardRefreshed(CardInDeck c)
    {
        // A refresh for a card not in the current grid is ignored.
        if (dbGridTiles.TryGetValue(c, out var cell)) RefreshDbTile(cell, c);
    }

    private void RefreshDeckPanel()
    {
        if (dbDeckThumbs == null) return;
        if (!presenter.HasBattle) return;
        // The presenter is told before the counts are read.
        presenter.NoteDecksDone();
        int count = presenter.CardsCount;
        int stars = presenter.StarsCount;
        // The card count must be exactly 8 and the stars at most 25 to avoid the "bad" class. For
        // example, 7 cards show "7/8" in bad style, and 26 stars are flagged while 25 are not.
        dbCardsCountLbl.text = count + "/8";
        dbCardsCountLbl.EnableInClassList("bad", count != 8);
        dbStarsCountLbl.text = stars + " " + T._("(Max. 25)");
        dbStarsCountLbl.EnableInClassList("bad", stars > 25);

        dbDeckThumbs.Clear();
        // Created lazily and kept; the stage is available only when a draft card prefab exists.
        if (dbDeckStage == null)
            dbDeckStage = new NewUI.Card3DStage(this, DraftCardPrefab(), DB_DECK_ISO_OFFSET,
                "TeamBattleDeck") { SizeFromSlot = true };
        bool d3 = dbDeckStage.Available;
        // The old slots are gone: reset the stage's layer before re-adding.
        if (d3) { dbDeckStage.Clear(); dbDeckStage.EnsureLayer(dbDeckThumbs, 0, "tb-deck3drt"); }
        foreach (var c in presenter.DbSelected)
        {
            var th = UITK.E(d3 ? "tb-deckthumb tb-deckthumb--3d" : "tb-deckthumb");
            if (d3)
            {
                // Bottom-anchored fill of the drawn strip — see NewUI.UITK.Card3D.DriveCellHeight.
                UITK.Card3D.DriveCellHeight(th);
                // On the 3D path each thumb gets its card through the stage from a
                // CardInCollection built from the draft card's level and state.
                dbDeckStage.Add(th, new CardInCollection(c, c.Level, c.State, 0), false, true, false, false);
            }
            else
                th.Add(UITK.CardThumb(c, c.Level, "tb-deckthumb-img"));
            // Deck thumbs pass deckCard true, so the presenter handles the tap as a deck card.
            AttachDbCardGesture(th, c, deckCard: true); // tap deselects (deck mode)
            UITK.MakeNavigable(th);
            UITK.SetNavKey(th, "tbdeck:" + c.ID);
            dbDeckThumbs.Add(th);
        }
        // The strip's tick starts only when it holds at least one card.
        if (d3 && presenter.DbSelected.Count > 0) dbDeckStage.StartTick(dbDeckThumbs);

        // Once the deck is locked, the Validate button is replaced by a label with the count of
        // sent decks out of all players.
        bool locked = presenter.DeckLocked;
        dbValidateBtn.style.display = locked ? DisplayStyle.None : DisplayStyle.Flex;
        dbValidateBtn.SetEnabled(presenter.CanValidate);
        dbSentLbl.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
        dbSentLbl.text = T._("Deck sent") + " (" + presenter.DecksSentCount
            + "/" + presenter.PlayersCount + ")";
    }

    private void OnDbAuto() => presenter.AutoDeck();

    private void ResetDbTimer()
    {
        // At least one second, so Tick's percentage never divides by zero and a finished step
        // expires quickly.
        dbTotalTime = Mathf.Max(1, presenter.StepTimeLeft);
        dbEnd = Time.realtimeSinceStartup + dbTotalTime;
        dbExpired = false;
    }

    /// <summary>Selection changed (no rebuild in the UITK grid): update tile classes
    /// and the pooled 3D prefab's own presentation in place.</summary>
    private void RefreshDbGridSelection()
    {
        // Walks every tile in the grid, so it fits changes that touch many cards at once, such as
        // an automatic deck.
        foreach (var kv in dbGridTiles)
        {
            bool sel = presenter.DbSelected.Contains(kv.Key);
            kv.Value.EnableInClassList("sel", sel);
            UITK.SetSelectionGlow(kv.Value, sel, UITK.GlowGold, 10f, 13f, 0.55f);
            RefreshDbCardSelected(kv.Key, sel);
        }
    }

    private void OnDbValidate()
    {
        if (!presenter.HasBattle) return;
        // Disabled at once against double sends; RefreshDeckPanel sets it again from CanValidate.
        dbValidateBtn.SetEnabled(false);
        presenter.Validate();
    }

    /// <summary>
    /// Ignored before Build.
    /// </summary>
    public void RefreshDeckBuilder() { if (built) RefreshDeckPanel(); }

    public void HideDeckBuilder()
    {
        presenter.EndDeckBuilder();
        // Return the 3D cards to the pool before hiding.
        ClearDb3D();
        dbDeckStage?.Clear();
        HidePanel(dbPanel);
        composition.DeckBuilderHidden();
    }

    // ----- Ticker -----

    // Runs every 200ms: sheet timers and what happens when they run out.
    private void Tick()
    {
        float now = Time.realtimeSinceStartup;
        // Runs first on every tick so the emote chip's style follows the cooldown.
        RefreshEmoteCooldown();

        if (foundPanel != null && foundPanel.ClassListContains("on") && foundFill != null)
        {
            // Bar width is the remaining share of the countdown: with 15 seconds total and 6 left
            // it is 40%.
            float left = Mathf.Max(0f, foundEnd - now);
            foundFill.style.width = Length.Percent(Mathf.Clamp01(left / foundTotal) * 100f);
            // The latch makes expiry request status once, not on every later tick.
            if (left <= 0f && !foundExpired)
            {
                foundExpired = true;
                ScheduleStatus(); // ask the server for the next step
            }
        }

        if (forfeitPanel != null && forfeitPanel.ClassListContains("on") && forfeitFill != null)
        {
            float left = Mathf.Max(0f, forfeitEnd - now);
            // Scaled against a fixed 10 seconds, matching the 10-second forfeit window in
            // ForfeitRemaining: 4 seconds left draws 40%.
            forfeitFill.style.width = Length.Percent(Mathf.Clamp01(left / 10f) * 100f);
            if (left <= 0f && !forfeitExpired)
            {
                forfeitExpired = true;
                ScheduleStatus();
            }
        }

        // Only while the server timer runs, so the "Stopping..." label stays put.
        if (presenter.MmTimerActive && mmStatusLbl != null && mmPanel != null && mmPanel.ClassListContains("on"))
        {
            // Elapsed time is computed from the current Unix time in seconds; the estimate is
            // appended only when the presenter has one.
            string eta = presenter.MmEstimatedLiteral;
            mmStatusLbl.text = T._("Searching opponents")
                + " : " + presenter.MmElapsedLiteral(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                + (eta != null ? "  (" + eta + " " + T._("estimated") + ")" : "");
        }

        if (dbPanel != null && dbPanel.ClassListContains("on") && dbTimerFill != null)
        {
            float left = Mathf.Max(0f, dbEnd - now);
            // With 60 seconds total and 11.8 left, the fill is about 20% and gets the "low" class,
            // and the label floors the time to 11.
            float pct = dbTotalTime > 0 ? Mathf.Clamp01(left / dbTotalTime) : 0f;
            dbTimerFill.style.width = Length.Percent(pct * 100f);
            dbTimerFill.EnableInClassList("low", pct <= 0.2f);
            if (dbTimerLbl != null)
                dbTimerLbl.text = Mathf.FloorToInt(left) + " " + T._("seconds left");
            if (left <= 0f && !dbExpired)
            {
                dbExpired = true;
                ScheduleStatus();
            }
        }
    }

    /// <summary>Short delayed status request — shield against a dropped
    /// server echo.</summary>
    private void ScheduleStatus()
        => UITK.Once(root, () => presenter.RequestStatus(), 2000);

    private void LoadRemote(string url, VisualElement ve, System.Action onLoaded = null)
        => UITK.LoadRemote(url, ve, onLoaded);

    /// <summary>
    /// Read side of the presenter: each member reads the team-battle, player and clan managers when
    /// it is called, and nothing is cached.
    /// </summary>
    private sealed class TeamBattleData : ITeamBattleData
    {
        private readonly TeamBattleUITKView view;

        public TeamBattleData(TeamBattleUITKView view)
        {
            this.view = view;
        }

        /// <summary>
        /// Null when the manager or the current team is missing.
        /// </summary>
        private static TeamBattle TB
        {
            get
            {
                if (TeamBattleMng.Instance == null || TeamBattleMng.Instance.CurrentTeam == null) return null;
                return TeamBattleMng.Instance.CurrentTeam.TeamBattle;
            }
        }

        /// <summary>
        /// These members do not check the managers for null; Team itself can be null when no team
        /// exists.
        /// </summary>
        public int MyId => PlayerMng.Instance.Player.ID;
        public Player Me => PlayerMng.Instance.Player;
        public Team Team => TeamBattleMng.Instance.CurrentTeam;
        public TeamBattle Battle => TB;

        public MatchmakingFacts Matchmaking()
        {
            var team = TeamBattleMng.Instance.CurrentTeam;
            var facts = new MatchmakingFacts
            {
                TeamExists = team != null,
                PlayersCount = team != null && team.Players != null ? team.Players.Count : 0,
                InMatchmaking = TeamBattleMng.Instance.IsInMatchmaking
            };
            // Without a team, only TeamExists, PlayersCount and InMatchmaking are filled; the
            // other facts keep their defaults.
            if (team == null) return facts;
            facts.EveryoneReady = team.IsEveryoneReady();
            facts.Manual = team.IsManualTeam;
            facts.Leader = team.IsPlayerLeader();
            if (team.Players != null)
            {
                foreach (var p in team.Players)
                {
                    // Set only when the local player is in the team and not ready; a local player
                    // missing from the list leaves it false.
                    if (p.ID == PlayerMng.Instance.Player.ID && !p.IsReady)
                    {
                        facts.MeNotReady = true;
                        break;
                    }
                }
            }
            return facts;
        }

        /// <summary>
        /// Step 2 counts as the bans step, and steps 2 and 3 both count as the draft.
        /// </summary>
        public bool IsBansStep => TB != null && TB.Step == 2;
        public bool IsDraftStep => TB != null && (TB.Step == 2 || TB.Step == 3);
        public int TurnPlayerId => TB == null ? 0 : TB.PlayerIDStepTurn;
        public int StepTimeLeft => TB == null ? 0 : TB.GetStepTimeLeft();

        public void AdvanceStepClock()
        {
            var tb = TB;
            // Moves the battle's step clock forward by one each time it is called; does nothing
            // without a battle.
            if (tb != null) tb.CurrentTimeStep++;
        }

        /// <summary>
        /// Unlike its neighbours, this assumes a battle is loaded.
        /// </summary>
        public List<int> BannedClans() => TB.GetBannedClans();
        /// <summary>
        /// With no battle, picks come back as an empty list but the deck as null.
        /// </summary>
        public List<int> MyPicks => TB == null ? new List<int>() : TB.GetPlayerInTeamBattle().Picks;
        public List<CardInDeck> MyDeck => TB == null ? null : TB.GetPlayerInTeamBattle().Deck;
        public int DecksSentCount => TB == null ? 0 : TB.HasDeckPlayerCount();
        public int PlayersCount => TB == null ? 0 : TB.PlayersCount();
        public int ReadyCount => TB == null ? 0 : TB.ReadyPlayersCount();

        public bool CanReadyInBattle
        {
            get
            {
                var me = TB != null ? TB.GetPlayerInTeamBattle() : null;
                // The local player can mark ready only when present in the battle and not ready
                // yet.
                return me != null && !me.IsReady;
            }
        }

        public bool CanForfeit => TB != null && TB.CanForfeit();

        public float ForfeitRemaining
        {
            get
            {
                var team = TB != null ? TB.GetPlayerTeam() : null;
                if (team == null) return 0f;
                // Seconds left in the teammate's forfeit vote: 10 seconds after the last forfeit
                // timestamp, measured on the AcuteUtils clock; e.g. forfeited at 1000, now 1004,
                // gives 6. Negative once the window has passed; ShowForfeit clamps it to 0.
                return team.TimestampLastForfeit - AcuteUtils.Timestamp + 10f;
            }
        }

        /// <summary>
        /// Requires a result with at least two teams, the same condition BuildResult uses for the
        /// scoreboard.
        /// </summary>
        public bool ResultReady
        {
            get
            {
                var tb = TB;
                return tb != null && tb.Result != null && tb.Result.Teams != null && tb.Result.Teams.Count >= 2;
            }
        }

        public IList<int> AvailableClans => TeamBattleMng.Instance.AvailableClans;
        public Clan GetClan(int id) => ClansMng.Instance.GetClan(id);
        public long Timestamp => AcuteUtils.Timestamp;

        /// <summary>
        /// The view's GameObject is passed to the handler call, and the player list goes straight
        /// to the callback.
        /// </summary>
        public void GetInvitablePlayers(Action<List<Player>> done)
            => TeamBattleHandler.GetInvitablePlayers(view.gameObject, p => done(p));

        public void GetPickableCharacters(List<int> picks, Action<List<CardInDeck>> done)
            => TeamBattleHandler.GetPickableCharacters(picks, cards => done(cards));

        public void EnsureCardData(CardInDeck c, Action done)
        {
            // Calls back right away when the card data is already loaded; otherwise after
            // LoadCardData finishes.
            if (c.IsCardDataLoaded) { done(); return; }
            c.LoadCardData(done);
        }

        public void GenerateDeck(List<int> clanIds, Action<List<CardInDeck>> done)
            => TeamBattleHandler.GenerateDeck(clanIds, cards => done(cards));
    }

    /// <summary>
    /// Write side of the presenter: server requests, sound, popups and emotes, all through the
    /// shared managers and handlers.
    /// </summary>
    private sealed class TeamBattleActions : ITeamBattleActions
    {
        public void PlaySfx(string id) => SoundMng.Instance.PlaySFX(id, 1f);
        public void PlayMusic(string id) => SoundMng.Instance.PlayMusic(id, true, true, false, 1f);
        public void StopMusic() => SoundMng.Instance.StopMusic(true);

        /// <summary>
        /// The text is formatted with the arguments only when some are given; otherwise the key is
        /// translated as is.
        /// </summary>
        public void Alert(string titleKey, string textKey, params object[] args)
            => GenericPopupView.Instance.Show(T._(titleKey),
                args != null && args.Length != 0 ? T._(textKey, args) : T._(textKey), false);

        /// <summary>
        /// The popup's confirm action calls yes; no cancel action is given.
        /// </summary>
        public void Confirm(string titleKey, string textKey, Action yes)
            => GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), () => yes(), null, false);

        public void RequestStatus()
        {
            // Requests fresh team-battle status only when the manager exists.
            if (TeamBattleMng.Instance != null) TeamBattleMng.Instance.GetTeamBattleStatus(null);
        }

        public void SetReadyInBattle(int battleId) => TeamBattleHandler.SetReadyInTeamBattle(battleId, null);
        public void Forfeit(int battleId, Action done) => TeamBattleHandler.Forfeit(battleId, done);

        /// <summary>
        /// The team is updated from the server's answer before the presenter's callback runs.
        /// </summary>
        public void SetReady(Action done)
            => TeamBattleHandler.SetReady(d =>
            {
                TeamBattleMng.Instance.UpdateTeam(d);
                done();
            });

        public void StartMatchmaking(Action done) => TeamBattleHandler.StartFindingOpponents(done);
        public void StopMatchmaking() => TeamBattleHandler.StopFindingOpponents(null);
        public void LeaveTeam() => TeamBattleHandler.DeleteOrLeaveTeam(null);
        public void InvitePlayer(Player p) => TeamBattleMng.Instance.InvitePlayerToTeam(p);
        public void InviteAI() => TeamBattleMng.Instance.InviteAIToTeam();
        public void BanClans(int battleId, List<int> ids, Action done) => TeamBattleHandler.BanClans(battleId, ids, done);
        public void PickClans(int battleId, List<int> ids, Action done) => TeamBattleHandler.PickClans(battleId, ids, done);
        public void CreateDeck(int battleId, List<CardInDeck> cards, Action done) => TeamBattleHandler.CreateDeck(battleId, cards, done);
        public void EndBattle(int battleId, Action done) => TeamBattleHandler.EndTeamBattle(battleId, done);

        public void HideBackground()
        {
            if (TeamBattleBackgroundView.Instance != null) TeamBattleBackgroundView.Instance.Hide();
        }

        /// <summary>
        /// Before a battle exists, emotes go through the matchmaking view; once a battle exists,
        /// through the picks-and-bans view. It returns null when the matching view instance is
        /// missing.
        /// </summary>
        private static TeamEmotesUI CurrentEmotesUI()
        {
            var team = TeamBattleMng.Instance != null ? TeamBattleMng.Instance.CurrentTeam : null;
            if (team == null) return null;
            if (team.TeamBattle == null)
                return TeamBattleMatchmakingView.Instance != null
                    ? TeamBattleMatchmakingView.Instance.TeamEmotesUI : null;
            return TeamBattlePicksAndBansView.Instance != null
                ? TeamBattlePicksAndBansView.Instance.TeamEmotesUI : null;
        }

        /// <summary>
        /// Both properties are false when no emote UI exists, so the chip is not greyed out but
        /// SendTbEmote still refuses to send.
        /// </summary>
        public bool EmoteOnCooldown
        {
            get
            {
                var ui = CurrentEmotesUI();
                return ui != null && ui.IsEmoteOnCooldown;
            }
        }

        public bool EmoteReady
        {
            get
            {
                var ui = CurrentEmotesUI();
                return ui != null && !ui.IsEmoteOnCooldown;
            }
        }

        /// <summary>
        /// The send is dropped when no emote UI exists for the current phase.
        /// </summary>
        public void SendEmote(EmotesConfig.EMOTE emote) => CurrentEmotesUI()?.SendTeamEmote(emote);
    }
}
