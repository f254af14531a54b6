/*
 * Pass screen contract: PassFeature unlock checks, preloading with an optional failure callback,
 * and a call check.
 */
using System;
using System.Runtime.CompilerServices;

#nullable disable
public interface IPassScreen
{
  bool IsFeatureUnlocked(PassFeature feature);

  void PreloadPass(Action onPreloadDone, Action onFailed = null);

  void CheckAndShowCall();
}
