using System;
using System.Collections.Generic;
using System.Linq;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.RoomSheet;

/// <summary>
/// The Room screen: the fight mode page — mode hero, rules, per-mode sections (lessons, EFC zones and
/// bans, survivors, rankings, players), the Play action with its deck compatibility line, and the
/// "Choose a deck" list.
/// <para>
/// This class is the UI.Foundation composition root: it builds the UI.Toolkit document and
/// the platform composition, and adapts <see cref="UR.Game.Screens.RoomSheet.RoomSheetPresenter"/>
/// onto the UI. Rules, deck/room state and flow live in the presenter; access to the game's
/// Singletons/Unity services lives in the data/host adapters; screen work goes through
/// <see cref="IRoomViewComposition"/>.
/// </para>
/// </summary>
public class RoomView : MonoBehaviour
{
    // Caps for the ranking rows and the banned cards shown on the room page.
    private const int SiteListMax = 10;
    private const int SiteBannedMax = 24;

    // Layouts (legacy uGUI players list, still read by tutorial/matchmaking glue)
    [Header("Layouts (legacy uGUI players list, still read by tutorial/matchmaking glue)")]
    [SerializeField] private Transform playersInRoomLayout;

    [SerializeField] private DraggablePopup popup;
    private Action onRoomDisplayed;

