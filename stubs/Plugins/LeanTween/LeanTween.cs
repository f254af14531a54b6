// Stand-in for the LeanTween plug-in: tweens run over frames on EngineLoop.Tick and call their callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

public enum LeanTweenType
{
    notUsed, linear, easeOutQuad, easeInQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic,
    easeInQuart, easeOutQuart, easeInOutQuart, easeInQuint, easeOutQuint, easeInOutQuint, easeInSine, easeOutSine,
    easeInOutSine, easeInExpo, easeOutExpo, easeInOutExpo, easeInCirc, easeOutCirc, easeInOutCirc, easeInBounce,
    easeOutBounce, easeInOutBounce, easeInBack, easeOutBack, easeInOutBack, easeInElastic, easeOutElastic,
    easeInOutElastic, easeSpring, easeShake, punch, once, clamp, pingPong, animationCurve
}

/// <summary>One tween. Built by the LeanTween factory methods; its setters return it for chaining.</summary>
public partial class LTDescr
{
    static int counter;
    public int uniqueId { get; } = ++counter;
    public int id => uniqueId;
    public GameObject gameObject { get; internal set; }
    public Transform trans => gameObject != null ? gameObject.transform : null;
    public float time { get; set; }
    public float delay { get; set; }
    public float passed { get; set; }
    public LeanTweenType tweenType { get; private set; } = LeanTweenType.linear;
    public LeanTweenType loopType { get; private set; } = LeanTweenType.once;
    public int loopCount { get; set; }
    public bool useEstimatedTime { get; set; }
    public bool useRecursive { get; set; }
    public bool toggle { get; internal set; } = true;
    internal bool hasTarget, started, done, paused;
    internal float direction = 1f;
    AnimationCurve curve;
    (string kind, int dir) ease = ("linear", 0);
    internal Vector3 from, to;
    internal bool hasFrom;
    /// <summary>Reads the current value when the tween starts (after its delay), unless setFrom gave one.</summary>
    internal Func<Vector3> read;
    /// <summary>Applies the value for an eased ratio (which may overshoot [0,1]).</summary>
    internal Action<float> apply;
    Action onComplete, onStart;
    Action<object> onCompleteParam;
    object onCompleteArg;
    Action<float> onUpdateFloat;
    Action<Vector3> onUpdateVector3;
    Action<Color> onUpdateColor;
    internal Func<float, Vector3> valueAt;
    internal bool isColor;

    public LTDescr setEase(LeanTweenType easeType)
    {
        tweenType = easeType; curve = null;
        ease = easeType == LeanTweenType.notUsed ? ("linear", 0) : TweenEasing.Parse(easeType.ToString());
        return this;
    }
    public LTDescr setEase(AnimationCurve easeCurve) { curve = easeCurve; tweenType = LeanTweenType.animationCurve; return this; }
    public LTDescr setEaseOutBack() => setEase(LeanTweenType.easeOutBack);
    public LTDescr setEaseInBack() => setEase(LeanTweenType.easeInBack);
    public LTDescr setEaseLinear() => setEase(LeanTweenType.linear);
    public LTDescr setDelay(float d) { delay = d; return this; }
    public LTDescr setTime(float t) { time = t; return this; }
    public LTDescr setFrom(float f) => setFrom(new Vector3(f, 0f, 0f));
    public LTDescr setFrom(Vector3 f) { from = f; hasFrom = true; return this; }
    public LTDescr setTo(Vector3 t) { to = t; return this; }
    public LTDescr setLoopPingPong() { loopType = LeanTweenType.pingPong; if (loopCount == 0) loopCount = -1; return this; }
    public LTDescr setLoopPingPong(int loops) { loopType = LeanTweenType.pingPong; loopCount = loops == -1 ? -1 : loops * 2; return this; }
    public LTDescr setLoopClamp() { loopType = LeanTweenType.clamp; if (loopCount == 0) loopCount = -1; return this; }
    public LTDescr setLoopClamp(int loops) { loopType = LeanTweenType.clamp; loopCount = loops; return this; }
    public LTDescr setLoopOnce() { loopType = LeanTweenType.once; loopCount = 0; return this; }
    public LTDescr setLoopCount(int loops) { if (loopType == LeanTweenType.once) loopType = LeanTweenType.clamp; loopCount = loops; return this; }
    public LTDescr setRepeat(int repeat) => setLoopCount(repeat);
    public LTDescr setLoopType(LeanTweenType type) { loopType = type; return this; }
    public LTDescr setIgnoreTimeScale(bool ignore) { useEstimatedTime = ignore; return this; }
    public LTDescr setUseEstimatedTime(bool ignore) => setIgnoreTimeScale(ignore);
    public LTDescr setRecursive(bool recursive) { useRecursive = recursive; return this; }
    public LTDescr setOnComplete(Action action) { onComplete = action; return this; }
    public LTDescr setOnComplete(Action<object> action, object param) { onCompleteParam = action; onCompleteArg = param; return this; }
    public LTDescr setOnCompleteParam(object param) { onCompleteArg = param; return this; }
    public LTDescr setOnStart(Action action) { onStart = action; return this; }
    public LTDescr setOnUpdate(Action<float> action) { onUpdateFloat = action; return this; }
    public LTDescr setOnUpdate(Action<Vector3> action) { onUpdateVector3 = action; return this; }
    public LTDescr setOnUpdate(Action<Color> action) { onUpdateColor = action; return this; }
    public LTDescr setOnUpdateColor(Action<Color> action) => setOnUpdate(action);
    public LTDescr pause() { paused = true; return this; }
    public LTDescr resume() { paused = false; return this; }

