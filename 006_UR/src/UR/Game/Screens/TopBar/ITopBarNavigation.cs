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
        /// Only the three listed tab names are meant to be passed.
        /// </summary>
        void OpenMessaging(string tab); // "messages" | "archives" | "notifications"
        void OpenSettings();
        void OpenShortcutsMenu();
    }
}
