/*
 * Shows the clubs championship status and sets the view button's label and clickability from the
 * current championship state, refreshing each time the object is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SmallFaceOffsPrefab : MonoBehaviour
{
	[SerializeField] TextMeshProUGUI statusText = default;
	[SerializeField] Button viewFaceOffsBtn = default;
	[SerializeField] TextMeshProUGUI viewFaceOffsBtnText = default;

	public void OnEnable()
	{
		Refresh();
	}

	public void Refresh()
	{
		statusText.text = T._("STATUS: {0}", GameMng.Instance.ClientParameters.ClubsChampionship.GetCurrentStateName());

		// Before the period, the button points to the last championship. During the period it is
		// disabled. The post, rewards and off periods all enable it with the same label. Unlisted
		// states leave the button unchanged.
		switch (GameMng.Instance.ClientParameters.ClubsChampionship.GetChampionshipState())
		{
			default:
				break;
			case ClubsChampionship.STATE.CHAMPIONSHIP_BEFORE_PERIOD:
				viewFaceOffsBtn.interactable = true;
				viewFaceOffsBtnText.text = T._("View last Championship");
				break;
			case ClubsChampionship.STATE.CHAMPIONSHIP_PERIOD:
				viewFaceOffsBtn.interactable = false;
				viewFaceOffsBtnText.text = T._("View Championship");
				break;
			case ClubsChampionship.STATE.CHAMPIONSHIP_POST_PERIOD:
				viewFaceOffsBtn.interactable = true;
				viewFaceOffsBtnText.text = T._("View Championship");
				break;
			case ClubsChampionship.STATE.CHAMPIONSHIP_REWARDS_PERIOD:
				viewFaceOffsBtn.interactable = true;
				viewFaceOffsBtnText.text = T._("View Championship");
				break;
			case ClubsChampionship.STATE.CHAMPIONSHIP_OFF_PERIOD:
				viewFaceOffsBtn.interactable = true;
				viewFaceOffsBtnText.text = T._("View Championship");
				break;
		}
	}

	public void OnFaceOffs()
	{
		ClubBrowserUITKView.Instance.ShowFaceOffs();
	}
}
