using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using TMPro;
using DG.Tweening;
using UR.Game.Screens;
using UR.Game.Screens.Deckbuilder;

public class DeckbuilderUI : MonoBehaviour
{
    private sealed class Decks : IDeckbuilderDecks
    {
        public Dictionary<int, Deck> Loaded {
            get => DecksView.Instance.LoadedDecks;
            set => DecksView.Instance.LoadedDecks = value;
        }
        public int SelectedIndex {
            get => DecksView.Instance.SelectedDeckIndex;
            set => DecksView.Instance.SelectedDeckIndex = value;
        }
        public void ShowSelection() => DecksView.Instance.Show();
        public void HideSelection() => DecksView.Instance.Hide();
        public void Edit(Deck deck) => DecksView.Instance.OnDeckEdit(deck);
        public void NewDeck() => DecksView.Instance.OnNewDeckClicked();
    }

    private sealed class Services : IDeckbuilderHost
    {
        readonly DeckbuilderUI v;
        public Services(DeckbuilderUI view) => v = view;

        static CollectionView Collection => HomeScene.Instance.CollectionView;

        public long Now => AcuteUtils.Timestamp;
        public void Tap(string name, string context = null) => Telemetry.Tap(name, context);
        public void PlaySfx(string name) => SoundMng.Instance.PlaySFX(name, 1f);

        public void GetDecks(Action<List<Deck>> done) =>
            CollectionHandler.GetDecks(v.gameObject, decks => done(decks));

        public void GetDeckCharacters(long deckId, Action<List<CardInDeck>> done) =>
            CollectionHandler.GetDeckCharacters(deckId, cards => done(cards));

        public void RemoveDeck(Deck deck, Action done) => CollectionHandler.RemoveDeck(deck, done);

        public void RefreshPinnedFormat() => Collection.FormatsUI.RefreshPinnedFormat();
        /// <summary>
        /// Unlike RefreshPinnedFormat, this tolerates a missing FormatsUI. It is used on the path
        /// without a deckbuilder.
        /// </summary>
        public void RefreshPinnedFormatIfAny() => Collection.FormatsUI?.RefreshPinnedFormat();
        public void RefreshCollection() => Collection.UpdateAllCardsInCollection();
        public void RenderDeckHeader() => Collection.RenderDeckHeader();

        public bool BottomPanelVisible => Collection.IsBottomPanelVisible;
        public bool SelectedDeckLoaded => DecksView.Instance.LoadedDecks.ContainsKey(DecksView.Instance.SelectedDeckIndex);

        public void Alert(string titleKey, string textKey, params object[] args) =>
            GenericPopupView.Instance.Show(
                T._(titleKey),
                args != null && args.Length > 0 ? T._(textKey, args) : T._(textKey));

        public void PromptRename(string current, Action<string> renamed) =>
            GenericPopupView.Instance.Show(T._("Rename your deck"), T._("Enter a new name for your deck"), current,
                name => renamed(name));

        public void SaveDeck(Deck deck, Action saved)
        {
            // The refusal handler is only wired when the collection view exists. Otherwise null is
            // passed and refusals get no handler.
            var view = HomeScene.Instance != null ? HomeScene.Instance.CollectionView : null;
            CollectionHandler.SaveDeck(deck, saved, view != null
                ? (code, message) => view.OnDeckSaveRefused(deck, code, message) : null);
        }

        public void SpawnSavedText(GameObject saveBtn)
        {
            // Falls back to the centre of the screen when there is no save button to anchor the
            // text on.
            Vector2 pos = saveBtn != null
                ? RectTransformUtility.WorldToScreenPoint(Collection.CollectionCamera, saveBtn.transform.position)
                : new Vector2(Screen.width / 2f, Screen.height / 2f);
            GenericFXsUI.Instance.SpawnFadingText(T._("Deck Saved!"), true, GenericFXsUI.TEXT_COLOR.INCREASE, pos, 1f);
        }

        public void ShowOwnedCardInfo(CardUIPrefab c) =>
            InfoCardView.Instance.ShowCardInfos(CardsDB.Instance.CollectionCards[c.Card.ID], "#owned",
                c.DisplayedLevel, c.DisplayedState, false, (newCard, level, state) => { });