    float Eased(float r)
    {
        if (curve != null) return curve.Evaluate(r);
        switch (tweenType)
        {
            // punch and easeShake share one sine-based damped oscillation here, while LeanTween
            // evaluates its own separate punch and shake animation curves.
            case LeanTweenType.punch: case LeanTweenType.easeShake: return TweenEasing.Punch(r);
            // easeSpring is given the elastic-out curve in this stub, unlike LeanTween, which has
            // a separate spring formula.
            case LeanTweenType.easeSpring: return TweenEasing.Apply("Elastic", 1, r);
            default: return ease.dir < 0 ? r : TweenEasing.Apply(ease.kind, ease.dir, r);
        }
    }

    /// <summary>
    /// Callbacks that throw are logged with Debug.LogException, and the tween keeps running.
    /// LeanTween calls its callbacks without a catch, so there an exception escapes its update.
    /// </summary>
    static void Call(Action a) { try { a?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); } }

    /// <summary>One frame. Returns false once the tween is over (finished, or its object destroyed).</summary>
    internal bool Step(float dt)
    {
        if (done) return false;
        if (hasTarget && gameObject == null) return false;
        if (paused) return true;
        if (!started)
        {
            delay -= dt;
            if (delay > 0f) return true;
            started = true;
            if (!hasFrom && read != null) { try { from = read(); } catch (Exception ex) { Debug.LogException(ex); } }
            Call(onStart);
            dt = -delay;
        }
        passed += dt;
        float r = time <= 0f ? 1f : Mathf.Clamp01(passed / time);
        float k = Eased(direction > 0f ? r : 1f - r);
        try
        {
            apply?.Invoke(k);
            if (valueAt != null)
            {
                var v = valueAt(k);
                onUpdateFloat?.Invoke(v.x);
                onUpdateVector3?.Invoke(v);
                onUpdateColor?.Invoke(new Color(v.x, v.y, v.z, colorAlpha(k)));
            }
        }
        catch (Exception ex) { Debug.LogException(ex); }
        if (r < 1f) return true;

        if (loopType != LeanTweenType.once && loopCount != 0 && loopCount != 1)
        {
            if (loopCount > 0) loopCount--;
            if (loopType == LeanTweenType.pingPong) direction = -direction;
            passed = 0f;
            return true;
        }
        Finish();
        return false;
    }

    internal void Finish()
    {
        done = true;
        Call(onComplete);
        if (onCompleteParam != null) { try { onCompleteParam(onCompleteArg); } catch (Exception ex) { Debug.LogException(ex); } }
    }

    internal float fromAlpha, toAlpha;
    float colorAlpha(float k) => fromAlpha + (toAlpha - fromAlpha) * k;
}

public partial class LeanTween
{
    public static void cancel(RectTransform rect) => cancel(rect != null ? rect.gameObject : null);
    static readonly List<LTDescr> tweens = new List<LTDescr>();
    static bool hooked;

