using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The client's version, languages and display options.
/// </summary>
public static class GameConfig
{
	public const string GAME_VERSION = "0.22.31";

	/// <summary>
	/// The order is the language index saved by SettingsMng (see TranslationMng.GetOSLocaleIndex).
	/// </summary>
	public enum SUPPORTED_LANGUAGES
	{
		ENGLISH, FRENCH, SPANISH, PORTUGUESE, GERMAN, ITALIAN, JAPANESE, KOREAN, DUTCH, POLISH, RUSSIAN,
		SIMPLIFIED_CHINESE, TRADITIONAL_CHINESE
	}

	/// <summary>
	/// Language names in SUPPORTED_LANGUAGES order, each in its own language.
	/// </summary>
	public static readonly List<string> LANGUAGES_SETTINGS_DISPLAYED = new List<string>
	{
		"English", "Français", "Español", "Português", "Deutsch", "Italiano", "日本語", "한국어", "Nederlands",
		"Polski", "Русский", "简体中文", "繁體中文"
	};

	public static readonly List<int> SUPPORTED_FPS = new List<int> { 30, 60, 120, 144, 240 };

	// Translation keys of the quality options, in SettingsMng's index order.
	public static readonly List<string> ANTI_ALIASING_SETTINGS_DISPLAYED = new List<string> { "Off", "FXAA", "MSAA" };
	public static readonly List<string> POST_PROCESS_QUALITY_SETTINGS_DISPLAYED = new List<string> { "Off", "Low", "Medium", "High" };
	public static readonly List<string> SHADOWS_QUALITY_SETTINGS_DISPLAYED = new List<string> { "Off", "Low", "Medium", "High", "Very high" };

	/// <summary>
	/// Window sizes offered in windowed mode, "widthxheight", smallest first.
	/// </summary>
	public static readonly string[] WINDOW_SIZES = { "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160" };

	const int MIN_WIDTH = 1280;
	const int MIN_HEIGHT = 720;

	/// <summary>
	/// The displays of the machine, as the engine lays them out; empty where it cannot tell.
	/// </summary>
	public static List<DisplayInfo> DISPLAY_INFOS
	{
		get
		{
			var displays = new List<DisplayInfo>();
			Screen.GetDisplayLayout(displays);
			return displays;
		}
	}

	public static bool WindowFits(int width, int height, DisplayInfo display)
	{
		return width <= display.width && height <= display.height;
	}

	public static bool MeetsMinimumResolution(int width, int height)
	{
		return width >= MIN_WIDTH && height >= MIN_HEIGHT;
	}
}
