using System;
using System.Linq;

namespace UR.Game.Screens.Dock
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum DockChange
  {
    /// <summary>
    /// Flags: Dots and Hints update without rebuilding the chrome.
    /// </summary>
    None = 0,
    ActiveTab = 1 << 0,
    Locked = 1 << 1,
    Dots = 1 << 2,
    Chrome = 1 << 3,
    Hints = 1 << 4
  }

  /// <summary>
  /// Where hints show; each context shows its own set.
  /// </summary>
  public enum DockHintContext
  {
    Dock,
    Modal,
    Combat,
    DeckBuilder
  }

  /* ------------------------------------------------------------------ *
   * Everything the dock reaches for beyond this namespace. Declared    *
   * once; the host implements it from state the game already owns.     *
   * ------------------------------------------------------------------ */
  public interface IDockData
  {
    /// <summary>
    /// Only reads the lock; Require on the navigation side is what enforces it.
    /// </summary>
    bool Unlocked(PassFeature feature);
    bool BattleModeRunning { get; }
    bool DaresEnabled { get; }
    int PendingDares { get; }
    /* one fetch; both consumers */
    void RefreshDares(Action hasPending);
    void LoadSeason(Action<bool> hasUnclaimed);
    bool CurrentTaskIsStarterPack { get; }
    bool ShowNewBloods { get; }
    /// <summary>
    /// Async answer: the gauge shows once done reports true.
    /// </summary>
    void HasPromoGauge(Action<bool> done);
    bool HappyHourOpen { get; }
  }

  /* ------------------------------------------------------------------ *
   * Everything the dock reaches for beyond itself. It does not know    *
   * that Main is the routing engine, that FirstLoading is a screen,    *
   * or how a sound is played; those belong to the host.                *
   * ------------------------------------------------------------------ */
  public interface IDockNavigation
  {
    /// <summary>
    /// Compared against Go targets so the active tab is drawn and repeat taps skip.
    /// </summary>
    string CurrentView { get; }
    /// <summary>
    /// Returns false when the feature is locked; stop the navigation then.
    /// </summary>
    bool Require(PassFeature feature);
    void Telemetry(string entry);
    void PlaySfx(string name);
    void Home();
    void Go(string view);
    void OpenCollectionTab(string key);
    void ShowDecks();
    /// <summary>
    /// Without a collection view, OpenCollectionTab has nowhere to go.
    /// </summary>
    bool HasCollectionView { get; }
    void OpenSite(string path);
    void ShowHub();
    void ShowMarketPopup(string tab);
    void ShowMarketHistory();
    void ShowSettings();
    void ShowSmallMenu();
  }
}
