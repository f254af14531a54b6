/*
 * Declares the deckbuilder's contract. IDeckbuilderDecks holds the session's decks and the
 * selection, and IDeckbuilderHost gives the clock, tap telemetry, deck fetches and removal, and
 * alerts.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Deckbuilder
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum DeckbuilderChange
  {
    None = 0,
    Name = 1 << 0,
    Counts = 1 << 1,
    Cards = 1 << 2
  }

  /* ------------------------------------------------------------------ *
   * Deck storage, session owned by the host.                           *
   * ------------------------------------------------------------------ */
  public interface IDeckbuilderDecks
  {
    /// <summary>
    /// Loaded and SelectedIndex have setters, so the builder can replace the deck map and move the
    /// selection in session state.
    /// </summary>
    Dictionary<int, Deck> Loaded { get; set; }
    int SelectedIndex { get; set; }
    void ShowSelection();
    void HideSelection();
    void Edit(Deck deck);
    void NewDeck();
  }

  /* ------------------------------------------------------------------ *
   * Server, analytics and chrome services.                             *
   * ------------------------------------------------------------------ */
  public interface IDeckbuilderHost
  {
    long Now { get; }
    void Tap(string name, string context = null);
    void GetDecks(Action<List<Deck>> done);
    void GetDeckCharacters(long deckId, Action<List<CardInDeck>> done);
    void RemoveDeck(Deck deck, Action done);
    void RefreshPinnedFormat();
    /// <summary>
    /// The params args go along with the text key, so one key can carry values.
    /// </summary>
    void Alert(string titleKey, string textKey, params object[] args);
  }
}
