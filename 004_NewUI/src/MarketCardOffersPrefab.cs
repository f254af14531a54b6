/*
 * Shows one market card with its clan, rarity, stars, top-level stats and owned count, then asks
 * MarketHandler for the card's open offers and its price trend and fills the panel as each
 * response arrives. SetCard must be called first: it stores cardInMarket, which both requests and
 * every button handler read. Each request's key is kept so OnDestroy can cancel it. Offer rows are
 * instances of offerLinePrefab under offersLayout, cleared and rebuilt on each load, and clicking
 * a row buys the offer and then reloads the player to refresh the displayed money.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MarketCardOffersPrefab : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI name;
    [SerializeField] private Image clanImg;
    [SerializeField] private Image rarityImg;
    [SerializeField] private Transform starLayout;
    [SerializeField] private TextMeshProUGUI power;
    [SerializeField] private TextMeshProUGUI damages;
    [SerializeField] private TextMeshProUGUI owned;
    [SerializeField] private GameObject offerLinePrefab;
    [SerializeField] private Transform offersLayout;
    [SerializeField] private GameObject loader;
    [SerializeField] private TextMeshProUGUI noOffersText;
    [SerializeField] TextMeshProUGUI beforeTrendText;
    [SerializeField] TextMeshProUGUI afterTrendText;
    [SerializeField] TextMeshProUGUI evolutionTrendText;
    [SerializeField] GameObject plusTrendArrow;
    [SerializeField] GameObject equalTrendArrow;
    [SerializeField] GameObject minusTrendArrow;
    
    /// <summary>
    /// Keys of the pending offers and trend requests; they stay -1 until a request is sent, and
    /// both are passed to API.CancelAPIRequest on destroy.
    /// </summary>
    private long apiRequestKey = -1;
    private long apiTrendRequestKey = -1;
    private CardInMarket cardInMarket;

    public void SetCard(CardInMarket c)
    {
        cardInMarket = c;

        name.text = c.Name;
        clanImg.sprite = ClansMng.Instance.GetClanSprite(c.Clan);
        rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(c.IsLeader, c.IsOculus, c.Rarity);
        // i is the 1-based star position: the first LevelMax children of starLayout stay active
        // with the rarity/state star sprite, the rest are hidden. With LevelMax 3 and five stars,
        // stars 1 to 3 show and 4 and 5 are hidden.
        int i = 1;
        foreach (Transform star in starLayout)
        {
            if (c.LevelMax >= i)
            {
                star.gameObject.SetActive(true);
                star.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarSprite(c.Rarity, c.State);

            }
            else if (c.LevelMax >= i)
            {
                star.gameObject.SetActive(true);
                star.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarOffSprite();
            }
            else
            {
                star.gameObject.SetActive(false);
            }
            i++;
        }
        // Power and damage come from the evolution at LevelMax, the card's top level, not from the
        // level the player owns.
        power.text = c.GetEvo(c.LevelMax).Power.ToString();
        damages.text = c.GetEvo(c.LevelMax).Damages.ToString();
        owned.text = "<size=18>x</size>" + c.CollectionData.TotalOwned;
        LoadOffers();
        LoadTrend();
    }

    private void OnDestroy()
    {
        API.CancelAPIRequest(apiRequestKey);
        API.CancelAPIRequest(apiTrendRequestKey); 
    }

    void LoadTrend()
    {
        // The edition filter comes from the market view's filters when HomeScene exists, otherwise
        // an empty string is sent. Evolution gets a "+" only when positive and negatives carry
        // their own minus sign: 5 gives "+5%", -3 gives "-3%", and 0 gives "0%" with only the
        // equal arrow active.
        apiTrendRequestKey = MarketHandler.GetMarketTrend(cardInMarket.ID, HomeScene.Instance!=null? (HomeScene.Instance.MarketView.FiltersUI.GetEditionStateRequired(HomeScene.Instance.MarketView.FiltersUI.EditionIndex).Equals("")?"": HomeScene.Instance.MarketView.FiltersUI.GetEditionStateRequired(HomeScene.Instance.MarketView.FiltersUI.EditionIndex)):"", (before, after, evolution) =>
        {
            beforeTrendText.text = BradaRio.GetMoneyNumber(before, 18) + " Ctz";
            afterTrendText.text = BradaRio.GetMoneyNumber(after, 18) + " Ctz";
            evolutionTrendText.text = (evolution > 0 ? "+" : "") + evolution + "%";


            plusTrendArrow.SetActive(evolution > 0);
            equalTrendArrow.SetActive(evolution == 0);
            minusTrendArrow.SetActive(evolution < 0);
        });
    }
    private void LoadOffers()
    {
        // Old rows are removed before the request and the loader is shown; Destroy takes effect at
        // the end of the frame.
        ClearOffers();

        noOffersText.gameObject.SetActive(false);
        loader.SetActive(true);

        // Unlike the trend request, an empty edition filter from the market filters is sent here
        // as "all".
        apiRequestKey = MarketHandler.LoadOffers(cardInMarket, (offers) =>
        {
            // The response can arrive after this component is destroyed; Unity's overloaded ==
            // reports a destroyed object as null, so the callback stops there.
            if (this == null || gameObject == null) return;
            
            if (cardInMarket == null) return;
            if (offers == null)
            {
                loader.SetActive(false);
                noOffersText.gameObject.SetActive(true);
                return;
            }
            // Ignores a stale response: if SetCard was called again for another card, offers for
            // the earlier card carry a different card ID. An empty list passes this check and
            // shows the no-offers text.
            if (offers.Count >0 && offers[0].Card.ID != cardInMarket.ID) return;
            loader.SetActive(false);

            if(offers.Count<1) noOffersText.gameObject.SetActive(true);

            SetOffers(offers);

        }, 0, 6, HomeScene.Instance!=null? (HomeScene.Instance.MarketView.FiltersUI.GetEditionStateRequired(HomeScene.Instance.MarketView.FiltersUI.EditionIndex).Equals("")?"all": HomeScene.Instance.MarketView.FiltersUI.GetEditionStateRequired(HomeScene.Instance.MarketView.FiltersUI.EditionIndex)):"all", "all");
    }
    void SetOffers(List<MarketOffer> offers)
    {
        // Rows are built cheapest first; OrderBy with ToList produces a new sorted list.
        offers = offers.OrderBy(o => o.Price).ToList();

        foreach (MarketOffer offer in offers)
        {
            // Passing false keeps the prefab's local layout under offersLayout instead of
            // preserving its world position.
            GameObject newObject = Instantiate(offerLinePrefab, offersLayout, false);
            if (newObject != null) {
                newObject.GetComponent<OfferInMarketPrefab>().SetOffer(offer, OnCardInfos, OnClickOnOffer);
                newObject.SetActive(true);
            }
        }
    }
    private void ClearOffers()
    {
        foreach (Transform transform in offersLayout.transform)
        {
            Destroy(transform.gameObject);
        }
    }
    public void OnCardInfos(OfferInMarketPrefab offer)
    {
        // Opens the info view on the offer's card, then sets the serial of that specific copy.
        InfoCardView.Instance.ShowCardInfos(offer.Offer.Card, "" ,0, "", false);
        InfoCardView.Instance.SetCardSerial(offer.Offer.Serial);
    }
    private void OnClickOnOffer(OfferInMarketPrefab offer)
    {
        // After a successful purchase the player is reloaded and, once that finishes, the market
        // view's money is refreshed; ShowBoughtImage runs right after the reload starts, without
        // waiting for it.
        MarketHandler.BuyOffer(offer.Offer, () => {
            PlayerMng.Instance.LoadPlayer(gameObject, () => {
                if(HomeScene.Instance != null && HomeScene.Instance.MarketView != null) {
                    HomeScene.Instance.MarketView.RefreshMoney();

                }
            });
            offer.ShowBoughtImage();
        }, offer.gameObject, null, "slotmachine_bet_plus");
    }
    public void OnOffersBtn()
    {
        SalesPopupUITKView.Instance.Show(cardInMarket);
    }
    public void OnCard()
    {
        InfoCardView.Instance.ShowCardInfos(cardInMarket, "", 0, "", false);
    }
}
