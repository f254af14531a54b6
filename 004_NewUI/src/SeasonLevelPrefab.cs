/*
 * Shows one season level's reward slot and handles a tap in one of three ways. Locked levels fetch
 * a reward description and show it in a popup. Available, unclaimed levels claim the reward and
 * mark themselves claimed. Claimed levels fetch their rewards again and replay them in the light
 * view. Refresh derives every visual from the Available and Claimed flags.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SeasonLevelPrefab : MonoBehaviour
{
	[SerializeField] TextMeshProUGUI contentText = default;
	[SerializeField] TextMeshProUGUI levelText = default;
	[SerializeField] GameObject claimShine = default;
	[SerializeField] GameObject claimedImg = default;
	[SerializeField] Color selectedColor = default;
	[SerializeField] Color unselectedColor = default;

	SeasonLevel level;

	public void SetLevel( SeasonLevel l )
	{
		level = l;

		Refresh();
	}

	void Refresh()
	{
		// Not available gives the reach-level prompt with the level ID. Available and claimed
		// gives the already-claimed text. Available and unclaimed gives the touch-to-claim text.
		contentText.text = level.Available ? ( level.Claimed ? T._("You already unlocked and claimed these rewards") : T._("Touch to claim your season level rewards") ) : T._("Reach season level {0} to unlock", level.ID );

		// Claimed levels shrink the level number's parent to 70 percent.
		levelText.transform.parent.localScale = level.Claimed ? Vector3.one * 0.7f : Vector3.one;

		levelText.text = level.ID.ToString();
		levelText.color = level.Available ? selectedColor : unselectedColor;

		claimShine.SetActive( level.Available && !level.Claimed );
		claimedImg.SetActive( level.Claimed );
	}

	public void OnClick()
	{
		if ( level.Available )
		{
			if ( level.Claimed )
			{
				MissionsHandler.GetSeasonLevelReward( level, ( rewards, rewardsDescription ) =>
				{
					LightRewardsView.Instance.ShowRewards( rewards );
				} );
			}
			else
			{
				MissionsHandler.ClaimSeasonLevelReward( level, ( rewards ) =>
				{
					RewardsView.Instance.ShowRewards( rewards, null );

					// The flag is set locally in the callback, so the following Refresh hides the
					// shine and shows the claimed mark without reloading the level.
					level.Claimed = true;

					Refresh();

					// Notification icons refresh only on views that exist and are active when the
					// callback runs.
					if ( HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled )
					{
						HomeScene.Instance.HomeView.RefreshNotificationsIcons();
					}
					if ( HomeScene.Instance != null && HomeScene.Instance.MissionsView != null && HomeScene.Instance.MissionsView.isActiveAndEnabled )
					{
						HomeScene.Instance.MissionsView.RefreshSeasonNotification();
					}
				} );
			}
		}
		else
		{
			MissionsHandler.GetSeasonLevelReward( level, ( rewards, rewardsDescription ) =>
			{
				var desc = "";

				// Joins the descriptions with ", ", so ["A","B"] becomes "A, B".
				foreach ( var d in rewardsDescription )
				{
					if ( !string.IsNullOrEmpty( desc ) ) desc += ", ";
					desc += d;
				}
				GenericPopupView.Instance.Show( T._("Season level") + " " + level.ID.ToString(), desc, false );
			} );
		}
	}
}
