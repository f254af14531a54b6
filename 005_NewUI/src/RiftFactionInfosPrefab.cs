/*
 * Shows one faction's card count, logo, name and two bonus tiers on a UI panel. SetFaction stores
 * the faction, count and prismatic flag, and Refresh writes them to the serialized widgets. The
 * small layout sets only the count and logo. The large layout also sets the background material,
 * the count out of 7, the name and a two-line bonus text, with each tier dimmed until the count
 * reaches it. OnClick shows a fixed tooltip about factions.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class RiftFactionInfosPrefab : MonoBehaviour
{
	/// <summary>
	/// In the small layout, Refresh never touches bgImg, factionName or factionBonus, so those may
	/// be left unassigned there.
	/// </summary>
	[Header("Small version")]
	[SerializeField] private bool isSmall = false;

	[SerializeField] private TextMeshProUGUI factionCount = null;
	[SerializeField] private Image bgImg = null;
	[SerializeField] private Image factionLogo = null;
	[SerializeField] private TextMeshProUGUI factionName = null;
	[SerializeField] private TextMeshProUGUI factionBonus = null;
	[SerializeField] private Material prismaticMat = null;

	[Header("Resources")]
	[SerializeField] private Sprite[] factionLogos = null;

	private RiftFaction faction = null;
	private int count = 0;
	private bool prismatic = false;

	#region Raw
	public void SetFaction(RiftFaction f, int c, bool p)
	{
		faction = f;
		count = c;
		prismatic = p;
		Refresh();
	}

	private void Refresh()
	{
		if (isSmall)
		{
			factionCount.text = count.ToString();
			factionLogo.sprite = factionLogos[faction.ID];
			factionLogo.material = prismatic ? prismaticMat : null;
		}
		else
		{
			bgImg.material = prismatic ? prismaticMat : null;
			// With a count of 3 this becomes "3<size=16>/7</size>", so the "/7" is drawn smaller
			// than the count.
			factionCount.text = count.ToString() + "<size=16>/" + 7.ToString() + "</size>";
			factionLogo.sprite = factionLogos[faction.ID];
			factionLogo.material = prismatic ? prismaticMat : null;
			factionName.text = RiftConfig.GetFactionName((RiftConfig.FACTION)faction.ID);
			// X_Start resets the text and the second chain only appends and then calls Translate,
			// so this chain must run first. Faction.Bonuses needs at least two entries. For
			// example, with a count of 3 and tier counts of 2 and 4, the first line is white and
			// the second is grey.
			factionBonus.GetComponent<Translatable>()
				.X_Start(count >= faction.Bonuses[0].Count ? "<color=white>" : "<color=grey>")
				.X_Add("<b>")
				.X_Add(faction.Bonuses[0].Count.ToString())
				.X_Add(" ")
				.T_Add("cards")
				.X_Add(" : ")
				.X_Add("</b>")
				.X_Add(RiftConfig.GetBonusPlusMinusSymbol(faction.Bonuses[0].Bonus.Affects))
				.X_Add(prismatic ? faction.Bonuses[0].Bonus.PrismaticIntensity.ToString() : faction.Bonuses[0].Bonus.Intensity.ToString())
				.X_Add(RiftConfig.GetBonusSeparator(faction.Bonuses[0].Bonus.Affects))
				.X_Add(RiftConfig.GetBonusAffectDescription(faction.Bonuses[0].Bonus.Affects))
				.X_Add(" ")
				.X_Add(RiftConfig.GetBonusAffectsPositionsDescription(faction.Bonuses[0].Bonus.AffectsPositions))
				.X_Add("</color>")
				;
			factionBonus.GetComponent<Translatable>()
				.X_Add("<br>")
				.X_Add(count >= faction.Bonuses[1].Count ? "<color=white>" : "<color=grey>")
				.X_Add("<b>")
				.X_Add(faction.Bonuses[1].Count.ToString())
				.X_Add(" ")
				.T_Add("cards")
				.X_Add(" : ")
				.X_Add("</b>")
				.X_Add(RiftConfig.GetBonusPlusMinusSymbol(faction.Bonuses[1].Bonus.Affects))
				.X_Add(prismatic ? faction.Bonuses[1].Bonus.PrismaticIntensity.ToString() : faction.Bonuses[1].Bonus.Intensity.ToString())
				.X_Add(RiftConfig.GetBonusSeparator(faction.Bonuses[1].Bonus.Affects))
				.X_Add(RiftConfig.GetBonusAffectDescription(faction.Bonuses[1].Bonus.Affects))
				.X_Add(" ")
				.X_Add(RiftConfig.GetBonusAffectsPositionsDescription(faction.Bonuses[1].Bonus.AffectsPositions))
				.X_Add("</color>")
				.Translate()
				;
		}
	}

	#endregion

	public void OnClick()
	{
		Scene3DUi.Instance.ShowTooltip(
			title: T._("Factions"),
			desc: T._("In The Rift, clans are grouped into 7 distinct factions. Each of these factions will provide you with special bonuses if you have enough characters from that faction in hand.")
		);
	}
}
