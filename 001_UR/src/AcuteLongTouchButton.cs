using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Acute long touch button implementation
/// </summary>
public class AcuteLongTouchButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    /// <summary>
    /// Should pass drag scroll events to parent scrollview component
    /// </summary>
    [SerializeField]
    public bool shouldPassDragToParentScroll = false;

    /// <summary>
    /// Event to execute for touch events
    /// </summary>
    [SerializeField]
    public UnityEvent onTouch = null;

    /// <summary>
    /// Event to execute for long touch events
    /// </summary>
    [SerializeField]
    public UnityEvent onLongTouch = null;
    
    /// <summary>
    /// Event to execute during long touch events
    /// </summary>
    [SerializeField]
    public UnityEvent<float> duringLongTouch = null;

    /// <summary>
    /// Event to execute when leaving long touch events
    /// </summary>
    [SerializeField]
    public UnityEvent onLeaveLongTouch = null;

    /// <summary>
    /// Seconds to wait until it's a long touch event
    /// </summary>
    [SerializeField]
    private float longTouchTime = 0.5f;

    /// <summary>
    /// Touch timer
    /// </summary>
    private float touchTimer = 0.0f;
    
    /// <summary>
    /// Flag indicating if button is been pressed
    /// </summary>
    private bool isPointerDown = false;

    /// <summary>
    /// Flag indicating if dragging passed to the parent object
    /// </summary>
    private bool isDragging = false;

    /// <summary>
    /// On every frame timer increment
    /// </summary>
    public void Update()
    {
        // While a drag is handed to the parent scroll, the timer stays at zero, so a drag never
        // turns into a long touch.
        if (!isDragging)
        {
            if (isPointerDown)
            {
                touchTimer += Time.deltaTime;
                // Progress is elapsed over required time, so it reaches about 1 when the long
                // touch fires; 0.25 s of 0.5 s reports 0.5.
                duringLongTouch?.Invoke(touchTimer / longTouchTime);
            }
            else
            {
                touchTimer = 0.0f;
            }

            // Firing clears the pointer flag, so the long touch fires once per press and the later
            // pointer-up takes the leave branch instead of raising onTouch.
            if (touchTimer > longTouchTime)
            {
                onLongTouch?.Invoke();

                touchTimer = 0.0f;
                isPointerDown = false;
            }
        }
        else
        {
            touchTimer = 0.0f;
        }
    }

    /// <summary>
    /// On pointer down event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnPointerDown(PointerEventData eventData)
    {
        // Each press restarts the count from zero.
        touchTimer = 0.0f;
        isPointerDown = true;
    }
    
    /// <summary>
    /// On pointer exit event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving the button cancels the press, so a later pointer-up reports a leave rather than
        // a tap.
        touchTimer = 0.0f;
        isPointerDown = false;
    }

    /// <summary>
    /// On pointer up event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnPointerUp(PointerEventData eventData)
    {
        // A tap needs no drag in progress and a press still held, which rules out presses already
        // turned into a long touch or cancelled by exit.
        if (!isDragging && isPointerDown && touchTimer <= 1.0f)
        {
            onTouch?.Invoke();
        }
        else
        {
            onLeaveLongTouch?.Invoke();
        }

        touchTimer = 0.0f;
        isPointerDown = false;
    }

    /// <summary>
    /// On begin dragging button event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Without the pass-through flag, drag events are ignored and the press keeps timing.
        if (!shouldPassDragToParentScroll)
            return;

        touchTimer = 0.0f;
        isDragging = true;

        // Reports zero progress so any long-press indicator resets as the drag takes over.
        duringLongTouch?.Invoke(0.0f);

        // With no ScrollRect above, the drag ends here.
        if (GetComponentInParent<ScrollRect>() != null)
            GetComponentInParent<ScrollRect>().OnBeginDrag(eventData);
    }

    /// <summary>
    /// On end dragging button event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (!shouldPassDragToParentScroll)
            return;

        touchTimer = 0.0f;
        // Clearing the flag lets the next press be timed again; the pointer flag is left as it is.
        isDragging = false;

        if (GetComponentInParent<ScrollRect>() != null)
            GetComponentInParent<ScrollRect>().OnEndDrag(eventData);
    }

    /// <summary>
    /// On dragging button event
    /// </summary>
    /// <param name="eventData">Pointer event data</param>
    public void OnDrag(PointerEventData eventData)
    {
        if (!shouldPassDragToParentScroll)
            return;

        touchTimer = 0.0f;
        // Set on every drag frame as well, so the flag holds even when begin drag did not set it.
        isDragging = true;

        if (GetComponentInParent<ScrollRect>() != null)
            GetComponentInParent<ScrollRect>().OnDrag(eventData);
    }
}
