/*
 * While enabled, asks BackView to show a back button for this object, whose press invokes the
 * inspector-assigned backEvent; disabling the object hides the button again.
 */
using UnityEngine;
using UnityEngine.Events;

public class ShowBackButton : MonoBehaviour
{
	[SerializeField]
	private UnityEvent backEvent;

	public void OnEnable()
	{
		BackView.Instance.ShowBackButton(base.gameObject, OnBack);
	}

	public void OnDisable()
	{
		BackView.Instance.HideBackButton(base.gameObject);
	}

	public void OnBack()
	{
		if (backEvent != null)
		{
			backEvent.Invoke();
		}
	}
}
