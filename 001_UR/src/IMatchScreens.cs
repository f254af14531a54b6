/*
 * Contract for matchmaking, training-loading and team-battle screens. Team panels are addressed by
 * a TeamPanel value, and matchmaking info arrives as raw strings.
 */
using System.Runtime.CompilerServices;

#nullable disable
public interface IMatchScreens
{
  void ShowMatchmaking();

  void HideMatchmaking();

  void SetMatchmaking(string rawInfos);

  void ShowMatchmakingCanceling();

  void ShowTrainingLoading();

  void HideTrainingLoading();

  bool IsTeamPanelOpen(TeamPanel panel);

  void ShowTeamPanel(TeamPanel panel);

  void RefreshTeamPanel(TeamPanel panel);

  void HideTeamPanel(TeamPanel panel);

  void ShowTeamBackdrop();

  void HideTeamBackdrop();

  void ShowTeamBackground(bool show);

  bool TeamBackdropShown { get; }

  void SetTeamMatchmaking(string rawInfos);

  void StopTeamMatchmaking();

  void ShowTeamMatchmakingCanceling();

  /// <summary>
  /// Team emotes go to a chosen panel, while IFightPresentation.ShowTeamMateEmote takes no panel.
  /// </summary>
  void ShowTeamEmote(TeamPanel panel, EmotesConfig.EMOTE emote);
}
