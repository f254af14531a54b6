using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.Community
{
  /// <summary>Which tab the user picked. None is the unfetched start state.</summary>
  public enum CommunityTab
  {
    /// <summary>
    /// None means no tab has been fetched yet; compare before loading so the first pick always
    /// loads.
    /// </summary>
    None,
    Friends,
    Clubs
  }

  /// <summary>A tab button's look.</summary>
  public enum TabButtonState
  {
    Normal,
    Selected,
    Disabled
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum CommunityChange
  {
    None = 0,
    Tab = 1 << 0,
    /// <summary>
    /// FreshList replaces the list; Page appends to it. Keep the two apart.
    /// </summary>
    FreshList = 1 << 1,
    Page = 1 << 2,
    Suggestions = 1 << 3
  }

  /* ------------------------------------------------------------ *
   * Everything the screen reaches for beyond this namespace.   *
   * The old screen's dependencies, caller-side.                *
   * ------------------------------------------------------------ */
  public interface ICommunityHost
  {
    int FollowersCount { get; }
    bool ClubsUnlocked { get; }
    bool WarRunning { get; }

    void EnterScreen();  // Dialog.Show + Telemetry.ScreenView

    /// <summary>
    /// The bool tells whether more pages exist.
    /// </summary>
    void LoadFollowers(int page, Action<List<Player>, bool> done);
    void LoadFollowed(int page, Action<List<Player>, bool> done);
    void LoadSuggested(Action<List<Player>> done);
    /// <summary>
    /// Runs then after the delay on the host's scheduler.
    /// </summary>
    void After(float seconds, Action then);  // MonoBehaviourCallback.Postpone

    void GoHome();  // MetaScripts.GoToHome
    void OpenUrl(string url);
    /// <summary>
    /// Takes a site path; the host builds the full URL.
    /// </summary>
    void OpenSitePage(string path);          // WebLink.OpenSites
    void ShowFindPlayer();
    void ShowProfile(Player p);
  }
}
