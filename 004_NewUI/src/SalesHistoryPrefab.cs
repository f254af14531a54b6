/*
 * Displays one past market sale: the card's clan, name, star levels, state badges, price, seller
 * and rarity frame. SetOffer starts loading the card's data and fills the view only in the
 * completion callback. Refresh can therefore run after the row is gone, which is why it checks
 * itself first. Taps open the card's info view or the seller's profile.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SalesHistoryPrefab : MonoBehaviour
{
	[Header("Elements")]
	[SerializeField] Image rarityImg = default;
	[SerializeField] Image clanImg = default;
	[SerializeField] TextMeshProUGUI nameText = default;
	[SerializeField] Image prismaticImg = default;
	[SerializeField] Image immortalImg = default;
	[SerializeField] Transform starLayout = default;
	[SerializeField] Sprite starOn = default;
	[SerializeField] Sprite starOnPrismatic = default;
	[SerializeField] Sprite starOnImmortal = default;
	[SerializeField] Sprite starOff = default;
	[SerializeField] TextMeshProUGUI priceText = default;
	[SerializeField] TextMeshProUGUI playerNameText = default;

	[Header("Rarities")]
	[SerializeField] Sprite[] rarities = default;

	MarketOffer offer;

	public void SetOffer(MarketOffer o)
	{
		offer = o;
		offer.Card.LoadCardData(()=>{Refresh();});
	}
	void Refresh()
	{
		// Unity's overloaded null comparison catches a destroyed component here, because the load
		// callback can arrive after the row has been destroyed.
		if (this == null || gameObject == null) return;

		clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(offer.Card.Clan);
		nameText.text = offer.Card.Name;

		// Stars are numbered from 1 in child order. Stars up to the offer's level are lit, those
		// up to the card's max level are unlit, and the rest are hidden. For example, level 2 with
		// max 4 over five children gives two lit, two unlit and one hidden.
		int i = 1;

		foreach(Transform t in starLayout)
		{
			if(offer.Level >= i)
			{
				t.gameObject.SetActive(true);

				// The lit sprite depends on the offer state: "p" is prismatic, "i" is immortal,
				// and anything else uses the plain sprite. The same codes toggle the badge images
				// further down.
				switch (offer.State)
				{
					case "p":
						t.GetComponent<Image>().sprite = starOnPrismatic;
						break;
					case "i":
						t.GetComponent<Image>().sprite = starOnImmortal;
						break;
					default:
						t.GetComponent<Image>().sprite = starOn;
						break;
				}
			}
			else if (offer.Card.LevelMax >= i)
			{
				t.gameObject.SetActive(true);
				t.GetComponent<Image>().sprite = starOff;
			}
			else
			{
				t.gameObject.SetActive(false);
			}

			i++;
		}

		priceText.text = BradaRio.GetCleanNumber(offer.Price);
		prismaticImg.gameObject.SetActive(offer.State.Equals("p"));
		immortalImg.gameObject.SetActive(offer.State.Equals("i"));

		playerNameText.text = offer.Seller.Name;
		RefreshRarity();
	}
	void RefreshRarity()
	{
		// The Leader and Oculus flags take precedence over rarity and use fixed slots 5 and 6.
		// Other cards index the array by the rarity enum's integer value. A rarity not listed in
		// the switch leaves the previous sprite in place.
		if (offer.Card.IsLeader)
			rarityImg.sprite = rarities[5];
		else if (offer.Card.IsOculus)
			rarityImg.sprite = rarities[6];
		else
		{
			switch (offer.Card.Rarity)
			{
				case RarityConfig.RARITIES.BR:
					rarityImg.sprite = rarities[(int)RarityConfig.RARITIES.BR];
					break;
				case RarityConfig.RARITIES.SR:
					rarityImg.sprite = rarities[(int)RarityConfig.RARITIES.SR];
					break;
				case RarityConfig.RARITIES.IR:
					rarityImg.sprite = rarities[(int)RarityConfig.RARITIES.IR];
					break;
				case RarityConfig.RARITIES.LR:
					rarityImg.sprite = rarities[(int)RarityConfig.RARITIES.LR];
					break;
				case RarityConfig.RARITIES.UR:
					rarityImg.sprite = rarities[(int)RarityConfig.RARITIES.UR];
					break;
			}
		}
	}

	public void OnOfferClick()
	{
		// Before the info view opens, the local collection data for this card's ID is copied onto
		// the offer's card, so the ID has to exist in the collection dictionary.
		offer.Card.CollectionData = CardsDB.Instance.CollectionCards[offer.Card.ID].CollectionData;
		InfoCardView.Instance.ShowCardInfos(offer.Card, "#infos",offer.Level, offer.State);
	}
	public void OnPlayerClick()
	{
		// A seller ID of 0 opens no profile.
		if (offer.Seller.ID == 0) return;
		ProfileUITKView.Instance.Show(offer.Seller);
	}
}
