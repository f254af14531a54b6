using System;
using System.Collections.Generic;

/// <summary>
/// A link from a character to another one ("relations" of the character data): the related
/// character and the kind of relation.
/// </summary>
public class CardRelation : ServerObject {
	private int characterID;
	private string relation;

	public int CharacterID { get { return characterID; } }

	/// <summary>The related collection card, or null when the collection doesn't hold it.</summary>
	public Card Card {
		get {
			Card card = null;
			if (CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null) CardsDB.Instance.CollectionCards.TryGetValue(characterID, out card);
			return card;
		}
	}

	public CardRelation(Data data) {
		SetData(data);
	}

	/// <summary>The translated kind of relation (e.g. "Brother", "Rival").</summary>
	public string GetRelationString() {
		return string.IsNullOrEmpty(relation) ? "" : T._(relation);
	}
}
