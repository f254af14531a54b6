/*
 * Onboarding steps, valued 0 for INITIALIZED up to 8 for DONE in declared order.
 */
#nullable disable
public enum OnboardingState
{
  INITIALIZED,
  OBJECTIVE_HIGHLIGHT,
  MISSIONS_HIGHLIGHT,
  WAITING_MANUAL,
  HIGHLIGHT_PLAY,
  HIGHLIGHT_DOJO,
  HIGHLIGHT_TUTO,
  HIGHLIGHT_BOX,
  DONE,
}
