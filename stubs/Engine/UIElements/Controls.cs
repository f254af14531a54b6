// Stand-in for the engine's UI Toolkit controls and manipulators: TextElement, Label, Button, fields
// (TextField, Toggle, sliders), ScrollView/Scroller, Image, Clickable and the manipulator bases.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h) { h.RegisterCallback(callback); return true; }
            return false;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h) { h.UnregisterCallback(callback); return true; }
            return false;
        }
    }

    public partial class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public partial class TextElement : BindableElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string textValue = string.Empty;
        public TextElement() { AddToClassList(ussClassName); }
        public virtual string text { get => textValue; set => ((INotifyValueChanged<string>)this).value = value; }
        public bool enableRichText { get; set; } = true;
        public bool emojiFallbackSupport { get; set; } = true;
        public bool parseEscapeSequences { get; set; }
        public bool displayTooltipWhenElided { get; set; } = true;
        /// <summary>
        /// Nothing in this stub ever sets isElided, so it stays false. In Unity it turns true when
        /// the text is cut short with an ellipsis.
        /// </summary>
        public bool isElided { get; internal set; }
        string INotifyValueChanged<string>.value
        {
            get => textValue ?? string.Empty;
            set
            {
                if (textValue == value) return;
                if (panel != null)
                {
                    using var e = ChangeEvent<string>.GetPooled(text, value);
                    e.target = this;
                    ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
                    SendEvent(e);
                }
                else ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
            }
        }
        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) { if (textValue != newValue) { textValue = newValue; IncrementVersion(); } }

        /// <summary>Approximate text size (no font engine): 0.55 em per character, 1.2 em per line.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            var lines = (textToMeasure ?? "").Split('\n');
            float fs = resolvedStyle.fontSize;
            return new Vector2(lines.Max(l => l.Length) * fs * 0.55f, lines.Length * fs * 1.2f);
        }
    }

    partial class VisualElement
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }
    }

    public partial class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public partial class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable clickableValue;
        public Button() : this(null) { }
        public Button(Action clickEvent) { AddToClassList(ussClassName); focusable = true; clickable = new Clickable(clickEvent); }
        public Button(Background iconImage, Action clickEvent = null) : this(clickEvent) { this.iconImage = iconImage; }
        public Background iconImage { get; set; }
        public Clickable clickable
        {
            get => clickableValue;
            set { if (clickableValue != null) this.RemoveManipulator(clickableValue); clickableValue = value; if (value != null) this.AddManipulator(value); }
        }
        public event Action clicked
        {
            add { if (clickableValue == null) clickable = new Clickable(value); else clickableValue.clicked += value; }
            remove { if (clickableValue != null) clickableValue.clicked -= value; }
        }
    }

    public partial class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        public Image() { AddToClassList(ussClassName); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    // ---- fields ----
    public abstract partial class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        TValueType rawValueField;
        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { pickingMode = PickingMode.Ignore };
            labelElement.AddToClassList(labelUssClassName);
            this.label = label;
            hierarchy.Add(labelElement);
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(this.visualInput);
        }
        internal VisualElement visualInput { get; }
        public Label labelElement { get; }
        public string label
        {
            get => labelElement.text;
            set { labelElement.text = value; labelElement.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; }
        }
        public bool showMixedValue { get; set; }
        protected TValueType rawValue { get => rawValueField; set => rawValueField = value; }
        public virtual TValueType value
        {
            get => rawValueField;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValueField, value)) return;
                if (panel != null)
                {
                    var previous = rawValueField;
                    SetValueWithoutNotify(value);
                    using var e = ChangeEvent<TValueType>.GetPooled(previous, rawValueField);
                    e.target = this;
                    SendEvent(e);
                }
                else SetValueWithoutNotify(value);
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) { rawValueField = newValue; }
    }

    public abstract partial class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-text-field";
        public static readonly string textInputUssName = "unity-text-input";
        protected TextInputBaseField(string label, int maxLength, char maskChar) : base(label, new TextElement { name = textInputUssName })
        {
            AddToClassList(ussClassName);
            this.maxLength = maxLength;
            this.maskChar = maskChar;
        }
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public bool hideMobileInput { get; set; }
        public bool autoCorrection { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public string placeholderText { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>
        /// These are separate holders with their own values in this stub. Setting
        /// textEdition.maxLength or isReadOnly leaves the field's own maxLength and isReadOnly
        /// unchanged, and SetValueWithoutNotify keeps cutting to the field's maxLength. In Unity
        /// both views edit the same settings.
        /// </summary>
        public ITextEdition textEdition => edition ??= new TextEditionData();
        public ITextSelection textSelection => selection ??= new TextSelectionData();
        TextEditionData edition;
        TextSelectionData selection;
        public string text { get => (visualInput as TextElement)?.text ?? ""; protected set { if (visualInput is TextElement t) ((INotifyValueChanged<string>)t).SetValueWithoutNotify(value); } }
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        public void SelectNone() { selectIndex = cursorIndex; }
        public void SelectRange(int cursorIndex, int selectionIndex) { this.cursorIndex = cursorIndex; selectIndex = selectionIndex; }
    }

    public partial interface ITextEdition
    {
        bool multiline { get; }
        int maxLength { get; set; }
        bool isReadOnly { get; set; }
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        bool isDelayed { get; set; }
        char maskChar { get; set; }
        bool isPassword { get; set; }
        bool hideMobileInput { get; set; }
    }
    public partial interface ITextSelection
    {
        bool isSelectable { get; set; }
        int cursorIndex { get; set; }
        int selectIndex { get; set; }
        bool selectAllOnFocus { get; set; }
        bool selectAllOnMouseUp { get; set; }
        Color selectionColor { get; set; }
        Color cursorColor { get; set; }
    }
    internal sealed partial class TextEditionData : ITextEdition
    {
        public bool multiline { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isReadOnly { get; set; }
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public bool isDelayed { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isPassword { get; set; }
        public bool hideMobileInput { get; set; }
    }
    internal sealed partial class TextSelectionData : ITextSelection
    {
        public bool isSelectable { get; set; } = true;
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public Color selectionColor { get; set; }
        public Color cursorColor { get; set; }
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength, maskChar)
        {
            AddToClassList(ussClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            SetValueWithoutNotify("");
        }
        public bool multiline { get; set; }
        public new string text { get => base.text; set => this.value = value; }
        public override string value { get => base.value ?? ""; set => base.value = value; }
        /// <summary>Stores the value, cut to maxLength, and shows it as the text.</summary>
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
            base.text = newValue;
        }
    }

    public abstract partial class BaseBoolField : BaseField<bool>
    {
        protected Label m_Label;
        protected BaseBoolField(string label) : base(label, new VisualElement())
        {
            RegisterCallback<ClickEvent>(e => { if (enabledInHierarchy) { value = !value; e.StopPropagation(); } });
        }
        public string text { get => m_Label?.text; set { if (m_Label == null) { m_Label = new Label(); visualInput.Add(m_Label); } m_Label.text = value; } }
        /// <summary>
        /// toggleOnLabelClick is stored but never read in this stub: the ClickEvent callback above
        /// flips the value for a click anywhere on the field. In Unity, setting it to false stops a
        /// click on the label from toggling the field.
        /// </summary>
        public bool toggleOnLabelClick { get; set; } = true;
    }

    public partial class Toggle : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-toggle";
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList(ussClassName); }
    }

    public abstract partial class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType low, high;
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label, new VisualElement())
        { low = start; high = end; this.direction = direction; this.pageSize = pageSize; }
        public TValueType lowValue { get => low; set { low = value; SetValueWithoutNotify(rawValue); } }
        public TValueType highValue { get => high; set { high = value; SetValueWithoutNotify(rawValue); } }
        public TValueType range => (TValueType)Convert.ChangeType(Convert.ToDouble(high) - Convert.ToDouble(low), typeof(TValueType));
        public SliderDirection direction { get; set; }
        public virtual float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public bool fill { get; set; }
        public override TValueType value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));
        TValueType Clamp(TValueType v)
        {
            TValueType lo = low, hi = high;
            if (lo.CompareTo(hi) > 0) (lo, hi) = (hi, lo);
            return v.CompareTo(lo) < 0 ? lo : v.CompareTo(hi) > 0 ? hi : v;
        }
    }

    public partial class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(label, start, end, direction, pageSize) { AddToClassList(ussClassName); }
    }

    // ---- scrolling ----
    public partial class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";
        public event Action<float> valueChanged;
        public Slider slider { get; }
        public Scroller() : this(0, 0, null) { }
        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            slider = new Slider(lowValue, highValue, direction);
            hierarchy.Add(slider);
            if (valueChanged != null) this.valueChanged += valueChanged;
        }
        public float lowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float highValue { get => slider.highValue; set => slider.highValue = value; }
        public float value
        {
            get => slider.value;
            set { float old = slider.value; slider.SetValueWithoutNotify(value); if (old != slider.value) valueChanged?.Invoke(slider.value); }
        }
        public SliderDirection direction { get => slider.direction; set => slider.direction = value; }
        /// <summary>
        /// Empty in this stub. In Unity it sizes the slider's dragger as a fraction of the scroll
        /// range.
        /// </summary>
        public void Adjust(float factor) { }
        public void ScrollPageUp() => ScrollPageUp(1f);
        public void ScrollPageDown() => ScrollPageDown(1f);
        public void ScrollPageUp(float factor) => value -= factor * (slider.pageSize > 0 ? slider.pageSize : 20f);
        public void ScrollPageDown(float factor) => value += factor * (slider.pageSize > 0 ? slider.pageSize : 20f);
    }

    /// <summary>Scrolls by moving its content (translate = -scrollOffset). Without a layout engine the scroll range
    /// is the content's style height/width less the viewport's when both are known, else unbounded above.</summary>
    public partial class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public enum NestedInteractionKind { Default, StopScrolling, ForwardScrolling }
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        readonly VisualElement content;
        Vector2 offset;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            hierarchy.Add(contentViewport);
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList(contentUssClassName);
            contentViewport.hierarchy.Add(content);
            horizontalScroller = new Scroller(0, float.MaxValue, v => scrollOffset = new Vector2(v, offset.y), SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller(0, float.MaxValue, v => scrollOffset = new Vector2(offset.x, v), SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            mode = scrollViewMode;
            RegisterCallback<WheelEvent>(OnWheel);
        }
        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public NestedInteractionKind nestedInteractionKind { get; set; }
        public float elasticity { get; set; } = 0.1f;
        public float scrollDecelerationRate { get; set; } = 0.135f;
        public float mouseWheelScrollSize { get; set; } = 18f;
        public float horizontalPageSize { get; set; } = -1;
        public float verticalPageSize { get; set; } = -1;
        public bool showHorizontal { get => horizontalScrollerVisibility == ScrollerVisibility.AlwaysVisible; set => horizontalScrollerVisibility = value ? ScrollerVisibility.AlwaysVisible : ScrollerVisibility.Auto; }
        public bool showVertical { get => verticalScrollerVisibility == ScrollerVisibility.AlwaysVisible; set => verticalScrollerVisibility = value ? ScrollerVisibility.AlwaysVisible : ScrollerVisibility.Auto; }

        float Max(bool horizontal)
        {
            float c = horizontal ? content.layout.width : content.layout.height, v = horizontal ? contentViewport.layout.width : contentViewport.layout.height;
            return c > 0 && v > 0 ? Math.Max(0, c - v) : float.MaxValue;
        }
        public Vector2 scrollOffset
        {
            get => offset;
            set
            {
                var v = new Vector2(Mathf.Clamp(value.x, 0, Max(true)), Mathf.Clamp(value.y, 0, Max(false)));
                if (v == offset) return;
                offset = v;
                horizontalScroller.slider.SetValueWithoutNotify(v.x);
                verticalScroller.slider.SetValueWithoutNotify(v.y);
                content.style.translate = new Translate(-v.x, -v.y);
            }
        }
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            var p = child.worldBound.position - content.worldBound.position;
            scrollOffset = new Vector2(mode == ScrollViewMode.Vertical ? offset.x : p.x, mode == ScrollViewMode.Horizontal ? offset.y : p.y);
        }
        void OnWheel(WheelEvent e)
        {
            var old = offset;
            if (mode == ScrollViewMode.Horizontal) scrollOffset = offset + new Vector2(e.delta.y * mouseWheelScrollSize, 0);
            else scrollOffset = offset + new Vector2(e.delta.x * mouseWheelScrollSize, e.delta.y * mouseWheelScrollSize);
            if (offset != old) e.StopPropagation();
        }
    }

    // ---- manipulators ----
    public partial interface IManipulator { VisualElement target { get; set; } }

    public abstract partial class Manipulator : IManipulator
    {
        VisualElement targetValue;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target
        {
            get => targetValue;
            set { if (targetValue != null) UnregisterCallbacksFromTarget(); targetValue = value; if (targetValue != null) RegisterCallbacksOnTarget(); }
        }
    }

    public partial struct ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public bool Matches(IMouseEvent e) => e != null && e.button == (int)button && HasModifiers(e.modifiers) && (clickCount == 0 || e.clickCount >= clickCount);
        public bool Matches(IPointerEvent e) => e != null && e.button == (int)button && HasModifiers(e.modifiers) && (clickCount == 0 || e.clickCount >= clickCount);
        bool HasModifiers(EventModifiers m) => (m & modifiers) == modifiers;
        public bool Equals(ManipulatorActivationFilter o) => button == o.button && modifiers == o.modifiers && clickCount == o.clickCount;
        public override bool Equals(object o) => o is ManipulatorActivationFilter f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(button, modifiers, clickCount);
    }

    public abstract partial class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; private set; } = new List<ManipulatorActivationFilter>();
        protected bool CanStartManipulation(IMouseEvent e) => activators.Count == 0 || activators.Any(a => a.Matches(e));
        /// <summary>
        /// Any non-null event passes here. Unity also requires the event's button to match the
        /// activator that started the manipulation.
        /// </summary>
        protected bool CanStopManipulation(IMouseEvent e) => e != null;
    }

    public abstract partial class PointerManipulator : MouseManipulator
    {
        protected bool CanStartManipulation(IPointerEvent e) => activators.Count == 0 || activators.Any(a => a.Matches(e));
        protected bool CanStopManipulation(IPointerEvent e) => e != null;
    }

    /// <summary>Presses on PointerDown, releases on PointerUp/Cancel, and invokes its handlers on the ClickEvent
    /// that reaches its target (one Clickable per click: the innermost one).</summary>
    public partial class Clickable : PointerManipulator
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EventBase, object> handled = new System.Runtime.CompilerServices.ConditionalWeakTable<EventBase, object>();
        readonly Action singleHandler;
        readonly Action<EventBase> eventHandler;
        public event Action<EventBase> clickedWithEventInfo;
        public event Action clicked;
        public Vector2 lastMousePosition { get; private set; }
        protected bool active { get; set; }
        public Clickable(Action handler) { singleHandler = handler; activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse }); }
        public Clickable(Action<EventBase> handler) { eventHandler = handler; activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse }); }
        /// <summary>
        /// The delay and interval are ignored in this stub, so the handler runs once per click. In
        /// Unity such a Clickable repeats the action at that interval while the press is held past
        /// the delay.
        /// </summary>
        public Clickable(Action handler, long delay, long interval) : this(handler) { }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<ClickEvent>(OnClick);
        }
        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<ClickEvent>(OnClick);
            active = false;
        }
        void OnPointerDown(PointerDownEvent e)
        {
            if (!CanStartManipulation(e) || !target.enabledInHierarchy) return;
            active = true; lastMousePosition = e.position;
            target.CapturePointer(e.pointerId);
        }
        void OnPointerUp(PointerUpEvent e)
        {
            if (!active) return;
            active = false; lastMousePosition = e.position;
            target.ReleasePointer(e.pointerId);
        }
        void OnPointerCancel(PointerCancelEvent e) { active = false; target.ReleasePointer(e.pointerId); }
        void OnClick(ClickEvent e)
        {
            if (!target.enabledInHierarchy || !CanStartManipulation(e) || handled.TryGetValue(e, out _)) return;
            handled.Add(e, this);
            lastMousePosition = e.position;
            Invoke(e);
        }
        protected void Invoke(EventBase evt)
        {
            singleHandler?.Invoke();
            eventHandler?.Invoke(evt);
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
        /// <summary>Runs the handlers as a click would (for the driver).</summary>
        public void SimulateSingleClick(EventBase evt, int delayMs = 100) => Invoke(evt);
    }
}
