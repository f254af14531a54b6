namespace UR.Game.Screens.TopBar
{
    /// <summary>What a given top bar offers: the club-chat button, a chat that
    /// only exists inside a club, and a menu that opens the Settings.</summary>
    public sealed class TopBarCapabilities
    {
        /// <summary>
        /// All three default to false, and the presenter uses a fresh instance when given none.
        /// </summary>
        public bool ClubChatButton;
        public bool ChatIsClubOnly;
        public bool MenuIsSettings;
    }
}
