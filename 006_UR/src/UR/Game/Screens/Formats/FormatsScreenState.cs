using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.Formats
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum FormatsChange
  {
    /// <summary>
    /// Loading precedes Loaded; Format and Pin change after a pick.
    /// </summary>
    None = 0,
    Loading = 1 << 0,
    Loaded = 1 << 1,
    Format = 1 << 2,
    Pin = 1 << 3
  }

  public interface IFormatsHost
  {
    /* every format, as the server lists it */
    void LoadFormats(Action<List<DeckFormat>> done);
    /* Id 0 */
    DeckFormat NoRestrictions();
    /// <summary>
    /// Without the button, the SetFilterButton calls have nothing to update.
    /// </summary>
    bool HasFilterButton { get; }
    void SetFilterButton(string prefixKey, string name, bool showValidity, bool valid);
    void ResetFilterButton();
    /* the grid's pinned group */
    bool HasPinnedGroup { get; }
    void SetPinnedVisible(bool visible);
    void SetPinnedName(string name);
    void SetPinnedError(bool error);
    /// <summary>
    /// The checkers only make sense when a deck is being edited and decks are loaded.
    /// </summary>
    bool EditingDeck { get; }
    bool UnsavedChanges { get; }
    Deck EditedDeck { get; }
    bool DecksLoaded { get; }
    /* the deck's checker lines */
    void CheckDeckLines(List<Criteria> criterias);
    void HideDeckCheckers();
    void ApplyFilters();
  }
}
