using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The web sign-in session (IWebAuth): the login page opens in the platform's in-app browser
/// (IInAppBrowser) and comes back by deep link (DeepLinkMng). Where the platform registered no
/// in-app browser, Begin declines and ServerMng opens the default browser and polls instead.
/// </summary>
public class LoginWebAuth : IWebAuth
{
	static LoginWebAuth current;

	bool running;
	Action<WebAuthStatus, Dictionary<string, string>> onResult;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Register()
	{
		current = new LoginWebAuth();
		Services.Register<IWebAuth>(current);
	}

	/// <summary>
	/// Tells the login page that it runs in the in-app browser, so it ends on the deep link.
	/// </summary>
	public string CustomTabQueryParam { get { return "&inapp=1"; } }

	bool IWebAuth.IsRunning { get { return running; } }

	public static bool IsRunning { get { return current != null && current.running; } }

	public bool Begin(string url, Action<WebAuthStatus, Dictionary<string, string>> result)
	{
		IInAppBrowser browser = Services.Find<IInAppBrowser>();
		if (browser == null) return false;
		running = true;
		onResult = result;
		browser.LaunchUrl(url);
		return true;
	}

	void IWebAuth.ForceSettle() { Settle(WebAuthStatus.TimedOut); }

	/// <summary>
	/// Ends a session that gave no answer: the server is polled for the login.
	/// </summary>
	public static void ForceSettle() { if (current != null) current.Settle(WebAuthStatus.TimedOut); }

	/// <summary>
	/// The deep link brought the result back: the session ends without a callback, the login
	/// screen takes the parameters.
	/// </summary>
	public static void Returned() { if (current != null) { current.running = false; current.onResult = null; } }

	void Settle(WebAuthStatus status)
	{
		if (!running) return;
		running = false;
		Action<WebAuthStatus, Dictionary<string, string>> cb = onResult;
		onResult = null;
		Services.Find<IInAppBrowser>()?.Dismiss();
		if (cb != null) cb(status, null);
	}
}
