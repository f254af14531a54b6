/*
 * Shows a card the player could obtain, with its clan icon, name, rarity and whether the
 * collection holds any copy, and opens the card's info view when tapped.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PotentialCharacterPrefab : MonoBehaviour
{
    #region Private vars
    [Header("Elements")]
    [SerializeField] Image clanImg = null;
    [SerializeField] TextMeshProUGUI nameText = null;
    [SerializeField] Image rarityImg = null;
    [SerializeField] TextMeshProUGUI ownedText = null;

    [Header("Colors")]
    [SerializeField] Color ownedColor;
    [SerializeField] Color notOwnedColor;

    Card card;
    #endregion

    #region Public methods
    public void SetCard(Card c)
    {
        card = c;
        Refresh();
    }

    public void Refresh()
    {
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(card.Clan, false);
        nameText.text = card.Name;
        rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(card.IsLeader, card.IsOculus,
            card.Rarity);
        // Any TotalOwned above zero counts as owned. Zero or less shows the not-owned text and
        // color.
        ownedText.text = (card.CollectionData.TotalOwned > 0) ? T._("Owned") : T._("Not owned");
        ownedText.color = (card.CollectionData.TotalOwned > 0) ? ownedColor : notOwnedColor;
    }
    #endregion

    #region Private methods
    public void OnClick()
    {
        // The info view opens at the card's minimum level.
        InfoCardView.Instance.ShowCardInfos(card, "#infos", card.LevelMin, "", false);
    }
    #endregion
}
