/*
 * Builds the spot promotion view for UiPlatform.MobilePatched. Mount mounts the root, tags it with
 * a style class, then mounts the sheet.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SpotPromotionComposition : ISpotPromotionUITKViewComposition {
        readonly ISpotPromotionUITKViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISpotPromotionUITKViewCompositionHost, ISpotPromotionUITKViewComposition>(
            UiPlatform.MobilePatched, h => new SpotPromotionComposition(h));

        public SpotPromotionComposition(ISpotPromotionUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            // Runs after MountRoot so v.root exists, and before MountSheet, so stylesheets can
            // select the sheet under promo--land.
            v.root.AddToClassList("promo--land");
            v.MountSheet();
        }
    }
}
