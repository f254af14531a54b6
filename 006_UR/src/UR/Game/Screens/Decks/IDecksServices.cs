using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Decks
{
  public interface IDecksServices
  {
    /// <summary>
    /// When true, the collection opens on the site.
    /// </summary>
    bool SiteLinks { get; }
    void OpenSiteCollection();
    void GetDecks(Action<List<Deck>> done);
    void RefreshPinnedFormat();
    int MaxDecks { get; }
    /// <summary>
    /// Called when creating would pass MaxDecks.
    /// </summary>
    void AlertTooManyDecks(int max);
    void EditSelectedDeck();
    void EditNewDeck();
    /* selects the deck server-side; done runs once it is selected */
    void SelectDeck(Deck deck, Action done);
    void ShowAutoDeck();
  }
}
