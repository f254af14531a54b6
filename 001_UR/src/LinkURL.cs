using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Opens web pages: the game's website by path, or any address, either in the in-app browser
/// (when the platform registered one) or in the system browser.
/// </summary>
public static class LinkURL
{
	/// <summary>
	/// external opens the system browser; otherwise the in-app browser is used when there is one.
	/// </summary>
	public static void OpenURL(string url, bool external = false)
	{
		if (string.IsNullOrEmpty(url)) return;
		IInAppBrowser browser = external ? null : Services.Find<IInAppBrowser>();
		if (browser != null) browser.LaunchUrl(url);
		else Application.OpenURL(url);
	}

	/// <summary>
	/// A path of the website, e.g. "/market/", under ServerConfig.WEBSITE_URL.
	/// </summary>
	public static void OpenSitePage(string path, bool external = false)
	{
		path = path ?? "";
		OpenURL(ServerConfig.WEBSITE_URL.TrimEnd('/') + (path.StartsWith("/") ? path : "/" + path), external);
	}

	/// <summary>
	/// An absolute address opens as is; anything else is a path of the website.
	/// </summary>
	public static void OpenMaybeSitePage(string urlOrPath)
	{
		if (string.IsNullOrEmpty(urlOrPath)) return;
		if (Regex.IsMatch(urlOrPath, @"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase)) OpenURL(urlOrPath);
		else OpenSitePage(urlOrPath);
	}
}
