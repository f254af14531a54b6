// Stand-in for the engine's UI Toolkit experimental animations: element.experimental.animation value
// animations (run each frame by the element's scheduler, so only while attached to a panel) and Easing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements.Experimental
{
    public partial interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged);
        ValueAnimation<Color> Start(Color from, Color to, int durationMs, Action<VisualElement, Color> onValueChanged);
        ValueAnimation<Vector3> Start(Vector3 from, Vector3 to, int durationMs, Action<VisualElement, Vector3> onValueChanged);
        ValueAnimation<Vector2> Start(Vector2 from, Vector2 to, int durationMs, Action<VisualElement, Vector2> onValueChanged);
        ValueAnimation<Quaternion> Start(Quaternion from, Quaternion to, int durationMs, Action<VisualElement, Quaternion> onValueChanged);
        ValueAnimation<float> Start(Func<VisualElement, float> fromValueGetter, float to, int durationMs, Action<VisualElement, float> onValueChanged);
        ValueAnimation<Vector3> Position(Vector3 positionTo, int durationMs);
        ValueAnimation<Quaternion> Rotation(Quaternion rotationTo, int durationMs);
        ValueAnimation<float> Scale(float scaleTo, int duration);
        ValueAnimation<Vector2> Size(Vector2 sizeTo, int durationMs);
        ValueAnimation<Vector2> TopLeft(Vector2 topLeft, int durationMs);
    }

    internal sealed partial class TransitionAnimations : ITransitionAnimations
    {
        readonly VisualElement e;
        internal TransitionAnimations(VisualElement e) { this.e = e; }
        ValueAnimation<T> Run<T>(T from, T to, int ms, Action<VisualElement, T> cb, Func<T, T, float, T> lerp)
        {
            var a = ValueAnimation<T>.Create(e, lerp);
            a.from = from; a.to = to; a.durationMs = ms; a.valueUpdated = cb;
            a.Start();
            return a;
        }
        public ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> cb) => Run(from, to, durationMs, cb, Mathf.LerpUnclamped);
        public ValueAnimation<Color> Start(Color from, Color to, int durationMs, Action<VisualElement, Color> cb) => Run(from, to, durationMs, cb, Color.LerpUnclamped);
        public ValueAnimation<Vector3> Start(Vector3 from, Vector3 to, int durationMs, Action<VisualElement, Vector3> cb) => Run(from, to, durationMs, cb, Vector3.LerpUnclamped);
        public ValueAnimation<Vector2> Start(Vector2 from, Vector2 to, int durationMs, Action<VisualElement, Vector2> cb) => Run(from, to, durationMs, cb, Vector2.LerpUnclamped);
        public ValueAnimation<Quaternion> Start(Quaternion from, Quaternion to, int durationMs, Action<VisualElement, Quaternion> cb) => Run(from, to, durationMs, cb, Quaternion.SlerpUnclamped);
        public ValueAnimation<float> Start(Func<VisualElement, float> fromValueGetter, float to, int durationMs, Action<VisualElement, float> cb)
        {
            var a = Run(fromValueGetter(e), to, durationMs, cb, Mathf.LerpUnclamped);
            a.initialValue = fromValueGetter;
            return a;
        }
        public ValueAnimation<Vector3> Position(Vector3 to, int ms) => Run(e.transform.position, to, ms, (x, v) => x.transform.position = v, Vector3.LerpUnclamped);
        public ValueAnimation<Quaternion> Rotation(Quaternion to, int ms) => Run(e.transform.rotation, to, ms, (x, v) => x.transform.rotation = v, Quaternion.SlerpUnclamped);
        public ValueAnimation<float> Scale(float to, int ms) => Run(e.transform.scale.x, to, ms, (x, v) => x.transform.scale = new Vector3(v, v, v), Mathf.LerpUnclamped);
        public ValueAnimation<Vector2> Size(Vector2 to, int ms) => Run(e.layout.size, to, ms, (x, v) => { x.style.width = v.x; x.style.height = v.y; }, Vector2.LerpUnclamped);
        public ValueAnimation<Vector2> TopLeft(Vector2 to, int ms) => Run(e.layout.position, to, ms, (x, v) => { x.style.left = v.x; x.style.top = v.y; }, Vector2.LerpUnclamped);
    }

    /// <summary>Interpolates from..to over durationMs (unscaled time), calling valueUpdated each frame, then
    /// onAnimationCompleted once.</summary>
    public sealed partial class ValueAnimation<T>
    {
        IVisualElementScheduledItem item;
        long startMs;
        public VisualElement element { get; private set; }
        public int durationMs { get; set; } = 400;
        public Func<float, float> easingCurve { get; set; } = Easing.OutQuad;
        public bool isRunning { get; private set; }
        public Action onAnimationCompleted { get; set; }
        /// <summary>
        /// In this stub, autoRecycle is stored but nothing reads it, so a finished animation is
        /// never returned to a pool. In Unity, when this is true, a completed animation goes back
        /// to the instance pool.
        /// </summary>
        public bool autoRecycle { get; set; } = true;
        public bool recycled { get; private set; }
        public Action<VisualElement, T> valueUpdated { get; set; }
        public Func<VisualElement, T> initialValue { get; set; }
        public Func<T, T, float, T> interpolator { get; set; }
        public T from { get; set; }
        public T to { get; set; }

        public static ValueAnimation<T> Create(VisualElement e, Func<T, T, float, T> interpolator)
            => new ValueAnimation<T> { element = e, interpolator = interpolator };

        public void Start()
        {
            if (initialValue != null) from = initialValue(element);
            startMs = UIToolkitLoop.NowMs;
            isRunning = true;
            item?.Pause();
            item = element.schedule.Execute(Update).Every(0);
        }
        void Update(TimerState ts)
        {
            if (!isRunning) { item?.Pause(); return; }
            float t = durationMs <= 0 ? 1f : Mathf.Clamp01((ts.now - startMs) / (float)durationMs);
            float k = easingCurve != null ? easingCurve(t) : t;
            try { valueUpdated?.Invoke(element, interpolator != null ? interpolator(from, to, k) : to); }
            catch (Exception ex) { Debug.LogException(ex); }
            if (t >= 1f) { isRunning = false; item.Pause(); onAnimationCompleted?.Invoke(); }
        }
        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false;
            item?.Pause();
            onAnimationCompleted?.Invoke();
        }
        /// <summary>
        /// Recycle in this stub only sets recycled and calls Stop. Unity's Recycle returns the
        /// animation object to its instance pool.
        /// </summary>
        public void Recycle() { recycled = true; Stop(); }
        public ValueAnimation<T> Ease(Func<float, float> easing) { easingCurve = easing; return this; }
        public ValueAnimation<T> OnCompleted(Action callback) { onAnimationCompleted = callback; return this; }
        public ValueAnimation<T> KeepAlive() { autoRecycle = false; return this; }
        public ValueAnimation<T> Interpolator(Func<T, T, float, T> i) { interpolator = i; return this; }
    }

    public static partial class Easing
    {
        const float HalfPi = Mathf.PI / 2;
        public static float Step(float t) => t < 0.5f ? 0 : 1;
        public static float Linear(float t) => t;
        public static float InSine(float t) => Mathf.Sin(HalfPi * (t - 1)) + 1;
        public static float OutSine(float t) => Mathf.Sin(t * HalfPi);
        public static float InOutSine(float t) => (Mathf.Sin(Mathf.PI * (t - 0.5f)) + 1) * 0.5f;
        public static float InQuad(float t) => t * t;
        public static float OutQuad(float t) => t * (2 - t);
        public static float InOutQuad(float t) { t *= 2f; return t < 1 ? t * t * 0.5f : -0.5f * ((t - 1) * (t - 3) - 1); }
        public static float InCubic(float t) => t * t * t;
        public static float OutCubic(float t) => InCubic(t - 1f) + 1f;
        public static float InOutCubic(float t) { t *= 2f; return t < 1 ? 0.5f * InCubic(t) : 0.5f * (InCubic(t - 2) + 2); }
        public static float InPower(float t, int power) => Mathf.Pow(t, power);
        public static float OutPower(float t, int power) { int s = power % 2 == 0 ? -1 : 1; return s * (Mathf.Pow(t - 1, power) + s); }
        public static float InOutPower(float t, int power) { t *= 2; if (t < 1) return InPower(t, power) * 0.5f; int s = power % 2 == 0 ? -1 : 1; return s * 0.5f * (Mathf.Pow(t - 2, power) + s * 2); }
        public static float InBounce(float t) => 1 - OutBounce(1 - t);
        public static float OutBounce(float t)
        {
            if (t < 1 / 2.75f) return 7.5625f * t * t;
            if (t < 2 / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
        }
        public static float InOutBounce(float t) => t < 0.5f ? InBounce(t * 2) * 0.5f : OutBounce(t * 2 - 1) * 0.5f + 0.5f;
        public static float InElastic(float t) => t == 0 ? 0 : t == 1 ? 1 : -Mathf.Pow(2, 10 * (t - 1)) * Mathf.Sin((t - 1.075f) * 2 * Mathf.PI / 0.3f);
        public static float OutElastic(float t) => t == 0 ? 0 : t == 1 ? 1 : Mathf.Pow(2, -10 * t) * Mathf.Sin((t - 0.075f) * 2 * Mathf.PI / 0.3f) + 1;
        public static float InOutElastic(float t) => t < 0.5f ? InElastic(t * 2) * 0.5f : OutElastic(t * 2 - 1) * 0.5f + 0.5f;
        public static float InBack(float t) => InBack(t, 1.70158f);
        public static float InBack(float t, float s) => t * t * ((s + 1) * t - s);
        public static float OutBack(float t) => OutBack(t, 1.70158f);
        public static float OutBack(float t, float s) => 1 - InBack(1 - t, s);
        public static float InOutBack(float t) => InOutBack(t, 1.70158f);
        public static float InOutBack(float t, float s) => t < 0.5f ? InBack(t * 2, s) * 0.5f : OutBack(t * 2 - 1, s) * 0.5f + 0.5f;
        public static float InCirc(float t) => -(Mathf.Sqrt(1 - t * t) - 1);
        public static float OutCirc(float t) { t -= 1; return Mathf.Sqrt(1 - t * t); }
        public static float InOutCirc(float t) { t *= 2; if (t < 1) return -0.5f * (Mathf.Sqrt(1 - t * t) - 1); t -= 2; return 0.5f * (Mathf.Sqrt(1 - t * t) + 1); }
    }
}
