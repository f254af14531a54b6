using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.RewardsCalendar
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum CalendarChange
    {
        None   = 0,
        Opened = 1 << 0,
        /// <summary>
        /// 2 &lt;&lt; 0 is 2, which stays a separate bit from Opened.
        /// </summary>
        Days   = 2 << 0,   // state transitions applied — the day cells re-render
    }

    // The native services of the legacy screen, reduced to host calls: PopupManager (5051), the
    // notifications popup (19839+), the backgrounds CSV (1-row fallback), the EXML handler
    // (16108-16133) and the rewards popups (16206/16382).
    public interface IRewardsCalendarServices
    {
        string BackgroundUrl { get; }                                                     // game_03.js:5072-5091
        /// <summary>
        /// This sets the home icon state; true means there are unclaimed rewards.
        /// </summary>
        void SetHasUnclaimed(bool value);                                                 // ShowNextNotification(!0/!1) — the home icons
        void GetCalendar(Action<List<RewardsCalendarDay>> done);                          // Game.GetCalendar
        void RefreshHomeNotification();                                                   // ShowNotification(next, NOTIF_SEASONCALENDAR)
        /// <summary>
        /// Shows the rewards a claim returned; the host chooses which popup to use.
        /// </summary>
        void ShowClaimedRewards(List<Reward> rewards);                                    // ShowRewardsPopupWithoutChestOpening(<=20) / MysteryBoxReward
        /// <summary>
        /// done receives the rewards this day granted.
        /// </summary>
        void Claim(RewardsCalendarDay day, Action<List<Reward>> done);                    // Game.ClaimCalendarReward
        /// <summary>
        /// These are new rewards from the next notification, not from a claim.
        /// </summary>
        void ShowNewRewards(List<Reward> rewards);                                        // ShowRewardsPopup(..., NOT_SET) — the next notification
    }
}
