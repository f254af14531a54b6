/*
 * Relays a renderer's became-visible and became-invisible messages to multicast callbacks.
 * SetCallbacks adds to them and RemoveCallbacks removes the same delegates, so calling
 * SetCallbacks twice with one handler makes it fire twice.
 */
using System;
using UnityEngine;

public class VisibilityChecker : MonoBehaviour
{
	private Action onVisible;

	private Action onInvisible;

	public Action OnVisible => onVisible;

	public Action OnInvisible => onInvisible;

	private void OnBecameVisible()
	{
		if (onVisible != null)
		{
			onVisible();
		}
	}

	private void OnBecameInvisible()
	{
		if (onInvisible != null)
		{
			onInvisible();
		}
	}

	public void SetCallbacks(Action oV, Action oI)
	{
		onVisible = (Action)Delegate.Combine(onVisible, oV);
		onInvisible = (Action)Delegate.Combine(onInvisible, oI);
	}

	public void RemoveCallbacks(Action visible, Action invisible)
	{
		onVisible = (Action)Delegate.Remove(onVisible, visible);
		onInvisible = (Action)Delegate.Remove(onInvisible, invisible);
	}
}
