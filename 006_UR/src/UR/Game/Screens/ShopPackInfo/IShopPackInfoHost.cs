/*
 * Host actions the shop pack info screen calls: screen-view and tap reporting, closing, hiding
 * related overlays, opening credit offers and showing alerts.
 */
namespace UR.Game.Screens.ShopPackInfo {
    public interface IShopPackInfoHost {
        void ScreenView(string param);
        void Tap(string tap, string context);

        void Close(bool siteModalToo);

        void HideSiteModal();
        void HideRewardsPreview();
        void OpenCreditsOffers();
        void Alert(string titleKey, string textKey);
    }
}
