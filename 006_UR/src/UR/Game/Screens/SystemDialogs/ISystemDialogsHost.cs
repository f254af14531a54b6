/*
 * Player facts, season end times and clock values the system dialogs read, plus date formatting, a
 * player reload, opening pages or links and showing the EFC vote.
 */
using System;

namespace UR.Game.Screens.SystemDialogs {
    public interface ISystemDialogsHost {
        string PlayerName { get; }
        bool HasPassword { get; }
        bool HasEfcVotes { get; }
        long MissionSeasonEndTime { get; }
        long EfcSeasonEndTime { get; }
        string FormatDate(long unixSeconds);
        long LastPlayerRefresh { get; }
        long Now { get; }
        void ReloadPlayer(Action done);
        void OpenSitePage(string path);
        void OpenUrl(string url);
        void ShowEfcVote();
    }
}
