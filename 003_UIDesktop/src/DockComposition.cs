using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.Dock;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the dock topbar. Caps turn on the top bar, the collection
    /// label, the upper-case play label and the settings menu, and turn off the
    /// active-tab morph. Pure delegation onto the thin composition contract (zero
    /// game logic).
    ///
    /// Register() fires at runtime-init subsystem registration —
    /// before any Context ever instantiates a View, independent of scene-access order.
    /// </summary>
    public sealed class DockComposition : IDockViewComposition
    {
        /// <summary>
        /// Built once per instance. The collection label is a tag key, not display text.
        /// </summary>
        public DockCaps Caps { get; } = new DockCaps
        {
            TopBar = true,
            CollectionLabelKey = T._TAG("Collection"),
            MorphActiveTab = false,
            PlayLabelUpper = true,
            MenuIsSettings = true,
        };
        private readonly IDockViewCompositionHost v;

        public DockComposition(IDockViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before any scene loads, so the dock finds its desktop caps on first
            // build.
            UiCompositions.Register<IDockViewCompositionHost, IDockViewComposition>(
                UiPlatform.DesktopClient, h => new DockComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// On desktop only the top bar is mounted, which matches TopBar = true in the caps.
        /// </summary>
        public void Mount() { v.MountTopBar(); }
        public void DecorateFab(VisualElement fab) { v.DecorateTagFab(fab); }
        /// <summary>
        /// The label goes straight into the button itself; the wrap that is passed in is never
        /// used.
        /// </summary>
        public void PlaceFabLabel(VisualElement wrap, VisualElement fab, Label label) { fab.Add(label); }
        /// <summary>
        /// Lit tabs are rendered instead of a morph, which matches MorphActiveTab = false in the
        /// caps.
        /// </summary>
        public void RenderActiveTab() { v.RenderLitTabs(); }
    }
}
