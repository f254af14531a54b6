namespace UR.Game.Screens.SiteModalHost {
    [System.Flags]
    public enum SiteModalChange {
        None = 0,
        Shown = 1 << 0,
        Hidden = 1 << 1
    }

    /// <summary>
    /// Gives the screen's page surface on demand.
    /// </summary>
    public interface ISiteModalHost {
        // True once the page surface exists.
        bool EnsureHost();
    }
}
