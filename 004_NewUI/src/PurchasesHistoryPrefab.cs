/*
 * Shows one past purchase as a read-only row. It uses the same load-then-refresh flow and the same
 * star, badge and rarity layout as the private sale row, but has no buy button. SetOffer stores
 * the offer, and Refresh runs once the card's data has loaded. Clicking the row opens either the
 * card details at the offer's level and state or the seller's profile.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PurchasesHistoryPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField]
    Image rarityImg;
    [SerializeField]
    Image clanImg;
    [SerializeField]
    TextMeshProUGUI nameText;
    [SerializeField]
    Image prismaticImg;
    [SerializeField]
    Image immortalImg;
    [SerializeField]
    Transform starLayout;
    [SerializeField]
    Sprite starOn;
    [SerializeField]
    Sprite starOnPrismatic;
    [SerializeField]
    Sprite starOnImmortal;
    [SerializeField]
    Sprite starOff;
    [SerializeField]
    TextMeshProUGUI priceText;
    [SerializeField]
    TextMeshProUGUI playerNameText;
    [Header("Rarities")]
    [SerializeField]
    Sprite[] rarities;
    MarketOffer offer;


    public void SetOffer(MarketOffer o)
    {
        offer = o;
        offer.Card.LoadCardData(delegate { Refresh(); });
    }

    void Refresh()
    {
        // Returns early if the load callback arrives after this row was destroyed.
        if (this == null || gameObject == null) return;
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(offer.Card.Clan);
        nameText.text = offer.Card.Name;

        // Child i of starLayout, counting from 1, is lit when i ≤ Level, dimmed when i ≤ LevelMax,
        // and hidden otherwise. For example, Level 2, LevelMax 4 and six children gives 2 lit, 2
        // dim and 2 hidden.
        int i = 1;
        foreach (Transform star in starLayout)
        {
            if (offer.Level >= i)
            {
                star.gameObject.SetActive(true);
                switch (offer.State)
                {
                    case "p":
                        star.GetComponent<Image>().sprite = starOnPrismatic;
                        break;
                    case "i":
                        star.GetComponent<Image>().sprite = starOnImmortal;
                        break;
                    default:
                        star.GetComponent<Image>().sprite = starOn;
                        break;
                }
            }
            else if (offer.Card.LevelMax >= i)
            {
                star.gameObject.SetActive(true);
                star.GetComponent<Image>().sprite = starOff;
            }
            else
                star.gameObject.SetActive(false);
            i++;
        }

        // The price is formatted through BradaRio.GetCleanNumber, the same as on the sale row.
        priceText.text = BradaRio.GetCleanNumber(offer.Price);

        prismaticImg.gameObject.SetActive(offer.State.Equals("p"));
        immortalImg.gameObject.SetActive(offer.State.Equals("i"));

        // The seller name is shown as is; the private sale row wraps it in a sentence instead.
        playerNameText.text = offer.Seller.Name;

        RefreshRarity();
    }

    void RefreshRarity()
    {
        // Leader takes priority over Oculus, and both over Rarity. The array must hold seven
        // sprites, indices 0 to 6, and an unlisted rarity keeps the previous sprite.
        if (offer.Card.IsLeader)
        {
            rarityImg.sprite = rarities[5];
            return;
        }
        if (offer.Card.IsOculus)
        {
            rarityImg.sprite = rarities[6];
            return;
        }
        switch (offer.Card.Rarity)
        {
            case RarityConfig.RARITIES.COMMON:
                rarityImg.sprite = rarities[0];
                break;
            case RarityConfig.RARITIES.RARE:
                rarityImg.sprite = rarities[1];
                break;
            case RarityConfig.RARITIES.HERO:
                rarityImg.sprite = rarities[2];
                break;
            case RarityConfig.RARITIES.EPIC:
                rarityImg.sprite = rarities[3];
                break;
            case RarityConfig.RARITIES.FOIL:
                rarityImg.sprite = rarities[4];
                break;
        }
    }

    public void OnOfferClick()
    {
        // CollectionCards must contain this card ID, or the lookup fails before the details open.
        offer.Card.CollectionData = CardsDB.Instance.CollectionCards[offer.Card.ID].CollectionData;
        InfoCardView.Instance.ShowCardInfos(offer.Card, "#infos", offer.Level, offer.State);
    }

    public void OnPlayerClick()
    {
        // The seller object from the offer is passed straight to the profile view.
        ProfileUITKView.Instance.Show(offer.Seller);
    }
}
