namespace UR.Game.Screens.TeamBattleScreen
{
    /// <summary>
    /// The facts the buttons of the Duel matchmaking step are decided from.
    /// </summary>
    public sealed class MatchmakingFacts
    {
        // team facts: "is there a team", "team size", "everyone ready"
        public bool TeamExists;
        /// <summary>
        /// Team size, read together with TeamExists.
        /// </summary>
        public int PlayersCount;
        public bool EveryoneReady;

        // own flags and machine state
        public bool InMatchmaking;
        public bool Manual;
        public bool Leader;
        /// <summary>
        /// Our own readiness, kept apart from EveryoneReady, which covers the whole team.
        /// </summary>
        public bool MeNotReady;
    }

    /// <summary>
    /// The resolved step. Display only: first slot, the invite slot or emotes,
    /// the Ready button, the status label, and the action buttons.
    /// </summary>
    public sealed class MatchmakingModel
    {
        /// <summary>
        /// Pure output fields, filled from MatchmakingFacts; the model holds no logic.
        /// </summary>
        public bool FirstSlotFromTeam;
        public bool SecondSlotInvite;
        public bool ShowEmotes;

        public bool ShowReady;

        /// <summary>The status label's text key.</summary>
        public string StatusKey;

        public bool ShowStop;
        public bool ShowFind;
        public bool ShowInvite;
    }
}
