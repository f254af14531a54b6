// Stand-in for the DOTween plug-in (DG.Tweening): tweens and sequences run over frames on EngineLoop.Tick.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace DG.Tweening.Core
{
    public abstract partial class ABSSequentiable { }
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    using DG.Tweening.Core;

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc,
        InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce,
        Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
    }
    public enum LoopType { Restart, Yoyo, Incremental }
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public abstract partial class Tween : ABSSequentiable
    {
        public float timeScale = 1f;
        public object id;
        public object target;
        public TweenCallback onComplete, onUpdate, onPlay, onStart, onKill, onPause;
        internal float delay, position, prevLocal = -1f;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal bool playing = true, killed, started, completed, autoKill = true, ignoreTimeScale;
        internal Sequence parent;
        AsyncOperation waiter;

        /// <summary>The length of one loop.</summary>
        internal abstract float Length { get; }
        internal abstract void Render(float local, bool firstStart);

        internal float Total => loops < 0 ? float.PositiveInfinity : Length * loops;

        internal float Eased(float r)
        {
            // The Flash, InFlash, OutFlash and InOutFlash eases run linearly in this stub, unlike
            // DOTween, which gives them their flashing curve.
            if (ease == Ease.Linear || ease >= Ease.Flash) return r;
            var (kind, dir) = TweenEasing.Parse((ease == Ease.Unset ? Ease.OutQuad : ease).ToString());
            return TweenEasing.Apply(kind, dir, r);
        }

        internal static void Call(TweenCallback cb) { try { cb?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); } }

        /// <summary>Moves the tween to `pos` seconds (delay excluded, loops included) and fires its callbacks.</summary>
        internal void Goto(float pos)
        {
            if (killed) return;
            bool first = !started;
            if (first) { started = true; Call(onPlay); Call(onStart); }
            pos = Mathf.Clamp(pos, 0f, Total);
            position = pos;
            float len = Length;
            int loop = len > 0f ? (int)(pos / len) : 0;
            if (loops > 0 && loop >= loops) loop = loops - 1;
            float local = len > 0f ? pos - loop * len : 0f;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) local = len - local;
            Render(local, first);
            Call(onUpdate);
            if (pos >= Total && !completed)
            {
                completed = true; playing = false;
                Call(onComplete);
                if (waiter != null) waiter.Complete();
                if (autoKill && parent == null) Kill(false);
            }
        }

        internal void Update(float dt)
        {
            if (!playing || killed || parent != null) return;
            dt *= timeScale;
            if (delay > 0f) { delay -= dt; if (delay > 0f) return; dt = -delay; delay = 0f; }
            Goto(position + dt);
        }

        internal void Kill(bool complete)
        {
            if (killed) return;
            if (complete && !completed) Goto(Total);
            if (killed) return;
            killed = true; playing = false;
            DOTween.Remove(this);
            Call(onKill);
            waiter?.Complete();
        }

        internal YieldInstruction Waiter()
        {
            if (waiter == null) { waiter = new AsyncOperation(); if (killed || completed) waiter.Complete(); }
            return waiter;
        }
    }

    /// <summary>A tween between two values read and written through closures (as Vector4).</summary>
    public partial class Tweener : Tween
    {
        internal float duration;
        internal Func<Vector4> get;
        internal Action<Vector4> set;
        internal Vector4 from, to;
        internal bool isFrom, isRelative;
        internal Func<float, Vector4> custom;
        internal Action startup;

        internal override float Length => duration;
        internal override void Render(float local, bool firstStart)
        {
            if (firstStart) startup?.Invoke();
            if (firstStart && custom == null)
            {
                var now = get();
                if (isRelative) to += now;
                if (isFrom) { from = to; to = now; } else from = now;
            }
            float r = duration > 0f ? local / duration : 1f;
            try { set(custom != null ? custom(r) : from + (to - from) * Eased(r)); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public partial class Sequence : Tween
    {
        internal readonly List<(float at, Tween tween)> items = new List<(float, Tween)>();
        internal readonly List<(float at, TweenCallback cb)> callbacks = new List<(float, TweenCallback)>();
        internal float lastStart, length;
        float prev = -1f;
        int lastLoop;

        internal override float Length => length;
        internal override void Render(float local, bool firstStart)
        {
            if (local < prev) prev = -1f;
            foreach (var (at, t) in items.ToArray())
                if (local >= at && (prev < at + t.Total || !t.completed)) t.Goto(local - at);
            foreach (var (at, cb) in callbacks.ToArray())
                if (at <= local && at > prev) Call(cb);
            prev = local;
            if (local >= length && loops != 1) prev = -1f;
        }

        internal void Add(float at, Tween t)
        {
            if (t == null) return;
            DOTween.Remove(t);
            t.parent = this;
            lastStart = at;
            at += t.delay; t.delay = 0f;
            items.Add((at, t));
            length = Mathf.Max(length, at + (float.IsInfinity(t.Total) ? 0f : t.Total));
        }
    }

    public static partial class DOTween
    {
        static readonly List<Tween> active = new List<Tween>();
        static bool hooked;
        public static Ease defaultEaseType = Ease.OutQuad;

        internal static T Start<T>(T t) where T : Tween
        {
            if (!hooked) { hooked = true; EngineLoop.Tick += Update; }
            t.ease = defaultEaseType;
            active.Add(t);
            return t;
        }
        internal static void Remove(Tween t) => active.Remove(t);

        static void Update()
        {
            foreach (var t in active.ToArray())
                t.Update(t.ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        internal static Tweener Make(Func<Vector4> get, Action<Vector4> set, Vector4 to, float duration)
            => Start(new Tweener { get = get, set = set, to = to, duration = duration });

        public static Sequence Sequence() => Start(new Sequence());
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => Make(() => new Vector4(getter(), 0, 0, 0), v => setter(v.x), new Vector4(endValue, 0, 0, 0), duration);

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in active.ToArray())
                if (Equals(t.target, targetOrId) || Equals(t.id, targetOrId)) { t.Kill(complete); n++; }
            return n;
        }
        public static int KillAll(bool complete = false)
        {
            var list = active.ToArray();
            foreach (var t in list) t.Kill(complete);
            return list.Length;
        }
    }

    public static partial class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loopType = loopType; return t.SetLoops(loops); }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.ignoreTimeScale = isIndependentUpdate; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tweener { t.isRelative = isRelative; return t; }
        public static T From<T>(this T t) where T : Tweener { t.isFrom = true; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { t.onPlay = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }

        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.length, t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(s.lastStart, t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.length += interval; return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.callbacks.Add((s.length, callback)); return s; }
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { s.callbacks.Add((atPosition, callback)); s.length = Mathf.Max(s.length, atPosition); return s; }
    }

    public static partial class TweenExtensions
    {
        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && !t.killed && !t.playing && !t.completed) { t.playing = true; Tween.Call(t.onPlay); }
            return t;
        }
        public static T Pause<T>(this T t) where T : Tween { if (t != null && t.playing) { t.playing = false; Tween.Call(t.onPause); } return t; }
        public static void Kill(this Tween t, bool complete = false) => t?.Kill(complete);
        public static void Complete(this Tween t) { if (t != null && !t.killed) t.Goto(t.Total); }
        public static bool IsActive(this Tween t) => t != null && !t.killed;
        public static bool IsPlaying(this Tween t) => t != null && !t.killed && t.playing && !t.completed;
        public static bool IsComplete(this Tween t) => t != null && t.completed;
        public static float Duration(this Tween t, bool includeLoops = true) => t == null ? 0f : includeLoops ? t.Total : t.Length;
        public static YieldInstruction WaitForCompletion(this Tween t) => t == null ? null : t.Waiter();
    }

    /// <summary>The DO* shortcuts the game uses.</summary>
    public static partial class ShortcutExtensions
    {
        static Vector4 V(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => DOTween.Make(() => V(target.localScale), v => { if (target != null) target.localScale = v; }, V(endValue), duration).SetTarget(target);
        public static Tweener DOScale(this Transform target, float endValue, float duration) => target.DOScale(Vector3.one * endValue, duration);
        /// <summary>
        /// The snapping argument is ignored in this stub, unlike DOTween, which rounds the tweened
        /// position to whole numbers when it is true.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.Make(() => V(target.position), v => { if (target != null) target.position = v; }, V(endValue), duration).SetTarget(target);
        /// <summary>
        /// The snapping argument is ignored here too, unlike DOTween, which rounds the tweened
        /// local position to whole numbers when it is true.
        /// </summary>
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.Make(() => V(target.localPosition), v => { if (target != null) target.localPosition = v; }, V(endValue), duration).SetTarget(target);

        /// <summary>Shakes the scale around its start value and comes back to it.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 start = Vector3.zero;
            var t = DOTween.Make(null, v => { if (target != null) target.localScale = v; }, V(punch), duration).SetTarget(target);
            t.startup = () => start = target.localScale;
            t.custom = r => V(start + punch * TweenEasing.Punch(r, vibrato, elasticity));
            return t;
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            var t = DOTween.Make(() => new Vector4(target.anchoredPosition.y, 0, 0, 0),
                v => { if (target != null) { var p = target.anchoredPosition; p.y = snapping ? Mathf.Round(v.x) : v.x; target.anchoredPosition = p; } },
                new Vector4(endValue, 0, 0, 0), duration);
            return t.SetTarget(target);
        }
    }
}
