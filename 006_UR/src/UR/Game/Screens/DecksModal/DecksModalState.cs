using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UR.Game.Screens.DecksModal
{
  /// <summary>
  /// Only List exists: every change redraws the list.
  /// </summary>
  [Flags]
  public enum DecksModalChange
  {
    None = 0,
    List = 1 << 0
  }

  public interface IDecksModalHost
  {
    /* the legacy holder's loaded decks, possibly still loading heroes */
    List<DeckRow> LoadedDecks();
    int MaxDecks { get; }
    void HideModal();
    void Play();
    /* one finalizing callback; stillShown is re-checked at the end so
     * a closed modal loads nothing */
    void FetchCharacters(DeckRow deck, Func<bool> stillShown, Action done);
    /* done always runs, so the row still leaves */
    void RemoveDeck(DeckRow deck, Action done);
    /// <summary>
    /// Drops the cached deck under that key after it is removed.
    /// </summary>
    void DropLoaded(int key);
    void ConfirmDelete(string titleKey, string textKey,
      string literalName, Action yes);
  }
}
