using System;

namespace UR.Game.Screens.RiftHub
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum RiftHubChange
    {
        None    = 0,
        /// <summary>
        /// The bits are 1, 2 and 4, so Play, Skills and Ranking can combine.
        /// </summary>
        Play    = 1 << 0,  // the Play button label + its Wait modifier
        Skills  = 2 << 0,  // the skill-reset button (blocked-by-run)
        /// <summary>
        /// The host limits how often the ranking refreshes.
        /// </summary>
        Ranking = 4 << 0,  // FetchRiftInfos — the ranking panel (line-137398 throttled)
    }

    // The native facade of the Rift hub — PlayerManager_Rift.CreateNewRift /
    // ResetSkills, the RiftNavManager ShowRift()/ResetRiftHubDataInDB and
    // RiftLeaderboard.LoadRiftLeaderboardData (the 5-minute gate is the logic's
    // RiftHubRanking.ShouldRefetch over FetchedAt; the 3-tries fake is the host's
    // DataProvider call body).
    public interface IRiftHubData
    {
        bool HasRun { get; }              // CurrentRun != null (line 138537)
        /// <summary>
        /// Block the reset while a run exists; this is a plain state, not an error to report.
        /// </summary>
        bool ResetBlockedByRun { get; }   // IsBlockedByRun (line 138555 — NOT an error key, S≡A)
        int ResetCost { get; }            // the skill-reset cost (body data layer)
        /// <summary>
        /// Anonymous players always read false.
        /// </summary>
        bool ExplorerUnlocked { get; }    // StandardSettings.IsRiftExplorerModeUnlocked (anonymous → false)
        // The Play gate (line 63233): !AreMinNumberOfPlayableCharactersReady, reported with the
        // counts the "missing characters"/"need more characters" tooltips print.
        bool LacksPlayableCharacters(out int min, out int now);
        // CreateNewRift (line 138945): the read guard, the user-deck load + the create
        // request; ok/failed fire after the server's answer.
        void CreateNewRift(Action ok, Action failed);
        // ResetSkills (line 138870) + ResetRiftHubDataInDB — done after the local reset.
        void ResetSkills(Action done);
        // LoadRiftLeaderboardData — the keyword-feed call the manual 3-tries fake
        // simulated (no keyword was ever sent); unused anonymously (isArchived = "All").
        void FetchRanking(Action<Ranking> done);
        Player Me { get; }
    }

    // The native UI glue of the legacy open() flow (sendClickCode + UIManager popups +
    // RiftNavManager screens + the tutorial-badge store hiding).
    public interface IRiftHubNavigation
    {
        void ShowRift();                  // await RiftNavManager.ShowRift()
        /// <summary>
        /// Back returns to home from the hub or from its rankings.
        /// </summary>
        void Back();                      // a screen's back button (Rift Hub / Rankings → home)
        void OpenSite(string path);       // PLAY_OPEN_RIFT_RET_POP world/versus URLs
        void ShowObjectives();            // UIManager.ShowRiftObjectivesModal()
        void HideObjectivesBadge();       // HideTutorialForRiftHubObjectiveButton
        void Alert(string titleKey, string textKey, params object[] args);
        /// <summary>
        /// Only yes has a callback; args fill the text key.
        /// </summary>
        void Confirm(string titleKey, string textKey, object[] args, Action yes);
    }

    /// <summary>
    /// Wait is shown as a modifier of the Play button.
    /// </summary>
    public enum RiftPlayLabel { Play, Continue, Wait }
}
