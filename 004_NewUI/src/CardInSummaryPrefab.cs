/*
 * Shows one reward card as a summary line: clan, name, level stars, state and rarity icons, count,
 * market price, power and damage. SetCard waits for the card's data to load and fills the line
 * only in the load callback.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CardInSummaryPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField] Image rarityImg;
    [SerializeField] Image clanImg;
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] Image stateImg;
    [SerializeField] Transform starLayout;
    [SerializeField] TextMeshProUGUI powerText;
    [SerializeField] TextMeshProUGUI damagesText;
    [SerializeField] TextMeshProUGUI countText;
    [SerializeField] TextMeshProUGUI priceText;

    CardInReward card;
    int count;

    public void SetCard(CardInReward c, int ct)
    {
        card = c;

        card.LoadCardData(() =>
        {
            // The count is stored inside the callback, right before Refresh, so both are applied
            // together once the data is ready.
            count = ct;
            Refresh();
        });
    }

    void Refresh()
    {
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(card.Clan, false);
        nameText.text = card.Name;

        // Star children are numbered from 1: those up to the card's level are lit, those up to its
        // max level are shown off, and the rest are hidden. For example, with level 3, max 5 and
        // six children, stars 1–3 are lit, 4–5 are off and 6 is hidden.
        int i = 1;
        foreach (Transform t in starLayout)
        {
            if (card.Level >= i)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<Image>().sprite = CommonAssetsMng.Instance.GetStarSprite(card.Rarity, card.State);
            }
            else if (card.LevelMax >= i)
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
        countText.text = "<size=32>x</size>" + count.ToString();

        stateImg.sprite = CommonAssetsMng.Instance.GetStateIcon(card.Rarity, card.State, card.IsMeteora, card.IsLeader, card.IsOculus, card.IsNoel, card.IsMiss);
        rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(card.IsLeader, card.IsOculus, card.Rarity);

        // Legendary cards show a dash instead of a price; other cards show the market price for
        // the card's state.
        priceText.text = card.Rarity == RarityConfig.RARITIES.LEGENDARY_CARD ? "-" : BradaRio.GetCleanNumber(card.MarketData.GetPriceForState(card.State));

        powerText.text = card.GetEvo().Power.ToString();
        damagesText.text = card.GetEvo().Damages.ToString();
    }
}
