/*
 * TeamBattlePanel names the screen's panels, TeamBattleChange has one bit per area that can
 * change, and PbClanTile holds one clan tile's state.
 */
namespace UR.Game.Screens.TeamBattleScreen {
    public enum TeamBattlePanel {
        Found, Forfeit, Matchmaking, Invite, Result, PicksAndBans, DeckBuilder
    }

    [System.Flags]
    public enum TeamBattleChange {
        None = 0,
        Matchmaking = 1 << 0,
        Invite = 1 << 1,
        PicksAndBans = 1 << 2,
        PbClans = 1 << 3,
        ForfeitSent = 1 << 4,
        DeckTimer = 1 << 5,
        DbClan = 1 << 6,
        DbGrid = 1 << 7,
        DbGridSelection = 1 << 8,
        DeckPanel = 1 << 9
    }

    /// <summary>
    /// Selected and Banned are separate bools, so one tile can carry both.
    /// </summary>
    public struct PbClanTile { public int ClanId; public bool Selected, Banned; }
}
