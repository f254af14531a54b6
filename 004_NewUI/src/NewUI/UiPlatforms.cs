#nullable enable
using UR.Game.Screens;

namespace NewUI
{
    /// <summary>Maps the display profile to the UI platform category a page lays itself out for.</summary>
    public static class UiPlatforms
    {
        /// <summary>The category for the current display profile.</summary>
        public static UiPlatform Current() => Of(DisplayProfile.Current);

        /// <summary>The category for a profile: tablets to Tablet, desktop and Steam Deck to Desktop,
        /// the web build to Web, everything else to Phone.</summary>
        public static UiPlatform Of(DisplayProfile.Kind k) => k switch
        {
            DisplayProfile.Kind.WebLight => UiPlatform.WebGL,
            DisplayProfile.Kind.Desktop or DisplayProfile.Kind.SteamDeck => UiPlatform.Desktop,
            DisplayProfile.Kind.TabletLandscape or DisplayProfile.Kind.TabletPortrait => UiPlatform.Tablet,
            _ => UiPlatform.Phone
        };
    }
}
