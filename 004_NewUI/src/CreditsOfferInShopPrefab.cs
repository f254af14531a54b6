/*
 * Holds one credits offer in the shop: SetProduct stores the product and its offer index, then
 * calls Refresh. The serialized fields hold the offer image, the credits, price and most-popular
 * labels, and an array of offer sprites.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CreditsOfferInShopPrefab : MonoBehaviour
{

    [SerializeField]
    private Image offerImg;
    [SerializeField]
    private TextMeshProUGUI creditsText;
    [SerializeField]
    private TextMeshProUGUI priceText;
    [SerializeField]
    private Sprite[] offerSprites;
    [SerializeField]
    private TextMeshProUGUI mostPopularText;

    private AcuteProduct product;
    private int offerIndex;

    public void SetProduct(AcuteProduct p, int oI)
    {
        this.product = p;
        this.offerIndex = oI;
        this.Refresh();
    }

    private void Refresh()
    {
    }

    public void OnBuy()
    {
    }

}
