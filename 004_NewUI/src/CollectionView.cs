using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using UnityEngine;
using Random = System.Random;
using UnityEngine.UIElements;
using UnityEngine.UI.Extensions;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using NewUI;
using static NewUI.UITK;
using UR.Game.Screens.CollectionScreen;


public partial class CollectionView : View, ICollectionViewCompositionHost
{
    CollectionPresenter presenter;
    ICollectionViewComposition composition;

    // Site toolbar (selects, views, rarities, "more" drawer, fold)
    VisualElement siteSelects;
    VisualElement siteViews;
    VisualElement siteRarities;
    VisualElement siteMoreBody;
    Label siteMoreChev;
    bool siteMoreOpen;
    VisualElement siteToolbarPanel;
    Label siteFoldChev;
    Label siteClanLbl;
    VisualElement siteClanIcon;
    static bool siteFiltersFolded;
    const float SiteTightWidth = 560f;

    // Pro list
    const int ProPageSize = 50;
    VisualElement proHost;
    int proPage;
    bool proSortDesc;
    const string ProSmallX = "<size=70%>x</size>";

    // Deck side tab
    const float DeckSideWidth = 400f;
    const float DeckTabWidth = 40f;
    VisualElement deckTab;
    Label deckTabCount;
    Label deckTabChev;
    Label deckTabName;
    static bool deckCompact;
    const float DeckTabPhoneHeight = 52f;

    #region UI Toolkit
    [Header("UI Toolkit")]
    [SerializeField] UIDocument uiDocument;
    [SerializeField] StyleSheet uiTheme;

    [Header("UI Toolkit — sticker 3D popup")]
    [Tooltip("RewardStickerHandlerPrefab (world-space canvas + StickerPrefab with the _Show_Back flip material). Rendered isolated on layer 19 by a runtime camera into a 512² RenderTexture.")]
    [SerializeField] GameObject stickerHandlerPrefab;
    const int ISO_LAYER = 19;
    VisualElement uiRoot;
    VisualElement gridBodies;   // le body de la grille du mode actif (army/cards/decks/albums)
    VisualElement albumToolbar; // le header custom des albums (grid-row 3) — caché sur les autres modes
    VisualElement gridArea;     // wrapper grid-row 2 (vue grille + vue liste superposées) — l'overlay album slide dedans
    // Deck header — stable; se déplace dans le panneau latéral (mode normal) ou reste sous le header (mode deck)
    VisualElement deckHeader, poolHeader;   // l'un des deux est dans uiRoot : deckHeader en mode deck (contrôle la grille), poolHeader en mode pool
    VisualElement rtClip;
    VisualElement deckDrop;                 // panneau droit : deck construit + liste (animé à l'ouverture)
    VisualElement deckHeaderInner;
    VisualElement deckToggle;
    IVisualElementScheduledItem deckAnim;       // bascule grille↔3D juste après la fermeture du panneau
    IVisualElementScheduledItem deckAnimEnd;    // retire .anim en fin de mouvement
    bool deckAnimating;
    bool deckOpening;                           // vrai seulement pendant l'ouverture du drop (reste vrai si le mode 3D est sauté)
    bool deckScrollKeep;                        // à true tant que la liste du deck défile par animation → ne pas réancrer (sinon le retour en haut.. se réinitialise)
    float deckScrollAnchor;                     // y du scroll à restaurer après un repaint livré par requête serveur (vs futur incertain)
    Card3DStage gridStage;      // le stage 3D partagé (grille des cartes + overlay de la liste du deck) — plate tant que la grille est chargée, rebasculée en 3D à l'ouverture du panneau
    Card3DStage deckCardStage;  // le stage 3D de l'overlay du deck (distinct de la grille : stack + liste)
    ScrollView gridScroll;
    VisualElement gridContent;  // couche interaction (cellules)
    VisualElement gridSpacer;   // couche rendu des cartes (runtime.build), sous les cellules
    Label clanChipLbl;
    Label filterBadge;
    Label viewCycleBtn;
    VisualElement clanChipIcon;
    TextField searchInput;
    Label searchPh;
    IVisualElementScheduledItem rtRepaint;
    IVisualElementScheduledItem worldTick;     // re-projette les overlays HTML des cellules (ancre fond-pleine-carte ↔ cartes 3D, re-synchro du viewport)
    IVisualElementScheduledItem relayoutRetry; // retentative de packing tant que la grille peint avant d'avoir sa vraie taille (évite le flash une-carte-par-ligne à l'ouverture)
    EventCallback<GeometryChangedEvent> rootGeomCb;  // re-pack quand la taille du root change (redim. du stage Brave, fenêtre à l'init avant sa taille réelle)
    bool collectionUIBuilt;

