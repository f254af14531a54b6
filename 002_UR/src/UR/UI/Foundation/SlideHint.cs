using UnityEngine;
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    /// <summary>Lets only one paused-mode slide hint of the group move at a time.
    /// When a member reaches an edge, the whole group rests for <c>pause</c>
    /// seconds and the turn passes to the next movable member.</summary>
    public sealed class SlideHintGroup
    {
        SlideHint current;
        float restUntil;
        readonly float pause;
        /// <summary>
        /// Members are never removed; a dead member merely stops being Movable and gets skipped.
        /// </summary>
        readonly System.Collections.Generic.List<SlideHint> members = new();

        public SlideHintGroup(float pause) { this.pause = pause; }

        internal void Add(SlideHint h) { members.Add(h); }

        internal bool MayMove(SlideHint h)
        {
            if (Time.unscaledTime < restUntil) return false;
            // The first movable hint that asks while no owner can move takes the turn.
            if (current == null || !current.Movable) current = h;
            return current == h;
        }

        internal void Arrived(SlideHint h)
        {
            restUntil = Time.unscaledTime + pause;
            var at = members.IndexOf(h);
            current = h;
            // Starts one past h and wraps; if no other member can move, h keeps the turn after the
            // pause.
            for (var k = 1; k < members.Count; k++)
            {
                var c = members[(at + k) % members.Count];
                if (c.Movable) { current = c; break; }
            }
        }
    }

    /// <summary>Back-and-forth horizontal sweep of an overflowing ScrollView as a
    /// "drag to see more" hint. Drives scrollOffset, so the user can always take
    /// over: pointer down or wheel marks it used and stops it. Geometry-gated: it
    /// only starts once the row actually overflows.</summary>
    public sealed class SlideHint
    {
        readonly float speed, edgePause;
        readonly ScrollView sv;
        readonly System.Func<bool> used;
        readonly System.Action markUsed;
        readonly SlideHintGroup group;
        IVisualElementScheduledItem tick;
        /// <summary>
        /// Phase 0 and 2 sit at the left edge, 1 at the right; a full period takes 2*max/speed
        /// seconds.
        /// </summary>
        float phase;   // 0..2 sweep phase; depth is a cosine ease at the edges
        float restLeft = 0f;  // standalone pause budget (no group)
        /// <summary>
        /// Only used when edgePause &gt; 0; the cosine mode drives position from phase alone.
        /// </summary>
        int dir = 1;          // ping-pong direction (pause mode only)

        // speed: px/sec. edgePause 0 keeps the cosine sweep; edgePause>0 uses
        // linear travel with a dwell at each end. group serializes several sliders.
        public SlideHint(ScrollView sv, System.Func<bool> used,
                          System.Action markUsed, float speed = 25f,
                          float edgePause = 0f, SlideHintGroup group = null)
        {
            this.sv = sv;
            this.group = group;
            group?.Add(this);
            this.speed = speed;
            this.edgePause = edgePause;
            this.used = used;
            this.markUsed = markUsed;
            // TrickleDown catches the press before children handle it, so any touch inside the row
            // ends the hint.
            sv.RegisterCallback<PointerDownEvent>(
                _ => Kill(), TrickleDown.TrickleDown);
            sv.RegisterCallback<WheelEvent>(
                _ => Kill(), TrickleDown.TrickleDown);
            // Size may not be laid out yet; every geometry change re-tries.
            // Start() self-gates, so repeated calls are cheap.
            sv.RegisterCallback<GeometryChangedEvent>(
                _ => Start(), TrickleDown.NoTrickleDown);
        }

        static bool CanSlide(ScrollView sv) => sv != null
            && sv.horizontalScroller.highValue
               > sv.horizontalScroller.lowValue + 0.5f;

        public void Start()
        {
            if (used() || !CanSlide(sv)) return;
            // Repeat geometry events land here; the existing tick is reused, never stacked.
            if (tick != null) { tick.Resume(); return; }
            tick = sv.schedule.Execute(() =>
            {
                if (used()) { Stop(); return; }
                var max = sv.horizontalScroller.highValue;
                // Content that stops overflowing idles the tick without pausing it, so it resumes
                // once overflow returns.
                if (max <= sv.horizontalScroller.lowValue + 0.5f) return;
                if (edgePause > 0f) { StepPaused(max); return; }
                // Advancing by speed/max keeps average pixel speed near speed whatever the width;
                // e.g. max 200, speed 25 gives 0.125 phase per second.
                phase = Mathf.Repeat(phase + speed / max * Time.unscaledDeltaTime, 2f);
                // Cosine sweep: eases in and out at both edges.
                var x = max * (1f - Mathf.Cos(Mathf.PI * phase)) * 0.5f;
                sv.scrollOffset = new Vector2(x, sv.scrollOffset.y);
            }).Every(16);
        }

        void StepPaused(float max)
        {
            var dt = Time.unscaledDeltaTime;
            if (group != null)
            {
                if (!group.MayMove(this)) return;
            }
            else if (restLeft > 0f)
            {
                restLeft -= dt;
                return;
            }
            // Starts from the live offset, so a layout change or clamp is picked up each step.
            var pos = Mathf.Clamp(sv.scrollOffset.x + dir * speed * dt, 0f, max);
            if (pos <= 0f || pos >= max)
            {
                // Flipping at the edge also means a start at offset 0 flips dir to -1, then heads
                // right after the pause.
                dir = -dir;
                if (group != null) group.Arrived(this);
                else restLeft = edgePause;
            }
            sv.scrollOffset = new Vector2(pos, sv.scrollOffset.y);
        }

        // For the group: started, not used yet, and the ScrollView still overflows.
        internal bool Movable => tick != null && !used() && CanSlide(sv);

        public void Stop() => tick?.Pause();

        void Kill()
        {
            markUsed();
            Stop();
        }
    }
}
