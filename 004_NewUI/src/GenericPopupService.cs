/*
 * Registers one instance as the IPopups service and forwards every popup call (message, yes/no,
 * OK, text input, timer, gauge, hiding) to whatever GenericPopupView.Instance currently holds. The
 * service keeps no state of its own, so the view owns all popup behaviour.
 */
using System;
using UnityEngine;

public class GenericPopupService : IPopups
{
    /// <summary>
    /// BeforeSceneLoad runs this before the first scene loads, so scene code can look up IPopups
    /// from the start.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        Services.Register<IPopups>(new GenericPopupService());
    }

    
    /// <summary>
    /// This is read again on each call rather than cached, so calls follow the current view
    /// instance.
    /// </summary>
    static GenericPopupView View => GenericPopupView.Instance;

    /// <summary>
    /// Other members use View without a null check, so this tells callers whether a view is there
    /// to receive calls.
    /// </summary>
    public bool Live => View != null;

    /// <summary>
    /// Handlers attach to the view that is current at that moment, so removal only works while that
    /// same view is still the instance.
    /// </summary>
    public event Action Closed
    {
        add => View.Closed += value;
        remove => View.Closed -= value;
    }

    public void Show(string title, string content, bool force = false) => View.Show(title, content, force);

    public void Show(string title, string content, System.Action onYes, System.Action onNo, bool force = false) =>
        View.Show(title, content, onYes, onNo, force);

    public void ShowOk(string title, string content, string okText, System.Action onOk) =>
        View.ShowOk(title, content, okText, onOk);

    public void Show(string title, string content, Action onYes, Action onNo, string yesButtonText, string noButtonText, bool force = false)=>
        View.Show(title, content, onYes, onNo,yesButtonText, noButtonText, force);

    public void Show(string title, string content, string placeholder, Action<string> onValidate, Action onCancel, bool password = false, bool force = false, bool bigInput = false, string initialValue = null) =>
        View.Show(title, content, placeholder, onValidate, onCancel, password, force, bigInput, initialValue);

    
    public void RefreshTimer(int seconds) => View.RefreshTimer(seconds);

    public void SetGauge(float perOne, string text = "") => View.SetGauge(perOne, text);

    public void HideButtons() => View.HideButtons();

    public void Hide() => View.Hide();
    
    public void ForceHide() => View.ForceHide();
}
