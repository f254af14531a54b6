using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A key binding as KeyboardMng holds it: the data of a KeyboardAction component, or one built in
/// code. Two bindings with the same values are equal, so one built again from the same values
/// unregisters the first.
/// </summary>
public class KeyboardActionClass : IEquatable<KeyboardActionClass>
{
	public int Priority { get; }
	public KeyCode Key { get; }
	public UnityEvent Actions { get; }
	public bool IgnoreInputFields { get; }

	public KeyboardActionClass(int priority, KeyCode key, UnityEvent actions, bool ignoreInputFields)
	{
		Priority = priority;
		Key = key;
		Actions = actions;
		IgnoreInputFields = ignoreInputFields;
	}

	public bool Equals(KeyboardActionClass other)
	{
		return other != null && Priority == other.Priority && Key == other.Key && ReferenceEquals(Actions, other.Actions) && IgnoreInputFields == other.IgnoreInputFields;
	}

	public override bool Equals(object obj) { return Equals(obj as KeyboardActionClass); }

	public override int GetHashCode() { return HashCode.Combine(Priority, Key, Actions, IgnoreInputFields); }
}
