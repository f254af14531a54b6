/*
 * Holds the shop's promotion gauge as read from a Data object: the constructor hands the data to
 * SetData, and SetSpecificData builds the drop rates and converts the chest lines and the
 * potential characters through ShopContent helpers.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The promotion gauge of the shop: filled by buying packs, it opens a chest once full.
/// </summary>
public class PromoGauge : ServerObject {
	private string title;
	private string pictureURL;
	private string textureURL;
	private int currentValue;
	private int maxValue;
	private long endTimestamp;
	private string exclusiveContent;
	private string immortalContent;
	private DropRates dropRates;
	/// <summary>
	/// Null until its key arrives, like potentialsCharacters.
	/// </summary>
	private List<string> chestContent;
	private List<Card> potentialsCharacters;

	public string Title { get { return title; } }
	public string PictureURL { get { return pictureURL; } }
	public string TextureURL { get { return textureURL; } }
	public int CurrentValue { get { return currentValue; } }
	public int MaxValue { get { return maxValue; } }
	public long EndTimestamp { get { return endTimestamp; } }
	public string ExclusiveContent { get { return exclusiveContent; } }
	public string ImmortalContent { get { return immortalContent; } }
	public DropRates DropRates { get { return dropRates; } }
	/// <summary>What the chest holds, one line each.</summary>
	public List<string> ChestContent { get { return chestContent; } }
	public List<Card> PotentialsCharacters { get { return potentialsCharacters; } }

	public PromoGauge(Data data) {
		SetData(data);
	}

	/// <summary>
	/// The switch matches keys exactly, so unlike the case-insensitive checks in the other classes
	/// a key sent as "DropRates" finds no case. No type check runs before a conversion, and no base
	/// call follows.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "dropRates": dropRates = new DropRates(new Data(value)); break;
			case "chestContent": chestContent = ShopContent.Strings(value); break;
			case "potentialsCharacters": potentialsCharacters = ShopContent.Characters(value); break;
		}
	}
}
