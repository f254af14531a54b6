using System;
using UnityEngine;

namespace UR.Game.Screens.FirstLoading
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum FirstLoadingChange
  {
    /// <summary>
    /// Flags: Reset clears the readout before new Status lines arrive.
    /// </summary>
    None = 0,
    Status = 1 << 0,
    Pop = 1 << 1,
    Reset = 1 << 2
  }
}
