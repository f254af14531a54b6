/*
 * Shows one deck as a list row: its name, card count, stars, optional power and damage, the clans
 * of its cards, and an expandable zone listing its cards. SetDeck stores the deck and three
 * callbacks, then loads the deck's card data through CollectionHandler and LoadCardsData before
 * calling Refresh. Tapping the row toggles the bottom zone and fetches the deck's cards the first
 * time it opens. The select, edit and delete actions hand the deck back to the stored callbacks;
 * edit and delete do nothing when their callback is null. CheckCriterias marks the row when the
 * deck fails a format rule.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.UI.Extensions;
using NativeGalleryNamespace;
using UnityEngine.SceneManagement;
using SoftMasking;
using UnityEngine.EventSystems;


public class DeckLinePrefab : MonoBehaviour
{
    //PROPS
    // n/a

    //ELEMENTS
    [Header("Elements")]
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI cardsCountText;
    [SerializeField] private TextMeshProUGUI starsText;
    [SerializeField] private TextMeshProUGUI powerText;
    [SerializeField] private TextMeshProUGUI damagesText;
    [SerializeField] private Transform clansLayout;
    [SerializeField] private Image invalidFormatImg;
    [SerializeField] private GameObject deleteBtn;
    [SerializeField] private GameObject editBtn;
    [SerializeField] private GameObject bottomZone;
    [SerializeField] private Transform cardsLayout;
    [SerializeField] private GameObject cardUIPrefab;

    //VARIABLES
    private Deck deck;
    /// <summary>
    /// Callbacks from SetDeck; a null edit or remove callback also hides the matching button in
    /// Refresh.
    /// </summary>
    private Action<Deck> deckClickedCb;
    private Action<Deck> deckEditCb;
    private Action<Deck> deckRemovingCb;
    /// <summary>
    /// Set while a card fetch for the bottom zone is pending, so repeated taps start only one
    /// request.
    /// </summary>
    private bool isLoadingBottomZone;

    //ACCESSORS
    public Deck Deck { get { return deck; } }

    //METHODS
    public void SetDeck(Deck d, Action<Deck> onDeckClicked, Action<Deck> onDeckEdit, Action<Deck> onDeckRemoving)
    {
        deck = d;
        deckClickedCb = onDeckClicked;
        deckEditCb = onDeckEdit;
        deckRemovingCb = onDeckRemoving;

        // When TemporaryCharacters is missing, the load and refresh run inside the fetch callback,
        // and the return keeps the direct path below from running now.
        if (deck.TemporaryCharacters == null)
        {
            // This fetch fills Cards asynchronously; the refresh waits for it.
            CollectionHandler.GetDeckCharacters(deck.ID, (cards) => {
                deck.Cards = cards;
                LoadCardsData(() => {
                    Refresh();
                });
            });
            return;
        }


        LoadCardsData(() => {
            Refresh();
        });
    }
    /// <summary>
    /// The name gets a coloured Current tag for the active deck. While the deck is edited it shows
    /// the temporary name with an asterisk, so an edited deck named Aggro reads 'Aggro*'. Power,
    /// damage and clan fields are skipped when not wired.
    /// </summary>
    private void Refresh()
    {
        //Name
        nameText.text = (deck.IsCurrent ? "<color=#FFB800>[" + T._("Current") + "]</color> " : "") + (deck.IsEdited() ? deck.TemporaryName + "*" : deck.Name);
        //Cards
        cardsCountText.text = deck.NbCards.ToString();
        //Stars
        starsText.text = deck.Stars.ToString();
        //Power
        if (powerText != null) powerText.text = deck.Power.ToString();
        //Damages
        if (damagesText != null) damagesText.text = deck.Damages.ToString();
        //Clans
        if(clansLayout != null && deck.TemporaryCharacters != null)
        {
            foreach (Transform t in clansLayout) Destroy(t.gameObject);

            // Collects each clan ID once, in first-seen order: cards of clans 3, 1, 3 give icons
            // for 3 then 1.
            List<int> clanIDsAlreadyDisplayed = new List<int>();
            foreach (CardInDeck c in deck.TemporaryCharacters)
            {
                if (clanIDsAlreadyDisplayed.Contains(c.ClanID)) continue;
                clanIDsAlreadyDisplayed.Add(c.ClanID);
            }

            foreach (int i in clanIDsAlreadyDisplayed)
            {
                GameObject clanIcon = new GameObject("Image-ClanIcon", typeof(Image))
                {
                    transform = { parent = clansLayout, localPosition = Vector3.zero, localRotation = Quaternion.identity, localScale = Vector3.one },
                    layer = LayerMask.NameToLayer("UI")
                };

                clanIcon.GetComponent<Image>().sprite = ClansMng.Instance.GetClanSprite(ClansMng.Instance.GetClan(i));
            }
        }
        //Buttons
        if (deleteBtn != null) deleteBtn.SetActive(deckRemovingCb != null && !deck.IsCurrent);
        if (editBtn != null) editBtn.SetActive(deckEditCb != null);
    }

    /// <summary>
    /// Hides the card list if it is shown. Otherwise it shows the list at once when deck.Cards is
    /// already filled, or fetches the cards and shows them when they arrive.
    /// </summary>
    public void OnClick()
    {
        if(bottomZone.activeSelf)
        {
            bottomZone.SetActive(false);
        }

        else if (deck.Cards != null && deck.Cards.Count > 0)
        {
            ShowBottomZone();
        }

        else
        {
            if (isLoadingBottomZone) return;
            isLoadingBottomZone = true;

            CollectionHandler.GetDeckCharacters(deck.ID, (cards) => {
                deck.Cards = cards;
                isLoadingBottomZone = false;
                ShowBottomZone();
            });
        }

        // Rebuilds the cards layout and each parent LayoutGroup immediately so the rows around it
        // resize this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(cardsLayout.GetComponent<RectTransform>());
        foreach (LayoutGroup lg in cardsLayout.GetComponentsInParent<LayoutGroup>())
            LayoutRebuilder.ForceRebuildLayoutImmediate(lg.GetComponent<RectTransform>());
    }
    public void OnSelectDeck()
    {
        deckClickedCb?.Invoke(deck);
    }
    /// <summary>
    /// Replaces any previous card views with one CardUIPrefab per card in deck.Cards, so Cards must
    /// be set first.
    /// </summary>
    public void ShowBottomZone()
    {
        bottomZone.SetActive(true);

        foreach (Transform t in cardsLayout)
            Destroy(t.gameObject);

        foreach (CardInDeck c in deck.Cards)
        {
            CardUIPrefab cardUI = Instantiate(cardUIPrefab, cardsLayout, false).GetComponent<CardUIPrefab>();
            cardUI.SetCard(c, c.Level, c.State, false);
        }
    }
    public void OnEdit()
    {
        if (deckEditCb == null) return;

        //Check if we have clan and power as we need it for editing
        if (deck.TemporaryCharacters == null)
        {
            // The edit callback runs only after the fetched cards are stored on the deck.
            CollectionHandler.GetDeckCharacters(deck.ID, (cards) => {
                deck.Cards = cards;
                deckEditCb?.Invoke(deck);
            });
        }

        else
        {
            deckEditCb.Invoke(deck);
        }
    }
    public void OnDelete()
    {
        if (deckRemovingCb == null) return;

        // Removal runs only from the popup's confirm action; cancelling leaves the deck untouched.
        GenericPopupView.Instance.Show(T._("Confirmation"), T._("Are you sure you want to delete the deck {0}?", deck.TemporaryName), () => {
           deckRemovingCb.Invoke(deck);
        }, null);
    }
    /// <summary>
    /// Hides the invalid-format marker, then shows it and stops at the first criterion the deck
    /// fails. A null list or a missing marker leaves it as it was.
    /// </summary>
    public void CheckCriterias(List<Criteria> criterias)
    {
        if (criterias == null || invalidFormatImg == null) return;

        invalidFormatImg.gameObject.SetActive(false);
        foreach (Criteria c in criterias)
        {
            //Criteria not met
            if (!c.IsDeckGood(deck))
            {
                invalidFormatImg.gameObject.SetActive(true);
                return;
            }
        }
    }
    public void HideFormatChecker()
    {
        invalidFormatImg.gameObject.SetActive(false);
    }

    /// <summary>
    /// Counts card-data callbacks and calls cb once every character has reported, so with three
    /// characters cb runs on the third. An empty list calls cb straight away, because no callback
    /// would ever arrive.
    /// </summary>
    private void LoadCardsData(Action cb)
    {
        if(deck.TemporaryCharacters.Count <= 0)
            cb?.Invoke();

        int cardsLoaded = 0;
        foreach (CardInDeck cD in deck.TemporaryCharacters)
        {
            cD.LoadCardData(() => {
                cardsLoaded++;
                if (cardsLoaded >= deck.TemporaryCharacters.Count)
                    cb?.Invoke();
            });
        }
    }
}
