/*
 * Drives the end-of-run view. ShowGameOver marks the view as shown, opens the HUD panel, and picks
 * a result sound from the fight count. It then resets the XP total and asks RiftMng to end the
 * run. The end-of-run callback resets the rift step and shows the rewards, adding each "theriftxp"
 * reward's value to the XP shown in the HUD. OnBackToMenu hides the view and returns home, and
 * OnShareToSpot sends an API call and reports success through its callback.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

	public class ResultInRiftUI : MonoBehaviour
	{
		/// <summary>True while the Rift result / game over view is shown.</summary>
		public bool IsGameOverShown { get; private set; }

		private int riftXpWon;

		public void ShowGameOver()
		{
			IsGameOverShown = true;
			// Drive the UITK Rift game over panel.
			if (NewUI.RiftHud.Current != null)
			{
				NewUI.RiftHud.Current.ShowGameOver(this);
			}

			// Runs with fewer than 30 fights get the "rift_result_bad" sound.
			if (RiftMng.Instance.CurrentRift.FightsCount < 30)
			{
				SoundMng.Instance.PlaySFX("rift_result_bad");
			}
			else
			{
				SoundMng.Instance.PlaySFX("rift_result");
			}

			// Cleared before the callback because ShowRewards adds to this total rather than
			// assigning it.
			riftXpWon = 0;

			RiftMng.Instance.EndRiftRun(delegate(List<Reward> rewards)
			{
				RiftMng.Instance.CurrentRift.Step = RiftConfig.STEP.NONE;
				// A null reward list becomes an empty one, so ShowRewards still sends an XP value
				// of 0.
				ShowRewards(rewards ?? new List<Reward>());
			});
		}

		public void Hide()
		{
			IsGameOverShown = false;
			if (NewUI.RiftHud.Current != null)
			{
				NewUI.RiftHud.Current.HideGameOver();
			}
		}

		public void RefreshGameOverInfos()
		{
			if (NewUI.RiftHud.Current != null)
			{
				NewUI.RiftHud.Current.RefreshGameOver();
			}
		}

		public void ShowRewards(List<Reward> rewards)
		{
			// Drive the UITK Rift rewards.
			if (NewUI.RiftHud.Current != null)
			{
				NewUI.RiftHud.Current.SetRiftRewards(rewards);
			}
			foreach (Reward rew in rewards)
			{
				// The type match is case-insensitive. Example: two "TheRiftXP" rewards worth 50
				// and 25 give 75.
				if (rew.Type.ToLowerInvariant().Equals("theriftxp"))
				{
					riftXpWon += Convert.ToInt32(rew.Value);
				}
			}

			// Drive the UITK Rift XP value.
			if (NewUI.RiftHud.Current != null)
			{
				NewUI.RiftHud.Current.SetRiftXP(riftXpWon);
			}
		}

		public void OnBackToMenu()
		{
			MatchmakingMng.Instance.LastBattleRuleID = -99;
			Hide();
			// Guarded against a missing manager or rift, unlike ShowGameOver.
			if (RiftMng.Instance != null && RiftMng.Instance.CurrentRift != null)
			{
				RiftMng.Instance.CurrentRift.Step = RiftConfig.STEP.NONE;
			}
			ScenesMng.Instance.ShowHome();
		}

		public void OnShareToSpot(Action<bool> onDone)
		{
			string methodName = "spot.shareExternal";
			Dictionary<string, object> arguments = new Dictionary<string, object>();
			arguments.Add("refTypeID", 10);
			arguments.Add("id", PlayerMng.Instance.Player.ID);
			arguments.Add("messageBase64", "");

			var apiCall = new APICall(methodName, arguments, delegate(Data data, ErrorsData errors)
			{
				// On failure the first error's message is shown and onDone receives false;
				// otherwise it receives true.
				if (errors != null && errors.HasErrors())
				{
					Scene3DUi.Instance.ShowHorizontalPopup(T._("Error"), errors.Errors[0].Message);
					onDone?.Invoke(false);
				}
				else
				{
					onDone?.Invoke(true);
				}
			});
			API.DoSingleApiCall(apiCall);
		}
	}
