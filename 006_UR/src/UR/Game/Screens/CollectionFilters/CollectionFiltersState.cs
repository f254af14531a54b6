/*
 * Declares the contract between the collection filters sheet and its host. It holds the change
 * mask, the range and selector kinds the sheet edits, and the rarity list.
 * ICollectionFiltersSource reads a CollectionFiltersStage from the session and takes it back, and
 * ICollectionFiltersHost runs the picker and logs errors.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.CollectionFilters
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum CollectionFiltersChange
  {
    None = 0,
    /// <summary>
    /// Body is the only bit besides None, so any nonzero mask means the body changed.
    /// </summary>
    Body = 1 << 0
  }

  public enum CollectionFilterRange
  {
    Stars,
    Power,
    Damages
  }

  public enum CollectionFilterSel
  {
    Format,
    Edition,
    Sort,
    Direction,
    Owned,
    Evolution,
    Boost
  }

  public enum CollectionRarity
  {
    Common,
    Uncommon,
    Rare,
    Legendary,
    Collector
  }

  /* ------------------------------------------------------------------ *
   * The picker modal and error reporting, owned by the host.           *
   * ------------------------------------------------------------------ */
  public interface ICollectionFiltersHost
  {
    /// <summary>
    /// The picker gets the options and the index of the current one; optionsAreKeys tells whether
    /// those strings are keys or literal text.
    /// </summary>
    void Choose(CollectionFilterSel sel, string titleKey, List<string> options,
      bool optionsAreKeys, int current);
    void LogException(Exception e);
  }

  /* ------------------------------------------------------------------ *
   * The collection's current filters, read from and written back to    *
   * the session.                                                       *
   * ------------------------------------------------------------------ */
  public interface ICollectionFiltersSource
  {
    bool Available { get; }
    /// <summary>
    /// Read and ApplyFromSheet use the same stage type, so the sheet can edit what it read and hand
    /// it back.
    /// </summary>
    CollectionFiltersStage Read();
    void ApplyFromSheet(CollectionFiltersStage s);
    void ResetForSheet();
    List<int> AvailableEditionIndexes();
    List<string> EditionOptions();
    List<string> FormatNames();
    void EnsureFormatsLoaded(Action onLoaded);
  }
}
