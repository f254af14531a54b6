using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UI;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the vote sheet: mounts the sheet. Delegation onto the
    /// composition host contract — zero game logic; the sheet content lives on
    /// the host side.
    /// </summary>
    public sealed class EFCVoteComposition : IEFCVoteUITKViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before any scene loads, keyed by the vote host and composition pair.
            UiCompositions.Register<IEFCVoteUITKViewCompositionHost, IEFCVoteUITKViewComposition>(
                UiPlatform.DesktopClient, h => new EFCVoteComposition(h));
        }
        /// <summary>
        /// Set once in the constructor; Mount goes only through this host.
        /// </summary>
        private readonly IEFCVoteUITKViewCompositionHost v;

        public EFCVoteComposition(IEFCVoteUITKViewCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// A single step: the vote sheet is built by the host.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
