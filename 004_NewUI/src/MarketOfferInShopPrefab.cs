/*
 * Shows one market offer in the shop as a card with its price, enables buying only when the player
 * can afford it, and removes itself once the purchase succeeds.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MarketOfferInShopPrefab : MonoBehaviour
{
    [SerializeField] private CardUIPrefab cardUI;
    [SerializeField] private TextMeshProUGUI priceText;
    [SerializeField] private Button buyBtn;
    private MarketOffer offer;

    public void SetOffer(MarketOffer o)
    {
        offer = o;
        Refresh();
    }

    private void Refresh()
    {
        cardUI.SetCard(offer.Card, offer.Level, offer.State);
        priceText.text = BradaRio.GetCleanNumber(offer.Price);

        // The button is enabled only when the player's Clintz cover the price: a price of 500 with
        // 499 Clintz leaves it disabled.
        buyBtn.interactable = offer.Price <= PlayerMng.Instance.Player.Clintz;
    }

    public void OnBuy()
    {
        // Disabled before the request so repeated clicks cannot send a second purchase; the lambda
        // passed as the fourth BuyOffer argument turns it back on.
        buyBtn.interactable = false;

        MarketHandler.BuyOffer(offer, () => {
            // On success the row is destroyed, the shop's offer count drops by one and its money
            // display is refreshed.
            Destroy(gameObject);
            if(HomeScene.Instance != null && HomeScene.Instance.ShopView != null) {
                HomeScene.Instance.ShopView.NumberOfCardsOffers--;
                HomeScene.Instance.ShopView.RefreshMoney();
            }
        }, gameObject, () => buyBtn.interactable = true, "slotmachine_bet_plus");
    }
    public void ShowInfos()
    {
        InfoCardView.Instance.ShowCardInfos(CardsDB.Instance.CollectionCards[offer.Card.ID], "#infos", offer.Level, offer.State, false);
    }
}
