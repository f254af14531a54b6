// Stand-in for the engine's UI Toolkit events: EventBase and the event types, callback registration
// and dispatch (trickle down from the root, the target, then bubble up the parents).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum NavigationMoveEventDirection { None, Left, Up, Right, Down, Next, Previous }

    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract partial class EventBase : IDisposable
    {
        static long nextId;
        public virtual long eventTypeId => -1;
        public long timestamp { get; private set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        public Vector2 originalMousePosition { get; protected set; }
        internal long id;
        protected EventBase() { Init(); }
        protected virtual void Init()
        {
            id = ++nextId; timestamp = (long)(Time.realtimeSinceStartup * 1000);
            target = null; currentTarget = null; propagationPhase = PropagationPhase.None;
            isPropagationStopped = isImmediatePropagationStopped = isDefaultPrevented = false;
        }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// Dispose has an empty body in this stub, unlike Unity, where disposing a pooled event
        /// returns it to its event pool so that a later GetPooled can reuse it.
        /// </summary>
        public virtual void Dispose() { }
        /// <summary>
        /// Send in this stub never calls PreDispatch or PostDispatch, unlike Unity's event
        /// dispatcher, which calls them before and after it dispatches an event.
        /// </summary>
        protected internal virtual void PreDispatch(IPanel panel) { }
        protected internal virtual void PostDispatch(IPanel panel) { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long s_TypeId = typeof(T).FullName.GetHashCode();
        public static long TypeId() => s_TypeId;
        public override long eventTypeId => s_TypeId;
        /// <summary>
        /// GetPooled always constructs a new instance in this stub, with no pool behind it, unlike
        /// Unity, which takes the event from a per-type pool and reinitializes it.
        /// </summary>
        public static T GetPooled() => new T();
        internal static T Pooled(IEventHandler target) { var e = new T(); e.target = target; return e; }
    }

    // ---- panel, layout and style events ----
    public interface IPanelChangedEvent { }
    public abstract partial class PanelChangedEventBase<T> : EventBase<T>, IPanelChangedEvent where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; protected set; }
        public IPanel destinationPanel { get; protected set; }
        public static T GetPooled(IPanel originPanel, IPanel destinationPanel) { var e = GetPooled(); e.originPanel = originPanel; e.destinationPanel = destinationPanel; return e; }
    }
    public sealed partial class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed partial class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) { var e = GetPooled(); e.oldRect = oldRect; e.newRect = newRect; return e; }
    }

    public sealed partial class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public abstract partial class TransitionEventBase<T> : EventBase<T> where T : TransitionEventBase<T>, new()
    {
        public StylePropertyNameCollection stylePropertyNames { get; } = new StylePropertyNameCollection();
        public double elapsedTime { get; protected set; }
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public bool AffectsProperty(StylePropertyName name) => stylePropertyNames.Contains(name);
    }
    public partial class StylePropertyNameCollection : List<StylePropertyName> { }
    public sealed partial class TransitionRunEvent : TransitionEventBase<TransitionRunEvent> { }
    public sealed partial class TransitionStartEvent : TransitionEventBase<TransitionStartEvent> { }
    public sealed partial class TransitionEndEvent : TransitionEventBase<TransitionEndEvent> { }

    // ---- pointer and mouse ----
    public partial interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        float pressure { get; }
        EventModifiers modifiers { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public static partial class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }

    public static partial class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }

    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public bool isPrimary { get; set; } = true;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position;
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; } = 1;
        public float pressure { get; set; }
        public float tangentialPressure { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
        public float twist { get; set; }
        public Vector2 tilt { get; set; }
        public Vector2 radius { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public static T GetPooled(IPointerEvent src)
        {
            var e = GetPooled();
            e.pointerId = src.pointerId; e.pointerType = src.pointerType; e.isPrimary = src.isPrimary; e.button = src.button;
            e.pressedButtons = src.pressedButtons; e.position = src.position; e.deltaPosition = src.deltaPosition;
            e.clickCount = src.clickCount; e.modifiers = src.modifiers; e.pressure = src.pressure;
            return e;
        }
        public static T GetPooled(Vector3 position, int button = 0, int pointerId = 0)
        { var e = GetPooled(); e.position = position; e.button = button; e.pointerId = pointerId; return e; }
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed partial class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed partial class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { protected override void Init() { base.Init(); bubbles = false; } }
    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { protected override void Init() { base.Init(); bubbles = false; } }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract partial class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; protected set; }
        public int pointerId { get; protected set; }
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        { var e = GetPooled(); e.target = target; e.relatedTarget = relatedTarget; e.pointerId = pointerId; return e; }
    }
    public sealed partial class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed partial class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public partial interface IMouseEvent
    {
        EventModifiers modifiers { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        Vector2 mouseDelta { get; }
        int clickCount { get; }
        int button { get; }
        int pressedButtons { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public abstract partial class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
        public Vector2 mouseDelta { get; set; }
        public int clickCount { get; set; } = 1;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
    }
    public sealed partial class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed partial class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public sealed partial class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public sealed partial class MouseOverEvent : MouseEventBase<MouseOverEvent> { }
    public sealed partial class MouseOutEvent : MouseEventBase<MouseOutEvent> { }
    public sealed partial class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { protected override void Init() { base.Init(); bubbles = false; } }
    public sealed partial class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { protected override void Init() { base.Init(); bubbles = false; } }
    public sealed partial class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
        public static WheelEvent GetPooled(Vector3 delta) { var e = GetPooled(); e.delta = delta; return e; }
    }

    // ---- keyboard, focus, navigation, values ----
    public abstract partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        { var e = GetPooled(); e.character = c; e.keyCode = keyCode; e.modifiers = modifiers; return e; }
    }
    public sealed partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed partial class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public partial class FocusChangeDirection
    {
        public static FocusChangeDirection unspecified { get; } = new FocusChangeDirection();
        public static FocusChangeDirection none { get; } = new FocusChangeDirection();
    }
    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; protected set; }
        public FocusChangeDirection direction { get; protected set; }
        protected FocusController focusController { get; private set; }
        public static T GetPooled(IEventHandler target, Focusable relatedTarget, FocusChangeDirection direction, FocusController focusController)
        { var e = GetPooled(); e.target = target; e.relatedTarget = relatedTarget; e.direction = direction; e.focusController = focusController; return e; }
    }
    public sealed partial class FocusInEvent : FocusEventBase<FocusInEvent> { protected override void Init() { base.Init(); bubbles = tricklesDown = true; } }
    public sealed partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { protected override void Init() { base.Init(); bubbles = tricklesDown = true; } }
    public sealed partial class FocusEvent : FocusEventBase<FocusEvent> { protected override void Init() { base.Init(); tricklesDown = true; } }
    public sealed partial class BlurEvent : FocusEventBase<BlurEvent> { protected override void Init() { base.Init(); tricklesDown = true; } }

    public abstract partial class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
    }
    public sealed partial class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed partial class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }
    public sealed partial class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public NavigationMoveEventDirection direction { get; set; }
        public Vector2 move { get; set; }
        public static NavigationMoveEvent GetPooled(Vector2 moveVector) { var e = GetPooled(); e.move = moveVector; return e; }
    }

    public interface IChangeEvent { }
    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) { var e = GetPooled(); e.previousValue = previousValue; e.newValue = newValue; return e; }
    }

    public sealed partial class InputEvent : EventBase<InputEvent>
    {
        public string previousData { get; private set; }
        public string newData { get; private set; }
        protected override void Init() { base.Init(); bubbles = tricklesDown = true; }
        public static InputEvent GetPooled(string previousData, string newData) { var e = GetPooled(); e.previousData = previousData; e.newData = newData; return e; }
    }

    /// <summary>Holds an element's callbacks and takes part in dispatch.</summary>
    public abstract partial class CallbackEventHandler : IEventHandler
    {
        sealed class Reg { public Type type; public Delegate original; public object args; public bool trickle; public Action<EventBase, object> call; }
        List<Reg> regs;

        void Add(Type t, Delegate cb, object args, TrickleDown td, Action<EventBase, object> call, bool updateArgs)
        {
            regs ??= new List<Reg>();
            bool trickle = td == TrickleDown.TrickleDown;
            var old = regs.FirstOrDefault(r => r.type == t && r.trickle == trickle && Equals(r.original, cb));
            if (old != null) { if (updateArgs) old.args = args; return; }
            regs.Add(new Reg { type = t, original = cb, args = args, trickle = trickle, call = call });
        }
        void Remove(Type t, Delegate cb, TrickleDown td)
            => regs?.RemoveAll(r => r.type == t && r.trickle == (td == TrickleDown.TrickleDown) && Equals(r.original, cb));

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        { if (callback != null) Add(typeof(TEventType), callback, null, useTrickleDown, (e, _) => callback((TEventType)e), false); }
        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        { if (callback != null) Add(typeof(TEventType), callback, userArgs, useTrickleDown, (e, a) => callback((TEventType)e, (TUserArgsType)a), true); }
        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            Add(typeof(TEventType), callback, null, useTrickleDown, (e, _) => { Remove(typeof(TEventType), callback, useTrickleDown); callback((TEventType)e); }, false);
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Remove(typeof(TEventType), callback, useTrickleDown);
        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Remove(typeof(TEventType), callback, useTrickleDown);

        public bool HasTrickleDownHandlers() => regs != null && regs.Any(r => r.trickle);
        public bool HasBubbleUpHandlers() => regs != null && regs.Any(r => !r.trickle);

        /// <summary>Runs this handler's callbacks of one phase (trickle or bubble) for the event.</summary>
        internal void Invoke(EventBase evt, bool trickle)
        {
            if (regs == null || regs.Count == 0) return;
            var t = evt.GetType();
            foreach (var r in regs.Where(r => r.trickle == trickle && r.type == t).ToList())
            {
                if (!regs.Contains(r)) continue;
                try { r.call(evt, r.args); } catch (Exception ex) { Debug.LogException(ex); }
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        /// <summary>
        /// SendEvent in this stub dispatches immediately through EventDispatch.Send, even when the
        /// element is in no panel. In Unity, the event goes to the element's panel instead, so an
        /// element outside any panel gets no dispatch, and the panel may queue the event until the
        /// current dispatch finishes.
        /// </summary>
        public virtual void SendEvent(EventBase e) => EventDispatch.Send(this, e);
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            if (evt.propagationPhase == PropagationPhase.TrickleDown) Invoke(evt, true);
            else if (evt.propagationPhase == PropagationPhase.BubbleUp) Invoke(evt, false);
            else if (evt.propagationPhase == PropagationPhase.AtTarget) { Invoke(evt, true); if (!evt.isImmediatePropagationStopped) Invoke(evt, false); }
        }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        internal void DefaultActions(EventBase evt, bool atTarget)
        { if (atTarget) ExecuteDefaultActionAtTarget(evt); else ExecuteDefaultAction(evt); }
    }

    internal static partial class EventDispatch
    {
        /// <summary>Dispatches synchronously: trickle-down callbacks from the root to the parent, the target's
        /// callbacks, then (if the event bubbles) bubble-up callbacks from the parent to the root.</summary>
        internal static void Send(CallbackEventHandler handler, EventBase evt)
        {
            if (evt == null || handler == null) return;
            evt.target ??= handler;
            evt.dispatch = true;
            var target = evt.target as CallbackEventHandler ?? handler;
            var path = new List<VisualElement>();
            for (var p = (target as VisualElement)?.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            try
            {
                if (evt.tricklesDown)
                {
                    evt.propagationPhase = PropagationPhase.TrickleDown;
                    for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) { evt.currentTarget = path[i]; path[i].HandleEvent(evt); }
                }
                if (!evt.isPropagationStopped)
                {
                    evt.propagationPhase = PropagationPhase.AtTarget;
                    evt.currentTarget = target;
                    target.HandleEvent(evt);
                }
                if (evt.bubbles)
                {
                    evt.propagationPhase = PropagationPhase.BubbleUp;
                    foreach (var p in path) { if (evt.isPropagationStopped) break; evt.currentTarget = p; p.HandleEvent(evt); }
                }
                if (!evt.isDefaultPrevented)
                {
                    evt.currentTarget = target;
                    evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                    target.DefaultActions(evt, true);
                    evt.propagationPhase = PropagationPhase.DefaultAction;
                    target.DefaultActions(evt, false);
                }
            }
            finally { evt.propagationPhase = PropagationPhase.None; evt.currentTarget = null; evt.dispatch = false; }
        }
    }
}

namespace UnityEngine.UIElements.Experimental
{
    public sealed partial class PointerUpLinkTagEvent : PointerEventBase<PointerUpLinkTagEvent>
    {
        public string linkID { get; set; }
        public string linkText { get; set; }
    }
}
