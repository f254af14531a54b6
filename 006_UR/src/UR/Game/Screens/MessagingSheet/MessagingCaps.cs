namespace UR.Game.Screens.MessagingSheet
{
    /// <summary>
    /// Capability switches for <see cref="MessagingPresenter"/>'s shared
    /// channel/notification pipeline.
    /// </summary>
    public sealed class MessagingCaps
    {
        /// <summary>Hide the conversation list and show chat only.</summary>
        public bool ClubChatOnly;

        /// <summary>Rows of conversation notifications also update the
        /// conversation list.</summary>
        public bool SiteConvRows;

        /// <summary>Notifications per page.</summary>
        public int NotifPageSize = 10;
    }
}
