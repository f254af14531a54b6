using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.CollectionScreen;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop composition for the collection screen. The column is shifted
    /// clear of the rail and tagged with the `.col-root--land` class; the bodies
    /// are mounted in the column modal built by the host.
    /// </summary>
    public sealed class CollectionViewComposition : ICollectionViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<ICollectionViewCompositionHost, ICollectionViewComposition>(
                UiPlatform.DesktopClient, h => new CollectionViewComposition(h));
        }

        /// <summary>
        /// Presets are shown in the modal and copy counts in the card corner on desktop; the object
        /// is built once per instance.
        /// </summary>
        public CollectionCapabilities Capabilities { get; } = new CollectionCapabilities
        {
            PresetsInModal = true,
            CopiesInCorner = true,
        };
        private readonly ICollectionViewCompositionHost v;

        public CollectionViewComposition(ICollectionViewCompositionHost view) { v = view; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }

        /// <summary>
        /// The rail width is read at the moment of decoration, so a later change to the rail width
        /// does not move the column.
        /// </summary>
        public void DecorateColumn(VisualElement col)
        {
            // This shifts the column right by the rail width so it does not sit under the rail.
            col.style.marginLeft = UiKit.CurrentRailWidth;
            // Zeroed explicitly so that no bottom margin stays on the column in this layout.
            col.style.marginBottom = 0f;
            col.AddToClassList("col-root--land");
        }

        public void MountBodies(VisualElement col, VisualElement bodies)
        {
            // The bodies are wrapped in the host's modal before being attached, never added to the
            // column directly.
            col.Add(v.BuildColModal(bodies));
        }
        public void SyncTab(string key) { v.SyncColModal(key); }
        /// <summary>
        /// Left empty: on desktop the toolbar is not rearranged.
        /// </summary>
        public void ArrangeSiteToolbar(CollectionSiteToolbar toolbar) { }
        /// <summary>
        /// The table is added to the host element as it is, with no wrapper.
        /// </summary>
        public void MountProTable(VisualElement host, VisualElement table) { host.Add(table); }
    }
}
