/*
 * Registers the desktop info card composition. It sets capability flags for the site-enter flow
 * and a wide modal, and leaves mounting to the host's sheet.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class InfoCardComposition : IInfoCardUITKViewComposition
    {
        // The site's redeem/sinks rails, hover gestures, etc.
        public UR.Game.Screens.InfoCardScreen.InfoCardCapabilities Capabilities { get; } = new UR.Game.Screens.InfoCardScreen.InfoCardCapabilities
        {
            SiteEnter = true,
            WideModal = true,
        };

        readonly IInfoCardUITKViewCompositionHost v;
        public InfoCardComposition(IInfoCardUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IInfoCardUITKViewCompositionHost, IInfoCardUITKViewComposition>(
                UiPlatform.Desktop, h => new InfoCardComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// Desktop adds no steps of its own; the host's MountSheet builds everything.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
