/*
 * Renders one player mission with its name, description, time left and progress, and turns clicks
 * into guidance. OnAction hides the objective list and, depending on the mission action, either
 * points a tutorial cursor at the right control at once or opens the matching home screen. In
 * several cases it leaves a helper as that screen's load callback, so the cursor appears once the
 * screen is ready. Without a home scene, or when no guidance applies, a generic popup shows the
 * mission name and description.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using UR;
using System.Collections.Generic;

public class ObjectivePrefab : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI nameText;
	[SerializeField] private TextMeshProUGUI descriptionText;
	[SerializeField] private TextMeshProUGUI progressionText;
	[SerializeField] private TextMeshProUGUI timerText;
	[SerializeField] private Image progressBarImg;

	private PlayerMission playerMission;

	public void SetObjective(PlayerMission m)
	{
		playerMission = m;
		Refresh();
	}

	private void Refresh()
	{
		// nameText and progressBarImg are null-checked, so a prefab may omit them. The other text
		// fields are required.
		if(nameText != null)
		{
			nameText.text = playerMission.Mission.Name;
		}

		descriptionText.text = playerMission.Mission.Description;

		// A DateEnd of 0 marks a permanent mission. Otherwise the timer gets the seconds between
		// now and DateEnd.
		if (playerMission.Mission.DateEnd == 0)
		{
			timerText.text = T._("Permanent");
		}
		else
		{
			timerText.text = BradaRio.GetTimerTextFromSecondsLeft(playerMission.Mission.DateEnd - (int)AcuteUtils.Timestamp);
		}

		if(progressBarImg != null)
		{
			// Completed missions hide the bar's parent and the progression text, so both are
			// written only while the mission is unfinished.
			progressBarImg.transform.parent.gameObject.SetActive(!playerMission.IsDone);
		}
		progressionText.gameObject.SetActive(!playerMission.IsDone);
		if (!playerMission.IsDone)
		{
			progressionText.text = playerMission.Quantity.ToString() + "/" + playerMission.Mission.Quantity.ToString();
			float percent = (float)playerMission.Quantity / (float)playerMission.Mission.Quantity;
			// Maps the ratio into the range 0.04 to 0.96, so the bar never looks fully empty or
			// full. For 3 of 10, 0.3 becomes 0.04 + 0.276 = 0.316.
			percent = .04f + (percent * .92f);

			if (progressBarImg != null)
			{
				progressBarImg.fillAmount = percent;
			}
		}
	}

	public void OnClick()
	{
		ProgressedMissionsUITKView.Instance.ShowObjectiveList();
	}

	public void OnClickInList()
	{
		// Joins the prize descriptions, adding a separator only once something has been written.
		// ["A", "B"] gives "A, B".
		string desc = "";
		foreach(string prize in playerMission.PrizesDescription)
		{
			if(!string.IsNullOrEmpty(desc))
			{
				desc += ", ";
			}
			desc += prize;
		}
		GenericPopupView.Instance.Show(playerMission.Mission.Name, desc, false);
	}

	public void OnAction()
	{

		ProgressedMissionsUITKView.Instance.HideObjectiveList();
		switch (playerMission.Mission.Action)
		{
			case MissionsConfig.ACTION.none:
				ShowGenericObjectiveInfos();
				break;
			// If the play view is already showing, the daily boxes are marked now. Otherwise the
			// play screen is opened and ShowDailyBoxes is left as its modes-loaded callback.
			case MissionsConfig.ACTION.box_daily:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowDailyBoxes();
					}
					else
					{
						HomeScene.Instance.OnPlay();
						HomeScene.Instance.PlayView.OnModesLoaded = ShowDailyBoxes;
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.market_list:
				if (HomeScene.Instance != null)
				{
					HomeScene.Instance.OnMarket();
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.page_missions:
				if (HomeScene.Instance != null)
				{
					// Opens the missions screen with the unfinished filter forced. If that screen
					// is already showing, only the generic popup appears.
					if (!HomeScene.Instance.MissionsView.isActiveAndEnabled)
					{
						HomeScene.Instance.OnMissions();
						HomeScene.Instance.MissionsView.ShouldForceUnfinishedFilter = true;
					}
					else
					{
						ShowGenericObjectiveInfos();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.card_evolve:
				if (HomeScene.Instance != null)
				{
					// There are three entry points. With card info already open, it points at an
					// owned card. With the collection open, it waits for the first card line and
					// then for the owned cards. Otherwise it opens the collection first and sets
					// the same two callbacks.
					if (InfoCardView.Instance.isActiveAndEnabled)
					{
						ShowFirstOwnedCardToEvolve();
					}
					else if (HomeScene.Instance.CollectionView.isActiveAndEnabled)
					{
						HomeScene.Instance.CollectionView.ShouldShowFirstCardToEvolve = true;
						HomeScene.Instance.CollectionView.OnFirstCardLineLoaded = ShowCardToEvolve;
						InfoCardView.Instance.OnOwnedCardsLoaded = ShowFirstOwnedCardToEvolve;
					}
					else
					{
						HomeScene.Instance.CollectionView.ShouldShowFirstCardToEvolve = true;
						HomeScene.Instance.OnCollection();
						HomeScene.Instance.CollectionView.OnFirstCardLineLoaded = ShowCardToEvolve;
						InfoCardView.Instance.OnOwnedCardsLoaded = ShowFirstOwnedCardToEvolve;
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.tuto_vsIA:
				if (HomeScene.Instance != null)
				{
					// If the room view shows the tutorial rule, it points at a tutorial NPC now.
					// If it shows another room, or neither view is showing, it makes the tutorial
					// the last battle rule, opens play and waits for the room display. If the play
					// view is showing, it opens the tutorial rule's first room, which needs at
					// least one room.
					if (HomeScene.Instance.RoomView.isActiveAndEnabled)
					{
						if(HomeScene.Instance.RoomView.Room.IDBattleRule == ModesConfig.TUTORIAL)
						{
							ShowFirstUnfinishedTutorial();
						}
						else
						{
							MatchmakingMng.Instance.LastBattleRuleID = ModesConfig.TUTORIAL;
							HomeScene.Instance.RoomView.OnRoomDisplayed = ShowFirstUnfinishedTutorial;
							HomeScene.Instance.OnPlay();
						}
					}
					else if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						HomeScene.Instance.RoomView.OnRoomDisplayed = ShowFirstUnfinishedTutorial;
						HomeScene.Instance.OnRoom(BattleRulesMng.Instance.GetBattleRule(ModesConfig.TUTORIAL).Rooms[0]);
					}
					else
					{
						MatchmakingMng.Instance.LastBattleRuleID = ModesConfig.TUTORIAL;
						HomeScene.Instance.RoomView.OnRoomDisplayed = ShowFirstUnfinishedTutorial;
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.shop_packs:
				if (HomeScene.Instance != null)
				{
					// An open buy popup gets its buy button pointed at. Otherwise
					// ShowBuyPackButton waits for the popup, and the shop is opened first if it is
					// not showing.
					if(HomeScene.Instance.ShopView.BuyPopupGroup != null && HomeScene.Instance.ShopView.BuyPopupGroup.activeInHierarchy)
					{
						ShowBuyPackButton();
					}
					else if (HomeScene.Instance.ShopView.isActiveAndEnabled)
					{
						HomeScene.Instance.ShopView.OnBuyPopupOpened = ShowBuyPackButton;
						ShowRequiredPack();
					}
					else
					{
						HomeScene.Instance.ShopView.OnBuyPopupOpened = ShowBuyPackButton;
						HomeScene.Instance.ShopView.OnPacksLoaded = ShowRequiredPack;
						HomeScene.Instance.OnShop();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			// From play_pvp_solo through play_swan, each action opens the play screen, or shows
			// the generic popup if play is already up.
			case MissionsConfig.ACTION.play_pvp_solo:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_pvp_team:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_pve_team:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_coop:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_todons:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_decks:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			case MissionsConfig.ACTION.play_swan:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.PlayView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnPlay();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			// play_list goes to the market screen rather than play, with the same open-or-popup
			// pattern.
			case MissionsConfig.ACTION.play_list:
				if (HomeScene.Instance != null)
				{
					if (HomeScene.Instance.MarketView.isActiveAndEnabled)
					{
						ShowGenericObjectiveInfos();
					}
					else
					{
						HomeScene.Instance.OnMarket();
					}
				}
				else
				{
					ShowGenericObjectiveInfos();
				}
				break;
			default:
				ShowGenericObjectiveInfos();
				break;
		}
	}

	private void ShowGenericObjectiveInfos()
	{
		GenericPopupView.Instance.Show(playerMission.Mission.Name, playerMission.Mission.Description, false);
	}

	private void ShowDailyBoxes()
	{
		// Every helper that builds a TutorialLine uses these same arguments and only adds cursor
		// screen positions before starting it.
		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		ModePrefab[] modes = FindObjectsOfType<ModePrefab>();
		foreach (ModePrefab m in modes)
        {
			// Marks every daily box in the scene that exists, is closed and belongs to a mode the
			// player's level has reached. If none qualify, the tutorial still starts with no
			// cursor.
			if (m.DailyBox!=null && !m.DailyBox.IsOpen
				&& m.Mode.MinLevel <=PlayerMng.Instance.Player.LevelNumber)
            {
				Vector2 pos = CameraUI.Instance.WorldToScreenPoint(m.DBButtonGroup.transform.position);
				tutorialLine.CursorPos.Add(pos);
			}
		}
		TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
	}

	private void ShowFirstCardOfMarket()
	{
		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		// A verticalNormalizedPosition of 1 is the top of a ScrollRect. When scrolled down, the
		// method reapplies the market filters and retries itself on the next first-line load.
		if(HomeScene.Instance.MarketView.CardsOffersLayout.GetComponentInParent<ScrollRect>().verticalNormalizedPosition < 1)
		{
			HomeScene.Instance.MarketView.OnFirstCardLineLoaded = ShowFirstCardOfMarket;
			HomeScene.Instance.MarketView.ApplyFilters();
			return;
		}

		// An empty offer list ends here with no tutorial. Otherwise the first offer's position is
		// converted through the market view's own child camera.
		if(HomeScene.Instance.MarketView.CardsOffersLayout.transform.childCount < 1)
		{
			return;
		}
		Vector2 pos = HomeScene.Instance.MarketView.GetComponentInChildren<Camera>().WorldToScreenPoint(HomeScene.Instance.MarketView.CardsOffersLayout.transform.GetChild(0).position);
		tutorialLine.CursorPos.Add(pos);
		TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
	}

	private void ShowCardToEvolve()
	{
		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		// Same top-of-scroll retry as the market helper, but it only waits for the collection's
		// next first-line load and reapplies no filters.
		if (HomeScene.Instance.CollectionView.CardsLayout.GetComponentInParent<ScrollRect>().verticalNormalizedPosition < 1)
		{
			HomeScene.Instance.CollectionView.OnFirstCardLineLoaded = ShowCardToEvolve;
			return;
		}

		if (HomeScene.Instance.CollectionView.CardsLayout.transform.childCount < 1)
		{
			return;
		}
		Vector2 pos = HomeScene.Instance.CollectionView.GetComponentInChildren<Camera>().WorldToScreenPoint(HomeScene.Instance.CollectionView.CardsLayout.transform.GetChild(0).position);
		tutorialLine.CursorPos.Add(pos);
		TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
	}

	private void ShowFirstOwnedCardToEvolve()
	{
		if(InfoCardView.Instance.OwnedCardsLayout == null)
		{
			return;
		}

		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		// The owned-cards strip must be active and scrolled to its left edge (horizontal position
		// 0). If not, the method registers itself again and asks the info view to show the owned
		// cards.
		if (!InfoCardView.Instance.OwnedCardsLayout.gameObject.activeInHierarchy || InfoCardView.Instance.OwnedCardsLayout.GetComponentInParent<ScrollRect>().horizontalNormalizedPosition > 0)
		{
			InfoCardView.Instance.OnOwnedCardsLoaded = ShowFirstOwnedCardToEvolve;
			InfoCardView.Instance.OnOwned();
			return;
		}

		if (InfoCardView.Instance.OwnedCardsLayout.childCount < 1)
		{
			return;
		}
		// The first owned card's transform position is used for the cursor as is, with no camera
		// conversion.
		Vector2 pos = InfoCardView.Instance.OwnedCardsLayout.GetChild(0).position;
		tutorialLine.CursorPos.Add(pos);
		TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
	}

	private void ShowFirstUnfinishedTutorial()
	{
		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		if (HomeScene.Instance.RoomView.PlayersInRoomLayout.childCount < 1)
		{
			return;
		}
		foreach (PlayerInRoomPrefab player in HomeScene.Instance.RoomView.PlayersInRoomLayout.GetComponentsInChildren<PlayerInRoomPrefab>())
		{
			// Only the first NPC whose tutorial is unfinished gets a cursor on its challenge
			// button. If none qualifies, no tutorial starts.
			if(player.Player.IsNPC && !player.Player.IsTutorialDone)
			{
				Vector2 pos = CameraUI.Instance.WorldToScreenPoint(player.ChallengeButton.transform.position);
				tutorialLine.CursorPos.Add(pos);
				TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
				break;
			}
		}
	}

	private void ShowRequiredPack()
    {

	}

	private void ShowBuyPackButton()
	{
		// Without a buy button there is nothing to point at, so no tutorial starts.
		if(HomeScene.Instance.ShopView.BuyPackBtn == null)
		{
			return;
		}
		TutorialLine tutorialLine = new(0, "", TutorialConfig.NPC.display_none, TutorialConfig.POSITION.fullScreen,
			TutorialConfig.ACTION.none, TutorialConfig.CURSOR.normal_1, TutorialConfig.WAITFORACTION.clicOnAnywhere, TutorialConfig.HIGHLIGHT.none);
		Vector2 pos = CameraUI.Instance.WorldToScreenPoint(HomeScene.Instance.ShopView.BuyPackBtn.transform.position);
		tutorialLine.CursorPos.Add(pos);
		TutorialView.Instance.StartTutorial(new List<TutorialLine>() { tutorialLine });
	}

}
