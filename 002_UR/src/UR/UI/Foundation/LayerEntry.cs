using System;
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    /// <summary>
    /// A pending layer request. Create, configure, then hand it to
    /// <see cref="LayerService.Push"/> or <see cref="LayerService.Open"/>.
    /// </summary>
    public sealed class LayerRequest
    {
        /// <summary>
        /// Used only as the entry's Key and in ToString; the service never looks up or deduplicates
        /// by it, so two open entries may share a key.
        /// </summary>
        public string Key;
        public object State;
        public LayerBand Band = LayerBand.Modal;
        /// <summary>
        /// Only an open entry raises the band: a closed or null OpenedFrom leaves Band as
        /// requested.
        /// </summary>
        public LayerEntry OpenedFrom;
        public IPopupPresenter Presenter;
        /// <summary>
        /// Called on every mount, including each Rebuild, so it must build a fresh element each
        /// time; null yields an entry with only its scrim.
        /// </summary>
        public Func<LayerEntry, VisualElement> Factory;
    }

    /// <summary>
    /// A mounted layer. The service hands these out; don't build your
    /// own. Root is the entry container; it holds the click Scrim and the
    /// Content that <see cref="LayerRequest.Factory"/> made.
    /// </summary>
    public sealed class LayerEntry
    {
        /// <summary>
        /// Assigned from a counter starting at 1 and never reused within one service, so 0 never
        /// names an entry.
        /// </summary>
        public int Id { get; internal set; }
        public string Key { get; internal set; }
        public object State { get; set; }
        public LayerBand Band { get; internal set; }
        public LayerEntry OpenedFrom { get; internal set; }
        public IPopupPresenter Presenter { get; internal set; }
        public Func<LayerEntry, VisualElement> Factory { get; internal set; }
        public VisualElement Root { get; internal set; }
        public VisualElement Scrim { get; internal set; }
        public VisualElement Content { get; internal set; }
        /// <summary>
        /// Cleared by Pop; Answer and ResolveBand ignore an entry once this is false.
        /// </summary>
        public bool IsOpen { get; internal set; }

        public override string ToString() => $"{Key}#{Id}@{Band}";
    }
}