    static LTDescr Add(GameObject target, float time)
    {
        if (!hooked) { hooked = true; EngineLoop.Tick += Update; }
        var d = new LTDescr { gameObject = target, hasTarget = target != null, time = time };
        tweens.Add(d);
        return d;
    }

    static void Update()
    {
        foreach (var d in tweens.ToArray())
            if (!d.done && !d.Step(d.useEstimatedTime ? Time.unscaledDeltaTime : Time.deltaTime)) { d.done = true; tweens.Remove(d); }
    }

    static LTDescr Vector(GameObject go, Func<Vector3> read, Action<Vector3> write, Vector3 to, float time)
    {
        var d = Add(go, time);
        d.to = to; d.read = read;
        d.apply = k => { if (go != null) write(Vector3.LerpUnclamped(d.from, d.to, k)); };
        return d;
    }

    // ---- movement, scale, rotation ----
    public static LTDescr move(GameObject go, Vector3 to, float time) => Vector(go, () => go.transform.position, v => go.transform.position = v, to, time);
    public static LTDescr moveX(GameObject go, float to, float time) => Axis(go, 0, to, time, false);
    public static LTDescr moveY(GameObject go, float to, float time) => Axis(go, 1, to, time, false);
    public static LTDescr moveZ(GameObject go, float to, float time) => Axis(go, 2, to, time, false);
    public static LTDescr moveLocal(GameObject go, Vector3 to, float time) => Vector(go, () => go.transform.localPosition, v => go.transform.localPosition = v, to, time);
    public static LTDescr moveLocalX(GameObject go, float to, float time) => Axis(go, 0, to, time, true);
    public static LTDescr moveLocalY(GameObject go, float to, float time) => Axis(go, 1, to, time, true);
    public static LTDescr moveLocalZ(GameObject go, float to, float time) => Axis(go, 2, to, time, true);
    public static LTDescr move(RectTransform rt, Vector3 to, float time)
        => Vector(rt.gameObject, () => rt.anchoredPosition, v => rt.anchoredPosition = v, to, time);

    static LTDescr Axis(GameObject go, int axis, float to, float time, bool local)
    {
        Func<Vector3> get = () => local ? go.transform.localPosition : go.transform.position;
        var d = Vector(go, get, v =>
        {
            var p = get(); p[axis] = v[axis];
            if (local) go.transform.localPosition = p; else go.transform.position = p;
        }, Vector3.zero, time);
        d.to = new Vector3(axis == 0 ? to : 0f, axis == 1 ? to : 0f, axis == 2 ? to : 0f);
        return d;
    }

    public static LTDescr scale(GameObject go, Vector3 to, float time) => Vector(go, () => go.transform.localScale, v => go.transform.localScale = v, to, time);
    public static LTDescr scale(RectTransform rt, Vector3 to, float time) => scale(rt.gameObject, to, time);
    public static LTDescr scaleX(GameObject go, float to, float time) => ScaleAxis(go, 0, to, time);
    public static LTDescr scaleY(GameObject go, float to, float time) => ScaleAxis(go, 1, to, time);
    public static LTDescr scaleZ(GameObject go, float to, float time) => ScaleAxis(go, 2, to, time);

    static LTDescr ScaleAxis(GameObject go, int axis, float to, float time)
    {
        var d = Vector(go, () => go.transform.localScale, v => { var s = go.transform.localScale; s[axis] = v[axis]; go.transform.localScale = s; }, Vector3.zero, time);
        d.to = new Vector3(axis == 0 ? to : 0f, axis == 1 ? to : 0f, axis == 2 ? to : 0f);
        return d;
    }

    public static LTDescr rotate(GameObject go, Vector3 toEuler, float time)
        => Vector(go, () => go.transform.eulerAngles, v => go.transform.eulerAngles = v, toEuler, time).WithShortAngles();
    public static LTDescr rotate(GameObject go, float toZ, float time) => rotateZ(go, toZ, time);
    public static LTDescr rotateLocal(GameObject go, Vector3 toEuler, float time)
        => Vector(go, () => go.transform.localEulerAngles, v => go.transform.localEulerAngles = v, toEuler, time).WithShortAngles();
    public static LTDescr rotateX(GameObject go, float to, float time) => RotateAxis(go, 0, to, time);
    public static LTDescr rotateY(GameObject go, float to, float time) => RotateAxis(go, 1, to, time);
    public static LTDescr rotateZ(GameObject go, float to, float time) => RotateAxis(go, 2, to, time);

