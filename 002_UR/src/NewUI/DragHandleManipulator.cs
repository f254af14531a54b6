using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    // Drag-to-reposition for a floating trigger. The moved element gets a
    // style.translate offset, clamped to its parent and the safe area. A 3px
    // slop keeps taps as clicks. On the first real drag the element goes
    // "free": it gets a max-width of parent width minus its side margin and
    // the .drag-free class. The offset persists for the session (static),
    // per key.
    public class DragHandleManipulator : PointerManipulator
    {
        /// <summary>
        /// Static, so saved positions outlive this manipulator and are shared by every instance
        /// with the same key.
        /// </summary>
        static readonly Dictionary<string, Saved> Session = new();

        struct Saved
        {
            public Vector2 Offset;
            public float SideMargin;
        }

        readonly VisualElement moved;
        readonly string key;
        readonly System.Action<Vector2> apply;
        Vector2 startPointer, startOffset;
        bool dragged, free, compensate;
        float sideMargin;
        Vector2 restBefore;

        // A saved session entry restores offset and free state right away.
        public DragHandleManipulator(VisualElement moved, string key,
            System.Action<Vector2> apply = null)
        {
            this.moved = moved;
            this.key = key;
            // The default writes style.translate, leaving layout untouched so siblings don't
            // reflow while dragging.
            this.apply = apply ?? (o => moved.style.translate =
                new StyleTranslate(new Translate(o.x, o.y)));
            if (Session.TryGetValue(key, out var s))
            {
                // Offset is restored unclamped; the first geometry event clamps it to the current
                // parent.
                Offset = s.Offset;
                sideMargin = s.SideMargin;
                free = true;
                moved.AddToClassList(FreeClass);
            }
            // Re-clamp whenever the element or its parent changes geometry.
            moved.RegisterCallback<GeometryChangedEvent>(_ => OnMovedGeometry());
            // Re-hooks the parent on every attach; re-attaching more than once registers more
            // parent callbacks.
            moved.RegisterCallback<AttachToPanelEvent>(e =>
                moved.parent?.RegisterCallback<GeometryChangedEvent>(_ => Reclamp()));
            // Already attached at construction means no AttachToPanelEvent will come for the
            // current parent.
            if (moved.panel != null)
                moved.parent?.RegisterCallback<GeometryChangedEvent>(_ => Reclamp());
        }

        public const string FreeClass = "drag-free";
        public const string HandleGlyph = "\uF58E";

        public Vector2 Offset { get; private set; }

        int pointerId = -1;

        public static Label CreateHandle(string extraClasses = null)
        {
            var h = new Label(HandleGlyph);
            h.AddToClassList("fa");
            h.AddToClassList("drag-handle");
            if (!string.IsNullOrEmpty(extraClasses))
                foreach (var c in extraClasses.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) h.AddToClassList(c);
            h.pickingMode = PickingMode.Position;
            return h;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerMoveEvent>(OnMove);
            target.RegisterCallback<PointerUpEvent>(OnUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            // Keep clicks on the handle from reaching what lies beneath.
            target.RegisterCallback<ClickEvent>(Swallow);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerMoveEvent>(OnMove);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.UnregisterCallback<ClickEvent>(Swallow);
        }

        static void Swallow(ClickEvent evt) => evt.StopPropagation();

        void OnDown(PointerDownEvent evt)
        {
            // Ignores a second pointer mid-drag and any button but the primary one.
            if (pointerId != -1 || evt.button > 0) return;
            pointerId = evt.pointerId;
            startPointer = evt.position;
            startOffset = Offset;
            dragged = false;
            // Capture keeps moves arriving after the finger leaves the handle; OnMove drops events
            // once capture is lost.
            PointerCaptureHelper.CapturePointer(target, pointerId);
            moved.AddToClassList("drag-active");
            evt.StopPropagation();
        }

        void OnMove(PointerMoveEvent evt)
        {
            if (evt.pointerId != pointerId || !PointerCaptureHelper.HasPointerCapture(target, pointerId)) return;
            var delta = (Vector2)evt.position - startPointer;
            // Compares squared length to skip a root; movement under 3px stays a tap and never
            // frees the element.
            if (!dragged && delta.sqrMagnitude < 3f * 3f) return; // under slop: still a tap
            dragged = true;
            if (!free) GoFree();
            // Offset comes from the press-time base plus the total delta, so clamping at an edge
            // doesn't build up drift.
            Set(startOffset + delta);
            evt.StopPropagation();
        }

        void OnUp(PointerUpEvent evt)
        {
            if (evt.pointerId != pointerId) return;
            // Release fires PointerCaptureOutEvent, which clears pointerId; capture taken by other
            // code lands there too.
            PointerCaptureHelper.ReleasePointer(target, pointerId);
            evt.StopPropagation();
        }

        void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            pointerId = -1;
            moved.RemoveFromClassList("drag-active");
        }

        // Re-applies the max-width while free and clamps the current offset again.
        public void Reclamp()
        {
            if (free) ApplyMaxWidth();
            Set(Offset);
        }

        void GoFree()
        {
            free = true;
            var parent = moved.parent;
            var pw = parent?.layout.width ?? float.NaN;
            // The margin is the parent width left over at the moment of going free; e.g. 400
            // parent, 320 element gives 80.
            sideMargin = float.IsNaN(pw) ? 0f : Mathf.Max(0f, pw - moved.layout.width);
            // Position is recorded before max-width and class change layout, for OnMovedGeometry
            // to measure the shift.
            restBefore = moved.layout.position;
            compensate = true;
            ApplyMaxWidth();
            // Free state stays on the element for the rest of the session.
            moved.AddToClassList(FreeClass);
        }

        void ApplyMaxWidth()
        {
            var parent = moved.parent;
            // An unlaid or zero-width parent would yield a zero max-width, so the style keeps its
            // last value.
            if (parent == null || float.IsNaN(parent.layout.width) || parent.layout.width <= 0f)
                return;
            moved.style.maxWidth = Mathf.Max(0f, parent.layout.width - sideMargin);
        }

        // Going free can shift the element's layout position; subtract that shift
        // from this drag's bases so the handle stays under the finger.
        void OnMovedGeometry()
        {
            if (compensate)
            {
                compensate = false;
                // Taken on the first geometry event after going free; e.g. rest 40 then 10 gives
                // shift 30, so the drag bases move right by 30.
                var shift = restBefore - moved.layout.position;
                startOffset += shift;
                Offset += shift;
            }
            Reclamp();
        }

        void Set(Vector2 offset)
        {
            Offset = Clamp(offset);
            // Only free elements are saved, so a tap or a handle never dragged leaves no session
            // entry.
            if (free)
                Session[key] = new Saved { Offset = Offset, SideMargin = sideMargin };
            apply(Offset);
        }

        Vector2 Clamp(Vector2 o)
        {
            var p = moved.parent;
            if (p == null) return o;
            var r = moved.layout;
            var pr = p.layout;
            // Before layout, sizes are NaN or zero; the offset passes unclamped and Reclamp fixes
            // it later.
            if (float.IsNaN(r.width) || r.width <= 0f || float.IsNaN(pr.width) || pr.width <= 0f) return o;
            UiKit.GetSafeArea(moved, out var topInset, out var botInset);
            var minX = -r.x;
            var maxX = pr.width - r.xMax;
            // Bounds are in parent space less the element's layout position, so offset 0 always
            // means the laid-out spot.
            var minY = topInset - r.y;
            var maxY = pr.height - botInset - r.yMax;
            // A parent too small for the handle: fall back to no offset.
            o.x = maxX < minX ? 0f : Mathf.Clamp(o.x, minX, maxX);
            o.y = maxY < minY ? 0f : Mathf.Clamp(o.y, minY, maxY);
            return o;
        }
    }
}
