using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    /// <summary>
    /// Single owner of "which layers are open". Implements
    /// <see cref="IPopupService"/> and ILayerService.
    /// </summary>
    public sealed class LayerService : ILayerService, IPopupService
    {
        /// <summary>Class added to the app root that holds the bands.</summary>
        public const string RootClass = "layer-root";
        public const string BandClass = "layer-band";
        public const string EntryClass = "layer-entry";
        public const string ScrimClass = "layer-scrim";

        /// <summary>
        /// Bands are indexed by the enum's numeric value, so LayerBand values must run 0..n-1 with
        /// no gaps or explicit jumps.
        /// </summary>
        private static readonly int BandCount = Enum.GetValues(typeof(LayerBand)).Length;

        // Fires on every structural change (push, pop, rebuild).
        public event Action Changed;

        private readonly VisualElement appRoot;
        private readonly Action<VisualElement> releasePointerCaptures;

        // One per band, added in enum order at construction so band stacking
        // follows the enum order of the root's children.
        private readonly VisualElement[] bands = new VisualElement[BandCount];

        private readonly List<LayerEntry> entries = new List<LayerEntry>();
        private int nextId = 1;

        /// <param name="appRoot">
        /// The root the service populates with one element per band.
        /// </param>
        /// <param name="releasePointerCaptures">Hook that releases pointer captures
        /// before a push; defaults to releasing every captured pointer on the
        /// root's panel.</param>
        public LayerService(VisualElement appRoot, Action<VisualElement> releasePointerCaptures = null)
        {
            // The default capture release reads this root's panel, so null is rejected here rather
            // than failing on the first push.
            this.appRoot = appRoot ?? throw new ArgumentNullException(nameof(appRoot));
            this.releasePointerCaptures = releasePointerCaptures ?? ReleaseAllPointerCaptures;

            appRoot.AddToClassList(RootClass);
            // Later bands are added later, so they draw above earlier ones and get first pick of
            // pointer events.
            for (var i = 0; i < BandCount; i++)
            {
                var band = (LayerBand)i;
                var el = new VisualElement
                {
                    name = "band-" + BandName(band),
                    // The band itself never takes pointer events.
                    pickingMode = PickingMode.Ignore,
                };
                el.AddToClassList(BandClass);
                el.AddToClassList("layer-band--" + BandName(band));
                bands[i] = el;
                appRoot.Add(el);
            }
        }

        public VisualElement AppRoot => appRoot;

        /// <summary>
        /// Throws for a value outside the enum range.
        /// </summary>
        public VisualElement GetBand(LayerBand band) => bands[(int)band];

        public IReadOnlyList<LayerEntry> Entries => entries;
        public LayerEntry Top => entries.Count > 0 ? entries[entries.Count - 1] : null;

        public static string BandName(LayerBand band) => band.ToString().ToLowerInvariant();

        /// <summary>
        /// A request can't open *below* the open entry it was opened from.
        /// </summary>
        public static LayerBand ResolveBand(LayerBand requested, LayerEntry openedFrom)
            => openedFrom != null && openedFrom.IsOpen && openedFrom.Band > requested
                ? openedFrom.Band
                : requested;

        /// <summary>
        /// Mounts a new entry in its resolved band. <c>Entries</c> stays ordered
        /// by band; equal bands keep push order.
        /// </summary>
        public LayerEntry Push(LayerRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Release pointer capture before the tree changes.
            releasePointerCaptures(appRoot);

            // Pointer captures are released before anything is built, so a factory that captures a
            // pointer keeps that capture.
            var entry = new LayerEntry
            {
                Id = nextId++,
                Key = request.Key,
                State = request.State,
                Band = ResolveBand(request.Band, request.OpenedFrom),
                OpenedFrom = request.OpenedFrom,
                Presenter = request.Presenter,
                Factory = request.Factory,
                IsOpen = true,
            };

            // Mount runs before the entry joins Entries, so the factory sees an entry that Top and
            // Entries do not yet list.
            Mount(entry);

            // Insert before the first strictly-higher band so bands stay
            // ascending bottom→top. Equal bands stack in push order.
            var slot = entries.Count;
            while (slot > 0 && entries[slot - 1].Band > entry.Band) slot--;
            entries.Insert(slot, entry);

            // Appending to the band element matches Entries order within a band, since equal bands
            // are always inserted after their peers.
            bands[(int)entry.Band].Add(entry.Root);
            Changed?.Invoke();
            return entry;
        }

        /// <summary>Removes and unmounts an entry. False if it wasn't open here.</summary>
        public bool Pop(LayerEntry entry)
        {
            // List.Remove compares references, so a second Pop of the same entry returns false and
            // fires no Changed.
            if (entry == null || !entries.Remove(entry)) return false;
            entry.IsOpen = false;
            entry.Root?.RemoveFromHierarchy();
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The hardware-back route: hands the top entry to its presenter's
        /// OnCancel. False = nothing open.
        /// </summary>
        public bool CancelTop()
        {
            var top = Top;
            if (top == null) return false;
            // The entry stays open; closing is left to the presenter, and with no presenter back
            // is swallowed yet still reports true.
            top.Presenter?.OnCancel(top);
            return true;
        }

        // Unmounts every entry and mounts it again from the given factory (or
        // its current Factory). States survive; entries are untouched.
        public void Rebuild(Func<LayerEntry, VisualElement> factory = null)
        {
            // All roots leave first so the re-add below rebuilds each band in Entries order.
            foreach (var e in entries) e.Root?.RemoveFromHierarchy();
            foreach (var e in entries)
            {
                // A supplied factory replaces every entry's Factory for good, so later rebuilds
                // without one reuse it.
                if (factory != null) e.Factory = factory;
                Mount(e);
                bands[(int)e.Band].Add(e.Root);
            }
            Changed?.Invoke();
        }

        // ---- IPopupService ----

        public LayerEntry Open(LayerRequest request) => Push(request);

        public void Answer(LayerEntry entry, object answer)
        {
            if (entry == null || !entry.IsOpen) return;
            // Does not close the entry; the presenter decides whether to call Close.
            entry.Presenter?.OnAnswer(entry, answer);
        }

        public void Close(LayerEntry entry)
        {
            Pop(entry);
        }

        private static void Mount(LayerEntry e)
        {
            // Root holds the click scrim and the content.
            var root = new VisualElement
            {
                name = "layer-entry-" + e.Id,
                pickingMode = PickingMode.Ignore,
            };
            root.AddToClassList(EntryClass);

            // Position picking lets the scrim catch clicks over everything below while the entry
            // root and band stay transparent to them.
            var scrim = new VisualElement
            {
                name = "layer-scrim-" + e.Id,
                pickingMode = PickingMode.Position,
            };
            scrim.AddToClassList(ScrimClass);
            root.Add(scrim);

            e.Root = root;
            e.Scrim = scrim;
            e.Content = e.Factory?.Invoke(e);
            if (e.Content != null) root.Add(e.Content);
        }

        private static void ReleaseAllPointerCaptures(VisualElement root)
        {
            var panel = root.panel;
            if (panel == null) return;
            // Checks every pointer id up to the platform maximum, so mouse, touch and pen captures
            // all end.
            for (int pid = 0; pid < PointerId.maxPointers; pid++)
            {
                if (PointerCaptureHelper.GetCapturingElement(panel, pid) != null)
                    PointerCaptureHelper.ReleasePointer(panel, pid);
            }
        }
    }
}
