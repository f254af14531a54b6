/*
 * Contract for the app-wide UI shell: layer cancelling, CJK font handling, orientation, intro and
 * transitions, settings and menus, post-process quality, and the Rift view.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

#nullable disable
public interface IUIShell
{
  bool IsTouch { get; }

  bool HasStackedLayer { get; }

  bool TryCancelTopLayer();

  /// <summary>
  /// The CJK calls take text to scan, no argument, or a language index, respectively.
  /// </summary>
  void ScanCjk(string text);

  void ApplyCjkIfWanted();

  void EnsureCjkForLanguage(int languageIndex);

  void ClearUICaches();

  void OrientForScene(string scene);

  void ReleaseOrientation();

  void PlayIntro(Action next);

  void HidePlayIntro();

  void HideBdTip();

  void ShowTransition(GameObject caller, Action onDone, bool dontClose);

  void CloseTransition();

  void ShowSettingsButtons();

  void HideSettingsButtons();

  void RefreshChatNotification();

  bool SettingsLive { get; }

  void ShowSettings();

  void ShowSmallMenu();

  void ShowHub(string section);

  void ApplyPostProcessQuality(int qualityIndex);

  void SetDebugViewVisible(bool visible);

  void ReloadActiveSection();

  bool RiftLive { get; }

  void ShowRiftPathFound(string message);
}
