/*
 * Contract for the screens shown during start-up: intro, a first loading bar set by value or by
 * step, terms and privacy acceptance, two-factor entry, and welcome-back or new-season notices,
 * with callbacks carrying the user's answer.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

#nullable disable
public interface IBootScreens
{
  void ShowIntro(Action complete);

  void ShowFirstLoading();

  void HideFirstLoading();

  void SetFirstLoading(float progress);

  void IncrementFirstLoading(float step);

  void SetFirstLoadingText();

  void ShowTermsOfUse(Action accepted);

  void ShowPrivacyPolicy(Action accepted);

  void Show2FA(Action<string> validate, Action onSkip, Action cancel, bool force);

  void ResetTutorial();

  void ShowWelcomeBack();

  void ShowNewSeason(bool missions);

  void AddBugReportLog(string log);
}
