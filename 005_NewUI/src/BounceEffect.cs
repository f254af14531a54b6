/*
 * Plays a two-leg vertical bounce on a UI element with LeanTween: out to baseScaleY plus or minus
 * bounceMagnitude, then back to baseScaleY. Each public call caches the RectTransform, cancels the
 * chain tracked in tweenID, sets the pivot's y and starts the first leg, whose completion starts
 * the return leg.
 */
using UnityEngine;

public class BounceEffect : MonoBehaviour
{
	[SerializeField] private float baseScaleY = 1f;
	[SerializeField] private float bounceMagnitude = .2f;
	
	/// <summary>
	/// Id of whichever leg is running, or -1 once the return leg ends or after a cancel.
	/// </summary>
	private int tweenID = -1;
	private RectTransform rect;
	
	public void BouncePlus(bool setPivot = true)
	{
		CheckRect();		
		StopThisTween();
		
		if(setPivot)
			SyvoVia.SetPivot(rect, new Vector2(rect.pivot.x, 0f));
		else
			rect.pivot = new Vector2(rect.pivot.x,0f);

		// With the defaults the scale goes to 1.2 in 0.1 s, then back to 1.
		tweenID = LeanTween.scaleY(gameObject, baseScaleY + bounceMagnitude, 0.1f).setOnComplete(() => {
			tweenID = LeanTween.scaleY(gameObject, baseScaleY, 0.1f).setOnComplete(() => {
				tweenID = -1;
			}).uniqueId;
		}).uniqueId;
	}

	public void Bounce(bool setPivot = true, float duration = .1f, float delay = 0f)
	{
		CheckRect();		
		StopThisTween();
		
		if(setPivot)
			SyvoVia.SetPivot(rect, new Vector2(rect.pivot.x, .5f));
		else
			rect.pivot = new Vector2(rect.pivot.x, 0.5f);

		// The delay applies only to the first leg; both legs take duration seconds.
		tweenID = LeanTween.scaleY(gameObject, baseScaleY + bounceMagnitude, duration)
			.setOnComplete(() => 
			{
				tweenID = LeanTween.scaleY(gameObject, baseScaleY, duration).setOnComplete(() => {
					tweenID = -1;
				}).uniqueId;
			})
			.setDelay(delay).uniqueId;				
	}
	
	public void BounceMinus(bool setPivot = true)
	{
		CheckRect();		
		StopThisTween();
		
		if(setPivot)
			SyvoVia.SetPivot(rect, new Vector2(rect.pivot.x, 0f));
		else
			rect.pivot = new Vector2(rect.pivot.x,0f);

		tweenID = LeanTween.scaleY(gameObject, baseScaleY - bounceMagnitude, 0.1f).setOnComplete(() => {
			tweenID = LeanTween.scaleY(gameObject, baseScaleY, 0.1f).setOnComplete(() => {
				tweenID = -1;
			}).uniqueId;
		}).uniqueId;
	}
	
	private void StopThisTween()
	{
		if(tweenID != -1)
		{
			LeanTween.cancel(tweenID);
			tweenID = -1;
		}	
	}
	
	private void CheckRect()
	{
		if(rect == null)
			rect = GetComponent<RectTransform>();
	}
}
