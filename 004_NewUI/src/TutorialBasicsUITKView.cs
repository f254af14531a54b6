/*
 * Runs the game-basics tutorial as a UI Toolkit sheet that redraws itself from a presenter. The
 * presenter owns the chapter, frame and demo state and raises Changed with a set of flags. Awake
 * builds the stage, the presenter and the platform composition. Start waits for the document root,
 * then the composition mounts the root and the sheet through the host calls MountRoot and
 * AddSheet. Show and Hide only forward to the presenter, and OnPresenterChanged opens or closes
 * the sheet and rebuilds the chapter or just the current frame. In the "card" chapter the board
 * shows a RenderTexture fed by the info-card 3D view, with zones and numbered pins projected onto
 * it, and leaving that chapter or closing releases the scene and the texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.TutorialBasics;


/// <summary>
/// Les bases du jeu, chapitre par chapitre : la carte, le deck, les clans, le round
/// et la partie. Chaque chapitre se déroule étape par étape, et une démo peut le
/// faire avancer toute seule.
///
/// La carte démontrée n'est pas dessinée à part : on imprime la vraie carte 3D.
/// Les pastilles pointent ses zones, projetées par le Stage.
/// </summary>
public class TutorialBasicsUITKView : MonoBehaviour, ITutorialBasicsUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so the last view to wake wins. OnDestroy clears it only while it still points
    /// at this view.
    /// </summary>
    public static TutorialBasicsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    /// <summary>
    /// These stay null until the composition has run MountRoot and AddSheet. The flag below guards
    /// every public entry that touches them.
    /// </summary>
    VisualElement root, scrim, sheet, tabsBox, board, noteBox, stepsBox, navBox;
    Label titleLbl, subLbl, leadLbl, noteLbl;
    Label playBtn;
    ScrollView scroll;
    /// <summary>
    /// Set last in AddSheet. Until then Show and Hide return without doing anything.
    /// </summary>
    bool built;

    /// <summary>
    /// Timer that calls presenter.DemoTick every four seconds while a demo runs. It is null
    /// whenever no demo is scheduled.
    /// </summary>
    IVisualElementScheduledItem demo;
    /// <summary>
    /// One row per step of the current chapter, in the same order as Steps, so a frame index
    /// addresses its row directly.
    /// </summary>
    readonly List<VisualElement> stepRows = new List<VisualElement>();

    TutorialBasicsPresenter presenter;
    ITutorialBasicsUITKViewComposition composition;
    ITutorialBasicsStage stage;

    /// <summary>
    /// Explicit implementations let the composition call the two private mount steps without making
    /// them public members of the view.
    /// </summary>
    void ITutorialBasicsUITKViewCompositionHost.MountRoot() => MountRoot();
    void ITutorialBasicsUITKViewCompositionHost.AddSheet(bool wide) => AddSheet(wide);
    public TutorialBasicsPresenter Presenter => presenter;

    /// <summary>
    /// The presenter's Changed handler is attached before any Show can happen, since Show needs
    /// Build and Build runs only from Start.
    /// </summary>
    void Awake()
    {
        Instance = this;
        stage = new TutorialBasicsStage();
        presenter = new TutorialBasicsPresenter(new TutorialBasicsHost());
        presenter.Changed += OnPresenterChanged;
        // The composition is picked from the current UI platform and gets this view as its host.
        composition = CreateComposition(UiPlatforms.Current());
    }

    ITutorialBasicsUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<ITutorialBasicsUITKViewCompositionHost, ITutorialBasicsUITKViewComposition>(p, this);

    /// <summary>
    /// Polls once per frame until the UIDocument and its root element exist, then builds a single
    /// time.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    /// <summary>
    /// The cancel action hides the sheet only while presenter.Showing is true. The value 138 is the
    /// same one MountRoot gives the document's sortingOrder.
    /// </summary>
    void OnEnable() =>
        UICancel.Register(this, () => presenter.Showing, Hide, 138);

    void OnDisable() => UICancel.Unregister(this);

    // -- Atlas de sprites (les icônes réutilisées sont chargées une seule fois) ----------

    /// <summary>
    /// On balaie les sprites de l'atlas des ui-assets et on retrouve celui qui porte ce nom.
    /// </summary>
    static Sprite Atlas(string spriteName)
    {
        // Loads every sprite under the resource path on each call and scans them for an exact name
        // match. It returns null when none matches.
        foreach (var sp in Resources.LoadAll<Sprite>("Sprite Assets/urspriteassets"))
            if (sp != null && sp.name == spriteName) return sp;
        return null;
    }
    /// <summary>
    /// Lazy cache: the field is returned once it is set, otherwise the lookup runs and is stored.
    /// Unity's overloaded null check treats a destroyed sprite as null, so a destroyed sprite is
    /// looked up again.
    /// </summary>
    static Sprite PowerSprite => s_power != null ? s_power : (s_power = Atlas("strenght_centered_icon"));
    static Sprite s_power;
    static Sprite DamageSprite => s_dmg != null ? s_dmg : (s_dmg = Atlas("damage_icon"));
    static Sprite s_dmg;
    static Sprite PillzSprite => s_pillz != null ? s_pillz : (s_pillz = Atlas("pillz"));
    static Sprite s_pillz;
    /// <summary>
    /// Unlike the atlas sprites, this one loads from its own resource path.
    /// </summary>
    static Sprite FurySprite => s_fury != null ? s_fury : (s_fury = Resources.Load<Sprite>("UITK/FuryIcon"));
    static Sprite s_fury;

    /// <summary>La couronne du grade — le sprite partagé de UITK.</summary>
    static Sprite GradeSprite => s_crown != null ? s_crown : (s_crown = UITK.CrownSprite);
    static Sprite s_crown;

    /// <summary> Les illustrations du tutoriel (UITK/Tuto).</summary>
    static Sprite AbilitySprite => s_ability != null ? s_ability : (s_ability = Resources.Load<Sprite>("UITK/Tuto/ability"));
    static Sprite s_ability;
    static Sprite BonusSprite => s_bonus != null ? s_bonus : (s_bonus = Resources.Load<Sprite>("UITK/Tuto/bonus"));
    static Sprite s_bonus;

    /// <summary>L'étoile de rareté commune, celle des assets communs du jeu.</summary>
    static Sprite StarSprite => s_star != null ? s_star : (s_star = TutorialBasicsStage.CommonStarSprite());
    static Sprite s_star;

    // -- Icônes d'écran : glyphes Font Awesome ou sprites du jeu ---------------------------

    const string FaStar = "\uF005", FaBolt = "\uF0E7", FaWand = "\uF890";
    const string FaFlag = "\uF024" /* clan */, FaDeck = "\uE4DF";
    const string FaSwords = "\uF71D", FaShuffle = "\uF074", FaHeart = "\uF004", FaUser = "\uF007";
    const string FaBullseye = "\uF140" /* But */, FaRepeat = "\uF01E" /* 4 rounds */;
    const string FaTrophy = "\uF091", FaSkull = "\uF54C" /* K.O. */, FaMedal = "\uF5A2";
    const string FaChart = "\uF080" /* Niveau */, FaBan = "\uF05E" /* inactif */;
    const string FaCheck = "\uF058" /* actif */, FaGift = "\uF06B", FaGrad = "\uF19D" /* titre */;
    const string FaPlay = "\uF04B", FaCard = "\uF2C2";

    /// <summary>Une icône d'écran : un sprite quand le jeu en a un, sinon son glyphe Font Awesome.</summary>
    struct Ico
    {
        /// <summary>
        /// The factories fill exactly one field. IcoEl checks Sp first and uses Fa only when no
        /// sprite is set.
        /// </summary>
        public string Fa;
        public Sprite Sp;
        public static Ico F(string glyph) => new Ico { Fa = glyph };
        public static Ico S(Sprite sp) => new Ico { Sp = sp };
    }

    /// <summary>
    /// Maps each tutorial icon to either game art or a glyph. For example, TutIcon.Deck gives a
    /// glyph Ico, while TutIcon.Power gives the power sprite.
    /// </summary>
    static Ico IconOf(TutIcon icon)
    {
        switch (icon)
        {
            case TutIcon.Star: return Ico.S(StarSprite);
            case TutIcon.Power: return Ico.S(PowerSprite);
            case TutIcon.Damage: return Ico.S(DamageSprite);
            case TutIcon.Ability: return Ico.S(AbilitySprite);
            case TutIcon.Bonus: return Ico.S(BonusSprite);
            case TutIcon.Pillz: return Ico.S(PillzSprite);
            case TutIcon.Fury: return Ico.S(FurySprite);
            case TutIcon.Clintz: return Ico.S(UITK.CurrencySprite(UITK.Currency.Clintz));
            case TutIcon.Grade: return Ico.S(GradeSprite);
            case TutIcon.Card: return Ico.F(FaCard);
            case TutIcon.Deck: return Ico.F(FaDeck);
            case TutIcon.Flag: return Ico.F(FaFlag);
            case TutIcon.Swords: return Ico.F(FaSwords);
            case TutIcon.Shuffle: return Ico.F(FaShuffle);
            case TutIcon.Heart: return Ico.F(FaHeart);
            case TutIcon.User: return Ico.F(FaUser);
            case TutIcon.Bullseye: return Ico.F(FaBullseye);
            case TutIcon.Repeat: return Ico.F(FaRepeat);
            case TutIcon.Trophy: return Ico.F(FaTrophy);
            case TutIcon.Skull: return Ico.F(FaSkull);
            case TutIcon.Ban: return Ico.F(FaBan);
            case TutIcon.Check: return Ico.F(FaCheck);
            default: return Ico.F(FaWand);
        }
    }

    /// <summary>
    /// Sprite icons also get "tut-icimg", so style sheets can treat images differently from glyph
    /// labels that share the same classes.
    /// </summary>
    static VisualElement IcoEl(Ico ico, string classes)
    {
        if (ico.Sp != null) return UITK.ImgIcon($"{classes} tut-icimg", ico.Sp);
        return UITK.L(classes, ico.Fa);
    }

    // -- Construction --------------------------------------------------------------------

    void Build() => composition.Mount();

    /// <summary>
    /// Clears the document root, so anything previously mounted is dropped. The theme sheet is
    /// added only once even if this runs again.
    /// </summary>
    void MountRoot()
    {
        if (document != null)
        {
            document.sortingOrder = 138f;
        }
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Ignore lets input pass through the empty root while the sheet is closed. Open switches
        // it to Position, and the close callback sets it back.
        root.pickingMode = PickingMode.Ignore;

        // A click on the scrim behind the sheet closes the tutorial.
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    /// <summary>
    /// Must run after MountRoot because it appends to root. Inside the scroll it builds, in order,
    /// the lead, the board, the note, the controls, the step list and the chapter navigation.
    /// </summary>
    void AddSheet(bool wide)
    {
        sheet = UITK.E("sheet gp-sheet tut-sheet");
        if (wide) sheet.AddToClassList("tut-wide");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        var left = UITK.E();
        left.style.flexGrow = 1;
        var titleRow = UITK.E("fa-title-row");
        titleRow.Add(UITK.L("fa-title", FaGrad));
        // Labels go through T._ for localisation, and the subtitle is filled later by
        // RenderChapter.
        titleLbl = UITK.L("h3", T._("Game basics"));
        titleRow.Add(titleLbl);
        left.Add(titleRow);
        subLbl = UITK.L("sub", "");
        left.Add(subLbl);
        head.Add(left);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        tabsBox = UITK.E("tut-tabs");
        sheet.Add(tabsBox);

        scroll = UITK.SheetScroll(null);
        // Swiping the scroll area can dismiss the sheet through Hide.
        UITK.EnableSheetSwipe(scroll, sheet, Hide);
        var c = scroll.contentContainer;
        leadLbl = UITK.L("tut-lead");
        c.Add(leadLbl);

        board = UITK.E("tut-board");
        c.Add(board);

        noteBox = UITK.E("tut-note");
        noteLbl = UITK.L("tut-note-tx");
        noteBox.Add(noteLbl);
        c.Add(noteBox);

        var ctrl = UITK.E("tut-ctrl");
        // The arrows request Frame−1 and Frame+1. Range handling is left to the presenter, and
        // RenderFrame also ignores an index outside the chapter's steps.
        ctrl.Add(UITK.Btn("btn tut-arrow", "\uF053", () => presenter.SetFrame(presenter.Frame - 1)));
        // The button's pressed look is driven by OnPresenterChanged when the Demo flag arrives,
        // not here.
        playBtn = UITK.Btn("gbtn tut-play", $"{FaPlay}  {T._("Play the demo")}", presenter.PlayDemo);
        ctrl.Add(playBtn);
        ctrl.Add(UITK.Btn("btn tut-arrow", "\uF054", () => presenter.SetFrame(presenter.Frame + 1)));
        c.Add(ctrl);

        stepsBox = UITK.E("tut-list");
        c.Add(stepsBox);

        navBox = UITK.E("tut-nav");
        c.Add(navBox);

        sheet.Add(scroll);
        root.Add(sheet);
        built = true;
    }

    /// <summary> Ouvre le tutoriel. </summary>
    public void Show()
    {
        // Called before Build has finished, Show is ignored, so no Changed event fires and the
        // sheet stays closed.
        if (!built) return;
        presenter.Show();
    }

    /// <summary>
    /// Cancels any close still pending on the sheet before marking the scrim and sheet "on". It
    /// then enables picking, slides the sheet in and scrolls back to the top.
    /// </summary>
    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        presenter.Hide();
    }

    /// <summary>
    /// Handles a flag set in a fixed order. It stops a demo that has ended, handles Closed and
    /// returns, then renders on Opened, Chapter or Frame, and finally schedules a running demo.
    /// Example: Frame|Demo with the demo running calls RenderFrame and then replaces the timer.
    /// </summary>
    void OnPresenterChanged(TutorialBasicsChange c)
    {
        // A Demo flag with no demo running stops the timer and releases the play button.
        if ((c & TutorialBasicsChange.Demo) != 0 && !presenter.DemoRunning)
        {
            demo?.Pause();
            demo = null;
            UITK.SetGoldPressed(playBtn, false);
        }

        if ((c & TutorialBasicsChange.Closed) != 0)
        {
            // The 3D scene is released at once. The classes and picking mode reset only in the
            // close animation's completion callback.
            End3D();
            UITK.CloseSheet(scrim, sheet, () => {
                scrim.RemoveFromClassList("on");
                sheet.RemoveFromClassList("on");
                root.pickingMode = PickingMode.Ignore;
            });
            return;
        }

        // True when the presenter reports it has just opened. This branch runs a full render
        // before the sheet slides in.
        bool wasClosed = (c & TutorialBasicsChange.Opened) != 0;
        if (wasClosed)
        {
            // Resolved before rendering so that BoardCard's Begin3D can already see the sample
            // card.
            ResolveSampleCard();
            RenderChapter();
            Open();
        }
        else
        {
            // Chapter takes precedence over Frame because RenderChapter ends with RenderFrame
            // itself.
            if ((c & TutorialBasicsChange.Chapter) != 0)
            {
                RenderChapter();
                scroll.scrollOffset = Vector2.zero;
            }
            else if ((c & TutorialBasicsChange.Frame) != 0)
            {
                RenderFrame();
            }
        }

        // The previous timer is paused first so only one demo timer exists. The first tick comes
        // after 4000 ms and then every 4000 ms.
        if ((c & TutorialBasicsChange.Demo) != 0 && presenter.DemoRunning)
        {
            demo?.Pause();
            UITK.SetGoldPressed(playBtn, true);
            demo = sheet.schedule.Execute(() => presenter.DemoTick()).Every(4000).StartingIn(4000);
        }
    }

    /// <summary>
    /// Rebuilds everything that depends on the chapter, then draws its current frame.
    /// </summary>
    void RenderChapter()
    {
        var ch = presenter.Current;
        var all = presenter.Chapters;
        // The chapter index is zero-based, so index 1 of 5 chapters reads "Chapter 2 / 5".
        subLbl.text = T._("Chapter {0} / {1}", presenter.Chapter + 1, all.Count) + " · " + T._("for new players");

        // -- onglets : un comprimé par titre, l'actif en or --------------------
        tabsBox.Clear();
        for (int i = 0; i < all.Count; i++)
        {
            // Each closure copies the loop index, because a C# for-loop variable is shared across
            // iterations and would otherwise be read at its final value.
            int idx = i;
            var chip = UITK.E("chip" + (i == presenter.Chapter ? " act" : ""));
            chip.Add(IcoEl(IconOf(all[i].TabIcon), "chip-lbl chip-glyph"));
            chip.Add(UITK.L("chip-lbl", T._(all[i].Tab)));
            UITK.OnClick(chip, () => presenter.SetChapter(idx));
            tabsBox.Add(chip);
        }

        leadLbl.text = T._(ch.Lead);

        // -- étapes -------------------------------------------------------------
        stepsBox.Clear();
        // Cleared together with stepsBox so row indices keep matching Steps and frame numbers.
        stepRows.Clear();
        for (int i = 0; i < ch.Steps.Length; i++)
        {
            int idx = i;
            var st = ch.Steps[i];
            var row = UITK.E("tut-step");
            row.Add(UITK.L("tut-sn", (i + 1).ToString()));
            // L'icône porte la nature de l'étape, le titre porte le sens.
            row.Add(IcoEl(IconOf(st.Icon), "tut-si"));
            var body = UITK.E("tut-sb");
            body.Add(UITK.L("tut-st komik", T._(st.Title)));
            body.Add(UITK.L("tut-sd", T._(st.Desc)));
            row.Add(body);
            UITK.OnClick(row, () => presenter.SetFrame(idx));
            stepsBox.Add(row);
            stepRows.Add(row);
        }

        // -- navigation : entre « retour » et l'action du chapitre --------------
        navBox.Clear();
        // Without a previous chapter, a spacer takes the button's place.
        if (presenter.HasPrevChapter)
            navBox.Add(UITK.Btn("btn tut-prev", "\uF053", presenter.PrevChapter));
        else
            navBox.Add(UITK.E("tut-sp")); // garde le point centré entre ses deux boutons

        // One dot per chapter, with the current one marked "on". Clicking a dot jumps to that
        // chapter.
        var dots = UITK.E("tut-dots");
        for (int i = 0; i < all.Count; i++)
        {
            int idx = i;
            var dot = UITK.E("tut-dot" + (i == presenter.Chapter ? " on" : ""));
            UITK.OnClick(dot, () => presenter.SetChapter(idx));
            dots.Add(dot);
        }
        navBox.Add(dots);

        // On the last chapter the action button closes the tutorial instead of advancing.
        navBox.Add(presenter.IsLastChapter
            ? UITK.Btn("gbtn tut-next", $"{FaSwords}  {T._("Off we go!")}", Hide)
            : UITK.Btn("gbtn tut-next", $"{T._("Next")}  \uF054", presenter.NextChapter));

        RenderFrame();
    }

    /// <summary>
    /// Draws the board, note and step states for presenter.Frame. It returns before changing
    /// anything when the frame lies outside the chapter's steps.
    /// </summary>
    void RenderFrame()
    {
        var ch = presenter.Current;
        int s = presenter.Frame;
        if (s < 0 || s >= ch.Steps.Length) return;

        // Hors du chapitre Carte, la scène 3D est libérée.
        if (ch.Id != "card") End3D();

        // Sur le chapitre Carte, un changement de cadre ne reconstruit pas la
        // carte : seules les annotations changent.
        if (ch.Id == "card" && cardShot != null && cardShot.parent == board)
        {
            // Reused only while the shot is still attached to the board. End3D nulls cardShot and
            // board.Clear detaches it, and either case forces a rebuild below.
            RefreshCardHighlights();
        }
        else
        {
            board.Clear();
            // Any chapter id not listed here is drawn as the match board.
            switch (ch.Id)
            {
                case "card": BoardCard(); break;
                case "deck": BoardDeck(); break;
                case "clan": BoardClan(); break;
                case "round": BoardRound(); break;
                default: BoardMatch(); break;
            }
        }
        // The note is refreshed on every frame, including frames where the card is only
        // re-annotated.
        noteLbl.text = T._(ch.Steps[s].Note);
        // Each row first loses both states and then gets at most one. "on" wins over "done" when
        // the presenter reports both.
        for (int i = 0; i < stepRows.Count; i++)
        {
            stepRows[i].RemoveFromClassList("on");
            stepRows[i].RemoveFromClassList("done");
            if (presenter.StepOn(i))
                stepRows[i].AddToClassList("on");
            else if (presenter.StepDone(i))
                stepRows[i].AddToClassList("done");
        }
    }

    // -- Planches de la bande dessinée ---------------------------------------------------

    /// <summary> Une case de la BD : une illustration du tutoriel, à ses proportions. </summary>
    static VisualElement Comic(string res, string extra = null)
    {
        // Picking is ignored so clicks reach whatever lies beneath. A missing sprite leaves an
        // empty image with no height rule.
        var img = new Image { scaleMode = ScaleMode.ScaleToFit };
        img.AddToClassList("tut-comic");
        UITK.AddClasses(img, extra);
        img.pickingMode = PickingMode.Ignore;
        var sp = Resources.Load<Sprite>("UITK/Tuto/" + res);
        if (sp != null)
        {
            img.sprite = sp;
            // The ratio is width over height, so a 800×600 sprite gives 1.333.
            KeepRatio(img, sp.rect.width / sp.rect.height);
        }
        return img;
    }

    /// <summary> La largeur domine : la hauteur suit, sans que l'image s'étire. </summary>
    static void KeepRatio(VisualElement ve, float ratio)
    {
        // On every geometry change it sets height to width divided by ratio. Example: ratio 0.75
        // at width 300 gives height 400. Widths of 1 or less are not laid out yet and are skipped,
        // and a gap under 0.5 px is left alone so the height write does not retrigger itself.
        if (ratio <= 0) return;
        ve.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            float w = ve.resolvedStyle.width;
            if (w <= 1) return;
            float h = w / ratio;
            if (Mathf.Abs(ve.resolvedStyle.height - h) < 0.5f) return;
            ve.style.height = h;
        });
    }

    // -- Cadre 0 : la carte (vrai rendu 3D) ----------------------------------------------

    // Zones de la carte démontrée, dans le repère de la carte : centre, taille et
    // position de la pastille numérotée.
    static readonly Zone[] CardZones =
    {
        new Zone(0.00f, -2.42f, 4.20f, 1.30f, 2.60f, -2.42f),
        new Zone(-3.72f, -2.77f, 1.70f, 2.70f, -4.55f, -1.35f),
        new Zone(-3.72f, -5.12f, 1.70f, 2.60f, -4.55f, -6.05f),
        new Zone(1.45f, -3.90f, 7.10f, 1.85f, 5.00f, -3.90f),
        new Zone(1.45f, -5.45f, 7.10f, 1.85f, 5.00f, -5.45f),
        new Zone(-3.725f, 5.725f, 1.90f, 1.90f, -2.30f, 5.725f),
    };

    /// <summary>
    /// C and S are a zone's centre and size, and Pin is where its number sits, all in card-local
    /// units passed to the stage's projection. A zone's index is the frame number it highlights.
    /// </summary>
    struct Zone
    {
        public Vector2 C;
        public Vector2 S;
        public Vector2 Pin;

        public Zone(float cx, float cy, float w, float h, float px, float py)
        {
            C = new Vector2(cx, cy);
            S = new Vector2(w, h);
            Pin = new Vector2(px, py);
        }
    }

    /// <summary>
    /// Both lists are index-aligned with CardZones and are refilled by each BoardCard.
    /// </summary>
    readonly List<VisualElement> zoneEls = new List<VisualElement>();
    readonly List<VisualElement> pinEls = new List<VisualElement>();

    // Le <Image> porte la RenderTexture du stage 3D ; sans stage disponible,
    // l'art 2D de la carte y est chargé.
    const int CardRTWidth = 513; // Card Image : 342 x 456
    const int CardRTHeight = 684;
    /// <summary>
    /// Looked up by exact name in the collection through stage.FindCard.
    /// </summary>
    const string SampleCardName = "Aamir";
    /// <summary>Le <Image> de la carte démo : il reçoit la RenderTexture du Stage 3D.</summary>
    Image cardImg;
    /// <summary>
    /// Created lazily by Begin3D and reused across frames. End3D releases it, destroys it and sets
    /// the field to null.
    /// </summary>
    RenderTexture cardRT;
    IVisualElementScheduledItem rtRepaint;
    /// <summary>
    /// True between stage.Begin and stage.End. PlaceCardOverlays and the data-load callback both
    /// check it.
    /// </summary>
    bool threeDActive;
    /// <summary>
    /// Resolved once and kept after the sheet closes, so later openings skip the lookup.
    /// </summary>
    Card sampleCard;

    /// <summary>
    /// Builds the card box with a 342/456 = 0.75 ratio, the image, and hidden zones and pins that
    /// mark the current frame "on". It then starts 3D and places the overlays on every geometry
    /// change and once more through UITK.Once.
    /// </summary>
    void BoardCard()
    {
        int stp = presenter.Frame;

        cardShot = UITK.E("tut-cardshot");
        KeepRatio(cardShot, 342f / 456f); // 6:8 — la carte garde ses proportions

        cardImg = new Image { scaleMode = ScaleMode.ScaleToFit };
        cardImg.AddToClassList("tut-cardimg");
        cardImg.pickingMode = PickingMode.Ignore;
        cardShot.Add(cardImg);

        zoneEls.Clear();
        pinEls.Clear();
        for (int z = 0; z < CardZones.Length; z++)
        {
            // La zone reste masquée : son rectangle dépend de la carte 3D et n'est
            // placé qu'une fois celle-ci mesurée.
            var zel = UITK.E("tut-cz" + (z == stp ? " on" : ""));
            zel.pickingMode = PickingMode.Ignore;
            zel.style.display = DisplayStyle.None;
            cardShot.Add(zel);
            zoneEls.Add(zel);
        }

        for (int i = 0; i < CardZones.Length; i++)
        {
            int idx = i;
            // Pins are numbered from 1, and clicking one selects its zone's frame.
            var pin = UITK.L("tut-pin" + (i == stp ? " on" : "") + " komik", (i + 1).ToString());
            pin.style.display = DisplayStyle.None;
            UITK.OnClick(pin, () => presenter.SetFrame(idx));
            cardShot.Add(pin);
            pinEls.Add(pin);
        }

        board.Add(cardShot);
        // Runs after cardImg is created, since both the 2D fallback and the RenderTexture are
        // written into it.
        Begin3D();
        cardShot.RegisterCallback<GeometryChangedEvent>(_ => PlaceCardOverlays());
        UITK.Once(cardShot, PlaceCardOverlays, 32);
    }

    /// <summary>Le cadre change sans refaire la carte : seules les annotations changent.</summary>
    void RefreshCardHighlights()
    {
        // Only the "on" class moves, and positions are recomputed because the newly shown zone was
        // hidden until now.
        int stp = presenter.Frame;
        for (int z = 0; z < zoneEls.Count; z++) zoneEls[z].EnableInClassList("on", z == stp);
        for (int i = 0; i < pinEls.Count; i++) pinEls[i].EnableInClassList("on", i == stp);
        PlaceCardOverlays();
    }

    /// <summary>
    /// Les overlays sont des projections des zones sur la vraie carte 3D,
    /// recalculées à chaque mesure et à chaque gel du stage.
    /// </summary>
    void PlaceCardOverlays()
    {
        // Returns before anything is built or while 3D is off, so overlays stay hidden over the 2D
        // fallback art.
        if (cardShot == null || zoneEls.Count != CardZones.Length) return;

        int stp = presenter.Frame;
        if (!threeDActive || !stage.Exists) return;

        // Each projected zone gets a rectangle in fractions of the card box, turned into percents;
        // an x of 0.25 becomes left 25%. Only the current frame's zone is displayed, but every pin
        // whose zone projects is shown.
        for (int z = 0; z < CardZones.Length; z++)
            if (stage.TryGetCardLocalRectUV(CardZones[z].C, CardZones[z].S, out Rect famp))
            {
                var zel = zoneEls[z];
                zel.style.display = z == stp ? DisplayStyle.Flex : DisplayStyle.None;
                zel.style.left = Length.Percent(famp.x * 100);
                zel.style.top = Length.Percent(famp.y * 100);
                zel.style.width = Length.Percent(famp.width * 100);
                zel.style.height = Length.Percent(famp.height * 100);
                // The pin point is projected with zero size, so only its x and y are used.
                if (stage.TryGetCardLocalRectUV(CardZones[z].Pin, Vector2.zero, out Rect pamp))
                {
                    var pel = pinEls[z];
                    pel.style.display = DisplayStyle.Flex;
                    pel.style.left = Length.Percent(pamp.x * 100);
                    pel.style.top = Length.Percent(pamp.y * 100);
                }
            }
    }

    // -- Cadre 1 : le deck ---------------------------------------------------------------

    void BoardDeck()
    {
        // Frames 0 and 1 are single comic panels, frame 2 is the two-sided draw, and any later
        // frame shows both life bars at 12 and full.
        int stp = presenter.Frame;
        // Les deux premières étapes sont des cases de BD.
        if (stp == 0) { board.Add(Comic("tut_bus")); return; }
        if (stp == 1) { board.Add(Comic("tut_arena")); return; }
        if (stp == 2)
        {
            // Le tirage : 4 cartes au hasard de chaque côté.
            var draw = UITK.E("tut-drawbox");
            var duo = UITK.E("tut-drawduo");
            duo.Add(Figure(Comic("tut_drawme", "sm"), T._("your 4 characters")));
            duo.Add(Figure(Comic("tut_drawop", "sm"), T._("the opponent's 4")));
            draw.Add(duo);
            var cap = UITK.E("tut-drawcap fa-title-row");
            cap.Add(UITK.L("fa-title-sm", FaShuffle));
            cap.Add(UITK.L("tut-capt", T._("The system draws <b>4 at random</b> on each side")));
            draw.Add(cap);
            board.Add(draw);
        }
        else board.Add(LifeBars(12, 100, 12, 100));
    }

    /// <summary> Une image et sa légende. </summary>
    static VisualElement Figure(VisualElement img, string caption)
    {
        var f = UITK.E("tut-fig");
        f.Add(img);
        f.Add(UITK.L("tut-figcap", caption));
        return f;
    }

    /// <summary>« Vous / Adversaire » en deux lignes de vie.</summary>
    VisualElement LifeBars(int mine, float minePct, int theirs, float theirsPct)
    {
        var box = UITK.E("tut-lifes");
        box.Add(LifeRow(T._("You"), mine, minePct, true));
        box.Add(LifeRow(T._("Opponent"), theirs, theirsPct, false));
        return box;
    }

    /// <summary>
    /// pct sets the fill width in percent, so 75 fills three quarters of the row. LifeBars passes
    /// win=true only for the player's row.
    /// </summary>
    static VisualElement LifeRow(string label, int value, float pct, bool win)
    {
        var row = UITK.E("tut-lf" + (win ? " win" : ""));
        var fill = UITK.E("tut-lf-fill");
        fill.style.width = Length.Percent(pct);
        row.Add(fill);
        row.Add(UITK.L("tut-lf-ic", FaHeart));
        row.Add(UITK.L("tut-lf-n", label));
        row.Add(UITK.L("tut-lf-v komik", value.ToString()));
        return row;
    }

    // -- Cadre 2 : les clans -------------------------------------------------------------

    /// <summary> Le logo d'un clan, chargé par codename ; à défaut, le glyphe drapeau. </summary>
    static VisualElement ClanLogo(string codename, string classes)
    {
        // The low-resolution logo is tried first, then the full logo, and the flag glyph is used
        // when neither loads.
        var sp = Resources.Load<Sprite>($"Clans/{codename}/logolow")
              ?? Resources.Load<Sprite>($"Clans/{codename}/logo");
        if (sp != null) return UITK.ImgIcon($"{classes} tut-icimg", sp);
        return UITK.L(classes, FaFlag);
    }

    /// <summary>
    /// Frame 0 lists every clan with its bonus, frames 1 to 3 show the team that presenter.Team
    /// returns for that frame, and frame 4 or later shows the strategy panel.
    /// </summary>
    void BoardClan()
    {
        int stp = presenter.Frame;
        if (stp == 0)
        {
            // la liste des clans et de leurs bonus
            var all = TutorialBasicsPresenter.Clans;
            var wrap = UITK.E("tut-clanwrap");

            foreach (var cl in all)
            {
                var chip = UITK.E("tut-clanchip");
                chip.Add(ClanLogo(cl.Codename, "tut-cce"));
                var body = UITK.E();
                body.style.flexGrow = 1;
                body.Add(UITK.L("tut-ccn komik", cl.Name));
                body.Add(UITK.L("tut-ccd", T._(cl.Bonus)));
                chip.Add(body);
                wrap.Add(chip);
            }
            board.Add(wrap);
        }
        else if (stp >= 4)
        {
            // la bascule : abilities, bonuses, bluff, build
            var strat = UITK.E("tut-strat");
            strat.Add(UITK.L("tut-sbic", FaWand));
            strat.Add(UITK.L("tut-sbt komik", T._("Depth comes fast")));
            var row = UITK.E("tut-sbrow");
            row.Add(Tag(null, T._("Abilities"), AbilitySprite));
            row.Add(Tag(null, T._("Bonuses"), BonusSprite));
            row.Add(Tag(null, T._("Bluff"), PillzSprite));
            row.Add(Tag(FaDeck, T._("Build")));
            strat.Add(row);
            strat.Add(UITK.L("tut-sbd", T._("Every new card opens combos. That is where the game becomes truly strategic.")));
            board.Add(strat);
        }
        else
        {
            // les 4 logos de l'équipe, bonus actif ou non
            var team = TutorialBasicsPresenter.Team(stp);
            var all = TutorialBasicsPresenter.Clans;

            var wrap = UITK.E("tut-teamwrap");
            wrap.Add(UITK.L("tut-tmlbl komik", T._("YOUR TEAM OF 4")));

            var grid = UITK.E("tut-teamgrid");
            // Team holds indices into Clans, and BonusActive decides per member whether the bonus
            // line or "bonus inactive" is shown.
            foreach (int i in team)
            {
                var cl = all[i];
                bool on = TutorialBasicsPresenter.BonusActive(team, i);
                var box = UITK.E("tut-tm" + (on ? " on" : ""));
                box.Add(ClanLogo(cl.Codename, "tut-tme"));
                box.Add(UITK.L("tut-tmn komik", cl.Name));
                var st = UITK.E("tut-tmst fa-title-row");
                st.Add(UITK.L("fa-title-sm" + (on ? " tut-ok" : " tut-no"), on ? FaCheck : FaBan));
                st.Add(UITK.L("tut-tmb" + (on ? " on" : ""), on ? T._(cl.Bonus) : T._("bonus inactive")));
                box.Add(st);
                grid.Add(box);
            }
            wrap.Add(grid);
            board.Add(wrap);
        }
    }

    /// <summary> Un titre stratégique : une image du jeu, ou son pictogramme. </summary>
    static VisualElement Tag(string glyph, string text, Sprite sp = null)
    {
        var tag = UITK.E("tut-sbtag fa-title-row");
        if (sp != null) tag.Add(UITK.ImgIcon("img-title-sm tut-icimg", sp));
        else tag.Add(UITK.L("fa-title-sm", glyph));
        tag.Add(UITK.L("tut-sbtagt", text));
        return tag;
    }

    // -- Cadre 3 : le round --------------------------------------------------------------

    void BoardRound()
    {
        // Frames 1 and 5 are comic panels. Every other frame draws the duel from the strings
        // RoundBoard returns for that frame.
        int stp = presenter.Frame;
        // Cases de BD pour les Pillz et la Fury.
        if (stp == 1) { board.Add(Comic("tut_pillz")); return; }
        if (stp == 5) { board.Add(Comic("tut_fury")); return; }

        TutorialBasicsPresenter.RoundBoard(stp, out string pillz, out string atkMine, out string atkOpp,
            out string fxMine, out string fxOpp);

        // Le combat : deux cartes face à face, avec leurs valeurs (Power · Damage · Pillz).
        var duo = UITK.E("tut-duo");
        duo.Add(Fighter("tut_carlo", "Crazy Carlo", 7, 5, pillz, atkMine, fxMine));
        duo.Add(UITK.L("tut-duovs komik", T._("VS")));
        duo.Add(Fighter("tut_scubb", "Scubb", 6, 4, pillz, atkOpp, fxOpp));
        board.Add(duo);
    }

    /// <summary> Un combattant : son portrait, Power · Damage · Pillz, et l'outil du tour. </summary>
    static VisualElement Fighter(string res, string name, int power, int dmg, string pillz, string atk, string extra)
    {
        // extra is appended with no separator, so a non-empty value needs its own leading space to
        // add a separate class.
        var f = UITK.E("tut-fighter" + extra);
        f.Add(Comic(res, "tut-fimg"));
        f.Add(UITK.L("tut-fn komik", name));

        var stats = UITK.E("tut-fstats");
        stats.Add(StatChip(PowerSprite, power.ToString(), "pw"));
        stats.Add(StatChip(DamageSprite, dmg.ToString(), "dm"));
        stats.Add(StatChip(PillzSprite, pillz, "pz"));
        f.Add(stats);

        // L'outil du tour : un pictogramme et son libellé.
        var atkRow = UITK.E("tut-fatkrow fa-title-row");
        atkRow.Add(UITK.L("fa-title-sm tut-fatkic", FaSwords));
        atkRow.Add(UITK.L("tut-fatk komik", atk));
        f.Add(atkRow);
        return f;
    }

    /// <summary>
    /// kind becomes a second class, such as "pw", "dm" or "pz", for per-stat styling.
    /// </summary>
    static VisualElement StatChip(Sprite sp, string value, string kind)
    {
        var s = UITK.E("tut-stat " + kind);
        s.Add(UITK.ImgIcon("img-title-sm tut-icimg", sp));
        s.Add(UITK.L("tut-statv komik", value));
        return s;
    }

    // -- Cadre 4 : la partie -------------------------------------------------------------

    void BoardMatch()
    {
        // Frames 0 to 4 each have their own panel, and any later frame shows the two goals.
        int stp = presenter.Frame;
        if (stp == 0)
        {
            var rounds = UITK.E("tut-rounds");
            for (int i = 1; i <= 4; i++)
                rounds.Add(UITK.L("tut-r on komik", "R" + i));
            board.Add(rounds);
            board.Add(Cap(FaRepeat, T._("4 rounds back to back")));
        }
        else if (stp == 1)
        {
            // Life 9 at 75% against 4 at 33% shows the player ahead.
            board.Add(LifeBars(9, 75, 4, 33));
            board.Add(Cap(FaTrophy, T._("The most Life wins")));
        }
        else if (stp == 2)
        {
            var ko = UITK.E("tut-ko");
            ko.Add(UITK.L("tut-koic", FaSkull));
            ko.Add(UITK.L("tut-kotx komik", T._("K.O.")));
            board.Add(ko);
            board.Add(Cap(FaSkull, T._("Dropping to 0 = immediate defeat")));
        }
        else if (stp == 3)
        {
            board.Add(Comic("tut_evo"));
            var xp = UITK.E("tut-xp fa-title-row");
            xp.Add(UITK.L("fa-title-sm tut-xpic", FaWand));
            xp.Add(UITK.L("tut-xptx", T._("You earn <b>XP</b> every game — spread it on the characters of your choice")));
            board.Add(xp);
        }
        else if (stp == 4)
        {
            var gains = UITK.E("tut-gains");
            gains.Add(Gain(Ico.S(UITK.CurrencySprite(UITK.Currency.Clintz)), T._("Clintz"), T._("to complete your deck")));
            gains.Add(Gain(Ico.F(FaMedal), T._("Battle points"), T._("to level up")));
            gains.Add(Gain(Ico.F(FaWand), T._("XP"), T._("to evolve your characters")));
            board.Add(gains);
            board.Add(Cap(FaGift, T._("…and that is only the <b>minimum wage</b>: packs, cards, items and surprises add up")));
        }
        else
        {
            var goals = UITK.E("tut-goals");
            goals.Add(Goal(Ico.S(GradeSprite), T._("Raise your <b>Grade</b>"), T._("by collecting characters")));
            goals.Add(Goal(Ico.F(FaChart), T._("Raise your <b>Level</b>"), T._("by playing — unlock features and unique gifts")));
            board.Add(goals);
        }
    }

    /// <summary> Le pied de chaque planche : une icône de titre + un texte, comme partout. </summary>
    static VisualElement Cap(string glyph, string text)
    {
        var c = UITK.E("tut-cap fa-title-row");
        c.Add(UITK.L("fa-title-sm", glyph));
        c.Add(UITK.L("tut-capt", text));
        return c;
    }

    /// <summary> Une récompense : icône, titre, description. </summary>
    static VisualElement Gain(Ico ico, string title, string desc)
    {
        var g = UITK.E("tut-g");
        g.Add(IcoEl(ico, "tut-gic"));
        g.Add(UITK.L("tut-gt komik", title));
        g.Add(UITK.L("tut-gd", desc));
        return g;
    }

    static VisualElement Goal(Ico ico, string title, string desc)
    {
        var g = UITK.E("tut-goal");
        g.Add(IcoEl(ico, "tut-goic"));
        var txt = UITK.E();
        txt.style.flexGrow = 1;
        txt.Add(UITK.L("tut-got komik", title));
        txt.Add(UITK.L("tut-god", desc));
        g.Add(txt);
        return g;
    }

    /// <summary>
    /// Runs on every opening but looks the card up only once. If its data is not loaded yet, it
    /// loads it and refreshes the stage when it arrives, but only if the sheet is still showing
    /// with 3D active.
    /// </summary>
    void ResolveSampleCard()
    {
        if (sampleCard != null) return;
        sampleCard = stage.FindCard(SampleCardName);
        if (sampleCard == null || sampleCard.IsCardDataLoaded) return;

        // Les données de la carte se chargent à la demande ; la carte affichée est
        // rafraîchie à leur arrivée.
        sampleCard.LoadCardData(() => { if (presenter.Showing && threeDActive) RefreshSampleCard(); });
    }

    /// <summary>
    /// Needs both the sample card and a usable info-card view.
    /// </summary>
    bool Can3D => sampleCard != null && stage.Available;

    /// <summary>
    /// Without 3D it loads the card's 2D art into the image, if there is a card. Otherwise the
    /// texture is created once, the stage is started once per active period, the card is shown, and
    /// the image is repainted every frame.
    /// </summary>
    void Begin3D()
    {
        if (!Can3D)
        {
            if (sampleCard != null && cardImg != null)
                UITK.LoadCardArt(cardImg, sampleCard, sampleCard.LevelMin, false, false);

            return;
        }

        // Created on first use and kept until End3D, so stepping between frames does not
        // reallocate it.
        if (cardRT == null) { cardRT = UITK.StageRT(CardRTWidth, CardRTHeight, "TutorialBasics_RT"); cardRT.Create(); }
        if (!threeDActive) { stage.Begin(cardRT); threeDActive = true; }
        // Le pas-à-pas garde la même Card et la même RT : la scène n'est détruite
        // qu'en quittant le chapitre ou le tutoriel.
        RefreshSampleCard();
        cardImg.image = cardRT;
        cardImg.style.backgroundImage = StyleKeyword.None;

        // Repeint l'image à chaque frame tant que la RT est active.
        rtRepaint?.Pause();
        // The previous repaint item is paused first, so rebuilding the board does not stack
        // repaint timers.
        rtRepaint = cardImg.schedule.Execute(() => cardImg.MarkDirtyRepaint()).Every(0);
    }

    /// <summary>Montre la carte sur le stage, puis la fige pendant quelques ticks en
    /// recalant les overlays.</summary>
    void RefreshSampleCard()
    {
        if (!threeDActive || sampleCard == null) return;
        stage.Show(sampleCard);
        freezeTicks = 0;
        freezeTick?.Pause();
        freezeTick = sheet.schedule.Execute(() =>
        {
            stage.Freeze();
            PlaceCardOverlays();
            if (++freezeTicks >= 12) { freezeTick.Pause(); freezeTick = null; }
        }).Every(80);
    }

    /// <summary>
    /// Stops both timers, ends the stage, detaches and destroys the texture, and nulls cardShot so
    /// the next card frame rebuilds. Each step is guarded, so calling it again does nothing
    /// further.
    /// </summary>
    void End3D()
    {
        rtRepaint?.Pause();
        rtRepaint = null;
        freezeTick?.Pause();
        freezeTick = null;
        if (threeDActive) { threeDActive = false; stage.End(); }
        if (cardImg != null) cardImg.image = null;
        if (cardRT != null) { cardRT.Release(); Destroy(cardRT); cardRT = null; }
        cardShot = null;
    }

    IVisualElementScheduledItem freezeTick;
    int freezeTicks;
    VisualElement cardShot;

    void OnDestroy() { if (Instance == this) Instance = null; }

    // -- Hôte et stage -------------------------------------------------------------------

    sealed class TutorialBasicsHost : ITutorialBasicsHost
    {
        public void ScreenView() => Telemetry.ScreenView("tutorial_basics", null);
    }

    /// <summary>
    /// Wraps the 3D info-card view so the view logic does not reach into it directly.
    /// </summary>
    interface ITutorialBasicsStage
    {
        bool Exists { get; }
        bool Available { get; }
        Card FindCard(string name);
        void Begin(RenderTexture rt);
        void Show(Card card);
        void Freeze();
        void End();
        bool TryGetCardLocalRectUV(Vector2 center, Vector2 size, out Rect uv);
    }

    /// <summary>Le stage 3D : la vue d'info-carte, rendue dans la RenderTexture du tutoriel.</summary>
    sealed class TutorialBasicsStage : ITutorialBasicsStage
    {
        /// <summary>
        /// Exists only checks the instance. Available also requires its camera and is false while
        /// InfoCardUITKView is showing.
        /// </summary>
        public bool Exists => InfoCardView.Instance != null;

        public bool Available =>
            InfoCardView.Instance != null
            && InfoCardView.Instance.InfoCardCamera != null
            && (InfoCardUITKView.Instance == null || !InfoCardUITKView.Instance.IsShowing);

        public Card FindCard(string name)
        {
            // Returns the first collection card with an exact name match, or null when the
            // database or its collection is missing.
            if (CardsDB.Instance == null || CardsDB.Instance.CollectionCards == null) return null;
            return CardsDB.Instance.CollectionCards.Values.FirstOrDefault(c => c != null && c.Name == name);
        }

        public void Begin(RenderTexture rt) => InfoCardView.Instance.BeginUITKRender(rt);

        public void Show(Card card)
        {
            // Prepares the card at its minimum level with grayscale turned off.
            InfoCardView.Instance.PrepareCardForUITK(card, card.LevelMin, "", false);
            InfoCardView.Instance.SetUITKGrayscale(false);
        }

        public void Freeze()
        {
            InfoCardView.Instance.FreezeCardForUITK();
            InfoCardView.Instance.SetUITKGrayscale(false);
        }

        public void End()
        {
            // Checks the instance here, unlike Begin, Show, Freeze and the projection, which
            // assume it exists.
            if (InfoCardView.Instance != null) InfoCardView.Instance.EndUITKRender();
        }

        public bool TryGetCardLocalRectUV(Vector2 center, Vector2 size, out Rect uv) =>
            InfoCardView.Instance.TryGetCardLocalRectUV(center, size, out uv);

        /// <summary>
        /// Returns the common-rarity star, or null while CommonAssetsMng has no instance.
        /// </summary>
        public static Sprite CommonStarSprite()
        {
            if (CommonAssetsMng.Instance == null) return null;
            return CommonAssetsMng.Instance.GetStarSprite(RarityConfig.RARITIES.COMMON, "");
        }
    }
}
