using System;

namespace UR.Game.Screens.PlayerActions
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum PlayerActionsChange
    {
        /// <summary>
        /// The bits can be set together, so Opened and Close may arrive in the same signal.
        /// </summary>
        None   = 0,
        Opened = 1 << 0,
        /// <summary>
        /// Close covers a sequence: continue, the leave animation, then deactivation.
        /// </summary>
        Close  = 1 << 1,  // Close (close request: continue, play the leave, close) + SetActive(false)
    }

    /// <summary>
    /// None means no sheet is open.
    /// </summary>
    public enum PlayerActionsSheet { None, Report, FindPlayer, NewMessage, PriceProposal }

    // The per-copy verdict of the playTo branch (game_01.js:872987) — the message
    // goes out only on Ok, the overpay message is the separate facade.
    public enum PriceVerdict { Ok, TooLow, TooHigh }

    // The seam to the host screen (the LiveScene.Ue Ql host approach): the network
    // manager calls of the react flows and the native cross-screen navigation.
    public interface IPlayerActionsHost
    {
        /// <summary>
        /// The bool marks success; the player has a value only when it is true.
        /// </summary>
        void FindById(string id, Action<bool, Player> done);      // nm_user_by_id
        void FindByLogin(string login, Action<bool, Player> done);// nm_user_by_login
        void ShowProfile(Player player);                          // show_profile_screen
        void ShowError(string titleKey, string textKey, params object[] args); // t()+e()
        /// <summary>
        /// sent fires only when the send succeeds.
        /// </summary>
        void SendMessage(string subject, string message, string to, Action sent); // SETME concern 0, openInbox false, on success
        InboxSettings Inbox { get; }
        string MessagingScope { get; }                            // "friends"|"clan"|"clan_friends"|none
        /// <summary>
        /// A per-copy floor, so totals have to be checked against it multiplied by the copy count.
        /// </summary>
        long MinCedePricePerCopy { get; }                         // ClanWarehouse.MinCedePricePerCopy
    }

    /// <summary>
    /// Known has to be checked before HasInboxOpen, and HasInboxOpen before InboxOpen; each field
    /// means something only when the one before it is true.
    /// </summary>
    public struct InboxSettings
    {
        public bool Known;          // settings.InboxOpen was populated (group 2)
        public bool HasInboxOpen;   // ...with an InboxOpen value (group 1)
        public bool InboxOpen;      // the value
        /// <summary>
        /// Always false here, so any branch that depends on it never runs.
        /// </summary>
        public bool FriendsOnly;    // IsCommunicatePrivateAPIEnabled — false for everyone
    }
}
