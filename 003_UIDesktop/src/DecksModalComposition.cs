using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop face of the screen-neutral decks modal: Mount returns the box the
    /// host builds. Delegation onto the composition host contract — zero game logic.
    /// </summary>
    public sealed class DecksModalComposition : IDecksModalComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered for the desktop client; the modal is neutral to screens, so any screen
            // can ask for it.
            UiCompositions.Register<IDecksModalCompositionHost, IDecksModalComposition>(
                UiPlatform.DesktopClient, h => new DecksModalComposition(h));
        }
        private readonly IDecksModalCompositionHost v;

        public DecksModalComposition(IDecksModalCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Returns a newly built box from the host; the caller attaches it.
        /// </summary>
        public VisualElement Mount() { return v.BuildBox(); }
    }
}
