using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UI;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the filters sub-panel. MountFooter ignores its handed
    /// footer; after opening, focus goes to the apply button.
    /// Zero game logic beyond the focus timing below.
    /// </summary>
    public sealed class CollectionFiltersComposition : ICollectionFiltersSheetViewComposition
    {
        /// <summary>
        /// Kept only to reach the apply button in AfterOpen.
        /// </summary>
        private readonly ICollectionFiltersSheetViewCompositionHost v;

        public CollectionFiltersComposition(ICollectionFiltersSheetViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered for the desktop client, keyed by the sheet's host and composition
            // interfaces.
            UiCompositions.Register<ICollectionFiltersSheetViewCompositionHost, ICollectionFiltersSheetViewComposition>(
                UiPlatform.DesktopClient, h => new CollectionFiltersComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }

        /// <summary>
        /// Deliberately empty: the footer handed in is never attached to anything on desktop.
        /// </summary>
        public void MountFooter(VisualElement footer) { }
        /// <summary>
        /// Runs after the sheet is open, so the apply button exists and can take focus.
        /// </summary>
        public void AfterOpen() { UiKit.FocusInitial(v.ApplyBtn); }
    }
}
