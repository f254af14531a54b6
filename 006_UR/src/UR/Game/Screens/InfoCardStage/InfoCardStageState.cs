using System;
using UnityEngine;

namespace UR.Game.Screens.InfoCardStage
{
  /* ------------------------------------------------------------------ *
   * The card this stage renders. The host keeps the real rendering     *
   * object and answers only the questions the screen asks, so each     *
   * host resolves ownership and bans its own way.                      *
   * ------------------------------------------------------------------ */
  public interface IInfoCardStageCard
  {
    /// <summary>
    /// Everything else assumes a card is present.
    /// </summary>
    bool Present { get; }
    /* whether grayscale ended up on */
    bool IsGrayscale { get; }
    /// <summary>
    /// Read IsGrayscale after setting it; it reports whether grayscale actually ended up on.
    /// </summary>
    void SetGrayscale(bool on);
    /* how many copies of the level are actually owned in that state */
    int OwnedForLevel(int level, string state);
    /* the bans scroll container */
    void SetBansVisible(bool visible);
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum InfoCardStageChange
  {
    /// <summary>
    /// Flags: Zoom can change alone without re-rendering.
    /// </summary>
    None = 0,
    Card = 1 << 0,
    Render = 1 << 1,
    Zoom = 1 << 2
  }
}
