/*
 * Builds system dialogs for UiPlatform.MobilePatched. Mount mounts the host's root, then adds the
 * scrim and the sheet, and FocusInitial passes the preferred element to the shared UiKit focus
 * helper.
 */
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SystemDialogsComposition : ISystemDialogsUITKViewComposition {
        readonly ISystemDialogsUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISystemDialogsUITKViewCompositionHost, ISystemDialogsUITKViewComposition>(
            UiPlatform.MobilePatched, h => new SystemDialogsComposition(h));

        public SystemDialogsComposition(ISystemDialogsUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddScrim();
            v.AddSheet();
        }

        /// <summary>
        /// Uses the same UiKit.FocusInitial helper that the slot machine popup uses after showing.
        /// </summary>
        public void FocusInitial(VisualElement preferred) => UiKit.FocusInitial(preferred);
    }
}
