using System;
using System.Collections.Generic;

namespace UR.Game.Screens.RiftHud
{
    // What changed — the host renders only the slice matching the signal.
    // Shared language with ETKRiftInGameAdapter.ETKHUDChange.
    [Flags]
    public enum RiftHudChange
    {
        /// <summary>
        /// The bits combine; Stats is the wins and losses counter, while RunStats holds the per-run
        /// numbers.
        /// </summary>
        None        = 0,
        SideInfos   = 1 << 0,  // swap + visibility (leader row, standard stats rows, the badge)
        GameOver    = 1 << 1,  // the end screen
        ClaimButton = 1 << 2,
        Stats       = 1 << 3,  // the wins/losses counter (ETK raw-format wording)
        RunStats    = 1 << 4,  // the stats-screen numbers (fights/stage/time/picks/lives)
        Ranking     = 1 << 5,
    }

    // The claim button's wording on the end screen.
    public enum RiftClaimLabel { Pending, Continue, Claim, MyRewards }

    // The reward handoff of the end screen (RiftRewardManager.OpenRiftRewards).
    public interface IRiftHudRewards
    {
        /// <summary>
        /// Takes a read-only list, so the end screen's reward list is not changed.
        /// </summary>
        void Open(IReadOnlyList<Reward> rewards);
    }

    // The live-run reads of the HUD — the Me.CurrentRun side, the UIRiftHUD.cs
    // CurrentRunStats payload and the ranking fetch.
    public interface IRiftHudRun
    {
        /// <summary>
        /// False means there is no run, and the stats are not valid.
        /// </summary>
        bool TryGetRunStats(out RiftRunStats stats);
        void FetchRanking(Action<Ranking> done);
        string PlayerName { get; }
    }

    public struct RiftRunStats
    {
        public int Fights;          // GetNumberOfFights (GetCurrentFightID)
        public int Stage;           // GetCurrentStage
        /// <summary>
        /// Seconds of wall-clock time since the run began, not time spent playing.
        /// </summary>
        public int ElapsedSeconds;  // LocalFormatElapsedTime (wall-clock from the run start)
        public int Wins;            // GetNumberWinFight
        public int Losses;          // GetNumberLoseFight
        public int Picks;           // GetPickCount
        public int Lives;           // GetLives
        /// <summary>
        /// Lives are shown against this cap.
        /// </summary>
        public int MaxLives;        // FellowshipsLimit
    }

    // A faction-row snapshot for the UI toolkit adapter's side panel — the same read the
    // uGUI row uses (RiftManager.CreateFactionRows + SetRows + SetBlocked-from-Frozen).
    public struct UITKFactionSnap
    {
        public RiftFaction Faction;   // the faction the prebuilt row carries
        /// <summary>
        /// The count of sorted cards shown on the badge.
        /// </summary>
        public int Count;             // (*FactionBadge).text = GetNumberOfCards (sorted count)
        public int Blocked;           // faction.FrozenCards
        /// <summary>
        /// True when the badge object is inactive.
        /// </summary>
        public bool Prismatic;        // !(*FactionBadge).gameObject.activeSelf (the ★)
    }

    // The whole UI side panel, in the uGUI code's own reads.
    public struct UITKSideInfosSnap
    {
        public RiftCard Leader;
        /// <summary>
        /// True when the faction's frozen set contains the leader's rarity.
        /// </summary>
        public bool LeaderBlocked;    // ItemCard.Blocked = Data.FrozenCards.Contains(Data.Rarity)
        // The leader's leveled effect line (LeaderHandler.LoadBoostEffect: level.Effect.FormattedValue
        // into text_leader_boost_N) — game-written from the game's own level data, HTML intact.
        public string LeaderEffect;
        /// <summary>
        /// The faction rows, in their own order.
        /// </summary>
        public System.Collections.Generic.List<UITKFactionSnap> Factions;
    }
}
