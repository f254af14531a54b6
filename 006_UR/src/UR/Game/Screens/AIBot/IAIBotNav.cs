/*
 * Lets the AIBot screen hide, and require a visa or an unlocked mode by battle rule id. It can
 * also open play or a room, start matchmaking, alert, and show prizes.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.AIBot
{
    public interface IAIBotNav
    {
        bool SheetOpen { get; }
        void Hide();
        void RequireVisa();
        bool RequireModeUnlocked(long battleRuleId);
        void OpenPlay();
        void OpenRoom(Room room);
        void StartMatchmaking(long battleRuleId);
        void Alert(string titleKey, string text, bool textIsKey);
        void ShowPrizes(List<string> lines, AIBotPrizeExtra[] extras);
    }
}
