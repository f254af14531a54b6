/*
 * Shrinks a UI element to 90 percent of baseScale in 0.1 s on pointer down, and tweens it back on
 * pointer up or when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonEffect : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
	[SerializeField] private Vector3 baseScale = Vector3.one;	
	
	public void OnPointerDown(PointerEventData eventData)
	{
		LeanTween.scale(gameObject, baseScale * .9f, 0.1f);
	}
	
	public void OnPointerExit(PointerEventData eventData)
	{	
		LeanTween.scale(gameObject, baseScale, 0.1f);
	}
	
	public void OnPointerUp(PointerEventData eventData)
	{
		LeanTween.scale(gameObject, baseScale, 0.1f);
	}
}
