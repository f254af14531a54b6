// Stand-in helper for the driver: simulated pointer clicks and hovers, typing and keys on UI Toolkit elements.
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    public static class UIInput
    {
        /// <summary>Sends PointerDown, PointerUp then ClickEvent (all bubbling) at the element's centre (or at a
        /// point in panel space), as a left click would; a disabled element gets nothing. Returns false when
        /// nothing was sent.</summary>
        public static bool Click(VisualElement element, Vector2? point = null)
        {
            if (element == null || !element.enabledInHierarchy) return false;
            var at = point ?? element.worldBound.center;
            using (var e = PointerDownEvent.GetPooled(at)) { e.target = element; e.pressedButtons = 1; element.SendEvent(e); }
            using (var e = PointerUpEvent.GetPooled(at)) { e.target = element; element.SendEvent(e); }
            using (var e = ClickEvent.GetPooled(at)) { e.target = element; element.SendEvent(e); }
            return true;
        }

        static VisualElement hovered;

        /// <summary>Moves the pointer onto the element's centre: PointerLeave/MouseLeave to the elements it leaves
        /// (the last hovered one and its ancestors that do not hold the new one), PointerOut/MouseOut then
        /// PointerOver/MouseOver (bubbling), PointerEnter/MouseEnter to the elements it enters (outermost first),
        /// then PointerMove/MouseMove.</summary>
        public static void Hover(VisualElement element)
        {
            if (element == null) return;
            var at = element.worldBound.center;
            var left = Chain(hovered); var entered = Chain(element);
            var old = hovered;
            hovered = element;
            if (old == element) { Send<PointerMoveEvent, MouseMoveEvent>(element, at); return; }
            foreach (var e in left) if (!entered.Contains(e)) Send<PointerLeaveEvent, MouseLeaveEvent>(e, at);
            if (old != null) Send<PointerOutEvent, MouseOutEvent>(old, at);
            Send<PointerOverEvent, MouseOverEvent>(element, at);
            for (int i = entered.Count - 1; i >= 0; i--) if (!left.Contains(entered[i])) Send<PointerEnterEvent, MouseEnterEvent>(entered[i], at);
            Send<PointerMoveEvent, MouseMoveEvent>(element, at);
        }
        static System.Collections.Generic.List<VisualElement> Chain(VisualElement e)
        {
            var list = new System.Collections.Generic.List<VisualElement>();
            for (; e != null; e = e.hierarchy.parent) list.Add(e);
            return list;
        }
        static void Send<TPointer, TMouse>(VisualElement target, Vector2 at) where TPointer : PointerEventBase<TPointer>, new() where TMouse : MouseEventBase<TMouse>, new()
        {
            using (var e = PointerEventBase<TPointer>.GetPooled(at)) { e.target = target; target.SendEvent(e); }
            using (var m = MouseEventBase<TMouse>.GetPooled()) { m.mousePosition = at; m.target = target; target.SendEvent(m); }
        }

        /// <summary>Sets the field's value as typing would (a ChangeEvent when the value changes and the field is on
        /// a panel), focusing it first.</summary>
        public static void Type(TextField field, string text)
        {
            if (field == null) return;
            if (field.focusable && field.panel != null) field.Focus();
            using (var e = InputEvent.GetPooled(field.value, text)) { e.target = field; field.SendEvent(e); }
            field.value = text;
        }

        /// <summary>Sends KeyDownEvent then KeyUpEvent (bubbling) to the element.</summary>
        public static void Key(VisualElement element, KeyCode key, char character = '\0')
        {
            if (element == null) return;
            using (var e = KeyDownEvent.GetPooled(character, key, EventModifiers.None)) { e.target = element; element.SendEvent(e); }
            using (var e = KeyUpEvent.GetPooled(character, key, EventModifiers.None)) { e.target = element; element.SendEvent(e); }
        }
    }
}