    const float CARD_ASPECT = 0.74f;            // ratio carte du jeu (même que le GridLayoutGroup)
    const float GRID_GAP = 9f;
    const float GRID_PAD = 16f;

    // Sticker popup (obtention d'un sticker) — monté à la racine uiRoot.
    Transform uitkHandlerRoot;                  // racine du handler isolée dans le LuminaDynamicCamera (layer 19)
    VisualElement stickerPopup;                 // racine overlay du popup, null quand fermé
    Camera stickerCam;                          // caméra de rendu isolée (reset à la fermeture — la LuminaDynamicCamera est un singleton)
    RenderTexture stickerRT;                    // 512² RGBA32, alloc à l'ouverture, libérée à la fermeture
    GameObject stickerInstance;                 // le handler instancié hors-scène
    Transform stickerSpinT;                     // SpinT — la rotation 360° se fait sur localEulerAngles.y (le Spin-BG ne bouge pas)
    IVisualElementScheduledItem stickerRepaint; // blit caméra → image à ~30fps, tant que le popup est ouvert
    float stickerAngle;                         // angle cumulé = (drag − résidu) transitoire + redressement (XY)
    bool stickerZoomed;                         // true = 3D rapproché, false = face avant (toucher pour basculer)
    ScrollView scScroll;                        // le ScrollView de la liste de cartes (la grille) — dragDeck récupère ce scroll sur Palm (PointerCaptureOut le coupe)
    const float GRID_ISO_OFFSET = 30000f;
    const float DK_ISO_OFFSET = 12000f;
    const float DK_CARD_SCALE = 0.015f;
    const float DECK_LIST_ASK_LAPSE = 15f;      // s — rappel « à vous de construire votre deck » pour un joueur bloqué depuis 15 s
    static bool deckStepHintShown;              // le rappel d'aide est montré une seule fois par session
    Clan currentClanUITK;                       // null = Toutes

    const float DeckDropSeconds = 0.24f;

    // UI Toolkit — Classic bottom-bar deck panel (ancestor of the right pull-out).
    VisualElement deckBar, deckBarHead, deckPanel;  // bar bottom (swatch + count + chevron) + tray (idle 0 tall, stacked above the bar)
    Label deckBarChev;                              // ⌃ open / ⌄ close
    // Count shown on the compact bar foot — the 3D deck's own label (DeckbuilderUI.deckCardsCount),
    // so it never shows MaxDeckSize when nothing is selected; fallback for the UITK panel.
    VisualElement deckBarCardCount;
    bool deckPanelOpen;
    bool deckBarFolded;                         // bar collapsed to its head; swipe its top down (or tap the head) to fold/settle
    const float DeckFoldDragPx = 24f;

    const string VIEW_PREFS_KEY = "collection.view";

    // Long-press + actions (cell in the grid OR list)
    const float CellActionsHeight = 32f;
    bool longPressed;          // consumed: suppresses the click & poping the actions
    bool cellButtonPress;      // a tac sur « Deck » (pas long-press) : nettoyage de l'auto-équiper du drag
    Label gridTopBtn;            // scroll-to-top button, fixed at bottom-center of the bottom bar

    // UI Toolkit — New deck
    IVisualElementScheduledItem toggleWhenReady;
    string deckFlashKey;            // "cur:<id>" when a card lands in the current stack, "tmp:<id>" in the temporary stack

    const float DeckFlySeconds = 0.35f;
    const float DeckBumpSeconds = 0.25f;

    const float SC_DRAG_DEPTH_BIAS = 1f;   // IPanel zSortingOrder = VIRTUAL depth + this, applied to GetDragWorldRoot at
    const float SC_DRAG_CLIP_PAD = 14f;    // et ancré dans le grid-content (pad du ScrollView 16px ≈ 14 u.a.) → suit le scroll et la rotation du stage, clippé aux bords

