/*
 * Bridges the collection's card-filter widgets to a CollectionCardFiltersPresenter that holds all
 * filter state and does the filtering. The presenter is built lazily on first use of P, with two
 * small adapters: FiltersData lets it read this view, the format selector and global card data,
 * and FiltersHost lets it ask the collection view to re-show cards. UI handlers and getters
 * forward to the presenter, and its Changed event calls Refresh, which copies presenter state back
 * into labels, range sliders and rarity images. Awake clears any PlayerPrefs entry under PREFS_KEY
 * before the presenter loads its state, so filter memory lives only in the static sessionFilters
 * field.
 */
using System;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UI;
using UR.Game.Screens;
using TMPro;
using UnityEngine.UI.Extensions;
using UR.Game.Screens.CollectionCardFilters;

public class FiltersUI : MonoBehaviour
{
    /// <summary>
    /// Used only by FiltersHost.ApplyFiltersAndShowCards; if it is unassigned, that call throws
    /// when the presenter asks for cards to be re-shown.
    /// </summary>
    [SerializeField] private CollectionView collectionView;

    [Header("Filters Button")]
    [SerializeField] private GameObject filtersBtn;
    public GameObject FiltersBtn
    {
        get { return filtersBtn; }
    }

    [Header("Reset filters")]
    [SerializeField] private GameObject resetFiltersBtn;

    [Header("Displayed evolutions")]
    [SerializeField] private TextMeshProUGUI displayedEvolutionsText;
    [Header("Active Boost")]
    [SerializeField] private TextMeshProUGUI activeBoostText;
    [Header("Sort by button")]
    [SerializeField] private TextMeshProUGUI sortByButtonText;
    [SerializeField] private GameObject sortByButtonArrow;
    [Header("Owned button")]
    [SerializeField] private TextMeshProUGUI ownedButtonText;

    [Header("Edition button")]
    [SerializeField] private TextMeshProUGUI editionButtonText;
    [SerializeField] private Image editionImg;
    [Header("Formats button")]
    [SerializeField] private TextMeshProUGUI formatsButtonText;
    public TextMeshProUGUI FormatsButtonText
    {
        get { return formatsButtonText; }
    }

    [Header("Formats button")]
    [SerializeField] private Image formatInvalidImg;
    public Image FormatInvalidImg
    {
        get { return formatInvalidImg; }
    }

    [Header("Formats button")]
    [SerializeField] private Image formatValidImg;
    public Image FormatValidImg
    {
        get { return formatValidImg; }
    }

    [Header("Power slider")]
    [SerializeField] private RangeSlider powerSlider;
    [SerializeField] private TextMeshProUGUI powerMinText;
    [SerializeField] private TextMeshProUGUI powerMaxText;

    [Header("Damages slider")]
    [SerializeField] private RangeSlider damagesSlider;
    [SerializeField] private TextMeshProUGUI damagesMinText;
    [SerializeField] private TextMeshProUGUI damagesMaxText;

    [Header("Stars slider")]
    [SerializeField] private RangeSlider starsSlider;
    [SerializeField] private TextMeshProUGUI starsMinText;
    [SerializeField] private TextMeshProUGUI starsMaxText;

    [Header("Rarities buttons")]
    [SerializeField] private Image commonImg;
    [SerializeField] private Image uncommonImg;
    [SerializeField] private Image rareImg;
    [SerializeField] private Image legendaryImg;
    [SerializeField] private Image collectorImg;

    [Header("FormatsUI")]
    [SerializeField] private FormatsUI formatsUI;

    public FormatsUI FormatsUI
    {
        get { return formatsUI; }
    }

    /// <summary>
    /// FiltersData reads view.formatsUI on every call, so the presenter sees a replaced selector
    /// right away, with no rebuild.
    /// </summary>
    public void SetFormatsUI(FormatsUI f)
    {
        formatsUI = f;
    }

    [SerializeField] private TMP_InputField searchInputField;

