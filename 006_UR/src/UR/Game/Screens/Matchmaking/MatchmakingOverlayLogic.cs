using System;

namespace UR.Game.Screens.Matchmaking
{
    // What MatchmakingHandler asks its host to do. The legacy host was
    // game_01.js Pz.$ — id_page_matchmaking, the header tap and the leave of the
    // "search" state (633559-633657, 937850-937903); the TcpClient queue contract is
    // the class comment; the 10 s cancel wait is game_01.js:939622.
    public interface IMatchmakingHost
    {
        // PlayerLog.IN_QUEUE round trip (:633145) — assign true only once the server
        // actually queued the player, never at send time (the preset_id = 0 case).
        void SetInQueue(bool inQueue);
        /// <summary>
        /// Reflects only what SetInQueue last stored, which is after the server's answer, not after
        /// the request was sent.
        /// </summary>
        bool InQueue { get; }
        // The cancel (PlayerLog.STOP_MATCHMAKING).
        void StopMatchmaking();
        // The mode labels (Pz.$ text_page_matchmaking_{mode}, v33.9 "Matchmaking" since v34;
        // assets/lang.json) — lname(14589)/lname(14600) are the Storm-mode singulars (v39+
        // "[sps] Storm mode"), name(13244) the expendable spin. id 1 unused.
        string ModeName(int gamemodeID);
        // The "[tt] VS random" header preset — game_01.js:647211 team_draft.
        bool IsTeamDraft(int gamemodeID);
        // The sub-second hourglass clock (Date.now()).
        long Now { get; }
        // The 10 s localized-text alert — game_01.js:902349.
        void ShowNoChallenger();
        /// <summary>
        /// Gates the actions that are only allowed outside a battle.
        /// </summary>
        bool OutOfBattle { get; }
        /// <summary>
        /// Asks the host to redraw the queue status after InQueue changes.
        /// </summary>
        void RefreshStatus();
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum MatchmakingChange
    {
        /// <summary>
        /// Open and Close come as separate bits, and Ticking marks the start or stop of the 1 s
        /// clock along with them.
        /// </summary>
        None      = 0,
        Mode      = 1 << 0,  // the over + endless mode wording
        Timer     = 1 << 1,  // the hourglass text
        Ticking   = 1 << 2,  // the 1 s clock started (Open) or stopped (Close)
        Open      = 1 << 3,  // the search popup appeared
        Close     = 1 << 4,
        DeckChip  = 1 << 5,  // the [deck] chip of the "go" mode
    }
}
