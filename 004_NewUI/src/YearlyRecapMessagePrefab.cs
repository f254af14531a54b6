/*
 * Renders one message of a yearly recap conversation. Messages with negative IDs are the player's
 * own, shown right-aligned under the player's name. Others are left-aligned under a fixed sender
 * name.
 */
using TMPro;
using UnityEngine;

public class YearlyRecapMessagePrefab : MonoBehaviour
{
	[SerializeField] TextMeshProUGUI senderText = default;
	[SerializeField] TextMeshProUGUI titleText = default;
	[SerializeField] TextMeshProUGUI messageText = default;

	YearlyRecapMessage message;

	public void SetMessage(YearlyRecapMessage message)
	{
		senderText.text = message.ID < 0 ? PlayerMng.Instance.Player.Name : "Kate";
		senderText.alignment = message.ID < 0 ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;

		this.message = message;
		Refresh();
	}

	public void Refresh()
	{
		// Title and body are hidden when empty. Every "[ID]" in the body is replaced with the
		// player's ID before link tags are generated.
		if (!string.IsNullOrEmpty(message.Title))
		{
			titleText.gameObject.SetActive(true);
			titleText.text = message.Title;
		}
		else titleText.gameObject.SetActive(false);

		if(!string.IsNullOrEmpty(message.Text))
		{
			messageText.gameObject.SetActive(true);
			messageText.text = BradaRio.GenerateLinksWithTag(message.Text.Replace("[ID]", PlayerMng.Instance.Player.ID.ToString()));
		}
		else messageText.gameObject.SetActive(false);
	}
}
