/*
 * Holds a collectible sticker with a localized name and description. The constructor fills it from
 * the given data, then asks StickersDB for the stored record of the same id and applies that
 * through SetData too, so fields may change again when that callback runs. KeepRawData returns
 * true for this type. SetSpecificData turns the name and description dictionaries into
 * locale-keyed string maps, which the Name and Description getters read with a fallback to
 * English.
 */
using System;
using System.Collections.Generic;

public class Sticker : ServerObject
{

	// ------------------------------------------------------------
	// Attributs
	// ------------------------------------------------------------
	protected int id;
	protected int shaderID;
	protected string pictureURL;
	protected Dictionary<string,string> name;
	protected Dictionary<string,string> description;
	protected bool available;
	protected string availableDetails;
	protected bool unlocked;
	protected int unlockTime;
	protected string source;
	protected string sourceDetails;
	protected bool isExclusive;
	// Unlock cost in shards or in credits (0: not for sale); restriction 1 marks a sticker every player holds.
	protected int shard;
	protected int price;
	protected int restriction;
	// ------------------------
	protected override bool KeepRawData { get { return true; } }
	// ------------------------------------------------------------

	// ------------------------------------------------------------
	// PROPERTIES
	// ------------------------------------------------------------
	public int ID { get { return id; } }
	public int ShaderID{ get{ return shaderID; } }
	public string PictureURL { get { return pictureURL; } }
	public string Name {
		get
		{
			// A null map gives an empty string; otherwise the current locale's text is used when
			// present, else the en entry.
			if (name == null)
				return "";
			else if (name.ContainsKey(TranslationMng.Instance.GetCurrentLocale()))
				return name[TranslationMng.Instance.GetCurrentLocale()];
			else return name["en"]; // Default value
		}
	}
	public string Description
	{
		get
		{
			// Same lookup as Name: empty when unset, current locale first, then en.
			if (description == null)
				return "";
			else if (description.ContainsKey(TranslationMng.Instance.GetCurrentLocale()))
				return description[TranslationMng.Instance.GetCurrentLocale()];
			else return description["en"];// Default value
		}
	}
	public bool Available { get{ return available; } }
	public string AvailableDetails { get { return availableDetails; } }
	public bool Unlocked{ get{ return unlocked; } }
	public int UnlockTime { get { return unlockTime; } }
	public string Source { get { return source; } }
	public string SourceDetails { get { return sourceDetails; } }
	public bool IsExclusive { get { return isExclusive; } }
	public int Shard { get { return shard; } }
	public int Price { get { return price; } }
	public int Restriction { get { return restriction; } }

	// ------------------------------------------------------------
	// BUILDER
	// ------------------------------------------------------------

	public Sticker(Data data)
	{
		// Must run first: the id passed to StickersDB below comes from this data.
		SetData(data);

		// Fetch full data
		StickersDB.Instance.GetStickerData(id, (Data localData) =>
		{
			// The stored record goes through the same SetData path, so its values overwrite those
			// from the constructor's data for any key both contain.
			SetData(localData);
		});
	}

	// ------------------------------------------------------------
	// Fonction substantielles
	// ------------------------------------------------------------

	protected override void SetSpecificData(string key, object value)
	{
		if (key.Equals("name", StringComparison.OrdinalIgnoreCase))
		{
			// Create multilingual dictionary
			if(value is Dictionary<string, object>)
			{
				// Only a dictionary value replaces the map; any other form leaves the previous map
				// untouched.
				name = new Dictionary<string, string>();
				foreach (KeyValuePair<string, object> row in value as Dictionary<string, object>)
				{
					// Each value is stored through ToString, so a non-string value keeps its text
					// form.
					name.Add(row.Key, row.Value.ToString());
				}
			}
		}
		else if (key.Equals("description", StringComparison.OrdinalIgnoreCase))
		{
			// Create multilingual dictionary
			if(value is Dictionary<string, object>)
			{
				description = new Dictionary<string, string>();
				foreach (KeyValuePair<string, object> row in value as Dictionary<string, object>)
				{
					description.Add(row.Key, row.Value.ToString());
				}
			}
		}
	}


	/// <summary>
	/// The sticker as placed on the card back, with no placement: enough to unstick it.
	/// </summary>
	public StuckSticker GetAsStuckSticker()
	{
		// All placement values are zero; only the id is meaningful.
		return new StuckSticker(id, 0, 0, 0, 0);
	}

	public ShowcaseItem GetAsShowcaseItem()
	{
		// Wraps the sticker as a STICKER showcase item carrying only its id; the other arguments
		// are zero or empty.
		return new ShowcaseItem(ShowcaseItem.ITEM_TYPE.STICKER, id, 0, "", 0);
	}
}