    // UI Toolkit — Stickers (grille simple). Modèle 74×52 (UV -0.5..0.5), face arrière ajoutée
    // (_Show_Back). L'effet holo au doigt n'est pas émulable → tilt 3D pur (grille pure tilt).
    // Sheet gérée format-page (6×2) : chaque carte y occupe 1/6 × 1/2, via les CARD_SPRITES du
    // StickerHandler (URL + sprite). On affiche le RECTO du stack (3ᵉ du haut = sticker courant).
    VisualElement stkCanvas;                    // overlay fullscreen de l'onglet stickers
    VisualElement stkPreviewCanvas;             // overlay pleine page du zoom du sticker courant
    VisualElement stkStage;                     // conteneur des 2 piles de stickers
    VisualElement stkGhost;                     // sticker suspendu pendant le drag (tileStyle en réutilisation — inline styles sinon périmés)
    VisualElement stkOverlay;                   // halo iridescent appliqué à tous les stickers de la liste des cartes
    VisualElement stkEditPopup;                 // grille d'edit bottom-up flottante (doit survivre au repaint de l'onglet)
    bool stkEditing;                            // mode edit actif (pile courante)
    ScrollView stkScroll;                       // scroll vertical de la pile agrandie (edit mode)
    Label stkCountLbl;                          // "<n>/<size>" dans l'éventail
    Label stkHintLbl;                           // hint dans l'éventail
    Label stkPreviewCount;
    Label stkPreviewHint;
    const int STK_SIZE_MIN = 25;                // taille min par pile (collection.stickers.size côté serveur)
    const int STK_SIZE_MAX = 100;               // taille max = grande maison

    // Stickers — mêmes tenseurs que le 3D (NewDeckbuilderUI) : carte 74×52 (UV -0.5..0.5),
    // tilt max → bord haut plein écran, milieu/marge → roll-off des bords (37/63% / 51% de la
    // hauteur du canvas), distance caméra 1.9.
    const float BACK_W = 10.0848f;     // 1.524198 × 7.38
    const float BACK_H = 14.1522f;     // 1.9170555 × 7.38
    const float STK_BASE_FRAC = 0.39663655f;   // = (0.5 × 1.9) / 7.19167
    const float STK_TILE_STRIDE = 142f;         // px entre tuiles dans l'éventail (mémorise le swipe du joueur — sinon relayout réinitialise le scroll au centre de la pile)

    // Stacking des popups/overlays DANS la collection : un seul z pour tous les popups.
    const float COL_POPUP_ORDER = 139f;
    float colSavedOrder;   // z du Root (panel collection) sauvé pendant un popup ouvert, restauré à la fermeture
    int colPopupDepth;     // nb de popups/overlays plein-écran ouverts (colModal + stkCanvas) : remonte la collection + bloque le bottom nav

    // Showcase drag state (one shared Show-case ghost — the isometric carousel props (ghostRoot)
    // already follow inParallel them, exactly like a list row)
    VisualElement showcaseGridEl;   // la grille visible pendant le drag de la carte
    VisualElement scDragCell;       // cellule source (grille des cartes) ou card 3D de l'emplacement (overlay du deck)
    Vector2 scDragPointer;          // dernière position pointeur (tracking rAF + écran physique)
    Vector2 scDragGrab;             // offset pouce→centre de la carte, figé au décollement
    Vector2 scScrollLock;           // offset figé du ScrollView pendant le drag (flick d'inertie neutralisé)
    int scStealRetries;             // tentatives de reprise de capture sur doigt perdu (Palm, voir UpdateScDrag)
    bool scDragging;              // grille 9:16 fullscreen, MÊME hiérarchie que le mode liste (ProjectCardOverlay reprend le relais au scroll)
    bool scScrollHeld;              // true = contrainte Palm « main posée sur l'écran » — lift non identifiable (tap = rotation du stage)



    const int STICKER_FX_SIZE = 192;        // spec 160²×0.75 → 120, 192 = 137.8×1.4. Taille écran ≠ RT (voir STK_FX_PX) — 120 sous-échantillonnait.
    IVisualElementScheduledItem stickerFxTick; // déclenche le fx quand le drag colle la carte au bord du canvas
    #endregion UI Toolkit

    // ------------------------------------------------------------------
    // Unity-editor references (set in Collection.prefab)
    // ------------------------------------------------------------------
    [Header("Camera")]
    [SerializeField] Camera collectionCamera;
    [Header("Cards")]
    [SerializeField] UnityEngine.UI.GridLayoutGroup cardsLayout;
    [SerializeField] UnityEngine.UI.VerticalLayoutGroup cardsListLayout;
    [Header("Prefabs")]
    [SerializeField] GameObject cardPrefab;
    [Header("Album")]
    [SerializeField] GameObject albumZone;
    [Header("DeckUI")]
    [SerializeField] DeckbuilderUI deckbuilderUI;
    [Header("FiltersUI")]
    [SerializeField] FiltersUI filtersUI;
    [Header("Formats")]
    [SerializeField] GameObject formatsUI;
    [Header("Pinned Format")]
    [SerializeField] GameObject pinnedFormatGroup;
    [SerializeField] TextMeshProUGUI pinnedFormatNameText;

