using System;

namespace UR.Game.Screens.FormatInfos
{
  /* ------------------------------------------------------------------ *
   * One line of the validity verdict.                                 *
   * ------------------------------------------------------------------ */
  public struct FormatCriterion
  {
    /// <summary>
    /// One criterion; Error marks a failed check.
    /// </summary>
    public string Description;
    public bool Error;
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum FormatInfosChange
  {
    /// <summary>
    /// Only Opened: the info is drawn once when the screen opens.
    /// </summary>
    None = 0,
    Opened = 1 << 0
  }
}
