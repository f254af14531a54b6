using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Deep links that open the game: the web login's return (code and state) goes to the login
/// screen, or waits until the login screen is up (DeliverPendingLogin).
/// </summary>
public static class DeepLinkMng
{
	static Dictionary<string, string> pendingLogin;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Init()
	{
		Application.deepLinkActivated += OnDeepLink;
		// A link that launched the game arrives before any scene.
		if (!string.IsNullOrEmpty(Application.absoluteURL)) OnDeepLink(Application.absoluteURL);
	}

	public static void OnDeepLink(string url)
	{
		Dictionary<string, string> parms = QueryParams(url);
		if (!parms.ContainsKey("code") && !parms.ContainsKey("state")) return;
		LoginWebAuth.Returned();
		pendingLogin = parms;
		if (LoginScreen.Instance != null) DeliverPendingLogin();
	}

	/// <summary>
	/// Hands a login link that came before the login screen to it, once.
	/// </summary>
	public static void DeliverPendingLogin()
	{
		if (pendingLogin == null || LoginScreen.Instance == null) return;
		Dictionary<string, string> parms = pendingLogin;
		pendingLogin = null;
		if (Application.platform == RuntimePlatform.IPhonePlayer) LoginScreen.Instance.OnLoginCompletedViaSafari(parms);
		else LoginScreen.Instance.OnLoginCompletedViaAndroid(parms);
	}

	// "game://login?code=a&state=b#x" gives code=a, state=b.
	static Dictionary<string, string> QueryParams(string url)
	{
		Dictionary<string, string> parms = new Dictionary<string, string>();
		int q = url != null ? url.IndexOf('?') : -1;
		if (q < 0) return parms;
		string query = url.Substring(q + 1);
		int hash = query.IndexOf('#');
		if (hash >= 0) query = query.Substring(0, hash);
		foreach (string pair in query.Split('&'))
		{
			int eq = pair.IndexOf('=');
			if (eq > 0) parms[pair.Substring(0, eq)] = UnityWebRequest.UnEscapeURL(pair.Substring(eq + 1));
		}
		return parms;
	}
}
