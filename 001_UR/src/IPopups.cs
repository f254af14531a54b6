/*
 * Contract for modal popups: message, yes/no, OK, custom-button and text-input variants. It also
 * offers a Closed event, timer and gauge updates, and both Hide and ForceHide.
 */
using System;
using System.Runtime.CompilerServices;

#nullable disable
public interface IPopups
{
  bool Live { get; }

  event Action Closed;

  void Show(string title, string content, bool force = false);

  void Show(string title, string content, Action yesCallback, Action noCallback, bool force = false);

  void ShowOk(string title, string content, string okText, Action onOk);

  void Show(
    string title,
    string content,
    Action onYes,
    Action onNo,
    string yesButtonText,
    string noButtonText,
    bool force = false);

  /// <summary>
  /// Text-input variant: the typed string goes to onValidate; password, bigInput and initialValue
  /// are optional.
  /// </summary>
  void Show(
    string title,
    string content,
    string placeholder,
    Action<string> onValidate,
    Action onCancel,
    bool password = false,
    bool force = false,
    bool bigInput = false,
    string initialValue = null);

  void RefreshTimer(int seconds);

  void SetGauge(float perOne, string text = "");

  void HideButtons();

  void Hide();

  void ForceHide();
}
