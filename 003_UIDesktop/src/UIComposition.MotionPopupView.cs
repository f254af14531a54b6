/*
 * Registers the desktop motion popup composition, which wraps its host and mounts through it.
 */
using UnityEngine;

namespace UI.Desktop
{
    public sealed class MotionPopupComposition : IMotionPopupComposition
    {
        readonly IMotionPopupCompositionHost v;
        public MotionPopupComposition(IMotionPopupCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<IMotionPopupCompositionHost, IMotionPopupComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new MotionPopupComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// Calls MountNothing on the host; this class adds no elements itself.
        /// </summary>
        public void Mount() { v.MountNothing(); }
    }
}
