/*
 * Fills one market listing row from a MarketOffer and hands clicks back to whoever built the row.
 * SetOffer stores the offer, two callbacks and the my-sale flag, then calls Refresh, which
 * rebuilds every visual from that stored state. SetOffer must therefore run before any button
 * handler reads the offer. The click and buy handlers pass the row itself, so the owner can read
 * Offer or call ShowBoughtImage after a purchase.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using UR.Game;
using UR.Game.Screens;

public class OfferInMarketPrefab : MonoBehaviour
{
    #region Private vars
    [Header("Elements")]
    [SerializeField] TextMeshProUGUI name = null;
    [SerializeField] Image clanImg = null;
    [SerializeField] TextMeshProUGUI priceText = null;
    [SerializeField] TextMeshProUGUI sellerText = null;
    [SerializeField] Button sellerProfileBtn = null;
    [SerializeField] TextMeshProUGUI sellerProfileNameText = null;
    [SerializeField] Image stateImg = null;
    [SerializeField] Image rarityImg = null;
    [SerializeField] Transform starLayout = null;
    [SerializeField] TextMeshProUGUI power = null;
    [SerializeField] TextMeshProUGUI damages = null;
    [SerializeField] TextMeshProUGUI timeLeft = null;
    [SerializeField] Image boughtImg = null;

    Action<OfferInMarketPrefab> onClickCb;
    Action<OfferInMarketPrefab> onBuyCb;
    MarketOffer offer;
    bool isMySale;

    public MarketOffer Offer { get { return offer; } }
    #endregion

    #region Public methods
    /// <summary>
    /// A later call replaces all four stored values and redraws the row. Null callbacks are allowed
    /// because both handlers use null-conditional invokes.
    /// </summary>
    public void SetOffer(MarketOffer o, Action<OfferInMarketPrefab> onCardClicked,
        Action<OfferInMarketPrefab> onBuyClicked, bool mySale = false)
    {
        offer = o;
        onClickCb = onCardClicked;
        onBuyCb = onBuyClicked;
        isMySale = mySale;
        Refresh();
   }

    private void Refresh()
    {
        int starNumber = 1;
        // Each child of the star layout is one star slot, counted from 1 in child order. Slots up
        // to the offer level get the lit sprite for the rarity and state, slots up to the card's
        // maximum level get the off sprite, and the rest are hidden. With Level 3, LevelMax 5 and
        // six children, stars 1 to 3 are lit, 4 and 5 are off, and 6 is hidden.
        foreach (Transform t in starLayout)
        {
            if (offer.Level >= starNumber)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarSprite(offer.Card.Rarity,
                    offer.State);
            }
            else if (offer.Card.LevelMax >= starNumber)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarOffSprite();
            }
            else
                t.gameObject.SetActive(false);

            ++starNumber;
        }

        name.text = offer.Card.Name;
        clanImg.sprite = ClansMng.Instance.GetClanSprite(offer.Card.Clan, false);
        stateImg.sprite = CommonAssetsMng.Instance.GetStateIcon(offer.Card.Rarity, offer.State, offer.Card.IsMeteora,
            offer.Card.IsLeader, offer.Card.IsOculus, offer.Card.IsNoel, offer.Card.IsMiss);
        rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(offer.Card.IsLeader, offer.Card.IsOculus, 
            offer.Card.Rarity);
        priceText.text = BradaRio.GetCleanNumber(offer.Price);

        // In my-sale mode the Seller name is shown after "Sold to". A Seller ID of 0 shows the
        // public label instead and hides the profile button.
        if (isMySale)
        {
            if (offer.Seller.ID == 0)
            {
                sellerText.text = T._("Sold to public");
                sellerProfileBtn.gameObject.SetActive(false);
            }
            else
            {
                sellerText.text = T._("Sold to") + " " + offer.Seller.Name;
                sellerProfileNameText.text = offer.Seller.Name;
            }
        }
        else
        {
            sellerText.text = T._("Sold by") + " " + offer.Seller.Name;
            sellerProfileNameText.text = offer.Seller.Name;
        }

        // Power and damages come from the card's evolution at the offer's level, not from a fixed
        // level.
        power.text = offer.Card.GetEvo(offer.Level).Power.ToString();
        damages.text = offer.Card.GetEvo(offer.Level).Damages.ToString();

        // In the returned timer text, each <size=99> tag becomes a white color tag and each
        // </size> becomes </color>.
        timeLeft.text = BradaRio.GetTimerTextFromTimestamp(offer.TimeEnd, false, 99, true, true)
            .Replace("<size=99>", "<color=white>").Replace("</size>", "</color>");
    }

    public void OnClick()
    {
        onClickCb?.Invoke(this);
    }

    public void OnBuy()
    {
        onBuyCb?.Invoke(this);
    }

    public void OnSellerClick()
    {
        ProfileUITKView.Instance.Show(offer.Seller, false);
    }

    /// <summary>
    /// Only shows the bought marker; Refresh never touches it.
    /// </summary>
    public void ShowBoughtImage()
    {
        boughtImg.gameObject.SetActive(true);
    }
    #endregion
}
