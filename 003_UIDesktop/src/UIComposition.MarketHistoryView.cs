/*
 * Registers the desktop market history composition, which wraps its host and delegates mounting to
 * it.
 */
using UnityEngine;

namespace UI.Desktop
{
    /// <summary>Market history — desktop: plain sheet surface, no corners/cascade.</summary>
    public sealed class MarketHistoryComposition : NewUI.IMarketHistoryModalComposition
    {
        readonly NewUI.IMarketHistoryModalCompositionHost v;
        public MarketHistoryComposition(NewUI.IMarketHistoryModalCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<NewUI.IMarketHistoryModalCompositionHost, NewUI.IMarketHistoryModalComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new MarketHistoryComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// Uses the host's plain box mount, with no extra decoration applied here.
        /// </summary>
        public void Mount() { v.MountBox(); }
    }
}
