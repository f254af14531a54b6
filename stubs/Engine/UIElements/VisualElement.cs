// Stand-in for the engine's UI Toolkit element tree: Focusable, VisualElement (hierarchy, classes, style,
// geometry from the layout pass of Layout.cs, events, scheduling), panels, focus, queries and the element
// extensions. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements.Experimental;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    [Flags] public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2, MaskContainer = 4, DynamicColor = 8, DynamicPostProcessing = 16, LargePixelCoverage = 32 }
    public enum ContextType { Player, Editor }

    public abstract partial class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable && (this is not VisualElement ve || (ve.panel != null && ve.enabledInHierarchy && ve.resolvedStyle.display != DisplayStyle.None));
        public abstract FocusController focusController { get; }
        public virtual void Focus() => focusController?.SetFocus(this);
        public virtual void Blur() { if (focusController?.focusedElement == this) focusController.SetFocus(null); }
    }

    public partial class FocusController
    {
        public Focusable focusedElement { get; private set; }
        internal FocusController(IPanel panel) { }
        internal void SetFocus(Focusable next)
        {
            if (next != null && !next.canGrabFocus) return;
            var old = focusedElement;
            if (old == next) return;
            focusedElement = next;
            var dir = FocusChangeDirection.unspecified;
            if (old != null) old.SendEvent(FocusOutEvent.GetPooled(old, next, dir, this));
            if (next != null) next.SendEvent(FocusInEvent.GetPooled(next, old, dir, this));
            if (old != null) old.SendEvent(BlurEvent.GetPooled(old, next, dir, this));
            if (next != null) next.SendEvent(FocusEvent.GetPooled(next, old, dir, this));
        }
        internal void Forget(VisualElement detached)
        {
            if (focusedElement is VisualElement f && (f == detached || detached.Contains(f))) SetFocus(null);
        }
    }

    public partial interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        float scaledPixelsPerPoint { get; }
        bool isDirty { get; }
        VisualElement Pick(Vector2 point);
        VisualElement PickAll(Vector2 point, List<VisualElement> picked);
    }

    /// <summary>A panel: the root of the tree that UIDocuments of one PanelSettings attach under.</summary>
    public partial class Panel : IPanel
    {
        internal static readonly List<Panel> all = new List<Panel>();
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;
        /// <summary>
        /// Stays 1 unless it is set, and nothing here derives it from the panel settings, unlike
        /// Unity, which computes it from the panel's scale settings and the screen.
        /// </summary>
        public float scaledPixelsPerPoint { get; set; } = 1f;
        public bool isDirty { get; internal set; } = true;
        public PanelSettings settings { get; internal set; }
        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.isPanelRoot = true;
            visualTree.SetPanel(this);
            all.Add(this);
            UIToolkitLoop.Hook();
        }
        public VisualElement Pick(Vector2 point) => PickAll(point, null);
        public VisualElement PickAll(Vector2 point, List<VisualElement> picked)
        {
            VisualElement best = null;
            void Walk(VisualElement e)
            {
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return;
                if (e.pickingMode == PickingMode.Position && e.worldBound.Contains(point)) { best = e; picked?.Add(e); }
                foreach (var c in e.hierarchy.Children()) Walk(c);
            }
            Walk(visualTree);
            return best;
        }
        public void Dispose() { all.Remove(this); }
    }

    public partial interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    public partial interface IExperimentalFeatures { ITransitionAnimations animation { get; } }

    public partial class VisualElement : Focusable, ITransform, IExperimentalFeatures
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        readonly HashSet<string> classList = new HashSet<string>();
        readonly List<string> classOrder = new List<string>();
        VisualElement hierarchyParent;
        internal bool isPanelRoot;
        internal readonly InlineStyle inlineStyle;
        readonly ResolvedStyle resolved;
        internal Rect? lastLayout;
        internal List<ScheduledItem> scheduled;
        bool enabledSelfValue = true;

        public VisualElement() { inlineStyle = new InlineStyle(this); resolved = new ResolvedStyle(this); }

        public string name { get; set; }
        public string viewDataKey { get; set; }
        public object userData { get; set; }
        public object dataSource { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved;
        public ICustomStyle customStyle { get; } = new NoCustomStyle();
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public IPanel panel { get; private set; }
        public override FocusController focusController => panel?.focusController;
        /// <summary>
        /// Kept but never called in this stub, unlike Unity, which calls it with a mesh generation
        /// context whenever the element's visual content is regenerated.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IExperimentalFeatures experimental => this;
        public IVisualElementScheduler schedule => new Scheduler(this);
        public ITransform transform => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => hierarchyParent;

        // ---- enabled / visible ----
        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        public void SetEnabled(bool value) { enabledSelfValue = value; EnableInClassList(disabledUssClassName, !value); }
        public const string disabledUssClassName = "unity-disabled";
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which marks the element so that its visual
        /// content is regenerated on the next repaint.
        /// </summary>
        public void MarkDirtyRepaint() { }
        internal void IncrementVersion() { if (panel is Panel p) p.isDirty = true; }

        // ---- hierarchy ----
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? children[key] : contentContainer[key];
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToList() : contentContainer.Children();
        public void Add(VisualElement child) { if (contentContainer == this) hierarchy.Add(child); else contentContainer?.Add(child); }
        public void Insert(int index, VisualElement element) { if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer?.Insert(index, element); }
        public void Remove(VisualElement element) { if (contentContainer == this) hierarchy.Remove(element); else contentContainer?.Remove(element); }
        public void RemoveAt(int index) { if (contentContainer == this) hierarchy.RemoveAt(index); else contentContainer?.RemoveAt(index); }
        public void Clear() { if (contentContainer == this) hierarchy.Clear(); else contentContainer?.Clear(); }
        public void Sort(Comparison<VisualElement> comp) { if (contentContainer == this) hierarchy.Sort(comp); else contentContainer?.Sort(comp); }
        public void RemoveFromHierarchy() => hierarchyParent?.hierarchy.Remove(this);
        public bool Contains(VisualElement child)
        {
            for (var p = child?.hierarchyParent; p != null; p = p.hierarchyParent) if (p == this) return true;
            return false;
        }
        public VisualElement FindCommonAncestor(VisualElement other)
        {
            for (var a = this; a != null; a = a.hierarchyParent) if (a == other || a.Contains(other)) return a;
            return null;
        }
        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = hierarchyParent; p != null; p = p.hierarchyParent) if (p is T t) return t;
            return null;
        }
        public T GetFirstOfType<T>() where T : class => this as T ?? GetFirstAncestorOfType<T>();
        public VisualElement GetRootVisualContainer() { var e = this; while (e.hierarchyParent != null && !e.hierarchyParent.isPanelRoot) e = e.hierarchyParent; return e; }

        public void BringToFront() { var p = hierarchyParent; if (p == null) return; p.children.Remove(this); p.children.Add(this); p.IncrementVersion(); }
        public void SendToBack() { var p = hierarchyParent; if (p == null) return; p.children.Remove(this); p.children.Insert(0, this); p.IncrementVersion(); }
        public void PlaceBehind(VisualElement sibling) => Place(sibling, 0);
        public void PlaceInFront(VisualElement sibling) => Place(sibling, 1);
        void Place(VisualElement sibling, int offset)
        {
            if (sibling == null || sibling == this || sibling.hierarchyParent == null) return;
            if (hierarchyParent != sibling.hierarchyParent) sibling.hierarchyParent.hierarchy.Add(this);
            var list = hierarchyParent.children;
            list.Remove(this);
            list.Insert(list.IndexOf(sibling) + offset, this);
        }

        public partial struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int key] => owner.children[key];
            public VisualElement ElementAt(int index) => owner.children[index];
            public int IndexOf(VisualElement element) => owner.children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => owner.children.ToList();
            public void Add(VisualElement child) => Insert(owner.children.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner || child.Contains(owner)) throw new ArgumentException("Cannot add an element to itself or its descendant");
                if (child.hierarchyParent == owner)
                {
                    int old = owner.children.IndexOf(child);
                    owner.children.RemoveAt(old);
                    if (old < index) index--;
                    owner.children.Insert(Math.Max(0, Math.Min(index, owner.children.Count)), child);
                    return;
                }
                child.RemoveFromHierarchy();
                owner.children.Insert(Math.Max(0, Math.Min(index, owner.children.Count)), child);
                child.hierarchyParent = owner;
                if (owner.panel != null) child.SetPanel(owner.panel);
                owner.IncrementVersion();
            }
            public void Remove(VisualElement child)
            {
                if (child == null || child.hierarchyParent != owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(owner.children.IndexOf(child));
            }
            public void RemoveAt(int index)
            {
                var child = owner.children[index];
                owner.IncrementVersion();
                if (child.panel != null) child.SetPanel(null);
                owner.children.RemoveAt(index);
                child.hierarchyParent = null;
            }
            public void Clear() { while (owner.children.Count > 0) RemoveAt(owner.children.Count - 1); }
            public void Sort(Comparison<VisualElement> comp) { owner.children.Sort(comp); owner.IncrementVersion(); }
        }

        /// <summary>Attaches (or with null detaches) this subtree; sends Detach before and Attach after the change.</summary>
        internal void SetPanel(IPanel p)
        {
            var old = panel;
            if (old == p) return;
            if (old != null)
            {
                foreach (var c in children.ToList()) c.SetPanel(null);
                using (var e = DetachFromPanelEvent.GetPooled(old, p)) { e.target = this; SendEvent(e); }
                (old.focusController)?.Forget(this);
                panel = null;
                lastLayout = null;
            }
            if (p != null)
            {
                panel = p;
                if (scheduled != null) foreach (var s in scheduled) if (s.isActive) UIToolkitLoop.Schedule(s);
                using (var e = AttachToPanelEvent.GetPooled(old, p)) { e.target = this; SendEvent(e); }
                foreach (var c in children.ToList()) if (c.hierarchyParent == this) c.SetPanel(p);
                IncrementVersion();
            }
        }

        // ---- classes ----
        // (no style sheets are read, so classes leave the layout as it is)
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && classList.Add(className)) classOrder.Add(className); }
        public void RemoveFromClassList(string className) { if (className != null && classList.Remove(className)) classOrder.Remove(className); }
        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => cls != null && classList.Contains(cls);
        public IEnumerable<string> GetClasses() => classOrder.ToList();
        public void ClearClassList() { classList.Clear(); classOrder.Clear(); }

        // ---- geometry (from the layout pass, see Layout.cs) ----
        /// <summary>The rect the last layout pass gave the element, in its parent's space (zero before its first
        /// pass); the panel root has the screen's size.</summary>
        public Rect layout => isPanelRoot ? new Rect(0, 0, Screen.width, Screen.height) : layoutRect;
        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle; var l = layout;
                float left = r.paddingLeft + r.borderLeftWidth, top = r.paddingTop + r.borderTopWidth;
                return new Rect(left, top, Math.Max(0, l.width - left - r.paddingRight - r.borderRightWidth), Math.Max(0, l.height - top - r.paddingBottom - r.borderBottomWidth));
            }
        }
        public Rect paddingRect { get { var r = resolvedStyle; var l = layout; return new Rect(r.borderLeftWidth, r.borderTopWidth, l.width - r.borderLeftWidth - r.borderRightWidth, l.height - r.borderTopWidth - r.borderBottomWidth); } }
        public Rect localBound => layout;
        /// <summary>
        /// Adds up the layout positions and translate offsets of the element and its ancestors but
        /// ignores scale and rotation, unlike Unity, whose world bound goes through each element's
        /// full transform. WorldToLocal, LocalToWorld and the coordinate conversions below inherit
        /// this.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var l = layout;
                var t = resolvedStyle.translate;
                var origin = hierarchyParent == null ? Vector2.zero : hierarchyParent.worldBound.position;
                return new Rect(origin.x + l.x + t.x, origin.y + l.y + t.y, l.width, l.height);
            }
        }
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));
        public Rect ChangeCoordinatesTo(VisualElement dest, Rect rect) => new Rect(ChangeCoordinatesTo(dest, rect.position), rect.size);
        public virtual bool ContainsPoint(Vector2 localPoint) => new Rect(0, 0, layout.width, layout.height).Contains(localPoint);
        public virtual bool Overlaps(Rect rectangle) => new Rect(0, 0, layout.width, layout.height).Overlaps(rectangle);

        Vector3 ITransform.position { get => resolvedStyle.translate; set => style.translate = new Translate(value.x, value.y, value.z); }
        Quaternion ITransform.rotation { get => Quaternion.Euler(0, 0, resolvedStyle.rotate.angle.ToDegrees()); set => style.rotate = new Rotate(value.eulerAngles.z); }
        Vector3 ITransform.scale { get => resolvedStyle.scale.value; set => style.scale = new Scale(value); }
        ITransitionAnimations IExperimentalFeatures.animation => new TransitionAnimations(this);

        // ---- events ----
        public override void HandleEvent(EventBase evt) => base.HandleEvent(evt);
        public override string ToString() => GetType().Name + " " + name;
    }

    public partial class VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        public int count => owner.sheets.Count;
        public StyleSheet this[int index] => owner.sheets[index];
        public void Add(StyleSheet sheet) { if (sheet != null && !owner.sheets.Contains(sheet)) owner.sheets.Add(sheet); }
        public bool Remove(StyleSheet sheet) => owner.sheets.Remove(sheet);
        public bool Contains(StyleSheet sheet) => owner.sheets.Contains(sheet);
        public void Clear() => owner.sheets.Clear();
    }

    public partial interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
        bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value);
        bool TryGetValue(CustomStyleProperty<VectorImage> property, out VectorImage value);
        bool TryGetValue<T>(CustomStyleProperty<T> property, out T value) where T : Object;
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }
    /// <summary>No style sheets are read: custom properties are never found.</summary>
    internal sealed partial class NoCustomStyle : ICustomStyle
    {
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<int> property, out int value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value) { value = false; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value) { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value) { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<VectorImage> property, out VectorImage value) { value = null; return false; }
        public bool TryGetValue<T>(CustomStyleProperty<T> property, out T value) where T : Object { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<string> property, out string value) { value = null; return false; }
    }
    public partial struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
        public bool Equals(CustomStyleProperty<T> o) => name == o.name;
        public override bool Equals(object o) => o is CustomStyleProperty<T> c && Equals(c);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public partial class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
        public VisualTreeAsset templateSource { get; set; }
    }

    // ---- scheduling ----
    public partial struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public partial interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public static partial class VisualElementSchedulerExtensions
    {
        // An extension rather than an interface member, so that a parameterless anonymous method picks Execute(Action).
        public static IVisualElementScheduledItem Execute(this IVisualElementScheduler scheduler, Action<TimerState> timerUpdateEvent) => ((Scheduler)scheduler).Execute(timerUpdateEvent);
    }

    internal sealed partial class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;
        internal Scheduler(VisualElement owner) { this.owner = owner; }
        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(owner, timerUpdateEvent).Start();
        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(owner, _ => updateEvent?.Invoke()).Start();
    }

    /// <summary>Runs in the frame loop while its element is attached to a panel (paused while detached).</summary>
    internal sealed partial class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> action;
        long delay, interval = -1, duration = -1, startAt, lastRun = -1;
        Func<bool> until;
        public VisualElement element { get; }
        public bool isActive { get; private set; }
        internal ScheduledItem(VisualElement e, Action<TimerState> a) { element = e; action = a; }
        internal ScheduledItem Start() { (element.scheduled ??= new List<ScheduledItem>()).Add(this); Resume(); return this; }
        public void Resume()
        {
            isActive = true; startAt = UIToolkitLoop.NowMs; lastRun = -1;
            if (element.scheduled == null || !element.scheduled.Contains(this)) (element.scheduled ??= new List<ScheduledItem>()).Add(this);
            if (element.panel != null) UIToolkitLoop.Schedule(this);
        }
        public void Pause() { isActive = false; }
        public void ExecuteLater(long delayMs) { delay = delayMs; Resume(); }
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = Math.Max(0, intervalMs); return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { duration = durationMs; return this; }
        void Stop() { isActive = false; element.scheduled?.Remove(this); }

        /// <summary>One frame; returns false when the item leaves the loop.</summary>
        internal bool Tick(long now)
        {
            if (!isActive) return false;
            if (element.panel == null) return false;
            if (until != null && until()) { Stop(); return false; }
            if (now - startAt < delay) return true;
            if (interval >= 0 && lastRun >= 0 && now - lastRun < interval) return true;
            var ts = new TimerState { start = lastRun >= 0 ? lastRun : startAt, now = now };
            lastRun = now;
            try { action?.Invoke(ts); } catch (Exception ex) { Debug.LogException(ex); }
            if (interval < 0 || (duration >= 0 && now - startAt - delay >= duration)) { Stop(); return false; }
            return isActive;
        }
    }

    /// <summary>The UI Toolkit part of the frame: scheduled items (and animations), then for each changed panel
    /// the layout pass and GeometryChangedEvents for elements whose layout changed (or that were newly
    /// attached).</summary>
    internal static partial class UIToolkitLoop
    {
        static bool hooked;
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        internal static long NowMs => (long)(Time.unscaledTimeAsDouble * 1000.0);
        internal static void Hook() { if (hooked) return; hooked = true; StandIn.EngineLoop.Tick += Tick; }
        internal static void Schedule(ScheduledItem s) { Hook(); if (!items.Contains(s)) items.Add(s); }
        static void Tick()
        {
            long now = NowMs;
            foreach (var s in items.ToList()) if (!s.Tick(now)) items.Remove(s);
            // one pass a frame: what a geometry callback changes is laid out in the next frame (with no style
            // sheets, some callbacks meant for absolute elements push the flow a little further every frame)
            foreach (var p in Panel.all.ToList()) if (p.isDirty) { p.isDirty = false; LayoutPass.Run(p); Geometry(p.visualTree); }
        }
        static void Geometry(VisualElement e)
        {
            var r = e.layout;
            if (e.lastLayout != r)
            {
                var old = e.lastLayout ?? Rect.zero;
                e.lastLayout = r;
                using (var evt = GeometryChangedEvent.GetPooled(old, r)) { evt.target = e; e.SendEvent(evt); }
            }
            foreach (var c in e.hierarchy.Children()) if (c.panel != null) Geometry(c);
        }
    }

    // ---- queries ----
    public partial struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly List<Func<VisualElement, bool>> tests;
        public UQueryBuilder(VisualElement visualElement) { root = visualElement; tests = new List<Func<VisualElement, bool>>(); }
        internal UQueryBuilder(VisualElement r, List<Func<VisualElement, bool>> t) { root = r; tests = t; }
        UQueryBuilder<T> With(Func<VisualElement, bool> f) { var l = new List<Func<VisualElement, bool>>(tests) { f }; return new UQueryBuilder<T>(root, l); }
        internal UQueryBuilder<T> Match(string name, IEnumerable<string> classes)
        {
            var q = this;
            if (name != null) q = q.With(e => e.name == name);
            if (classes != null) foreach (var c in classes.Where(c => c != null).ToList()) q = q.With(e => e.ClassListContains(c));
            return q;
        }
        public UQueryBuilder<T> Name(string name) => With(e => e.name == name);
        public UQueryBuilder<T> Class(string classname) => With(e => e.ClassListContains(classname));
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => With(e => e is T t && selectorPredicate(t));
        public UQueryBuilder<T> Visible() => With(e => e.visible);
        public UQueryBuilder<T> NotVisible() => With(e => !e.visible);
        public UQueryBuilder<T> Enabled() => With(e => e.enabledInHierarchy);
        public UQueryBuilder<T> Focused() => With(e => e.focusController?.focusedElement == e);
        public UQueryBuilder<T2> OfType<T2>(string name = null, params string[] classes) where T2 : VisualElement => new UQueryBuilder<T2>(root, new List<Func<VisualElement, bool>>(tests)).Match(name, classes);
        public UQueryBuilder<T2> Descendents<T2>(string name = null, params string[] classNames) where T2 : VisualElement => OfType<T2>(name, classNames);
        /// <summary>
        /// Matches every descendant, just as Descendents does, unlike Unity, where Children selects
        /// only the direct children of the elements matched so far.
        /// </summary>
        public UQueryBuilder<T2> Children<T2>(string name = null, params string[] classes) where T2 : VisualElement => OfType<T2>(name, classes);
        public UQueryState<T> Build() => new UQueryState<T>(root, tests);
        IEnumerable<T> Run() => Build();
        public T First() => Run().FirstOrDefault();
        public T Last() => Run().LastOrDefault();
        public T AtIndex(int index) => Run().ElementAtOrDefault(index);
        public List<T> ToList() => Run().ToList();
        public void ToList(List<T> results) => results.AddRange(Run());
        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) => ToList().Select(funcCall).ToList();
        public IEnumerator<T> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        VisualElement root;
        readonly List<Func<VisualElement, bool>> tests;
        internal UQueryState(VisualElement root, List<Func<VisualElement, bool>> tests) { this.root = root; this.tests = tests; }
        public UQueryState<T> RebuildOn(VisualElement element) => new UQueryState<T>(element, tests);
        IEnumerable<T> Run()
        {
            var result = new List<T>();
            var t = tests;
            void Walk(VisualElement e)
            {
                if (e is T m && (t == null || t.All(f => f(e)))) result.Add(m);
                foreach (var c in e.hierarchy.Children()) Walk(c);
            }
            if (root != null) Walk(root);
            return result;
        }
        public T First() => Run().FirstOrDefault();
        public T Last() => Run().LastOrDefault();
        public T AtIndex(int index) => Run().ElementAtOrDefault(index);
        public List<T> ToList() => Run().ToList();
        public void ToList(List<T> results) => results.AddRange(Run());
        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) => ToList().Select(funcCall).ToList();
        public IEnumerator<T> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => new UQueryBuilder<T>(e).Match(name, classes);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(e).Match(name, className == null ? null : new[] { className });
        public static UQueryBuilder<VisualElement> Query(this VisualElement e) => new UQueryBuilder<VisualElement>(e);
    }

    // ---- element extensions ----
    public static partial class VisualElementExtensions
    {
        public static void StretchToParentSize(this VisualElement elem)
        {
            var s = elem.style;
            s.position = Position.Absolute; s.left = 0; s.top = 0; s.right = 0; s.bottom = 0;
        }
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = ele; }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null && manipulator.target == ele) manipulator.target = null; }
    }

    public static partial class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> captures = new Dictionary<int, IEventHandler>();
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => captures.TryGetValue(pointerId, out var h) && h == handler;
        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) => captures.TryGetValue(pointerId, out var h) ? h : null;
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler == null) return;
            captures.TryGetValue(pointerId, out var old);
            if (old == handler) return;
            if (old != null) ReleasePointer(old, pointerId);
            captures[pointerId] = handler;
            handler.SendEvent(PointerCaptureEvent.GetPooled(handler, old, pointerId));
        }
        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!captures.TryGetValue(pointerId, out var h) || h != handler) return;
            captures.Remove(pointerId);
            handler.SendEvent(PointerCaptureOutEvent.GetPooled(handler, null, pointerId));
        }
        public static void ReleasePointer(this IPanel panel, int pointerId) { if (captures.TryGetValue(pointerId, out var h)) h.ReleasePointer(pointerId); }
        public static void CaptureMouse(this IEventHandler handler) => handler.CapturePointer(PointerId.mousePointerId);
        public static void ReleaseMouse(this IEventHandler handler) => handler.ReleasePointer(PointerId.mousePointerId);
        public static bool HasMouseCapture(this IEventHandler handler) => handler.HasPointerCapture(PointerId.mousePointerId);
    }

    public static partial class RuntimePanelUtils
    {
        /// <summary>Screen (origin bottom-left) to panel (origin top-left) coordinates, at scale 1.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => new Vector2(screenPosition.x, Screen.height - screenPosition.y) / (panel?.scaledPixelsPerPoint ?? 1f);
        /// <summary>
        /// Ignores the camera and reads the world position as a screen position, unlike Unity,
        /// which first projects the point through the camera. The rect version below likewise keeps
        /// worldSize unprojected.
        /// </summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera) => ScreenToPanel(panel, worldPosition);
        public static Rect CameraTransformWorldToPanelRect(IPanel panel, Vector3 worldPosition, Vector2 worldSize, Camera camera)
            => new Rect(CameraTransformWorldToPanel(panel, worldPosition, camera), worldSize);
    }
}