    // ------------------------------------------------------------------
    // Runtime state
    // ------------------------------------------------------------------
    Action onFirstCardLineLoaded;
    bool shouldShowFirstCardToEvolve;   // Drives the ScrollBtnFirstCardToEvolve (inManage grace window)
    bool bottomPanelVisible;
    List<CardInCollection> collectionCards;

    private VisualElement colModal;            // généralisé : popup d'onglet plein-écran (deck, filtres)
    private Label colModalTitle;
    private VisualElement colModalSheet;       // la .47-sheet du popup (hors header) : host générique de décos
    private VisualElement colModalContent;

    const int FIRST_DECK_SIZE = 8;
    const int FIRST_DECK_MAX_CLANS = 4;
    Deck prefilledDeck;                            // deck éphémère du premier deck (ID 0, pas encore sauvé) : unique
    VisualElement prHost;                          // conteneur de la liste des presets
    ScrollView prScroll;                           // scroll des presets (lazy load + conservation au repaint)
    int prPage;                                    // page serveur suivante (20/page)
    bool prLoading;                                // requête en cours — anti-rafale au scroll
    bool prHasNext;                                // il reste des presets côté serveur
    int prFilterFormat;                            // filtre format → format.filter serveur (0 = tous)
    int prFilterClan;                              // filtre clan → clan.filter serveur (0 = tous)
    bool prMine;                                   // filtre onglet : uniquement les presets du joueur connecté
    List<DeckFormat> prFormats;                    // formats du serveur (chips de filtre + libellés) — GetAllDeckFormats
    Preset prPendingOpen;                          // preset à ouvrir en déviant à l'arrivée sur l'onglet (OpenPreset)
    VisualElement prFilterRow;                     // la ligne des chips (recréée seule au changement de filtre)

    // Presets — preset rendu sur la scène : la vraie VerticalLayoutGroup Unity du scroll
    // (cellules ContentSizeFitter, vraie scrollbar + drag UGUI = inertie serveur intacte)
    // + caméra ortho dédiée (sous-dossier Presets de Collection.prefab, au-dessus de CollectionCamera) vers
    // un RenderTexture → une image UITK cliquable par ligne qui ouvre/ferme le deck
    Camera prCam;                                      // caméra ortho isolée dédiée (layer 19 transitoire) — CollectionCameraUrp (Both) garde un nzc 0.3 = perspective figée → SetupCameras réécrit nzc/sizeDelta
    RenderTexture prRT;
    UnityEngine.UIElements.Image prRtImage;
    Transform prRoot;                                  // racine overlay monde du preset rendu (sert aussi de GetDragWorldRoot du drag d'ajout au deck)
    IVisualElementScheduledItem prTick;                // re-pose les images (retour staging, changement de slot)
    const float PR_ISO_OFFSET = 9500f;                 // monde hors du bon iso 4160 (grille 30000, deck 12000)
    const float PR_WORLD_DIST = 10.19f;                // = CollectionCameraUrp.LocalPosition.z → distance caméra·plan des cartes dans l'iso collection

    // Deck header copy button — flips to a check-circle briefly on click
    bool copyingPreset;
    Label copyButton;

    // ICollectionViewCompositionHost — accesseurs pour ModalCollectionViewComposition (l'orchestration des
    // popups d'onglet, extraite en composition) ; délèguent aux builders privés.
    VisualElement ICollectionViewCompositionHost.BuildColModal(VisualElement content) => BuildColModal(content);
    void ICollectionViewCompositionHost.SyncColModal(string key)
    {
        SyncColModal(key);
    }

    // ---- UI Toolkit: New deck ----

    // le 1er deck ouvert sans aucun deck sauvé est pré-rempli avec une suggestion AutoDeck (clan dominant, cartes les
    // plus fortes possédées — toutes en état « done ») : le joueur n'a plus qu'à Save. Déclenchée à l'arrivée sur
    // l'onglet cartes avec le panneau deck déjà ouvert → NewDeckUITK() crée le deck éphémère (isFreeSeason).
    // Deck éphémère (ID 0) — l'unique deck sauvegardé de l'ouverture : mockup Pre — Premier deck.
    bool IsPrefilledDeckPending(Deck d) => d != null && ReferenceEquals(d, prefilledDeck) && d.ID == 0;

