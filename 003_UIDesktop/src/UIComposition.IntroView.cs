/*
 * Registers the desktop intro composition, which holds the host it is built with and mounts
 * through it.
 */
using UnityEngine;

namespace UI.Desktop
{
    public sealed class IntroViewComposition : IIntroViewComposition
    {
        readonly IIntroViewCompositionHost v;
        public IntroViewComposition(IIntroViewCompositionHost view) { v = view; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<IIntroViewCompositionHost, IIntroViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new IntroViewComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// The whole intro is the host's card; desktop adds nothing around it.
        /// </summary>
        public void Mount() { v.MountCard(); }
    }
}
