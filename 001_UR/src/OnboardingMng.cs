/*
 * Holds the player's onboarding state and starts the first tutorial fight against an NPC.
 * FightTutorial raises the first-fight flag and requests the tutorial room. The response builds a
 * Room and challenges the first listed player, unless that player's tutorial is already done.
 * Error codes 1 and 2 drop the flag and show the refusal text. Any other error only asks for a
 * status refresh. Init replaces the onboarding data, and DoneFirstOnboardingStep clears the flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class Onboarding : ServerObject {

	private bool isFightDone = true;
	public bool IsFightDone { get { return isFightDone; } }

	private bool areObjectivesDone = true;
	public bool AreObjectivesDone { get { return areObjectivesDone; } }

	public Onboarding(Data data) {
		SetData(data);
	}
}

public class OnboardingMng : MonoBehaviour {

	#region Singleton

	public static OnboardingMng Instance;

	#endregion

	private bool fAQVisited = false;
	public bool FAQVisited {
		get {
			return fAQVisited;
		}

		set {
			fAQVisited = value;
		}
	}

	public bool OpenDeckNext { get; set; }

	/// <summary>
	/// Starts from an Onboarding built with null data, so the Onboarding property is never null
	/// before Init runs.
	/// </summary>
	private Onboarding currentOnboarding = new Onboarding(null);
	public Onboarding Onboarding { get { return currentOnboarding; } }

	private bool inFirstFight = false;
	public bool InFirstFight { get { return inFirstFight; } }

	private void Awake() {
		Instance = this;
	}

	public void Init(Data data) {
		currentOnboarding = new Onboarding(data);
	}

	public void FightTutorial() {
		inFirstFight = true;

		API.DoSingleApiCall(new APICall("rooms.firstTuto", null, OnFirstTutoLoaded));
	}

	private void OnFirstTutoLoaded(Data data, ErrorsData errors) {
		if (errors != null && errors.HasErrors()) {
			Error error = errors.GetErrors()[0];

			// Only codes 1 and 2 reset inFirstFight; on any other error it stays true while the
			// status refresh runs.
			if (error.ErrorCode == 1 || error.ErrorCode == 2) {
				inFirstFight = false;
				Popups.Instance.Show(T._("Wait!"), RoomsHandler.JoinRefusalText(error), false);
			}
			else {
				StatusHandler.SendGetStatus();
			}
			return;
		}

		if (data.Exist("room") && data.Exist("playersList")) {
			new Room(new Data(data.Get("room")));

			// The first entry of playersList is treated as the NPC opponent.
			Player npcPlayer = new Player(new Data(data.Get<List<object>>("playersList")[0]));
			if (!npcPlayer.IsTutorialDone) {
				MatchmakingMng.Instance.ChallengeNpc(npcPlayer);
			}
		}
	}

	public void DoneFirstOnboardingStep() {
		inFirstFight = false;
	}
}
