/*
 * Registers the desktop client's draggable popup composition, whose Mount only calls MountNothing
 * on the host, so nothing is mounted from this side.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class DraggablePopupComposition : IDraggablePopupComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IDraggablePopupCompositionHost, IDraggablePopupComposition>(
                UiPlatform.DesktopClient, h => new DraggablePopupComposition(h));
        }
        /// <summary>
        /// Set once by the constructor the registered factory calls; Mount is the only member that
        /// reads it.
        /// </summary>
        private readonly IDraggablePopupCompositionHost v;

        public DraggablePopupComposition(IDraggablePopupCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public void Mount() { v.MountNothing(); }
    }
}
