using System;
using System.Collections.Generic;

/// <summary>
/// A bundle sold for real money in the shop: its picture, price text, content and end.
/// </summary>
public class ShopBundle : ServerObject {
	private int id;
	private string description;
	private string pictureURL;
	private string price;
	private long endTimestamp;
	private bool isPurchased;
	private List<string> descriptionData = new List<string>();

	public int ID { get { return id; } }
	public string Description { get { return description; } }
	public string PictureURL { get { return pictureURL; } }
	/// <summary>The price as shown, with its currency.</summary>
	public string Price { get { return price; } }
	public long EndTimestamp { get { return endTimestamp; } }
	public bool IsPurchased { get { return isPurchased; } }
	/// <summary>The content of the bundle, one item each.</summary>
	public List<string> DescriptionData { get { return descriptionData; } }

	public ShopBundle(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("descriptionData", StringComparison.OrdinalIgnoreCase)) descriptionData = ShopContent.Strings(value);
	}
}
