using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Edit-mode block reordering. Long-press any of the registered blocks for a beat and every
    /// block gets a reorder handle. Drag that handle and the block lifts out of the flow
    /// (absolutely positioned, following the finger) while the others reflow to make room,
    /// trading places with whatever they cross. Release commits the shuffle; Done turns the
    /// chrome off. The order persists under a caller-chosen prefs key.
    ///
    /// Usage shape: build the blocks in *input* order, register each with Add, wire the blocks into
    /// your existing flex layout, then call ApplySaved once at the end—it restores the saved order
    /// and runs the layout with it. layout must lay blocks out in exactly the order given.
    /// </summary>
    public sealed class BlockReorder
    {
        public const long HoldMs = 2000;

        readonly string prefsKey;
        readonly VisualElement dragLayer, doneHost;
        readonly Action<List<VisualElement>> layout;
        readonly Func<float> doneBottom;

        VisualElement doneBtn;

        readonly List<string> keys = new();
        readonly List<VisualElement> order = new();

        // All zones edited together, one active at a time.
        static BlockReorder active;
        readonly List<BlockReorder> siblings = new();

        // drag
        VisualElement dragged, slot;
        Vector2 grabOffset;
        Vector2 lastPointer;
        int pointerId = -1;
        IVisualElementScheduledItem autoScroll;
        bool swallowClick;
        IVisualElementScheduledItem jiggle;
        VisualElement scrim;

        const float GrowFromMs = 500f;
        const float GrowBy = 0.035f; // growth over the rest of the press, after GrowFromMs
        const float JiggleDeg = 0.35f, JiggleHz = 4.5f;

        public static bool Editing => active != null;

        /// <param name="prefsKey">Unique per reorderable group ("library.grids").</param>
        /// <param name="dragLayer">An absolutely-filling overlay above the profile that the picked-up block is reparented into.</param>
        /// <param name="doneHost">Where the Done button is parked (doesn't clip to the layout). Null hides Done.</param>
        /// <param name="layout">Positions the blocks; receives them in their current order.</param>
        /// <param name="doneBottom">Distance from the bottom so the Done pill can sit on top of the tab bar; null keeps the default.</param>
        public BlockReorder(string prefsKey, VisualElement dragLayer, VisualElement doneHost, Action<List<VisualElement>> layout, Func<float> doneBottom = null)
        {
            // The fixed prefix keeps these saved orders apart from other prefs keys; two groups
            // passing the same key share one saved order.
            this.prefsKey = "BLOCK_ORDER_" + prefsKey;
            this.dragLayer = dragLayer;
            this.doneHost = doneHost;
            this.layout = layout;
            this.doneBottom = doneBottom;
        }

        /// <summary>Groups the zones that are edited together; one long press enters edit mode in all of them.</summary>
        public static void Link(params BlockReorder[] zones)
        {
            // Every pair is linked both ways, so any zone in the group can start or join the
            // shared edit mode. Duplicates and nulls are skipped, so calling Link again with an
            // overlapping set is harmless.
            foreach (var a in zones)
                foreach (var b in zones)
                    if (a != null && b != null && a != b && !a.siblings.Contains(b))
                        a.siblings.Add(b);
        }

        public void Add(string key, VisualElement block)
        {
            // A null block registers no key, which keeps keys, order and registered index-aligned.
            if (block == null) return;
            keys.Add(key);
            order.Add(block);
            Hook(block);
        }

        /// <summary>Restores the saved order and runs the first layout.</summary>
        public void ApplySaved()
        {
            // The saved value is a comma-joined key list written by Save, so keys must not contain
            // commas or they will split into unknown keys.
            var saved = SaveHandler.HasValue(prefsKey) ? SaveHandler.GetValue<string>(prefsKey) : null;
            if (!string.IsNullOrEmpty(saved))
            {
                var wanted = new List<string>(saved.Split(','));
                // This indexes the registration list, not order, because keys line up with
                // registration order.
                var all = registered;
                var sorted = new List<VisualElement>();
                foreach (var k in wanted)
                {
                    var i = keys.IndexOf(k);
                    // Saved keys that no longer exist are dropped. A duplicate key in the saved
                    // list would add the same block twice.
                    if (i >= 0) sorted.Add(all[i]);
                }
                // Blocks added since the save go in at their old design position.
                for (var i = 0; i < all.Count; i++)
                    if (!wanted.Contains(keys[i])) sorted.Insert(Mathf.Min(i, sorted.Count), all[i]);
                order.Clear();
                order.AddRange(sorted);
            }
            Relayout();
        }

        // Records where each visible block sits, re-runs the layout, then lets every block that
        // moved glide from its old spot instead of snapping.
        void Relayout()
        {
            var before = new List<(VisualElement e, Vector2 at)>();
            foreach (var e in order)
            {
                // Hidden, detached or lifted blocks have no meaningful old position to animate
                // from.
                if (e == dragged || e.panel == null || e.resolvedStyle.display == DisplayStyle.None) continue;
                before.Add((e, e.worldBound.position));
            }
            // The layout gets a copy, so it cannot change the order list while this method is
            // still iterating.
            layout(new List<VisualElement>(order));
            foreach (var (e, at) in before)
                FlipFrom(e, at);
            // The lifted block must keep drawing above any FLIP-animated siblings in the drag
            // layer.
            if (dragged != null && dragged.parent == dragLayer) dragged.BringToFront();
        }

        // One-shot: when the element's world position settles somewhere other than where it was,
        // set a compensating translate and let the transition animate it back to zero. The
        // callback is ignored once more than 3 frames have passed.
        static void FlipFrom(VisualElement e, Vector2 oldWorld)
        {
            var frame = Time.frameCount;
            EventCallback<GeometryChangedEvent> cb = null;
            cb = ev =>
            {
                e.UnregisterCallback(cb);
                // A late geometry change, like a resize seconds later, must not play as a reorder
                // glide.
                if (Time.frameCount > frame + 3 || e.parent == null) return;
                var shift = oldWorld - e.parent.LocalToWorld(ev.newRect.position);
                // Moves under half a pixel (0.25 squared) are not worth animating.
                if (shift.sqrMagnitude < 0.25f) return;
                // Without the animation class the offset applies at once; the next tick
                // re-adds it and animates the offset back to zero.
                e.RemoveFromClassList("reorder-anim");
                e.style.translate = new StyleTranslate(new Translate(shift.x, shift.y));
                // If the class were re-added in the same tick, the offset would transition in
                // instead of jumping.
                e.schedule.Execute(() =>
                {
                    e.AddToClassList("reorder-anim");
                    e.style.translate = new StyleTranslate(new Translate(0, 0));
                });
            };
            e.RegisterCallback(cb);
        }

        IEnumerable<VisualElement> AllBlocks()
        {
            foreach (var z in Zone())
                foreach (var b in z.order)
                    yield return b;
        }

        // Everything outside the editing profile steps back. The scrim sits just before the
        // ScrollView in its parent (or at the back of the Done host) and ignores picking.
        void DimRest(bool on)
        {
            if (!on)
            {
                if (scrim == null) return;
                var s = scrim;
                scrim = null;
                s.RemoveFromClassList("on");
                // The element stays until the fade-out has had 200 ms to play.
                s.Once(s.RemoveFromHierarchy, 200);
                return;
            }
            // With no Done host there is nowhere to fall back to, so no scrim is made.
            if (doneHost == null) return;
            scrim = new VisualElement();
            scrim.AddToClassList("reorder-scrim");
            scrim.pickingMode = PickingMode.Ignore;
            var scroll = dragLayer.GetFirstAncestorOfType<ScrollView>();
            if (scroll != null && scroll.parent != null)
                scroll.parent.Insert(scroll.parent.IndexOf(scroll), scrim);
            else
                doneHost.Insert(0, scrim);
            var s2 = scrim;
            // The "on" class is added a tick later so the fade-in transition has a starting state.
            s2.schedule.Execute(() => s2.AddToClassList("on"));
        }

        // The tilt is written on rotate every 16ms, apart from the translate that the FLIP pass animates.
        void StartJiggle()
        {
            StopJiggle();
            var t0 = Time.realtimeSinceStartupAsDouble;
            jiggle = (doneHost ?? dragLayer)?.schedule.Execute(() =>
            {
                var t = (float)(Time.realtimeSinceStartupAsDouble - t0);
                var i = 0;
                foreach (var b in AllBlocks())
                {
                    i++;
                    // The lifted block and the placeholder slot stay level.
                    if (b == dragged || b.ClassListContains("reorder-slot"))
                    {
                        b.style.rotate = StyleKeyword.Null;
                        continue;
                    }
                    // The i * 1.7 phase offset desynchronises neighbours. At 4.5 Hz each block
                    // swings ±0.35° about every 0.22 s.
                    var a = JiggleDeg * Mathf.Sin(t * JiggleHz * Mathf.PI * 2 + i * 1.7f);
                    b.style.rotate = new StyleRotate(new Rotate(new Angle(a, AngleUnit.Degree)));
                }
            }).Every(16);
        }

        void StopJiggle()
        {
            jiggle?.Pause();
            jiggle = null;
            foreach (var b in AllBlocks())
                b.style.rotate = StyleKeyword.Null;
        }

        void Save()
        {
            var sorted = new List<string>();
            foreach (var b in order)
                sorted.Add(keys[IndexOfBlock(b)]);
            SaveHandler.SetValue(prefsKey, string.Join(",", sorted));
        }

        int IndexOfBlock(VisualElement b) => registered.IndexOf(b);
        /// <summary>
        /// This holds every block in registration order. It is kept apart from order, which is
        /// reshuffled and may briefly hold the slot.
        /// </summary>
        readonly List<VisualElement> registered = new();

        void Hook(VisualElement block)
        {
            registered.Add(block);
            IVisualElementScheduledItem timer = null;
            IVisualElementScheduledItem grow = null;
            var start = Vector2.zero;
            ScrollView scroller = null;
            var scrollAt = Vector2.zero;

            void Cancel()
            {
                timer?.Pause();
                timer = null;
                if (grow == null) return;
                grow.Pause();
                grow = null;
                // Restoring the scale here would shrink the block that is already lifted.
                if (dragged == block) return; // mid-drag, BeginDrag has already reset the scale
                block.AddToClassList("reorder-anim");
                block.style.scale = StyleKeyword.Null;
            }

            block.RegisterCallback<PointerDownEvent>(e =>
            {
                Cancel();
                if (!e.isPrimary) return;
                // While editing, only a press on the grip starts a drag. Presses elsewhere fall
                // through to the click swallowing.
                if (active == this || (active != null && siblings.Contains(active)))
                {
                    var t = e.target as VisualElement;
                    if (t == null || !t.ClassListContains("reorder-grip")) return;
                    BeginDrag(block, e.pointerId, e.position);
                    e.StopPropagation();
                    return;
                }
                // Another, unlinked group is editing, so no long press starts here.
                if (active != null) return;
                start = e.position;
                scroller = block.GetFirstAncestorOfType<ScrollView>();
                scrollAt = scroller?.scrollOffset ?? Vector2.zero;
                var pid = e.pointerId;
                var t0 = Time.realtimeSinceStartupAsDouble;
                // Grow without a transition; Cancel re-adds the class.
                block.RemoveFromClassList("reorder-anim");
                grow = block.schedule.Execute(() =>
                {
                    if (scroller != null && (scroller.scrollOffset - scrollAt).sqrMagnitude > 1f) { Cancel(); return; }
                    // Time is normalised over 500–2000 ms, matching HoldMs. The smoothstep eases
                    // the 3.5% growth; at 1250 ms t is 0.5 and the scale is 1.0175.
                    var t = Mathf.Clamp01(((float)((Time.realtimeSinceStartupAsDouble - t0) * 1000) - GrowFromMs) / 1500);
                    block.style.scale = new StyleScale(new Scale(Vector3.one * (1 + GrowBy * (t * t * (3 - 2 * t)))));
                }).Every(16);
                timer = block.Once(() =>
                {
                    grow?.Pause();
                    grow = null;
                    // The block may have been unmounted during the hold.
                    if (block.panel == null) return;
                    // A scroll during the press cancels it.
                    if (scroller != null && (scroller.scrollOffset - scrollAt).sqrMagnitude > 1f) { Cancel(); return; }
                    Enter();
                    // lastPointer is used rather than the press position, since the finger may
                    // have drifted up to 18 px.
                    BeginDrag(block, pid, lastPointer);
                }, HoldMs);
                // The hold timer reads this, so it must be set even if no move arrives.
                lastPointer = e.position;
            }, TrickleDown.TrickleDown);

            block.RegisterCallback<PointerMoveEvent>(e =>
            {
                lastPointer = e.position;
                if (dragged == block && e.pointerId == pointerId)
                {
                    Follow();
                    Retarget();
                    e.StopPropagation();
                    return;
                }
                // Movement of more than 18 px means a scroll or swipe, not a hold.
                if (((Vector2)e.position - start).sqrMagnitude > 18 * 18) Cancel();
            }, TrickleDown.TrickleDown);

            block.RegisterCallback<PointerUpEvent>(e =>
            {
                Cancel();
                if (dragged == block && e.pointerId == pointerId)
                {
                    EndDrag();
                    e.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            // Leave and capture-out fire while dragging because the block moves under the pointer.
            // These must not cancel the drag.
            block.RegisterCallback<PointerLeaveEvent>(_ => { if (dragged != block) Cancel(); });
            block.RegisterCallback<PointerCancelEvent>(_ => { Cancel(); if (dragged == block) EndDrag(); }, TrickleDown.TrickleDown);
            block.RegisterCallback<PointerCaptureOutEvent>(_ => { if (dragged != block) Cancel(); });
            // Swallows the click that ends a drag, and every click while editing.
            block.RegisterCallback<ClickEvent>(e =>
            {
                // The flag is cleared before the click stops, so the drag's trailing click is
                // consumed exactly once.
                if (!swallowClick && !IsEditingHere()) return;
                swallowClick = false;
                e.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
        }

        bool IsEditingHere() => active == this || (active != null && siblings.Contains(active));

        // Long-press on a block enters edit mode in every linked zone at once.
        void Enter()
        {
            // A second long press, for example from a sibling zone whose timer also fires, cannot
            // re-enter.
            if (active != null) return;
            active = this;
            foreach (var z in Zone()) z.ShowChrome(true);
            ShowDone();
            DimRest(true);
            StartJiggle();
        }

        public void Exit()
        {
            if (!IsEditingHere()) return;
            foreach (var z in Zone())
            {
                // Dragging ends first so the slot is swapped back before Save looks up keys.
                z.EndDrag();
                z.swallowClick = false;
                z.ShowChrome(false);
                z.Save();
                // Clear any FLIP offset or press scale left behind.
                foreach (var e in z.order)
                {
                    e.RemoveFromClassList("reorder-anim");
                    e.style.translate = StyleKeyword.Null;
                    e.style.scale = StyleKeyword.Null;
                }
            }
            foreach (var z in Zone())
                if (z.doneBtn != null) { z.doneBtn.RemoveFromHierarchy(); z.doneBtn = null; }
            // Undim every zone's scrim so all of them are cleaned, not just the active one.
            foreach (var z in Zone()) { z.StopJiggle(); z.DimRest(false); }
            // This is cleared last, because IsEditingHere and Zone must still resolve the group
            // above.
            active = null;
        }

        IEnumerable<BlockReorder> Zone()
        {
            yield return this;
            foreach (var s in siblings) yield return s;
        }

        void ShowChrome(bool on)
        {
            foreach (var b in order)
            {
                b.EnableInClassList("reorder-on", on);
                var grip = b.Q<Label>(null, "reorder-grip");
                if (on && grip == null)
                {
                    // The grip is added only once per block. Its "on" class is set next tick so it
                    // animates in.
                    grip = UITK.L("fas reorder-grip", "\uE5DA");
                    b.Add(grip);
                    grip.schedule.Execute(() => grip.AddToClassList("on"));
                }
                else if (!on) grip?.RemoveFromHierarchy();
            }
        }

        void ShowDone()
        {
            var host = doneHost;
            if (host == null) return;
            doneBtn = UITK.IconBtn("primary komik reorder-done", "\uF00C", T._("Done"), Exit);
            var icon = doneBtn.Q<Label>(null, "btn-fa");
            if (icon != null) { icon.RemoveFromClassList("fa"); icon.AddToClassList("fas"); }
            foreach (var l in doneBtn.Query<Label>().ToList())
                if (l != icon) l.AddToClassList("komik");
            doneBtn.AddToClassList("reorder-done--land");
            // This is read once at the moment Done appears, not tracked afterwards.
            if (doneBottom != null) doneBtn.style.bottom = doneBottom();
            host.Add(doneBtn);
            var btn = doneBtn;
            btn.schedule.Execute(() => btn.AddToClassList("on"));
        }

        void BeginDrag(VisualElement block, int pid, Vector2 pointer)
        {
            // Only one drag runs per zone. A detached block or a missing drag layer cannot be
            // lifted.
            if (dragged != null || block.panel == null || dragLayer == null) return;
            var parent = block.parent;
            if (parent == null) return;
            // The rect is captured before reparenting, because the block's own layout is lost once
            // it moves into the drag layer.
            var at = block.worldBound;
            dragged = block;
            pointerId = pid;
            lastPointer = pointer;
            grabOffset = pointer - at.position;
            swallowClick = true;

            slot = new VisualElement();
            slot.AddToClassList("reorder-slot");
            slot.pickingMode = PickingMode.Ignore;
            var rs = block.resolvedStyle;
            // The slot copies the block's size and margins so the flow does not reflow at pickup.
            // flexShrink 0 stops it from collapsing.
            slot.style.width = block.layout.width;
            slot.style.height = block.layout.height;
            slot.style.flexShrink = 0;
            slot.style.marginLeft = rs.marginLeft;
            slot.style.marginRight = rs.marginRight;
            slot.style.marginTop = rs.marginTop;
            slot.style.marginBottom = rs.marginBottom;
            parent.Insert(parent.IndexOf(block), slot);
            // The slot takes the block's place in order, so Retarget and Relayout move the gap
            // rather than the block.
            order[order.IndexOf(block)] = slot;

            dragLayer.Add(block);
            // Lifted at its current world rect; the press scale is dropped.
            block.style.scale = StyleKeyword.Null;
            block.AddToClassList("reorder-anim");
            block.AddToClassList("reorder-lifted");
            block.style.position = Position.Absolute;
            block.style.width = at.width;
            block.style.height = at.height;
            Follow();
            // Capture keeps move and up events on this block even when the finger leaves its
            // bounds.
            PointerCaptureHelper.CapturePointer(block, pid);

            var scroll = dragLayer.GetFirstAncestorOfType<ScrollView>();
            autoScroll = dragLayer.schedule.Execute(() => AutoScroll(scroll)).Every(16);
        }

        void Follow()
        {
            if (dragged == null) return;
            // grabOffset keeps the grabbed point under the finger instead of snapping the block's
            // corner to it.
            var p = dragLayer.WorldToLocal(lastPointer - grabOffset);
            dragged.style.left = p.x;
            dragged.style.top = p.y;
        }

        // The pointer over another block moves the slot to that block's place once it crosses
        // the block's midline: horizontally when the two share a row, vertically otherwise.
        void Retarget()
        {
            if (dragged == null) return;
            var sr = slot.worldBound;
            for (var i = 0; i < order.Count; i++)
            {
                var other = order[i];
                if (other == slot || other.panel == null || other.resolvedStyle.display == DisplayStyle.None) continue;
                var ob = other.worldBound;
                if (!ob.Contains(lastPointer)) continue;
                var from = order.IndexOf(slot);
                // Two blocks are side by side if their vertical extents overlap and their centers
                // differ horizontally by more than 1 px.
                var sideways = sr.yMin < ob.yMax && ob.yMin < sr.yMax && Mathf.Abs(sr.center.x - ob.center.x) > 1;
                // The slot moves only once the pointer passes the target's midline in the
                // direction of travel. This stops blocks swapping back and forth on the boundary.
                var after = sideways ? i > from ? lastPointer.x > ob.center.x : lastPointer.x < ob.center.x : i > from ? lastPointer.y > ob.center.y : lastPointer.y < ob.center.y;
                if (!after) return;
                order.RemoveAt(from);
                order.Insert(i, slot);
                Relayout();
                return;
            }
        }

        void AutoScroll(ScrollView scroll)
        {
            if (dragged == null || scroll == null) return;
            var b = scroll.worldBound;
            const float margin = 70, maxSpeed = 14;
            float dy = 0;
            // Speed ramps linearly inside the 70 px edge band. A pointer 35 px from the top
            // scrolls 7 px per 16 ms tick, and it reaches 14 px at the very edge.
            if (lastPointer.y < b.yMin + margin) dy = -maxSpeed * Mathf.Clamp01((b.yMin + margin - lastPointer.y) / margin);
            else if (lastPointer.y > b.yMax - margin) dy = maxSpeed * Mathf.Clamp01((lastPointer.y - (b.yMax - margin)) / margin);
            if (Mathf.Abs(dy) < 0.01f) return;
            var max = Mathf.Max(0, scroll.verticalScroller.highValue);
            var y = Mathf.Clamp(scroll.scrollOffset.y + dy, 0, max);
            // At either end of the scroll range nothing moves, so the follow and retarget work is
            // skipped.
            if (Mathf.Approximately(y, scroll.scrollOffset.y)) return;
            scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, y);
            Follow();
            // Scrolling moves the content under a still finger, so the slot has to be retargeted
            // too.
            Retarget();
        }

        void EndDrag()
        {
            if (dragged == null) return;
            var block = dragged;
            // This is cleared first so the pointer handlers and a repeated EndDrag call see no
            // active drag.
            dragged = null;
            autoScroll?.Pause();
            autoScroll = null;
            if (PointerCaptureHelper.HasPointerCapture(block, pointerId))
                PointerCaptureHelper.ReleasePointer(block, pointerId);
            pointerId = -1;

            // Where it is drawn now, captured before the reparent moves it.
            var from = block.worldBound.position;

            block.RemoveFromClassList("reorder-lifted");
            block.style.position = StyleKeyword.Null;
            block.style.left = StyleKeyword.Null;
            block.style.top = StyleKeyword.Null;
            block.style.width = StyleKeyword.Null;
            block.style.height = StyleKeyword.Null;
            var parent = slot.parent;
            if (parent != null) parent.Insert(parent.IndexOf(slot), block);
            slot.RemoveFromHierarchy();
            order[order.IndexOf(slot)] = block;
            slot = null;
            Relayout();
            FlipFrom(block, from);
        }
    }
}
