/*
 * Forwards pointer enter and exit on a UI element to two UnityEvents set in the inspector. It also
 * fires the unhover event when the component is disabled, so listeners leave their hover state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class HoverButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    [SerializeField] private UnityEvent onHover;
    [SerializeField] private UnityEvent onUnhover;

    public void OnPointerEnter(PointerEventData eventData) {
        if (onHover != null) {
            onHover.Invoke();
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (onHover != null) {
            onUnhover.Invoke();
        }
    }

    public void OnDisable() {
        if (onUnhover != null) {
            onUnhover.Invoke();
        }
    }

}
