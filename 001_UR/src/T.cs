using System;
using UnityEngine;

/// <summary>
/// Translation shorthand: T._("text {0}", arg) looks the text up in the current language through
/// TranslationMng, then formats it with the arguments. T._TAG marks a text as a key to translate
/// later, and returns it as is.
/// </summary>
public static class T
{
	public static string _(string text, params object[] args)
	{
		// Before TranslationMng and SettingsMng exist (early boot, tests) the source text is used.
		string translated = TranslationMng.Instance != null && SettingsMng.Instance != null
			? TranslationMng.Instance.GetTranslatedText(text) : text;
		if (translated == null || args == null || args.Length == 0) return translated;
		try { return string.Format(translated, args); }
		catch (FormatException)
		{
			// A translation with broken placeholders falls back to the source text.
			Debug.LogWarning("[T] bad format in translation of: " + text);
			try { return string.Format(text, args); } catch (FormatException) { return text; }
		}
	}

	public static string _TAG(string text)
	{
		return text;
	}
}
