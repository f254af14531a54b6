/*
 * Builds and drives a UI Toolkit bottom sheet and a site modal for deck tooling: picking or
 * deleting decks, checking a deck against game formats, publishing a deck as a preset, and
 * generating a deck from a room and a set of clans. A lazily created singleton wires a
 * DeckToolsPresenter to two adapters: DeckToolsData for decks and API calls, and DeckToolsHost for
 * popups. It also chooses a platform composition. The presenter's Changed flags are forwarded to
 * that composition, which calls back through the IDeckToolsUITKViewCompositionHost members. Show
 * requests made before Build has run are parked in pendingShow and replayed afterwards. Each sheet
 * page starts with Begin, which resets the body, pinned area and 3D cards, and ends with Open;
 * Hide animates the close, and FinishClose releases render textures and stops pointer picking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens;
using UR.Game.Screens.DeckTools;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Imperative UI-Toolkit Deck Tools: the deck list / format check / presets / publish / auto-deck sheets
/// and the auto-deck site modal, with the rows co-located. Business logic (criteria evaluation, auto-deck
/// selection, generation, naming) stays in the presenter and the legacy views; this is just the screen.</summary>
public class DeckToolsUITKView : MonoBehaviour, IDeckToolsUITKViewCompositionHost
{
    /// <summary>
    /// Site-modal state. adsBox is recreated by every ShowAutoDeckSite and cleared by each modal
    /// step. adsRooms and adsClans hold the room chips and clan tiles built by AdsPicker.
    /// </summary>
    private VisualElement adsBox, adsRooms, adsClans;
    /// <summary>
    /// adsCount and adsGen exist only after AdsPicker has run, so AdsRefresh null-checks both
    /// before touching them.
    /// </summary>
    private Label adsCount;
    private VisualElement adsGen;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    /// <summary>
    /// Optional stylesheet. MountSheet adds it to the root only if it is set and not already
    /// present, so mounting again never adds it twice.
    /// </summary>
    [SerializeField] private StyleSheet themeStyleSheet;
    /// <summary>
    /// Created in Awake and disposed in OnDestroy. All auto-deck and deck-list state is read from
    /// it rather than cached here.
    /// </summary>
    private DeckToolsPresenter presenter;
    /// <summary>
    /// Chosen in Awake for the current platform. Presenter change notifications, ShowAutoDeck,
    /// ShowDecks, mounting and the post-save notice all pass through it.
    /// </summary>
    private IDeckToolsUITKViewComposition composition;

    /// <summary>The testable core, for ad-hoc presenter assertions outside the screen.</summary>
    public DeckToolsPresenter Presenter => presenter;

    /// <summary>
    /// The view passes itself as the host, so the composition can reach the private steps only
    /// through the explicit interface members below.
    /// </summary>
    private IDeckToolsUITKViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<IDeckToolsUITKViewCompositionHost, IDeckToolsUITKViewComposition>(p, this);

    /// <summary>
    /// c is a flags value, and each set bit is handled independently in the order listed. For
    /// example, Clans|Selection calls composition.Clans() and then composition.Selection(). The
    /// deck list is re-rendered only once built is true, because RenderDeckList writes into body,
    /// which MountSheet assigns.
    /// </summary>
    private void OnPresenterChanged(DeckToolsChange c)
    {
        if ((c & DeckToolsChange.DeckList) != 0 && built) RenderDeckList();
        if ((c & DeckToolsChange.Rooms) != 0) composition.Rooms();
        if ((c & DeckToolsChange.ClansLoading) != 0) composition.ClansLoading();
        if ((c & DeckToolsChange.Clans) != 0) composition.Clans();
        if ((c & DeckToolsChange.Selection) != 0) composition.Selection();
        if ((c & DeckToolsChange.Generated) != 0) composition.Generated();
    }

    /// <summary>
    /// Resources path used by Instance to load the prefab when no instance exists yet.
    /// </summary>
    private const string PREFAB_PATH = "Views/DeckTools";
    private static DeckToolsUITKView instance;
    /// <summary>
    /// Lazy singleton accessor. It returns null if the prefab cannot be loaded. Unity's overloaded
    /// == makes a destroyed instance read as null, so it is reloaded on the next access.
    /// DontDestroyOnLoad keeps it across scene loads.
    /// </summary>
    public static DeckToolsUITKView Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject p = Resources.Load<GameObject>(PREFAB_PATH);
                if (p == null) return null;
                GameObject go = Instantiate(p);
                go.name = p.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<DeckToolsUITKView>();
            }
            return instance;
        }
    }

    /// <summary>The SAME 3D card prefab the Collection uses (CollectionCardHandlerPrefab).</summary>
    [Header("Preset 3D cards (rendered by the shared Card3DStage)")]
    [Tooltip("The SAME 3D card prefab the Collection uses (CollectionCardHandlerPrefab).")]
    [SerializeField] private GameObject cardPrefab3D;
    /// <summary>
    /// Shared 3D card renderer for generated-deck results. ClearPreset3D empties it whenever a page
    /// is rebuilt, FinishClose and the modal watcher release its render texture, and OnDestroy
    /// releases it entirely.
    /// </summary>
    private NewUI.Card3DStage presetStage;
    /// <summary>
    /// Passed unchanged to the Card3DStage constructor in Awake.
    /// </summary>
    private const float P3_ISO_OFFSET = 9500f;

    /// <summary>
    /// Assigned by MountSheet. Sheet methods assume these exist; the Show methods defer with
    /// pendingShow and Hide checks built before relying on them.
    /// </summary>
    private VisualElement root, scrim, sheet, body, pinned;
    private ScrollView scroll;
    private Label titleLbl, subLbl, titleFa;
    private Image titleIcon;
    /// <summary>
    /// Set by Build after mounting. It gates Hide, the deferred Show methods and deck-list
    /// re-rendering from presenter changes.
    /// </summary>
    private bool built;
    /// <summary>
    /// Callbacks stored by ShowDecksSheet. Row clicks invoke them after Hide has started closing
    /// the sheet.
    /// </summary>
    private Action<int> deckPick;
    private Action deckNew;
    /// <summary>
    /// Filled asynchronously by GetDecks in ShowPublish. Until it arrives it stays null (or holds
    /// an earlier list), and SelectDeck does nothing while it is null.
    /// </summary>
    private List<Deck> pubDecks;
    private TextField pubName, pubDesc;
    /// <summary>
    /// -1 means no deck is chosen. ShowPublish resets it, Publish refuses to run while it is
    /// negative, and it is otherwise an index into pubDecks.
    /// </summary>
    private int pubDeckIdx = -1;
    /// <summary>
    /// Container for the clan grid on the sheet path. AdStepClans sets it and AdClansLanded fills
    /// it.
    /// </summary>
    private VisualElement adHost;
    /// <summary>
    /// Holds at most one deferred Show request. Each early call overwrites it, so only the last
    /// request made before Build survives to be replayed.
    /// </summary>
    private Action pendingShow;

    /// <summary>
    /// The composition decides how the auto-deck flow is presented. The host exposes both
    /// ShowAutoDeckSheet and ShowAutoDeckSite for it to choose from.
    /// </summary>
    public void ShowAutoDeck(Room room = null) => composition.ShowAutoDeck(room);

    /// <summary>
    /// Card definitions keyed by card ID. Result grids skip any generated card whose ID is missing
    /// from this map.
    /// </summary>
    private static Dictionary<int, Card> CollectionCards => CardsDB.Instance.CollectionCards;

    // ===== Composition host =====
    void IDeckToolsUITKViewCompositionHost.ShowDecksModal(Action<int> onPick, Action onNew) =>
        NewUI.DecksModal.Show(onPick, onNew);

    /// <summary>
    /// These explicit host members only forward to private methods. The composition can therefore
    /// drive every step, but other callers see only the public Show and Hide methods.
    /// </summary>
    void IDeckToolsUITKViewCompositionHost.HideSiteModal() => NewUI.SiteModal.Hide();
    void IDeckToolsUITKViewCompositionHost.MountSheet() => MountSheet();

    void IDeckToolsUITKViewCompositionHost.ShowDecksSheet(Action<int> onPick, Action onNew) =>
        ShowDecksSheet(onPick, onNew);

    void IDeckToolsUITKViewCompositionHost.ShowAutoDeckSheet(Room room) => ShowAutoDeckSheet(room);
    void IDeckToolsUITKViewCompositionHost.ShowAutoDeckSite(Room room) => ShowAutoDeckSite(room);
    void IDeckToolsUITKViewCompositionHost.AdRoomsLanded() => AdRoomsLanded();
    void IDeckToolsUITKViewCompositionHost.AdClansLanded() => AdClansLanded();
    void IDeckToolsUITKViewCompositionHost.RefreshGenerate() => RefreshGenerate();
    void IDeckToolsUITKViewCompositionHost.AdStepResult() => AdStepResult();
    void IDeckToolsUITKViewCompositionHost.AdsPicker() => AdsPicker();
    void IDeckToolsUITKViewCompositionHost.AdsClansLoading() => AdsClansLoading();
    void IDeckToolsUITKViewCompositionHost.AdsClansLanded() => AdsClansLanded();
    void IDeckToolsUITKViewCompositionHost.AdsRefresh() => AdsRefresh();
    void IDeckToolsUITKViewCompositionHost.AdsResult() => AdsResult();

    /// <summary>
    /// Adapter giving the presenter its data sources: the decks view, player limits, battle rules
    /// and rooms, and two API calls.
    /// </summary>
    private sealed class DeckToolsData : IDeckToolsData
    {
        private readonly DeckToolsUITKView view;
        public DeckToolsData(DeckToolsUITKView view) { this.view = view; }

        /// <summary>
        /// Yields null when no DecksView instance exists.
        /// </summary>
        Dictionary<int, Deck> IDeckToolsData.LoadedDecks =>
            DecksView.Instance != null ? DecksView.Instance.LoadedDecks : null;

        int IDeckToolsData.SelectedDeckIndex => DecksView.Instance.SelectedDeckIndex;
        /// <summary>
        /// Null when either the PlayerMng instance or its Player is missing; otherwise the player's
        /// deck limit.
        /// </summary>
        int? IDeckToolsData.MaxDecks => PlayerMng.Instance?.Player == null ? (int?)null : PlayerMng.Instance.Player.MaxDecks;
        void IDeckToolsData.RemoveDeck(Deck d, Action done) => CollectionHandler.RemoveDeck(d, done);

        List<BattleRule> IDeckToolsData.BattleRules => BattleRulesMng.Instance.BattleRules;
        void IDeckToolsData.LoadRooms(Action done) => BattleRulesMng.Instance.LoadRooms(done);

        /// <summary>
        /// Calls autodeck.clans for the room. When the response carries errors, the callback
        /// returns without invoking done. Otherwise every listed clan id gets its
        /// compatible-character count, but only ids that ClansMng resolves are added to Clans. For
        /// example, clans {id 3, 12} and {id 9, 4}, with 9 unknown, give Compatible {3:12, 9:4} and
        /// Clans [clan 3].
        /// </summary>
        void IDeckToolsData.LoadAutoDeckClans(long roomId, Action<AutoDeckClans> done)
        {
            API.DoSingleApiCall(new APICall("autodeck.clans", new Dictionary<string, object>
            {
                { "roomID", roomId }
            }, (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors()) return;
                var result = new AutoDeckClans
                {
                    MaxClans = data.Get<int>("maxClansSelected"),
                    MinChars = data.Get<int>("nbMinCharacters")
                };
                foreach (object o in data.Get("clans") as List<object>)
                {
                    Data c = new Data(o);
                    int clanId = c.Get<int>("id");
                    result.Compatible[clanId] = c.Get<int>("nbCompatibleChars");
                    Clan clan = ClansMng.Instance.GetClan(clanId);
                    if (clan != null) result.Clans.Add(clan);
                }
                done.Invoke(result);
            }, null, false));
        }

        /// <summary>
        /// Calls autodeck.generate with the room and chosen clan ids. On errors done gets (null,
        /// first error's message); on success it gets the parsed character list and a null message,
        /// so a null list signals failure.
        /// </summary>
        void IDeckToolsData.Generate(long roomId, int[] clanIds,
            Action<List<CardInDeck>, string> done)
        {
            API.DoSingleApiCall(new APICall("autodeck.generate", new Dictionary<string, object>
            {
                { "roomID", roomId },
                { "selectedClansIDs", clanIds }
            }, (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    done.Invoke(null, errors.GetErrors()[0].Message);
                    return;
                }
                List<CardInDeck> cards = new List<CardInDeck>();
                foreach (object o in data.Get("characters") as List<object>)
                    cards.Add(new CardInDeck(new Data(o)));
                done.Invoke(cards, null);
            }, null, false));
        }
    }

    /// <summary>
    /// Adapter giving the presenter access to the deck builder and to popups.
    /// </summary>
    private sealed class DeckToolsHost : IDeckToolsHost
    {
        void IDeckToolsHost.EnsureEditingCurrentDeck()
        {
            // Enters edit mode only when the deck builder is not already editing, so repeated
            // calls do not call EditCurrentDeck again.
            if (!HomeScene.Instance.CollectionView.DeckbuilderUI.IsEditingDeck())
                HomeScene.Instance.CollectionView.DeckbuilderUI.EditCurrentDeck();
        }

        /// <summary>
        /// Only the title key is translated here; the body text is shown as given. Nothing is
        /// passed for the negative choice.
        /// </summary>
        void IDeckToolsHost.Confirm(string titleKey, string text, Action yes) =>
            GenericPopupView.Instance.Show(T._(titleKey), text, () => yes.Invoke(), null, false);

        void IDeckToolsHost.Alert(string titleKey, string text) =>
            GenericPopupView.Instance.Show(T._(titleKey), text, false);
    }

    /// <summary>Services the legacy views wrap (clan listing, names, formats, cards, publish, save, presets).</summary>
    private static class Services
    {
        /// <summary>
        /// Static wrappers over the managers and handlers the sheet and modal use. HomeAvailable
        /// gates both auto-deck entry points.
        /// </summary>
        public static bool HomeAvailable => HomeScene.Instance != null;
        /// <summary>
        /// Clans and ClanBackground fall back to null without a ClansMng, which RandomClanArt
        /// relies on. ClanSpriteLow dereferences ClansMng directly.
        /// </summary>
        public static List<Clan> Clans => ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
        public static Sprite ClanBackground(Clan clan) =>
            ClansMng.Instance != null ? ClansMng.Instance.GetClanBackground(clan) : null;

        /// <summary>The low-res clan artwork the pickers show.</summary>
        public static Sprite ClanSpriteLow(Clan clan) => ClansMng.Instance.GetClanSpriteLow(clan, false);
        public static void Alert(string title, string text) => GenericPopupView.Instance.Show(title, text, false);

        /// <summary>
        /// selected is the preselected index. Callers pass -1 for nothing chosen, e.g. pubDeckIdx
        /// after reset, or IndexOf on a null room.
        /// </summary>
        public static void Choose(string title, List<string> names, int selected, Action<int> picked) =>
            ChoicePopupView.Show(title, names, selected, picked);

        public static void ShowClan(Clan clan) => ClanPopupUITKView.Instance.ShowClan(clan);

        public static void ShowCardInfos(Card card, int level, string state) =>
            InfoCardView.Instance.ShowCardInfos(card, "#infos", level, state, false);

        public static void GetAllDeckFormats(Action<List<DeckFormat>> done) =>
            CollectionHandler.GetAllDeckFormats(done);

        public static void GetDecks(GameObject caller, Action<List<Deck>> done) =>
            CollectionHandler.GetDecks(caller, done);

        public static void GetDeckCharacters(long deckId, Action<List<CardInDeck>> done) =>
            CollectionHandler.GetDeckCharacters(deckId, done);

        public static void PublishPreset(string name, string description,
            List<Dictionary<string, object>> cards, Action done) =>
            PresetsHandler.PublishPreset(name, description, cards, done);

        /// <summary>
        /// No-op without a home scene or collection view. It opens the presets tab first, then
        /// switches the home scene to the collection.
        /// </summary>
        public static void OpenPresets()
        {
            if (HomeScene.Instance == null || HomeScene.Instance.CollectionView == null) return;
            HomeScene.Instance.CollectionView.OpenColTab("presets");
            HomeScene.Instance.OnCollection();
        }

        public static void OpenPreset(Preset preset)
        {
            if (HomeScene.Instance == null || HomeScene.Instance.CollectionView == null) return;
            HomeScene.Instance.CollectionView.OpenPreset(preset);
            HomeScene.Instance.OnCollection();
        }

        /// <summary>
        /// Prompts for a deck name with the input rules set just before Show. The entered name is
        /// passed to named as-is; SaveGenerated trims it.
        /// </summary>
        public static void AskDeckName(Action<string> named)
        {
            GenericPopupView.Instance.SetNextInputRules(32, true);
            GenericPopupView.Instance.Show(T._("Name your deck"), T._("Name this generated deck"),
                T._("Deck name"), name => named.Invoke(name), null, false, false, false,
                T._("Auto deck"));
        }

        /// <summary>
        /// Saves a new Deck built from the generated cards and name, then selects it. AddDeck and
        /// saved() run inside the save callback without waiting for the SelectDeck callback, so the
        /// sheet can close before the selection completes.
        /// </summary>
        public static void SaveGeneratedDeck(List<CardInDeck> cards, string name, Action saved)
        {
            Deck deck = new Deck { TemporaryCharacters = cards, TemporaryName = name };
            CollectionHandler.SaveDeck(deck, () =>
            {
                CollectionHandler.SelectDeck(deck, () =>
                {
                    // The decks view can lag SelectDeck: sync its loaded decks' IsCurrent so the saved deck shows current.
                    if (DecksView.Instance != null && DecksView.Instance.LoadedDecks != null)
                        foreach (var kv in DecksView.Instance.LoadedDecks)
                            kv.Value.IsCurrent = kv.Value.ID == deck.ID;
                    // The deck builder is re-entered only while the collection view is active and
                    // enabled.
                    if (HomeScene.Instance != null && HomeScene.Instance.CollectionView.isActiveAndEnabled)
                        HomeScene.Instance.CollectionView.DeckbuilderUI.EditCurrentDeck();
                });
                // The new deck is added to the decks view only when its list is already loaded;
                // otherwise it appears when that list loads.
                if (DecksView.Instance != null && DecksView.Instance.AreDecksLoaded)
                    DecksView.Instance.AddDeck(deck);
                saved();
            });
        }
    }

    /// <summary>
    /// Registers this component as the singleton even when it was not created through Instance. The
    /// presenter is subscribed before the composition is created, and presenter changes later route
    /// to that composition.
    /// </summary>
    private void Awake()
    {
        instance = this;
        presetStage = new NewUI.Card3DStage(this, cardPrefab3D, P3_ISO_OFFSET, "DeckToolsPreset")
        {
            SizeFromSlot = true           // every cell fills its slot: slot-sized backdrops
        };
        presenter = new DeckToolsPresenter(new DeckToolsData(this), new DeckToolsHost());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }

    /// <summary>
    /// Releases the 3D stage and disposes the presenter. Both calls are null-safe in case Awake did
    /// not complete.
    /// </summary>
    private void OnDestroy()
    {
        presetStage?.Release();
        presenter?.Dispose();
    }

    /// <summary>
    /// Polls once per frame until the UIDocument and its root element exist, then builds. Show
    /// calls made while waiting are deferred.
    /// </summary>
    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    /// <summary>
    /// built is set before the replay, so the replayed Show call runs immediately instead of
    /// deferring again.
    /// </summary>
    private void Build()
    {
        composition.Mount();
        built = true;
        ReplayPendingShow();
    }

    // ===== Auto-deck site modal =====
    private void ShowAutoDeckSite(Room room)
    {
        // Requires the home scene. A fresh adsBox is shown in the site modal over a random clan
        // background, with a placeholder note until later steps replace it. StartAutoDeck begins
        // the flow; AdsPicker, AdsClansLoading, AdsClansLanded, AdsRefresh and AdsResult are the
        // host entry points for its later steps.
        if (!Services.HomeAvailable) return;
        ClearPreset3D();
        adsBox = NewUI.UITK.E("adm");
        NewUI.SiteModal.Show(T._("Auto-deck"), adsBox, "adm-sheet", RandomClanArt());
        adsBox.Add(NewUI.UITK.L("mks-note", "…"));
        presenter.StartAutoDeck(room);
    }

    /// <summary>
    /// Random.Range with int arguments excludes the maximum, so a list of 5 clans gives indices 0
    /// to 4. A null or empty list passes null to ClanBackground.
    /// </summary>
    private static Sprite RandomClanArt()
    {
        List<Clan> clans = Services.Clans;
        return Services.ClanBackground(clans != null && clans.Count > 0 ? clans[UnityEngine.Random.Range(0, clans.Count)] : null);
    }

    /// <summary>
    /// Rebuilds the modal as the picker: step 1 holds the room chips, step 2 holds the clan header
    /// with the count and Generate button, followed by an empty clan container. Whether clans load
    /// now depends on whether the presenter already has a room.
    /// </summary>
    private void AdsPicker()
    {
        ClearPreset3D();
        adsBox.Clear();
        adsBox.Add(NewUI.UITK.L("adm-sub", T._("Pick a room, then clans")));
        adsBox.Add(NewUI.UITK.L("adm-step komik", "1 · " + T._("Room").ToUpperInvariant()));
        adsRooms = NewUI.UITK.E("adm-rooms");
        foreach (Room r in presenter.Rooms)
        {
            // Per-chip copy captured by the click handler, so each chip refers to its own room.
            Room room = r;
            Label chip = NewUI.UITK.L("prm-chip adm-room komik" + (room == presenter.Room ? " on" : ""), room.Name.ToUpperInvariant());
            NewUI.UITK.OnClick(chip, () =>
            {
                // When PickRoom rejects the room, the highlight stays as it was and no clans load.
                // On success every chip loses "on" and then the clicked chip gains it, so exactly
                // one chip shows as current.
                if (!presenter.PickRoom(room)) return;
                foreach (VisualElement other in adsRooms.Children()) other.RemoveFromClassList("on");
                chip.AddToClassList("on");
                AdsLoadClans();
            });
            adsRooms.Add(chip);
        }
        adsBox.Add(adsRooms);

        VisualElement head = NewUI.UITK.E("adm-head");
        head.Add(NewUI.UITK.L("adm-step komik", "2 · " + T._("Clans").ToUpperInvariant()));
        VisualElement go = NewUI.UITK.E("adm-go");
        adsCount = NewUI.UITK.L("adm-count komik", "");
        go.Add(adsCount);
        adsGen = NewUI.UITK.Btn("gbtn room-play adm-gen", T._("Generate").ToUpperInvariant(), OnGenerate);
        NewUI.UITK.ApplyGoldRelief(adsGen);
        go.Add(adsGen);
        head.Add(go);
        adsBox.Add(head);

        adsClans = NewUI.UITK.E("adm-clans");
        adsBox.Add(adsClans);
        // With a room already chosen, for example after "Change clans", clans load right away.
        // Otherwise only AdsRefresh runs, which hides Generate.
        if (presenter.Room != null)
        {
            AdsLoadClans();
            return;
        }
        AdsRefresh();
    }

    /// <summary>
    /// Both the modal and the sheet load clans through the presenter with the composition's
    /// DropStaleClans.
    /// </summary>
    private void AdsLoadClans() => presenter.LoadClans(composition.DropStaleClans);

    /// <summary>
    /// Shows a placeholder while clans load and refreshes the count and Generate state.
    /// </summary>
    private void AdsClansLoading()
    {
        adsClans.Clear();
        adsClans.Add(NewUI.UITK.L("mks-note", "…"));
        AdsRefresh();
    }

    private void AdsClansLanded()
    {
        // A null panel means adsClans is no longer attached, for example after the modal closed or
        // was rebuilt. In that case the landed clans are not drawn.
        if (adsClans.panel == null) return;
        adsClans.Clear();
        foreach (Clan clan in presenter.Clans.Clans) adsClans.Add(AdsClanTile(clan));
        AdsRefresh();
    }

    /// <summary>
    /// Clan tile showing art, name and compatible-character count. Clicking toggles the selection
    /// through the presenter, and a long press opens the clan popup.
    /// </summary>
    private VisualElement AdsClanTile(Clan clan)
    {
        int compatible = presenter.Compatible(clan);
        VisualElement tile = NewUI.UITK.E("adm-clan ur-skin" + (presenter.IsSelected(clan) ? " on" : ""));
        NewUI.UrSkin.Attach(tile);
        VisualElement art = NewUI.UITK.E("adm-clan-art");
        Sprite sprite = Services.ClanSpriteLow(clan);
        if (sprite != null) art.style.backgroundImage = new StyleBackground(sprite);
        tile.Add(art);
        VisualElement txt = NewUI.UITK.E("adm-clan-txt");
        txt.Add(NewUI.UITK.L("adm-clan-n komik", clan.Name));
        VisualElement count = NewUI.UITK.E("adm-clan-k");
        count.Add(NewUI.UITK.L("fas adm-clan-ic", "\uF007"));
        count.Add(NewUI.UITK.L("adm-clan-v", compatible.ToString()));
        txt.Add(count);
        tile.Add(txt);
        tile.Add(NewUI.UITK.L("fas adm-clan-ok", "\uF00C"));
        tile.tooltip = compatible + " " + T._("Characters");
        NewUI.UITK.OnClick(tile, () =>
        {
            presenter.ToggleClan(clan);
            // The selected state is read back from the presenter after the toggle rather than
            // flipped locally, so the tile always matches the presenter's selection.
            tile.EnableInClassList("on", presenter.IsSelected(clan));
            AdsRefresh();
        });
        NewUI.UITK.OnLongPress(tile, () => Services.ShowClan(clan), 500);
        return tile;
    }

    /// <summary>
    /// Updates the selection count text and its "over" class. Generate is hidden until a room
    /// exists, then enabled only with loaded clans and CanGenerate. For example, with a room set
    /// but clans still null, the button shows but stays disabled.
    /// </summary>
    private void AdsRefresh()
    {
        if (adsCount != null) adsCount.text = presenter.SelectionCount;
        if (adsCount != null) adsCount.EnableInClassList("over", presenter.OverSelected);
        if (adsGen == null) return;
        adsGen.style.display = presenter.Room != null ? DisplayStyle.Flex : DisplayStyle.None;
        adsGen.SetEnabled(presenter.Room != null && presenter.Clans != null && presenter.CanGenerate);
    }

    /// <summary>
    /// Replaces the modal content with the generated deck: a header with the room name, the
    /// selected clan names, the cards, and a footer. Cards whose IDs are missing from the
    /// collection are skipped.
    /// </summary>
    private void AdsResult()
    {
        ClearPreset3D();
        adsBox.Clear();
        string names = presenter.SelectedNames;
        VisualElement head = NewUI.UITK.E("adm-head");
        head.Add(NewUI.UITK.L("adm-step komik", T._("Generated deck").ToUpperInvariant()));
        head.Add(NewUI.UITK.L("adm-count komik", presenter.Room != null ? presenter.Room.Name.ToUpperInvariant() : ""));
        adsBox.Add(head);
        adsBox.Add(NewUI.UITK.L("adm-sub", names));

        VisualElement cards = NewUI.UITK.E("adm-cards");
        // Relative positioning gives the 3D layer a containing box. cards has no children yet, so
        // EnsureLayer receives index 0 and the layer sits before the grid.
        cards.style.position = Position.Relative;
        bool use3D = presetStage != null && presetStage.Available;
        if (use3D) presetStage.EnsureLayer(cards, cards.childCount, "prof-sc-rt");
        VisualElement grid = NewUI.UITK.E("adm-grid");
        foreach (CardInDeck cid in presenter.Generated)
        {
            if (!CollectionCards.ContainsKey(cid.ID)) continue;
            Card card = CollectionCards[cid.ID];
            // Level and state are copied into locals so each cell's click handler shows info for
            // its own card.
            int lvl = cid.Level;
            string state = cid.State;
            if (use3D)
            {
                VisualElement cell = NewUI.UITK.E("cc-sc cc-sc-3d adm-card");
                NewUI.UITK.Card3D.DriveCellHeight(cell);
                presetStage.Add(cell, new CardInCollection(card, lvl, state, 0), false, false, false, false);
                NewUI.UITK.OnClick(cell, () => Services.ShowCardInfos(card, lvl, state));
                grid.Add(cell);
            }
            else
            {
                grid.Add(NewUI.UITK.CardTile(card, lvl, state, null));
            }
        }
        cards.Add(grid);
        adsBox.Add(cards);
        if (use3D)
        {
            presetStage.StartTick(cards);
            // While 3D is active, a check every 400 ms waits for the site modal to close, then
            // pauses itself and releases the render texture. watch is declared first so the lambda
            // can pause it. Detaching the container also releases the texture.
            IVisualElementScheduledItem watch = null;
            watch = cards.schedule.Execute(() =>
            {
                if (NewUI.SiteModal.IsOpen) return;
                watch.Pause();
                presetStage.ReleaseRT();
            }).Every(400);
            cards.RegisterCallback<DetachFromPanelEvent>(_ => presetStage.ReleaseRT());
        }

        // "Change clans" returns to AdsPicker, which keeps the presenter's room and marks tiles
        // from its current selection.
        VisualElement foot = NewUI.UITK.E("adm-foot");
        foot.Add(NewUI.UITK.Btn("btn back-gold komik adm-back", T._("Change clans"), AdsPicker));
        Label save = NewUI.UITK.Btn("gbtn room-play adm-gen", T._("Save deck").ToUpperInvariant(), SaveGenerated);
        NewUI.UITK.ApplyGoldRelief(save);
        foot.Add(save);
        adsBox.Add(foot);
    }

    // ===== Sheet =====
    private void MountSheet()
    {
        // Builds the sheet skeleton on a cleared root. While closed, the root ignores picking so
        // input reaches the UI beneath; Open switches it to Position.
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.pickingMode = PickingMode.Ignore;

        // Tapping the dimmed backdrop closes the sheet.
        scrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        VisualElement head = NewUI.UITK.E("sh-head");
        // The title icon and glyph stay hidden until Begin supplies one.
        titleIcon = new Image { scaleMode = ScaleMode.ScaleToFit };
        titleIcon.AddToClassList("sh-title-logo");
        titleIcon.style.display = DisplayStyle.None;
        head.Add(titleIcon);
        titleFa = NewUI.UITK.L("fa fa-title", "");
        titleFa.style.display = DisplayStyle.None;
        head.Add(titleFa);
        VisualElement titles = NewUI.UITK.E(null);
        titles.style.flexGrow = 1f;
        titleLbl = NewUI.UITK.L("h3", "");
        titles.Add(titleLbl);
        subLbl = NewUI.UITK.L("sub", "");
        titles.Add(subLbl);
        head.Add(titles);
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);

        // A minHeight of 0 lets the flex-grown scroll view shrink inside the sheet, so long
        // content scrolls instead of stretching the sheet.
        ScrollView sv = NewUI.UITK.SheetScroll(null);
        sv.style.flexGrow = 1f;
        sv.style.minHeight = 0f;
        scroll = sv;
        body = NewUI.UITK.E(null);
        sv.Add(body);
        sheet.Add(sv);

        // Area below the scroll view for a fixed element (the Generate button); hidden whenever
        // empty.
        pinned = NewUI.UITK.E("dt-pinned");
        pinned.style.display = DisplayStyle.None;
        sheet.Add(pinned);
        // Keeps the pinned area clear of the bottom safe-area inset. For example, an inset of 34
        // gives a bottom padding of 46.
        root.RegisterCallback<GeometryChangedEvent>(ev =>
        {
            NewUI.UITK.GetSafeArea(root, out _, out float bottomInset);
            pinned.style.paddingBottom = 12f + bottomInset;
        });
        // Swiping the scroll content closes the sheet through Hide, the same path as the close
        // button.
        NewUI.UITK.EnableSheetSwipe(sv, sheet, Hide);
        root.Add(sheet);
    }

    /// <summary>
    /// Resets the shared sheet for a new page, so callers add their content afterwards. The icon
    /// shows only with a sprite, and the glyph only when it is non-empty.
    /// </summary>
    private void Begin(string title, string sub, Sprite icon = null, string faGlyph = null)
    {
        ClearPreset3D();
        ClearPinned();
        titleLbl.text = title;
        subLbl.text = sub;
        body.Clear();
        titleIcon.sprite = icon;
        titleIcon.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
        titleFa.text = faGlyph ?? "";
        titleFa.style.display = string.IsNullOrEmpty(faGlyph) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // ===== Decks =====
    public void ShowDecks(Action<int> onPick, Action onNew) => composition.ShowDecks(onPick, onNew);

    private void ShowDecksSheet(Action<int> onPick, Action onNew)
    {
        // Before Build, the request is stored and replayed with the same callbacks once mounted.
        if (!built)
        {
            pendingShow = () => ShowDecksSheet(onPick, onNew);
            return;
        }
        deckPick = onPick;
        deckNew = onNew;
        Begin(T._("Decks"), T._("Pick, create or delete a deck"));
        RenderDeckList();
        Open();
    }

    /// <summary>
    /// Lists the presenter's decks by key, or shows "No deck." when there are none. Clicking the
    /// current deck only closes the sheet; any other row closes it and passes its key to deckPick.
    /// Only non-current rows get a Delete button.
    /// </summary>
    private void RenderDeckList()
    {
        body.Clear();
        if (!presenter.HasDecks)
        {
            body.Add(NewUI.UITK.L("empty-note muted", T._("No deck.")));
            return;
        }
        List<int> keys = presenter.DeckKeys();
        foreach (int key in keys)
        {
            Deck deck = presenter.DeckAt(key);
            bool isCurrent = presenter.IsCurrent(key);
            // Per-row copy of the key captured by the handlers.
            int k = key;
            VisualElement row = NewUI.UITK.E(isCurrent ? "preset on" : "preset");
            if (isCurrent) NewUI.UITK.SetSelectionGlow(row, true, NewUI.UITK.GlowGold, 12f, 13f, 0.55f);
            VisualElement info = NewUI.UITK.E(null);
            info.style.flexGrow = 1f;
            VisualElement clans = NewUI.UITK.E("deck-clans");
            info.Add(NewUI.UITK.L("pn komik", DeckToolsPresenter.DeckName(deck)));
            info.Add(clans);
            if (isCurrent) info.Add(NewUI.UITK.L("pd", T._("current")));
            info.Add(NewUI.UITK.DeckMeta(deck, clans));
            row.Add(info);
            NewUI.UITK.OnClick(row, () =>
            {
                Hide();
                if (!isCurrent) deckPick?.Invoke(k);
            });
            if (!isCurrent)
            {
                Label del = NewUI.UITK.Btn("btn sm red", T._("Delete"), () => presenter.AskDeleteDeck(deck, k));
                // Keeps the Delete button's ClickEvent from propagating to the row.
                del.RegisterCallback<ClickEvent>(e => e.StopPropagation());
                row.Add(del);
            }
            body.Add(row);
        }
        // Offers "New deck" only when the presenter allows another deck beyond the current count;
        // for example, with 3 keys it asks CanAddDeck(3).
        if (presenter.CanAddDeck(keys.Count))
        {
            VisualElement row = NewUI.UITK.E("preset");
            VisualElement info = NewUI.UITK.E(null);
            info.style.flexGrow = 1f;
            info.Add(NewUI.UITK.L("pn komik", T._("New deck")));
            row.Add(info);
            NewUI.UITK.OnClick(row, () =>
            {
                Hide();
                deckNew?.Invoke();
            });
            body.Add(row);
        }
    }

    // ===== Format check =====
    public void ShowFormatCheck(Deck deck)
    {
        // A null deck is ignored. The sheet opens with a placeholder while formats load. Each
        // format's failing criteria come from the presenter: null skips the format, an empty list
        // marks it compatible, and otherwise each failing criterion is listed. If every format is
        // skipped, the "no format" note is shown.
        if (deck == null) return;
        if (!built)
        {
            pendingShow = () => ShowFormatCheck(deck);
            return;
        }
        Begin(T._("Gamemodes"), deck.Name);
        body.Add(NewUI.UITK.L("empty-note muted", "…"));
        Open();
        Services.GetAllDeckFormats(formats =>
        {
            body.Clear();
            if (formats == null || formats.Count == 0)
            {
                body.Add(NewUI.UITK.L("empty-note muted", T._("No format available")));
                return;
            }
            foreach (DeckFormat format in formats)
            {
                List<Criteria> failing = DeckToolsPresenter.Failing(format, deck);
                if (failing == null) continue;
                bool ok = failing.Count == 0;
                VisualElement box = NewUI.UITK.E(ok ? "dt-fmt ok" : "dt-fmt ko");
                VisualElement row = NewUI.UITK.E("dt-fmt-row");
                row.Add(NewUI.UITK.L("dt-fmt-name", format.Name));
                row.Add(NewUI.UITK.L(ok ? "dt-fmt-state ok" : "dt-fmt-state ko",
                    ok ? "✓ " + T._("Compatible") : "✗ " + T._("Not compatible")));
                box.Add(row);
                foreach (Criteria crit in failing)
                {
                    List<Card> offending = crit.OffendingCards(deck);
                    // A criterion that names cards lists them instead of its description; for
                    // example, offending cards A and B produce "Excluded characters: A, B".
                    string text = offending.Count == 0
                        ? crit.Description
                        : T._("Excluded characters") + ": " + string.Join(", ", offending.Select(x => x.Name));
                    box.Add(NewUI.UITK.TextOrRich("dt-fmt-crit", "• " + text, 14));
                }
                body.Add(box);
            }
            if (body.childCount == 0)
                body.Add(NewUI.UITK.L("empty-note muted", T._("No format available")));
        });
    }

    // ===== Presets =====
    public void ShowPresets()
    {
        // Closes this sheet and hands presets over to the collection view's presets tab.
        Hide();
        Services.OpenPresets();
    }

    public void ShowPreset(Preset preset)
    {
        Hide();
        Services.OpenPreset(preset);
    }

    /// <summary>
    /// Null-safe so page rebuilds work even when no 3D stage exists.
    /// </summary>
    private void ClearPreset3D() => presetStage?.Clear();

    // ===== Publish =====
    public void ShowPublish()
    {
        // Deferred until mounted, like the other Show methods.
        if (!built)
        {
            pendingShow = ShowPublish;
            return;
        }
        // Builds the publish form. The deck row and card grid are named so SelectDeck can find
        // them with Q. Decks are requested after Open, and selecting does nothing until they
        // arrive.
        Begin(T._("Publish a preset"), T._("Share one of your decks"));
        pubDeckIdx = -1;
        VisualElement deckRow = NewUI.UITK.E("set-row");
        deckRow.name = "pubDeckRow";
        deckRow.Add(NewUI.UITK.L("sl", T._("Deck")));
        VisualElement val = NewUI.UITK.E("set-val");
        val.Add(NewUI.UITK.L(null, T._("Select a deck")));
        val.Add(NewUI.UITK.L("cv", "›"));
        deckRow.Add(val);
        NewUI.UITK.OnClick(deckRow, SelectDeck);
        body.Add(deckRow);
        // Pressing Enter in the name field publishes; the description field has no submit action.
        pubName = Field(T._("Preset name"), false, Publish);
        pubDesc = Field(T._("Description"), true, null);
        VisualElement cards = NewUI.UITK.E("cgrid");
        cards.name = "pubCards";
        body.Add(cards);
        body.Add(NewUI.UITK.Btn("gbtn dt-publish", T._("Publish"), Publish));
        Open();
        NewUI.UINavMng.FocusInitial(deckRow);
        Services.GetDecks(gameObject, decks => pubDecks = decks);
    }

    /// <summary>
    /// Opens a choice of deck names with the current index preselected. On pick it updates the deck
    /// row label, fetches that deck's characters, stores them in Cards, then draws
    /// TemporaryCharacters into the grid, nothing when that is null. Cards absent from the
    /// collection are drawn from the CardInDeck itself.
    /// </summary>
    private void SelectDeck()
    {
        if (pubDecks == null) return;
        List<string> names = new List<string>();
        foreach (Deck deck in pubDecks) names.Add(deck.Name);
        Services.Choose(T._("Deck"), names, pubDeckIdx, i =>
        {
            pubDeckIdx = i;
            VisualElement row = body.Q("pubDeckRow");
            if (row != null)
            {
                VisualElement val = row.Q(className: "set-val");
                if (val != null)
                {
                    val.Clear();
                    val.Add(NewUI.UITK.L(null, pubDecks[i].Name));
                    val.Add(NewUI.UITK.L("cv", "›"));
                }
            }
            Services.GetDeckCharacters(pubDecks[i].ID, cards =>
            {
                pubDecks[i].Cards = cards;
                VisualElement grid = body.Q("pubCards");
                if (grid == null) return;
                grid.Clear();
                List<CardInDeck> chars = pubDecks[i].TemporaryCharacters;
                if (chars == null) return;
                foreach (CardInDeck cid in chars)
                    grid.Add(NewUI.UITK.CardTile(CollectionCards.ContainsKey(cid.ID) ? CollectionCards[cid.ID] : cid,
                        cid.Level, cid.State, null));
            });
        });
    }

    private void Publish()
    {
        // Publishing needs a chosen deck and a name that passes validation, and each failure
        // raises an alert.
        if (pubDeckIdx < 0)
        {
            Services.Alert(T._("Wait!"), T._("Select a deck to publish"));
            return;
        }
        string presetName = pubName.value;
        // ValidatePreset takes the name by ref and returns null when it is accepted. The name as
        // it stands afterwards is what gets published and appears in the success message.
        string error = PlayerNames.ValidatePreset(ref presetName);
        if (error != null)
        {
            Services.Alert(T._("Error"), error);
            return;
        }
        Services.PublishPreset(presetName, pubDesc.value,
            (List<Dictionary<string, object>>)pubDecks[pubDeckIdx].GetTemporaryCardsToSend(), () =>
            {
                Services.Alert(T._("Success"), T._("Preset {0} succesfully published", new object[] { presetName }));
                Hide();
            });
    }

    // ===== Auto-deck sheet =====
    private void ShowAutoDeckSheet(Room room)
    {
        // The deferral comes before the home-scene check, so that check happens when the request
        // is replayed.
        if (!built)
        {
            pendingShow = () => ShowAutoDeckSheet(room);
            return;
        }
        if (!Services.HomeAvailable) return;
        Begin(T._("Auto-deck"), T._("Pick a room, then clans"));
        Open();
        presenter.StartAutoDeck(room);
    }

    /// <summary>
    /// Shows the room step and focuses its first set-row. If a room is already chosen, the step
    /// auto-advances and the first set-row is the room header built by AdStepRoomHeader.
    /// </summary>
    private void AdRoomsLanded()
    {
        AdStepRoom(true);
        NewUI.UINavMng.FocusInitial(body.Q(className: "set-row"));
    }

    private void ClearPinned()
    {
        if (pinned == null) return;
        pinned.Clear();
        pinned.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Replaces any pinned content, so at most one element is pinned at a time.
    /// </summary>
    private void SetPinned(VisualElement el)
    {
        pinned.Clear();
        pinned.Add(el);
        pinned.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Room selector row. Choosing a room sets it on the presenter by index and moves on to clans.
    /// The "Change" button passes false so the selector stays visible even when a room is already
    /// set.
    /// </summary>
    private void AdStepRoom(bool autoAdvance = true)
    {
        body.Clear();
        ClearPinned();
        VisualElement row = NewUI.UITK.E("set-row");
        row.Add(NewUI.UITK.L("sl", T._("Room")));
        VisualElement val = NewUI.UITK.E("set-val");
        val.Add(NewUI.UITK.L(null, presenter.Room != null ? presenter.Room.Name : T._("Select a room")));
        val.Add(NewUI.UITK.L("cv", "›"));
        row.Add(val);
        NewUI.UITK.OnClick(row, () =>
        {
            List<string> names = new List<string>();
            foreach (Room r in presenter.Rooms) names.Add(r.Name);
            // IndexOf returns -1 when no room is chosen, so nothing is preselected.
            Services.Choose(T._("Room"), names, presenter.Rooms.IndexOf(presenter.Room), i =>
            {
                presenter.SetRoom(i);
                AdStepClans();
            });
        });
        body.Add(row);
        if (autoAdvance && presenter.Room != null) AdStepClans();
    }

    /// <summary>
    /// Clan step: room header, loading placeholder, and a pinned Generate button that stays
    /// disabled until RefreshGenerate enables it.
    /// </summary>
    private void AdStepClans()
    {
        ClearPreset3D();
        body.Clear();
        AdStepRoomHeader();
        adHost = NewUI.UITK.E("dt-clans");
        adHost.name = "adClans";
        body.Add(adHost);
        adHost.Add(NewUI.UITK.L("empty-note muted", "…"));
        Label gen = NewUI.UITK.Btn("gbtn dt-generate", T._("Generate"), OnGenerate);
        gen.name = "adGen";
        gen.SetEnabled(false);
        SetPinned(gen);
        presenter.LoadClans(composition.DropStaleClans);
    }

    /// <summary>
    /// Replaces the placeholder in adHost (set by AdStepClans) with one toggle per loaded clan,
    /// then updates Generate.
    /// </summary>
    private void AdClansLanded()
    {
        adHost.Clear();
        VisualElement grid = NewUI.UITK.E("dt-clangrid");
        foreach (Clan clan in presenter.Clans.Clans) grid.Add(ClanToggle(clan));
        adHost.Add(grid);
        RefreshGenerate();
    }

    private void AdStepRoomHeader()
    {
        VisualElement row = NewUI.UITK.E("set-row");
        row.Add(NewUI.UITK.L("sl", T._("Room") + " · " + (presenter.Room != null ? presenter.Room.Name : "")));
        row.Add(NewUI.UITK.Btn("btn sm", T._("Change"), () => AdStepRoom(false)));
        body.Add(row);
    }

    /// <summary>
    /// Sheet version of the clan tile. Selection shows as the "sel" class plus a purple glow, both
    /// re-read from the presenter after each toggle. Unlike the modal tile, clicking does not
    /// refresh the Generate button here.
    /// </summary>
    private VisualElement ClanToggle(Clan clan)
    {
        int compatible = presenter.Compatible(clan);
        VisualElement cell = NewUI.UITK.E("dt-clan");
        VisualElement art = NewUI.UITK.E("art");
        Sprite sprite = Services.ClanSpriteLow(clan);
        if (sprite != null)
        {
            art.style.backgroundImage = new StyleBackground(sprite);
            art.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        cell.Add(art);
        cell.Add(NewUI.UITK.L("dt-clan-n", clan.Name));
        cell.Add(NewUI.UITK.L("tiny t3", "\uE4DF " + compatible));
        if (presenter.IsSelected(clan))
        {
            cell.AddToClassList("sel");
            NewUI.UITK.SetSelectionGlow(cell, true, NewUI.UITK.GlowPurple, 12f, 13f, 0.55f);
        }
        NewUI.UITK.OnClick(cell, () =>
        {
            presenter.ToggleClan(clan);
            bool selected = presenter.IsSelected(clan);
            cell.EnableInClassList("sel", selected);
            NewUI.UITK.SetSelectionGlow(cell, selected, NewUI.UITK.GlowPurple, 12f, 13f, 0.55f);
        });
        NewUI.UITK.OnLongPress(cell, () => Services.ShowClan(clan), 500);
        return cell;
    }

    /// <summary>
    /// Finds Generate by name in the pinned area. It does nothing when the button is absent, as on
    /// the result step after ClearPinned.
    /// </summary>
    private void RefreshGenerate()
    {
        VisualElement gen = pinned.Q("adGen");
        if (gen == null) return;
        gen.SetEnabled(presenter.CanGenerate);
    }

    private void OnGenerate() => presenter.Generate();

    /// <summary>
    /// Sheet counterpart of AdsResult: rows of three, 3D cells when the stage is available, and
    /// tiles otherwise. No close watcher runs here; the render texture is released in FinishClose.
    /// </summary>
    private void AdStepResult()
    {
        ClearPreset3D();
        ClearPinned();
        body.Clear();
        string names = presenter.SelectedNames;
        body.Add(NewUI.UITK.L("acc-section komik", T._("Generated deck")));
        body.Add(NewUI.UITK.L("tiny t3", names));
        VisualElement holder = NewUI.UITK.E(null);
        holder.style.position = Position.Relative;
        bool use3D = presetStage != null && presetStage.Available;
        if (use3D) presetStage.EnsureLayer(holder, holder.childCount, "prof-sc-rt");
        VisualElement grid = NewUI.UITK.E("cgrid");
        NewUI.UITK.CardRowsOfThree(grid);
        foreach (CardInDeck cid in presenter.Generated)
        {
            if (!CollectionCards.ContainsKey(cid.ID)) continue;
            Card card = CollectionCards[cid.ID];
            int lvl = cid.Level;
            string state = cid.State;
            if (use3D)
            {
                VisualElement cell = NewUI.UITK.E("cc-sc cc-sc-3d");
                NewUI.UITK.Card3D.DriveCellHeight(cell);
                presetStage.Add(cell, new CardInCollection(card, lvl, state, 0), false, false, false, false);
                NewUI.UITK.OnClick(cell, () => Services.ShowCardInfos(card, lvl, state));
                grid.Add(cell);
            }
            else
            {
                grid.Add(NewUI.UITK.CardTile(card, lvl, state, null));
            }
        }
        holder.Add(grid);
        body.Add(holder);
        if (use3D) presetStage.StartTick(holder);

        VisualElement actions = NewUI.UITK.E("nx-actions");
        // "Change clans" re-runs AdStepClans, which reloads the clans for the current room.
        actions.Add(NewUI.UITK.Btn("btn sm", T._("Change clans"), AdStepClans));
        actions.Add(NewUI.UITK.Btn("btn sm primary", T._("Save deck"), SaveGenerated));
        body.Add(actions);
    }

    /// <summary>
    /// Shared by the modal and sheet results. It trims the entered name and saves the presenter's
    /// generated cards; once saved it closes the sheet, notifies the composition and confirms.
    /// </summary>
    private void SaveGenerated()
    {
        Services.AskDeckName(name =>
        {
            Services.SaveGeneratedDeck(presenter.Generated, name.Trim(), () =>
            {
                Hide();
                composition.Saved();
                Services.Alert(T._("Deck saved"), T._("Deck succesfully saved!"));
            });
        });
    }

    /// <summary>
    /// Appends an input box to body at call time, so call order sets the form layout. The
    /// placeholder label ignores picking so clicks reach the field, and it hides once the value is
    /// non-empty.
    /// </summary>
    private TextField Field(string placeholder, bool multiline = false, Action onSubmit = null)
    {
        VisualElement box = NewUI.UITK.E("search gp-input");
        box.style.alignSelf = Align.Stretch;
        if (multiline) box.AddToClassList("gp-input-big");
        TextField field = new TextField { multiline = multiline };
        Label ph = NewUI.UITK.L("search-ph", placeholder);
        ph.pickingMode = PickingMode.Ignore;
        field.Add(ph);
        field.RegisterValueChangedCallback(e =>
            ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None);
        TextFieldSubmit.SubmitOnEnter(field, onSubmit);
        box.Add(field);
        body.Add(box);
        return field;
    }

    /// <summary>
    /// Undoes FinishClose: the root takes pointer input again, the scrim and sheet gain "on", and
    /// the scroll returns to the top so every page starts at its beginning. CancelClose runs first
    /// on the sheet.
    /// </summary>
    private void Open()
    {
        NewUI.UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        // No-op before Build. FinishClose runs as the completion callback of CloseSheet.
        if (built) NewUI.UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    private void FinishClose()
    {
        presetStage?.ReleaseRT();
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    private void ReplayPendingShow()
    {
        // The field is cleared before invoking, so a request the replayed call stores is not wiped
        // afterwards.
        Action show = pendingShow;
        pendingShow = null;
        show?.Invoke();
    }
}
