/*
 * Combinable flag bits for which parts of the spot promotion screen changed.
 */
namespace UR.Game.Screens.SpotPromotion {
    [System.Flags]
    public enum SpotPromotionChange {
        None = 0,
        Opened = 1 << 0,
        Loading = 1 << 1,
        Error = 1 << 2,
        Body = 1 << 3,
    }
}
