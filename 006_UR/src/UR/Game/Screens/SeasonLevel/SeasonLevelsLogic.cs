using System;
using System.Collections.Generic;

namespace UR.Game.Screens.SeasonLevel
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum SeasonLevelChange
    {
        /// <summary>
        /// The values 1, 2, 4 and 8 are separate bits even though they are written as shifts by 0.
        /// </summary>
        None          = 0,
        Card          = 1 << 0,
        LevelsLoading = 2 << 0,
        Levels        = 4 << 0,
        Opened        = 8 << 0,
    }

    // The offset the list lands on once loaded.
    public enum SeasonScroll { Keep, Intro, NextClaim }

    // The logic's host: the legacy GetCurrentLevels/ClaimLevel/ GetLevelReward calls,
    // plus the native confirmations UIManager.ShowRewardsPopupView(true, SeasonLevel)
    // and LevelInfo.ShowLockedInfos.
    public interface ISeasonLevelHost
    {
        // Player.GetCurrentLevels(callback, busy = false) (Player.cs:966) — the full list.
        void GetLevels(Action<List<global::SeasonLevel>> done);
        // .ok(claimed, state, response) (SeasonLevelButton.cs:529) — one level's claim.
        void ClaimReward(global::SeasonLevel level, Action<List<Reward>> done);
        // GetLevelReward(done, failed) (RewardsCalendarSystem.cs:776), also fed by the
        // :810 retry — the game awaits the claim first, then this read, opening the 5
        // reward popups in order. runErrorPopup(manageError, response) (:842) is the
        // failed callback: its text is showPopupRefusal's (:4735) — mostly code <br>
        // CODEDESC with the two had_not_enough_[dares_]opportunities oddities.
        void GetReward(global::SeasonLevel level, Action<List<Reward>, List<string>> done);
        // DisplayLightReward (SeasonLevelButton.cs:568).
        void ShowLightRewards(List<Reward> rewards);
        /// <summary>
        /// then fires after the popups close, so follow-up steps wait for them.
        /// </summary>
        void ShowRewards(List<Reward> rewards, Action then);
        // ShowLockedInfos (LevelInfo.cs:339) — the description is level.Description
        // for lightweights, level.Mission.Description for normal levels ("" past all).
        void ShowLockedInfo(int levelId, string description);
        // RateUsManager.CheckRateUs(NOTIF_UNLOCK_SEASON_LEVEL_REWARD) (line 890981) —
        // the seen-flag markers; the seen_rateus cross-seat popup itself
        // (PopupManager.ShowPopup(7, buttons)) is internal to CheckRateUs.
        void PromptRating();
        /// <summary>
        /// Refreshes the home icons after the claims.
        /// </summary>
        void RefreshHomeIcons();
        void ScreenView();
    }
}
