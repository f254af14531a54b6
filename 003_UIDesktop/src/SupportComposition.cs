/*
 * Configures the support screen for UiPlatform.MobilePatched. Mount only asks the host to mount
 * its sheet, with no root or scrim step, and CanPickAttachment reports false, so attachment
 * picking is off on this platform.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SupportComposition : ISupportUITKViewComposition {
        readonly ISupportUITKViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISupportUITKViewCompositionHost, ISupportUITKViewComposition>(
            UiPlatform.MobilePatched, h => new SupportComposition(h));

        public SupportComposition(ISupportUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;
        public bool CanPickAttachment => false;

        public void Mount() { v.MountSheet(); }
    }
}
