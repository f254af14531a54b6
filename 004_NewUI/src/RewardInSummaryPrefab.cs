/*
 * Fills a summary row for one reward. SetReward stores the reward and its count, and Refresh
 * chooses the label and icon by the lower-cased reward type and then writes the count. Unknown
 * types show their raw type string with icon 0, and stickers load their picture by ID instead of
 * using a fixed icon.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardInSummaryPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField]
    Image rewardImg;
    [SerializeField]
    TextMeshProUGUI rewardTypeText;
    [SerializeField]
    TextMeshProUGUI countText;
    [Header("Sprites")]
    [SerializeField]
    Sprite[] rewardIcons;
    Reward reward;
    long count;

    public void SetReward(Reward r, long ct)
    {
        reward = r;
        count = ct;
        Refresh();
    }

    void Refresh()
    {
        // Type matching is case-insensitive, and three spellings share the Battle Points icon.
        // rewardIcons needs at least six entries.
        switch (reward.Type.ToLowerInvariant())
        {
            case "playerxp":
            case "player_xp":
            case "battlepoints":
                rewardTypeText.text = T._("Battle Points");
                rewardImg.sprite = rewardIcons[1];
                break;
            case "clintz":
                rewardTypeText.text = T._("Clintz");
                rewardImg.sprite = rewardIcons[2];
                break;
            case "credits":
                rewardTypeText.text = T._("Credits");
                rewardImg.sprite = rewardIcons[3];
                break;
            case "missionpoints":
                rewardTypeText.text = T._("Mission points");
                rewardImg.sprite = rewardIcons[4];
                break;
            case "characterxp":
                rewardTypeText.text = T._("Character XP");
                rewardImg.sprite = rewardIcons[5];
                break;
            case "sticker":
                rewardTypeText.text = T._("Sticker");
                // Reward.Value holds the sticker ID, cast to int for the lookup. An unknown ID
                // clears the image and makes it transparent.
                if (StickerzHandler.Stickers.ContainsKey((int)reward.Value))
                {
                    ImageAPI.LoadStickerImg(gameObject, StickerzHandler.Stickers[(int)reward.Value].PictureURL, rewardImg, StickerzHandler.Stickers[(int)reward.Value].ID, null, false);
                }
                else
                {
                    rewardImg.sprite = null;
                    rewardImg.color = new Color(1f, 1f, 1f, 0f);
                }
                break;
            default:
                rewardTypeText.text = reward.Type;
                rewardImg.sprite = rewardIcons[0];
                break;
        } 
        // Stickers always show x1 whatever the count. Other types show the count passed to
        // SetReward, not reward.Value.
        if (reward.Type.ToLowerInvariant().Equals("sticker"))
            countText.text = "<size=32>x</size>" + 1.ToString();
        else
            countText.text = "<size=32>x</size>" + BradaRio.GetCleanNumber(count);
    }
}
