using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.CollectionCardFilters
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum CollectionCardFiltersChange
  {
    /// <summary>
    /// A single flag: every control is redrawn together.
    /// </summary>
    None = 0,
    Controls = 1 << 0
  }

  /* ------------------------------------------------------------------ *
   * Session domain, outside this namespace.                            *
   * ------------------------------------------------------------------ */

  /// <summary>The display-relevant edition: rarity, state and the special editions.</summary>
  public struct EditionSpec
  {
    /// <summary>
    /// Only the fields that change how a card displays; two editions equal here render alike.
    /// </summary>
    public RarityConfig.RARITIES Rarity;
    public string State;
    public bool Meteora;
    public bool Leader;
    public bool Oculus;
    public bool Noel;
    public bool Miss;
  }

  public interface ICollectionCardFiltersData
  {
    /// <summary>The session's filter string.</summary>
    string SessionFilters { get; set; }
    System.Collections.Generic.List<string> UnlockedSkins { get; }
    string SearchText { get; }
    bool HasFormats { get; }
    int FormatIndex { get; }
    /// <summary>
    /// Indexes into the host's format list; ResetFormat returns to its default.
    /// </summary>
    void SetFormatIndex(int index);
    void ResetFormat();
    bool HasActiveBoost(int cardId);
  }

  /// <summary>The presenter's one side effect out: the screen it re-enters.</summary>
  public interface ICollectionCardFiltersHost
  {
    /// <summary>
    /// Called after the filters are written back, so the screen reloads with them.
    /// </summary>
    void ApplyFiltersAndShowCards();
  }
}
