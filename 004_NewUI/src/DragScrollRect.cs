/*
 * Scroll view that hands a drag to the enclosing DraggablePopup when the list is at its top or is
 * shorter than the viewport, so pulling on unscrolled content also moves the popup. The first
 * qualifying OnDrag starts the popup drag and later ones continue it, while base scrolling still
 * runs every time.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DragScrollRect : ScrollRect
{
	private DraggablePopup draggablePopup;

	private bool hasBeginParentDrag;

	public void OnEnable()
	{
		draggablePopup = GetComponentInParent<DraggablePopup>();
		base.OnEnable();
	}

	public override void OnBeginDrag(PointerEventData eventData)
	{
		// Reset on every new gesture, so the popup only ends a drag that it was sent a start for.
		hasBeginParentDrag = false;
		base.OnBeginDrag(eventData);
	}

	public override void OnDrag(PointerEventData eventData)
	{
		if (base.verticalNormalizedPosition >= 1f || base.content.rect.height < base.viewport.rect.height)
		{
			if (draggablePopup != null)
			{
				if (hasBeginParentDrag)
				{
					draggablePopup.OnDrag(eventData);
				}
				else
				{
					draggablePopup.OnBeginDrag(eventData);
					hasBeginParentDrag = true;
				}
			}
		}
		base.OnDrag(eventData);
	}

	public override void OnEndDrag(PointerEventData eventData)
	{
		if (hasBeginParentDrag && draggablePopup != null)
		{
			draggablePopup.OnEndDrag(eventData);
		}
		base.OnEndDrag(eventData);
	}
}
