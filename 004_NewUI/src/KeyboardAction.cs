/*
 * Inspector-configured keyboard shortcut. While the component is enabled, its key, priority,
 * UnityEvent and input-field flag are registered with KeyboardMng, and disabling it unregisters a
 * newly built entry with the same values.
 */
using UnityEngine;
using UnityEngine.Events;
using UR;

public class KeyboardAction : MonoBehaviour
{
	[SerializeField]
	private int priority;

	[SerializeField]
	private KeyCode key;

	[SerializeField]
	private UnityEvent actions;

	[SerializeField]
	private bool ignoreInputFields;

	public int Priority => priority;

	public KeyCode Key => key;

	public UnityEvent Actions => actions;

	public bool IgnoreInputFields => ignoreInputFields;

	protected void OnEnable()
	{
		Register();
	}

	protected void OnDisable()
	{
		Unregister();
	}

	private void Register()
	{
		KeyboardMng.Instance.RegisterAction(new KeyboardActionClass(priority, key, actions, ignoreInputFields));
	}

	private void Unregister()
	{
		KeyboardMng.Instance.UnregisterAction(new KeyboardActionClass(priority, key, actions, ignoreInputFields));
	}
}
