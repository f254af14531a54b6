/*
 * Represents one mission built from Data. The constructor makes sure a requirements entry exists
 * before SetData. SetSpecificData then makes sure that entry has packsIDs, so Requirements always
 * carries a pack list. The guidance action ID is exposed as a MissionsConfig.ACTION through a
 * plain cast.
 */
using System;
using System.Collections.Generic;

public class Mission : ServerObject {
	/**
	 * Attributes
	 */
	protected int id;
	protected string name;
	protected string description;
	protected string iconName;
	protected string rarity;
	protected int points;
	protected int quantity;
	protected int categoryID;
	protected int dateEnd;
	protected int missionBeforeID;
	protected MissionRequirements requirements;
	protected int guidanceActionID;

	/**
	 * Getters
	 */
	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public string Description { get { return description; } }
	public string IconName { get { return iconName; } }
	public string Rarity { get { return rarity; } }
	public int Points { get { return points; } }
	public int Quantity { get { return quantity; } }
	public int CategoryID { get { return categoryID; } }
	public int DateEnd { get { return dateEnd; } }
	public int MissionBeforeID { get { return missionBeforeID; } }
	public MissionRequirements Requirements { get { return requirements; } }
	public MissionsConfig.ACTION Action { get { return (MissionsConfig.ACTION)guidanceActionID; } }

	/**
	 * Contructor
	 */
	public Mission (Data data) {
		// Temporary fix for old OFFLINE missions
		if (!data.Exist("requirements")) {
			// Adds the key to the caller's Data object itself, so the passed Data is changed as
			// well.
			data.AddSingleData("requirements", new Dictionary<string, object>() { { "packsIDs", new List<int>() { 160 } } });
		}

		SetData(data);
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData (string key, object value) {
		// Only requirements is handled here, and this override does not call base.SetSpecificData.
		if (key.Equals("requirements", StringComparison.OrdinalIgnoreCase)) {
			Data r = new Data(value);

			if (!r.Exist("packsIDs")) {
				r.AddSingleData("packsIDs", new List<int>() { 160 });
			}

			requirements = new MissionRequirements(r);
		}
	}

	public bool IsBlackMarket()
	{
		// Uses an exact, case-sensitive match, and a null icon name gives false.
		return iconName != null && iconName.Equals("blackmarket");
	}
}
