/*
 * Shows a leader card. A non-empty card.State is treated as prismatic and swaps in the prismatic
 * material. The large layout also fills in the name and the leader bonus fetched from RiftMng by
 * CharacterID. The small layout only sets the logo material. An optional power-up line appears
 * once RiftMng reports the leader power increase as unlocked. ShowInfos must run before
 * DisplayBonus, because DisplayBonus reads card.State. ShowLockedBonus can overwrite the bonus
 * text afterwards.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class RiftLeaderInfosPrefab : MonoBehaviour
{
	[Header("Small version")]
	[SerializeField] private bool isSmall = false;

	[Header("Infos")]
	[SerializeField] private Image bgImg = null;
	[SerializeField] private Image logoImg = null;
	[SerializeField] private TextMeshProUGUI nameText = null;
	[SerializeField] private TextMeshProUGUI bonusText = null;
	[SerializeField] private TextMeshProUGUI powerUpText = null;
	[SerializeField] private Material prismaticMat = null;

	private RiftCard card = null;

	#region Raw
	public void ShowInfos(RiftCard c)
	{
		card = c;
		Refresh();
	}

	private void Refresh()
	{
		if (!isSmall)
		{
			bgImg.material = string.IsNullOrEmpty(card.State) ? null : prismaticMat;
			logoImg.material = string.IsNullOrEmpty(card.State) ? null : prismaticMat;
			nameText.text = card.Name;

			RiftBonus leaderBonus = RiftMng.Instance.GetLeaderBonus(card.CharacterID);
			DisplayBonus(leaderBonus);
		}
		else
		{
			logoImg.material = string.IsNullOrEmpty(card.State) ? null : prismaticMat;
		}

		// powerUpText is optional. When it is present, the line reads +1 per fight for a normal
		// card and +10 for a prismatic one.
		if (powerUpText != null)
		{
			if (RiftMng.Instance.IsLeaderPowerIncreaseUnlocked())
			{
				powerUpText.gameObject.SetActive(true);
				if (string.IsNullOrEmpty(card.State))
					powerUpText.GetComponent<Translatable>().X_Start("+1 <sprite name=\"pillz\"> ").T_Add("per fight").Translate();
				else
					powerUpText.GetComponent<Translatable>().X_Start("+10 <sprite name=\"pillz\"> ").T_Add("per fight").Translate();
			}
			else
				powerUpText.gameObject.SetActive(false);
		}

	}

	/// <summary>
	/// Does nothing in the small layout. Otherwise RiftConfig writes the description into
	/// bonusText's Translatable, using the current card's prismatic state.
	/// </summary>
	public void DisplayBonus(RiftBonus bonus)
	{
		if (!isSmall)
		{
			RiftConfig.GetLeaderSkillDescriptionInTranslatable(
				bonus:bonus,
				translatable:bonusText.GetComponent<Translatable>(),
				prismatic:!string.IsNullOrEmpty(card.State)
			);
		}
	}

	/// <summary>
	/// Replaces any bonus text with a red "Blocked" label. Like DisplayBonus, it does nothing in
	/// the small layout.
	/// </summary>
	public void ShowLockedBonus()
	{
		if (!isSmall)
		{
			bonusText.GetComponent<Translatable>()
				.X_Start("<color=red>")
				.T_Add("Blocked")
				.X_Add("</color>")
				.Translate();
		}
	}

	#endregion

	public void OnClick()
	{
		Scene3DUi.Instance.ShowTooltip(
			title: T._("Leaders"),
			desc: T._("Similar to the classic gameplay, Leaders are unique: each Leader available in this mode has a specific effect. Note that some Leaders must be unlocked in the skill tree before they can be used during a run.")
		);
	}

}
