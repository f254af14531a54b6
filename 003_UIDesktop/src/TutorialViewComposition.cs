/*
 * Builds the tutorial view for UiPlatform.MobilePatched. Mount takes a source UIDocument for the
 * host's root, then adds the overlay, the NPC, the bubbles and the next button in order.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using Task = System.Threading.Tasks.Task;

namespace UI.Desktop {
    public sealed class TutorialViewComposition : ITutorialViewComposition {
        readonly ITutorialViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITutorialViewCompositionHost, ITutorialViewComposition>(
            UiPlatform.MobilePatched, h => new TutorialViewComposition(h));

        public TutorialViewComposition(ITutorialViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void Mount(UIDocument source) {
            v.MountRoot(source);
            v.AddOverlay();
            v.AddNpc();
            v.AddBubbles();
            v.AddNextButton();
            // Hidden as the last step, so the built tutorial stays invisible until its root's
            // display is set back.
            v.root.style.display = DisplayStyle.None;
        }
    }
}
