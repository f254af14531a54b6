/*
 * Registers the desktop home toast composition. It wraps the host and forwards Mount to the host's
 * MountToast.
 */
using UnityEngine;

namespace UI.Desktop
{
    /// <summary>Home reward toast — desktop: one style, the shared mid pill.</summary>
    public sealed class HomeToastComposition : NewUI.IHomeToastViewComposition
    {
        readonly NewUI.IHomeToastViewCompositionHost v;
        public HomeToastComposition(NewUI.IHomeToastViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Uses fully qualified names for the registry and platform because only UnityEngine is
            // imported here.
            UR.Game.Screens.UiCompositions.Register<NewUI.IHomeToastViewCompositionHost, NewUI.IHomeToastViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new HomeToastComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        public void Mount() { v.MountToast(); }
    }
}
