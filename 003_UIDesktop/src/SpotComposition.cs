/*
 * Lays out the spot screen for UiPlatform.MobilePatched. Mount mounts the host's root and adds the
 * wall modal, the comments sheet and the people sheet in that order. ShowWall forwards to the
 * host's ShowWallModal, and the host adds that modal during Mount.
 */
using NewUI;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SpotComposition : ISpotUITKViewComposition {
        readonly ISpotUITKViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISpotUITKViewCompositionHost, ISpotUITKViewComposition>(
            UiPlatform.MobilePatched, h => new SpotComposition(h));

        public SpotComposition(ISpotUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount() {
            v.MountRoot();
            v.AddWallModal();
            v.AddCommentsSheet();
            v.AddPeopleSheet();
        }

        public void ShowWall() => v.ShowWallModal();
    }
}
