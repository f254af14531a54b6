/*
 * Registers the slot-in-machine prefab composition for UiPlatform.MobilePatched. The factory wraps
 * each host it is given, and Mount asks that host to mount nothing.
 */
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SlotInMachinePrefabComposition : ISlotInMachinePrefabComposition {
        readonly ISlotInMachinePrefabCompositionHost v;

        /// <summary>
        /// Unity runs this at subsystem registration, before the first scene loads, so the factory
        /// is registered early.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISlotInMachinePrefabCompositionHost, ISlotInMachinePrefabComposition>(
            UiPlatform.MobilePatched,
            h => new SlotInMachinePrefabComposition(h));

        public SlotInMachinePrefabComposition(ISlotInMachinePrefabCompositionHost view) {
            v = view;
        }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountNothing();
        }
    }
}
