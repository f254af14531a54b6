namespace UR.Game.Screens.TopBar {
    public interface ITopBarNavigation {
        /// <summary>
        /// Returns false when the feature is locked, and the caller must not open it.
        /// </summary>
        bool RequireUnlocked(TopBarFeature f);
        void OpenMarket();
        void OpenShop();
        void OpenPlay();
        void OpenProfile(Player p);
        /// <summary>
        /// Null opens the messaging sheet on its default tab; otherwise one of the sheet's tab
        /// keys (MessagingSheetPresenter.IsTabKey).
        /// </summary>
        void OpenMessaging(string tab); // null | "notifs" | "dm" | "club" | "nego"
        void OpenSettings();
        void OpenShortcutsMenu();
    }
}
