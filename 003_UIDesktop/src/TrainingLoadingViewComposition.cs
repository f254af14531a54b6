/*
 * Provides the training loading view for UiPlatform.MobilePatched. Mount asks the host only to
 * mount its card, with no root or scrim step, and the factory registered at subsystem registration
 * wraps each host it receives.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class TrainingLoadingViewComposition : ITrainingLoadingViewComposition {
        readonly ITrainingLoadingViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITrainingLoadingViewCompositionHost, ITrainingLoadingViewComposition>(
            UiPlatform.MobilePatched, h => new TrainingLoadingViewComposition(h));

        public TrainingLoadingViewComposition(ITrainingLoadingViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() { v.MountCard(); }
    }
}