    #region UI Toolkit Mode
    [Header("UI Toolkit")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private StyleSheet uiTheme;                      // ui theme style sheet

    // The presenter owns the room-sheet state; the composition owns every UI.Toolkit platform branch.
    private UR.Game.Screens.RoomSheet.RoomSheetPresenter presenter;
    private IRoomViewComposition composition;

    private VisualElement uiRoot, roomScrim, roomSheet;

    // The room sheet currently open (set in InitRoomUITK) — deck-change and hide notifications target it.
    private static RoomView activeRoomUI;

    private bool siteRoom;            // current build is the full site-wide page (not a light modal)
    private VisualElement siteCompat; // compact compatibility line re-filled on deck change

    // 3D card stage for the temporary team in the deck expansion; copies use the collection's
    // lent prefab and the stage is released on destroy.
    private NewUI.Card3DStage deckStage;
    private const float RM_ISO_OFFSET = 33000f;

    // Room-only compact deck selector row.
    private VisualElement deckPickRow;
    private VisualElement playBtn;
    private ScrollView roomScroll;       // the sheet's scroll view
    private VisualElement roomContent;   // that scroll's content container
    private Section? pendingSection;      // section to open on — set by InitOn, consumed in InitRoomUITK
    private VisualElement roomPane;      // the section pane inside the sheet
    private Section? pendingLight;        // set by InitLight — open the room as a 'Choose a deck' modal
    private VisualElement roomDecksList; // the deck list inside the sheet's panel
    private VisualElement roomDeckFilters; // the compat chip row above the list (re-rendered on toggle)

    private Section? lightSection => (Section?)presenter.LightSection;

    #endregion

    private static BattleRule ModeOf(long id) => BattleRulesMng.Instance.GetBattleRule((int)id);
    private static Sprite ModeBackground(int id) => BattleRulesMng.Instance.GetBattleRuleBackground(id);
    private static Sprite ModeLogo(int id) => BattleRulesMng.Instance.GetBattleRuleLogo(id);

    // Single home for the untyped singleton/field reads (the rest of the UI layer stays typed).
    private static TourneyMng Tourney => TourneyMng.Instance;
    private static long EfcSeasonEndTime => GameMng.Instance.ClientParameters.EfcSeasonEndTime;
    private static Player MePlayer => PlayerMng.Instance.Player;
    private static Dictionary<int, Card> CollectionCards => CardsDB.Instance != null ? CardsDB.Instance.CollectionCards : null;
    private static bool InMatchmakingQueue => MatchmakingMng.IsInQueue;
    private static GameObject LentCardPrefab() =>
        HomeScene.Instance != null && HomeScene.Instance.CollectionView != null
            ? HomeScene.Instance.CollectionView.CardPrefab3D : null;
    private static void ShowCardInfo(Card card, int level, string state) =>
        InfoCardView.Instance.ShowCardInfos(card, "#infos", level, state, false);
    private static void ShowDeckRulesPopup(string title, string body, System.Action change) =>
        GenericPopupView.Instance.Show(title, body, change, (System.Action)null, T._("Change"), T._("Close"), false);
    private static string SplitRoomDescription(string description, out List<string> tags) =>
        PlayView.SplitRoomDescription(description, out tags);
    private static string ModePunchline(int id) => PlayView.ModePunchline(id);

    private void BuildSiteRoom()
    {
        ClearDeckStage();
        roomContent.Clear();
        roomPane = null;
        deckPickRow = null;
        playBtn = null;
        siteRoom = true;
        roomSheet.AddToClassList("rm-site");

        int modeID = (int)room.IDBattleRule;
        BattleRule mode = ModeOf(modeID);
        string rulesText = SplitRoomDescription(room.Description, out var tags);

        // Hero header: mode background, logo or title, punchline and tags.
        // The logo, when a mode has one, replaces the title.
        var hero = UITK.E("rm-hero");
        Sprite hBg = ModeBackground(modeID);
        if (hBg != null)
            hero.style.backgroundImage = new StyleBackground(hBg);
        hero.Add(UITK.E("rm-hero-fade"));
        // The close button sits on the sheet, not in the scroll content, so it survives
        // roomContent.Clear(). The old one is removed first so that rebuilding the page (for
        // example via "Back to mode") does not stack a second close button.
        roomSheet.Q(null, "rm-hero-close")?.RemoveFromHierarchy();
        var close = UITK.CloseBtn(CloseRoomSheet);
        close.AddToClassList("rm-hero-close");
        roomSheet.Add(close);
        var title = UITK.E("rm-hero-txt");
        Sprite logo = ModeLogo(modeID);
        if (logo != null)
        {
            var logoImg = UITK.E("rm-hero-logo");
            logoImg.style.backgroundImage = new StyleBackground(logo);
            title.Add(logoImg);
        }
        else title.Add(UITK.L("rm-hero-title komik", mode != null ? mode.GetDisplayName() : room.Name));
        string punch = ModePunchline(modeID);
        if (!string.IsNullOrEmpty(punch))
            title.Add(UITK.L("rm-hero-punch", punch));
        if (tags.Count > 0)
        {
            var tagRow = UITK.E("rm-tags");
            foreach (string t in tags)
                tagRow.Add(UITK.L("rm-tag", t.ToUpperInvariant()));
            title.Add(tagRow);
        }
        hero.Add(title);
        roomContent.Add(hero);

        // Per-mode body.
        var body = UITK.E("rm-body");
        roomContent.Add(body);

        if (modeID != ModesConfig.TUTORIAL)
        {
            var act = UITK.E("rm-act"); // Play, compatibility line, tourney clock and EFC vote
            playBtn = UITK.E("gbtn rm-play room-play");
            playBtn.Add(UITK.ImgIcon("vs-ic", Resources.Load<Sprite>("UITK/Icon-Play")));
            playBtn.Add(UITK.L(null, T._("Play")));
            UITK.OnClick(playBtn, OnFight);
            UITK.MakeNavigable(playBtn);
            NewUI.CtaSweep.Register(playBtn);
            UITK.ApplyGoldRelief(playBtn); // gold bevel on the Play CTA
            act.Add(GatedBtn(playBtn));

            siteCompat = UITK.E("rm-compat");
            act.Add(siteCompat);

            if (modeID == ModesConfig.TOURNEY && Tourney != null)
                act.Add(TourneyClock());
            if (modeID == ModesConfig.EFC)
                act.Add(GatedBtn(UITK.Btn("btn sm rm-vote", T._("EFC vote"), presenter.OpenEfcVote)));
            body.Add(act);
        }

        // each mode shows its own feature instead of a generic player list.
        if (modeID == ModesConfig.TUTORIAL)
        {
            body.Add(SiteSection(T._("Lessons"), DojoChecklist()));
        }
        else if (modeID == ModesConfig.EFC)
        {
            body.Add(SiteRules(rulesText));
            body.Add(SiteSection(T._("Zones"), RankingBlock((ModesConfig.GetModeCodeName(ModesConfig.EFC)), true)));
            body.Add(SiteSection(T._("Banned cards right now"), EfcBannedCards()));
            body.Add(SiteSection(T._("Players in the room"), SitePlayers(false)));
        }
        else if (modeID == ModesConfig.SURVIVOR)
        {
            body.Add(SiteRules(rulesText));
            body.Add(SiteSection(T._("Survivors"), SurvivorsArena()));
            body.Add(SiteSection(T._("Longest streaks"), RankingBlock((ModesConfig.GetModeCodeName(ModesConfig.SURVIVOR)), false)));
        }
        else if (modeID == ModesConfig.TOURNEY)
        {
            body.Add(SiteRules(rulesText));
            body.Add(SiteSection(T._("Live scores"), RankingBlock((ModesConfig.GetModeCodeName(ModesConfig.TOURNEY)), false)));
            body.Add(SiteSection(T._("Players in the room"), SitePlayers(false)));
        }
        else if (modeID == ModesConfig.FREE_FIGHT || modeID == ModesConfig.GRINDHOUSE)
        {
            if (modeID == ModesConfig.GRINDHOUSE)
                body.Add(RoomLevelProgress());
            body.Add(SiteSection(T._("Players to challenge"), SitePlayers(true)));
        }
        else
        {
            body.Add(SiteRules(rulesText));
            body.Add(SiteSection(T._("Players in the room"), SitePlayers(false)));
        }

        RenderSiteCompat(); // current deck's compatibility line (also toggles Play)
        if (roomScroll != null)
            roomScroll.scrollOffset = Vector2.zero;
    }

    /// <summary>Compact "your deck is compatible / to check" line + Play gating (none for Team Draft and Rift).</summary>
    private void RenderSiteCompat()
    {
        if (siteCompat == null) return;
        siteCompat.Clear();
        // Team Draft and Rift get no compat line, and in that case the Play button's lock class is
        // not touched here.
        if (room.IDBattleRule == ModesConfig.TEAM_DRAFT || room.IDBattleRule == ModesConfig.RIFT)
            return;
        Deck cur = presenter.CurrentDeck;
        if (cur == null) return;
        var chip = UITK.L("rm-compat-t " + (isDeckCompatible ? "ok" : "bad"),
            (isDeckCompatible ? "✓  " : "⚠  ") + cur.Name + " · " + (isDeckCompatible ? T._("compatible") : T._("Deck to check")));
        if (!isDeckCompatible)
            UITK.OnClick(chip, () => ShowDeckRules(cur));
        siteCompat.Add(chip);
        // Play is marked locked while the current deck does not fit, mirroring the chip. A tap on
        // the chip shows the failing rules instead.
        if (playBtn != null) playBtn.EnableInClassList("locked", !isDeckCompatible || !RoomUnlocked());
    }

    /// <summary>Titled section box of the room page.</summary>
    private static VisualElement SiteSection(string title, VisualElement content)
    {
        var box = UITK.E("rm-sec");
        box.Add(UITK.L("rm-sec-h komik", title));
        box.Add(content);
        return box;
    }

    private static VisualElement SiteRules(string text)
    {
        if (string.IsNullOrEmpty(text))
            return UITK.E();
        var box = UITK.E("rm-rules ur-skin");
        NewUI.UrSkin.Attach(box);
        box.Add(UITK.L("rm-rules-tag komik", T._("Rules")));
        box.Add(UITK.L("rm-rules-t bd-text", text));
        return box;
    }

    private VisualElement TourneyClock()
    {
        TourneyMng ts = Tourney;
        var box = UITK.E("rm-clock");
        bool running = ts.IsTourneyRunning();
        box.Add(UITK.L("rm-clock-k", running ? T._("Ends in") : T._("Next tourney in")));
        box.Add(UITK.Countdown(() =>
        {
            TourneyMng t = Tourney;
            // A missing tourney manager reads as 0 seconds left.
            if (t == null) return 0;
            return t.IsTourneyRunning() ? t.GetCurrentTournamentPeriodInSecondsFromNow() : t.GetNextTournamentPeriodInSecondsFromNow();
        }, false, "rm-cd", null));
        return box;
    }

    /// <summary>Fill a list box with the room's players, with a Retry button when loading fails.</summary>
    private void FetchRoomPlayers(VisualElement list, Action<List<Player>> render)
    {
        list.Clear();
        list.Add(UITK.L("empty-note muted", "…"));
        presenter.LoadPlayers(players =>
        {
            // A null panel means the list was detached while the request was in flight, for
            // example after a tab switch or a close. A late result is then dropped instead of
            // filling an orphaned element.
            if (list.panel == null) return;
            list.Clear();
            render(players ?? new List<Player>());
        }, () =>
        {
            if (list.panel == null) return;
            list.Clear();
            list.Add(UITK.L("tiny t3", T._("The players in this room could not be loaded.")));
            list.Add(UITK.Btn("btn sm", T._("Retry"), () => FetchRoomPlayers(list, render)));
        });
    }

    /// <summary>Lessons checklist: the room's NPC teachers, ticked when their tutorial is done.</summary>
    private VisualElement DojoChecklist()
    {
        var list = UITK.E("rm-check");
        FetchRoomPlayers(list, players =>
        {
            // NPC teachers only, through the dojo gate.
            players = GateDojoList(players.Where(p => p.IsNPC).ToList());
            if (players.Count == 0)
            {
                list.Add(UITK.L("tiny t3", T._("No lesson available right now.")));
                return;
            }
            int done = players.Count(p => p.IsTutorialDone);
            var head = UITK.E("rm-check-head");
            head.Add(UITK.L("rm-check-n komik", done.ToString() + " / " + players.Count.ToString()));
            var notch = UITK.E("rm-check-bar");
            var fill = UITK.E("rm-check-fill");
            // For example, 3 lessons done out of 4 gives a 75% fill. An empty list never reaches
            // this point because of the early return above.
            fill.style.width = new Length(players.Count > 0 ? 100f * done / players.Count : 0f, LengthUnit.Percent);
            notch.Add(fill);
            head.Add(notch);
            list.Add(head);
            int i = 0;
            foreach (Player p in players)
            {
                var row = UITK.E("rm-ck" + (p.IsTutorialDone ? " done" : ""));
                row.Add(UITK.L("rm-ck-box fas", p.IsTutorialDone ? "\uF00C" : "")); // ✓ or empty — keeps rows aligned
                row.Add(UITK.L("rm-ck-n komik", (++i).ToString("00")));
                row.Add(UITK.L("rm-ck-t", p.Name));
                row.Add(UITK.E("rm-sp"));
                row.Add(UITK.L("rm-ck-go", (p.IsTutorialDone ? T._("Replay") : T._("Start")) + "  ›"));
                Player who = p;
                UITK.MakeNavigable(row);
                UITK.OnClick(row, () => ChallengeFromRoom(who));
                list.Add(row);
            }
        });
        return list;
    }

    /// <summary>Room players as tiles: a Fight button when challenging, a profile tap otherwise.</summary>
    private VisualElement SitePlayers(bool challenge)
    {
        var list = UITK.E("rm-players");
        FetchRoomPlayers(list, players =>
        {
            players = presenter.SitePlayers(players, challenge);
            if (players.Count == 0)
            {
                list.Add(UITK.L("tiny t3", T._("No player in this room right now.")));
                return;
            }
            foreach (Player p in players)
                list.Add(SitePlayerTile(p, challenge));
        });
        return list;
    }

    private VisualElement SitePlayerTile(Player p, bool challenge)
    {
        var row = UITK.E("rm-pl ur-skin");
        NewUI.UrSkin.Attach(row);
        var av = UITK.E("rm-pl-av");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemoteRoom(p.PictureURL, av);
        row.Add(av);
        var body = UITK.E("rm-pl-b");
        body.Add(UITK.L("rm-pl-n komik", p.Name));
        body.Add(UITK.PlayerMeta(p, "rm-pl-sub", true, true));
        row.Add(body);
        if (challenge)
        {
            row.Add(UITK.Btn("btn sm primary rm-pl-fight", "⚔  " + T._("Fight"), () => ChallengeFromRoom(p)));
        }
        else
        {
            UITK.OnClick(row, () => presenter.OpenProfile(p));
        }
        return row;
    }

    private VisualElement SurvivorsArena()
    {
        var box = UITK.E("rm-arena");
        FetchRoomPlayers(box, players =>
        {
            // The survivor count and grid cover human players only.
            players = players.Where(p => !p.IsNPC).ToList();
            var head = UITK.E("rm-arena-head");
            head.Add(UITK.L("rm-arena-n komik", players.Count.ToString()));
            head.Add(UITK.L("rm-arena-l", T._("survivors in the arena")));
            box.Add(head);
            var grid = UITK.E("rm-arena-grid");
            foreach (Player p in players)
            {
                var cell = UITK.E("rm-surv");
                var av = UITK.E("rm-surv-av");
                av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                LoadRemoteRoom(p.PictureURL, av);
                cell.Add(av);
                cell.Add(UITK.L("rm-surv-n", p.Name));
                Player who = p;
                UITK.OnClick(cell, () => presenter.OpenProfile(who));
                grid.Add(cell);
            }
            box.Add(grid);
        });
        return box;
    }

    /// <summary>Mode ranking: the top rows, plus EFC zone tiles when <paramref name="byZone"/> is set.</summary>
    private VisualElement RankingBlock(string ranking, bool byZone)
    {
        var box = UITK.E("rm-rank");
        box.Add(UITK.L("empty-note muted", "…"));
        presenter.LoadModeRanking(ranking, ranked =>
        {
            // As with the players fetch, a ranking that arrives after the box has left the panel
            // is ignored.
            if (box.panel == null) return;
            box.Clear();
            if (ranked == null)
            {
                box.Add(UITK.L("tiny t3", T._("No ranking.")));
                return;
            }
            if (byZone)
            {
                // EFC zones: player count per zone, highest zone first.
                var zones = UITK.E("rm-zones");
                // Rows are grouped by the zone derived from each score, and zone tiles are listed
                // from the highest zone key down.
                foreach (var grp in ranked.GroupBy(r => UR.Game.Screens.RoomSheet.RoomSheetPresenter.EfcZone(r.Score)).OrderByDescending(g => g.Key))
                {
                    var tile = UITK.E("rm-zone z" + grp.Key);
                    tile.Add(EfcZoneIcon(grp.Key, "rm-zone-ic"));
                    var txt = UITK.E("rm-zone-txt");
                    txt.Add(UITK.L("rm-zone-k komik", UR.Game.Screens.RoomSheet.RoomSheetPresenter.EfcZoneLabel(grp.Key)));
                    txt.Add(UITK.L("rm-zone-v", T._("{0} players", grp.Count())));
                    tile.Add(txt);
                    zones.Add(tile);
                }
                box.Add(zones);
            }
            // At most SiteListMax (10) rows are shown, in the order the ranking was delivered.
            foreach (RankedPlayer r in ranked.Take(SiteListMax))
            {
                var row = RankLineRow(r.Rank, r.Score, ((Player)r).Name, ((Player)r).PictureURL, ((Player)r).Grade, ((Player)r).LevelNumber);
                // The zone icon is inserted before the last child, which RankLineRow always makes
                // the score label.
                if (byZone)
                    row.Insert(row.childCount - 1, EfcZoneIcon(UR.Game.Screens.RoomSheet.RoomSheetPresenter.EfcZone(r.Score), "rm-zone-ic sm")); // before the row's score
                box.Add(row);
            }
        });
        return box;
    }

    private static VisualElement EfcZoneIcon(int zone, string classes)
    {
        var chip = UITK.E(classes);
        chip.pickingMode = PickingMode.Ignore;
        // The zone index is clamped into EfcZoneFloors. A negative zone uses the first entry and
        // one past the end uses the last, so an out-of-range score never throws.
        var tex = Resources.Load<Sprite>("UITK/EfcZones/zone-" + UR.Game.Screens.RoomSheet.RoomSheetPresenter.EfcZoneFloors[Mathf.Clamp(zone, 0, UR.Game.Screens.RoomSheet.RoomSheetPresenter.EfcZoneFloors.Length - 1)]);
        if (tex != null)
            chip.style.backgroundImage = new StyleBackground(tex);
        return chip;
    }

    /// <summary>EFC ban list: cards banned right now (full / this week / max evo), from the cached CardsDB
    /// flags — no request; thumbs + the standard info zoom.</summary>
    private VisualElement EfcBannedCards()
    {
        var box = UITK.E("rm-bans");
        // Without the card DB loaded the section stays empty, with no "no banned card" note.
        if (CollectionCards == null) return box;
        var banned = CollectionCards.Values
            .Where(c => c.EFCBanned || c.EFCTempBanned || c.EFCMaxEvoBanned)
            .OrderBy(c => c.EFCTempBanned ? 0 : c.EFCMaxEvoBanned ? 1 : 2).ThenBy(c => c.Name)
            .ToList();
        if (banned.Count == 0)
        {
            box.Add(UITK.L("tiny t3", T._("No banned card right now.")));
            return box;
        }
        foreach (Card card in banned.Take(SiteBannedMax))
        {
            var cell = UITK.E("rm-ban");
            cell.Add(UITK.CardThumb(card, card.LevelMax, "rm-ban-img", false));
            string tag = card.EFCBanned ? "full" : card.EFCTempBanned ? "temp" : "evo";
            cell.Add(UITK.L("rm-ban-tag " + tag, card.EFCBanned ? T._("Banned") : card.EFCTempBanned ? T._("This week") : T._("Max evo")));
            cell.Add(UITK.L("rm-ban-n", card.Name));
            Card c = card;
            UITK.OnClick(cell, () => ShowCardInfo(c, c.LevelMax, ""));
            box.Add(cell);
        }
        // With 30 banned cards, 24 thumbs are shown and the line reads "+6 more".
        if (banned.Count > SiteBannedMax)
            box.Add(UITK.L("tiny t3 rm-ban-more", T._("+{0} more", banned.Count - SiteBannedMax)));
        return box;
    }

    /// <summary>Live room state, owned by the UR.Game.Screens.RoomSheet presenter; RoomView adapts it onto the UI
    /// below. Read-only access for callers/shims.</summary>
    public RoomSheetPresenter Presenter => presenter;

    private void EnsurePresenter()
    {
        // This is idempotent: the presenter, its Changed subscription and the composition are
        // created once per RoomView and reused by every later Init.
        if (presenter != null) return;
        presenter = new RoomSheetPresenter(new RoomSheetData(this), new RoomSheetHost(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }


    private IRoomViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IRoomViewComposition>(p);

    private void OnPresenterChanged(RoomSheetChange c)
    {
        // Changes arrive as flags and several may be set at once. Each set flag repaints only its
        // own part of the sheet.
        if ((c & RoomSheetChange.Section) != 0)
        {
            foreach (var kv in roomTabChips)
                kv.Value.EnableInClassList("act", kv.Key == roomSection);
            RenderRoomPane();
        }
        if ((c & RoomSheetChange.DeckPick) != 0) RefreshDeckPickUITK();
        if ((c & RoomSheetChange.DeckFilters) != 0) RenderRoomDeckFilters();
        if ((c & RoomSheetChange.DecksList) != 0) RenderRoomDecksList();
    }

    private void InitRoomUITK(Room r)
    {
        EnsurePresenter();
        Telemetry.ScreenView("room_view", r != null ? "rule=" + r.IDBattleRule : null);
        roomDecksList = null;
        ClearDeckStage();
        roomPane = null;
        siteRoom = false;
        siteCompat = null;
        roomTabChips.Clear();
        // Pending sections are one-shot. They are read and reset before Open, so a later plain
        // Init does not reopen on a stale section or as a light modal.
        var open = pendingSection;
        pendingSection = null;
        var light = pendingLight;
        pendingLight = null;
        // lightSection and roomSection read the presenter, so everything below that uses them
        // depends on this Open having run first.
        presenter.Open(r, (RoomSection?)open, (RoomSection?)light);

        popup.Show(false);

        BattleRule mode = ModeOf(r.IDBattleRule);

        uiRoot = uiDocument.rootVisualElement;
        uiRoot.Clear();
        // Update UI Toolkit style sheet
        if (uiTheme != null)
        {
            if (!uiRoot.styleSheets.Contains(uiTheme))
                uiRoot.styleSheets.Add(uiTheme);
        }
        PlatformStyles.Add(uiRoot);
        uiRoot.AddToClassList("root");
        uiRoot.AddToClassList("topbar-root");
        uiRoot.AddToClassList("gp-root");
        composition.DecorateRoot(uiRoot);

        var sv = new ScrollView(ScrollViewMode.Vertical);
        sv.verticalScrollerVisibility = ScrollerVisibility.Hidden; sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sv.style.flexGrow = 1f; sv.style.minHeight = 0f;
        roomScroll = sv;
        roomContent = sv.contentContainer;
        roomContent.AddToClassList("sheet-content");
        // A fixed sorting order places this document above or below other UI Toolkit documents by
        // this value.
        uiDocument.sortingOrder = 113f;
        roomScrim = UITK.E("scrim"); UITK.OnClick(roomScrim, CloseRoomSheet); uiRoot.Add(roomScrim);

        roomSheet = UITK.E("sheet gp-sheet msg-sheet");
        roomSheet.Add(UITK.E("grab"));
        // Sheet head: title + close.
        var head = UITK.E("sh-head");
        var headText = UITK.E();
        headText.style.flexGrow = 1f;
        // In the light modal the title names the opened section. On the full page it names the
        // mode, falling back to the room name when the rule is unknown.
        headText.Add(UITK.L("h3", lightSection.HasValue ? LightModalTitle(mode, r) : (mode != null ? mode.GetDisplayName() : r.Name)));
        head.Add(headText);
        head.Add(UITK.CloseBtn(CloseRoomSheet));
        roomSheet.Add(head);
        UITK.EnableSheetSwipe(sv, roomSheet, CloseRoomSheet);
        if (lightSection.HasValue)
            BuildLightModalContent();
        else
            BuildRoomMainContent();
        roomSheet.Add(sv);
        // The hero close button was added before the scroll view. Bringing it to the front keeps
        // it above the content, where it can still be tapped.
        roomSheet.Q(null, "rm-hero-close")?.BringToFront();

        // The composition fits the sheet to the platform.
        composition.FitSheet(uiRoot, roomSheet);

        uiRoot.Add(roomSheet);
        roomScrim.AddToClassList("on");
        roomSheet.AddToClassList("on");
        UITK.SheetIn(roomSheet);
        sv.scrollOffset = Vector2.zero;

        // The sheet registers as the active one only after it is built. NotifyCurrentDeckChanged
        // and HideIfOpen then target the most recently opened RoomView.
        activeRoomUI = this;
        ReloadRoomDecks();
    }

    /// <summary>Deck change while this room sheet is open — reload the room's decks.</summary>
    public static void NotifyCurrentDeckChanged()
    {
        // A disabled or deactivated view is skipped, so deck-change notifications do not reach a
        // sheet that is not showing.
        if (activeRoomUI != null && activeRoomUI.isActiveAndEnabled)
            activeRoomUI.ReloadRoomDecks();
    }

    private void ReloadRoomDecks() { presenter.ReloadDecks(); }

    /// <summary>Create the 3D deck stage on first use. False -> 2D thumbnail fallback.</summary>
    private bool EnsureDeckStage()
    {
        if (deckStage == null)
        {
            GameObject prefab = LentCardPrefab();
            deckStage = new NewUI.Card3DStage(this, prefab, RM_ISO_OFFSET, "RoomDeck") { SizeFromSlot = true };
        }
        return deckStage.Available;
    }

    /// <summary>Clear the 3D stage's copies.</summary>
    private void ClearDeckStage()
    {
        deckStage?.Clear();
    }

    protected void OnDestroy()
    {
        // The stage is released only here. ClearDeckStage only empties its copies.
        deckStage?.Release(); // release the 3D stage at teardown
        presenter?.Dispose();
    }

    /// <summary>Room compatibility of a deck, as decided by the presenter.</summary>
    private bool DeckIsCompatible(Deck d) => presenter.DeckIsCompatible(d);

    /// <summary>Whether the presenter has joined the room.</summary>
    public bool HasJoinedRoom => presenter != null && presenter.Joined;

    /// <summary>Slide the room page away, then run <see cref="OnBack"/> (shared by the close X, scrim tap, and swipe).</summary>
    private void CloseRoomSheet() =>
        NewUI.UITK.CloseSheet(roomScrim, roomSheet, OnBack, 240);

    /// <summary>Close the room page if it's open.</summary>
    public static void HideIfOpen()
    {
        if (activeRoomUI != null && activeRoomUI.isActiveAndEnabled)
            activeRoomUI.CloseRoomSheet();
    }

    private ScrollView DeckListScroll => roomScroll; // the sheet's one scroll (the list now lives inside the sheet)

    /// <summary>Open on a specific room-page section.</summary>
    public void InitOn(Room r, RoomView.Section section)
    {
        pendingSection = section;
        InitRoomUITK(r);
    }

    private RoomView.Section roomSection => (RoomView.Section)presenter.Section;

    /// <summary>The room page's tab labels, in <see cref="RoomSheetPresenter.Sections"/> order.</summary>
    private string RoomTabLabel(Section s) => T._(RoomSheetPresenter.SectionKey((RoomSection)s));

    private VisualElement BuildRoomTabs()
    {
        roomTabChips.Clear();
        var sections = presenter.Sections();
        // The current section is normalized against the available sections before the chips are
        // built, so exactly one chip starts as "act".
        presenter.NormalizeSection(sections);
        var row = UITK.E("ptabs");
        foreach (Section s in sections)
        {
            Section captured = s;
            // The chip keeps the loop's own section, so each tap selects its own tab.
            var chip = UITK.Btn(s == roomSection ? "chip act" : "chip", RoomTabLabel(s), () => presenter.SelectSection((RoomSection)captured));
            roomTabChips[s] = chip;
            row.Add(chip);
        }
        return row;
    }

    /// <summary>Fill the open room page's pane for the active tab (chips just toggled 'act').</summary>
    private void RenderRoomPane()
    {
        if (roomPane == null) return;
        roomPane.Clear();
        switch (roomSection)
        {
            case Section.Decks: RenderDecksPane(roomPane); break;
            case Section.Rankings: RenderRankingsPane(roomPane); break;
            default: RenderPlayersPane(roomPane); break;
        }
    }

    /// <summary>Modal variant: open one room section as the sheet content.</summary>
    public void InitLight(Room r, Section section)
    {
        pendingLight = section;
        InitRoomUITK(r);
    }

    /// <summary>Title for the room sheet modal: 'Change deck' keeps its short legacy title; other sections show '[mode] · [tab]'.</summary>
    private string LightModalTitle(BattleRule mode, Room r)
    {
        if (lightSection == Section.Decks) return T._("Change deck");
        return (mode != null ? mode.GetDisplayName() : r.Name) + " · " + RoomTabLabel(lightSection.Value);
    }

    private void BuildLightModalContent()
    {
        ClearDeckStage();
        if (roomContent == null) return;
        roomContent.Clear();
        deckPickRow = null;
        playBtn = null;
        roomPane = null;
        switch (lightSection.Value)
        {
            case Section.Decks: RenderDecksPane(roomContent); break;
            case Section.Rankings: RenderRankingsPane(roomContent); break;
            default: RenderPlayersPane(roomContent); break;
        }
    }

    private bool RoomUnlocked() => presenter.RoomUnlocked;

    private VisualElement GatedBtn(VisualElement btn)
    {
        // A locked button gets the "locked" class and ignores picking, so its click handler never
        // fires while the room is locked.
        if (RoomUnlocked()) return btn;
        btn.AddToClassList("locked");
        btn.pickingMode = PickingMode.Ignore;
        return btn;
    }

    /// <summary>Full site-wide room page.</summary>
    private void BuildRoomMainContent()
    {
        ClearDeckStage();
        if (roomContent == null) return;
        roomContent.Clear();
        BuildSiteRoom();
    }

    /// <summary>Tourney/EFC/scheduled countdown line (null when the mode has none).</summary>
    private Label RoomTimerLabel()
    {
        bool tourney = room.IDBattleRule == ModesConfig.TOURNEY;
        bool efc = room.IDBattleRule == ModesConfig.EFC;
        bool scheduled = room.StartTime > 0 || room.EndTime > 0;
        // Modes with no tourney, no EFC and no schedule get no timer label at all (null).
        if (!tourney && !efc && !scheduled) return null;
        var lbl = UITK.L("ch-timer", "");

        bool TimerText(string prefix, string text)
        {
            if (string.IsNullOrEmpty(text)) { lbl.style.display = DisplayStyle.None; return false; }
            lbl.style.display = DisplayStyle.Flex; lbl.text = prefix + " " + text; return true;
        }

        // Countdown text: the room's schedule, the tourney period, or the EFC season.
        UITK.Countdown(lbl, () =>
        {
            // A room's own schedule takes precedence over the tourney and EFC clocks.
            if (scheduled)
            {
                if (room.IsUpcoming)
                {
                    // When the timer text comes back empty, the label is hidden and long.MaxValue
                    // is returned to the countdown.
                    if (!TimerText(T._("Opens in"), BradaRio.GetTimerTextFromSecondsLeft(room.SecondsUntilStart, false, -1, true, true))) return long.MaxValue;
                    return room.SecondsUntilStart;
                }
                long secondsLeft = room.SecondsUntilEnd;
                if (!TimerText(T._("Ends in"), BradaRio.GetTimerTextFromSecondsLeft(secondsLeft, false, -1, true, true))) return long.MaxValue;
                return secondsLeft;
            }
            if (tourney)
            {
                TourneyMng ts = Tourney;
                if (ts == null) { lbl.style.display = DisplayStyle.None; return long.MaxValue; }
                bool tourneyRunning = ts.IsTourneyRunning(); // period over => wait for the next tourney
                long tSecondsLeft = tourneyRunning ? ts.GetCurrentTournamentPeriodInSecondsFromNow() : ts.GetNextTournamentPeriodInSecondsFromNow();
                if (!TimerText(T._(tourneyRunning ? "Ends in" : "Next tourney in"), BradaRio.GetTimerTextFromSecondsLeft(tSecondsLeft, false, -1, true, true))) return long.MaxValue;
                return tSecondsLeft;
            }
            // This is the seconds left until the season end time, relative to the current
            // timestamp.
            long secondsTillEnd = EfcSeasonEndTime - AcuteUtils.Timestamp;
            if (!TimerText(T._("EFC season ends in"), BradaRio.GetTimerTextFromSecondsLeft(secondsTillEnd, false, -1, true, true))) return long.MaxValue;
            return secondsTillEnd;
        });
        return lbl;
    }

    /// <summary>Deck change: the page's own Decks section when it has one, else the 'Choose a deck' sub-view.</summary>
    private void GoToDecks()
    {
        // The Decks tab is used only when the full page has a pane and a Decks chip. Otherwise
        // deck changes go through the 'Choose a deck' sub-view.
        if (roomPane != null && roomTabChips.ContainsKey(Section.Decks))
        {
            presenter.SelectSection((RoomSection)Section.Decks);
            return;
        }
        OpenRoomDecksSheet();
    }

    /// <summary>Grindhouse path bar: current level, progress, next-level points.</summary>
    private VisualElement RoomLevelProgress()
    {
        var box = UITK.E("ch-level");
        Player p = MePlayer;
        if (p == null) return box;
        box.Add(UITK.L("ch-timer", T._("Level") + " " + BradaRio.ToDisplayedLevel(p.LevelNumber) + "  ·  " +
            BradaRio.GetCleanNumber(p.CurrentLevelPoints) + " / " + BradaRio.GetCleanNumber(p.NextLevelPoints)));
        var notch = UITK.E("bar");
        var fill = UITK.E("fill");
        // The fill is clamped to 0–100%: 250 / 1000 points gives 25%. A zero or negative
        // next-level target shows a full bar.
        fill.style.width = new Length(p.NextLevelPoints > 0 ? Mathf.Clamp01((float)p.CurrentLevelPoints / p.NextLevelPoints) * 100f : 100f, LengthUnit.Percent);
        notch.Add(fill);
        box.Add(notch);
        return box;
    }

    /// <summary>Whether the room's players can be challenged.</summary>
    private bool RoomAllowsChallenge() => presenter.AllowsChallenge;

    private void RefreshDeckPickUITK()
    {
        // On the site page the deck state appears only as the compat line. There deckPickRow is
        // null, and this branch repaints the line and the Play lock instead.
        if (siteRoom) { RenderSiteCompat(); return; } // the site page has no deck picker row
        if (deckPickRow == null) return;
        deckPickRow.Clear();
        // Team Draft has no personal deck to pick here — the draft composes a
        // different team-sized deck itself — so the whole non-interactive
        // "Team Draft" strip is hidden instead of shown as a dead row.
        if (room != null && room.IDBattleRule == ModesConfig.TEAM_DRAFT)
        {
            deckPickRow.style.display = DisplayStyle.None;
            return;
        }
        deckPickRow.style.display = DisplayStyle.Flex;
        var cur = presenter.CurrentDeck;

        // Deck plate: name + compatibility tag, then clans and counts.
        var body = UITK.E("pr-b");
        var l1 = UITK.E("pr-l1");
        l1.Add(UITK.L("pn komik pr-name", cur != null ? cur.Name : T._("My deck")));
        var tag = UITK.E("pr-tag mdp-tag " + (isDeckCompatible ? "ok" : "bad"));
        tag.Add(UITK.L("fas mdp-tag-ic", isDeckCompatible ? "\uF00C" : "\uF00D"));
        tag.Add(UITK.L(null, isDeckCompatible ? T._("compatible") : T._("incompatible")));
        if (!isDeckCompatible && cur != null)
            tag.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowDeckRules(cur); }); // tap the tag to read the format's rules
        l1.Add(tag);
        body.Add(l1);
        if (cur != null)
        {
            var l2 = UITK.E("pr-l2");
            var l2left = UITK.E("pr-l2-left");
            var clans = UITK.E("deck-clans pr-clans");
            l2left.Add(clans);
            l2.Add(l2left);
            var meta = UITK.DeckMeta(cur, clans);
            meta.AddToClassList("pr-stats");
            l2.Add(meta);
            body.Add(l2);
        }
        deckPickRow.Add(body);
        deckPickRow.Add(UITK.Btn("btn sm mdp-chg", T._("Change"), GoToDecks));

        if (playBtn != null)
            playBtn.EnableInClassList("locked", !isDeckCompatible);
    }

    /// <summary>Mode action button with a text icon.</summary>
    private VisualElement ModeActionBtn(string icon, string label, System.Action onClick) =>
        UITK.Btn("mode-abtn", icon + "  " + label, onClick);

    /// <summary>Mode action button with a sprite icon.</summary>
    private VisualElement ModeActionBtn(Sprite icon, string label, System.Action onClick)
    {
        var b = UITK.E("mode-abtn mode-abtn-fa");
        b.Add(UITK.ImgIcon("mai-img", icon));
        b.Add(UITK.L(null, label));
        UITK.OnClick(b, onClick);
        return b;
    }

    /// <summary>Sub-view inside the room page: back chip + title, host below. Null without content.</summary>
    private VisualElement ShowRoomSubView(string title, Sprite icon = null)
    {
        if (roomContent == null) return null;
        roomContent.Clear();
        ClearDeckStage();
        // Back rebuilds the whole mode page from scratch.
        var back = UITK.GoldBack(UITK.L("dm-back", "‹ " + T._("Back to mode")));
        UITK.OnClick(back, BuildRoomMainContent);
        roomContent.Add(back);
        if (icon != null)
        {
            var row = UITK.E("fa-title-row");
            row.Add(UITK.ImgIcon("img-title", icon));
            row.Add(UITK.L("h3", title));
            roomContent.Add(row);
        }
        else
            roomContent.Add(UITK.L("h3", title));
        var host = UITK.E(); // fills with the reused pane below
        roomContent.Add(host);
        if (roomScroll != null) roomScroll.scrollOffset = Vector2.zero;
        return host;
    }

    /// <summary>Players sub-view.</summary>
    private void OpenRoomPlayersSheet()
    {
        VisualElement host = ShowRoomSubView(T._("Players"));
        RenderPlayersPane(host);
    }

    private void RenderPlayersPane(VisualElement body)
    {
        body.Add(UITK.L("tiny t3", RoomAllowsChallenge() ? T._("Players currently on this mode. Fight one of them!") : T._("Players currently on this mode.")));
        var list = UITK.E();
        body.Add(list);
        PopulatePlayersList(list);
    }

    private void PopulatePlayersList(VisualElement list)
    {
        list.Clear(); list.Add(UITK.L("empty-note muted", "…"));
        presenter.LoadPlayers(players =>
        {
            if (list.panel == null) return;
            list.Clear();
            if (players == null || players.Count == 0) { list.Add(UITK.L("tiny t3", T._("No player in this room right now."))); return; }
            players = GateDojoList(players);
            foreach (Player p in players) list.Add(PlayerRow(p));
        }, () =>
        {
            if (list.panel == null) return;
            list.Clear();
            list.Add(UITK.L("tiny t3", T._("The players in this room could not be loaded.")));
            list.Add(UITK.Btn("btn sm", T._("Retry"), () => PopulatePlayersList(list)));
        });
    }

    /// <summary>Tutorial-room teachers gate, as decided by the presenter.</summary>
    private List<Player> GateDojoList(List<Player> players) => presenter.GateDojoList(players);

    private VisualElement PlayerRow(Player p)
    {
        var row = UITK.E("rank-row");
        var av = UITK.E("rv-av");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemoteRoom(p.PictureURL, av); row.Add(av);
        var col = UITK.E("rank-b"); col.style.flexGrow = 1f;
        col.Add(UITK.L("nm komik", p.Name));
        col.Add(UITK.PlayerMeta(p, "sub", true, true));
        row.Add(col);
        if (p.IsNPC && p.IsTutorialDone)
            row.Add(UITK.L("npc-done", "\uF058")); // ✓ revisit chip on a finished lesson
        if (presenter.CanChallenge(p))
            row.Add(UITK.Btn("btn sm primary", T._("Fight"), () => ChallengeFromRoom(p)));
        else if (!p.IsNPC) // real players stay visible to check
            row.Add(UITK.Btn("btn sm", T._("Profile"), () => presenter.OpenProfile(p)));
        return row;
    }

    private void ChallengeFromRoom(Player p)
    {
        presenter.Challenge(p);
    }

    /// <summary>Rankings sub-view.</summary>
    private void OpenRoomRankingsSheet()
    {
        VisualElement list = ShowRoomSubView(T._("Rankings"), UITK.CrownSprite);
        RenderRankingsPane(list);
    }

    /// <summary>Rankings pane in a supplied host (a modal pane, or the page's Rankings section). A pane gone
    /// while the fetch was in flight is left alone.</summary>
    private void RenderRankingsPane(VisualElement body)
    {
        var list = UITK.E();
        body.Add(list);
        list.Add(UITK.L("empty-note muted", "…"));
        presenter.LoadRanking(lines =>
        {
            if (list.panel == null) return;
            list.Clear();
            if (lines == null) { list.Add(UITK.L("tiny t3", T._("No ranking."))); return; }
            foreach (var r in lines)
                list.Add(RankLineRow(r.Rank, r.Score, r.Name, r.PictureURL, r.Grade, r.Level));
        });
        body.Add(UITK.L("tiny t3 rank-note", T._("Rank rewards are handed out at the end of the session.")));
    }

    private VisualElement RankLineRow(int rank, int score, string name, string pic, string grade, int level)
    {
        var row = UITK.E("rank-row");
        // Ranks 1 to 3 get the gold style.
        row.Add(UITK.L(rank <= 3 ? "pos gold komik" : "pos komik", "#" + rank));
        var av = UITK.E("rv-av"); av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        LoadRemoteRoom(pic, av); row.Add(av);
        var col = UITK.E("rank-b"); col.style.flexGrow = 1f;
        col.Add(UITK.L("nm komik", name));
        col.Add(UITK.L("sub", grade + " · " + T._("Lvl") + " " + BradaRio.ToDisplayedLevel(level)));
        row.Add(col);
        row.Add(UITK.L("rank-score komik", BradaRio.GetCleanNumber(score)));
        return row;
    }

    /// <summary>'Choose a deck' sub-view.</summary>
    private void OpenRoomDecksSheet()
    {
        VisualElement host = ShowRoomSubView(T._("Choose a deck"));
        RenderDecksPane(host);
    }

    /// <summary>Interactive deck list (select/edit/expand + compat filters), list supplied:
    /// a modal pane, or the page's Decks section.</summary>
    private void RenderDecksPane(VisualElement body)
    {
        if (!lightSection.HasValue) body.Add(UITK.L("h3", T._("Choose a deck")));
        body.Add(UITK.L("tiny t3", T._("Switch deck without going through the builder.")));
        roomDeckFilters = UITK.E("pr-filters");
        body.Add(roomDeckFilters);
        roomDecksList = UITK.E("pr-list");
        body.Add(roomDecksList);
        RenderRoomDeckFilters();
        RenderRoomDecksList();
    }

    /// <summary>Compatible-only chip (lit = persisted filter on). Called on open and on toggle only — the list re-renders use RenderRoomDecksList alone.</summary>
    private void RenderRoomDeckFilters()
    {
        if (roomDeckFilters == null) return;
        roomDeckFilters.Clear();
        // The chip's lit state mirrors the presenter's persisted compatible-only flag.
        var chip = UITK.E(presenter.CompatOnly ? "chip pr-chip act" : "chip pr-chip");
        chip.Add(UITK.L("fa chip-lbl chip-glyph", "\uF00C")); // ✓ glyph
        chip.Add(UITK.L("chip-lbl pr-chip-t", T._("Compatible only")));
        UITK.OnClick(chip, presenter.ToggleCompatOnly);
        roomDeckFilters.Add(chip);
    }

    /// <summary>Refill the deck list in place (tap handlers only repaint the list box, never the whole page).</summary>
    private void RenderRoomDecksList()
    {
        if (roomDecksList == null) return;
        var sv = DeckListScroll;
        // The list rebuild resets layout, so the scroll offset is captured before clearing. It is
        // put back further down.
        float keepScroll = sv != null ? sv.scrollOffset.y : 0f;
        roomDecksList.Clear();
        // Expanded rows re-add their 3D copies, so the stage is emptied before the list is
        // rebuilt.
        ClearDeckStage(); // the row stages below are rebuilt from scratch
        // "No deck at all" is told apart from "no deck passes the compatible-only filter".
        if (decks == null || decks.Count == 0)
        {
            roomDecksList.Add(UITK.L("tiny t3", T._("No deck yet. Build one in your collection.")));
            return;
        }
        List<Deck> shown = presenter.ShownDecks();
        if (shown.Count == 0)
        {
            roomDecksList.Add(UITK.L("tiny t3", T._("No compatible deck for this format. Build one in your collection.")));
            return;
        }
        foreach (Deck d in shown)
        {
            roomDecksList.Add(RoomDeckRow(d));
            // The expansion is inserted directly after its own row.
            if (d.ID == presenter.ExpandedDeck) roomDecksList.Add(RoomDeckExpansion(d));
        }
        // Restore the scroll position a beat later, once the rebuilt rows have laid out.
        if (sv != null && keepScroll > 0f)
        {
            // The offset is restored after about 16 ms, once the new rows have a layout. Restoring
            // it earlier could clamp against a shorter content height. Nothing is scheduled when
            // the list was at the top.
            UITK.Once(roomDecksList, () =>
            {
                // If the sheet has been closed or rebuilt in the meantime, the scroll view is
                // detached and is left alone.
                if (sv.panel == null) return;
                sv.scrollOffset = new Vector2(sv.scrollOffset.x, keepScroll);
            }, 16L);
        }
    }

    /// <summary>One deck row: name, compatibility, clans and counts; a tap toggles its expansion.</summary>
    private VisualElement RoomDeckRow(Deck d)
    {
        bool compatible = DeckIsCompatible(d);
        var row = UITK.E((d.IsCurrent ? "preset pr-row on" : "preset pr-row"));
        if (d.IsCurrent)
            NewUI.UITK.SetSelectionGlow(row, true, NewUI.UITK.GlowGold, 12f, 13f, 0.55f);
        if (d.ID == presenter.ExpandedDeck) row.AddToClassList("open");
        NewUI.UITK.SetNavKey(row, "deck:" + d.ID);

        // Same deck-plate layout as RefreshDeckPickUITK (pr-b / pr-l1 / pr-l2).
        var body = UITK.E("pr-b");
        var l1 = UITK.E("pr-l1");
        l1.Add(UITK.L("pn komik pr-name", d.Name));
        if (d.IsCurrent) l1.Add(UITK.L("pr-tag", T._("current")));
        body.Add(l1);

        var l2 = UITK.E("pr-l2");
        var l2left = UITK.E("pr-l2-left");
        var clans = UITK.E("deck-clans pr-clans");
        l2left.Add(clans);
        if (!compatible) l2left.Add(UITK.L("pr-tag pr-tag-off rm-dk-tag", T._("Incompatible")));
        l2.Add(l2left);
        var meta = UITK.DeckMeta(d, clans);
        meta.AddToClassList("pr-stats");
        l2.Add(meta);
        body.Add(l2);
        row.Add(body);

        UITK.OnClick(row, () => presenter.ToggleExpand(d.ID));
        // The Select button appears only on compatible decks that are not already current.
        if (compatible && !d.IsCurrent) row.Add(RoomDeckSelectBtn(d, "btn sm primary rm-dk-sel"));
        return row;
    }

    private VisualElement RoomDeckSelectBtn(Deck d, string classes)
    {
        var b = UITK.Btn(classes, T._("Select"), () => SelectDeckUITK(d));
        // Selection is disabled while in the matchmaking queue.
        if (InMatchmakingQueue) b.SetEnabled(false);
        // Swallow the click here: on the row <button> it would bubble and toggle the expand.
        b.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        return b;
    }

    private void ShowDeckRules(Deck d)
    {
        List<Criteria> failing = presenter.FailingCriteria(d);
        DeckFormat cf = presenter.Format;
        ShowDeckRulesPopup((cf != null && !string.IsNullOrEmpty(cf.Name)) ? cf.Name
            : T._("Incompatible deck"), DeckRulesReport.Body(failing ?? new List<Criteria>(), d), GoToDecks);
    }

    // One failing criterion: its offending cards, or its description when none are listed.
    private static string CriteriaFailureText(Criteria c, Deck d)
    {
        List<Card> cards = c.OffendingCards(d);
        // If a criterion lists no offending cards, its description is shown instead.
        if (cards.Count == 0) return c.Description;
        return T._("Excluded characters") + ": " + string.Join(", ", cards.Select(x => x.Name));
    }

    /// <summary>Inline expansion: failing criteria + the deck's temporary team (3D minis, or thumbnails), each opening the card info.</summary>
    private VisualElement RoomDeckExpansion(Deck d)
    {
        var exp = UITK.E("preset-exp");
        bool hasReasons = false;
        List<Criteria> crit = presenter.FailingCriteria(d);
        if (crit != null) foreach (Criteria c in crit)
        {
            exp.Add(UITK.L("dt-fmt-crit", "• " + CriteriaFailureText(c, d)));
            hasReasons = true;
        }
        // Generic line when the deck is incompatible without a listed criterion.
        if (!hasReasons && !DeckIsCompatible(d))
            exp.Add(UITK.L("dt-fmt-crit", "• " + T._("Your deck is not compatible with this room's format")));
        List<CardInDeck> tmp = d.TemporaryCharacters;
        if (tmp != null && tmp.Count > 0)
        {
            var stage = UITK.E(); // hosts the 3D layer under the card grid
            stage.style.position = Position.Relative;
            // If the 3D stage is not available, the cells fall back to 2D thumbnails.
            bool s3d = EnsureDeckStage();
            if (s3d) deckStage.EnsureLayer(stage, stage.childCount, "prof-sc-rt");
            var row = UITK.E("cgrid");
            UITK.CardRowsOfThree(row);
            foreach (CardInDeck cid in tmp)
            {
                // Temporary characters missing from the collection cache are skipped rather than
                // shown.
                if (!CollectionCards.ContainsKey(cid.ID)) continue;
                Card cardOfThisCid = CollectionCards[cid.ID];
                int lvl = cid.Level;
                string state = cid.State;
                var cell = UITK.E(s3d ? "cc-sc cc-sc-3d rm-dk-cell" : "cc-sc");
                NewUI.UITK.Card3D.DriveCellHeight(cell);
                if (s3d) deckStage.Add(cell, new CardInCollection(cardOfThisCid, lvl, state, 0), false, false, false, false);
                else cell.Add(UITK.CardThumb(cardOfThisCid, lvl, "card-thumb--fill", false));
                UITK.OnClick(cell, () => ShowCardInfo(cardOfThisCid, lvl, state));
                row.Add(cell);
            }
            stage.Add(row);
            exp.Add(stage);
            if (s3d) deckStage.StartTick(stage);
        }
        return exp;
    }

    private void SelectDeckUITK(Deck d)
    {
        presenter.SelectDeck(d);
    }

    // ---- avatar loader (helper GO) --------------------------------
    private void LoadRemoteRoom(string url, VisualElement ve)
    {
        if (string.IsNullOrEmpty(url)) return;
        // ImageAPI's coroutine requires an ACTIVE starter.
        if (!gameObject.activeInHierarchy)
        {
            // Avatars requested while the view is inactive are skipped and not retried.
            return;
        }
        // A hidden uGUI Image serves as the load target. Its sprite is copied onto the UI Toolkit
        // element once loading finishes.
        GameObject go = new GameObject("rvloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
        go.transform.SetParent(transform, false);
        UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>(); img.enabled = false;
        ImageAPI.LoadImage(gameObject, url, img, () =>
        {
            // The image or element may be gone by the time the load returns, so both are checked.
            if (img != null && img.sprite != null && ve != null) ve.style.backgroundImage = new StyleBackground(img.sprite);
            if (go != null) Destroy(go);
        }, true, false);
    }

    // Legacy accessors:
    public Transform PlayersInRoomLayout => playersInRoomLayout;
    /// <summary>
    /// The callback is stored only.
    /// </summary>
    public Action OnRoomDisplayed { set => onRoomDisplayed = value; }

    // Presenter state accessors.
    private Room room => presenter?.Room;
    public Room Room => room;
    private List<Deck> decks => presenter?.Decks;
    /// <summary>
    /// Without a presenter the deck reads as incompatible, and writes are dropped.
    /// </summary>
    private bool isDeckCompatible { get => presenter != null && presenter.IsDeckCompatible; set { if (presenter != null) presenter.IsDeckCompatible = value; } }
    public bool IsDeckCompatible { get => isDeckCompatible; set => isDeckCompatible = value; }

    // ---- lifecycle + taps + bridge methods ------------------------------------

    protected void OnEnable()
    {
        presenter?.OnShown();
    }

    protected void OnDisable()
    {
        presenter?.OnHidden();
    }

    public void Init(Room r)
    {
        InitRoomUITK(r);
    }

    public void OnBack()
    {
        presenter.Back();
    }

    public void OnFight()
    {
        presenter.Fight();
    }

    public void OnMoreRoomInfos()
    {
        // The page slug is the mode's display name, lowercased with spaces removed: "Two Words"
        // becomes "twowords".
        LinkURL.OpenSitePage("/game/gamemodes/?gamemode=" + ModeOf(room.IDBattleRule).GetDisplayName().ToLowerInvariant().Replace(" ", ""), false);
    }

    private readonly Dictionary<Section, Label> roomTabChips = new Dictionary<Section, Label>();

    /// <summary>Data adapter: the game's handlers, caches and singletons behind the presenter.</summary>
    private sealed class RoomSheetData : IRoomSheetData
    {
        private readonly RoomView view;
        /// <summary>
        /// This pass task's max quantity sets how many tutorials are required.
        /// </summary>
        private const int TUTORIAL_PASS_TASK_ID = 2;

        public RoomSheetData(RoomView view)
        {
            this.view = view;
        }

        public void JoinRoom(Room room, Action joined, Action<bool, string> failed)
        {
            RoomsHandler.JoinRoom(room.ID, joined, error =>
            {
                int code = error != null ? error.ErrorCode : 0;
                // Only error codes 1 and 2 count as a refusal with explanatory text. Any other
                // code, or a null error (read as code 0), is reported as a plain failure with a
                // null message.
                bool refused = code == 1 || code == 2;
                failed(refused, refused ? RoomsHandler.JoinRefusalText(error) : null);
            });
        }

        public void LeaveRoom()
        {
            RoomsHandler.LeaveRoom(null);
        }

        public void GetDecks(long formatId, Action<List<Deck>> loaded, Action none)
        {
            // Any format id of zero or below is passed on as -1.
            if (formatId > 0)
            {
                CollectionHandler.GetDecks(view.gameObject, loaded, none, formatId);
                return;
            }
            CollectionHandler.GetDecks(view.gameObject, loaded, none, -1L);
        }

        public void LoadDeckFormats(Action<List<DeckFormat>> done)
        {
            DeckFormatsCache.Load(done);
        }

        public void LoadCardData(CardInDeck card, Action done)
        {
            card.LoadCardData(done);
        }

        public void SelectDeck(Deck d, Action done)
        {
            CollectionHandler.SelectDeck(d, done);
        }

        public void GetPlayersInRoom(Action<List<Player>> loaded, Action failed)
        {
            RoomsHandler.GetPlayersInRoom(loaded, failed);
        }

        /// <summary>
        /// With no pass view instance the dojo counts as fully unlocked.
        /// </summary>
        public bool DojoFullUnlocked =>
            ClintCityPassView.Instance == null || ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.Dojo);

        public int RequiredTutorials
        {
            get
            {
                PassTask task = ClintCityPassMng.Instance != null ? ClintCityPassMng.Instance.GetTask(TUTORIAL_PASS_TASK_ID) : null;
                // This falls back to 2 required tutorials when the pass manager or the task is
                // missing, or when its max quantity is not positive.
                if (task == null || task.MaxQuantity <= 0) return 2;
                return (int)task.MaxQuantity;
            }
        }

        public bool ModeUnlocked(long battleRule)
        {
            PassFeature feature = PlayView.ModeFeatureOf(battleRule);
            // Modes with no pass feature are always unlocked. Otherwise a missing pass view means
            // locked.
            return feature == PassFeature.NONE || (ClintCityPassView.Instance != null && ClintCityPassView.Instance.IsFeatureUnlocked(feature));
        }

        public long MyPlayerId => PlayerMng.Instance.Player != null ? PlayerMng.Instance.Player.ID : 0;

        public void GetRiftRanking(Action<List<RoomRankLine>> done)
        {
            RiftMng.Instance.GetRanking(() =>
            {
                Ranking ranking = RiftMng.Instance.Ranking;
                if (ranking == null || ranking.RankingLines == null)
                {
                    done(null);
                    return;
                }
                var lines = new List<RoomRankLine>();
                foreach (RankingLine line in ranking.RankingLines)
                    lines.Add(new RoomRankLine { Rank = line.Rank, Score = line.Score, Name = line.Name, PictureURL = line.PictureURL, Grade = line.Grade, Level = line.Level });
                done(lines);
            });
        }

        public void GetModeRanking(string code, Action<List<RankedPlayer>> done)
        {
            RankingsMng.Instance.LoadRankingData(view.gameObject, code, () =>
            {
                RankingData data;
                if (RankingsMng.Instance.RankingsData == null || !RankingsMng.Instance.RankingsData.TryGetValue(code, out data)
                    || data.RankedPlayers == null || data.RankedPlayers.Count == 0)
                {
                    done(null);
                    return;
                }
                done(data.RankedPlayers);
            });
        }

        public string SecondsText(long seconds) =>
            BradaRio.GetTimerTextFromSecondsLeft(seconds, false, -1, true, true);
    }

    /// <summary>Host adapter: popups, navigation, matchmaking and sound on behalf of the presenter.</summary>
    private sealed class RoomSheetHost : IRoomSheetHost
    {
        private readonly RoomView view;

        public RoomSheetHost(RoomView view)
        {
            this.view = view;
        }

        public void Alert(string titleKey, string textKey, string arg)
        {
            GenericPopupView.Instance.Show(T._(titleKey), arg != null ? T._(textKey, arg) : T._(textKey), false);
        }

        public void AlertLiteral(string titleKey, string text)
        {
            GenericPopupView.Instance.Show(T._(titleKey), text, false);
        }

        public void HidePopup()
        {
            view.popup.Hide(false);
        }

        public void CloseSheet()
        {
            view.CloseRoomSheet();
        }

        public void PlayRift()
        {
            HomeScene.Instance.PlayView.OnRift();
        }

        public void StartMatchmaking(long battleRule)
        {
            MatchmakingMng.Instance.StartMatchmaking(battleRule);
        }

        public void PlaySfx(string name)
        {
            SoundMng.Instance.PlaySFX(name, 1f);
        }

        public void ChallengeNpc(Player p)
        {
            TrainingLoadingView.Instance.Show(false);
            MatchmakingMng.Instance.ChallengeNpc(p);
        }

        public void ChallengePlayer(Player p)
        {
            MatchmakingMng.Instance.ChallengePlayer(p);
        }

        public void ShowProfile(Player p)
        {
            ProfileUITKView.Instance.Show(p, false);
        }

        public void OpenEfcVote()
        {
            EFCVoteUITKView.Instance.Show();
        }

        public void PlayRoomMusic(bool efc)
        {
            if (efc)
            {
                SoundMng.Instance.PlayMusic("music_efcroom", true, false, false, 1f);
                return;
            }
            SoundMng.Instance.PlayMusic("music_home_*", true, true, false, 1f);
        }

        public void StopMusic()
        {
            SoundMng.Instance.StopMusic(true);
        }
    }

    public enum Section
    {
        Decks = 0,
        Players = 1,
        Rankings = 2,
    }
}
