/*
 * Loops a pulse while enabled: startSize to targetSize and back, 0.5 s per leg, repeating until
 * the iteration count passes bouncesBeforeDelay, then pausing delay seconds and restarting at
 * zero. OnDisable cancels whatever tweenID holds and restores startSize.
 */
using UnityEngine;

public class BounceThis : MonoBehaviour
{
	[SerializeField] private Vector3 startSize = Vector3.one;
	[SerializeField] private Vector3 targetSize;
	
	[SerializeField] private int bouncesBeforeDelay = 3;
	
	[SerializeField] private float delay;
	
	private int tweenID = -1;

	protected void OnEnable()
	{
		transform.localScale = startSize;	
		if(tweenID != -1)
		{
			LeanTween.cancel(tweenID,false);
			tweenID = -1;
		}
		
		Bounce();
	}
	
	private void Bounce(int iteration = 0)
	{
		if(!gameObject.activeSelf)
			return;
		
		tweenID = LeanTween.scale(gameObject, targetSize, 0.5f)
			.setEase(LeanTweenType.easeInOutSine)
			.setOnComplete(() =>
			{
				tweenID = LeanTween.scale(gameObject, startSize, 0.5f)
					.setEase(LeanTweenType.easeInOutSine)
					.setOnComplete(() =>
					{
						// With bouncesBeforeDelay 3, iterations 0 to 3 give four back-to-back
						// pulses before the pause.
						if(iteration >= bouncesBeforeDelay)
						{
							tweenID = LeanTween.delayedCall(delay, () =>
							{
								Bounce();
							}).uniqueId;
						}
						else
						{
							Bounce(iteration + 1);
						}
					}).uniqueId;
			}).uniqueId;
	}
	
	protected void OnDisable()
	{
		if(tweenID != -1)
		{
			LeanTween.cancel(tweenID,false);
			tweenID = -1;
		}
		transform.localScale = startSize;
	}
}
