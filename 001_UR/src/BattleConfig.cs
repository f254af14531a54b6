using System;

/// <summary>
/// Battle constants: the game statuses the server reports in a battle's "status".
/// </summary>
public class BattleConfig
{
    /// <summary>
    /// NEW_ROUND is the status a playing battle shows to the scene when it opens: the fight starts
    /// on a new round.
    /// </summary>
    public enum GAMESTATUS { STOP, PLAYING, NEW_ROUND = PLAYING, WIN, LOSE, DRAW, END, OVER, FINISHED, PURGED, TIME_UP, OPPONENT_DISCONNECTED, WAITING_OPPONENT_LEFT, WAITING_TIMEOUT }

    /// <summary>
    /// "playing", "time_up", ... in any case; an unknown or empty status is STOP.
    /// </summary>
    public static GAMESTATUS GetGameStatusFromString(string status)
    {
        GAMESTATUS gameStatus;
        return !string.IsNullOrEmpty(status) && Enum.TryParse(status.Trim(), true, out gameStatus) ? gameStatus : GAMESTATUS.STOP;
    }
}
