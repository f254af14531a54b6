using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Market on desktop: needs no host; it frames the scroll for landscape and leaves the toolbar
    /// as it is.
    /// </summary>
    public sealed class MarketViewComposition : IMarketViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IMarketViewComposition>(UiPlatform.Desktop,
                () => new MarketViewComposition());
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// Called with the body scroll; framing the cards one by one would offset the toolbar and
        /// the hint.
        /// </summary>
        public void MountScroll(ScrollView scroll)
        {
            // Wraps the whole body, not the cards, so the toolbar and the hint share one
            // right edge instead of going offset.
            NewUI.UiKit.ApplyScreenLandscape(scroll);
        }

        // No arrangement.
        public void ArrangeSiteToolbar(MarketSiteToolbar toolbar) { }
    }
}
