using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.AdvancedNotifications;

namespace UI.Desktop
{
    /// <summary>
    /// The desktop face of the toast host: mounts the panel root, adds the toast
    /// and places it below the top bar. Register() fires via
    /// [RuntimeInitializeOnLoadMethod(SubsystemRegistration)] before any instance exists.
    /// </summary>
    public sealed class AdvancedNotificationsComposition : IAdvancedNotificationsUITKViewComposition
    {
        private readonly IAdvancedNotificationsUITKViewCompositionHost v;

        /// <summary>
        /// The host is stored as is; every call below goes straight through to it.
        /// </summary>
        public AdvancedNotificationsComposition(IAdvancedNotificationsUITKViewCompositionHost host)
        {
            v = host;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered for the desktop client only; other platforms register their own variants
            // under the same contract pair.
            UiCompositions.Register<IAdvancedNotificationsUITKViewCompositionHost, IAdvancedNotificationsUITKViewComposition>(
                UiPlatform.DesktopClient, h => new AdvancedNotificationsComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Order matters: the root has to exist before the toast is added, and the toast has to
        /// exist before it can be placed below the top bar.
        /// </summary>
        public void Mount() { v.MountRoot(); v.AddToast(); v.PlaceBelowTopBar(); }
    }
}
