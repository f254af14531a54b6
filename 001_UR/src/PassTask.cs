/*
 * Holds one pass task and its progress counters, filled by SetData. The nested eventdata object is
 * read only for its clan ID, and then the base handling runs. Callers can change AddedQuantity and
 * IsSeen; the other values come only from the data.
 */
using System;

public class PassTask : ServerObject {
	public enum CATEGORY {
		UNKNOWN,
		VISA,
		CITIZEN,
		ENDGAME,
		// The names of the pass screen's tabs for the same categories, and its account tab.
		NONE = UNKNOWN, GAMEPLAY = VISA, DECK = CITIZEN, NEWS = ENDGAME, ACCOUNT = 4,
		PASS_CITIZEN = CITIZEN, PASS_ENDGAME = ENDGAME
	}
	protected int id;
	protected int categoryID;
	protected string title;
	protected string description;
	protected long quantity;
	protected long maxQuantity;
	protected long addedQuantity;
	protected bool isDone;
	protected bool isSeen;
	private int idClan;

	public int ID { get { return id; } }
	/// <summary>
	/// A plain cast, so a categoryID of 4 reads as ACCOUNT.
	/// </summary>
	public CATEGORY Category { get { return (CATEGORY) categoryID; } }
	public string Title { get { return title; } }
	public string Description { get { return description; } }
	public long Quantity { get { return quantity; } }
	public long MaxQuantity { get { return maxQuantity; } }

	public long AddedQuantity { get { return addedQuantity; } set {addedQuantity = value;} }
	public bool IsDone { get { return isDone; } }
	public bool IsSeen { get { return isSeen; } set { isSeen = value; } }
	public int IDClan { get {return idClan; } }

	public PassTask (Data data) {
		SetData(data);
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("eventdata", StringComparison.OrdinalIgnoreCase)) {
			Data d = new Data(value);
			if (d.Exist("idClan")) {
				idClan = d.Get<int>("idClan");
			}
		}

		base.SetSpecificData(key, value);
	}
}