    // Pré-remplit le 1er deck d'un suggestion AutoDeck (mockup Pre — Premier deck). Retourne true si le deck à construire
    // a été suggéré / est en cours de suggestion — CollectionScreenController.OnOpenDeckbuilder y saute le
    // SelectFirstDeck (par ID : le deck éphémère ID 0 ferait croire qu'un deck serveur 0 est présent).
    bool TryStartPrefilledDeck(Dictionary<int, Deck> decks)
    {
        // Only a first deck asked for by the presenter is pre-filled; false tells the caller to go
        // on with its usual deck selection.
        if (!Presenter.ShouldPrefillFirstDeck(decks?.Values)) return false;
        NewDeckUITK();
        // NewDeckUITK may leave no deck being edited; stop then so no prefilled state points at a
        // deck that does not exist.
        if (!deckbuilderUI.IsEditingDeck()) return false;
        var d = deckbuilderUI.GetEditingDeck();
        d.TemporaryName = T._("My first deck");
        // The reference is kept so IsPrefilledDeckPending can tell this unsaved deck apart from
        // any other deck with ID 0.
        prefilledDeck = d;
        RenderDeckHeader();
        // Header is drawn before the fill because the fill may finish later, after a card refresh
        // and a server round trip.
        FillFirstDeck(d, true);
        return true;
    }

    // ≥4 cartes du clan dominant → la suggestion connue (roomID=8) remplit les 8 emplacements (autodeck.generate,
    // dataclub action-only — joueur ≥ 5) ; sinon les 8 plus fortes toutes clans (étape 2 du mockup Pre).
    // mayRefresh : Svc.Owned est alimenté en background (GetCards init) → peut être vide à l'arrivée sur l'onglet cartes.
    void FillFirstDeck(Deck deck, bool mayRefresh)
    {
        // Only cards with at least one copy owned can be suggested; a card whose CollectionData is
        // null is treated as not owned.
        var owned = Svc.Owned.Values.Where(c => c.CollectionData != null && c.CollectionData.TotalOwned > 0).ToList();
        // An empty owned list may just mean the data is still loading, so refresh once and retry
        // with mayRefresh false; the second empty result ends quietly and the deck stays empty.
        if (owned.Count == 0) { if (mayRefresh) Svc.RefreshCardsOwned(() => FillFirstDeck(deck, false)); return; }
        // Leader and oculus clans and clanless cards are left out; the clans with the most owned
        // cards are ranked and at most four are kept, e.g. counts 9, 7, 7, 3, 1 keep the first
        // four clan IDs.
        var clanIDs = owned.Where(c => c.ClanID != 0 && c.Clan != null && c.Clan.GetCodename() != "leader" && c.Clan.GetCodename() != "oculus")
                           .GroupBy(c => c.ClanID).OrderByDescending(g => g.Count()).Take(FIRST_DECK_MAX_CLANS).Select(g => g.Key).ToArray();
        Svc.Rules.LoadRooms(() =>
        {
            // The first room of the training rule is used. With no room or no eligible clan, the
            // deck falls back to the strongest owned cards without asking the server.
            var rule = Svc.Rules.BattleRules?.FirstOrDefault(br => br.ID == ModesConfig.TRAINING);
            var room = rule?.Rooms != null ? rule.Rooms.FirstOrDefault() : null;   // BattleRule.ID 8 est aussi le casino (PvEBattleSelectView) : Rooms[0] = Training, hors collection
            if (room == null || clanIDs.Length == 0) { ApplyFirstDeck(deck, FirstStartingCards(owned)); return; }
            API.DoSingleApiCall(new APICall("autodeck.generate", new Dictionary<string, object>
            {
                ["roomID"] = room.ID, ["selectedClansIDs"] = clanIDs,
            }, (data, errors) =>
            {
                List<CardInDeck> chars = null;
                // A reply with errors, with no data, or whose characters field is not a list
                // leaves chars null, which leads to the fallback below.
                if ((errors == null || !errors.HasErrors()) && data != null && data.Get("characters") is List<object> lo)
                {
                    chars = new List<CardInDeck>();
                    foreach (var o in lo)
                    {
                        var c = new CardInDeck(new Data(o));
                        // Suggested cards the player does not own are dropped, so the server can
                        // never put a missing card in the deck.
                        if (Svc.Owned.ContainsKey(((Card)c).ID)) chars.Add(c);
                    }
                    chars = chars.Take(FIRST_DECK_SIZE).ToList();
                }
                // A suggestion is used only if it fills all eight slots after filtering; seven
                // usable cards, for example, is not enough and the fallback fills the deck
                // instead.
                ApplyFirstDeck(deck, chars != null && chars.Count >= FIRST_DECK_SIZE ? chars : FirstStartingCards(owned));
            }));
        });
    }

