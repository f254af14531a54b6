/*
 * Builds and drives a UI Toolkit bottom sheet for a bot event, while an AIBotPresenter created in
 * Awake holds the state and raises Changed with flags that this view turns into freshly built
 * element trees. Start waits for the UIDocument root and then mounts the platform-specific
 * composition, which calls back into MountSheet through the host interface to build the scrim,
 * sheet, header and scrolling body and set built. Show, Hide and SheetOpen do nothing useful until
 * built is set. The sheet's open state lives only in the "on" class on scrim and sheet, and the
 * root's picking mode switches between Ignore and Position to match. Two nested classes adapt
 * game-wide managers to the presenter's data and navigation interfaces.
 */
using System;
using System.Collections;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.AIBot;

/// <summary>
/// UI Toolkit view of "special events": the presenter keeps the behaviour,
/// this draws the bottom sheet.
/// </summary>
public class AIBotUITKView : MonoBehaviour, IAIBotUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so it refers to the view that woke most recently.
    /// </summary>
    public static AIBotUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    /// <summary>
    /// Optional; MountSheet adds it to the root only when it is assigned and not already in the
    /// root's list.
    /// </summary>
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root;
    private VisualElement scrim, sheet, body;
    private ScrollView scroll;
    private Label titleLbl, subLbl;
    /// <summary>
    /// Created by MountSheet as a child of this transform, with a RectTransform, without keeping
    /// world position.
    /// </summary>
    private Transform loadersParent;
    /// <summary>
    /// Set as the last step of MountSheet; Show, Hide and SheetOpen test it so they never reach
    /// elements that do not exist yet.
    /// </summary>
    private bool built;
    private AIBotPresenter presenter;

    /// <summary>
    /// Chosen for the current platform in Awake and mounted in Start.
    /// </summary>
    private IAIBotUITKViewComposition composition;

    /// <summary>
    /// Explicit interface member, so the composition can trigger the private MountSheet without the
    /// method becoming public on the view.
    /// </summary>
    void IAIBotUITKViewCompositionHost.MountSheet()
    {
        MountSheet();
    }

    public AIBotPresenter Presenter
    {
        get { return presenter; }
    }

    void Awake()
    {
        Instance = this;
        // AIBotNav receives this view so the presenter can ask whether the sheet is open and can
        // close it.
        this.presenter = new AIBotPresenter(new AIBotData(), new AIBotNav(this));
        presenter.Changed += OnPresenterChanged;

        this.composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy()
    {
        if (presenter != null) presenter.Dispose();
    }

    private IAIBotUITKViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<IAIBotUITKViewCompositionHost, IAIBotUITKViewComposition>(p, this);
    }

    /// <summary>
    /// Runs as a coroutine and waits one frame at a time until the document and its root element
    /// exist, since MountSheet reads document.rootVisualElement directly.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing first means a second mount rebuilds the sheet instead of stacking another one
        // on top.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);

        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed, the root lets pointer events through to whatever lies behind it; Open
        // switches this to Position.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        // Header row: a flexible text column with title and subtitle, followed by a close button.
        var head = UITK.E("sh-head");
        var hText = UITK.E();
        hText.style.flexGrow = 1;
        titleLbl = UITK.L("h3", "");
        subLbl = UITK.L("tiny t3", "");
        hText.Add(titleLbl);
        hText.Add(subLbl);
        head.Add(hText);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        scroll = UITK.SheetScroll();
        // Taking the leftover height with a zero minimum lets the scroll view shrink below its
        // content, which then scrolls instead of stretching the sheet.
        scroll.style.flexGrow = 1;
        scroll.style.minHeight = 0;
        body = UITK.E();
        scroll.Add(body);
        sheet.Add(scroll);
        // A swipe gesture on the scroll area closes the sheet through Hide, the same as the scrim
        // and close button.
        UITK.EnableSheetSwipe(scroll, sheet, Hide);

        root.Add(sheet);

        loadersParent = new GameObject("AIBotLoaders", typeof(RectTransform)).transform;
        loadersParent.SetParent(transform, false);
        // Set only after every element exists.
        built = true;
    }

    /// <summary>
    /// OnEnable runs after Awake, so the presenter is already created here.
    /// </summary>
    void OnEnable() { presenter.Attach(); }
    void OnDisable() { presenter.Detach(); }

    bool SheetOpen
    {
        // False before mounting; afterwards the "on" class that Open adds and FinishClose removes
        // decides.
        get { return built && sheet.ClassListContains("on"); }
    }

    /// <summary>Opens the modal; no-op if there is nothing to report.</summary>
    public void Show()
    {
        if (!built) return;
        // The presenter decides whether there is anything to show; the sheet opens only when it
        // returns true.
        if (presenter.Show()) Open();
    }

    /// <summary>
    /// The flags can combine; RankingOpened together with RankingLoaded first builds the empty
    /// frame and then fills its rows in the same call.
    /// </summary>
    void OnPresenterChanged(AIBotChange c)
    {
        if ((c & AIBotChange.Body) != 0) Render();
        if ((c & AIBotChange.RankingOpened) != 0) RenderRanking();
        if ((c & AIBotChange.RankingLoaded) != 0) RenderRankingRows();
    }

    // ── event view ─────────────────────────────────────────────────────

    void Render()
    {
        // Rebuilds the whole body from presenter.Current on every call.
        var d = presenter.Current;
        titleLbl.text = BreakingPointUITKView.Title(d);
        subLbl.text = d.Invaders != null ? BreakingPointUITKView.InvadersName(d.Invaders) : T._("Breaking point");

        body.Clear();
        // The state becomes a style class, so a "recap" state yields "bp-recap".
        var modal = UITK.E("bot-modal bp-modal bp-" + d.State);

        // A site block, when one exists, takes the place of the bot portrait.
        var site = BreakingPointUITKView.SiteBlock(d);
        if (site != null) modal.Add(site);
        else
        {
            var bot = UITK.E("bm-bot");
            BreakingPointUITKView.FillPortrait(bot, d, "ba-emoji");
            modal.Add(bot);
        }

        var inv = d.Invasion;
        var iv = d.Invaders;

        // A state not listed here adds nothing of its own, but the ranking summary and buttons
        // below are still built.
        switch (d.State)
        {
            case "countdown":
                AddInvaders(modal, iv);
                AddRules(modal, inv);
                break;

            case "invasion":
                if (inv != null)
                {
                    modal.Add(UITK.L("bm-lives", T._("{0} / {1} rewarded wins", inv.MyWins, inv.WinsPerPlayer)));
                    // A zero WinsPerPlayer gives an empty bar instead of a division by zero; 3 of
                    // 5 wins gives 0.6, a 60% fill.
                    modal.Add(Bar("bm-hp", inv.WinsPerPlayer > 0 ? (float)inv.MyWins / inv.WinsPerPlayer : 0f));
                    // Ticking receives the end time and a formatter that wraps its text in the
                    // "Ends in" sentence.
                    modal.Add(BreakingPointUITKView.Ticking("bm-deck bp-clock", s => T._("Ends in {0}", s), inv.EndsAt));
                }
                AddInvaders(modal, iv);
                AddRules(modal, inv);
                break;

            case "retreat":
                AddInvaders(modal, iv);
                modal.Add(UITK.L("bm-txt", T._("The bot is retreating.")));
                break;

            case "recap":
                AddInvaders(modal, iv);
                AddRecap(modal, d.Recap);
                break;
        }

        AddRankingSummary(modal, d.Ranking);

        // The ban notice takes precedence, so at most one of the ban note and the fight button
        // appears.
        if (presenter.BannedNotice)
        {
            var note = UITK.E("bm-acts bp-banned");
            note.Add(UITK.L("fa bp-lock-ic", "\uF023"));
            note.Add(UITK.L("bm-txt", T._("Blocked for automation in the last 6 months: no encounter with the bot.")));
            modal.Add(note);
        }
        else if (presenter.FightOffered)
        {
            var acts = UITK.E("bm-acts");
            var fight = UITK.L("gbtn", T._("Find a fight"));
            fight.style.flexGrow = 1;
            UITK.OnClick(fight, presenter.Fight);
            acts.Add(fight);
            modal.Add(acts);
        }

        var actsLast = UITK.E("bm-acts");
        // The rewards button appears only when the invasion carries at least one reward
        // description.
        if (inv != null && inv.RewardsDescription.Count > 0)
            actsLast.Add(UITK.IconBtnImg("", UITK.RewardSprite, T._("Rewards"), presenter.ShowRewards));
        var close = UITK.L("btn last", T._("Close"));
        UITK.OnClick(close, Hide);
        actsLast.Add(close);
        modal.Add(actsLast);

        body.Add(modal);
        // Resets to the top so a rebuilt body does not keep the old scroll position.
        scroll.scrollOffset = Vector2.zero;
    }

    static VisualElement Bar(string cls, float ratio)
    {
        var bar = UITK.E(cls);
        var fill = UITK.E("fill");
        // The ratio is clamped first, so 1.4 fills 100% and a negative value fills 0%.
        fill.style.width = Length.Percent(Mathf.Clamp01(ratio) * 100f);
        bar.Add(fill);
        return bar;
    }

    static void AddInvaders(VisualElement m, BPInvaders iv)
    {
        if (iv == null) return;
        // Each field is added only when non-empty; the punchline is wrapped in guillemets.
        if (!string.IsNullOrEmpty(iv.Punchline)) m.Add(UITK.L("bm-txt bp-quote", "« " + iv.Punchline + " »"));
        if (!string.IsNullOrEmpty(iv.Place)) m.Add(UITK.L("bm-deck", iv.Place));
        if (!string.IsNullOrEmpty(iv.Intro)) m.Add(UITK.L("bm-txt", iv.Intro));
    }

    static void Stat(VisualElement box, string key, string value)
    {
        var row = UITK.E("bp-stat");
        row.Add(UITK.L("bp-stat-k", key));
        row.Add(UITK.L("bp-stat-v", value));
        box.Add(row);
    }

    static void AddRules(VisualElement m, BPInvasion inv)
    {
        if (inv == null) return;
        var stats = UITK.E("bp-stats");
        Stat(stats, T._("Encounters"), RarityName(inv.Rarity));
        Stat(stats, T._("Difficulty"), DifficultyName(inv.Difficulty));
        Stat(stats, T._("Bot lives"), inv.BotLives.ToString());
        Stat(stats, T._("Your lives"), inv.PlayerLives.ToString());
        Stat(stats, T._("Rewarded wins"), inv.WinsPerPlayer.ToString());
        // Bonus and jackpot rows need both the object and a positive OneIn; OneIn 50 reads "one
        // winner in 50".
        if (inv.Bonus != null && inv.Bonus.OneIn > 0) Stat(stats, T._("Bonus chest"), T._("one winner in {0}", inv.Bonus.OneIn));
        if (inv.Jackpot != null && inv.Jackpot.OneIn > 0) Stat(stats, T._("Jackpot"), T._("one winner in {0}", inv.Jackpot.OneIn));
        m.Add(stats);
        m.Add(UITK.L("bm-txt", T._("You can't challenge the bot directly: you may meet it in {0}'s matchmaking.", BreakingPointUITKView.FreeFightName)));
    }

    // After the fights: how the event went and what is left for you.
    static void AddRecap(VisualElement m, BPRecap rc)
    {
        if (rc == null) return;
        m.Add(UITK.L("bm-lives", T._("{0} players beat the bot", rc.Winners)));
        var stats = UITK.E("bp-stats");
        Stat(stats, T._("Your wins against the bot"), rc.MyWins.ToString());
        // The jackpot count also shows without a bonus, as long as at least one jackpot was drawn.
        if (rc.HasBonus) Stat(stats, T._("Bonus chests drawn"), rc.BonusChests.ToString());
        if (rc.HasBonus || rc.Jackpots > 0) Stat(stats, T._("Jackpots drawn"), rc.Jackpots.ToString());
        m.Add(stats);

        // Only the values "jackpot" and "bonus" add a winning line; any other value adds nothing.
        if (rc.MyBonus == "jackpot") m.Add(UITK.L("bm-txt bp-win", T._("You won the jackpot!")));
        else if (rc.MyBonus == "bonus") m.Add(UITK.L("bm-txt bp-win", T._("You won the bonus chest!")));
    }

    void AddRankingSummary(VisualElement m, BPRankingSummary rk)
    {
        if (rk == null) return;

        var stats = UITK.E("bp-stats");
        // A rank of zero or less reads as not ranked; rank 4 with 120 points reads "#4 · 120 pts".
        Stat(stats, rk.IsFinal ? T._("Final ranking") : T._("Ranking"),
            rk.MyRank > 0 ? T._("#{0} · {1} pts", rk.MyRank, rk.MyPoints) : T._("Not ranked yet"));
        if (rk.HasRewards) Stat(stats, T._("Rewarded"), T._("Top {0}", rk.Top));
        m.Add(stats);

        var acts = UITK.E("bm-acts");
        var ranking = UITK.L("btn", T._("See the ranking"));
        ranking.style.flexGrow = 1;
        UITK.OnClick(ranking, presenter.OpenRanking);
        acts.Add(ranking);
        // The lambda captures this summary, so the rewards shown belong to the ranking that was
        // rendered.
        if (rk.HasRewards && rk.RewardsDescription.Count > 0) acts.Add(UITK.IconBtnImg("", UITK.RewardSprite, T._("Rewards"), () => presenter.ShowRankingRewards(rk)));
        m.Add(acts);
    }

    // ── ranking ────────────────────────────────────────────────────────

    VisualElement rankingModal;

    // Only builds the frame; the rows come in once the fetch lands.
    void RenderRanking()
    {
        body.Clear();
        rankingModal = UITK.E("bot-modal bp-modal");
        body.Add(rankingModal);
        scroll.scrollOffset = Vector2.zero;
    }

    void RenderRankingRows()
    {
        var modal = rankingModal;
        // A null panel means the frame is no longer attached, for example after Render replaced
        // the body, so rows that arrive late are dropped.
        if (modal == null || modal.panel == null) return;

        var d = presenter.Ranking;
        // Cleared so that a repeated load replaces the rows instead of adding to them.
        modal.Clear();

        // Null data and an empty list both show the same message; the back button below is added
        // either way.
        if (d == null || d.Rows.Count == 0)
        {
            modal.Add(UITK.L("bm-txt", T._("No ranking for this event.")));
        }
        else
        {
            modal.Add(UITK.L("bm-lives", d.IsFinal ? T._("Final ranking") : T._("Ranking")));
            int me = presenter.MyPlayerId;

            var list = UITK.E("bp-rank");
            foreach (var e in d.Rows)
            {
                // The current player's row gets the "me" class; with no loaded player the id is 0.
                var row = UITK.E("rank-row" + (e.PlayerId == me ? " me" : ""));
                row.Add(UITK.L("pos", e.Rank.ToString()));
                // An empty name is shown as a deleted account.
                var name = UITK.L("bp-rank-name", string.IsNullOrEmpty(e.Name) ? T._("Deleted account") : e.Name);
                name.style.flexGrow = 1;
                row.Add(name);
                row.Add(UITK.L("bp-stat-v", T._("{0} pts", e.Points)));
                list.Add(row);
            }
            modal.Add(list);

            modal.Add(UITK.L("bm-deck", d.MyRank > 0 ? T._("#{0} · {1} pts", d.MyRank, d.MyPoints) : T._("Not ranked yet")));
        }

        var acts = UITK.E("bm-acts");
        var back = UITK.L("btn last", T._("Back"));
        back.style.flexGrow = 1;
        // Going back is handed to the presenter's ShowEvent.
        UITK.OnClick(back, presenter.ShowEvent);
        acts.Add(back);
        modal.Add(acts);
    }

    // ── names ──────────────────────────────────────────────────────────

    static string RarityName(string r)
    {
        // Falls back to the raw value when the presenter has no translation key for it.
        string k = AIBotPresenter.RarityKey(r);
        return k != null ? T._(k) : r;
    }

    static string DifficultyName(string d)
    {
        string k = AIBotPresenter.DifficultyKey(d);
        return k != null ? T._(k) : d;
    }

    // ── sheet ──────────────────────────────────────────────────────────

    void Open()
    {
        // Any close already under way on the sheet is cancelled before the "on" classes go back
        // on.
        UITK.CancelClose(sheet);
        // The root takes pointer input while the sheet is open.
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // Classes and picking mode are reset only when CloseSheet invokes FinishClose.
        UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    private sealed class AIBotData : IAIBotData
    {
        /// <summary>
        /// Reads straight from the manager on every access; the Changed accessors forward
        /// subscriptions to BreakingPointMng.Changed.
        /// </summary>
        public BreakingPoint Current { get { return BreakingPointMng.Current; } }
        public event System.Action Changed { add { BreakingPointMng.Changed += value; } remove { BreakingPointMng.Changed -= value; } }

        public bool VisaLocked { get { return BreakingPointUITKView.VisaLocked; } }
        public bool AutomationBanned { get { return BreakingPointUITKView.AutomationBanned; } }

        /// <summary>
        /// Returns 0 when the player manager or its player is missing.
        /// </summary>
        public int MyPlayerId { get { return (PlayerMng.Instance != null && PlayerMng.Instance.Player != null) ? PlayerMng.Instance.Player.ID : 0; } }

        public int MyLevel { get { return PlayerMng.Instance.Player.LevelNumber; } }

        public void LoadRanking(Action<BreakingPointRanking> done)
        {
            BreakingPointMng.LoadRanking(done);
        }

        public BattleRule FreeFightRule()
        {
            // Null when no battle rules manager exists.
            return BattleRulesMng.Instance != null ? BattleRulesMng.Instance.GetBattleRule(ModesConfig.FREE_FIGHT) : null;
        }

        public Room JoinableRoom(BattleRule br)
        {
            return PlayView.JoinableRoom(br);
        }

        public void JoinRoom(Room room, Action joined, Action<bool, string> failed)
        {
            RoomsHandler.JoinRoom(room.ID, joined, delegate(Error error)
            {
                // A null error counts as code 0; codes 1 and 2 set lost and come with refusal
                // text, while every other code reports lost as false with null text.
                int code = error != null ? error.ErrorCode : 0;
                bool lost = code == 1 || code == 2;
                failed(lost, lost ? RoomsHandler.JoinRefusalText(error) : null);
            });
        }
    }

    private sealed class AIBotNav : IAIBotNav
    {
        private readonly AIBotUITKView view;

        public AIBotNav(AIBotUITKView view)
        {
            this.view = view;
        }

        /// <summary>
        /// Forwards to the view, so it is false until the sheet has been mounted.
        /// </summary>
        public bool SheetOpen { get { return view.SheetOpen; } }

        public void Hide()
        {
            view.Hide();
        }

        public void RequireVisa()
        {
            ClintCityPassView.RequireUnlocked(BreakingPointUITKView.Feature);
        }

        public bool RequireModeUnlocked(long battleRuleId)
        {
            PassFeature f = PlayView.ModeFeatureOf(battleRuleId);
            // A mode that needs no pass feature is allowed at once; otherwise RequireUnlocked's
            // result decides.
            return f == PassFeature.NONE || ClintCityPassView.RequireUnlocked(f);
        }

        public void OpenPlay()
        {
            // Does nothing when no home scene instance exists; OpenRoom follows the same rule.
            if (HomeScene.Instance != null) HomeScene.Instance.OnPlay();
        }

        public void OpenRoom(Room room)
        {
            if (HomeScene.Instance != null) HomeScene.Instance.OnRoom(room);
        }

        public void StartMatchmaking(long battleRuleId)
        {
            SoundMng.Instance.PlaySFX("button_play");
            MatchmakingMng.Instance.StartMatchmaking(battleRuleId);
        }

        public void Alert(string titleKey, string text, bool textIsKey)
        {
            // The title is always translated; the text only when the caller marks it as a key.
            GenericPopupView.Instance.Show(T._(titleKey), textIsKey ? T._(text) : text);
        }

        public void ShowPrizes(System.Collections.Generic.List<string> lines, AIBotPrizeExtra[] extras)
        {
            // Each extra is converted one for one: its note is translated with its argument, and
            // its lines and jackpot flag are copied across.
            var converted = new RewardsPreview.Extra[extras.Length];
            for (int i = 0; i < extras.Length; i++)
            {
                converted[i] = new RewardsPreview.Extra
                {
                    Note = T._(extras[i].NoteKey, extras[i].NoteArg),
                    Lines = extras[i].Lines,
                    Jackpot = extras[i].Jackpot
                };
            }
            RewardsPreview.ShowServerLines(T._("Rewards"), null, lines, null, null, converted);
        }
    }
}
