/*
 * Shows one character up for a ban vote, its current status, and either the vote buttons or a line
 * describing the player's vote. SetCard stores the vote inputs and calls Refresh. Refresh looks up
 * the card in the collection by CharacterID each time, so that ID has to be present there. Stay
 * and ban each ask for confirmation before sending the vote, and a success popup follows the
 * reply.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VoteCardUIHandlerPrefab : MonoBehaviour
{
	[SerializeField] CardUIPrefab cardUIPrefab = default;
	[SerializeField] TextMeshProUGUI voteStatusText = default;
	[SerializeField] TextMeshProUGUI yourVoteText = default;
	[SerializeField] Button voteToStayBtn = default;
	[SerializeField] Button voteToBanBtn = default;

	CharacterDataToVote characterDataToVote;
	bool isMaxedEvoBanned;
	bool isBannedForNow;

	bool canPlayerVote;
	string voteStatus;

	public void SetCard(CharacterDataToVote cDTV, bool maxedBanned, bool bannedForNow, bool canVote, string vStatus)
    {
		characterDataToVote = cDTV;
		isMaxedEvoBanned = maxedBanned;
		isBannedForNow = bannedForNow;
		canPlayerVote = canVote;
		voteStatus = vStatus;

		Refresh();
    }

	public void Refresh()
    {
		// When the maxed evolution is banned, the card shows one level below its max, so max 5
		// shows level 4. Otherwise it shows the max.
		cardUIPrefab.SetCard(CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID], isMaxedEvoBanned? CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].LevelMax - 1 : CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].LevelMax);
		// Taps on the card are routed to this handler's OnClick.
		cardUIPrefab.OnClickCb = OnClick;
		voteStatusText.text = CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].Name + (isBannedForNow ? " <color=red>" + T._("is banned for now") : " <color=green>" + T._("will stay for now")) + "</color>";

		// The vote buttons appear only when the status is empty, meaning no vote is recorded, and
		// the player is allowed to vote.
		if (voteStatus.Equals("") && canPlayerVote)
        {
			yourVoteText.gameObject.SetActive(false);
			voteToStayBtn.gameObject.SetActive(true);
			voteToBanBtn.gameObject.SetActive(true);
		}
		else
        {
			yourVoteText.gameObject.SetActive(true);
			voteToStayBtn.gameObject.SetActive(false);
			voteToBanBtn.gameObject.SetActive(false);

			// A player who cannot vote sees the refusal whatever the status. Otherwise "for" reads
			// as a ban vote, and any other non-empty status reads as a vote to stay.
			if (!canPlayerVote)
				yourVoteText.text = "<color=red>" + T._("You can't vote") + "</color>";
			else
            {
				if (voteStatus.Equals("for"))
					yourVoteText.text = T._("You already voted for {0} to {1}get banned{2}", CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].Name, "<color=red>", "</color>");
				else
					yourVoteText.text = T._("You already voted for {0} to {1}stay{2}", CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].Name, "<color=green>", "</color>");
			}
        }
	}

	public void OnClick(CardUIPrefab cUIP)
	{
		// Info opens with the level and state the card is displaying, so a banned maxed card keeps
		// its reduced level.
		InfoCardView.Instance.ShowCardInfos(cUIP.Card, "", cUIP.DisplayedLevel, cUIP.DisplayedState);
    }

	public void OnStay()
    {
		GenericPopupView.Instance.Show(T._("Vote confirmation"), T._("Are you sure you want to vote for {0} to stay", CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].Name),
			() =>
			{
				// Passing false sends a vote to stay; OnBan passes true for a ban.
				EFCVoteHandler.DoEFCVote(characterDataToVote.CharacterID, false, () =>
				{
					GenericPopupView.Instance.Show(T._("Success"), T._("Your vote was succesfully sent"));
				});
			});
    }

	public void OnBan()
	{
		GenericPopupView.Instance.Show(T._("Vote confirmation"), T._("Are you sure you want to vote for {0} to get banned", CardsDB.Instance.CollectionCards[characterDataToVote.CharacterID].Name),
			() =>
			{
				EFCVoteHandler.DoEFCVote(characterDataToVote.CharacterID, true, () =>
				{
					GenericPopupView.Instance.Show(T._("Success"), T._("Your vote was succesfully sent"));
				});
			});
	}
}
