/*
 * Opens the shared choice popup with an empty title for either shape of options.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;
using NewUI;

public class GenericSelectorPopup
{
	public static GenericSelectorPopup Instance = new GenericSelectorPopup();

	// Both options shapes (plain text list or sprite-keyed map) share one popup.
	public void ShowOptions(List<string> options, int currentSelected, Action<int> onSelect)
	{
		ChoicePopupView.Show("", options, currentSelected, onSelect);
	}

	public void ShowOptions(Dictionary<string, Sprite> options, int currentSelected, Action<int> onSelect)
	{
		// Keys and sprites are passed as parallel lists, so the index given to onSelect is a
		// position in the dictionary's enumeration order.
		ChoicePopupView.Show("", options.Keys.ToList(), options.Values.ToList(), currentSelected, onSelect);
	}
}
