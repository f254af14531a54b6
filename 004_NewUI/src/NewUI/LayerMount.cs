/*
 * Moves a view's elements into a layer hosted by a shared LayerService, and back again. LayerMount
 * pushes a request whose Build factory moves every child of the view's document root into a
 * full-screen wrapper that copies the root's classes and style sheets. Unmount moves the children
 * back and pops the entry. LayerServiceHost lazily creates one persistent document that holds the
 * service and switches sheet panels as entries open and close.
 */
using System;
using UnityEngine.UIElements;
using UR.UI.Foundation;
namespace NewUI
{
    // one layer of a view's stack, hosted on the shared layer service
    public sealed class LayerMount : IPopupPresenter
    {
        readonly UIDocument document;
        readonly string key;
        readonly LayerBand band;
        readonly Action onCancel;
        /// <summary>
        /// The wrapper is created once and reused by each Build.
        /// </summary>
        VisualElement wrap;
        LayerService service;

        public LayerEntry Entry { get; private set; }
        /// <summary>
        /// An entry closed by the service counts as unmounted, so the next Mount pushes a new one.
        /// </summary>
        public bool Mounted => Entry != null && Entry.IsOpen;

        public LayerMount(UIDocument document, string key, LayerBand band, Action onCancel)
        {
            this.document = document;
            this.key = key;
            this.band = band;
            this.onCancel = onCancel;
        }

        // openedFrom = service.Top
        public bool Mount()
        {
            // Calling Mount while already open has no effect and still returns true.
            if (Mounted) { return true; }
            LayerService s = LayerServiceHost.Ensure(document);
            // Returns false and pushes nothing when the service is off or unavailable, or the
            // document has no root.
            if (s == null || document == null || document.rootVisualElement == null) { return false; }
            service = s;
            // OpenedFrom records whichever entry was on top at push time.
            Entry = s.Push(new LayerRequest
            {
                Key = key,
                Band = band,
                OpenedFrom = s.Top,
                Presenter = this,
                Factory = Build
            });
            return true;
        }

        // hands every child back to the document root
        public void Unmount()
        {
            VisualElement root = document != null ? document.rootVisualElement : null;
            if (wrap != null && root != null)
            {
                // Always taking index 0 keeps the order: a wrap holding [A, B, C] gives A, B, C
                // back to the root.
                while (wrap.childCount > 0) { root.Add(wrap[0]); }
            }
            wrap?.RemoveFromHierarchy();

            // The entry is popped only if it is still open, but it is cleared either way so the
            // next Mount starts fresh.
            if (Entry != null && Entry.IsOpen) { service?.Pop(Entry); }
            Entry = null;
        }

        /// <summary>
        /// Class and sheet copies are redone on each build so the layer picks up the root's current
        /// styling. The children are then moved by repeatedly taking index 0, which keeps their
        /// order and leaves the root empty while the layer is up.
        /// </summary>
        VisualElement Build(LayerEntry entry)
        {
            VisualElement top = document.rootVisualElement;
            if (wrap == null)
            {
                wrap = new VisualElement { name = key + "-layer", pickingMode = PickingMode.Ignore };
                wrap.style.position = Position.Absolute;
                wrap.style.left = 0; wrap.style.top = 0;
                wrap.style.right = 0; wrap.style.bottom = 0;
            }

            wrap.ClearClassList();
            foreach (string cls in top.GetClasses()) { wrap.AddToClassList(cls); }

            for (int i = 0; i < top.styleSheets.count; i++)
            {
                if (!wrap.styleSheets.Contains(top.styleSheets[i]))
                {
                    wrap.styleSheets.Add(top.styleSheets[i]);
                }
            }

            // reparent by move, never clone
            while (top.childCount > 0) { wrap.Add(top[0]); }
            return wrap;
        }

        /// <summary>
        /// Answers are ignored; only cancels are forwarded to the owner's callback.
        /// </summary>
        public void OnAnswer(LayerEntry entry, object answer) { }

        public void OnCancel(LayerEntry entry) { onCancel?.Invoke(); }
    }

    // process scoped home of the service, hosted in its own document
    // sharing the source document's panel settings and style sheets
    public static class LayerServiceHost
    {
        const float HostOrder = 2899f;

        static UnityEngine.GameObject host;
        static UIDocument doc;
        static LayerService service;
        /// <summary>
        /// Set by the first non-null join while entries are open, and handed by ref to
        /// LeaveSheetPanel once none remain.
        /// </summary>
        static UnityEngine.UIElements.PanelSettings panelBeforeHost;

        // null while the switch is off
        public static LayerService Service => LayerServiceSwitch.Enabled ? service : null;

        // idempotent, null when off or the source has no live panel
        public static LayerService Ensure(UIDocument source)
        {
            if (!LayerServiceSwitch.Enabled) { return null; }
            // The existing service is reused only while the host root is still attached to a
            // panel; otherwise the host is rebuilt.
            if (service != null && doc != null && doc.rootVisualElement != null && doc.rootVisualElement.panel != null)
            {
                return service;
            }

            if (source == null || source.panelSettings == null) { return null; }
            if (host == null)
            {
                host = new UnityEngine.GameObject("LayerServiceHost");
                // The host object survives scene loads.
                UnityEngine.Object.DontDestroyOnLoad(host);
                doc = host.AddComponent<UIDocument>();
            }

            // Panel settings come from whichever source triggered the latest rebuild.
            doc.panelSettings = source.panelSettings;
            doc.sortingOrder = HostOrder;
            VisualElement root = doc.rootVisualElement;
            if (root == null) { return null; }

            // A rebuild empties the host root and creates a new service; sheets from the source
            // are added, and duplicates are skipped.
            root.Clear();
            root.pickingMode = PickingMode.Ignore;
            if (source.rootVisualElement != null)
            {
                for (int i = 0; i < source.rootVisualElement.styleSheets.count; i++)
                {
                    if (!root.styleSheets.Contains(source.rootVisualElement.styleSheets[i]))
                    {
                        root.styleSheets.Add(source.rootVisualElement.styleSheets[i]);
                    }
                }
            }

            service = new LayerService(root);
            // After each service change, the host document joins the open sheet panel while any
            // entry exists and leaves it when none remain.
            service.Changed += FollowSheetPanel;
            return service;
        }

        static void FollowSheetPanel()
        {
            if (doc == null || service == null) { return; }
            if (service.Entries.Count > 0)
            {
                UnityEngine.UIElements.PanelSettings joined = UITK.JoinOpenSheetPanel(doc);
                if (joined != null && panelBeforeHost == null) { panelBeforeHost = joined; }
            }
            else
            {
                UITK.LeaveSheetPanel(doc, ref panelBeforeHost);
            }
        }

        // true when the top layer was non modal and has now closed
        public static bool TryCancelTop()
        {
            LayerService s = Service;
            // Returns false when the service is off.
            return s != null && s.CancelTop();
        }
    }
}
