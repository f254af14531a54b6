/*
 * Shows one market offer that the player has listed. SetOffer stores the offer and asks its card
 * to load data, and the load callback fills the name, clan, stars, price, state badges and rarity
 * frame. A click copies collection data onto the card and opens the info view. Cancelling asks the
 * market to cancel the sale and destroys this row once that finishes.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using UR;

public class MySalePrefab : MonoBehaviour
{
	[Header("Elements")]
	[SerializeField] private Image rarityImg;
	[SerializeField] private Image clanImg;
	[SerializeField] private TextMeshProUGUI nameText;
	[SerializeField] private Image prismaticImg;
	[SerializeField] private Image immortalImg;
	[SerializeField] private Transform starLayout;
	[SerializeField] private Sprite starOn;
	[SerializeField] private Sprite starOnPrismatic;
	[SerializeField] private Sprite starOnImmortal;
	[SerializeField] private Sprite starOff;
	[SerializeField] private TextMeshProUGUI priceText;
	[Header("Rarities")]
	[SerializeField] private Sprite[] rarities;

	private MarketOffer offer;

	public void SetOffer(MarketOffer o)
	{
		offer = o;
		offer.Card.LoadCardData(() => { Refresh(); });
	}

	private void Refresh()
	{
		// The card-data callback can arrive after this object is destroyed. Unity's overloaded
		// null comparison makes this guard true in that case, so no destroyed components are
		// touched.
		if(this == null || gameObject == null)
		{
			return;
		}
		clanImg.sprite = ClansMng.Instance.GetClanSpriteLow(offer.Card.Clan);
		nameText.text = offer.Card.Name;
		// Star children are numbered from 1 in order. Up to Level, a star gets a lit sprite chosen
		// by State; up to LevelMax, it gets starOff; beyond that, it is hidden. With Level 3,
		// LevelMax 5 and six children, three are lit, two are off and one is hidden.
		int starNb = 1;
		foreach(Transform star in starLayout)
		{
			if(offer.Level >= starNb)
			{
				star.gameObject.SetActive(true);
				switch (offer.State)
				{
					case "p":
						star.GetComponent<Image>().sprite = starOnPrismatic;
						break;
					case "i":
						star.GetComponent<Image>().sprite = starOnImmortal;
						break;
					default:
						star.GetComponent<Image>().sprite = starOn;
						break;
				}
			}
			else if(offer.Card.LevelMax >= starNb)
			{
				star.gameObject.SetActive(true);
				star.GetComponent<Image>().sprite = starOff;
			}
			else
			{
				star.gameObject.SetActive(false);
			}
			starNb++;
		}
		priceText.text = BradaRio.GetCleanNumber(offer.Price);

		prismaticImg.gameObject.SetActive(offer.State.Equals("p"));
		immortalImg.gameObject.SetActive(offer.State.Equals("i"));
		RefreshRarity();
	}

	private void RefreshRarity()
	{
		// The leader and oculus checks win over the rarity, so rarities needs seven sprites
		// (indices 0 to 6). A rarity with no case keeps the previous sprite.
		if(offer.Card.IsLeader)
		{
			rarityImg.sprite = rarities[5];
			return;
		}

		if (offer.Card.IsOculus)
		{
			rarityImg.sprite = rarities[6];
			return;
		}

		switch (offer.Card.Rarity)
		{
			case RarityConfig.RARITIES.Common:
				rarityImg.sprite = rarities[0];
				break;
			case RarityConfig.RARITIES.Rare:
				rarityImg.sprite = rarities[1];
				break;
			case RarityConfig.RARITIES.Epic:
				rarityImg.sprite = rarities[2];
				break;
			case RarityConfig.RARITIES.Ultimate:
				rarityImg.sprite = rarities[3];
				break;
			case RarityConfig.RARITIES.Legendary:
				rarityImg.sprite = rarities[4];
				break;
		}
	}

	public void OnOfferClick()
	{
		offer.Card.CollectionData = CardsDB.Instance.CollectionCards[offer.Card.ID].CollectionData;
		InfoCardView.Instance.ShowCardInfos(offer.Card, "#infos", offer.Level, offer.State, false);
	}

	public void OnCancelOffer()
	{
		MarketHandler.CancelSale(offer, () => { Destroy(gameObject); });
	}
}
