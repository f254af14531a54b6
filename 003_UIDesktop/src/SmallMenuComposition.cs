/*
 * Builds the small menu for UiPlatform.MobilePatched. Mount mounts the host's root, then adds the
 * scrim, the sheet and the loaders parent in that order. Capabilities reports that this platform
 * offers quit.
 */
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.SmallMenu;

namespace UI.Desktop {
    public sealed class SmallMenuComposition : ISmallMenuViewComposition {
        readonly ISmallMenuViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISmallMenuViewCompositionHost, ISmallMenuViewComposition>(
            UiPlatform.MobilePatched, h => new SmallMenuComposition(h));

        /// <summary>
        /// Created once per composition; only OffersQuit is set, and the other members keep their
        /// defaults.
        /// </summary>
        public SmallMenuCapabilities Capabilities { get; } = new SmallMenuCapabilities { OffersQuit = true };

        public SmallMenuComposition(ISmallMenuViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddScrim();
            v.AddSheet();
            v.AddLoadersParent();
        }
    }
}
