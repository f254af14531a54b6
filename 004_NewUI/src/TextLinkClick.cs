/*
 * Handles clicks on TextMeshPro links by reading the clicked link's ID and dispatching on its
 * prefix to a card info view, a player profile or a site page.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TextLinkClick : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
{
	protected TextMeshProUGUI text;

	public void Start()
	{
		text = GetComponent<TextMeshProUGUI>();
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		// -1 means the click hit no link, so nothing happens.
		int num = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, CameraUI.Instance);
		if (num == -1)
		{
			return;
		}
		TMP_LinkInfo tMP_LinkInfo = text.textInfo.linkInfo[num];
		// Prefixes are tested with Contains in this order, so the first match wins.
		if (tMP_LinkInfo.GetLinkID().Contains("card:"))
		{
			string[] array = tMP_LinkInfo.GetLinkID().Split(":");
			// The number after the first colon is looked up in CollectionCards.
			Card item = CardsDB.Instance.CollectionCards[int.Parse(array[1])];
			InfoCardView.Instance.ShowCardInfos(item);
		}
		else if (tMP_LinkInfo.GetLinkID().Contains("player:"))
		{
			string[] array2 = tMP_LinkInfo.GetLinkID().Split(":");
			// Player links carry two fields after the prefix: a numeric id first, then a name.
			ProfileUITKView.Instance.Show(new Player(int.Parse(array2[1]), array2[2]));
		}
		else if (tMP_LinkInfo.GetLinkID().Contains("forummessage:"))
		{
			string[] array3 = tMP_LinkInfo.GetLinkID().Split(":");
			// Forum message links hold the message id first and the subject id second, and both go
			// into the page query.
			LinkURL.OpenSitePage("/community/forum/?mode=viewsubject&id_subject=" + array3[2] + "&subject_page=0&id_message=" + array3[1] + "#" + array3[1]);
		}
		else if (tMP_LinkInfo.GetLinkID().Contains("forumsubject:"))
		{
			string[] array4 = tMP_LinkInfo.GetLinkID().Split(":");
			LinkURL.OpenSitePage("/community/forum/?mode=viewsubject&id_subject=" + array4[1]);
		}
		else if (tMP_LinkInfo.GetLinkID().Contains("spotpost:"))
		{
			string[] array5 = tMP_LinkInfo.GetLinkID().Split(":");
			LinkURL.OpenSitePage("/player/?id_spot_post=" + array5[1]);
		}
		else if (tMP_LinkInfo.GetLinkID().Contains("URL:"))
		{
			// Only the prefix is removed and the rest is passed on unsplit, so colons inside the
			// address are kept.
			LinkURL.OpenMaybeSitePage(tMP_LinkInfo.GetLinkID().Replace("URL:", ""));
		}
	}
}
