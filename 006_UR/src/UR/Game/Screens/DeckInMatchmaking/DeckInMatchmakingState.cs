using System;
using System.Collections.Generic;

namespace UR.Game.Screens.DeckInMatchmaking
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum DeckInMatchmakingChange
  {
    /// <summary>
    /// Cards and Visible can change independently.
    /// </summary>
    None = 0,
    Cards = 1 << 0,
    Visible = 1 << 1
  }

  public enum DeckListState
  {
    /// <summary>
    /// Loading until the deck arrives; Empty when the card list is empty.
    /// </summary>
    Loading,
    Empty,
    Cards
  }

  public interface IDeckInMatchmakingHost
  {
    /* the server's quick-battle deck, already reduced to the card
     * list the old screen built */
    void LoadQuickBattleDeck(Action<List<DeckCard>> done,
      Action<string> failed);
    /* a torn-down host must not show */
    bool ListAttached { get; }
    /// <summary>
    /// literalMessage is shown as is, not looked up as a key.
    /// </summary>
    void ShowError(string titleKey, string literalMessage);
    void ShowCardInfo(DeckCard card);
  }
}
