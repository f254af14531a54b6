/*
 * A format-picker window that hands all its state to a FormatsPresenter and only redraws when told
 * to. Public members and button handlers pass straight to the presenter. The presenter raises
 * Changed with flags, and OnPresenterChanged turns each flag into a redraw: the format name, one
 * text line per criterion, the loader, and the pin buttons. The nested Host links the presenter to
 * the rest of the app: it reaches the collection window through HomeScene.Instance and the deck
 * list through DecksView.Instance, so it can update the filter button, the pinned label and each
 * deck line's checker.
 */
using System;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UR.Game.Screens;
using UR.Game.Screens.Formats;

public class FormatsUI : MonoBehaviour
{
    IFormatsUIComposition composition;
    FormatsPresenter presenterField;

    // The engine behind this window: the catalog, the picked criteria, the
    // card/deck compliance, the pin state.
    FormatsPresenter presenter
    {
        get
        {
            // Built on first access, which may be OnEnable or any public member. The Changed
            // handler is attached once here, and every later read returns the same instance.
            if (presenterField == null)
            {
                presenterField = new FormatsPresenter(new Host());
                presenterField.Changed += OnPresenterChanged;
                composition = CreateComposition(NewUI.UiPlatforms.Current());
            }
            return presenterField;
        }
    }

    public FormatsPresenter Presenter => presenter;

    [SerializeField] MotionPopup motionPopup;
    [SerializeField] TextMeshProUGUI selectedFormatNameText;
    [SerializeField] Transform criteriasLayout;
    [SerializeField] GameObject criteriaTextPrefab;
    [SerializeField] GameObject criteriasLoader;
    [SerializeField] GameObject pinOnBtn;
    [SerializeField] GameObject pinOffBtn;

    IFormatsUIComposition CreateComposition(UR.Game.Screens.UiPlatform p)
        => UR.Game.Screens.UiCompositions.Create<IFormatsUIComposition>(p);

    // The presenter says what changed; nobody else holds the truth.
    void OnPresenterChanged(FormatsChange c)
    {
        // Loading shows a placeholder name, empties the criteria list and shows the spinner, but
        // only while the window is active and the name text is assigned.
        if ((c & FormatsChange.Loading) != 0 && gameObject.activeSelf
            && selectedFormatNameText != null)
        {
            selectedFormatNameText.text = T._("Loading...");
            ClearCriterias();
            criteriasLoader.SetActive(true);
        }

        // A change that carries both Loaded and Format runs Refresh twice; each run rebuilds the
        // list from scratch, so the result is the same.
        if ((c & FormatsChange.Loaded) != 0 && gameObject.activeSelf
            && criteriasLoader != null)
        {
            Refresh();
            criteriasLoader.SetActive(false);
        }

        if ((c & FormatsChange.Format) != 0) Refresh();

        // The two buttons always take opposite states, so exactly one of them shows.
        if ((c & FormatsChange.Pin) != 0)
        {
            pinOnBtn.SetActive(presenter.Pin);
            pinOffBtn.SetActive(!presenter.Pin);
        }
    }

    void OnDestroy()
    {
        // Reads the backing field, not the property, so tearing down never creates a presenter
        // just to dispose of it.
        presenterField?.Dispose();
    }

    public bool PinFormat => presenter.Pin;
    public int CurrentFormatIndex => presenter.Index;
    public DeckFormat CurrentDeckFormat => presenter.Current;

    public void Show()
    {
        motionPopup.Show();
    }

    protected void OnEnable()
    {
        // No catalog yet: a reload is asked for instead of a redraw, and the list is drawn later
        // when the presenter reports Loaded.
        if (presenter.Formats == null)
        {
            ReloadDecksFormats();
            return;
        }
        Refresh();
    }

    public void ReloadDecksFormats() => presenter.Reload();

    // The presenter's list, seen from the views that asked for it.
    public List<DeckFormat> Formats => presenter.Formats;

    public void EnsureLoaded(Action onLoaded) => presenter.EnsureLoaded(onLoaded);

    public void SetFormatIndex(int index) => presenter.SetIndex(index);

    public void OnBack() => motionPopup.Hide(null);

    public void ResetFilterButton() => presenter.ResetFilterButton();
    protected void RefreshFilterButton() => presenter.RefreshFilterButton();