    public TMP_InputField SearchInputField
    {
        get { return searchInputField; }
    }

    /// <summary>
    /// Reads the TMP input field when one is assigned and otherwise falls back to uitkSearchText;
    /// the setter always stores the value in uitkSearchText and also writes it into the field when
    /// the field exists.
    /// </summary>
    public string SearchText
    {
        get { return searchInputField != null ? searchInputField.text : uitkSearchText; }
        set
        {
            uitkSearchText = value;
            if (searchInputField != null)
                searchInputField.text = value;
        }
    }

    /// <summary>
    /// Starts as an empty string and is the fallback value of SearchText when no input field is
    /// assigned.
    /// </summary>
    private string uitkSearchText = "";

    // Session-only memory of this run's filter settings (not per-account): it resets
    // on app restart and is shared across accounts within a run.
    private const string PREFS_KEY = "collection.filters";
    /// <summary>
    /// Being static, the value outlives any single FiltersUI instance, and the presenter reaches it
    /// only through FiltersData.SessionFilters.
    /// </summary>
    private static string sessionFilters;

    private CollectionCardFiltersPresenter presenter;
    public CollectionCardFiltersPresenter Presenter { get { return presenter; } }
    /// <summary>
    /// Created together with the presenter in P, for the platform returned by
    /// NewUI.UiPlatforms.Current().
    /// </summary>
    IFiltersUIComposition composition; IFiltersUIComposition CreateComposition(UR.Game.Screens.UiPlatform p) { return UR.Game.Screens.UiCompositions.Create<IFiltersUIComposition>(p); }

    /// <summary>
    /// Every getter and handler goes through P, so the presenter exists before any of them runs,
    /// Awake included; the public Presenter property returns the field as is and is null until P is
    /// first read. The Changed subscription makes each presenter change re-render this view.
    /// </summary>
    CollectionCardFiltersPresenter P
    {
        get
        {
            if (presenter == null)
            {
                presenter = new CollectionCardFiltersPresenter(new FiltersData(this), new FiltersHost(this));
                presenter.Changed += (_) => Refresh();
                composition = CreateComposition(NewUI.UiPlatforms.Current());
            }
            return presenter;
        }
    }

    /// <summary>
    /// HasFormats reports whether a format selector is assigned; FormatIndex, SetFormatIndex and
    /// ResetFormat dereference view.formatsUI directly.
    /// </summary>
    sealed class FiltersData : ICollectionCardFiltersData
    {
        readonly FiltersUI view;
        public FiltersData(FiltersUI view) { this.view = view; }

        public List<string> UnlockedSkins { get { return GameMng.Instance.ClientParameters.UnlockedSkins; } }
        public string SearchText { get { return view.SearchText; } }
        public bool HasFormats { get { return view.formatsUI != null; } }
        public int FormatIndex { get { return view.formatsUI.CurrentFormatIndex; } }
        public void SetFormatIndex(int index) { view.formatsUI.SetFormatIndex(index); }
        public void ResetFormat() { view.formatsUI.ResetFilterButton(); }
        /// <summary>
        /// True only when the card has a boost entry whose EndTimestamp is later than
        /// AcuteUtils.Timestamp: with an end of 1000, a time of 999 gives true and a time of 1000
        /// gives false.
        /// </summary>
        public bool HasActiveBoost(int cardId)
        {
            return CardsDB.Instance.CardsBoosts.ContainsKey(cardId) && CardsDB.Instance.CardsBoosts[cardId].EndTimestamp > AcuteUtils.Timestamp;
        }
        public string SessionFilters { get { return sessionFilters; } set { sessionFilters = value; } }
    }

    /// <summary>
    /// The presenter's only call back into the screen; it forwards to the collection view so the
    /// filtered cards get redrawn.
    /// </summary>
    sealed class FiltersHost : ICollectionCardFiltersHost
    {
        readonly FiltersUI view;
        public FiltersHost(FiltersUI view) { this.view = view; }
        public void ApplyFiltersAndShowCards() { view.collectionView.ApplyFiltersAndShowCards(); }
    }

