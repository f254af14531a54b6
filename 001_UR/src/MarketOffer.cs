/*
 * Holds one market sale offer. SetData fills the fields from Data, sending the character,
 * quantity, price and player keys through SetSpecificData before the base handling. The caller
 * supplies the card. Getters derive lot status, unit price and expiry from the stored values.
 */
using System;

public class MarketOffer : ServerObject {
	/**
	 * Attributes
	 */
	private int id;
	private long price;
	private int quantity = 1;
	private bool hasQuantity = false;
	private long unitPrice;
	private bool isNegotiable = false;
	private long time;
	private long saleTime;
	private bool isPrivate = false;
	private int level;
	private string state;
	private Card card;
	private Player seller;
	private int serial; // L'id dans l'état du personnage

	/**
	 * Getters
	 */
	public int OfferID { get { return id; } }
	public long Price { get { return price; } }
	/// <summary>
	/// Clamps to at least 1, which also keeps UnitPrice from dividing by zero.
	/// </summary>
	public int Quantity { get { return quantity >= 1 ? quantity : 1; } }
	public bool HasQuantity { get { return hasQuantity; } }
	public bool IsLot { get { return Quantity > 1; } }
	/// <summary>
	/// Uses the sent unit price when it is positive. Otherwise it divides the total using integer
	/// division, e.g. price 1000 with quantity 3 gives 333.
	/// </summary>
	public long UnitPrice { get { return unitPrice > 0 ? unitPrice : price / Quantity; } }
	public bool IsNegotiable { get { return isNegotiable; } }
	/// <summary>
	/// Adds the configured number of days, in seconds, to the offer time, e.g. 7 days adds 604800.
	/// </summary>
	public long TimeEnd { get { return time + GameMng.Instance.ClientParameters.NbDaysExpirationSales * 60*60*24; } }
	public long SaleTime { get { return saleTime; } }
	public bool IsPrivate { get { return isPrivate; } }
	public int Level { get { return level; } }
	public string State { get { return state; } }
	public Card Card { get { return card; } }
	public Player Seller { get { return seller; } }
	public int Serial { get { return serial; } }

	/**
	 * Constructor
	 */
	public MarketOffer (Data data, Card c) {
		SetData(data);
		card = c;
	}

	/**
	 * Specific set data
	 */
	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("character", StringComparison.OrdinalIgnoreCase) || key.Equals("character", StringComparison.OrdinalIgnoreCase)) {
			Data characterListData = new Data(value);
			if (characterListData.Exist("level")) {
				level = characterListData.Get<int>("level");
			}
			if (characterListData.Exist("state")) {
				state = characterListData.Get<string>("state");
			}
			if (characterListData.Exist("serial")) {
				serial = characterListData.Get<int>("serial");
			}
		}
		else if (key.Equals("quantity", StringComparison.OrdinalIgnoreCase)) {
			// Only records that the key was present, whatever its value.
			hasQuantity = true;
		}
		else if (key.Equals("price", StringComparison.OrdinalIgnoreCase)) {
			// A null price marks the offer as negotiable.
			isNegotiable = (value == null);
		}
		else if (key.Equals("player", StringComparison.OrdinalIgnoreCase)) {
			seller = new Player(new Data(value));
		}

		base.SetSpecificData(key, value);
	}

	/*
	 * Get evolution of card
	 */
	public CardEvo GetEvo () {
		// Needs card to be set, and uses the level read from the character data.
		return card.GetEvo(level);
	}
}
