using System;

namespace UR.Game.Screens.ProgressedMissions
{
    public interface IProgressedMissionsData
    {
        /// <summary>
        /// These flags choose the toast placement together, and a fight or rift takes priority over
        /// home.
        /// </summary>
        bool InFight { get; }          // FightNavManager.IsInFight
        bool InRift { get; }           // RiftNavManager.IsInRift
        bool OnFightResult { get; }    // the "FightResult" button label (post-fight)
        bool Landscape { get; }
        /// <summary>
        /// The mission counts as a task when its type is not -1.
        /// </summary>
        bool IsTask(int missionId);    // Me.Missions map TaskType != -1
        /// <summary>
        /// The objectives are listed in the map's own order, not sorted.
        /// </summary>
        System.Collections.Generic.List<PlayerMission> Objectives { get; }  // Me.Missions values, map order
        /// <summary>
        /// Brings up the next queued toast after one is dismissed.
        /// </summary>
        void ShowNextProgressedMission(); // the un-dismiss (server-state branch)
    }

    public interface IProgressedMissionsNav
    {
        void ShowRewards(PlayerMission m);   // the "RewardsScreenView" kate click (:663078)
        void ShowPrizes(PlayerMission m);    // the "PrizesPreview" wood-sign click (:663083)
    }

    // The kind of the scroller's server-state branch — select the native screen.
    public enum MissionToastPlacement { Home, Fight, Rift, Result }

    // The done-click outcome (MissionList.MyKateBox).
    public enum MissionDoneAction { None, KateBox, Rewards }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum ProgressedMissionsChange
    {
        None      = 0,
        Toast     = 1 << 0,
        Dismissed = 1 << 1,
        List      = 1 << 2,
    }
}
