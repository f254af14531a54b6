/*
 * Contract for browser-based sign-in. Begin takes a URL and returns a bool, and the result is
 * reported through onResult as a WebAuthStatus with a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable disable
public interface IWebAuth
{
  string CustomTabQueryParam { get; }

  bool IsRunning { get; }

  bool Begin(
    string url,
    Action<WebAuthStatus, Dictionary<string, string>> onResult);

  void ForceSettle();
}
