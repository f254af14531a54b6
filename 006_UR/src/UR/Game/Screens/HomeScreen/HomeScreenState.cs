using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UR.Game.Screens.HomeScreen
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum HomeChange
  {
    /// <summary>
    /// Flags: the ranking tabs, selection and board each redraw alone.
    /// </summary>
    None = 0,
    RankingTabs = 1 << 0,
    RankingSelected = 1 << 1,
    RankingBoard = 1 << 2,
    PresetRanking = 1 << 3,
    Contract = 1 << 4
  }

  /* ------------------------------------------------------------------ *
   * What the home needs from the server and from other engines state.  *
   * The Unity-side HomeScreen implements this with the same calls the  *
   * old role made; headless backends and tests do not need a network.  *
   * ------------------------------------------------------------------ */

  /* what the profile service returns when the level moved, the
   * player's grade moved, or the anniversary claims */
  public struct HomeProgress
  {
    /// <summary>
    /// OldLevel against Level tells how many levels were gained, for example 4 to 6 is two.
    /// </summary>
    public int OldLevel;
    public int Level;
    public bool Urbanniversary;
    public bool GradeChanged;
    public string Grade;
  }

  public interface IHomeData
  {
    /* null = nothing notable (no level change, same grade). */
    void LoadProgress(Action<HomeProgress?> done);
    /// <summary>
    /// Called after the toast so the host stores the new level and the toast does not repeat.
    /// </summary>
    void SyncLevel();
    void SyncGrade();
    void ClearUrbanniversary();
    /* the prizes for reaching the level */
    void LoadReachLevelPrizes(int level, Action<List<Reward>> done);
    /// <summary>
    /// The recap shows only in its period, when the flag is set and it has not been shown yet.
    /// </summary>
    bool IsYearlyRecapTime { get; }
    bool HasYearlyRecapFlag { get; }
    bool YearlyRecapShown { get; }
    void ResetYearlyRecapShown();

    /* the candidate ranking names */
    void LoadRankings(Action<List<string>> done);
    void LoadRankingData(string ranking, Action<RankingData> done);
    /* the all-time best presets, first page */
    void LoadTopPresets(Action<List<Preset>> done);

    /* the latest persisted contract, absent on a first login */
    Contract LastContract { get; }
    /* if there is no latest contract, fetch one and apply it; done
     * runs whether or not anything came back */
    void RefreshContract(Action done);
  }

  /* ------------------------------------------------------------------ *
   * Chrome navigation and the game's modal services.                   *
   * ------------------------------------------------------------------ */
  public interface IHomeHost
  {
    /* the host decides what actually happens (first login runs a
     * transition; a repeated entry should only resume) */
    void EnterHome();
    /* the yearly recap call */
    void ShowYearlyRecapCall();
    /// <summary>
    /// Runs after EnterHome, whether the entry was first or repeated.
    /// </summary>
    void AfterEntry();
    /* the level-up toast; "Claim" walks the prize / anniversary /
     * grade pipeline */
    void ToastLevelUp(int reached, Action sync, Action claim);
    void ToastUrbanniversary();
    /* the animation, then the caller syncs */
    void ToastGradeUp(string grade, Action sync);
    void ShowRewards(List<Reward> rewards);
    void ShowClintCityPass();
    void ShowMissions();
    void ShowPlay();
    void ShowSpot();
    void ShowNews();
    void ShowSpecificNews(global::News news);
    void ShowAdventCalendar();
    void ShowPoll();
    void ShowCollection();
    void ShowMarket();
    void ShowCommunity();
    bool ShopUnlocked { get; }
    void ShowShop();
    void ToggleProfile();
    void ShowSlotMachine();
    void OpenDiscord();
    void WelcomeToDiscord();
  }
}
