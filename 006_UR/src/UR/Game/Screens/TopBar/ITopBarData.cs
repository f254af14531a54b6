/*
 * Data the top bar reads: the player, currency amounts, feature locks, club and inbox badges and
 * display formatting; Subscribe and Unsubscribe take the same two callbacks for money and
 * notification changes.
 */
using System;

namespace UR.Game.Screens.TopBar {
    public interface ITopBarData {
        Player Player { get; }
        long Amount(TopBarCurrency c);
        bool Unlocked(TopBarFeature f);
        bool InClub { get; }
        bool ClubChatUnread { get; }
        int UnreadInbox { get; }
        string AvatarFrame(Player p);
        string DisplayedLevel(int level);
        string CleanNumber(long v);           // "999B" / "99 999"
        void Subscribe(Action moneyChanged, Action notificationsChanged);
        void Unsubscribe(Action moneyChanged, Action notificationsChanged);
    }
}
