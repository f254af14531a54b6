// Stand-in helper for the driver: simulated pointer clicks, typing and keys on UI Toolkit elements.
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    public static class UIInput
    {
        /// <summary>Sends PointerDown, PointerUp then ClickEvent (all bubbling) at the element's centre, as a left
        /// click would; a disabled element gets nothing. Returns false when nothing was sent.</summary>
        public static bool Click(VisualElement element)
        {
            if (element == null || !element.enabledInHierarchy) return false;
            var at = element.worldBound.center;
            using (var e = PointerDownEvent.GetPooled(at)) { e.target = element; e.pressedButtons = 1; element.SendEvent(e); }
            using (var e = PointerUpEvent.GetPooled(at)) { e.target = element; element.SendEvent(e); }
            using (var e = ClickEvent.GetPooled(at)) { e.target = element; element.SendEvent(e); }
            return true;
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
