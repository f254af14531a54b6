/*
 * TopBarCurrency and TopBarFeature are the keys for ITopBarData.Amount and Unlocked, and
 * TopBarChange the combinable bits of what changed in the bar.
 */
namespace UR.Game.Screens.TopBar {
    public enum TopBarCurrency {
        Clintz,
        Credits,
        Xp
    }

    public enum TopBarFeature {
        Clintz, Shop, Evo, Messages, Market
    }

    [System.Flags]
    public enum TopBarChange {
        None = 0,
        Player = 1 << 0,
        Money = 1 << 1,
        Notifications = 1 << 2,
        Chrome = 1 << 3
    }
}
