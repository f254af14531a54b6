/*
 * Builds the basics tutorial view for UiPlatform.MobilePatched. Mount mounts the host's root and
 * then adds the sheet, passing true to AddSheet. The factory registered at subsystem registration
 * wraps each host it is given, and Kind reports the platform.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using Task = System.Threading.Tasks.Task;

namespace UI.Desktop {
    public sealed class TutorialBasicsComposition : ITutorialBasicsUITKViewComposition {
        readonly ITutorialBasicsUITKViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITutorialBasicsUITKViewCompositionHost, ITutorialBasicsUITKViewComposition>(
            UiPlatform.MobilePatched, h => new TutorialBasicsComposition(h));

        public TutorialBasicsComposition(ITutorialBasicsUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddSheet(true);
        }
    }
}
