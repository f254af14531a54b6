/*
 * Contract for the home screen: liveness, the current Room, challenge refusal, and a refresh call
 * that returns a bool.
 */
using System.Runtime.CompilerServices;

#nullable disable
public interface IHomeScreen
{
  bool Live { get; }

  void OnHome();

  bool RefreshHomeIfShown();

  Room CurrentRoom { get; }

  bool RefusesChallenges { get; }

  void SetRoomChallengeButtonsInteractable(bool interactable);
}
