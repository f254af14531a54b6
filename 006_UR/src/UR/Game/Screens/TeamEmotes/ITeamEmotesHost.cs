/*
 * Host facts and calls for team emotes: team membership, the player's id, which of two surfaces is
 * on, showing an emote there, sound, and sending an emote to a teammate.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.TeamEmotes {
    public interface ITeamEmotesHost {
        bool HasTeam { get; }
        IReadOnlyList<Player> TeamPlayers { get; }
        int MyId { get; }
        bool BattlePlayerIsMe { get; }
        // The combat-screen bubble is available.
        bool CombatHudOn { get; }
        // The Team Battle lobby is on screen.
        bool TeamBattleViewOn { get; }
        /// <summary>
        /// mine tells the host whether the player sent the emote; the combat bubble counterpart is
        /// ShowTeamBattleEmote for the lobby.
        /// </summary>
        void ShowHudBubble(bool mine, EmotesConfig.EMOTE emote, int level);
        void ShowTeamBattleEmote(bool mine, EmotesConfig.EMOTE emote, int level);
        string EmoteSfx(EmotesConfig.EMOTE emote);
        void PlaySfx(string name);
        void SendTeammateEmote(int playerId, EmotesConfig.EMOTE emote);
    }

    /// <summary>
    /// One shown bubble: the slot it sits in, the emote and the sending player.
    /// </summary>
    public struct TeamEmoteBubble {
        public int Slot;
        public EmotesConfig.EMOTE Emote;
        public Player Sender;
    }

    [System.Flags]
    public enum TeamEmotesChange {
        None = 0,
        Cooldown = 1 << 0,
        Bubble = 1 << 1
    }
}
