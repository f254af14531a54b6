/*
 * Registers two desktop compositions for market filters. The sheet composition leaves the footer
 * as it is and gives initial keyboard focus to the host's apply button after opening.
 * MarketFiltersUIComposition is an empty placeholder that relies on the platform fallback.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Desktop
{
    /// <summary>
    /// Holds the host only for AfterOpen, which needs the host's ApplyBtn.
    /// </summary>
    public sealed class MarketFiltersComposition : IMarketFiltersSheetViewComposition
    {
        readonly IMarketFiltersSheetViewCompositionHost v;
        public MarketFiltersComposition(IMarketFiltersSheetViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Keyed by both the host and composition interfaces, so the registry passes the host
            // into the factory.
            UR.Game.Screens.UiCompositions.Register<IMarketFiltersSheetViewCompositionHost, IMarketFiltersSheetViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new MarketFiltersComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        // Chips wrap naturally on desktop; no sideways swipe to discover.
        public void MountFooter(VisualElement footer) { }

        // Desktop gets the keyboard-focus convenience; phones never auto-target chips.
        public void AfterOpen() { NewUI.UiKit.FocusInitial(v.ApplyBtn); }
    }

    /// <summary>Empty by design — the family's placeholder. See FamilyDefault.</summary>
    public sealed class MarketFiltersUIComposition : IMarketFiltersUIComposition
    {
        /// <summary>
        /// Registered with no host, unlike the sheet composition above, because it has no members
        /// that need one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<IMarketFiltersUIComposition>(
                UR.Game.Screens.UiPlatform.Desktop, () => new MarketFiltersUIComposition());
        }

        /// <summary>
        /// Kind is its only member.
        /// </summary>
        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;
    }
}
