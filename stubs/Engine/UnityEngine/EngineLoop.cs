// Stand-in for the engine's player loop: sends the lifecycle messages by name (Awake, OnEnable,
// Start, Update, LateUpdate, OnDisable, OnDestroy), steps coroutines and timers, and runs the
// per-frame hooks of the other stand-ins (UI Toolkit schedules, tweens). The program's driver
// (stubs/Player or a test) calls Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class EngineLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly HashSet<Behaviour> awoken = new HashSet<Behaviour>();
        static readonly HashSet<Behaviour> enabledSent = new HashSet<Behaviour>();
        static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double lastReal;

        /// <summary>Per-frame hooks of the other stand-ins, run after Update and before LateUpdate.</summary>
        public static event Action Tick;
        /// <summary>Hooks run at the end of each frame.</summary>
        public static event Action EndOfFrame;
        public static int FrameCount { get; private set; }

        class Timer { public double at; public float repeat; public Action action; public object owner; public string name; }

        public static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
            => objects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).ToList();
        public static IEnumerable<Object> AllObjects(bool includeInactive)
        {
            foreach (var g in AllGameObjects(includeInactive))
            {
                yield return g;
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }

        internal static void Register(GameObject go) => objects.Add(go);

        public static MethodInfo FindMethod(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
            methods[(t, name)] = m;
            return m;
        }

        /// <summary>Calls a message by name; an IEnumerator result runs as a coroutine (as Start may).</summary>
        public static void Send(Object target, string method, object arg)
        {
            var m = FindMethod(target.GetType(), method);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        static bool Live(Behaviour b) => !b.destroyed && b.gameObject != null && b.gameObject.activeInHierarchy;

        static void Wake(Behaviour b)
        {
            if (!awoken.Add(b)) return;
            Send(b, "Awake", null);
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy)
            {
                Wake(b);
                if (b.enabled && Live(b) && enabledSent.Add(b)) Send(b, "OnEnable", null);
            }
        }

        static IEnumerable<Behaviour> BehavioursUnder(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is Behaviour b && !b.destroyed) yield return b;
            foreach (var child in go.transform.children.ToArray())
                foreach (var b in BehavioursUnder(child.gameObject)) yield return b;
        }

        internal static void ActiveChanged(GameObject go, bool before)
        {
            bool after = go.activeInHierarchy;
            if (before == after) return;
            foreach (var b in BehavioursUnder(go).ToList())
            {
                if (after)
                {
                    if (!b.gameObject.activeInHierarchy) continue;
                    Wake(b);
                    if (b.enabled && Live(b) && enabledSent.Add(b)) Send(b, "OnEnable", null);
                }
                else if (enabledSent.Remove(b))
                {
                    Send(b, "OnDisable", null);
                    if (b is MonoBehaviour mb) StopAllCoroutines(mb);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!Live(b)) return;
            if (b.enabled) { Wake(b); if (enabledSent.Add(b)) Send(b, "OnEnable", null); }
            else if (enabledSent.Remove(b)) Send(b, "OnDisable", null);
        }

        /// <summary>
        /// Everything happens at once in this call, with OnDisable and OnDestroy sent and the
        /// object unlinked from its parent and from the scene list, while Unity's Object.Destroy
        /// waits until after the current Update loop before it destroys anything.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray().Reverse()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.parentValue?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Transform t) Destroy(t.gameObject);
            else if (obj is Component c) { DestroyComponent(c); c.gameObject?.components.Remove(c); }
            else { Send(obj, "OnDisable", null); Send(obj, "OnDestroy", null); obj.destroyed = true; }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (enabledSent.Remove(b)) Send(b, "OnDisable", null);
                if (awoken.Remove(b)) Send(b, "OnDestroy", null);
                started.Remove(b);
                if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            }
            c.destroyed = true;
        }

        /// <summary>Instantiate: copies a hierarchy (or a plain asset); references inside it point to the copies.</summary>
        /// <summary>Makes an object built inactive into a prefab: out of every scene, never woken, active or not as the asset is.</summary>
        public static GameObject AsPrefab(GameObject go, bool active)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) objects.Remove(t.gameObject);
            go.activeSelfValue = active;
            return go;
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) return CloneHierarchy(g, parent);
            if (original is Component c) return CloneHierarchy(c.gameObject, parent).components[c.gameObject.components.IndexOf(c)];
            var copy = original.CloneShallow();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            bool wasActive = src.activeSelfValue;
            var root = Copy(src, parent, map, true);
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
            root.name = src.name + "(Clone)";
            foreach (var b in BehavioursUnder(root).ToList())
                if (b.gameObject.activeInHierarchy) { Wake(b); if (b.enabled && Live(b) && enabledSent.Add(b)) Send(b, "OnEnable", null); }
            return root;
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map, bool top)
        {
            var go = new GameObject(src.name);
            go.CopyRectTransformFrom(src);
            go.activeSelfValue = src.activeSelfValue;
            go.tag = src.tag; go.layer = src.layer;
            if (parent != null) { go.transform.parentValue = parent; parent.children.Add(go.transform); }
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(go);
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children) Copy(child.gameObject, go.transform, map, false);
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // the game's components get what the engine serializes (public or [SerializeField], not readonly or
                    // [NonSerialized], no delegate); the rest keeps what the copy's constructor gave it. The stand-in's own
                    // components keep all their state in fields, so all of it is copied.
                    if (t.Assembly != typeof(Component).Assembly && (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsInitOnly
                        || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType))) continue;
                    var v = f.GetValue(src);
                    // Reference fields that are not engine objects, arrays or Lists, such as a
                    // [Serializable] class or a Dictionary, are shared between the original and
                    // the copy here. Unity gives the copy its own instance of a serializable class
                    // and does not copy a Dictionary at all.
                    if (v is Object o && o != null && map.TryGetValue(o, out var mapped)) v = mapped;
                    else if (v is IList list && (v is Array || v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        // an array or a List of the copy's own (a List not shared with the original)
                        var nl = v is Array ? Array.CreateInstance(v.GetType().GetElementType(), list.Count) : (IList)Activator.CreateInstance(v.GetType());
                        for (int i = 0; i < list.Count; i++)
                        {
                            var e = list[i] is Object eo && eo != null && map.TryGetValue(eo, out var m) ? m : list[i];
                            if (v is Array) nl[i] = e; else nl.Add(e);
                        }
                        v = nl;
                    }
                    f.SetValue(dst, v);
                }
        }

        // ---- coroutines and timers ----
        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name = null)
        {
            if (routine == null) return null;
            var co = new Coroutine(owner, routine, name);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null) co.Stop(); }
        public static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        { foreach (var co in coroutines.Where(c => c.owner == owner && c.Root == routine).ToList()) co.Stop(); }
        public static void StopCoroutine(MonoBehaviour owner, string name)
        { foreach (var co in coroutines.Where(c => c.owner == owner && c.name == name).ToList()) co.Stop(); }
        public static void StopAllCoroutines(MonoBehaviour owner)
        { foreach (var co in coroutines.Where(c => c.owner == owner).ToList()) co.Stop(); }

        public static void Later(float delay, Action action, object owner = null, string name = null)
            => timers.Add(new Timer { at = Time.unscaledTimeAsDouble + delay, repeat = -1, action = action, owner = owner, name = name });
        public static void Repeat(float delay, float rate, Action action, object owner = null, string name = null)
            => timers.Add(new Timer { at = Time.unscaledTimeAsDouble + delay, repeat = rate, action = action, owner = owner, name = name });
        public static void CancelInvoke(object owner, string name) => timers.RemoveAll(t => t.owner == owner && (name == null || t.name == name));
        public static bool IsInvoking(object owner, string name) => timers.Any(t => t.owner == owner && t.name == name);

        /// <summary>Runs one frame. dt: the frame's length in seconds; null takes the real time since the last frame.</summary>
        public static void Frame(float? dt = null)
        {
            double now = clock.Elapsed.TotalSeconds;
            // With no dt given, a frame counts as at most 0.1 s of real time. Unity's cap is
            // Time.maximumDeltaTime, which is one third of a second by default.
            float step = dt ?? (float)Math.Min(0.1, Math.Max(0.0, now - lastReal));
            lastReal = now;
            Time.Advance(step);
            FrameCount++;

            foreach (var b in ActiveBehaviours())
                if (b.enabled && started.Add(b)) Send(b, "Start", null);
            foreach (var b in ActiveBehaviours())
                if (b.enabled && started.Contains(b)) Send(b, "Update", null);

            foreach (var t in timers.Where(t => t.at <= Time.unscaledTimeAsDouble).ToList())
            {
                if (t.repeat >= 0) t.at += Math.Max(t.repeat, 0.0001f); else timers.Remove(t);
                try { t.action(); } catch (Exception ex) { Debug.LogException(ex); }
            }
            foreach (var co in coroutines.ToList()) if (!co.done) co.Step();
            coroutines.RemoveAll(c => c.done);

            try { Tick?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }

            foreach (var b in ActiveBehaviours())
                if (b.enabled && started.Contains(b)) Send(b, "LateUpdate", null);
            foreach (var co in coroutines.ToList()) if (!co.done && co.AtEndOfFrame) co.Step();
            try { EndOfFrame?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
        }

        static List<Behaviour> ActiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (var g in objects.ToList())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour b && !b.destroyed) list.Add(b);
            return list;
        }

        /// <summary>Forgets every object (a test's fresh start).</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToList()) Destroy(g);
            objects.Clear(); awoken.Clear(); enabledSent.Clear(); started.Clear(); coroutines.Clear(); timers.Clear();
        }
    }
}

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly string name;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        double waitUntil = -1;
        internal bool done;
        internal bool AtEndOfFrame => waitingOn is WaitForEndOfFrame;
        internal IEnumerator Root { get; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string name)
        { this.owner = owner; this.name = name; Root = routine; stack.Push(routine); }

        internal void Stop() { done = true; stack.Clear(); }

        bool Waiting()
        {
            switch (waitingOn)
            {
                case null: return false;
                case Coroutine c: return !c.done;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                case AsyncOperation op: return !op.isDone;
                case WaitForSeconds _: return Time.timeAsDouble < waitUntil;
                // Unity's coroutines do not know Task and wait only one frame on one. Here the
                // routine waits until the task has completed.
                case System.Threading.Tasks.Task t: return !t.IsCompleted;
                default: return false;
            }
        }

        internal void Step()
        {
            if (done) return;
            if (owner != null && (owner.destroyed || !owner.gameObject.activeInHierarchy)) { Stop(); return; }
            if (Waiting()) return;
            waitingOn = null;
            int guard = 0;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { stack.Push(nested); if (++guard > 100000) return; continue; }
                waitingOn = cur;
                if (cur is WaitForSeconds ws) waitUntil = Time.timeAsDouble + ws.seconds;
                // any other value (yield return 0, true, ...) waits one frame, as the engine does
                bool known = cur is YieldInstruction || cur is CustomYieldInstruction || cur is System.Threading.Tasks.Task;
                // No fixed-update step runs here, so a WaitForFixedUpdate resumes on the next
                // frame's coroutine pass, after Update. Unity resumes it after the physics step.
                if (cur == null || !known || cur is WaitForEndOfFrame || cur is WaitForFixedUpdate || Waiting()) return;
                waitingOn = null;
                if (++guard > 100000) return;
            }
            done = true;
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        double until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTimeAsDouble + waitTime;
                if (Time.unscaledTimeAsDouble < until) return true;
                until = -1; return false;
            }
        }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool _done;
        /// <summary>Set by operations that finish off the main thread: called when isDone is read, to apply their result.</summary>
        internal Action poll;
        public bool isDone { get { if (!_done) poll?.Invoke(); return _done; } internal set { if (_done == value) return; _done = value; if (value) { progress = 1f; completed?.Invoke(this); } } }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// A handler added after the operation is done is never called here. Unity calls it at once
        /// in that case.
        /// </summary>
        public event Action<AsyncOperation> completed;
        /// <summary>Marks the operation done (for the other stand-ins).</summary>
        public void Complete() => isDone = true;
    }
}
