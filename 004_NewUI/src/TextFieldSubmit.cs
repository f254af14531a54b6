using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Enter (or the keypad's) in a single-line text field submits it: the callback runs and
/// the field lets go of the focus, which also closes a touch keyboard.</summary>
public static class TextFieldSubmit
{
    public static void SubmitOnEnter(TextField field, Action onSubmit = null)
    {
        if (field == null) return;
        field.RegisterCallback<KeyDownEvent>(e =>
        {
            if (field.multiline || (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter)) return;
            e.StopPropagation();
            field.Blur();
            onSubmit?.Invoke();
        }, TrickleDown.TrickleDown);
    }
}
