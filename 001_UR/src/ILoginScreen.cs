/*
 * Contract for the login screen: loader, blocked notice, web-login open and settle marks, and
 * Safari and Android completion calls whose deep-link parameters default to null.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable disable
public interface ILoginScreen
{
  bool Live { get; }

  void MarkWebLoginOpened();

  void MarkWebLoginSettled();

  void ShowLoader();

  void HideLoader();

  void ShowBlocked(string reason, long until, string appealURL);

  void OnLoginCompletedViaSafari(Dictionary<string, string> deepLinkParams = null);

  void OnLoginCompletedViaAndroid(Dictionary<string, string> deepLinkParams = null);
}