    //  Presenter front for the renderers (deck/locked counts) and other screens;
    //  computation lives in the presenter.
    public bool HasAppliedFilters() { return P.HasAppliedFilters(); }
    public int AppliedFiltersCount() { return P.AppliedFiltersCount(); }

    public int StarsMin { get { return P.StarsMin; } }
    public int StarsMax { get { return P.StarsMax; } }
    public int PowerMin { get { return P.PowerMin; } }
    public int PowerMax { get { return P.PowerMax; } }
    public int DamagesMin { get { return P.DamagesMin; } }
    public int DamagesMax { get { return P.DamagesMax; } }
    public int EditionIndex { get { return P.EditionIndex; } }
    public int SortByIndex { get { return P.SortByIndex; } }
    public bool SortByDesc { get { return P.SortByDesc; } }
    public int OwnedIndex { get { return P.OwnedIndex; } }
    public int DisplayedEvolutionsIndex { get { return P.DisplayedEvolutionsIndex; } }
    public int ActiveBoostIndex { get { return P.ActiveBoostIndex; } }
    public int FormatIndex { get { return P.FormatIndex; } }
    public bool ShowCommons { get { return P.ShowCommons; } }
    public bool ShowUncommons { get { return P.ShowUncommons; } }
    public bool ShowRares { get { return P.ShowRares; } }
    public bool ShowLegendaries { get { return P.ShowLegendaries; } }
    public bool ShowCollectors { get { return P.ShowCollectors; } }

    /// <summary>
    /// The PlayerPrefs entry is deleted first, so filters cannot come back from disk. Reading P
    /// then builds the presenter before LoadPrefs is called on it.
    /// </summary>
    private void Awake()
    {
        if (PlayerPrefs.HasKey(PREFS_KEY)) { PlayerPrefs.DeleteKey(PREFS_KEY); }
        P.LoadPrefs();
    }

    /// <summary>
    /// Uses the field rather than P, so a component that never built a presenter does not create
    /// one only to dispose it.
    /// </summary>
    private void OnDestroy()
    {
        presenter?.Dispose();
    }

    static string StateName(EditionSpec e) { return RarityConfig.GetStateName(e.Rarity, e.State, e.Meteora, e.Leader, e.Oculus, e.Noel, e.Miss); }
    /// <summary>
    /// An edition whose State is "i" shows its bare state name; every other state has the name
    /// inserted into the EditionKey translation.
    /// </summary>
    static string EditionLabel(EditionSpec e) { return e.State == "i" ? StateName(e) : T._(CollectionCardFiltersPresenter.EditionKey, StateName(e)); }
    static Sprite StateIcon(EditionSpec e) { return CommonAssetsMng.Instance.GetStateIcon(e.Rarity, e.State, e.Meteora, e.Leader, e.Oculus, e.Noel, e.Miss); }

    //  UIToolkit needs the full edition option lists.
    public List<int> GetAvailableEditionIndexes() { return P.AvailableEditionIndexes(); }
    /// <summary>
    /// Index 0 becomes the all-editions text. This list and GetEditionOptionSprites walk the same
    /// indexes, so their entries line up position by position.
    /// </summary>
    public List<string> GetEditionOptions()
    {
        List<string> l = new List<string>();
        foreach (int i in GetAvailableEditionIndexes())
            l.Add(i == 0 ? T._(CollectionCardFiltersPresenter.AllEditionsKey) : EditionLabel(CollectionCardFiltersPresenter.Edition(i)));
        return l;
    }
    public List<Sprite> GetEditionOptionSprites()
    {
        List<Sprite> l = new List<Sprite>();
        foreach (int i in GetAvailableEditionIndexes())
            l.Add(StateIcon(CollectionCardFiltersPresenter.Edition(i)));
        return l;
    }

