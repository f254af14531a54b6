using System;
using UnityEngine.UIElements;

namespace UR.Game.Screens.Clubz
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum ClubzChange
  {
    /// <summary>
    /// Flags: a pane change alone (for example loading to loaded) does not redraw the tabs.
    /// </summary>
    None = 0,
    Club = 1 << 0,
    Tabs = 1 << 1,
    Pane = 1 << 2
  }

  /// <summary>The three tabs' panes.</summary>
  public enum ClubzPane
  {
    /// <summary>
    /// Members and Settings each have a Loading pane, shown until their load callback runs; Home
    /// has none.
    /// </summary>
    Home,
    MembersLoading,
    Members,
    SettingsLoading,
    Settings
  }

  public enum ClubzTab
  {
    Home,
    Members,
    Settings
  }

  /* ------------------------------------------------------------------ *
   * Server and host-owned services. The port does not know what the     *
   * network layer is, what a player profile is, or how a browser is    *
   * opened; all of that lives behind these two interfaces.              *
   * ------------------------------------------------------------------ */
  public interface IClubzData
  {
    Club MyClub { get; }
    int MyPlayerId { get; }
    void LoadClubData(Club club, Action done);
    /// <summary>
    /// The bool passed to done says whether another page exists.
    /// </summary>
    void LoadMembers(Club club, int page, string sortBy, string orderBy,
      Action<bool> done);
    void LoadSettings(Club club, Action done);
    /// <summary>
    /// Gate every member and settings action on this, per club and per named right.
    /// </summary>
    bool HasRight(Club club, string right);
  }

  /* ------------------------------------------------------------------ *
   * What the player can do from here, server-side or out of the app.    *
   * ------------------------------------------------------------------ */
  public interface IClubzActions
  {
    void Apply(int clubId);
    void Accept(int playerId);
    void Leave();
    void Promote(int playerId);
    void Demote(int playerId);
    void Kick(int playerId);
    void SetRecruitment(bool on);
    void SetRecruitmentLevel(int level);
    void SetDescription(string text);
    void StartWar(Action done);
    void StopWar(Action done);
    void ShowWar(int clubId);
    void ShowProfile(Player p);
    void OpenUrl(string url);
    /// <summary>
    /// The yes callback runs only on confirmation; decline runs nothing.
    /// </summary>
    void Confirm(string titleKey, string textKey, Action yes);
  }
}
