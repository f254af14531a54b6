/*
 * Declares what the collection screen sees outside its namespace. A flag mask marks what moved,
 * ICollectionData answers deck, preference, skin and serial questions, and ICollectionNavigation
 * opens modals and leaves the screen.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.CollectionScreen
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum CollectionChange
  {
    None = 0,
    /// <summary>
    /// The bits combine: Tab plus Cards is 1 | 8 = 9, and a view can test each flag on its own.
    /// </summary>
    Tab = 1 << 0,
    DeckMode = 1 << 1,
    ViewMode = 1 << 2,
    Cards = 1 << 3
  }

  /* ------------------------------------------------------------------ *
   * Session and deck state the collection reads.                       *
   * ------------------------------------------------------------------ */
  public interface ICollectionData
  {
    bool DeckStepPending();
    bool HasUnsavedDeckChanges();
    void SaveViewPref(string value);
    bool FirstDeckPrefilled { get; }
    int MaxDecks { get; }
    long Now { get; }
    bool SkinUnlocked(string skin);
    List<int> ImmortalSerials(int cardId);
    List<int> RampageSerials(int cardId);
  }

  /* ------------------------------------------------------------------ *
   * Host-owned navigation and modals.                                  *
   * ------------------------------------------------------------------ */
  public interface ICollectionNavigation
  {
    void ShowPresetsModal();
    void ReleaseInfoCardHook();
    void AskLeave(string titleKey, string textKey);
    void GoHome();
  }
}
