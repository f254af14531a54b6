/*
 * Shows one reward as a background sprite plus a count label, with the sprite chosen by the
 * reward's type.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardResultPrefab : MonoBehaviour
{
	[SerializeField] Image bgImg = default;
	[SerializeField] TextMeshProUGUI valueText = default;
	[SerializeField] Sprite[] bgSprites = default;

	Reward reward;

	/// <summary>
	/// The type is matched case-insensitively, so "PlayerXP" and "player_xp" both use sprite slot
	/// 1. Known types show only "x" and the value. Any other type uses slot 0 and puts its type
	/// name first: type "Gems" with value 5 shows "Gems x5". The known cases index up to slot 6, so
	/// bgSprites needs at least seven entries.
	/// </summary>
	public void SetReward( Reward r )
	{
		reward = r;
		switch ( reward.Type.ToLowerInvariant() )
		{
			case "playerxp":
			case "player_xp":
			case "battlepoints":
				bgImg.sprite = bgSprites[1];
				valueText.text = "x" + reward.Value;
				break;
			case "clintz":
				bgImg.sprite = bgSprites[2];
				valueText.text = "x" + reward.Value;
				break;
			case "credits":
				bgImg.sprite = bgSprites[3];
				valueText.text = "x" + reward.Value;
				break;
			case "missionpoints":
				bgImg.sprite = bgSprites[4];
				valueText.text = "x" + reward.Value;
				break;
			case "characterxp":
				bgImg.sprite = bgSprites[5];
				valueText.text = "x" + reward.Value;
				break;
			case "theriftxp":
				bgImg.sprite = bgSprites[6];
				valueText.text = "x" + reward.Value;
				break;
			default:
				bgImg.sprite = bgSprites[0];
				valueText.text = reward.Type + " x" + reward.Value;
				break;
		}
	}
}
