using System;
using System.Collections.Generic;

/// <summary>
/// An item pinned to a player's showcase: its place (index) and what it is ("itemData": idType
/// 1 card / 2 sticker, id, level, state, serial). Two items showing the same thing are equal.
/// </summary>
public class ShowcaseItem : ServerObject {
	public enum ITEM_TYPE {
		CARD = 1,
		STICKER = 2
	}

	private int index;
	private Dictionary<string, object> itemData;

	public int Index { get { return index; } set { index = value; } }
	public Dictionary<string, object> ItemData { get { return itemData; } }

	public ShowcaseItem(Data data) {
		SetData(data);
	}

	public ShowcaseItem(ITEM_TYPE type, int id, int level, string state, int serial) {
		itemData = new Dictionary<string, object> {
			{ "idType", (int)type }, { "id", id }, { "level", level }, { "state", state ?? "" }, { "serial", serial }
		};
	}

	private string Field(string key) {
		object value;
		return itemData != null && itemData.TryGetValue(key, out value) && value != null ? value.ToString() : "";
	}

	private static string Number(string value) {
		return value == "" ? "0" : value;
	}

	public override bool Equals(object obj) {
		ShowcaseItem other = obj as ShowcaseItem;
		if (other == null) return false;
		if (Field("idType") != other.Field("idType") || Field("id") != other.Field("id")) return false;
		// a sticker is the same sticker whatever the other fields say
		if (Field("idType") == ((int)ITEM_TYPE.STICKER).ToString()) return true;
		return Number(Field("level")) == Number(other.Field("level")) && Field("state") == other.Field("state") && Number(Field("serial")) == Number(other.Field("serial"));
	}

	public override int GetHashCode() {
		return (Field("idType") + ":" + Field("id")).GetHashCode();
	}
}
