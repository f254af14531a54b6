/*
 * Shows one legendary card offer in the shop with its card, credit price and buy button. OnBuy
 * asks for confirmation and disables the button while ShopMng processes the purchase. It shows the
 * rewards on success and re-enables the button on failure. Both paths then let RefreshBuyBtn
 * decide the final button state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class LegendaryOfferInShopPrefab : MonoBehaviour
{
    //ELEMENTS
    [SerializeField] private CardUIPrefab cardUI;
    [SerializeField] private TextMeshProUGUI priceText;
    [SerializeField] private Button buyBtn;
    [SerializeField] private TextMeshProUGUI buyBtnText;

    //VARIABLES
    private LegendaryOfferCard offer;

    //METHODS
    public void SetOffer(LegendaryOfferCard o)
    {
        offer = o;
        Refresh();
    }
    private void Refresh()
    {
        cardUI.SetCard(offer.Card, offer.Level, offer.State, isNew: false);
        priceText.text = BradaRio.GetCleanNumber(offer.CostInCredits);
        RefreshBuyBtn();
    }

    //CALLBACKS
    public void OnBuy()
    {
        GenericPopupView.Instance.Show(T._("Buy {0}?", offer.Card.Name), T._("Do you really want to buy {0} for {1} credits?", "<font=\"KOMIKAX_\">" + offer.Card.Name + "</font>", offer.CostInCredits),
        () => {
            //Disable button during request
            this.buyBtn.interactable = false;

            ShopMng.Instance.BuyLegendaryOffer(offer.ID, (List<Reward> rewards) => {
                //Show rewards
                RewardsView.Instance.ShowRewards(rewards);

                RefreshBuyBtn();
            }, () => {
                this.buyBtn.interactable = true;  
                RefreshBuyBtn();
            });
        });
    }
    public void ShowInfos()
    {
        InfoCardView.Instance.ShowCardInfos(offer.Card, "#infos", 
            level: offer.Level, state: offer.State, false);
    }
    /// <summary>
    /// The button is usable only if the offer is not in AlreadyBoughtLDs and the player has enough
    /// credits. An offer costing 500 with 400 credits stays disabled but still reads 'Buy', and a
    /// bought offer reads 'Bought'.
    /// </summary>
    private void RefreshBuyBtn()
    {
        this.buyBtn.interactable = !ShopMng.Instance.AlreadyBoughtLDs.Contains(offer.ID);
        if(offer.CostInCredits > PlayerMng.Instance.Player.Credits) this.buyBtn.interactable = false;
        this.buyBtnText.text = ShopMng.Instance.AlreadyBoughtLDs.Contains(offer.ID) ? T._("Bought") : T._("Buy");
    }
}