    protected void Refresh()
    {
        if (selectedFormatNameText == null)
        {
            return; // If there's no text, we don't refresh
        }

        // Every refresh clears the layout and creates one prefab instance per line again; nothing
        // is reused between refreshes.
        selectedFormatNameText.text = CurrentDeckFormat.Name;

        ClearCriterias();

        if (CurrentDeckFormat.Criterias.Count <= 0)
        {
            var criteriaText =
                Instantiate(criteriaTextPrefab, criteriasLayout, false)
                    .GetComponent<TextMeshProUGUI>();

            criteriaText.text = T._("No rules");
        }
        else
        {
            // The unsaved-changes warning appears only when the format has criteria, as the first
            // line above them.
            if (presenter.WarnUnsaved)
            {
                var warningText = Instantiate(criteriaTextPrefab, criteriasLayout, false);
                var warningTextMesh = warningText.GetComponent<TextMeshProUGUI>();
                warningTextMesh.text = T._("Warning : Your deck has unsaved changes, deck must be saved to refresh valid criterias");
                warningTextMesh.color = Color.red;
            }

            foreach (var criteria in CurrentDeckFormat.Criterias)
            {
                var criteriaText =
                    Instantiate(criteriaTextPrefab, criteriasLayout, false)
                        .GetComponent<TextMeshProUGUI>();

                criteriaText.text = criteria.Description;
                // A three-way result: null leaves the prefab's own colour, true paints the line
                // white and false paints it red.
                var met = presenter.CriterionMet(criteria);
                if (met.HasValue)
                    criteriaText.color = met.Value ? Color.white : Color.red;
            }

            // Forces the layout to size itself to the new lines in this frame instead of on a
            // later layout pass.
            LayoutRebuilder
                .ForceRebuildLayoutImmediate(
                    criteriasLayout.GetComponent<RectTransform>());
        }

        pinOnBtn.SetActive(presenter.Pin);
        pinOffBtn.SetActive(!presenter.Pin);
    }

    void ClearCriterias()
    {
        // Destroy takes effect at the end of the frame, so the old lines are still children during
        // this loop and until then.
        foreach (Transform child in criteriasLayout)
        {
            Destroy(child.gameObject);
        }
    }

    // The collection window, where a format narrows the search, and the deck
    // list, where it checks each deck.
    sealed class Host : IFormatsHost
    {
        /// <summary>
        /// Read again on every call through the HomeScene singleton, never cached, so it follows
        /// whatever collection view is current.
        /// </summary>
        static CollectionView Collection => HomeScene.Instance.CollectionView;

        public void LoadFormats(Action<List<DeckFormat>> done)
            => DeckFormatsCache.Load(done);

        public DeckFormat NoRestrictions() => new DeckFormat(T._("No restrictions"), true);

        public bool HasFilterButton
            => Collection.FiltersUI != null && Collection.FiltersUI.FormatsButtonText != null;

        public void SetFilterButton(string prefixKey, string name, bool showValidity, bool valid)
        {
            // A null prefixKey shows the name as it is; otherwise the name is passed into the
            // translated prefix string.
            Collection.FiltersUI.FormatsButtonText.text = prefixKey == null ? name : T._(prefixKey, name);
            // With showValidity false both icons are hidden; with it true exactly one shows,
            // matching valid.
            Collection.FiltersUI.FormatInvalidImg.gameObject.SetActive(showValidity && !valid);
            Collection.FiltersUI.FormatValidImg.gameObject.SetActive(showValidity && valid);
        }

        public void ResetFilterButton()
        {
            Collection.FiltersUI.FormatsButtonText.text = T._("No restrictions");
            Collection.FiltersUI.FormatInvalidImg.gameObject.SetActive(false);
            Collection.FiltersUI.FormatValidImg.gameObject.SetActive(false);
        }

        public bool HasPinnedGroup => Collection.PinnedFormatGroup != null;

        public void SetPinnedVisible(bool visible) => Collection.PinnedFormatGroup.SetActive(visible);

        public void SetPinnedName(string name) => Collection.PinnedFormatNameText.text = name;

        public void SetPinnedError(bool error)
            => Collection.PinnedFormatNameText.color = error ? Color.red : Color.white;

        public bool EditingDeck => Collection.DeckbuilderUI.IsEditingDeck();
        public bool UnsavedChanges => Collection.DeckbuilderUI.HasUnsavedChanges();
        public Deck EditedDeck => Collection.DeckbuilderUI.GetEditingDeck();

        /// <summary>
        /// True only when the decks are flagged as loaded and the layout that CheckDeckLines and
        /// HideDeckCheckers search also exists.
        /// </summary>
        public bool DecksLoaded
            => DecksView.Instance.AreDecksLoaded && DecksView.Instance.DecksLayout != null;

        public void CheckDeckLines(List<Criteria> criterias)
        {
            foreach (var child in DecksView.Instance.DecksLayout.GetComponentsInChildren<DeckLinePrefab>())
                child.CheckCriterias(criterias);
        }

        public void HideDeckCheckers()
        {
            foreach (var child in DecksView.Instance.DecksLayout.GetComponentsInChildren<DeckLinePrefab>())
                child.HideFormatChecker();
        }

        public void ApplyFilters() => Collection.ApplyFiltersAndShowCards();
    }

    public void OnPreviousFormat() => presenter.Previous();
    public void OnNextFormat() => presenter.Next();
    public void OnPinFormat() => presenter.TogglePin();
    public void RefreshPinnedFormat() => presenter.RefreshPinned();

    public void FilterCardsByCriteria(List<CardInCollection> filteredCards)
        => presenter.FilterCards(filteredCards);
}
