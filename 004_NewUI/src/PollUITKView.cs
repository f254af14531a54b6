/*
 * Builds a UI Toolkit bottom sheet for a poll and redraws it whenever the presenter raises
 * Changed. Show creates the single view object on first use, builds a presenter around a Host that
 * forwards fetch, vote, refusal popups and the clock, then mounts a platform-specific composition
 * that receives this object as its IPollUITKViewCompositionHost. MountRoot must run before
 * AddScrim and AddSheet, because both add to root. Change flags then drive opening, a loader, an
 * error note or a full Render, which rebuilds the hero header, the answer rows, the vote bar and a
 * cycling clan background; Hide fades the sheet out and stops input.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using DG.Tweening;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens;

/// <summary>
/// Poll — vista UI Toolkit del sondeo.
///
/// La lógica de sondeo vive en <see cref="UR.Game.Screens.Poll.PollPresenter"/>. Este
/// fichero es PURAMENTE la vista: compone la hoja, la cabecera, las opciones y el fondo.
/// </summary>
public class PollUITKView : MonoBehaviour, IPollUITKViewCompositionHost
{
    /// <summary>
    /// Assigned only by Show, so there is at most one view, and it is reused on later calls.
    /// </summary>
    public static PollUITKView Instance;

    UIDocument document;
    VisualElement root, scrim, sheet, bg;
    ScrollView body;
    Label titleLbl;
    /// <summary>
    /// Handle of the background rotation timer; it is paused before each refill and when the sheet
    /// closes, so that only one rotation runs.
    /// </summary>
    IVisualElementScheduledItem bgCycle;

    // Cabecera heroica de la ficha.
    VisualElement heroChip;
    Label heroChipLbl, heroQuestion, heroMeta;
    /// <summary>
    /// Handle of the one-second meta refresh; FillHero pauses the old one before scheduling a new
    /// one.
    /// </summary>
    IVisualElementScheduledItem heroTick;

    // La composición del sondeo según la plataforma; el presenter notifica los cambios.
    IPollUITKViewComposition composition;
    UR.Game.Screens.Poll.PollPresenter presenter;
    /// <summary>
    /// Explicit implementations keep these mount steps off the public surface while the composition
    /// can still call them through the host interface.
    /// </summary>
    void IPollUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void IPollUITKViewCompositionHost.AddScrim() { AddScrim(); }
    void IPollUITKViewCompositionHost.AddSheet() { AddSheet(); }

    public UR.Game.Screens.Poll.PollPresenter Presenter { get { return presenter; } }
    /// <summary>
    /// Null when the presenter has no poll, so Render checks it before any other member reads it.
    /// </summary>
    Poll poll { get { return presenter.Poll; } }

    /// <summary>
    /// The first call builds everything. Every call then asks the presenter to open, and the sheet
    /// slides in only when the presenter reports the Opened flag.
    /// </summary>
    public static void Show()
    {
        if (Instance == null)
        {
            var go = new GameObject("PollUITKView");
            Instance = go.AddComponent<PollUITKView>();
            Instance.Build();
        }
        Instance.presenter.Open();
    }

    /// <summary>
    /// presenter is null if the object is destroyed before Build runs.
    /// </summary>
    void OnDestroy() { if (presenter != null) presenter.Dispose(); }

    IPollUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        return UR.Game.Screens.UiCompositions.Create<IPollUITKViewCompositionHost, IPollUITKViewComposition>(p, this);
    }

    void Build()
    {
        // The handler is subscribed before the composition mounts. It reads body, which exists
        // only once AddSheet has run, so Show calls Open only after Build.
        presenter = new UR.Game.Screens.Poll.PollPresenter(new Host());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        composition.Mount();
    }

    void OnPresenterChanged(UR.Game.Screens.Poll.PollChange c)
    {
        // Each flag is tested on its own, because one change can carry several. Order matters: if
        // Loading and Body arrive together, Render clears the loader it just added.
        if ((c & UR.Game.Screens.Poll.PollChange.Opened) != 0) Open();
        if ((c & UR.Game.Screens.Poll.PollChange.Loading) != 0) { body.Clear(); body.Add(UIMotion.ClanLoader()); }
        if ((c & UR.Game.Screens.Poll.PollChange.Error) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted",
                presenter.ErrorLiteral));
        }
        if ((c & UR.Game.Screens.Poll.PollChange.Body) != 0) Render();
    }

    void MountRoot()
    {
        // Borrows the panel settings and theme of the settings view when it exists, so both
        // documents share one panel configuration; otherwise the UIDocument keeps its defaults.
        var topbarDoc = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;
        document = gameObject.AddComponent<UIDocument>();
        if (topbarDoc != null) document.panelSettings = topbarDoc.panelSettings;
        // Draws above documents that have a lower sorting order.
        document.sortingOrder = 140f;

        root = document.rootVisualElement;
        root.Clear();
        var theme = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;
        if (theme != null && !root.styleSheets.Contains(theme)) root.styleSheets.Add(theme);
        // La plataforma (gp-platform-*) se inyecta sobre la raíz de este documento.
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.AddToClassList("poll--land");
        // While closed, the full-screen root ignores pointers so it does not block what lies
        // beneath; Open switches it to Position.
        root.pickingMode = PickingMode.Ignore;
    }

    void AddScrim()
    {
        scrim = UITK.E("scrim");
        // Tapping the dimmed backdrop closes the sheet.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    // ================= Hoja =================
    void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet msg-sheet poll-sheet");

        // Banda hero: ilustración de fondo + degradado encima.
        bg = UITK.E("poll-bg");
        bg.pickingMode = PickingMode.Ignore;
        // Crops the illustration to fill the band instead of stretching it.
        bg.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;

        var hero = UITK.E("poll-hero");
        hero.Add(bg);
        hero.Add(UITK.E("poll-hero-fade"));

        // Cabecera heroica: chip de estado + título + pregunta + meta.
        var heroTxt = UITK.E("poll-hero-txt");
        heroChip = UITK.E("poll-chip");
        heroChip.Add(UITK.E("poll-chip-dot"));
        heroChipLbl = UITK.L("poll-chip-t", "");
        heroChip.Add(heroChipLbl);
        heroTxt.Add(heroChip);
        titleLbl = UITK.L("poll-hero-title komik", T.@_("Poll"));
        heroTxt.Add(titleLbl);
        heroQuestion = UITK.L("poll-hero-q", "");
        heroTxt.Add(heroQuestion);
        heroMeta = UITK.L("poll-hero-meta", "");
        heroTxt.Add(heroMeta);
        hero.Add(heroTxt);

        // Cierre flotado en la banda.
        var close = UITK.CloseBtn(Hide);
        close.AddToClassList("poll-hero-close");
        hero.Add(close);
        sheet.Add(hero);

        // flexGrow 1 with minHeight 0 lets the scroll view take the space left under the hero and
        // shrink to fit, rather than grow with its content.
        body = UITK.SheetScroll(null);
        body.style.flexGrow = 1;
        body.style.minHeight = 0;
        sheet.Add(body);
        // El swipe-down cierra el panel como en el resto de hojas.
        UITK.EnableSheetSwipe(body, sheet, Hide);

        root.Add(sheet);
    }

    // ================= Apertura / cierre =================
    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
    }

    public void Hide()
    {
        // The state changes happen inside the close callback: the on classes, pointer picking and
        // the background rotation are cleared there, not at once.
        UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
            if (bgCycle != null) bgCycle.Pause();
        }, 240);
    }

    // ================= Render =================
    void Render()
    {
        // Rebuilds the body from scratch. The background is refilled before the null check, so it
        // is also cleared when there is no poll.
        body.Clear();
        FillBackground();
        if (poll == null)
        {
            titleLbl.text = T._("Poll");
            body.Add(UITK.L("empty-note muted", T._("No poll right now.")));
            return;
        }
        // Falls back to the localized generic title when the presenter gives none.
        titleLbl.text = presenter.TitleLiteralOrNull ?? T._("Poll");
        var pollBody = UITK.E("poll-body");
        FillHero();
        var answers = UITK.E("poll-answers poll-rows");
        foreach (var a in poll.Answers) answers.Add(RowAnswer(a));
        pollBody.Add(answers);
        // Votar es irreversible (lo repite la nota de debajo): la barra de acciones queda
        // reservada a sondeos abiertos.
        if (poll.State == "open")
        {
            var acts = UITK.E("bm-acts");
            var vote = UITK.Btn("gbtn", T._("Vote"), presenter.Vote);
            // The enabled state is read only here, so after a selection the presenter must signal
            // Body again for the button to change.
            vote.SetEnabled(presenter.CanVote);
            vote.style.flexGrow = 1;
            acts.Add(vote);
            pollBody.Add(acts);
            pollBody.Add(UITK.L("tiny t3", T._("Your vote cannot be changed.")));
        }
        body.Add(pollBody);
    }

    /// <summary>
    /// La cabecera heroica de la ficha: etiqueta de estado ("Live" mientras no hay
    /// resultados), pregunta y lectura del cuándo, repintada cada segundo.
    /// </summary>
    void FillHero()
    {
        // With results the chip reads RESULTS and loses the live class; otherwise it reads IN
        // PROGRESS and gains it.
        bool results = presenter.ShowsResults;
        heroChipLbl.text = (results ? T._("Results") : T._("In progress")).ToUpper();
        heroChip.EnableInClassList("live", !results);

        heroQuestion.text = poll.Question ?? "";
        // Hides the question line entirely when the question is null or empty, so it leaves no
        // blank gap.
        heroQuestion.style.display = string.IsNullOrEmpty(poll.Question) ? DisplayStyle.None : DisplayStyle.Flex;

        // Pausing first keeps two timers from writing heroMeta after a re-render.
        if (heroTick != null) heroTick.Pause();
        Tick();
        heroTick = heroMeta.schedule.Execute(Tick).Every(1000);

        void Tick()
        {
            long left;
            string when;
            // When returns the phase and puts the remaining seconds into left; any phase other
            // than the two named falls to the countdown branch.
            switch (presenter.When(out left))
            {
                case UR.Game.Screens.Poll.PollWhen.LevelTooLow:
                    when = T._("Reach level {0} to vote.", poll.MinLevel); break;
                case UR.Game.Screens.Poll.PollWhen.Closed:
                    when = T._("This poll is closed."); break;
                default:
                    when = T._("Ends in {0}", BradaRio.GetTimerTextFromSecondsLeft(left, false));
                    break;
            }
            // Prefixes the vote count to the phase text, joined by a spaced middle dot.
            heroMeta.text = T._("{0} votes", BradaRio.GetCleanNumber(poll.TotalVotes)) + "  ·  " + when;
        }
    }

    /// <summary>
    /// Builds a standalone status label from the poll itself instead of the presenter: a level
    /// gate, closed or over, or a live countdown.
    /// </summary>
    VisualElement StatusLine()
    {
        if (poll.State == "levelTooLow")
            return UITK.L("poll-status", T._("Reach level {0} to vote.", poll.MinLevel));
        if (poll.State == "closed" || poll.IsOver)
            return UITK.L("poll-status", T._("This poll is closed."));
        var l = UITK.L("poll-status", "");
        // Remaining time is EndTime minus the current timestamp; with EndTime 1000 and now 940,
        // left is 60 and the label shows the countdown, while at 0 or below it reads closed.
        void Tick() { var left = poll.EndTime - AcuteUtils.Timestamp; l.text = left > 0 ? T._("Ends in {0}", BradaRio.GetTimerTextFromSecondsLeft(left, false)) : T._("This poll is closed."); }
        Tick();
        l.schedule.Execute(Tick).Every(1000);
        return l;
    }

    static Card CardOf(PollAnswer a)
    {
        Card card;
        // Returns null when the answer has no character id, the card database or its collection is
        // missing, or the id is not in the collection.
        return a.CharacterId > 0 && CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null &&
               CardsDB.Instance.CollectionCards.TryGetValue(a.CharacterId, out card) ? card : null;
    }

    // ================= Opción en fila =================
    /// <summary>
    /// Una opción como fila: miniatura del personaje si hay carta, etiqueta, marca del voto
    /// propio, porcentaje y barra de reparto cuando hay resultados.
    /// </summary>
    VisualElement RowAnswer(PollAnswer a)
    {
        var row = UITK.E(AnswerClasses(a, "poll-ans"));
        var c = CardOf(a);
        // The thumbnail appears only for answers that resolve to a card, so rows without one show
        // just the text.
        if (c != null) row.Add(UITK.CardThumb(c, c.LevelMax, "card-thumb--row"));
        var body = UITK.E("poll-ans-b");
        body.style.flexGrow = 1; body.style.flexShrink = 1;
        var top = UITK.E("poll-ans-top");
        var label = UITK.L("poll-ans-l", a.Label);
        label.style.flexGrow = 1; label.style.flexShrink = 1;
        top.Add(label);
        // A font glyph marks the player's own earlier vote.
        if (a.IsMine) top.Add(UITK.L("fa poll-mine", "\uf00c"));
        // Share has a value only when results are shown, so the percentage and bar appear
        // together.
        if (a.Share.HasValue) top.Add(UITK.L("poll-ans-p komik", Percent(a.Share.Value)));
        body.Add(top);
        if (a.Share.HasValue) body.Add(ShareBar(a.Share.Value));
        row.Add(body);
        // Rows are clickable only on open polls. Select stores the id, and the on class appears on
        // the next render through AnswerClasses.
        if (poll.State == "open") UITK.OnClick(row, () => presenter.Select(a.ID));
        return row;
    }

    // ================= Opción en formato carta =================
    // La miniatura del personaje ocupa la tarjeta entera.
    VisualElement CardAnswer(PollAnswer a)
    {
        var c = CardOf(a);
        var card = UITK.E(AnswerClasses(a, "poll-card"));
        // c is used without a null check, so this layout only works for answers that resolve to a
        // card.
        card.Add(UITK.CardThumb(c, c.LevelMax, "card-thumb--fill"));
        var top = UITK.E("poll-ans-top");
        if (a.IsMine) top.Add(UITK.L("fa poll-mine", "\uf00c"));
        top.Add(UITK.L("poll-ans-l", a.Label));
        card.Add(top);
        if (a.Share.HasValue)
        {
            card.Add(UITK.L("poll-ans-p komik", Percent(a.Share.Value)));
            card.Add(ShareBar(a.Share.Value));
        }
        if (poll.State == "open") UITK.OnClick(card, () => presenter.Select(a.ID));
        return card;
    }

    string AnswerClasses(PollAnswer a, string cls)
    {
        // For example, the selected answer that is also the player's own on a closed poll yields
        // "poll-ans on mine ro".
        return cls + (a.ID == presenter.Selected ? " on" : "") + (a.IsMine ? " mine" : "") +
               (poll.State != "open" ? " ro" : "");
    }

    /// <summary>
    /// One decimal at most: 42.57 gives "42.6%", and 50 gives "50%".
    /// </summary>
    static string Percent(float share) { return share.ToString("0.#") + "%"; }

    static VisualElement ShareBar(float share)
    {
        var bar = UITK.E("poll-bar");
        var fill = UITK.E("fill");
        // Clamped so that stray values stay inside the bar: 120 fills it and -5 leaves it empty.
        fill.style.width = Length.Percent(Mathf.Clamp(share, 0, 100));
        bar.Add(fill);
        return bar;
    }

    // ================= Fondo con ilustraciones de clanes =================
    /// <summary>
    /// Ilustración de fondo: con varios clanes las ilustraciones se alternan cada seis
    /// segundos con un fundido — sale la anterior, entra la siguiente.
    /// </summary>
    void FillBackground()
    {
        if (bgCycle != null) bgCycle.Pause();
        bg.style.backgroundImage = StyleKeyword.None;
        // Returns early with no image when there is no poll, no clan ids, or no clan manager.
        if (poll == null || poll.BackgroundClanIds.Count == 0 || ClansMng.Instance == null) return;
        var sprites = new List<Sprite>();
        foreach (var id in poll.BackgroundClanIds)
        {
            var clan = ClansMng.Instance.GetClan(id);
            // Unknown clans and clans without a background are skipped, so the list can end up
            // shorter than the ids.
            if (clan == null) continue;
            var s = ClansMng.Instance.GetClanBackground(clan);
            if (s != null) sprites.Add(s);
        }
        if (sprites.Count == 0) return;
        // i is captured by the closure and shared across ticks; it indexes the sprite now on
        // screen.
        int i = 0;
        bg.style.opacity = 1f;
        bg.style.backgroundImage = new StyleBackground(sprites[0]);
        if (sprites.Count < 2) return;
        // Every six seconds it fades out over 400 ms, swaps in the next sprite and fades back in.
        // With three sprites, i goes 0, 1, 2, 0.
        bgCycle = bg.schedule.Execute(() =>
        {
            i = (i + 1) % sprites.Count;
            bg.experimental.animation.Start(1f, 0f, 400, (e, v) => e.style.opacity = v)
              .OnCompleted(() =>
              {
                  // The swap waits for the fade-out to finish, so the change is never seen at full
                  // opacity.
                  bg.style.backgroundImage = new StyleBackground(sprites[i]);
                  bg.experimental.animation.Start(0f, 1f, 400, (e, v) => e.style.opacity = v);
              });
        }).Every(6000);
    }

    /// <summary>
    /// Adapts the presenter's host interface to the polls handler, the generic popup and the game
    /// timestamp.
    /// </summary>
    sealed class Host : UR.Game.Screens.Poll.IPollHost
    {
        public void Get(System.Action<Poll> done, System.Action<string> error) { PollsHandler.Get(done, error); }
        public void Vote(int answerId, System.Action<Poll> done, System.Action<string> error) { PollsHandler.Vote(answerId, done, error); }
        public void ShowRefusal(string titleKey, string message)
        {
            // Only the title is localized here; the message is shown exactly as it is passed in.
            GenericPopupView.Instance.Show(T._(titleKey), message, false);
        }
        public long Now { get { return AcuteUtils.Timestamp; } }
    }
}
