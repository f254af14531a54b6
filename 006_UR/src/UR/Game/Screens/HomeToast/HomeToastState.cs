using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace UR.Game.Screens.HomeToast
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum HomeToastChange
  {
    /// <summary>
    /// Shown, then Folded, then Dismissing while it leaves.
    /// </summary>
    None = 0,
    Shown = 1 << 0,
    Folded = 1 << 1,
    Dismissing = 1 << 2
  }

  /* ------------------------------------------------------------------ *
   * The caller's services, declared once.                              *
   * ------------------------------------------------------------------ */
  public interface IHomeToastHost
  {
    /* the level-up screen's telemetry */
    void LevelUpScreenView();

    /* One player's own profile. */
    void ShowProfileById(int playerId);
  }
}
