/*
 * Hover lifts the card along its local z axis with a LeanTween. Update then tilts it toward the
 * mouse each frame until unhover tweens position and rotation back to zero. The tween ids are
 * shared state: Cancel stops whichever one is running before a new move starts, so a quick hover
 * and unhover do not fight over the axis. Settle brings the card back when moving or turning is
 * switched off mid-hover.
 */
using UnityEngine;

/// <summary>
/// Lifts a card toward the camera and turns it to the pointer while it is hovered, then lets it
/// back down. Moving and turning can each be switched off (instantly or with the settle tween).
/// </summary>
public class LevitateOnHover : MonoBehaviour
{
    [SerializeField] private float lift = 1.5f;
    [SerializeField] private float maxTilt = 10f;
    [SerializeField] private float seconds = 0.15f;

    private bool shouldMove = true;
    private bool shouldRotate = true;
    private bool hovered;
    private Camera hoverCamera;
    /// <summary>
    /// A value of -1 means no tween. UnhoverTweenID is reset by its tween's completion callback, so
    /// other code can read it to tell whether the card is still coming down.
    /// </summary>
    private int hoverTweenID = -1;

    public bool IsFlipped { get; set; }
    public int UnhoverTweenID { get; set; } = -1;

    private CardPrefab Card { get { return GetComponent<CardPrefab>(); } }

    public void SetShouldMoveWhenHovering(bool should, bool instant = false)
    {
        shouldMove = should;
        if (!should && hovered) Settle(instant, true, false);
    }

    public void SetShouldRotateWhenHovering(bool should, bool instant = false)
    {
        shouldRotate = should;
        if (!should && hovered) Settle(instant, false, true);
    }

    public void OnHover(Camera cam = null)
    {
        // A disabled component ignores hovers. OnUnhover checks only hovered, so a card lifted
        // before it was disabled still comes back down.
        if (!enabled) return;
        hovered = true;
        hoverCamera = cam != null ? cam : Camera.main;
        Cancel();
        if (shouldMove)
            hoverTweenID = LeanTween.moveLocalZ(gameObject, -lift, seconds).setEase(LeanTweenType.easeOutQuad).uniqueId;
        if (Card != null) Card.OnHover();
    }

    public void OnUnhover()
    {
        if (!hovered) return;
        hovered = false;
        Cancel();
        if (shouldMove)
            UnhoverTweenID = LeanTween.moveLocalZ(gameObject, 0f, seconds).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => UnhoverTweenID = -1).uniqueId;
        if (shouldRotate && !IsFlipped) LeanTween.rotateLocal(gameObject, Vector3.zero, seconds);
        if (Card != null) Card.OnUnhover();
    }

    private void Update()
    {
        // The card leans toward the pointer, at most maxTilt degrees on each axis.
        if (!hovered || !shouldRotate || IsFlipped || hoverCamera == null) return;
        Vector3 screen = hoverCamera.WorldToScreenPoint(transform.position);
        // Worked example: the pointer 192 px right of the card on a 1920 px screen gives d.x =
        // 0.1, a yaw of -6 degrees. At 0.2 it would be -12, clamped to -10 with the default
        // maxTilt.
        Vector2 d = new Vector2((Input.mousePosition.x - screen.x) / Mathf.Max(1f, Screen.width), (Input.mousePosition.y - screen.y) / Mathf.Max(1f, Screen.height));
        transform.localRotation = Quaternion.Euler(Mathf.Clamp(d.y * 60f, -maxTilt, maxTilt), Mathf.Clamp(-d.x * 60f, -maxTilt, maxTilt), 0f);
    }

    private void Cancel()
    {
        if (hoverTweenID != -1) { LeanTween.cancel(hoverTweenID); hoverTweenID = -1; }
        if (UnhoverTweenID != -1) { LeanTween.cancel(UnhoverTweenID); UnhoverTweenID = -1; }
    }

    private void Settle(bool instant, bool position, bool rotation)
    {
        Cancel();
        if (position)
        {
            if (instant) { Vector3 p = transform.localPosition; p.z = 0f; transform.localPosition = p; }
            else UnhoverTweenID = LeanTween.moveLocalZ(gameObject, 0f, seconds).setOnComplete(() => UnhoverTweenID = -1).uniqueId;
        }
        // A flipped card keeps its rotation.
        if (rotation && !IsFlipped)
        {
            if (instant) transform.localRotation = Quaternion.identity;
            else LeanTween.rotateLocal(gameObject, Vector3.zero, seconds);
        }
    }
}
