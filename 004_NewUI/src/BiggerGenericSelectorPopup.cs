/*
 * Declares a small value type that pairs a caller object, a back callback and a keyboard priority,
 * and a singleton grid selector that passes a name-to-sprite dictionary to ChoicePopupView.Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct OnBackAction
{
    public GameObject Caller;
    public Action OnBack;
    public int KeyboardPriority;

    public OnBackAction(GameObject c, Action oB, int kP)
    {
        Caller = c;
        OnBack = oB;
        KeyboardPriority = kP;
    }
}

/// <summary>
/// Grid selector of named sprite options, shown through ChoicePopupView.
/// </summary>
public class BiggerGenericSelectorPopup
{
    public static BiggerGenericSelectorPopup Instance = new BiggerGenericSelectorPopup();

    public void ShowOptions(Dictionary<string, Sprite> options, int currentSelected, Action<int> onSelect)
    {
        // Keys and Values come from the same dictionary, so entry i of the name list matches entry
        // i of the sprite list; onSelect receives that index.
        ChoicePopupView.Show("", options.Keys.ToList(), options.Values.ToList(), currentSelected, onSelect, null);
    }
}
