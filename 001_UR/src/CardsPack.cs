/*
 * Holds one shop pack built from a data object. The constructor passes the data to SetData, and
 * SetSpecificData turns the nested entries (the drop rates and the character and clan lists) into
 * objects. Plain values are read back through getters.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A pack sold in the shop (shop.get "packs"): its price in credits, how many cards it gives,
/// what may come out of it and, for clan packs, how many clans the player picks.
/// </summary>
public class CardsPack : ServerObject {
	private int id;
	private string name;
	private string codeName;
	private string description;
	private string pictureURL;
	private string textureURL;
	private int cost;
	private int nbCards;
	private int nbClans;
	private bool isStarter;
	private long endDate;
	private string exclusiveContent;
	private string immortalContent;
	private string rampageContent;
	private DropRates dropRates;
	/// <summary>
	/// These lists and the drop rates stay null until their key is received, so readers must check
	/// for null.
	/// </summary>
	private List<Card> potentialsCharacters;
	private List<Card> excludedCharacters;
	private List<Clan> potentialsClans;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	/// <summary>Names the pack's art in the resources ("Packs/&lt;codeName&gt;").</summary>
	public string CodeName { get { return codeName; } }
	public string Description { get { return description; } }
	public string PictureURL { get { return pictureURL; } }
	public string TextureURL { get { return textureURL; } }
	public int Cost { get { return cost; } }
	public int NbCards { get { return nbCards; } }
	public int NbClans { get { return nbClans; } }
	public bool IsStarter { get { return isStarter; } }
	public long EndDate { get { return endDate; } }
	/// <summary>
	/// An end date of 0 or below means the pack has no time limit. For example, endDate 0 gives
	/// false and any positive timestamp gives true.
	/// </summary>
	public bool IsTimeLimited { get { return endDate > 0; } }
	public string ExclusiveContent { get { return exclusiveContent; } }
	public string ImmortalContent { get { return immortalContent; } }
	public string RampageContent { get { return rampageContent; } }
	public DropRates DropRates { get { return dropRates; } }
	public List<Card> PotentialsCharacters { get { return potentialsCharacters; } }
	public List<Card> ExcludedCharacters { get { return excludedCharacters; } }
	public List<Clan> PotentialsClans { get { return potentialsClans; } }

	public CardsPack(Data data) {
		SetData(data);
	}

	/// <summary>
	/// Keys are matched exactly, case included. Any key not listed here leaves the pack unchanged
	/// by this method. Each rate object or list is rebuilt from scratch whenever its key arrives.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "dropRates": dropRates = new DropRates(new Data(value)); break;
			case "potentialsCharacters": potentialsCharacters = ShopContent.Characters(value); break;
			case "excludedCharacters": excludedCharacters = ShopContent.Characters(value); break;
			case "potentialsClans": potentialsClans = ShopContent.Clans(value); break;
		}
	}
}
