/*
 * Contract for toasts: plain text, text with an action label and callback, and a wave from a
 * sender by name and ID.
 */
using System;
using System.Runtime.CompilerServices;

#nullable disable
public interface IToasts
{
  bool Live { get; }

  void ShowToast(string text);

  void ShowActionToast(string text, string actionLabel, Action onAction);

  void ShowWave(string senderName, int senderID);
}
