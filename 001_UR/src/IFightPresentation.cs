/*
 * Contract for the fight scene's display. It exposes whether the scene is open, whether a card is
 * on the board and whether each side played this round. It also takes calls for results, weather,
 * emotes, per-card effects and team-battle cues.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

#nullable disable
public interface IFightPresentation
{
  bool SceneOpen { get; }

  bool CardOnBoard { get; }

  void Refresh();

  void OnResult();

  void FlushRoundLog();

  void ShowWeather();

  void HideWeather();

  void ShowOpponentEmote(EmotesConfig.EMOTE emote, Player opponent);

  void HideOpponentEmote();

  /// <summary>
  /// The effect is switched on or off for the single card whose ID is passed.
  /// </summary>
  void EnableCardHoverEffect(bool on, long cardID);

  void EnableCardPillzingEffect(bool on, long cardID);

  bool PlayerPlayedThisRound { get; }

  bool OpponentPlayedThisRound { get; }

  void ShowTeamMateNeedHelp();

  void ReceiveTeamTip(string tip);

  void ShowTeamMateEmote(EmotesConfig.EMOTE emote);

  void RefreshLeftRanking();

  void StartRefreshTeamBattleForfeitButton();

  void HideCombatWaiting();
}
