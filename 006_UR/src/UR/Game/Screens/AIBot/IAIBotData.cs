/*
 * Supplies AIBot data: the current BreakingPoint, a Changed event, visa and automation flags, and
 * the player's id and level. It also covers ranking loading through a callback, the free fight
 * rule, and finding and joining a room.
 */
using System;

namespace UR.Game.Screens.AIBot
{
    public interface IAIBotData
    {
        BreakingPoint Current { get; }
        event Action Changed;
        bool VisaLocked { get; }
        bool AutomationBanned { get; }
        int MyPlayerId { get; }
        int MyLevel { get; }
        void LoadRanking(Action<BreakingPointRanking> done);
        BattleRule FreeFightRule();
        Room JoinableRoom(BattleRule br);
        void JoinRoom(Room room, Action joined, Action<bool, string> failed);
    }
}
