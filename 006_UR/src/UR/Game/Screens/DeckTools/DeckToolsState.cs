/*
 * Declares the deck tools contract. IDeckToolsData holds the loaded decks, the selection, battle
 * rules and rooms, and the clan lookup and generation calls. IDeckToolsHost confirms, alerts and
 * makes sure the current deck is being edited.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.DeckTools
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum DeckToolsChange
  {
    None = 0,
    DeckList = 1 << 0,
    Rooms = 1 << 1,
    ClansLoading = 1 << 2,
    Clans = 1 << 3,
    Selection = 1 << 4,
    Generated = 1 << 5
  }

  /* ------------------------------------------------------------------ *
   * Server and host-owned services.                                    *
   * ------------------------------------------------------------------ */
  public interface IDeckToolsData
  {
    Dictionary<int, Deck> LoadedDecks { get; }
    int SelectedDeckIndex { get; }
    /// <summary>
    /// MaxDecks is nullable, unlike SelectedDeckIndex, so the host can leave it without a value.
    /// </summary>
    int? MaxDecks { get; }
    void RemoveDeck(Deck d, Action done);
    List<BattleRule> BattleRules { get; }
    void LoadRooms(Action done);
    void LoadAutoDeckClans(long roomId, Action<AutoDeckClans> done);
    /// <summary>
    /// Generation takes the room id and chosen clan ids and returns the cards and the predicted
    /// battle text in one callback.
    /// </summary>
    void Generate(long roomId, int[] clanIds,
      Action<List<CardInDeck> /* cards */, string /* predictedBattle */> done);
  }

  /* ------------------------------------------------------------------ *
   * Host-owned services.                                               *
   * ------------------------------------------------------------------ */
  public interface IDeckToolsHost
  {
    void EnsureEditingCurrentDeck();
    void Confirm(string titleKey, string text, Action yes);
    void Alert(string titleKey, string text);
  }
}
