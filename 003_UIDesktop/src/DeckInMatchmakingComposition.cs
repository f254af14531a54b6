using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the matchmaking-deck picker. Pure delegation
    /// onto the thin composition contract (zero game logic): mounts the
    /// scrim and the sheet.
    /// </summary>
    public sealed class DeckInMatchmakingComposition : IDeckInMatchmakingUITKViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered under the picker's host and composition interface pair.
            UiCompositions.Register<IDeckInMatchmakingUITKViewCompositionHost, IDeckInMatchmakingUITKViewComposition>(
                UiPlatform.DesktopClient, h => new DeckInMatchmakingComposition(h));
        }
        /// <summary>
        /// This host owns both the scrim and the sheet.
        /// </summary>
        private readonly IDeckInMatchmakingUITKViewCompositionHost v;

        public DeckInMatchmakingComposition(IDeckInMatchmakingUITKViewCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Scrim first, sheet second, so the sheet sits above the scrim in the child order.
        /// </summary>
        public void Mount() { v.AddScrim(); v.AddSheet(); }
    }
}