        public void ShowAutoDeck() => DeckToolsUITKView.Instance.ShowAutoDeck();

        public bool AutoDeckUnlocked =>
            ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.AutoDeckBuilder);

        public void CloseAlbum()
        {
            if (HomeScene.Instance != null && Collection.AlbumZone != null && Collection.AlbumZone.activeSelf)
                Collection.OnAlbumSwitch(false);
        }

        public void SetCollectionTopPadding(int top)
        {
            // Both the grid and list layouts get the same padding and are rebuilt at once, so the
            // next frame does not draw the old spacing. The album button refreshes even when no
            // grid layout exists.
            if (HomeScene.Instance != null && Collection.CardsLayout != null)
            {
                Collection.CardsLayout.padding.top = top;
                LayoutRebuilder.ForceRebuildLayoutImmediate(Collection.CardsLayout.GetComponent<RectTransform>());
                Collection.CardsListLayout.padding.top = top;
                LayoutRebuilder.ForceRebuildLayoutImmediate(Collection.CardsListLayout.GetComponent<RectTransform>());
            }
            if (HomeScene.Instance != null)
                Collection.RefreshAlbumButton();
        }
    }

    [Header("Buttons")]
    [SerializeField] TextMeshProUGUI showcaseButton;
    [SerializeField] Color enabledButtonColor;
    [SerializeField] Button autoDeckBtn;

    [Header("Deck cards")]
    [SerializeField] GameObject deckCardsZone;
    [SerializeField] Transform deckCardsLayout;
    [SerializeField] GameObject cardUIPrefab;
    [SerializeField] GameObject cardSlotUIPrefab; // used when no cards are in the deck
    [SerializeField] TextMeshProUGUI deckNameText;
    [SerializeField] TextMeshProUGUI deckCardsCountText;
    [SerializeField] TextMeshProUGUI deckStarsCountText;
    private List<CardUIPrefab> cardsInDeck = new List<CardUIPrefab>();
    private float[] deckCardsRot = { 1.0f, -0.5f, 0.5f, -1.0f, 1.0f, -0.5f, 0.5f, -1.0f, 1.0f, -0.5f, 0.5f, -1.0f }; // cards rotations of 12 cards

    [Header("Buttons effects")]
    [SerializeField] GameObject saveBtn; // save button

    // Properties
    DeckbuilderPresenter presenter;

    Services services;
    IDeckbuilderUIComposition composition;

    DeckbuilderPresenter Presenter
    {
        get
        {
            // Builds the composition, the services and the presenter together on first access.
            // This lets OnEnable use them even when it runs before any other entry point.
            if (presenter == null)
            {
                composition = CreateComposition(NewUI.UiPlatforms.Current());
                services = new Services(this);
                presenter = new DeckbuilderPresenter(new Decks(), services);
            }
            return presenter;
        }
    }

    // The services are created together with the presenter
    Services Host
    {
        get
        {
            // Reading Presenter creates services as a side effect. The discard forces that
            // creation.
            if (services == null)
                _ = Presenter;
            return services;
        }
    }

    IDeckbuilderUIComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IDeckbuilderUIComposition>(p);

    // Handle some master object showing
    protected void OnEnable()
    {
        // The pass feature gates the auto deck build
        if (autoDeckBtn != null)
            autoDeckBtn.interactable = Host.AutoDeckUnlocked;
        
        // Open the presenter
        Presenter.Open();

        // OnEnable applies the large top padding and OnDisable restores 250, so the collection
        // grid moves down while the deckbuilder covers it.
        Host.SetCollectionTopPadding(1250);
    }

    protected void OnDisable()
    {
        Host.SetCollectionTopPadding(250);
    }

    private void OnDestroy()
    {
        // The presenter may never have been created if no member was used, so the call is
        // null-checked.
        presenter?.Dispose();
    }

    /// <summary>
    /// Called when deckbuilder button clicked
    /// </summary>
    public void OnDeckbuilder(bool forceOpen = false)
    {
        if (gameObject.activeSelf == false)
        {
            Host.CloseAlbum();
            gameObject.SetActive(true);
            // Starts collapsed on Y and grows to full height in 0.15 s. Cancelling first stops a
            // close tween that is still running from deactivating the object afterwards.
            transform.localScale = new Vector3(1, 0, 1);
            LeanTween.cancel(gameObject);
            LeanTween.scaleY(gameObject, 1f, 0.15f).setEase(LeanTweenType.easeInOutQuad);
        }
        else
        {
            // A forced open leaves an already open panel as it is, instead of toggling it closed.
            if (forceOpen) return;
            
            LeanTween.cancel(gameObject);
            // The object is deactivated only when the shrink tween completes, so OnDisable and its
            // padding reset run after the animation.
            LeanTween.scaleY(gameObject, 0f, 0.15f).setEase(LeanTweenType.easeInOutQuad).setOnComplete(() => { gameObject.SetActive(false); });
        }
    }

    /// <summary>
    /// Called when deck button clicked
    /// </summary>
    public void OnDeckSelection()
    {
        Presenter.ShowSelection();
    }

    /// <summary>
    /// Edit current deck
    /// </summary>
    public void EditCurrentDeck()
    {
        Presenter.EditCurrentDeck();
    }

    /// <summary>
    /// Hide deck selection
    /// </summary>
    public void HideDeckSelection()
    {
        Presenter.HideSelection();
    }

    /// <summary>
    /// Refresh the cards in the selected deck UI
    /// </summary>
    public void RefreshDeckCards()
    {
        HideDeckSelection();
        if (deckCardsZone != null)
            deckCardsZone.SetActive(true);
        RefreshDisplayedName();
        ClearDeckCards();
        RefreshDisplayedCards();
        Host.PlaySfx("deck_cards_tidy");
        Host.RefreshCollection();
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Callback on a deck card clicked
    /// </summary>
    private void OnDeckCardClicked(CardUIPrefab c)
    {
        // Close the long touch on the card
        DuringLongTouchOnCard(c, 0f);
        
        // Remove the card
        RemoveCardFromSelectedDeck(c);
        Host.RefreshCollection();
    }

    /// <summary>
    /// Callback on a clicked card show and hide 
    /// </summary>
    private void OnDeckCardLongTouch(CardUIPrefab c)
    {
        // Close the long touch on card
        DuringLongTouchOnCard(c, 0f);

        // Show card infos
        Host.ShowOwnedCardInfo(c);
    }

    /// <summary>
    /// Manage long press on a deck card
    /// </summary>
    private void DuringLongTouchOnCard(CardUIPrefab c, float duration)
    {
        c.ShineImg.gameObject.SetActive(duration > 0f);
        c.ShineImg.color = new Color(1f, 1f, 1f, duration);
        // The scale grows with the press duration from the 0.9 resting scale: 0.9 at 0, 0.945 at
        // 1, 0.99 at 2. Calling this with 0 resets both the shine and the scale.
        c.transform.localScale = Vector3.one * 0.9f * (1f + duration / 20f);
    }

    /// <summary>
    /// Remove a card from the deck
    /// </summary>
    public void RemoveCardFromSelectedDeck(CardUIPrefab c)
    {
        // When no deck is loaded, nothing is removed, but the pinned format still refreshes.
        if (Host.SelectedDeckLoaded)
        {
            Presenter.Remove(c.Card);
            RemoveCardFromDeckBuilder(c);
            RefreshDisplayedName();
        }
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Remove card from deck
    /// </summary>
   public void RemoveCardFromSelectedDeck(CardInCollection card)
    {
        if (Host.SelectedDeckLoaded)
        {
            // Remove from deck
            bool removed = Presenter.Remove(card);

            // Only the first matching prefab is removed, matching one removal in the presenter.
            // Breaking out of the loop also avoids changing cardsInDeck while it is being
            // iterated.
            foreach (CardUIPrefab c in cardsInDeck)
            {
                if (c.Card.Equals(card))
                {
                    RemoveCardFromDeckBuilder(c);
                    break;
                }
            }

            // Play sound on success and not in the DeckbuilderUI (there is exclusive sound for removing card from deckbuilder)
            if (removed && deckCardsLayout == null)
                Host.PlaySfx("remove_deck");
        }
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Animate deck stars count (when refreshed)
    /// </summary>
    private void AnimateDeckStarsCount()
    {
        if (deckStarsCountText == null) return;
        // The second tween is delayed by the first one's 0.2 s, giving a 0.4 s pulse up to 1.1 and
        // back.
        LeanTween.scale(deckStarsCountText.gameObject, Vector3.one * 1.1f, 0.2f);
        LeanTween.scale(deckStarsCountText.gameObject, Vector3.one, 0.2f).setDelay(0.2f);
    }

    /// <summary>
    /// Animate deck cards count (when refreshed)
    /// </summary>
    private void AnimateDeckCardsCount()
    {
        if (deckCardsCountText == null) return; 
        LeanTween.scale(deckCardsCountText.gameObject, Vector3.one * 1.1f, 0.2f);
        LeanTween.scale(deckCardsCountText.gameObject, Vector3.one, 0.2f).setDelay(0.2f);
    }

    /// <summary>
    /// Rename the current deck
    /// </summary>
    public void OnRenameDeck()
    {
        Host.PromptRename(Presenter.CurrentName, name =>
        {
            Presenter.Rename(name);
            RefreshDisplayedName();
        });
    }

    /// <summary>
    /// Refresh the edited deck name
    /// </summary>
    private void RefreshDisplayedName()
    {
        if (deckNameText == null) return;
        deckNameText.text = Presenter.DisplayedName;
    }

    /// <summary>
    /// Save the current deck
    /// </summary>
    public void OnSaveDeck()
    {
        Deck deck = Presenter.DeckToSave();
        // A null deck means there is nothing to save, and no request is sent.
        if (deck == null) return; // nothing to save

        bool first = deck.ID == 0;
        Host.SaveDeck(deck, () =>
        {
            Host.SpawnSavedText(saveBtn);
            RefreshDisplayedName();
            Host.RenderDeckHeader();
            // The first save gives a new deck its ID: the server is told it is the current one, as the auto-deck does.
            if (first) CollectionHandler.SelectDeck(deck, null);
        });
    }

    /// <summary>
    /// Delete the current deck
    /// </summary>
    public void OnDeleteDeck()
    {
        // OnDeckCardsBack is passed as the callback, so after a delete the view returns to deck
        // selection.
        Presenter.Delete(OnDeckCardsBack);
    }

    /// <summary>
    /// Revert all changes made on the current deck
    /// </summary>
    public void OnRevertChanges()
    {
        // Revert runs first so that the name and the card rebuild below read the restored deck.
        Presenter.Revert();
        RefreshDisplayedName();
        ClearDeckCards();
        RefreshDisplayedCards();
        Host.RefreshCollection();
    }

    /// <summary>
    /// Called to hide deck cards
    /// </summary>
    public void HideDeckCards()
    {
        ClearDeckCards();
        Presenter.CloseDeck();
        deckCardsZone.SetActive(false);
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Remove all displayed in-deck cards
    /// </summary>
    private void ClearDeckCards()
    {
        if(deckCardsLayout != null)
        {
            foreach (Transform c in deckCardsLayout)
                Destroy(c.gameObject);
        }
        cardsInDeck = new List<CardUIPrefab>();
        // Cards are counted again while the row is rebuilt, so counts must be reset here. Without
        // this reset, each refresh would add to the previous totals.
        Presenter.ResetCounts();
        RefreshDisplayedCardsInfo();
    }

    /// <summary>
    /// Refresh displayed deck cards
    /// </summary>
    public void RefreshDisplayedCards()
    {
        // Clear previous deck cards
        ClearDeckCards();
        if (deckCardsLayout == null)
        {
            // No deckbuilder: only count the edited cards again (a new deck has none yet)
            if (Presenter.IsEditing && Presenter.Editing.TemporaryCharacters != null)
                foreach (CardInDeck c in Presenter.Editing.TemporaryCharacters)
                    if (!Presenter.IsLockedMeteora(c, c.Level))
                        Presenter.Count(c.Level);
            RefreshDisplayedCardsInfo();
            return;
        }

        // Instantiate deck cards
        int i = 0;
        // TemporaryCharacters is the edited card list and not the saved one, so unsaved changes
        // are drawn.
        foreach (CardInDeck c in Presenter.Editing.TemporaryCharacters)
        {
            AddCardToDeckBuilder(c, false);
            ++i;
        }

        // Instantiate missing card slots
        for (; i < 8; ++i)
            Instantiate(cardSlotUIPrefab, deckCardsLayout, false);

        // Set cards rotation
        i = 0;
        foreach (Transform c in deckCardsLayout)
        {
            if (i >= 12)
                i = 0;
            // Each child of the layout, real card or empty slot, cycles through the 12 angles in
            // deckCardsRot, so the 13th child takes the first angle again. Only the Z angle
            // changes; X and Y are kept from the current rotation.
            c.rotation = Quaternion.Euler(new Vector3(c.rotation.eulerAngles.x, c.rotation.eulerAngles.y, deckCardsRot[i]));
            ++i;
        }
    }

    /// <summary>
    /// Refresh deck cards info
    /// </summary>
    private void RefreshDisplayedCardsInfo()
    {
        if (deckCardsCountText == null || deckStarsCountText == null)
            return;

        // The color tag is only opened when the count is out of range, yet "</color>" is always
        // appended. The maximum shown is always 50, for example "<color=#FF0600>52</color>/50".
        deckCardsCountText.text = (Presenter.CountOutOfRange ? "<color=#FF0600>" : "") + Presenter.CardsCount + "</color>/" + 50;
        deckStarsCountText.text = Presenter.StarsCount.ToString();
    }

    /// <summary>
    /// Add a card to the deckbuilder
    /// </summary>
    public void AddCardToDeckBuilder(CardInDeck card, bool withAnim = false)
    {
        // A locked card is skipped before any counting or drawing, so it never adds to the card or
        // star totals.
        if (Presenter.IsLockedMeteora(card, card.Level))
            return;

        // Edge case: no deckbuilder (in collection without a deck selected), only count the card
        if (deckCardsLayout == null || cardUIPrefab == null)
        {
            Presenter.Count(card.Level);
            Host.PlaySfx("add_deck");
            Host.RefreshPinnedFormatIfAny();
            return;
        }

        // Instantiate the card
        GameObject newCardGO = Instantiate(cardUIPrefab, deckCardsLayout, false);
        newCardGO.transform.localScale = Vector3.one * 0.9f;
        CardUIPrefab newCard = newCardGO.GetComponent<CardUIPrefab>();
        newCard.SetCard(card, 0, "", false);
        // The callbacks are swapped against their names: a short click shows the card details and
        // a long click removes the card. This matches the help text, where a long touch removes a
        // card.
        newCard.OnClickCb = OnDeckCardLongTouch;
        newCard.OnLongClickCb = OnDeckCardClicked;
        newCard.DuringLongClickCb = DuringLongTouchOnCard;
        cardsInDeck.Add(newCard);
        Presenter.Count(card.Level);

        // Show the stats count
        RefreshDisplayedCardsInfo();
        if (!Host.BottomPanelVisible)
        {
            AnimateDeckCardsCount();
            AnimateDeckStarsCount();
        }
        Host.PlaySfx("add_deck");
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Remove a card from the deckbuilder
    /// </summary>
    public void RemoveCardFromDeckBuilder(CardUIPrefab card, bool withAnim = true)
    {
        if (withAnim && Host.BottomPanelVisible)
        {
            Host.PlaySfx("remove_deck");
            // On this path the count is only decreased when the shrink tween completes, so the
            // displayed counts stay stale for 0.24 seconds. The card is taken out of cardsInDeck
            // right away, below, and does not wait for the tween.
            card.transform.DOScale(Vector3.zero, 0.24f).SetEase(Ease.OutQuad).OnComplete(() =>
            {
                // Uses the level shown on the card prefab, so the stars taken off match the stars
                // that were added for that level.
                Presenter.Uncount(card.DisplayedLevel);
                RefreshDisplayedCardsInfo();
                RefreshDisplayedCards(); // Show next cards
            });
        }
        else
        {
            Host.PlaySfx("remove_deck");
            Presenter.Uncount(card.DisplayedLevel);
            RefreshDisplayedCardsInfo();
            AnimateDeckCardsCount();
            AnimateDeckStarsCount();
            RefreshDisplayedCards(); // Show next cards
        }
        cardsInDeck.Remove(card);
        Host.RefreshCollection();
        Host.RefreshPinnedFormat();
    }

    public void EditCardLevelFromDeckBuilder(CardLineInDeckPrefab cLIDP, int targetLevel)
    {
        Presenter.ChangeLevel(cLIDP.Card, targetLevel);
        Host.RefreshCollection();
        Host.RefreshPinnedFormat();
        RefreshDisplayedName();
        RefreshDisplayedCardsInfo();
    }

    /// <summary>
    /// Called when back button is clicked in deck cards
    /// </summary>
    public void OnDeckCardsBack()
    {
        HideDeckCards();
        Presenter.ShowSelection();
        Host.RefreshCollection();
    }

    /// <summary>
    /// Add a card to the selected deck
    /// </summary>
    public void AddCardToSelectedDeck(Card card, int l, string s)
    {
        // Rejects null cards and IDs of zero or below before they reach the presenter.
        if (card == null || card.ID <= 0)
            return;

        if (Presenter.IsLockedMeteora(card, l))
            return;

        // Add card to deck only on success, update UI
        if (Host.SelectedDeckLoaded && Presenter.Add(card, l, s, card.CollectionData.GetOwnedForLevel(l, s)))
        {
            // Play sound on success and not in the DeckbuilderUI (there is exclusive sound for adding card from deckbuilder)
            if (deckCardsLayout == null)
                Host.PlaySfx("add_deck");
            RefreshDisplayedCards();
            RefreshDisplayedName();
            // The scroll waits 0.1 s, giving the newly instantiated cards time to lay out before
            // the view jumps to the end. A new card is appended at the right, so the view scrolls
            // horizontally to 1.
            LeanTween.delayedCall(0.1f, () =>
            {
                ScrollRect sr = deckCardsLayout != null ? deckCardsLayout.GetComponentInParent<ScrollRect>() : null;
                if (sr != null)
                    sr.horizontalNormalizedPosition = 1f;
            });
        }
        Host.RefreshPinnedFormat();
    }

    /// <summary>
    /// Called when replacing deck cards
    /// </summary>
    public void ReplaceCardsToSelectedDeck(List<CardInDeck> cards)
    {
        if (Host.SelectedDeckLoaded)
        {
            Presenter.Replace(cards);

            // Play sound
            RefreshDisplayedCards();
            Host.PlaySfx("deck_cards_tidy");
            // This scrolls vertically and not horizontally, unlike the single add above.
            LeanTween.delayedCall(0.1f, () =>
            {
                ScrollRect sr = deckCardsLayout != null ? deckCardsLayout.GetComponentInParent<ScrollRect>() : null;
                if (sr != null)
                    sr.verticalNormalizedPosition = 1f;
            });
        }
    }

    public bool HasMaxCardInSelectedDeck(int cID, int l, string s, int owned)
    {
        // Reports "at max" when no deck is loaded, so callers cannot add to a deck that does not
        // exist.
        return !Host.SelectedDeckLoaded || Presenter.HasMax(cID, l, s, owned);
    }

    public bool IsCardContainedInSelectedDeck(CardInCollection cardInCollection)
    {
        // Check if it's present in the deck
        foreach (CardUIPrefab c in cardsInDeck)
        {
            if (c.Card.Equals(cardInCollection))
            {
                return true;
            }
        }
        
        // If no deckbuilder, check on the temporary list
        if (deckCardsLayout == null)
        {
            return Presenter.Contains(cardInCollection);
        }
        
        return false;
    }

    public bool IsEditingDeck()
    {
        return Presenter.IsEditing;
    }

    public Deck GetEditingDeck()
    {
        return Presenter.Editing;
    }

    public bool HasUnsavedChanges()
    {
        return Presenter.HasUnsavedChanges();
    }

    /// <summary>
    /// Refresh the showcase button UI
    /// </summary>
    public void RefreshShowcaseButton(bool enabled)
    {
        if (showcaseButton != null)
        {
             showcaseButton.color = enabled ? enabledButtonColor : Color.white;
        }
    }

    /// <summary>
    /// Called when info button is clicked
    /// </summary>
    public void OnHelp()
    {
        Host.Alert(T._TAG("The deckbuilder"), T._TAG("Long touch a card in your collection to add it in your deck or long touch a card in your deck to remove it"));
    }

    /// <summary>
    /// Called when auto deck button is clicked
    /// </summary>
    public void OnAutoDeck()
    {
        Host.Tap("auto_deck", null);
        Host.ShowAutoDeck();
    }
}
