using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Pure delegation onto the thin composition contract (zero game logic).
    /// Register() is a [RuntimeInitializeOnLoad]
    /// — before any Context instantiates a View, no scene-Awake timing.
    /// </summary>
    public sealed class DebugViewComposition : IDebugViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered for the desktop client before any scene loads.
            UiCompositions.Register<IDebugViewCompositionHost, IDebugViewComposition>(
                UiPlatform.DesktopClient, h => new DebugViewComposition(h));
        }
        /// <summary>
        /// Kept so that Mount can reach the counters.
        /// </summary>
        private readonly IDebugViewCompositionHost v;

        public DebugViewComposition(IDebugViewCompositionHost view) { v = view; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// On desktop only the counters are mounted.
        /// </summary>
        public void Mount() { v.MountCounters(); }
    }
}
