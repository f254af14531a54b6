using System.Collections.Generic;

/// <summary>
/// The home's first steps: a player whose first fight is not done yet is welcomed by Kate on
/// entering home, once per session (force shows it again).
/// </summary>
public static class TutorialHandler
{
	static bool shown;

	public static void ShowTutorial(bool force)
	{
		Onboarding onboarding = OnboardingMng.Instance != null ? OnboardingMng.Instance.Onboarding : null;
		if (!force && (shown || onboarding == null || onboarding.IsFightDone)) return;
		// Home is entered under the scene transition, which holds the screen host's panel: the
		// lines wait for its end (TutorialView drops them while no screen host document is found).
		var transition = NewUI.DimensionalTransitionManager.Existing;
		if (transition != null && transition.IsRunning)
		{
			System.Action<bool> later = null;
			later = running => { if (running) return; transition.RunningChanged -= later; ShowTutorial(force); };
			transition.RunningChanged += later;
			return;
		}
		shown = true;
		TutorialView.Instance.StartTutorial(new List<TutorialLine>
		{
			new TutorialLine(0, T._("Welcome to Clint City! Your first fight is waiting for you in Play."), TutorialConfig.NPC.KATE,
				TutorialConfig.POSITION.BOTTOM_RIGHT, TutorialConfig.ACTION.NONE, TutorialConfig.CURSOR.NONE, TutorialConfig.WAITFORACTION.NEXT),
			// The Discord line opens the community only for newcomers (TutorialView's host decides).
			new TutorialLine(1, T._("Join the community on Discord to meet other players!"), TutorialConfig.NPC.KATE,
				TutorialConfig.POSITION.BOTTOM_RIGHT, TutorialConfig.ACTION.Discord, TutorialConfig.CURSOR.NONE, TutorialConfig.WAITFORACTION.NEXT)
		});
	}
}
