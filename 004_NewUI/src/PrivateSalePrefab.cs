/*
 * Fills one market-offer row and lets the player buy it. SetOffer stores the offer and asks the
 * card to load its data, and the load callback runs Refresh, which writes the clan, name, stars,
 * price, state badges and seller line and then picks the rarity frame. Clicking the row opens the
 * card details at the offer's level and state. The buy button calls MarketHandler.BuyOffer; on
 * success the row destroys itself and the player is reloaded so the market view can refresh that
 * card's listings and the money display.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PrivateSalePrefab : MonoBehaviour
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
    [SerializeField]
    Button buyOfferBtn;
    [Header("Rarities")]
    [SerializeField]
    Sprite[] rarities;
    /// <summary>
    /// The offer shown by this row. Every refresh and click handler reads it, so SetOffer must run
    /// before any of them.
    /// </summary>
    MarketOffer offer;


    public void SetOffer(MarketOffer o)
    {
        offer = o;
        // Refresh waits for the card's data, since the name, clan, max level and rarity all come
        // from it.
        offer.Card.LoadCardData(delegate { Refresh(); });
    }

    void Refresh()
    {
        // The load callback can arrive after the row was destroyed. Unity's overloaded null check
        // makes this return early instead of touching destroyed components.
        if (this == null || gameObject == null) return;
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(offer.Card.Clan);
        nameText.text = offer.Card.Name;

        // Stars are matched to the layout's children in order, counting from 1. With Level 3 and
        // LevelMax 5, children 1 to 3 get the filled sprite for the state, 4 and 5 get starOff,
        // and any further children are hidden.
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
            else star.gameObject.SetActive(false);
            i++;
        }

        priceText.text = BradaRio.GetCleanNumber(offer.Price);

        prismaticImg.gameObject.SetActive(offer.State.Equals("p"));
        immortalImg.gameObject.SetActive(offer.State.Equals("i"));

        playerNameText.text = T._("Sold by {0}", offer.Seller.Name);

        RefreshRarity();
    }

    void RefreshRarity()
    {
        // Leader and Oculus are checked before rarity, so those cards use slots 5 and 6 whatever
        // their rarity. The rarities array needs at least seven sprites.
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
        // A rarity not listed here leaves rarityImg with whatever sprite it already had.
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
        // Copies the player's collection data for this card ID onto the offer's card before the
        // details open. This lookup expects the ID to exist in CollectionCards.
        offer.Card.CollectionData = CardsDB.Instance.CollectionCards[offer.Card.ID].CollectionData;
        InfoCardView.Instance.ShowCardInfos(offer.Card, "#infos", offer.Level, offer.State);
    }

    public void OnBuyOffer()
    {
        // Disabled first so a second tap can't start another purchase while this one is pending.
        // It is re-enabled by the last callback handed to BuyOffer.
        buyOfferBtn.interactable = false;
        MarketHandler.BuyOffer(offer, delegate
        {
            Destroy(gameObject);
            PlayerMng.Instance.LoadPlayer(gameObject, delegate
            {
                // The market view is refreshed for this card ID, and the money is refreshed, only
                // if the home scene and its market view still exist.
                if (HomeScene.Instance != null && HomeScene.Instance.MarketView != null)
                {
                    HomeScene.Instance.MarketView.RefreshCardsWithID(offer.Card.ID);
                    HomeScene.Instance.MarketView.RefreshMoney();
                }
            }, false);
        }, gameObject, () => buyOfferBtn.interactable = true);
    }
}
