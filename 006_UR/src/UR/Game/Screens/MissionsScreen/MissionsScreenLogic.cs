using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MissionsScreen
{
    // The data side of the missions screen — the mission lists, the season infos,
    // the contract claim and the dare answers.
    public interface IMissionsData
    {
        /// <summary>
        /// Season data is meaningful only when this is true.
        /// </summary>
        bool SeasonsUnlocked { get; }
        /// <summary>
        /// The result maps an int key to a list of missions, and priority is forwarded to the
        /// loader.
        /// </summary>
        void LoadMissions(bool priority, Action<Dictionary<int, List<PlayerMission>>> done);
        /// <summary>
        /// The season and the player's season record arrive together in one callback.
        /// </summary>
        void LoadSeasonInfos(Action<MissionSeason, SeasonPlayer> done);
        bool IsContractTask(int missionId);
        /// <summary>
        /// The arg is optional and fills the localized text.
        /// </summary>
        string Text(string key, string arg = null);
        /// <summary>
        /// No callback here: the result comes back through the screen's own refresh.
        /// </summary>
        void ClaimContract();
        /// <summary>
        /// Accept and decline each fire done when finished, so the dares list can be redrawn.
        /// </summary>
        void AcceptDare(Dare d, Action done);
        void DeclineDare(Dare d, Action done);
    }

    // The native actions of the missions screen.
    public interface IMissionsNavigation
    {
        void Alert(string title, string text);
        void PreviewPrizes(string title, string sub, List<string> lines);
        void ShowSeasonLevel(MissionSeason season, SeasonPlayer player);
        void Home();
        void OpenRules();
        void StartDare(Player target);
        void ShowProfile(Player p);
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum MissionsChange
    {
        /// <summary>
        /// Every bit is distinct, so a single refresh can update several parts together.
        /// </summary>
        None      = 0,
        /// <summary>
        /// This is a flag separate from List, so the row is kept even when the list is not redrawn.
        /// </summary>
        Loaded    = 1 << 0,  // kept the row (task state is not on the v51 wire)
        Tabs      = 1 << 1,
        List      = 1 << 2,
        Filters   = 1 << 3,  // id_daily_missions_filters
        Season    = 1 << 4,  // the season-level meter / coming-soon / no-player
        Contract  = 1 << 5,  // the Kate contract (continue/claim/status)
        Dares     = 1 << 6,
        Track     = 1 << 7,  // the mission-track counters
    }
}
