/*
 * Shows one deck card as a UI row. SetCard or ResetCard asks the card to load its data, and
 * Refresh runs only once that load callback fires; it fills the portrait, clan, stats, stars and
 * evolution buttons from the card and from the shared collection in CardsDB. The previous and next
 * handlers take one of two paths. For state "i" they ask CollectionHandler to devolve or evolve
 * one copy and update the deck builder on success. Otherwise they search the collection for an
 * owned level not already used up in the current deck, and Refresh uses the same two searches to
 * enable the buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CardLineInDeckPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField] private Image characterImg;
    [SerializeField] private Image clanImg;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI powerText;
    [SerializeField] private TextMeshProUGUI damagesText;
    [SerializeField] private Image prismaticImg;
    [SerializeField] private Image immortalImg;
    [SerializeField] private Transform starLayout;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private Image starImg;
    [SerializeField] private Sprite starOn;
    [SerializeField] private Sprite starOnPrismatic;
    [SerializeField] private Sprite starOnImmortal;
    [SerializeField] private Sprite starOff;
    [SerializeField] private Button previousEvoBtn;
    [SerializeField] private Button nextEvoBtn;
    [SerializeField] private GameObject missingBgImg;

    /// <summary>
    /// Both callbacks are stored only inside the SetCard load callback, so clicks before the data
    /// arrives do nothing; OnClick and OnLongTouch skip a null callback.
    /// </summary>
    Action<CardLineInDeckPrefab> onClickCb;
    Action<CardLineInDeckPrefab> onLongTouchCb;
    private CardInDeck card;
    public CardInDeck Card {
        get{ return card; }
    }

    /// <summary>
    /// onCardLongTouch defaults to null, and then long touches are ignored. CollectionData is
    /// copied from the collection entry only when the ID exists there; otherwise the card keeps
    /// whatever it already had.
    /// </summary>
    public void SetCard(CardInDeck c, Action<CardLineInDeckPrefab> onCardClicked, Action<CardLineInDeckPrefab> onCardLongTouch = null)
    {
        card = c;
        card.LoadCardData(delegate {
            if (CardsDB.Instance.CollectionCards.ContainsKey(card.ID))
            {
                card.CollectionData = CardsDB.Instance.CollectionCards[card.ID].CollectionData;
            }

            onClickCb = onCardClicked;
            onLongTouchCb = onCardLongTouch;
            Refresh();
        });
    }

    /// <summary>
    /// Unlike SetCard, this keeps the existing callbacks and does not copy collection data before
    /// redrawing.
    /// </summary>
    public void ResetCard(CardInDeck c)
    {
        card = c;
        card.LoadCardData(delegate {
            Refresh();
        });
    }
    
    public void Refresh()
    {
        // The load callback can run after this component is destroyed. Unity's overloaded equality
        // makes a destroyed object compare equal to null, so this returns before any UI is
        // touched.
        if (this == null) {
            return;
        }

        if (gameObject == null) {
            return;
        }

        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(card.Clan, false);

        // The two flags passed to the URL builder are whether the state is "i" and whether it is
        // "rp".
        ImageAPI.LoadImage(gameObject, GameMng.Instance.ClientParameters.GetSetCharacterURL(card, card.Level, card.State.Equals("i"), card.State.Equals("rp")), characterImg, null, true, false);
        nameText.text = card.Name;
        powerText.text = card.GetEvo().Power.ToString();
        damagesText.text = card.GetEvo().Damages.ToString();

        // Star Layout
        if (starLayout != null)
        {
            // starIndex counts from 1, so child n is lit when Level >= n, shown as off when
            // LevelMax >= n, and hidden otherwise. Example: Level 2, LevelMax 4 and five children
            // give stars 1–2 on, 3–4 off and 5 hidden.
            int starIndex = 1;
            foreach (Transform item in starLayout)
            {
                if (card.Level >= starIndex)
                {
                    item.gameObject.SetActive(true);
                    // Every child of starLayout needs an Image component, since GetComponent would
                    // otherwise return null and setting sprite would throw.
                    switch (card.State)
                    {
                        case "p":
                            item.GetComponent<Image>().sprite = starOnPrismatic;
                            break;
                        case "i":
                            item.GetComponent<Image>().sprite = starOnImmortal;
                            break;
                        default:
                            item.GetComponent<Image>().sprite = starOn;
                            break;
                    }
                }
                else
                {
                    if (card.LevelMax >= starIndex)
                    {
                        item.gameObject.SetActive(true);
                        item.GetComponent<Image>().sprite = starOff;
                    }
                    else
                    {
                        item.gameObject.SetActive(false);
                    }
                }
                starIndex++;
            }
        }

        if (levelText != null)
        {
            levelText.text = card.Level.ToString();
        }

        if (starImg != null)
        {
            switch (card.State)
            {
                case "p":
                    starImg.sprite = starOnPrismatic;
                    break;
                case "i":
                    starImg.sprite = starOnImmortal;
                    break;
                default:
                    starImg.sprite = starOn;
                    break;
            }
        }
        prismaticImg.gameObject.SetActive(card.State.Equals("p"));
        immortalImg.gameObject.SetActive(card.State.Equals("i"));

        // While the team battle deck builder is active, all evolution controls and the missing
        // background are hidden. These references are not null-checked here, unlike in the else
        // branch.
        if (TeamBattleDeckBuilderView.Instance.gameObject.activeSelf)
        {
            previousEvoBtn.gameObject.SetActive(false);
            nextEvoBtn.gameObject.SetActive(false);
            missingBgImg.SetActive(false);
        }
        else
        {
            if (previousEvoBtn != null)
            {
                // A card in state "i" can step down whenever it is above LevelMin, because the
                // change goes through CollectionHandler. Other states need a spare owned copy at
                // some lower level.
                previousEvoBtn.interactable = (card.State.Equals("i") && card.Level > card.LevelMin) || GetAvailablePreviousLevel() > -1;
            }

            if (nextEvoBtn != null)
            {
                nextEvoBtn.interactable = (card.State.Equals("i") && card.Level < card.LevelMax) || GetAvailableNextLevel() > -1;
            }

            if (CardsDB.Instance.CollectionCards.ContainsKey(card.ID))
            {
                // The missing background shows when the collection holds no copy at this exact
                // level and state.
                missingBgImg.SetActive(CardsDB.Instance.CollectionCards[card.ID].CollectionData.GetOwnedForLevel(card.Level, card.State) < 1);
            }
            else
            {
                missingBgImg.SetActive(false);
            }

            // Any ban flag forces the missing background on, overriding the ownership result
            // above.
            if (card.EFCBanned || card.EFCMaxEvoBanned || card.EFCTempBanned || card.TourneyBanned || card.TourneyMaxEvoBanned)
            {
                missingBgImg.SetActive(true);
            }
        }
    }

    public void OnClick() {
        if (onClickCb != null) {
            onClickCb.Invoke(this);
        }
    }

    public void OnLongTouch()
    {
        if (onLongTouchCb != null) {
            onLongTouchCb.Invoke(this);
        }
    }

    public void OnPreviousLevel()
    {
        if (card.State.Equals("i"))
        {
            // Both buttons are disabled while the devolve request is pending so no second request
            // can be queued. Both the success and failure callbacks re-enable them from the level
            // bounds.
            previousEvoBtn.interactable = false;
            nextEvoBtn.interactable = false;

            // This devolves one copy at the current level and state. On success the deck builder
            // moves the row to Level-1 before Refresh redraws it, and the collection view
            // refreshes entries with this ID if it is active.
            CollectionHandler.DevolveCard(card, card.Level, card.State, 1, delegate {
                previousEvoBtn.interactable = (card.Level > card.LevelMin);
                nextEvoBtn.interactable = (card.Level < card.LevelMax);

                // Temp hack to get around wider update cycles in DB/API fetch data & then rebuild cards in deck.
                HomeScene.Instance.CollectionView.DeckbuilderUI.EditCardLevelFromDeckBuilder(this, card.Level-1);
                Refresh();
                if (HomeScene.Instance != null && HomeScene.Instance.CollectionView.isActiveAndEnabled)
                {
                    HomeScene.Instance.CollectionView.RefreshCardsWithID(card.ID);
                }
            }, delegate {
                previousEvoBtn.interactable = (card.Level > card.LevelMin);
                nextEvoBtn.interactable = (card.Level < card.LevelMax);
            });

        }
        else
        {
            // No server call is made for other states; the row just switches to a lower level that
            // has an unused owned copy.
            int level = GetAvailablePreviousLevel();
            if (level > -1)
            {
                HomeScene.Instance.CollectionView.DeckbuilderUI.EditCardLevelFromDeckBuilder(this, level);
                Refresh();
            }
        }
    }

    public void OnNextLevel()
    {
        if (card.State.Equals("i"))
        {
            previousEvoBtn.interactable = false;
            nextEvoBtn.interactable = false;

            // This mirrors the devolve path: one copy is evolved, and on success the row moves to
            // Level+1.
            CollectionHandler.EvolveCard(card, card.Level, card.State, 1, delegate {
                previousEvoBtn.interactable = (card.Level > card.LevelMin);
                nextEvoBtn.interactable = (card.Level < card.LevelMax);
                
                // Temp hack to get around wider update cycles in DB/API fetch data & then rebuild cards in deck.
                HomeScene.Instance.CollectionView.DeckbuilderUI.EditCardLevelFromDeckBuilder(this, card.Level+1);
                Refresh();
                if (HomeScene.Instance != null && HomeScene.Instance.CollectionView.isActiveAndEnabled)
                {
                    HomeScene.Instance.CollectionView.RefreshCardsWithID(card.ID);
                }
            }, delegate {
                previousEvoBtn.interactable = (card.Level > card.LevelMin);
                nextEvoBtn.interactable = (card.Level < card.LevelMax);
            });

        }
        else {
            // The row switches to the lowest higher level that has an unused owned copy, if one
            // exists.
            int level = GetAvailableNextLevel();
            if (level > -1)
            {
                HomeScene.Instance.CollectionView.DeckbuilderUI.EditCardLevelFromDeckBuilder(this, level);
                Refresh();
            }
        }
    }


    /// <summary>
    /// Walks down from Level-1 to LevelMin and returns the first, and so highest, level where owned
    /// copies in this state exceed the copies already in the current deck. It returns -1 when the
    /// card is not in the collection or no level qualifies. Example: Level 3, LevelMin 1, one copy
    /// owned at level 2 with one in the deck, and two owned at level 1 with none in the deck
    /// returns 1.
    /// </summary>
    private int GetAvailablePreviousLevel()
    {
        if (CardsDB.Instance.CollectionCards.ContainsKey(card.ID))
        {
            if (card.Level > card.LevelMin)
            {
                for (int i = card.Level - 1; i >= card.LevelMin; i--)
                {
                    if (CardsDB.Instance.CollectionCards[card.ID].CollectionData.GetOwnedForLevel(i, card.State) > DecksView.Instance.GetCardCountInCurrentDeck(card.ID, i, card.State))
                    {
                        return i;
                    }
                }
            }
        }

        return -1;
    }
    /// <summary>
    /// Searches upward from Level+1 to LevelMax and returns the lowest qualifying level, or -1
    /// under the same conditions as the downward search.
    /// </summary>
    private int GetAvailableNextLevel()
    {
        if (CardsDB.Instance.CollectionCards.ContainsKey(card.ID))
        {
            if (card.Level < card.LevelMax)
            {
                for (int i = card.Level + 1; i <= card.LevelMax; i++)
                {
                    // A level with a spare copy is still skipped for a card with IsMeteora set,
                    // unless its NextEvoReleaseTime is at or before the current timestamp or the
                    // card is at or below LevelMin. When it is skipped, the loop keeps checking
                    // higher levels.
                    if (CardsDB.Instance.CollectionCards[card.ID].CollectionData.GetOwnedForLevel(i, card.State) > DecksView.Instance.GetCardCountInCurrentDeck(card.ID, i, card.State))
                    {
                        // Special meteora logic
                        if (!card.IsMeteora || card.NextEvoReleaseTime <= AcuteUtils.Timestamp || card.Level <= card.LevelMin)
                        {
                            return i;
                        }
                    }
                }
            }
        }

        return -1;
    }
}