    static LTDescr RotateAxis(GameObject go, int axis, float to, float time)
    {
        var d = Add(go, time);
        d.read = () => go.transform.eulerAngles;
        d.apply = k => { if (go == null) return; var e = go.transform.eulerAngles; e[axis] = Mathf.LerpUnclamped(d.from[axis], to, k); go.transform.eulerAngles = e; };
        return d;
    }

    /// <summary>Turns by `degrees` about a local axis, starting from the rotation the object has when the tween starts.</summary>
    public static LTDescr rotateAroundLocal(GameObject go, Vector3 axis, float degrees, float time)
    {
        var d = Add(go, time);
        Quaternion start = Quaternion.identity;
        d.read = () => { start = go.transform.localRotation; return Vector3.zero; };
        d.apply = k => { if (go != null) go.transform.localRotation = start * Quaternion.AngleAxis(degrees * k, axis); };
        return d;
    }
    public static LTDescr rotateAround(GameObject go, Vector3 axis, float degrees, float time)
    {
        var d = Add(go, time);
        Quaternion start = Quaternion.identity;
        d.read = () => { start = go.transform.rotation; return Vector3.zero; };
        d.apply = k => { if (go != null) go.transform.rotation = Quaternion.AngleAxis(degrees * k, axis) * start; };
        return d;
    }

    // ---- alpha and colour ----
    /// <summary>Fades a GameObject's sprite renderers (all below it with setRecursive) and UI graphics.</summary>
    public static LTDescr alpha(GameObject go, float to, float time) => Alpha(go, to, time);
    public static LTDescr alpha(RectTransform rt, float to, float time) => Alpha(rt.gameObject, to, time);

    static LTDescr Alpha(GameObject go, float to, float time)
    {
        var d = Add(go, time);
        float a0 = 1f;
        d.read = () => { var c = Colors(go, d.useRecursive); a0 = c.Length > 0 ? c[0].Get().a : 1f; return Vector3.zero; };
        d.apply = k =>
        {
            if (go == null) return;
            foreach (var c in Colors(go, d.useRecursive)) { var col = c.Get(); col.a = Mathf.LerpUnclamped(a0, to, k); c.Set(col); }
        };
        return d;
    }

    public static LTDescr color(GameObject go, Color to, float time) => ColorTween(go, to, time);
    public static LTDescr color(RectTransform rt, Color to, float time) => ColorTween(rt.gameObject, to, time);

    static LTDescr ColorTween(GameObject go, Color to, float time)
    {
        var d = Add(go, time);
        Color c0 = Color.white;
        d.read = () => { var c = Colors(go, d.useRecursive); c0 = c.Length > 0 ? c[0].Get() : Color.white; return Vector3.zero; };
        d.apply = k =>
        {
            if (go == null) return;
            foreach (var c in Colors(go, d.useRecursive)) c.Set(Color.LerpUnclamped(c0, to, k));
        };
        return d;
    }

    struct ColorSlot { public Func<Color> Get; public Action<Color> Set; }

    /// <summary>
    /// Only SpriteRenderer and UI Graphic colours are found here. LeanTween's alpha and color on a
    /// GameObject also reach a plain Renderer's material colour, which this stub leaves unchanged.
    /// </summary>
    static ColorSlot[] Colors(GameObject go, bool recursive)
    {
        var list = new List<ColorSlot>();
        var srs = recursive ? go.GetComponentsInChildren<SpriteRenderer>(true) : go.GetComponents<SpriteRenderer>();
        foreach (var sr in srs) list.Add(new ColorSlot { Get = () => sr.color, Set = c => sr.color = c });
        var gs = recursive ? go.GetComponentsInChildren<UnityEngine.UI.Graphic>(true) : go.GetComponents<UnityEngine.UI.Graphic>();
        foreach (var g in gs) list.Add(new ColorSlot { Get = () => g.color, Set = c => g.color = c });
        return list.ToArray();
    }

