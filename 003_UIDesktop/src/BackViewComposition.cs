using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the back button. Pure delegation onto the thin
    /// IBackViewCompositionHost contract: this file carries no game logic.
    /// </summary>
    public sealed class BackViewComposition : IBackViewComposition
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so the composition lives exactly as long
        /// as the host it wraps.
        /// </summary>
        private readonly IBackViewCompositionHost v;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The factory takes the host and returns a new composition each time, so no state is
            // shared between back buttons.
            UiCompositions.Register<IBackViewCompositionHost, IBackViewComposition>(
                UiPlatform.DesktopClient, h => new BackViewComposition(h));
        }

        public BackViewComposition(IBackViewCompositionHost view) { v = view; }

        /// <summary>
        /// Same platform as the registration key above.
        /// </summary>
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public void Mount() { v.MountButton(); }
    }
}
