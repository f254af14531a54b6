using System;
using UnityEngine;

namespace UR.Game.Screens.FightHudScreen
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum FightHudChange
  {
    /// <summary>
    /// Flags: Timer can tick each second without touching the rest.
    /// </summary>
    None = 0,
    ForfeitLabel = 1 << 0,
    Tutorial = 1 << 1,
    Timer = 1 << 2,
    Round = 1 << 3,
    Center = 1 << 4,
    BattleLog = 1 << 5,
    RankPanel = 1 << 6,
    ForfeitVisible = 1 << 7,
    GG = 1 << 8
  }

  /* The cue shown when a round starts. */
  public enum RoundCue
  {
    /// <summary>
    /// Quiet starts a round with no cue; First and Next pick the cue.
    /// </summary>
    Quiet,
    First,
    Next
  }

  public interface IFightHudHost
  {
    /// <summary>
    /// When false, ShowClubChatUnavailable replaces OpenClubChat.
    /// </summary>
    bool ClubChatAvailable { get; }
    void ShowClubChatUnavailable();
    void OpenClubChat();
    void OpenSettings();
    void OpenTutorial();
    /// <summary>
    /// HasBattle and HasFightScene guard forfeit and GG calls.
    /// </summary>
    bool HasBattle { get; }
    bool HasFightScene { get; }
    void ForfeitFromScene();
    void ConfirmForfeit();
    bool AutoGG { get; set; }
    /* the refusal code for a battle that already ended */
    int GGRefusedNoGG { get; }
    /* per battle id */
    bool GGSent(long battleId);
    /// <summary>
    /// onRefused gets a code and a message; compare the code against GGRefusedNoGG.
    /// </summary>
    void SendGG(long battleId, Action onSent, Action<int, string> onRefused);
    void ShowError(string message);
  }
}
