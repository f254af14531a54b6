using System;
using UnityEngine;

/// <summary>
/// The server's addresses and the client's identity. Every address comes from one setting, the
/// environment variable GAME_SERVER_URL (e.g. http://127.0.0.1:5080), from which the API, the web
/// login, the website, the status page and the sockets are derived; nothing names a host here.
/// </summary>
public static class ServerConfig
{
	public const string SERVER_URL_SETTING = "GAME_SERVER_URL";

	/// <summary>
	/// Account types that can be linked to a player; the values are the server's typeIDs.
	/// </summary>
	public enum EXTERNAL_ACCOUNT { FACEBOOK = 1, GOOGLE = 2, APPLE = 3, STEAM = 4, DISCORD = 5 }

	static string baseUrl;

	/// <summary>
	/// The setting without its trailing slash; empty (and an error logged once) when it is unset.
	/// </summary>
	public static string BASE_URL
	{
		get
		{
			if (baseUrl == null)
			{
				baseUrl = (Environment.GetEnvironmentVariable(SERVER_URL_SETTING) ?? "").Trim().TrimEnd('/');
				if (baseUrl.Length == 0) Debug.LogError("[ServerConfig] " + SERVER_URL_SETTING + " is not set: the game server cannot be reached.");
			}
			return baseUrl;
		}
	}

	public static string API_URL { get { return BASE_URL + "/api/"; } }
	public static string CLASSIC_API_URL { get { return BASE_URL + "/classic/"; } }
	public static string WEBLOGIN_URL { get { return BASE_URL + "/login/"; } }
	public static string WEBSITE_URL { get { return BASE_URL + "/"; } }
	public static string STATUS_URL { get { return BASE_URL + "/api/clientdata/"; } }
	// One socket endpoint speaks both the classic and the realtime (V2) protocol.
	public static string SOCKET_HOST { get { return SocketBase + "/socket"; } }
	public static string REALTIME_SOCKET_HOST { get { return SocketBase + "/socket"; } }

	// http becomes ws and https wss, on the same host and port.
	static string SocketBase
	{
		get
		{
			string b = BASE_URL;
			if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + b.Substring(8);
			if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + b.Substring(7);
			return b;
		}
	}

	// The classic OAuth pair is a setting too; the stand-in server accepts empty ones.
	public static string CONSUMER_KEY { get { return Environment.GetEnvironmentVariable("GAME_CONSUMER_KEY") ?? ""; } }
	public static string CONSUMER_SECRET { get { return Environment.GetEnvironmentVariable("GAME_CONSUMER_SECRET") ?? ""; } }

	public static string PLATFORM
	{
		get
		{
			switch (Application.platform)
			{
				case RuntimePlatform.OSXPlayer:
				case RuntimePlatform.OSXEditor: return "macos";
				case RuntimePlatform.LinuxPlayer:
				case RuntimePlatform.LinuxEditor: return "linux";
				case RuntimePlatform.Android: return "android";
				case RuntimePlatform.IPhonePlayer: return "ios";
				case RuntimePlatform.WebGLPlayer: return "webgl";
				default: return "windows";
			}
		}
	}

	/// <summary>
	/// A development build (GAME_DEV_BUILD=1) skips the status and version check.
	/// </summary>
	public static bool IsDevBuild()
	{
		return Environment.GetEnvironmentVariable("GAME_DEV_BUILD") == "1";
	}
}
