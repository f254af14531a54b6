/*
 * MenuGate lists the features ISmallMenuHost.Unlocked checks, MenuItem the destinations passed to
 * Navigate, and SmallMenuChange the combinable bits of what changed.
 */
namespace UR.Game.Screens.SmallMenu {
    // The lateral icon strip in the gameplay pages.
    public enum MenuGate {
        Missions, Collection, Market, Hub, Spot, Shop
    }

    public enum MenuItem {
        Missions, Collection, Market, Hub, Community, Shop, Settings, BackToDesktop
    }

    [System.Flags]
    public enum SmallMenuChange {
        None = 0,
        Rows = 1 << 0,
        Dots = 1 << 1,
        Closing = 1 << 2
    }
}