    // étape 2 du mockup Pre : 8 cartes de départ, TOUTES clans confondus (assez pour démarrer une partie), chacune
    // à son niveau de départ + son état le plus haut possédé (nécessaire pour le terrain 8×8 du mockup États).
    static List<CardInDeck> FirstStartingCards(List<Card> owned) =>
        owned.OrderBy(c => c.ID).Take(FIRST_DECK_SIZE).Select(c =>
        {
            var state = c.CollectionData.GetHighestStateOwned();
            return new CardInDeck(c) { Level = c.CollectionData.GetLowestOwnedForState(state), State = state ?? "" };
        }).ToList();

    void ApplyFirstDeck(Deck deck, List<CardInDeck> chars)
    {
        // All three async paths end here, so this check stops a late reply from writing into a
        // deck that was replaced, saved (ID no longer 0) or already filled.
        if (!IsPrefilledDeckPending(deck) || chars == null || chars.Count == 0 ||
            (deck.TemporaryCharacters != null && deck.TemporaryCharacters.Count > 0)) return;  // reclic : déjà pré-rempli, on n'écrase pas
        deck.TemporaryCharacters = chars;
        // Only the data is set while the deck view is closed; the header and card states are drawn
        // from it once the view opens.
        if (!deckMode) return;   // pas encore ouvert : RenderDeckHeader affiche le count à l'ouverture
        RenderDeckHeader();
        RefreshCardStates();
    }

    // mockup Pre (panel Deck et 3D) — bouton vert pleine largeur sous le terrain 8×8 tant que le deck éphémère n'est
    // pas validé (sans effet sur un deck serveur — Deck.Update* sont no-op).
    VisualElement FirstDeckSaveButton() =>
        Btn("gbtn dk-first-save", T._("Validate my deck"), () => { deckbuilderUI.OnSaveDeck(); RenderDeckHeader(); });

