using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A label whose text is built from parts, some translated (T_) and some shown as is (X_), and
/// rebuilt in the current language by Translate (SettingsMng calls it on every label when the
/// language changes). A label with no parts translates the text it was created with.
/// e.g. GetComponent&lt;Translatable&gt;().X_Start("+1 ").T_Add("per fight").Translate()
/// </summary>
public class Translatable : MonoBehaviour
{
	readonly List<KeyValuePair<string, bool>> parts = new List<KeyValuePair<string, bool>>();

	void Awake()
	{
		if (parts.Count == 0)
		{
			string initial = GetText();
			if (!string.IsNullOrEmpty(initial)) parts.Add(new KeyValuePair<string, bool>(initial, true));
		}
	}

	void Start()
	{
		Translate();
	}

	public Translatable T_Start(string key) { parts.Clear(); return T_Add(key); }

	public Translatable X_Start(string text) { parts.Clear(); return X_Add(text); }

	public Translatable T_Add(string key) { parts.Add(new KeyValuePair<string, bool>(key ?? "", true)); return this; }

	public Translatable X_Add(string text) { parts.Add(new KeyValuePair<string, bool>(text ?? "", false)); return this; }

	public void Translate()
	{
		var sb = new StringBuilder();
		foreach (var part in parts) sb.Append(part.Value ? T._(part.Key) : part.Key);
		SetText(sb.ToString());
	}

	string GetText()
	{
		var tmp = GetComponent<TMP_Text>();
		if (tmp != null) return tmp.text;
		var legacy = GetComponent<Text>();
		return legacy != null ? legacy.text : null;
	}

	void SetText(string text)
	{
		var tmp = GetComponent<TMP_Text>();
		if (tmp != null) { tmp.text = text; return; }
		var legacy = GetComponent<Text>();
		if (legacy != null) legacy.text = text;
	}
}
