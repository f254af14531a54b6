/*
 * Renders one day tile of a rewards calendar and routes a tap by the day's state: not yet
 * available, already claimed, or claimable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardsCalendarDayPrefab : MonoBehaviour
{
	[SerializeField] Image borderImg = default;
	[SerializeField] TextMeshProUGUI dayText = default;
	[SerializeField] GameObject rewardUnlockedGroup = default;
	[SerializeField] GameObject shineGroup = default;
	[SerializeField] Image rewardImg = default;
	[SerializeField] Material grayMat = default;

	RewardsCalendarDay day;

	/// <summary>
	/// The label is the third '-'-separated part of the day's ID, so "a-b-07" shows "07". That
	/// label shows only while the day is locked. The reward group shows once the day is available
	/// or claimed. Claimed days gray both the border and the reward image.
	/// </summary>
	public void SetDay( RewardsCalendarDay d )
	{
		day = d;

		borderImg.material = day.Claimed ? grayMat : null;

		dayText.gameObject.SetActive( !day.Available && !day.Claimed );
		dayText.text = day.ID.Split( '-' )[2];

		rewardUnlockedGroup.SetActive( day.Available || day.Claimed );

		shineGroup.SetActive( !day.Claimed );

		rewardImg.material = day.Claimed ? grayMat : null;
	}
	
	public void OnClick()
	{
		if ( !day.Available )
		{
			GenericPopupView.Instance.Show( T._( "Wait" ), T._( "Not available yet" ), false );
		}
		else if ( day.Claimed)
		{
			LightRewardsView.Instance.ShowRewards( day.Rewards );
		}
		else
		{
			// After a successful claim, the calendar view is shown again before the rewards view
			// opens with the claimed rewards.
			RewardsCalendarHandler.ClaimRewards( day, ( rewards ) =>
			{
				RewardsCalendarUITKView.Instance.Show();
				RewardsView.Instance.ShowRewards( rewards, null );
			} );
		}
	}
}
