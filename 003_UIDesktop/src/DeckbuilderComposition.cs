using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Deckbuilder;

namespace UI.Desktop
{
    /// <summary>Desktop composition of the deck builder: registers the desktop
    /// client's composition and carries no further behaviour.</summary>
    public sealed class DeckbuilderComposition : IDeckbuilderUIComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Uses the hostless overload: this composition holds no host and has no state.
            UiCompositions.Register<IDeckbuilderUIComposition>(
                UiPlatform.DesktopClient, () => new DeckbuilderComposition());
        }

        /// <summary>
        /// The only member besides registration; it marks the instance as the desktop one.
        /// </summary>
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
    }
}
