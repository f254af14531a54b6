using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The data of a fight ability (id, unlock level, description).
/// </summary>
public class Ability : ServerObject
{
	private int id;
	private int unlockLevel;

	protected Dictionary<string, string> description;
	protected Dictionary<string, string> longDescription;

	// Single-entry caches of the localised descriptions, keyed on the source
	// dictionary and the locale.
	private TextCache descriptionCache;
	private TextCache longDescriptionCache;

	protected string descriptionInBattle;
	protected string longDescriptionInBattle;

	public int ID { get { return id; } }
	public int UnlockLevel { get { return unlockLevel; } }
	public string Description
	{
		// A null dictionary yields an empty string, but a dictionary with neither the current
		// locale nor "en" throws KeyNotFoundException.
		get { return description == null ? "" : Localised(description, ref descriptionCache); }
	}

	/// <summary>
	/// The localised long description of a fight ability.
	/// </summary>
	public string LongDescription
	{
		get { return longDescription == null ? "" : Localised(longDescription, ref longDescriptionCache); }
	}

	/// <summary>
	/// The localised string for the current language, falling back to English.
	/// </summary>
	/// <param name="source">The server dictionary.</param>
	/// <param name="cache">The single-entry cache of the description.</param>
	/// <returns>The clan glyphs substituted text.</returns>
	private static string Localised(Dictionary<string, string> source, ref TextCache cache)
	{
		// The locale is read again on every call, so a change of language invalidates the cached
		// text.
		string locale = TranslationMng.Instance.GetCurrentLocale();
		TextCache c = cache;
		// The source is compared by reference, so replacing the dictionary through SetSpecificData
		// also invalidates the cache.
		if (c != null && c.Source == source && c.Locale == locale)
			return c.Text;

		// The closing bracket is replaced after "[clan:", so "[clan:3]" becomes <sprite name="3">;
		// "[star" leaves its "]" to the earlier replace, so "[star]" becomes <sprite name="star">.
		string text = (source.ContainsKey(locale) ? source[locale] : source["en"])
			.Replace("[clan:", "<sprite name=\"")
			.Replace("]", "\">")
			.Replace("[star", "<sprite name=\"star");
		cache = new TextCache { Source = source, Locale = locale, Text = text };
		return text;
	}

	public string DescriptionInBattle
	{
		// A null text shows a placeholder that depends on whether this ability is the bonus; the
		// tag replacements match the ones in Localised.
		get { return descriptionInBattle == null ? (isBonus ? T._("No bonus") : T._("No ability")) : descriptionInBattle.Replace("[clan:", "<sprite name=\"").Replace("]", "\">").Replace("[star", "<sprite name=\"star"); }
	}

	public string LongDescriptionInBattle
	{
		get { return longDescriptionInBattle == null ? (isBonus ? T._("No bonus") : T._("No ability")) : longDescriptionInBattle.Replace("[clan:", "<sprite name=\"").Replace("]", "\">").Replace("[star", "<sprite name=\"star"); }
	}

	private AbilityData abilityData;
	public AbilityData AbilityData { get { return abilityData; } }
	private bool isBonus;

	/// <summary>
	/// The data of an ability.
	/// </summary>
	/// <param name="data">The data bank or folder containing the data of an ability.</param>
	/// <param name="bonus">A boolean which is true if the ability is the current bonus in battle, false else.</param>
	public Ability(Data data, bool bonus)
	{
		this.SetData(data);
		isBonus = bonus;
	}

	/// <summary>
	/// The data of an ability.
	/// </summary>
	/// <param name="data">A dictionnary containing the data of an ability.</param>
	/// <param name="bonus">A boolean which is true if the ability is the current bonus in battle, false else.</param>
	public Ability(Dictionary<string, object> data, bool bonus)
	{
		id = Convert.ToInt32(data["id"]);
		unlockLevel = Convert.ToInt32(data["unlockLevel"]);
		// The description and longDescription keys are required and must hold dictionaries,
		// otherwise this throws; abilityData stays null on this path.
		description = (data["description"] as Dictionary<string, object>).ToDictionary(k => k.Key, v => v.Value.ToString());
		longDescription = (data["longDescription"] as Dictionary<string, object>).ToDictionary(k => k.Key, v => v.Value.ToString());
		isBonus = bonus;
	}

	/// <summary>
	/// A basic data for an ability, which cannot be ever activated.
	/// </summary>
	/// <param name="desc">The English description of an ability.</param>
	/// <param name="bonus">A boolean which is true if the ability is the current bonus in battle, false else.</param>
	public Ability(string desc, bool bonus)
	{
		id = 0;
		unlockLevel = 0;
		description = new Dictionary<string, string>() { { "en", desc } };
		longDescription = new Dictionary<string, string>() { { "en", desc } };
		// This is the only constructor that always sets abilityData, built from a null Data.
		abilityData = new AbilityData(null);
		isBonus = bonus;
	}

	protected override void SetSpecificData(string key, object value)
	{
		if (key.Equals("abilityData", StringComparison.OrdinalIgnoreCase))
			abilityData = new AbilityData(new Data(value));
		else if (key.Equals("description", StringComparison.OrdinalIgnoreCase))
		{
			if (value is Dictionary<string, object>)
			{
				description = new Dictionary<string, string>();
				foreach(var pair in value as Dictionary<string, object>)
				{
					description.Add(pair.Key, pair.Value.ToString());
				}
			}
			else
			{
				// A plain string value, as opposed to a dictionary of locales, is the in-battle
				// text, and the localised descriptions stay untouched.
				descriptionInBattle = value.ToString();
			}
		}
		else if (key.Equals("longDescription", StringComparison.OrdinalIgnoreCase))
		{
			if (value is Dictionary<string, object>)
			{
				longDescription = new Dictionary<string, string>();
				foreach(var pair in value as Dictionary<string, object>)
				{
					longDescription.Add(pair.Key, pair.Value.ToString());
				}
			}
			else
			{
				longDescriptionInBattle = value.ToString();
			}
		}

		// The base class still gets every key, including the ones handled above.
		base.SetSpecificData(key, value);
	}

	private sealed class TextCache
	{
		public Dictionary<string, string> Source;
		public string Locale;
		public string Text;
	}
}
