/*
 * Builds the TWOFA code input view for UiPlatform.MobilePatched. Mount adds the scrim and then the
 * sheet without first calling MountRoot, unlike most compositions here. The factory registered at
 * subsystem registration wraps each host it receives.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class TWOFACodeInputComposition : ITWOFACodeInputUITKViewComposition {
        readonly ITWOFACodeInputUITKViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITWOFACodeInputUITKViewCompositionHost, ITWOFACodeInputUITKViewComposition>(
            UiPlatform.MobilePatched, h => new TWOFACodeInputComposition(h));

        public TWOFACodeInputComposition(ITWOFACodeInputUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() { v.AddScrim(); v.AddSheet(); }
    }
}
