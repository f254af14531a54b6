using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>First loading — desktop: prefers the wide welcome art.</summary>
    public sealed class FirstLoadingViewComposition : IFirstLoadingViewComposition
    {
        readonly IFirstLoadingViewCompositionHost v;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IFirstLoadingViewCompositionHost, IFirstLoadingViewComposition>(
                UiPlatform.Desktop, h => new FirstLoadingViewComposition(h));
        }

        public FirstLoadingViewComposition(IFirstLoadingViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.Desktop;

        // Falls back to the standard art when the wide one is missing.
        public Sprite LoadArt()
        {
            // The null-coalescing operator works here because Resources.Load returns null for a
            // missing asset, so the standard art is loaded only when the wide one is absent.
            return Resources.Load<Sprite>("UITK/WelcomeScreenWide") ?? Resources.Load<Sprite>("UITK/WelcomeScreen");
        }

        public void Mount() { v.MountScreen(); }
    }
}
