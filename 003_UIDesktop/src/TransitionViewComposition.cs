/*
 * Builds the transition view for UiPlatform.MobilePatched. Mount mounts the host's root and then
 * adds the fade and the curtain, in that order. The factory registered before the first scene
 * loads wraps each host it receives.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class TransitionViewComposition : ITransitionViewComposition {
        readonly ITransitionViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITransitionViewCompositionHost, ITransitionViewComposition>(
            UiPlatform.MobilePatched, h => new TransitionViewComposition(h));

        public TransitionViewComposition(ITransitionViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddFade();
            v.AddCurtain();
        }
    }
}
