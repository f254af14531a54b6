using System;
using System.Collections.Generic;

/// <summary>
/// A character of the game: its catalogue data (see CardData), what the player owns of it
/// (CollectionData) and its market figures (MarketData, bank prices).
/// </summary>
public class Card : CardData {
	private CollectionData collectionData;
	private MarketData marketData;
	private BankData bankData;
	private BankData usualSalePrices;
	private bool isCardDataLoaded;

	public CollectionData CollectionData { get { return collectionData; } set { collectionData = value; } }
	public MarketData MarketData { get { return marketData; } set { marketData = value; } }
	/// <summary>The bank's buying price per state (market.characterBankData).</summary>
	public BankData BankData { get { return bankData; } }
	/// <summary>The usual sale price per state on the market.</summary>
	public BankData UsualSalePrices { get { return usualSalePrices; } }
	public bool IsCardDataLoaded { get { return isCardDataLoaded || (evos != null && evos.Count > 0); } }

	public Card(Data data) {
		SetData(data);
	}

	public Card(CardData cardData) {
		SetCardData(cardData);
	}

	public Card(int id) {
		this.id = id;
	}

	protected Card() { }

	/// <summary>Takes the catalogue fields of the given data (name, evolutions, flags...).</summary>
	public void SetCardData(CardData cardData) {
		if (cardData == null) return;
		CopyFieldsFrom(cardData);
		isCardDataLoaded = true;
	}

	/// <summary>Fetches the catalogue data of this card (disk cache, memory, then server) and calls cb.</summary>
	public void LoadCardData(Action cb) {
		if (isCardDataLoaded || CardsDB.Instance == null) {
			if (cb != null) cb();
			return;
		}
		CardsDB.Instance.GetCardData(id, (CardData cd) => {
			if (cd != null) SetCardData(cd);
			if (cb != null) cb();
		});
	}

	public virtual CardEvo GetEvo() {
		return GetEvo(levelMax);
	}

	/// <summary>The description of the ability the card has at this level, null when unknown.</summary>
	public string GetAbility(int level) {
		CardEvo evo = GetEvo(level);
		Ability ability = evo != null ? evo.GetCurrentAbility() : null;
		return ability != null ? ability.Description : null;
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("bankData", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			bankData = new BankData(new Data(value));
		}
		else if (key.Equals("usualSalePrices", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			usualSalePrices = new BankData(new Data(value));
		}
		else base.SetSpecificData(key, value);
	}
}
