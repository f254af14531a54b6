/*
 * Registers the desktop market popup composition. It mounts through the host's sheet and reports
 * two feature flags as off.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class MarketPopupComposition : IMarketPopupUITKViewComposition
    {
        readonly IMarketPopupUITKViewCompositionHost v;
        public MarketPopupComposition(IMarketPopupUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IMarketPopupUITKViewCompositionHost, IMarketPopupUITKViewComposition>(
                UiPlatform.Desktop, h => new MarketPopupComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// All sheet building belongs to the host.
        /// </summary>
        public void Mount() { v.MountSheet(); }

        // Desktop's popup stays lean: no inline actions, no offer table.
        public bool MobileActions => false;
        /// <summary>
        /// Both flags are constant false, so any branch keyed on them takes the off path on
        /// desktop.
        /// </summary>
        public bool OfferTable => false;
    }
}
