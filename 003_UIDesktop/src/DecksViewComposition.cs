using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UI;
using UR.Game.Screens;
using UR.Game.Screens.Decks;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop variation for the Decks screen. Nothing mounts here: the decks
    /// modal is composed by its own DecksModalComposition.
    /// </summary>
    public sealed class DecksViewComposition : IDecksViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Still registered, so the Decks screen finds a desktop composition even though
            // nothing is mounted.
            UiCompositions.Register<IDecksViewCompositionHost, IDecksViewComposition>(
                UiPlatform.DesktopClient, h => new DecksViewComposition(h));
        }
        private readonly IDecksViewCompositionHost v;

        public DecksViewComposition(IDecksViewCompositionHost view) { v = view; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// MountNothing is called explicitly so the host still receives a mount call.
        /// </summary>
        public void Mount() { v.MountNothing(); }
    }
}
