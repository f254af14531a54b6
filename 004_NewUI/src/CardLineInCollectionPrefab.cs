/*
 * Shows one owned collection card as a line and handles clicks on it. A click opens the card's
 * info view, and a long click adds the card to the deck being edited or removes it, falling back
 * to the info view otherwise. Filling waits for the card's data to load, and the count shown is
 * the number of copies owned at this level and state. The stars follow the same rule as the reward
 * summary line: lit up to the owned level, shown off up to the max level, hidden beyond.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CardLineInCollectionPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField] Image rarityImg;
    [SerializeField] Image clanImg;
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] Image stateImg;
    [SerializeField] Transform starLayout;
    [SerializeField] TextMeshProUGUI countText;
    [SerializeField] TextMeshProUGUI priceText;
    [SerializeField] TextMeshProUGUI powerText;
    [SerializeField] TextMeshProUGUI damagesText;

    CardInCollection card;

    public void SetCard(CardInCollection c)
    {
        card = c;

        card.Card.LoadCardData(() =>
        {
            Refresh();
        });
    }

    void Refresh()
    {
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(card.Card.Clan, false);
        nameText.text = card.Card.Name;

        int i = 1;
        foreach (Transform t in starLayout)
        {
            if (card.Level >= i)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarSprite(card.Card.Rarity, card.State);
            }
            else if (card.Card.LevelMax >= i)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarOffSprite();
            }
            else
            {
                t.gameObject.SetActive(false);
            }
            i++;
        }
        countText.text = "<size=32>x</size>" + card.Card.CollectionData.GetOwnedForLevel(card.Level, card.State).ToString();

        stateImg.sprite = CommonAssetsMng.Instance.GetStateIcon(card.Card.Rarity, card.State, card.Card.IsMeteora, card.Card.IsLeader, card.Card.IsOculus, card.Card.IsNoel, card.Card.IsMiss);
        rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(card.Card.IsLeader, card.Card.IsOculus, card.Card.Rarity);

        // The price shown is the card's lowest market price, not one tied to this state.
        priceText.text = BradaRio.GetCleanNumber(card.Card.MarketData.GetMinPrice());
        //evo
        powerText.text = card.GetEvo().Power.ToString();
        damagesText.text = card.GetEvo().Damages.ToString();
    }

    public void OnClick()
    {
        InfoCardView.Instance.ShowCardInfos(card.Card, "", card.Level, card.State, false, null);
    }

    public void OnLongClick()
    {
        // Deck editing is checked first; outside it, or with no card set, a long click acts like a
        // plain click.
        if(HomeScene.Instance.CollectionView.DeckbuilderUI.IsEditingDeck() && card != null)
        {
            // Add or remove if we're in deck edit
            if (!HomeScene.Instance.CollectionView.DeckbuilderUI.HasMaxCardInSelectedDeck(card.Card.ID, card.Level, card.State, card.Card.CollectionData.GetOwnedForLevel(card.Level, card.State)))
            {
                // The owned count for this level and state is passed as the limit: below it,
                // another copy is added, and once the deck holds that many, a long click removes
                // the card instead.
                HomeScene.Instance.CollectionView.DeckbuilderUI.AddCardToSelectedDeck(card.Card, card.Level, card.State);
            }
            else
            {
                HomeScene.Instance.CollectionView.DeckbuilderUI.RemoveCardFromSelectedDeck(card);
            }
            
        }
        else
        {
            OnClick();
        }
    }
}
