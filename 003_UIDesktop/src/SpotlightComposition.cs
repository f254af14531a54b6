/*
 * Builds the spotlight overlay for UiPlatform.MobilePatched. Mount mounts the host's root, then
 * adds the scrim, the strips, the ring and the bubble in that fixed order, and the factory wraps
 * each host it is given.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SpotlightComposition : ISpotlightViewComposition {
        readonly ISpotlightViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISpotlightViewCompositionHost, ISpotlightViewComposition>(
            UiPlatform.MobilePatched, h => new SpotlightComposition(h));

        public SpotlightComposition(ISpotlightViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddScrim();
            v.AddStrips();
            v.AddRing();
            v.AddBubble();
        }
    }
}
