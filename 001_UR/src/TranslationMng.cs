/*
 * Translates UI text from per-locale .po resources into the language chosen in settings. The first
 * GetTranslatedText call parses the .po file of each supported locale into a dictionary. Each file
 * is read line by line, joining msgid and msgstr continuation lines until another line ends the
 * entry. Lookups try the exact text, then its uppercase form, and fall back to the input. The
 * remaining methods map the language setting or OS language to locale codes and indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TranslationMng : MonoBehaviour
{
	public static TranslationMng Instance;
	/// <summary>
	/// Set after all thirteen dictionaries are built; until then the first lookup builds them.
	/// </summary>
	private bool areTranslationsLoaded = false;
	private Dictionary<string, string> englishTranslation;
	private Dictionary<string, string> frenchTranslation;
	private Dictionary<string, string> deutschTranslation;
	private Dictionary<string, string> spanishTranslation;
	private Dictionary<string, string> italianTranslation;
	private Dictionary<string, string> portugueseTranslation;
	private Dictionary<string, string> japaneseTranslation;
	private Dictionary<string, string> koreanTranslation;
	private Dictionary<string, string> dutchTranslation;
	private Dictionary<string, string> polishTranslation;
	private Dictionary<string, string> russianTranslation;
	private Dictionary<string, string> simplifiedChineseTranslation;
	private Dictionary<string, string> traditionalChineseTranslation;

	// State Machine for the parser
	private bool isParsingID = false;
	private bool isParsingStr = false;

	public TranslationMng()
	{
		Instance = this;
	}

	/// <summary>
	/// A locale whose resource is missing gets an empty dictionary, so its lookups return the input
	/// text.
	/// </summary>
	private void LoadTranslations()
	{
		this.englishTranslation = this.GetTranslation("en");
		this.frenchTranslation = this.GetTranslation("fr");
		this.deutschTranslation = this.GetTranslation("de");
		this.spanishTranslation = this.GetTranslation("es");
		this.italianTranslation = this.GetTranslation("it");
		this.portugueseTranslation = this.GetTranslation("pt");
		this.japaneseTranslation = this.GetTranslation("ja");
		this.koreanTranslation = this.GetTranslation("ko");
		this.dutchTranslation = this.GetTranslation("nl");
		this.polishTranslation = this.GetTranslation("pl");
		this.russianTranslation = this.GetTranslation("ru");
		this.simplifiedChineseTranslation = this.GetTranslation("zh-Hans");
		this.traditionalChineseTranslation = this.GetTranslation("zh-Hant");
		this.areTranslationsLoaded = true;
	}

	/// <summary>
	/// For duplicate keys the first entry wins. Example: msgid "Play" adds "Play" and "PLAY"; a
	/// later msgid "PLAY" finds its key taken and is dropped.
	/// </summary>
	private static void AddEntry(Dictionary<string, string> translation, string original, string translated)
	{
		// Some Key already exists. Let's add the raw one only if there's no ambiguity
		if (translation.ContainsKey(original) == false)
		{
			translation.Add(original, translated);
		}

		// There must be one entry in uppercase, for on-demand uppercased text (imperfect hack but works)
		var upper = original.ToUpperInvariant();
		if (translation.ContainsKey(upper) == false)
		{
			translation.Add(upper, translated);
		}
	}

	private Dictionary<string, string> GetTranslation(string locale)
	{
		TextAsset asset = Resources.Load<TextAsset>("Languages/" + locale + "/DalraRix.po");
		var translation = new Dictionary<string, string>();
		if (asset == null)
		{
			return translation;
		}

		var reader = new StringReader(asset.text);
		string current_msgid = null;
		string current_msgstr = null;
		// The parse-state fields are shared across locales, so they are reset before each file.
		this.isParsingID = false;
		this.isParsingStr = false;
		string s = null;
		while ((s = reader.ReadLine()) != null)
		{
			if (s.StartsWith("msgid \""))
			{
				//Remove 'msgid' + the two quotes + unescape line breaks
				current_msgid = s.Substring(7, s.Length - 8).Replace("\\n", "\n").Replace("\\\"", "\"");
				this.isParsingID = true;
				this.isParsingStr = false;
			}
			else if (s.StartsWith("msgstr \""))
			{
				//Remove 'msgstr' + the two quotes + unescape line breaks
				current_msgstr = s.Substring(8, s.Length - 9).Replace("\\\"", "\"").Replace("\\n", "\n");
				this.isParsingID = false;
				this.isParsingStr = true;
			}

			// Continuation line of the msgid or msgstr being parsed
			else if (s.StartsWith("\""))
			{
				if (this.isParsingID) // We're iterating through a msgid
				{
					// A continuation line is taken without its surrounding quotes and appended to
					// whichever part was parsed last; with neither flag set it is ignored.
					current_msgid += s.Substring(1, s.Length - 2).Replace("\\n", "\n").Replace("\\\"", "\"");
				}
				else if (this.isParsingStr)
				{
					current_msgstr += s.Substring(1, s.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
				}
			}

			// Any other line ends the entry.
			// If some data is still recorded at this moment, we want to store it in the Dict
			else if (current_msgid != null && current_msgstr != null)
			{
				AddEntry(translation, current_msgid, current_msgstr);

				current_msgid = null;
				current_msgstr = null;
				this.isParsingID = false;
				this.isParsingStr = false;
			}
		}

		// We must reproduce the "last entry saving"
		if (current_msgid != null && current_msgstr != null)
		{
			AddEntry(translation, current_msgid, current_msgstr);

			current_msgid = null;
			current_msgstr = null;
			this.isParsingID = false;
			this.isParsingStr = false;
		}

		reader.Close();
		return translation;
	}

	/// <summary>
	/// Null or empty input is returned unchanged without loading the dictionaries.
	/// </summary>
	public string GetTranslatedText(string baseText)
	{
		if (string.IsNullOrEmpty(baseText))
		{
			return baseText;
		}

		if (this.areTranslationsLoaded == false)
		{
			this.LoadTranslations();
		}

		Dictionary<string, string> currentTranslation = null;
		// A language index that matches no case leaves the dictionary null, and the input text is
		// returned.
		switch ((GameConfig.SUPPORTED_LANGUAGES) SettingsMng.Instance.CurrentLanguageIndex)
		{
			case GameConfig.SUPPORTED_LANGUAGES.ENGLISH:
				currentTranslation = this.englishTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.FRENCH:
				currentTranslation = this.frenchTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.GERMAN:
				currentTranslation = this.deutschTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.SPANISH:
				currentTranslation = this.spanishTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.ITALIAN:
				currentTranslation = this.italianTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.PORTUGUESE:
				currentTranslation = this.portugueseTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.JAPANESE:
				currentTranslation = this.japaneseTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.KOREAN:
				currentTranslation = this.koreanTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.DUTCH:
				currentTranslation = this.dutchTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.POLISH:
				currentTranslation = this.polishTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.RUSSIAN:
				currentTranslation = this.russianTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.SIMPLIFIED_CHINESE:
				currentTranslation = this.simplifiedChineseTranslation;
				break;
			case GameConfig.SUPPORTED_LANGUAGES.TRADITIONAL_CHINESE:
				currentTranslation = this.traditionalChineseTranslation;
				break;
		}

		if (currentTranslation != null)
		{
			string translatedText;
			// The uppercase retry catches case variants: "play" is looked up as "PLAY", which
			// AddEntry created from msgid "Play".
			if (currentTranslation.TryGetValue(baseText, out translatedText) ||
			    currentTranslation.TryGetValue(baseText.ToUpperInvariant(), out translatedText))
			{
				// An empty msgstr counts as untranslated, so the base text is shown.
				if (translatedText.Length > 0)
				{
					return translatedText;
				}
			}
		}

		return baseText;
	}

	public string GetCurrentLocale()
	{
		// Any index outside the listed cases falls back to "en".
		switch ((GameConfig.SUPPORTED_LANGUAGES) SettingsMng.Instance.CurrentLanguageIndex)
		{
			case GameConfig.SUPPORTED_LANGUAGES.ENGLISH:
				return "en";
			case GameConfig.SUPPORTED_LANGUAGES.FRENCH:
				return "fr";
			case GameConfig.SUPPORTED_LANGUAGES.GERMAN:
				return "de";
			case GameConfig.SUPPORTED_LANGUAGES.SPANISH:
				return "es";
			case GameConfig.SUPPORTED_LANGUAGES.ITALIAN:
				return "it";
			case GameConfig.SUPPORTED_LANGUAGES.PORTUGUESE:
				return "pt";
			case GameConfig.SUPPORTED_LANGUAGES.KOREAN:
				return "ko";
			case GameConfig.SUPPORTED_LANGUAGES.JAPANESE:
				return "ja";
			case GameConfig.SUPPORTED_LANGUAGES.DUTCH:
				return "nl";
			case GameConfig.SUPPORTED_LANGUAGES.POLISH:
				return "pl";
			case GameConfig.SUPPORTED_LANGUAGES.RUSSIAN:
				return "ru";
			case GameConfig.SUPPORTED_LANGUAGES.SIMPLIFIED_CHINESE:
				return "zh-Hans";
			case GameConfig.SUPPORTED_LANGUAGES.TRADITIONAL_CHINESE:
				return "zh-Hant";
			default:
				return "en";
		}
	}

	/// <summary>
	/// English alone for language index 0, otherwise the current locale with English as fallback.
	/// </summary>
	/// <returns>The current locale header or en fallback.</returns>
	public string GetCurrentLocaleHeader()
	{
		if (SettingsMng.Instance.CurrentLanguageIndex == 0)
			return "en";
		// For example, French gives "fr,en".
		return GetCurrentLocale() + ",en";
	}

	/// <summary>
	/// Must match the order of "SUPPORTED_LANGUAGES". Defaults to 0.
	/// </summary>
	/// <returns>The OS locale.</returns>
	public int GetOSLocaleIndex()
	{
		// The returned positions do not follow the order of the cases: Spanish is 2, Portuguese 3
		// and German 4. Any unlisted system language returns 0.
		switch (Application.systemLanguage)
		{
			case SystemLanguage.English:
				return 0;
			case SystemLanguage.French:
				return 1;
			case SystemLanguage.German:
				return 4;
			case SystemLanguage.Spanish:
				return 2;
			case SystemLanguage.Italian:
				return 5;
			case SystemLanguage.Portuguese:
				return 3;
			case SystemLanguage.Japanese:
				return 6;
			case SystemLanguage.Korean:
				return 7;
			case SystemLanguage.Dutch:
				return 8;
			case SystemLanguage.Polish:
				return 9;
			case SystemLanguage.Russian:
				return 10;
			case SystemLanguage.ChineseSimplified:
				return 11;
			case SystemLanguage.ChineseTraditional:
				return 12;
			default: /* as if English as the 0 */ return 0;
		}
	}
}