    // ---- values ----
    static LTDescr Value(GameObject go, Vector3 from, Vector3 to, float time)
    {
        var d = Add(go, time);
        d.from = from; d.to = to; d.hasFrom = true;
        d.valueAt = k => Vector3.LerpUnclamped(d.from, d.to, k);
        return d;
    }
    public static LTDescr value(GameObject go, float from, float to, float time) => Value(go, new Vector3(from, 0f, 0f), new Vector3(to, 0f, 0f), time);
    public static LTDescr value(GameObject go, Vector3 from, Vector3 to, float time) => Value(go, from, to, time);
    public static LTDescr value(GameObject go, Color from, Color to, float time)
    {
        var d = Value(go, new Vector3(from.r, from.g, from.b), new Vector3(to.r, to.g, to.b), time);
        d.fromAlpha = from.a; d.toAlpha = to.a;
        return d;
    }
    public static LTDescr value(GameObject go, Action<float> callOnUpdate, float from, float to, float time) => value(go, from, to, time).setOnUpdate(callOnUpdate);
    public static LTDescr value(GameObject go, Action<Vector3> callOnUpdate, Vector3 from, Vector3 to, float time) => value(go, from, to, time).setOnUpdate(callOnUpdate);
    public static LTDescr value(GameObject go, Action<Color> callOnUpdate, Color from, Color to, float time) => value(go, from, to, time).setOnUpdate(callOnUpdate);

    // ---- timing and control ----
    /// <summary>Calls back after `delayTime` seconds (on the next frame when it is 0).</summary>
    public static LTDescr delayedCall(float delayTime, Action callback) => Add(null, delayTime).setOnComplete(callback);
    public static LTDescr delayedCall(GameObject go, float delayTime, Action callback) => Add(go, delayTime).setOnComplete(callback);

    public static void cancel(GameObject go) => cancel(go, false);
    public static void cancel(GameObject go, bool callOnComplete)
    {
        if (go == null) return;
        foreach (var d in tweens.ToArray()) if (d.hasTarget && ReferenceEquals(d.gameObject, go)) Stop(d, callOnComplete);
    }
    /// <summary>
    /// The go argument is ignored here, so any tween with that id is cancelled. LeanTween also
    /// requires the tween to belong to that object.
    /// </summary>
    public static void cancel(GameObject go, int uniqueId) => cancel(uniqueId, false);
    public static void cancel(int uniqueId) => cancel(uniqueId, false);
    public static void cancel(int uniqueId, bool callOnComplete)
    {
        foreach (var d in tweens.ToArray()) if (d.uniqueId == uniqueId) Stop(d, callOnComplete);
    }
    public static void cancelAll() => cancelAll(false);
    public static void cancelAll(bool callComplete) { foreach (var d in tweens.ToArray()) Stop(d, callComplete); }

    static void Stop(LTDescr d, bool callOnComplete)
    {
        tweens.Remove(d);
        if (callOnComplete && !d.done) d.Finish();
        d.done = true;
    }

    public static bool isTweening(int uniqueId) => tweens.Exists(d => d.uniqueId == uniqueId && !d.done);
    public static bool isTweening(GameObject go) => go != null && tweens.Exists(d => !d.done && ReferenceEquals(d.gameObject, go));
    public static bool isTweening(RectTransform rt) => rt != null && isTweening(rt.gameObject);
    public static bool isTweening() => tweens.Count > 0;

    public static void pause(int uniqueId) { foreach (var d in tweens) if (d.uniqueId == uniqueId) d.pause(); }
    public static void pause(GameObject go) { foreach (var d in tweens) if (ReferenceEquals(d.gameObject, go)) d.pause(); }
    public static void resume(int uniqueId) { foreach (var d in tweens) if (d.uniqueId == uniqueId) d.resume(); }
    public static void resume(GameObject go) { foreach (var d in tweens) if (ReferenceEquals(d.gameObject, go)) d.resume(); }
    public static LTDescr descr(int uniqueId) => tweens.Find(d => d.uniqueId == uniqueId);
}

internal static class LTDescrAngles
{
    /// <summary>Rotations take the short way from their start angles (the real LeanTween does so too).</summary>
    public static LTDescr WithShortAngles(this LTDescr d)
    {
        var read = d.read;
        d.read = () =>
        {
            var f = read();
            return new Vector3(d.to.x - Mathf.DeltaAngle(f.x, d.to.x), d.to.y - Mathf.DeltaAngle(f.y, d.to.y), d.to.z - Mathf.DeltaAngle(f.z, d.to.z));
        };
        return d;
    }
}
