using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A flat card drawn with UI images (deck lines, presets, shop offers, votes, the deckbuilder), the
/// 2D sibling of CardPrefab. Taps and long touches come from an AcuteLongTouchButton on the prefab,
/// wired to OnClick / OnLongClick / DuringLongClick.
/// </summary>
public class CardUIPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField] Image characterImg;
    [SerializeField] Image clanImg;
    [SerializeField] Image rarityImg;
    [SerializeField] Image stateImg;
    [SerializeField] Image shineImg;
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] TextMeshProUGUI powerText;
    [SerializeField] TextMeshProUGUI damagesText;
    [SerializeField] Transform starLayout;
    [SerializeField] GameObject newTag;

    Action<CardUIPrefab> onClickCb;
    Action<CardUIPrefab> onLongClickCb;
    Action<CardUIPrefab, float> duringLongClickCb;

    public Action<CardUIPrefab> OnClickCb { set { onClickCb = value; } }
    public Action<CardUIPrefab> OnLongClickCb { set { onLongClickCb = value; } }
    public Action<CardUIPrefab, float> DuringLongClickCb { set { duringLongClickCb = value; } }

    Card card;
    int displayedLevel;
    string displayedState = "";

    public Card Card => card;
    public int DisplayedLevel => displayedLevel;
    public string DisplayedState => displayedState;
    public Image ShineImg => shineImg;

    /// <summary>
    /// Level and state fall back to the card's own (deck, market, reward cards) when level is 0.
    /// isNew shows the "new" tag on a card the player does not own yet.
    /// </summary>
    public void SetCard(Card c, int level = 0, string state = "", bool isNew = true)
    {
        card = c;
        if (card == null) return;
        card.LoadCardData(() =>
        {
            if (this == null) return;
            if (level > 0) { displayedLevel = level; displayedState = state ?? ""; }
            else if (card is CardInDeck) { displayedLevel = ((CardInDeck)card).Level; displayedState = ((CardInDeck)card).State; }
            else if (card is CardInMarket) { displayedLevel = ((CardInMarket)card).Level; displayedState = ((CardInMarket)card).State; }
            else if (card is CardInReward) { displayedLevel = ((CardInReward)card).Level; displayedState = ((CardInReward)card).State; }
            else { displayedLevel = card.LevelMin; displayedState = state ?? ""; }
            if (newTag != null)
                newTag.SetActive(isNew && (card.CollectionData == null || card.CollectionData.TotalOwned == 0));
            Refresh();
        });
    }

    public void Refresh()
    {
        if (this == null || card == null) return;
        nameText.text = card.Name;
        CardEvo evo = card.GetEvo(displayedLevel);
        if (evo != null)
        {
            powerText.text = evo.Power.ToString();
            damagesText.text = evo.Damages.ToString();
        }
        clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(card.Clan, false);
        if (rarityImg != null) rarityImg.sprite = CommonAssetsMng.Instance.GetRarityIcon(card.IsLeader, card.IsOculus, card.Rarity);
        if (stateImg != null) stateImg.sprite = CommonAssetsMng.Instance.GetStateIcon(card.Rarity, displayedState, card.IsMeteora, card.IsLeader, card.IsOculus, card.IsNoel, card.IsMiss);
        ImageAPI.LoadImage(gameObject, GameMng.Instance.ClientParameters.GetSetCharacterURL(card, displayedLevel, displayedState == "i", displayedState == "rp"), characterImg, null, true, false);

        int i = 1;
        // Star slots are numbered from 1: lit up to the displayed level, unlit up to LevelMax, hidden beyond it.
        foreach (Transform t in starLayout)
        {
            t.gameObject.SetActive(i <= card.LevelMax);
            if (i <= card.LevelMax)
                t.GetComponent<Image>().sprite = displayedLevel >= i ? CommonAssetsMng.Instance.GetStarSprite(card.Rarity, displayedState) : CommonAssetsMng.Instance.GetStarOffSprite();
            i++;
        }
        if (shineImg != null) shineImg.gameObject.SetActive(false);
    }

    public void OnClick() { onClickCb?.Invoke(this); }

    public void OnLongClick() { onLongClickCb?.Invoke(this); }

    public void DuringLongClick(float duration) { duringLongClickCb?.Invoke(this, duration); }
}
