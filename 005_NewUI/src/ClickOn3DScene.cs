/*
 * Turns mouse input into hover, click and long-click calls on 3D objects. Every frame, Update
 * raycasts from the camera and ignores the ray when uGUI or a UI Toolkit element is under the
 * pointer. It moves the hover to the hit object, then tracks one press from button down to button
 * up. The dispatch methods pass each event to the first matching component found on the object or
 * its parents.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

/// <summary>
/// Pointer input on the 3D scene: hovers, clicks and long clicks on the colliders tagged
/// Clickable or LongClickable, unless the pointer is over the UI.
/// </summary>
public class ClickOn3DScene : MonoBehaviour
{
    /// <summary>
    /// A LongClickable press held this long fires the long click once.
    /// </summary>
    const float LongClickSeconds = 0.5f;
    /// <summary>
    /// A release farther than this from the press point is not a click.
    /// </summary>
    const float ClickMovePixels = 12f;

    /// <summary>
    /// When unset, Camera.main is used.
    /// </summary>
    [SerializeField] private Camera sceneCamera;

    private GameObject hovered;
    private GameObject pressed;
    private float pressTime;
    private Vector3 pressPosition;
    private bool longClickDone;

    /// <summary>Off while the scene drags or animates; the hovered object is let go.</summary>
    public bool CanHover
    {
        get { return canHover; }
        // Turning hover off ends the current hover at once, rather than on the next frame.
        set { canHover = value; if (!value) SetHovered(null); }
    }
    private bool canHover = true;

    /// <summary>
    /// True when a UI Toolkit element (not a panel's bare root) is under this screen point.
    /// </summary>
    public static bool PointerOverUITK(Vector2 screenPos)
    {
        foreach (UIDocument doc in FindObjectsOfType<UIDocument>())
        {
            VisualElement root = doc.rootVisualElement;
            if (root == null || root.panel == null) continue;
            // Input's y counts from the bottom of the screen while the panel's counts from the
            // top, hence the flip.
            Vector2 p = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
            VisualElement picked = root.panel.Pick(p);
            // A pick that lands only on a document's root does not block the scene.
            if (picked != null && picked != root) return true;
        }
        return false;
    }

    private Camera Cam { get { return sceneCamera != null ? sceneCamera : Camera.main; } }

    private GameObject Raycast()
    {
        if (Cam == null) return null;
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return null;
        if (PointerOverUITK(Input.mousePosition)) return null;
        RaycastHit hit;
        if (!Physics.Raycast(Cam.ScreenPointToRay(Input.mousePosition), out hit)) return null;
        GameObject go = hit.collider.gameObject;
        // Only the hit collider's own tag is checked, not its parents'.
        return go.CompareTag("Clickable") || go.CompareTag("LongClickable") ? go : null;
    }

    private void Update()
    {
        GameObject target = Raycast();
        if (canHover) SetHovered(target);

        // The press keeps its target even when it is null, so no click or long click follows.
        if (Input.GetMouseButtonDown(0))
        {
            pressed = target;
            pressTime = Time.unscaledTime;
            pressPosition = Input.mousePosition;
            longClickDone = false;
        }
        else if (pressed != null && Input.GetMouseButton(0))
        {
            float held = Time.unscaledTime - pressTime;
            // Only LongClickable objects report progress: a parent card gets the held time every
            // frame until the threshold.
            if (!longClickDone && pressed.CompareTag("LongClickable"))
            {
                CardPrefab card = pressed.GetComponentInParent<CardPrefab>();
                if (card != null) card.DuringLongClick(held);
                if (held >= LongClickSeconds)
                {
                    longClickDone = true;
                    LongClick(pressed);
                }
            }
        }
        else if (pressed != null && Input.GetMouseButtonUp(0))
        {
            // Releasing over another object, after a long click or after moving too far cancels
            // the click.
            if (!longClickDone && target == pressed && (Input.mousePosition - pressPosition).magnitude <= ClickMovePixels) Click(pressed);
            pressed = null;
        }
    }

    private void SetHovered(GameObject go)
    {
        // Hovering the same object again sends nothing.
        if (go == hovered) return;
        if (hovered != null) Hover(hovered, false);
        hovered = go;
        if (hovered != null) Hover(hovered, true);
    }

    private void Hover(GameObject go, bool on)
    {
        // The first handler found takes the event. A disabled LevitateOnHover is passed over, so
        // the card below it gets the hover.
        ClanIconInCardPrefab icon = go.GetComponent<ClanIconInCardPrefab>();
        if (icon != null) { if (on) icon.OnHover(Cam); else icon.OnUnhover(); return; }
        LevitateOnHover levitate = go.GetComponentInParent<LevitateOnHover>();
        if (levitate != null && levitate.enabled) { if (on) levitate.OnHover(Cam); else levitate.OnUnhover(); return; }
        CardPrefab card = go.GetComponentInParent<CardPrefab>();
        if (card != null) { if (on) card.OnHover(); else card.OnUnhover(); return; }
        RiftCardPrefab riftCard = go.GetComponentInParent<RiftCardPrefab>();
        if (riftCard != null) { if (on) riftCard.OnHover(); else riftCard.OnUnhover(); return; }
        RiftPerkPrefab perk = go.GetComponentInParent<RiftPerkPrefab>();
        if (perk != null) { if (on) perk.OnHover(); else perk.OnUnhover(); }
    }

    private void Click(GameObject go)
    {
        ClanIconInCardPrefab icon = go.GetComponent<ClanIconInCardPrefab>();
        if (icon != null) { icon.OnClick(); return; }
        CardPrefab card = go.GetComponentInParent<CardPrefab>();
        if (card != null) { card.OnClick(); return; }
        RiftCardPrefab riftCard = go.GetComponentInParent<RiftCardPrefab>();
        if (riftCard != null) { riftCard.OnClick(); return; }
        RiftPerkPrefab perk = go.GetComponentInParent<RiftPerkPrefab>();
        if (perk != null) perk.OnClick();
    }

    /// <summary>
    /// Only clan icons and cards answer a long click.
    /// </summary>
    private void LongClick(GameObject go)
    {
        ClanIconInCardPrefab icon = go.GetComponent<ClanIconInCardPrefab>();
        if (icon != null) { icon.OnLongClick(); return; }
        CardPrefab card = go.GetComponentInParent<CardPrefab>();
        if (card != null) card.OnLongClick();
    }
}
