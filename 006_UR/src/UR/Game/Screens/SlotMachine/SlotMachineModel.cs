namespace UR.Game.Screens.SlotMachine {
    /// <summary>
    /// Flags reported for one reel; all three can be set together.
    /// </summary>
    public struct SlotReelPing {
        public bool Star;
        public bool Scatter;
        public bool GrantedSpin;
    }

    [System.Flags]
    public enum SlotMachineChange {
        None = 0,
        /// <summary>
        /// Only one flag exists, so any bet-related refresh goes through Bet.
        /// </summary>
        Bet = 1 << 0     // balance, affordable bets and the highlight
    }
}