    /// <summary>
    ///  UIToolkit filter sheet: bulk-assign every filter, recompute, refresh.
    /// </summary>
    public void ApplyFromSheet(int starsMn, int starsMx, int pMn, int pMx, int dMn, int dMx,
        bool com, bool unc, bool rar, bool leg, bool col,
        int edition, int sort, bool desc, int owned, int evo, int boost, int format)
    {
        P.ApplyFromSheet(starsMn, starsMx, pMn, pMx, dMn, dMx, com, unc, rar, leg, col,
            edition, sort, desc, owned, evo, boost, format);
    }

    public void SetOwnedIndex(int i) { P.SetOwnedIndex(i); }
    public void SetSort(int index, bool desc) { P.SetSort(index, desc); }
    public void SetEditionIndex(int i) { P.SetEditionIndex(i); }
    public void SetRarityOnly(int rarity) { P.SetRarityOnly(rarity); }
    public void ResetFiltersForSheet() { P.ResetFiltersForSheet(); }

    /// <summary>
    /// Re-renders presenter state each time the component is enabled, then asks the format selector
    /// to reload deck formats when one is assigned.
    /// </summary>
    protected void OnEnable()
    {
        Refresh();
        if (formatsUI != null)
        {
            formatsUI.ReloadDecksFormats();
        }
    }

    /// <summary>
    /// Sets the factions and then filters with a null clan, which FilterCards passes to both
    /// SetClan and Filter.
    /// </summary>
    public void FilterByFaction(string[] codenames, List<CardInCollection> cards, Action<List<CardInCollection>> onCardsFiltered)
    {
        P.SetFactions(codenames);
        FilterCards(null, cards, onCardsFiltered);
    }

    /// <summary>
    /// SetClan runs first, so HasAppliedFilters and Filter both see the new clan. The reset button
    /// is shown only while the presenter reports applied filters, and the callback runs
    /// synchronously unless it is null.
    /// </summary>
    public void FilterCards(Clan clan, List<CardInCollection> cards, Action<List<CardInCollection>> onCardsFiltered)
    {
        P.SetClan(clan);
        if (resetFiltersBtn != null) { resetFiltersBtn.SetActive(HasAppliedFilters()); }

        List<CardInCollection> filtered = P.Filter(clan, cards);
        if (onCardsFiltered != null) { onCardsFiltered(filtered); }
    }

    /// <summary>
    ///  Kept for the renderers/collection view (presenter's grid-cell overlay rule).
    /// </summary>
    public bool ShouldDisable(CardInCollection card) { return P.ShouldDisable(card); }

    /// <summary>
    /// An index outside keys leaves the text unchanged and does not throw; the text object must
    /// carry a Translatable component.
    /// </summary>
    static void Translate(TextMeshProUGUI text, string[] keys, int index)
    {
        if (index < 0 || index >= keys.Length) { return; }
        text.GetComponent<Translatable>().T_Start(keys[index]).Translate();
    }

    /// <summary>
    /// Sets the width (sizeDelta.x) of each value label's parent to 90, or to 0 to hide one. With
    /// top 9: min 9 and max 9 hides the max bubble; min 0 and max 1 hides the min bubble; min 3 and
    /// max 7 keeps both at 90. The min check wins when both conditions hold.
    /// </summary>
    static void RangeBubbles(TextMeshProUGUI minText, TextMeshProUGUI maxText, int min, int max, int top)
    {
        float minShowingPercent = 90f;
        float maxShowingPercent = 90f;

        if (min >= top) { maxShowingPercent = 0f; }
        else if (max <= 1) { minShowingPercent = 0f; }

        RectTransform minTextRect = minText.transform.parent.GetComponent<RectTransform>();
        RectTransform maxTextRect = maxText.transform.parent.GetComponent<RectTransform>();

        minTextRect.sizeDelta = new Vector2(minShowingPercent, minTextRect.sizeDelta.y);
        maxTextRect.sizeDelta = new Vector2(maxShowingPercent, maxTextRect.sizeDelta.y);
    }

