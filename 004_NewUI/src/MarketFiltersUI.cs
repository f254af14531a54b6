/*
 * Drives the market filter panel as a thin view over a presenter that holds the filter state and
 * filtering logic. The presenter is created on first use of P with two adapters: one reads game
 * data, search text and saved preferences, the other asks the market view to reapply filters or
 * reload. Each presenter change triggers Refresh, which copies state into buttons, sliders, rarity
 * tints and price fields. UI callbacks and popup choices write back only through the presenter,
 * and most public members just forward to it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UR.Game.Screens;

public class MarketFiltersUI : MonoBehaviour
{
    [SerializeField]
    private MarketView marketView;

    [Header("Filters Button")]
    [SerializeField]
    private GameObject filtersBtn;

    [Header("Reset filters")]
    [SerializeField]
    private GameObject resetFiltersBtn;

    [Header("Sort by button")]
    [SerializeField]
    private TextMeshProUGUI sortByButtonText;
    [SerializeField]
    private GameObject sortByButtonArrow;

    [Header("Owned button")]
    [SerializeField]
    private TextMeshProUGUI ownedButtonText;

    [Header("Edition button")]
    [SerializeField]
    private TextMeshProUGUI editionButtonText;
    [SerializeField]
    private Image editionImg;

    [Header("Clintz price range")]
    [SerializeField]
    private TMP_InputField minClintzInputField;
    [SerializeField]
    private TMP_InputField maxClintzInputField;

    [Header("Power slider")]
    [SerializeField]
    private RangeSlider powerSlider;
    [SerializeField]
    private TextMeshProUGUI powerMinText;
    [SerializeField]
    private TextMeshProUGUI powerMaxText;

    [Header("Damages slider")]
    [SerializeField]
    private RangeSlider damagesSlider;
    [SerializeField]
    private TextMeshProUGUI damagesMinText;
    [SerializeField]
    private TextMeshProUGUI damagesMaxText;

    [Header("Stars slider")]
    [SerializeField]
    private RangeSlider starsSlider;
    [SerializeField]
    private TextMeshProUGUI starsMinText;
    [SerializeField]
    private TextMeshProUGUI starsMaxText;

    [Header("Rarities buttons")]
    [SerializeField]
    private Image commonImg;
    [SerializeField]
    private Image uncommonImg;
    [SerializeField]
    private Image rareImg;
    [SerializeField]
    private Image legendaryImg;
    [SerializeField]
    private Image collectorImg;

    [SerializeField]
    private TMP_InputField searchInputField;

    /// <summary>
    /// The host adapter's ApplyFilters and Reload go to the view set here, so it must be bound
    /// before the presenter calls them.
    /// </summary>
    public void BindMarketView(MarketView mv)
    {
        marketView = mv;
    }

    public GameObject FiltersBtn => filtersBtn;

    public TMP_InputField SearchInputField => searchInputField;

    /// <summary>
    /// Reads the input field when one is assigned, otherwise uitkSearchText; the setter always
    /// stores the value in uitkSearchText and also writes it into the field when present.
    /// </summary>
    public string SearchText
    {
        get => searchInputField != null
            ? searchInputField.text
            : uitkSearchText;
        set
        {
            uitkSearchText = value;
            if (searchInputField != null) searchInputField.text = value;
        }
    }
    private string uitkSearchText = "";

    /// <summary>
    /// Tint for rarity buttons whose rarity is filtered out; shown rarities use white.
    /// </summary>
    static readonly Color RarityOff = new Color(0.3f, 0.3f, 0.3f);

    UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter presenter;
    IMarketFiltersUIComposition composition;

    IMarketFiltersUIComposition CreateComposition(UR.Game.Screens.UiPlatform p) =>
        UR.Game.Screens.UiCompositions.Create<IMarketFiltersUIComposition>(p);

    /// <summary>
    /// The first access creates the presenter, subscribes Refresh to its Changed event and builds
    /// the composition for the current platform; later accesses return the same instance, so the
    /// subscription is made once.
    /// </summary>
    UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter P
    {
        get
        {
            if (presenter == null)
            {
                presenter = new UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter(new MarketFiltersData(this), new MarketFiltersHost(this));
                presenter.Changed += _ => Refresh();
                composition = CreateComposition(NewUI.UiPlatforms.Current());
            }
            return presenter;
        }
    }

    /// <summary>
    /// Adapter that gives the presenter game state, the search text and the persisted filter
    /// string.
    /// </summary>
    sealed class MarketFiltersData : UR.Game.Screens.MarketOfferFilters.IMarketOfferFiltersData
    {
        readonly MarketFiltersUI view;
        public MarketFiltersData(MarketFiltersUI view) { this.view = view; }
        public List<string> UnlockedSkins => GameMng.Instance.ClientParameters.UnlockedSkins;
        public string SearchText => view.SearchText;
        public bool LotsOpen => MarketHandler.LotsOpen;
        public void LoadFormats(System.Action<List<DeckFormat>> done) => DeckFormatsCache.Load(done);
        public DeckFormat NoRestrictions() => new DeckFormat(T._("No restrictions"), true);
        public bool FormatExcludes(DeckFormat format, CardInMarket card) => DeckFormatsCache.Excludes(format, card);
        /// <summary>
        /// True only when the cards database exists and holds a non-null boost for the card whose
        /// end timestamp is still in the future.
        /// </summary>
        public bool IsBoosted(int cardId) => CardsDB.Instance != null && CardsDB.Instance.CardsBoosts.TryGetValue(cardId, out CardBoost b) && b != null && b.EndTimestamp > AcuteUtils.Timestamp;
        /// <summary>
        /// Null rather than zero when there is no player manager or no logged-in player.
        /// </summary>
        public long? PlayerClintz => PlayerMng.Instance == null || PlayerMng.Instance.Player == null ? (long?)null : PlayerMng.Instance.Player.Clintz;
        /// <summary>
        /// An absent key reads as an empty string; writing null deletes the key, while any other
        /// value is stored and saved at once.
        /// </summary>
        public string SavedFilters
        {
            get => PlayerPrefs.GetString(PREFS_KEY, "");
            set { if (value == null) PlayerPrefs.DeleteKey(PREFS_KEY); else { PlayerPrefs.SetString(PREFS_KEY, value); PlayerPrefs.Save(); } }
        }
    }

    /// <summary>
    /// Adapter through which the presenter asks for filters to be applied or for the market to
    /// reload.
    /// </summary>
    sealed class MarketFiltersHost : UR.Game.Screens.MarketOfferFilters.IMarketOfferFiltersHost
    {
        readonly MarketFiltersUI view;
        public MarketFiltersHost(MarketFiltersUI view) { this.view = view; }
        public void ApplyFilters() => view.marketView.ApplyFilters();
        public void Reload() => view.marketView.Refresh();
        /// <summary>
        /// Goes through HomeScene's market view rather than the bound one, and does nothing when
        /// the scene or its view is missing.
        /// </summary>
        public void ApplyFiltersIfShown()
        {
            if (HomeScene.Instance != null && HomeScene.Instance.MarketView != null) HomeScene.Instance.MarketView.ApplyFilters();
        }
    }

    public UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter Presenter => P;

    /// <summary>
    /// Reading P here creates the presenter before Start is called on it.
    /// </summary>
    private void Awake()
    {
        P.Start();
    }

    void OnDestroy()
    {
        // Uses the field rather than P, so a presenter is never created just to be disposed.
        presenter?.Dispose();
    }

    public int EditionIndex => P.EditionIndex;
    public int SaleKindIndex => P.SaleKindIndex;
    public string SaleKind => P.SaleKind;
    public bool HideNegotiable => P.HideNegotiable;
    public bool HideNegotiableSetting => P.HideNegotiableSetting;

    public bool HasAppliedFilters() => P.HasAppliedFilters();
    public int AppliedFiltersCount() => P.AppliedFiltersCount();
    public void ResetFiltersForSheet() => P.ResetFiltersForSheet();
    public void SetSaleFilters(int kind, bool hide) => P.SetSaleFilters(kind, hide);
    /// <summary>
    /// Repaints from the presenter state each time the panel is shown.
    /// </summary>
    protected void OnEnable()
    {
        Refresh();
    }

    /// <summary>
    /// The clan is set on the presenter first, so HasAppliedFilters, which drives the reset button,
    /// and the filter pass both see it; the result is passed synchronously to the callback, which
    /// may be null.
    /// </summary>
    public void FilterCards(Clan clan, List<CardInMarket> cards, System.Action<List<CardInMarket>> onCardsFiltered)
    {
        P.SetClan(clan);
        if (resetFiltersBtn != null)
        {
            resetFiltersBtn.SetActive(HasAppliedFilters());
        }

        var filtered = P.Filter(clan, cards);
        onCardsFiltered?.Invoke(filtered);
    }

    public void EnsureFormatsLoaded(System.Action onLoaded) => P.EnsureFormatsLoaded(onLoaded);

    public long PriceForEdition(MarketData market) => P.PriceForEdition(market);

    public bool ShouldDisable(CardInMarket card) => P.ShouldDisable(card);

    static string StateName(UR.Game.Screens.MarketOfferFilters.MarketEditionSpec e) => RarityConfig.GetStateName(e.Rarity, e.State, e.Meteora, e.Leader, e.Oculus, e.Noel, e.Miss);
    static Sprite StateIcon(UR.Game.Screens.MarketOfferFilters.MarketEditionSpec e) => CommonAssetsMng.Instance.GetStateIcon(e.Rarity, e.State, e.Meteora, e.Leader, e.Oculus, e.Noel, e.Miss);

    /// <summary>
    /// An index outside the keys array leaves the text unchanged; the text object needs a
    /// Translatable component.
    /// </summary>
    static void Translate(TextMeshProUGUI text, string[] keys, int index)
    {
        if (index < 0 || index >= keys.Length) return;
        text.GetComponent<Translatable>().T_Start(keys[index]).Translate();
    }

    /// <summary>
    /// Resizes the bubble behind each value label. Both are 90 wide, but when min reaches top the
    /// max bubble shrinks to 0, and otherwise when max is at most 1 the min bubble shrinks.
    /// Example: stars 5..5 with top 5 hides the max bubble; power 0..1 with top 9 hides the min
    /// bubble.
    /// </summary>
    static void RangeBubbles(TextMeshProUGUI minText, TextMeshProUGUI maxText, int min, int max, int top)
    {
        float minW = 90f, maxW = 90f;
        if (min >= top) maxW = 0f;
        else if (max <= 1) minW = 0f;
        var minRt = minText.transform.parent.GetComponent<RectTransform>();
        var maxRt = maxText.transform.parent.GetComponent<RectTransform>();
        minRt.sizeDelta = new Vector2(minW, minRt.sizeDelta.y);
        maxRt.sizeDelta = new Vector2(maxW, maxRt.sizeDelta.y);
    }

    public void Refresh()
    {
        // With no sort label assigned it returns before touching anything; the other widget
        // references are used without checks.
        if (sortByButtonText == null) return;
        var p = P;

        Translate(sortByButtonText, UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.SortKeys, p.SortByIndex);
        // The arrow is turned -90 degrees for descending order and 90 for ascending.
        sortByButtonArrow.transform.localRotation = Quaternion.Euler(0f, 0f, p.SortByDesc ? -90f : 90f);

        Translate(ownedButtonText, UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.OwnedKeys, p.OwnedIndex);

        var ed = UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(p.EditionIndex);
        // Indexes 0 and 2 are group entries with their own translation keys; any other index shows
        // its edition's state name through X_Start. The icon always comes from the edition spec.
        if (p.EditionIndex == 0) editionButtonText.GetComponent<Translatable>().T_Start(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllEditionsKey).Translate();
        else if (p.EditionIndex == 2) editionButtonText.GetComponent<Translatable>().T_Start(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllShinyKey).Translate();
        else editionButtonText.GetComponent<Translatable>().X_Start(StateName(ed)).Translate();
        editionImg.sprite = StateIcon(ed);

        powerSlider.LowValue = p.PowerMin; powerSlider.HighValue = p.PowerMax;
        powerMinText.text = p.PowerMin.ToString(); powerMaxText.text = p.PowerMax.ToString();
        // Power and damages bubbles use 9 as their top value; stars use 5.
        RangeBubbles(powerMinText, powerMaxText, p.PowerMin, p.PowerMax, 9);

        damagesSlider.LowValue = p.DamagesMin; damagesSlider.HighValue = p.DamagesMax;
        damagesMinText.text = p.DamagesMin.ToString(); damagesMaxText.text = p.DamagesMax.ToString();
        RangeBubbles(damagesMinText, damagesMaxText, p.DamagesMin, p.DamagesMax, 9);

        starsSlider.LowValue = p.StarsMin; starsSlider.HighValue = p.StarsMax;
        starsMinText.text = p.StarsMin.ToString(); starsMaxText.text = p.StarsMax.ToString();
        RangeBubbles(starsMinText, starsMaxText, p.StarsMin, p.StarsMax, 5);

        commonImg.color = p.ShowCommons ? Color.white : RarityOff;
        uncommonImg.color = p.ShowUncommons ? Color.white : RarityOff;
        rareImg.color = p.ShowRares ? Color.white : RarityOff;
        legendaryImg.color = p.ShowLegendaries ? Color.white : RarityOff;
        collectorImg.color = p.ShowCollectors ? Color.white : RarityOff;

        minClintzInputField.text = p.MinClintz.ToString();
        maxClintzInputField.text = p.MaxClintz.ToString();
    }

    /// <summary>
    /// Keys become translated labels with no sprites; two keys that translate to the same text
    /// would make Add throw.
    /// </summary>
    static Dictionary<string, Sprite> Options(string[] keys)
    {
        var o = new Dictionary<string, Sprite>();
        foreach (var k in keys) o.Add(T._(k), null);
        return o;
    }

    // ----- popups -----
    public void OnSortBy()
    {
        // The popup opens on the current sort index and passes the chosen position straight to the
        // presenter.
        GenericSelectorPopup.Instance.ShowOptions(Options(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.SortKeys), P.SortByIndex, P.SetSortBy);
    }
    public void OnSortByArrow()
    {
        P.FlipSortOrder();
    }
    public void OnOwned()
    {
        GenericSelectorPopup.Instance.ShowOptions(Options(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.OwnedKeys), P.OwnedIndex, P.SetOwned);
    }
    /// <summary>
    /// The option order follows AvailableEditionIndexes, and the selected index handed to the popup
    /// is the position of the presenter's edition index in that list. Indexes 0 and 2 get translated group labels, as in
    /// Refresh.
    /// </summary>
    public void OnEdition()
    {
        var opts = new Dictionary<string, Sprite>();
        var available = P.AvailableEditionIndexes();
        foreach (int i in available)
        {
            var e = UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(i);
            // Index 2 is checked before 0, and both get translated group labels. Other indexes use
            // their state name as the key, so two editions with the same name would make Add
            // throw.
            string key = i == 2 ? T._(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllShinyKey) : i == 0 ? T._(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllEditionsKey) : StateName(e);
            opts.Add(key, StateIcon(e));
        }
        // The popup works with positions in available, so the chosen position is mapped back to an
        // edition index; if the current edition is not in the list, IndexOf gives -1.
        BiggerGenericSelectorPopup.Instance.ShowOptions(opts, available.IndexOf(P.EditionIndex), pos => P.SetEdition(available[pos]));
    }

    public int SortByIndex => P.SortByIndex;
    public int OwnedIndex => P.OwnedIndex;
    public void SetSortBy(int i) => P.SetSortBy(i);
    public void SetOwned(int i) => P.SetOwned(i);
    public void SetEdition(int i) => P.SetEdition(i);
    public bool OnlyBoosted => P.OnlyBoosted;
    public bool OnlyAffordable => P.OnlyAffordable;
    public int ArtistId => P.ArtistId;
    public int SpecialIndex => P.SpecialIndex;
    public void SetOnlyBoosted(bool on) => P.SetOnlyBoosted(on);
    public void SetOnlyAffordable(bool on) => P.SetOnlyAffordable(on);
    public void SetArtist(int id) => P.SetArtist(id);
    public void SetSpecial(int i) => P.SetSpecial(i);
    public void SetSortDesc(bool desc) => P.SetSortDesc(desc);
    public void SetRarityOnly(int rarity) => P.SetRarityOnly(rarity);
    public void SetLevelMax(int level) => P.SetLevelMax(level);
    public void SetFormat(int i) => P.SetFormat(i);

    public List<DeckFormat> Formats => P.Formats;
    public int FormatIndex => P.FormatIndex;
    public DeckFormat CurrentFormat => P.CurrentFormat;
    public void SetPriceRange(long min, long max) => P.SetPriceRange(min, max);
    public void ApplySaleFilters(int kind, bool hide) => P.ApplySaleFilters(kind, hide);
    public void ResetSiteFilters() => P.ResetSiteFilters();
    public bool SortByDesc => P.SortByDesc;
    public int StarsMin => P.StarsMin;
    public int StarsMax => P.StarsMax;
    public int PowerMin => P.PowerMin;
    public int PowerMax => P.PowerMax;
    public int DamagesMin => P.DamagesMin;
    public int DamagesMax => P.DamagesMax;
    public long MinClintz => P.MinClintz;
    public long MaxClintz => P.MaxClintz;
    public bool ShowCommons => P.ShowCommons;
    public bool ShowUncommons => P.ShowUncommons;
    public bool ShowRares => P.ShowRares;
    public bool ShowLegendaries => P.ShowLegendaries;
    public bool ShowCollectors => P.ShowCollectors;
    public void ResetAllFilters() => P.ResetAllFilters();
    public void ApplyFromSheet(int starsMn, int starsMx, int powerMn, int powerMx, int damMn, int damMx, bool com, bool unc, bool rar, bool leg, bool col, int edition, int sort, bool desc, int owned, long minC, long maxC, int format) =>
        P.ApplyFromSheet(starsMn, starsMx, powerMn, powerMx, damMn, damMx, com, unc, rar, leg, col, edition, sort, desc, owned, minC, maxC, format);
    public List<int> GetAvailableEditionIndexes() => P.AvailableEditionIndexes();

    /// <summary>
    /// Labels come in the same order as GetEditionOptionSprites, since both walk
    /// AvailableEditionIndexes, so the two lists can be paired by position while the available set
    /// stays the same between the calls.
    /// </summary>
    public List<string> GetEditionOptions()
    {
        var options = new List<string>();
        foreach (int i in GetAvailableEditionIndexes())
        {
            if (i == 0)        options.Add(T._(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllEditionsKey));
            else if (i == 2)   options.Add(T._(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.AllShinyKey));
            else               options.Add(StateName(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(i)));
        }
        return options;
    }

    public List<Sprite> GetEditionOptionSprites()
    {
        var sprites = new List<Sprite>();
        foreach (int i in GetAvailableEditionIndexes())
            sprites.Add(StateIcon(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(i)));
        return sprites;
    }

    /// <summary>
    /// Only shows an information popup; the format selection is not changed here.
    /// </summary>
    public void OnFormat()
    {
        GenericPopupView.Instance.Show(T._("Information"), T._("Coming soon"), false);
    }

    /// <summary>
    /// Slider callbacks hand their float bounds to the presenter as they are.
    /// </summary>
    public void OnPower(float min, float max) => P.SetPower(min, max);
    public void OnDamages(float min, float max) => P.SetDamages(min, max);
    public void OnStars(float min, float max) => P.SetStars(min, max);
    public void OnCommon() => P.ToggleCommons();
    public void OnUncommon() => P.ToggleUncommons();
    public void OnRare() => P.ToggleRares();
    public void OnLegendary() => P.ToggleLegendaries();
    public void OnCollector() => P.ToggleCollectors();
    /// <summary>
    /// The raw field text is forwarded exactly as typed.
    /// </summary>
    public void OnMinClintzChanged(string min) => P.OnMinClintzChanged(min);
    public void OnMaxClintzChanged(string min) => P.OnMaxClintzChanged(min);

    public bool HasEditionStateFilter => P.HasEditionStateFilter;
    public string ActiveEditionState => P.ActiveEditionState;
    public string OffersStateFilter => P.OffersStateFilter;

    public bool OfferMatchesEdition(MarketOffer offer) => P.OfferMatchesEdition(offer);

    /// <summary>
    /// Only indexes above 2 name a specific edition; 0 to 2 give an empty name here and a null icon
    /// below.
    /// </summary>
    public string ActiveEditionName => P.EditionIndex > 2 ? StateName(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(P.EditionIndex)) : "";
    public Sprite ActiveEditionIcon => P.EditionIndex > 2 ? StateIcon(UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.Edition(P.EditionIndex)) : null;

    public int LotsForEdition(MarketData data) => P.LotsForEdition(data);
    public int NegotiableForEdition(MarketData data) => P.NegotiableForEdition(data);

    /// <summary>
    /// Static lookup on the presenter type that does not depend on the current selection.
    /// </summary>
    public string GetEditionStateRequired(int index) => UR.Game.Screens.MarketOfferFilters.MarketOfferFiltersPresenter.EditionState(index);

    /// <summary>
    /// Preferences key under which SavedFilters stores the filter string.
    /// </summary>
    const string PREFS_KEY = "market.filters";
}
