/*
 * Holds the player's current team and drives the team-battle panels from the server's view of it.
 * GetTeamBattleStatus loads the available clan IDs once, then fetches the current team. UpdateTeam
 * replaces or merges the Team, and the step of its TeamBattle picks which panel is opened while
 * the others are closed. currentStep remembers the last step handled, so each step's sound plays
 * only when the step changes. Invites, the matchmaking flag and the choice of which battle to
 * watch all feed back into this status refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TeamBattleMng : MonoBehaviour
{
	/// <summary>
	/// Assigned in the constructor, so the most recently constructed component is the one other
	/// code reaches.
	/// </summary>
	public static TeamBattleMng Instance;
	private Team currentTeam;
	private List<int> availableClans;
	private bool isInMatchmaking = false;
	/// <summary>
	/// Takes one of "none", "ready", "banspicks", "decks", "battles" or "result"; comparing against
	/// it lets a refresh that repeats the same step skip the transition sound.
	/// </summary>
	private string currentStep = "none";
	private bool shouldReloadCompleteBattle = false;
	/// <summary>
	/// Set when a different team is loaded and consumed at step 5, which triggers one immediate
	/// StatusHandler refresh per new team.
	/// </summary>
	private bool shouldGetStatus = false;
	/// <summary>
	/// quickTeamSearchingID records the team that entered matchmaking, and quickTeamRequeuedID
	/// records the team already requeued, which limits the automatic restart in ShouldShowTeamLobby
	/// to once per team ID.
	/// </summary>
	private int quickTeamRequeuedID = 0;
	private int quickTeamSearchingID = 0;
	/// <summary>
	/// Handle for the invite countdown, kept so either popup answer can stop it before it hides the
	/// popup.
	/// </summary>
	private Coroutine teamInvitePopupCr;

	public TeamBattleMng()
	{
		Instance = this;
	}

	public Team CurrentTeam
	{
		get { return this.currentTeam; }
	}

	public List<int> AvailableClans
	{
		get { return this.availableClans; }
	}

	public bool IsInMatchmaking
	{
		get { return this.isInMatchmaking; }
	}

	public bool ShouldReloadCompleteBattle
	{
		get { return this.shouldReloadCompleteBattle; }
		set { this.shouldReloadCompleteBattle = value; }
	}

	/// <summary>
	/// A missing team or a different "id" builds a fresh Team and flags a status fetch; the same ID
	/// merges the payload into the existing object.
	/// </summary>
	public void UpdateTeam(Data data)
	{
		if (this.currentTeam == null || this.currentTeam.ID != data.Get<int>("id"))
		{
			this.currentTeam = new Team(data);
			this.shouldGetStatus = true;
		}
		else
		{
			// A payload without "teamBattle" clears the battle before SetData runs, so the kept
			// Team no longer reports one, whatever SetData does with absent keys.
			if (!data.Exist("teamBattle"))
			{
				currentTeam.TeamBattle = null;
			}
			this.currentTeam.SetData(data);
		}
	}

	/// <summary>
	/// Asynchronous: cb runs only after the panels have been updated, in both the no-team and the
	/// team branch. The first call in a session recurses once, after the clan IDs arrive.
	/// </summary>
	public void GetTeamBattleStatus(Action cb = null)
	{
		if (this.availableClans == null)
		{
			// We've never loaded the available clans during this session, so let's do it. We'll pass along the callback to the next get-status call, so it still happens.
			TeamBattleHandler.GetAvailableClans((List<int> clansIDs) =>
			{
				this.availableClans = clansIDs;
				this.GetTeamBattleStatus(cb);
			});
		}
		else
		{
			TeamBattleHandler.GetCurrentTeam((bool hasNoTeam, Data data) =>
			{
				if (hasNoTeam == true)
				{
					// Team is empty - make sure every team battle pages are closed
					this.currentTeam = null;
					this.isInMatchmaking = false;

					Views.Match.HideTeamBackdrop();
					this.ShouldCloseTeamMatchmakingView();
					this.ShouldCloseTeamInviteView();
					this.ShouldCloseTeamBattleFoundView();
					this.ShouldCloseTeamBattlePicksAndBansView();
					this.ShouldCloseTeamBattleDeckBuilderView();
					this.ShouldCloseTeamBattleResultView();
					this.ShouldCloseTeamBattleForfeitView();
					if (cb != null)
					{
						cb();
					}
				}
				else
				{
					this.UpdateTeam(data);

					// The team backdrop is shown only while the battle scene is closed; with the
					// scene open it is hidden, so it does not cover the battle.
					if (BattleMng.Presentation.SceneOpen == false)
					{
						Views.Match.ShowTeamBackdrop();
						Views.Match.ShowTeamBackground(true);
					}
					else
					{
						Views.Match.HideTeamBackdrop();
					}

					// Step 1 shows Found, 2 or 3 PicksAndBans, 4 DeckBuilder, 5 the battles and
					// any other value the result. For example, a refresh at step 4 after step 3
					// closes PicksAndBans, opens DeckBuilder, plays the draft sound and sets
					// "decks". A second step-4 refresh only refreshes the open panel.
					if (currentTeam.TeamBattle != null)
					{
						this.ShouldCloseTeamMatchmakingView();
						this.ShouldCloseTeamInviteView();
						this.isInMatchmaking = false;
						if (currentTeam.TeamBattle.Step == 1)
						{
							this.ShouldOpenTeamBattleFoundView();
							this.ShouldCloseTeamBattlePicksAndBansView();
							this.ShouldCloseTeamBattleDeckBuilderView();
							this.ShouldCloseTeamBattleResultView();
							this.ShouldCloseTeamBattleForfeitView();

							if (this.currentStep.Equals("ready") == false)
							{
								this.currentStep = "ready";
							}
						}
						else if (currentTeam.TeamBattle.Step == 2 || currentTeam.TeamBattle.Step == 3)
						{
							this.ShouldCloseTeamBattleFoundView();
							this.ShouldOpenTeamBattlePicksAndBansView();
							this.ShouldCloseTeamBattleDeckBuilderView();
							this.ShouldCloseTeamBattleResultView();
							this.ShouldCloseTeamBattleForfeitView();

							if (this.currentStep.Equals("banspicks") == false)
							{
								SoundMng.Instance.PlaySFX("teambattles_teamdone");
								this.currentStep = "banspicks";
							}
						}
						else if (currentTeam.TeamBattle.Step == 4)
						{
							this.ShouldCloseTeamBattleFoundView();
							this.ShouldCloseTeamBattlePicksAndBansView();
							this.ShouldOpenTeamBattleDeckBuilderView();
							this.ShouldCloseTeamBattleResultView();
							this.ShouldCloseTeamBattleForfeitView();
							Views.Match.ShowTeamBackground(false);

							if (this.currentStep.Equals("decks") == false)
							{
								SoundMng.Instance.PlaySFX("teambattles_draftdone");
								this.currentStep = "decks";
							}
						}
						else if (currentTeam.TeamBattle.Step == 5)
						{

							// The forfeit button refresh is started only when the battle scene
							// exists to host it.
							if (BattleMng.Presentation.SceneOpen)
							{
								BattleMng.Presentation.StartRefreshTeamBattleForfeitButton();
							}

							// The forfeit panel is open while a teammate's forfeit vote is pending.
							if (Instance.currentTeam.TeamBattle.ShouldShowForfeitPopup())
							{
								this.ShouldOpenTeamBattleForfeitView();
							}
							else
							{
								this.ShouldCloseTeamBattleForfeitView();
							}

							this.ShouldCloseTeamBattleFoundView();
							this.ShouldCloseTeamBattlePicksAndBansView();
							this.ShouldCloseTeamBattleDeckBuilderView();
							this.ShouldCloseTeamBattleResultView();

							if (this.shouldGetStatus)
							{
								StatusHandler.GetStatusNow();
								this.shouldGetStatus = false;
							}

							if (this.currentStep.Equals("battles") == false)
							{
								SoundMng.Instance.PlaySFX("teambattles_deckdone");
								this.currentStep = "battles";
							}
						}
						else
						{
							// With the battle scene open, no result panel opens and currentStep
							// keeps its previous value, so the result is shown on a later refresh
							// after the scene closes.
							this.ShouldCloseTeamBattleFoundView();
							this.ShouldCloseTeamBattlePicksAndBansView();
							this.ShouldCloseTeamBattleDeckBuilderView();
							this.ShouldCloseTeamBattleForfeitView();
							if (BattleMng.Presentation.SceneOpen == false)
							{
								this.ShouldOpenTeamBattleResultView();
								if (this.currentStep.Equals("result") == false)
								{
									this.currentStep = "result";
								}
							}
						}
					}
					else
					{
						// No battle: the lobby logic runs and currentStep resets to "none". The
						// result panel is not closed here, so it stays open after the battle ends.
						this.ShouldShowTeamLobby();
						this.ShouldCloseTeamBattleFoundView();
						this.ShouldCloseTeamBattlePicksAndBansView();
						this.ShouldCloseTeamBattleDeckBuilderView();
						this.ShouldCloseTeamBattleForfeitView();
						this.currentStep = "none";
					}

					if (cb != null)
					{
						cb();
					}
				}
			});
		}
	}

	/// <summary>
	/// Example: team 42 with quickTeamSearchingID 42 and quickTeamRequeuedID 0 restarts the search
	/// and sets the requeued ID to 42. The next call for team 42 opens or refreshes the matchmaking
	/// panel instead.
	/// </summary>
	private void ShouldShowTeamLobby()
	{
		if (currentTeam != null
		    && !currentTeam.IsManualTeam
		    && !isInMatchmaking
		    && currentTeam.IsEveryoneReady()
		    && quickTeamSearchingID == currentTeam.ID
		    && quickTeamRequeuedID != currentTeam.ID)
		{
			// Workaround the quick team static team bug
			quickTeamRequeuedID = currentTeam.ID;
			TeamBattleHandler.StartFindingOpponents(null);
		}
		else
		{
			ShouldOpenTeamMatchmakingView();
		}
	}

	/// <summary>
	/// Each Open helper shows its panel if it is closed and refreshes it otherwise; each Close
	/// helper hides its panel only if it is open, so repeated status refreshes are harmless.
	/// </summary>
	private void ShouldOpenTeamMatchmakingView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Matchmaking) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.Matchmaking);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.Matchmaking);
		}
	}

	private void ShouldCloseTeamMatchmakingView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Matchmaking))
		{
			Views.Match.HideTeamPanel(TeamPanel.Matchmaking);
		}
	}

	private void ShouldCloseTeamInviteView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Invite))
		{
			Views.Match.HideTeamPanel(TeamPanel.Invite);
		}
	}

	private void ShouldOpenTeamBattleFoundView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Found) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.Found);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.Found);
		}
	}

	private void ShouldCloseTeamBattleFoundView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Found))
		{
			Views.Match.HideTeamPanel(TeamPanel.Found);
		}
	}

	private void ShouldOpenTeamBattlePicksAndBansView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.PicksAndBans) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.PicksAndBans);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.PicksAndBans);
		}
	}

	private void ShouldCloseTeamBattlePicksAndBansView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.PicksAndBans))
		{
			Views.Match.HideTeamPanel(TeamPanel.PicksAndBans);
		}
	}

	private void ShouldOpenTeamBattleDeckBuilderView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.DeckBuilder) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.DeckBuilder);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.DeckBuilder);
		}
	}

	private void ShouldCloseTeamBattleDeckBuilderView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.DeckBuilder))
		{
			Views.Match.HideTeamPanel(TeamPanel.DeckBuilder);
		}
	}

	private void ShouldOpenTeamBattleResultView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Result) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.Result);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.Result);
		}
	}

	private void ShouldCloseTeamBattleResultView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Result))
		{
			Views.Match.HideTeamPanel(TeamPanel.Result);
		}
	}

	/// <summary>
	/// Public, unlike the other panel helpers, so code outside this class can open or refresh the
	/// forfeit panel directly.
	/// </summary>
	public void ShouldOpenTeamBattleForfeitView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Forfeit) == false)
		{
			Views.Match.ShowTeamPanel(TeamPanel.Forfeit);
		}
		else
		{
			Views.Match.RefreshTeamPanel(TeamPanel.Forfeit);
		}
	}

	private void ShouldCloseTeamBattleForfeitView()
	{
		if (Views.Match.IsTeamPanelOpen(TeamPanel.Forfeit))
		{
			Views.Match.HideTeamPanel(TeamPanel.Forfeit);
		}
	}

	public void InvitePlayerToTeam(Player player)
	{
		// The success callback merges the returned team and confirms with a popup; the second
		// callback re-fetches the whole status instead.
		TeamBattleHandler.InvitePlayerInTeam(player.ID, (Data data) => { this.UpdateTeam(data); Popups.Instance.Show(T._("Team invitation"), T._("Team invitation sent to {0}", player.Name), false); },
			() => this.GetTeamBattleStatus());
	}

	public void InviteAIToTeam()
	{
		// Passes player ID 0 in place of a real player, through the same invite call and
		// callbacks.
		TeamBattleHandler.InvitePlayerInTeam(0, (Data data) => this.UpdateTeam(data), () => this.GetTeamBattleStatus());
	}

	public void OnTeamInviteReceived(string playerName, int teamID)
	{
		// Accepting joins the team and merges its data; either answer stops the countdown, so it
		// cannot later hide an unrelated popup.
		Popups.Instance.Show(T._("Team invitation received"), T._("{0} invited you to join their team.", playerName), () =>
		{
			// Gave an answer, stop the timer
			Coroutines.SecureStop(ref teamInvitePopupCr);
			TeamBattleHandler.JoinTeam(teamID, (Data data) => { this.UpdateTeam(data); });
		}, () =>
		{
			// Gave no answer, stop the timer
			Coroutines.SecureStop(ref teamInvitePopupCr);
		}, false);
		// SecureStart takes the handle by reference, and the answer callbacks above stop it
		// through that handle.
		Coroutines.SecureStart(TeamInvitePopup(() => Popups.Instance.Hide()), ref teamInvitePopupCr);
	}

	// Useful countdown to hide the popup
	private IEnumerator TeamInvitePopup(Action onTimerFinished)
	{
		// Counts 10 down to 1, showing each value for one real-time second, unaffected by time
		// scale, then hides the popup after about ten seconds.
		for (int secondsLeft = 10; secondsLeft > 0; secondsLeft--)
		{
			Popups.Instance.RefreshTimer(secondsLeft);
			yield return new WaitForSecondsRealtime(1f);
		}

		if (onTimerFinished != null)
		{
			onTimerFinished();
		}
	}

	public void SetInMatchmakingInfo(bool inMM)
	{
		this.isInMatchmaking = inMM;
		// The team ID is recorded only when matchmaking starts, which is what lets
		// ShouldShowTeamLobby recognise the team later.
		if (inMM == true && this.currentTeam != null)
		{
			this.quickTeamSearchingID = this.currentTeam.ID;
		}
	}

	public bool IsInTeamBattle()
	{
		// True only when the player's own entry in the battle has a BattleID above 0, not merely
		// when a TeamBattle exists.
		return this.currentTeam != null && this.currentTeam.TeamBattle != null && this.currentTeam.TeamBattle.GetPlayerInTeamBattle().BattleID > 0;
	}

	public void WatchPlayingBattle()
	{
		if (this.currentTeam == null || currentTeam.TeamBattle == null)
		{
			return;
		}

		// Switches only when the watched battle differs from BattleTurnID; the flag asks other
		// code to reload the whole battle.
		if (this.currentTeam.TeamBattle.WatchingBattleTurnID != this.currentTeam.TeamBattle.BattleTurnID)
		{
			SoundMng.Instance.PlaySFX("teambattles_switch");
			this.shouldReloadCompleteBattle = true;
			this.currentTeam.TeamBattle.WatchingBattleTurnID = this.currentTeam.TeamBattle.BattleTurnID;
		}
	}

	public void SwapWatchingBattle()
	{
		if (this.currentTeam == null || currentTeam.TeamBattle == null)
		{
			return;
		}

		// Takes the first battle ID that differs from the watched one; with IDs [7, 9], watching 7
		// switches to 9 and watching 9 switches to 7. If the list is empty or every entry equals
		// the watched ID, nothing changes.
		foreach (int battleTurnID in this.currentTeam.TeamBattle.BattlesIDs)
		{
			if (battleTurnID != this.currentTeam.TeamBattle.WatchingBattleTurnID)
			{
				SoundMng.Instance.PlaySFX("teambattles_switch");
				this.shouldReloadCompleteBattle = true;
				this.currentTeam.TeamBattle.WatchingBattleTurnID = battleTurnID;
				StatusHandler.GetStatusNow();
				return;
			}
		}
	}
}