    /// <summary>
    ///  Renders the presenter's state.
    /// </summary>
    public void Refresh()
    {
        // Returns without doing anything when displayedEvolutionsText is unassigned; past this
        // point, none of the other widget references are null-checked.
        if (displayedEvolutionsText == null) { return; }
        CollectionCardFiltersPresenter p = P;

        Translate(displayedEvolutionsText, CollectionCardFiltersPresenter.EvolutionKeys, p.DisplayedEvolutionsIndex);
        Translate(activeBoostText, CollectionCardFiltersPresenter.BoostKeys, p.ActiveBoostIndex);
        Translate(sortByButtonText, CollectionCardFiltersPresenter.SortKeys, p.SortByIndex);
        // The arrow is turned -90 degrees around Z for descending order and +90 for ascending.
        sortByButtonArrow.transform.localRotation = Quaternion.Euler(0, 0, p.SortByDesc ? -90f : 90f);
        Translate(ownedButtonText, CollectionCardFiltersPresenter.OwnedKeys, p.OwnedIndex);

        EditionSpec ed = CollectionCardFiltersPresenter.Edition(p.EditionIndex);
        // The all-editions entry is translated from its key via T_Start; any other edition passes
        // its already-built label through X_Start.
        if (p.EditionIndex == 0) { editionButtonText.GetComponent<Translatable>().T_Start(CollectionCardFiltersPresenter.AllEditionsKey).Translate(); }
        else { editionButtonText.GetComponent<Translatable>().X_Start(EditionLabel(ed)).Translate(); }
        editionImg.sprite = StateIcon(ed);

        powerSlider.LowValue = p.PowerMin;
        powerSlider.HighValue = p.PowerMax;
        powerMinText.text = p.PowerMin.ToString();
        powerMaxText.text = p.PowerMax.ToString();
        // The last argument is the range top used by RangeBubbles: 9 for power and damages, 5 for
        // stars.
        RangeBubbles(powerMinText, powerMaxText, p.PowerMin, p.PowerMax, 9);

        damagesSlider.LowValue = p.DamagesMin;
        damagesSlider.HighValue = p.DamagesMax;
        damagesMinText.text = p.DamagesMin.ToString();
        damagesMaxText.text = p.DamagesMax.ToString();
        RangeBubbles(damagesMinText, damagesMaxText, p.DamagesMin, p.DamagesMax, 9);

        starsSlider.LowValue = p.StarsMin;
        starsSlider.HighValue = p.StarsMax;
        starsMinText.text = p.StarsMin.ToString();
        starsMaxText.text = p.StarsMax.ToString();
        RangeBubbles(starsMinText, starsMaxText, p.StarsMin, p.StarsMax, 5);

        // Each rarity image is visible only while that rarity is included, so toggling a rarity
        // flips its image on the next Refresh.
        commonImg.gameObject.SetActive(p.ShowCommons);
        uncommonImg.gameObject.SetActive(p.ShowUncommons);
        rareImg.gameObject.SetActive(p.ShowRares);
        legendaryImg.gameObject.SetActive(p.ShowLegendaries);
        collectorImg.gameObject.SetActive(p.ShowCollectors);
    }

    /// <summary>
    /// Maps each translated key to a null sprite in key order, so a popup position equals the key
    /// index; two keys that translate to the same text make Add throw.
    /// </summary>
    static Dictionary<string, Sprite> Options(string[] keys)
    {
        Dictionary<string, Sprite> d = new Dictionary<string, Sprite>();
        foreach (string s in keys) { d.Add(T._(s), null); }
        return d;
    }

