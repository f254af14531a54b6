using System;
using System.Collections.Generic;

/// <summary>
/// The skin gauge of the shop: credits spent fill it, and each time it is full a skin reward is
/// ready to open.
/// </summary>
public class SkinGauge : ServerObject {
	private int nbCredits;
	private int maxCredits;
	private int nbRewards;
	private List<string> chestContent;
	private List<Card> potentialsCharacters;

	public int NBCredits { get { return nbCredits; } }
	public int MaxCredits { get { return maxCredits; } }
	/// <summary>The rewards ready to open.</summary>
	public int NBRewards { get { return nbRewards; } }
	public List<string> ChestContent { get { return chestContent; } }
	public List<Card> PotentialsCharacters { get { return potentialsCharacters; } }

	public SkinGauge(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "chestContent": chestContent = ShopContent.Strings(value); break;
			case "potentialsCharacters": potentialsCharacters = ShopContent.Characters(value); break;
		}
	}
}
