/*
 * Declares the community hub's contract with its host. ICommunityHubData covers counts, the paged
 * follower lists, follows, welcomes, showcases, mutes, the blacklist and pins.
 * ICommunityHubNavigation covers profiles, clubs, links, toasts and the sort picker. The change
 * mask has nine bits, so the view can redraw only what moved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.CommunityHub
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum CommunityHubChange
  {
    None = 0,
    /// <summary>
    /// Bits run from 1 up to 1 &lt;&lt; 8 = 256; a change touching Tab and List is 1 | 2 = 3.
    /// </summary>
    Tab = 1 << 0,
    List = 1 << 1,
    Stats = 1 << 2,
    Side = 1 << 3,
    Filter = 1 << 4,
    Sort = 1 << 5,
    Scope = 1 << 6,
    ShowcaseRows = 1 << 7,
    ShowcaseExpansion = 1 << 8
  }

  /* ------------------------------------------------------------------ *
   * Server, host-owned services.                                       *
   * ------------------------------------------------------------------ */
  public interface ICommunityHubData
  {
    Player Me { get; }
    int FollowersCount { get; }
    int FollowedCount { get; }
    int FriendsCount { get; }
    bool ListAttached { get; }
    /// <summary>
    /// Unlike the counts above, WelcomeToastOn has a setter, so the screen can write the toast flag
    /// back to the host.
    /// </summary>
    bool WelcomeToastOn { get; set; }

    /// <summary>
    /// The paged loaders take a page number and call back with a list and a bool; LoadSuggestions
    /// takes no page and returns no bool.
    /// </summary>
    void LoadFollowers(int page, Action<List<Player>, bool> done);
    void LoadFollowed(int page, Action<List<Player>, bool> done);
    void LoadFriends(int page, Action<List<Player>, bool> done);
    void LoadSuggestions(Action<List<Player>> done);
    void FindPlayer(int id, Action<Player> done);
    bool IsPromoted(Player p);

    void Follow(Player p, Action done);
    void Unfollow(Player p, Action done);

    /// <summary>
    /// Welcoming spans three calls: GetArrivals lists arrivals, SendWelcome answers with a result
    /// string, and WelcomeResultText turns that result and a player name into text.
    /// </summary>
    void GetArrivals(Action<List<WelcomeHandler.WelcomeArrival>> done);
    void SendWelcome(int playerId, Action<string> done);
    string WelcomeResultText(string result, string playerName);

    /// <summary>
    /// scope is passed as a plain string, and the callback has the same list-plus-bool shape as the
    /// paged player loaders.
    /// </summary>
    void ListShowcases(int page, string scope, Action<List<ShowcaseEntry>, bool> done);
    void GetShowcase(int playerId, Action<List<ShowcaseItem>> done);

    void LoadEmoteMutes(Action done);
    void LoadBlacklist(Action<List<Player>> done);
    int BlacklistCount { get; }
    List<int> EmoteMuteIds();
    void RemoveFromBlacklist(int playerId, Action done);
    void UnmuteEmotes(int playerId, Action done);

    /// <summary>
    /// Pins are keyed by player id, while SortPinnedFirst takes and returns whole players.
    /// </summary>
    bool IsPinned(int playerId);
    void TogglePin(int playerId);
    void Unpin(int playerId);
    List<Player> SortPinnedFirst(List<Player> players);
  }

  /* ------------------------------------------------------------------ *
   * Host-owned navigation, telemetry and modals.                       *
   * ------------------------------------------------------------------ */
  public interface ICommunityHubNavigation
  {
    void ShowProfile(Player p);
    void ShowFindPlayer();
    void LeaveToHome();
    void ShowClub(Club club);
    bool RequireClubsUnlocked();
    void ShowClubBrowser();
    void OpenUrl(string url, bool external);
    void OpenSitePage(string path);
    void Toast(string literal);
    void CopyLink(string link);
    void OpenSystem(string url);
    /// <summary>
    /// ChooseSort gets the current sort index and reports the chosen one through picked.
    /// </summary>
    void ChooseSort(int current, Action<int> picked);
  }

  public enum CommunityAction
  {
    FindPlayers,
    MyClub,
    BrowseClubs,
    Discord,
    MoreInfo
  }

  public enum NetworkFilter
  {
    None,
    FollowersNotFriends,
    FollowingNoBack,
    ClubFriends
  }
}