    void RenderPresetsTab()   // src=3 — liste des presets triée, lazy-scroll (20/page serveur)
    {
        gridBodies.Clear();
        // Handlers of any request still running are dropped first; otherwise a late reply would
        // draw into the body cleared just above.
        ClearPresetHandlers();          // quitte l'onglet pendant une requête → le callback repeint sur un body mort
        // Paging starts again at page zero with no preset open, so the next load fills the list
        // from the top.
        prPresets.Clear(); prPage = 0; prHasNext = false; prExpanded = -1;
        var head = E("pr-head");   // header de l'onglet (mockup Onglet Presets) = gauche picker + droite CTA Publier
        prFilterRow = E("pr-filters");
        head.Add(prFilterRow);
        head.Add(Btn("dm-new pr-publish", T._("Publish a preset"), () =>
        {
            if (Svc.DeckTools != null) Svc.DeckTools.ShowPublish();   // ShowPublish prend son chemin interne : publie le deck temporaire, ne crée pas un nouveau deck
        }));
        gridBodies.Add(head);
        RenderPresetFilters();
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1; scroll.style.minHeight = 0;
        EnableDragScroll(scroll);
        // Each scroll movement checks whether the next page is needed; MaybeMorePresets and
        // prLoading keep this from sending a burst of requests.
        scroll.verticalScroller.valueChanged += _ => MaybeMorePresets();
        prScroll = scroll;
        gridBodies.Add(scroll);
        prHost = E("pr-list");
        scroll.contentContainer.Add(prHost);
        prHost.Add(L("tiny t3 center", "…"));
        // Formats are fetched once and kept; the chips show placeholder labels until they arrive
        // and are then drawn again.
        if (prFormats == null)
            Svc.GetAllDeckFormats(f => { prFormats = f; RenderPresetFilters(); });   // repaint les chips au retour
        LoadPresets();
    }
    void RenderPresetFilters()   // chips du header presets : tri, format, clan, mine (reconstruites au changement de filtre)
    {
        if (prFilterRow == null) return;
        prFilterRow.Clear();
        // Only "score" means most liked; any other sort value is shown as Newest.
        prFilterRow.Add(PresetChip("\uF0DC", prSortBy == "score" ? T._("Most liked") : T._("Newest"), false,
            PickPresetSort));   // FA sort
        prFilterRow.Add(PresetChip("\uF0CA", PresetFormatLabel(), prFilterFormat != 0, PickPresetFormat));                 // FA list
        prFilterRow.Add(PresetChip("\uF1DE", PresetClanLabel(), prFilterClan != 0, PickPresetClan));   // FA sliders
        prFilterRow.Add(PresetChip("\uF007", T._("Mine"), prMine, () => { prMine = !prMine; ReloadPresets(); }));  // toggle onglet Mine↔Tous — FA user
    }
    VisualElement PresetChip(string faGlyph, string label, bool on, Action onClick)   // chips header presets : icône FA + texte
    {
        var c = E(on ? "chip pr-chip act" : "chip pr-chip");
        c.Add(L("fa chip-lbl chip-glyph", faGlyph));   // alignement via le grid .chip-glyph (déclaré après .chip → gagne à spécificité égale)
        c.Add(L("chip-lbl pr-chip-t", label));
        OnClick(c, onClick);
        return c;
    }
    string PresetFormatLabel()
    {
        // When formats are not loaded yet or the ID is unknown, the label falls back to All
        // formats even though a filter is set.
        if (prFilterFormat != 0 && prFormats != null)
            foreach (var f in prFormats) if (f.ID == prFilterFormat) return f.Name;
        return T._("All formats");
    }
    string PresetClanLabel()
    {
        if (prFilterClan != 0)
        {
            var c = Svc.Clans != null ? Svc.Clans.GetClan(prFilterClan) : null;
            if (c != null) return c.Name;
        }
        return T._("All clans");
    }
    void PickPresetSort()   // tri des presets — sélecteur ouvert → reset serveur
    {
        var opts = new List<string> { T._("Newest"), T._("Most liked") };
        Svc.Choice(T._("Sort by"), opts, prSortBy == "score" ? 1 : 0,
            (Action<int>)(i => { prSortBy = i == 1 ? "score" : "date"; ReloadPresets(); }));
    }
    void PickPresetFormat()
    {   // sélecteur ouvert → reset + rechargement
        var usable = new List<DeckFormat>();
        // Format -99 is left out of the choices. Index 0 is All formats, so list index i maps to
        // usable[i - 1].
        if (prFormats != null) foreach (var f in prFormats) if (f.ID != -99) usable.Add(f);   // PvE (-99) exclu
        var opts = new List<string> { T._("All formats") };
        int sel = 0;
        for (int i = 0; i < usable.Count; i++) { opts.Add(usable[i].Name); if (usable[i].ID == prFilterFormat) sel = i + 1; }
        Svc.Choice(T._("Format"), opts, sel, (Action<int>)(i => { prFilterFormat = i == 0 ? 0 : usable[i - 1].ID; ReloadPresets(); }));
    }
    void PickPresetClan()
    {
        // clans du roster + icône miniature du clan à chaque entrée
        var clans = Svc.Clans != null && Svc.Clans.Clans != null ? Svc.Clans.Clans : new List<Clan>();
        var opts = new List<string> { T._("All clans") };
        // The null sprite at index 0 keeps icons aligned with opts, so clans[i] matches entry i +
        // 1 in both lists.
        var icons = new List<Sprite> { null };   // « no icon » pour All clans
        int sel = 0;
        for (int i = 0; i < clans.Count; i++)
        {
            opts.Add(clans[i].Name);
            icons.Add(Svc.Clans.GetClanSpriteLow(clans[i], false));
            if (clans[i].ID == prFilterClan) sel = i + 1;
        }
        // Choosing index 0 resets the clan filter to 0; any other index takes that clan's ID and
        // starts a fresh load.
        Svc.Choice(T._("Clan"), opts, icons, sel, (Action<int>)(i => { prFilterClan = i == 0 ? 0 : clans[i - 1].ID; ReloadPresets(); }), null);
    }
    void ReloadPresets()
    {
        // Any filter or sort change starts again at page zero; old results are dropped and the
        // scroll goes back to the top, so no page built with the old filters is mixed in.
        ClearPresetHandlers();
        prPresets.Clear(); prPage = 0; prHasNext = false; prExpanded = -1;
        RenderPresetFilters();
        if (prHost != null) { prHost.Clear(); prHost.Add(L("tiny t3 center", "…")); }
        if (prScroll != null) prScroll.scrollOffset = Vector2.zero;
        LoadPresets();
    }
    void LoadPresets()
    {
        // A load already running blocks a new one, and that one's reply advances prPage. So a
        // reload during a load also returns early here, and the reload's own first page is never
        // asked for.
        if (prLoading) return;   // une requête à la fois (le scroll peut request en rafale)
        prLoading = true;
        int playerId = Svc.Player != null ? Svc.Player.ID : 0;   // onglet "Mine" = uniquement ses presets
        Svc.GetPresetsList(prPage, (list, hasNext) =>
        {
            prLoading = false;
            // A reply that arrives after the tab was left or its list was taken off the panel is
            // ignored. prLoading is cleared before this check so later loads are not blocked.
            if (prHost == null || prHost.panel == null) return;   // onglet quitté pendant la requête
            prHasNext = hasNext; prPage++;
            if (list != null)
            {
                // Presets already in the list are removed from the new page, because items can
                // shift between pages while the list changes on the server.
                list.RemoveAll(x => prPresets.Exists(y => y.ID == x.ID));   // pages confondues : pagination décalée au vol → doublon possible
                prPresets.AddRange(list);
            }
            // A preset asked for from outside is opened on the first reply, and
            // ExpandPendingPreset draws the list itself.
            if (prPendingOpen != null) { ExpandPendingPreset(); return; }   // premier passage (OpenPreset) : rendu inclus
            RenderPresetList();
        }, prSortBy, 20, prMine ? playerId : 0, "desc", prFilterClan, prFilterFormat);
    }
    public void OpenPreset(Preset p)   // point d'entrée externe : ce preset s'ouvre déviant sur l'onglet presets
    {
        if (p == null) return;
        prPendingOpen = p;
        OpenColTab("presets");
    }
    void ExpandPendingPreset()   // déviant du preset demandé (réutilise PresetExpansion + GetPreset si CharactersData est vide)
    {
        var want = prPendingOpen;
        prPendingOpen = null;
        var p = prPresets.Find(x => x.ID == want.ID);
        // A preset that is not in the loaded pages is put first, so it still shows up and can be
        // opened.
        if (p == null) { p = want; prPresets.Insert(0, p); }   // hors de la fenêtre chargée : l'objet passé fait foi
        prExpanded = p.ID;
        RenderPresetList();
        // A preset with no character data is fetched in full and the list is drawn again once it
        // arrives.
        if ((List<Dictionary<string, object>>)p.CharactersData == null || ((List<Dictionary<string, object>>)p.CharactersData).Count == 0)
            Svc.GetPreset(p, RenderPresetList);
        // Scrolling waits one layout pass, since the opened row has no position before then.
        NewUI.UITK.Once(prHost, () =>   // le déviant se montre en tête de liste (top aligné)
        {
            var open = prHost?.Q(className: "open");
            if (open != null && prScroll != null) prScroll.ScrollTo(open);
        });
    }
    void MaybeMorePresets()      // plancher de charge : bas de liste atteint → page suivante
    {
        // Only the presets tab with more pages, no load running and a live scroll view can ask for
        // more.
        if (colTab != "presets" || !prHasNext || prLoading || prScroll == null) return;
        float viewH = prScroll.contentViewport.layout.height;
        float contentH = prScroll.contentContainer.layout.height;
        // The next page loads once the view is within 240 px of the bottom. For example, with
        // content 2000 and view 800, it loads from offset 960 onward. Content that fits inside the
        // view never triggers a load this way.
        if (contentH <= viewH || prScroll.scrollOffset.y < contentH - viewH - 240) return;
        LoadPresets();
    }
    void RenderPresetList()     // repeint lu depuis prPresets — conserve le scroll
    {
        if (prHost == null) return;
        // The offset is read before the list is cleared, since clearing shrinks the content and
        // resets the scroll.
        float keepScroll = prScroll != null ? prScroll.scrollOffset.y : 0f;
        ClearPresetHandlers();
        prHost.Clear();
        if (prPresets.Count == 0) { prHost.Add(L("tiny t3 center", T._("No preset."))); return; }
        foreach (var p in prPresets)
        {
            prHost.Add(PresetRow(p));
            if (p.ID == prExpanded) prHost.Add(PresetExpansion(p));
        }
        if (prHasNext) prHost.Add(L("tiny t3 center", "…"));
        // restauré plus tard car le scroll attend le layout
        if (prScroll != null && keepScroll > 0f)
            NewUI.UITK.Once(prHost, () => { if (prScroll != null) prScroll.scrollOffset = new Vector2(prScroll.scrollOffset.x, keepScroll); });
    }

    static bool IsMyPreset(Preset p) => p.Player != null && Svc.Player != null && p.Player.ID == Svc.Player.ID;
    static string PresetDate(long ts)
    {
        if (ts <= 0) return "-";
        // A future timestamp counts as zero elapsed time. For example, 200000 s ago is past two
        // days, so it shows "2 days ago". From 30 days on, the local short date is shown instead.
        long d = AcuteUtils.Timestamp - ts;
        if (d < 0) d = 0;
        if (d < 86400) return T._("today");
        if (d < 172800) return T._("yesterday");
        if (d < 30 * 86400) return T._("{0} days ago", d / 86400);
        return DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime.ToString("d");
    }
    static VisualElement PresetStat(Sprite icon, int value)
    {
        var s = E("deck-stat");
        var ic = E("deck-stat-ic");
        if (icon != null) ic.style.backgroundImage = new StyleBackground(icon);
        s.Add(ic);
        s.Add(L("deck-stat-v", value.ToString()));
        return s;
    }
}