    /* Displayed evolutions */
    public void OnDisplayedEvolution()
    {
        // Preselects the current index, and the chosen position goes straight to SelectEvolution
        // because the options follow EvolutionKeys order.
        GenericSelectorPopup.Instance.ShowOptions(Options(CollectionCardFiltersPresenter.EvolutionKeys), P.DisplayedEvolutionsIndex, new Action<int>(P.SelectEvolution));
    }
    /// <summary>
    /// Previous and next step the index by one; the presenter decides how the ends of the list are
    /// handled.
    /// </summary>
    public void OnPreviousEvolution() { P.StepEvolution(-1); }
    public void OnNextEvolution() { P.StepEvolution(1); }

    /* Active boost */
    public void OnActiveBoost()
    {
        GenericSelectorPopup.Instance.ShowOptions(Options(CollectionCardFiltersPresenter.BoostKeys), P.ActiveBoostIndex, new Action<int>(P.SelectBoost));
    }
    public void OnPreviousActiveBoost() { P.StepBoost(-1); }
    public void OnNextActiveBoost() { P.StepBoost(1); }
    public void ForceToEvolveOnly() { P.ForceToEvolveOnly(); }

    /* Sort by */
    public void OnSortBy()
    {
        GenericSelectorPopup.Instance.ShowOptions(Options(CollectionCardFiltersPresenter.SortKeys), P.SortByIndex, new Action<int>(P.SelectSort));
    }
    public void OnPreviousSortBy() { P.StepSort(-1); }
    public void OnNextSortBy() { P.StepSort(1); }
    /// <summary>
    /// Only flips ascending/descending; the sort key index stays the same.
    /// </summary>
    public void OnSortByArrow() { P.FlipSortOrder(); }

    /* Owned */
    public void OnOwned()
    {
        GenericSelectorPopup.Instance.ShowOptions(Options(CollectionCardFiltersPresenter.OwnedKeys), P.OwnedIndex, new Action<int>(P.SelectOwned));
    }
    public void OnPreviousOwned() { P.StepOwned(-1); }
    public void OnNextOwned() { P.StepOwned(1); }

    /* Edition */
    public void OnEdition()
    {
        Dictionary<string, Sprite> d = new Dictionary<string, Sprite>();
        // Entry 0 is "all editions"; the popup position is mapped to its edition index through
        // the listed indexes. Two editions with the same label would make Add throw.
        d.Add(T._(CollectionCardFiltersPresenter.AllEditionsKey), StateIcon(CollectionCardFiltersPresenter.Edition(0)));
        List<int> listed = new List<int> { 0 };
        foreach (int i in P.SelectorEditionIndexes())
        {
            EditionSpec e = CollectionCardFiltersPresenter.Edition(i);
            d.Add(EditionLabel(e), StateIcon(e));
            listed.Add(i);
        }
        // The popup position is mapped back through listed. With listed {0, 4, 7} and EditionIndex
        // 7, position 2 is preselected, and picking position 1 calls SelectEdition(4). If the
        // current edition is not listed, IndexOf gives -1, which is passed as the preselected
        // position.
        GenericSelectorPopup.Instance.ShowOptions(d, listed.IndexOf(P.EditionIndex), pos => P.SelectEdition(listed[pos]));
    }
    public void OnPreviousEdition() { P.StepEdition(-1); }
    public void OnNextEdition() { P.StepEdition(1); }

    /* Formats */
    public void OnFormats() { formatsUI.Show(); }
    public void OnCloseFormats() { formatsUI.gameObject.SetActive(false); }
    // Power, damages and stars sliders
    public void OnPower(float min, float max) { P.SetPower(min, max); }
    public void OnDamages(float min, float max) { P.SetDamages(min, max); }
    public void OnStars(float min, float max) { P.SetStars(min, max); }

    // Rarities
    public void OnCommon() { P.ToggleCommons(); }
    public void OnUncommon() { P.ToggleUncommons(); }
    public void OnRare() { P.ToggleRares(); }
    public void OnLegendary() { P.ToggleLegendaries(); }
    public void OnCollector() { P.ToggleCollectors(); }
}
