/*
 * Adapts the slot machine popup to UiPlatform.MobilePatched. It registers Escape as a cancel that
 * closes the popup only while the host's UI document exists. It points the bet display at the top
 * bar anchor, fixes the session panel's home position and keeps it unfolded, and focuses the spin
 * button after the popup is shown.
 */
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class SlotMachinePopupViewComposition : ISlotMachinePopupViewComposition {
        readonly ISlotMachinePopupViewCompositionHost v;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ISlotMachinePopupViewCompositionHost, ISlotMachinePopupViewComposition>(
            UiPlatform.MobilePatched,
            h => new SlotMachinePopupViewComposition(h));

        public SlotMachinePopupViewComposition(ISlotMachinePopupViewCompositionHost view) {
            v = view;
        }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        /// <summary>
        /// Escape closes the popup while its document is up; 130 is the full-screen popups' band.
        /// </summary>
        public void RegisterBack() => UiKit.RegisterCancel(v, HasDocument, v.CloseSlotUITK, 130);
        /// <summary>
        /// Removes the cancel registered under this same host by RegisterBack.
        /// </summary>
        public void UnregisterBack() => UiKit.UnregisterCancel(v);
        public VisualElement BetAnchor() => v.TopBarClintzAnchor;
        public Vector2 SessionPanelHome => new Vector2(0f, 0.04f);
        public bool SessionPanelFolded => false;
        public void AfterShow() => UiKit.FocusInitial(v.uiSpinBtn);

        /// <summary>
        /// Passed as a predicate, so the check runs on each cancel rather than once at
        /// registration.
        /// </summary>
        bool HasDocument() => v.uiDocument != null;
    }
}
